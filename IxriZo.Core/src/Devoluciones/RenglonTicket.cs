namespace IxriZo.Core.Devoluciones;

/// <summary>
/// Un renglón de un ticket.
/// </summary>
public readonly record struct RenglonTicket(
    int Linea,
    int IdArticulo,
    int? IdTalla,
    decimal Cantidad,
    decimal? Total,
    decimal? Subtotal,
    decimal? Iva,
    decimal PrecioUnitario,
    decimal? Descuento = null,
    bool EsRegalo = false);
