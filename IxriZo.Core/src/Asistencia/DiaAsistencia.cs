namespace IxriZo.Core.Asistencia;

/// <summary>
/// Un día del calendario ya juzgado: su estado, las checadas que valieron y los minutos
/// trabajados, de retardo, excedentes, autorizados y pagables.
/// </summary>
public sealed record DiaAsistencia(
    DateOnly Fecha,
    EstadoDia Estado,
    bool TieneHorario,
    int? IdHorario,
    DateTime? Entrada,
    DateTime? Salida,
    int MinutosTrabajados,
    int MinutosRetardo,
    int MinutosExcedente,
    int MinutosAutorizados,
    int MinutosPagables,
    int MinutosNoTrabajados,
    CoberturaRecibo? Cobertura,
    TipoJustificacion? Justificacion,
    IReadOnlyList<MarcaDepurada> Marcas,
    IReadOnlyList<string> Observaciones)
{
    /// <summary>El horario le da turno ese día.</summary>
    public bool Laborable => TieneHorario;
}
