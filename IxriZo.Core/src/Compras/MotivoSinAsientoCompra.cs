namespace IxriZo.Core.Compras;

/// <summary>Por qué una forma de pago de la compra no se asentó en la caja.</summary>
public enum MotivoSinAsientoCompra
{
    /// <summary>Sí se asentó.</summary>
    Ninguno,
    InterruptorApagado,
    FormaNoAplicaRetiros,
    SinCajaAbierta,
    FormaEsCredito,
    CreditoDeDevolucion,
    SinFormaDePago,
    MontoNegativo,
    NadaQueRevertir,
    NoAplicaATipoCompra,
    SolicitudYaRetirada,
    SolicitudNoSeRetira,
    DocumentoNoAsentable,
}
