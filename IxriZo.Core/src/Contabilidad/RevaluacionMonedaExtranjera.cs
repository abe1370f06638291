using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// El saldo aún debido de una compra en moneda extranjera, valuado al tipo a que se concertó.
/// </summary>
/// <param name="SaldoMoneda">El saldo, en la moneda en que se pactó la operación.</param>
/// <param name="SaldoPesos">Lo mismo, en pesos al tipo de cambio original.</param>
public readonly record struct SaldoEnMonedaCompra(int IdCompra, string Folio, string Moneda, decimal SaldoMoneda, decimal SaldoPesos);

/// <summary>
/// Las cuentas de proveedor y de resultado cambiario del plan de cuentas del contribuyente.
/// </summary>
public sealed record CuentasRevaluacion(string Proveedores, string? UtilidadCambiaria = null, string? PerdidaCambiaria = null);

/// <summary>Qué hace el plan de revaluación, o por qué no la emitió.</summary>
/// <param name="Partidas">Lo que se asentaría. Vacía si <see cref="Emite"/> es <c>false</c>.</param>
/// <param name="RolesFaltantes">
/// Cuentas de resultado cambiario que todavía no están registradas.
/// </param>
public sealed record PlanRevaluacion(
    IReadOnlyList<PartidaIngreso> Partidas,
    decimal Perdida,
    decimal Utilidad,
    IReadOnlyList<string> RolesFaltantes,
    IReadOnlyList<string> SinTipoCambio,
    string? Motivo)
{
    /// <summary>
    /// Emits only when there is at least one entry.
    /// </summary>
    public bool Emite => Partidas.Count > 0;
}

public static class PolizaRebajaClientePlan
{
    public const string MotivoSinAbono = "El abono ya no está vivo en la cuenta del cliente (su venta se canceló): no lleva póliza.";

    // El folio es estable y distingue un motivo del otro a simple vista
    public static string Folio(string concepto, long idMovimiento)
        => (concepto ?? "").Trim() == "Bonificacion" ? "BON-" + idMovimiento.ToString(CultureInfo.InvariantCulture)
                                                     : "DSM-" + idMovimiento.ToString(CultureInfo.InvariantCulture);

    // El concepto de cargo de la póliza
    public static string ConceptoCargo(string concepto)
        => (concepto ?? "").Trim() == "Bonificacion" ? "Bonificación a cliente" : "Descuento posterior a la venta";

    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns tax by rate, ordered by rate; empty when the ticket total or the amount is zero or
    /// less. Rates whose share rounds to zero are left out.
    /// </summary>
    public static IReadOnlyDictionary<decimal, decimal> IvaProrrateado(IReadOnlyList<RenglonVendido> ticket, decimal monto)
    {
        var r = new SortedDictionary<decimal, decimal>();
        var ticketSeguro = ticket ?? Array.Empty<RenglonVendido>();
        decimal tot = ticketSeguro.Sum(x => x.Total);
        if (tot <= 0 || monto <= 0) return r;   // nunca dividir entre cero
        // The factor is capped at 1, so a rebate larger than the ticket never spreads more tax
        // than the ticket carried.
        decimal f  = Math.Min(1m, monto / tot);
        foreach (var g in ticketSeguro.SelectMany(x => x.Iva ?? Array.Empty<ImpuestoTrasladado>()).GroupBy(i => i.Tasa))
        {
            decimal v = R(g.Sum(i => i.Importe) * f);
            if (v > 0) r[g.Key] = v;
        }
        // Los importes redondeados pueden sumar más que el monto: en ese caso
        // se escalan en proporción para no pasarlo.
        decimal sum = r.Values.Sum();
        // Rounding each rate separately can push the sum past the amount: 0.005 and 0.005 each
        // round to 0.01, giving 0.02 against a 0.01 rebate. Scaling proportionally keeps the total
        // at or under the rounded amount.
        if (sum > R(monto) && sum > 0)
        {
            decimal esc = R(monto) / sum;
            foreach (var k in r.Keys.ToList()) r[k] = R(r[k] * esc);
        }
        return r;
    }

    public static (IReadOnlyList<PartidaIngreso> Partidas, string Motivo) Construir(
        RebajaClienteContable? d, CuentasIngresos? cuentas, bool abonoVivo = true)
    {
        var sin = Array.Empty<PartidaIngreso>();
        if (d is null)      return (sin, "No se recibió el movimiento.");
        if (cuentas is null) return (sin, "No se recibió el catálogo de cuentas.");
        // A cancelled sale already reversed the credit; an entry here would count it twice.
        if (!abonoVivo)      return (sin, MotivoSinAbono);
        if (string.IsNullOrWhiteSpace(cuentas.Ventas))
            return (sin, (d.Concepto ?? "").Trim() == "Bonificacion"
                ? "Falta capturar la cuenta de Bonificaciones a clientes (rol OTROS_ABONOS_CLIENTES): la bonificación no se asienta."
                : "Falta capturar la cuenta de Descuentos sobre ventas (rol DESCUENTOS_VENTAS): el descuento no se asienta.");
        decimal monto = R(d.Monto);
        if (monto <= 0) return (sin, "El movimiento no tiene importe: no hay nada que asentar.");
        // Without ticket lines or with a nonpositive total the tax can't be apportioned, so no
        // entry is made.
        if (d.Ticket is null || d.Ticket.Count == 0 || d.Ticket.Sum(x => x.Total) <= 0)
            return (sin, "No se pudieron leer los renglones del ticket " + d.FolioVenta + ": sin ellos no se sabe el IVA. Capture la póliza a mano.");

        var cargo = IvaProrrateado(d.Ticket, monto);
        // The customer credit is limited to what was actually reduced, between zero and the
        // amount: with Reducido 80 and amount 100 it credits 80.
        var abono = R(Math.Max(0m, Math.Min(d.Reducido, monto)));
        var folio = Folio(d.Concepto, d.IdMovimiento);
        return PolizaDevolucionVentaPlan.ReversaDeIngreso(
            d.IdMovimiento <= int.MaxValue ? (int)d.IdMovimiento : 0, folio, d.Fecha, d.IdTienda, d.IdCaja,
            monto, cargo, new Dictionary<decimal, decimal>(), new[] { new Cobro(DestinoCobro.Clientes, monto, "Abono a su cuenta", null, null) }, abono, cuentas,
            (ConceptoCargo(d.Concepto) + " del ticket " + d.FolioVenta).Trim(), null);
    }

    public static string F(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
}
