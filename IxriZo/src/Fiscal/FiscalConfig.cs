using System;
using IxriZo.CFDI;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using static IxriZo.Core.Fiscal.IepsReporte;

namespace IxriZo.Fiscal
{
    /// <summary>
    /// Configuración fiscal del emisor para CFDI: RFC, razón social, régimen, lugar de expedición,
    /// rutas de certificado, credenciales del PAC, rutas de salida e impuestos.
    /// Cada valor se lee primero de <c>dbo.EMISOR_CFDI</c> y, si falta, de SystemConfig.
    /// </summary>
    internal sealed class FiscalConfig
    {
        public FiscalConfig()
        {
            var fiscal = new FiscalConfigService();
            var sistema = new SystemConfigService();
            // SystemConfig is loaded once here, before any LeerPrimero call, because every
            // fallback reads from this loaded instance.
            sistema.Load();

            // Emisor: primero EMISOR_CFDI y, si la clave falta, SystemConfig (con sus nombres alternos).
            RFC = LeerPrimero(fiscal, sistema, "EMISOR_RFC", "RFC");
            RazonSocial = LeerPrimero(fiscal, sistema, "EMISOR_RAZON_SOCIAL", "RAZON_SOCIAL");
            RegimenFiscal = LeerPrimero(fiscal, sistema, "EMISOR_REGIMEN_FISCAL", "REGIMEN_FISCAL");
            // The keys are tried in this order. EMISOR_CODIGO_POSTAL sits second, so it fills
            // LugarExpedicion when EMISOR_LUGAR_EXPEDICION is blank.
            LugarExpedicion = LeerPrimero(fiscal, sistema,
                "EMISOR_LUGAR_EXPEDICION", "EMISOR_CODIGO_POSTAL", "LUGAR_EXPEDICION", "CFDI_LugarExpedicion");
            CodigoPostalFiscal = LeerPrimero(fiscal, sistema, "EMISOR_CODIGO_POSTAL");
            // The postal code falls back to LugarExpedicion, which already tries
            // EMISOR_CODIGO_POSTAL among its keys. When both are blank, both stay empty.
            if (string.IsNullOrWhiteSpace(CodigoPostalFiscal))
                CodigoPostalFiscal = LugarExpedicion;

            RutaCER = LeerPrimero(fiscal, sistema, "CERTIFICADO_CER", "RUTA_CER");
            RutaKEY = LeerPrimero(fiscal, sistema, "CERTIFICADO_KEY", "RUTA_KEY");
            // La contraseña del .key se guarda protegida; aquí se recupera en claro para usarla al firmar.
            // Si no se puede recuperar, queda el motivo registrado para que el llamador pueda mostrarlo.
            if (!SecretProtector.TryUnprotect(LeerPrimero(fiscal, sistema, "CERT_PASSWORD", "CERTIFICADO_PASSWORD"), out var passwordCert, out var motivoSecreto))
            {
                MotivoSecretoIlegible = $"Contraseña del CSD (.key): {motivoSecreto}";
                AppLogger.Error("[FiscalConfig] " + MotivoSecretoIlegible);
            }
            // The secret is assigned even if TryUnprotect failed. In that case PasswordKEY holds
            // whatever the out value gave back, and MotivoSecretoIlegible explains why.
            PasswordKEY = passwordCert;

            // URL del timbrado: si no hay una configurada, se usa la URL por defecto.
            var urlTimbrado = LeerPrimero(fiscal, sistema, "PAC_URL_TIMBRADO");
            // Whitespace-only counts as missing, so a blank row cannot leave timbrado without a
            // URL. The nómina and cancellation URLs get no default and may stay empty.
            UrlPACTimbrado = string.IsNullOrWhiteSpace(urlTimbrado) ? UrlPACTimbradoDefault : urlTimbrado;
            UrlPACTimbradoNomina = LeerPrimero(fiscal, sistema, "PAC_URL_TIMBRADO_NOMINA");
            UrlPACCancelacion = LeerPrimero(fiscal, sistema, "PAC_URL_CANCELACION");
            UsuarioPAC = LeerPrimero(fiscal, sistema, "PAC_USUARIO");
            if (!SecretProtector.TryUnprotect(LeerPrimero(fiscal, sistema, "PAC_PASSWORD"), out var passwordPac, out var motivoPac))
            {
                MotivoSecretoIlegible = $"Contraseña del PAC: {motivoPac}";
                AppLogger.Error("[FiscalConfig] " + MotivoSecretoIlegible);
            }
            PasswordPAC = passwordPac;

            RutaXml = LeerPrimero(fiscal, sistema, "RUTA_XML");
            RutaPdf = LeerPrimero(fiscal, sistema, "RUTA_PDF");
            RutaCancelaciones = LeerPrimero(fiscal, sistema, "RUTA_CANCELACIONES");

            Ambiente = LeerPrimero(fiscal, sistema, "AMBIENTE", "PAC_AMBIENTE");
            SerieFactura = LeerPrimero(fiscal, sistema, "SERIE_FACTURA");

            // Impuestos trasladados y retenidos del CFDI, según la configuración.
            ImpuestosFactura = CfdiImpuestosConfig.Crear(
                LeerPrimero(fiscal, sistema, "CFDI_IMP_TRAS_IVA_ACTIVO"),
                LeerPrimero(fiscal, sistema, "CFDI_IMP_TRAS_IVA_TASA", "POS_TASA_IVA"),
                LeerPrimero(fiscal, sistema, "CFDI_IMP_TRAS_IEPS_ACTIVO"),
                LeerPrimero(fiscal, sistema, "CFDI_IMP_TRAS_IEPS_TASA"),
                LeerPrimero(fiscal, sistema, "CFDI_IMP_RET_ISR_ACTIVO"),
                LeerPrimero(fiscal, sistema, "CFDI_IMP_RET_ISR_TASA"),
                LeerPrimero(fiscal, sistema, "CFDI_IMP_RET_IVA_ACTIVO"),
                LeerPrimero(fiscal, sistema, "CFDI_IMP_RET_IVA_TASA"));

            // Interruptor de la caja: cualquier valor que no sea un claro "false" o "0" deja la caja facturando.
            string factCaja = LeerPrimero(fiscal, sistema, "CFDI_CAJA_FACTURA_HABILITADA").Trim();
            // An empty value counts as enabled. Only the exact text "false" (any casing) or "0"
            // turns the checkout switch off. "no", "off" or "2" all leave invoicing on. The value
            // was trimmed above, so " 0 " also disables it.
            FacturaHabilitadaCaja = string.IsNullOrEmpty(factCaja)
                || (!factCaja.Equals("FALSE", StringComparison.OrdinalIgnoreCase) && factCaja != "0");
        }

        /// <summary>
        /// Motivo por el que la contraseña del CSD o del PAC no se pudo recuperar; vacío si se recuperaron.
        /// La contraseña en claro nunca se escribe al log — esto solo registra el motivo del fallo.
        /// </summary>
        public string MotivoSecretoIlegible { get; private set; } = string.Empty;

        /// <summary>URL por defecto del PAC de timbrado.</summary>
        public const string UrlPACTimbradoDefault = "https://app.timbradorxpress.mx/ws/servicio.do?wsdl";

        // Datos del emisor
        public string RFC { get; }
        public string RazonSocial { get; }
        public string RegimenFiscal { get; }

        /// <summary>Código postal del lugar de expedición.</summary>
        public string LugarExpedicion { get; }

        /// <summary>CP fiscal del emisor; si no está configurado, el de <see cref="LugarExpedicion"/>.</summary>
        public string CodigoPostalFiscal { get; }

        // Certificados
        public string RutaCER { get; }
        public string RutaKEY { get; }
        public string PasswordKEY { get; }

        // SAT PAC
        public string UrlPACTimbrado { get; }
        /// <summary>URL del timbrado de CFDI de Nómina.</summary>
        public string UrlPACTimbradoNomina { get; }
        public string UrlPACCancelacion { get; }
        public string UsuarioPAC { get; }
        public string PasswordPAC { get; }

        // Rutas internas
        public string RutaXml { get; }
        public string RutaPdf { get; }
        public string RutaCancelaciones { get; }

        /// <summary>
        /// Ambiente del CFDI. Si AMBIENTE está vacío se toma PAC_AMBIENTE.
        /// </summary>
        public string Ambiente { get; }

        /// <summary>Serie del CFDI.</summary>
        public string SerieFactura { get; }

        /// <summary>
        /// Impuestos trasladados (IVA, IEPS) y retenidos (ISR, IVA) para las facturas, leídos de la configuración.
        /// </summary>
        public CfdiImpuestosConfig ImpuestosFactura { get; }

        /// <summary>
        /// Si la FACTURA ELECTRÓNICA de caja (POS) está habilitada.
        ///
        /// Por defecto está habilitada: si falta la clave nadie la apagó. Solo se considera
        /// deshabilitada si el valor es "false" (sin distinguir mayúsculas) o "0".
        /// </summary>
        public bool FacturaHabilitadaCaja { get; }

        /// <summary>
        /// <c>true</c> si la configuración es suficiente para timbrar un CFDI: RFC del emisor y
        /// certificado de firma localizado (.cer y .key). La URL del PAC no se exige aquí porque
        /// tiene un valor por defecto.
        /// </summary>
        public bool EstaConfigurado =>
            !string.IsNullOrWhiteSpace(RFC)
            && !string.IsNullOrWhiteSpace(RutaCER)
            && !string.IsNullOrWhiteSpace(RutaKEY);

        /// <summary>Constructor para tests. Los impuestos se pasan explícitamente (puede ser null).</summary>
        internal FiscalConfig(string rfc, string razonSocial, string regimenFiscal, string lugarExpedicion,
            CfdiImpuestosConfig impuestos = null)
        {
            // Null arguments become string.Empty, which keeps the same never-null rule as the main
            // constructor.
            RFC = rfc ?? string.Empty;
            RazonSocial = razonSocial ?? string.Empty;
            RegimenFiscal = regimenFiscal ?? string.Empty;
            LugarExpedicion = lugarExpedicion ?? string.Empty;
            RutaCER = "";
            RutaKEY = "";
            PasswordKEY = "";
            UrlPACTimbrado = "";
            UrlPACTimbradoNomina = "";
            UrlPACCancelacion = "";
            UsuarioPAC = "";
            PasswordPAC = "";
            RutaXml = "";
            RutaPdf = "";
            RutaCancelaciones = "";
            Ambiente = "";
            SerieFactura = "";
            // A null tax argument is replaced by an empty CfdiImpuestosConfig, so ImpuestosFactura
            // is never null in this constructor either.
            ImpuestosFactura = impuestos ?? new CfdiImpuestosConfig();
            FacturaHabilitadaCaja = true; // para tests no importa
        }

        /// <summary>
        /// Devuelve el primer valor no vacío: para cada clave, en orden, se busca en EMISOR_CFDI
        /// y luego en SystemConfig. Si ninguna trae valor, devuelve cadena vacía.
        /// </summary>
        private static string LeerPrimero(FiscalConfigService fiscal, SystemConfigService sistema, params string[] claves)
        {
            // The order of the keys is the priority order. With no keys, or only blank values, the
            // result is string.Empty and never null, so callers can safely call Trim and
            // IsNullOrWhiteSpace on it.
            foreach (string clave in claves)
            {
                string valorFiscal = fiscal.GetValue(clave);
                if (!string.IsNullOrWhiteSpace(valorFiscal))
                    return valorFiscal;

                // For each key, SystemConfig is checked right after EMISOR_CFDI, before moving to
                // the next key. A SystemConfig value for an earlier key therefore beats an
                // EMISOR_CFDI value for a later alias.
                string valorSistema = sistema.Get(clave);
                if (!string.IsNullOrWhiteSpace(valorSistema))
                    return valorSistema;
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Lector de claves de <c>dbo.EMISOR_CFDI</c>: la tabla dedicada a la
    /// configuración fiscal del emisor.
    /// </summary>
    internal sealed class FiscalConfigService
    {
        /// <summary>Lee una clave de EMISOR_CFDI.</summary>
        public string GetValue(string clave)
        {
            return GetValue(clave, string.Empty);
        }

        /// <summary>Variante con valor por defecto.</summary>
        public string GetValue(string clave, string defaultValue)
        {
            // An empty default means a missing key comes back as string.Empty, and LeerPrimero
            // then treats it as absent.
            return CfdiConfigStore.Get(clave, defaultValue);
        }
    }

    /// <summary>
    /// Lectura en caché del régimen de IEPS configurado en <c>IEPS_REGIMEN</c>.
    /// </summary>
    public static class IepsRegimenConfig
    {
        private static readonly object _lock = new();
        private static Regimen? _cache;

        /// <summary>
        /// Régimen del IEPS configurado en IEPS_REGIMEN. Cachea el primer valor leído.
        /// </summary>
        public static Regimen Actual
        {
            get
            {
                lock (_lock)
                {
                    if (_cache.HasValue) return _cache.Value;
                    // This starting value is what remains when reading or parsing IEPS_REGIMEN
                    // throws.
                    var r = default(Regimen);
                    try
                    {
                        var cfg = new ConfigService();
                        r = LeerRegimen(cfg.Get("IEPS_REGIMEN"));
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Debug($"[IepsRegimenConfig] {ex.Message}");
                    }
                    // The result is cached even after an exception. In that case the cache holds
                    // default(Regimen), and every later read returns it without trying again until
                    // Refrescar is called.
                    _cache = r;
                    return r;
                }
            }
        }

        /// <summary>
        /// Texto del régimen actual para la nota del reporte.
        /// </summary>
        public static string Nota => NotaRegimen(Actual);

        /// <summary>Forza re-lectura tras el guardado en Configuración (la siguiente llamada cachea de nuevo).</summary>
        public static void Refrescar()
        {
            // This clears the cache inside the same lock as the getter, so a read that is already
            // running finishes before the reset. The next read of Actual goes back to
            // ConfigService.
            lock (_lock) { _cache = null; }
        }
    }
}
