using IxriZo.Core.Configuracion;
using Xunit;
using Fila = IxriZo.Core.Configuracion.AlcanceConfiguracion.Fila;
using Origen = IxriZo.Core.Configuracion.AlcanceConfiguracion.Origen;

namespace IxriZo.Tests.Core
{
    /// <summary>Configuración: valor efectivo por caja/tienda/global y hora de la caja contra la base.</summary>
    public class ConfiguracionTests
    {
        private static readonly Dictionary<string, string> Base = new Dictionary<string, string> { ["IMPRIME_TICKET"] = "SI" };

        // Job #92: Configuration values: scope resolution (register/store/global), moved and secret keys
        [Fact]
        public void ValorEfectivoPorAlcance()
        {
            var filas = new[]
            {
                new Fila(1, "Imprime_Ticket", "NO", null, null),
                new Fila(2, "IMPRIME_TICKET", "TIENDA", 5, null),
                new Fila(3, "IMPRIME_TICKET", "CAJA", 5, 9),
                new Fila(4, "IMPRIME_TICKET", "TIENDA-NUEVA", 5, null), // duplicado: gana el Id mayor
            };

            Assert.Equal("CAJA", AlcanceConfiguracion.Resolver("IMPRIME_TICKET", filas, Base, 5, 9).Valor);
            Assert.Equal("TIENDA-NUEVA", AlcanceConfiguracion.Resolver("IMPRIME_TICKET", filas, Base, 5, 8).Valor);
            Assert.Equal(Origen.TodasLasCajas, AlcanceConfiguracion.Resolver("imprime_ticket", filas, Base, 0, 0).Origen); // 0 = sin tienda ni caja
        }

        [Fact]
        public void Alcance_FilaNulaCaeALaBase()
        {
            var r = AlcanceConfiguracion.Resolver("IMPRIME_TICKET", new[] { new Fila(7, "IMPRIME_TICKET", null, null, 9) }, Base, null, 9);

            Assert.Equal("SI", r.Valor);
            Assert.Equal(Origen.Base, r.Origen);
            Assert.Equal(7, r.IdFila);
            Assert.Equal(Origen.SinCapturar, AlcanceConfiguracion.Resolver("OTRA", Array.Empty<Fila>(), Base, null, null).Origen);
        }

        // Job #93: Register context and startup (store/warehouse check, ini migration, time zone, clock drift)
        [Fact]
        public void HoraDeLaCajaContraLaBase()
        {
            // servidor en UTC (0) con «Servidor Azure» -6 h: la base fecha con -360, la caja con -353 -> al cuarto -360
            Assert.Equal(HoraCajaBase.Caso.Coinciden, HoraCajaBase.Evaluar(0, true, -6, -353, false).Caso);
            Assert.Equal(HoraCajaBase.Caso.FaltaServidorAzure, HoraCajaBase.Evaluar(0, false, 0, -360, false).Caso);
            Assert.Equal(HoraCajaBase.Caso.SobraServidorAzure, HoraCajaBase.Evaluar(-360, true, -6, -360, false).Caso); // -720 ≠ -360
            Assert.Equal(HoraCajaBase.Caso.SinLeer, HoraCajaBase.Evaluar(null, true, -6, -360, false).Caso);
        }
    }
}
