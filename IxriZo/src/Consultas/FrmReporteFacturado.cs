/*
 * Counts non-cancelled sales tickets in a date range and how many of them were invoiced, grouped
 * by day, by month or as one total. Consultar opens one connection and checks that a Facturas
 * table exists. It detects the invoicing schema on that connection and stops with a message if the
 * schema has neither a sale-to-invoice link nor a sale flag. Otherwise it builds the SQL through
 * ConstruirSql with store and register filter fragments and binds @desde and @hasta. The raw rows
 * are copied into the shared _dt with derived non-invoiced and percentage columns, bound to the
 * grid, and summed into lblResumen. The store list loads on Load, and the register list reloads
 * whenever the store selection changes.
 */
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Windows.Forms;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Core.Fiscal;
using IxriZo.CFDI;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Base;

namespace IxriZo.Consultas
{
    // Facturado vs no facturado: cuántos tickets se capturaron y cuántos se
    // facturaron. El esquema (qué liga venta con factura) se detecta al
    // consultar y el SQL se arma con IxriZo.Core.Fiscal.VentaFacturada.
    public sealed class FrmReporteFacturado : XtraForm
    {
        private System.ComponentModel.IContainer components;
        private PanelControl barraFiltros;
        private LabelControl lblResumen;
        private GridControl grid;
        private GridView view;

        private readonly DateEdit _dtDesde = new DateEdit();
        private readonly DateEdit _dtHasta = new DateEdit();
        private readonly CheckedComboBoxEdit _cboTiendas = new CheckedComboBoxEdit();
        private readonly CheckedComboBoxEdit _cboCajas = new CheckedComboBoxEdit();
        private readonly ComboBoxEdit _cboAgrupar = new ComboBoxEdit();
        /// <summary>
        /// Stays bound to the grid and is rebuilt, rows and columns, on every query, so its schema
        /// always follows the last grouping chosen.
        /// </summary>
        private readonly DataTable _dt = new DataTable();

        public FrmReporteFacturado()
        {
            InitializeComponent();
            ConfigurarFiltros();
            ConfigurarUi();
        }

        private void ConfigurarFiltros()
        {
            // The default range runs from the first day of the current month, as given by
            // HorarioSistema, through today.
            Fecha(_dtDesde, new DateTime(HorarioSistema.Ahora().Year, HorarioSistema.Ahora().Month, 1));
            Fecha(_dtHasta, HorarioSistema.Ahora().Date);
            _cboAgrupar.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            // The item order is significant: index 0 is by day, 1 by month and 2 total, matching
            // the switch in ConstruirSql and the date-format check in Consultar.
            _cboAgrupar.Properties.Items.AddRange(new object[] { "Por día", "Por mes", "Total" });
            _cboAgrupar.SelectedIndex = 0;
            // Cajas dependen de las tiendas: recargar al cambiar.
            _cboTiendas.EditValueChanged += (_, __) => ReporteFiltros.CargarCajas(_cboCajas, ReporteFiltros.Seleccionados(_cboTiendas));

            var btn = Btn("Consultar", 0, 0, barraFiltros, (_, __) => Consultar());
            Helpers.UiReflujo.EnContenedor(barraFiltros, Helpers.UiReflujo.Banda(
                Helpers.UiReflujo.Campo("Desde:", _dtDesde, 115),
                Helpers.UiReflujo.Campo("Hasta:", _dtHasta, 115),
                Helpers.UiReflujo.Campo("Agrupar:", _cboAgrupar, 140, anchoRotulo: 58),
                Helpers.UiReflujo.Campo("Tiendas:", _cboTiendas, 290, anchoRotulo: 56),
                Helpers.UiReflujo.Campo("Cajas:", _cboCajas, 260, anchoRotulo: 44),
                Helpers.UiReflujo.CampoSuelto(btn, 110)));
            Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        private void ConfigurarUi()
        {
            lblResumen.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            lblResumen.Appearance.Options.UseFont = true;
        }

        private void FrmReporteFacturado_Load(object sender, EventArgs e)
        {
            ReporteFiltros.CargarTiendas(_cboTiendas);
            // Registers are first loaded with no stores selected; the EditValueChanged handler
            // wired in ConfigurarFiltros reloads them once stores are picked.
            ReporteFiltros.CargarCajas(_cboCajas, Array.Empty<int>());
        }

        private void Consultar()
        {
            try
            {
                // Schema detection, the IdCaja column check and the report query all run on this
                // single open connection.
                using var cnn = SqlConnectionFactory.OpenNew();
                // Detectar el esquema sobre la misma conexión que consulta.
                var esquema = TablaExiste(cnn, "Facturas") ? VentaFacturadaService.Detectar(cnn, null) : default(EsquemaFacturacion);
                // Without a link or a sale flag there is no way to tell invoiced sales apart, so
                // the method returns early and the grid keeps whatever the previous query showed.
                if (!esquema.AlgunaLiga && !esquema.BanderaVenta)
                {
                    XtraMessageBox.Show(
                        "Este esquema no relaciona ventas con facturas (ni Facturas.IdVenta, ni DocumentoOrigenId, ni la tabla FacturasVentas), por lo que no se puede medir el % facturado.",
                        "Sin facturación", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // An empty or non-date editor value falls back to today, and the time part is
                // dropped so the BETWEEN on CAST(v.Fecha AS date) covers the whole Hasta day.
                DateTime desde = (_dtDesde.EditValue is DateTime ? (DateTime)_dtDesde.EditValue : HorarioSistema.Ahora().Date).Date;
                DateTime hasta = (_dtHasta.EditValue is DateTime ? (DateTime)_dtHasta.EditValue : HorarioSistema.Ahora().Date).Date;

                // The register filter applies only when Ventas has an IdCaja column; otherwise the
                // register selection is ignored.
                bool caja = ReporteFiltros.ColExiste(cnn, "Ventas", "IdCaja");
                // Both fragments are pasted straight after the date condition in the WHERE clause,
                // so each must be empty or begin with its own AND.
                string wTienda = ReporteFiltros.CandadoFranquicia("v.IdTienda", _cboTiendas);
                string wCaja = caja ? ReporteFiltros.InClause("v.IdCaja", ReporteFiltros.Seleccionados(_cboCajas)) : "";

                string sql = ConstruirSql(esquema, _cboAgrupar.SelectedIndex, wTienda, wCaja);

                var dt = new DataTable();
                using (var cmd = new SqlCommand(sql, cnn))
                {
                    cmd.Parameters.AddWithValue("@desde", desde);
                    cmd.Parameters.AddWithValue("@hasta", hasta);
                    new SqlDataAdapter(cmd).Fill(dt);
                }

                // Columns are cleared as well as rows because the type of Periodo changes with the
                // grouping: a date when grouping by day, text when grouping by month or showing
                // the total.
                _dt.Clear();
                _dt.Columns.Clear();
                _dt.Columns.Add("Periodo", dt.Columns.Contains("Periodo") ? dt.Columns["Periodo"]!.DataType : typeof(string));
                _dt.Columns.Add("Tickets", typeof(int));
                _dt.Columns.Add("Ventas", typeof(decimal));
                _dt.Columns.Add("Facturadas", typeof(int));
                _dt.Columns.Add("Importe facturado", typeof(decimal));
                _dt.Columns.Add("No facturadas", typeof(int));
                _dt.Columns.Add("Importe no facturado", typeof(decimal));
                _dt.Columns.Add("% facturado", typeof(decimal));

                decimal totVentas = 0, totFact = 0;
                int totTk = 0, totFa = 0;
                foreach (DataRow r in dt.Rows)
                {
                    int tk = ToInt(r["Tickets"]), fa = ToInt(r["Facturadas"]);
                    decimal v = ToDec(r["Ventas"]), fi = ToDec(r["Importe facturado"]);
                    // The percentage is by amount, not by ticket count, and a period with zero
                    // sales shows 0 instead of dividing by zero; for example, 500.00 invoiced out
                    // of 2,000.00 gives 25.00.
                    decimal pct = v != 0 ? Math.Round(fi * 100 / v, 2) : 0;
                    // Non-invoiced values come from subtraction; for example, 40 tickets with 10
                    // invoiced give 30.
                    _dt.Rows.Add(r["Periodo"], tk, v, fa, fi, tk - fa, v - fi, pct);
                    totVentas += v; totFact += fi; totTk += tk; totFa += fa;
                }

                grid.DataSource = _dt;
                // PopulateColumns recreates the columns from _dt, which is why captions, formats
                // and footer summaries are reapplied after every query.
                view.PopulateColumns();
                var cPer = view.Columns["Periodo"];
                if (cPer != null)
                {
                    cPer.Caption = "Período";
                    // Periodo por mes es el texto 'yyyy-MM': sólo por día se formatea como fecha.
                    if (_cboAgrupar.SelectedIndex == 0) { cPer.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime; cPer.DisplayFormat.FormatString = "dd/MM/yyyy"; }
                }
                foreach (var mon in new[] { "Ventas", "Importe facturado", "Importe no facturado" }) Money(mon);
                foreach (var ent in new[] { "Tickets", "Facturadas", "No facturadas" })
                {
                    var c = view.Columns[ent];
                    if (c != null) c.Summary.Add(DevExpress.Data.SummaryItemType.Sum, ent, "{0:n0}");
                }
                var cp = view.Columns["% facturado"];
                if (cp != null) { cp.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; cp.DisplayFormat.FormatString = "n2"; }
                view.BestFitColumns();

                // The overall percentage is weighted by amount from the running totals, not
                // averaged across periods; for example, 100 of 200 and 0 of 800 give 10.00%, not
                // 25.00%.
                decimal pEfec = totVentas != 0 ? Math.Round(totFact * 100 / totVentas, 2) : 0;
                lblResumen.Text = $"Facturadas: {totFa:n0} de {totTk:n0} tickets   ·   Importe facturado: {totFact:c2} de {totVentas:c2}   ·   % facturado: {pEfec:n2}%";
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al generar el reporte:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // SQL del reporte. La liga venta→factura se toma del helper compartido.
        internal static string ConstruirSql(EsquemaFacturacion esquema, int agrupar, string filtroTienda, string filtroCaja)
        {
            // The returned expression is used as a subquery whose IdVenta rows mark the invoiced
            // sales.
            string exprFact = VentaFacturada.ConsultaFacturados(esquema, true);
            string selPer, group, order;
            // Any value other than 1 or 2, including -1 when nothing is selected, falls through to
            // grouping by day.
            switch (agrupar)
            {
                case 1: // por mes
                    // Style 126 yields ISO text, and char(7) keeps only its year-month prefix, so
                    // months sort correctly as text.
                    selPer = "CONVERT(char(7), v.Fecha, 126) AS Periodo";
                    group = "GROUP BY CONVERT(char(7), v.Fecha, 126)";
                    order = "ORDER BY Periodo";
                    break;
                case 2: // total
                    // With no GROUP BY the aggregates return one row for the whole range; if no
                    // sales match, the SUMs come back NULL and ToInt and ToDec turn them into 0.
                    selPer = "'Total' AS Periodo";
                    group = "";
                    order = "";
                    break;
                default: // por día
                    selPer = "CAST(v.Fecha AS date) AS Periodo";
                    group = "GROUP BY CAST(v.Fecha AS date)";
                    order = "ORDER BY Periodo";
                    break;
            }
            // The LEFT JOIN keeps every sale in the range, and a non-null vfx.IdVenta is what
            // counts a ticket and its total as invoiced; cancelled sales are excluded, and a NULL
            // Cancelada counts as not cancelled.
            return $@"
                    SELECT {selPer},
                           COUNT(*) AS Tickets,
                           CAST(SUM(v.Total) AS decimal(18,2)) AS Ventas,
                           SUM(CASE WHEN vfx.IdVenta IS NOT NULL THEN 1 ELSE 0 END) AS Facturadas,
                           CAST(SUM(CASE WHEN vfx.IdVenta IS NOT NULL THEN v.Total ELSE 0 END) AS decimal(18,2)) AS [Importe facturado]
                    FROM dbo.Ventas v
                    LEFT JOIN ({exprFact}) vfx ON vfx.IdVenta = v.IdVenta
                    WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @desde AND @hasta{filtroTienda}{filtroCaja}
                    {group} {order}";
        }

        private static bool TablaExiste(SqlConnection cnn, string tabla)
        {
            // OBJECT_ID with type 'U' matches only user tables, and the name is qualified with dbo
            // so other schemas are not considered.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            // A null scalar is read as 0, meaning the table does not exist.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Adds a currency format and a footer sum to one grid column, and skips columns that are
        /// not present.
        /// </summary>
        private void Money(string field)
        {
            var c = view.Columns[field];
            if (c == null) return;
            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = "c2";
            c.Summary.Add(DevExpress.Data.SummaryItemType.Sum, field, "{0:c2}");
        }

        /// <summary>
        /// SUM over no rows returns DBNull, which both helpers map to 0 before any arithmetic.
        /// </summary>
        private static int ToInt(object o) => o == DBNull.Value ? 0 : Convert.ToInt32(o);
        private static decimal ToDec(object o) => o == DBNull.Value ? 0 : Convert.ToDecimal(o);

        /// <summary>
        /// Both the display and the edit formats use day/month/year, so what the user types matches
        /// what is shown.
        /// </summary>
        private static void Fecha(DateEdit d, DateTime val)
        {
            d.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            d.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            d.EditValue = val;
        }
        /// <summary>
        /// Creates a fixed-size blue button with white text; the Click handler is attached here.
        /// </summary>
        private static SimpleButton Btn(string t, int x, int y, Control p, EventHandler click)
        {
            var b = new SimpleButton { Text = t, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(110, 26) };
            b.Appearance.BackColor = System.Drawing.Color.FromArgb(41, 128, 185);
            b.Appearance.ForeColor = System.Drawing.Color.White;
            b.Appearance.Options.UseBackColor = true;
            b.Appearance.Options.UseForeColor = true;
            b.Click += click;
            return b;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the designer container releases any components registered in it before the
            // base form is disposed.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls are added grid first and filter bar last, so the two Top-docked panels take
        /// their edges first and the Fill grid gets the space that remains.
        /// </summary>
        private void InitializeComponent()
        {
            this.barraFiltros = new PanelControl();
            this.lblResumen = new LabelControl();
            this.grid = new GridControl();
            this.view = new GridView();
            ((System.ComponentModel.ISupportInitialize)this.barraFiltros).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.view).BeginInit();
            this.SuspendLayout();
            // 
            // barraFiltros
            // 
            this.barraFiltros.Dock = DockStyle.Top;
            this.barraFiltros.Height = 84;
            this.barraFiltros.Name = "barraFiltros";
            this.barraFiltros.TabIndex = 0;
            // 
            // lblResumen
            // 
            this.lblResumen.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblResumen.Dock = DockStyle.Top;
            this.lblResumen.Height = 26;
            this.lblResumen.Name = "lblResumen";
            this.lblResumen.Padding = new Padding(8, 4, 4, 4);
            this.lblResumen.TabIndex = 1;
            // 
            // grid
            // 
            this.grid.Dock = DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.TabIndex = 2;
            this.grid.ViewCollection.AddRange(new BaseView[] { this.view });
            // 
            // view
            // 
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsBehavior.Editable = false;
            this.view.OptionsView.ShowFooter = true;
            this.view.OptionsView.ShowGroupPanel = false;
            // 
            // FrmReporteFacturado
            // 
            this.ClientSize = new System.Drawing.Size(900, 560);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblResumen);
            this.Controls.Add(this.barraFiltros);
            this.Name = "FrmReporteFacturado";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Facturado vs No Facturado";
            this.WindowState = FormWindowState.Maximized;
            this.Load += new EventHandler(this.FrmReporteFacturado_Load);
            ((System.ComponentModel.ISupportInitialize)this.view).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.barraFiltros).EndInit();
            this.ResumeLayout(false);
        }
    }
}
