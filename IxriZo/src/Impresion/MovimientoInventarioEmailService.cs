/*
 * Emails a PDF of an inventory movement. It checks the recipient, exports the movement to a
 * uniquely named temporary PDF, builds a short HTML body, and passes everything, including the PDF
 * path, to `ConfigCorreoFrm.EnviarCorreoAsync`. Outcomes come back as an (ok, message) tuple
 * instead of exceptions, and the temporary file is deleted in `finally` whatever the result.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using IxriZo.Helpers;
using static IxriZo.Impresion.MovimientoInventarioPrintService;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Envía por correo la impresión PDF de ajustes y transferencias (administración de inventario),
    /// usando la misma configuración SMTP de Configuración → Correo electrónico.
    /// </summary>
    public static class MovimientoInventarioEmailService
    {
        public static async Task<(bool ok, string mensaje)> EnviarAsync(
            DatosMovimientoImpresion datos, string destinatario, string asunto)
        {
            // A blank recipient is rejected before any file is written.
            if (string.IsNullOrWhiteSpace(destinatario))
                return (false, "Indique el correo destino.");

            string rutaPdf = null;
            try
            {
                string folder = Path.GetTempPath();
                // The folio is stripped of characters invalid in file names, and a GUID in `N`
                // form (32 hex digits, no dashes) is appended. This keeps repeated sends of the
                // same folio from colliding in the temp folder.
                rutaPdf = Path.Combine(folder, $"mov_{Limpiar(datos.Folio)}_{Guid.NewGuid():N}.pdf");
                var svc = new MovimientoInventarioPrintService();
                svc.ExportarPdf(rutaPdf, datos);

                // Covers an export that returns without having written the file.
                if (!File.Exists(rutaPdf))
                    return (false, "No fue posible generar el PDF del movimiento.");

                string cuerpoHtml =
                    $"<p>Estimado(a),</p>" +
                    $"<p>Adjuntamos el documento <b>{datos.TipoMovimiento}</b> con folio <b>{datos.Folio}</b>.</p>" +
                    (string.IsNullOrWhiteSpace(datos.UuidCfdi)
                        ? ""
                        : "<p>UUID CFDI: " + datos.UuidCfdi + "</p>") +
                    "<p>Saludos.</p>";

                bool enviado = await IxriZo.Configuracion.ConfigCorreoFrm.EnviarCorreoAsync(
                    destinatario,
                    asunto,
                    cuerpoHtml,
                    "MovimientoInventario",
                    0,
                    datos.Folio,
                    rutaPdf,
                    null);

                // A false result from the mailer is reported with a pointer to the SMTP settings.
                return enviado
                    ? (true, "Documento enviado a " + destinatario + ".")
                    : (false, "No se pudo enviar el correo. Revise la configuración SMTP (Configuración → Correo electrónico).");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into a failed result, so callers only need to
                // inspect the tuple.
                AppLogger.Debug("[MovimientoInventarioEmailService] " + ex.Message);
                return (false, "Error al enviar: " + ex.Message);
            }
            finally
            {
                // Deletion has its own try so that a failure here cannot replace the result
                // already returned. `rutaPdf` stays null if the exception occurred before the path
                // was built.
                try
                {
                    if (rutaPdf != null && File.Exists(rutaPdf))
                        File.Delete(rutaPdf);
                }
                catch { /* temporal */ }
            }
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore. For example, "A/12"
        /// becomes "A_12".
        /// </summary>
        private static string Limpiar(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s;
        }
    }
}
