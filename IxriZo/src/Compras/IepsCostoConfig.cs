using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Compras;

/// <summary>
/// Lee el interruptor <c>COMPRAS_IEPS_ES_COSTO</c> de la configuración.
/// Vacío o sin poder leerse cuenta como true; "FALSE", "0" o "NO" lo apagan.
/// Cachea el valor: se lee una vez y se invalida con Refrescar.
/// </summary>
public static class IepsCostoConfig
{
    public const string Clave = "COMPRAS_IEPS_ES_COSTO";

    private static bool? _esCosto;
    private static readonly object _lock = new();

    public static bool EsCosto
    {
        get
        {
            lock (_lock)
            {
                // The cache holds a result even when the read failed, so a setting that could not
                // be read stays true until Refrescar is called.
                if (_esCosto.HasValue) return _esCosto.Value;

                bool resultado = true;
                try
                {
                    // Comparison ignores case and surrounding spaces, so " no " also switches it
                    // off; any other non-empty text counts as true.
                    var v = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                    if (v.Length > 0)
                    {
                        resultado = !(v.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
                                      || v == "0"
                                      || v.Equals("NO", StringComparison.OrdinalIgnoreCase));
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Debug($"[IepsCostoConfig] {ex.Message}");
                }

                _esCosto = resultado;
                return resultado;
            }
        }
    }

    /// <summary>Fuerza la re-lectura en el siguiente acceso a EsCosto.</summary>
    public static void Refrescar()
    {
        // Clearing under the same lock keeps a reader from writing back a value read before the
        // refresh.
        lock (_lock) _esCosto = null;
    }
}
