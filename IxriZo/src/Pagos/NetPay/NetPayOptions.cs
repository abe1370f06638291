using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace IxriZo.Pagos.NetPay;

using System.Globalization;
using IxriZo.Bancario;
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;

/// <summary>
/// Configuración del cliente NetPay.
/// </summary>
public sealed class NetPayOptions
{
    public const string KeyBaseUrl = "NetPayBaseUrl";
    public const string KeyAuthString = "NetPayAuthString";
    public const string KeyUsername = "NetPayUsername";
    public const string KeyPassword = "NetPayPassword";
    public const string KeySerialNumber = "NetPaySerialNumber";
    public const string KeyStoreId = "NetPayStoreId";
    public const string KeyCallbackUrl = "NetPayCallbackUrl";
    public const string KeyCallbackSecret = "NetPayCallbackSecret";
    public const string KeySalePath = "NetPaySalePath";
    public const string KeyOAuthPath = "NetPayOAuthPath";
    public const string KeyCancelPath = "NetPayCancelPath";
    public const string KeyReprintPath = "NetPayReprintPath";
    public const string KeyWakeDelaySeconds = "NetPayWakeDelaySeconds";

    public string BaseUrl { get; set; } = "https://suite.netpay.com.mx";

    public string OAuthTokenPath { get; set; } = "/gateway/oauth-service/oauth/token";

    public string SalePath { get; set; } = "/gateway/integration-service/transactions/sale";

    /// <summary>REST de cancelación de un cobro ya aprobado.</summary>
    public string CancelPath { get; set; } = "/gateway/integration-service/transactions/cancel";

    /// <summary>REST de reimpresión del comprobante.</summary>
    public string ReprintPath { get; set; } = "/gateway/integration-service/transactions/reprint";

    public string AuthString { get; set; } = string.Empty;

    /// <summary>Usuario del password grant OAuth.</summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>Contraseña del password grant OAuth.</summary>
    public string Password { get; set; } = string.Empty;

    public string SerialNumber { get; set; } = string.Empty;

    public string StoreId { get; set; } = string.Empty;

    public string CallbackUrl { get; set; } = string.Empty;

    public string CallbackSecret { get; set; } = string.Empty;

    public int HttpTimeoutSeconds { get; set; } = 30;

    public int TokenRenewMarginSeconds { get; set; } = 300;

    public int PollIntervalMs { get; set; } = 700;

    public int PollTimeoutSeconds { get; set; } = 90;

    public int OperacionTimeoutSeconds { get; set; } = 120;

    public decimal TopePropinaPct { get; set; } = 25m;

    public string CallbackAckCode { get; set; } = "00";

    public string CallbackAckMessage { get; set; } = "Recibido";

    /// <summary>Segundos de margen para que la terminal despierte. 0 = sin margen.</summary>
    public int WakeDelaySeconds { get; set; }

    /// <summary>El comprobante de la terminal sale por la impresora de la caja.</summary>
    public bool ComprobanteEnImpresora { get; set; }

    /// <summary>El recibo trae la copia del negocio.</summary>
    public bool CopiaNegocio { get; set; }

    public bool MandarPropina { get; set; }

    /// <summary>
    /// Callback settings and paths are not required; only connection, credentials, serial and store
    /// must be non-blank.
    /// </summary>
    public bool EstaConfigurado =>
        !string.IsNullOrWhiteSpace(BaseUrl)
        && !string.IsNullOrWhiteSpace(AuthString)
        && !string.IsNullOrWhiteSpace(Username)
        && !string.IsNullOrWhiteSpace(Password)
        && !string.IsNullOrWhiteSpace(SerialNumber)
        && !string.IsNullOrWhiteSpace(StoreId);

    /// <summary>
    /// Configuración vigente: si el subset NetPay de conexion.ini está completo y esta caja no
    /// tiene la marca de migración, manda el INI; si no, la configuración de la terminal guardada
    /// en la base.
    /// </summary>
    public static NetPayOptions DesdeConfig()
    {
        var ini = LeerIni();

        // The migration mark is only read when the INI is complete, avoiding a database round trip
        // on cajas that cannot use the INI anyway.
        var iniCompleto = NetPayConfiguracion.Completa(EfectivosDelIni(ini));
        // Si la marca no se pudo leer, se sigue con el INI.
        var marcado = iniCompleto ? EstadoMarcaNetPay() : false;
        // An unreadable mark (null) counts as not migrated, so a complete INI keeps working while
        // the database is unreachable.
        var migrada = iniCompleto && marcado.GetValueOrDefault();
        var usarIni = iniCompleto && !migrada;
        // The database row is only loaded when the INI will not be used; passing it here keeps the
        // overload from loading it a second time.
        var opcion = DesdeConfig(ini, migrada, usarIni ? null : TerminalConfig.Cargar());

        // Con el INI, el comprobante, la copia y la propina salen de la configuración local de la terminal.
        if (usarIni)
        {
            var (comprobante, copia) = TerminalConfig.CargarComprobante();
            opcion.ComprobanteEnImpresora = comprobante;
            opcion.CopiaNegocio = copia;

            // The first element of the promotion tuple is discarded; only the tip flag and tip cap
            // are applied.
            var (_, propina, tope) = TerminalConfig.CargarPromocion();
            opcion.MandarPropina = propina;
            opcion.TopePropinaPct = tope;
        }

        return opcion;
    }

    /// <summary>
    /// La precedencia pura de <see cref="DesdeConfig()"/>, sin I/O: <paramref name="ini"/> son las
    /// llaves ya leídas del INI y <paramref name="deLaBase"/> la fila ya cargada (o null si no hay).
    /// Con el INI completo y sin marca manda el INI.
    /// </summary>
    public static NetPayOptions DesdeConfig(IReadOnlyDictionary<string, string>? ini, bool marcaNetPay, TerminalConfig? deLaBase)
    {
        var efectivos = EfectivosDelIni(ini);
        // The INI wins only when complete and unmarked; a partial INI never mixes with database
        // values.
        if (NetPayConfiguracion.Completa(efectivos) && !marcaNetPay)
            return DesdeEfectivos(efectivos);

        return DesdeBase(deLaBase ?? TerminalConfig.Cargar());
    }

    /// <summary>¿Quedó completa la configuración NetPay del INI?</summary>
    public static bool IniCompleto()
        => IxriZo.Core.Configuracion.NetPayConfiguracion.Completa(EfectivosDelIni(LeerIni()));

    /// <summary>Estado de la marca en esta caja (null = no se pudo leer).</summary>
    public static bool? EstadoMarcaNetPay()
    {
        int? idCaja;
        try
        {
            // If the caja context cannot be resolved the id is null, which MarcaConCandado turns
            // into "not marked".
            idCaja = ConfigService.ContextoScope().Item2;
        }
        catch
        {
            idCaja = null;
        }
        return MarcaConCandado(idCaja, () =>
            new ConfigService().EstaCajaMarcada(idCaja, "NETPAY_INI_MIGRADO"));
    }

    /// <summary>
    /// Una marca confirmada se guarda en memoria hasta reiniciar y no se vuelve a preguntar. Si la
    /// lectura falla se avisa una sola vez y se devuelve null.
    /// </summary>
    private static readonly ConcurrentDictionary<int, bool> _marcadas = new();

    internal static void OlvidarMarcasParaPruebas() => _marcadas.Clear();

    public static bool? MarcaConCandado(int? idCaja, Func<bool> leer)
    {
        // A missing, zero or negative caja id is answered as unmarked without calling the reader.
        if (idCaja is not > 0) return false;
        // Only true is cached: a mark once set is assumed never to be cleared until restart, while
        // false is read again each time so a new migration is noticed.
        if (_marcadas.ContainsKey(idCaja.Value)) return true;

        try
        {
            var marcada = leer();
            if (marcada) _marcadas[idCaja.Value] = true;
            return marcada;
        }
        catch (Exception ex)
        {
            // Exchange makes the warning log once per process even with concurrent readers; later
            // failures still return null silently.
            if (System.Threading.Interlocked.Exchange(ref _avisoMarcaIlegible, 1) == 0)
                AppLogger.Warn($"[NetPay] no se pudo leer la marca {"NETPAY_INI_MIGRADO"} de esta caja; mientras no se sepa, " +
                               $"si su conexion.ini tiene NetPay completo se cobra con él: {ex.Message}");
            return null;
        }
    }

    private static int _avisoMarcaIlegible;

    /// <summary>
    /// Opción desde la configuración de la terminal guardada en la base; sin ella o deshabilitada,
    /// queda sin configurar.
    /// </summary>
    public static NetPayOptions DesdeBase(TerminalConfig? cfg)
    {
        // A disabled terminal row yields default options, which fail EstaConfigurado because the
        // credentials are empty.
        if (cfg == null || !cfg.Habilitada)
            return new NetPayOptions();

        return new NetPayOptions
        {
            BaseUrl = cfg.BaseUrl,
            Username = cfg.OauthUser,
            Password = cfg.OauthPass,
            StoreId = cfg.StoreId,
            SerialNumber = cfg.SerialNumber,
            CallbackUrl = cfg.CallbackUrl,
            CallbackSecret = cfg.CallbackSecret,
            AuthString = cfg.AuthString,
            OAuthTokenPath = cfg.OAuthPath,
            SalePath = cfg.SalePath,
            CancelPath = cfg.CancelPath,
            ReprintPath = cfg.ReprintPath,
            WakeDelaySeconds = cfg.WakeDelaySeg,
            PollTimeoutSeconds = cfg.TimeoutSeg > 0 ? cfg.TimeoutSeg : 90,
            ComprobanteEnImpresora = cfg.ComprobanteEnImpresora,
            CopiaNegocio = cfg.CopiaNegocio,
            MandarPropina = cfg.MandarPropina,
            TopePropinaPct = cfg.TopePropinaPct
        };
    }

    /// <summary>
    /// Llaves del subset NetPay leídas de conexion.ini con <see cref="AppConfig.GetGeneral"/>; las
    /// que no aparecen no entran. Los secretos quedan como están guardados.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> LeerIni()
    {
        var ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var par in NetPayConfiguracion.Mapa)
        {
            var v = AppConfig.GetGeneral(par.ClaveIni);
            // Empty INI values are skipped so they count as absent rather than as a set value.
            if (!string.IsNullOrEmpty(v)) ini[par.ClaveIni] = v; // vacío = ausente
        }
        return ini;
    }

    /// <summary>
    /// Llaves efectivas del INI; los secretos se desprotegen aquí y lo demás pasa tal cual.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> EfectivosDelIni(IReadOnlyDictionary<string, string>? ini)
    {
        return IxriZo.Core.Configuracion.NetPayConfiguracion.Efectivos(clave =>
        {
            if (ini == null || !ini.TryGetValue(clave, out var valor)) return string.Empty;
            // Only the auth string, password and callback secret are decrypted; every other key is
            // passed through as read.
            if (!clave.Equals(KeyAuthString, StringComparison.OrdinalIgnoreCase)
                && !clave.Equals(KeyPassword, StringComparison.OrdinalIgnoreCase)
                && !clave.Equals(KeyCallbackSecret, StringComparison.OrdinalIgnoreCase))
                return valor;

            return Desproteger(clave, valor);
        });
    }

    /// <summary>
    /// Opción desde claves ya efectivas. Secretos EN CLARO.
    /// </summary>
    private static NetPayOptions DesdeEfectivos(IReadOnlyDictionary<string, string> ef)
    {
        // Missing keys and null values both become empty strings, so no option is ever null.
        string V(string k) => ef.TryGetValue(k, out var v) ? (v ?? string.Empty) : string.Empty;

        return new NetPayOptions
        {
            BaseUrl = V("NETPAY_BASE_URL"),
            AuthString = V("NETPAY_AUTH_STRING"),
            Username = V("NETPAY_OAUTH_USER"),
            Password = V("NETPAY_OAUTH_PASS"),
            SerialNumber = V("NETPAY_SERIAL"),
            StoreId = V("NETPAY_STORE_ID"),
            CallbackUrl = V("NETPAY_CALLBACK_URL"),
            CallbackSecret = V("NETPAY_CALLBACK_SECRET"),
            SalePath = V("NETPAY_SALE_PATH"),
            OAuthTokenPath = V("NETPAY_OAUTH_PATH"),
            CancelPath = V("NETPAY_CANCEL_PATH"),
            ReprintPath = V("NETPAY_REPRINT_PATH"),
            WakeDelaySeconds = int.TryParse(V("NETPAY_WAKE_DELAY_SEG"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var segundos) ? segundos : 0
        };
    }

    /// <summary>
    /// Un secreto en blanco no se manda a descifrar.
    /// </summary>
    private static string Desproteger(string clave, string almacenado)
    {
        // A blank secret returns empty without a decryption attempt, so no "could not decrypt"
        // warning is raised for it.
        if (string.IsNullOrWhiteSpace(almacenado)) return string.Empty;

        if (SecretProtector.TryUnprotect(almacenado, out var claro, out _)) return claro;

        // Lo que no se puede descifrar no se manda crudo: se avisa y queda vacío.
        TerminalConfig.AvisarSinDescifrar(clave);
        return string.Empty;
    }
}
