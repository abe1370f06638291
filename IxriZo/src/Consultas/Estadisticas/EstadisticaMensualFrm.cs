/*
 * Builds a monthly sales statistics screen for a chosen year and month. Pressing Consultar opens a
 * connection and builds a schema map of table and column names. It then runs parameterized queries
 * over non-cancelled sales to fill the daily grid and chart, the month summary boxes, the grouped
 * tab and the top-items tab, in that order. The optional family, subfamily, category and article
 * lookups become SQL conditions through ConstruirFiltroArticulo, and AgregarParametrosFiltro must
 * add the matching parameters to every command that uses them. When a separator other than the
 * first entry is chosen, pivot helpers may replace the plain grids. The period and filters of the
 * last query are stored in the _ag* fields, so the grouping UI can rerun its query later without
 * reading the controls again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraCharts;
using IxriZo.Reportes;
using IxriZo.Helpers;
using ConfigHorario = IxriZo.Configuracion.HorarioSistema;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Estadisticas
{
    public class EstadisticaMensualFrm : XtraForm
    {
        /// <summary>
        /// Created in the constructor over gridControlFamilias with RecargarAgrupador as its
        /// callback. Its Agrupador and CatalogoExt values pick the grouping used by the grouped
        /// query.
        /// </summary>
        private readonly EstadisticasAgrupador.UI _agrupUI;
        /// <summary>
        /// Stays null until CargarEstadisticas stores a schema. Both RecargarAgrupador and
        /// CargarEstadisticasPorAgrupador return early while it is null, so the grouping UI does
        /// nothing before the first query.
        /// </summary>
        private EstadisticasSchemaHelper.SchemaMap _agSchema;
        /// <summary>
        /// Year and month of the last query. A regrouping uses these instead of the combos, so it
        /// keeps the same period as the other tabs even if the combos changed since.
        /// </summary>
        private int _agAnio, _agMes;
        /// <summary>
        /// Filter ids captured together with the period; null means that level is not filtered.
        /// </summary>
        private int? _agF, _agSf, _agC, _agArt;
        // Selector de tiendas (DataScope). Creado en el Load, tras
        // InitializeComponent(), para no interferir con el diseñador.
        private CheckedComboBoxEdit? _lkpTiendas;
        /// <summary>
        /// Designer component container; Dispose releases it only when it was created.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;

        /// <summary>
        /// InitializeComponent must run first, because every later call reads or wires designer
        /// controls. The combos are filled before any query can run, and the three lookup handlers
        /// are attached here.
        /// </summary>
        public EstadisticaMensualFrm()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            InicializarComboAnio();
            InicializarComboMes();
            InicializarSeparador();
            Load += EstadisticaMensualFrm_Load;
            lkpFamilia.EditValueChanged += lkpFamilia_EditValueChanged;
            lkpSubfamilia.EditValueChanged += lkpSubfamilia_EditValueChanged;
            lkpCategoria.EditValueChanged += lkpCategoria_EditValueChanged;
            // Montar receives RecargarAgrupador as its callback. Until a query has set _agSchema,
            // that callback is a no-op.
            _agrupUI = EstadisticasAgrupador.Montar(gridControlFamilias, RecargarAgrupador);
        }

        /// <summary>
        /// Attaches the store selector and then loads the filter lookups. A query run afterwards
        /// reads _lkpTiendas when it applies the store filter.
        /// </summary>
        private void EstadisticaMensualFrm_Load(object? sender, EventArgs e)
        {
            // DataScope: tras InitializeComponent (en el ctor).
            _lkpTiendas = FiltroTiendas.Adjuntar(this);
            // Loads families, subfamilies and categories before articles, because CargarArticulos
            // narrows its list by the current values of those three lookups.
            InicializarFiltros();
        }

        /// <summary>
        /// Lists five years in descending order, starting from the year of ConfigHorario.Ahora().
        /// For a current year Y the items are Y, Y-1, Y-2, Y-3 and Y-4, and index 0 selects Y.
        /// </summary>
        private void InicializarComboAnio()
        {
            // The year comes from ConfigHorario.Ahora() rather than directly from the system
            // clock.
            int añoActual = ConfigHorario.Ahora().Year;
            for (int i = 0; i < 5; i++)
                cmbAnio.Properties.Items.Add(añoActual - i);
            cmbAnio.SelectedIndex = 0;
        }

        private void InicializarComboMes()
        {
            cmbMes.Properties.Items.AddRange(new[] { "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" });
            cmbMes.SelectedIndex = ConfigHorario.Ahora().Month - 1;
        }

        /// <summary>
        /// Index 0, "(Sin separador)", means no separator, and SeparadorActual turns it into "".
        /// Every other entry's text is passed unchanged to the pivot and separator helpers, so
        /// renaming an item changes what they receive.
        /// </summary>
        private void InicializarSeparador()
        {
            cmbSeparador.Properties.Items.AddRange(new[] { "(Sin separador)", "Tienda", "Almacén", "Caja", "Cajero", "Vendedor", "Categoría", "Familia", "Subfamilia" });
            cmbSeparador.SelectedIndex = 0;
        }

        /// <summary>
        /// A negative index means no item is selected. The query runs only when both combos have a
        /// selection.
        /// </summary>
        private void btnConsultar_Click(object? sender, EventArgs e)
        {
            if (cmbAnio.SelectedIndex < 0 || cmbMes.SelectedIndex < 0)
            {
                XtraMessageBox.Show("Seleccione año y mes.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            CargarEstadisticas();
        }

        /// <summary>
        /// Fills every tab from one query run. The daily, pivot and summary steps share one
        /// connection. The separator series, the grouped query and the top-items query each open
        /// their own connection. An exception raised directly in this body skips the remaining
        /// steps and is shown to the user. The grouped and top-items loaders catch their own
        /// errors.
        /// </summary>
        private void CargarEstadisticas()
        {
            try
            {
                using var conn = SqlConnectionFactory.OpenNew();
                // Table and column names from the schema map are spliced into the SQL inside
                // brackets. All user values (year, month and filter ids) travel as parameters.
                var schema = EstadisticasSchemaHelper.Build(conn);

                // DataScope: tiendas a consultar.
                if (FiltroTiendas.AvisarSiNiega(this, FiltroTiendas.Aplicar(schema, _lkpTiendas)))
                {
                    // When the store filter denies the query, only the daily grid is cleared. The
                    // method then returns, so the other tabs keep their previous results.
                    gridControl1.DataSource = null;
                    return;
                }

                // EditValue holds the integer year added in InicializarComboAnio, while the month
                // number is derived from the list position.
                int anio = Convert.ToInt32(cmbAnio.EditValue);
                int mes = cmbMes.SelectedIndex + 1;

                int? idFamilia = Val(lkpFamilia.EditValue);
                int? idSubfamilia = Val(lkpSubfamilia.EditValue);
                int? idCategoria = Val(lkpCategoria.EditValue);
                int? idArticulo = Val(lkpArticulo.EditValue);

                // The alias "a" must match the alias given to the articles table in each query
                // that uses this filter.
                string filtroArticulo = ConstruirFiltroArticulo(schema, "a", idFamilia, idSubfamilia, idCategoria, idArticulo);
                // The article filter is wrapped in EXISTS over the sale's detail lines. A sale
                // then stays a single row even when several of its lines match, so COUNT and SUM
                // work per sale and not per matching line. With no filters the string is empty and
                // adds nothing to the query.
                string filtroArtSql = string.IsNullOrWhiteSpace(filtroArticulo)
                    ? ""
                    : $@"
AND EXISTS (
    SELECT 1 FROM [{schema.DetalleTable}] dv
    INNER JOIN [{schema.ArticulosTable}] a ON dv.[{schema.DetalleArticuloIdCol}] = a.[{schema.ArticulosIdCol}]
    WHERE dv.[{schema.DetalleVentaIdCol}] = v.[{schema.VentasIdCol}]
      AND {filtroArticulo})";

                // Groups the month's sales by day of the month, so days without sales produce no
                // row. For example, sales only on days 1 and 3 give two rows. The aliases Dia and
                // TotalVentas are what the chart's fallback series binds to.
                string querySql = $@"
SELECT DAY(v.[{schema.VentasFechaCol}]) AS Dia,
       COUNT(v.[{schema.VentasIdCol}])  AS NumeroVentas,
       SUM(v.[{schema.VentasTotalCol}]) AS TotalVentas,
       AVG(v.[{schema.VentasTotalCol}]) AS PromedioTicket
FROM [{schema.VentasTable}] v
WHERE YEAR(v.[{schema.VentasFechaCol}]) = @Anio
  AND MONTH(v.[{schema.VentasFechaCol}]) = @Mes
  AND {schema.VentasNoCancelCondition}
  {filtroArtSql}
GROUP BY DAY(v.[{schema.VentasFechaCol}])
ORDER BY DAY(v.[{schema.VentasFechaCol}])";

                var dt = new System.Data.DataTable();
                using (var cmd = new SqlCommand(querySql, conn))
                {
                    cmd.Parameters.AddWithValue("@Anio", anio);
                    cmd.Parameters.AddWithValue("@Mes", mes);
                    // The placeholders in filtroArtSql exist only for ids that have a value, and
                    // this call adds exactly those parameters, because both decide with the same
                    // HasValue checks.
                    AgregarParametrosFiltro(cmd, idFamilia, idSubfamilia, idCategoria, idArticulo);
                    dt = ConsultaSqlDiag.Llenar(cmd, "EstadisticaMensualFrm");
                }
                // The daily grid first shows the plain table. The pivot below may replace it, but
                // dt still feeds the chart fallback and the day count in the status label.
                gridControl1.DataSource = dt;
                GridViewHelper.AnchoFijoScrollLateral(gridView1);
                GridViewHelper.AplicarTodasMejoras(gridView1);

                // Pivote por separador: pestaña Ventas Diarias
                string lado0 = SeparadorActual();
                if (!string.IsNullOrEmpty(lado0))
                {
                    // The day expression is passed as two separate arguments and the column is
                    // labelled "Día". The period condition matches the plain query, and the
                    // callback adds @Anio and @Mes to the pivot's own command. If the pivot
                    // returns null, the plain table stays in the grid.
                    var pv = EstadisticasPivote.VentasDiarias(conn, schema, lado0, "DAY(v.[" + schema.VentasFechaCol + "])", "DAY(v.[" + schema.VentasFechaCol + "])", "Día",
                        $"YEAR(v.[{schema.VentasFechaCol}]) = @Anio AND MONTH(v.[{schema.VentasFechaCol}]) = @Mes",
                        cmd => { cmd.Parameters.AddWithValue("@Anio", anio); cmd.Parameters.AddWithValue("@Mes", mes); },
                        idFamilia, idSubfamilia, idCategoria, idArticulo);
                    if (pv is not null) { gridControl1.DataSource = pv.Value.dt; EstadisticasPivote.AplicarFormatos(gridView1, pv.Value.formatos); }
                }

                // Returns one row of aggregates for the whole month with the same filters.
                // COUNT(DISTINCT) on the customer column skips NULL customer ids.
                string statsSql = $@"
SELECT COUNT(v.[{schema.VentasIdCol}])          AS TotalVentas,
       SUM(v.[{schema.VentasTotalCol}])          AS MontoTotal,
       AVG(v.[{schema.VentasTotalCol}])          AS TicketPromedio,
       MAX(v.[{schema.VentasTotalCol}])          AS VentaMaxima,
       MIN(v.[{schema.VentasTotalCol}])          AS VentaMinima,
       SUM(v.[{schema.VentasSubtotalCol}])       AS TotalSubtotal,
       SUM(v.[{schema.VentasImpuestoCol}])       AS TotalIVA,
       COUNT(DISTINCT v.[{schema.VentasClienteIdCol}]) AS ClientesUnicos
FROM [{schema.VentasTable}] v
WHERE YEAR(v.[{schema.VentasFechaCol}]) = @Anio
  AND MONTH(v.[{schema.VentasFechaCol}]) = @Mes
  AND {schema.VentasNoCancelCondition}
  {filtroArtSql}";

                using (var cmd2 = new SqlCommand(statsSql, conn))
                {
                    cmd2.Parameters.AddWithValue("@Anio", anio);
                    cmd2.Parameters.AddWithValue("@Mes", mes);
                    AgregarParametrosFiltro(cmd2, idFamilia, idSubfamilia, idCategoria, idArticulo);
                    using var reader = cmd2.ExecuteReader();
                    if (reader.Read())
                    {
                        // With no matching sales the row is still returned, with COUNT 0 and NULL
                        // sums. Fmt shows those NULLs as $0.00.
                        txtTotalVentas.Text = reader["TotalVentas"].ToString();
                        txtMontoTotal.Text = Fmt(reader["MontoTotal"]);
                        txtTicketPromedio.Text = Fmt(reader["TicketPromedio"]);
                        txtVentaMaxima.Text = Fmt(reader["VentaMaxima"]);
                        txtVentaMinima.Text = Fmt(reader["VentaMinima"]);
                        txtClientesUnicos.Text = reader["ClientesUnicos"].ToString();
                    }
                }

                // Returns null when no separator is chosen, when the separator is unavailable, or
                // when its query finds no rows. In each of those cases CargarGrafica draws the
                // single daily series instead.
                var dtSerie = CargarDatosSeparador(schema, anio, mes, idFamilia, idSubfamilia, idCategoria, idArticulo);
                CargarGrafica(dt, dtSerie);

                // The snapshot must be stored before CargarEstadisticasPorAgrupador runs, because
                // that method reads only these fields and not the controls.
                _agSchema = schema; _agAnio = anio; _agMes = mes;
                _agF = idFamilia; _agSf = idSubfamilia; _agC = idCategoria; _agArt = idArticulo;
                CargarEstadisticasPorAgrupador();

                CargarTopArticulos(anio, mes, schema, idFamilia, idSubfamilia, idCategoria, idArticulo);

                // The count comes from the plain daily table, so it is the number of days with
                // sales even when the grid shows a pivot.
                labelInfo.Caption = $"Estadísticas: {cmbMes.Text} {anio} — {dt.Rows.Count} días con ventas";
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show($"Error al cargar estadísticas: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Maps index 0, or no selection, to "". Any other index maps to the item text; for
        /// example, index 2 gives "Almacén".
        /// </summary>
        private string SeparadorActual() => cmbSeparador.SelectedIndex <= 0 ? "" : cmbSeparador.EditValue?.ToString() ?? "";

        /// <summary>
        /// Loads the multi-series data behind the chart when a separator is chosen. It returns null
        /// if there is no separator, if the SQL builder returns an empty string, or if the query
        /// finds no rows.
        /// </summary>
        private DataTable? CargarDatosSeparador(EstadisticasSchemaHelper.SchemaMap schema, int anio, int mes,
            int? idFamilia, int? idSubfamilia, int? idCategoria, int? idArticulo)
        {
            var lado = SeparadorActual();
            if (string.IsNullOrEmpty(lado)) return null;

            string dia = "DAY(v.[" + schema.VentasFechaCol + "])";
            string periodoCond = $"YEAR(v.[{schema.VentasFechaCol}]) = @Anio AND MONTH(v.[{schema.VentasFechaCol}]) = @Mes";
            // Both day arguments get the same DAY expression. An empty result string is treated as
            // the separator being unavailable, and the user is told so.
            string sql = EstadisticasSchemaHelper.BuildSeparadorSQL(schema, lado, dia, dia, periodoCond, idFamilia, idSubfamilia, idCategoria, idArticulo);
            if (string.IsNullOrEmpty(sql))
            {
                XtraMessageBox.Show($"El separador '{lado}' no está disponible porque la tabla de ventas no contiene la columna requerida.", "Separador no disponible", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }

            var dt = new System.Data.DataTable();
            using var conn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Anio", anio);
            cmd.Parameters.AddWithValue("@Mes", mes);
            AgregarParametrosFiltro(cmd, idFamilia, idSubfamilia, idCategoria, idArticulo);
            dt = ConsultaSqlDiag.Llenar(cmd, "EstadisticaMensualFrm");
            // An empty table is turned into null, so the caller falls back to the daily chart.
            return dt.Rows.Count > 0 ? dt : null;
        }

        /// <summary>
        /// Clears the data source, SeriesDataMember and the series list before binding. This keeps
        /// a previous query's template binding from mixing with a newly added series.
        /// </summary>
        private void CargarGrafica(DataTable dtDias, DataTable? dtSerie)
        {
            chartControl1.DataSource = null;
            chartControl1.SeriesDataMember = "";
            chartControl1.Series.Clear();

            if (dtSerie != null && dtSerie.Rows.Count > 0)
            {
                // In template mode the chart creates one line per distinct value of column Serie,
                // with Eje on the X axis and TotalVentas on the Y axis. The separator SQL must
                // return those three column names.
                chartControl1.DataSource = dtSerie;
                chartControl1.SeriesDataMember = "Serie";
                chartControl1.SeriesTemplate.ArgumentDataMember = "Eje";
                chartControl1.SeriesTemplate.ValueDataMembers.AddRange(new[] { "TotalVentas" });
                chartControl1.SeriesTemplate.ChangeView(ViewType.Line);
                chartControl1.SeriesTemplate.LabelsVisibility = DevExpress.Utils.DefaultBoolean.False;
            }
            else
            {
                // The fallback series binds the Dia and TotalVentas aliases of the daily query, so
                // renaming those aliases in querySql would leave the chart empty.
                var s = new Series("Ventas Diarias", ViewType.Line) { ArgumentDataMember = "Dia", DataSource = dtDias };
                s.ValueDataMembers.AddRange(new[] { "TotalVentas" });
                s.LabelsVisibility = DevExpress.Utils.DefaultBoolean.False;
                s.Label.TextPattern = "${V:N0}";
                chartControl1.Series.Add(s);
            }

            // Axis titles are set only when the diagram is an XY diagram.
            if (chartControl1.Diagram is DevExpress.XtraCharts.XYDiagram d)
            {
                d.AxisX.Title.Text = "Día del Mes"; d.AxisX.Title.Visibility = DevExpress.Utils.DefaultBoolean.True;
                d.AxisY.Title.Text = "Monto Total ($)"; d.AxisY.Title.Visibility = DevExpress.Utils.DefaultBoolean.True;
            }
        }

        /// <summary>
        /// Callback for the grouping UI. It ignores calls made before any query has stored a
        /// schema.
        /// </summary>
        private void RecargarAgrupador() { if (_agSchema == null) return; CargarEstadisticasPorAgrupador(); }

        /// <summary>
        /// Counts detail lines and sums quantity and line total for each group, ordered by total
        /// amount descending. A non-null pivot result takes precedence and returns early.
        /// Exceptions leave the grid as it was.
        /// </summary>
        private void CargarEstadisticasPorAgrupador()
        {
            if (_agSchema == null) return;
            try
            {
                var schema = _agSchema;
                // The helper returns the select list, any extra joins and the GROUP BY expression
                // for the grouping currently chosen in _agrupUI.
                var (selectCol, joinExtra, groupExpr) = EstadisticasAgrupador.Sql(schema, _agrupUI.Agrupador, _agrupUI.CatalogoExt);

                string filtroArt = ConstruirFiltroArticulo(schema, "a", _agF, _agSf, _agC, _agArt);
                // A plain AND is enough here, because the articles table is already inner-joined
                // per detail line. No EXISTS wrapper is needed in this query.
                string filtroArtSql = string.IsNullOrWhiteSpace(filtroArt) ? "" : "AND " + filtroArt;

                string sql = $@"
SELECT {selectCol},
       COUNT(dv.[{schema.DetalleIdCol}])     AS Partidas,
       SUM(dv.[{schema.DetalleCantidadCol}]) AS CantidadVendida,
       SUM(dv.[{schema.DetalleTotalCol}])    AS MontoTotal
FROM [{schema.DetalleTable}] dv
INNER JOIN [{schema.VentasTable}]   v ON dv.[{schema.DetalleVentaIdCol}]    = v.[{schema.VentasIdCol}]
INNER JOIN [{schema.ArticulosTable}] a ON dv.[{schema.DetalleArticuloIdCol}] = a.[{schema.ArticulosIdCol}]
{joinExtra}
WHERE YEAR(v.[{schema.VentasFechaCol}])  = @Anio
  AND MONTH(v.[{schema.VentasFechaCol}]) = @Mes
  AND {schema.VentasNoCancelCondition}
  {filtroArtSql}
GROUP BY {groupExpr}
ORDER BY SUM(dv.[{schema.DetalleTotalCol}]) DESC";

                using var conn = SqlConnectionFactory.OpenNew();

                // Pivote por separador: por agrupador
                {
                    var lado = SeparadorActual();
                    if (!string.IsNullOrEmpty(lado))
                    {
                        // Builds the pivot for the chosen grouping from the stored period and
                        // filters. The callback adds @Anio and @Mes from the snapshot, not from
                        // the combos.
                        var pv = EstadisticasPivote.Agrupador(conn, schema, lado, _agrupUI.Agrupador,
                            $"YEAR(v.[{schema.VentasFechaCol}]) = @Anio AND MONTH(v.[{schema.VentasFechaCol}]) = @Mes",
                            cmd => { cmd.Parameters.AddWithValue("@Anio", _agAnio); cmd.Parameters.AddWithValue("@Mes", _agMes); },
                            _agF, _agSf, _agC, _agArt, _agrupUI.CatalogoExt);
                        if (pv is not null)
                        {
                            gridControlFamilias.DataSource = pv.Value.dt;
                            EstadisticasPivote.AplicarFormatos(gridViewFamilias, pv.Value.formatos);
                            // After a pivot, Pintar is called with null. The plain path below
                            // calls it with the filled table.
                            EstadisticasAgrupador.Pintar(_agrupUI, null);
                            return;
                        }
                    }
                }

                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@Anio", _agAnio);
                cmd.Parameters.AddWithValue("@Mes", _agMes);
                AgregarParametrosFiltro(cmd, _agF, _agSf, _agC, _agArt);

                var dt = new System.Data.DataTable();
                {
                    // The plain path binds the table first and then applies the grouping column
                    // setup and the fixed-width, side-scroll layout.
                    dt = ConsultaSqlDiag.Llenar(cmd, "EstadisticaMensualFrm");
                    gridControlFamilias.DataSource = dt;
                    EstadisticasAgrupador.ConfigurarColumnas(gridViewFamilias);
                    GridViewHelper.AnchoFijoScrollLateral(gridViewFamilias);
                    EstadisticasAgrupador.Pintar(_agrupUI, dt);
                }
            }
            catch (Exception) { /* silencioso */ }
        }

        /// <summary>
        /// Fills the top-items tab. The query text comes from TopArticulosEstadisticaSql.Mensual
        /// with the AND-style filter, plus a flag from PiezasVendidasSql.UsarVista that is checked
        /// on this connection. A pivot result, when present, replaces the plain table. Errors are
        /// shown in a message box.
        /// </summary>
        private void CargarTopArticulos(int anio, int mes, EstadisticasSchemaHelper.SchemaMap schema,
            int? idFamilia, int? idSubfamilia, int? idCategoria, int? idArticulo)
        {
            try
            {
                string filtroArticulo = ConstruirFiltroArticulo(schema, "a", idFamilia, idSubfamilia, idCategoria, idArticulo);
                // The AND form is used here, like in the grouped query, not the EXISTS form.
                string filtroArtSql = string.IsNullOrWhiteSpace(filtroArticulo) ? "" : "AND " + filtroArticulo;

                using var conn = SqlConnectionFactory.OpenNew();
                string querySql = TopArticulosEstadisticaSql.Mensual(schema, filtroArtSql, PiezasVendidasSql.UsarVista(conn));

                // Pivote por separador: Top Artículos
                {
                    var lado = SeparadorActual();
                    if (!string.IsNullOrEmpty(lado))
                    {
                        var pv = EstadisticasPivote.TopArticulos(conn, schema, lado,
                            $"YEAR(v.[{schema.VentasFechaCol}]) = @Anio AND MONTH(v.[{schema.VentasFechaCol}]) = @Mes",
                            cmd => { cmd.Parameters.AddWithValue("@Anio", anio); cmd.Parameters.AddWithValue("@Mes", mes); },
                            idFamilia, idSubfamilia, idCategoria, idArticulo);
                        if (pv is not null)
                        {
                            gridControlTop.DataSource = pv.Value.dt;
                            EstadisticasPivote.AplicarFormatos(gridViewTop, pv.Value.formatos);
                            return;
                        }
                    }
                }

                using var cmd = new SqlCommand(querySql, conn);
                cmd.Parameters.AddWithValue("@Anio", anio);
                cmd.Parameters.AddWithValue("@Mes", mes);
                // The same filter ids are added as parameters, so the placeholders inside querySql
                // resolve.
                AgregarParametrosFiltro(cmd, idFamilia, idSubfamilia, idCategoria, idArticulo);

                var dt = new System.Data.DataTable();
                {
                    dt = ConsultaSqlDiag.Llenar(cmd, "EstadisticaMensualFrm");
                    gridControlTop.DataSource = dt;
                    // TitularPiezas is applied only on the plain path. The pivot path uses its own
                    // formats instead.
                    TopArticulosEstadisticaSql.TitularPiezas(gridViewTop);
                    GridViewHelper.AnchoFijoScrollLateral(gridViewTop);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show($"Error top artículos: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Exports only gridView1, which is the daily grid in whatever form it has: plain or pivot.
        /// The suggested file name is built from the month text and the year.
        /// </summary>
        private void btnExportar_Click(object? sender, EventArgs e)
        {
            try
            {
                using var s = new SaveFileDialog
                {
                    Filter = "Excel Files|*.xlsx",
                    FileName = $"EstadisticaMensual_{cmbMes.Text}_{cmbAnio.EditValue}.xlsx"
                };
                if (s.ShowDialog() == DialogResult.OK)
                {
                    gridView1.ExportToXlsx(s.FileName);
                    XtraMessageBox.Show("Datos exportados exitosamente.", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show($"Error al exportar: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The button is disabled while the send runs. The finally block re-enables it whether the
        /// send succeeds or throws. Progress messages from the helper go to the status bar label.
        /// </summary>
        private async void btnEnviarCorreo_Click(object? sender, EventArgs e)
        {
            // RowCount is 0 before any query and when the chosen month had no sales.
            if (gridView1.RowCount == 0)
            {
                XtraMessageBox.Show("Primero consulte los datos antes de enviar por correo.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnEnviarCorreo.Enabled = false;
            try
            {
                await EstadisticasEmailHelper.EnviarReporteAsync(
                    titulo: $"Estadísticas Mensuales — {cmbMes.Text} {cmbAnio.EditValue}",
                    nombreBase: $"EstadisticaMensual_{cmbMes.Text}_{cmbAnio.EditValue}",
                    tipoDocumento: "EstadisticaMensual",
                    gridView: gridView1,
                    gridControl: gridControl1,
                    charts: new[] { chartControl1 },
                    actualizarStatus: s => labelInfo.Caption = s);
            }
            finally
            {
                btnEnviarCorreo.Enabled = true;
            }
        }

        private void btnCerrar_Click(object? sender, EventArgs e) => Close();

        /// <summary>
        /// This connection is used only to build the schema map, while each loader opens its own
        /// connection. A failure in any loader stops the rest and is reported once.
        /// </summary>
        private void InicializarFiltros()
        {
            try
            {
                using var conn = SqlConnectionFactory.OpenNew();
                var schema = EstadisticasSchemaHelper.Build(conn);
                CargarFamilias(schema);
                CargarSubfamilias(schema);
                CargarCategorias(schema);
                CargarArticulos(schema);
            }
            catch (Exception ex) { XtraMessageBox.Show($"Error al cargar filtros: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Id and Nombre are sorted by name (ORDER BY 2 refers to the second column). EditValue is
        /// set to null so the lookup shows "(Todas)".
        /// </summary>
        private void CargarFamilias(EstadisticasSchemaHelper.SchemaMap schema)
        {
            var dt = new System.Data.DataTable();
            using var conn = SqlConnectionFactory.OpenNew();
            var sql = $"SELECT f.[{schema.FamiliasIdCol}] AS Id, f.[{schema.FamiliasDescripcionCol}] AS Nombre FROM [{schema.FamiliasTable}] f ORDER BY 2";
            new SqlDataAdapter(sql, conn).Fill(dt);
            lkpFamilia.Properties.DataSource = dt; lkpFamilia.Properties.DisplayMember = "Nombre"; lkpFamilia.Properties.ValueMember = "Id";
            lkpFamilia.EditValue = null;
        }

        private void CargarSubfamilias(EstadisticasSchemaHelper.SchemaMap schema)
        {
            var dt = new System.Data.DataTable();
            using var conn = SqlConnectionFactory.OpenNew();
            var sql = $"SELECT sf.[{schema.SubfamiliasIdCol}] AS Id, sf.[{schema.SubfamiliasDescripcionCol}] AS Nombre FROM [{schema.SubfamiliasTable}] sf ORDER BY 2";
            new SqlDataAdapter(sql, conn).Fill(dt);
            lkpSubfamilia.Properties.DataSource = dt; lkpSubfamilia.Properties.DisplayMember = "Nombre"; lkpSubfamilia.Properties.ValueMember = "Id";
            lkpSubfamilia.EditValue = null;
        }

        private void CargarCategorias(EstadisticasSchemaHelper.SchemaMap schema)
        {
            var dt = new System.Data.DataTable();
            using var conn = SqlConnectionFactory.OpenNew();
            var sql = $"SELECT c.[{schema.CategoriasIdCol}] AS Id, c.[{schema.CategoriasDescripcionCol}] AS Nombre FROM [{schema.CategoriasTable}] c ORDER BY 2";
            new SqlDataAdapter(sql, conn).Fill(dt);
            lkpCategoria.Properties.DataSource = dt; lkpCategoria.Properties.DisplayMember = "Nombre"; lkpCategoria.Properties.ValueMember = "Id";
            lkpCategoria.EditValue = null;
        }

        private void CargarArticulos(EstadisticasSchemaHelper.SchemaMap schema)
        {
            int? idFamilia = Val(lkpFamilia.EditValue);
            int? idSubfamilia = Val(lkpSubfamilia.EditValue);
            int? idCategoria = Val(lkpCategoria.EditValue);

            string sql = $@"
SELECT a.[{schema.ArticulosIdCol}] AS Id, a.[{schema.ArticulosNombreCol}] AS Nombre
FROM [{schema.ArticulosTable}] a
WHERE (@F IS NULL OR a.[{schema.ArticulosFamiliaIdCol}]    = @F)
  AND (@S IS NULL OR a.[{schema.ArticulosSubfamiliaIdCol}] = @S)
  AND (@C IS NULL OR a.[{schema.ArticulosCategoriaIdCol}]  = @C)
ORDER BY 2";

            using var conn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@F", (object?)idFamilia ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@S", (object?)idSubfamilia ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@C", (object?)idCategoria ?? DBNull.Value);

            var dt = new System.Data.DataTable();
            dt = ConsultaSqlDiag.Llenar(cmd, "EstadisticaMensualFrm");
            // The current article stays selected if its Id still appears in the new list.
            // Otherwise the article lookup is cleared.
            var cur = lkpArticulo.EditValue;
            lkpArticulo.Properties.DataSource = dt; lkpArticulo.Properties.DisplayMember = "Nombre"; lkpArticulo.Properties.ValueMember = "Id";
            lkpArticulo.EditValue = (cur is not null && dt.Select($"Id = {cur}").Length > 0) ? cur : null;
        }

        /// <summary>
        /// Reloads the article list when the family changes. The subfamily and category handlers
        /// below do the same for their own lookups.
        /// </summary>
        private void lkpFamilia_EditValueChanged(object? sender, EventArgs e)
        {
            // Durante la inicialización (antes de que el form tenga handle)
            // no se recargan los artículos.
            if (!IsHandleCreated) return;
            try
            {
                using var conn = SqlConnectionFactory.OpenNew();
                var schema = EstadisticasSchemaHelper.Build(conn);
                CargarArticulos(schema);
            }
            catch (Exception ex) { AppLogger.Debug($"[EstadisticaMensualFrm] {ex.Message}"); }
        }

        private void lkpSubfamilia_EditValueChanged(object? sender, EventArgs e)
        {
            // Same guard and reload as the family handler. Errors are only logged at debug level.
            if (!IsHandleCreated) return;
            try
            {
                using var conn = SqlConnectionFactory.OpenNew();
                var schema = EstadisticasSchemaHelper.Build(conn);
                CargarArticulos(schema);
            }
            catch (Exception ex) { AppLogger.Debug($"[EstadisticaMensualFrm] {ex.Message}"); }
        }

        private void lkpCategoria_EditValueChanged(object? sender, EventArgs e)
        {
            // Same guard and reload as the family handler. Errors are only logged at debug level.
            if (!IsHandleCreated) return;
            try
            {
                using var conn = SqlConnectionFactory.OpenNew();
                var schema = EstadisticasSchemaHelper.Build(conn);
                CargarArticulos(schema);
            }
            catch (Exception ex) { AppLogger.Debug($"[EstadisticaMensualFrm] {ex.Message}"); }
        }

        /// <summary>
        /// NULL and DBNull become "$0.00". Any other value is converted to decimal and formatted as
        /// currency with two decimals, using the current culture.
        /// </summary>
        private static string Fmt(object? v) => v == null || v == DBNull.Value ? "$0.00" : Convert.ToDecimal(v).ToString("C2");
        /// <summary>
        /// Returns null for null, DBNull or text that is not an integer. An EditValue of 7 returns
        /// 7.
        /// </summary>
        private static int? Val(object? v) => v != null && v != DBNull.Value && int.TryParse(v.ToString(), out var i) ? i : (int?)null;

        private static string ConstruirFiltroArticulo(EstadisticasSchemaHelper.SchemaMap schema, string alias,
            int? idFamilia, int? idSubfamilia, int? idCategoria, int? idArticulo)
        {
            var c = new List<string>();
            if (idFamilia.HasValue)    c.Add(alias + ".[" + schema.ArticulosFamiliaIdCol    + "]    = @IdFamilia");
            if (idSubfamilia.HasValue) c.Add(alias + ".[" + schema.ArticulosSubfamiliaIdCol + "] = @IdSubfamilia");
            if (idCategoria.HasValue)  c.Add(alias + ".[" + schema.ArticulosCategoriaIdCol  + "]  = @IdCategoria");
            if (idArticulo.HasValue)   c.Add(alias + ".[" + schema.ArticulosIdCol           + "]           = @IdArticulo");
            return string.Join(" AND ", c);
        }

        /// <summary>
        /// Adds only the parameters whose placeholders ConstruirFiltroArticulo emitted. The names
        /// and the HasValue checks in the two methods must stay in step.
        /// </summary>
        private static void AgregarParametrosFiltro(SqlCommand cmd, int? idFamilia, int? idSubfamilia,
            int? idCategoria, int? idArticulo)
        {
            if (idFamilia.HasValue)    cmd.Parameters.AddWithValue("@IdFamilia",    idFamilia.Value);
            if (idSubfamilia.HasValue) cmd.Parameters.AddWithValue("@IdSubfamilia", idSubfamilia.Value);
            if (idCategoria.HasValue)  cmd.Parameters.AddWithValue("@IdCategoria",  idCategoria.Value);
            if (idArticulo.HasValue)   cmd.Parameters.AddWithValue("@IdArticulo",   idArticulo.Value);
        }

        /// <summary>
        /// Disposes the designer container only on an explicit dispose, and then lets the base form
        /// release the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Lays out the top filter panel and four tabs: daily grid plus chart, month summary boxes,
        /// top items, and grouped sales. A status bar holds labelInfo. The lookup and combo
        /// handlers are wired in the constructor, not here.
        /// </summary>
        private void InitializeComponent()
        {
            panelControl1 = new PanelControl();
            btnCerrar = new SimpleButton();
            btnEnviarCorreo = new SimpleButton();
            btnExportar = new SimpleButton();
            btnConsultar = new SimpleButton();
            cmbMes = new ComboBoxEdit();
            labelControl2 = new LabelControl();
            cmbAnio = new ComboBoxEdit();
            labelControl1 = new LabelControl();
            lblSeparador = new LabelControl();
            cmbSeparador = new ComboBoxEdit();
            lkpFamilia = new LookUpEdit();
            labelControlFiltroFamilia = new LabelControl();
            lkpSubfamilia = new LookUpEdit();
            labelControlFiltroSubfamilia = new LabelControl();
            lkpCategoria = new LookUpEdit();
            labelControlFiltroCategoria = new LabelControl();
            lkpArticulo = new LookUpEdit();
            labelControlFiltroArticulo = new LabelControl();
            xtraTabControl1 = new DevExpress.XtraTab.XtraTabControl();
            xtraTabPage1 = new DevExpress.XtraTab.XtraTabPage();
            splitContainerControl1 = new SplitContainerControl();
            groupControl1 = new GroupControl();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            groupControl2 = new GroupControl();
            chartControl1 = new ChartControl();
            xtraTabPage2 = new DevExpress.XtraTab.XtraTabPage();
            groupControl3 = new GroupControl();
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            txtClientesUnicos = new TextEdit();
            txtVentaMinima = new TextEdit();
            txtVentaMaxima = new TextEdit();
            txtTicketPromedio = new TextEdit();
            txtMontoTotal = new TextEdit();
            txtTotalVentas = new TextEdit();
            layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            xtraTabPage3 = new DevExpress.XtraTab.XtraTabPage();
            groupControl4 = new GroupControl();
            gridControlTop = new DevExpress.XtraGrid.GridControl();
            gridViewTop = new DevExpress.XtraGrid.Views.Grid.GridView();
            xtraTabPage4 = new DevExpress.XtraTab.XtraTabPage();
            groupControl5 = new GroupControl();
            gridControlFamilias = new DevExpress.XtraGrid.GridControl();
            gridViewFamilias = new DevExpress.XtraGrid.Views.Grid.GridView();
            barDockControlLeft = new BarDockControl();
            barManager1 = new BarManager();
            bar3 = new DevExpress.XtraBars.Bar();
            labelInfo = new BarStaticItem();
            barDockControlTop = new BarDockControl();
            barDockControlBottom = new BarDockControl();
            barDockControlRight = new BarDockControl();
            ((System.ComponentModel.ISupportInitialize)panelControl1).BeginInit();
            panelControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cmbMes.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbAnio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbSeparador.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpFamilia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpSubfamilia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpCategoria.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpArticulo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)xtraTabControl1).BeginInit();
            xtraTabControl1.SuspendLayout();
            xtraTabPage1.SuspendLayout();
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
            xtraTabPage2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)groupControl3).BeginInit();
            groupControl3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtClientesUnicos.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtVentaMinima.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtVentaMaxima.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtTicketPromedio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtMontoTotal.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtTotalVentas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem3).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem4).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem5).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem6).BeginInit();
            xtraTabPage3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)groupControl4).BeginInit();
            groupControl4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControlTop).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewTop).BeginInit();
            ((System.ComponentModel.ISupportInitialize)groupControl5).BeginInit();
            groupControl5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControlFamilias).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewFamilias).BeginInit();
            ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
            SuspendLayout();
            // 
            // panelControl1
            // 
            panelControl1.Controls.Add(btnCerrar);
            panelControl1.Controls.Add(btnEnviarCorreo);
            panelControl1.Controls.Add(btnExportar);
            panelControl1.Controls.Add(btnConsultar);
            panelControl1.Controls.Add(cmbMes);
            panelControl1.Controls.Add(labelControl2);
            panelControl1.Controls.Add(cmbAnio);
            panelControl1.Controls.Add(labelControl1);
            panelControl1.Controls.Add(lblSeparador);
            panelControl1.Controls.Add(cmbSeparador);
            panelControl1.Controls.Add(lkpFamilia);
            panelControl1.Controls.Add(labelControlFiltroFamilia);
            panelControl1.Controls.Add(lkpSubfamilia);
            panelControl1.Controls.Add(labelControlFiltroSubfamilia);
            panelControl1.Controls.Add(lkpCategoria);
            panelControl1.Controls.Add(labelControlFiltroCategoria);
            panelControl1.Controls.Add(lkpArticulo);
            panelControl1.Controls.Add(labelControlFiltroArticulo);
            panelControl1.Dock = DockStyle.Top;
            panelControl1.Location = new System.Drawing.Point(0, 0);
            panelControl1.Name = "panelControl1";
            panelControl1.Size = new System.Drawing.Size(1200, 120);
            panelControl1.TabIndex = 0;
            // 
            // btnCerrar
            // 
            btnCerrar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCerrar.Location = new System.Drawing.Point(1070, 15);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(120, 32);
            btnCerrar.TabIndex = 6;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            // 
            // btnEnviarCorreo
            // 
            btnEnviarCorreo.Location = new System.Drawing.Point(700, 15);
            btnEnviarCorreo.Name = "btnEnviarCorreo";
            btnEnviarCorreo.Size = new System.Drawing.Size(150, 32);
            btnEnviarCorreo.TabIndex = 51;
            btnEnviarCorreo.Text = "Enviar por correo";
            btnEnviarCorreo.Click += btnEnviarCorreo_Click;
            // 
            // btnExportar
            // 
            btnExportar.Location = new System.Drawing.Point(560, 15);
            btnExportar.Name = "btnExportar";
            btnExportar.Size = new System.Drawing.Size(130, 32);
            btnExportar.TabIndex = 5;
            btnExportar.Text = "Exportar";
            btnExportar.Click += btnExportar_Click;
            // 
            // btnConsultar
            // 
            btnConsultar.Location = new System.Drawing.Point(420, 15);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new System.Drawing.Size(130, 32);
            btnConsultar.TabIndex = 4;
            btnConsultar.Text = "Consultar";
            btnConsultar.Click += btnConsultar_Click;
            // 
            // cmbMes
            // 
            cmbMes.Location = new System.Drawing.Point(255, 22);
            cmbMes.Name = "cmbMes";
            cmbMes.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbMes.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbMes.Size = new System.Drawing.Size(150, 20);
            cmbMes.TabIndex = 3;
            // 
            // labelControl2
            // 
            labelControl2.Location = new System.Drawing.Point(220, 25);
            labelControl2.Name = "labelControl2";
            labelControl2.Size = new System.Drawing.Size(22, 13);
            labelControl2.TabIndex = 2;
            labelControl2.Text = "Mes:";
            // 
            // cmbAnio
            // 
            cmbAnio.Location = new System.Drawing.Point(55, 22);
            cmbAnio.Name = "cmbAnio";
            cmbAnio.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbAnio.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbAnio.Size = new System.Drawing.Size(150, 20);
            cmbAnio.TabIndex = 1;
            // 
            // labelControl1
            // 
            labelControl1.Location = new System.Drawing.Point(15, 25);
            labelControl1.Name = "labelControl1";
            labelControl1.Size = new System.Drawing.Size(23, 13);
            labelControl1.TabIndex = 0;
            labelControl1.Text = "Año:";
            // 
            // lblSeparador
            // 
            lblSeparador.Location = new System.Drawing.Point(15, 52);
            lblSeparador.Name = "lblSeparador";
            lblSeparador.TabIndex = 20;
            lblSeparador.Text = "Separar por:";
            // 
            // cmbSeparador
            // 
            cmbSeparador.Location = new System.Drawing.Point(90, 49);
            cmbSeparador.Name = "cmbSeparador";
            cmbSeparador.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cmbSeparador.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbSeparador.Size = new System.Drawing.Size(220, 20);
            cmbSeparador.TabIndex = 21;
            // 
            // lkpFamilia
            // 
            lkpFamilia.Location = new System.Drawing.Point(75, 90);
            lkpFamilia.Name = "lkpFamilia";
            lkpFamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpFamilia.Properties.NullText = "(Todas)";
            lkpFamilia.Properties.ShowHeader = false;
            lkpFamilia.Size = new System.Drawing.Size(170, 20);
            lkpFamilia.TabIndex = 7;
            // 
            // labelControlFiltroFamilia
            // 
            labelControlFiltroFamilia.Location = new System.Drawing.Point(15, 93);
            labelControlFiltroFamilia.Name = "labelControlFiltroFamilia";
            labelControlFiltroFamilia.Size = new System.Drawing.Size(39, 13);
            labelControlFiltroFamilia.TabIndex = 8;
            labelControlFiltroFamilia.Text = "Familia:";
            // 
            // lkpSubfamilia
            // 
            lkpSubfamilia.Location = new System.Drawing.Point(320, 90);
            lkpSubfamilia.Name = "lkpSubfamilia";
            lkpSubfamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpSubfamilia.Properties.NullText = "(Todas)";
            lkpSubfamilia.Properties.ShowHeader = false;
            lkpSubfamilia.Size = new System.Drawing.Size(170, 20);
            lkpSubfamilia.TabIndex = 9;
            // 
            // labelControlFiltroSubfamilia
            // 
            labelControlFiltroSubfamilia.Location = new System.Drawing.Point(255, 93);
            labelControlFiltroSubfamilia.Name = "labelControlFiltroSubfamilia";
            labelControlFiltroSubfamilia.Size = new System.Drawing.Size(57, 13);
            labelControlFiltroSubfamilia.TabIndex = 10;
            labelControlFiltroSubfamilia.Text = "Subfamilia:";
            // 
            // lkpCategoria
            // 
            lkpCategoria.Location = new System.Drawing.Point(565, 90);
            lkpCategoria.Name = "lkpCategoria";
            lkpCategoria.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpCategoria.Properties.NullText = "(Todas)";
            lkpCategoria.Properties.ShowHeader = false;
            lkpCategoria.Size = new System.Drawing.Size(170, 20);
            lkpCategoria.TabIndex = 11;
            // 
            // labelControlFiltroCategoria
            // 
            labelControlFiltroCategoria.Location = new System.Drawing.Point(505, 93);
            labelControlFiltroCategoria.Name = "labelControlFiltroCategoria";
            labelControlFiltroCategoria.Size = new System.Drawing.Size(50, 13);
            labelControlFiltroCategoria.TabIndex = 12;
            labelControlFiltroCategoria.Text = "Categoría:";
            // 
            // lkpArticulo
            // 
            lkpArticulo.Location = new System.Drawing.Point(805, 90);
            lkpArticulo.Name = "lkpArticulo";
            lkpArticulo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpArticulo.Properties.NullText = "(Todos)";
            lkpArticulo.Properties.ShowHeader = false;
            lkpArticulo.Size = new System.Drawing.Size(210, 20);
            lkpArticulo.TabIndex = 13;
            // 
            // labelControlFiltroArticulo
            // 
            labelControlFiltroArticulo.Location = new System.Drawing.Point(750, 93);
            labelControlFiltroArticulo.Name = "labelControlFiltroArticulo";
            labelControlFiltroArticulo.Size = new System.Drawing.Size(40, 13);
            labelControlFiltroArticulo.TabIndex = 14;
            labelControlFiltroArticulo.Text = "Artículo:";
            // 
            // xtraTabControl1
            // 
            xtraTabControl1.Dock = DockStyle.Fill;
            xtraTabControl1.Location = new System.Drawing.Point(0, 120);
            xtraTabControl1.Name = "xtraTabControl1";
            xtraTabControl1.SelectedTabPage = xtraTabPage1;
            xtraTabControl1.Size = new System.Drawing.Size(1200, 520);
            xtraTabControl1.TabIndex = 1;
            xtraTabControl1.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { xtraTabPage1, xtraTabPage2, xtraTabPage3, xtraTabPage4 });
            // 
            // xtraTabPage1
            // 
            xtraTabPage1.Controls.Add(splitContainerControl1);
            xtraTabPage1.Name = "xtraTabPage1";
            xtraTabPage1.Size = new System.Drawing.Size(1198, 495);
            xtraTabPage1.Text = "Ventas Diarias";
            // 
            // splitContainerControl1
            // 
            splitContainerControl1.Dock = DockStyle.Fill;
            splitContainerControl1.Location = new System.Drawing.Point(0, 0);
            splitContainerControl1.Name = "splitContainerControl1";
            splitContainerControl1.Panel1.Controls.Add(groupControl1);
            splitContainerControl1.Panel1.Text = "Panel1";
            splitContainerControl1.Panel2.Controls.Add(groupControl2);
            splitContainerControl1.Panel2.Text = "Panel2";
            splitContainerControl1.Size = new System.Drawing.Size(1198, 495);
            splitContainerControl1.SplitterPosition = 550;
            splitContainerControl1.TabIndex = 0;
            // 
            // groupControl1
            // 
            groupControl1.Controls.Add(gridControl1);
            groupControl1.Dock = DockStyle.Fill;
            groupControl1.Location = new System.Drawing.Point(0, 0);
            groupControl1.Name = "groupControl1";
            groupControl1.Size = new System.Drawing.Size(550, 495);
            groupControl1.TabIndex = 0;
            groupControl1.Text = "Datos Numéricos";
            // 
            // gridControl1
            // 
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new System.Drawing.Point(2, 23);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(546, 470);
            gridControl1.TabIndex = 0;
            gridControl1.ViewCollection.AddRange(new BaseView[] { gridView1 });
            // 
            // gridView1
            // 
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsView.ShowGroupPanel = true;
            // 
            // groupControl2
            // 
            groupControl2.Controls.Add(chartControl1);
            groupControl2.Dock = DockStyle.Fill;
            groupControl2.Location = new System.Drawing.Point(0, 0);
            groupControl2.Name = "groupControl2";
            groupControl2.Size = new System.Drawing.Size(638, 495);
            groupControl2.TabIndex = 0;
            groupControl2.Text = "Gráfica de Ventas";
            // 
            // chartControl1
            // 
            chartControl1.Dock = DockStyle.Fill;
            chartControl1.Legend.Name = "Default Legend";
            chartControl1.Location = new System.Drawing.Point(2, 23);
            chartControl1.Name = "chartControl1";
            chartControl1.SeriesSerializable = new DevExpress.XtraCharts.Series[0];
            chartControl1.Size = new System.Drawing.Size(634, 470);
            chartControl1.TabIndex = 0;
            // 
            // xtraTabPage2
            // 
            xtraTabPage2.Controls.Add(groupControl3);
            xtraTabPage2.Name = "xtraTabPage2";
            xtraTabPage2.Size = new System.Drawing.Size(1198, 495);
            xtraTabPage2.Text = "Resumen General";
            // 
            // groupControl3
            // 
            groupControl3.Controls.Add(layoutControl1);
            groupControl3.Dock = DockStyle.Fill;
            groupControl3.Location = new System.Drawing.Point(0, 0);
            groupControl3.Name = "groupControl3";
            groupControl3.Size = new System.Drawing.Size(1198, 495);
            groupControl3.TabIndex = 0;
            groupControl3.Text = "Indicadores del Mes";
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(txtClientesUnicos);
            layoutControl1.Controls.Add(txtVentaMinima);
            layoutControl1.Controls.Add(txtVentaMaxima);
            layoutControl1.Controls.Add(txtTicketPromedio);
            layoutControl1.Controls.Add(txtMontoTotal);
            layoutControl1.Controls.Add(txtTotalVentas);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new System.Drawing.Point(2, 23);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.Root = layoutControlGroup1;
            layoutControl1.Size = new System.Drawing.Size(1194, 470);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = "layoutControl1";
            // 
            // txtClientesUnicos
            // 
            txtClientesUnicos.Location = new System.Drawing.Point(125, 150);
            txtClientesUnicos.Name = "txtClientesUnicos";
            txtClientesUnicos.Properties.ReadOnly = true;
            txtClientesUnicos.Size = new System.Drawing.Size(1057, 20);
            txtClientesUnicos.StyleController = layoutControl1;
            txtClientesUnicos.TabIndex = 5;
            // 
            // txtVentaMinima
            // 
            txtVentaMinima.Location = new System.Drawing.Point(125, 126);
            txtVentaMinima.Name = "txtVentaMinima";
            txtVentaMinima.Properties.ReadOnly = true;
            txtVentaMinima.Size = new System.Drawing.Size(1057, 20);
            txtVentaMinima.StyleController = layoutControl1;
            txtVentaMinima.TabIndex = 4;
            // 
            // txtVentaMaxima
            // 
            txtVentaMaxima.Location = new System.Drawing.Point(125, 102);
            txtVentaMaxima.Name = "txtVentaMaxima";
            txtVentaMaxima.Properties.ReadOnly = true;
            txtVentaMaxima.Size = new System.Drawing.Size(1057, 20);
            txtVentaMaxima.StyleController = layoutControl1;
            txtVentaMaxima.TabIndex = 3;
            // 
            // txtTicketPromedio
            // 
            txtTicketPromedio.Location = new System.Drawing.Point(125, 78);
            txtTicketPromedio.Name = "txtTicketPromedio";
            txtTicketPromedio.Properties.ReadOnly = true;
            txtTicketPromedio.Size = new System.Drawing.Size(1057, 20);
            txtTicketPromedio.StyleController = layoutControl1;
            txtTicketPromedio.TabIndex = 2;
            // 
            // txtMontoTotal
            // 
            txtMontoTotal.Location = new System.Drawing.Point(125, 54);
            txtMontoTotal.Name = "txtMontoTotal";
            txtMontoTotal.Properties.ReadOnly = true;
            txtMontoTotal.Size = new System.Drawing.Size(1057, 20);
            txtMontoTotal.StyleController = layoutControl1;
            txtMontoTotal.TabIndex = 1;
            // 
            // txtTotalVentas
            // 
            txtTotalVentas.Location = new System.Drawing.Point(125, 30);
            txtTotalVentas.Name = "txtTotalVentas";
            txtTotalVentas.Properties.ReadOnly = true;
            txtTotalVentas.Size = new System.Drawing.Size(1057, 20);
            txtTotalVentas.StyleController = layoutControl1;
            txtTotalVentas.TabIndex = 0;
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            layoutControlGroup1.GroupBordersVisible = false;
            layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem1, layoutControlItem2, layoutControlItem3, layoutControlItem4, layoutControlItem5, layoutControlItem6 });
            layoutControlGroup1.Name = "layoutControlGroup1";
            layoutControlGroup1.Size = new System.Drawing.Size(1194, 470);
            layoutControlGroup1.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            layoutControlItem1.Control = txtTotalVentas;
            layoutControlItem1.Location = new System.Drawing.Point(0, 0);
            layoutControlItem1.Name = "layoutControlItem1";
            layoutControlItem1.Size = new System.Drawing.Size(1174, 24);
            layoutControlItem1.Text = "Total de Ventas:";
            layoutControlItem1.TextSize = new System.Drawing.Size(101, 13);
            // 
            // layoutControlItem2
            // 
            layoutControlItem2.Control = txtMontoTotal;
            layoutControlItem2.Location = new System.Drawing.Point(0, 24);
            layoutControlItem2.Name = "layoutControlItem2";
            layoutControlItem2.Size = new System.Drawing.Size(1174, 24);
            layoutControlItem2.Text = "Monto Total:";
            layoutControlItem2.TextSize = new System.Drawing.Size(101, 13);
            // 
            // layoutControlItem3
            // 
            layoutControlItem3.Control = txtTicketPromedio;
            layoutControlItem3.Location = new System.Drawing.Point(0, 48);
            layoutControlItem3.Name = "layoutControlItem3";
            layoutControlItem3.Size = new System.Drawing.Size(1174, 24);
            layoutControlItem3.Text = "Ticket Promedio:";
            layoutControlItem3.TextSize = new System.Drawing.Size(101, 13);
            // 
            // layoutControlItem4
            // 
            layoutControlItem4.Control = txtVentaMaxima;
            layoutControlItem4.Location = new System.Drawing.Point(0, 72);
            layoutControlItem4.Name = "layoutControlItem4";
            layoutControlItem4.Size = new System.Drawing.Size(1174, 24);
            layoutControlItem4.Text = "Venta Máxima:";
            layoutControlItem4.TextSize = new System.Drawing.Size(101, 13);
            // 
            // layoutControlItem5
            // 
            layoutControlItem5.Control = txtVentaMinima;
            layoutControlItem5.Location = new System.Drawing.Point(0, 96);
            layoutControlItem5.Name = "layoutControlItem5";
            layoutControlItem5.Size = new System.Drawing.Size(1174, 24);
            layoutControlItem5.Text = "Venta Mínima:";
            layoutControlItem5.TextSize = new System.Drawing.Size(101, 13);
            // 
            // layoutControlItem6
            // 
            layoutControlItem6.Control = txtClientesUnicos;
            layoutControlItem6.Location = new System.Drawing.Point(0, 120);
            layoutControlItem6.Name = "layoutControlItem6";
            layoutControlItem6.Size = new System.Drawing.Size(1174, 330);
            layoutControlItem6.Text = "Clientes Únicos:";
            layoutControlItem6.TextSize = new System.Drawing.Size(101, 13);
            // 
            // xtraTabPage3
            // 
            xtraTabPage3.Controls.Add(groupControl4);
            xtraTabPage3.Name = "xtraTabPage3";
            xtraTabPage3.Size = new System.Drawing.Size(1198, 495);
            xtraTabPage3.Text = "Top 10 Artículos";
            // 
            // groupControl4
            // 
            groupControl4.Controls.Add(gridControlTop);
            groupControl4.Dock = DockStyle.Fill;
            groupControl4.Location = new System.Drawing.Point(0, 0);
            groupControl4.Name = "groupControl4";
            groupControl4.Size = new System.Drawing.Size(1198, 495);
            groupControl4.TabIndex = 0;
            groupControl4.Text = "Artículos Más Vendidos del Mes";
            // 
            // gridControlTop
            // 
            gridControlTop.Dock = DockStyle.Fill;
            gridControlTop.Location = new System.Drawing.Point(2, 23);
            gridControlTop.MainView = gridViewTop;
            gridControlTop.Name = "gridControlTop";
            gridControlTop.Size = new System.Drawing.Size(1194, 470);
            gridControlTop.TabIndex = 0;
            gridControlTop.ViewCollection.AddRange(new BaseView[] { gridViewTop });
            // 
            // gridViewTop
            // 
            gridViewTop.GridControl = gridControlTop;
            gridViewTop.Name = "gridViewTop";
            gridViewTop.OptionsBehavior.Editable = false;
            gridViewTop.OptionsBehavior.ReadOnly = true;
            gridViewTop.OptionsView.ShowGroupPanel = true;
            // 
            // xtraTabPage4
            // 
            xtraTabPage4.Controls.Add(groupControl5);
            xtraTabPage4.Name = "xtraTabPage4";
            xtraTabPage4.Size = new System.Drawing.Size(1198, 495);
            xtraTabPage4.Text = "Ventas por Familia";
            // 
            // groupControl5
            // 
            groupControl5.Controls.Add(gridControlFamilias);
            groupControl5.Dock = DockStyle.Fill;
            groupControl5.Location = new System.Drawing.Point(0, 0);
            groupControl5.Name = "groupControl5";
            groupControl5.Size = new System.Drawing.Size(1198, 495);
            groupControl5.TabIndex = 0;
            groupControl5.Text = "Resumen de Ventas por Familia";
            // 
            // gridControlFamilias
            // 
            gridControlFamilias.Dock = DockStyle.Fill;
            gridControlFamilias.Location = new System.Drawing.Point(2, 23);
            gridControlFamilias.MainView = gridViewFamilias;
            gridControlFamilias.Name = "gridControlFamilias";
            gridControlFamilias.Size = new System.Drawing.Size(1194, 470);
            gridControlFamilias.TabIndex = 0;
            gridControlFamilias.ViewCollection.AddRange(new BaseView[] { gridViewFamilias });
            // 
            // gridViewFamilias
            // 
            gridViewFamilias.GridControl = gridControlFamilias;
            gridViewFamilias.Name = "gridViewFamilias";
            gridViewFamilias.OptionsBehavior.Editable = false;
            gridViewFamilias.OptionsBehavior.ReadOnly = true;
            gridViewFamilias.OptionsView.ShowGroupPanel = true;
            // 
            // barDockControlLeft
            // 
            barDockControlLeft.CausesValidation = false;
            barDockControlLeft.Dock = DockStyle.Left;
            barDockControlLeft.Location = new System.Drawing.Point(0, 0);
            barDockControlLeft.Manager = barManager1;
            barDockControlLeft.Size = new System.Drawing.Size(0, 580);
            // 
            // barManager1
            // 
            barManager1.Bars.AddRange(new DevExpress.XtraBars.Bar[] { bar3 });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new BarItem[] { labelInfo });
            barManager1.MaxItemId = 1;
            barManager1.StatusBar = bar3;
            // 
            // bar3
            // 
            bar3.BarName = "Status bar";
            bar3.CanDockStyle = DevExpress.XtraBars.BarCanDockStyle.Bottom;
            bar3.DockCol = 0;
            bar3.DockRow = 0;
            bar3.DockStyle = DevExpress.XtraBars.BarDockStyle.Bottom;
            bar3.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] { new DevExpress.XtraBars.LinkPersistInfo(labelInfo) });
            bar3.OptionsBar.AllowQuickCustomization = false;
            bar3.OptionsBar.DrawDragBorder = false;
            bar3.OptionsBar.UseWholeRow = true;
            bar3.Text = "Status bar";
            // 
            // labelInfo
            // 
            labelInfo.Caption = "Seleccione año y mes";
            labelInfo.Id = 0;
            labelInfo.Name = "labelInfo";
            // 
            // barDockControlTop
            // 
            barDockControlTop.CausesValidation = false;
            barDockControlTop.Dock = DockStyle.Top;
            barDockControlTop.Location = new System.Drawing.Point(0, 0);
            barDockControlTop.Manager = barManager1;
            barDockControlTop.Size = new System.Drawing.Size(1200, 0);
            // 
            // barDockControlBottom
            // 
            barDockControlBottom.CausesValidation = false;
            barDockControlBottom.Dock = DockStyle.Bottom;
            barDockControlBottom.Location = new System.Drawing.Point(0, 580);
            barDockControlBottom.Manager = barManager1;
            barDockControlBottom.Size = new System.Drawing.Size(1200, 26);
            // 
            // barDockControlRight
            // 
            barDockControlRight.CausesValidation = false;
            barDockControlRight.Dock = DockStyle.Right;
            barDockControlRight.Location = new System.Drawing.Point(1200, 0);
            barDockControlRight.Manager = barManager1;
            barDockControlRight.Size = new System.Drawing.Size(0, 580);
            // 
            // EstadisticaMensualFrm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1200, 606);
            Controls.Add(xtraTabControl1);
            Controls.Add(panelControl1);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Name = "EstadisticaMensualFrm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Estadística Mensual de Ventas";
            ((System.ComponentModel.ISupportInitialize)panelControl1).EndInit();
            panelControl1.ResumeLayout(false);
            panelControl1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cmbMes.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbAnio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbSeparador.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpFamilia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpSubfamilia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpCategoria.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpArticulo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)xtraTabControl1).EndInit();
            xtraTabControl1.ResumeLayout(false);
            xtraTabPage1.ResumeLayout(false);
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
            xtraTabPage2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)groupControl3).EndInit();
            groupControl3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtClientesUnicos.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtVentaMinima.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtVentaMaxima.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtTicketPromedio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtMontoTotal.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtTotalVentas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem3).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem4).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem5).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem6).EndInit();
            xtraTabPage4.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)groupControl5).EndInit();
            groupControl5.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControlFamilias).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewFamilias).EndInit();
            xtraTabPage3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)groupControl4).EndInit();
            groupControl4.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControlTop).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewTop).EndInit();
            ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        /// <summary>
        /// Top panel holding the period, separator and filter controls and the action buttons.
        /// </summary>
        private PanelControl panelControl1;
        private LabelControl labelControl1;
        private ComboBoxEdit cmbAnio;
        private ComboBoxEdit cmbMes;
        private LabelControl labelControl2;
        private LabelControl lblSeparador;
        private ComboBoxEdit cmbSeparador;
        private LookUpEdit lkpFamilia;
        private LabelControl labelControlFiltroFamilia;
        private LookUpEdit lkpSubfamilia;
        private LabelControl labelControlFiltroSubfamilia;
        private LookUpEdit lkpCategoria;
        private LabelControl labelControlFiltroCategoria;
        private LookUpEdit lkpArticulo;
        private LabelControl labelControlFiltroArticulo;
        private SimpleButton btnConsultar;
        private SimpleButton btnExportar;
        private SimpleButton btnEnviarCorreo;
        private SimpleButton btnCerrar;
        private DevExpress.XtraTab.XtraTabControl xtraTabControl1;
        /// <summary>
        /// Tab pages in display order: daily sales, general summary, top items, and sales by
        /// grouping.
        /// </summary>
        private DevExpress.XtraTab.XtraTabPage xtraTabPage1, xtraTabPage2, xtraTabPage3, xtraTabPage4;
        private SplitContainerControl splitContainerControl1;
        private GroupControl groupControl1, groupControl2, groupControl3;
        /// <summary>
        /// Daily grid; it is also the source of the Excel export and the emailed report.
        /// </summary>
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        /// <summary>
        /// Bound either to the separator table through the series template or to a single daily
        /// series.
        /// </summary>
        private ChartControl chartControl1;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        /// <summary>
        /// Read-only boxes filled from the single aggregate row of the month query.
        /// </summary>
        private TextEdit txtTotalVentas, txtMontoTotal, txtTicketPromedio, txtVentaMaxima, txtVentaMinima, txtClientesUnicos;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1, layoutControlItem2, layoutControlItem3, layoutControlItem4, layoutControlItem5, layoutControlItem6;
        private GroupControl groupControl4; private DevExpress.XtraGrid.GridControl gridControlTop;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewTop;
        /// <summary>
        /// Grouped sales grid; the grouping UI is mounted on this control in the constructor.
        /// </summary>
        private GroupControl groupControl5; private DevExpress.XtraGrid.GridControl gridControlFamilias;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewFamilias;
        private BarDockControl barDockControlLeft, barDockControlTop, barDockControlBottom, barDockControlRight;
        private BarManager barManager1;
        private DevExpress.XtraBars.Bar bar3;
        /// <summary>
        /// Status caption; it is updated after each query and by the email helper's progress
        /// callback.
        /// </summary>
        private BarStaticItem labelInfo;
    }
}
