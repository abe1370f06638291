/*
 * Shows, per article, the sale price against the last, average and PEPS costs, with profit and
 * margin columns, in a grid beside a chart. The constructor builds the controls and the warehouse
 * picker. On Load, the store checklist is attached and the family, subfamily, category and article
 * lookups are filled. Consultar runs CargarDatos, which probes the schema for column names,
 * assembles one SQL query from optional fragments, rewrites price and profit to the amount the
 * register charges through AplicarLoCobrado, then binds the grid and chart. The result table is
 * kept in _dtActual, which the chart-type switch, the PDF export and the e-mail send reuse without
 * querying again.
 */
using DevExpress.XtraBars;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Consultas.Estadisticas
{
    /// <summary>
    /// Estadística de utilidad: Precio de Venta vs Último Costo por artículo.
    ///
    /// Incluye:
    ///   • Selector de almacén
    ///   • Grid con columnas Précio, Costo, Utilidad ($) y Margen (%) + gráfica
    /// </summary>
    public class EstadisticaMargenFrm : XtraForm
    {
        // ── Datos ──────────────────────────────────────────────────────────
        private DataTable _dtActual;
        private LookUpEdit _lkpAlmacen;
        /// <summary>
        /// Store checklist, assigned only when Load runs. Until then it is null, and CargarDatos
        /// passes it to FiltroTiendas.Aplicar on every query.
        /// </summary>
        private CheckedComboBoxEdit _lkpTiendas;

        // ── Controles ──────────────────────────────────────────────────────
        private System.ComponentModel.IContainer components;
        private PanelControl panelControl1;
        private LabelControl lblTienda;
        private LookUpEdit lkpTienda;
        private LabelControl lblFamilia;
        private LookUpEdit lkpFamilia;
        private LabelControl lblSubfamilia;
        private LookUpEdit lkpSubfamilia;
        private LabelControl lblCategoria;
        private LookUpEdit lkpCategoria;
        private LabelControl lblArticulo;
        private LookUpEdit lkpArticulo;
        private LabelControl lblTipoGrafica;
        private ComboBoxEdit cmbTipoGrafica;
        private SimpleButton btnConsultar;
        private SimpleButton btnExportar;
        private SimpleButton btnExportarPdf;
        private SimpleButton btnEnviarCorreo;
        private SimpleButton btnCerrar;
        private SplitContainerControl splitContainerControl1;
        private GroupControl groupControl1;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private GroupControl groupControl2;
        private ChartControl chartControl1;
        private BarManager barManager1;
        private Bar bar1;
        private BarStaticItem labelInfo;
        private BarDockControl barDockControlTop;
        private BarDockControl barDockControlBottom;
        private BarDockControl barDockControlLeft;
        private BarDockControl barDockControlRight;

        // ═══════════════════════════════════════════════════════════════════
        #region Constructor e Inicialización

        public EstadisticaMargenFrm()
        {
            // Must run before anything below, since the later steps reference gridControl1,
            // cmbTipoGrafica and the lookups it creates.
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);

            // Runs after InitializeComponent because it positions the new warehouse strip relative
            // to gridControl1.
            InicializarSelectorAlmacen();
            // Runs before cmbTipoGrafica's EditValueChanged is subscribed at the end of the
            // constructor, so picking the default item here does not trigger a chart redraw.
            InicializarTipoGrafica();

            // Filling the filters waits for Load, so their database queries run only when the form
            // is actually shown.
            Load += (_, __) =>
            {
                _lkpTiendas = FiltroTiendas.Adjuntar(this);
                InicializarFiltros();
            };
            // Each of the three classification lookups reloads the article list when it changes,
            // so the article picker only offers articles within the chosen family, subfamily and
            // category.
            lkpFamilia.EditValueChanged    += lkpFamilia_EditValueChanged;
            lkpSubfamilia.EditValueChanged += lkpSubfamilia_EditValueChanged;
            lkpCategoria.EditValueChanged  += lkpCategoria_EditValueChanged;
            // Switching the chart type redraws from the stored table instead of running the query
            // again.
            cmbTipoGrafica.EditValueChanged += cmbTipoGrafica_EditValueChanged;
        }

        /// <summary>
        /// Adds a 40-pixel strip docked to the top, holding the warehouse label and lookup, and
        /// fills the lookup from dbo.Almacenes.
        /// </summary>
        private void InicializarSelectorAlmacen()
        {
            var pnl = new System.Windows.Forms.Panel
            {
                Dock      = System.Windows.Forms.DockStyle.Top,
                Height    = 40,
                BackColor = IxriZo.Ventas.TemaTouch.Fondo
            };

            pnl.Controls.Add(new LabelControl
            {
                Text = "Almacén:", Left = 10, Top = 12, AutoSize = true
            });

            _lkpAlmacen = new LookUpEdit { Left = 70, Top = 5, Width = 260 };
            // This text is displayed while EditValue is null, which CargarDatos treats as no
            // warehouse filter.
            _lkpAlmacen.Properties.NullText = "(Todos / Consolidado)";
            _lkpAlmacen.Properties.ShowHeader = false;

            // If the query throws, the lookup is left without a data source and the form still
            // opens, so only the empty, consolidated choice remains.
            try
            {
                using var conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                var dt = new DataTable();
                // Only active warehouses are listed, and a NULL Activo counts as active. Nombre is
                // turned into an empty string so the display member is never NULL.
                new SqlDataAdapter(
                    "SELECT IdAlmacen, ISNULL(Nombre,'') AS Nombre FROM dbo.Almacenes WHERE ISNULL(Activo,1)=1 ORDER BY Nombre",
                    conn).Fill(dt);

                _lkpAlmacen.Properties.DataSource    = dt;
                _lkpAlmacen.Properties.DisplayMember = "Nombre";
                _lkpAlmacen.Properties.ValueMember   = "IdAlmacen";
                _lkpAlmacen.Properties.Columns.Clear();
                _lkpAlmacen.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Almacén", 220));
            }
            catch { }

            pnl.Controls.Add(_lkpAlmacen);
            Controls.Add(pnl);
            ConsultaVistasLayoutHelper.AcomodarBarraEncimaDeLaTabla(this, pnl, gridControl1);
        }

        private void InicializarTipoGrafica()
        {
            cmbTipoGrafica.Properties.Items.AddRange(new[] { "Barras", "Líneas", "Áreas", "Pastel" });
            cmbTipoGrafica.SelectedIndex = 0; // default Barras
        }

        private void btnConsultar_Click(object sender, EventArgs e) => CargarDatos();

        /// <summary>
        /// Everything runs on one connection: the schema map, the column probes, both price-list
        /// lookups and the final query. Any exception lands in the catch below, where a message is
        /// shown and the grid keeps its previous data.
        /// </summary>
        private void CargarDatos()
        {
            try
            {
                using var conn   = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                var       schema = EstadisticasSchemaHelper.Build(conn);
                // The schema map goes through the store checklist before any SQL fragment below
                // reads its table and column names.
                FiltroTiendas.Aplicar(schema, _lkpTiendas);

                // ── Detectar nombres de columna ──────────────────────────
                string colPrecioArt = EstadisticasSchemaHelper.ColumnExists(conn, schema.ArticulosTable, "precio_venta")
                    ? "precio_venta" : EstadisticasSchemaHelper.ColumnExists(conn, schema.ArticulosTable, "PrecioVenta")
                        ? "PrecioVenta" : "PrecioVenta";

                // Each probe checks the lowercase name first, then the capitalised one. If neither
                // exists, the capitalised name is used anyway. The price column just above follows
                // the same pattern with precio_venta and PrecioVenta.
                string colCostoArt = EstadisticasSchemaHelper.ColumnExists(conn, schema.ArticulosTable, "costo")
                    ? "costo" : EstadisticasSchemaHelper.ColumnExists(conn, schema.ArticulosTable, "Costo")
                        ? "Costo" : "Costo";

                // An empty string here means the articles table has no active flag, and then no
                // active filter is added to the query.
                string colActivo = EstadisticasSchemaHelper.ColumnExists(conn, schema.ArticulosTable, "activo")
                    ? "activo" : EstadisticasSchemaHelper.ColumnExists(conn, schema.ArticulosTable, "Activo")
                        ? "Activo" : "";

                // A NULL value in the active column counts as active.
                string filtroActivo = string.IsNullOrEmpty(colActivo)
                    ? "" : $"AND ISNULL(a.[{colActivo}], 1) = 1";

                // ── Existencias opcionales ───────────────────────────────
                bool existsCostoUltimo = EstadisticasSchemaHelper.ColumnExists(conn, "Existencias", "CostoUltimo");
                bool existsCostoProm   = EstadisticasSchemaHelper.ColumnExists(conn, "Existencias", "CostoPromedio");
                bool existsIdArticulo  = EstadisticasSchemaHelper.ColumnExists(conn, "Existencias", "IdArticulo");
                // The per-warehouse costs from Existencias are used only when all three columns
                // exist. Otherwise both costs fall back to the article's own cost column.
                bool useExist          = existsCostoUltimo && existsCostoProm && existsIdArticulo;

                // Both a null and a DBNull EditValue mean consolidated across all warehouses.
                int? idAlmacen = (_lkpAlmacen?.EditValue != null && _lkpAlmacen.EditValue != DBNull.Value)
                    ? Convert.ToInt32(_lkpAlmacen.EditValue) : (int?)null;

                // The fragment from FiltroAlmacenCandado is appended directly after a condition.
                // With a warehouse chosen, it follows the IdAlmacen test. Without one, "WHERE 1=1"
                // gives it something to follow. When the fragment is empty and no warehouse is
                // chosen, the subquery has no WHERE at all and covers every warehouse.
                string candadoAlmacen = ReporteFiltros.FiltroAlmacenCandado("e.IdAlmacen");
                string whereExist = idAlmacen.HasValue
                    ? "WHERE e.IdAlmacen = @IdAlmacen" + candadoAlmacen
                    : candadoAlmacen.Length > 0 ? "WHERE 1=1" + candadoAlmacen : "";

                // Costo unitario = promedio ponderado POR EXISTENCIA sobre las
                // existencias positivas. `MAX()` es sólo un respaldo cuando
                // ninguna existencia positiva trae el costo.
                string joinExist = useExist
                    ? $"""
                LEFT JOIN (
                    SELECT e.IdArticulo,
                           CASE WHEN SUM(CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END) > 0
                                THEN SUM(e.CostoUltimo   * CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END)
                                     / SUM(CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END)
                                ELSE MAX(e.CostoUltimo) END   AS CostoUltimo,
                           CASE WHEN SUM(CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END) > 0
                                THEN SUM(e.CostoPromedio * CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END)
                                     / SUM(CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END)
                                ELSE MAX(e.CostoPromedio) END AS CostoPromedio
                    FROM dbo.Existencias e
                    {whereExist}
                    GROUP BY e.IdArticulo
                ) ec ON ec.IdArticulo = a.[{schema.ArticulosIdCol}]
                """ : "";

            // The cost comes from the subquery, then from the article's cost column, then defaults
            // to 0. Example: existences of 10 at cost 5, 30 at cost 7 and -2 at cost 9 have a
            // positive weight of 40, giving (50 + 210) / 40 = 6.5, with the negative row ignored.
            // If every existence were zero or negative, MAX would give 9.
            string colCostoUlt = useExist ? $"ISNULL(ec.CostoUltimo,   ISNULL(a.[{colCostoArt}],0))" : $"ISNULL(a.[{colCostoArt}], 0)";
            // Same weighting and fallbacks as the line above, applied to CostoPromedio.
            string colCostoPromedio = useExist ? $"ISNULL(ec.CostoPromedio, ISNULL(a.[{colCostoArt}],0))" : $"ISNULL(a.[{colCostoArt}], 0)";

            // ── COSTO PEPS ─────────────────────────────────────────────────
            string joinCostoPeps = CostoPepsSql.Join(
                conn,
                $"a.[{schema.ArticulosIdCol}]",
                idAlmacen.HasValue ? "AND cc.IdAlmacen = @IdAlmacen" : "",
                "pe");
            // Receives the average-cost expression and the same "pe" alias as the join built just
            // above, so the alias in both calls must stay in step. The join gets the cc.IdAlmacen
            // condition only when a warehouse is chosen, which is why @IdAlmacen is added to the
            // command under that same condition.
            string costoPepsExpr = CostoPepsSql.Expr(
                conn, colCostoPromedio, "pe");

            // ── Precio de Lista ──────────────────────────────────────────
            // Se resuelve siempre (con el almacén como pista).
            string precioListaExpr;
            // Stays empty when no list is resolved. In that case no OUTER APPLY is emitted, and
            // @IdLista is never referenced.
            string joinPrecioLista = "";

            string colArticuloIdEnPrecio  = "ArticuloId";
            string colListaEnPrecio       = "ListaPrecioId";
            // The presence of the Precio column in Precios is taken as the test for whether price
            // lists can be used at all.
            bool   existsPreciosTable     = EstadisticasSchemaHelper.ColumnExists(conn, "Precios", "Precio");
            int?   idListaResuelta        = null;
            if (existsPreciosTable)
            {
                // Like the article probes, each name falls back to its first form when neither
                // spelling is found.
                colArticuloIdEnPrecio = EstadisticasSchemaHelper.ColumnExists(conn, "Precios", "ArticuloId")
                    ? "ArticuloId"    : EstadisticasSchemaHelper.ColumnExists(conn, "Precios", "IdArticulo")
                        ? "IdArticulo" : "ArticuloId";
                colListaEnPrecio = EstadisticasSchemaHelper.ColumnExists(conn, "Precios", "ListaPrecioId")
                    ? "ListaPrecioId" : EstadisticasSchemaHelper.ColumnExists(conn, "Precios", "IdListaPrecio")
                        ? "IdListaPrecio" : "ListaPrecioId";

                if (idAlmacen.HasValue)
                    idListaResuelta = ResolverListaDeAlmacen(conn, idAlmacen.Value);
                // The warehouse's store list is tried first. If it yields null, or no warehouse is
                // chosen, the list covering the most price rows is used instead.
                idListaResuelta = idListaResuelta ?? ResolverListaBase(conn, colListaEnPrecio);
            }

            // The article's own price column is the default, replaced below when a list is
            // available.
            precioListaExpr = $"ISNULL(a.[{colPrecioArt}], 0)";
            if (existsPreciosTable && idListaResuelta.HasValue)
            {
                // TOP 1 con ORDER BY: una lista puede meter el mismo artículo dos
                // veces y un OUTER APPLY sin orden trae la fila que SQL Server
                // decida. Se prefiere el escalón base (CantidadMinima = 1) y luego
                // el de CantidadMinima más bajo.
                bool existsCantMinEnPrecio = EstadisticasSchemaHelper.ColumnExists(conn, "Precios", "CantidadMinima");
                bool existsActivoEnPrecio  = EstadisticasSchemaHelper.ColumnExists(conn, "Precios", "Activo");

                // ABS(CantidadMinima - 1) ranks the base tier first, and a NULL tier is read as 1.
                // Example: tiers 1, 6 and 12 get keys 0, 5 and 11, so tier 1 is taken. Tiers 0 and
                // 2 both get key 1, and the second key then picks tier 0. Without the column, no
                // ORDER BY is added.
                string orderByPrecio = existsCantMinEnPrecio
                    ? "ORDER BY ABS(ISNULL(p.CantidadMinima,1) - 1), p.CantidadMinima"
                    : "";
                string filtroActivoPrecios = existsActivoEnPrecio
                    ? "AND ISNULL(p.Activo,1) = 1"
                    : "";

                // OUTER APPLY keeps articles that have no row in the list. For them pr.Precio is
                // NULL, and the ISNULL below falls back to the article's price.
                joinPrecioLista = $"""
OUTER APPLY (
    SELECT TOP 1 p.Precio AS Precio
    FROM dbo.Precios p
    WHERE p.[{colArticuloIdEnPrecio}]   = a.[{schema.ArticulosIdCol}]
      AND p.[{colListaEnPrecio}] = @IdLista
      {filtroActivoPrecios}
    {orderByPrecio}
) pr
""";
                precioListaExpr = $"ISNULL(pr.Precio, ISNULL(a.[{colPrecioArt}], 0))";
            }

            // The price expression is parenthesised because it is pasted into subtractions and
            // divisions in the SELECT.
            string precioExpr = $"({precioListaExpr})";

            // ── Filtros por Tienda / Familia / Subfamilia / Categoría / Artículo ──
            int? idTienda     = ToInt(lkpTienda.EditValue);
            // ToInt returns null for an empty lookup, and a null id adds neither a condition nor a
            // parameter.
            int? idFamilia    = ToInt(lkpFamilia.EditValue);
            int? idSubfamilia = ToInt(lkpSubfamilia.EditValue);
            int? idCategoria  = ToInt(lkpCategoria.EditValue);
            int? idArticulo   = ToInt(lkpArticulo.EditValue);

            string filtroClasif = ConstruirFiltroArticulo(schema, "a", idFamilia, idSubfamilia, idCategoria, idArticulo);
            // An empty fragment adds nothing. Otherwise it is joined to the "WHERE 1 = 1" of the
            // main query with AND.
            string filtroArticulos = string.IsNullOrWhiteSpace(filtroClasif) ? "" : "AND " + filtroClasif;

            // ── Filtro por tienda (tiendas de las que SE HIZO VENTA) ──
            // Acota el catálogo a los artículos vendidos en la tienda elegida.
            string filtroVentasTienda = idTienda.HasValue && schema.VentasTiendaIdCol is { Length: > 0 }
                ? $@"AND EXISTS (
    SELECT 1 FROM [{schema.DetalleTable}] dv2
    INNER JOIN [{schema.VentasTable}] v2
           ON  dv2.[{schema.DetalleVentaIdCol}] = v2.[{schema.VentasIdCol}]
    WHERE  dv2.[{schema.DetalleArticuloIdCol}] = a.[{schema.ArticulosIdCol}]
    AND    v2.[{schema.VentasTiendaIdCol}]     = @IdTienda)"
                : "";

            // Utilidad and MargenPct computed here are rewritten in C# by AplicarLoCobrado. The
            // SQL MargenPct is profit over price: price 100 and cost 60 give 40.00, and any price
            // of 0 or less gives 0. UtilidadCostoPct is a typed NULL placeholder, so the column
            // exists for AplicarLoCobrado to fill. The store filter is added only when a store is
            // chosen and the schema has a store column in sales.
            string sql = $"""
SELECT a.[{schema.ArticulosIdCol}]                                                       AS IdArticulo,
       {schema.ArticulosClaveExpr}                                                       AS Clave,
       a.[{schema.ArticulosNombreCol}]                                                   AS Nombre,
       {precioExpr}                                                                      AS Precio,
       {colCostoUlt}                                                                     AS Costo,
       {colCostoPromedio}                                                                AS CostoPromedio,
       {costoPepsExpr}                                                                   AS CostoPeps,
       ({precioExpr}) - ({colCostoUlt})                                                  AS Utilidad,
       ({precioExpr}) - ({colCostoPromedio})                                             AS [Utilidad promedio],
       ({precioExpr}) - ({costoPepsExpr})                                                AS [Utilidad PEPS],
       CASE WHEN ({precioExpr}) > 0
            THEN ROUND(
                 ((({precioExpr}) - ({colCostoUlt}))
                  / CAST(NULLIF(({precioExpr}), 0) AS FLOAT)) * 100.0, 2)
            ELSE 0 END                                                                   AS MargenPct,
       -- La utilidad del mismo precio medida sobre el COSTO (Mark Up). Se recalcula abajo, en C#, contra lo que la
       -- caja COBRA, igual que MargenPct.
       CAST(NULL AS DECIMAL(18,2))                                                       AS UtilidadCostoPct
FROM  [{schema.ArticulosTable}] a
{joinExist}
{joinCostoPeps}
{joinPrecioLista}
WHERE 1 = 1
  {filtroActivo}
  {filtroArticulos}
  {filtroVentasTienda}
ORDER BY a.[{schema.ArticulosNombreCol}]
""";
            using var cmd = new SqlCommand(sql, conn);
            // Adds a parameter only for each non-null filter, using the same conditions and names
            // as ConstruirFiltroArticulo. The two must change together.
            AgregarParametrosFiltro(cmd, idFamilia, idSubfamilia, idCategoria, idArticulo);
            if (idTienda is int tsel) cmd.Parameters.AddWithValue("@IdTienda", tsel);
            if (idAlmacen.HasValue)
                cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen.Value);
            // @IdLista is needed exactly when the OUTER APPLY was emitted, and both depend on a
            // list having been resolved.
            if (idListaResuelta.HasValue)
                cmd.Parameters.AddWithValue("@IdLista", idListaResuelta.Value);

            var dt = new DataTable();
            // The table returned by Llenar replaces the freshly created one.
            dt = ConsultaSqlDiag.Llenar(cmd, "EstadisticaMargenFrm");

            // Runs before binding, so the grid, the chart and every export see the charged price
            // rather than the list price.
            AplicarLoCobrado(conn, dt);
            // Kept for the chart-type switch, the PDF export and the e-mail send, which all check
            // it for rows first.
            _dtActual            = dt;
            gridControl1.DataSource = dt;

            // ── Grid UX: filtros + ancho al contenido ────────────────────
            IxriZo.Reportes.GridViewHelper.AnchoFijoScrollLateral(gridView1);
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(gridView1);
            // Called after binding, because the columns it looks up by field name only exist once
            // the grid has its data source.
            AplicarFormatoColumnas();

            CargarGrafica(dt);

            // For an empty result, this replaces the "Sin datos para graficar." text that
            // CargarGrafica just set, leaving "0 artículo(s)".
            labelInfo.Caption = $"{dt.Rows.Count} artículo(s) — Precio vs Costo";
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar datos: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Precio, Utilidad, Margen y Mark up se reexpresan por lo que la caja COBRA por una pieza.
        /// Los costos no llevan impuestos y se quedan.
        /// </summary>
        internal static void AplicarLoCobrado(SqlConnection cnn, DataTable dt)
        {
            // Leaves the table untouched when it has no rows or lacks the IdArticulo or Precio
            // column.
            if (dt.Rows.Count == 0 || !dt.Columns.Contains("IdArticulo") || !dt.Columns.Contains("Precio")) return;

            // The fiscal lookup needs each id only once, and rows with a NULL id are skipped here
            // as in the loop below.
            var ids = dt.AsEnumerable()
                .Where(r => r["IdArticulo"] != DBNull.Value)
                .Select(r => Convert.ToInt32(r["IdArticulo"])).Distinct().ToList();
            // Con muchos artículos se pide la información fiscal completa y se lee en memoria.
            var fiscal = ids.Count > 2000
                ? PrecioNetoSqlHelper.ObtenerFiscalArticulosDetalle(cnn, null)
                : PrecioNetoSqlHelper.ObtenerFiscalArticulosDetalle(cnn, ids);
            // These three configuration flags apply to every row: whether taxes apply by default,
            // and whether IVA and IEPS are charged at all.
            bool defecto = IxriZo.Ventas.ImpuestosCajaConfig.PrendidosPorOmision();
            bool iva     = IxriZo.Ventas.ImpuestosCajaConfig.UsaIva();
            bool ieps    = IxriZo.Ventas.ImpuestosCajaConfig.UsaIeps();

            // Every column is made writable so the assignments below can overwrite query-computed
            // values.
            foreach (DataColumn col in dt.Columns) col.ReadOnly = false;
            foreach (DataRow r in dt.Rows)
            {
                if (r["IdArticulo"] == DBNull.Value) continue;
                // An article missing from the fiscal data gets zero amounts and a false flag. Of
                // the tuple, Item1 is passed as IVA only when IVA is on. For IEPS, Item3 is passed
                // as a "Cuota" when it is positive, otherwise Item2 as a "Tasa", and 0 when IEPS
                // is off. Item4 is passed through as is.
                var f = fiscal.TryGetValue(Convert.ToInt32(r["IdArticulo"]), out var t)
                    ? t : (0m, 0m, 0m, false);

                decimal precio = IxriZo.Core.Ventas.PrecioCobrado.PorPieza(ComoDecimal(r["Precio"]), f.Item4, defecto,
                    iva ? f.Item1 : 0m, f.Item3 > 0m ? "Cuota" : "Tasa", ieps ? (f.Item3 > 0m ? f.Item3 : f.Item2) : 0m);

                // Only the price changes, while costs keep their value. Each profit is the charged
                // price minus a cost. Example: a charged price of 116 and a last cost of 80 give
                // Utilidad 36.
                AsignarDecimal(r, "Precio", precio);
                if (dt.Columns.Contains("Costo"))            AsignarDecimal(r, "Utilidad",           precio - ComoDecimal(r["Costo"]));
                if (dt.Columns.Contains("CostoPromedio"))    AsignarDecimal(r, "Utilidad promedio",  precio - ComoDecimal(r["CostoPromedio"]));
                if (dt.Columns.Contains("CostoPeps"))        AsignarDecimal(r, "Utilidad PEPS",      precio - ComoDecimal(r["CostoPeps"]));
                if (dt.Columns.Contains("Costo"))            AsignarDecimal(r, "MargenPct",          IxriZo.Core.Ventas.PrecioCobrado.MargenPct(precio, ComoDecimal(r["Costo"])));

                // The markup over cost comes from MargenBase. A null result is stored as DBNull.
                // AwayFromZero rounds 45.005 to 45.01, where the default midpoint rule would give
                // 45.00.
                if (dt.Columns.Contains("Costo") && dt.Columns.Contains("UtilidadCostoPct"))
                {
                    var umc = IxriZo.Core.Compras.MargenBase.Porcentaje(precio, ComoDecimal(r["Costo"]),
                        IxriZo.Core.Compras.BaseMargen.SobreCosto);
                    r["UtilidadCostoPct"] = umc.HasValue
                        ? (object)Math.Round(umc.Value, 2, MidpointRounding.AwayFromZero)
                        : DBNull.Value;
                }
            }
        }

        // ── Formatea las columnas de valor como moneda y porcentaje ─────────
        private void AplicarFormatoColumnas()
        {
            // Hides the id, applies currency format "C2" to four money columns and "N2" to both
            // percentage columns, and renames the cost headers.
            const DevExpress.Utils.FormatType fm = DevExpress.Utils.FormatType.Numeric;
            var colIdArt = gridView1.Columns["IdArticulo"];
            if (colIdArt != null) colIdArt.Visible = false;
            var colPrecio = gridView1.Columns["Precio"];
            if (colPrecio != null)
                colPrecio.ToolTip = "Lo que cobra la caja por una pieza: con impuestos si la caja los cobra, sin ellos si no.";
            foreach (var col in new[] { "Precio", "Costo", "CostoPromedio", "Utilidad" })
            {
                var gc = gridView1.Columns[col];
                if (gc != null) { gc.DisplayFormat.FormatType = fm; gc.DisplayFormat.FormatString = "C2"; }
            }
            var colCosto = gridView1.Columns["Costo"];
            if (colCosto != null) colCosto.Caption = "Último Costo";
            var colCostoProm = gridView1.Columns["CostoPromedio"];
            if (colCostoProm != null) colCostoProm.Caption = "Costo Promedio";
            var colCostoPeps = gridView1.Columns["CostoPeps"];
            if (colCostoPeps != null) colCostoPeps.Caption = "Costo PEPS";
            foreach (var col in new[] { "MargenPct", "UtilidadCostoPct" })
            {
                var gc = gridView1.Columns[col];
                if (gc != null) { gc.DisplayFormat.FormatType = fm; gc.DisplayFormat.FormatString = "N2"; }
            }

            // Acomoda las columnas de %: el margen sobre el precio cobrado (MargenPct) y la
            // utilidad sobre el costo (UtilidadCostoPct).
            IxriZo.Articulos.MetodoUtilidadColumnas.Acomodar(gridView1,
                "UtilidadCostoPct", "MargenPct", IxriZo.Core.Compras.BaseMargen.SobreVenta,
                "(Precio cobrado − Último costo) ÷ Último costo.",
                "(Precio cobrado − Último costo) ÷ Precio cobrado.",
                "Esta tabla calcula ambos.");
        }

        // ── Gráfica ──────────────────────────────────────────────────────
        private void CargarGrafica(DataTable dt)
        {
            // Clears the previous binding, series and titles, so each redraw starts empty instead
            // of piling up series.
            chartControl1.DataSource     = null;
            chartControl1.SeriesDataMember = "";
            chartControl1.Series.Clear();
            chartControl1.Titles.Clear();

            // With no rows, the chart is left blank and only the status caption changes.
            if (dt.Rows.Count == 0)
            {
                labelInfo.Caption = "Sin datos para graficar.";
                return;
            }

            var viewType = GetViewType();

            // A pie shows one value per argument, so only the price series is drawn, with its
            // labels visible.
            if (viewType == ViewType.Pie)
            {
                // Pastel: solo serie de Precio
                chartControl1.Titles.Add(new ChartTitle
                {
                    Text = "Distribución de Precio de Venta por Artículo"
                });

                var sPrecio = new Series("Precio de Venta", ViewType.Pie)
                {
                    ArgumentDataMember = "Nombre",
                    DataSource         = dt
                };
                sPrecio.ValueDataMembers.AddRange("Precio");
                sPrecio.LabelsVisibility = DevExpress.Utils.DefaultBoolean.True;
                (sPrecio.View as PieSeriesView)?.ExplodedPoints.Clear();

                chartControl1.Series.Add(sPrecio);
            }
            else
            {
                chartControl1.Titles.Add(new ChartTitle
                {
                    Text = "Precio de Venta vs Último Costo por Artículo"
                });

                // For bars, lines and areas, price and last cost are two series bound to the same
                // table with Nombre as argument. Labels are off, presumably to keep many articles
                // readable.
                var sPrecio = new Series("Precio de Venta", viewType)
                {
                    ArgumentDataMember = "Nombre",
                    DataSource         = dt
                };
                sPrecio.ValueDataMembers.AddRange("Precio");
                sPrecio.LabelsVisibility = DevExpress.Utils.DefaultBoolean.False;

                var sCosto = new Series("Último Costo", viewType)
                {
                    ArgumentDataMember = "Nombre",
                    DataSource         = dt
                };
                sCosto.ValueDataMembers.AddRange("Costo");
                sCosto.LabelsVisibility = DevExpress.Utils.DefaultBoolean.False;

                chartControl1.Series.Add(sPrecio);
                chartControl1.Series.Add(sCosto);

                // The axis setup runs only when the diagram is an XY one, and the pattern match
                // skips it otherwise. The labels are tilted -45 degrees so long article names fit.
                if (chartControl1.Diagram is XYDiagram xy)
                {
                    xy.AxisX.Title.Text       = "Artículo";
                    xy.AxisX.Title.Visibility = DevExpress.Utils.DefaultBoolean.True;
                    xy.AxisY.Title.Text       = "Monto ($)";
                    xy.AxisY.Title.Visibility = DevExpress.Utils.DefaultBoolean.True;
                    xy.AxisX.Label.Angle      = -45;
                    xy.AxisX.Label.EnableAntialiasing = DevExpress.Utils.DefaultBoolean.True;
                }
            }
        }

        /// <summary>
        /// A null or unrecognised text falls back to bars, the same item that
        /// InicializarTipoGrafica selects by default.
        /// </summary>
        private ViewType GetViewType()
        {
            var tipo = cmbTipoGrafica.EditValue?.ToString() ?? "Barras";
            return tipo switch
            {
                "Líneas" => ViewType.Line,
                "Áreas"  => ViewType.Area,
                "Pastel" => ViewType.Pie,
                _        => ViewType.Bar
            };
        }

        private void cmbTipoGrafica_EditValueChanged(object sender, EventArgs e)
        {
            // Without queried rows, changing the type has no effect until the next Consultar.
            if (_dtActual != null && _dtActual.Rows.Count > 0)
                CargarGrafica(_dtActual);
        }

        // ── Exportar Excel ─────────────────────────────────────────────────
        private void btnExportar_Click(object sender, EventArgs e)
        {
            // Exports whatever the grid currently shows, without checking for data first. The
            // default file name carries the system date as yyyyMMdd.
            try
            {
                using var dlg = new System.Windows.Forms.SaveFileDialog
                {
                    Filter   = "Excel Files|*.xlsx",
                    FileName = $"MargenPrecioCosto_{IxriZo.Configuracion.HorarioSistema.Ahora():yyyyMMdd}.xlsx"
                };
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    gridView1.ExportToXlsx(dlg.FileName);
                    XtraMessageBox.Show("Datos exportados exitosamente.", "Éxito",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al exportar: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnExportarPdf_Click(object sender, EventArgs e)
        {
            // Refuses to export before a query has returned rows.
            if (_dtActual == null || _dtActual.Rows.Count == 0)
            {
                XtraMessageBox.Show("Primero consulte los datos para generar el reporte.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                using var dlg = new System.Windows.Forms.SaveFileDialog
                {
                    Filter   = "PDF Files|*.pdf",
                    FileName = $"MargenPrecioCosto_{IxriZo.Configuracion.HorarioSistema.Ahora():yyyyMMdd}.pdf"
                };
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The PDF includes the grid and the chart together.
                    EstadisticasEmailHelper.ExportarPdfConGrafica(dlg.FileName, gridControl1, gridView1, new[] { chartControl1 });
                    XtraMessageBox.Show("PDF exportado exitosamente.", "Éxito",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex) { XtraMessageBox.Show("Error al exportar PDF: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private async void btnEnviarCorreo_Click(object sender, EventArgs e)
        {
            if (_dtActual == null || _dtActual.Rows.Count == 0)
            {
                XtraMessageBox.Show("Primero consulte los datos antes de enviar por correo.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The button stays disabled while the send is awaited and is re-enabled in finally,
            // whether the send ends normally or throws. The status caption receives the helper's
            // progress messages.
            btnEnviarCorreo.Enabled = false;
            try
            {
                await EstadisticasEmailHelper.EnviarReporteAsync(
                    "Precio de Venta vs Último Costo (Margen)",
                    "MargenPrecioCosto", "Margen", gridView1, gridControl1, new[] { chartControl1 },
                    $"Artículos incluidos: {_dtActual.Rows.Count}",
                    s => labelInfo.Caption = s);
            }
            finally { btnEnviarCorreo.Enabled = true; }
        }

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        #endregion

        // ═══════════════════════════════════════════════════════════════════
        #region Filtros Familia / Subfamilia / Categoría / Artículo

        private void InicializarFiltros()
        {
            // One schema map is shared by the five loaders, but each opens its own connection. A
            // store-loading failure is only logged, while a failure in any later loader stops the
            // ones after it and shows a message. Articles load last, while the classification
            // lookups are still null, so the full list is offered.
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                var schema = EstadisticasSchemaHelper.Build(cnn);

                CargarTiendas(schema);
                CargarFamilias(schema);
                CargarSubfamilias(schema);
                CargarCategorias(schema);
                CargarArticulos(schema);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar filtros: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Fills the store lookup as Id/Nombre sorted by name and clears any selection.
        /// </summary>
        private void CargarTiendas(EstadisticasSchemaHelper.SchemaMap schema)
        {
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                var dt = new DataTable();
                new SqlDataAdapter(
                    $"SELECT t.[{schema.TiendasIdCol}] AS Id, t.[{schema.TiendasNombreCol}] AS Nombre " +
                    $"FROM [{schema.TiendasTable}] t ORDER BY 2", cnn).Fill(dt);

                lkpTienda.Properties.DataSource    = dt;
                lkpTienda.Properties.DisplayMember = "Nombre";
                lkpTienda.Properties.ValueMember   = "Id";
                lkpTienda.EditValue                = null;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[{GetType().Name}] {ex.Message}");
            }
        }

        /// <summary>
        /// The family, subfamily and category loaders share this shape. Each selects id and
        /// description as Id and Nombre, sorts by name, and resets the selection to null.
        /// </summary>
        private void CargarFamilias(EstadisticasSchemaHelper.SchemaMap schema)
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            var dt = new DataTable();
            new SqlDataAdapter(
                $"SELECT f.[{schema.FamiliasIdCol}] AS Id, f.[{schema.FamiliasDescripcionCol}] AS Nombre " +
                $"FROM [{schema.FamiliasTable}] f ORDER BY 2", cnn).Fill(dt);

            lkpFamilia.Properties.DataSource    = dt;
            lkpFamilia.Properties.DisplayMember = "Nombre";
            lkpFamilia.Properties.ValueMember   = "Id";
            lkpFamilia.EditValue                = null;
        }

        private void CargarSubfamilias(EstadisticasSchemaHelper.SchemaMap schema)
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            var dt = new DataTable();
            new SqlDataAdapter(
                $"SELECT sf.[{schema.SubfamiliasIdCol}] AS Id, sf.[{schema.SubfamiliasDescripcionCol}] AS Nombre " +
                $"FROM [{schema.SubfamiliasTable}] sf ORDER BY 2", cnn).Fill(dt);

            lkpSubfamilia.Properties.DataSource    = dt;
            lkpSubfamilia.Properties.DisplayMember = "Nombre";
            lkpSubfamilia.Properties.ValueMember   = "Id";
            lkpSubfamilia.EditValue                = null;
        }

        private void CargarCategorias(EstadisticasSchemaHelper.SchemaMap schema)
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            var dt = new DataTable();
            new SqlDataAdapter(
                $"SELECT c.[{schema.CategoriasIdCol}] AS Id, c.[{schema.CategoriasDescripcionCol}] AS Nombre " +
                $"FROM [{schema.CategoriasTable}] c ORDER BY 2", cnn).Fill(dt);

            lkpCategoria.Properties.DataSource    = dt;
            lkpCategoria.Properties.DisplayMember = "Nombre";
            lkpCategoria.Properties.ValueMember   = "Id";
            lkpCategoria.EditValue                = null;
        }

        /// <summary>Carga todos los artículos, respetando jerarquía (familia→subfamilia→categoría).</summary>
        private void CargarArticulos(EstadisticasSchemaHelper.SchemaMap schema)
        {
            int? idFamilia    = ToInt(lkpFamilia.EditValue);
            int? idSubfamilia = ToInt(lkpSubfamilia.EditValue);
            int? idCategoria  = ToInt(lkpCategoria.EditValue);

            // Passing DBNull turns "@X IS NULL" true, which disables that condition. So a
            // family-only filter returns every article in that family, whatever its subfamily or
            // category.
            string sql = $"""
SELECT a.[{schema.ArticulosIdCol}] AS Id, a.[{schema.ArticulosNombreCol}] AS Nombre
FROM  [{schema.ArticulosTable}] a
WHERE (@F IS NULL OR a.[{schema.ArticulosFamiliaIdCol}]    = @F)
  AND (@S IS NULL OR a.[{schema.ArticulosSubfamiliaIdCol}] = @S)
  AND (@C IS NULL OR a.[{schema.ArticulosCategoriaIdCol}]  = @C)
ORDER BY 2
""";
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@F", idFamilia    ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@S", idSubfamilia ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@C", idCategoria  ?? (object)DBNull.Value);

            var dt = new DataTable();
            dt = ConsultaSqlDiag.Llenar(cmd, "EstadisticaMargenFrm");

            // The previous article stays selected only if it still appears in the new list.
            // Example: article 15 was chosen, a new family excludes it, and the picker clears.
            var prevId = lkpArticulo.EditValue;
            lkpArticulo.Properties.DataSource    = dt;
            lkpArticulo.Properties.DisplayMember = "Nombre";
            lkpArticulo.Properties.ValueMember   = "Id";
            lkpArticulo.EditValue = prevId != null && dt.Select($"Id = {prevId}").Length > 0
                ? prevId : null;
        }

        /// <summary>
        /// The handle check skips reloading before the form has a window. The connection opened
        /// here serves only the schema build, since CargarArticulos opens its own. Failures are
        /// logged without a message.
        /// </summary>
        private void lkpFamilia_EditValueChanged(object sender, EventArgs e)
        {
            if (!IsHandleCreated) return;
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                CargarArticulos(EstadisticasSchemaHelper.Build(cnn));
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[{GetType().Name}] {ex.Message}"); }
        }

        /// <summary>
        /// Same reload as the family handler, triggered by the subfamily lookup.
        /// </summary>
        private void lkpSubfamilia_EditValueChanged(object sender, EventArgs e)
        {
            if (!IsHandleCreated) return;
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                CargarArticulos(EstadisticasSchemaHelper.Build(cnn));
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[{GetType().Name}] {ex.Message}"); }
        }

        /// <summary>
        /// Same reload as the family handler, triggered by the category lookup.
        /// </summary>
        private void lkpCategoria_EditValueChanged(object sender, EventArgs e)
        {
            if (!IsHandleCreated) return;
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                CargarArticulos(EstadisticasSchemaHelper.Build(cnn));
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[{GetType().Name}] {ex.Message}"); }
        }

        /// <summary>
        /// Parses the text form of the value. Example: 12 or "12" gives 12, while "abc", null and
        /// DBNull give null.
        /// </summary>
        private static int? ToInt(object v) =>
            v != null && v != DBNull.Value && int.TryParse(v.ToString(), out int i) ? i : (int?)null;

        /// <summary>
        /// Resuelve un <c>IdListaPrecio</c> para el almacén dado: la lista activa
        /// asignada más recientemente a alguna caja de la tienda del almacén; si
        /// no hay, NULL (el llamador cae a <see cref="ResolverListaBase"/>).
        /// </summary>
        private static int? ResolverListaDeAlmacen(SqlConnection cnn, int idAlmacen)
        {
            // Finds the warehouse's store, then the most recent active list assigned to a register
            // of that store, breaking date ties by the higher assignment id. A missing, zero or
            // negative store, no matching assignment, or any exception all return null.
            try
            {
                // 1) Tienda del almacén.
                int? idTienda = null;
                using (var tCmd = new SqlCommand(
                    "SELECT TOP 1 IdTienda FROM dbo.Almacenes WHERE IdAlmacen = @a", cnn))
                {
                    tCmd.Parameters.AddWithValue("@a", idAlmacen);
                    var v = tCmd.ExecuteScalar();
                    if (v != null && v != DBNull.Value) idTienda = Convert.ToInt32(v);
                }
                if (!idTienda.HasValue || idTienda.Value <= 0) return null;

                // 2) Lista activa asignada a alguna caja de esa tienda.
                using var lCmd = new SqlCommand(@"
IF OBJECT_ID('dbo.AsignacionListaCaja','U') IS NOT NULL AND OBJECT_ID('dbo.Cajas','U') IS NOT NULL
    SELECT TOP 1 alc.IdListaPrecio
    FROM dbo.AsignacionListaCaja alc
    INNER JOIN dbo.Cajas c ON c.IdCaja = alc.IdCaja
    WHERE c.IdTienda = @t AND ISNULL(alc.Activo,1) = 1 AND alc.IdListaPrecio IS NOT NULL
    ORDER BY alc.FechaAsignacion DESC, alc.IdAsignacionListaCaja DESC;", cnn);
                lCmd.Parameters.AddWithValue("@t", idTienda.Value);
                var lv = lCmd.ExecuteScalar();
                if (lv != null && lv != DBNull.Value) return Convert.ToInt32(lv);
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Última salida: la lista base se determina por uso, es decir, la lista
        /// que más artículos cubre.
        /// </summary>
        private static int? ResolverListaBase(SqlConnection cnn, string colLista)
        {
            // Counts price rows per list and returns the list with the most. Example: list 1 with
            // 500 rows and list 2 with 120 gives 1. The result is null when no list is found or
            // the query fails.
            try
            {
                using var cmd = new SqlCommand(
                    $@"
SELECT TOP 1 p.[{colLista}]
FROM dbo.Precios p
WHERE p.[{colLista}] IS NOT NULL
  AND (COL_LENGTH('dbo.Precios','Activo') IS NULL OR ISNULL(p.Activo,1) = 1)
GROUP BY p.[{colLista}]
ORDER BY COUNT(*) DESC", cnn);
                var v = cmd.ExecuteScalar();
                return v is null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
            }
            catch { return null; }
        }

        /// <summary>Construye el fragmento SQL de filtros de clasificación (reutilizable en cualquier consulta con alias).</summary>
        private static string ConstruirFiltroArticulo(
            EstadisticasSchemaHelper.SchemaMap schema,
            string alias,
            int? idFamilia, int? idSubfamilia, int? idCategoria, int? idArticulo)
        {
            // Builds AND-joined conditions on the given alias. Example: family 3 and article 15
            // give "a.[family col] = @IdFamilia AND a.[id col] = @IdArticulo". With every id null,
            // the result is an empty string.
            var partes = new System.Collections.Generic.List<string>();
            if (idFamilia is not null)
                partes.Add($"{alias}.[{schema.ArticulosFamiliaIdCol}]    = @IdFamilia");
            if (idSubfamilia is not null)
                partes.Add($"{alias}.[{schema.ArticulosSubfamiliaIdCol}] = @IdSubfamilia");
            if (idCategoria is not null)
                partes.Add($"{alias}.[{schema.ArticulosCategoriaIdCol}]  = @IdCategoria");
            if (idArticulo is not null)
                partes.Add($"{alias}.[{schema.ArticulosIdCol}]           = @IdArticulo");
            return string.Join(" AND ", partes);
        }

        /// <summary>
        /// Each value is added under the same name and null test that ConstruirFiltroArticulo uses
        /// for its placeholders.
        /// </summary>
        private static void AgregarParametrosFiltro(SqlCommand cmd,
            int? idFamilia, int? idSubfamilia, int? idCategoria, int? idArticulo)
        {
            if (idFamilia is not null)    cmd.Parameters.AddWithValue("@IdFamilia",    idFamilia.Value);
            if (idSubfamilia is not null) cmd.Parameters.AddWithValue("@IdSubfamilia", idSubfamilia.Value);
            if (idCategoria is not null)  cmd.Parameters.AddWithValue("@IdCategoria",  idCategoria.Value);
            if (idArticulo is not null)   cmd.Parameters.AddWithValue("@IdArticulo",   idArticulo.Value);
        }

        #endregion

/// <summary>
/// Null and DBNull both count as zero, so a missing cost leaves the full price as profit.
/// </summary>
internal static decimal ComoDecimal(object v) => v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);

        /// <summary>
        /// Converts to the column's own type with the invariant culture, so float columns such as
        /// the SQL MargenPct accept a decimal. A column that is absent is skipped silently.
        /// </summary>
        private static void AsignarDecimal(DataRow r, string col, decimal valor)
        {
            if (r.Table.Columns.Contains(col))
                r[col] = Convert.ChangeType(valor, r.Table.Columns[col].DataType, System.Globalization.CultureInfo.InvariantCulture);
        }

        // ═══════════════════════════════════════════════════════════════════
        #region Diseñador

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer's components container before the base form is disposed.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. It places the filter and button panel docked to the top at 84 pixels, a
        /// split container with the grid on the left and the chart on the right, and the status bar
        /// holding labelInfo. It also wires the button clicks. The Fill-docked split container is
        /// added before the top panel and bars, so it takes only the space those leave.
        /// </summary>
        private void InitializeComponent()
        {
            panelControl1 = new PanelControl();
            btnCerrar = new SimpleButton();
            btnExportar = new SimpleButton();
            btnConsultar = new SimpleButton();
            lblTipoGrafica = new LabelControl();
            cmbTipoGrafica = new ComboBoxEdit();
            lblTienda = new LabelControl();
            lkpTienda = new LookUpEdit();
            lblFamilia = new LabelControl();
            lkpFamilia = new LookUpEdit();
            lblSubfamilia = new LabelControl();
            lkpSubfamilia = new LookUpEdit();
            lblCategoria = new LabelControl();
            lkpCategoria = new LookUpEdit();
            lblArticulo = new LabelControl();
            lkpArticulo = new LookUpEdit();
            btnExportarPdf = new SimpleButton();
            btnEnviarCorreo = new SimpleButton();
            splitContainerControl1 = new SplitContainerControl();
            groupControl1 = new GroupControl();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            groupControl2 = new GroupControl();
            chartControl1 = new ChartControl();
            barManager1 = new BarManager();
            bar1 = new Bar();
            labelInfo = new BarStaticItem();
            barDockControlTop = new BarDockControl();
            barDockControlBottom = new BarDockControl();
            barDockControlLeft = new BarDockControl();
            barDockControlRight = new BarDockControl();
            ((System.ComponentModel.ISupportInitialize)panelControl1).BeginInit();
            panelControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cmbTipoGrafica.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpTienda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpFamilia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpSubfamilia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpCategoria.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpArticulo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1.Panel1).BeginInit();
            splitContainerControl1.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1.Panel2).BeginInit();
            splitContainerControl1.Panel2.SuspendLayout();
            splitContainerControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)groupControl1).BeginInit();
            groupControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)groupControl2).BeginInit();
            groupControl2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)chartControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
            SuspendLayout();
            //
            // panelControl1
            //
            panelControl1.Controls.Add(btnCerrar);
            panelControl1.Controls.Add(btnEnviarCorreo);
            panelControl1.Controls.Add(btnExportarPdf);
            panelControl1.Controls.Add(btnExportar);
            panelControl1.Controls.Add(btnConsultar);
            panelControl1.Controls.Add(lblTipoGrafica);
            panelControl1.Controls.Add(cmbTipoGrafica);
            panelControl1.Controls.Add(lblTienda);
            panelControl1.Controls.Add(lkpTienda);
            panelControl1.Controls.Add(lblFamilia);
            panelControl1.Controls.Add(lkpFamilia);
            panelControl1.Controls.Add(lblSubfamilia);
            panelControl1.Controls.Add(lkpSubfamilia);
            panelControl1.Controls.Add(lblCategoria);
            panelControl1.Controls.Add(lkpCategoria);
            panelControl1.Controls.Add(lblArticulo);
            panelControl1.Controls.Add(lkpArticulo);
            panelControl1.Dock = System.Windows.Forms.DockStyle.Top;
            panelControl1.Location = new Point(0, 0);
            panelControl1.Name = "panelControl1";
            panelControl1.Size = new Size(1200, 84);
            panelControl1.TabIndex = 0;
            //
            // lblTienda
            //
            lblTienda.Location = new Point(12, 21);
            lblTienda.Name = "lblTienda";
            lblTienda.TabIndex = 0;
            lblTienda.Text = "Tienda:";
            //
            // lkpTienda
            //
            lkpTienda.Location = new Point(60, 17);
            lkpTienda.Name = "lkpTienda";
            lkpTienda.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpTienda.Properties.NullText = "(Todas)";
            lkpTienda.Properties.ShowHeader = false;
            lkpTienda.Size = new Size(175, 20);
            lkpTienda.TabIndex = 1;
            //
            // lblFamilia
            //
            lblFamilia.Location = new Point(250, 21);
            lblFamilia.Name = "lblFamilia";
            lblFamilia.TabIndex = 2;
            lblFamilia.Text = "Familia:";
            //
            // lkpFamilia
            //
            lkpFamilia.Location = new Point(303, 17);
            lkpFamilia.Name = "lkpFamilia";
            lkpFamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpFamilia.Properties.NullText = "(Todas)";
            lkpFamilia.Properties.ShowHeader = false;
            lkpFamilia.Size = new Size(155, 20);
            lkpFamilia.TabIndex = 3;
            //
            // lblSubfamilia
            //
            lblSubfamilia.Location = new Point(472, 21);
            lblSubfamilia.Name = "lblSubfamilia";
            lblSubfamilia.TabIndex = 4;
            lblSubfamilia.Text = "Subfamilia:";
            //
            // lkpSubfamilia
            //
            lkpSubfamilia.Location = new Point(540, 17);
            lkpSubfamilia.Name = "lkpSubfamilia";
            lkpSubfamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpSubfamilia.Properties.NullText = "(Todas)";
            lkpSubfamilia.Properties.ShowHeader = false;
            lkpSubfamilia.Size = new Size(155, 20);
            lkpSubfamilia.TabIndex = 5;
            //
            // lblCategoria
            //
            lblCategoria.Location = new Point(710, 21);
            lblCategoria.Name = "lblCategoria";
            lblCategoria.TabIndex = 6;
            lblCategoria.Text = "Categoría:";
            //
            // lkpCategoria
            //
            lkpCategoria.Location = new Point(770, 17);
            lkpCategoria.Name = "lkpCategoria";
            lkpCategoria.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpCategoria.Properties.NullText = "(Todas)";
            lkpCategoria.Properties.ShowHeader = false;
            lkpCategoria.Size = new Size(155, 20);
            lkpCategoria.TabIndex = 7;
            //
            // lblArticulo
            //
            lblArticulo.Location = new Point(940, 21);
            lblArticulo.Name = "lblArticulo";
            lblArticulo.TabIndex = 8;
            lblArticulo.Text = "Artículo:";
            //
            // lkpArticulo
            //
            lkpArticulo.Location = new Point(990, 17);
            lkpArticulo.Name = "lkpArticulo";
            lkpArticulo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpArticulo.Properties.NullText = "(Todos)";
            lkpArticulo.Properties.ShowHeader = false;
            lkpArticulo.Size = new Size(195, 20);
            lkpArticulo.TabIndex = 9;
            //
            // lblTipoGrafica
            //
            lblTipoGrafica.Location = new Point(12, 56);
            lblTipoGrafica.Name = "lblTipoGrafica";
            lblTipoGrafica.TabIndex = 10;
            lblTipoGrafica.Text = "Tipo gráfica:";
            //
            // cmbTipoGrafica
            //
            cmbTipoGrafica.Location = new Point(90, 52);
            cmbTipoGrafica.Name = "cmbTipoGrafica";
            cmbTipoGrafica.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbTipoGrafica.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cmbTipoGrafica.Size = new Size(145, 20);
            cmbTipoGrafica.TabIndex = 11;
            //
            // btnConsultar
            //
            btnConsultar.Location = new Point(250, 52);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(130, 28);
            btnConsultar.TabIndex = 12;
            btnConsultar.Text = "Consultar";
            btnConsultar.Click += btnConsultar_Click;
            //
            // btnExportar
            //
            btnExportar.Location = new Point(390, 52);
            btnExportar.Name = "btnExportar";
            btnExportar.Size = new Size(130, 28);
            btnExportar.TabIndex = 13;
            btnExportar.Text = "Exportar Excel";
            btnExportar.Click += btnExportar_Click;
            //
            // btnExportarPdf
            //
            btnExportarPdf.Location = new Point(530, 52);
            btnExportarPdf.Name = "btnExportarPdf";
            btnExportarPdf.Size = new Size(120, 28);
            btnExportarPdf.TabIndex = 15;
            btnExportarPdf.Text = "Exportar PDF";
            btnExportarPdf.Click += btnExportarPdf_Click;
            //
            // btnEnviarCorreo
            //
            btnEnviarCorreo.Location = new Point(660, 52);
            btnEnviarCorreo.Name = "btnEnviarCorreo";
            btnEnviarCorreo.Size = new Size(140, 28);
            btnEnviarCorreo.TabIndex = 16;
            btnEnviarCorreo.Text = "Enviar por correo";
            btnEnviarCorreo.Click += btnEnviarCorreo_Click;
            //
            // btnCerrar
            //
            btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnCerrar.Location = new Point(1070, 52);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(120, 28);
            btnCerrar.TabIndex = 14;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // splitContainerControl1
            //
            splitContainerControl1.Panel1.Controls.Add(groupControl1);
            splitContainerControl1.Panel1.Text = "Panel1";
            splitContainerControl1.Panel2.Controls.Add(groupControl2);
            splitContainerControl1.Panel2.Text = "Panel2";
            splitContainerControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            splitContainerControl1.Location = new Point(0, 84);
            splitContainerControl1.Name = "splitContainerControl1";
            splitContainerControl1.Size = new Size(1200, 496);
            splitContainerControl1.SplitterPosition = 500;
            splitContainerControl1.TabIndex = 1;
            //
            // groupControl1
            //
            groupControl1.Controls.Add(gridControl1);
            groupControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            groupControl1.Location = new Point(0, 0);
            groupControl1.Name = "groupControl1";
            groupControl1.Size = new Size(500, 496);
            groupControl1.TabIndex = 0;
            groupControl1.Text = "Precio vs Costo — Detalle de Artículos";
            //
            // gridControl1
            //
            gridControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            gridControl1.Location = new Point(2, 23);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new Size(496, 471);
            gridControl1.TabIndex = 0;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            //
            // gridView1
            //
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsView.ShowGroupPanel = false;
            //
            // groupControl2
            //
            groupControl2.Controls.Add(chartControl1);
            groupControl2.Dock = System.Windows.Forms.DockStyle.Fill;
            groupControl2.Location = new Point(0, 0);
            groupControl2.Name = "groupControl2";
            groupControl2.Size = new Size(690, 496);
            groupControl2.TabIndex = 0;
            groupControl2.Text = "Gráfica de Precio vs Costo";
            //
            // chartControl1
            //
            chartControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            chartControl1.Legend.Name = "Default Legend";
            chartControl1.Location = new Point(2, 23);
            chartControl1.Name = "chartControl1";
            chartControl1.SeriesSerializable = new Series[0];
            chartControl1.Size = new Size(686, 471);
            chartControl1.TabIndex = 0;
            //
            // barManager1
            //
            barManager1.Bars.AddRange(new Bar[] { bar1 });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new BarItem[] { labelInfo });
            barManager1.MaxItemId = 1;
            barManager1.StatusBar = bar1;
            //
            // bar1
            //
            bar1.BarName = "Status bar";
            bar1.CanDockStyle = BarCanDockStyle.Bottom;
            bar1.DockCol = 0;
            bar1.DockRow = 0;
            bar1.DockStyle = BarDockStyle.Bottom;
            bar1.LinksPersistInfo.AddRange(new LinkPersistInfo[] { new LinkPersistInfo(labelInfo) });
            bar1.OptionsBar.AllowQuickCustomization = false;
            bar1.OptionsBar.DrawDragBorder = false;
            bar1.OptionsBar.UseWholeRow = true;
            bar1.Text = "Status bar";
            //
            // labelInfo
            //
            labelInfo.Caption = "Seleccione filtros y presione Consultar";
            labelInfo.Id = 0;
            labelInfo.Name = "labelInfo";
            //
            // barDockControlTop
            //
            barDockControlTop.CausesValidation = false;
            barDockControlTop.Dock = System.Windows.Forms.DockStyle.Top;
            barDockControlTop.Location = new Point(0, 0);
            barDockControlTop.Manager = barManager1;
            barDockControlTop.Size = new Size(1200, 0);
            //
            // barDockControlBottom
            //
            barDockControlBottom.CausesValidation = false;
            barDockControlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            barDockControlBottom.Location = new Point(0, 580);
            barDockControlBottom.Manager = barManager1;
            barDockControlBottom.Size = new Size(1200, 26);
            //
            // barDockControlLeft
            //
            barDockControlLeft.CausesValidation = false;
            barDockControlLeft.Dock = System.Windows.Forms.DockStyle.Left;
            barDockControlLeft.Location = new Point(0, 0);
            barDockControlLeft.Manager = barManager1;
            barDockControlLeft.Size = new Size(0, 606);
            //
            // barDockControlRight
            //
            barDockControlRight.CausesValidation = false;
            barDockControlRight.Dock = System.Windows.Forms.DockStyle.Right;
            barDockControlRight.Location = new Point(1200, 0);
            barDockControlRight.Manager = barManager1;
            barDockControlRight.Size = new Size(0, 606);
            //
            // EstadisticaMargenFrm
            //
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new Size(1200, 606);
            Controls.Add(splitContainerControl1);
            Controls.Add(panelControl1);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Name = "EstadisticaMargenFrm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Estadística: Precio vs Costo";
            ((System.ComponentModel.ISupportInitialize)panelControl1).EndInit();
            panelControl1.ResumeLayout(false);
            panelControl1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cmbTipoGrafica.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpTienda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpFamilia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpSubfamilia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpCategoria.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpArticulo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1.Panel1).EndInit();
            splitContainerControl1.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1.Panel2).EndInit();
            splitContainerControl1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainerControl1).EndInit();
            splitContainerControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)groupControl1).EndInit();
            groupControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ((System.ComponentModel.ISupportInitialize)groupControl2).EndInit();
            groupControl2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)chartControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
