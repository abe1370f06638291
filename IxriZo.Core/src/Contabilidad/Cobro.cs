namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Un cobro de un documento ya resuelto a su destino contable: el importe, la forma de pago
/// y, si va a Bancos, la cuenta bancaria que lo recibió.
/// </summary>
public record struct Cobro(
    DestinoCobro Destino,
    decimal Importe,
    string FormaPago,
    string? CuentaBanco = null,
    string? NombreCuentaBancaria = null);
