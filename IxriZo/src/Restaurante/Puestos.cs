/*
 * Two immutable records hold employee-to-position links and a percentage per position.
 */
namespace IxriZo.Restaurante;

/// <summary>
/// A null IdPuesto or PuestoNombre means the employee has no position.
/// </summary>
public sealed record EmpleadoPuesto(int IdUsuario, string Nombre, int? IdPuesto, string? PuestoNombre);

public sealed record ReglaPuestoRow(int IdPuesto, string Nombre, decimal Porcentaje);
