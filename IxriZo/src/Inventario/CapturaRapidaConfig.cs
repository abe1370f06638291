using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Configuracion del comportamiento de captura rapida en los formularios de captura
    /// (Movimientos de inventario y Compras).
    /// </summary>
    public static class CapturaRapidaConfig
    {
        public const string ClaveMovimientos = "INV_NO_PREGUNTA_CANTIDAD";
        public const string ClaveCompras = "COMPRAS_NO_PREGUNTA_CANTIDAD";

        /// <summary>
        /// null means the setting has not been read yet; only Refrescar sets it back to null, so a
        /// stored false stays cached and is not read again.
        /// </summary>
        private static bool? _movimientos;
        private static bool? _compras;
        private static readonly object _lock = new();

        /// <summary>Si true, Movimientos no pide cantidad al capturar el articulo.</summary>
        public static bool EnMovimientos
        {
            // The read runs inside the lock, so concurrent callers trigger at most one
            // ConfigService lookup per key between refreshes.
            get { lock (_lock) { return _movimientos ??= Leer(ClaveMovimientos); } }
        }

        /// <summary>Si true, Compras no pide cantidad al capturar la linea.</summary>
        public static bool EnCompras
        {
            get { lock (_lock) { return _compras ??= Leer(ClaveCompras); } }
        }

        public static void Refrescar()
        {
            lock (_lock) { _movimientos = null; _compras = null; }
        }

        private static bool Leer(string clave)
        {
            try
            {
                string v = (new ConfigService().Get(clave) ?? string.Empty).Trim();
                if (v.Length == 0) return false;
                // Only TRUE, 1 or SI in any letter case count as true; values such as YES or 2
                // give false.
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Any failure while reading falls back to false, so quantity is still asked for.
                AppLogger.Debug($"[CapturaRapidaConfig] {clave}: {ex.Message}", null);
                return false;
            }
        }
    }
}
