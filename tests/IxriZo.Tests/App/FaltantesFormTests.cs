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
    }
}
