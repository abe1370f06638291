/*
 * A modal lot picker for an outgoing stock movement. The constructor orders the lots by expiry and
 * then by entry date, passes them through LoteCaducado.OrdenarParaSalida, and loads them into a
 * grid. Changing the search box, the focused row or the quantity recomputes the notice label
 * through ActualizarAviso, which applies the same checks, in the same order, that BtnAceptar_Click
 * enforces. Accepting an expired lot for an exit type that requires unexpired stock needs a
 * supervisor's key from RoleGuard. The caller should read the output properties only when
 * DialogResult is OK.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Inventario;

namespace IxriZo.Trazabilidad;

public sealed class FrmSeleccionarLote : XtraForm
{
    /// <summary>
    /// Created in ConfigurarUi and bound to txtBuscar and gridView; its select action runs the same
    /// validation as the button, and its close action cancels the dialog.
    /// </summary>
    private Helpers.BuscadorKeyboardHelper _keyboardHelper;
    // FEFO: ordena por caducidad ascendente (nulls last) y desempata por entrada (FIFO).
    // Misma lista ordenada para que el foco inicie siempre en un lote próximo a caducar.
    private readonly List<Lote> _lotes;
    private readonly decimal _cantidadRequerida;
    private readonly TipoSalidaLote _tipoSalida;
    /// <summary>
    /// Captured once in the constructor, so sorting, colouring, notices and authorization all judge
    /// expiry against the same instant for the life of the dialog.
    /// </summary>
    private readonly DateTime _hoy;

    /// <summary>
    /// The output properties are set only in BtnAceptar_Click, just before it closes with OK; on
    /// cancel they keep their defaults of 0, "" and 0.
    /// </summary>
    public int IdLoteSeleccionado { get; private set; }
    public string NumeroLote { get; private set; } = "";
    public decimal CantidadSalida { get; private set; }

    /// <summary>
    /// Supervisor que autoriza una salida de un lote VENCIDO. Se llena SOLO al aceptar
    /// un lote vencido con clave; para uno vigente queda null (no hubo a quién pedirle).
    /// La salida la firma quien hizo el clic y la clave la da quien autoriza.
    /// </summary>
    public int? IdUsuarioAutorizaCaducado { get; private set; }

    /// <summary>
    /// The order of steps matters: _hoy must exist before sorting because OrdenarParaSalida takes
    /// it, the controls must exist before ConfigurarUi touches them, and CargarGrid runs last so
    /// its notice sees the preset quantity. A null list is treated as empty.
    /// </summary>
    public FrmSeleccionarLote(List<Lote> lotesDisponibles, decimal cantidadRequerida,
        TipoSalidaLote tipoSalida = TipoSalidaLote.Venta)
    {
        _tipoSalida = tipoSalida;
        _hoy = Configuracion.HorarioSistema.Ahora();
        // Sin caducidad al final, SIN poner los vencidos antes que los vigentes (OrdenarParaSalida).
        _lotes = LoteCaducado.OrdenarParaSalida(
            (lotesDisponibles ?? new List<Lote>())
                .OrderBy(l => l.FechaCaducidad ?? DateTime.MaxValue)
                .ThenBy(l => l.FechaEntrada),
            l => l.FechaCaducidad, l => l.Estado, _hoy, tipoSalida);
        _cantidadRequerida = cantidadRequerida;

        InitializeComponent();
        ConfigurarUi();
        CargarGrid();
    }

    /// <summary>
    /// Columnas del grid, texto informativo, cantidad inicial y atajos de teclado.
    /// Se arma antes de mostrar.
    /// </summary>
    private void ConfigurarUi()
    {
        // The header text depends on whether this exit type demands unexpired lots.
        lblInfo.Text = LoteCaducado.ExigeVigente(_tipoSalida)
            ? $"Cantidad requerida: {_cantidadRequerida:N4}     ·     Vigentes primero (FEFO); los vencidos, al final y con autorización"
            : $"Cantidad requerida: {_cantidadRequerida:N4}     ·     Ordenado por FEFO (vence primero, sale primero)";

        // Columns appear in call order, and each FieldName must match a Lote property name because
        // the grid binds by name.
        Fba("NumeroLote",     "N° Lote",    120);
        Fba("FechaEntrada",   "Entrada",     80, "dd/MM/yyyy");
        Fba("FechaCaducidad", "Caducidad",   90, "dd/MM/yyyy");
        Fba("DiasRestantes",  "Días rest.",  70);
        Fba("CantidadActual", "Disponible",  90, "N4");
        Fba("Almacen",        "Almacén",     80);

        // Starts at the required amount. The notice is recomputed by CargarGrid once rows exist.
        spnCantidad.Value = _cantidadRequerida;

        _keyboardHelper = new Helpers.BuscadorKeyboardHelper(txtBuscar, gridView,
            onSeleccionar: () => BtnAceptar_Click(null, EventArgs.Empty),
            onCerrar: () => { DialogResult = DialogResult.Cancel; Close(); });
    }

    /// <summary>
    /// This is what the grid shows: either the same list as _lotes or a FindAll subset in the same
    /// order. ActualizarAviso uses its count to tell "no lots" apart from "none chosen".
    /// </summary>
    private List<Lote> _lotesFiltrados = new();

    private void CargarGrid()
    {
        // Ya viene ordenado FEFO desde _lotes; el filtro de búsqueda conserva ese orden.
        _lotesFiltrados = _lotes;
        grid.DataSource = _lotesFiltrados;
        // Row 0 is the first lot in FEFO order, because the grid adds no sorting of its own.
        if (_lotesFiltrados.Count > 0) gridView.FocusedRowHandle = 0;
        ActualizarAviso();
    }

    private void FrmSeleccionarLote_Shown(object sender, EventArgs e)
        => _keyboardHelper?.PonerFocoEnBusqueda();

    private void BtnCancelar_Click(object sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    /// <summary>
    /// A double-click goes through the same checks as the Select button.
    /// </summary>
    private void GridView_DoubleClick(object sender, EventArgs e)
        => BtnAceptar_Click(null, EventArgs.Empty);

    private void GridView_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        => ActualizarAviso();

    private void SpnCantidad_EditValueChanged(object sender, EventArgs e)
        => ActualizarAviso();

    private void TxtBuscar_EditValueChanged(object sender, EventArgs e)
    {
        // Un rollo escaneado salta y enfoca su fila — no filtra. Un escaneo que no está
        // en esta lista (se tomó o ya no tiene existencia) avisa.
        var leido = Ventas.CodigoRolloConfig.Leer(txtBuscar.Text.Trim());
        if (leido.EsRollo)
        {
            // Clearing the box re-enters this handler with empty text, which resets the grid to
            // the full _lotes list. That is why the index from _lotes below matches the grid's data
            // source index.
            txtBuscar.Text = string.Empty;
            // Searches the full list, not the filtered one, because clearing the box has already
            // rebound the grid to _lotes.
            var i = _lotes.FindIndex(l => l.IdLote == leido.IdLote);
            if (i >= 0) gridView.FocusedRowHandle = gridView.GetRowHandle(i);
            else
                lblAviso.Text = $"La pieza escaneada (#{leido.IdLote}) no está en esta lista: "
                    + "ya se tomó o no tiene existencia.";
            return;
        }
        // Matching is a case-insensitive substring test; for example, "a12" matches lot "LA123".
        // FindAll keeps the FEFO order.
        var busca = txtBuscar.Text.Trim().ToLower();
        _lotesFiltrados = string.IsNullOrEmpty(busca)
            ? _lotes
            : _lotes.FindAll(l => l.NumeroLote.ToLower().Contains(busca));
        // Rebinding can move the focus, so the notice is recomputed against whichever row is
        // focused now.
        grid.DataSource = _lotesFiltrados;
        ActualizarAviso();
    }

    private void GridView_CustomDrawCell(object sender, RowCellCustomDrawEventArgs e)
    {
        // Negative handles are not data rows, so there is no Lote to colour.
        if (e.RowHandle < 0) return;
        if (gridView.GetRow(e.RowHandle) is not Lote lote) return;

        // Only the two expiry columns are tinted, using the lot's Semaforo; every other cell keeps
        // the grid's default colours.
        if (e.Column.FieldName == "FechaCaducidad" || e.Column.FieldName == "DiasRestantes")
        {
            var color = lote.Semaforo switch
            {
                SemaforoCaducidad.Caducado => Color.FromArgb(255, 100, 100),
                SemaforoCaducidad.Critico  => Color.FromArgb(255, 160, 100),
                SemaforoCaducidad.Proximo  => Color.FromArgb(255, 245, 150),
                _ => Color.White
            };
            e.Appearance.BackColor = color;
        }
    }

    /// <summary>
    /// Lote de la fila enfocada, o null si no hay fila enfocada.
    /// </summary>
    private Lote? LoteEnfocado()
        => gridView.FocusedRowHandle >= 0 ? gridView.GetRow(gridView.FocusedRowHandle) as Lote : null;

    /// <summary>Lote vencido cuya salida está vetada (Venta/Transformar).</summary>
    private bool PideAutorizacion(Lote lote)
        => LoteCaducado.ExigeVigente(_tipoSalida)
            && LoteCaducado.EstaCaducado(lote.FechaCaducidad, lote.Estado, _hoy);

    /// <summary>"caducado el …" o "marcado como caducado", según cómo se determinó.</summary>
    private string TextoVencido(Lote lote)
    {
        var dias = LoteCaducado.DiasRestantes(lote.FechaCaducidad, _hoy);
        // A negative day count means the expiry date has passed; for example, -3 uses Etiqueta(-3)
        // in lowercase. Otherwise the lot counts as expired through its Estado, so the fixed text
        // is used.
        return dias.HasValue && dias.Value < 0
            ? LoteCaducado.Etiqueta(dias).ToLowerInvariant()
            : "marcado como caducado";
    }

    /// <summary>
    /// Changes only the colour; each caller sets the text itself.
    /// </summary>
    private void PintarAlerta() => lblAviso.Appearance.ForeColor = Color.FromArgb(200, 60, 40);

    /// <summary>
    /// Checks in priority order: no focused lot, then a quantity of zero or less, then a shortfall
    /// (with the expired prefix if it applies), then an expired lot with enough stock, then the
    /// green success case. The first match wins.
    /// </summary>
    private void ActualizarAviso()
    {
        var lote = LoteEnfocado();
        var cant = spnCantidad.Value;

        if (lote == null)
        {
            lblAviso.Text = _lotesFiltrados.Count == 0
                ? "No hay lotes con existencia."
                : "Elija un lote.";
            lblAviso.Appearance.ForeColor = Color.DimGray;
            return;
        }
        if (cant <= 0)
        {
            lblAviso.Text = "Escriba la cantidad que sale.";
            lblAviso.Appearance.ForeColor = Color.DimGray;
            return;
        }
        // Lote vencido: avisar ANTES de que salga que sacarlo pide autorización de un supervisor.
        var prefijo = PideAutorizacion(lote)
            ? $"Lote {lote.NumeroLote} VENCIDO ({TextoVencido(lote)}): sacarlo pide autorización de un supervisor. "
            : string.Empty;

        // El lote tiene su cantidad; la salida pide cant. No alcanza → avisar la falta
        // en vez de dejar sacar de más.
        if (cant > lote.CantidadActual)
        {
            // Example: a lot with 10 when 12 are asked gives "faltan 2.0000".
            lblAviso.Text = prefijo +
                $"El lote {lote.NumeroLote} tiene {lote.CantidadActual:N4} y se piden {cant:N4}: " +
                $"faltan {cant - lote.CantidadActual:N4}. Elija otro lote o baje la cantidad.";
            PintarAlerta();
            return;
        }
        // An expired lot stays in the alert colour even when its quantity is enough.
        if (prefijo.Length > 0)
        {
            lblAviso.Text = prefijo + $"Alcanza: salen {cant:N4} y le quedan {lote.CantidadActual - cant:N4}.";
            PintarAlerta();
            return;
        }
        lblAviso.Text = $"El lote {lote.NumeroLote} alcanza: salen {cant:N4} y le quedan {lote.CantidadActual - cant:N4}.";
        lblAviso.Appearance.ForeColor = Color.FromArgb(0, 110, 50);
    }

    /// <summary>
    /// The sender is nullable because the keyboard helper and the double-click handler call this
    /// with null. Every failed check returns and leaves the form open.
    /// </summary>
    private void BtnAceptar_Click(object? s, EventArgs e)
    {
        var lote = LoteEnfocado();

        if (lote == null)
        {
            XtraMessageBox.Show("Seleccione un lote.", "Aviso",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var cant = spnCantidad.Value;
        if (cant <= 0)
        {
            XtraMessageBox.Show("La cantidad debe ser mayor a cero.", "Aviso",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Equality passes: taking exactly the whole lot is allowed.
        if (cant > lote.CantidadActual)
        {
            XtraMessageBox.Show(
                $"El lote {lote.NumeroLote} tiene {lote.CantidadActual:N4} y se piden {cant:N4}: " +
                $"faltan {cant - lote.CantidadActual:N4}.\r\n\r\n" +
                "Elija otro lote que sí alcance, o baje la cantidad a lo que este lote tiene.",
                "El lote no alcanza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Vencido → exigir a un supervisor. Sin autorización NO saca.
        int? autoriza = null;
        // Only exit types for which ExigeVigente is true ask for a key; for other types an expired
        // lot passes with no authorizer recorded.
        if (PideAutorizacion(lote))
        {
            var descripcion = LoteCaducado.DescripcionAutorizacion(lote.NombreArticulo, cant, lote.NumeroLote,
                lote.FechaCaducidad, lote.Estado, _tipoSalida, _hoy);
            // Returns whether the permission was granted, plus the id of the user who authorized
            // it.
            var (permitido, quienAutoriza) = Security.RoleGuard.RequirePermissionConAutorizante(this,
                "FUNC_TRZ_LOTE_CADUCADO", descripcion);
            // On refusal the dialog stays open, so the user can pick an unexpired lot, change the
            // quantity or cancel.
            if (!permitido)
            {
                // No cerrar: la válida es elegir un lote vigente, bajar la cantidad o cancelar.
                lblAviso.Text = "No se autorizó sacar del lote vencido " + lote.NumeroLote
                    + ". Elija un lote vigente, baje la cantidad o cancele.";
                PintarAlerta();
                return;
            }
            // Si no vino el id del que autoriza, queda el usuario actual.
            autoriza = quienAutoriza ?? Program.UsuarioActual?.IdUsuario;
        }

        // Every output is set before DialogResult becomes OK, so the caller never sees a partial
        // result.
        IdLoteSeleccionado       = lote.IdLote;
        CantidadSalida           = cant;
        NumeroLote               = lote.NumeroLote;
        IdUsuarioAutorizaCaducado = autoriza;
        DialogResult             = DialogResult.OK;
        Close();
    }

    // ── UI armada en código (sin .Designer) ───────────────────────────────────

    private System.ComponentModel.IContainer components;
    private DevExpress.XtraEditors.LabelControl lblInfo;
    private System.Windows.Forms.FlowLayoutPanel flujoBusqueda;
    private DevExpress.XtraEditors.LabelControl lblBuscar;
    private DevExpress.XtraEditors.TextEdit txtBuscar;
    private DevExpress.XtraGrid.GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView gridView;
    private System.Windows.Forms.Panel panelPie;
    private System.Windows.Forms.TableLayoutPanel tablaCantidad;
    private DevExpress.XtraEditors.LabelControl lblCantLabel;
    /// <summary>
    /// The range is 0 to 9999999 with four decimals, so zero can be entered; that is why both the
    /// notice and Accept reject quantities of zero or less.
    /// </summary>
    private DevExpress.XtraEditors.SpinEdit spnCantidad;
    private DevExpress.XtraEditors.SimpleButton btnAceptar;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;
    /// <summary>
    /// The single feedback line, written by ActualizarAviso, by the scan path of the search
    /// handler, and by a refused authorization.
    /// </summary>
    private DevExpress.XtraEditors.LabelControl lblAviso;
    private DevExpress.XtraEditors.LabelControl lblLeyenda;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout in code. Docked controls added later are laid out first, so lblInfo and
    /// then the search strip take the top, panelPie takes the bottom, and the grid fills what is
    /// left; inside panelPie, the legend sits above the notice. Each SuspendLayout and BeginInit is
    /// paired with a ResumeLayout or EndInit at the end.
    /// </summary>
    private void InitializeComponent()
    {
        this.lblInfo = new DevExpress.XtraEditors.LabelControl();
        this.flujoBusqueda = new System.Windows.Forms.FlowLayoutPanel();
        this.lblBuscar = new DevExpress.XtraEditors.LabelControl();
        this.txtBuscar = new DevExpress.XtraEditors.TextEdit();
        this.grid = new DevExpress.XtraGrid.GridControl();
        this.gridView = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.panelPie = new System.Windows.Forms.Panel();
        this.tablaCantidad = new System.Windows.Forms.TableLayoutPanel();
        this.lblCantLabel = new DevExpress.XtraEditors.LabelControl();
        this.spnCantidad = new DevExpress.XtraEditors.SpinEdit();
        this.btnAceptar = new DevExpress.XtraEditors.SimpleButton();
        this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        this.lblAviso = new DevExpress.XtraEditors.LabelControl();
        this.lblLeyenda = new DevExpress.XtraEditors.LabelControl();
        this.flujoBusqueda.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.txtBuscar.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridView)).BeginInit();
        this.panelPie.SuspendLayout();
        this.tablaCantidad.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.spnCantidad.Properties)).BeginInit();
        this.SuspendLayout();
        // lblInfo (arriba)
        this.lblInfo.Appearance.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
        this.lblInfo.Appearance.ForeColor = System.Drawing.Color.FromArgb(0, 90, 158);
        this.lblInfo.Appearance.Options.UseFont = true;
        this.lblInfo.Appearance.Options.UseForeColor = true;
        this.lblInfo.Appearance.Options.UseTextOptions = true;
        this.lblInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblInfo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblInfo.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblInfo.Location = new System.Drawing.Point(0, 0);
        this.lblInfo.Name = "lblInfo";
        this.lblInfo.Padding = new System.Windows.Forms.Padding(12, 8, 12, 2);
        this.lblInfo.Size = new System.Drawing.Size(720, 28);
        this.lblInfo.TabIndex = 0;
        this.lblInfo.Text = "Ordenado por FEFO (vence primero, sale primero)";
        // flujoBusqueda (campo de búsqueda)
        this.flujoBusqueda.AutoSize = true;
        this.flujoBusqueda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flujoBusqueda.Controls.Add(this.lblBuscar);
        this.flujoBusqueda.Controls.Add(this.txtBuscar);
        this.flujoBusqueda.Dock = System.Windows.Forms.DockStyle.Top;
        this.flujoBusqueda.Location = new System.Drawing.Point(0, 28);
        this.flujoBusqueda.Name = "flujoBusqueda";
        this.flujoBusqueda.Padding = new System.Windows.Forms.Padding(9, 2, 9, 2);
        this.flujoBusqueda.Size = new System.Drawing.Size(720, 34);
        this.flujoBusqueda.TabIndex = 1;
        this.lblBuscar.Location = new System.Drawing.Point(12, 12);
        this.lblBuscar.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
        this.lblBuscar.Name = "lblBuscar";
        this.lblBuscar.Size = new System.Drawing.Size(62, 13);
        this.lblBuscar.TabIndex = 0;
        this.lblBuscar.Text = "Buscar lote:";
        this.txtBuscar.Location = new System.Drawing.Point(80, 8);
        this.txtBuscar.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        this.txtBuscar.Name = "txtBuscar";
        this.txtBuscar.Properties.NullValuePrompt = "Filtrar por número de lote...";
        this.txtBuscar.Properties.NullValuePromptShowForEmptyValue = true;
        this.txtBuscar.Size = new System.Drawing.Size(300, 20);
        this.txtBuscar.TabIndex = 1;
        this.txtBuscar.EditValueChanged += new System.EventHandler(this.TxtBuscar_EditValueChanged);
        // grid (llena el centro)
        this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this.grid.Location = new System.Drawing.Point(0, 62);
        this.grid.MainView = this.gridView;
        this.grid.Name = "grid";
        this.grid.Padding = new System.Windows.Forms.Padding(12, 2, 12, 2);
        this.grid.Size = new System.Drawing.Size(720, 260);
        this.grid.TabIndex = 2;
        this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridView });
        this.gridView.Appearance.EvenRow.BackColor = System.Drawing.Color.FromArgb(245, 248, 252);
        this.gridView.Appearance.EvenRow.Options.UseBackColor = true;
        this.gridView.Appearance.HeaderPanel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
        this.gridView.Appearance.HeaderPanel.Options.UseFont = true;
        this.gridView.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.CellFocus;
        this.gridView.GridControl = this.grid;
        this.gridView.Name = "gridView";
        this.gridView.OptionsBehavior.Editable = false;
        this.gridView.OptionsSelection.EnableAppearanceFocusedCell = false;
        this.gridView.OptionsView.EnableAppearanceEvenRow = true;
        this.gridView.OptionsView.ShowGroupPanel = false;
        this.gridView.RowHeight = 22;
        this.gridView.CustomDrawCell += new DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventHandler(this.GridView_CustomDrawCell);
        this.gridView.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.GridView_FocusedRowChanged);
        this.gridView.DoubleClick += new System.EventHandler(this.GridView_DoubleClick);
        // panelPie (leyenda + aviso + cantidad + botones)
        this.panelPie.Controls.Add(this.tablaCantidad);
        this.panelPie.Controls.Add(this.lblAviso);
        this.panelPie.Controls.Add(this.lblLeyenda);
        this.panelPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.panelPie.Location = new System.Drawing.Point(0, 322);
        this.panelPie.Name = "panelPie";
        this.panelPie.Padding = new System.Windows.Forms.Padding(12, 2, 12, 8);
        this.panelPie.Size = new System.Drawing.Size(720, 118);
        this.panelPie.TabIndex = 3;
        // tablaCantidad (label + SpinEdit + relleno(*) + botón + botón)
        this.tablaCantidad.ColumnCount = 5;
        this.tablaCantidad.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tablaCantidad.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tablaCantidad.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tablaCantidad.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tablaCantidad.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tablaCantidad.Controls.Add(this.lblCantLabel, 0, 0);
        this.tablaCantidad.Controls.Add(this.spnCantidad, 1, 0);
        this.tablaCantidad.Controls.Add(this.btnAceptar, 3, 0);
        this.tablaCantidad.Controls.Add(this.btnCancelar, 4, 0);
        this.tablaCantidad.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.tablaCantidad.Location = new System.Drawing.Point(12, 70);
        this.tablaCantidad.Name = "tablaCantidad";
        this.tablaCantidad.RowCount = 1;
        this.tablaCantidad.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tablaCantidad.Size = new System.Drawing.Size(696, 40);
        this.tablaCantidad.TabIndex = 2;
        this.lblCantLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCantLabel.Location = new System.Drawing.Point(3, 13);
        this.lblCantLabel.Name = "lblCantLabel";
        this.lblCantLabel.Size = new System.Drawing.Size(92, 13);
        this.lblCantLabel.TabIndex = 0;
        this.lblCantLabel.Text = "Cantidad a retirar:";
        this.spnCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.spnCantidad.Location = new System.Drawing.Point(101, 10);
        this.spnCantidad.Name = "spnCantidad";
        this.spnCantidad.Properties.IsFloatValue = true;
        this.spnCantidad.Properties.Mask.EditMask = "n4";
        this.spnCantidad.Properties.MaxValue = new decimal(new int[] { 9999999, 0, 0, 0 });
        this.spnCantidad.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
        this.spnCantidad.Size = new System.Drawing.Size(120, 20);
        this.spnCantidad.TabIndex = 1;
        this.spnCantidad.EditValueChanged += new System.EventHandler(this.SpnCantidad_EditValueChanged);
        this.spnCantidad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.btnAceptar.Anchor = System.Windows.Forms.AnchorStyles.Right;
        this.btnAceptar.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 120, 215);
        this.btnAceptar.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
        this.btnAceptar.Appearance.ForeColor = System.Drawing.Color.White;
        this.btnAceptar.Appearance.Options.UseBackColor = true;
        this.btnAceptar.Appearance.Options.UseFont = true;
        this.btnAceptar.Appearance.Options.UseForeColor = true;
        this.btnAceptar.Location = new System.Drawing.Point(501, 5);
        this.btnAceptar.Name = "btnAceptar";
        this.btnAceptar.Size = new System.Drawing.Size(90, 30);
        this.btnAceptar.TabIndex = 2;
        this.btnAceptar.Text = "Seleccionar";
        this.btnAceptar.Click += new System.EventHandler(this.BtnAceptar_Click);
        this.btnCancelar.Anchor = System.Windows.Forms.AnchorStyles.Right;
        this.btnCancelar.Location = new System.Drawing.Point(603, 5);
        this.btnCancelar.Name = "btnCancelar";
        this.btnCancelar.Size = new System.Drawing.Size(90, 30);
        this.btnCancelar.TabIndex = 3;
        this.btnCancelar.Text = "Cancelar";
        this.btnCancelar.Click += new System.EventHandler(this.BtnCancelar_Click);
        // lblAviso
        this.lblAviso.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
        this.lblAviso.Appearance.Options.UseFont = true;
        this.lblAviso.Appearance.Options.UseTextOptions = true;
        this.lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        this.lblAviso.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblAviso.Location = new System.Drawing.Point(12, 20);
        this.lblAviso.Name = "lblAviso";
        this.lblAviso.Size = new System.Drawing.Size(696, 36);
        this.lblAviso.TabIndex = 1;
        // lblLeyenda
        this.lblLeyenda.AllowHtmlString = true;
        this.lblLeyenda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        this.lblLeyenda.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblLeyenda.Location = new System.Drawing.Point(12, 2);
        this.lblLeyenda.Name = "lblLeyenda";
        this.lblLeyenda.Size = new System.Drawing.Size(696, 18);
        this.lblLeyenda.TabIndex = 0;
        this.lblLeyenda.Text = "Semáforo:  <color=255,100,100><b>■</b></color> Caducado   <color=230,120,40><b>■</b></color> Crítico   <color=200,170,30><b>■</b></color> Próximo   <color=120,120,120><b>■</b></color> Vigente";
        // FrmSeleccionarLote
        this.ClientSize = new System.Drawing.Size(720, 440);
        this.Controls.Add(this.grid);
        this.Controls.Add(this.panelPie);
        this.Controls.Add(this.flujoBusqueda);
        this.Controls.Add(this.lblInfo);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.MinimumSize = new System.Drawing.Size(520, 380);
        this.Name = "FrmSeleccionarLote";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Seleccionar lote (FEFO)";
        this.Shown += new System.EventHandler(this.FrmSeleccionarLote_Shown);
        this.flujoBusqueda.ResumeLayout(false);
        this.flujoBusqueda.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.txtBuscar.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridView)).EndInit();
        this.panelPie.ResumeLayout(false);
        this.tablaCantidad.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.spnCantidad.Properties)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// Appends a grid column at the next visible index; for example, the second call gets
    /// VisibleIndex 1. An empty format string leaves the default display format.
    /// </summary>
    private void Fba(string fn, string cap, int w, string fmt = "")
    {
        var col = new GridColumn { FieldName = fn, Caption = cap, Width = w, VisibleIndex = gridView.Columns.Count };
        if (!string.IsNullOrEmpty(fmt)) col.DisplayFormat.FormatString = fmt;
        gridView.Columns.Add(col);
    }

}
