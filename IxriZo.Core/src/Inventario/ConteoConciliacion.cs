/*
 * Computes the stock adjustment a count produces, optionally adding movements made between capture
 * and now into the target stock.
 */
namespace IxriZo.Core.Inventario;

public readonly record struct AjusteConteo(
    decimal MovimientosLapso,
    decimal ExistenciaObjetivo,
    decimal Delta)
{
    /// <summary>
    /// A zero delta also reads as an entry, and SinAjuste is what tells it apart.
    /// </summary>
    public bool EsEntrada => Delta >= 0m;

    public decimal Magnitud => Delta < 0m ? -Delta : Delta;

    public bool SinAjuste => Delta == 0m;
}

public static class ConteoConciliacion
{
    public static bool ParseConciliar(string? texto)
    {
        string v = (texto ?? string.Empty).Trim().ToUpperInvariant();
        // Only these four words, trimmed and case-insensitive, turn reconciling off, so null or
        // empty input turns it on.
        return v is not ("FALSE" or "0" or "NO" or "OFF");
    }

    public static AjusteConteo Calcular(
        decimal cantidadContada,
        decimal existenciaCaptura,
        decimal existenciaActual,
        bool conciliar)
    {
        // Counted 10 with stock 12 at capture and 15 now gives movements 3, target 13 and delta
        // -2. Without reconciling, the target is 10 and the delta -5.
        decimal movimientosLapso = existenciaActual - existenciaCaptura;
        decimal objetivo = conciliar ? cantidadContada + movimientosLapso : cantidadContada;
        return new AjusteConteo(movimientosLapso, objetivo, objetivo - existenciaActual);
    }

    public static AjusteConteo CalcularConNeto(
        decimal cantidadContada,
        decimal existenciaActual,
        decimal movimientosLapso,
        bool conciliar)
    {
        decimal objetivo = conciliar ? cantidadContada + movimientosLapso : cantidadContada;
        return new AjusteConteo(movimientosLapso, objetivo, objetivo - existenciaActual);
    }
}
