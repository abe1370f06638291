using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>
/// Caché de la bandera del pin por cuenta (REST_CLAVE_POR_CUENTA).
///
/// Va guardada en lock para que varios hilos no lean la BD a la vez.
/// <see cref="Refrescar"/> olvida el valor y el próximo lector vuelve a leer.
/// </summary>
public static class ClavePorCuentaConfig
{
    private static readonly object _lock = new();
    private static bool? _encendida;

    /// <summary>
    /// ¿Está prendida la exigencia del pin al reclamar una cuenta con productos?
    /// Si la lectura falla, queda prendida: es la opción segura.
    /// </summary>
    public static bool Encendida
    {
        get
        {
            lock (_lock)
            {
                if (_encendida == null)
                {
                    // A failed read is cached as true, so the pin stays required until Refrescar
                    // is called, even after the configuration becomes readable.
                    _encendida = Leer();
                }

                return _encendida.Value;
            }
        }
    }

    /// <summary>
    /// Olvida la bandera: la próxima lectura tomará el valor de la configuración
    /// que haya en ese momento.
    /// </summary>
    public static void Refrescar()
    {
        lock (_lock)
        {
            // Readers already inside the lock keep the old value; the next reader after this call
            // reads again.
            _encendida = null;
        }
    }

    private static bool Leer()
    {
        try
        {
            var txt = new ConfigService().Get("REST_CLAVE_POR_CUENTA");
            return ClavePorCuenta.Leer(txt);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; the stack trace is dropped.
            AppLogger.Debug("[ClavePorCuentaConfig] " + ex.Message);
            // En caso de duda, queda la opción segura: exigir el pin.
            return true;
        }
    }
}
