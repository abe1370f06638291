namespace IxriZo.Core.Contabilidad;

/// <summary>Resultado de leer el informe de diario/pólizas.</summary>
public sealed record LecturaPolizas(IReadOnlyList<PolizaImportada> Polizas, IReadOnlyList<string> Errores, IReadOnlyList<string> Avisos, string? Rfc = null);
