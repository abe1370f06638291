namespace IxriZo.Core.Cobranza;

/// <summary>El resultado de decidir un descuento o una bonificación sobre un ticket del cliente.</summary>
/// <param name="Procede">Si se registra.</param>
/// <param name="Disponible">Lo que todavía se le puede rebajar al ticket.</param>
/// <param name="Reducido">Lo que baja del saldo pendiente del ticket, ya topado a él.</param>
/// <param name="Motivo">La línea que se lee.</param>
public sealed record DecisionRebaja(bool Procede, decimal Disponible, decimal Reducido, string Motivo);
