using IxriZo.Legal;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Legal: el contrato de licencia de uso.</summary>
    public class LegalFormTests
    {
        // Job: POS-32 licence contract (core #100): la ventana muestra el texto incrustado y deja guardar una copia
        [Fact]
        public void ContratoMuestraElTextoIncrustado()
        {
            using var frm = Mostrar(new FrmContratoLicencia());
            Assert.StartsWith("CONTRATO DE LICENCIA DE USO DE IXRIZO\r\nVersión 1.0", Campo<DevExpress.XtraEditors.MemoEdit>(frm, "memContrato").Text);
            Assert.True(Campo<DevExpress.XtraEditors.SimpleButton>(frm, "btnGuardarCopia").Enabled);
        }

        // El texto del memo llena el editor y se lee como página, no en una sola línea
        [Fact]
        public void ContratoSeLeeComoPagina()
        {
            using var frm = Mostrar(new FrmContratoLicencia());
            var memo = Campo<DevExpress.XtraEditors.MemoEdit>(frm, "memContrato");
            Assert.True(memo.MaskBox.Height > 10 * memo.Font.Height, memo.MaskBox.Size + " " + memo.MaskBox.AutoSize);
        }
    }
}
