namespace IxriZo.Core.Datos;

/// <summary>
/// Orden de refresco de las vistas indexadas: una vista que opera sobre otra de las candidatas va
/// DESPUÉS de ella, así la vista base se refresca antes que su dependiente.
///
/// Cuál es cuál se deduce de las dependencias del catálogo, no de una lista escrita a mano: una vista
/// que se agregue después cae en su nivel y no en la cola. Un ciclo no cuelga el cálculo: se corta y
/// la función sigue devolviendo un orden.
/// </summary>
public static class OrdenRefrescoVistas
{
    /// <summary>
    /// <paramref name="vistas"/> ordenadas para refrescar: primero las que no operan sobre ninguna de sus
    /// pares, después las que dependen de ellas. <paramref name="dependencias"/> lleva cada par
    /// <c>(quien, de_quien)</c>; sólo cuentan los pares entre candidatas, el resto se ignora.
    /// </summary>
    public static IReadOnlyList<string> Ordenar(
        IEnumerable<string> vistas,
        IEnumerable<(string Quien, string DeQuien)> dependencias)
    {
        // Blank names and case-only duplicates are removed first, so each view gets one level and
        // appears once.
        List<string> lista = vistas.Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var candadas = new HashSet<string>(lista, StringComparer.OrdinalIgnoreCase);

        // quien -> vistas sobre las que opera
        var leeA = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach ((string quien, string deQuien) in dependencias)
        {
            // Pairs naming a view outside the list, or a view depending on itself, are ignored so
            // they cannot raise a level or create a trivial cycle.
            if (quien is null || deQuien is null
                || !candadas.Contains(quien) || !candadas.Contains(deQuien)
                || string.Equals(quien, deQuien, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!leeA.TryGetValue(quien, out List<string>? suyas))
            {
                leeA[quien] = suyas = new List<string>();
            }

            suyas.Add(deQuien);
        }

        // nivel 0 = no opera sobre ninguna candidata; cada vista sube a uno más que la de mayor nivel que
        // lee. Un ciclo se corta poniendo 0 al que lo cierra, así la función no queda en una recursión
        // infinita.
        var nivel = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var enCurso = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int Nivel(string v)
        {
            if (nivel.TryGetValue(v, out int n))
            {
                return n;
            }

            // A view already on the current path closes a cycle and counts as level 0 here, so
            // each member ends one level above the one it reads and the recursion ends.
            if (!enCurso.Add(v))
            {
                return 0;
            }

            int sube = 0;
            if (leeA.TryGetValue(v, out List<string>? operan))
            {
                foreach (string op in operan)
                {
                    sube = Math.Max(sube, Nivel(op) + 1);
                }
            }

            enCurso.Remove(v);
            // Memoised: each view is computed once, so the whole pass is linear in views plus
            // pairs.
            return nivel[v] = sube;
        }

        foreach (string v in lista)
        {
            Nivel(v);
        }

        // Orden total y estable: por nivel y dentro del nivel por nombre.
        return lista.OrderBy(v => nivel[v]).ThenBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
