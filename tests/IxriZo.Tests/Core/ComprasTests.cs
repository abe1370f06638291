/*
 * Tests the purchasing rules: removing taxes from a purchase cost, spreading freight over lines,
 * repricing to keep the margin, and receiving purchase orders. It also covers normalizing CFDI
 * UUIDs, supplier balances and due dates, capping and allocating supplier payments, and the tax
 * split of returns and credit notes. The figures are small and fixed and are checked to the cent.
 * The aliases Linea, Orden and MovCxp shorten the nested types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Compras;
using Xunit;
using Linea = IxriZo.Core.Compras.ProrrateoCompra.Linea;
using Orden = IxriZo.Core.Compras.RecepcionOrdenCompra;
using MovCxp = IxriZo.Core.Compras.CuentasPagarSaldoCalculo.Movimiento;

namespace IxriZo.Tests.Core
{
    /// <summary>Compras: costo neto, prorrateo, repreciar, órdenes de compra, UUID, cuentas por pagar, pagos y créditos del proveedor.</summary>
    public class ComprasTests
    {
        // Job #49: Purchase line cost: net of taxes, currency/exchange rate, supplier discounts, freight proration, bonuses
        [Fact]
        public void CostoNetoDeCompra()
        {
            // The argument order follows the cases: gross cost, a flag that is true throughout,
            // the VAT rate, the IEPS kind and its value. A "Tasa" compounds with VAT, while a
            // "Cuota" is subtracted after VAT is removed. With iepsEsCosto, the IEPS stays inside
            // the cost and only VAT comes off.
            Assert.Equal(100m, CostoCompraNeto.Neto(125.28m, true, 0.16m, "Tasa", 0.08m));   // 125.28 / (1.08*1.16)
            Assert.Equal(100m, CostoCompraNeto.Neto(127.6m, true, 0.16m, "Cuota", 10m));     // 127.6/1.16 - 10
            Assert.Equal(100m, CostoCompraNeto.Neto(116m, true, 0.16m, "Tasa", 0.08m, iepsEsCosto: true)); // 116/1.16
            Assert.Equal(0m, CostoCompraNeto.Neto(11.6m, true, 0.16m, "Cuota", 20m));        // 10 - 20 -> piso 0
            // Bruto is the inverse: it adds the fixed amount, then VAT, and recovers the 127.6
            // that Neto turned into 100.
            Assert.Equal(127.6m, CostoCompraNeto.Bruto(100m, 0.16m, "Cuota", 10m));          // (100+10)*1.16
        }

        [Fact]
        public void ProrrateoDelFlete_LosCentavosVanAlRenglonDeMayorPeso()
        {
            // Linea holds an index, a quantity and an amount. All three amounts are 100, so each
            // line weighs a third, and the tie for most weight goes to the first line.
            var plan = ProrrateoCompra.Repartir(new[] { new Linea(0, 10m, 100m), new Linea(1, 4m, 100m), new Linea(2, 5m, 100m) },
                100m, CriterioProrrateo.PorImporte);

            // 100/3 = 33.33 cada uno; el centavo que sobra va al primero de mayor peso.
            Assert.Equal(new[] { 33.34m, 33.33m, 33.33m }, plan.Repartos.Select(r => r.Gasto));
            // The unit extra cost divides each line's share by its quantity and keeps more than
            // two decimals.
            Assert.Equal(3.334m, plan.Repartos[0].CostoExtraUnitario);   // 33.34 / 10
            Assert.Equal(8.3325m, plan.Repartos[1].CostoExtraUnitario);  // 33.33 / 4
        }

        [Fact]
        public void Prorrateo_SinImportesCaePorCantidad()
        {
            // With every amount at zero, weighting by amount is impossible, so the plan is
            // expected to switch to quantity and report the switch in CriterioUsado.
            var plan = ProrrateoCompra.Repartir(new[] { new Linea(0, 1m, 0m), new Linea(1, 3m, 0m) }, 200m, CriterioProrrateo.PorImporte);

            Assert.Equal(CriterioProrrateo.PorCantidad, plan.CriterioUsado);
            Assert.Equal(new[] { 50m, 150m }, plan.Repartos.Select(r => r.Gasto));   // 200 * 1/4, 200 * 3/4
            // A single line with zero quantity and zero amount gives no basis at all, so the plan
            // does not apply.
            Assert.False(ProrrateoCompra.Repartir(new[] { new Linea(0, 0m, 0m) }, 200m, CriterioProrrateo.PorImporte).Aplica);
        }

        [Fact]
        public void ImpuestosDelXml_SinTrasladoEnEncabezadoSumaLasRetenciones()
        {
            // 1000 + IVA 160 - IVA retenido 106.67 = 1053.33; el XML no traía el total trasladado.
            var r = CxpImporteCalculo.Calcular(1000m, 0m, 0m, 106.67m, 1053.33m);

            // With no transferred total in the input, the 160 is expected to be recovered as
            // 1053.33 - 1000 + 106.67, and the identity check then holds.
            Assert.Equal(160m, r.Trasladados);
            Assert.True(r.IdentidadValida);
        }

        // Job #50: Repricing after purchase and margin base (markup/markdown)
        [Fact]
        public void RepreciarConservaElMargen()
        {
            // The arguments are the previous cost, the new cost and the current price. The old
            // price of 130 over a cost of 100 is a 30 % markup, which is reapplied to the new
            // cost.
            var p = RepreciarPorCompra.Calcular(100m, 110m, 130m);

            Assert.Equal(VeredictoRepreciar.Proponer, p.Veredicto);
            Assert.Equal(143m, p.PrecioPropuesto);   // margen 30 % sobre el costo nuevo: 110 * 1.30
        }

        [Fact]
        public void Repreciar_PisoDelMargenMinimoYSinMargen()
        {
            // margen previo 1 %: 110 * 1.01 = 111.10 < mínimo 5 % -> 110 * 1.05 = 115.50
            var p = RepreciarPorCompra.Calcular(100m, 110m, 101m, margenMinimoPct: 5m);
            Assert.Equal(115.50m, p.PrecioPropuesto);
            // SubidoAlPiso reports that the minimum margin, not the previous one, set the price.
            Assert.True(p.SubidoAlPiso);

            // A price equal to the old cost leaves no positive margin to carry over, and an
            // unchanged cost leaves nothing to reprice.
            Assert.Equal(VeredictoRepreciar.MargenNoPositivo, RepreciarPorCompra.Calcular(100m, 110m, 100m).Veredicto);
            Assert.Equal(VeredictoRepreciar.CostoNoSeMovio, RepreciarPorCompra.Calcular(100m, 100m, 130m).Veredicto);
            // On the selling-price basis, a 25 % markup on cost is 20 % of the price, and the
            // reverse holds. A 100 % margin on price has no finite markup, so AMarkup returns
            // null.
            Assert.Equal(20m, MargenBase.DesdeMarkup(25m, BaseMargen.SobreVenta));   // 25/125
            Assert.Equal(25m, MargenBase.AMarkup(20m, BaseMargen.SobreVenta));       // 20/80
            Assert.Null(MargenBase.AMarkup(100m, BaseMargen.SobreVenta));
        }

        // Job #51: Purchase orders: receiving, consolidation, code capture, supplier calendar
        [Fact]
        public void RecepcionDeOrdenDeCompra()
        {
            // LineaOrden takes a line, an item and a quantity. Item 10 appears on two lines, 6 +
            // 4, and is expected to be totalled per item.
            var lineas = new[] { new Orden.LineaOrden(1, 10, 6m), new Orden.LineaOrden(2, 10, 4m), new Orden.LineaOrden(3, 20, 5m) };
            var antes = new Dictionary<int, decimal> { [10] = 3m };
            var ahora = new Dictionary<int, decimal> { [10] = 7m, [20] = 2m, [30] = 1m };

            // Item 20 is still short and the decision is to wait, so the order moves to partial
            // instead of closing.
            var plan = Orden.Planear(Orden.Enviada, lineas, antes, ahora, Orden.Decision.Esperar);

            Assert.Equal(Orden.Parcial, plan.EstatusNuevo);
            Assert.Equal(9m, plan.TotalRecibidoAhora);                // 7 + 2 (el 30 no es de la orden)
            var faltante = Assert.Single(plan.Faltantes);
            Assert.Equal(20, faltante.IdArticulo);
            Assert.Equal(3m, faltante.Pendiente);                     // 5 - 2
            Assert.Equal(0m, plan.Articulos[0].Pendiente);            // 10 pedidos (6+4), llegaron 3+7
            Assert.Single(plan.FueraDeLaOrden);
        }

        [Fact]
        public void RecepcionDeOrden_CompletaOCerrada()
        {
            var lineas = new[] { new Orden.LineaOrden(1, 10, 5m) };
            var vacio = new Dictionary<int, decimal>();

            // Receiving 6 against 5 ordered completes the order, so the extra unit does not hold
            // it back.
            Assert.Equal(Orden.Recibida, Orden.Planear(Orden.Parcial, lineas, vacio, new Dictionary<int, decimal> { [10] = 6m }, Orden.Decision.SinDecidir).EstatusNuevo);
            // When quantities are short, Cerrar records a closing and SinDecidir reports that a
            // decision is still needed. A cancelled order cannot take receipts at all.
            Assert.True(Orden.Planear(Orden.Enviada, lineas, vacio, new Dictionary<int, decimal> { [10] = 2m }, Orden.Decision.Cerrar).AsientaCierre);
            Assert.True(Orden.Planear(Orden.Enviada, lineas, vacio, new Dictionary<int, decimal> { [10] = 2m }, Orden.Decision.SinDecidir).FaltaDecision);
            Assert.False(Orden.Planear(Orden.Cancelada, lineas, vacio, new Dictionary<int, decimal> { [10] = 2m }, Orden.Decision.Esperar).SePuedeRecibir);
        }

        // Job #52: Purchase from supplier CFDI XML: concept-to-item link, UUID, reference, PUE payment
        [Fact]
        public void UuidDelCfdi()
        {
            // Normalizar trims the text, drops the braces and uppercases it. Blank input gives
            // null rather than an empty string.
            Assert.Equal("6F9619FF-8B86-D011-B42D-00C04FC964FF", UuidCfdi.Normalizar(" {6f9619ff-8b86-d011-b42d-00c04fc964ff} "));
            Assert.True(UuidCfdi.EsValido("{6f9619ff-8b86-d011-b42d-00c04fc964ff}"));
            // Validity depends on the hyphens sitting in the standard 8-4-4-4-12 layout and on hex
            // digits only, as the two failing cases show.
            Assert.False(UuidCfdi.EsValido("6F9619FF8-B86-D011-B42D-00C04FC964FF"));  // guión fuera de lugar
            Assert.False(UuidCfdi.EsValido("6F9619FF-8B86-D011-B42D-00C04FC964FG"));  // G no es hexadecimal
            Assert.Null(UuidCfdi.Normalizar("   "));
        }

        // Job #53: Accounts-payable balance, supplier ledger, due dates and store locks
        [Fact]
        public void SaldoConProveedor()
        {
            // Returns lower the debt like payments, a cancelled payment adds it back, a cash
            // purchase never enters the payable, and the inactive payment is skipped.
            var saldo = CuentasPagarSaldoCalculo.Saldo(new[]
            {
                new MovCxp("Compra", 1000m),
                new MovCxp("Pago", 400m),
                new MovCxp("DevolucionMercancia", 100m),
                new MovCxp("CancelacionPago", 50m),      // reabre la deuda
                new MovCxp("CompraContado", 300m),       // neutro
                new MovCxp("Pago", 999m, activo: false),
            });

            Assert.Equal(550m, saldo);                    // 1000 - 400 - 100 + 50
        }

        [Fact]
        public void VencimientoDeLaCompra()
        {
            var compra = new DateTime(2026, 5, 10);

            // The arguments are an explicit due date, the purchase date and the credit days. With
            // no explicit date, the due date is the purchase date plus 30 days.
            Assert.Equal(new DateTime(2026, 6, 9), VencimientoDocumento.VencimientoDeCompra(null, compra, 30));
            // The time of day is dropped and negative credit days count as zero, so the result is
            // the purchase day itself.
            Assert.Equal(compra, VencimientoDocumento.VencimientoDeCompra(null, compra.AddHours(15), -5)); // días negativos -> 0
            Assert.Null(VencimientoDocumento.VencimientoDeCompra(null, compra, null));
            // An explicit due date wins over the computed one even when it is earlier than the
            // purchase, and its time is dropped.
            Assert.Equal(new DateTime(2026, 5, 1), VencimientoDocumento.VencimientoDeCompra(new DateTime(2026, 5, 1, 9, 0, 0), compra, 30));
            // EsVencido compares whole days: later on the due day is not overdue, and the next day
            // is.
            Assert.False(VencimientoDocumento.EsVencido(compra, compra.AddHours(20)));   // vence hoy: no vencida
            Assert.True(VencimientoDocumento.EsVencido(compra, compra.AddDays(1)));
            // EsUrgente covers due dates up to seven days ahead, so eight days is not urgent.
            Assert.True(VencimientoDocumento.EsUrgente(compra.AddDays(7), compra));
            Assert.False(VencimientoDocumento.EsUrgente(compra.AddDays(8), compra));
        }

        // Job #54: Paying suppliers: payment cap, balance allocation, payment methods, cash drawer impact
        [Fact]
        public void TopeDelPagoAProveedor()
        {
            // The arguments are the amount, the balance, the purchase total, a cancelled flag and
            // a folio.
            Assert.True(TopePagoProveedor.Evaluar(100.004m, 100m, 500m, false, "F1").Procede);   // medio centavo de holgura
            var excede = TopePagoProveedor.Evaluar(150m, 100m, 500m, false, "F1");
            Assert.False(excede.Procede);
            Assert.Equal(50m, excede.Exceso);                                                     // 150 - 100
            // A null balance falls back to the purchase total.
            Assert.Equal(500m, TopePagoProveedor.Evaluar(10m, null, 500m, false, null).Saldo);    // sin saldo: debe el total
            Assert.Equal(10m, TopePagoProveedor.Evaluar(10m, 100m, 500m, true, null).Exceso);     // cancelada: todo es exceso
        }

        [Fact]
        public void PagoAProveedor_LoQueSobraQuedaACuenta()
        {
            // PorCompra groups amounts by purchase id, so the two rows for id 7 merge to 40. Id 0
            // and the negative amount are dropped, and the result is ordered by id.
            var porCompra = TopePagoProveedor.PorCompra(new[] { (7, 30m), (5, 20m), (7, 10m), (0, 99m), (8, -5m) });
            Assert.Equal(new[] { (5, 20m), (7, 40m) }, porCompra);

            // AbonosDelPago applies each purchase's amount in turn and leaves the rest as a credit
            // with no purchase id. A payment smaller than the allocated sum throws.
            var abonos = TopePagoProveedor.AbonosDelPago(100m, porCompra);
            Assert.Equal(new (int?, decimal)[] { (5, 20m), (7, 40m), (null, 40m) }, abonos);   // 100 - 60 a cuenta
            Assert.Throws<ArgumentException>(() => TopePagoProveedor.AbonosDelPago(50m, porCompra));  // 60 > 50
        }

        // Job #55: Supplier returns, credit notes, rebates and their cancellation
        [Fact]
        public void DevolucionAlProveedor_DesgloseDeImpuestos()
        {
            var compra = new[]
            {
                new LineaFiscalCompra(1, 100m, 16m, 0m, 116m),
                new LineaFiscalCompra(2, 50m, 0m, 0m, 50m),
            };

            // Returned amounts include tax. Item 1's VAT is 16/116 of 58, which is 8, leaving a
            // base of 50. Item 2 is tax free, so all 10 is base. Item 3 is not on the purchase and
            // is taken entirely as base.
            var d = DesgloseCreditoProveedor.DeDevolucion(new[] { (1, 58m), (2, 10m), (3, 5m) }, compra);

            Assert.Equal(8m, d.Iva);                       // 58 * 16/116
            Assert.Equal(65m, d.Base);                     // 50 + 10 + 5 (el artículo 3 no está en la compra)
            Assert.Equal(73m, d.Total);
        }

        [Fact]
        public void DevolucionAlProveedor_ElMismoArticuloEnDosRenglonesNoPasaDeLoQueQueda()
        {
            // LineaComprada takes the item, the quantity bought, the quantity already returned and
            // the unit cost. The second request row for the same item only gets what the first row
            // left.
            var compra = new[] { new DevolucionProveedorPlan.LineaComprada(1, 10m, 4m, 25m) };   // quedan 6

            var plan = DevolucionProveedorPlan.Planear(compra, new[]
            {
                new DevolucionProveedorPlan.LineaADevolver(1, 5m),
                new DevolucionProveedorPlan.LineaADevolver(1, 5m),
            });

            Assert.Equal(6m, plan.Renglones.Sum(r => r.Cantidad));   // 5 + 1, no 5 + 5
            Assert.Equal(150m, plan.ImporteAbono);                    // 6 * 25
        }

        [Fact]
        public void NotaDeCreditoDelProveedor_ProporcionalYValidacion()
        {
            var compra = new[] { new LineaFiscalCompra(1, 100m, 16m, 0m, 116m), new LineaFiscalCompra(2, 50m, 0m, 0m, 50m) };

            // Proporcional spreads the credit by the purchase's overall ratio of 16 VAT to 166
            // total. An empty purchase gives no ratio and returns null.
            var p = DesgloseCreditoProveedor.Proporcional(83m, compra)!.Value;
            Assert.Equal(8m, p.Iva);                       // 83 * 16/166
            Assert.Equal(75m, p.Base);
            Assert.Null(DesgloseCreditoProveedor.Proporcional(10m, Array.Empty<LineaFiscalCompra>()));
            // ValidarNota returns an empty string when the note is valid and a message otherwise.
            // The total may differ from the base plus taxes by one cent, and VAT may not exceed 16
            // % of the base plus one cent.
            Assert.Equal("", DesgloseCreditoProveedor.ValidarNota(116.01m, 100m, 16m, 0m));      // un centavo de tolerancia
            Assert.NotEqual("", DesgloseCreditoProveedor.ValidarNota(116.02m, 100m, 16m, 0m));
            Assert.NotEqual("", DesgloseCreditoProveedor.ValidarNota(118m, 100m, 18m, 0m));     // IVA 18 > 16 % de 100 + 0.01
        }
    }
}
