using System;
using System.Reflection;
using DevExpress.XtraEditors;
using IxriZo.Produccion;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Producción: órdenes, etapas, planeación y reportes.</summary>
    public class ProduccionFormTests
    {
        // Job: PRD-01 Production orders, by-products (FrmSubproductosOrden): sin cantidad no se agrega
        [Fact]
        public void SubproductoPideCantidad()
        {
            using var frm = new FrmSubproductosOrden(5, "OP-5");
            Poner(frm, "_cargado", true);
            Poner(frm, "_idArticulo", 12);
            Campo<SpinEdit>(frm, "spnCantidad").Value = 0;
            var avisos = Avisos(() => Llamar(frm, "Agregar"));
            Assert.Equal(new[] { "Subproductos y coproductos: Capture la cantidad: debe ser mayor que cero." }, avisos);
        }

        // Job: PRD-02 Recipes/BOM, work centres, stages (FrmEtapasProduccion): la etapa pide nombre
        [Fact]
        public void EtapaPideNombre()
        {
            using var frm = new FrmEtapasProduccion();
            Poner(frm, "_catalogoLeido", true);
            Campo<TextEdit>(frm, "txtNombre").Text = "   ";
            var avisos = Avisos(() => Llamar(frm, "Guardar"));
            Assert.Equal(new[] { "Etapas de producción: Escriba el nombre de la etapa." }, avisos);
        }

        // Job: PRD-02 Recipes/BOM (RecetasProduccionService): renglones vacíos o en cero no cuentan como insumo,
        // así la versión activa no se cambia por una sin insumos
        [Fact]
        public void RecetaSinInsumosValidosNoSeGuarda()
        {
            var cab = new RecetasProduccionService.RecetaCabecera { IdArticuloPT = 7, RendimientoBase = 1m };
            cab.Lineas.Add(new RecetasProduccionService.RecetaLinea { IdArticuloInsumo = 0, Cantidad = 2m });
            cab.Lineas.Add(new RecetasProduccionService.RecetaLinea { IdArticuloInsumo = 15, Cantidad = 0m });
            var ex = Assert.Throws<RecetasProduccionService.RecetaInvalidaException>(() => RecetasProduccionService.GuardarReceta(cab));
            Assert.Equal("La receta debe tener al menos un insumo.", ex.Message);
        }

        // Job: PRD-03 Plan production (FrmSugerenciaProduccion): la sugerencia pide los dos almacenes
        [Fact]
        public void SugerenciaPideAlmacenes()
        {
            using var frm = new FrmSugerenciaProduccion();
            var avisos = Avisos(() => Llamar(frm, "Sugerir"));
            Assert.Equal(new[] { "Producción: Seleccione el almacén de PT y el de insumos." }, avisos);
        }

        // Job: PRD-04 Production costs and reports (FrmReporteProduccion): periodo al revés no se consulta
        [Fact]
        public void ReporteRechazaPeriodoAlReves()
        {
            using var frm = new FrmReporteProduccion();
            Campo<DateEdit>(frm, "dtDesde").EditValue = new DateTime(2026, 3, 10);
            Campo<DateEdit>(frm, "dtHasta").EditValue = new DateTime(2026, 3, 9);
            var avisos = Avisos(() => Llamar(frm, "Consultar"));
            Assert.Equal(new[] { "Reportes de producción: La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar." }, avisos);
        }

        // Job: RST-10 Record waste, its cause (FrmCausaMerma): sin catálogo la merma se guarda sin clasificar
        [Fact]
        public void MermaSinCatalogoSeGuardaSinCausa()
        {
            FrmCausaMerma frm = null;
            var avisos = Avisos(() => frm = Mostrar(new FrmCausaMerma(2.5m, 12.5m)));
            using (frm)
            {
                Assert.All(avisos, a => Assert.Contains("catálogo de causas de merma", a));
                Assert.False(Campo<LookUpEdit>(frm, "_luCausa").Enabled);
                Campo<MemoEdit>(frm, "_memo").Text = "  se quemó el lote  ";
                Assert.Empty(Avisos(() => Campo<SimpleButton>(frm, "_btnGuardar").PerformClick()));
                Assert.Equal((0, "se quemó el lote", System.Windows.Forms.DialogResult.OK), (frm.IdCausa, frm.Observaciones, frm.DialogResult));
            }
        }
    }
}
