namespace IxriZo.Restaurante;

/// <summary>
/// Cambio pendiente de aplicar sobre la venta final: el articulo y,
/// opcionalmente, la caja y el punto.
/// </summary>
internal readonly record struct CambioForzado(int IdArticulo, int? IdCaja, int? IdPunto);
