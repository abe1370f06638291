/*
 * Creates the SQL Server schema for prescription control if it is missing: doctors, prescription
 * types, controlled-substance classes, controlled articles, prescriptions and their lines,
 * dispensings and their lines, a regulatory movement log, indexes and three stored procedures.
 * Each piece is a T-SQL string guarded by OBJECT_ID, COL_LENGTH or sys.indexes checks, so a
 * repeated run leaves existing objects as they are. AsegurarEsquema first ensures the local-time
 * function that the procedures call. It then runs every string in sequence through EjecutarBloque
 * on one connection and one reused command, in an order that creates each referenced table before
 * the tables whose foreign keys point to it. AsegurarColumnasLog runs only the log-column patch on
 * its own connection and logs failures instead of throwing.
 */
using System;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Farmacia
{
    /// <summary>
    /// Crea todas las tablas y artefactos necesarios para la gestión de Control de Recetas.
    /// </summary>
    public static class RecetasSchemaHelper
    {
        // ── DDL: tabla maestra de tipos de receta (COFEPRIS) ──────────────────
        internal const string DdlTiposReceta = @"
IF OBJECT_ID('dbo.TiposReceta','U') IS NULL
BEGIN
    CREATE TABLE dbo.TiposReceta (
        IdTipo              INT IDENTITY PRIMARY KEY,
        Clave               VARCHAR(20)  NOT NULL,
        Nombre              VARCHAR(100) NOT NULL,
        DiasVigencia        INT NOT NULL,
        PermiteControlados  BIT DEFAULT 0,
        RequiereSello       BIT DEFAULT 0,
        RequiereFirma       BIT DEFAULT 1,
        MaxSurtidos         INT DEFAULT 1,
        ColorReceta         VARCHAR(30),
        NormaNOM            VARCHAR(100),
        Activo              BIT DEFAULT 1,
        UNIQUE (Clave)
    );
END";

        // ── DDL: clasificación de controlados ────────────────────────────────
        internal const string DdlClasificacionControlados = @"
IF OBJECT_ID('dbo.ClasificacionControlados','U') IS NULL
BEGIN
    CREATE TABLE dbo.ClasificacionControlados (
        IdClasificacion         INT IDENTITY PRIMARY KEY,
        Clave                   VARCHAR(20)  NOT NULL,
        Nombre                  VARCHAR(100) NOT NULL,
        Grupo                   VARCHAR(50),
        RequiereTipoReceta      VARCHAR(20),
        MaxUnidadesPorReceta    INT,
        DiasVigenciaReceta      INT DEFAULT 30,
        NormaAplicable          VARCHAR(100),
        Descripcion             VARCHAR(300),
        Activo                  BIT DEFAULT 1,
        IdTipoRecetaRequerida   INT NULL,
        UNIQUE (Clave)
    );
END";

        // Columnas añadidas para el surtido por partes.
        // Son opcionales (NULL o con DEFAULT).
        internal const string DdlColumnasSurtidoPorPartes = @"
IF OBJECT_ID(N'dbo.Recetas', N'U') IS NOT NULL AND COL_LENGTH('dbo.Recetas','DomicilioPaciente') IS NULL
    ALTER TABLE dbo.Recetas ADD DomicilioPaciente VARCHAR(300) NULL;
IF OBJECT_ID(N'dbo.RecetaDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.RecetaDetalle','DiasTratamiento') IS NULL
    ALTER TABLE dbo.RecetaDetalle ADD DiasTratamiento INT NULL;
IF OBJECT_ID(N'dbo.RecetaSurtidos', N'U') IS NOT NULL AND COL_LENGTH('dbo.RecetaSurtidos','Cancelado') IS NULL
    ALTER TABLE dbo.RecetaSurtidos ADD Cancelado BIT NOT NULL CONSTRAINT DF_RecetaSurtidos_Cancelado DEFAULT(0);
IF OBJECT_ID(N'dbo.RecetaSurtidos', N'U') IS NOT NULL AND COL_LENGTH('dbo.RecetaSurtidos','FechaCancelacion') IS NULL
    ALTER TABLE dbo.RecetaSurtidos ADD FechaCancelacion DATETIME NULL;
IF OBJECT_ID(N'dbo.RecetaSurtidoDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.RecetaSurtidoDetalle','CantidadDevuelta') IS NULL
    ALTER TABLE dbo.RecetaSurtidoDetalle ADD CantidadDevuelta DECIMAL(18,4) NOT NULL CONSTRAINT DF_RecetaSurtidoDetalle_CantidadDevuelta DEFAULT(0);";

        // ── Asegurar que todas las tablas existen ─────────────────────────────
        public static void AsegurarEsquema()
        {
            // Aseguramos la función escalar de la zona horaria antes de crear SPs que la usan,
            // para que ningún SP del módulo de recetas compute fechas en UTC de distinta zona.
            IxriZo.Configuracion.HorarioSqlHelper.AsegurarFuncionSiFalta();

            // Every block below shares this connection and runs in sequence on the same session.
            // No transaction wraps them, so an exception from any block stops the remaining blocks
            // and leaves the earlier ones applied.
            using var cn  = SqlConnectionFactory.OpenNew("AsegurarEsquema", @"C:\ixrizo-inst\IxriZo\Farmacia\RecetasSchemaHelper.cs");
            // The command starts without text because EjecutarBloque assigns CommandText before
            // each execution.
            using var cmd = new SqlCommand { Connection = cn };

            // Orden de creación respeta dependencias FK
            EjecutarBloque(cmd, CrearTablaMedicos());
            // TiposReceta, like Medicos above, must exist before Recetas, whose IdTipoReceta and
            // IdMedico columns carry foreign keys to them.
            EjecutarBloque(cmd, DdlTiposReceta);
            // ClasificacionControlados must precede ArticulosControlados, whose IdClasificacion
            // references it.
            EjecutarBloque(cmd, DdlClasificacionControlados);
            // Creating this table before the sync lets the sync's OBJECT_ID guard pass on a fresh
            // database.
            EjecutarBloque(cmd, CrearTablaArticulosControlados());
            // The sync also needs dbo.Articulos with a RequiereReceta column, which this class
            // does not create. If either is absent, the block does nothing.
            EjecutarBloque(cmd, SincronizarRequiereRecetaControlados());
            // Recetas must exist before RecetaDetalle and RecetaSurtidos, both of which reference
            // IdReceta.
            EjecutarBloque(cmd, CrearTablaRecetas());
            // RecetaDetalle depends only on Recetas.
            EjecutarBloque(cmd, CrearTablaRecetaDetalle());
            // RecetaSurtidos must precede RecetaSurtidoDetalle, which references IdSurtido.
            EjecutarBloque(cmd, CrearTablaRecetaSurtidos());
            // RecetaSurtidoDetalle has a foreign key only to RecetaSurtidos. Its IdDetalle column
            // carries no constraint.
            EjecutarBloque(cmd, CrearTablaRecetaSurtidoDetalle());
            // The CREATE statement lacks the five extra log columns, so the next block adds them
            // even on a fresh database.
            EjecutarBloque(cmd, CrearTablaLogCOFEPRIS());
            // This patch runs after the log table exists, so its OBJECT_ID guard passes.
            EjecutarBloque(cmd, AsegurarColumnasLogCOFEPRIS());
            // On a fresh database the CREATE statements above already include these columns, so
            // every COL_LENGTH test is non-null and nothing changes. Only tables created before
            // those columns existed get altered.
            EjecutarBloque(cmd, DdlColumnasSurtidoPorPartes);
            // Each index is checked by name across all of sys.indexes, not per table. All
            // referenced tables exist by this point.
            EjecutarBloque(cmd, CrearIndices());
            // CREATE PROCEDURE must be the only statement in its batch, hence the EXEC wrapping. A
            // stub is created only when the procedure is missing, and the ALTER then replaces the
            // body on every run. Quotes inside the body are doubled because it sits inside an EXEC
            // string. This procedure returns PENDIENTE or SURTIDA_PARCIAL prescriptions whose
            // local-day distance to FechaVencimiento is between 0 and @DiasRango (default 7). For
            // example, a prescription expiring in 3 days is listed, while one that expired
            // yesterday gives -1 and is excluded.
            EjecutarBloque(cmd, CrearSP_RecetasPorVencer());
            // A NULL @Fecha becomes today's local date. Rows match when FechaMovimiento cast to
            // DATE equals it, and they come newest first. The left joins keep log rows with no
            // matching article or doctor, and the doctor name then becomes an empty string.
            EjecutarBloque(cmd, CrearSP_MovimientosControladosDia());
            // For each controlled article, this procedure sums ENTRADA and SALIDA quantities.
            // SaldoActual comes from the log row with the latest FechaMovimiento rather than from
            // those totals. An article with no log rows shows zeros, and one with no Articulos
            // match shows its id as the name.
            EjecutarBloque(cmd, CrearSP_InventarioControlados());
        }

        /// <summary>
        /// Asegura que la tabla LogCOFEPRIS tenga todas las columnas requeridas aunque
        /// haya sido creada antes.
        /// </summary>
        public static void AsegurarColumnasLog()
        {
            // Failures while opening the connection or executing are caught here and only logged,
            // so callers never see them and the columns may remain missing.
            try
            {
                // A separate connection makes this method usable without running the full
                // AsegurarEsquema sequence.
                using var cn  = SqlConnectionFactory.OpenNew("AsegurarColumnasLog", @"C:\ixrizo-inst\IxriZo\Farmacia\RecetasSchemaHelper.cs");
                // The batch is itself guarded by OBJECT_ID, so it does nothing when LogCOFEPRIS
                // does not exist yet.
                using var cmd = new SqlCommand(AsegurarColumnasLogCOFEPRIS(), cn);
                // The affected-row count is discarded, since DDL gives no useful count.
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, at debug level, with no stack trace.
                AppLogger.Debug($"[RecetasSchemaHelper.AsegurarColumnasLog] {ex.Message}", null);
            }
        }

        /// <summary>
        /// This method runs one schema string as a single batch on the shared command. Because each
        /// string goes to the server as one batch, client-side GO separators cannot be used, which
        /// is why procedure bodies are wrapped in EXEC.
        /// </summary>
        private static void EjecutarBloque(SqlCommand cmd, string sql)
        {
            // Null or blank strings are skipped rather than being sent to the server as an empty
            // command.
            if (string.IsNullOrWhiteSpace(sql)) return;
            // Overwriting CommandText lets one command serve every block. No parameters are ever
            // added, so only the text changes between runs.
            cmd.CommandText = sql;
            // An exception here propagates to AsegurarEsquema and aborts the remaining blocks.
            cmd.ExecuteNonQuery();
        }

        // ── DDL: Médicos ──────────────────────────────────────────────────────
        private static string CrearTablaMedicos() => @"
IF OBJECT_ID('dbo.Medicos','U') IS NULL
BEGIN
    CREATE TABLE dbo.Medicos (
        IdMedico                INT IDENTITY PRIMARY KEY,
        Nombre                  VARCHAR(150) NOT NULL,
        ApellidoPaterno         VARCHAR(100) NOT NULL,
        ApellidoMaterno         VARCHAR(100),
        Cedula                  VARCHAR(50)  NOT NULL,
        CedulaEspecialidad      VARCHAR(50),
        Especialidad            VARCHAR(100),
        RFC                     VARCHAR(13),
        Telefono                VARCHAR(20),
        Email                   VARCHAR(100),
        Clinica                 VARCHAR(150),
        Direccion               VARCHAR(300),
        FolioSSA                VARCHAR(50),
        HabilitadoControlados   BIT DEFAULT 0,
        Activo                  BIT DEFAULT 1,
        FechaAlta               DATETIME DEFAULT GETDATE(),
        UsuarioAlta             VARCHAR(50),
        UNIQUE (Cedula)
    );
END";

        /// <summary>
        /// This sets Articulos.RequiereReceta to 1 for articles listed in ArticulosControlados
        /// whose own flag is 1 or NULL while the article's flag is 0 or NULL. For example, a
        /// controlled row with NULL and an article with NULL becomes 1, but a controlled row with 0
        /// leaves the article untouched. The block never clears a flag. The UPDATE runs through
        /// EXEC so it is compiled only after the guards pass, because a direct reference to a
        /// missing column would fail when the batch compiles.
        /// </summary>
        private static string SincronizarRequiereRecetaControlados() => @"
IF OBJECT_ID('dbo.ArticulosControlados','U') IS NOT NULL
   AND OBJECT_ID('dbo.Articulos','U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos','RequiereReceta') IS NOT NULL
    EXEC('UPDATE a
    SET a.RequiereReceta = 1
    FROM dbo.Articulos a
    JOIN dbo.ArticulosControlados ac ON ac.IdArticulo = a.IdArticulo
    WHERE ISNULL(ac.RequiereReceta, 1) = 1
      AND ISNULL(a.RequiereReceta, 0) = 0;');";

        // ── DDL: Artículos controlados ────────────────────────────────────────
        private static string CrearTablaArticulosControlados() => @"
IF OBJECT_ID('dbo.ArticulosControlados','U') IS NULL
BEGIN
    CREATE TABLE dbo.ArticulosControlados (
        IdArticuloControlado    INT IDENTITY PRIMARY KEY,
        IdArticulo              INT NOT NULL,
        IdClasificacion         INT NOT NULL,
        RequiereReceta          BIT DEFAULT 1,
        MaxUnidadesReceta       INT,
        RegistroSanitario       VARCHAR(50),
        ClaveProducto           VARCHAR(50),
        FechaAlta               DATETIME DEFAULT GETDATE(),
        UsuarioAlta             VARCHAR(50),
        UNIQUE (IdArticulo),
        FOREIGN KEY (IdClasificacion) REFERENCES dbo.ClasificacionControlados(IdClasificacion)
    );
END";

        // ── DDL: Recetas (encabezado) ─────────────────────────────────────────
        private static string CrearTablaRecetas() => @"
IF OBJECT_ID('dbo.Recetas','U') IS NULL
BEGIN
    CREATE TABLE dbo.Recetas (
        IdReceta            INT IDENTITY PRIMARY KEY,
        FolioReceta         VARCHAR(50)  NOT NULL,
        FolioInterno        VARCHAR(30),
        IdMedico            INT NOT NULL,
        IdCliente           INT,
        NombrePaciente      VARCHAR(200) NOT NULL,
        EdadPaciente        INT,
        SexoPaciente        CHAR(1) DEFAULT 'M',
        IdTipoReceta        INT NOT NULL,
        FechaEmision        DATE NOT NULL,
        FechaVencimiento    DATE,           -- calculado al insertar
        FechaRegistro       DATETIME DEFAULT GETDATE(),
        Estado              VARCHAR(20) DEFAULT 'PENDIENTE',
        MaxSurtidos         INT DEFAULT 1,
        SurtidosRealizados  INT DEFAULT 0,
        Retenida            BIT DEFAULT 0,
        ImagenReceta        VARBINARY(MAX),
        Observaciones       VARCHAR(500),
        UsuarioRegistro     VARCHAR(50),
        DomicilioPaciente   VARCHAR(300) NULL,
        FOREIGN KEY (IdMedico) REFERENCES dbo.Medicos(IdMedico),
        FOREIGN KEY (IdTipoReceta) REFERENCES dbo.TiposReceta(IdTipo),
        UNIQUE (FolioReceta, IdMedico)
    );
END";

        // ── DDL: Partidas de la receta ────────────────────────────────────────
        private static string CrearTablaRecetaDetalle() => @"
IF OBJECT_ID('dbo.RecetaDetalle','U') IS NULL
BEGIN
    CREATE TABLE dbo.RecetaDetalle (
        IdDetalle           INT IDENTITY PRIMARY KEY,
        IdReceta            INT NOT NULL,
        IdArticulo          INT NOT NULL,
        CantidadRecetada    DECIMAL(18,4) NOT NULL,
        Dosis               VARCHAR(100),
        Duracion            VARCHAR(100),
        Indicaciones        VARCHAR(500),
        CantidadSurtida     DECIMAL(18,4) DEFAULT 0,
        Estado              VARCHAR(20) DEFAULT 'PENDIENTE',
        DiasTratamiento     INT NULL,
        FOREIGN KEY (IdReceta) REFERENCES dbo.Recetas(IdReceta)
    );
END";

        // ── DDL: Surtidos de receta ───────────────────────────────────────────
        private static string CrearTablaRecetaSurtidos() => @"
IF OBJECT_ID('dbo.RecetaSurtidos','U') IS NULL
BEGIN
    CREATE TABLE dbo.RecetaSurtidos (
        IdSurtido           INT IDENTITY PRIMARY KEY,
        IdReceta            INT NOT NULL,
        NumeroSurtido       INT NOT NULL,
        IdVenta             INT NOT NULL,
        FechaSurtido        DATETIME DEFAULT GETDATE(),
        IdCliente           INT,
        UsuarioSurtio       VARCHAR(50),
        Observaciones       VARCHAR(300),
        Cancelado           BIT NOT NULL CONSTRAINT DF_RecetaSurtidos_Cancelado DEFAULT(0),
        FechaCancelacion    DATETIME NULL,
        FOREIGN KEY (IdReceta) REFERENCES dbo.Recetas(IdReceta)
    );
END";

        // ── DDL: Detalle de cada surtido ──────────────────────────────────────
        private static string CrearTablaRecetaSurtidoDetalle() => @"
IF OBJECT_ID('dbo.RecetaSurtidoDetalle','U') IS NULL
BEGIN
    CREATE TABLE dbo.RecetaSurtidoDetalle (
        IdSurtidoDetalle    INT IDENTITY PRIMARY KEY,
        IdSurtido           INT NOT NULL,
        IdDetalle           INT NOT NULL,
        IdArticulo          INT NOT NULL,
        CantidadSurtida     DECIMAL(18,4) NOT NULL,
        IdLote              INT,
        NumeroLote          VARCHAR(50),
        FechaCaducidad      DATE,
        PrecioUnitario      DECIMAL(18,4),
        Importe             DECIMAL(18,4),
        CantidadDevuelta    DECIMAL(18,4) NOT NULL CONSTRAINT DF_RecetaSurtidoDetalle_CantidadDevuelta DEFAULT(0),
        FOREIGN KEY (IdSurtido) REFERENCES dbo.RecetaSurtidos(IdSurtido)
    );
END";

        // ── DDL: Bitácora COFEPRIS ────────────────────────────────────────────
        private static string CrearTablaLogCOFEPRIS() => @"
IF OBJECT_ID('dbo.LogCOFEPRIS','U') IS NULL
BEGIN
    CREATE TABLE dbo.LogCOFEPRIS (
        IdLog               INT IDENTITY PRIMARY KEY,
        FechaMovimiento     DATETIME DEFAULT GETDATE(),
        TipoMovimiento      VARCHAR(20)  NOT NULL,
        IdArticulo          INT NOT NULL,
        IdClasificacion     INT NOT NULL,
        CantidadMovimiento  DECIMAL(18,4) NOT NULL,
        SaldoAnterior       DECIMAL(18,4) DEFAULT 0,
        SaldoActual         DECIMAL(18,4) DEFAULT 0,
        TipoDocumento       VARCHAR(30),
        IdDocumento         INT,
        IdReceta            INT,
        FolioReceta         VARCHAR(50),
        IdMedico            INT,
        NombrePaciente      VARCHAR(200),
        Usuario             VARCHAR(50),
        Observaciones       VARCHAR(500),
        PeriodoReporte      VARCHAR(7)   -- YYYY-MM
    );
END";

        // ── Columnas adicionales para bitácora COFEPRIS (idempotente) ────────
        private static string AsegurarColumnasLogCOFEPRIS() => @"
IF OBJECT_ID('dbo.LogCOFEPRIS','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.LogCOFEPRIS','CedulaMedico')      IS NULL ALTER TABLE dbo.LogCOFEPRIS ADD CedulaMedico      VARCHAR(50)  NULL;
    IF COL_LENGTH('dbo.LogCOFEPRIS','DomicilioPaciente') IS NULL ALTER TABLE dbo.LogCOFEPRIS ADD DomicilioPaciente VARCHAR(300) NULL;
    IF COL_LENGTH('dbo.LogCOFEPRIS','Lote')              IS NULL ALTER TABLE dbo.LogCOFEPRIS ADD Lote              VARCHAR(50)  NULL;
    IF COL_LENGTH('dbo.LogCOFEPRIS','FechaCaducidad')    IS NULL ALTER TABLE dbo.LogCOFEPRIS ADD FechaCaducidad    DATE         NULL;
    IF COL_LENGTH('dbo.LogCOFEPRIS','RegistroSanitario') IS NULL ALTER TABLE dbo.LogCOFEPRIS ADD RegistroSanitario VARCHAR(50)  NULL;
END";

        // ── Índices de apoyo ──────────────────────────────────────────────────
        private static string CrearIndices() => @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Recetas_Estado')
    CREATE INDEX IX_Recetas_Estado  ON dbo.Recetas(Estado);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Recetas_Medico')
    CREATE INDEX IX_Recetas_Medico  ON dbo.Recetas(IdMedico);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_LogCOFEPRIS_Periodo')
    CREATE INDEX IX_LogCOFEPRIS_Periodo ON dbo.LogCOFEPRIS(PeriodoReporte);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_LogCOFEPRIS_Articulo')
    CREATE INDEX IX_LogCOFEPRIS_Articulo ON dbo.LogCOFEPRIS(IdArticulo);";

        // ── SP: Recetas próximas a vencer ─────────────────────────────────────
        private static string CrearSP_RecetasPorVencer() => @"
IF OBJECT_ID('dbo.SP_RecetasPorVencer','P') IS NULL
    EXEC('CREATE PROCEDURE dbo.SP_RecetasPorVencer AS BEGIN RETURN 0 END');
EXEC('ALTER PROCEDURE dbo.SP_RecetasPorVencer
    @DiasRango INT = 7
AS
BEGIN
    SET NOCOUNT ON;
    SELECT r.IdReceta, r.FolioInterno, r.FolioReceta,
           m.Nombre + '' '' + m.ApellidoPaterno AS NombreMedico,
           r.NombrePaciente, t.Nombre AS NombreTipo,
           r.FechaVencimiento,
           DATEDIFF(DAY, CAST(dbo.fn_HoraLocal() AS DATE), r.FechaVencimiento) AS DiasParaVencer,
           r.Estado
    FROM dbo.Recetas r
    JOIN dbo.Medicos m ON m.IdMedico = r.IdMedico
    JOIN dbo.TiposReceta t ON t.IdTipo = r.IdTipoReceta
    WHERE r.Estado IN (''PENDIENTE'',''SURTIDA_PARCIAL'')
      AND r.FechaVencimiento IS NOT NULL
      AND DATEDIFF(DAY, CAST(dbo.fn_HoraLocal() AS DATE), r.FechaVencimiento) BETWEEN 0 AND @DiasRango
    ORDER BY r.FechaVencimiento;
END');";

        // ── SP: Movimientos controlados del día ───────────────────────────────
        // El día por omisión se toma de la hora local vía dbo.fn_HoraLocal().
        private static string CrearSP_MovimientosControladosDia() => @"
IF OBJECT_ID('dbo.SP_MovimientosControladosDia','P') IS NULL
    EXEC('CREATE PROCEDURE dbo.SP_MovimientosControladosDia AS BEGIN RETURN 0 END');
EXEC('ALTER PROCEDURE dbo.SP_MovimientosControladosDia
    @Fecha DATE = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @Fecha IS NULL SET @Fecha = CAST(dbo.fn_HoraLocal() AS DATE);
    SELECT l.*, a.Nombre AS NombreArticulo,
           ISNULL(m.Nombre + '' '' + m.ApellidoPaterno, '''') AS NombreMedico
    FROM dbo.LogCOFEPRIS l
    LEFT JOIN dbo.Articulos a ON a.IdArticulo = l.IdArticulo
    LEFT JOIN dbo.Medicos m ON m.IdMedico = l.IdMedico
    WHERE CAST(l.FechaMovimiento AS DATE) = @Fecha
    ORDER BY l.FechaMovimiento DESC;
END');";

        // ── SP: Inventario actual de controlados ──────────────────────────────
        private static string CrearSP_InventarioControlados() => @"
IF OBJECT_ID('dbo.SP_InventarioControlados','P') IS NULL
    EXEC('CREATE PROCEDURE dbo.SP_InventarioControlados AS BEGIN RETURN 0 END');
EXEC('ALTER PROCEDURE dbo.SP_InventarioControlados
AS
BEGIN
    SET NOCOUNT ON;
    SELECT ac.IdArticulo,
           ISNULL(a.Nombre, CAST(ac.IdArticulo AS VARCHAR)) AS NombreArticulo,
           c.Nombre AS Clasificacion, c.Grupo,
           ac.RegistroSanitario, ac.ClaveProducto,
           ISNULL(SUM(CASE WHEN l.TipoMovimiento=''ENTRADA'' THEN l.CantidadMovimiento ELSE 0 END),0) AS TotalEntradas,
           ISNULL(SUM(CASE WHEN l.TipoMovimiento=''SALIDA''  THEN l.CantidadMovimiento ELSE 0 END),0) AS TotalSalidas,
           ISNULL(
               (SELECT TOP 1 SaldoActual FROM dbo.LogCOFEPRIS
                WHERE IdArticulo = ac.IdArticulo
                ORDER BY FechaMovimiento DESC), 0) AS SaldoActual
    FROM dbo.ArticulosControlados ac
    JOIN dbo.ClasificacionControlados c ON c.IdClasificacion = ac.IdClasificacion
    LEFT JOIN dbo.Articulos a ON a.IdArticulo = ac.IdArticulo
    LEFT JOIN dbo.LogCOFEPRIS l ON l.IdArticulo = ac.IdArticulo
    GROUP BY ac.IdArticulo, a.Nombre, c.Nombre, c.Grupo,
             ac.RegistroSanitario, ac.ClaveProducto
    ORDER BY c.Grupo, NombreArticulo;
END');";
    }
}
