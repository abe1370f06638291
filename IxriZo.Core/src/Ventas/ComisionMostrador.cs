using System;

namespace IxriZo.Core.Ventas
{
    /// <summary>
    /// La comisión sobre el cobro de mostrador, en un solo lugar: el importe calculado en el
    /// POS y la expresión SQL equivalente para los cálculos en el servidor. El porcentaje
    /// viene en 0..100 y el redondeo es a dos decimales, alejándose de cero.
    /// </summary>
    public static class ComisionMostrador
    {
        /// <summary>Leyenda que se muestra junto al importe: es una estimación, no un pago.</summary>
        public const string Leyenda = "Calculada con el porcentaje de hoy; sin registro de pago";

        /// <summary>Importe de la comisión de mostrador. El porcentaje viene en 0..100.</summary>
        public static decimal Importe(decimal total, decimal porcentaje)
            => Math.Round(total * porcentaje / 100m, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Expresión SQL equivalente para los lugares que calculan en el servidor (reportes de ventas).
        /// Al tenerla aquí queda una sola copia que cambiar si la fórmula se toca.
        /// </summary>
        public static string ExpresionSql(string colTotal, string colPorcentaje)
            => $"ROUND(ISNULL({colTotal}, 0) * ISNULL({colPorcentaje}, 0) / 100.0, 2)";
    }
}
