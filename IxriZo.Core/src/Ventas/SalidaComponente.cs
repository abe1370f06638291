namespace IxriZo.Core.Ventas;

/// <summary>Lo que sale del inventario de un componente al vender kits.</summary>
public readonly record struct SalidaComponente(int IdArticulo, decimal Cantidad);
