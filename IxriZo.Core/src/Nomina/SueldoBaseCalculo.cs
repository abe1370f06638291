using System;

namespace IxriZo.Core.Nomina
{
    /// <summary>
    /// La BASE del sueldo de un recibo de nómina: los DÍAS que paga y el CÁLCULO, SIN estado.
    /// </summary>
    /// <remarks>
    /// <para>
    /// El sueldo de un recibo ES <see cref="Calcular"/>: los días pagados por el SALARIO DIARIO.
    /// </para>
    /// </remarks>
    public static class SueldoBaseCalculo
    {
        /// <summary>Días calendario del periodo, inclusivo.</summary>
        public static int DiasPeriodo(DateTime fechaInicio, DateTime fechaFin) =>
            Math.Max(0, (fechaFin.Date - fechaInicio.Date).Days + 1);

        /// <summary>Días que efectivamente se PAGAN: los del periodo menos los no pagados en el rango.</summary>
        public static int DiasPagados(int diasPeriodo, int diasNoPagados) =>
            Math.Max(0, diasPeriodo - Math.Max(0, diasNoPagados));

        /// <summary>El sueldo: lo pagado por el salario diario.</summary>
        public static decimal Calcular(decimal salarioDiario, int diasPagados) =>
            Math.Round(Math.Max(0m, salarioDiario) * Math.Max(0, diasPagados), 2, MidpointRounding.AwayFromZero);
    }
}
