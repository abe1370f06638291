using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Switches (config colgante) de revisión de existencias al crear una COTIZACIÓN o un PEDIDO.
    /// </summary>
    public static class ExistenciaDocumentoConfig
    {
        /// <summary>
        /// The configuration keys read for the two switches. Changing these strings makes stored
        /// values stop applying.
        /// </summary>
        public const string ClaveCotizacion = "COTIZACION_SIN_EXISTENCIA";
        public const string ClavePedido = "PEDIDO_SIN_EXISTENCIA";
        private static readonly object _lock = new object();
        private static bool? _cotizacion;
        private static bool? _pedido;

        /// <summary>true (por omisión) = una COTIZACIÓN se hace sin importar si hay existencia.</summary>
        public static bool CotizacionSinExistencia
        {
            // Read once and cached. Later config changes apply only after Refrescar; the lock
            // keeps two threads from reading the value at the same time.
            get { lock (_lock) return _cotizacion ?? (_cotizacion = Leer(ClaveCotizacion, true)).Value; }
        }

        /// <summary>false (por omisión) = un PEDIDO sí revisa la existencia al agregar cada producto.</summary>
        public static bool PedidoSinExistencia
        {
            get { lock (_lock) return _pedido ?? (_pedido = Leer(ClavePedido, false)).Value; }
        }

        /// <summary>Recarga ambos switches desde Configuración.</summary>
        public static void Refrescar()
        {
            lock (_lock)
            {
                // Clearing to null makes the next read of each property go back to configuration.
                _cotizacion = null;
                _pedido = null;
            }
        }

        private static bool Leer(string clave, bool porOmision)
        {
            try
            {
                string v = (new ConfigService().Get(clave) ?? string.Empty).Trim();
                // Empty or missing text falls back to the default for that key. Any other text not
                // in the accepted list means false, not the default.
                if (v.Length == 0) return porOmision;
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ExistenciaDocumentoConfig] " + clave + ": " + ex.Message);
                // A read failure is logged only at debug level, and the default is used and cached
                // until Refrescar.
                return porOmision;
            }
        }
    }
}
