/*
 * Drives three customer and receivables forms without a database, calling their private handlers
 * through the shared Ventanas helpers. Each test checks that the form stops on missing input and
 * raises one exact warning.
 */
using System;
using DevExpress.XtraEditors;
using IxriZo.Clientes;
using IxriZo.Cobranza;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Clientes y cobranza (sin base de datos).</summary>
    public class ClientesFormTests
    {
        // Job: POS-13 Maintain customers (quick add from POS...)
        [Fact]
        public void AltaRapidaPideNombre()
        {
            using var frm = Mostrar(new AltaRapidaClienteFrm(true));
            // Guardar is called with the name still empty, so the only expected result is the
            // warning.
            var avisos = Avisos(() => Llamar(frm, "Guardar"));
            Assert.Equal(new[] { "Alta rápida de cliente: Escriba el nombre del cliente." }, avisos);
        }

        // Job: ADM-05 Run customer receivables (manual charges/credits)
        [Fact]
        public void MovimientoManualPideConceptoYMonto()
        {
            using var frm = Mostrar(new FrmMovimientoManual(false, 1, "Ana Pérez"));
            // The first click has no movement type chosen yet, so that warning comes before any
            // check on the amount.
            Assert.Equal(new[] { "Validación: Seleccione el tipo de movimiento." },
                Avisos(() => Llamar(frm, "BtnRegistrar_Click", null, EventArgs.Empty)));
            Campo<ComboBoxEdit>(frm, "_cboConcepto").SelectedIndex = 0;
            // Choosing concept index 0 gets past the first check; an amount of 0 then has to fail
            // the greater-than-zero rule.
            Campo<SpinEdit>(frm, "_spnMonto").EditValue = 0m;
            Assert.Equal(new[] { "Validación: El monto debe ser mayor a cero." },
                Avisos(() => Llamar(frm, "BtnRegistrar_Click", null, EventArgs.Empty)));
        }

        // Job: ADM-06 Loyalty points (redeem at the till: choose the customer)
        [Fact]
        public void PuntosPidenCliente()
        {
            FrmSeleccionClientePuntos frm = null;
            // The form is built inside Avisos, so any warning raised while it opens is captured
            // and left out of the assertions.
            Avisos(() => frm = Mostrar(new FrmSeleccionClientePuntos(0)));
            using (frm)
            {
                var avisos = Avisos(() => Llamar(frm, "BtnAceptar_Click", null, EventArgs.Empty));
                Assert.Equal(new[] { "Validación: Seleccione un cliente para continuar." }, avisos);
                // IdCliente stays at 0, the value given to the constructor, because Aceptar was
                // refused.
                Assert.Equal(0, frm.IdCliente);
            }
        }
    }
}
