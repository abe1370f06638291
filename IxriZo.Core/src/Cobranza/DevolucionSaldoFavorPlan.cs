using System.Globalization;

namespace IxriZo.Core.Cobranza
{
    /// <summary>
    /// Lo de devolver a un cliente el dinero que tiene a favor, decidido aparte
    /// de la base de datos y de las ventanas.
    ///
    /// La estructura es como la del recibo de caja: dar dinero y cobrarlo van
    /// por el MISMO agujero del estado de cuenta. El dinero que el cliente le
    /// dejó al comercio era un pasivo suyo, y por eso se le llevaba abonado; lo
    /// que se le devuelve es el mismo pasivo al revés y se cobra igual, con un
    /// CARGO -- no una cancelación ni un abono.
    ///
    /// El importe NO puede pasar de lo que tiene a favor, y el motivo de cada
    /// caso se le muestra al cajero antes de grabar.
    ///
    /// Fuera de caja es posible -- un depósito reembolsado en transferencia ya
    /// no pasa por la caja --: entonces el cargo lleva una referencia distinta,
    /// que el corte no suma.
    /// </summary>
    public static class DevolucionSaldoFavorPlan
    {
        /// <summary>
        /// Concepto and the two references are the fixed marks used to recognize a refund when it
        /// is read back, in EsDevolucion and in PlanearCancelacion.
        /// </summary>
        public const string Concepto = "OtrosCargos";
        public const string ReferenciaCaja = "DEVOLUCION SALDO A FAVOR";
        public const string ReferenciaFueraDeCaja = "DEVOLUCION SALDO A FAVOR (FUERA DE CAJA)";
        public const string TipoCaja = "Devuelto";
        public const string OrigenCaja = "DevolucionSaldoCliente";

        /// <summary>
        /// La cancelación se registra aparte, como un abono, no como un cargo con
        /// el monto al revés.
        /// </summary>
        public const string ConceptoCancelacion = "OtrosAbonos";

        /// <summary>
        /// La referencia de ESE abono trae el número del cargo que cancela.
        /// </summary>
        public const string PrefijoCancelacion = "CANCELA DEVOLUCION SALDO ";
        public const string TipoCajaCancelacion = "Incremento";
        public const string OrigenCajaCancelacion = "CancelaDevolucionSaldoCliente";

        /// <summary>
        /// Uses the invariant culture, so amounts show as 1,234.50 whatever the machine's regional
        /// settings are.
        /// </summary>
        private static string N(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

        /// <summary>
        /// Cuánto tiene a favor un cliente, dado su saldo en el LIBRO: ese monto
        /// es el opuesto sólo de un saldo negativo.
        /// </summary>
        public static decimal AFavor(decimal? saldoLibro)
            => saldoLibro.HasValue && saldoLibro.Value < 0m
                ? decimal.Round(-saldoLibro.Value, 2)
                : 0m;

        public static Plan Planear(decimal? saldoLibro, decimal monto,
            bool saleDeCaja, int? idFormaPago, bool formaEsCredito,
            bool hayCatalogoFormas = true)
        {
            // A null balance becomes 0 only so the rejected plan has a SaldoAntes to show. The
            // null check just below rejects it anyway.
            var saldo = saldoLibro ?? 0m;

            Plan No(string motivo) => new(false, 0m, saleDeCaja, 0, saldo, motivo);

            if (saldoLibro == null)
            {
                return No("No se pudo leer el saldo del cliente, así que no se sabe cuánto tiene a favor. No se registró nada.");
            }

            // Un margen de 1 CENTAVO: menos que eso no es dinero que se pueda
            // entregar.
            var tieneAFavor = AFavor(saldoLibro);
            // Anything under one cent in favor is rejected. A positive balance gets a message that
            // says how much the customer owes.
            if (tieneAFavor < 0.01m)
            {
                return No(saldo > 0m
                    ? $"El cliente no tiene saldo a favor: debe {N(saldo)}."
                    : "El cliente no tiene saldo a favor: su estado de cuenta está en cero.");
            }

            // The amount is rounded before both the positive check and the limit check. Example:
            // 99.995 becomes 100.00, which is then compared with what is in favor.
            var m = decimal.Round(monto, 2, System.MidpointRounding.AwayFromZero);
            if (m <= 0m)
            {
                return No("El importe a devolver tiene que ser mayor que cero.");
            }
            if (m > tieneAFavor)
            {
                return No($"Solo tiene {N(tieneAFavor)} a favor; no se le puede devolver {N(m)}. "
                    + "Devolverle de más lo dejaría debiendo por un dinero que se le entregó.");
            }

            // Refunds made outside the cash drawer need no payment method. Their plan always
            // carries method 0.
            if (!saleDeCaja)
            {
                // The charge is positive and the balance is negative, so adding them moves the
                // balance toward zero. Example: -200 plus 50 leaves 150 in favor.
                return new Plan(true, m, false, 0, saldo,
                    $"Se asienta un cargo de {N(m)} en su estado de cuenta para cuadrarlo; no sale dinero de la caja. "
                    + $"Queda con {(saldo + m < 0m ? $"{N(-(saldo + m))} a favor" : "saldo en cero")}.");
            }

            // A null method and a zero method are treated the same: both mean no method was
            // chosen.
            var idForma = idFormaPago ?? 0;
            if (idForma <= 0)
            {
                return No(hayCatalogoFormas
                    ? "Elija la forma de pago por la que sale el dinero: el corte lleva la cuenta por forma, y sin ella el dinero saldría de la caja sin bajar el esperado de ninguna."
                    : "No se pudo leer el catálogo de formas de pago, así que la salida no se puede atribuir a ninguna. Revise el catálogo o registre la devolución sin sacar el dinero de la caja.");
            }
            if (formaEsCredito)
            {
                return No("La forma de CRÉDITO es deuda que se le otorgó al cliente, no dinero en la caja: elija la forma con la que se le entrega el dinero.");
            }

            return new Plan(true, m, true, idForma, saldo,
                $"Sale {N(m)} de la caja como devolución y se asienta el cargo en su estado de cuenta. "
                + $"Queda con {(saldo + m < 0m ? $"{N(-(saldo + m))} a favor" : "saldo en cero")}.");
        }

        /// <summary>Si la referencia es la de una devolución, sin importar
        /// mayúsculas ni espacios alrededor.</summary>
        public static bool EsDevolucion(string? referencia)
        {
            // The comparison trims and ignores case, so stored references with stray spaces or a
            // different case are still recognized.
            var r = (referencia ?? string.Empty).Trim();
            return string.Equals(r, ReferenciaCaja, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(r, ReferenciaFueraDeCaja, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Si la devolución sacó dinero de la caja: la que no, no tiene
        /// par de caja que revertir y cancelarla no mueve efectivo.</summary>
        public static bool SalioDeCaja(string? referencia)
            => string.Equals((referencia ?? string.Empty).Trim(), ReferenciaCaja,
                System.StringComparison.OrdinalIgnoreCase);

        /// <summary>La marca del abono que cancela una devolución, con el id del
        /// cargo.</summary>
        public static string ReferenciaCancelacion(long idMovimiento)
            => PrefijoCancelacion + idMovimiento.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Plans how to reverse a refund. The reversal is recorded as a new credit entry for the
        /// amount still outstanding, so repeated or partial cancellations never credit the customer
        /// twice.
        /// </summary>
        public static PlanCancelacion PlanearCancelacion(string? concepto, string? referencia,
            bool activo, decimal montoDevolucion, decimal yaCancelado,
            bool regresaACaja, int? idFormaPago, bool formaEsCredito,
            bool hayCatalogoFormas = true)
        {
            PlanCancelacion No(string motivo) => new(false, 0, regresaACaja, 0, motivo);

            // The row must match both the reference and the concept. Either one alone is not
            // enough.
            if (!EsDevolucion(referencia)
                || !string.Equals((concepto ?? string.Empty).Trim(), Concepto,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                return No("Ese renglón no es una devolución de saldo a favor. Seleccione en la lista el cargo con la referencia «DEVOLUCION SALDO A FAVOR».");
            }
            if (!activo)
            {
                return No("Esa devolución está cancelada en el estado de cuenta; no hay nada que revertir.");
            }

            // Lo que queda por revertir: lo ya cancelado no se vuelve a abonar.
            // El margen de un centavo arriba de cero es a propósito.
            var monto = decimal.Round(montoDevolucion - System.Math.Max(0m, yaCancelado),
                2, System.MidpointRounding.AwayFromZero);
            if (monto < 0.01m)
            {
                return No("Esa devolución ya se canceló. Cancelarla otra vez le abonaría al cliente dos veces el mismo dinero.");
            }

            if (!regresaACaja)
            {
                return new PlanCancelacion(true, monto, false, 0,
                    $"Se abona {N(monto)} a su estado de cuenta (vuelve a tenerlo a favor); no entra dinero a la caja.");
            }

            var idForma = idFormaPago ?? 0;
            if (idForma <= 0)
            {
                return No(hayCatalogoFormas
                    ? "Elija la forma de pago por la que regresa el dinero: el corte lleva la cuenta por forma, y sin ella el dinero entraría a la caja sin subir el esperado de ninguna."
                    : "No se pudo leer el catálogo de formas de pago. Revise el catálogo o registre la cancelación sin que el dinero entre a la caja.");
            }
            if (formaEsCredito)
            {
                return No("La forma de CRÉDITO es deuda que se le otorgó al cliente, no dinero en la caja: elija la forma con la que el dinero regresa.");
            }

            return new PlanCancelacion(true, monto, true, idForma,
                $"Entran {N(monto)} a la caja y se abonan a su estado de cuenta (vuelve a tenerlo a favor).");
        }

        public sealed class Plan
        {
            internal Plan(bool procede, decimal monto, bool saleDeCaja, int idFormaPago,
                decimal saldoAntes, string motivo)
            {
                Procede = procede;
                Monto = monto;
                SaleDeCaja = saleDeCaja;
                IdFormaPago = idFormaPago;
                SaldoAntes = saldoAntes;
                Motivo = motivo ?? string.Empty;
            }

            public bool Procede { get; }
            public decimal Monto { get; }

            /// <summary>False = fuera de caja: no hay efectivo, y el EstadoCuenta
            /// recibe una referencia distinta que el corte no debe contar.</summary>
            public bool SaleDeCaja { get; }
            public int IdFormaPago { get; }
            public decimal SaldoAntes { get; }

            /// <summary>
            /// A rejected plan leaves the balance unchanged, whatever value Monto holds.
            /// </summary>
            public decimal SaldoDespues => Procede ? SaldoAntes + Monto : SaldoAntes;
            /// <summary>
            /// The reference depends only on SaleDeCaja, even when the plan was rejected.
            /// </summary>
            public string Referencia =>
                SaleDeCaja ? ReferenciaCaja : ReferenciaFueraDeCaja;

            /// <summary>Qué pasa con el saldo del cliente, para decírselo tal
            /// cual al cajero antes de grabar.</summary>
            public string Motivo { get; }
        }

        public sealed class PlanCancelacion
        {
            internal PlanCancelacion(bool procede, decimal monto, bool regresaACaja,
                int idFormaPago, string motivo)
            {
                Procede = procede;
                Monto = monto;
                RegresaACaja = regresaACaja;
                IdFormaPago = idFormaPago;
                Motivo = motivo ?? string.Empty;
            }

            public bool Procede { get; }
            public decimal Monto { get; }
            public bool RegresaACaja { get; }
            public int IdFormaPago { get; }
            public string Motivo { get; }
        }
    }
}
