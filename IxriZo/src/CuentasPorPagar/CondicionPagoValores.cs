namespace IxriZo.CuentasPorPagar;

/// <summary>Los valores de la condición de pago de un proveedor, para comparar antes y después.</summary>
public sealed record CondicionPagoValores(
    int DiasCredito,
    decimal LimiteCredito,
    string? FormaPagoPreferida,
    decimal DescuentoProntoPago,
    int DiasDescuento,
    string? Observaciones);
