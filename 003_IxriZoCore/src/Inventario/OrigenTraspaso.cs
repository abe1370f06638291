namespace IxriZo.Core.Inventario;

/// <summary>
/// El origen de un movimiento que fue traspaso entre almacenes (transferencia o resurtido).
/// </summary>
public static class OrigenTraspaso
{
    /// <summary>El origen es una transferencia o un resurtido.</summary>
    public static bool EsTraspaso(string? origen)
    {
        var o = (origen ?? string.Empty).Trim();
        return o.Equals(TipoMovimientoInventario.OrigenTransferencia, StringComparison.OrdinalIgnoreCase)
            || o.Equals("Resurtido", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>«Traspaso (entrada)», «Resurtido (salida)»…</summary>
    public static string Etiqueta(string origen, bool entra)
        => ((origen ?? string.Empty).Trim().Equals("Resurtido", StringComparison.OrdinalIgnoreCase) ? "Resurtido" : "Traspaso")
           + (entra ? " (entrada)" : " (salida)");
}
