using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Asistencia;

/// <summary>
/// El criterio de asistencia como función pura: le das el día y te dice qué le
/// corresponde a la persona. Sin red, sin tiempo, sin tocar la caja.
///
/// Los textos de las observaciones son también parte del contrato: las pantallas
/// no los traducen.
/// </summary>
public static class AsistenciaJornada
{
    // ---- Los textos que el contrato fija (no los traduce nadie). -------------

    private const string TextoNumeroImpar = "Número impar de checadas: falta registrar o anular una checada.";
    /// <summary>
    /// These texts are shown verbatim on the screens, so any change in wording changes what users
    /// read.
    /// </summary>
    private const string TextoIgnoraJustificacion = "Tiene checadas: se ignora la justificación.";
    private const string TextoCubiertoConChecadas = "Tiene checadas: se ignoran porque el recibo ya cubre el día.";
    private const string TextoSinAsignacion = "No hay un horario asignado para este día; asigne uno al empleado.";
    private const string TextoLaboroFestivo = "Laboró en día festivo.";
    private const string TextoLaboroDescanso = "Laboró en día de descanso.";
    private const string TextoLaboroDomingo = "Laboró en domingo.";
    private const string TextoJustificacionNoAplica
        = "La justificación no aplica: el día ya es festivo, de descanso o está cubierto en el recibo.";

    // ---- Las primitivas de calendario. ---------------------------------------

    /// <summary>
    /// El turno que la semana manda para ese día, o nulo si no hay.
    /// Una semana sin el día manda descanso.
    /// </summary>
    public static HorarioDia? Turno(Horario horario, DayOfWeek dia)
    {
        ArgumentNullException.ThrowIfNull(horario);
        foreach (HorarioDia turno in horario.Dias)
        {
            if (turno.Dia == dia) return turno;
        }
        return null;
    }

    /// <summary>
    /// Cuántos minutos reloj dura el turno. Si la salida queda antes que la entrada,
    /// el turno cruza la medianoche y cierra al día siguiente; si son iguales dura cero.
    /// </summary>
    public static int MinutosTurno(HorarioDia t)
    {
        ArgumentNullException.ThrowIfNull(t);
        int entrada = (t.Entrada.Hour * 60) + t.Entrada.Minute;
        int salida = (t.Salida.Hour * 60) + t.Salida.Minute;
        // A shift whose exit is earlier than its entry wraps past midnight: entry 22:00 (1320) and
        // exit 06:00 (360) give 360 - 1320 + 1440 = 480 minutes. Equal times give zero, never
        // 1440.
        return salida >= entrada ? salida - entrada : salida - entrada + 1440;
    }

    /// <summary>
    /// El minuto en que cierra el turno de ese día: la entrada amarrada en el día más
    /// la duración del turno.
    /// </summary>
    public static DateTime FinTurno(DateOnly dia, HorarioDia t)
    {
        ArgumentNullException.ThrowIfNull(t);
        // The end is the entry on the given date plus the duration, so a shift that crosses
        // midnight ends on the next calendar day.
        return dia.ToDateTime(t.Entrada).AlMinuto().AddMinutes(MinutosTurno(t));
    }

    /// <summary>
    /// Los minutos que se cobran del turno: la duración del reloj menos el tiempo de
    /// comida, sin bajar de cero.
    /// </summary>
    public static int MinutosJornada(HorarioDia t)
        => Math.Max(0, MinutosTurno(t) - t.MinutosComida);

    // ---- Los tres cortes del día laboral. -------------------------------------

    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    public static DateTime InicioDia(DateOnly dia, AsignacionHorario? asignacion)
        => InicioDia(dia, _ => asignacion);

    /// <summary>
    /// Desde cuándo cuenta el día <paramref name="dia"/>.
    ///
    /// Sin horario, a cero horas: el día se juzga entero. Con horario, la entrada que
    /// ancla el día menos los minutos de anticipación de entrada.
    /// </summary>
    /// <param name="asignacionDelDia">Trae el horario de cada fecha, o nulo cuando no
    /// hay ninguno.</param>
    public static DateTime InicioDia(DateOnly dia, Func<DateOnly, AsignacionHorario?> asignacionDelDia)
    {
        ArgumentNullException.ThrowIfNull(asignacionDelDia);

        AsignacionHorario? propia = asignacionDelDia(dia);
        if (propia is null) return dia.ToDateTime(TimeOnly.MinValue);

        // The cut is the anchoring entry minus the early-entry allowance: with entry 08:00 and 30
        // minutes of allowance, the workday counts from 07:30.
        return dia.ToDateTime(Ancla(dia, propia, asignacionDelDia))
            .AlMinuto()
            .AddMinutes(-propia.Reglas.MinutosAnticipacionEntrada);
    }

    /// <summary>
    /// La entrada que ancla el corte del día: la del turno propio del día. Un día sin
    /// turno propio toma la entrada del día anterior más cercano que sí lo tenga, hasta
    /// una semana atrás; si no hay ninguno, las cero horas.
    /// </summary>
    private static TimeOnly Ancla(DateOnly dia, AsignacionHorario propia, Func<DateOnly, AsignacionHorario?> asignacionDelDia)
    {
        HorarioDia? propio = Turno(propia.Horario, dia.DayOfWeek);
        if (propio is not null) return propio.Entrada;

        // The search stops after seven days back, which covers a full weekly schedule; a schedule
        // with no shift on any day anchors the day at midnight.
        for (int i = 1; i <= 7; i++)
        {
            DateOnly anterior = dia.AddDays(-i);
            // A previous date with no assignment of its own falls back to the current day's
            // assignment, so the search still looks at the week that governs today.
            AsignacionHorario? asignacion = asignacionDelDia(anterior) ?? propia;
            HorarioDia? turno = Turno(asignacion.Horario, anterior.DayOfWeek);
            if (turno is not null) return turno.Entrada;
        }
        return TimeOnly.MinValue;
    }

    // ---- El juicio. -----------------------------------------------------------

    /// <summary>El día de una persona, juzgado contra su criterio.</summary>
    public static DiaAsistencia Juzgar(ContextoDia ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        HorarioDia? turno = ctx.Asignacion is { } asignacion
            ? Turno(asignacion.Horario, ctx.Fecha.DayOfWeek)
            : null;
        var marcas = ctx.Marcas.OrderBy(m => m.FechaHora).ToList();

        // El día fuera de contrato no tiene ausencias: todavía no era del trabajo.
        if (!ctx.EnContrato)
        {
            return Armar(ctx, turno, EstadoDia.FueraDeContrato, marcas);
        }

        // El día que no ha acabado. Su última checada no es su salida; juzgarlo
        // cobraría horas que todavía se están trabajando.
        if (ctx.Ahora.AlMinuto() < ctx.Fin.AlMinuto())
        {
            return Armar(ctx, turno, EstadoDia.EnCurso, marcas);
        }

        // Un día sin horario asignado no se puede juzgar, pero no se esconde.
        if (ctx.Asignacion is null)
        {
            return Armar(ctx, turno, EstadoDia.Observado, marcas,
                observaciones: [TextoSinAsignacion]);
        }

        // Un turno que no cabe entre el inicio y el fin de su día laboral.
        if (turno is not null && !Cabe(ctx, turno))
        {
            string caber = $"El horario «{ctx.Asignacion.Horario.Nombre}» no cabe en su día laboral; revise la entrada, la salida y la anticipación.";
            return Armar(ctx, turno, EstadoDia.Observado, marcas, observaciones: [caber]);
        }

        // El recibo cubre el día: absorber las checadas duplicaría lo cubierto.
        var cobertura = ctx.Cobertura;
        // Coverage is checked before holidays, rest days and punch parity, so a covered day is
        // never also counted as worked, absent or incomplete, whatever punches it has.
        if (cobertura is not null)
        {
            var observaciones = new List<string>();
            if (marcas.Count > 0) observaciones.Add(TextoCubiertoConChecadas);
            if (ctx.Justificacion is not null) observaciones.Add(TextoJustificacionNoAplica);
            AutorizacionSinMedir(ctx, observaciones);
            return Armar(ctx, turno, EstadoDia.Cubierto, marcas, observaciones: observaciones, cobertura: cobertura);
        }

        // A holiday wins over a scheduled shift, and a day with no shift in the week is a rest
        // day; both go to their own branch before parity or absence is looked at.
        if (ctx.EsFestivo || turno is null)
        {
            return JuzgarFestivoODescanso(ctx, turno, marcas);
        }

        // An odd count is rejected before the zero-punch check; zero is even, so the absence
        // branch below only sees an empty day.
        if (marcas.Count % 2 != 0)
        {
            // No se mide: la checada que falta se ve y se arregla.
            var observaciones = new List<string> { TextoNumeroImpar };
            if (ctx.Justificacion is not null) observaciones.Add(TextoIgnoraJustificacion);
            AutorizacionSinMedir(ctx, observaciones);
            return Armar(ctx, turno, EstadoDia.Incompleto, marcas, observaciones: observaciones);
        }

        if (marcas.Count == 0)
        {
            var observaciones = new List<string>();
            AutorizacionSinMedir(ctx, observaciones);
            if (ctx.Justificacion is { } justificacion)
            {
                return Armar(ctx, turno, EstadoDia.Justificado, marcas,
                    observaciones: observaciones, justificacion: justificacion);
            }
            return Armar(ctx, turno, EstadoDia.Falta, marcas, observaciones: observaciones);
        }

        return JuzgarTrabajado(ctx, turno, marcas);
    }

    /// <summary>Una lectura provisional del día que todavía no acaba.</summary>
    public static (DateTime? Entrada, int MinutosRetardo) LecturaEnCurso(ContextoDia ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        var inicio = ctx.Inicio.AlMinuto();
        var fin = ctx.Fin.AlMinuto();

        // La primera checada dentro del día laboral.
        DateTime? entrada = null;
        foreach (var m in ctx.Marcas)
        {
            var momento = m.FechaHora.AlMinuto();
            // Only punches inside [start, end) of the workday count, so a punch at exactly the end
            // belongs to the next day.
            if (momento < inicio || momento >= fin) continue;
            if (entrada is null || momento < entrada) entrada = momento;
        }
        if (entrada is null) return (null, 0);

        var turno = ctx.Asignacion is null ? null : Turno(ctx.Asignacion.Horario, ctx.Fecha.DayOfWeek);
        // The provisional lateness is only given when the day would later be judged as a worked
        // day; in every other case the entry is shown with zero lateness.
        if (turno is null || !Cabe(ctx, turno) || !ctx.EnContrato || ctx.EsFestivo || ctx.Cobertura is not null)
            return (entrada, 0);

        var inicioTurno = ctx.Fecha.ToDateTime(turno.Entrada).AlMinuto();
        int tolerancia = ctx.Asignacion!.Reglas.MinutosTolerancia;
        // Lateness counts from the shift's entry, not from the end of the tolerance: entry 08:00,
        // tolerance 10, punch 08:15 gives 15 minutes; a punch at 08:10 gives 0.
        int retardo = entrada.Value > inicioTurno.AddMinutes(tolerancia)
            ? Minutos(inicioTurno, entrada.Value)
            : 0;

        return (entrada, retardo);
    }

    // ---- Las ramas. ---------------------------------------------------------

    private static DiaAsistencia JuzgarFestivoODescanso(ContextoDia ctx, HorarioDia? turno, List<MarcaDepurada> marcas)
    {
        var estado = ctx.EsFestivo ? EstadoDia.FestivoObligatorio : EstadoDia.DescansoTrabajado;
        var observaciones = new List<string>();
        DateTime? entrada = null;
        DateTime? salida = null;
        int trabajados = 0;

        if (marcas.Count % 2 != 0)
        {
            observaciones.Add(TextoNumeroImpar);
        }
        else if (marcas.Count > 0)
        {
            if (ctx.EsFestivo) observaciones.Add(TextoLaboroFestivo);
            if (turno is null) observaciones.Add(TextoLaboroDescanso);
            // A Sunday note is added on top of the holiday or rest note, so one day may carry two
            // or three notes.
            if (ctx.Fecha.DayOfWeek == DayOfWeek.Sunday) observaciones.Add(TextoLaboroDomingo);
            entrada = marcas[0].FechaHora.AlMinuto();
            salida = marcas[^1].FechaHora.AlMinuto();
            trabajados = MinutosTrabajados(marcas, turno);
        }

        if (ctx.Justificacion is not null) observaciones.Add(TextoJustificacionNoAplica);
        AutorizacionSinMedir(ctx, observaciones);

        return Armar(ctx, turno, estado, marcas,
            observaciones: observaciones,
            entrada: entrada,
            salida: salida,
            trabajados: trabajados);
    }

    private static DiaAsistencia JuzgarTrabajado(ContextoDia ctx, HorarioDia turno, List<MarcaDepurada> marcas)
    {
        var entrada = marcas[0].FechaHora.AlMinuto();
        var salida = marcas[^1].FechaHora.AlMinuto();
        int trabajados = MinutosTrabajados(marcas, turno);

        var inicioTurno = ctx.Fecha.ToDateTime(turno.Entrada).AlMinuto();
        int tolerancia = ctx.Asignacion!.Reglas.MinutosTolerancia;
        int retardo = entrada > inicioTurno.AddMinutes(tolerancia)
            ? Minutos(inicioTurno, entrada)
            : 0;

        var observaciones = new List<string>();
        if (ctx.Justificacion is not null) observaciones.Add(TextoIgnoraJustificacion);
        if (ctx.Fecha.DayOfWeek == DayOfWeek.Sunday && trabajados > 0)
            observaciones.Add(TextoLaboroDomingo);

        int minutosJornada = MinutosJornada(turno);
        // Excess and shortfall are both measured against the shift length minus the meal, and at
        // most one of them is above zero.
        int excedente = Math.Max(0, trabajados - minutosJornada);
        int faltantes = Math.Max(0, minutosJornada - trabajados);
        // Without an authorization the minutes are ignored, and a negative authorized value counts
        // as zero.
        int autorizados = ctx.HayAutorizacion ? Math.Max(0, ctx.MinutosAutorizados) : 0;
        // Only authorized minutes that the clock actually measured are paid: 90 authorized with 60
        // measured pays 60; 30 authorized with 60 measured pays 30.
        int pagables = Math.Min(autorizados, excedente);
        int minimo = Math.Max(0, ctx.Asignacion!.Reglas.MinutosMinimosExcedente);

        if (autorizados > excedente)
            observaciones.Add($"Se autorizaron {Horas(autorizados)} h y el reloj midió {Horas(excedente)} h; se paga lo medido.");
        else if (excedente > autorizados && excedente - autorizados >= minimo)
            observaciones.Add($"{Horas(excedente - autorizados)} h de excedente sin autorizar; no se pagan.");

        return Armar(ctx, turno, EstadoDia.Trabajado, marcas,
            observaciones: observaciones,
            entrada: entrada,
            salida: salida,
            trabajados: trabajados,
            retardo: retardo,
            excedente: excedente,
            autorizados: autorizados,
            pagables: pagables,
            noTrabajados: faltantes);
    }

    // ---- Lo que mide un turno. ----------------------------------------------

    /// <summary>
    /// Cabe si la comida es menor que el turno y el turno empieza no antes del inicio
    /// y termina antes del fin del día laboral.
    /// </summary>
    private static bool Cabe(ContextoDia ctx, HorarioDia turno)
    {
        // A meal as long as the shift or longer would leave no payable time, so such a shift is
        // treated as not fitting its day.
        if (turno.MinutosComida >= MinutosTurno(turno)) return false;
        return ctx.Fecha.ToDateTime(turno.Entrada).AlMinuto() >= ctx.Inicio.AlMinuto()
            && FinTurno(ctx.Fecha, turno) < ctx.Fin.AlMinuto();
    }

    /// <summary>
    /// Lo trabajado. Con turno y exactamente dos checadas, el tiempo entre ellas menos
    /// la comida del turno, sin bajar de cero. En otro caso se mide por pares
    /// consecutivos; una checada sin par no cuenta.
    /// </summary>
    private static int MinutosTrabajados(IReadOnlyList<MarcaDepurada> marcas, HorarioDia? turno)
    {
        // Only with exactly two punches is the meal subtracted, because then the meal gap was
        // never punched. With four or more punches the gaps between pairs already leave out the
        // meal, so nothing is subtracted; a trailing unpaired punch adds nothing.
        if (marcas.Count == 2 && turno is not null)
            return Math.Max(0, Minutos(Minuto(marcas[0]), Minuto(marcas[1])) - turno.MinutosComida);

        int minutos = 0;
        for (int i = 0; i + 1 < marcas.Count; i += 2)
            minutos += Minutos(Minuto(marcas[i]), Minuto(marcas[i + 1]));
        return minutos;
    }

    /// <summary>La checada al minuto.</summary>
    private static DateTime Minuto(MarcaDepurada m) => m.FechaHora.AlMinuto();

    /// <summary>
    /// Un día que no se mide avisa si hubo tiempo autorizado, que no se paga.
    /// </summary>
    private static void AutorizacionSinMedir(ContextoDia ctx, List<string> obs)
    {
        if (ctx.HayAutorizacion)
            obs.Add($"Se autorizaron {Horas(Math.Max(0, ctx.MinutosAutorizados))} h en un día que no es de trabajo medido; no se pagan.");
    }

    // ---- El cálculo de los minutos. -----------------------------------------

    private static int Minutos(DateTime desde, DateTime hasta) => (int)((hasta - desde).Ticks / TimeSpan.TicksPerMinute);

    /// <summary>
    /// Converts minutes to hours with two decimals and invariant culture, so the notes always use a
    /// dot: 50 minutes gives "0.83".
    /// </summary>
    private static string Horas(int minutos)
        => Math.Round(minutos / 60m, 2, MidpointRounding.AwayFromZero)
              .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    private static DiaAsistencia Armar(
        ContextoDia ctx,
        HorarioDia? turno,
        EstadoDia estado,
        IReadOnlyList<MarcaDepurada> marcas,
        IReadOnlyList<string>? observaciones = null,
        DateTime? entrada = null,
        DateTime? salida = null,
        int trabajados = 0,
        int retardo = 0,
        int excedente = 0,
        int autorizados = 0,
        int pagables = 0,
        int noTrabajados = 0,
        CoberturaRecibo? cobertura = null,
        TipoJustificacion? justificacion = null)
        => new(
            Fecha: ctx.Fecha,
            Estado: estado,
            TieneHorario: turno is not null,
            IdHorario: ctx.Asignacion?.Horario.IdHorario,
            Entrada: entrada,
            Salida: salida,
            MinutosTrabajados: trabajados,
            MinutosRetardo: retardo,
            MinutosExcedente: excedente,
            MinutosAutorizados: autorizados,
            MinutosPagables: pagables,
            MinutosNoTrabajados: noTrabajados,
            Cobertura: cobertura,
            Justificacion: justificacion,
            Marcas: marcas,
            Observaciones: observaciones ?? []);
}
