namespace IxriZo.Core.Pedidos;

/// <summary>
/// Cómo cierra un pedido al entregarlo: redondeos de cantidades e importes de la entrega.
/// </summary>
public static class EntregaPedidoPlan
{
    /// <summary>Decimales de una cantidad, los de la columna CantidadEntregada (DECIMAL(18,4)).</summary>
    public const int DecimalesCantidad = 4;

    /// <summary>Una cantidad a <see cref="DecimalesCantidad"/> decimales.</summary>
    public static decimal RedondearCantidad(decimal cantidad)
        => Math.Round(cantidad, DecimalesCantidad, MidpointRounding.AwayFromZero);

    /// <summary>Un importe a centavos.</summary>
    public static decimal Redondear(decimal importe)
        => Math.Round(importe, 2, MidpointRounding.AwayFromZero);
}
