/*
 * Creates on demand the SQL Server tables, columns, indexes and seed row used for list prices,
 * quantity tiers and list assignments, and adds missing columns to tables that already exist.
 * AsegurarEsquema is the single entry point: it runs eight private steps in a fixed order, and
 * each step sends one conditional T-SQL batch through Ejecutar on its own newly opened connection.
 * Intentar wraps every step, so a failure is logged and the remaining steps still run. The static
 * _ready flag, guarded by _sync, makes the work happen once per process until Resetear clears it.
 */
using System;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Precios
{
    /// <summary>
    /// Crea (idempotente) las tablas y columnas que requiere el módulo de
    /// precios por cantidad, ListasPrecios, AsignacionListaCliente,
    /// AsignacionListaTienda y AsignacionListaCaja.
    /// Cada DDL se envuelve en su propio bloque condicional para que sea
    /// seguro re-ejecutar sobre bases de datos que ya tengan las tablas.
    /// </summary>
    public static class PreciosSchemaHelper
    {
        /// <summary>
        /// Serializes the verification run in AsegurarEsquema and the flag reset in Resetear, so a
        /// reset cannot land midway through a run.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// True once a run has finished, whether or not every step succeeded; while it is true,
        /// AsegurarEsquema returns at once without touching the database.
        /// </summary>
        private static bool _ready = false;

        // ─────────────────────────────────────────────────────────
        // Punto de entrada público
        // ─────────────────────────────────────────────────────────

        public static void AsegurarEsquema()
        {
            // Fast path without the lock, so calls after the first completed run pay no locking
            // cost.
            if (_ready) return;
            lock (_sync)
            {
                // Checked again inside the lock: a thread that waited while another thread ran the
                // steps finds the flag set here and returns instead of running every batch a
                // second time.
                if (_ready) return;

                bool ok = true;

                // Order matters: ListasPrecios is ensured before the seed step, whose batch
                // inserts only when that table exists. `&=` on bool does not short-circuit, so
                // every step runs even after an earlier one returned false; for example, if
                // Precios fails, ok becomes false but PreciosVolumen and the rest are still
                // attempted.
                ok &= Intentar(AsegurarListasPrecios, "ListasPrecios");
                ok &= Intentar(AsegurarPrecios, "Precios");
                ok &= Intentar(AsegurarPreciosVolumen, "PreciosVolumen");
                ok &= Intentar(AsegurarAsignacionListaCliente, "AsignacionListaCliente");
                ok &= Intentar(AsegurarAsignacionListaTienda, "AsignacionListaTienda");
                ok &= Intentar(AsegurarAsignacionListaCaja, "AsignacionListaCaja");
                ok &= Intentar(AsegurarColumnasClientes, "Columnas Clientes");
                ok &= Intentar(SeedListaPublicoGeneral, "Seed PUBLICO EN GENERAL");

                // Both branches end with _ready set, so ok only chooses the log message; a failed
                // step is attempted again only after Resetear or in a new process.
                if (ok)
                {
                    _ready = true;
                    Console.WriteLine("[PreciosSchemaHelper] Esquema de precios verificado/creado correctamente.");
                }
                else
                {
                    Console.WriteLine("[PreciosSchemaHelper] Esquema aplicado con advertencias (ver log arriba).");
                    _ready = true; // evitar bucle; los errores están en el log
                }
            }
        }

        // ─────────────────────────────────────────────────────────
        // Helpers de tabla individuales
        // ─────────────────────────────────────────────────────────

        private static bool Intentar(Action accion, string nombre)
        {
            // Any exception thrown inside the step, including one raised by Ejecutar, is caught
            // and reduced to its message on the console; the caller learns only true or false, and
            // the exception object and stack trace are not kept.
            try { accion(); return true; }
            catch (Exception ex)
            {
                Console.WriteLine($"[PreciosSchemaHelper] Aviso en '{nombre}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Creates ListasPrecios with all its columns when the table is missing; otherwise it adds
        /// only the columns absent from the existing table. Added NOT NULL columns carry a default
        /// so SQL Server can fill existing rows, and their constraints use _M names distinct from
        /// those in the CREATE branch.
        /// </summary>
        private static void AsegurarListasPrecios()
        {
            Ejecutar(@"
-- Tabla maestra de listas de precios
IF OBJECT_ID(N'[dbo].[ListasPrecios]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ListasPrecios](
        [IdListaPrecio]  INT           IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_ListasPrecios PRIMARY KEY,
        [Nombre]         NVARCHAR(200) NOT NULL,
        [Descripcion]    NVARCHAR(500) NULL,
        [Activo]         BIT           NOT NULL CONSTRAINT DF_ListasPrecios_Activo         DEFAULT 1,
        [FechaCreacion]  DATETIME      NOT NULL CONSTRAINT DF_ListasPrecios_FechaCreacion  DEFAULT GETDATE()
    );
END
ELSE
BEGIN
    -- Columnas que pueden faltar en bases de datos antiguas
    IF COL_LENGTH('dbo.ListasPrecios', 'Descripcion')   IS NULL
        ALTER TABLE [dbo].[ListasPrecios] ADD [Descripcion]  NVARCHAR(500) NULL;

    IF COL_LENGTH('dbo.ListasPrecios', 'Activo')         IS NULL
        ALTER TABLE [dbo].[ListasPrecios] ADD [Activo]       BIT NOT NULL
            CONSTRAINT DF_ListasPrecios_Activo_M DEFAULT 1;

    IF COL_LENGTH('dbo.ListasPrecios', 'FechaCreacion')  IS NULL
        ALTER TABLE [dbo].[ListasPrecios] ADD [FechaCreacion] DATETIME NOT NULL
            CONSTRAINT DF_ListasPrecios_FechaCreacion_M DEFAULT GETDATE();
END");
        }

        /// <summary>
        /// Same create-or-upgrade pattern for Precios. NivelPrecio defaults to 1, so rows written
        /// before the column existed read as level 1. The ELSE branch also looks up each index by
        /// name in sys.indexes, so an older table gets the missing indexes and a rerun does not
        /// fail on a duplicate index name.
        /// </summary>
        private static void AsegurarPrecios()
        {
            Ejecutar(@"
-- Precios por lista
IF OBJECT_ID(N'[dbo].[Precios]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Precios](
        [Id]                      INT           IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_Precios PRIMARY KEY,
        [ArticuloId]              INT           NULL,
        [ListaPrecioId]           INT           NULL,
        [CantidadMinima]          DECIMAL(18,4) NOT NULL CONSTRAINT DF_Precios_CantMin   DEFAULT 1,
        [CantidadMaxima]          DECIMAL(18,4) NULL,
        [Precio]                  DECIMAL(18,2) NOT NULL,
        [FechaUltimaModificacion] DATETIME      NOT NULL CONSTRAINT DF_Precios_FechaUlt  DEFAULT GETDATE(),
        [Activo]                  BIT           NOT NULL CONSTRAINT DF_Precios_Activo    DEFAULT 1,
        -- Nivel de precio: 1=precio normal (desde 1 pieza),
        --                  2=precio mayorista/volumen (ej. desde 10 piezas),
        --                  3+=niveles adicionales segun negocio.
        -- Cuando un cliente tiene asignado NivelPrecio > 1 obtiene ese precio
        -- sin importar la cantidad que compre.
        [NivelPrecio]             INT           NOT NULL CONSTRAINT DF_Precios_Nivel     DEFAULT 1,
        -- Margen objetivo (%) capturado en el alta — base de los cálculos marginales.
        [Margen]                  DECIMAL(9,4)  NULL
    );

    CREATE INDEX [IX_Precios_Lista_Articulo]
        ON [dbo].[Precios]([ListaPrecioId], [ArticuloId], [Activo]);
    CREATE INDEX [IX_Precios_Lista_Articulo_Nivel]
        ON [dbo].[Precios]([ListaPrecioId], [ArticuloId], [NivelPrecio], [Activo]);
END
ELSE
BEGIN
    -- CantidadMaxima puede faltar en esquemas anteriores
    IF COL_LENGTH('dbo.Precios', 'CantidadMaxima') IS NULL
        ALTER TABLE [dbo].[Precios] ADD [CantidadMaxima] DECIMAL(18,4) NULL;

    IF COL_LENGTH('dbo.Precios', 'CantidadMinima') IS NULL
        ALTER TABLE [dbo].[Precios] ADD [CantidadMinima] DECIMAL(18,4) NOT NULL
            CONSTRAINT DF_Precios_CantMin_M DEFAULT 1;

    IF COL_LENGTH('dbo.Precios', 'Activo') IS NULL
        ALTER TABLE [dbo].[Precios] ADD [Activo] BIT NOT NULL
            CONSTRAINT DF_Precios_Activo_M DEFAULT 1;

    IF COL_LENGTH('dbo.Precios', 'FechaUltimaModificacion') IS NULL
        ALTER TABLE [dbo].[Precios] ADD [FechaUltimaModificacion] DATETIME NOT NULL
            CONSTRAINT DF_Precios_FechaUlt_M DEFAULT GETDATE();

    -- Nivel de precio (v2): permite asignar nivel al cliente para precio garantizado
    IF COL_LENGTH('dbo.Precios', 'NivelPrecio') IS NULL
        ALTER TABLE [dbo].[Precios] ADD [NivelPrecio] INT NOT NULL
            CONSTRAINT DF_Precios_Nivel_M DEFAULT 1;

    -- Margen objetivo (%) capturado en el alta — base de los cálculos marginales.
    IF COL_LENGTH('dbo.Precios', 'Margen') IS NULL
        ALTER TABLE [dbo].[Precios] ADD [Margen] DECIMAL(9,4) NULL;

    -- Indice de busqueda si no existe
    IF NOT EXISTS (
        SELECT 1 FROM sys.indexes
        WHERE name = 'IX_Precios_Lista_Articulo'
          AND object_id = OBJECT_ID(N'[dbo].[Precios]'))
    BEGIN
        CREATE INDEX [IX_Precios_Lista_Articulo]
            ON [dbo].[Precios]([ListaPrecioId], [ArticuloId], [Activo]);
    END

    IF NOT EXISTS (
        SELECT 1 FROM sys.indexes
        WHERE name = 'IX_Precios_Lista_Articulo_Nivel'
          AND object_id = OBJECT_ID(N'[dbo].[Precios]'))
    BEGIN
        CREATE INDEX [IX_Precios_Lista_Articulo_Nivel]
            ON [dbo].[Precios]([ListaPrecioId], [ArticuloId], [NivelPrecio], [Activo]);
    END
END");
        }

        /// <summary>
        /// PreciosVolumen is created only when absent; an existing table is left as it is, with no
        /// column checks, so columns added to this definition reach only databases where the table
        /// is created fresh.
        /// </summary>
        private static void AsegurarPreciosVolumen()
        {
            Ejecutar(@"
IF OBJECT_ID(N'[dbo].[PreciosVolumen]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[PreciosVolumen](
        [IdPrecioVolumen] INT           IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_PreciosVolumen PRIMARY KEY,
        [IdArticulo]      INT           NOT NULL,
        [CantidadMinima]  DECIMAL(18,4) NOT NULL,
        [CantidadMaxima]  DECIMAL(18,4) NULL,
        [Precio]          DECIMAL(18,2) NOT NULL,
        [Activo]          BIT           NOT NULL CONSTRAINT DF_PreciosVolumen_Activo DEFAULT 1,
        [FechaCreacion]   DATETIME      NOT NULL CONSTRAINT DF_PreciosVolumen_Fecha  DEFAULT GETDATE()
    );

    CREATE INDEX [IX_PreciosVolumen_Articulo_Activo]
        ON [dbo].[PreciosVolumen]([IdArticulo], [Activo], [CantidadMinima]);
END");
        }

        /// <summary>
        /// Create-or-upgrade pattern for customer assignments: the ELSE branch adds
        /// CantidadEfectivaMinima as nullable and NivelPrecio as NOT NULL with default 1, so
        /// assignments that already exist read as level 1.
        /// </summary>
        private static void AsegurarAsignacionListaCliente()
        {
            Ejecutar(@"
IF OBJECT_ID(N'[dbo].[AsignacionListaCliente]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[AsignacionListaCliente](
        [IdAsignacionListaCliente]  INT           IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_AsignacionListaCliente PRIMARY KEY,
        [IdCliente]                 INT           NOT NULL,
        [IdListaPrecio]             INT           NOT NULL,
        [Activo]                    BIT           NOT NULL
            CONSTRAINT DF_AsignacionListaCliente_Activo DEFAULT 1,
        [FechaAsignacion]           DATETIME      NOT NULL
            CONSTRAINT DF_AsignacionListaCliente_Fecha  DEFAULT GETDATE(),
        -- Cantidad minima efectiva (legacy v2): workaround de tramo garantizado.
        -- Sustituido por NivelPrecio en v3; se mantiene por compatibilidad.
        [CantidadEfectivaMinima]    DECIMAL(18,4) NULL,
        -- Nivel de precio asignado al cliente (v3).
        -- 1=normal, 2=mayorista, 3+=especial. Coincide con Precios.NivelPrecio.
        -- Cuando > 1 el POS busca el precio de ese nivel sin filtrar por cantidad.
        [NivelPrecio]               INT           NOT NULL
            CONSTRAINT DF_AsignacionListaCliente_Nivel DEFAULT 1
    );

    CREATE INDEX [IX_AsignacionListaCliente_Cliente_Activo]
        ON [dbo].[AsignacionListaCliente]([IdCliente], [Activo]);
END
ELSE
BEGIN
    -- Columna agregada en v2: workaround de tramo garantizado (legacy)
    IF COL_LENGTH('dbo.AsignacionListaCliente', 'CantidadEfectivaMinima') IS NULL
        ALTER TABLE [dbo].[AsignacionListaCliente]
            ADD [CantidadEfectivaMinima] DECIMAL(18,4) NULL;

    -- Columna agregada en v3: nivel de precio explicito por cliente
    IF COL_LENGTH('dbo.AsignacionListaCliente', 'NivelPrecio') IS NULL
        ALTER TABLE [dbo].[AsignacionListaCliente]
            ADD [NivelPrecio] INT NOT NULL
                CONSTRAINT DF_AsignacionListaCliente_Nivel_M DEFAULT 1;
END");
        }

        /// <summary>
        /// Creates the store assignment table only when it is missing, with an index on IdTienda
        /// and Activo; nothing is altered on an existing table.
        /// </summary>
        private static void AsegurarAsignacionListaTienda()
        {
            Ejecutar(@"
IF OBJECT_ID(N'[dbo].[AsignacionListaTienda]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[AsignacionListaTienda](
        [IdAsignacionListaTienda] INT      IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_AsignacionListaTienda PRIMARY KEY,
        [IdTienda]                INT      NOT NULL,
        [IdListaPrecio]           INT      NOT NULL,
        [Activo]                  BIT      NOT NULL
            CONSTRAINT DF_AsignacionListaTienda_Activo DEFAULT 1,
        [FechaAsignacion]         DATETIME NOT NULL
            CONSTRAINT DF_AsignacionListaTienda_Fecha  DEFAULT GETDATE()
    );

    CREATE INDEX [IX_AsignacionListaTienda_Tienda_Activo]
        ON [dbo].[AsignacionListaTienda]([IdTienda], [Activo]);
END");
        }

        /// <summary>
        /// Same create-only pattern for register assignments, indexed on IdCaja and Activo; an
        /// existing table is not altered.
        /// </summary>
        private static void AsegurarAsignacionListaCaja()
        {
            Ejecutar(@"
IF OBJECT_ID(N'[dbo].[AsignacionListaCaja]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[AsignacionListaCaja](
        [IdAsignacionListaCaja] INT      IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_AsignacionListaCaja PRIMARY KEY,
        [IdCaja]                INT      NOT NULL,
        [IdListaPrecio]         INT      NOT NULL,
        [Activo]                BIT      NOT NULL
            CONSTRAINT DF_AsignacionListaCaja_Activo DEFAULT 1,
        [FechaAsignacion]       DATETIME NOT NULL
            CONSTRAINT DF_AsignacionListaCaja_Fecha  DEFAULT GETDATE()
    );

    CREATE INDEX [IX_AsignacionListaCaja_Caja_Activo]
        ON [dbo].[AsignacionListaCaja]([IdCaja], [Activo]);
END");
        }

        /// <summary>
        /// Never creates Clientes: when that table is missing the batch does nothing and returns
        /// normally, so Intentar counts the step as successful. When the table is present, each
        /// column is added only if absent, and NivelPrecio is NOT NULL with default 1, so existing
        /// customers start at level 1.
        /// </summary>
        private static void AsegurarColumnasClientes()
        {
            Ejecutar(@"
IF OBJECT_ID(N'[dbo].[Clientes]', N'U') IS NOT NULL
BEGIN
    -- Lista de precios asignada directamente al cliente
    IF COL_LENGTH('dbo.Clientes', 'IdListaPrecio') IS NULL
        ALTER TABLE [dbo].[Clientes] ADD [IdListaPrecio] INT NULL;

    -- Razon social para clientes con RFC / CFDI
    IF COL_LENGTH('dbo.Clientes', 'RazonSocial') IS NULL
        ALTER TABLE [dbo].[Clientes] ADD [RazonSocial] NVARCHAR(250) NULL;

    -- Campos fiscales SAT 4.0
    IF COL_LENGTH('dbo.Clientes', 'UsoCFDI') IS NULL
        ALTER TABLE [dbo].[Clientes] ADD [UsoCFDI] NVARCHAR(10) NULL;

    IF COL_LENGTH('dbo.Clientes', 'RegimenFiscalReceptor') IS NULL
        ALTER TABLE [dbo].[Clientes] ADD [RegimenFiscalReceptor] NVARCHAR(10) NULL;

    IF COL_LENGTH('dbo.Clientes', 'CodigoPostalFiscal') IS NULL
        ALTER TABLE [dbo].[Clientes] ADD [CodigoPostalFiscal] NVARCHAR(10) NULL;

    -- Nivel de precio directo (v3): 1=normal, 2=mayorista, etc.
    -- Tiene prioridad sobre AsignacionListaCliente.NivelPrecio.
    IF COL_LENGTH('dbo.Clientes', 'NivelPrecio') IS NULL
        ALTER TABLE [dbo].[Clientes] ADD [NivelPrecio] INT NOT NULL
            CONSTRAINT DF_Clientes_NivelPrecio DEFAULT 1;
END");
        }

        /// <summary>
        /// Inserts the default list only when ListasPrecios has no rows at all; once any list
        /// exists, even an inactive one, nothing is inserted. FechaCreacion comes from its column
        /// default and IdListaPrecio from the identity.
        /// </summary>
        private static void SeedListaPublicoGeneral()
        {
            Ejecutar(@"
IF OBJECT_ID(N'[dbo].[ListasPrecios]', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM [dbo].[ListasPrecios])
    BEGIN
        INSERT INTO [dbo].[ListasPrecios] ([Nombre], [Descripcion], [Activo])
        VALUES (N'PUBLICO EN GENERAL', N'Lista de precios base para el publico en general', 1);
    END
END");
        }

        /// <summary>Reinicia el flag para forzar re-verificación en el próximo acceso.</summary>
        public static void Resetear()
        {
            // Only clears the flag; the next AsegurarEsquema call reruns every step, and the
            // conditional batches then skip the tables, columns, indexes and seed row that already
            // exist.
            lock (_sync) { _ready = false; }
        }

        // ─────────────────────────────────────────────────────────
        // Ejecutor de SQL
        // ─────────────────────────────────────────────────────────

        private static void Ejecutar(string sql)
        {
            // Each batch opens its own connection and disposes of it when the method returns;
            // there is no shared transaction, so steps that succeeded stay applied even when a
            // later one fails.
            using var conn = SqlConnectionFactory.OpenNew("Ejecutar");
            using var cmd = new SqlCommand(sql, conn);
            // CommandTimeout is in seconds, so a single DDL batch may run for up to two minutes
            // before the command fails with a timeout, for example while adding a NOT NULL column
            // to a large table.
            cmd.CommandTimeout = 120;
            // Sends the whole multi-statement batch at once; the IF guards inside it decide on the
            // server what actually runs, and any SQL error surfaces here as an exception for
            // Intentar to catch.
            cmd.ExecuteNonQuery();
        }
    }
}
