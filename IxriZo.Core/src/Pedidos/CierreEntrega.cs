namespace IxriZo.Core.Pedidos;

/// <summary>Cómo cierra un pedido al marcarlo entregado.</summary>
public enum CierreEntrega
{
    /// <summary>Se entregó todo lo pedido.</summary>
    Completo,
    /// <summary>Se entregó una parte: lo demás regresa.</summary>
    Parcial,
    /// <summary>No se entregó, con su motivo.</summary>
    NoEntregado,
}
