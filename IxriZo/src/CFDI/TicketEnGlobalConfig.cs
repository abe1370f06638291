using IxriZo.Configuracion;
using IxriZo.Core.Fiscal;
using IxriZo.Helpers;

namespace IxriZo.CFDI;

/// <summary>
/// Cómo se saca de la factura global un ticket que se factura aparte (reexpedir la global o
/// nota de crédito). Se lee de la configuración (<c>CFDI_TICKET_EN_GLOBAL</c>) en cada consulta.
/// </summary>
public static class TicketEnGlobalConfig
{
    public static TicketEnGlobal.Camino Camino
    {
        get
        {
            try
            {
                return TicketEnGlobal.Leer(new ConfigService().Get("CFDI_TICKET_EN_GLOBAL"));
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[{nameof(TicketEnGlobalConfig)}] {ex.Message}");
                return TicketEnGlobal.Leer(null);
            }
        }
    }
}
