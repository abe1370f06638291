/*
 * Immutable records that describe attendance rules, a schedule assignment that starts on a date
 * and carries its own rules, and a day paired with a coverage type.
 */
namespace IxriZo.Core.Asistencia;

/// <summary>
/// Every parameter has a default, so new ReglasAsistencia() gives 10, 2 and 240 minutes, a Monday
/// week start, no bonuses, and a null RetardosEquivalenFalta.
/// </summary>
public sealed record ReglasAsistencia(
    int MinutosTolerancia = 10,
    int MinutosDuplicado = 2,
    int MinutosAnticipacionEntrada = 240,
    DayOfWeek DiaInicioSemana = DayOfWeek.Monday,
    int RetardosParaPerderPuntualidad = 1,
    TipoBono BonoPuntualidadTipo = TipoBono.Ninguno,
    decimal BonoPuntualidadValor = 0m,
    TipoBono BonoAsistenciaTipo = TipoBono.Ninguno,
    decimal BonoAsistenciaValor = 0m,
    bool PermisoConGocePierdeAsistencia = false,
    bool DescontarTiempoNoTrabajado = false,
    int? RetardosEquivalenFalta = null,
    int MinutosMinimosExcedente = 0);

public sealed record AsignacionHorario(
    int IdAsignacion,
    DateOnly VigenteDesde,
    Horario Horario,
    ReglasAsistencia Reglas);

public sealed record DiaCubierto(DateOnly Fecha, CoberturaRecibo Tipo);
