/*
 * Delivered order line whose CantidadRegresa passes ordered minus delivered through
 * EntregaPedidoPlan.RedondearCantidad; 5 ordered and 3 delivered pass 2.
 */
namespace IxriZo.Core.Pedidos;

public sealed record LineaEntrega(
    int IdDetalle,
    int IdArticulo,
    string Descripcion,
    decimal CantidadPedida,
    decimal CantidadEntregada,
    decimal PrecioUnitario,
    decimal Descuento,
    decimal Importe,
    bool Recortada)
{
    public decimal CantidadRegresa => EntregaPedidoPlan.RedondearCantidad(CantidadPedida - CantidadEntregada);
}
