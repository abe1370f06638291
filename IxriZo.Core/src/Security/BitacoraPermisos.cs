using System.Globalization;

namespace IxriZo.Core.Security;

/// <summary>
/// El texto que se escribe en la bitácora cuando alguien cambia permisos o roles:
/// armarlo y partirlo en renglones.
/// </summary>
public static class BitacoraPermisos
{
    /// <summary>El largo por omisión al que se recorta el texto de una operación.</summary>
    public const int LargoOperacion = 200;

    private const string Separador      = " · ";
    private const string SeparadorLista = ", ";
    private const string Corte           = "…";
    private const string Alta           = "+";
    private const string Baja           = "−";

    /// <summary>
    /// Un par viejo → nuevo. <c>null</c> si no cambió.
    /// </summary>
    public static string? Cambio(string etiqueta, string antes, string despues)
    {
        // Comparison ignores case, so a change only in casing is not logged; an empty side shows
        // as "(sin rol)".
        var a = Limpio(antes); var b = Limpio(despues);
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
            ? null
            : $"{etiqueta}: {(a.Length == 0 ? "(sin rol)" : a)} → {(b.Length == 0 ? "(sin rol)" : b)}";
    }

    /// <summary>
    /// La diferencia entre el conjunto de antes y el de ahora: <c>+</c> lo que se concedió,
    /// <c>−</c> lo que se retiró, con los conteos adelante. <c>null</c> si no hay diferencia.
    /// </summary>
    public static string? Diferencia(string etiqueta, IEnumerable<string> antes, IEnumerable<string> despues)
    {
        var items = Piezas(antes, despues);
        if (items.Count == 0) return null;
        // Counts the additions by their "+" prefix; the removal prefix is U+2212, not an ASCII
        // hyphen, so the two never clash.
        var altas = items.Count(p => p.StartsWith(Alta, StringComparison.Ordinal));
        return $"{etiqueta} {Alta}{altas}/{Baja}{items.Count - altas}: {string.Join(SeparadorLista, items)}";
    }

    /// <summary>
    /// Los cambios como renglones sueltos: primero las altas, luego las bajas, cada grupo ordenado.
    /// </summary>
    public static IReadOnlyList<string> Piezas(IEnumerable<string> antes, IEnumerable<string> despues)
    {
        // Case-insensitive sets drop duplicates and blanks first, so the same role differing only
        // in case is not logged as both added and removed.
        var a = new HashSet<string>(Limpios(antes), StringComparer.OrdinalIgnoreCase);
        var d = new HashSet<string>(Limpios(despues), StringComparer.OrdinalIgnoreCase);
        return d.Where(x => !a.Contains(x)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Select(x => Alta + x)
                .Concat(a.Where(x => !d.Contains(x)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Select(x => Baja + x))
                .ToList();
    }

    /// <summary>
    /// Las partes no vacías unidas con <c>" · "</c>, recortadas al largo máximo con <c>…</c>.
    /// </summary>
    public static string? Unir(int largoMaximo, params string?[] partes)
    {
        var j = Juntar(partes);
        if (j is null) return null;
        // A limit no longer than the ellipsis would leave no room for text, so it falls back to
        // 200.
        if (largoMaximo <= Corte.Length) largoMaximo = LargoOperacion;
        return Cortar(j, largoMaximo);
    }

    public static string? Juntar(params string?[] partes)
    {
        var limpias = (partes ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!.Trim())
            .ToList();
        return limpias.Count == 0 ? null : string.Join(Separador, limpias);
    }

    /// <summary>
    /// Los renglones que siguen al primero, con <c>(n/total)</c> adelante, agrupando las piezas
    /// para que no sobren renglones. Vacío si no sobra nada.
    /// </summary>
    public static IReadOnlyList<string> Continuaciones(IEnumerable<string> piezas, int largoMaximo,
                                                       string? primerRenglonCompleto = null)
    {
        var items = Limpios(piezas).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (items.Count == 0) return Array.Empty<string>();
        if (largoMaximo <= Corte.Length) largoMaximo = LargoOperacion;
        // Nothing spills over when the full first line already fits.
        if (primerRenglonCompleto is not null && primerRenglonCompleto.Trim().Length <= largoMaximo)
            return Array.Empty<string>();

        // El prefijo crece con el número de renglones y se cuenta a sí mismo.
        var esp = 1;
        while (true)
        {
            // The "(n/total) " prefix takes 2×digits+4 characters. If total needs more digits than
            // assumed, regrouping is retried with wider space; for example, 10 lines need esp=2.
            var espacio = largoMaximo - (2 * esp + 4);
            var grupos  = Agrupar(items, espacio);
            // The first line takes part in the numbering, so continuations start at 2.
            var total   = grupos.Count + 1; // + el primer renglón
            if (total.ToString(CultureInfo.InvariantCulture).Length <= esp)
                return grupos.Select((g, i) => Cortar($"({i + 2}/{total}) {string.Join(SeparadorLista, g)}", largoMaximo)).ToList();
            esp++;
        }
    }

    /// <summary>
    /// Reparte las piezas en grupos sin partir ninguna a la mitad.
    /// </summary>
    private static List<List<string>> Agrupar(List<string> piezas, int espacio)
    {
        var grupos = new List<List<string>>();
        var actual = new List<string>();
        var largo  = 0;

        foreach (var pieza in piezas)
        {
            var costo = actual.Count == 0 ? pieza.Length : SeparadorLista.Length + pieza.Length;
            // A single piece longer than espacio still gets its own group; Cortar later truncates
            // that line with the ellipsis.
            if (actual.Count > 0 && largo + costo > espacio)
            {
                grupos.Add(actual);
                actual = new List<string>();
                costo  = pieza.Length;
                largo  = 0;
            }
            actual.Add(pieza);
            largo += costo;
        }

        if (actual.Count > 0) grupos.Add(actual);
        return grupos;
    }

    private static string Cortar(string texto, int largoMaximo)
        => texto.Length <= largoMaximo ? texto : texto[..(largoMaximo - Corte.Length)] + Corte;

    private static string Limpio(string? s) => (s ?? string.Empty).Trim();

    private static IEnumerable<string> Limpios(IEnumerable<string>? xs)
        => (xs ?? Array.Empty<string>()).Select(Limpio).Where(x => x.Length > 0);
}
