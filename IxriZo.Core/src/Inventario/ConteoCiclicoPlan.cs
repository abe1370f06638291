/*
 * Plans cyclic inventory counts by ranking items into ABC classes from their share of cumulative
 * value and mapping each class to a target interval in days. Proponer then turns a catalog into
 * the day's most overdue count suggestions. Clasificar holds the threshold rule:
 * ClasificarPorValor applies it per item and ExpresionClaseSql repeats it as a SQL CASE, so the
 * two must change together.
 */
namespace IxriZo.Core.Inventario;

/// <summary>
/// PorDia caps how many suggestions Proponer returns, and DiasObjetivo raises each day target to at
/// least 1.
/// </summary>
public readonly record struct PoliticaCiclo(
    int PorDia,
    int DiasA = 30,
    int DiasB = 90,
    int DiasC = 365,
    bool IncluirSinExistencia = false);

public readonly record struct SugerenciaCiclo(
    int IdArticulo,
    ClaseAbc Clase,
    int DiasSinContar,
    int DiasObjetivo,
    bool Vencido,
    string Motivo);

public static class ConteoCiclicoPlan
{
    public static ClaseAbc Clasificar(decimal pctAcumulado, decimal umbralA = 80m, decimal umbralB = 95m)
    {
        // A B threshold at or below A is lifted to A plus 1, so 90 and 80 make B 91 and B keeps a
        // range above A.
        if (umbralB <= umbralA) umbralB = umbralA + 1m;
        if (pctAcumulado <= umbralA) return ClaseAbc.A;
        return pctAcumulado <= umbralB ? ClaseAbc.B : ClaseAbc.C;
    }

    public static string ExpresionClaseSql(string columnaPctAcumulado, decimal umbralA = 80m, decimal umbralB = 95m)
    {
        if (umbralB <= umbralA) umbralB = umbralA + 1m;
        // Invariant culture keeps a decimal point in the SQL, so 80.5 is never written with a
        // comma.
        string a = umbralA.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string b = umbralB.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return $"CASE WHEN {columnaPctAcumulado} <= {a} THEN 'A' " +
               $"WHEN {columnaPctAcumulado} <= {b} THEN 'B' ELSE 'C' END";
    }

    public static IReadOnlyDictionary<int, ClaseAbc> ClasificarPorValor(
        IEnumerable<(int Id, decimal Valor)>? catalogo,
        decimal umbralA = 80m,
        decimal umbralB = 95m)
    {
        var filas = catalogo?.ToList() ?? new List<(int Id, decimal Valor)>();
        decimal total = filas.Sum(f => Math.Max(0m, f.Valor));
        var clases = new Dictionary<int, ClaseAbc>(filas.Count);

        if (total <= 0m)
        {
            foreach (var f in filas) clases[f.Id] = ClaseAbc.SinClasificar;
            return clases;
        }

        decimal acumulado = 0m;
        // Each item is classified by the share accumulated before its own value is added, with
        // equal values ordered by Id. With values 70, 20 and 10, the items get 0% (A), 70% (A) and
        // 90% (B).
        foreach (var f in filas.OrderByDescending(f => f.Valor).ThenBy(f => f.Id))
        {
            if (f.Valor <= 0m) { clases[f.Id] = ClaseAbc.SinClasificar; continue; }
            clases[f.Id] = Clasificar((acumulado / total) * 100m, umbralA, umbralB);
            acumulado += f.Valor;
        }
        return clases;
    }

    public static int DiasObjetivo(ClaseAbc clase, PoliticaCiclo pol)
        => clase switch
        {
            ClaseAbc.A => Math.Max(1, pol.DiasA),
            ClaseAbc.B => Math.Max(1, pol.DiasB),
            _ => Math.Max(1, pol.DiasC)
        };

    public static IReadOnlyList<SugerenciaCiclo> Proponer(
        IEnumerable<ArticuloCiclo>? catalogo,
        PoliticaCiclo pol,
        DateTime hoy)
    {
        if (pol.PorDia <= 0 || catalogo == null) return Array.Empty<SugerenciaCiclo>();

        var candidatos = new List<(SugerenciaCiclo Sug, decimal Urgencia, uint Hash)>();
        foreach (var a in catalogo)
        {
            // Items with zero stock and no movement are skipped unless the policy includes them.
            if (!pol.IncluirSinExistencia && a.Existencia == 0m && !a.TuvoMovimiento) continue;

            int objetivo = DiasObjetivo(a.Clase, pol);
            // A count dated after today clamps to 0 days, and a missing count uses int.MaxValue as
            // the never-counted marker, which is also what DiasSinContar carries.
            int dias = a.UltimoConteo.HasValue
                ? Math.Max(0, (int)(hoy.Date - a.UltimoConteo.Value.Date).TotalDays)
                : int.MaxValue;
            // Never-counted items get a fixed urgency far above any ratio a counted item can
            // reach. Otherwise 45 days against a target of 30 gives 1.5, which is overdue.
            decimal urgencia = dias == int.MaxValue ? 19807040628566084398385987584m : Math.Round((decimal)dias / objetivo, 6);
            bool vencido = dias >= objetivo;

            string motivo = dias == int.MaxValue
                ? $"Nunca se ha contado (clase {Etiqueta(a.Clase)}, meta cada {objetivo} días)"
                : vencido
                    ? $"Lleva {dias} días sin contarse y la meta de un {Etiqueta(a.Clase)} es cada {objetivo}"
                    : $"Lleva {dias} días de {objetivo} (clase {Etiqueta(a.Clase)}): todavía al corriente";

            candidatos.Add((new SugerenciaCiclo(a.IdArticulo, a.Clase, dias, objetivo, vencido, motivo),
                            urgencia, Desempate(a.IdArticulo, hoy)));
        }

        // Candidates are sorted by highest urgency, then the day hash, then id, so the order is
        // stable within a day.
        return candidatos
            .OrderByDescending(c => c.Urgencia)
            .ThenBy(c => c.Hash)
            .ThenBy(c => c.Sug.IdArticulo)
            .Take(pol.PorDia)
            .Select(c => c.Sug)
            .ToList();
    }

    public static string Etiqueta(ClaseAbc c) => c switch
    {
        ClaseAbc.A => "A",
        ClaseAbc.B => "B",
        ClaseAbc.C => "C",
        _ => "sin ventas"
    };

    /// <summary>
    /// Mixes each byte of the id, then of the year*10000+month*100+day number, by xor and multiply.
    /// This orders equal urgencies the same way all day and changes with the date.
    /// </summary>
    private static uint Desempate(int idArticulo, DateTime hoy)
    {
        uint h = 2166136261u;
        uint dia = (uint)(hoy.Year * 10000 + hoy.Month * 100 + hoy.Day);
        foreach (uint x in new[] { (uint)idArticulo, dia })
        {
            h = (h ^ (x & 0xFF)) * 16777619u;
            h = (h ^ ((x >> 8) & 0xFF)) * 16777619u;
            h = (h ^ ((x >> 16) & 0xFF)) * 16777619u;
            h = (h ^ ((x >> 24) & 0xFF)) * 16777619u;
        }
        return h;
    }
}
