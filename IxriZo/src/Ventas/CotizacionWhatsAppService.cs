/*
 * Turns a saved quotation into a PDF and gets it to the customer over WhatsApp, then reports what
 * happened in a ResultadoWhatsAppCotizacion. EnviarAsync exports the PDF to a temp file with a
 * unique name and asks EnvioWhatsApp.Planear which route to take. It then moves the file into the
 * folder from Carpeta, under the plan's file name. After that it either sends the document through
 * WhatsAppCloudService, opening a chat instead if that send throws, or opens the chat directly.
 * Every result after a successful export carries the PDF's final path, so the user can attach it
 * by hand.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IxriZo.Core.Mensajeria;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Enviado is true only after the cloud send returns, and ChatAbierto only when a chat was
    /// opened. RutaPdf is empty when no PDF was produced, and Motivo holds the text to show the
    /// user.
    /// </summary>
    public sealed record ResultadoWhatsAppCotizacion(bool Enviado, bool ChatAbierto, string Motivo, string RutaPdf)
    {
        /// <summary>
        /// True when either outcome reached the customer's chat, whether the file was sent or the
        /// chat was only opened.
        /// </summary>
        public bool Algo => Enviado || ChatAbierto;
    }

    public static class CotizacionWhatsAppService
    {
        public static async Task<ResultadoWhatsAppCotizacion> EnviarAsync(int idCotizacion, CancellationToken ct = default)
        {
            // Rejected before any export, so no PDF exists and the returned path is empty.
            if (idCotizacion <= 0)
                return new ResultadoWhatsAppCotizacion(false, false, "No hay una cotización seleccionada.", string.Empty);

            string ruta;
            DatosEnvioCotizacion datos;
            try
            {
                // The GUID in "N" format (32 hex digits, no hyphens) keeps two exports of the same
                // quotation from overwriting each other in the temp folder.
                ruta = Path.Combine(Path.GetTempPath(), $"cotizacion_{idCotizacion}_{Guid.NewGuid():N}.pdf");
                datos = new CotizacionPrintService().ExportarParaEnvio(idCotizacion, ruta);
            }
            catch (Exception ex)
            {
                // Any export failure stops here, before a plan is built, so nothing is sent or
                // opened.
                AppLogger.Error($"[CotizacionWhatsApp] No se pudo generar el PDF de la cotización {idCotizacion}.", ex);
                return new ResultadoWhatsAppCotizacion(false, false,
                    "No se pudo generar el PDF de la cotización, así que no se mandó nada.\n\n" +
                    "Revise la bitácora de errores y reintente.", string.Empty);
            }

            var datosWa = new DatosWhatsApp("Cotización", datos.Folio, datos.Total, datos.Vigencia, datos.EmpresaNombre);
            var plan = EnvioWhatsApp.Planear(datos.ClienteTelefono, WhatsAppCloudService.IsConfigurado, datosWa, "52");

            // The move happens before the route is checked, so even the NoSePuede result points to
            // the relocated PDF. If the move fails, the temp path is kept.
            ruta = Renombrar(ruta, plan.NombreArchivo);

            if (plan.Via == ViaWhatsApp.NoSePuede)
                return new ResultadoWhatsAppCotizacion(false, false, plan.Motivo, ruta);

            if (plan.Via == ViaWhatsApp.Automatico)
            {
                try
                {
                    var mid = await WhatsAppCloudService.EnviarDocumentoAsync(plan.Numero, ruta, plan.NombreArchivo, plan.Mensaje, ct)
                                                        .ConfigureAwait(false);
                    // The message id returned by the cloud send is only logged.
                    AppLogger.Debug($"[CotizacionWhatsApp] cotización {idCotizacion} → {plan.Numero} wamid={mid}");
                    return new ResultadoWhatsAppCotizacion(true, false, string.Empty, ruta);
                }
                catch (Exception ex)
                {
                    // The raw exception message is turned into user-facing text before the
                    // fallback.
                    var explicacion = EnvioWhatsApp.ExplicarRechazo(ex.Message);
                    AppLogger.Error($"[CotizacionWhatsApp] Falló el envío automático de la cotización {idCotizacion}; " +
                                    "se cae a abrir el chat.", ex);
                    // The fallback reuses the plan's number and message but cannot attach the PDF,
                    // which is why its path is added to the text.
                    var chatAbierto = WhatsAppHelper.AbrirChat(plan.Numero, plan.Mensaje);
                    return new ResultadoWhatsAppCotizacion(false, chatAbierto,
                        explicacion + (chatAbierto
                            ? $"\n\nSe abrió el chat con el mensaje: adjunte el PDF que quedó en:\n{ruta}"
                            : $"\n\nEl PDF quedó en:\n{ruta}"), ruta);
                }
            }

            // Any route other than NoSePuede or Automatico ends here and opens the chat without
            // sending the file.
            return WhatsAppHelper.AbrirChat(plan.Numero, plan.Mensaje)
                ? new ResultadoWhatsAppCotizacion(false, true, $"Se abrió WhatsApp con el mensaje. Adjunte el PDF que quedó en:\n{ruta}", ruta)
                : new ResultadoWhatsAppCotizacion(false, false, $"No se pudo abrir WhatsApp. Verifique que la aplicación (o WhatsApp Web) esté disponible.\n\nEl PDF quedó en:\n{ruta}", ruta);
        }

        public static string Carpeta()
        {
            try
            {
                // Resolves to IxriZo\Cotizaciones under the user's Documents folder.
                // CreateDirectory does nothing when the folder already exists.
                var carpeta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "IxriZo", "Cotizaciones");
                Directory.CreateDirectory(carpeta);
                return carpeta;
            }
            catch
            {
                // If the folder cannot be resolved or created, the temp folder is used, so the PDF
                // stays where it was exported.
                return Path.GetTempPath();
            }
        }

        // El PDF de la cotización en la carpeta visible y con un nombre que dice qué es y de quién.
        private static string Renombrar(string ruta, string nombreDestino)
        {
            try
            {
                var destino = Path.Combine(Carpeta(), nombreDestino);
                // File.Move without overwrite throws when the target exists, so an earlier PDF
                // with the same name is deleted and replaced.
                if (File.Exists(destino))
                    File.Delete(destino);
                File.Move(ruta, destino);
                return destino;
            }
            catch (Exception ex)
            {
                // The failure is only logged, and the caller keeps working with the original temp
                // path.
                AppLogger.Debug("[CotizacionWhatsApp] No se pudo mover el PDF: " + ex.Message);
                return ruta;
            }
        }
    }
}
