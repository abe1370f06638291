using IxriZo.Core.Estacionamiento;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Estacionamiento: cobro por escalera de tramos, tolerancia, mínimo, máximo, tope diario y boleto extraviado.</summary>
    public class EstacionamientoTests
    {
        private static readonly DateTime Entrada = new DateTime(2024, 5, 10, 12, 0, 0);

        private static decimal Cobro(TarifaEstacionamiento t, double minutos, bool extraviado = false) =>
            EstacionamientoTarifaCalculo.Calcular(Entrada, Entrada.AddMinutes(minutos), t, extraviado).Importe;

        // Job #85: Parking fee calculation
        [Fact]
        public void CobroEstacionamientoEscalera()
        {
            var tarifa = new TarifaEstacionamiento(new[] { new TramoTarifa(0, 60, 20m), new TramoTarifa(60, 15, 6m) });

            var c = EstacionamientoTarifaCalculo.Calcular(Entrada, Entrada.AddMinutes(100.9), tarifa);

            Assert.Equal(100, c.MinutosTranscurridos); // piso de 100.9
            Assert.Equal(38m, c.Importe);              // 1 h = 20; 40 min en fracciones de 15 -> 3 iniciadas * 6 = 18
            Assert.Equal(105, c.MinutosCobrados);      // 60 + 3 * 15
            Assert.Equal(2, c.Renglones.Count);
        }

        [Theory]
        [InlineData(65, 20)]  // 5 min de sobra caben en la tolerancia
        [InlineData(66, 40)]  // 6 min abren la segunda hora
        [InlineData(4, 20)]   // sin fracción completa la tolerancia no perdona: se cobra 1
        [InlineData(0, 0)]    // sin tiempo no hay cobro
        public void FraccionIniciadaConTolerancia(double minutos, decimal importe)
        {
            Assert.Equal(importe, Cobro(TarifaEstacionamiento.UnTramo(20m, 60, toleranciaMinutos: 5), minutos));
        }

        [Fact]
        public void MinimoMaximoYExacto()
        {
            Assert.Equal(40m, Cobro(TarifaEstacionamiento.UnTramo(20m, 60, minutosMinimo: 120), 30));  // mínimo 2 h
            Assert.Equal(60m, Cobro(TarifaEstacionamiento.UnTramo(20m, 60, minutosMaximo: 180), 600)); // techo 3 h
            Assert.Equal(30m, Cobro(TarifaEstacionamiento.UnTramo(20m, 60, modo: ModoRedondeo.Exacto), 90)); // 1.5 * 20
            Assert.Equal(0m, Cobro(TarifaEstacionamiento.UnTramo(20m, 60), -10));                      // salida antes de la entrada
        }

        [Fact]
        public void TopeDiarioSeAplicaPorDia()
        {
            var tarifa = new TarifaEstacionamiento(new[] { new TramoTarifa(0, 60, 20m) }, topeDiario: 100m);
            var noche = new DateTime(2024, 5, 10, 20, 0, 0);

            Assert.Equal(100m, Cobro(tarifa, 600)); // 10 h * 20 = 200 en un día -> tope 100
            // 20:00 a 04:00: 4 h el primer día (80) y 4 h el segundo (80), ninguno pasa del tope
            Assert.Equal(160m, EstacionamientoTarifaCalculo.Calcular(noche, noche.AddHours(8), tarifa).Importe);
        }

        [Theory]
        [InlineData(ModoBoletoExtraviado.Mayor, 100, 150)]          // max(38, 150)
        [InlineData(ModoBoletoExtraviado.TiempoMasCargo, 100, 188)] // 38 + 150
        [InlineData(ModoBoletoExtraviado.TarifaFija, 0, 150)]       // sin tiempo, solo el cargo
        public void BoletoExtraviado(ModoBoletoExtraviado modo, double minutos, decimal importe)
        {
            var tarifa = new TarifaEstacionamiento(new[] { new TramoTarifa(0, 60, 20m), new TramoTarifa(60, 15, 6m) },
                importeBoletoExtraviado: 150m, modoExtraviado: modo);

            Assert.Equal(importe, Cobro(tarifa, minutos, extraviado: true));
        }
    }
}
