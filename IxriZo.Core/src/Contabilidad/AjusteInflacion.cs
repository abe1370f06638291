namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Saldos mensuales de una cuenta que entra al ajuste anual por inflación.
/// </summary>
public sealed record SaldosCuentaAjuste(
    string Cuenta,
    string Nombre,
    string CodigoAgrupador,
    ClaseAjusteInflacion Clase,
    bool PorCasilla,
    IReadOnlyList<decimal> SaldosMensuales);

/// <summary>
/// Renglón ya promediado del ajuste anual por inflación de una cuenta.
/// </summary>
/// <param name="Cuenta">Número de la cuenta.</param>
/// <param name="Nombre">Descripción de la cuenta.</param>
/// <param name="Clase">Clase de la cuenta.</param>
/// <param name="PorCasilla">Si la cuenta se declara por casilla.</param>
/// <param name="Promedio">Promedio anual de la cuenta.</param>
public readonly record struct RenglonAjusteInflacion(
    string Cuenta,
    string Nombre,
    ClaseAjusteInflacion Clase,
    bool PorCasilla,
    decimal Promedio);
