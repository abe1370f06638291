using System;

namespace IxriZo.Core.Ventas
{
    /// <summary>
    /// El precio de COBRO de una partida a partir de lo que el operador capturó en el importe del renglón.
    ///
    /// Toda la aritmética reusa <see cref="VentaCalculo"/>, para que el precio reportado y el del cobro coincidan.
    /// </summary>
    public static class PrecioCobrado
    {
        /// <param name="precioGuardado">Importe capturado en el renglón. &lt;= 0 = 0.</param>
        /// <param name="precioIncluyeImpuesto">El precio capturado ya trae los impuestos incluidos.</param>
        /// <param name="impuestosPrendidos">true = la caja cobra los impuestos aparte.</param>
        /// <param name="tasaIva">Tasa de IVA decimal.</param>
        /// <param name="iepsTipoFactor">"Tasa" o "Cuota".</param>
        /// <param name="iepsValor">Tasa si es Tasa, monto si es Cuota (así viene el catálogo).</param>
        public static decimal PorPieza(decimal precioGuardado, bool precioIncluyeImpuesto,
            bool impuestosPrendidos, decimal tasaIva, string iepsTipoFactor, decimal iepsValor)
        {
            // An amount of zero or less is no price and gives 0.
            if (precioGuardado <= 0m)
                return 0m;

            // Negative rates are clamped to 0 so a bad catalog value cannot lower the charged
            // price.
            var tasaIvaSeguro = Math.Max(0m, tasaIva);
            var iepsSeguro = Math.Max(0m, iepsValor);
            var tipo = iepsTipoFactor ?? string.Empty;

            // This goes through the same VentaCalculo path as PrecioAlCliente, so the reported
            // price and the charged price come out equal.
            if (impuestosPrendidos)
            {
                // La caja cobra los impuestos aparte: el precio sale del mismo cálculo de la venta con IVA/IEPS.
                var lineaC = new VentaCalculo.LineaInput(
                    Cantidad: 1m,
                    PrecioUnitario: precioGuardado,
                    DescuentoLinea: 0m,
                    TasaIva: tasaIvaSeguro,
                    IepsTipoFactor: tipo,
                    IepsValor: iepsSeguro,
                    PrecioIncluyeImpuesto: precioIncluyeImpuesto);
                return VentaCalculo.Calcular(new[] { lineaC }).Total;
            }

            // Without separate taxes, the included taxes are removed first, then the price goes
            // through VentaCalculo with no taxes, so only the sale's rounding is applied.
            var porPieza = ImpuestoIncluido.SeQuitan(false, false, precioIncluyeImpuesto, tasaIvaSeguro, iepsSeguro)
                ? ImpuestoIncluido.PrecioDelRenglon(precioGuardado, tasaIvaSeguro, tipo, iepsSeguro)
                : precioGuardado;
            var linea = new VentaCalculo.LineaInput(
                Cantidad: 1m,
                PrecioUnitario: porPieza,
                DescuentoLinea: 0m,
                TasaIva: 0m,
                IepsTipoFactor: string.Empty,
                IepsValor: 0m,
                PrecioIncluyeImpuesto: false);
            return VentaCalculo.Calcular(new[] { linea }).Total;
        }

        /// <summary>
        /// Margen sobre lo cobrado a cliente final: (cobrado − costo) / cobrado × 100, redondeado a 2 decimales. Cobrado &lt;= 0 es margen 0.
        /// </summary>
        public static decimal MargenPct(decimal cobrado, decimal costo)
        {
            if (cobrado <= 0m)
                return 0m;
            // The margin is on the price, not on cost: charged 100 at cost 75 gives 25.00; a cost
            // above the charged price gives a negative margin.
            return Math.Round((cobrado - costo) / cobrado * 100m, 2, MidpointRounding.AwayFromZero);
        }
    }
}
