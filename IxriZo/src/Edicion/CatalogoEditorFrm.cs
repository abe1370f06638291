using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;

namespace IxriZo.Edicion;

/// <summary>
/// Pantalla genérica de catálogo armada sobre <see cref="LayoutControl"/> + CRUD por esquema
/// (<see cref="CatalogoCrudService"/>). Los campos salen del esquema de la tabla; la barra de
/// navegación y guardado la monta <see cref="CatalogoCrudBar"/>.
/// </summary>
public class CatalogoEditorFrm : XtraForm
{
    private readonly string[] _tablas;
    private readonly string _titulo;
    private readonly List<CatalogoCampo> _campos = new();
    private CatalogoCrudService? _servicio;
    private CatalogoCrudBar? _barra;
    /// <summary>
    /// null means an add is in progress; Ir and GuardarDesdeBarra keep it in step with the record
    /// on screen.
    /// </summary>
    private int? _id;
    private bool _sucio;
    /// <summary>
    /// True while Ir fills the editors, so the EditValueChanged handlers do not count the loading
    /// as a user edit.
    /// </summary>
    private bool _cargando;

    private IContainer? components;
    private LayoutControl _layout = null!;
    private LayoutControlGroup _raiz = null!;
    private LayoutControlGroup _grupo = null!;

    /// <summary>Atajo para una sola tabla candidata.</summary>
    public CatalogoEditorFrm(string tabla, string titulo, int? id = null)
        : this(new[] { tabla }, titulo, id)
    {
    }

    /// <summary>Usa la primera tabla candidata que exista.</summary>
    protected CatalogoEditorFrm(string[] tablas, string titulo, int? id = null)
    {
        InitializeComponent();
        _tablas = tablas;
        _titulo = titulo;
        _id = id;
        ConfigurarUi();
    }

    /// <summary>Constructor vacío del diseñador.</summary>
    protected CatalogoEditorFrm()
        : this(Array.Empty<string>(), "Catálogo", null)
    {
    }

    /// <summary>Pone el título en la ventana y el grupo; la carga real ocurre en Load fuera del diseñador.</summary>
    private void ConfigurarUi()
    {
        Text = _titulo;
        _grupo.Text = _titulo;
        AutoScroll = false;
        Load += (_, __) =>
        {
            // In the designer no database is opened and no dialog appears; the form only shows its
            // empty layout.
            if (!EnDiseno)
                Inicializar();
        };
    }

    /// <summary>True contra el diseñador (design-time): ahí no se abre conexión ni se pregunta nada.</summary>
    private bool EnDiseno => DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime;

    /// <summary>Id en edición (null = alta).</summary>
    protected int? IdActual => _id;

    /// <summary>Campo por nombre de columna (case-insensitive).</summary>
    protected CatalogoCampo? Campo(string columna) =>
        _campos.FirstOrDefault(c => c.Columna.Nombre.Equals(columna, StringComparison.OrdinalIgnoreCase));

    /// <summary>Regla de negocio extra sobre los datos ya capturados (null = válido).</summary>
    protected virtual string? Validar() => null;

    /// <summary>
    /// Editor a medida para una columna; null = el builder sigue con el esquema.
    /// </summary>
    protected virtual DevExpress.XtraEditors.BaseEdit? EditorDe(CatalogoColumna columna) => null;

    /// <summary>Tras construir los campos: la subclase ajusta el comportamiento de arranque.</summary>
    protected virtual void CamposListos()
    {
    }

    /// <summary>Tras guardar con éxito el registro <paramref name="id"/>.</summary>
    protected virtual void Guardado(int id)
    {
    }

    /// <summary>
    /// Lee el esquema de la primera tabla candidata, crea el servicio, construye los campos, monta la
    /// barra y navega al registro inicial (o al alta).
    /// </summary>
    private void Inicializar()
    {
        // An exception here means the database could not be reached; a null schema with no error
        // means the table is missing or has no single-column key.
        CatalogoEsquema? esquema = CatalogoEsquema.LeerPrimera(_tablas, out Exception? errorAbrir);
        if (esquema is null)
        {
            if (errorAbrir is not null)
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "Catálogo " + _titulo, "No se pudo abrir el catálogo.", errorAbrir);
            else
                XtraMessageBox.Show(this, "La tabla «" + (_tablas.Length > 0 ? _tablas[0] : _titulo) +
                                          "» no existe en esta base o no tiene una llave primaria de una sola " +
                                          "columna, así que no se puede editar desde aquí.",
                    "Catálogo no disponible", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Closing from inside Load leaves the form without a service or bar, so returning
            // right after it is required.
            Close();
            return;
        }

        try
        {
            _servicio = new CatalogoCrudService(esquema);
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "Catálogo " + _titulo, "No se pudo abrir el catálogo.", ex);
            Close();
            return;
        }

        // Fields are built before the bar so the bar's callbacks always find _campos filled.
        ConstruirCampos(esquema);
        _barra = CatalogoCrudBar.Montar(this, new CatalogoCrudOpciones
        {
            Servicio = _servicio,
            IdActual = () => _id,
            Guardar = GuardarDesdeBarra,
            Ir = i => Ir(i),
            HayCambios = () => _sucio,
            DescripcionGuardado = () => "Se guardó: " + Text,
        });

        // Ir returns false only on a read failure that has already been reported; a missing record
        // turns into an add and the form stays open.
        if (!Ir(_id))
            Close();
    }

    /// <summary>Construye los campos vía <see cref="CatalogoLayout.Construir"/>.</summary>
    private void ConstruirCampos(CatalogoEsquema esquema)
    {
        CatalogoLayout.Resultado resultado = CatalogoLayout.Construir(_layout, _grupo, esquema.Editables, EditorDe);
        _campos.AddRange(resultado.Campos);
        foreach (CatalogoCampo campo in _campos)
        {
            campo.Editor.EditValueChanged += (_, __) =>
            {
                // Any change while not loading marks the form dirty; Ir clears the mark after
                // every load.
                if (!_cargando)
                    _sucio = true;
            };
        }
        CamposListos();
        AjustarTamano(resultado.AltoSugerido);
    }

    /// <summary>
    /// Enter salta al siguiente editor capturable; en el último, guarda. Memo y combos desplegados
    /// conservan su Enter.
    /// </summary>
    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
    {
        if (keyData == System.Windows.Forms.Keys.Enter && ActiveControl is { } foco)
        {
            // A memo keeps Enter for line breaks, and an open drop-down keeps it to confirm the
            // choice.
            if (foco is MemoEdit)
                return base.ProcessCmdKey(ref msg, keyData);
            if (foco is PopupBaseEdit popup && popup.IsPopupOpen)
                return base.ProcessCmdKey(ref msg, keyData);
            int i = _campos.FindIndex(c => ReferenceEquals(c.Editor, foco));
            // Enter in a control that is not one of the fields (the bar, for example) keeps its
            // normal behavior.
            if (i >= 0)
            {
                CatalogoCampo? siguiente = SiguienteCapturable(i);
                if (siguiente is not null)
                    siguiente.Editor.Focus();
                else
                    _barra?.BtnGuardar.PerformClick();
                // Returns true so the form does not pass Enter on to the default button or the
                // focused editor.
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Siguiente campo capturable (habilitado y visible) a partir de <paramref name="desde"/>.</summary>
    private CatalogoCampo? SiguienteCapturable(int desde)
    {
        for (int i = desde + 1; i < _campos.Count; i++)
        {
            if (_campos[i].Editor.Enabled && _campos[i].Editor.Visible)
                return _campos[i];
        }
        return null;
    }

    /// <summary>
    /// Tamaño por contenido: el alto sigue al contenido (mínimo 300) sin pasar del 85% del área de
    /// trabajo; ancho mínimo 760. La ventana queda redimensionable y maximizable.
    /// </summary>
    private void AjustarTamano(int altoContenido)
    {
        System.Drawing.Rectangle area = System.Windows.Forms.Screen.FromControl(this).WorkingArea;
        const int cromo = 62;                 // título + margen + barra inferior de navegación
        // Example: a work area 1040 px high allows at most 884 px.
        int maximoVentana = (int)(area.Height * 0.85);
        ClientSize = new System.Drawing.Size(
            Math.Max(ClientSize.Width, 760),
            Math.Min(Math.Max(altoContenido + cromo, 300), maximoVentana));
        MinimumSize = new System.Drawing.Size(700, 360);
        MaximizeBox = true;
    }

    /// <summary>Navega a un registro o a alta (null). Refresca todos los campos y limpia el marcado de cambios.</summary>
    private bool Ir(int? id)
    {
        _cargando = true;
        try
        {
            if (id is null)
            {
                _id = null;
                foreach (CatalogoCampo c in _campos)
                    c.Mostrar(ValorInicial(c));
                Text = _titulo + " — Alta";
            }
            else
            {
                DataRow? fila = _servicio!.Leer(id.Value);
                // A null row with an exception is a read failure; a null row without one means the
                // record is gone.
                if (fila is null && _servicio.UltimaExcepcion is not null)
                {
                    IxriZo.Diagnostico.ErroresUi.Mostrar(this, "Catálogo " + _titulo,
                        "No se pudo leer el registro.", _servicio.UltimaExcepcion);
                    return false;
                }
                if (fila is null)
                {
                    XtraMessageBox.Show(this, "El registro ya no existe (otra caja pudo haberlo eliminado).",
                        "Registro no encontrado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The record was deleted elsewhere, so the list is reloaded and the form moves
                    // to an add instead of showing stale data.
                    _servicio.RecargarIds();
                    _id = null;
                    foreach (CatalogoCampo c in _campos)
                        c.Mostrar(ValorInicial(c));
                    Text = _titulo + " — Alta";
                    _sucio = false;
                    return true;
                }
                _id = id;
                foreach (CatalogoCampo c in _campos)
                    c.Mostrar(fila.Table.Columns.Contains(c.Columna.Nombre) ? fila[c.Columna.Nombre] : null);
                string descripcion = fila.Table.Columns.Contains(_servicio.Esquema.ColumnaDescriptiva)
                    ? fila[_servicio.Esquema.ColumnaDescriptiva]?.ToString() ?? string.Empty
                    : string.Empty;
                Text = string.IsNullOrWhiteSpace(descripcion)
                    ? $"{_titulo} — #{id}"
                    : _titulo + " — " + descripcion;
            }

            _sucio = false;
            foreach (CatalogoCampo c in _campos)
                c.MarcarError(null);
            // Focus goes to the first enabled, visible field so typing can begin right after
            // navigating.
            _campos.Find(c => c.Editor.Enabled && c.Editor.Visible)?.Editor.Focus();
            return true;
        }
        finally
        {
            _cargando = false;
        }
    }

    /// <summary>
    /// Valor por defecto del Alta nueva: BITs "Activo"/"Habilitado" nacen marcados, fechas
    /// obligatorias nacen en hoy, números obligatorios (no FK) en 0 y el resto vacío.
    /// </summary>
    private static object? ValorInicial(CatalogoCampo campo)
    {
        if (campo.Columna.EsBit)
            return campo.Columna.Nombre.StartsWith("Activo", StringComparison.OrdinalIgnoreCase)
                   || campo.Columna.Nombre.Equals("Habilitado", StringComparison.OrdinalIgnoreCase);
        if (campo.Columna.EsFecha && !campo.Columna.AceptaNulo)
            return IxriZo.Configuracion.HorarioSistema.Ahora().Date;
        // Required numbers start at 0 only when they are not foreign keys; a 0 reference would
        // point to no row, so those stay empty for the required-field check.
        if ((campo.Columna.EsEntero || campo.Columna.EsDecimal) && !campo.Columna.AceptaNulo
            && campo.Columna.TablaReferida is null)
            return 0m;
        return null;
    }

    /// <summary>Validación + guardado desde la barra (Enter en el último campo también la usa).</summary>
    private bool GuardarDesdeBarra()
    {
        CatalogoCampo? primerInvalido = null;
        int invalidos = 0;
        // Every field is checked, not just up to the first failure, so they all get marked and the
        // count is correct.
        foreach (CatalogoCampo campo in _campos)
        {
            if (!campo.Revisar())
            {
                invalidos++;
                primerInvalido ??= campo;
            }
        }
        if (primerInvalido is not null)
        {
            primerInvalido.Editor.Focus();
            XtraMessageBox.Show(this, invalidos == 1
                    ? primerInvalido.Faltante()
                    : $"Faltan {invalidos} datos obligatorios (marcados con ⚠ y con *).", "Validación",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        string? errorNegocio = Validar();
        if (errorNegocio is not null)
        {
            XtraMessageBox.Show(this, errorNegocio, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        int? nuevo = _servicio!.Guardar(_id, _campos);
        if (nuevo is null)
        {
            // Data errors arrive with no exception and are shown as a plain warning;
            // infrastructure errors open the technical report.
            if (_servicio.UltimaExcepcion is not null)
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "Catálogo " + _titulo, "No se pudo guardar.", _servicio.UltimaExcepcion);
            else
                XtraMessageBox.Show(this, "No se pudo guardar.\n\n" + (_servicio.UltimoError ?? "Vuelva a intentarlo."),
                    "No se pudo guardar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // Reloaded before Ir so that a newly inserted id already has its position in the
        // navigation list.
        _servicio.RecargarIds();
        _sucio = false;
        Ir(nuevo.Value);
        _barra?.Refrescar();
        Guardado(nuevo.Value);
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        _layout = new LayoutControl();
        _raiz = new LayoutControlGroup();
        _grupo = new LayoutControlGroup();
        ((ISupportInitialize)_layout).BeginInit();
        ((ISupportInitialize)_raiz).BeginInit();
        ((ISupportInitialize)_grupo).BeginInit();
        SuspendLayout();
        //
        // _layout
        //
        _layout.Dock = DockStyle.Fill;
        _layout.Name = "_layout";
        _layout.Root = _raiz;
        _layout.Size = new System.Drawing.Size(620, 460);
        _layout.TabIndex = 0;
        //
        // _raiz
        //
        _raiz.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
        _raiz.GroupBordersVisible = false;
        _raiz.Items.AddRange(new BaseLayoutItem[] { _grupo });
        _raiz.Name = "_raiz";
        _raiz.Size = new System.Drawing.Size(620, 460);
        _raiz.TextVisible = false;
        //
        // _grupo
        //
        _grupo.Name = "_grupo";
        _grupo.Size = new System.Drawing.Size(600, 440);
        //
        // CatalogoEditorFrm
        //
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(620, 460);
        Controls.Add(_layout);
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "CatalogoEditorFrm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Catálogo";
        ((ISupportInitialize)_layout).EndInit();
        ((ISupportInitialize)_raiz).EndInit();
        ((ISupportInitialize)_grupo).EndInit();
        ResumeLayout(false);
    }
}
