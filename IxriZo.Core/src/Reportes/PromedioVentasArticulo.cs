/*
 * Computes per-article sales averages for a date period. DiasDelPeriodo turns a date range into an
 * inclusive day count, which the caller passes to Calcular along with an Entrada of raw totals.
 * Calcular clamps the counts, optionally subtracts returns, and rounds the totals. It then derives
 * per-day, per-week, per-month, per-ticket and average-price figures and returns them in a
 * Resultado, with null wherever a divisor is zero. It also returns a list of Motivo codes that
 * Etiqueta and Explicar turn into short and long text.
 */
using System;
using System.Collections.Generic;

namespace IxriZo.Core.Reportes;

public static class PromedioVentasArticulo
{
    // 30,4375 días/mes = 365,25 / 12 (año juliano repartido en meses de longitud
    // media). Mensual = diario × 30,4375; semanal = diario × 7.
    public const decimal DiasPorSemana = 7m;
    public const decimal DiasPorMes = 304375m / 10000m;

    /// <summary>
    /// Decimal places used with AwayFromZero rounding: units and unit price keep 4 and amounts keep
    /// 2.
    /// </summary>
    public const int DecimalesUnidad = 4;
    public const int DecimalesImporte = 2;
    public const int DecimalesPrecio = 4;

    /// <summary>
    /// More than one reason can appear in the same Resultado. For example, a period with no days
    /// also gives SinDiasConVenta, because the sale-day count is then 0 or kept as given.
    /// </summary>
    public enum Motivo
    {
        PeriodoSinDias,
        SinDiasConVenta,
        SinTickets,
        UnidadesNetasNoPositivas,
        DiasConVentaRecortados,
    }

    public sealed class Entrada
    {
        public string Clave { get; init; } = "";
        public string Articulo { get; init; } = "";
        public decimal UnidadesVendidas { get; init; }
        public decimal UnidadesDevueltas { get; init; }
        public decimal ImporteVendido { get; init; }
        public decimal ImporteDevuelto { get; init; }
        public int Tickets { get; init; }
        public int DiasConVenta { get; init; }
    }

    public sealed class Resultado
    {
        public string Clave { get; init; } = "";
        public string Articulo { get; init; } = "";
        public decimal Unidades { get; init; }
        public decimal Importe { get; init; }
        public int Tickets { get; init; }
        public int DiasConVenta { get; init; }
        public int DiasDelPeriodo { get; init; }
        /// <summary>
        /// Each nullable average is null when its divisor (period days, sale days or tickets) is
        /// zero. The same applies to the price when net units are not positive.
        /// </summary>
        public decimal? UnidadesPorDiaCalendario { get; init; }
        public decimal? UnidadesPorDiaConVenta { get; init; }
        public decimal? ImportePorDia { get; init; }
        public decimal? ImportePorSemana { get; init; }
        public decimal? ImportePorMes { get; init; }
        public decimal? UnidadesPorTicket { get; init; }
        public decimal? PrecioPromedio { get; init; }
        public IReadOnlyList<Motivo> Motivos { get; init; } = Array.Empty<Motivo>();
    }

    /// <summary>
    /// Any value outside the five listed members maps to an empty string. Explicar does the same.
    /// </summary>
    public static string Etiqueta(Motivo m) => m switch
    {
        Motivo.PeriodoSinDias => "periodo sin días",
        Motivo.SinDiasConVenta => "sin días con venta",
        Motivo.SinTickets => "sin tickets",
        Motivo.UnidadesNetasNoPositivas => "devuelto ≥ vendido",
        Motivo.DiasConVentaRecortados => "días con venta recortados",
        _ => "",
    };

    public static string Explicar(Motivo m) => m switch
    {
        Motivo.PeriodoSinDias => "El periodo no tiene días: la fecha 'hasta' es anterior a la fecha 'desde'.",
        Motivo.SinDiasConVenta => "El artículo no se vendió ni un solo día del periodo.",
        Motivo.SinTickets => "El artículo no aparece en ningún ticket del periodo.",
        Motivo.UnidadesNetasNoPositivas => "Las unidades netas quedaron en cero o en negativo (se devolvió tanto o más de lo vendido en el periodo), así que no hay precio promedio que calcular.",
        Motivo.DiasConVentaRecortados => "Los días con venta excedían los días del periodo y se recortaron al periodo.",
        _ => "",
    };

    /// <summary>
    /// Días del periodo inclusivo en días calendario (<paramref name="hasta"/> incluido).
    /// Se comparan solo las fechas, sin la hora. Devuelve 0 si "hasta" es anterior
    /// a "desde".
    /// </summary>
    public static int DiasDelPeriodo(DateTime desde, DateTime hasta)
    {
        // Only dates are compared. For example, from March 1 at 10:00 to March 31 at 08:00 gives
        // 30 + 1 = 31. If hasta is before desde the result is zero or negative, which is returned
        // as 0.
        int d = (hasta.Date - desde.Date).Days + 1;
        return d > 0 ? d : 0;
    }

    /// <summary>
    /// Si <paramref name="restarDevoluciones"/> es true el numerador neto
    /// (vendido - devuelto) es la base de las fórmulas de promedio. Si es false
    /// se usa el bruto (ignora devoluciones).
    /// </summary>
    public static Resultado Calcular(Entrada e, int diasDelPeriodo, bool restarDevoluciones)
    {
        if (e is null) throw new ArgumentNullException(nameof(e));

        var motivos = new List<Motivo>();

        // A negative or zero period length is treated as 0 and flagged, and every division by
        // period days then yields null.
        int dias = diasDelPeriodo > 0 ? diasDelPeriodo : 0;
        if (dias == 0) motivos.Add(Motivo.PeriodoSinDias);

        int diasConVenta = e.DiasConVenta > 0 ? e.DiasConVenta : 0;
        // Clamping only happens when the period has days. For example, 40 sale days in a 31-day
        // period become 31 and are flagged. With a 0-day period the count is left as given.
        if (dias > 0 && diasConVenta > dias)
        {
            diasConVenta = dias;
            motivos.Add(Motivo.DiasConVentaRecortados);
        }
        // This is checked after clamping, so it reflects the final sale-day count.
        if (diasConVenta == 0) motivos.Add(Motivo.SinDiasConVenta);

        int tickets = e.Tickets > 0 ? e.Tickets : 0;
        if (tickets == 0) motivos.Add(Motivo.SinTickets);

        // Net values are not floored. If returns exceed sales they stay negative, giving negative
        // per-day and per-ticket averages, and the flag is raised further down.
        decimal netas = restarDevoluciones ? e.UnidadesVendidas - e.UnidadesDevueltas : e.UnidadesVendidas;
        decimal netasImporte = restarDevoluciones ? e.ImporteVendido - e.ImporteDevuelto : e.ImporteVendido;

        // Totals are rounded before any division, so every average derives from the same Unidades
        // and Importe that the Resultado reports.
        netas = Math.Round(netas, DecimalesUnidad, MidpointRounding.AwayFromZero);
        netasImporte = Math.Round(netasImporte, DecimalesImporte, MidpointRounding.AwayFromZero);

        decimal? unidadesPorDiaCal = Dividir(netas, dias, DecimalesUnidad);
        decimal? unidadesPorDiaVenta = Dividir(netas, diasConVenta, DecimalesUnidad);
        decimal? unidadesPorTicket = Dividir(netas, tickets, DecimalesUnidad);

        decimal? importePorDia = null, importePorSemana = null, importePorMes = null;
        if (dias > 0)
        {
            // The unrounded daily amount feeds the weekly and monthly figures to avoid compounding
            // rounding. For example, 1000 over 31 days gives 32.26 per day, 225.81 per week and
            // 981.85 per month (1000 × 30.4375 / 31).
            decimal bruto = netasImporte / dias;
            importePorDia = Math.Round(bruto, DecimalesImporte, MidpointRounding.AwayFromZero);
            importePorSemana = Math.Round(bruto * DiasPorSemana, DecimalesImporte, MidpointRounding.AwayFromZero);
            importePorMes = Math.Round(bruto * DiasPorMes, DecimalesImporte, MidpointRounding.AwayFromZero);
        }

        decimal? precioPromedio = null;
        // Zero or negative net units give no price and add UnidadesNetasNoPositivas. The price is
        // rounded Importe divided by rounded Unidades, to 4 places.
        if (netas > 0m)
        {
            precioPromedio = Math.Round(netasImporte / netas, DecimalesPrecio, MidpointRounding.AwayFromZero);
        }
        else
        {
            motivos.Add(Motivo.UnidadesNetasNoPositivas);
        }

        return new Resultado
        {
            Clave = e.Clave,
            Articulo = e.Articulo,
            Unidades = netas,
            Importe = netasImporte,
            Tickets = tickets,
            DiasConVenta = diasConVenta,
            DiasDelPeriodo = dias,
            UnidadesPorDiaCalendario = unidadesPorDiaCal,
            UnidadesPorDiaConVenta = unidadesPorDiaVenta,
            ImportePorDia = importePorDia,
            ImportePorSemana = importePorSemana,
            ImportePorMes = importePorMes,
            UnidadesPorTicket = unidadesPorTicket,
            PrecioPromedio = precioPromedio,
            Motivos = motivos,
        };
    }

    /// <summary>
    /// Returns null instead of dividing when the divisor is 0 or negative. Otherwise it rounds the
    /// quotient away from zero to the given number of decimals.
    /// </summary>
    private static decimal? Dividir(decimal numerador, int divisor, int decimales)
    {
        if (divisor <= 0) return null;
        return Math.Round(numerador / divisor, decimales, MidpointRounding.AwayFromZero);
    }
}
