namespace IxriZo.Impresion;

public sealed partial class CotizacionPropuestaReport
{
    /// <summary>
    /// Missing, null or blank parameters all read as an empty string, so callers test only Length
    /// == 0.
    /// </summary>
    private string TextoParametro(string p) => Parameters[p]?.Value?.ToString()?.Trim() ?? string.Empty;

    /// <summary>True si un monto (texto de parámetro) está vacío o en cero.</summary>
    private bool MontoVacio(string p)
        => !decimal.TryParse(TextoParametro(p), System.Globalization.NumberStyles.Any,
               System.Globalization.CultureInfo.CurrentCulture, out var v) || v == 0;
}
