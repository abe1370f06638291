using IxriZo.Configuracion;
using IxriZo.Core.Fiscal;
using IxriZo.Helpers;

namespace IxriZo.CFDI;

/// <summary>
/// Qué hace la factura global con un ticket gravado que se cobró sin impuestos. El valor
/// se lee de la configuración una vez y se guarda.
/// </summary>
public static class TicketSinImpuestosConfig
{
    private static readonly object _lock = new();

    private static TicketSinImpuestos.EnLaGlobal? _enLaGlobal;

    public static TicketSinImpuestos.EnLaGlobal EnLaGlobal
    {
        get
        {
            lock (_lock)
            {
                // Configuration is read only on the first access or after Refrescar. The lock
                // makes concurrent first reads resolve to a single value.
                return _enLaGlobal ?? (_enLaGlobal = Leer()).Value;
            }
        }
    }

    /// <summary>Hace que el valor se vuelva a leer la próxima vez.</summary>
    public static void Refrescar()
    {
        lock (_lock)
        {
            _enLaGlobal = null;
        }
    }

    private static TicketSinImpuestos.EnLaGlobal Leer()
    {
        try
        {
            return TicketSinImpuestos.LeerEnLaGlobal(
                new ConfigService().Get("CFDI_GLOBAL_TICKET_SIN_IMPUESTOS"));
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[{nameof(TicketSinImpuestosConfig)}] {ex.Message}");
            // If the setting cannot be read, such tickets are excluded from the global.
            return TicketSinImpuestos.EnLaGlobal.Quitar;
        }
    }
}
