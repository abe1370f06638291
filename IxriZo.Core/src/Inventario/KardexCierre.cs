namespace IxriZo.Core.Inventario;

/// <summary>
/// Cierra un kardex: totaliza la existencia y el valor de los artículos a
/// partir del renglón más reciente de su movimiento.
/// </summary>
public static class KardexCierre
{
    /// <summary>Llave del kardex por artículo, almacén y talla.</summary>
    public static (int IdArticulo, int IdAlmacen, int IdArticuloTalla) Llave(Renglon r)
        => (r.IdArticulo, r.IdAlmacen, r.IdArticuloTalla.GetValueOrDefault());

    /// <summary>
    /// Totaliza los renglones ya ordenados, tomando de cada llave solo el
    /// más reciente.
    /// </summary>
    public static Cierre Cerrar(IEnumerable<Renglon> renglonesEnOrden)
    {
        if (renglonesEnOrden is null)
            return Cierre.Vacio;

        // Size id null and 0 land on the same key, so a sizeless row and a size-0 row count as
        // one.
        var mas_reciente = new Dictionary<(int, int, int), Renglon>();

        // Relies on the caller's order: each later row overwrites the earlier one, so a wrongly
        // ordered input totals stale rows.
        foreach (Renglon r in renglonesEnOrden) // el último por llave es el más reciente
            mas_reciente[Llave(r)] = r;

        if (mas_reciente.Count == 0)
            return Cierre.Vacio;

        decimal existencia = 0m, aux = 0m, ultimo = 0m, promedio = 0m;
        int sinValor = 0;

        foreach (Renglon r in mas_reciente.Values)
        {
            existencia += r.Existencia;
            aux += r.ExistenciaAuxiliar ?? 0m;

            // Counted when either value is missing, yet both sums still add the one present,
            // treating the missing one as zero.
            if (r.ValorUltimo is null || r.ValorPromedio is null)
                sinValor++;
            ultimo += r.ValorUltimo ?? 0m;
            promedio += r.ValorPromedio ?? 0m;
        }

        return new Cierre(existencia, aux, ultimo, promedio, mas_reciente.Count, sinValor);
    }

    public readonly record struct Renglon(
        int IdArticulo,
        int IdAlmacen,
        int? IdArticuloTalla,
        decimal Existencia,
        decimal? ExistenciaAuxiliar,
        decimal? ValorUltimo,
        decimal? ValorPromedio);

    public sealed record Cierre(
        decimal Existencia,
        decimal ExistenciaAuxiliar,
        decimal ValorUltimo,
        decimal ValorPromedio,
        int Llaves,
        int LlavesSinValor)
    {
        public static readonly Cierre Vacio = new(0, 0, 0, 0, 0, 0);

        public bool VariasLlaves => Llaves > 1;
    }
}
