namespace IxriZo.Core.Asistencia;

/// <summary>
/// Insumo inmutable que recibe el liquidador por cada empleado-día.
/// </summary>
public sealed record ContextoDia(
    DateOnly Fecha,
    DateTime Inicio,
    DateTime Fin,
    DateTime Ahora,
    bool EnContrato,
    AsignacionHorario Asignacion,
    CoberturaRecibo? Cobertura,
    bool EsFestivo,
    TipoJustificacion? Justificacion,
    bool HayAutorizacion,
    int MinutosAutorizados,
    IReadOnlyList<MarcaDepurada> Marcas);
