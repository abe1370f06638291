using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Configuracion;

/// <summary>
/// Las claves de NetPay: cómo se llaman en el conexion.ini y en la base, cuáles son secretas,
/// qué valor queda efectivo y cuándo alcanza para cobrar.
/// </summary>
public static class NetPayConfiguracion
{
    /// <summary>Una clave de NetPay: su nombre en el conexion.ini y en la base.</summary>
    public sealed record Par(string ClaveIni, string ClaveBase, bool EsSecreto);

    /// <summary>Las claves del bloque NetPay, en el orden en que se escriben.</summary>
    public static readonly IReadOnlyList<Par> Mapa =
    [
        new("NetPayBaseUrl",          "NETPAY_BASE_URL",        false),
        new("NetPayAuthString",       "NETPAY_AUTH_STRING",     true),
        new("NetPayUsername",         "NETPAY_OAUTH_USER",      false),
        new("NetPayPassword",         "NETPAY_OAUTH_PASS",      true),
        new("NetPaySerialNumber",     "NETPAY_SERIAL",          false),
        new("NetPayStoreId",          "NETPAY_STORE_ID",        false),
        new("NetPayCallbackUrl",      "NETPAY_CALLBACK_URL",    false),
        new("NetPayCallbackSecret",   "NETPAY_CALLBACK_SECRET", true),
        new("NetPaySalePath",         "NETPAY_SALE_PATH",       false),
        new("NetPayOAuthPath",        "NETPAY_OAUTH_PATH",      false),
        new("NetPayCancelPath",       "NETPAY_CANCEL_PATH",     false),
        new("NetPayReprintPath",      "NETPAY_REPRINT_PATH",    false),
        new("NetPayWakeDelaySeconds", "NETPAY_WAKE_DELAY_SEG",  false),
    ];

    /// <summary>Las claves de la base que identifican la cuenta de NetPay de la caja.</summary>
    public static readonly IReadOnlyList<string> Identidad = ["NETPAY_OAUTH_USER", "NETPAY_SERIAL", "NETPAY_STORE_ID"];

    /// <summary>Las que se necesitan para cobrar (las mismas que pide NetPayOptions.EstaConfigurado).</summary>
    private static readonly string[] Requeridas =
        ["NETPAY_BASE_URL", "NETPAY_AUTH_STRING", "NETPAY_OAUTH_USER", "NETPAY_OAUTH_PASS", "NETPAY_SERIAL", "NETPAY_STORE_ID"];

    /// <summary>Las claves de la base que escribe el plan de NetPay fuera del mapa.</summary>
    private static readonly string[] Interruptores = ["NETPAY_HABILITADA", "TERMINAL_PROVEEDOR", "NETPAY_TIMEOUT_SEG"];

    /// <summary>Valor del código cuando el conexion.ini no trae la clave (los mismos que lee la base).</summary>
    private static string PorOmision(string claveBase) => claveBase switch
    {
        "NETPAY_BASE_URL"       => "https://api-154.api-netpay.com",
        "NETPAY_OAUTH_PATH"     => "/oauth-service/oauth/token",
        "NETPAY_SALE_PATH"      => "/integration-service/transactions/sale",
        "NETPAY_CANCEL_PATH"    => "/integration-service/transactions/cancel",
        "NETPAY_REPRINT_PATH"   => "/integration-service/transactions/reprint",
        "NETPAY_WAKE_DELAY_SEG" => "0",
        _                       => string.Empty,
    };

    /// <summary>
    /// Los valores efectivos por clave de la base: lo que <paramref name="leer"/> da para la clave
    /// del conexion.ini y, si viene vacío, el valor del código.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Efectivos(Func<string, string?> leer)
    {
        var ef = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Mapa)
        {
            var v = leer(p.ClaveIni);
            ef[p.ClaveBase] = string.IsNullOrWhiteSpace(v) ? PorOmision(p.ClaveBase) : v!.Trim();
        }
        return ef;
    }

    /// <summary>¿Alcanzan los valores efectivos para cobrar?</summary>
    public static bool Completa(IReadOnlyDictionary<string, string>? efectivos)
        => efectivos is not null
           && Requeridas.All(k => efectivos.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v));

    /// <summary>El valor como se compara: sin espacios en los extremos y, en las URL, sin la diagonal final.</summary>
    public static string Normalizar(string clave, string? valor)
    {
        var v = (valor ?? string.Empty).Trim();
        return clave.EndsWith("_URL", StringComparison.OrdinalIgnoreCase) ? v.TrimEnd('/') : v;
    }

    /// <summary>TRUE, 1 o SI, como lee la base NETPAY_HABILITADA.</summary>
    public static bool EsAfirmativo(string? valor)
    {
        var v = (valor ?? string.Empty).Trim();
        return v == "1" || v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>¿Es una clave de la base que sólo se escribe con el plan de NetPay?</summary>
    public static bool EsDestino(string? clave)
        => clave is not null
           && (Mapa.Any(p => p.ClaveBase.Equals(clave.Trim(), StringComparison.OrdinalIgnoreCase))
               || Interruptores.Contains(clave.Trim(), StringComparer.OrdinalIgnoreCase));

    /// <summary>¿Es una clave de NetPay del conexion.ini?</summary>
    public static bool EsClaveIni(string? clave)
        => clave is not null && Mapa.Any(p => p.ClaveIni.Equals(clave.Trim(), StringComparison.OrdinalIgnoreCase));
}
