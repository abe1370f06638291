namespace IxriZo.Core.Cajas;

/// <summary>
/// Arma la observación del corte: une cada constancia (arqueo, cierre) a la observación que ya había,
/// sin pasar del largo máximo.
/// </summary>
public static class ObservacionCorte
{
    /// <summary>
    /// Separador de la observación del corte: cada nota aparece en SU RENGLÓN.
    /// </summary>
    public const string Separador = "\r\n";

    /// <summary>
    /// Anexa una constancia a la observación existente. Si no cabe, usa la versión corta; si tampoco
    /// cabe, recorta la observación anterior con «…» para que la constancia quede entera.
    /// </summary>
    public static string Anexar(string actual, string constancia, string constanciaCorta, int largoMaximo)
    {
        // An empty side gets no separator, so the first note of an empty observation starts
        // without a leading line break.
        static string Unir(string antes, string despues)
            => antes.Length == 0 ? despues : antes + Separador + despues;

        // Null arguments count as empty and surrounding blanks are dropped, so the length checks
        // measure only what will be stored.
        var a = (actual ?? "").Trim();
        var c1 = (constancia ?? "").Trim();
        var c2 = (constanciaCorta ?? "").Trim();

        var larga = Unir(a, c1);
        // A limit of zero or less means no limit: the full note is always appended.
        if (largoMaximo <= 0 || larga.Length <= largoMaximo) return larga;

        // No cabe junto: la constancia va entera (la corta, si la hay) y la observación anterior se
        // recorta con «…» al final para avisar que falta el resto.
        var alta = c2.Length == 0 ? c1 : c2;
        var corta = Unir(a, alta);
        if (corta.Length <= largoMaximo) return corta;

        // Room left for the old text after the separator, the note and the one-character ellipsis.
        // Example: limit 40, note of 25 chars: 40 - 2 - 25 - 1 = 12 chars of the old text survive.
        var espacio = largoMaximo - Separador.Length - alta.Length - 1;
        // When not even one char of the old text fits, the old observation is dropped and the note
        // alone is returned, cut to the limit if it is still longer.
        return espacio > 0
            ? a[..Math.Min(a.Length, espacio)].TrimEnd() + "…" + Separador + alta
            : alta.Length > largoMaximo ? alta[..largoMaximo] : alta;
    }

    /// <summary>
    /// El contado de una caja con dos decimales y sin formato de cultura.
    /// </summary>
    public static string Contado(decimal real) => real.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// La constancia del arqueo: con la nota del cajero si la hay, o la versión corta si no.
    /// </summary>
    public static string DelArqueo(string? nota, decimal real)
        => !string.IsNullOrWhiteSpace(nota)
            ? $"Arqueo: {nota.Trim()} (Real {Contado(real)})"
            : DelArqueoCorta(real);

    // La constancia corta, sin nota.
    public static string DelArqueoCorta(decimal real)
        => "Arqueo (Real " + Contado(real) + ")";

    /// <summary>
    /// Anexa la constancia del arqueo a la observación. Si la constancia completa no cabe, el importe
    /// contado va entero y el motivo se recorta con «…».
    /// </summary>
    public static string ConArqueo(string? actual, string? nota, decimal real, int largoMaximo)
    {
        var larga = DelArqueo(nota, real);
        var corta = DelArqueoCorta(real);
        var a = (actual ?? "").Trim();
        var n = (nota ?? "").Trim();
        var separador = a.Length == 0 ? "" : Separador;

        // With no limit or enough room, the plain append applies; the trimmed motive path below
        // only runs when the full note overflows.
        if (largoMaximo <= 0 || a.Length + separador.Length + larga.Length <= largoMaximo)
            return Anexar(actual, larga, corta, largoMaximo);

        // No cabe en una sola constancia: el importe contado va entero y el motivo, recortado.
        var plantilla = "Arqueo: … (Real " + Contado(real) + ")";
        // Chars left for the cashier's note once the old text, the separator and the fixed
        // template (which already holds the ellipsis) are counted.
        var hueco = largoMaximo - a.Length - separador.Length - plantilla.Length;
        if (n.Length > 0 && hueco >= 1)
        {
            // The counted amount stays whole and only the cashier's note is cut, so the result
            // never exceeds the limit.
            return a + separador
                + $"Arqueo: {n[..Math.Min(n.Length, hueco)].TrimEnd()}… (Real {Contado(real)})";
        }

        // With no note or no room for even one of its chars, the short note and the generic
        // trimming of the old text take over.
        return Anexar(actual, larga, corta, largoMaximo);
    }

}
