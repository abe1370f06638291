using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>
/// Lee el interruptor INV_COSTO_RECETA_AL_VENDER: derivar el costo del artículo vendido
/// a partir de su receta cuando es compuesto. Prendido por defecto; se apaga con
/// FALSE, 0 o NO. El valor queda cacheado hasta <see cref="Refrescar"/>.
/// </summary>
public static class CostoRecetaVentaConfig
{
    public const string Clave = "INV_COSTO_RECETA_AL_VENDER";

    private static readonly object _lock = new object();
    private static bool? _activo;

    /// <summary>True si está prendido (por defecto).</summary>
    public static bool Activo
    {
        get
        {
            lock (_lock)
            {
                if (_activo.HasValue)
                {
                    return _activo.Value;
                }

                // This switch defaults the opposite way from the other two: on unless explicitly
                // turned off.
                var on = true; // defecto: la corrección de costo a la receta
                try
                {
                    var valor = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                    // An empty or missing value keeps the default of on.
                    if (valor.Length > 0)
                    {
                        on = !(valor.Equals("FALSE", StringComparison.OrdinalIgnoreCase) || valor == "0"
                               || valor.Equals("NO", StringComparison.OrdinalIgnoreCase));
                    }
                }
                catch (Exception ex)
                {
                    // Si la lectura falla se conserva el comportamiento por defecto.
                    AppLogger.Debug("[CostoRecetaVentaConfig] " + ex.Message);
                }
                // A failed read is also cached, as on.
                _activo = on;
                return on;
            }
        }
    }

    /// <summary>Vuelve a leer en el próximo acceso (al guardar la configuración).</summary>
    public static void Refrescar()
    {
        lock (_lock)
        {
            _activo = null;
        }
    }
}
