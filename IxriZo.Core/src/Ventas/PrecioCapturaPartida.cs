using System;
using System.Globalization;

namespace IxriZo.Core.Ventas
{
    /// <summary>
    /// La lógica de CAPTURA del precio de un renglón: qué precio se propone al articular la partida y cómo se decide si lo que se capturó
    /// en el campo PRECIO es precio TECLEADO o es el del catálogo. Pura — sin UI ni estado.
    /// </summary>
    public static class PrecioCapturaPartida
    {
        /// <summary>
        /// A delay in milliseconds; the name ties it to typing, and nothing in this class reads it.
        /// </summary>
        public const int EsperaAlTeclearMs = 250;

        /// <summary>
        /// Lo que se PROPONE al articular un código, si se le da permiso al cajero de teclear el precio y el aviso para la barra.
        /// <p><paramref name="precioCatalogo"/> es el precio de la lista de la caja. &lt;= 0 = no tiene precio para esa caja.</p>
        /// <list type="bullet">
        ///   <item>Compra → se propone el costo (o 0), sin aviso.</item>
        ///   <item>Con precio de lista → se propone ese precio, sin aviso.</item>
        ///   <item>Sin precio → se propone 0; fuera de una captura en vivo (<paramref name="seVaATeclear"/>=false) se da permiso de
        ///   teclear y se avisa en la barra, sin bloquear.</item>
        /// </list>
        /// </summary>
        public static (decimal Propuesto, bool DaPermisoDeTeclear, string AvisoEnBarra) Proponer(
            decimal precioCatalogo, bool seVaATeclear, bool esCompra = false, decimal costoPropuesto = 0m)
        {
            // COMPRA: el precio de venta de la lista no aplica; se propone el costo si lo hay.
            if (esCompra)
            {
                // A purchase never proposes the list price; a cost of zero or less proposes 0.
                return (costoPropuesto > 0m ? costoPropuesto : 0m, false, string.Empty);
            }

            // Venta: precio de la lista, con el aviso de siempre cuando la lista no tiene precio.
            if (precioCatalogo > 0m)
                return (precioCatalogo, false, string.Empty);

            // Permission to type and the notice are given only outside a live capture, because the
            // cashier who is typing is already entering the price.
            return (0m, !seVaATeclear,
                seVaATeclear
                    ? string.Empty
                    : "Este artículo no tiene precio capturado en la lista de precios " +
                      "de esta caja. Captúrelo en Artículos → Actualizar precios (o en " +
                      "la ficha del artículo, campo «Precio de venta»).");
        }

        /// <summary>
        /// Al CAMBIAR la cantidad de una partida: el precio PROPUESTO. Con precio TECLEADO se respeta lo que el cajero escribió. Sin precio
        /// tecleado el propuesto pasa al del catálogo para la nueva cantidad, si lo hay.
        /// </summary>
        public static decimal AlCambiarCantidad(decimal propuestoActual, bool precioTecleado, decimal precioCatalogoNuevo) =>
            precioTecleado ? propuestoActual : (precioCatalogoNuevo > 0m ? precioCatalogoNuevo : propuestoActual);

        /// <summary>
        /// Lee la cantidad del renglón para repreciar al cambiar. <c>null</c> = no toca: la cantidad no es legible (texto a medio
        /// teclear), es cero o negativa, o no cambió respecto de la ya preciada. Sin <paramref name="formato"/> usa CurrentCulture.
        /// </summary>
        public static decimal? CantidadParaRepreciar(string textoCantidad, decimal cantidadYaPreciada, IFormatProvider formato = null)
        {
            // Text typed halfway, such as "1," or empty, fails to parse and gives null, so the row
            // is not repriced until the number is readable.
            if (!decimal.TryParse((textoCantidad ?? string.Empty).Trim(), NumberStyles.Number, formato ?? CultureInfo.CurrentCulture, out var v)) return null;
            // Zero or negative quantities are not repriced, so a zero never gets a catalog price
            // looked up for it.
            if (v <= 0m) return null;
            // An unchanged quantity returns null, so retyping the same number does not replace the
            // price in place.
            if (v == cantidadYaPreciada) return null;
            return v;
        }

        /// <summary>
        /// El valor que queda al SALIR del campo de captura de un renglón: el valor exacto con el que se inició la partida si el texto no
        /// cambió, o lo que se leyó del texto actual si se editó. La comparación es por texto, no por el leído como decimal.
        /// </summary>
        public static decimal ValorAceptado(decimal exacto, string textoMostrado, string textoActual, decimal leido)
        {
            // Comparing the text keeps the exact starting value, for example 12.3456 shown as
            // "12.35"; parsing "12.35" back would lose the extra decimals when the field was not
            // touched.
            bool practicamenteIgual = string.Equals((textoActual ?? string.Empty).Trim(), (textoMostrado ?? string.Empty).Trim(), StringComparison.Ordinal);
            return practicamenteIgual ? exacto : leido;
        }

        /// <summary>
        /// Decide si el precio del campo es un PRECIO TECLEADO (no el propuesto). Una diferencia mayor a 0.0001 cuenta como tecleado.
        /// </summary>
        public static bool FueTecleado(decimal propuesto, decimal capturado)
            => Math.Abs(capturado - propuesto) > 0.0001m;
    }
}
