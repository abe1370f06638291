using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Core.Cobranza
{
    /// <summary>
    /// Leyenda de la política de cobranza que se imprime en un documento a crédito:
    /// descuento por pronto pago y recargo por mora.
    /// </summary>
    public static class ProntoPagoYMora
    {
        private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

        /// <summary>
        /// La leyenda para un documento emitido <paramref name="fechaDocumento"/>. Cada parte solo
        /// aparece si su política está activa (días y porcentaje de pronto pago mayores a cero;
        /// mora mensual mayor a cero); sin ninguna, la leyenda queda vacía.
        /// </summary>
        /// <param name="pctProntoPago">Descuento por pronto pago: 0.05 = 5%.</param>
        /// <param name="pctMoraMensual">Recargo mensual por mora: 0.05 = 5%.</param>
        /// <param name="diasGracia">Días después de la fecha del documento antes de cobrar mora.</param>
        public static string Leyenda(DateTime fechaDocumento, int diasProntoPago, decimal pctProntoPago,
            decimal pctMoraMensual, int diasGracia)
        {
            var partes = new List<string>(2);
            if (diasProntoPago > 0 && pctProntoPago > 0)
                partes.Add($"Pagando a más tardar el {fechaDocumento.Date.AddDays(diasProntoPago).ToString("dd/MM/yyyy", Mx)} " +
                           $"obtiene {Pct(pctProntoPago)} de descuento por pronto pago.");
            if (pctMoraMensual > 0)
                partes.Add($"A partir del {fechaDocumento.Date.AddDays(Math.Max(0, diasGracia) + 1).ToString("dd/MM/yyyy", Mx)} " +
                           $"el saldo vencido causa {Pct(pctMoraMensual)} mensual por mora.");
            return string.Join(" ", partes);
        }

        private static string Pct(decimal fraccion) => (fraccion * 100m).ToString("0.##", Mx) + "%";
    }
}
