/*
 * Creates the traceability tables in SQL Server when they are missing. AsegurarEsquema runs six
 * CREATE scripts in turn, each guarded by OBJECT_ID ... IS NULL and each sent through Ejecutar on
 * its own new connection. An existing table is left as it is, whatever its columns, so repeated
 * runs leave data untouched. Ejecutar logs a failure and swallows it, so one failed script neither
 * stops the next nor reaches the caller.
 */
using IxriZo.Helpers;

namespace IxriZo.Trazabilidad;

internal static class TrazabilidadSchemaHelper
{
    /// <summary>
    /// No script declares foreign keys, so the order here is not forced by constraints. Each call
    /// commits on its own, so a failure partway through leaves the earlier tables in place.
    /// </summary>
    public static void AsegurarEsquema()
    {
        AsegurarTrazabilidadConfig();
        AsegurarLotes();
        AsegurarMovimientosLote();
        AsegurarNumerosSerie();
        AsegurarConfiguracionCaducidad();
        AsegurarImportacionesLog();
    }

    /// <summary>
    /// The unique index on IdArticulo allows one configuration row per article, so a second insert
    /// for the same article fails. TipoControl is stored as text and defaults to NINGUNO.
    /// </summary>
    private static void AsegurarTrazabilidadConfig() => Ejecutar(@"
IF OBJECT_ID('dbo.TrazabilidadConfig','U') IS NULL
BEGIN
    CREATE TABLE dbo.TrazabilidadConfig (
        IdConfig              INT           IDENTITY(1,1) NOT NULL,
        IdArticulo            INT           NOT NULL,
        TipoControl           VARCHAR(20)   NOT NULL  DEFAULT 'NINGUNO',
        Activo                BIT           NOT NULL  DEFAULT 1,
        DiasAlertaProximo     INT           NOT NULL  DEFAULT 30,
        DiasAlertaCritico     INT           NOT NULL  DEFAULT 7,
        ControlSaldo          BIT           NOT NULL  DEFAULT 1,
        MesesGarantia         INT           NOT NULL  DEFAULT 12,
        RequerirSerieEntrada  BIT           NOT NULL  DEFAULT 1,
        RequerirSerieSalida   BIT           NOT NULL  DEFAULT 1,
        ControlGarantia       BIT           NOT NULL  DEFAULT 1,
        FechaAlta             DATETIME      NOT NULL  DEFAULT GETDATE(),
        UsuarioAlta           NVARCHAR(100) NULL,
        CONSTRAINT PK_TrazabilidadConfig PRIMARY KEY (IdConfig)
    );
    CREATE UNIQUE INDEX UX_TrazabilidadConfig_Art
        ON dbo.TrazabilidadConfig(IdArticulo);
END;");

    /// <summary>
    /// Lots are unique per (IdArticulo, NumeroLote, Almacen), so the same lot number may repeat
    /// across warehouses but not within one. Quantities keep four decimal places.
    /// </summary>
    private static void AsegurarLotes() => Ejecutar(@"
IF OBJECT_ID('dbo.Lotes','U') IS NULL
BEGIN
    CREATE TABLE dbo.Lotes (
        IdLote          INT           IDENTITY(1,1) NOT NULL,
        IdArticulo      INT           NOT NULL,
        NumeroLote      NVARCHAR(50)  NOT NULL,
        FechaEntrada    DATE          NOT NULL,
        FechaCaducidad  DATE          NULL,
        CantidadInicial DECIMAL(18,4) NOT NULL,
        CantidadActual  DECIMAL(18,4) NOT NULL,
        Almacen         NVARCHAR(100) NOT NULL,
        IdProveedor     INT           NULL,
        Estado          VARCHAR(20)   NOT NULL  DEFAULT 'ACTIVO',
        Observaciones   NVARCHAR(500) NULL,
        FechaAlta       DATETIME      NOT NULL  DEFAULT GETDATE(),
        UsuarioAlta     NVARCHAR(100) NULL,
        CONSTRAINT PK_Lotes PRIMARY KEY (IdLote)
    );
    CREATE UNIQUE INDEX UX_Lotes_ArtLoteAlm
        ON dbo.Lotes(IdArticulo, NumeroLote, Almacen);
END;");

    /// <summary>
    /// Movement rows have only their identity key. Nothing at the database level ties SaldoAnterior
    /// and SaldoActual to the lot's CantidadActual, so keeping them in step is up to the code that
    /// writes the rows.
    /// </summary>
    private static void AsegurarMovimientosLote() => Ejecutar(@"
IF OBJECT_ID('dbo.MovimientosLote','U') IS NULL
BEGIN
    CREATE TABLE dbo.MovimientosLote (
        IdMovLote       INT           IDENTITY(1,1) NOT NULL,
        IdLote          INT           NOT NULL,
        IdArticulo      INT           NOT NULL,
        TipoMovimiento  VARCHAR(20)   NOT NULL,
        Cantidad        DECIMAL(18,4) NOT NULL,
        SaldoAnterior   DECIMAL(18,4) NOT NULL,
        SaldoActual     DECIMAL(18,4) NOT NULL,
        TipoDocumento   VARCHAR(30)   NULL,
        IdDocumento     INT           NULL,
        Fecha           DATETIME      NOT NULL  DEFAULT GETDATE(),
        Usuario         NVARCHAR(100) NULL,
        Observaciones   NVARCHAR(500) NULL,
        CONSTRAINT PK_MovimientosLote PRIMARY KEY (IdMovLote)
    );
END;");

    /// <summary>
    /// Serial numbers are unique per article, not across articles. Estado starts as DISPONIBLE, and
    /// every date except FechaAlta is nullable.
    /// </summary>
    private static void AsegurarNumerosSerie() => Ejecutar(@"
IF OBJECT_ID('dbo.NumerosSerie','U') IS NULL
BEGIN
    CREATE TABLE dbo.NumerosSerie (
        IdSerie              INT           IDENTITY(1,1) NOT NULL,
        IdArticulo           INT           NOT NULL,
        NumeroSerie          NVARCHAR(100) NOT NULL,
        Estado               VARCHAR(20)   NOT NULL  DEFAULT 'DISPONIBLE',
        FechaEntrada         DATE          NULL,
        IdCompra             INT           NULL,
        IdProveedor          INT           NULL,
        FechaSalida          DATE          NULL,
        IdVenta              INT           NULL,
        IdCliente            INT           NULL,
        FechaInicioGarantia  DATE          NULL,
        FechaFinGarantia     DATE          NULL,
        Observaciones        NVARCHAR(500) NULL,
        FechaAlta            DATETIME      NOT NULL  DEFAULT GETDATE(),
        UsuarioAlta          NVARCHAR(100) NULL,
        CONSTRAINT PK_NumerosSerie PRIMARY KEY (IdSerie)
    );
    CREATE UNIQUE INDEX UX_NumerosSerie_ArtSerie
        ON dbo.NumerosSerie(IdArticulo, NumeroSerie);
END;");

    /// <summary>
    /// The seed INSERT sits inside the same IF block, so the single global row is added only when
    /// the table is created and is never duplicated on later runs.
    /// </summary>
    private static void AsegurarConfiguracionCaducidad() => Ejecutar(@"
IF OBJECT_ID('dbo.ConfiguracionCaducidad','U') IS NULL
BEGIN
    CREATE TABLE dbo.ConfiguracionCaducidad (
        IdConfig           INT           IDENTITY(1,1) NOT NULL,
        Nombre             NVARCHAR(100) NOT NULL  DEFAULT 'Config Global',
        DiasAlertaVerde    INT           NOT NULL  DEFAULT 60,
        DiasAlertaAmarillo INT           NOT NULL  DEFAULT 30,
        DiasAlertaRojo     INT           NOT NULL  DEFAULT 7,
        AplicaGlobal       BIT           NOT NULL  DEFAULT 1,
        FechaAlta          DATETIME      NOT NULL  DEFAULT GETDATE(),
        CONSTRAINT PK_ConfiguracionCaducidad PRIMARY KEY (IdConfig)
    );
    INSERT INTO dbo.ConfiguracionCaducidad
        (Nombre, DiasAlertaVerde, DiasAlertaAmarillo, DiasAlertaRojo, AplicaGlobal)
    VALUES ('Configuración Global', 60, 30, 7, 1);
END;");

    /// <summary>
    /// A log of import runs. Its counters default to 0 and mirror the totals of ImportResult,
    /// except that there is no column for warnings.
    /// </summary>
    private static void AsegurarImportacionesLog() => Ejecutar(@"
IF OBJECT_ID('dbo.ImportacionesLog','U') IS NULL
BEGIN
    CREATE TABLE dbo.ImportacionesLog (
        IdLog           INT           IDENTITY(1,1) NOT NULL,
        Fecha           DATETIME      NOT NULL  DEFAULT GETDATE(),
        Usuario         NVARCHAR(100) NULL,
        TipoImportacion VARCHAR(20)   NOT NULL,
        TotalFilas      INT           NOT NULL  DEFAULT 0,
        Insertadas      INT           NOT NULL  DEFAULT 0,
        Actualizadas    INT           NOT NULL  DEFAULT 0,
        Errores         INT           NOT NULL  DEFAULT 0,
        Ignoradas       INT           NOT NULL  DEFAULT 0,
        NombreArchivo   NVARCHAR(500) NULL,
        Observaciones   NVARCHAR(500) NULL,
        CONSTRAINT PK_ImportacionesLog PRIMARY KEY (IdLog)
    );
END;");

    /// <summary>
    /// Opens a new connection per script and disposes it when done, and the 60-second timeout
    /// applies to the whole batch. Any exception, including a failure to connect, is caught and
    /// only its message is written at debug level. Callers therefore get no signal that a table was
    /// not created.
    /// </summary>
    private static void Ejecutar(string sql)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cn);
            cmd.CommandTimeout = 60;
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[TrazabilidadSchemaHelper] {ex.Message}");
        }
    }
}
