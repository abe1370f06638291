/*
 * Computes the credit granted in a shift, meaning the part of each sale's total not collected
 * during that shift. Calcular walks the non-null sales in IdVenta order and logs cancelled or
 * overpaid sales in Descartes. For each positive balance it adds a Renglon, raises the overall
 * totals, and accumulates into a per-payment-form bucket in PorForma. Rounding and bucket sorting
 * happen only after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Cajas
{
    public static class CreditoOtorgadoCalculo
    {
        public const string RubroPorOmision = "Crédito";

        private static decimal R2(decimal v)
            => Math.Round(v, 2, MidpointRounding.AwayFromZero);

        public static Resultado Calcular(
            IEnumerable<VentaTurno> ventas,
            string? rubroPorOmision = null)
        {
            var res  = new Resultado();
            // A null or whitespace override falls back to RubroPorOmision, the label for any sale
            // without its own payment form name.
            var omis = string.IsNullOrWhiteSpace(rubroPorOmision)
                ? RubroPorOmision
                : rubroPorOmision!.Trim();
            // A null sequence yields an empty Resultado with zero totals rather than an exception.
            if (ventas is null) return res;

            foreach (var v in ventas.Where(x => x is not null).OrderBy(v => v.IdVenta))
            {
                if (v.Cancelada)
                {
                    res.Descartes.Add($"Venta {v.IdVenta}: cancelada, no otorga crédito.");
                    continue;
                }

                // Example: a Total of 150.00 with 100.00 CobradoEnTurno gives 50.00 of credit.
                // With 160.00 collected the value is -10.00, and the sale is discarded with 10.00
                // reported as the excess.
                var credito = R2(v.Total - v.CobradoEnTurno);
                if (credito < 0m)
                {
                    res.Descartes.Add($"Venta {v.IdVenta}: lo cobrado ({v.CobradoEnTurno:N2}) excede el total " +
                                      $"({v.Total:N2}) en {Math.Abs(credito):N2}; no se cuenta como crédito.");
                    continue;
                }
                // Fully paid sales are skipped without a Descartes entry.
                if (credito == 0m) continue;

                var forma = string.IsNullOrWhiteSpace(v.FormaPagoCredito) ? omis : v.FormaPagoCredito.Trim();

                res.Renglones.Add(new Renglon
                {
                    IdVenta    = v.IdVenta,
                    Credito    = credito,
                    FormaPago  = forma,
                    IdFormaPago = v.IdFormaPagoCredito
                });
                res.Credito   += credito;
                res.NumVentas += 1;

                // Buckets match on the name alone, ignoring case. Sales with the same name but a
                // different IdFormaPagoCredito therefore merge into the first bucket, which keeps
                // the first sale's id and spelling.
                var r = res.PorForma.FirstOrDefault(x => string.Equals(x.FormaPago, forma, StringComparison.OrdinalIgnoreCase));
                if (r is null)
                {
                    r = new RubroCredito { FormaPago = forma, IdFormaPago = v.IdFormaPagoCredito };
                    res.PorForma.Add(r);
                }
                r.Credito   += credito;
                r.NumVentas += 1;
            }

            // The sums are rounded again here. PorForma is then ordered by name and then by id,
            // with a null id sorting last through int.MaxValue.
            res.Credito = R2(res.Credito);
            foreach (var r in res.PorForma) r.Credito = R2(r.Credito);
            res.PorForma = res.PorForma
                .OrderBy(x => x.FormaPago, StringComparer.InvariantCultureIgnoreCase)
                .ThenBy(x => x.IdFormaPago ?? int.MaxValue)
                .ToList();

            return res;
        }

        public sealed class VentaTurno
        {
            public int    IdVenta;
            public decimal Total;
            public decimal CobradoEnTurno;
            public bool   Cancelada;
            public string? FormaPagoCredito;
            public int?   IdFormaPagoCredito;
        }

        public sealed class Renglon
        {
            public int    IdVenta;
            public decimal Credito;
            public string FormaPago = string.Empty;
            public int?   IdFormaPago;
        }

        public sealed class RubroCredito
        {
            public int?   IdFormaPago;
            public string FormaPago = string.Empty;
            public decimal Credito;
            public int    NumVentas;
        }

        public sealed class Resultado
        {
            public decimal             Credito;
            public int                 NumVentas;
            public List<Renglon>       Renglones = new();
            public List<RubroCredito>  PorForma  = new();
            public List<string>        Descartes = new();
        }
    }
}
