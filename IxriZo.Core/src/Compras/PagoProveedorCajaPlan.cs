using System;
using System.Collections.Generic;

namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Decisión PURA (sin base de datos ni UI) de si un movimiento de proveedor representa dinero que salió del CAJÓN y que
    /// merece un movimiento de caja, o si solo ajusta su cuenta.
    /// </summary>
    public static class PagoProveedorCajaPlan
    {
        /// <summary>
        /// Origen del movimiento de caja de un pago a proveedor.
        /// </summary>
        public const string OrigenDocumento = "PagoAProveedor";

        /// <summary>
        /// Origen con el que se registraban los pagos a proveedor anteriormente.
        /// </summary>
        public const string OrigenDocumentoLegado = "PagoProveedor";

        /// <summary>Concepto de <c>MovimientosProveedores</c> que representa un pago entregado.</summary>
        public const string ConceptoPago = "Pago";

        public const string TipoRetiro = "Retiro";
        public const string TipoIncremento = "Incremento";

        /// <summary>
        /// Decide el plan para un movimiento recién capturado.
        /// </summary>
        /// <param name="concepto">Concepto del movimiento (<c>tipo_movimiento</c>).</param>
        /// <param name="monto">Importe.</param>
        /// <param name="idFormaPago">Forma de pago elegida en la captura; null o 0 = no se eligió ninguna.</param>
        /// <param name="descuentaCaja">
        /// Indica si la caja donde se capturó descuenta del cajón lo que se paga a proveedores.
        /// </param>
        /// <param name="formaAplicaRetiros">
        /// Indica si la forma de pago elegida tiene marcada la casilla «Aplica retiros e incrementos».
        /// </param>
        /// <param name="hayCatalogoFormas">
        /// Solo decide el texto del motivo cuando el pago no trae forma de pago: si es false, el motivo indica que no se
        /// pudo leer el catálogo de formas de pago.
        /// </param>
        public static Plan Planear(
            string concepto,
            decimal monto,
            int? idFormaPago,
            bool descuentaCaja,
            bool formaAplicaRetiros,
            bool hayCatalogoFormas = true)
        {
            // The caja setting is checked before anything else, so a caja that does not deduct
            // supplier payments gets that reason even when the concept or amount is also unusable.
            if (!descuentaCaja)
            {
                return Plan.No(
                    "Esta caja no descuenta del cajón lo que se paga a proveedores (" + CasillaComprasCaja.RutaConCasilla + "). " +
                    "El pago quedó asentado en la cuenta del proveedor y no se tocó la caja.");
            }

            // A null concept is treated as empty, and surrounding spaces are trimmed, so " pago "
            // still matches the Pago concept in any casing.
            var c = (concepto ?? string.Empty).Trim();
            if (c.Length == 0)
            {
                return Plan.No("El movimiento no trae concepto: no se puede saber si es dinero entregado.");
            }

            // Solo un PAGO saca dinero del cajón; los demás conceptos ajustan el saldo del proveedor.
            if (!c.Equals(ConceptoPago, StringComparison.OrdinalIgnoreCase))
            {
                return Plan.No(
                    "«" + c + "» ajusta el saldo del proveedor, no es dinero que haya salido del cajón.");
            }

            // Zero or negative amounts never produce a cash movement, so a plan that posts always
            // carries a positive Monto.
            if (monto <= 0m)
            {
                return Plan.No("El importe es cero o negativo: no hay dinero que sacar de la caja.");
            }

            // Null and zero both mean no payment form was chosen; negative ids are rejected the
            // same way.
            var idForma = idFormaPago.GetValueOrDefault();
            if (idForma <= 0)
            {
                return Plan.No(hayCatalogoFormas
                    ? ("El pago se capturó SIN forma de pago. Sin ella el corte lo clasifica como «SIN FORMA», que a propósito " +
                       "no cuenta como efectivo: el dinero saldría del cajón sin bajar el esperado de ninguna cuenta.")
                    : ("No se pudo leer el catálogo de formas de pago, así que el movimiento de caja no se puede atribuir " +
                       "a ninguna. Revise el catálogo y capture el retiro a mano."));
            }

            // Sin la casilla «Aplica retiros e incrementos», la forma de pago no puede llevar un retiro de caja.
            if (!formaAplicaRetiros)
            {
                return Plan.No(
                    "La forma de pago elegida no tiene marcada la casilla «Aplica retiros e incrementos» en el catálogo, " +
                    "así que no puede llevar un retiro de caja.");
            }

            // Only this path posts: the caja deducts, the concept is Pago, the amount is positive,
            // a form id is set and that form allows withdrawals.
            return Plan.Si(monto, idForma);
        }

        /// <summary>
        /// Lo que queda por devolver: la suma de los retiros menos la de los incrementos, redondeada a centavos y nunca
        /// negativa. Los montos cero o negativos y los tipos desconocidos no cuentan.
        /// </summary>
        /// <param name="asentado">Tipo de cada apunte (<c>tipo_movimiento</c>) y su monto, en el orden que se quiera.</param>
        public static decimal PorDevolver(IEnumerable<(string Tipo, decimal Monto)> asentado)
        {
            // A null sequence counts as nothing to return rather than throwing.
            if (asentado == null) return 0m;
            decimal retiros = 0m, incrementos = 0m;
            foreach (var (tipo, monto) in asentado)
            {
                // Non-positive amounts are skipped before the type is looked at, so a negative
                // Retiro cannot lower the withdrawals total.
                if (monto <= 0m) continue;
                if (string.Equals(tipo, TipoRetiro, StringComparison.OrdinalIgnoreCase)) retiros += monto;
                else if (string.Equals(tipo, TipoIncremento, StringComparison.OrdinalIgnoreCase)) incrementos += monto;
            }
            // The difference is rounded before clamping, so 100.005 in withdrawals against 0 in
            // increments gives 100.01, while 50 in withdrawals against 80 in increments gives 0,
            // not -30.
            return Math.Max(0m, Math.Round(retiros - incrementos, 2, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Lo que el movimiento recién capturado resuelve hacia el cajón.
        /// </summary>
        public sealed class Plan
        {
            private Plan(bool asienta, decimal monto, int idFormaPago, string motivo)
            {
                Asienta = asienta;
                Monto = monto;
                IdFormaPago = idFormaPago;
                // Motivo is never null, so callers can show it without a null check.
                Motivo = motivo ?? string.Empty;
            }

            /// <summary>¿El handler debe escribir el movimiento de caja de este pago?</summary>
            public bool Asienta { get; }

            /// <summary>Tipo de movimiento de caja (solo cuando <see cref="Asienta"/>).</summary>
            public string TipoMovimiento => Asienta ? TipoRetiro : string.Empty;

            /// <summary>Origen del documento del movimiento de caja (solo cuando <see cref="Asienta"/>).</summary>
            public string OrigenDocumento => Asienta ? PagoProveedorCajaPlan.OrigenDocumento : string.Empty;

            public decimal Monto { get; }
            public int IdFormaPago { get; }

            /// <summary>
            /// Se exige caja abierta cuando el plan asienta el movimiento de caja.
            /// </summary>
            public bool ExigeCajaAbierta => Asienta;

            /// <summary>Por qué no se asienta (solo cuando <see cref="Asienta"/> es false).</summary>
            public string Motivo { get; }

            /// <summary>
            /// A refusal carries amount 0 and form 0, so Monto and IdFormaPago only mean something
            /// when Asienta is true.
            /// </summary>
            internal static Plan No(string motivo) => new Plan(false, 0m, 0, motivo);
            internal static Plan Si(decimal monto, int idFormaPago) => new Plan(true, monto, idFormaPago, string.Empty);
        }
    }
}
