using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Compras
{
    /// <summary>
    /// Configuración del diluyente de bonificaciones en la captura de compras.
    ///
    /// Cuando especializas una compra en un producto y QUITAS al mismo tiempo la
    /// cantidad de otro (la bonificación), por defecto el sistema acepta el stock
    /// negativo que eso produce y lo muestra como aviso. Con esta opción activa,
    /// la cantidad que quitaste se reparte entre las líneas del mismo documento
    /// hasta donde se pueda, sin arriesgar nunca el tope de stock negativo.
    ///
    /// El valor se toma de la tabla Configuraciones y se cachea una sola vez al
    /// primer uso; leerlo una vez por cantidad capturada castigaría la captura.
    /// </summary>
    public static class BonificacionCompraConfig
    {
        public const string Clave = "COMPRAS_BONIFICACION_DILUYE";

        private static readonly object _lock = new object();
        private static bool? _activa;

        /// <summary>
        /// Estado vigente. Al no existir la clave devuelve false: la regla se
        /// activa por configuración y jamás se activa sola.
        /// </summary>
        public static bool Activa
        {
            get
            {
                // The lock keeps two threads from both reading the configuration on first use.
                lock (_lock)
                {
                    // The flag is null until the first read, and Refrescar puts it back to null.
                    // So the first read after a refresh goes to the configuration again and caches
                    // that answer.
                    if (!_activa.HasValue)
                    {
                        _activa = Leer();
                    }
                    return _activa.Value;
                }
            }
        }

        public static void Refrescar()
        {
            lock (_lock)
            {
                // Forgets the cached value, so a configuration change takes effect on the next
                // read of Activa without a restart.
                _activa = null;
            }
        }

        private static bool Leer()
        {
            try
            {
                string valor = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                // An empty or missing value counts as off, so the rule stays off until someone
                // sets it.
                if (valor.Length == 0)
                {
                    return false;
                }
                // Only TRUE, 1 or SI, in any case, turn the rule on. Any other text, such as
                // "yes", leaves it off.
                return valor.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || valor.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || valor.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Ante la duda, la regla no se aplica.
                AppLogger.Debug("[BonificacionCompraConfig] " + ex.Message);
                return false;
            }
        }
    }
}
