/*
 * Windows Forms screen for consulting and following up medical prescriptions, with two tabs: a
 * filtered search of prescriptions with a line-item detail pane, and an alerts view of
 * prescriptions about to expire plus pending fills. Every data access goes through the single
 * RecetasService instance. Selecting a row in the search grid loads that prescription's detail and
 * decides whether the fill button is enabled. That button opens FrmSurtirReceta and re-runs the
 * search when the dialog returns OK. Alerts load when the alerts tab becomes selected after the
 * form's Load event, or when the refresh button is pressed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid; // Necesario para GridView
using DevExpress.XtraTab;
using IxriZo.Farmacia;
using IxriZo.Ventas;

namespace IxriZo.Farmacia
{
    public sealed class FrmRecetas : XtraForm
    {
        /// <summary>
        /// Set by the Load handler; until then tab changes do not trigger the alerts query.
        /// </summary>
        private bool _cargada;
        private System.ComponentModel.IContainer components = null;
        private XtraTabControl _tabs;
        private XtraTabPage _tabConsulta;
        private TableLayoutPanel tlpConsulta;
        private FlowLayoutPanel flpFiltros;
        private SearchControl _searchCons;
        private ComboBoxEdit _cmbFiltroEstado;
        private LabelControl lblDesde;
        private DateEdit _dtConsDesde;
        private LabelControl lblHasta;
        private DateEdit _dtConsDe;
        private SimpleButton btnBuscar;
        private CheckEdit _chkSoloCtrl;
        private LabelControl _lblEstadoConsulta;
        private GridControl _gridCons;
        private GridView _viewCons;
        private GridColumn colConsFolioInterno;
        private GridColumn colConsFolioReceta;
        private GridColumn colConsMedico;
        private GridColumn colConsPaciente;
        private GridColumn colConsTipo;
        private GridColumn colConsEmision;
        private GridColumn colConsVencimiento;
        private GridColumn colConsEstado;
        private GridColumn colConsSurtidos;
        private GridColumn colConsHabilitado;
        private TableLayoutPanel tlpConsultaDetalle;
        private FlowLayoutPanel flpDetalleBotones;
        private SimpleButton _btnSurtir;
        private GridControl _gridDetCons;
        private GridView _viewDetCons;
        private XtraTabPage _tabAlertas;
        private TableLayoutPanel tlpAlertas;
        private FlowLayoutPanel flpAlertasBarra;
        private LabelControl lblDias;
        private SpinEdit _spnDiasAlerta;
        private LabelControl lblDias2;
        private SimpleButton btnActualizarAlertas;
        private LabelControl lblAlertasVencer;
        private GridControl _gridAlertas;
        private GridView _viewAlertas;
        private GridColumn colAlFolio;
        private GridColumn colAlMedico;
        private GridColumn colAlPaciente;
        private GridColumn colAlVence;
        private GridColumn colAlDias;
        private GridColumn colAlEstado;
        private LabelControl lblAlertasPendientes;
        private GridControl _gridPendientes;
        private GridView _viewPendientes;
        private GridColumn colPeFolio;
        private GridColumn colPeMedico;
        private GridColumn colPePaciente;
        private GridColumn colPeVence;
        private GridColumn colPeDias;
        private GridColumn colPeEstado;
        /// <summary>
        /// Shared by every query method on this form.
        /// </summary>
        private readonly RecetasService _svc = new RecetasService();

        public FrmRecetas()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it styles and fills controls that
            // InitializeComponent creates.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.Estilo(_btnSurtir, TemaTouch.Exito, Color.White, 9f, bold: true);

            // The callback replays the focused-row handler with the current handle as both old and
            // new row, so the detail pane reloads for the row already focused.
            IxriZo.Reportes.GridViewHelper.ReforzarSeleccion(_viewCons, () =>
                ViewCons_FocusedRowChanged(_viewCons, new FocusedRowChangedEventArgs(_viewCons.FocusedRowHandle, _viewCons.FocusedRowHandle)));

            // Periodo inicial: últimos 3 meses (hora del sistema).
            var hoy = Configuracion.HorarioSistema.Ahora().Date;
            // With a system date of 15 May the default range is 15 Feb to 15 May; AddMonths clamps
            // day overflow, so 31 May gives 28 or 29 Feb.
            _dtConsDesde.EditValue = hoy.AddMonths(-3);
            _dtConsDe.EditValue    = hoy;
        }

        private void FrmRecetas_Load(object sender, EventArgs e) => _cargada = true;

        private void Tabs_SelectedPageChanged(object sender, TabPageChangedEventArgs e)
        {
            if (_cargada) CambioTab();
        }

        private void CambioTab()
        {
            // The task is discarded; CargarAlertasAsync handles its own errors.
            if (_tabs.SelectedTabPage == _tabAlertas)
                _ = CargarAlertasAsync();
        }

        // ========== Búsqueda ==========

        private async void SearchCons_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // Stops the Enter key from reaching the editor after it starts the search.
            e.SuppressKeyPress = true;
            await BuscarRecetasAsync();
        }

        private async void BtnBuscar_Click(object sender, EventArgs e)
            => await BuscarRecetasAsync();

        private async Task BuscarRecetasAsync()
        {
            try
            {
                // A null EditValue falls back to "TODAS", which is sent to the service as a null
                // Estado.
                var estado = _cmbFiltroEstado.EditValue?.ToString() ?? "TODAS";
                var f = new FiltroRecetas
                {
                    Estado          = estado == "TODAS" ? null : estado,
                    Desde           = _dtConsDesde.EditValue as DateTime?,
                    Hasta           = _dtConsDe.EditValue    as DateTime?,
                    TextoBusqueda   = _searchCons.Text.Trim(),
                    SoloControlados = _chkSoloCtrl.Checked
                };

                _lblEstadoConsulta.Text = "Buscando…";
                _gridCons.DataSource = await _svc.BuscarRecetasAsync(f);
                // DataRowCount is read from the view after the new DataSource is bound, so it
                // counts the rows just returned.
                int n = _viewCons.DataRowCount;
                // Singular only for exactly 1; N0 adds digit grouping per the current culture, so
                // 1234 shows as "1,234 recetas." in an English culture.
                _lblEstadoConsulta.Text = n == 1 ? "1 receta." : $"{n:N0} recetas.";
            }
            catch (Exception ex)
            {
                // The status label is replaced so it no longer shows "Buscando…" after a failure.
                _lblEstadoConsulta.Text = "No se pudo consultar.";
                XtraMessageBox.Show("Error al buscar recetas:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void ViewCons_FocusedRowChanged(object s, FocusedRowChangedEventArgs e)
        {
            // Negative handles mean no data row is focused, for example the grid is empty.
            if (e.FocusedRowHandle < 0) { return; }
            var r = _viewCons.GetRow(e.FocusedRowHandle) as Receta;
            if (r == null) return;

            try
            {
                // The full prescription is fetched again by IdReceta because the grid row carries
                // only summary fields.
                var det = await _svc.ObtenerRecetaAsync(r.IdReceta);
                _gridDetCons.DataSource = det?.Detalle;
                // Filling is allowed only for PENDIENTE or SURTIDA_PARCIAL; a null result disables
                // the button and empties the detail grid.
                _btnSurtir.Enabled = det != null &&
                    (det.Estado == "PENDIENTE" || det.Estado == "SURTIDA_PARCIAL");
            }
            catch (Exception ex)
            {
                // On error the detail pane and button are reset so they do not show the previous
                // row's state.
                _gridDetCons.DataSource = null;
                _btnSurtir.Enabled = false;
                XtraMessageBox.Show("Error al cargar la receta:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ViewCons_RowStyle(object sender, DevExpress.XtraGrid.Views.Grid.RowStyleEventArgs e)
        {
            var r = _viewCons.GetRow(e.RowHandle) as Receta;
            if (r == null) return;

            // Only four states get a colour; PENDIENTE and any other value keep the default row
            // appearance.
            Color? color = r.Estado switch
            {
                "SURTIDA"           => IxriZo.Helpers.ColorSemantico.Bueno,
                "SURTIDA_PARCIAL"   => IxriZo.Helpers.ColorSemantico.Alerta,
                "VENCIDA"           => IxriZo.Helpers.ColorSemantico.Neutro,
                "CANCELADA"         => IxriZo.Helpers.ColorSemantico.Neutro,
                _ => null
            };

            if (color == null) return;
            var (bg, fg) = IxriZo.Helpers.ColorSemantico.Suave(color.Value);
            e.Appearance.BackColor = bg;
            e.Appearance.ForeColor = fg;
            // HighPriority lets this colouring override the view's own row appearance.
            e.HighPriority = true;
        }

        private async void BtnSurtirDesdeConsulta_Click(object s, EventArgs e)
        {
            if (_viewCons.FocusedRowHandle < 0) return;
            var r = _viewCons.GetRow(_viewCons.FocusedRowHandle) as Receta;
            if (r == null) return;

            try
            {
                // The prescription is re-read rather than taken from the grid row, so the dialog
                // receives current detail data.
                var receta = await _svc.ObtenerRecetaAsync(r.IdReceta);
                if (receta == null) return;

                using var frmSurt = new FrmSurtirReceta(receta);
                // Only an OK result refreshes the search; cancelling leaves the grid as it was.
                if (frmSurt.ShowDialog(this) == DialogResult.OK)
                    await BuscarRecetasAsync();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al abrir la receta:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ========== Alertas ==========

        private async void BtnActualizarAlertas_Click(object sender, EventArgs e)
            => await CargarAlertasAsync();

        private async Task CargarAlertasAsync()
        {
            try
            {
                // The spinner is limited to whole values from 1 to 60, default 7, so the cast does
                // not truncate.
                int dias = (int)_spnDiasAlerta.Value;
                _gridAlertas.DataSource = await _svc.ObtenerRecetasPorVencerAsync(dias);
                // The two queries run one after the other; if the first throws, the pending grid
                // keeps its old data.
                _gridPendientes.DataSource = await _svc.ObtenerSurtidosPendientesAsync();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar alertas:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ========== Estilos de grid alertas ==========

        private void ViewAlertas_RowStyle(object sender, DevExpress.XtraGrid.Views.Grid.RowStyleEventArgs e)
        {
            // This handler serves both alert grids, so it reads the row from whichever view raised
            // the event.
            if (sender is not DevExpress.XtraGrid.Views.Grid.GridView v) return;
            // Rows that are not RecetaAlerta keep their default look.
            if (v.GetRow(e.RowHandle) is not RecetaAlerta r) return;

            // Cases are checked in order: -2 days gives Malo, 10 gives Alerta, 20 gives no colour.
            Color? color = r.DiasParaVencer switch
            {
                <= 0        => IxriZo.Helpers.ColorSemantico.Malo,   // Vencida
                <= 15       => IxriZo.Helpers.ColorSemantico.Alerta, // Próxima a vencer
                _           => null
            };

            if (color == null) return;
            var (bg, fg) = IxriZo.Helpers.ColorSemantico.Suave(color.Value);
            e.Appearance.BackColor = bg;
            e.Appearance.ForeColor = fg;
            e.HighPriority = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Every BeginInit and SuspendLayout here is paired with an EndInit or ResumeLayout at the
        /// end. Grid columns bind by FieldName, so renaming a model property requires the matching
        /// FieldName to change. Both alert views share ViewAlertas_RowStyle.
        /// </summary>
        private void InitializeComponent()
        {
            _tabs = new XtraTabControl();
            _tabConsulta = new XtraTabPage();
            tlpConsulta = new TableLayoutPanel();
            flpFiltros = new FlowLayoutPanel();
            _searchCons = new SearchControl();
            _cmbFiltroEstado = new ComboBoxEdit();
            lblDesde = new LabelControl();
            _dtConsDesde = new DateEdit();
            lblHasta = new LabelControl();
            _dtConsDe = new DateEdit();
            btnBuscar = new SimpleButton();
            _chkSoloCtrl = new CheckEdit();
            _lblEstadoConsulta = new LabelControl();
            _gridCons = new GridControl();
            _viewCons = new GridView();
            colConsFolioInterno = new GridColumn();
            colConsFolioReceta = new GridColumn();
            colConsMedico = new GridColumn();
            colConsPaciente = new GridColumn();
            colConsTipo = new GridColumn();
            colConsEmision = new GridColumn();
            colConsVencimiento = new GridColumn();
            colConsEstado = new GridColumn();
            colConsSurtidos = new GridColumn();
            colConsHabilitado = new GridColumn();
            tlpConsultaDetalle = new TableLayoutPanel();
            flpDetalleBotones = new FlowLayoutPanel();
            _btnSurtir = new SimpleButton();
            _gridDetCons = new GridControl();
            _viewDetCons = new GridView();
            _tabAlertas = new XtraTabPage();
            tlpAlertas = new TableLayoutPanel();
            flpAlertasBarra = new FlowLayoutPanel();
            lblDias = new LabelControl();
            _spnDiasAlerta = new SpinEdit();
            lblDias2 = new LabelControl();
            btnActualizarAlertas = new SimpleButton();
            lblAlertasVencer = new LabelControl();
            _gridAlertas = new GridControl();
            _viewAlertas = new GridView();
            colAlFolio = new GridColumn();
            colAlMedico = new GridColumn();
            colAlPaciente = new GridColumn();
            colAlVence = new GridColumn();
            colAlDias = new GridColumn();
            colAlEstado = new GridColumn();
            lblAlertasPendientes = new LabelControl();
            _gridPendientes = new GridControl();
            _viewPendientes = new GridView();
            colPeFolio = new GridColumn();
            colPeMedico = new GridColumn();
            colPePaciente = new GridColumn();
            colPeVence = new GridColumn();
            colPeDias = new GridColumn();
            colPeEstado = new GridColumn();
            ((System.ComponentModel.ISupportInitialize)_tabs).BeginInit();
            _tabs.SuspendLayout();
            _tabConsulta.SuspendLayout();
            tlpConsulta.SuspendLayout();
            flpFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_searchCons.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbFiltroEstado.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtConsDesde.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtConsDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtConsDe.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtConsDe.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkSoloCtrl.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_gridCons).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewCons).BeginInit();
            tlpConsultaDetalle.SuspendLayout();
            flpDetalleBotones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridDetCons).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewDetCons).BeginInit();
            _tabAlertas.SuspendLayout();
            tlpAlertas.SuspendLayout();
            flpAlertasBarra.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnDiasAlerta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_gridAlertas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewAlertas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_gridPendientes).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewPendientes).BeginInit();
            SuspendLayout();
            //
            // _tabs
            //
            _tabs.Dock = DockStyle.Fill;
            _tabs.Location = new Point(0, 0);
            _tabs.Name = "_tabs";
            _tabs.SelectedTabPage = _tabConsulta;
            _tabs.Size = new Size(1000, 650);
            _tabs.TabIndex = 0;
            _tabs.TabPages.AddRange(new XtraTabPage[] { _tabConsulta, _tabAlertas });
            _tabs.SelectedPageChanged += Tabs_SelectedPageChanged;
            //
            // _tabConsulta
            //
            _tabConsulta.Controls.Add(tlpConsulta);
            _tabConsulta.Name = "_tabConsulta";
            _tabConsulta.Size = new Size(998, 625);
            _tabConsulta.Text = "Consulta y Seguimiento";
            //
            // tlpConsulta
            //
            tlpConsulta.ColumnCount = 1;
            tlpConsulta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpConsulta.Controls.Add(flpFiltros, 0, 0);
            tlpConsulta.Controls.Add(_gridCons, 0, 1);
            tlpConsulta.Controls.Add(tlpConsultaDetalle, 0, 2);
            tlpConsulta.Dock = DockStyle.Fill;
            tlpConsulta.Location = new Point(0, 0);
            tlpConsulta.Name = "tlpConsulta";
            tlpConsulta.RowCount = 3;
            tlpConsulta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpConsulta.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));
            tlpConsulta.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
            tlpConsulta.Size = new Size(998, 625);
            tlpConsulta.TabIndex = 0;
            //
            // flpFiltros
            //
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(_searchCons);
            flpFiltros.Controls.Add(_cmbFiltroEstado);
            flpFiltros.Controls.Add(lblDesde);
            flpFiltros.Controls.Add(_dtConsDesde);
            flpFiltros.Controls.Add(lblHasta);
            flpFiltros.Controls.Add(_dtConsDe);
            flpFiltros.Controls.Add(btnBuscar);
            flpFiltros.Controls.Add(_chkSoloCtrl);
            flpFiltros.Controls.Add(_lblEstadoConsulta);
            flpFiltros.Dock = DockStyle.Fill;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new Padding(4);
            flpFiltros.Size = new Size(992, 42);
            flpFiltros.TabIndex = 0;
            //
            // _searchCons
            //
            _searchCons.Margin = new Padding(3, 5, 3, 3);
            _searchCons.Name = "_searchCons";
            _searchCons.Properties.NullValuePrompt = "Buscar receta o paciente...";
            _searchCons.Size = new Size(220, 24);
            _searchCons.TabIndex = 0;
            _searchCons.KeyDown += SearchCons_KeyDown;
            //
            // _cmbFiltroEstado
            //
            _cmbFiltroEstado.EditValue = "TODAS";
            _cmbFiltroEstado.Margin = new Padding(3, 7, 3, 3);
            _cmbFiltroEstado.Name = "_cmbFiltroEstado";
            _cmbFiltroEstado.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cmbFiltroEstado.Properties.Items.AddRange(new object[] { "TODAS", "PENDIENTE", "SURTIDA_PARCIAL", "SURTIDA", "VENCIDA", "CANCELADA" });
            _cmbFiltroEstado.Size = new Size(140, 20);
            _cmbFiltroEstado.TabIndex = 1;
            //
            // lblDesde
            //
            lblDesde.Margin = new Padding(9, 10, 3, 3);
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 2;
            lblDesde.Text = "Desde:";
            //
            // _dtConsDesde
            //
            _dtConsDesde.EditValue = null;
            _dtConsDesde.Margin = new Padding(3, 7, 3, 3);
            _dtConsDesde.Name = "_dtConsDesde";
            _dtConsDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _dtConsDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _dtConsDesde.Size = new Size(110, 20);
            _dtConsDesde.TabIndex = 3;
            //
            // lblHasta
            //
            lblHasta.Margin = new Padding(9, 10, 3, 3);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 4;
            lblHasta.Text = "Hasta:";
            //
            // _dtConsDe
            //
            _dtConsDe.EditValue = null;
            _dtConsDe.Margin = new Padding(3, 7, 3, 3);
            _dtConsDe.Name = "_dtConsDe";
            _dtConsDe.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _dtConsDe.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _dtConsDe.Size = new Size(110, 20);
            _dtConsDe.TabIndex = 5;
            //
            // btnBuscar
            //
            btnBuscar.Margin = new Padding(9, 4, 3, 3);
            btnBuscar.Name = "btnBuscar";
            btnBuscar.Size = new Size(90, 28);
            btnBuscar.TabIndex = 6;
            btnBuscar.Text = "🔍 Buscar";
            btnBuscar.Click += BtnBuscar_Click;
            //
            // _chkSoloCtrl
            //
            _chkSoloCtrl.Margin = new Padding(9, 8, 3, 3);
            _chkSoloCtrl.Name = "_chkSoloCtrl";
            _chkSoloCtrl.Properties.Caption = "Solo controlados";
            _chkSoloCtrl.Size = new Size(130, 20);
            _chkSoloCtrl.TabIndex = 7;
            //
            // _lblEstadoConsulta
            //
            _lblEstadoConsulta.Margin = new Padding(12, 10, 3, 3);
            _lblEstadoConsulta.Name = "_lblEstadoConsulta";
            _lblEstadoConsulta.TabIndex = 8;
            _lblEstadoConsulta.Text = "Elija el periodo y presione Buscar.";
            //
            // _gridCons
            //
            _gridCons.Dock = DockStyle.Fill;
            _gridCons.MainView = _viewCons;
            _gridCons.Name = "_gridCons";
            _gridCons.Size = new Size(992, 343);
            _gridCons.TabIndex = 1;
            _gridCons.ViewCollection.AddRange(new BaseView[] { _viewCons });
            //
            // _viewCons
            //
            _viewCons.Columns.AddRange(new GridColumn[] { colConsFolioInterno, colConsFolioReceta, colConsMedico, colConsPaciente, colConsTipo, colConsEmision, colConsVencimiento, colConsEstado, colConsSurtidos, colConsHabilitado });
            _viewCons.GridControl = _gridCons;
            _viewCons.Name = "_viewCons";
            _viewCons.OptionsBehavior.Editable = false;
            _viewCons.OptionsView.ColumnAutoWidth = false;
            _viewCons.OptionsView.ShowGroupPanel = false;
            _viewCons.RowStyle += ViewCons_RowStyle;
            _viewCons.FocusedRowChanged += ViewCons_FocusedRowChanged;
            //
            // colConsFolioInterno
            //
            colConsFolioInterno.Caption = "Folio Int.";
            colConsFolioInterno.FieldName = "FolioInterno";
            colConsFolioInterno.Name = "colConsFolioInterno";
            colConsFolioInterno.Visible = true;
            colConsFolioInterno.VisibleIndex = 0;
            colConsFolioInterno.Width = 80;
            //
            // colConsFolioReceta
            //
            colConsFolioReceta.Caption = "Folio Receta";
            colConsFolioReceta.FieldName = "FolioReceta";
            colConsFolioReceta.Name = "colConsFolioReceta";
            colConsFolioReceta.Visible = true;
            colConsFolioReceta.VisibleIndex = 1;
            colConsFolioReceta.Width = 100;
            //
            // colConsMedico
            //
            colConsMedico.Caption = "Médico";
            colConsMedico.FieldName = "NombreMedico";
            colConsMedico.Name = "colConsMedico";
            colConsMedico.Visible = true;
            colConsMedico.VisibleIndex = 2;
            colConsMedico.Width = 180;
            //
            // colConsPaciente
            //
            colConsPaciente.Caption = "Paciente";
            colConsPaciente.FieldName = "NombrePaciente";
            colConsPaciente.Name = "colConsPaciente";
            colConsPaciente.Visible = true;
            colConsPaciente.VisibleIndex = 3;
            colConsPaciente.Width = 160;
            //
            // colConsTipo
            //
            colConsTipo.Caption = "Tipo";
            colConsTipo.FieldName = "NombreTipoReceta";
            colConsTipo.Name = "colConsTipo";
            colConsTipo.Visible = true;
            colConsTipo.VisibleIndex = 4;
            colConsTipo.Width = 130;
            //
            // colConsEmision
            //
            colConsEmision.Caption = "Emisión";
            colConsEmision.FieldName = "FechaEmision";
            colConsEmision.Name = "colConsEmision";
            colConsEmision.Visible = true;
            colConsEmision.VisibleIndex = 5;
            colConsEmision.Width = 90;
            //
            // colConsVencimiento
            //
            colConsVencimiento.Caption = "Vencimiento";
            colConsVencimiento.FieldName = "FechaVencimiento";
            colConsVencimiento.Name = "colConsVencimiento";
            colConsVencimiento.Visible = true;
            colConsVencimiento.VisibleIndex = 6;
            colConsVencimiento.Width = 90;
            //
            // colConsEstado
            //
            colConsEstado.Caption = "Estado";
            colConsEstado.FieldName = "Estado";
            colConsEstado.Name = "colConsEstado";
            colConsEstado.Visible = true;
            colConsEstado.VisibleIndex = 7;
            colConsEstado.Width = 110;
            //
            // colConsSurtidos
            //
            colConsSurtidos.Caption = "Surtidos";
            colConsSurtidos.FieldName = "SurtidosRealizados";
            colConsSurtidos.Name = "colConsSurtidos";
            colConsSurtidos.Visible = true;
            colConsSurtidos.VisibleIndex = 8;
            colConsSurtidos.Width = 70;
            //
            // colConsHabilitado
            //
            colConsHabilitado.Caption = "Ctrl.";
            colConsHabilitado.FieldName = "MedicoHabilitado";
            colConsHabilitado.Name = "colConsHabilitado";
            colConsHabilitado.Visible = true;
            colConsHabilitado.VisibleIndex = 9;
            colConsHabilitado.Width = 50;
            //
            // tlpConsultaDetalle
            //
            tlpConsultaDetalle.ColumnCount = 1;
            tlpConsultaDetalle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpConsultaDetalle.Controls.Add(flpDetalleBotones, 0, 0);
            tlpConsultaDetalle.Controls.Add(_gridDetCons, 0, 1);
            tlpConsultaDetalle.Dock = DockStyle.Fill;
            tlpConsultaDetalle.Margin = new Padding(0);
            tlpConsultaDetalle.Name = "tlpConsultaDetalle";
            tlpConsultaDetalle.RowCount = 2;
            tlpConsultaDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpConsultaDetalle.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpConsultaDetalle.Size = new Size(998, 234);
            tlpConsultaDetalle.TabIndex = 2;
            //
            // flpDetalleBotones
            //
            flpDetalleBotones.AutoSize = true;
            flpDetalleBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpDetalleBotones.Controls.Add(_btnSurtir);
            flpDetalleBotones.Dock = DockStyle.Fill;
            flpDetalleBotones.Name = "flpDetalleBotones";
            flpDetalleBotones.Size = new Size(992, 32);
            flpDetalleBotones.TabIndex = 0;
            //
            // _btnSurtir
            //
            _btnSurtir.Location = new Point(3, 3);
            _btnSurtir.Name = "_btnSurtir";
            _btnSurtir.Size = new Size(150, 26);
            _btnSurtir.TabIndex = 0;
            _btnSurtir.Text = "💊 Ver surtido";
            _btnSurtir.Click += BtnSurtirDesdeConsulta_Click;
            //
            // _gridDetCons
            //
            _gridDetCons.Dock = DockStyle.Fill;
            _gridDetCons.MainView = _viewDetCons;
            _gridDetCons.Name = "_gridDetCons";
            _gridDetCons.Size = new Size(992, 190);
            _gridDetCons.TabIndex = 1;
            _gridDetCons.ViewCollection.AddRange(new BaseView[] { _viewDetCons });
            //
            // _viewDetCons
            //
            _viewDetCons.GridControl = _gridDetCons;
            _viewDetCons.Name = "_viewDetCons";
            _viewDetCons.OptionsBehavior.Editable = false;
            _viewDetCons.OptionsView.ShowGroupPanel = false;
            //
            // _tabAlertas
            //
            _tabAlertas.Controls.Add(tlpAlertas);
            _tabAlertas.Name = "_tabAlertas";
            _tabAlertas.Size = new Size(998, 625);
            _tabAlertas.Text = "Alertas";
            //
            // tlpAlertas
            //
            tlpAlertas.ColumnCount = 1;
            tlpAlertas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpAlertas.Controls.Add(flpAlertasBarra, 0, 0);
            tlpAlertas.Controls.Add(lblAlertasVencer, 0, 1);
            tlpAlertas.Controls.Add(_gridAlertas, 0, 2);
            tlpAlertas.Controls.Add(lblAlertasPendientes, 0, 3);
            tlpAlertas.Controls.Add(_gridPendientes, 0, 4);
            tlpAlertas.Dock = DockStyle.Fill;
            tlpAlertas.Location = new Point(0, 0);
            tlpAlertas.Name = "tlpAlertas";
            tlpAlertas.RowCount = 5;
            tlpAlertas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpAlertas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpAlertas.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            tlpAlertas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpAlertas.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            tlpAlertas.Size = new Size(998, 625);
            tlpAlertas.TabIndex = 0;
            //
            // flpAlertasBarra
            //
            flpAlertasBarra.AutoSize = true;
            flpAlertasBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpAlertasBarra.Controls.Add(lblDias);
            flpAlertasBarra.Controls.Add(_spnDiasAlerta);
            flpAlertasBarra.Controls.Add(lblDias2);
            flpAlertasBarra.Controls.Add(btnActualizarAlertas);
            flpAlertasBarra.Dock = DockStyle.Fill;
            flpAlertasBarra.Name = "flpAlertasBarra";
            flpAlertasBarra.Padding = new Padding(4);
            flpAlertasBarra.Size = new Size(992, 42);
            flpAlertasBarra.TabIndex = 0;
            //
            // lblDias
            //
            lblDias.Margin = new Padding(3, 10, 3, 3);
            lblDias.Name = "lblDias";
            lblDias.TabIndex = 0;
            lblDias.Text = "Alertar recetas que vencen en:";
            //
            // _spnDiasAlerta
            //
            _spnDiasAlerta.EditValue = new decimal(new int[] { 7, 0, 0, 0 });
            _spnDiasAlerta.Margin = new Padding(3, 7, 3, 3);
            _spnDiasAlerta.Name = "_spnDiasAlerta";
            _spnDiasAlerta.Properties.IsFloatValue = false;
            _spnDiasAlerta.Properties.MaxValue = new decimal(new int[] { 60, 0, 0, 0 });
            _spnDiasAlerta.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            _spnDiasAlerta.Size = new Size(70, 20);
            _spnDiasAlerta.TabIndex = 1;
            _spnDiasAlerta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            //
            // lblDias2
            //
            lblDias2.Margin = new Padding(3, 10, 3, 3);
            lblDias2.Name = "lblDias2";
            lblDias2.TabIndex = 2;
            lblDias2.Text = "días";
            //
            // btnActualizarAlertas
            //
            btnActualizarAlertas.Margin = new Padding(12, 4, 3, 3);
            btnActualizarAlertas.Name = "btnActualizarAlertas";
            btnActualizarAlertas.Size = new Size(110, 28);
            btnActualizarAlertas.TabIndex = 3;
            btnActualizarAlertas.Text = "🔄 Actualizar";
            btnActualizarAlertas.Click += BtnActualizarAlertas_Click;
            //
            // lblAlertasVencer
            //
            lblAlertasVencer.Appearance.FontStyleDelta = FontStyle.Bold;
            lblAlertasVencer.Appearance.Options.UseFont = true;
            lblAlertasVencer.Margin = new Padding(6, 6, 3, 3);
            lblAlertasVencer.Name = "lblAlertasVencer";
            lblAlertasVencer.TabIndex = 1;
            lblAlertasVencer.Text = "⚠\uFE0F Recetas próximas a vencer";
            //
            // _gridAlertas
            //
            _gridAlertas.Dock = DockStyle.Fill;
            _gridAlertas.MainView = _viewAlertas;
            _gridAlertas.Name = "_gridAlertas";
            _gridAlertas.Size = new Size(992, 250);
            _gridAlertas.TabIndex = 2;
            _gridAlertas.ViewCollection.AddRange(new BaseView[] { _viewAlertas });
            //
            // _viewAlertas
            //
            _viewAlertas.Columns.AddRange(new GridColumn[] { colAlFolio, colAlMedico, colAlPaciente, colAlVence, colAlDias, colAlEstado });
            _viewAlertas.GridControl = _gridAlertas;
            _viewAlertas.Name = "_viewAlertas";
            _viewAlertas.OptionsBehavior.Editable = false;
            _viewAlertas.OptionsView.ColumnAutoWidth = false;
            _viewAlertas.OptionsView.ShowGroupPanel = false;
            _viewAlertas.RowStyle += ViewAlertas_RowStyle;
            //
            // colAlFolio
            //
            colAlFolio.Caption = "Folio";
            colAlFolio.FieldName = "FolioInterno";
            colAlFolio.Name = "colAlFolio";
            colAlFolio.Visible = true;
            colAlFolio.VisibleIndex = 0;
            colAlFolio.Width = 80;
            //
            // colAlMedico
            //
            colAlMedico.Caption = "Médico";
            colAlMedico.FieldName = "NombreMedico";
            colAlMedico.Name = "colAlMedico";
            colAlMedico.Visible = true;
            colAlMedico.VisibleIndex = 1;
            colAlMedico.Width = 180;
            //
            // colAlPaciente
            //
            colAlPaciente.Caption = "Paciente";
            colAlPaciente.FieldName = "NombrePaciente";
            colAlPaciente.Name = "colAlPaciente";
            colAlPaciente.Visible = true;
            colAlPaciente.VisibleIndex = 2;
            colAlPaciente.Width = 160;
            //
            // colAlVence
            //
            colAlVence.Caption = "Vence";
            colAlVence.FieldName = "FechaVencimiento";
            colAlVence.Name = "colAlVence";
            colAlVence.Visible = true;
            colAlVence.VisibleIndex = 3;
            colAlVence.Width = 90;
            //
            // colAlDias
            //
            colAlDias.Caption = "Días";
            colAlDias.FieldName = "DiasParaVencer";
            colAlDias.Name = "colAlDias";
            colAlDias.Visible = true;
            colAlDias.VisibleIndex = 4;
            colAlDias.Width = 60;
            //
            // colAlEstado
            //
            colAlEstado.Caption = "Estado";
            colAlEstado.FieldName = "Estado";
            colAlEstado.Name = "colAlEstado";
            colAlEstado.Visible = true;
            colAlEstado.VisibleIndex = 5;
            colAlEstado.Width = 110;
            //
            // lblAlertasPendientes
            //
            lblAlertasPendientes.Appearance.FontStyleDelta = FontStyle.Bold;
            lblAlertasPendientes.Appearance.Options.UseFont = true;
            lblAlertasPendientes.Margin = new Padding(6, 9, 3, 3);
            lblAlertasPendientes.Name = "lblAlertasPendientes";
            lblAlertasPendientes.TabIndex = 3;
            lblAlertasPendientes.Text = "⏳ Surtidos pendientes";
            //
            // _gridPendientes
            //
            _gridPendientes.Dock = DockStyle.Fill;
            _gridPendientes.MainView = _viewPendientes;
            _gridPendientes.Name = "_gridPendientes";
            _gridPendientes.Size = new Size(992, 250);
            _gridPendientes.TabIndex = 4;
            _gridPendientes.ViewCollection.AddRange(new BaseView[] { _viewPendientes });
            //
            // _viewPendientes
            //
            _viewPendientes.Columns.AddRange(new GridColumn[] { colPeFolio, colPeMedico, colPePaciente, colPeVence, colPeDias, colPeEstado });
            _viewPendientes.GridControl = _gridPendientes;
            _viewPendientes.Name = "_viewPendientes";
            _viewPendientes.OptionsBehavior.Editable = false;
            _viewPendientes.OptionsView.ColumnAutoWidth = false;
            _viewPendientes.OptionsView.ShowGroupPanel = false;
            _viewPendientes.RowStyle += ViewAlertas_RowStyle;
            //
            // colPeFolio
            //
            colPeFolio.Caption = "Folio";
            colPeFolio.FieldName = "FolioInterno";
            colPeFolio.Name = "colPeFolio";
            colPeFolio.Visible = true;
            colPeFolio.VisibleIndex = 0;
            colPeFolio.Width = 80;
            //
            // colPeMedico
            //
            colPeMedico.Caption = "Médico";
            colPeMedico.FieldName = "NombreMedico";
            colPeMedico.Name = "colPeMedico";
            colPeMedico.Visible = true;
            colPeMedico.VisibleIndex = 1;
            colPeMedico.Width = 180;
            //
            // colPePaciente
            //
            colPePaciente.Caption = "Paciente";
            colPePaciente.FieldName = "NombrePaciente";
            colPePaciente.Name = "colPePaciente";
            colPePaciente.Visible = true;
            colPePaciente.VisibleIndex = 2;
            colPePaciente.Width = 160;
            //
            // colPeVence
            //
            colPeVence.Caption = "Vence";
            colPeVence.FieldName = "FechaVencimiento";
            colPeVence.Name = "colPeVence";
            colPeVence.Visible = true;
            colPeVence.VisibleIndex = 3;
            colPeVence.Width = 90;
            //
            // colPeDias
            //
            colPeDias.Caption = "Días";
            colPeDias.FieldName = "DiasParaVencer";
            colPeDias.Name = "colPeDias";
            colPeDias.Visible = true;
            colPeDias.VisibleIndex = 4;
            colPeDias.Width = 60;
            //
            // colPeEstado
            //
            colPeEstado.Caption = "Estado";
            colPeEstado.FieldName = "Estado";
            colPeEstado.Name = "colPeEstado";
            colPeEstado.Visible = true;
            colPeEstado.VisibleIndex = 5;
            colPeEstado.Width = 110;
            //
            // FrmRecetas
            //
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1000, 650);
            Controls.Add(_tabs);
            Name = "FrmRecetas";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Control de Recetas Médicas — COFEPRIS";
            WindowState = FormWindowState.Maximized;
            Load += FrmRecetas_Load;
            ((System.ComponentModel.ISupportInitialize)_tabs).EndInit();
            _tabs.ResumeLayout(false);
            _tabConsulta.ResumeLayout(false);
            tlpConsulta.ResumeLayout(false);
            tlpConsulta.PerformLayout();
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_searchCons.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbFiltroEstado.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtConsDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtConsDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtConsDe.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtConsDe.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkSoloCtrl.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_gridCons).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewCons).EndInit();
            tlpConsultaDetalle.ResumeLayout(false);
            tlpConsultaDetalle.PerformLayout();
            flpDetalleBotones.ResumeLayout(false);
            flpDetalleBotones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_gridDetCons).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewDetCons).EndInit();
            _tabAlertas.ResumeLayout(false);
            tlpAlertas.ResumeLayout(false);
            tlpAlertas.PerformLayout();
            flpAlertasBarra.ResumeLayout(false);
            flpAlertasBarra.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnDiasAlerta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_gridAlertas).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewAlertas).EndInit();
            ((System.ComponentModel.ISupportInitialize)_gridPendientes).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewPendientes).EndInit();
            ResumeLayout(false);
        }
    }
}
