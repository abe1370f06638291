using System;
using System.Globalization;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Qué periodo propone la PDV para una factura global, según la periodicidad del contrato.
/// </summary>
public static class PeriodoGlobal
{
    /// <summary>Periodicidad que se usa cuando no pudo leerse la del contrato.</summary>
    public const string PeriodicidadPorOmision = "04";

    /// <summary>
    /// El periodo que contiene el día indicado, para la periodicidad dicha.
    /// </summary>
    public static (DateTime Desde, DateTime Hasta) QueContiene(DateTime dia, string periodicidad)
    {
        var d = dia.Date;
        var mesIni = new DateTime(d.Year, d.Month, 1);
        var mesFin = mesIni.AddMonths(1).AddDays(-1);
        switch ((periodicidad ?? string.Empty).Trim())
        {
            case "02": // semanal: el lunes a domingo que contiene el día, sin salir del mes
                // This is the offset from Monday. DayOfWeek counts Sunday as 0, so Sunday gives (0
                // + 6) % 7 = 6 and Monday gives 0.
                int desde = ((int)d.DayOfWeek + 6) % 7;
                var lunes = d.AddDays(-desde);
                var domingo = lunes.AddDays(6);
                // A week that crosses a month boundary is clipped to the month of the day. Because
                // of this, the first and last weeks of a month can be shorter than seven days.
                return (lunes < mesIni ? mesIni : lunes, domingo > mesFin ? mesFin : domingo);
            case "03": // quincenal: del día 1 al 15 o del 16 al último, según el día
                return d.Day <= 15
                    ? (mesIni, new DateTime(d.Year, d.Month, 15))
                    : (new DateTime(d.Year, d.Month, 16), mesFin);
            case "04": // mensual
                return (mesIni, mesFin);
            case "05": // bimestral
                // This gives the first month of the pair. Months 1–2 give 1, months 3–4 give 3,
                // and months 11–12 give 11.
                int bimestre = ((d.Month - 1) / 2) * 2 + 1;
                var bimIni = new DateTime(d.Year, bimestre, 1);
                return (bimIni, bimIni.AddMonths(2).AddDays(-1));
            // Any unrecognised code, including an empty or null one, gives a single-day period.
            default: // diaria o periodicidad sin leer
                return (d, d);
        }
    }

    /// <summary>
    /// Periodo que la PDV abre por defecto: el que contiene el día de ayer.
    /// </summary>
    public static (DateTime Desde, DateTime Hasta) Propuesto(DateTime hoy, string periodicidad) =>
        QueContiene(hoy.Date.AddDays(-1), periodicidad);

    /// <summary>
    /// Texto del periodo para el PDF. Sólo nombra el mes cuando el periodo le cabe completo;
    /// un rango cualquiera se enuncia por sus fechas.
    /// </summary>
    public static string Describir(DateTime desde, DateTime hasta)
    {
        var mx = CultureInfo.GetCultureInfo("es-MX");
        if (desde.Date == hasta.Date)
        {
            return desde.ToString("d 'de' MMMM 'de' yyyy", mx);
        }

        // This branch applies only when the range starts on the 1st and ends on the last day of
        // its month, within a single year. If the months differ, both months are named, as with a
        // bimonthly period.
        if (desde.Day == 1 && hasta.Date == new DateTime(hasta.Year, hasta.Month, 1).AddMonths(1).AddDays(-1)
            && desde.Year == hasta.Year)
        {
            return desde.Month == hasta.Month
                ? desde.ToString("MMMM 'de' yyyy", mx)
                : desde.ToString("MMMM", mx) + " y " + hasta.ToString("MMMM 'de' yyyy", mx);
        }

        // Within a single month the first date shows only its day, for example "del 3 al 9 de …".
        // Otherwise both dates name their month.
        return desde.Month == hasta.Month && desde.Year == hasta.Year
            ? "del " + desde.Day.ToString(CultureInfo.InvariantCulture) + " al " + hasta.ToString("d 'de' MMMM 'de' yyyy", mx)
            : "del " + desde.ToString("d 'de' MMMM", mx) + " al " + hasta.ToString("d 'de' MMMM 'de' yyyy", mx);
    }
}
