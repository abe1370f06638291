/*
 * Splits a ticket's tip among the payment methods that paid it. When any payment carries its own
 * tip, each method gets the sum of its payments' tips as recorded. Otherwise the whole tip is
 * prorated by the amount each method paid, using a cent-exact split whose shares add back to the
 * total. Repartir marks the result as estimated only when prorating gives shares to more than one
 * method, and Prorratear returns just the dictionary.
 */
namespace IxriZo.Core.Restaurante;

public sealed record RepartoPropina(IReadOnlyDictionary<int, decimal> PorForma, bool Estimada);

public static class PropinaPorForma
{
    public static IReadOnlyDictionary<int, decimal> Prorratear(IReadOnlyList<PagoTicket>? pagos)
        => Repartir(pagos).PorForma;

    public static RepartoPropina Repartir(IReadOnlyList<PagoTicket>? pagos)
    {
        // A single payment flagged PorForma switches the whole ticket to recorded tips, and
        // methods whose tips sum to zero are left out.
        if (pagos is not null && pagos.Any(p => p.PorForma))
        {
            var atribuido = new Dictionary<int, decimal>();
            foreach (var g in pagos.GroupBy(p => p.IdFormaPago))
            {
                decimal suma = g.Sum(p => p.Propina);
                if (suma != 0m)
                    atribuido[g.Key] = suma;
            }
            return new RepartoPropina(atribuido, false);
        }
        var prorrateo = Prorrateo(pagos);
        return new RepartoPropina(prorrateo, prorrateo.Count > 1);
    }

    private static readonly decimal Centavo = 0.01m;

    private static Dictionary<int, decimal> Prorrateo(IReadOnlyList<PagoTicket>? pagos)
    {
        var resultado = new Dictionary<int, decimal>();
        if (pagos is null || pagos.Count == 0)
            return resultado;

        decimal propinaTotal = pagos.Sum(p => p.Propina);
        if (propinaTotal == 0m)
            return resultado;

        var formas = pagos.GroupBy(p => p.IdFormaPago)
            .Select(g => (Forma: g.Key,
                          Monto: g.Sum(p => Math.Max(0m, p.Monto)),
                          Crédito: g.Any(p => p.EsCreditoClientes)))
            .ToList();

        // Customer-credit methods only share when no other method paid a positive amount, and each
        // payment's negative amount counts as zero.
        var conMonto = formas.Where(f => f.Monto > 0m && !f.Crédito).ToList();
        if (conMonto.Count == 0)
            conMonto = formas.Where(f => f.Monto > 0m).ToList();

        if (conMonto.Count == 0)
        {
            var principal = pagos.FirstOrDefault(p => p.Propina != 0m) ?? pagos[0];
            resultado[principal.IdFormaPago] = propinaTotal;
            return resultado;
        }

        // A negative tip is split by its absolute value and the sign is put back on each share at
        // the end.
        decimal signo = propinaTotal < 0m ? -1m : 1m;
        decimal absoluto = Math.Abs(propinaTotal);
        decimal suma = conMonto.Sum(f => f.Monto);

        // Each share is floored to the cent: 10.00 over amounts 200 and 100 gives 6.666… and
        // 3.333…, floored to 6.66 and 3.33, leaving 0.01.
        var prorrata = conMonto
            .Select(f =>
            {
                decimal parcial = absoluto * f.Monto / suma;
                decimal piso = Math.Floor(parcial / Centavo) * Centavo;
                return (f.Forma, f.Monto, Piso: piso, Residuo: parcial - piso);
            })
            .ToList();

        // Leftover cents go round-robin by larger fractional residue, then larger amount, then
        // lower method id, so in the example the 0.01 goes to the 200 method: 6.67 and 3.33.
        var reparto = prorrata.OrderByDescending(p => p.Residuo)
                              .ThenByDescending(p => p.Monto)
                              .ThenBy(p => p.Forma)
                              .Select(p => p.Forma)
                              .ToList();
        var base_ = prorrata.ToDictionary(p => p.Forma, p => p.Piso);

        decimal restante = absoluto - base_.Values.Sum();
        int i = 0;
        while (restante >= Centavo)
        {
            base_[reparto[i]] += Centavo;
            restante -= Centavo;
            i = (i + 1) % reparto.Count;
        }
        // Only a total with fractions below a cent leaves this remainder, and it goes whole to the
        // first method in that order.
        if (restante != 0m)
            base_[reparto[0]] += restante;

        foreach (var (forma, monto) in base_)
        {
            if (monto != 0m)
                resultado[forma] = monto * signo;
        }
        return resultado;
    }
}
