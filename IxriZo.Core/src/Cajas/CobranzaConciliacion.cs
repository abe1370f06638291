namespace IxriZo.Core.Cajas;

/// <summary>
/// Reconcilia el COBRO DE CLIENTE con los movimientos del corte: señala los
/// movimientos que tienen una contrapartida exacta (forma y monto) entre los
/// pagos de cobranza.
/// </summary>
public static class CobranzaConciliacion
{
    /// <summary>
    /// Un cobro con su forma y monto.
    /// </summary>
    public readonly struct Cobro
    {
        public Cobro(string forma, decimal monto)
            : this(forma, monto, false)
        {
        }

        /// <param name="esComplementoDePago">
        /// <c>true</c> si el movimiento es un COMPLEMENTO DE PAGO
        /// (<see cref="CobranzaCaja.OrigenComplementoPago"/> y
        /// <see cref="CobranzaCaja.OrigenComplementoPagoHdr"/>).
        /// </param>
        public Cobro(string forma, decimal monto, bool esComplementoDePago)
        {
            Forma = forma ?? string.Empty;
            Monto = monto;
            EsComplementoDePago = esComplementoDePago;
        }

        public string Forma { get; }

        public decimal Monto { get; }

        /// <summary>
        /// <c>true</c> para un COMPLEMENTO DE PAGO: nunca se empareja.
        /// </summary>
        public bool EsComplementoDePago { get; }
    }

    /// <summary>
    /// Índices de <paramref name="movimientos"/> cuya contrapartida exacta
    /// (forma y monto) existe en <paramref name="pagosCobranza"/>. Cada pago de
    /// cobranza empareja como máximo un movimiento.
    /// </summary>
    public static bool[] GemelosDePagos(IReadOnlyList<Cobro> movimientos, IEnumerable<Cobro>? pagosCobranza)
    {
        // Null or empty input gives an empty array; otherwise the result has one entry per
        // movement, in the same order.
        if (movimientos is null || movimientos.Count == 0)
        {
            return Array.Empty<bool>();
        }

        // Cuántos "hay" para cada (forma, monto), para no consumir dos movimientos
        // con las mismas coordenadas por causa de UN solo pago de cobranza.
        var disponibles = new Dictionary<(string, decimal), int>();
        if (pagosCobranza is not null)
        {
            foreach (Cobro p in pagosCobranza)
            {
                (string, decimal) clave = (Normalizar(p.Forma), p.Monto);
                // Example: two payments of EFECTIVO 100 give a count of 2, so up to two movements
                // of EFECTIVO 100 can be paired.
                disponibles[clave] = disponibles.TryGetValue(clave, out int actuales) ? actuales + 1 : 1;
            }
        }

        var resultado = new bool[movimientos.Count];
        // Movements are checked in order, so when there are more twins than payments, the first
        // ones in the list get paired.
        for (int i = 0; i < movimientos.Count; i++)
        {
            // Los complementos de pago no se emparejan.
            if (movimientos[i].EsComplementoDePago) continue;
            (string, decimal) clave = (Normalizar(movimientos[i].Forma), movimientos[i].Monto);
            if (disponibles.TryGetValue(clave, out int n) && n > 0)
            {
                disponibles[clave] = n - 1;
                resultado[i] = true;
            }
        }

        return resultado;
    }

    /// <summary>
    /// Trim plus upper case makes " tarjeta" and "TARJETA" the same key; the amount must match
    /// exactly, scale aside (100m equals 100.00m).
    /// </summary>
    private static string Normalizar(string forma) => (forma ?? string.Empty).Trim().ToUpperInvariant();
}
