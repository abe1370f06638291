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

    /// <summary>
    /// El origen con que se sella un movimiento de traspaso: «Resurtido» si lo es; cualquier otro,
    /// transferencia.
    /// </summary>
    public static string Sello(string? origen)
        => (origen ?? string.Empty).Trim().Equals("Resurtido", StringComparison.OrdinalIgnoreCase)
            ? "Resurtido" : TipoMovimientoInventario.OrigenTransferencia;

    /// <summary><see cref="EsTraspaso"/> en SQL sobre la columna del origen.</summary>
    public static string CondicionSql(string columnaOrigen)
        => $"(UPPER(LTRIM(RTRIM(ISNULL({columnaOrigen}, N'')))) IN (N'{TipoMovimientoInventario.OrigenTransferencia.ToUpperInvariant()}', N'RESURTIDO'))";
}
