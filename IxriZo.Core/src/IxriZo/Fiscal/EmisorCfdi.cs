namespace IxriZo.Fiscal;

/// <summary>
/// Identidad fiscal del emisor del CFDI: RFC, razón social y régimen fiscal.
/// </summary>
public sealed record EmisorCfdi(string RFC, string RazonSocial, string RegimenFiscal);
