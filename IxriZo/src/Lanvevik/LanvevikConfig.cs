using System;

namespace IxriZo.Lanvevik
{
    /// <summary>
    /// Configuración de la integración con Lanvevik Ejad leída de tblDatosEmpresa.
    ///
    ///   * Depende de LANVEVIK_HABILITADA: sin ella la integración queda deshabilitada.
    ///   * La API Key se guarda protegida y se descifra solo en memoria al cargar.
    ///   * El ambiente (prueba/producción) lo indica el prefijo de la propia key, no
    ///     un campo manual que pueda desalinearse.
    /// </summary>
    public sealed class LanvevikConfig
    {
        /// <summary>
        /// These names are the keys read from the company settings store; renaming one stops Cargar
        /// from finding the stored value.
        /// </summary>
        public const string KEY_HABILITADA = "LANVEVIK_HABILITADA";
        public const string KEY_BASE_URL  = "LANVEVIK_BASE_URL";
        public const string KEY_API_KEY   = "LANVEVIK_API_KEY";
        public const string KEY_TIMEOUT   = "LANVEVIK_TIMEOUT_SEG";
        public const string KEY_NEGOCIO   = "LANVEVIK_NEGOCIO";

        /// <summary>URL base por defecto.</summary>
        public const string DEFAULT_BASE_URL = "https://keishejad.com/api/v1";

        private const string PREFIJO_PRUEBAS    = "kj_test_";
        private const string PREFIJO_PRODUCCION = "kj_live_";

        public bool Habilitada { get; init; }
        public string BaseUrl { get; init; } = DEFAULT_BASE_URL;
        public string ApiKey { get; init; } = "";
        public string Negocio { get; init; } = "";
        public int TimeoutSeg { get; init; } = 30;

        /// <summary>Habilitada, con URL y key cargada (descifrada en memoria). Solo esto autoriza a llamar.</summary>
        public bool EstaConfigurada
        {
            get { return Habilitada && !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ApiKey); }
        }

        /// <summary>
        /// Ambiente deducido de la key. NO se confía en un campo manual: un
        /// "producción" encendido con key de prueba colecta silenciosamente a la
        /// cuenta equivocada.
        /// </summary>
        public string Ambiente
        {
            get
            {
                // The live prefix is checked first and the comparison ignores case, so
                // "KJ_LIVE_..." also counts as LIVE; any other key, including an empty one, yields
                // DESCONOCIDO.
                if (ApiKey.StartsWith(PREFIJO_PRODUCCION, StringComparison.OrdinalIgnoreCase)) return "LIVE";
                if (ApiKey.StartsWith(PREFIJO_PRUEBAS, StringComparison.OrdinalIgnoreCase)) return "TEST";
                return "DESCONOCIDO";
            }
        }

        public bool EsPruebas
        {
            get { return Ambiente == "TEST"; }
        }

        public bool AmbienteDesconocido
        {
            // An empty key is not reported as an unknown environment; only a key that is present
            // but matches neither prefix is.
            get { return !string.IsNullOrWhiteSpace(ApiKey) && Ambiente == "DESCONOCIDO"; }
        }

        /// <summary>
        /// Carga la configuración desde tblDatosEmpresa. Nunca lanza por error de BD:
        /// si falla, devuelve el valor por defecto DESHABILITADO, que es el
        /// comportamiento más seguro posible (no cobrar de más por un error).
        /// </summary>
        public static LanvevikConfig Cargar()
        {
            try
            {
                Configuracion.ConfigService svc = new Configuracion.ConfigService();

                string habilitada = svc.Get(KEY_HABILITADA);
                // The trailing slash is stripped so later paths can be appended with a leading "/"
                // without producing "//"; an all-blank value falls back to DEFAULT_BASE_URL below.
                string baseUrl = (svc.Get(KEY_BASE_URL) ?? "").Trim().TrimEnd('/');
                string protegida = svc.Get(KEY_API_KEY) ?? "";
                string timeout = svc.Get(KEY_TIMEOUT);
                string negocio = (svc.Get(KEY_NEGOCIO) ?? "").Trim();

                int t;
                // Non-numeric, zero or negative timeouts fall back to 30 seconds, and large values
                // are capped at 120; for example "300" gives 120 and "-5" gives 30.
                int segundos = int.TryParse(timeout, out t) && t > 0 ? Math.Min(t, 120) : 30;

                return new LanvevikConfig
                {
                    Habilitada = EsTrue(habilitada),
                    BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DEFAULT_BASE_URL : baseUrl,
                    ApiKey = Helpers.SecretProtector.Unprotect(protegida).Trim(),
                    Negocio = negocio,
                    TimeoutSeg = segundos
                };
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[LanvevikConfig] " + ex.Message);
                // Any failure while reading or unprotecting the settings yields a disabled config,
                // so EstaConfigurada is false and no call is authorized.
                return new LanvevikConfig { Habilitada = false };
            }
        }

        private static bool EsTrue(string v)
        {
            // Only "TRUE" or "SI" in any case, or exactly "1", enable the integration; values such
            // as "yes" or "0" leave it disabled.
            return !string.IsNullOrWhiteSpace(v) &&
                   (v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1" || v.Equals("SI", StringComparison.OrdinalIgnoreCase));
        }
    }
}
