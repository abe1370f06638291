namespace IxriZo.Core.Inventario;

/// <summary>
/// El origen de un movimiento que salió de una orden de producción.
/// </summary>
public static class OrigenProduccion
{
    /// <summary>Origen que anota una orden de producción.</summary>
    public const string Origen = "OrdenProduccion";

    /// <summary>El origen es una orden de producción.</summary>
    public static bool EsProduccion(string? origen)
        => (origen ?? string.Empty).Trim().Equals(Origen, StringComparison.OrdinalIgnoreCase);

    /// <summary>«Producción (entrada)» o «Producción (salida)».</summary>
    public static string Etiqueta(bool entra) => entra ? "Producción (entrada)" : "Producción (salida)";

    /// <summary>La misma prueba que <see cref="EsProduccion"/>, como condición SQL sobre la columna.</summary>
    public static string CondicionSql(string columnaOrigen)
        => $"LTRIM(RTRIM(ISNULL({columnaOrigen},''))) = N'{Origen}'";
}
