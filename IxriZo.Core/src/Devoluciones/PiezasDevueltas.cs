namespace IxriZo.Core.Devoluciones;

/// <summary>Piezas de un artículo (y talla, si la tiene) que se devuelven.</summary>
public readonly record struct PiezasDevueltas(int IdArticulo, int? IdTalla, decimal Cantidad);
