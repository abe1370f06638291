namespace IxriZo.Core.Compras;

/// <summary>
/// El folio fiscal (UUID) de la factura de una compra: hoy el
/// UUID de una compra importada de un XML llega dentro de la bitácora y no se
/// puede ligar a la compra, con lo que pierde utilidad: no se busca una factura
/// por su folio fiscal, no se ve en la compra y no se reconoce cuando llega otra
/// vez. Aquí se planta UN lugar para guardarlo y trae, de la propia factura,
/// los datos que la ligan al proveedor correcto.
///
/// La regla del alcance: se MUESTRA el UUID de lo
/// guardado y no se valida contra el SAT. Lo que sí se hace es revisarlo de
/// FORMA y que su RFC coincida con el del proveedor del documento.
/// </summary>
public static class UuidCfdi
{
    /// <summary>Largo del folio fiscal: 36 caracteres, con sus cuatro guiones.</summary>
    public const int Largo = 36;

    /// <summary>
    /// Tolerancia entre el total del XML y el del documento. Más allá de un
    /// peso se advierte: puede ser la factura de OTRO pedido.
    /// </summary>
    public static readonly decimal ToleranciaTotal = 1.00m;

    /// <summary>El texto del origen como se guarda.</summary>
    public static string Texto(Origen o) => o switch
    {
        Origen.Xml => "XML",
        Origen.Manual => "MANUAL",
        _ => "BITACORA"
    };

    /// <summary>El origen guardado, ya en lo que se enseña.</summary>
    public static string OrigenLegible(string? guardado)
    {
        // Null and blank input both end up as "" and display as empty. An unknown origin is shown
        // as stored, trimmed and uppercased.
        var v = (guardado ?? "").Trim().ToUpperInvariant();
        return v switch
        {
            "XML" => "XML del proveedor",
            "MANUAL" => "capturado a mano",
            "BITACORA" => "bitácora de importación",
            "" => "",
            _ => v
        };
    }

    /// <summary>
    /// Normaliza un UUID capturado o leído de un XML: quitar los espacios y las
    /// llaves que algunos generadores ponen alrededor, y pasarlo a mayúsculas
    /// —el UUID se compara sin importar mayúsculas/minúsculas, como el RFC—.
    /// Vacío o sólo espacios devuelve null: "no hay" es un estado, no el texto
    /// " ".
    /// </summary>
    public static string? Normalizar(string? texto)
    {
        // Null, empty or whitespace-only input returns null, never an empty string.
        if (string.IsNullOrWhiteSpace(texto)) return null;
        var sb = new System.Text.StringBuilder(texto.Length);
        foreach (var ch in texto)
        {
            // Whitespace anywhere is removed, not only at the ends. A UUID pasted with inner
            // spaces still normalizes.
            if (char.IsWhiteSpace(ch)) continue;
            sb.Append(ch);
        }
        var t = sb.ToString();
        // Las llaves alrededor del UUID se aceptan y se guarda sin ellas.
        if (t.Length >= 2 && t[0] == '{' && t[^1] == '}') t = t.Substring(1, t.Length - 2);
        // The result is uppercased, so the format check only needs to accept A-F.
        return t.Length == 0 ? null : t.ToUpperInvariant();
    }

    /// <summary>
    /// ¿Tiene la forma de un folio fiscal? Cinco grupos hexadecimales de 8-4-4-4-12
    /// (36 caracteres con guiones). No es la consulta con el SAT: es la forma, que es
    /// lo que se puede revisar offline y lo que atrapa el UUID capturado como una
    /// palabra o con un dígito de menos, que es como se captura a mano.
    /// </summary>
    public static bool EsValido(string? uuid)
    {
        var t = Normalizar(uuid);
        // The length is checked after normalization, so braces and spaces do not count toward the
        // 36.
        if (t == null || t.Length != Largo) return false;
        for (var i = 0; i < t.Length; i++)
        {
            var c = t[i];
            // The hyphens sit at positions 8, 13, 18 and 23, which gives groups of 8-4-4-4-12.
            var esGuion = i == 8 || i == 13 || i == 18 || i == 23;
            if (esGuion) { if (c != '-') return false; continue; }
            var esDigito = c >= '0' && c <= '9';
            var esHex = (c >= 'A' && c <= 'F');
            if (!esDigito && !esHex) return false;
        }
        return true;
    }

    /// <summary>
    /// La revisión de lo que se capturó a mano en el campo del UUID. En blanco es
    /// válido —la compra puede no traer factura—; si trae algo y no tiene la
    /// forma de un folio fiscal, se corrige ANTES de guardar, que es el punto:
    /// el UUID mal capturado es lo que nunca casa con el del XML.
    /// </summary>
    public static Revision RevisarCapturado(string? texto)
    {
        var norm = Normalizar(texto);
        // A blank entry is accepted with a null Uuid, meaning nothing is saved.
        if (norm == null) return new Revision(true, null, "");
        if (!EsValido(norm))
            return new Revision(false, null,
                "El folio fiscal (UUID) «" + (texto ?? "").Trim() + "» no tiene la forma de un UUID: son "
                + Largo + " caracteres, dígitos y letras de la A a la F en grupos de 8-4-4-4-12 "
                + "separados por guiones, como aparece en la factura impresa o en su XML. "
                + "Corríjalo o déjelo vacío.");
        // On success the normalized form is returned, without braces and in uppercase, so that
        // later ordinal comparisons match.
        return new Revision(true, norm, "");
    }

    /// <summary>
    /// La regla de la reasignación del folio fiscal de una COMPRA: la misma que
    /// la del documento con nombre propio, con la compra como documento.
    /// </summary>
    public static RevisionAsignacion RevisarAsignacion(
        bool compraCancelada,
        string? uuidActual, string? origenActual,
        string uuidNuevo,
        bool traeXml, string? rfcEmisorXml, string? rfcProveedor,
        decimal? totalXml, decimal totalCompra)
        => RevisarAsignacion(
            DocumentoUuid.Compra, compraCancelada, uuidActual, origenActual,
            uuidNuevo, traeXml, rfcEmisorXml, rfcProveedor, totalXml, totalCompra);

    /// <summary>
    /// La misma regla, para la compra o el GASTO al que se le asigna el folio
    /// fiscal. El texto de cada aviso dice de qué documento se trata. El origen
    /// textual del UUID guardado es el mismo para los dos documentos
    /// (XML / MANUAL / BITACORA), de modo que se decide igual para ambos.
    /// </summary>
    public static RevisionAsignacion RevisarAsignacion(
        DocumentoUuid documento,
        bool cancelado,
        string? uuidActual, string? origenActual,
        string uuidNuevo,
        bool traeXml, string? rfcEmisorXml, string? rfcProveedor,
        decimal? totalXml, decimal totalDocumento)
    {
        // The checks run in a fixed order: cancelled, then format, then RFC when there is an XML,
        // then same UUID, then replacing an XML-sourced UUID, then the total warning. The first
        // failing check decides the message.
        var gasto = documento == DocumentoUuid.Gasto;
        var nombre = gasto ? "El gasto" : "La compra";
        var aEste = gasto ? "este gasto" : "esta compra";

        // Documento cancelado: no se le asigna folio, antes de cualquier otra
        // revisión.
        if (cancelado)
            return new RevisionAsignacion(false, gasto
                ? "El gasto está CANCELADO: no se le asigna folio fiscal. Si la factura es de otro gasto, asígnela a ése."
                : "La compra está CANCELADA: no se le asigna folio fiscal. Si la factura es de otra compra, asígnela a esa.",
                "", false, false);

        var uuid = Normalizar(uuidNuevo);
        if (!EsValido(uuid))
        {
            // The reason comes back empty only when the new UUID normalizes to null. That case is
            // reported as a missing folio.
            var m = RevisarCapturado(uuidNuevo).Motivo;
            return new RevisionAsignacion(false, string.IsNullOrEmpty(m) ? "Falta el folio fiscal (UUID)." : m, "", false, false);
        }

        var ocupado = Normalizar(uuidActual);
        if (traeXml)
        {
            // The issuer check runs before the same-UUID check. Re-importing an XML from a
            // different issuer is refused even when the UUID already matches.
            var motivoRfc = MotivoRfcDistinto(documento, rfcEmisorXml, rfcProveedor);
            if (motivoRfc != null)
                return new RevisionAsignacion(false, motivoRfc, "", false, false);
        }

        // El mismo UUID que ya tiene el documento, sin XML: no cambia nada y se
        // avisa —no se guarda idéntico sin decirlo.
        var mismo = ocupado != null && string.Equals(ocupado, uuid, StringComparison.Ordinal);
        // With an XML the same UUID is not refused here. It continues and ends with SoloCompleta
        // set.
        if (mismo && !traeXml)
            return new RevisionAsignacion(false,
                nombre + " ya tiene el folio fiscal " + uuid + ".", "", false, false);

        // Lo que vino del XML del proveedor NO se cambia por otro folio.
        var esCambio = ocupado != null && !mismo;
        // A change is blocked only when the stored origin is XML. Manual or log-sourced UUIDs may
        // be replaced, with EsCambio telling the caller to warn.
        if (esCambio)
        {
            var soloOrigen = (origenActual ?? "").Trim();
            // The stored origin is trimmed and compared case-insensitively against the same text
            // that Texto writes.
            if (string.Equals(soloOrigen, Texto(Origen.Xml), StringComparison.OrdinalIgnoreCase))
                return new RevisionAsignacion(false,
                    nombre + " tiene el folio fiscal " + ocupado + ", que vino del XML de su factura: no se cambia. "
                    + "Si " + (gasto ? "ese gasto" : "esa compra") + " no es de "
                    + (gasto
                        ? "esta factura, cancele el gasto y regístrelo de nuevo con la factura correcta."
                        : "esta factura, cancele la compra y regístrela de nuevo con la factura correcta."),
                    "", false, false);
        }

        // El mismo folio que ya tiene el documento, re-importando su XML: sólo
        // procede por la tercera ruta (SOLO-COMPLETAS).
        var soloCompleta = mismo && traeXml;

        // El Total del XML contra el del documento.
        var advertencia = "";
        // Without an XML total no warning is produced. The tolerance is strict, so a difference of
        // exactly 1.00 passes silently and 1.01 warns.
        if (traeXml && totalXml is decimal txml)
        {
            var diferencia = Math.Abs(txml - totalDocumento);
            if (diferencia > ToleranciaTotal)
                advertencia = gasto
                    ? $"El importe de la factura es {txml:N2} y el del gasto es {totalDocumento:N2}: "
                      + "confirme que es la factura de " + aEste + "."
                    : $"El total del XML es {txml:N2} y el de la compra es {totalDocumento:N2}: puede ser una factura parcial o de otro pedido. Confirme que es la factura de esta compra.";
        }

        // The total warning never blocks. The assignment proceeds and the caller shows the
        // warning.
        return new RevisionAsignacion(
            Procede: true,
            Motivo: "",
            Advertencia: advertencia,
            EsCambio: esCambio,
            SoloCompleta: soloCompleta);
    }

    /// <summary>
    /// RFC del emisor del XML contra el del documento. Si el XML lo emitió
    /// OTRO contribuyente, la factura no es de este emisor y se rehúsa.
    /// La comparación ignora mayúsculas, y del RFC del proveedor también guiones
    /// y espacios; NO aplica a los genéricos del SAT —XAXX/XEXX—.
    /// </summary>
    public static string? MotivoRfcDistinto(DocumentoUuid documento, string? rfcEmisorXml, string? rfcProveedor)
    {
        // Only trimming and uppercasing are applied to the XML RFC. Hyphens and spaces are
        // stripped from the supplier's RFC alone.
        var norm = (rfcEmisorXml ?? "").Trim().ToUpperInvariant();
        var nd = (rfcProveedor ?? "").Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "");
        // The generic RFCs do not identify a supplier, so they are never compared.
        var generico = nd == "XAXX010101000" || nd == "XEXX010101000";
        // The check is skipped when the supplier RFC has fewer than 12 characters, is generic, or
        // when the XML carries no RFC. A missing value is never reported as a mismatch.
        var aplica = nd.Length >= 12 && !generico && norm.Length > 0;
        // A null return means there is no objection, both when the rule does not apply and when
        // the RFCs match.
        if (!aplica || norm == nd) return null;
        var nombre = documento == DocumentoUuid.Gasto ? "el gasto" : "la compra";
        var aEste = documento == DocumentoUuid.Gasto ? "este gasto" : "esta compra";
        return $"El XML lo emitió el RFC {norm} y {nombre} es de un proveedor con RFC {nd}: no es la factura de {aEste}. "
               + "Revise que el XML sea el correcto, o corrija el RFC en la ficha del proveedor si está mal capturado.";
    }

    /// <summary>
    /// El mensaje de un UUID ya tomado por una compra, armado en un solo lugar.
    /// </summary>
    public static string MotivoRepetido(string uuid, string folioCompra)
        => MotivoRepetido(uuid, DocumentoUuid.Compra, folioCompra);

    /// <summary>
    /// El mismo mensaje, con el documento propio: el folio fiscal de un gasto
    /// también se captura a mano y un UUID no se asigna a dos documentos.
    /// </summary>
    public static string MotivoRepetido(string uuid, DocumentoUuid documento, string folio)
    {
        // Any value other than Gasto gets the purchase wording.
        if (documento == DocumentoUuid.Gasto)
            return $"El folio fiscal (UUID) {uuid} ya está en el gasto {folio}. Una factura se registra una sola vez: si es el mismo "
                   + "gasto, consúltelo en el reporte de gastos; si el UUID se capturó mal, corríjalo, o cancele el otro gasto antes de registrar éste.";
        return $"El folio fiscal (UUID) {uuid} ya está en la compra {folio}. Una factura se registra una sola vez: si es la "
               + "misma compra, consúltela; si el UUID se capturó mal, corríjalo, o cancele la otra compra antes de registrar ésta.";
    }

    /// <summary>De dónde salió el UUID que se va a guardar.</summary>
    public enum Origen
    {
        /// <summary>Del XML del proveedor: el que timbró el SAT.</summary>
        Xml,
        /// <summary>Capturado a mano en el campo del UUID.</summary>
        Manual,
        /// <summary>Una compra de bitácora donde ya estaba guardado: se respeta.</summary>
        Bitacora
    }

    /// <summary>Resultado de revisar un UUID antes de guardarlo.</summary>
    /// <param name="Procede">Si se puede guardar.</param>
    /// <param name="Uuid">El UUID normalizado que se guarda; null = no guardar nada.</param>
    /// <param name="Motivo">Por qué no procede, o "" si procede.</param>
    public readonly record struct Revision(bool Procede, string? Uuid, string Motivo);

    /// <summary>
    /// El veredicto de asignar un folio fiscal a un documento, ya detallado.
    /// </summary>
    /// <param name="Procede">Si se puede guardar la asignación.</param>
    /// <param name="Motivo">Por qué no procede cuando Procede es false; "" si procede.</param>
    /// <param name="Advertencia">El Total del XML difiere del del documento; "" si no.</param>
    /// <param name="EsCambio">El documento YA tenía un UUID distinto: se sustituye y hay que avisarlo.</param>
    /// <param name="SoloCompleta">Procede sólo por la tercera ruta (SOLO-COMPLETAS): el mismo folio que ya tenía, re-importando su XML.</param>
    public readonly record struct RevisionAsignacion(
        bool Procede, string Motivo, string Advertencia, bool EsCambio, bool SoloCompleta);

    /// <summary>
    /// Que el folio fiscal ya esté registrado en OTRA compra o en OTRO gasto.
    /// </summary>
    /// <param name="Documento">Si el folio choca con una compra o con un gasto.</param>
    /// <param name="Folio">El folio del documento donde ya está.</param>
    public readonly record struct UuidOcupado(DocumentoUuid Documento, string Folio)
    {
        /// <summary>El texto listo para mostrar.</summary>
        public string Motivo(string uuid) => UuidCfdi.MotivoRepetido(uuid, Documento, Folio);
    }

    /// <summary>
    /// Dónde se registra el folio fiscal: una factura de MERCANCÍAS (compra) o
    /// una factura de un SERVICIO (gasto). Un folio no se asigna a dos
    /// documentos, cualquiera que sea el otro.
    /// </summary>
    public enum DocumentoUuid
    {
        /// <summary>El UUID de una compra.</summary>
        Compra,
        /// <summary>El UUID de un gasto.</summary>
        Gasto
    }
}
