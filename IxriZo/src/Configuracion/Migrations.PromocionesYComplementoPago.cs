/*
 * Three schema migrations run on a shared SqlConnection and SqlTransaction, each built from T-SQL
 * batches passed to Exec and guarded by existence checks through TablaExisteMig, EscalarBool,
 * COL_LENGTH or OBJECT_ID. The first defines a view of currently valid offers. The second adds
 * payment-method flag columns and sets the cash flag from the method's name. The third creates a
 * child table for several payments per payment record and adds linking columns and indexes to the
 * detail table.
 */
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        // ==================== V405 — reporte promociones por cantidad ====================
        internal static void V405_ReportePromocionesPorCantidad(SqlConnection c, SqlTransaction tx)
        {
            // Returns without touching the view when Ofertas is absent; the next check also skips
            // it when NivelPrecioDestino is missing, because the view reads that column.
            if (!TablaExisteMig(c, tx, "Ofertas"))
                return;

            // Requiere que la columna NivelPrecioDestino ya exista.
            if (!EscalarBool(c, tx, @"SELECT CASE WHEN COL_LENGTH('dbo.Ofertas','NivelPrecioDestino') IS NULL THEN 0 ELSE 1 END"))
                return;

            // CREATE OR ALTER VIEW must be alone in its batch, so it runs inside EXEC with doubled
            // quotes. An offer is listed when active (NULL counts as active) and either type F
            // with today inside its dates, or type C with a limit set and sold quantity below it;
            // limit 10 with 10 sold is excluded. For M and N, Descuento is NULL and Monto carries
            // the amount or the target price level.
            Exec(c, tx, @"
EXEC('CREATE OR ALTER VIEW dbo.vw_reporte_promociones_vigentes AS
SELECT p.Nombre AS Promocion,
       p.FechaInicio AS FechaInicio,
       p.FechaFin    AS FechaFin,
       CASE p.TipoDescuento WHEN ''M'' THEN ''Monto'' WHEN ''N'' THEN ''Nivel de precio'' ELSE ''Porcentaje'' END AS Tipo,
       CASE WHEN p.TipoDescuento IN (''M'',''N'') THEN NULL ELSE ISNULL(p.PorcentajeDescuento, 0) END AS Descuento,
       CASE p.TipoDescuento WHEN ''M'' THEN ISNULL(p.MontoDescuento, 0)
                            WHEN ''N'' THEN CAST(ISNULL(p.NivelPrecioDestino, 0) AS DECIMAL(18,4))
                            ELSE NULL END AS Monto
FROM dbo.Ofertas p
WHERE ISNULL(p.Activo, 1) = 1
  AND ( (p.TipoVigencia = ''F'' AND CAST(GETDATE() AS DATE) BETWEEN p.FechaInicio AND p.FechaFin)
     OR (p.TipoVigencia = ''C'' AND p.CantidadLimite IS NOT NULL AND ISNULL(p.CantidadVendida,0) < p.CantidadLimite) )');");
        }

        // ==================== V406 — formas de pago con bandera EsEfectivo ====================
        internal static void V406_FormasPagoFlagEfectivo(SqlConnection c, SqlTransaction tx)
        {
            // When FormasPago is absent, none of the flag columns are added.
            if (!TablaExisteMig(c, tx, "FormasPago"))
                return;

            // Adding each flag as NOT NULL with a default of 0 fills existing rows. The COL_LENGTH
            // guard skips a column that is already there.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.FormasPago','EsEfectivo') IS NULL
    ALTER TABLE dbo.FormasPago ADD EsEfectivo BIT NOT NULL
        CONSTRAINT DF_FormasPago_EsEfectivo DEFAULT(0);");

            // Banderas de tarjeta y transferencia
            Exec(c, tx, @"
IF COL_LENGTH('dbo.FormasPago','EsTarjeta') IS NULL
    ALTER TABLE dbo.FormasPago ADD EsTarjeta BIT NOT NULL
        CONSTRAINT DF_FormasPago_EsTarjeta DEFAULT(0);");
            // The name-based update after this one runs on every execution and overwrites
            // EsEfectivo. Names containing EFECTIVO, CONTADO or CASH in any letter case get 1, and
            // all others get 0, including NULL names.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.FormasPago','EsTransferencia') IS NULL
    ALTER TABLE dbo.FormasPago ADD EsTransferencia BIT NOT NULL
        CONSTRAINT DF_FormasPago_EsTransferencia DEFAULT(0);");

            // Inferencia inicial: por nombre.
            Exec(c, tx, @"
EXEC('UPDATE dbo.FormasPago
      SET EsEfectivo = CASE
              WHEN UPPER(ISNULL(Nombre, '''')) LIKE ''%EFECTIVO%''
                OR UPPER(ISNULL(Nombre, '''')) LIKE ''%CONTADO%''
                OR UPPER(ISNULL(Nombre, '''')) LIKE ''%CASH%''
              THEN 1 ELSE 0 END');");
        }

        // ==================== V407 — varios pagos en el Complemento (tabla hija) ====================
        internal static void V407_ComplementoPagoVariosPagos(SqlConnection c, SqlTransaction tx)
        {
            // The table is created only when absent. Its defaults fill Orden with 1, currency with
            // MXN, exchange rate with 1, amount with 0 and the registration time with the current
            // date.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosCFDIPago', N'U') IS NULL
CREATE TABLE dbo.PagosCFDIPago (
    IdPagoCFDIPago      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PagosCFDIPago PRIMARY KEY,
    IdPagoCFDI          INT           NOT NULL,
    Orden               INT           NOT NULL CONSTRAINT DF_PagosCFDIPago_Orden      DEFAULT(1),
    FechaPago           DATETIME      NOT NULL,
    FormaPago           NVARCHAR(3)   NOT NULL,
    Moneda              NVARCHAR(3)   NOT NULL CONSTRAINT DF_PagosCFDIPago_Moneda     DEFAULT('MXN'),
    TipoCambio          DECIMAL(18,6) NOT NULL CONSTRAINT DF_PagosCFDIPago_TipoCambio DEFAULT(1),
    Monto               DECIMAL(18,2) NOT NULL CONSTRAINT DF_PagosCFDIPago_Monto      DEFAULT(0),
    NumOperacion        NVARCHAR(100) NULL,
    RfcEmisorCtaOrd     NVARCHAR(20)  NULL,
    NomBancoOrdExt      NVARCHAR(300) NULL,
    CtaOrdenante        NVARCHAR(50)  NULL,
    RfcEmisorCtaBen     NVARCHAR(20)  NULL,
    CtaBeneficiario     NVARCHAR(50)  NULL,
    FechaRegistro       DATETIME      NOT NULL CONSTRAINT DF_PagosCFDIPago_FechaReg   DEFAULT(GETDATE())
);");

            // The index is created once, found by name in sys.indexes for this table, and keys
            // payments by parent record and then Orden.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosCFDIPago', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_PagosCFDIPago_IdPagoCFDI'
                     AND object_id = OBJECT_ID(N'dbo.PagosCFDIPago'))
    CREATE INDEX IX_PagosCFDIPago_IdPagoCFDI ON dbo.PagosCFDIPago(IdPagoCFDI, Orden);");

            // Columnas adicionales en el detalle.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosCFDIDetalle', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.PagosCFDIDetalle','IdPagoCFDIPago') IS NULL
        ALTER TABLE dbo.PagosCFDIDetalle ADD IdPagoCFDIPago INT NULL;
    IF COL_LENGTH('dbo.PagosCFDIDetalle','NumParcialidad') IS NULL
        ALTER TABLE dbo.PagosCFDIDetalle ADD NumParcialidad INT NULL;
    IF COL_LENGTH('dbo.PagosCFDIDetalle','ImpSaldoAnt') IS NULL
        ALTER TABLE dbo.PagosCFDIDetalle ADD ImpSaldoAnt DECIMAL(18,2) NULL;
    IF COL_LENGTH('dbo.PagosCFDIDetalle','ImpSaldoInsoluto') IS NULL
        ALTER TABLE dbo.PagosCFDIDetalle ADD ImpSaldoInsoluto DECIMAL(18,2) NULL;
END");

            // EXEC defers the column reference, so the index is built only once the guard confirms
            // that IdPagoCFDIPago exists.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosCFDIDetalle', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.PagosCFDIDetalle','IdPagoCFDIPago') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_PagosCFDIDetalle_IdPagoCFDIPago'
                     AND object_id = OBJECT_ID(N'dbo.PagosCFDIDetalle'))
    EXEC('CREATE INDEX IX_PagosCFDIDetalle_IdPagoCFDIPago ON dbo.PagosCFDIDetalle(IdPagoCFDIPago)');");
        }
    }
}
