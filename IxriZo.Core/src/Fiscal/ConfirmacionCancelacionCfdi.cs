using System.Globalization;
using System.Text.RegularExpressions;
using IxriZo.Fiscal;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Qué pasa justo después de pedirle la cancelación al PAC y de intentar
/// confirmarla contra el SAT. Función pura, sin SQL ni red, para poder
/// probarse.
///
/// Existe porque el SAT <b>no</b> cancela lo que el administrador marca: el
/// receptor puede tener que <b>aceptar o rechazar</b> la solicitud dentro de
/// un plazo de días hábiles. Mientras tanto el CFDI sigue vigente y el ticket
/// no debe liberarse para volver a facturarse.
/// </summary>
public static class ConfirmacionCancelacionCfdi
{
    /// <summary>Tope de tiempo, en segundos, para seguir consultando al SAT.</summary>
    public const int PresupuestoSegundos = 15;

    /// <summary>Tiempo máximo de cada consulta al SAT, en segundos.</summary>
    public const int TimeoutConsultaSegundos = 8;

    /// <summary>Número máximo de consultas al SAT tras pedir la cancelación.</summary>
    public const int MaxConsultas = 4;

    public enum Desenlace
    {
        /// <summary>El SAT confirmó la cancelación (<c>Canceled</c>): libre de verdad.</summary>
        Firme,

        /// <summary>La solicitud existe y al SAT le falta que el receptor la resuelva.</summary>
        EsperandoAlReceptor,

        /// <summary>El receptor rechazó: el CFDI sigue vigente y hay que avisar.</summary>
        Rechazada,

        /// <summary>El SAT no tiene el comprobante (pasa mucho en sandbox y con CFDI recién timbrados).</summary>
        NoEncontrado,

        /// <summary>No se pudo preguntar (SAT caído, red, etc.).</summary>
        SinRespuesta,

        /// <summary>
        /// La solicitud es reciente y el SAT todavía no la registra: se vuelve
        /// a consultar en lugar de darla por rechazada.
        /// </summary>
        SinRegistrarAun,
    }

    /// <summary>
    /// Decide el desenlace a partir de la consulta al SAT. El estatus de
    /// cancelación se compara sin acentos ni mayúsculas, buscando «rechaz» o
    /// «proceso».
    /// </summary>
    public static Desenlace Decidir(
        bool consultado,
        EstadoCfdiSat estado,
        string? estatusCancelacion,
        bool recienSolicitada,
        DateTime? fechaSolicitud,
        DateTime ahora)
    {
        // Not being able to ask, or receiving an unknown state, is checked first. The cancellation
        // status text is never trusted without a confirmed query.
        if (!consultado || estado == EstadoCfdiSat.Indeterminado)
        {
            return Desenlace.SinRespuesta;
        }

        // A cancelled state from the SAT outranks any cancellation status text, so the result is
        // Firme even if the text says rejected.
        if (estado == EstadoCfdiSat.Cancelado)
        {
            return Desenlace.Firme;
        }

        if (estado == EstadoCfdiSat.NoEncontrado)
        {
            return Desenlace.NoEncontrado;
        }

        // Comparison is done on the flattened text, so "SolicitudRechazada", "RECHAZADA" and
        // "rechazáda" all contain "rechaz".
        var estatus = Plano(estatusCancelacion);

        // Rejection is checked before "proceso", so a text containing both words is treated as a
        // rejection.
        if (estatus.Contains("rechaz", StringComparison.Ordinal))
        {
            // Recién pedida, un rechazo puede ser el estatus de una solicitud
            // anterior que el SAT todavía no actualiza: se vuelve a consultar.
            return recienSolicitada ? Desenlace.SinRegistrarAun : Desenlace.Rechazada;
        }

        if (estatus.Contains("proceso", StringComparison.Ordinal))
        {
            return Desenlace.EsperandoAlReceptor;
        }

        // Sin estatus reconocible: si la solicitud es reciente, el SAT quizá aún
        // no la registra; si no, pasado el plazo de aceptación se da por rechazada.
        if (recienSolicitada)
        {
            return Desenlace.SinRegistrarAun;
        }

        // If the request is not recent and the acceptance window has expired, the result is
        // Rechazada. Otherwise the request stays waiting on the recipient.
        return IxriZo.Core.Cobranza.CancelacionComplementoPlan.VentanaAceptacionVencida(fechaSolicitud, ahora)
            ? Desenlace.Rechazada
            : Desenlace.EsperandoAlReceptor;
    }

    /// <summary>
    /// ¿Hay que seguir preguntando o conviene quedarse con lo que hay?
    /// Solo se reintenta mientras el SAT todavía no registra la solicitud,
    /// hasta <see cref="MaxConsultas"/> consultas y dentro del presupuesto de
    /// <see cref="PresupuestoSegundos"/> segundos.
    /// </summary>
    public static bool Reintentar(Desenlace d, int consultasHechas, TimeSpan transcurrido)
    {
        // Only SinRegistrarAun is retried. Any other outcome ends the queries, even when attempts
        // and time are left.
        return d == Desenlace.SinRegistrarAun
            && consultasHechas < MaxConsultas
            && transcurrido < TimeSpan.FromSeconds(PresupuestoSegundos);
    }

    /// <summary>
    /// Cuántos segundos antes de la siguiente consulta. La primera va de una: el mismo segundo de la
    /// cancelación. Las siguientes esperan lo suficiente para que el SAT propague, hasta 4 segundos.
    /// </summary>
    public static TimeSpan EsperaAntesDeConsulta(int numero)
        => numero <= 1 ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Min(4, numero));

    /// <summary>
    /// ¿Este desenlace justifica ofrecer que un administrador confirme la cancelación a mano?
    /// Solo cuando el SAT no encuentra el comprobante o no contestó.
    /// </summary>
    public static bool OfreceConfirmacionAdmin(Desenlace d) =>
        d == Desenlace.NoEncontrado || d == Desenlace.SinRespuesta;

    /// <summary>¿El SAT ya confirmó que la cancelación es firme y por lo tanto conviene liberar el ticket?</summary>
    public static bool Libera(Desenlace d) => d == Desenlace.Firme;

    /// <param name="deTicket">
    /// <c>false</c> cuando el flujo que la llama no libera ningún ticket.
    /// </param>
    public static string Describir(Desenlace d, string? detalleSat, bool deTicket = true)
    {
        // A blank SAT detail adds nothing, so the message never shows empty parentheses.
        var detalle = string.IsNullOrWhiteSpace(detalleSat) ? string.Empty : $" (el SAT contestó: «{detalleSat.Trim()}»)";
        return d switch
        {
            Desenlace.Firme => deTicket
                ? "El SAT confirmó la cancelación. El ticket queda libre para volver a facturarse."
                : "El SAT confirmó la cancelación.",

            Desenlace.EsperandoAlReceptor =>
                $"La cancelación está EN PROCESO: esta factura requiere que el receptor la acepte, y tiene hasta 3 días hábiles para hacerlo{detalle}. "
                + (deTicket ? "Mientras tanto el CFDI sigue vigente y el ticket NO se libera: no se puede volver a facturar. " : "Mientras tanto el CFDI sigue vigente. ")
                + "IxriZo le vuelve a preguntar al SAT solo, y también puede usar «Reconciliar cancelación».",

            Desenlace.Rechazada =>
                $"El receptor RECHAZÓ la cancelación{detalle}: el CFDI sigue VIGENTE"
                + (deTicket ? " y el ticket no se liberó. " : ". ")
                + "Hable con el cliente; si aún hay que cancelarla, vuelva a solicitar la cancelación desde esta misma pantalla.",

            Desenlace.NoEncontrado =>
                "El SAT no encuentra este comprobante" + detalle + ". "
                + "Pasa con los CFDI del ambiente de pruebas, con un CFDI recién timbrado que el PAC todavía no le entrega al SAT, o si el RFC o el total no coinciden con el comprobante. "
                + "La cancelación queda EN PROCESO; un administrador puede confirmarla a mano después de verificarla en el portal del SAT.",

            Desenlace.SinRespuesta =>
                "No se pudo consultar al SAT" + detalle + ". "
                + "La cancelación queda EN PROCESO; un administrador puede confirmarla a mano después de verificarla en el portal del SAT, o se vuelve a preguntar más tarde.",

            Desenlace.SinRegistrarAun =>
                "El SAT todavía no registra la solicitud de cancelación" + detalle + ". "
                + "Queda EN PROCESO y IxriZo le vuelve a preguntar solo; también puede usar «Reconciliar cancelación» en unos minutos.",

            _ => "No se pudo determinar el estado de la cancelación.",
        };
    }

    /// <summary>
    /// RFC del <c>&lt;cfdi:Receptor&gt;</c> del XML timbrado, o cadena vacía si
    /// no se puede determinar.
    /// <para>
    /// El RFC sale <b>del comprobante que se va a cancelar, no del cliente</b>:
    /// es el que el SAT exige, y puede no coincidir con el vigente del receptor.
    /// </para>
    /// </summary>
    public static string RfcReceptorDelXml(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return string.Empty;
        }

        // Only the first tag whose local name is Receptor is used, whatever namespace prefix it
        // has. The \b keeps tags such as ReceptorX from matching.
        var receptor = InicioReceptor.Match(xml);
        if (!receptor.Success)
        {
            return string.Empty;
        }

        // The search runs only inside the opening tag that was found, so an Rfc from another node
        // is never picked up. Group 2 holds the value between matching quotes.
        var rfc = AtributoRfc.Match(receptor.Value);
        if (!rfc.Success)
        {
            return string.Empty;
        }

        // El valor del atributo llega tal como está en el XML: se deshace
        // `&amp;` porque un RFC puede llevar «&».
        var valor = EmisorFactura.Normalizar(rfc.Groups[2].Value.Replace("&amp;", "&", StringComparison.Ordinal));
        // A value that does not pass EsRfc becomes an empty string, so the caller never gets a
        // malformed RFC.
        return EmisorFactura.EsRfc(valor) ? valor : string.Empty;
    }

    /// <summary>
    /// RFC del <c>&lt;cfdi:Emisor&gt;</c> del XML timbrado, o cadena vacía si no
    /// se puede determinar.
    /// </summary>
    public static string RfcEmisorDelXml(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return string.Empty;
        var em = InicioEmisor.Match(xml);
        if (!em.Success) return string.Empty;
        var rfc = AtributoRfc.Match(em.Value);
        if (!rfc.Success) return string.Empty;
        // Mismo tratamiento que en <see cref="RfcReceptorDelXml"/>.
        var valor = EmisorFactura.Normalizar(rfc.Groups[2].Value.Replace("&amp;", "&", StringComparison.Ordinal));
        return EmisorFactura.EsRfc(valor) ? valor : string.Empty;
    }

    /// <summary>
    /// Total del CFDI (<c>Total</c> del comprobante), o <c>null</c> si no se
    /// puede leer o es negativo.
    /// </summary>
    public static decimal? TotalDelXml(string? xml)
    {
        // Total is read only from the Comprobante opening tag, so totals belonging to concepts or
        // taxes are ignored.
        if (string.IsNullOrWhiteSpace(xml)) return null;
        var enCfdi = InicioComprobante.Match(xml);
        if (!enCfdi.Success) return null;
        var total = AtributoTotal.Match(enCfdi.Value);
        if (!total.Success) return null;
        var t = total.Groups[2].Value.Trim();
        // NumberStyles.Number with the invariant culture accepts "1234.50" and "1,234.50" but
        // rejects a decimal comma. A negative total gives null, not a value.
        return decimal.TryParse(
            t,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var v) && v >= 0
            ? v
            : null;
    }

    /// <summary>
    /// Pasa a minúsculas sin acentos: la API regresa «SolicitudRechazada» pero
    /// no hay por qué apoyarse en que el PAC siempre escriba igual.
    /// </summary>
    private static string Plano(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return string.Empty;
        }

        // Lowercasing before the FormD decomposition turns "Á" into "a" plus a combining mark.
        // Dropping the NonSpacingMark characters then leaves just "a".
        var descompuesto = texto.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(descompuesto.Length);
        foreach (var c in descompuesto)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Singleline lets the [^&gt;]* pattern cover attributes split across several lines.
    /// </summary>
    private static readonly Regex InicioReceptor = new(@"<(?:[A-Za-z_][\w\.\-]*:)?Receptor\b[^>]*>", RegexOptions.CultureInvariant | RegexOptions.Singleline);
    private static readonly Regex InicioComprobante = new(@"<(?:[A-Za-z_][\w\.\-]*:)?Comprobante\b[^>]*>", RegexOptions.CultureInvariant | RegexOptions.Singleline);
    private static readonly Regex AtributoRfc = new(@"\sRfc\s*=\s*(""|')(.*?)\1", RegexOptions.CultureInvariant | RegexOptions.Singleline);
    private static readonly Regex AtributoTotal = new(@"\sTotal\s*=\s*(""|')(.*?)\1", RegexOptions.CultureInvariant | RegexOptions.Singleline);
    private static readonly Regex InicioEmisor = new(@"<(?:[A-Za-z_][\w\.\-]*:)?Emisor\b[^>]*>", RegexOptions.CultureInvariant | RegexOptions.Singleline);
}
