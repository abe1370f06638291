namespace IxriZo.Core.Asistencia;

/// <summary>Una incidencia que el cálculo aplica a un día, con su motivo.</summary>
public sealed record IncidenciaAplicable(DateOnly Fecha, TipoIncidencia Tipo, string Motivo);
