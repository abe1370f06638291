using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Cobranza;
using IxriZo.Consultas;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.Proveedores
{
    /// <summary>
    /// Comprobante de pago a proveedor.
    /// Integra la capa visual con <see cref="ReciboPagoService"/> y
    /// <see cref="ReciboPagoPrintService"/>.
    ///
    /// NO THROWS: la emisión es POSTERIOR al registro del pago. El pago ya se
    /// registró y es dinero real; si la impresión falla aquí la compra queda en
    /// pie y basta con reimprimir desde Movimientos de Proveedores. Nunca se
    /// relanza, por el mismo motivo que el resto de impresión de Proveedores.
    /// </summary>
    internal static class ReciboPagoProveedorUi
    {
        /// <summary>
        /// Every lookup here uses the supplier side of receipts, so both entry points read the same
        /// ledger.
        /// </summary>
        private const ParteRecibo Cartera = ParteRecibo.Proveedor;

        private const string TituloAviso = "Comprobante de pago";

        private const string DondeReimprimir =
            "Puede imprimirlo cuando quiera desde Movimientos de Proveedores: "
            + "seleccione el renglón del movimiento y pulse «Reimprimir comprobante».";

        /// <summary>
        /// Emite el comprobante de un pago recién registrado. El documento NO se
        /// arma desde el formulario: se arma desde lo persistido, por el id
        /// devuelto por el registro del pago.
        /// Sin id no se busca por fila: no hay forma determinista de localizar el pago.
        /// </summary>
        public static void ImprimirTrasPago(IWin32Window duenio, int idPagoProveedor, string folioPago)
        {
            // Sin folio, el pago se identifica por su id.
            var etiqueta = string.IsNullOrWhiteSpace(folioPago) ? "#" + idPagoProveedor : folioPago.Trim();

            // An id of zero or less means registration returned no row, and guessing by folio or
            // grid row could print the wrong payment.
            if (idPagoProveedor <= 0)
            {
                AppLogger.Error(
                    "[ReciboPagoProveedorUi] el pago quedó registrado pero no devolvió id de "
                    + "PagosProveedores; no hay forma determinista de localizar su asiento y no se "
                    + "emite el comprobante.",
                    null);
                Avisar(duenio,
                    "El pago quedó registrado, pero no se pudo emitir su comprobante." + "\n\n" + DondeReimprimir,
                    MessageBoxIcon.Warning);
                return;
            }

            // The document is rebuilt from stored data, so the receipt shows what was persisted
            // rather than what the form held.
            var doc = ReciboPagoService.ObtenerPorPago(Cartera, idPagoProveedor, null);
            Emitir(duenio, doc, "pago " + etiqueta, false);
        }

        /// <summary>Reimpresión desde Movimientos de Proveedores. La identidad viene
        /// del id de ese mismo renglón: no se busca el folio por fila.</summary>
        public static void Reimprimir(IWin32Window duenio, long idMovimiento)
        {
            var doc = ReciboPagoService.ObtenerPorMovimiento(Cartera, idMovimiento, null);
            Emitir(duenio, doc, "movimiento " + idMovimiento, true);
        }

        private static void Emitir(IWin32Window duenio, ReciboPagoDocumento doc, string queCosa, bool esReimpresion)
        {
            // En la reimpresión el pago ya existía y este comprobante no intervino en
            // su registro: "el pago SÍ quedó registrado" sería falso.
            var aclaracion = esReimpresion ? string.Empty : "\n\nEl pago SÍ quedó registrado; no lo capture de nuevo.";

            if (doc is null)
            {
                AppLogger.Error(
                    "[ReciboPagoProveedorUi] no se pudo armar el comprobante del " + queCosa
                    + ": el movimiento no existe, está cancelado o no se pudo leer.",
                    null);
                Avisar(duenio,
                    "No se pudo emitir el comprobante: el movimiento no se encontró o está cancelado." + aclaracion,
                    MessageBoxIcon.Warning);
                return;
            }

            // Un comprobante que no pasa la validación no se convierte a papel y
            // esto queda asentado.
            var faltantes = ReciboPagoCalculo.Validar(doc);
            // Any missing field stops printing; the list is logged joined by " | " and shown one
            // bullet per item.
            if (faltantes.Count > 0)
            {
                AppLogger.Error(
                    $"[ReciboPagoProveedorUi] comprobante {doc.Folio} del {queCosa} NO imprimible: "
                    + string.Join(" | ", faltantes),
                    null);
                Avisar(duenio,
                    "No se imprimió el comprobante " + doc.Folio + ":" + "\n\n• " + string.Join("\n• ", faltantes) + aclaracion,
                    MessageBoxIcon.Warning);
                return;
            }

            // Con candado de franquicia el comprobante se imprime sin saldos.
            doc.SinSaldos = ReporteFiltros.HayCandadoDeFranquicia();

            // Only the print step is wrapped, and the failure ends here, because the payment is
            // already registered and must not be undone.
            try
            {
                new ReciboPagoPrintService().Imprimir(doc);
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    $"[ReciboPagoProveedorUi] el comprobante {doc.Folio} del {queCosa} no se pudo imprimir.",
                    ex);
                // The reprint hint is added only when printing itself fails; a missing or invalid
                // document is not expected to print from that screen either.
                Avisar(duenio,
                    "No se pudo imprimir el comprobante " + doc.Folio + ":" + "\n\n" + ex.Message + aclaracion + "\n\n" + DondeReimprimir,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>Muestra el aviso; si no se puede mostrar, solo queda en el log
        /// y no se relanza.</summary>
        private static void Avisar(IWin32Window duenio, string mensaje, MessageBoxIcon icono)
        {
            try
            {
                // Without an owner window the message box is shown unparented, so a null owner
                // still reaches the user.
                if (duenio != null)
                    XtraMessageBox.Show(duenio, mensaje, TituloAviso, MessageBoxButtons.OK, icono);
                else
                    XtraMessageBox.Show(mensaje, TituloAviso, MessageBoxButtons.OK, icono);
            }
            catch (Exception ex)
            {
                // A failed message box is only logged, so warning the user can never raise an
                // error back to the payment flow.
                AppLogger.Error("[ReciboPagoProveedorUi] no se pudo mostrar el aviso del comprobante.", ex);
            }
        }
    }
}
