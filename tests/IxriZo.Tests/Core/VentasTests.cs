/*
 * Checks the sales calculators against fixed inputs and hand-traced expected figures. The areas
 * covered are ticket totals with taxes included or excluded, discount caps, per-unit IEPS,
 * rounding, payment split, margin and surcharge guards, offer choice, advances, cancellation
 * refunds, commissions, quantity-by-code parsing and kit completion. Each test builds plain input
 * records, calls one static entry point and compares result fields. A changed rounding or ordering
 * rule therefore shows up as a mismatched figure rather than as an exception.
 */
using System;
using System.Globalization;
using System.Linq;
using IxriZo.Core.Ventas;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Ventas: totales del ticket, precios al cliente, ofertas, anticipos, cancelación, comisiones y captura.</summary>
    public class VentasTests
    {
        /// <summary>
        /// Builds a ticket line with the defaults most tests share: no line discount, 16 % VAT as a
        /// "Tasa" rate, no IEPS, price without tax and no discount cap. Named arguments change only
        /// what a test varies, and the positional order must match the LineaInput constructor.
        /// </summary>
        private static VentaCalculo.LineaInput Linea(decimal cant, decimal precio, decimal desc = 0m, decimal iva = 0.16m,
            string factor = "Tasa", decimal ieps = 0m, bool incluye = false, decimal? tope = null)
            => new VentaCalculo.LineaInput(cant, precio, desc, iva, factor, ieps, incluye, tope);

        // Job #32: Sale line and ticket totals (taxes included/excluded, discounts, payments split)
        [Fact]
        public void TotalesDelTicket()
        {
            // The two lines put both price modes in one ticket. The first gets VAT added on its
            // discounted net price, and the second already carries VAT inside 116, so the expected
            // totals mix net and gross amounts.
            var r = VentaCalculo.Calcular(new[]
            {
                Linea(2, 50m, desc: 10m),            // sin impuesto incluido
                Linea(1, 116m, incluye: true),       // con IVA incluido
            });

            Assert.Equal(200m, r.SubtotalBruto);     // 2*50 + 116/1.16 = 100 + 100
            // The line discount is reported on its own and is not taken out of SubtotalBruto,
            // which stays at 200.
            Assert.Equal(10m, r.DescuentoPartidas);
            // VAT is summed per line, and the first line is taxed only after its 10 discount.
            Assert.Equal(30.40m, r.Iva);             // (100-10)*0.16 = 14.40; 116-100 = 16.00
            // The included-tax line enters Total at its gross 116, not at its net 100 plus VAT
            // again.
            Assert.Equal(220.40m, r.Total);          // 90 + 14.40 + 116
        }

        /// <summary>
        /// The general 20 % alone would give 20 off. This test pins that the product cap is shared
        /// with the line discount rather than applied to each one separately.
        /// </summary>
        [Fact]
        public void DescuentoGeneral_TopadoPorProducto_DescuentaLoQueQuedaDelTope()
        {
            // 1 x 100 sin IVA, descuento de línea 5, tope 10 %, general 20 %.
            var r = VentaCalculo.Calcular(new[] { Linea(1, 100m, desc: 5m, iva: 0m, tope: 10m) }, descuentoGeneralPct: 20m);

            Assert.Equal(5m, r.DescuentoGeneral);    // tope 100*10% = 10, ya usados 5 -> caben 5
            Assert.Equal(90m, r.Total);              // 100 - 5 - 5
        }

        [Fact]
        public void IepsCuota_SeCobraPorUnidadYElIvaVaEncima()
        {
            // With factor "Cuota" the IEPS value 3 is a money amount per unit, not a rate, so it
            // scales with quantity 2 and is then added to the VAT base.
            var r = VentaCalculo.Calcular(new[] { Linea(2, 10m, factor: "Cuota", ieps: 3m) });

            Assert.Equal(6m, r.Ieps);                // 2 * 3
            Assert.Equal(4.16m, r.Iva);              // (20 + 6) * 0.16
            Assert.Equal(30.16m, r.Total);           // 20 + 6 + 4.16
        }

        [Fact]
        public void DescuentoDeDocumentoMayorQueElTotal_DejaCero()
        {
            // The document amount discount is taken from the taxed total 116 rather than from the
            // net 100.
            var r = VentaCalculo.Calcular(new[] { Linea(1, 100m) }, descuentoMontoDocumento: 500m);

            Assert.Equal(0m, r.Total);               // 116 - 500 -> piso 0
            Assert.Equal(16m, r.Iva);                // el IVA no se toca
        }

        [Fact]
        public void ImporteObjetivoConIva_ElDesgloseSeparaSubtotalEIva()
        {
            // ImporteObjetivo sets a gross target for the line, and Desglose splits the computed
            // result back into subtotal, VAT and total. The expected 100/16/116 show the target is
            // treated as tax-inclusive even though the includes-tax flag is false.
            var linea = new VentaCalculo.LineaInput(1m, 100m, 0m, 0.16m, "Tasa", 0m, false, ImporteObjetivo: 116m);
            var d = VentaCalculo.Desglose(VentaCalculo.Calcular(new[] { linea }));

            Assert.Equal(100m, d.Subtotal);          // 116 / 1.16
            Assert.Equal(16m, d.Iva);
            Assert.Equal(116m, d.Total);
        }

        /// <summary>
        /// Each mode divides by the multiple, rounds the quotient and multiplies back. With 24.68
        /// only Abajo differs, because nearest and up both land on 25.
        /// </summary>
        [Theory]
        [InlineData(ModoRedondeo.Cercano, 125)]      // 123.40/5 = 24.68 -> 25 -> 125
        [InlineData(ModoRedondeo.Abajo, 120)]        // 24 -> 120
        [InlineData(ModoRedondeo.Arriba, 125)]       // 25 -> 125
        public void RedondearAMultiplo_SegunModo(ModoRedondeo modo, int esperado)
            => Assert.Equal((decimal)esperado, VentaCalculo.RedondearAMultiplo(123.40m, 5m, modo));

        [Fact]
        public void ExtraerDeBruto_ConCuotaMayorQueElPrecio_BaseEnCeroYElIvaNoNegativo()
        {
            // 11.60 / 1.16 = 10, menos 1 * 12 de cuota = -2 -> base 0; IEPS 12 se topa a los 11.60 de impuestos.
            var (b, iva, ieps) = VentaCalculo.ExtraerDeBruto(11.60m, 1m, 0.16m, "Cuota", 12m);

            // The returned tuple is ordered base, VAT, IEPS. When the per-unit quota exceeds the
            // net part, the whole gross amount goes to IEPS and neither base nor VAT goes
            // negative.
            Assert.Equal(0m, b);
            Assert.Equal(11.60m, ieps);
            Assert.Equal(0m, iva);
        }

        [Fact]
        public void Pagos_CubrenElTotalYDanCambio()
        {
            // The entry flagged true is left out of Aplicados, so only forms 2 and 1 appear, in
            // the order given. Form 2 applies its full 100 and form 1 only the 150 still owed; the
            // excess of the last form becomes change.
            var r = DistribucionPagos.Repartir(250m, new[]
            {
                new DistribucionPagos.Pago(9, 50m, true),    // fiado: no es ingreso
                new DistribucionPagos.Pago(2, 100m, false),
                new DistribucionPagos.Pago(1, 200m, false),
            });

            Assert.Equal(new[] { 100m, 150m }, r.Aplicados.Select(a => a.Aplicado));  // el efectivo cubre los 150 restantes
            Assert.Equal(50m, r.Cambio);             // cobrado 300 - aplicado 250
            Assert.Equal(0m, r.SaldoPendiente);
            // When payments fall short there is no change and the unpaid part is reported: 100 -
            // 60 = 40.
            Assert.Equal(40m, DistribucionPagos.Repartir(100m, new[] { new DistribucionPagos.Pago(2, 60m, false) }).SaldoPendiente);
        }

        // Job #33: Price capture, customer price level/discount/surcharge and price/margin guard rules
        [Fact]
        public void MargenMinimo_PrecioBajoElMinimo()
        {
            // Evaluar takes price, cost and the minimum markup percent, and measures markup over
            // cost, not over price.
            var r = MargenMinimoRegla.Evaluar(115m, 100m, 16m);

            Assert.Equal(VeredictoMargen.BajoMinimo, r.Veredicto);
            Assert.Equal(15m, r.MarkUp);             // (115-100)/100 = 15 %
            // The boundary is inclusive, so exactly the minimum passes. A price below cost gets
            // its own verdict instead of BajoMinimo.
            Assert.Equal(VeredictoMargen.Cumple, MargenMinimoRegla.Evaluar(116m, 100m, 16m).Veredicto); // 16 % = mínimo
            Assert.Equal(VeredictoMargen.BajoCosto, MargenMinimoRegla.Evaluar(80m, 100m, 16m).Veredicto);
        }

        [Fact]
        public void RecargoCliente_RedondeaYSeTopaAlPrecioMaximo()
        {
            // Arguments are base price, surcharge percent and optional maximum price; null means
            // no ceiling.
            var normal = RecargoCliente.Aplicar(99.99m, 10m, null);
            var topado = RecargoCliente.Aplicar(100m, 20m, 110m);

            Assert.Equal(109.99m, normal.PrecioUnitario);   // 99.99 * 1.10 = 109.989 -> 109.99
            Assert.Equal(10m, normal.Recargo);
            Assert.Equal(110m, topado.PrecioUnitario);      // 120 > máximo 110
            // When the price is clamped, Recargo follows the clamped price (110 over 100) rather
            // than the requested 20, and RecortadoPorMaximo records the clamp.
            Assert.Equal(10m, topado.Recargo);
            Assert.True(topado.RecortadoPorMaximo);
            Assert.Equal(100m, RecargoCliente.Aplicar(100m, 150m, null).Recargo);   // 150 % se topa a 100 %
        }

        // Job #34: Promotions: offers, volume, combos, NxM and packages
        [Fact]
        public void Ofertas_GanaLaDeMayorPorcentaje()
        {
            // Fiscal context with 16 % VAT, its other numeric fields zero and the flag false, so
            // only VAT affects how money discounts convert to percents.
            var fiscal = new FiscalOferta(0.16m, 0m, 0m, false);
            // Candidates are compared by their equivalent percent on the 100 price. The 58 amount
            // is taken as tax-included, so it becomes 50 net and beats 30 %; the losing offer
            // comes back through descartadas.
            var gana = OfertaDescuento.Elegir(new[]
            {
                new OfertaCandidata(1, "30 %", TipoDescuentoOferta.Porcentaje, 30m, 0m),
                new OfertaCandidata(2, "$58", TipoDescuentoOferta.Monto, 0m, 58m),
            }, 100m, fiscal, out var descartadas);

            Assert.Equal(2, gana!.IdOferta);
            Assert.Equal(50m, gana.DescuentoPct);    // 58 / 1.16 = 50 de base sobre 100
            Assert.Single(descartadas);
        }

        [Fact]
        public void Ofertas_MontoTopadoYPisoDeCuota()
        {
            var sinImp = new FiscalOferta(0m, 0m, 0m, false);
            // A money discount larger than the price is clamped to 100 % and reported through
            // topado; the second out value is not used here.
            var pct = OfertaDescuento.PctDesdeMonto(150m, 100m, sinImp, out var topado, out _);

            Assert.Equal(100m, pct);                 // 150 de descuento sobre 100: se topa
            Assert.True(topado);
            // cuota 3 con IVA 16: piso 3*1.16 = 3.48; de 20 caben 16.52
            var cuota = new FiscalOferta(0.16m, 0m, 3m, false);
            Assert.Equal(16.52m, OfertaDescuento.MontoMaximoDescontable(20m, cuota));
            // Any amount above the 16.52 room is rejected, so 17 fails with ExcedePrecio rather
            // than being clamped.
            Assert.Equal(ValidacionMonto.ExcedePrecio, OfertaDescuento.ValidarMonto(17m, 20m, cuota));
        }

        // Job #35: Quotations and customer advances
        [Fact]
        public void Anticipos_PlanDeCobro()
        {
            // Only active advances count, so the record built with activo false adds nothing to
            // the 100 advanced.
            var anticipos = new[]
            {
                new AnticipoRecibido(1, 5, 100m),
                new AnticipoRecibido(2, 5, 50m, activo: false),   // cancelado: no cuenta
            };
            // The plan gets the total 250, the advances, one other payment row of 150, then 9 and
            // false. It yields two rows, with the advance application placed first.
            var plan = AnticipoPlan.PlanearCobro(250m, anticipos, new[] { new RenglonPagoAnticipo(1, 150m) }, 9, false);

            Assert.True(plan.EsValido);
            Assert.Equal(100m, plan.Anticipado);
            Assert.Equal(150m, plan.Saldo);          // 250 - 100
            Assert.Equal(2, plan.Renglones.Count);
            Assert.True(plan.Renglones[0].EsAplicacionAnticipo);
        }

        [Fact]
        public void Anticipos_TopesYFormaDeAplicacion()
        {
            var cien = new[] { new AnticipoRecibido(1, 5, 100m) };

            // With no other payments and more advanced than owed, the applied advance is clamped
            // to the total so Saldo cannot go negative.
            var topado = AnticipoPlan.PlanearCobro(80m, cien, null, 9, false);
            Assert.Equal(80m, topado.Anticipado);    // 100 anticipados sobre 80: se aplica 80
            Assert.Equal(0m, topado.Saldo);
            // Passing true as the last argument makes the plan report the cash-form reason instead
            // of applying the advance.
            Assert.Equal(AnticipoPlan.MotivoFormaAplicacionEfectivo, AnticipoPlan.PlanearCobro(80m, cien, null, 9, true).Motivo);
            // PuedeAnticipar gets the document total, the existing advances and the new amount.
            // Since 150 - 100 leaves 50, the request 50.01 is over by one cent.
            Assert.Equal(AnticipoPlan.MotivoExcedeSaldo, AnticipoPlan.PuedeAnticipar(150m, cien, 50.01m)); // saldo 50
            // The records are listed with id 2 first, which shows that application follows id
            // order and not input order.
            var reparto = AnticipoPlan.RepartirAplicacion(new[] { new AnticipoRecibido(2, 5, 30m), new AnticipoRecibido(1, 5, 50m) }, 60m);
            Assert.Equal(new[] { 50m, 10m }, reparto.Select(a => a.Monto)); // id 1 primero: 50, luego 10 del id 2
        }

        // Job #36: Sale cancellation and removed lines
        [Fact]
        public void Cancelacion_RestituyeMonederoYAnticipoEnSuOrden()
        {
            // Inputs are the wallet consumptions, the voucher amount 20, the advance amount 30 and
            // the applied advance receipts. The voucher is charged against wallets from the lowest
            // id, while advances are returned from the highest id down.
            var plan = RestitucionCancelacion.Calcular(
                new[] { new RestitucionCancelacion.ConsumoMonedero(2, 10m, 0m), new RestitucionCancelacion.ConsumoMonedero(1, 15m, 0m) },
                20m,
                30m,
                new[] { new AnticipoRecibido(7, 5, 25m, aplicado: 25m), new AnticipoRecibido(9, 5, 20m, aplicado: 20m) });

            // vale 20: cubre los 15 del monedero 1 y 5 del 2 -> al 2 se le devuelven 5
            Assert.Equal(new[] { (2, 5m) }, plan.Monederos.Select(m => (m.Id, m.Monto)));
            // The full voucher is consumed against the wallets, and only what it leaves uncovered
            // is returned to them.
            Assert.Equal(20m, plan.ValeDescontado);
            // anticipo 30: el recibo 9 (el último) devuelve 20, el 7 los 10 que faltan
            Assert.Equal(new[] { (9, 20m), (7, 10m) }, plan.Anticipos.Select(a => (a.Id, a.Monto)));
            // Zero, because the receipts' applied 45 can hold all 30 to be returned.
            Assert.Equal(0m, plan.AnticipoSinLugar);
        }

        // Job #37: Salesperson commissions
        [Fact]
        public void Comisiones_PorDocumento()
        {
            // A global rule paying 5 % of the sale, and a per-unit rule tied to article 20.
            var reglas = new[]
            {
                new ReglaComision(1, AmbitoComision.Global, 0, BaseComision.PorcentajeVenta, 5m),
                new ReglaComision(2, AmbitoComision.Articulo, 20, BaseComision.MontoPorUnidad, 2.50m),
            };
            var lineas = new[]
            {
                new LineaComisionable(10, 1, 1, 1m, 200m),
                new LineaComisionable(20, 1, 1, 3m, 90m),
            };

            var (total, desglose) = ComisionCalculo.CalcularDocumento(lineas, 4, new DateTime(2026, 1, 5), reglas);

            Assert.Equal(10m, desglose[0].Importe);  // 200 * 5 %
            Assert.Equal(7.50m, desglose[1].Importe); // la del artículo manda: 3 * 2.50
            Assert.Equal(17.50m, total);
        }

        [Fact]
        public void Comisiones_UtilidadSinCostoCortesiaYReversa()
        {
            // A single global rule paying 10 % of profit, reused for the cost, no-cost and
            // courtesy cases.
            var utilidad = new[] { new ReglaComision(1, AmbitoComision.Global, 0, BaseComision.PorcentajeUtilidad, 10m) };
            var fecha = new DateTime(2026, 1, 5);

            Assert.Equal(5m, ComisionCalculo.Calcular(new LineaComisionable(1, 1, 1, 1m, 150m, costo: 100m), 4, fecha, utilidad).Importe); // (150-100)*10 %
            // With no cost given, the rule pays nothing instead of treating the whole 150 as
            // profit.
            Assert.Equal(0m, ComisionCalculo.Calcular(new LineaComisionable(1, 1, 1, 1m, 150m), 4, fecha, utilidad).Importe);   // sin costo
            // A courtesy line pays nothing even with a cost that would otherwise yield 5.
            Assert.Equal(0m, ComisionCalculo.Calcular(new LineaComisionable(1, 1, 1, 1m, 150m, 100m, esCortesia: true), 4, fecha, utilidad).Importe);
            Assert.Equal(-5m, ComisionCalculo.Reversa(10m, 15m).Asentar); // se devolvió mercancía: 10 - 15
        }

        // Job #38: POS capture behaviour (line entry, keyboard, after-payment actions, payment reference)
        [Fact]
        public void CantidadPorCodigo()
        {
            // The text before the asterisk is parsed as a quantity in the given culture, and the
            // rest becomes the item key.
            var r = CantidadEnCodigo.Leer("2.5*27780011", CultureInfo.InvariantCulture);

            Assert.True(r.Aplica);
            Assert.Equal(2.5m, r.Cantidad);
            Assert.Equal("27780011", r.Clave);
        }

        [Theory]
        [InlineData("1234567*77")]    // 7 dígitos enteros: es un código de barras
        [InlineData("0*77")]          // cantidad cero
        [InlineData("1.2345*77")]     // más de 3 decimales
        [InlineData("2*")]            // falta el código
        public void CantidadPorCodigo_Rechazos(string texto)
        {
            var r = CantidadEnCodigo.Leer(texto, CultureInfo.InvariantCulture);

            // Every rejected input gives Aplica false, quantity 0 and a non-empty reason.
            Assert.False(r.Aplica);
            Assert.Equal(0m, r.Cantidad);
            Assert.NotEqual("", r.Motivo);
        }

        [Fact]
        public void KitFijos_CompletaConFijosYApartaLosNoUsables()
        {
            // Three slots: the first has no fixed item and is filled by the chosen component, the
            // second fixes item 50 with quantity 2, and the third's fixed item 60 is expected to
            // be set aside as inactive.
            var huecos = new[]
            {
                new HuecoKit(1, 1, 0, "Bebida", 1, true, null, "", false, true, false),
                new HuecoKit(2, 2, 0, "Papas", 2, true, 50, "Papas", true, true, false),
                new HuecoKit(3, 3, 0, "Postre", 1, true, 60, "Pay", true, false, false),
            };
            var elegido = new ComponenteKit(1, 10, "Refresco", 1m, "Bebida");

            // Completar keeps chosen components as the same instances and adds fixed items for the
            // slots still empty, in slot order.
            var kit = KitFijos.Completar(huecos, new[] { elegido });

            Assert.Equal(new[] { 10, 50 }, kit.Componentes.Select(c => c.IdArticulo));
            Assert.Same(elegido, kit.Componentes[0]);
            Assert.Equal(2m, kit.Componentes[1].Cantidad);
            var nu = Assert.Single(kit.NoUsables);
            Assert.Equal(MotivoFijoNoUsable.Inactivo, nu.Motivo);
            // The message built for an unusable fixed item includes that item's name.
            Assert.Contains("Pay", KitFijos.Mensaje("Combo", nu));
        }
    }
}
