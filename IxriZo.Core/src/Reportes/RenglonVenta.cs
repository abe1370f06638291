namespace IxriZo.Core.Reportes;

/// <summary>Tipos de renglón del saldo de una venta.</summary>
public enum RenglonVenta
{
    Cobro,
    CambioEntregado,
    CreditoOtorgado,
    PagoMovimientoCliente,
    ComplementoPago,
    AjusteLibro,
    Devolucion,
    Reembolso,
    ValeDevolucion,
    NotaCredito,
    NotaCreditoCfdi,
    Factura,
}
