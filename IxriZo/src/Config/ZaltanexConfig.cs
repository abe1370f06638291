using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Config;

/// <summary>
/// La configuración de la asistencia de IA (Zaltanex sobre Claude), leída de la configuración
/// de la caja con las mismas claves que guardan las pantallas de configuración de IA.
/// </summary>
public static class ZaltanexConfig
{
    /// <summary>Modelo por omisión cuando no se indica ninguno.</summary>
    private const string ModeloPorOmision = "claude-sonnet-5";

    /// <summary>La clave de la API en claro (se guarda cifrada; vacía si no se pudo descifrar).</summary>
    public static string ClaudeApiKey => SecretProtector.Unprotect(ConfigCaja.Get("Claude_ApiKey", string.Empty)) ?? string.Empty;

    public static string ClaudeModelo => Texto("Claude_Modelo", ModeloPorOmision);

    /// <summary>Modelo barato que decide qué herramienta usar (Haiku).</summary>
    public static string ClaudeModeloRouter => Texto("Claude_ModeloRouter", "claude-haiku-4-5");

    public static bool IAActiva =>
        string.Equals(ConfigCaja.Get("IA_Activa", "false").Trim(), "true", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Confianza mínima (0 a 1) para aceptar una sugerencia de la IA sin revisión.</summary>
    public static double IAConfianzaMinima =>
        double.TryParse(ConfigCaja.Get("IA_ConfianzaMinima", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
        && v >= 0 && v <= 1 ? v : 0.7;

    private static string Texto(string clave, string porOmision)
    {
        var v = ConfigCaja.Get(clave, string.Empty).Trim();
        return v.Length > 0 ? v : porOmision;
    }
}
