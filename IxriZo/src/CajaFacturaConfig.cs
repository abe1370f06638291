using System;
using IxriZo.Configuracion;

namespace IxriZo
{
    /// <summary>
    /// Marca de la caja que NO factura en el punto de venta (se guarda en la configuración de la caja).
    /// </summary>
    internal static class CajaFacturaConfig
    {
        public const string Clave = "CAJA_NO_FACTURA";

        /// <summary>True si esta caja no ofrece Ticket/Factura; sin valor o ilegible, factura normal.</summary>
        public static bool CajaNoFactura
        {
            get
            {
                try
                {
                    var s = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                    return s == "1" || s.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                        || s.Equals("SI", StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }
    }
}
