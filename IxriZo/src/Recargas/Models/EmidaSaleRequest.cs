namespace IxriZo.Recargas.Models;

public sealed class EmidaSaleRequest
{
    public string Msisdn { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// Kept as text here, while the XML builder takes it as an int and pads it to nine digits.
    /// </summary>
    public string? InvoiceNo { get; set; }
    /// <summary>Si es <c>true</c>, la transacción se envía como <c>FOLLOWON</c> (pago de servicio); si no, como <c>PINLESS</c> (recarga).</summary>
    public bool EsPagoServicio { get; set; }
}
