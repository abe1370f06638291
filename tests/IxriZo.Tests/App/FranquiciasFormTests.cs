using DevExpress.XtraEditors;
using IxriZo.Franquicias;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Franquicias: traspasos a franquicias, franquiciatarios, consignación y reportes.</summary>
    public class FranquiciasFormTests
    {
        // Job: ADM-46 Franchise operations (franchisees): sin nombre no se guarda el franquiciatario
        [Fact]
        public void FranquiciatarioSinNombreNoSeGuarda()
        {
            using var frm = Mostrar(new FrmFranquiciatarios());
            Avisos(() => Campo<SimpleButton>(frm, "btnNuevo").PerformClick());
            Campo<TextEdit>(frm, "txtNombre").Text = "  ";

            var avisos = Avisos(() => Campo<SimpleButton>(frm, "btnGuardar").PerformClick());

            Assert.Equal(new[] { "Franquiciatarios: Capture el nombre del franquiciatario." }, avisos);
        }
    }
}
