using IxriZo.Configuracion;

namespace IxriZo.Ventas;

/// <summary>
/// Spec 434: configuración del aviso automático de cambios de precio.
/// Lee las claves de app una sola vez y las conserva en caché hasta que se llame a Refrescar.
/// </summary>
public static class AvisoPrecioVigenteConfig
{
    public const string ClaveActivo = "POS_AVISA_CAMBIO_PRECIO";
    public const string ClaveMinimo = "POS_AVISA_CAMBIO_PRECIO_MINIMO";

    private static readonly object _candado = new();
    private static bool? _activo;
    private static decimal? _minimo;

    /// <summary>Vuelve a leer las claves (tras guardarlas en Configuración).</summary>
    public static void Refrescar()
    {
        lock (_candado) { _activo = null; _minimo = null; }
    }

    /// <summary>¿El aviso está activo?</summary>
    public static bool Activo
    {
        get
        {
            lock (_candado)
            {
                // A cached value is returned under the lock, so after Refrescar the next reader
                // reloads from ConfigService exactly once.
                if (_activo.HasValue) return _activo.Value;
                try
                {
                    string v = (new ConfigService().Get(ClaveActivo) ?? string.Empty).Trim();
                    // Only "TRUE", "SI" (any case) or "1" enable the notice; a missing key, empty
                    // text or any other value means off.
                    _activo = v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1"
                              || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
                }
                catch { _activo = false; }
                return _activo.Value;
            }
        }
    }

    /// <summary>Mínimo para avisar. Fallback 0.5.</summary>
    public static decimal Minimo
    {
        get
        {
            lock (_candado)
            {
                if (_minimo.HasValue) return _minimo.Value;
                try
                {
                    string v = (new ConfigService().Get(ClaveMinimo) ?? string.Empty).Trim();
                    // Parsing is invariant, so "0.75" reads as 0.75 and "0,75" fails; zero,
                    // negative or unparsable values fall back to 0.5.
                    _minimo = decimal.TryParse(v, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0m ? d : 0.5m;
                }
                catch { _minimo = 0.5m; }
                return _minimo.Value;
            }
        }
    }
}
