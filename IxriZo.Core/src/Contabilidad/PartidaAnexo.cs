namespace IxriZo.Core.Contabilidad;

/// <summary>Una partida de una póliza del anexo 24: cuenta, concepto, cargo y abono.</summary>
public sealed record PartidaAnexo(string Cuenta, string Concepto, decimal Cargo, decimal Abono);
