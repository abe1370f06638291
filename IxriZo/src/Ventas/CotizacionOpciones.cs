/*
 * Reads two on/off switches that decide whether to ask about sending a quotation by email or by
 * WhatsApp. Each call reads ConfigService again, with no caching. The value counts as on only when
 * it is TRUE, 1 or SI in any case, and a read failure counts as off.
 */
using System;
using IxriZo.Configuracion;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Las preguntas de envío de la cotización por correo y por WhatsApp se encienden de forma independiente.
    /// </summary>
    public static class CotizacionOpciones
    {
        public const string ClavePreguntaCorreo = "COTIZACION_PREGUNTA_CORREO";
        public const string ClavePreguntaWhatsApp = "COTIZACION_PREGUNTA_WHATSAPP";

        public static bool PreguntaCorreo() => Encendida(ClavePreguntaCorreo);
        public static bool PreguntaWhatsApp() => Encendida(ClavePreguntaWhatsApp);

        private static bool Encendida(string clave)
        {
            try
            {
                var v = (new ConfigService().Get(clave) ?? string.Empty).Trim();
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
