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
}
