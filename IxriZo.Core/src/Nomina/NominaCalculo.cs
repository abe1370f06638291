namespace IxriZo.Core.Nomina;

/// <summary>
/// Cálculo del recibo de nómina ordinaria: totales fiscales y neto a pagar.
/// <para>
/// El ISR se obtiene de la tarifa que entrega el llamador y el IMSS parte del valor de la UMA, de modo
/// que un cambio de valores o de tarifa no toca este código.
/// </para>
/// </summary>
public static class NominaCalculo
{
    /// <summary>Una percepción del recibo: el gravado y el exento que aporta.</summary>
    public readonly struct LineaPercepcion
    {
        public decimal ImporteGravado { get; }

        public decimal ImporteExento { get; }

        public LineaPercepcion(decimal importeGravado, decimal importeExento)
        {
            ImporteGravado = importeGravado;
            ImporteExento = importeExento;
        }
    }

    /// <summary>Una deducción capturada del recibo (incapacidades, faltas, préstamos…).</summary>
    public readonly struct LineaDeduccion
    {
        public decimal Importe { get; }

        public LineaDeduccion(decimal importe) => Importe = importe;
    }

    /// <summary>
    /// Totales del recibo. El ISR y el IMSS son <b>estimados</b>.
    /// </summary>
    public sealed class Resultado
    {
        /// <summary>Percepciones que pasan por ISR.</summary>
        public decimal TotalPercepcionesGravadas { get; init; }

        /// <summary>Percepciones exentas.</summary>
        public decimal TotalPercepcionesExentas { get; init; }

        /// <summary>Todo lo que percibe: gravado y exento juntos.</summary>
        public decimal TotalPercepciones => TotalPercepcionesGravadas + TotalPercepcionesExentas;

        /// <summary>ISR que se retendría. Estimado.</summary>
        public decimal IsrRetenido { get; init; }

        /// <summary>Cuota obrera del IMSS. Estimado.</summary>
        public decimal ImssCuotaObrera { get; init; }

        /// <summary>Deducciones capturadas (incapacidades, faltas); no incluye ISR ni IMSS.</summary>
        public decimal TotalDeduccionesManuales { get; init; }

        /// <summary>Las deducciones capturadas más ISR e IMSS.</summary>
        public decimal TotalDeducciones => TotalDeduccionesManuales + IsrRetenido + ImssCuotaObrera;

        /// <summary>Neto a pagar: percepciones menos todas las deducciones, incluidos ISR e IMSS.</summary>
        public decimal Neto => TotalPercepciones - TotalDeducciones;
    }

    /// <summary>
    /// Calcula el recibo. El ISR se calcula sobre el total gravado con la tarifa dada; la cuota obrera
    /// del IMSS, sobre el salario base de cotización y los días cotizados.
    /// </summary>
    /// <param name="salarioBaseCotizacion">Salario diario integrado del trabajador.</param>
    /// <param name="diasCotizados">Días cotizados en el período.</param>
    /// <param name="valorUma">Valor oficial de la UMA.</param>
    /// <param name="tarifaIsr">Tabla de retención de ISR por rangos.</param>
    /// <param name="subsidioEmpleo">Tabla de subsidio aplicable; puede venir vacía.</param>
    public static Resultado Calcular(
        IEnumerable<LineaPercepcion> percepciones,
        IEnumerable<LineaDeduccion> deduccionesManuales,
        decimal salarioBaseCotizacion,
        int diasCotizados,
        decimal valorUma,
        IEnumerable<IsrCalculo.Rango> tarifaIsr,
        IEnumerable<IsrCalculo.RangoSubsidio>? subsidioEmpleo = null)
    {
        // A null sequence is treated as empty. Each sequence is read once into a list, so the sums
        // below never enumerate the caller's sequence again.
        var listaP = (percepciones ?? Enumerable.Empty<LineaPercepcion>()).ToList();
        var listaM = (deduccionesManuales ?? Enumerable.Empty<LineaDeduccion>()).ToList();

        // No amount is clamped here, so a negative taxable or exempt line lowers its total. With
        // an empty list both totals are zero.
        var gravadas = listaP.Sum(p => p.ImporteGravado);
        var exentas = listaP.Sum(p => p.ImporteExento);

        // Manual deductions are only added up. They change the net pay, but they never change the
        // taxable base used for the income-tax withholding.
        var breakdownDeducciones = listaM.Sum(d => d.Importe);

        // Income tax is computed only on the taxable total. Exempt earnings go into gross pay and
        // net pay, but they never reach the tax table.
        var isr = IsrCalculo.CalcularRetencion(gravadas, tarifaIsr, subsidioEmpleo);
        // The social-security contribution comes from the contribution base, the UMA value and the
        // days contributed, and not from the earnings lines. Changing earnings therefore leaves it
        // unchanged.
        var imss = ImssCalculo.CalcularCuota(salarioBaseCotizacion, valorUma, diasCotizados);

        // Gross pay, total deductions and net pay are computed properties of the result, so they
        // always agree with the five amounts set here. Net pay may come out negative.
        return new Resultado
        {
            TotalPercepcionesGravadas = gravadas,
            TotalPercepcionesExentas = exentas,
            IsrRetenido = isr,
            ImssCuotaObrera = imss,
            TotalDeduccionesManuales = breakdownDeducciones,
        };
    }
}
