/*
 * Captures the finished products that were made and their quantities, works out in the background
 * which inputs they consume, and saves a production document that takes inputs out of one
 * warehouse and puts the products into another. Adding a product, changing a quantity or changing
 * a warehouse calls PedirPreparacion, which raises a generation counter and runs
 * DocumentoProduccionService.Preparar off the UI thread. AplicarPreparacion drops any result whose
 * generation is out of date, then MarcarRenglones, PintarUso and PintarEstado repaint the row
 * warnings, the usage grid and the status strip. PintarEstado alone decides whether the save
 * button is enabled. A save asked for during a calculation is queued in _guardarAlTerminar and
 * replayed when the result arrives, and changes to the rows or warehouses clear that queue.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Articulos;
using IxriZo.Consultas;
using IxriZo.Core.Inventario;
using IxriZo.Core.Produccion;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Inventario;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Sincronizacion;
using IxriZo.Trazabilidad;
using IxriZo.Ventas;
using Cfg = IxriZo.Configuracion.ModulosMenu;
using T = IxriZo.Ventas.TemaTouch;

namespace IxriZo.Produccion;

/// <summary>Registrar producción: capturar el producto terminado y cuántas piezas salieron → al guardar
/// salen los insumos del almacén de donde salen y entra lo producido al almacén al que entra, con
/// documento de producción y póliza.
///
/// Un renglón por producto terminado; el producto se mete por clave/código de barras + Enter o con el
/// buscador de artículos. Dos capturas del mismo artículo se suman en una sola línea. Los insumos que
/// se van a usar se muestran en una tabla aparte, calculados en segundo plano —mientras calcula, el
/// guardado espera— y se pueden ver sumados o separados por producto terminado.</summary>
public partial class FrmRegistrarProduccion : XtraForm, ConsultaVistasLayoutHelper.IRejillasPropias,
    ConsultaVistasLayoutHelper.IVistaRefrescable, IxriZo.Security.IAperturaAutorizada
{
    /// <summary>
    /// PintarEstado shows this text in the status strip whenever the form is loaded and offline.
    /// The save button stays disabled in that state, because PintarEstado's enable condition
    /// requires !_sinConexion.
    /// </summary>
    internal const string TextoSinConexion = "La caja trabaja sin conexión con el servidor central: la producción se registra solo con conexión, porque el documento de producción todavía no viaja a la central con la sincronización. Se puede capturar y revisar lo que se va a usar; «Guardar producción» se enciende en cuanto regrese la conexión. Lo demás de la caja sigue funcionando.";

    /// <summary>
    /// Load checks this once. When it returns true, the form offers the production orders screen
    /// and refuses to open instead of loading.
    /// </summary>
    internal static Func<bool> ModuloProduccionEncendido = () => Cfg.Habilitado(Cfg.Produccion);
    /// <summary>
    /// AgregarProducto calls this only for products that handle expiry. An exception from it does
    /// not refuse the row: the row is added marked VidaDesconocida, so the user types the date.
    /// </summary>
    internal static Func<int, DateTime?> CaducidadPropuesta = ProduccionOrdenService.CaducidadPropuestaPT;
    /// <summary>
    /// Load reads this and RevisarProductosTerminados reads it again. A false result sets
    /// _sinProductosTerminados, and the empty-capture strip then offers to open the article
    /// catalogue.
    /// </summary>
    internal static Func<bool> HayProductosTerminadosEnCatalogo = ProduccionService.HayProductosTerminados;

    /// <summary>
    /// Explicit interface implementation that only stores and returns the value held in
    /// _permisoAutorizadoAlAbrir.
    /// </summary>
    string? IxriZo.Security.IAperturaAutorizada.PermisoAutorizadoAlAbrir
    {
        get => _permisoAutorizadoAlAbrir;
        set => _permisoAutorizadoAlAbrir = value;
    }

    /// <summary>
    /// GuardarProduccionUnaVez calls this once per save, after all its checks pass. The fourth
    /// argument carries the expired-lot authorizations and is null when none were granted.
    /// Observations are always passed as null.
    /// </summary>
    internal static Func<IReadOnlyList<LineaCaptura>, int, int, IReadOnlyDictionary<int, (int IdAlmacen, decimal Cantidad)>?,
        DocumentoProduccionService.Resultado> GuardarDocumento =
        (lineas, almIns, almPT, autorizados)
            => DocumentoProduccionService.Guardar(lineas, almIns, almPT, observaciones: null, caducadosAutorizados: autorizados);

    /// <summary>
    /// Called right after the success message, with the new document id and the current state of
    /// the separate-by-product check box, so the printout uses the grouping shown on screen.
    /// </summary>
    internal static Action<IWin32Window, int, bool?> ImprimirDocumento =
        (owner, idDocumento, separarPorProducto) => ProduccionDocumentoPrintService.Imprimir(owner, idDocumento, separarPorProducto);

    /// <summary>Fila de la captura: un producto terminado y la cantidad producida.</summary>
    internal sealed class FilaProducto
    {
        /// <summary>
        /// AgregarProducto merges a repeated article into its existing row, so through that path
        /// each IdArticulo appears at most once in _productos. QuitarProducto also finds the row by
        /// this value.
        /// </summary>
        public int IdArticulo { get; init; }
        public string Producto { get; init; } = "";
        /// <summary>
        /// Kept rounded by CantidadInventario.Redondear and checked by MotivoCantidad on every
        /// entry path: add, merge, touch keypad and grid editor. The class raises no change
        /// notifications, so callers refresh the grid after setting it.
        /// </summary>
        public decimal Cantidad { get; set; }
        /// <summary>La caducidad que dan los días de vida, contados desde hoy.</summary>
        public DateTime? CaducidadPorVida
        {
            get
            {
                // Without days of life there is no date to derive. The date is counted from today
                // each time it is read. Example: DiasDeVida 30 read on 10/03 gives 09/04, and read
                // one day later it gives 10/04.
                if (DiasDeVida is not int dias) return null;
                return IxriZo.Configuracion.HorarioSistema.Ahora().Date.AddDays(dias);
            }
        }
        /// <summary>La caducidad del renglón: la propuesta al agregar, o la que se escribió.</summary>
        public DateTime? Caducidad { get; set; }
        /// <summary>
        /// When false, the expiry cell cannot be opened and shows a dash, and Lineas sends a null
        /// expiry whatever Caducidad holds.
        /// </summary>
        public bool ManejaCaducidad { get; init; }
        /// <summary>Avisos del renglón: el producto que no es terminado, el que no tiene componentes
        /// o el que forma un ciclo con otro.</summary>
        public string Aviso { get; set; } = "";
        /// <summary>Días de vida de la caducidad propuesta al agregar, contados desde ese día (null si no hubo propuesta).</summary>
        public int? DiasDeVida { get; init; }
        /// <summary>No se pudo calcular la caducidad que se propone al agregar.</summary>
        public bool VidaDesconocida { get; init; }
        /// <summary>
        /// Bound to the remove-button column. Its text is never shown, because the button editor
        /// hides the text box.
        /// </summary>
        public string Quitar { get; set; } = "";
    }

    /// <summary>Fila del uso de insumos: insumo por insumo, o el mismo dato agrupado por producto
    /// terminado (IdProducto 0 = los insumos sumados).</summary>
    internal sealed class FilaUso
    {
        public int IdProducto { get; init; }
        /// <summary>
        /// The product's 1-based position in Preparacion.Productos, or 0 in summed mode or when the
        /// product is not found. colUsoProducto groups by this field, and
        /// GvUso_CustomColumnDisplayText turns it into the label kept in _productoPorOrden.
        /// </summary>
        public int Orden { get; init; }
        public string Producto { get; init; } = "";
        public int IdInsumo { get; init; }
        public string Insumo { get; init; } = "";
        public decimal SeUsa { get; init; }
        /// <summary>
        /// Null when the stock could not be read. The grid then shows "No se pudo leer" in Hay and
        /// Queda and paints both cells with the alert colour.
        /// </summary>
        public decimal? Hay { get; init; }
        public decimal? Queda { get; init; }
        /// <summary>
        /// Drives the red Queda cell and the "⚠ no alcanza" suffix. The strip also offers the
        /// warehouse movements window when any usage row has it.
        /// </summary>
        public bool Falta { get; init; }
    }

    /// <summary>Maneja el cálculo del uso de insumos: número de la generación que el resultado
    /// está esperando (los cálculos van a un hilo), lo que se usó en el último cálculo válido
    /// y por qué falló el último (si falló). El guardado exige el cálculo de ese momento: con
    /// resultado distinto —un producto nuevo, un almacén cambiado, todavía calculando— no se guarda.</summary>
    private int _generacion;
    /// <summary>
    /// Null when there is nothing to calculate, when the last calculation failed, or after Limpiar.
    /// Saving needs it to be non-null with SePuedeGuardar true.
    /// </summary>
    private DocumentoProduccionService.Preparacion? _preparacion;
    /// <summary>
    /// Set only together with a successful result, from the warehouses that result was computed
    /// for. PintarUso passes it to DocumentoProduccion.UsoPorProducto.
    /// </summary>
    private bool _mismoAlmacen;
    /// <summary>
    /// True from the moment PedirPreparacion starts a calculation until AplicarPreparacion accepts
    /// its result. While true, PintarEstado leaves the save button as it was, and a save request is
    /// queued instead of run.
    /// </summary>
    private bool _preparando;
    /// <summary>
    /// Text of the last failed calculation. While it is set, saving is blocked and the strip turns
    /// red with a "Volver a calcular" button. Each new request clears it.
    /// </summary>
    private string? _fallaPreparacion;
    /// <summary>
    /// Read from ModoTouch.Activo during Load. When true, quantities are entered only through
    /// FrmTecladoNumerico and never in the grid cell.
    /// </summary>
    private bool _tactil;
    /// <summary>Por qué se rechazó el último valor de una celda: lo muestra GvProductos_InvalidValueException.</summary>
    private string? _motivoRechazo;
    /// <summary>La última edición de una celda se rechazó: el Enter y el guardado vuelven a la celda en vez de seguir.</summary>
    private bool _rechazoEnCelda;
    /// <summary>
    /// Queued save request, set while a calculation is running. AplicarPreparacion consumes it.
    /// Every change to the rows, the quantities, the expiry or the warehouses clears it, so a
    /// queued save never runs on a capture different from the one the user saw.
    /// </summary>
    private bool _guardarAlTerminar;
    /// <summary>Caducidad que tenía el renglón cuando se abrió el editor de fecha: si la nueva fecha pide
    /// confirmación y no se acepta, el renglón vuelve a ella.</summary>
    private DateTime? _caducidadAntes;
    /// <summary>Lo que hace el botón del aviso (abrir la ficha, los movimientos al almacén, el catálogo o volver a calcular).</summary>
    private Action? _accionAviso;
    /// <summary>
    /// Created in ConfigurarUi. Correr receives the work and the callback that gets the finished
    /// task.
    /// </summary>
    private SegundoPlanoUi _segundoPlano;
    /// <summary>
    /// Also used as the form caption and as the caption of the message boxes here.
    /// </summary>
    private const string Titulo = "Registrar producción";
    /// <summary>La mayor cantidad que se registra en un renglón.</summary>
    private const decimal CantidadMaxima = 9_999_999.9999m;

    /// <summary>
    /// True while Load sets the warehouse values, so the EditValueChanged events this raises do not
    /// start a calculation. A finally block resets it on every exit from that part.
    /// </summary>
    bool _cargando;
    /// <summary>
    /// Set at the end of a successful Load. Until then, warehouse changes, F5, activation and
    /// connection changes do nothing, and saving stays disabled.
    /// </summary>
    bool _cargado;
    /// <summary>
    /// Set when the form refuses to open: no permission, no warehouses, or the production module is
    /// on. It makes Viva false and skips the discard prompt on close.
    /// </summary>
    bool _negada;
    /// <summary>
    /// Set in FormClosed. Together with _negada and disposal, it makes Viva false so late callbacks
    /// do nothing.
    /// </summary>
    bool _cerrada;
    /// <summary>Todavía no hay productos terminados en el catálogo: el aviso ofrece abrir el catálogo de
    /// artículos, y al reactivar la pantalla se vuelve a revisar.</summary>
    bool _sinProductosTerminados;
    string? _permisoAutorizadoAlAbrir;
    /// <summary>Sin conexión con la central: se captura y se revisa, pero no se guarda.</summary>
    bool _sinConexion;
    /// <summary>Hay un guardado en curso: no se empieza otro.</summary>
    bool _guardando;

    /// <summary>
    /// Bound to gridProductos in ConfigurarUi. Row order is capture order, and the removal and the
    /// merge find rows by article id.
    /// </summary>
    readonly BindingList<FilaProducto> _productos = [];
    /// <summary>
    /// Rebuilt from scratch by PintarUso on every repaint. The grid never edits it, because gvUso
    /// is read-only.
    /// </summary>
    readonly BindingList<FilaUso> _uso = [];
    /// <summary>Rótulo del producto terminado por orden de renglón (≥ 1), para el grupo de la tabla de uso.</summary>
    readonly Dictionary<int, string> _productoPorOrden = [];

    /// <summary>
    /// ConfigurarUi must run after InitializeComponent, because it binds, masks and formats the
    /// controls that InitializeComponent creates.
    /// </summary>
    public FrmRegistrarProduccion()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>La captura actual, como el motor las entiende.</summary>
    internal IReadOnlyList<LineaCaptura> Lineas => _productos
        .Select(f => new LineaCaptura(f.IdArticulo, f.Cantidad,
            f.ManejaCaducidad ? f.Caducidad : null)).ToList();

    internal DocumentoProduccionService.Preparacion? UltimaPreparacion => _preparacion;
    internal bool Preparando => _preparando;

    /// <summary>
    /// A lookup value counts only when it is a positive int. Null, DBNull or 0 give null, which
    /// PedirPreparacion and the save treat as "no warehouse chosen".
    /// </summary>
    internal int? IdAlmacenInsumos => lueAlmInsumos.EditValue is int v && v > 0 ? v : null;
    internal int? IdAlmacenPT => lueAlmPT.EditValue is int v && v > 0 ? v : null;

    internal GridView VistaProductos => gvProductos;
    internal GridView VistaUso => gvUso;
    internal DevExpress.XtraGrid.Columns.GridColumn ColumnaProducto => colProducto;
    internal DevExpress.XtraGrid.Columns.GridColumn ColumnaCantidad => colCantidad;
    internal DevExpress.XtraGrid.Columns.GridColumn ColumnaCaducidad => colCaducidad;
    internal IReadOnlyList<FilaUso> FilasUso => _uso.ToList();
    internal SimpleButton BotonGuardar => btnGuardar;
    internal SimpleButton BotonAviso => btnAviso;
    internal CheckEdit CasillaSeparar => chkSeparar;
    internal TextEdit CampoProducto => txtProducto;
    internal string TextoAvisos => lblAvisos.Text;
    internal string TextoCalculando => lblCalculando.Text;

    /// <summary>
    /// Order matters. The quantity is validated and rounded first. A repeat is merged, and the sum
    /// is checked again. Only a new article is read from the catalogue, checked to be an active
    /// finished product, and given an expiry proposal. Every path that changes the rows ends by
    /// focusing the row and requesting a new calculation.
    /// </summary>
    internal void AgregarProducto(int idArticuloPT, decimal cantidad)
    {
        // A save queued during a calculation is dropped first, because the rows are about to
        // change.
        _guardarAlTerminar = false;
        // Commits an open grid edit, so a merge below adds to the value the user just typed.
        if (gvProductos.IsEditing) gvProductos.CloseEditor();

        string? motivo = MotivoCantidad(cantidad);
        if (motivo != null)
        {
            Aviso(motivo);
            return;
        }
        // Rounded only after validation, so a refusal message quotes the value exactly as entered.
        cantidad = CantidadInventario.Redondear(cantidad);

        // El mismo producto capturado otra vez se suma a su renglón.
        var existente = _productos.FirstOrDefault(f => f.IdArticulo == idArticuloPT);
        if (existente != null)
        {
            // The sum is checked on its own, because two valid entries can together exceed
            // CantidadMaxima. When they do, the row keeps its old quantity. Example: 3 already in
            // the row plus 2.5 gives a row of 5.5.
            decimal suma = CantidadInventario.Redondear(existente.Cantidad + cantidad);
            string? motivoSuma = MotivoCantidad(suma);
            if (motivoSuma != null)
            {
                Aviso(motivoSuma);
                return;
            }
            existente.Cantidad = suma;
            // RefreshData is needed because FilaProducto raises no change notification when
            // Cantidad is set.
            gvProductos.RefreshData();
            Enfocar(existente);
            PedirPreparacion();
            return;
        }

        (string, string, bool)? ficha;
        bool manejaCaducidad;
        try
        {
            // Null means the article is no longer active. Item3 tells whether it is marked as a
            // finished product, and the first two items form the row label.
            ficha = ProduccionService.LeerProductoTerminado(idArticuloPT);
            if (ficha == null)
            {
                Aviso("Ese artículo ya no está activo en el catálogo: no se agregó. Búsquelo de nuevo con «+ Agregar».");
                return;
            }
            if (!ficha.Value.Item3)
            {
                Aviso(ProduccionService.MotivoNoEsProductoTerminado(ficha.Value.Item1, ficha.Value.Item2));
                return;
            }
            // Inside the try, so a failure reading any of these facts stops the add with a single
            // error dialog and nothing is added.
            manejaCaducidad = ProduccionOrdenService.PTManejaCaducidad(idArticuloPT);
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmRegistrarProduccion.AgregarProducto",
                "No se pudo leer la ficha del producto terminado: no se agregó.", ex, $"IdArticulo={idArticuloPT}");
            return;
        }

        string producto = ProduccionOrdenService.Rotulo(ficha.Value.Item1, ficha.Value.Item2, " - ");
        DateTime? caducidad = null;
        bool vidaDesconocida = false;
        string? avisoCaducidad = null;
        if (manejaCaducidad)
        {
            // A failed proposal does not block the row. The error is logged with a reference
            // number, the row gets VidaDesconocida, and the message is held until the row is in
            // the grid.
            try
            {
                caducidad = CaducidadPropuesta(idArticuloPT);
            }
            catch (Exception ex)
            {
                vidaDesconocida = true;
                string folio = Diagnostico.ErroresUi.Registrar("FrmRegistrarProduccion.CaducidadPropuesta", ex, $"IdArticulo={idArticuloPT}");
                avisoCaducidad = $"No se pudo calcular la fecha de caducidad que se propone para {producto} (folio {folio}). "
                    + Diagnostico.ErroresUi.MotivoLegible(ex) + "\n\nEscriba la fecha de caducidad en su renglón.";
            }
        }

        // DiasDeVida is stored as days from today, so CaducidadPorVida can derive the date again
        // later. Example: a proposal of 15/07 made on 10/07 stores 5. No proposal stores null.
        var fila = new FilaProducto
        {
            IdArticulo = idArticuloPT,
            Producto = producto,
            Cantidad = cantidad,
            ManejaCaducidad = manejaCaducidad,
            Caducidad = caducidad,
            DiasDeVida = caducidad is DateTime fecha
                ? (fecha.Date - IxriZo.Configuracion.HorarioSistema.Ahora().Date).Days
                : null,
            VidaDesconocida = vidaDesconocida
        };
        _productos.Add(fila);
        // The expiry message is shown after Add, so the row is already visible when the user reads
        // it.
        if (avisoCaducidad != null) Aviso(avisoCaducidad);
        Enfocar(fila);
        PedirPreparacion();
    }

    /// <summary>
    /// Empty text opens the article picker. Otherwise ResolverProductoTerminado decides. Encontrado
    /// clears the field and adds the article with its Factor as the quantity. NoEncontrado shows
    /// the service text plus a hint to search by name. Any other state shows the service text as it
    /// is. On failure the text stays selected, so the next scan replaces it.
    /// </summary>
    internal void BuscarYAgregar()
    {
        string texto = (txtProducto.Text ?? "").Trim();
        if (texto.Length == 0)
        {
            AbrirBuscador();
            return;
        }

        ProduccionService.BusquedaProductoTerminado busqueda;
        try
        {
            busqueda = ProduccionService.ResolverProductoTerminado(texto);
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmRegistrarProduccion.BuscarProducto",
                "No se pudo buscar el producto terminado: no se agregó nada.", ex, "Texto=" + texto);
            return;
        }

        if (busqueda.Estado == ProduccionService.EstadoBusquedaPT.Encontrado)
        {
            txtProducto.Text = "";
            AgregarProducto(busqueda.IdArticulo, busqueda.Factor);
            return;
        }
        if (busqueda.Estado == ProduccionService.EstadoBusquedaPT.NoEncontrado)
        {
            Aviso(busqueda.Aviso + "\n\nRevise lo que escribió, o presione «+ Agregar» para buscar el producto por su nombre.");
            txtProducto.SelectAll();
            return;
        }
        Aviso(busqueda.Aviso);
        txtProducto.SelectAll();
    }

    /// <summary>
    /// The picker opens with the typed text and shows finished products only. A picked article is
    /// added with quantity 1. Cancelling leaves the field text as it was.
    /// </summary>
    private void AbrirBuscador()
    {
        var articulo = SelectorArticulos.Mostrar(this, (txtProducto.Text ?? "").Trim(),
            SelectorArticulos.Ambito.SoloProductosTerminados);
        if (articulo == null) return;
        txtProducto.Text = "";
        AgregarProducto(articulo.IdArticulo, 1m);
    }

    private void BtnAgregar_Click(object? sender, EventArgs e) => AbrirBuscador();

    /// <summary>
    /// Only a plain Enter searches; Ctrl, Alt or Shift with Enter pass through. SuppressKeyPress
    /// keeps the editor from also processing the key.
    /// </summary>
    private void TxtProducto_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter && !e.Control && !e.Alt && !e.Shift)
        {
            e.Handled = e.SuppressKeyPress = true;
            BuscarYAgregar();
            return;
        }
        if (SelectorArticulos.EsAtajo(e))
        {
            e.Handled = e.SuppressKeyPress = true;
            AbrirBuscador();
        }
    }

    /// <summary>Lleva el foco a la cantidad del renglón: en táctil, con el teclado numérico.</summary>
    private void Enfocar(FilaProducto fila)
    {
        // A handle below zero means the row is no longer in the list or in the view, and then
        // nothing is focused.
        int handle = gvProductos.GetRowHandle(_productos.IndexOf(fila));
        if (handle < 0) return;
        gvProductos.FocusedRowHandle = handle;
        gvProductos.FocusedColumn = colCantidad;
        // Before the form is visible, only the focused cell is set; no editor or keypad opens.
        if (!Visible) return;
        if (_tactil)
        {
            PedirCantidadTactil(fila);
            return;
        }
        gridProductos.Focus();
        gvProductos.ShowEditor();
        (gvProductos.ActiveEditor as TextEdit)?.SelectAll();
    }

    private void PedirCantidadTactil(FilaProducto fila)
    {
        // The keypad starts from the current quantity. Cancelling or closing it changes nothing.
        using var teclado = new FrmTecladoNumerico(fila.Cantidad, "Cantidad de " + fila.Producto);
        if (teclado.ShowDialog(this) != DialogResult.OK) return;

        string? motivo = MotivoCantidad(teclado.Valor);
        if (motivo != null)
        {
            Aviso(motivo);
            return;
        }
        decimal cantidad = CantidadInventario.Redondear(teclado.Valor);
        // An unchanged quantity neither recalculates nor cancels a queued save.
        if (cantidad == fila.Cantidad) return;

        _guardarAlTerminar = false;
        fila.Cantidad = cantidad;
        gvProductos.RefreshData();
        PedirPreparacion();
    }

    /// <summary>
    /// HideEditor discards an open edit instead of committing it, since the row may be going away.
    /// An id that is not in the list is ignored, but the queued save is still dropped.
    /// </summary>
    internal void QuitarProducto(int idArticuloPT)
    {
        _guardarAlTerminar = false;
        if (gvProductos.IsEditing) gvProductos.HideEditor();
        var fila = _productos.FirstOrDefault(f => f.IdArticulo == idArticuloPT);
        if (fila == null) return;
        _productos.Remove(fila);
        PedirPreparacion();
    }

    /// <summary>
    /// The removal is posted with BeginInvoke, so the row leaves the bound list only after the
    /// click handler and the active editor have finished.
    /// </summary>
    private void RepoQuitar_ButtonClick(object? sender, ButtonPressedEventArgs e)
    {
        if (gvProductos.GetFocusedRow() is FilaProducto fila)
            BeginInvoke(new Action(() => QuitarProducto(fila.IdArticulo)));
    }

    /// <summary>
    /// Returns the refusal text, or null when the quantity is accepted. The checks run in order:
    /// not positive, too small to survive saving, above CantidadMaxima. Example: 0 and -1 fail the
    /// first check, and 10,000,000 fails the third.
    /// </summary>
    private static string? MotivoCantidad(decimal cantidad)
    {
        if (cantidad <= 0)
            return "La cantidad producida tiene que ser mayor que cero. Para no registrar un producto, quítelo con «Quitar».";
        if (CantidadInventario.SePierdeAlGuardar(cantidad))
            return $"La cantidad {Num(cantidad)} es más chica que la menor que se puede guardar ({Num(CantidadInventario.Minimo)}): "
                + $"se guardaría como cero. Escriba una cantidad de al menos {Num(CantidadInventario.Minimo)}.";
        if (cantidad > CantidadMaxima)
            return $"La cantidad {Num(cantidad)} es mayor que la que se registra en un renglón ({Num(CantidadMaxima)}). Revise la cantidad.";
        return null;
    }

    /// <summary>
    /// Invariant culture, with up to ten decimals and no trailing zeros: 1234.5 prints as 1,234.5
    /// and 3 as 3.
    /// </summary>
    private static string Num(decimal v) => v.ToString("#,##0.##########", CultureInfo.InvariantCulture);

    /// <summary>
    /// The expiry cell of a product without expiry never opens. Otherwise the current date is
    /// remembered, so a refused confirmation can restore it. In touch mode the quantity cell never
    /// opens its editor. The keypad is posted instead, and the posted call first checks that the
    /// form is alive and the row is still in the list.
    /// </summary>
    private void GvProductos_ShowingEditor(object? sender, CancelEventArgs e)
    {
        if (gvProductos.GetFocusedRow() is not FilaProducto fila) return;

        if (gvProductos.FocusedColumn == colCaducidad)
        {
            if (!fila.ManejaCaducidad)
            {
                e.Cancel = true;
                return;
            }
            _caducidadAntes = fila.Caducidad;
            return;
        }

        // En táctil la cantidad se pide con el teclado grande.
        if (gvProductos.FocusedColumn == colCantidad && _tactil)
        {
            e.Cancel = true;
            BeginInvoke(new Action(() =>
            {
                if (Viva && _productos.Contains(fila)) PedirCantidadTactil(fila);
            }));
        }
    }

    /// <summary>
    /// Runs when a cell edit is committed. A quantity must parse and pass MotivoCantidad, and the
    /// rounded value is what gets stored. An empty expiry is accepted, and the row then follows its
    /// days of life. A non-date is refused, and so is a date judged Imposible. Other dates are
    /// stored without their time of day, and CellValueChanged handles their confirmation.
    /// </summary>
    private void GvProductos_ValidatingEditor(object? sender, BaseContainerValidateEditorEventArgs e)
    {
        // Cleared first, so the text of an earlier rejection is never shown for this one.
        _motivoRechazo = null;

        if (gvProductos.FocusedColumn == colCantidad)
        {
            if (!LeerDecimal(e.Value, out decimal cantidad))
            {
                Rechazar(e, "Escriba la cantidad producida con números, por ejemplo 50 o 2.5.");
                return;
            }
            string? motivo = MotivoCantidad(cantidad);
            if (motivo != null)
            {
                Rechazar(e, motivo);
                return;
            }
            e.Value = CantidadInventario.Redondear(cantidad);
            return;
        }

        if (gvProductos.FocusedColumn == colCaducidad)
        {
            if (e.Value == null || e.Value is DBNull) return;
            if (e.Value is not DateTime fecha)
            {
                Rechazar(e, "Escriba la fecha de caducidad como día/mes/año, por ejemplo 31/12/2026.");
                return;
            }
            var revision = CaducidadCapturada.Revisar(fecha, IxriZo.Configuracion.HorarioSistema.Ahora());
            if (revision.Veredicto == VeredictoCaducidad.Imposible)
            {
                Rechazar(e, revision.Mensaje);
                return;
            }
            e.Value = fecha.Date;
        }
    }

    /// <summary>
    /// Keeps the text in _motivoRechazo, because the grid reports the failure later through
    /// InvalidValueException, which is where the message is shown.
    /// </summary>
    private void Rechazar(BaseContainerValidateEditorEventArgs e, string motivo)
    {
        e.Valid = false;
        e.ErrorText = motivo;
        _motivoRechazo = motivo;
    }

    /// <summary>
    /// Ignore replaces the grid's own error display with the form's message box. The flag tells
    /// GvProductos_KeyDown and the save that the last commit failed. The text is read and cleared
    /// here, so it is shown once.
    /// </summary>
    private void GvProductos_InvalidValueException(object? sender, InvalidValueExceptionEventArgs e)
    {
        e.ExceptionMode = ExceptionMode.Ignore;
        _rechazoEnCelda = true;
        string? motivo = _motivoRechazo;
        _motivoRechazo = null;
        if (!string.IsNullOrWhiteSpace(motivo))
            XtraMessageBox.Show(this, motivo,
                gvProductos.FocusedColumn == colCaducidad ? "Fecha de caducidad" : Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Accepts the numeric types an editor may return, and strings parsed in the current culture. A
    /// double must be finite and below 7.9e27 in magnitude. Example: 2.5 becomes 2.5m, while NaN,
    /// infinity and 1e30 fail. Any other type, including null, fails.
    /// </summary>
    private static bool LeerDecimal(object? valor, out decimal d)
    {
        d = 0m;
        switch (valor)
        {
            case decimal m:
                d = m;
                return true;
            case int i:
                d = i;
                return true;
            case long l:
                d = l;
                return true;
            case double x when !double.IsNaN(x) && !double.IsInfinity(x) && Math.Abs(x) < 7.9e27:
                d = (decimal)x;
                return true;
            case string s:
                return decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out d);
            default:
                return false;
        }
    }

    /// <summary>
    /// Quantity changes recalculate. Expiry changes only repaint the strip, because the calculation
    /// does not depend on them. A date judged Vencida gets a posted confirmation, and refusing it
    /// restores the previous date.
    /// </summary>
    private void GvProductos_CellValueChanged(object? sender, CellValueChangedEventArgs e)
    {
        if (gvProductos.GetRow(e.RowHandle) is not FilaProducto fila) return;
        _guardarAlTerminar = false;

        if (e.Column == colCantidad)
        {
            PedirPreparacion();
            return;
        }
        if (e.Column != colCaducidad) return;

        // Una fecha que pide confirmación: si no se acepta, el renglón vuelve a la que tenía.
        if (fila.Caducidad is DateTime nueva
            && CaducidadCapturada.Revisar(nueva, IxriZo.Configuracion.HorarioSistema.Ahora()).Veredicto == VeredictoCaducidad.Vencida)
        {
            // The date from before the edit is copied now, because the next editor that opens
            // overwrites _caducidadAntes.
            DateTime? antes = _caducidadAntes;
            BeginInvoke(new Action(() =>
            {
                // The posted check gives up if the form closed, the row was removed, or the date
                // changed again in the meantime.
                if (!Viva || !_productos.Contains(fila) || fila.Caducidad != nueva) return;
                if (CaducidadCapturadaUi.Aceptar(this, nueva)) return;
                fila.Caducidad = antes;
                gvProductos.RefreshData();
                PintarEstado();
            }));
        }
        // Repaints the strip, so the note about a missing expiry appears or disappears at once.
        PintarEstado();
    }

    /// <summary>
    /// Enter in the quantity cell commits the edit. If the value was refused, the editor reopens
    /// with its text selected. Otherwise focus returns to the product field, ready for the next
    /// scan. If the editor is still open after the commit, the key is swallowed and nothing more
    /// happens.
    /// </summary>
    private void GvProductos_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter || gvProductos.FocusedColumn != colCantidad) return;

        // Reset before the commit, so only this commit's outcome is seen.
        _rechazoEnCelda = false;
        if (gvProductos.IsEditing) gvProductos.CloseEditor();
        e.Handled = true;
        if (gvProductos.IsEditing) return;

        if (_rechazoEnCelda)
        {
            gvProductos.ShowEditor();
            (gvProductos.ActiveEditor as TextEdit)?.SelectAll();
            return;
        }
        txtProducto.Select();
    }

    /// <summary>
    /// Changes display text only, never the row values. A product without expiry shows a dash, and
    /// a typed date is left to the column format. An empty date shows, in this order of preference:
    /// the unknown-lifetime prompt, the date from days of life with a marker, or "(sin fecha)". A
    /// row warning is appended to the product name.
    /// </summary>
    private void GvProductos_CustomColumnDisplayText(object? sender, CustomColumnDisplayTextEventArgs e)
    {
        // Skips indexes outside the list, such as the negative indexes of non-data rows.
        if (e.ListSourceRowIndex < 0 || e.ListSourceRowIndex >= _productos.Count) return;
        var fila = _productos[e.ListSourceRowIndex];

        if (e.Column == colCaducidad)
        {
            if (!fila.ManejaCaducidad)
            {
                e.DisplayText = "—";
                return;
            }
            if (fila.Caducidad.HasValue) return;
            if (fila.VidaDesconocida)
            {
                e.DisplayText = "(escriba la fecha)";
                return;
            }
            if (fila.CaducidadPorVida is { } porVida)
            {
                e.DisplayText = porVida.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " (por días de vida)";
                return;
            }
            e.DisplayText = "(sin fecha)";
            return;
        }

        if (e.Column == colProducto && fila.Aviso.Length > 0)
            e.DisplayText = fila.Producto + " — " + fila.Aviso;
    }

    /// <summary>
    /// Only the product cell of a row with a warning is coloured; other cells keep their normal
    /// look.
    /// </summary>
    private void GvProductos_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        if (e.Column != colProducto) return;
        if (gvProductos.GetRow(e.RowHandle) is not FilaProducto fila || fila.Aviso.Length == 0) return;
        var (borde, texto) = ColorSemantico.Suave(ColorSemantico.Malo);
        e.Appearance.BackColor = borde;
        e.Appearance.ForeColor = texto;
    }

    /// <summary>
    /// Ignored while Load fills the lookups and before loading ends. Any later change to either
    /// warehouse drops a queued save and recalculates.
    /// </summary>
    private void LueAlmacen_EditValueChanged(object? sender, EventArgs e)
    {
        if (_cargando || !_cargado) return;
        _guardarAlTerminar = false;
        PedirPreparacion();
    }

    /// <summary>
    /// Only regroups the last result, because the grouping does not need a new calculation.
    /// </summary>
    private void ChkSeparar_CheckedChanged(object? sender, EventArgs e) => PintarUso();

    /// <summary>Pide un cálculo nuevo del uso de insumos; el resultado de uno anterior se descarta.</summary>
    private void PedirPreparacion()
    {
        // Raising _generacion first makes every earlier calculation stale, even when this call
        // ends without starting a new one.
        if (!Viva) return;

        int gen = ++_generacion;
        _fallaPreparacion = null;
        // Lineas builds a new list, so the worker reads a fixed snapshot rather than the bound
        // rows, which may change meanwhile.
        var lineas = Lineas;

        // With nothing to calculate (no rows, or a warehouse missing), the result, the row
        // warnings and the usage grid are cleared right away.
        if (lineas.Count == 0 || IdAlmacenInsumos is not int almIns || IdAlmacenPT is not int almPT)
        {
            _preparando = false;
            _preparacion = null;
            foreach (var fila in _productos) fila.Aviso = "";
            PintarUso();
            PintarEstado();
            return;
        }

        // PintarEstado runs before the work starts, so the "Calculando…" label appears at once.
        // The callback captures the generation and the warehouse ids used for this run.
        _preparando = true;
        PintarEstado();
        _segundoPlano.Correr<DocumentoProduccionService.Preparacion>(
            () => DocumentoProduccionService.Preparar(lineas, almIns, almPT),
            t => AplicarPreparacion(gen, t, lineas.Count, almIns, almPT),
            null);
    }

    /// <summary>
    /// Called on activation. Does nothing once the form is closed or refused.
    /// </summary>
    private void RecogerCalculoPendiente()
    {
        if (Viva) _segundoPlano.Recoger();
    }

    /// <summary>
    /// Turns a finished calculation into the form state: a result or a failure message, then the
    /// repaints, then any queued save.
    /// </summary>
    private void AplicarPreparacion(int gen, Task<DocumentoProduccionService.Preparacion> t,
        int renglones, int almIns, int almPT)
    {
        // Stale or late results are dropped. Example: after requests 4 and 5, the result tagged 4
        // arrives here and changes nothing; only the result tagged 5 is applied.
        if (gen != _generacion || !Viva) return;

        // A faulted task's AggregateException is unwrapped to its inner exception, so the business
        // check and the message see the real error.
        Exception? falla = t.IsFaulted ? (t.Exception?.InnerException ?? t.Exception) : null;
        DocumentoProduccionService.Preparacion? p = t.IsCompletedSuccessfully ? t.Result : null;

        _preparando = false;
        if (falla != null || p == null)
        {
            // A task that finished without a result, such as a cancelled one, counts as a failure,
            // so saving stays blocked.
            falla ??= new InvalidOperationException("El cálculo terminó sin resultado.");
            string folio = Diagnostico.ErroresUi.Registrar("FrmRegistrarProduccion.Preparar", falla,
                $"Renglones={renglones} AlmInsumos={almIns} AlmPT={almPT}");
            // Business refusals show their own message. Anything else gets the readable reason,
            // and the logged reference number goes in the text.
            string motivo = EsNegativaDelNegocio(falla)
                ? falla.Message
                : Diagnostico.ErroresUi.MotivoLegible(falla);
            _fallaPreparacion = $"No se pudo calcular lo que se va a usar (folio {folio}). {motivo} "
                                + "Mientras no se calcule no se puede guardar: presione «Volver a calcular».";
            _preparacion = null;
        }
        else
        {
            _preparacion = p;
            // Set only on success, from the warehouses this result was computed for.
            _mismoAlmacen = almIns == almPT;
        }

        // Runs on both outcomes. After a failure, MarcarRenglones clears every row warning,
        // because _preparacion is null.
        MarcarRenglones();
        PintarUso();
        PintarEstado();

        // Guardado pedido mientras se calculaba: en cuanto el cálculo vigente entrega su resultado,
        // el documento se registra.
        if (_guardarAlTerminar)
        {
            _guardarAlTerminar = false;
            // The save is posted rather than run inside this callback, and it is skipped if a cell
            // edit is open when it runs.
            BeginInvoke(new Action(() =>
            {
                if (Viva && !gvProductos.IsEditing) GuardarProduccion();
            }));
        }
    }

    /// <summary>Señala los renglones que no se pudieron preparar: el producto que no es
    /// terminado, el que no tiene componentes y el que forma un ciclo con otro.</summary>
    private void MarcarRenglones()
    {
        // The checks are exclusive and run in order, so an article found in several lists shows
        // only the first matching warning.
        var p = _preparacion;
        foreach (var fila in _productos)
        {
            fila.Aviso = p == null ? "" :
                p.NoSonProductoTerminado.Contains(fila.IdArticulo) ? "no es un producto terminado" :
                p.SinComponentes.Contains(fila.IdArticulo) ? "no tiene componentes en su ficha" :
                p.Ciclo.Contains(fila.IdArticulo) ? "se usa como insumo de otro producto que a su vez lo usa a él" :
                "";
        }
        gvProductos.RefreshData();
    }

    /// <summary>
    /// Rebuilds the usage list with notifications off, then resets the bindings once, so the grid
    /// repaints once instead of once per row. Summed mode copies p.Uso with product 0. Separated
    /// mode numbers the products by their position and labels the groups through _productoPorOrden.
    /// Grouping is switched on colUsoProducto, and groups are expanded afterwards.
    /// </summary>
    private void PintarUso()
    {
        var p = _preparacion;
        bool porProducto = chkSeparar.Checked;

        gvUso.BeginDataUpdate();
        try
        {
            _uso.RaiseListChangedEvents = false;
            _uso.Clear();
            _productoPorOrden.Clear();
            if (p != null)
            {
                if (porProducto)
                {
                    // El orden del renglón: el primer producto terminado capturado es el renglón 1.
                    var ordenPorArticulo = new Dictionary<int, int>();
                    for (int i = 0; i < p.Productos.Count; i++)
                    {
                        // Example: products A and B give A→1 and B→2. An article listed twice
                        // keeps its later position. A usage row whose product is not listed gets
                        // order 0 and no group label.
                        ordenPorArticulo[p.Productos[i].IdArticulo] = i + 1;
                        _productoPorOrden[i + 1] = ProduccionOrdenService.Rotulo(
                            p.Productos[i].Clave, p.Productos[i].Nombre, " - ");
                    }
                    foreach (var r in DocumentoProduccion.UsoPorProducto(p.Productos, p.Uso, _mismoAlmacen))
                    {
                        int orden = ordenPorArticulo.TryGetValue(r.IdProducto, out var o) ? o : 0;
                        _uso.Add(Fila(r.IdProducto, orden, ProduccionOrdenService.Rotulo(r.Clave, r.Nombre, " - "), r.Renglon));
                    }
                }
                else
                {
                    foreach (var r in p.Uso) _uso.Add(Fila(0, 0, "", r));
                }
            }
            _uso.RaiseListChangedEvents = true;
            _uso.ResetBindings();
            colUsoProducto.GroupIndex = porProducto ? 0 : -1;
        }
        finally
        {
            gvUso.EndDataUpdate();
        }

        if (porProducto) gvUso.ExpandAllGroups();
    }

    /// <summary>
    /// Copies the service row's figures unchanged and only composes the label: the unit is trimmed,
    /// and an empty or blank unit leaves the name alone.
    /// </summary>
    private static FilaUso Fila(int idProducto, int orden, string producto, RenglonUso u)
        => new()
        {
            IdProducto = idProducto, Orden = orden, Producto = producto,
            IdInsumo = u.IdArticulo,
            // La unidad pegada al nombre: «Harina (kg)».
            Insumo = string.IsNullOrWhiteSpace(u.Unidad) ? u.Nombre : u.Nombre + " (" + u.Unidad.Trim() + ")",
            SeUsa = u.SeUsa, Hay = u.Hay, Queda = u.Queda, Falta = u.Falta
        };

    /// <summary>
    /// Group rows carry the Orden value, so their text is replaced by the product label.
    /// GroupFormat "{1}" then shows only that text. Missing stock shows "No se pudo leer", and a
    /// shortfall appends its warning to the number, formatted like the column.
    /// </summary>
    private void GvUso_CustomColumnDisplayText(object? sender, CustomColumnDisplayTextEventArgs e)
    {
        if (e.Column == colUsoProducto)
        {
            if (e.Value is int orden && _productoPorOrden.TryGetValue(orden, out var rotulo))
                e.DisplayText = rotulo;
            return;
        }
        if (e.ListSourceRowIndex < 0 || e.ListSourceRowIndex >= _uso.Count) return;
        var fila = _uso[e.ListSourceRowIndex];
        if (e.Column == colUsoHay && fila.Hay == null) { e.DisplayText = "No se pudo leer"; return; }
        if (e.Column == colUsoQueda && fila.Queda == null) { e.DisplayText = "No se pudo leer"; return; }
        if (e.Column == colUsoQueda && fila.Falta && fila.Queda is { } q)
            e.DisplayText = q.ToString(FormatoCantidad, CultureInfo.CurrentCulture) + "  ⚠ no alcanza";
    }

    /// <summary>Colorea de rojo el insumo que no alcanza: el faltante no es un error de la captura,
    /// pero sí es la razón por la que el guardado no se puede hacer.</summary>
    private void GvUso_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        if (gvUso.GetRow(e.RowHandle) is not FilaUso fila) return;
        if (e.Column == colUsoQueda && fila.Falta)
        {
            var (borde, texto) = ColorSemantico.Suave(ColorSemantico.Malo);
            e.Appearance.BackColor = borde;
            e.Appearance.ForeColor = texto;
        }
        else if ((e.Column == colUsoHay || e.Column == colUsoQueda) && fila.Hay == null)
        {
            // No se pudo leer la existencia: no es un sí y no es un no, es «hay que mirarlo».
            var (borde, texto) = ColorSemantico.Suave(ColorSemantico.Alerta);
            e.Appearance.BackColor = borde;
            e.Appearance.ForeColor = texto;
        }
    }

    /// <summary>
    /// The single place that sets the save button and the status strip. The button needs the form
    /// loaded, no save running, a connection, no failed calculation, at least one row, both
    /// warehouses and a result with SePuedeGuardar; while calculating, it keeps its previous state.
    /// The strip shows the first case that applies: offline, calculating, empty capture, failed
    /// calculation, then the result's reasons and notes.
    /// </summary>
    private void PintarEstado()
    {
        lblCalculando.Text = _preparando ? "Calculando…" : "";
        bool puede = _cargado && !_guardando && !_sinConexion && _fallaPreparacion == null
            && _productos.Count > 0 && IdAlmacenInsumos.HasValue && IdAlmacenPT.HasValue;
        // Mientras calcula, el botón se queda como estaba.
        btnGuardar.Enabled = puede && (_preparando ? btnGuardar.Enabled : _preparacion?.SePuedeGuardar == true);

        if (_sinConexion && _cargado)
        {
            Franja(TextoSinConexion, ColorSemantico.Alerta);
            return;
        }

        var p = _preparacion;
        // While a calculation runs and an older result exists, the strip keeps that result's text
        // unless a save is queued.
        if (_productos.Count > 0 && _preparando)
        {
            if (p == null || _guardarAlTerminar)
                Franja(_guardarAlTerminar
                    ? "Calculando lo que se va a usar… la producción se guarda en cuanto termine."
                    : "Calculando lo que se va a usar…", ColorSemantico.Neutro);
            return;
        }

        if (_productos.Count == 0)
        {
            if (_sinProductosTerminados)
                Franja("Todavía no hay ningún producto terminado en el catálogo. Para registrar lo que se elabora, "
                    + "abra la ficha del artículo, marque «Es compuesto» y «Es producto terminado», y capture en la "
                    + "pestaña Componentes los insumos que lleva cada pieza.",
                    ColorSemantico.Alerta, "Abrir el catálogo de artículos",
                    "Abre el catálogo de artículos para marcar el producto que se elabora.",
                    AbrirCatalogoArticulos);
            else
                Franja("Escriba o escanee en «¿Qué se produjo?» lo que se elaboró y presione Enter, o búsquelo con «+ Agregar».",
                    ColorSemantico.Neutro);
            return;
        }

        if (_fallaPreparacion != null)
        {
            Franja(_fallaPreparacion, ColorSemantico.Malo, boton: "Volver a calcular",
                tooltip: "Vuelve a leer la ficha y la existencia.", accion: PedirPreparacion);
            return;
        }

        // Reached, for example, when there are rows but a warehouse is missing; the strip then
        // keeps what it showed.
        if (p == null) return;

        List<string> avisos = [];
        string? motivo = DocumentoProduccionService.MotivoNoSeGuarda(p);
        if (motivo != null) avisos.Add(motivo);
        // Service notes are added without blanks and duplicates. The note about missing components
        // is dropped when a blocking reason already exists.
        avisos.AddRange(p.Avisos
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Where(a => motivo == null || !a.Contains("sin ellos no se sabe qué insumos", StringComparison.Ordinal))
            .Distinct());

        // Each row that handles expiry but has no date adds one note: unknown lifetime, the date
        // from days of life, or no date at all.
        foreach (var fila in _productos.Where(f => f.ManejaCaducidad && f.Caducidad == null))
        {
            if (fila.VidaDesconocida)
                avisos.Add("No se pudo calcular la caducidad de " + fila.Producto + " por sus días de vida: escríbala en su "
                    + "renglón (si la deja vacía, al guardar se vuelve a calcular).");
            else if (fila.CaducidadPorVida is { } porVida)
                avisos.Add($"El lote de {fila.Producto} entrará con caducidad al {porVida.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}, "
                    + "por los días de vida de su ficha; si es otra, escríbala en su renglón.");
            else
                avisos.Add("El lote de " + fila.Producto + " entrará sin fecha de caducidad: su ficha no tiene días de vida. "
                    + "Si la conoce, escríbala en su renglón.");
        }

        string? boton = null;
        string? tooltip = null;
        Action? accion = null;
        // Missing components or a missing finished-product mark take priority over shortages for
        // the strip button. The cast to int? makes an empty list yield null instead of 0.
        int? primeraFicha = p.SinComponentes.Concat(p.NoSonProductoTerminado).Cast<int?>().FirstOrDefault();
        if (primeraFicha is int idFicha)
        {
            var fila = _productos.FirstOrDefault(f => f.IdArticulo == idFicha);
            boton = "Abrir la ficha";
            tooltip = "Abre la ficha de " + (fila?.Producto ?? "el producto") + " para capturar sus componentes o sus marcas.";
            accion = () => AbrirFicha(idFicha);
        }
        else if (p.Uso.Any(u => u.Falta))
        {
            boton = "Abrir Movimientos al almacén";
            tooltip = "Registre la entrada o la compra de lo que falta en el almacén de insumos; al volver se recalcula.";
            accion = AbrirMovimientosAlmacen;
        }

        // Any blocking reason makes the strip red, and notes alone make it amber. With no notes,
        // the green summary names both warehouses.
        if (avisos.Count > 0)
            Franja(string.Join("\n", avisos), motivo != null ? ColorSemantico.Malo : ColorSemantico.Alerta,
                boton, tooltip, accion);
        else
            Franja($"Todo alcanza: al guardar, los insumos salen de «{lueAlmInsumos.Text}» y lo producido entra a "
                + $"«{lueAlmPT.Text}».", ColorSemantico.Bueno);
    }

    /// <summary>
    /// Also replaces the button's action, so an action from an earlier state cannot run after the
    /// strip changes. A null button hides it.
    /// </summary>
    private void Franja(string texto, Color juicio, string? boton = null, string? tooltip = null, Action? accion = null)
    {
        var (borde, texto_) = ColorSemantico.Suave(juicio);
        lblAvisos.Text = texto;
        lblAvisos.Appearance.BackColor = borde;
        lblAvisos.Appearance.ForeColor = texto_;
        lblAvisos.Appearance.Options.UseBackColor = true;
        lblAvisos.Appearance.Options.UseForeColor = true;
        btnAviso.Visible = boton != null;
        btnAviso.Text = boton ?? "";
        btnAviso.ToolTip = tooltip ?? "";
        _accionAviso = accion;
    }

    private void BtnAviso_Click(object? sender, EventArgs e) => _accionAviso?.Invoke();

    /// <summary>Se abre la ficha del artículo y, al volver, el cálculo se repite.</summary>
    private void AbrirFicha(int idArticulo)
    {
        // Recalculates after the call returns, since the card may now have different components or
        // marks.
        GridDobleClic.AbrirFichaCatalogo(this, "Articulo", idArticulo);
        if (Viva) PedirPreparacion();
    }

    private void AbrirMovimientosAlmacen()
    {
        int? almacen = IdAlmacenInsumos;
        // The movements window starts on the input warehouse read before the call, when one is
        // chosen. A recalculation follows when it returns.
        FrmMovimientoInventario.Mostrar(this, f =>
        {
            if (almacen is int id) f.IniciarEnAlmacen(id);
        });
        if (Viva) PedirPreparacion();
    }

    private void AbrirCatalogoArticulos()
    {
        // Afterward only the finished-product check runs again, and the strip is repainted.
        AbrirVentana(new Consultas.Articulos.ArticulosCatalogoFrm(), "FUNC_ART_EDITAR", "abrir el catálogo de artículos");
        if (Viva) RevisarProductosTerminados();
    }

    /// <summary>
    /// Checks run in order: permission, warehouse lists, production module. Any failure refuses the
    /// form, which posts its own Close. After that, the check box, grid fonts and touch mode are
    /// set. The catalogue is then checked for finished products; a failure there is shown but does
    /// not stop loading. Last, the form subscribes to connection changes.
    /// </summary>
    private void FrmRegistrarProduccion_Load(object? sender, EventArgs e)
    {
        if (!RoleGuard.RequirePermissionAlAbrir(this, "FUNC_PROD_ORDEN_CREAR", "abrir «Registrar producción»"))
        {
            Negar();
            return;
        }

        // Covers only the part that sets warehouse values. The finally block resets it on every
        // exit.
        _cargando = true;
        try
        {
            if (!CargarAlmacenes())
            {
                Negar();
                return;
            }

            if (ModuloProduccionEncendido())
            {
                OfrecerOrdenesProduccion();
                Negar();
                return;
            }

            chkSeparar.Checked = OpcionesDocumento.InsumosPorProducto("PRODUCCION");
            FuenteGridPos.Aplicar(gvProductos, true);
            FuenteGridPos.Aplicar(gvUso, false);
            _tactil = ModoTouch.Activo;
        }
        finally
        {
            _cargando = false;
        }

        try
        {
            _sinProductosTerminados = !HayProductosTerminadosEnCatalogo();
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmRegistrarProduccion.HayProductosTerminados",
                "No se pudo revisar si el catálogo ya tiene productos terminados.", ex, null);
        }

        _cargado = true;
        _sinConexion = DocumentoProduccionService.SinConexionCentral;
        // A refused form returns before this line, so it never subscribes. FormClosed removes the
        // handler.
        ConexionRouter.ModoCambiado += AlCambiarModo;
        PintarEstado();
        txtProducto.Select();
    }

    /// <summary>
    /// Collects any pending calculation, then rereads the connection state. The catalogue is
    /// checked again only while it had no finished products.
    /// </summary>
    private void FrmRegistrarProduccion_Activated(object? sender, EventArgs e)
    {
        RecogerCalculoPendiente();
        if (!_cargado || !Viva) return;
        _sinConexion = DocumentoProduccionService.SinConexionCentral;
        // Al volver del catálogo puede que ya haya productos terminados.
        if (_sinProductosTerminados)
        {
            RevisarProductosTerminados();
            return;
        }
        PintarEstado();
    }

    internal bool SinConexion => _sinConexion;

    /// <summary>
    /// Posts the update to the form's thread with BeginInvoke and checks there that the form is
    /// still alive and loaded. A failure to post is only logged.
    /// </summary>
    private void AlCambiarModo(string modo)
    {
        try
        {
            if (!IsHandleCreated || IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                if (!Viva || !_cargado) return;
                _sinConexion = DocumentoProduccionService.SinConexionCentral;
                PintarEstado();
            }));
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[FrmRegistrarProduccion] cambio de modo: " + ex.Message, null);
        }
    }

    /// <summary>
    /// A failure keeps the previous flag and is logged without a dialog, unlike the same check in
    /// Load.
    /// </summary>
    private void RevisarProductosTerminados()
    {
        try
        {
            _sinProductosTerminados = !HayProductosTerminadosEnCatalogo();
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Registrar("FrmRegistrarProduccion.RevisarProductosTerminados", ex, null);
        }
        PintarEstado();
    }

    /// <summary>
    /// Close is posted rather than called, because Negar runs from Load. _negada makes FormClosing
    /// skip the discard prompt.
    /// </summary>
    private void Negar()
    {
        _negada = true;
        BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// When no warehouse is left after filtering, a test query tells a database failure (error
    /// dialog) apart from there being no usable warehouses (warning). Otherwise both lookups get
    /// the narrowed table, or the filtered table when narrowing returns null; the output lookup
    /// gets a copy. Both start on the same default warehouse.
    /// </summary>
    private bool CargarAlmacenes()
    {
        DataTable tabla = FrmMovimientoInventario.ObtenerCatalogoAlmacenes();
        Franquicias.FranquiciaReportGuard.FiltrarCatalogoAlmacenes(tabla, "id");
        if (tabla.Rows.Count == 0)
        {
            Exception? falla = ProbarConexion();
            if (falla != null)
                Diagnostico.ErroresUi.Mostrar(this, "FrmRegistrarProduccion.CargarAlmacenes",
                    "No se pudo consultar la lista de almacenes: sin ella no se puede registrar la producción.", falla, null);
            else
                XtraMessageBox.Show(this,
                    "No hay ningún almacén que este usuario pueda usar: no hay almacenes activos, o ninguno es de sus tiendas.\n\n"
                    + "Sin el almacén de donde salen los insumos y al que entra lo producido no se puede registrar la producción. "
                    + "Revise Catálogos › Almacenes, o pida que le asignen la tienda en «Usuarios y permisos».",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        DataTable almacenes = AlmacenPredeterminado.AcotarParaInventario(tabla, "id") ?? tabla;
        lueAlmInsumos.Properties.DataSource = almacenes;
        lueAlmPT.Properties.DataSource = almacenes.Copy();
        object? elegido = AlmacenPredeterminado.Elegir(almacenes, "id");
        lueAlmInsumos.EditValue = elegido;
        lueAlmPT.EditValue = elegido;
        return true;
    }

    /// <summary>Distingue una lista de almacenes vacía de una base que no responde.</summary>
    private static Exception? ProbarConexion()
    {
        // Any exception from opening the connection or running the query is returned instead of
        // thrown.
        try
        {
            using SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(ProbarConexion));
            using var cmd = new SqlCommand("SELECT 1", conn);
            cmd.ExecuteScalar();
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    /// <summary>
    /// Reached only when the module is on. Load refuses the form right after this, whatever the
    /// answer.
    /// </summary>
    private void OfrecerOrdenesProduccion()
    {
        if (XtraMessageBox.Show(this,
                "El módulo de Producción está encendido: la producción se registra en Producción › Órdenes de producción.\n\n"
                + "¿Desea abrir «Órdenes de producción» ahora?",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            AbrirVentana(new FrmOrdenesProduccion(), "FUNC_PROD_ORDEN_CREAR", "abrir «Órdenes de producción»");
    }

    /// <summary>Abre una ventana con su permiso: como hija MDI (o activa la que ya está abierta), o como diálogo.</summary>
    private void AbrirVentana(Form frm, string permiso, string que)
    {
        // The new form is disposed on every path that does not show it: no permission, or a form
        // of the same type already open in the MDI parent, which is activated instead. Without an
        // MDI parent, the form is shown modally and disposed when it closes.
        if (!RoleGuard.RequirePermission(this, permiso, que))
        {
            frm.Dispose();
            return;
        }

        Form? mdi = MdiParent;
        if (mdi == null)
        {
            using (frm) frm.ShowDialog(this);
            return;
        }

        Form? abierta = mdi.MdiChildren.FirstOrDefault(f => f.GetType() == frm.GetType() && !f.IsDisposed);
        if (abierta != null)
        {
            frm.Dispose();
            abierta.Activate();
            return;
        }
        frm.MdiParent = mdi;
        frm.Show();
    }

    private void FrmRegistrarProduccion_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Skips the prompt when the close is already cancelled, the form was refused, or Windows
        // is shutting down.
        if (e.Cancel || _negada || e.CloseReason == CloseReason.WindowsShutDown) return;

        // Se cierra la edición antes de mirar si hay captura.
        if (gvProductos.IsEditing) gvProductos.CloseEditor();
        if (_productos.Count == 0) return;

        // Example: one row reads "un producto capturado…", and three rows read "3 productos
        // capturados…". The default button is No, so Enter keeps the capture.
        string queda = _productos.Count == 1
            ? "un producto capturado que no se ha guardado"
            : $"{_productos.Count} productos capturados que no se han guardado";
        if (XtraMessageBox.Show(this, $"Hay {queda}: la producción no se ha registrado.\n\n¿Cerrar y descartarlos?",
                Titulo,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
            != DialogResult.Yes)
            e.Cancel = true;
    }

    private void FrmRegistrarProduccion_FormClosed(object? sender, FormClosedEventArgs e)
    {
        // _cerrada makes Viva false for callbacks posted before closing. Removing the handler
        // drops the event's reference to this form.
        _cerrada = true;
        ConexionRouter.ModoCambiado -= AlCambiarModo;
    }

    /// <summary>
    /// Every posted, background or returning callback checks this before touching the form.
    /// </summary>
    private bool Viva => !_cerrada && !_negada && !IsDisposed && !Disposing;

    private void BtnCancelar_Click(object? sender, EventArgs e) => Close();

    /// <summary>
    /// F5 without modifiers recalculates. With KeyPreview on, the picker shortcut works from
    /// anywhere except the product field, which handles it itself.
    /// </summary>
    private void FrmRegistrarProduccion_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F5 && !e.Alt && !e.Control && !e.Shift)
        {
            e.Handled = e.SuppressKeyPress = true;
            RefrescarVista();
            return;
        }
        if (SelectorArticulos.EsAtajo(e) && !txtProducto.ContainsFocus)
        {
            e.Handled = e.SuppressKeyPress = true;
            AbrirBuscador();
        }
    }

    /// <summary>Vuelve a calcular lo que se va a usar, sin cambiar lo capturado.</summary>
    public void RefrescarVista()
    {
        if (_cargado && Viva) PedirPreparacion();
    }

    private void BtnGuardar_Click(object? sender, EventArgs e)
    {
        if (!btnGuardar.Enabled) return;
        GuardarProduccion();
    }

    /// <summary>
    /// Re-entry guard: a second call while the first is showing dialogs returns at once. The button
    /// stays off during the save, and PintarEstado restores its real state afterward, whether the
    /// save succeeded, was refused or threw.
    /// </summary>
    private void GuardarProduccion()
    {
        if (_guardando) return;
        _guardando = true;
        btnGuardar.Enabled = false;
        try
        {
            GuardarProduccionUnaVez();
        }
        finally
        {
            _guardando = false;
            if (Viva) PintarEstado();
        }
    }

    /// <summary>
    /// Same path as the button, but without checking whether the button is enabled.
    /// </summary>
    internal void PedirGuardarParaPrueba() => GuardarProduccion();

    internal bool GuardadoPendiente => _guardarAlTerminar;

    /// <summary>
    /// Each check below can stop the save, in this order: an open or refused edit, offline, still
    /// calculating (queued instead), no valid result, warehouses, the save permission, and expired
    /// input lots with their authorization. Only then is the document saved from a snapshot of the
    /// rows, followed by the message, the print and the "another?" question.
    /// </summary>
    private void GuardarProduccionUnaVez()
    {
        _rechazoEnCelda = false;
        if (gvProductos.IsEditing) gvProductos.CloseEditor();
        // If the editor is still open or its value was refused, the user stays on that cell and
        // nothing else runs.
        if (gvProductos.IsEditing || _rechazoEnCelda) return;

        // The connection is read again here, rather than trusting the cached flag.
        _sinConexion = DocumentoProduccionService.SinConexionCentral;
        if (_sinConexion)
        {
            _guardarAlTerminar = false;
            Aviso("La caja trabaja sin conexión con el servidor central, y la producción se registra solo con conexión: "
                + "el documento de producción todavía no viaja a la central con la sincronización, así que registrado aquí "
                + "sus movimientos de almacén quedarían sin su documento. Espere a que regrese la conexión y vuelva a guardar; "
                + "lo demás de la caja sigue funcionando.");
            return;
        }

        // Todavía calculando: se guarda en cuanto llegue el resultado.
        if (_preparando)
        {
            // Queued and returns. AplicarPreparacion calls the save again when the current
            // calculation arrives, unless the rows or warehouses change first.
            _guardarAlTerminar = true;
            PintarEstado();
            return;
        }

        var p = _preparacion;
        if (p == null || !p.SePuedeGuardar)
        {
            // With a result, the service explains why it cannot be saved. Without one, the
            // calculation failure is shown, or a prompt to add products.
            Aviso(p != null
                ? DocumentoProduccionService.MotivoNoSeGuarda(p) ?? ""
                : _fallaPreparacion ?? "Agregue lo que se produjo.");
            return;
        }

        if (IdAlmacenInsumos is not int almIns || IdAlmacenPT is not int almPT)
        {
            Aviso("Elija de qué almacén salen los insumos y a qué almacén entra lo producido.");
            return;
        }

        // Saving checks its own permission, separate from the one checked when the form opened.
        if (!RoleGuard.RequirePermission(this, "FUNC_PROD_ORDEN_APLICAR",
                "registrar la producción (salen los insumos y entra el producto terminado)"))
            return;

        List<ProduccionOrdenService.InsumoLoteCaducado> caducados;
        try
        {
            // Expired lots are looked up in the input warehouse of the current result. A failure
            // to look them up stops the save.
            caducados = DocumentoProduccionService.RevisarLotesCaducados(p, almIns);
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmRegistrarProduccion.RevisarLotesCaducados",
                "No se pudo revisar si algún insumo sale de un lote vencido: la producción no se registró. Vuelva a intentarlo.",
                ex, $"AlmInsumos={almIns}");
            return;
        }
        // Refusing the authorization ends the save without a message. An empty authorization set
        // is passed on as null.
        if (!LoteCaducadoProduccionUi.Autorizar(this, "esta producción", caducados, out var autorizados))
            return;

        var lineas = Lineas;
        DocumentoProduccionService.Resultado r;
        Cursor = Cursors.WaitCursor;
        try
        {
            r = GuardarDocumento(lineas, almIns, almPT, autorizados.Count == 0 ? null : autorizados);
        }
        catch (Exception ex) when (EsNegativaDelNegocio(ex))
        {
            Cursor = Cursors.Default;
            XtraMessageBox.Show(this, "La producción no se registró.\n\n" + ex.Message, Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            PedirPreparacion();
            return;
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            Diagnostico.ErroresUi.Mostrar(this, "FrmRegistrarProduccion.Guardar",
                "No se pudo registrar la producción: no se guardó nada.", ex,
                $"Renglones={lineas.Count} AlmInsumos={almIns} AlmPT={almPT}");
            PedirPreparacion();
            return;
        }
        finally
        {
            // Restores the cursor on every path. The earlier resets return it to normal before the
            // message boxes open.
            Cursor = Cursors.Default;
        }

        // Warning icon when the service reported lot or accounting-entry notes; information icon
        // otherwise.
        XtraMessageBox.Show(this, MensajeGuardado(r), Titulo, MessageBoxButtons.OK,
            r.AvisosLotes.Count + r.AvisosPoliza.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        ImprimirDocumento(this, r.IdDocumento, chkSeparar.Checked);

        bool otra = XtraMessageBox.Show(this, "¿Desea registrar otra producción?", Titulo,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        // Cleared whatever the answer, and before closing, so FormClosing finds no rows and does
        // not ask about discarding.
        Limpiar();
        if (!otra) Close();
    }

    /// <summary>
    /// Lot notes and accounting-entry notes are listed as bullets only when present. The entry note
    /// names the document folio, so the entry can be regenerated later.
    /// </summary>
    private string MensajeGuardado(DocumentoProduccionService.Resultado r)
    {
        var sb = new StringBuilder();
        sb.Append($"Producción registrada con el folio {r.Folio}.");
        sb.Append($"\n\nLos insumos salieron de «{lueAlmInsumos.Text}» y lo producido entró a «{lueAlmPT.Text}».");
        if (r.AvisosLotes.Count > 0)
            sb.Append("\n\nLotes:\n• " + string.Join("\n• ", r.AvisosLotes));
        if (r.AvisosPoliza.Count > 0)
            sb.Append("\n\nLa póliza contable no quedó registrada (el inventario sí se movió):\n• "
                + string.Join("\n• ", r.AvisosPoliza)
                + "\nSe registra después en Inventarios › Producción › Producción por documento: elija el documento "
                + r.Folio + " y presione «Regenerar póliza». Avise a quien lleva la contabilidad.");
        return sb.ToString();
    }

    /// <summary>
    /// Raising _generacion makes any calculation still running stale, so its result cannot repaint
    /// the cleared form.
    /// </summary>
    private void Limpiar()
    {
        if (gvProductos.IsEditing) gvProductos.HideEditor();
        _guardarAlTerminar = false;
        _generacion++;
        _preparando = false;
        _preparacion = null;
        _fallaPreparacion = null;
        _productos.Clear();
        _uso.Clear();
        txtProducto.Text = "";
        PintarEstado();
        if (Viva) txtProducto.Select();
    }

    /// <summary>
    /// The quantity editor types with the numeric mask from CantidadInventario but displays with
    /// FormatoCantidad, because UseMaskAsDisplayFormat is off. The date editor uses day/month/year
    /// for both typing and display. The quantity column and the three usage figures share the same
    /// format and right alignment.
    /// </summary>
    private void ConfigurarUi()
    {
        _segundoPlano = new SegundoPlanoUi(this);

        gridProductos.DataSource = _productos;
        gridUso.DataSource = _uso;

        repoCantidad.MaskSettings.Set("MaskManagerType", typeof(DevExpress.Data.Mask.NumericMaskManager));
        repoCantidad.MaskSettings.Set("mask", CantidadInventario.Mascara);
        repoCantidad.UseMaskAsDisplayFormat = false;
        repoCantidad.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        repoCantidad.DisplayFormat.FormatString = FormatoCantidad;

        repoCaducidad.MaskSettings.Set("MaskManagerType", typeof(DevExpress.Data.Mask.DateTimeMaskManager));
        repoCaducidad.MaskSettings.Set("mask", "dd/MM/yyyy");
        repoCaducidad.UseMaskAsDisplayFormat = true;

        repoQuitar.Buttons[0].ToolTip = "Quita este producto de la producción.";

        string fmt = FormatoCantidad;
        foreach (var col in new[] { colCantidad, colUsoSeUsa, colUsoHay, colUsoQueda })
        {
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = fmt;
            col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            col.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        }

        T.AccionPrincipal(btnGuardar);
        btnGuardar.ToolTip = "Registra la producción: salen los insumos y entra el producto terminado. Después se imprime el documento.";
        btnAgregar.ToolTip = "Busca el producto terminado por su nombre (también con Ctrl+B).";
        txtProducto.ToolTip = "Escriba la clave o escanee el código del producto terminado y presione Enter. Ctrl+B busca por nombre.";
        chkSeparar.ToolTip = "Apagada: los insumos sumados. Encendida: lo que usa cada producto terminado, uno debajo del otro.";

        GridDobleClic.Propio(gvProductos);
        GridDobleClic.Propio(gvUso);
        GridViewHelper.AsegurarScroll(gvProductos);
        GridViewHelper.AsegurarScroll(gvUso);
        PintarEstado();
    }

    /// <summary>
    /// Up to four decimals with thousands separators: 1234.5 shows as 1,234.5 and 2 as 2, with
    /// separators following the culture that formats it.
    /// </summary>
    private static string FormatoCantidad => "#,##0." + new string('#', 4);

    /// <summary>Mensaje de negativa del negocio: aviso, no ventana de error.</summary>
    private void Aviso(string texto)
        => XtraMessageBox.Show(this, texto, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Una negativa del negocio —una InvalidOperationException de la propia aplicación— es aviso,
    /// no ventana de error.</summary>
    private static bool EsNegativaDelNegocio(Exception ex)
        => ex is InvalidOperationException && ex is not ObjectDisposedException
        && (ex.Source ?? "").StartsWith("IxriZo", StringComparison.Ordinal);
}
