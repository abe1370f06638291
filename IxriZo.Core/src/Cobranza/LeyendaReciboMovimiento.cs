namespace IxriZo.Core.Cobranza
{
    /// <summary>
    /// Título y leyenda del comprobante de un movimiento de cliente o proveedor. No todo movimiento
    /// que imprime constancia movió dinero: una nota de débito o un ajuste también la llevan, pero
    /// no deben presentarse como un pago recibido.
    /// </summary>
    public static class LeyendaReciboMovimiento
    {
        /// <summary>Leyenda por omisión cuando sí hubo dinero de por medio.</summary>
        public const string LeyendaPago =
            "ESTE DOCUMENTO NO ES UN COMPROBANTE FISCAL (CFDI). Acredita únicamente que el pago fue " +
            "recibido. Cuando la operación lo requiere, el comprobante fiscal del pago es el COMPLEMENTO " +
            "DE PAGO (REP) del CFDI, que se emite por separado.";

        /// <summary>Leyenda de un ajuste al saldo, que no acredita ningún pago.</summary>
        public const string LeyendaAjuste =
            "ESTE DOCUMENTO NO ES UN COMPROBANTE FISCAL (CFDI) NI ACREDITA UN PAGO. Hace constar " +
            "únicamente un ajuste al saldo de la cuenta; no hubo entrega de dinero.";

        /// <summary>Título y leyenda ya resueltos para imprimir.</summary>
        public sealed record Leyenda(string Titulo, string LeyendaNoFiscal);

        /// <summary>
        /// Dice si el concepto es un pago (dinero real) y no un ajuste como una nota de débito,
        /// una bonificación o un otro cargo.
        /// </summary>
        public static bool HuboDinero(string concepto)
        {
            switch ((concepto ?? string.Empty).Trim())
            {
                case CobranzaSaldoCalculo.Pago:
                case CobranzaSaldoCalculo.PagoContado:
                case CobranzaSaldoCalculo.ComplementoPago:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Resuelve el título y la leyenda. La leyenda capturada en configuración sustituye a la de
        /// pago, pero nunca a la de un ajuste: un ajuste no se imprime como si acreditara un pago.
        /// La devolución de saldo a favor al cliente sí entrega dinero aunque su concepto sea un cargo.
        /// </summary>
        public static Leyenda Resolver(bool esProveedor, string concepto, string leyendaCapturada = "", string referencia = "")
        {
            bool devolucion = !esProveedor && DevolucionSaldoFavorPlan.EsDevolucion(referencia);
            if (!devolucion && !HuboDinero(concepto))
                return new Leyenda("COMPROBANTE DE AJUSTE", LeyendaAjuste);

            string titulo = devolucion ? "COMPROBANTE DE DEVOLUCIÓN DE SALDO A FAVOR"
                : esProveedor ? "COMPROBANTE DE PAGO A PROVEEDOR" : "RECIBO DE PAGO";
            string leyenda = string.IsNullOrWhiteSpace(leyendaCapturada) ? LeyendaPago : leyendaCapturada.Trim();
            return new Leyenda(titulo, leyenda);
        }
    }
}
