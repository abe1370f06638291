using IxriZo.Core.Nomina;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Asistencia;

/// <summary>
/// Calcula el reporte de asistencia a partir de los datos leídos del reloj. Es la pieza que
/// junta las reglas puras de <c>AsistenciaJornada</c>, <c>AsistenciaDepuracion</c> y
/// <c>AsistenciaPeriodo</c> y arma el resultado del período: la jornada de cada día, los días pagados,
/// el devengado y los avisos. No conoce al reloj, ni a la base de datos, ni a la interfaz gráfica.
/// </summary>
public static class AsistenciaCalculo
{
    /// <summary>Versión de estas reglas, para dejarla en el recibo.</summary>
    public const string Version = "1";

    /// <summary>
    /// Tamaño máximo del rango que se calcula de una vez. Cada cálculo relee el reloj desde unos días
    /// antes del rango, así que acotarlo evita relecturas excesivas.
    /// </summary>
    public const int MaximoDias = 62;

    /// <summary>
    /// Días que se leen del reloj antes del inicio del rango: el primer día necesita saber cuándo
    /// checó el empleado la noche anterior.
    /// </summary>
    private const int DiasAntes = 7;

    /// <summary>Días que se leen del reloj después del fin del rango, por si una jornada se extiende.</summary>
    private const int DiasDespues = 2;

    private const string TextoFalta = "Sin checadas.";

    private const string TextoSinSbc = "El empleado no tiene salario base de cotización capturado; no se puede comprobar el tope del 10 % de los premios.";

    public static ResultadoAsistencia Calcular(EntradaAsistencia e)
    {
        // Every collection is dereferenced below, so a null one fails here with the name of the
        // argument instead of later.
        ArgumentNullException.ThrowIfNull(e);
        ArgumentNullException.ThrowIfNull(e.Horarios);
        ArgumentNullException.ThrowIfNull(e.Checadas);
        ArgumentNullException.ThrowIfNull(e.Ajustes);
        ArgumentNullException.ThrowIfNull(e.CubiertosEnRecibo);
        ArgumentNullException.ThrowIfNull(e.SemanasManuales);
        ArgumentNullException.ThrowIfNull(e.Festivos);

        if (e.Desde > e.Hasta)
            throw new ArgumentException("El rango está invertido: «desde» es posterior a «hasta».");

        // The count is inclusive: from the 1st to the 62nd of a span gives 62 days, which is
        // allowed; one more day throws.
        if (e.Hasta.DayNumber - e.Desde.DayNumber + 1 > MaximoDias)
            throw new ArgumentException($"El rango pasa de {MaximoDias} días; consulte por período.");

        // El rango de lectura del reloj, con varios días de margen por ambos lados.
        DateOnly primerDia = e.Desde.AddDays(-DiasAntes);
        DateOnly ultimaCarga = e.Hasta.AddDays(DiasDespues);
        // The window compares whole dates, so any time on `primerDia` or `ultimaCarga` counts as
        // read.
        bool Leido(DateTime t) { var d = DateOnly.FromDateTime(t); return d >= primerDia && d <= ultimaCarga; }

        // Las reglas del período salen del horario vigente a la fecha de baja (si cae antes del fin del
        // rango) o al fin del rango.
        DateOnly vigencia = e.FechaBaja is { } baja && baja < e.Hasta ? baja : e.Hasta;
        // Without any assignment in force, fixed default rules apply, so the period can still be
        // computed.
        var reglasSemana = Vigente(e.Horarios, vigencia)?.Reglas
            ?? new ReglasAsistencia(10, 2, 240, DayOfWeek.Monday, 1, TipoBono.Ninguno, 0m, TipoBono.Ninguno, 0m, false, false, null, 0);
        // A week start given in the input overrides the one in the rules.
        DayOfWeek diaInicioSemana = e.DiaInicioSemana ?? reglasSemana.DiaInicioSemana;

        // Se lee del reloj con margen a ambos lados. Nada de esto se escribe.
        var checadasLeidas = e.Checadas.Where(c => Leido(c.FechaHora)).ToList();
        // Los ajustes vigentes se resuelven contra todas las checadas; a la depuración solo pasan las
        // agregadas que caen dentro de la ventana de lectura.
        var vigentes = AsistenciaDepuracion.Vigentes(e.Ajustes, e.Checadas, e.NumeroChecador);
        // The `with` copy replaces only `Agregadas`. Authorizations, justifications and
        // observations still come from the full `vigentes`, so an authorization or justification
        // is not lost because its punches fall outside the read window.
        var vigentesLeidas = vigentes with
        {
            Agregadas = vigentes.Agregadas.Where(a => a.FechaHora is { } t && Leido(t)).ToList()
        };
        // Depuration sees only punches and added adjustments inside the read window. Any punch it
        // discards or keeps outside that window cannot affect a day of the range.
        var (depuradas, descartadas) = AsistenciaDepuracion.Depurar(checadasLeidas, vigentesLeidas, e.NumeroChecador, reglasSemana.MinutosDuplicado);

        // Los ajustes agregados, por su id (para señalar los que cayeron en un día que no es el suyo).
        var agregadasPorId = new Dictionary<int, Ajuste>();
        foreach (var a in vigentes.Agregadas)
            agregadasPorId.TryAdd(a.IdAjuste, a);

        // Los días cubiertos en el recibo; si un día tiene dos, gana el primero y se avisa.
        var cubiertosRecibo = new Dictionary<DateOnly, CoberturaRecibo>();
        var choques = new List<(DateOnly fecha, CoberturaRecibo ganador, CoberturaRecibo perdedor)>();
        foreach (var c in e.CubiertosEnRecibo)
        {
            // On a duplicate date the first coverage stays in the dictionary, and the pair is kept
            // so it can be warned about later.
            if (cubiertosRecibo.TryGetValue(c.Fecha, out var previa)) choques.Add((c.Fecha, previa, c.Tipo));
            else cubiertosRecibo[c.Fecha] = c.Tipo;
        }
        var festivos = new HashSet<DateOnly>(e.Festivos);

        // La jornada de cada día. Mientras se recorren los días se ve qué horario gobierna cada uno: si el
        // del siguiente es otro y los turnos se enciman, se avisa.
        var asignacionesPorDia = new Dictionary<DateOnly, AsignacionHorario?>();
        AsignacionHorario? AsignacionDe(DateOnly d)
        {
            // A null result is cached as well. `TryGetValue` returns true for a stored null, so a
            // day without a schedule is looked up only once.
            if (!asignacionesPorDia.TryGetValue(d, out var asignacion))
                asignacionesPorDia[d] = asignacion = Vigente(e.Horarios, d);
            return asignacion;
        }
        var diasCalculados = new List<DiaAsistencia>();
        var costurasHorario = new List<(DateOnly fecha, string aviso)>();
        DateTime inicioRango = default;
        DateTime finRango = default;
        // The day windows are chained: each day runs from the start of its own workday to the
        // start of the next one, and `inicio = fin` at the end of the loop carries that boundary
        // forward. Because of this, every punch lands in at most one day. The first start is
        // computed before the loop for the same reason.
        DateTime inicio = AsistenciaJornada.InicioDia(primerDia, AsignacionDe);
        for (var fecha = primerDia; fecha <= e.Hasta; fecha = fecha.AddDays(1))
        {
            var asignado = AsignacionDe(fecha);
            var fin = AsistenciaJornada.InicioDia(fecha.AddDays(1), AsignacionDe);
            if (fecha == e.Desde) inicioRango = inicio;
            if (fecha == e.Hasta) finRango = fin;
            // The window is half-open: a punch exactly at `fin` belongs to the next day.
            var delDia = depuradas.Where(m => m.FechaHora >= inicio && m.FechaHora < fin).ToList();
            // La autorización de horas extra del día, en minutos.
            decimal? horasAutorizadas = vigentes.Autorizaciones.TryGetValue(fecha, out var autorizacion) ? autorizacion.Horas : null;
            bool autorizado = horasAutorizadas > 0m;
            // Hours are converted to whole minutes, rounding half away from zero; for example, 1.5
            // h gives 90 and 0.25 h gives 15. A missing authorization makes the lifted comparison
            // false, so `autorizado` is false and minutes stay 0. The same happens for a zero or
            // negative authorization.
            int minutosAutorizados = autorizado ? (int)Math.Round(horasAutorizadas.Value * 60m, MidpointRounding.AwayFromZero) : 0;
            // El empleado está activo desde su ingreso y hasta su baja, si la hay.
            bool activo = fecha >= e.FechaIngreso && (e.FechaBaja is not { } bajaDia || fecha <= bajaDia);
            var dia = AnotarAgregadasDeOtroDia(AsistenciaJornada.Juzgar(new ContextoDia(
                fecha,
                inicio,
                fin,
                e.Ahora,
                activo,
                asignado,
                cubiertosRecibo.TryGetValue(fecha, out var cubierto) ? cubierto : (CoberturaRecibo?)null,
                festivos.Contains(fecha),
                // La justificación aprobada del día; las vacaciones aprobadas llegan por el mismo lugar.
                vigentes.Justificaciones.TryGetValue(fecha, out var ausencia) ? ausencia.Justificacion : null,
                autorizado,
                minutosAutorizados,
                delDia)), agregadasPorId);
            diasCalculados.Add(dia);
            var costura = CosturaDeHorario(dia, asignado, AsignacionDe(fecha.AddDays(1)), fin);
            if (costura is not null)
                costurasHorario.Add((fecha, costura));
            inicio = fin;
        }

        // Los días anteriores al rango solo sirven de contexto: el resultado cuenta los del rango.
        var dias = diasCalculados.Where(d => d.Fecha >= e.Desde && d.Fecha <= e.Hasta).ToList();

        // Las semanas de extras se calculan con todos los días leídos, porque una semana puede empezar
        // antes del rango.
        var semanas = AsistenciaPeriodo.Semanas(diasCalculados, e.Desde, e.Hasta, e.FechaBaja, diaInicioSemana, e.SemanasManuales);

        // The tardiness-to-absence conversion, the bonuses and the paid days use only the days of
        // the range.
        var faltasPorRetardo = AsistenciaPeriodo.FaltasPorRetardos(dias, reglasSemana.RetardosEquivalenFalta);
        var ganaPuntualidad = AsistenciaPeriodo.GanaPuntualidad(dias, reglasSemana);
        var ganaAsistencia = AsistenciaPeriodo.GanaAsistencia(dias, faltasPorRetardo, reglasSemana);
        // Blockers receive every computed day, including the context days before `Desde`, along
        // with the overtime weeks.
        var bloqueos = AsistenciaPeriodo.Bloqueos(diasCalculados, e.Desde, e.Hasta, semanas, diaInicioSemana).ToList();

        // Si el reloj no devolvió ninguna checada del número capturado, no hay agregadas con que suplir y
        // hay faltas en el rango, lo más probable es que el número de checador esté mal: se bloquea.
        if (!checadasLeidas.Any(c => string.Equals(c.NumeroChecador, e.NumeroChecador, StringComparison.Ordinal))
            && vigentesLeidas.Agregadas.Count == 0
            && dias.Any(d => d.Estado == EstadoDia.Falta))
        {
            // Inserted at the front so this blocker is listed first.
            bloqueos.Insert(0,
                $"El empleado no tiene ninguna checada del {Fecha(e.Desde)} al {Fecha(e.Hasta)}; revise su número en el " +
                $"reloj ({e.NumeroChecador}) antes de aplicar las faltas. Si el número es correcto y las faltas son reales, " +
                "captúrelas a mano en el recibo.");
        }

        // El devengado: los días pagados salen del cálculo de faltas y retardos.
        int diasPagados = AsistenciaDevengado.DiasPagados(dias, faltasPorRetardo);
        decimal sueldoBase = SueldoBaseCalculo.Calcular(e.SalarioDiario, diasPagados);
        decimal bonoPuntualidad = ganaPuntualidad ? AsistenciaPeriodo.ImporteBono(reglasSemana.BonoPuntualidadTipo, reglasSemana.BonoPuntualidadValor, sueldoBase) : 0m;
        decimal bonoAsistencia = ganaAsistencia ? AsistenciaPeriodo.ImporteBono(reglasSemana.BonoAsistenciaTipo, reglasSemana.BonoAsistenciaValor, sueldoBase) : 0m;
        // The last argument depends on `bloqueos` being complete. The missing-punch blocker is
        // inserted above, so that insertion must stay before this call, or the accrual would be
        // computed as unblocked.
        var devengado = AsistenciaDevengado.Calcular(e.SalarioDiario, e.SalarioMinimo, diasPagados, semanas, bonoPuntualidad, bonoAsistencia, bloqueos.Count > 0);

        var incidencias = Incidencias(dias, faltasPorRetardo, reglasSemana, vigentes);

        // Avisos: topes, acuerdos que el sistema no aplica, semanas, cambios de horario y capturas dudosas.
        var avisos = new List<string>();
        AvisosImss(avisos, e, dias, devengado);
        // Added whenever at least one absence comes from accumulated tardiness.
        if (faltasPorRetardo.Count > 0)
            avisos.Add(string.Create(CultureInfo.InvariantCulture, $"La regla «{reglasSemana.RetardosEquivalenFalta} retardos equivalen a una falta» es una sanción: debe estar ") +
                "en el reglamento interior de trabajo (la LFT, art. 107, prohíbe las multas).");
        AvisosDeSemanas(avisos, e, semanas);
        // Las costuras anteriores al rango solo se avisan si caen en una semana de extras del período.
        var seccionesDeExtras = new HashSet<DateOnly>(semanas.Where(x => x.Pertenece).Select(x => x.Inicio));
        foreach (var (costuraFecha, costuraAviso) in costurasHorario)
            if (costuraFecha >= e.Desde || seccionesDeExtras.Contains(AsistenciaPeriodo.InicioSemana(costuraFecha, diaInicioSemana)))
                avisos.Add(costuraAviso);
        foreach (var (fecha, previa, perdedor) in choques)
            if (fecha >= e.Desde && fecha <= e.Hasta)
                avisos.Add($"El {Fecha(fecha)} tiene dos incidencias capturadas en el recibo ({Etiqueta(previa)} y {Etiqueta(perdedor)}); se toma {Etiqueta(previa)}. Corrija la captura del recibo.");
        AvisosDeAgregadasFuera(avisos, e, vigentes.Agregadas, inicioRango, finRango);
        // Las observaciones de la depuración se agregan una sola vez.
        foreach (var o in vigentes.Observaciones)
            if (!avisos.Contains(o))
                avisos.Add(o);

        // `inicioRango` and `finRango` are always assigned in the loop, because `primerDia` is
        // never after `Desde` and the loop reaches `Hasta`. Discarded punches are therefore
        // reported only inside the range's half-open window.
        var descartadasEnRango = descartadas.Where(m => m.FechaHora >= inicioRango && m.FechaHora < finRango).ToList();

        return new ResultadoAsistencia(
            Version,
            dias,
            semanas,
            incidencias,
            dias.Count(d => d.MinutosRetardo > 0),
            ganaPuntualidad,
            ganaAsistencia,
            devengado,
            descartadasEnRango,
            avisos,
            bloqueos);
    }

    /// <summary>
    /// Picks the assignment with the latest `VigenteDesde` not after `dia`. A tie goes to the
    /// higher `IdAssignacion`, and null entries are skipped. Returns null when every assignment
    /// starts after `dia`.
    /// </summary>
    private static AsignacionHorario? Vigente(IReadOnlyList<AsignacionHorario> asignaciones, DateOnly dia)
    {
        AsignacionHorario? mejor = null;
        foreach (var a in asignaciones)
        {
            if (a is null || a.VigenteDesde > dia) continue;
            if (mejor is null || a.VigenteDesde > mejor.VigenteDesde
                || (a.VigenteDesde == mejor.VigenteDesde && a.IdAsignacion > mejor.IdAsignacion)) mejor = a;
        }
        return mejor;
    }

    /// <summary>
    /// Si el día quedó sin horario, el día siguiente lo gobierna otra asignación y el turno del día
    /// termina cuando ya empezó la jornada siguiente, devuelve el aviso para registrar el cambio de
    /// horario; si no, <c>null</c>.
    /// </summary>
    private static string? CosturaDeHorario(DiaAsistencia dia, AsignacionHorario? asignacion, AsignacionHorario? manana, DateTime fin)
    {
        if (dia.Estado != EstadoDia.SinHorario || asignacion is null || manana is null || manana.IdAsignacion == asignacion.IdAsignacion)
            return null;
        var turno = AsistenciaJornada.Turno(asignacion.Horario, dia.Fecha.DayOfWeek);
        // The shift end is compared with the next workday's start truncated to the minute. A shift
        // ending exactly at that minute, or earlier, gives no warning.
        return turno is null || AsistenciaJornada.FinTurno(dia.Fecha, turno) < AsistenciaDepuracion.AlMinuto(fin)
            ? null
            : $"El turno del {Fecha(dia.Fecha)} con el horario «{asignacion.Horario.Nombre}» termina después de que empieza el " +
              $"{Fecha(dia.Fecha.AddDays(1))} con el horario «{manana.Horario.Nombre}» (vigente desde {Fecha(manana.VigenteDesde)}); " +
              "registre el cambio de horario desde el primer día laborable después de un descanso.";
    }

    /// <summary>
    /// Anota en las observaciones del día cada marca que viene de un ajuste agregado cuya fecha no es la
    /// del día donde cayó la checada.
    /// </summary>
    private static DiaAsistencia AnotarAgregadasDeOtroDia(DiaAsistencia dia, IReadOnlyDictionary<int, Ajuste> agregadas)
    {
        var avisos = new List<string>();
        foreach (var m in dia.Marcas)
        {
            // Only marks created by an added adjustment whose date differs from the day they fell
            // into are noted.
            if (m.IdAjuste is not { } id || !agregadas.TryGetValue(id, out var ajuste) || ajuste.Fecha == dia.Fecha)
                continue;
            avisos.Add($"El ajuste {id.ToString(CultureInfo.InvariantCulture)} registrado para el {Fecha(ajuste.Fecha)} cae en este día.");
        }
        // When there is nothing to add, the same instance is returned. Otherwise a copy gets the
        // existing observations followed by the new ones.
        return avisos.Count == 0 ? dia : dia with { Observaciones = dia.Observaciones.Concat(avisos).ToList() };
    }

    /// <summary>
    /// Las incidencias que van al recibo: las faltas y las justificaciones aprobadas del período (con el
    /// motivo capturado) y las faltas por acumulación de retardos, ordenadas por fecha.
    /// </summary>
    private static IReadOnlyList<IncidenciaAplicable> Incidencias(IReadOnlyList<DiaAsistencia> diasDelRango, IReadOnlyList<DateOnly> faltasPorRetardo, ReglasAsistencia reglas, AjustesVigentes vigentes)
    {
        var incidencias = new List<IncidenciaAplicable>();
        foreach (var dia in diasDelRango)
        {
            if (dia.Estado == EstadoDia.Falta)
                incidencias.Add(new IncidenciaAplicable(dia.Fecha, TipoIncidencia.Falta, TextoFalta));
            else if (dia.Estado == EstadoDia.Justificado && dia.Justificacion is { } tipo)
            {
                // If the justification is not found for that date, the reason is left empty.
                string motivo = vigentes.Justificaciones.TryGetValue(dia.Fecha, out var ausencia) ? ausencia.Motivo : string.Empty;
                incidencias.Add(new IncidenciaAplicable(dia.Fecha, ComoIncidencia(tipo), motivo));
            }
        }

        string por = string.Create(CultureInfo.InvariantCulture,
            $"{reglas.RetardosEquivalenFalta} retardos equivalen a una falta (reglamento interior de trabajo).");
        foreach (var fecha in faltasPorRetardo)
            incidencias.Add(new IncidenciaAplicable(fecha, TipoIncidencia.Falta, por));

        // `OrderBy` is stable. On the same date, day incidents keep their place ahead of absences
        // from accumulated tardiness.
        return incidencias.OrderBy(i => i.Fecha).ToList();
    }

    /// <summary>
    /// Any justification type outside these three throws rather than producing an incidence.
    /// </summary>
    private static TipoIncidencia ComoIncidencia(TipoJustificacion tipo) => tipo switch
    {
        TipoJustificacion.PermisoConGoce => TipoIncidencia.PermisoConGoce,
        TipoJustificacion.PermisoSinGoce => TipoIncidencia.PermisoSinGoce,
        TipoJustificacion.Vacaciones => TipoIncidencia.Vacaciones,
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo de justificación desconocido."),
    };

    /// <summary>
    /// El tope de los premios frente al salario base de cotización: si hay premios, avisa cuando no hay
    /// salario base capturado o cuando un premio no cabe en su tope.
    /// </summary>
    private static void AvisosImss(List<string> avisos, EntradaAsistencia e, IReadOnlyList<DiaAsistencia> diasDelRango, Devengado devengado)
    {
        if (devengado.BonoPuntualidad <= 0m && devengado.BonoAsistencia <= 0m)
            return;

        // With premiums but no positive SBC, the cap cannot be checked: only the missing-SBC
        // warning is added.
        if (e.SbcDiario <= 0m)
        {
            avisos.Add(TextoSinSbc);
            return;
        }

        // Counts the days of the range whose state differs from the enum's default value.
        int diasContados = diasDelRango.Count(d => d.Estado != default(EstadoDia));

        // Each premium is checked against its own cap, and a zero premium is skipped.
        foreach (var (premio, importe) in new[] { ("puntualidad", devengado.BonoPuntualidad), ("asistencia", devengado.BonoAsistencia) })
        {
            if (importe <= 0m)
                continue;
            string? aviso = AsistenciaPeriodo.AvisoImss(premio, importe, e.SbcDiario, diasContados);
            if (aviso is not null)
                avisos.Add(aviso);
        }
    }

    /// <summary>
    /// Avisos por semana de extras: las del período que ya tienen horas capturadas en el recibo y las que
    /// terminan después del período con horas por pagar.
    /// </summary>
    private static void AvisosDeSemanas(List<string> avisos, EntradaAsistencia e, IReadOnlyList<SemanaHorasExtra> semanas)
    {
        foreach (var s in semanas)
        {
            if (s.Pertenece && s.TapadaPorCaptura)
                avisos.Add($"Semana del {Fecha(s.Inicio)}: ya tiene horas extra capturadas en el recibo; el checador no la escribe.");
            // A week whose cut date, limited by the termination date, falls after `Hasta` and
            // still has payable minutes is flagged, since those minutes go to the next period.
            if (AsistenciaPeriodo.CorteSemana(s.Inicio, e.FechaBaja) > e.Hasta && s.MinutosPagables > 0)
                avisos.Add($"Semana del {Fecha(s.Inicio)}: termina después del {Fecha(e.Hasta)}; sus horas se pagan en el período siguiente.");
        }
    }

    /// <summary>
    /// Los ajustes agregados con fecha dentro del rango cuya checada cayó fuera de los días del rango.
    /// </summary>
    private static void AvisosDeAgregadasFuera(List<string> avisos, EntradaAsistencia e, IReadOnlyList<Ajuste> agregadas, DateTime inicioRango, DateTime finRango)
    {
        foreach (var a in agregadas)
        {
            // Only added adjustments with a time and a date inside the range are checked.
            if (a.FechaHora is not { } t || a.Fecha < e.Desde || a.Fecha > e.Hasta)
                continue;
            var marca = AsistenciaDepuracion.AlMinuto(t);
            // The bounds are half-open, like the day windows: a mark exactly at `finRango` is
            // outside.
            if (marca >= inicioRango && marca < finRango)
                continue; // cayó dentro del rango.

            avisos.Add($"El ajuste {a.IdAjuste.ToString(CultureInfo.InvariantCulture)} registrado para el {Fecha(a.Fecha)} agrega " +
                       $"una checada el {marca.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}, que cae fuera de los " +
                       $"días del rango; revise su fecha y hora.");
        }
    }

    /// <summary>
    /// The day/month/year format with the invariant culture keeps dates in messages independent of
    /// the machine's culture.
    /// </summary>
    private static string Fecha(DateOnly d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Coverage values without a label fall back to the enum name.
    /// </summary>
    private static string Etiqueta(CoberturaRecibo c) => c switch
    {
        CoberturaRecibo.Falta => "falta",
        CoberturaRecibo.PermisoConGoce => "permiso con goce",
        CoberturaRecibo.PermisoSinGoce => "permiso sin goce",
        CoberturaRecibo.Vacaciones => "vacaciones",
        CoberturaRecibo.Incapacidad => "incapacidad",
        _ => c.ToString(),
    };
}
