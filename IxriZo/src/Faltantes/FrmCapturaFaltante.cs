/*
 * Records one missing-item request ("asked for and not in stock") through FaltantesService,
 * without touching inventory or money. On Load, Cargar checks that the schema is present, fills
 * the reason and supplier lists, and preloads clients only when a client was proposed; otherwise
 * clients load the first time that list is opened. Leaving the code field, or pressing Enter in
 * it, resolves the article, keeps its id in _idArticulo and can prefill the description. Guardar
 * checks permission, builds a FaltanteCaptura from the fields and either closes with OK or clears
 * the per-item fields for the next capture. The footer label _lblAviso is shared by load, client
 * loading and saving for status messages.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;
using IxriZo.Articulos;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Core.Inventario;
using IxriZo.Diagnostico;
using IxriZo.Ventas;
using IxriZo.Core.Articulos;

namespace IxriZo.Faltantes;

/// <summary>
/// Captura rápida de "me pidieron y no lo tenía". Toda la ventana es Enter-friendly: el cajero
/// escanea / teclea la clave y Enter, pasa a la descripción, la cantidad, el motivo, etc. Sólo se
/// guarda con «Guardar» o F10.
///
/// Qué hace:
///   - Se abre con la ventana vacía, o con un cliente ya propuesto (idClientePropuesto).
///   - «Guardar y otro» deja la ventana lista para el siguiente, sin volver a abrirla.
///
/// Qué NO hace: no mueve inventario ni dinero; sólo registra el faltante con FaltantesService.
/// </summary>
public class FrmCapturaFaltante : XtraForm
{
    /// <summary>
    /// Hint shown under the code field whenever no article is resolved: at startup, for an empty
    /// code, and after "Guardar y otro".
    /// </summary>
    private const string TextoSinArticulo =
        "Si no lo maneja la tienda, deje esto vacío y escriba abajo qué le pidieron.";

    /// <summary>
    /// Resolved article id, sent as IdArticulo; stays null when the code is empty or was not found,
    /// so the item is saved with its free-text description only.
    /// </summary>
    private int? _idArticulo;
    /// <summary>
    /// Guards CargarClientes so the client catalog is queried once per window; it is set back to
    /// false when the query comes back without the key column, so the next popup retries.
    /// </summary>
    private bool _clientesCargados;
    /// <summary>
    /// Client to select at load; only a value greater than zero triggers the early client load in
    /// Cargar.
    /// </summary>
    private readonly int? _idClientePropuesto;

    private IContainer components;
    private TableLayoutPanel tlpCaptura;
    private LabelControl lblCodigo;
    private TextEdit _txtCodigo;
    private LabelControl _lblArticulo;
    private LabelControl lblDescripcion;
    private TextEdit _txtDescripcion;
    private LabelControl lblCantidad;
    private SpinEdit _txtCantidad;
    private LabelControl lblMotivo;
    private LookUpEdit _lkpMotivo;
    private LabelControl lblCliente;
    private LookUpEdit _lkpCliente;
    private LabelControl lblProveedor;
    private LookUpEdit _lkpProveedor;
    private LabelControl lblNota;
    private MemoEdit _txtNota;
    private LabelControl _lblAviso;
    private FlowLayoutPanel flpBotones;
    private SimpleButton btnCerrar;
    private SimpleButton btnGuardar;
    private SimpleButton btnOtro;

    public FrmCapturaFaltante() : this(null) { }

    public FrmCapturaFaltante(int? idClientePropuesto)
    {
        InitializeComponent();
        // Runs after InitializeComponent because it receives the form with its layout and editors
        // already created.
        TablaAcomodo.AjustarRenglonesAlEditor(this);
        _idClientePropuesto = idClientePropuesto;

        // Must follow InitializeComponent: it changes properties of editors that only exist after
        // that call.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // La cantidad de un faltante sí lleva decimales (producto a granel): usa la máscara y el
        // mínimo de las cantidades de inventario.
        _txtCantidad.Properties.Mask.MaskType = MaskType.Numeric;
        // Mask and minimum come from the inventory quantity rules, so a decimal amount such as 1.5
        // kg is accepted; the maximum of 999999 is set in InitializeComponent.
        _txtCantidad.Properties.Mask.EditMask = IxriZo.Core.Inventario.CantidadInventario.Mascara;
        _txtCantidad.Properties.MinValue = IxriZo.Core.Inventario.CantidadInventario.Minimo;
        Pintar(_lblArticulo, TemaTouch.TextoTenue);
        Pintar(_lblAviso, TemaTouch.TextoTenue);
    }

    private static void Pintar(LabelControl l, Color color)
    {
        l.Appearance.ForeColor = color;
        l.Appearance.Options.UseForeColor = true;
    }

    // Aviso en el pie de la ventana.
    private void DecirEnElPie(string texto, Color color)
    {
        _lblAviso.Text = texto;
        Pintar(_lblAviso, color);
    }

    /// <summary>
    /// Loading happens on Load rather than in the constructor, so the window handle exists when
    /// Cargar uses BeginInvoke.
    /// </summary>
    private void FrmCapturaFaltante_Load(object? sender, EventArgs e)
    {
        Cargar();
    }

    private void TxtCodigo_Leave(object? sender, EventArgs e) => ResolverArticulo();

    // El cliente es un catálogo grande: se carga al abrir la lista, no al abrir la captura.
    private void LkpCliente_QueryPopUp(object? sender, CancelEventArgs e) => CargarClientes();

    private void BtnGuardar_Click(object? sender, EventArgs e) => Guardar(cerrar: true);

    private void BtnOtro_Click(object? sender, EventArgs e) => Guardar(cerrar: false);

    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    // ====================================================================
    private void Cargar()
    {
        // Schema probe first: without the module tables, nothing else in Cargar is attempted.
        var sonda = FaltantesService.SondearEsquema();
        if (!sonda.Disponible)
        {
            SondaEsquema.Avisar(
                this, sonda, "FrmCapturaFaltante.Esquema",
                "Esta base todavía no tiene el módulo de faltantes.\n\n" +
                "Ejecute Administración → Verificar / reparar tablas y vuelva a intentarlo.",
                "Módulo no disponible");
            // Close is posted with BeginInvoke, so the form closes after Load returns instead of
            // while it is still running.
            BeginInvoke(new Action(Close));
            return;
        }

        try
        {
            var motivos = FaltantesService.ObtenerMotivos(soloActivos: true);
            var proveedores = FaltantesService.ObtenerProveedores();
            _lkpMotivo.Properties.DataSource = motivos;
            _lkpProveedor.Properties.DataSource = proveedores;

            // Un catálogo sin la llave del renglón no deja escoger: el faltante se guarda sin
            // motivo o sin proveedor, y eso se declara en el pie.
            var motivosSinLlave = !motivos.Columns.Contains("IdMotivoFaltante");
            // A list missing its ValueMember column cannot give a selectable id. For example, if
            // only the suppliers lack IdProveedor, queno is "proveedores" and the footer reports
            // that only the suppliers could not be queried.
            var proveedoresSinLlave = !proveedores.Columns.Contains("IdProveedor");
            if (motivosSinLlave || proveedoresSinLlave)
            {
                var queno = motivosSinLlave && proveedoresSinLlave
                    ? "motivos ni los proveedores"
                    : motivosSinLlave ? "motivos" : "proveedores";
                DecirEnElPie(
                    $"No se pudieron consultar los {queno}: el faltante se puede guardar sin ellos.",
                    ColorSemantico.Alerta);
            }

            // A proposed client needs its row loaded first; otherwise the lookup has no matching
            // row to show for the id put into EditValue.
            if (_idClientePropuesto.HasValue && _idClientePropuesto.Value > 0)
            {
                CargarClientes();
                _lkpCliente.EditValue = _idClientePropuesto.Value;
            }
        }
        catch (Exception ex)
        {
            // Any load failure is reported but the window stays open, because every list is
            // optional when saving.
            ErroresUi.Mostrar(this, "FrmCapturaFaltante.Cargar",
                "No se pudieron cargar las listas de motivos, proveedores y clientes. " +
                "El faltante se puede guardar sin ellas.",
                ex);
        }

        _txtCodigo.Focus();
    }

    /// <summary>
    /// Una sola vez: la lista de clientes se carga al abrirla, no al abrir la captura.
    /// </summary>
    private void CargarClientes()
    {
        // The flag is raised before querying, so a second popup during the same session does not
        // query again.
        if (_clientesCargados) return;
        _clientesCargados = true;

        var clientes = FaltantesService.ObtenerClientes();
        if (!clientes.Columns.Contains("IdCliente"))
        {
            // Reintenta la próxima vez que se abra la lista, en vez de quedarse sin clientes
            // por la sesión completa por una consulta que falló.
            _clientesCargados = false;
            DecirEnElPie("No se pudo consultar la lista de clientes: el faltante se puede " +
                         "guardar sin cliente, o abra la lista otra vez para reintentar.",
                ColorSemantico.Alerta);
            return;
        }

        // Replacing the DataSource can reset the selection, so the current value is saved here and
        // put back afterwards.
        var actual = _lkpCliente.EditValue;
        _lkpCliente.Properties.DataSource = clientes;
        // Cambiar el DataSource no debe perder el cliente que ya estuviera escogido.
        _lkpCliente.EditValue = actual;
    }

    // ====================================================================
    // Al salir del campo del código: buscar el artículo y dejarlo declarado debajo; si no se
    // encuentra, dejar la descripción prellenada con el código que se tecleó.
    private void ResolverArticulo()
    {
        // Whitespace is trimmed, so a code of only spaces counts as empty and clears any
        // previously resolved article.
        var codigo = (_txtCodigo.Text ?? string.Empty).Trim();
        if (codigo.Length == 0)
        {
            _idArticulo = null;
            _lblArticulo.Text = TextoSinArticulo;
            Pintar(_lblArticulo, TemaTouch.TextoTenue);
            return;
        }

        // Called from both the Leave handler and the Enter key, so the label and description are
        // up to date whichever way the cashier leaves the field.
        var resultado = ArticuloBuscadorPos.Resolver(codigo);
        if (resultado.Encontrado)
        {
            _idArticulo = resultado.IdArticulo;
            _lblArticulo.Text = resultado.Clave + " — " + resultado.Nombre;
            Pintar(_lblArticulo, ColorSemantico.Bueno);

            // The description is only filled when it is blank, so words the cashier already typed
            // are never overwritten by the catalog name.
            if (string.IsNullOrWhiteSpace(_txtDescripcion.Text))
                _txtDescripcion.Text = resultado.Nombre;
        }
        else
        {
            _idArticulo = null;
            // A code that points to a deactivated equivalent gets its own warning, built by
            // CodigoEquivalente, plus the request to describe the item by hand.
            _lblArticulo.Text = resultado.EquivalenteDesactivado
                ? CodigoEquivalente.AvisoDesactivado(
                      codigo, resultado.ClaveDesactivado, resultado.NombreDesactivado, false) +
                  " Escriba abajo qué le pidieron."
                : "Ese código no está en el catálogo. Escriba abajo qué le pidieron.";
            Pintar(_lblArticulo, ColorSemantico.Alerta);

            // With no match, the typed code itself becomes the description, so the request is not
            // saved with empty text.
            if (string.IsNullOrWhiteSpace(_txtDescripcion.Text))
                _txtDescripcion.Text = codigo;
        }
    }
    // ====================================================================
    // Enter avanza campo por campo; F10 guarda; Esc lo atiende el CancelButton (Cerrar).
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F10 saves and closes from any field, including the multiline note.
        if (keyData == Keys.F10)
        {
            Guardar(cerrar: true);
            return true;
        }

        // Enter moves through code, description, quantity, reason, client and supplier in that
        // order; Enter on the supplier saves and closes, so the note is reached with Tab or the
        // mouse.
        if (keyData == Keys.Enter)
        {
            // La nota es un MemoEdit multilínea: Enter ahí es salto de línea, no "siguiente campo"
            // ni "guardar". Se entrega al control.
            if (_txtNota.Focused) return base.ProcessCmdKey(ref msg, keyData);

            if (_txtCodigo.Focused)
            {
                // Resolving before moving focus means the description is already prefilled when it
                // receives focus.
                ResolverArticulo();
                _txtDescripcion.Focus();
                return true;
            }
            if (_txtDescripcion.Focused)
            {
                _txtCantidad.Focus();
                return true;
            }
            if (_txtCantidad.Focused)
            {
                _lkpMotivo.Focus();
                return true;
            }
            if (_lkpMotivo.Focused)
            {
                _lkpCliente.Focus();
                return true;
            }
            if (_lkpCliente.Focused)
            {
                _lkpProveedor.Focus();
                return true;
            }
            if (_lkpProveedor.Focused)
            {
                Guardar(cerrar: true);
                return true;
            }
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ====================================================================
    private void Guardar(bool cerrar)
    {
        // The permission check comes before anything is read or saved; if it is refused, the form
        // keeps what was captured.
        if (!RoleGuard.RequirePermission(this, "FUNC_FALT_CAPTURAR")) return;

        try
        {
            // An empty quantity is sent as 0; the lookups go through IdDe, so blank or
            // non-positive selections become null.
            var datos = new FaltanteCaptura
            {
                IdArticulo = _idArticulo,
                DescripcionLibre = _txtDescripcion.Text ?? string.Empty,
                Cantidad = _txtCantidad.EditValue is null ? 0m : Convert.ToDecimal(_txtCantidad.EditValue),
                IdCliente = IdDe(_lkpCliente),
                IdProveedorSugerido = IdDe(_lkpProveedor),
                IdMotivoFaltante = IdDe(_lkpMotivo),
                Nota = _txtNota.Text ?? string.Empty
            };

            var resultado = FaltantesService.Registrar(datos);

            if (cerrar)
            {
                XtraMessageBox.Show(this,
                    "Faltante registrado. Aparecerá en «Lo que me pidieron y no había».",
                    "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // DialogResult OK lets the caller tell a saved capture apart from one closed with
                // Cerrar or Esc.
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // "Guardar y otro": vacía lo capturado pero deja cargado lo que no cambia de un
                // faltante al otro (motivo, cliente, proveedor) y declara qué quedó guardado.
                LimpiarParaElSiguiente();
                // If the service returns an empty description, the footer uses the id instead; for
                // example, IdFaltante 42 gives "Guardado: faltante #42. Capture el siguiente."
                DecirEnElPie(
                    $"Guardado: {(resultado.Descripcion.Length > 0 ? resultado.Descripcion : "faltante #" + resultado.IdFaltante)}. " +
                    "Capture el siguiente.",
                    ColorSemantico.Bueno);
            }
        }
        catch (InvalidOperationException ex) when (ex.TargetSite?.DeclaringType == typeof(FaltantesService))
        {
            // La captura no está completa o el esquema no está como se esperaba: se le dice al
            // cajero qué falta, no es un error del sistema.
            XtraMessageBox.Show(this, ex.Message, "Falta un dato",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // The resolved article id goes along with the error details; the form is not cleared,
            // so the capture can be retried.
            ErroresUi.Mostrar(this, "FrmCapturaFaltante.Guardar",
                "No se pudo guardar el faltante. Lo capturado sigue en la ventana: vuelva a intentarlo.",
                ex, "IdArticulo=" + (_idArticulo?.ToString() ?? "(ninguno)"));
        }
    }

    /// <summary>
    /// Clears only the per-item fields and puts the quantity back to 1; the reason, client and
    /// supplier stay selected for the next item.
    /// </summary>
    private void LimpiarParaElSiguiente()
    {
        _idArticulo = null;
        _txtCodigo.EditValue = null;
        _txtDescripcion.EditValue = null;
        _txtCantidad.EditValue = 1m;
        _txtNota.EditValue = null;
        _lblArticulo.Text = TextoSinArticulo;
        Pintar(_lblArticulo, TemaTouch.TextoTenue);
        _txtCodigo.Focus();
    }

    /// <summary>
    /// Reads a lookup's selected id. null or DBNull gives null, a value that does not convert gives
    /// null, and zero or negative gives null; for example, 7 gives 7 and 0 gives null.
    /// </summary>
    private static int? IdDe(LookUpEdit lkp)
    {
        if (lkp.EditValue is null || lkp.EditValue == DBNull.Value) return null;
        try
        {
            var id = Convert.ToInt32(lkp.EditValue);
            return id > 0 ? id : null;
        }
        catch { return null; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a two-column table: labels in an auto-sized column, editors filling the rest, and the
    /// article label in row 1 under the code field. The footer and buttons span both columns.
    /// Buttons flow right to left, so Cerrar sits at the right edge, and TabIndex puts "Guardar y
    /// otro" first. CancelButton makes Esc close the form.
    /// </summary>
    private void InitializeComponent()
    {
        tlpCaptura = new TableLayoutPanel();
        lblCodigo = new LabelControl();
        _txtCodigo = new TextEdit();
        _lblArticulo = new LabelControl();
        lblDescripcion = new LabelControl();
        _txtDescripcion = new TextEdit();
        lblCantidad = new LabelControl();
        _txtCantidad = new SpinEdit();
        lblMotivo = new LabelControl();
        _lkpMotivo = new LookUpEdit();
        lblCliente = new LabelControl();
        _lkpCliente = new LookUpEdit();
        lblProveedor = new LabelControl();
        _lkpProveedor = new LookUpEdit();
        lblNota = new LabelControl();
        _txtNota = new MemoEdit();
        _lblAviso = new LabelControl();
        flpBotones = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnGuardar = new SimpleButton();
        btnOtro = new SimpleButton();
        tlpCaptura.SuspendLayout();
        ((ISupportInitialize)_txtCodigo.Properties).BeginInit();
        ((ISupportInitialize)_txtDescripcion.Properties).BeginInit();
        ((ISupportInitialize)_txtCantidad.Properties).BeginInit();
        ((ISupportInitialize)_lkpMotivo.Properties).BeginInit();
        ((ISupportInitialize)_lkpCliente.Properties).BeginInit();
        ((ISupportInitialize)_lkpProveedor.Properties).BeginInit();
        ((ISupportInitialize)_txtNota.Properties).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // tlpCaptura
        //
        tlpCaptura.AutoSize = true;
        tlpCaptura.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCaptura.ColumnCount = 2;
        tlpCaptura.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCaptura.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpCaptura.Controls.Add(lblCodigo, 0, 0);
        tlpCaptura.Controls.Add(_txtCodigo, 1, 0);
        tlpCaptura.Controls.Add(_lblArticulo, 1, 1);
        tlpCaptura.Controls.Add(lblDescripcion, 0, 2);
        tlpCaptura.Controls.Add(_txtDescripcion, 1, 2);
        tlpCaptura.Controls.Add(lblCantidad, 0, 3);
        tlpCaptura.Controls.Add(_txtCantidad, 1, 3);
        tlpCaptura.Controls.Add(lblMotivo, 0, 4);
        tlpCaptura.Controls.Add(_lkpMotivo, 1, 4);
        tlpCaptura.Controls.Add(lblCliente, 0, 5);
        tlpCaptura.Controls.Add(_lkpCliente, 1, 5);
        tlpCaptura.Controls.Add(lblProveedor, 0, 6);
        tlpCaptura.Controls.Add(_lkpProveedor, 1, 6);
        tlpCaptura.Controls.Add(lblNota, 0, 7);
        tlpCaptura.Controls.Add(_txtNota, 1, 7);
        tlpCaptura.Controls.Add(_lblAviso, 0, 8);
        tlpCaptura.Controls.Add(flpBotones, 0, 9);
        tlpCaptura.Dock = DockStyle.Top;
        tlpCaptura.Name = "tlpCaptura";
        tlpCaptura.Padding = new Padding(12, 12, 12, 8);
        tlpCaptura.RowCount = 10;
        for (var i = 0; i < 10; i++)
            tlpCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCaptura.SetColumnSpan(_lblAviso, 2);
        tlpCaptura.SetColumnSpan(flpBotones, 2);
        tlpCaptura.TabIndex = 0;
        //
        // lblCodigo
        //
        lblCodigo.Anchor = AnchorStyles.Left;
        lblCodigo.Margin = new Padding(0, 3, 12, 3);
        lblCodigo.Name = "lblCodigo";
        lblCodigo.TabIndex = 0;
        lblCodigo.Text = "Clave o código de barras:";
        //
        // _txtCodigo
        //
        _txtCodigo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _txtCodigo.Margin = new Padding(0, 3, 0, 3);
        _txtCodigo.Name = "_txtCodigo";
        _txtCodigo.Properties.NullValuePrompt = "Escanee o teclee la clave, y Enter (opcional)";
        _txtCodigo.Properties.NullValuePromptShowForEmptyValue = true;
        _txtCodigo.Size = new Size(430, 20);
        _txtCodigo.TabIndex = 1;
        _txtCodigo.Leave += TxtCodigo_Leave;
        //
        // _lblArticulo
        //
        _lblArticulo.Appearance.Options.UseTextOptions = true;
        _lblArticulo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        _lblArticulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblArticulo.Dock = DockStyle.Fill;
        _lblArticulo.Margin = new Padding(0, 0, 0, 6);
        _lblArticulo.Name = "_lblArticulo";
        _lblArticulo.TabIndex = 2;
        _lblArticulo.Text = TextoSinArticulo;
        //
        // lblDescripcion
        //
        lblDescripcion.Anchor = AnchorStyles.Left;
        lblDescripcion.Margin = new Padding(0, 3, 12, 3);
        lblDescripcion.Name = "lblDescripcion";
        lblDescripcion.TabIndex = 3;
        lblDescripcion.Text = "¿Qué le pidieron?";
        //
        // _txtDescripcion
        //
        _txtDescripcion.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _txtDescripcion.Margin = new Padding(0, 3, 0, 3);
        _txtDescripcion.Name = "_txtDescripcion";
        _txtDescripcion.Properties.MaxLength = 200;
        _txtDescripcion.Properties.NullValuePrompt = "Con las palabras del cliente";
        _txtDescripcion.Properties.NullValuePromptShowForEmptyValue = true;
        _txtDescripcion.Size = new Size(430, 20);
        _txtDescripcion.TabIndex = 4;
        //
        // lblCantidad
        //
        lblCantidad.Anchor = AnchorStyles.Left;
        lblCantidad.Margin = new Padding(0, 3, 12, 3);
        lblCantidad.Name = "lblCantidad";
        lblCantidad.TabIndex = 5;
        lblCantidad.Text = "Cantidad que pedía:";
        //
        // _txtCantidad
        //
        _txtCantidad.Anchor = AnchorStyles.Left;
        _txtCantidad.EditValue = 1m;
        _txtCantidad.Margin = new Padding(0, 3, 0, 3);
        _txtCantidad.Name = "_txtCantidad";
        _txtCantidad.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _txtCantidad.Properties.MaxValue = 999999m;
        _txtCantidad.Size = new Size(120, 20);
        _txtCantidad.TabIndex = 6;
        //
        // lblMotivo
        //
        lblMotivo.Anchor = AnchorStyles.Left;
        lblMotivo.Margin = new Padding(0, 3, 12, 3);
        lblMotivo.Name = "lblMotivo";
        lblMotivo.TabIndex = 7;
        lblMotivo.Text = "¿Por qué no se pudo?";
        //
        // _lkpMotivo
        //
        _lkpMotivo.Anchor = AnchorStyles.Left;
        _lkpMotivo.Margin = new Padding(0, 3, 0, 3);
        _lkpMotivo.Name = "_lkpMotivo";
        _lkpMotivo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _lkpMotivo.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", 260) });
        _lkpMotivo.Properties.DisplayMember = "Nombre";
        _lkpMotivo.Properties.NullText = "(sin especificar)";
        _lkpMotivo.Properties.PopupWidth = 320;
        _lkpMotivo.Properties.SearchMode = SearchMode.AutoFilter;
        _lkpMotivo.Properties.ShowHeader = false;
        _lkpMotivo.Properties.ValueMember = "IdMotivoFaltante";
        _lkpMotivo.Size = new Size(280, 20);
        _lkpMotivo.TabIndex = 8;
        //
        // lblCliente
        //
        lblCliente.Anchor = AnchorStyles.Left;
        lblCliente.Margin = new Padding(0, 3, 12, 3);
        lblCliente.Name = "lblCliente";
        lblCliente.TabIndex = 9;
        lblCliente.Text = "Cliente (opcional):";
        //
        // _lkpCliente
        //
        _lkpCliente.Anchor = AnchorStyles.Left;
        _lkpCliente.Margin = new Padding(0, 3, 0, 3);
        _lkpCliente.Name = "_lkpCliente";
        _lkpCliente.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _lkpCliente.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", 260) });
        _lkpCliente.Properties.DisplayMember = "Nombre";
        _lkpCliente.Properties.NullText = "(público en general)";
        _lkpCliente.Properties.PopupWidth = 320;
        _lkpCliente.Properties.SearchMode = SearchMode.AutoFilter;
        _lkpCliente.Properties.ShowHeader = false;
        _lkpCliente.Properties.ValueMember = "IdCliente";
        _lkpCliente.Properties.QueryPopUp += LkpCliente_QueryPopUp;
        _lkpCliente.Size = new Size(380, 20);
        _lkpCliente.TabIndex = 10;
        //
        // lblProveedor
        //
        lblProveedor.Anchor = AnchorStyles.Left;
        lblProveedor.Margin = new Padding(0, 3, 12, 3);
        lblProveedor.Name = "lblProveedor";
        lblProveedor.TabIndex = 11;
        lblProveedor.Text = "Proveedor sugerido:";
        //
        // _lkpProveedor
        //
        _lkpProveedor.Anchor = AnchorStyles.Left;
        _lkpProveedor.Margin = new Padding(0, 3, 0, 3);
        _lkpProveedor.Name = "_lkpProveedor";
        _lkpProveedor.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _lkpProveedor.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", 260) });
        _lkpProveedor.Properties.DisplayMember = "Nombre";
        _lkpProveedor.Properties.NullText = "(ninguno)";
        _lkpProveedor.Properties.PopupWidth = 320;
        _lkpProveedor.Properties.SearchMode = SearchMode.AutoFilter;
        _lkpProveedor.Properties.ShowHeader = false;
        _lkpProveedor.Properties.ValueMember = "IdProveedor";
        _lkpProveedor.Size = new Size(380, 20);
        _lkpProveedor.TabIndex = 12;
        //
        // lblNota
        //
        lblNota.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        lblNota.Margin = new Padding(0, 6, 12, 3);
        lblNota.Name = "lblNota";
        lblNota.TabIndex = 13;
        lblNota.Text = "Nota (opcional):";
        //
        // _txtNota
        //
        _txtNota.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _txtNota.Margin = new Padding(0, 3, 0, 3);
        _txtNota.Name = "_txtNota";
        _txtNota.Properties.MaxLength = 300;
        _txtNota.Size = new Size(430, 56);
        _txtNota.TabIndex = 14;
        //
        // _lblAviso
        //
        _lblAviso.Appearance.Options.UseTextOptions = true;
        _lblAviso.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        _lblAviso.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblAviso.Dock = DockStyle.Fill;
        _lblAviso.Margin = new Padding(0, 10, 0, 6);
        _lblAviso.Name = "_lblAviso";
        _lblAviso.TabIndex = 15;
        _lblAviso.Text = "Enter avanza al siguiente campo. Esto no mueve inventario ni dinero.";
        //
        // flpBotones
        //
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Controls.Add(btnGuardar);
        flpBotones.Controls.Add(btnOtro);
        flpBotones.Dock = DockStyle.Fill;
        flpBotones.FlowDirection = FlowDirection.RightToLeft;
        flpBotones.Margin = new Padding(0);
        flpBotones.Name = "flpBotones";
        flpBotones.TabIndex = 16;
        //
        // btnCerrar
        //
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(100, 48);
        btnCerrar.TabIndex = 2;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += BtnCerrar_Click;
        //
        // btnGuardar
        //
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new Size(140, 48);
        btnGuardar.TabIndex = 1;
        btnGuardar.Text = "Guardar (F10)";
        btnGuardar.Click += BtnGuardar_Click;
        //
        // btnOtro
        //
        btnOtro.Name = "btnOtro";
        btnOtro.Size = new Size(140, 48);
        btnOtro.TabIndex = 0;
        btnOtro.Text = "Guardar y otro";
        btnOtro.ToolTip = "Guarda y deja la ventana lista para el siguiente faltante, sin volver a abrirla.";
        btnOtro.Click += BtnOtro_Click;
        //
        // FrmCapturaFaltante
        //
        AutoScroll = true;
        CancelButton = btnCerrar;
        ClientSize = new Size(660, 430);
        Controls.Add(tlpCaptura);
        MinimizeBox = false;
        Name = "FrmCapturaFaltante";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Capturar un faltante";
        Load += FrmCapturaFaltante_Load;
        tlpCaptura.ResumeLayout(false);
        tlpCaptura.PerformLayout();
        ((ISupportInitialize)_txtCodigo.Properties).EndInit();
        ((ISupportInitialize)_txtDescripcion.Properties).EndInit();
        ((ISupportInitialize)_txtCantidad.Properties).EndInit();
        ((ISupportInitialize)_lkpMotivo.Properties).EndInit();
        ((ISupportInitialize)_lkpCliente.Properties).EndInit();
        ((ISupportInitialize)_lkpProveedor.Properties).EndInit();
        ((ISupportInitialize)_txtNota.Properties).EndInit();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
