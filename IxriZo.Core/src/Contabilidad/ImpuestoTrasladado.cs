namespace IxriZo.Core.Contabilidad;

/// <summary>Un impuesto trasladado (IVA o IEPS) de una tasa, con su importe.</summary>
public readonly record struct ImpuestoTrasladado(decimal Tasa, decimal Importe);
