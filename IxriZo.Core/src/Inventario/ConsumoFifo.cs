namespace IxriZo.Core.Inventario;

/// <summary>
/// Un pedazo del costo que se llevó una salida: la cantidad tomada de una capa y el
/// costo unitario de esa capa.
/// </summary>
public readonly record struct ConsumoCapa(int IdCapa, decimal Cantidad, decimal CostoUnitario);

/// <summary>
/// Plan de consumo de una salida: la capa que cada pedazo gastó, el costo total y la
/// cantidad cubierta.
/// </summary>
public sealed class PlanConsumoFifo
{
    public PlanConsumoFifo(IReadOnlyList<ConsumoCapa> consumos, decimal costoTotal, decimal cantidadCubierta, decimal cantidadPedida)
    {
        Consumos = consumos ?? Array.Empty<ConsumoCapa>();
        CostoTotal = costoTotal;
        CantidadCubierta = cantidadCubierta;
        CantidadPedida = cantidadPedida;
    }

    public IReadOnlyList<ConsumoCapa> Consumos { get; }
    public decimal CostoTotal { get; }
    public decimal CantidadCubierta { get; }
    public decimal CantidadPedida { get; }

    /// <summary>
    /// Las capas no alcanzaron para cubrir la cantidad pedida.
    /// </summary>
    public bool Incompleto => CantidadCubierta < CantidadPedida;

    /// <summary>
    /// El unitario que registra el movimiento: el total de lo consumido sobre la cantidad.
    /// <c>decimal.Round</c> con <c>MidpointRounding.AwayFromZero</c> de forma explícita:
    /// el redondeo llano del framework es a par.
    /// </summary>
    public decimal CostoUnitario
        => CantidadCubierta > 0
            ? decimal.Round(CostoTotal / CantidadCubierta, 4, MidpointRounding.AwayFromZero)
            : 0m;
}

/// <summary>
/// Reparto FIFO de un movimiento sobre las capas.
/// </summary>
public static class ConsumoFifoCalc
{
    /// <summary>
    /// Reparte una salida sobre las capas con existencia, de la más vieja a la más nueva
    /// («el inventario más antiguo sale primero»).
    /// </summary>
    public static PlanConsumoFifo Planear(IReadOnlyList<CapaConId> capasViejaANueva, decimal cantidad)
    {
        var consumos = new List<ConsumoCapa>();
        if (cantidad <= 0 || capasViejaANueva == null || capasViejaANueva.Count == 0)
            return new PlanConsumoFifo(consumos, 0m, 0m, Math.Max(0m, cantidad));

        decimal porCubrir = cantidad;
        decimal costoTotal = 0m, cubierta = 0m;

        foreach (var capa in capasViejaANueva)
        {
            if (porCubrir <= 0) break;
            // Exhausted layers are skipped without ending the loop; a later layer may still have
            // stock.
            if (capa.CantidadRestante <= 0) continue;

            decimal enEsta = Math.Min(porCubrir, capa.CantidadRestante);
            consumos.Add(new ConsumoCapa(capa.IdCapa, enEsta, capa.CostoUnitario));
            // The total keeps full precision while accumulating and is rounded once at the end, so
            // small per-layer residues do not add up.
            costoTotal += enEsta * capa.CostoUnitario;
            cubierta += enEsta;
            porCubrir -= enEsta;
        }

        // CantidadPedida is the raw quantity. If the layers run out, cubierta is lower and the
        // plan is marked incomplete; the shortfall is not costed.
        return new PlanConsumoFifo(consumos, decimal.Round(costoTotal, 4, MidpointRounding.AwayFromZero), cubierta, cantidad);
    }

    /// <summary>
    /// Revierte parcial o totalmente un consumo previo, empezando por el último pedazo
    /// que se gastó.
    /// </summary>
    /// <remarks>
    /// <paramref name="consumoOriginal"/> va en el orden en que se gastó, el primero el más
    /// viejo.
    /// </remarks>
    public static IReadOnlyList<ConsumoCapa> PlanearDevolucion(IReadOnlyList<ConsumoCapa> consumoOriginal, decimal cantidad)
    {
        var consumos = new List<ConsumoCapa>();
        if (cantidad <= 0 || consumoOriginal == null) return consumos;

        decimal porDevolver = cantidad;
        // Walking from the end undoes the newest pieces first. Example: consumed [A:5, B:3],
        // returning 4 gives [B:3, A:1].
        for (int i = consumoOriginal.Count - 1; i >= 0 && porDevolver > 0; i--)
        {
            decimal enEsta = Math.Min(porDevolver, consumoOriginal[i].Cantidad);
            // Skips pieces whose quantity is zero or negative, so they never produce a return
            // line.
            if (enEsta <= 0) continue;
            consumos.Add(new ConsumoCapa(consumoOriginal[i].IdCapa, enEsta, consumoOriginal[i].CostoUnitario));
            porDevolver -= enEsta;
        }
        // If more is requested than was originally consumed, the excess is silently left
        // uncovered; the caller has to compare the sum with the quantity.
        return consumos;
    }

    /// <summary>
    /// Una capa con su identificador. El orden es asunto de quien arma la lista; aquí
    /// solo se respeta.
    /// </summary>
    public readonly record struct CapaConId(int IdCapa, decimal CostoUnitario, decimal CantidadRestante);
}
