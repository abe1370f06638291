namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Cuenta del catálogo. <c>DeTitulo</c> marca un rótulo del catálogo que no recibe póliza.
/// </summary>
public sealed record CuentaCatalogo(
    string Codigo,
    string Nombre,
    NaturalezaCuenta Naturaleza,
    string? CodigoAgrupador = null,
    bool Activa = true,
    bool DeTitulo = false);

/// <summary>
/// Una cuenta de la jerarquía del catálogo, con su código y nombre propios y su código
/// agrupador SAT. <c>Padre</c> es el código de la cuenta mayor; <c>Afectable</c> indica que
/// recibe póliza; <c>Hijas</c> cuenta las filas que tiene por debajo; <c>DeTitulo</c> marca
/// un rótulo del catálogo.
/// </summary>
public sealed record CuentaEnArbol(
    string Codigo,
    string Nombre,
    NaturalezaCuenta Naturaleza,
    string? CodigoAgrupador,
    int Nivel,
    string? Padre,
    bool Afectable,
    int Hijas,
    bool DeTitulo = false);

/// <summary>Hallazgo en una cuenta del catálogo, con su motivo.</summary>
public readonly record struct ProblemaCatalogo(string Cuenta, string Motivo);
