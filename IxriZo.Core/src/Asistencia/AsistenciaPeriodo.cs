using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Asistencia;

/// <summary>
/// Periodos, cierres y cálculos del Reloj Checador: la <b>semana</b> de las horas extra, el corte
/// de una baja y los bloqueos del semáforo. Motor puro, sin BD: el servicio le trae los días y los
/// renglones del recibo que toque.
/// </summary>
public static class AsistenciaPeriodo
{
    /// <summary>
    /// Fraction of the daily SBC times the period days that a bonus may reach before AvisoImss
    /// warns; 0.10 means 10 %.
    /// </summary>
    private const decimal TopeImss = 0.10m;

    /// <summary>El primer día de la semana de horas extra que contiene a <paramref name="dia"/>,
    /// según el día de la semana en que comienza.</summary>
    /// <exception cref="System.ArgumentOutOfRangeException"><paramref name="inicio"/> no es un día de la semana.</exception>
    public static DateOnly InicioSemana(DateOnly dia, DayOfWeek inicio)
    {
        // Enum.IsDefined rejects casts such as (DayOfWeek)7, which would otherwise shift the week
        // by a wrong offset.
        if (!System.Enum.IsDefined(inicio))
        {
            throw new System.ArgumentOutOfRangeException(nameof(inicio), inicio, "No es un día de la semana.");
        }

        // El retroceso desde el umbral es siempre 0..6 días, sea cual sea el día en que inicia.
        int retroceso = ((int)dia.DayOfWeek - (int)inicio + 7) % 7;
        return dia.AddDays(-retroceso);
    }

    /// <summary>El último día de una semana que comienza en <paramref name="inicio"/>, pero
    /// recortado al día de la baja cuando el empleado se da de baja a mitad de la semana.</summary>
    public static DateOnly CorteSemana(DateOnly inicio, DateOnly? fechaBaja)
    {
        // Named for the usual Monday start, but it is simply the seventh day from inicio, whatever
        // weekday that is.
        DateOnly domingo = inicio.AddDays(6);
        // A termination on or after the last day leaves the full week. An earlier one cuts the
        // week, and it can even fall before inicio.
        return fechaBaja is { } baja && baja < domingo ? baja : domingo;
    }

    /// <summary>
    /// Las semanas de horas extra que tocan al rango [<paramref name="desde"/>, <paramref name="hasta"/>],
    /// en orden ascendente y alineadas a <paramref name="inicioSemana"/>. La primera es la que contiene
    /// a <paramref name="desde"/>; una semana pertenece al rango cuando su corte cae dentro de él.
    /// </summary>
    /// <param name="dias">Los días ya calculados por el motor del día. Suman los que caen dentro de la
    /// semana; una semana sin ninguno devuelve las horas en cero.</param>
    /// <param name="semanasManuales">Días que marcan semanas cortadas a mano; se alinean al inicio de
    /// su semana.</param>
    /// <exception cref="System.ArgumentNullException">Faltan los días.</exception>
    public static IReadOnlyList<SemanaHorasExtra> Semanas(
        IReadOnlyList<DiaAsistencia> dias,
        DateOnly desde,
        DateOnly hasta,
        DateOnly? fechaBaja,
        DayOfWeek inicioSemana,
        IReadOnlyList<DateOnly> semanasManuales)
    {
        System.ArgumentNullException.ThrowIfNull(dias);
        System.ArgumentNullException.ThrowIfNull(semanasManuales);

        List<SemanaHorasExtra> resultado = new();
        // An inverted range yields an empty list instead of throwing.
        if (hasta < desde)
        {
            return resultado;
        }

        // Manual marks are normalised to their week start so a mark on any day of the week matches
        // the Inicio used below.
        HashSet<DateOnly> manuales = new(semanasManuales.Select(m => InicioSemana(m, inicioSemana)));
        // The first week may start before desde. The loop stops at the first week starting after
        // hasta, so the last week may end after it.
        for (DateOnly inicio = InicioSemana(desde, inicioSemana); inicio <= hasta; inicio = inicio.AddDays(7))
        {
            DateOnly domingo = inicio.AddDays(6);
            int minutos = 0;
            foreach (DiaAsistencia dia in dias)
            {
                // Days outside the week are ignored, so a week with no supplied days reports zero
                // minutes rather than being skipped.
                if (dia.Fecha >= inicio && dia.Fecha <= domingo)
                {
                    minutos += dia.MinutosPagables;
                }
            }

            DateOnly corte = CorteSemana(inicio, fechaBaja);
            // The corte >= inicio check excludes weeks that start after a termination date. Such
            // weeks are still listed but marked as not belonging.
            bool pertenece = corte >= inicio && corte >= desde && corte <= hasta;
            // Example: 125 minutes gives 2.0833… hours, rounded to 2.08. Midpoints round away from
            // zero.
            decimal horas = System.Math.Round(minutos / 60m, 2, System.MidpointRounding.AwayFromZero);
            resultado.Add(new SemanaHorasExtra(inicio, minutos, horas, pertenece, manuales.Contains(inicio)));
        }

        return resultado;
    }

    /// <summary>
    /// Las fechas que se descuentan por <b>retardos</b>: en orden cronológico, cada
    /// <paramref name="retardosEquivalenFalta"/> días con minutos de retardo suman una falta, que cae
    /// en la fecha del día que completa el conteo. Sin valor o con un valor no positivo no hay faltas.
    /// </summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="diasDelRango"/> es <see langword="null"/>.</exception>
    public static IReadOnlyList<DateOnly> FaltasPorRetardos(
        IReadOnlyList<DiaAsistencia> diasDelRango,
        int? retardosEquivalenFalta)
    {
        System.ArgumentNullException.ThrowIfNull(diasDelRango);

        List<DateOnly> faltas = new();
        // A null, zero or negative ratio turns the rule off. This also keeps the modulo below from
        // dividing by zero.
        if (retardosEquivalenFalta is not { } cada || cada <= 0)
        {
            return faltas;
        }

        int tardes = 0;
        // Only days with late minutes count, sorted by date so the absence lands on the day that
        // completes each group. Example: with cada = 3 and five late days, there is one absence,
        // on the third date. The last two carry no absence.
        foreach (DiaAsistencia dia in diasDelRango.Where(d => d.MinutosRetardo > 0).OrderBy(d => d.Fecha))
        {
            tardes++;
            if (tardes % cada == 0)
            {
                faltas.Add(dia.Fecha);
            }
        }

        return faltas;
    }

    /// <summary>
    /// El premio de <b>puntualidad</b>: se gana cuando los días con minutos de retardo no alcanzan
    /// <c>ReglasAsistencia.RetardosParaPerderPuntualidad</c>.
    /// <para>
    /// Un rango sin ningún día laborado no gana el premio: ganarlo por defecto sobre un rango vacío
    /// pagaría un bono por la nada.
    /// </para>
    /// </summary>
    /// <exception cref="System.ArgumentNullException">Algún argumento es <see langword="null"/>.</exception>
    public static bool GanaPuntualidad(IReadOnlyList<DiaAsistencia> diasDelRango, ReglasAsistencia reglas)
    {
        System.ArgumentNullException.ThrowIfNull(diasDelRango);
        System.ArgumentNullException.ThrowIfNull(reglas);

        // Un día cuenta como retardo si portó minutos de retardo.
        int tardesDelRango = diasDelRango.Count(d => d.MinutosRetardo > 0);
        // Both conditions must hold: at least one worked day, and fewer late days than the
        // threshold. A threshold of zero or less can therefore never be met.
        return diasDelRango.Any(d => d.Estado == EstadoDia.Trabajado)
            && tardesDelRango < reglas.RetardosParaPerderPuntualidad;
    }

    /// <summary>
    /// El premio de <b>asistencia</b>: se pierde con cualquier falta por retardos
    /// (<paramref name="faltasPorRetardo"/>, lo que entrega <see cref="FaltasPorRetardos"/>), con una
    /// falta del motor o con un día cubierto en el recibo o justificado cuya cobertura pierde
    /// asistencia. Requiere al menos un día trabajado.
    /// </summary>
    /// <exception cref="System.ArgumentNullException">Algún argumento es <see langword="null"/>.</exception>
    public static bool GanaAsistencia(
        IReadOnlyList<DiaAsistencia> diasDelRango,
        IReadOnlyList<DateOnly> faltasPorRetardo,
        ReglasAsistencia reglas)
    {
        System.ArgumentNullException.ThrowIfNull(diasDelRango);
        System.ArgumentNullException.ThrowIfNull(faltasPorRetardo);
        System.ArgumentNullException.ThrowIfNull(reglas);

        // La falta que genera el último retardo de una cadena no vive en ningún día: el llamador la
        // calcula y la entrega aparte.
        if (faltasPorRetardo.Count > 0)
        {
            return false;
        }

        bool alguno = false;
        foreach (DiaAsistencia dia in diasDelRango)
        {
            switch (dia.Estado)
            {
                case EstadoDia.Trabajado:
                    alguno = true;
                    break;
                case EstadoDia.Falta:
                    // A single engine absence decides the result at once, even if no worked day
                    // has been seen yet.
                    return false;
                // The when guards fall through when the coverage or justification is null or does
                // not lose attendance. Such a day neither counts nor blocks.
                case EstadoDia.CubiertoEnRecibo when dia.Cobertura is { } cobertura && PierdeAsistencia(cobertura, reglas):
                case EstadoDia.Justificado when dia.Justificacion is { } justificacion && PierdeAsistencia(justificacion, reglas):
                    return false;
            }
            // Los días aún no cerrados, como los de estado Pendiente, no cuentan.
        }

        return alguno;
    }

    /// <summary>
    /// Las faltas y los permisos sin goce pierden asistencia; <see cref="CoberturaRecibo.PermisoConGoce"/>
    /// la pierde según <c>PermisoConGocePierdeAsistencia</c>; el resto no.
    /// </summary>
    private static bool PierdeAsistencia(CoberturaRecibo cobertura, ReglasAsistencia reglas) => cobertura switch
    {
        CoberturaRecibo.Falta => true,
        CoberturaRecibo.PermisoSinGoce => true,
        CoberturaRecibo.PermisoConGoce => reglas.PermisoConGocePierdeAsistencia,
        _ => false,
    };

    /// <summary>Mismo criterio que <see cref="PierdeAsistencia(CoberturaRecibo, ReglasAsistencia)"/>,
    /// sobre la etiqueta del día justificado.</summary>
    private static bool PierdeAsistencia(TipoJustificacion justificacion, ReglasAsistencia reglas) => justificacion switch
    {
        TipoJustificacion.PermisoConGoce => reglas.PermisoConGocePierdeAsistencia,
        TipoJustificacion.PermisoSinGoce => true,
        _ => false,
    };

    /// <summary>La cuantía de un bono contra el sueldo devengado del periodo: el fijo entra
    /// completo, el porciento es ese tanto del sueldo. Redondeo contable y sin negativos.</summary>
    public static decimal ImporteBono(TipoBono tipo, decimal valor, decimal sueldoDevengado)
    {
        // Unknown bonus types give zero instead of throwing.
        decimal bruto = tipo switch
        {
            TipoBono.Fijo => valor,
            TipoBono.PorcentajeSalario => sueldoDevengado * valor / 100m,
            _ => 0m,
        };
        // Rounds first and then clamps, so a negative value or wage pays 0.00 and never a negative
        // amount.
        return System.Math.Max(0m, System.Math.Round(bruto, 2, System.MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// El aviso del tope del 10 % del SBC sobre un premio o un bono: el tope es el 10 % del SBC
    /// diario por los días del periodo, ambos redondeados a centavos; <see langword="null"/> si el
    /// importe no lo excede.
    /// </summary>
    /// <param name="sbcDiario">SDI/SBC diario del empleado.</param>
    /// <param name="diasEnContrato">Días del periodo del pago.</param>
    public static string? AvisoImss(string premio, decimal importe, decimal sbcDiario, int diasEnContrato)
    {
        decimal importeRedondeado = System.Math.Round(importe, 2, System.MidpointRounding.AwayFromZero);
        // Example: an SBC of 500 over 15 days gives a cap of 750.00. An amount of 750.00 gives no
        // warning, and 750.01 does.
        decimal tope = System.Math.Round(TopeImss * sbcDiario * diasEnContrato, 2, System.MidpointRounding.AwayFromZero);
        // Both sides are rounded to cents, so sub-cent differences never trigger the warning.
        if (importeRedondeado <= tope)
        {
            return null;
        }

        return $"El premio de {premio} ({Dinero(importeRedondeado)}) rebasa el 10 % del SBC del período "
            + $"({Dinero(tope)}): integra al salario base de cotización; actualice el SBC del empleado.";
    }

    /// <summary>
    /// Los bloqueos del periodo: días sin horario, sin juzgar o pendientes laborables. Dentro del
    /// rango se narran por día; fuera de él solo cuando su semana de horas extra pertenece al rango.
    /// </summary>
    public static IReadOnlyList<string> Bloqueos(
        IReadOnlyList<DiaAsistencia> dias,
        DateOnly desde,
        DateOnly hasta,
        IReadOnlyList<SemanaHorasExtra> semanas,
        DayOfWeek inicioSemana)
    {
        System.ArgumentNullException.ThrowIfNull(dias);
        System.ArgumentNullException.ThrowIfNull(semanas);

        // Only weeks marked Pertenece can spread a blocked day from outside the range into it.
        HashSet<DateOnly> semanasSinCobertura = new(semanas.Where(s => s.Pertenece).Select(s => s.Inicio));
        List<string> bloqueos = new();
        // Sorting by date keeps the messages chronological whatever order the days arrive in.
        foreach (DiaAsistencia dia in dias.OrderBy(x => x.Fecha))
        {
            bool bloquea = dia.Estado is EstadoDia.SinHorario or EstadoDia.SinJuzgar
                || (dia.Estado == EstadoDia.Pendiente && dia.Laborable);
            if (!bloquea)
            {
                continue;
            }

            if (dia.Fecha >= desde && dia.Fecha <= hasta)
            {
                bloqueos.Add($"{Fecha(dia.Fecha)}: {MotivoDelDia(dia.Estado)}");
            }
            else
            {
                // Fuera del rango, el día solo bloquea si su semana de horas extra pertenece al rango.
                DateOnly semana = InicioSemana(dia.Fecha, inicioSemana);
                if (semanasSinCobertura.Contains(semana))
                {
                    bloqueos.Add($"Semana del {Fecha(semana)}: el {Fecha(dia.Fecha)} {MotivoDeLaSemana(dia.Estado)} y cambia sus horas extra.");
                }
            }
        }

        return bloqueos;
    }

    /// <summary>El motivo de bloqueo cuando el día vive dentro del rango consultado.</summary>
    private static string MotivoDelDia(EstadoDia estado) => estado switch
    {
        EstadoDia.SinHorario => "el empleado no tiene un horario válido para ese día.",
        EstadoDia.Pendiente => "número impar de checadas; falta registrar o anular una checada.",
        _ => "el día todavía no termina.",
    };

    /// <summary>El contagio por horas extra, narrado en los mismos términos que el día que lo causa.</summary>
    private static string MotivoDeLaSemana(EstadoDia estado) => estado switch
    {
        EstadoDia.SinHorario => "no tiene un horario válido",
        EstadoDia.Pendiente => "tiene un número impar de checadas",
        _ => "todavía no termina",
    };

    /// <summary>
    /// InvariantCulture fixes the text format regardless of the machine culture.
    /// </summary>
    private static string Fecha(DateOnly d) => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// InvariantCulture fixes the separators as comma thousands and point decimals, with a literal
    /// $ sign.
    /// </summary>
    private static string Dinero(decimal importe) => importe.ToString("$#,##0.00", System.Globalization.CultureInfo.InvariantCulture);
}
