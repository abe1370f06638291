using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>
/// Parámetro: si el traspaso de mercancía manda costo al hacer corte.
/// Default true. Se lee UNA vez por sesión de la app (cache estático).
/// </summary>
public static class CostoTraspasoConfig
{
    public const string Clave = "INV_TRASPASO_LLEVA_COSTO";

    private static readonly object _lock = new();
    private static bool? _lleva;

    public static bool LlevaCosto
    {
        get
        {
            lock (_lock)
            {
                if (_lleva.HasValue) return _lleva.Value;
                // Default true: an empty, missing or unreadable value leaves cost on transfers.
                bool val = true;
                try
                {
                    // A null from Get is treated like an empty value, so the default stays.
                    string raw = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                    if (raw.Length > 0)
                    {
                        // Solo FALSE/0/NO desactiva; cualquier otro valor conserva default (true).
                        val = !raw.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
                              && raw != "0"
                              && !raw.Equals("NO", StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch (Exception ex) { AppLogger.Debug("[CostoTraspasoConfig] " + ex.Message); }
                // A failed read is cached too, so the default holds until Refrescar is called.
                _lleva = val;
                return val;
            }
        }
    }

    /// <summary>Para tests / invalidación manual por cambio de sistema.</summary>
    public static void Refrescar() { lock (_lock) _lleva = null; }
}
