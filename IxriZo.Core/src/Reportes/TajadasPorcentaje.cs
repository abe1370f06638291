namespace IxriZo.Core.Reportes;

/// <summary>
/// Una tajada de la gráfica de pastel.
/// </summary>
public sealed record Tajada(string Etiqueta, decimal Valor, decimal Porcentaje, bool EsOtras);

/// <summary>
/// Reparte una suma en trozos que SUMAN EXACTO al 100 % a un decimal: el método del residuo mayor
/// de Hare-Niemeyer. A cada trozo se le da la parte entera de su cuota en milésimas y las milésimas
/// que sobran se reparten de una en una, por el mayor residuo — con empate gana el de índice mayor.
/// </summary>
public static class TajadasPorcentaje
{
    public const string Otras = "Otras";
    private const string SinDato = "(sin dato)";

    /// <summary>
    /// Ordena los valores &gt;0 de forma descendente y deja los <paramref name="tope" /> primeros con su %; lo
    /// que sobre se junta bajo Otras. Tope más grande que los datos: no crea fila vacía. Tope menor de
    /// 1 toma 1. Sin nada positivo no hay reparto ni fila.
    /// </summary>
    public static IReadOnlyList<Tajada> Repartir(IEnumerable<(string Etiqueta, decimal Valor)>? datos, int tope = 5)
    {
        // A null input returns an empty list, never Otras or a row with no data.
        if (datos is null)
            return [];
        if (tope < 1)
            tope = 1;

        // Al milésimo con aritmética decimal exacta: sin flotantes en ningún paso.
        var positivos = datos
            .Where(d => d.Valor > 0)
            .Select(d => (Etiqueta: string.IsNullOrWhiteSpace(d.Etiqueta) ? SinDato : d.Etiqueta, d.Valor))
            .OrderByDescending(d => d.Valor)
            .ToList();
        // Only positive values reach this sum, so the total is either zero or positive.
        var total = positivos.Sum(d => d.Valor);
        if (total <= 0)
            return [];

        var partes = new List<(string Etiqueta, decimal Valor, bool EsOtras)>();
        foreach (var d in positivos.Take(tope))
            partes.Add((d.Etiqueta, d.Valor, EsOtras: false));
        // Otras appears only when there are more items than the tope, and it holds the sum of
        // every item past the tope.
        if (positivos.Count > tope)
            partes.Add((Otras, positivos.Skip(tope).Sum(o => o.Valor), EsOtras: true));

        var n = partes.Count;
        var cuota = new int[n];             // Parte entera de la cuota, en milésimas
        var residuo = new decimal[n];      // Lo que queda de la división
        for (int i = 0; i < n; i++)
        {
            // Values are scaled to thousandths of the total, and the remainder is kept exact in
            // decimal. Since every value is positive, the division truncates to the whole part.
            var milesimos = partes[i].Valor * 1000m;
            var residuoEnValor = decimal.Remainder(milesimos, total);
            cuota[i] = (int)((milesimos - residuoEnValor) / total);
            residuo[i] = residuoEnValor;
        }
        // The leftover is below n, because each remainder is smaller than the total, so orden[k]
        // always stays in range. For example, values 1, 1 and 1 give 333 each with 1 left over.
        // The tie goes to index 2, so the result is 33.3, 33.3 and 33.4.
        var sobran = 1000 - cuota.Sum();
        // Las extras por el mayor residuo; en empate gana el de índice mayor.
        var orden = Enumerable.Range(0, n).OrderByDescending(i => residuo[i]).ThenByDescending(i => i).ToArray();
        for (int k = 0; k < sobran; k++)
            cuota[orden[k]]++;

        var tajadas = new List<Tajada>(n);
        for (int i = 0; i < n; i++)
            tajadas.Add(new Tajada(partes[i].Etiqueta, partes[i].Valor, cuota[i] / 10m, partes[i].EsOtras));
        return tajadas;
    }
}
