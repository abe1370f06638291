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
}
