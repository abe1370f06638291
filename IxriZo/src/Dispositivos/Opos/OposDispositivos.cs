/*
 * Answers configuration questions about OPOS devices: whether each one is set to OPOS mode, and
 * which logical name and ProgId to use. Every read goes through three helpers that trim the stored
 * value and swallow lookup errors. On failure they fall back to an empty mode, a default name or a
 * null ProgId.
 */
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>
    ///     Lee de la configuración qué dispositivos van por OPOS y con qué nombre
    ///     lógico y ProgId.
    /// </summary>
    internal static class OposDispositivos
    {
        public static bool EscanerEsOpos(ConfigService cfg) => Modo(cfg, "DEV_ESCANER_MODO") == "OPOS";

        public static bool BasculaEsOpos(ConfigService cfg) => Modo(cfg, "DEV_BASCULA_MODO") == "OPOS";

        public static bool CajonEsOpos(ConfigService cfg) => Modo(cfg, "DEV_CAJON_MODO") == "OPOS";

        public static bool ImpresoraEsOpos(ConfigService cfg) => ImpresoraModo(cfg) == ModoImpresora.Opos;

        /// <summary>
        /// Unlike the other devices, the printer's normalized mode text is turned into a
        /// ModoImpresora by TicketEscPos.LeerModo rather than compared with "OPOS" directly.
        /// </summary>
        public static ModoImpresora ImpresoraModo(ConfigService cfg)
            => TicketEscPos.LeerModo(Modo(cfg, "DEV_IMPRESORA_MODO"));

        public static string EscanerNombre(ConfigService cfg) => Nombre(cfg, "DEV_ESCANER_OPOS_NOMBRE", "Scanner");

        public static string EscanerProgId(ConfigService cfg) => ProgId(cfg, "DEV_ESCANER_OPOS_PROGID");

        public static string BasculaNombre(ConfigService cfg) => Nombre(cfg, "DEV_BASCULA_OPOS_NOMBRE", "Scale");

        public static string BasculaProgId(ConfigService cfg) => ProgId(cfg, "DEV_BASCULA_OPOS_PROGID");

        public static string CajonNombre(ConfigService cfg) => Nombre(cfg, "DEV_CAJON_OPOS_NOMBRE", "CashDrawer");

        public static string CajonProgId(ConfigService cfg) => ProgId(cfg, "DEV_CAJON_OPOS_PROGID");

        public static string ImpresoraNombre(ConfigService cfg) => Nombre(cfg, "DEV_IMPRESORA_OPOS_NOMBRE", "POSPrinter");

        public static string ImpresoraProgId(ConfigService cfg) => ProgId(cfg, "DEV_IMPRESORA_OPOS_PROGID");

        private static string Modo(ConfigService cfg, string clave)
        {
            // Upper-casing with the invariant culture makes " opos " match "OPOS". A failing
            // lookup reads as empty, which matches no mode.
            try { return (cfg.Get(clave) ?? string.Empty).Trim().ToUpperInvariant(); }
            catch { return string.Empty; }
        }

        private static string Nombre(ConfigService cfg, string clave, string defecto)
        {
            try
            {
                var valor = (cfg.Get(clave) ?? string.Empty).Trim();
                return string.IsNullOrWhiteSpace(valor) ? defecto : valor;
            }
            catch { return defecto; }
        }

        private static string ProgId(ConfigService cfg, string clave)
        {
            try
            {
                var valor = (cfg.Get(clave) ?? string.Empty).Trim();
                // A blank value means no ProgId, so device constructors such as
                // OposCashDrawerDevice use their own default.
                return string.IsNullOrWhiteSpace(valor) ? null : valor;
            }
            catch { return null; }
        }
    }
}
