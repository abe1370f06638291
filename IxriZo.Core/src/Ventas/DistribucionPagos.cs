namespace IxriZo.Core.Ventas;

/// <summary>
/// Cómo se reparten los pagos de una venta sobre su total: los registros de abono, lo
/// aplicado, el cambio que debe devolverse y el saldo pendiente.
/// <list type="bullet">
/// <item>Los pagos se aplican en el orden en que llegan, cada uno hasta cubrir lo que resta.</item>
/// <item>El crédito <b>nunca</b> se aplica ni suma al cobrado: es fiado, no ingreso.</item>
/// </list>
/// </summary>
public static class DistribucionPagos
{
    /// <summary>Reparte <paramref name="total"/> entre los pagos dados.</summary>
    public static Resultado Repartir(decimal total, IEnumerable<Pago> pagos)
    {
        if (pagos == null) throw new ArgumentNullException(nameof(pagos));

        var aplicados = new List<PagoAplicado>();
        decimal restante = R2(total);
        decimal cobrado = 0;

        foreach (var p in pagos)
        {
            // Store credit is skipped before it is added to the collected amount, so it never
            // produces change or reduces the balance.
            if (p.CreditoClientes) continue; // es fiado: no es ingreso ni se aplica
            cobrado += p.Monto;
            // Each payment covers at most what remains; with a total of 100 and payments of 60 and
            // 50, the second applies only 40.
            decimal m = Math.Min(p.Monto, restante);
            // A negative amount, or a negative remainder from a negative total, applies nothing
            // instead of raising the balance.
            if (m < 0) m = 0;
            if (m > 0)
            {
                aplicados.Add(new PagoAplicado(p, R2(m)));
                restante -= m;
                // Clamping keeps the remainder from going below zero once the total is covered.
                if (restante < 0) restante = 0;
            }
        }

        // Lo aplicado sale del total menos el saldo pendiente; el cambio es lo cobrado que excede
        // lo aplicado.
        decimal saldoPendiente = R2(restante);
        // Applied is taken from the rounded total minus the balance rather than summing the
        // rounded entries, so it always matches the total exactly.
        decimal aplicado = R2(R2(total) - saldoPendiente);
        // Change is what was collected beyond what was applied, never negative: 150 collected on a
        // total of 100 gives 50 change.
        decimal cambio = R2(Math.Max(R2(cobrado) - aplicado, 0));
        return new Resultado(aplicados, aplicado, cambio, saldoPendiente);
    }

    /// <summary>
    /// Banker's rounding to cents: 2.345 becomes 2.34 and 2.355 becomes 2.36.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.ToEven);
    /// <summary>Un pago del cajero: forma de pago, monto y, si aplica, referencia.</summary>
    public sealed record Pago(int IdFormaPago, decimal Monto, bool CreditoClientes, string? Referencia = null);

    /// <summary>El monto de un pago que sí se aplica (lo demás es cambio).</summary>
    public sealed record PagoAplicado(Pago Pago, decimal Aplicado);

    /// <summary>
    /// El reparto: los pagos aplicados, el total que cubren, el cambio a devolver y el saldo
    /// que queda pendiente.
    /// </summary>
    public sealed record Resultado(
        IReadOnlyList<PagoAplicado> Aplicados,
        decimal Aplicado,
        decimal Cambio,
        decimal SaldoPendiente);
}
