namespace IxriZo.Core.Restaurante;

/// <summary>
/// La aritmética del monedero, pura y determinista para probarla sin SQL.
/// </summary>
public static class MonederoCalculo
{
    /// <summary>El efecto de un abono sobre el saldo, antes y después.</summary>
    public readonly struct Resultado
    {
        public Resultado(decimal saldoAnterior, decimal importe, decimal saldoNuevo)
        {
            SaldoAnterior = saldoAnterior;
            Importe = importe;
            SaldoNuevo = saldoNuevo;
        }

        public decimal SaldoAnterior { get; }

        /// <summary>Con SIGNO: positivo acredita, negativo consume.</summary>
        public decimal Importe { get; }

        public decimal SaldoNuevo { get; }
    }

    /// <summary>
    /// El efecto de un abono. No toca la BD; si el saldo quedaría negativo y no se permite,
    /// lanza <see cref="InvalidOperationException"/>.
    /// </summary>
    public static Resultado Aplicar(decimal saldoAnterior, decimal importe, bool permitirNegativo = false)
    {
        // Example: 100 + (-30) = 70. With -150 the new balance would be -50, which throws unless
        // negatives are allowed.
        var saldoNuevo = saldoAnterior + importe;

        // A balance of exactly zero is allowed. The message reports the amount as positive.
        if (saldoNuevo < decimal.Zero && !permitirNegativo)
        {
            throw new InvalidOperationException(
                $"Saldo de monedero insuficiente. Disponible: {saldoAnterior:N2}, requerido: {Math.Abs(importe):N2}.");
        }

        return new Resultado(saldoAnterior, importe, saldoNuevo);
    }

    /// <summary>
    /// Si el saldo alcanza para cubrir <paramref name="monto"/> entero (y el monto es positivo).
    /// </summary>
    public static bool PuedeCubrir(decimal saldo, decimal monto)
    {
        // A zero or negative amount is never "covered", even with a positive balance.
        return saldo >= monto && monto > decimal.Zero;
    }

    /// <summary>Lo que el saldo cubre del monto: nunca más del monto ni menos de cero.</summary>
    public static decimal MontoCubierto(decimal saldo, decimal monto)
    {
        // Example: balance 40 and amount 100 give 40. A balance of -5 gives 0, and a negative
        // amount also gives 0.
        return Math.Max(decimal.Zero, Math.Min(saldo, monto));
    }
}
