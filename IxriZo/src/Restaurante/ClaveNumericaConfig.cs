using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Restaurante;

/// <summary>
/// Caché de las banderas del pin numérico: encendida y cantidad de dígitos.
/// Se leen de la caja una sola vez y quedan en memoria hasta que se llama
/// <see cref="Refrescar"/>.
///
/// Va guardada en lock para que varios hilos no lean la caja a la vez.
/// </summary>
public static class ClaveNumericaConfig
{
    public const string Clave = "REST_CLAVE_NUMERICA";

    private static readonly object _lock = new();
    private static bool? _encendida;
    private static int? _digitos;

    /// <summary>¿Está encendido el pin numérico en esta caja?</summary>
    public static bool Encendida
    {
        get
        {
            lock (_lock)
            {
                // The read happens inside the lock, so concurrent first callers trigger a single
                // register read and all see the same value.
                if (_encendida == null)
                {
                    _encendida = ModoTouch.LeerBanderaDeLaCaja(Clave);
                }

                return _encendida.Value;
            }
        }
    }

    /// <summary>
    /// Cantidad de dígitos del pin. Si la opción no existe, vale 0.
    /// </summary>
    public static int Digitos
    {
        get
        {
            lock (_lock)
            {
                // Any cached value, including 0, is returned without reading the register again.
                if (_digitos != null)
                {
                    return _digitos.Value;
                }

                // Without a defined option the digit count is cached as 0, and it stays 0 until
                // Refrescar runs, even if the option appears later.
                var op = OpcionesRestaurante.Buscar("REST_CLAVE_DIGITOS");
                var txt = ModoTouch.LeerValorDeLaCaja("REST_CLAVE_DIGITOS");
                _digitos = op == null ? 0 : (int)OpcionesRestaurante.LeerNumero(txt, op);
                return _digitos.Value;
            }
        }
    }

    /// <summary>Olvida el caché para leer el valor actual en la próxima lectura.</summary>
    public static void Refrescar()
    {
        lock (_lock)
        {
            // Both flags are cleared under the same lock, so a reader never mixes a stale value
            // with a fresh one.
            _encendida = null;
            _digitos = null;
        }
    }
}
