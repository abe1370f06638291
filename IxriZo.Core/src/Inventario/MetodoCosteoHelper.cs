namespace IxriZo.Core.Inventario;

/// <summary>
/// El método con que la sucursal valora sus salidas, leído del texto del
/// catálogo. Reconoce último costo y PEPS/FIFO; todo lo demás es Promedio.
/// </summary>
public static class MetodoCosteoHelper
{
    public static MetodoCosteo Parse(string? texto)
    {
        var t = (texto ?? string.Empty).Trim().ToUpperInvariant();
        // Matched by substring on uppercase, so "ÚLTIMO" and "ULTIMO" both match without depending
        // on the accent; this is checked before PEPS.
        if (t.Contains("LTIM"))
            return MetodoCosteo.Ultimo;
        if (t.Contains("PEPS") || t.Contains("FIFO"))
            return MetodoCosteo.Peps;
        // Empty or unrecognised text falls back to average cost.
        return MetodoCosteo.Promedio;
    }

    /// <summary>
    /// La columna de costo que corresponde al método: el último costo para
    /// Ultimo, el costo promedio para los demás.
    /// </summary>
    public static string ColumnaCosto(MetodoCosteo m)
        => m == MetodoCosteo.Ultimo ? "CostoUltimo" : "CostoPromedio";
}
