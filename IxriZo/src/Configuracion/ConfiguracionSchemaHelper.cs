/*
 * Creates and migrates the SQL Server configuration schema on first use and seeds default values,
 * once per process until reset. AsegurarTablas opens one connection through SqlConnectionFactory
 * and runs three batches on it in a fixed order. The first adds IdTienda and IdCaja to an existing
 * ConfiguracionSistemaScope table. The second creates or extends the configuration, printer and
 * mail tables and copies legacy settings into the scope table. The third adds a global row for
 * each known key that lacks one. A static flag guarded by a lock records success, and Resetear
 * clears it so the next call runs everything again.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// A static helper whose only shared state is the flag and its lock, so every caller in the
    /// process sees the same readiness. Each script is written to be rerun: every CREATE, ALTER and
    /// INSERT sits behind an existence check. Running AsegurarTablas against a database that is
    /// already complete therefore changes nothing except adding rows for keys that are still
    /// missing. Anyone adding a table, column, index or default key must keep that property,
    /// because the scripts run again after every reset and after any failed attempt.
    /// </summary>
    internal static class ConfiguracionSchemaHelper
    {
        /// <summary>
        /// The lock for both Resetear and the slow path of AsegurarTablas. It serialises the schema
        /// work only inside this process. Two machines starting against the same database are not
        /// coordinated by it, which is why the creation of ConfiguracionSistemaScope tolerates the
        /// errors raised when another session creates the same objects at the same time.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// True only after all three batches of AsegurarTablas have completed without an exception.
        /// It starts false, is set true at the very end of the locked block, and only Resetear sets
        /// it false again. If any ExecuteNonQuery throws, the assignment is never reached, so the
        /// next call reruns the whole sequence. The guarded scripts make that rerun harmless for
        /// the statements that had already finished.
        /// </summary>
        private static bool _ready;

        /// <summary>
        /// Forces the next AsegurarTablas call to run all batches again, against whatever
        /// connection SqlConnectionFactory.OpenNew returns at that time. It does no database work
        /// itself. The only thing it waits for is a schema run already in progress, since that run
        /// holds the same lock.
        /// </summary>
        public static void Resetear()
        {
            // Taking the lock keeps a reset from interleaving with a run that is halfway through.
            // The reset waits until that run either sets the flag or fails, and only then clears
            // it, so a run that started before the reset can never overwrite the cleared state
            // with true.
            lock (_sync)
            {
                // Only the flag changes. Tables and rows created earlier stay, and the rerun
                // relies on the existence checks to skip them.
                _ready = false;
            }
        }

        /// <summary>
        /// Makes sure the configuration tables and default rows exist, and after a successful run
        /// returns at once, so callers may call it before every use. The first caller, or the first
        /// after Resetear, runs the batches under the lock while concurrent callers wait and then
        /// return. Exceptions are not caught here: they reach the caller with the flag still false.
        /// The order inside the run matters: columns first, then tables and legacy copies, then the
        /// POS_TASA_IVA and COTIZACIONES_VENDER_SOLO_UNA_VEZ defaults of '0', then the seed list. A
        /// value copied from a legacy table is therefore never replaced by a default.
        /// </summary>
        public static void AsegurarTablas()
        {
            // This fast path is read outside the lock, so callers after a successful run pay no
            // locking cost. A stale false only sends the caller into the lock, where the flag is
            // checked again, so it never causes a second run.
            if (_ready)
                return;

            // Everything below, including the database work, runs under the lock. A second thread
            // that arrives during the first run waits here instead of running the same DDL in
            // parallel on its own connection.
            lock (_sync)
            {
                // This second check catches a thread that was waiting at the lock while another
                // thread completed the run. It finds the flag already true and returns without
                // opening a connection. Without this check, every waiting thread would repeat all
                // three batches once the lock was released.
                if (_ready)
                    return;

                // All three commands share one connection, which the seed script depends on
                // because its #TmpConfigKeys temporary table belongs to that session. The main
                // batch built here creates configuracion_sistema, ConfiguracionSistema,
                // ConfiguracionSistemaScope, ConfigImpresoras, ConfigCorreo and CorreoEnviado when
                // they are absent, and adds missing columns and indexes to older copies. A new
                // ConfiguracionSistemaScope is created in one transaction together with its
                // indexes and the persisted TiendaLlave and CajaLlave columns, which turn a NULL
                // IdTienda or IdCaja into 0. Errors 2714, 1913 and 2705 (object, index or column
                // already exists) are swallowed so a session that loses a creation race carries
                // on.
                using (var cn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(@"
IF OBJECT_ID(N'[dbo].[configuracion_sistema]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[configuracion_sistema](
        [modulo] NVARCHAR(80) NOT NULL,
        [clave] NVARCHAR(150) NOT NULL,
        [valor] NVARCHAR(MAX) NULL,
        [descripcion] NVARCHAR(250) NULL,
        [fecha_modificacion] DATETIME NOT NULL CONSTRAINT DF_configuracion_sistema_fecha DEFAULT GETDATE(),
        CONSTRAINT PK_configuracion_sistema PRIMARY KEY ([modulo], [clave])
    )
END

IF OBJECT_ID(N'[dbo].[ConfiguracionSistema]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ConfiguracionSistema](
        [Clave] NVARCHAR(150) NOT NULL PRIMARY KEY,
        [Valor] NVARCHAR(MAX) NULL
    )
END

-- La tabla NUEVA nace completa (índices y llave natural de la V652) en UNA transacción: otra caja que arranca en el
-- mismo instante la encuentra entera o choca con 2714/1913/2705, que se leen como «ya la creó la otra». Sobre una tabla
-- que YA existe no se hace DDL de la llave: es de la V652, diferida y con el LOCK_TIMEOUT del runner.
IF OBJECT_ID(N'[dbo].[ConfiguracionSistemaScope]', N'U') IS NULL
BEGIN
    BEGIN TRY
        BEGIN TRANSACTION;
        CREATE TABLE [dbo].[ConfiguracionSistemaScope](
            [IdConfiguracionScope] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
            [Clave] NVARCHAR(150) NOT NULL,
            [Valor] NVARCHAR(MAX) NULL,
            [IdTienda] INT NULL,
            [IdCaja] INT NULL,
            [FechaModificacion] DATETIME NOT NULL CONSTRAINT DF_ConfiguracionSistemaScope_Fecha DEFAULT GETDATE()
        );
        CREATE UNIQUE INDEX UX_ConfiguracionSistemaScope_Clave_Tienda_Caja
            ON [dbo].[ConfiguracionSistemaScope]([Clave], [IdTienda], [IdCaja])
            WHERE [IdTienda] IS NOT NULL AND [IdCaja] IS NOT NULL;
        CREATE INDEX IX_ConfiguracionSistemaScope_Busqueda
            ON [dbo].[ConfiguracionSistemaScope]([Clave], [IdCaja], [IdTienda]);

IF OBJECT_ID(N'dbo.ConfiguracionSistemaScope', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.ConfiguracionSistemaScope', 'IdTienda') IS NOT NULL
   AND COL_LENGTH('dbo.ConfiguracionSistemaScope', 'IdCaja') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.ConfiguracionSistemaScope', 'TiendaLlave') IS NULL
        EXEC sp_executesql N'ALTER TABLE dbo.ConfiguracionSistemaScope ADD TiendaLlave AS ISNULL(IdTienda, 0) PERSISTED;';
    IF COL_LENGTH('dbo.ConfiguracionSistemaScope', 'CajaLlave') IS NULL
        EXEC sp_executesql N'ALTER TABLE dbo.ConfiguracionSistemaScope ADD CajaLlave AS ISNULL(IdCaja, 0) PERSISTED;';
    IF NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'UX_ConfiguracionSistemaScope_LlaveNatural'
                     AND object_id = OBJECT_ID(N'dbo.ConfiguracionSistemaScope'))
        EXEC sp_executesql N'
IF NOT EXISTS (SELECT 1 FROM dbo.ConfiguracionSistemaScope
               GROUP BY Clave, TiendaLlave, CajaLlave HAVING COUNT(*) > 1)
    CREATE UNIQUE INDEX UX_ConfiguracionSistemaScope_LlaveNatural
        ON dbo.ConfiguracionSistemaScope (Clave, TiendaLlave, CajaLlave);';
END
        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        IF ERROR_NUMBER() NOT IN (2714, 1913, 2705) THROW;
    END CATCH
END

IF COL_LENGTH('dbo.ConfiguracionSistemaScope', 'IdTienda') IS NULL
BEGIN
    ALTER TABLE [dbo].[ConfiguracionSistemaScope] ADD [IdTienda] INT NULL
END

IF COL_LENGTH('dbo.ConfiguracionSistemaScope', 'IdCaja') IS NULL
BEGIN
    ALTER TABLE [dbo].[ConfiguracionSistemaScope] ADD [IdCaja] INT NULL
END

IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'UX_ConfiguracionSistemaScope_Clave_Tienda_Caja'
      AND object_id = OBJECT_ID(N'[dbo].[ConfiguracionSistemaScope]'))
BEGIN
    -- CFG-R2-C3 FIX: índice filtrado para respetar la semántica NULL en SQL Server 2019.
    -- Un índice UNIQUE sobre columnas NULLables trata múltiples NULLs como violación de unicidad.
    -- Con WHERE excluimos las filas globales (NULL) del índice único para evitar falsos conflictos.
    CREATE UNIQUE INDEX UX_ConfiguracionSistemaScope_Clave_Tienda_Caja
        ON [dbo].[ConfiguracionSistemaScope]([Clave], [IdTienda], [IdCaja])
        WHERE [IdTienda] IS NOT NULL AND [IdCaja] IS NOT NULL
END

IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_ConfiguracionSistemaScope_Busqueda'
      AND object_id = OBJECT_ID(N'[dbo].[ConfiguracionSistemaScope]'))
BEGIN
    CREATE INDEX IX_ConfiguracionSistemaScope_Busqueda
        ON [dbo].[ConfiguracionSistemaScope]([Clave], [IdCaja], [IdTienda])
END

IF OBJECT_ID(N'[dbo].[ConfigImpresoras]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ConfigImpresoras](
        [IdConfigImpresora] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [IdCaja] INT NULL,
        [TipoDocumento] NVARCHAR(50) NOT NULL,
        [Impresora] NVARCHAR(250) NOT NULL,
        [FechaModificacion] DATETIME NOT NULL CONSTRAINT DF_ConfigImpresoras_Fecha DEFAULT GETDATE()
    )

END

IF COL_LENGTH('dbo.ConfigImpresoras', 'IdCaja') IS NULL
BEGIN
    ALTER TABLE [dbo].[ConfigImpresoras] ADD [IdCaja] INT NULL
END

IF COL_LENGTH('dbo.ConfigImpresoras', 'NumeroCopias') IS NULL
BEGIN
    ALTER TABLE [dbo].[ConfigImpresoras] ADD [NumeroCopias] INT NOT NULL CONSTRAINT DF_ConfigImpresoras_NumeroCopias DEFAULT 1
END

-- V577: la casilla «Preguntar al imprimir» del renglon de un documento. Nace en 0.
IF COL_LENGTH('dbo.ConfigImpresoras', 'PreguntarAlImprimir') IS NULL
BEGIN
    ALTER TABLE [dbo].[ConfigImpresoras] ADD [PreguntarAlImprimir] BIT NOT NULL CONSTRAINT DF_ConfigImpresoras_PreguntarAlImprimir DEFAULT (0)
END

IF OBJECT_ID(N'dbo.Cotizaciones', N'U') IS NOT NULL AND COL_LENGTH('dbo.Cotizaciones', 'DescuentoGeneralPct') IS NULL
BEGIN
    ALTER TABLE [dbo].[Cotizaciones] ADD [DescuentoGeneralPct] DECIMAL(7,4) NULL
END

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_ConfigImpresoras_TipoDocumento' AND object_id = OBJECT_ID(N'[dbo].[ConfigImpresoras]'))
BEGIN
    DROP INDEX UX_ConfigImpresoras_TipoDocumento ON [dbo].[ConfigImpresoras]
END

IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'UX_ConfigImpresoras_TipoDocumento_IdCaja'
      AND object_id = OBJECT_ID(N'[dbo].[ConfigImpresoras]'))
BEGIN
    CREATE UNIQUE INDEX UX_ConfigImpresoras_TipoDocumento_IdCaja
        ON [dbo].[ConfigImpresoras]([TipoDocumento], [IdCaja])
END

-- Smtp/Puerto/Usuario/Password van NULL: desde V368 el correo puede salir por Microsoft Graph
-- (OAuth) y en ese modo no existe ninguno de los cuatro. Ver Migrations.V368_CorreoGraphOAuth.
IF OBJECT_ID(N'[dbo].[ConfigCorreo]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ConfigCorreo](
        [IdConfigCorreo] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Smtp] NVARCHAR(200) NULL,
        [Puerto] INT NULL,
        [Usuario] NVARCHAR(200) NULL,
        [Password] NVARCHAR(1024) NULL,
        [Ssl] BIT NOT NULL CONSTRAINT DF_ConfigCorreo_Ssl DEFAULT 1,
        [NombreRemitente] NVARCHAR(200) NULL,
        [Proveedor] NVARCHAR(20) NOT NULL CONSTRAINT DF_ConfigCorreo_Proveedor DEFAULT 'SMTP',
        [TenantId] NVARCHAR(100) NULL,
        [ClientId] NVARCHAR(100) NULL,
        [ClientSecret] NVARCHAR(1024) NULL,
        [RefreshToken] NVARCHAR(MAX) NULL,
        [CuentaEnvio] NVARCHAR(200) NULL,
        [FechaModificacion] DATETIME NOT NULL CONSTRAINT DF_ConfigCorreo_Fecha DEFAULT GETDATE()
    )
END

-- Base que ya traía la tabla de antes de V368 (la migración la completa igual; esto cubre el alta
-- de una base nueva, donde este helper corre antes que el MigrationRunner).
IF OBJECT_ID(N'[dbo].[ConfigCorreo]', N'U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.ConfigCorreo','Proveedor') IS NULL
        ALTER TABLE [dbo].[ConfigCorreo] ADD [Proveedor] NVARCHAR(20) NOT NULL
            CONSTRAINT DF_ConfigCorreo_Proveedor DEFAULT 'SMTP';
    IF COL_LENGTH('dbo.ConfigCorreo','TenantId')     IS NULL ALTER TABLE [dbo].[ConfigCorreo] ADD [TenantId]     NVARCHAR(100)  NULL;
    IF COL_LENGTH('dbo.ConfigCorreo','ClientId')     IS NULL ALTER TABLE [dbo].[ConfigCorreo] ADD [ClientId]     NVARCHAR(100)  NULL;
    IF COL_LENGTH('dbo.ConfigCorreo','ClientSecret') IS NULL ALTER TABLE [dbo].[ConfigCorreo] ADD [ClientSecret] NVARCHAR(1024) NULL;
    IF COL_LENGTH('dbo.ConfigCorreo','RefreshToken') IS NULL ALTER TABLE [dbo].[ConfigCorreo] ADD [RefreshToken] NVARCHAR(MAX)  NULL;
    IF COL_LENGTH('dbo.ConfigCorreo','CuentaEnvio')  IS NULL ALTER TABLE [dbo].[ConfigCorreo] ADD [CuentaEnvio]  NVARCHAR(200)  NULL;
END

IF OBJECT_ID(N'[dbo].[CorreoEnviado]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[CorreoEnviado](
        [IdCorreoEnviado] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [TipoDocumento] NVARCHAR(60) NOT NULL,
        [IdDocumento] INT NOT NULL,
        [FolioDocumento] NVARCHAR(80) NULL,
        [Destinatario] NVARCHAR(250) NOT NULL,
        [Asunto] NVARCHAR(250) NOT NULL,
        [Exitoso] BIT NOT NULL,
        [Error] NVARCHAR(MAX) NULL,
        [FechaEnvio] DATETIME NOT NULL CONSTRAINT DF_CorreoEnviado_Fecha DEFAULT GETDATE()
    )
END

IF OBJECT_ID(N'[dbo].[ConfiguracionSistemaScope]', N'U') IS NOT NULL
BEGIN
    -- Migración controlada desde ConfiguracionSistema (legacy global)
    IF OBJECT_ID(N'[dbo].[ConfiguracionSistema]', N'U') IS NOT NULL
    BEGIN
        -- COLLATE DATABASE_DEFAULT en AMBOS lados: son DOS tablas distintas, creadas en momentos
        -- distintos. Una columna conserva la collation que tenía la BD cuando se creó su tabla, así
        -- que tras un trasvase Azure SQL -> on-prem (o un ALTER DATABASE ... COLLATE) la tabla vieja
        -- y la nueva pueden no coincidir y el = aborta con
        -- Cannot resolve the collation conflict ... in the equal to operation.
        INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja)
        SELECT l.Clave, l.Valor, NULL, NULL
        FROM dbo.ConfiguracionSistema l
        WHERE NOT EXISTS (
            SELECT 1
            FROM dbo.ConfiguracionSistemaScope s
            WHERE s.Clave COLLATE DATABASE_DEFAULT = l.Clave COLLATE DATABASE_DEFAULT
              AND s.IdTienda IS NULL
              AND s.IdCaja IS NULL
        )
    END

    -- Migración controlada desde configuracion_sistema módulo global SISTEMA
    IF OBJECT_ID(N'[dbo].[configuracion_sistema]', N'U') IS NOT NULL
    BEGIN
        INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja)
        SELECT l.clave, l.valor, NULL, NULL
        FROM dbo.configuracion_sistema l
        WHERE UPPER(ISNULL(l.modulo, '')) = 'SISTEMA'
          AND NOT EXISTS (
              SELECT 1
              FROM dbo.ConfiguracionSistemaScope s
              WHERE s.Clave COLLATE DATABASE_DEFAULT = l.clave COLLATE DATABASE_DEFAULT
                AND s.IdTienda IS NULL
                AND s.IdCaja IS NULL
          )

        ;WITH CajaLegacy AS
        (
            SELECT
                l.clave,
                l.valor,
                TRY_CONVERT(INT, SUBSTRING(l.modulo, CHARINDEX('_CAJA_', l.modulo) + 6, 20)) AS IdCaja
            FROM dbo.configuracion_sistema l
            WHERE CHARINDEX('_CAJA_', ISNULL(l.modulo, '')) > 0
        )
        INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja)
        SELECT
            c.clave,
            c.valor,
            CASE
                WHEN OBJECT_ID(N'[dbo].[Cajas]', N'U') IS NOT NULL THEN
                    (SELECT TOP 1 cx.IdTienda FROM dbo.Cajas cx WHERE cx.IdCaja = c.IdCaja)
                ELSE NULL
            END AS IdTienda,
            c.IdCaja
        FROM CajaLegacy c
        WHERE c.IdCaja IS NOT NULL
          AND c.IdCaja > 0
          AND NOT EXISTS (
              SELECT 1
              FROM dbo.ConfiguracionSistemaScope s
              WHERE s.Clave COLLATE DATABASE_DEFAULT = c.clave COLLATE DATABASE_DEFAULT
                AND ISNULL(s.IdCaja, 0) = c.IdCaja
          )
          -- UNA sola vez por caja: solo la que todavía no tiene NINGÚN renglón en la tabla nueva. Corre en
          -- cada arranque, y guardar con «Aplicar a» Esta tienda / Todas las cajas QUITA el renglón propio
          -- de la caja para que le llegue lo nuevo: sin esta condición, el valor viejo de SISTEMA_CAJA_n
          -- resucitaba al reiniciar y tapaba lo guardado (el encabezado del ticket, en la prueba de fuego).
          AND NOT EXISTS (
              SELECT 1
              FROM dbo.ConfiguracionSistemaScope s2
              WHERE s2.IdCaja = c.IdCaja
          )
          -- Solo cajas que EXISTEN. La V408 declaró FK_ConfiguracionSistemaScope_IdCaja contra dbo.Cajas, y el
          -- módulo viejo puede nombrar una caja que ya no está (borrada, o traída de otro sistema): ese único
          -- renglón tronaba el lote con 547 en CADA apertura de Configuración, y la pantalla no abría
          -- (005BaseMuestra, 25-sep-2026). Lo de una caja inexistente no tiene a quién aplicarle: se queda en
          -- configuracion_sistema, sin borrarse.
          AND (OBJECT_ID(N'[dbo].[Cajas]', N'U') IS NULL
               OR EXISTS (SELECT 1 FROM dbo.Cajas cx2 WHERE cx2.IdCaja = c.IdCaja))
    END

    IF NOT EXISTS (
        SELECT 1
        FROM dbo.ConfiguracionSistemaScope
        WHERE Clave = 'POS_TASA_IVA'
          AND IdTienda IS NULL
          AND IdCaja IS NULL
    )
    BEGIN
        INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja)
        VALUES ('POS_TASA_IVA', '0', NULL, NULL)
    END

    IF NOT EXISTS (
        SELECT 1
        FROM dbo.ConfiguracionSistemaScope
        WHERE Clave = 'COTIZACIONES_VENDER_SOLO_UNA_VEZ'
          AND IdTienda IS NULL
          AND IdCaja IS NULL
    )
    BEGIN
        INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja)
        VALUES ('COTIZACIONES_VENDER_SOLO_UNA_VEZ', '0', NULL, NULL)
    END
END

IF OBJECT_ID(N'[dbo].[ConfiguracionSistema]', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (
        SELECT 1
        FROM dbo.ConfiguracionSistema
        WHERE Clave = 'POS_TASA_IVA'
    )
    BEGIN
        INSERT INTO dbo.ConfiguracionSistema (Clave, Valor)
        VALUES ('POS_TASA_IVA', '0')
    END

    IF NOT EXISTS (
        SELECT 1
        FROM dbo.ConfiguracionSistema
        WHERE Clave = 'COTIZACIONES_VENDER_SOLO_UNA_VEZ'
    )
    BEGIN
        INSERT INTO dbo.ConfiguracionSistema (Clave, Valor)
        VALUES ('COTIZACIONES_VENDER_SOLO_UNA_VEZ', '0')
    END
END

IF OBJECT_ID(N'[dbo].[configuracion_sistema]', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (
        SELECT 1
        FROM dbo.configuracion_sistema
        WHERE modulo = 'SISTEMA'
          AND clave = 'POS_TASA_IVA'
    )
    BEGIN
        INSERT INTO dbo.configuracion_sistema (modulo, clave, valor, descripcion)
        VALUES ('SISTEMA', 'POS_TASA_IVA', '0', 'Tasa IVA predeterminada para punto de venta (%)')
    END

    IF NOT EXISTS (
        SELECT 1
        FROM dbo.configuracion_sistema
        WHERE modulo = 'SISTEMA'
          AND clave = 'COTIZACIONES_VENDER_SOLO_UNA_VEZ'
    )
    BEGIN
        INSERT INTO dbo.configuracion_sistema (modulo, clave, valor, descripcion)
        VALUES ('SISTEMA', 'COTIZACIONES_VENDER_SOLO_UNA_VEZ', '0', 'Vender cotización solo una vez en punto de venta (0=No, 1=Sí)')
    END
END", cn))
                {
                    // This batch runs before the main batch because that batch names IdTienda and
                    // IdCaja in queries against ConfiguracionSistemaScope. SQL Server compiles a
                    // batch as a whole, and a reference to a column missing from an existing table
                    // fails that compilation before the batch's own ALTER TABLE statements could
                    // add the column. Adding both columns in this separate, smaller batch lets an
                    // older scope table that has only Clave and Valor reach the main batch with
                    // the columns in place. On a database without the table, both IF tests are
                    // false and nothing happens.
                    using (var cmdCols = new SqlCommand(@"
IF OBJECT_ID(N'[dbo].[ConfiguracionSistemaScope]', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.ConfiguracionSistemaScope', 'IdTienda') IS NULL
    ALTER TABLE [dbo].[ConfiguracionSistemaScope] ADD [IdTienda] INT NULL;
IF OBJECT_ID(N'[dbo].[ConfiguracionSistemaScope]', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.ConfiguracionSistemaScope', 'IdCaja') IS NULL
    ALTER TABLE [dbo].[ConfiguracionSistemaScope] ADD [IdCaja] INT NULL;", cn))
                    {
                        // Existing rows get NULL in both new columns, so they count as global rows
                        // from then on. In the main batch, uniqueness of (Clave, IdTienda, IdCaja)
                        // is enforced by a filtered index only where both ids are non-NULL. Global
                        // and tienda-only rows are left to the TiendaLlave/CajaLlave index, which
                        // is built only when the table is created fresh and holds no duplicates.
                        cmdCols.ExecuteNonQuery();
                    }
                    // The main batch has no transaction around it, so statements that finished
                    // before an error stay applied. Legacy rows are copied into
                    // ConfiguracionSistemaScope as global rows from ConfiguracionSistema, and from
                    // configuracion_sistema rows whose modulo is SISTEMA in any letter case. A
                    // modulo containing _CAJA_ yields a caja row. For SISTEMA_CAJA_12, CHARINDEX
                    // gives 8, the substring from 14 is 12, and TRY_CONVERT returns 12; a
                    // non-numeric or zero suffix is skipped. That row is copied only if caja 12
                    // has no scope rows at all and, when dbo.Cajas exists, is listed there; its
                    // IdTienda is taken from dbo.Cajas.
                    cmd.ExecuteNonQuery();

                    // ================================================================
                    // Filas sembradas por clave (valores por defecto)
                    // ================================================================
                    using (var cmdSeed = new SqlCommand(@"
-- Tabla temporal con todas las claves conocidas y sus valores por defecto
-- COLLATE DATABASE_DEFAULT: una columna de #temp SIN collation explícita hereda la de TEMPDB (=la del
-- SERVIDOR), no la de la base. En una BD migrada de Azure SQL a SQL Server on-prem la base conserva su
-- collation de origen (típicamente SQL_Latin1_General_CP1_CI_AS) mientras que tempdb usa la del servidor
-- on-prem (p.ej. Modern_Spanish_CI_AS), así que los s.Clave = k.Clave de más abajo reventaban con
-- Cannot resolve the collation conflict ... in the equal to operation, y la migración no terminaba.
-- Con DATABASE_DEFAULT la temporal adopta la collation de LA BASE y todas las comparaciones cuadran.
IF OBJECT_ID(N'tempdb..#TmpConfigKeys') IS NOT NULL DROP TABLE #TmpConfigKeys;
CREATE TABLE #TmpConfigKeys (
    Clave        NVARCHAR(150) COLLATE DATABASE_DEFAULT NOT NULL PRIMARY KEY,
    ValorDefault NVARCHAR(MAX) COLLATE DATABASE_DEFAULT NULL);

INSERT INTO #TmpConfigKeys (Clave, ValorDefault) VALUES
-- POS
('POS_TASA_IVA',                           '0'),
-- POS_SERIE, POS_MONEDA y POS_MODO_RAPIDO se retiraron: sus controles se quitaron de la UI porque
-- nadie leía esas llaves. POS_CAJA_DEFAULT también se retiró (12-oct-2026): la caja de esta computadora se elige en
-- Configuración → Generales con su propia ventana; los renglones que ya existan en una base se quedan, sin uso.
('POS_SOLICITAR_CLIENTE_EN_VENTAS',        'FALSE'),
('POS_SOLICITAR_CLIENTE',                  'FALSE'),
('POS_SOLICITAR_CANTIDAD',                 'FALSE'),
-- Una fila por partida: cada captura entra como renglon NUEVO aunque se repita articulo y precio.
-- FALSE = como siempre (el mismo articulo al mismo precio acumula cantidad en su renglon).
('POS_UNA_FILA_POR_PARTIDA',               'FALSE'),
('POS_SOLICITAR_PRECIO',                   'FALSE'),
-- Kits / paquetes en el punto de venta general: al capturar un articulo marcado como kit se eligen
-- sus componentes y del almacen sale lo elegido, no el kit. FALSE = como siempre (el kit se vende y
-- se descuenta como cualquier articulo). Encenderla cambia lo que sale del almacen de hoy en adelante.
('POS_KITS_HABILITADO',                    'FALSE'),
('POS_USAR_IVA',                           'TRUE'),
('USAR_IVA',                               'TRUE'),
('POS_USAR_IEPS',                          'TRUE'),
('POS_REDONDEO_PRECIO',                    'FALSE'),
('POS_REDONDEO_PASO',                      '0.10'),
('POS_REDONDEO_MODO',                      'CERCANO'),
('POS_IMPUESTOS',                          'TRUE'),
('POS_IMPUESTOS_EDITABLE',                 'TRUE'),
('POS_PRECIO_INCLUYE_IVA',                 'FALSE'),
('POS_PERMITE_DESCUENTO_INDIVIDUAL',       'FALSE'),
('POS_PIDE_DESCUENTO_LINEA',               'FALSE'),
-- TECHO del descuento, por caja. Aprieta al permiso; jamas lo afloja. Los dos en % y con CERO =
-- SIN CAPTURAR (misma convencion que Articulos.DescuentoMaximo y CORTE_MONTO_MAXIMO), que es lo
-- que hace seguro sembrarlas a toda la flota: si un 0 sembrado significara cero por ciento, la
-- primera actualizacion dejaria a cada caja del pais sin poder rebajar un peso, en silencio y con
-- el cliente enfrente. Prohibir el descuento por completo ya se puede, y no por aqui: se le retira
-- al cajero FUNC_VENTA_DESCUENTO_GLOBAL / FUNC_VENTA_DESCUENTO_LINEA.
--   SIN_AUTORIZACION = hasta donde lo aplica sin llamar a nadie QUIEN YA TIENE el permiso.
--   MAXIMO           = techo duro: no lo levanta ni el supervisor.
-- Cultura invariante, punto decimal. Motor: IxriZo.Core.Ventas.DescuentoPolitica.
('POS_DESCUENTO_SIN_AUTORIZACION',         '0'),
('POS_DESCUENTO_MAXIMO',                   '0'),
-- PISO DE UTILIDAD, por caja. 0 = SIN PISO (no se comprueba nada), misma convencion que las dos de
-- arriba. Es utilidad sobre el COSTO —(base - costo) / costo x 100—, la MISMA definicion que el alta
-- de precios ya le ensena al dueno como «% de utilidad real»: con otra, el 30 que captura aqui
-- significaria algo distinto del 30 que ve alla. Se mide sobre la BASE y no sobre el precio neto,
-- porque el costo esta sin impuestos: comparado contra el neto, un articulo vendido EXACTAMENTE a su
-- costo aparentaria la tasa de IVA como utilidad y el piso no mordería nunca.
-- AVISA en la venta (bajo costo escala a FUNC_VENTA_PRECIO_BAJO_MINIMO); no impide cobrar.
-- Motor: IxriZo.Core.Ventas.MargenMinimoRegla.
('PRECIO_MARGEN_MINIMO_PCT',               '0'),
-- Que hacer con una OFERTA que deja articulos bajo el piso: AVISAR (de fabrica, se guarda igual),
-- REDUCIR (ofrece recortarla al maximo que respeta el piso) o BLOQUEAR (no se guarda). Se revisa al
-- GUARDAR porque una oferta se publica a TODA la flota de una vez. Un valor desconocido cae en
-- AVISAR: nunca deja al dueno sin poder capturar una oferta.
('OFERTA_BAJO_COSTO_MODO',                 'AVISAR'),
-- VENDEDOR de la venta. Sin capturar, el POS propone el del usuario y si no tiene, EL PRIMERO DE LA
-- LISTA -- que es a quien se le devenga la comision. POS_EXIGE_VENDEDOR apaga esa preseleccion y
-- obliga a elegirlo antes de cobrar; POS_VENDEDOR_DEFAULT es el escalon intermedio que faltaba.
('POS_EXIGE_VENDEDOR',                     'FALSE'),
('POS_VENDEDOR_DEFAULT',                   ''),
-- Al cobrar una cotizacion o un pedido se conserva el vendedor que lo levanto (lo que el POS
-- ya hacia desde la V334). Apagada, la venta queda con el vendedor del cajero que cobra.
('POS_CONSERVA_VENDEDOR_ORIGEN',           'TRUE'),
-- PUNTOS que el dueno decide NO premiar. Apagadas de fabrica: encenderlas de fabrica le quitaria
-- puntos a clientes reales sin que nadie lo pidiera. Premiar una venta a credito es regalar sobre
-- dinero que todavia no se cobra; premiar mercancia ya rebajada es rebajarla dos veces.
('PUNTOS_EXCLUIR_CREDITO',                 'FALSE'),
('PUNTOS_EXCLUIR_CON_DESCUENTO',           'FALSE'),
-- SALDO RESIDUAL: hasta que importe se considera residuo lo que queda colgando tras cobrar. 0 = no
-- se ofrece nada. Sembradas en 0 a proposito: perdonar dinero de fabrica, aunque sean centavos, es
-- una decision que ninguna caja pidio. Se OFRECE (nunca se hace solo), exige FUNC_CXC_DESCUENTO y
-- se asienta con CONTRA-ASIENTO en el libro, jamas bajando una columna.
('CXC_SALDO_RESIDUAL_MAXIMO',               '0'),
('CXP_SALDO_RESIDUAL_MAXIMO',               '0'),
('POS_VENDER_PRECIO_LIBRE',                'FALSE'),
('POS_HABILITA_UNIDAD_ENTRADA',            'TRUE'),
-- Unidad de ENTRADA (cajas) en las otras dos capturas. Nacen en TRUE porque las cajas de
-- hoy YA la ofrecen ahi: una clave nueva apagada se la quitaria a todo el que la usa a
-- diario, sin que nadie lo hubiera pedido y sin un error en pantalla que lo explicara.
('INV_HABILITA_UNIDAD_ENTRADA',            'TRUE'),
('CONTEO_HABILITA_UNIDAD_ENTRADA',         'TRUE'),
('CONTEO_DOBLE_VERIFICACION',              'FALSE'),
('CONTEO_DOBLE_ALCANCE',                   'DIFERENCIAS'),
('CONTEO_DOBLE_TOLERANCIA',                '0'),
('CONTEO_DOBLE_OTRO_CONTADOR',             'FALSE'),
('CONTEO_CICLICO_POR_DIA',                 '0'),
('CONTEO_CICLICO_DIAS_A',                  '30'),
('CONTEO_CICLICO_DIAS_B',                  '90'),
('CONTEO_CICLICO_DIAS_C',                  '365'),
('CONTEO_CICLICO_INCLUIR_SIN_EXISTENCIA',  'FALSE'),
('COMISION_SOLO_SOBRE_COBRADO',            'FALSE'),
('COMISION_MINIMO_LIQUIDAR',               '0'),
('POS_SOLICITAR_IVA',                      'FALSE'),
('POS_SOLICITAR_IEPS',                     'FALSE'),
('POS_TICKET_IMPRIMIR_UNIDAD_AUXILIAR',    'TRUE'),
('POS_TICKET_IMPRIMIR_CANTIDAD_AUXILIAR',  'TRUE'),
('POS_TICKET_IMPRIMIR_PRECIO_UNITARIO',    'FALSE'),
('POS_PREGUNTA_IMPRESORAS_AL_INICIAR',     'FALSE'),
('POS_SOLICITAR_OBSERVACIONES',            'FALSE'),
-- Iconos grandes (32 px) en la barra del POS. FALSE = como siempre (16 px): el icono grande hace
-- el boton mas alto y con 16 botones en MultiLine puede comerse alto de pantalla.
('POS_ICONOS_GRANDES',                     'FALSE'),
('POS_BUSQUEDA_OCULTAR_EXISTENCIAS',       'FALSE'),
-- Ancho del rollo de la impresora de tickets, por caja. 80 = como imprimia antes de ser configurable.
('POS_ANCHO_PAPEL_MM',                     '80'),
-- Papel de CADA documento, por caja: TERMICO_80 | TERMICO_58 | CARTA | MEDIA_CARTA. Se siembran
-- VACIAS a proposito: vacio significa que el documento NO tiene formato propio y sigue imprimiendo
-- como hoy (manda DOC_FORMATO_TICKET donde ya aplicaba y, si no, POS_ANCHO_PAPEL_MM). Sembrarlas
-- con un valor cambiaria la impresion de toda instalacion existente sin que nadie lo pidiera.
('FORMATO_IMPRESION_TICKET_VENTA',         ''),
('FORMATO_IMPRESION_CORTE',                ''),
('FORMATO_IMPRESION_MOV_CAJA',             ''),
('FORMATO_IMPRESION_APERTURA_CAJA',        ''),
('FORMATO_IMPRESION_COMPRA',               ''),
('FORMATO_IMPRESION_MOV_INVENTARIO',       ''),
-- Secciones opcionales del corte de caja (por caja). Apagadas: el corte sigue saliendo como hoy.
('CORTE_IMPRIME_DESGLOSE_OPERACIONES',     'FALSE'),
-- La forma de pago de cada documento del desglose, por su clave (las combinadas unidas con «+», en el orden en que se
-- cobraron). Es un agregado del desglose: sin el desglose encendido no imprime nada.
('CORTE_DESGLOSE_FORMA_PAGO',              'FALSE'),
('CORTE_IMPRIME_ARTICULOS_VENDIDOS',       'FALSE'),
('CORTE_IMPRIME_POR_FAMILIA',              'FALSE'),
('CORTE_IMPRIME_POR_SUBFAMILIA',           'FALSE'),
('CORTE_IMPRIME_POR_CATEGORIA',            'FALSE'),
('CORTE_IMPRIME_POR_TIPO',                 'FALSE'),
('CORTE_IMPRIME_RETIROS',                  'FALSE'),
-- Cuanto se rebajo en el turno y en cuantos tickets. INFORMATIVO: no suma ni resta del corte -- el
-- total de ventas ya sale neteado. Contesta la pregunta que el techo del descuento existe para
-- acotar (POS_DESCUENTO_MAXIMO) y que hasta ahora no tenia donde leerse.
('CORTE_IMPRIME_DESCUENTOS',               'FALSE'),
-- Esta caja NO ofrece facturar desde el punto de venta (se oculta el switch Nota/Factura). En una
-- tienda de varias cajas suele facturar UNA sola. NO es RBAC ni lo sustituye: el permiso de timbrar
-- se sigue exigiendo, y desde el modulo de facturacion se puede igual. Apagada = toda caja factura.
('CAJA_NO_FACTURA',                        'FALSE'),
-- Exigir CLIENTE al registrar una devolucion. Sin cliente no se puede auditar despues: de ese dato
-- salen el abono a su cuenta y la reversa de sus puntos. Apagada porque la devolucion de mostrador
-- a publico en general es legitima, y exigir cliente ahi trabaria la caja.
('DEV_REQUIERE_CLIENTE',                    'FALSE'),
('DEV_EXIGE_TICKET',                       'FALSE'),
('POS_TICKET_FOLIO_BARRAS',                'FALSE'),
('POS_TICKET_AHORRO',                      'FALSE'),
('POS_TICKET_AHORRO_MINIMO',               '0'),
('COMPRAS_PRORRATEO_CRITERIO',              'IMPORTE'),
('COMPRAS_CONTADO_EN_ESTADO_CUENTA',        'FALSE'),
-- Solo se pueden ELIMINAR ventas del dia. Acota la LISTA, no solo el borrado: lo que no se ve no se
-- borra por accidente, y eliminar una venta de hace tres meses reescribe un corte ya firmado y un
-- periodo quiza ya declarado. La busqueda POR FOLIO sigue alcanzando cualquier venta: quien tecleo
-- el folio exacto ya sabe cual busca. Apagada = todo el historico, como siempre.
('VENTA_ELIMINAR_SOLO_DIA',                 'FALSE'),
-- Exigir RFC y codigo postal al dar de alta un cliente. Sin ellos NO se puede facturar, y eso no
-- falla al capturar sino semanas despues, con el cliente pidiendo su comprobante. Apagada porque el
-- alta rapida del mostrador existe justo para no pedir nada.
('CLI_DATOS_OBLIGATORIOS',                  'FALSE'),
-- Renglones en $0 al cobrar. Un renglon en cero es un REGALO —precio sin capturar, descuento del
-- 100%, cortesia decidida en la caja— y los tres se ven iguales en el ticket sin dejar rastro de por
-- que. Apagada: hay negocios donde la muestra es parte del dia.
-- Que esta CAJA aplique ofertas y promociones. Las dos ENCENDIDAS: sin capturarlas la caja se
-- comporta como siempre. Existen porque no toda caja del negocio vende en las mismas condiciones
-- -el mostrador de mayoreo, el kiosco o la caja de un evento no participan de las promociones del
-- piso-, y hasta hoy la unica salida era acotar cada oferta una por una o darlas de baja para
-- todos. Se dice el costo: apagarlas hace que el MISMO articulo cueste distinto en dos cajas de la
-- misma tienda, y por eso son DOS casillas separadas. El gate NO vive en OfertasService: ese
-- servicio lo comparte el VERIFICADOR DE PRECIOS del pasillo, y apagar la oferta ahi dejaria al
-- verificador anunciando un precio y a la caja cobrando otro.
('POS_APLICA_OFERTAS',                     'TRUE'),
('POS_APLICA_PROMOCIONES',                 'TRUE'),
('POS_PROHIBE_PRECIO_CERO',                 'FALSE'),
-- Minutos sin teclado ni raton antes de bloquear la sesion. 0 = NUNCA bloquea, como siempre. Una
-- terminal con sesion de gerente abierta es una llave maestra sobre la mesa. NO bloquea si hay un
-- dialogo modal abierto: taparle el cobro a una caja es peor que el riesgo que cubre.
('SESION_MINUTOS_INACTIVIDAD',              '0'),
('CORTE_IMPRIME_TOTALES_OPERACIONES',      'FALSE'),
-- Desglose informativo: ni el tiempo aire ni las cotizaciones se SUMAN al corte (la recarga ya
-- va contada en ventas; una cotizacion no es venta). Son renglones de referencia.
('CORTE_IMPRIME_TIEMPO_AIRE',              'FALSE'),
('CORTE_IMPRIME_COTIZACIONES_PENDIENTES',  'FALSE'),
-- Candados que pueden IMPEDIR el corte Z, por caja. Apagados: la caja cierra como siempre.
-- El tope 0 = sin tope. Ojo: se parsea con cultura invariante, punto decimal.
('CORTE_IMPIDE_COTIZACIONES_PENDIENTES',   'FALSE'),
('CORTE_IMPIDE_FACTURAS_PENDIENTES',       'FALSE'),
('CORTE_MONTO_MAXIMO',                     '0'),
-- Apaga SOLO la impresion del bloque de IVA del corte; no cambia ninguna cifra.
('CORTE_NO_DESGLOSA_IMPUESTOS',            'FALSE'),
-- Corte CIEGO: el corte X no muestra importes (solo conteos), para que el cajero no ajuste su
-- conteo al esperado. Aplica a las DOS pantallas de corte X. El corte Z impreso no se toca.
('CORTE_X_OCULTA_IMPORTES',                'FALSE'),
-- Politicas del retiro de efectivo, por caja. El candado del disponible viene PUESTO: un movimiento
-- no puede sacar mas de lo que tiene la cuenta de SU forma de pago. Se afloja poniendo esta clave en
-- TRUE (entonces solo avisa y deja continuar). Umbral 0 = sin aviso. Cultura invariante.
-- RETIRO_SOLO_DISPONIBLE se retiro: decia lo contrario y venia sembrada en FALSE, asi que no habia
-- forma de distinguir la caja donde el dueno lo apago de la que nunca lo toco, y darle la vuelta
-- habria dejado aflojadas justo a las que nunca decidieron nada. Las filas viejas quedan inertes.
('RETIRO_PERMITE_EXCEDER',                 'FALSE'),
('RETIRO_AVISA_MONTO_MAYOR',               '0'),
-- Traspaso entre cajas (V701, spec 2026-10-16-traspaso-entre-cajas-design.md, 3.3). SOLO se siembra la POR CAJA: apagada, el turno cierra
-- aunque le quede efectivo; encendida, obliga a traspasarlo todo antes del Z. Su valor de fabrica es el mismo que da una clave vacia
-- (TraspasoCajaReglas.LeerBool), asi que sembrarla no cambia a ninguna caja.
-- Las OTRAS DOS, TRASPASO_CAJA_REQUIERE_ACEPTACION y TRASPASO_CAJA_PENDIENTES_AL_CERRAR, NO se siembran a proposito: son de TODO el negocio
-- y viven en la tabla BASE (ConfigService.SetGlobal; ahi las lee el servicio). Un renglon de alcance sembrado aqui —esta lista solo
-- siembra la tabla de alcance, y corre en CADA arranque, en Reparar y en el instalador— regresaria con su valor de fabrica despues de que
-- el dueño guarda el contrario: la cascada lee el alcance ANTES que la base (ConfigService.Get, ResolverEnBase, «Exportar configuracion»),
-- asi que el servicio diria FALSE y la lectura de la cascada, TRUE. Vacia, la clave ya vale lo de fabrica (TRUE y BloquearCierre).
('TRASPASO_CAJA_CIERRE_EXIGE_SALDO_CERO',  'FALSE'),
-- Reparto: ¿el repartidor puede entregar de MENOS de lo que dice el pedido? Nace ENCENDIDA porque
-- es lo que pasa todos los dias —el cliente pidio 10 y recibe 8— y sin ella el repartidor tendria
-- que cancelar el pedido completo por una pieza que falta. Apagarla vuelve el pedido intocable:
-- se entrega completo o se rechaza entero, para el negocio donde el repartidor no esta autorizado
-- a negociar el contenido. La captura a medias entonces se RECHAZA con motivo y jamas se redondea:
-- hacia arriba cobraria mercancia que el cliente no recibio, y hacia abajo tiraria una entrega que
-- si ocurrio.
('PEDIDOS_ENTREGA_PARCIAL',                'TRUE'),
-- ¿El repartidor puede DEVOLVER dinero en el domicilio, o solo se devuelve en mostrador? Nace
-- APAGADA por el mismo criterio con que nace apagada COMPRAS_DESCUENTA_CAJA: encender de fabrica
-- algo que saca efectivo del cajon —aqui, del que trae el repartidor en la calle y sin nadie
-- enfrente— le cambiaria el arqueo a toda la flota sin que nadie lo pidiera. Apagada, el pedido
-- pagado que se entrega a medias cierra MARCADO con devolucion pendiente y el dinero se regresa
-- en mostrador.
('PEDIDOS_REPARTIDOR_DEVUELVE',            'FALSE'),
-- Tope de efectivo para poder VENDER (0 = sin tope): obliga a retirar antes de seguir. Solo frena
-- al ARRANCAR una venta, nunca una en curso. Cultura invariante, punto decimal.
('CAJA_NO_VENDER_MONTO_MAYOR',             '0'),
-- Detalle de existencia por almacen, en la busqueda, acotado al almacen de la caja (no lo esconde).
('POS_BUSQUEDA_EXISTENCIA_SOLO_ALMACEN',   'FALSE'),
('POS_BUSQUEDA_OCULTAR_NIVELES_PRECIO',    'FALSE'),
('POS_BASCULA_AUTO_ACEPTAR',               'FALSE'),
('POS_BASCULA_TIEMPO_LECTURA_MS',          '1500'),
-- POS_MODO_IMPRESION se retiró: nadie la leía. La vista previa la decide TICKET_PREVIEW.
-- CBPESO_HABILITADO se retiró: nadie la leía. El maestro real es ART_CB_PESO_HABILITADO.
-- General
('GEN_RAZON_SOCIAL',                       ''),
('GEN_RFC',                                ''),
('GEN_TELEFONO',                           ''),
-- Correo de la empresa para los documentos impresos. El ticket ya lo imprimía, pero no existía
-- dónde capturarlo: salía siempre vacío.
('GEN_CORREO',                             ''),
-- Domicilio de la empresa. Mismo caso que el correo, y peor: EmpresaIdentidad ya lo imprimía en
-- todos los documentos, pero lo leía de RPT_DIRECCION / EMPRESA_DIRECCION / DIRECCION — ninguna
-- capturable desde Configuración → Generales, así que el domicilio que sale en los tickets no se
-- podía editar desde ninguna pantalla. GEN_DIRECCION va al FRENTE de esa cascada y las viejas
-- quedan de respaldo, para que a quien ya lo tenía capturado no se le vacíe el ticket al actualizar.
('GEN_DIRECCION',                          ''),
-- GEN_IDIOMA, GEN_SISTEMA_ACTIVO y GEN_REDONDEO se retiraron: la UI las guardaba y nadie las leía.
-- Clientes
('CLI_PERMITIR_CREDITO',                   'TRUE'),
('CLI_BLOQUEAR_MOROSOS',                   'FALSE'),
('CLI_DIAS_CREDITO',                       ''),
-- CLI_NIVEL_RIESGO y CLI_VALIDACION se retiraron: la UI las guardaba y nadie las leía.
-- IdCliente que el POS propone al iniciar cada venta. Vacío = ninguno → se vende SIN cliente.
('CLI_CLIENTE_PREDETERMINADO',             ''),
-- Movimientos / Inventario
('MOV_SOLICITAR_MOTIVO',                   'FALSE'),
('MOV_PERMITIR_NEGATIVO',                  'FALSE'),
('MOV_SALIDA_CADUCIDAD_PEPS',              'FALSE'),
('MOV_METODO_COSTO',                       'Promedio'),
-- Como se calcula ese promedio. FALSE = el de siempre (promedio de los PRECIOS, sin mirar
-- cantidades). TRUE = ponderado por existencia. Nace apagada a proposito: encenderla mueve la
-- utilidad de todas las ventas futuras de esa caja, y eso lo decide el dueno.
('INV_COSTO_PROMEDIO_PONDERADO',           'FALSE'),
-- El costo de una compra, ¿alcanza a los DEMAS almacenes? APAGADA: el costo vive por almacen
-- porque lo que hay en cada bodega costo lo que costo. Se enciende en la operacion que compra por
-- una bodega central y surte por traspaso, donde las sucursales nunca ven una compra y su ultimo
-- costo se queda congelado. Se propaga el ULTIMO costo, jamas el promedio de otro almacen.
('INV_COSTO_PROPAGA_ALMACENES',            'FALSE'),
-- ¿Esta caja solo mueve SU almacen? APAGADA: hoy el almacen de la caja se PRESELECCIONA pero se
-- puede cambiar, y en una tienda con varias bodegas eso deja mover por error la que no es -un
-- error que no se reclama: aparece meses despues en el conteo, con un almacen corto y otro largo
-- y nada que ligue los dos huecos-. El DESTINO de un traspaso nunca se acota, o el modulo de
-- traspasos dejaria de existir. Encenderla restringe la captura y eso lo decide el dueno.
('INV_SOLO_ALMACEN_DE_LA_CAJA',            'FALSE'),
-- La misma restriccion, pero para el PUNTO DE VENTA. Es una decision distinta y por eso lleva su
-- propia casilla: el almacenista que captura una entrada a veces tiene que elegir otra bodega, y el
-- cajero nunca. Vender desde el almacen equivocado saca existencia de una bodega que no la tenia y
-- deja larga a la que si -no falla, no avisa, y el descuadre aparece meses despues en el conteo
-- fisico de las DOS-. APAGADA de fabrica: encenderla restringe la captura y eso lo decide el dueno.
('POS_SOLO_ALMACEN_DE_LA_CAJA',            'FALSE'),
('INV_SALIDA_SIN_AUTORIZACION',            '0'),
-- FACTURACION CONSOLIDADA (varios tickets en una factura). Las dos nacen ENCENDIDAS, y la
-- primera no es una preferencia: el metodo estaba QUEMADO en 'PUE' en los tres sitios donde se
-- crea la factura. Esta pantalla existe para juntar el MES de un cliente, y ese cliente casi
-- siempre compra a CREDITO: timbrarlo en PUE le dice al SAT que ya pago, declara el ingreso donde
-- no se cobro, y cuando el cliente pague no habra como reportarlo -una PUE no admite complemento
-- de pago-. No falla, no avisa y solo se corrige cancelando ante el SAT. El interruptor existe
-- para poder apagarlo, no porque lo anterior fuera defendible (mismo criterio que
-- INV_TRASPASO_LLEVA_COSTO). Invariante: con TODO el lote cobrado el metodo sigue siendo PUE.
-- La segunda avisa cuando el lote trae tickets de OTRO cliente con nombre; nunca bloquea -el
-- factoraje es legitimo- y se puede apagar en el negocio que lo hace a diario. El aviso de la
-- factura GLOBAL no se apaga: colar ahi el ticket de un cliente con nombre lo deja sin poder
-- pedir su factura para siempre. Motor: IxriZo.Core.Fiscal.FacturaConsolidada.
('CFDI_CONSOLIDADA_METODO_AUTO',           'TRUE'),
('CFDI_CONSOLIDADA_AVISA_OTRO_CLIENTE',    'TRUE'),
('INV_SALIDA_MAXIMO',                      '0'),
-- Que hace la caja cuando un precio pasa del MAXIMO AL PUBLICO impreso en el empaque
-- (Articulos.PrecioMaximo, V509). Vacio = APAGADO, que es como se comporta hoy. 'AVISAR' pregunta
-- y deja continuar; 'RECORTAR' cobra el precio impreso, que es lo que hace una farmacia -el papel
-- del empaque manda y venderlo por encima es ilegal-. Motor: IxriZo.Core.Ventas.PrecioMaximoRegla.
('POS_PRECIO_MAXIMO_MODO',                  ''),
-- ¿El costo VIAJA con la mercancia traspasada? ENCENDIDA, y aqui no hay dos maneras razonables:
-- un almacen que recibe mercancia y no sabe lo que costo esta mal. Antes la transferencia movia
-- PIEZAS y nada mas, asi que la sucursal quedaba con su costo viejo -o en CERO si nunca manejo
-- el articulo- y su utilidad salia al 100%. El interruptor existe para poder apagarlo, no porque
-- el comportamiento anterior sea defendible.
('INV_TRASPASO_LLEVA_COSTO',               'TRUE'),
-- El costo de un articulo CON RECETA, ¿se RECALCULA al venderlo? ENCENDIDA, y por el mismo motivo
-- que la de arriba: un platillo que solo se ARMA nunca entra al almacen, asi que nadie le mueve el
-- costo -CostosService sabe recalcularlo pero se dispara al COMPRAR un insumo, no al vender-. Se
-- costea con un numero viejo o con CERO, que es utilidad del 100%, y eso no falla, no avisa y no lo
-- reclama nadie: sale en la utilidad del mes, siempre a favor. El costo se deriva de la MISMA
-- explosion que descuenta el almacen, y una receta a la que le falte un costo solo puede SUBIR el
-- costo, jamas bajarlo. Solo afecta ventas FUTURAS: lo ya vendido esta congelado en DetalleVentas y
-- no se reescribe. Motor: IxriZo.Core.Inventario.CostoRecetaVenta.
('INV_COSTO_RECETA_AL_VENDER',             'TRUE'),
-- ¿El IEPS que se le paga al proveedor se queda DENTRO del costo del articulo? ENCENDIDA. No es
-- simetria con el IVA: el IVA se ACREDITA contra el que se traslada al vender, asi que no es costo
-- de la mercancia; el IEPS, para quien no es productor ni importador, NO es acreditable —es costo,
-- igual que el IVA de un gasto no deducible en GastoPlan—. Quitarlo dejaba el costo de todo lo que
-- lleva IEPS por debajo del real y el margen de cada venta inflado por esa fraccion (con IEPS del
-- 8 %, un 8 %), en la direccion que nadie reclama porque el numero sale a favor. Se APAGA en el
-- productor o importador, que si lo acredita. Solo aplica cuando el costo se captura CON impuestos.
-- Motor: IxriZo.Core.Compras.CostoCompraNeto.
('COMPRAS_IEPS_ES_COSTO',                  'TRUE'),
-- El documento de almacen, ¿imprime el IVA y el IEPS por SEPARADO? ENCENDIDA. Hasta ahora salia un
-- solo renglon «Impuestos» con los dos sumados, y en una compra son de naturaleza distinta: el IVA
-- se ACREDITA y el IEPS -para quien no es productor ni importador- es COSTO; revueltos no se casan
-- contra el comprobante del proveedor ni contra la poliza. Un renglon en cero no se imprime. La
-- compra registrada ANTES de la V527 no se desglosa: guardo los dos sumados y repartirlos hoy seria
-- inventar. Motor: IxriZo.Core.Impresion.DesgloseDocumentoAlmacen.
('INV_DOC_DESGLOSA_IMPUESTOS',             'TRUE'),
-- ¿El traspaso maneja mercancia EN TRANSITO? APAGADA: encenderla parte en dos una operacion que
-- hoy es de un paso -enviar y recibir- y eso cambia lo que ve la sucursal el mismo dia. Se
-- enciende donde el traslado TARDA: ahi, sin esto, la sucursal tiene en el sistema piezas que van
-- en el camion y si las vende, vende algo que no tiene.
('INV_TRASPASO_EN_TRANSITO',               'FALSE'),
-- MOV_DIAS_CANCELACION y MOV_APROBACION se retiraron: la UI las guardaba y nadie las leía.
-- Biometría / seguridad
('HUELLA_PROVEEDOR',                       ''),
-- HUELLA_KEY NO se siembra a propósito: es un secreto que se GUARDA global (SetGlobal, compartida
-- entre cajas por HuellaCrypto). Si se sembrara como fila de scope vacía (''), tras reiniciar esa
-- fila de scope TAPARÍA el valor global capturado (Get resuelve scope antes que base) y HuellaCrypto
-- volvería al secreto embebido. Sin siembra: fresca queda ausente → HuellaCrypto usa el embebido
-- hasta que el admin la capture en Configuración → Dispositivos → Huella, y a partir de ahí persiste.
-- Artículos
-- ART_PERMITIR_SIN_CODIGO, ART_CONTROL_LOTES, ART_TIPO_CODIGO, ART_UNIDAD_BASE y ART_MODO_BUSQUEDA
-- se retiraron: sus controles se quitaron de la UI porque nadie leía esas llaves. ART_DECIMALES SÍ
-- se usa (grid del POS + ticket).
('ART_DECIMALES',                          ''),
('ART_CB_PESO_HABILITADO',                 'FALSE'),
('ART_CB_PIEZAS_HABILITADO',               'FALSE'),
-- Documentos
-- DOC_FOLIO_AUTOMATICO, DOC_LISTA_PRECIO_DEFAULT, DOC_SERIE_FACTURA y DOC_POLITICA_DESCUENTO se
-- retiraron: la UI las guardaba y nadie las leía.
('DOC_PRECIOS_CON_IMPUESTO',               'FALSE'),
('DOC_FORMATO_TICKET',                     ''),
-- Código de barras peso
('CBPESO_LONG_TOTAL',                      '13'),
('CBPESO_LONG_CLAVE',                      '5'),
('CBPESO_PREFIJOS',                        '25'),
('CBPESO_DECIMALES',                       '3'),
-- Código de barras piezas
('CBPIEZA_PREFIJOS',                       '26'),
('CBPIEZA_DECIMALES',                      '0'),
-- Ticket
('TICKET_HEADER',                          ''),
('TICKET_FOOTER',                          ''),
('TICKET_PREVIEW',                         'FALSE'),
-- Dispositivos - Báscula
('DEV_BASCULA_HABILITADO',                 'FALSE'),
('DEV_BASCULA_PUERTO_COM',                 ''),
('DEV_BASCULA_BAUD',                       '9600'),
('DEV_BASCULA_PARIDAD',                    'None'),
('DEV_BASCULA_BITS_DATOS',                 '8'),
('DEV_BASCULA_BITS_PARO',                  'One'),
('DEV_BASCULA_HANDSHAKE',                  'None'),
('DEV_BASCULA_TIMEOUT_LECTURA',            '1000'),
-- DEV_BASCULA_TIMEOUT_ESCRITURA se retiró: solo la báscula usa timeout de LECTURA; nadie leía el de escritura.
('DEV_BASCULA_COMANDO_LECTURA',            ''),
-- Dispositivos - Escáner
('DEV_ESCANER_HABILITADO',                 'FALSE'),
('DEV_ESCANER_PUERTO_COM',                 ''),
('DEV_ESCANER_BAUD',                       '9600'),
('DEV_ESCANER_PARIDAD',                    'None'),
('DEV_ESCANER_BITS_DATOS',                 '8'),
('DEV_ESCANER_BITS_PARO',                  'One'),
('DEV_ESCANER_HANDSHAKE',                  'None'),
-- DEV_ESCANER_TIMEOUT_LECTURA/ESCRITURA y DEV_ESCANER_SUFIJO se retiraron: el escáner no usa timeouts
-- ni sufijo por config (nadie leía esas llaves); su lectura vive en VentasFrm/FrmVerificadorPrecios.
-- Dispositivos - Cajón
('DEV_CAJON_HABILITADO',                   'FALSE'),
('DEV_CAJON_PUERTO_COM',                   ''),
('DEV_CAJON_BAUD',                         '9600'),
('DEV_CAJON_PARIDAD',                      'None'),
('DEV_CAJON_BITS_DATOS',                   '8'),
('DEV_CAJON_BITS_PARO',                    'One'),
('DEV_CAJON_HANDSHAKE',                    'None'),
-- DEV_CAJON_TIMEOUT_LECTURA se retiró: el cajón solo usa timeout de ESCRITURA (apertura); nadie leía el de lectura.
('DEV_CAJON_TIMEOUT_ESCRITURA',            '1000'),
('DEV_CAJON_COMANDO_APERTURA',             ''),
-- Dispositivos - Impresora: SOLO OPOS. El bloque serial tradicional (DEV_IMPRESORA_HABILITADO/
-- PUERTO_COM/BAUD/PARIDAD/BITS_DATOS/BITS_PARO/HANDSHAKE/TIMEOUT_LECTURA/TIMEOUT_ESCRITURA y
-- COMANDO_CORTE) se retiró: nadie leía esas llaves. Las de OPOS (MODO/OPOS_NOMBRE/OPOS_PROGID) no se
-- siembran (se escriben al guardar), igual que en los demás dispositivos.
-- Cotizaciones
('COTIZACIONES_VENDER_SOLO_UNA_VEZ',       '0'),
-- CFDI
('CFDI_IMP_TRAS_IVA_ACTIVO',               ''),
('CFDI_IMP_TRAS_IVA_TASA',                 ''),
('CFDI_IMP_TRAS_IEPS_ACTIVO',              ''),
('CFDI_IMP_TRAS_IEPS_TASA',               ''),
('CFDI_IMP_RET_ISR_ACTIVO',               ''),
('CFDI_IMP_RET_ISR_TASA',                 ''),
('CFDI_IMP_RET_IVA_ACTIVO',               ''),
('CFDI_IMP_RET_IVA_TASA',                 ''),
('CFDI_DESGLOSAR_IMPUESTOS',              ''),
('CFDI_DESGLOSAR_IEPS',                   ''),
('RECIBO_LEYENDA',                        ''),
('COTIZACION_PREGUNTA_CONDICION',         ''),
('DEV_VISOR_IMAGEN_SEGUNDOS',             ''),
('CFDI_ENVIAR_CORREO_AUTO',               ''),
-- Reportes PDF
('RPT_NOMBRE_EMPRESA',                    ''),
('RPT_SUBTITULO',                         ''),
('RPT_DIRECCION',                         ''),
('RPT_TELEFONO',                          ''),
('RPT_PIE_PAGINA',                        ''),
('RPT_LOGO_PATH',                         ''),
('RPT_INCLUIR_CAJA_TIENDA',               '1'),
('RPT_INCLUIR_USUARIO',                   '1'),
('RPT_INCLUIR_FECHA_EXPORTACION',         '1'),
('RPT_ORIENTACION',                       'Vertical'),
('RPT_COLOR_CABECERA_FONDO',             '#2E5FA3'),
('RPT_COLOR_CABECERA_TEXTO',             '#FFFFFF'),
-- Formatear los números del reporte según su naturaleza (dinero con $, porcentaje con %, cantidad
-- con sus decimales, folio sin separador). Encendido; '0' devuelve los reportes a como estaban.
('RPT_FORMATO_NATURALEZA',                '1'),
-- Compras
('COMPRAS_SOLO_ARTICULOS_PROVEEDOR',      'FALSE'),
('COMPRAS_EXIGIR_PROVEEDOR',              'FALSE'),
('COMPRAS_PERMITIR_SIN_PROVEEDOR',        'TRUE'),
('COMPRAS_COSTO_INCLUYE_IMPUESTO',        'FALSE'),
-- El descuento del proveedor EN PESOS, con o sin impuestos (decision de Rodrigo, 4-oct-2026). ENCENDIDA de fabrica:
-- teclear $100 baja el total $100, como siempre. Apagada, el monto es el Descuento del CFDI, sin impuestos. En los
-- dos casos se reparte entre los renglones antes de impuestos y baja el costo (IxriZo.Compras.DescuentoCompraConfig).
('COMPRAS_DESCUENTO_INCLUYE_IMPUESTO',    'TRUE'),
-- Al terminar una compra que MOVIO el costo -suba o baje-, ofrecer actualizar los precios de
-- venta. ENCENDIDA de fabrica: el margen que se cierra solo cuesta mas que un dialogo de mas, y
-- ese dialogo solo aparece cuando una compra de verdad movio un costo. Nada se aplica solo. Se
-- acota a las listas asignadas a la TIENDA de la compra y al costo del ALMACEN al que entro la
-- mercancia. No hay un segundo interruptor para las bajadas: el precio sigue al costo en las dos
-- direcciones y la bajada llega MARCADA para que se vea distinta en la lista.
('COMPRAS_REPRECIA_AL_GUARDAR',           'TRUE'),
-- Y los COMPUESTOS cuyo costo subio por rebote (el pan cuando sube la harina). ENCENDIDA: es el
-- mismo margen que se cierra en silencio, y en un compuesto es mas fino. Se apaga donde el precio
-- NO se deriva del costo -en un restaurante lo decide la carta, y comprar jitomate todos los dias
-- propondria el menu entero cada tarde-.
('COMPRAS_REPRECIA_COMPUESTOS',           'TRUE'),
-- Cuantos dias vale el precio de una cotizacion. 0 = NO VENCE, que es el comportamiento de
-- siempre: el precio cotizado se respeta aunque la cotizacion sea de hace años. Con un plazo
-- capturado, al jalarla al punto de venta se AVISA y se ofrece cobrar a los precios de hoy;
-- nunca se cambia solo, porque el cliente puede traer el papel con el precio anterior.
('COTIZACION_VIGENCIA_DIAS',               '0'),
('COTIZACION_OFRECE_ANTICIPO',             ''),
('COMPRAS_PREDOMINA_IMPUESTOS_XML',       'FALSE');
-- COMPRAS_DESCUENTA_CAJA (¿el pago de la compra sale del cajón?) NO se siembra A PROPÓSITO:
-- ausente = apagada, y así se distingue «el dueño la apagó» de «nunca la tocó». Sembrar el default
-- fue justo lo que impidió darle la vuelta a RETIRO_SOLO_DISPONIBLE sin aflojarle el candado a las
-- cajas que nunca habían decidido nada. La escribe la pantalla de Configuración cuando alguien elige.

IF OBJECT_ID(N'dbo.ConfiguracionSistemaScope', N'U') IS NOT NULL
BEGIN
    -- 1. Entradas globales (NULL, NULL) para claves faltantes
    INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja)
    SELECT k.Clave, k.ValorDefault, NULL, NULL
    FROM   #TmpConfigKeys k
    WHERE  NOT EXISTS (
        SELECT 1 FROM dbo.ConfiguracionSistemaScope s
        WHERE  s.Clave     = k.Clave
          AND  s.IdTienda IS NULL
          AND  s.IdCaja   IS NULL
    );

    -- NINGUNA clave se siembra por tienda ni por caja: solo la global (bloque 1). Aquí había dos
    -- bloques más que, en CADA arranque, creaban un renglón por tienda y otro por caja con el valor
    -- GLOBAL donde faltaba. La cascada caja -> tienda -> global devuelve el primer renglón que
    -- encuentra, así que ese renglón sembrado TAPA lo que se guardó para la tienda o para todas las
    -- cajas. Y faltaba justo después de guardar: «Aplicar a» Esta tienda / Todas las cajas QUITA el
    -- renglón propio de cada caja para que le llegue lo nuevo, y al siguiente arranque volvía a nacer
    -- con el valor global. Medido en 005BaseMuestra (15-sep-2026): el encabezado, el logo y la
    -- razón social guardados para la tienda 3 quedaron tapados en sus cajas 4, 5 y 6 al reiniciar, y la
    -- pantalla reabierta no enseñaba nada. Ya se había excluido FORMATO_IMPRESION_* por la misma
    -- trampa; la regla vale para todas. Lo que ya tiene renglón no cambia de valor; una caja o clave
    -- NUEVA hereda por la cascada (lo de su tienda, o el global) en vez de congelar el global de ese
    -- día. Lo YA sembrado en las bases vivas no se borra aquí: distinguir una copia sembrada de un
    -- valor que alguien eligió para esa caja no se puede sin preguntarle al dueño.
END

DROP TABLE IF EXISTS #TmpConfigKeys;", cn))
                    {
                        // Only this command gets a longer timeout: 120 seconds instead of the
                        // SqlCommand default of 30, which the other two keep. When it expires,
                        // ExecuteNonQuery throws, the flag stays false, and the next call reruns
                        // all three batches. On a pooled session that still holds a leftover
                        // #TmpConfigKeys, the script's opening DROP removes it before the table is
                        // created again.
                        cmdSeed.CommandTimeout = 120;
                        // This batch runs after the main batch, so rows copied from legacy tables
                        // and the two defaults that batch inserts are already in place. The seed
                        // only inserts a global row for each listed key that has no global row
                        // yet, and never updates existing rows. Changing a default in the VALUES
                        // list therefore affects only databases where that key never had a global
                        // row. Each key must appear once in the list, since Clave is the primary
                        // key of #TmpConfigKeys and a duplicate would fail the whole insert. Keys
                        // removed from the list keep their existing rows.
                        cmdSeed.ExecuteNonQuery();
                    }

                    // This line is reached only when all three ExecuteNonQuery calls have
                    // returned, so true means the tables, columns, legacy copies and global
                    // defaults are all in place. The flag then stays true for the rest of the
                    // process. Rows or tables deleted from the database afterwards are not
                    // recreated until Resetear or a new process lets the scripts run again.
                    _ready = true;
                }
            }
        }
    }
}
