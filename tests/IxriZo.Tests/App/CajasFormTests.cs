using System;
using DevExpress.XtraEditors;
using IxriZo.Bancario;
using IxriZo.Cajas;
using IxriZo.Ventas;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Cajas: apertura, movimientos, terminal, arqueo, corte y traspasos (sin base de datos).</summary>
    public class CajasFormTests
    {
        // Job: POS-01 Open the till (opening float)
        [Fact]
        public void HabilitarCajaRechazaFondoNegativo()
        {
            ComoAdministrador();
            using var frm = new HabilitarCajaFrm();
            Avisos(() => Mostrar(frm));
            Campo<TextEdit>(frm, "txtMontoInicial").Text = "-100";
            var avisos = Avisos(() => Llamar(frm, "btnHabilitar_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Aviso: Capture un monto inicial válido." }, avisos);
        }

        // Job: POS-02 Record cash withdrawals, additions and expenses
        [Fact]
        public void MovimientoCajaPideTipoYMonto()
        {
            // Sin caja abierta la ventana se cierra al cargar: se prueba sin mostrarla.
            using var frm = new FrmMovimientoCaja();
            Assert.Equal(new[] { "Validación: Seleccione el tipo de movimiento." },
                Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty)));
            Campo<ComboBoxEdit>(frm, "cmbTipoMovimiento").Text = "Retiro";
            Campo<SpinEdit>(frm, "spnMonto").EditValue = 0m;
            Assert.Equal(new[] { "Validación: Ingrese un monto mayor a cero." },
                Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty)));
        }

        // Job: POS-03 Card-terminal operations (reprint voucher, reverse, status, card refunds)
        [Fact]
        public void TerminalPideTransaccionParaReimprimir()
        {
            using var frm = new FrmTerminalOperaciones();
            Avisos(() => Mostrar(frm));
            var avisos = Avisos(() => Llamar(frm, "btnReimprimir_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Operaciones de terminal: Seleccione una transacción." }, avisos);
        }

        /// <summary>Sesión de un administrador (los permisos pasan sin pedir supervisor).</summary>
        internal static void ComoAdministrador()
        {
            var asm = typeof(HabilitarCajaFrm).Assembly;
            var tipo = asm.GetType("IxriZo.UsuarioActual");
            var u = Activator.CreateInstance(tipo);
            tipo.GetProperty("IdUsuario").SetValue(u, 1);
            tipo.GetProperty("Usuario").SetValue(u, "admin");
            tipo.GetProperty("Roles").SetValue(u, new System.Collections.Generic.List<string> { "ADMIN" });
            asm.GetType("IxriZo.Program").GetProperty("UsuarioActual").SetValue(null, u);
        }
    }
}
