/*
 * Shows a report that scores each client's recency, frequency and spending over a date range and
 * assigns each client a segment. The constructor builds the controls, then ConfigurarUi sets the
 * default dates and inserts the client-type filter. Load fills the type combo. The button calls
 * Consultar, which validates the dates and reads every UI-dependent value on the UI thread. It
 * then runs the static Leer on a worker thread and shows the result with Pintar, or explains in
 * the status label why no figures appear. The _consultando flag and the button state keep a second
 * query from starting while one is running.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Configuracion;
using IxriZo.Core.Franquicias;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Consultas
{
    /// <summary>
    /// <b>Clientes por F / M (clásico)</b> (RFM ingenuo). Para cada cliente del periodo se leen tres valores:
    /// <b>R</b>, los días desde su última compra; <b>F</b>, cuántas veces compró; <b>M</b>, cuánto gastó.
    /// Cada valor se <b>puntúa del 1 al 5</b> repartiendo a los clientes en 5 grupos de igual tamaño (<c>NTILE(5)</c>).
    /// El 1 es el peor y el 5 el mejor; en R el 5 es el que <b>compró más reciente</b>.
    /// Con R y el promedio de F y M se asigna un <b>segmento</b>:
    /// <b>Campeón</b> (R≥4 y F/M≥4), <b>Leal</b> (R≥3 y F/M≥3), <b>Nuevo / Prometedor</b> (R≥4 y F/M≤2),
    /// <b>Ocasional</b> (R≥3 y F/M≤2), <b>No puede perderse</b> (R≤2 y F/M≥4), <b>En riesgo</b> (R≤2 y F/M≥3),
    /// <b>Perdido</b> (R≤2 y F/M≤2) y <b>Necesita atención</b> el resto. Las ventas canceladas no cuentan.
    /// </summary>
    public sealed class FrmReporteRFM : XtraForm
    {
        /// <summary>
        /// Used both as the caption of every message box and as the form's title.
        /// </summary>
        private const string Titulo = "Clientes por frecuencia y monto (clásico)";

        /// <summary>
        /// Consultar restores the button to this text after it showed "Consultando…".
        /// </summary>
        private const string TextoConsultar = "Consultar";

        /// <summary>Sólo una consulta a la vez.</summary>
        private bool _consultando;

        private IContainer components;
        private FlowLayoutPanel flpFiltros;
        private TableLayoutPanel tlpDesde;
        private LabelControl lblDesde;
        private DateEdit dtDesde;
        private TableLayoutPanel tlpHasta;
        private LabelControl lblHasta;
        private DateEdit dtHasta;
        private SimpleButton btnConsultar;
        private LabelControl lblEstado;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
        /// <summary>
        /// These filter editors are created here rather than in InitializeComponent; ConfigurarUi
        /// places the cells built from them into the filter strip.
        /// </summary>
        private readonly ComboBoxEdit _cboTipo = new ComboBoxEdit();
        private readonly CheckEdit _chkAgrupar = new CheckEdit();

        public FrmReporteRFM()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Periodo: desde hace un año hasta hoy.
            DateTime hoy = HorarioSistema.Ahora().Date;
            // The default range covers 366 calendar days, because both ends are inclusive.
            dtDesde.EditValue = hoy.AddDays(-365);
            dtHasta.EditValue = hoy;

            foreach (Control celda in TipoClienteReporte.CeldasParaBanda(_cboTipo, _chkAgrupar, null))
            {
                flpFiltros.Controls.Add(celda);
                // Each cell is moved to the button's current index, which pushes the button one
                // place right, so the cells keep their order and always sit before Consultar.
                flpFiltros.Controls.SetChildIndex(celda, flpFiltros.Controls.GetChildIndex(btnConsultar));
            }
            // Toggling grouping regroups the grid that is already shown, without running a new
            // query.
            _chkAgrupar.CheckedChanged += (_, __) => TipoClienteReporte.PrepararGrid(view, _chkAgrupar.Checked, "Tipo de cliente");

            IxriZo.Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        private void FrmReporteRFM_Load(object sender, EventArgs e)
        {
            // A failure here only reports the error; the form stays open and the query can still
            // run.
            try { TipoClienteReporte.CargarCombo(_cboTipo); }
            catch (Exception ex) { ErroresUi.Mostrar(this, "FrmReporteRFM.Load", "No se pudieron cargar los tipos de cliente del filtro.", ex); }
        }

        private void btnConsultar_Click(object sender, EventArgs e)
        {
            Consultar();
        }

        private async void Consultar()
        {
            // Consultar is async void and can be called again while a query is awaiting, so this
            // flag drops a second click.
            if (_consultando) return;

            // Fechas vacías = aviso (no reportar un periodo inventado).
            if (!(dtDesde.EditValue is DateTime desdeCapturada) || !(dtHasta.EditValue is DateTime hastaCapturada))
            {
                XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The time part is dropped, and the SQL also compares CAST(v.Fecha AS date), so the
            // whole «Hasta» day is included.
            DateTime desde = desdeCapturada.Date;
            DateTime hasta = hastaCapturada.Date;
            if (hasta < desde)
            {
                XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // El filtro del combo se lee en el hilo de la UI.
            string tipo = TipoClienteReporte.Seleccionado(_cboTipo);

            // Alcance por franquicia: una variante con Ventas.IdTienda y otra sin ella.
            string candadoVentas = ReporteFiltros.CandadoFranquicia("v.IdTienda", cboTiendas: null);
            string candadoSinTienda = ReporteFiltros.CandadoFranquicia(null, cboTiendas: null);

            // Both reasons are prepared because only Leer, with an open connection, knows whether
            // Ventas.IdTienda exists.
            var motivoConTienda = ReporteFiltros.MotivoSinVentas(hayColumnaTienda: true);
            var motivoSinTienda = ReporteFiltros.MotivoSinVentas(hayColumnaTienda: false);

            _consultando = true;
            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            UseWaitCursor = true;
            Estado("Consultando los clientes del periodo…");
            try
            {
                var (dt, motivoSinCifras) = await Task.Run(() => Leer(desde, hasta, tipo,
                    candadoVentas, candadoSinTienda, motivoConTienda, motivoSinTienda));
                // The form may have been closed while the query ran; touching its controls after
                // that would fail.
                if (IsDisposed) return;
                if (motivoSinCifras != MotivoSinCifras.Ninguno)
                {
                    grid.DataSource = null;
                    Estado(FranquiciaAlcance.Aviso(motivoSinCifras) +
                        $"   ·   Periodo consultado: {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.", ColorSemantico.Neutro);
                    return;
                }
                Pintar(dt);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                grid.DataSource = null;
                string folio = ErroresUi.Mostrar(this, "FrmReporteRFM.Consultar",
                    "No se pudo consultar la segmentación de clientes.", ex,
                    contexto: $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd} tipo {tipo ?? "(todos)"}");
                Estado("No se pudo consultar (folio " + folio + "). Revise la conexión y vuelva a presionar Consultar.", ColorSemantico.Neutro);
            }
            finally
            {
                // This is reset even if the form was disposed, but the controls are only touched
                // if it still exists.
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
        /// Returns either a table and Ninguno, or null and the reason why no figures may be shown;
        /// callers must check the reason before using the table.
        /// </summary>
        private static (DataTable Datos, MotivoSinCifras MotivoSinCifras) Leer(DateTime desde, DateTime hasta, string tipo,
            string candadoVentas, string candadoSinTienda, MotivoSinCifras motivoConTienda, MotivoSinCifras motivoSinTienda)
        {
            using var cn = SqlConnectionFactory.OpenNew("Leer");

            // Sin Ventas.IdTienda no hay manera de acotar por franquicia: no se mostrarían cifras (ver candados).
            bool conTienda = ReporteFiltros.ColExiste(cn, "Ventas", "IdTienda");
            var motivoEnBd = conTienda ? motivoConTienda : motivoSinTienda;
            // The scope check happens before any query, so no sales are read when figures must not
            // be shown.
            if (motivoEnBd != MotivoSinCifras.Ninguno)
                return (null, motivoEnBd);
            string candado = conTienda ? candadoVentas : candadoSinTienda;

            // Scores are computed in "scored" over every client in the period, before the type
            // filter in the outer WHERE. A filtered view therefore keeps each client's rank
            // against all clients. NTILE(5) gives larger groups first: for 12 clients the group
            // sizes are 3,3,2,2,2. With fewer than 5 clients the top scores never appear; for
            // example, 3 clients get only 1, 2 and 3. Ties may be split across groups. R is
            // ordered by oldest purchase first, so the most recent buyers get 5. Días counts days
            // from the last purchase to @hasta.
            string sql = $@"
                    ;WITH base AS (
                        SELECT v.IdCliente, MAX(v.Fecha) AS UltimaCompra, COUNT(*) AS Compras, SUM(v.Total) AS Monto
                        FROM dbo.Ventas v
                        WHERE ISNULL(v.Cancelada,0)=0 AND v.IdCliente IS NOT NULL
                              AND CAST(v.Fecha AS date) BETWEEN @desde AND @hasta{candado}
                        GROUP BY v.IdCliente ),
                    scored AS (
                        SELECT b.*, DATEDIFF(DAY, b.UltimaCompra, @hasta) AS Dias,
                               NTILE(5) OVER (ORDER BY b.UltimaCompra ASC) AS R,
                               NTILE(5) OVER (ORDER BY b.Compras ASC)      AS F,
                               NTILE(5) OVER (ORDER BY b.Monto ASC)        AS M
                        FROM base b )
                    SELECT ISNULL(NULLIF(LTRIM(RTRIM(cl.Nombre)),''),'(Sin cliente)') AS Cliente,
                           s.UltimaCompra AS [Última compra], s.Dias AS [Días], s.Compras, CAST(s.Monto AS decimal(18,2)) AS Monto,
                           s.R, s.F, s.M{TipoClienteReporte.SelectComa("cl.TipoCliente", "Tipo de cliente")}
                    FROM scored s LEFT JOIN dbo.Clientes cl ON cl.IdCliente = s.IdCliente
                    WHERE 1=1{TipoClienteReporte.Where("cl.TipoCliente", tipo)}
                    ORDER BY s.Monto DESC";

            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@desde", desde);
            cmd.Parameters.AddWithValue("@hasta", hasta);
            TipoClienteReporte.AgregarParametro(cmd, tipo);

            // The copy below builds a new table with the same column names and types, plus a
            // Segmento column, because the result's schema is fixed by the query.
            var dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmReporteRFM));

            // Se copia el esquema y se agrega la columna «Segmento».
            var crudo = new DataTable();
            foreach (DataColumn c in dt.Columns)
                crudo.Columns.Add(c.ColumnName, c.DataType);
            // The Contains check keeps the column from being added twice if the query ever returns
            // one with this name.
            if (!crudo.Columns.Contains("Segmento")) crudo.Columns.Add("Segmento", typeof(string));
            foreach (DataRow r in dt.Rows)
            {
                var nr = crudo.NewRow();
                foreach (DataColumn c in dt.Columns) nr[c.ColumnName] = r[c.ColumnName];
                // A null score becomes 0, which Segmento treats as R ≤ 2 or a low F/M.
                int r1 = ToInt(r["R"]), f = ToInt(r["F"]), m = ToInt(r["M"]);
                nr["Segmento"] = Segmento(r1, f, m);
                crudo.Rows.Add(nr);
            }
            TipoClienteReporte.Canonizar(crudo, "Tipo de cliente");
            return (crudo, MotivoSinCifras.Ninguno);
        }

        private void Pintar(DataTable dt)
        {
            grid.DataSource = dt;
            // Columns are regenerated for each new table, so the formats and footer totals below
            // are applied again after every query.
            view.PopulateColumns();

            var colUD = view.Columns["Última compra"];
            if (colUD != null) { colUD.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime; colUD.DisplayFormat.FormatString = "dd/MM/yyyy"; }
            var colMonto = view.Columns["Monto"];
            if (colMonto != null)
            {
                colMonto.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                colMonto.DisplayFormat.FormatString = "$#,##0.00";
                colMonto.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Monto", "{0:$#,##0.00}");
            }
            var colCompras = view.Columns["Compras"];
            if (colCompras != null) colCompras.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Compras", "{0:n0}");
            var colSeg = view.Columns["Segmento"];
            if (colSeg != null) colSeg.Summary.Add(DevExpress.Data.SummaryItemType.Count, "Segmento", "Clientes: {0}");
            view.BestFitColumns();

            // Grouping is re-applied after PopulateColumns, because the columns were just rebuilt.
            TipoClienteReporte.PrepararGrid(view, _chkAgrupar.Checked, "Tipo de cliente");

            Estado(dt.Rows.Count == 0
                ? "No hay clientes con compras en el periodo elegido."
                : $"{dt.Rows.Count:N0} clientes con compras en el periodo. R, F y M van del 1 al 5 (5 = compró hace poco, compra más seguido, gasta más).");
        }

        /// <summary>
        /// A null tone clears the custom colours, so a plain message never keeps the tint of an
        /// earlier notice.
        /// </summary>
        private void Estado(string texto, Color? tono = null)
        {
            lblEstado.Text = texto;
            if (tono is Color c)
            {
                var (peso, letra) = ColorSemantico.Suave(c);
                lblEstado.Appearance.BackColor = peso;
                lblEstado.Appearance.ForeColor = letra;
                lblEstado.Appearance.Options.UseBackColor = true;
                lblEstado.Appearance.Options.UseForeColor = true;
            }
            else
            {
                lblEstado.Appearance.Options.UseBackColor = false;
                lblEstado.Appearance.Options.UseForeColor = false;
            }
        }

        /// <summary>Segmenta cada cliente a partir de su puntuación R (recencia), F (frecuencia) y M (monto), cada una 1–5.</summary>
        private static string Segmento(int r, int f, int m)
        {
            // F and M are averaged, so fm can be a half value. For example, f=3 and m=2 give 2.5,
            // which matches none of the ≥3 or ≤2 tests and falls to "Necesita atención" for any R.
            // The checks run in order, so r=3 with fm=4 gives "Leal", because "Campeón" needs r ≥
            // 4.
            double fm = (f + m) / 2.0;
            if (r >= 4 && fm >= 4) return "Campeón";
            if (r >= 3 && fm >= 3) return "Leal";
            if (r >= 4 && fm <= 2) return "Nuevo / Prometedor";
            if (r >= 3 && fm <= 2) return "Ocasional";
            if (r <= 2 && fm >= 4) return "No puede perderse";
            if (r <= 2 && fm >= 3) return "En riesgo";
            if (r <= 2 && fm <= 2) return "Perdido";
            return "Necesita atención";
        }

        /// <summary>
        /// Non-null values go through Convert.ToInt32, which accepts the integer types SQL Server
        /// returns for NTILE.
        /// </summary>
        private static int ToInt(object o) => o is DBNull ? 0 : Convert.ToInt32(o);

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is added first and docked Fill, so it takes the space left between the top
        /// filter strip and the bottom status label. The date editors start empty, and ConfigurarUi
        /// fills them after this method runs.
        /// </summary>
        private void InitializeComponent()
        {
            flpFiltros = new FlowLayoutPanel();
            tlpDesde = new TableLayoutPanel();
            lblDesde = new LabelControl();
            dtDesde = new DateEdit();
            tlpHasta = new TableLayoutPanel();
            lblHasta = new LabelControl();
            dtHasta = new DateEdit();
            btnConsultar = new SimpleButton();
            lblEstado = new LabelControl();
            grid = new DevExpress.XtraGrid.GridControl();
            view = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpFiltros.SuspendLayout();
            tlpDesde.SuspendLayout();
            ((ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)dtDesde.Properties).BeginInit();
            tlpHasta.SuspendLayout();
            ((ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)dtHasta.Properties).BeginInit();
            ((ISupportInitialize)grid).BeginInit();
            ((ISupportInitialize)view).BeginInit();
            SuspendLayout();
            //
            // flpFiltros
            //
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(tlpDesde);
            flpFiltros.Controls.Add(tlpHasta);
            flpFiltros.Controls.Add(btnConsultar);
            flpFiltros.Dock = DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new Padding(8, 6, 8, 4);
            flpFiltros.TabIndex = 0;
            //
            // tlpDesde
            //
            tlpDesde.Anchor = AnchorStyles.Left;
            tlpDesde.AutoSize = true;
            tlpDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpDesde.ColumnCount = 2;
            tlpDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpDesde.Controls.Add(lblDesde, 0, 0);
            tlpDesde.Controls.Add(dtDesde, 1, 0);
            tlpDesde.Margin = new Padding(0, 3, 12, 3);
            tlpDesde.Name = "tlpDesde";
            tlpDesde.RowCount = 1;
            tlpDesde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpDesde.TabIndex = 0;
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
            dtDesde.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtDesde.Size = new Size(115, 24);
            dtDesde.TabIndex = 1;
            //
            // tlpHasta
            //
            tlpHasta.Anchor = AnchorStyles.Left;
            tlpHasta.AutoSize = true;
            tlpHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpHasta.ColumnCount = 2;
            tlpHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpHasta.Controls.Add(lblHasta, 0, 0);
            tlpHasta.Controls.Add(dtHasta, 1, 0);
            tlpHasta.Margin = new Padding(0, 3, 12, 3);
            tlpHasta.Name = "tlpHasta";
            tlpHasta.RowCount = 1;
            tlpHasta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpHasta.TabIndex = 1;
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
            dtHasta.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtHasta.Size = new Size(115, 24);
            dtHasta.TabIndex = 1;
            //
            // btnConsultar
            //
            btnConsultar.Anchor = AnchorStyles.Left;
            btnConsultar.Margin = new Padding(0, 3, 12, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(110, 28);
            btnConsultar.TabIndex = 2;
            btnConsultar.Text = TextoConsultar;
            btnConsultar.Click += btnConsultar_Click;
            //
            // lblEstado
            //
            lblEstado.Appearance.Options.UseTextOptions = true;
            lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblEstado.Dock = DockStyle.Bottom;
            lblEstado.Name = "lblEstado";
            lblEstado.Padding = new Padding(10, 5, 10, 5);
            lblEstado.TabIndex = 2;
            lblEstado.Text = "Elija el periodo y presione Consultar.";
            //
            // grid
            //
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 1;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            //
            // view
            //
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowFooter = true;
            //
            // FrmReporteRFM
            //
            ClientSize = new Size(940, 580);
            Controls.Add(grid);
            Controls.Add(flpFiltros);
            Controls.Add(lblEstado);
            Name = "FrmReporteRFM";
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            WindowState = FormWindowState.Maximized;
            Load += FrmReporteRFM_Load;
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            tlpDesde.ResumeLayout(false);
            tlpDesde.PerformLayout();
            ((ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)dtDesde.Properties).EndInit();
            tlpHasta.ResumeLayout(false);
            tlpHasta.PerformLayout();
            ((ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)dtHasta.Properties).EndInit();
            ((ISupportInitialize)grid).EndInit();
            ((ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
