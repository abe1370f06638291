using System;
using IxriZo.Configuracion;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Parámetro <c>POS_AVISA_OFERTA</c>: si el punto de venta avisa de las ofertas. Sin valor queda activo.
    /// </summary>
    public static class AvisoOfertaConfig
    {
        public const string Clave = "POS_AVISA_OFERTA";

        /// <summary>
        /// Cached after the first read; null means "not read yet".
        /// </summary>
        private static bool? _activo;
        private static readonly object _lock = new();

        public static bool Activo
        {
            get
            {
                // The lock makes sure only one thread queries the database when the cache is
                // empty.
                lock (_lock)
                {
                    if (_activo.HasValue) return _activo.Value;
                    _activo = Leer();
                    return _activo.Value;
                }
            }
        }
        /// <summary>
        /// Recarga el valor en la próxima vez que consulta.
        /// </summary>
        public static void Refrescar()
        {
            // Once this runs, the next read of Activo goes to the database again.
            lock (_lock) { _activo = null; }
        }
        /// <summary>
        /// Lee el valor de BD. No lanza excepciones: por default está activo (es conveniente).
        /// </summary>
        private static bool Leer()
        {
            try
            {
                string valor = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                // Vacío o sin registro -> está activo.
                if (valor.Length == 0) return true;
                // Only TRUE, 1 or SI, in any letter case, turn notices on; any other non-empty
                // value, such as NO or 0, turns them off.
                return valor.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || valor.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || valor.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[AvisoOfertaConfig] " + ex.Message);
                // A failed read turns notices on, and that value stays cached until Refrescar is
                // called.
                return true;
            }
        }
    }
}
