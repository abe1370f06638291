namespace IxriZo.Core.Contabilidad;

/// <summary>Una póliza del archivo que no se captura, con el motivo.</summary>
public sealed record PolizaOmitida(PolizaImportada Poliza, string Motivo);
