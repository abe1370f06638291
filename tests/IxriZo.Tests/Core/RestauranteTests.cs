using IxriZo.Core.Inventario;
using IxriZo.Core.Restaurante;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Restaurante: cuenta por comensal, tiempo de mesa, cocina, propinas y costo de modificadores.</summary>
    public class RestauranteTests
    {
        private static readonly DateTime Inicio = new DateTime(2024, 5, 10, 12, 0, 0);

        // Job #71: Restaurant tabs: tables, waiters, store scope, split bill, line edits, time charge
        [Fact]
        public void CuentaDivididaPorComensal()
        {
            var lineas = new[] { (1, 11, 60m), (2, 12, 40m), (0, 13, 100m) };

            var partes = ComensalesComanda.Repartir(lineas, RepartoCentro.ProporcionalAlConsumo, null);

            Assert.Equal(120m, partes.Single(p => p.Lugar == 1).Total); // 60 propio + 100 * 60/100
            Assert.Equal(80m, partes.Single(p => p.Lugar == 2).Total);  // 40 propio + resto 100 - 60
        }

        [Fact]
        public void CentroEnPartesIguales_ElUltimoTomaElCentavo()
        {
            var lineas = new[] { (1, 1, 10m), (2, 2, 10m), (3, 3, 10m), (0, 4, 100m) };

            var partes = ComensalesComanda.Repartir(lineas);

            Assert.Equal(new[] { 33.33m, 33.33m, 33.34m }, partes.Select(p => p.Compartido)); // 100/3 y el resto al último
        }

        [Theory]
        [InlineData(125, 0, 100)]  // 2 h 05: el excedente de 5 min cae en la tolerancia de 10 -> 2 fracciones * 50
        [InlineData(135, 0, 150)]  // 2 h 15: abre tercera fracción -> 3 * 50
        [InlineData(25, 60, 50)]   // 25 min con mínimo de 60 -> 1 fracción * 50
        public void TiempoMesa_FraccionIniciadaToleranciaYMinimo(int minutos, int minimo, decimal importe)
        {
            var tarifa = new TarifaTiempo(50m, 60, minimo, toleranciaMinutos: 10);

            var c = TiempoMesaCalculo.Calcular(Inicio, Inicio.AddMinutes(minutos), tarifa);

            Assert.Equal(importe, c.Importe);
        }

        [Fact]
        public void TiempoMesa_ExactoYFinAnterior()
        {
            var exacto = new TarifaTiempo(50m, 60, modo: ModoRedondeoTiempo.Exacto);

            Assert.Equal(104.15m, TiempoMesaCalculo.Calcular(Inicio, Inicio.AddMinutes(125), exacto).Importe); // 125/60 = 2.083 * 50
            Assert.False(TiempoMesaCalculo.Calcular(Inicio, Inicio.AddMinutes(-5), exacto).HayCobro);
        }

        // Job #72: Kitchen routing, kitchen paper and course timing
        [Fact]
        public void SemaforoPreparacionCocina()
        {
            var meta = new MetaPreparacion(10, 20);

            var tarde = SlaPreparacion.Calcular(Inicio, Inicio.AddMinutes(21.9), Inicio, meta);

            Assert.Equal(SemaforoPreparacion.Mala, tarde.Semaforo); // 21 min (piso) > 20
            Assert.Equal(1, tarde.MinutosRetraso);                  // 21 - 20
            Assert.Equal(SemaforoPreparacion.Atencion, SlaPreparacion.Calcular(Inicio, Inicio.AddMinutes(20), Inicio, meta).Semaforo); // 20 es inclusivo
            Assert.Equal(720, SlaPreparacion.Calcular(Inicio, null, Inicio.AddMinutes(800), meta).Minutos);  // tope 720
        }

        // Job #73: Tips split and waiter sales report
        [Fact]
        public void RepartoPropinaPorPuesto()
        {
            var presentes = new[]
            {
                new RepartoPropinaCalculo.Presente(1, 10), new RepartoPropinaCalculo.Presente(2, 10), new RepartoPropinaCalculo.Presente(3, 10),
                new RepartoPropinaCalculo.Presente(4, 20),
            };
            var reglas = new[] { new RepartoPropinaCalculo.ReglaPuesto(10, 60m), new RepartoPropinaCalculo.ReglaPuesto(20, 30m) };

            var r = RepartoPropinaCalculo.Calcular(100m, RepartoPropinaCalculo.ModoPorPuesto, presentes, reglas);

            // puesto 10: 60 entre 3 = 20 c/u; puesto 20: 30; sobran 100 - 90 = 10
            Assert.Equal(new[] { 20m, 20m, 20m, 30m }, r.Importes.Select(i => i.Importe));
            Assert.Equal(10m, r.SinRepartir);
        }

        [Fact]
        public void RepartoPropinaPorPuestoConPorcentajesSobreCienNoRebasaLaPropina()
        {
            var presentes = new[] { new RepartoPropinaCalculo.Presente(1, 10), new RepartoPropinaCalculo.Presente(2, 20), new RepartoPropinaCalculo.Presente(3, 30) };
            var reglas = new[] { new RepartoPropinaCalculo.ReglaPuesto(10, 80m), new RepartoPropinaCalculo.ReglaPuesto(20, 60m), new RepartoPropinaCalculo.ReglaPuesto(30, 20m) };

            var r = RepartoPropinaCalculo.Calcular(100m, RepartoPropinaCalculo.ModoPorPuesto, presentes, reglas);

            // 80 + 60 + 20 = 160: el puesto 20 solo recibe lo que queda (20), no 60
            Assert.Equal(new[] { 80m, 20m }, r.Importes.Select(i => i.Importe));
        }

        [Fact]
        public void Propina_IgualitariaAlPisoYSugeridaConMinimo()
        {
            var presentes = new[] { new RepartoPropinaCalculo.Presente(1, null), new RepartoPropinaCalculo.Presente(2, null), new RepartoPropinaCalculo.Presente(3, null) };
            var r = RepartoPropinaCalculo.Calcular(100m, "Igualitario", presentes);
            Assert.Equal(new[] { 33.33m, 33.33m, 33.34m }, r.Importes.Select(i => i.Importe)); // al piso, resto al último

            var global = new PropinaEntrada { Modo = ModoPropina.Global, PorcentajeGlobal = 10m, Total = 345.55m, Comensales = 4, MinimoComensales = 4 };
            Assert.Equal(34.56m, PropinaSugerida.Calcular(global));                               // 345.55 * 10% = 34.555 -> 34.56
            Assert.Equal(0m, PropinaSugerida.Calcular(global with { Comensales = 3 }));           // bajo el mínimo de comensales
        }

        // Job #74: Restaurant screen, menu and channels (layout, touch menu, modifiers, heat map, options)
        [Fact]
        public void CostoModificadoresPlatillo()
        {
            var mods = new[]
            {
                new ModificadorCosteado(false, 0.5m, new CostoSnapshot(20m, 0m, 0m)),   // extra; promedio y PEPS caen al último (20)
                new ModificadorCosteado(true, -0.2m, new CostoSnapshot(10m, 50m, 40m)), // quita; el signo lo da Quita
            };

            var (ultimo, promedio, peps) = CostoModificadores.DeltaPorPieza(mods);

            Assert.Equal(8m, ultimo);    // 0.5*20 - 0.2*10
            Assert.Equal(0m, promedio);  // 0.5*20 - 0.2*50
            Assert.Equal(2m, peps);      // 0.5*20 - 0.2*40
            Assert.Equal(0m, CostoModificadores.Ajustar(30m, -45m)); // nunca negativo
        }
    }
}
