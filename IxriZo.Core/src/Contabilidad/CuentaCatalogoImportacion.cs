namespace IxriZo.Core.Contabilidad;

/// <summary>Una cuenta del catálogo del libro, contra la que se resuelven las cuentas de un archivo importado.</summary>
public sealed record CuentaCatalogoImportacion(int IdCuenta, string Codigo, string Nombre, bool DeTitulo, bool Activa);
