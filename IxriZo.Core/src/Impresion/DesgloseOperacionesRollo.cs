namespace IxriZo.Core.Impresion;

/// <summary>
/// Medición del desglose en rollo (las columnas del "Desglose de operaciones" y su alojamiento
/// bajo la leyenda "F.P."). Solo cálculo: los anchos se miden en caracteres de ancho fijo.
/// </summary>
public static class DesgloseOperacionesRollo
{
    /// <summary>
    /// Partición en columnas o todo en un renglón propio. La Hora y el Total toman su ancho más
    /// un caracter, topados por su proporción del ancho útil; la Forma toma su ancho más un
    /// caracter y el Folio se queda con lo que sobra. Si alguna no cabe entera, la Forma no va
    /// en columna.
    /// </summary>
    public static Columnas Repartir(
        float util, float anchoCaracter, float propHora,
        float propTotal, IEnumerable<Renglon> renglones)
    {
        // A null sequence counts as empty. With no usable width, no rows, or no row carrying a
        // payment form, the result is the all-zero partition with the form on its own line.
        var lista = renglones?.ToList() ?? new List<Renglon>();
        if (util <= 0 || anchoCaracter <= 0 || lista.Count == 0 || lista.All(r => string.IsNullOrEmpty(r.Forma)))
            return new Columnas(false, 0, 0, 0, 0);

        // Each width is the longest cell or its header, counted in characters, so a header longer
        // than every value still fits.
        var anchoH = Math.Max("Hora".Length, lista.Max(r => Largo(r.Hora)));
        var anchoF = Math.Max("Folio".Length, lista.Max(r => Largo(r.Folio)));
        var anchoT = Math.Max("Total".Length, lista.Max(r => Largo(r.Total)));
        var anchoD = Math.Max("F.P.".Length, lista.Max(r => Largo(r.Forma)));

        // The caps are truncated to whole units before they are compared. For example, util 200
        // and propHora 0.18 give a cap of 36, not 36.0 rounded up.
        float topeH = (int)(util * propHora);
        float topeT = (int)(util * propTotal);
        var h = Math.Min(topeH, (anchoH + 1) * anchoCaracter);
        var t = Math.Min(topeT, (anchoT + 1) * anchoCaracter);
        // The form column has no cap. A long form squeezes Folio, which then fails the fit check
        // below.
        var d = (anchoD + 1) * anchoCaracter;
        var f = util - h - t - d;

        // Hora and Total may be capped below their width plus one character but never below their
        // bare width. Folio needs a positive remainder that holds its longest value.
        if (!(anchoH * anchoCaracter <= h && anchoT * anchoCaracter <= t && f > 0 && anchoF * anchoCaracter <= f))
            return new Columnas(false, 0, 0, 0, 0);

        return new Columnas(true, h, f, t, d);
    }

    /// <summary>
    /// El renglón propio cuando la Forma no cabe en columna: la forma precedida de "F.P.",
    /// o vacío si no hay forma.
    /// </summary>
    public static string RenglonPropio(string forma)
    {
        // Uses the same "F.P." legend as the column header.
        return string.IsNullOrEmpty(forma)
            ? string.Empty
            : "F.P. " + forma;
    }

    /// <summary>Longitud segura de un texto.</summary>
    internal static int Largo(string? s)
        => s?.Length ?? 0;

    /// <summary>
    /// Resultado de la partición: si la Forma cabe en columna y el ancho de cada columna.
    /// </summary>
    public readonly record struct Columnas(bool FormaEnColumna, float Hora, float Folio, float Total, float Forma)
    {
        /// <summary>
        /// Ancho total que van a ocupar las columnas juntas.
        /// </summary>
        public float Suma => Hora + Folio + Total + Forma;
    }

    /// <summary>Un renglón del desglose, con sus textos ya formateados.</summary>
    public readonly record struct Renglon(string Hora, string Folio, string Total, string Forma);
}
