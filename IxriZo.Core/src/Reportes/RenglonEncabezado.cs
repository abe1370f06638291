namespace IxriZo.Core.Reportes;

/// <summary>
/// Un renglón del encabezado tal como lo trae el documento, <em>antes</em> de
/// presentársele al usuario: campo y valor en texto crudo.
/// </summary>
public sealed record RenglonEncabezado(string Campo, string Valor, bool EsImporte = false);
