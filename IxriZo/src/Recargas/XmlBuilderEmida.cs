/*
 * Builds the SOAP request bodies sent to Emida as strings. Terminal, clerk and merchant IDs given
 * to the constructor serve as defaults, and per-call terminal and clerk values replace them when
 * not blank. Sale and bill-payment requests are built by string concatenation with escaped values
 * under the urn:debisys-soap-services namespace. Lookup and product-flow requests are built as
 * XElement trees wrapped by BuildEnvelope. Invoice numbers are written zero-padded to nine digits
 * in every request that carries one.
 */
namespace IxriZo.Recargas;

using System;
using System.Globalization;
using System.Xml.Linq;
using IxriZo.Core.Recargas;
using IxriZo.Recargas.Models;

public sealed class XmlBuilderEmida
{
    /// <summary>
    /// Trimmed and never null, so the IsNullOrWhiteSpace fallbacks below can rely on them.
    /// </summary>
    private readonly string _defaultTerminalId;
    private readonly string _defaultClerkId;
    private readonly string _defaultMerchantId;

    public XmlBuilderEmida(string terminalId = null, string clerkId = null, string merchantId = null)
    {
        _defaultTerminalId = (terminalId ?? string.Empty).Trim();
        _defaultClerkId = (clerkId ?? string.Empty).Trim();
        _defaultMerchantId = (merchantId ?? string.Empty).Trim();
    }

    /// <summary>
    /// Emida exige identificar la terminal (<c>terminalId</c>) y el operador (<c>clerkId</c>) en cada
    /// operación. Se capturan en Configuración → Módulos → Emida. Si faltan, avisa en
    /// lugar de mandar un XML que solo va a fallar.
    /// </summary>
    private static void ExigirCredenciales(string terminalId, string clerkId)
    {
        // Whitespace-only values count as missing. The throw happens before any XML is built, so
        // no request string is returned.
        if (string.IsNullOrWhiteSpace(terminalId) || string.IsNullOrWhiteSpace(clerkId))
            throw new EmidaException(
                "Faltan las credenciales del proveedor de recargas (ID de terminal y de operador). Se capturan en Configuración → Módulos → Emida.");
    }

    public string BuildProductFlowRequest()
    {
        // Uses only the constructor defaults, with no per-call override and no credential check;
        // blank defaults produce empty elements.
        var operation = new XElement("ProductFlowInfoService",
            new XElement("TerminalId", _defaultTerminalId),
            new XElement("ClerkId", _defaultClerkId),
            new XElement("MerchantId", _defaultMerchantId));

        return BuildEnvelope(operation);
    }

    /// <summary>
    /// Construye el XML para la operación <b>PinDistSale</b> (recarga, “ProductFlowType = PINLESS”).
    /// </summary>
    public string BuildPinDistSaleRequest(string terminalId, string clerkId, string productId,
                                          string telefono, decimal monto, int invoiceNo)
    {
        // Checks run in this order and the first failure throws, so a blank productId is reported
        // even when the amount is also invalid.
        if (string.IsNullOrWhiteSpace(productId))
            throw new ArgumentException("ProductId requerido.", nameof(productId));
        if (string.IsNullOrWhiteSpace(telefono))
            throw new ArgumentException("Telefono requerido.", nameof(telefono));
        if (monto <= 0)
            throw new ArgumentException("Monto inválido.", nameof(monto));
        if (invoiceNo <= 0)
            throw new ArgumentException("InvoiceNo inválido.", nameof(invoiceNo));

        // A non-blank per-call value wins and is used untrimmed, unlike the trimmed defaults.
        var tId = string.IsNullOrWhiteSpace(terminalId) ? _defaultTerminalId : terminalId;
        var cId = string.IsNullOrWhiteSpace(clerkId) ? _defaultClerkId : clerkId;
        ExigirCredenciales(tId, cId);
        // Example: 42 becomes "000000042"; D9 sets only a minimum width, so values above 999999999
        // come out with ten digits.
        var invoice = invoiceNo.ToString("D9", CultureInfo.InvariantCulture);

        // Every user value goes through SecurityElement.Escape, which replaces <, >, &, quotes and
        // apostrophes with entities. The amount uses the invariant "0.00" format, so 50 is sent as
        // "50.00" and 12.3 as "12.30".
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
            + "<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" "
            + "xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:debisys-soap-services\">"
            + "<soapenv:Header/><soapenv:Body><urn:PinDistSale soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">"
            + "<version xsi:type=\"xsd:string\">01</version>"
            + $"<terminalId xsi:type=\"xsd:string\">{System.Security.SecurityElement.Escape(tId)}</terminalId>"
            + $"<clerkId xsi:type=\"xsd:string\">{System.Security.SecurityElement.Escape(cId)}</clerkId>"
            + $"<productId xsi:type=\"xsd:string\">{System.Security.SecurityElement.Escape(productId)}</productId>"
            + $"<accountId xsi:type=\"xsd:string\">{System.Security.SecurityElement.Escape(telefono)}</accountId>"
            + $"<amount xsi:type=\"xsd:string\">{System.Security.SecurityElement.Escape(monto.ToString("0.00", CultureInfo.InvariantCulture))}</amount>"
            + $"<invoiceNo xsi:type=\"xsd:string\">{invoice}</invoiceNo>"
            + "<languageOption xsi:type=\"xsd:string\">1</languageOption>"
            + "</urn:PinDistSale></soapenv:Body></soapenv:Envelope>";
    }

    /// <summary>
    /// Construye el XML para la operación <b>BillPaymentUserFee</b> con <c>ProductFlowType = FOLLOWON</c>
    /// (pago de cuentas y servicios).
    /// </summary>
    public string BuildInvoiceSaleRequest(string terminalId, string clerkId, string productId,
                                          string referenciaCuenta, decimal monto, int invoiceNo)
    {
        // Same checks and envelope as the PinDistSale request, but accountId carries the account
        // reference and the amount element comes before accountId.
        if (string.IsNullOrWhiteSpace(productId))
            throw new ArgumentException("ProductId requerido.", nameof(productId));
        if (string.IsNullOrWhiteSpace(referenciaCuenta))
            throw new ArgumentException("Referencia/cuenta requerida.", nameof(referenciaCuenta));
        if (monto <= 0)
            throw new ArgumentException("Monto inválido.", nameof(monto));
        if (invoiceNo <= 0)
            throw new ArgumentException("InvoiceNo inválido.", nameof(invoiceNo));

        var tId = string.IsNullOrWhiteSpace(terminalId) ? _defaultTerminalId : terminalId;
        var cId = string.IsNullOrWhiteSpace(clerkId) ? _defaultClerkId : clerkId;
        ExigirCredenciales(tId, cId);
        var invoice = invoiceNo.ToString("D9", CultureInfo.InvariantCulture);

        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
            + "<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" "
            + "xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:debisys-soap-services\">"
            + "<soapenv:Header/><soapenv:Body><urn:BillPaymentUserFee soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">"
            + "<version xsi:type=\"xsd:string\">01</version>"
            + $"<terminalId xsi:type=\"xsd:string\">{System.Security.SecurityElement.Escape(tId)}</terminalId>"
            + $"<clerkId xsi:type=\"xsd:string\">{System.Security.SecurityElement.Escape(cId)}</clerkId>"
            + $"<productId xsi:type=\"xsd:string\">{System.Security.SecurityElement.Escape(productId)}</productId>"
            + $"<amount xsi:type=\"xsd:string\">{System.Security.SecurityElement.Escape(monto.ToString("0.00", CultureInfo.InvariantCulture))}</amount>"
            + $"<accountId xsi:type=\"xsd:string\">{System.Security.SecurityElement.Escape(referenciaCuenta)}</accountId>"
            + $"<invoiceNo xsi:type=\"xsd:string\">{invoice}</invoiceNo>"
            + "<languageOption xsi:type=\"xsd:string\">1</languageOption>"
            + "</urn:BillPaymentUserFee></soapenv:Body></soapenv:Envelope>";
    }

    public string BuildLookupRequest(string terminalId, string clerkId, int invoiceNo)
    {
        // Only the invoice number is validated, because a lookup carries no product, phone or
        // amount.
        if (invoiceNo <= 0)
        {
            throw new ArgumentException("InvoiceNo inválido.", nameof(invoiceNo));
        }

        var tId = string.IsNullOrWhiteSpace(terminalId) ? _defaultTerminalId : terminalId;
        var cId = string.IsNullOrWhiteSpace(clerkId) ? _defaultClerkId : clerkId;
        ExigirCredenciales(tId, cId);

        // Element names are PascalCase and have no namespace, unlike the sale requests. MerchantId
        // always comes from the constructor and may be an empty element.
        var operation = new XElement("LookupTransactionByInvoiceNo",
            new XElement("TerminalId", tId),
            new XElement("ClerkId", cId),
            new XElement("MerchantId", _defaultMerchantId),
            new XElement("InvoiceNo", invoiceNo.ToString("D9", CultureInfo.InvariantCulture)));

        return BuildEnvelope(operation);
    }

    private static string BuildEnvelope(XElement operation)
    {
        // The xmlns attribute makes Envelope, Header and Body serialize with the soapenv prefix
        // instead of a default namespace.
        XNamespace soapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        var envelope = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement(soapNs + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", soapNs.NamespaceName),
                new XElement(soapNs + "Header"),
                new XElement(soapNs + "Body", operation)
            )
        );
        // DisableFormatting produces the envelope on a single line with no added indentation or
        // line breaks.
        return envelope.ToString(SaveOptions.DisableFormatting);
    }
}
