using IxriZo.Consultas.Documento;
using IxriZo.Core.Documentos;
using IxriZo.Core.Reportes;
using Xunit;
using Entrada = IxriZo.Core.Reportes.PromedioVentasArticulo.Entrada;

namespace IxriZo.Tests.Core
{
    /// <summary>Reportes: porcentajes de la gráfica que suman 100, promedio de ventas y periodo anterior.</summary>
    public class ReportesTests
    {
        // Job #97: Report and saved-document presentation (column titles/formats, charts, drill-down, folio lookup)
        [Fact]
        public void TajadasSumanCien()
        {
            var t = TajadasPorcentaje.Repartir(new[] { ("A", 1m), ("B", 1m), ("C", 1m) });

            Assert.Equal(new[] { 33.3m, 33.3m, 33.4m }, t.Select(x => x.Porcentaje)); // 333 + 333 + 333 = 999; la milésima al índice mayor
        }

        [Fact]
        public void Tajadas_OtrasYNoPositivos()
        {
            var t = TajadasPorcentaje.Repartir(new[] { ("A", 50m), ("B", 30m), ("C", 15m), ("D", 5m), ("E", -8m) }, tope: 2);

            Assert.Equal(3, t.Count);                          // A, B y Otras; el negativo no cuenta
            Assert.Equal(20m, t[2].Valor);                     // 15 + 5
            Assert.True(t[2].EsOtras);
            Assert.Equal(new[] { 50m, 30m, 20m }, t.Select(x => x.Porcentaje)); // sobre 100
            Assert.Empty(TajadasPorcentaje.Repartir(new[] { ("A", 0m) }));
        }

        // Job #98: Sales analytics: document balances, item sales averages, period comparison, sales goals
        [Fact]
        public void PromedioVentasArticuloPorDia()
        {
            var e = new Entrada { UnidadesVendidas = 12m, UnidadesDevueltas = 2m, ImporteVendido = 110m, ImporteDevuelto = 10m, Tickets = 4, DiasConVenta = 5 };

            var r = PromedioVentasArticulo.Calcular(e, 3, restarDevoluciones: true);

            Assert.Equal(33.33m, r.ImportePorDia);     // (110 - 10) / 3
            Assert.Equal(233.33m, r.ImportePorSemana); // 100/3 * 7 = 233.333 (sin redondear el diario antes)
            Assert.Equal(1014.58m, r.ImportePorMes);   // 100/3 * 30.4375 = 1014.583
            Assert.Equal(2.5m, r.UnidadesPorTicket);   // 10 / 4
            Assert.Equal(10m, r.PrecioPromedio);       // 100 / 10
            Assert.Equal(3, r.DiasConVenta);           // 5 días con venta recortados al periodo de 3
        }

        [Fact]
        public void PeriodoAnteriorDelMismoLargo()
        {
            var (desde, hasta) = PeriodoComparado.Anterior(new DateTime(2024, 6, 12), new DateTime(2024, 6, 9)); // al revés se reordena

            Assert.Equal(new DateTime(2024, 6, 5), desde); // 9–12 jun son 4 días -> 5–8 jun
            Assert.Equal(new DateTime(2024, 6, 8), hasta);
            Assert.Equal(2, PromedioVentasArticulo.DiasDelPeriodo(new DateTime(2024, 3, 1, 23, 0, 0), new DateTime(2024, 3, 2, 1, 0, 0)));
        }

        [Fact]
        public void GraficaPromediadaPromediaOtrosYElPie()
        {
            var filas = new[] { new FilaGrafica("A", null, 10m), new FilaGrafica("A", null, 20m), new FilaGrafica("B", null, 30m), new FilaGrafica("C", null, 60m) };
            var plan = GraficaResultados.Planear(filas, NaturalezaDato.Texto, promedia: true, tope: 2);

            Assert.Equal(20m, plan.Puntos[1].Valor);   // «Otros» = B y A: (30 + 10 + 20) / 3
            Assert.Equal(30m, plan.Total);             // 120 / 4 renglones
        }

        [Fact]
        public void AlicuotaEsPorcentaje()
        {
            Assert.Equal(NaturalezaDato.Porcentaje, FormatoColumna.Detectar("Alicuota", typeof(decimal)));
            Assert.NotEqual(NaturalezaDato.Porcentaje, FormatoColumna.Detectar("IepsTasaOCuota", typeof(decimal))); // puede ser cuota fija
        }

        // «Reporte por documento» lee las partidas del pedido donde PedidosService las escribe; en una base
        // nueva están DetailPedidos (MainScript) y PedidosDetalle (catálogo), y va la primera
        [Fact]
        public void PartidasDelPedidoDondeSeEscriben()
        {
            var pedido = CatalogoDocumentos.Todos.Single(t => t.Clave == "Pedido");
            Assert.Equal(new[] { "DetailPedidos", "DetallePedidos", "PedidosDetalle" }, pedido.TablasPartidas);
            var tablas = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
                { ["PedidosDetalle"] = new(), ["DetailPedidos"] = new() };
            var esq = (EsquemaDocumentos)Activator.CreateInstance(typeof(EsquemaDocumentos),
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { tablas }, null);
            Assert.Equal("DetailPedidos", esq.TablaDe(pedido.TablasPartidas));
        }
    }
}
