using System;

namespace IxriZo.Core.Ventas
{
    /// <summary>
    /// El veredicto del precio máximo al público: el precio impreso en el empaque. Un precio neto que pasa de ahí es, por lo general,
    /// un error de captura. El modo vive en la caja: apagado, avisar o recortar al máximo. La comparación se hace a dos decimales con
    /// 0.005 de tolerancia.
    /// </summary>
    public readonly struct VeredictoPrecioMaximo
    {
        public decimal PrecioNeto { get; }
        /// <summary>true = el precio se recorto al maximo al publico y el renglon se cobra asi.</summary>
        public bool Recortado { get; }
        /// <summary>true = el precio pasa del maximo al publico (modo Avisar o Recortar).</summary>
        public bool Excede { get; }
        /// <summary>Mensaje para el renglon: vacio si todo esta al paso.</summary>
        public string Motivo { get; }

        internal VeredictoPrecioMaximo(decimal neto, bool recortado, bool excede, string motivo)
        {
            PrecioNeto = neto;
            Recortado = recortado;
            Excede = excede;
            Motivo = motivo;
        }
    }

    public static class PrecioMaximoRegla
    {
        public const int Decimales = 2;

        /// <summary>
        /// El veredicto para un precio neto contra su maximo al publico y el modo de la caja. Sin maximo (null o 0)
        /// o con regla apagada, devuelve el mismo precio sin novedad. AVISAR deja el precio intacto y marca el motivo;
        /// RECORTAR baja el precio al maximo y deja tambien el motivo para que el cajero sepa que se cobro el del
        /// empaque.
        /// </summary>
        public static VeredictoPrecioMaximo Revisar(decimal precioNeto, decimal? precioMaximo, ModoPrecioMaximo modo)
        {
            // A missing, zero or negative maximum counts as no ceiling, just like the Off mode.
            if (modo == ModoPrecioMaximo.Apagado || !precioMaximo.HasValue || precioMaximo.Value <= 0m)
                return new VeredictoPrecioMaximo(precioNeto, false, false, string.Empty);

            // Both prices are rounded before comparing, so gaps smaller than a cent cannot trigger
            // the rule.
            decimal maximoRedondeado = Redondear(precioMaximo.Value);
            decimal netoRedondeado = Redondear(precioNeto);
            // Ambos ya redondeados a dos decimales; medio centavo de tolerancia.
            bool excede = netoRedondeado > maximoRedondeado + 0.005m;
            if (!excede)
                return new VeredictoPrecioMaximo(precioNeto, false, false, string.Empty);

            // Any mode other than Off or Warn falls through to Cap.
            if (modo == ModoPrecioMaximo.Avisar)
            {
                return new VeredictoPrecioMaximo(
                    precioNeto,
                    false,
                    true,
                    $"El precio ({netoRedondeado:N2}) pasa del máximo al público impreso ({maximoRedondeado:N2}). " +
                    "Revise el precio del artículo.");
            }

            // Modo Recortar: el precio se baja al maximo y el motivo lo explica.
            return new VeredictoPrecioMaximo(
                maximoRedondeado,
                true,
                true,
                $"Se cobra el máximo al público impreso ({maximoRedondeado:N2}) en vez de {netoRedondeado:N2}: " +
                "el precio del empaque manda.");
        }

        /// <summary>
        /// La lectura del modo configurado en la caja. Tolera mayusculas y espacios: "RECORTAR", "R" o "2" es Recortar;
        /// "AVISAR", "A" o "1" es Avisar. Lo demas es Apagado para que una caja mal formada no active la regla.
        /// </summary>
        public static ModoPrecioMaximo LeerModo(string? valor)
        {
            // Trim and ToUpperInvariant let " r " and "Avisar" match; the result does not depend
            // on the culture.
            var limpio = (valor ?? string.Empty).Trim().ToUpperInvariant();
            return limpio switch
            {
                "RECORTAR" or "R" or "2" => ModoPrecioMaximo.Recortar,
                "AVISAR" or "A" or "1" => ModoPrecioMaximo.Avisar,
                _ => ModoPrecioMaximo.Apagado
            };
        }

        /// <summary>
        /// Al capturar un maximo al publico: siempre lo permite y devuelve el mensaje para el cajero. Si el precio de venta
        /// actual ya pasa del maximo, el mensaje lo avisa.
        /// </summary>
        public static (bool EsPosible, string Motivo) PuedeCapturar(decimal? precioMaximo, decimal precioNetoActual)
        {
            // Every path returns true, so capturing is never blocked; only the message changes.
            if (!precioMaximo.HasValue || precioMaximo.Value <= 0m)
                return (true, "Sin máximo al público: este artículo no tiene techo de precio.");

            decimal maximoRedondeado = Redondear(precioMaximo.Value);
            decimal netoRedondeado = Redondear(precioNetoActual);
            // A current price of 0 means no sale price yet and gets no warning; the tolerance
            // matches Revisar.
            if (netoRedondeado > 0m && netoRedondeado > maximoRedondeado + 0.005m)
            {
                return (
                    true,
                    $"Aviso: el precio de venta ({netoRedondeado:N2}) ya pasa de este máximo ({maximoRedondeado:N2}). " +
                    "Desde ahora ese artículo se cobrará al máximo.");
            }

            return (true, $"Máximo al público: {maximoRedondeado:N2}.");
        }

        private static decimal Redondear(decimal v)
            => Math.Round(v, Decimales, MidpointRounding.AwayFromZero);
    }
}
