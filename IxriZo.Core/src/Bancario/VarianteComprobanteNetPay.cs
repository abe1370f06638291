namespace IxriZo.Core.Bancario;

/// <summary>Qué comprobante de NetPay se imprime: venta, cancelación o declinación.</summary>
public enum VarianteComprobanteNetPay
{
    Venta,
    Cancelacion,
    Declinacion
}
