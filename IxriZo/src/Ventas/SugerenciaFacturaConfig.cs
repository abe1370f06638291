using System;
using IxriZo.Configuracion;

namespace IxriZo.Ventas;

/// <summary>
/// Si al cobrar se le propone al cliente sacar su factura (CFDI).
///
/// Se configura con la llave <c>POS_OFRECE_FACTURAR</c> (TRUE/FALSE).
/// </summary>
public static class SugerenciaFacturaConfig
{
    /// <summary>Llave de configuración.</summary>
    public const string Clave = "POS_OFRECE_FACTURAR";

    /// <summary>
    /// Guards _activo so a read and a Refrescar on different threads cannot interleave.
    /// </summary>
    private static readonly object _lock = new();
    private static bool? _activo;

    /// <summary>True si hay que mostrar el aviso al cobrar. Se carga una vez y se
    /// guarda: es un valor que casi nunca cambia y se consulta en cada venta.</summary>
    public static bool Activo
    {
        get
        {
            // Null means "not loaded yet"; the first reader after start or after Refrescar loads
            // the setting, and later ones use the cached value.
            lock (_lock) return _activo ??= Leer();
        }
    }

    /// <summary>Fuerza una relectura (al guardar la configuración).</summary>
    public static void Refrescar()
    {
        // Only clears the cache; the next read of Activo loads the new value.
        lock (_lock) _activo = null;
    }

    private static bool Leer()
    {
        try
        {
            string v = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
            // Apagado cuando el valor no se puede entender: esto es estorbo en la
            // ventana de cobro, no un control fiscal.
            if (v.Length == 0) return false;
            // Any other text, for example FALSE or 0, turns the prompt off.
            return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || v.Equals("1", StringComparison.OrdinalIgnoreCase)
                || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // A failure to read the setting is logged and treated as off; being false, the result
            // is cached like any other value until Refrescar.
            IxriZo.Helpers.AppLogger.Debug("[SugerenciaFacturaConfig] " + ex.Message, null);
            return false;
        }
    }
}
