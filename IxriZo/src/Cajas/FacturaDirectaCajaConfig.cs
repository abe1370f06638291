using System;
using IxriZo.Configuracion;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Opción del punto de venta: una Factura Directa, ¿asienta su cobro en el corte de caja?
    /// </summary>
    /// <remarks>
    /// El dato vive en una clave de la configuración del sistema. Sin la clave, el valor por
    /// omisión es <b>sí</b>; solo "FALSE", "0" o "NO" lo desactivan.
    /// </remarks>
    internal static class FacturaDirectaCajaConfig
    {
        internal const string KEY_ENTRA_CAJA = "FACTURA_DIRECTA_ENTRA_CAJA";

        internal static bool EntraACaja()
        {
            try
            {
                // Any value other than FALSE, 0 or NO, matched case-insensitively, turns the
                // option on; for example "maybe" counts as yes.
                string v = (new ConfigService().Get(KEY_ENTRA_CAJA) ?? string.Empty).Trim();
                if (v.Length == 0) return true; // sin la clave: sí
                return !v.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
                    && v != "0"
                    && !v.Equals("NO", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[FacturaDirectaCajaConfig] " + ex.Message);
                // If the configuration cannot be read, it falls back to the same default, yes.
                return true;
            }
        }
    }
}
