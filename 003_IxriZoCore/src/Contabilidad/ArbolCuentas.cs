namespace IxriZo.Core.Contabilidad;

/// <summary>El catálogo de cuentas armado como jerarquía: cada cuenta con su nivel y su cuenta mayor.</summary>
public sealed record ArbolCuentas(IReadOnlyList<CuentaEnArbol> Cuentas);
