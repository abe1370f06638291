/*
 * Prints a purchase order: loads its header and detail, decides between the priced copy and the
 * copy without prices, resolves the printer output, builds the report, and either prints it or
 * shows a preview. ElegirPapel applies the cost-visibility rule and asks the user only when
 * ImportesOrdenCompra allows a choice. PapelSinPreguntar applies the same rule without asking.
 * Imprimir reports failures in message boxes instead of throwing.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Compras;
using IxriZo.Core.Compras;
using IxriZo.Helpers;
using IxriZo.Inventario;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Imprime la orden de compra con la misma decisión de papel y el mismo despacho
    /// desde cualquier lugar que la genere. Si se permite ver costos, se pregunta si se
    /// imprime CON o SIN precios.
    /// </summary>
    public static class OrdenCompraPrintService
    {
        /// <summary>
        /// Decide el papel con la regla de negocio y, solo si aplica, pregunta a cuál quieren
        /// sacarla.
        /// </summary>
        public static PapelOrdenCompra ElegirPapel(IWin32Window owner, string titulo)
        {
            // PuedeElegir decides whether to ask. Resolver derives the final paper from the answer
            // and the permission, so when no question is asked it receives sinPrecios false.
            bool verCostos = CostosVisibles.Permitido();
            bool sinPrecios = false;

            if (ImportesOrdenCompra.PuedeElegir(verCostos))
            {
                // Button2 (No) is the default, so pressing Enter picks the full copy with prices.
                DialogResult respuesta = XtraMessageBox.Show(
                    owner,
                    "¿Sacar la copia SIN PRECIOS (para recepción de mercancía)?" + Environment.NewLine + Environment.NewLine +
                    "Responda NO para la copia completa, con precios y total.",
                    titulo,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);

                sinPrecios = respuesta == DialogResult.Yes;
            }

            return ImportesOrdenCompra.Resolver(sinPrecios, verCostos);
        }

        /// <summary>
        /// Resuelve el papel sin preguntar al usuario.
        /// </summary>
        public static PapelOrdenCompra PapelSinPreguntar()
        {
            return ImportesOrdenCompra.Resolver(false, CostosVisibles.Permitido());
        }

        /// <summary>No bloquea la alta: la orden ya quedó en BD y se puede reimprimir.</summary>
        public static void Imprimir(IWin32Window owner, int idOrdenCompra)
        {
            // Non-positive ids return silently, with no message.
            if (idOrdenCompra <= 0) return;

            const string reportKey = "ORDEN_COMPRA";

            OrdenCompraEncabezado encabezado;
            DataTable detalle;
            PapelOrdenCompra papel;
            try
            {
                encabezado = OrdenCompraService.ObtenerEncabezado(idOrdenCompra);
                detalle = OrdenCompraService.ObtenerDetalle(idOrdenCompra);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(
                    owner,
                    "No se pudo leer la orden de compra para imprimirla:\n\n" + ex.Message,
                    "Imprimir orden de compra",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (encabezado is null)
            {
                XtraMessageBox.Show(
                    owner,
                    $"No se encontró la orden de compra #{idOrdenCompra}. No hay nada que imprimir.",
                    "Imprimir orden de compra",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The paper is chosen only after the order is found, so the user is never asked about
            // an order that cannot be printed.
            papel = ElegirPapel(owner, "Imprimir orden de compra");

            try
            {
                bool previa = PrintCopiesHelper.SeraPrevia(reportKey);

                SalidaImpresion salida = SalidaImpresionUi.Resolver(
                    owner,
                    reportKey,
                    ImpresoraPorDocumento.PapelDe(reportKey),
                    seraPrevia: previa);
                // A null output ends without printing or previewing.
                if (salida is null) return;

                var report = OrdenCompraService.ReporteParaImprimir(encabezado, detalle, papel);
                // Document options for ORDEN_COMPRA are applied to the report built for the chosen
                // paper.
                OpcionesDocumento.Aplicar(report, reportKey);

                var tool = new DevExpress.XtraReports.UI.ReportPrintTool(report);
                // The print record uses the folio, or the numeric id when the folio is blank.
                var registro = new RegistroImpresion(
                    reportKey,
                    string.IsNullOrWhiteSpace(encabezado.Folio) ? idOrdenCompra.ToString() : encabezado.Folio);

                // Falls back to the preview when preview is configured or when
                // ImprimirSiHayImpresora returns false.
                if (previa || !PrintCopiesHelper.ImprimirSiHayImpresora(tool, salida, reportKey, registro))
                    PrintCopiesHelper.Previa(tool, reportKey, registro);
            }
            catch (Exception ex)
            {
                // Errors are logged and shown but not rethrown, so the caller carries on.
                AppLogger.Error("[OrdenCompraPrintService] orden " + encabezado.Folio, ex);
                XtraMessageBox.Show(
                    owner,
                    "No se pudo imprimir la orden de compra " + encabezado.Folio + ":\n\n" + ex.Message,
                    "Imprimir orden de compra",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
