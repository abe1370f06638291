/*
 * Works out whether an edited recipe is new, unchanged or a new version, and builds readable
 * change lines, a log detail and a user message from that result. Decidir depends on Cambios,
 * which compares the trimmed name, the rounded yield and the rows. The rows are grouped by Agrupar
 * under an insumo, sub-receta and etapa key, with amounts rounded to four decimals. The change
 * lines are then passed to DetalleBitacora.
 */
using System.Globalization;

namespace IxriZo.Core.Produccion;

/// <summary>
/// Versionado de la receta: compara el contenido vigente con el editado y decide si se da de
/// alta, si no hubo cambios o si se guarda como una versión nueva.
/// </summary>
public static class RecetaVersion
{
    public const string AccionBitacora = "RecetaProduccionVersion";

    /// <summary>
    /// Cantidades y mermas con cuatro decimales.
    /// </summary>
    public static decimal Normalizar(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A null nueva throws before vigente is checked. A null vigente always gives Alta, and
    /// otherwise an empty change list gives SinCambios.
    /// </summary>
    public static Accion Decidir(Contenido? vigente, Contenido nueva)
    {
        ArgumentNullException.ThrowIfNull(nueva);
        if (vigente is null) return Accion.Alta;
        return Cambios(vigente, nueva).Count == 0 ? Accion.SinCambios : Accion.NuevaVersion;
    }

    /// <summary>
    /// Llave del renglón para comparar: insumo, sub-receta y etapa. Los renglones con la misma
    /// llave se suman.
    /// </summary>
    private static (int, int, int) Llave(Renglon r) => (r.IdArticuloInsumo, r.IdArticuloSub, r.IdEtapa);

    /// <summary>
    /// Changes are listed in a fixed order: name, yield, removed rows, added rows, then changed
    /// rows. Each row group is sorted by name with ordinal comparison. The name check is
    /// case-sensitive after trimming. Yield is compared after rounding, so 1.00004 against 1 is not
    /// a change.
    /// </summary>
    public static IReadOnlyList<string> Cambios(Contenido vigente, Contenido nueva)
    {
        var c = new List<string>();
        string nombreV = (vigente.Nombre ?? string.Empty).Trim(), nombreN = (nueva.Nombre ?? string.Empty).Trim();
        if (!string.Equals(nombreV, nombreN, StringComparison.Ordinal))
            c.Add($"nombre «{nombreV}» → «{nombreN}»");
        if (Normalizar(vigente.Rendimiento) != Normalizar(nueva.Rendimiento))
            c.Add("rendimiento " + N(vigente.Rendimiento) + " → " + N(nueva.Rendimiento));

        var mapaV = Agrupar(vigente.Renglones);
        var mapaN = Agrupar(nueva.Renglones);
        foreach (var k in mapaV.Keys.Where(k => !mapaN.ContainsKey(k)).OrderBy(k => mapaV[k].Nombre, StringComparer.Ordinal))
            c.Add("se quitó " + Nombre(mapaV[k]));
        // An added row always shows its amount, but shows its merma only when it is not zero, for
        // example "(2.5, merma 3 %)".
        foreach (var k in mapaN.Keys.Where(k => !mapaV.ContainsKey(k)).OrderBy(k => mapaN[k].Nombre, StringComparer.Ordinal))
            c.Add("se agregó " + Nombre(mapaN[k])
                  + " (" + N(mapaN[k].Cantidad) + (mapaN[k].MermaPct != 0 ? ", merma " + N(mapaN[k].MermaPct) + " %" : "") + ")");
        // Amounts here were already rounded in Agrupar, so a direct comparison ignores differences
        // past the fourth decimal.
        foreach (var k in mapaV.Keys.Where(mapaN.ContainsKey).OrderBy(k => mapaV[k].Nombre, StringComparer.Ordinal))
        {
            Renglon rv = mapaV[k], rn = mapaN[k];
            if (rv.Cantidad != rn.Cantidad) c.Add($"{Nombre(rv)}: cantidad {N(rv.Cantidad)} → {N(rn.Cantidad)}");
            if (rv.MermaPct != rn.MermaPct) c.Add($"{Nombre(rv)}: merma {N(rv.MermaPct)} % → {N(rn.MermaPct)} %");
        }
        return c;
    }

    private static Dictionary<(int, int, int), Renglon> Agrupar(IReadOnlyList<Renglon> renglones)
    {
        var mapa = new Dictionary<(int, int, int), Renglon>();
        foreach (Renglon r in renglones ?? Array.Empty<Renglon>())
        {
            // Rows with neither a positive insumo id nor a positive sub-receta id are dropped and
            // never counted as a change.
            if (r.IdArticuloInsumo <= 0 && r.IdArticuloSub <= 0) continue;
            var llave = Llave(r);
            var norm = r with { Cantidad = Normalizar(r.Cantidad), MermaPct = Normalizar(r.MermaPct) };
            // Rows with a repeated key add their amounts and keep the larger merma, while the name
            // and ids come from the first row. For example, 1.5 at merma 2 plus 0.25 at merma 5
            // gives 1.75 at merma 5.
            Renglon actual = mapa.ContainsKey(llave)
                ? mapa[llave] with { Cantidad = mapa[llave].Cantidad + norm.Cantidad, MermaPct = Math.Max(mapa[llave].MermaPct, norm.MermaPct) }
                : norm;
            mapa[llave] = actual;
        }
        return mapa;
    }

    private static string Nombre(Renglon r)
    {
        // A blank name falls back to the sub-receta id when it is positive, and to the insumo id
        // otherwise. The etapa suffix is added only when IdEtapa is positive.
        string quien = string.IsNullOrWhiteSpace(r.Nombre)
            ? (r.IdArticuloSub > 0 ? "la sub-receta del artículo " + r.IdArticuloSub : "el insumo " + r.IdArticuloInsumo)
            : "«" + r.Nombre.Trim() + "»";
        return r.IdEtapa > 0 ? quien + " (etapa " + r.IdEtapa.ToString(CultureInfo.InvariantCulture) + ")" : quien;
    }

    /// <summary>
    /// The invariant format drops trailing zeros, so 2.50000 prints as "2.5" and 3 as "3".
    /// </summary>
    private static string N(decimal v) => Normalizar(v).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Detalle breve para la bitácora: producto, versiones y cambios.
    /// </summary>
    public static string DetalleBitacora(string? producto, int? versionAnterior, int versionNueva, IReadOnlyList<string> cambios)
    {
        string quien = string.IsNullOrWhiteSpace(producto) ? "(sin nombre)" : producto.Trim();
        // With no earlier version this is the creation message, and cambios is not read.
        if (versionAnterior is null) return $"Receta de «{quien}»: alta de la versión {versionNueva}.";
        // Changes are joined with "; ". An empty list prints a fixed phrase instead of nothing.
        string resumen = cambios.Count == 0 ? "sin cambios materiales" : string.Join("; ", cambios);
        return $"Receta de «{quien}»: versión {versionAnterior} → {versionNueva} (la {versionAnterior} se conserva inactiva). Cambios: {resumen}.";
    }

    /// <summary>Mensaje visible para la persona usuaria tras guardar la receta.</summary>
    public static string MensajeGuardado(Accion a, int version, int? versionAnterior) => a switch
    {
        Accion.SinCambios => $"No había cambios: la receta sigue en la versión {version}.",
        Accion.NuevaVersion => $"Receta guardada como versión {version}. La versión {versionAnterior} se conserva inactiva, con "
                             + "las órdenes que se produjeron con ella.",
        _ => $"Receta guardada: versión {version}."
    };

    public enum Accion { Alta, SinCambios, NuevaVersion }

    /// <summary>
    /// Renglón de la receta para comparar.
    /// </summary>
    public readonly record struct Renglon(int IdArticuloInsumo, int IdArticuloSub, int IdEtapa, decimal Cantidad, decimal MermaPct, string? Nombre);

    public sealed record Contenido(string Nombre, decimal Rendimiento, IReadOnlyList<Renglon> Renglones);
}
