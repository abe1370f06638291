namespace IxriZo.Recargas.Models;

/// <summary>Lo que dice la consulta de una recarga por su invoice, con el detalle del ticket si vino.</summary>
public sealed class LookupTransactionResponse
{
    public string Version { get; set; } = string.Empty;
    public string InvoiceNo { get; set; } = string.Empty;
    public string ResponseCode { get; set; } = string.Empty;
    public string H2H_RESULT_CODE { get; set; } = string.Empty;
    public string ResponseMessage { get; set; } = string.Empty;
    public string TransactionId { get; set; } = string.Empty;
    public string TransactionStatus { get; set; } = string.Empty;
    public string CarrierControlNo { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
    public string TransactionDateTime { get; set; } = string.Empty;
}
