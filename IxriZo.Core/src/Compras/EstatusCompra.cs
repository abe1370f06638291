namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Estatus de una compra, guardado como texto.
    /// </summary>
    public static class EstatusCompra
    {
        public const string Pendiente = "Pendiente";
        public const string Pagada = "Pagada";
        public const string Cancelada = "Cancelada";

        /// <summary>
        /// Estatus que corresponde al saldo: Cancelada si se canceló, Pagada si el saldo no pasa de la
        /// tolerancia y Pendiente en otro caso.
        /// </summary>
        public static string De(decimal saldoPendiente, bool cancelada = false)
        {
            if (cancelada) return Cancelada;
            // A balance of half a cent or less counts as paid, and so does a negative balance.
            if (saldoPendiente <= Compras.FormaPagoCompra.Tolerancia) return Pagada;
            return Pendiente;
        }

        /// <summary>
        /// ¿Sigue debiendo? Todo estatus que no sea Pagada ni Cancelada cuenta como crédito.
        /// Cancelada no es crédito, nunca.
        /// </summary>
        public static bool SigueDebiendo(string estatus)
        {
            var e = (estatus ?? string.Empty).Trim();
            // Null, empty or blank status counts as still owing.
            if (e.Length == 0) return true;                 // dato legado sin estatus: tratar como crédito
            // Comparison ignores case and surrounding spaces, so " pagada " is not credit.
            return !e.Equals(Pagada, System.StringComparison.OrdinalIgnoreCase)
                && !e.Equals(Cancelada, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
