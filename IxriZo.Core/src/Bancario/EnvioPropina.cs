namespace IxriZo.Core.Bancario;

/// <summary>
/// Cómo se manda a NetPay un cobro con propina: el importe a cobrar, la propina aparte (o null
/// si va dentro del importe) y el aviso de por qué no se desglosó.
/// </summary>
public sealed record EnvioPropina(decimal Importe, decimal? Propina, string? Aviso);
