/*
 * Schema and data steps for SQL Server, each taking an open connection and its transaction and
 * handing SQL batches to Exec or running SqlCommands directly. Most statements first check the
 * catalog with OBJECT_ID, COL_LENGTH, sys.columns or sys.indexes, so a rerun skips work already
 * done and an absent table is passed over rather than raising an error. Some steps only add
 * columns, indexes or a foreign key. Others seed or backfill rows: V594 adds a column and then
 * fills it in a later batch, V499 rewrites configuration keys, and several menu steps add rows to
 * VistasPersonalizadas through shared helpers. Those helpers set permiso, subgrupo and icono only
 * where the value is still empty.
 */
using System;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    static partial class Migrations
    {
        /// <summary>
        /// Each of the five columns is added only when its table exists and the column is still
        /// missing. The NOT NULL columns carry named DEFAULT(0) constraints, so existing rows get 0
        /// when the ALTER runs.
        /// </summary>
        internal static void V572_RecetaSurtidoPorPartes(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Recetas', N'U') IS NOT NULL AND COL_LENGTH('dbo.Recetas','DomicilioPaciente') IS NULL
    ALTER TABLE dbo.Recetas ADD DomicilioPaciente VARCHAR(300) NULL;
IF OBJECT_ID(N'dbo.RecetaDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.RecetaDetalle','DiasTratamiento') IS NULL
    ALTER TABLE dbo.RecetaDetalle ADD DiasTratamiento INT NULL;
IF OBJECT_ID(N'dbo.RecetaSurtidos', N'U') IS NOT NULL AND COL_LENGTH('dbo.RecetaSurtidos','Cancelado') IS NULL
    ALTER TABLE dbo.RecetaSurtidos ADD Cancelado BIT NOT NULL CONSTRAINT DF_RecetaSurtidos_Cancelado DEFAULT(0);
IF OBJECT_ID(N'dbo.RecetaSurtidos', N'U') IS NOT NULL AND COL_LENGTH('dbo.RecetaSurtidos','FechaCancelacion') IS NULL
    ALTER TABLE dbo.RecetaSurtidos ADD FechaCancelacion DATETIME NULL;
IF OBJECT_ID(N'dbo.RecetaSurtidoDetalle', N'U') IS NOT NULL AND COL_LENGTH('dbo.RecetaSurtidoDetalle','CantidadDevuelta') IS NULL
    ALTER TABLE dbo.RecetaSurtidoDetalle ADD CantidadDevuelta DECIMAL(18,4) NOT NULL CONSTRAINT DF_RecetaSurtidoDetalle_CantidadDevuelta DEFAULT(0);");
        }
        /// <summary>
        /// The three ALTERs are separate batches with separate guards. A missing Compras table
        /// therefore still lets movimientos_inventario get its referencia column.
        /// </summary>
        internal static void V559_ReferenciaDocumentoProveedor(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_inventario','referencia') IS NULL
    ALTER TABLE dbo.movimientos_inventario ADD referencia NVARCHAR(120) NULL;");
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Compras','U') IS NOT NULL
   AND COL_LENGTH('dbo.Compras','Referencia') IS NULL
    ALTER TABLE dbo.Compras ADD Referencia NVARCHAR(120) NULL;");
            Exec(c, tx, @"
IF OBJECT_ID('dbo.Compras','U') IS NOT NULL
   AND COL_LENGTH('dbo.Compras','Observaciones') IS NULL
    ALTER TABLE dbo.Compras ADD Observaciones NVARCHAR(500) NULL;");
        }
        /// <summary>
        /// PideReferencia is NOT NULL with a named DEFAULT(0), so existing payment forms read as 0.
        /// IdAlmacen is nullable, so existing Ventas rows stay valid with no value.
        /// </summary>
        internal static void V532_ReferenciaDelPagoYAlmacenDeLaVenta(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.FormasPago', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago', 'PideReferencia') IS NULL
    ALTER TABLE dbo.FormasPago ADD PideReferencia BIT NOT NULL
        CONSTRAINT DF_FormasPago_PideReferencia DEFAULT(0);");

            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.Ventas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.Ventas', 'IdAlmacen') IS NULL
    ALTER TABLE dbo.Ventas ADD IdAlmacen INT NULL;");
        }
        /// <summary>
        /// Adds ReferenciaPlataforma first, then checks that every column the backfill reads or
        /// writes exists. It fills the new column only when all of those checks pass.
        /// </summary>
        internal static void V594_ReferenciaPlataforma(SqlConnection c, SqlTransaction tx)
        {
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.MaestroComandas', N'U') IS NOT NULL AND COL_LENGTH('dbo.MaestroComandas','ReferenciaPlataforma') IS NULL
    ALTER TABLE dbo.MaestroComandas ADD ReferenciaPlataforma NVARCHAR(40) NULL;", c, tx))
                cmd.ExecuteNonQuery();

            bool listas;
            // Returns three 0/1 flags in one row. The third flag is 1 only when PlataformaOrdenes
            // has both FolioCanal and IdOrdenCanal. A missing table makes COL_LENGTH return NULL,
            // so its flag is 0.
            using (var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.MaestroComandas','ReferenciaPlataforma') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.MaestroComandas','IdOrdenPlataforma') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.PlataformaOrdenes','FolioCanal') IS NULL
              OR COL_LENGTH('dbo.PlataformaOrdenes','IdOrdenCanal') IS NULL THEN 0 ELSE 1 END;", c, tx))
            using (var r = cmd.ExecuteReader())
            {
                // A SELECT with no FROM clause returns exactly one row, so the result of Read is
                // not checked.
                r.Read();
                bool mapaColumna = r.GetInt32(0) == 1;
                bool mapaEnlace = r.GetInt32(1) == 1;
                bool origen = r.GetInt32(2) == 1;
                listas = mapaColumna && mapaEnlace && origen;
            }
            // If any flag is 0, the step ends quietly. The column added above stays in place with
            // NULLs.
            if (!listas) return;

            // The UPDATE runs as its own batch because SQL Server resolves column names when it
            // compiles a batch. Referencia is the trimmed FolioCanal, or IdOrdenCanal when
            // FolioCanal is blank, and the result is trimmed again. For example, FolioCanal '  '
            // and IdOrdenCanal ' A12 ' give 'A12'. Only rows whose ReferenciaPlataforma is still
            // NULL are written, so a rerun overwrites nothing. Values longer than 40 characters
            // are skipped to fit NVARCHAR(40).
            using (var cmd = new SqlCommand(@"
UPDATE mc
   SET ReferenciaPlataforma = x.Referencia
  FROM dbo.MaestroComandas mc
  JOIN (SELECT o.IdOrdenPlataforma,
               LTRIM(RTRIM(COALESCE(NULLIF(LTRIM(RTRIM(o.FolioCanal)), N''), o.IdOrdenCanal))) AS Referencia
          FROM dbo.PlataformaOrdenes o) x ON x.IdOrdenPlataforma = mc.IdOrdenPlataforma
 WHERE mc.ReferenciaPlataforma IS NULL
   AND x.Referencia IS NOT NULL AND LEN(x.Referencia) BETWEEN 1 AND 40;", c, tx))
                cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// The column and the index are added in separate batches. The second batch checks that
        /// EsRegalo exists before building the filtered index on IdVenta. That index holds only
        /// rows with EsRegalo = 1, so rows with NULL or 0 are left out of it.
        /// </summary>
        internal static void V500_RegaloEnDetalleVentas(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleVentas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.DetalleVentas','EsRegalo') IS NULL
    ALTER TABLE dbo.DetalleVentas ADD EsRegalo BIT NULL;");

            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.DetalleVentas', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.DetalleVentas','EsRegalo') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_DetalleVentas_EsRegalo'
                     AND object_id = OBJECT_ID(N'dbo.DetalleVentas'))
    CREATE NONCLUSTERED INDEX IX_DetalleVentas_EsRegalo
        ON dbo.DetalleVentas (IdVenta) WHERE EsRegalo = 1;");
        }
        /// <summary>
        /// The new id_repartidor column is nullable, so existing cash movements keep no value.
        /// </summary>
        internal static void V448_MovimientoCajaPorRepartidor(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.movimientos_caja', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_caja','id_repartidor') IS NULL
    ALTER TABLE dbo.movimientos_caja ADD id_repartidor INT NULL;");
        }
        /// <summary>
        /// The index and the foreign key sit inside EXEC strings, so the inner statement is
        /// compiled only after the guard has confirmed that the referenced columns exist.
        /// </summary>
        internal static void V449_MovimientoCajaRepartidorIndice(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.movimientos_caja', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_caja','id_repartidor') IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_caja','apertura_id')  IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_movimientos_caja_repartidor'
                     AND object_id = OBJECT_ID(N'dbo.movimientos_caja'))
    EXEC(N'CREATE NONCLUSTERED INDEX IX_movimientos_caja_repartidor
             ON dbo.movimientos_caja (apertura_id, id_repartidor)
             INCLUDE (tipo_movimiento, monto)
             WHERE id_repartidor IS NOT NULL;');");

            // WITH NOCHECK skips validating existing id_repartidor values against Usuarios, while
            // new rows are still checked. The OBJECT_ID type 'F' guard keeps a rerun from adding
            // the constraint twice.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.movimientos_caja', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Usuarios', N'U')       IS NOT NULL
   AND COL_LENGTH('dbo.movimientos_caja','id_repartidor') IS NOT NULL
   AND COL_LENGTH('dbo.Usuarios','IdUsuario')             IS NOT NULL
   AND OBJECT_ID(N'dbo.FK_movimientos_caja_repartidor', N'F') IS NULL
    EXEC(N'ALTER TABLE dbo.movimientos_caja WITH NOCHECK
             ADD CONSTRAINT FK_movimientos_caja_repartidor
             FOREIGN KEY (id_repartidor) REFERENCES dbo.Usuarios (IdUsuario);');");
        }
        /// <summary>
        /// Adds IdCierreCaja, makes IdCierre nullable, and makes sure both columns have an index.
        /// </summary>
        internal static void V505_RepartoPropinaDelCorte(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RepartosPropina', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RepartosPropina', 'IdCierreCaja') IS NULL
    ALTER TABLE dbo.RepartosPropina ADD IdCierreCaja INT NULL;");

            // Runs only while IdCierre is still NOT NULL, so it acts once. Its index is dropped
            // before the ALTER COLUMN because SQL Server will not alter a column that an index
            // depends on. The next batch creates that index again.
            Exec(c, tx, @"
IF EXISTS (SELECT 1 FROM sys.columns
           WHERE object_id = OBJECT_ID(N'dbo.RepartosPropina') AND name = N'IdCierre' AND is_nullable = 0)
BEGIN
    IF EXISTS (SELECT 1 FROM sys.indexes
               WHERE name = N'IX_RepartosPropina_IdCierre' AND object_id = OBJECT_ID(N'dbo.RepartosPropina'))
        DROP INDEX IX_RepartosPropina_IdCierre ON dbo.RepartosPropina;
    ALTER TABLE dbo.RepartosPropina ALTER COLUMN IdCierre INT NULL;
END");

            // Creates IX_RepartosPropina_IdCierre, whether it was dropped above or never existed.
            // The IdCierreCaja index is built only once that column is present.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.RepartosPropina', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_RepartosPropina_IdCierre' AND object_id = OBJECT_ID(N'dbo.RepartosPropina'))
    CREATE INDEX IX_RepartosPropina_IdCierre ON dbo.RepartosPropina(IdCierre);

IF OBJECT_ID(N'dbo.RepartosPropina', N'U') IS NOT NULL
   AND COL_LENGTH('dbo.RepartosPropina', 'IdCierreCaja') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'IX_RepartosPropina_IdCierreCaja' AND object_id = OBJECT_ID(N'dbo.RepartosPropina'))
    CREATE INDEX IX_RepartosPropina_IdCierreCaja ON dbo.RepartosPropina(IdCierreCaja);");
        }
        /// <summary>
        /// The permission key is seeded only when FuncionesPermiso exists and has no
        /// FUNC_RPT_POR_DOCUMENTO row. It is anchored with FUNC_RPT_VENTAS and "Reportes". The menu
        /// row is then attempted either way.
        /// </summary>
        internal static void V728_ReportePorDocumento(SqlConnection c, SqlTransaction tx)
        {
            if (TablaExisteMig(c, tx, "FuncionesPermiso")
                && !EscalarBool(c, tx, @"SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.FuncionesPermiso WHERE Clave = N'FUNC_RPT_POR_DOCUMENTO') THEN 1 ELSE 0 END;"))
            {
                SembrarPermisoAnclado(c, tx, "FUNC_RPT_POR_DOCUMENTO", "FUNC_RPT_VENTAS", "Reportes");
            }
            SembrarRenglonReportePorDocumento(c, tx);
        }

        static void SembrarRenglonReportePorDocumento(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

            // Matches the row by any of four identities: view name, either form name, a form name
            // ending in .FrmReportePorDocumento, or the module plus item text. A row already
            // stored under any of them is not inserted again.
            const string donde = @"(nombre_vista = N'ReportePorDocumento'
                   OR formulario_consulta IN (N'FrmReportePorDocumento', N'Consultas.Documento.FrmReportePorDocumento')
                   OR formulario_consulta LIKE N'%.FrmReportePorDocumento'
                   OR (modulo = N'Ventas' AND nombre_item = N'Reporte por documento (cualquier folio)'))";

            // Constant expressions such as {"Ventas"} interpolate as plain text. orden_module
            // takes the highest orden_modulo among active Ventas rows, or 10 when there is none.
            // orden_item is fixed at 110.
            Exec(c, tx, $@"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE {donde})
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'{"Ventas"}', N'{"Reporte por documento (cualquier folio)"}', N'{"ReportePorDocumento"}', N'Ventas', N'CONSULTA', 1,
           ISNULL((SELECT MAX(orden_modulo) FROM dbo.VistasPersonalizadas
                    WHERE modulo = N'{"Ventas"}' AND activo = 1), 10),
           {110}, N'{"Consultas.Documento.FrmReportePorDocumento"}', NULL;");

            // The filter is spliced inside an sp_executesql N'...' literal, so each single quote
            // is doubled. For example, N'Ventas' becomes N''Ventas''.
            var donde2 = donde.Replace("'", "''");
            // sp_executesql defers compiling, so the permiso column is referenced only after
            // COL_LENGTH confirms it exists. A row is filled only when the value is NULL or
            // whitespace, so later edits survive a rerun.
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET permiso = N''{"FUNC_RPT_POR_DOCUMENTO"}''
                          WHERE modulo = N''{"Ventas"}'' AND {donde2}
                            AND LTRIM(RTRIM(ISNULL(permiso, N''''))) = N''''';");
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET subgrupo = N''{"Notas de venta"}''
                          WHERE modulo = N''{"Ventas"}'' AND {donde2}
                            AND LTRIM(RTRIM(ISNULL(subgrupo, N''''))) = N''''';");
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET icono = N''{"dx:svgimages/icon builder/business_report.svg"}''
                          WHERE modulo = N''{"Ventas"}'' AND {donde2}
                            AND LTRIM(RTRIM(ISNULL(icono, N''''))) = N''''';");
        }

        internal static void V605_MenuReportesRestaurante(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

            bool ocupado;
            // Yields 1 when formulario_consulta does not exist. Otherwise it yields 1 when some
            // row other than the restaurant reports item already points at one of the three form
            // names. A null scalar is also read as 1, and any 1 ends the step without inserting.
            using (var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NULL
    SELECT 1;
ELSE
    EXEC('SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                                    WHERE LTRIM(RTRIM(formulario_consulta)) IN
                                          (N''ReportesRestauranteFrm'', N''Restaurante.ReportesRestauranteFrm'',
                                           N''IxriZo.Restaurante.ReportesRestauranteFrm'')
                                      AND NOT (modulo = N''Restaurante'' AND nombre_item = N''Reportes del restaurante''))
                      THEN 1 ELSE 0 END');", c, tx))
            {
                ocupado = Convert.ToInt32(cmd.ExecuteScalar() ?? 1) == 1;
            }
            if (ocupado) return;

            // Takes the lowest orden_modulo among existing Restaurante rows, or 60 when there is
            // none. orden_item is fixed at 310.
            Exec(c, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
               WHERE modulo = N'Restaurante' AND nombre_item = N'Reportes del restaurante')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Restaurante', N'Reportes del restaurante', N'ReportesRestaurante', N'MaestroComandas', N'CONSULTA', 1,
           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Restaurante'), 60),
           310, N'Restaurante.ReportesRestauranteFrm', NULL;");
            // Fills permiso and icono through EXEC only when the column exists and the value is
            // NULL or blank.
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC('UPDATE dbo.VistasPersonalizadas SET permiso = N''FUNC_REST_REPORTES''
           WHERE modulo = N''Restaurante'' AND nombre_item = N''Reportes del restaurante''
             AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''')');");
            Exec(c, tx, @"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC('UPDATE dbo.VistasPersonalizadas SET icono = N''dx:svgimages/icon builder/business_barchart.svg''
           WHERE modulo = N''Restaurante'' AND nombre_item = N''Reportes del restaurante''
             AND (icono IS NULL OR LTRIM(RTRIM(icono)) = N'''')');");
        }

        internal static void V495_MenuCortesWinCaja(SqlConnection c, SqlTransaction tx)
        {
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

            // Tuple fields are Item1 item text, Item2 view name, Item3 subgrupo, Item4 orden_item
            // and Item5 icon.
            var extras = new[]
            {
                ("Ventas por semana", "vw_totvtas_semanal", "Notas de venta", 512,
                    "dx:svgimages/icon builder/actions_calendar.svg"),
                ("Descuentos otorgados", "vw_totvtas_descuentos", "Notas de venta", 596,
                    "dx:svgimages/icon builder/business_money.svg")
            };

            // Two report rows go through the shared helpers. The loop below inserts the two extras
            // with tabla_origen DetalleVentas and an empty form name.
            SembrarRenglonVentas(c, tx, "CFDI pendientes de timbrar", "vw_cfdi_pendientes",
                "FrmReporteCfdiPendientes", "Facturas", 545,
                "dx:svgimages/icon builder/business_report.svg", "FUNC_CFDI_TIMBRAR");

            SembrarRenglon(c, tx, "Inventarios", "Qué se movió del almacén, por tipo",
                "vw_totales_tipo_movimiento", "movimientos_inventario",
                "FrmReporteTotalesTipoMovimiento", "Qué se mueve y qué no", 340,
                "dx:svgimages/icon builder/shopping_package.svg", "FUNC_RPT_INVENTARIO");

            foreach (var e in extras)
            {
                // An existing row with the same module and item text blocks the insert.
                // orden_modulo takes the lowest Ventas value, or 2 when there is none.
                Exec(c, tx, $@"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
               WHERE modulo = N'Ventas' AND nombre_item = N'{e.Item1}')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'Ventas', N'{e.Item1}', N'{e.Item2}', N'DetalleVentas', N'CONSULTA', 1,
           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'Ventas'), 2),
           {e.Item4}, N'', NULL;");

                Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC('UPDATE dbo.VistasPersonalizadas SET permiso = N''{"FUNC_RPT_VENTAS"}''
           WHERE modulo = N''Ventas'' AND nombre_item = N''{e.Item1}''
             AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''')');");
                // Unlike permiso and icono, subgrupo is filled only when it is NULL, so a row
                // holding an empty subgrupo is left as is.
                Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC('UPDATE dbo.VistasPersonalizadas SET subgrupo = N''{e.Item3}''
           WHERE modulo = N''Ventas'' AND nombre_item = N''{e.Item1}''
             AND subgrupo IS NULL');");
                Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC('UPDATE dbo.VistasPersonalizadas SET icono = N''{e.Item5}''
           WHERE modulo = N''Ventas'' AND nombre_item = N''{e.Item1}''
             AND (icono IS NULL OR LTRIM(RTRIM(icono)) = N'''')');");
            }
        }

        /// <summary>
        /// Fixes the module to Ventas and tabla_origen to Facturas, then passes the remaining
        /// arguments through unchanged.
        /// </summary>
        static void SembrarRenglonVentas(SqlConnection c, SqlTransaction tx, string item, string vista,
            string formulario, string subgrupo, int orden, string icono, string permiso)
            => SembrarRenglon(c, tx, "Ventas", item, vista, "Facturas", formulario, subgrupo, orden, icono, permiso);

        /// <summary>
        /// Inserts the menu row keyed by module and item text, with orden_modulo taken from the
        /// module's lowest value or 2. It then fills permiso, icono and subgrupo only where the
        /// column exists and the value is empty. For subgrupo that means NULL only.
        /// </summary>
        static void SembrarRenglon(SqlConnection c, SqlTransaction tx, string modulo, string item, string vista,
            string tablaOrigen, string formulario, string subgrupo, int orden, string icono, string permiso)
        {
            Exec(c, tx, $@"
IF NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
               WHERE modulo = N'{modulo}' AND nombre_item = N'{item}')
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    SELECT N'{modulo}', N'{item}', N'{vista}', N'{tablaOrigen}', N'CONSULTA', 1,
           ISNULL((SELECT MIN(orden_modulo) FROM dbo.VistasPersonalizadas WHERE modulo = N'{modulo}'), 2),
           {orden}, N'{formulario}', NULL;");
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC('UPDATE dbo.VistasPersonalizadas SET permiso = N''{permiso}''
           WHERE modulo = N''{modulo}'' AND nombre_item = N''{item}''
             AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''')');");
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC('UPDATE dbo.VistasPersonalizadas SET subgrupo = N''{subgrupo}''
           WHERE modulo = N''{modulo}'' AND nombre_item = N''{item}''
             AND subgrupo IS NULL');");
            Exec(c, tx, $@"
IF COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NOT NULL
    EXEC('UPDATE dbo.VistasPersonalizadas SET icono = N''{icono}''
           WHERE modulo = N''{modulo}'' AND nombre_item = N''{item}''
             AND (icono IS NULL OR LTRIM(RTRIM(icono)) = N'''')');");
        }

        /// <summary>
        /// Sets COMPRAS_REPRECIA_AL_GUARDAR to TRUE, updating the row when the key exists and
        /// inserting it otherwise. It also deletes COMPRAS_REPRECIA_SI_BAJA.
        /// </summary>
        internal static void V499_RepreciarAlComprarEncendido(SqlConnection c, SqlTransaction tx)
        {
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfiguracionSistema', N'U') IS NOT NULL
BEGIN
    IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WHERE Clave = N'COMPRAS_REPRECIA_AL_GUARDAR')
        UPDATE dbo.ConfiguracionSistema SET Valor = N'TRUE'
        WHERE Clave = N'COMPRAS_REPRECIA_AL_GUARDAR';
    ELSE
        INSERT INTO dbo.ConfiguracionSistema (Clave, Valor)
        VALUES (N'COMPRAS_REPRECIA_AL_GUARDAR', N'TRUE');

    DELETE FROM dbo.ConfiguracionSistema WHERE Clave = N'COMPRAS_REPRECIA_SI_BAJA';
END");
            // In the scope table, only rows that already hold the key are updated. No row is
            // inserted there, while COMPRAS_REPRECIA_SI_BAJA is removed.
            Exec(c, tx, @"
IF OBJECT_ID(N'dbo.ConfiguracionSistemaScope', N'U') IS NOT NULL
BEGIN
    UPDATE dbo.ConfiguracionSistemaScope SET Valor = N'TRUE'
    WHERE Clave = N'COMPRAS_REPRECIA_AL_GUARDAR';

    DELETE FROM dbo.ConfiguracionSistemaScope WHERE Clave = N'COMPRAS_REPRECIA_SI_BAJA';
END");
        }
    }
}
