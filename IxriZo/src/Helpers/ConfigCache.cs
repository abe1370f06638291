/*
 * Caches configuration values by key in a thread-safe dictionary, each entry expiring TtlDefault
 * after it was loaded. Get returns an unexpired entry directly and otherwise reloads it through
 * ConfigService; a null result or any exception becomes an empty string, which is cached like a
 * real value until it expires. GetBool and GetDecimal parse the cached text, and Invalidate or
 * InvalidateAll drop entries so the next Get reloads them.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using IxriZo.Configuracion;

namespace IxriZo.Helpers
{
    public static class ConfigCache
    {
        private static readonly ConcurrentDictionary<string, (string valor, DateTime expira)> _cache = new();

        /// <summary>
        /// Changing this affects only entries loaded afterwards; existing entries keep their stored
        /// expiry.
        /// </summary>
        public static TimeSpan TtlDefault { get; set; } = TimeSpan.FromSeconds(30);

        public static string Get(string clave)
        {
            if (string.IsNullOrWhiteSpace(clave)) return string.Empty;

            if (_cache.TryGetValue(clave, out var hit) && hit.expira > DateTime.UtcNow)
                return hit.valor;

            return _cache.AddOrUpdate(
                clave,
                _ =>
                {
                    string valor;
                    try { valor = new ConfigService().Get(clave) ?? string.Empty; }
                    catch { valor = string.Empty; }
                    return (valor, DateTime.UtcNow + TtlDefault);
                },
                (_, existing) =>
                {
                    // Another thread may have refreshed the entry after the first check, so a
                    // still-valid value is kept rather than reloaded.
                    if (existing.expira > DateTime.UtcNow) return existing;
                    string valor;
                    try { valor = new ConfigService().Get(clave) ?? string.Empty; }
                    catch { valor = string.Empty; }
                    return (valor, DateTime.UtcNow + TtlDefault);
                }
            ).valor;
        }

        public static bool GetBool(string clave, bool defecto = false)
        {
            var v = Get(clave);
            if (string.IsNullOrWhiteSpace(v)) return defecto;
            v = v.Trim().ToUpperInvariant();
            // Any other non-blank text, such as "no" or "2", returns false, not defecto.
            return v == "TRUE" || v == "1" || v == "SI" || v == "SÍ" || v == "YES";
        }

        public static decimal GetDecimal(string clave, decimal defecto = 0m)
        {
            var v = Get(clave);
            // The invariant culture is tried first, so "1.5" reads as 1.5. Thousands separators are
            // not accepted there, so "1,5" goes on to the current-culture attempt.
            if (decimal.TryParse(v, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d)) return d;
            if (decimal.TryParse(v, NumberStyles.Any, CultureInfo.CurrentCulture, out d)) return d;
            // Blank or unparseable text, such as an empty cached value, fails both attempts and
            // lands here.
            return defecto;
        }

        public static void Invalidate(string clave) => _cache.TryRemove(clave, out _);

        public static void InvalidateAll() => _cache.Clear();
    }
}
