namespace IxriZo.Core.Cajas;

/// <summary>
/// Los dos saldos EN QUE QUEDÓ la caja DESPUÉS de un movimiento en efectivo, reconstruidos a partir
/// de los agregados del turno sobre la misma forma.
/// </summary>
public static class SaldoMomentoCaja
{
    /// <summary>Tipo de retiro (signo -1).</summary>
    public const string TipoRetiro = "Retiro";

    /// <summary>Tipo de incremento (signo +1).</summary>
    public const string TipoIncremento = "Incremento";

    /// <summary>Tipo de devolución (signo -1).</summary>
    public const string TipoDevuelto = "Devuelto";

    public static Resultado Calcular(Entrada e)
    {
        if (e == null) return NoReconstruido("No se recibieron los datos del movimiento.");
        if (!e.TurnoResuelto)
            return NoReconstruido(
                "No se pudo determinar a qué turno pertenece este movimiento, así que los saldos del comprobante no " +
                "se pueden reconstruir. El resto de los datos sí es del original.");

        var tipo = (e.Tipo ?? string.Empty).Trim();
        // Unknown types are refused before computing, because their sign would be unknown and the
        // previous balance would be wrong.
        if (!EsTipoConocido(tipo))
            return NoReconstruido(
                "El movimiento es de tipo '" + tipo + "', que el corte no clasifica, así que no se puede reconstruir " +
                "qué saldo dejó.");

        // An opening fund registered on another form must not count toward this form's balance.
        var fondo = e.FondoEsDeEstaForma ? e.FondoInicial : 0m;
        // Sale, collection, advance, wallet and top-up amounts add; withdrawals and refunds
        // subtract. Example: fund 500, sales 1200, withdrawals 300 gives 1400.
        var saldoFinal = fondo + e.Ventas + e.Cobranza + e.Anticipos + e.Monedero + e.Incrementos - e.Retiros - e.Devuelto;

        return new Resultado
        {
            Reconstruido = true,
            Retiros = e.Retiros,
            Incrementos = e.Incrementos,
            SaldoFinal = saldoFinal,
            SaldoAnterior = SaldoAntesDe(saldoFinal, tipo, e.Monto),
        };
    }

    /// <summary>
    /// El saldo de la FORMA INMEDIATAMENTE ANTES del movimiento, a partir del de después:
    /// un incremento le había sumado el monto; un retiro o devuelto se lo había restado. Cualquier otro
    /// tipo deja el saldo anterior igual al final.
    /// </summary>
    public static decimal SaldoAntesDe(decimal saldoFinal, string? tipo, decimal monto)
    {
        var t = (tipo ?? string.Empty).Trim();
        // Undoes the movement: a top-up of 200 that left 1400 means 1200 before.
        if (t.Equals(TipoIncremento, StringComparison.OrdinalIgnoreCase)) return saldoFinal - monto;
        // A withdrawal of 300 that left 1400 means 1700 before; a refund is undone the same way.
        if (t.Equals(TipoRetiro, StringComparison.OrdinalIgnoreCase)) return saldoFinal + monto;
        if (t.Equals(TipoDevuelto, StringComparison.OrdinalIgnoreCase)) return saldoFinal + monto;
        return saldoFinal;
    }

    public static bool EsTipoConocido(string? tipo)
    {
        var t = (tipo ?? string.Empty).Trim();
        return t.Equals(TipoRetiro, StringComparison.OrdinalIgnoreCase)
            || t.Equals(TipoIncremento, StringComparison.OrdinalIgnoreCase)
            || t.Equals(TipoDevuelto, StringComparison.OrdinalIgnoreCase);
    }

    private static Resultado NoReconstruido(string motivo) => new() { Reconstruido = false, Motivo = motivo };

    /// <summary>Lo que se conoce del movimiento y del turno de su caja.</summary>
    public sealed class Entrada
    {
        public string Tipo { get; set; } = "";
        public decimal Monto { get; set; }

        /// <summary>
        /// Si se pudo resolver el turno contra el que quedó registrado el movimiento.
        /// </summary>
        public bool TurnoResuelto { get; set; }

        /// <summary>Los agregados del turno sobre la MISMA forma que el movimiento.</summary>
        public decimal FondoInicial { get; set; }
        /// <summary>Si el fondo inicial corresponde a esta forma.</summary>
        public bool FondoEsDeEstaForma { get; set; }
        public decimal Ventas { get; set; }
        public decimal Cobranza { get; set; }
        public decimal Retiros { get; set; }
        public decimal Incrementos { get; set; }
        public decimal Devuelto { get; set; }
        public decimal Anticipos { get; set; }
        public decimal Monedero { get; set; }
    }

    public sealed class Resultado
    {
        public bool Reconstruido { get; set; }
        public decimal Retiros { get; set; }
        public decimal Incrementos { get; set; }
        public decimal SaldoFinal { get; set; }
        public decimal SaldoAnterior { get; set; }
        public string Motivo { get; set; } = "";
    }
}
