namespace IxriZo.Core.Asistencia;

/// <summary>
/// Una semana de horas extra: su inicio, los minutos pagables y su valor en horas, si pertenece
/// al rango calculado y si ya tiene horas capturadas a mano en el recibo.
/// </summary>
public sealed record SemanaHorasExtra(
    DateOnly Inicio,
    int MinutosPagables,
    decimal Horas,
    bool Pertenece,
    bool TapadaPorCaptura);
