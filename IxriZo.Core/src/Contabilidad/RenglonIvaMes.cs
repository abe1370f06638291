namespace IxriZo.Core.Contabilidad;

/// <summary>Una fila del libro de IVA del mes: un concepto, con su cuenta, su nombre y su importe.</summary>
public sealed record RenglonIvaMes(ConceptoIva Concepto, string Cuenta, string Nombre, decimal Importe);
