using System.Globalization;

namespace IxriZo.Core.Compras;

/// <summary>Sobre qué monto se saca la utilidad (ver <see cref="BaseMargen"/>): MARKUP sobre costo o
/// MARKDOWN sobre precio de venta. La decide la configuración de la tienda
/// (<see cref="ClaveConfig"/>).
///
/// El porcentaje se guarda siempre en su forma canónica (markup sobre costo); esta clase lo traduce
/// a la base que se muestra y se captura.
/// </summary>
public static class MargenBase
{
    /// <summary>El aviso cuando el margen no cabe en lo que el sistema puede guardar.</summary>
    public const string AvisoNoCabe =
        "Su margen pasa de lo que el sistema puede guardar (99,999.99 % sobre costo, 99.90 % sobre venta): el precio se guarda SIN margen de alta. Casi siempre es un costo mal capturado; revíselo.";

    /// <summary>El valor MARKUP SOBRE COSTO en la configuración de la tienda.</summary>
    public const string ValorSobreCosto = "MARKUP";

    /// <summary>El valor MARKDOWN en la configuración de la tienda.</summary>
    public const string ValorSobreVenta = "MARKDOWN";

    /// <summary>La clave de configuración que dice sobre qué monto se saca la utilidad.</summary>
    public const string ClaveConfig = "PRECIOS_METODO_UTILIDAD";

    /// <summary>El markup más grande que cabe al guardarlo.</summary>
    public const decimal MarkupMaximoGuardable = 99999.9999m;

    /// <summary>El margen sobre venta más grande que se puede teclear: nunca llega a 100 %.</summary>
    public const decimal MaximoSobreVentaTecleable = 99.99m;

    /// <summary>El nombre de una base, para poner junto al porcentaje («6.53 % sobre venta»).</summary>
    public static string Nombre(BaseMargen b) => b == BaseMargen.SobreCosto ? "sobre costo" : "sobre venta";

    /// <summary>
    /// La utilidad de un precio frente a su costo, expresada con la base pedida. Sobre venta da 0
    /// cuando no hay costo o precio.
    /// </summary>
    public static decimal De(decimal precio, decimal costo, BaseMargen b) =>
        b == BaseMargen.SobreCosto
            ? RepreciarPorCompra.Margen(precio, costo)
            : costo <= 0m || precio <= 0m ? 0m : Math.Round((precio - costo) / precio * 100m, 4, MidpointRounding.AwayFromZero);

    /// <summary>El porcentaje GUARDADO (siempre markup sobre costo) llevado a la base dada. Null
    /// cuando no tiene equivalente: −100 % o menos en MARKDOWN.</summary>
    public static decimal? DesdeMarkup(decimal markupPct, BaseMargen b)
    {
        // Stored values are already markup on cost, so no conversion or rounding applies.
        if (b == BaseMargen.SobreCosto)
            return markupPct;
        // m = u / (100 + u) · 100; for example a 25 % markup gives 20 % on sale. At −100 % the
        // denominator is zero, so null is returned instead.
        return markupPct <= -100m ? null : Math.Round(markupPct / (100m + markupPct) * 100m, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>El porcentaje de la base dada llevado a markup sobre costo. Null sobre venta a 100 %
    /// o más.</summary>
    public static decimal? AMarkup(decimal pct, BaseMargen b)
    {
        if (b == BaseMargen.SobreCosto)
            return pct;
        // Inverse of DesdeMarkup: u = m / (100 − m) · 100; 20 % on sale gives 25 % markup. At 100
        // % on sale or more the price would be infinite or negative, so null is returned.
        return pct >= 100m ? null : Math.Round(pct / (100m - pct) * 100m, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>El texto del porcentaje en la base dada: "6.53 % sobre venta". «sin precio» cuando no
    /// tiene equivalente en esa base.</summary>
    public static string Texto(decimal markupPct, BaseMargen b)
    {
        decimal? v = DesdeMarkup(markupPct, b);
        // The result is shown with up to two decimals, although the conversion keeps four.
        return v is null ? "sin precio" : $"{v.Value:0.##} % {Nombre(b)}";
    }

    /// <summary>Si el markup cabe al guardarlo: entre −99 999.9999 % y 99 999.9999 %.</summary>
    public static bool CabeEnPrecios(decimal markupPct) => markupPct >= -99999.9999m && markupPct <= 99999.9999m;

    /// <summary>
    /// El markup que se guarda, o null cuando no hay o no cabe.
    /// </summary>
    public static decimal? ParaGuardar(decimal? markupPct) =>
        markupPct is { } m && CabeEnPrecios(m) ? m : null;

    /// <summary>El tope de captura en la base dada.</summary>
    public static decimal MaximoCapturable(BaseMargen b) =>
        b == BaseMargen.SobreCosto ? 100000m : MaximoSobreVentaTecleable;

    /// <summary>
    /// Lee el valor de la configuración de la tienda: "MARKUP" o "MARKDOWN". Null cuando el valor no
    /// es ninguno de los dos: quien llama decide qué base toma.
    /// </summary>
    public static BaseMargen? DesdeConfig(string? valor)
    {
        string v = (valor ?? string.Empty).Trim();
        // Matching ignores case and surrounding spaces; anything else, including empty, returns
        // null rather than a default.
        if (string.Equals(v, ValorSobreVenta, StringComparison.OrdinalIgnoreCase))
            return BaseMargen.SobreVenta;
        if (string.Equals(v, ValorSobreCosto, StringComparison.OrdinalIgnoreCase))
            return BaseMargen.SobreCosto;
        return null;
    }

    /// <summary>El valor de la configuración para una base.</summary>
    public static string AConfig(BaseMargen b) => b == BaseMargen.SobreCosto ? ValorSobreCosto : ValorSobreVenta;

    /// <summary>La otra base.</summary>
    public static BaseMargen Otra(BaseMargen b) => b == BaseMargen.SobreCosto ? BaseMargen.SobreVenta : BaseMargen.SobreCosto;

    /// <summary>El nombre largo, para el título de la ventana y los mensajes.</summary>
    public static string NombreLargo(BaseMargen b) =>
        b == BaseMargen.SobreCosto ? "Utilidad sobre el costo (Mark Up)" : "Margen sobre el precio de venta (Mark Down)";

    /// <summary>El rótulo de la ventana.</summary>
    public static string Rotulo(BaseMargen b) => b == BaseMargen.SobreCosto ? "Utilidad s/costo %" : "Margen s/venta %";

    /// <summary>El rótulo corto.</summary>
    public static string RotuloCorto(BaseMargen b) => b == BaseMargen.SobreCosto ? "Utilidad %" : "Margen %";

    /// <summary>
    /// Por qué el porcentaje NO se puede capturar en la base dada: sobre venta un margen mayor a
    /// <see cref="MaximoSobreVentaTecleable"/>, y sobre costo uno de −100 % o menor. Null el resto.
    /// </summary>
    public static string? MotivoNoCapturable(decimal pct, BaseMargen b)
    {
        // On sale only the upper bound is checked; negative margins pass. On cost only the lower
        // bound of −100 % is checked.
        if (b == BaseMargen.SobreVenta)
            return pct > MaximoSobreVentaTecleable
                ? "Un margen sobre el precio de venta tiene que ser menor a 100 % (como máximo "
                  + MaximoSobreVentaTecleable.ToString("0.##", CultureInfo.InvariantCulture) + " %): el 100 % sería un precio en el que todo es utilidad y el costo vale cero."
                : null;
        return pct <= -100m ? "Una utilidad sobre el costo de −100 % o menos dejaría el precio en cero o negativo." : null;
    }

    /// <summary>
    /// El precio que da un costo y un porcentaje en la base dada, o null cuando el porcentaje no se
    /// puede capturar en esa base (ver <see cref="MotivoNoCapturable"/>) o no hay costo. Sobre costo el
    /// precio es costo (1 + u) y sobre venta costo / (1 − m).
    /// </summary>
    public static decimal? Precio(decimal costo, decimal pct, BaseMargen b)
    {
        // A missing cost, or a percentage the base cannot take, gives null, so the division on
        // sale never reaches a zero or negative denominator.
        if (costo <= 0m || MotivoNoCapturable(pct, b) is not null)
            return null;
        // For example, cost 80 at 20 % gives 96 on cost and 100 on sale. The result is not rounded
        // here.
        return b == BaseMargen.SobreCosto ? costo * (1m + pct / 100m) : costo / (1m - pct / 100m);
    }

    /// <summary>
    /// El porcentaje que deja ese precio sobre ese costo, en la base dada, o null cuando no se puede
    /// definir (sin costo, o sobre venta a precio nulo o negativo).
    /// </summary>
    public static decimal? Porcentaje(decimal precio, decimal costo, BaseMargen b)
    {
        if (costo <= 0m)
            return null;
        // Unlike De, this is not rounded, and a zero or negative price on cost still gives a
        // value, for example −100 % at price 0.
        return b == BaseMargen.SobreVenta
            ? precio > 0m ? (precio - costo) / precio * 100m : null
            : (precio - costo) / costo * 100m;
    }

    /// <summary>
    /// La utilidad de una venta en porcentaje, sobre la venta o sobre el costo según la base. Null
    /// cuando el monto de esa base es cero.
    /// </summary>
    public static decimal? DeVenta(decimal venta, decimal costo, BaseMargen b)
    {
        // Only a zero base gives null; a negative base still divides.
        decimal sobre = b == BaseMargen.SobreVenta ? venta : costo;
        return sobre == 0m ? null : (venta - costo) * 100m / sobre;
    }

    /// <summary>
    /// La expresión SQL del porcentaje de utilidad en la base dada, para los reportes. Da
    /// <paramref name="siNoHay"/> cuando el monto de la base es cero.
    /// </summary>
    public static string ExpresionSql(string ventaExpr, string costoExpr, BaseMargen b, string siNoHay = "0") =>
        $"CASE WHEN ({(b == BaseMargen.SobreCosto ? costoExpr : ventaExpr)}) <> 0 "
        + $"THEN (({ventaExpr}) - ({costoExpr})) * 100.0 / ({(b == BaseMargen.SobreCosto ? costoExpr : ventaExpr)}) ELSE {siNoHay} END";
}
