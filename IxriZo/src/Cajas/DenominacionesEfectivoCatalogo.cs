namespace IxriZo.Cajas;

/// <summary>
/// Catálogo fijo de denominaciones de moneda y papel moneda que se usa para
/// contar el efectivo. La cantidad inicia en 0; el cajero llena solo las que reciba.
/// El orden es ascendente: de Moneda 0.50 a Billete 1000.
/// </summary>
public static class DenominacionesEfectivoCatalogo
{
    /// <summary>
    /// Builds a new list on every call, so each count starts with every Cantidad at 0 and no list
    /// is shared between counts. Coin 20 and bill 20 have the same Valor but are separate rows, so
    /// a count can tell them apart.
    /// </summary>
    public static List<DenominacionEfectivo> CrearListadoBase() =>
    [
        new() { Denominacion = "Moneda 0.50", Valor = 0.50m },
        new() { Denominacion = "Moneda 1",   Valor = 1m },
        new() { Denominacion = "Moneda 2",   Valor = 2m },
        new() { Denominacion = "Moneda 5",   Valor = 5m },
        new() { Denominacion = "Moneda 10",  Valor = 10m },
        new() { Denominacion = "Moneda 20",  Valor = 20m },
        new() { Denominacion = "Billete 20", Valor = 20m },
        new() { Denominacion = "Billete 50", Valor = 50m },
        new() { Denominacion = "Billete 100", Valor = 100m },
        new() { Denominacion = "Billete 200", Valor = 200m },
        new() { Denominacion = "Billete 500", Valor = 500m },
        new() { Denominacion = "Billete 1000", Valor = 1000m },
    ];
}
