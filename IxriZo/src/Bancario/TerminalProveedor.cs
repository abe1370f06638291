namespace IxriZo.Bancario;

/// <summary>Proveedor de terminal bancaria configurado para cobrar con tarjeta.</summary>
public enum TerminalProveedor
{
    Ninguno,
    NetPay,
    MercadoPago
}
