using System.Globalization;

namespace IxriZo.Core.Bancario;

/// <summary>
/// La parte de NetPay que no es procesar los cobros, sino lo que el cobro lleva
/// encima: la promoción de meses sin intereses y la propina.
/// </summary>
public static class NetPayPromocion
{
    // Claves de SISTEMA_CONFIG. MSI: plazos ofrecidos. PROPINA: si se manda la
    // propina aparte del importe. TOPE_PCT: el porcentaje del consumo que la
    // propina puede alcanzar para mandarse aparte (ver PlanearPropina).
    public const string ClaveMeses = "NETPAY_MSI";
    public const string ClavePropina = "NETPAY_PROPINA";
    public const string ClavePropinaTope = "NETPAY_PROPINA_TOPE_PCT";

    // Porcentaje que se usa cuando el tope configurado no se lee.
    public const decimal TopePropinaPorOmisionPct = 25m;

    // Los plazos (meses) que contempla la promoción de NetPay.
    public static readonly IReadOnlyList<int> PlazosDeNetPay = new[] { 3, 6, 9, 12, 18 };

    /// <summary>
    /// "3=300;6=1000;9=3000" &#8594; plazos válidos, siempre en orden. Un plazo sin
    /// monto se acepta como "sin mínimo"; uno con un monto que no se lee se descarta.
    /// </summary>
    public static IReadOnlyList<PlazoMsi> LeerPlazos(string? valor)
    {
        // Duplicates keep the first entry. For example, "3=300;6=abc;3=500;12" gives 3 with a
        // minimum of 300 and 12 with 0. The 6 is dropped because its amount doesn't parse, and the
        // second 3 is ignored.
        var plazos = new List<PlazoMsi>();
        if (string.IsNullOrWhiteSpace(valor)) return plazos;
        foreach (var trozo in valor.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var partes = trozo.Split('=', 2);
            // NumberStyles.None rejects signs, spaces and decimals in the months, so "+3" or "3.0"
            // are skipped. Only terms listed in PlazosDeNetPay pass.
            if (!int.TryParse(partes[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int meses)
                || !PlazosDeNetPay.Contains(meses)
                || plazos.Any(p => p.Meses == meses))
                continue;
            string texto = partes.Length > 1 ? partes[1].Trim() : string.Empty;
            decimal minimo = 0m;
            if (texto.Length > 0
                && !decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out minimo))
                continue;
            // A negative minimum becomes 0. Amounts are rounded to cents, away from zero, so
            // 299.995 becomes 300.00.
            plazos.Add(new PlazoMsi(meses, Math.Max(0m, Math.Round(minimo, 2, MidpointRounding.AwayFromZero))));
        }
        // Callers rely on ascending months regardless of the order in the config text.
        plazos.Sort((a, b) => a.Meses.CompareTo(b.Meses));
        return plazos;
    }

    /// <summary>
    /// This is the inverse of LeerPlazos. It drops unknown terms and duplicates (keeping the first)
    /// and sorts by months, so the text round-trips.
    /// </summary>
    public static string FormatearPlazos(IEnumerable<PlazoMsi>? plazos)
    {
        if (plazos is null) return string.Empty;
        return string.Join(";", plazos
            .Where(p => PlazosDeNetPay.Contains(p.Meses))
            .GroupBy(p => p.Meses)
            .Select(g => g.First())
            .OrderBy(p => p.Meses)
            .Select(p => p.Meses.ToString(CultureInfo.InvariantCulture) + "="
                + Math.Max(0m, p.MontoMinimo).ToString(
                    p.MontoMinimo == decimal.Truncate(p.MontoMinimo) ? "0" : "0.00",
                    CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Los plazos que corresponden a <paramref name="monto"/>, en orden: lo que la
    /// tienda ofrece y cuyo mínimo queda cubierto. Vacío = pago de contado.
    /// </summary>
    public static IReadOnlyList<PlazoMsi> PlazosPara(IReadOnlyList<PlazoMsi>? ofrecidos, decimal monto)
    {
        // A zero or negative amount never qualifies for instalments, even when a term has no
        // minimum.
        if (ofrecidos is null || monto <= 0m) return Array.Empty<PlazoMsi>();
        return ofrecidos.Where(p => monto >= p.MontoMinimo).OrderBy(p => p.Meses).ToList();
    }

    /// <summary>
    /// Como lo muestra la pantalla de cobro: el plazo en meses.
    /// </summary>
    public static string Rotulo(int meses)
        => meses.ToString(CultureInfo.InvariantCulture) + " meses sin intereses";

    /// <summary>
    /// El aviso cuando NetPay rechazó la promoción de meses, o null cuando no hay nada que
    /// avisar (cobro de contado, o un mensaje que no habla de la promoción).
    /// </summary>
    public static string? AvisoPromocionRechazada(int? meses, string? mensajeDeNetPay)
    {
        if (meses is null || meses <= 1 || string.IsNullOrWhiteSpace(mensajeDeNetPay)) return null;
        // Accents are folded, so "PROMOCIÓN" and "promocion" both match. Only Ó and Á are folded,
        // which is enough for that word.
        var normalizado = mensajeDeNetPay.ToUpperInvariant().Replace('Ó', 'O').Replace('Á', 'A');
        if (!normalizado.Contains("PROMOCION", StringComparison.Ordinal)) return null;
        return "La tarjeta no admite meses sin intereses (es de débito o no participa en la promoción). "
             + "No se cobró: se puede cobrar otra vez, de contado o con otra tarjeta.";
    }

    /// <summary>Porcentaje del tope, leído de SISTEMA_CONFIG (25 si no se lee, nunca más de 100).</summary>
    public static decimal LeerTope(string? valor)
    {
        // Unreadable text, zero or negative values fall back to 25. Values above 100 are capped at
        // 100.
        if (!decimal.TryParse((valor ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal tope)
            || tope <= 0m)
            return TopePropinaPorOmisionPct;
        return Math.Min(100m, tope);
    }

    /// <summary>
    /// El importe a cobrar y la propina que se manda aparte, o el total entero con un
    /// aviso cuando la propina no se puede mandar aparte.
    /// </summary>
    public static EnvioPropina PlanearPropina(decimal total, decimal propina, bool mandarPropina, decimal topePct)
    {
        // When nothing is sent separately, the whole total goes as the amount, with no tip and no
        // notice.
        if (!mandarPropina || propina <= 0m || total <= 0m)
            return new EnvioPropina(total, null, null);

        // The total already includes the tip, so the consumption is the difference.
        decimal sinPropina = total - propina;
        if (sinPropina <= 0m)
            return new EnvioPropina(total, null,
                "El pago es solo propina: se cobra como un importe, sin desglosarla en el comprobante.");

        // The cap is a percentage of consumption, not of the total. For example, a total of 115
        // with a 15 tip at 25% gives a consumption of 100 and a maximum of 25, so 100 is charged
        // plus a separate 15 tip. A total of 120 with a 30 tip gives a maximum of 22.50, so the
        // whole 120 is charged as one amount.
        decimal maximo = Math.Round(sinPropina * Math.Clamp(topePct, 0m, 100m) / 100m, 2, MidpointRounding.AwayFromZero);
        if (propina > maximo)
            return new EnvioPropina(total, null,
                "La propina pasa del " + topePct.ToString("0.##", CultureInfo.InvariantCulture)
                + " % del consumo que NetPay admite: se cobra dentro del importe, sin desglosarla en el comprobante.");

        return new EnvioPropina(sinPropina, propina, null);
    }

    /// <summary>
    /// Lo que la propina reportada excede a la enviada; nunca menos de 0.
    /// </summary>
    public static decimal PropinaDeMas(decimal propinaReportada, decimal propinaEnviada)
        => Math.Max(0m, propinaReportada - Math.Max(0m, propinaEnviada));
}
