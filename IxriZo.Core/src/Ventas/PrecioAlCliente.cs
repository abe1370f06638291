using System;

namespace IxriZo.Core.Ventas
{
    /// <summary>
    /// El precio "llegado al cliente": unitario de lista + tasas del artículo = el precio con impuestos que se cobraría en la venta.
    ///
    /// Cuando la caja cobra los impuestos aparte, el precio se reconstruye con el mismo cálculo que la venta (VentaCalculo) para que el
    /// redondeo coincida; si no, se quitan los impuestos incluidos con el criterio de ImpuestoIncluido.
    /// </summary>
    public static class PrecioAlCliente
    {
        /// <param name="IepsTipoFactor">"Tasa", "Cuota" o vacío cuando el artículo no paga IEPS.</param>
        /// <param name="Ieps">Fracción si es Tasa, pesos si es Cuota (así viene el catálogo).</param>
        public readonly record struct Tasas(decimal Iva, string IepsTipoFactor, decimal Ieps)
        {
            /// <summary>
            /// An empty IepsTipoFactor is how "no IEPS" is carried, so every field at zero or empty
            /// means the item adds nothing to the price.
            /// </summary>
            public static Tasas Ninguna => new(0m, string.Empty, 0m);
        }

        /// <summary>
        /// Las tasas que pesan sobre un artículo en una venta normal de la caja. El IVA solo pesa si la caja lo usa
        /// (<paramref name="usarIva"/>). El IEPS pesa solo si la caja lo usa Y el artículo tiene tasa o cuota. Devuelve Tasas.Ninguna
        /// (todo 0) si <paramref name="objetoImp"/> trae un valor distinto de "02"; vacío cuenta como objeto de impuesto.
        /// </summary>
        public static Tasas TasasDelArticulo(bool usarIva, bool usarIeps, string objetoImp, decimal tasaIva, bool iepsEsCuota, decimal iepsTasaOCuota)
        {
            // Only a non-blank value other than "02" skips taxes; null, blank and " 02 " in any
            // case fall through and the item is taxed.
            if (!string.IsNullOrWhiteSpace(objetoImp) && !string.Equals(objetoImp.Trim(), "02", StringComparison.OrdinalIgnoreCase))
                return Tasas.Ninguna;

            // Fraccion takes 16 to 0.16 and leaves 0.16 as is, so the catalog may hold either
            // form; a rate of exactly 1 stays 1, meaning 100%.
            var iva = usarIva ? Fraccion(tasaIva) : 0m;
            var tipo = string.Empty;
            var tasaIeps = 0m;
            // A Cuota is kept in pesos and never run through Fraccion, since dividing an amount by
            // 100 would shrink it; a zero or negative value leaves the item without IEPS.
            if (usarIeps && iepsTasaOCuota > 0m)
            {
                tipo = iepsEsCuota ? "Cuota" : "Tasa";
                tasaIeps = iepsEsCuota ? iepsTasaOCuota : Fraccion(iepsTasaOCuota);
            }
            return new Tasas(iva, tipo, tasaIeps);
        }

        /// <summary>El precio de UNA pieza ya con sus tasas, redondeado a 2 decimales.</summary>
        /// <param name="precioLista">El unitario de la lista. &lt;= 0 → 0 (sin precio en esa lista).</param>
        /// <param name="precioIncluyeImpuesto">Si el precio de lista YA trae los impuestos adentro; en ese caso se quitan con el
        /// criterio de ImpuestoIncluido para que nunca se cuenten dos veces.</param>
        /// <param name="impuestosPrendidos">true si el motor de venta cobra los impuestos aparte. Entonces el precio se reconstruye con
        /// VentaCalculo para que el redondeo coincida con el de la venta.</param>
        public static decimal DeUnaPieza(decimal precioLista, bool precioIncluyeImpuesto, bool impuestosPrendidos, Tasas tasas)
        {
            // A list price of zero or less means the list has no price, and it returns 0 before
            // any tax work is done.
            if (precioLista <= 0m)
                return 0m;

            // A null type becomes empty so the calculation below sees "no IEPS" and not a null.
            var tipo = tasas.IepsTipoFactor ?? string.Empty;
            if (!impuestosPrendidos)
            {
                // El motor NO cobra los impuestos aparte: el precio sale sin los impuestos que el precio de lista traiga incluidos; si
                // no hay nada que quitar, pasa tal cual redondeado.
                if (!ImpuestoIncluido.SeQuitan(false, false, precioIncluyeImpuesto, tasas.Iva, tasas.Ieps))
                    return Math.Round(precioLista, 2, MidpointRounding.AwayFromZero);
                // Taxes are removed only when SeQuitan agrees; otherwise the list price goes out
                // rounded, so included taxes are never counted twice.
                return ImpuestoIncluido.PrecioDelRenglon(precioLista, tasas.Iva, tipo, tasas.Ieps);
            }

            // El motor cobra los impuestos: se reconstruye con el MISMO cálculo que la venta.
            var linea = new VentaCalculo.LineaInput(
                Cantidad: 1m,
                PrecioUnitario: precioLista,
                DescuentoLinea: 0m,
                TasaIva: tasas.Iva,
                IepsTipoFactor: tipo,
                IepsValor: tasas.Ieps,
                PrecioIncluyeImpuesto: precioIncluyeImpuesto);
            // A single line of quantity 1 with no discount makes the line Total the price of one
            // piece, rounded just as the sale rounds it.
            return VentaCalculo.Calcular(new[] { linea }).Total;
        }

        /// <summary>Fracción de una tasa que puede venir en fracción (0,16) o en porcentaje (16).</summary>
        private static decimal Fraccion(decimal v) => v > 1m ? v / 100m : v < 0m ? 0m : v;
    }
}
