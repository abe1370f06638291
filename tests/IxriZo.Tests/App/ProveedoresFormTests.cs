using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Consultas;
using IxriZo.Proveedores;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Proveedores: la ficha del proveedor y sus movimientos de cuentas por pagar.</summary>
    public class ProveedoresFormTests
    {
        // Job: ADM-07 Maintain suppliers (FrmProveedor en modo Consultar): la ficha queda protegida
        [Fact]
        public void ProveedorEnConsultaQuedaSoloLectura()
        {
            using var puente = new FrmProveedor(ModoCapturaConsulta.Consultar, 7);
            using var ficha = new Form();
            var panel = new Panel();
            var nombre = new TextEdit();
            var agregar = new SimpleButton { Text = "Agregar" };
            var cancelar = new SimpleButton { Text = "cancelar" };
            var otro = new SimpleButton { Text = "Imprimir" };
            panel.Controls.Add(nombre);
            ficha.Controls.AddRange(new Control[] { panel, agregar, cancelar, otro });

            Llamar(puente, "ConfigurarSoloLectura", ficha);

            Assert.True(nombre.Properties.ReadOnly);
            Assert.False(agregar.Visible);
            Assert.Equal("Cerrar", cancelar.Text);
            Assert.Equal("Imprimir", otro.Text);
        }

        // Job: ADM-10 Manage accounts payable (FrmNuevoMovimientoProveedor): un pago sin monto no se registra
        [Fact]
        public void MovimientoProveedorExigeMontoMayorACero()
        {
            using var frm = new FrmNuevoMovimientoProveedor("Pago", 1, new DataTable());
            Campo<SpinEdit>(frm, "_spnMonto").EditValue = 0m;
            var avisos = Avisos(() => Llamar(frm, "BtnGuardar_Click", null, System.EventArgs.Empty));
            Assert.Equal(new[] { "Validación: Ingrese un monto mayor a cero." }, avisos);
            Assert.True(Campo<SimpleButton>(frm, "_btnGuardar").Enabled);
        }
    }
}
