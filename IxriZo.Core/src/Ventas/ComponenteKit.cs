namespace IxriZo.Core.Ventas;

/// <summary>
/// Un componente elegido de un kit: su ranura, el artículo, la cantidad, la etiqueta de la ranura y
/// el precio de referencia del artículo (0 si no se conoce).
/// </summary>
public sealed record ComponenteKit(
    int IdKitSlot, int IdArticulo, string Nombre, decimal Cantidad, string EtiquetaSlot,
    decimal PrecioReferencia = 0m);
