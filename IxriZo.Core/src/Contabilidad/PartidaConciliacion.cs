namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Una partida de la conciliación: el concepto, su importe, si es automática y si es un ingreso.
/// </summary>
public readonly record struct PartidaConciliacion(string Concepto, decimal Importe, bool Automatica, bool EsIngreso = false);
