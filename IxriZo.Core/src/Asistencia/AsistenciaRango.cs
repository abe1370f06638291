using System;

namespace IxriZo.Core.Asistencia;

/// <summary>El rango que abre de entrada la pantalla Asistencia.</summary>
/// <param name="Anclado">El rango nace de la periodicidad del empleado; en falso cuando la
/// periodicidad no tiene calendario fijo.</param>
/// <param name="Motivo">Texto visible cuando el rango no pudo anclarse; <see langword="null"/> si
/// está anclado.</param>
public sealed record RangoEnCurso(DateOnly Desde, DateOnly Hasta, bool Anclado, string? Motivo);

/// <summary>
/// El rango en curso de la pantalla Asistencia: la periodicidad del empleado —catálogo SAT de
/// periodicidad de pago— traducida a un rango al que el día actual ya pertenece. Las periodicidades
/// sin calendario fijo caen a la semana en curso, sin anclar.
/// </summary>
public static class AsistenciaRango
{
    /// <summary>El motivo de no anclar cuando la periodicidad del empleado no tiene un calendario
    /// fijo.</summary>
    public const string MotivoSinCalendarioFijo
        = "La periodicidad del empleado no tiene un calendario fijo; elija el rango a consultar.";

    /// <summary>
    /// El rango de <paramref name="hoy"/> según la periodicidad SAT del empleado: diaria, semanal,
    /// quincenal (por mitad de mes) o mensual. <paramref name="diaInicioSemana"/> solo aplica a la
    /// semana en curso.
    /// </summary>
    /// <param name="periodicidadSat">Código SAT del empleado.</param>
    public static RangoEnCurso EnCurso(string periodicidadSat, DayOfWeek diaInicioSemana, DateOnly hoy)
    {
        // Trimming lets padded codes match. A null code falls to the default case instead of
        // throwing.
        switch (periodicidadSat?.Trim())
        {
            case "01":
                return new RangoEnCurso(hoy, hoy, true, null);
            case "02":
                return Semana(diaInicioSemana, hoy, true, null);
            case "04":
            {
                // Day 15 belongs to the first half, and day 16 starts the second.
                bool primera = hoy.Day <= 15;
                return new RangoEnCurso(
                    new DateOnly(hoy.Year, hoy.Month, primera ? 1 : 16),
                    new DateOnly(hoy.Year, hoy.Month, primera ? 15 : DateTime.DaysInMonth(hoy.Year, hoy.Month)),
                    true,
                    null);
            }
            case "05":
                return new RangoEnCurso(
                    new DateOnly(hoy.Year, hoy.Month, 1),
                    new DateOnly(hoy.Year, hoy.Month, DateTime.DaysInMonth(hoy.Year, hoy.Month)),
                    true,
                    null);
            // Any other code, including an empty one, still returns the current week, but
            // unanchored and with a visible reason.
            default:
                return Semana(diaInicioSemana, hoy, false, MotivoSinCalendarioFijo);
        }
    }

    private static RangoEnCurso Semana(DayOfWeek diaInicioSemana, DateOnly hoy, bool anclado, string? motivo)
    {
        // Same week arithmetic as AsistenciaPeriodo.InicioSemana, without its check that the
        // weekday is valid.
        int retroceso = ((int)hoy.DayOfWeek - (int)diaInicioSemana + 7) % 7;
        DateOnly desde = hoy.AddDays(-retroceso);
        return new RangoEnCurso(desde, desde.AddDays(6), anclado, motivo);
    }
}
