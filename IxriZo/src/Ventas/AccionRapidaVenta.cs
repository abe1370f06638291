namespace IxriZo.Ventas;

/// <summary>
/// Acción configurable para el botón "Acción rápida" de la venta.
/// </summary>
public enum AccionRapidaVenta
{
    /// <summary>
    /// Ninguna is 0, so an unset value means no action; later members number implicitly.
    /// </summary>
    Ninguna = 0,
    ReimprimirTicket,
    FacturarTicket,
    FacturarMultiplesTickets,
    PagosCfdi,
    AdministrarFacturas,
}
