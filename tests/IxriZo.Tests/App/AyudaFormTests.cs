using System.Linq;
using IxriZo.Ayuda;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Ayuda: el manual incrustado y la ventana de F1.</summary>
    public class AyudaFormTests
    {
        // Job: POS-32 In-app help (F1): el manual viaja en el programa, con una sección por módulo, y la pregunta encuentra la suya
        [Fact]
        public void AyudaEncuentraElManualIncrustado()
        {
            Assert.Contains(AyudaManualEmbebido.Indice, s => s.Capitulo == "Lavandería");
            using var frm = Mostrar(new FrmAyudaRapida("corte de caja"));
            var primera = Campo<System.Windows.Forms.Control>(frm, "_pnlResultados").Controls[0];
            Assert.Equal("Caja: habilitar, retiros y corte", primera.Controls[0].Text);
        }
    }
}
