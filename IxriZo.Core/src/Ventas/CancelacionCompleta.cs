using System.Globalization;

namespace IxriZo.Core.Ventas;

/// <summary>
/// El NO a cancelar un ticket EN SU TOTAL cuando ya hay recarga de tiempo aire aprobada o devolución entregada en vale,
/// igual que <see cref="CancelacionOrden"/>.
///
/// <para>
/// <b>Por qué no se puede deshacer la recarga.</b> Una recarga de tiempo aire o un pago de servicio aprobado ya se
/// entregó: el proveedor no la reversa.
/// </para>
///
/// <para>
/// <b>Por qué no se puede cancelar sin más.</b> Meter la mercancía de regreso <b>dejaría la venta sin su recarga y
/// regalaría el saldo</b>. Y cancelar un ticket con devolución ya entregada en vale <b>devolvería por segunda vez</b>
/// lo que ya se regresó.
/// </para>
///
/// <para>
/// <b>El formato del mensaje.</b> Una frase por lo que impide la cancelación, y son dos: la recarga que ya no se
/// revierte, y la devolución que ya se entregó en vale. Después, el camino: lo demás se devuelve con una devolución
/// de mercancía.
/// </para>
/// </summary>
public static class CancelacionCompleta
{
    /// <summary>
    /// Lo que pasa a continuación — lo mismo en el mensaje del cajero y en el del supervisor: «no se cancela» SIN más
    /// dejaba al cajero sin saber qué hacer.
    /// </summary>
    public const string Camino = "Lo demás se devuelve con una devolución de mercancía.";

    /// <summary>
    /// InvariantCulture fixes the comma as the thousands separator and the dot as the decimal point
    /// whatever the machine's culture, so 1234.5 becomes "$1,234.50".
    /// </summary>
    private static string Pesos(decimal v) => "$" + v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// El motivo por el que el ticket no se puede cancelar completo, o <c>null</c> si el ticket todavía se puede
    /// cancelar entero.
    /// </summary>
    public static string Motivo(string folioVenta, Estado estado)
    {
        // A missing state is read as "nothing blocks it", the same as Estado.Libre.
        if (estado == null)
        {
            return null;
        }

        // Zero or negative vouchers count as none. The amount is rounded to cents with halves away
        // from zero, so 10.005 becomes 10.01 both in the check and in the message.
        var vale = estado.ValeEntregado > 0m ? decimal.Round(estado.ValeEntregado, 2, MidpointRounding.AwayFromZero) : 0m;
        // A null recharge list is treated as empty, so the text can still come only from
        // RenglonesRecarga.
        var recargas = estado.Recargas ?? Array.Empty<Recarga>();
        // A recharge counts if there is either a provider record or a recharge line on the ticket.
        // Either one is enough to block the cancellation.
        var huboRecarga = recargas.Count > 0 || estado.RenglonesRecarga > 0;

        if (!huboRecarga && vale <= 0m)
        {
            return null;
        }

        // El ticket se nombra: un «este ticket» suelto deja al cliente preguntándose de cuál. El folio es justo la
        // referencia que él ya tiene. Si no hay folio, sale «este ticket».
        var ticket = string.IsNullOrWhiteSpace(folioVenta) ? "este ticket" : "el ticket " + folioVenta.Trim();

        // The capacity of 2 matches the two possible reasons, a recharge and a voucher. They are
        // joined with " y " in that order.
        var queja = new List<string>(2);
        if (recargas.Count == 1)
        {
            // With a single recharge, its own amount and provider folio are shown. The folio part
            // is left out when it is blank.
            var r = recargas[0];
            var folio = string.IsNullOrWhiteSpace(r.FolioProveedor) ? "" : ", folio del proveedor " + r.FolioProveedor.Trim();
            queja.Add($"cobró una recarga de tiempo aire o un pago de servicio aprobado ({Pesos(r.Monto)}{folio}), que el proveedor no reversa");
        }
        else if (recargas.Count > 1)
        {
            // With several recharges, only the count and the summed amount are shown, and the
            // individual folios are dropped.
            decimal total = 0m;
            foreach (var r in recargas)
            {
                total += r.Monto;
            }

            queja.Add($"cobró {recargas.Count.ToString(CultureInfo.InvariantCulture)} recargas de tiempo aire o pagos de " +
                      $"servicio aprobados ({Pesos(total)}), que el proveedor no reversa");
        }
        else if (huboRecarga)
        {
            // This covers recharge lines with no provider record, so there is no amount or folio
            // to quote.
            queja.Add("cobró una recarga de tiempo aire (renglón «REC»), que el proveedor no reversa");
        }

        if (vale > 0m)
        {
            queja.Add($"tuvo una devolución entregada en vale ({Pesos(vale)}), que cancelarlo devolvería por segunda vez");
        }

        var sb = new System.Text.StringBuilder();
        // The first letter is capitalised so the sentence can start with either "este ticket" or
        // "el ticket F". The string is never empty at this point, so ticket[0] is safe.
        sb.Append(char.ToUpperInvariant(ticket[0])).Append(ticket, 1, ticket.Length - 1).Append(' ');
        sb.Append(string.Join(" y ", queja));
        // Camino is always appended, so every refusal tells the cashier that the rest goes back
        // through a merchandise return.
        sb.Append($": no se cancela completo. {Camino}");
        return sb.ToString();
    }

    /// <summary>
    /// Una recarga de tiempo aire o pago de servicio del ticket: el folio que le dio el proveedor y lo cobrado.
    /// </summary>
    public readonly record struct Recarga(string FolioProveedor, decimal Monto);

    /// <summary>Lo mínimo para decidir, sin acarrear el árbol de la venta entero.</summary>
    public sealed record Estado(IReadOnlyList<Recarga> Recargas, int RenglonesRecarga, decimal ValeEntregado)
    {
        /// <summary>Una venta normal, limpia, que sí se cancela sin más.</summary>
        public static readonly Estado Libre = new(Array.Empty<Recarga>(), 0, 0m);
    }
}
