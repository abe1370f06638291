using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Core.Bancario;
using IxriZo.Core.Configuracion;

namespace IxriZo.Bancario;

/// <summary>
/// Configuraci—n de la terminal NetPay Smart, le’da de la tabla
/// <c>CONFIGURACIONES</c> (pareja clave/valor que ya administra el m—dulo de
/// configuraci—n).
///
/// USO: <c>var cfg = TerminalConfig.Cargar();</c> y se pasa a
/// <see cref="NetPaySmartService"/>.
/// </summary>
public sealed class TerminalConfig
{
    // ---------------------------------------------------- Claves de CONFIGURACIONES
    public const string KEY_HABILITADA = "NETPAY_HABILITADA";        // TRUE / FALSE
    public const string KEY_BASE_URL   = "NETPAY_BASE_URL";
    public const string KEY_STORE_ID   = "NETPAY_STORE_ID";
    public const string KEY_SERIAL     = "NETPAY_SERIAL";
    public const string KEY_CALLBACK_URL = "NETPAY_CALLBACK_URL";
    public const string KEY_OAUTH_USER = "NETPAY_OAUTH_USER";
    public const string KEY_OAUTH_PASS = "NETPAY_OAUTH_PASS";          // se cifra
    public const string KEY_SANDBOX    = "NETPAY_SANDBOX";              // TRUE / FALSE
    public const string KEY_TIMEOUT_SEG = "NETPAY_TIMEOUT_SEG";         // segundos de operaci—n
    public const string KEY_COMPROBANTE = "NETPAY_COMPROBANTE";         // ticket: IMPRESORA o PANTALLA
    public const string KEY_COPIA_NEGOCIO = "NETPAY_COMPROBANTE_COPIA_NEGOCIO"; // copia para el negocio
    public const string KEY_MSI        = "NETPAY_MSI";                  // meses sin intereses, "3,6"
    public const string KEY_PROPINA    = "NETPAY_PROPINA";              // TRUE / FALSE
    public const string KEY_PROPINA_TOPE = "NETPAY_PROPINA_TOPE_PCT";   // tope de la propina en %
    public const string KEY_AUTH_STRING = "NETPAY_AUTH_STRING";
    public const string KEY_CALLBACK_SECRET = "NETPAY_CALLBACK_SECRET"; // se cifra
    public const string KEY_DEV_API_KEY = "NETPAY_DEV_API_KEY";         // se cifra
    public const string KEY_DEV_URL_TICKET = "NETPAY_DEV_URL_TICKET";
    public const string KEY_DEV_URL = "NETPAY_DEV_URL";
    public const string KEY_SALE_PATH = "NETPAY_SALE_PATH";
    public const string KEY_OAUTH_PATH = "NETPAY_OAUTH_PATH";
    public const string KEY_CANCEL_PATH = "NETPAY_CANCEL_PATH";
    public const string KEY_REPRINT_PATH = "NETPAY_REPRINT_PATH";
    /// <summary>Segundos de espera antes de mandar la transacci—n cuando se
    /// acaba de despertar la terminal.</summary>
    public const string KEY_WAKE_DELAY_SEG = "NETPAY_WAKE_DELAY_SEG";

    /// <summary>
    /// All properties are init-only, so an instance does not change after Cargar or DesdeValores
    /// builds it.
    /// </summary>
    public bool Habilitada { get; init; }
    public string BaseUrl { get; init; } = DEFAULT_BASE_URL;
    public string StoreId { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public string CallbackUrl { get; init; } = "";
    public string OauthUser { get; init; } = "";
    public string OauthPass { get; init; } = "";
    /// <summary>
    /// Defaults to sandbox; DesdeValores keeps this true when the key is missing or blank.
    /// </summary>
    public bool Sandbox { get; init; } = true;
    public int TimeoutSeg { get; init; } = 90;
    /// <summary>C?mo sale el ticket: en la impresora de tickets o en pantalla.</summary>
    public bool ComprobanteEnImpresora { get; init; }
    public bool CopiaNegocio { get; init; }
    /// <summary>"N,M". VacÝo si el negocio no tiene meses sin intereses.</summary>
    public string MesesSinIntereses { get; init; } = "";
    public bool MandarPropina { get; init; }
    /// <summary>
    /// 25 is the same cap that CargarPromocion returns when its read fails.
    /// </summary>
    public decimal TopePropinaPct { get; init; } = 25m;
    public string AuthString { get; init; } = "YOUR_NETPAY_AUTH_STRING";
    public string CallbackSecret { get; init; } = "";
    public string DevolucionApiKey { get; init; } = "";
    public string DevolucionUrlTicket { get; init; } = "";
    public string DevolucionUrl { get; init; } = "";
    public string OAuthPath { get; init; } = "/oauth-service/oauth/token";
    public string SalePath { get; init; } = "/integration-service/transactions/sale";
    public string CancelPath { get; init; } = "/integration-service/transactions/cancel";
    public string ReprintPath { get; init; } = "/integration-service/transactions/reprint";
    public int WakeDelaySeg { get; init; }

    public const string DEFAULT_BASE_URL = "https://api-154.api-netpay.com";

    /// <summary>¨Hay con qu‚ conectar?: habilitada y con los datos obligatorios.</summary>
    public bool EstaConfigurada =>
        Habilitada && !string.IsNullOrWhiteSpace(BaseUrl)
        && !string.IsNullOrWhiteSpace(StoreId) && !string.IsNullOrWhiteSpace(SerialNumber)
        && !string.IsNullOrWhiteSpace(OauthUser) && !string.IsNullOrWhiteSpace(OauthPass);

    // -------------------------------------------------------------- Carga
    /// <summary>
    /// Lee la configuraci—n de la base. No lanza excepciones: si falta algo, las
    /// propiedades simplemente vienen vac’as y <see cref="EstaConfigurada"/>
    /// da false.
    /// </summary>
    public static TerminalConfig Cargar()
    {
        // The catch returns a default instance with Habilitada false, so EstaConfigurada is false
        // and callers never see an exception from loading.
        try
        {
            var cfg = new ConfigService();
            // The key is passed straight to ConfigService; any exception it throws during the read
            // is handled by the catch.
            return DesdeValores(clave => cfg.Get(clave));
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[TerminalConfig] " + ex.Message);
            return new TerminalConfig();
        }
    }

    /// <summary>Construye la configuraci—n desde un lector de valores. <paramref name="leer"/>
    /// recibe la clave y devuelve su valor (o null). Es est tico y no toca la base,
    /// para poder probarse sin un SQL Server.</summary>
    public static TerminalConfig DesdeValores(Func<string, string?> leer)
    {
        // Every raw value is trimmed and null becomes "", so a missing key and an empty key behave
        // the same in every field below.
        string L(string k) => (leer(k) ?? "").Trim();
        var baseUrl = L(KEY_BASE_URL).TrimEnd('/');
        var authActual = L(KEY_AUTH_STRING);
        // An empty stored value keeps the placeholder default instead of going through Descifrar;
        // a value that fails to decrypt ends up as "", not the placeholder.
        var auth = authActual.Length == 0 ? "YOUR_NETPAY_AUTH_STRING" : Descifrar(KEY_AUTH_STRING, authActual);

        return new TerminalConfig
        {
            Habilitada    = EsTrue(L(KEY_HABILITADA)),
            BaseUrl       = string.IsNullOrWhiteSpace(baseUrl) ? DEFAULT_BASE_URL : baseUrl,
            StoreId       = L(KEY_STORE_ID),
            SerialNumber  = L(KEY_SERIAL),
            CallbackUrl   = L(KEY_CALLBACK_URL).TrimEnd('/'),
            OauthUser     = L(KEY_OAUTH_USER),
            OauthPass     = Descifrar(KEY_OAUTH_PASS, L(KEY_OAUTH_PASS)).Trim(),
            Sandbox       = EsTrueDef(L(KEY_SANDBOX), true),
            TimeoutSeg    = MigracionIni.TimeoutLeidoPorLaBase(L(KEY_TIMEOUT_SEG)),
            ComprobanteEnImpresora = NetPayComprobante.EnImpresora(L(KEY_COMPROBANTE)),
            CopiaNegocio           = EsTrue(L(KEY_COPIA_NEGOCIO)),
            MesesSinIntereses      = NetPayPromocion.FormatearPlazos(NetPayPromocion.LeerPlazos(L(KEY_MSI))),
            MandarPropina          = EsTrue(L(KEY_PROPINA)),
            TopePropinaPct         = NetPayPromocion.LeerTope(L(KEY_PROPINA_TOPE)),
            AuthString             = auth.Trim(),
            CallbackSecret         = Descifrar(KEY_CALLBACK_SECRET, L(KEY_CALLBACK_SECRET)).Trim(),
            DevolucionApiKey       = Descifrar(KEY_DEV_API_KEY, L(KEY_DEV_API_KEY)).Trim(),
            DevolucionUrlTicket    = L(KEY_DEV_URL_TICKET),
            DevolucionUrl          = L(KEY_DEV_URL),
            OAuthPath              = Ruta(L(KEY_OAUTH_PATH), "/oauth-service/oauth/token"),
            SalePath               = Ruta(L(KEY_SALE_PATH), "/integration-service/transactions/sale"),
            CancelPath             = Ruta(L(KEY_CANCEL_PATH), "/integration-service/transactions/cancel"),
            ReprintPath            = Ruta(L(KEY_REPRINT_PATH), "/integration-service/transactions/reprint"),
            WakeDelaySeg           = int.TryParse(L(KEY_WAKE_DELAY_SEG), System.Globalization.NumberStyles.Integer,
                                                  System.Globalization.CultureInfo.InvariantCulture, out var wk) ? wk : 0,
        };
    }

    /// <summary>
    /// A blank or whitespace path falls back to the built-in default, so a path key can be cleared
    /// in the table without breaking requests.
    /// </summary>
    private static string Ruta(string v, string omision) => string.IsNullOrWhiteSpace(v) ? omision : v;

    /// <summary>Descifra un valor guardado. Si NO se puede descifrar (lo escribi—
    /// otra m quina, por ejemplo), devuelve "" y NO el texto cifrado crudo:
    /// mandarle eso a OAuth o a la API solo produce un error sin explicaci—n.
    /// Al vaciarse, el motivo es evidente y basta con reescribir el valor
    /// desde esta m quina.</summary>
    internal static string Descifrar(string clave, string almacenado)
    {
        if (string.IsNullOrEmpty(almacenado)) return string.Empty;
        // The reason for the failure is discarded here; the only trace is the one-time warning
        // below.
        if (SecretProtector.TryUnprotect(almacenado, out var claro, out _)) return claro;
        AvisarSinDescifrar(clave);
        // An empty result makes EstaConfigurada false for OauthPass, instead of sending ciphertext
        // as a credential.
        return string.Empty;
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte>
        _avisados = new(StringComparer.OrdinalIgnoreCase);

    internal static void AvisarSinDescifrar(string clave)
    {
        // Una vez por clave y por proceso: por clave para no callar otros
        // campos cifrados, por proceso para no repetirlo en cada transacci—n.
        if (_avisados.TryAdd(clave, 0))
        {
            AppLogger.Warn($"No se pudo descifrar {clave} de NetPay en esta computadora.");
        }
    }

    /// <summary>Carga s—lo las opciones de impresi—n del ticket. La lectura es
    /// corta y tolerante a fallos para que no frene el cobro: ante cualquier
    /// error devuelve el valor seguro por omisi—n.</summary>
    public static (bool EnImpresora, bool Copia) CargarComprobante()
    {
        try
        {
            var cfg = new ConfigService();
            return (NetPayComprobante.EnImpresora(cfg.Get(KEY_COMPROBANTE)),
                    EsTrue((cfg.Get(KEY_COPIA_NEGOCIO) ?? "").Trim()));
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[TerminalConfig] comprobante: " + ex.Message);
            // On failure the ticket options fall back to "not on printer" and "no business copy".
            return (false, false);
        }
    }

    /// <summary>Lee los Meses sin Intereses y la propina para el cobro. Nunca
    /// lanza: ante cualquier error devuelve el valor seguro por omisi—n.</summary>
    public static (string Meses, bool Propina, decimal Tope) CargarPromocion()
    {
        try
        {
            var cfg = new ConfigService();
            return (NetPayPromocion.FormatearPlazos(NetPayPromocion.LeerPlazos(cfg.Get(KEY_MSI))),
                    EsTrue((cfg.Get(KEY_PROPINA) ?? "").Trim()),
                    NetPayPromocion.LeerTope(cfg.Get(KEY_PROPINA_TOPE)));
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[TerminalConfig] meses y propina: " + ex.Message);
            // On failure there are no installment plans, no tip, and the same 25% cap as the
            // property default.
            return (string.Empty, false, 25m);
        }
    }
    /// <summary>
    /// Only "TRUE", "SI" (case-insensitive) or "1" count as true; anything else, including "yes" or
    /// "2", is false.
    /// </summary>
    private static bool EsTrue(string? v) =>
        !string.IsNullOrWhiteSpace(v) && (v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                                          || v == "1" || v.Equals("SI", StringComparison.OrdinalIgnoreCase));

    /// <summary>Como EsTrue, pero si el valor no existe usa el por omisi—n dado.
    /// As Sandbox sigue arrancando en true hasta que alguien datos de verdad.</summary>
    private static bool EsTrueDef(string? v, bool def) =>
        string.IsNullOrWhiteSpace(v) ? def : EsTrue(v);
}
