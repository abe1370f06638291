using System.Collections.Generic;

namespace IxriZo.Core.Compras
{
    /// <summary>Una forma de pago registrada en una compra, tal como se captura en la pantalla.</summary>
    public sealed class PagoCompra
    {
        /// <summary>
        /// Identifies the payment method; the other fields are copied as captured on screen.
        /// </summary>
        public int IdFormaPago { get; init; }

        /// <summary>Nombre visible de la forma de pago.</summary>
        public string NombreForma { get; init; } = System.String.Empty;

        /// <summary>
        /// The amount paid with this method for the purchase.
        /// </summary>
        public decimal Monto { get; init; }

        /// <summary>Si la forma de pago es a crédito.</summary>
        public bool EsCredito { get; init; }

        /// <summary>
        /// Si la forma de pago es un crédito por devolución.
        /// </summary>
        public bool EsCreditoDevolucion { get; init; }

        /// <summary>
        /// Si la forma de pago genera retiros e incrementos de caja.
        /// </summary>
        public bool AplicaRetirosIncrementos { get; init; }
    }

    /// <summary>Los pagos de una compra y lo que decide si mueven la caja.</summary>
    public sealed class CompraCajaEntrada
    {
        /// <summary>
        /// Never null by default; a purchase with no payments has nothing to record in the till.
        /// </summary>
        public IReadOnlyList<PagoCompra> Pagos { get; init; } = System.Array.Empty<PagoCompra>();

        /// <summary>Si las compras deben mover la caja abierta.</summary>
        public bool DescuentaCaja { get; init; }

        /// <summary>
        /// Si hay una caja abierta en la sesión.
        /// </summary>
        public bool HayCajaAbierta { get; init; }
    }

    /// <summary>Un movimiento de caja de una forma de pago de la compra.</summary>
    public sealed class MovimientoCompraCaja
    {
        /// <summary>
        /// The same method and amount as the PagoCompra this movement comes from.
        /// </summary>
        public int IdFormaPago { get; init; }
        public string NombreForma { get; init; } = System.String.Empty;
        /// <summary>
        /// The amount that moves in the till for this method.
        /// </summary>
        public decimal Monto { get; init; }

        /// <summary>La clase de movimiento.</summary>
        public string Tipo { get; init; } = System.String.Empty;
    }

    /// <summary>Un pago de la compra que no se asentó en la caja, con su motivo.</summary>
    public sealed class DescarteCompraCaja
    {
        /// <summary>
        /// The payment method and amount that were not recorded in the till.
        /// </summary>
        public int IdFormaPago { get; init; }
        public string NombreForma { get; init; } = System.String.Empty;
        public decimal Monto { get; init; }
        /// <summary>
        /// Text shown to the user along with Motivo.
        /// </summary>
        public string Explicacion { get; init; } = System.String.Empty;

        /// <summary>El motivo por el que no se asentó.</summary>
        public MotivoSinAsientoCompra Motivo { get; init; }
    }

    /// <summary>Lo asentado en la caja por una forma de pago de la compra.</summary>
    public sealed class AsientoCompraCaja
    {
        /// <summary>
        /// The till totals for one payment method, split between withdrawals and returns.
        /// </summary>
        public int IdFormaPago { get; init; }
        public string NombreForma { get; init; } = System.String.Empty;

        /// <summary>Lo asentado como retiro de caja.</summary>
        public decimal Retirado { get; init; }

        /// <summary>Lo asentado como incremento de caja.</summary>
        public decimal Devuelto { get; init; }
    }
}
