using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Precios;

/// <summary>
/// Helper para crear o actualizar las tablas de Ofertas en la BD.
/// Llamar una sola vez al arrancar (CreateAll en Program.cs).
///
/// Reescrito. Versiones anteriores de este archivo contenían SQL
/// casi idéntico al de <see cref="FrmOfertas.ActualizarTablaOfertas"/> (alineación
/// con TipoDescuento / MontoDescuento). Se unifica aquí para que FrmOfertas se
/// quede sólo como pantalla de captura.
///
/// Tablas y columnas que se crean/garantizan:
///   • dbo.Ofertas             — cabecera de la oferta
///   • dbo.OfertasAlcance      — qué sucursales/almacenes recibe la oferta
///                                (IdTienda/IdAlmacen, ambos NULL = todas)
///   • dbo.OfertasDetalle      — qué artículos están en la oferta (TODOS OBLIG.
///                                APLICAN; toda oferta las tiene)
///   • dbo.OfertasNivel        — sobreposición del precio de venta a un nivel
///   • Columnas opcionales que se rebicieron en versiones internas:
///       TipoDescuento            ('P' = porcentaje, 'M' = monto en pesos)
///       MontoDescuento           (neto con impuestos por unidad)
///       NivelPrecioDestino       (1..N, override de nivel de precio)
///       RespetaPrecioMejor       (no rebaja por debajo del nivel real)
/// </summary>
public static class OfertasSchemaHelper
{
    /// <summary>Crea todas las tablas y columnas que las Ofertas necesitan.</summary>
    public static void AsegurarTablas()
    {
        // 1) Tabla principal
        EjecutarDDL(@"
IF OBJECT_ID('dbo.Ofertas','U') IS NULL
BEGIN
    CREATE TABLE dbo.Ofertas (
        IdOferta            INT           IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_Ofertas PRIMARY KEY,
        Nombre              NVARCHAR(200) NOT NULL,
        PorcentajeDescuento DECIMAL(5,2)  NOT NULL DEFAULT 0,
        TipoDescuento       CHAR(1)       NOT NULL DEFAULT 'P',  -- P=Porcentaje  M=Monto en pesos
        MontoDescuento      DECIMAL(18,4) NOT NULL DEFAULT 0,    -- NETO (con impuestos) por UNIDAD
        TipoVigencia        CHAR(1)       NOT NULL DEFAULT 'F',  -- F=Fechas  C=Cantidad
        FechaInicio         DATE          NULL,
        FechaFin            DATE          NULL,
        CantidadLimite      INT           NULL,
        CantidadVendida     INT           NOT NULL DEFAULT 0,
        Activo              BIT           NOT NULL DEFAULT 1,
        FechaCreacion       DATETIME      NOT NULL DEFAULT GETDATE()
    )
END");

        // 2) Columnas extra (por si la tabla se creó hace versiones)
        EjecutarDDL(@"
IF OBJECT_ID('dbo.Ofertas','U') IS NOT NULL AND COL_LENGTH('dbo.Ofertas','TipoDescuento') IS NULL
    ALTER TABLE dbo.Ofertas ADD TipoDescuento CHAR(1) NOT NULL
        CONSTRAINT DF_Ofertas_TipoDescuento DEFAULT('P')");

        // Each column is added only when it is missing, so the method can run repeatedly. NOT NULL
        // with a named default fills the rows that already exist: 0 here.
        EjecutarDDL(@"
IF OBJECT_ID('dbo.Ofertas','U') IS NOT NULL AND COL_LENGTH('dbo.Ofertas','MontoDescuento') IS NULL
    ALTER TABLE dbo.Ofertas ADD MontoDescuento DECIMAL(18,4) NOT NULL
        CONSTRAINT DF_Ofertas_MontoDescuento DEFAULT(0)");

        // Nullable with no default, so offers that already exist get NULL, meaning no level
        // override.
        EjecutarDDL(@"
IF OBJECT_ID('dbo.Ofertas','U') IS NOT NULL AND COL_LENGTH('dbo.Ofertas','NivelPrecioDestino') IS NULL
    ALTER TABLE dbo.Ofertas ADD NivelPrecioDestino INT NULL");

        // The default 1 makes every offer that already exists respect the better price.
        EjecutarDDL(@"
IF OBJECT_ID('dbo.Ofertas','U') IS NOT NULL AND COL_LENGTH('dbo.Ofertas','RespetaPrecioMejor') IS NULL
    ALTER TABLE dbo.Ofertas ADD RespetaPrecioMejor BIT NOT NULL
        CONSTRAINT DF_Ofertas_RespetaPrecioMejor DEFAULT(1)");

        // 3) OfertasAlcance — qué sucursal y/o almacén se afecta por oferta.
        //    Si una oferta tiene 0 filas en OfertasAlcance, aplica a TODAS.
        //    Se combina con OfertasDetalle (artículos): la oferta aplica si TODA
        //    su condición se cumple.
        EjecutarDDL(@"
IF OBJECT_ID('dbo.OfertasAlcance','U') IS NULL
BEGIN
    CREATE TABLE dbo.OfertasAlcance (
        IdOfertaAlcance INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_OfertasAlcance PRIMARY KEY,
        IdOferta        INT NOT NULL,
        IdTienda        INT NULL,
        IdAlmacen       INT NULL
    );
    CREATE INDEX IX_OfertasAlcance_Oferta ON dbo.OfertasAlcance(IdOferta);
END");
        // Runs right after OfertasAlcance may have been created, before the detail and level
        // tables are handled.
        OfertasService.OlvidarEsquema();

        // 3) Tabla de detalle (artículos)
        EjecutarDDL(@"
IF OBJECT_ID('dbo.OfertasDetalle','U') IS NULL
BEGIN
    CREATE TABLE dbo.OfertasDetalle (
        IdDetalle  INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_OfertasDetalle PRIMARY KEY,
        IdOferta   INT NOT NULL,
        IdArticulo INT NOT NULL,
        CONSTRAINT UQ_OfertasDetalle UNIQUE (IdOferta, IdArticulo)
    )
END");

        // 4) OfertasNivel — niveles de precio sobrepuestos (varios por oferta).
        //    Para cada artículo del detalle: precio base = PrecioVenta{n} de sus
        //    niveles; sin filas, se sobrepone el precio de venta (PrecioVenta).
        EjecutarDDL(@"
IF OBJECT_ID('dbo.OfertasNivel','U') IS NULL
BEGIN
    CREATE TABLE dbo.OfertasNivel (
        IdOfertaNivel INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_OfertasNivel PRIMARY KEY,
        IdOferta      INT NOT NULL,
        NivelPrecio   INT NOT NULL,
        CONSTRAINT UQ_OfertasNivel UNIQUE (IdOferta, NivelPrecio)
    )
END");
    }

    private static void EjecutarDDL(string sql)
    {
        // Each statement opens its own connection with no transaction. If one step fails, the
        // earlier steps stay applied. Because every statement is guarded by an existence check,
        // running it again continues from where it stopped.
        using var cnn = SqlConnectionFactory.OpenNew("EjecutarDDL");
        using var cmd = new SqlCommand(sql, cnn);
        // Each guarded statement is a no-op once its table or column exists.
        cmd.ExecuteNonQuery();
    }
}
