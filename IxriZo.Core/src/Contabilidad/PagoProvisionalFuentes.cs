using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad
{
    /// <summary>Una línea del desglose del pago provisional del RESICO.</summary>
    public readonly record struct RenglonPagoProvisional(string Concepto, decimal Importe);

    /// <summary>Un CFDI emitido, con su tipo, método de pago, fecha e importe sin IVA.</summary>
    public readonly record struct CfdiEmitidoIsr(string Tipo, string MetodoPago, DateTime Fecha, decimal SinIva);

    /// <summary>Un pago recibido por complemento de pago, con el subtotal y total de la factura que cubre.</summary>
    public readonly record struct PagoRepIsr(DateTime FechaPago, decimal ImportePagado, decimal SubtotalFactura, decimal TotalFactura);

    /// <summary>
    /// Resultado de una fuente del pago provisional: ingresos o deducciones del periodo, con su desglose y
    /// los avisos para el contador.
    /// </summary>
    public sealed record FuentesPeriodo(
        decimal Ingresos,
        decimal Deducciones,
        IReadOnlyList<RenglonPagoProvisional> Desglose,
        IReadOnlyList<string> Avisos);

    /// <summary>
    /// Obtiene los ingresos y las deducciones del pago provisional a partir de los datos disponibles:
    /// <list type="bullet">
    /// <item><description>El libro de diario, por código agrupador.</description></item>
    /// <item><description>Los CFDI emitidos y los complementos de pago.</description></item>
    /// <item><description>Las compras, gastos y devoluciones de proveedores pagados en el periodo.</description></item>
    /// </list>
    /// </summary>
    public static class PagoProvisionalFuentes
    {
        /// <summary>Si la cuenta es la raiz o una subcuenta nuestra: "401" o "401.01", no "4011.5".</summary>
        static bool Es(string agrupador, string raiz)
        {
            string a = (agrupador ?? "").Trim();
            // The match needs the dot, so "4011" is not treated as a subaccount of "401". The
            // comparison is ordinal, and a null code becomes empty.
            return a == raiz || a.StartsWith(raiz + ".", StringComparison.Ordinal);
        }

        /// <summary>
        /// Ingresos leídos del libro de diario: 401, 402, 403, 702 y 206, cada uno como Haber - Debe.
        /// En flujo de caja se resta además el aumento de la cartera de clientes (105) y se suma el IVA
        /// trasladado no cobrado (209.01).
        /// </summary>
        public static FuentesPeriodo IngresosDelLibro(IEnumerable<MovimientoAgrupador> movimientos, bool cobrado)
        {
            // The movements are materialized once, because Neto enumerates them for every code it
            // totals.
            List<MovimientoAgrupador> ms = movimientos.ToList();
            decimal Neto(string raiz) => ms.Where(m => Es(m.CodigoAgrupador, raiz)).Sum(m => m.Haber - m.Debe);

            List<RenglonPagoProvisional> rs = new()
            {
                new("Ingresos (401)", R(Neto("401"))),
                new("Devoluciones, descuentos y bonificaciones sobre ingresos (402)", R(Neto("402"))),
                new("Otros ingresos (403)", R(Neto("403"))),
                new("Productos financieros (702)", R(Neto("702"))),
                new("Anticipos de clientes netos del periodo (206)", R(Neto("206"))),
            };
            List<string> av = new();
            if (cobrado)
            {
                // Flujo de caja: se resta el aumento de la cartera y se suma el IVA trasladado no cobrado.
                decimal aumentoCartera = R(-Neto("105"));
                decimal ivaNoCobrado = R(Neto("209.01"));
                rs.Add(new("Aumento de la cartera de clientes (105)", -aumentoCartera));
                rs.Add(new("IVA trasladado no cobrado del aumento (209.01)", ivaNoCobrado));
                // The warning only fires when the ledger has no 209.01 movements at all and the
                // receivables actually changed.
                if (!ms.Any(m => Es(m.CodigoAgrupador, "209.01")) && aumentoCartera != 0m)
                {
                    av.Add("El libro no tiene movimientos de IVA no cobrado (209.01): el aumento de la cartera se restó con su IVA.");
                }
            }
            return new FuentesPeriodo(rs.Sum(x => x.Importe), 0m, rs, av);
        }

        /// <summary>
        /// Ingresos tomados de los CFDI emitidos en el periodo, sin IVA, restando las notas de crédito.
        /// En flujo de caja se toman las facturas de contado y lo cobrado por complementos de pago.
        /// </summary>
        public static FuentesPeriodo IngresosDeCfdi(IEnumerable<CfdiEmitidoIsr> cfdi, IEnumerable<PagoRepIsr> pagos,
            DateTime desde, DateTime hasta, bool cobrado)
        {
            // Only the dates are compared, so any time on the bounds is ignored and both ends are
            // inclusive.
            bool Dentro(DateTime f) => f.Date >= desde.Date && f.Date <= hasta.Date;
            List<CfdiEmitidoIsr> cs = cfdi.Where(c => Dentro(c.Fecha)).ToList();
            // Credit notes ("E") are subtracted on both bases, whatever their payment method.
            decimal notas = R(cs.Where(c => c.Tipo == "E").Sum(c => c.SinIva));
            List<RenglonPagoProvisional> rs = new();
            if (!cobrado)
            {
                // On an accrual basis every income invoice ("I") counts, PUE or PPD. Type codes
                // are compared case-sensitively, unlike the payment method.
                rs.Add(new("Facturas de ingreso del periodo", R(cs.Where(c => c.Tipo == "I").Sum(c => c.SinIva))));
            }
            else
            {
                // Las facturas PPD no cuentan aquí: lo cobrado de ellas llega por los complementos de pago.
                rs.Add(new("Facturas de ingreso de contado (PUE) del periodo",
                    R(cs.Where(c => c.Tipo == "I" && !string.Equals(c.MetodoPago, "PPD", StringComparison.OrdinalIgnoreCase)).Sum(c => c.SinIva))));
                // Each payment counts only its untaxed share: paid × subtotal / total. For
                // example, 580 paid on an invoice of 500 subtotal and 580 total gives 500. A total
                // of zero or less adds nothing instead of dividing by zero.
                decimal cobradoPer = R(pagos.Where(p => Dentro(p.FechaPago))
                    .Sum(p => p.TotalFactura <= 0 ? 0m : p.ImportePagado * p.SubtotalFactura / p.TotalFactura));
                rs.Add(new("Cobrado por complementos de pago, sin IVA", cobradoPer));
            }
            rs.Add(new("Notas de crédito emitidas del periodo", -notas));
            return new FuentesPeriodo(rs.Sum(x => x.Importe), 0m, rs, Array.Empty<string>());
        }

        /// <summary>
        /// Deducciones del periodo sobre lo pagado: compras, gastos, y devoluciones y notas de crédito de
        /// proveedores. No se toman los documentos sin pagar ni los marcados como no deducibles.
        /// </summary>
        public static FuentesPeriodo Deducciones(IEnumerable<CompraDiot> documentos, IEnumerable<DevolucionDiot> devoluciones)
        {
            decimal compras = 0m, gastos = 0m, noDeducible = 0m;
            // Documents with nothing paid are skipped, as are those with a negative amount paid.
            foreach (CompraDiot c in documentos.Where(d => d.Pagado > 0m))
            {
                // A zero or negative total counts the document in full. Otherwise the paid share
                // is capped at 1, so an overpayment never deducts more than the base. For example,
                // 580 paid of 1160 gives 0.5.
                decimal fraccion = c.Total <= 0m ? 1m : Math.Min(1m, c.Pagado / c.Total);
                // When a converted paid amount is given and differs from Pagado, the fraction is
                // rescaled by that ratio. The result can then pass 1, so a document paid at a
                // higher rate than it was booked at deducts more than its base.
                if (c.PagadoAlTipoDeCambio is decimal tc && tc > 0m && tc != c.Pagado) fraccion *= tc / c.Pagado;
                decimal baseSinIva = c.BaseTasa16 + c.BaseTasa8 + c.BaseTasa0 + c.BaseExenta;
                // When all rate bases are zero, the import amount is used as the base instead.
                decimal parcial = (baseSinIva > 0m ? baseSinIva : c.Importacion) * fraccion;
                // Non-deductible documents are only totalled for the warning and never enter the
                // deductions.
                if (c.IvaNoAcreditable) noDeducible += parcial;
                else if (string.Equals(c.Documento, "Gasto", StringComparison.OrdinalIgnoreCase)) gastos += parcial;
                else compras += parcial;
            }
            // Returns are not filtered by date or payment and only count bases at 16% and 8%. The
            // 0% and exempt parts are not subtracted.
            decimal dev = devoluciones.Sum(d => d.Base16 + d.Base8);
            List<RenglonPagoProvisional> rs = new()
            {
                new("Compras pagadas en el periodo, sin IVA", R(compras)),
                new("Gastos deducibles pagados en el periodo, sin IVA", R(gastos)),
                new("Devoluciones y notas de crédito de proveedores", -R(dev)),
            };
            List<string> av = new();
            // The warning only fires when the non-deductible amount is positive.
            if (noDeducible > 0m) av.Add($"No se dedujeron {R(noDeducible):N2} de gastos pagados marcados como no deducibles.");
            // The total is the sum of the rounded rows, so it matches the breakdown exactly.
            return new FuentesPeriodo(0m, rs.Sum(x => x.Importe), rs, av);
        }

        /// <summary>
        /// Rounds to cents with halves away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
        /// </summary>
        static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    }
}
