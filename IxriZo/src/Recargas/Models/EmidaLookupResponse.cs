namespace IxriZo.Recargas.Models;

/// <summary>Respuesta de la consulta de una transacción por su invoice.</summary>
public sealed class EmidaLookupResponse : EmidaResponseBase
{
    public string InvoiceNo { get; set; } = string.Empty;
    public string TransactionId { get; set; } = string.Empty;
    public string TransactionStatus { get; set; } = string.Empty;
}
