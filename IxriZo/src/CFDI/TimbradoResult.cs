/*
 * Outcome of stamping an invoice: success flag, UUID, stamped XML and error text.
 */
namespace IxriZo.CFDI;

internal sealed class TimbradoResult
{
    public bool Exitoso { get; init; }
    public string? UUID { get; init; }
    public string? XmlTimbrado { get; init; }
    public string? Error { get; init; }
}
