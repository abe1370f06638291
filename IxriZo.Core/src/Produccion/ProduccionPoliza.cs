namespace IxriZo.Core.Produccion;

/// <summary>
/// Cuentas contables que mueve la producción cerrada. Cada campo es el código
/// tal y como vive en el plan contable.
/// </summary>
public sealed record CuentasProduccion(
    string ProductoTerminado,
    string MateriaPrima,
    string ManoObra,
    string Indirectos,
    string Subproductos);

/// <summary>Una partida de la póliza: cuenta, concepto, cargo y abono.</summary>
public readonly record struct PartidaPoliza(
    string Cuenta,
    string Concepto,
    decimal Cargo,
    decimal Abono);

/// <summary>
/// Póliza contable construida a partir de un costo de producción.
/// <see cref="Cuadra"/> se considera verdadero cuando el descuadre entre cargos
/// y abonos está por debajo de 0.01.
/// </summary>
public sealed record Poliza(
    IReadOnlyList<PartidaPoliza> Partidas,
    decimal TotalCargos,
    decimal TotalAbonos)
{
    /// <summary>
    /// Math.Round without a mode rounds half to even, unlike the AwayFromZero rounding used in the
    /// calculations.
    /// </summary>
    public decimal Descuadre => System.Math.Round(TotalCargos - TotalAbonos, 2);
    /// <summary>
    /// Because the difference is rounded to cents first, this holds only when the rounded
    /// difference is exactly zero.
    /// </summary>
    public bool Cuadra => System.Math.Abs(Descuadre) < 0.01m;
}

/// <summary>
/// Construye la póliza centavo-exacta de una producción cerrada:
/// cargo total a terminado y a subproductos contra abonos a materia prima,
/// mano de obra e indirectos. La base de las partidas sale del propio costo.
/// </summary>
public static class ProduccionPoliza
{
    public static Poliza Construir(
        CostoProduccion costo,
        decimal valorSubproductos,
        CuentasProduccion cuentas)
    {
        if (cuentas is null) throw new System.ArgumentNullException(nameof(cuentas));

        // Every amount is rounded to cents before the finished value is derived, so debits and
        // credits come from the same rounded figures.
        var material = System.Math.Round(costo.Material, 2);
        var manoObra = System.Math.Round(costo.ManoObra, 2);
        var indirectos = System.Math.Round(costo.Indirectos, 2);
        var subproductos = System.Math.Round(valorSubproductos, 2);

        // El terminado entra por lo que realmente costó producirlo (descontados los
        // subproductos) para que cargos y abonos cuadren al centavo.
        var terminado = System.Math.Round(material + manoObra + indirectos - subproductos, 2);

        var partidas = new List<PartidaPoliza>();
        // Zero-amount lines are left out, so an all-zero cost gives an empty entry that still
        // balances.
        if (terminado != 0m)
            partidas.Add(new PartidaPoliza(cuentas.ProductoTerminado, "Entrada de producto terminado", terminado, 0m));
        if (subproductos != 0m)
            partidas.Add(new PartidaPoliza(cuentas.Subproductos, "Entrada de subproductos", subproductos, 0m));
        if (material != 0m)
            partidas.Add(new PartidaPoliza(cuentas.MateriaPrima, "Consumo de materia prima", 0m, material));
        if (manoObra != 0m)
            partidas.Add(new PartidaPoliza(cuentas.ManoObra, "Mano de obra aplicada", 0m, manoObra));
        if (indirectos != 0m)
            partidas.Add(new PartidaPoliza(cuentas.Indirectos, "Gastos indirectos aplicados", 0m, indirectos));

        // Summing the cent-rounded lines leaves nothing to round, so this rounding does not change
        // the totals.
        var totalCargos = System.Math.Round(partidas.Sum(p => p.Cargo), 2);
        var totalAbonos = System.Math.Round(partidas.Sum(p => p.Abono), 2);

        return new Poliza(partidas, totalCargos, totalAbonos);
    }
}
