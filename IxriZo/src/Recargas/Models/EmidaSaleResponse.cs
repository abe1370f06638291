namespace IxriZo.Recargas.Models;

/// <summary>Respuesta de una venta (recarga o pago de servicio) de Emida.</summary>
public sealed class EmidaSaleResponse : EmidaResponseBase
{
    public string InvoiceNo { get; set; } = string.Empty;
    public string TransactionId { get; set; } = string.Empty;
    public string AuthorizationCode { get; set; } = string.Empty;
    /// <summary>Cuántas veces se mandó la venta al proveedor (una por variante de sobre intentada).</summary>
    public int Solicitudes { get; set; }
}
