namespace IxriZo.Core.Reportes;

/// <summary>El nivel de un nodo del árbol de facturas del cliente.</summary>
public enum NivelFacturas
{
    Cliente,
    Factura,
    Abono,
    Articulo,
}
