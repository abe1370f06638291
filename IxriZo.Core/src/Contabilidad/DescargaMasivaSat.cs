/*
 * Builds the signed SOAP envelopes for the SAT bulk CFDI download and parses the replies and the
 * downloaded zip packages; no service is called here. Authentication signs a WS-Security timestamp
 * using exclusive canonicalization. The request, verification and download bodies come from
 * DescargaMasivaSobres. Each gets an enveloped XMLDSig signature appended inside the first child
 * of its root, and DescargaMasivaSobres.Sobre then wraps it. Every reply reader goes through
 * Cargar, so bad XML and SOAP faults become a failed RespuestaSat instead of an exception.
 * LeerDescarga hands back zip bytes that LeerPaquete splits into entries and reads as CFDI XML or
 * as metadata rows separated by «~».
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Descarga masiva de CFDI del SAT: los sobres firmados con la e.firma (autenticación con
/// WS-Security, y la solicitud, verificación y descarga con firma XMLDSig en el elemento de la
/// petición) y la lectura de sus respuestas y de los paquetes. Los cuerpos los arma
/// <see cref="DescargaMasivaSobres"/>; aquí no se llama a ningún servicio.
/// </summary>
public static class DescargaMasivaSat
{
    /// <summary>
    /// Namespace and algorithm URIs are written literally into the envelopes. Both signing paths
    /// use RSA-SHA1 signatures over SHA-1 digests.
    /// </summary>
    private const string NsU = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private const string NsO = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string NsDs = "http://www.w3.org/2000/09/xmldsig#";
    private const string X509v3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
    private const string Base64Binary = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";
    private const string ExcC14n = "http://www.w3.org/2001/10/xml-exc-c14n#";
    private const string C14n = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
    private const string RsaSha1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
    private const string Sha1 = "http://www.w3.org/2000/09/xmldsig#sha1";
    private const string Enveloped = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";

    // ------------------------------------------------------------------ sobres

    /// <summary>Sobre de autenticación: el sello de tiempo (5 minutos) firmado con la e.firma.</summary>
    public static string SobreAutenticacion(LlaveFirma llave, DateTime utc, string idToken)
    {
        // No time-zone conversion is done, so the caller must pass UTC; the literal Z and
        // millisecond precision are fixed by the format string.
        string creado = utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        string expira = utc.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        // The timestamp is digested as a standalone fragment that declares its own u namespace.
        // Under exclusive canonicalization that fragment must give the same bytes as the copy in
        // the header, which inherits u from Envelope. So the Id "_0" and the Created and Expires
        // text must match that copy exactly.
        string sello = $"<u:Timestamp xmlns:u=\"{NsU}\" u:Id=\"_0\"><u:Created>{creado}</u:Created><u:Expires>{expira}</u:Expires></u:Timestamp>";
        // The reference URI "#_0" points to the timestamp. The resulting SignedInfo string is then
        // canonicalized and signed, and that string is also embedded verbatim in the envelope.
        string firmado = InfoFirmada(ExcC14n, "#_0", $"<Transforms><Transform Algorithm=\"{ExcC14n}\"></Transform></Transforms>",
            Digerir(Canonica(sello, exclusiva: true)));
        string firma = Firmar(llave, Canonica(firmado, exclusiva: true));
        // The caller's idToken is used twice: as the Id of the BinarySecurityToken and in the
        // KeyInfo Reference URI. This links the signature to the embedded certificate.
        return $"<s:Envelope xmlns:s=\"{DescargaMasivaSobres.NsSoap}\" xmlns:u=\"{NsU}\"><s:Header>"
             + $"<o:Security s:mustUnderstand=\"1\" xmlns:o=\"{NsO}\">"
             + $"<u:Timestamp u:Id=\"_0\"><u:Created>{creado}</u:Created><u:Expires>{expira}</u:Expires></u:Timestamp>"
             + $"<o:BinarySecurityToken u:Id=\"{idToken}\" ValueType=\"{X509v3}\" EncodingType=\"{Base64Binary}\">{llave.CertificadoBase64}</o:BinarySecurityToken>"
             + $"<Signature xmlns=\"{NsDs}\">{firmado}<SignatureValue>{firma}</SignatureValue>"
             + $"<KeyInfo><o:SecurityTokenReference><o:Reference ValueType=\"{X509v3}\" URI=\"#{idToken}\"/></o:SecurityTokenReference></KeyInfo></Signature>"
             + "</o:Security></s:Header><s:Body><Autentica xmlns=\"http://DescargaMasivaTerceros.gob.mx\"/></s:Body></s:Envelope>";
    }

    /// <summary>Sobre de la solicitud de descarga, firmado.</summary>
    public static string SobreSolicitud(SolicitudDescarga solicitud, LlaveFirma llave)
        => Sobre(DescargaMasivaSobres.CuerpoSolicitud(solicitud, out var motivo), motivo, "solicitud", llave);

    /// <summary>Sobre de la verificación de una solicitud, firmado.</summary>
    public static string SobreVerificacion(string idSolicitud, string rfc, LlaveFirma llave)
        => Sobre(DescargaMasivaSobres.CuerpoVerificacion(rfc, idSolicitud, out var motivo), motivo, "solicitud", llave);

    /// <summary>Sobre de la descarga de un paquete, firmado.</summary>
    public static string SobreDescarga(string idPaquete, string rfc, LlaveFirma llave)
        => Sobre(DescargaMasivaSobres.CuerpoDescarga(rfc, idPaquete, out var motivo), motivo, "peticionDescarga", llave);

    /// <summary>Firma el elemento de la petición (firma envuelta, con el certificado) y pone el sobre SOAP.</summary>
    private static string Sobre(string cuerpo, string motivo, string elemento, LlaveFirma llave)
    {
        // An empty body means DescargaMasivaSobres refused to build it, and its reason is raised
        // as the exception message.
        if (cuerpo.Length == 0) throw new InvalidOperationException(motivo);
        // PreserveWhitespace keeps the body text exactly as built. Otherwise the digested bytes
        // could differ from what is sent.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(cuerpo);
        // The signed element is the root's first child, which must be an element. A leading
        // whitespace, comment or text node would make this cast throw.
        var peticion = (XmlElement)doc.DocumentElement!.FirstChild!;
        // The digest covers the request element, canonicalized inclusively. It is taken before the
        // Signature is appended, so the signature never covers itself.
        string firmado = InfoFirmada(C14n, "", $"<Transforms><Transform Algorithm=\"{Enveloped}\"></Transform></Transforms>",
            Digerir(Canonica(peticion.OuterXml, exclusiva: false)));
        string firma = Firmar(llave, Canonica(firmado, exclusiva: false));
        var cert = llave.Certificado;
        // X509SerialNumber needs a decimal number, while the certificate gives the serial number
        // in hexadecimal.
        string serie = Decimal(cert.SerialNumber);
        var nodo = new XmlDocument { PreserveWhitespace = true };
        // The issuer name is XML-escaped because distinguished names can contain characters such
        // as & or < that would break LoadXml.
        nodo.LoadXml($"<Signature xmlns=\"{NsDs}\">{firmado}<SignatureValue>{firma}</SignatureValue><KeyInfo><X509Data>"
            + $"<X509IssuerSerial><X509IssuerName>{SecurityElementEscape(cert.Issuer)}</X509IssuerName><X509SerialNumber>{serie}</X509SerialNumber></X509IssuerSerial>"
            + $"<X509Certificate>{llave.CertificadoBase64}</X509Certificate></X509Data></KeyInfo></Signature>");
        // The signature is imported into the body document and appended as the last child of the
        // signed request element.
        peticion.AppendChild(doc.ImportNode(nodo.DocumentElement!, true));
        return DescargaMasivaSobres.Sobre(doc.DocumentElement!.OuterXml);
    }

    /// <summary>
    /// The SignedInfo is built as text so that the same string can be canonicalized for signing and
    /// embedded in the Signature.
    /// </summary>
    private static string InfoFirmada(string canonicalizacion, string uri, string transformaciones, string digestion)
        => $"<SignedInfo xmlns=\"{NsDs}\"><CanonicalizationMethod Algorithm=\"{canonicalizacion}\"></CanonicalizationMethod>"
         + $"<SignatureMethod Algorithm=\"{RsaSha1}\"></SignatureMethod><Reference URI=\"{uri}\">{transformaciones}"
         + $"<DigestMethod Algorithm=\"{Sha1}\"></DigestMethod><DigestValue>{digestion}</DigestValue></Reference></SignedInfo>";

    /// <summary>
    /// The fragment is parsed on its own and run through the XmlDsig C14N transform, exclusive or
    /// inclusive. The canonical byte stream is returned.
    /// </summary>
    private static byte[] Canonica(string xml, bool exclusiva)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        Transform t = exclusiva ? new XmlDsigExcC14NTransform() : new XmlDsigC14NTransform();
        t.LoadInput(doc);
        using var s = (Stream)t.GetOutput(typeof(Stream));
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private static string Digerir(byte[] datos)
    {
        using var sha = SHA1.Create();
        return Convert.ToBase64String(sha.ComputeHash(datos));
    }

    /// <summary>
    /// Signs with PKCS#1 v1.5 padding and SHA-1 over the canonical SignedInfo bytes. The value is
    /// returned as base64 for SignatureValue.
    /// </summary>
    private static string Firmar(LlaveFirma llave, byte[] datos)
        => Convert.ToBase64String(llave.Rsa.SignData(datos, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

    /// <summary>El número de serie del certificado (hexadecimal) en decimal, como lo pide X509SerialNumber.</summary>
    private static string Decimal(string hex)
    {
        // Decimal digits are kept least significant first. For each hex digit, the whole number is
        // multiplied by 16 and the digit is added as the initial carry. For example, "1F": after
        // '1' the list is [1]; after 'F', 1*16+15=31 gives [1] with carry 3, so [1,3], reversed
        // "31".
        var digitos = new List<int> { 0 };
        foreach (char h in hex)
        {
            // A character that is not a hex digit makes Convert.ToInt32 throw FormatException.
            int acarreo = Convert.ToInt32(h.ToString(), 16);
            for (int i = 0; i < digitos.Count; i++)
            {
                int v = digitos[i] * 16 + acarreo;
                digitos[i] = v % 10;
                acarreo = v / 10;
            }
            // Any carry left after the existing digits becomes new high-order digits.
            for (; acarreo > 0; acarreo /= 10) digitos.Add(acarreo % 10);
        }
        // Reversing puts the most significant digit first. Empty or all-zero input yields "0",
        // because the list starts as [0].
        return string.Concat(Enumerable.Reverse(digitos));
    }

    /// <summary>
    /// A null result from Escape becomes an empty string, so the interpolated XML never contains
    /// "null" text.
    /// </summary>
    private static string SecurityElementEscape(string s) => System.Security.SecurityElement.Escape(s) ?? "";

    // ------------------------------------------------------------------ respuestas

    /// <summary>El token de la autenticación (o el error del SAT).</summary>
    public static RespuestaSat LeerAutenticacion(string xml)
    {
        var doc = Cargar(xml, out var falla);
        if (doc is null) return Mala(falla);
        // Elements are matched by local name only, so any prefix or namespace the SAT uses is
        // accepted. The first match anywhere in the reply wins.
        var token = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "AutenticaResult")?.Value;
        // When no token comes back, the SOAP fault text is preferred over the generic message.
        return string.IsNullOrEmpty(token)
            ? Mala(Falta(doc) ?? "El SAT no devolvió el token de autenticación.")
            : new RespuestaSat(true, "", "Autenticado.", token, Array.Empty<string>(), 0, EstadoSolicitud.Desconocido);
    }

    /// <summary>El número de la solicitud aceptada (CodEstatus 5000) o el motivo del rechazo.</summary>
    public static RespuestaSat LeerSolicitud(string xml)
    {
        var r = Resultado(xml, "SolicitaDescargaResult", out var falla);
        if (r is null) return Mala(falla);
        // In this reader, 5000 is the only status treated as success; the status code and message
        // are passed through either way.
        string cod = Attr(r, "CodEstatus");
        return new RespuestaSat(cod == "5000", cod, Attr(r, "Mensaje"), Attr(r, "IdSolicitud"), Array.Empty<string>(), 0,
            EstadoSolicitud.Desconocido);
    }

    /// <summary>El estado de la solicitud, cuántos CFDI trae y sus paquetes.</summary>
    public static RespuestaSat LeerVerificacion(string xml)
    {
        var r = Resultado(xml, "VerificaSolicitudDescargaResult", out var falla);
        if (r is null) return Mala(falla);
        string cod = Attr(r, "CodEstatus");
        var estado = DescargaMasivaSobres.LeerEstado(Attr(r, "EstadoSolicitud"));
        // Package ids are the direct children named IdsPaquetes, trimmed, with blank ones dropped.
        var paquetes = r.Elements().Where(e => e.Name.LocalName == "IdsPaquetes").Select(e => e.Value.Trim())
            .Where(p => p.Length > 0).ToList();
        // A missing or unparseable NumeroCFDIs leaves the count at 0 instead of failing.
        int.TryParse(Attr(r, "NumeroCFDIs"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n);
        // On success, the message explains the request state; otherwise it is the SAT's own
        // Mensaje.
        string mensaje = cod == "5000" ? DescargaMasivaSobres.Explicar(estado) : Attr(r, "Mensaje");
        return new RespuestaSat(cod == "5000", cod, mensaje, null, paquetes, n, estado);
    }

    /// <summary>El paquete (zip) descargado; queda en <paramref name="zip"/> (null si no vino).</summary>
    public static RespuestaSat LeerDescarga(string xml, ref byte[]? zip)
    {
        // zip is cleared first, so every failure path leaves it null.
        zip = null;
        var doc = Cargar(xml, out var falla);
        if (doc is null) return Mala(falla);
        var resp = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "respuesta");
        string cod = resp is null ? "" : Attr(resp, "CodEstatus");
        // Paquete carries the zip as base64 text. A missing element reads as empty, which counts
        // as no package.
        string paquete = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Paquete")?.Value ?? "";
        if (cod == "5000" && paquete.Length > 0)
        {
            // Invalid base64 throws FormatException here; it is not caught.
            zip = Convert.FromBase64String(paquete);
            return new RespuestaSat(true, cod, resp is null ? "" : Attr(resp, "Mensaje"), null, Array.Empty<string>(), 0, EstadoSolicitud.Terminada);
        }
        // When a respuesta element exists, its Mensaje and code are reported. Otherwise a SOAP
        // fault, or else a generic message, is reported.
        return Mala(resp is null ? Falta(doc) ?? "El SAT no devolvió el paquete." : Attr(resp, "Mensaje"), cod);
    }

    private static XElement? Resultado(string xml, string nombre, out string falla)
    {
        var doc = Cargar(xml, out falla);
        if (doc is null) return null;
        var r = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == nombre);
        // falla is set only when the expected element is missing, so callers check for null before
        // using it.
        if (r is null) falla = Falta(doc) ?? "El SAT contestó algo que no es la respuesta esperada.";
        return r;
    }

    private static XDocument? Cargar(string xml, out string falla)
    {
        falla = "";
        // A null reply becomes "", which fails to parse and falls into the not-XML message.
        try { return XDocument.Parse(xml ?? ""); }
        catch (XmlException ex) { falla = "La respuesta del SAT no es XML: " + ex.Message; return null; }
    }

    /// <summary>El texto de una falla SOAP, si la respuesta la trae.</summary>
    private static string? Falta(XDocument doc)
        => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value is { Length: > 0 } f
            ? "El SAT respondió con un error: " + f : null;

    /// <summary>
    /// A missing attribute reads as an empty string, so comparisons such as cod == "5000" need no
    /// null check.
    /// </summary>
    private static string Attr(XElement e, string nombre) => e.Attribute(nombre)?.Value ?? "";

    private static RespuestaSat Mala(string mensaje, string cod = "")
        => new(false, cod, mensaje, null, Array.Empty<string>(), 0, EstadoSolicitud.Desconocido);

    // ------------------------------------------------------------------ paquetes

    /// <summary>
    /// Los comprobantes de un paquete: cada XML de CFDI, o los renglones del archivo de metadatos
    /// (separados por «~»). Lo que no se puede leer se anota en <paramref name="avisos"/>.
    /// </summary>
    public static List<CfdiDelSat> LeerPaquete(byte[] zip, List<string> avisos)
    {
        var lista = new List<CfdiDelSat>();
        foreach (var (nombre, datos) in Entradas(zip, avisos))
        {
            // Each entry is decoded as UTF-8 and any leading byte-order mark is removed before
            // parsing.
            string texto = new UTF8Encoding(false).GetString(datos).TrimStart('\uFEFF');
            // The file extension decides the reader: .xml is parsed as a CFDI. Anything else is
            // read as metadata with its first line skipped as a header. Unreadable metadata rows
            // are dropped without a warning.
            if (nombre.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                var c = DeXml(texto);
                if (c is null) avisos.Add($"{nombre}: no es un CFDI que se pueda leer.");
                else lista.Add(c);
            }
            else
                foreach (var renglon in texto.Split('\n').Skip(1))
                    if (DeMetadatos(renglon.Trim('\r')) is { } m) lista.Add(m);
        }
        return lista;
    }

    private static CfdiDelSat? DeXml(string xml)
    {
        XDocument doc;
        try { doc = XDocument.Parse(xml); } catch (XmlException) { return null; }
        var raiz = doc.Root;
        var timbre = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "TimbreFiscalDigital");
        // A document that is not XML or has no TimbreFiscalDigital anywhere is rejected.
        if (raiz is null || timbre is null) return null;
        var emisor = raiz.Elements().FirstOrDefault(e => e.Name.LocalName == "Emisor");
        var receptor = raiz.Elements().FirstOrDefault(e => e.Name.LocalName == "Receptor");
        // The UUID is uppercased, as it is for metadata rows. Emisor and Receptor are looked up
        // only as direct children of the root; if either is missing, its RFC and name are empty
        // strings.
        return new CfdiDelSat(Attr(timbre, "UUID").ToUpperInvariant(),
            emisor is null ? "" : Attr(emisor, "Rfc"), emisor is null ? "" : Attr(emisor, "Nombre"),
            receptor is null ? "" : Attr(receptor, "Rfc"), receptor is null ? "" : Attr(receptor, "Nombre"),
            Fecha(Attr(raiz, "Fecha")), Importe(Attr(raiz, "Total")), Attr(raiz, "TipoDeComprobante"), true, null, xml);
    }

    /// <summary>Un renglón de metadatos: Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~
    /// FechaEmision~FechaCertificacionSat~Monto~EfectoComprobante~Estatus~FechaCancelacion.</summary>
    private static CfdiDelSat? DeMetadatos(string renglon)
    {
        var c = renglon.Split('~');
        // Rows with fewer than 11 fields or an empty UUID are rejected. G returns "" past the end,
        // so a row without field 11 gets a null cancellation date.
        if (c.Length < 11 || c[0].Trim().Length == 0) return null;
        string G(int i) => i < c.Length ? c[i].Trim() : "";
        // Fields 5 and 7 are not read. Field 10 becomes true only when it is exactly "1".
        return new CfdiDelSat(G(0).ToUpperInvariant(), G(1), G(2), G(3), G(4), Fecha(G(6)), Importe(G(8)), G(9),
            G(10) == "1", Fecha(G(11)), null);
    }

    private static DateTime? Fecha(string s)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    private static decimal? Importe(string s)
        => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>Las entradas del zip, leídas de su directorio central (inflado con DeflateStream).</summary>
    private static IEnumerable<(string Nombre, byte[] Datos)> Entradas(byte[] zip, List<string> avisos)
    {
        var salida = new List<(string, byte[])>();
        // The end-of-central-directory record is searched for backward, starting 22 bytes from the
        // end (its minimum size), so a trailing archive comment is skipped. An archive shorter
        // than 22 bytes never enters the loop.
        int fin = -1;
        for (int i = zip.Length - 22; i >= 0; i--)
            if (BitConverter.ToUInt32(zip, i) == 0x06054b50) { fin = i; break; }
        if (fin < 0) { avisos.Add("El paquete no es un zip."); return salida; }
        // Offset 10 of that record holds the entry count, and offset 16 holds where the central
        // directory starts.
        int total = BitConverter.ToUInt16(zip, fin + 10), p = (int)BitConverter.ToUInt32(zip, fin + 16);
        // The walk stops at the declared count, at the end of the buffer, or at the first record
        // without the central header signature.
        for (int k = 0; k < total && p + 46 <= zip.Length && BitConverter.ToUInt32(zip, p) == 0x02014b50; k++)
        {
            // Method 0 means stored. Any other method is inflated as raw deflate.
            int metodo = BitConverter.ToUInt16(zip, p + 10);
            int comprimido = (int)BitConverter.ToUInt32(zip, p + 20), largo = (int)BitConverter.ToUInt32(zip, p + 24);
            int lNombre = BitConverter.ToUInt16(zip, p + 28), lExtra = BitConverter.ToUInt16(zip, p + 30), lComent = BitConverter.ToUInt16(zip, p + 32);
            int local = (int)BitConverter.ToUInt32(zip, p + 42);
            string nombre = Encoding.UTF8.GetString(zip, p + 46, lNombre);
            // p moves past the name, extra field and comment before any continue, so skipping an
            // entry does not break the walk.
            p += 46 + lNombre + lExtra + lComent;
            // Data starts after the 30-byte fixed local header plus the local name and extra-field
            // lengths, which can differ from the central ones.
            int datos = local + 30 + BitConverter.ToUInt16(zip, local + 26) + BitConverter.ToUInt16(zip, local + 28);
            // Names ending in "/" are folder entries and carry no data.
            if (nombre.EndsWith("/")) continue;
            try
            {
                if (metodo == 0) salida.Add((nombre, zip.Skip(datos).Take(largo).ToArray()));
                else
                {
                    // The compressed size bounds the input stream. Only InvalidDataException from
                    // corrupt deflate data is caught; the entry is then skipped and the warning is
                    // recorded.
                    using var entrada = new DeflateStream(new MemoryStream(zip, datos, comprimido), CompressionMode.Decompress);
                    using var ms = new MemoryStream();
                    entrada.CopyTo(ms);
                    salida.Add((nombre, ms.ToArray()));
                }
            }
            catch (InvalidDataException ex) { avisos.Add($"{nombre}: {ex.Message}"); }
        }
        return salida;
    }
}
