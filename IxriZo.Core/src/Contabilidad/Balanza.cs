using System.Collections.Generic;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Cuenta de catálogo para armar la balanza: su código, su nombre, su <see cref="NaturalezaCuenta"/>,
/// su saldo inicial y el código del agrupador al que mapea.
/// </summary>
public sealed record CuentaBalanza(
    string Codigo,
    string Nombre,
    NaturalezaCuenta Naturaleza,
    decimal SaldoInicial = 0m,
    string? CodigoAgrupador = null);

/// <summary>
/// Movimiento del periodo de una cuenta: su debe y su haber.
/// </summary>
public readonly record struct MovimientoBalanza(
    string Cuenta,
    decimal Debe,
    decimal Haber);

/// <summary>
/// Un renglón de la balanza a elaborar: una cuenta con sus saldos inicial y final, sus movimientos,
/// su naturaleza, su nivel y si es acumulada.
/// </summary>
public sealed record RenglonBalanza(
    string Cuenta,
    string Nombre,
    NaturalezaCuenta Naturaleza,
    string? CodigoAgrupador,
    decimal SaldoInicial,
    decimal Debe,
    decimal Haber,
    decimal SaldoFinal,
    int Nivel = 0,
    bool Acumulada = false);

/// <summary>
/// Cuenta que no entró a la balanza, con su motivo y sus montos.
/// </summary>
public readonly record struct DescarteBalanza(
    string Cuenta,
    string Motivo,
    decimal Debe,
    decimal Haber);

/// <summary>
/// Balanza de comprobación ya materializada: los renglones a publicar, los totales de
/// movimientos y saldos, y el registro de lo descartado y por qué cayó.
/// </summary>
public sealed record Balanza(
    IReadOnlyList<RenglonBalanza> Renglones,
    decimal TotalDebe,
    decimal TotalHaber,
    decimal TotalSaldosDeudores,
    decimal TotalSaldosAcreedores,
    IReadOnlyList<DescarteBalanza> Descartes,
    string Motivo)
{
    /// <summary>Una balanza sin renglones no se emite.</summary>
    public bool Emite => Renglones.Count > 0;

    /// <summary>Autocomprobación de movimientos del periodo: <c>abs(tot_debe - tot_haber) &lt; 0.005</c>.</summary>
    public bool CuadranMovimientos => System.Math.Abs(System.Math.Round(TotalDebe - TotalHaber, 2)) < 0.005M;

    /// <summary>Autocomprobación de saldos del periodo: <c>abs(tot_deudores - tot_acreedores) &lt; 0.005</c>.</summary>
    public bool CuadranSaldos => System.Math.Abs(System.Math.Round(TotalSaldosDeudores - TotalSaldosAcreedores, 2)) < 0.005M;

    /// <summary>
    /// True only when both checks pass. Each difference is rounded to two decimals before the
    /// comparison, so in practice the rounded difference must be exactly zero. Math.Round defaults
    /// to round-half-to-even: a difference of 0.004 or 0.005 becomes 0.00 and passes, while 0.015
    /// becomes 0.02 and fails. This does not look at Emite, so a balance with no rows and all
    /// totals at zero still reports that it cuadra.
    /// </summary>
    public bool Cuadra => CuadranMovimientos && CuadranSaldos;
}
