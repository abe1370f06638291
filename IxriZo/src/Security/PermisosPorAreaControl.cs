using System.ComponentModel;
using System.Data;
using IxriZo.Core.Security;
using IxriZo.Helpers;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using static IxriZo.Core.Security.PermisosPorArea;

namespace IxriZo.Security;

/// <summary>Árbol de permisos agrupado por <c>AREA|SUBAREA</c>, común a la
/// matriz de puestos y a la ventana de un usuario concreto. El control solo
/// pinta y recoge lo que el usuario marca; la regla de grupo, la relación con
/// el puesto y la acción por área están en <see cref="IxriZo.Core.Security.PermisosPorArea"/>.
/// El control depende de <c>IxriZo.Core</c> y no de la sesión ni de
/// <c>SecurityService</c>: no guarda nada por sí mismo.</summary>
/// <remarks>Todo lo relevante es público y no usa <c>ParentForm</c>, así que puede
/// alojarse en cualquier contenedor. Hereda de
/// <see cref="DevExpress.XtraEditors.XtraUserControl"/> —no de <c>UserControl</c>
/// de Windows Forms— para que su borde, padding y colores sigan al tema.</remarks>
public partial class PermisosPorAreaControl : DevExpress.XtraEditors.XtraUserControl
{
    // Estado en modo puesto (la matriz de permisos).
    private IReadOnlyList<Funcion> _funciones = Array.Empty<Funcion>();
    private IReadOnlyList<Funcion> _enModulo = Array.Empty<Funcion>(); // se busca dentro de él
    private Dictionary<string, Funcion> _porClave = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<int, Nodo> _nodos = new();
    private HashSet<string> _presentadas = new(StringComparer.OrdinalIgnoreCase); // lo que el control muestra
    private HashSet<string> _alCargar = new(StringComparer.OrdinalIgnoreCase);    // snapshot
    private HashSet<string> _concedidas = new(StringComparer.OrdinalIgnoreCase);  // selección actual
    private bool _soloLectura;
    private bool _aplicando;

    // Estado en modo usuario.
    private Dictionary<string, FuncionUsuario> _usuario = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, EstadoUsuario> _elegidos = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _efectivas = new(StringComparer.OrdinalIgnoreCase);
    private bool _modoUsuario;
    private bool _modoAplicado;

    /// <summary>Pregunta por un módulo <b>real</b>: <c>true</c> encendido, <c>false</c>
    /// apagado, <c>null</c> si el control no lo sabe. Se pregunta en cada repintado,
    /// una sola vez por módulo.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string, bool?> ModuloHabilitado { get; set; } = _ => null;

    public PermisosPorAreaControl()
    {
        InitializeComponent();
    }

    /// <remarks>Al crearse el handle se vuelven a aplicar los estados del árbol.</remarks>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Before any load there are no nodes, and _nodos would not match the tree.
        if (_funciones.Count == 0)
            return; // aún sin contenido: el dibujado se fija al cargarlo

        // States are reapplied with _aplicando set, so the checks this sets do not look like user
        // clicks.
        _aplicando = true;
        try { AplicarEstados(); }
        finally { _aplicando = false; }
    }

    /// <summary>Carga la matriz de un puesto. No comprueba nada: el llamador ya
    /// ha confirmado que puede gestionar ese puesto y le pasa las concedidas.</summary>
    public void Cargar(
        IReadOnlyList<Funcion> funciones,
        IEnumerable<string> concedidas,
        bool soloLectura,
        string? leyenda)
    {
        _modoUsuario = false;
        // Loading a role discards any per-user state from an earlier user load.
        _usuario = new Dictionary<string, FuncionUsuario>(StringComparer.OrdinalIgnoreCase);
        _elegidos = new Dictionary<string, EstadoUsuario>(StringComparer.OrdinalIgnoreCase);
        _efectivas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        _funciones = funciones;
        // Functions are keyed case-insensitively. When two share a key differing only in case, the
        // first in the list wins and the rest are never shown.
        _porClave = funciones.GroupBy(f => f.Clave, StringComparer.OrdinalIgnoreCase)
                              .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        _presentadas = new HashSet<string>(_porClave.Keys, StringComparer.OrdinalIgnoreCase);
        // Granted keys the control does not present are dropped from the snapshot. Plan then never
        // proposes revoking something the user could not see.
        _alCargar = new HashSet<string>(concedidas.Where(_presentadas.Contains), StringComparer.OrdinalIgnoreCase);
        _concedidas = new HashSet<string>(_alCargar, StringComparer.OrdinalIgnoreCase);
        _soloLectura = soloLectura;

        lblLeyenda.Text = leyenda ?? string.Empty;
        lblLeyenda.Visible = !string.IsNullOrWhiteSpace(leyenda);

        AplicarModo();
        Repintar();
    }

    /// <summary>Carga la ventana de un usuario: cada función trae lo que su puesto
    /// ya decide y el permiso de uso que tiene por sí mismo.</summary>
    public void CargarUsuario(
        IReadOnlyList<Funcion> funciones,
        IReadOnlySet<string> porPuesto,
        IReadOnlyDictionary<string, bool> explicitos,
        bool soloLectura,
        string? leyenda)
    {
        _modoUsuario = true;
        // The role sets are emptied in user mode, so Plan() reports nothing there.
        _alCargar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _concedidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        _funciones = funciones;
        _porClave = funciones.GroupBy(f => f.Clave, StringComparer.OrdinalIgnoreCase)
                              .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        _presentadas = new HashSet<string>(_porClave.Keys, StringComparer.OrdinalIgnoreCase);

        // Copied with a case-insensitive comparer, because the set passed in may compare keys
        // differently.
        var puesto = new HashSet<string>(porPuesto, StringComparer.OrdinalIgnoreCase);
        // Explicit entries are copied into a case-insensitive map. If the source holds keys that
        // differ only in case, the last one read wins.
        var lista = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var par in explicitos)
            lista[par.Key] = par.Value;

        _usuario = new Dictionary<string, FuncionUsuario>(StringComparer.OrdinalIgnoreCase);
        _elegidos = new Dictionary<string, EstadoUsuario>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in _porClave.Values)
        {
            // A function with no explicit entry starts as null, meaning it follows the role.
            bool? inicial = lista.TryGetValue(f.Clave, out var v) ? v : null;
            _usuario[f.Clave] = new FuncionUsuario(f.Clave, puesto.Contains(f.Clave), inicial);
            _elegidos[f.Clave] = IxriZo.Core.Security.PermisosPorArea.EstadoInicial(inicial);
        }

        // Needs _elegidos and _usuario fully built first. It reads _elegidos for every key in
        // _usuario.
        RecalcularEfectivas();
        _soloLectura = soloLectura;

        lblLeyenda.Text = leyenda ?? string.Empty;
        lblLeyenda.Visible = !string.IsNullOrWhiteSpace(leyenda);

        AplicarModo();
        Repintar();
    }

    /// <summary>Lo que el usuario ha marcado, contra lo que se le cargó. Una clave
    /// que el control no mostró no cuenta.</summary>
    public IxriZo.Core.Security.PermisosPorArea.Plan Plan() =>
        IxriZo.Core.Security.PermisosPorArea.PlanPuesto(_alCargar, _concedidas, _presentadas);

    /// <summary>El plan del modo usuario.</summary>
    public IxriZo.Core.Security.PermisosPorArea.PlanUsuario PlanUsuario() =>
        IxriZo.Core.Security.PermisosPorArea.PlanUsuarioDe(
            _usuario.Values, _elegidos, _presentadas);

    /// <summary>Hay cambios sin guardar.</summary>
    public bool HayCambios => !_soloLectura && (_modoUsuario ? !PlanUsuario().Vacio : !Plan().Vacio);

    /// <summary>En modo usuario, la marca explícita de cada función; vacío en el de
    /// puesto. Para que quien guarda no tenga que reconstruir el árbol entero.</summary>
    public IReadOnlyDictionary<string, EstadoUsuario> EstadosElegidos() =>
        _modoUsuario
            ? new Dictionary<string, EstadoUsuario>(_elegidos, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, EstadoUsuario>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Las claves que el control presenta. Es una copia: modificarla no
    /// cambia el control.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlySet<string> Presentadas =>
        new HashSet<string>(_presentadas, StringComparer.OrdinalIgnoreCase);

    /// <summary>Sustituye lo que el puesto le da a esta pantalla, sin tocar lo que el
    /// usuario ha decidido.</summary>
    public void RebasarPuesto(IReadOnlySet<string> porPuesto)
    {
        // Role mode has no per-user state, so a new role set changes nothing there.
        if (!_modoUsuario)
            return;

        ArgumentNullException.ThrowIfNull(porPuesto);
        var nuevos = new HashSet<string>(porPuesto, StringComparer.OrdinalIgnoreCase);

        // FuncionUsuario es un record: no se cambia el bool sin construir otro.
        bool cambio = false;
        // Keys are snapshotted with ToList because assigning through the indexer while enumerating
        // Keys would throw.
        foreach (var clave in _usuario.Keys.ToList())
        {
            bool nuevo = nuevos.Contains(clave);
            if (_usuario[clave].PorPuesto != nuevo)
            {
                _usuario[clave] = _usuario[clave] with { PorPuesto = nuevo };
                cambio = true;
            }
        }

        if (!cambio)
            return;

        RecalcularEfectivas();
        Refrescar();
    }

    /// <summary>Las claves que el control muestra marcadas: en el modo de puesto es
    /// la selección; en el de usuario, lo que el usuario tendrá al final —su marca
    /// y, donde no hay marca, el puesto—.</summary>
    public IReadOnlySet<string> Concedidas => _modoUsuario ? _efectivas : _concedidas;

    /// <summary>Da por guardada la selección actual: fija el snapshot, para que
    /// <see cref="Plan"/> vuelva a estar vacío. El control no guarda nada por sí
    /// mismo; quien lo usa guarda y, si sale bien, llama a esto.</summary>
    public void TomarComoGuardado()
    {
        if (_modoUsuario)
        {
            // Snapshot of the keys for the same reason: the loop replaces each record in the
            // dictionary.
            foreach (var clave in _usuario.Keys.ToList())
                _usuario[clave] = _usuario[clave] with
                {
                    ExplicitoAlCargar = ExplicitoDe(_elegidos[clave]),
                };
        }
        else
        {
            _alCargar = new HashSet<string>(_concedidas, StringComparer.OrdinalIgnoreCase);
        }

        // Raised so the host can re-read HayCambios, which is now false.
        CambiosRealizados?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Conmuta una función en la selección de este puesto, como un clic
    /// en su casilla.</summary>
    /// <exception cref="InvalidOperationException">En el modo usuario.</exception>
    internal void AlternarParaPrueba(string clave)
    {
        if (_modoUsuario)
            throw new InvalidOperationException(
                "AlternarParaPrueba es del modo Puesto; en el modo Usuario se usa ElegirParaPrueba.");

        // Remove returns false when the key is absent, so a single call toggles: remove if
        // present, add otherwise.
        if (!_concedidas.Remove(clave))
            _concedidas.Add(clave);

        Refrescar();
    }

    /// <summary>El control está en solo lectura: no se llega a editar ni a
    /// elegir.</summary>
    internal bool EsSoloLectura => _soloLectura;

    /// <summary>El control está en el modo de usuario.</summary>
    internal bool EsModoUsuario => _modoUsuario;

    /// <summary>Filas que el árbol pinta de verdad.</summary>
    internal int NodosVisibles => Todos(tree.Nodes).Count();

    /// <summary>El estado elegido de una función. Lee <c>_elegidos</c>, no la
    /// celda. Solo en el modo de usuario.</summary>
    internal IxriZo.Core.Security.PermisosPorArea.EstadoUsuario EstadoDe(string clave)
    {
        EnModoUsuario();
        if (!_elegidos.TryGetValue(clave, out var estado))
            throw FuncionNoPresentada(clave);
        return estado;
    }

    /// <summary>Origen de una función, el mismo que muestra la columna «Origen».
    /// Solo en el modo de usuario.</summary>
    internal string OrigenDe(string clave)
    {
        EnModoUsuario();
        if (!_elegidos.TryGetValue(clave, out var estado))
            throw FuncionNoPresentada(clave);
        return IxriZo.Core.Security.PermisosPorArea.OrigenUsuario(
            _usuario[clave].PorPuesto, ExplicitoDe(estado));
    }

    /// <summary>Elige el estado de una función como lo haría el combo de la
    /// columna «Permiso».</summary>
    internal void ElegirParaPrueba(string clave, EstadoUsuario estado)
    {
        EnModoUsuario();
        if (!_elegidos.ContainsKey(clave))
            throw FuncionNoPresentada(clave);
        Elegir(clave, estado);
    }

    /// <summary>Aplica una de las tres acciones masivas a un área entera.</summary>
    internal void AccionAreaParaPrueba(string claveArea, AccionArea accion)
    {
        EnModoUsuario();
        AplicarAccion(claveArea, null, accion);
    }

    /// <summary>Aplica una de las tres acciones masivas a una subárea.</summary>
    internal void AccionSubareaParaPrueba(string claveArea, string subarea, AccionArea accion)
    {
        EnModoUsuario();
        AplicarAccion(claveArea, subarea, accion);
    }

    /// <summary>Los tres botones existen, están a la vista y están habilitados.</summary>
    internal bool AccionesAreaHabilitadas =>
        flpAccionesArea.Visible
        && btnRestablecerPuesto.Enabled
        && btnConcederTodo.Enabled
        && btnDenegarTodo.Enabled;

    /// <summary>El texto que el usuario ve en el destino de la acción masiva.</summary>
    internal string DestinoAccionesArea => lblDestinoArea.Text;

    /// <summary>Lo que el usuario ve marcado en esta función: la casilla real del
    /// árbol, no <c>_elegidos</c>.</summary>
    internal CheckState EstadoVisualDe(string clave)
    {
        foreach (var n in Todos(tree.Nodes))
            if (_nodos[(int)n.GetValue("Id")!].Clave is { } c
                && string.Equals(c, clave, StringComparison.OrdinalIgnoreCase))
                return n.CheckState;
        // Indeterminate here means no row with that key exists, for example one hidden by the
        // search.
        return CheckState.Indeterminate; // ninguna función con esa clave
    }

    /// <summary>El texto de la fila del grupo de un área. Llega solo para los
    /// grupos de área —<c>Clave</c> y <c>Subarea</c> nulos en el
    /// <see cref="Nodo"/>—, no para las funciones bajo ellos.</summary>
    internal string TextoDeArea(string claveArea)
    {
        foreach (var n in Todos(tree.Nodes))
        {
            var nodo = _nodos[(int)n.GetValue("Id")!];
            // An area group is the node with neither Clave nor Subarea. The area is compared
            // case-sensitively, unlike function keys.
            if (nodo.Clave is null && nodo.Subarea is null
                && string.Equals(nodo.Area, claveArea, StringComparison.Ordinal))
                return n.GetValue("Texto") as string ?? string.Empty;
        }
        return string.Empty;
    }

    /// <summary>Despliega, enfoca y lleva arriba la fila del grupo de un área. Se
    /// pide con los nodos ya pintados: con árbol vacío no hay grupo que hallar.</summary>
    public void EnfocarArea(string claveArea)
    {
        var nodo = NodoDeArea(claveArea);
        if (nodo is null)
            return;
        nodo.Expanded = true;
        tree.FocusedNode = nodo;
        tree.MakeNodeVisible(nodo);
        int fila = tree.GetVisibleIndexByNode(nodo);
        // GetVisibleIndexByNode can return a negative value. The top row is moved only for a real
        // index.
        if (fila >= 0)
            tree.TopVisibleNodeIndex = fila;
    }

    /// <summary>Si la fila del grupo de un área está desplegada.</summary>
    internal bool AreaDesplegada(string claveArea) => NodoDeArea(claveArea)?.Expanded ?? false;

    private DevExpress.XtraTreeList.Nodes.TreeListNode? NodoDeArea(string claveArea)
    {
        // A blank key never matches a group.
        if (string.IsNullOrWhiteSpace(claveArea))
            return null;

        foreach (var n in Todos(tree.Nodes))
        {
            var nodo = _nodos[(int)n.GetValue("Id")!];
            if (nodo.Clave is null && nodo.Subarea is null
                && string.Equals(nodo.Area, claveArea, StringComparison.Ordinal))
                return n;
        }
        return null;
    }

    private void EnModoUsuario()
    {
        if (!_modoUsuario)
            throw new InvalidOperationException(
                "El control no está en modo Usuario: se carga con CargarUsuario.");
    }

    private static ArgumentException FuncionNoPresentada(string clave) =>
        new($"La función «{clave}» no está entre las que el control presenta.", nameof(clave));

    /// <summary>
    /// Explicit true is a grant, explicit false a deny, and SegunPuesto maps to null.
    /// </summary>
    private static bool? ExplicitoDe(IxriZo.Core.Security.PermisosPorArea.EstadoUsuario estado) => estado switch
    {
        IxriZo.Core.Security.PermisosPorArea.EstadoUsuario.Concedido => true,
        IxriZo.Core.Security.PermisosPorArea.EstadoUsuario.Denegado => false,
        _ => null,
    };

    private void RecalcularEfectivas()
    {
        var efectivas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // _usuario and _elegidos are filled from the same keys on load, so the lookup by f.Clave
        // always finds an entry.
        foreach (var f in _usuario.Values)
            if (IxriZo.Core.Security.PermisosPorArea.EfectivoUsuario(f.PorPuesto, _elegidos[f.Clave]))
                efectivas.Add(f.Clave);
        _efectivas = efectivas;
    }

    private IReadOnlySet<string> ConjuntoMostrado => _modoUsuario ? _efectivas : _concedidas;

    private void AplicarModo()
    {
        // Columns and checkbox style change only when the mode flips. This avoids reordering
        // columns on every load in the same mode.
        if (_modoAplicado != _modoUsuario)
        {
            _modoAplicado = _modoUsuario;
            colPermiso.Visible = colOrigen.Visible = _modoUsuario;
            // Checkboxes carry the selection in role mode. In user mode the Permiso combo does.
            tree.OptionsView.CheckBoxStyle = _modoUsuario
                ? DefaultNodeCheckBoxStyle.Default
                : DefaultNodeCheckBoxStyle.Check;
            if (_modoUsuario)
            {
                colTexto.VisibleIndex = 0;
                colSensible.VisibleIndex = 1;
                colPermiso.VisibleIndex = 2;
                colOrigen.VisibleIndex = 3;
                colConteo.VisibleIndex = 4;
            }
            else
            {
                colTexto.VisibleIndex = 0;
                colConteo.VisibleIndex = 1;
                colSensible.VisibleIndex = 2;
            }
        }
        // Editability is reapplied on every load because read-only can differ between loads in the
        // same mode.
        tree.OptionsBehavior.Editable = _modoUsuario && !_soloLectura;

        flpAccionesArea.Visible = _modoUsuario;
        ActualizarBotonesArea();
    }

    /// <summary>Reconstruye el árbol con las funciones de los módulos visibles que
    /// coinciden con la búsqueda.</summary>
    private void Repintar()
    {
        var consulta = txtBuscar.Text;
        var detalle = chkDetalle.Checked;

        // Cada módulo se pregunta una sola vez por pasada.
        var mostradas = new Dictionary<string, bool?>(StringComparer.Ordinal);
        // The memo keeps ModuloHabilitado to one call per module in each pass, even though many
        // functions share a module.
        _enModulo = _funciones
            .Where(f => PermisosPorArea.FuncionVisible(f, modulo => mostradas.TryGetValue(modulo, out var v) ? v : mostradas[modulo] = ModuloHabilitado(modulo), chkApagados.Checked))
            .ToList();

        // _enModulo keeps the module filter alone. The search filter only narrows which rows are
        // built here.
        var byClave = _enModulo.Where(f => PermisosPorArea.Coincide(f, consulta, detalle))
                               .ToList();
        var nodos = IxriZo.Core.Security.PermisosPorArea.Arbol(byClave);

        _nodos = nodos.ToDictionary(n => n.Id);

        var data = new DataTable();
        data.Columns.Add("Id", typeof(int));
        data.Columns.Add("IdPadre", typeof(int));
        data.Columns.Add("Texto", typeof(string));
        data.Columns.Add("Conteo", typeof(string));
        data.Columns.Add("Sensible", typeof(string));
        data.Columns.Add("Clave", typeof(string));
        data.Columns.Add("Modulo", typeof(string));
        data.Columns.Add("SinSupervisor", typeof(string));
        data.Columns.Add("Permiso", typeof(string));
        data.Columns.Add("Origen", typeof(string));

        foreach (var nodo in nodos)
        {
            if (nodo.Clave is { } clave)
            {
                var f = _porClave[clave];
                // El modo de puesto no pinta estas columnas (AplicarModo las deja ocultas).
                var permiso = _modoUsuario ? _elegidos[clave].ToString() : string.Empty;
                // OrigenDe throws outside user mode, so the ternary must stay.
                var origen = _modoUsuario ? OrigenDe(clave) : string.Empty;
                data.Rows.Add(nodo.Id, nodo.IdPadre, nodo.Texto, string.Empty,
                              f.Sensible ? "⚠" : string.Empty, f.Clave, f.Modulo,
                              IxriZo.Core.Security.PermisosPorArea.TextoSinSupervisor(f.Clave), permiso, origen);
            }
            else
            {
                data.Rows.Add(nodo.Id, nodo.IdPadre, TextoDeGrupo(nodo), ConteoDe(nodo),
                              string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
            }
        }

        // _aplicando is set before the DataSource is swapped, so the check events raised while the
        // rows are rebuilt and states applied are ignored. Otherwise they would change _concedidas
        // from values the code writes itself.
        _aplicando = true;
        tree.BeginUpdate();
        try
        {
            tree.DataSource = data;
            tree.ForceInitialize();

            AplicarEstados();

            // Without a query the tree opens collapsed. With one, everything expands so the
            // matches are visible.
            if (string.IsNullOrWhiteSpace(consulta)) tree.CollapseAll();
            else tree.ExpandAll();

            // Las columnas técnicas solo se ven con el detalle técnico marcado.
            colClave.Visible = colModulo.Visible = colSinSupervisor.Visible = detalle;
        }
        finally
        {
            tree.EndUpdate();
            _aplicando = false;
        }

        ActualizarBotonesArea();
    }

    /// <summary>El texto de un grupo de área lleva detrás la descripción del área,
    /// si la tiene; el de una subárea es solo su texto.</summary>
    private static string TextoDeGrupo(IxriZo.Core.Security.PermisosPorArea.Nodo grupo)
    {
        if (grupo.Subarea != null)
            return grupo.Texto;

        var area = IxriZo.Core.Security.AreasPermiso.Buscar(grupo.Area);
        // The description is trimmed. A blank description leaves only the group text.
        return string.IsNullOrWhiteSpace(area.Descripcion)
               ? grupo.Texto
               : grupo.Texto + " — " + area.Descripcion.Trim();
    }

    /// <summary>Conteo de concedidas sobre visibles de las funciones del grupo.</summary>
    private string ConteoDe(IxriZo.Core.Security.PermisosPorArea.Nodo grupo)
    {
        var (concedidas, visibles, _) =
            IxriZo.Core.Security.PermisosPorArea.EstadoDe(IxriZo.Core.Security.PermisosPorArea.ClavesDe(grupo, _enModulo), ConjuntoMostrado);
        return IxriZo.Core.Security.PermisosPorArea.Conteo(concedidas, visibles);
    }

    /// <summary>Proyecta el estado actual sobre las filas del árbol, buscando cada
    /// nodo por su <c>Id</c>.</summary>
    private void AplicarEstados()
    {
        foreach (var n in Todos(tree.Nodes))
        {
            var nodo = _nodos[(int)n.GetValue("Id")!];
            if (_modoUsuario)
            {
                if (nodo.Clave is { } c)
                {
                    PonerSiCambio(n, "Permiso", _elegidos[c].ToString());
                    PonerSiCambio(n, "Origen", OrigenDe(c));
                }
                else
                {
                    PonerSiCambio(n, "Conteo", ConteoDe(nodo));
                }
            }
            else
            {
                if (nodo.Clave is { } clave)
                    n.CheckState = _concedidas.Contains(clave) ? CheckState.Checked : CheckState.Unchecked;
                else
                {
                    var (_, _, estado) =
                        IxriZo.Core.Security.PermisosPorArea.EstadoDe(
                            IxriZo.Core.Security.PermisosPorArea.ClavesDe(nodo, _enModulo), _concedidas);
                    n.CheckState = estado switch
                    {
                        EstadoConjunto.Todo => CheckState.Checked,
                        EstadoConjunto.Parte => CheckState.Indeterminate,
                        _ => CheckState.Unchecked,
                    };
                    n.SetValue("Conteo", ConteoDe(nodo));
                }
            }
        }
    }

    /// <summary>Escribe la celda solo si su valor cambia.</summary>
    private static void PonerSiCambio(DevExpress.XtraTreeList.Nodes.TreeListNode nodo, string campo, string? valor)
    {
        // Writing only on change avoids touching cells whose value already matches, such as during
        // a refresh after each choice.
        if (!string.Equals(nodo.GetValue(campo) as string, valor, StringComparison.Ordinal))
            nodo.SetValue(campo, valor);
    }

    /// <summary>Cambio semántico: repinta el árbol y avisa al llamador.
    /// <c>Refrescar</c>, no <c>Repintar</c>, que reconstruye las filas y limpia el
    /// foco: marcar una función no puede colapsar la fila enseguida o la persona
    /// pierde de vista el efecto.</summary>
    private void Refrescar()
    {
        _aplicando = true;
        try { AplicarEstados(); }
        finally { _aplicando = false; }

        // En modo usuario el color de cada fila depende de la elección.
        if (_modoUsuario)
            tree.Invalidate();

        CambiosRealizados?.Invoke(this, EventArgs.Empty);
    }

    private void Elegir(string clave, EstadoUsuario estado)
    {
        // Choosing the state already held does nothing, so no recalculation runs and no change
        // event fires.
        if (_elegidos.TryGetValue(clave, out var actual) && actual == estado)
            return;

        _elegidos[clave] = estado;
        RecalcularEfectivas();
        Refrescar();
    }

    /// <summary>Las funciones del árbol que caen en el área y, si se indica, en la
    /// subárea.</summary>
    private List<Nodo> HojasDelGrupo(string claveArea, string? subarea)
    {
        return _nodos.Values
            .Where(n => n.Clave is not null
                        && string.Equals(n.Area, claveArea, StringComparison.Ordinal)
                        && (subarea is null || string.Equals(n.Subarea, subarea, StringComparison.Ordinal)))
            .ToList();
    }

    private void AplicarAccion(string claveArea, string? subarea, AccionArea accion)
    {
        // Restablecer al puesto siempre deja «Según su puesto»; los otros dos
        // fijan un estado explícito del usuario. Lo que ya está vigente se salta
        // para no repintar a balde.
        var estado = accion switch
        {
            AccionArea.RestablecerAlPuesto => EstadoUsuario.SegunPuesto,
            AccionArea.ConcederTodo => EstadoUsuario.Concedido,
            _ => EstadoUsuario.Denegado,
        };

        bool cambio = false;
        foreach (var hoja in HojasDelGrupo(claveArea, subarea))
        {
            // A leaf missing from _elegidos also counts as a change and gets the new state.
            if (!_elegidos.TryGetValue(hoja.Clave!, out var actual) || actual != estado)
            {
                _elegidos[hoja.Clave!] = estado;
                cambio = true;
            }
        }

        if (!cambio)
            return;

        RecalcularEfectivas();
        Refrescar();
    }

    /// <summary>El área y la subárea de la fila enfocada, sea grupo o función;
    /// <c>null</c> sin foco.</summary>
    private (string Area, string? Subarea)? GrupoEnfocado()
    {
        // A null focused node, or an Id that is not an int, yields no group. The buttons are
        // disabled in that case.
        if (tree.FocusedNode?.GetValue("Id") is not int id)
            return null;

        if (!_nodos.TryGetValue(id, out var nodo))
            return null;

        // Every node, group or leaf, carries an area. A leaf yields its own subárea, so the action
        // targets the leaf's subárea group.
        return (nodo.Area!, nodo.Subarea);
    }

    private string TextoDestino(string claveArea, string? subarea)
    {
        var hojas = HojasDelGrupo(claveArea, subarea).Count;
        var nombreArea = IxriZo.Core.Security.AreasPermiso.Buscar(claveArea).Nombre;
        var destino = subarea is null ? nombreArea : $"{nombreArea} › {subarea}";
        // Example: 1 gives "función visible", while 0 or 3 give "funciones visibles".
        var funciones = hojas == 1 ? "función visible" : "funciones visibles";
        return $"Se aplica a: {destino} ({hojas} {funciones})";
    }

    private void ActualizarBotonesArea()
    {
        var grupo = GrupoEnfocado();
        lblDestinoArea.Text = grupo is null
            ? "Seleccione un área o una función."
            : TextoDestino(grupo.Value.Area, grupo.Value.Subarea);

        // The buttons are enabled only in editable user mode with something focused. AccionDelArea
        // repeats the check in case a click arrives anyway.
        var habilitado = _modoUsuario && !_soloLectura && grupo is not null;
        btnRestablecerPuesto.Enabled = btnConcederTodo.Enabled = btnDenegarTodo.Enabled = habilitado;
    }

    /// <summary>Aplica la acción al grupo enfocado; silenciosa sin grupo.</summary>
    private void AccionDelArea(AccionArea accion)
    {
        if (!_modoUsuario || _soloLectura)
            return;

        var grupo = GrupoEnfocado();
        if (grupo is null)
            return;

        AplicarAccion(grupo.Value.Area, grupo.Value.Subarea, accion);
    }

    private static bool TryEstado(object? valor, out EstadoUsuario estado)
    {
        estado = EstadoUsuario.SegunPuesto;
        // Enum.TryParse also accepts numeric text such as "7", which maps to no named state.
        // Enum.IsDefined rejects it, so only "SegunPuesto", "Concedido" and "Denegado" reach
        // Elegir. On failure the out value is overwritten, so callers must rely only on the
        // returned bool.
        return valor is string s
               && Enum.TryParse(s, out estado)
               && Enum.IsDefined(estado);
    }

    /// <summary>
    /// Depth-first, pre-order walk: each parent comes before its children, at every level.
    /// </summary>
    private static IEnumerable<TreeListNode> Todos(TreeListNodes nodos)
    {
        foreach (TreeListNode n in nodos)
        {
            yield return n;
            foreach (var c in Todos(n.Nodes))
                yield return c;
        }
    }

    /// <summary>
    /// Only leaves with a Clave are returned. Subárea groups inside an area are walked but skipped.
    /// </summary>
    private IEnumerable<string> HojasVisibles(TreeListNode grupo)
        => Todos(grupo.Nodes)
            .Select(n => _nodos[(int)n.GetValue("Id")!].Clave)
            .Where(c => c is not null)
            .Select(c => c!);

    private void Tree_BeforeCheckNode(object? sender, CheckNodeEventArgs e)
    {
        if (_aplicando)
            return;

        // In user mode and in read-only the checkboxes are inert. Editing happens only through the
        // Permiso combo.
        if (_soloLectura || _modoUsuario)
        {
            e.CanCheck = false;
            return;
        }

        // Una función alterna entre marcada y desmarcada, sin pasar por el
        // estado intermedio.
        var nodo = _nodos[(int)e.Node.GetValue("Id")!];
        if (nodo.Clave is not null)
        {
            // A function row toggles between only two states. Its new state is derived from the
            // previous one, so Indeterminate is never entered on a click.
            e.State = e.PrevState == CheckState.Checked ? CheckState.Unchecked : CheckState.Checked;
            return;
        }

        // Group rows never take the click themselves. The leaves under them are changed instead,
        // and the group's box is recomputed from them in AplicarEstados.
        e.CanCheck = false;

        // Only leaves currently in the tree count, so a search limits a group click to the
        // matches. With none, nothing changes and nothing is refreshed.
        var visibles = HojasVisibles(e.Node).ToList();
        if (visibles.Count == 0)
            return;

        // Whether the click grants or revokes is decided once for the whole group, from the
        // visible leaves and the current selection.
        var conceder = IxriZo.Core.Security.PermisosPorArea.AlPresionarAreaConcede(visibles, _concedidas);
        foreach (var c in visibles)
        {
            if (conceder) _concedidas.Add(c);
            else _concedidas.Remove(c);
        }

        // BeginInvoke: el árbol aún está procesando el clic; los estados se
        // aplican cuando termina.
        if (IsHandleCreated && !IsDisposed)
            BeginInvoke(new Action(Refrescar));
        else
            Refrescar();
    }

    private void Tree_AfterCheckNode(object? sender, NodeEventArgs e)
    {
        // The same guards as in BeforeCheckNode. Group rows are skipped because their leaves were
        // already handled there.
        if (_aplicando || _soloLectura || _modoUsuario)
            return;

        var nodo = _nodos[(int)e.Node.GetValue("Id")!];
        if (nodo.Clave is null)
            return;

        // The node's check state after the click becomes the selection for that key.
        if (e.Node.Checked) _concedidas.Add(nodo.Clave);
        else _concedidas.Remove(nodo.Clave);

        Refrescar();
    }

    private void Tree_ShowingEditor(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The editor opens only in the Permiso column of a function row. Group rows and every
        // other column are cancelled.
        if (!_modoUsuario || _soloLectura
            || !ReferenceEquals(tree.FocusedColumn, colPermiso)
            || tree.FocusedNode?.GetValue("Id") is not int id
            || !_nodos.TryGetValue(id, out var nodo) || nodo.Clave is null)
            e.Cancel = true;
    }

    /// <summary>Confirma en el árbol la opción elegida en el combo, para que
    /// <c>Tree_CellValueChanged</c> la recoja en el acto. Solo en modo de
    /// usuario: el de puesto no tiene esa celda.</summary>
    private void RepoPermiso_EditValueChanged(object? sender, EventArgs e)
    {
        if (_aplicando || !_modoUsuario)
            return;

        // Posting right away raises CellValueChanged while the combo is still open, so the choice
        // takes effect without leaving the cell.
        tree.PostEditor();
    }

    private void Tree_CellValueChanged(object? sender, CellValueChangedEventArgs e)
    {
        // Only edits to Permiso in user mode become choices. Values written by the code itself
        // arrive with _aplicando set.
        if (_aplicando || !_modoUsuario || !ReferenceEquals(e.Column, colPermiso))
            return;

        if (e.Node.GetValue("Id") is not int id
            || !_nodos.TryGetValue(id, out var nodo) || nodo.Clave is null)
            return;

        if (TryEstado(e.Value, out var estado))
            Elegir(nodo.Clave, estado);
    }

    private void Tree_FocusedNodeChanged(object? sender, FocusedNodeChangedEventArgs e)
        => ActualizarBotonesArea();

    /// <summary>Las funciones con marca explícita del usuario se resaltan; las que
    /// siguen al puesto van en color neutro. Solo en modo de usuario.</summary>
    private void Tree_NodeCellStyle(object? sender, GetCustomNodeCellStyleEventArgs e)
    {
        // Rows that are not functions, or keys without a choice, keep the default appearance.
        if (!_modoUsuario
            || e.Node.GetValue("Id") is not int id
            || !_nodos.TryGetValue(id, out var nodo) || nodo.Clave is null
            || !_elegidos.TryGetValue(nodo.Clave, out var estado))
            return;

        // Following the role gets only a neutral text colour. An explicit grant or deny is
        // highlighted with a background.
        if (estado == EstadoUsuario.SegunPuesto)
        {
            e.Appearance.ForeColor = ColorSemantico.Neutro;
            return;
        }

        var (fondo, letras) = ColorSemantico.Suave(ColorSemantico.Alerta);
        e.Appearance.BackColor = fondo;
        e.Appearance.ForeColor = letras;
    }

    private void BtnRestablecerPuesto_Click(object? sender, EventArgs e)
        => AccionDelArea(AccionArea.RestablecerAlPuesto);

    private void BtnConcederTodo_Click(object? sender, EventArgs e)
        => AccionDelArea(AccionArea.ConcederTodo);

    private void BtnDenegarTodo_Click(object? sender, EventArgs e)
        => AccionDelArea(AccionArea.DenegarTodo);

    private void TxtBuscar_EditValueChanged(object? sender, EventArgs e) => Repintar();
    private void ChkDetalle_CheckedChanged(object? sender, EventArgs e) => Repintar();
    private void ChkApagados_CheckedChanged(object? sender, EventArgs e) => Repintar();

    /// <summary>Acción masiva sobre las funciones de un área o subárea.</summary>
    public enum AccionArea
    {
        /// <summary>
        /// The values are explicit so each action keeps its number if members are reordered.
        /// </summary>
        RestablecerAlPuesto = 0,
        ConcederTodo = 1,
        DenegarTodo = 2,
    }
}
