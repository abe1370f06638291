namespace IxriZo.Core.Documentos;

/// <summary>Qué es un documento relacionado con una factura.</summary>
public enum ClaseRelacionado
{
    FacturaOrigen,
    ComplementoPago,
    NotaCredito,
    CfdiRelacionado,
    CartaPorte,
}
