using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Core.Restaurante
{
    /// <summary>
    /// Personalizaciones de impresión de comanda: imprimir en cocina solo lo que no tiene mesa,
    /// una etiqueta por cada unidad de una partida y el ticket de surtido.
    ///
    /// Centralizo aquí las REGLAS porque son decisiones sobre texto o impresoras y las puedo
    /// probar sin una impresora listada por Windows ni una base de datos.
    /// </summary>
    public static class ImpresionCocinaExtra
    {
        /// <summary>Si las estaciones de cocina y Bar comparten una sola impresora.</summary>
        public const string ClaveKitUnaImpresora = "REST_KIT_UNA_IMPRESORA";

        /// <summary>Imprimir en cocina solo las comandas que no tienen mesa.</summary>
        public const string ClaveSoloSinMesa = "REST_COCINA_SOLO_SIN_MESA";

        /// <summary>Imprimir la etiqueta de CADA unidad de una partida, no una con todas.</summary>
        public const string ClaveEtiqueta = "REST_ETIQUETA_PRODUCTO";

        /// <summary>Imprime el ticket de surtido: los platillos de un pedido, resumidos.</summary>
        public const string ClaveSurtido = "REST_TICKET_SURTIDO";

        /// <summary>Si el surtido muestra la descripción del platillo en vez de su clave.</summary>
        public const string ClaveSurtidoDescripcion = "REST_TICKET_SURTIDO_DESCRIPCION";

        /// <summary>Tope de etiquetas por partida. Un error de captura («90» sin punto decimal)
        /// no debe escupir noventa hojas: 50 ya cubre cualquier mesa real y acota el daño.</summary>
        public const int TopeEtiquetasPorPartida = 50;

        /// <summary>La regla de cuándo se imprime en cocina. Un aviso de cancelación o una
        /// reimpresión pedida se imprimen siempre; si no, con «solo sin mesa» encendido se salta
        /// lo que tiene mesa.
        /// `esAvisoCancelacion`: una partida que el cliente BORRÓ tiene que avisar a la cocina,
        /// o cocina seguiría haciendo el platillo borrado.</summary>
        public static bool SeImprimeEnCocina(bool soloSinMesa, bool tieneMesa,
            bool reimpresionPedida, bool esAvisoCancelacion)
        {
            // The cancellation notice and a requested reprint are checked before the "no table
            // only" setting, so neither can be suppressed by it; with the setting off everything
            // prints.
            return esAvisoCancelacion || reimpresionPedida || !soloSinMesa || !tieneMesa;
        }

        /// <summary>
        /// Overload for callers with no cancellation notice; behaves exactly as the four-argument
        /// rule with esAvisoCancelacion false.
        /// </summary>
        public static bool SeImprimeEnCocina(bool soloSinMesa, bool tieneMesa, bool reimpresionPedida)
        {
            return SeImprimeEnCocina(soloSinMesa, tieneMesa, reimpresionPedida, esAvisoCancelacion: false);
        }

        /// <summary>Cuántas etiquetas saca una partida. Cantidad 3 → tres. Una cantidad
        /// fraccionaria saca una sola.</summary>
        public static int EtiquetasDe(decimal cantidad)
        {
            // Zero or negative quantities produce no labels, so a returned line never prints an
            // empty label.
            if (cantidad <= 0m) return 0;
            // Any fractional quantity, such as 1.5 or 0.25, gives exactly one label because a
            // partial unit cannot be split into whole pieces.
            if (cantidad != Math.Truncate(cantidad)) return 1;
            // Whole quantities are capped, so 90 yields 50 labels; the cast is safe because the
            // value is at most 50 here.
            return (int)Math.Min(cantidad, TopeEtiquetasPorPartida);
        }

        /// <summary>
        /// La nota de cocina del «surtido»: los platillos de un pedido, resumidos, para que el
        /// encargado de repartirlo no tenga que adivinar qué le toca a cada mesa.
        ///
        /// `platillos`: cantidad, clave y descripción de cada platillo. Si la descripción viene en
        /// blanco se usa la clave.
        ///
        /// `conDescripcion`: muestra la descripción en vez de la clave cuando la hay.
        /// </summary>
        public static List<string> TicketSurtido(string destino, string folio, string mesero,
            DateTime hora, IEnumerable<(decimal cantidad, string clave, string descripcion)> platillos,
            bool conDescripcion, int ancho = 40)
        {
            // Widths below 24 are raised to 24 so the header and the dash rules stay legible and
            // wrapping always has room.
            if (ancho < 24) ancho = 24;
            var lineas = new List<string>();
            Agregar(lineas, "SURTIDO", ancho);
            Agregar(lineas, (destino ?? "").Trim() + "  " + (folio ?? "").Trim(), ancho);
            if (!string.IsNullOrWhiteSpace(mesero)) Agregar(lineas, "Mesero: " + mesero.Trim(), ancho);
            Agregar(lineas, "Hora: " + Impresion.FormatoFechaDocumento.FechaHora(hora), ancho);
            lineas.Add(new string('-', ancho));
            decimal total = 0m;
            foreach (var p in platillos)
            {
                string texto;
                // Text choice falls back description, then key, then whatever description is
                // (possibly empty), so a line never shows null.
                if (conDescripcion && !string.IsNullOrWhiteSpace(p.descripcion))
                    texto = p.descripcion.Trim();
                else if (!string.IsNullOrWhiteSpace(p.clave))
                    texto = p.clave.Trim();
                else
                    texto = (p.descripcion ?? "").Trim();
                // Invariant "0.###" prints 2 as "2" and 1.5 as "1.5" regardless of the register's
                // culture, dropping trailing zeros.
                Agregar(lineas, p.cantidad.ToString("0.###", CultureInfo.InvariantCulture) + "  " + texto, ancho);
                // The pieces total is the sum of quantities, fractional ones included, so 1.5 plus
                // 2 prints "Piezas: 3.5".
                total += p.cantidad;
            }
            lineas.Add(new string('-', ancho));
            Agregar(lineas, "Piezas: " + total.ToString("0.###", CultureInfo.InvariantCulture), ancho);
            return lineas;
        }

        public static List<string> Etiqueta(string destino, string folio, string producto,
            int pieza, int total, IEnumerable<string> modificadores, string notas, int ancho = 32)
        {
            // Labels have a narrower floor of 16 columns than the summary slip.
            if (ancho < 16) ancho = 16;
            var l = new List<string>();
            Agregar(l, (destino ?? "").Trim() + "  " + (folio ?? "").Trim(), ancho);
            Agregar(l, (producto ?? "").Trim().ToUpperInvariant(), ancho);
            // The "Pieza n de m" line appears only when the item has more than one label.
            if (total > 1)
                Agregar(l, "Pieza " + pieza.ToString(CultureInfo.InvariantCulture) + " de " +
                    total.ToString(CultureInfo.InvariantCulture), ancho);
            if (modificadores != null)
                foreach (var m in modificadores)
                    if (!string.IsNullOrWhiteSpace(m)) Agregar(l, "- " + m.Trim(), ancho);
            if (!string.IsNullOrWhiteSpace(notas))
                Agregar(l, "Nota: " + notas.Trim(), ancho);
            return l;
        }

        internal static void Agregar(List<string> r, string texto, int ancho)
        {
            var t = texto ?? "";
            // An empty or null text still adds one blank line so callers can use it as a spacer.
            if (t.Length == 0) { r.Add(""); return; }
            // Wraps at the last space within the width; with width 10, "Hola mundo cruel" becomes
            // "Hola mundo" and "cruel".
            while (t.Length > ancho)
            {
                int corte = t.LastIndexOf(' ', ancho);
                // A word longer than the width, or a space at index 0, has no usable break, so the
                // text is cut hard at the width to guarantee progress.
                if (corte <= 0) corte = ancho;
                r.Add(t.Substring(0, corte).TrimEnd());
                t = t.Substring(corte).TrimStart();
            }
            if (t.Length > 0) r.Add(t);
        }
    }
}
