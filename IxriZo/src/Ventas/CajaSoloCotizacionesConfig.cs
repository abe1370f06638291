using System;
using IxriZo.Configuracion;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Marca de la caja que SOLO arma cotizaciones y no cobra (se guarda en el renglón de la caja).
    /// </summary>
    public static class CajaSoloCotizacionesConfig
    {
        public const string Clave = "CAJA_SOLO_COTIZACIONES";

        /// <summary>True si esta caja solo cotiza; sin valor o ilegible, cobra normal.</summary>
        public static bool Activa
        {
            get
            {
                try
                {
                    var s = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                    return s == "1" || s.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }
    }
}
