using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>
/// Lee el interruptor INV_COSTO_PROPAGA_ALMACENES (propagar el costo de un reingreso a
/// todos los almacenes). Apagado por defecto; se prende con TRUE, 1, SI o SÍ. El valor
/// queda cacheado hasta <see cref="Refrescar"/>.
/// </summary>
public static class CostoPropagacionConfig
{
    public const string Clave = "INV_COSTO_PROPAGA_ALMACENES";

    private static readonly object _lock = new object();
    private static bool? _propaga;

    /// <summary>True si está prendido; por defecto apagado.</summary>
    public static bool Propaga
    {
        get
        {
            lock (_lock)
            {
                // The cached value is returned until Refrescar clears it.
                if (_propaga.HasValue)
                {
                    return _propaga.Value;
                }

                var on = false;
                try
                {
                    var v = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                    // Off unless one of these four values is set; "1" is compared exactly.
                    on = v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1"
                         || v.Equals("SI", StringComparison.OrdinalIgnoreCase)
                         || v.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception ex)
                {
                    // A read failure is cached as off until the next Refrescar.
                    AppLogger.Debug("[CostoPropagacionConfig] " + ex.Message);
                }
                _propaga = on;
                return on;
            }
        }
    }

    /// <summary>Vuelve a leer en el próximo acceso (al guardar la configuración).</summary>
    public static void Refrescar()
    {
        lock (_lock)
        {
            // The next call to Propaga reads the configuration again.
            _propaga = null;
        }
    }
}
