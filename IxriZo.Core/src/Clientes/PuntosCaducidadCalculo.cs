/*
 * Computes how many loyalty points are due to expire. Consumed points are first taken from the
 * oldest positive batches. PuntosAVencerPorLote measures expiry against each batch's own validity
 * in days, while PuntosAVencer uses one fixed cutoff date. ArmarLotes turns ledger rows into the
 * batch list and total consumed that both methods take as input. Rows tied to a sale have their
 * reversal rows netted within that sale first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Clientes;

public static class PuntosCaducidadCalculo
{
    public readonly struct Acumulacion
    {
        public DateTime Fecha { get; }
        public decimal Puntos { get; }
        public int? DiasVigencia { get; }
        public Acumulacion(DateTime fecha, decimal puntos) : this(fecha, puntos, null) { }
        public Acumulacion(DateTime fecha, decimal puntos, int? diasVigencia)
        {
            Fecha = fecha;
            Puntos = puntos;
            DiasVigencia = diasVigencia;
        }
    }

    /// <summary>
    /// A null batch validity falls back to the default. Negatives clamp to 0, and
    /// PuntosAVencerPorLote never expires a batch whose validity is 0.
    /// </summary>
    public static int VigenciaDe(Acumulacion a, int vigenciaPorOmision)
        => Math.Max(0, a.DiasVigencia ?? vigenciaPorOmision);

    /// <summary>
    /// Example: a batch of 100 aged 70 days, a batch of 50 aged 40 days, 120 consumed and validity
    /// 30. The first batch absorbs 100 and the second absorbs 20. The second keeps 30 and is older
    /// than 30 days, so the result is 30.
    /// </summary>
    public static decimal PuntosAVencerPorLote(IEnumerable<Acumulacion> acumulaciones,
        decimal totalConsumido, DateTime hoy, int vigenciaPorOmision)
    {
        decimal porConsumir = Math.Max(0m, totalConsumido);
        decimal venceDir = 0m;
        foreach (var lote in (acumulaciones ?? Enumerable.Empty<Acumulacion>()).OrderBy(x => x.Fecha))
        {
            decimal restante = lote.Puntos;
            // Zero or negative batches are skipped and absorb none of the consumption.
            if (restante <= 0m) continue;
            if (porConsumir > 0m)
            {
                decimal consumir = Math.Min(porConsumir, restante);
                restante -= consumir;
                porConsumir -= consumir;
            }
            int vig = VigenciaDe(lote, vigenciaPorOmision);
            // The comparison is strict, so a batch dated exactly vig days before today's date does
            // not expire yet.
            if (restante > 0m && vig > 0 && lote.Fecha < hoy.Date.AddDays(-vig))
                venceDir += restante;
        }
        return venceDir;
    }

    /// <summary>
    /// Uses the same oldest-first consumption, but every batch dated strictly before the cutoff
    /// counts as expiring.
    /// </summary>
    public static decimal PuntosAVencer(IEnumerable<Acumulacion> acumulaciones,
        decimal totalConsumido, DateTime corte)
    {
        decimal porConsumir = Math.Max(0m, totalConsumido);
        decimal venceDir = 0m;
        foreach (var lote in (acumulaciones ?? Enumerable.Empty<Acumulacion>()).OrderBy(x => x.Fecha))
        {
            decimal restante = lote.Puntos;
            if (restante <= 0m) continue;
            if (porConsumir > 0m)
            {
                decimal consumir = Math.Min(porConsumir, restante);
                restante -= consumir;
                porConsumir -= consumir;
            }
            if (restante > 0m && lote.Fecha < corte)
                venceDir += restante;
        }
        return venceDir;
    }

    public readonly record struct RenglonLibro(
        int? IdVenta, string Concepto, DateTime Fecha, decimal Puntos, int? DiasVigencia);

    /// <summary>
    /// Rows with zero points are ignored. Rows without a positive sale id become batches if
    /// positive, or add to consumed if negative. Rows with a sale id are grouped and then processed
    /// in ascending id order.
    /// </summary>
    public static (List<Acumulacion> lotes, decimal consumido) ArmarLotes(
        IEnumerable<RenglonLibro> libro)
    {
        var lotes = new List<Acumulacion>();
        decimal consumido = 0m;

        var porPrefijo = new Dictionary<int, List<RenglonLibro>>();
        foreach (var r in libro ?? Enumerable.Empty<RenglonLibro>())
        {
            if (r.Puntos == 0m) continue;
            if (r.IdVenta is int idv && idv > 0)
            {
                if (!porPrefijo.TryGetValue(idv, out var grupo))
                    porPrefijo[idv] = grupo = new List<RenglonLibro>();
                grupo.Add(r);
            }
            else if (r.Puntos > 0m)
            {
                lotes.Add(new Acumulacion(r.Fecha, r.Puntos, r.DiasVigencia));
            }
            else
            {
                consumido += -r.Puntos;
            }
        }

        foreach (var kv in porPrefijo.OrderBy(k => k.Key))
        {
            // A sale that has a reversal and whose rows sum to zero is dropped, adding neither
            // batches nor consumption.
            if (kv.Value.Any(EsReversa) && kv.Value.Sum(x => x.Puntos) == 0m) continue;

            var asignados = kv.Value.Where(x => !EsReversa(x) && x.Puntos > 0m)
                .OrderBy(x => x.Fecha)
                .Select(x => (x.Fecha, x.Puntos, x.DiasVigencia)).ToList();
            // This is the sale's own pending consumption, which positive reversals may cancel
            // before it reaches the total.
            decimal acumPorConsumir = kv.Value.Where(x => !EsReversa(x) && x.Puntos < 0m)
                .Sum(x => -x.Puntos);

            foreach (var r in kv.Value.Where(EsReversa).OrderBy(x => x.Fecha))
            {
                // A negative reversal takes points back from the latest assigned rows first.
                // Example: assigned 30 then 20, reversal of -40: the 20 drops to 0 and the 30 to
                // 10. Any amount left uncovered counts as consumed.
                if (r.Puntos < 0m)
                {
                    decimal restituir = -r.Puntos;
                    for (int i = asignados.Count - 1; i >= 0 && restituir > 0m; i--)
                    {
                        decimal v = Math.Min(restituir, asignados[i].Puntos);
                        asignados[i] = (asignados[i].Fecha, asignados[i].Puntos - v,
                                        asignados[i].DiasVigencia);
                        restituir -= v;
                    }
                    consumido += restituir;
                }
                else
                {
                    // A positive reversal first cancels pending consumption and keeps the rest as
                    // a new batch dated at the reversal. Example: pending 15 and reversal +40 give
                    // a batch of 25 and pending 0.
                    decimal restante = r.Puntos;
                    decimal descuento = Math.Min(restante, acumPorConsumir);
                    acumPorConsumir -= descuento;
                    restante -= descuento;
                    if (restante > 0m)
                        lotes.Add(new Acumulacion(r.Fecha, restante, r.DiasVigencia));
                }
            }

            foreach (var a in asignados)
                if (a.Puntos > 0m)
                    lotes.Add(new Acumulacion(a.Fecha, a.Puntos, a.DiasVigencia));
            // Pending consumption that no positive reversal cancelled is added to the total.
            consumido += acumPorConsumir;
        }

        return (lotes.OrderBy(l => l.Fecha).ToList(), consumido);
    }

    /// <summary>
    /// A row counts as a reversal when its concept equals "Reversa", ignoring case and surrounding
    /// whitespace. A null concept never matches.
    /// </summary>
    internal static bool EsReversa(RenglonLibro x)
        => string.Equals(x.Concepto?.Trim(), "Reversa", StringComparison.OrdinalIgnoreCase);
}
