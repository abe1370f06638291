namespace IxriZo.Core.Contabilidad;

/// <summary>Movimiento de venta del POS que pasa por la rebaja de clientes en la contabilidad.</summary>
/// <param name="IdMovimiento">Identificador del movimiento de venta del POS.</param>
/// <param name="Concepto">Tipo del comprobante del POS.</param>
/// <param name="Monto">Monto del movimiento de venta del POS.</param>
/// <param name="Reducido">Monto de la venta reducido por el canje de puntos.</param>
/// <param name="Fecha">Fecha del movimiento.</param>
/// <param name="IdVenta">Id de la venta del POS a la que está ligado el movimiento.</param>
/// <param name="FolioVenta">Folio de la venta.</param>
/// <param name="IdTienda">Tienda del movimiento, si se conoce.</param>
/// <param name="IdCaja">Caja del movimiento, si se conoce.</param>
/// <param name="Ticket">Los renglones del ticket.</param>
public sealed record RebajaClienteContable(
    long IdMovimiento,
    string Concepto,
    decimal Monto,
    decimal Reducido,
    DateTime Fecha,
    int IdVenta,
    string FolioVenta,
    int? IdTienda,
    int? IdCaja,
    IReadOnlyList<RenglonVendido> Ticket);
