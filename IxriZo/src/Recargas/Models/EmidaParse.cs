/*
 * Turns Emida SOAP responses into response objects. Each parser first unwraps the inner document
 * that Emida sends as escaped text inside <return>. It then reads every field through FindValue,
 * which tries a list of candidate element names in order, ignoring case and namespace. Products
 * are detected by shape, meaning an element with both an id child and a name child, rather than by
 * a fixed path. The file also declares the sale response, product and pending-item data classes
 * that these parsers and other code fill.
 */
namespace IxriZo.Recargas.Models;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

public static class EmidaParse {
    /// <summary>
    /// Emida envuelve su respuesta dentro del texto del campo <c>return</c> del <c>data</c>:
    /// <c>&lt;response&gt;&lt;return&gt;&amp;lt;RpcResult&amp;gt;&amp;lt;ResponseCode&amp;gt;0&amp;lt;…&lt;/return&gt;</c>.
    /// Si ese texto es XML, lo parsea y devuelve <b>el documento interno</b> (que es el que trae los campos); si
    /// no, devuelve el documento original tal cual.
    /// </summary>
    public static XDocument UnwrapSoapReturn(XDocument outer)
    {
        // Takes the first element named "return" anywhere in the tree, in any namespace and with
        // any casing.
        var returnNode = outer.Descendants().FirstOrDefault(e =>
            string.Equals(e.Name.LocalName, "return", StringComparison.OrdinalIgnoreCase));
        if (returnNode is null) return outer;
        // Value joins all text under the node with entities already decoded, so escaped markup
        // becomes real "<...>" text here.
        var text = returnNode.Value.Trim();
        // Plain text, such as an error sentence, is not XML, so the outer document is returned for
        // the caller to search.
        if (!text.StartsWith('<')) return outer;
        // A parse fails when the text has several top-level elements; the catch below retries with
        // a synthetic <r> root, and if that also fails it returns the outer document.
        try { return XDocument.Parse(text); }
        catch
        {
            // Algunos endpoints mandan el contenido del <return> sin un elemento raíz (fragmentos concatenados):
            // se lo envolvemos en <r> para poder parsearlo igual.
            try { return XDocument.Parse("<r>" + text + "</r>"); }
            catch { return outer; }
        }
    }

    public static PinDistSaleResponse ParsePinDistSaleResponse(string xml)
    {
        // A malformed response makes XDocument.Parse throw, and that exception is not caught here.
        var outer = XDocument.Parse(xml);
        var doc = UnwrapSoapReturn(outer);
        // Any field whose names all miss stays as the empty string returned by FindValue, never
        // null.
        var resp = new PinDistSaleResponse
        {
            Version = FindValue(doc, "Version", "version"),
            InvoiceNo = FindValue(doc, "InvoiceNo", "invoiceNo"),
            // El código de respuesta puede venir con distintos nombres; buscamos todos los sinónimos.
            ResponseCode = FindValue(doc, "ResponseCode", "responseCode", "ResultCode", "result_code", "RC", "code"),
            Pin = FindValue(doc, "Pin", "PIN", "pin"),
            CarrierControlNo = FindValue(doc, "CarrierControlNo", "carrierControlNo"),
            TransactionDateTime = FindValue(doc, "TransactionDateTime", "transactionDateTime"),
            H2H_RESULT_CODE = FindValue(doc, "H2H_RESULT_CODE", "h2h_result_code", "H2HResultCode", "h2hResultCode"),
            // Mensajes y campos extra que Emida pudiera exponer — buscamos variantes.
            ResponseMessage = FindValue(doc, "ResponseMessage", "responseMessage", "message", "Description", "description"),
            TransactionId = FindValue(doc, "TransactionId", "transactionId", "TransactionID"),
            AuthorizationCode = FindValue(doc, "AuthorizationCode", "AuthCode", "authorizationCode")
        };
        // Si no encontramos ResponseCode ni ResponseMessage, usamos como mensaje el texto del nodo
        // <return> del envelope SOAP-RPC.
        if (string.IsNullOrEmpty(resp.ResponseCode) && string.IsNullOrEmpty(resp.ResponseMessage))
        {
            // Searches the outer document so the raw <return> text is available. Example: if the
            // inner XML parsed but had no code or message element, its whole text becomes
            // ResponseMessage.
            var returnNode = outer.Descendants().FirstOrDefault(e =>
                string.Equals(e.Name.LocalName, "return", StringComparison.OrdinalIgnoreCase));
            if (returnNode is not null && !string.IsNullOrWhiteSpace(returnNode.Value))
            {
                resp.ResponseMessage = returnNode.Value.Trim();
            }
        }
        return resp;
    }

    public static LookupTransactionResponse ParseLookupTransactionResponse(string xml)
    {
        // Uses the same unwrapping as the sale parser, but when neither a code nor a message is
        // found it has no fallback to the <return> text.
        var doc = UnwrapSoapReturn(XDocument.Parse(xml));
        return new LookupTransactionResponse
        {
            Version = FindValue(doc, "Version", "version"),
            InvoiceNo = FindValue(doc, "InvoiceNo", "invoiceNo"),
            ResponseCode = FindValue(doc, "ResponseCode", "responseCode", "ResultCode", "resultCode"),
            H2H_RESULT_CODE = FindValue(doc, "H2H_RESULT_CODE", "h2h_result_code", "H2HResultCode"),
            ResponseMessage = FindValue(doc, "ResponseMessage", "responseMessage", "message"),
            TransactionId = FindValue(doc, "TransactionId", "transactionId", "TransactionID"),
            TransactionStatus = FindValue(doc, "TransactionStatus", "Status", "status"),
            CarrierControlNo = FindValue(doc, "CarrierControlNo", "carrierControlNo"),
            Pin = FindValue(doc, "Pin", "PIN", "pin"),
            TransactionDateTime = FindValue(doc, "TransactionDateTime", "transactionDateTime")
        };
    }

    public static List<Product> ParseProducts(string xml)
    {
        // Cada producto es el elemento que tiene hijos con el id y con el nombre del producto.
        var doc = XDocument.Parse(xml);
        // An element qualifies only if it has direct children matching both name lists, so wrapper
        // elements higher in the tree are not picked. This parser does not call UnwrapSoapReturn,
        // so products must arrive as real elements rather than escaped text.
        var productNodes = doc.Descendants()
            .Where(x => x.Elements().Any(e => IsAnyName(e.Name.LocalName, "ProductId", "ProductID", "SKU", "Sku"))
                && x.Elements().Any(e => IsAnyName(e.Name.LocalName, "ProductName", "Description", "productName")))
            .ToList();

        var result = new List<Product>();
        foreach (var node in productNodes)
        {
            result.Add(new Product
            {
                ProductId = FindValue(node, "ProductId", "ProductID", "SKU", "Sku"),
                CarrierName = FindValue(node, "CarrierName", "Carrier", "Brand", "Operator"),
                Amount = ToDecimal(FindValue(node, "Amount", "Denomination", "Monto")),
                ProductName = FindValue(node, "ProductName", "Description", "productName")
            });
        }
        return result;
    }

    /// <summary>
    /// Parses with the invariant culture, so "." is the decimal point. Example: " 1,250.50 " gives
    /// 1250.50, while blank text or "abc" gives 0 instead of throwing.
    /// </summary>
    public static decimal ToDecimal(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0m;
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }

    /// <summary>
    /// Names are tried in the given order, and for each name the whole subtree is scanned in
    /// document order. The first hit wins and is passed through ConsultaRecarga.Valor. The
    /// container element itself is never matched, only its descendants.
    /// </summary>
    private static string FindValue(XContainer container, params string[] names)
    {
        foreach (var name in names)
        {
            var node = container.Descendants()
                .FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            if (node is not null)
                return IxriZo.Core.Recargas.ConsultaRecarga.Valor(node.Value);
        }
        return string.Empty;
    }

    /// <summary>
    /// Case-insensitive membership test used to detect product nodes by their child names.
    /// </summary>
    private static bool IsAnyName(string value, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (string.Equals(value, c, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}

/// <summary>
/// Every string starts empty. ParsePinDistSaleResponse leaves RawXmlRespuesta and Origen at their
/// defaults, so other code has to set them.
/// </summary>
public sealed class PinDistSaleResponse {
    public string Version { get; set; } = string.Empty;
    public string InvoiceNo { get; set; } = string.Empty;
    public string ResponseCode { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
    public string CarrierControlNo { get; set; } = string.Empty;
    public string TransactionDateTime { get; set; } = string.Empty;
    public string H2H_RESULT_CODE { get; set; } = string.Empty;
    public string ResponseMessage { get; set; } = string.Empty;
    public string TransactionId { get; set; } = string.Empty;
    public string AuthorizationCode { get; set; } = string.Empty;
    public string RawXmlRespuesta { get; set; } = string.Empty;
    /// <summary>Origen de la respuesta del proveedor.</summary>
    public IxriZo.Core.Recargas.OrigenRespuestaRecarga Origen { get; set; }
}

/// <summary>
/// ParseProducts fills only ProductId, CarrierName, Amount and ProductName; Desde fills most of the
/// rest, and neither sets Grupo.
/// </summary>
public sealed class Product
{
    public string ProductId { get; set; } = string.Empty;
    public string CarrierName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Grupo { get; set; } = string.Empty;
    /// <summary>Tipo de flujo del catálogo Emida.</summary>
    public string FlowType { get; set; } = string.Empty;
    /// <summary>Categoría asignada por el proveedor.</summary>
    public string CategoriaProveedor { get; set; } = string.Empty;
    public string Subcategoria { get; set; } = string.Empty;
    /// <summary>Comisión del proveedor. Null si Emida no la entrega.</summary>
    public decimal? ComisionProveedor { get; set; }
    public decimal? MontoMinimo { get; set; }
    public decimal? MontoMaximo { get; set; }
    public string TipoPago { get; set; } = string.Empty;
    public List<IxriZo.Core.Recargas.ReglaReferencia> Referencias { get; set; } = new();

    /// <summary>
    /// Copies fields one to one from ProductoEmida. Referencias takes the same list object, not a
    /// copy, so a change through either product is seen by both.
    /// </summary>
    public static Product Desde(IxriZo.Core.Recargas.ProductoEmida p)
    {
        return new Product
        {
            ProductId = p.ProductId,
            ProductName = p.Nombre,
            CarrierName = p.CarrierName,
            Amount = p.Importe,
            FlowType = p.FlowType,
            CategoriaProveedor = p.Categoria,
            Subcategoria = p.Subcategoria,
            ComisionProveedor = p.ComisionProveedor,
            MontoMinimo = p.MontoMinimo,
            MontoMaximo = p.MontoMaximo,
            TipoPago = p.TipoPago,
            Referencias = p.Referencias
        };
    }
}

/// <summary>
/// Describes one recharge whose outcome is still pending. Strings start empty and IdVenta stays
/// null until it is assigned.
/// </summary>
public sealed class PendienteRecargaItem
{
    /// <summary>InvoiceNo enviado en el XML a Emida.</summary>
    public int InvoiceNo { get; set; }
    public string TerminalId { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public string ProductId { get; set; } = string.Empty;
    public string Estatus { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public DateTime FechaRegistro { get; set; }
    public int? IdVenta { get; set; }
}
