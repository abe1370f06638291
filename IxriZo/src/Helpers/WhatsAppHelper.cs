using System;
using System.Diagnostics;
using IxriZo.Core.Mensajeria;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Fachada desktop de <see cref="EnvioWhatsApp"/>.
    ///
    /// La normalización del número vive en Core. Este archivo queda con lo poco
    /// que sí requiere una ventana: componer la URL y abrir el navegador del sistema.
    /// </summary>
    public static class WhatsAppHelper
    {
        /// <summary>
        /// Normaliza un número mexicano a formato E.164 sin el '+' inicial.
        /// "555 123 4567" → "525551234567"
        /// </summary>
        public static string NormalizarNumero(string telefono, string ladaPais = "52")
            => EnvioWhatsApp.NormalizarNumero(telefono, ladaPais);

        /// <summary>
        /// Construye la URL <c>wa.me</c> con el mensaje codificado.
        /// </summary>
        public static string ConstruirUrl(string numeroNormalizado, string mensaje)
        {
            // The message is escaped as a single URI data component, so spaces, '&', '#' and line
            // breaks do not split the query string. A null message becomes empty text.
            string msgEncoded = Uri.EscapeDataString(mensaje ?? "");
            return $"https://wa.me/{numeroNormalizado}?text={msgEncoded}";
        }

        /// <summary>
        /// Abre WhatsApp con el cliente y el mensaje pre-armados.
        /// Devuelve false si no se pudo abrir el navegador.
        /// </summary>
        public static bool AbrirChat(string numeroNormalizado, string mensaje)
        {
            try
            {
                var url = ConstruirUrl(numeroNormalizado, mensaje);
                // UseShellExecute is required on .NET Core and later to open a URL. It hands the
                // link to the system's default handler, usually the browser.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("[WhatsAppHelper] No se pudo abrir WhatsApp", ex);
                return false;
            }
        }
    }
}
