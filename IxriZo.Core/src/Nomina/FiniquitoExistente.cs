/*
 * Record of an existing settlement receipt with states, net amount and flag.
 */
namespace IxriZo.Core.Nomina;

public sealed record FiniquitoExistente(
    int IdRecibo,
    DateTime FechaBaja,
    string? EstadoRecibo,
    string? EstadoPeriodo,
    decimal Neto,
    bool Marcado);
