using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Ventas;

/// <summary>
/// Búsqueda táctil del punto de venta, gobernada por la bandera POS_BUSQUEDA_TOUCH.
/// </summary>
/// <remarks>
/// Vive en el POS, no en <c>IxriZo.Core</c>, porque lee la configuración de cada caja.
/// </remarks>
public static class ModoTouch
{
    private static readonly object _lock = new();
    private static bool? _activo;
    private static DateTime _hasta;

    public static bool Activo
    {
        get
        {
            lock (_lock)
            {
                // The value is reused for 60 seconds; after that the key is read again even
                // without Refrescar.
                if (_activo.HasValue && DateTime.UtcNow < _hasta) return _activo.Value;

                _activo = LeerBanderaDeLaCaja("POS_BUSQUEDA_TOUCH");
                _hasta = DateTime.UtcNow.AddSeconds(60);
                return _activo.Value;
            }
        }
    }

    /// <summary>
    /// Para que un cambio de la bandera se note al instante y no al vencer el cache de 60 segundos.
    /// </summary>
    public static void Refrescar()
    {
        // _hasta is not touched; a null value alone forces the next read.
        lock (_lock) { _activo = null; }
    }

    /// <summary>
    /// La bandera que ESTA caja tiene realmente, no la global.
    /// </summary>
    public static bool LeerBanderaDeLaCaja(string clave)
    {
        string v = LeerValorDeLaCaja(clave);
        // Only TRUE, 1 or SI count as on, so an empty value, a read failure or YES reads as off.
        return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
            || v == "1"
            || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>El valor de la clave con el scope de la caja; si no hay contexto, el global.</summary>
    public static string LeerValorDeLaCaja(string clave)
    {
        try
        {
            if (AppConfig.TryGetContextoCajaIni(out int idCentro, out int idCaja, out _, out _))
            {
                // Zero or negative ids become null so GetScoped treats them as not given.
                int? centro = idCentro > 0 ? idCentro : null;
                int? caja = idCaja > 0 ? idCaja : null;
                return new ConfigService().GetScoped(clave, caja, centro)?.Trim() ?? "";
            }
            // Without register context the key is read with no scope, meaning the global value.
            return new ConfigService().GetScoped(clave, null, null)?.Trim() ?? "";
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[ModoTouch] " + clave + ": " + ex.Message);
            // A failure returns an empty string, which callers of the flag read as off.
            return "";
        }
    }
}
