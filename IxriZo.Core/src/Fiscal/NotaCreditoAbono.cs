using System.Globalization;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Cuánto le acredita al cliente una nota de crédito.
///
/// Lo que las devoluciones del ticket ya le regresaron al cliente —descontado
/// lo que ya cubren las notas previas sin abonar— no se le acredita otra vez:
/// el abono de la nota se acota en silencio y el motivo queda escrito.
/// </summary>
public static class NotaCreditoAbono
{
    /// <summary>
    /// Holgura de redondeo: el total registrado en caja y la suma de los
    /// importes de los renglones del CFDI no siempre cuadran bit a bit.
    /// </summary>
    public const decimal Tolerancia = 0.005m;

    public static Resultado Decidir(
        decimal totalNota, decimal regresadoPorDevoluciones,
        decimal totalNotasPrevias, decimal abonadoNotasPrevias)
    {
        string S(decimal v) => "$" + v.ToString("N2", CultureInfo.InvariantCulture);
        // The note's sign is ignored; the total is rounded to cents before comparing.
        var total = Math.Round(Math.Abs(totalNota), 2);
        var regresado = Math.Max(0m, regresadoPorDevoluciones);
        // Only unapplied prior notes reduce what refunds cover. Example: prior notes $30, already
        // applied $10: $20 still covers refunds.
        var previas = Math.Max(0m, Math.Abs(totalNotasPrevias) - Math.Max(0m, abonadoNotasPrevias));
        // Example: refunded $50, prior $20, so $30 is covered; a $100 note then credits $70.
        var cubierto = Math.Round(Math.Max(0m, regresado - previas), 2);
        // Coverage under half a cent is treated as none: the full total is credited with no reason
        // text.
        if (cubierto < Tolerancia)
            return new Resultado(total, 0m, string.Empty);

        var abono = Math.Min(total, cubierto);
        var abonoJusto = Math.Round(total - abono, 2);
        // A remainder under half a cent becomes zero so a note is not issued for a fraction of a
        // cent.
        var abonoReal = abonoJusto < Tolerancia ? 0m : abonoJusto;
        var motivo = abonoReal <= 0m
            ? $"La devolución del ticket ya le regresó al cliente {S(abono)}: la nota no abona otra vez."
            : $"La devolución del ticket ya le regresó al cliente {S(abono)}: la nota abona solo {S(abonoReal)}.";
        return new Resultado(abonoReal, abono, motivo);
    }

    /// <summary>
    /// Lo que abona la nota y lo que eso cubre del acreditado.
    /// </summary>
    public sealed record Resultado(decimal Abono, decimal CubiertoPorDevolucion, string Motivo);
}
