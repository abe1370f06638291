using System.Globalization;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Un ticket que el cliente pide facturar puede estar YA DECLARADO dentro de una factura global de
/// ventas de mostrador. Facturarlo aparte sería declarar dos veces el mismo ingreso.
///
/// Por eso el ticket se atiende ANTES de facturarse, por uno de dos caminos: cancelar la global y, si
/// le quedaban más tickets, volver a emitirla sin él, relacionada con la cancelada; o emitir una nota
/// de crédito contra la global timbrada por lo que declaró por el ticket, sin cancelarla.
///
/// No hay ningún campo que enlace una venta con su global, así que la prueba es por contenido: el
/// concepto normalizado lleva el folio del ticket.
/// </summary>
public static class TicketEnGlobal
{
    /// <summary>Clave de DatosAviso. Define QUÉ CAMINO muestra el aviso.</summary>
    public const string Clave = "CFDI_TICKET_EN_GLOBAL";

    /// <summary>04, Operación nominativa relacionada en una factura global.</summary>
    public const string MotivoCancelacion = "04";

    /// <summary>El motivo de cancelación con su nombre, como se muestra al operador.</summary>
    public const string MotivoCancelacionTexto = "04 - Operación nominativa relacionada en una factura global";

    /// <summary>04, Sustitución de los CFDI previos.</summary>
    public const string TipoRelacionSustitucion = "04";

    /// <summary>01, Nota de crédito de los documentos relacionados.</summary>
    public const string TipoRelacionNotaCredito = "01";

    /// <summary>
    /// Shared by DescripcionConcepto and FolioDeConcepto; changing it stops the tickets already
    /// declared in earlier globals from being recognized.
    /// </summary>
    private const string PrefijoConcepto = "Venta (Ticket ";

    /// <summary>Lee el valor de DatosAviso. Cualquier cosa que no sea la nota de crédito cae en reexpedir.</summary>
    public static Camino Leer(string? valor) =>
        string.Equals((valor ?? string.Empty).Trim(), "NOTA_CREDITO", StringComparison.OrdinalIgnoreCase)
            ? Camino.NotaCredito
            : Camino.Reexpedir;

    /// <summary>El texto que se guarda en DatosAviso, nunca el nombre del enum directo.</summary>
    public static string Texto(Camino camino) => camino == Camino.NotaCredito
        ? "NOTA_CREDITO"
        : "REEXPEDIR";

    /// <summary>Importe en pesos con separador de miles y dos decimales.</summary>
    private static string Pesos(decimal v) =>
        "$" + v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// A global without a document number still gets a readable label in the message instead of an
    /// empty space.
    /// </summary>
    private static string Doc(Global g) =>
        string.IsNullOrWhiteSpace(g.Documento) ? "(sin folio)" : g.Documento.Trim();

    /// <summary>
    /// Without a ticket number the text talks about "este ticket", which keeps the sentences
    /// grammatical.
    /// </summary>
    private static string NombreTicket(Ticket t) =>
        string.IsNullOrWhiteSpace(t.Folio) ? "este ticket" : "el ticket " + t.Folio.Trim();

    /// <summary>
    /// Decide qué hacer con un ticket ya declarado dentro de una factura global, dado POR CUÁL CAMINO se
    /// está llegando. Pura: solo depende del camino, de la global y del ticket.
    /// </summary>
    public static Plan Decidir(Camino camino, Global g, Ticket t)
    {
        // The null checks go first because Doc and NombreTicket dereference both arguments.
        if (g == null)
        {
            throw new ArgumentNullException(nameof(g));
        }
        if (t == null)
        {
            throw new ArgumentNullException(nameof(t));
        }

        var folioGlobal = Doc(g);
        // The UUID only goes into the message when it parses, so an empty or malformed UUID never
        // shows as "(UUID )".
        var uuidGlobal = g.Timbrada ? " (UUID " + g.Uuid.Trim() + ")" : string.Empty;
        var quien = NombreTicket(t);
        var contexto =
            $"{Mayuscula(quien)} está en la factura global {folioGlobal}{uuidGlobal}, de ventas de mostrador.";

        // A pending cancellation is checked before the route, so it takes precedence over both
        // Reexpedir and NotaCredito.
        if (g.CancelacionEnProceso)
        {
            return new Plan(
                Accion.Esperar,
                contexto + " Esa global ya tiene una cancelación EN PROCESO ante el SAT: use «Reconciliar" +
                    " cancelación» en Facturación → Cancelar una factura. Cuando el SAT la confirme, el ticket" +
                    " queda libre para facturarlo.",
                Array.Empty<string>(),
                false);
        }

        if (camino == Camino.NotaCredito)
        {
            // Timbrada is true only when Uuid parses as a Guid, so a non-empty UUID that does not
            // parse also falls here.
            if (!g.Timbrada)
            {
                return new Plan(
                    Accion.NoSePuede,
                    contexto + " Esa global no está timbrada, y una nota de crédito solo se emite contra una" +
                        " factura timbrada. Timbre la global, o cancélela en Facturación → Cancelar una factura" +
                        " y vuelva a emitirla sin este ticket.",
                    Array.Empty<string>(),
                    false);
            }

            // Zero or a negative amount means the global's declared amount for the ticket is
            // unknown; a credit note for that amount would not be issued.
            if (t.ImporteEnGlobal <= 0m)
            {
                return new Plan(
                    Accion.NoSePuede,
                    contexto + " No se encontró lo que la global declaró por este ticket, así que no hay importe" +
                        " para la nota de crédito. Use «Cancelar y reexpedir» (Configuración → Documentos y precios)" +
                        " o revise la global.",
                    Array.Empty<string>(),
                    false);
            }

            // The credit note comes before invoicing the customer so the ticket's income is not
            // declared twice in the meantime.
            var pasosNota = new List<string>
            {
                $"Emitir una nota de crédito contra la global {folioGlobal} por {Pesos(t.ImporteEnGlobal)}," +
                    $" lo que declaró por {quien} " +
                    $"(relacionada con ella, tipo de relación {TipoRelacionNotaCredito}). La global no se cancela.",
                "Facturar " + quien + " al cliente.",
            };
            // ReemitirGlobal is false because the credit-note route never cancels the global.
            return new Plan(
                Accion.NotaCredito,
                contexto + " Para facturarlo al cliente sin declarar dos veces el mismo ingreso:",
                pasosNota,
                false);
        }

        // Camino Reexpedir: cancelar la global y reabsorber lo demás del periodo.
        var reexpedirGlobal = g.Tickets > 1;
        var pasos = new List<string>
        {
            $"Cancelar la global {folioGlobal} con el motivo {MotivoCancelacionTexto}.",
        };
        if (reexpedirGlobal)
        {
            // Tickets counts the global's tickets including this one; with 5 the step says "its
            // other 4".
            var resto = g.Tickets - 1;
            pasos.Add(
                $"Volver a emitir la global con sus otros {resto.ToString(CultureInfo.InvariantCulture)} ticket(s), del mismo " +
                    $"periodo, relacionada con la cancelada (tipo de relación {TipoRelacionSustitucion}). Se abre «Facturar ventas " +
                    "de mostrador» con esos tickets ya marcados.");
        }
        pasos.Add("Facturar " + quien + " al cliente.");

        // This note only appears when the global is not reissued, so the operator knows the
        // missing step is not an omission.
        var nota = reexpedirGlobal ? string.Empty : " El ticket era el único de esa global, así que no hay que volver a emitirla.";
        return new Plan(
            Accion.Reexpedir,
            contexto + nota + " Para facturarlo al cliente sin declarar dos veces el mismo ingreso:",
            pasos,
            reexpedirGlobal);
    }

    /// <summary>
    /// El concepto normalizado de un ticket, que es lo único por lo que se reconocen después dentro de
    /// una global.
    /// </summary>
    public static string DescripcionConcepto(string? folio) =>
        string.IsNullOrWhiteSpace(folio) ? "Venta" : PrefijoConcepto + folio.Trim() + ")";

    /// <summary>
    /// El folio del ticket que un concepto declara, o null si el concepto no es de un ticket.
    /// </summary>
    public static string? FolioDeConcepto(string? descripcion)
    {
        var d = (descripcion ?? string.Empty).Trim();
        // The prefix is matched ignoring case but the closing parenthesis exactly, so a concept
        // edited by hand with different capitalization is still recognized as a ticket.
        if (!d.StartsWith(PrefijoConcepto, StringComparison.OrdinalIgnoreCase) || !d.EndsWith(")", StringComparison.Ordinal))
        {
            return null;
        }
        // The slice drops the prefix and the final ")"; with "Venta (Ticket A12)" it keeps "A12".
        // The comparisons above guarantee the length is at least the prefix plus one, so the
        // length passed never goes negative.
        var folio = d.Substring(PrefijoConcepto.Length, d.Length - PrefijoConcepto.Length - 1).Trim();
        return folio.Length == 0 ? null : folio;
    }

    /// <summary>Texto del aviso: el mensaje y los pasos numerados.</summary>
    public static string Texto(Plan plan)
    {
        var sb = new System.Text.StringBuilder(plan.Mensaje);
        for (var i = 0; i < plan.Pasos.Count; i++)
        {
            // Steps are numbered from 1 and separated by a blank line; with no steps the text is
            // only the message.
            sb.Append("\n\n").Append((i + 1).ToString(CultureInfo.InvariantCulture)).Append(". ").Append(plan.Pasos[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only the first letter is uppercased, so "el ticket A12" opens the sentence as "El ticket
    /// A12"; an empty string passes through unchanged.
    /// </summary>
    private static string Mayuscula(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

    public enum Accion
    {
        /// <summary>Cancelar la global y reabsorber lo demás del periodo.</summary>
        Reexpedir,

        /// <summary>Emitir nota de crédito contra la global por el importe del ticket.</summary>
        NotaCredito,

        /// <summary>Hay una cancelación en proceso sobre esa global; reconciliarla.</summary>
        Esperar,

        /// <summary>No se puede atender (global no timbrada o sin importe).</summary>
        NoSePuede,
    }

    /// <summary>El camino que muestra el aviso.</summary>
    public enum Camino
    {
        /// <summary>Cancelar la global y reabsorber lo demás del periodo.</summary>
        Reexpedir,

        /// <summary>Emitir nota de crédito contra la global por el importe del ticket.</summary>
        NotaCredito,
    }

    /// <summary>Una factura global en la que está declarado el ticket.</summary>
    public sealed record Global(
        int IdFactura,
        string Documento,
        string Uuid,
        bool CancelacionEnProceso,
        int Tickets,
        string Periodicidad,
        string Meses,
        string Anio)
    {
        /// <summary>
        /// Una global timbrada tiene UUID.
        /// </summary>
        public bool Timbrada => Guid.TryParse((Uuid ?? string.Empty).Trim(), out _);
    }

    /// <summary>Un ticket declarado en una global, con lo que esa global declaró por él.</summary>
    public sealed record Ticket(int IdVenta, string Folio, decimal ImporteEnGlobal);

    /// <summary>Lo que el operador debe hacer, y el texto que se le muestra.</summary>
    public sealed record Plan(Accion Accion, string Mensaje, IReadOnlyList<string> Pasos, bool ReemitirGlobal);
}
