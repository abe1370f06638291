using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxriZo.Core.Cobranza;

namespace IxriZo.Core.Fiscal
{
    /// <summary>
    /// El plan contable de una factura hecha desde venta (CFDI directo o factura global): qué movimientos
    /// se asientan en CxC y cuánto entra en el turno de la caja. Es una regla PURA, sin base ni sistema
    /// fiscal.
    ///
    /// Hecha por <b>metodoPago PUE</b> (una sola exhibición) y con forma de pago real, la factura es
    /// de contado: se asientan <c>VentaContado | +total</c> y <c>PagoContado | total</c>, y el total
    /// entra a caja si nada lo impide.
    ///
    /// En cambio hecha por <b>metodoPago PPD</b> o con forma de pago "99 — Por definir", la factura es
    /// a CRÉDITO: no hubo dinero hoy, se asienta solo el cargo y a caja no entra nada.
    /// </summary>
    public static class FacturaDirectaPlan
    {
        /// <summary>Forma de pago de "Por definir" (catálogo SAT): no es un cobro, es una promesa.</summary>
        public const string FormaPorDefinir = "99";

        /// <summary>Método de pago SAT de una factura de una sola exhibición (pagada ya).</summary>
        public const string MetodoUnaSolaExhibicion = "PUE";

        /// <summary>Método de pago SAT de una factura a crédito: se paga después, con un complemento.</summary>
        public const string MetodoDiferido = "PPD";

        /// <summary>Tipo de movimiento con que se asienta la reversa en caja.</summary>
        public const string TipoReversa = "Retiro";

        /// <summary>Tipo de movimiento con que se asentaban antes las reversas.</summary>
        public const string TipoReversaAnterior = "Devuelto";

        /// <summary>Razón por la que una factura directa NO metió su dinero a la caja.</summary>
        public enum MotivoSinCaja
        {
            /// <summary>Entró a caja (<see cref="Plan.ACaja"/> mayor que cero).</summary>
            Ninguno,
            /// <summary>Factura a CRÉDITO (PPD o forma 99): da cara al complemento de pago.</summary>
            EsCredito,
            /// <summary>La caja no recibe el dinero de las facturas directas.</summary>
            Apagado,
            /// <summary>La factura no trae una forma de pago del catálogo con la que ligar el ingreso.</summary>
            SinFormaDelCatalogo,
            /// <summary>No hay un turno de caja abierto a la que ligar el ingreso.</summary>
            CajaCerrada,
            /// <summary>El ingreso de esta factura ya estaba registrado (reintento del despacho).</summary>
            YaRegistrado,
            /// <summary>La factura no tiene importe.</summary>
            SinImporte
        }

        /// <summary>Un movimiento a asentar en CxC.</summary>
        public readonly struct Asiento
        {
            public string Concepto { get; }
            public decimal Monto { get; }

            public Asiento(string concepto, decimal monto)
            {
                // A null concept becomes empty, so SaldoNeto never passes null to NuevoSaldo.
                Concepto = concepto ?? string.Empty;
                Monto = monto;
            }
        }

        /// <summary>El plan contable/de caja de una factura directa.</summary>
        public readonly struct Plan
        {
            public bool EsCredito { get; }
            public Asiento[] Asientos { get; }
            /// <summary>Lo que entra al turno de la caja.</summary>
            public decimal ACaja { get; }
            public MotivoSinCaja MotivoSinCaja { get; }

            public Plan(bool esCredito, Asiento[] asientos, decimal aCaja, MotivoSinCaja motivo)
            {
                EsCredito = esCredito;
                // A null array becomes empty, so SaldoNeto and callers can iterate without
                // checking.
                Asientos = asientos ?? Array.Empty<Asiento>();
                ACaja = aCaja;
                this.MotivoSinCaja = motivo;
            }
        }

        /// <summary>¿La factura es a CRÉDITO (da lugar a un complemento de pago)?
        ///
        /// Manda el método de pago: PPD es a crédito y PUE de contado. Sin un método reconocido,
        /// es a crédito solo si la forma de pago quedó por definir.</summary>
        public static bool EsCredito(string metodoPago, string formaPagoSat)
        {
            // The method is trimmed and uppercased, so " ppd " counts as PPD. The method decides
            // before the payment form, so PUE with form "99" is still cash.
            string metodo = (metodoPago ?? string.Empty).Trim().ToUpperInvariant();
            if (metodo == MetodoDiferido) return true;      // PPD: pago en parcialidades o diferido.
            if (metodo == MetodoUnaSolaExhibicion) return false;  // PUE: un solo pago, al contado.

            // Forma de pago «99 — Por definir».
            return string.Equals((formaPagoSat ?? string.Empty).Trim(), FormaPorDefinir,
                                  StringComparison.Ordinal);
        }

        /// <summary>Arma el plan contable/de caja de una factura directa.</summary>
        public static Plan Planear(decimal total,
                                    string metodoPago, string formaPagoSat,
                                    int idFormaCatalogo,
                                    bool entraACaja, bool hayTurnoAbierto, bool yaRegistrado)
        {
            // This check runs before the credit test, so a zero or negative total gives no entries
            // and EsCredito false even when the method is PPD.
            if (total <= 0m)
                return new Plan(false, Array.Empty<Asiento>(), 0m, MotivoSinCaja.SinImporte);

            // A credit invoice gets only the charge entry, so its balance stays open until a
            // payment complement arrives.
            if (EsCredito(metodoPago, formaPagoSat))
                return new Plan(true, new[] { new Asiento("Venta", total) },
                                 0m, MotivoSinCaja.EsCredito);

            // PUE con forma de pago real: el dinero está en caja.
            Asiento[] asientos = {
                new Asiento("VentaContado", total),
                new Asiento("PagoContado",  total)
            };

            // The checks run in a fixed order and only the first failing one is reported. With the
            // setting off and no open shift, the reason is Apagado, not CajaCerrada. Reordering
            // them changes which reason the user sees.
            MotivoSinCaja motivo = !entraACaja              ? MotivoSinCaja.Apagado
                                   : idFormaCatalogo <= 0    ? MotivoSinCaja.SinFormaDelCatalogo
                                   : !hayTurnoAbierto        ? MotivoSinCaja.CajaCerrada
                                   : yaRegistrado            ? MotivoSinCaja.YaRegistrado
                                   : MotivoSinCaja.Ninguno;

            // The VentaContado and PagoContado entries are returned whatever the reason. Only the
            // cash amount drops to zero, so a cash invoice is still booked when the drawer does
            // not receive the money.
            return new Plan(false, asientos, motivo == MotivoSinCaja.Ninguno ? total : 0m, motivo);
        }

        /// <summary>¿Cuánto deja la factura en la cuenta por cobrar una vez asentada?</summary>
        public static decimal SaldoNeto(Plan plan)
        {
            // The balance starts at zero and applies each entry in order through NuevoSaldo. The
            // result therefore depends on the order in which Planear builds the entries.
            decimal saldo = 0m;
            foreach (Asiento a in plan.Asientos)
                saldo = CobranzaSaldoCalculo.NuevoSaldo(saldo, a.Concepto, a.Monto);
            return saldo;
        }

        /// <summary>Lo que la caja recibió a nombre de una factura en una forma de pago.</summary>
        /// <param name="Ingreso">Positivo: lo que entró al cajón.</param>
        /// <param name="Devuelto">Positivo: lo que ya se ha sacado a nombre de esa misma factura.</param>
        public readonly record struct IngresoEnCaja(int IdFormaPago, string NombreForma, decimal Ingreso, decimal Devuelto);

        /// <summary>Una devolución que habrá que asentar en caja para dejar parejo el ingreso.</summary>
        /// <param name="Monto">Positivo. El turno destino se elige aparte
        /// (<see cref="ElegirTurnoDevolucion"/>).</param>
        public readonly record struct DevolucionEnCaja(int IdFormaPago, string NombreForma, decimal Monto);

        /// <summary>Qué decidió la regla pura sobre la devolución en caja, SIN hablar con la base.</summary>
        public sealed class Reversa
        {
            public Reversa(IReadOnlyList<DevolucionEnCaja> devoluciones,
                            IReadOnlyList<string> omitidos)
            {
                // The lists are stored as given. PlanearReversa always passes new lists that it
                // does not keep.
                Devoluciones = devoluciones;
                Omitidos = omitidos;
            }

            /// <summary>Devoluciones a asentar, una por forma de pago en la que la factura
            /// cobró algo.</summary>
            public IReadOnlyList<DevolucionEnCaja> Devoluciones { get; }

            /// <summary>Lo que NO se devuelve y por qué.</summary>
            public IReadOnlyList<string> Omitidos { get; }

            /// <summary>Cuánto sale de caja en total (la suma de las devoluciones).</summary>
            public decimal Total => Devoluciones.Sum(d => d.Monto);
        }

        /// <summary>Contra qué turno asentar una devolución.</summary>
        public enum TurnoDevolucion
        {
            /// <summary>En el turno ORIGINAL donde entró el dinero, que sigue abierto.</summary>
            DondeEntro,
            /// <summary>En el turno de quien cancela, si el original ya cerró:
            /// <see cref="DestinoDevolucion.Nota"/> dice de qué caja salió el original cuando es otra.</summary>
            QuienCancela,
            /// <summary>No hay turno abierto; <see cref="DestinoDevolucion.Motivo"/> explica por qué.</summary>
            SinTurno
        }

        /// <summary>El turno de la caja sobre el que se puede colgar algo.</summary>
        public readonly record struct TurnoDeCaja(int IdApertura, int IdTienda, int? IdCaja);

        /// <summary>El veredicto de la regla pura: a qué turno se asienta, la nota contable cuando
        /// el dinero salió de otra caja y el motivo cuando no hay turno.</summary>
        /// <param name="Motivo">Por qué no hay a qué turno ligarla (de <see cref="TurnoDevolucion.SinTurno"/>).</param>
        public readonly record struct DestinoDevolucion(TurnoDevolucion Donde, TurnoDeCaja? Turno, string Nota, string Motivo);

        /// <summary>Planea la reversa en caja. <c>asentado</c>: por cada
        /// forma de pago en que entró la factura, el monto que ENTRÓ y el que ya se le había
        /// sacado.
        ///
        /// Las formas con neto en cero o menos se omiten sin más. Lo que entró sin forma de
        /// pago no se devuelve y se reporta como omitido.</summary>
        public static Reversa PlanearReversa(IEnumerable<IngresoEnCaja> asentado)
        {
            var devoluciones = new List<DevolucionEnCaja>();
            var omitidos = new List<string>();
            // The sorted dictionary returns refunds by ascending IdFormaPago, so the output order
            // does not depend on the input order. Keys of zero or less come first.
            var netosPorForma = new SortedDictionary<int, (string Nombre, decimal Ingreso, decimal Devuelto)>();

            // A null input is treated as empty and gives a plan with no refunds and nothing
            // omitted.
            foreach (var e in asentado ?? Array.Empty<IngresoEnCaja>())
            {
                // When the key is missing, the tuple keeps its default: a null name and zero
                // amounts. That is why the name is checked for blank and not for null.
                netosPorForma.TryGetValue(e.IdFormaPago, out var acumulado);
                // The first non-blank name seen for a form is kept, and later names for the same
                // form are ignored.
                string nombre = string.IsNullOrWhiteSpace(acumulado.Nombre)
                    ? (e.NombreForma ?? string.Empty).Trim() : acumulado.Nombre;
                netosPorForma[e.IdFormaPago] = (nombre, acumulado.Ingreso + e.Ingreso, acumulado.Devuelto + e.Devuelto);
            }

            foreach (var par in netosPorForma)
            {
                // Amounts are summed per form first and rounded once. For example, an income of
                // 100.005 with 0 returned gives 100.01.
                decimal netoAlPagador = Math.Round(par.Value.Ingreso - par.Value.Devuelto, 2, MidpointRounding.AwayFromZero);
                // A net of zero means the amount was already refunded. A negative net, where more
                // was taken out than came in, is skipped without any note.
                if (netoAlPagador <= 0m) continue;                 // ya reversado, o nunca entró.

                // Money with no payment form is only reported, never refunded, so Reversa.Total
                // leaves it out.
                if (par.Key <= 0)
                {
                    omitidos.Add($"{netoAlPagador:N2} entraron sin forma de pago: no se pueden " +
                                 "devolver sin saber de qué cuenta salen; regístrelo a mano como " +
                                 "un retiro de caja con su forma.");
                    continue;
                }
                devoluciones.Add(new DevolucionEnCaja(par.Key, par.Value.Nombre, netoAlPagador));
            }

            return new Reversa(devoluciones, omitidos);
        }

        /// <summary>Decide a qué turno se asienta la devolución. Manda el turno DONDE ENTRÓ el
        /// dinero si sigue abierto; si no, el de quien cancela; si tampoco lo hay, queda
        /// «SIN TURNO» con su motivo.</summary>
        public static DestinoDevolucion ElegirTurnoDevolucion(TurnoDeCaja? origen, bool origenAbierto,
                                                                 TurnoDeCaja? quienCancela)
        {
            // origenAbierto counts only when there is an origin shift. With no origin, the choice
            // falls through to the canceller's shift.
            if (origen.HasValue && origenAbierto)
                return new DestinoDevolucion(TurnoDevolucion.DondeEntro, origen, string.Empty, string.Empty);

            if (quienCancela.HasValue)
            {
                // Both the store and the register must match for the refund to stay in the same
                // till. Two null IdCaja values compare equal, so the same store with no register
                // counts as the same till.
                bool otraCaja = origen.HasValue && (origen.Value.IdTienda != quienCancela.Value.IdTienda
                    || origen.Value.IdCaja != quienCancela.Value.IdCaja);
                string nota = otraCaja
                    ? $"cobrada en la caja {origen.Value.IdCaja?.ToString(CultureInfo.InvariantCulture) ?? "?"}, cuyo turno ya cerró"
                    : string.Empty;
                return new DestinoDevolucion(TurnoDevolucion.QuienCancela, quienCancela, nota, string.Empty);
            }

            // With no origin, the reason leaves out the register because there is none to name.
            string porOrigen = origen.HasValue
                ? $"el turno donde se cobró (caja {origen.Value.IdCaja?.ToString(CultureInfo.InvariantCulture) ?? "?"}) ya cerró y no hay caja abierta a la que devolverlo"
                : "no hay caja abierta a la que devolverlo";
            // No shift is returned here. The reason text is the only thing the caller gets to
            // explain the refund.
            return new DestinoDevolucion(TurnoDevolucion.SinTurno, null, string.Empty, porOrigen);
        }

        /// <summary>Texto corto y entendible del por qué no se metió a caja.</summary>
        public static string Describir(MotivoSinCaja m)
        {
            // Ninguno and any value outside the enum give an empty string, so callers can show the
            // text only when it is not empty.
            return m switch
            {
                MotivoSinCaja.EsCredito            => "la factura es a crédito: el dinero entrará con su complemento de pago",
                MotivoSinCaja.Apagado              => "la caja no recibe el dinero de las facturas directas (configuración apagada)",
                MotivoSinCaja.SinFormaDelCatalogo  => "la factura no trae una forma de pago del catálogo con la que ligar el ingreso",
                MotivoSinCaja.CajaCerrada          => "la caja está CERRADA, así que el ingreso no se pudo colgar de ningún turno",
                MotivoSinCaja.YaRegistrado         => "el ingreso de esta factura ya estaba registrado",
                MotivoSinCaja.SinImporte           => "la factura no tiene importe",
                _                                  => string.Empty
            };
        }
    }
}
