/*
 * Computes the suggested tip for a ticket from a PropinaEntrada holding the mode, the percentages
 * and the amounts. Calcular first applies the minimum party size, then works by category, per
 * diner, or as one global percentage of subtotal or total. ModoDesdeTexto turns the stored setting
 * text into that mode.
 */
namespace IxriZo.Core.Restaurante;

public readonly struct PropinaEntrada
{
    public ModoPropina Modo { get; init; }
    public decimal PorcentajeGlobal { get; init; }
    public bool SobreSubtotal { get; init; }

    public decimal Subtotal { get; init; }
    public decimal Total { get; init; }
    public decimal MontoPorComensal { get; init; }
    public int Comensales { get; init; }

    public int MinimoComensales { get; init; }

    public IReadOnlyList<(int IdCategoria, decimal Importe)>? ImportePorCategoria { get; init; }

    public IReadOnlyDictionary<int, decimal>? PorcentajePorCategoria { get; init; }
}

public static class PropinaSugerida
{
    public static decimal Calcular(in PropinaEntrada e)
    {
        // A minimum of zero or less disables this check; with a minimum set, fewer diners give no
        // suggested tip.
        if (e.MinimoComensales > 0 && e.Comensales < e.MinimoComensales)
            return 0m;

        switch (e.Modo)
        {
            case ModoPropina.PorGrupo:
                {
                    if (e.ImportePorCategoria is null || e.ImportePorCategoria.Count == 0)
                        return 0m;

                    decimal pctBase = Math.Max(0m, e.PorcentajeGlobal);
                    decimal total = 0m;
                    foreach (var (idCategoria, importe) in e.ImportePorCategoria)
                    {
                        if (importe <= 0m)
                            continue;

                        // A category's own percentage replaces the global one, which is floored at
                        // zero; any resulting percentage of zero or less leaves that category
                        // without tip.
                        decimal pct = pctBase;
                        if (e.PorcentajePorCategoria is not null
                            && e.PorcentajePorCategoria.TryGetValue(idCategoria, out var propio))
                        {
                            pct = propio;
                        }
                        if (pct <= 0m)
                            continue;

                        // Each category is rounded to the cent before summing, so 123.45 at 10%
                        // adds 12.35 (12.345 rounded away from zero).
                        total += Math.Round(importe * pct / 100m, 2, MidpointRounding.AwayFromZero);
                    }
                    return total;
                }

            case ModoPropina.PorComensal:
                {
                    if (e.MontoPorComensal <= 0m || e.Comensales <= 0)
                        return 0m;
                    return Math.Round(e.MontoPorComensal * e.Comensales, 2, MidpointRounding.AwayFromZero);
                }

            // Global and any other mode value are computed here.
            default:
                {
                    if (e.PorcentajeGlobal <= 0m)
                        return 0m;
                    // The base is the subtotal when SobreSubtotal is set, the total otherwise, and
                    // a non-positive base gives no tip.
                    decimal baseCalculo = e.SobreSubtotal ? e.Subtotal : e.Total;
                    if (baseCalculo <= 0m)
                        return 0m;
                    return Math.Round(baseCalculo * e.PorcentajeGlobal / 100m, 2, MidpointRounding.AwayFromZero);
                }
        }
    }

    public static ModoPropina ModoDesdeTexto(string? valor)
    {
        var t = (valor ?? "").Trim();
        if (t.Equals("GRUPO", StringComparison.OrdinalIgnoreCase)) return ModoPropina.PorGrupo;
        if (t.Equals("COMENSAL", StringComparison.OrdinalIgnoreCase)) return ModoPropina.PorComensal;
        // Null, blank and unknown text all yield Global; matching ignores case and surrounding
        // spaces.
        return ModoPropina.Global;
    }
}
