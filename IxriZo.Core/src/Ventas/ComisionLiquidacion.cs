using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Ventas
{
    public readonly record struct RenglonComision(
        long IdDevengada,
        int IdVendedor,
        decimal Devengado,
        decimal Liquidado,
        decimal TotalDocumento,
        decimal CobradoDocumento);

    public readonly record struct PoliticaComision(
        // Controla si la comisión solo se paga de lo cobrado de la factura
        // (proporcional al crédito pagado) o del total de la venta.
        bool SoloSobreCobrado = false,
        // Piso de pago: si el saldo a liquidar queda por debajo de este monto, NO se paga en esta
        // liquidación y el renglón se acumula para la siguiente. Es un umbral del pago, no parte del
        // cálculo de la comisión.
        decimal MinimoAPagar = 0m);

    public readonly record struct PagoComision(
        long IdDevengada,
        int IdVendedor,
        decimal Ganado,
        decimal Liquidado,
        decimal APagar,
        // Qué pasó con este renglón: se pagó, ya estaba liquidado, no se pagó por el piso
        // mínimo o quedó a favor del negocio.
        string Motivo);

    public readonly record struct LiquidacionVendedor(
        int IdVendedor,
        // Lo que sí se paga en esta liquidación (descontando los bajo el piso).
        decimal APagar,
        // Lo que la comisión devengada aún no entrega porque el documento todavía no se cobra.
        decimal PendienteDeCobro,
        // Casos en que se liquidó de más (p. ej. se cambió o canceló la factura después de pagar).
        // Aquí solo se señala.
        decimal SaldoEnContra,
        IReadOnlyList<PagoComision> Renglones);

    /// <summary>
    /// Comisión de vendedor sobre el crédito pagado (liquidación por revisión).
    ///
    /// Es código puro: sin base de datos, testeable. Recibe los renglones ya calculados
    /// (Devengada) y los pagos ya hechos (Liquidada) y entrega cuánto toca pagar en esta
    /// liquidación, incluidos el cobro parcial, el mínimo a pagar y el cambio/cancelación
    /// de factura ya liquidada.
    /// </summary>
    public static class ComisionLiquidacion
    {
        private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

        /// <summary>Fracción del documento ya cobrada, 0..1. Si la política es sobre el total,
        /// siempre 1.</summary>
        public static decimal FraccionCobrada(RenglonComision r, PoliticaComision pol)
        {
            // When the policy pays on the full sale, collections are ignored and the whole accrued
            // amount counts as earned.
            if (!pol.SoloSobreCobrado) return 1m;
            // A document total of zero or less cannot give a fraction, so it is treated as fully
            // collected.
            if (r.TotalDocumento <= 0m) return 1m;
            // Example: 250 collected of 1000 gives 0.25, so an accrual of 100 earns 25.00.
            var f = r.CobradoDocumento / r.TotalDocumento;
            // The fraction is clamped to 0..1, so an overpaid or negative collection never earns
            // more than the accrual or less than zero.
            if (f < 0m) return 0m;
            if (f > 1m) return 1m;
            return f;
        }

        /// <summary>
        /// Lo que el renglón GANA según la política. Es el número que la liquidación compara
        /// contra lo ya pagado. Cuando la política es sobre el total, es el Devengado completo.
        /// </summary>
        public static decimal Ganado(RenglonComision r, PoliticaComision pol) =>
            R(r.Devengado * FraccionCobrada(r, pol));

        /// <summary>
        /// Lo que toca pagar del renglón en esta liquidación.
        /// Es 0 cuando no hay diferencia, cuando se liquidó de más (cambio o cancelación de la
        /// factura) o cuando la diferencia queda bajo el mínimo configurado y se acumula.
        /// </summary>
        public static PagoComision Planear(RenglonComision r, PoliticaComision pol)
        {
            var ganado = Ganado(r, pol);
            // Example: earned 25.00 with 10.00 already paid leaves 15.00. With a minimum of 20.00
            // it is held back; with no minimum it is paid.
            var aPagar = R(ganado - r.Liquidado);

            // Sin diferencia: nada que liquidar. También se da cuando el documento sigue sin cobrarse
            // (ganado 0) y no se le ha pagado nada.
            if (aPagar == 0m)
            {
                var motivoIgual = (r.Liquidado == 0m && ganado == 0m)
                    ? "Este renglón no genera comisión."
                    : "Ya está liquidado por completo.";
                return new PagoComision(r.IdDevengada, r.IdVendedor, ganado, r.Liquidado, 0m, motivoIgual);
            }

            // Liquidación en negativo: se le pagó de más antes, por cambio o cancelación de la factura.
            if (aPagar < 0m)
            {
                var motivoNeg = $"Se le pagó de más: ganó {ganado:0.00} y ya lleva {r.Liquidado:0.00}. "
                              + $"Quedan {Math.Abs(aPagar):0.00} a favor del negocio.";
                return new PagoComision(r.IdDevengada, r.IdVendedor, ganado, r.Liquidado, 0m, motivoNeg);
            }

            // Mínimo a pagar: si lo que toca es muy chico, se acumula para la próxima vez.
            if (pol.MinimoAPagar > 0m && aPagar < pol.MinimoAPagar)
            {
                var motivoMin = $"Quedan {aPagar:0.00}, por debajo del mínimo de {pol.MinimoAPagar:0.00}: "
                              + "se acumula para la siguiente liquidación.";
                return new PagoComision(r.IdDevengada, r.IdVendedor, ganado, r.Liquidado, 0m, motivoMin);
            }

            // Reason text is left empty when the row is paid in full. It is filled only for a
            // partial collection.
            var motivoPago = string.Empty;
            if (pol.SoloSobreCobrado)
            {
                var frac = FraccionCobrada(r, pol);
                if (frac < 1m)
                    motivoPago = $"Se paga {aPagar:0.00}: el documento va cobrado al {frac * 100m:0.#} % de {r.TotalDocumento:0.00}.";
            }

            return new PagoComision(r.IdDevengada, r.IdVendedor, ganado, r.Liquidado, aPagar, motivoPago);
        }

        /// <summary>
        /// Arma la liquidación completa de un vendedor sobre sus renglones ya calculados.
        /// </summary>
        public static LiquidacionVendedor Liquidar(int idVendedor, IEnumerable<RenglonComision> renglones, PoliticaComision pol)
        {
            var filas = new List<PagoComision>();
            decimal aPagar = 0m, pendiente = 0m, enContra = 0m;

            foreach (var r in renglones ?? Array.Empty<RenglonComision>())
            {
                // Rows from other salespeople are skipped, so a mixed list can be passed whole.
                if (r.IdVendedor != idVendedor) continue;

                var p = Planear(r, pol);
                filas.Add(p);
                aPagar += p.APagar;

                // Pendiente de cobro: lo que la comisión total aún no entrega porque no se ha cobrado.
                var falta = R(r.Devengado - p.Ganado);
                if (falta > 0m) pendiente += falta;

                // This uses the unclamped difference, so an overpayment shows here even though the
                // row's payable is 0.
                var sobrante = R(p.Ganado - p.Liquidado);
                if (sobrante < 0m) enContra += Math.Abs(sobrante);
            }

            // Ordenado por renglón devengado.
            filas.Sort((a, b) => a.IdDevengada.CompareTo(b.IdDevengada));

            // Totals add up already-rounded row amounts and are rounded once more at the end.
            return new LiquidacionVendedor(idVendedor, R(aPagar), R(pendiente), R(enContra), filas);
        }

        /// <summary>Liquida a todos los vendedores que aparezcan en los renglones.</summary>
        public static IReadOnlyList<LiquidacionVendedor> LiquidarTodos(IEnumerable<RenglonComision> renglones, PoliticaComision pol)
        {
            // The list is materialized once because it is read again for every salesperson.
            var todos = (renglones ?? Array.Empty<RenglonComision>()).ToList();
            return todos
                .Select(r => r.IdVendedor)
                .Distinct()
                .OrderBy(v => v)
                .Select(v => Liquidar(v, todos, pol))
                .Where(l => l.APagar != 0m || l.PendienteDeCobro != 0m || l.SaldoEnContra != 0m)
                .ToList();
        }
    }
}
