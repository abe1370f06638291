/*
 * Tests for GastoPlan and GastoCfdi. They cover how an expense moves cash, payables and the books
 * by payment form, and which inputs are rejected. They also check that a cancellation undoes the
 * cash effect, and how net profit subtracts active expenses grouped by category. Finally, they
 * check how CFDI amounts are converted and validated.
 */
using IxriZo.Core.Gastos;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Gastos: efecto en caja, cuentas por pagar y utilidad; importes desde el CFDI.</summary>
    public class GastosTests
    {
        /// <summary>
        /// A fee invoice of 1160 with 160 VAT and both VAT and ISR withheld; the withholdings cut
        /// what is paid, not the book amount.
        /// </summary>
        private static GastoEntrada Honorarios(FormaPagoGasto pago, decimal ivaRet = 106.67m) => new GastoEntrada
        {
            Total = 1160m, Iva = 160m, IvaRetenido = ivaRet, IsrRetenido = 100m,
            Pago = pago, IdProveedor = 3, HayCajaAbierta = true, CategoriaAfectaUtilidad = true,
        };

        // Job #56: Business expenses: from CFDI, net effect on cash/AP/profit, expense credit notes
        [Fact]
        public void GastoEnEfectivoConRetenciones()
        {
            var alta = GastoPlan.Planear(Honorarios(FormaPagoGasto.EfectivoCaja));

            Assert.True(alta.EsValido);
            Assert.Equal(GastoPlan.TipoRetiro, alta.TipoMovimientoCaja);
            Assert.Equal(953.33m, alta.MontoCaja);     // 1160 - 106.67 - 100
            Assert.Equal(1160m, alta.MontoLibro);
            // Paid from the cash box, so no payable is posted.
            Assert.False(alta.AsientaCxp);

            // Cancelling with the same total and withholdings returns to cash exactly what the
            // original took out.
            var cancelacion = GastoPlan.PlanearCancelacion(1160m, true, false, 106.67m, 100m);
            Assert.Equal(0m, GastoPlan.NetoCaja(alta, cancelacion));  // sale 953.33, regresa 953.33
        }

        [Fact]
        public void Gasto_ACreditoYRechazos()
        {
            var credito = GastoPlan.Planear(Honorarios(FormaPagoGasto.Credito));
            // On credit, the net after withholdings becomes the payable and cash is untouched.
            Assert.Equal(953.33m, credito.MontoCxp);
            Assert.Equal(0m, credito.MontoCaja);

            Assert.False(GastoPlan.Planear(new GastoEntrada { Total = 100m, Iva = 16m, Pago = FormaPagoGasto.Credito }).EsValido); // crédito sin proveedor
            Assert.False(GastoPlan.Planear(Honorarios(FormaPagoGasto.Transferencia, ivaRet: 160.01m)).EsValido);      // retiene más IVA del que trae
            Assert.False(GastoPlan.Planear(new GastoEntrada { Total = 100m, Iva = 16m, Pago = FormaPagoGasto.EfectivoCaja }).EsValido); // sin caja abierta
            // retenciones mayores al total en datos guardados: se topan y lo que regresa no es negativo
            Assert.Equal(0m, GastoPlan.PlanearCancelacion(100m, true, false, 80m, 50m).MontoCaja);
        }

        [Fact]
        public void UtilidadNetaDespuesDeGastos()
        {
            var gastos = new[]
            {
                new GastoPlan.GastoRegistrado("Renta", 3000m),
                new GastoPlan.GastoRegistrado(" renta", 500m),
                new GastoPlan.GastoRegistrado("Luz", 400m, activo: false),
                new GastoPlan.GastoRegistrado("Compra activo", 9000m, afectaUtilidad: false),
            };

            // 10000 is profit before expenses; only active expenses that affect profit are
            // subtracted.
            var neta = GastoPlan.UtilidadNeta(10000m, gastos);

            Assert.Equal(6500m, neta);                                    // 10000 - 3000 - 500
            Assert.Equal(13m, GastoPlan.MargenNetoPct(50000m, neta));    // 6500/50000 = 13 %
            // "Renta" and " renta" form a single category of 3500, so names are grouped after
            // trimming and ignoring case; the inactive and non-profit expenses are left out.
            Assert.Equal(3500m, Assert.Single(GastoPlan.PorCategoria(gastos)).Value);
        }

        [Fact]
        public void ImportesDesdeElCfdi()
        {
            // An income-type CFDI in pesos whose subtotal of 1000 and VAT of 160 give the 1160
            // total, with the same withholdings as the fee invoice.
            var xml = new ComprobanteGasto("I", "MXN", 1000m, 0m, 953.33m, 160m, 0m, 106.67m, 100m, 0m, false, "PPD");

            var r = GastoCfdi.Calcular(xml);

            Assert.True(r.Procede);
            Assert.Equal(1160m, r.Total);              // 1000 + 160
            Assert.Equal(953.33m, r.Pagado);
            Assert.True(r.SugiereCredito);             // PPD
        }

        [Fact]
        public void Cfdi_MonedaExtranjeraYRechazos()
        {
            // A dollar invoice carrying its own exchange rate: each amount is multiplied by it and
            // rounded to cents.
            var usd = new ComprobanteGasto("I", "USD", 100m, 0m, 116m, 16m, 0m, 0m, 0m, 0m, false, "PUE", TipoCambio: 17.3456m);
            var r = GastoCfdi.Calcular(usd);
            Assert.Equal(2012.09m, r.Total);           // 116 * 17.3456 = 2012.0896
            Assert.Equal(277.53m, r.Iva);              // 16 * 17.3456 = 277.5296

            Assert.Equal(1740m, GastoCfdi.Calcular(usd with { TipoCambio = null }, 15m).Total);  // del catálogo: 116 * 15
            Assert.False(GastoCfdi.Calcular(usd with { TipoCambio = null }).Procede);              // sin tipo de cambio
            Assert.False(GastoCfdi.Calcular(usd with { TipoComprobante = "E" }).Procede);          // nota de crédito
            Assert.False(GastoCfdi.Calcular(usd with { Total = 116.02m }).Procede);                // no cuadra (> 1 centavo)
        }
    }
}
