using System;

namespace IxriZo.Core.Ventas;

/// <summary>Veredicto de una franja horaria sobre un instante concreto.</summary>
public readonly struct VeredictoHora
{
    /// <summary>Si la oferta vale en el instante evaluado.</summary>
    public bool Aplica { get; }

    /// <summary>Si la franja es de esas que cruza la medianoche (ej. 22:00–02:00).</summary>
    public bool CruzaMedianoche { get; }

    /// <summary>Por qué cae así, en palabras del cajero.</summary>
    public string Motivo { get; }

    internal VeredictoHora(bool aplica, bool cruza, string motivo)
    {
        Aplica = aplica;
        CruzaMedianoche = cruza;
        Motivo = motivo;
    }
}

/// <summary>
/// La HORA de vigencia de una oferta, según las columnas <c>Hora_Desde</c>/<c>Hora_Hasta</c>.
///
/// Una franja puede CRUZAR LA MEDIANOCHE (22:00–02:00, la típica de bar o de cena). Probarla
/// con un solo «entre Desde y Hasta» la da por inválida en toda la noche activa: en ese caso
/// la vigencia es ser MAYOR O IGUAL que la hora de inicio O MENOR que la de fin.
///
/// Las horas se comparan tal cual contra la hora del instante dado, sin convertir zonas horarias.
/// </summary>
public static class VigenciaHoraOferta
{
    /// <summary>
    /// Decide si una franja vale en el instante dado.
    ///
    /// Sin las dos horas la oferta no tiene franja: vale todo el día. Por eso
    /// <see cref="PuedeCapturar"/> obliga a poner las dos o ninguna.
    /// </summary>
    public static VeredictoHora Aplica(TimeSpan? desde, TimeSpan? hasta, DateTime instante)
    {
        if (!desde.HasValue || !hasta.HasValue)
            return new VeredictoHora(true, false, "Esta oferta no tiene franja horaria: vale todo el día.");

        // Both ends are taken modulo one day before comparing, so 24:00 behaves as 00:00. Without
        // this, 22:00–24:00 would be treated as a daytime window that never reaches its end.
        var d = Normalizar(desde.Value);
        var h = Normalizar(hasta.Value);
        var ahora = instante.TimeOfDay;

        // This check must run before the ordering tests. Equal ends would otherwise fall into the
        // crossing branch, where "now >= d or now < d" is always true.
        if (d == h)
            // Empieza y termina a la misma hora: no existe tal franja. Se trata como si no
            // tuviera horario —vale todo el día— en vez de dejar la oferta siempre muerta.
            // PuedeCapturar sigue rechazándola al capturar.
            return new VeredictoHora(true, false,
                "La franja empieza y termina a la misma hora: se toma como si no tuviera franja y la oferta vale todo el día.");

        if (d < h)
        {
            // The start is inclusive and the end exclusive. For 09:00–13:00, 13:00 itself is
            // already outside the window.
            bool ok = ahora >= d && ahora < h;
            return new VeredictoHora(ok, false,
                ok ? $"Dentro de la franja {Hhmm(d)}–{Hhmm(h)}."
                   : $"Fuera de la franja {Hhmm(d)}–{Hhmm(h)}: son las {Hhmm(ahora)}.");
        }

        // Franja que cruza la medianoche: Hasta va en el día DESPUÉS del que arranca
        // (22:00 hasta 02:00), así que «entre Desde y Hasta» es falso casi toda la noche.
        bool okCruce = ahora >= d || ahora < h;
        // For 22:00–02:00, 23:30 and 01:00 apply, while 02:00 and 12:00 do not.
        return new VeredictoHora(okCruce, true,
            okCruce ? $"Dentro de la franja nocturna {Hhmm(d)}–{Hhmm(h)}."
                    : $"Fuera de la franja nocturna {Hhmm(d)}–{Hhmm(h)}: son las {Hhmm(ahora)}.");
    }

    /// <summary>Si la franja, por como quedó ordenada, cruza la medianoche.</summary>
    public static bool Cruza(TimeSpan? desde, TimeSpan? hasta)
    {
        if (!desde.HasValue || !hasta.HasValue) return false;
        // Missing hours or equal normalized hours report no crossing. Only a strictly later start
        // counts.
        return Normalizar(desde.Value) > Normalizar(hasta.Value);
    }

    /// <summary>
    /// La parte del WHERE que, llevada a SQL, deja fuera una oferta cuando la hora actual
    /// no cae en su franja.
    /// </summary>
    /// <param name="expresionHora">
    /// La hora actual en formato hh:mm (expresión SQL).
    /// </param>
    public static string CondicionSql(string colDesde, string colHasta, string expresionHora)
    {
        // Blank column names or a blank hour expression would produce broken SQL, so they are
        // rejected here rather than emitted.
        if (string.IsNullOrWhiteSpace(colDesde) || string.IsNullOrWhiteSpace(colHasta)
            || string.IsNullOrWhiteSpace(expresionHora))
            throw new ArgumentException("Faltan las columnas de la franja horaria.");

        // This must mirror Aplica case by case: a missing end or equal ends means all day, then
        // ordered windows, then crossing ones. Columns are compared raw with no normalization, so
        // a stored 24:00 is not folded into 00:00 here. The expression must sort the same way as
        // the columns, e.g. same-width hh:mm text.
        return "("
            + $"{colDesde} IS NULL OR {colHasta} IS NULL OR {colDesde} = {colHasta}"
            + $" OR ({colDesde} < {colHasta} AND {expresionHora} >= {colDesde} AND {expresionHora} < {colHasta})"
            // Cruza la medianoche: vale si AHORA es después de Desde, o antes de Hasta.
            + $" OR ({colDesde} > {colHasta} AND ({expresionHora} >= {colDesde} OR {expresionHora} < {colHasta}))"
            + ")";
    }

    /// <summary>
    /// ¿Se puede guardar esa franja? Devuelve también, si sí, qué quedó.
    ///
    /// Bloquea dos cosas:
    ///  · poner nada más UNA de las dos horas (falta el comienzo o el fin de la franja);
    ///  · poner las DOS horas IGUALES una vez llevadas a un solo día (también 00:00–24:00):
    ///    no dura nada.
    /// </summary>
    public static (bool ok, string mensaje) PuedeCapturar(TimeSpan? desde, TimeSpan? hasta)
    {
        // XOR catches exactly one hour being filled in. Aplica would read that case as all day.
        if (desde.HasValue ^ hasta.HasValue)
            return (false,
                "Capture las DOS horas de la franja, o ninguna. Con una sola el sistema no "
                + "sabe cuándo empieza o cuándo termina, y la oferta valdría todo el día.");

        if (!desde.HasValue)
            return (true, "Sin franja horaria: la oferta vale todo el día.");

        // Equal hours after normalization are rejected, including 00:00–24:00, even though Aplica
        // would run them as all day.
        if (Normalizar(desde.Value) == Normalizar(hasta.Value))
            return (false,
                "La franja empieza y termina a la misma hora, así que no dura nada. Si la oferta "
                + "es de todo el día, deje las dos horas en blanco.");

        return Cruza(desde, hasta)
            ? (true, $"Franja nocturna {Hhmm(desde.Value)}–{Hhmm(hasta.Value)}: cruza la medianoche.")
            : (true, $"Franja {Hhmm(desde.Value)}–{Hhmm(hasta.Value)}.");
    }

    // Lleva la hora a un solo día por módulo: 24:00 pasa a 00:00 y 25:00 a 01:00.
    private static TimeSpan Normalizar(TimeSpan t)
    {
        // The % operator keeps the sign of the dividend, so a negative span stays negative. Adding
        // one day maps -01:00 to 23:00.
        long ticks = t.Ticks % TimeSpan.TicksPerDay;
        if (ticks < 0) ticks += TimeSpan.TicksPerDay;
        return TimeSpan.FromTicks(ticks);
    }

    private static string Hhmm(TimeSpan t)
    {
        // Siempre sobre la hora ya normalizada.
        return $"{(int)Normalizar(t).TotalHours:00}:{Normalizar(t).Minutes:00}";
    }
}
