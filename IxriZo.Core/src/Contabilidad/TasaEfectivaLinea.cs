using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Tasa de impuesto por <b>renglón</b>: busca en el catálogo la tasa que, aplicada a la base
/// del renglón y redondeada a los decimales guardados, reproduce exactamente su impuesto.
///
/// <para>
/// <b>No se adivina.</b> Si ninguna tasa reproduce el impuesto, o si varias lo reproducen por
/// igual, el renglón no se clasifica y se devuelve el motivo con las cifras: meterlo a la tasa
/// más común lo declararía con una base que no le toca.
/// </para>
/// </summary>
public static class TasaEfectivaLinea
{
    public enum Resultado
    {
        /// <summary>Un solo impuesto del catálogo reproduce el ImpuestoPagado con la Base del renglón.</summary>
        Resuelta,

        /// <summary>El renglón TRAE impuesto y ninguna tasa del catálogo reproduce esa pareja.</summary>
        NoExplicada,

        /// <summary>Dos o más tasas dan el mismo impuesto a esa Base.</summary>
        Ambigua,
    }

    /// <param name="baseGravable">
    /// Base del renglón. Va en valor absoluto: en una devolución viene en negativo igual que el impuesto.
    /// </param>
    /// <param name="impuesto">ImpuestoPagado del renglón, positivo o negativo según el caso.</param>
    /// <param name="tasasCatalogo">
    /// Tasas del catálogo, como fracción de 0 a 1.
    /// </param>
    /// <param name="tasa">La tasa encontrada cuando <see cref="Resultado.Resuelta"/>.</param>
    /// <param name="candidatas">Las tasas que empataron, cuando <see cref="Resultado.Ambigua"/>.</param>
    /// <param name="motivo">Las cifras de la decisión, tal como deben aparecer en el avance.</param>
    public static Resultado Resolver(
        decimal baseGravable, decimal impuesto, IReadOnlyList<decimal> tasasCatalogo,
        out decimal tasa, out IReadOnlyList<decimal> candidatas, out string motivo, int decimalesGuardados = 2)
    {
        tasa = 0m;
        candidatas = Array.Empty<decimal>();
        motivo = "";

        if (tasasCatalogo is null || tasasCatalogo.Count == 0)
        {
            motivo = "No se recibió el catálogo de tasas contra el cual clasificar.";
            return Resultado.NoExplicada;
        }

        decimal baseAbs = Math.Abs(baseGravable);
        decimal impAbs = Math.Abs(impuesto);

        // A zero base with zero tax resolves to rate 0 even if the catalogue has no 0 rate.
        if (baseAbs == 0m)
        {
            // Sin base no hay qué clasificar: un impuesto que no sea cero sobre base cero no es
            // una tasa que se pueda explicar.
            if (impAbs == 0m) { tasa = 0m; return Resultado.Resuelta; }
            motivo = $"El renglón tiene impuesto de {Money(impAbs)} sobre una base de cero: no hay tasa que lo explique.";
            return Resultado.NoExplicada;
        }

        // Negative rates are dropped and duplicates merged. Example: base 100, tax 16.00 matches
        // only 0.16; base 1, tax 0.16 also matches 0.16 only, but base 0.10 with tax 0.02 matches
        // both 0.16 and 0.15 after rounding.
        var empatan = tasasCatalogo
            .Where(t => t >= 0m)
            .Distinct()
            // Redondeado a los decimales a los que se guardan los importes: la tasa tiene que
            // dar exactamente el impuesto del renglón.
            .Where(t => Math.Round(baseAbs * t, decimalesGuardados, MidpointRounding.AwayFromZero) == impAbs)
            .OrderBy(t => t)
            .ToList();

        if (empatan.Count == 1)
        {
            tasa = empatan[0];
            return Resultado.Resuelta;
        }

        if (empatan.Count == 0)
        {
            // Se deja la tasa implícita en el motivo para que se vea de dónde sale la diferencia.
            decimal implicita = baseAbs == 0m ? 0m : impAbs / baseAbs;
            motivo =
                $"Ninguna tasa del catálogo reproduce el impuesto del renglón " +
                $"(base {Money(baseAbs)}, impuesto {Money(impAbs)}, tasa implícita {implicita * 100m:N4}%). " +
                $"No se clasifica: meterlo a la tasa más común lo declararía con una base que no le toca.";
            return Resultado.NoExplicada;
        }

        candidatas = empatan;
        motivo =
            $"El impuesto del renglón (base {Money(baseAbs)}, impuesto {Money(impAbs)}) lo explican " +
            $"{empatan.Count} tasas por igual ({string.Join(", ", empatan.Select(t => (t * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%"))}): " +
            $"el importe es tan chico que el redondeo las vuelve indistinguibles.";
        return Resultado.Ambigua;
    }

    /// <summary>
    /// Igual que <see cref="Resolver"/>, pero cuando el resultado es <see cref="Resultado.Ambigua"/>
    /// usa la tasa del artículo para deshacer el empate.
    ///
    /// <para>
    /// <b>Sólo se usa si es una de las que empataron.</b> Si no lo es, el resultado sigue siendo
    /// <see cref="Resultado.Ambigua"/> con el motivo del empate.
    /// </para>
    /// </summary>
    public static Resultado ResolverConPista(
        decimal baseGravable, decimal impuesto, IReadOnlyList<decimal> tasasCatalogo,
        decimal? tasaDelArticulo, out decimal tasa, out string motivo, int decimalesGuardados = 2)
    {
        var principal = Resolver(baseGravable, impuesto, tasasCatalogo,
            out tasa, out var candidatas, out motivo, decimalesGuardados);

        if (principal != Resultado.Ambigua || tasaDelArticulo is null) return principal;

        // La tasa del artículo sólo decide si está entre las candidatas del empate.
        if (!candidatas.Contains(tasaDelArticulo.Value)) return principal;   // -> se cede, con la nota del empate
        tasa = tasaDelArticulo.Value;
        // Resuelta always comes with an empty motivo, as in Resolver.
        motivo = "";                                    // el renglón sí quedó explicado
        return Resultado.Resuelta;
    }

    private static string Money(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
}
