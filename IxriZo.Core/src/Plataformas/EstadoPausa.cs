namespace IxriZo.Core.Plataformas;

/// <summary>
/// Si el sistema está vendiendo o está en pausa, y cuándo se reanuda.
/// </summary>
public sealed record EstadoPausa(bool Pausada, DateTime? ReanudarUtc, bool Avisada, string Error, string? Motivo);
