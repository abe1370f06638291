using System;
using IxriZo.Pedidos;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Pedidos a domicilio (sin base de datos).</summary>
    public class PedidosFormTests
    {
        // Job: POS-10 Control home-delivery orders (assign driver, status, deliveries report)
        [Fact]
        public void CambioDeEstatusPideEstatus()
        {
            // El catálogo de estatus se lee al cargar: se prueba sin mostrarla.
            using var frm = new FrmCambiarEstatusPedido("P-1", 0);
            var avisos = Avisos(() => Llamar(frm, "BtnAceptar_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Pedido: Elija el estatus." }, avisos);
            Assert.Equal(0, frm.IdEstatus);
        }
    }
}
