using System;
using IxriZo.PortalWeb;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Portal web (sin base de datos).</summary>
    public class PortalWebFormTests
    {
        // Job: ADM-03 Handle web-portal orders
        [Fact]
        public void EstatusPidePedido()
        {
            // Sin configuración el módulo se lee apagado y la ventana se cierra al mostrarse: se prueba sin mostrarla.
            using var frm = new FrmPortalWeb();
            var avisos = Avisos(() => Llamar(frm, "btnActualizarEstatus_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Portal Web: Seleccione un pedido." }, avisos);
        }
    }
}
