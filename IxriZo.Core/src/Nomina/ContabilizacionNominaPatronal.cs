using IxriZo.Core.Fiscal;

namespace IxriZo.Core.Nomina;

/// <param name="FechaFin">Fin del periodo.</param>
/// <param name="Extraordinario">Indica si el periodo es extraordinario.</param>
/// <param name="Uma">UMA vigente (INEGI).</param>
/// <param name="SalarioMinimo">Salario mínimo general vigente.</param>
/// <param name="DiasAguinaldo">Días de aguinaldo del año: 15 por omisión.</param>
/// <param name="PctPrimaVacacional">Porcentaje de la prima vacacional: 25 por omisión.</param>
public sealed record ParametrosNominaPatronal(
    DateTime FechaFin, bool Extraordinario, decimal Uma, decimal SalarioMinimo,
    int DiasAguinaldo = 15, decimal PctPrimaVacacional = 25m);

/// <summary>
/// Cuentas contables (ya resueltas) del asiento patronal.
/// <br/>El motor no resuelve el catálogo contable.
/// </summary>
public sealed record CuentasNominaPatronal(
    string ImssGasto, string ImssPorPagar,
    string SarGasto, string SarPorPagar,
    string InfonavitGasto, string InfonavitPorPagar,
    string IsnGasto, string IsnPorPagar,
    string AguinaldoGasto, string AguinaldoProvision,
    string VacacionesGasto, string VacacionesProvision,
    string PrimaVacacionalGasto, string PrimaVacacionalProvision);

/// <summary>Provisiones de prestaciones del periodo.</summary>
public readonly record struct ProvisionesNomina(decimal Aguinaldo, decimal Vacaciones, decimal PrimaVacacional)
{
    /// <summary>
    /// The sum of the three provisions, recomputed on each read; it adds no rounding of its own.
    /// </summary>
    public decimal Total => Aguinaldo + Vacaciones + PrimaVacacional;

    /// <summary>
    /// Adds component by component, so Total of a sum equals the sum of the Totals; for example,
    /// (10, 5, 1.25) plus (20, 0, 0) gives 36.25.
    /// </summary>
    public static ProvisionesNomina operator +(ProvisionesNomina a, ProvisionesNomina b) =>
        new(a.Aguinaldo + b.Aguinaldo, a.Vacaciones + b.Vacaciones, a.PrimaVacacional + b.PrimaVacacional);
}

/// <summary>
/// El plan contable de la nómina patronal del periodo.
/// <br/>Si <see cref="Motivo"/> tiene texto no emite.
/// <br/><c>Emite</c> solo cuando el motivo está vacío y la póliza tiene partidas.
/// </summary>
public sealed record PlanNominaPatronal(
    PolizaNomina Poliza, string Motivo,
    CuotasPatronales Cuotas, decimal Isn, ProvisionesNomina Provisiones)
{
    /// <summary>
    /// Motivo is checked before the entry lines: a non-empty reason blocks the entry even when the
    /// policy has lines, and an empty reason still issues nothing without lines. A null Motivo
    /// throws here.
    /// </summary>
    public bool Emite => Motivo.Length == 0 && Poliza.Partidas.Count > 0;
}
