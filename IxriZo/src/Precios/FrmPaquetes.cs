/*
 * Edits price bundles: a grid of articles, each with a quantity and a per-piece bundle price, plus
 * header fields for name, active flag, validity dates, per-ticket and campaign limits, and a scope
 * of stores and price levels. Load reads the configuration and the article catalog, then
 * RecargarLista fills the bundle picker, and Limpiar or CargarPaquete fill the screen. Every edit
 * funnels into Recalcular, which derives price, cost, margin and verdict per row from the cached
 * _articulos and paints the totals band and the warning label. A total typed in the bundle price
 * box is spread over the rows by AplicarPrecioDelPaquete. Guardar validates and writes, and the
 * _huella fingerprint taken after each load or save lets PuedeDejarElPaquete ask before unsaved
 * edits are lost. The _cargando flag silences control events while code itself fills controls.
 */
using System.Data;
using System.Globalization;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using static IxriZo.Core.Articulos.ListaPreciosCosto;
using IxriZo.Core.Catalogos;
using IxriZo.Core.Compras;
using IxriZo.Core.Franquicias;
using IxriZo.Core.Ventas;
using System.Drawing;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Sincronizacion;
using IxriZo.Ventas;

namespace IxriZo.Precios;

/// <summary>
/// Paquetes (combos) que se venden con un precio propio. La caja los aplica solo cuando el ticket
/// trae el juego completo que el combo define.
/// </summary>
public class FrmPaquetes : XtraForm
{
    /// <summary>
    /// Invariant culture for every number formatted here, so percentages and money use '.' for
    /// decimals and ',' for grouping whatever the machine's regional settings are.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Artículo → clave, nombre, precio y costo leídos del catálogo.</summary>
    private readonly Dictionary<int, ArticuloParaPaquete> _articulos = new();
    /// <summary>
    /// Backing table of the grid: one row per article, holding the editable quantity and bundle
    /// price plus the derived columns that Recalcular rewrites on every pass.
    /// </summary>
    private readonly DataTable _dt = new();
    /// <summary>
    /// The capturing user; decides which bundles are listed, the starting scope of a new one and
    /// whether the open one is read-only.
    /// </summary>
    private UsuarioPromociones _usuario = UsuarioPromociones.SinRestriccion;
    /// <summary>
    /// Null means the screen is editable; otherwise it holds the reason shown in the help label and
    /// in warnings, and every editing entry point returns early.
    /// </summary>
    private string? _motivoSoloLectura;
    /// <summary>
    /// Store ids of the scope; an empty list means all stores, as PintarAlcance shows.
    /// </summary>
    private List<int> _tiendas = new();
    /// <summary>
    /// Price levels of the scope; an empty list means all levels, and the comparison level then
    /// falls back to 1.
    /// </summary>
    private List<int> _niveles = new();
    /// <summary>
    /// Designer help text, saved at Load so AplicarSoloLectura can put it back after a read-only
    /// message has replaced it.
    /// </summary>
    private string _ayudaOriginal = string.Empty;
    /// <summary>
    /// Set only after Load finishes without error; until then the picker handlers, the leave check
    /// and the price spreading do nothing.
    /// </summary>
    private bool _listo;
    /// <summary>
    /// Id of the open bundle, 0 for a new one; Guardar replaces it with the id the save returns.
    /// </summary>
    private int _idPaquete;
    /// <summary>
    /// How many times the open bundle has been granted, shown by PintarOtorgados.
    /// </summary>
    private int _vecesUsada;
    /// <summary>
    /// Without this permission the cost and margin columns are removed, margin cells stay empty and
    /// the floor check works differently.
    /// </summary>
    private bool _verCostos;
    /// <summary>
    /// Margin base and register tax settings, passed to every margin calculation so the grid, the
    /// band and the floor check all measure the same way.
    /// </summary>
    private BaseMargen _metodo = BaseMargen.SobreVenta;
    private ImpuestosCaja _caja = ImpuestosCaja.PorOmision;
    /// <summary>Piso de la utilidad mínima de la empresa, en porcentaje. Cero = sin piso y no se pinta nada.</summary>
    private decimal _minimo;
    /// <summary>
    /// What ExigirPiso does when rows fall below the minimum margin: Reducir raises them, Bloquear
    /// refuses, any other mode asks.
    /// </summary>
    private ModoOfertaBajoCosto _modo;
    /// <summary>Apaga los eventos de los controles mientras se llena la pantalla.</summary>
    private bool _cargando;
    /// <summary>Hay que recargar la lista de la barra al cambiar de paquete. Se enciende al guardar desde un cambio de paquete.</summary>
    private bool _listaPendiente;
    /// <summary>Suma de la tabla con dos decimales: lo que muestra el precio del paquete en la barra.</summary>
    private decimal _precioDelPaquete;
    /// <summary>Evita el doble guardado cuando el mismo precio entra a la vez por Enter y por Leave.</summary>
    private bool _aplicandoPrecio;
    /// <summary>Huella de lo guardado, para saber si hay cambios pendientes.</summary>
    private string _huella = string.Empty;

    private System.ComponentModel.IContainer? components = null;
    private PanelControl barra;
    private TableLayoutPanel tlpBarra;
    private LabelControl lblPaquete;
    private LookUpEdit _luePaquete;
    private SimpleButton btnNuevo;
    private SimpleButton btnGuardar;
    private SimpleButton btnEliminar;
    private TableLayoutPanel raiz;
    private FlowLayoutPanel flpDatos;
    private FlowLayoutPanel flpNombre;
    private LabelControl lblNombre;
    private TextEdit _txtNombre;
    private CheckEdit _chkActivo;
    private FlowLayoutPanel flpVigencia;
    private CheckEdit _chkVigencia;
    private DateEdit _dtIni;
    private LabelControl lblHasta;
    private DateEdit _dtFin;
    private FlowLayoutPanel flpPorTicket;
    private LabelControl lblPorTicket;
    private SpinEdit _spnPorTicket;
    private FlowLayoutPanel flpMaximo;
    private LabelControl lblMaximo;
    private SpinEdit _spnMaximo;
    private LabelControl lblOtorgados;
    private FlowLayoutPanel flpPrecioPaquete;
    private LabelControl lblPrecioPaquete;
    private SpinEdit _spnPrecioPaquete;
    private FlowLayoutPanel flpAlcance;
    private SimpleButton btnDondeAplica;
    private LabelControl lblDondeAplica;
    /// <summary>
    /// Totals band; PintarResumen replaces its cards on every recalculation.
    /// </summary>
    private BandaIndicadores banda;
    private GridControl _grid;
    private GridView _view;
    private GridColumn colIdArticulo;
    private GridColumn colArticulo;
    private GridColumn colCantidad;
    private GridColumn colPrecioActual;
    private GridColumn colPrecioPaquete;
    private GridColumn colCosto;
    private GridColumn colMargenActual;
    private GridColumn colMargenPaquete;
    /// <summary>
    /// In-place spin editors for the quantity and bundle price cells; their designer settings keep
    /// both at zero or above.
    /// </summary>
    private RepositoryItemSpinEdit _repoCantidad;
    private RepositoryItemSpinEdit _repoPrecio;
    private FlowLayoutPanel flpAgregar;
    private LabelControl lblAgregar;
    private TextEdit _txtCodigo;
    private LabelControl lblO;
    private SearchLookUpEdit _slueArticulo;
    private GridView _slueVista;
    private SimpleButton btnQuitarArticulo;
    /// <summary>
    /// Colored note under the grid naming rows below cost, below the minimum or dearer than normal;
    /// hidden when there is nothing to say.
    /// </summary>
    private LabelControl lblAviso;
    private LabelControl lblAyuda;

    /// <summary>
    /// Builds the controls and wires events and columns; reading data waits for the Load event.
    /// </summary>
    public FrmPaquetes()
    {
        InitializeComponent();
        TablaAcomodo.RodarEnVezDeEncimar(this);
        ConfigurarUi();
    }

    // -------------------------------------------------------- armado --

    private void ConfigurarUi()
    {
        // Column order matters: CargarPaquete and Agregar add rows positionally as id, text,
        // quantity, current price, bundle price, leaving the derived columns to Recalcular.
        _dt.Columns.Add("IdArticulo", typeof(int));
        _dt.Columns.Add("Articulo", typeof(string));
        _dt.Columns.Add("Cantidad", typeof(decimal));
        _dt.Columns.Add("PrecioActual", typeof(decimal));
        _dt.Columns.Add("PrecioPaquete", typeof(decimal));
        // Costo y márgenes ya calculados; el juicio viene resuelto para no re-derivarlo en la pintura.
        _dt.Columns.Add("Costo", typeof(decimal));
        _dt.Columns.Add("MargenActual", typeof(string));
        _dt.Columns.Add("MargenPaquete", typeof(string));
        // Juicio holds the JuicioMargen verdict as an int so row styling and ExigirPiso can read
        // it without recalculating; Motivo carries the matching reason text.
        _dt.Columns.Add("Juicio", typeof(int));
        _dt.Columns.Add("Motivo", typeof(string));
        _grid.DataSource = _dt;

        TemaTouch.AccionPrincipal(btnGuardar);
        TemaTouch.AccionPeligrosa(btnEliminar);

        // The article search shows code and name columns; its data source is set at Load.
        DesplegableColumnasBusqueda.Configurar(_slueArticulo.Properties, "Buscar por clave o nombre",
            new DesplegableColumnasBusqueda.Columna("Clave", "Clave", 120),
            new DesplegableColumnasBusqueda.Columna("Nombre", "Nombre", 320));

        // New asks about unsaved changes first; called without desdeCambio, a save chosen there
        // reloads the list at once.
        btnNuevo.Click += (_, _) => { if (PuedeDejarElPaquete()) Limpiar(); };
        btnGuardar.Click += (_, _) => Guardar();
        btnEliminar.Click += (_, _) => Eliminar();
        btnDondeAplica.Click += (_, _) => DondeAplica();
        btnQuitarArticulo.Click += (_, _) => QuitarArticulo();
        // El precio del paquete se aplica al salir de la barra o al teclear Enter; las flechas del
        // spin no lo cambian.
        _spnPrecioPaquete.KeyDown += PrecioPaquete_KeyDown;
        _spnPrecioPaquete.Leave += PrecioPaquete_Leave;
        // Swallowing Spin and hiding the buttons keeps the total from being nudged, since every
        // change of it spreads prices over all rows.
        _spnPrecioPaquete.Spin += (_, e) => e.Handled = true;
        foreach (EditorButton boton in _spnPrecioPaquete.Properties.Buttons)
            boton.Visible = false;
        _chkVigencia.CheckedChanged += (_, _) => AplicarVigencia();
        // Changing the campaign maximum only repaints the remaining-count label.
        _spnMaximo.EditValueChanged += (_, _) => PintarOtorgados();
        // Changing fires first and can cancel the switch when the user backs out of saving;
        // Changed then loads the chosen bundle.
        _luePaquete.EditValueChanging += LuePaquete_EditValueChanging;
        _luePaquete.EditValueChanged += LuePaquete_EditValueChanged;
        _txtCodigo.KeyDown += TxtCodigo_KeyDown;
        _slueArticulo.EditValueChanged += SlueArticulo_EditValueChanged;
        _view.CellValueChanged += View_CellValueChanged;
        _view.RowCellStyle += View_RowCellStyle;
        _view.CustomColumnDisplayText += View_CustomColumnDisplayText;
        // Delete removes the focused row only when no cell is being edited, so Delete inside an
        // editor still erases typed text.
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete && !_view.IsEditing)
            {
                QuitarArticulo();
                e.Handled = true;
            }
        };
        // First pass over the empty table paints the band with zero totals before Load runs.
        Recalcular();
    }

    // ----------------------------------------------------------- carga --

    private void FrmPaquetes_Load(object? sender, EventArgs e)
    {
        // Captured before anything can replace it with an error or read-only text.
        _ayudaOriginal = lblAyuda.Text;
        try
        {
            // All configuration and catalog reads share one try: if any of them fails, the whole
            // screen is disabled and _listo stays false.
            ComboSchemaHelper.AsegurarTablas();
            _usuario = AlcancePromocionesRepo.UsuarioActual();
            _verCostos = CostosVisibles.Permitido();
            _metodo = MetodoUtilidadConfig.Metodo;
            _minimo = MargenMinimoConfig.MargenMinimoPct;
            _modo = MargenMinimoConfig.ModoOferta;
            _caja = new ImpuestosCaja(ImpuestosCajaConfig.PrendidosPorOmision(), ImpuestosCajaConfig.UsaIva(), ImpuestosCajaConfig.UsaIeps());
            // The search list binds by article id, which SlueArticulo_EditValueChanged passes on
            // to Agregar.
            _slueArticulo.Properties.DataSource = PaqueteService.CatalogoArticulos();
            _slueArticulo.Properties.ValueMember = "IdArticulo";
            _slueArticulo.Properties.DisplayMember = "Nombre";
        }
        catch (Exception ex)
        {
            // The folio returned by the error dialog is repeated in the help label so the user can
            // quote it.
            var folio = ErroresUi.Mostrar(this, "FrmPaquetes.Load",
                "No se pudo preparar la pantalla de paquetes; no se cambió nada.", ex);
            foreach (Control cuerpo in new Control[] { barra, raiz })
                cuerpo.Enabled = false;
            lblAyuda.Text = $"No se pudo leer la configuración (folio {folio}). Cierre la pantalla y vuelva a abrirla.";
            return;
        }
        // Sin permiso de ver costos, las columnas de costo y margen se quitan de la vista.
        if (!_verCostos)
        {
            foreach (GridColumn columna in new[] { colCosto, colMargenActual, colMargenPaquete })
                _view.Columns.Remove(columna);
        }
        else
        {
            // Both margin captions name the configured margin base, so the percentages can be read
            // correctly.
            var nombreMetodo = MargenBase.Nombre(_metodo);
            colMargenActual.Caption = $"Margen actual ({nombreMetodo})";
            colMargenPaquete.Caption = $"Margen en el paquete ({nombreMetodo})";
        }
        // _listo goes true before the list is filled; RecargarLista and Limpiar each raise
        // _cargando themselves, so the picker handlers ignore the filling.
        _listo = true;
        RecargarLista();
        Limpiar();
    }

    /// <summary>
    /// Recarga la lista de la parte de arriba y deja al usuario en el paquete que estaba capturando.
    /// </summary>
    private void RecargarLista()
    {
        DataTable lista;
        try
        {
            lista = PaqueteService.ListarPaquetes();
            // Narrows the list to the bundles the current user may see, matched by IdCombo.
            AlcancePromocionesRepo.AcotarLista(lista, "IdCombo",
                AlcancePromocionesRepo.Propiedades(TablaAlcance.Combos, _usuario));
        }
        catch (Exception ex)
        {
            // On failure an empty list with the two bound columns keeps the picker usable,
            // offering only the new-bundle state.
            lista = new DataTable();
            lista.Columns.Add("IdCombo", typeof(int));
            lista.Columns.Add("Nombre", typeof(string));
            ErroresUi.Mostrar(this, "FrmPaquetes.RecargarLista", "No se pudo leer la lista de paquetes.", ex);
        }
        // Solo actualiza la barra de arriba sin limpiar la captura abierta.
        var cargandoOriginal = _cargando;
        _cargando = true;
        try
        {
            // The current selection is kept and restored after rebinding so the open capture stays
            // selected; with _cargando raised, the picker handlers ignore both changes.
            var actual = _luePaquete.EditValue;
            _luePaquete.Properties.DataSource = lista;
            _luePaquete.Properties.DisplayMember = "Nombre";
            _luePaquete.Properties.ValueMember = "IdCombo";
            _luePaquete.Properties.Columns.Clear();
            _luePaquete.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Nombre", 220));
            // When the list marks read-only bundles, a display column Acceso is derived from it;
            // the derivation is skipped when the list already has that column.
            if (lista.Columns.Contains("SoloLectura"))
            {
                if (!lista.Columns.Contains("Acceso"))
                {
                    lista.Columns.Add("Acceso", typeof(string));
                    foreach (DataRow r in lista.Rows)
                    {
                        var solo = r["SoloLectura"];
                        // SoloLectura may arrive as bool or as a number: non-zero counts as
                        // read-only and DBNull as editable, so 1 shows 'Solo consulta' and 0 an
                        // empty cell.
                        var soloLectura = solo is bool bol ? bol : solo != DBNull.Value && Convert.ToInt32(solo ?? 0) != 0;
                        r["Acceso"] = soloLectura ? "Solo consulta" : string.Empty;
                    }
                }
                _luePaquete.Properties.Columns.Add(new LookUpColumnInfo("Acceso", "Acceso", 90));
            }
            _luePaquete.EditValue = actual;
        }
        finally { _cargando = cargandoOriginal; }
        // Clears the flag left by a save made while switching bundles.
        _listaPendiente = false;
    }

    /// <summary>
    /// Antes de cambiar de paquete: si hay cambios sin guardar se ofrece guardarlos, y solo si se
    /// guardan bien se deja ir. Cancelar se queda donde estaba.
    /// </summary>
    private void LuePaquete_EditValueChanging(object? sender, ChangingEventArgs e)
    {
        // Changes made by code while filling, and any change before Load is done, pass without
        // asking.
        if (_cargando || !_listo)
            return;
        // desdeCambio true makes a save defer the list reload, because the picker is in the middle
        // of changing value.
        if (!PuedeDejarElPaquete(true))
            e.Cancel = true;
    }

    private void LuePaquete_EditValueChanged(object? sender, EventArgs e)
    {
        if (_cargando || !_listo)
            return;
        // Un id nulo es paquete nuevo.
        if (_luePaquete.EditValue is int id && id > 0)
            CargarPaquete(id);
        else
            Limpiar();
        // A save made while leaving the previous bundle set _listaPendiente; the reload happens
        // only now that the new value is in place.
        if (_listaPendiente)
            RecargarLista();
    }

    /// <summary>Combo nuevo, con el alcance que corresponde a quien lo captura.</summary>
    private void Limpiar()
    {
        // Raised while filling so the check, date, picker and grid handlers ignore half-set
        // values.
        _cargando = true;
        try
        {
            _idPaquete = 0;
            _vecesUsada = 0;
            // A null picker value is the new-bundle state, shown with the picker's null text.
            _luePaquete.EditValue = null;
            _txtNombre.Text = string.Empty;
            _chkActivo.Checked = true;
            _chkVigencia.Checked = false;
            // Default dates are today and one month later; they take effect only if Tiene vigencia
            // gets checked.
            _dtIni.EditValue = HorarioSistema.Ahora().Date;
            _dtFin.EditValue = HorarioSistema.Ahora().Date.AddMonths(1);
            _spnPorTicket.Value = 0;
            _spnMaximo.Value = 0;
            // A new bundle starts with the stores the user's scope allows; levels start empty,
            // meaning all.
            _tiendas = AlcancePromocion.AlcanceInicial(_usuario).Tiendas.ToList();
            _niveles = new List<int>();
            _dt.Rows.Clear();
            // Clearing the cache with the rows keeps names and margins of the previous bundle's
            // articles out of the new one.
            _articulos.Clear();
            _txtCodigo.Text = string.Empty;
        }
        finally { _cargando = false; }

        // A catalog-wide restriction comes first; otherwise the user's permission to create
        // bundles decides read-only.
        _motivoSoloLectura = SiempreLocalTienda.MotivoCatalogo()
            ?? AlcancePromocion.MotivoParaCrear(_usuario, TextoPromocion.Paquete);
        AplicarSoloLectura();
        PintarAlcance();
        PintarOtorgados();
        Recalcular();
        // Fingerprint taken after all painting, so an untouched new bundle compares equal and
        // leaving it asks nothing.
        _huella = Huella();
    }

    private void CargarPaquete(int id)
    {
        PaqueteInfo? info;
        try
        {
            info = PaqueteService.CargarPaquete(id);
        }
        catch (Exception ex)
        {
            // A read error leaves a blank new bundle rather than a half-filled screen.
            ErroresUi.Mostrar(this, "FrmPaquetes.CargarPaquete", "No se pudo abrir el paquete elegido.",
                ex, $"paquete {id}");
            Limpiar();
            return;
        }
        // Null means the bundle no longer exists; the list is reloaded so it drops out of the
        // picker.
        if (info == null)
        {
            Aviso("No se pudo abrir el paquete elegido: ya no existe. Elíjalo de nuevo.");
            Limpiar();
            RecargarLista();
            return;
        }
        // Scope is classified from the bundle's stores; a bundle the user may not see is refused
        // and the screen falls back to a new one.
        var alcance = AlcancePromocion.Clasificar(_usuario, info.Tiendas, null);
        if (!AlcancePromocion.SeEnsena(alcance))
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(this, AlcancePromocion.MotivoParaCambiar(_usuario, TextoPromocion.Paquete, alcance),
                "Paquetes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Limpiar();
            return;
        }

        _cargando = true;
        try
        {
            _idPaquete = id;
            _vecesUsada = info.VecesUsada;
            _txtNombre.Text = info.Nombre;
            _chkActivo.Checked = info.Activo;
            _chkVigencia.Checked = info.TieneVigencia;
            _dtIni.EditValue = info.FechaInicio ?? HorarioSistema.Ahora().Date;
            _dtFin.EditValue = info.FechaFin ?? HorarioSistema.Ahora().Date.AddMonths(1);
            _spnPorTicket.Value = info.LimitePorTicket ?? 0;
            _spnMaximo.Value = info.CantidadLimite ?? 0;
            _tiendas = info.Tiendas.ToList();
            // Levels are set before LeerArticulos because NivelComparacion, derived from them,
            // picks the price level the catalog read uses.
            _niveles = info.Niveles.ToList();
            _dt.Rows.Clear();
            _articulos.Clear();

            // Precio, impuestos y costo se leen de nuevo, con el nivel del alcance ya cargado.
            LeerArticulos(info.Miembros.Select(m => (m.IdArticulo, m.Cantidad)).ToList());
            // Rows take the saved per-piece bundle price; the current price stays DBNull until
            // Recalcular fills it from the fresh catalog read.
            foreach (var miembro in info.Miembros)
                _dt.Rows.Add(miembro.IdArticulo, TextoArticulo(miembro.IdArticulo), miembro.Cantidad,
                    DBNull.Value, miembro.PrecioConImpuestos);
        }
        finally { _cargando = false; }

        // Same priority as for a new bundle, but the check is the user's permission to change a
        // bundle with this scope.
        _motivoSoloLectura = SiempreLocalTienda.MotivoCatalogo()
            ?? AlcancePromocion.MotivoParaCambiar(_usuario, TextoPromocion.Paquete, alcance);
        AplicarSoloLectura();
        PintarAlcance();
        PintarOtorgados();
        Recalcular();
        _huella = Huella();
    }

    /// <summary>
    /// Enables or disables every editing control together with the grid's editability; the bundle
    /// picker and New are not in the list, so the user can still move on.
    /// </summary>
    private void AplicarSoloLectura()
    {
        var puedeEscribir = _motivoSoloLectura == null;
        foreach (Control control in new Control[] { _txtNombre, _chkActivo, _chkVigencia, _spnPorTicket,
            _spnMaximo, btnDondeAplica, _spnPrecioPaquete, _txtCodigo, _slueArticulo, btnQuitarArticulo, btnGuardar, btnEliminar })
        {
            control.Enabled = puedeEscribir;
        }
        _view.OptionsBehavior.Editable = puedeEscribir;
        // Writable screens let the dates follow the validity check; read-only ones force both
        // dates off regardless of it.
        if (puedeEscribir)
            AplicarVigencia();
        else
            _dtIni.Enabled = _dtFin.Enabled = false;
        lblAyuda.Text = puedeEscribir ? _ayudaOriginal : "Solo consulta. " + _motivoSoloLectura;
    }

    private void AplicarVigencia()
    {
        _dtIni.Enabled = _dtFin.Enabled = _chkVigencia.Checked && _motivoSoloLectura == null;
    }

    // ----------------------------------------------------------- alcance --

    private int NivelComparacion => _niveles.Count > 0 ? _niveles.Min() : 1;

    /// <summary>
    /// Scope summary, e.g. stores [4,7] with levels [3,2] read 'En 2 tienda(s) · niveles 2, 3 ·
    /// precio actual del nivel 2'; empty lists read as all, and the level falls back to 1.
    /// </summary>
    private void PintarAlcance()
    {
        var quienes = _tiendas.Count == 0 ? "En todas las tiendas" : $"En {_tiendas.Count} tienda(s)";
        var niveles = _niveles.Count == 0 ? "todos los niveles de precio"
            : "niveles " + string.Join(", ", _niveles.OrderBy(n => n));
        lblDondeAplica.Text = $"{quienes} · {niveles} · precio actual del nivel {NivelComparacion}";
    }

    /// <summary>
    /// A never-used new bundle shows only what remains (max 10 gives 'quedan 10', max 0 nothing);
    /// otherwise grants are shown too, e.g. 4 of 10 gives 'otorgados 4 · quedan 6'. Remaining never
    /// drops below 0, and max 0 means no limit, so only grants show.
    /// </summary>
    private void PintarOtorgados()
    {
        var maximo = Convert.ToInt32(_spnMaximo.Value);
        lblOtorgados.Text = _idPaquete <= 0 && _vecesUsada == 0 ? maximo > 0 ? $"quedan {maximo}" : string.Empty :
            maximo > 0 ? $"otorgados {_vecesUsada} · quedan {Math.Max(0, maximo - _vecesUsada)}" : $"otorgados {_vecesUsada}";
    }

    /// <summary>
    /// Lee del catálogo —con el nivel de comparación— el precio, los impuestos y el costo de los
    /// artículos y los guarda en la cache.
    /// </summary>
    /// <returns>False solo si la base no respondió: el llamador deja la grilla como estaba.</returns>
    private bool LeerArticulos(IReadOnlyCollection<(int IdArticulo, decimal Cantidad)> ids)
    {
        try
        {
            // Results are merged into the cache by id, so rows not in ids keep their previous
            // data, and an id the catalog does not return keeps whatever the cache had.
            foreach (var a in PaqueteService.LeerArticulos(ids, NivelComparacion, _verCostos))
                _articulos[a.IdArticulo] = a;
            return true;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPaquetes.LeerArticulos", "No se pudieron leer el precio, los impuestos o el costo de los artículos; la tabla no se actualizó.", ex);
            return false;
        }
    }

    /// <summary>Clave + nombre; sin clave, el nombre; si el artículo ya no está en la cache, el id, para que la línea se pueda quitar.</summary>
    private string TextoArticulo(int id)
    {
        if (!_articulos.TryGetValue(id, out var articulo))
            return $"Artículo {id} (no se encontró)";
        // An empty code gives the name alone; otherwise the text is code, a middle dot and the
        // name, e.g. 'A12 · Name'.
        if (articulo.Clave.Length <= 0)
            return articulo.Nombre;
        return articulo.Clave + " · " + articulo.Nombre;
    }

    /// <summary>Nombre corto para mensajes; si falta, «artículo 123».</summary>
    private string NombreArticulo(int id)
    {
        return _articulos.TryGetValue(id, out var articulo) && articulo.Nombre.Length > 0
            ? articulo.Nombre : $"artículo {id}";
    }

    // -------------------------------------------------------- artículos --

    /// <summary>
    /// Agrega una línea con cantidad 1 y el precio sugerido = precio actual del nivel de
    /// comparación. Si el artículo ya venía en el paquete, no duplica: enfoca la línea para que
    /// se suban las piezas.
    /// </summary>
    private void Agregar(int id)
    {
        // Read-only screens and non-positive ids are ignored silently, since both the code box and
        // the search list funnel here.
        if (_motivoSoloLectura != null || id <= 0)
            return;
        // Duplicates are found by id over all rows; the existing row is focused instead of adding
        // a second one.
        var existente = _dt.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToInt32(r["IdArticulo"]) == id);
        if (existente != null)
        {
            _view.FocusedRowHandle = _view.GetRowHandle(_dt.Rows.IndexOf(existente));
            Aviso($"«{NombreArticulo(id)}» ya está en el paquete: cambie su cantidad en la tabla.");
            return;
        }
        // A failed catalog read has already shown its error, so nothing more is said; a successful
        // read that lacks the id means the article does not exist.
        if (!LeerArticulos(new[] { (id, 1m) }))
            return;
        if (!_articulos.TryGetValue(id, out var articulo))
        {
            Aviso("No se encontró ese artículo.");
            return;
        }
        // El precio sugerido sale del mismo cálculo de margen que usa la tabla.
        var sugerido = PaqueteMargen.Calcular(articulo.PrecioLista, 0m, articulo.Costo, articulo.Fiscal,
            _caja, _metodo, _minimo, _verCostos);

        // The bundle price starts at the current price with taxes (0 when there is none), so a new
        // row shows no discount until edited.
        _dt.Rows.Add(id, TextoArticulo(id), 1m, DBNull.Value, sugerido.PrecioActualConImpuestos ?? 0m);
        Recalcular();
        // Focus jumps to the new row's bundle price cell, ready to type the discounted price.
        _view.FocusedRowHandle = _view.GetRowHandle(_dt.Rows.Count - 1);
        _view.FocusedColumn = colPrecioPaquete;
    }

    /// <summary>La clave o el código escaneado acaba con Enter: lo busca y lo agrega.</summary>
    private void TxtCodigo_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;
        // Handled and suppressed so an Enter from a scanner is consumed here and goes no further.
        e.Handled = true;
        e.SuppressKeyPress = true;
        var codigo = (_txtCodigo.Text ?? string.Empty).Trim();
        if (codigo.Length == 0)
            return;
        // Only a found, positive id is added, and the box is cleared only then, so an unknown code
        // stays visible for correction.
        var hallado = ArticuloBuscadorPos.Resolver(codigo);
        if (hallado.Encontrado && hallado.IdArticulo > 0)
        {
            Agregar(hallado.IdArticulo);
            _txtCodigo.Text = string.Empty;
        }
        else
        {
            Aviso(hallado.NoEncontradoTexto("No se encontró un artículo con la clave o el código «" + codigo + "». Búsquelo por nombre en la lista de al lado."));
        }
        _txtCodigo.Focus();
    }

    private void SlueArticulo_EditValueChanged(object? sender, EventArgs e)
    {
        // The _cargando check makes the handler skip the reset to null further down.
        if (_cargando || _slueArticulo.EditValue is not int id || id <= 0)
            return;
        Agregar(id);
        // Limpia el buscador después de cada alta.
        _cargando = true;
        try { _slueArticulo.EditValue = null; }
        finally { _cargando = false; }
    }

    private void QuitarArticulo()
    {
        if (_motivoSoloLectura != null)
            return;
        var fila = _view.GetFocusedDataRow();
        if (fila == null)
        {
            Aviso("Elija en la tabla el artículo que quiere quitar.");
            return;
        }
        // The cache entry goes with the row; Agregar never adds an id twice, so no other row uses
        // it.
        _articulos.Remove(Convert.ToInt32(fila["IdArticulo"]));
        _dt.Rows.Remove(fila);
        Recalcular();
    }

    /// <summary>Cantidad y precio de paquete recalculan la fila completa: costo, márgenes, banda y pintura.</summary>
    private void View_CellValueChanged(object? sender, CellValueChangedEventArgs e)
    {
        // Ignores the cell writes made by Recalcular, the price spreading and ExigirPiso, which
        // all raise _cargando while writing.
        if (_cargando || _view.GetDataRow(e.RowHandle) is not { } fila)
            return;
        // Un cambio de cantidad vuelve a leer los datos del catálogo antes de recalcular.
        if (e.Column == colCantidad)
        {
            var id = Convert.ToInt32(fila["IdArticulo"]);
            // If the read fails, Recalcular still runs with the older cached data for that
            // article.
            LeerArticulos(new[] { (id, ReadAmount(fila["Cantidad"])) });
        }
        Recalcular();
    }

    /// <summary>Repinta lo derivado de la tabla y arma el resumen: la banda de totales y la nota de abajo.</summary>
    private void Recalcular()
    {
        // Per-row results are collected for the summary; the three name lists feed the warning
        // label.
        var calculos = new List<(decimal Cantidad, RenglonPaquete Renglon)>();
        var bajoCosto = new List<string>();
        var bajoMinimo = new List<string>();
        var masCaros = new List<string>();
        // The previous value is restored rather than cleared, so a call made while filling leaves
        // _cargando raised for its caller.
        var cargandoOriginal = _cargando;
        _cargando = true;
        // BeginDataUpdate batches all the cell writes below into one grid refresh.
        _view.BeginDataUpdate();
        try
        {
            foreach (DataRow fila in _dt.Rows)
            {
                var id = Convert.ToInt32(fila["IdArticulo"]);
                var cantidad = ReadAmount(fila["Cantidad"]);
                var precioPaquete = ReadAmount(fila["PrecioPaquete"]);
                // A missing article passes nulls for price and cost and default fiscal data into
                // the calculation, and the empty cells then show 'sin precio' or 'sin costo'.
                _articulos.TryGetValue(id, out var articulo);
                var renglon = PaqueteMargen.Calcular(articulo?.PrecioLista, precioPaquete, articulo?.Costo,
                    articulo?.Fiscal ?? default, _caja, _metodo, _minimo, _verCostos);
                fila["Articulo"] = TextoArticulo(id);
                // Nulls become DBNull so the display handler can label the empty cells and
                // MotivoParaRepartir can find rows without a price.
                fila["PrecioActual"] = (object?)renglon.PrecioActualConImpuestos ?? DBNull.Value;
                fila["Costo"] = (object?)renglon.Costo ?? DBNull.Value;
                fila["MargenActual"] = MargenTexto(renglon.MargenActualPct, renglon.Costo, renglon.PrecioActualSinImpuestos);
                // The bundle margin is measured only when a bundle price was captured; 0 or empty
                // shows 'sin precio'.
                fila["MargenPaquete"] = MargenTexto(renglon.MargenPaquetePct, renglon.Costo,
                    precioPaquete > 0 ? renglon.PrecioPaqueteSinImpuestos : null);
                fila["Juicio"] = (int)renglon.Juicio;
                fila["Motivo"] = renglon.Motivo;

                calculos.Add((cantidad, renglon));
                var nombre = NombreArticulo(id);
                if (renglon.Juicio == JuicioMargen.BajoCosto)
                    bajoCosto.Add(nombre);
                else if (renglon.Juicio == JuicioMargen.BajoMinimo)
                    bajoMinimo.Add(nombre);
                // A row whose bundle price with taxes is above its current price is listed with
                // that current price, e.g. 'Name ($25.00)'; rows without either price are skipped.
                if (renglon.PrecioActualConImpuestos is { } precioVigente && precioPaquete > 0
                    && renglon.PrecioPaqueteConImpuestos > precioVigente)
                {
                    masCaros.Add(nombre + " (" + Dinero(precioVigente) + ")");
                }
            }
        }
        finally
        {
            _view.EndDataUpdate();
            _cargando = cargandoOriginal;
        }

        // The summary covers every row, including those without cost; PintarResumen decides from
        // that what to show.
        PintarResumen(PaqueteMargen.Resumir(calculos, _metodo), calculos);
        PintarAviso(bajoCosto, bajoMinimo, masCaros);
    }

    /// <summary>Margen en la celda: el número en la base de la compañía, o el motivo cuando no sale.</summary>
    private string MargenTexto(decimal? pct, decimal? costo, decimal? baseSinImpuestos)
    {
        // Checks run from the most basic missing piece: no permission gives empty, then missing
        // cost, then a base price of zero or null, then a missing percentage; 12.3 gives '12.30
        // %'.
        if (!_verCostos)
            return string.Empty;
        if (costo is not decimal)
            return "sin costo";
        if (baseSinImpuestos is not > 0m)
            return "sin precio";
        return pct is not decimal p ? "sin dato" : p.ToString("0.00", Inv) + " %";
    }

    /// <summary>
    /// La banda de totales. «Precio normal», «El cliente paga» y «Ahorra» se pintan siempre; el margen
    /// del paquete solo para quien puede ver costos.
    /// </summary>
    private void PintarResumen(ResumenPaquete res, IReadOnlyList<(decimal Cantidad, RenglonPaquete Renglon)> renglones)
    {
        // Pieces add the quantities, fractions included, so 2 and 0.5 read '2.5 pieza(s)'.
        var piezas = renglones.Sum(r => r.Cantidad);
        var tarjetas = new List<TarjetaBanda>
        {
            new("Precio normal", Dinero(res.PrecioNormal), "lo que pagaría sin el paquete"),
            new("El cliente paga", Dinero(res.ElClientePaga),
                $"{renglones.Count} artículo(s), {piezas.ToString("#,##0.###", Inv)} pieza(s)"
                + (_caja.Prendidos ? string.Empty : " · sin impuestos, como cobra esta caja")),
            new("Ahorra", Dinero(res.Ahorro), res.AhorroPct is decimal a ? a.ToString("0.00", Inv) + " % menos" : "sin precio normal para comparar"),
        };
        if (_verCostos)
        {
            // El margen del paquete solo se juzga si cada artículo trae costo.
            var todosConCosto = renglones.Count > 0 && renglones.All(r => r.Renglon.Costo is decimal);
            // Without a percentage the value reads 'sin costo', and the subtitle tells a missing
            // normal price apart from a missing cost.
            var margen = res.MargenPaquetePct is decimal m ? m.ToString("0.00", Inv) + " %" : "sin costo";
            var antes = res.MargenAntesPct is decimal antesPct
                ? "antes " + antesPct.ToString("0.00", Inv) + " %"
                : todosConCosto ? "sin precio normal para comparar" : "un artículo no tiene costo: no se puede medir";
            tarjetas.Add(new("Margen del paquete", margen, antes, JuicioDelPaquete(renglones, todosConCosto)));
        }
        banda.MostrarEstado(tarjetas);
        // The captured total, rounded to cents, becomes the reference that AplicarPrecioDelPaquete
        // compares a typed total against.
        _precioDelPaquete = SumaCapturada();
        MostrarPrecioDelPaquete();
    }

    /// <summary>Color de la tarjeta del margen: el juicio del conjunto, una vez medido todo el paquete.</summary>
    private System.Drawing.Color? JuicioDelPaquete(IReadOnlyList<(decimal Cantidad, RenglonPaquete Renglon)> renglones, bool todosConCosto)
    {
        // No color unless every row has a cost, so a partial cost sum never colors the card.
        if (!todosConCosto)
            return null;
        // Totals are quantity-weighted and without taxes, e.g. 2 × 40 + 1 × 20 = 100 in the bundle
        // against costs 2 × 30 + 1 × 25 = 85.
        var paquete = renglones.Sum(r => r.Cantidad * r.Renglon.PrecioPaqueteSinImpuestos);
        var costo = renglones.Sum(r => r.Cantidad * r.Renglon.Costo!.Value);
        // Zero or negative totals leave the card uncolored.
        if (paquete <= 0 || costo <= 0)
            return null;
        // Below cost is judged here directly; only otherwise is the minimum rule asked, and a
        // minimum failure gives the alert color.
        if (paquete < costo)
            return ColorSemantico.Malo;
        var conjunto = MargenMinimoRegla.Evaluar(paquete, costo, _minimo, string.Empty, true, _metodo);
        return conjunto.Veredicto == VeredictoMargen.BajoMinimo ? ColorSemantico.Alerta : null;
    }

    private void PintarAviso(IReadOnlyList<string> bajoCosto, IReadOnlyList<string> bajoMinimo, IReadOnlyList<string> masCaros)
    {
        var lineas = new List<string>();
        // Up to three sentences, joined with two spaces; the minimum shows with up to two
        // decimals, so 15 reads '15' and 15.5 reads '15.5'. The bad tone is used when any row is
        // below cost, the alert tone otherwise.
        if (bajoCosto.Count > 0)
            lineas.Add("Debajo de su costo: " + string.Join(", ", bajoCosto) + ".");
        if (bajoMinimo.Count > 0)
            lineas.Add("Debajo de la utilidad mínima (" + _minimo.ToString("0.##", Inv) + " %): " + string.Join(", ", bajoMinimo) + ".");
        if (masCaros.Count > 0)
            lineas.Add("Más caro que su precio normal —la caja cobra el normal—: " + string.Join(", ", masCaros) + ".");
        // When there is nothing to say the label is hidden, and its old text and colors stay
        // unseen.
        lblAviso.Visible = lineas.Count > 0;
        if (lineas.Count == 0)
            return;
        lblAviso.Text = string.Join("  ", lineas);
        var (fondo, tinta) = ColorSemantico.Suave(bajoCosto.Count > 0 ? ColorSemantico.Malo : ColorSemantico.Alerta);
        lblAviso.Appearance.BackColor = fondo;
        lblAviso.Appearance.ForeColor = tinta;
        // UseBackColor and UseForeColor must be on for the label to apply the colors just
        // assigned.
        lblAviso.Appearance.Options.UseBackColor = true;
        lblAviso.Appearance.Options.UseForeColor = true;
    }

    /// <summary>El precio del paquete y el margen de la celda se pintan del mismo juicio.</summary>
    private void View_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        // Only the bundle price and bundle margin cells are tinted; rows without a verdict or with
        // an acceptable one keep the default style.
        if (e.Column != colPrecioPaquete && e.Column != colMargenPaquete)
            return;
        if (_view.GetDataRow(e.RowHandle) is not { } fila || fila["Juicio"] == DBNull.Value)
            return;
        var juicio = (JuicioMargen)Convert.ToInt32(fila["Juicio"]);
        if (juicio != JuicioMargen.BajoCosto && juicio != JuicioMargen.BajoMinimo)
            return;
        var (fondo, tinta) = ColorSemantico.Suave(juicio == JuicioMargen.BajoCosto ? ColorSemantico.Malo : ColorSemantico.Alerta);
        e.Appearance.BackColor = fondo;
        e.Appearance.ForeColor = tinta;
    }

    /// <summary>Una celda vacía de precio o costo dice por qué está vacía.</summary>
    private void View_CustomColumnDisplayText(object? sender, CustomColumnDisplayTextEventArgs e)
    {
        // Only the shown text changes; the table keeps DBNull, which MotivoParaRepartir relies on
        // to find rows without price.
        if (e.Value is not (null or DBNull))
            return;
        if (e.Column == colPrecioActual)
            e.DisplayText = "sin precio";
        else if (e.Column == colCosto)
            e.DisplayText = "sin costo";
    }

    /// <summary>
    /// Guarda el paquete tras validar el juego, el alcance y la utilidad mínima, y confirma al usuario.
    /// </summary>
    private bool Guardar(bool desdeCambio = false)
    {
        // Commits the cell being edited so validation and the fingerprint see its value.
        _view.CloseEditor();
        _view.UpdateCurrentRow();
        if (_motivoSoloLectura != null)
        {
            Aviso(_motivoSoloLectura);
            return false;
        }
        // A typed but unapplied total is spread first; if spreading is refused, the save stops
        // with the rows as they were.
        if (!AplicarPrecioDelPaquete())
            return false;
        // Checks run in order: name and members, scope, then the minimum margin; the first failure
        // is shown and nothing is written.
        var motivo = PaqueteJuego.MotivoParaGuardar(_txtNombre.Text, Miembros(), _chkVigencia.Checked,
            _dtIni.EditValue as DateTime?, _dtFin.EditValue as DateTime?, NombreArticulo);
        if (motivo != null)
        {
            Aviso(motivo);
            return false;
        }
        var noPuedeTomar = AlcancePromocion.MotivoParaGuardar(_usuario, TextoPromocion.Paquete, _tiendas);
        if (noPuedeTomar != null)
        {
            Aviso(noPuedeTomar);
            return false;
        }
        // In Reducir mode this can raise bundle prices, which is why Miembros() is built after it.
        if (!ExigirPiso())
            return false;

        // Dates are stored only with validity on, and limits of 0 are stored as null, meaning no
        // limit.
        var info = new PaqueteInfo
        {
            IdPaquete = _idPaquete,
            Nombre = _txtNombre.Text.Trim(),
            Activo = _chkActivo.Checked,
            TieneVigencia = _chkVigencia.Checked,
            FechaInicio = _chkVigencia.Checked ? _dtIni.EditValue as DateTime? : null,
            FechaFin = _chkVigencia.Checked ? _dtFin.EditValue as DateTime? : null,
            LimitePorTicket = _spnPorTicket.Value > 0 ? Convert.ToInt32(_spnPorTicket.Value) : null,
            CantidadLimite = _spnMaximo.Value > 0 ? Convert.ToInt32(_spnMaximo.Value) : null,
            Miembros = Miembros(),
            Tiendas = _tiendas.ToList(),
            Niveles = _niveles.ToList(),
        };
        try
        {
            _idPaquete = PaqueteService.GuardarPaquete(info, _usuario);
        }
        catch (InvalidOperationException inv)
        {
            // An InvalidOperationException carries a message for the user; any other exception is
            // reported as an error together with the bundle name.
            Aviso(inv.Message);
            return false;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPaquetes.Guardar", "No se pudo guardar el paquete; no se cambió nada en la base.", ex, info.Nombre);
            return false;
        }
        // Lo que está en pantalla es lo guardado. Desde un cambio de paquete la lista se recarga
        // después; si no, se recarga ya y se deja seleccionado el paquete.
        _huella = Huella();
        if (desdeCambio)
        {
            // While switching, the reload waits for LuePaquete_EditValueChanged, which runs once
            // the new value is in place.
            _listaPendiente = true;
        }
        else
        {
            RecargarLista();
            _cargando = true;
            // Selects the saved bundle, whose id a new one only now has, without the picker
            // handlers reloading the screen.
            try { _luePaquete.EditValue = _idPaquete; }
            finally { _cargando = false; }
            // Repainted because _idPaquete may have gone from 0 to a real id, which changes the
            // label's form.
            PintarOtorgados();
        }
        DevExpress.XtraEditors.XtraMessageBox.Show(this, $"Paquete «{info.Nombre}» guardado.", "Paquetes",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    /// <summary>
    /// Revisa la utilidad mínima de la empresa antes de guardar. Según el modo configurado sube al
    /// piso los artículos que quedan debajo, se niega a guardar o pide confirmación.
    /// Devuelve false cuando no se cumplió y el paquete no se guarda.
    /// </summary>
    private bool ExigirPiso()
    {
        // A minimum of 0 or less means no floor is configured.
        if (_minimo <= 0)
            return true;
        if (!_verCostos)
        {
            // Sin costos no se puede medir el margen: salvo en el modo que no cambia precios, se avisa
            // y no se guarda.
            if (_modo == ModoOfertaBajoCosto.Avisar)
                return true;
            // The message names the configured mode by its enum name.
            Aviso("La utilidad mínima de la empresa ("
                + _minimo.ToString("0.##", Inv) + " %) está en «" + _modo + "», y revisarla necesita ver "
                + "los costos (permiso «Ver costos»). Pida a quien lo tenga que guarde este paquete.");
            return false;
        }
        // Rows below the floor are those whose verdict from the last Recalcular is below cost or
        // below the minimum.
        var bajoPiso = _dt.Rows.Cast<DataRow>()
            .Where(r => r["Juicio"] is int juicio
                        && (JuicioMargen)juicio is JuicioMargen.BajoCosto or JuicioMargen.BajoMinimo)
            .ToList();
        if (bajoPiso.Count == 0)
            return true;
        var minimoTexto = _minimo.ToString("0.##", Inv) + " %";
        var lineas = string.Join("\n", bajoPiso.Select(r =>
            $"  • {NombreArticulo(Convert.ToInt32(r["IdArticulo"]))}: {Dinero(ReadAmount(r["PrecioPaquete"]))}, margen {r["MargenPaquete"]}"));
        // Reducir raises, Bloquear refuses, and any other mode asks Yes or No and saves only on
        // Yes.
        switch (_modo)
        {
            case ModoOfertaBajoCosto.Reducir:
                var ajustados = new List<string>();
                _cargando = true;
                try
                {
                    foreach (var r in bajoPiso)
                    {
                        var id = Convert.ToInt32(r["IdArticulo"]);
                        // Rows without a cached article or without cost cannot be raised and stay
                        // as they are; the save still goes on in this mode.
                        if (!_articulos.TryGetValue(id, out var art) || art.Costo is not decimal costo)
                            continue;
                        // The minimum price with taxes comes from cost, floor and the article's
                        // taxes; rows already at or above it, or with no computable minimum, are
                        // left alone.
                        var minimoConImpuestos = PaqueteMargen.PrecioMinimoConImpuestos(costo, _minimo, art.Fiscal, _caja);
                        var actual = ReadAmount(r["PrecioPaquete"]);
                        if (minimoConImpuestos is not decimal minimo || actual >= minimo)
                            continue;
                        // Written with _cargando raised so CellValueChanged does not recalculate
                        // per row; one Recalcular follows.
                        r["PrecioPaquete"] = minimo;
                        ajustados.Add($"  • {NombreArticulo(id)}: de {Dinero(actual)} a {Dinero(minimo)}");
                    }
                }
                finally { _cargando = false; }
                Recalcular();
                if (ajustados.Count > 0)
                    XtraMessageBox.Show(this,
                        "Para cumplir la utilidad mínima de la empresa (" + minimoTexto + ") se subió el precio en el paquete de:\n"
                        + string.Join("\n", ajustados),
                        "Paquetes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // True even when no row could be raised.
                return true;
            case ModoOfertaBajoCosto.Bloquear:
                Aviso("No se guardó: la utilidad mínima de la empresa es " + minimoTexto
                    + " y estos artículos quedan debajo:\n" + lineas + "\n\nSuba su precio en el paquete.");
                return false;
            default:
                return XtraMessageBox.Show(this,
                    $"Estos artículos quedan debajo de la utilidad mínima de la empresa ({minimoTexto}):\n{lineas}\n\n"
                    + "¿Desea guardar el paquete así?",
                    "Paquetes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }
    }

    /// <summary>
    /// Borra el paquete abierto. Confirma y deja en blanco.
    /// </summary>
    private void Eliminar()
    {
        if (_motivoSoloLectura != null)
        {
            Aviso(_motivoSoloLectura);
            return;
        }
        // A new bundle has nothing stored to delete.
        if (_idPaquete <= 0)
        {
            Aviso("Elija el paquete que quiere eliminar.");
            return;
        }
        if (XtraMessageBox.Show(this, "¿Desea eliminar el paquete «" + _txtNombre.Text.Trim() + "»?",
                "Paquetes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            PaqueteService.EliminarPaquete(_idPaquete, _usuario);
        }
        catch (InvalidOperationException inv)
        {
            Aviso(inv.Message);
            return;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmPaquetes.Eliminar", "No se pudo eliminar el paquete; no se cambió nada en la base.", ex, $"paquete {_idPaquete}");
            return;
        }
        // The list is reloaded before clearing so the deleted bundle leaves the picker; Limpiar
        // then sets the picker to null.
        RecargarLista();
        Limpiar();
    }

    /// <summary>Los renglones de la tabla como miembros del paquete a guardar.</summary>
    private List<MiembroPaquete> Miembros()
    {
        // Each row becomes id, quantity and per-piece bundle price; empty cells count as 0.
        return _dt.Rows.Cast<DataRow>()
            .Select(r => new MiembroPaquete(
                Convert.ToInt32(r["IdArticulo"]),
                ReadAmount(r["Cantidad"]),
                ReadAmount(r["PrecioPaquete"])))
            .ToList();
    }

    /// <summary>Todo lo que se guarda del paquete, sin las cifras derivadas que no se escriben en la base.</summary>
    private string Huella()
    {
        // Dates count only with validity on, and the scope lists are sorted, so editing dates
        // while validity is off or reordering stores does not register as a change.
        var partes = new object?[]
        {
            _txtNombre.Text?.Trim(), _chkActivo.Checked, _chkVigencia.Checked,
            _chkVigencia.Checked ? _dtIni.EditValue : null, _chkVigencia.Checked ? _dtFin.EditValue : null,
            _spnPorTicket.Value, _spnMaximo.Value,
            string.Join(",", _tiendas.OrderBy(x => x)), string.Join(",", _niveles.OrderBy(x => x)),
        };
        // Header fields are joined with '|' and the member part is appended after '#'.
        var cabecera = string.Join("|", partes.Select(HuellaCaptura.Normalizar));
        var detalle = HuellaCaptura.DeRenglones(_dt.Rows.Cast<DataRow>()
            .Select(r => new object?[] { r["IdArticulo"], r["Cantidad"], r["PrecioPaquete"] }));
        return cabecera + "#" + detalle;
    }

    /// <summary>Paquete nuevo, paquete cambiado o cerrar: la misma pregunta antes de que el cambio se pierda.</summary>
    private bool PuedeDejarElPaquete(bool desdeCambio = false)
    {
        // Before Load or on a read-only screen there is nothing to lose, so leaving is allowed.
        if (!_listo || _motivoSoloLectura != null)
            return true;
        _view.CloseEditor();
        _view.UpdateCurrentRow();
        // Primero se asienta el precio tecleado en la barra; si no se puede repartir, no se deja el paquete.
        if (!AplicarPrecioDelPaquete())
            return false;
        // Compared after the pending total is spread, so a typed but unapplied total counts as a
        // change.
        if (Huella() == _huella)
            return true;
        var res = XtraMessageBox.Show(this, "¿Desea guardar los cambios del paquete?", "Paquetes",
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (res == DialogResult.Cancel)
            return false;
        // No discards the edits; Yes leaves only if the save succeeds, so a failed validation
        // keeps the user on the bundle.
        return res != DialogResult.Yes || Guardar(desdeCambio);
    }

    private void FrmPaquetes_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only closes by the user or by the MDI parent ask; other reasons, such as a Windows
        // shutdown, close without asking.
        if (e.CloseReason is not (CloseReason.MdiFormClosing or CloseReason.UserClosing))
            return;
        // Cancel, or a save that fails, keeps the form open.
        if (!PuedeDejarElPaquete(true))
            e.Cancel = true;
    }

    /// <summary>«Dónde aplica…»: tiendas y niveles de precio en que se cobra el paquete.</summary>
    private void DondeAplica()
    {
        if (_motivoSoloLectura != null)
            return;

        // The comparison level is remembered to see whether the new scope changes it, e.g. levels
        // [2,3] to [1] moves it from 2 to 1.
        var nivelAntes = NivelComparacion;
        // Los paquetes no manejan almacenes.
        using var alcance = new FrmAlcanceTiendaAlmacen(_tiendas, null, _niveles, _usuario).SinAlmacenes();
        if (alcance.ShowDialog(this) != DialogResult.OK)
            return;
        _tiendas = alcance.Tiendas.ToList();
        _niveles = alcance.Niveles.ToList();
        PintarAlcance();
        // El precio y el margen de cada fila miden al precio de su nivel: si el de comparación
        // cambió, las filas se releen y se repintan. Sin artículos no hay qué medir.
        if (NivelComparacion != nivelAntes && _dt.Rows.Count > 0)
        {
            // Rereads every row at the new level, then recalculates; bundle prices already
            // captured are kept.
            LeerArticulos(_dt.Rows.Cast<DataRow>()
                .Select(r => (Convert.ToInt32(r["IdArticulo"]), ReadAmount(r["Cantidad"]))).ToList());
            Recalcular();
        }
    }

    // ----------------------------------------------------- precio de paquete --

    private void PrecioPaquete_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter applies the typed total; Escape discards it by rewriting the box with the current
        // sum.
        if (e.KeyCode == Keys.Enter)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            AplicarPrecioDelPaquete();
            return;
        }
        if (e.KeyCode == Keys.Escape)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            MostrarPrecioDelPaquete();
        }
    }

    /// <summary>
    /// Salir de la barra asienta el precio. La tabla se cierra antes de repartir para que la celda que
    /// estaba en edición no reabra un valor viejo después del redondeo.
    /// </summary>
    private void PrecioPaquete_Leave(object? sender, EventArgs e)
        => AplicarPrecioDelPaquete();

    /// <returns>false si el precio se devolvió: la salida que lo pidió se queda donde está.</returns>
    private bool AplicarPrecioDelPaquete()
    {
        // A call that arrives while another is applying, for example a Leave raised when a message
        // box takes focus, returns true at once; nothing happens before Load or after disposal
        // either.
        if (_aplicandoPrecio || !_listo || IsDisposed)
            return true;
        _aplicandoPrecio = true;
        try
        {
            // Pushes text still in the editor into Value before it is read.
            if (_spnPrecioPaquete.IsModified)
                _spnPrecioPaquete.DoValidate();
            // Rounded to cents away from zero, so 99.995 becomes 100.00, before comparing with the
            // current sum.
            var precio = Math.Round(_spnPrecioPaquete.Value, 2, MidpointRounding.AwayFromZero);
            // An unchanged total or a read-only screen only rewrites the box, which also drops any
            // extra typed decimals.
            if (precio == _precioDelPaquete || _motivoSoloLectura != null)
            {
                MostrarPrecioDelPaquete();
                return true;
            }

            _view.CloseEditor();
            _view.UpdateCurrentRow();
            // A refusal restores the box to the current sum and returns false, so the save or
            // leave that triggered it stops.
            var motivo = MotivoParaRepartir(precio);
            if (motivo != null)
            {
                MostrarPrecioDelPaquete();
                Aviso(motivo);
                return false;
            }

            var filas = _dt.Rows.Cast<DataRow>().ToList();
            // Each row passes its quantity and current price; the per-piece prices returned are
            // written back by position, which is why the rows are listed once and indexed.
            var asignados = PaqueteMargen.RepartirTotal(precio,
                filas.Select(r => (ReadAmount(r["Cantidad"]), ReadAmount(r["PrecioActual"]))).ToList());
            var cargandoOriginal = _cargando;
            _cargando = true;
            try
            {
                for (var i = 0; i < filas.Count; i++)
                    filas[i]["PrecioPaquete"] = asignados[i];
            }
            finally { _cargando = cargandoOriginal; }
            Recalcular();
            // Si la suma repartida no cuadra con lo tecleado, se avisa.
            if (_precioDelPaquete != precio)
                Aviso($"Se repartió {Dinero(precio)} y el paquete suma {Dinero(_precioDelPaquete)}: ningún artículo va de una sola pieza, "
                    + "así que el centavo del redondeo no tiene dónde quedar. Ajuste un precio a mano en la tabla si lo necesita exacto.");
            // True even when the sum is off by a cent; the warning above only informs.
            return true;
        }
        finally { _aplicandoPrecio = false; }
    }

    /// <summary>
    /// Checks in order that rows exist, the total is positive, every row has a current price and
    /// the quantity-weighted current sum is above zero; the first failure returns its message, null
    /// means the total can be spread. Quantities 0 and 0 with prices 10 and 20 sum 0 and are
    /// refused.
    /// </summary>
    private string? MotivoParaRepartir(decimal total)
    {
        if (_dt.Rows.Count == 0)
            return "Agregue primero los artículos del paquete; después teclee en «Precio del paquete» lo que pagará el cliente por todos.";
        if (total <= 0)
            return "El precio del paquete tiene que ser mayor que cero. Para dejar de ofrecerlo, desmarque «Activo» o elimínelo.";
        var sinPrecio = _dt.Rows.Cast<DataRow>().Where(r => r["PrecioActual"] == DBNull.Value).ToList();
        if (sinPrecio.Count > 0)
            return "El precio del paquete se reparte en proporción al precio actual de cada artículo, y estos no tienen precio en el nivel con que se compara: "
                + string.Join(", ", sinPrecio.Select(r => NombreArticulo(Convert.ToInt32(r["IdArticulo"]))))
                + ". Capture su precio a mano en la tabla.";
        if (_dt.Rows.Cast<DataRow>().Sum(r => ReadAmount(r["Cantidad"]) * ReadAmount(r["PrecioActual"])) <= 0)
            return "Las cantidades del paquete están en cero: capture cuántas piezas lleva cada artículo antes de repartir el precio.";
        return null;
    }

    /// <summary>
    /// Rewrites the box with the last computed sum, discarding any typed text.
    /// </summary>
    private void MostrarPrecioDelPaquete()
        => _spnPrecioPaquete.EditValue = _precioDelPaquete;

    /// <summary>Suma de cantidad por precio en el paquete de los renglones vigentes, a dos decimales.</summary>
    private decimal SumaCapturada()
        => Math.Round(_dt.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached)
            .Sum(r => ReadAmount(r["Cantidad"]) * ReadAmount(r["PrecioPaquete"])), 2, MidpointRounding.AwayFromZero);

    /// <summary>Valor decimal de una celda; vacío o nulo cuenta como cero.</summary>
    private static decimal ReadAmount(object? valor)
        => valor == null || valor == DBNull.Value ? 0m : Convert.ToDecimal(valor);

    /// <summary>
    /// Money with two decimals and thousands grouping, negatives with a leading minus: 1234.5 gives
    /// '$1,234.50' and -5.5 gives '-$5.50'.
    /// </summary>
    private static string Dinero(decimal v) => v.ToString("$#,##0.00;-$#,##0.00", Inv);

    /// <summary>
    /// Every validation message goes through this one warning dialog carrying the screen's title.
    /// </summary>
    private void Aviso(string m)
    {
        XtraMessageBox.Show(this, m, "Paquetes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Only the designer container is released here; base.Dispose handles the form and its
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout in code: a top bar with the picker and the New, Save and Delete buttons,
    /// then a six-row table with header fields, totals band, grid, add-article row, warning and
    /// help.
    /// </summary>
    private void InitializeComponent()
    {
        barra = new PanelControl();
        tlpBarra = new TableLayoutPanel();
        lblPaquete = new LabelControl();
        _luePaquete = new LookUpEdit();
        btnNuevo = new SimpleButton();
        btnGuardar = new SimpleButton();
        btnEliminar = new SimpleButton();
        raiz = new TableLayoutPanel();
        flpDatos = new FlowLayoutPanel();
        flpNombre = new FlowLayoutPanel();
        lblNombre = new LabelControl();
        _txtNombre = new TextEdit();
        _chkActivo = new CheckEdit();
        flpVigencia = new FlowLayoutPanel();
        _chkVigencia = new CheckEdit();
        _dtIni = new DateEdit();
        lblHasta = new LabelControl();
        _dtFin = new DateEdit();
        flpPorTicket = new FlowLayoutPanel();
        lblPorTicket = new LabelControl();
        _spnPorTicket = new SpinEdit();
        flpMaximo = new FlowLayoutPanel();
        lblMaximo = new LabelControl();
        _spnMaximo = new SpinEdit();
        lblOtorgados = new LabelControl();
        flpPrecioPaquete = new FlowLayoutPanel();
        lblPrecioPaquete = new LabelControl();
        _spnPrecioPaquete = new SpinEdit();
        flpAlcance = new FlowLayoutPanel();
        btnDondeAplica = new SimpleButton();
        lblDondeAplica = new LabelControl();
        banda = new BandaIndicadores();
        _grid = new GridControl();
        _view = new GridView();
        colIdArticulo = new GridColumn();
        colArticulo = new GridColumn();
        colCantidad = new GridColumn();
        colPrecioActual = new GridColumn();
        colPrecioPaquete = new GridColumn();
        colCosto = new GridColumn();
        colMargenActual = new GridColumn();
        colMargenPaquete = new GridColumn();
        _repoCantidad = new RepositoryItemSpinEdit();
        _repoPrecio = new RepositoryItemSpinEdit();
        flpAgregar = new FlowLayoutPanel();
        lblAgregar = new LabelControl();
        _txtCodigo = new TextEdit();
        lblO = new LabelControl();
        _slueArticulo = new SearchLookUpEdit();
        _slueVista = new GridView();
        btnQuitarArticulo = new SimpleButton();
        lblAviso = new LabelControl();
        lblAyuda = new LabelControl();
        barra.SuspendLayout();
        tlpBarra.SuspendLayout();
        raiz.SuspendLayout();
        flpDatos.SuspendLayout();
        flpNombre.SuspendLayout();
        flpVigencia.SuspendLayout();
        flpPorTicket.SuspendLayout();
        flpMaximo.SuspendLayout();
        flpPrecioPaquete.SuspendLayout();
        flpAlcance.SuspendLayout();
        flpAgregar.SuspendLayout();
        SuspendLayout();

        // barra
        barra.Dock = DockStyle.Top;
        barra.Height = 44;
        tlpBarra.Dock = DockStyle.Fill;
        tlpBarra.ColumnCount = 5;
        tlpBarra.RowCount = 1;
        tlpBarra.Padding = new Padding(8, 0, 8, 0);
        tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64f));
        tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88f));
        tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108f));
        tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84f));
        tlpBarra.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        lblPaquete.Text = "Paquete:";
        lblPaquete.Anchor = AnchorStyles.Left;
        lblPaquete.Margin = new Padding(0, 0, 6, 0);
        _luePaquete.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _luePaquete.Margin = new Padding(0, 0, 12, 0);
        _luePaquete.Properties.NullText = "(Paquete nuevo)";
        _luePaquete.Properties.ShowHeader = false;
        btnNuevo.Text = "Nuevo";
        btnNuevo.Size = new Size(80, 26);
        btnNuevo.Anchor = AnchorStyles.None;
        btnGuardar.Text = "Guardar";
        btnGuardar.Size = new Size(100, 26);
        btnGuardar.Anchor = AnchorStyles.None;
        btnEliminar.Text = "Eliminar";
        btnEliminar.Size = new Size(80, 26);
        btnEliminar.Anchor = AnchorStyles.None;
        tlpBarra.Controls.Add(lblPaquete, 0, 0);
        tlpBarra.Controls.Add(_luePaquete, 1, 0);
        tlpBarra.Controls.Add(btnNuevo, 2, 0);
        tlpBarra.Controls.Add(btnGuardar, 3, 0);
        tlpBarra.Controls.Add(btnEliminar, 4, 0);
        barra.Controls.Add(tlpBarra);

        // raiz
        raiz.Dock = DockStyle.Fill;
        raiz.ColumnCount = 1;
        raiz.RowCount = 6;
        raiz.Padding = new Padding(8, 6, 8, 6);
        raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // datos
        flpDatos.Dock = DockStyle.Fill;
        flpDatos.AutoSize = true;
        flpDatos.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpDatos.WrapContents = true;
        flpDatos.Margin = new Padding(0, 0, 0, 4);

        flpNombre.AutoSize = true;
        flpNombre.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpNombre.WrapContents = false;
        flpNombre.Margin = new Padding(0, 0, 16, 4);
        lblNombre.Text = "Nombre:";
        lblNombre.Margin = new Padding(0, 6, 6, 0);
        _txtNombre.Size = new Size(260, 22);
        _txtNombre.Margin = new Padding(0, 2, 0, 0);
        _txtNombre.Properties.MaxLength = 100;
        flpNombre.Controls.Add(lblNombre);
        flpNombre.Controls.Add(_txtNombre);

        _chkActivo.Text = "Activo";
        _chkActivo.Size = new Size(72, 22);
        _chkActivo.Margin = new Padding(0, 4, 16, 4);

        flpVigencia.AutoSize = true;
        flpVigencia.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpVigencia.WrapContents = false;
        flpVigencia.Margin = new Padding(0, 0, 16, 4);
        _chkVigencia.Text = "Tiene vigencia";
        _chkVigencia.Size = new Size(108, 22);
        _chkVigencia.Margin = new Padding(0, 4, 4, 0);
        _dtIni.Size = new Size(104, 22);
        _dtIni.Margin = new Padding(0, 2, 6, 0);
        lblHasta.Text = "al";
        lblHasta.Margin = new Padding(0, 6, 6, 0);
        _dtFin.Size = new Size(104, 22);
        _dtFin.Margin = new Padding(0, 2, 0, 0);
        flpVigencia.Controls.Add(_chkVigencia);
        flpVigencia.Controls.Add(_dtIni);
        flpVigencia.Controls.Add(lblHasta);
        flpVigencia.Controls.Add(_dtFin);

        flpPorTicket.AutoSize = true;
        flpPorTicket.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpPorTicket.WrapContents = false;
        flpPorTicket.Margin = new Padding(0, 0, 16, 4);
        lblPorTicket.Text = "Paquetes por ticket:";
        lblPorTicket.Margin = new Padding(0, 6, 6, 0);
        _spnPorTicket.Size = new Size(64, 22);
        _spnPorTicket.Margin = new Padding(0, 2, 0, 0);
        _spnPorTicket.Properties.IsFloatValue = false;
        _spnPorTicket.Properties.MinValue = 0m;
        _spnPorTicket.Properties.MaxValue = 9999m;
        flpPorTicket.Controls.Add(lblPorTicket);
        flpPorTicket.Controls.Add(_spnPorTicket);

        flpMaximo.AutoSize = true;
        flpMaximo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpMaximo.WrapContents = false;
        flpMaximo.Margin = new Padding(0, 0, 16, 4);
        lblMaximo.Text = "Máximo de la campaña:";
        lblMaximo.Margin = new Padding(0, 6, 6, 0);
        _spnMaximo.Size = new Size(80, 22);
        _spnMaximo.Margin = new Padding(0, 2, 6, 0);
        _spnMaximo.Properties.IsFloatValue = false;
        _spnMaximo.Properties.MinValue = 0m;
        _spnMaximo.Properties.MaxValue = 9999999m;
        lblOtorgados.Text = "otorgados 0";
        lblOtorgados.Margin = new Padding(0, 6, 0, 0);
        flpMaximo.Controls.Add(lblMaximo);
        flpMaximo.Controls.Add(_spnMaximo);
        flpMaximo.Controls.Add(lblOtorgados);

        flpPrecioPaquete.AutoSize = true;
        flpPrecioPaquete.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpPrecioPaquete.WrapContents = false;
        flpPrecioPaquete.Margin = new Padding(0, 0, 16, 4);
        lblPrecioPaquete.Text = "Precio del paquete:";
        lblPrecioPaquete.Margin = new Padding(0, 6, 6, 0);
        _spnPrecioPaquete.Size = new Size(110, 22);
        _spnPrecioPaquete.Margin = new Padding(0, 2, 0, 0);
        _spnPrecioPaquete.Properties.IsFloatValue = true;
        _spnPrecioPaquete.Properties.MinValue = 0m;
        _spnPrecioPaquete.Properties.MaxValue = 9999999m;
        _spnPrecioPaquete.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _spnPrecioPaquete.Properties.DisplayFormat.FormatString = "$#,##0.00";
        flpPrecioPaquete.Controls.Add(lblPrecioPaquete);
        flpPrecioPaquete.Controls.Add(_spnPrecioPaquete);

        flpAlcance.AutoSize = true;
        flpAlcance.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpAlcance.WrapContents = false;
        flpAlcance.Margin = new Padding(0, 0, 0, 4);
        btnDondeAplica.Text = "Dónde aplica…";
        btnDondeAplica.Size = new Size(110, 26);
        btnDondeAplica.Margin = new Padding(0, 0, 6, 0);
        lblDondeAplica.Text = "En todas las tiendas · todos los niveles";
        lblDondeAplica.Margin = new Padding(0, 6, 0, 0);
        flpAlcance.Controls.Add(btnDondeAplica);
        flpAlcance.Controls.Add(lblDondeAplica);

        flpDatos.Controls.Add(flpNombre);
        flpDatos.Controls.Add(_chkActivo);
        flpDatos.Controls.Add(flpVigencia);
        flpDatos.Controls.Add(flpPorTicket);
        flpDatos.Controls.Add(flpMaximo);
        flpDatos.Controls.Add(flpPrecioPaquete);
        flpDatos.Controls.Add(flpAlcance);

        // banda
        banda.Dock = DockStyle.Top;
        banda.Size = new Size(1000, 96);
        banda.Margin = new Padding(0, 2, 0, 6);

        // grid
        _grid.Dock = DockStyle.Fill;
        _grid.Margin = new Padding(0);
        _grid.MainView = _view;
        _grid.ViewCollection.Add(_view);
        _grid.RepositoryItems.Add(_repoCantidad);
        _grid.RepositoryItems.Add(_repoPrecio);
        _view.GridControl = _grid;
        _view.OptionsView.ShowGroupPanel = false;
        _view.OptionsView.ColumnAutoWidth = true;
        _view.OptionsCustomization.AllowGroup = false;
        _view.OptionsCustomization.AllowSort = false;
        _view.OptionsCustomization.AllowFilter = false;
        _view.OptionsMenu.EnableColumnMenu = false;
        _view.OptionsNavigation.EnterMoveNextColumn = true;
        _view.Columns.AddRange(new[] { colIdArticulo, colArticulo, colCantidad, colPrecioActual, colPrecioPaquete, colCosto, colMargenActual, colMargenPaquete });

        colIdArticulo.FieldName = "IdArticulo";
        colIdArticulo.Visible = false;
        colIdArticulo.OptionsColumn.ShowInCustomizationForm = false;

        colArticulo.FieldName = "Articulo";
        colArticulo.Caption = "Artículo";
        colArticulo.Visible = true;
        colArticulo.VisibleIndex = 0;
        colArticulo.Width = 260;
        colArticulo.OptionsColumn.AllowEdit = false;
        colArticulo.OptionsColumn.AllowFocus = false;

        colCantidad.FieldName = "Cantidad";
        colCantidad.Caption = "Cant.";
        colCantidad.Visible = true;
        colCantidad.VisibleIndex = 1;
        colCantidad.Width = 60;
        colCantidad.ColumnEdit = _repoCantidad;
        colCantidad.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colCantidad.DisplayFormat.FormatString = "#,##0.###";

        colPrecioActual.FieldName = "PrecioActual";
        colPrecioActual.Caption = "Precio actual";
        colPrecioActual.Visible = true;
        colPrecioActual.VisibleIndex = 2;
        colPrecioActual.Width = 96;
        colPrecioActual.OptionsColumn.AllowEdit = false;
        colPrecioActual.OptionsColumn.AllowFocus = false;
        colPrecioActual.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colPrecioActual.DisplayFormat.FormatString = "$#,##0.00";

        colPrecioPaquete.FieldName = "PrecioPaquete";
        colPrecioPaquete.Caption = "En el paquete";
        colPrecioPaquete.Visible = true;
        colPrecioPaquete.VisibleIndex = 3;
        colPrecioPaquete.Width = 104;
        colPrecioPaquete.ColumnEdit = _repoPrecio;
        colPrecioPaquete.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colPrecioPaquete.DisplayFormat.FormatString = "$#,##0.00";

        colCosto.FieldName = "Costo";
        colCosto.Caption = "Costo";
        colCosto.Visible = true;
        colCosto.VisibleIndex = 4;
        colCosto.Width = 88;
        colCosto.OptionsColumn.AllowEdit = false;
        colCosto.OptionsColumn.AllowFocus = false;
        colCosto.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colCosto.DisplayFormat.FormatString = "$#,##0.00";

        colMargenActual.FieldName = "MargenActual";
        colMargenActual.Caption = "Margen actual";
        colMargenActual.Visible = true;
        colMargenActual.VisibleIndex = 5;
        colMargenActual.Width = 100;
        colMargenActual.OptionsColumn.AllowEdit = false;
        colMargenActual.OptionsColumn.AllowFocus = false;

        colMargenPaquete.FieldName = "MargenPaquete";
        colMargenPaquete.Caption = "Margen en el paquete";
        colMargenPaquete.Visible = true;
        colMargenPaquete.VisibleIndex = 6;
        colMargenPaquete.Width = 130;
        colMargenPaquete.OptionsColumn.AllowEdit = false;
        colMargenPaquete.OptionsColumn.AllowFocus = false;

        _repoCantidad.IsFloatValue = true;
        _repoCantidad.MinValue = 0m;
        _repoCantidad.MaxValue = 99999m;
        _repoCantidad.Increment = 1m;
        _repoPrecio.IsFloatValue = true;
        _repoPrecio.MinValue = 0m;
        _repoPrecio.MaxValue = 9999999m;
        _repoPrecio.Increment = 1m;

        // agregar
        flpAgregar.Dock = DockStyle.Fill;
        flpAgregar.AutoSize = true;
        flpAgregar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpAgregar.WrapContents = true;
        flpAgregar.Margin = new Padding(0, 6, 0, 2);
        lblAgregar.Text = "Agregar artículo:";
        lblAgregar.Margin = new Padding(0, 6, 6, 0);
        _txtCodigo.Size = new Size(170, 22);
        _txtCodigo.Margin = new Padding(0, 2, 6, 0);
        _txtCodigo.Properties.NullValuePrompt = "Escanee o teclee la clave";
        lblO.Text = "o búsquelo:";
        lblO.Margin = new Padding(0, 6, 6, 0);
        _slueArticulo.Size = new Size(300, 22);
        _slueArticulo.Margin = new Padding(0, 2, 16, 0);
        _slueArticulo.Properties.PopupView = _slueVista;
        _slueArticulo.Properties.NullText = "Clave o nombre";
        _slueVista.OptionsSelection.EnableAppearanceFocusedCell = false;
        _slueVista.OptionsView.ShowGroupPanel = false;
        btnQuitarArticulo.Text = "Quitar artículo";
        btnQuitarArticulo.Size = new Size(112, 26);
        btnQuitarArticulo.Margin = new Padding(0);
        flpAgregar.Controls.Add(lblAgregar);
        flpAgregar.Controls.Add(_txtCodigo);
        flpAgregar.Controls.Add(lblO);
        flpAgregar.Controls.Add(_slueArticulo);
        flpAgregar.Controls.Add(btnQuitarArticulo);

        // avisos
        lblAviso.Dock = DockStyle.Fill;
        lblAviso.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblAviso.Margin = new Padding(0, 4, 0, 0);
        lblAviso.Padding = new Padding(6, 3, 6, 3);
        lblAviso.Visible = false;
        lblAyuda.Dock = DockStyle.Fill;
        lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblAyuda.Margin = new Padding(0, 4, 0, 0);
        lblAyuda.Text = "Cada artículo con su cantidad y su precio dentro del paquete. La caja aplica el paquete solo cuando el ticket trae el juego completo, y nunca cobra una pieza más cara que su precio normal. Cantidades en 0 en «Paquetes por ticket» o «Máximo de la campaña» = sin límite.";

        raiz.Controls.Add(flpDatos, 0, 0);
        raiz.Controls.Add(banda, 0, 1);
        raiz.Controls.Add(_grid, 0, 2);
        raiz.Controls.Add(flpAgregar, 0, 3);
        raiz.Controls.Add(lblAviso, 0, 4);
        raiz.Controls.Add(lblAyuda, 0, 5);

        // FrmPaquetes
        Text = "Paquetes";
        Width = 1100;
        Height = 700;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        Controls.Add(raiz);
        Controls.Add(barra);
        Load += FrmPaquetes_Load;
        FormClosing += FrmPaquetes_FormClosing;

        flpAgregar.ResumeLayout(false);
        flpAgregar.PerformLayout();
        flpAlcance.ResumeLayout(false);
        flpAlcance.PerformLayout();
        flpPrecioPaquete.ResumeLayout(false);
        flpPrecioPaquete.PerformLayout();
        flpMaximo.ResumeLayout(false);
        flpMaximo.PerformLayout();
        flpPorTicket.ResumeLayout(false);
        flpPorTicket.PerformLayout();
        flpVigencia.ResumeLayout(false);
        flpVigencia.PerformLayout();
        flpNombre.ResumeLayout(false);
        flpNombre.PerformLayout();
        flpDatos.ResumeLayout(false);
        flpDatos.PerformLayout();
        raiz.ResumeLayout(false);
        raiz.PerformLayout();
        tlpBarra.ResumeLayout(false);
        barra.ResumeLayout(false);
        ResumeLayout(false);
    }
}
