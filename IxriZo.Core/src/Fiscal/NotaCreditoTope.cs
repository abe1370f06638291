using System.Globalization;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// El tope de una nota de crédito: cuánto de la factura sigue por acreditar
/// después de las notas que ese CFDI ya ampara.
/// </summary>
/// <remarks>
/// Gemela de <see cref="NotaCreditoAbono"/>: aquella acota en silencio la que
/// compensa un ticket de devolución que ya regresó el dinero; esta responde
/// por las notas que ya acreditan la misma factura. Por eso <c>Procede</c> es
/// un veredicto y no un recorte.
/// </remarks>
public static class NotaCreditoTope
{
    /// <summary>
    /// Holgura de redondeo: el importe con el que se captura la nota y la suma
    /// de sus conceptos en el CFDI no siempre coinciden bit a bit.
    /// </summary>
    public const decimal Tolerancia = 0.005m;

    public static Veredicto Decidir(Origen origen, decimal montoNota)
    {
        var quien = string.IsNullOrWhiteSpace(origen.Documento)
            ? "la factura origen"
            : "la factura " + origen.Documento.Trim();
        // Signs are dropped so totals stored as negative amounts compare the same way.
        var total = Math.Abs(origen.Total);
        var previo = Math.Max(0m, Math.Abs(origen.AcreditadoPrevio));
        // Example: total $1,000, already credited $400, so $600 is available; over-crediting
        // clamps this to zero.
        var disponible = Math.Max(0m, total - previo);
        var monto = Math.Abs(montoNota);

        // Checks run in this order: credit-note origin, cancelled, unstamped, then amount; the
        // first three report zero available.
        if (origen.EsEgreso)
            return new Veredicto(false, 0m,
                Cap(quien) + " es una nota de crédito: una nota se relaciona con una factura de ingreso.");
        if (origen.Cancelada)
            return new Veredicto(false, 0m,
                Cap(quien) + " está cancelada: no se le puede acreditar nada.");
        if (!origen.Timbrada)
            return new Veredicto(false, 0m,
                Cap(quien) + " no está timbrada: la nota de crédito tiene que relacionarse con un CFDI vigente ante el SAT.");
        if (monto <= 0m)
            return new Veredicto(false, disponible,
                "El importe de la nota de crédito tiene que ser mayor que cero.");

        // Up to half a cent over what is available is accepted, to absorb rounding between the
        // captured amount and the sum of the lines.
        if (monto > disponible + Tolerancia)
        {
            return new Veredicto(false, disponible,
                $"La nota de crédito por {M(monto)} pasa de lo que queda por acreditar de {quien}: total {M(total)}, ya " +
                $"acreditado por otras notas {M(previo)}, disponible {M(disponible)}. " +
                (disponible <= 0m
                    ? "La factura ya está acreditada completa."
                    : "Capture como máximo " + M(disponible) + "."));
        }

        // A note that fits is not trimmed; Disponible reports the space left before this note, not
        // after it.
        return new Veredicto(true, disponible, "Cabe: disponible " + M(disponible) + ".");
    }

    private static string M(decimal v) => "$" + v.ToString("N2", CultureInfo.InvariantCulture);
    /// <summary>
    /// Only the first letter is capitalized so the message can start with the same text used
    /// mid-sentence.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    public sealed record Origen(
        string Documento, decimal Total, bool Cancelada, bool Timbrada,
        bool EsEgreso, decimal AcreditadoPrevio);

    public sealed record Veredicto(bool Procede, decimal Disponible, string Motivo);
}
