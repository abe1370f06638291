/*
 * Records for the modifiers and kit components chosen on a menu line.
 */
namespace IxriZo.Core.Plataformas;

public sealed record ModificadorRenglon(int IdModificador, string Nombre, byte Tipo, decimal Cantidad,
                                        decimal PrecioUnitario)
{
    /// <summary>
    /// Quantity times unit price, not rounded; for example, 2 × 1.50 gives 3.00.
    /// </summary>
    public decimal Extra => Cantidad*PrecioUnitario;
}

public sealed record ComponenteRenglon(int IdKitSlot, string Etiqueta, int IdArticulo, string Nombre,
                                       decimal Cantidad, decimal PrecioUnitario)
{
    public decimal Extra => Cantidad*PrecioUnitario;
}
