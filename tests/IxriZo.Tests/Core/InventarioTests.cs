using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Inventario;
using Xunit;
using Capa = IxriZo.Core.Inventario.ConsumoFifoCalc.CapaConId;

namespace IxriZo.Tests.Core
{
    /// <summary>Inventario: lotes y caducidad en salidas, costeo, conteos, resurtido, recetas, rollos y reversas.</summary>
    public class InventarioTests
    {
        private static readonly DateTime Hoy = new DateTime(2026, 1, 15);

        // Por fecha de caducidad: el 1 ya venció; el 2 vence primero entre los vigentes.
        private static readonly LoteParaSalida[] Lotes =
        {
            new LoteParaSalida(1, "L1", new DateTime(2026, 1, 10), "", 5m),
            new LoteParaSalida(2, "L2", new DateTime(2026, 2, 1), "", 4m),
            new LoteParaSalida(3, "L3", new DateTime(2026, 5, 1), "", 10m),
        };

        private static List<LoteParaSalida> ParaVenta()
            => LoteCaducado.OrdenarParaSalida(Lotes, l => l.FechaCaducidad, l => l.Estado, Hoy, TipoSalidaLote.Venta);

        // Job #57: Stock-out guard and lot/expiry allocation on warehouse exits
        [Fact]
        public void SalidaPorLotes_PrimeroLaCaducidadMasProximaVigente()
        {
            var plan = LoteCaducado.Planear(ParaVenta(), 10m, Hoy, TipoSalidaLote.Venta);

            // L2 (vence el 1 de febrero) se agota primero y L3 completa; el L1 vencido no se toca.
            Assert.Equal(new[] { (2, 4m), (3, 6m) }, plan.Tomas.Select(t => (t.IdLote, t.Cantidad)));
            Assert.Equal(0m, plan.DeCaducados);
            Assert.Equal(0m, plan.Faltante);
            Assert.False(plan.RequiereAutorizacion);
        }

        [Fact]
        public void SalidaPorLotes_VencidosSoloConAutorizacion()
        {
            // pide 16: 14 vigentes, faltan 2 que sólo hay en el lote vencido; se autorizó 1.
            var plan = LoteCaducado.Planear(ParaVenta(), 16m, Hoy, TipoSalidaLote.Venta, caducadoAutorizado: 1m);
            Assert.Equal(1m, plan.DeCaducados);
            Assert.Equal(1m, plan.CaducadoSinTomar);
            Assert.True(plan.RequiereAutorizacion);
            Assert.Equal(1m, plan.Faltante);             // 16 - 15

            // Una merma no exige vigencia: toma en el orden dado, vencido incluido.
            var merma = LoteCaducado.Planear(Lotes, 7m, Hoy, TipoSalidaLote.Merma);
            Assert.Equal(new[] { (1, 5m), (2, 2m) }, merma.Tomas.Select(t => (t.IdLote, t.Cantidad)));

            Assert.Empty(LoteCaducado.Planear(Lotes, -3m, Hoy, TipoSalidaLote.Venta).Tomas);   // cantidad negativa
            Assert.True(LoteCaducado.EstaCaducado(new DateTime(2026, 3, 1), "caducado", Hoy)); // por estado
            Assert.False(LoteCaducado.EstaCaducado(Hoy, "", Hoy));                              // vence hoy: vigente
        }

        // Job #58: Inventory costing, valuation and kardex
        [Fact]
        public void CostoPromedioPonderado()
        {
            var p = CostoPromedioEntrada.Calcular(MetodoCostoPromedio.Ponderado, 5m, 3, 10m, 5m, 8m);

            Assert.Equal(6m, p.Promedio);                 // (10*5 + 5*8) / 15
            Assert.Equal(4, p.NumCostos);
        }

        [Fact]
        public void Costeo_CasosLimiteYFifo()
        {
            Assert.Equal(5m, CostoPromedioEntrada.Calcular(MetodoCostoPromedio.Ponderado, 5m, 3, 10m, 5m, 0m).Promedio);   // sin costo: no se mueve
            Assert.Equal(8m, CostoPromedioEntrada.Calcular(MetodoCostoPromedio.Ponderado, 5m, 3, -4m, 5m, 8m).Promedio);   // existencia negativa = 0
            Assert.Equal(11m, CostoPromedioEntrada.Calcular(MetodoCostoPromedio.Simple, 10m, 2, 100m, 1m, 13m).Promedio);  // (20 + 13) / 3

            var capas = new[] { new CapaCosto(2m, 10m), new CapaCosto(3m, 5m) };
            Assert.Equal(26m, CapasCostoCalc.CostoSalidaFifo(capas, 12m));  // 10*2 + 2*3
            Assert.Equal(19m, CapasCostoCalc.ValorPeps(capas, 7m));         // quedan las nuevas: 5*3 + 2*2

            var plan = ConsumoFifoCalc.Planear(new[] { new Capa(1, 2m, 10m), new Capa(2, 3m, 0m), new Capa(3, 4m, 5m) }, 20m);
            Assert.True(plan.Incompleto);                 // sólo hay 15
            Assert.Equal(40m, plan.CostoTotal);           // 10*2 + 5*4
            Assert.Equal(2.6667m, plan.CostoUnitario);    // 40 / 15
            Assert.Equal(new[] { (3, 5m), (1, 2m) },
                ConsumoFifoCalc.PlanearDevolucion(plan.Consumos, 7m).Select(c => (c.IdCapa, c.Cantidad))); // se deshace lo último primero
        }

        // Job #59: Physical and cycle counts (scan counting, double count, reconciliation)
        [Fact]
        public void ConteoConciliadoConLasVentasDelLapso()
        {
            // Al capturar había 10, ahora 7 (se vendieron 3 durante el conteo); se contaron 9.
            var a = ConteoConciliacion.Calcular(9m, 10m, 7m, conciliar: true);

            Assert.Equal(-3m, a.MovimientosLapso);
            Assert.Equal(6m, a.ExistenciaObjetivo);       // 9 - 3
            Assert.Equal(-1m, a.Delta);                   // 6 - 7: sale 1
            Assert.Equal(2m, ConteoConciliacion.Calcular(9m, 10m, 7m, conciliar: false).Delta);   // 9 - 7
            Assert.True(ConteoConciliacion.ParseConciliar(null));
            Assert.False(ConteoConciliacion.ParseConciliar(" off "));
        }

        // Job #60: Transfers between warehouses and replenishment
        [Fact]
        public void SugerenciaDeResurtido()
        {
            var s = SugerenciaResurtido.Calcular(2m, 5m, 20m, yaPedido: 1m);

            Assert.True(s.Hay);
            Assert.Equal(17m, s.Cantidad);                // 20 - (2 + 1)
            Assert.False(SugerenciaResurtido.Calcular(4m, 5m, 20m, enCamino: 3m).Hay);   // 7 > mínimo 5
            Assert.Equal(15m, SugerenciaResurtido.Calcular(5m, 5m, 20m).Cantidad);        // justo en el mínimo sí se pide
            Assert.Equal(22m, SugerenciaResurtido.Calcular(-2m, 5m, 20m, enCamino: -4m).Cantidad); // negativo en camino = 0
            Assert.False(SugerenciaResurtido.Calcular(0m, 5m, 0m).Hay);                  // sin máximo
        }

        // Job #61: Recipes, generic items and theoretical stock
        [Fact]
        public void ExplosionDeReceta()
        {
            // Torta (1) = 1 pan (2) + 0.5 de relleno (3); relleno = 0.2 kg jamón (4) + 0.1 kg queso (5); el pan es insumo.
            var catalogo = new Dictionary<int, ArticuloReceta>
            {
                [1] = new ArticuloReceta(1, true, false, 1m, 1m),
                [2] = new ArticuloReceta(2, false, false, 1m, 1m),
                [3] = new ArticuloReceta(3, true, false, 1m, 1m),
                [4] = new ArticuloReceta(4, false, false, 1m, 1m),
                [5] = new ArticuloReceta(5, false, false, 1m, 1m),
            };
            var componentes = new Dictionary<int, IReadOnlyList<ComponenteReceta>>
            {
                [1] = new[] { new ComponenteReceta(1, 2, 1m), new ComponenteReceta(1, 3, 0.5m) },
                [3] = new[] { new ComponenteReceta(3, 4, 0.2m), new ComponenteReceta(3, 5, 0.1m), new ComponenteReceta(3, 2, 0.25m) },
            };

            var plan = RecetaExplosion.Explotar(1, 4m, catalogo, componentes);

            Assert.True(plan.Exploto);
            // pan: 4*1 + 4*0.5*0.25 = 4.5; jamón 4*0.5*0.2 = 0.4; queso 4*0.5*0.1 = 0.2
            Assert.Equal(new[] { (2, 4.5m), (4, 0.4m), (5, 0.2m) }, plan.Consumos.Select(c => (c.IdArticulo, c.Cantidad)));
        }

        [Fact]
        public void Receta_CicloYConsumoBajoLaPrecision()
        {
            var catalogo = new Dictionary<int, ArticuloReceta>
            {
                [1] = new ArticuloReceta(1, true, false, 1m, 1m),
                [2] = new ArticuloReceta(2, true, false, 1m, 1m),
                [3] = new ArticuloReceta(3, false, false, 1m, 1m),
            };
            var componentes = new Dictionary<int, IReadOnlyList<ComponenteReceta>>
            {
                [1] = new[] { new ComponenteReceta(1, 2, 2m), new ComponenteReceta(1, 3, 0.00001m) },
                [2] = new[] { new ComponenteReceta(2, 1, 1m) },   // el 2 vuelve a pedir al 1
            };

            var plan = RecetaExplosion.Explotar(1, 1m, catalogo, componentes);

            Assert.True(plan.HuboCiclo);
            Assert.Equal(new[] { (1, 2m), (3, 0.0001m) }, plan.Consumos.Select(c => (c.IdArticulo, c.Cantidad))); // 0.00001 sube a 0.0001
        }

        // Job #62: Items sold by the metre from rolls (cut plan, roll capture, roll barcode)
        [Fact]
        public void CodigoDeRolloEan13()
        {
            // cuerpo 27 00042 00123: 2+21+0+0+0+12+2+0+0+3+2+9 = 51 -> verificador 9
            var codigo = CodigoRollo.FormatearEan13("ART42", 123);

            Assert.Equal("2700042001239", codigo);
            var leido = CodigoRollo.Leer(codigo);
            Assert.True(leido.EsRollo);
            Assert.Equal("42", leido.ClaveArticulo);
            Assert.Equal(123, leido.IdLote);
        }

        [Fact]
        public void CodigoDeRollo_RechazosYCode128()
        {
            Assert.Equal('1', CodigoRollo.DigitoVerificadorEan13("400638133393"));   // suma 89
            Assert.False(CodigoRollo.Leer("2700042001238").EsRollo);                  // verificador equivocado
            Assert.Equal("", CodigoRollo.FormatearEan13("ART42", 100000));            // no cabe en 5 dígitos
            Assert.Equal("RLLTELA-A*57", CodigoRollo.FormatearCode128("TELA*A", 57));
            Assert.Equal(57, CodigoRollo.Leer("RLLTELA-A*57").IdLote);
            Assert.True(CodigoRollo.ClaveCoincide("34567", "ART1234567"));            // últimos 5 dígitos
        }

        [Fact]
        public void ClaveDeRolloCortaNoCoincideConOtraQueTermineIgual()
        {
            Assert.False(CodigoRollo.ClaveCoincide("ART1", "ART21"));   // el 1 no es el 21
            Assert.True(CodigoRollo.ClaveCoincide("42", "ART100042"));  // del EAN-13 "00042" se lee "42"
        }

        [Fact]
        public void EtiquetaConPrefijoEanDeUnDigitoNoSeLee()
        {
            Assert.False(CodigoRollo.Leer("200042001230", "2").EsRollo);   // 12 dígitos: no es un EAN-13
        }

        // Job #63: Inventory movement correction, import, reversal and size split
        [Fact]
        public void ReversaDeVentaCancelada()
        {
            var ledger = new[]
            {
                new MovimientoLedger('S', "NotaVenta", 1, 1, 3m),
                new MovimientoLedger('D', "Devolucion", 1, 1, 1m),        // ya regresó 1
                new MovimientoLedger('t', "V", 2, 1, 5m, idArticuloTalla: 7),
                new MovimientoLedger('S', "Compra", 3, 1, 9m),            // de otro documento
                new MovimientoLedger('S', "NotaVenta", 4, 1, 2m),
                new MovimientoLedger('D', "NotaVenta", 4, 1, 2m),         // se netea a cero
            };

            var lineas = ReversaInventarioPlan.Planear(ledger, "notaventa");

            Assert.Equal(new[] { (1, 2m, (int?)null), (2, 5m, (int?)7) }, lineas.Select(l => (l.IdArticulo, l.Cantidad, l.IdArticuloTalla)));
            Assert.All(lineas, l => Assert.True(l.EsEntrada));
        }

        [Fact]
        public void Reversa_RepartoParcial()
        {
            var pendientes = new[]
            {
                new ReversaLinea(1, 1, null, 2m, 4m),
                new ReversaLinea(1, 2, null, 5m, 10m),
                new ReversaLinea(2, 1, null, 9m, 0m),
            };

            var r = ReversaInventarioPlan.Repartir(pendientes, 1, 4m);

            Assert.Equal(new[] { (1, 2m, 4m), (2, 2m, 4m) }, r.Select(l => (l.IdAlmacen, l.Cantidad, l.CantidadAuxiliar))); // aux 10*2/5 = 4
            Assert.Empty(ReversaInventarioPlan.Repartir(pendientes, 1, 0m));
            Assert.Equal(0m, ReversaInventarioPlan.Disponible(3m, 5m));   // reingresado de más: nada disponible
        }
    }
}
