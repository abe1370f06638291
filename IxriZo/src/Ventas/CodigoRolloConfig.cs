using System;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Helper de configuración y lectura del código de barras del ROLLO.
    /// Lee de la configuración:
    ///   - CBROLLO_HABILITADO   (bool)
    ///   - CBROLLO_PREFIJO_C128 (string, default "RLL")
    ///   - CBROLLO_PREFIJO_EAN  (string, default "27")
    ///   - CBROLLO_FORMATO      ("CODE128" | "EAN13")
    ///
    /// Delega el parseo en Core.Inventario.CodigoRollo.
    /// </summary>
    public static class CodigoRolloConfig
    {
        public const string ClaveHabilitado      = "CBROLLO_HABILITADO";
        public const string ClavePrefijoC128     = "CBROLLO_PREFIJO_C128";
        public const string ClavePrefijoEan13    = "CBROLLO_PREFIJO_EAN";
        public const string ClaveFormato         = "CBROLLO_FORMATO";
        public const string FormatoCode128       = "CODE128";
        public const string FormatoEan13         = "EAN13";

        /// <summary>
        /// Settings are read once and cached until Invalidar clears _cargado. All access goes
        /// through _lock.
        /// </summary>
        private static bool   _cargado;
        private static bool   _habilitado;
        private static string _prefC128 = "RLL";
        private static string _prefEan  = "27";
        private static string _formato  = "CODE128";
        private static readonly object _lock = new();

        /// <summary>Fuerza recarga la próxima vez que se lea (llamar tras guardar la configuración).</summary>
        public static void Invalidar()
        {
            lock (_lock) { _cargado = false; }
        }

        public static bool   Habilitado  { get { Cargar(); return _habilitado; } }
        public static string PrefijoCode128 { get { Cargar(); return _prefC128; } }
        public static string PrefijoEan13   { get { Cargar(); return _prefEan;  } }
        public static string Formato        { get { Cargar(); return _formato;  } }
        /// <summary>
        /// Case-insensitive: any format value other than "EAN13" prints Code128.
        /// </summary>
        public static bool   ImprimeEan13   => string.Equals(Formato, FormatoEan13, StringComparison.OrdinalIgnoreCase);

        private static void Cargar()
        {
            lock (_lock)
            {
                if (_cargado) return;
                try
                {
                    var svc = new ConfigService();
                    string hab = (svc.Get(ClaveHabilitado) ?? string.Empty).Trim();
                    // Accepts "TRUE", "SI" (any case) or "1". Anything else, including a missing
                    // value, disables rollo codes.
                    _habilitado = hab.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                                  || hab == "1"
                                  || hab.Equals("SI", StringComparison.OrdinalIgnoreCase);

                    string p128 = (svc.Get(ClavePrefijoC128) ?? string.Empty).Trim();
                    _prefC128 = p128.Length > 0 ? p128 : "RLL";

                    string pEan = (svc.Get(ClavePrefijoEan13) ?? string.Empty).Trim();
                    _prefEan = pEan.Length > 0 ? pEan : "27";

                    string fmt = (svc.Get(ClaveFormato) ?? string.Empty).Trim();
                    _formato = fmt.Length > 0 ? fmt : FormatoCode128;
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[CodigoRolloConfig] " + ex.Message);
                    // On error the feature is disabled but _cargado is still set, so it is not
                    // retried until Invalidar. The prefixes and format keep their previous values.
                    _habilitado = false;
                }
                _cargado = true;
            }
        }

        /// <summary>
        /// Intenta leer un código de barras y resolver si corresponde a un rollo.
        /// Retorna IdLote=0 si no es un código rollo (no afecta otros prefijos), o
        /// IdLote &gt; 0 si lo es y Valido=true.
        /// </summary>
        public static CodigoRolloLeido Leer(string? codigo)
        {
            // When disabled, nothing is parsed, so other barcode handling is unaffected.
            if (!Habilitado) return CodigoRolloLeido.No(string.Empty);
            return CodigoRollo.Leer(codigo, PrefijoEan13, PrefijoCode128);
        }

        /// <summary>Construye el texto del código rollo en el formato configurado (Code128 o EAN-13).</summary>
        public static string Formatear(string? claveArticulo, int idLote)
        {
            // Returns an empty string when disabled or when the lot id is not positive. Callers
            // must handle an empty code.
            if (!Habilitado || idLote <= 0) return string.Empty;
            if (!ImprimeEan13)
                return CodigoRollo.FormatearCode128(claveArticulo, idLote, PrefijoCode128);
            return CodigoRollo.FormatearEan13(claveArticulo, idLote, PrefijoEan13);
        }
    }
}
