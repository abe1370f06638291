namespace IxriZo.Core.Articulos;

/// <summary>
/// Decide si la copia en memoria de un artículo sigue valiendo y qué artículos se cotejan con la base en cada pasada.
/// </summary>
public static class FrescuraCatalogo
{
    /// <summary>El tope del lote de revalidación.</summary>
    public const int TopeLote = 300;

    /// <summary>
    /// ¿Sigue valiendo la copia de este artículo?
    ///
    /// <para>
    /// Con <paramref name="segundos"/> en cero o negativo la ventana está apagada y la copia siempre vale. Si la hora de validación
    /// queda en el futuro, la copia no vale.
    /// </para>
    /// </summary>
    public static bool Vigente(System.DateTime ahora, System.DateTime validadoAl, int segundos)
    {
        if (segundos <= 0)
        {
            return true;
        }
        // A validation time ahead of the clock, for example after a clock change, counts as stale
        // rather than valid.
        if (ahora < validadoAl)
        {
            return false;
        }
        // The comparison is strict. With 60 seconds and a validation at 10:00:00, the copy is
        // valid at 10:00:59.5 and stale at 10:01:00.
        return (ahora - validadoAl).TotalSeconds < segundos;
    }

    /// <summary>
    /// Compara la versión en memoria con la leída de la base y decide si el artículo se vuelve a leer.
    /// </summary>
    public static DecisionArticulo Decidir(string versionEnMemoria, bool encontrado, string versionLeida, bool falloConsulta)
    {
        // A failed query wins over every other check, so an outage never drops or reloads
        // anything.
        if (falloConsulta)
        {
            return new DecisionArticulo(false, "No se pudo revisar la versión del artículo: se conserva lo que hay en memoria.");
        }

        if (!encontrado)
        {
            return new DecisionArticulo(true, "El artículo ya no está en la base: se suelta de la memoria.");
        }

        var v = (versionLeida ?? string.Empty).Trim();
        if (v.Length == 0)
        {
            // Sin firma con qué comparar no hay nada que comparar: se conserva como siempre se hizo.
            return new DecisionArticulo(false, "La base no da con qué comparar este artículo: se conserva como siempre.");
        }

        // Once the database gives a version, an entry stored without one is always reloaded.
        var guardada = (versionEnMemoria ?? string.Empty).Trim();
        if (guardada.Length == 0)
        {
            return new DecisionArticulo(true, "El artículo entró a memoria sin versión que lo avale: se vuelve a leer.");
        }

        // Both versions are trimmed and then compared ordinally, so a difference in case alone
        // triggers a reload.
        var mudo = !string.Equals(guardada, v, System.StringComparison.Ordinal);
        if (mudo)
        {
            return new DecisionArticulo(true, "El artículo cambió en otra caja o en Administración: se vuelve a leer.");
        }

        return new DecisionArticulo(false, "El artículo no ha cambiado.");
    }

    /// <summary>
    /// El lote que se revisa en una pasada: los artículos fuera de la ventana de frescura, del usado más recientemente al
    /// menos; los primeros <paramref name="tope"/> se cotejan y el resto se desaloja.
    /// </summary>
    /// <remarks>
    /// <paramref name="tope"/> mínimo 1.
    /// </remarks>
    public static LoteRevalidacion ElegirLote(
        System.Collections.Generic.IEnumerable<EntradaCacheArticulo> entradas,
        System.DateTime ahora,
        int segundos,
        int tope = TopeLote)
    {
        // Raising the limit to 1 makes sure at least one stale article is checked whenever there
        // is one.
        if (tope < 1)
        {
            tope = 1;
        }

        // Lo que no hay que mirar: está dentro de la ventana o no tiene un identificador positivo.
        // Un artículo que entró dos veces a la lista cuenta una sola vez, con su uso más reciente.
        var enOrden = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderByDescending(
                        System.Linq.Enumerable.Select(
                            System.Linq.Enumerable.GroupBy(
                                System.Linq.Enumerable.Where(entradas ?? System.Linq.Enumerable.Empty<EntradaCacheArticulo>(),
                                    e => e.IdArticulo > 0 && !Vigente(ahora, e.ValidadoAl, segundos)),
                                e => e.IdArticulo),
                            g => System.Linq.Enumerable.First(System.Linq.Enumerable.OrderByDescending(g, x => x.UsadoAl))),
                        e => e.UsadoAl),
                    e => e.IdArticulo),
                e => e.IdArticulo));

        // Ties in UsadoAl go by lower id, so the split is repeatable. Everything past the limit is
        // evicted, not deferred: with 450 stale articles and a limit of 300, 300 are checked and
        // 150 are dropped.
        return new LoteRevalidacion(
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(enOrden, tope)),
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Skip(enOrden, tope)));
    }
}
