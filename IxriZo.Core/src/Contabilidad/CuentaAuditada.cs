namespace IxriZo.Core.Contabilidad;

/// <summary>Vista de una cuenta del catálogo en la pantalla de auditoría.</summary>
public sealed record CuentaAuditada(
    string Codigo,
    string? Nombre,
    string Rol,
    string? Agrupador,
    string Naturaleza,
    bool DeTitulo,
    bool Activo);

/// <summary>Un cambio que el auditor propone hacerle a una cuenta del catálogo.</summary>
public sealed record CambioCuenta(
    string Accion,
    string Detalle,
    bool Delicado);
