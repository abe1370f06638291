using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Articulos;

// The revalidation window is configurable from the app
// (ConfigService → dbo.ProgramaOpcion, see _2026-07-05_PosArticuloRevalidarSegundos.sql) and is ON by
// default with a 2 s window.
// The value is cached and invalidated with Refrescar, without a per-lookup round-trip.
public static class FrescuraCatalogoConfig
{
    public const string Clave = "POS_ARTICULO_REVALIDAR_SEGUNDOS";
    public const int SegundosDefault = 2;
    public const int SegundosMinimo = 1;
    public const int SegundosMaximo = 60;

    static readonly object _lock = new();
    static int? _segundos;

    public static int SegundosVentana
    {
        get
        {
            lock (_lock)
                return _segundos ??= Leer();
        }
    }

    public static void Refrescar()
    {
        // Clearing the cache makes the next SegundosVentana read the stored value again.
        lock (_lock) _segundos = null;
    }

    public static int Acotar(int segundos)
    {
        // Zero or negative gives 0 rather than the minimum, e.g. -5 → 0, 0 → 0, 90 → 60, 30 → 30.
        if (segundos <= 0) return 0;
        if (segundos < SegundosMinimo) return SegundosMinimo;
        if (segundos > SegundosMaximo) return SegundosMaximo;
        return segundos;
    }

    static int Leer()
    {
        try
        {
            var raw = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
            // An empty or non-integer value falls back to 2 s instead of 0; only a stored 0 or
            // negative integer yields 0.
            if (raw.Length == 0) return SegundosDefault;
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var entero))
                return SegundosDefault;
            return Acotar(entero);
        }
        catch (Exception ex)
        {
            // Resiliencia: si la config no se puede leer, cae al default en vez de romper la venta.
            AppLogger.Debug($"[{nameof(FrescuraCatalogoConfig)}] {ex.Message}");
            return SegundosDefault;
        }
    }
}
