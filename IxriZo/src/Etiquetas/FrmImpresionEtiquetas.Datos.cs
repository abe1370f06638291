using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxriZo.Core.Etiquetas;
using IxriZo.Consultas;
using IxriZo.Security;
using IxriZo.Helpers;
using DevExpress.XtraGrid.Columns;

namespace IxriZo.Etiquetas;

/// <summary>
/// Formulario de impresión masiva de etiquetas de artículos.
/// Muestra datos reales de la BD: todos los artículos activos con filtros
/// por categoría, familia, subfamilia, tipo, almacén, tienda y nivel de precio.
/// Cada renglón aporta a la etiqueta:
///   Clave, Nombre, Precio (NivelPrecio), Existencia, Almacen, Tienda,
///   Categoria, Familia, Subfamilia, Tipo, Proveedor, Unidad
/// </summary>
public partial class FrmImpresionEtiquetas : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// These texts are also the combo items and are compared by string. Renaming one here changes
    /// both the combo and the comparisons.
    /// </summary>
    private const string ModoPersonalizada = "Personalizada";
    private const string ModoExistencia    = "Existencia actual";
    private const string ModoRecibido      = "Lo que acaba de entrar";

    /// <summary>True mientras se llenan los combos: sus eventos no recargan.</summary>
    private bool _cargandoFiltros;

    // Cómo guarda la base los precios (se detecta en CargarNivelesPrecio).
    private bool _tienePrecios;
    private bool _tieneNivel;
    /// <summary>
    /// A null value means no list filter. This is set by ResolverListaPrincipal.
    /// </summary>
    private int? _idListaPrecio;
    private bool _tieneLista;

    private EtiquetaConfig _cfg = new();
    /// <summary>
    /// This is used only until CargarPlantillas replaces it at load time. It sets a 60 × 30 size.
    /// </summary>
    private EtiquetaPlantilla _plantilla = EtiquetaPlantilla.Nueva("Predeterminada", 60f, 30f);

    // Modo nuevo: artículos recién capturados → copias por Id_Articulo, sin filtros.
    private readonly Dictionary<int, int> _copiasRecibidas = new();

    /// <summary>Renglones del grid: artículos, personas o la etiqueta libre,
    /// según el origen elegido.</summary>
    private DataTable _articulos = new();
    /// <summary>
    /// These two lists stay aligned by index: _copiasPorArticulo[i] is the number of copies for
    /// _filasSeleccionadas[i].
    /// </summary>
    private List<DataRow> _filasSeleccionadas = new();
    private List<int> _copiasPorArticulo = new();
}
