using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Compras
{
    internal static class CompraCajaConfig
    {
        internal const string KEY_DESCUENTA_CAJA = "COMPRAS_DESCUENTA_CAJA";

        /// <summary>
        /// Lee la opción con la misma fuente que la lee la pantalla de configuración.
        ///
        /// Ante la duda (excepción, clave inexistente, valor raro) devuelve FALSO: la
        /// compra no mueve la caja.
        /// </summary>
        internal static bool DescuentaCaja()
        {
            try
            {
                // A missing key gives an empty string and counts as false. Only TRUE, 1 or SI,
                // case-insensitive for the words, turn it on.
                string v = (new ConfigService().Get(KEY_DESCUENTA_CAJA) ?? string.Empty).Trim();
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v == "1"
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Ante la duda, no se ejecuta caja.
                AppLogger.Debug("[CompraCajaConfig] " + ex.Message);
                return false;
            }
        }
    }
}
