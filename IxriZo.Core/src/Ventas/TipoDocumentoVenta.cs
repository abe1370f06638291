namespace IxriZo.Core.Ventas;

/// <summary>Tipo de documento que se captura, para saber si exige existencia.</summary>
public enum TipoDocumentoVenta
{
    Venta,
    Cotizacion,
    Pedido,
    Compra,
}
