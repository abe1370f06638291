/*
 * Computes a severance settlement from the hire and separation dates, a daily integrated salary
 * and reference amounts. Calcular is the entry point: it derives calendar-year days and seniority
 * from the dates, passes them to the helpers for each concept, and sums every amount into
 * Resultado. Money amounts are rounded to two decimals away from zero, and negative salaries and
 * day counts are clamped to zero before multiplying. The seniority premium depends on the
 * separation type and completed years, and the three indemnity amounts apply only to unjustified
 * dismissal.
 */
namespace IxriZo.Core.Nomina;

public static class FiniquitoCalculo
{
    public enum TipoSeparacion
    {
        RenunciaVoluntaria = 0,
        DespidoJustificado = 1,
        DespidoInjustificado = 2,
        TerminoContrato = 3,
        MutuoAcuerdo = 4,
        Fallecimiento = 5
    }

    /// <summary>
    /// Counts complete years and then inclusive days since the last anniversary. For example, hired
    /// 2020-03-10 and leaving 2023-01-05: the 2023 anniversary is later than the separation date,
    /// so the count drops to 2 years with days from 2022-03-10, (2023-01-05 − 2022-03-10).Days + 1
    /// = 302. A separation on the anniversary itself counts as day 1.
    /// </summary>
    public static Antiguedad CalcularAntiguedad(DateTime fechaIngreso, DateTime fechaBaja)
    {
        if (fechaBaja < fechaIngreso)
            return new Antiguedad(0, 0);

        var anios = fechaBaja.Year - fechaIngreso.Year;
        DateTime aniversario = fechaIngreso.AddYears(anios);
        if (aniversario > fechaBaja)
        {
            anios--;
            aniversario = fechaIngreso.AddYears(anios);
        }

        var diasDesdeAniversario = (fechaBaja - aniversario).Days + 1;
        return new Antiguedad(Math.Max(0, anios), diasDesdeAniversario);
    }

    /// <summary>
    /// Counts inclusive days worked in the separation year, starting at the later of the hire date
    /// and January 1. Leaving 2024-03-31 after years of service gives 90 + 1 = 91, and a hire date
    /// after the separation date gives 0.
    /// </summary>
    public static int DiasTrabajadosEnAnioCalendario(DateTime fechaIngreso, DateTime fechaBaja)
    {
        var inicioAnio = new DateTime(fechaBaja.Year, 1, 1);
        var desde = fechaIngreso > inicioAnio ? fechaIngreso : inicioAnio;
        if (fechaBaja < desde)
            return 0;
        return (fechaBaja - desde).Days + 1;
    }

    /// <summary>
    /// Voluntary resignation qualifies only from 15 completed years. Contract end, mutual agreement
    /// and any other value never qualify.
    /// </summary>
    public static bool AplicaPrimaAntiguedad(TipoSeparacion tipo, int aniosCompletos) =>
        tipo switch
        {
            TipoSeparacion.DespidoJustificado => true,
            TipoSeparacion.DespidoInjustificado => true,
            TipoSeparacion.Fallecimiento => true,
            TipoSeparacion.RenunciaVoluntaria => aniosCompletos >= 15,
            _ => false
        };

    public static decimal CalcularPrimaAntiguedad(decimal salarioDiarioIntegrado, int aniosServicio, decimal salarioMinimoAreaGeografica)
    {
        if (aniosServicio <= 0 || salarioDiarioIntegrado <= 0)
            return 0m;

        // La prima de antigüedad se calcula con base en el SDI, topado a 2 SM del área geográfica
        // del colaborador. Si el SM no se conoce (<=0) no se topa.
        var salarioParaPrima = salarioMinimoAreaGeografica > 0m
            ? Math.Min(salarioDiarioIntegrado, 2m * salarioMinimoAreaGeografica)
            : salarioDiarioIntegrado;

        // Twelve days per year on the capped salary: SDI 600, minimum wage 250 and 5 years give a
        // cap of 500 and 12 × 5 × 500 = 30,000.
        return Math.Round(12m * aniosServicio * salarioParaPrima, 2, MidpointRounding.AwayFromZero);
    }

    public static decimal CalcularIndemnizacionConstitucional(decimal salarioDiarioIntegrado) =>
        Math.Round(Math.Max(0m, salarioDiarioIntegrado) * 90m, 2, MidpointRounding.AwayFromZero);

    public static decimal CalcularIndemnizacion20DiasPorAnio(decimal salarioDiarioIntegrado, int aniosServicio) =>
        Math.Round(Math.Max(0m, salarioDiarioIntegrado) * 20m * Math.Max(0, aniosServicio), 2, MidpointRounding.AwayFromZero);

    public static decimal CalcularSalariosVencidos(decimal salarioDiarioIntegrado, int diasTranscurridosDesdeDespido)
    {
        // The day count is bounded to 0–365, so 400 pays 365 days.
        var dias = Math.Max(0, Math.Min(diasTranscurridosDesdeDespido, 365));
        return Math.Round(Math.Max(0m, salarioDiarioIntegrado) * dias, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Porcentaje mínimo de prima vacacional (LFT Art. 80). La prima del finiquito se calcula
    /// sobre el SDI.
    /// </summary>
    public const decimal PctPrimaVacacionalLey = 25m;

    public static Resultado Calcular(
        DateTime fechaIngreso,
        DateTime fechaBaja,
        int diasSueldoPendiente,
        decimal salarioDiarioIntegrado,
        decimal valorUma,
        decimal salarioMinimoAreaGeografica,
        TipoSeparacion tipo,
        int diasSalariosVencidos = 0,
        decimal diasVacacionesPendientes = 0m,
        decimal pctPrimaVacacional = PctPrimaVacacionalLey)
    {
        // Pending salary is also paid at the SDI.
        var sueldoPendiente = Math.Round(Math.Max(0, diasSueldoPendiente) * Math.Max(0m, salarioDiarioIntegrado), 2, MidpointRounding.AwayFromZero);
        var dias = DiasTrabajadosEnAnioCalendario(fechaIngreso, fechaBaja);
        var aguinaldoProp = AguinaldoCalculo.Calcular(salarioDiarioIntegrado, dias, valorUma, 15);
        var antiguedad = CalcularAntiguedad(fechaIngreso, fechaBaja);
        // Looks up the vacation table for the service year in progress, which is completed years
        // plus one.
        var diasTablaVigente = PrimaVacacionalCalculo.DiasVacaciones(antiguedad.AniosCompletos + 1);
        // Uses a fixed 365-day year and caps the fraction at 1, so a 366th day cannot push it
        // above a full year. With 302 days and 12 table days, this gives 302/365 × 12 ≈ 9.9288
        // proportional days.
        var fraccionAnio = Math.Min(1m, antiguedad.DiasEnAnioServicioActual / 365m);
        var diasProporcionales = diasTablaVigente * fraccionAnio;
        var diasPendientes = Math.Max(0m, diasVacacionesPendientes);
        var diasTotales = diasProporcionales + diasPendientes;
        var sdi = Math.Max(0m, salarioDiarioIntegrado);
        // The stored proportional days are rounded to four places, but the amount uses the
        // unrounded total.
        var vacaciones = new PagoVacaciones(
            Math.Round(diasProporcionales, 4, MidpointRounding.AwayFromZero),
            diasPendientes,
            Math.Round(diasTotales * sdi, 2, MidpointRounding.AwayFromZero));
        // Prima vacacional = días × base × (mínimo 25% / 100); exenta hasta 15 UMA.
        var pct = Math.Max(25m, pctPrimaVacacional);
        var primaBruta = Math.Round(diasTotales * sdi * pct / 100m, 2, MidpointRounding.AwayFromZero);
        var tope15Uma = 15m * valorUma;
        // The exempt part cannot exceed the gross premium, and a negative UMA value makes it zero.
        var primaExenta = Math.Min(primaBruta, Math.Max(0m, tope15Uma));
        var vacacionesProp = new PrimaVacacionalCalculo.Resultado(
            (int)Math.Round(diasTotales, MidpointRounding.AwayFromZero),
            primaBruta,
            primaExenta,
            primaBruta - primaExenta);

        var aplicaPrima = AplicaPrimaAntiguedad(tipo, antiguedad.AniosCompletos);
        var primaAnt = aplicaPrima ? CalcularPrimaAntiguedad(salarioDiarioIntegrado, antiguedad.AniosCompletos, salarioMinimoAreaGeografica) : 0m;

        // All three indemnity amounts are computed only for unjustified dismissal and are zero
        // otherwise.
        var despidoInjustificado = tipo == TipoSeparacion.DespidoInjustificado;
        var indemnizacionConst = despidoInjustificado ? CalcularIndemnizacionConstitucional(salarioDiarioIntegrado) : 0m;
        var indemnizacion20 = despidoInjustificado ? CalcularIndemnizacion20DiasPorAnio(salarioDiarioIntegrado, antiguedad.AniosCompletos) : 0m;
        var salariosVencidos = despidoInjustificado ? CalcularSalariosVencidos(salarioDiarioIntegrado, diasSalariosVencidos) : 0m;

        // The total adds the vacation pay and the premium record's total as separate terms.
        var total = sueldoPendiente + aguinaldoProp.MontoTotal + vacaciones.Monto + vacacionesProp.MontoTotal + primaAnt + indemnizacionConst + indemnizacion20 + salariosVencidos;

        return new Resultado(
            sueldoPendiente,
            aguinaldoProp,
            vacacionesProp,
            aplicaPrima,
            primaAnt,
            despidoInjustificado,
            indemnizacionConst,
            indemnizacion20,
            salariosVencidos,
            total,
            vacaciones);
    }

    public readonly record struct Antiguedad(int AniosCompletos, int DiasEnAnioServicioActual);

    /// <summary>
    /// Pago de vacaciones al finiquito. Los días proporcionales son los de la tabla vigente por la
    /// fracción del año de servicio en curso; los pendientes son los no tomados de periodos previos.
    /// Monto = días × SDI.
    /// </summary>
    public readonly record struct PagoVacaciones(decimal DiasProporcionales, decimal DiasPendientes, decimal Monto)
    {
        public decimal Dias => DiasProporcionales + DiasPendientes;
    }

    /// <summary>
    /// Vacaciones defaults to an all-zero value when it is omitted.
    /// </summary>
    public readonly record struct Resultado(
        decimal SueldoPendiente,
        AguinaldoCalculo.Resultado AguinaldoProporcional,
        PrimaVacacionalCalculo.Resultado VacacionesProporcionales,
        bool AplicaPrimaAntiguedad,
        decimal PrimaAntiguedad,
        bool AplicaIndemnizacionPorDespido,
        decimal IndemnizacionConstitucional,
        decimal Indemnizacion20DiasPorAnio,
        decimal SalariosVencidos,
        decimal Total,
        PagoVacaciones Vacaciones = default);
}
