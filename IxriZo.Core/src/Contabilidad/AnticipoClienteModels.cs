namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Documento que se cobra como anticipo pleno, para la póliza.
/// </summary>
/// <param name="Total">Total del documento.</param>
/// <param name="Iva">IVA incluido del documento.</param>
/// <param name="TasasIva">Tasas con impuesto que tiene el documento.</param>
public sealed record DocumentoAnticipo(decimal Total, decimal Iva, IReadOnlyCollection<decimal> TasasIva);

/// <summary>
/// Un movimiento del documento ligado a un anticipo, para la póliza.
/// </summary>
/// <param name="IdMovimiento">Identificador.</param>
/// <param name="Fecha">Fecha del movimiento.</param>
/// <param name="Importe">Importe en la moneda del cobro, siempre positivo.</param>
/// <param name="Devolucion">True si es una devolución.</param>
/// <param name="Cobro">Cobro del movimiento.</param>
/// <param name="IdTienda">Tienda del movimiento, para el asiento.</param>
/// <param name="IdCaja">Caja del movimiento, para el asiento.</param>
public sealed record MovimientoAnticipo(
    int IdMovimiento,
    System.DateTime Fecha,
    decimal Importe,
    bool Devolucion,
    Cobro Cobro,
    int? IdTienda = null,
    int? IdCaja = null);
