using System;
using System.Globalization;

namespace IxriZo.Core.Contabilidad
{
    /// <summary>Una devolución de saldo a favor (o su cancelación) lista para contabilizar.</summary>
    public sealed record DevolucionSaldoContable(long IdMovimiento, DateTime Fecha, decimal Importe, bool EsCancelacion,
        Cobro? Cobro, int? IdTienda = null, int? IdCaja = null);

    /// <summary>
    /// Devolución y CANCELACIÓN de saldo a favor: quitarle dinero al monedero
    /// del cliente, o regresárselo. La parte del cliente va contra la cuenta
    /// de Clientes, y lo demás es la salida del dinero por la cuenta del cobro.
    /// </summary>
    public static class PolizaDevolucionSaldoPlan
    {
        /// <summary>
        /// Concepto de la póliza de la devolución.
        /// </summary>
        public const string Concepto = "Devolución de saldo a favor";
        /// <summary>
        /// Used instead of Concepto when EsCancelacion is set, so a cancellation is told apart in
        /// the list.
        /// </summary>
        public const string ConceptoCancelacion = "Cancelación de devolución de saldo a favor";

        /// <summary>
        /// Reconoce una devolución del monedero POR SU CONCEPTO: un
        /// «OtrosCargos» cuya referencia es la de una devolución.
        /// </summary>
        public static bool EsDevolucion(string concepto, string referencia)
        {
            // The concept must equal "OtrosCargos" exactly, case and all, after trimming; only the
            // reference check is delegated.
            return string.Equals((concepto ?? "").Trim(), "OtrosCargos", StringComparison.Ordinal)
                && IxriZo.Core.Cobranza.DevolucionSaldoFavorPlan.EsDevolucion(referencia);
        }

        /// <summary>
        /// Si este «OtrosAbonos» CANCELA una devolución (texto fijo + el
        /// folio), el folio cancelado; si no, null.
        /// </summary>
        public static long? DevolucionQueCancela(string concepto, string referencia)
        {
            // The concept match is case-sensitive, while the marker below is matched ignoring
            // case.
            if (!string.Equals((concepto ?? "").Trim(), "OtrosAbonos", StringComparison.Ordinal))
                return null;
            string r = (referencia ?? "").Trim();
            // Trimming drops the marker's trailing space, so "...SALDO 42" and "...SALDO42" both
            // give 42.
            string marca = "CANCELA DEVOLUCION SALDO ".Trim();
            if (!r.StartsWith(marca, StringComparison.OrdinalIgnoreCase))
                return null;
            string n = r.Substring(marca.Length).Trim();
            // NumberStyles.None rejects signs, separators and inner spaces; zero or anything
            // beyond long range yields null.
            return long.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out long f) && f > 0
                ? f : (long?)null;
        }

        /// <summary>
        /// El saldo a favor solo se devuelve de estas maneras; todo lo demás
        /// se captura a mano.
        /// </summary>
        public static bool DestinoAdmitido(DestinoCobro d) =>
            d == DestinoCobro.CajaEfectivo || d == DestinoCobro.CajaTarjeta
            || d == DestinoCobro.Bancos || d == DestinoCobro.MonederoClientes;

        public static PlanPolizaIngresos Construir(DevolucionSaldoContable d, CuentasIngresos cuentas,
            string cuentaClientes)
        {
            var vacio = Array.Empty<PartidaIngreso>();
            // Every rejection returns an empty plan with zero totals and the message as its
            // reason.
            PlanPolizaIngresos Falla(string m) => new PlanPolizaIngresos(vacio, 0, 0,
                Array.Empty<int>(), Array.Empty<DescarteIngreso>(), m);
            if (d == null) return Falla("No se recibió el movimiento.");
            // The id is later cast to int, so values above int.MaxValue are rejected here rather
            // than wrapping.
            if (d.IdMovimiento <= 0 || d.IdMovimiento > int.MaxValue)
                return Falla("El número del movimiento no cabe en el libro de pólizas; capture su póliza a mano.");
            if (cuentas == null) return Falla("No se recibió el catálogo de cuentas.");
            if (string.IsNullOrWhiteSpace(cuentaClientes))
                return Falla("Falta la cuenta contable de CLIENTES (donde está el saldo a favor). Captúrela en el catálogo.");
            string op = d.EsCancelacion ? "La cancelación de la devolución" : "La devolución del saldo a favor";
            // With no payment there is no money-side account to post against, so the entry has to
            // be entered by hand.
            if (d.Cobro is not { } cobro)
                return Falla(op + " se registró FUERA de caja y no dice por dónde "
                    + (d.EsCancelacion ? "regresó" : "salió") + " el dinero: capture su póliza a mano "
                    + "(Clientes contra el banco o la cuenta que corresponda).");
            // Checked before DestinoAdmitido so an unmarked payment method gets its own message on
            // how to fix the catalogue.
            if (cobro.Destino == DestinoCobro.SinNaturaleza)
                return Falla("La forma de pago «" + cobro.FormaPago + "» no declara su naturaleza (efectivo, tarjeta, transferencia…). "
                    + "Márquela en Catálogos → Formas de pago.");
            if (!DestinoAdmitido(cobro.Destino))
                return Falla("La forma de pago «" + cobro.FormaPago + "» no es dinero: un saldo a favor solo se devuelve en "
                    + "efectivo, por transferencia, a la tarjeta o al monedero. Capture su póliza a mano.");
            // The last flag is true for a refund and false for its cancellation, which decides
            // which way the customer's money moves.
            return PolizaPasivoClientePlan.Construir(
                new DineroCliente((int)d.IdMovimiento, d.Fecha, d.IdTienda, d.IdCaja, d.Importe, cobro, !d.EsCancelacion),
                cuentas, cuentaClientes, d.EsCancelacion ? ConceptoCancelacion : Concepto);
        }

        /// <summary>
        /// El folio de la póliza de la devolución: <c>DSF-idMovimiento</c>,
        /// y <c>CDSF-idMovimiento</c> de su cancelación.
        /// </summary>
        public static string Folio(long idMovimiento)
        {
            // Invariant culture keeps the id's digits free of locale formatting, e.g. 1500 gives
            // "DSF-1500".
            return "DSF-" + idMovimiento.ToString(CultureInfo.InvariantCulture);
        }

        public static string FolioCancelacion(long idMovimiento)
        {
            return "CDSF-" + idMovimiento.ToString(CultureInfo.InvariantCulture);
        }
    }
}
