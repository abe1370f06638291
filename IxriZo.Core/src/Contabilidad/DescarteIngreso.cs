namespace IxriZo.Core.Contabilidad;

/// <summary>Documento que la póliza de ingresos dejó fuera, con el motivo.</summary>
public sealed record DescarteIngreso(int IdDocumento, string Folio, string Motivo);
