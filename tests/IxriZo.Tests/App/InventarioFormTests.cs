using System.Collections.Generic;
using IxriZo.Inventario;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Inventarios: conteo físico y alertas de existencia.</summary>
    public class InventarioFormTests
    {
        // Job: ADM-12 Physical and cyclic inventory counts (FrmConteoFisico): sin almacén no se crea el conteo
        [Fact]
        public void ConteoFisicoPideAlmacen()
        {
            using var frm = new FrmConteoFisico();
            var avisos = Avisos(() => Llamar(frm, "btnNuevoConteo_Click", null, System.EventArgs.Empty));
            Assert.Equal(new[] { "Aviso: Seleccione un almacén primero." }, avisos);
        }

        // Job: ADM-13 Stock analytics and AI alerts (FrmAlertasStock): la orden de compra sale de un solo almacén
        [Fact]
        public void AlertasDeDosAlmacenesNoArmanUnaOrden()
        {
            using var frm = new FrmAlertasStock();
            var alertas = Campo<List<AlertaStock>>(frm, "_alertas");
            alertas.Add(new AlertaStock { IdArticulo = 1, IdAlmacen = 2, Almacen = "Centro" });
            alertas.Add(new AlertaStock { IdArticulo = 2, IdAlmacen = 5, Almacen = "" });
            var avisos = Avisos(() => Llamar(frm, "btnGenerarOC_Click", null, System.EventArgs.Empty));
            var aviso = Assert.Single(avisos);
            Assert.StartsWith("Elija el almacén: Las alertas a la vista son de 2 almacenes (Centro, #5)", aviso);
        }
    }
}
