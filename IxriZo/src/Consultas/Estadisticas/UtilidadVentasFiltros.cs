namespace IxriZo.Consultas.Estadisticas;

/// <summary>
/// Los filtros ya armados del reporte de utilidad por ventas; cada uno vacío o empezando con AND.
/// </summary>
internal sealed class UtilidadVentasFiltros
{
    /// <summary>Tienda de la venta (alias v).</summary>
    public string Tienda { get; init; } = "";
    /// <summary>Cajas de la venta (alias v).</summary>
    public string Caja { get; init; } = "";
    /// <summary>Cajeros de la venta (alias v).</summary>
    public string Cajero { get; init; } = "";
    /// <summary>Vendedores de la venta (alias v).</summary>
    public string Vendedor { get; init; } = "";
    /// <summary>Familia, subfamilia, categoría o artículo (alias a).</summary>
    public string Articulo { get; init; } = "";
}
