/*
 * A report window that totals payments by payment method for a date range, optionally narrowed by
 * store and cash-register selections. On load it fills the store and register pickers, and each
 * change to the checked stores reloads the registers. Consultar checks the dates and copies the
 * filters into a Filtros record. It then runs Leer on a worker thread, which queries Pagos joined
 * to Ventas and builds a display table, and hands that table to Pintar, which binds the grid and
 * writes the summary line. The _consultando flag keeps a second query from starting while one is
 * running.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Ventas por Forma de Pago: Recibido, Devuelto, Neto y % del total por cada forma de pago,
    /// sobre Pagos → Ventas, sin canceladas.
    /// </summary>
    public sealed class FrmReporteFormasPago : XtraForm
    {
        private const string Titulo = "Ventas por Forma de Pago";
        private const string TextoConsultar = "Consultar";

        /// <summary>
        /// Set before the query starts and cleared in Consultar's finally block; while it is true,
        /// Consultar returns at once, so extra clicks do nothing.
        /// </summary>
        private bool _consultando;

        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flpFiltros;
        private TableLayoutPanel tlpCeldaDesde;
        private LabelControl lblDesde;
        private DateEdit dtDesde;
        private TableLayoutPanel tlpCeldaHasta;
        private LabelControl lblHasta;
        private DateEdit dtHasta;
        private TableLayoutPanel tlpCeldaTiendas;
        private LabelControl lblTiendas;
        private CheckedComboBoxEdit cboTiendas;
        private TableLayoutPanel tlpCeldaCajas;
        private LabelControl lblCajas;
        private CheckedComboBoxEdit cboCajas;
        private SimpleButton btnConsultar;
        private LabelControl lblResumen;
        private DevExpress.XtraGrid.GridControl grid;
        private GridView view;

        public FrmReporteFormasPago()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The time of day is dropped, so if today is 17 March the default period is 1 March
            // through 17 March.
            var hoy = HorarioSistema.Ahora().Date;
            //Mes en curso por defecto.
            dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
            dtHasta.EditValue = hoy;

            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        private void FrmReporteFormasPago_Load(object sender, EventArgs e)
        {
            try
            {
                // Registers are first loaded for an empty store list. A failure is only reported,
                // so the form still opens, with whatever filter data did load.
                ReporteFiltros.CargarTiendas(cboTiendas);
                ReporteFiltros.CargarCajas(cboCajas, Array.Empty<int>());
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteFormasPago.Load", "No se pudieron cargar las tiendas y las cajas del filtro.", ex, null);
            }
        }

        private void cboTiendas_EditValueChanged(object sender, EventArgs e)
        {
            //Recargar las cajas de las tiendas elegidas.
            ReporteFiltros.CargarCajas(cboCajas, ReporteFiltros.Seleccionados(cboTiendas));
        }

        private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

        private async void Consultar()
        {
            if (_consultando)
                return;

            //Sin fechas o con el periodo invertido sólo se avisa.
            if (!(dtDesde.EditValue is DateTime desde) || !(dtHasta.EditValue is DateTime hasta))
            {
                XtraMessageBox.Show(this,
                    "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only the dates are compared, so equal dates give a one-day period.
            if (hasta.Date < desde.Date)
            {
                XtraMessageBox.Show(this,
                    "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The control values are read here, on the UI thread, into an immutable record because
            // Leer runs on a thread-pool thread, where WinForms controls must not be touched.
            var filtros = new Filtros(
                Desde: desde.Date,
                Hasta: hasta.Date,
                CandadoTienda: ReporteFiltros.CandadoFranquicia("v.IdTienda", cboTiendas, null, null, false),
                Cajas: ReporteFiltros.Seleccionados(cboCajas));

            // This busy state is undone in the finally block, and only if the form still exists.
            _consultando = true;
            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            lblResumen.Text = "Consultando…";
            UseWaitCursor = true;

            try
            {
                //La consulta corre fuera del hilo de UI.
                var dt = await Task.Run(() => Leer(filtros));
                // The await can resume after the window was closed, and returning here avoids
                // writing to disposed controls.
                if (IsDisposed)
                    return;
                Pintar(dt);
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                    return;
                // The old grid contents are cleared so earlier results are not shown next to the
                // error. The value returned by ErroresUi.Mostrar is shown to the user as the
                // folio.
                grid.DataSource = null;
                var folioError = ErroresUi.Mostrar(this, "FrmReporteFormasPago.Consultar", "No se pudieron consultar las ventas por forma de pago del periodo.", ex, $"desde {filtros.Desde:yyyy-MM-dd} hasta {filtros.Hasta:yyyy-MM-dd}");
                lblResumen.Text = "No se pudo consultar (folio " + folioError + "). Vuelva a presionar Consultar.";
            }
            finally
            {
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = TextoConsultar;
                    btnConsultar.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Una fila por forma de pago usada en el periodo: FormaPago (Pagos.IdFormaPago → FormasPago.Nombre; si no hay
        /// forma, "(Sin forma)"), #Pagos, Recibido (Tipo='Pago'), Devuelto (Tipo='Devuelto'), Neto = Recibido − Devuelto
        /// y % del total — sobre Pagos→Ventas de la tienda, sin canceladas, y filtradas por las cajas.
        /// </summary>
        private static DataTable Leer(Filtros filtros)
        {
            // Both fragments are appended straight after the date condition, so each must be empty
            // or begin with its own AND clause.
            var candado = filtros.CandadoTienda;
            var filtroCajas = ReporteFiltros.InClause("v.IdCaja", filtros.Cajas);

            // A null Tipo counts as received. Rows of any other Tipo are still counted in NumPagos
            // but added to neither sum. The payment date falls back to the sale date, and BETWEEN
            // on dates includes the whole Hasta day. Grouping by fp.Nombre merges every payment
            // with no matching method into one "(Sin forma)" row.
            var sqlFormas = @"SELECT ISNULL(fp.Nombre,'(Sin forma)') AS FormaPago,
                                 COUNT(*) AS NumPagos,
                                 CAST(SUM(CASE WHEN ISNULL(p.Tipo,'Pago')='Pago' THEN p.Monto ELSE 0 END) AS decimal(18,2)) AS Recibido,
                                 CAST(SUM(CASE WHEN p.Tipo='Devuelto' THEN p.Monto ELSE 0 END) AS decimal(18,2)) AS Devuelto
                          FROM dbo.Pagos p
                          JOIN dbo.Ventas v ON v.IdVenta = p.IdVenta
                          LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
                          WHERE ISNULL(v.Cancelada,0)=0 AND CAST(ISNULL(p.Fecha, v.Fecha) AS date) BETWEEN @desde AND @hasta" + candado + filtroCajas + @"
                          GROUP BY fp.Nombre
                          ORDER BY Recibido DESC";

            var cruda = new DataTable();

            // The connection is closed when this block ends, after Fill has copied every row into
            // cruda.
            using (var cn = SqlConnectionFactory.OpenNew("Leer", "C:\\ixrizo-inst\\IxriZo\\Consultas\\FrmReporteFormasPago.cs"))
            {
                using var cmdFormas = new SqlCommand(sqlFormas, cn);
                cmdFormas.Parameters.AddWithValue("@desde", filtros.Desde);
                cmdFormas.Parameters.AddWithValue("@hasta", filtros.Hasta);
                new SqlDataAdapter(cmdFormas).Fill(cruda);
            }

            //El % del total se calcula sobre lo recibido en todas las formas leídas.
            var totalGeneral = 0.00m;
            // The base is the total received, not the net total, so refunds do not change the
            // percentages.
            foreach (DataRow fila in cruda.Rows)
                totalGeneral += fila["Recibido"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Recibido"]);

            // These captions are also the grid column names that Pintar and Dinero look up, so
            // renaming one here means changing those lookups too.
            var dt = new DataTable();
            dt.Columns.Add("Forma de Pago", typeof(string));
            dt.Columns.Add("# Pagos", typeof(int));
            dt.Columns.Add("Recibido", typeof(decimal));
            dt.Columns.Add("Devuelto", typeof(decimal));
            dt.Columns.Add("Neto", typeof(decimal));
            dt.Columns.Add("% del total", typeof(decimal));

            foreach (DataRow fila in cruda.Rows)
            {
                var recibido = fila["Recibido"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Recibido"]);
                var devuelto = fila["Devuelto"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Devuelto"]);
                // Example: if Efectivo received 750 and Tarjeta received 250, the total is 1000
                // and the rows get 75.00 and 25.00. Three equal rows each get 33.33, which adds up
                // to 99.99. If nothing was received at all, every row gets 0.
                dt.Rows.Add(
                    fila["FormaPago"],
                    Convert.ToInt32(fila["NumPagos"]),
                    recibido,
                    devuelto,
                    recibido - devuelto,
                    totalGeneral != 0m ? Math.Round(recibido * 100m / totalGeneral, 2) : 0m);
            }

            return dt;
        }

        private void Pintar(DataTable dt)
        {
            // PopulateColumns rebuilds the columns from dt on each query, so the formats and
            // footer sums must be applied again after it.
            grid.DataSource = dt;
            view.PopulateColumns();
            Dinero("Recibido");
            Dinero("Devuelto");
            Dinero("Neto");

            var colPct = view.Columns["% del total"];
            if (colPct != null)
            {
                colPct.DisplayFormat.FormatType = FormatType.Numeric;
                colPct.DisplayFormat.FormatString = "n2";
            }

            //En el pie se suman los pagos.
            var colNum = view.Columns["# Pagos"];
            if (colNum != null)
                colNum.Summary.Add(SummaryItemType.Sum, "# Pagos", "{0:n0}");

            view.BestFitColumns();

            // With no rows, the grid shows only its headers and the totals below are skipped.
            if (dt.Rows.Count == 0)
            {
                lblResumen.Text = "No hay cobros en el periodo elegido.";
                return;
            }

            var totalRecibido = 0.00m;
            var totalDevuelto = 0.00m;
            foreach (DataRow fila in dt.Rows)
            {
                // The direct casts work because Leer stores these columns as decimal and replaces
                // nulls with 0.
                totalRecibido += (decimal)fila["Recibido"];
                totalDevuelto += (decimal)fila["Devuelto"];
            }

            lblResumen.Text = $"Formas de pago: {dt.Rows.Count:n0}   ·   Recibido: {Pesos(totalRecibido)}   ·   Devuelto: {Pesos(totalDevuelto)}   ·   Neto: {Pesos(totalRecibido - totalDevuelto)}";
        }

        /// <summary>
        /// Gives the column a money display format plus a footer sum, and does nothing if the
        /// column is absent.
        /// </summary>
        private void Dinero(string campo)
        {
            var col = view.Columns[campo];
            if (col == null)
                return;
            col.DisplayFormat.FormatType = FormatType.Numeric;
            col.DisplayFormat.FormatString = "$#,##0.00";
            col.Summary.Add(SummaryItemType.Sum, campo, "{0:$#,##0.00}");
        }

        /// <summary>Dinero en pesos del resumen (formateo de pantalla).</summary>
        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        /// <summary>
        /// After releasing the component container, base disposal also disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Docking is applied in reverse order of addition: flpFiltros, added last, takes the top
        /// edge, lblResumen sits below it, and the grid fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            flpFiltros = new FlowLayoutPanel();
            tlpCeldaDesde = new TableLayoutPanel();
            lblDesde = new LabelControl();
            dtDesde = new DateEdit();
            tlpCeldaHasta = new TableLayoutPanel();
            lblHasta = new LabelControl();
            dtHasta = new DateEdit();
            tlpCeldaTiendas = new TableLayoutPanel();
            lblTiendas = new LabelControl();
            cboTiendas = new CheckedComboBoxEdit();
            tlpCeldaCajas = new TableLayoutPanel();
            lblCajas = new LabelControl();
            cboCajas = new CheckedComboBoxEdit();
            btnConsultar = new SimpleButton();
            lblResumen = new LabelControl();
            grid = new DevExpress.XtraGrid.GridControl();
            view = new GridView();
            flpFiltros.SuspendLayout();
            tlpCeldaDesde.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).BeginInit();
            tlpCeldaHasta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).BeginInit();
            tlpCeldaTiendas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).BeginInit();
            tlpCeldaCajas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            SuspendLayout();
            // 
            // flpFiltros
            // 
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(tlpCeldaDesde);
            flpFiltros.Controls.Add(tlpCeldaHasta);
            flpFiltros.Controls.Add(tlpCeldaTiendas);
            flpFiltros.Controls.Add(tlpCeldaCajas);
            flpFiltros.Controls.Add(btnConsultar);
            flpFiltros.Dock = DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new Padding(6, 4, 6, 4);
            flpFiltros.TabIndex = 0;
            // 
            // tlpCeldaDesde
            // 
            tlpCeldaDesde.Anchor = AnchorStyles.Left;
            tlpCeldaDesde.AutoSize = true;
            tlpCeldaDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaDesde.ColumnCount = 2;
            tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaDesde.Controls.Add(lblDesde, 0, 0);
            tlpCeldaDesde.Controls.Add(dtDesde, 1, 0);
            tlpCeldaDesde.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaDesde.Name = "tlpCeldaDesde";
            tlpCeldaDesde.RowCount = 1;
            tlpCeldaDesde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaDesde.TabIndex = 0;
            // 
            // lblDesde
            // 
            lblDesde.Anchor = AnchorStyles.Left;
            lblDesde.Margin = new Padding(0, 3, 6, 3);
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 0;
            lblDesde.Text = "Desde:";
            // 
            // dtDesde
            // 
            dtDesde.Anchor = AnchorStyles.Left;
            dtDesde.EditValue = null;
            dtDesde.Margin = new Padding(0, 3, 0, 3);
            dtDesde.Name = "dtDesde";
            dtDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Size = new Size(115, 20);
            dtDesde.TabIndex = 1;
            // 
            // tlpCeldaHasta
            // 
            tlpCeldaHasta.Anchor = AnchorStyles.Left;
            tlpCeldaHasta.AutoSize = true;
            tlpCeldaHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaHasta.ColumnCount = 2;
            tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaHasta.Controls.Add(lblHasta, 0, 0);
            tlpCeldaHasta.Controls.Add(dtHasta, 1, 0);
            tlpCeldaHasta.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaHasta.Name = "tlpCeldaHasta";
            tlpCeldaHasta.RowCount = 1;
            tlpCeldaHasta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaHasta.TabIndex = 1;
            // 
            // lblHasta
            // 
            lblHasta.Anchor = AnchorStyles.Left;
            lblHasta.Margin = new Padding(0, 3, 6, 3);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 0;
            lblHasta.Text = "Hasta:";
            // 
            // dtHasta
            // 
            dtHasta.Anchor = AnchorStyles.Left;
            dtHasta.EditValue = null;
            dtHasta.Margin = new Padding(0, 3, 0, 3);
            dtHasta.Name = "dtHasta";
            dtHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Size = new Size(115, 20);
            dtHasta.TabIndex = 1;
            // 
            // tlpCeldaTiendas
            // 
            tlpCeldaTiendas.Anchor = AnchorStyles.Left;
            tlpCeldaTiendas.AutoSize = true;
            tlpCeldaTiendas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaTiendas.ColumnCount = 2;
            tlpCeldaTiendas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaTiendas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaTiendas.Controls.Add(lblTiendas, 0, 0);
            tlpCeldaTiendas.Controls.Add(cboTiendas, 1, 0);
            tlpCeldaTiendas.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaTiendas.Name = "tlpCeldaTiendas";
            tlpCeldaTiendas.RowCount = 1;
            tlpCeldaTiendas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaTiendas.TabIndex = 2;
            // 
            // lblTiendas
            // 
            lblTiendas.Anchor = AnchorStyles.Left;
            lblTiendas.Margin = new Padding(0, 3, 6, 3);
            lblTiendas.Name = "lblTiendas";
            lblTiendas.TabIndex = 0;
            lblTiendas.Text = "Tiendas:";
            // 
            // cboTiendas
            // 
            cboTiendas.Anchor = AnchorStyles.Left;
            cboTiendas.Margin = new Padding(0, 3, 0, 3);
            cboTiendas.Name = "cboTiendas";
            cboTiendas.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboTiendas.Size = new Size(230, 20);
            cboTiendas.TabIndex = 1;
            cboTiendas.EditValueChanged += cboTiendas_EditValueChanged;
            // 
            // tlpCeldaCajas
            // 
            tlpCeldaCajas.Anchor = AnchorStyles.Left;
            tlpCeldaCajas.AutoSize = true;
            tlpCeldaCajas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaCajas.ColumnCount = 2;
            tlpCeldaCajas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaCajas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaCajas.Controls.Add(lblCajas, 0, 0);
            tlpCeldaCajas.Controls.Add(cboCajas, 1, 0);
            tlpCeldaCajas.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaCajas.Name = "tlpCeldaCajas";
            tlpCeldaCajas.RowCount = 1;
            tlpCeldaCajas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaCajas.TabIndex = 3;
            // 
            // lblCajas
            // 
            lblCajas.Anchor = AnchorStyles.Left;
            lblCajas.Margin = new Padding(0, 3, 6, 3);
            lblCajas.Name = "lblCajas";
            lblCajas.TabIndex = 0;
            lblCajas.Text = "Cajas:";
            // 
            // cboCajas
            // 
            cboCajas.Anchor = AnchorStyles.Left;
            cboCajas.Margin = new Padding(0, 3, 0, 3);
            cboCajas.Name = "cboCajas";
            cboCajas.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboCajas.Size = new Size(210, 20);
            cboCajas.TabIndex = 1;
            // 
            // btnConsultar
            // 
            btnConsultar.Anchor = AnchorStyles.Left;
            btnConsultar.Margin = new Padding(0, 3, 12, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(110, 28);
            btnConsultar.TabIndex = 4;
            btnConsultar.Text = TextoConsultar;
            btnConsultar.Click += btnConsultar_Click;
            // 
            // lblResumen
            // 
            lblResumen.Appearance.FontStyleDelta = FontStyle.Bold;
            lblResumen.Appearance.Options.UseFont = true;
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblResumen.Dock = DockStyle.Top;
            lblResumen.Name = "lblResumen";
            lblResumen.Padding = new Padding(8, 4, 8, 4);
            lblResumen.TabIndex = 1;
            lblResumen.Text = "Elija el periodo, las tiendas y las cajas, y presione Consultar.";
            // 
            // grid
            // 
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 2;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            // 
            // view
            // 
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ShowGroupPanel = false;
            // 
            // FrmReporteFormasPago
            // 
            ClientSize = new Size(760, 560);
            Controls.Add(grid);
            Controls.Add(lblResumen);
            Controls.Add(flpFiltros);
            Name = "FrmReporteFormasPago";
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            WindowState = FormWindowState.Maximized;
            Load += FrmReporteFormasPago_Load;
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            tlpCeldaDesde.ResumeLayout(false);
            tlpCeldaDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).EndInit();
            tlpCeldaHasta.ResumeLayout(false);
            tlpCeldaHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).EndInit();
            tlpCeldaTiendas.ResumeLayout(false);
            tlpCeldaTiendas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).EndInit();
            tlpCeldaCajas.ResumeLayout(false);
            tlpCeldaCajas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// An immutable copy of the filters for one query. CandadoTienda is a SQL fragment that is
        /// appended to the WHERE clause, and Cajas holds the register IDs that were checked.
        /// </summary>
        private sealed record Filtros(DateTime Desde, DateTime Hasta, string CandadoTienda, List<int> Cajas);
    }
}
