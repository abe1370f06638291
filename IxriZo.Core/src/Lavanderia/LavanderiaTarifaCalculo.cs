namespace IxriZo.Core.Lavanderia
{
    /// <summary>
    /// Un renglón de cobro de la tarifa. Concepto es el nombre que sale en la nota: el del SERVICIO.
    /// Un renglón de RECARGO de entrega urgente es otro RenglonLavanderia con EsRecargoExpress=true,
    /// cantidad 1 y el importe que calcula <see cref="LavanderiaTarifaCalculo.Calcular"/>.
    /// </summary>
    public readonly struct RenglonLavanderia
    {
        public string Concepto { get; }

        public decimal Cantidad { get; }

        public decimal ValorUnitario { get; }

        public decimal Importe { get; }

        public bool EsRecargoExpress { get; }

        public RenglonLavanderia(string? concepto, decimal cantidad, decimal valorUnitario, decimal importe, bool esRecargoExpress = false)
        {
            Concepto = concepto ?? string.Empty;
            Cantidad = cantidad;
            ValorUnitario = valorUnitario;
            Importe = importe;
            EsRecargoExpress = esRecargoExpress;
        }
    }

    /// <summary>El resultado del cálculo de cobro de un servicio de lavandería.</summary>
    public readonly struct CobroServicio
    {
        public decimal CantidadCapturada { get; }

        public decimal CantidadCobrada { get; }

        public IReadOnlyList<RenglonLavanderia> Renglones { get; }

        public decimal Importe { get; }

        public bool AplicoMinimo { get; }

        public bool AplicoExpress { get; }

        public string MotivoSinCobro { get; }

        public CobroServicio(
            decimal cantidadCapturada,
            decimal cantidadCobrada,
            IReadOnlyList<RenglonLavanderia>? renglones,
            decimal importe,
            bool aplicoMinimo,
            bool aplicoExpress,
            string? motivoSinCobro)
        {
            CantidadCapturada = cantidadCapturada;
            CantidadCobrada = cantidadCobrada;
            Renglones = renglones ?? Array.Empty<RenglonLavanderia>();
            Importe = importe;
            AplicoMinimo = aplicoMinimo;
            AplicoExpress = aplicoExpress;
            MotivoSinCobro = motivoSinCobro ?? string.Empty;
        }

        /// <summary>
        /// A charge needs both a positive amount and at least one row; a failure result has
        /// neither.
        /// </summary>
        public bool HayCobro => Importe > 0m && Renglones.Count > 0;
    }

    /// <summary>
    /// Cálculo del COBRO de un servicio de lavandería POR CANTIDAD CAPTURADA (kg, litros…), con escalones de
    /// precio, escalonamiento, mínimo y recargo express.
    /// </summary>
    public static class LavanderiaTarifaCalculo
    {
        public const string MotivoSinCantidad = "No se capturó cantidad";
        public const string MotivoSinTarifa = "El servicio no tiene precio capturado";
        public const string MotivoRangosMal = "La tarifa no arranca en cero: el primer rango debe empezar en 0";

        /// <summary>
        /// Calcula la cantidad cobrada y los renglones de la nota para un servicio.
        /// </summary>
        /// <param name="cantidadCapturada">La cantidad tal cual la captura el cliente/cajero, ej. 3.7502 (kg).</param>
        /// <param name="tarifa">La tarifa del servicio; null se trata como sin tarifa (fail-safe).</param>
        /// <param name="express">
        /// Entrega urgente: agrega un renglón de recargo (porcentaje del importe del servicio mas el fijo)
        /// si resulta mayor que cero.
        /// </param>
        public static CobroServicio Calcular(decimal cantidadCapturada,
            TarifaServicio? tarifa,
            bool express = false)
        {
            var sinRenglones = Array.Empty<RenglonLavanderia>();

            if (tarifa == null) return new(cantidadCapturada, 0m, sinRenglones, 0m, false, false, MotivoSinTarifa);
            // Checked after the null tariff, so a missing tariff reports no price even when the
            // quantity is also zero.
            if (cantidadCapturada <= 0m) return new(cantidadCapturada, 0m, sinRenglones, 0m, false, false, MotivoSinCantidad);
            if (tarifa.Rangos.Count == 0) return new(cantidadCapturada, 0m, sinRenglones, 0m, false, false, MotivoSinTarifa);
            // Without a range at 0, small quantities would match no tier and be priced at 0.
            if (PrimerRangoNoArrancaEnCero(tarifa.Rangos))
                return new(cantidadCapturada, 0m, sinRenglones, 0m, false, false, MotivoRangosMal);

            // Order matters: step first, then the minimum, then decimal rounding. For example,
            // 3.7502 with a step of 3 and EscalonIniciado gives 6.
            var cobrada = Escalonar(cantidadCapturada, tarifa.EscalonCantidad, tarifa.ModoRedondeo);

            // The minimum is compared with the stepped quantity, so 1.2 with a step of 1 becomes 2
            // before it is checked against a minimum of 3.
            var aplicoMinimo = tarifa.CantidadMinima > 0m && cobrada < tarifa.CantidadMinima;
            if (aplicoMinimo) cobrada = tarifa.CantidadMinima;

            // Rounding comes after the minimum, so the minimum itself is also cut to
            // DecimalesCantidad places.
            cobrada = Math.Round(cobrada, tarifa.DecimalesCantidad, MidpointRounding.AwayFromZero);

            // Sin cantidad → nada que cobrar.
            if (cobrada <= 0m) return new(cantidadCapturada, 0m, sinRenglones, 0m, false, false, MotivoSinCantidad);

            // The tier is chosen by the charged quantity, not the captured one, so stepping up can
            // move the order into a cheaper tier.
            var precioUnitario = PrecioParaCantidad(cobrada, tarifa.Rangos);
            if (precioUnitario <= 0m)
                return new(cantidadCapturada, cobrada, sinRenglones, 0m, aplicoMinimo, false, MotivoSinTarifa);

            var renglones = new List<RenglonLavanderia>(2);
            // The price is multiplied unrounded and only the amount is rounded to cents: 6 × 40.00
            // gives 240.00.
            var importeServicio = Math.Round(cobrada * precioUnitario, 2, MidpointRounding.AwayFromZero);
            renglones.Add(new RenglonLavanderia(tarifa.Concepto, cobrada, precioUnitario, importeServicio));

            bool aplicoExpress = false;
            if (express)
            {
                // The percentage is taken on the service amount already rounded to cents; for
                // 240.00 at 10% plus 15 fixed, the surcharge is 24.00 + 15 = 39.00.
                var recargo = Math.Round(importeServicio * (tarifa.RecargoExpressPct / 100m), 2, MidpointRounding.AwayFromZero)
                              + tarifa.RecargoExpressFijo;
                // Rounded again because the fixed part may carry more than two decimals.
                recargo = Math.Round(recargo, 2, MidpointRounding.AwayFromZero);
                // A negative fixed amount that leaves the surcharge at 0 or below adds no row and
                // leaves AplicoExpress false.
                if (recargo > 0m)
                {
                    var concepto = string.IsNullOrWhiteSpace(tarifa.ConceptoExpress)
                        ? "Servicio urgente"
                        : tarifa.ConceptoExpress;
                    renglones.Add(new RenglonLavanderia(concepto, 1m, recargo, recargo, true));
                    aplicoExpress = true;
                }
                // recargo 0 = express sin recargo: no aparece renglón
            }

            var total = 0m;
            foreach (var r in renglones) total += r.Importe;

            return new(cantidadCapturada, cobrada, renglones, Math.Round(total, 2, MidpointRounding.AwayFromZero), aplicoMinimo, aplicoExpress, string.Empty);
        }

        /// <summary>
        /// La cantidad redondeada al escalón de cobro.
        /// Escalón&lt;=0 o Exacto no escala: cobra lo capturado como viene.
        /// </summary>
        public static decimal Escalonar(decimal cantidad, decimal escalon, ModoRedondeoCantidad modo)
        {
            if (cantidad <= 0m) return 0m;
            // Exacto, or a step of 0 or less, returns the quantity unchanged; decimal rounding
            // happens later, in Calcular.
            if (escalon <= 0m || modo == ModoRedondeoCantidad.Exacto) return cantidad;

            var cociente = cantidad / escalon;
            decimal enteros;
            switch (modo)
            {
                case ModoRedondeoCantidad.EscalonIniciado:
                    // Any started step is charged in full: 3.01 with a step of 3 gives 6.
                    enteros = Math.Ceiling(cociente);
                    break;
                case ModoRedondeoCantidad.Cercano:
                    // Al escalón más cercano; el medio escalón sube.
                    enteros = Math.Floor(cociente + 0.5m);
                    break;
                default:
                    // Any other mode leaves the quotient whole, so the result equals the input up
                    // to decimal division.
                    enteros = cociente;
                    break;
            }
            return enteros * escalon;
        }

        /// <summary>
        /// PRECIO UNITARIO de la cantidad según la lista: el precio del escalón más alto cuyo «Desde» sea
        /// &lt;= la cantidad. 0 si no hay rangos o ninguno aplica.
        /// </summary>
        public static decimal PrecioParaCantidad(decimal cantidad, IReadOnlyList<RangoPrecio>? rangos)
        {
            if (rangos == null || rangos.Count == 0) return 0m;
            var precio = 0m;
            var mejorDesde = decimal.MinValue;
            foreach (var r in rangos)
            {
                // Using >= lets a later range with the same start win, so with duplicate starts
                // the last price listed applies.
                if (r.DesdeCantidad <= cantidad && r.DesdeCantidad >= mejorDesde)
                {
                    mejorDesde = r.DesdeCantidad;
                    precio = r.PrecioUnitario;
                }
            }
            return precio;
        }

        /// <summary>
        /// True si ningún rango arranca en cero o antes.
        /// </summary>
        private static bool PrimerRangoNoArrancaEnCero(IReadOnlyList<RangoPrecio> rangos)
        {
            // Any range at 0 or below is enough, wherever it appears in the list; order does not
            // matter.
            foreach (var r in rangos)
                if (r.DesdeCantidad <= 0m) return false;
            return true;
        }
    }
}
