/*
 * Tests for DevolucionReintegroPlan.Calcular. The customer's open credit takes its share of a
 * refund first. The rest is prorated over payment forms by what each collected, with any leftover
 * cent going to the first form. Earlier refunds are deducted, external forms go to a platform
 * total, and with no payments nothing is applied.
 */
using IxriZo.Core.Devoluciones;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Devoluciones: a dónde regresa el dinero de una devolución.</summary>
    public class DevolucionesTests
    {
        /// <summary>
        /// The destination defaults to Caja, so only the external case passes one.
        /// </summary>
        private static CobroForma Cobro(int id, decimal monto, DestinoReintegro destino = DestinoReintegro.Caja) =>
            new CobroForma(id, "Forma " + id, monto, destino);

        // Job #81: Customer returns: policy lock and refund routing
        [Fact]
        public void ReintegroPorDondeEntroElDinero()
        {
            // A refund of 300 with 120 of open credit leaves 180 to prorate over forms that
            // collected 200 and 100.
            var plan = DevolucionReintegroPlan.Calcular(300m, 120m, new[] { Cobro(1, 200m), Cobro(2, 100m) });

            Assert.Equal(120m, plan.AbonoCuentaCliente);                               // el crédito vivo absorbe primero
            Assert.Equal(120m, plan.Retiros.Single(r => r.IdFormaPago == 1).Monto);   // 180 * 200/300
            Assert.Equal(60m, plan.Retiros.Single(r => r.IdFormaPago == 2).Monto);    // 180 * 100/300
            // 120 of credit plus withdrawals of 120 and 60 posts the whole refund.
            Assert.Equal(300m, plan.TotalAsentado);
        }

        [Fact]
        public void Reintegro_CentavoAlMayorPreviosYExterno()
        {
            var iguales = DevolucionReintegroPlan.Calcular(100m, 0m, new[] { Cobro(1, 100m), Cobro(2, 100m), Cobro(3, 100m) });
            Assert.Equal(new[] { 33.34m, 33.33m, 33.33m }, iguales.Retiros.Select(r => r.Monto)); // 33.33*3 = 99.99, el centavo a la primera

            var previos = DevolucionReintegroPlan.Calcular(100m, 0m, new[] { Cobro(1, 200m), Cobro(2, 100m) }, 0m,
                new[] { new ReintegroForma(1, "Forma 1", 50m) });
            Assert.Equal(16.67m, previos.Retiros.Single(r => r.IdFormaPago == 1).Monto); // 66.67 - 50 ya entregados

            var externo = DevolucionReintegroPlan.Calcular(80m, 0m, new[] { Cobro(7, 80m, DestinoReintegro.Externo) });
            Assert.Equal(80m, externo.PorPlataformaExterna);
            Assert.Empty(externo.Retiros);

            Assert.Equal(50m, DevolucionReintegroPlan.Calcular(50m, 0m, Array.Empty<CobroForma>()).NoAplicado); // sin cobros
        }
    }
}
