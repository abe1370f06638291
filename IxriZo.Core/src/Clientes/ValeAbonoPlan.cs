using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Clientes
{
    /// <summary>Los otros tipos con que está marcada una forma de pago que se trata como
    /// abono con vale/monedero: <c>true</c> = la forma también está marcada así.</summary>
    public readonly record struct CasillasConVale(
        bool EsEfectivo = false,
        bool EsTarjeta = false,
        bool EsTransferencia = false,
        bool EsCheque = false,
        bool CreditoClientes = false,
        bool CreditoProveedores = false,
        bool EsLanvevikEjad = false,
        bool PorPuntos = false,
        bool EsAplicacionAnticipo = false,
        bool EsHabitacion = false);

    /// <summary>
    /// Reglas del abono con vale / monedero (marca «Tratar esta forma como abono con
    /// vale/monedero») SIN la capa de datos.
    ///
    /// <b>Qué hace el vale:</b> el cliente viene a pagar su cuenta y trae un vale de
    /// devolución o un monedero. El vale <b>no da cambio ni deja saldo a favor</b>: no
    /// se puede aplicar más de lo que hay por pagar.
    ///
    /// <para>Esta clase no toca BD: solo decide.</para>
    /// </summary>
    public static class ValeAbonoPlan
    {
        /// <summary>Cómo le dice la UI a la forma de pago que entrega el vale, para
        /// agruparlas («Vale de devolución / monedero», no dos casillas sueltas). Lo que
        /// cuenta es la marca <c>consistcomoabonovalemonedero</c>; este nombre es la
        /// etiqueta que se ve.</summary>
        public const string NombreCasilla = "Vale de devolución / monedero";

        /// <summary>
        /// Fixed to es-MX so amounts look the same whatever culture the process runs under.
        /// </summary>
        private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

        /// <summary>
        /// With N2 under es-MX, 1234.5 shows as "$1,234.50".
        /// </summary>
        public static string Pesos(decimal v) => "$" + v.ToString("N2", Mx);
        /// <summary>
        /// Rounds half away from zero, so 2.345 becomes 2.35, where the default banker's rounding
        /// would give 2.34. All amounts compared in this class pass through here first.
        /// </summary>
        public static decimal Redondear(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Si UNA MISMA forma de pago es a la vez una forma que entrega un vale y otro
        /// tipo de pago, regresa el motivo para frenar; <c>null</c> si no hay conflicto.
        /// </summary>
        public static string MotivoCasillasConVale(CasillasConVale c)
        {
            // The names are collected in a fixed order, so the message always lists them the same
            // way whatever the flags are.
            var quedo = new List<string>();
            if (c.EsEfectivo) quedo.Add("efectivo");
            if (c.EsTarjeta) quedo.Add("tarjeta");
            if (c.EsTransferencia) quedo.Add("transferencia");
            if (c.EsCheque) quedo.Add("cheque");
            if (c.CreditoClientes) quedo.Add("crédito a clientes");
            if (c.CreditoProveedores) quedo.Add("crédito a proveedores");
            if (c.EsLanvevikEjad) quedo.Add("Lanvevik Ejad");
            if (c.PorPuntos) quedo.Add("pago con puntos");
            if (c.EsAplicacionAnticipo) quedo.Add("aplicación de anticipos");
            if (c.EsHabitacion) quedo.Add("cargo a habitación");
            if (quedo.Count == 0) return null;

            // One flag gives "efectivo". Three give "efectivo, tarjeta ni cheque": commas, then
            // "ni" before the last one.
            string otras = quedo.Count == 1
                ? quedo[0]
                : string.Join(", ", quedo.Take(quedo.Count - 1)) + " ni " + quedo[quedo.Count - 1];
            return $"Una forma «{NombreCasilla}» no puede ser también {otras}.\n\n"
                + "Con esta forma se paga con el saldo de un vale de devolución o de un monedero: no entra "
                + "dinero al cajón ni al banco y el saldo se descuenta del vale. Si además se marca como "
                + "efectivo, el corte exige ese importe en el arqueo y la caja cierra con faltante; como "
                + "crédito o cargo a habitación, la contabilidad lo registra como deuda.\n\n"
                + "Desmarque las otras casillas en esta forma de pago.";
        }
        /// <summary>El motivo por el que el vale tecleado no se puede usar para pagar, o
        /// <c>null</c> si se puede.</summary>
        public static string MotivoNoUsable(ValeLeido? vale, string folioTecleado)
        {
            // An empty or blank folio is checked before the lookup result, so a missing folio
            // never gets reported as a folio that does not exist.
            string tecleado = (folioTecleado ?? string.Empty).Trim();
            if (tecleado.Length == 0)
                return "Teclee el folio del vale (el de su ticket de devolución) o el código del monedero.";
            // A null vale means the lookup found nothing for this folio.
            if (!(vale is { } v))
                return $"No existe un vale o monedero con el folio «{tecleado}». "
                     + "Revise el folio impreso en el ticket de devolución.";
            if (!v.Activo)
                return $"El vale {v.Codigo} está desactivado: no se puede usar para pagar.";
            // Zero or negative balance both count as used up.
            if (v.Saldo <= 0m) return $"El vale {v.Codigo} ya no tiene saldo.";
            return null;
        }

        /// <summary>
        /// Lo que conviene aplicar del vale para liquidar lo que falta, redondeado:
        /// el saldo completo del vale y la deuda de la cuenta, lo que llegue primero.
        ///
        /// <para>No aplica <see cref="MotivoNoUsable"/>: un vale sin saldo no propone nada.</para>
        /// </summary>
        public static decimal Propuesto(decimal saldoVale, decimal porPagar)
            => Redondear(Math.Max(0m, Math.Min(saldoVale, porPagar)));
        /// <summary>
        /// The checks run in order and stop at the first failure. Usability comes first, then the
        /// debt, then the amount. A rejected result always carries 0 as its amount.
        /// </summary>
        public static ValeAbonoResultado Validar(ValeLeido? vale, string folioTecleado, decimal monto, decimal porPagar)
        {
            string motivo = MotivoNoUsable(vale, folioTecleado);
            if (motivo != null) return new ValeAbonoResultado(false, 0m, motivo);
            ValeLeido v = vale!.Value;

            // If nothing is owed, any amount would become change or credit, so this is rejected
            // before the captured amount is looked at.
            if (porPagar <= 0m)
                return new ValeAbonoResultado(false, 0m,
                    "No hay nada por pagar: el vale no da cambio ni deja saldo a favor en la cuenta.");

            // The amount is rounded before the limit checks, so 100.005 is compared as 100.01. The
            // rounded value is also the one returned.
            decimal m = Redondear(monto);
            if (m <= 0m)
                return new ValeAbonoResultado(false, 0m, "Capture el importe que se aplica del vale.");
            // The amount may equal the balance or the debt exactly; only going above either one is
            // rejected.
            if (m > v.Saldo)
                return new ValeAbonoResultado(false, 0m,
                    $"El vale {v.Codigo} tiene {Pesos(v.Saldo)}: no se pueden aplicar {Pesos(m)}.");
            if (m > porPagar)
                return new ValeAbonoResultado(false, 0m,
                    $"Lo que hay por pagar es {Pesos(porPagar)}: el vale no da cambio ni deja saldo a favor, así que se "
                    + $"aplican {Pesos(porPagar)} como máximo.");

            // monto = el de la casilla, redondeado (lo que lanza el abono y descuenta el saldo).
            return new ValeAbonoResultado(true, m, string.Empty);
        }

        /// <summary>Reparte <paramref name="monto"/> entre los importes en su orden,
        /// recortando cada uno para que la suma nunca pase de lo que hay por pagar.
        ///
        /// <para>Regresa la lista completa, en el mismo orden que los importes recibidos.</para>
        /// </summary>
        public static IReadOnlyList<decimal> Recortar(IReadOnlyList<decimal> importes, decimal monto)
        {
            // A null list gives an empty result rather than an exception.
            var salida = new decimal[importes?.Count ?? 0];
            // A negative total counts as 0, so every item comes out as 0.
            decimal resto = Redondear(Math.Max(0m, monto));
            for (int i = 0; i < salida.Length; i++)
            {
                // Negative amounts count as 0. Items are filled in order until the total runs out.
                // For example, amounts [50, 80, 20] with 100 give [50, 50, 0].
                decimal m = Math.Min(Redondear(Math.Max(0m, importes[i])), resto);
                salida[i] = m;
                resto -= m;
            }
            return salida;
        }

        /// <summary>Lo que quedó en el estado de cuenta respecto de lo que aplica el vale:
        /// <c>null</c> si el saldo tras el abono no queda negativo, o el mensaje cuando el
        /// vale dejaría saldo a favor, con lo que como máximo se puede aplicar.</summary>
        public static string MotivoSaldoAFavor(decimal saldoTrasAbono, decimal montoVale)
        {
            // Zero counts as fully paid with no credit left over.
            if (saldoTrasAbono >= 0m) return null;
            // This is the most the vale can cover. With -30 left after the payment and a 100 vale,
            // 70 may be applied. The result never goes below 0.
            decimal aplicable = Redondear(Math.Max(0m, saldoTrasAbono + montoVale));
            return $"El cliente debe {Pesos(aplicable)} en su estado de cuenta: el vale no puede pagar {Pesos(montoVale)}, porque "
                 + "le dejaría saldo a favor. Aplique del vale como máximo lo que debe.";
        }

        /// <summary>Los abonos pagados con una forma de vale (<see cref="AbonoConFormaDeVale"/>)
        /// cuyo importe no quedó cubierto por los consumos ligados al vale, con lo que
        /// falta por descontar de cada uno.</summary>
        public static IReadOnlyList<AbonoSinDescontar> SinDescontar(
            IEnumerable<AbonoConFormaDeVale> abonos,
            IEnumerable<ConsumoLigado> consumos)
        {
            // Sales with a linked consumption are left out. So are amounts that round to 0. A
            // repeated movement id keeps only its first row. Id order sets the order in which
            // consumptions are spread.
            var propios = (abonos ?? Array.Empty<AbonoConFormaDeVale>())
                .Where(a => !a.VentaConConsumo && Redondear(a.Monto) > 0m)
                .GroupBy(a => a.IdMovimiento)
                .Select(g => g.First())
                .OrderBy(a => a.IdMovimiento)
                .ToList();

            // Lo que el abono entregó menos lo que se descontó por otro camino.
            // Por movimiento, no por importe.
            var resta = propios.ToDictionary(a => a.IdMovimiento, a => Redondear(a.Monto));
            var porId = propios.ToDictionary(a => a.IdMovimiento);

            // Consumptions are handled in order of movement id, so earlier payments are reduced
            // first.
            foreach (var c in (consumos ?? Array.Empty<ConsumoLigado>())
                         .OrderBy(c => c.IdMovimientoCliente))
            {
                // A consumption linked to a movement that is not one of these payments is ignored.
                if (!porId.TryGetValue(c.IdMovimientoCliente, out AbonoConFormaDeVale a)) continue;
                decimal le = Redondear(Math.Abs(c.Monto));
                // Se resta a los abonos del mismo cliente y forma de pago, desde el
                // movimiento del consumo en adelante.
                foreach (AbonoConFormaDeVale cand in propios)
                {
                    // Whatever is left of the consumption after all matching payments is dropped.
                    if (le <= 0m) break;
                    // Only later payments with the same client and payment form are reduced. For
                    // example, payments 1:100 and 2:50 plus a consumption of 120 on 1 leave 1:0
                    // and 2:30.
                    if (cand.IdMovimiento < a.IdMovimiento || cand.IdCliente != a.IdCliente
                        || cand.IdFormaPago != a.IdFormaPago) continue;
                    decimal bajado = Math.Min(resta[cand.IdMovimiento], le);
                    resta[cand.IdMovimiento] = Redondear(resta[cand.IdMovimiento] - bajado);
                    le = Redondear(le - bajado);
                }
            }

            // Fully covered payments are left out; the rest keep id order.
            return propios.Where(a => resta[a.IdMovimiento] > 0m)
                .Select(a => new AbonoSinDescontar(
                    a.IdMovimiento, a.IdCliente, Redondear(a.Monto), resta[a.IdMovimiento]))
                .ToList();
        }

        /// <summary>
        /// Resumen de los pagos del desglose que quedaron con una forma marcada como abono
        /// con vale/monedero (<c>null</c> si ninguno). Va antes de timbrar con
        /// complemento: ese timbrado no descuenta el vale, así que la deuda bajaría
        /// mientras el vale conserva su saldo completo. Recibe el número y la
        /// descripción de la forma de cada uno de esos pagos.
        /// </summary>
        public static string MotivoComplementoConVale(IEnumerable<(int Numero, string Descripcion)> pagosConVale)
        {
            // Sorted by payment number so the message lists payments in order, whatever order they
            // arrive in.
            var lista = (pagosConVale ?? Array.Empty<(int, string)>()).OrderBy(p => p.Numero).ToList();
            if (lista.Count == 0) return null;

            string pagos = string.Join(", ",
                lista.Select(p => $"el pago {p.Numero} («{(string.IsNullOrWhiteSpace(p.Descripcion) ? "sin nombre" : p.Descripcion.Trim())}»)"));

            return $"No se puede timbrar: {pagos} se capturó con una forma marcada como «{NombreCasilla}». El complemento de pago "
                 + "no descuenta el vale, así que la deuda bajaría y el vale conservaría su saldo. Elija la forma con que el cliente entregó el dinero; si lo que regresó fue mercancía de esa factura, emita una nota de crédito.";
        }
    }
}
