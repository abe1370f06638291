namespace IxriZo.Core.Restaurante;

/// <summary>
/// Un pago del ticket: la forma de pago, el monto, la propina, si es a credito de clientes y si se registra por forma.
/// </summary>
public sealed record PagoTicket(int IdFormaPago, decimal Monto, decimal Propina, bool EsCreditoClientes, bool PorForma = false);
