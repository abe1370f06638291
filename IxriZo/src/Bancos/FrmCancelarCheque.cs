/*
 * Cancels one cheque in one of two ways: replace it with a new number for the same payment, or
 * cancel the payment along with it. Load reads the cheque by its id, shows a summary and fills in
 * a suggested replacement number, and the radio group decides whether that number is used. The
 * cancel button checks the reason, checks permission, asks for confirmation and passes everything
 * to ChequeService.Cancelar, then offers to print the replacement. If the cheque can't be read,
 * the form closes; errors while cancelling leave it open for another try.
 */
using DevExpress.XtraEditors;
using IxriZo.Core.Bancos;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Proveedores;
using IxriZo.Security;
using Microsoft.Data.SqlClient;
using System;
using System.Windows.Forms;

namespace IxriZo.Bancos
{
    public partial class FrmCancelarCheque : XtraForm
    {
        /// <summary>
        /// Id of the cheque to cancel, fixed for the form's life and passed to every service call.
        /// </summary>
        private readonly int _idCheque;
        /// <summary>
        /// Number of the cheque as read on load; it is used only in the confirmation text.
        /// </summary>
        private int _numero;

        /// <summary>
        /// Chains to the main constructor with id 0.
        /// </summary>
        public FrmCancelarCheque() : this(0) { }

        public FrmCancelarCheque(int idCheque)
        {
            _idCheque = idCheque;
            InitializeComponent();
            TablaAcomodo.AjustarRenglonesAlEditor(this);
        }

        /// <summary>
        /// Radio item value 0 is the replace option, and the designer starts the group at 0, so a
        /// new form opens in replace mode.
        /// </summary>
        private bool Reponer => Convert.ToInt32(_rgOpcion.EditValue) == 0;

        private void FrmCancelarCheque_Load(object sender, EventArgs e)
        {
            // When the access check closes the form, the cheque is not read.
            if (BancosAcceso.CerrarSiNoProcede(this)) return;

            try
            {
                var c = ChequeService.LeerParaImprimir(_idCheque);
                if (c == null)
                {
                    XtraMessageBox.Show(this, "El cheque ya no existe.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // BeginInvoke posts the close to the message queue, so it runs after the Load
                    // handler returns and not inside it.
                    BeginInvoke(new Action(Close));
                    return;
                }
                _numero = c.Numero;
                _lblCheque.Text = $"Cheque {c.Numero} de {c.CuentaBancaria}, del {c.Fecha:dd/MM/yyyy}, a {c.Beneficiario} por " +
                                  $"$ {c.Importe.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))} {c.Moneda}" +
                                  (string.IsNullOrWhiteSpace(c.FolioPago) ? "." : $" (pago {c.FolioPago}).");

                // The service suggests the replacement number; the user may change it within the
                // spin's integer range of 1 to 99999999.
                _spinNumero.Value = ChequeService.NumeroParaReponer(_idCheque);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, $"No se pudo leer el cheque:\n{ex.Message}", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                BeginInvoke(new Action(Close));
            }
        }

        private void RgOpcion_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the replace option needs a new number, so the spin and its label are disabled
            // for the other option.
            bool reponer = Reponer;
            _spinNumero.Enabled = reponer;
            _lblNumero.Enabled = reponer;
        }

        private void BtnCancelar_Click(object sender, EventArgs e)
        {
            // The reason is trimmed, so text that is only whitespace counts as empty and stops the
            // cancellation.
            string motivo = (_memoMotivo.Text ?? string.Empty).Trim();
            if (motivo.Length == 0)
            {
                XtraMessageBox.Show(this, "Escriba el motivo de la cancelación: queda en el cheque y en su bitácora.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _memoMotivo.Focus();
                return;
            }
            if (!RoleGuard.RequirePermission(this, "FUNC_BANCOS_CHEQUE_CANCELAR", "Cancelar un cheque"))
                return;

            OpcionCancelacionCheque opcion = Reponer ? OpcionCancelacionCheque.CancelarYReponer : OpcionCancelacionCheque.CancelarElPago;
            string confirma = opcion == OpcionCancelacionCheque.CancelarYReponer
                ? $"Se CANCELA el cheque {_numero} y el mismo pago sale con el cheque {Convert.ToInt32(_spinNumero.Value)}.\n\n" +
                  $"El {_numero} no se vuelve a usar. ¿Continuar?"
                : $"Se CANCELA el cheque {_numero} Y SU PAGO: el proveedor vuelve a deber ese importe y la compra vuelve a " +
                  "tener saldo. No se puede deshacer. ¿Continuar?";
            // Button2 makes No the default button, so pressing Enter does not confirm.
            if (XtraMessageBox.Show(this, confirma, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            try
            {
                // A number is passed only for replace. The result is the id of the replacement
                // cheque, or null when none was issued.
                int? reposicion = ChequeService.Cancelar(_idCheque, opcion, motivo,
                    Program.UsuarioActual?.IdUsuario,
                    opcion == OpcionCancelacionCheque.CancelarYReponer
                        ? Convert.ToInt32(_spinNumero.Value) : (int?)null);

                if (reposicion.HasValue &&
                    XtraMessageBox.Show(this, "El cheque de reposición quedó emitido. ¿Imprimirlo ahora?", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Print errors are caught here because the cancellation is already saved; the
                    // form still closes with OK.
                    try { ChequePrintService.Imprimir(reposicion.Value, false); }
                    catch (Exception ex)
                    {
                        XtraMessageBox.Show(this,
                            "El cheque quedó emitido, pero no se pudo imprimir:\n" + ex.Message +
                            "\n\nImprímalo desde Cheques emitidos → Reimprimir.",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                // OK tells the caller that a cancellation happened, even when printing failed or
                // was declined.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (ChequeRechazadoException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (PagoProveedorRechazadoException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                // SQL Server errors 2601 and 2627 are duplicate-key violations; here they mean the
                // chosen number is already on the account, and the form stays open so the user can
                // pick another.
                XtraMessageBox.Show(this,
                    "Ese número de cheque ya se registró en la cuenta (otra caja pudo haberlo usado). Elija el número del " +
                    "papel que tiene en la mano y vuelva a intentar.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, $"No se pudo cancelar el cheque:\n{ex.Message}", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
