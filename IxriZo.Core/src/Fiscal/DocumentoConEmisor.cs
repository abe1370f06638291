namespace IxriZo.Core.Fiscal;

/// <summary>El documento que tiene que salir con el mismo RFC que emitió los comprobantes que relaciona.</summary>
public enum DocumentoConEmisor
{
    NotaCredito,
    Sustitucion,
    ComplementoPago,
    CancelacionFactura,
    CancelacionComplemento,
    FacturaGlobal
}
