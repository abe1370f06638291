namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Las cuentas que el asiento de una compra necesita, ya RESUELTAS por su rol.
/// </summary>
/// <remarks>
/// Inventarios y Proveedores son obligatorias; las demás pueden faltar en el catálogo y el plan
/// decide, según cuáles haya, si el asiento se puede armar.
/// </remarks>
public sealed record CuentasCompra(
    string Inventarios,
    string Proveedores,
    string? IvaAcreditable      = null,
    string? IepsAcreditable     = null,
    string? IvaPendienteAcreditar = null,
    string? IvaImportacion      = null,
    string? Bancos              = null);
