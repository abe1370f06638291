using DevExpress.XtraEditors;
using IxriZo.Core.Articulos;
using IxriZo.Core.Compras;
using IxriZo.Core.Inventario;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace IxriZo.Articulos
{
  // Campos de trabajo del formulario que las demás piezas leen y escriben.
  public partial class AltaRapidaArticuloFrm
  {
    /// Claves de la huella de la captura para las tablas del formulario.
    private const string ClavePrecios = "Precios";
    private const string ClaveProveedores = "Proveedores";
    private const string ClaveTallas = "Tallas";
    private const string ClaveEquivalencias = "Equivalencias";
    private const string ClaveComponentes = "Componentes";
    private const string ClaveFotos = "Fotos";

    private DataTable _dtPrecios;
    private DataTable _dtArticulosProveedor;
    private DataTable _dtTallasArt;
    private DataTable _dtComponentesCompuestos;
    private DataTable _dtArticulosComponentes;
    private DataTable _dtEquivalencias;
    private DataTable _dtProveedores;
    private DataTable _dtFamilias;
    private DataTable _dtSubFamilias;
    private DataTable _dtCategorias;
    private DataTable _dtListasPrecios;
    private readonly DataTable _dtEsquemasImpuesto = new DataTable();

    /// Columnas reales de cada tabla (nombre buscado → nombre en la base), las llena CargarColumnas.
    private readonly Dictionary<string, string> _colsPrecios = new Dictionary<string, string>();
    private readonly Dictionary<string, string> _colsArticulosProveedor = new Dictionary<string, string>();
    private readonly Dictionary<string, string> _colsExistencias = new Dictionary<string, string>();
    private readonly Dictionary<string, string> _colsProveedores = new Dictionary<string, string>();

    /// Orden de la captura guiada.
    private readonly List<Control> _secuenciaGuiada = new List<Control>();
    private BaseMargen _metodoUtilidad;
    private decimal _factorExtraccionPrecio = 1m;
    private Dictionary<object, string> _huella = new Dictionary<object, string>();
    private string _huellaPrecios;
    private string _skuGuardado;

    /// Proveedores leídos al cargar: último costo y tiempo de entrega.
    private readonly Dictionary<int, (decimal costo, int tiemEntrega)> _proveedoresCargados = new Dictionary<int, (decimal costo, int tiemEntrega)>();

    private readonly List<DefinicionCampoArticulo> _camposAdic = new List<DefinicionCampoArticulo>();
    private readonly Dictionary<int, BaseEdit> _editoresCampoAdic = new Dictionary<int, BaseEdit>();
    private IReadOnlyList<CatalogoExt> _catalogosExt = new List<CatalogoExt>();
    private IReadOnlyList<ValorExt> _valoresExt = new List<ValorExt>();
    private readonly Dictionary<int, LookUpEdit> _editoresCatExt = new Dictionary<int, LookUpEdit>();
    private readonly Dictionary<int, SimpleButton> _botonesMasCatExt = new Dictionary<int, SimpleButton>();

    /// Costos del almacén elegido para los componentes; -1 = aún no leídos.
    private int _idAlmacenDeCostos = -1;
    private readonly Dictionary<int, decimal> _costoUltimoAlmacen = new Dictionary<int, decimal>();
    private readonly Dictionary<int, decimal> _costoPromedioAlmacen = new Dictionary<int, decimal>();
    private readonly Dictionary<int, List<ConsumoFifoCalc.CapaConId>> _capasAlmacen = new Dictionary<int, List<ConsumoFifoCalc.CapaConId>>();
    private readonly Dictionary<int, string> _nombreComponente = new Dictionary<int, string>();
    private readonly Dictionary<int, string> _claveSatPorUnidad = new Dictionary<int, string>();

    /// Imágenes por ranura y si cambiaron desde que se cargaron.
    private readonly byte[][] _slotBytes = new byte[IMG_SLOTS][];
    private readonly bool[] _slotModificado = new bool[IMG_SLOTS];

    /// Geometría de diseño de cada pestaña y la diferencia entre el tab y su página.
    private readonly Dictionary<DevExpress.XtraTab.XtraTabPage, List<(Control Control, GeometriaDiseno Geometria)>> _geometriaPaginas =
      new Dictionary<DevExpress.XtraTab.XtraTabPage, List<(Control Control, GeometriaDiseno Geometria)>>();
    private int _dAnchoPagina;
    private int _dAltoPagina;
  }
}
