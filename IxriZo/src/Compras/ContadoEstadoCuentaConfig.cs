using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Compras
{
    /// <summary>
    /// Opción de compras de contado en el estado de cuenta del proveedor. Se lee de la
    /// configuración una sola vez y queda en caché hasta llamar a Refrescar; sin la
    /// clave vale false.
    /// </summary>
    public static class ContadoEstadoCuentaConfig
    {
        public const string Clave = "COMPRAS_CONTADO_EN_ESTADO_CUENTA";

        private static readonly object _lock = new object();
        private static bool? _activa;

        /// <summary>
        /// Read once and then cached under the lock. A later change in configuration is only seen
        /// after Refrescar.
        /// </summary>
        public static bool Activa
        {
            get
            {
                lock (_lock)
                {
                    if (!_activa.HasValue) _activa = Leer();
                    return _activa.Value;
                }
            }
        }

        public static void Refrescar()
        {
            // The next read of Activa goes back to the configuration.
            lock (_lock) { _activa = null; }
        }

        private static bool Leer()
        {
            try
            {
                string valor = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                // An empty or missing value is off. Only TRUE, 1 or SI, in any case, turn it on.
                if (valor.Length == 0) return false;
                return valor.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || valor.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || valor.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Any error reading the configuration is logged and counts as off. That failure is
                // cached until Refrescar.
                AppLogger.Debug("[ContadoEstadoCuentaConfig] " + ex.Message);
                return false;
            }
        }
    }
}
