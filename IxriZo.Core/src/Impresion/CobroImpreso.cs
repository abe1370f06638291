using System;

namespace IxriZo.Core.Impresion
{
    /// <summary>
    /// Los números de cobro del ticket, en un solo lugar.
    /// Una reimpresión no puede contradecir a la nota ya impresa: por eso el formato de los números es parte de Core y
    /// no se calcula otra vez en cada llamador.
    /// </summary>
    public static class CobroImpreso
    {
        /// <summary>
        /// Lo que se pagó de verdad. Si el crédito abarcó todo el importe, se pagó cero; si no, lo entregado, y si no se
        /// entregó nada (una tarjeta que no captura recibido), se asume el total.
        /// </summary>
        public static decimal Pagado(decimal entregado, decimal total, bool creditoTotal)
        {
            // Full credit wins over any amount handed over: nothing was paid in cash, so there is
            // no change either.
            if (creditoTotal) return 0m;
            // Zero or a negative amount handed over means nothing was recorded; assuming the total
            // leaves the change at zero.
            return entregado > 0m ? entregado : total;
        }

        /// <summary>Cambio = pagado − total, sin negativos.</summary>
        public static decimal Cambio(decimal pagado, decimal total) => Math.Max(0m, pagado - total);

        /// <summary>
        /// Valor de la forma de pago para la reimpresión: lo pagado más las propinas (sin negativos).
        /// El cambio sale aparte, calculado sobre lo pagado.
        /// </summary>
        public static (decimal valorEfectivo, decimal cambio) Reimpresion(decimal entregadoNeto, decimal propinas, decimal total, bool creditoTotal)
        {
            decimal pagado = Pagado(entregadoNeto, total, creditoTotal);
            decimal cambio = Cambio(pagado, total);
            // Tips add only to the payment amount, not to the change, so the change does not grow
            // with the tip.
            return (pagado + Math.Max(0m, propinas), cambio);
        }

        /// <summary>
        /// Reconstruye la forma por la que se pagó a partir de lo que el encabezado guardó al cerrarse la venta: el nombre
        /// y lo cobrado de verdad (o el total si no se guardó lo cobrado).
        /// Null si el encabezado no guardó forma o no hay importe: entonces el llamador aplica su propio respaldo.
        /// </summary>
        public static (string nombre, decimal importe)? FormaDeRespaldo(string nombreForma, decimal pagadoImpreso, decimal total)
        {
            // A null or blank name is treated as no payment method.
            string n = (nombreForma ?? string.Empty).Trim();
            if (n.Length == 0) return null;
            // Example: nothing stored as paid and total 120 gives (name, 120); if both are zero or
            // negative there is no amount and the result is null.
            decimal imp = pagadoImpreso > 0m ? pagadoImpreso : total;
            return imp > 0m ? (n, imp) : ((string nombre, decimal importe)?)null;
        }
    }
}
