using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Security;
using IxriZo.Helpers;

namespace IxriZo.Bancos
{
    /// <summary>
    /// Ofrece emitir el cheque al cerrar un pago con forma "cheque". Es un
    /// MIRROR del pago, no una prueba de que hubo dinero: el pago se cierra
    /// igual; el cheque queda "por emitir" y lo emite después el área de
    /// cheques (Bancos → Cheques) en el momento real de la firma.
    /// </summary>
    public static class ChequesUi
    {
        /// <summary>
        /// Runs after the payment is already closed and never changes it; every exit only decides
        /// whether to open the issuing form, so the payment is never blocked.
        /// </summary>
        public static void OfrecerEmitir(IWin32Window owner, int idPagoProveedor)
        {
            if (idPagoProveedor <= 0) return;
            try
            {
                if (!ChequeService.EsquemaDisponible()) return; // DB sin migración: silencio
                var prop = ChequeService.Proponer(idPagoProveedor);
                // Offer only for a live cheque payment that has no cheque yet; a cancelled payment
                // or one with a live cheque ends silently.
                if (prop == null || !prop.FormaEsCheque || prop.PagoCancelado || prop.TieneChequeVivo) return;

                // Without the issuing permission the user only gets a notice, since the Cheques
                // screen requires the same permission.
                if (!RoleGuard.HasPermission("FUNC_BANCOS_CHEQUE_EMITIR"))
                {
                    // Sin permiso no se puede diferir después (la pantalla de
                    // Cheques también lo exige): avisar para que se emita antes.
                    XtraMessageBox.Show(owner,
                        $"El pago {prop.FolioPago} es con cheque. Queda POR EMITIR en Bancos → Cheques: lo emite quien tenga el permiso de emitir cheques.",
                        "Cheque", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var r = XtraMessageBox.Show(owner,
                    $"El pago {prop.FolioPago} a {prop.Beneficiario} es con cheque. ¿Emitir el cheque ahora?\n\n" +
                    "Si no, queda POR EMITIR en Bancos → Cheques.",
                    "Cheque", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Any answer other than Yes leaves the cheque pending.
                if (r != DialogResult.Yes) return;

                using var f = new FrmEmitirCheque(idPagoProveedor);
                f.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and swallowed.
                AppLogger.Warn($"[ChequesUi] no se pudo ofrecer el cheque del pago {idPagoProveedor}", ex);
            }
        }
    }
}
