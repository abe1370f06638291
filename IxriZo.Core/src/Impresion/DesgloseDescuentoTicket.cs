using System.Collections.Generic;

namespace IxriZo.Core.Impresion
{
    /// <summary>Un renglón del desglose del descuento. Importe ya en signo de descuento (positivo).</summary>
    public readonly record struct RenglonDescuento(string Etiqueta, decimal Importe);

    /// <summary>
    /// Segrega el «Descuento:» del bloque de totales en las formas con motivo propio.
    /// Aquí no hay LINEAS de diseño, ni fuente, ni ruta de impresión, así que se puede probar sin levantar la impresora.
    /// Reparte el total en «por volumen» y «por forma de pago» —en esa precedencia— y NUNCA inventa un descuento
    /// que no existió: lo que los motivos no suman va a «Descuento:».
    /// </summary>
    public static class DesgloseDescuentoTicket
    {
        public const string EtiquetaVolumen = "Descuento por volumen:";
        public const string EtiquetaFormaPago = "Descuento por forma de pago:";
        public const string EtiquetaResto = "Descuento:";

        /// <summary>
        /// Renglones del desglose, sin los que no apliquen. Siempre cuadra contra descuentoTotal:
        /// la suma de los renglones es exactamente el bloque de totales de #TOTALES.
        /// Precedencia del reparto: por volumen, luego por forma de pago, luego el resto.
        /// Nunca se inventa un motivo que no hay: lo que los motivos no suman va entero a «Descuento:».
        /// </summary>
        /// <param name="porVolumen">Monto ganado por volumen (por producto o del encabezado). Cero si no aplicó.</param>
        /// <param name="porFormaPago">Monto por forma de pago. Cero si no aplicó.</param>
        public static IReadOnlyList<RenglonDescuento> Renglones(decimal descuentoTotal, decimal porVolumen, decimal porFormaPago)
        {
            var renglones = new List<RenglonDescuento>();
            // Zero or negative total discount: empty list, and Suma gives 0.
            if (descuentoTotal <= 0m) return renglones;         // sin descuento no hay renglón

            // Negative reasons are treated as zero so they never take away from another line.
            var volumen = porVolumen > 0m ? porVolumen : 0m;
            var formaPago = porFormaPago > 0m ? porFormaPago : 0m;

            // más motivos que descuento es dato corrupto, no renglón de más: por orden de precedencia.
            if (volumen > descuentoTotal) volumen = descuentoTotal;
            if (formaPago > descuentoTotal - volumen) formaPago = descuentoTotal - volumen;
            // By construction this is never negative, and the three lines add up exactly to
            // descuentoTotal.
            decimal resto = descuentoTotal - volumen - formaPago;

            if (volumen > 0m) renglones.Add(new RenglonDescuento(EtiquetaVolumen, volumen));
            if (formaPago > 0m) renglones.Add(new RenglonDescuento(EtiquetaFormaPago, formaPago));
            if (resto > 0m) renglones.Add(new RenglonDescuento(EtiquetaResto, resto));
            return renglones;
        }

        /// <summary>Suma del desglose. Debe ser igual a descuentoTotal: la prueba del «no inventar».</summary>
        public static decimal Suma(IReadOnlyList<RenglonDescuento> renglones)
        {
            decimal s = 0m;
            // A null list adds up to zero.
            if (renglones != null) foreach (var r in renglones) s += r.Importe;
            return s;
        }
    }
}
