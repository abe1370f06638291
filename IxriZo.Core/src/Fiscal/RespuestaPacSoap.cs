using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace IxriZo.Core.Fiscal;

// El PAC a veces no devuelve PacTimbraResult sino un sobre SOAP con el
// mensaje de falla escrito adentro. Aquí se sacan el código y el motivo
// del SOAP y se devuelven como vienen.
public static class RespuestaPacSoap
{
    public const string NsSoap11 = "http://schemas.xmlsoap.org/soap/envelope/";
    public const string NsSoap12 = "http://www.w3.org/2003/05/soap-envelope";

    public const int MaxCruda = 400;

    // ¿La respuesta es un sobre SOAP con un Fault dentro?
    public static bool EsFault(string? soap, out string detalle)
    {
        detalle = string.Empty;

        XDocument? doc = Cargar(soap);
        XElement? raiz = doc?.Root;
        // Only an Envelope root counts; any other XML, or input that fails to parse, is reported
        // as not a fault.
        if (raiz == null || raiz.Name.LocalName != "Envelope") return false;

        XNamespace ns = raiz.Name.Namespace;
        // Both SOAP 1.1 and 1.2 envelopes are accepted; an Envelope in any other namespace is not
        // treated as a fault.
        if (ns != (XNamespace)NsSoap11 && ns != (XNamespace)NsSoap12) return false;

        XElement? body = raiz.Element(ns + "Body");
        XElement? fault = body?.Element(ns + "Fault");
        if (fault == null) return false;

        // En SOAP 1.1 los hijos de Fault suelen venir sin espacio de nombres;
        // se buscan por nombre local para recogerlos igual.
        var partes = new System.Collections.Generic.List<string>();

        if (ns == (XNamespace)NsSoap11)
        {
            Agregar(partes, Hijo(fault, "faultcode"));
            Agregar(partes, Hijo(fault, "faultstring"));
            Agregar(partes, Hijo(fault, "faultactor"));
            Agregar(partes, Hijo(fault, "detail"));
        }
        else
        {
            // SOAP 1.2: Code/Value, Reason/Text, Detail/*
            Agregar(partes, fault.Element(ns + "Code")?.Element(ns + "Value")?.Value);
            // Only the first Reason/Text is kept, even when several languages are sent.
            Agregar(partes, fault.Element(ns + "Reason")?.Elements(ns + "Text").Select(t => t.Value).FirstOrDefault());
            Agregar(partes, fault.Element(ns + "Detail")?.Value);
        }

        // When every part is blank, the first 400 raw characters are shown instead, so the cashier
        // still sees something.
        detalle = partes.Count > 0 ? string.Join(" | ", partes) : "SOAP Fault sin texto. Respuesta: " + Recortar(soap, MaxCruda);

        return true;
    }

    // Busca el resultado donde venga: el PAC lo pone en distintos elementos
    // según el caso. Por eso se busca en todo el sobre.
    public static bool TryLeerResultado(string? soap, out Resultado resultado)
    {
        // On failure the fields of the default Resultado are null, not empty strings.
        resultado = default;

        XDocument? doc = Cargar(soap);
        if (doc?.Root == null) return false;

        // This returns true whenever the XML parses, even if no name matches; missing values come
        // back as empty strings.
        resultado = new Resultado(
            Valor(doc, "code", "estatus"),
            Valor(doc, "message", "mensaje"),
            Valor(doc, "data", "acuse"));

        return true;
    }

    public static string Recortar(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // A 500-character string becomes its first 400 characters plus "...", 403 in all.
        return s.Length <= max ? s : s.Substring(0, max) + "...";
    }

    private static XDocument? Cargar(string? soap)
    {
        if (string.IsNullOrWhiteSpace(soap)) return null;

        // Prohibir DTD: el documento viene del PAC, pero de todas formas
        // no hay razón para abrir la puerta a una entidad externa.
        var ajustes = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

        try
        {
            // The XML declaration must be the very first thing in the text, so a leading BOM or
            // blank lines would make the parse fail.
            using var sr = new System.IO.StringReader(soap.TrimStart('\uFEFF', ' ', '\r', '\n', '\t'));
            using var lector = XmlReader.Create(sr, ajustes);
            return XDocument.Load(lector);
        }
        catch (XmlException)
        {
            // Malformed XML yields null, which both public methods report as false.
            return null;
        }
    }

    private static string? Hijo(XElement padre, string nombre)
    {
        XElement? e = padre.Elements().FirstOrDefault(h => h.Name.LocalName == nombre);
        return e?.Value;
    }

    private static void Agregar(System.Collections.Generic.List<string> partes, string? valor)
    {
        // Blank parts are skipped, so a Fault with only empty children falls back to the raw text.
        if (!string.IsNullOrWhiteSpace(valor)) partes.Add(valor.Trim());
    }

    // Prueba los nombres en orden y devuelve el primer elemento que
    // encuentre. Recorre el documento entero y no solo el Body.
    private static string Valor(XDocument doc, params string[] nombres)
    {
        foreach (string n in nombres)
        {
            // The first element with this local name anywhere in the document wins, in any
            // namespace and even outside the Body, so "code" always beats "estatus".
            XElement? e = doc.Descendants().FirstOrDefault(x => x.Name.LocalName == n);
            if (e != null) return e.Value.Trim();
        }

        return string.Empty;
    }

    public readonly record struct Resultado(string Code, string Message, string Data);
}
