/*
 * Adds schema for sync control, remote device pairing and tokens, real cash-cut timestamps,
 * per-store operating mode, lot and serial traceability, owner alerts, self-invoicing requests,
 * and extra columns and indexes on existing tables. Every method takes an open connection and
 * transaction and hands each T-SQL batch to Exec with both, so all batches of one step share the
 * caller's transaction. Each batch first checks through OBJECT_ID, COL_LENGTH or sys.indexes
 * whether its object already exists, and backfills only fill rows that are still NULL, so a step
 * can run again without failing. V325 and V326 alter ToGoTokens, which V322 creates, so they find
 * nothing to change unless V322 has run first.
 */
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Migraciones de esquema por versión. Idempotentes.
    /// </summary>
    internal static partial class Migrations
    {
        /// <summary>
        /// V3.2.1 — Infraestructura de la sync Azure ↔ local: tablas de control
        /// <c>SyncEstado</c> (marca de agua por tabla/dirección) y <c>SyncLog</c>
        /// (bitácora de corridas).
        /// </summary>
        internal static void V321_SyncEstadoYBitacora(SqlConnection c, SqlTransaction tx)
        {
            // The composite key Tabla plus Direccion allows one watermark row per table and per
            // direction. MarcaAgua is BINARY(8), the same width as a SQL Server rowversion value.
            // FilasAcum is a running total that starts at zero.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.SyncEstado', N'U') IS NULL
CREATE TABLE dbo.SyncEstado (
    Tabla         NVARCHAR(128) NOT NULL,
    Direccion     NVARCHAR(10)  NOT NULL,          -- 'bajada' | 'subida'
    MarcaAgua     BINARY(8)     NOT NULL CONSTRAINT DF_SyncEstado_Marca DEFAULT(0x0000000000000000),
    UltimaCorrida DATETIME      NULL,
    FilasAcum     BIGINT        NOT NULL CONSTRAINT DF_SyncEstado_Filas DEFAULT(0),
    CONSTRAINT PK_SyncEstado PRIMARY KEY (Tabla, Direccion)
);");

            // Each run is a separate row keyed by an identity column. Fecha takes the server's
            // local time from GETDATE(). Error is nullable, so a row can be written without any
            // error text.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.SyncLog', N'U') IS NULL
CREATE TABLE dbo.SyncLog (
    IdSyncLog  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Fecha      DATETIME      NOT NULL CONSTRAINT DF_SyncLog_Fecha DEFAULT(GETDATE()),
    Tabla      NVARCHAR(128) NOT NULL,
    Direccion  NVARCHAR(10)  NOT NULL,
    Filas      INT           NOT NULL CONSTRAINT DF_SyncLog_Filas DEFAULT(0),
    DuracionMs INT           NOT NULL CONSTRAINT DF_SyncLog_Dur DEFAULT(0),
    Error      NVARCHAR(2000) NULL
);");

            // The guard requires both the table and the absence of an index with this exact name.
            // An existing index on Fecha under another name would not stop this one from being
            // created.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.SyncLog', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_SyncLog_Fecha' AND object_id = OBJECT_ID(N'dbo.SyncLog'))
    CREATE INDEX IX_SyncLog_Fecha ON dbo.SyncLog (Fecha);");
        }

        /// <summary>
        /// V3.2.2 — ToGo remoto: tablas de vinculación por código y de tokens
        /// de API. Se guarda solo el hash del código y del token.
        /// </summary>
        internal static void V322_ToGoVinculacionesTokens(SqlConnection c, SqlTransaction tx)
        {
            // Only hashes are stored, up to 64 characters each. FechaCreacion uses
            // SYSUTCDATETIME(), which is UTC, unlike the GETDATE() defaults elsewhere in this
            // file. FechaExpira is NOT NULL with no default, so every insert must supply an
            // expiry.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ToGoVinculaciones', N'U') IS NULL
CREATE TABLE dbo.ToGoVinculaciones (
    IdVinculacion  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CodigoHash     VARCHAR(64)   NOT NULL,
    AlcanceTiendas NVARCHAR(400) NULL,
    Usado          BIT           NOT NULL CONSTRAINT DF_ToGoVinculaciones_Usado DEFAULT(0),
    FechaCreacion  DATETIME2     NOT NULL CONSTRAINT DF_ToGoVinculaciones_FechaCreacion DEFAULT(SYSUTCDATETIME()),
    FechaExpira    DATETIME2     NOT NULL,
    FechaUso       DATETIME2     NULL,
    CreadoPor      NVARCHAR(100) NULL,
    Dispositivo    NVARCHAR(200) NULL
);");

            // The unique index rejects a second pairing with the same CodigoHash. An insert of a
            // duplicate hash fails with a duplicate-key error instead of creating an ambiguous
            // code.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ToGoVinculaciones', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UX_ToGoVinculaciones_CodigoHash'
                     AND object_id = OBJECT_ID('dbo.ToGoVinculaciones'))
CREATE UNIQUE INDEX UX_ToGoVinculaciones_CodigoHash ON dbo.ToGoVinculaciones (CodigoHash);");

            // The foreign key needs ToGoVinculaciones to exist, which is why this batch runs after
            // the one that creates it. A token cannot point at a missing pairing. Under the
            // default NO ACTION rule, a pairing that still has tokens cannot be deleted.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ToGoTokens', N'U') IS NULL
CREATE TABLE dbo.ToGoTokens (
    IdToken        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TokenHash      VARCHAR(64)   NOT NULL,
    IdVinculacion  INT           NOT NULL,
    AlcanceTiendas NVARCHAR(400) NULL,
    Revocado       BIT           NOT NULL CONSTRAINT DF_ToGoTokens_Revocado DEFAULT(0),
    FechaCreacion  DATETIME2     NOT NULL CONSTRAINT DF_ToGoTokens_FechaCreacion DEFAULT(SYSUTCDATETIME()),
    UltimoUso      DATETIME2     NULL,
    Dispositivo    NVARCHAR(200) NULL,
    CONSTRAINT FK_ToGoTokens_Vinculacion FOREIGN KEY (IdVinculacion)
        REFERENCES dbo.ToGoVinculaciones (IdVinculacion)
);");

            // The unique index on TokenHash means a lookup by hash finds at most one token, and
            // inserting a repeated hash fails.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ToGoTokens', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UX_ToGoTokens_TokenHash'
                     AND object_id = OBJECT_ID('dbo.ToGoTokens'))
CREATE UNIQUE INDEX UX_ToGoTokens_TokenHash ON dbo.ToGoTokens (TokenHash);");
        }

        /// <summary>
        /// V3.2.3 — Fechas reales de cierre/apertura en <c>CorteCaja</c>.
        /// Agrega <c>FechaAperturaReal</c> y <c>FechaCierreReal</c>;
        /// <c>HoraInicio</c>/<c>HoraFin</c> quedan intactos para no romper la
        /// lógica legada.
        /// </summary>
        internal static void V323_CorteCajaFechasReales(SqlConnection c, SqlTransaction tx)
        {
            // CorteCaja is not created in this file. If the table is missing, this batch and the
            // three after it do nothing.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CorteCaja', N'U') IS NOT NULL AND COL_LENGTH('dbo.CorteCaja','FechaAperturaReal') IS NULL
    ALTER TABLE dbo.CorteCaja ADD FechaAperturaReal DATETIME NULL;");

            // The ALTER statements and the backfills are sent as separate batches. SQL Server
            // compiles a whole batch before running it, so an UPDATE in the same batch as the
            // ALTER could not see the new column.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CorteCaja', N'U') IS NOT NULL AND COL_LENGTH('dbo.CorteCaja','FechaCierreReal') IS NULL
    ALTER TABLE dbo.CorteCaja ADD FechaCierreReal DATETIME NULL;");

            // Backfill no destructivo (idempotente): Fecha del corte más los
            // segundos de la hora (TIME). Los cortes abiertos (Abierta) dejan
            // FechaCierreReal en NULL.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CorteCaja', N'U') IS NOT NULL AND COL_LENGTH('dbo.CorteCaja','FechaAperturaReal') IS NOT NULL
UPDATE dbo.CorteCaja
   SET FechaAperturaReal = DATEADD(SECOND,
        DATEDIFF(SECOND, CAST('00:00:00' AS TIME), ISNULL(HoraInicio, CAST('00:00:00' AS TIME))),
        CAST(Fecha AS DATETIME))
 WHERE FechaAperturaReal IS NULL AND Fecha IS NOT NULL;");

            // Example: a cut whose Fecha is day D at midnight, with HoraFin 18:30:00, gets
            // DATEDIFF = 18×3600 + 30×60 = 66600 seconds, so FechaCierreReal becomes D at
            // 18:30:00. A NULL HoraFin yields D at midnight. A NULL Estatus becomes '' and
            // therefore counts as not open, so that row is filled.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.CorteCaja', N'U') IS NOT NULL AND COL_LENGTH('dbo.CorteCaja','FechaCierreReal') IS NOT NULL
UPDATE dbo.CorteCaja
   SET FechaCierreReal = DATEADD(SECOND,
        DATEDIFF(SECOND, CAST('00:00:00' AS TIME), ISNULL(HoraFin, CAST('00:00:00' AS TIME))),
        CAST(Fecha AS DATETIME))
 WHERE FechaCierreReal IS NULL AND Fecha IS NOT NULL AND ISNULL(Estatus,'') <> 'Abierta';");
        }

        /// <summary>
        /// V3.2.4 — Árbitro de modo operativo: tabla maestra de modo
        /// por tienda. El modo por defecto es <c>Azure</c>.
        /// </summary>
        internal static void V324_ModoTiendaArbitro(SqlConnection c, SqlTransaction tx)
        {
            // IdTienda is the primary key, so each store has at most one row. No rows are inserted
            // here, and the 'Azure' default applies only to inserts that omit Modo.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ModoTienda', N'U') IS NULL
CREATE TABLE dbo.ModoTienda (
    IdTienda    INT           NOT NULL PRIMARY KEY,
    Modo        NVARCHAR(10)  NOT NULL CONSTRAINT DF_ModoTienda_Modo DEFAULT('Azure'),
    FechaCambio DATETIME      NOT NULL CONSTRAINT DF_ModoTienda_Fecha DEFAULT(GETDATE()),
    Motivo      NVARCHAR(400) NULL
);");
        }

        /// <summary>
        /// V3.2.5 — ToGo sesiones cortas. Extiende <c>ToGoTokens</c> con
        /// <c>TipoToken</c> (por defecto <c>dispositivo</c>), <c>IdUsuario</c>,
        /// <c>FechaExpira</c> e <c>IdTokenPadre</c> (enlace al token del
        /// dispositivo), con índice filtrado sobre <c>IdTokenPadre</c>.
        /// </summary>
        internal static void V325_ToGoTokensSesion(SqlConnection c, SqlTransaction tx)
        {
            // SQL Server fills existing rows when it adds a NOT NULL column with a default. Every
            // token that exists before this step therefore gets TipoToken 'dispositivo'.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ToGoTokens', N'U') IS NOT NULL AND COL_LENGTH('dbo.ToGoTokens','TipoToken') IS NULL
    ALTER TABLE dbo.ToGoTokens ADD TipoToken VARCHAR(12) NOT NULL CONSTRAINT DF_ToGoTokens_TipoToken DEFAULT('dispositivo');");

            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ToGoTokens', N'U') IS NOT NULL AND COL_LENGTH('dbo.ToGoTokens','IdUsuario') IS NULL
    ALTER TABLE dbo.ToGoTokens ADD IdUsuario INT NULL;");

            // FechaExpira is nullable, so tokens created before this column existed carry no
            // expiry value.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ToGoTokens', N'U') IS NOT NULL AND COL_LENGTH('dbo.ToGoTokens','FechaExpira') IS NULL
    ALTER TABLE dbo.ToGoTokens ADD FechaExpira DATETIME2 NULL;");

            // IdTokenPadre has no foreign key here. The link to the parent device token is only a
            // plain integer.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ToGoTokens', N'U') IS NOT NULL AND COL_LENGTH('dbo.ToGoTokens','IdTokenPadre') IS NULL
    ALTER TABLE dbo.ToGoTokens ADD IdTokenPadre INT NULL;");

            // The COL_LENGTH check keeps the index from being created when the column is missing.
            // The filter leaves out rows with a NULL parent, so tokens that have no parent never
            // enter this index.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ToGoTokens', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.ToGoTokens','IdTokenPadre') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_ToGoTokens_Padre'
                     AND object_id = OBJECT_ID('dbo.ToGoTokens'))
CREATE INDEX IX_ToGoTokens_Padre ON dbo.ToGoTokens (IdTokenPadre) WHERE IdTokenPadre IS NOT NULL;");
        }

        /// <summary>V3.2.6 — Columna ToGoTokens.App.</summary>
        internal static void V326_ToGoTokensApp(SqlConnection c, SqlTransaction tx)
        {
            // App is nullable, so existing tokens keep NULL in it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ToGoTokens', N'U') IS NOT NULL AND COL_LENGTH('dbo.ToGoTokens','App') IS NULL
    ALTER TABLE dbo.ToGoTokens ADD App NVARCHAR(100) NULL;");
        }

        /// <summary>
        /// V3.2.7 — Trazabilidad de mercancía (lotes/caducidad + series).
        /// Nuevas tablas TrazabilidadConfig, ConfiguracionCaducidad, Lotes,
        /// NumerosSerie y MovimientosLote, cada una con RowGuid para la sync.
        /// No se crean FKs. Es 100% aditivo.
        /// </summary>
        internal static void V327_SyncLotesTrazabilidad(SqlConnection c, SqlTransaction tx)
        {
            // The defaults are unnamed, so SQL Server generates their constraint names. The unique
            // index is created inside the same BEGIN…END as the table, so it is built only in the
            // run that creates the table. It allows one configuration row per IdArticulo.
            Exec(c, tx, @"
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
    CREATE UNIQUE INDEX UX_TrazabilidadConfig_Art ON dbo.TrazabilidadConfig(IdArticulo);
END;");

            // The seed row is inserted only in the run that creates the table. Running the step
            // again does not add a second global configuration row.
            Exec(c, tx, @"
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
    VALUES ('Configuracion Global', 60, 30, 7, 1);
END;");

            // The unique key is article, lot number and warehouse. The same NumeroLote can
            // therefore exist for one article in two different Almacen values. Quantities use
            // DECIMAL(18,4), which keeps four decimal places.
            Exec(c, tx, @"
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
    CREATE UNIQUE INDEX UX_Lotes_ArtLoteAlm ON dbo.Lotes(IdArticulo, NumeroLote, Almacen);
END;");

            // Uniqueness is per article. The same NumeroSerie may appear under different
            // IdArticulo values, but not twice for one article.
            Exec(c, tx, @"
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
    CREATE UNIQUE INDEX UX_NumerosSerie_ArtSerie ON dbo.NumerosSerie(IdArticulo, NumeroSerie);
END;");

            // The movement table has only its primary key. IdLote and IdArticulo are plain
            // integers, and each row records the balance before and after Cantidad.
            Exec(c, tx, @"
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

            // The table names are fixed literals that are interpolated into the SQL below. For
            // "Lotes", the loop builds DF_Lotes_RowGuid and UX_Lotes_RowGuid.
            string[] tablasSync = { "TrazabilidadConfig", "ConfiguracionCaducidad", "Lotes", "NumerosSerie", "MovimientosLote" };
            foreach (var t in tablasSync)
            {
                // SQL Server does not fill existing rows when it adds a nullable column with a
                // default unless WITH VALUES is given. Rows present before this step keep RowGuid
                // NULL, and only new inserts get a NEWID() value.
                Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.{t}', N'U') IS NOT NULL AND COL_LENGTH('dbo.{t}','RowGuid') IS NULL
    ALTER TABLE dbo.{t} ADD RowGuid UNIQUEIDENTIFIER NULL CONSTRAINT DF_{t}_RowGuid DEFAULT NEWID();");
                // The filter WHERE RowGuid IS NOT NULL keeps the many existing NULL rows out of
                // the unique index, so they do not collide with each other.
                Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.{t}', N'U') IS NOT NULL AND COL_LENGTH('dbo.{t}','RowGuid') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'UX_{t}_RowGuid' AND object_id = OBJECT_ID(N'dbo.{t}'))
    CREATE UNIQUE NONCLUSTERED INDEX UX_{t}_RowGuid ON dbo.{t} (RowGuid) WHERE RowGuid IS NOT NULL;");
            }
        }

        /// <summary>
        /// V3.2.8 — Panel-Dueño: motor de alertas. <c>AlertasReglas</c> guarda
        /// qué evento avisa, con qué umbral, por qué canal y a quién.
        /// <c>AlertasPendientes</c> es la cola de avisos por enviar, con
        /// intentos y último error.
        /// </summary>
        internal static void V328_AlertasDueno(SqlConnection c, SqlTransaction tx)
        {
            // A NULL IdTienda or NULL Umbral is permitted in a rule. Activo defaults to 1, so a
            // new rule is active unless the insert says otherwise.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.AlertasReglas', N'U') IS NULL
CREATE TABLE dbo.AlertasReglas (
    IdRegla      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Evento       VARCHAR(40)   NOT NULL,
    Umbral       DECIMAL(18,2) NULL,
    Canal        VARCHAR(20)   NOT NULL,
    Destinatario NVARCHAR(200) NOT NULL,
    IdTienda     INT           NULL,
    Activo       BIT           NOT NULL CONSTRAINT DF_AlertasReglas_Activo DEFAULT(1),
    FechaAlta    DATETIME      NOT NULL CONSTRAINT DF_AlertasReglas_Fecha DEFAULT(GETDATE())
);");

            // A new alert starts with Enviada 0 and Intentos 0. FechaEnvio and UltimoError stay
            // NULL until code elsewhere writes them.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.AlertasPendientes', N'U') IS NULL
CREATE TABLE dbo.AlertasPendientes (
    IdAlerta      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Evento        VARCHAR(40)    NOT NULL,
    Titulo        NVARCHAR(200)  NOT NULL,
    Mensaje       NVARCHAR(2000) NOT NULL,
    Canal         VARCHAR(20)    NOT NULL,
    Destinatario  NVARCHAR(200)  NOT NULL,
    FechaCreacion DATETIME       NOT NULL CONSTRAINT DF_AlertasPendientes_Fecha DEFAULT(GETDATE()),
    Enviada       BIT            NOT NULL CONSTRAINT DF_AlertasPendientes_Enviada DEFAULT(0),
    FechaEnvio    DATETIME       NULL,
    Intentos      INT            NOT NULL CONSTRAINT DF_AlertasPendientes_Intentos DEFAULT(0),
    UltimoError   NVARCHAR(500)  NULL
);");

            // The filtered index holds only rows with Enviada = 0. Unsent alerts can be found
            // quickly, and the index stays small as sent rows pile up.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.AlertasPendientes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'IX_AlertasPendientes_Pend'
                     AND object_id = OBJECT_ID('dbo.AlertasPendientes'))
CREATE INDEX IX_AlertasPendientes_Pend ON dbo.AlertasPendientes (Enviada) WHERE Enviada = 0;");
        }

        /// <summary>
        /// V3.2.9 — Autofactura CFDI: <c>AutofacturaSolicitudes</c> guarda las
        /// solicitudes de factura hechas por el cliente. IdVenta UNIQUE = una
        /// sola solicitud por venta.
        /// </summary>
        internal static void V329_AutofacturaSolicitudes(SqlConnection c, SqlTransaction tx)
        {
            // Field widths bound the input: Rfc allows up to 13 characters, CodigoPostal,
            // RegimenFiscal and UsoCFDI allow 5, and IpOrigen allows 45, the longest text form of
            // an IPv6 address. Estatus starts as 'PENDIENTE'.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.AutofacturaSolicitudes', N'U') IS NULL
CREATE TABLE dbo.AutofacturaSolicitudes (
    IdSolicitud    INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdVenta        INT           NOT NULL,
    FolioVenta     NVARCHAR(50)  NULL,
    Rfc            VARCHAR(13)   NOT NULL,
    RazonSocial    NVARCHAR(300) NOT NULL,
    CodigoPostal   VARCHAR(5)    NOT NULL,
    RegimenFiscal  VARCHAR(5)    NULL,
    UsoCFDI        VARCHAR(5)    NOT NULL,
    Correo         NVARCHAR(200) NOT NULL,
    FechaSolicitud DATETIME      NOT NULL CONSTRAINT DF_AutofacturaSol_Fecha DEFAULT(GETDATE()),
    Estatus        VARCHAR(15)   NOT NULL CONSTRAINT DF_AutofacturaSol_Estatus DEFAULT('PENDIENTE'),
    IdFactura      INT           NULL,
    Intentos       INT           NOT NULL CONSTRAINT DF_AutofacturaSol_Intentos DEFAULT(0),
    UltimoError    NVARCHAR(500) NULL,
    IpOrigen       VARCHAR(45)   NULL
);");

            // A second request for the same IdVenta fails with a duplicate-key error from this
            // index.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.AutofacturaSolicitudes', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = 'UX_AutofacturaSol_Venta'
                     AND object_id = OBJECT_ID('dbo.AutofacturaSolicitudes'))
CREATE UNIQUE INDEX UX_AutofacturaSol_Venta ON dbo.AutofacturaSolicitudes (IdVenta);");
        }

        /// <summary>V3.3.0 — Categorias.VisibleTouch (por defecto visible).</summary>
        internal static void V330_CategoriasVisibleTouch(SqlConnection c, SqlTransaction tx)
        {
            // Because the column is NOT NULL with a default, every existing category is filled
            // with 1.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Categorias', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Categorias', 'VisibleTouch') IS NULL
ALTER TABLE dbo.Categorias
    ADD VisibleTouch BIT NOT NULL CONSTRAINT DF_Categorias_VisibleTouch DEFAULT(1);");
        }

        /// <summary>
        /// V3.3.1 — Latido de la sync: <c>SyncHeartbeat</c> guarda una fila por
        /// tienda con su modo, última ronda, filas subidas y errores.
        /// </summary>
        internal static void V331_SyncHeartbeat(SqlConnection c, SqlTransaction tx)
        {
            // There is one row per store, keyed by IdTienda. Modo is NOT NULL with no default, so
            // each insert must set it. No rows are seeded here.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.SyncHeartbeat', N'U') IS NULL
CREATE TABLE dbo.SyncHeartbeat (
    IdTienda        INT          NOT NULL PRIMARY KEY,
    Modo            VARCHAR(10)  NOT NULL,
    FechaCambioModo DATETIME     NULL,
    UltimaRonda     DATETIME     NULL,
    FilasSubidas    INT          NOT NULL CONSTRAINT DF_SyncHeartbeat_Filas DEFAULT(0),
    Errores         INT          NOT NULL CONSTRAINT DF_SyncHeartbeat_Errores DEFAULT(0),
    ActualizadoUtc  DATETIME     NULL
);");
        }

        /// <summary>V3.3.2 — Índices por fecha en bitácoras.</summary>
        internal static void V332_IndicesBitacorasPorFecha(SqlConnection c, SqlTransaction tx)
        {
            // (Tabla, Columna de fecha, Índice) — si la tabla o la columna no
            // existe todavía, el guard correspondiente hace no-op (idempotente).
            var indices = new[]
            {
                ("CFDILog",                  "FechaPeticion",  "IX_CFDILog_FechaPeticion"),
                ("BitacoraAutorizaciones",   "Fecha",          "IX_BitacoraAutorizaciones_Fecha"),
                ("BitacoraFallosFinancieros","Fecha",          "IX_BitacoraFallosFinancieros_Fecha"),
                ("BitacoraComandaAcciones",  "Fecha",          "IX_BitacoraComandaAcciones_Fecha"),
                ("BitacoraPrecios",          "Fecha",          "IX_BitacoraPrecios_Fecha"),
                ("TransaccionesTerminal",    "Fecha",          "IX_TransaccionesTerminal_Fecha"),
                ("PagosNetPay",              "FechaAlta",      "IX_PagosNetPay_FechaAlta"),
                ("AlertasPendientes",        "FechaCreacion",  "IX_AlertasPendientes_FechaCreacion"),
                ("PedidosWebEntrada",        "FechaRecepcion", "IX_PedidosWebEntrada_FechaRecepcion"),
                ("EstatusWebHist",           "Fecha",          "IX_EstatusWebHist_Fecha"),
            };
            // Each tuple is handled by its own batch, so a missing table or column skips only that
            // entry. Example: ("CFDILog", "FechaPeticion", "IX_CFDILog_FechaPeticion") becomes
            // CREATE INDEX IX_CFDILog_FechaPeticion ON dbo.CFDILog (FechaPeticion), run only when
            // both checks pass and no index with that name exists.
            foreach (var (tabla, columna, indice) in indices)
            {
                Exec(c, tx, $@"
IF OBJECT_ID(N'dbo.{tabla}', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.{tabla}', '{columna}') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = '{indice}' AND object_id = OBJECT_ID('dbo.{tabla}'))
CREATE INDEX {indice} ON dbo.{tabla} ({columna});");
            }
        }

        /// <summary>
        /// V3.3.3 — Multi-tipo de comprobante: <c>Facturas.TipoComprobante</c>.
        /// Backfill deducido de <c>Serie</c>: las series que empiezan con "NC"
        /// se marcan como E (egreso / nota de crédito), el resto como I
        /// (ingreso). Se aplica solo si la tabla existe.
        /// </summary>
        internal static void V333_FacturasTipoComprobante(SqlConnection c, SqlTransaction tx)
        {
            // If TablaExisteMig reports Facturas as absent, the step returns before sending any
            // batch.
            if (!TablaExisteMig(c, tx, "Facturas")) return;

            // The column is nullable, so the backfill below can tell rows it has not classified
            // yet by their NULL value.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Facturas', 'TipoComprobante') IS NULL
    ALTER TABLE dbo.Facturas ADD TipoComprobante CHAR(1) NULL;");

            // Example: Serie ' nc-01' becomes 'NC-01' after LTRIM and UPPER, matches 'NC%', and
            // gets 'E'. Serie 'A' or NULL, which becomes '', gets 'I'. Rows that already have a
            // type are left unchanged.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Facturas', 'TipoComprobante') IS NOT NULL
   AND COL_LENGTH('dbo.Facturas', 'Serie') IS NOT NULL
    UPDATE dbo.Facturas
       SET TipoComprobante = CASE WHEN UPPER(LTRIM(ISNULL(Serie, ''))) LIKE 'NC%' THEN 'E' ELSE 'I' END
     WHERE TipoComprobante IS NULL;");
        }

        /// <summary>
        /// V3.3.4 — Cotizaciones.IdVendedor, con backfill desde
        /// <c>Usuarios.IdVendedor</c> vía <c>Cotizaciones.IdUsuario</c>.
        /// <c>IdUsuario</c> se queda intacta como columna legada.
        /// </summary>
        internal static void V334_CotizacionesVendedor(SqlConnection c, SqlTransaction tx)
        {
            // The step is skipped entirely if TablaExisteMig reports that Cotizaciones is missing.
            if (!TablaExisteMig(c, tx, "Cotizaciones")) return;

            Exec(c, tx, @"
IF COL_LENGTH('dbo.Cotizaciones', 'IdVendedor') IS NULL
    ALTER TABLE dbo.Cotizaciones ADD IdVendedor INT NULL;");

            // The UPDATE is wrapped in EXEC so it is compiled only when it runs, after the
            // COL_LENGTH guards pass. A database without Usuarios.IdVendedor therefore does not
            // fail at compile time. Quotes whose user has no vendor keep IdVendedor NULL.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Cotizaciones', 'IdVendedor') IS NOT NULL
   AND COL_LENGTH('dbo.Cotizaciones', 'IdUsuario') IS NOT NULL
   AND COL_LENGTH('dbo.Usuarios', 'IdVendedor') IS NOT NULL
    EXEC(N'UPDATE co
       SET co.IdVendedor = u.IdVendedor
      FROM dbo.Cotizaciones co
      JOIN dbo.Usuarios u ON u.IdUsuario = co.IdUsuario
     WHERE co.IdVendedor IS NULL
       AND u.IdVendedor IS NOT NULL;');");
        }

        /// <summary>
        /// V3.3.5 — Articulos.ManejaPrecioMinimo + PrecioMinimo. Columnas nuevas
        /// DEFAULT 0/NULL → filas existentes intactas.
        /// </summary>
        internal static void V335_ArticulosPrecioMinimo(SqlConnection c, SqlTransaction tx)
        {
            // The step is skipped entirely if TablaExisteMig reports that Articulos is missing.
            if (!TablaExisteMig(c, tx, "Articulos")) return;

            // Because the column is NOT NULL with DEFAULT(0), every existing article gets 0 and
            // does not enforce a minimum price.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Articulos', 'ManejaPrecioMinimo') IS NULL
    ALTER TABLE dbo.Articulos ADD ManejaPrecioMinimo BIT NOT NULL
        CONSTRAINT DF_Articulos_ManejaPrecioMinimo DEFAULT(0);");

            // PrecioMinimo is nullable, so existing articles have no minimum price value until one
            // is set.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.Articulos', 'PrecioMinimo') IS NULL
    ALTER TABLE dbo.Articulos ADD PrecioMinimo DECIMAL(18,4) NULL;");
        }
    }
}
