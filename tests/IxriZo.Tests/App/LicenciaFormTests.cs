using System.Linq;
using System.Windows.Forms;
using RenraVan.Licenciamiento;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Licencia (RenraVan): sin licencia local ni servidor, IxriZo no se abre.</summary>
    public class LicenciaFormTests
    {
        // Job: ST-05 Activate / renew the licence: sin servidor la activación pide la clave, rechaza una incompleta y, al cancelar, no deja entrar
        [Fact]
        public void SinServidorLaActivacionNoDejaEntrar()
        {
            string estado = null;
            var reloj = new System.Windows.Forms.Timer { Interval = 50 };
            reloj.Tick += (_, _) =>
            {
                var ventana = Application.OpenForms.OfType<ActivacionClienteForm>().FirstOrDefault();
                if (ventana == null) return;
                reloj.Stop();
                Campo<TextBox>(ventana, "txtClave").Text = "abc12";
                Campo<Button>(ventana, "btnActivar").PerformClick();
                estado = Campo<Label>(ventana, "lblEstado").Text;
                ventana.DialogResult = DialogResult.Cancel;
            };
            reloj.Start();
            try
            {
                Assert.False(LicenseManager.AsegurarActivacion(Program.CrearServicioLicencia(), Program.VersionLicencia()));
            }
            finally { reloj.Stop(); reloj.Dispose(); }
            Assert.Equal("La clave debe tener 25 caracteres (5 grupos de 5).", estado);
        }
    }
}
