/*
 * Decides which tables can be brought down given their foreign keys, and builds the SQL that nulls
 * dangling references. Resolver drops tables whose mandatory or composite keys point at a parent
 * outside the set, repeating until stable. It then reports the remaining keys to parents left out,
 * which SqlAnularSinPadre turns into an UPDATE on a staging table.
 */
namespace IxriZo.Core.Sincronizacion;

public static class SyncBajadaLlaves {

    public sealed record LlaveForanea(
        string Nombre,
        string Hijo,
        IReadOnlyList<string> Columnas,
        string Padre,
        IReadOnlyList<string> ColumnasPadre,
        bool Anulable);

    public sealed record Resultado(
        IReadOnlyList<string> Bajan,
        IReadOnlyDictionary<string, IReadOnlyList<LlaveForanea>> SeAnulanSiFalta,
        IReadOnlyList<(string Tabla, string Motivo)> NoBajan);

    public static Resultado Resolver(
        IReadOnlyList<string> bajan,
        IEnumerable<LlaveForanea> llaves) {
        StringComparer cmp = StringComparer.OrdinalIgnoreCase;
        List<LlaveForanea> todas = (llaves ?? Enumerable.Empty<LlaveForanea>()).ToList();
        HashSet<string> dentro = new((bajan ?? Array.Empty<string>()), cmp);
        List<(string Tabla, string Motivo)> noBajan = new();

        // Repeats until a pass removes nothing, because dropping one table can strand its
        // children: if A cites B and B cites a missing C, B goes first and A on a later pass.
        bool cambio = true;
        while (cambio) {
            cambio = false;
            foreach (LlaveForanea llave in todas) {
                if (!dentro.Contains(llave.Hijo)) continue;
                if (dentro.Contains(llave.Padre)) continue;
                if (cmp.Equals(llave.Hijo, llave.Padre)) continue;
                // A single nullable column can be set to NULL instead, so such a key never
                // excludes its table.
                if (llave.Columnas.Count == 1 && llave.Anulable) continue;
                string por = llave.Columnas.Count > 1 ? "compuesta" : "obligatoria";
                noBajan.Add((llave.Hijo,
                    $"cita {llave.Padre} ({string.Join(", ", llave.Columnas)}, {por}), que no baja a la tienda"));
                dentro.Remove(llave.Hijo);
                cambio = true;
            }
        }

        Dictionary<string, IReadOnlyList<LlaveForanea>> seAnulan = new(cmp);
        // Every key matched here is single-column and nullable, since any other would have removed
        // its child in the loop.
        foreach (IGrouping<string, LlaveForanea> grupo in todas
                     .Where(l => dentro.Contains(l.Hijo) && !dentro.Contains(l.Padre) &&
                                 !cmp.Equals(l.Hijo, l.Padre))
                     .GroupBy(l => l.Hijo, cmp)) {
            seAnulan[grupo.Key] = grupo.ToList();
        }

        return new Resultado(
            (bajan ?? Array.Empty<string>()).Where(dentro.Contains).ToList(),
            seAnulan,
            noBajan);
    }

    public static string SqlAnularSinPadre(string temporal, LlaveForanea llave) {
        if (llave == null) throw new ArgumentNullException(nameof(llave));
        if (llave.Columnas.Count != 1 || llave.ColumnasPadre.Count != 1) {
            throw new ArgumentException(
                "La llave " + llave.Nombre + " es compuesta: no se anula columna por columna.", nameof(llave));
        }
        // Doubling ']' keeps the names valid inside bracket quoting; temporal goes in unchanged.
        string col = "[" + llave.Columnas[0].Replace("]", "]]") + "]";
        string padre = llave.Padre.Replace("]", "]]");
        string colPadre = llave.ColumnasPadre[0].Replace("]", "]]");
        return $"UPDATE t SET t.{col} = NULL FROM {temporal} t WHERE t.{col} IS NOT NULL " +
               $"AND NOT EXISTS (SELECT 1 FROM dbo.[{padre}] p WHERE p.[{colPadre}] = t.{col});";
    }
}
