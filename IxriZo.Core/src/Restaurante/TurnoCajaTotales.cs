namespace IxriZo.Core.Restaurante;

/// <summary>
/// Ticket cerrado de un mesero con sus importes y sus pagos.
/// </summary>
public sealed record TicketMesero(
    string Folio, string Mesa, DateTime Cierre,
    decimal Subtotal, decimal Descuento, decimal Impuestos, decimal Total,
    IReadOnlyList<PagoTicket> Pagos);

/// <summary>
/// Cantidad is decimal, so grouped quantities may be fractional.
/// </summary>
public sealed record RenglonVentaAgrupada(
    string Nombre, decimal Cantidad,
    decimal Subtotal, decimal Impuestos, decimal Total);

/// <summary>
/// Mesa and OtroMesero are nullable, so a transfer can lack either one.
/// </summary>
public sealed record TransferenciaMesero(
    DateTime Hora, string FolioComanda, string? Mesa,
    bool Entrego, string? OtroMesero);

/// <summary>
/// Consumo y propina cobradas por forma de pago.
/// </summary>
public sealed record ResumenForma(int IdFormaPago, decimal Consumo, decimal Propina);

/// <summary>
/// Resumen por formas de pago; SinPagoRegistrado = consumo de los tickets
/// cerrados sin ningún pago; PropinaProrrateada = propina que ninguna forma
/// explicó.
/// </summary>
public sealed record ResumenFormas(
    IReadOnlyList<ResumenForma> Formas, decimal SinPagoRegistrado,
    decimal PropinaProrrateada);
