namespace IxriZo.Core.Fiscal;

/// <summary>
/// Un ticket consolidado: la venta, su cliente, el total, el saldo pendiente y los cobros que ya recibió.
/// </summary>
public readonly record struct TicketConsolidado(
    int IdVenta, string Folio, int IdCliente, string? NombreCliente,
    decimal Total, decimal SaldoPendiente, IReadOnlyList<MetodoPagoTicket.Cobro> Cobros);
