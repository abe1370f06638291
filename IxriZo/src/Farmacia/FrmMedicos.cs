/*
 * Lists doctors in a read-only grid, filtered by search text and an optional "enabled for
 * controlled drugs" checkbox, and edits one doctor at a time on a second tab. The `_medico` field
 * holds the record on the detail tab. `AbrirNuevo` makes a blank one, `AbrirEdicionAsync` loads
 * one and copies it into the editors, and `BtnGuardar_Click` copies the editors back, rejects a
 * duplicate cédula, saves, clears `_medico` and reloads. Every list query runs through
 * `CargarListaAsync`, whose generation counter lets only the newest query write to the grid. Async
 * handlers check `IsDisposed` after awaiting so a closed form is never touched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Farmacia;

/// <summary>
/// Catálogo de médicos: búsqueda, alta, edición y desactivación. Los médicos habilitados para
/// recetar medicamentos controlados se resaltan en la lista.
/// </summary>
public sealed class FrmMedicos : XtraForm
{
    private const string Titulo = "Catálogo de Médicos";

    /// <summary>
    /// All reads and writes of doctors go through this single service instance.
    /// </summary>
    private readonly RecetasService _svc = new RecetasService();
    /// <summary>
    /// Record shown on the detail tab, or null while the list is in use. It is set by `AbrirNuevo`
    /// and `AbrirEdicionAsync`, and cleared by Cancelar and by a successful save.
    /// </summary>
    private Medico? _medico;
    /// <summary>
    /// Stays 0 with the parameterless constructor, and the Load handler only opens an edit when it
    /// is greater than 0.
    /// </summary>
    private readonly int _idMedicoInicial;
    /// <summary>
    /// Bumped on each `CargarListaAsync` call and compared after the await to spot stale results.
    /// </summary>
    private int _versionLista;

    private IContainer? components;
    private XtraTabControl _tabs;
    private XtraTabPage _tabLista;
    private DevExpress.XtraGrid.GridControl _grid;
    private GridView _view;
    private GridColumn colNombreCompleto;
    private GridColumn colCedula;
    private GridColumn colEspecialidad;
    private GridColumn colClinica;
    private GridColumn colHabilitado;
    private GridColumn colActivo;
    private LabelControl _lblEstadoLista;
    private FlowLayoutPanel flpBarraLista;
    private SimpleButton _btnNuevo;
    private SimpleButton _btnEditar;
    private SimpleButton _btnDesact;
    private SearchControl _search;
    private CheckEdit _chkSoloCtrl;
    private XtraTabPage _tabDet;
    private Panel pnlDetalle;
    private TableLayoutPanel tlpDetalle;
    private LabelControl lblTitulo;
    private LabelControl lblNombre;
    private TextEdit _txtNombre;
    private LabelControl lblAPaterno;
    private TextEdit _txtAPaterno;
    private LabelControl lblAMaterno;
    private TextEdit _txtAMaterno;
    private LabelControl lblCedula;
    private TextEdit _txtCedula;
    private LabelControl lblCedEsp;
    private TextEdit _txtCedEsp;
    private LabelControl lblEsp;
    private TextEdit _txtEsp;
    private LabelControl lblRFC;
    private TextEdit _txtRFC;
    private LabelControl lblTel;
    private TextEdit _txtTel;
    private LabelControl lblEmail;
    private TextEdit _txtEmail;
    private LabelControl lblClinica;
    private TextEdit _txtClinica;
    private LabelControl lblDir;
    private MemoEdit _txtDir;
    private LabelControl lblFolioSSA;
    private TextEdit _txtFolioSSA;
    private CheckEdit _chkHabilit;
    private FlowLayoutPanel flpBotonesDet;
    private SimpleButton _btnGuardar;
    private SimpleButton _btnCancelar;

    public FrmMedicos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>Abre directo la edición del médico indicado.</summary>
    public FrmMedicos(int idMedico) : this() => _idMedicoInicial = idMedico;

    private void ConfigurarUi() => TemaTouch.AccionPrincipal(_btnGuardar);

    /// <summary>
    /// The list loads first, then the requested doctor opens. `CargarListaAsync` catches its own
    /// errors, so a failed list query still lets the edit open.
    /// </summary>
    private async void FrmMedicos_Load(object? sender, EventArgs e)
    {
        await CargarListaAsync();
        if (_idMedicoInicial > 0 && !IsDisposed)
        {
            await AbrirEdicionAsync(_idMedicoInicial, avisarSinSeleccion: false);
        }
    }

    private void BtnNuevo_Click(object? sender, EventArgs e) => AbrirNuevo();

    /// <summary>
    /// Editar warns when no row is selected, while a double-click with no valid row does nothing.
    /// </summary>
    private async void BtnEditar_Click(object? sender, EventArgs e)
        => await AbrirEdicionAsync(ObtenerIdSeleccionado(), avisarSinSeleccion: true);

    private async void View_DoubleClick(object? sender, EventArgs e)
        => await AbrirEdicionAsync(ObtenerIdSeleccionado(), avisarSinSeleccion: false);

    /// <summary>
    /// Each change fires a new query; overlapping queries are sorted out by the generation check in
    /// `CargarListaAsync`.
    /// </summary>
    private async void Search_EditValueChanged(object? sender, EventArgs e) => await CargarListaAsync();

    private async void ChkSoloCtrl_EditValueChanged(object? sender, EventArgs e) => await CargarListaAsync();

    private void BtnCancelar_Click(object? sender, EventArgs e)
    {
        // Discards the record without saving. The editors keep their text until the next
        // `AbrirNuevo` or `AbrirEdicionAsync` overwrites it.
        _medico = null;
        _tabs.SelectedTabPage = _tabLista;
    }

    // ---------------------------------------------------------------- Lista

    private async Task CargarListaAsync()
    {
        // Generación. Cada cambio en la búsqueda re-consulta la lista: varias consultas en vuelo
        // terminan fuera de orden y la última en llegar no es necesariamente la más reciente.
        // Solo la última generación puede tocar el grid.
        int version = ++_versionLista;
        // Filter values are read before the await, so the query uses what was on screen when it
        // started.
        string filtro = _search.Text.Trim();
        bool soloCtrl = _chkSoloCtrl.Checked;
        _lblEstadoLista.Text = "Consultando…";

        try
        {
            // Blank search text and an unchecked box are both sent as null, not as an empty string
            // or false.
            var medicos = await _svc.BuscarMedicosAsync(
                filtro: string.IsNullOrEmpty(filtro) ? null : filtro,
                soloHabilitados: soloCtrl ? true : null);

            // Example: typing "a" then "ab" starts versions 1 and 2. If version 1 returns last, 1
            // != 2 and its rows are dropped.
            if (IsDisposed || version != _versionLista)
            {
                return;
            }

            _grid.DataSource = medicos;
            // Zero rows with no filter gives the empty-catalog message, and zero rows with a
            // filter gives the no-match message. Otherwise the count is shown with n0 grouping,
            // e.g. 1234 becomes "1,234" in a culture that uses commas.
            _lblEstadoLista.Text = medicos.Count == 0
                ? string.IsNullOrEmpty(filtro) && !soloCtrl
                    ? "No hay médicos activos en el catálogo. Presione Nuevo para dar de alta el primero."
                    : "Ningún médico activo coincide con la búsqueda."
                : $"{medicos.Count:n0} médico(s) activo(s).";
        }
        catch (Exception ex)
        {
            // A stale failure is dropped too, so an old error cannot wipe a newer successful list.
            if (IsDisposed || version != _versionLista)
            {
                return;
            }

            // Lista vacía y el motivo a la vista: "no hay médicos" es mentira cuando lo que pasó es que
            // no se pudo consultar.
            _grid.DataSource = null;
            // The value returned by `ErroresUi.Mostrar` is repeated in the status label so the
            // folio stays visible after the dialog closes.
            var folio = ErroresUi.Mostrar(this, "FrmMedicos.CargarLista",
                "No se pudo consultar la lista de médicos.", ex);
            _lblEstadoLista.Text = $"No se pudo consultar la lista de médicos (folio {folio}).";
        }
    }

    // ---------------------------------------------------------------- Detalle

    private void AbrirNuevo()
    {
        // The editors still hold the last opened doctor, so they are cleared before the detail tab
        // is shown.
        _medico = new Medico();
        LimpiarFormulario();
        _tabs.SelectedTabPage = _tabDet;
    }

    private async Task AbrirEdicionAsync(int id, bool avisarSinSeleccion)
    {
        // An id of 0 or less comes from `ObtenerIdSeleccionado` when no doctor row has focus.
        if (id <= 0)
        {
            if (avisarSinSeleccion)
            {
                XtraMessageBox.Show(
                    this,
                    "Elija en la lista el médico que quiere editar.",
                    Titulo,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }

            return;
        }

        try
        {
            // The load result replaces `_medico` directly. If it is null, the form stays on its
            // current tab after the message.
            _medico = await _svc.ObtenerMedicoAsync(id);
            if (IsDisposed)
            {
                return;
            }

            if (_medico == null)
            {
                XtraMessageBox.Show(
                    this,
                    "Ese médico ya no está en el catálogo. Actualice la búsqueda.",
                    Titulo,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // These 13 assignments mirror the reverse copy in `BtnGuardar_Click` and the resets in
            // `LimpiarFormulario`, so a new field must be added in all three places.
            _txtNombre.Text = _medico.Nombre;
            _txtAPaterno.Text = _medico.ApellidoPaterno;
            _txtAMaterno.Text = _medico.ApellidoMaterno;
            _txtCedula.Text = _medico.Cedula;
            _txtCedEsp.Text = _medico.CedulaEspecialidad;
            _txtEsp.Text = _medico.Especialidad;
            _txtRFC.Text = _medico.RFC;
            _txtTel.Text = _medico.Telefono;
            _txtEmail.Text = _medico.Email;
            _txtClinica.Text = _medico.Clinica;
            _txtDir.Text = _medico.Direccion;
            _txtFolioSSA.Text = _medico.FolioSSA;
            _chkHabilit.Checked = _medico.HabilitadoControlados;

            _tabs.SelectedTabPage = _tabDet;
        }
        catch (Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }

            _ = ErroresUi.Mostrar(this, "FrmMedicos.AbrirEdicion",
                "No se pudieron leer los datos del médico.", ex, $"IdMedico={id}");
        }
    }

    private async void BtnGuardar_Click(object? s, EventArgs e)
    {
        // Validation runs before the button is disabled, so a failed check leaves it enabled.
        if (!Validar())
        {
            return;
        }

        // Disabling the button blocks a second save while this one is awaiting. The finally block
        // re-enables it on every exit path, including the duplicate-cédula return.
        _btnGuardar.Enabled = false;
        try
        {
            // Covers reaching the detail tab without Nuevo or Editar, which leaves `_medico` null.
            _medico ??= new Medico();
            _medico.Nombre = _txtNombre.Text.Trim();
            _medico.ApellidoPaterno = _txtAPaterno.Text.Trim();
            _medico.ApellidoMaterno = _txtAMaterno.Text.Trim();
            // Cédula and RFC are stored trimmed and uppercased, e.g. " ab123 " becomes "AB123".
            // The duplicate check then receives the same normalized value that gets saved.
            _medico.Cedula = _txtCedula.Text.Trim().ToUpper();
            _medico.CedulaEspecialidad = _txtCedEsp.Text.Trim();
            _medico.Especialidad = _txtEsp.Text.Trim();
            _medico.RFC = _txtRFC.Text.Trim().ToUpper();
            _medico.Telefono = _txtTel.Text.Trim();
            _medico.Email = _txtEmail.Text.Trim();
            _medico.Clinica = _txtClinica.Text.Trim();
            _medico.Direccion = _txtDir.Text.Trim();
            _medico.FolioSSA = _txtFolioSSA.Text.Trim();
            _medico.HabilitadoControlados = _chkHabilit.Checked;

            // La cédula es lo que identifica al médico y se captura en todas partes: admitir dos
            // fichas con la misma lo haría imposible de ubicar.
            if (await _svc.ExisteCedulaAsync(_medico.Cedula, _medico.IdMedico))
            {
                XtraMessageBox.Show(
                    this,
                    "Ya existe un médico registrado con esa cédula profesional.",
                    "Cédula duplicada",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // Returning keeps the detail tab open with everything typed still in place.
                return;
            }

            await _svc.GuardarMedicoAsync(_medico);

            XtraMessageBox.Show(
                this,
                "Médico guardado correctamente.",
                "Guardado",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            // Clearing `_medico` and reloading happen only after a successful save and after the
            // confirmation dialog is dismissed.
            _medico = null;
            _tabs.SelectedTabPage = _tabLista;
            await CargarListaAsync();
        }
        catch (Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }

            // `_medico` still carries the typed values, so pressing Guardar again resends them.
            // Its id is logged as context, with 0 if it is null.
            _ = ErroresUi.Mostrar(this, "FrmMedicos.Guardar",
                "No se pudo guardar el médico. Lo capturado sigue en la ficha: vuelva a intentarlo.",
                ex, $"IdMedico={_medico?.IdMedico ?? 0}");
        }
        finally
        {
            // After the form is closed, the button no longer exists to re-enable.
            if (!IsDisposed)
            {
                _btnGuardar.Enabled = true;
            }
        }
    }

    private async void BtnDesactivar_Click(object? s, EventArgs e)
    {
        // Deactivation acts on the focused grid row, not on `_medico`, so it works from the list
        // tab without opening the detail.
        int id = ObtenerIdSeleccionado();

        if (id <= 0)
        {
            XtraMessageBox.Show(
                this,
                "Elija en la lista el médico que quiere desactivar.",
                Titulo,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Only an explicit Yes proceeds; any other result cancels.
        if (XtraMessageBox.Show(
                this,
                "¿Desactivar al médico seleccionado?",
                "Confirmar",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            await _svc.DesactivarMedicoAsync(id);
        }
        catch (Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }

            _ = ErroresUi.Mostrar(this, "FrmMedicos.Desactivar",
                "No se pudo desactivar al médico.", ex, $"IdMedico={id}");
            // On failure the list is not reloaded, so the grid keeps showing what it had.
            return;
        }

        // Si la pantalla se cierra durante la desactivación, no se recarga la lista sobre un
        // control ya destruido.
        if (IsDisposed)
        {
            return;
        }

        await CargarListaAsync();
    }

    // ---------------------------------------------------------------- Validación

    /// <summary>
    /// Lo obligatorio es el nombre, el apellido paterno y la cédula profesional; estos médicos son
    /// los que firman recetas.
    /// </summary>
    private bool Validar()
    {
        // The checks run in screen order and stop at the first empty required field.
        // Whitespace-only text counts as empty, and the other fields are optional here.
        if (string.IsNullOrWhiteSpace(_txtNombre.Text))
        {
            XtraMessageBox.Show(this, "El nombre del médico es obligatorio.",
                "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        if (string.IsNullOrWhiteSpace(_txtAPaterno.Text))
        {
            XtraMessageBox.Show(this, "El apellido paterno es obligatorio.",
                "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        if (string.IsNullOrWhiteSpace(_txtCedula.Text))
        {
            XtraMessageBox.Show(this, "La cédula profesional es obligatoria.",
                "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        return true;
    }

    private int ObtenerIdSeleccionado()
    {
        // Negative handles mean no real data row has focus, so 0 is returned and callers treat it
        // as "nothing selected."
        if (_view.FocusedRowHandle < 0)
        {
            return 0;
        }

        // A focused row that is not a `Medico` also yields 0.
        return _view.GetRow(_view.FocusedRowHandle) is Medico medico ? medico.IdMedico : 0;
    }

    private void LimpiarFormulario()
    {
        // Chained assignments set each editor in the line to an empty string.
        _txtNombre.Text = _txtAPaterno.Text = _txtAMaterno.Text = "";
        _txtCedula.Text = _txtCedEsp.Text = _txtEsp.Text = "";
        _txtRFC.Text = _txtTel.Text = _txtEmail.Text = "";
        _txtClinica.Text = _txtDir.Text = _txtFolioSSA.Text = "";
        _chkHabilit.Checked = false;
    }

    private void View_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
    {
        // This runs for every drawn cell, so each branch colors the whole row.
        if (_view.GetRow(e.RowHandle) is not Medico medico)
        {
            return;
        }

        // Inactive doctors get dim text and return early, so they never receive the
        // controlled-drug highlight even when enabled.
        if (!medico.Activo)
        {
            e.Appearance.ForeColor = TemaTouch.TextoTenue;
            return;
        }

        if (medico.HabilitadoControlados)
        {
            var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Alerta);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Builds both tabs: a read-only list grid with a toolbar, and a two-column, 15-row detail
    /// table. All event handlers are wired here, including Load, `CustomDrawCell` and
    /// `DoubleClick`, so renaming a handler means updating its subscription here too. The tab
    /// control starts on the list page.
    /// </summary>
    private void InitializeComponent()
    {
        this._tabs = new XtraTabControl();
        this._tabLista = new XtraTabPage();
        this._grid = new DevExpress.XtraGrid.GridControl();
        this._view = new GridView();
        this.colNombreCompleto = new GridColumn();
        this.colCedula = new GridColumn();
        this.colEspecialidad = new GridColumn();
        this.colClinica = new GridColumn();
        this.colHabilitado = new GridColumn();
        this.colActivo = new GridColumn();
        this._lblEstadoLista = new LabelControl();
        this.flpBarraLista = new FlowLayoutPanel();
        this._btnNuevo = new SimpleButton();
        this._btnEditar = new SimpleButton();
        this._btnDesact = new SimpleButton();
        this._search = new SearchControl();
        this._chkSoloCtrl = new CheckEdit();
        this._tabDet = new XtraTabPage();
        this.pnlDetalle = new Panel();
        this.tlpDetalle = new TableLayoutPanel();
        this.lblTitulo = new LabelControl();
        this.lblNombre = new LabelControl();
        this._txtNombre = new TextEdit();
        this.lblAPaterno = new LabelControl();
        this._txtAPaterno = new TextEdit();
        this.lblAMaterno = new LabelControl();
        this._txtAMaterno = new TextEdit();
        this.lblCedula = new LabelControl();
        this._txtCedula = new TextEdit();
        this.lblCedEsp = new LabelControl();
        this._txtCedEsp = new TextEdit();
        this.lblEsp = new LabelControl();
        this._txtEsp = new TextEdit();
        this.lblRFC = new LabelControl();
        this._txtRFC = new TextEdit();
        this.lblTel = new LabelControl();
        this._txtTel = new TextEdit();
        this.lblEmail = new LabelControl();
        this._txtEmail = new TextEdit();
        this.lblClinica = new LabelControl();
        this._txtClinica = new TextEdit();
        this.lblDir = new LabelControl();
        this._txtDir = new MemoEdit();
        this.lblFolioSSA = new LabelControl();
        this._txtFolioSSA = new TextEdit();
        this._chkHabilit = new CheckEdit();
        this.flpBotonesDet = new FlowLayoutPanel();
        this._btnGuardar = new SimpleButton();
        this._btnCancelar = new SimpleButton();
        ((ISupportInitialize)(this._tabs)).BeginInit();
        this._tabs.SuspendLayout();
        this._tabLista.SuspendLayout();
        ((ISupportInitialize)(this._grid)).BeginInit();
        ((ISupportInitialize)(this._view)).BeginInit();
        this.flpBarraLista.SuspendLayout();
        ((ISupportInitialize)(this._search.Properties)).BeginInit();
        ((ISupportInitialize)(this._chkSoloCtrl.Properties)).BeginInit();
        this._tabDet.SuspendLayout();
        this.pnlDetalle.SuspendLayout();
        this.tlpDetalle.SuspendLayout();
        ((ISupportInitialize)(this._txtNombre.Properties)).BeginInit();
        ((ISupportInitialize)(this._txtAPaterno.Properties)).BeginInit();
        ((ISupportInitialize)(this._txtAMaterno.Properties)).BeginInit();
        ((ISupportInitialize)(this._txtCedula.Properties)).BeginInit();
        ((ISupportInitialize)(this._txtCedEsp.Properties)).BeginInit();
        ((ISupportInitialize)(this._txtEsp.Properties)).BeginInit();
        ((ISupportInitialize)(this._txtRFC.Properties)).BeginInit();
        ((ISupportInitialize)(this._txtTel.Properties)).BeginInit();
        ((ISupportInitialize)(this._txtEmail.Properties)).BeginInit();
        ((ISupportInitialize)(this._txtClinica.Properties)).BeginInit();
        ((ISupportInitialize)(this._txtDir.Properties)).BeginInit();
        ((ISupportInitialize)(this._txtFolioSSA.Properties)).BeginInit();
        ((ISupportInitialize)(this._chkHabilit.Properties)).BeginInit();
        this.flpBotonesDet.SuspendLayout();
        this.SuspendLayout();
        // 
        // _tabs
        // 
        this._tabs.Dock = DockStyle.Fill;
        this._tabs.Name = "_tabs";
        this._tabs.SelectedTabPage = this._tabLista;
        this._tabs.TabIndex = 0;
        this._tabs.TabPages.AddRange(new XtraTabPage[] {
            this._tabLista,
            this._tabDet});
        // 
        // _tabLista
        // 
        this._tabLista.Controls.Add(this._grid);
        this._tabLista.Controls.Add(this._lblEstadoLista);
        this._tabLista.Controls.Add(this.flpBarraLista);
        this._tabLista.Name = "_tabLista";
        this._tabLista.Text = "Catálogo";
        // 
        // _grid
        // 
        this._grid.Dock = DockStyle.Fill;
        this._grid.MainView = this._view;
        this._grid.Name = "_grid";
        this._grid.TabIndex = 2;
        this._grid.ViewCollection.AddRange(new BaseView[] {
            this._view});
        // 
        // _view
        // 
        this._view.Columns.AddRange(new GridColumn[] {
            this.colNombreCompleto,
            this.colCedula,
            this.colEspecialidad,
            this.colClinica,
            this.colHabilitado,
            this.colActivo});
        this._view.GridControl = this._grid;
        this._view.Name = "_view";
        this._view.OptionsBehavior.Editable = false;
        this._view.OptionsView.ColumnAutoWidth = false;
        this._view.OptionsView.ShowGroupPanel = false;
        this._view.CustomDrawCell += new RowCellCustomDrawEventHandler(this.View_CustomDrawCell);
        this._view.DoubleClick += new EventHandler(this.View_DoubleClick);
        // 
        // colNombreCompleto
        // 
        this.colNombreCompleto.Caption = "Nombre Completo";
        this.colNombreCompleto.FieldName = "NombreCompleto";
        this.colNombreCompleto.Name = "colNombreCompleto";
        this.colNombreCompleto.Visible = true;
        this.colNombreCompleto.VisibleIndex = 0;
        this.colNombreCompleto.Width = 220;
        // 
        // colCedula
        // 
        this.colCedula.Caption = "Cédula";
        this.colCedula.FieldName = "Cedula";
        this.colCedula.Name = "colCedula";
        this.colCedula.Visible = true;
        this.colCedula.VisibleIndex = 1;
        this.colCedula.Width = 110;
        // 
        // colEspecialidad
        // 
        this.colEspecialidad.Caption = "Especialidad";
        this.colEspecialidad.FieldName = "Especialidad";
        this.colEspecialidad.Name = "colEspecialidad";
        this.colEspecialidad.Visible = true;
        this.colEspecialidad.VisibleIndex = 2;
        this.colEspecialidad.Width = 150;
        // 
        // colClinica
        // 
        this.colClinica.Caption = "Clínica";
        this.colClinica.FieldName = "Clinica";
        this.colClinica.Name = "colClinica";
        this.colClinica.Visible = true;
        this.colClinica.VisibleIndex = 3;
        this.colClinica.Width = 180;
        // 
        // colHabilitado
        // 
        this.colHabilitado.Caption = "Habilitado Ctrl.";
        this.colHabilitado.FieldName = "HabilitadoControlados";
        this.colHabilitado.Name = "colHabilitado";
        this.colHabilitado.Visible = true;
        this.colHabilitado.VisibleIndex = 4;
        this.colHabilitado.Width = 110;
        // 
        // colActivo
        // 
        this.colActivo.Caption = "Activo";
        this.colActivo.FieldName = "Activo";
        this.colActivo.Name = "colActivo";
        this.colActivo.Visible = true;
        this.colActivo.VisibleIndex = 5;
        this.colActivo.Width = 70;
        // 
        // _lblEstadoLista
        // 
        this._lblEstadoLista.Appearance.Options.UseTextOptions = true;
        this._lblEstadoLista.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this._lblEstadoLista.AutoSizeMode = LabelAutoSizeMode.Vertical;
        this._lblEstadoLista.Dock = DockStyle.Bottom;
        this._lblEstadoLista.Name = "_lblEstadoLista";
        this._lblEstadoLista.Padding = new Padding(10, 4, 10, 4);
        this._lblEstadoLista.TabIndex = 1;
        this._lblEstadoLista.Text = "Cargando la lista de médicos…";
        // 
        // flpBarraLista
        // 
        this.flpBarraLista.AutoSize = true;
        this.flpBarraLista.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        this.flpBarraLista.Controls.Add(this._btnNuevo);
        this.flpBarraLista.Controls.Add(this._btnEditar);
        this.flpBarraLista.Controls.Add(this._btnDesact);
        this.flpBarraLista.Controls.Add(this._search);
        this.flpBarraLista.Controls.Add(this._chkSoloCtrl);
        this.flpBarraLista.Dock = DockStyle.Top;
        this.flpBarraLista.Name = "flpBarraLista";
        this.flpBarraLista.Padding = new Padding(6, 4, 6, 2);
        this.flpBarraLista.TabIndex = 0;
        // 
        // _btnNuevo
        // 
        this._btnNuevo.Name = "_btnNuevo";
        this._btnNuevo.Size = new Size(90, 30);
        this._btnNuevo.TabIndex = 0;
        this._btnNuevo.Text = "Nuevo";
        this._btnNuevo.Click += new EventHandler(this.BtnNuevo_Click);
        // 
        // _btnEditar
        // 
        this._btnEditar.Name = "_btnEditar";
        this._btnEditar.Size = new Size(90, 30);
        this._btnEditar.TabIndex = 1;
        this._btnEditar.Text = "Editar";
        this._btnEditar.Click += new EventHandler(this.BtnEditar_Click);
        // 
        // _btnDesact
        // 
        this._btnDesact.Name = "_btnDesact";
        this._btnDesact.Size = new Size(110, 30);
        this._btnDesact.TabIndex = 2;
        this._btnDesact.Text = "Desactivar";
        this._btnDesact.Click += new EventHandler(this.BtnDesactivar_Click);
        // 
        // _search
        // 
        this._search.Margin = new Padding(16, 6, 3, 3);
        this._search.Name = "_search";
        this._search.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Repository.ClearButton(),
            new DevExpress.XtraEditors.Repository.SearchButton()});
        this._search.Properties.NullValuePrompt = "Buscar por nombre o cédula...";
        this._search.Size = new Size(280, 22);
        this._search.TabIndex = 3;
        this._search.EditValueChanged += new EventHandler(this.Search_EditValueChanged);
        // 
        // _chkSoloCtrl
        // 
        this._chkSoloCtrl.Margin = new Padding(12, 7, 3, 3);
        this._chkSoloCtrl.Name = "_chkSoloCtrl";
        this._chkSoloCtrl.Properties.Caption = "Solo habilitados para controlados";
        this._chkSoloCtrl.Size = new Size(230, 20);
        this._chkSoloCtrl.TabIndex = 4;
        this._chkSoloCtrl.EditValueChanged += new EventHandler(this.ChkSoloCtrl_EditValueChanged);
        // 
        // _tabDet
        // 
        this._tabDet.Controls.Add(this.pnlDetalle);
        this._tabDet.Name = "_tabDet";
        this._tabDet.Text = "Datos del Médico";
        // 
        // pnlDetalle
        // 
        this.pnlDetalle.AutoScroll = true;
        this.pnlDetalle.Controls.Add(this.tlpDetalle);
        this.pnlDetalle.Dock = DockStyle.Fill;
        this.pnlDetalle.Name = "pnlDetalle";
        this.pnlDetalle.TabIndex = 0;
        // 
        // tlpDetalle
        // 
        this.tlpDetalle.AutoSize = true;
        this.tlpDetalle.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        this.tlpDetalle.ColumnCount = 2;
        this.tlpDetalle.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        this.tlpDetalle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        this.tlpDetalle.Controls.Add(this.lblTitulo, 0, 0);
        this.tlpDetalle.Controls.Add(this.lblNombre, 0, 1);
        this.tlpDetalle.Controls.Add(this._txtNombre, 1, 1);
        this.tlpDetalle.Controls.Add(this.lblAPaterno, 0, 2);
        this.tlpDetalle.Controls.Add(this._txtAPaterno, 1, 2);
        this.tlpDetalle.Controls.Add(this.lblAMaterno, 0, 3);
        this.tlpDetalle.Controls.Add(this._txtAMaterno, 1, 3);
        this.tlpDetalle.Controls.Add(this.lblCedula, 0, 4);
        this.tlpDetalle.Controls.Add(this._txtCedula, 1, 4);
        this.tlpDetalle.Controls.Add(this.lblCedEsp, 0, 5);
        this.tlpDetalle.Controls.Add(this._txtCedEsp, 1, 5);
        this.tlpDetalle.Controls.Add(this.lblEsp, 0, 6);
        this.tlpDetalle.Controls.Add(this._txtEsp, 1, 6);
        this.tlpDetalle.Controls.Add(this.lblRFC, 0, 7);
        this.tlpDetalle.Controls.Add(this._txtRFC, 1, 7);
        this.tlpDetalle.Controls.Add(this.lblTel, 0, 8);
        this.tlpDetalle.Controls.Add(this._txtTel, 1, 8);
        this.tlpDetalle.Controls.Add(this.lblEmail, 0, 9);
        this.tlpDetalle.Controls.Add(this._txtEmail, 1, 9);
        this.tlpDetalle.Controls.Add(this.lblClinica, 0, 10);
        this.tlpDetalle.Controls.Add(this._txtClinica, 1, 10);
        this.tlpDetalle.Controls.Add(this.lblDir, 0, 11);
        this.tlpDetalle.Controls.Add(this._txtDir, 1, 11);
        this.tlpDetalle.Controls.Add(this.lblFolioSSA, 0, 12);
        this.tlpDetalle.Controls.Add(this._txtFolioSSA, 1, 12);
        this.tlpDetalle.Controls.Add(this._chkHabilit, 0, 13);
        this.tlpDetalle.Controls.Add(this.flpBotonesDet, 1, 14);
        this.tlpDetalle.Dock = DockStyle.Top;
        this.tlpDetalle.Name = "tlpDetalle";
        this.tlpDetalle.Padding = new Padding(12);
        this.tlpDetalle.RowCount = 15;
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpDetalle.SetColumnSpan(this.lblTitulo, 2);
        this.tlpDetalle.SetColumnSpan(this._chkHabilit, 2);
        this.tlpDetalle.TabIndex = 0;
        // 
        // lblTitulo
        // 
        this.lblTitulo.Appearance.FontSizeDelta = 2;
        this.lblTitulo.Appearance.FontStyleDelta = FontStyle.Bold;
        this.lblTitulo.Appearance.Options.UseFont = true;
        this.lblTitulo.Margin = new Padding(0, 0, 0, 10);
        this.lblTitulo.Name = "lblTitulo";
        this.lblTitulo.TabIndex = 0;
        this.lblTitulo.Text = "DATOS DEL MÉDICO";
        // 
        // lblNombre
        // 
        this.lblNombre.Anchor = AnchorStyles.Left;
        this.lblNombre.Margin = new Padding(0, 3, 12, 3);
        this.lblNombre.Name = "lblNombre";
        this.lblNombre.TabIndex = 1;
        this.lblNombre.Text = "Nombre (*):";
        // 
        // _txtNombre
        // 
        this._txtNombre.Anchor = AnchorStyles.Left;
        this._txtNombre.Margin = new Padding(0, 3, 0, 3);
        this._txtNombre.Name = "_txtNombre";
        this._txtNombre.Size = new Size(300, 20);
        this._txtNombre.TabIndex = 2;
        // 
        // lblAPaterno
        // 
        this.lblAPaterno.Anchor = AnchorStyles.Left;
        this.lblAPaterno.Margin = new Padding(0, 3, 12, 3);
        this.lblAPaterno.Name = "lblAPaterno";
        this.lblAPaterno.TabIndex = 3;
        this.lblAPaterno.Text = "Apellido Paterno (*):";
        // 
        // _txtAPaterno
        // 
        this._txtAPaterno.Anchor = AnchorStyles.Left;
        this._txtAPaterno.Margin = new Padding(0, 3, 0, 3);
        this._txtAPaterno.Name = "_txtAPaterno";
        this._txtAPaterno.Size = new Size(300, 20);
        this._txtAPaterno.TabIndex = 4;
        // 
        // lblAMaterno
        // 
        this.lblAMaterno.Anchor = AnchorStyles.Left;
        this.lblAMaterno.Margin = new Padding(0, 3, 12, 3);
        this.lblAMaterno.Name = "lblAMaterno";
        this.lblAMaterno.TabIndex = 5;
        this.lblAMaterno.Text = "Apellido Materno:";
        // 
        // _txtAMaterno
        // 
        this._txtAMaterno.Anchor = AnchorStyles.Left;
        this._txtAMaterno.Margin = new Padding(0, 3, 0, 3);
        this._txtAMaterno.Name = "_txtAMaterno";
        this._txtAMaterno.Size = new Size(300, 20);
        this._txtAMaterno.TabIndex = 6;
        // 
        // lblCedula
        // 
        this.lblCedula.Anchor = AnchorStyles.Left;
        this.lblCedula.Margin = new Padding(0, 3, 12, 3);
        this.lblCedula.Name = "lblCedula";
        this.lblCedula.TabIndex = 7;
        this.lblCedula.Text = "Cédula Profesional (*):";
        // 
        // _txtCedula
        // 
        this._txtCedula.Anchor = AnchorStyles.Left;
        this._txtCedula.Margin = new Padding(0, 3, 0, 3);
        this._txtCedula.Name = "_txtCedula";
        this._txtCedula.Size = new Size(300, 20);
        this._txtCedula.TabIndex = 8;
        // 
        // lblCedEsp
        // 
        this.lblCedEsp.Anchor = AnchorStyles.Left;
        this.lblCedEsp.Margin = new Padding(0, 3, 12, 3);
        this.lblCedEsp.Name = "lblCedEsp";
        this.lblCedEsp.TabIndex = 9;
        this.lblCedEsp.Text = "Cédula Especialidad:";
        // 
        // _txtCedEsp
        // 
        this._txtCedEsp.Anchor = AnchorStyles.Left;
        this._txtCedEsp.Margin = new Padding(0, 3, 0, 3);
        this._txtCedEsp.Name = "_txtCedEsp";
        this._txtCedEsp.Size = new Size(300, 20);
        this._txtCedEsp.TabIndex = 10;
        // 
        // lblEsp
        // 
        this.lblEsp.Anchor = AnchorStyles.Left;
        this.lblEsp.Margin = new Padding(0, 3, 12, 3);
        this.lblEsp.Name = "lblEsp";
        this.lblEsp.TabIndex = 11;
        this.lblEsp.Text = "Especialidad:";
        // 
        // _txtEsp
        // 
        this._txtEsp.Anchor = AnchorStyles.Left;
        this._txtEsp.Margin = new Padding(0, 3, 0, 3);
        this._txtEsp.Name = "_txtEsp";
        this._txtEsp.Size = new Size(300, 20);
        this._txtEsp.TabIndex = 12;
        // 
        // lblRFC
        // 
        this.lblRFC.Anchor = AnchorStyles.Left;
        this.lblRFC.Margin = new Padding(0, 3, 12, 3);
        this.lblRFC.Name = "lblRFC";
        this.lblRFC.TabIndex = 13;
        this.lblRFC.Text = "RFC:";
        // 
        // _txtRFC
        // 
        this._txtRFC.Anchor = AnchorStyles.Left;
        this._txtRFC.Margin = new Padding(0, 3, 0, 3);
        this._txtRFC.Name = "_txtRFC";
        this._txtRFC.Size = new Size(300, 20);
        this._txtRFC.TabIndex = 14;
        // 
        // lblTel
        // 
        this.lblTel.Anchor = AnchorStyles.Left;
        this.lblTel.Margin = new Padding(0, 3, 12, 3);
        this.lblTel.Name = "lblTel";
        this.lblTel.TabIndex = 15;
        this.lblTel.Text = "Teléfono:";
        // 
        // _txtTel
        // 
        this._txtTel.Anchor = AnchorStyles.Left;
        this._txtTel.Margin = new Padding(0, 3, 0, 3);
        this._txtTel.Name = "_txtTel";
        this._txtTel.Size = new Size(300, 20);
        this._txtTel.TabIndex = 16;
        // 
        // lblEmail
        // 
        this.lblEmail.Anchor = AnchorStyles.Left;
        this.lblEmail.Margin = new Padding(0, 3, 12, 3);
        this.lblEmail.Name = "lblEmail";
        this.lblEmail.TabIndex = 17;
        this.lblEmail.Text = "Correo electrónico:";
        // 
        // _txtEmail
        // 
        this._txtEmail.Anchor = AnchorStyles.Left;
        this._txtEmail.Margin = new Padding(0, 3, 0, 3);
        this._txtEmail.Name = "_txtEmail";
        this._txtEmail.Size = new Size(300, 20);
        this._txtEmail.TabIndex = 18;
        // 
        // lblClinica
        // 
        this.lblClinica.Anchor = AnchorStyles.Left;
        this.lblClinica.Margin = new Padding(0, 3, 12, 3);
        this.lblClinica.Name = "lblClinica";
        this.lblClinica.TabIndex = 19;
        this.lblClinica.Text = "Clínica / Hospital:";
        // 
        // _txtClinica
        // 
        this._txtClinica.Anchor = AnchorStyles.Left;
        this._txtClinica.Margin = new Padding(0, 3, 0, 3);
        this._txtClinica.Name = "_txtClinica";
        this._txtClinica.Size = new Size(300, 20);
        this._txtClinica.TabIndex = 20;
        // 
        // lblDir
        // 
        this.lblDir.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        this.lblDir.Margin = new Padding(0, 6, 12, 3);
        this.lblDir.Name = "lblDir";
        this.lblDir.TabIndex = 21;
        this.lblDir.Text = "Dirección:";
        // 
        // _txtDir
        // 
        this._txtDir.Anchor = AnchorStyles.Left;
        this._txtDir.Margin = new Padding(0, 3, 0, 3);
        this._txtDir.Name = "_txtDir";
        this._txtDir.Size = new Size(400, 60);
        this._txtDir.TabIndex = 22;
        // 
        // lblFolioSSA
        // 
        this.lblFolioSSA.Anchor = AnchorStyles.Left;
        this.lblFolioSSA.Margin = new Padding(0, 3, 12, 3);
        this.lblFolioSSA.Name = "lblFolioSSA";
        this.lblFolioSSA.TabIndex = 23;
        this.lblFolioSSA.Text = "Folio SSA:";
        // 
        // _txtFolioSSA
        // 
        this._txtFolioSSA.Anchor = AnchorStyles.Left;
        this._txtFolioSSA.Margin = new Padding(0, 3, 0, 3);
        this._txtFolioSSA.Name = "_txtFolioSSA";
        this._txtFolioSSA.Size = new Size(300, 20);
        this._txtFolioSSA.TabIndex = 24;
        // 
        // _chkHabilit
        // 
        this._chkHabilit.Anchor = AnchorStyles.Left;
        this._chkHabilit.Margin = new Padding(0, 10, 0, 10);
        this._chkHabilit.Name = "_chkHabilit";
        this._chkHabilit.Properties.Caption = "Habilitado para recetar medicamentos controlados (COFEPRIS)";
        this._chkHabilit.Size = new Size(500, 20);
        this._chkHabilit.TabIndex = 25;
        // 
        // flpBotonesDet
        // 
        this.flpBotonesDet.AutoSize = true;
        this.flpBotonesDet.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        this.flpBotonesDet.Controls.Add(this._btnGuardar);
        this.flpBotonesDet.Controls.Add(this._btnCancelar);
        this.flpBotonesDet.Margin = new Padding(0);
        this.flpBotonesDet.Name = "flpBotonesDet";
        this.flpBotonesDet.TabIndex = 26;
        // 
        // _btnGuardar
        // 
        this._btnGuardar.Name = "_btnGuardar";
        this._btnGuardar.Size = new Size(110, 30);
        this._btnGuardar.TabIndex = 0;
        this._btnGuardar.Text = "Guardar";
        this._btnGuardar.Click += new EventHandler(this.BtnGuardar_Click);
        // 
        // _btnCancelar
        // 
        this._btnCancelar.Name = "_btnCancelar";
        this._btnCancelar.Size = new Size(90, 30);
        this._btnCancelar.TabIndex = 1;
        this._btnCancelar.Text = "Cancelar";
        this._btnCancelar.Click += new EventHandler(this.BtnCancelar_Click);
        // 
        // FrmMedicos
        // 
        this.Text = Titulo;
        this.ClientSize = new Size(1000, 600);
        this.Controls.Add(this._tabs);
        this.Name = "FrmMedicos";
        this.StartPosition = FormStartPosition.CenterScreen;
        this.WindowState = FormWindowState.Maximized;
        this.Load += new EventHandler(this.FrmMedicos_Load);
        ((ISupportInitialize)(this._tabs)).EndInit();
        this._tabs.ResumeLayout(false);
        this._tabs.PerformLayout();
        this._tabLista.ResumeLayout(false);
        this._tabLista.PerformLayout();
        ((ISupportInitialize)(this._grid)).EndInit();
        ((ISupportInitialize)(this._view)).EndInit();
        this.flpBarraLista.ResumeLayout(false);
        this.flpBarraLista.PerformLayout();
        ((ISupportInitialize)(this._search.Properties)).EndInit();
        ((ISupportInitialize)(this._chkSoloCtrl.Properties)).EndInit();
        this._tabDet.ResumeLayout(false);
        this._tabDet.PerformLayout();
        this.pnlDetalle.ResumeLayout(false);
        this.pnlDetalle.PerformLayout();
        this.tlpDetalle.ResumeLayout(false);
        this.tlpDetalle.PerformLayout();
        ((ISupportInitialize)(this._txtNombre.Properties)).EndInit();
        ((ISupportInitialize)(this._txtAPaterno.Properties)).EndInit();
        ((ISupportInitialize)(this._txtAMaterno.Properties)).EndInit();
        ((ISupportInitialize)(this._txtCedula.Properties)).EndInit();
        ((ISupportInitialize)(this._txtCedEsp.Properties)).EndInit();
        ((ISupportInitialize)(this._txtEsp.Properties)).EndInit();
        ((ISupportInitialize)(this._txtRFC.Properties)).EndInit();
        ((ISupportInitialize)(this._txtTel.Properties)).EndInit();
        ((ISupportInitialize)(this._txtEmail.Properties)).EndInit();
        ((ISupportInitialize)(this._txtClinica.Properties)).EndInit();
        ((ISupportInitialize)(this._txtDir.Properties)).EndInit();
        ((ISupportInitialize)(this._txtFolioSSA.Properties)).EndInit();
        ((ISupportInitialize)(this._chkHabilit.Properties)).EndInit();
        this.flpBotonesDet.ResumeLayout(false);
        this.flpBotonesDet.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion
}
