namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        /// <summary>
        /// Con la 1.9.320.235: las liquidaciones (pagos) de las comisiones de los meseros, ya con su tienda y
        /// su caja, y lo liquidado de cada comisión devengada.
        /// </summary>
        internal const string SqlComisionLiquidacionTiendaTablas = @"
IF OBJECT_ID(N'dbo.ComisionLiquidaciones','U') IS NULL
CREATE TABLE dbo.ComisionLiquidaciones (
    IdLiquidacion INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdMesero      INT           NOT NULL,
    Desde         DATETIME      NOT NULL,
    Hasta         DATETIME      NOT NULL,
    Importe       DECIMAL(18,2) NOT NULL,
    Renglones     INT           NOT NULL,
    Fecha         DATETIME      NOT NULL CONSTRAINT DF_ComLiq_Fecha DEFAULT(GETDATE()),
    IdUsuario     INT           NULL,
    IdTienda      INT           NULL,
    IdCaja        INT           NULL);
IF OBJECT_ID(N'dbo.ComisionesDevengadas','U') IS NOT NULL AND COL_LENGTH('dbo.ComisionesDevengadas','ImporteLiquidado') IS NULL
    ALTER TABLE dbo.ComisionesDevengadas ADD ImporteLiquidado DECIMAL(18,2) NOT NULL CONSTRAINT DF_ComDev_Liquidado DEFAULT(0);";
    }
}
