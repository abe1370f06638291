namespace IxriZo.Core.Contabilidad;

/// <summary>Una partida de póliza: cuenta, concepto, cargo y abono.</summary>
public sealed record PartidaIngreso(string Cuenta, string Concepto, decimal Cargo, decimal Abono);
