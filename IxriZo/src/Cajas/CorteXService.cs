namespace IxriZo.Cajas
{
    /// <summary>
    /// Corte X: forma de una fila del desglose por forma de pago (las columnas que
    /// la pantalla de la caja titula y muestra solo cuando tienen importe).
    /// </summary>
    public static class CorteXService
    {
        /// <summary>Fila del desglose por forma de pago del corte.</summary>
        public sealed class DesgloseRow
        {
            /// <summary>Retiros de la caja pagados en compras.</summary>
            public decimal RetirosCompras { get; set; }

            /// <summary>Ventas a crédito de la forma de pago.</summary>
            public decimal Credito { get; set; }
        }
    }
}
