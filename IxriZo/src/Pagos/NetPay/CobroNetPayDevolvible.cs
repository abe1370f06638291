using System;

namespace IxriZo.Pagos.NetPay;

/// <summary>Un cobro NetPay aprobado en el día que no se ha devuelto todo: lo que hay que mostrar para elegirlo (la unidad es el cobro, no la venta — cada pago se le da a un cliente distinto)</summary>
public sealed record CobroNetPayDevolvible(Guid ZaltanexTxnId, string Folio, string OrderId, string TransactionId, decimal Monto, decimal Disponible, int? IdVenta);
