using DevExpress.XtraEditors;
using IxriZo.Faltantes;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Faltantes: catálogos de motivos y estatus.</summary>
    public class FaltantesFormTests
    {
        // Job: ADM-28 Maintain base catalogues (FrmFaltantesMotivo): sin catálogo leído no se agrega ni guarda
        [Fact]
        public void MotivosSinCatalogoNoSeGuardan()
        {
            FrmFaltantesMotivo frm = null;
            var avisos = Avisos(() => frm = Mostrar(new FrmFaltantesMotivo()));
            using (frm)
            {
                Assert.Single(avisos, a => a.StartsWith("Motivos de faltante: No se pudo consultar el catálogo de motivos de faltante."));
                Assert.False(Campo<SimpleButton>(frm, "btnGuardar").Enabled);
                Assert.False(Campo<SimpleButton>(frm, "btnNuevo").Enabled);
            }
        }

        // Job: POS-16 Record an item asked for but out of stock (FrmCapturaFaltante): qué se pidió y cuánto
        [Fact]
        public void FaltantePideQueYCuanto()
        {
            using (ComoAdministrador())
            {
                using var frm = new FrmCapturaFaltante();
                Campo<TextEdit>(frm, "_txtDescripcion").Text = "";
                Campo<SpinEdit>(frm, "_txtCantidad").EditValue = 2m;
                Assert.Single(Avisos(() => Llamar(frm, "Guardar", true)), a => a.StartsWith("Falta un dato: Escriba qué le pidieron"));

                Campo<TextEdit>(frm, "_txtDescripcion").Text = "Pilas AAA";
                Campo<SpinEdit>(frm, "_txtCantidad").EditValue = 0m;
                Assert.Equal(new[] { "Falta un dato: La cantidad pedida tiene que ser mayor que cero." }, Avisos(() => Llamar(frm, "Guardar", true)));
            }
        }
    }
}
