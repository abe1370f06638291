using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Reparto del descuento que se pacta <b>por nota, no por ticket</b>, entre los renglones que
/// van dentro de una misma factura consolidada.
/// <para>
/// El descuento se reparte entre todos los renglones con importe, en proporción a su base, y el
/// impuesto de cada renglón se recalcula sobre su base ya rebajada.
/// </para>
/// <para>
/// La clase no hace nada más que proporcionar: no toca la base de datos, no construye XML y no
/// conoce a ningún proveedor de timbrado. Decide cómo se rebajan los renglones, cuánto le toca a
/// cada ticket por tasa de IVA y cuánto baja el saldo pendiente de cada ticket.
/// </para>
/// </summary>
public static class DescuentoFacturaConsolidada
{
    /// <summary>
    /// Decimales de trabajo del reparto: las bases, el descuento y el impuesto se redondean a
    /// moneda (2 decimales).
    /// </summary>
    public const int Decimales = 2;

    /// <summary>
    /// Un renglón del lote, reducido a lo que el reparto necesita: su base, el descuento que ya
    /// traía, el impuesto que lleva y su tasa de IVA.
    /// </summary>
    public readonly record struct RenglonLote(
        int Indice,
        decimal Base,
        decimal Descuento,
        decimal Impuesto,
        decimal TasaIva);

    /// <summary>
    /// Lo que se le rebaja a un renglón del lote: el descuento nuevo, el descuento acumulado
    /// (el que traía más el nuevo), la base ya rebajada y el impuesto recalculado sobre ella
    /// con la tasa del renglón.
    /// </summary>
    public readonly record struct RenglonRebajado(
        int Indice,
        decimal DescuentoNuevo,
        decimal DescuentoTotal,
        decimal BaseNueva,
        decimal ImpuestoNuevo);

    /// <summary>
    /// Resultado del reparto. Si <see cref="SePuede"/> es <c>false</c> no hay renglones rebajados
    /// y <see cref="Motivo"/> explica por qué: ningún renglón tiene importe, el descuento es mayor
    /// que lo que se factura o hay renglones cuyo impuesto no es un porcentaje de su base.
    /// </summary>
    public readonly record struct PlanDescuento(
        bool SePuede,
        IReadOnlyList<RenglonRebajado> Renglones,
        decimal Repartido,
        decimal BaseFinal,
        decimal ImpuestoFinal,
        string? Motivo);

    /// <summary>
    /// Lo que se le rebaja a un ticket en una tasa de IVA: la base y el impuesto descontados.
    /// Un ticket con renglones a tasas distintas aparece una vez por tasa.
    /// </summary>
    public readonly record struct DescuentoDeTicket(
        int IdVenta,
        decimal TasaIva,
        decimal Base,
        decimal Impuesto)
    {
        /// <summary>Cuánto se le rebaja al ticket, impuesto incluido.</summary>
        public decimal Total => Base + Impuesto;
    }

    /// <summary>
    /// Planea cómo absorber <paramref name="descuentoPactado"/> entre los renglones del lote con
    /// importe. Los pesos van por <see cref="RenglonLote.Base"/>: es el reparto
    /// <b>proporcional puro</b>, y si el redondeo deja unos centavos sueltos, los absorbe el
    /// renglón de mayor base (el primero, si hay empate). Ningún renglón se rebaja más allá de
    /// su base.
    /// </summary>
    public static PlanDescuento Planear(
        IReadOnlyList<RenglonLote> renglones,
        decimal descuentoPactado)
    {
        // Lines whose base rounds to zero or less are dropped. They carry no weight in the split
        // and never appear in the result.
        var l = (renglones ?? Array.Empty<RenglonLote>())
            .Where(r => R(r.Base) > 0m)
            .ToList();

        var pactado = R(descuentoPactado);
        // A zero or negative discount counts as a plan that can be applied but changes nothing.
        // This check runs before the empty-batch check, so an empty batch with no discount is
        // still accepted.
        if (pactado <= 0m)
            return new PlanDescuento(true, Array.Empty<RenglonRebajado>(), 0m,
                R(l.Sum(r => r.Base)),
                R(l.Sum(r => r.Impuesto)),
                "Sin descuento pactado: la factura sale exactamente como hoy.");

        if (l.Count == 0)
            return new PlanDescuento(false, Array.Empty<RenglonRebajado>(), 0m, 0m, 0m,
                "El lote no tiene renglones con importe: no hay sobre qué repartir el descuento.");

        var baseTotal = R(l.Sum(r => r.Base));
        // The discount is compared against base only, without tax, because the discount can only
        // reduce the base.
        if (pactado > baseTotal)
            return new PlanDescuento(false, Array.Empty<RenglonRebajado>(), 0m,
                baseTotal, R(l.Sum(r => r.Impuesto)),
                $"El descuento ({F(pactado)}) es mayor que lo que se está facturando " +
                $"({F(baseTotal)}). No se puede rebajar más de lo que se cobra.");

        // Un renglón cuyo impuesto no es un porcentaje de su base (IEPS por cuota, típicamente)
        // no se puede rebajar: su impuesto no baja con el descuento, así que el plan se rechaza.
        var impuestoPorCuota = l.Where(r => !EsAdValorem(r)).ToList();
        // Any per-quota line rejects the whole plan; those lines are never left out while the rest
        // get a discount.
        if (impuestoPorCuota.Count > 0)
            return new PlanDescuento(false, Array.Empty<RenglonRebajado>(), 0m,
                baseTotal, R(l.Sum(r => r.Impuesto)),
                $"{impuestoPorCuota.Count} renglón(es) del lote llevan un impuesto que no es un " +
                "porcentaje de su base —IEPS por cuota, típicamente— y su importe no baja con el " +
                "descuento. Facture esos tickets aparte: rebajarlos aquí dejaría el CFDI con " +
                "traslados que no corresponden a su base.");

        var n = l.Count;
        var asig = new decimal[n];
        decimal repartido = 0m;
        for (int i = 0; i < n; i++)
        {
            // Each line gets its share of the discount in proportion to its base, rounded to
            // cents. Example: a discount of 10.00 over bases 30.00 and 70.00 gives 3.00 and 7.00.
            // Because each share is rounded, the shares can add up to a few cents more or less
            // than the discount.
            asig[i] = R(pactado * l[i].Base / baseTotal);
            repartido += asig[i];
        }

        // The rounding leftover can be positive or negative, and it all goes to a single line.
        // Example: 0.10 split over three bases of 1.00 gives 0.03 each, which leaves 0.01 over for
        // the first line.
        var residuo = R(pactado - repartido);
        if (residuo != 0m)
        {
            int pesado = 0;
            // The loop starts at 1 and uses a strict greater-than, so when bases tie, the first
            // line with the largest base gets the leftover.
            for (int i = 1; i < n; i++)
                if (l[i].Base > l[pesado].Base)
                    pesado = i;
            asig[pesado] = R(asig[pesado] + residuo);
        }

        var rebajados = new List<RenglonRebajado>(n);
        decimal baseFinal = 0m, impuestoFinal = 0m;
        for (int i = 0; i < n; i++)
        {
            var r = l[i];
            var a = asig[i];
            // This caps a line's discount at its own base so the new base is never negative. If
            // the cap ever cuts a share, the total handed out comes in below the agreed discount,
            // and Cuadra will report the mismatch.
            if (a > r.Base) a = r.Base;
            var nuevaBase = R(r.Base - a);
            // Tax is recalculated from the reduced base and the line's rate. This only gives the
            // right amount because every line that reaches this point has already passed
            // EsAdValorem.
            var impuesto = R(nuevaBase * r.TasaIva);
            rebajados.Add(new RenglonRebajado(r.Indice, a, R(r.Descuento + a), nuevaBase, impuesto));
            baseFinal += nuevaBase;
            impuestoFinal += impuesto;
        }

        // The amount reported as handed out is the sum of what the lines actually absorbed, after
        // the cap, not the agreed discount.
        var descontado = R(rebajados.Sum(x => x.DescuentoNuevo));
        return new PlanDescuento(true, rebajados, descontado, R(baseFinal), R(impuestoFinal),
            $"Se reparten {F(descontado)} entre {rebajados.Count} renglón(es), en proporción a su importe. " +
            "El impuesto de cada uno se recalcula sobre su base ya rebajada, que es lo que el Anexo 20 exige.");
    }

    /// <summary>
    /// Si el impuesto del renglón es un porcentaje de su base, es decir <c>base * tasa</c>, con
    /// una tolerancia de un centavo.
    /// </summary>
    public static bool EsAdValorem(RenglonLote r) =>
        Math.Abs(R(r.Impuesto) - R(r.Base * r.TasaIva)) <= 0.01m;

    /// <summary>
    /// Comprueba que lo repartido sea el descuento pactado y que la base haya bajado exactamente
    /// lo repartido, con tolerancia de medio centavo. Un plan que no se puede aplicar cuadra siempre.
    /// </summary>
    public static bool Cuadra(decimal pactado, PlanDescuento plan, decimal baseOriginal)
    {
        // A rejected plan changes nothing, so there is nothing to check.
        if (!plan.SePuede)
            return true;
        return Math.Abs(R(plan.Repartido) - R(pactado)) <= 0.005m &&
               Math.Abs(R(baseOriginal - plan.BaseFinal) - R(plan.Repartido)) <= 0.005m;
    }

    /// <summary>
    /// El descuento de cada ticket del lote, por tasa de impuesto: la base descontada y el
    /// impuesto que dejó de cobrarse. Los tickets sin descuento no aparecen, y el orden es
    /// ticket primero y tasa mayor después. Si un renglón del plan no está en el lote o no se
    /// sabe de qué ticket es, lanza <see cref="InvalidOperationException"/>.
    /// </summary>
    public static IReadOnlyList<DescuentoDeTicket> PorTicket(
        IReadOnlyList<RenglonLote> renglones,
        PlanDescuento plan,
        IReadOnlyDictionary<int, int> ventaDeRenglon)
    {
        if (!plan.SePuede || plan.Renglones is null || plan.Renglones.Count == 0 || renglones is null || ventaDeRenglon is null)
            return Array.Empty<DescuentoDeTicket>();

        // If an index appears more than once in the batch, the first line with that index is used
        // as the original.
        var porIndice = renglones.GroupBy(r => r.Indice)
            .ToDictionary(g => g.Key, g => g.First());

        var agrupado = new Dictionary<(int Venta, decimal Tasa), (decimal Base, decimal Imp)>();
        foreach (var rebajado in plan.Renglones)
        {
            if (!porIndice.TryGetValue(rebajado.Indice, out var original))
                throw new InvalidOperationException(
                    $"El renglón {rebajado.Indice} del plan no está en el lote.");
            if (!ventaDeRenglon.TryGetValue(rebajado.Indice, out var venta))
                throw new InvalidOperationException(
                    $"No se sabe de qué ticket es el renglón {rebajado.Indice} del lote.");

            var baseRebanada = R(rebajado.DescuentoNuevo);
            // The tax taken off is the original tax minus the recalculated tax, per line. This is
            // the tax that is no longer charged, not the reduced base multiplied by the rate.
            var impRebanado = R(original.Impuesto - rebajado.ImpuestoNuevo);
            // The grouping key is ticket plus the rate of the original line, so a ticket with
            // lines at different rates produces one entry per rate.
            var llave = (venta, original.TasaIva);
            agrupado.TryGetValue(llave, out var acum);
            agrupado[llave] = (acum.Base + baseRebanada, acum.Imp + impRebanado);
        }

        return agrupado
            .Where(kv => kv.Value.Base != 0m || kv.Value.Imp != 0m)
            .OrderBy(kv => kv.Key.Venta)
            .ThenByDescending(kv => kv.Key.Tasa)
            .Select(kv => new DescuentoDeTicket(
                kv.Key.Venta, kv.Key.Tasa, R(kv.Value.Base), R(kv.Value.Imp)))
            .ToList();
    }

    /// <summary>
    /// Cuánto baja el <c>saldo_pendiente</c> del ticket por su abono: el abono (nunca negativo)
    /// acotado al propio saldo. Si no se conoce el saldo, no se mueve.
    /// </summary>
    public static decimal ReduccionSaldoPendiente(decimal abonoDelTicket, decimal? saldoPendiente)
    {
        if (saldoPendiente is null)
            return 0m;
        // A negative payment is treated as zero, and the reduction never exceeds the balance. A
        // negative balance gives zero because of the outer Max.
        return R(Math.Max(0m, Math.Min(Math.Max(0m, abonoDelTicket), saldoPendiente.Value)));
    }

    /// <summary>
    /// El <c>saldo_pendiente</c> tras restarle el abono del ticket (nunca negativo), acotado al cero.
    /// </summary>
    public static decimal SaldoTrasDescuento(decimal saldoPendiente, decimal abonoDelTicket) =>
        R(Math.Max(0m, saldoPendiente - Math.Max(0m, abonoDelTicket)));

    /// <summary>
    /// El ticket con el descuento pactado ya aplicado: su total baja por lo que le tocó (impuesto incluido) y, si el
    /// ticket es del receptor, su saldo pendiente baja por el abono (nunca bajo cero; lo de un ticket ya pagado queda a
    /// favor del cliente). Sin descuento para el ticket, queda igual.
    /// </summary>
    public static TicketConsolidado AplicarAlTicket(TicketConsolidado ticket, int receptor, IReadOnlyDictionary<int, decimal> porTicket)
    {
        if (porTicket is null || !porTicket.TryGetValue(ticket.IdVenta, out var abono) || abono <= 0m)
            return ticket;
        return ticket with
        {
            Total = R(Math.Max(0m, ticket.Total - abono)),
            SaldoPendiente = ticket.IdCliente == receptor ? SaldoTrasDescuento(ticket.SaldoPendiente, abono) : ticket.SaldoPendiente,
        };
    }

    /// <summary>
    /// Midpoint values round away from zero, so 0.005 becomes 0.01 instead of going to the even
    /// digit as bankers' rounding would.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, Decimales, MidpointRounding.AwayFromZero);
    /// <summary>
    /// The invariant culture keeps the messages with a comma for thousands and a point for
    /// decimals, whatever the machine's culture is.
    /// </summary>
    private static string F(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
}
