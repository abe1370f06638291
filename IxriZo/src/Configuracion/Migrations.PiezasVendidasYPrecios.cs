/*
 * Schema and data migrations, each taking the open connection and an optional transaction. Most
 * steps first probe the catalog with OBJECT_ID, COL_LENGTH or sys views and only then run DDL or
 * DML, so a re-run on an already migrated base finds nothing to do. Statements that name a column
 * that may not exist are wrapped in EXEC, so they compile only after the guard passes. Heavy work
 * gets special handling. V649 skips building an index on large tables. V576 builds its index on a
 * twin connection outside the transaction. V687 can postpone itself by throwing. V589 stages price
 * corrections in a temp table, then updates and audits them in one batch.
 */
#pragma warning disable CA2100
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Core.Datos;
using IxriZo.Inventario;
using IxriZo.Restaurante;

namespace IxriZo.Configuracion;

internal static partial class Migrations
{
    // ─────────────────── V564: permisos de la consulta de compras, reportes y restaurante ───────────────────
    internal static void V564_PermisosYCostosG3(SqlConnection c, SqlTransaction? tx)
    {
        // Every menu and permission change in this block needs VistasPersonalizadas. The key
        // removals and the restaurant anchors below run whether or not it exists.
        if (TablaExisteMig(c, tx, "VistasPersonalizadas"))
        {
            bool hayVistaCompras;
            // The probe returns 1 when formulario_consulta is missing, and a null scalar also
            // counts as 1. In both cases the row is treated as present and nothing is seeded. The
            // EXEC defers compiling the SELECT, because a reference to a missing column of an
            // existing table fails when the batch compiles.
            using (var cmd = new SqlCommand(
                "\r\nIF COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NULL\r\n    SELECT 1;\r\nELSE\r\n    EXEC('SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas\r\n                                    WHERE LTRIM(RTRIM(formulario_consulta)) IN\r\n                                          (N''Compras.ComprasFrm'', N''Consultas.Compras.ComprasFrm''))\r\n                      THEN 1 ELSE 0 END');",
                c, tx))
                hayVistaCompras = Convert.ToInt32(cmd.ExecuteScalar() ?? 1) == 1;
            // Seeds the purchases query row only when neither the short nor the namespaced form
            // name is registered. This avoids a duplicate for bases that store either spelling.
            if (!hayVistaCompras)
                SembrarRenglon(c, tx, "Compras y Proveedores", "Consulta de compras", "",
                    "Compras", "Consultas.Compras.ComprasFrm", "Compras", 115,
                    "dx:svgimages/icon builder/shopping_delivery.svg",
                    "FUNC_COMPRAS_CREAR");

            // ── El reporte COFEPRIS toma su propia clave cuando no tiene ninguna ──
            Exec(c, tx, "\r\nIF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL\r\n   AND COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NOT NULL\r\n    EXEC('UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_FARM_LIBRO_COFEPRIS''\r\n           WHERE LTRIM(RTRIM(formulario_consulta)) IN (N''FrmReporteCOFEPRIS'', N''Farmacia.FrmReporteCOFEPRIS'')\r\n             AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''')');");

            // ── Los reportes de compras toman su propia clave; el prefijo va escapado: «_» es comodín ──
            Exec(c, tx, "\r\nIF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL\r\n   AND COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NOT NULL\r\n    EXEC('UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_RPT_COMPRAS''\r\n           WHERE LTRIM(RTRIM(formulario_consulta)) IN (N''FrmReporteCompras'', N''Consultas.FrmReporteCompras'',\r\n                                                       N''FrmReporteComprasArticulo'', N''Consultas.FrmReporteComprasArticulo'')\r\n             AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''' OR LTRIM(RTRIM(permiso)) LIKE N''FUNC[_]VISTA[_]%'')');");
        }

        // ── Claves que ya no existen: se retiran de roles, autorizaciones y catálogo ──
        Exec(c, tx,
            "\r\nIF OBJECT_ID('dbo.RolPermisos','U') IS NOT NULL AND COL_LENGTH('dbo.RolPermisos','Permiso') IS NOT NULL\r\n    EXEC('DELETE FROM dbo.RolPermisos WHERE Permiso IN (N''FUNC_BASCULA_ENVIAR'', N''FUNC_REST_PRECIO_LIBRE'', N''FUNC_NOM_CANCELAR'')');");
        // Each DELETE checks its own table and column. A base that lacks one of these tables still
        // has the keys removed from the others.
        Exec(c, tx,
            "\r\nIF OBJECT_ID('dbo.Autorizaciones','U') IS NOT NULL AND COL_LENGTH('dbo.Autorizaciones','Permiso') IS NOT NULL\r\n    EXEC('DELETE FROM dbo.Autorizaciones WHERE Permiso IN (N''FUNC_BASCULA_ENVIAR'', N''FUNC_REST_PRECIO_LIBRE'', N''FUNC_NOM_CANCELAR'')');");
        Exec(c, tx,
            "\r\nIF OBJECT_ID('dbo.FuncionesPermiso','U') IS NOT NULL AND COL_LENGTH('dbo.FuncionesPermiso','Clave') IS NOT NULL\r\n    EXEC('DELETE FROM dbo.FuncionesPermiso WHERE Clave IN (N''FUNC_BASCULA_ENVIAR'', N''FUNC_REST_PRECIO_LIBRE'', N''FUNC_NOM_CANCELAR'')');");

        // ── Las dos del restaurante, ancladas a sus padres ──
        foreach (string child in new[] { "FUNC_REST_MOVER_PARTIDA", "FUNC_REST_DESCUENTO_CUENTA" })
            foreach (var parent in new[] { "FUNC_REST_SUPERVISOR_MESA", "FUNC_VENTA_PRECIO_BAJO_MINIMO" })
                SembrarPermisoAnclado(c, tx, child, parent, "Restaurante");
    }

    // ─────────────────── V563: vender sin existencia ───────────────────
    internal static void V563_ArticulosPermiteVentaSinExistencia(SqlConnection c, SqlTransaction? tx)
    {
        // A NOT NULL column added with a named default fills every existing row with 0. The
        // COL_LENGTH guard turns a re-run into a no-op.
        Exec(c, tx, "\r\nIF OBJECT_ID('dbo.Articulos','U') IS NOT NULL\r\n   AND COL_LENGTH('dbo.Articulos','PermiteVentaSinExistencia') IS NULL\r\n    ALTER TABLE dbo.Articulos ADD PermiteVentaSinExistencia BIT NOT NULL\r\n        CONSTRAINT DF_Articulos_PermiteVentaSinExistencia DEFAULT (0);");
    }

    // ─────────────────── V649: vista de piezas vendidas ───────────────────
    internal static void V649_PiezasVendidas(SqlConnection c, SqlTransaction? tx)
    {
        // The view schema goes first. The index only speeds up the view's restaurant branch and is
        // not needed for it to exist.
        PiezasVendidasEsquema.Asegurar(c, tx);
        AsegurarIndiceComandaVenta(c, tx);
    }

    // Índice por IdVenta en MaestroComandas. Si ya hay uno que empiece por IdVenta no se construye otro;
    // en tablas grandes no se construye en el arranque.
    private static void AsegurarIndiceComandaVenta(SqlConnection c, SqlTransaction? tx)
    {
        int estado;
        // estado is -1 when the table or the IdVenta column is missing. It is 1 when an enabled,
        // unfiltered, non-hypothetical clustered or nonclustered index has IdVenta as its first
        // key column. Otherwise it is 0. A null scalar counts as -1.
        using (var cmd = new SqlCommand(
            "\r\nSELECT CASE\r\n         WHEN OBJECT_ID(N'dbo.MaestroComandas', N'U') IS NULL OR COL_LENGTH(N'dbo.MaestroComandas', N'IdVenta') IS NULL THEN -1\r\n         WHEN EXISTS (SELECT 1\r\n                        FROM sys.indexes i\r\n                        JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id\r\n                                                 AND ic.key_ordinal = 1 AND ic.is_included_column = 0\r\n                       WHERE i.object_id = OBJECT_ID(N'dbo.MaestroComandas')\r\n                         AND i.type IN (1, 2) AND i.has_filter = 0 AND i.is_disabled = 0 AND i.is_hypothetical = 0\r\n                         AND COL_NAME(ic.object_id, ic.column_id) = N'IdVenta') THEN 1\r\n         ELSE 0\r\n       END",
            c, tx))
            estado = Convert.ToInt32(cmd.ExecuteScalar() ?? -1);
        // Only state 0, a table with the column but no usable index, goes on to build one.
        if (estado != 0)
            return;

        long renglones;
        // Counting the heap (index 0) or the clustered index (index 1) counts each row once. It
        // reads partition metadata instead of scanning the table.
        using (var cmd = new SqlCommand(
            "SELECT ISNULL(SUM(p.rows), 0) FROM sys.partitions p WHERE p.object_id = OBJECT_ID(N'dbo.MaestroComandas') AND p.index_id IN (0, 1)",
            c, tx))
            renglones = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        // Example: 45,000 rows logs the warning and returns without an index; 20,000 rows goes on
        // to build it.
        if (renglones > 30000L)
        {
            IxriZo.Helpers.AppLogger.Warn(
                $"[V649] {c.Database}: MaestroComandas tiene {renglones:N0} renglones y ningún índice que empiece con IdVenta; no se construye " +
                "en el arranque (escribiría todas sus páginas en el log). La vista dbo.vw_PiezasVendidas funciona sin él, solo que más lento en su rama del restaurante; lo crea la V408 (diferible, con su ventana) o Verificar/Reparar tablas.");
            return;
        }

        using (var cmd = new SqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.MaestroComandas') AND name = N'IX_MaestroComandas_IdVenta') THEN 1 ELSE 0 END",
            c, tx))
        {
            // State 0 means any index already named IX_MaestroComandas_IdVenta does not start with
            // IdVenta. In that case the suffixed name avoids a name clash on the same table.
            string nombre = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1
                ? "IX_MaestroComandas_IdVenta_Piezas"
                : "IX_MaestroComandas_IdVenta";
            // The name is one of the two literals above, so the concatenated DDL holds no outside
            // text. The index is built inside the migration's transaction.
            Exec(c, tx, "CREATE NONCLUSTERED INDEX " + nombre + " ON dbo.MaestroComandas (IdVenta);");
        }
    }

    // ─────────────────── V650: funciones de ventas con piezas ───────────────────
    internal static void V650_FuncionesPiezasVendidas(SqlConnection c, SqlTransaction? tx)
    {
        // While the flag is off, the three objects keep their current bodies and only an info line
        // is logged.
        if (!PiezasVendidasSql.VistaHabilitada)
        {
            IxriZo.Helpers.AppLogger.Info(
                $"[V650] {c.Database}: los cuerpos con piezas de fn_ventas_periodo, vw_ventas_anuales y " +
                "fn_reporte_articulos_baja_rotacion se posponen al diseño rápido (1.9.345); se quedan con " +
                "el cuerpo de siempre.");
            return;
        }

        // Sin la vista (la crea la V649) los objetos se quedan como están.
        bool hayVista;
        // Type N'V' restricts the check to a view named vw_PiezasVendidas.
        using (var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.vw_PiezasVendidas', N'V') IS NULL THEN 0 ELSE 1 END", c, tx))
            hayVista = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        if (!hayVista)
        {
            IxriZo.Helpers.AppLogger.Warn(
                $"[V650] {c.Database}: no existe dbo.vw_PiezasVendidas (la crea la V649, que necesita " +
                "DetalleVentas.Linea); fn_ventas_periodo, vw_ventas_anuales y " +
                "fn_reporte_articulos_baja_rotacion se quedan como están (cuentan el renglón del combo).");
            return;
        }

        // fn_ventas_periodo and vw_ventas_anuales are checked against the same column list. Either
        // can be left as is on its own if a column is missing.
        AplicarObjetoConPiezas(c, tx, "dbo.fn_ventas_periodo", ColumnasFnVentas,
            VentasPeriodoSql.CrearFnVentasPeriodo(true));
        AplicarObjetoConPiezas(c, tx, "dbo.vw_ventas_anuales", ColumnasFnVentas,
            VentasPeriodoSql.CrearVwVentasAnuales(true));

        // hayTienda chooses both the required columns and the body variant, so the columns checked
        // match the SQL that will be run.
        bool hayTienda = DetectarCol(c, tx, "Almacenes", "IdTienda") != null;
        AplicarObjetoConPiezas(c, tx, "dbo.fn_reporte_articulos_baja_rotacion",
            ColumnasBajaRotacion(hayTienda),
            RotacionSql.CrearBajaRotacion(hayTienda, true));
    }

    // Tablas y columnas que nombra el cuerpo con piezas del reporte de baja rotación.
    internal static (string tabla, string[] columnas)[] ColumnasBajaRotacion(bool hayTienda)
    {
        // Without stores this gives three entries and 12 columns to check. With stores it gives
        // five entries and 15 columns.
        var columnas = new List<(string tabla, string[] columnas)>
        {
            ("Ventas", new[] { "IdVenta", "Fecha", "Cancelada", "IdTienda" }),
            ("Articulos", new[] { "IdArticulo", "Clave", "Nombre", "IdCategoria", "IdFamilia", "IdSubfamilia" }),
            ("Existencias", new[] { "IdArticulo", "Existencia" }),
        };
        if (hayTienda)
        {
            // Existencias appears twice; each entry is checked separately, so listing it again
            // only adds IdAlmacen.
            columnas.Add(("Existencias", new[] { "IdAlmacen" }));
            columnas.Add(("Almacenes", new[] { "IdAlmacen", "IdTienda" }));
        }
        return columnas.ToArray();
    }

    /// Reemplaza un objeto por su variante CON PIEZAS solo si la base tiene todas las columnas que nombra;
    /// si falta alguna, lo deja como está y avisa cuáles faltan.
    private static void AplicarObjetoConPiezas(SqlConnection c, SqlTransaction? tx, string objeto,
        (string tabla, string[] columnas)[] requeridas, string crear)
    {
        // Every missing table.column is collected before deciding, so the warning names all gaps,
        // not just the first one found.
        var faltan = new List<string>();
        foreach (var (tabla, columnasDe) in requeridas)
            foreach (var columna in columnasDe)
            using (var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", c, tx))
            {
                // COL_LENGTH takes a schema-qualified name, hence the dbo. prefix. Passing names
                // as parameters keeps them out of the SQL text.
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                // A null scalar is treated as a missing column.
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) != 1) faltan.Add(tabla + "." + columna);
            }

        // One missing column is enough to leave the object untouched. The existing body keeps
        // working against the current schema.
        if (faltan.Count > 0)
        {
            IxriZo.Helpers.AppLogger.Warn(
                $"[V650] {c.Database}: {objeto} se queda como está; a la base le falta " +
                $"{string.Join(", ", faltan)}, que el cuerpo con piezas nombra.");
            return;
        }
        // The CREATE or ALTER text runs only after every named column was found.
        Exec(c, tx, crear);
    }

    // ─────────────────── V575 / V583: plataformas de pedidos ───────────────────
    internal static void V575_BandejaOrdenesPlataforma(SqlConnection c, SqlTransaction? tx)
    {
        // The tray schema work is done by RestauranteMigration; V575 only delegates to it.
        RestauranteMigration.AsegurarBandejaPlataformas(c, tx);
    }

    internal static void V583_CartaYEstadoPlataformas(SqlConnection c, SqlTransaction? tx)
    {
        // Like V575, this step only hands the connection and transaction to RestauranteMigration.
        RestauranteMigration.AsegurarCartaYEstadoPlataformas(c, tx);
    }

    // ─────────────────── V576: una comanda por orden de plataforma ───────────────────
    internal static void V576_UnaComandaPorOrdenDePlataforma(SqlConnection c, SqlTransaction? tx)
    {
        // Returns early once the unique index exists, so a re-run costs one probe.
        if (!RestauranteMigration.FaltaIndiceComandaPorOrden(c, tx))
            return;

        int edicion;
        // EngineEdition is read so IndiceCubriente.Opciones can choose build options for this
        // server. Their Motivo is logged after the build.
        using (var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('EngineEdition') AS INT)", c, tx))
            edicion = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        OpcionesServidor opciones = IndiceCubriente.Opciones(edicion);
        // The migration session's lock timeout is copied to the twin, so the build waits on locks
        // no longer than the migration would.
        int lockTimeout = IndicesRendimiento.LeerLockTimeout(c, tx);

        // El índice se construye por una conexión gemela, fuera de la transacción de la migración.
        using (SqlConnection gemela = IndicesRendimiento.AbrirGemela(c, tx))
        {
            // SET LOCK_TIMEOUT applies per session, so it must run on the twin before the build.
            // The value is an int, so only digits reach the SQL text.
            using (var cmd = new SqlCommand("SET LOCK_TIMEOUT " + lockTimeout.ToString() + ";", gemela))
                cmd.ExecuteNonQuery();
            // Up to 600 seconds are allowed for the build, which runs outside the migration's
            // transaction.
            using (var cmd = new SqlCommand(RestauranteMigration.SqlIndiceComandaPorOrden(opciones), gemela) { CommandTimeout = 600 })
                cmd.ExecuteNonQuery();
            // The check runs on the twin with no transaction, because that is where the index was
            // built. A missing index throws rather than letting the step finish as if it
            // succeeded.
            if (RestauranteMigration.FaltaIndiceComandaPorOrden(gemela, null))
                throw new InvalidOperationException("UX_MaestroComandas_IdOrdenPlataforma se mandó construir y no quedó; se reintentará.");
            IxriZo.Helpers.AppLogger.Info("[V576] UX_MaestroComandas_IdOrdenPlataforma construido (" + opciones.Motivo + ").");
        }
    }

    // ─────────────────── V635: pólizas en borrador ───────────────────
    internal static void V635_PolizaBorrador(SqlConnection c, SqlTransaction? tx)
    {
        // The inner statements repeat the table check, but this return skips all of them,
        // including the menu and role changes.
        if (!TablaExisteMig(c, tx, "Polizas"))
            return;

        // Both new columns are nullable, so existing pólizas get NULL and need no default.
        Exec(c, tx, "\r\nIF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL\r\n   AND COL_LENGTH('dbo.Polizas','FechaAprobacion') IS NULL\r\n    ALTER TABLE dbo.Polizas ADD FechaAprobacion DATETIME NULL;");
        Exec(c, tx, "\r\nIF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL\r\n   AND COL_LENGTH('dbo.Polizas','IdUsuarioAprueba') IS NULL\r\n    ALTER TABLE dbo.Polizas ADD IdUsuarioAprueba INT NULL;");
        // The filtered index covers only rows with Estatus = N'Borrador', keyed by Fecha. It is
        // created only when Estatus exists and no index with that name is on Polizas.
        Exec(c, tx, "\r\nIF OBJECT_ID(N'dbo.Polizas','U') IS NOT NULL\r\n   AND COL_LENGTH('dbo.Polizas','Estatus') IS NOT NULL\r\n   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Polizas_Borrador'\r\n                                               AND object_id = OBJECT_ID(N'dbo.Polizas'))\r\n    CREATE NONCLUSTERED INDEX IX_Polizas_Borrador\r\n        ON dbo.Polizas (Fecha)\r\n     INCLUDE (Modulo, Origen, Folio, Concepto, TotalCargos, TotalAbonos, IdUsuario, IdTienda)\r\n     WHERE Estatus = N'Borrador';");

        // Inserts the menu row only if Contabilidad has no row with this item name or this form.
        // orden_modulo takes the module's lowest existing value. Example: rows with 7 and 9 give
        // 7, and a module with no rows gives 5.
        using (var cmd = new SqlCommand(
            "\r\nIF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL\r\n   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas\r\n                    WHERE modulo = N'Contabilidad'\r\n                      AND (nombre_item = @item OR formulario_consulta = @form))\r\n    INSERT INTO dbo.VistasPersonalizadas\r\n        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,\r\n         formulario_consulta,formulario_edicion)\r\n    SELECT N'Contabilidad', @item, N'', NULL, N'CONSULTA', 1,\r\n           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Contabilidad'), 5),\r\n           160, @form, NULL;",
            c, tx))
        {
            cmd.Parameters.AddWithValue("@item", "Documentos preliminares");
            cmd.Parameters.AddWithValue("@form", "Contabilidad.FrmPolizasBorrador");
            cmd.ExecuteNonQuery();
        }

        // The SQL is written with doubled quotes, as text meant to sit inside a quoted SQL string.
        // It fills permiso only when it is null or blank, so a value already set stays.
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "permiso",
            "\r\nUPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_CONT_VER_POLIZAS''\r\n WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmPolizasBorrador''\r\n   AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');");
        // Same rule for subgrupo: only an empty value is replaced.
        EjecutarSiColumna(c, tx, "VistasPersonalizadas", "subgrupo",
            "\r\nUPDATE dbo.VistasPersonalizadas SET subgrupo = N''Pólizas''\r\n WHERE modulo = N''Contabilidad'' AND formulario_consulta = N''Contabilidad.FrmPolizasBorrador''\r\n   AND (subgrupo IS NULL OR LTRIM(RTRIM(subgrupo)) = N'''');");

        // Quien puede cerrar el periodo también aprueba borradores (esquema con IdRol o con Rol).
        Exec(c, tx, "\r\nIF OBJECT_ID('dbo.RolPermisos','U') IS NOT NULL\r\n   AND COL_LENGTH('dbo.RolPermisos','IdRol')   IS NOT NULL\r\n   AND COL_LENGTH('dbo.RolPermisos','Permiso') IS NOT NULL\r\n    EXEC(N'\r\n        INSERT INTO dbo.RolPermisos (IdRol, Permiso)\r\n        SELECT DISTINCT rc.IdRol, N''FUNC_CONT_APROBAR_BORRADOR''\r\n          FROM dbo.RolPermisos rc\r\n         WHERE rc.Permiso = N''FUNC_CONT_CIERRE''\r\n           AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos ry\r\n                            WHERE ry.IdRol = rc.IdRol\r\n                              AND ry.Permiso = N''FUNC_CONT_APROBAR_BORRADOR'')');");
        // This is the variant for schemas keyed by Rol instead of IdRol; each statement runs only
        // if its own column exists. DISTINCT and NOT EXISTS keep one approval row per role, even
        // on re-runs or when a role holds FUNC_CONT_CIERRE twice.
        Exec(c, tx, "\r\nIF OBJECT_ID('dbo.RolPermisos','U') IS NOT NULL\r\n   AND COL_LENGTH('dbo.RolPermisos','Rol')     IS NOT NULL\r\n   AND COL_LENGTH('dbo.RolPermisos','Permiso') IS NOT NULL\r\n    EXEC(N'\r\n        INSERT INTO dbo.RolPermisos (Rol, Permiso)\r\n        SELECT DISTINCT rc.Rol, N''FUNC_CONT_APROBAR_BORRADOR''\r\n          FROM dbo.RolPermisos rc\r\n         WHERE rc.Permiso = N''FUNC_CONT_CIERRE''\r\n           AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos ry\r\n                            WHERE ry.Rol = rc.Rol\r\n                              AND ry.Permiso = N''FUNC_CONT_APROBAR_BORRADOR'')');");
    }

    // ─────────────────── V489: menú «Pólizas de clientes y proveedores» ───────────────────
    internal static void V489_MenuPolizasTerceros(SqlConnection c, SqlTransaction? tx)
    {
        // Seeds the third-party pólizas menu entry in the Pólizas group, guarded by
        // FUNC_CONT_VER_POLIZAS.
        SembrarMenuContable(c, tx, "Pólizas de clientes y proveedores", "Contabilidad.FrmPolizasTerceros",
            "Pólizas", 140, "FUNC_CONT_VER_POLIZAS");
    }

    // ─────────────────── V589: precio de la devolución tomado del ticket ───────────────────
    internal static void V589_PrecioDevolucionDelTicket(SqlConnection c, SqlTransaction? tx)
    {
        var columnas = DevolucionValuacionService.Sondear(c, tx);
        // Nothing to correct when valuation is unavailable or the kardex has no sale price column.
        if (!columnas.Disponible || !columnas.KardexPrecio)
            return;

        // The result is keyed by IdVenta. Each value holds that sale's valued returns, which are
        // walked below.
        var valuadas = DevolucionValuacionService.ValuarHistorial(c, tx, columnas,
            "SELECT v.IdVenta FROM dbo.Ventas v", null, 900);

        // Column order matches #V589. SqlBulkCopy without mappings pairs columns by ordinal.
        var cambios = new DataTable();
        cambios.Columns.Add("Id", typeof(long));
        cambios.Columns.Add("Anterior", typeof(decimal));
        cambios.Columns.Add("Nuevo", typeof(decimal));
        cambios.Columns.Add("IdVenta", typeof(int));
        foreach (var venta in valuadas)
            foreach (var devolucion in venta.Value)
            {
                // A return is skipped when either the stored price or the ticket price is null.
                if (devolucion.Movimiento.PrecioVenta is not decimal anterior
                    || devolucion.Valor.PrecioUnitario is not decimal nuevo)
                    continue;
                // The stored price is rounded to the temp table's four decimals before comparing.
                // Example: 12.34565 rounds to 12.3457, so a ticket price of 12.3457 is not a
                // change.
                if (nuevo != Math.Round(anterior, 4, MidpointRounding.AwayFromZero))
                    cambios.Rows.Add(devolucion.Movimiento.Id, anterior, nuevo, venta.Key);
            }
        if (cambios.Rows.Count == 0)
            return;

        bool hayAuditLog;
        // The audit insert is added only if all eight columns it writes exist. The CASE always
        // yields one row, so no null fallback is needed.
        using (var cmd = new SqlCommand(
            "\r\nSELECT CASE WHEN OBJECT_ID('dbo.AuditLog','U') IS NOT NULL\r\n             AND COL_LENGTH('dbo.AuditLog','Fecha') IS NOT NULL AND COL_LENGTH('dbo.AuditLog','Categoria') IS NOT NULL\r\n             AND COL_LENGTH('dbo.AuditLog','Accion') IS NOT NULL AND COL_LENGTH('dbo.AuditLog','EntidadTipo') IS NOT NULL\r\n             AND COL_LENGTH('dbo.AuditLog','EntidadId') IS NOT NULL AND COL_LENGTH('dbo.AuditLog','Severidad') IS NOT NULL\r\n             AND COL_LENGTH('dbo.AuditLog','Detalle') IS NOT NULL AND COL_LENGTH('dbo.AuditLog','Origen') IS NOT NULL\r\n        THEN 1 ELSE 0 END;",
            c, tx))
            hayAuditLog = Convert.ToInt32(cmd.ExecuteScalar()) == 1;

        // An older #V589 left in this session is dropped first, so CREATE TABLE does not fail.
        using (var cmd = new SqlCommand(
            "\r\nIF OBJECT_ID('tempdb..#V589') IS NOT NULL DROP TABLE #V589;\r\nCREATE TABLE #V589 (Id BIGINT NOT NULL PRIMARY KEY, Anterior DECIMAL(18,4) NOT NULL,\r\n                    Nuevo DECIMAL(18,4) NOT NULL, IdVenta INT NOT NULL);",
            c, tx))
            cmd.ExecuteNonQuery();

        // The bulk copy joins the migration transaction, so the staged rows roll back with it.
        using (var bulk = new SqlBulkCopy(c, SqlBulkCopyOptions.Default, tx)
        {
            DestinationTableName = "#V589",
            BulkCopyTimeout = 600
        })
            bulk.WriteToServer(cambios);

        // With no usable AuditLog, the batch gets an empty string in place of the audit insert.
        string auditoria = !hayAuditLog
            ? ""
            : "\r\nINSERT INTO dbo.AuditLog (Fecha, Categoria, Accion, EntidadTipo, EntidadId, Severidad, Detalle, Origen)\r\nSELECT @Fecha, N'Inventario', N'CorregirPrecioDevolucion', N'movimientos_inventario', CONVERT(NVARCHAR(40), h.Id), N'Info',\r\n       N'Precio de la devolución ' + CONVERT(NVARCHAR(40), h.Anterior) + N' → ' + CONVERT(NVARCHAR(40), h.Nuevo)\r\n         + N' (ticket IdVenta=' + CONVERT(NVARCHAR(20), t.IdVenta) + N'): lo que el cliente pagó en el ticket.',\r\n       N'V589'\r\n  FROM @hechos h\r\n  JOIN #V589 t ON t.Id = h.Id;";

        int corregidos;
        // The UPDATE touches a row only if its price still equals the staged old value. Rows
        // changed since valuation are left alone. OUTPUT records only rows actually changed, so
        // the count and the audit cover just those. The audit joins #V589 to recover the IdVenta.
        using (var cmd = new SqlCommand(
            "\r\nDECLARE @hechos TABLE (Id BIGINT NOT NULL, Anterior DECIMAL(18,4) NULL, Nuevo DECIMAL(18,4) NULL);\r\nUPDATE mi\r\n   SET mi.precio_venta = t.Nuevo\r\nOUTPUT inserted.id, deleted.precio_venta, inserted.precio_venta INTO @hechos (Id, Anterior, Nuevo)\r\n  FROM dbo.movimientos_inventario mi\r\n  JOIN #V589 t ON t.Id = mi.id\r\n WHERE mi.precio_venta = t.Anterior;" +
            auditoria + "\r\nSELECT COUNT(*) FROM @hechos;\r\nDROP TABLE #V589;",
            c, tx) { CommandTimeout = 600 })
        {
            // @Fecha is always supplied, even when the audit text is absent and the batch does not
            // use it.
            cmd.Parameters.Add("@Fecha", SqlDbType.DateTime).Value = HorarioSistema.Ahora();
            // The UPDATE with OUTPUT INTO and the INSERT return no rows. The first result set is
            // therefore the COUNT.
            corregidos = Convert.ToInt32(cmd.ExecuteScalar());
        }

        IxriZo.Helpers.AppLogger.Info(
            $"[V589] precio congelado de {corregidos} renglón(es) de devolución llevado a lo pagado en el ticket" +
            (hayAuditLog
                ? " (cada uno con su renglón en AuditLog)."
                : " (esta base no tiene AuditLog: sin rastro por renglón)."));
    }

    // ─────────────────── V509: precio máximo del artículo ───────────────────
    internal static void V509_PrecioMaximoArticulo(SqlConnection c, SqlTransaction? tx)
    {
        // Without Articulos there is nothing to alter.
        if (!TablaExisteMig(c, tx, "Articulos"))
            return;
        // A nullable column at two decimals: existing articles get NULL.
        Exec(c, tx, "\r\nIF COL_LENGTH('dbo.Articulos','PrecioMaximo') IS NULL\r\n    ALTER TABLE dbo.Articulos ADD PrecioMaximo DECIMAL(18,2) NULL;");
    }

    // ─────────────────── V687: precio unitario de compra a seis decimales ───────────────────
    internal static void V687_PrecioUnitarioCompra(SqlConnection c, SqlTransaction? tx)
    {
        // Stops when the scale cannot be read (null) or is already six or more.
        if (EscalaPrecioUnitarioCompra(c, tx) is not int escalaActual || escalaActual >= 6)
            return;

        long renglones;
        // Yields -1 when no partition rows are found for DetalleCompras. The value goes to
        // VentanaMantenimiento.Decidir as is.
        using (var cmd = new SqlCommand(
            "SELECT ISNULL(SUM(p.rows), -1) FROM sys.partitions p WHERE p.object_id = OBJECT_ID(N'dbo.DetalleCompras') AND p.index_id IN (0, 1)",
            c, tx))
            renglones = Convert.ToInt64(cmd.ExecuteScalar());

        // The decision uses the maintenance clock, the row count, the base name and whether the
        // technician chose the moment.
        VeredictoVentana veredicto = VentanaMantenimiento.Decidir(RelojVentanaMantenimiento(), renglones,
            c.Database, MigrationRunner.ElTecnicoEligioElMomento);
        // Throwing MigracionPospuestaException carries the reason and the next opportunity,
        // instead of widening the column now.
        if (!veredicto.Construir)
            throw new MigracionPospuestaException("DetalleCompras.PrecioUnitario a seis decimales: " + veredicto.Motivo,
                veredicto.ProximaOportunidad);

        Exec(c, tx, SqlPrecioUnitarioCompra);

        // The scale is read again to confirm the change. A scale still below six only logs a
        // warning, and compras keep working at the old scale.
        if (EscalaPrecioUnitarioCompra(c, tx) is int escalaFinal && escalaFinal < 6)
        {
            IxriZo.Helpers.AppLogger.Warn(
                $"[V687] {c.Database}: DetalleCompras.PrecioUnitario se queda con {escalaFinal} decimales: un índice, una estadística " +
                "creada a mano, una columna calculada, un CHECK o una vista con SCHEMABINDING la sostiene y SQL Server no deja cambiar su tipo. Las compras se siguen guardando como siempre; para ensancharla hay que retirar primero ese objeto.");
            return;
        }
        // Reports success together with the window's reason for allowing the change.
        IxriZo.Helpers.AppLogger.Info($"[V687] {c.Database}: DetalleCompras.PrecioUnitario con seis decimales ({veredicto.Motivo}).");
    }
}
