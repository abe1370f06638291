using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>
/// Config del "conteo directo por recorrido" de inventarios (decisión del
/// 9-10-2026). Clave InvConfig <c>INV_SURTIDO_POR_RECORRIDO</c>:
/// <list type="bullet">
/// <item><c>TRUE</c> (valor por defecto cuando no hay fila) → modo recorrido: el surtido descuenta
/// y ENTREGA en el mismo acto, sin contador; las cantidades faltantes se capturan por código en el
/// panel «Pendientes del recorrido».</item>
/// <item><c>FALSE</c> → comportamiento legacy (descuenta + cola del contador).</item>
/// </list>
/// Es por TERMINAL: el <see cref="ConfigService"/> corre en el equipo activo (el memo
/// <c>MemoContadorInventario</c> aplica igual).
/// </summary>
public static class RecorridoConfig
{
    public const string Clave = "INV_SURTIDO_POR_RECORRIDO";

    private static readonly object _lock = new();
    /// <summary>
    /// Null means not yet read; it is filled lazily on first access and reset by Refrescar.
    /// </summary>
    private static bool? _activo;

    /// <summary>Si el conteo de inventarios se hace por recorrido (default TRUE).</summary>
    public static bool PorRecorrido
    {
        // Leer bajo el mismo lock que invalida Refrescar, para no leer un valor
        // obsoleto si guardan la pantalla de config en el otro hilo a la vez.
        get { lock (_lock) { return _activo ?? (_activo = Leer()) ?? true; } }
    }

    /// <summary>Tras guardar la fila desde la pantalla de configuración.</summary>
    public static void Refrescar() { lock (_lock) { _activo = null; } }

    private static bool Leer()
    {
        try
        {
            string v = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
            // A missing row or blank value means walkthrough mode.
            if (string.IsNullOrEmpty(v)) return true; // decisión: por defecto recorrido
            // Only TRUE, 1 or SI (any case) enable it; any other non-empty text, such as NO or
            // FALSE, disables it.
            return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || v.Equals("1", StringComparison.OrdinalIgnoreCase)
                || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[RecorridoConfig] {ex.Message}");
            // A read failure defaults to walkthrough mode and is cached until Refrescar, so a
            // transient error sticks for the session.
            return true;
        }
    }
}
