namespace IxriZo.Core.Estadisticas;

/// <summary>
/// Logica pura del acumulado de metas de ventas: convierte un tipo de periodo
/// en fechas concretas y evalua el ritmo de avance contra la meta. Sin acceso
/// a BD, sin configuracion y sin tocar el reloj por si solo: <c>hoy</c> llega
/// como parametro para poder probarlo sin <c>DateTime.Today</c>.
/// </summary>
public static class MetaVentasCalculo
{
    public const string Diario = "Diario";
    public const string Mensual = "Mensual";
    public const string Anual = "Anual";

    /// <summary>
    /// Semaforo del ritmo de avance contra la meta: menos de 80 = rojo,
    /// de 80 a menos de 100 = amarillo, 100 o mas = verde.
    /// </summary>
    public enum Semaforo
    {
        Rojo,
        Amarillo,
        Verde,
    }

    /// <summary>
    /// Fecha de inicio y fin del periodo de la meta que contiene <paramref name="hoy"/>.
    /// <list type="bullet">
    /// <item><description><see cref="Diario"/>: inicio y fin son el dia de <paramref name="hoy"/>.</description></item>
    /// <item><description><see cref="Mensual"/>: del dia 1 del mes de <paramref name="hoy"/> al ultimo dia de ese mes.</description></item>
    /// <item><description><see cref="Anual"/>: del 1 de enero al 31 de diciembre del año de <paramref name="hoy"/>.</description></item>
    /// </list>
    /// </summary>
    /// <exception cref="ArgumentException">El tipo de periodo no es uno de los tres conocidos.</exception>
    public static (DateTime Inicio, DateTime Fin) ResolverPeriodo(string tipoPeriodo, DateTime hoy)
    {
        var fecha = hoy.Date;
        switch (tipoPeriodo)
        {
            case Diario:
                return (fecha, fecha);
            case Mensual:
                var inicioMes = new DateTime(fecha.Year, fecha.Month, 1);
                // Going through the first of next month and stepping back a day handles months of
                // 28 to 31 days without a lookup table.
                var inicioSiguiente = new DateTime(fecha.Year, fecha.Month, 1).AddMonths(1);
                return (inicioMes, inicioSiguiente.AddDays(-1));
            case Anual:
                // The type comparison is exact and case-sensitive; "mensual" throws.
                return (new DateTime(fecha.Year, 1, 1), new DateTime(fecha.Year, 12, 31));
            default:
                throw new ArgumentException(
                    $"Tipo de período no reconocido: '{tipoPeriodo}'.",
                    nameof(tipoPeriodo));
        }
    }

    /// <summary>
    /// Porcentaje del periodo transcurrido hasta <paramref name="hoy"/>, inclusivo
    /// de ese dia: <c>dias_transcurridos / dias_totales * 100</c>, donde
    /// <c>dias_totales = (fin - inicio).Days + 1</c>.
    /// <para>Si <paramref name="hoy"/> es anterior a <paramref name="inicio"/>
    /// (la meta aun no arranca) devuelve <c>0</c>; si es posterior a
    /// <paramref name="fin"/> devuelve <c>100.00</c>, no hay manera de que el
    /// esperado pase del total.</para>
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="fin"/> es anterior a <paramref name="inicio"/>.</exception>
    public static decimal ProgresoEsperado(DateTime inicio, DateTime fin, DateTime hoy)
    {
        if (fin.Date < inicio.Date)
        {
            throw new ArgumentException("La fecha fin no puede ser anterior a la fecha inicio.");
        }

        // Both ends are counted, so a single day totals 1 and never zero, which keeps the division
        // safe.
        decimal diasTotales = (fin.Date - inicio.Date).Days + 1;
        if (hoy.Date < inicio.Date)
        {
            return 0m; // la meta todavia no arranca.
        }
        if (hoy.Date > fin.Date)
        {
            return 100m; // el periodo ya cerro: esperado es todo el total.
        }

        // Example: the 10th of a 30-day month is 10/30*100 = 33.33.
        decimal diasTranscurridos = (hoy.Date - inicio.Date).Days + 1;
        decimal progreso = diasTranscurridos / diasTotales * 100m;
        // The Min cap only guards against rounding, because later dates have already returned 100.
        return Math.Round(Math.Min(100m, progreso), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Porcentaje de cumplimiento de ventas contra la meta:
    /// <c>ventas_reales / meta_monto * 100</c>. Sin meta valida
    /// (<c>meta_monto</c> en cero o menos) el porcentaje es <c>0</c>.
    /// </summary>
    public static decimal PorcentajeCumplimiento(decimal ventasReales, decimal metaMonto)
    {
        if (metaMonto <= 0m)
        {
            return 0m;
        }

        // Negative sales count as zero, so compliance is never below 0; it may go above 100.
        decimal areal = Math.Max(0m, ventasReales);
        return Math.Round(areal / metaMonto * 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Indice de ritmo: <c>pct_cumplimiento / progreso_esperado * 100</c>.
    /// <para>Con <c>progreso_esperado</c> en cero o menos devuelve 999 si ya hay
    /// cumplimiento, o 100 si no lo hay.</para>
    /// </summary>
    public static decimal IndiceRitmo(decimal pctCumplimiento, decimal progresoEsperado)
    {
        if (progresoEsperado <= 0m)
        {
            // Before the period starts, any sale already gives the 999 marker and no sale counts
            // as on pace, so division by zero is avoided.
            return pctCumplimiento > 0m ? 999m : 100m;
        }

        // Example: 40% compliance with 50% expected gives 80, which is amber.
        return Math.Round(pctCumplimiento / progresoEsperado * 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Semaforo para un indice de ritmo ya calculado (ver <see cref="IndiceRitmo"/>):
    /// menos de 80 = rojo, de 80 a menos de 100 = amarillo, 100 o mas = verde.
    /// </summary>
    public static Semaforo Evaluar(decimal indiceRitmo) => indiceRitmo switch
    {
        >= 100m => Semaforo.Verde,
        >= 80m => Semaforo.Amarillo,
        _ => Semaforo.Rojo,
    };

    /// <summary>
    /// Proyeccion al cierre del periodo, asumiendo el mismo ritmo de venta que
    /// hasta <paramref name="progresoEsperado"/>: <c>ventas_reales / (progreso / 100)</c>.
    /// <para>Con progreso en cero o menos devuelve <c>ventas_reales</c> (no negativas)
    /// tal cual.</para>
    /// </summary>
    public static decimal Proyeccion(decimal ventasReales, decimal progresoEsperado)
    {
        decimal areal = Math.Max(0m, ventasReales);
        if (progresoEsperado <= 0m)
        {
            return areal;
        }

        // Example: 30000 sold at 25% progress projects 120000.
        return Math.Round(areal / (progresoEsperado / 100m), 2, MidpointRounding.AwayFromZero);
    }
}
