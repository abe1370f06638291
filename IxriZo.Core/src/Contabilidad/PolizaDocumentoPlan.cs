namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Los tipos de documento con que las pólizas automáticas quedan ligadas en PolizaDocumentos:
/// los mismos de <see cref="ContabilizacionAutomatica"/>.
/// </summary>
public static class PolizaDocumentoPlan
{
    public const string Venta = ContabilizacionAutomatica.TipoVenta;
    public const string CobroCliente = ContabilizacionAutomatica.TipoCobroCliente;
    public const string AnticipoCliente = ContabilizacionAutomatica.TipoAnticipoCliente;
    public const string DevolucionAnticipo = ContabilizacionAutomatica.TipoDevolucionAnticipo;
    public const string DevolucionSaldoCliente = ContabilizacionAutomatica.TipoDevolucionSaldo;
    public const string CancelacionDevolucionSaldo = ContabilizacionAutomatica.TipoCancelacionDevolucionSaldo;
}
