namespace IxriZo.Impresion;

/// <summary>Documento impreso tal como se anota en la bitácora: tipo de documento y folio.</summary>
public sealed record RegistroImpresion(string IdDocumento, string? Folio);
