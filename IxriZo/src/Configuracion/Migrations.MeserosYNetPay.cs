/*
 * Migrations for a SQL Server schema, each one a static step that runs on the caller's open
 * connection and transaction. Most steps first check, through `TablaExisteMig`, `COL_LENGTH` or
 * `sys.indexes`, that a table, column or index exists, so running a step again changes nothing.
 * The menu-catalog steps rewrite rows of `VistasPersonalizadas` through generated SQL predicates.
 * The other steps add columns, tables and indexes for waiters, card payments and refunds, payroll
 * and documents, or hand the work to `RestauranteMigration`. `Exec`, `EscalarBool` and
 * `TablaExisteMig` are shared helpers of this partial class, and `ExecSpExecuteSql` below is used
 * only by `V630`.
 */
using IxriZo.Restaurante;

using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        /// <summary>
        /// Seeds the "Usuarios y permisos" menu entry, moves it into the slot of the user query
        /// entry, repoints cashier entries and user-created retired entries to the new action,
        /// deactivates the retired entries, and inserts inactive placeholder rows for Personal.
        /// These steps must run in this order: step 5 retires by the same predicate that step 4
        /// uses to choose user-created rows, so repointing has to happen first.
        /// </summary>
        internal static void V630_MenuUsuariosConsolidado(SqlConnection c, SqlTransaction tx)
        {
            // ── 0) Guarda de esquema ──────────────────────────────────────────────
            bool hay(string col) => EscalarBool(c, tx,
                "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','" + col + "') IS NULL THEN 0 ELSE 1 END;");
            // Empareja un renglón del catálogo contra el nombre de su formulario: acepta el valor con
            // o sin namespace de ensamblado.
            string Nombra(string columna, IEnumerable<string> nombres)
                => string.Join(" OR ", nombres.Select(k => $"LTRIM(RTRIM(v.{columna})) COLLATE Latin1_General_CI_AI = N'{k}' COLLATE Latin1_General_CI_AI " +
                    $"OR LTRIM(RTRIM(v.{columna})) COLLATE Latin1_General_CI_AI LIKE N'%.{k}' COLLATE Latin1_General_CI_AI"));
            // Unlike `Nombra`, which also accepts a namespaced value such as `X.FrmY` for the key
            // `FrmY` by a suffix `LIKE '%.FrmY'`, this only matches the exact token after
            // trimming, ignoring case and accents. Both helpers splice the values straight into
            // the SQL text.
            string EsToken(string columna, IEnumerable<string> tokens)
                => string.Join(" OR ", tokens.Select(t => $"LTRIM(RTRIM(v.{columna})) COLLATE Latin1_General_CI_AI = N'{t}' COLLATE Latin1_General_CI_AI"));
            // With no catalog table, or no `formulario_consulta` column, the method exits before
            // seeding anything. `hay` returns true only when `COL_LENGTH` is non-null.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            if (!hay("formulario_consulta")) return;          // columna ausente: no hay nada que retirar

            // These three flags keep each optional column out of the generated SQL when the column
            // is absent, so the statements never name a column that does not exist.
            bool tieneEdicion = hay("formulario_edicion");
            bool tienePermiso = hay("permiso");
            bool tieneCreada  = hay("creada_por");

            // ── 1) Predicados de retiro y de reasignación ─────────────────────────
            string esBorrado = "(" + Nombra("formulario_consulta", FormulariosRetiradosPorUsuariosPermisos)
                + " OR " + EsToken("formulario_consulta", AccionesRetiradasPorUsuariosPermisos)
                + (tieneEdicion ? " OR " + Nombra("formulario_edicion", FormulariosRetiradosPorUsuariosPermisos) : string.Empty) + ")";
            // Cashier entries are matched by form name only, with the same suffix tolerance and,
            // when present, on the edit form as well.
            string esCajero = "(" + Nombra("formulario_consulta", FormulariosCajerosHaciaUsuariosPermisos)
                + (tieneEdicion ? " OR " + Nombra("formulario_edicion", FormulariosCajerosHaciaUsuariosPermisos) : string.Empty) + ")";

            // ── 2) Sembrar la entrada del menú ────────────────────────────────────
            Exec(c, tx, SqlSembrarMenuUsuariosPermisos);

            // ── 3) Recolocar la entrada en el lugar de la Consulta ────────────────
            // Si la entrada quedó justo antes de Autorizaciones (o de la posición 40 por omisión), toma el
            // orden de `ACCION:ConsultaUsuarios`; las filas creadas por el usuario no cuentan para ese orden.
            string filtroCreada = tieneCreada ? " AND v.creada_por IS NULL" : string.Empty;
            // Example: if `ACCION:Autorizaciones` has `orden_item` 12 and
            // `ACCION:ConsultaUsuarios` has 7, an active new entry at 11 moves to 7. With no
            // Autorizaciones row, only an entry at 39 (40 − 1) moves. If no non-user
            // ConsultaUsuarios row is active, nothing changes.
            ExecSpExecuteSql(c, tx, $@"
DECLARE @aut INT = (SELECT MIN(v.orden_item) FROM dbo.VistasPersonalizadas v
                     WHERE {"v.modulo COLLATE Latin1_General_CI_AI = N'Administracion' COLLATE Latin1_General_CI_AI"} AND ISNULL(v.activo, 1) = 1 AND v.formulario_consulta = N'ACCION:Autorizaciones');
DECLARE @cons INT = (SELECT MIN(v.orden_item) FROM dbo.VistasPersonalizadas v
                      WHERE {"v.modulo COLLATE Latin1_General_CI_AI = N'Administracion' COLLATE Latin1_General_CI_AI"} AND ISNULL(v.activo, 1) = 1 AND v.formulario_consulta = N'ACCION:ConsultaUsuarios'{filtroCreada});
IF @cons IS NOT NULL
    UPDATE v SET orden_item = @cons
      FROM dbo.VistasPersonalizadas v
     WHERE {"v.modulo COLLATE Latin1_General_CI_AI = N'Administracion' COLLATE Latin1_General_CI_AI"} AND ISNULL(v.activo, 1) = 1
       AND v.formulario_consulta = N'{AccionMenuUsuariosPermisos}'
       AND v.orden_item = ISNULL(@aut, 40) - 1;");

            // ── 4) Reasignación hacia Usuarios y permisos ─────────────────────────
            // Las entradas de cajeros, y las retiradas que creó un usuario, repuntan a la nueva acción.
            string alcance = (tieneCreada ? $"({esCajero} OR ({esBorrado} AND v.creada_por IS NOT NULL))" : esCajero);
            // Repointing always sets the query action. It clears the edit form and sets the
            // permission key only when those columns exist.
            string repunte = "v.formulario_consulta = N'ACCION:UsuariosPermisos'"
                + (tieneEdicion ? ", v.formulario_edicion = NULL" : string.Empty)
                + (tienePermiso ? ", v.permiso = N'FUNC_CFG_USUARIOS'" : string.Empty);
            // This runs before the retirement in step 5. Rows repointed here carry the new action
            // and a NULL edit form, so they stop matching the retired form names that step 5
            // tests.
            ExecSpExecuteSql(c, tx, $@"
UPDATE v SET {repunte}
  FROM dbo.VistasPersonalizadas v
 WHERE ISNULL(v.activo, 1) = 1 AND {alcance};");

            // ── 5) Retiro de las entradas reemplazadas ────────────────────────────
            ExecSpExecuteSql(c, tx, $@"
UPDATE v SET activo = 0
  FROM dbo.VistasPersonalizadas v
 WHERE ISNULL(v.activo, 1) = 1 AND {esBorrado};");

            // ── 6) Renglones inactivos de Personal ────────────────────────────────
            // Se insertan inactivos solo si no existen, para que no vuelvan a sembrarse. Idempotente.
            foreach (var (clave, vista, tabla) in RenglonesPersonalDelExcelRetirados)
                ExecSpExecuteSql(c, tx, $@"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo = N'Personal' AND nombre_item = N'{clave}')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta)
    VALUES (N'Personal', N'{clave}', N'{vista}', N'{tabla}', N'COMPLETO', 0, 999, 999, N'{AccionLapidaPersonal}');");
        }

        private static void ExecSpExecuteSql(SqlConnection c, SqlTransaction tx, string sql)
        {
            using var cmd = new SqlCommand("sp_executesql", c, tx) { CommandType = System.Data.CommandType.StoredProcedure };
            // The timeout is at least 120 seconds. A connection timeout of 30 gives 120, and one
            // of 300 gives 300. A connection value of 0 also gives 120.
            cmd.CommandTimeout = Math.Max(120, c.CommandTimeout);
            // A size of -1 makes the parameter `NVARCHAR(MAX)`, so long generated statements are
            // not cut short.
            cmd.Parameters.Add("@stmt", System.Data.SqlDbType.NVarChar, -1).Value = sql;
            cmd.ExecuteNonQuery();
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Menú de administración «Usuarios y permisos»: solo siembra la entrada.
        // ─────────────────────────────────────────────────────────────────────────
        internal static void V629_MenuUsuariosPermisos(SqlConnection c, SqlTransaction tx)
        {
            // Runs the same seeding SQL as step 2 of `V630`.
            Exec(c, tx, SqlSembrarMenuUsuariosPermisos);
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Entrada de menú «Ventas de kits» en Análisis y Estadísticas: siembra, hereda el
        // permiso del análisis de canasta y fija subgrupo e ícono.
        // ─────────────────────────────────────────────────────────────────────────
        internal static void V651_MenuVentasKits(SqlConnection c, SqlTransaction tx)
        {
            // Each later statement targets the row whose `nombre_vista` is `VentasKits`.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

            // 1) Sembrar la entrada del menú — solo si no hay rastro de ella: vista, formulario o nombre.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                WHERE nombre_vista = N'VentasKits'
                   OR formulario_consulta IN (N'Restaurante.FrmReporteKits', N'FrmReporteKits')
                   OR formulario_consulta LIKE N'%.FrmReporteKits'
                   OR (modulo = N'Análisis y Estadísticas' AND nombre_item = N'Ventas de kits'))
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Análisis y Estadísticas', N'Ventas de kits', N'VentasKits', NULL, N'CONSULTA', 1,
           ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'Análisis y Estadísticas' AND activo = 1), 20),
           355, N'Restaurante.FrmReporteKits', NULL;");

            // 2) Heredar el permiso de la entrada del análisis de canasta, si la nueva no trae uno.
            //    Preferencia: activo antes que inactivo; se omiten las filas creadas por un usuario.
            bool esVieja = EscalarBool(c, tx, "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NULL THEN 0 ELSE 1 END;");
            // Excludes source rows whose `creada_por` is non-zero. NULL counts as zero, so rows
            // with no creator stay eligible.
            string filtroBorrada = esVieja ? " AND ISNULL(v.creada_por, 0) = 0" : string.Empty;
            // The update runs inside a nested `sp_executesql` guarded by `COL_LENGTH`, so a table
            // without `permiso` never compiles the statement that names it. Quotes are doubled
            // because the text sits inside an N'' literal. `CROSS APPLY` leaves the new row
            // untouched when no basket-analysis row with a non-empty permission exists. Among
            // several candidates, active rows come before inactive ones, and the lowest `id`
            // breaks ties.
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'
UPDATE k SET permiso = n.permiso
  FROM dbo.VistasPersonalizadas k
 CROSS APPLY (SELECT TOP (1) v.permiso
                FROM dbo.VistasPersonalizadas v
               WHERE (v.formulario_consulta IN (N''Estadisticas.FrmBiCanasta'', N''FrmBiCanasta'')
                      OR v.formulario_consulta LIKE N''%.FrmBiCanasta'')" + filtroBorrada + @"
               ORDER BY v.activo DESC, v.id) n
 WHERE k.nombre_vista = N''VentasKits''
   AND ISNULL(k.permiso, N'''') = N''''
   AND ISNULL(n.permiso, N'''') <> N''''';");

            // 3) Subgrupo e ícono, solo donde aún no tienen valor.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''Quién me compra''
                          WHERE nombre_vista = N''VentasKits'' AND subgrupo IS NULL';");
            // The icon is filled when it is NULL or empty. The subgroup above is filled only when
            // it is NULL, so an empty subgroup stays as it is.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET icono = N''dx:svgimages/icon builder/business_piechart.svg''
                          WHERE nombre_vista = N''VentasKits'' AND ISNULL(icono, N'''') = N''''';");
        }

        // ───────────────────────────────────────────────────────────────────────
        // Mesas, zonas y meseros repartidos por tienda.
        // ───────────────────────────────────────────────────────────────────────
        internal static void V578_MesasZonasYMeserosPorTienda(SqlConnection c, SqlTransaction tx)
        {
            // All of the work is delegated. This step only ties it to its migration slot.
            RestauranteMigration.AsegurarMesasYZonasPorTienda(c, tx);
        }

        /// <summary>
        /// Delegates waiter-kiosk setup to `RestauranteMigration`.
        /// </summary>
        internal static void V556_MeseroKioskoPorClave(SqlConnection c, SqlTransaction tx)
        {
            RestauranteMigration.AsegurarMeseroKiosko(c, tx);
        }

        // ───────────────────────────────────────────────────────────────────────
        // Meseros: varios pueden quedar sin PIN. El «sin PIN» pasa a ser '' y el índice
        // único sobre Codigo se filtra para no contar los vacíos.
        // ───────────────────────────────────────────────────────────────────────
        internal static void V552_MeserosVariosSinPin(SqlConnection c, SqlTransaction tx)
        {
            // A database without the `Meseros` table skips the step entirely.
            if (!TablaExisteMig(c, tx, "Meseros")) return;
            // The whole script is a single command on the caller's transaction. Only
            // single-column, unfiltered unique constraints or indexes on `Codigo` are dropped.
            // Composite unique indexes and the primary key are kept. The NOT NULL conversion
            // resizes `Codigo` to `NVARCHAR(20)`, whatever its earlier length. The filtered index
            // is recognised by name only, so an index with the same name but a different
            // definition counts as already present.
            using var cmd = new SqlCommand(@"
-- El cuerpo va en sp_executesql porque nombra dbo.Meseros.Codigo: SQL Server enlaza los nombres de
-- columna al COMPILAR el lote, así que en una base donde la tabla exista sin esa columna el guard de
-- arriba ni siquiera llegaría a evaluarse y el lote entero tronaría con «Invalid column name».
IF COL_LENGTH('dbo.Meseros', 'Codigo') IS NOT NULL
BEGIN
    EXEC sp_executesql N'
    -- 1) Fuera el ÚNICO no filtrado sobre (Codigo), se llame como se llame. Se buscan las dos formas
    --    —constraint e índice suelto— porque una base armada a mano puede traer cualquiera de las dos.
    DECLARE @sql NVARCHAR(MAX) = N'''';
    SELECT @sql = @sql + N''ALTER TABLE dbo.Meseros DROP CONSTRAINT '' + QUOTENAME(kc.name) + N''; ''
    FROM sys.key_constraints kc
    JOIN sys.indexes i ON i.object_id = kc.parent_object_id AND i.index_id = kc.unique_index_id
    WHERE kc.parent_object_id = OBJECT_ID(''dbo.Meseros'') AND kc.type = ''UQ''
      AND i.has_filter = 0
      AND 1 = (SELECT COUNT(*) FROM sys.index_columns ic
               WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id)
      AND EXISTS (SELECT 1 FROM sys.index_columns ic
                  JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
                  WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND col.name = ''Codigo'');

    SELECT @sql = @sql + N''DROP INDEX '' + QUOTENAME(i.name) + N'' ON dbo.Meseros; ''
    FROM sys.indexes i
    WHERE i.object_id = OBJECT_ID(''dbo.Meseros'') AND i.is_unique = 1 AND i.has_filter = 0
      AND i.is_primary_key = 0 AND i.is_unique_constraint = 0
      AND 1 = (SELECT COUNT(*) FROM sys.index_columns ic
               WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id)
      AND EXISTS (SELECT 1 FROM sys.index_columns ic
                  JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
                  WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND col.name = ''Codigo'');

    IF LEN(@sql) > 0 EXEC sp_executesql @sql;

    -- 2) Una sola representación de «sin PIN». Donde la columna admitía nulos, el NULL era eso. Va
    --    después de quitar el único: con él, el cambio a NOT NULL no pasa y el vacío choca con otro vacío.
    IF EXISTS (SELECT 1 FROM sys.columns
               WHERE object_id = OBJECT_ID(''dbo.Meseros'') AND name = ''Codigo'' AND is_nullable = 1)
    BEGIN
        UPDATE dbo.Meseros SET Codigo = N'''' WHERE Codigo IS NULL;
        ALTER TABLE dbo.Meseros ALTER COLUMN Codigo NVARCHAR(20) NOT NULL;
    END;

    -- 3) El filtrado: dos PIN iguales siguen prohibidos; los que no tienen ninguno no cuentan.
    IF NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE object_id = OBJECT_ID(''dbo.Meseros'') AND name = ''UX_Meseros_Codigo_NoVacio'')
        CREATE UNIQUE INDEX UX_Meseros_Codigo_NoVacio
            ON dbo.Meseros (Codigo) WHERE Codigo <> N'''';
    ';
END;", c, tx);
            // If any part of the script fails, the exception reaches the caller.
            cmd.ExecuteNonQuery();
        }

        // ───────────────────────────────────────────────────────────────────────
        // El mesero es atributo del usuario y vale en todas las tiendas.
        // ───────────────────────────────────────────────────────────────────────
        internal static void V581_UsuariosMeseroTodasTiendas(SqlConnection c, SqlTransaction tx)
        {
            // Delegates to `RestauranteMigration`, which makes the waiter flag apply in every
            // store.
            RestauranteMigration.AsegurarMeseroTodasTiendas(c, tx);
        }

        /// <summary>
        /// Applies the `SqlMetasVigencia` script, but only when the sales-targets table exists.
        /// </summary>
        internal static void V661_MetasVigencia(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "MetasVentas")) return;
            Exec(c, tx, SqlMetasVigencia);
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Reactiva las entradas apagadas de Contabilidad, Lavandería, Nómina, Producción y
        // Restaurante cuando su módulo no tiene ninguna activa. Las reemplazadas
        // («… (reemplazado …») quedan fuera. Solo corre con el menú ya consolidado y si la
        // versión 1.9.320.57 no está registrada.
        // ─────────────────────────────────────────────────────────────────────────
        internal static void V562_ModulosQueRepararApago(SqlConnection c, SqlTransaction tx)
        {
            // Both tables are needed: the catalog to update and `DbVersion` to check for the
            // registered version.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas") || !TablaExisteMig(c, tx, "DbVersion")) return;
            // The repair only runs once the menu has been consolidated.
            if (!MenuYaConsolidado(c, tx)) return;

            // If that version row is present, the step returns without changing any rows.
            if (EscalarBool(c, tx,
                    "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.DbVersion WHERE Version = N'1.9.320.57') THEN 1 ELSE 0 END;"))
                return;

            // Names are compared ignoring case and accents, so `Lavandería`, `Nómina` or
            // `Producción` stored with accents still match. Example: Produccion with three
            // inactive rows and no active row gets all three back, except any whose name contains
            // " (reemplazado". If the module has even one active row, none of its rows is touched.
            // A NULL name is treated as not replaced.
            Exec(c, tx, @"
UPDATE v SET activo = 1
  FROM dbo.VistasPersonalizadas v
 WHERE v.modulo COLLATE Latin1_General_CI_AI IN (N'Contabilidad', N'Lavanderia', N'Nomina', N'Nominas', N'Produccion', N'Restaurante')
   AND ISNULL(v.activo, 1) = 0
   AND ISNULL(v.nombre_item, N'') NOT LIKE N'% (reemplazado%'
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas w
                    WHERE w.modulo COLLATE Latin1_General_CI_AI = v.modulo COLLATE Latin1_General_CI_AI
                      AND ISNULL(w.activo, 1) = 1);");

            // Runs after the reactivation, even when no row was changed.
            ConsolidarMenuAcordeon(c, tx);
        }

        /// <summary>
        /// Applies the `SqlMonedaProveedor` script with no guard of its own.
        /// </summary>
        internal static void V686_MonedaProveedor(SqlConnection c, SqlTransaction tx) => Exec(c, tx, SqlMonedaProveedor);

        internal static void V517_EsMonederoEnMovimientosCaja(SqlConnection c, SqlTransaction tx)
        {
            // The DEFAULT of 0 with NOT NULL gives every existing row 0 when the column is added.
            // A missing table or an existing column skips the step.
            Exec(c, tx, @"
IF OBJECT_ID('dbo.movimientos_caja','U') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_caja','es_monedero') IS NULL
    ALTER TABLE dbo.movimientos_caja
        ADD es_monedero BIT NOT NULL CONSTRAINT DF_movcaja_es_monedero DEFAULT(0);");
        }

        // ─────────────────────────────────────────────────────────────────────
        // Marca de documentos nacidos sin conexión: columna NacioSinConexion en
        // cada tabla de documentos que exista y aún no la tenga.
        // ─────────────────────────────────────────────────────────────────────
        internal static void V618_NacioSinConexion(SqlConnection c, SqlTransaction tx)
        {
            // Each table gets its own command with its own existence check, so a missing table is
            // skipped and the loop continues.
            foreach (string tabla in TablasDocumentoSinConexion)
            {
                // The column is nullable and has no default, so documents that already exist stay
                // NULL. Square brackets enclose the table name, and each command gets a 120-second
                // timeout.
                using var cmd = new SqlCommand($@"
IF OBJECT_ID(N'dbo.[{tabla}]', N'U') IS NOT NULL AND COL_LENGTH(N'dbo.[{tabla}]', 'NacioSinConexion') IS NULL
    ALTER TABLE dbo.[{tabla}] ADD NacioSinConexion BIT NULL;", c, tx) { CommandTimeout = 120 };
                cmd.ExecuteNonQuery();
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // NetPay — devoluciones con tarjeta: tabla de solicitudes y su permiso.
        // ─────────────────────────────────────────────────────────────────────
        internal static void V745_NetPayDevolucion(SqlConnection c, SqlTransaction tx)
        {
            // 1) Crear la tabla y sus índices, cada uno con su guarda.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NetPayDevoluciones','U') IS NULL
    CREATE TABLE dbo.NetPayDevoluciones (
        IdNetPayDevolucion  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NetPayDevoluciones PRIMARY KEY,
        Origen              VARCHAR(16)      NOT NULL,
        IdVenta             INT              NULL,
        FolioVenta          NVARCHAR(60)     NULL,
        FolioDevolucion     NVARCHAR(60)     NULL,
        ZaltanexTxnId           UNIQUEIDENTIFIER NULL,
        TransactionIdNetPay VARCHAR(80)      NOT NULL,
        OrderIdTicket       VARCHAR(120)     NULL,
        Monto               DECIMAL(18,2)    NOT NULL,
        MontoCobro          DECIMAL(18,2)    NULL,
        Motivo              NVARCHAR(200)    NOT NULL,
        Estatus             VARCHAR(16)      NOT NULL,
        Codigo              VARCHAR(8)       NULL,
        HttpStatus          INT              NULL,
        Mensaje             NVARCHAR(500)    NULL,
        RespuestaTicket     NVARCHAR(MAX)    NULL,
        RespuestaDevolucion NVARCHAR(MAX)    NULL,
        IdFormaPago         INT              NULL,
        IdTienda            INT              NULL,
        IdCaja              INT              NULL,
        IdUsuario           INT              NULL,
        IdUsuarioAutoriza   INT              NULL,
        FechaSolicitud      DATETIME         NOT NULL CONSTRAINT DF_NetPayDevoluciones_FechaSolicitud DEFAULT (dbo.fn_HoraLocal()),
        FechaRespuesta      DATETIME         NULL,
        IdMovimientoCaja    INT              NULL,
        IdFormaPagoLiquida  INT              NULL,
        FolioVale           NVARCHAR(40)     NULL,
        Resolucion          VARCHAR(16)      NULL,
        MotivoResolucion    NVARCHAR(200)    NULL,
        IdUsuarioResuelve   INT              NULL,
        IdUsuarioAutorizaResolucion INT      NULL,
        FechaResolucion     DATETIME         NULL,
        IdSolicitudAnterior INT              NULL
    );
IF OBJECT_ID(N'dbo.NetPayDevoluciones','U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NetPayDevoluciones_Transaction' AND object_id = OBJECT_ID(N'dbo.NetPayDevoluciones'))
        EXEC sp_executesql N'CREATE INDEX IX_NetPayDevoluciones_Transaction ON dbo.NetPayDevoluciones(TransactionIdNetPay, IdNetPayDevolucion)';
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NetPayDevoluciones_Venta' AND object_id = OBJECT_ID(N'dbo.NetPayDevoluciones'))
        EXEC sp_executesql N'CREATE INDEX IX_NetPayDevoluciones_Venta ON dbo.NetPayDevoluciones(IdVenta, IdNetPayDevolucion) WHERE IdVenta IS NOT NULL';
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NetPayDevoluciones_PorResolver' AND object_id = OBJECT_ID(N'dbo.NetPayDevoluciones'))
        EXEC sp_executesql N'CREATE INDEX IX_NetPayDevoluciones_PorResolver ON dbo.NetPayDevoluciones(IdTienda, FechaSolicitud) WHERE Resolucion IS NULL';
END");

            // 2) Permiso, anclado al que ya rige la autorización de la devolución
            //    de venta — quien autoriza lo uno, autoriza lo otro.
            if (TablaExisteMig(c, tx, "FuncionesPermiso")
                && !EscalarBool(c, tx, "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.FuncionesPermiso WHERE Clave = N'FUNC_CAJA_DEVOLUCION_TARJETA') THEN 1 ELSE 0 END;"))
            {
                // Skipped when the permission table is missing or the key is already there, so the
                // permission is seeded once.
                SembrarPermisoAnclado(c, tx,
                    "FUNC_CAJA_DEVOLUCION_TARJETA", "FUNC_VENTA_DEVOLUCION", "Caja");
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // NetPay — propina con tarjeta y meses sin intereses.
        //
        // Las columnas `PropinaSolicit`/`MsiSolicit` se agregan NULLable, sin
        // DEFAULT: los registros de antes quedan NULL.
        // ─────────────────────────────────────────────────────────────────────
        internal static void V744_NetPayPromocion(SqlConnection c, SqlTransaction tx)
        {
            // Each column is checked on its own, so an earlier partial run that added only one of
            // them is completed here.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosNetPay','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.PagosNetPay','PropinaSolicit') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD PropinaSolicit DECIMAL(18,2) NULL;
    IF COL_LENGTH('dbo.PagosNetPay','MsiSolicit') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD MsiSolicit TINYINT NULL;
END");
        }

        // ─────────────────────────────────────────────────────────────────────
        // NetPay — folio en los pagos y tabla de respuestas recibidas.
        // ─────────────────────────────────────────────────────────────────────
        internal static void V742_NetPayRespuestas(SqlConnection c, SqlTransaction tx)
        {
            // The filtered index covers only rows that have a folio, so payments without one are
            // left out of it.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.PagosNetPay','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.PagosNetPay','Folio') IS NULL
        ALTER TABLE dbo.PagosNetPay ADD Folio VARCHAR(60) NULL;
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PagosNetPay_Folio' AND object_id = OBJECT_ID(N'dbo.PagosNetPay'))
        EXEC sp_executesql N'CREATE INDEX IX_PagosNetPay_Folio ON dbo.PagosNetPay(Folio) WHERE Folio IS NOT NULL';
END");
            // An existing responses table is left as it is, and no columns are added to it.
            // `RecibidaUtc` defaults to the server's UTC time. Each lookup index carries
            // `IdRespuesta` as a second key, so responses sharing a folio or order id come back in
            // insertion order.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NetPayRespuestas','U') IS NULL
    CREATE TABLE dbo.NetPayRespuestas (
        IdRespuesta   BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NetPayRespuestas PRIMARY KEY,
        RecibidaUtc   DATETIME2        NOT NULL CONSTRAINT DF_NetPayRespuestas_RecibidaUtc DEFAULT (SYSUTCDATETIME()),
        Clase         VARCHAR(12)      NOT NULL,
        Destino       VARCHAR(16)      NOT NULL,
        ZaltanexTxnId     UNIQUEIDENTIFIER NULL,
        OrderId       VARCHAR(60)      NULL,
        Folio         NVARCHAR(250)    NULL,
        TransType     VARCHAR(5)       NULL,
        ResponseCode  VARCHAR(4)       NULL,
        ReprintModule VARCHAR(5)       NULL,
        Payload       NVARCHAR(MAX)    NOT NULL
    );
IF OBJECT_ID(N'dbo.NetPayRespuestas','U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NetPayRespuestas_Folio' AND object_id = OBJECT_ID(N'dbo.NetPayRespuestas'))
        EXEC sp_executesql N'CREATE INDEX IX_NetPayRespuestas_Folio ON dbo.NetPayRespuestas(Folio, IdRespuesta) WHERE Folio IS NOT NULL';
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NetPayRespuestas_OrderId' AND object_id = OBJECT_ID(N'dbo.NetPayRespuestas'))
        EXEC sp_executesql N'CREATE INDEX IX_NetPayRespuestas_OrderId ON dbo.NetPayRespuestas(OrderId, IdRespuesta) WHERE OrderId IS NOT NULL';
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_NetPayRespuestas_RecibidaUtc' AND object_id = OBJECT_ID(N'dbo.NetPayRespuestas'))
        EXEC sp_executesql N'CREATE INDEX IX_NetPayRespuestas_RecibidaUtc ON dbo.NetPayRespuestas(RecibidaUtc)';
END");
        }

        // ─────────────────────────────────────────────────────────────────────
        // NetPay: ventas cobradas sin confirmarse en la terminal.
        // ─────────────────────────────────────────────────────────────────────
        internal static void V657_NetPaySinConfirmar(SqlConnection c, SqlTransaction tx)
        {
            // Applies `SqlNetPaySinConfirmar` only when the payment table exists.
            if (!TablaExisteMig(c, tx, "PagosNetPay")) return;
            Exec(c, tx, SqlNetPaySinConfirmar);
        }

        // ───────────────────────────────────────────────────────────────────────
        // Nómina: prima de riesgo de trabajo y tasa de ISN por registro patronal, y
        // código agrupador 601.84 para «Gastos generales» donde aún traía 601.01.
        //
        // Las columnas se crean con guard de existencia porque la migración puede correr
        // antes de que existan las tablas.
        // ───────────────────────────────────────────────────────────────────────
        internal static void V669_NominaPatronal(SqlConnection c, SqlTransaction tx)
        {
            // Each column is added in its own guarded statement, so a table that already has one
            // of them still gets the other.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaRegistrosPatronales', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.NominaRegistrosPatronales', 'PrimaRiesgoTrabajo') IS NULL
    ALTER TABLE dbo.NominaRegistrosPatronales ADD PrimaRiesgoTrabajo DECIMAL(9,5) NULL;");
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.NominaRegistrosPatronales', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.NominaRegistrosPatronales', 'TasaIsn') IS NULL
    ALTER TABLE dbo.NominaRegistrosPatronales ADD TasaIsn DECIMAL(9,4) NULL;");

            // Both the accounts table and its `CodigoAgrupador` column must exist before the
            // update runs.
            if (Existe(c, tx, "dbo.CuentasContables", null) && Existe(c, tx, "dbo.CuentasContables", "CodigoAgrupador"))
            {
                // Two code forms are tried, with and without the trailing `-000`, each paired with
                // the same account name.
                foreach (var (cod, nom) in new[] { ("601-01", "Gastos generales"), ("601-01-000", "Gastos generales") })
                {
                    // Example: a row with code `601-01`, name " Gastos generales " and agrupador
                    // `601.01` becomes `601.84`. A row whose agrupador is already `601.84`, or any
                    // other value, is left alone, so running the step again changes nothing.
                    using var cmd = new SqlCommand(@"
UPDATE dbo.CuentasContables
   SET CodigoAgrupador = N'601.84'
 WHERE Codigo = @cod
   AND LTRIM(RTRIM(ISNULL(Nombre, N''))) = @nom
   AND LTRIM(RTRIM(ISNULL(CodigoAgrupador, N''))) = N'601.01';", c, tx);
                    // `AddWithValue` with strings sends both values as nvarchar parameters. The
                    // name comparison on the database side trims spaces from the stored value.
                    cmd.Parameters.AddWithValue("@cod", cod);
                    cmd.Parameters.AddWithValue("@nom", nom);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
