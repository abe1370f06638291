namespace IxriZo.Restaurante;

/// <summary>
/// Las identidades que el reporte de Kits sabe pedir de una fila, con sus
/// nombres canónicos.
/// </summary>
internal static class DimensionKits
{
    /// <summary>
    /// These values are the dimension names that Tickets receives, so changing one breaks the
    /// lookup of rows sent by the page.
    /// </summary>
    public const string Combo = "Combo";
    public const string Opcion = "Opcion";
    public const string Articulo = "Articulo";
    public const string Dia = "Dia";
    public const string Canal = "Canal";
    public const string Mesero = "Mesero";
    public const string Hora = "Hora";

    /// <summary>Todas las identidades que la página transporta.</summary>
    public static readonly IReadOnlyList<string> Todas =
        [Combo, Opcion, Articulo, Dia, Canal, Mesero, Hora];
}
