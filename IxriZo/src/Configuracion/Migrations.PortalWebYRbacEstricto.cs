/*
 * Applies schema migrations 3.0.2 through 3.1.1 to SQL Server as T-SQL batches sent through Exec
 * on one shared connection and transaction. Each step is guarded by OBJECT_ID, COL_LENGTH or
 * sys.indexes checks, so running it again on an up-to-date base changes nothing. Unique filtered
 * indexes are created only when the existing data has no duplicates. V311 creates the permission
 * tables, seeds the permission catalog and runs a one-time preservation guarded by a sentinel key.
 * It also ensures an active administrator, or records a deferred note when identity tables or
 * users are missing. CompletarRbacEstrictoSiFaltante retries V311 later in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Security;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    /// <summary>
    /// Migracion v3.0.2: Portal Web — campos de pedido en Ventas (y Cotizaciones),
    /// catalogo fijo de estatus (1 Recibido, 2 En preparacion, 3 Despachado,
    /// 4 Enviado, 5 Entregado, 6 Cancelado), historial de cambios, cola de pedidos
    /// de entrada y la vista vwPedidosWebTracker.
    /// </summary>
    internal static void V302_PortalWeb(SqlConnection c, SqlTransaction tx)
    {
        // 1) Columnas de pedido en Ventas y Cotizaciones.
        foreach (var tabla in new[] { "Ventas", "Cotizaciones" })
        {
            // Local function that captures the current table name and emits one guarded ALTER
            // TABLE. The batch does nothing when the table is missing or the column already
            // exists, so a partial earlier run is simply completed. The type text is interpolated
            // as written, constraint included.
            void Col(string col, string tipo) => Exec(c, tx,
                $"IF OBJECT_ID('dbo.{tabla}','U') IS NOT NULL AND COL_LENGTH('dbo.{tabla}','{col}') IS NULL " +
                $"ALTER TABLE dbo.{tabla} ADD {col} {tipo};");

            // The constraint name includes the table, giving DF_Ventas_EsWeb and
            // DF_Cotizaciones_EsWeb, because default-constraint names must be unique in the
            // schema. NOT NULL with a default lets the column be added to a table with rows, which
            // all get 0.
            Col("EsWeb",            "BIT NOT NULL CONSTRAINT DF_" + tabla + "_EsWeb DEFAULT(0)");
            // Holds an IdEstatus from dbo.EstatusWeb. No foreign key is declared, and the tracker
            // view reaches the name through a LEFT JOIN, so an unknown id shows an empty
            // EstatusNombre.
            Col("EstatusWeb",       "INT NULL");
            // Nullable, so existing documents need no value; V305 adds uniqueness only on the
            // queue table, not here.
            Col("NumeroPedidoWeb",  "NVARCHAR(50) NULL");
            Col("GuiaEnvio",        "NVARCHAR(60) NULL");
            Col("Paqueteria",       "NVARCHAR(60) NULL");
            Col("IdFormaPagoWeb",   "INT NULL");
            // The Entrega* columns store a delivery snapshot per document, each capped by its
            // NVARCHAR length.
            Col("EntregaContacto",  "NVARCHAR(150) NULL");
            Col("EntregaTelefono",  "NVARCHAR(30) NULL");
            Col("EntregaDireccion", "NVARCHAR(400) NULL");
            Col("EntregaReferencia","NVARCHAR(200) NULL");
        }

        // 2) Catalogo fijo de estatus (se respeta si el negocio ya lo cambio).
        Exec(c, tx, @"
IF OBJECT_ID('dbo.EstatusWeb','U') IS NULL
CREATE TABLE dbo.EstatusWeb (
    IdEstatus INT NOT NULL PRIMARY KEY,
    Nombre    NVARCHAR(40) NOT NULL,
    Orden     INT NOT NULL DEFAULT 0,
    EsFinal   BIT NOT NULL DEFAULT 0
);");
        // Seeds only when the table is completely empty, so catalog rows a business has renamed or
        // added are kept. Rows 5 and 6 are the ones marked EsFinal = 1.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.EstatusWeb','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM dbo.EstatusWeb)
INSERT INTO dbo.EstatusWeb (IdEstatus, Nombre, Orden, EsFinal) VALUES
    (1, N'Recibido', 1, 0),
    (2, N'En preparación', 2, 0),
    (3, N'Despachado', 3, 0),
    (4, N'Enviado', 4, 0),
    (5, N'Entregado', 5, 1),
    (6, N'Cancelado', 6, 1);");

        // 3) Historial de cambios de estatus.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.EstatusWebHist','U') IS NULL
CREATE TABLE dbo.EstatusWebHist (
    Id         INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TipoDoc    NVARCHAR(1) NOT NULL,   -- 'V' venta | 'C' cotización
    IdDoc      INT NOT NULL,
    IdEstatus  INT NOT NULL,
    Fecha      DATETIME NOT NULL DEFAULT GETDATE(),
    IdUsuario  INT NULL,
    Nota       NVARCHAR(300) NULL
);");
        // The index covers (TipoDoc, IdDoc, Fecha) so one document's status history can be read in
        // date order. The existence check matches the index name across all tables.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.EstatusWebHist','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_EstatusWebHist_Doc')
    CREATE INDEX IX_EstatusWebHist_Doc ON dbo.EstatusWebHist(TipoDoc, IdDoc, Fecha);");

        // 4) Cola de pedidos web de entrada.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.PedidosWebEntrada','U') IS NULL
CREATE TABLE dbo.PedidosWebEntrada (
    Id              INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    NumeroPedidoWeb NVARCHAR(50) NULL,
    TipoDeseado     NVARCHAR(1) NOT NULL DEFAULT 'C',   -- 'V' venta | 'C' cotización
    Payload         NVARCHAR(MAX) NULL,                 -- JSON del pedido (artículos, cliente, domicilio…)
    Procesado       BIT NOT NULL DEFAULT 0,
    IdDocGenerado   INT NULL,
    Error           NVARCHAR(500) NULL,
    FechaRecepcion  DATETIME NOT NULL DEFAULT GETDATE(),
    FechaProceso    DATETIME NULL
);");

        // 5) Vista del tracker: ventas + cotizaciones web en una sola fuente.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Ventas','EsWeb') IS NOT NULL AND COL_LENGTH('dbo.Cotizaciones','EsWeb') IS NOT NULL
EXEC('
CREATE OR ALTER VIEW dbo.vwPedidosWebTracker AS
SELECT ''V'' AS TipoDoc, v.IdVenta AS IdDoc, v.Folio, v.Fecha, v.IdCliente, v.Total,
       v.EstatusWeb, ISNULL(ew.Nombre,'''') AS EstatusNombre, v.NumeroPedidoWeb,
       v.GuiaEnvio, v.Paqueteria, v.EntregaContacto, v.EntregaTelefono, v.EntregaDireccion
FROM dbo.Ventas v LEFT JOIN dbo.EstatusWeb ew ON ew.IdEstatus = v.EstatusWeb
WHERE ISNULL(v.EsWeb,0) = 1
UNION ALL
SELECT ''C'', c.IdCotizacion, c.Folio, c.Fecha, c.IdCliente, c.Total,
       c.EstatusWeb, ISNULL(ew.Nombre,''''), c.NumeroPedidoWeb,
       c.GuiaEnvio, c.Paqueteria, c.EntregaContacto, c.EntregaTelefono, c.EntregaDireccion
FROM dbo.Cotizaciones c LEFT JOIN dbo.EstatusWeb ew ON ew.IdEstatus = c.EstatusWeb
WHERE ISNULL(c.EsWeb,0) = 1');");

        // 6) Vista personalizada en el árbol de Ventas.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','nombre_vista') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE nombre_vista = N'vw_portal_web')
INSERT INTO dbo.VistasPersonalizadas
    (modulo, nombre_item, nombre_vista, tipo_consulta, formulario_consulta, activo, orden_modulo, orden_item)
VALUES (N'Ventas', N'Portal Web', N'vw_portal_web', N'CONSULTA', N'FrmPortalWeb', 1, 2, 90);");
    }

    /// <summary>
    /// Migracion v3.0.3: flag «Artículos · No permitir descuento».
    /// Columna NoPermiteDescuento en Articulos con DEFAULT(0).
    /// </summary>
    internal static void V303_ArticulosNoPermiteDescuento(SqlConnection c, SqlTransaction tx)
    {
        // NOT NULL with a named default so every existing article starts at 0, which means
        // discounts stay allowed until the flag is set.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
   AND COL_LENGTH('dbo.Articulos','NoPermiteDescuento') IS NULL
    ALTER TABLE dbo.Articulos ADD NoPermiteDescuento BIT NOT NULL
        CONSTRAINT DF_Articulos_NoPermiteDescuento DEFAULT(0);");
    }

    /// <summary>
    /// Migracion v3.0.4: agrega EsWeb con DEFAULT(0) en Ventas y Cotizaciones si falta
    /// y recrea la vista vwPedidosWebTracker.
    /// </summary>
    internal static void V304_PortalWebFixEsWeb(SqlConnection c, SqlTransaction tx)
    {
        // Repeats the V302 EsWeb step for bases where the column is still missing.
        foreach (var tabla in new[] { "Ventas", "Cotizaciones" })
        {
            // Drops any default constraint that already carries the name DF_{tabla}_EsWeb before
            // adding the column, so that name cannot collide. The new default is unnamed, so SQL
            // Server generates its name.
            Exec(c, tx, $@"
IF OBJECT_ID('dbo.{tabla}','U') IS NOT NULL AND COL_LENGTH('dbo.{tabla}','EsWeb') IS NULL
BEGIN
    IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = 'DF_{tabla}_EsWeb')
        ALTER TABLE dbo.{tabla} DROP CONSTRAINT DF_{tabla}_EsWeb;
    ALTER TABLE dbo.{tabla} ADD EsWeb BIT NOT NULL DEFAULT(0);
END");
        }

        // Siempre recrear la vista del tracker.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.Ventas','EsWeb') IS NOT NULL AND COL_LENGTH('dbo.Cotizaciones','EsWeb') IS NOT NULL
EXEC('
CREATE OR ALTER VIEW dbo.vwPedidosWebTracker AS
SELECT ''V'' AS TipoDoc, v.IdVenta AS IdDoc, v.Folio, v.Fecha, v.IdCliente, v.Total,
       v.EstatusWeb, ISNULL(ew.Nombre,'''') AS EstatusNombre, v.NumeroPedidoWeb,
       v.GuiaEnvio, v.Paqueteria, v.EntregaContacto, v.EntregaTelefono, v.EntregaDireccion
FROM dbo.Ventas v LEFT JOIN dbo.EstatusWeb ew ON ew.IdEstatus = v.EstatusWeb
WHERE ISNULL(v.EsWeb,0) = 1
UNION ALL
SELECT ''C'', c.IdCotizacion, c.Folio, c.Fecha, c.IdCliente, c.Total,
       c.EstatusWeb, ISNULL(ew.Nombre,''''), c.NumeroPedidoWeb,
       c.GuiaEnvio, c.Paqueteria, c.EntregaContacto, c.EntregaTelefono, c.EntregaDireccion
FROM dbo.Cotizaciones c LEFT JOIN dbo.EstatusWeb ew ON ew.IdEstatus = c.EstatusWeb
WHERE ISNULL(c.EsWeb,0) = 1');");
    }

    /// <summary>Guarda contra doble inserción en el Portal Web: gana el primero.</summary>
    internal static void V305_PortalWebEntradaIdempotencia(SqlConnection c, SqlTransaction tx)
    {
        // The unique index is filtered to non-null values, so many queue rows without
        // NumeroPedidoWeb are still allowed. After it exists, a second insert with the same number
        // fails, so the first insert wins. If duplicates are already stored, the condition is
        // false and the batch does nothing, without raising an error.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.PedidosWebEntrada','U') IS NOT NULL
AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_PedidosWebEntrada_NumeroPedidoWeb' AND object_id = OBJECT_ID('dbo.PedidosWebEntrada'))
AND NOT EXISTS (SELECT NumeroPedidoWeb FROM dbo.PedidosWebEntrada WHERE NumeroPedidoWeb IS NOT NULL GROUP BY NumeroPedidoWeb HAVING COUNT(*) > 1)
EXEC('CREATE UNIQUE INDEX UX_PedidosWebEntrada_NumeroPedidoWeb ON dbo.PedidosWebEntrada(NumeroPedidoWeb) WHERE NumeroPedidoWeb IS NOT NULL');");
    }

    /// <summary>El folio de un traspaso es único por definición de negocio.</summary>
    internal static void V306_TraspasoFranquiciaFolioUnico(SqlConnection c, SqlTransaction tx)
    {
        // Returns without changes when TablaExisteMig reports the table is absent.
        if (!TablaExisteMig(c, tx, "TraspasosFranquicia")) return;
        // Same pattern as V305: a filtered unique index on Folio, skipped without error while
        // duplicate non-null folios exist.
        Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_TraspasosFranquicia_Folio' AND object_id = OBJECT_ID(N'dbo.TraspasosFranquicia'))
AND NOT EXISTS (SELECT Folio FROM dbo.TraspasosFranquicia WHERE Folio IS NOT NULL GROUP BY Folio HAVING COUNT(*) > 1)
    EXEC('CREATE UNIQUE INDEX UX_TraspasosFranquicia_Folio ON dbo.TraspasosFranquicia(Folio) WHERE Folio IS NOT NULL');");
    }

    /// <summary>Clave de idempotencia única por traspaso: reaplicar el mismo traspaso queda inocuo.</summary>
    internal static void V307_TraspasoFranquiciaIdempotencia(SqlConnection c, SqlTransaction tx)
    {
        // Same early exit as V306, so a base without traspasos is left untouched.
        if (!TablaExisteMig(c, tx, "TraspasosFranquicia")) return;
        // Nullable, so existing traspasos keep NULL, which the filtered index below ignores.
        Exec(c, tx, @"IF COL_LENGTH('dbo.TraspasosFranquicia','IdempotencyKey') IS NULL
    ALTER TABLE dbo.TraspasosFranquicia ADD IdempotencyKey NVARCHAR(40) NULL;");
        // Sent as a separate Exec after the ALTER, so the GROUP BY over IdempotencyKey refers to a
        // column that already exists when this batch compiles. Rows with repeated keys block
        // creation, just as in V306.
        Exec(c, tx, @"
IF COL_LENGTH('dbo.TraspasosFranquicia','IdempotencyKey') IS NOT NULL
AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_TraspasosFranquicia_IdemKey' AND object_id = OBJECT_ID(N'dbo.TraspasosFranquicia'))
AND NOT EXISTS (SELECT IdempotencyKey FROM dbo.TraspasosFranquicia WHERE IdempotencyKey IS NOT NULL GROUP BY IdempotencyKey HAVING COUNT(*) > 1)
    EXEC('CREATE UNIQUE INDEX UX_TraspasosFranquicia_IdemKey ON dbo.TraspasosFranquicia(IdempotencyKey) WHERE IdempotencyKey IS NOT NULL');");
    }

    /// <summary>Macro de teclas asociada a la forma de pago.</summary>
    internal static void V308_FormasPagoMacroTeclas(SqlConnection c, SqlTransaction tx)
    {
        // Nullable with no default, so existing payment methods get NULL, meaning no macro.
        Exec(c, tx, @"IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL AND COL_LENGTH('dbo.FormasPago','MacroTeclas') IS NULL
    ALTER TABLE dbo.FormasPago ADD MacroTeclas NVARCHAR(50) NULL;");
    }

    /// <summary>Marca de artículo que se vende en línea.</summary>
    internal static void V309_ArticulosVendeEnLinea(SqlConnection c, SqlTransaction tx)
    {
        // Default 0 marks every existing article as not sold online until it is flagged.
        Exec(c, tx, @"IF OBJECT_ID(N'dbo.Articulos', N'U') IS NOT NULL AND COL_LENGTH('dbo.Articulos','VendeEnLinea') IS NULL
    ALTER TABLE dbo.Articulos ADD VendeEnLinea BIT NOT NULL CONSTRAINT DF_Articulos_VendeEnLinea DEFAULT(0);");
    }

    /// <summary>Hoja de Ventas «Ventas Detalle por forma de pago» (FrmVentasPorFormaPago) al árbol.</summary>
    internal static void V310_VistaVentasPorFormaPago(SqlConnection c, SqlTransaction tx)
    {
        // De-duplicates by module plus item name rather than by nombre_vista as V302 does, so a
        // renamed view name does not cause a second row. es_libre is inserted as 0.
        Exec(c, tx, @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE modulo = N'Ventas'
                     AND nombre_item = N'Ventas Detalle por forma de pago')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tipo_consulta, formulario_consulta, activo, orden_modulo, es_libre)
    VALUES
        (N'Ventas', N'Ventas Detalle por forma de pago', N'Ventas Detalle por forma de pago', N'CONSULTA', N'FrmVentasPorFormaPago', 1, 5, 0);");
    }

    // ==================================================================
    // V311 — RBAC por permisos
    // ------------------------------------------------------------------
    //  Asegura las tablas del modelo (Autorizaciones, FuncionesPermiso,
    //  RolPermisos, Roles.Clave, VistasPersonalizadas.permiso), siembra el
    //  catálogo de permisos, preserva el acceso existente una sola vez y
    //  garantiza un administrador activo. Si faltan las tablas de
    //  identidad o no hay usuarios, deja una anotación diferida.
    // ==================================================================

    internal static void V311_RbacEstricto(SqlConnection c, SqlTransaction tx)
    {
        // One batch makes sure the RBAC tables exist. RolPermisos is created only when dbo.Roles
        // exists, because its foreign key references Roles and cascades deletes from it. Every
        // CREATE or ALTER is guarded, so an existing table or column is left as is.
        Exec(c, tx, @"
-- dbo.Autorizaciones: ninguna migración la creaba (solo MainScript / ""Verificar tablas""). Una base
-- que nunca pasó por ahí NO la tiene, y RoleGuard concedía TODO cuando faltaba. Crearla es condición
-- necesaria del nuevo modelo, y va en la misma transacción que la preservación de abajo.
IF OBJECT_ID(N'dbo.Autorizaciones', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Autorizaciones (
        IdAutorizacion INT IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_Autorizaciones PRIMARY KEY,
        IdUsuario      INT           NULL,
        Permiso        NVARCHAR(120) NOT NULL,
        Activo         BIT           NOT NULL
            CONSTRAINT DF_Autorizaciones_Activo DEFAULT (1)
    );
END;

IF OBJECT_ID(N'dbo.Autorizaciones', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_Autorizaciones_Usuario_Permiso'
                     AND object_id = OBJECT_ID(N'dbo.Autorizaciones'))
    CREATE INDEX IX_Autorizaciones_Usuario_Permiso
        ON dbo.Autorizaciones (IdUsuario, Permiso) INCLUDE (Activo);

-- Catálogo de permisos: lo crea una migración previa, pero no está en MainScript. Se re-asegura
-- para que el modelo no dependa de que esa migración haya corrido.
IF OBJECT_ID(N'dbo.FuncionesPermiso', N'U') IS NULL
    CREATE TABLE dbo.FuncionesPermiso (
        Clave       NVARCHAR(80)  NOT NULL CONSTRAINT PK_FuncionesPermiso PRIMARY KEY,
        Modulo      NVARCHAR(50)  NOT NULL,
        Descripcion NVARCHAR(200) NOT NULL,
        Activo      BIT           NOT NULL
            CONSTRAINT DF_FuncionesPermiso_Activo DEFAULT (1)
    );

IF OBJECT_ID(N'dbo.Roles', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.RolPermisos', N'U') IS NULL
    CREATE TABLE dbo.RolPermisos (
        IdRol   INT          NOT NULL,
        Permiso NVARCHAR(80) NOT NULL,
        CONSTRAINT PK_RolPermisos PRIMARY KEY (IdRol, Permiso),
        CONSTRAINT FK_RolPermisos_Rol FOREIGN KEY (IdRol)
            REFERENCES dbo.Roles (IdRol) ON DELETE CASCADE
    );

IF OBJECT_ID(N'dbo.Roles', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.Roles', N'Clave') IS NULL
    ALTER TABLE dbo.Roles ADD Clave NVARCHAR(50) NULL;

-- VistasPersonalizadas.permiso: la creaba solo el reparador de esquema, sin migración ni espejo.
IF OBJECT_ID(N'dbo.VistasPersonalizadas', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.VistasPersonalizadas', N'permiso') IS NULL
    ALTER TABLE dbo.VistasPersonalizadas ADD permiso NVARCHAR(150) NULL;");

        // Separate batch so Roles.Clave, added just above, exists when it compiles. It fills Clave
        // only where it is NULL or blank, from the trimmed, upper-cased Nombre. For example, '
        // Ventas ' becomes 'VENTAS', while roles that already have a Clave are untouched.
        Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Roles', N'U') IS NOT NULL
    UPDATE dbo.Roles
       SET Clave = UPPER(LTRIM(RTRIM(Nombre)))
     WHERE NULLIF(LTRIM(RTRIM(ISNULL(Clave, N''))), N'') IS NULL;");

        // All three identity tables must exist. If any one is missing, the RBAC application is
        // deferred.
        bool hayIdentidad = TablaExisteMig(c, tx, "Usuarios")
                            && TablaExisteMig(c, tx, "Roles")
                            && TablaExisteMig(c, tx, "UsuariosRoles");
        // The && short-circuit means HayFilas is only called once the tables are known to exist.
        bool hayUsuarios = hayIdentidad && HayFilas(c, tx, "Usuarios");
        // Equals hayUsuarios in practice, because hayUsuarios already implies hayIdentidad.
        bool aplicar = hayIdentidad && hayUsuarios;

        // Runs the SQL from RoleSeed.SqlAsegurarAdmin whenever the identity tables exist, even
        // with an empty Usuarios table.
        if (hayIdentidad)
            Exec(c, tx, IxriZo.Security.RoleSeed.SqlAsegurarAdmin());

        // Runs on every call, deferred or not. It returns early without FuncionesPermiso and
        // inserts only missing keys.
        SembrarCatalogoDePermisos(c, tx);
        // Also unconditional; view-group permissions are added next to the static catalog.
        SembrarPermisosDeGruposDeVistas(c, tx);
        // Runs before V311_GarantizarAdministrador, which reads and writes
        // dbo.ConfiguracionSistema.
        V311_AsegurarConfiguracionSistema(c, tx);

        // Preservation runs at most once per base. It is skipped when the preservation sentinel
        // exists, and it also needs RolPermisos, which the batch above creates only when Roles
        // exists.
        if (aplicar && TablaExisteMig(c, tx, "RolPermisos") && !PreservacionYaAplicada(c, tx))
        {
            // Order matters: existing access is preserved first, then the minimum-role backfill,
            // and the sentinel is written last. Everything shares tx, so a failure rolls back the
            // sentinel too and the next run repeats the whole block.
            V311_Preservar(c, tx);
            V311_BackfillRolMinimo(c, tx);
            // Removes a #Arq temporary table if one is present, so it does not stay alive on the
            // connection after the preservation steps.
            Exec(c, tx, "IF OBJECT_ID('tempdb..#Arq') IS NOT NULL DROP TABLE #Arq;");
            // Written only after both preservation steps succeed inside the same transaction.
            V311_MarcarCentinela(c, tx, ClaveCentinelaPreservacion);
        }

        // Runs on every applied call, not only the first, so a base that has lost its last active
        // administrator is repaired again.
        if (aplicar)
            V311_GarantizarAdministrador(c, tx);

        if (aplicar)
        {
            // This migration sentinel is what CompletarRbacEstrictoSiFaltante and
            // CentinelaMigracionEscrito check.
            V311_MarcarCentinela(c, tx, ClaveCentinelaMigracion);
            // Clears any earlier deferred note, now that the migration has been applied.
            V311_BorrarClaveConfig(c, tx, ClaveCentinelaDiferida);
            return;
        }

        // Only reached when the migration is not applied. On a fresh install with the identity
        // tables present but no users, the second message is recorded and a later call can
        // complete the work.
        V311_AnotarDiferida(c, tx, !hayIdentidad
            ? "faltan las tablas de identidad (Usuarios/Roles/UsuariosRoles)"
            : "la tabla dbo.Usuarios esta vacia (instalacion nueva: la semilla corre despues)");
    }

    /// <summary>
    /// Completa la migración V311 si quedó diferida. Devuelve true cuando el
    /// centinela de la migración está escrito.
    /// </summary>
    public static bool CompletarRbacEstrictoSiFaltante(SqlConnection cnn)
    {
        // Fast path: with the sentinel already written, nothing runs. The check uses no
        // transaction.
        if (CentinelaEscrito(cnn, null, ClaveCentinelaMigracion)) return true;

        // BeginTransaction requires cnn to be open, and the using statement disposes the
        // transaction on every exit path.
        using var tx = cnn.BeginTransaction();
        try
        {
            // This may take the deferred branch without writing the sentinel. The commit still
            // keeps the tables and catalog rows it created.
            V311_RbacEstricto(cnn, tx);
            tx.Commit();
        }
        catch (Exception ex)
        {
            // Rollback can itself throw. That error is only logged at debug level and not
            // rethrown, so the warning below reports the original failure.
            try
            {
                tx.Rollback();
            }
            catch (Exception exRollback)
            {
                IxriZo.Helpers.AppLogger.Debug("[V311] rollback: " + exRollback.Message, null);
            }
            IxriZo.Helpers.AppLogger.Warn("[V311] no se pudo completar el RBAC diferido: " + ex.Message, null);
            // Failure is reported as false instead of an exception, so the caller can try again
            // later.
            return false;
        }
        // Reads the sentinel again after commit. It is false when V311 only recorded the deferred
        // note.
        return CentinelaEscrito(cnn, null, ClaveCentinelaMigracion);
    }

    /// <summary>¿Está escrito el centinela de la migración V311?</summary>
    public static bool CentinelaMigracionEscrito(SqlConnection cnn)
        => CentinelaEscrito(cnn, null, ClaveCentinelaMigracion);

    /// <summary>
    /// Asegura un rol de administrador y al menos una cuenta activa con ese rol;
    /// si hubo que asignarlo, deja el aviso RBAC_ADMIN_REPARADO.
    /// </summary>
    private static void V311_GarantizarAdministrador(SqlConnection c, SqlTransaction tx)
    {
        // Picks the lowest IdRol matching SqlEsAdmin, or inserts 'Admin', and sets its Clave to
        // 'ADMIN' only if blank. With no active holder, it prefers an active user named 'admin',
        // then the lowest IdUsuario. For example, active users 4 'ventas' and 9 'admin' give 9. A
        // NULL Activo counts as active. If none is active, the preferred one is reactivated. An
        // empty Usuarios raises a severity-16 error, which aborts the call. Otherwise
        // RBAC_ADMIN_REPARADO is upserted with an ISO 8601 timestamp (style 126).
        Exec(c, tx, $@"
DECLARE @rAdmin INT = (SELECT TOP 1 r.IdRol FROM dbo.Roles r
                       WHERE {IxriZo.Security.Roles.SqlEsAdmin("r", true)}
                       ORDER BY r.IdRol);

IF @rAdmin IS NULL
BEGIN
    INSERT INTO dbo.Roles (Nombre) VALUES (N'{LitSql("Admin")}');
    SET @rAdmin = SCOPE_IDENTITY();
END;

-- La clave estable es por la que resuelve el RBAC en sesión; si el rol nació sin ella, se pone.
UPDATE dbo.Roles
   SET Clave = N'{LitSql("ADMIN")}'
 WHERE IdRol = @rAdmin
   AND NULLIF(LTRIM(RTRIM(ISNULL(Clave, N''))), N'') IS NULL;

IF NOT EXISTS (SELECT 1
               FROM dbo.Usuarios u
               INNER JOIN dbo.UsuariosRoles ur ON ur.IdUsuario = u.IdUsuario
               WHERE ur.IdRol = @rAdmin AND ISNULL(u.Activo, 1) = 1)
BEGIN
    -- Orden determinista: la cuenta sembrada primero (solo como PREFERENCIA, no como requisito),
    -- después la más antigua. Si el cliente la renombró, el ORDER BY simplemente cae al IdUsuario.
    DECLARE @u INT = (SELECT TOP 1 IdUsuario FROM dbo.Usuarios
                      WHERE ISNULL(Activo, 1) = 1
                      ORDER BY CASE WHEN Usuario = N'{LitSql("admin")}'
                                    THEN 0 ELSE 1 END, IdUsuario);

    IF @u IS NULL
    BEGIN
        -- Ni una cuenta activa. Se reactiva la más antigua (misma preferencia) porque sin ella la
        -- instalación no tiene por dónde entrar.
        SET @u = (SELECT TOP 1 IdUsuario FROM dbo.Usuarios
                  ORDER BY CASE WHEN Usuario = N'{LitSql("admin")}'
                                THEN 0 ELSE 1 END, IdUsuario);
        IF @u IS NOT NULL
            UPDATE dbo.Usuarios SET Activo = 1 WHERE IdUsuario = @u;
    END;

    IF @u IS NULL
        RAISERROR (N'V311: la tabla dbo.Usuarios esta vacia: no hay ninguna cuenta a la que asignar el rol de administrador.', 16, 1);
    ELSE
    BEGIN
        IF NOT EXISTS (SELECT 1 FROM dbo.UsuariosRoles WHERE IdUsuario = @u AND IdRol = @rAdmin)
            INSERT INTO dbo.UsuariosRoles (IdUsuario, IdRol) VALUES (@u, @rAdmin);

        -- Aviso persistente: la reparación cambia quién manda en la instalación y no puede pasar
        -- desapercibida. La pantalla de permisos lo muestra junto a los roles inferidos.
        DECLARE @av NVARCHAR(400) =
            N'Se asigno el rol de administrador a la cuenta ''' +
            ISNULL((SELECT Usuario FROM dbo.Usuarios WHERE IdUsuario = @u), N'?') +
            N''' porque no quedaba ningun administrador activo (' +
            CONVERT(NVARCHAR(30), SYSDATETIME(), 126) + N').';

        IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WHERE Clave = N'RBAC_ADMIN_REPARADO')
            UPDATE dbo.ConfiguracionSistema SET Valor = @av WHERE Clave = N'RBAC_ADMIN_REPARADO';
        ELSE
            INSERT INTO dbo.ConfiguracionSistema (Clave, Valor) VALUES (N'RBAC_ADMIN_REPARADO', @av);
    END;
END;");
    }

    /// <summary>
    /// Siembra un permiso FUNC_VISTA_* por cada módulo distinto de
    /// VistasPersonalizadas. No borra claves existentes.
    /// </summary>
    private static void SembrarPermisosDeGruposDeVistas(SqlConnection c, SqlTransaction tx)
    {
        // Returns early when the view table is absent, since there are then no groups to seed.
        if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

        var modulos = new List<string>();
        // Reads distinct trimmed module names and skips NULL or empty ones.
        using (var cmdModulos = new SqlCommand(@"
SELECT DISTINCT LTRIM(RTRIM(modulo))
FROM dbo.VistasPersonalizadas
WHERE ISNULL(modulo, N'') <> N''", c, tx))
        using (var rd = cmdModulos.ExecuteReader())
        {
            // Reads every row into a list before any insert, so the reader is closed before other
            // commands run on the same connection.
            while (rd.Read())
            {
                // Defensive check; the WHERE clause already excludes NULL modules.
                if (!rd.IsDBNull(0))
                    modulos.Add(rd.GetString(0));
            }
        }

        // Case-insensitive, so modules that produce the same key differing only in case get a
        // single row. The first module read supplies the description.
        var claves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var modulo in modulos)
        {
            // The key comes from GenerarClave applied to the module name, with the prefix
            // FUNC_VISTA_ added in front.
            string clave = "FUNC_VISTA_" + IxriZo.Helpers.VistasClaveHelper.GenerarClave(modulo, string.Empty);
            // Skips any key already inserted in this pass.
            if (!claves.Add(clave)) continue;

            // The prefix is 24 characters long.
            string descripcion = "Ver el grupo de vistas: " + modulo;
            // Keeps the text within Descripcion NVARCHAR(200). For example, a 190-character module
            // name gives 214 characters, which are cut to 200.
            if (descripcion.Length > 200)
                descripcion = descripcion.Substring(0, 200);

            // Parameterized insert with Modulo fixed to 'Vistas'. An existing key keeps its stored
            // description and Activo value.
            using var cmd = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM dbo.FuncionesPermiso WHERE Clave = @c)
    INSERT INTO dbo.FuncionesPermiso (Clave, Modulo, Descripcion, Activo)
    VALUES (@c, N'Vistas', @d, 1);", c, tx);
            cmd.Parameters.AddWithValue("@c", clave);
            cmd.Parameters.AddWithValue("@d", descripcion);
            // Each key takes one round trip, inside the caller's transaction.
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Simple escape de literal SQL para evitar comillas no cerradas.</summary>
    private static string LitSql(string s) => (s ?? string.Empty).Replace("'", "''");

    /// <summary>
    /// Claves directas como literales SQL. Fuente unica:
    /// <see cref="RbacPreservacionCatalogo.ClavesDirectas"/>.
    /// </summary>
    private static string V311_ListaClavesDirectas() => string.Join(", ",
        RbacPreservacionCatalogo.ClavesDirectas.Select(k => "N'" + LitSql(k) + "'"));

    /// <summary>
    /// Reglas ordenadas CASE que traducen el nombre heredado de un rol a su
    /// arquetipo. El ELSE NO_RECONOCIDO hace visible la clasificacion de un
    /// rol que no esta cubierto.
    /// </summary>
    private static string V311_CaseInferenciaPorNombre(string columna)
    {
        // Builds a searched CASE from ReglasPorNombre in list order. SQL evaluates WHEN clauses
        // top to bottom, so an earlier rule wins when several fragments match. The columna text is
        // inserted unescaped.
        var sb = new StringBuilder("CASE");
        // Each rule becomes a contains match. For example, fragment 'Caja' with archetype 'CAJERO'
        // yields WHEN r.Nombre LIKE N'%Caja%' THEN N'CAJERO'. Quotes are doubled by LitSql.
        foreach (var regla in RbacPreservacionCatalogo.ReglasPorNombre)
            sb.Append($"\n    WHEN {columna} LIKE N'%{LitSql(regla.Fragmento)}%' THEN N'{LitSql(regla.Arquetipo)}'");
        // Any name no rule matches falls to NO_RECONOCIDO, so unclassified roles are visible
        // instead of dropped.
        sb.Append($"\n    ELSE N'{LitSql("NO_RECONOCIDO")}' END");
        return sb.ToString();
    }

    /// <summary>Tabla VALUES de las concesiones (clave, arquetipo).</summary>
    private static string V311_ValuesConcesiones() => string.Join(",\n",
        RbacPreservacionCatalogo.Concesiones()
            .Select(x => $"  (N'{LitSql(x.Item1)}', N'{LitSql(x.Item2)}')"));

    /// <summary>Literales SQL de los permisos con alcance multi-tienda solo directo.</summary>
    private static string V311_ListaPermisosSoloDirecto() => string.Join(", ",
        RbacPreservacionCatalogo.AlcanceMultiTiendaSoloDirecto.Select(k => "N'" + LitSql(k) + "'"));

    /// <summary>
    /// Siembra el catálogo de permisos en FuncionesPermiso desde
    /// Permisos.Catalogo. No borra claves: solo inserta las que faltan.
    /// </summary>
    private static void SembrarCatalogoDePermisos(SqlConnection c, SqlTransaction tx)
    {
        // Returns early without the catalog table. V311 creates it in its first batch.
        if (!TablaExisteMig(c, tx, "FuncionesPermiso")) return;
        // Walks the whole static catalog and inserts only the missing keys, so keys already in the
        // table, including removed or renamed ones, stay in place.
        foreach (var f in IxriZo.Security.Permisos.Catalogo)
        {
            // The existence check and the insert share one batch, with the same parameters used in
            // both.
            using var cmd = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM dbo.FuncionesPermiso WHERE Clave = @c)
    INSERT INTO dbo.FuncionesPermiso (Clave, Modulo, Descripcion, Activo)
    VALUES (@c, @m, @d, 1);", c, tx);
            // Clave is the primary key of FuncionesPermiso, so a duplicate key in Catalogo is
            // filtered out by the NOT EXISTS check.
            cmd.Parameters.AddWithValue("@c", f.Clave);
            cmd.Parameters.AddWithValue("@m", f.Modulo);
            cmd.Parameters.AddWithValue("@d", f.Descripcion);
            // Returns nothing of use: the row count is not checked, because an existing key is not
            // an error.
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// ¿Ya se aplico la preservacion en esta base? Con el centinela presente
    /// no se repite.
    /// </summary>
    private static bool PreservacionYaAplicada(SqlConnection c, SqlTransaction tx)
        => CentinelaEscrito(c, tx, ClaveCentinelaPreservacion);
}
