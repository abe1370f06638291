/*
 * Reshapes the accordion menu stored in dbo.VistasPersonalizadas by running SQL on the caller's
 * connection and transaction. V400_IconosDeReportes first clears icons that still equal a
 * per-group default, then assigns an icon for each report form wherever the icon is empty.
 * ConsolidarMenuAcordeon works in a fixed order. It snapshots the factory keys into a temp table
 * and carries group permissions for the statistics rows. It then builds one CASE-based move plan
 * that later statements reuse as a CTE, renames inactive rows that block a destination key, hides
 * tie losers and moves the rest. Last, it renumbers, fills tool icons and inserts inactive
 * tombstones on the keys the moves freed. AcarrearPermisosDeGrupoMenu grants a destination
 * permission key to roles and users that already hold the origin key, and adds only what is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        /// <summary>
        /// Runs two passes over dbo.VistasPersonalizadas: a clearing pass keyed by group, then a
        /// filling pass keyed by form. The order matters. The filling pass only writes rows whose
        /// icon is NULL or empty, so without the clearing pass, rows still holding the group
        /// default would keep it.
        /// </summary>
        internal static void V400_IconosDeReportes(SqlConnection c, SqlTransaction tx)
        {
            // Returns without doing anything when the menu table is missing.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;
            // COL_LENGTH yields NULL when the column doesn't exist. The scalar is then 0 and the
            // method stops before any UPDATE names the icono column.
            if (!EscalarBool(c, tx, "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NULL THEN 0 ELSE 1 END;"))
                return;

            // 1) Liberar lo que se había sembrado por GRUPO. El icono se leía del grupo, así qué todos
            // los renglones de Ventas quedaban con el mismo monitor y no distinguían nada.
            foreach (var par in IconosMenu.DefaultPorGrupo)
            {
                // Each pair is a group name and its icon. Only rows whose icon still equals that
                // group's value are reset, so an icon chosen by hand that differs from the default
                // survives. The CI_AI collation on both sides matches regardless of case and
                // accents.
                const string sql = @"
UPDATE dbo.VistasPersonalizadas
   SET icono = NULL
 WHERE modulo COLLATE Latin1_General_CI_AI = @g COLLATE Latin1_General_CI_AI
   AND icono = @i;";
                // The command is enlisted in the caller's transaction; this method neither commits
                // nor rolls back, so a failing statement is left for the caller to handle.
                using (SqlCommand cmd = new SqlCommand(sql, c, tx))
                {
                    cmd.Parameters.AddWithValue("@g", par.Key);
                    cmd.Parameters.AddWithValue("@i", par.Value);
                    // The affected-row count is ignored; a group with no matching rows is not an
                    // error.
                    cmd.ExecuteNonQuery();
                }
            }

            // Maps each report form, by its short name, to an icon. A form missing from this table
            // keeps the NULL left by the clearing pass.
            var porVista = new (string vista, string icono)[]
            {
                // Ventas
                ("FrmConsultaNotasVenta",            "dx:svgimages/icon builder/business_report.svg"),
                ("FrmConsultaFacturas",              "dx:svgimages/icon builder/business_report.svg"),
                ("FrmConsultaPedidos",               "dx:svgimages/icon builder/business_report.svg"),
                ("FrmConsultaCotizaciones",          "dx:svgimages/icon builder/business_report.svg"),
                ("FrmReporteVentasDocumento",        "dx:svgimages/icon builder/business_report.svg"),
                ("FrmReporteVentasArticulo",         "dx:svgimages/icon builder/shopping_box.svg"),
                ("FrmReporteVentasDevoluciones",     "dx:svgimages/icon builder/actions_rollback.svg"),
                ("FrmReporteCancelaciones",          "dx:svgimages/icon builder/actions_rollback.svg"),
                ("FrmReporteTopVentas",              "dx:svgimages/icon builder/business_barchart.svg"),
                ("FrmReporteFormasPago",             "dx:svgimages/icon builder/business_creditcard.svg"),
                ("FrmReporteVentasFormaPagoDet",     "dx:svgimages/icon builder/business_creditcard.svg"),
                ("FrmReporteImpuestos",              "dx:svgimages/icon builder/business_calculator.svg"),
                ("FrmReporteFacturado",              "dx:svgimages/icon builder/business_calculator.svg"),
                ("ProductividadVendedoresFrm",       "dx:svgimages/icon builder/actions_user.svg"),
                ("ComisionesVendedoresFrm",          "dx:svgimages/icon builder/business_money.svg"),
                ("FrmComisionReporte",               "dx:svgimages/icon builder/business_money.svg"),
                ("FrmReportRecargas",                "dx:svgimages/icon builder/business_barchart.svg"),
                ("CobranzaClientesFrm",              "dx:svgimages/icon builder/business_money.svg"),
                ("CobranzaDetalladaFrm",             "dx:svgimages/icon builder/business_money.svg"),
                ("FrmReporteAgingCxC",               "dx:svgimages/icon builder/actions_clock.svg"),
                ("FrmReporteClientesInactivos",      "dx:svgimages/icon builder/actions_user.svg"),
                ("FrmReportePuntos",                 "dx:svgimages/icon builder/actions_user.svg"),
                // Compras y proveedores
                ("FrmReporteCompras",                "dx:svgimages/icon builder/shopping_delivery.svg"),
                ("FrmReporteComprasArticulo",        "dx:svgimages/icon builder/shopping_box.svg"),
                ("FrmReporteComprasProveedor",       "dx:svgimages/icon builder/shopping_delivery.svg"),
                ("FrmReporteAgingCxP",               "dx:svgimages/icon builder/actions_clock.svg"),
                // El dueño le pide «una descripción de pagos» igual que la de cobranza: el mismo
                // dólar. Eran dos firmas de billete (verde y azul) sin razón.
                ("PagosProveedoresFrm",              "dx:svgimages/icon builder/business_money.svg"),
                ("PagosDetalladaProveedoresFrm",     "dx:svgimages/icon builder/business_money.svg"),
                // Inventarios
                ("FrmReporteValorizacionInventario", "dx:svgimages/icon builder/business_money.svg"),
                ("FrmReporteRotacion",               "dx:svgimages/icon builder/business_barchart.svg"),
                ("FrmReporteSinRotacion",            "dx:svgimages/icon builder/shopping_package.svg"),
                ("FrmReporteSugeridoCompra",         "dx:svgimages/icon builder/shopping_delivery.svg"),
                ("FrmReporteCaducidades",            "dx:svgimages/icon builder/actions_clock.svg"),
                ("FrmInventarioAFecha",              "dx:svgimages/icon builder/actions_calendar.svg"),
                ("FrmInventarioAFechaArticulo",      "dx:svgimages/icon builder/actions_calendar.svg"),
                ("FrmTabExistencias",                "dx:svgimages/icon builder/shopping_package.svg"),
                ("FrmConteoFisico",                  "dx:svgimages/icon builder/shopping_package.svg"),
                // Cajas
                ("FrmReporteCortesCaja",             "dx:svgimages/icon builder/business_money.svg"),
                ("FrmReporteDiferenciasCaja",        "dx:svgimages/icon builder/security_warning.svg"),
                ("FrmReporteFlujoEfectivo",          "dx:svgimages/icon builder/business_barchart.svg"),
                ("FrmReporteGastos",                 "dx:svgimages/icon builder/business_money.svg"),
                // Precios
                ("FrmReporteCambiosPrecio",          "dx:svgimages/icon builder/actions_calendar.svg"),
                // Análisis y estadísticas
                ("EstadisticaMensualFrm",            "dx:svgimages/icon builder/actions_calendar.svg"),
                ("EstadisticaAnualFrm",              "dx:svgimages/icon builder/actions_calendar.svg"),
                ("EstadisticaPeriodoFrm",            "dx:svgimages/icon builder/actions_calendar.svg"),
                ("FrmReporteComparativoVentas",      "dx:svgimages/icon builder/business_barchart.svg"),
                ("EstadisticaUtilVentasFrm",         "dx:svgimages/icon builder/business_money.svg"),
                ("EstadisticaMargenFrm",             "dx:svgimages/icon builder/business_money.svg"),
                ("FrmReporteABC",                    "dx:svgimages/icon builder/business_piechart.svg"),
                ("FrmReporteRFM",                    "dx:svgimages/icon builder/actions_user.svg"),
                ("FrmBiRentabilidadClientes",        "dx:svgimages/icon builder/actions_user.svg"),
                ("FrmBiCanasta",                     "dx:svgimages/icon builder/business_piechart.svg"),
                ("FrmReporteHeatmap",                "dx:svgimages/icon builder/actions_clock.svg"),
                ("FrmReporteVentasHorario",          "dx:svgimages/icon builder/actions_clock.svg"),
                ("FrmBiVentasDiaHora",               "dx:svgimages/icon builder/actions_clock.svg"),
                ("FrmBiPronostico",                  "dx:svgimages/icon builder/business_barchart.svg"),
                ("FrmBiImpactoPromos",               "dx:svgimages/icon builder/business_piechart.svg"),
            };

            // Runs one UPDATE per entry. An entry whose form appears in no row simply updates
            // nothing.
            foreach (var (vista, icono) in porVista)
            {
                // A row is filled only while its icon is NULL or empty, which keeps chosen icons
                // and makes a second run a no-op. The form matches either exactly or as the last
                // dotted segment. With @f = 'FrmReporteTopVentas', both 'FrmReporteTopVentas' and
                // 'Ns.Reportes.FrmReporteTopVentas' match, but 'FrmReporteTopVentasX' does not.
                const string sql = @"
UPDATE v
   SET icono = @i
  FROM dbo.VistasPersonalizadas v
 WHERE ISNULL(v.icono, N'') = N''
   AND (v.formulario_consulta COLLATE Latin1_General_CI_AI = @f COLLATE Latin1_General_CI_AI
     OR v.formulario_consulta COLLATE Latin1_General_CI_AI LIKE N'%.' + @f COLLATE Latin1_General_CI_AI);";
                using (SqlCommand cmd = new SqlCommand(sql, c, tx))
                {
                    cmd.Parameters.AddWithValue("@i", icono);
                    cmd.Parameters.AddWithValue("@f", vista);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Migración v3.95.x: consolidación del menú del acordeón.
        ///
        /// <para>
        /// Mueve los renglones a sus grupos consolidados, inactiva los perdedores de empate en su
        /// destino, renumera grupos e ítems y deja una lápida inactiva en cada clave
        /// (modulo, nombre_item) que quedó libre. Corre en cada arranque y es idempotente.
        /// </para>
        /// </summary>
        internal static void ConsolidarMenuAcordeon(SqlConnection c, SqlTransaction tx)
        {
            // Without the menu table there is nothing to consolidate; the temp-table snapshot and
            // every later step depend on it.
            if (!TablaExisteMig(c, tx, "VistasPersonalizadas")) return;

            // Optional columns are probed once, up front. Each flag only decides which SQL
            // fragments are spliced in, so the same statements also run against schemas that lack
            // permiso, creada_por or icono.
            bool tienePermiso = EscalarBool(c, tx,
                "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NULL THEN 0 ELSE 1 END;");
            bool tieneCreada = EscalarBool(c, tx,
                "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','creada_por') IS NULL THEN 0 ELSE 1 END;");
            // When creada_por exists, these fragments restrict a statement to factory rows
            // (creada_por IS NULL). Without the column they are empty and every row counts as a
            // factory row. The V variant is for statements that alias the table as v.
            string filtroCreada = tieneCreada ? " AND creada_por IS NULL" : string.Empty;
            string filtroCreadaV = tieneCreada ? " AND v.creada_por IS NULL" : string.Empty;
            bool tieneIcono = EscalarBool(c, tx,
                "SELECT CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','icono') IS NULL THEN 0 ELSE 1 END;");

            // Snapshot de las claves ANTES de tocar nada: al final se deja una lápida en cada clave
            // que haya quedado libre.
            Exec(c, tx, $@"
IF OBJECT_ID('tempdb..#menuAntesV395') IS NOT NULL DROP TABLE #menuAntesV395;
SELECT id, modulo, nombre_item
INTO #menuAntesV395
FROM dbo.VistasPersonalizadas
WHERE 1 = 1{filtroCreada};");

            // 1) Acarrear permisos ANTES de mover: las pantallas de los grupos de estadística sin
            // permiso explícito reciben el de su grupo viejo, salvo que su formulario ya tenga uno mapeado.
            if (tienePermiso)
            {
                // The rows are drained into memory first because the UPDATEs below reuse the same
                // connection, which cannot run another command while a SqlDataReader is open
                // unless MARS is enabled.
                var pendientes = new List<(int id, string modulo, string formulario)>();
                // Picks rows in the two statistics groups whose permiso is NULL or empty. ISNULL
                // turns a NULL module or form into an empty string, so GetString never meets
                // DBNull.
                const string sqlPend = @"
SELECT id, ISNULL(modulo, N''), ISNULL(formulario_consulta, N'')
FROM dbo.VistasPersonalizadas
WHERE ISNULL(permiso, N'') = N''
  AND modulo COLLATE Latin1_General_CI_AI IN (N'Estadisticas', N'Analisis BI');";
                using (SqlCommand cmd = new SqlCommand(sqlPend, c, tx))
                using (SqlDataReader rd = cmd.ExecuteReader())
                    while (rd.Read()) pendientes.Add((rd.GetInt32(0), rd.GetString(1), rd.GetString(2)));

                foreach (var (id, modulo, vista) in pendientes)
                {
                    // Forms for which FormularioConPermisoMapeado returns true are skipped and
                    // keep their empty permiso.
                    if (AccordionShellForm.FormularioConPermisoMapeado(vista)) continue;
                    // The key is FUNC_VISTA_ plus GenerarClave of the module name with an empty
                    // item. That module is still the old group, because this loop runs before any
                    // row is moved.
                    string funcion = "FUNC_VISTA_" + VistasClaveHelper.GenerarClave(modulo, string.Empty);
                    // The WHERE repeats the empty-permiso test, so a permission that is already
                    // set is never overwritten, even on a later run.
                    const string sql = "UPDATE dbo.VistasPersonalizadas SET permiso = @p " +
                                       "WHERE id = @id AND ISNULL(permiso, N'') = N'';";
                    using (SqlCommand cmd = new SqlCommand(sql, c, tx))
                    {
                        cmd.Parameters.AddWithValue("@p", funcion);
                        cmd.Parameters.AddWithValue("@id", id);
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // 2) Plan de movimiento.
            // Las reubicaciones finas sólo tocan renglones de fábrica (sin creada_por): lo que el
            // usuario movió de grupo se queda donde lo puso.
            string filtroDesvincEx = tieneCreada ? "v.creada_por IS NULL AND " : string.Empty;
            // Query text reused as a CTE by several statements, so Destino is recomputed against
            // the table's current state each time. CASE takes the first matching branch. Inactive
            // rows never move; next come the per-form and per-view moves (factory rows only, when
            // creada_por exists); then the group merges, which apply to every row.
            // RIGHT/CHARINDEX/REVERSE keeps the text after the last dot: for
            // 'Ns.FrmReporteCompras' the first dot in the reversed string is at 18, so
            // RIGHT(...,17) gives 'FrmReporteCompras'. The appended dot returns a name without
            // dots whole.
            string planV395 = @"
SELECT v.id,
       v.nombre_item,
       ISNULL(v.activo, 1) AS activo,
       Destino = CASE
           -- Un renglón INACTIVO no se mueve. Es invisible (el acordeón filtra activo=1), así que
           -- moverlo no arregla nada, y sí rompe: las LÁPIDAS del paso 8 son inactivas y están ahí
           -- justo para ocupar la clave vieja — moverlas la liberaría otra vez y el sembrador
           -- volvería a crear el ítem en su grupo viejo en el siguiente arranque, sin converger.
           WHEN ISNULL(v.activo, 1) = 0 THEN NULL
           -- Reubicaciones FINAS (ganan sobre la fusión del grupo, van primero a propósito).
           -- Acomodan el menú de FÁBRICA: el renglón que el dueño mudó a otro grupo con la ficha de
           -- publicar lleva creada_por y se queda donde él lo puso (esto se repite en cada arranque).
           -- Compras: colgaban de ""Movimientos de Inventarios"" por dónde tocan el almacén, pero
           -- lo que contestan es a quién se le compró y en cuánto.
           WHEN " + filtroDesvincEx + @"RIGHT(ISNULL(v.formulario_consulta, N''), CHARINDEX(N'.', REVERSE(ISNULL(v.formulario_consulta, N'')) + N'.') - 1) COLLATE Latin1_General_CI_AI IN (N'FrmReporteCompras', N'FrmReporteComprasArticulo')
                THEN N'Compras y Proveedores'
           -- Existencia a una fecha es inventario, no un movimiento; y el dead stock se lee junto
           -- a Rotación, no en el cajón de estadística.
           WHEN " + filtroDesvincEx + @"RIGHT(ISNULL(v.formulario_consulta, N''), CHARINDEX(N'.', REVERSE(ISNULL(v.formulario_consulta, N'')) + N'.') - 1) COLLATE Latin1_General_CI_AI IN (N'FrmInventarioAFecha', N'FrmInventarioAFechaArticulo',
                                 N'FrmReporteSinRotacion')
                THEN N'Inventarios'
           -- Precios: vivían en Artículos porque se abren desde la ficha, pero son precios.
           WHEN " + filtroDesvincEx + @"v.nombre_vista COLLATE Latin1_General_CI_AI IN (N'ModuloPrecios', N'CambiosPrecio')
                THEN N'Precios'
           -- Comisiones: las tres pantallas del mismo tema, juntas (la tercera ya está en Ventas).
           WHEN " + filtroDesvincEx + @"v.nombre_vista COLLATE Latin1_General_CI_AI IN (N'ComisionReglas', N'ComisionReporte')
                THEN N'Ventas'
           -- Fusiones de GRUPO.
           -- 'Movimientos Inventario' (sin «de») es como lo trae el importador de Excel del menú, y en
           -- toda base NUEVA se quedaba como grupo suelto con cuatro renglones vivos (Entradas, Salidas,
           -- Traspasos y la lista): se funde con el MISMO criterio con que el sembrado fusionaba esas
           -- variantes antes de la consolidación (LIKE 'Movimiento% Inventario%').
           WHEN v.modulo COLLATE Latin1_General_CI_AI IN (N'Inventario',
                    N'Movimientos de Inventarios', N'Movimientos de Inventario')
             OR v.modulo COLLATE Latin1_General_CI_AI LIKE N'Movimiento% Inventario%'
                THEN N'Inventarios'
           WHEN v.modulo COLLATE Latin1_General_CI_AI = N'Cortes'             THEN N'Cajas'
           WHEN v.modulo COLLATE Latin1_General_CI_AI = N'Servicios de Venta' THEN N'Ventas'
           WHEN v.modulo COLLATE Latin1_General_CI_AI = N'Cuentas por Cobrar' THEN N'Clientes'
           -- CATÁLOGOS. Familias, subfamilias y categorías no son artículos: son el catálogo con
           -- el que se agrupan, y se capturan una vez al montar el negocio. Metidos en Artículos
           -- quedan revueltos con la operación y con los reportes del mismo cajón. El sistema ya
           -- tiene ese vocabulario —el menú Catálogos del Ribbon
           -- (InicializarRibbonCatalogosDesdeAccordion) los enumera junto a Almacenes, Unidades,
           -- Formas de Pago…—, así que el grupo se llama igual en vez de estrenar un nombre nuevo.
           WHEN v.modulo COLLATE Latin1_General_CI_AI = N'Agrupadores'        THEN N'Catálogos'
           -- Personal es gente, que es lo que administra Administración.
           WHEN v.modulo COLLATE Latin1_General_CI_AI = N'Personal'           THEN N'Administración'
           WHEN v.modulo COLLATE Latin1_General_CI_AI IN (N'Proveedores', N'Cuentas por Pagar')
                THEN N'Compras y Proveedores'
           WHEN v.modulo COLLATE Latin1_General_CI_AI IN (N'Estadisticas', N'Analisis BI')
                THEN N'Análisis y Estadísticas'
           ELSE NULL   -- no se mueve
       END,
       ModuloActual = v.modulo
FROM dbo.VistasPersonalizadas v";

            // 3) Las lápidas inactivas que ocupan la clave destino de un renglón que se mueve se
            // renombran con (reemplazado ID) para liberar esa clave.
            Exec(c, tx, @"
WITH planV395 AS (" + planV395 + @")
UPDATE t
   SET nombre_item = LEFT(t.nombre_item, 160) + N' (reemplazado ' + CAST(t.id AS nvarchar(20)) + N')'
  FROM dbo.VistasPersonalizadas t
 WHERE ISNULL(t.activo, 1) = 0
   AND t.nombre_item NOT LIKE N'% (reemplazado%'
   AND EXISTS (
        SELECT 1 FROM planV395 p
         WHERE p.Destino IS NOT NULL
           AND p.id <> t.id
           AND p.activo = 1
           AND p.Destino     COLLATE Latin1_General_CI_AI = t.modulo      COLLATE Latin1_General_CI_AI
           AND p.nombre_item COLLATE Latin1_General_CI_AI = t.nombre_item COLLATE Latin1_General_CI_AI);");

            // 4) Invisibilizar perdedores de empate en su DESTINO. Gana el que YA está en el destino
            // (el que el dueño mudó con el desvío); ese no se mueve. Sin esto, el UPDATE de movimiento
            // chocaba contra el UNIQUE(modulo, nombre_item) y el plan se quedaba a medias.
            //
            // ORDEN: gana quien ya vive en su destino (EsMover=0) — el que el operador mudó con «Cambiar
            // grupo» así se queda donde él lo puso.
            string ctesPerdedores = @"
WITH planV395 AS (" + planV395 + @"),
efectivo AS (
    SELECT p.id, p.nombre_item, p.activo,
           DestinoEfectivo = ISNULL(p.Destino, p.ModuloActual),
           EsMover = CASE WHEN p.Destino IS NULL THEN 0 ELSE 1 END
    FROM planV395 p
),
perdedores AS (
    SELECT id FROM (
        SELECT id, EsMover,
               ROW_NUMBER() OVER (
                   PARTITION BY LTRIM(RTRIM(DestinoEfectivo)) COLLATE Latin1_General_CI_AI,
                                LTRIM(RTRIM(nombre_item))     COLLATE Latin1_General_CI_AI
                   ORDER BY EsMover, activo DESC, id) AS rn
        FROM efectivo) q
    WHERE q.rn > 1 AND q.EsMover = 1
)";

            // Ranks every row by its effective group (Destino, or its current module if it stays)
            // and its trimmed item name, ignoring case and accents. The order is EsMover first, so
            // a row already living there wins; then active before inactive; then the lowest id.
            // Only moving rows that rank after first lose. Example: id 40 moves from Cortes to
            // Cajas while id 12 already has that name in Cajas. Id 12 has EsMover 0 and rank 1; id
            // 40 ranks 2 and is deactivated here if it is a factory row.
            Exec(c, tx, ctesPerdedores + @"
UPDATE v SET activo = 0
  FROM dbo.VistasPersonalizadas v
  JOIN perdedores p ON p.id = v.id
 WHERE ISNULL(v.activo, 1) = 1" + filtroCreadaV + ";");

            // Moves each row whose Destino differs from its module. The plan is rebuilt after the
            // previous statement, so rows it just deactivated get a NULL Destino and stay put. The
            // NOT EXISTS holds back losers that were left active, such as rows with creada_por
            // set. Skipping them keeps this UPDATE clear of the unique (modulo, nombre_item) key
            // that would otherwise make it fail.
            Exec(c, tx, ctesPerdedores + @"
UPDATE v SET modulo = pl.Destino
  FROM dbo.VistasPersonalizadas v
  JOIN planV395 pl ON pl.id = v.id
 WHERE pl.Destino IS NOT NULL
   AND pl.Destino COLLATE Latin1_General_CI_AI <> v.modulo COLLATE Latin1_General_CI_AI
   AND NOT EXISTS (SELECT 1 FROM perdedores x WHERE x.id = v.id);");

            // A second dedup pass, this time on what a row opens rather than on its label. Among
            // active factory rows in the consolidated groups, rows that share trimmed module, form
            // and view name keep only the lowest id active. Rows with no form, or whose form
            // starts with ACCION:, are left out. The unaccented names in the IN list still match
            // 'Catálogos' or 'Administración' because of the CI_AI collation. The renumbering that
            // follows gives each group with at least one active row 10, 20, 30… in collated order,
            // so a group holding only tombstones gets no number.
            Exec(c, tx, @"
WITH dupDestino AS (
    SELECT id,
           ROW_NUMBER() OVER (
               PARTITION BY LTRIM(RTRIM(modulo))              COLLATE Latin1_General_CI_AI,
                            LTRIM(RTRIM(formulario_consulta)) COLLATE Latin1_General_CI_AI,
                            LTRIM(RTRIM(ISNULL(nombre_vista, N''))) COLLATE Latin1_General_CI_AI
               ORDER BY id) AS rn
    FROM dbo.VistasPersonalizadas
    WHERE ISNULL(activo, 1) = 1" + filtroCreada + @"
      AND LTRIM(RTRIM(ISNULL(formulario_consulta, N''))) <> N''
      AND ISNULL(formulario_consulta, N'') NOT LIKE N'ACCION:%'
      AND modulo COLLATE Latin1_General_CI_AI IN (
          N'Ventas', N'Clientes', N'Compras y Proveedores', N'Inventarios',
          N'Precios', N'Cajas', N'Analisis y Estadisticas', N'Catalogos', N'Administracion')
)
UPDATE v SET activo = 0
FROM dbo.VistasPersonalizadas v
JOIN dupDestino ON dupDestino.id = v.id
WHERE dupDestino.rn > 1;");

            // 5) Renumerar orden_modulo: 10 por grupo, en orden ordinal del nombre de grupo.
            Exec(c, tx, @"
WITH grupos AS (
    SELECT q.modulo,
           rn = ROW_NUMBER() OVER (ORDER BY q.modulo COLLATE Latin1_General_CI_AI)
    -- Solo los grupos con al menos un renglón VIVO. Las LÁPIDAS dejan filas inactivas en los
    -- grupos viejos (Cortes, Estadísticas…) y contarlas metía grupos fantasma en la numeración:
    -- el orden dejaba de ser idempotente —los números cambiaban en cada pasada— aunque el menú
    -- se viera igual.
    FROM (SELECT LTRIM(RTRIM(modulo)) AS modulo
            FROM dbo.VistasPersonalizadas
           WHERE ISNULL(modulo, N'') <> N''
           GROUP BY LTRIM(RTRIM(modulo))
          HAVING MAX(CASE WHEN ISNULL(activo, 1) = 1 THEN 1 ELSE 0 END) = 1) q
)
UPDATE v SET orden_modulo = g.rn * 10
  FROM dbo.VistasPersonalizadas v
  JOIN grupos g
    ON g.modulo COLLATE Latin1_General_CI_AI = LTRIM(RTRIM(v.modulo)) COLLATE Latin1_General_CI_AI;");

            // 6) Iconos de las herramientas de alertas y asistencia, sólo donde no hay icono.
            if (tieneIcono)
            {
                // Follows the same fill-only-empty rule as the report icons: a form matches
                // exactly or as the last dotted segment, and rows that already have an icon keep
                // it. The block is skipped when the icono column is absent.
                var iconosHerramientas = new (string vista, string icono)[]
                {
                    ("FrmAlertasStock",      "dx:svgimages/icon builder/security_warning.svg"),
                    ("FrmBiAlertas",         "dx:svgimages/icon builder/security_warning.svg"),
                    ("FrmAsistente",         "dx:svgimages/icon builder/business_idea.svg"),
                    ("FrmMigracionAsistida", "dx:svgimages/icon builder/business_idea.svg"),
                    ("FrmSugerirClavesSat",  "dx:svgimages/icon builder/business_idea.svg"),
                    ("FrmDepuracionSistema", "dx:svgimages/icon builder/actions_trash.svg"),
                };

                foreach (var (vista, icono) in iconosHerramientas)
                {
                    const string sql = @"
UPDATE v
   SET icono = @i
  FROM dbo.VistasPersonalizadas v
 WHERE ISNULL(v.icono, N'') = N''
   AND (v.formulario_consulta COLLATE Latin1_General_CI_AI = @f COLLATE Latin1_General_CI_AI
     OR v.formulario_consulta COLLATE Latin1_General_CI_AI LIKE N'%.' + @f COLLATE Latin1_General_CI_AI);";
                    using (SqlCommand cmd = new SqlCommand(sql, c, tx))
                    {
                        cmd.Parameters.AddWithValue("@i", icono);
                        cmd.Parameters.AddWithValue("@f", vista);
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // 7) Re-orden de ítems dentro de cada grupo.
            RenumerarItemsAcordeon(c, tx, filtroCreada);

            // 8) Lápidas: por cada clave (modulo, nombre_item) del snapshot que quedó libre se inserta
            // un renglón inactivo que la ocupa, para que el sembrador no vuelva a crear el ítem en su
            // grupo viejo.
            string colsIns = @"modulo, nombre_item, nombre_vista, tipo_consulta, formulario_consulta, formulario_edicion, activo, orden_modulo, orden_item" + (tienePermiso ? ", permiso" : string.Empty);
            // Builds the tombstone values. The old key comes from the snapshot; the current view
            // name, forms and permiso come from the row with that id. The row gets activo 0, 999
            // for both orders, and CONSULTA when tipo_consulta is NULL. permiso is appended to the
            // column list and to the value list together, so the two stay the same length.
            string valsSel = @"a.modulo, a.nombre_item, v.nombre_vista, ISNULL(v.tipo_consulta, N'CONSULTA'), v.formulario_consulta, v.formulario_edicion, 0, 999, 999" + (tienePermiso ? ", v.permiso" : string.Empty);

            // For each snapshot key, MIN(id) picks one row. A tombstone is inserted only when that
            // row now has a different module or name and no row holds the old key any more.
            // Example: id 40 was (Cortes, 'Corte X') and is now (Cajas, 'Corte X'); with nothing
            // left at the old key, an inactive row takes it. On the next run the snapshot already
            // holds id 40's new key, so no tombstone repeats. The temp table is dropped here.
            Exec(c, tx, $@"
IF OBJECT_ID('tempdb..#menuAntesV395') IS NOT NULL
BEGIN
    INSERT INTO dbo.VistasPersonalizadas ({colsIns})
    SELECT {valsSel}
    FROM (
        -- Una lápida por clave liberada. El MIN(id) desempata en las bases donde el índice único
        -- (modulo, nombre_item) no existe y sí puede haber dos filas con la misma clave.
        SELECT modulo, nombre_item, MIN(id) AS id
        FROM #menuAntesV395
        GROUP BY modulo, nombre_item
    ) a
    JOIN dbo.VistasPersonalizadas v ON v.id = a.id
    WHERE (v.modulo <> a.modulo OR v.nombre_item <> a.nombre_item)
      AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas w
                       WHERE w.modulo = a.modulo AND w.nombre_item = a.nombre_item);

    DROP TABLE #menuAntesV395;
END;");
        }

        /// <summary>
        /// Acarrea los permisos de función del grupo viejo al grupo nuevo: los roles y los usuarios
        /// que tenían el origen reciben también el destino. Sólo concede; si el origen no tiene
        /// nada, no se copia nada. Idempotente.
        /// </summary>
        private static void AcarrearPermisosDeGrupoMenu(SqlConnection c, SqlTransaction tx, params (string origen, string destino)[] acarreos)
        {
            // Each target table is optional; when one is missing, only the part that writes to it
            // is skipped.
            bool tieneFP = TablaExisteMig(c, tx, "FuncionesPermiso");
            bool tieneRP = TablaExisteMig(c, tx, "RolPermisos");
            bool tieneAU = TablaExisteMig(c, tx, "Autorizaciones");

            // 1) Registrar la función destino como asignable si todavía no existe.
            if (tieneFP)
            {
                // Each destination key is registered once, compared case-insensitively, even when
                // several origins map to it.
                foreach (string destino in acarreos.Select(a => a.destino).Distinct(System.StringComparer.OrdinalIgnoreCase))
                {
                    // IF NOT EXISTS makes the insert a no-op when the key is already present, so
                    // the existing description and Activo flag are left as they are.
                    const string sqlF = @"
IF NOT EXISTS (SELECT 1 FROM dbo.FuncionesPermiso WHERE Clave = @c)
    INSERT INTO dbo.FuncionesPermiso (Clave, Modulo, Descripcion, Activo) VALUES (@c, @m, @d, 1);";
                    using (SqlCommand cmdF = new SqlCommand(sqlF, c, tx))
                    {
                        cmdF.Parameters.AddWithValue("@c", destino);
                        cmdF.Parameters.AddWithValue("@m", "Vistas");
                        // The description strips the FUNC_VISTA_ prefix by length and turns
                        // underscores into spaces. 'FUNC_VISTA_COMPRAS_Y_PROVEEDORES' becomes 'Ver
                        // el grupo de vistas: COMPRAS Y PROVEEDORES'. Each destino must be at
                        // least as long as the prefix, or Substring throws
                        // ArgumentOutOfRangeException.
                        cmdF.Parameters.AddWithValue("@d", "Ver el grupo de vistas: " + destino.Substring("FUNC_VISTA_".Length).Replace('_', ' '));
                        cmdF.ExecuteNonQuery();
                    }
                }
            }

            // Pairs are processed in the order given. A destination reached from several origins
            // is granted once per holder, because the NOT EXISTS checks see grants made by earlier
            // pairs in the same transaction.
            foreach (var (origen, destino) in acarreos)
            {
                // 2) Roles que tienen el grupo viejo → también el nuevo. Set-based: un
                // solo INSERT...SELECT por pantalla (no por rol).
                if (tieneRP)
                {
                    // One INSERT...SELECT per pair covers every role at once. DISTINCT collapses a
                    // role that holds the origin on several rows. NOT EXISTS skips roles that
                    // already have the destination, so re-running adds nothing. Nothing is
                    // removed: the origin grant stays.
                    const string sqlR = @"
INSERT INTO dbo.RolPermisos (IdRol, Permiso)
SELECT DISTINCT rp.IdRol, @destino
FROM dbo.RolPermisos rp
WHERE rp.Permiso = @origen
  AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos x
                  WHERE x.IdRol = rp.IdRol AND x.Permiso = @destino);";
                    using (SqlCommand cmdR = new SqlCommand(sqlR, c, tx))
                    {
                        cmdR.Parameters.AddWithValue("@origen", origen);
                        cmdR.Parameters.AddWithValue("@destino", destino);
                        cmdR.ExecuteNonQuery();
                    }
                }
                // 3) Usuarios sueltos con el grupo viejo (nivel directo) → también el nuevo.
                if (tieneAU)
                {
                    // Copies only active grants that carry a user id, and the new row is active.
                    // The NOT EXISTS ignores Activo, so a user who already has the destination,
                    // even as an inactive row, gets no new row.
                    const string sqlU = @"
INSERT INTO dbo.Autorizaciones (IdUsuario, Permiso, Activo)
SELECT DISTINCT a.IdUsuario, @destino, 1
FROM dbo.Autorizaciones a
WHERE a.Permiso = @origen AND a.Activo = 1 AND a.IdUsuario IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM dbo.Autorizaciones x
                  WHERE x.IdUsuario = a.IdUsuario AND x.Permiso = @destino);";
                    using (SqlCommand cmdU = new SqlCommand(sqlU, c, tx))
                    {
                        cmdU.Parameters.AddWithValue("@destino", destino);
                        cmdU.Parameters.AddWithValue("@origen", origen);
                        cmdU.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
