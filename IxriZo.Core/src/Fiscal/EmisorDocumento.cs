using System.Text.RegularExpressions;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// El RFC que emitió un documento relacionado, del doc o de su XML.
/// </summary>
public readonly record struct EmisorOrigen(string Documento, string Rfc);

/// <summary>
/// Resultado de comparar el emisor esperado de un documento que ya se capturó con los de sus relacionados.
/// </summary>
public readonly record struct RevisionEmisor(bool Permite, string Motivo, int SinEmisorConocido);

/// <summary>
/// Compara entre sí los datos del EMISOR de los documentos de una misma caja o cancelación.
///
/// CONTEXTO DE NEGOCIO. Cada RFC es un emisor independiente: cada uno timbra con su propio CSD.
/// Por eso una caja no mezcla documentos de dos RFC (no se puede hacer una sola
/// venta de dos RFC), y por eso una nota de crédito, un complemento o una cancelación deben salir con el
/// mismo RFC que emitió el documento que ya se capturó: si no, el SAT los rechaza porque el UUID al que
/// apuntan no fue emitido por ese emisor.
///
/// Esta guarda no cambia nada de los agregados: <see cref="NotaCredito"/>, <see cref="ComplementoPago"/>,
/// <see cref="CancelacionFactura"/> y <see cref="CancelacionComplemento"/> siguen sin conocer el RFC que
/// los emite; el emisor es un dato operativo del capturista, igual que la sucursal. Aquí solo se
/// *compara*, para que Revisar muestre el aviso y, si ya estaba guardado, bloquee timbrar antes de
/// invocar al PAC en vez de timbrar mal y pagar la cancelación. La comparación es de texto exacto sobre el
/// RFC normalizado (mayúsculas, sin guiones ni espacios).
///
/// En el historial, de grueso a fino: FacturaCabecera.RfcEmisor (lo que el capturista tecleó) → el RFC del
/// propio XML (lo deriva <see cref="RfcDelXml"/> y puede inferirse hasta cuando no se guardó). Un documento
/// en el que NO se puede conocer el emisor (captura anterior a que se guardara, o Pagada sin XML, p. ej.
/// timbrada a mano) no se da por malo: si algunos sí se conocen, se avisa solo con los que difieren.
/// </summary>
public static class EmisorFactura
{
    /// <summary>
    /// Largo máximo de un RFC del SAT: el de persona física, que tiene 13 caracteres
    /// (<c>AAAA010101AAA</c>); el de persona moral tiene 12 (<c>AAA010101AAA</c>).
    /// </summary>
    public const int LargoMaximo = 13;

    /// <summary>Forma canónica de un RFC: mayúsculas y sin espacios ni guiones de separación.</summary>
    public static string Normalizar(string? rfc)
    {
        // Null, empty or blank input gives an empty string, which then never passes EsRfc, so
        // callers treat it as "emitter unknown".
        if (string.IsNullOrWhiteSpace(rfc)) return string.Empty;
        var sb = new System.Text.StringBuilder(rfc.Length);
        // Trim runs before the upper-casing and the inner loop drops every space and hyphen
        // anywhere, so " aaa-010101-aaa " becomes "AAA010101AAA".
        foreach (var c in rfc.Trim().ToUpperInvariant())
        {
            if (char.IsWhiteSpace(c) || c == '-') continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Indica si un valor tiene forma de RFC (persona física o moral): letras con Ñ/&amp; y el
    /// formato de 12 o 13 caracteres. No valida el dígito verificador.
    /// </summary>
    public static bool EsRfc(string? rfc) => FormatoRfc.IsMatch(Normalizar(rfc));

    /// <summary>
    /// El RFC del nodo <c>&lt;Emisor&gt;</c> de un comprobante timbrado: es el RFC con que el PAC timbró,
    /// que no tiene por qué ser el de la fila (un documento pudo haberse emitido antes de guardar el RFC
    /// de la caja, o con otro activo). Si el XML no se puede leer o no trae un RFC válido, vacío.
    /// </summary>
    public static string RfcDelXml(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return string.Empty;

        // The opening tag is isolated first so that the Rfc match below can only read attributes
        // of the Emisor element itself, never a Receptor or any node after it.
        var inicio = InicioEmisor.Match(xml);
        if (!inicio.Success) return string.Empty;

        // Solo dentro del elemento Emisor se busca su Rfc, nunca en otro nodo que se anteponga.
        var atributo = EmisorDelXml.Match(inicio.Value);
        // An Emisor element with no Rfc attribute counts as unreadable and yields empty rather
        // than failing.
        if (!atributo.Success) return string.Empty;

        // Group 2 is the attribute value; group 1 is only the quote used for the backreference.
        // The escaped ampersand is restored because RFCs may contain &.
        var rfc = Normalizar(atributo.Groups[2].Value.Replace("&amp;", "&", StringComparison.Ordinal));
        return EsRfc(rfc) ? rfc : string.Empty;
    }

    /// <summary>
    /// ¿Coincide el RFC de los documentos que se relacionan con el RFC que está emitiendo esta caja?
    /// </summary>
    /// <param name="documento">Qué documento de escritura se va a emitir.</param>
    /// <param name="rfcQueEmite">RFC de esta caja (el que timbraría). Vacío o no-RFC → no hay con qué comparar.</param>
    /// <param name="origenes">
    /// Emisor de los documentos ya guardados que se relacionan. Un origen cuyo RFC no es un RFC válido (no se pudo
    /// determinar) no se invalida: no se sabe de quién es, y negarse a emitir una nota de crédito por
    /// desconocerlo sería peor que el defecto que esto evita.
    /// </param>
    public static RevisionEmisor Revisar(
        DocumentoConEmisor documento, string? rfcQueEmite, IEnumerable<EmisorOrigen> origenes)
    {
        var emite = Normalizar(rfcQueEmite);
        // A null sequence is treated as empty, and the list is materialized once because it is
        // both counted and iterated.
        var lista = (origenes ?? Enumerable.Empty<EmisorOrigen>()).ToList();

        // With no valid RFC on the register, the check always allows, and every related document
        // is reported as without a known emitter.
        if (!EsRfc(emite))
        {
            return new RevisionEmisor(true,
                "Esta caja no tiene un RFC de emisor capturado: no hay contra qué comparar el emisor de los documentos relacionados.",
                lista.Count);
        }

        if (lista.Count == 0)
            return new RevisionEmisor(true, "No hay un documento relacionado cuyo emisor revisar.", 0);

        var desconocidos = 0;
        var diferentes = new List<(string Documento, string Rfc)>();
        foreach (var origen in lista)
        {
            var rfcOrigen = Normalizar(origen.Rfc);
            // An origin with no valid RFC is counted but never blocks; only an RFC that is both
            // known and different stops emission.
            if (!EsRfc(rfcOrigen)) { desconocidos++; continue; }
            // Ordinal comparison is enough because both sides are already normalized.
            if (string.Equals(rfcOrigen, emite, StringComparison.Ordinal)) continue;

            diferentes.Add((string.IsNullOrWhiteSpace(origen.Documento) ? "(sin folio)" : origen.Documento.Trim(), rfcOrigen));
        }

        // Allowed only when no known origin differs, whether or not some origins were unknown.
        if (diferentes.Count == 0)
        {
            var quien = desconocidos == 0
                ? $"El emisor coincide: los documentos relacionados los emitió {emite}, el RFC de esta caja."
                : $"De {desconocidos} documento(s) relacionado(s) no se conoce el emisor (anteriores a que se guardara y sin XML timbrado): no se detiene. Los demás los emitió {emite}.";
            return new RevisionEmisor(true, quien, desconocidos);
        }

        // One distinct foreign RFC gives a concrete register to use; several foreign RFCs mean the
        // documents cannot share one voucher.
        var rfcsDiferentes = diferentes.Select(d => d.Rfc).Distinct().ToList();
        var detalle = string.Join(", ", diferentes.Select(d => $"{d.Documento} ({d.Rfc})"));
        string accion = rfcsDiferentes.Count == 1
            ? $"Hágalo desde una caja configurada con el RFC {rfcsDiferentes[0]}."
            : "Los documentos son de emisores distintos: no se pueden juntar en un mismo comprobante; hágalo por separado desde la caja de cada RFC.";

        // The message depends on the document type; an unlisted type falls back to the generic
        // text.
        var motivo = documento switch
        {
            DocumentoConEmisor.NotaCredito =>
                $"La nota de crédito saldría con el RFC {emite} (el de esta caja), pero la factura que acredita la emitió otro RFC: {detalle}. " +
                "Una nota de crédito tiene que emitirla el mismo RFC que emitió la factura. " + accion,

            DocumentoConEmisor.Sustitucion =>
                $"Esta factura sustituye a un comprobante que emitió otro RFC: {detalle}; esta caja timbra como {emite}. " +
                "El comprobante que sustituye a otro tiene que emitirlo el mismo RFC. " + accion,

            DocumentoConEmisor.ComplementoPago =>
                $"El complemento de pago saldría con el RFC {emite} (el de esta caja), pero ampara facturas de otro RFC: {detalle}. " +
                "Solo el emisor de la factura puede emitir su complemento de pago. " + accion,

            DocumentoConEmisor.CancelacionFactura =>
                $"Esta factura la emitió otro RFC: {detalle}; esta caja cancela como {emite}. " +
                "Solo el emisor puede cancelarla, y el SAT rechazaría la solicitud. " + accion,

            DocumentoConEmisor.CancelacionComplemento =>
                $"Este complemento de pago lo emitió otro RFC: {detalle}; esta caja cancela como {emite}. " +
                "Solo el emisor puede cancelarlo, y el SAT rechazaría la solicitud. " + accion,

            _ => $"El documento relacionado lo emitió otro RFC ({detalle}) y esta caja emite como {emite}. " + accion
        };

        return new RevisionEmisor(false, motivo, desconocidos);
    }

    /// <summary>
    /// Three or four letters, six digits, three alphanumerics: 12 characters for a legal entity, 13
    /// for an individual. Input is expected already normalized to upper case.
    /// </summary>
    private static readonly Regex FormatoRfc = new(
        @"^[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}$",
        RegexOptions.CultureInvariant);

    // El atributo Rfc que cuelga del EMISOR: se busca en el inicio del elemento (la apertura entera, que
    // puede cruzar varias líneas), para que un Rfc de otro nodo no se confunda con él.
    private static readonly Regex EmisorDelXml = new(
        @"<(?:[A-Za-z_][\w.\-]*:)?Emisor\b[^>]*?\sRfc\s*=\s*([""'])(.*?)\1",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static readonly Regex InicioEmisor = new(
        @"<(?:[A-Za-z_][\w.\-]*:)?Emisor\b[^>]*>",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);
}
