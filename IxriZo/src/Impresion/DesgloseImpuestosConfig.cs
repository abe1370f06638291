using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Interruptor global del desglose de impuestos en las facturas impresas.
///
/// <list type="bullet">
///   <item><term>ON (por defecto)</term><description>La factura desglosa los impuestos.</description></item>
///   <item><term>OFF</term><description>La factura muestra el total con el impuesto incluido.</description></item>
/// </list>
///
/// <para>El valor se lee una sola vez y queda en caché durante todo el proceso, hasta
/// invocar <see cref="Refrescar"/>.</para>
/// </summary>
public static class DesgloseImpuestosConfig
{
    /// <summary>Clave global del interruptor en la configuración.</summary>
    public const string Clave = "INV_DOC_DESGLOSA_IMPUESTOS";

    /// <summary>Valor en caché; <c>null</c> = todavía no leído.</summary>
    private static bool? _activo;

    /// <summary>
    /// Guards both the one-time read and the reset, so concurrent callers never read the key twice
    /// and a reset is never lost mid-read.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// <c>true</c> (DEFECTO) = se desglosan los impuestos. <c>false</c> cuando la clave vale
    /// <c>FALSE</c>, <c>0</c> o <c>NO</c>. Si la clave falta, está vacía o no se puede leer,
    /// queda en <c>true</c>.
    /// </summary>
    public static bool Activo
    {
        get
        {
            lock (_lock)
            {
                if (_activo.HasValue) return _activo.Value;

                // Starts at true so that a missing key, an empty key or a failed read all fall
                // back to showing the tax breakdown.
                var activo = true;
                try
                {
                    var valor = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                    if (valor.Length > 0)
                    {
                        // Only FALSE, 0 and NO turn the breakdown off. Text is trimmed and the
                        // comparison ignores case, so " no " disables it. Any other text, such as
                        // "OFF", leaves it on.
                        activo = !valor.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
                                 && valor != "0"
                                 && !valor.Equals("NO", StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch (Exception ex)
                {
                    // A failed read is still cached below as true. It is not retried until
                    // Refrescar is called.
                    AppLogger.Debug($"[DesgloseImpuestosConfig] {ex.Message}");
                }

                _activo = activo;
                return activo;
            }
        }
    }

    /// <summary>
    /// Descarta la caché para que el próximo acceso a <see cref="Activo"/> relea la clave.
    /// </summary>
    public static void Refrescar()
    {
        lock (_lock) _activo = null;
    }
}
