namespace IxriZo.Contabilidad;

/// <summary>La cuenta que una categoría de tienda pone para un rol contable.</summary>
public sealed record CuentaDeCategoria(string Rol, string Codigo);
