using System;
using Microsoft.Data.SqlClient;
using Dapper;
using IxriZo.Configuracion;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Tope del saldo residual que se tolera en las cuentas de clientes y de proveedores.
    /// Las claves viven en Configuracion; el valor leído queda en caché hasta
    /// <see cref="Refrescar"/>.
    /// </summary>
    public static class SaldoResidualConfig
    {
        public const string ClaveClientes = "CXC_SALDO_RESIDUAL_MAXIMO";
        public const string ClaveProveedores = "CXP_SALDO_RESIDUAL_MAXIMO";

        private static readonly object _lock = new object();
        private static decimal? _clientes;
        private static decimal? _proveedores;

        public static decimal MaximoClientes
            => Leer(ClaveClientes, ref _clientes);

        public static decimal MaximoProveedores
            => Leer(ClaveProveedores, ref _proveedores);

        /// <summary>El comprador acaba de guardar la configuración:
        /// la siguiente lectura debe tomar el valor nuevo.</summary>
        public static void Refrescar()
        {
            // Both limits are cleared together, so saving either key makes the next read of both
            // go back to Configuracion.
            lock (_lock) { _clientes = null; _proveedores = null; }
        }

        /// <summary>
        /// The lock covers both the configuration read and the cache write, so concurrent first
        /// reads query the configuration only once.
        /// </summary>
        private static decimal Leer(string clave, ref decimal? cache)
        {
            lock (_lock)
            {
                if (cache.HasValue) return cache.Value;
                decimal valor = 0m;
                try
                {
                    // The stored value is parsed with the same routine as the discount
                    // percentages.
                    valor = IxriZo.Ventas.DescuentoPoliticaConfig.Porcentaje(
                        new ConfigService().Get(clave));
                }
                catch (Exception ex)
                {
                    // Any read or parse failure is logged and caches 0, so a broken key gives a 0
                    // limit until Refrescar is called instead of failing every time.
                    Helpers.AppLogger.Debug("[SaldoResidualConfig] " + ex.Message);
                }
                cache = valor;
                return valor;
            }
        }
    }
}
