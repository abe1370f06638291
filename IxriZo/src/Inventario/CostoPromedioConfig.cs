using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>
/// Lee la conmutadora de costeo promedio ponderado (INV_COSTO_PROMEDIO_PONDERADO).
///
/// <para>Indica si el promedio se calcula ponderado por valor (existencia × costo) o como
/// media simple. Se prende con TRUE, 1, SI o SÍ; cualquier otro valor, o un error de
/// lectura, deja la media simple. El valor queda cacheado hasta <see cref="Refrescar"/>.</para>
/// </summary>
public static class CostoPromedioConfig
{
    /// <summary>
    /// This is the configuration key read by Ponderado; its value is matched after Trim.
    /// </summary>
    public const string Clave = "INV_COSTO_PROMEDIO_PONDERADO";

    private static readonly object _lock = new();
    private static bool? _ponderado;

    /// <summary>
    /// Método para la capa de costo, según la conmutadora: ponderado por valor o media simple.
    /// </summary>
    public static MetodoCostoPromedio Metodo => Ponderado()
        ? MetodoCostoPromedio.Ponderado
        : MetodoCostoPromedio.Simple;

    /// <summary>
    /// Vuelve a leer la conmutadora en el próximo acceso. Pensado para llamarlo al guardar
    /// la configuración o al apagar la función sin reiniciar el cliente.
    /// </summary>
    public static void Refrescar()
    {
        // Clearing under the same lock as the reader ensures a concurrent read cannot overwrite
        // the reset with a stale value.
        lock (_lock)
        {
            _ponderado = null;
        }
    }

    private static bool Ponderado()
    {
        lock (_lock)
        {
            // After the first read, configuration is not consulted again until Refrescar runs.
            if (_ponderado.HasValue)
            {
                return _ponderado.Value;
            }
            var on = false;
            try
            {
                var v = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                // Only these four values switch weighting on. Anything else, an empty value
                // included, means simple mean.
                on = v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                     || v.Equals("1", StringComparison.Ordinal)
                     || v.Equals("SI", StringComparison.OrdinalIgnoreCase)
                     || v.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Read errors are logged at Debug and cached as off, so a failing ConfigService is
                // not retried on each access.
                AppLogger.Debug("[CostoPromedioConfig] " + ex.Message);
            }
            _ponderado = on;
            return on;
        }
    }
}
