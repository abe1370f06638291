using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Reportes;

/// <summary>
/// Lector (con caché de proceso) del interruptor
/// RPT_FORMATO_NATURALEZA. Por defecto ACTIVO: todos los informes formales toman
/// su membrete y pie de página de Encabezados y pies (Reportes). Desactivarlo
/// devuelve los informes a su formato tradicional, sin tocar código.
/// </summary>
internal static class FormatoReporteConfig
{
    private static readonly object _lock = new();
    /// <summary>
    /// Null means not read yet. Once read, the value holds until Refrescar.
    /// </summary>
    private static bool? _cache;

    /// <summary>True = membrete y pie desde Encabezados y pies. Por defecto encendido.</summary>
    public static bool Activo
    {
        get
        {
            lock (_lock)
            {
                if (_cache.HasValue) return _cache.Value;
                try
                {
                    var svc = new ConfigService();
                    var v = svc.Get("RPT_FORMATO_NATURALEZA");
                    // Empty or missing means on. Only "0" or "false" (any case, trimmed) turn it
                    // off; any other value counts as on.
                    bool activo = string.IsNullOrWhiteSpace(v) ? true
                                  : !(v.Trim() == "0" || v.Trim().Equals("FALSE", StringComparison.OrdinalIgnoreCase));
                    _cache = activo;
                    return activo;
                }
                catch (Exception ex) { AppLogger.Debug("[FormatoReporteConfig] " + ex.Message); return true; }
            }
        }
    }

    /// <summary>
    /// Call after changing the setting so the next read goes back to ConfigService.
    /// </summary>
    public static void Refrescar() { lock (_lock) _cache = null; }
}
