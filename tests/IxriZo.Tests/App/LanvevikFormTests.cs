using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Lanvevik;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Lanvevik (cobro con saldo de socio): configuración y consulta de saldo.</summary>
    public class LanvevikFormTests
    {
        // Job: CFG-05 Configure payment integrations (Lanvevik): habilitada pide la API key
        [Fact]
        public void ConfiguracionHabilitadaSinApiKeyNoSeGuarda()
        {
            using var frm = new FrmLanvevikConfig();
            Campo<CheckBox>(frm, "chkHabilitada").Checked = true;
            Campo<TextEdit>(frm, "txtApiKey").Text = " ";
            Assert.Equal(new[] { "Validación: Capture la API key que le entregó Lanvevik Mivimex, o desactive la casilla." },
                Avisos(() => Llamar(frm, "Guardar")));
        }

        // Job: POS-07 Charge the sale (Lanvevik): el socio y el PIN se revisan antes de consultar el saldo
        [Fact]
        public void CobroRevisaSocioYPinAntesDeConsultar()
        {
            using var frm = new FrmLanvevikCobro(150m, "V-1");
            var estado = Campo<LabelControl>(frm, "lblEstado");

            ((Task)Llamar(frm, "ConsultarAsync")).Wait();
            Assert.Equal("Capture el número de socio.", estado.Text);

            Campo<TextEdit>(frm, "txtSocio").Text = "10452";
            Campo<TextEdit>(frm, "txtPin").Text = "12a4";
            ((Task)Llamar(frm, "ConsultarAsync")).Wait();
            Assert.Equal("El PIN solo puede tener dígitos.", estado.Text);
        }
    }
}
