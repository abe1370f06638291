namespace IxriZo.Core.Documentos;

/// <summary>Situación fiscal de un documento.</summary>
public enum EstadoFiscal
{
    SinFactura,
    Facturada,
    EnGlobal,
    CancelacionEnProceso,
    ConCfdiProveedor,
    SinCfdiProveedor,
    /// <summary>El documento no lleva comprobante fiscal.</summary>
    No_aplica,
}
