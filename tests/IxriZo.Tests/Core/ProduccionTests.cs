using IxriZo.Core.Produccion;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Producción: explosión de receta con merma y costo de la orden.</summary>
    public class ProduccionTests
    {
        // Job #75: Production orders: recipe explosion, costing, WIP, state, recipe versions, entry
        [Fact]
        public void ExplosionRecetaConSubreceta()
        {
            var sub = new RecetaNodo(2m, new[] { new InsumoReceta(1, 1m, 0m), new InsumoReceta(2, 3m, 50m) }, Array.Empty<SubReceta>());
            var raiz = new RecetaNodo(10m, new[] { new InsumoReceta(1, 2m, 20m) }, new[] { new SubReceta(4m, 0m, sub) });

            var r = ProduccionCalculo.ExplotarArbol(raiz, 25m);

            // factor 25/10 = 2.5; art 1 directo 2*2.5/0.8 = 6.25; sub-receta 4*2.5 = 10 -> factor 10/2 = 5
            Assert.Equal(11.25m, r.Single(x => x.IdArticulo == 1).CantidadRequerida); // 6.25 + 1*5
            Assert.Equal(30m, r.Single(x => x.IdArticulo == 2).CantidadRequerida);    // 3*5/0.5
        }

        [Fact]
        public void CostoProduccion_SubproductoBajaSoloElUnitario_YErrores()
        {
            var c = ProduccionCalculo.CalcularCosto(1000m, 300m, 200m, 50m, 100m);

            Assert.Equal(1500m, c.Total);        // 1000 + 300 + 200, bruto
            Assert.Equal(28m, c.CostoUnitario);  // (1500 - 100) / 50
            Assert.Equal(0m, ProduccionCalculo.CalcularCosto(10m, 0m, 0m, 0m).CostoUnitario); // sin cantidad no divide
            Assert.Throws<ArgumentOutOfRangeException>(() => ProduccionCalculo.CalcularCosto(-1m, 0m, 0m, 1m));
            Assert.Throws<ArgumentOutOfRangeException>(() => ProduccionCalculo.ExplotarReceta(new[] { new InsumoReceta(1, 1m, 100m) }, 1m, 1m)); // merma 100%
        }
    }
}
