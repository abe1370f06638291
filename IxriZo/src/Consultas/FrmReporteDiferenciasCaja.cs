/*
 * Reports cash over/short per closed register shift, read from the shift-closing table and shown
 * in a grid with a summary line. On load the store and register filters are filled, and checking
 * stores reloads the register list. Consultar validates the dates, turns the type choice into a
 * WHERE fragment and copies every filter into a record on the UI thread. Leer then runs on a
 * worker thread: it probes which optional columns exist and shapes the SQL around them. Pintar
 * binds the result, formats the columns and totals the differences. The _consultando flag keeps a
 * second query from starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Helpers;
using IxriZo.Diagnostico;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Sobrantes y faltantes de caja: la diferencia que cada cajero asentó al cerrar su corte,
    /// en qué caja, en qué tienda y quién la cerró. Solo lectura sobre <c>dbo.CorteCaja</c>.
    /// </summary>
    public sealed class FrmReporteDiferenciasCaja : DevExpress.XtraEditors.XtraForm
    {
        private const string Titulo = "Sobrantes y faltantes de caja";
        /// <summary>
        /// Button caption restored by the finally block of Consultar after each query.
        /// </summary>
        private const string TextoConsultar = "Consultar";

        // Mientras una consulta está en curso no se vuelve a consultar: evita que
        // clics repetidos atoren la conexión.
        private bool _consultando;

        /// <summary>
        /// InitializeComponent must run first, because ConfigurarUi writes to the date editors it
        /// creates.
        /// </summary>
        public FrmReporteDiferenciasCaja() { InitializeComponent(); ConfigurarUi(); }

        private void ConfigurarUi()
        {
            // Arranca con el mes en curso hasta hoy.
            DateTime hoy = Configuracion.HorarioSistema.Ahora().Date;
            // The default range runs from the first of the current month through today, so on the
            // 17th it covers days 1 to 17.
            dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
            dtHasta.EditValue = hoy;
            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        private void FrmReporteDiferenciasCaja_Load(object sender, EventArgs e)
        {
            try
            {
                // A load failure is shown to the user and the form still opens, with empty
                // filters.
                ReporteFiltros.CargarTiendas(cboTiendas);
                // The register list is filled here with an empty store selection;
                // cboTiendas_EditValueChanged reloads it whenever stores are checked or unchecked.
                ReporteFiltros.CargarCajas(cboCajas, []);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteDiferenciasCaja.Load",
                    "No se pudieron cargar las tiendas y las cajas del filtro.", ex);
            }
        }

        /// <summary>
        /// Keeps the register choices in line with the stores currently checked.
        /// </summary>
        private void cboTiendas_EditValueChanged(object? sender, EventArgs e)
            => ReporteFiltros.CargarCajas(cboCajas, ReporteFiltros.Seleccionados(cboTiendas));

        private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

        /// <summary>
        /// Because this is async void, exceptions have to be caught inside: everything after the
        /// validation runs in the try below.
        /// </summary>
        private async void Consultar()
        {
            if (_consultando) return;
            // A cleared date editor holds null, which fails the pattern and leads to the prompt.
            if (dtDesde.EditValue is not DateTime desde || dtHasta.EditValue is not DateTime hasta)
            {
                XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only the dates are compared, so Desde equal to Hasta is allowed and yields a single
            // day.
            if (hasta.Date < desde.Date)
            {
                XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The indexes follow the item order in cboTipo: 0 means with a difference, 1 over, 2
            // short, 3 all shifts. Index -1 (nothing selected) falls to the default arm.
            int tipo = cboTipo.SelectedIndex;
            string whereTipo = tipo switch
            {
                1 => " AND cc.Diferencia > 0",   // sobrantes
                2 => " AND cc.Diferencia < 0",   // faltantes
                3 => "",                         // todos los cortes
                _ => " AND cc.Diferencia <> 0",  // «Solo con diferencia» (por omisión)
            };

            // Filters are read from the controls here, on the UI thread; Leer receives only this
            // record and never touches a control from the worker thread.
            var filtros = new Filtros(desde.Date, hasta.Date,
                ReporteFiltros.FiltroTiendaCandado("cc.IdTienda", cboTiendas),
                ReporteFiltros.Seleccionados(cboCajas), whereTipo);
            _consultando = true;
            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            lblResumen.Text = "Consultando…";
            UseWaitCursor = true;
            try
            {
                // The await resumes on the UI thread, so the grid and labels can be updated
                // directly after it.
                Resultado r = await Task.Run(() => Leer(filtros));
                // The form may have been closed while the query ran; its controls must not be
                // touched then.
                if (IsDisposed) return;
                if (r.SinEsquema || r.Tabla is null)
                {
                    grid.DataSource = null;
                    lblResumen.Text = "Esta base no registra la diferencia de efectivo por corte "
                        + "(le faltan las columnas EfectivoEsperado o Diferencia de CorteCaja), "
                        + "así que el reporte no tiene qué mostrar.";
                    XtraMessageBox.Show(this,
                        "Esta base no registra la diferencia de efectivo por corte (le faltan las columnas "
                        + "EfectivoEsperado o Diferencia de CorteCaja), así que el reporte no tiene qué mostrar.",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Pintar(r, tipo);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                grid.DataSource = null;
                // Mostrar returns a reference code, which is repeated in the summary label
                // together with the dates and type passed as context.
                string folio = ErroresUi.Mostrar(this, "FrmReporteDiferenciasCaja.Consultar",
                    "No se pudieron consultar los sobrantes y faltantes de caja del periodo.", ex,
                    $"desde {filtros.Desde:yyyy-MM-dd} hasta {filtros.Hasta:yyyy-MM-dd}, tipo {tipo}");
                lblResumen.Text = "No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.";
            }
            finally
            {
                // Runs on success, early return and failure alike, so the button is always usable
                // again.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = TextoConsultar;
                    btnConsultar.Enabled = true;
                }
            }
        }

        private sealed record Filtros(
            DateTime Desde, DateTime Hasta, string CandadoTienda, List<int> Cajas, string WhereTipo);

        /// <summary>
        /// When SinEsquema is true, Tabla is null. TieneCaja and TieneCajero tell Pintar whether
        /// the Caja and Cajero columns carry real data.
        /// </summary>
        private sealed record Resultado(bool SinEsquema, DataTable? Tabla,
            bool TieneCaja, bool TieneCajero);

        /// <summary>
        /// Opens its own connection for a single query and disposes it on return, so several
        /// queries never share a connection.
        /// </summary>
        private static Resultado Leer(Filtros f)
        {
            using var conn = SqlConnectionFactory.OpenNew();

            // El reporte confronta el efectivo esperado con el contado y la diferencia que
            // cada cajero asentó al cerrar su corte; son columnas del corte de caja.
            // Una base sin ellas no puede producir el reporte.
            if (!ReporteFiltros.ColExiste(conn, "CorteCaja", "Diferencia")
                || !ReporteFiltros.ColExiste(conn, "CorteCaja", "EfectivoEsperado"))
                return new Resultado(true, null, false, false);

            // These columns are optional; each one missing swaps a join and an expression below
            // for a fallback.
            bool tieneCaja = ReporteFiltros.ColExiste(conn, "CorteCaja", "IdCaja");
            bool tieneCajero = ReporteFiltros.ColExiste(conn, "CorteCaja", "IdCajero");
            bool tieneContado = ReporteFiltros.ColExiste(conn, "CorteCaja", "EfectivoReal");

            string candado = f.CandadoTienda;
            // Without IdCaja the register selection is dropped from the filter rather than
            // failing.
            string candadoCaja = tieneCaja ? ReporteFiltros.InClause("cc.IdCaja", f.Cajas) : "";
            string whereTipo = f.WhereTipo;

            // El corte guarda IdCaja; la descripción visible de la caja sale de la tabla
            // de cajas; si la caja ya no está, cae a «Caja N». El cajero se muestra,
            // lookup a Usuarios, si la base guarda IdCajero.
            string exprCaja = tieneCaja
                ? "ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(caj.Descripcion,''))),''),"
                  + "'Caja '+CAST(ISNULL(caj.NumeroCaja,cc.IdCaja) AS NVARCHAR(10)))"
                : "''";
            string joinCaja = tieneCaja ? " LEFT JOIN dbo.Cajas caj ON caj.IdCaja = cc.IdCaja" : "";
            string exprCajero = tieneCajero ? "ISNULL(u.Nombre,'')" : "''";
            string joinCajero = tieneCajero ? " LEFT JOIN dbo.Usuarios u ON u.IdUsuario = cc.IdCajero" : "";
            // Without EfectivoReal, the counted cash is derived: expected 1000.00 with a
            // difference of -50.00 gives 950.00.
            string exprContado = tieneContado ? "cc.EfectivoReal" : "cc.EfectivoEsperado + cc.Diferencia";

            // Only the two dates travel as parameters; the remaining fragments are spliced in as
            // text. Casting Fecha to date makes BETWEEN take the whole Hasta day, so a shift
            // closed late on that day is included.
            string sql = $@"
                SELECT cc.Folio, CAST(cc.Fecha AS date) AS Fecha,
                       ISNULL(t.Nombre,'') AS Tienda, {exprCaja} AS Caja, {exprCajero} AS Cajero,
                       CAST(cc.EfectivoEsperado AS decimal(18,2)) AS Esperado,
                       CAST({exprContado} AS decimal(18,2)) AS Contado,
                       CAST(cc.Diferencia AS decimal(18,2)) AS Diferencia,
                       CASE WHEN cc.Diferencia > 0 THEN 'Sobrante' WHEN cc.Diferencia < 0 THEN 'Faltante' ELSE 'Cuadrado' END AS Tipo,
                       ISNULL(cc.Observaciones,'') AS Observaciones
                FROM dbo.CorteCaja cc
                LEFT JOIN dbo.Tiendas t ON t.IdTienda = cc.IdTienda{joinCaja}{joinCajero}
                WHERE CAST(cc.Fecha AS date) BETWEEN @desde AND @hasta{candado}{candadoCaja}{whereTipo}
                ORDER BY cc.Fecha DESC, cc.Folio DESC";

            var tabla = new DataTable();
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@desde", f.Desde);
                cmd.Parameters.AddWithValue("@hasta", f.Hasta);
                new SqlDataAdapter(cmd).Fill(tabla);
            }
            // TieneCaja and TieneCajero travel with the table so that Pintar can hide the columns
            // that come out as constant empty strings.
            return new Resultado(false, tabla, tieneCaja, tieneCajero);
        }

        /// <summary>
        /// PopulateColumns rebuilds the columns from the new table on every query, so all
        /// formatting, widths and footer sums below are applied again each time.
        /// </summary>
        private void Pintar(Resultado r, int tipo)
        {
            DataTable tabla = r.Tabla!;
            grid.DataSource = tabla;
            view.PopulateColumns();

            GridColumn? colFecha = view.Columns["Fecha"];
            if (colFecha is not null)
            {
                colFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                colFecha.DisplayFormat.FormatString = "dd/MM/yyyy";
            }
            foreach (string dinero in new[] { "Esperado", "Contado", "Diferencia" })
                Dinero(dinero);

            // Las observaciones son el comentario que escribe el cajero al cerrar su corte.
            GridColumn? colObs = view.Columns["Observaciones"];
            if (colObs is not null)
                colObs.Width = 220;

            // La base puede no guardar caja o cajero del corte: su columna sale oculta
            // (sin invadir el reporte con columnas vacías).
            GridColumn? colCaja = view.Columns["Caja"];
            // In that case the SQL returns the constant '' for every row, so the column is hidden.
            if (colCaja is not null && !r.TieneCaja) colCaja.Visible = false;
            GridColumn? colCajero = view.Columns["Cajero"];
            if (colCajero is not null && !r.TieneCajero) colCajero.Visible = false;

            view.BestFitColumns();

            // The empty-result message follows the same index mapping as the type filter in
            // Consultar.
            if (tabla.Rows.Count == 0)
            {
                lblResumen.Text = tipo switch
                {
                    1 => "No hay cortes con sobrante en el periodo elegido.",
                    2 => "No hay cortes con faltante en el periodo elegido.",
                    3 => "No hay cortes en el periodo elegido.",
                    _ => "No hay cortes con diferencia en el periodo elegido.",
                };
                return;
            }

            // Totales calculados directamente desde la tabla (sin depender de la vista).
            decimal sobrante = 0m, faltante = 0m; int nSob = 0, nFal = 0;
            // Zero differences (balanced shifts) add to neither group. With +20, -50 and -10 the
            // label reads Sobrantes: 1 ($20.00), Faltantes: 2 (-$60.00), Neto: -$40.00.
            foreach (DataRow row in tabla.Rows)
            {
                // A null difference counts as zero, that is, as balanced.
                decimal v = row["Diferencia"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Diferencia"]);
                if (v > 0m) { sobrante += v; nSob++; }
                else if (v < 0m) { faltante += v; nFal++; }
            }
            lblResumen.Text = $"Sobrantes: {nSob:n0} ({Pesos(sobrante)})   ·   Faltantes: {nFal:n0} ({Pesos(faltante)})   ·   Neto: {Pesos(sobrante + faltante)}";
        }

        private void Dinero(string campo)
        {
            GridColumn? col = view.Columns[campo];
            if (col is null) return;
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = "$#,##0.00";
            // The footer sum is visible because ShowFooter is turned on for the view in
            // InitializeComponent.
            col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, campo, "{0:$#,##0.00}");
        }

        /// <summary>
        /// Uses the same format as the grid columns, so the summary label matches the footer
        /// totals.
        /// </summary>
        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        // ------------------------------------------------------------------
        //  Diseñador
        // ------------------------------------------------------------------
        private System.ComponentModel.IContainer components = null!;
        private FlowLayoutPanel flpFiltros = null!;
        private TableLayoutPanel tlpCeldaDesde = null!;
        private LabelControl lblDesde = null!;
        private DateEdit dtDesde = null!;
        private TableLayoutPanel tlpCeldaHasta = null!;
        private LabelControl lblHasta = null!;
        private DateEdit dtHasta = null!;
        private TableLayoutPanel tlpCeldaTipo = null!;
        private LabelControl lblTipo = null!;
        private ComboBoxEdit cboTipo = null!;
        private TableLayoutPanel tlpCeldaTiendas = null!;
        private LabelControl lblTiendas = null!;
        private CheckedComboBoxEdit cboTiendas = null!;
        private TableLayoutPanel tlpCeldaCajas = null!;
        private LabelControl lblCajas = null!;
        private CheckedComboBoxEdit cboCajas = null!;
        private SimpleButton btnConsultar = null!;
        private LabelControl lblResumen = null!;
        private DevExpress.XtraGrid.GridControl grid = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView view = null!;

        protected override void Dispose(bool disposing)
        {
            // Disposing components covers only container-held components; the controls are
            // disposed through the form's Controls collection.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The order of the cboTipo items must match the index switches in Consultar and Pintar.
        /// The Load, Click and EditValueChanged handlers are wired here, not in the constructor.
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
            tlpCeldaTipo = new TableLayoutPanel();
            lblTipo = new LabelControl();
            cboTipo = new ComboBoxEdit();
            tlpCeldaTiendas = new TableLayoutPanel();
            lblTiendas = new LabelControl();
            cboTiendas = new CheckedComboBoxEdit();
            tlpCeldaCajas = new TableLayoutPanel();
            lblCajas = new LabelControl();
            cboCajas = new CheckedComboBoxEdit();
            btnConsultar = new SimpleButton();
            lblResumen = new LabelControl();
            grid = new DevExpress.XtraGrid.GridControl();
            view = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpFiltros.SuspendLayout(); tlpCeldaDesde.SuspendLayout(); ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit(); ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).BeginInit();
            tlpCeldaHasta.SuspendLayout(); ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit(); ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).BeginInit();
            tlpCeldaTipo.SuspendLayout(); ((System.ComponentModel.ISupportInitialize)cboTipo.Properties).BeginInit();
            tlpCeldaTiendas.SuspendLayout(); ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).BeginInit();
            tlpCeldaCajas.SuspendLayout(); ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit(); ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            SuspendLayout();

            // flpFiltros: barra auto-dimensionable.
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(tlpCeldaDesde);
            flpFiltros.Controls.Add(tlpCeldaHasta);
            flpFiltros.Controls.Add(tlpCeldaTipo);
            flpFiltros.Controls.Add(tlpCeldaTiendas);
            flpFiltros.Controls.Add(tlpCeldaCajas);
            flpFiltros.Controls.Add(btnConsultar);
            flpFiltros.Dock = DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new Padding(6, 4, 6, 4);
            flpFiltros.TabIndex = 0;

            // tlpCeldaDesde
            tlpCeldaDesde.ColumnCount = 2;
            tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle());
            tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle());
            tlpCeldaDesde.RowCount = 1;
            tlpCeldaDesde.RowStyles.Add(new RowStyle());
            tlpCeldaDesde.AutoSize = true;
            tlpCeldaDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaDesde.Anchor = AnchorStyles.Left;
            tlpCeldaDesde.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaDesde.Name = "tlpCeldaDesde";
            tlpCeldaDesde.TabIndex = 0;
            tlpCeldaDesde.Controls.Add(lblDesde, 0, 0);
            tlpCeldaDesde.Controls.Add(dtDesde, 1, 0);

            lblDesde.Anchor = AnchorStyles.Left;
            lblDesde.Margin = new Padding(0, 3, 6, 3);
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 0;
            lblDesde.Text = "Desde:";

            dtDesde.Anchor = AnchorStyles.Left;
            dtDesde.EditValue = null;
            dtDesde.Margin = new Padding(0, 3, 0, 3);
            dtDesde.Name = "dtDesde";
            dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
            dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtDesde.Size = new System.Drawing.Size(115, 20);
            dtDesde.TabIndex = 1;

            // tlpCeldaHasta
            tlpCeldaHasta.ColumnCount = 2;
            tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle());
            tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle());
            tlpCeldaHasta.RowCount = 1;
            tlpCeldaHasta.RowStyles.Add(new RowStyle());
            tlpCeldaHasta.AutoSize = true;
            tlpCeldaHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaHasta.Anchor = AnchorStyles.Left;
            tlpCeldaHasta.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaHasta.Name = "tlpCeldaHasta";
            tlpCeldaHasta.TabIndex = 1;
            tlpCeldaHasta.Controls.Add(lblHasta, 0, 0);
            tlpCeldaHasta.Controls.Add(dtHasta, 1, 0);

            lblHasta.Anchor = AnchorStyles.Left;
            lblHasta.Margin = new Padding(0, 3, 6, 3);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 0;
            lblHasta.Text = "Hasta:";

            dtHasta.Anchor = AnchorStyles.Left;
            dtHasta.EditValue = null;
            dtHasta.Margin = new Padding(0, 3, 0, 3);
            dtHasta.Name = "dtHasta";
            dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
            dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtHasta.Size = new System.Drawing.Size(115, 20);
            dtHasta.TabIndex = 1;

            // tlpCeldaTipo
            tlpCeldaTipo.ColumnCount = 2;
            tlpCeldaTipo.ColumnStyles.Add(new ColumnStyle());
            tlpCeldaTipo.ColumnStyles.Add(new ColumnStyle());
            tlpCeldaTipo.RowCount = 1;
            tlpCeldaTipo.RowStyles.Add(new RowStyle());
            tlpCeldaTipo.AutoSize = true;
            tlpCeldaTipo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaTipo.Anchor = AnchorStyles.Left;
            tlpCeldaTipo.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaTipo.Name = "tlpCeldaTipo";
            tlpCeldaTipo.TabIndex = 2;
            tlpCeldaTipo.Controls.Add(lblTipo, 0, 0);
            tlpCeldaTipo.Controls.Add(cboTipo, 1, 0);

            lblTipo.Anchor = AnchorStyles.Left;
            lblTipo.Margin = new Padding(0, 3, 6, 3);
            lblTipo.Name = "lblTipo";
            lblTipo.TabIndex = 0;
            lblTipo.Text = "Cortes:";

            cboTipo.Anchor = AnchorStyles.Left;
            cboTipo.EditValue = "Solo con diferencia";
            cboTipo.Margin = new Padding(0, 3, 0, 3);
            cboTipo.Name = "cboTipo";
            cboTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cboTipo.Properties.Items.AddRange(new object[] { "Solo con diferencia", "Solo sobrantes", "Solo faltantes", "Todos los cortes" });
            cboTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            cboTipo.Size = new System.Drawing.Size(160, 20);
            cboTipo.TabIndex = 1;

            // tlpCeldaTiendas
            tlpCeldaTiendas.ColumnCount = 2;
            tlpCeldaTiendas.ColumnStyles.Add(new ColumnStyle());
            tlpCeldaTiendas.ColumnStyles.Add(new ColumnStyle());
            tlpCeldaTiendas.RowCount = 1;
            tlpCeldaTiendas.RowStyles.Add(new RowStyle());
            tlpCeldaTiendas.AutoSize = true;
            tlpCeldaTiendas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaTiendas.Anchor = AnchorStyles.Left;
            tlpCeldaTiendas.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaTiendas.Name = "tlpCeldaTiendas";
            tlpCeldaTiendas.TabIndex = 3;
            tlpCeldaTiendas.Controls.Add(lblTiendas, 0, 0);
            tlpCeldaTiendas.Controls.Add(cboTiendas, 1, 0);

            lblTiendas.Anchor = AnchorStyles.Left;
            lblTiendas.Margin = new Padding(0, 3, 6, 3);
            lblTiendas.Name = "lblTiendas";
            lblTiendas.TabIndex = 0;
            lblTiendas.Text = "Tiendas:";

            cboTiendas.Anchor = AnchorStyles.Left;
            cboTiendas.Margin = new Padding(0, 3, 0, 3);
            cboTiendas.Name = "cboTiendas";
            cboTiendas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cboTiendas.Size = new System.Drawing.Size(230, 20);
            cboTiendas.TabIndex = 1;
            cboTiendas.EditValueChanged += cboTiendas_EditValueChanged;

            // tlpCeldaCajas
            tlpCeldaCajas.ColumnCount = 2;
            tlpCeldaCajas.ColumnStyles.Add(new ColumnStyle());
            tlpCeldaCajas.ColumnStyles.Add(new ColumnStyle());
            tlpCeldaCajas.RowCount = 1;
            tlpCeldaCajas.RowStyles.Add(new RowStyle());
            tlpCeldaCajas.AutoSize = true;
            tlpCeldaCajas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaCajas.Anchor = AnchorStyles.Left;
            tlpCeldaCajas.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaCajas.Name = "tlpCeldaCajas";
            tlpCeldaCajas.TabIndex = 4;
            tlpCeldaCajas.Controls.Add(lblCajas, 0, 0);
            tlpCeldaCajas.Controls.Add(cboCajas, 1, 0);

            lblCajas.Anchor = AnchorStyles.Left;
            lblCajas.Margin = new Padding(0, 3, 6, 3);
            lblCajas.Name = "lblCajas";
            lblCajas.TabIndex = 0;
            lblCajas.Text = "Cajas:";

            cboCajas.Anchor = AnchorStyles.Left;
            cboCajas.Margin = new Padding(0, 3, 0, 3);
            cboCajas.Name = "cboCajas";
            cboCajas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cboCajas.Size = new System.Drawing.Size(210, 20);
            cboCajas.TabIndex = 1;

            // btnConsultar
            btnConsultar.Anchor = AnchorStyles.Left;
            btnConsultar.Margin = new Padding(0, 3, 12, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new System.Drawing.Size(110, 28);
            btnConsultar.TabIndex = 5;
            btnConsultar.Text = TextoConsultar;
            btnConsultar.Click += btnConsultar_Click;

            // lblResumen
            lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblResumen.Appearance.Options.UseFont = true;
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblResumen.Dock = DockStyle.Top;
            lblResumen.Name = "lblResumen";
            lblResumen.Padding = new Padding(8, 4, 8, 4);
            lblResumen.TabIndex = 1;
            lblResumen.Text = "Elija el periodo, las tiendas y las cajas, y presione Consultar.";

            // grid
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 2;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ShowGroupPanel = false;

            ClientSize = new System.Drawing.Size(940, 580);
            // Orden de acoplado: la barra de filtros queda arriba del todo.
            Controls.Add(grid);
            Controls.Add(lblResumen);
            Controls.Add(flpFiltros);
            Name = "FrmReporteDiferenciasCaja";
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            WindowState = FormWindowState.Maximized;
            Load += FrmReporteDiferenciasCaja_Load;
            flpFiltros.ResumeLayout(false); flpFiltros.PerformLayout();
            tlpCeldaDesde.ResumeLayout(false); tlpCeldaDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).EndInit();
            tlpCeldaHasta.ResumeLayout(false); tlpCeldaHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).EndInit();
            tlpCeldaTipo.ResumeLayout(false); tlpCeldaTipo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboTipo.Properties).EndInit();
            tlpCeldaTiendas.ResumeLayout(false); tlpCeldaTiendas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).EndInit();
            tlpCeldaCajas.ResumeLayout(false); tlpCeldaCajas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit(); ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ResumeLayout(false); PerformLayout();
        }
    }
}
