namespace IxriZo.Core.Nomina;

/// <summary>
/// La parte del Cálculo Previo de UN recibo que sirve a la <b>cédula del patrón</b>: los datos del
/// trabajador, sus días del periodo y las tasas del patrón con que se calculan las cuotas.
/// </summary>
/// <param name="IdRecibo">Identificador del recibo.</param>
/// <param name="Empleado">Nombre del recibo.</param>
/// <param name="SbcDiario">SBC diario calculado.</param>
/// <param name="SalarioDiario">Salario diario del trabajador.</param>
/// <param name="FechaIngreso">Fecha de ingreso; <c>null</c> cuando no se conoce.</param>
/// <param name="DiasPeriodo">Días del periodo.</param>
/// <param name="DiasNoPagados">Días no laborados no pagados.</param>
/// <param name="DiasIncapacidad">Días de incapacidad.</param>
/// <param name="DiasVacacionesGozadas">Días de vacaciones gozadas.</param>
/// <param name="PrimaRiesgoPct">Prima de riesgo en %; <c>null</c> si vacía.</param>
/// <param name="TasaIsnPct">Tasa del ISN en %; <c>null</c> si vacía.</param>
/// <param name="BaseIsn">Base del ISN.</param>
/// <param name="AguinaldoPagado">Monto de aguinaldo pagado en el periodo. <c>0</c> cuando no aplica.</param>
/// <param name="PrimaVacacionalPagada">Monto de prima vacacional pagada en el periodo. <c>0</c> cuando no aplica.</param>
/// <param name="PagaSueldo">Si el periodo paga salario.</param>
/// <param name="VacacionesPagadas">Monto de vacaciones pagadas en el periodo. <c>0</c> si no aplica.</param>
public sealed record ReciboPatronal(
    int IdRecibo,
    string Empleado,
    decimal SbcDiario,
    decimal SalarioDiario,
    DateTime? FechaIngreso,
    int DiasPeriodo,
    int DiasNoPagados,
    int DiasIncapacidad,
    int DiasVacacionesGozadas,
    decimal? PrimaRiesgoPct,
    decimal? TasaIsnPct,
    decimal BaseIsn,
    decimal AguinaldoPagado = 0m,
    decimal PrimaVacacionalPagada = 0m,
    bool PagaSueldo = false,
    decimal VacacionesPagadas = 0m)
{
    /// <summary>Días cotizados del periodo: la misma regla del Cálculo Previo.</summary>
    public int DiasCotizados => ImssCalculo.DiasCotizados(DiasPeriodo, DiasNoPagados, DiasIncapacidad);

    /// <summary>
    /// Días devengados: los días del periodo menos los no pagados, nunca negativos.
    /// </summary>
    public int DiasDevengados => Math.Max(0, DiasPeriodo - Math.Max(0, DiasNoPagados));
}
