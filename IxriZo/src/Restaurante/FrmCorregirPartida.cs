/*
 * Edits the quantity, price and reason of an already prepared line item, starting from the
 * caller's values and returning them through read-only properties. The dialog closes with OK only
 * after a non-blank reason is entered.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Corrección de una partida YA PREPARADA.
    ///
    /// Pide la cantidad, el precio y el motivo de la corrección; el motivo es obligatorio.
    /// </summary>
    public sealed partial class FrmCorregirPartida : XtraForm
    {
        /// <summary>
        /// If an editor holds null, quantity falls back to 1 and price to 0.
        /// </summary>
        public decimal Cantidad  { get { return Convert.ToDecimal(spnCant.EditValue   ?? 1m); } }
        public decimal Precio    { get { return Convert.ToDecimal(spnPrecio.EditValue ?? 0m); } }
        public string  Motivo    { get { return (txtMotivo.Text ?? "").Trim(); } }

        public FrmCorregirPartida(decimal cantidad, decimal precio)
        {
            InitializeComponent();
            // Runs after InitializeComponent because it styles buttons created there.
            ConfigurarUi();

            spnCant.EditValue   = cantidad;
            spnPrecio.EditValue = precio;
        }

        private void ConfigurarUi()
        {
            Diseno.Boton(btnGuardar,  EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            // Motivo is trimmed, so a reason of only spaces counts as empty and keeps the dialog
            // open.
            if (Motivo.Length == 0)
            {
                XtraMessageBox.Show("Escriba el motivo de la corrección.", "Motivo",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Setting DialogResult closes the modal dialog and returns OK to the caller.
            this.DialogResult = DialogResult.OK;
        }
    }
}
