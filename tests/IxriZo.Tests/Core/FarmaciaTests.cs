using IxriZo.Core.Farmacia;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Farmacia: surtido de recetas, vigencia y tope de controlados.</summary>
    public class FarmaciaTests
    {
        private static readonly SurtidoReceta.RecetaGuardada Receta =
            new SurtidoReceta.RecetaGuardada(1, new DateTime(2024, 5, 1), null, "SURTIDA_PARCIAL", 3, 1, false);
        private static readonly SurtidoReceta.LineaGuardada[] Guardadas = { new SurtidoReceta.LineaGuardada(10, 5, 30m, 10m, 30, false) };

        private static SurtidoReceta.Plan Surtir(decimal cantidad, DateTime hoy) =>
            SurtidoReceta.Planear(Receta, Guardadas, new[] { new SurtidoReceta.Pedido(5, cantidad, null, null, false, null, "Amoxicilina") },
                default, 30, 3, hoy);

        // Job #84: Pharmacy prescriptions and controlled drugs
        [Fact]
        public void SurtidoRestanteDeReceta()
        {
            var plan = Surtir(20m, new DateTime(2024, 5, 10));

            Assert.True(plan.Permitido);
            Assert.Equal(0m, plan.Lineas.Single().Pendiente);                 // 30 recetado - (10 + 20)
            Assert.Equal(SurtidoReceta.RecetaSurtida, plan.EstadoReceta);
            Assert.Equal(2, plan.NumeroSurtido);
        }

        [Fact]
        public void Surtido_ExcedeRecetadoYVigencia()
        {
            Assert.False(Surtir(21m, new DateTime(2024, 5, 10)).Permitido);   // quedan 20
            Assert.True(Surtir(5m, new DateTime(2024, 5, 31)).Permitido);     // 1 de mayo + 30 días: el día del vencimiento aún surte
            Assert.False(Surtir(5m, new DateTime(2024, 6, 1)).Permitido);
        }

        [Fact]
        public void Controlado_TopeDeUnidades()
        {
            Assert.Equal(2, ReglaRecetaControlado.TopeUnidades(0, 2));        // 0 en el artículo cae a la clasificación
            Assert.Null(ReglaRecetaControlado.RevisarUnidades(5m, 5));        // el tope mismo pasa
            Assert.NotNull(ReglaRecetaControlado.RevisarUnidades(5.5m, 5));
            Assert.NotNull(ReglaRecetaControlado.RevisarSurtidos(2, 0, true)); // tipo con 0 surtidos permite 1
        }
    }
}
