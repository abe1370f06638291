namespace IxriZo.Core.Impresion;

/// <summary>
///     Valuación de un renglón SIN impuestos para la propuesta económica: precio unitario, importe,
///     descuento, importe neto y si se ajustó al subtotal guardado.
/// </summary>
public readonly record struct RenglonBase(
    decimal PrecioUnitario, decimal Importe, decimal Descuento, decimal Neto, bool Convertido);
