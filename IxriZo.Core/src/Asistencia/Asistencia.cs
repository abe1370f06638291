namespace IxriZo.Core.Asistencia;

/// <summary>
/// Clasificación de un día laborable del trabajador.
/// </summary>
public enum EstadoDia
{
    /// <summary>Fuera de contrato o de ingreso: ni 'descanso' ni 'falta' ni trabajó.</summary>
    FueraDeContrato,

    /// <summary>No había checada y la fecha está en el futuro.</summary>
    SinJuzgar,

    /// <summary>El día no está en su horario de checada.</summary>
    SinHorario,

    /// <summary>Cubierto por un recibo aprobado.</summary>
    CubiertoEnRecibo,

    /// <summary>Día de descanso obligatorio, trabajado o no.</summary>
    Festivo,

    /// <summary>Día sin checada que no cae en su horario.</summary>
    Descanso,

    /// <summary>Checó pero no ha cerrado.</summary>
    Pendiente,

    /// <summary>Sin checada, con incidencia justificada.</summary>
    Justificado,
    /// <summary>
    /// Without checking in and without a justified incident.
    /// </summary>
    Falta,
    /// <summary>
    /// Checked in and the day is closed.
    /// </summary>
    Trabajado,

    /// <summary>Nombres con que el juicio del día nombra a los estados de arriba.</summary>
    EnCurso = SinJuzgar,
    Vacio = SinJuzgar,
    Observado = SinHorario,
    Cubierto = CubiertoEnRecibo,
    FestivoObligatorio = Festivo,
    DescansoTrabajado = Descanso,
    Incompleto = Pendiente
}

/// <summary>
/// Tipo de ajuste que se hace sobre las checadas.
/// </summary>
public enum TipoAjuste
{
    /// <summary>
    /// Revertir undoes an earlier adjustment rather than adding a new kind of change.
    /// </summary>
    AgregarChecada,
    AnularChecada,
    Justificar,
    AutorizarHorasExtra,
    Revertir
}

/// <summary>
/// Tipo de incidencia de un día.
/// </summary>
public enum TipoIncidencia
{
    Falta,
    PermisoConGoce,
    PermisoSinGoce,
    Vacaciones
}

/// <summary>
/// Tipo de bono.
/// </summary>
public enum TipoBono
{
    Ninguno,
    Fijo,
    PorcentajeSalario
}

/// <summary>
/// Cobertura de un recibo aprobado.
/// </summary>
public enum CoberturaRecibo
{
    /// <summary>
    /// Incapacidad exists only here; TipoJustificacion has no matching value.
    /// </summary>
    Falta,
    PermisoConGoce,
    PermisoSinGoce,
    Vacaciones,
    Incapacidad
}

/// <summary>
/// Tipo de justificación de una ausencia.
/// </summary>
public enum TipoJustificacion
{
    PermisoConGoce,
    PermisoSinGoce,
    Vacaciones
}
