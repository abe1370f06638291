/*
 * Records whether a balance adjustment is issued, why, and its per-account debit and credit
 * entries.
 */
namespace IxriZo.Core.Recargas;

public sealed record PlanAjusteSaldoRecargas(bool Emite, string Motivo, IReadOnlyList<PartidaAjusteSaldo> Partidas);

public readonly record struct PartidaAjusteSaldo(string Cuenta, string Concepto, decimal Cargo, decimal Abono);
