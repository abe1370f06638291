/*
 * Computes a monthly withholding from a taxable base using only its arguments. It finds the
 * bracket whose inclusive bounds contain the base and applies its fixed fee plus a percentage of
 * the excess. It then subtracts the subsidy from the matching subsidy row, rounds to cents and
 * floors the result at zero.
 */
namespace IxriZo.Core.Nomina;

/// <summary>
/// Motor puro del art. 96 LISR.
/// Sin estado, sin infraestructura: depende sólo de su entrada.
/// </summary>
public static class IsrCalculo
{
    public readonly struct Rango
    {
        public decimal LimiteInferior { get; }
        /// <summary>
        /// Null means the bracket has no upper limit.
        /// </summary>
        public decimal? LimiteSuperior { get; }
        public decimal CuotaFija { get; }
        public decimal PorcentajeExcedente { get; }

        public Rango(decimal limiteInferior, decimal? limiteSuperior, decimal cuotaFija, decimal porcentajeExcedente)
        {
            LimiteInferior = limiteInferior;
            LimiteSuperior = limiteSuperior;
            CuotaFija = cuotaFija;
            PorcentajeExcedente = porcentajeExcedente;
        }
    }

    public readonly struct RangoSubsidio
    {
        public decimal LimiteInferior { get; }
        public decimal? LimiteSuperior { get; }
        public decimal Subsidio { get; }

        public RangoSubsidio(decimal limiteInferior, decimal? limiteSuperior, decimal subsidio)
        {
            LimiteInferior = limiteInferior;
            LimiteSuperior = limiteSuperior;
            Subsidio = subsidio;
        }
    }

    /// <summary>
    /// ISR retenido: impuesto marginal de la tarifa mensual menos el subsidio
    /// del mes (ambos según la tabla vigente). Nunca negativo.
    /// </summary>
    public static decimal CalcularRetencion(decimal baseGravable, IEnumerable<Rango> tarifa,
        IEnumerable<RangoSubsidio>? subsidio = null)
    {
        // A zero or negative base returns 0 without reading either table.
        if (baseGravable <= 0m)
        {
            return 0m;
        }

        var rango = BuscarRango(baseGravable, tarifa);
        // An empty tariff, or a base falling in a gap between brackets, yields 0.
        if (rango is null)
        {
            return 0m;
        }

        // PorcentajeExcedente is a percentage, hence the division by 100. Example: base 10000,
        // lower limit 8000, fee 500, rate 10 gives 500 + 2000 × 10 / 100 = 700.
        decimal impuestoMensual = rango.Value.CuotaFija +
            (baseGravable - rango.Value.LimiteInferior) * rango.Value.PorcentajeExcedente / 100m;

        decimal subsidioMes = 0m;
        if (subsidio is not null)
        {
            var sub = BuscarRangoSubsidio(baseGravable, subsidio);
            if (sub is not null)
            {
                subsidioMes = sub.Value.Subsidio;
            }
        }

        // If the subsidy exceeds the tax, the result is 0, not negative.
        return Math.Max(0m, Math.Round(impuestoMensual - subsidioMes, 2, MidpointRounding.AwayFromZero));
    }

    private static Rango? BuscarRango(decimal baseGravable, IEnumerable<Rango> tarifa)
    {
        // Rows are sorted by lower limit and the first match wins, so a base on a shared boundary
        // goes to the lower bracket.
        foreach (var r in tarifa.OrderBy(x => x.LimiteInferior))
        {
            if (baseGravable >= r.LimiteInferior && (r.LimiteSuperior is null || baseGravable <= r.LimiteSuperior))
            {
                return r;
            }
        }

        return null;
    }

    private static RangoSubsidio? BuscarRangoSubsidio(decimal baseGravable, IEnumerable<RangoSubsidio> tabla)
    {
        foreach (var r in tabla.OrderBy(x => x.LimiteInferior))
        {
            if (baseGravable >= r.LimiteInferior && (r.LimiteSuperior is null || baseGravable <= r.LimiteSuperior))
            {
                return r;
            }
        }

        return null;
    }
}
