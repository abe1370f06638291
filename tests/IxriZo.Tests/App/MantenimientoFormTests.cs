using System;
using System.Linq;
using IxriZo.Mantenimiento;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Mantenimiento: cierre y depuración de periodos.</summary>
    public class MantenimientoFormTests
    {
        // Job: ADM-36 Maintenance tools (period close and data purge): lo anterior al corte se vuelve una apertura y el saldo no cambia
        [Fact]
        public void CierreJuntaLoAnteriorEnUnaAperturaSinCambiarElSaldo()
        {
            var corte = new DateTime(2024, 1, 1);
            var movs = new[]
            {
                new MovArrastre { Fecha = corte.AddDays(-10), Efecto = 100m },
                new MovArrastre { Fecha = corte.AddDays(-1), Efecto = -30m },
                new MovArrastre { Fecha = corte, Efecto = 20m },
            };
            var quedan = CierreArrastreCalculo.AplicarCierre(movs, corte);
            Assert.Equal(new[] { 70m, 20m }, quedan.Select(m => m.Efecto));
            Assert.True(quedan[0].EsApertura && quedan[0].Fecha == corte);
            Assert.Equal(CierreArrastreCalculo.SaldoTotal(movs), CierreArrastreCalculo.SaldoTotal(quedan));
            Assert.True(CierreArrastreCalculo.AperturaSobrevive(quedan[0], corte));
            Assert.False(CierreArrastreCalculo.AperturaSobrevive(quedan[0], corte.AddDays(1)));
        }
    }
}
