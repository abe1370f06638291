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

    /// <summary>
    /// Cierra el pedido con lo capturado: sin cantidad entregada se entiende que se entregó todo;
    /// una cantidad fuera de 0..pedido se recorta. Con motivo de no entrega no se entrega nada. Lo
    /// que se cobra es cada línea por lo entregado, con su descuento en proporción. Una entrega
    /// parcial sólo vale si la configuración la permite, y no entregar nada pide el motivo.
    /// </summary>
    public static PlanEntrega Calcular(IReadOnlyList<LineaPedido> lineas, int? idMotivoNoEntrega, bool permiteParcial)
    {
        var noEntregado = idMotivoNoEntrega is > 0;
        var resultado = new List<LineaEntrega>();
        foreach (var l in lineas ?? Array.Empty<LineaPedido>())
        {
            var pedida = RedondearCantidad(Math.Max(0m, l.Cantidad));
            var capturada = noEntregado ? 0m : RedondearCantidad(l.CantidadEntregada ?? pedida);
            var entregada = Math.Min(Math.Max(0m, capturada), pedida);
            var descuento = pedida == 0m ? 0m : l.Descuento * entregada / pedida;
            resultado.Add(new LineaEntrega(l.IdDetalle, l.IdArticulo, l.Descripcion, pedida, entregada,
                l.PrecioUnitario, Redondear(descuento), Redondear(entregada * l.PrecioUnitario - descuento),
                entregada != capturada));
        }
        var importe = Redondear(resultado.Sum(x => x.Importe));
        if (noEntregado)
            return new PlanEntrega(true, CierreEntrega.NoEntregado, resultado, 0m, string.Empty);
        if (resultado.Count == 0)
            return new PlanEntrega(false, CierreEntrega.Completo, resultado, 0m, "El pedido no tiene renglones.");
        if (resultado.All(x => x.CantidadEntregada == x.CantidadPedida))
            return new PlanEntrega(true, CierreEntrega.Completo, resultado, importe, string.Empty);
        if (resultado.All(x => x.CantidadEntregada == 0m))
            return new PlanEntrega(false, CierreEntrega.NoEntregado, resultado, 0m,
                "No se capturó nada entregado: si el pedido no se entregó, elija el motivo de no entrega.");
        return permiteParcial
            ? new PlanEntrega(true, CierreEntrega.Parcial, resultado, importe, string.Empty)
            : new PlanEntrega(false, CierreEntrega.Parcial, resultado, importe,
                "Esta caja no permite entregas parciales: capture lo pedido completo o marque el pedido como no entregado.");
    }
}
