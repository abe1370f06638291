namespace IxriZo.Core.Sincronizacion;

/// <summary>
/// La serie fiscal de la tienda: una letra por tienda (tienda 1 = A … 26 = Z),
/// NO por caja. Todas las cajas de una tienda comparten la misma serie, de modo
/// que la serie identifica al local y deja de depender de qué número de caja se
/// active ahí.
/// </summary>
public static class SerieFiscalTienda
{
    /// <summary>
    /// Resuelve la serie de las facturas de la tienda. El valor capturado en la
    /// base de la tienda manda: si no viene (o la tienda no se resolvió) se
    /// deriva de la tienda con la regla A…Z, y si esto último tampoco
    /// es posible se queda la serie "A".
    /// </summary>
    /// <param name="idTienda">Tienda a la que pertenece la caja; 0 = no resuelta.</param>
    /// <param name="serieCapturada">Serie guardada en la base de la tienda; puede venir vacía.</param>
    /// <returns>La serie, en mayúsculas y sin espacios.</returns>
    public static string Resolver(int idTienda, string serieCapturada)
    {
        // Null or whitespace counts as empty, so the series is derived instead.
        string capturada = (serieCapturada ?? string.Empty).Trim();
        // The captured value is used only for a resolved store; with idTienda 0 it is ignored.
        if (idTienda > 0 && capturada.Length > 0)
            return capturada.ToUpperInvariant();

        // Store 3 gives 'A' + 2 = "C"; stores beyond 26 get no letter and fall through to "A".
        if (idTienda >= 1 && idTienda <= 26)
            return ((char)('A' + idTienda - 1)).ToString();

        return "A";
    }
}
