using System.Linq;

namespace IxriZo.Core.Sincronizacion;

/// Una tabla tal y como se describió al descubrirse el esquema.
/// <paramref name="PkColumnas"/> se conserva completa y en su orden porque Change Tracking
/// y las escrituras idempotentes necesitan la clave compuesta entera.
public sealed record TablaEsquema(
    string Nombre,
    IReadOnlyList<string> PkColumnas,
    bool PkEsIdentity,
    IReadOnlyList<string> Padres);

/// <summary>
/// Record of a table left out of the plan: the reason as a category plus the literal text that ends
/// up in the log.
/// </summary>
public sealed record TablaExcluida(string Nombre, MotivoExclusion Motivo, string Explicacion);

/// El plan que gobierna el sincronizador de base de datos. Todo lo que el sync hace sale de aquí:
/// tabla por tabla clasificada y ordenada, sin dar nada por hecho.
public sealed record PlanSync(
    IReadOnlyList<string> Incluidas,
    IReadOnlyList<TablaExcluida> Excluidas,
    IReadOnlyList<string> CiclosDetectados)
{
    /// <summary>Las clases ya resueltas por tabla (ESQUEMA-FLUJO.md §3.1), tal y como las da <see cref="SyncClases.TryClase" />.</summary>
    public IReadOnlyDictionary<string, ClaseSync> Clases { get; init; } =
        new Dictionary<string, ClaseSync>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Builds the sync plan from the discovered schema. Exclusions are checked in a fixed order
/// (sync-owned, migration history, no primary key, no class), so a table gets only the first reason
/// that applies.
/// </summary>
public static class SyncEsquema
{
    /// ESQUEMA-FLUJO.md §3: fuera por diseño del propio sync.
    /// El valor es el motivo que se escribe en la bitácora, tal y como está en el catastro.
    public static readonly IReadOnlyDictionary<string, string> ExclusionesDelSync =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SyncEstado"] =
                "marca de agua del propio sync: adoptarla de Azure haría que la réplica saltara datos que nunca copió",
            ["SyncLog"] =
                "bitácora local del sync; es el rastro con el que se diagnostica ESTA réplica",
            ["SyncHeartbeat"] = "latido de ESTA réplica",
            ["SyncFolioBloques"] =
                "rangos de folio con su contador Consumido: traerlos de Azure reemitiría folios ya usados",
            ["Folios"] =
                "contador de folios de cada caja: se mezcla con el MÁXIMO en los dos sentidos (SyncFoliosService), nunca se copia",
            ["ConfiguracionColaSubida"] =
                "cola de la configuración guardada sin conexión: la sube SyncConfiguracionService por la llave natural; el espejo la vaciaría antes de subirla",
            ["ConfiguracionColaAplicada"] =
                "marcas de lo ya subido de esa cola (idempotencia en Azure): son de cada base, no se copian",
            ["ConfiguracionSistemaScopeDuplicados"] =
                "renglones repetidos que retiró la V652 en ESTA base: son su rastro, no se copian",
            ["SyncTiendasRemotas"] =
                "tiendas que barre el consolidador, con su cadena cifrada para la máquina del consolidador: nunca sale de la central",
            ["SyncConsolidadorCorridas"] = "bitácora de las corridas del consolidador en la central",
            ["SyncConsolidadorTiendas"] =
                "bitácora por tienda y paso del consolidador en la central",
        };

    /// <summary>
    /// Historial de instalación: refleja las migraciones que corrieron en ESTA base. Copiarlo desde
    /// Azure haría que MigrationRunner creyera aplicado DDL que la base todavía no tiene.
    /// </summary>
    public const string TablaHistorialMigraciones = "DbVersion";

    /// <summary>
    /// Variant without the class cap: tables with no entry in SyncClases are still included, and
    /// Clases comes back empty.
    /// </summary>
    public static PlanSync Resolver(IEnumerable<TablaEsquema> descubiertas) =>
        Resolver(descubiertas, exigirClase: false);

    /// <summary>
    /// Con el tope <b>de clase</b> de ESQUEMA-FLUJO.md §3: una tabla sin clase en
    /// <c>SyncClases</c> queda EXCLUIDA con motivo literal. Sin saber de quién es no se decide hacia
    /// dónde viaja — es exactamente la entropía que el sync fue construido para no ensuciar.
    /// </summary>
    public static PlanSync ResolverConClases(IEnumerable<TablaEsquema> descubiertas) =>
        Resolver(descubiertas, exigirClase: true);

    /// <summary>
    /// The result always holds every distinct named table, either in Incluidas or in Excluidas,
    /// never in both. Null or blank-named entries are dropped without being reported.
    /// </summary>
    private static PlanSync Resolver(
        IEnumerable<TablaEsquema> descubiertas,
        bool exigirClase)
    {
        if (descubiertas == null)
        {
            throw new ArgumentNullException(nameof(descubiertas));
        }

        // Un mismo nombre puede descubrirse desde varios módulos/schemas por error: gana el
        // primero y sin duplicar fila en el plan.
        var tablas = descubiertas
            .Where(t => t != null! && !string.IsNullOrWhiteSpace(t.Nombre))
            .GroupBy(t => t.Nombre, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(t => t.Nombre, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Excluidas is sorted by name at the end, so the order it is built in here does not
        // matter.
        var excluidas = new List<TablaExcluida>();
        var candidatas = new List<TablaEsquema>();
        // This dictionary is only filled when exigirClase is true; otherwise the plan carries it
        // empty.
        var clases = new Dictionary<string, ClaseSync>(StringComparer.OrdinalIgnoreCase);

        foreach (var t in tablas)
        {
            // The name lookup ignores case, just like the grouping above, so "synclog" is also
            // excluded.
            if (ExclusionesDelSync.TryGetValue(t.Nombre, out var motivo))
            {
                excluidas.Add(new TablaExcluida(t.Nombre, MotivoExclusion.PropiaDelSync, motivo));
                continue;
            }

            if (string.Equals(t.Nombre, TablaHistorialMigraciones, StringComparison.OrdinalIgnoreCase))
            {
                excluidas.Add(new TablaExcluida(
                    t.Nombre,
                    MotivoExclusion.HistorialDeMigraciones,
                    "debe reflejar las migraciones que corrieron en ESTA base; copiarlo haría que MigrationRunner saltara DDL que falta"));
                continue;
            }

            // Sin PK no hay forma de identificar el renglón ni el choque: fuera, con motivo escrito.
            if (t.PkColumnas == null || t.PkColumnas.Count == 0)
            {
                excluidas.Add(new TablaExcluida(
                    t.Nombre,
                    MotivoExclusion.SinLlavePrimaria,
                    "Change Tracking exige llave primaria: sin ella no hay forma de identificar el renglón que cambió"));
                continue;
            }

            // Tercer tope (§3): la clase decide hacia dónde viaja y, por tanto, en qué ciclo se
            // muere. Seguir trayendo una tabla sin clase es traer lo que no sabemos que ya no
            // existe — exactamente la entropía que el sync fue construido para no apilar.
            if (exigirClase)
            {
                if (!SyncClases.TryClase(t.Nombre, out var clase))
                {
                    excluidas.Add(new TablaExcluida(
                        t.Nombre,
                        MotivoExclusion.SinClase,
                        $"no tiene clase en {nameof(SyncClases)}: sin saber de quién es no se decide hacia dónde viaja"));
                    continue;
                }

                // Only the included tables receive a class; excluded ones never appear in Clases.
                clases[t.Nombre] = clase;
            }

            candidatas.Add(t);
        }

        // Only the candidates get sorted. A parent that was excluded is dropped from the edges and
        // does not hold back its children.
        var (incluidas, ciclos) = OrdenarPadresPrimero(candidatas);

        return new PlanSync(incluidas, excluidas.OrderBy(e => e.Nombre, StringComparer.OrdinalIgnoreCase).ToList(), ciclos)
        {
            Clases = clases,
        };
    }

    /// <summary>
    /// Orden topológico padres-primero sobre las FK declaradas. Las tablas listas para salir
    /// salen por nombre, así que el resultado es determinista para el mismo catastro.
    /// </summary>
    private static (List<string> orden, List<string> ciclos) OrdenarPadresPrimero(
        List<TablaEsquema> candidatas)
    {
        // The set of tables in the plan, used to ignore FKs that point to tables outside the plan.
        var porNombre = candidatas.Select(t => t.Nombre).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Hijo → padres que le faltan (dentro del plan), y padre → hijos.
        var adyacencia = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Every candidate gets an entry in both maps up front, so the indexers below never miss a
        // key, even for tables with no FKs.
        var hijosDePadre = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in candidatas)
        {
            adyacencia[t.Nombre] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            hijosDePadre[t.Nombre] = new List<string>();
        }

        foreach (var t in candidatas)
        {
            // Padres may come back null; it is treated as a table with no declared parents.
            foreach (var padre in t.Padres ?? Array.Empty<string>())
            {
                // Self-references are skipped; otherwise a self-referencing table could never
                // reach zero parents and would always be reported as a cycle.
                if (string.IsNullOrWhiteSpace(padre)
                    || string.Equals(padre, t.Nombre, StringComparison.OrdinalIgnoreCase)
                    || !porNombre.Contains(padre))
                {
                    continue;
                }

                // Add returns false when the same parent is repeated, for example a table with two
                // FKs to the same parent. That prevents a duplicate child, which would otherwise
                // be removed twice.
                if (adyacencia[t.Nombre].Add(padre))
                {
                    hijosDePadre[padre].Add(t.Nombre);
                }
            }
        }

        // SortedSet: el siguiente a procesar siempre sale por orden alfabético.
        var queue = new SortedSet<string>(
            adyacencia.Where(p => p.Value.Count == 0).Select(p => p.Key),
            StringComparer.OrdinalIgnoreCase);

        var orden = new List<string>(candidatas.Count);
        while (queue.Count > 0)
        {
            // Takes the alphabetically smallest ready table. Example: with A and C ready, A comes
            // out, and if that frees B, B comes out before C.
            var actual = queue.Min!;
            queue.Remove(actual);
            orden.Add(actual);

            foreach (var hijo in hijosDePadre[actual].OrderBy(h => h, StringComparer.OrdinalIgnoreCase))
            {
                adyacencia[hijo].Remove(actual);
                if (adyacencia[hijo].Count == 0)
                {
                    queue.Add(hijo);
                }
            }
        }

        // Lo que no pudo entrar arrastra un ciclo de FK. Se incluyen igual, al final, y se
        // dicen, en vez de omitirse en silencio o reventar.
        var ciclos = adyacencia.Keys
            .Where(k => !orden.Contains(k, StringComparer.OrdinalIgnoreCase))
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Tables caught in a cycle, and any that depend on them, go at the end in alphabetical
        // order, with no guarantee that their parents come first.
        orden.AddRange(ciclos);
        return (orden, ciclos);
    }
}
