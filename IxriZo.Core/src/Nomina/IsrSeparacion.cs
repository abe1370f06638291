namespace IxriZo.Core.Nomina;

/// <summary>
/// Cálculo del finiquito/PTU con separación: el ISR del concepto 022/023/025
/// se calcula por separado para NO amplificar el impuesto del ordinario.
/// </summary>
public static class IsrSeparacion
{
    public const string PeriodicidadMensual = "05"; // c_PeriodicidadPago
    public const string PeriodicidadOtra = "99";

    /// <summary>Conceptos de separación que usan este cálculo (Indemnización por
    /// despido, Gratificación por separación voluntaria, PTU).</summary>
    public static bool EsSeparacion(string? tipoSat) =>
        tipoSat is not null && new[] { "022", "023", "025" }.Contains(tipoSat.Trim());

    /// <summary>
    /// Nodo XML (Indemnizaciones): total pagado, años de servicio y último sueldo
    /// mensual ordinario. El acumulable llega hasta el último sueldo mensual y el
    /// resto va al no acumulable.
    /// </summary>
    public static NodoSeparacion Nodo(decimal totalPagado, int aniosServicio, decimal ultimoSueldoMensual)
    {
        decimal pagado = Math.Round(Math.Max(0m, totalPagado), 2, MidpointRounding.AwayFromZero);
        decimal ultimo = Math.Round(Math.Max(0m, ultimoSueldoMensual), 2, MidpointRounding.AwayFromZero);
        // The accumulable part is capped at the last monthly salary. For example, paid 50000
        // against a salary of 15000 gives 15000 accumulable and 35000 non-accumulable.
        decimal acumulable = Math.Min(pagado, ultimo);
        return new NodoSeparacion(
            pagado,
            Math.Max(0, aniosServicio),
            ultimo,
            acumulable,
            pagado - acumulable);
    }

    /// <summary>Número de años de servicio para la exención de 90 UMAs por año:
    /// la fracción mayor de seis meses cuenta como año completo.</summary>
    public static int AniosServicio(DateTime fechaIngreso, DateTime fechaBaja)
    {
        if (fechaBaja < fechaIngreso)
        {
            return 0;
        }

        int enteros = fechaBaja.Year - fechaIngreso.Year;
        // If the anniversary in the leaving year has not yet been reached, that year is not
        // complete.
        if (fechaIngreso.AddYears(enteros) > fechaBaja)
        {
            enteros--;
        }

        enteros = Math.Max(0, enteros);
        DateTime corte = fechaIngreso.AddYears(enteros);
        // The comparison is strict, so a remainder of exactly six months does not add a year. For
        // example, 5 full years plus 6 months and 1 day counts as 6.
        bool fraccionario = corte.AddMonths(6) < fechaBaja;
        return enteros + (fraccionario ? 1 : 0);
    }

    /// <summary>Ingreso exento por separación: 90 UMAs diarias por año de
    /// servicio.</summary>
    public static decimal TopeExento(decimal valorUma, int aniosServicio)
    {
        // For example, a UMA of 100 over 3 years gives 90 × 100 × 3 = 27000.
        return Math.Round(UmasExentasPorAnio * Math.Max(0m, valorUma) * Math.Max(0, aniosServicio),
            2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Reparte el tope exento entre los conceptos de separación en
    /// proporción a su monto, sin repartir más de lo que <paramref name="montos"/>
    /// suma. El centavo de redondeo se lo lleva el concepto de mayor monto.</summary>
    public static IReadOnlyList<decimal> RepartirExento(decimal tope, IReadOnlyList<decimal> montos)
    {
        var valores = (montos ?? Array.Empty<decimal>())
            .Select(x => Math.Max(0m, x)).ToList();
        decimal total = valores.Sum();
        var exentos = new decimal[valores.Count];
        // Negative amounts count as zero. With nothing to split, the result is all zeros, one
        // entry per input amount.
        if (total <= 0m || tope <= 0m)
        {
            return exentos;
        }

        // The cap never exceeds the combined amounts. When it covers them, each amount is fully
        // exempt.
        decimal aRepartir = Math.Min(Math.Round(tope, 2, MidpointRounding.AwayFromZero), total);
        if (aRepartir >= total)
        {
            return valores.ToArray(); // las separaciones completas son exentas
        }
        for (int i = 0; i < valores.Count; i++)
        {
            exentos[i] = Math.Round(aRepartir * valores[i] / total, 2, MidpointRounding.AwayFromZero);
        }
        // Rounding each share can leave a cent or so over or short of the total to distribute.
        // That difference goes to the largest amount, or the first one on ties, clamped between
        // zero and that amount.
        decimal residuo = aRepartir - exentos.Sum();
        if (residuo != 0m)
        {
            int mayor = valores.IndexOf(valores.Max());
            exentos[mayor] = Math.Min(valores[mayor], Math.Max(0m, exentos[mayor] + residuo));
        }
        return exentos;
    }

    /// <summary>Último sueldo mensual ordinario: el salario diario × 30.4
    /// días del mes.</summary>
    public static decimal UltimoSueldoMensualOrdinario(decimal salarioDiario)
    {
        // For example, a daily salary of 500 gives 500 × 30.4 = 15200.
        return Math.Round(Math.Max(0m, salarioDiario) * DiasMes, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Tasa aplicable del finiquito: la de la tarifa MENSUAL sobre el
    /// último sueldo mensual ordinario (art. 96 LISR).
    /// </summary>
    public static decimal Tasa(decimal ultimoSueldoMensual, IEnumerable<IsrCalculo.Rango> tarifaMensual)
    {
        if (ultimoSueldoMensual <= 0m)
        {
            return 0m;
        }
        // Effective rate is the withheld tax divided by the salary, with no subsidy. For example,
        // 1520 of tax on 15200 gives 0.10.
        return IsrCalculo.CalcularRetencion(ultimoSueldoMensual, tarifaMensual ?? Enumerable.Empty<IsrCalculo.Rango>()) / ultimoSueldoMensual;
    }

    /// <summary>
    /// Cálculo completo: ISR retenido TOTAL = ISR ordinario (percepciones sin
    /// conceptos de separación) + ISR separado (gravado de separación × tasa
    /// del último sueldo mensual ordinario).
    /// </summary>
    public static Resultado Calcular(IEnumerable<Percepcion> percepciones,
        IEnumerable<NominaCalculo.LineaDeduccion> deduccionesManuales,
        decimal salarioBaseCotizacion, int diasCotizados, decimal valorUma,
        IEnumerable<IsrCalculo.Rango> tarifaMensual, decimal salarioDiario)
    {
        // The input is materialized once because it is filtered twice, into ordinary and
        // separation lines.
        var lista = (percepciones ?? Enumerable.Empty<Percepcion>()).ToList();
        var tarifa = (tarifaMensual ?? Enumerable.Empty<IsrCalculo.Rango>()).ToList();
        // ISR ordinario: mismo cálculo, sin percepciones de separación (022/023/025).
        var ordinario = NominaCalculo.Calcular(
            lista.Where(x => !EsSeparacion(x.TipoSat)).Select(x => new NominaCalculo.LineaPercepcion(x.Gravado, x.Exento)),
            deduccionesManuales, salarioBaseCotizacion, diasCotizados, valorUma, tarifa, null);

        var separadas = lista.Where(x => EsSeparacion(x.TipoSat)).ToList();
        decimal gravadoSeparacion = separadas.Sum(x => Math.Max(0m, x.Gravado));
        decimal ultimoSueldo = UltimoSueldoMensualOrdinario(salarioDiario);
        // The rate is only computed when there is taxable separation income, so a salary of zero
        // is not divided in that case either.
        decimal tasa = gravadoSeparacion > 0m ? Tasa(ultimoSueldo, tarifa) : 0m;
        // Separation tax is the gravado times the effective rate, rounded to cents. It is added to
        // the ordinary tax and does not raise the ordinary tax bracket.
        decimal separacion = Math.Round(gravadoSeparacion * tasa, 2, MidpointRounding.AwayFromZero);

        var recibo = new NominaCalculo.Resultado
        {
            TotalPercepcionesGravadas = ordinario.TotalPercepcionesGravadas + separadas.Sum(x => x.Gravado),
            TotalPercepcionesExentas = ordinario.TotalPercepcionesExentas + separadas.Sum(x => x.Exento),
            IsrRetenido = ordinario.IsrRetenido + separacion,
            ImssCuotaObrera = ordinario.ImssCuotaObrera,
            TotalDeduccionesManuales = ordinario.TotalDeduccionesManuales,
        };

        return new Resultado(recibo, ordinario.IsrRetenido, separacion, gravadoSeparacion, ultimoSueldo, tasa);
    }

    public const decimal DiasMes = 30.4m;
    public const decimal UmasExentasPorAnio = 90m;

    /// <summary>Percepción con su tipo SAT, gravado y exento.</summary>
    public readonly record struct Percepcion(string TipoSat, decimal Gravado, decimal Exento);

    public sealed record Resultado(
        NominaCalculo.Resultado Recibo, decimal IsrOrdinario, decimal IsrSeparacion,
        decimal GravadoSeparacion, decimal UltimoSueldoMensual, decimal Tasa);

    /// <summary>
    /// Campos de <c>Indemnizaciones</c>: total pagado, años de servicio y último
    /// sueldo mensual ordinario; el acumulable (hasta el último sueldo mensual)
    /// y el no acumulable (el resto del total pagado).
    /// </summary>
    public sealed record NodoSeparacion(
        decimal TotalPagado, int NumAniosServicio, decimal UltimoSueldoMensOrd,
        decimal IngresoAcumulable, decimal IngresoNoAcumulable);
}
