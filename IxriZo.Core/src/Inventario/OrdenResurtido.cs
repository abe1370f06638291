namespace IxriZo.Core.Inventario;

/// <summary>
/// Reglas de la orden de resurtido que pide una sucursal.
/// </summary>
public static class OrdenResurtido
{
    /// <summary>
    /// El estatus de la orden tras un envío: surtida cuando ya no queda nada por enviar,
    /// parcial cuando algo ya se cubrió y pendiente cuando nada.
    /// </summary>
    public static string EstatusTras(decimal pendientePorEnviar, decimal recibidoTotal)
        => pendientePorEnviar <= 0m ? "Surtida"
         : recibidoTotal > 0m ? "Parcial"
         : "Pendiente";

    /// <summary>
    /// Sólo una orden Pendiente o Parcial con algo por enviar se surte; si no, el motivo.
    /// </summary>
    public static (bool Puede, string Motivo) PuedeSurtir(string? estatus, decimal pendiente)
    {
        var e = (estatus ?? string.Empty).Trim();
        if (e.Equals("Surtida", StringComparison.OrdinalIgnoreCase))
            return (false, "La orden ya está surtida.");
        if (!e.Equals("Pendiente", StringComparison.OrdinalIgnoreCase) && !e.Equals("Parcial", StringComparison.OrdinalIgnoreCase))
            return (false, $"La orden está «{e}»: sólo se surte una orden pendiente o parcial.");
        return pendiente <= 0m
            ? (false, "La orden ya no tiene nada pendiente de enviar.")
            : (true, string.Empty);
    }

    /// <summary>
    /// Lo que se manda de un renglón: lo capturado, hasta lo que falta de lo pedido y, si el
    /// artículo no puede salir sin existencia, hasta lo que hay.
    /// </summary>
    public static PlanSurtido Surtir(RenglonSurtido r)
    {
        var pendiente = Math.Max(0m, r.Pedido - r.Cubierto);
        var pedido = Math.Max(0m, r.SurteAhora ?? 0m);
        var surte = Math.Min(pedido, pendiente);
        var porPedido = surte < pedido;
        var porExistencia = false;
        if (!r.PermiteSinExistencia && surte > Math.Max(0m, r.Disponible))
        {
            surte = Math.Max(0m, r.Disponible);
            porExistencia = true;
        }
        return new PlanSurtido(surte, porPedido, porExistencia);
    }
}
