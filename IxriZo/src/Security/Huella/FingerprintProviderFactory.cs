using System;
using IxriZo.Configuracion;

namespace IxriZo.Security.Huella
{
    /// <summary>
    /// Resuelve el proveedor de huella. Clave de Config: HUELLA_PROVEEDOR.
    /// Valores: "digitalpersona" (HID U.are.U) | "zkteco" (SDK ZKFinger, clave
    /// "zkfinger" en versiones previas) | "stub" (sin lector).
    /// </summary>
    public static class FingerprintProviderFactory
    {
        public const string ClaveConfig = "HUELLA_PROVEEDOR";

        /// <summary>
        /// Unknown, empty or unreadable keys fall back to the stub provider, which works without a
        /// reader.
        /// </summary>
        public static IFingerprintProvider Crear()
        {
            return LeerClave() switch
            {
                "digitalpersona" or "dp" or "uareu" => new DigitalPersonaProvider(),
                "zkteco" or "zk" or "zkfinger" => new ZkTecoProvider(),
                _ => new StubFingerprintProvider(),
            };
        }

        public static bool HayProveedorConfigurado()
        {
            var clave = LeerClave();
            // Must list the same aliases as Crear, otherwise a configured reader would be reported
            // as missing.
            return clave == "digitalpersona" || clave == "dp" || clave == "uareu"
                || clave == "zkteco" || clave == "zk" || clave == "zkfinger";
        }

        private static string LeerClave()
        {
            try
            {
                // The key is trimmed and lowercased so matching ignores case and spaces; a config
                // failure reads as empty.
                return (new ConfigService().Get(ClaveConfig)?.Trim() ?? string.Empty).ToLowerInvariant();
            }
            catch { return string.Empty; }
        }
    }
}
