/*
 * Bundles a sale's id and folio with the returned pieces, sold lines and components. The warehouse
 * id is optional.
 */
using IxriZo.Core.Contabilidad;

namespace IxriZo.Core.Inventario;

public sealed record TicketDeNota(
    int IdVenta, string FolioVenta,
    IReadOnlyList<PiezaDevuelta> Piezas,
    IReadOnlyList<RenglonVendido> Venta,
    IReadOnlyList<ComponenteVendido> Componentes,
    int? IdAlmacen = null);
