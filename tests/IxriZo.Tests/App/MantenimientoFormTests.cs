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

        // Job: ADM-36 Maintenance tools (FrmDepuracionSistema): sin módulo marcado no se cuenta ni se borra, y los CFDI no se ofrecen
        [Fact]
        public void DepuracionPideUnModuloYNoOfreceLosCfdi()
        {
            using var frm = Ventanas.Mostrar(new FrmDepuracionSistema());
            var lista = Ventanas.Campo<DevExpress.XtraEditors.CheckedListBoxControl>(frm, "_lstModulos");
            Assert.Equal(DepuracionCatalogo.Modulos.Where(m => !m.Fiscal).Select(m => m.Clave), lista.Items.Select(i => i.Value));
            Assert.Equal(new[] { "Cierre y depuración: Marque al menos un módulo." }, Ventanas.Avisos(() => Ventanas.Llamar(frm, "Ejecutar")));
        }
    }
}
