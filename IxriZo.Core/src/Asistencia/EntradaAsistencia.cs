namespace IxriZo.Core.Asistencia;

/// <summary>
/// Todo lo necesario para calcular la asistencia de <b>un</b> trabajador en un
/// rango de fechas.
/// </summary>
public sealed record EntradaAsistencia(
    DateOnly Desde,
    DateOnly Hasta,
    DateTime Ahora,
    string NumeroChecador,
    DateOnly FechaIngreso,
    DateOnly? FechaBaja,
    decimal SalarioDiario,
    decimal SbcDiario,
    decimal SalarioMinimo,
    IReadOnlyList<AsignacionHorario> Horarios,
    IReadOnlyList<Checada> Checadas,
    IReadOnlyList<Ajuste> Ajustes,
    IReadOnlyList<DiaCubierto> CubiertosEnRecibo,
    IReadOnlyList<DateOnly> SemanasManuales,
    IReadOnlyList<DateOnly> Festivos,
    DayOfWeek? DiaInicioSemana = null);
