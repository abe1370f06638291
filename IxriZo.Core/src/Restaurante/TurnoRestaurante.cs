/*
 * Works out the restaurant's operating day, which starts at a configurable cutoff time instead of
 * midnight, both in C# and as a SQL Server expression. Every method passes the hour and minute
 * through Normalizar, so each out-of-range value falls back to 0 on its own, e.g. (24, 30) becomes
 * 00:30.
 */
using System;
using System.Globalization;

namespace IxriZo.Core.Restaurante;

public static class TurnoRestaurante
{
    public const int HoraCorteDefault = 7;

    public const string ClaveHoraCorte = "REST_HORA_CORTE";

    /// <summary>
    /// Parses the setting with the invariant culture and accepts only values from 0 up to under 24
    /// hours. "6:30" gives (6, 30); blank, invalid or a bare "6" (which TimeSpan reads as six days)
    /// gives (7, 0).
    /// </summary>
    public static (int Hora, int Minuto) LeerCorte(string? valor)
    {
        string s = (valor ?? string.Empty).Trim();
        return s.Length > 0
               && TimeSpan.TryParse(
                   s,
                   CultureInfo.InvariantCulture,
                   out TimeSpan t)
               && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1)
            ? (t.Hours, t.Minutes)
            : (HoraCorteDefault, 0);
    }

    public static string InicioDiaOperacionSql(string ahoraSql, int horaCorte, int minutoCorte)
    {
        if (string.IsNullOrWhiteSpace(ahoraSql))
            throw new ArgumentException("expresión vacía", nameof(ahoraSql));

        (int hora, int minuto) = Normalizar(horaCorte, minutoCorte);
        // Shifts the moment back by the cutoff, truncates it to a date, then adds the cutoff
        // again. With 07:00 (420) and 03:00 on the 10th, that is 20:00 on the 9th, then the 9th,
        // then 07:00 on the 9th. ahoraSql is embedded verbatim.
        int corte = hora * 60 + minuto;
        if (corte == 0)
            return "CAST(CAST(" + ahoraSql + " AS DATE) AS DATETIME)";

        string n = corte.ToString(CultureInfo.InvariantCulture);
        return $"DATEADD(MINUTE, {n}, " +
               $"CAST(CAST(DATEADD(MINUTE, -{n}, {ahoraSql}) AS DATE) AS DATETIME))";
    }

    public static DateTime DiaOperacion(DateTime momento, int horaCorte = HoraCorteDefault, int minutoCorte = 0)
    {
        (int hora, int minuto) = Normalizar(horaCorte, minutoCorte);
        DateTime dia = momento.Date;
        if (hora == 0 && minuto == 0)
            return dia;

        // Moments before the cutoff belong to the previous day, e.g. 05:59 with the default 07:00.
        if (momento.TimeOfDay < new TimeSpan(hora, minuto, 0))
            return dia.AddDays(-1);
        return dia;
    }

    public static (DateTime Inicio, DateTime FinExclusivo) Ventana(
        DateTime diaOperacion, int horaCorte = HoraCorteDefault, int minutoCorte = 0)
    {
        (int hora, int minuto) = Normalizar(horaCorte, minutoCorte);
        DateTime inicio = diaOperacion.Date.AddHours(hora).AddMinutes(minuto);
        return (inicio, inicio.AddDays(1));
    }

    public static bool PerteneceA(
        DateTime momento, DateTime diaOperacion, int horaCorte = HoraCorteDefault, int minutoCorte = 0)
    {
        var (inicio, fin) = Ventana(diaOperacion, horaCorte, minutoCorte);
        return momento >= inicio && momento < fin;
    }

    private static (int Hora, int Minuto) Normalizar(int horaCorte, int minutoCorte)
    {
        int hora = horaCorte is >= 0 and <= 23 ? horaCorte : 0;
        int minuto = minutoCorte is >= 0 and <= 59 ? minutoCorte : 0;
        return (hora, minuto);
    }
}
