/*
 * Checks the laundry charge calculation. A tariff is built either from a single price with a step
 * size or from weight ranges with a minimum, then passed with a weight to
 * LavanderiaTarifaCalculo.Calcular. The asserts pin the charged quantity, each line amount, the
 * applied minimum and the reason given when no charge results.
 */
using IxriZo.Core.Lavanderia;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Lavandería: tarifa por kilo con escalón, mínimo, rangos y urgente.</summary>
    public class LavanderiaTests
    {
        // Job #76: Laundry orders: tariff, charge with advances, status, claims, unclaimed clothes, papers
        [Fact]
        public void CobroLavadoPorKiloUrgente()
        {
            // Single price of 40 per kilo, charged in whole steps of 3 kg, with an express
            // surcharge of 10 percent plus a fixed 15.
            var tarifa = TarifaServicio.PrecioUnico("Lavado", ModoCobro.PorPeso, 40m, escalonCantidad: 3m,
                recargoExpressPct: 10m, recargoExpressFijo: 15m);

            // Express is requested, so the result carries a second line for the surcharge after
            // the base line.
            var c = LavanderiaTarifaCalculo.Calcular(3.7502m, tarifa, express: true);

            Assert.Equal(6m, c.CantidadCobrada);        // escalón de 3 iniciado: 3.7502 -> 6
            Assert.Equal(240m, c.Renglones[0].Importe); // 6 * 40
            Assert.Equal(39m, c.Renglones[1].Importe);  // 240 * 10% + 15
            Assert.Equal(279m, c.Importe);              // 240 + 39
        }

        [Fact]
        public void Tarifa_MinimoRangoMasBaratoYRangosMal()
        {
            var rangos = new[] { new RangoPrecio(0m, 30m), new RangoPrecio(5m, 25m) };
            // Two ranges, 30 per kilo from 0 kg and 25 per kilo from 5 kg, plus a 3 kg minimum
            // quantity.
            var tarifa = new TarifaServicio("Lavado", ModoCobro.PorPeso, rangos, cantidadMinima: 3m);

            Assert.Equal(90m, LavanderiaTarifaCalculo.Calcular(1.2m, tarifa).Importe);    // mínimo 3 kg * 30
            Assert.True(LavanderiaTarifaCalculo.Calcular(1.2m, tarifa).AplicoMinimo);
            Assert.Equal(131.25m, LavanderiaTarifaCalculo.Calcular(5.25m, tarifa).Importe); // desde 5 kg: 5.25 * 25
            // A weight of zero gives no charge even though a minimum is set.
            Assert.Equal(0m, LavanderiaTarifaCalculo.Calcular(0m, tarifa).Importe);

            // The only range starts at 1 kg, and Calcular reports MotivoRangosMal for 2 kg even
            // though that weight lies inside it.
            var sinCero = new TarifaServicio("Lavado", ModoCobro.PorPeso, new[] { new RangoPrecio(1m, 30m) });
            Assert.Equal(LavanderiaTarifaCalculo.MotivoRangosMal, LavanderiaTarifaCalculo.Calcular(2m, sinCero).MotivoSinCobro);
        }
    }
}
