/*
 * Loads the invoice issuer's fiscal data, certificate paths and PAC credentials once from two
 * configuration services and caches them in a single shared instance. Each property is resolved by
 * trying several key names, so older key names still work. Invalidar drops the cache, and the next
 * Instance access reloads everything.
 */
using System;
using IxriZo.Configuracion;
using IxriZo.Fiscal;

namespace IxriZo.CFDI
{
    internal sealed class EmisorConfig
    {
        /// <summary>
        /// Stays null until the first Instance access, and again after each Invalidar call.
        /// </summary>
        private static EmisorConfig _instance;

        public string RFC { get; }
        public string RazonSocial { get; }
        public string RegimenFiscal { get; }
        public string LugarExpedicion { get; }
        public string RutaCER { get; }
        public string RutaKEY { get; }
        public string PasswordKEY { get; }
        public string UrlPAC { get; }
        public string UsuarioPAC { get; }
        public string PasswordPAC { get; }
        /// <summary>False desactiva el timbrado desde Caja.</summary>
        public bool FacturaHabilitadaCaja { get; }

        private EmisorConfig()
        {
            FiscalConfigService fiscal = new FiscalConfigService();
            SystemConfigService sistema = new SystemConfigService();
            sistema.Load();

            // Se acepta el nombre largo (EMISOR_*) y el corto (RFC, RAZON_SOCIAL...)
            // por compatibilidad con datos capturados en versiones anteriores.
            RFC = LeerPrimero(fiscal, sistema, "EMISOR_RFC", "RFC");
            RazonSocial = LeerPrimero(fiscal, sistema, "EMISOR_RAZON_SOCIAL", "RAZON_SOCIAL");
            RegimenFiscal = LeerPrimero(fiscal, sistema, "EMISOR_REGIMEN_FISCAL", "REGIMEN_FISCAL");
            // Four keys are tried in order, and the first non-blank value wins.
            LugarExpedicion = LeerPrimero(fiscal, sistema,
                "EMISOR_LUGAR_EXPEDICION", "EMISOR_CODIGO_POSTAL",
                "LUGAR_EXPEDICION", "CFDI_LugarExpedicion");

            RutaCER = LeerPrimero(fiscal, sistema, "CERTIFICADO_CER", "RUTA_CER");
            RutaKEY = LeerPrimero(fiscal, sistema, "CERTIFICADO_KEY", "RUTA_KEY");
            PasswordKEY = LeerPrimero(fiscal, sistema, "CERT_PASSWORD", "CERTIFICADO_PASSWORD");

            // When this key is blank in both sources, a fixed built-in endpoint is used instead.
            string url = LeerPrimero(fiscal, sistema, "PAC_URL_TIMBRADO");
            UrlPAC = string.IsNullOrWhiteSpace(url) ? "https://app.timbradorxpress.mx/ws/servicio.do?wsdl" : url;
            UsuarioPAC = LeerPrimero(fiscal, sistema, "PAC_USUARIO");
            PasswordPAC = LeerPrimero(fiscal, sistema, "PAC_PASSWORD");

            // A missing key counts as "TRUE". After trimming, only "FALSE" (in any letter case) or
            // "0" turn invoicing off, so a value like "no" leaves it on.
            string habCaja = fiscal.GetValue("CFDI_CAJA_FACTURA_HABILITADA", "TRUE").Trim();
            FacturaHabilitadaCaja =
                !habCaja.Equals("FALSE", StringComparison.OrdinalIgnoreCase) && habCaja != "0";
        }

        /// <summary>
        /// Each key is checked in the fiscal service first and then in the system service before
        /// the next key is tried. So if EMISOR_RFC is blank in fiscal but set in sistema, the
        /// sistema value wins over a fiscal "RFC". Returns an empty string, never null, when
        /// nothing is found.
        /// </summary>
        private static string LeerPrimero(FiscalConfigService fiscal, SystemConfigService sistema, params string[] claves)
        {
            foreach (string clave in claves)
            {
                string v = fiscal.GetValue(clave);
                if (!string.IsNullOrWhiteSpace(v))
                {
                    return v;
                }

                string s = sistema.Get(clave);
                if (!string.IsNullOrWhiteSpace(s))
                {
                    return s;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the instance on first access and reuses it until Invalidar clears it.
        /// </summary>
        public static EmisorConfig Instance => _instance ?? (_instance = new EmisorConfig());

        /// <summary>
        /// Invalida el cache (los datos fiscales se leen por dos caminos:
        /// FiscalConfigService y SystemConfigService) para que la siguiente
        /// lectura use lo nuevo.
        /// </summary>
        public static void Invalidar()
        {
            _instance = null;
        }

        /// <summary>
        /// Checks only the RFC and both certificate paths. The key password and PAC credentials are
        /// not required.
        /// </summary>
        public bool EstaConfigurado =>
            !string.IsNullOrWhiteSpace(RFC) &&
            !string.IsNullOrWhiteSpace(RutaCER) &&
            !string.IsNullOrWhiteSpace(RutaKEY);
    }
}
