namespace IxriZo.Recargas.Models;

/// <summary>Un producto del catálogo de Emida tal como lo trae la respuesta.</summary>
public sealed class EmidaProduct
{
    public string ProductId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string Carrier { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string FlowType { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
}
