namespace IxriZo.Core.Compras;

/// <summary>Si una compra por capturar ya parece estar capturada.</summary>
public enum VeredictoCompra
{
    /// <summary>No se parece a ninguna: se registra sin preguntar.</summary>
    Nueva,
    /// <summary>La misma referencia del proveedor ya está en una compra viva.</summary>
    Duplicada,
    /// <summary>Otra compra viva del proveedor por el mismo total y en fechas cercanas.</summary>
    Parecida,
}
