namespace IxriZo.Core.Produccion;

/// <summary>
/// Un insumo que consume un producto de la orden, en su unidad, con su costo indiviso y su total.
/// </summary>
public sealed record InsumoDocumento(int IdArticulo, string Clave, string Nombre, string Unidad, decimal Cantidad, decimal CostoUnitario, decimal CostoTotal);
