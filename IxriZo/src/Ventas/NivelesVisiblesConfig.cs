using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Ventas;

/// <summary>
/// Lo leído de la llave POS_NIVEL_PRECIO_MAXIMO: el nivel de precio máximo visible, interpretado por
/// <see cref="IxriZo.Core.Ventas.NivelesVisibles"/>.
/// </summary>
public static class NivelesVisiblesConfig
{
    public const string Clave = "POS_NIVEL_PRECIO_MAXIMO";

    private static readonly object _lock = new();
    private static int? _nivel;

    /// <summary>
    /// Se lee una vez y se recuerda hasta <see cref="Refrescar"/>. 0 si no se pudo leer.
    /// </summary>
    public static int NivelMaximo
    {
        get
        {
            // A failed read stores 0 and keeps it until Refrescar, so the key is not retried on
            // every access.
            lock (_lock)
                return _nivel ?? (_nivel = Leer()).Value;
        }
    }

    /// <summary>Para que un cambio se note sin reabrir la caja.</summary>
    public static void Refrescar()
    {
        lock (_lock) { _nivel = null; }
    }

    private static int Leer()
    {
        try
        {
            // Interpreting the raw text is left to NivelesVisibles.Leer.
            return Core.Ventas.NivelesVisibles.Leer(new ConfigService().Get(Clave));
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[NivelesVisiblesConfig] " + ex.Message);
            return 0;
        }
    }
}
