namespace IxriZo.Core.Bancario;

/// <summary>Una línea del comprobante NetPay: texto con sus atributos (negrita / centrado).</summary>
public readonly record struct LineaComprobanteNetPay(string Texto, bool Fuerte = false, bool Centrada = false);
