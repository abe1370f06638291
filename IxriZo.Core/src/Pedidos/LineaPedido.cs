/*
 * Immutable order line whose delivered quantity, CantidadEntregada, may be null.
 */
namespace IxriZo.Core.Pedidos;

public sealed record LineaPedido(
    int IdDetalle,
    int IdArticulo,
    string Descripcion,
    decimal Cantidad,
    decimal PrecioUnitario,
    decimal Descuento,
    decimal? CantidadEntregada);
