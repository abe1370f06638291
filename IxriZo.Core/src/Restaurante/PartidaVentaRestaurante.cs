namespace IxriZo.Core.Restaurante;

/// <summary>
/// El precio que una partida de una venta de restaurante aportó al total de esa venta, con su impuesto.
/// </summary>
public readonly record struct PartidaVentaRestaurante(
    int Linea,
    decimal Total,
    decimal Impuesto,
    decimal? TotalSinDescuento,
    decimal? BaseSinDescuento);
