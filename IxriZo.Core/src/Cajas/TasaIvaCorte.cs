using System.Globalization;

namespace IxriZo.Core.Cajas;

/// <summary>
/// La tasa de IVA con que el corte reporta el IVA de las ventas, mostrada junto con el importe.
/// </summary>
public static class TasaIvaCorte
{
    /// <summary>
    /// Lo que se dice cuando la tasa no está registrada.
    /// </summary>
    public const string SinTasa = "sin tasa registrada";

    /// <summary>
    /// Pasa la tasa a porcentaje. La tasa puede venir como FRACCIÓN (0.17) o como porcentaje (17):
    /// una tasa de hasta 1 se toma como fracción.
    /// </summary>
    public static decimal Porcentaje(decimal tasa)
        => tasa <= 1m ? tasa * 100m : tasa;

    /// <summary>
    /// El rótulo para la columna del IVA del corte: «17 %» o «sin tasa registrada».
    /// </summary>
    public static string Rotulo(decimal? tasa)
        => tasa.HasValue
            ? Porcentaje(tasa.Value).ToString("0.##", CultureInfo.InvariantCulture) + " %"
            : SinTasa;
}
