namespace IxriZo.Impresion;
// <summary>
//   Datos leídos de un CFDI de Pago (PAGO 2.0) a imprimir en el ticket.
// </summary>
public sealed record ComplementoPagoDatosDocumento
{
    public string Uuid { get; init; } = "";
    public string SerieFolio { get; init; } = "";
    /// <summary>
    /// Defaults to 1 when the value is not set, so a document with no parcialidad prints as the
    /// first installment.
    /// </summary>
    public int NumParcialidad { get; init; } = 1;
    /// <summary>
    /// Defaults to MXN when the document gives no currency.
    /// </summary>
    public string MonedaDR { get; init; } = "MXN";
    public decimal ImpSaldoAnt { get; init; }
    public decimal ImpPagado { get; init; }
    public decimal ImpSaldoInsoluto { get; init; }

    /// <summary>
    /// JSON con los impuestos de esta línea del pago
    /// (DoctoRelacionado/ImpuestosDR).
    /// </summary>
    public string ImpuestosLinea { get; init; } = "";
}
