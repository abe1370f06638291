using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Sella el XML contable con la e.firma del contribuyente: genera la cadena original, firma con
/// SHA256 + RSA PKCS#1 v1.5 (con la llave privada en formato PKCS#8 cifrado) y deja el sello, el
/// número de certificado y el certificado en el nodo raíz
/// <c>&lt;catalogocuentas&gt;</c> / <c>&lt;balanza&gt;</c> / <c>&lt;polizas&gt;</c>.
///
/// <para>
/// El sello no se guarda aparte: viaja dentro del XML, en los atributos Sello, noCertificado
/// y Certificado del nodo raíz. Antes de generar la cadena original esos atributos se quitan.
/// </para>
/// </summary>
public static class SelladorContabilidad
{
    // Atributos que se excluyen de la cadena original. Si alguno siguiera presente, la cadena
    // no sería la que el SAT calcula.
    private static readonly string[] AtributosDelSello = ["Sello", "noCertificado", "Certificado"];

    /// <summary>Genera el XML sellado: el archivo y el estatus, para que la interfaz no tenga que adivinar nada.</summary>
    public static XmlSellado Sellar(ArchivoContabilidad? archivo, LlaveFirma? llave)
    {
        if (archivo is not { Generado: true })
            return new XmlSellado("", "", "", "No hay XML que sellar: "
                + (archivo?.Motivo is { Length: > 0 } m ? m : "el generador no produjo nada."));
        if (llave is null)
            return new XmlSellado("", "", "", "No se abrió la e.firma: sin ella el XML no se puede enviar.");

        // Certificado fuera de vigencia (notBefore/notAfter): el SAT rechaza los sellos hechos con él.
        var ahoraCert = DateTime.UtcNow;
        // Both bounds are compared in UTC because NotAfter/NotBefore come back in local time.
        if (ahoraCert > llave.Certificado.NotAfter.ToUniversalTime())
            return new XmlSellado("", archivo.NombreArchivo, ""
                , $"La e.firma VENCIÓ el {llave.Certificado.NotAfter:dd/MM/yyyy}. El sello saldría y el SAT "
                + "lo rechazaría: hay que renovarla en el portal del SAT antes de enviar.");
        if (ahoraCert < llave.Certificado.NotBefore.ToUniversalTime())
            return new XmlSellado("", archivo.NombreArchivo, ""
                , $"La e.firma empieza a ser válida el {llave.Certificado.NotBefore:dd/MM/yyyy}: todavía no "
                + "se puede sellar con ella. Revise la fecha de esta computadora.");

        // No se sella con la e.firma de OTRA persona y se manda firmado como si fuera de este contribuyente.
        string rDoc = LeerAtributo(archivo.Xml, "RFC").Trim();
        string rCert = (llave.RfcDelCertificado ?? "").Trim();
        // The RFC check is skipped when either side is empty, so a document without an RFC
        // attribute is still signed.
        if (rDoc.Length > 0 && rCert.Length > 0 && !rDoc.Equals(rCert, StringComparison.OrdinalIgnoreCase))
            return new XmlSellado("", archivo.NombreArchivo, ""
                , $"La e.firma es de {rCert} y el archivo es de {rDoc}: se sella con la e.firma del MISMO contribuyente.");

        try
        {
            // El XML entra sin sello ni número de certificado: sellar dos veces produciría una
            // cadena original distinta de la que el SAT espera.
            string sinSello = QuitarAtributosDelSello(archivo.Xml);

            // The cadena generator reports failure with an empty string plus a reason rather than
            // an exception.
            string cadena = CadenaOriginalContabilidad.Generar(sinSello, out var motivoCadena);
            if (cadena.Length == 0)
                return new XmlSellado("", archivo.NombreArchivo, "", motivoCadena);

            // PKCS#1 v1.5 con SHA-256.
            string sello = Convert.ToBase64String(
                llave.Rsa.SignData(Encoding.UTF8.GetBytes(cadena), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // Attributes go into the XML that had them stripped, so a re-signed file never carries
            // two Sello attributes.
            string final = InsertarAtributos(sinSello, sello, llave.NoCertificado, llave.CertificadoBase64);

            // Nunca se entrega un archivo que el SAT va a rechazar: se manda la falla.
            var fallas = EsquemasContabilidadElectronica.Validar(final);
            // Only the first three schema failures are shown, to keep the message short.
            if (fallas.Count > 0)
                return new XmlSellado("", archivo.NombreArchivo, "",
                    "El archivo sellado no cumple el esquema del SAT y no se entrega: "
                    + string.Join(" · ", fallas.Take(3)));

            return new XmlSellado(final, archivo.NombreArchivo, sello,
                $"Sellado con la e.firma de {llave.RfcDelCertificado} (certificado {llave.NoCertificado}, "
                + $"vence el {llave.VenceEl:dd/MM/yyyy}).", cadena);
        }
        catch (CryptographicException ex)
        {
            return new XmlSellado("", archivo.NombreArchivo, "", "No se pudo firmar con la e.firma: " + ex.Message);
        }
    }

    /// <summary>
    /// Comprueba el sello SOBRE EL XML: recompone la misma cadena original y la verifica contra
    /// el sello y el certificado que el propio XML trae.
    /// </summary>
    public static bool Verificar(string? xmlSellado, out string motivo)
    {
        motivo = "";
        if (string.IsNullOrWhiteSpace(xmlSellado)) { motivo = "No hay XML que verificar."; return false; }

        string sello = LeerAtributo(xmlSellado, "Sello");
        string certB64 = LeerAtributo(xmlSellado, "Certificado");
        if (sello.Length == 0) { motivo = "El XML no trae el atributo Sello: no está sellado."; return false; }
        if (certB64.Length == 0) { motivo = "El XML no trae el atributo Certificado."; return false; }

        try
        {
            // Verification must strip the same three attributes as signing, or the rebuilt cadena
            // will differ and every signature fails.
            string cadena = CadenaOriginalContabilidad.Generar(QuitarAtributosDelSello(xmlSellado), out var why);
            if (cadena.Length == 0) { motivo = why; return false; }

            byte[] datos = Encoding.UTF8.GetBytes(cadena);
            // A bad Base64 string or certificate throws here; the general catch turns it into
            // false with a reason.
            using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certB64));
            using var rsa = cert.GetRSAPublicKey();
            if (rsa is null) { motivo = "El certificado del XML no trae llave pública RSA."; return false; }

            bool ok = rsa.VerifyData(datos, Convert.FromBase64String(sello), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            motivo = ok
                ? $"Sello válido: corresponde al certificado {NumeroDeCertificado(cert)} de {RfcDe(cert)}."
                : "El sello NO corresponde a la cadena original del XML: se modificó después de sellarlo, "
                + "o se selló algo que no es la cadena que define el SAT.";
            return ok;
        }
        catch (Exception ex)
        {
            motivo = "No se pudo verificar el sello: " + ex.Message;
            return false;
        }
    }

    /// <summary>El número de certificado como lo escribe el SAT: el serial a dígitos, nunca el hexadecimal de Windows.</summary>
    public static string NumeroDeCertificado(X509Certificate2 cert)
    {
        if (cert is null) return "";
        var bytes = cert.GetSerialNumber();
        var dig = new StringBuilder(bytes.Length);
        // Bytes are read from last to first because GetSerialNumber returns little-endian order;
        // the serial is used only if every byte is an ASCII digit, otherwise it falls back to the
        // hex SerialNumber.
        for (int i = bytes.Length - 1; i >= 0; i--)
        {
            char c = (char)bytes[i];
            if (c is >= '0' and <= '9') dig.Append(c); else { dig.Clear(); break; }
        }
        return dig.Length > 0 ? dig.ToString() : cert.SerialNumber;
    }

    /// <summary>RFC del titular: el OID 2.5.4.45 (x500UniqueIdentifier) del subject de la e.firma.</summary>
    public static string RfcDe(X509Certificate2 cert)
    {
        if (cert is null) return "";
        string subject = cert.Subject ?? "";
        foreach (var marcador in new[] { "OID.2.5.4.45=", "x500UniqueIdentifier=", "2.5.4.45=" })
        {
            int i = subject.IndexOf(marcador, StringComparison.OrdinalIgnoreCase);
            if (i < 0) continue;
            // The value ends at a comma, slash or quote; a slash appears when the identifier holds
            // two values, so only the first is taken.
            var resto = subject[(i + marcador.Length)..].TrimStart('"', ' ');
            int fin = resto.IndexOfAny([',', '/', '"']);
            return (fin < 0 ? resto : resto[..fin]).Trim();
        }
        return cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
    }

    // ------------------------------------------------------ atributos del sello ---

    private static string QuitarAtributosDelSello(string xml)
    {
        string salida = xml;
        foreach (var a in AtributosDelSello) salida = QuitarAtributo(salida, a);
        return salida;
    }

    /// <summary>Quita TODAS las apariciones del atributo, no solo la primera: el XML puede llegar sellado de una corrida anterior.</summary>
    private static string QuitarAtributo(string xml, string nombre)
    {
        while (true)
        {
            int ini = BuscarAtributo(xml, nombre, out int fin);
            if (ini < 0) return xml;
            int pre = ini;
            while (pre > 0 && (xml[pre - 1] == ' ' || xml[pre - 1] == '\t')) pre--;
            xml = xml[..pre] + xml[fin..];
        }
    }

    private static int BuscarAtributo(string xml, string nombre, out int fin)
    {
        fin = -1;
        int desde = 0;
        while (true)
        {
            int p = xml.IndexOf(nombre + "=\"", desde, StringComparison.Ordinal);
            if (p < 0) return -1;
            // El nombre tiene que llegar desde un borde de palabra: "Certificado" no debe confundirse con "noCertificado".
            bool bordeIzq = p > 0 && (xml[p - 1] == ' ' || xml[p - 1] == '\t' || xml[p - 1] == '\n' || xml[p - 1] == '\r');
            if (bordeIzq)
            {
                int cierre = xml.IndexOf('"', p + nombre.Length + 2);
                // An attribute with no closing quote is skipped and the search goes on.
                if (cierre > 0) { fin = cierre + 1; return p; }
            }
            desde = p + 1;
        }
    }

    private static string LeerAtributo(string xml, string nombre)
    {
        int ini = BuscarAtributo(xml, nombre, out int fin);
        if (ini < 0) return "";
        int valorDesde = ini + nombre.Length + 2;
        // The value sits between the opening quote (name length + 2 past the start) and the
        // closing quote (fin - 1); it is returned without unescaping.
        return xml[valorDesde..(fin - 1)];
    }

    /// <summary>
    /// Inserta el sello, el número de certificado y el certificado en la primera etiqueta del XML,
    /// que en estos archivos es siempre la raíz (<c>catalogocuentas</c>, <c>balanza</c>,
    /// <c>polizas</c>). Si la etiqueta venía cerrada en sí misma (<c>.../&gt;</c>), el
    /// sello se mete antes de la barra para que siga siendo un elemento válido.
    /// </summary>
    private static string InsertarAtributos(string xml, string sello, string noCert, string certB64)
    {
        int desde = 0;
        while (desde < xml.Length)
        {
            int menor = xml.IndexOf('<', desde);
            if (menor < 0) return xml;
            // Se salta el prólogo (<?xml ...?>) y los comentarios (<!-- ... -->).
            if (menor + 1 < xml.Length && (xml[menor + 1] == '?' || xml[menor + 1] == '!'))
            {
                int finEtiqueta = xml.IndexOf('>', menor);
                if (finEtiqueta < 0) return xml;
                desde = finEtiqueta + 1;
                continue;
            }

            int cierre = xml.IndexOf('>', menor);
            if (cierre < 0) return xml;

            // Posición del final del contenido del tag, sin contar el "/" de los elementos vacíos.
            int insertar = cierre;
            while (insertar > menor && (xml[insertar - 1] == '/' || xml[insertar - 1] == ' ')) insertar--;

            string atributos =
                $" Sello=\"{Escapar(sello)}\" noCertificado=\"{Escapar(noCert)}\" " +
                $"Certificado=\"{Escapar(certB64)}\"";
            return xml.Insert(insertar, atributos);
        }
        return xml;
    }

    /// <summary>
    /// Ampersand is replaced first so the entities added afterwards are not escaped twice.
    /// </summary>
    private static string Escapar(string s) => (s ?? "")
        .Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
}
