namespace IxriZo.Core.Contabilidad;

/// <summary>Un CFDI nacional ligado a una póliza (nodo CompNal del anexo 24).</summary>
public sealed record ComprobanteNacional(
    string Uuid,
    string Rfc,
    decimal MontoTotal,
    string? Moneda,
    decimal? TipoCambio);
