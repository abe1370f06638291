/*
 * Tests the receivables rules: the customer ledger balance and how a movement is classed as a
 * charge, a credit or neutral. It also covers FIFO aging into day buckets, the credit lock at sale
 * time, planning one collection over several documents, and turning received payment complements
 * into drawer amounts in pesos. The aliases Mov, Doc and Pago shorten the nested types.
 */
using System;
using System.Linq;
using IxriZo.Core.Cobranza;
using Xunit;
using Mov = IxriZo.Core.Cobranza.CobranzaSaldoCalculo.Movimiento;
using Doc = IxriZo.Core.Cobranza.CobroMultiDocumentoPlan.DocumentoCobro;
using Pago = IxriZo.Core.Cobranza.ComplementoCajaPlan.PagoRecibido;

namespace IxriZo.Tests.Core
{
    /// <summary>Cobranza: saldo de clientes, antigüedad, candado de crédito, cobro de varios documentos y complementos recibidos.</summary>
    public class CobranzaTests
    {
        // Job #42: Accounts-receivable balance rules, statement and ledger repair
        [Fact]
        public void SaldoDelLibroDeClientes()
        {
            // PagoContado is neutral and the inactive sale is ignored. The "Ajuste" row has a
            // non-canonical concept, so its padded " abono " type makes it a credit, and "Cargo
            // extra" counts as a charge through its type.
            var saldo = CobranzaSaldoCalculo.Saldo(new[]
            {
                new Mov("Venta", 1000m),
                new Mov("Pago", 300m),
                new Mov("PagoContado", 50m),              // neutro
                new Mov("Venta", 999m, activo: false),    // inactivo
                new Mov("Ajuste", 100m, true, " abono "), // no canónico: manda el tipo
                new Mov("Cargo extra", 20m, true, "Cargo"),
            });

            Assert.Equal(620m, saldo);                    // 1000 - 300 - 100 + 20
        }

        [Fact]
        public void Clasificacion_ElConceptoCanonicoMandaSobreElTipo()
        {
            // An unknown concept with an empty type is expected to fall back to a charge.
            Assert.Equal(CobranzaSaldoCalculo.Naturaleza.Abono, CobranzaSaldoCalculo.Clasificar("Pago", "Cargo"));
            Assert.Equal(CobranzaSaldoCalculo.Naturaleza.Cargo, CobranzaSaldoCalculo.Clasificar("desconocido", ""));
            // NuevoSaldo applies one movement to a running balance: a neutral cash sale leaves
            // 500, and a credit note lowers it by 100.
            Assert.Equal(500m, CobranzaSaldoCalculo.NuevoSaldo(500m, "VentaContado", 200m));   // neutro: no mueve
            Assert.Equal(400m, CobranzaSaldoCalculo.NuevoSaldo(500m, "NotaCredito", 100m));
        }

        // Job #43: Aging, overdue portfolio and credit lock
        [Fact]
        public void AntiguedadDeSaldos_FifoPorTramos()
        {
            var corte = new DateTime(2026, 6, 30);
            // Ages run from each entry date to the cut-off. The entry dated after the cut-off is
            // expected in Descartes, not in any bucket.
            var r = AntiguedadSaldoCalculo.Calcular(new[]
            {
                new AntiguedadSaldoCalculo.Asiento(new DateTime(2026, 3, 1), 100m, true, orden: 1),   // 121 días
                new AntiguedadSaldoCalculo.Asiento(new DateTime(2026, 5, 15), 50m, true, orden: 2),   // 46 días
                new AntiguedadSaldoCalculo.Asiento(new DateTime(2026, 6, 20), 80m, true, orden: 3),   // 10 días
                new AntiguedadSaldoCalculo.Asiento(new DateTime(2026, 6, 25), 120m, false, orden: 4), // pago
                new AntiguedadSaldoCalculo.Asiento(new DateTime(2026, 7, 1), 999m, true, orden: 5),   // posterior al corte
            }, corte);

            // El pago salda el cargo de marzo (100) y 20 del de mayo: quedan 30 (31-60) y 80 (0-30).
            Assert.Equal(new[] { 80m, 30m, 0m, 0m }, r.Tramos);
            // Saldo is the sum of the live remainders, 30 + 80. DocumentosVivos counts the two
            // charges that are not fully paid.
            Assert.Equal(110m, r.Saldo);
            Assert.Equal(2, r.DocumentosVivos);
            Assert.Single(r.Descartes);
        }

        [Fact]
        public void Antiguedad_LimitesDeTramoYSaldoAFavor()
        {
            // With the default limits, a day count equal to a limit stays in the lower bucket: 30
            // is bucket 0 and 31 opens bucket 1.
            Assert.Equal(0, AntiguedadSaldoCalculo.IndiceTramo(30, AntiguedadSaldoCalculo.CortesPorOmision));  // 0-30
            Assert.Equal(1, AntiguedadSaldoCalculo.IndiceTramo(31, AntiguedadSaldoCalculo.CortesPorOmision));  // 31-60
            Assert.Equal(3, AntiguedadSaldoCalculo.IndiceTramo(91, AntiguedadSaldoCalculo.CortesPorOmision));  // > 90
            Assert.Equal(0, AntiguedadSaldoCalculo.IndiceTramo(0, AntiguedadSaldoCalculo.CortesPorOmision, true)); // al corriente

            var dia = new DateTime(2026, 6, 1);
            // AplicarFifo is called on its own to show an overpayment. Paying 150 against a single
            // charge of 100 leaves the excess as a balance in the customer's favour, not as a
            // negative bucket.
            var fifo = AntiguedadSaldoCalculo.AplicarFifo(new[]
            {
                new AntiguedadSaldoCalculo.Asiento(dia, 100m, true),
                new AntiguedadSaldoCalculo.Asiento(dia, 150m, false),
            }, dia);
            Assert.Equal(50m, fifo.SaldoAFavor);          // 150 pagados sobre 100
        }

        [Fact]
        public void CandadoDeCredito()
        {
            // The argument order follows the cases: new credit, limit, current balance, a flag and
            // a reason text. 800 + 200 reaches the limit exactly and needs no authorization, while
            // one more cent does.
            Assert.False(CandadoCreditoCobro.Evaluar(200m, 1000m, 800m, false, null).RequiereAutorizacion); // queda justo en 1000
            var rebasa = CandadoCreditoCobro.Evaluar(200.01m, 1000m, 800m, false, null);
            Assert.True(rebasa.RequiereAutorizacion);
            Assert.True(rebasa.RebasaLimite);
            Assert.False(CandadoCreditoCobro.Evaluar(5000m, 0m, 800m, false, null).RequiereAutorizacion);  // límite 0 = sin límite
            // The flag with a reason blocks even one peso of new credit under an unlimited limit.
            Assert.True(CandadoCreditoCobro.Evaluar(1m, 0m, 0m, true, "moroso").Bloqueado);
            // Zero new credit needs no authorization, even with the balance of 5000 over the limit
            // and the flag set.
            Assert.False(CandadoCreditoCobro.Evaluar(0m, 1000m, 5000m, true, null).RequiereAutorizacion);  // sin crédito nuevo
        }

        // Job #44: Collecting payments: multi-document collection, receipts, residual balance, reference search
        [Fact]
        public void CobroDeVariosDocumentos()
        {
            // A1 goes to the drawer, and the invoiced F2 goes to the payment complement. A3 asks
            // for more than its balance and A4 rounds to zero, so both are discarded. A5's balance
            // rounds to 100.00, so paying 100 is accepted. Unmarked A6 is ignored.
            var r = CobroMultiDocumentoPlan.Planear(new[]
            {
                new Doc { IdVenta = 1, Folio = "A1", Saldo = 300m, Marcado = true, Importe = 300m },
                new Doc { IdVenta = 2, Folio = "F2", Saldo = 500m, Facturado = true, Marcado = true, Importe = 200m },
                new Doc { IdVenta = 3, Folio = "A3", Saldo = 100m, Marcado = true, Importe = 100.01m },  // más que el saldo
                new Doc { IdVenta = 4, Folio = "A4", Saldo = 100m, Marcado = true, Importe = 0.004m },   // redondea a 0
                new Doc { IdVenta = 5, Folio = "A5", Saldo = 99.995m, Marcado = true, Importe = 100m },  // 99.995 -> 100.00
                new Doc { IdVenta = 6, Folio = "A6", Saldo = 50m, Importe = 50m },                       // sin marcar
            });

            // The plan is still expected to proceed despite the two discards.
            Assert.True(r.Procede);
            Assert.Equal(400m, r.TotalAlCajon);           // 300 + 100
            Assert.Equal(200m, r.TotalAlComplemento);     // la factura va a complemento
            Assert.Equal(600m, r.TotalCobrado);
            Assert.Equal(new[] { "A3", "A4" }, r.Descartes.Select(d => d.Folio));
        }

        // Job #45: Received payment complements into credits and cash (apply, cancel, re-seal)
        [Fact]
        public void ComplementoRecibido_AlCajonEnPesos()
        {
            var dia = new DateTime(2026, 4, 10);
            // Only payments 1 and 2 reach the drawer. Payment 3 has the undefined form "99", 4
            // falls on the next day, 5 is in dollars with a zero exchange rate, and 6 is already
            // registered. The lowercase "usd" in payment 2 is expected to be accepted.
            var plan = ComplementoCajaPlan.Planear(new[]
            {
                new Pago(1, dia.AddHours(10), "03", 4, 1000m, "MXN", 0m, false),
                new Pago(2, dia.AddHours(11), "03", 4, 10.25m, "usd", 17.3456m, false),
                new Pago(3, dia.AddHours(12), "99", 4, 50m, "MXN", 0m, false),
                new Pago(4, dia.AddDays(1), "03", 4, 70m, "MXN", 0m, false),
                new Pago(5, dia.AddHours(13), "03", 4, 10m, "USD", 0m, false),
                new Pago(6, dia.AddHours(14), "03", 4, 10m, "MXN", 0m, true),
            }, dia);

            Assert.Equal(1177.79m, plan.TotalACaja);      // 1000 + 10.25*17.3456 = 177.7924 -> 177.79
            // The expected motive sequence follows payments 3 to 6 in input order.
            Assert.Equal(new[] { "FormaPorDefinir", "OtroDia", "TipoCambioInvalido", "YaRegistrado" },
                plan.Omitidos.Select(o => o.Motivo.ToString()));
        }
    }
}
