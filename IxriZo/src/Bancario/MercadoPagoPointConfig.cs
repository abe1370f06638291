using System;
using IxriZo.Configuracion;

namespace IxriZo.Bancario;

/// <summary>
/// Configuración de la integración MERCADO PAGO POINT, guardada con las claves MP_*.
/// </summary>
public sealed class MercadoPagoPointConfig
{
    public const string KEY_HABILITADA = "MP_HABILITADA";
    public const string KEY_ACCESS_TOKEN = "MP_ACCESS_TOKEN";
    public const string KEY_TERMINAL_ID = "MP_TERMINAL_ID";
    public const string KEY_STORE_ID = "MP_STORE_ID";
    public const string KEY_POS_ID = "MP_POS_ID";
    public const string KEY_TIMEOUT_SEG = "MP_TIMEOUT_SEG";
    public const string KEY_PRINT_ON_TERMINAL = "MP_PRINT_ON_TERMINAL";
    public const string KEY_BASE_URL = "MP_BASE_URL";

    /// <summary>Base predeterminada del API.</summary>
    public const string DEFAULT_BASE_URL = "https://api.mercadopago.com";

    /// <summary>"TRUE"/"1"/"SI" → true. Vacío/configuración ausente → false.</summary>
    public bool Habilitada { get; init; }
    public string AccessToken { get; init; } = "";
    public string TerminalId { get; init; } = "";
    public string StoreId { get; init; } = "";       // opcional
    public string PosId { get; init; } = "";         // opcional
    /// <summary>Tiempo máximo de espera en segundos (tope 180, default 60).</summary>
    public int TimeoutSeg { get; init; } = 60;
    /// <summary>MP_PRINT_ON_TERMINAL: la terminal imprime el comprobante (default true).</summary>
    public bool ImprimeEnTerminal { get; init; } = true;
    /// <summary>Base del API (sin barra final).</summary>
    public string BaseUrl { get; init; } = DEFAULT_BASE_URL;

    /// <summary>Listo para cobrar: habilitada + token + ID de terminal (las únicas obligatorias).</summary>
    public bool EstaConfigurada => Habilitada
        && !string.IsNullOrWhiteSpace(AccessToken)
        && !string.IsNullOrWhiteSpace(TerminalId);

    /// <summary>Lee la configuración actual. Nunca lanza (degrada a "no configurada").</summary>
    public static MercadoPagoPointConfig Cargar()
    {
        // Any failure, including a failure to unprotect the token, returns the default instance.
        // That instance is disabled, so EstaConfigurada is false.
        try
        {
            var cfg = new ConfigService();
            // The trailing slash is removed so callers can append paths starting with "/". A blank
            // value falls back to the default base.
            var baseUrl = (cfg.Get(KEY_BASE_URL) ?? "").Trim().TrimEnd('/');
            return new MercadoPagoPointConfig
            {
                Habilitada = EsTrue(cfg.Get(KEY_HABILITADA)),
                AccessToken = IxriZo.Helpers.SecretProtector.Unprotect(cfg.Get(KEY_ACCESS_TOKEN) ?? "").Trim(),
                TerminalId = (cfg.Get(KEY_TERMINAL_ID) ?? "").Trim(),
                StoreId = (cfg.Get(KEY_STORE_ID) ?? "").Trim(),
                PosId = (cfg.Get(KEY_POS_ID) ?? "").Trim(),
                TimeoutSeg = int.TryParse(cfg.Get(KEY_TIMEOUT_SEG), out var t) && t > 0 ? Math.Min(t, 180) : 60,
                ImprimeEnTerminal = EsTrueDef(cfg.Get(KEY_PRINT_ON_TERMINAL), true),
                BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DEFAULT_BASE_URL : baseUrl,
            };
        }
        catch (Exception ex)
        {
            // Config ilegible = tratada como NO configurada, pero queda en la bitácora.
            Helpers.AppLogger.Debug("[MercadoPagoPointConfig] " + ex.Message);
            return new MercadoPagoPointConfig();
        }
    }

    /// <summary>
    /// "TRUE"/"1"/"SI", sin distinguir mayúsculas y minúsculas.
    /// </summary>
    private static bool EsTrue(string? v)
        => !string.IsNullOrWhiteSpace(v)
           && (v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
               || v == "1"
               || v.Equals("SI", StringComparison.OrdinalIgnoreCase));

    private static bool EsTrueDef(string? v, bool def) => string.IsNullOrWhiteSpace(v) ? def : EsTrue(v);
}
