using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Comparativos entre periodos para los reportes financieros. Un comparativo es un estado
/// financiero <b>igual</b> al del periodo, pero con los importes de otro periodo al <b>lado</b>:
/// es el mismo reporte, con otra columna.
///
/// <para>Este es código <b>puro</b>: sin base y sin UI. Recibe el ejercicio (para
/// construir las fechas en él) y dos listas de renglones ya calculados (los que entrega
/// <see cref="EstadoFinanciero"/>). Las fechas vienen en <see cref="DateTime"/>.</para>
///
/// <para>Los periodos comparables tienen que quedar <b>dentro del ejercicio</b>: los reportes se
/// arman dentro de un solo año, no cruzan el cierre. Hay tres opciones de comparación (el periodo
/// anterior, el mismo periodo del año pasado y el acumulado anual) y una de «sin comparar». Y el
/// acumulado del año sale solo para el estado de resultados (el balance general ya es un saldo
/// al «al»: no tiene periodo que acumular).</para>
///
/// <para>Se compara por rubro, no por la sección de impresión: igual que en el estado (ver
/// <see cref="EstadoFinanciero"/>).</para>
/// </summary>
public sealed record RenglonComparativo(string Cuenta, string Nombre, RubroFinanciero Rubro,
                                        decimal Actual, decimal Comparado)
{
    /// <summary>Variación del periodo actual contra el comparado. Positiva crece; el signo de
    /// «bueno o malo» no se decide acá: un gasto que baja no es «malo», depende de la cuenta.</summary>
    public decimal Variacion => Actual - Comparado;

    /// <summary>Variación en %, o <c>null</c> cuando el comparado es cero (no hay %), o sea:
    /// una cuenta que no existía en el periodo comparado va en blanco, no es «+∞%».</summary>
    public decimal? Porcentaje => Comparado == 0m
        ? null
        : Math.Round((Actual - Comparado) / Math.Abs(Comparado) * 100m, 1, MidpointRounding.AwayFromZero);
}

/// <summary>
/// The percentage divides by the absolute value of the compared amount, so its sign always follows
/// the change. For example, going from -200 to -100 gives +50.0.
/// </summary>
public static class ComparativoFinanciero
{
    /// <summary>
    /// Lo que el usuario puede pedir, en el orden con que se ofrecen, cada uno con su etiqueta.
    /// <para>El acumulado del año solo para el estado de resultados: el balance general
    /// dice los saldos al «al», no tiene un acumulado aparte.</para>
    /// </summary>
    public static IReadOnlyList<(Comparacion Modo, string Etiqueta)> Opciones(bool esBalance) =>
        new (Comparacion Modo, string Etiqueta)[]
        {
            (Comparacion.Ninguna, "Sin comparar"),
            (Comparacion.PeriodoAnterior, "Periodo anterior"),
            (Comparacion.MismoPeriodoAnioAnterior, "Mismo periodo del año anterior"),
            (Comparacion.AcumuladoDelAnio, "Acumulado del año")
        }
        .Where(o => !esBalance || o.Modo != Comparacion.AcumuladoDelAnio)
        .ToList();

    /// <summary>
    /// Cómo se llama la columna del comparativo: las fechas del periodo comparado, o
    /// «Acumulado al» la fecha final para el acumulado del año.
    /// </summary>
    public static string Titulo(Comparacion c, DateTime desde, DateTime hasta) => c == Comparacion.AcumuladoDelAnio
        ? "Acumulado al " + Fecha(hasta)
        : Fecha(desde) + " a " + Fecha(hasta);

    /// <summary>
    /// El periodo que se compara, o <c>null</c> cuando no se compara: la <b>causa</b>
    /// va por aparte en <paramref name="motivo"/>, porque «no se puede» se ve distinto si el usuario
    /// eligió «sin comparar» a que si eligió «periodo anterior» sobre un rango que cruza el cierre.
    /// </summary>
    public static (int Ejercicio, DateTime Desde, DateTime Hasta)? Periodo(
        Comparacion c, int ejercicio, DateTime desde, DateTime hasta, bool esBalance, out string motivo)
    {
        // Motivo stays empty for «sin comparar», so the caller can tell a choice not to compare
        // from an impossible comparison.
        motivo = "";
        DateTime d = desde.Date, h = hasta.Date;
        if (h < d)
        {
            motivo = "El rango está al revés.";
            return null;
        }
        switch (c)
        {
            case Comparacion.Ninguna:
                return null;
            case Comparacion.AcumuladoDelAnio:
                if (esBalance)
                {
                    motivo = "El balance general ya es acumulado (dice los saldos al «al»): "
                        + "no tiene un acumulado aparte.";
                    return null;
                }
                // Desde el 1 de enero del ejercicio hasta la fecha final del periodo.
                if (d == new DateTime(ejercicio, 1, 1))
                {
                    motivo = "El periodo ya empieza el 1 de enero: es el acumulado del año.";
                    return null;
                }
                return (ejercicio, new DateTime(ejercicio, 1, 1), h);
            case Comparacion.MismoPeriodoAnioAnterior:
                // Un fin de mes se compara con el fin del mismo mes del año anterior.
                DateTime d0 = d.AddYears(-1);
                // A month end maps to the month end a year earlier, so 28/02/2025 becomes
                // 29/02/2024. Other dates shift by AddYears, which turns 29/02 into 28/02.
                DateTime h0 = EsFinDeMes(h) ? FinDeMes(h.Year - 1, h.Month) : h.AddYears(-1);
                // The previous year's ejercicio is passed as is. Dentro only checks that both
                // dates fall in the same year.
                return Dentro(ejercicio - 1, d0, h0, out motivo);
            case Comparacion.PeriodoAnterior:
                // Meses completos se comparan con los mismos meses inmediatamente anteriores;
                // cualquier otro rango, con los días del mismo largo que terminan el día anterior.
                if (d.Day == 1 && EsFinDeMes(h))
                {
                    // Un rango de varios meses: el periodo anterior es el mismo largo, completo.
                    int meses = (h.Year - d.Year) * 12 + h.Month - d.Month + 1;
                    DateTime dAnt = d.AddMonths(-meses);
                    // The end is the last day of the month before d, so the compared period ends
                    // right before the current one starts. The day of h plays no part.
                    DateTime hAnt = FinDeMes(d.AddMonths(-1).Year, d.AddMonths(-1).Month);
                    return Dentro(dAnt.Year, dAnt, hAnt, out motivo);
                }
                // The range is inclusive, so largo is the day count minus one. For example, 10/03
                // to 20/03 gives largo 10, he 09/03 and de 27/02, which is 11 days like the
                // original.
                int largo = (h - d).Days;
                DateTime he = d.AddDays(-1);
                DateTime de = he.AddDays(-largo);
                // The year comes from the day before d, so a range starting in early January looks
                // back into December. Dentro then rejects it for crossing the close.
                return Dentro(he.Year, de, he, out motivo);
            default:
                motivo = "Comparación desconocida.";
                return null;
        }
    }

    private static (int Ejercicio, DateTime Desde, DateTime Hasta)? Dentro(int ejercicio, DateTime d, DateTime h, out string motivo)
    {
        motivo = "";
        // Only the years of the two dates are compared. Whether that year matches the ejercicio
        // passed in is not checked here.
        if (d.Year != h.Year)
        {
            motivo = "El periodo con que se compararía (" + Fecha(d)
                + " a " + Fecha(h) + ") cruza el cierre del ejercicio: los reportes se arman "
                + "dentro de un solo año. Elija un rango que no lo cruce, o compare con el "
                + "mismo periodo del año anterior.";
            return null;
        }
        return (ejercicio, d, h);
    }

    /// <summary>
    /// Une los dos periodos por <b>rubro + cuenta</b>. Una cuenta que no estuvo en un
    /// periodo sale con ese importe en cero y, si falta en el comparado, con el
    /// <b>Porcentaje nulo</b>.
    /// </summary>
    public static IReadOnlyList<RenglonComparativo> Unir(
        IEnumerable<RenglonEstado> actual, IEnumerable<RenglonEstado> comparado)
    {
        // The key includes the rubro, so the same account under two rubros stays as two separate
        // lines.
        var izq = new Dictionary<(RubroFinanciero, string), RenglonComparativo>();
        // A null list counts as empty, so the other period still comes out, with zeros on this
        // side.
        foreach (var r in actual ?? Enumerable.Empty<RenglonEstado>())
        {
            // The account is trimmed so codes with stray spaces merge into one key, and the output
            // shows the trimmed code. The name kept is the one from the first row seen.
            var clave = (r.Rubro, r.Cuenta.Trim());
            // Repeated rows for the same key add their amounts instead of replacing them.
            izq[clave] = izq.TryGetValue(clave, out var e)
                ? e with { Actual = e.Actual + r.Importe }
                : new RenglonComparativo(r.Cuenta.Trim(), r.Nombre, r.Rubro, r.Importe, 0m);
        }
        foreach (var r in comparado ?? Enumerable.Empty<RenglonEstado>())
        {
            var clave = (r.Rubro, r.Cuenta.Trim());
            izq[clave] = izq.TryGetValue(clave, out var e)
                ? e with { Comparado = e.Comparado + r.Importe }
                : new RenglonComparativo(r.Cuenta.Trim(), r.Nombre, r.Rubro, 0m, r.Importe);
        }
        // Lines are sorted by the numeric value of the rubro, then by account in ordinal order.
        // This keeps the output order independent of the current culture.
        return izq.Values.OrderBy(x => (int)x.Rubro).ThenBy(x => x.Cuenta, StringComparer.Ordinal).ToList();
    }

    private static bool EsFinDeMes(DateTime f) => f.Day == DateTime.DaysInMonth(f.Year, f.Month);
    private static DateTime FinDeMes(int anio, int mes) => new(anio, mes, DateTime.DaysInMonth(anio, mes));
    /// <summary>
    /// An invariant culture with a fixed dd/MM/yyyy pattern keeps titles and messages the same on
    /// any server locale.
    /// </summary>
    private static string Fecha(DateTime f) => f.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
}
