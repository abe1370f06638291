using System;
using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Política de doble conteo leída de la configuración. Las 4 claves están
    /// apagadas por defecto.
    /// </summary>
    public static class ConteoDobleConfig
    {
        public const string ClaveExigir     = "CONTEO_DOBLE_VERIFICACION";
        public const string ClaveAlcance    = "CONTEO_DOBLE_ALCANCE";
        public const string ClaveTolerancia = "CONTEO_DOBLE_TOLERANCIA";
        public const string ClaveOtroContador = "CONTEO_DOBLE_OTRO_CONTADOR";

        /// <summary>
        /// This cache is separate from ConteoCiclicoService's, and each one has its own Refrescar.
        /// </summary>
        private static readonly object _lock = new();
        private static PoliticaDobleConteo? _cache;

        /// <summary>La política vigente. Se cachea en memoria: se consulta al capturar y al
        /// cerrar un conteo, y rehacer los SELECT por renglón volvería lenta la lista.</summary>
        public static PoliticaDobleConteo Politica(bool ceroNoCapturado)
        {
            PoliticaDobleConteo vigente;
            lock (_lock)
            {
                // If Leer fails it returns the off policy, and that policy stays cached until
                // Refrescar is called.
                _cache ??= Leer();
                vigente = _cache!.Value;
            }
            // Change this only on the local copy: if the cached value were modified, one caller's
            // ceroNoCapturado would leak into the next.
            vigente.CeroNoCapturado = ceroNoCapturado;
            return vigente;
        }

        /// <summary>Llamar al cambiar algo en Parámetros para que el cambio aplique ya.</summary>
        public static void Refrescar()
        {
            lock (_lock) _cache = null;
        }

        private static PoliticaDobleConteo Leer()
        {
            try
            {
                var cfg = new ConfigService();
                var exigir = EsSi(cfg.Get(ClaveExigir));
                return new PoliticaDobleConteo(
                    exigir,
                    (cfg.Get(ClaveAlcance) ?? string.Empty).Trim()
                        .StartsWith("TODO", StringComparison.OrdinalIgnoreCase)
                        ? AlcanceDobleConteo.Todo
                        : AlcanceDobleConteo.Diferencias,
                    LeerDecimal(cfg.Get(ClaveTolerancia)),
                    // La colaboración arranca APAGADA: hay que activarla a propósito.
                    EsSi(cfg.Get(ClaveOtroContador)),
                    false);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ConteoDobleConfig] " + ex.Message);
                // This fallback matches the default of the four keys, so a configuration error
                // never enables double counting.
                return new PoliticaDobleConteo(false, AlcanceDobleConteo.Diferencias, 0m, false, false);
            }
        }

        private static bool EsSi(string? v)
        {
            var t = (v ?? string.Empty).Trim();
            return t == "1" || t.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || t.Equals("SI", StringComparison.OrdinalIgnoreCase)
                || t.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
        }

        private static decimal LeerDecimal(string? v)
        {
            // A comma is accepted as the decimal separator; for example "0,5" gives 0.5. Text that
            // also has thousands separators can end up misparsed.
            var t = (v ?? string.Empty).Trim().Replace(',', '.');
            if (t.Length == 0) return 0m;
            if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
                return 0m;
            // The sign is dropped, so "-2" is treated as a tolerance of 2.
            return Math.Abs(d);
        }
    }
}
