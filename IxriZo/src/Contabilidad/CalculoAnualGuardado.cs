/*
 * Holds a saved annual calculation's id, its optional draft policy id and an optional warning.
 */
namespace IxriZo.Contabilidad;

public sealed record CalculoAnualGuardado(
    int IdCalculoAnual,
    int? IdPolizaBorrador,
    string? Aviso);
