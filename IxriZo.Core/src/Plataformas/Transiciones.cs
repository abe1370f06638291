/*
 * Two immutable records, each pairing an EstadoBandeja value with a reason text.
 */
namespace IxriZo.Core.Plataformas;

public sealed record Transicion(bool Procede, EstadoBandeja Estado, string Motivo);

public sealed record DecisionCancelacion(EstadoBandeja Estado, bool AtiendeLaCaja, string Motivo);
