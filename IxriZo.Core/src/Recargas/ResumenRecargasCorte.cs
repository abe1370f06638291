namespace IxriZo.Core.Recargas;

/// <summary>
/// Lo que se sabe al corte sobre las recargas vendidas con PIN. Con <paramref name="SinCobrar"/> y
/// <paramref name="MontoSinCobrar"/> nulos no se sabe cuántas quedaron sin cobrar, y así se ve:
/// lo que no se sabe no se vende como cero.
/// </summary>
public readonly record struct ResumenRecargasCorte(
    int Aprobadas,
    decimal Monto,
    decimal Comision,
    int? SinCobrar,
    decimal? MontoSinCobrar)
{
    /// <summary>
    /// Empty has zeros, not nulls, in the uncharged fields: with no top-ups it is known that none
    /// were left uncharged.
    /// </summary>
    public static ResumenRecargasCorte Vacio => new(0, 0m, 0m, 0, 0m);

    /// <summary>Si el corte trae el dato de las recargas sin cobrar y de su monto.</summary>
    public bool SeSabeSiSeCobraron => SinCobrar.HasValue && MontoSinCobrar.HasValue;
    /// <summary>
    /// Unknown uncharged counts count as zero here, so Cobradas equals Aprobadas when
    /// SeSabeSiSeCobraron is false; check it before showing this.
    /// </summary>
    public int Cobradas => Aprobadas - (SinCobrar ?? 0);
    public decimal MontoCobrado => Monto - (MontoSinCobrar ?? 0m);
}

/// <summary>El renglón que las recargas dejan en el detalle del corte: su concepto y su importe.</summary>
public readonly record struct RenglonCorteRecargas(string Concepto, decimal Importe);
