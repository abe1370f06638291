using System;
using IxriZo.Ventas;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Ventas: punto de venta, cotizaciones, pedidos y tickets (sin base de datos).</summary>
    public class VentasFormTests
    {
        // Job: POS-08 Create and follow up quotations
        [Fact]
        public void CotizacionesPidenSeleccionParaEliminar()
        {
            using var frm = new BuscarCotizacionFrm();
            Avisos(() => Mostrar(frm));
            var avisos = Avisos(() => Llamar(frm, "EliminarCotizacionSeleccionada"));
            Assert.Equal(new[] { "Aviso: Seleccione una cotización." }, avisos);
        }

        // Job: POS-12 Find, reprint or resend a ticket / sales note
        [Fact]
        public void TicketPideVentaParaReimprimir()
        {
            using var frm = new BuscarTicketFrm();
            Avisos(() => Mostrar(frm));
            var avisos = Avisos(() => Llamar(frm, "btnReimprimir_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Aviso: Seleccione una venta para reimprimir" }, avisos);
        }
    }
}
