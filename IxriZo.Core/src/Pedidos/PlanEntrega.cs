namespace IxriZo.Core.Pedidos;

/// <summary>
/// El cierre de un pedido: si se puede aplicar, cómo cierra, cada línea con lo entregado y lo que
/// se cobra por lo entregado; si no es válido, el motivo.
/// </summary>
public sealed record PlanEntrega(
    bool Valido,
    CierreEntrega Cierre,
    IReadOnlyList<LineaEntrega> Lineas,
    decimal ImporteCobrar,
    string Motivo);
