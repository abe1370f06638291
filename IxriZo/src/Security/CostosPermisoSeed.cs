namespace IxriZo.Security;

/// <summary>
/// V626 — el permiso FUNC_INV_COSTOS (ver costos e impacto financiero).
///
/// Va negado por defecto y se siembra de forma idempotente: lo reciben los roles que ya
/// tienen alguna de las <see cref="Puertas"/> de inventario.
/// </summary>
public static class CostosPermisoSeed
{
    /// <summary>
    /// This name is repeated as a literal inside Sql; both must change together.
    /// </summary>
    public const string Permiso = "FUNC_INV_COSTOS";

    /// <summary>
    /// Permisos de inventario cuyos roles reciben también el permiso de costos.
    /// </summary>
    public static readonly string[] Puertas =
    [
        "FUNC_INV_ENTRADA",
        "FUNC_INV_SALIDA",
        "FUNC_INV_TRANSFERENCIA",
        "FUNC_INV_AJUSTE",
        "FUNC_INV_CONTEO_FISICO",
        "FUNC_INV_KARDEX",
    ];

    /// <summary>
    /// El INSERT es idempotente: por el NOT EXISTS no duplica, y donde ya está concedido no
    /// hace nada. El filtro IN (...) usa el mismo conjunto que <see cref="Puertas"/>.
    /// </summary>
    public const string Sql = @"
IF OBJECT_ID(N'dbo.RolPermisos', N'U') IS NOT NULL
BEGIN
    INSERT INTO dbo.RolPermisos (IdRol, Permiso)
    SELECT DISTINCT rp.IdRol, N'FUNC_INV_COSTOS'
    FROM dbo.RolPermisos rp
    WHERE rp.Permiso IN (N'FUNC_INV_ENTRADA', N'FUNC_INV_SALIDA',
                         N'FUNC_INV_TRANSFERENCIA', N'FUNC_INV_AJUSTE',
                         N'FUNC_INV_CONTEO_FISICO', N'FUNC_INV_KARDEX')
      AND NOT EXISTS (SELECT 1 FROM dbo.RolPermisos x
                      WHERE x.IdRol = rp.IdRol AND x.Permiso = N'FUNC_INV_COSTOS');
END";
}
