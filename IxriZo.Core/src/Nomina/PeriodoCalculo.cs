namespace IxriZo.Core.Nomina;

/// <summary>
/// Progresión de los periodos de nómina a partir del periodo vigente de una periodicidad.
/// </summary>
public static class PeriodoCalculo
{
    /// <param name="ultimo">Último periodo de la periodicidad.</param>
    public static Periodo? CalcularSiguiente(Periodo ultimo)
    {
        // Each case builds the period that starts right after ultimo.FechaFin; a code outside the
        // list returns null, so callers must handle "no next period".
        DateTime inicio, fin;
        switch (ultimo.IdPeriodicidadPago)
        {
            case "01": // Diario
                inicio = ultimo.FechaFin.AddDays(1);
                fin = inicio;
                break;
            case "02": // Semanal: 7 días
                inicio = ultimo.FechaFin.AddDays(1);
                fin = inicio.AddDays(6);
                break;
            case "03": // Catorcenal: 14 días
                inicio = ultimo.FechaFin.AddDays(1);
                fin = inicio.AddDays(13);
                break;
            case "04": // Quincenal: día 1-15 o 16-fin de mes
                // A first half ends on day 15, so anything ending on or before 15 is taken as a
                // first half; the next one is 16 through the month's last day (February 2024 gives
                // 16–29).
                if (ultimo.FechaFin.Day <= 15)
                {
                    inicio = new DateTime(ultimo.FechaFin.Year, ultimo.FechaFin.Month, 16);
                    fin = new DateTime(ultimo.FechaFin.Year, ultimo.FechaFin.Month,
                        DateTime.DaysInMonth(ultimo.FechaFin.Year, ultimo.FechaFin.Month));
                }
                else
                {
                    // Counting from day 1 before AddMonths keeps the month change free of day
                    // clipping: a second half ending 31/01 gives 01/02–15/02.
                    var primero = new DateTime(ultimo.FechaFin.Year, ultimo.FechaFin.Month, 1).AddMonths(1);
                    inicio = primero;
                    fin = new DateTime(primero.Year, primero.Month, 15);
                }
                break;
            case "05": // Mensual: mes completo
            {
                var primero = new DateTime(ultimo.FechaFin.Year, ultimo.FechaFin.Month, 1).AddMonths(1);
                inicio = primero;
                fin = new DateTime(primero.Year, primero.Month, DateTime.DaysInMonth(primero.Year, primero.Month));
                break;
            }
            case "06": // Bimestral: 2 meses completos
            {
                var primero = new DateTime(ultimo.FechaFin.Year, ultimo.FechaFin.Month, 1).AddMonths(1);
                inicio = primero;
                // One day before the start of the third month gives two whole months whatever
                // their lengths: starting 01/01/2025 gives 28/02/2025.
                fin = primero.AddMonths(2).AddDays(-1);
                break;
            }
            case "10": // Decenal: 10 días
                inicio = ultimo.FechaFin.AddDays(1);
                fin = inicio.AddDays(9);
                break;
            default:
                return null;
        }

        // La fecha de pago conserva su desplazamiento respecto del final del periodo.
        int desplazamiento = (ultimo.FechaPago.Date - ultimo.FechaFin.Date).Days;
        // A payment date before or after the end keeps its sign: a period paid two days before its
        // 15th is paid two days before the next end.
        var pago = fin.AddDays(desplazamiento);

        // The next period inherits the payment-frequency code, so chained calls stay on the same
        // frequency.
        return new Periodo(inicio, fin, pago, ultimo.IdPeriodicidadPago);
    }

    /// <summary>Un periodo de nómina: fechas de inicio, fin y pago, y su periodicidad.</summary>
    public readonly record struct Periodo(
        DateTime FechaInicio,
        DateTime FechaFin,
        DateTime FechaPago,
        string IdPeriodicidadPago);
}
