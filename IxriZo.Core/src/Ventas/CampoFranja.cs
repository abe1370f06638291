namespace IxriZo.Core.Ventas;

/// <summary>Los campos que la franja de captura puede pedir, en su orden.</summary>
public enum CampoFranja
{
    Cantidad,
    Precio,
    Descuento,
    Iva,
    Ieps,
}
