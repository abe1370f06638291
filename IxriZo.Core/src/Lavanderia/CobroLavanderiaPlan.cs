namespace IxriZo.Core.Lavanderia
{
    /// <summary>
    /// Reglas de cobro de una orden de lavanderia compartidas por la caja y la app movil.
    /// </summary>
    public static class CobroLavanderiaPlan
    {
        /// <summary>
        /// De donde sale la tarifa de un servicio.
        /// </summary>
        public enum OrigenTarifa
        {
            /// <summary>Escalones del servicio.</summary>
            Escalones = 1,

            /// <summary>Sin escalones pero con precio del artículo.</summary>
            PrecioArticulo = 2,

            /// <summary>Sin escalones y sin precio.</summary>
            SinPrecio = 3,
        }

        /// <summary>Motivo del bloqueo cuando no hay la manera de calcular el precio del servicio.</summary>
        public const string MotivoSinPrecio = "no tiene escalones de precio y su artículo no tiene precio en la lista. Captúrelo en Lavandería → Servicios y tarifas, o en la ficha del artículo";

        /// <summary>
        /// Los escalones del servicio; si no tiene, un solo escalon desde 0 con el precio del articulo
        /// (redondeado a 4 decimales). Sin precio del articulo no hay rangos.
        /// </summary>
        public static (IReadOnlyList<RangoPrecio> Rangos, OrigenTarifa Origen) RangosDelServicio(
            IReadOnlyList<RangoPrecio> escalones,
            decimal precioArticulo)
        {
            // Tiers take priority over the article price even when that price is set; an empty or
            // null list falls through.
            if (escalones is { Count: > 0 })
                return (escalones, OrigenTarifa.Escalones);
            // A zero or negative article price counts as no price, leaving the service with no
            // ranges and the SinPrecio origin.
            if (precioArticulo > 0m)
                return (new[] { new RangoPrecio(0m, Math.Round(precioArticulo, 4, MidpointRounding.AwayFromZero)) },
                        OrigenTarifa.PrecioArticulo);
            return (Array.Empty<RangoPrecio>(), OrigenTarifa.SinPrecio);
        }

        /// <summary>
        /// Por que una FORMA DE COBRO es invalida para recibir un anticipo; <c>null</c> si es admitida.
        /// </summary>
        public static string? MotivoFormaNoAdmitidaEnAnticipo(
            bool esCredito,
            bool esMonedero,
            bool esHabitacion,
            bool esPuntos,
            bool esAplicacionAnticipo)
            => esAplicacionAnticipo
                ? "La forma con la que se APLICAN los anticipos no puede recibir un anticipo: no es dinero que entre al cajón."
                : esMonedero
                    ? "El monedero se usa al COBRAR la orden, no como anticipo: ahí se descuenta su saldo."
                    : esHabitacion
                        ? "El cargo a habitación se hace al COBRAR la orden, no como anticipo."
                        : esCredito
                            ? "Un anticipo es dinero que entra hoy; lo que se fía se decide al COBRAR la orden."
                            : esPuntos
                                ? "Los puntos se canjean al COBRAR la orden, no como anticipo."
                                : (string?)null;

        /// <summary>
        /// Si una forma de pago se ofrece al cobrar: todas menos la que aplica anticipos (cuando ambas
        /// estan definidas).
        /// </summary>
        public static bool SeOfreceAlCobrar(int idFormaPago, int idFormaAplicacion)
            => idFormaPago <= 0 || idFormaAplicacion <= 0 || idFormaPago != idFormaAplicacion;

        /// <summary>
        /// El cliente a cuyo nombre sale la venta: el de la orden; si no tiene, el predeterminado; y si
        /// tampoco hay, el 1.
        /// </summary>
        public static int ClienteDeLaVenta(int? idClienteOrden, int idPredeterminado)
        {
            // A null, zero or negative id on the order falls back to the default customer.
            if (idClienteOrden is > 0) return idClienteOrden.Value;
            // 1 is the last fallback when there is no usable default either.
            return idPredeterminado > 0 ? idPredeterminado : 1;
        }

        /// <summary>
        /// Subtotal, IVA y total de un renglon. El redondeo por renglon puede dejar la suma distinta de los
        /// totales del documento; <see cref="Cuadrar"/> mete la diferencia en el renglon MAS GRANDE.
        /// </summary>
        public readonly record struct TotalesRenglon(decimal Subtotal, decimal Iva, decimal Total);

        /// <summary>
        /// Acomoda las diferencias que deja el redondeo por renglon, sobre el mas grande, para que
        /// <c>Iva</c> iguale a <paramref name="ivaDocumento"/> y <c>Total</c> a
        /// <paramref name="totalDocumento"/>. Sin renglones devuelve vacio, y si el ajuste dejara el
        /// renglon en negativo o con el IVA por encima del total se deja como estaba.
        /// </summary>
        public static IReadOnlyList<TotalesRenglon> Cuadrar(IReadOnlyList<TotalesRenglon>? renglones, decimal ivaDocumento, decimal totalDocumento)
        {
            if (renglones is null || renglones.Count == 0) return Array.Empty<TotalesRenglon>();

            var salida = new TotalesRenglon[renglones.Count];
            decimal totalRenglones = 0m, ivaRenglones = 0m;
            // On ties the first row with the highest total wins, because the comparison is strict.
            int mayor = 0;
            for (int i = 0; i < renglones.Count; i++)
            {
                salida[i] = renglones[i];
                totalRenglones += renglones[i].Total;
                ivaRenglones += renglones[i].Iva;
                // Sums and the largest row are found in one pass; the input list is never
                // modified, only the copy.
                if (renglones[i].Total > renglones[mayor].Total) mayor = i;
            }

            decimal difTotal = totalDocumento - totalRenglones;
            decimal difIva = ivaDocumento - ivaRenglones;
            // When the rows already add up, the copy is returned as is.
            if (difTotal == 0m && difIva == 0m) return salida;

            var r = salida[mayor];
            // The whole total and VAT difference goes to one row. For example, rows of 10.01 and
            // 20.01 against a document total of 30.00 make the larger row 20.00.
            decimal nuevoTotal = r.Total + difTotal;
            decimal nuevoIva = r.Iva + difIva;
            // Si el ajuste dejara al renglon con el IVA por encima del total, es que los datos no cuadran y
            // acomodarlo fabricaria un renglon negativo. Mejor dejarlo como quedo.
            if (nuevoTotal < 0m || nuevoIva < 0m || nuevoIva > nuevoTotal) return salida;

            // The subtotal is recomputed as total minus VAT so the row stays internally consistent
            // after the adjustment.
            salida[mayor] = new TotalesRenglon(nuevoTotal - nuevoIva, nuevoIva, nuevoTotal);
            return salida;
        }
    }
}
