using IxriZo.Core.Nomina;

namespace IxriZo.Core.Asistencia;

/// <summary>
/// La cuenta del devengado: días pagados, horas extra, premios y el total.
/// </summary>
public static class AsistenciaDevengado
{
    /// <summary>Días del sueldo base: por cada día del rango con captura, 1 si se pagó y 0 si no;
    /// lo que aún no se captura no cuenta.</summary>
    /// <param name="diasDelRango">La asistencia del rango; los días vacíos no cuentan.</param>
    /// <param name="faltasPorRetardo">Las fechas en que el retardo se hizo falta: cada una descuenta una sola vez
    /// el día capturado de esa fecha, si ese día no estaba ya sin goce.</param>
    /// <returns>Los días pagados.</returns>
    public static int DiasPagados(IReadOnlyList<DiaAsistencia> diasDelRango, IReadOnlyList<DateOnly> faltasPorRetardo)
    {
        ArgumentNullException.ThrowIfNull(diasDelRango);
        ArgumentNullException.ThrowIfNull(faltasPorRetardo);
        var porFecha = new HashSet<DateOnly>(faltasPorRetardo);
        int sinPagar = 0, contados = 0;
        foreach (var d in diasDelRango)
        {
            // Only captured days enter contados; an empty day is neither paid nor unpaid.
            if (d.Estado == EstadoDia.Vacio) continue; // no capturado aún: no afloja nada
            contados++;
            // Remove makes each fecha in faltasPorRetardo discount at most one captured day, and
            // the short-circuit leaves it unused when the day was already unpaid.
            if (SinGoce(d) || porFecha.Remove(d.Fecha)) sinPagar++;
        }
        return SueldoBaseCalculo.DiasPagados(contados, sinPagar);
    }

    /// <summary>Si el día no se paga: la falta, el permiso sin goce—capturado como cobertura del recibo o como
    /// justificación—y la cobertura del recibo sin tipo.</summary>
    private static bool SinGoce(DiaAsistencia d) => d.Estado switch
    {
        EstadoDia.Falta => true,
        EstadoDia.CubiertoEnRecibo => d.Cobertura is (CoberturaRecibo.Falta or CoberturaRecibo.PermisoSinGoce),
        EstadoDia.Justificado => d.Justificacion == TipoJustificacion.PermisoSinGoce,
        _ => false,
    };

    /// <summary>
    /// El devengado: el sueldo base, el pago de horas extra y los premios a centavos; el total.
    /// </summary>
    /// <param name="semanas">Las semanas del rango; las que no pertenecen al rango o que
    /// <see cref="SemanaHorasExtra.TapadaPorCaptura"/> no suman.</param>
    public static Devengado Calcular(decimal salarioDiario, decimal salarioMinimo, int diasPagados,
        IReadOnlyList<SemanaHorasExtra> semanas, decimal bonoPuntualidad, decimal bonoAsistencia, bool provisional)
    {
        ArgumentNullException.ThrowIfNull(semanas);
        // A negative diasPagados is treated as zero before computing the base salary and is
        // returned as such.
        var dias = Math.Max(0, diasPagados);
        decimal sueldoBase = SueldoBaseCalculo.Calcular(salarioDiario, dias);
        decimal dobles = 0, triples = 0, total = 0;
        foreach (var s in semanas)
            if (s.Pertenece && !s.TapadaPorCaptura)
            {
                // The 8m is passed as the daily hours for the overtime computation; every counted
                // week uses the same value.
                var hx = HorasExtraCalculo.Calcular(salarioDiario, s.Horas, salarioMinimo, 8m);
                dobles += hx.MontoDoble; triples += hx.MontoTriple; total += hx.MontoTotal;
            }
        // Only the bonuses are rounded here; sueldoBase and the overtime amounts enter the total
        // as their calculators return them.
        decimal pp = Centavos(bonoPuntualidad), pa = Centavos(bonoAsistencia);
        decimal dev = sueldoBase + total + pp + pa;
        return new Devengado(dias, sueldoBase, dobles, triples, total, pp, pa, dev, provisional);
    }

    /// <summary>A centavos, redondeando hacia arriba desde el medio (MidpointRounding.AwayFromZero).</summary>
    private static decimal Centavos(decimal importe) => Math.Round(importe, 2, MidpointRounding.AwayFromZero);
}
