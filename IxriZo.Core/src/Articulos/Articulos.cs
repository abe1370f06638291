namespace IxriZo.Core.Articulos;

/// <summary>
/// Cómo resuelve un artículo cuando la captura no coincide con su precio.
/// <list type="bullet">
/// <item><c>Ninguna</c>: el precio se acepta sin preguntar.</item>
/// <item><c>PonerImpuestos</c>: se propone agregar los impuestos al precio capturado.</item>
/// <item><c>QuitarImpuestos</c>: se propone quitar los impuestos del precio capturado.</item>
/// </list>
/// </summary>
public enum ConversionPrecioVenta
{
    Ninguna,
    PonerImpuestos,
    QuitarImpuestos
}

/// <summary>
/// Tipo de dato de un campo de artículo.
/// </summary>
public enum TipoCampoArticulo
{
    Texto,
    Numero,
    Fecha,
    SiNo,
    Lista
}

/// <summary>
/// Los grupos por los que puede AGRUPAR el catálogo de búsqueda.
/// </summary>
public enum AgrupacionBusqueda
{
    /// <summary>
    /// Explicit numbers suggest the values are stored, so renumbering would change the meaning of
    /// saved choices.
    /// </summary>
    Ninguna = 0,
    Familia = 1,
    Subfamilia = 2,
    Categoria = 3
}

/// <summary>
/// Dónde se captura la unidad: punto de venta, movimientos de almacén o conteo de inventario.
/// Lo que SE GRABA en movimientos y detalle no cambia: siempre es la unidad base.
/// </summary>
public enum AmbitoUnidadEntrada
{
    /// <summary>
    /// Clave maps any value not listed there, including PuntoVenta, to the point-of-sale key.
    /// </summary>
    PuntoVenta,
    MovimientosAlmacen,
    ConteoInventario
}

/// <summary>
/// Si un artículo es alternativa del artículo que se está revisando.
/// </summary>
public enum EstadoEquivalente
{
    NoEsEquivalente,
    Resuelve,
    Desactivado
}
