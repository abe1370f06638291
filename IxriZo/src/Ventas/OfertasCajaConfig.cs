using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Ventas;

/// <summary>
/// Si la caja aplica ofertas y promociones (POS_APLICA_OFERTAS / POS_APLICA_PROMOCIONES).
/// </summary>
/// <remarks>
/// Sin valor configurado, o si la lectura falla, se aplican: el comportamiento de siempre.
/// </remarks>
public static class OfertasCajaConfig
{
    public const string ClaveOfertas = "POS_APLICA_OFERTAS";
    public const string ClavePromociones = "POS_APLICA_PROMOCIONES";

    private static readonly object _lock = new();
    private static bool? _ofertas;
    private static bool? _promociones;

    /// <summary>Si las ofertas se aplican en esta caja.</summary>
    public static bool AplicaOfertas { get { lock (_lock) return _ofertas ?? (_ofertas = Leer(ClaveOfertas)).Value; } }

    /// <summary>
    /// Cached on first read like AplicaOfertas; both flags share one lock and one refresh.
    /// </summary>
    public static bool AplicaPromociones { get { lock (_lock) return _promociones ?? (_promociones = Leer(ClavePromociones)).Value; } }

    /// <summary>Olvida el valor para que el siguiente cobro lo vuelva a leer — la bandera se cambia en
    /// caliente desde Configuración del Sistema.</summary>
    public static void Refrescar()
    {
        lock (_lock) { _ofertas = null; _promociones = null; }
    }

    private static bool Leer(string clave)
    {
        try
        {
            // Null is treated as empty and surrounding spaces are trimmed before comparing.
            string v = (new ConfigService().Get(clave) ?? string.Empty).Trim();

            // Sin valor configurado no debe reventar: decide lo histórico, que es aplicar.
            if (v.Length == 0) return true;

            // A set value other than TRUE, 1 or SI in any case turns offers off; only missing
            // values and errors default to on.
            return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || v.Equals("1", StringComparison.OrdinalIgnoreCase)
                || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[OfertasCajaConfig] " + clave + ": " + ex.Message);
            return true;
        }
    }
}
