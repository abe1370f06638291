/*
 * Builds the return-requirement policy once per session. The Politica getter reads two flags
 * through ConfigService, passes them to DevolucionCandado.Leer and caches the result under a lock.
 * Any exception caches SinExigencias instead. Invalidar clears the cache so the next read reloads.
 */
using System;
using IxriZo.Configuracion;
using IxriZo.Core.Devoluciones;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>
/// Parámetros de exigencia de las devoluciones (Inventario → Parámetros).
/// Si la lectura falla, queda SIN exigencias.
/// Se lee UNA vez por sesión (cache estático).
/// </summary>
public static class DevolucionCandadoConfig
{
    public const string ClaveTicket  = "DEV_EXIGE_TICKET";
    public const string ClaveCliente = "DEV_REQUIERE_CLIENTE";

    private static readonly object _lock = new();
    /// <summary>
    /// Null means not loaded yet; the getter fills it on first access.
    /// </summary>
    private static DevolucionCandado.Politica? _cache;

    public static DevolucionCandado.Politica Politica
    {
        get
        {
            lock (_lock)
            {
                if (_cache.HasValue) return _cache.Value;
                try
                {
                    var cfg = new ConfigService();
                    _cache = DevolucionCandado.Leer(Bandera(cfg, ClaveTicket),
                                                    Bandera(cfg, ClaveCliente));
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[DevolucionCandadoConfig] " + ex.Message);
                    // The fallback is cached too, so a failed read is not retried until Invalidar
                    // runs.
                    _cache = DevolucionCandado.Politica.SinExigencias;
                }
                return _cache.Value;
            }
        }
    }

    private static bool? Bandera(ConfigService cfg, string clave)
    {
        var raw = (cfg.Get(clave) ?? string.Empty).Trim();
        // A missing or blank value yields null rather than false, so Leer can tell an unset flag
        // from a disabled one.
        if (raw.Length == 0) return null;
        // Only 1, true, si or sí, with case ignored, count as true; for example "yes" or "0"
        // yields false.
        return raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("si", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("sí", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Para el caso de guardar parámetros sin reiniciar.</summary>
    public static void Invalidar() { lock (_lock) _cache = null; }
}
