// Compat: stand-in for the .NET Core System.Globalization.ISOWeek, which net48 lacks.
namespace System.Globalization;

/// <summary>Semanas ISO 8601: la semana empieza en lunes y la 1 es la que tiene el primer jueves del año.</summary>
public static class ISOWeek
{
    /// <summary>El número de semana ISO (1 a 53) de la fecha.</summary>
    public static int GetWeekOfYear(DateTime date)
    {
        // El jueves de la misma semana decide a qué año ISO pertenece.
        int diaIso = ((int)date.DayOfWeek + 6) % 7; // lunes = 0
        DateTime jueves = date.Date.AddDays(3 - diaIso);
        return (jueves.DayOfYear - 1) / 7 + 1;
    }
}
