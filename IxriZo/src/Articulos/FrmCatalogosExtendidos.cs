/*
 * Provides the screen to add, edit and delete extended article catalogs, each of which may depend
 * on a parent catalog. On load the form checks three things in order: the schema probe, the
 * configuration switch and a first read. Cargar then reads the catalogs and their value rows in
 * one call, counts values per catalog, rebuilds the grid table and moves the editor to the chosen
 * catalog through IrA. The CatalogoCrudBar mounted in ConfigurarUi calls back into IrA, Vecino,
 * GuardarFicha, PuedeEliminar and Eliminar, and successful saves and deletions end in Releer,
 * which rebuilds the grid, the counts and the snapshot. The flags _moviendoFoco and _cargandoFicha
 * stop the grid-focus and radio handlers from reacting while the code itself is changing those
 * controls.
 */
using System.ComponentModel;
using System.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Core.Articulos;
using IxriZo.Edicion;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Ventas;

namespace IxriZo.Articulos;

/// <summary>
/// Catálogos extendidos de artículos. V741.
///
/// Alta, cambio y baja de cada catálogo, con su dependencia. La barra de navegación
/// no se reconstruye: este formulario le da el id en pantalla, el guardado y el
/// borrado (<see cref="CatalogoCrudBar"/>).
///
/// Los VALORES de cada catálogo se capturan en otra ventana
/// (<see cref="FrmCatalogoExtendidoValores"/>).
/// </summary>
public sealed class FrmCatalogosExtendidos : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Aviso de la franja cuando todavía no hay ningún catálogo. En el sitio al que
    /// apuntan los cambios (el artículo), no en la configuración.
    /// </summary>
    private const string TextoVacio =
        "Todavía no hay catálogos extendidos. Los que dé de alta aquí aparecerán en la " +
        "pestaña “Catálogos extendidos” de la ficha del artículo.";

    /// <summary>
    /// Mensaje cuando la lectura al abrir no pudo consultar la base de datos: NO es
    /// «base vacía».
    /// </summary>
    private const string TextoSinLectura =
        "No se pudieron leer los catálogos extendidos. " +
        "No se pudo consultar la base de datos. Revise la red de la tienda o que el servidor esté encendido, y vuelva a intentarlo.";

    /// <summary>Valor de arranque de <see cref="Cargar"/>: pide ponerse sobre el primer catálogo.</summary>
    private const int PrimeraClaveAlAbrir = -1;

    /// <summary>
    /// Both are assigned in ConfigurarUi, which the constructor calls, so the non-null promise
    /// holds once construction ends.
    /// </summary>
    private CatalogoCrudBar _barra = null!;
    private HuellaPantalla _huella = null!;
    /// <summary>
    /// The grid's current DataTable. It holds only the rows that pass the "Ver inactivos" filter,
    /// and Claves takes the navigation order from it. It stays null until the first successful
    /// read.
    /// </summary>
    private DataTable? _tabla;
    /// <summary>
    /// The full list from the last successful read, inactive catalogs included. It is used for id
    /// lookups, parent names, the descendant exclusion and the next order number, so it can hold
    /// catalogs the grid is not showing.
    /// </summary>
    private IReadOnlyList<CatalogoExt> _catalogos = Array.Empty<CatalogoExt>();
    /// <summary>Cuántos valores tiene cada catálogo: para la tabla, la nota y el candado
    /// de la dependencia.</summary>
    private Dictionary<int, int> _valoresPorCatalogo = new();
    /// <summary>
    /// Catálogo en pantalla; <c>null</c> mientras se da de alta uno nuevo.
    /// </summary>
    private int? _idActual = null;
    /// <summary>
    /// Text handed to the bar through DescripcionGuardado. It is only assigned in GuardarFicha, so
    /// it keeps the wording of the most recent successful save.
    /// </summary>
    private string? _descripcionGuardado = null;
    /// <summary>
    /// Set while the code rebinds the grid or moves its focus. ElegirRenglonDeLaTabla then ignores
    /// the FocusedRowChanged events this raises instead of treating them as the operator's choice.
    /// </summary>
    private bool _moviendoFoco;
    /// <summary>
    /// Set while IrA fills the editors or while Dependencia_CheckedChanged flips the radios, so the
    /// radio handler does not react to its own changes.
    /// </summary>
    private bool _cargandoFicha;

    /// <summary>
    /// La barra de navegación del catálogo.
    /// </summary>
    internal CatalogoCrudBar Barra => _barra;
    /// <summary>
    /// Read-only views of the catalog on screen and of the snapshot comparison, for other code in
    /// the assembly.
    /// </summary>
    internal int? IdEnPantalla => _idActual;
    internal bool HayCambios => _huella.HayCambios();

    /// <summary>
    /// Cómo se muestra la ventana de los valores; por defecto, modal sobre este form.
    /// </summary>
    internal static Func<IWin32Window, FrmCatalogoExtendidoValores, DialogResult> MostrarValores { get; set; }
        = (dueno, ventana) => ventana.ShowDialog(dueno);

    /// <summary>
    /// InitializeComponent must run first, because ConfigurarUi touches the grid, the lookup editor
    /// and the labels it creates.
    /// </summary>
    public FrmCatalogosExtendidos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Previous and next both map to Vecino, with -1 and +1. Total counts only the visible
        // rows. HayCambios uses ?. because _huella is assigned only after Montar returns, so the
        // bar can ask before the snapshot exists and gets false.
        _barra = CatalogoCrudBar.Montar(this, new CatalogoCrudOpciones
        {
            Tabla = "CatalogosExtendidos",
            Navegan = new Control[] { chkVerInactivos },
            IdActual = () => _idActual, Guardar = GuardarFicha, Ir = IrA,
            Anterior = id => Vecino(id, -1), Siguiente = id => Vecino(id, +1),
            Total = () => Claves().Count, Eliminar = Eliminar, PuedeEliminar = PuedeEliminar,
            HayCambios = () => _huella?.HayCambios() ?? false,
            DescripcionGuardado = () => _descripcionGuardado,
        });

        // Changes to the bar's own controls, the grid and the inactive filter are left out of the
        // snapshot, so browsing or filtering never counts as an unsaved edit.
        _huella = new HuellaPantalla(this, c => _barra.Contiene(c) || c == _grid || c == chkVerInactivos);

        // Hands ElegirRenglonDeLaTabla to the helper as the selection callback, in addition to the
        // FocusedRowChanged handler wired in InitializeComponent.
        GridViewHelper.ReforzarSeleccion(_view, ElegirRenglonDeLaTabla);

        // El desplegable del padre busca por clave o descripción.
        DesplegableColumnasBusqueda.Configurar(slueHijoDe.Properties, "Buscar por clave o descripción",
            new DesplegableColumnasBusqueda.Columna("Clave", "Clave", 120),
            new DesplegableColumnasBusqueda.Columna("Descripcion", "Descripción", 260));
        // With Id as the ValueMember, EditValue holds the parent's int id. GuardarFicha relies on
        // this when it checks `is not int` and then casts.
        slueHijoDe.Properties.ValueMember = nameof(CatalogoExt.Id);
        slueHijoDe.Properties.DisplayMember = nameof(CatalogoExt.Descripcion);

        // All three explanatory labels take the muted text colour of the theme.
        lblIntro.Appearance.ForeColor = TemaTouch.TextoTenue;
        lblDependenciaNota.Appearance.ForeColor = TemaTouch.TextoTenue;
        lblNota.Appearance.ForeColor = TemaTouch.TextoTenue;

        // Layout helpers are applied once after the controls exist.
        TablaAcomodo.AjustarRenglonesAlEditor(this);
        UiReflujo.ScrollCuandoNoCabe(this, 120);

        // Foto de lo guardado: los controles ya tienen su valor al mostrarse.
        Shown += (_, _) =>
        {
            // The snapshot is taken at Shown, not in the constructor, because by then Load has
            // filled the editors. The bar is refreshed so its state matches.
            _huella.Tomar();
            _barra.Refrescar();
        };
    }

    /// <summary>
    /// Each gate that fails closes the form with BeginInvoke, so Close runs after this handler
    /// returns and not in the middle of Load. An exception only shows its message, and the form
    /// stays open.
    /// </summary>
    private void FrmCatalogosExtendidos_Load(object sender, EventArgs e)
    {
        try
        {
            // If the probe reports that the tables are missing, nothing is read.
            var sonda = CatalogosExtendidosRepo.SondearEsquema();
            if (!sonda.Disponible)
            {
                // La base se quedó atrás (la app se actualizó y nadie corrió
                // «Verificar/Reparar tablas»): la pantalla reportaría «base vacía» y
                // ofrecería dar de alta catálogos a los que nunca se les podría
                // capturar valores. Se dice QUÉ pasó y se cierra.
                SondaEsquema.Avisar(this, sonda, "FrmCatalogosExtendidos.Esquema",
                    "Esta base todavía no tiene los catálogos extendidos (V741). Se crean en Administración → Verificar/Reparar tablas.",
                    Text, MessageBoxIcon.Information);
                BeginInvoke(new Action(Close));
                return;
            }

            if (!CatalogosExtendidosConfig.Activo)
            {
                // Llegó por otra puerta con los catálogos apagados: no hay nada que
                // capturar sobre ellos. Se avisa y se cierra.
                Avisar("Los catálogos extendidos están apagados en esta caja. Se encienden en " +
                    "Configuración del Sistema → Artículos e inventario → Catálogos, con la " +
                    "casilla «Catálogos extendidos en artículos».", MessageBoxIcon.Information);
                BeginInvoke(new Action(Close));
                return;
            }

            // Passes -1 so the first visible catalog ends up on screen. A false return means the
            // read failed, not that the base is empty.
            if (!Cargar(PrimeraClaveAlAbrir))
            {
                Avisar(TextoSinLectura, MessageBoxIcon.Warning);
                BeginInvoke(new Action(Close));
            }
        }
        catch (Exception ex)
        {
            Avisar("No se pudieron leer los catálogos extendidos: " + ex.Message, MessageBoxIcon.Error);
        }
    }

    /// <summary>Relee los catálogos y deja en pantalla el indicado.</summary>
    internal void Recargar(int? seleccionar) => Releer(seleccionar);

    /// <summary>
    /// Relectura que <b>no miente</b>: si no se pudo consultar, avisa y no hay que
    /// tratarla como «base vacía».
    /// </summary>
    private void Releer(int? seleccionar)
    {
        // On success Cargar has already refreshed everything. On failure the warning adds that the
        // window may be stale, because Cargar returned before touching _catalogos, the grid or the
        // editor.
        if (Cargar(seleccionar)) return;

        Avisar("No se pudieron leer los catálogos extendidos. " +
            "No se pudo consultar la base de datos. Revise la red de la tienda o que el servidor esté encendido, y vuelva a intentarlo. " +
            "Lo que se ve en esta ventana puede no estar al día: ciérrela y vuelva a abrirla.",
            MessageBoxIcon.Warning);
    }

    /// <param name="seleccionar">Qué catálogo deja en pantalla al terminar. <c>-1</c>
    /// (<see cref="PrimeraClaveAlAbrir"/>) le pide ponerse sobre el primero de la lista;
    /// <c>null</c> deja la ficha lista para un catálogo nuevo.</param>
    private bool Cargar(int? seleccionar)
    {
        // The out flag is checked before any field is assigned, so a failed read leaves the
        // previous list, counts and grid exactly as they were.
        var (catalogos, valores) = CatalogosExtendidosRepo.LeerAhora(out bool consultaFallo);
        // Si NO se pudo leer, esto devuelve que no: no es «base vacía».
        if (consultaFallo) return false;
        // Example: value rows with IdCatalogo 3, 3 and 7 give {3: 2, 7: 1}. Catalogs with no rows
        // get no key, and ValoresDe reports 0 for them.
        _catalogos = catalogos;
        // Los valores se cuentan una vez acá y se leen de un diccionario.
        _valoresPorCatalogo = valores.GroupBy(v => v.IdCatalogo)
            .ToDictionary(g => g.Key, g => g.Count());
        // The table is rebuilt before the first key is resolved, so PrimeraClave follows the
        // inactive filter.
        RellenarTabla();

        // Sin catálogos en la base, PrimeraClave da null y el formulario queda limpio
        // para dar de alta uno.
        if (seleccionar == PrimeraClaveAlAbrir)
            seleccionar = PrimeraClave();
        // IrA treats an id that is not in the list the same as null: it shows an empty editor for
        // a new catalog.
        IrA(seleccionar);
        _barra.Refrescar();
        return true;
    }

    /// <summary>
    /// Builds a fresh DataTable on each call from _catalogos and the value counts. The hidden Id
    /// column feeds navigation, and the hidden Activo column feeds row styling.
    /// </summary>
    private void RellenarTabla()
    {
        var t = new DataTable();
        t.Columns.Add("Id", typeof(int));
        t.Columns.Add("Clave", typeof(string));
        t.Columns.Add("Descripcion", typeof(string));
        t.Columns.Add("HijoDe", typeof(string));
        t.Columns.Add("ObligatorioTexto", typeof(string));
        t.Columns.Add("ActivoTexto", typeof(string));
        t.Columns.Add("Valores", typeof(int));
        t.Columns.Add("Activo", typeof(bool));

        // Inactive catalogs are included only while "Ver inactivos" is checked.
        foreach (var c in _catalogos.Where(c => chkVerInactivos.Checked || c.Activo))
        {
            // The parent name is looked up in the full list, so a hidden inactive parent still
            // shows its description. A parent id with no match shows "(ya no existe)", and no
            // parent shows "Es padre".
            string? padre = c.IdPadre is { } idPadre
                ? _catalogos.FirstOrDefault(p => p.Id == idPadre)?.Descripcion ?? "(ya no existe)"
                : "Es padre";

            t.Rows.Add(
                c.Id, c.Clave, c.Descripcion, padre,
                c.Obligatorio ? "Sí" : string.Empty,
                c.Activo ? "Sí" : "No",
                ValoresDe(c.Id),
                c.Activo);
        }

        _tabla = t;
        // Swapping the DataSource moves the focused row. With the flag on, that move is not taken
        // as the operator picking a catalog.
        _moviendoFoco = true;
        try
        {
            _grid.DataSource = t;
            // Todas ocultas y en orden.
            foreach (GridColumn col in _view.Columns) col.VisibleIndex = -1;

            Columna(nameof(CatalogoExt.Clave), "Clave", 0, 130);
            Columna(nameof(CatalogoExt.Descripcion), "Descripción", 1, 230);
            Columna("HijoDe", "Hijo de", 2, 150);
            Columna("ObligatorioTexto", "Obligatorio", 3, 80);
            Columna("ActivoTexto", "Activo", 4, 60);
            Columna("Valores", "Valores", 5, 70);

            // The tooltips are set only when the columns exist in the rebound view.
            if (_view.Columns["HijoDe"] is { } colPadre)
                colPadre.ToolTip = "De qué catálogo depende. «Es padre»: no depende de otro.";
            if (_view.Columns["Valores"] is { } colValores)
                colValores.ToolTip = "Cuántos valores tiene capturados, activos e inactivos.";
        }
        finally { _moviendoFoco = false; }
    }

    /// <summary>
    /// A field with no matching column is skipped silently. MinWidth is min(ancho, 50): 130 gives
    /// 50 and 60 gives 50, so every column set here can shrink to 50.
    /// </summary>
    private void Columna(string campo, string titulo, int orden, int ancho)
    {
        if (_view.Columns[campo] is not { } col) return;
        col.Caption = titulo;
        col.VisibleIndex = orden;
        col.MinWidth = Math.Min(ancho, 50);
        col.Width = ancho;
    }

    /// <summary>
    /// Reads the counts built in Cargar. Any catalog with no value rows counts as 0.
    /// </summary>
    private int ValoresDe(int idCatalogo)
        => _valoresPorCatalogo.TryGetValue(idCatalogo, out var n) ? n : 0;

    /// <summary>
    /// Reads the hidden Activo column, because the visible "Activo" column holds text, not a bool.
    /// </summary>
    private void _view_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        // Los inactivos se leen apagados, como el resto del sistema.
        var valor = _view.GetRowCellValue(e.RowHandle, "Activo");
        if (valor is bool activo && !activo)
            e.Appearance.ForeColor = TemaTouch.TextoTenue;
    }

    private void _view_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
        => ElegirRenglonDeLaTabla();

    /// <summary>El mouse o el teclado eligieron un renglón de la tabla: sus datos a la derecha.</summary>
    private void ElegirRenglonDeLaTabla()
    {
        // Ignores focus moves made by the code and non-data handles (negative), and ignores
        // reselecting the catalog already shown.
        if (_moviendoFoco || _tabla == null) return;
        int handle = _view.FocusedRowHandle;
        if (handle < 0 || _view.GetDataRow(handle) is not { } fila) return;

        var id = Convert.ToInt32(fila["Id"], System.Globalization.CultureInfo.InvariantCulture);
        if (id == _idActual) return;
        // If the bar declines the move, the grid focus is put back on the catalog still in the
        // editor, so the grid and the editor keep showing the same catalog.
        if (!_barra.IrA(id))
            EnfocarRenglon(_idActual);
    }

    /// <summary>
    /// The editor keeps its catalog even when the filter now hides it. In that case EnfocarRenglon
    /// finds no row and clears the selection.
    /// </summary>
    private void chkVerInactivos_CheckedChanged(object sender, EventArgs e)
    {
        RellenarTabla();
        EnfocarRenglon(_idActual);
        _barra.Refrescar();
    }

    /// <summary>Catálogos a la vista: los mismos que la tabla muestra después del filtro.</summary>
    private List<int> Claves()
    {
        var claves = new List<int>();
        if (_tabla == null) return claves;
        foreach (DataRow fila in _tabla.Rows)
            claves.Add(Convert.ToInt32(fila[nameof(CatalogoExt.Id)], System.Globalization.CultureInfo.InvariantCulture));
        return claves;
    }

    private int? PrimeraClave()
    {
        var claves = Claves();
        return claves is { Count: > 0 } ? claves[0] : null;
    }

    /// <summary>
    /// Clave del catálogo anterior (-1) o siguiente (+1); pasado el extremo no hay
    /// nada más allá (<c>null</c>). Con la tabla vacía (o un filtro sin coincidencias):
    /// <c>null</c>. <paramref name="id"/> <c>null</c> (alta de uno nuevo) o fuera de la
    /// tabla da la primera o la última, según la dirección.
    /// </summary>
    private int? Vecino(int? id, int direccion)
    {
        // Example with keys [4, 9, 12]: id 9 with +1 gives 12, id 12 with +1 gives null, and null
        // with -1 gives 12.
        var claves = Claves();
        if (claves.Count == 0) return null;

        int posicion = id is { } actual ? claves.IndexOf(actual) : -1;
        if (posicion < 0) return direccion > 0 ? claves[0] : claves[^1];

        int siguiente = posicion + direccion;
        return siguiente >= 0 && siguiente < claves.Count ? claves[siguiente] : null;
    }

    /// <summary>
    /// Finds the data row holding the id and converts its index to a view handle with GetRowHandle.
    /// int.MinValue stands for "no row": focus is set to it and the selection is cleared.
    /// </summary>
    private void EnfocarRenglon(int? clave)
    {
        if (_tabla == null) return;
        _moviendoFoco = true;
        try
        {
            int handle = int.MinValue;
            if (clave is { } dato)
            {
                for (int i = 0; i < _tabla.Rows.Count; i++)
                {
                    if (Convert.ToInt32(_tabla.Rows[i][nameof(CatalogoExt.Id)], System.Globalization.CultureInfo.InvariantCulture) == dato)
                    {
                        handle = _view.GetRowHandle(i);
                        break;
                    }
                }
            }

            _view.FocusedRowHandle = handle;
            if (handle == int.MinValue) _view.ClearSelection();
        }
        finally { _moviendoFoco = false; }
    }

    // =============================================================================
    // Pasear la ficha
    // =============================================================================

    private void IrA(int? clave)
    {
        // A key not found in the list gives a null catalog, and _idActual becomes null with it.
        var encontrado = clave is { } buscado
            ? _catalogos.FirstOrDefault(c => c.Id == buscado)
            : null;
        _idActual = encontrado?.Id;  // alta de uno nuevo: todavía sin clave.

        // Everything up to the finally runs with _cargandoFicha set, so setting the radios below
        // does not trigger the cross-unchecking logic.
        _cargandoFicha = true;
        try
        {
            // Primero el catálogo (para saber qué opciones ofrece el desplegable)...
            CargarOpcionesDePadre(encontrado);

            txtClave.Text = encontrado?.Clave ?? string.Empty;
            txtDescripcion.Text = encontrado?.Descripcion ?? string.Empty;
            // A catalog counts as a child only when it exists and has an IdPadre.
            bool esHijo = encontrado != null && encontrado.IdPadre != null;
            rdoEsPadre.Checked = !esHijo;
            rdoHijoDe.Checked = esHijo;
            slueHijoDe.EditValue = esHijo ? encontrado!.IdPadre : null;
            chkObligatorio.Checked = encontrado?.Obligatorio ?? false;
            chkActivo.Checked = encontrado?.Activo ?? true;
            // An existing catalog keeps its stored order. A new one gets the suggestion from
            // SiguienteOrden.
            spnOrden.Value = encontrado?.Orden ?? SiguienteOrden();
        }
        finally { _cargandoFicha = false; }

        // These steps run after the flag is cleared. The lock reads rdoHijoDe.Checked as IrA just
        // set it, and the snapshot is taken last so every loaded value counts as clean.
        AplicarCandadoDeDependencia(encontrado);
        lblNota.Text = Nota(encontrado);
        EnfocarRenglon(_idActual);

        // La foto es lo que quedó todo armado: cambiar la vista no es ensuciar.
        _huella.Tomar();

        // For a new catalog, focus goes straight to the key field.
        if (encontrado is null) txtClave.Focus();
    }

    /// <summary>
    /// Catálogos que el desplegable ofrece como padre: ninguno de la propia cadena
    /// (el propio catálogo y todos sus descendientes), para que no se arme un ciclo.
    /// </summary>
    private void CargarOpcionesDePadre(CatalogoExt? c)
    {
        // Rebuilt on each IrA because the allowed parents depend on which catalog is shown. A new
        // catalog (c null) has nothing excluded.
        var t = new DataTable();
        t.Columns.Add("Id", typeof(int));
        t.Columns.Add("Clave", typeof(string));
        t.Columns.Add("Descripcion", typeof(string));
        t.Columns.Add("TextoBuscable", typeof(string));

        // Prohibido elegirse a sí mismo y a toda su cadena hacia abajo.
        var excluidos = new HashSet<int>();
        if (c != null)
        {
            excluidos.Add(c.Id);
            // The ids returned by CatalogosExtendidos.Descendientes for this catalog are excluded,
            // along with the catalog itself.
            foreach (int n in CatalogosExtendidos.Descendientes(c.Id, _catalogos.ToList()))
                excluidos.Add(n);
        }

        foreach (var o in _catalogos)
        {
            if (excluidos.Contains(o.Id)) continue;
            // Un catálogo desactivado no se elige de padre, salvo el que ya lo es.
            if (!o.Activo && o.Id != c?.IdPadre) continue;
            t.Rows.Add(o.Id, o.Clave, o.Descripcion,
                DesplegableColumnasBusqueda.TextoBuscable(o.Clave, o.Descripcion));
        }

        // Each row carries a combined search text built from the key and the description, for the
        // lookup's search box.
        slueHijoDe.Properties.DataSource = t;
    }

    /// <summary>
    /// Si ya tiene valores, la dependencia no se toca: cambiarla dejaría artículos
    /// colgados de un padre que el catálogo ya no usa.
    /// </summary>
    private void AplicarCandadoDeDependencia(CatalogoExt? c)
    {
        // A new catalog is never locked. Example: 1 value gives "1 valor" and 4 give "4 valores",
        // and both disable the radios and the lookup.
        int valores = c is { } existente ? ValoresDe(existente.Id) : 0;
        bool bloqueado = valores > 0;

        rdoEsPadre.Enabled = rdoHijoDe.Enabled = !bloqueado;
        // The lookup is enabled only when the dependency is unlocked and "Hijo de" is selected.
        slueHijoDe.Enabled = !bloqueado && rdoHijoDe.Checked;
        lblDependenciaNota.Text = bloqueado
            ? $"Este catálogo ya tiene {valores} {(valores == 1 ? "valor" : "valores")}: la dependencia no se puede cambiar."
            : "Un catálogo hijo solo ofrece, en la ficha del artículo, los valores del padre elegido.";
    }

    private void Dependencia_CheckedChanged(object sender, EventArgs e)
    {
        // Returns at once while IrA is loading or while this handler is itself changing the
        // radios.
        if (_cargandoFicha) return;

        // Los dos radios son excluyentes: elegir uno desmarca el otro.
        _cargandoFicha = true;
        try
        {
            // The other radio is unchecked explicitly under the flag, so the nested CheckedChanged
            // calls exit early.
            if (sender == rdoEsPadre && rdoEsPadre.Checked) rdoHijoDe.Checked = false;
            else if (sender == rdoHijoDe && rdoHijoDe.Checked) rdoEsPadre.Checked = false;

            // If both radios end up unchecked, "Es padre" is forced on, so the editor always
            // states one dependency.
            if (!rdoEsPadre.Checked && !rdoHijoDe.Checked) rdoEsPadre.Checked = true;
        }
        finally { _cargandoFicha = false; }

        // Tied to rdoHijoDe.Enabled, so a locked dependency keeps the lookup disabled even when
        // "Hijo de" is on.
        slueHijoDe.Enabled = rdoHijoDe.Enabled && rdoHijoDe.Checked;
        // Choosing "Es padre" drops any parent picked earlier.
        if (rdoEsPadre.Checked) slueHijoDe.EditValue = null;
    }

    /// <summary>Siguiente número de orden: diez más que el mayor, con tope de 99999.</summary>
    private decimal SiguienteOrden()
    {
        // Looks at every catalog, inactive ones included. Examples: the highest order 35 gives 45,
        // 99995 gives 99999, and an empty list gives 10.
        int max = _catalogos.Count > 0 ? _catalogos.Max(c => c.Orden) : 0;
        return Math.Min(99999, max + 10);
    }

    private string? Nota(CatalogoExt? c)
    {
        // The empty-base text appears only when the last read returned no catalogs at all, not
        // when the filter hides every one.
        if (_catalogos.Count == 0) return TextoVacio;
        if (c == null) return "Catálogo nuevo: se le da su clave y su descripción, y se dice si depende de otro. Sus valores se capturan después de guardarlo.";

        int valores = ValoresDe(c.Id);
        return "La descripción es lo que se lee en la ficha del artículo, en la lista y en los reportes; cambiarla no mueve lo ya capturado. " +
            (valores == 0 ? "Todavía no tiene valores." :
             valores == 1 ? "Tiene 1 valor." :
             $"Tiene {valores} valores.");
    }

    // =============================================================================
    // Guardar · eliminar
    // =============================================================================

    private bool GuardarFicha()
    {
        // Un hijo sin padre elegido no se guarda: se dice qué falta.
        if (rdoHijoDe.Checked && slueHijoDe.EditValue is not int)
        {
            // A non-int EditValue means no parent is picked, so nothing is sent to the repository.
            Avisar("Elija de qué catálogo es hijo, o marque «Es padre» si no depende de otro.", MessageBoxIcon.Warning);
            slueHijoDe.Focus();
            return false;
        }

        // Junto con lo capturado se manda el registro vigente que el operador está viendo.
        int actual = _idActual ?? 0;   // 0 = registro nuevo.

        // The cast of EditValue is safe here because the check above returned whenever "Hijo de"
        // was on without an int. Orden is truncated from the spin editor's decimal.
        var c = new CatalogoExt(
            Id: actual,
            Clave: txtClave.Text,
            Descripcion: txtDescripcion.Text,
            IdPadre: rdoHijoDe.Checked ? (int)slueHijoDe.EditValue : null,
            Obligatorio: chkObligatorio.Checked,
            Orden: (int)spnOrden.Value,
            Activo: chkActivo.Checked);

        // The version of this catalog from the last read, or null for a new one, passed to the
        // repository together with the edited values.
        var vigente = _idActual is { } idActual
            ? _catalogos.FirstOrDefault(x => x.Id == idActual)
            : null;
        int id = CatalogosExtendidosRepo.GuardarCatalogo(
            c, out string mensaje, vigente);

        // The reread keeps the same id, so if it succeeds IrA overwrites the editors with what the
        // base now holds.
        if (id == -1)
        {
            // No se pudo leer el registro vigente: se dice y se relee.
            Avisar(mensaje, MessageBoxIcon.Warning);
            Releer(_idActual);
            return false;
        }

        // Any other non-positive id is a rejected save: the message is shown and the edits stay in
        // place for correction.
        if (id <= 0)
        {
            Avisar(mensaje, MessageBoxIcon.Warning);
            txtClave.Focus();
            return false;
        }

        // Built from the normalized key and the trimmed description, and read by the bar after the
        // save.
        _descripcionGuardado = $"Catálogo guardado: {CatalogosExtendidos.NormalizarClave(c.Clave)} · {c.Descripcion.Trim()}.";

        // Rereads and shows the returned id, which for a new catalog is its newly assigned key.
        Releer(id);
        return true;
    }

    private bool PuedeEliminar()
    {
        // A true return lets the bar go on to delete. Every refusal, failure or declined question
        // returns false.
        if (_idActual is not { } id
            || _catalogos.FirstOrDefault(x => x.Id == id) is not { } c)   // registro nuevo sin guardar
        {
            return false;
        }

        // Si la cuenta NO se pudo hacer, no se borra: «0 artículos» sería la respuesta
        // equivocada.
        Cursor anterior = Cursor.Current;
        // The wait cursor is restored in finally even if the count throws.
        Cursor.Current = Cursors.WaitCursor;
        int usados;
        try { usados = CatalogosExtendidosRepo.ArticulosQueUsanCatalogo(id); }
        finally { Cursor.Current = anterior; }
        // int.MaxValue from the count is treated as "could not query", so deletion never goes
        // ahead on a count that was not made.
        if (usados == int.MaxValue)
        {
            Avisar("No se pudo comprobar si el catálogo está en uso. " +
                   "No se pudo consultar la base de datos. Revise la red de la tienda o que el servidor esté encendido, y vuelva a intentarlo.",
                MessageBoxIcon.Warning);
            return false;
        }

        // The deletion rule gets the catalog, the full list and the usage count, and supplies both
        // the verdict and the reason.
        var borrado = CatalogosExtendidos.RevisarBorradoCatalogo(c, _catalogos.ToList(), usados);
        if (borrado.Valido)
        {
            // Sin valores se borra sin preguntar; con ellos, el operador confirma.
            int valores = CatalogosExtendidosRepo.ValoresCapturados(id);
            // The same int.MaxValue convention applies to the value count.
            if (valores == int.MaxValue)
            {
                Avisar("No se pudo comprobar cuántos valores tiene el catálogo. " +
                       "No se pudo consultar la base de datos. Revise la red de la tienda o que el servidor esté encendido, y vuelva a intentarlo.",
                    MessageBoxIcon.Warning);
                return false;
            }
            // With no values the deletion goes ahead without asking.
            if (valores == 0)
                return true;

            string texto = valores == 1 ? "1 valor capturado" : $"{valores} valores capturados";
            // Only a Yes answer lets the deletion, with its values, go ahead.
            return CatalogoCrudBar.Preguntar(this,
                $"«{c.Descripcion}» tiene {texto}. Al eliminar el catálogo se borran también, " +
                $"y no se pueden recuperar.{Environment.NewLine}{Environment.NewLine}" +
                "¿Eliminar el catálogo con sus valores?",
                "Eliminar catálogo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
                == DialogResult.Yes;
        }

        // No se puede borrar: si está en uso y se puede desactivar, se ofrece
        // desactivarlo; si no, se dice por qué.
        bool desactivable = usados > 0 && c.Activo
            && CatalogosExtendidos.RevisarDesactivarCatalogo(c, _catalogos.ToList()).Valido;
        // Deactivation is offered only when the catalog is in use, still active, and allowed by
        // RevisarDesactivarCatalogo. A catalog that is in use but already inactive gets an extra
        // sentence saying so.
        if (!desactivable)
        {
            string aviso = !c.Activo && usados > 0
                ? " Ya está desactivado: no se ofrece en la ficha del artículo."
                : string.Empty;
            Avisar(borrado.Motivo + aviso, MessageBoxIcon.Warning);
            return false;
        }

        if (CatalogoCrudBar.Preguntar(this, borrado.Motivo + Environment.NewLine + Environment.NewLine + "¿Desactivarlo ahora?",
                "No se puede eliminar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            // Deactivates by saving a copy with Activo false and passing the original as the
            // current version. The list is reread whatever the result, and false is still returned
            // so the bar does not delete.
            if (CatalogosExtendidosRepo.GuardarCatalogo(c with { Activo = false }, out string mensaje, c) <= 0)
                Avisar(mensaje, MessageBoxIcon.Warning);
            Releer(id);
        }
        return false;
    }

    private bool Eliminar(int id)
    {
        // An id of zero or below is a record that was never saved, and is not deleted.
        if (id <= 0) return false;

        // Al borrar el vigente, se enseña el que lo seguía (o el anterior si estaba al final).
        int? otro = Vecino(id, +1) ?? Vecino(id, -1);

        // If deletion fails, the same id is reread so the screen shows what is still stored.
        if (!CatalogosExtendidosRepo.BorrarCatalogo(id, out string mensaje))
        {
            Avisar(mensaje, MessageBoxIcon.Warning);
            Releer(id);
            return false;
        }

        Releer(otro);
        return true;
    }

    // =============================================================================
    // Los valores del catálogo
    // =============================================================================

    private void btnValores_Click(object sender, EventArgs e)
    {
        // The values window needs a saved id, so a new catalog is refused.
        if (_idActual is not { } idCatalogo)
        {
            Avisar("Guarde el catálogo antes de capturar sus valores.", MessageBoxIcon.Information);
            return;
        }

        // Si hay cambios sin guardar, se ofrece guardarlos antes.
        if (_huella.HayCambios())
        {
            // Yes saves first, No reverts the editor, and Cancel does nothing.
            var r = CatalogoCrudBar.Preguntar(this,
                "Hay cambios sin guardar en este catálogo. ¿Guardarlos antes de capturar sus valores?",
                "Cambios sin guardar", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return;
            if (r == DialogResult.Yes)
            {
                // After a successful save, Releer has already set _idActual to the saved id, which
                // is the id used from here on.
                if (!GuardarFicha() || _idActual is not { } guardado) return;
                idCatalogo = guardado;
            }
            else
            {
                // No → lo descartado se devuelve a su valor y los valores se capturan
                // sobre el guardado, no sobre lo editado a medias.
                IrA(idCatalogo);
            }
        }

        // The using block disposes the window once the display call returns.
        using (var ventana = new FrmCatalogoExtendidoValores())
        {
            ventana.Preparar(idCatalogo, null, false);
            // The display goes through the replaceable MostrarValores delegate, which by default
            // shows the window modally.
            MostrarValores(this, ventana);
        }
        // Rereads afterwards so value counts, the dependency lock and the note reflect what was
        // captured.
        Releer(idCatalogo);
    }

    // =============================================================================
    // Mensajes — pasan por CatalogoCrudBar
    // =============================================================================

    private void Avisar(string texto, MessageBoxIcon icono)
        => CatalogoCrudBar.Preguntar(this, texto, Text, MessageBoxButtons.OK, icono);

    // =============================================================================
    // Diseño
    // =============================================================================

    private IContainer? components = null;
    private LabelControl lblIntro;
    private GridControl _grid;
    private GridView _view;
    private CheckEdit chkVerInactivos;
    private TableLayoutPanel tblCaptura;
    private LabelControl lblClave;
    private TextEdit txtClave;
    private LabelControl lblDescripcion;
    private TextEdit txtDescripcion;
    private LabelControl lblDependencia;
    private FlowLayoutPanel flpDependencia;
    /// <summary>
    /// Both dependency options are CheckEdit controls drawn as radios that share RadioGroupIndex 1,
    /// and Dependencia_CheckedChanged also keeps them exclusive.
    /// </summary>
    private CheckEdit rdoEsPadre;
    private CheckEdit rdoHijoDe;
    private SearchLookUpEdit slueHijoDe;
    private GridView slueHijoDeVista;
    private LabelControl lblDependenciaNota;
    private LabelControl lblOpciones;
    private FlowLayoutPanel flpOpciones;
    private CheckEdit chkObligatorio;
    private CheckEdit chkActivo;
    private LabelControl lblOrden;
    private SpinEdit spnOrden;
    private SimpleButton btnValores;
    private LabelControl lblNota;

    /// <summary>
    /// Disposes the designer container when there is one, then lets the base form dispose its
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer settings that the code depends on include: key upper-cased with a maximum of 20
    /// characters, description with a maximum of 60, order limited to 0 to 99999 (the same cap as
    /// SiguienteOrden), "Es padre" and "Activo" checked by default, and the parent lookup starting
    /// disabled. The Fill grid is added first, so the docked intro, checkbox and capture table take
    /// their edges before it.
    /// </summary>
    private void InitializeComponent()
    {
        lblIntro = new LabelControl();
        _grid = new GridControl();
        _view = new GridView();
        chkVerInactivos = new CheckEdit();
        tblCaptura = new TableLayoutPanel();
        lblClave = new LabelControl();
        txtClave = new TextEdit();
        lblDescripcion = new LabelControl();
        txtDescripcion = new TextEdit();
        lblDependencia = new LabelControl();
        flpDependencia = new FlowLayoutPanel();
        rdoEsPadre = new CheckEdit();
        rdoHijoDe = new CheckEdit();
        slueHijoDe = new SearchLookUpEdit();
        slueHijoDeVista = new GridView();
        lblDependenciaNota = new LabelControl();
        lblOpciones = new LabelControl();
        flpOpciones = new FlowLayoutPanel();
        chkObligatorio = new CheckEdit();
        chkActivo = new CheckEdit();
        lblOrden = new LabelControl();
        spnOrden = new SpinEdit();
        btnValores = new SimpleButton();
        lblNota = new LabelControl();
        ((ISupportInitialize)_grid).BeginInit();
        ((ISupportInitialize)_view).BeginInit();
        ((ISupportInitialize)chkVerInactivos.Properties).BeginInit();
        tblCaptura.SuspendLayout();
        ((ISupportInitialize)txtClave.Properties).BeginInit();
        ((ISupportInitialize)txtDescripcion.Properties).BeginInit();
        flpDependencia.SuspendLayout();
        ((ISupportInitialize)rdoEsPadre.Properties).BeginInit();
        ((ISupportInitialize)rdoHijoDe.Properties).BeginInit();
        ((ISupportInitialize)slueHijoDe.Properties).BeginInit();
        ((ISupportInitialize)slueHijoDeVista).BeginInit();
        flpOpciones.SuspendLayout();
        ((ISupportInitialize)chkObligatorio.Properties).BeginInit();
        ((ISupportInitialize)chkActivo.Properties).BeginInit();
        ((ISupportInitialize)spnOrden.Properties).BeginInit();
        SuspendLayout();

        // lblIntro
        lblIntro.Appearance.Options.UseTextOptions = true;
        lblIntro.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblIntro.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblIntro.Dock = DockStyle.Top;
        lblIntro.Location = new Point(16, 16);
        lblIntro.Name = "lblIntro";
        lblIntro.Padding = new Padding(0, 0, 0, 8);
        lblIntro.Size = new Size(728, 34);
        lblIntro.TabIndex = 0;
        lblIntro.Text = "Clasificaciones propias del negocio para sus artículos: marca, modelo, línea o las que se definan. Cada catálogo tiene sus valores, y un catálogo puede depender de otro.";

        // _grid
        _grid.Dock = DockStyle.Fill;
        _grid.Location = new Point(16, 50);
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.Size = new Size(728, 220);
        _grid.TabIndex = 1;
        _grid.ViewCollection.AddRange(new BaseView[] { _view });

        // _view
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = false;
        _view.OptionsView.ShowGroupPanel = false;
        _view.OptionsView.ShowIndicator = false;
        _view.FocusedRowChanged += _view_FocusedRowChanged;
        _view.RowCellStyle += _view_RowCellStyle;

        // chkVerInactivos
        chkVerInactivos.Dock = DockStyle.Bottom;
        chkVerInactivos.Location = new Point(16, 270);
        chkVerInactivos.Name = "chkVerInactivos";
        chkVerInactivos.Properties.Caption = "Ver inactivos";
        chkVerInactivos.Size = new Size(728, 26);
        chkVerInactivos.TabIndex = 2;
        chkVerInactivos.CheckedChanged += chkVerInactivos_CheckedChanged;

        // tblCaptura
        tblCaptura.AutoSize = true;
        tblCaptura.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tblCaptura.ColumnCount = 2;
        tblCaptura.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tblCaptura.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tblCaptura.Controls.Add(lblClave, 0, 0);
        tblCaptura.Controls.Add(txtClave, 1, 0);
        tblCaptura.Controls.Add(lblDescripcion, 0, 1);
        tblCaptura.Controls.Add(txtDescripcion, 1, 1);
        tblCaptura.Controls.Add(lblDependencia, 0, 2);
        tblCaptura.Controls.Add(flpDependencia, 1, 2);
        tblCaptura.Controls.Add(lblDependenciaNota, 1, 3);
        tblCaptura.Controls.Add(lblOpciones, 0, 4);
        tblCaptura.Controls.Add(flpOpciones, 1, 4);
        tblCaptura.Controls.Add(btnValores, 1, 5);
        tblCaptura.Controls.Add(lblNota, 1, 6);
        tblCaptura.Dock = DockStyle.Bottom;
        tblCaptura.Location = new Point(16, 296);
        tblCaptura.Name = "tblCaptura";
        tblCaptura.Padding = new Padding(0, 8, 0, 0);
        tblCaptura.RowCount = 7;
        tblCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tblCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tblCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tblCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tblCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tblCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tblCaptura.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tblCaptura.Size = new Size(728, 252);
        tblCaptura.TabIndex = 3;

        // lblClave
        lblClave.Anchor = AnchorStyles.Left;
        lblClave.Location = new Point(0, 16);
        lblClave.Margin = new Padding(0, 4, 16, 4);
        lblClave.Name = "lblClave";
        lblClave.Size = new Size(31, 13);
        lblClave.TabIndex = 0;
        lblClave.Text = "Clave:";

        // txtClave
        txtClave.Anchor = AnchorStyles.Left;
        txtClave.Location = new Point(84, 12);
        txtClave.Margin = new Padding(0, 4, 0, 4);
        txtClave.Name = "txtClave";
        txtClave.Properties.CharacterCasing = CharacterCasing.Upper;
        txtClave.Properties.MaxLength = 20;
        txtClave.Size = new Size(200, 20);
        txtClave.TabIndex = 1;

        // lblDescripcion
        lblDescripcion.Anchor = AnchorStyles.Left;
        lblDescripcion.Location = new Point(0, 44);
        lblDescripcion.Margin = new Padding(0, 4, 16, 4);
        lblDescripcion.Name = "lblDescripcion";
        lblDescripcion.Size = new Size(58, 13);
        lblDescripcion.TabIndex = 2;
        lblDescripcion.Text = "Descripción:";

        // txtDescripcion
        txtDescripcion.Dock = DockStyle.Fill;
        txtDescripcion.Location = new Point(84, 40);
        txtDescripcion.Margin = new Padding(0, 4, 0, 4);
        txtDescripcion.Name = "txtDescripcion";
        txtDescripcion.Properties.MaxLength = 60;
        txtDescripcion.Size = new Size(644, 20);
        txtDescripcion.TabIndex = 3;

        // lblDependencia
        lblDependencia.Anchor = AnchorStyles.Left;
        lblDependencia.Location = new Point(0, 75);
        lblDependencia.Margin = new Padding(0, 4, 16, 4);
        lblDependencia.Name = "lblDependencia";
        lblDependencia.Size = new Size(68, 13);
        lblDependencia.TabIndex = 4;
        lblDependencia.Text = "Dependencia:";

        // flpDependencia
        flpDependencia.AutoSize = true;
        flpDependencia.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpDependencia.Controls.Add(rdoEsPadre);
        flpDependencia.Controls.Add(rdoHijoDe);
        flpDependencia.Controls.Add(slueHijoDe);
        flpDependencia.Dock = DockStyle.Fill;
        flpDependencia.Location = new Point(84, 64);
        flpDependencia.Margin = new Padding(0);
        flpDependencia.Name = "flpDependencia";
        flpDependencia.Size = new Size(644, 30);
        flpDependencia.TabIndex = 5;

        // rdoEsPadre
        rdoEsPadre.EditValue = true;
        rdoEsPadre.Anchor = AnchorStyles.Left;
        rdoEsPadre.Location = new Point(0, 4);
        rdoEsPadre.Margin = new Padding(0, 4, 16, 4);
        rdoEsPadre.Name = "rdoEsPadre";
        rdoEsPadre.Properties.Caption = "Es padre";
        rdoEsPadre.Properties.CheckBoxOptions.Style = CheckBoxStyle.Radio;
        rdoEsPadre.Properties.RadioGroupIndex = 1;
        rdoEsPadre.Size = new Size(84, 22);
        rdoEsPadre.TabIndex = 0;
        rdoEsPadre.CheckedChanged += Dependencia_CheckedChanged;

        // rdoHijoDe
        rdoHijoDe.Anchor = AnchorStyles.Left;
        rdoHijoDe.Location = new Point(100, 4);
        rdoHijoDe.Margin = new Padding(0, 4, 8, 4);
        rdoHijoDe.Name = "rdoHijoDe";
        rdoHijoDe.Properties.Caption = "Hijo de:";
        rdoHijoDe.Properties.CheckBoxOptions.Style = CheckBoxStyle.Radio;
        rdoHijoDe.Properties.RadioGroupIndex = 1;
        rdoHijoDe.Size = new Size(76, 22);
        rdoHijoDe.TabIndex = 1;
        rdoHijoDe.TabStop = false;
        rdoHijoDe.CheckedChanged += Dependencia_CheckedChanged;

        // slueHijoDe
        slueHijoDe.Anchor = AnchorStyles.Left;
        slueHijoDe.Enabled = false;
        slueHijoDe.Location = new Point(184, 4);
        slueHijoDe.Margin = new Padding(0, 4, 0, 4);
        slueHijoDe.Name = "slueHijoDe";
        slueHijoDe.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        slueHijoDe.Properties.NullText = "";
        slueHijoDe.Properties.PopupView = slueHijoDeVista;
        slueHijoDe.Size = new Size(320, 20);
        slueHijoDe.TabIndex = 2;

        // slueHijoDeVista
        slueHijoDeVista.FocusRectStyle = DrawFocusRectStyle.RowFocus;
        slueHijoDeVista.Name = "slueHijoDeVista";
        slueHijoDeVista.OptionsSelection.EnableAppearanceFocusedCell = false;
        slueHijoDeVista.OptionsView.ShowGroupPanel = false;

        // lblDependenciaNota
        lblDependenciaNota.Appearance.Options.UseTextOptions = true;
        lblDependenciaNota.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblDependenciaNota.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblDependenciaNota.Dock = DockStyle.Fill;
        lblDependenciaNota.Location = new Point(84, 94);
        lblDependenciaNota.Margin = new Padding(0, 0, 0, 8);
        lblDependenciaNota.Name = "lblDependenciaNota";
        lblDependenciaNota.Size = new Size(644, 13);
        lblDependenciaNota.TabIndex = 6;

        // lblOpciones
        lblOpciones.Anchor = AnchorStyles.Left;
        lblOpciones.Location = new Point(0, 126);
        lblOpciones.Margin = new Padding(0, 4, 16, 4);
        lblOpciones.Name = "lblOpciones";
        lblOpciones.Size = new Size(48, 13);
        lblOpciones.TabIndex = 7;
        lblOpciones.Text = "Opciones:";

        // flpOpciones
        flpOpciones.AutoSize = true;
        flpOpciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpOpciones.Controls.Add(chkObligatorio);
        flpOpciones.Controls.Add(chkActivo);
        flpOpciones.Controls.Add(lblOrden);
        flpOpciones.Controls.Add(spnOrden);
        flpOpciones.Dock = DockStyle.Fill;
        flpOpciones.Location = new Point(84, 115);
        flpOpciones.Margin = new Padding(0);
        flpOpciones.Name = "flpOpciones";
        flpOpciones.Size = new Size(644, 30);
        flpOpciones.TabIndex = 8;

        // chkObligatorio
        chkObligatorio.Anchor = AnchorStyles.Left;
        chkObligatorio.Location = new Point(0, 4);
        chkObligatorio.Margin = new Padding(0, 4, 16, 4);
        chkObligatorio.Name = "chkObligatorio";
        chkObligatorio.Properties.Caption = "Obligatorio en el artículo";
        chkObligatorio.Size = new Size(172, 22);
        chkObligatorio.TabIndex = 0;

        // chkActivo
        chkActivo.EditValue = true;
        chkActivo.Anchor = AnchorStyles.Left;
        chkActivo.Location = new Point(188, 4);
        chkActivo.Margin = new Padding(0, 4, 24, 4);
        chkActivo.Name = "chkActivo";
        chkActivo.Properties.Caption = "Activo";
        chkActivo.Size = new Size(70, 22);
        chkActivo.TabIndex = 1;

        // lblOrden
        lblOrden.Anchor = AnchorStyles.Left;
        lblOrden.Location = new Point(282, 8);
        lblOrden.Margin = new Padding(0, 4, 8, 4);
        lblOrden.Name = "lblOrden";
        lblOrden.Size = new Size(32, 13);
        lblOrden.TabIndex = 2;
        lblOrden.Text = "Orden:";

        // spnOrden
        spnOrden.EditValue = 0m;
        spnOrden.Anchor = AnchorStyles.Left;
        spnOrden.Location = new Point(322, 4);
        spnOrden.Margin = new Padding(0, 4, 0, 4);
        spnOrden.Name = "spnOrden";
        spnOrden.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        spnOrden.Properties.IsFloatValue = false;
        spnOrden.Properties.MaxValue = 99999m;
        spnOrden.Properties.MinValue = 0m;
        spnOrden.Size = new Size(88, 20);
        spnOrden.TabIndex = 3;

        // btnValores
        btnValores.Anchor = AnchorStyles.Left;
        btnValores.AutoSize = true;
        btnValores.Location = new Point(84, 153);
        btnValores.Margin = new Padding(0, 8, 0, 8);
        btnValores.Name = "btnValores";
        btnValores.Padding = new Padding(8, 2, 8, 2);
        btnValores.Size = new Size(180, 28);
        btnValores.TabIndex = 9;
        btnValores.Text = "Valores de este catálogo…";
        btnValores.Click += btnValores_Click;

        // lblNota
        lblNota.Appearance.Options.UseTextOptions = true;
        lblNota.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblNota.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblNota.Dock = DockStyle.Fill;
        lblNota.Location = new Point(84, 189);
        lblNota.Margin = new Padding(0, 0, 0, 8);
        lblNota.Name = "lblNota";
        lblNota.Size = new Size(644, 13);
        lblNota.TabIndex = 10;

        // FrmCatalogosExtendidos
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(760, 620);
        Controls.Add(_grid);
        Controls.Add(chkVerInactivos);
        Controls.Add(tblCaptura);
        Controls.Add(lblIntro);
        MinimumSize = new Size(560, 440);
        Name = "FrmCatalogosExtendidos";
        Padding = new Padding(16);
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Catálogos extendidos";
        Load += FrmCatalogosExtendidos_Load;

        ((ISupportInitialize)_grid).EndInit();
        ((ISupportInitialize)_view).EndInit();
        ((ISupportInitialize)chkVerInactivos.Properties).EndInit();
        tblCaptura.ResumeLayout(false);
        tblCaptura.PerformLayout();
        ((ISupportInitialize)txtClave.Properties).EndInit();
        ((ISupportInitialize)txtDescripcion.Properties).EndInit();
        flpDependencia.ResumeLayout(false);
        ((ISupportInitialize)rdoEsPadre.Properties).EndInit();
        ((ISupportInitialize)rdoHijoDe.Properties).EndInit();
        ((ISupportInitialize)slueHijoDe.Properties).EndInit();
        ((ISupportInitialize)slueHijoDeVista).EndInit();
        flpOpciones.ResumeLayout(false);
        flpOpciones.PerformLayout();
        ((ISupportInitialize)chkObligatorio.Properties).EndInit();
        ((ISupportInitialize)chkActivo.Properties).EndInit();
        ((ISupportInitialize)spnOrden.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
