namespace IxriZo.Core.Devoluciones;

/// <summary>
/// Lo que valen unas piezas devueltas según el ticket: el importe, el precio por pieza (null si
/// ninguna encontró renglón) y las piezas que ya no cupieron en ningún renglón.
/// </summary>
public readonly record struct ValorPiezas(decimal Importe, decimal? PrecioUnitario, decimal CantidadSinRenglon);
