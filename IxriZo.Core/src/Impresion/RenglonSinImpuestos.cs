using System;

namespace IxriZo.Core.Impresion
{
    /// <summary>El neto a imprimir para cada renglón de la propuesta económica.</summary>
    public static class RenglonSinImpuestos
    {
        /// <summary>Diferencia mínima en moneda para ajustar el renglón al subtotal guardado.</summary>
        private const decimal ToleranciaMinima = 0.05m;

        /// <summary>Tolerancia relativa: 0.1% del neto esperado del renglón.</summary>
        private const decimal ToleranciaRelativa = 0.001m;

        /// <summary>
        /// Valúa el renglón. Si el subtotal guardado queda por debajo del neto esperado más allá de la
        /// tolerancia, el precio y el descuento se escalan para que el neto sea el guardado.
        /// </summary>
        public static RenglonBase Valuar(decimal cantidad, decimal precio, decimal descuento, decimal? subtotalGuardado)
        {
            decimal importe = cantidad * precio;
            // The discount applied is clamped to between zero and the amount, so a discount larger
            // than the amount gives a net of zero rather than a negative one.
            decimal aplicado = Math.Max(0m, Math.Min(descuento, Math.Max(0m, importe)));
            decimal esperado = Math.Max(0m, importe - aplicado);
            // The unadjusted result keeps the discount as given, and its net is floored at zero on
            // its own.
            var original = new RenglonBase(precio, importe, descuento, Math.Max(0m, importe - descuento), false);
            // Only a positive saved subtotal and a positive expected net can trigger scaling.
            if (subtotalGuardado is not > 0m || esperado <= 0m) return original;

            decimal diferencia = esperado - subtotalGuardado.Value;
            decimal tolerancia = Math.Max(ToleranciaMinima, esperado * ToleranciaRelativa);
            // Only a saved subtotal below the expected net by more than the tolerance is scaled; a
            // higher one is kept as is. E.g. expected 1000.00 gives a tolerance of 1.00, so a
            // saved 999.50 prints unchanged.
            if (diferencia <= tolerancia) return original;

            // Escalar precio y descuento al subtotal guardado, sin perder el descuento.
            decimal factor = subtotalGuardado.Value / esperado;
            decimal descAjustado = Math.Round(aplicado * factor, 2, MidpointRounding.AwayFromZero);
            // The amount column is rebuilt as saved net plus scaled discount, so amount minus
            // discount equals the saved subtotal exactly.
            decimal netoAjustado = subtotalGuardado.Value + descAjustado;
            return new RenglonBase(
                Math.Round(precio * factor, 6, MidpointRounding.AwayFromZero),
                netoAjustado, descAjustado, subtotalGuardado.Value, true);
        }
    }
}
