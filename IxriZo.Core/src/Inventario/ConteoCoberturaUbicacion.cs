/*
 * Checks whether a count covered every location the item is linked to. It returns the sorted,
 * de-duplicated linked locations with no capture and a Spanish message in singular or plural
 * wording.
 */
namespace IxriZo.Core.Inventario;

public readonly record struct CoberturaArticulo(
    bool Cubierto,
    string Motivo,
    IReadOnlyList<int> UbicacionesSinContar);

public static class ConteoCoberturaUbicacion
{
    public static CoberturaArticulo Evaluar(
        IEnumerable<int>? ubicacionesLigadas,
        IEnumerable<int?>? ubicacionesCapturadas)
    {
        var capturadas = new HashSet<int>();
        bool hayCaptura = false;
        foreach (var u in ubicacionesCapturadas ?? Array.Empty<int?>())
        {
            if (!u.HasValue) continue;
            hayCaptura = true;
            capturadas.Add(u.Value);
        }

        // Null captures are ignored, and the item counts as covered when there is no located
        // capture, no linked location, or nothing missing.
        if (!hayCaptura)
            return new CoberturaArticulo(true, string.Empty, Array.Empty<int>());

        var ligadas = new List<int>();
        foreach (var u in ubicacionesLigadas ?? Array.Empty<int>())
            if (!ligadas.Contains(u)) ligadas.Add(u);

        if (ligadas.Count == 0)
            return new CoberturaArticulo(true, string.Empty, Array.Empty<int>());

        var sinContar = new List<int>();
        // Captures at unlinked locations don't matter, so linked 3, 5 and 7 with captured 5 leave
        // 3 and 7 missing.
        foreach (var u in ligadas)
            if (!capturadas.Contains(u)) sinContar.Add(u);

        if (sinContar.Count == 0)
            return new CoberturaArticulo(true, string.Empty, Array.Empty<int>());

        sinContar.Sort();
        string motivo = sinContar.Count == 1
            ? "Se contó en unos racks pero no en todos: falta 1 ubicación donde este artículo también está."
            : $"Se contó en unos racks pero no en todos: faltan {sinContar.Count} ubicaciones donde este artículo también está.";

        return new CoberturaArticulo(false, motivo, sinContar);
    }
}
