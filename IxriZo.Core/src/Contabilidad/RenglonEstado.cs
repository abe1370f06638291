namespace IxriZo.Core.Contabilidad;

/// <summary>Un renglón de un estado financiero: la cuenta, su nombre, el rubro en que se agrupa y
/// su importe.</summary>
public sealed record RenglonEstado(string Cuenta, string Nombre, RubroFinanciero Rubro, decimal Importe);
