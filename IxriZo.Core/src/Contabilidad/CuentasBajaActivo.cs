namespace IxriZo.Core.Contabilidad;

/// Cuentas contables que intervienen en la baja de un activo fijo.
public sealed record CuentasBajaActivo(
    string Activo,
    string DepreciacionAcumulada,
    string Utilidad,
    string Perdida,
    CuentasIngresos Ingresos,
    string? DeudoresDiversos = null);
