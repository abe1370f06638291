using System;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Con qué ámbito se evalúa un descuento: el general de la venta, o el de una
/// línea. Solo cambia la redacción del mensaje de autorización.
/// </summary>
public enum AmbitoDescuento
{
    /// <summary>Descuento general de la venta.</summary>
    General,

    /// <summary>Descuento por línea.</summary>
    Linea,
}

/// <summary>
/// Los dos umbrales de la política de descuentos, acotados a 0-100 %. Los dos en
/// cero es la configuración por defecto y significa "sin política": el flujo de
/// descuentos solo respeta el permiso del cajero y el tope de 100 %.
/// </summary>
public readonly struct PoliticaDescuento
{
    /// <summary>% hasta el que aplica sin supervisor; 0 = no hay banda libre.</summary>
    public decimal MaxSinAutorizacion { get; }

    /// <summary>% por encima del cual no se puede pasar nunca; 0 = sin techo absoluto.</summary>
    public decimal MaxAbsoluto { get; }

    public PoliticaDescuento(decimal maxSinAutorizacion, decimal maxAbsoluto)
    {
        // Both thresholds are normalized to 0-100, so 0 means "not configured" and a negative
        // value is treated the same way.
        MaxSinAutorizacion = Normalizar(maxSinAutorizacion);
        MaxAbsoluto = Normalizar(maxAbsoluto);
    }

    /// <summary>Política por defecto: sin banda libre y sin techo (comportamiento de siempre).</summary>
    public static PoliticaDescuento SinPolitica => new(0m, 0m);

    /// <summary>True cuando hay una banda en la que se descuenta sin autorización de supervisor.</summary>
    public bool HayBandaLibre => MaxSinAutorizacion > 0m;

    /// <summary>True cuando hay un techo duro configurado.</summary>
    public bool HayTecho => MaxAbsoluto > 0m;

    private static decimal Normalizar(decimal v) => v <= 0m ? 0m : v > 100m ? 100m : v;

    /// <summary>
    /// TECHO EFECTIVO del artículo: el más restrictivo entre el de la política y el
    /// propio del artículo. Sin techo de política el techo lo manda el artículo; los
    /// dos recortados a 100 %.
    /// </summary>
    public decimal? TechoEfectivo(decimal? maxPctArticulo)
    {
        // An article cap of zero, negative or null counts as "no article cap", not as a 0 % cap.
        decimal? art = maxPctArticulo is > 0m ? Math.Min(100m, maxPctArticulo.Value) : null;
        if (!HayTecho) return art;
        // The stricter of the policy ceiling and the article cap wins. For example, article 30 and
        // policy 20 give 20.
        return art.HasValue ? Math.Min(art.Value, MaxAbsoluto) : MaxAbsoluto;
    }
}

/// <summary>
/// Lo que decide la política sobre un % de descuento solicitado.
/// </summary>
public readonly struct VeredictoDescuento
{
    public decimal PctAplicable { get; }

    public bool Topado { get; }

    public bool ExigeAutorizacion { get; }

    public string Motivo { get; }

    internal VeredictoDescuento(decimal pct, bool topado, bool exige, string motivo)
    {
        PctAplicable = pct;
        Topado = topado;
        ExigeAutorizacion = exige;
        Motivo = motivo;
    }

    /// <summary>True cuando aplica tal cual se pidió, sin tope ni autorización de por medio.</summary>
    public bool EsLibre => !Topado && !ExigeAutorizacion;
}

/// <summary>
/// Evaluación PURA de la política de descuentos: el % se acota a 100 y, si pasa el
/// techo (el más restrictivo entre el de la política y el del artículo) o la banda
/// libre sin supervisor, se topa o se pide autorización con un mensaje para el cajero.
/// </summary>
public static class DescuentoPolitica
{
    /// <summary>
    /// Evalúa pedir <paramref name="pctSolicitado"/> % de descuento contra <paramref name="politica"/>.
    /// <paramref name="tienePermiso"/> = el cajero puede cambiar el descuento; <paramref name="ambito"/>
    /// solo cambia la redacción del mensaje; <paramref name="maxPctArticulo"/> es el tope propio del artículo.
    /// </summary>
    public static VeredictoDescuento Evaluar(
        decimal pctSolicitado, PoliticaDescuento politica, bool tienePermiso,
        AmbitoDescuento ambito = AmbitoDescuento.General, decimal? maxPctArticulo = null)
    {
        // A request of zero or negative returns "no discount" without asking for authorization,
        // even if the cashier has no permission.
        if (pctSolicitado <= 0m) return new(0m, false, false, "");

        decimal pct = pctSolicitado;
        bool topado = false;
        string motivo = "";

        if (pct > 100m)
        {
            pct = 100m;
            topado = true;
            motivo = "El descuento no puede pasar del 100 %.";
        }

        // Techo: el más restrictivo entre el de la política y el del artículo.
        // Aplica aun con autorización: es un tope duro, no una banda de aprobación.
        decimal? techo = politica.TechoEfectivo(maxPctArticulo);
        if (techo is { } t && pct > t)
        {
            // When both ceilings are equal, the message blames the article.
            bool artMasRestrictivo = maxPctArticulo is > 0m
                && Math.Min(100m, maxPctArticulo.Value) <= t;
            pct = t;
            topado = true;
            motivo = artMasRestrictivo
                ? $"Este artículo no admite más de {Pct(t)} de descuento; se aplicó ese máximo."
                : $"El máximo autorizado en esta caja es {Pct(t)}; se aplicó ese máximo.";
        }

        // Sin permiso: cualquier descuento exige autorización.
        if (!tienePermiso)
            return new(pct, topado, true,
                Unir(motivo, $"Aplicar {Etiqueta(ambito)} requiere autorización."));

        // Con permiso pero por encima de la banda libre: un supervisor confirma.
        if (politica.HayBandaLibre && pct > politica.MaxSinAutorizacion)
            return new(pct, topado, true,
                Unir(motivo, $"Sin autorización se puede aplicar hasta {Pct(politica.MaxSinAutorizacion)}; " +
                             $"{Pct(pct)} necesita el visto bueno de un supervisor."));

        return new(pct, topado, false, motivo);
    }

    /// <summary>
    /// Evalúa un descuento capturado en PESOS sobre una línea: el monto se pasa a %
    /// sobre el subtotal del renglón y se evalúa con la misma regla; si queda topado,
    /// el monto se recalcula con el % aplicable. El monto nunca pasa del subtotal.
    /// </summary>
    public static (decimal Monto, VeredictoDescuento Veredicto) EvaluarMonto(
        decimal montoSolicitado, decimal subtotalLinea,
        PoliticaDescuento politica, bool tienePermiso, decimal? maxPctArticulo = null)
    {
        if (montoSolicitado <= 0m || subtotalLinea <= 0m)
            return (0m, new VeredictoDescuento(0m, false, false, ""));

        // The amount is converted to a percentage of the line subtotal. For example, 25 on 200
        // gives 12.5 %.
        var veredicto = Evaluar(
            montoSolicitado / subtotalLinea * 100m, politica, tienePermiso,
            AmbitoDescuento.Linea, maxPctArticulo);
        // When not capped, the original amount is kept as captured, avoiding the round trip
        // through the percentage and its rounding.
        decimal monto = veredicto.Topado
            ? Math.Round(subtotalLinea * (veredicto.PctAplicable / 100m), 2)
            : montoSolicitado;
        // This trims the amount to the subtotal.
        return (Math.Min(monto, subtotalLinea), veredicto);
    }

    private static string Etiqueta(AmbitoDescuento ambito) => ambito == AmbitoDescuento.Linea
        ? "un descuento por línea"
        : "un descuento general";

    private static string Pct(decimal v) => v.ToString("0.##",
        System.Globalization.CultureInfo.InvariantCulture) + " %";

    /// <summary>
    /// Each part of the message is added only if it is not empty, so no leading space appears when
    /// there was no cap.
    /// </summary>
    private static string Unir(string a, string b) => string.IsNullOrEmpty(a) ? b : a + " " + b;
}
