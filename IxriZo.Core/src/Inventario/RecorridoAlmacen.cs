namespace IxriZo.Core.Inventario;

/// <summary>
/// Orden en que el operador de almacen recorre las lineas de un conteo: por ubicacion,
/// para no ir de punta a punta y de regreso.
/// </summary>
public static class RecorridoAlmacen
{
    /// <summary>
    /// Una linea del conteo con su posicion original y su ubicacion en el almacen.
    /// </summary>
    public readonly record struct Linea(
        int Indice,
        int IdArticulo,
        int? OrdenUbicacion,
        string? CodigoUbicacion)
    {
        /// <summary>
        /// Con CODIGO o con orden de ubicacion.
        /// </summary>
        public bool TieneUbicacion => OrdenUbicacion.HasValue
            || !string.IsNullOrWhiteSpace(CodigoUbicacion);
    }

    /// <summary>
    /// Ordena SIN tocar el original. Sin ubicacion va al FINAL, no mezclada en medio.
    /// El desempate por indice deja estable el orden de los productos de la MISMA
    /// ubicacion.
    /// </summary>
    public static IReadOnlyList<Linea> Ordenar(IEnumerable<Linea>? lineas, bool porRecorrido)
    {
        List<Linea> lista = (lineas ?? Enumerable.Empty<Linea>()).ToList();
        // When porRecorrido is false the copy keeps the input order; it is still a new list, so
        // callers can never change the source through the result.
        if (!porRecorrido || lista.Count == 0)
            return lista;

        return lista
            .OrderBy(l => l.TieneUbicacion ? 0 : 1)
            .ThenBy(l => l.OrdenUbicacion ?? int.MaxValue)
            .ThenBy(l => l.CodigoUbicacion ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(l => l.Indice)
            .ToList();
    }

    /// <summary>
    /// Cuantas quedaron al final sin lugar donde caer.
    /// </summary>
    public static int SinUbicacion(IEnumerable<Linea>? lineas)
    {
        // This uses the same TieneUbicacion test as Ordenar, so it matches the number of lines
        // sent to the end.
        return (lineas ?? Enumerable.Empty<Linea>()).Count(l => !l.TieneUbicacion);
    }

    /// <summary>
    /// Codigo de ubicacion listo para mostrarse.
    /// </summary>
    public static string Texto(string? codigoUbicacion)
    {
        return (codigoUbicacion ?? string.Empty).Trim();
    }
}
