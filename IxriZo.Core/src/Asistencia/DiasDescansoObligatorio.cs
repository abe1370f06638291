using System;
using System.Collections.Generic;

namespace IxriZo.Core.Asistencia;

/// <summary>Un día de descanso obligatorio por ley: fecha y nombre oficial (LFT, art. 74).</summary>
public sealed record DiaDescanso(DateOnly Fecha, string Nombre);

/// <summary>
/// Los días de descanso obligatorio del calendario laboral (LFT, art. 74): Año Nuevo, el primer
/// lunes de febrero, el tercer lunes de marzo, el 1 de mayo, el 16 de septiembre, la Transmisión
/// del Poder Ejecutivo Federal (solo en los años múltiplos de seis contados desde 2024), el tercer
/// lunes de noviembre y el 25 de diciembre.
/// </summary>
public static class DiasDescansoObligatorio
{
    /// <summary>Año de la primera transmisión del calendario vigente.</summary>
    private const int AnioPrimeraTransmision = 2024;

    private const int AniosEntreTransmisiones = 6;

    /// <summary>Los dias de descanso obligatorio del <paramref name="anio"/>, en orden
    /// cronologico.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="anio"/> fuera de 1..9999.</exception>
    public static IReadOnlyList<DiaDescanso> DelAnio(int anio)
    {
        // The limits match the range DateOnly accepts, so the constructors below cannot throw for
        // the year.
        if (anio is < 1 or > 9999)
        {
            throw new ArgumentOutOfRangeException(nameof(anio), anio, "El año debe estar entre 1 y 9999.");
        }

        // The capacity of 8 covers the seven fixed days plus the Transmission in the years that
        // have one.
        List<DiaDescanso> dias = new(8)
        {
            new DiaDescanso(new DateOnly(anio, 1, 1), "Año Nuevo"),
            new DiaDescanso(NesimoLunes(anio, 2, 1), "Día de la Constitución"),
            new DiaDescanso(NesimoLunes(anio, 3, 3), "Natalicio de Benito Juárez"),
            new DiaDescanso(new DateOnly(anio, 5, 1), "Día del Trabajo"),
            new DiaDescanso(new DateOnly(anio, 9, 16), "Día de la Independencia"),
        };
        // Adding it between September and November keeps the list in chronological order.
        if (CorrespondeTransmision(anio))
        {
            dias.Add(new DiaDescanso(new DateOnly(anio, 10, 1), "Transmisión del Poder Ejecutivo Federal"));
        }

        dias.Add(new DiaDescanso(NesimoLunes(anio, 11, 3), "Día de la Revolución"));
        dias.Add(new DiaDescanso(new DateOnly(anio, 12, 25), "Navidad"));
        return dias;
    }

    /// <summary>La Transmisión solo aparece el 1 de octubre; la ley solo manda dia de descanso en
    /// los anios multiplos de seis contados desde 2024.</summary>
    private static bool CorrespondeTransmision(int anio) =>
        anio >= AnioPrimeraTransmision && (anio - AnioPrimeraTransmision) % AniosEntreTransmisiones == 0;

    /// <summary>El <paramref name="n"/>-esimo lunes (n=1..5) del mes: arranca el lunes en o después
    /// del dia 1 y suma n-1 semanas.</summary>
    private static DateOnly NesimoLunes(int anio, int mes, int n)
    {
        DateOnly primero = new(anio, mes, 1);
        // Example: 1 February 2024 is a Thursday (4), so (1 - 4 + 7) % 7 = 3 and the first Monday
        // is 4 February.
        int avance = ((int)DayOfWeek.Monday - (int)primero.DayOfWeek + 7) % 7;
        return primero.AddDays(avance + 7 * (n - 1));
    }
}
