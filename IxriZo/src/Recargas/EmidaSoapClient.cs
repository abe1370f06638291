/*
 * Builds SOAP envelopes for a remote top-up and bill-payment service, sends them through
 * EjecutarAsync, and maps the replies into response objects for the catalog, sales, lookups,
 * balance, messages and deposit notices. Most operations first try a URN envelope with an encoding
 * style. On any exception they fall back to an envelope without it, an executeCommand wrapper with
 * JSON parameters, or a plain legacy envelope, and rethrow a recorded failure when every variant
 * fails. Replies go through XDocument.Parse, ThrowIfSoapFault and EmidaParse.UnwrapSoapReturn.
 * FindValue then picks fields by case-insensitive local name, trying several spellings in priority
 * order. All settings come from the EmidaOptions given to the constructor.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Xml.Linq;
using IxriZo.Recargas.Models;
using IxriZo.Core.Recargas;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Recargas;

public sealed partial class EmidaSoapClient
{
    // Un solo HttpClient compartido para toda la aplicación — reutilizar conexiones TCP/TLS
    private static readonly HttpClient _sharedHttpClient = new();

    /// <summary>
    /// Chosen instead of _sharedHttpClient when IgnoreSslErrors is set and no client is injected.
    /// It is built on its own HttpClientHandler, so the two static clients keep separate connection
    /// pools.
    /// </summary>
    private static readonly HttpClient _sharedHttpClientNoSsl = new(new HttpClientHandler());
    /// <summary>
    /// Holds either the injected client or one of the two static clients. It is never disposed
    /// here, since the static ones are shared by every instance.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly EmidaOptions _options;
    private readonly IRecargaLogger _logger;

    /// <summary>
    /// Only options is required. A null client selects one of the shared static clients by
    /// IgnoreSslErrors at construction time, and a null logger becomes NullRecargaLogger, so every
    /// _logger call below runs without null checks.
    /// </summary>
    public EmidaSoapClient(EmidaOptions options, HttpClient? httpClient = null, IRecargaLogger? logger = null)
    {
        // A null options fails at once, because every envelope builder reads TerminalId, ClerkId
        // or MerchantId from it.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _httpClient = httpClient ?? (options.IgnoreSslErrors ? _sharedHttpClientNoSsl : _sharedHttpClient);
        _logger = logger ?? new NullRecargaLogger();
    }

    /// <summary>
    /// Used both as the URN operation name and as the SOAPAction of the first InvoiceSaleAsync
    /// variant.
    /// </summary>
    public const string OperacionPagoServicio = "BillPaymentUserFee";

    /// <summary>
    /// Builds the catalog in up to three steps. ProductFlowInfoService and GetProductList each
    /// swallow their own failures, and GetProductListDetailed runs only when neither produced
    /// products; an exception in that third step is not caught and reaches the caller. Both reply
    /// texts are then read again with the CatalogoEmida readers and merged, and the merged list
    /// replaces Products on the returned object.
    /// </summary>
    public async Task<EmidaProductCatalogResponse> ProductFlowInfoServiceAsync(CancellationToken ct = default)
    {
        EmidaProductCatalogResponse? flowResponse = null;
        // Kept as an empty string rather than null, so the length check and concatenation below
        // still work when step 1 fails.
        var flowXml = string.Empty;
        try
        {
            _logger.Info("Catálogo: paso 1/3 ProductFlowInfoService.");
            // The executeCommand body carries an invoice number taken from GetNextInvoiceNoAsync.
            var flowBody = await BuildCatalogExecuteCommandBodyAsync("ProductFlowInfoService", ct).ConfigureAwait(false);
            flowXml = await SendProductCatalogCommandWithFallbackAsync("ProductFlowInfoService", flowBody, ct).ConfigureAwait(false);
            flowResponse = ParseProductCatalogResponse(flowXml);
        }
        catch (Exception ex)
        {
            _logger.Error("ProductFlowInfoService no disponible en este endpoint; se continúa con GetProductList.", ex);
        }

        EmidaProductCatalogResponse? listResponse = null;
        var listXml = string.Empty;
        try
        {
            _logger.Info("Catálogo: paso 2/3 GetProductList.");
            // Tries the reference format first and then the executeCommand and legacy variants; a
            // failure of all of them is only logged here.
            listXml = await SendGetProductListWithReferenceFallbackAsync(ct).ConfigureAwait(false);
            listResponse = ParseProductCatalogResponse(listXml);
        }
        catch (Exception ex)
        {
            _logger.Error("GetProductList falló; se intenta GetProductListDetailed.", ex);
        }

        // Example: GetProductList threw and ProductFlowInfoService returned 5 products.
        // listResponse is then null, but step 3 is skipped and the list side stays empty.
        if (listResponse is null || listResponse.Products.Count == 0)
        {
            if (flowResponse is null || flowResponse.Products.Count == 0)
            {
                _logger.Info("Catálogo: paso 3/3 GetProductListDetailed (Axexo).");
                // Overwrites listXml, so RawXml and the list reader below see the detailed reply
                // instead of any earlier GetProductList text.
                listXml = await SendGetProductListDetailedAsync(ct).ConfigureAwait(false);
                listResponse = ParseProductCatalogResponse(listXml);
            }
        }

        // RawXml joins both replies with an XML comment marker between them. When step 1 failed,
        // flowXml is empty and the text starts with the newline before the marker.
        var rawXml = flowXml + (listXml.Length > 0 ? Environment.NewLine + "<!-- GetProductList/Detailed -->" + Environment.NewLine + listXml : string.Empty);

        // The raw XML is read again because the CatalogoEmida readers produce ProductoEmida
        // records on their own, apart from ParseProductCatalogResponse; empty XML gives an empty
        // list.
        var catalogoFlujo = LeerCatalogo(flowXml, CatalogoEmida.LeerFlujo);
        var catalogoLista = LeerCatalogo(listXml, CatalogoEmida.LeerLista);

        // Fallback si el XML crudo no mapeó: usar los productos ya parseados
        if (catalogoFlujo.Count == 0 && flowResponse is not null)
        {
            // Products from the flow reply get EnCatalogoAsignado true, while those from the list
            // reply below get false.
            catalogoFlujo = flowResponse.Products.Select(p => ProductoDe(p, true)).ToList();
        }

        if (catalogoLista.Count == 0 && listResponse is not null)
        {
            catalogoLista = listResponse.Products.Select(p => ProductoDe(p, false)).ToList();
        }

        // Unir receives the list catalog first and the flow catalog second; how entries are
        // combined is decided inside CatalogoEmida.Unir.
        var catalogo = CatalogoEmida.Unir(catalogoLista, catalogoFlujo);
        // Codes and message come from the list reply when it exists, otherwise from the flow
        // reply.
        var respuesta = listResponse ?? flowResponse ?? new EmidaProductCatalogResponse();
        respuesta.Catalogo = catalogo;
        // Products is rebuilt from the merged catalog, so it can differ from what
        // ParseProductCatalogResponse found in either reply.
        respuesta.Products = catalogo.Select(p => new EmidaProduct
        {
            ProductId = p.ProductId,
            ProductName = p.Nombre,
            Carrier = p.CarrierName,
            Amount = p.Importe,
            FlowType = p.FlowType,
            Category = p.Categoria,
        }).ToList();
        respuesta.RawXml = rawXml;
        return respuesta;
    }

    // Lee el Body de una respuesta de catálogo y le aplica un lector; vacío en XML malformado.
    private List<ProductoEmida> LeerCatalogo(string xml, Func<XContainer, List<ProductoEmida>> lector)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return new List<ProductoEmida>();
        }

        // Only XmlException is caught below; an exception thrown by the reader itself reaches the
        // caller.
        try
        {
            var doc = XDocument.Parse(xml);
            // Prefers XML embedded as text in a return or message field, and otherwise reads the
            // unwrapped SOAP return.
            var payload = TryParseEmbeddedXmlFromSoap(doc) ?? EmidaParse.UnwrapSoapReturn(doc);
            var catalogo = lector(payload);
            // If the narrowed payload yields nothing, the reader is tried once more on the whole
            // document, so products that sit outside the unwrapped part are still found.
            if (catalogo.Count == 0 && !ReferenceEquals(payload, doc))
            {
                catalogo = lector(doc);
            }

            return catalogo;
        }
        catch (System.Xml.XmlException ex)
        {
            _logger.Error("No se pudo leer una respuesta del catálogo de Emida.", ex);
            return new List<ProductoEmida>();
        }
    }

    /// <summary>
    /// Maps an already parsed EmidaProduct into the catalog record; the flag records whether it
    /// came from the flow reply.
    /// </summary>
    private static ProductoEmida ProductoDe(EmidaProduct p, bool enCatalogoAsignado)
    {
        return new ProductoEmida
        {
            ProductId = p.ProductId,
            Nombre = p.ProductName,
            Importe = p.Amount,
            CarrierName = p.Carrier,
            FlowType = p.FlowType,
            Categoria = p.Category,
            EnCatalogoAsignado = enCatalogoAsignado,
        };
    }

    /// <summary>
    /// Tries GetProductListDetailed with three envelope styles in turn, each with the same version,
    /// terminal and language body, and the first reply returned without an exception wins. When all
    /// three fail, the second variant's error is rethrown, because last is overwritten by each
    /// earlier failure; the third variant's error is only logged.
    /// </summary>
    private async Task<string> SendGetProductListDetailedAsync(CancellationToken ct)
    {
        // nl is empty, so the tags are joined with no separator between them.
        var nl = string.Empty;
        var detailedBody = string.Join(nl,
            XmlStringTag("version", "1"),
            XmlStringTag("terminalId", _options.TerminalId),
            XmlStringTag("languageId", "1"));
        Exception? last = null;
        try
        {
            var xml = BuildUrnOperationEnvelope("GetProductListDetailed", detailedBody);
            _logger.Info($"GetProductListDetailed variante URN+encoding: {TrimForLog(xml)}");
            return await EjecutarAsync(xml, "GetProductListDetailed", ct).ConfigureAwait(false);
        }
        catch (Exception ex) { last = ex; _logger.Error("GetProductListDetailed variante URN+encoding falló.", ex); }

        try
        {
            var xml = BuildUrnOperationEnvelopeNoEncodingStyle("GetProductListDetailed", detailedBody);
            _logger.Info($"GetProductListDetailed variante URN: {TrimForLog(xml)}");
            return await EjecutarAsync(xml, "GetProductListDetailed", ct).ConfigureAwait(false);
        }
        catch (Exception ex) { last = ex; _logger.Error("GetProductListDetailed variante URN falló.", ex); }

        try
        {
            var xml = BuildSoapEnvelope("GetProductListDetailed", detailedBody);
            _logger.Info($"GetProductListDetailed variante simple: {TrimForLog(xml)}");
            return await EjecutarAsync(xml, "GetProductListDetailed", ct).ConfigureAwait(false);
        }
        catch (Exception ex) { _logger.Error("GetProductListDetailed variante simple falló.", ex); throw last ?? ex; }
    }

    /// <summary>
    /// Sends the reference-format GetProductList envelope first and, on failure, the executeCommand
    /// and legacy list in SendProductCatalogCommandWithFallbackAsync. If both fail, the first
    /// variant's exception is rethrown, not the later one.
    /// </summary>
    private async Task<string> SendGetProductListWithReferenceFallbackAsync(CancellationToken ct)
    {
        Exception? last;

        try
        {
            var listReference = BuildGetProductListReferenceEnvelope();
            _logger.Info($"Catálogo Emida comando=GetProductList formato=referencia: {TrimForLog(listReference)}");
            return await EjecutarAsync(listReference, "GetProductList", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            last = ex;
            _logger.Error("Variante falló en catálogo comando=GetProductList formato=referencia", ex);
        }

        try
        {
            // Building this body asks GetNextInvoiceNoAsync for a number each time this fallback
            // runs.
            var executeBody = await BuildCatalogExecuteCommandBodyAsync("GetProductList", ct).ConfigureAwait(false);
            return await SendProductCatalogCommandWithFallbackAsync("GetProductList", executeBody, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error("Variante falló en catálogo comando=GetProductList formato=executeCommand/legacy", ex);
            throw last ?? ex;
        }
    }

    /// <summary>
    /// Walks nine (operation, SOAPAction) pairs in order and returns the first reply that
    /// EjecutarAsync gives back without throwing. The executeCommand variants send the
    /// JSON-parameter body from the caller, while every other variant sends only
    /// BuildCredentialsXml inside a plain envelope. After all of them fail, the last exception is
    /// rethrown.
    /// </summary>
    private async Task<string> SendProductCatalogCommandWithFallbackAsync(
        string commandName,
        string executeCommandBody,
        CancellationToken ct)
    {
        (string Op, string Action)[] variants = new[]
        {
            ("executeCommand", string.Empty),
            ("executeCommand", "executeCommand"),
            ("executeCommand", "urn:executeCommand"),
            (commandName, commandName),
            (commandName, $"\"{commandName}\""),
            (commandName, $"urn:{commandName}"),
            (commandName.Equals("ProductFlowInfoService", StringComparison.OrdinalIgnoreCase) ? "productFlowInfoService" : commandName, $"urn:{commandName}"),
            (commandName.Equals("GetProductList", StringComparison.OrdinalIgnoreCase) ? "GetProductListDetailed" : commandName, string.Empty),
            (commandName.Equals("GetProductList", StringComparison.OrdinalIgnoreCase) ? "GetBProductList" : commandName, string.Empty)
        };

        Exception? last = null;
        // For GetProductList the last three pairs become (GetProductList, urn:GetProductList),
        // (GetProductListDetailed, empty) and (GetBProductList, empty). For ProductFlowInfoService
        // they become (productFlowInfoService, urn:ProductFlowInfoService) and then
        // (ProductFlowInfoService, empty) twice.
        foreach (var (operationName, soapAction) in variants)
        {
            try
            {
                // The match ignores case, so any casing of executeCommand selects the
                // executeCommand envelope.
                var xml = string.Equals(operationName, "executeCommand", StringComparison.OrdinalIgnoreCase)
                    ? BuildExecuteCommandEnvelope(executeCommandBody)
                    : BuildSoapEnvelope(operationName, BuildCredentialsXml());

                _logger.Info($"Catálogo Emida comando={commandName} variante op={operationName} action={soapAction}: {TrimForLog(xml)}");
                return await EjecutarAsync(xml, soapAction, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                last = ex;
                _logger.Error($"Variante falló en catálogo comando={commandName} op={operationName} action={soapAction}", ex);
            }
        }

        throw last ?? new EmidaException($"No fue posible ejecutar {commandName} con variantes SOAP.");
    }

    /// <summary>
    /// Sends a prepaid sale. The same reference body goes into a PinDistSale envelope with encoding
    /// style and a pinDistSale envelope without it, and VentaConVariantesAsync chooses between them
    /// using the wait from Tiempos(esPromesa: false). InvoiceNo in the result echoes the request
    /// value, not the "0" that is sent when it is blank.
    /// </summary>
    public async Task<EmidaSaleResponse> PinDistSaleAsync(EmidaSaleRequest request, CancellationToken ct = default)
    {
        var cargaReferencia = BuildPinDistSaleReferenceBody(request);
        const string accionAxexo = "PinDistSale";
        var sobreAxexo = BuildUrnOperationEnvelope("PinDistSale", cargaReferencia);
        const string accionLegada = "pinDistSale";
        var sobreLegado = BuildUrnOperationEnvelopeNoEncodingStyle("pinDistSale", cargaReferencia);

        var tiempos = _options.Tiempos(esPromesa: false);
        // VentaConVariantesAsync returns the reply text together with the Solicitudes list that is
        // copied into the response.
        var (xml, solicitudes) = await VentaConVariantesAsync(accionAxexo, sobreAxexo, accionLegada, sobreLegado, tiempos.EsperaSegundos, ct).ConfigureAwait(false);
              var doc = XDocument.Parse(xml);
        // A SOAP fault becomes an EmidaException here, before any field is read.
        ThrowIfSoapFault(doc);
        var body = EmidaParse.UnwrapSoapReturn(doc);

        return new EmidaSaleResponse
        {
            RawXml = xml,
            InvoiceNo = request.InvoiceNo ?? string.Empty,
            ResponseCode = FindValue(body, "ResponseCode", "responseCode"),
            H2HResultCode = FindValue(body, "H2H_RESULT_CODE", "h2h_result_code"),
            Message = FindValue(body, "ResponseMessage", "responseMessage", "message"),
            TransactionId = FindValue(body, "TransactionId", "TransactionID", "transactionId"),
            AuthorizationCode = FindValue(body, "AuthorizationCode", "AuthCode", "authorizationCode"),
            Solicitudes = solicitudes,
        };
    }

    /// <summary>
    /// Follows the same flow as PinDistSaleAsync with the BillPaymentUserFee and invoiceSale
    /// operations, but timing comes from Tiempos(esPromesa: true). AuthorizationCode also falls
    /// back to ReferenceNo or ConfirmationNo when no authorization tag is present.
    /// </summary>
    public async Task<EmidaSaleResponse> InvoiceSaleAsync(EmidaSaleRequest request, CancellationToken ct = default)
    {
        var cargaReferencia = BuildInvoiceSaleReferenceBody(request);
        const string accionAxexo = OperacionPagoServicio;
        var sobreAxexo = BuildUrnOperationEnvelope(OperacionPagoServicio, cargaReferencia);
        const string accionLegada = "invoiceSale";
        var sobreLegado = BuildUrnOperationEnvelopeNoEncodingStyle("invoiceSale", cargaReferencia);

        var tiempos = _options.Tiempos(esPromesa: true);
        var (xml, solicitudes) = await VentaConVariantesAsync(accionAxexo, sobreAxexo, accionLegada, sobreLegado, tiempos.EsperaSegundos, ct).ConfigureAwait(false);
              var doc = XDocument.Parse(xml);
        ThrowIfSoapFault(doc);
        var body = EmidaParse.UnwrapSoapReturn(doc);

        return new EmidaSaleResponse
        {
            RawXml = xml,
            InvoiceNo = request.InvoiceNo ?? string.Empty,
            ResponseCode = FindValue(body, "ResponseCode", "responseCode"),
            H2HResultCode = FindValue(body, "H2H_RESULT_CODE", "h2h_result_code"),
            Message = FindValue(body, "ResponseMessage", "responseMessage", "message"),
            TransactionId = FindValue(body, "TransactionId", "TransactionID", "transactionId"),
            AuthorizationCode = FindValue(body, "AuthorizationCode", "AuthCode", "authorizationCode", "ReferenceNo", "referenceNo", "ConfirmationNo", "confirmationNo"),
            Solicitudes = solicitudes,
        };
    }

    /// <summary>
    /// Looks up a transaction by invoice number. It tries the reference envelope first and, on any
    /// exception, executeCommand followed by the legacy envelope. Every attempt gets
    /// IntervaloSegundos, not EsperaSegundos, as its wait, and TransactionStatus is read from
    /// Status, TransactionStatus or status.
    /// </summary>
    public async Task<EmidaLookupResponse> LookupTransactionByInvoiceNoAsync(string invoiceNo, CancellationToken ct = default)
    {
        var cargaReferencia = string.Join(string.Empty,
            XmlStringTag("version", "01"),
            XmlStringTag("terminalId", _options.TerminalId),
            XmlStringTag("clerkId", _options.ClerkId),
            XmlStringTag("invoiceNo", invoiceNo));
        // The legacy body is the credential tags plus InvoiceNo, and it is built up front even
        // when the first attempt succeeds.
        var legacyBody = BuildCredentialsXml() + XmlTag("InvoiceNo", invoiceNo);

        var tiempos = _options.Tiempos(esPromesa: false);
        int espera = tiempos.IntervaloSegundos;

        string xml;
        try
        {
            var axexoEnvelope = BuildUrnOperationEnvelope("LookUpTransactionByInvocieNo", cargaReferencia);
            _logger.Info("LookUp: intentando variante Axexo (LookUpTransactionByInvocieNo).");
            xml = await EjecutarAsync(axexoEnvelope, "LookUpTransactionByInvocieNo", ct, espera).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error("LookUpTransactionByInvocieNo falló; se intenta executeCommand/legado.", ex);
            // The factory is a lambda, so the executeCommand body is built only when this fallback
            // runs.
            xml = await SendSoapWithExecuteCommandFallbackAsync(
                "LookupTransactionByInvoiceNo",
                () => BuildLookupExecuteCommandBody(invoiceNo),
                legacyBody,
                ct, espera).ConfigureAwait(false);
        }

              var doc = XDocument.Parse(xml);
        ThrowIfSoapFault(doc);
        var body = EmidaParse.UnwrapSoapReturn(doc);

        // Codigos receives ResponseCode, ResultCode and the H2H code and returns the pair stored
        // below.
        var (responseCode, h2h) = ConsultaRecarga.Codigos(
            FindValue(body, "ResponseCode", "responseCode"),
            FindValue(body, "ResultCode", "resultCode"),
            FindValue(body, "H2H_RESULT_CODE", "h2h_result_code"));

        return new EmidaLookupResponse
        {
            RawXml = xml,
            InvoiceNo = invoiceNo,
            ResponseCode = responseCode,
            H2HResultCode = h2h,
            Message = FindValue(body, "ResponseMessage", "responseMessage", "message"),
            TransactionId = FindValue(body, "TransactionId", "TransactionID", "transactionId"),
            TransactionStatus = FindValue(body, "Status", "TransactionStatus", "status"),
        };
    }

    /// <summary>
    /// Reads the account balance with the reference envelope and, on failure, with executeCommand
    /// and then the legacy credentials envelope.
    /// </summary>
    public async Task<EmidaBalanceResponse> GetAccountBalanceAsync(CancellationToken ct = default)
    {
        var cargaReferencia = string.Join(string.Empty,
            XmlStringTag("version", "01"),
            XmlStringTag("terminalId", _options.TerminalId),
            XmlStringTag("merchantId", _options.MerchantId));
        var legacyBody = BuildCredentialsXml();

        string xml;
        try
        {
            var axexoEnvelope = BuildUrnOperationEnvelope("GetAccountBalance", cargaReferencia);
            _logger.Info("GetAccountBalance: intentando variante Axexo URN+encoding.");
            xml = await EjecutarAsync(axexoEnvelope, "GetAccountBalance", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error("GetAccountBalance variante Axexo falló; se intenta executeCommand/legado.", ex);
            xml = await SendSoapWithExecuteCommandFallbackAsync(
                "getAccountBalance",
                BuildGetAccountBalanceExecuteCommandBody,
                legacyBody,
                ct).ConfigureAwait(false);
        }

        var doc = XDocument.Parse(xml);
        ThrowIfSoapFault(doc);
        var body = EmidaParse.UnwrapSoapReturn(doc);

        // When no currency tag is found, MXN is reported.
        var moneda = FindValue(body, "Currency", "Moneda", "currency");
        // The first of availableBalance, Balance, CurrentBalance or balance wins. SaldoLeido is
        // true only when that text parses with NumberStyles.Any in invariant culture, so
        // "1,234.50" counts as read, while a missing tag gives an empty string and SaldoLeido
        // false whatever ToDecimal returns.
        var saldo = FindValue(body, "availableBalance", "Balance", "CurrentBalance", "balance");

        return new EmidaBalanceResponse
        {
            RawXml = xml,
            ResponseCode = FindValue(body, "ResponseCode", "responseCode"),
            H2HResultCode = FindValue(body, "H2H_RESULT_CODE", "h2h_result_code"),
            Message = FindValue(body, "ResponseMessage", "responseMessage", "message"),
            Balance = EmidaParse.ToDecimal(saldo),
            SaldoLeido = !string.IsNullOrWhiteSpace(saldo) && decimal.TryParse(saldo, NumberStyles.Any, CultureInfo.InvariantCulture, out _),
            Currency = !string.IsNullOrWhiteSpace(moneda) ? moneda : "MXN",
        };
    }

    /// <summary>
    /// Parses a catalog reply into codes, message and products. The fault check runs on the outer
    /// document. Codes and products are then read from embedded XML when a return or message field
    /// carries one, and from the outer document otherwise.
    /// </summary>
    private static EmidaProductCatalogResponse ParseProductCatalogResponse(string xml)
    {
        var hollowDoc = XDocument.Parse(xml);
        ThrowIfSoapFault(hollowDoc);
        var doc = TryParseEmbeddedXmlFromSoap(hollowDoc) ?? hollowDoc;

        var response = new EmidaProductCatalogResponse
        {
            RawXml = xml,
            ResponseCode = FindValue(doc, "ResponseCode", "responseCode"),
            H2HResultCode = FindValue(doc, "H2H_RESULT_CODE", "h2h_result_code"),
            Message = FindValue(doc, "ResponseMessage", "responseMessage", "message"),
        };

        // Búsqueda restringida a elementos donde ProductId Y ProductName vivan como
        // hijos directos del mismo padre (mismo bloque record).
        var productNodes = doc.Descendants()
            .Where(x => x.Elements().Any(e => IsAnyName(e.Name.LocalName, "ProductId", "ProductID", "SKU", "Sku")) &&
                        x.Elements().Any(e => IsAnyName(e.Name.LocalName, "ProductName", "Description", "ProductDescription")))
            .ToList();

        // If the embedded document holds no product records, the search repeats on the outer SOAP
        // document; the codes stay the ones read from the embedded document.
        if (productNodes.Count == 0 && !ReferenceEquals(doc, hollowDoc))
        {
            productNodes = hollowDoc.Descendants()
                .Where(x => x.Elements().Any(e => IsAnyName(e.Name.LocalName, "ProductId", "ProductID", "SKU", "Sku")) &&
                            x.Elements().Any(e => IsAnyName(e.Name.LocalName, "ProductName", "Description", "ProductDescription")))
                .ToList();
        }

        // Example: <Item><SKU>12</SKU><Description>Recarga
        // 50</Description><Amount>50</Amount></Item> matches because SKU and Description are
        // direct children, and it yields ProductId from SKU and Amount from Amount. A record with
        // an id but no name child is skipped.
        foreach (var node in productNodes)
        {
            response.Products.Add(new EmidaProduct
            {
                ProductId = FindValue(node, "ProductId", "ProductID", "SKU", "Sku"),
                ProductName = FindValue(node, "ProductName", "Description", "ProductDescription"),
                Carrier = FindValue(node, "Carrier", "CarrierName", "Brand", "Operator"),
                Amount = EmidaParse.ToDecimal(FindValue(node, "Amount", "Denomination", "Monto")),
                FlowType = FindValue(node, "FlowType"),
                // La categoría se busca como ProductCategory y también como "Category".
                Category = FindValue(node, "ProductCategory", "Category"),
            });
        }
        return response;
    }

    /// <summary>
    /// Returns XML found as text in the first non-blank return field, then in the message field, or
    /// null if neither holds any. Example: a return value of
    /// &amp;lt;Data&amp;gt;…&amp;lt;/Data&amp;gt; decodes to &lt;Data&gt;…&lt;/Data&gt; and comes
    /// back as its own document. A candidate that fails both parse attempts is skipped.
    /// </summary>
    private static XDocument? TryParseEmbeddedXmlFromSoap(XDocument soapDoc)
    {
        // Cubre el campo <return> y también el campo <message>; WebUtility.HtmlDecode
        // resuelve las entidades HTML (&lt;, &#10;…) del XML embebido.
        foreach (var candidate in new[]
                 {
                     FindValue(soapDoc, "return", "Return"),
                     FindValue(soapDoc, "responseMessage", "ResponseMessage", "message"),
                 })
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            // HtmlDecode turns entities such as &lt; back into characters; a value that still does
            // not start with '<' is treated as plain text.
            var decoded = System.Net.WebUtility.HtmlDecode(candidate).Trim();
            if (!decoded.StartsWith("<", StringComparison.Ordinal))
                continue;

            try
            {
                return XDocument.Parse(decoded);
            }
            catch
            {
                // Si XDocument.Parse falla, se intenta cargar como XElement.
                try
                {
                    // The loaded element is wrapped in a new XDocument, so callers get the same
                    // type as from the Parse path.
                    using var sr = new StringReader(decoded);
                    var element = XElement.Load(sr, LoadOptions.None);
                    return new XDocument(element);
                }
                catch
                {
                    // se ignora y se intenta el siguiente candidato
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the PinDistSale tags in the order they are sent: version, terminal, clerk, product,
    /// accountId from Msisdn, amount, invoice and language option. Amount uses two decimals in
    /// invariant culture, so 50m becomes "50.00" on any machine culture.
    /// </summary>
    private string BuildPinDistSaleReferenceBody(EmidaSaleRequest request)
    {
        // Sin invoiceNo se envía "0".
        var invoice = string.IsNullOrWhiteSpace(request.InvoiceNo) ? "0" : request.InvoiceNo.Trim();
        return string.Join(string.Empty,
            XmlStringTag("version", "01"),
            XmlStringTag("terminalId", _options.TerminalId),
            XmlStringTag("clerkId", _options.ClerkId),
            XmlStringTag("productId", request.ProductId),
            XmlStringTag("accountId", request.Msisdn),
            XmlStringTag("amount", request.Amount.ToString("0.00", CultureInfo.InvariantCulture)),
            XmlStringTag("invoiceNo", invoice),
            XmlStringTag("languageOption", "1"));
    }

    /// <summary>
    /// Sends the same tags as the PinDistSale body, but amount comes before accountId. The invoice
    /// number is trimmed, so " 123 " is sent as "123".
    /// </summary>
    private string BuildInvoiceSaleReferenceBody(EmidaSaleRequest request)
    {
        // Sin invoiceNo se envía "0".
        var invoice = string.IsNullOrWhiteSpace(request.InvoiceNo) ? "0" : request.InvoiceNo.Trim();
        return string.Join(string.Empty,
            XmlStringTag("version", "01"),
            XmlStringTag("terminalId", _options.TerminalId),
            XmlStringTag("clerkId", _options.ClerkId),
            XmlStringTag("productId", request.ProductId),
            XmlStringTag("amount", request.Amount.ToString("0.00", CultureInfo.InvariantCulture)),
            XmlStringTag("accountId", request.Msisdn),
            XmlStringTag("invoiceNo", invoice),
            XmlStringTag("languageOption", "1"));
    }

    /// <summary>
    /// Builds an executeCommand body whose parameters tag holds a JSON object as text; XmlStringTag
    /// then XML-escapes its quotes.
    /// </summary>
    private string BuildLookupExecuteCommandBody(string invoiceNo)
    {
        var parameters = "{\"version\":\"01\",\"terminalId\":\"" + JsonEscape(_options.TerminalId) +
                         "\",\"invoiceNo\":\"" + JsonEscape(invoiceNo) + "\",\"language\":\"01\",\"clerkId\":\"" + JsonEscape(_options.ClerkId) + "\"}";
        return string.Join(string.Empty,
            XmlStringTag("command", "LookupTransactionByInvoiceNo"),
            XmlStringTag("parameters", parameters));
    }

    private string BuildGetAccountBalanceExecuteCommandBody()
    {
        var parameters = "{\"version\":\"01\",\"terminalId\":\"" + JsonEscape(_options.TerminalId) +
                         "\",\"merchantId\":\"" + JsonEscape(_options.MerchantId) + "\",\"language\":\"01\",\"clerkId\":\"" + JsonEscape(_options.ClerkId) + "\"}";
        return string.Join(string.Empty,
            XmlStringTag("command", "getAccountBalance"),
            XmlStringTag("parameters", parameters));
    }

    /// <summary>
    /// Escapes only backslashes and double quotes, with backslashes first so the ones added for
    /// quotes are not doubled again: a"b becomes a\"b. Null and empty input both give an empty
    /// string.
    /// </summary>
    private static string JsonEscape(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    /// <summary>
    /// Takes a number from GetNextInvoiceNoAsync on every call, so each catalog body that is built
    /// requests its own.
    /// </summary>
    private async Task<string> BuildCatalogExecuteCommandBodyAsync(string commandName, CancellationToken ct)
    {
        var invoiceNo = await GetNextInvoiceNoAsync(ct).ConfigureAwait(false);
        var parameters = "{\"version\":\"01\",\"terminalId\":\"" + JsonEscape(_options.TerminalId) +
                         "\",\"invoiceNo\":\"" + JsonEscape(invoiceNo) + "\",\"language\":\"01\",\"clerkId\":\"" + JsonEscape(_options.ClerkId) + "\"}";
        return string.Join(string.Empty,
            XmlStringTag("command", commandName),
            XmlStringTag("parameters", parameters));
    }

    /// <summary>
    /// EmidaCatalogoInvoice.Siguiente runs on the thread pool, and the token can only stop it
    /// before it starts. The terminal id is copied to a local first, so the lambda captures only
    /// that string.
    /// </summary>
    private async Task<string> GetNextInvoiceNoAsync(CancellationToken ct)
    {
        var terminalId = _options.TerminalId;
        var siguiente = await Task.Run(() => EmidaCatalogoInvoice.Siguiente(terminalId, null), ct).ConfigureAwait(false);
        return siguiente.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the legacy credential tags with plain XmlTag, without xsi:type.
    /// </summary>
    private string BuildCredentialsXml()
    {
        return string.Join(string.Empty,
            XmlTag("TerminalId", _options.TerminalId),
            XmlTag("ClerkId", _options.ClerkId),
            XmlTag("MerchantId", _options.MerchantId));
    }

    /// <summary>
    /// The operation element has no prefix and no namespace. The body is inserted as given, so it
    /// must already be escaped.
    /// </summary>
    private static string BuildSoapEnvelope(string operation, string operationBody)
    {
        return
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
            "<soapenv:Header/>" +
            "<soapenv:Body>" +
            $"<{operation}>{operationBody}</{operation}>" +
            "</soapenv:Body>" +
            "</soapenv:Envelope>";
    }

    /// <summary>
    /// The body is placed verbatim inside urn:operation, where the xsi and xsd prefixes emitted by
    /// XmlStringTag are declared.
    /// </summary>
    private static string BuildUrnOperationEnvelope(string operation, string operationBody)
    {
        // Se agregan declaraciones xsi/xsd explícitas y namespace del Envelope estándar.
        return
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:debisys-soap-services\">" +
            "<soapenv:Header/>" +
            "<soapenv:Body>" +
            $"<urn:{operation} soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">{operationBody}</urn:{operation}>" +
            "</soapenv:Body>" +
            "</soapenv:Envelope>";
    }

    /// <summary>
    /// Builds the same envelope without the encodingStyle attribute; several operations use it as
    /// their second variant.
    /// </summary>
    private static string BuildUrnOperationEnvelopeNoEncodingStyle(string operation, string operationBody)
    {
        return
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:debisys-soap-services\">" +
            "<soapenv:Header/>" +
            "<soapenv:Body>" +
            $"<urn:{operation}>{operationBody}</urn:{operation}>" +
            "</soapenv:Body>" +
            "</soapenv:Envelope>";
    }

    /// <summary>
    /// Builds the GetProductList reference request with empty filters for transaction type,
    /// carrier, category and product; each empty tag is still emitted.
    /// </summary>
    private string BuildGetProductListReferenceEnvelope()
    {
        var nl = string.Empty;
        var getProductListBody = string.Join(nl,
            XmlStringTag("version", "1"),
            XmlStringTag("terminalId", _options.TerminalId),
            XmlStringTag("transTypeId", string.Empty),
            XmlStringTag("carrierId", string.Empty),
            XmlStringTag("categoryId", string.Empty),
            XmlStringTag("productId", string.Empty));

        return
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:debisys-soap-services\">" +
            "<soapenv:Header/>" +
            "<soapenv:Body>" +
            $"<urn:GetProductList soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">{getProductListBody}</urn:GetProductList>" +
            "</soapenv:Body>" +
            "</soapenv:Envelope>";
    }

    private static string BuildExecuteCommandEnvelope(string operationBody)
    {
        // Fallback con el método genérico executeCommand.
        return
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<soapenv:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:debisys-soap-services\">" +
            "<soapenv:Header/>" +
            "<soapenv:Body>" +
            $"<urn:executeCommand soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">{operationBody}</urn:executeCommand>" +
            "</soapenv:Body>" +
            "</soapenv:Envelope>";
    }

    /// <summary>
    /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, quotes and apostrophes with entities, and
    /// a null value gives an empty element. The tag name itself is not escaped.
    /// </summary>
    private static string XmlTag(string name, string value)
    {
        var safe = SecurityElement.Escape(value) ?? string.Empty;
        return $"<{name}>{safe}</{name}>";
    }

    /// <summary>
    /// Applies the same escaping as XmlTag and adds xsi:type="xsd:string".
    /// </summary>
    private static string XmlStringTag(string name, string value)
    {
        var safe = SecurityElement.Escape(value) ?? string.Empty;
        return $"<{name} xsi:type=\"xsd:string\">{safe}</{name}>";
    }

    /// <summary>
    /// Returns the first descendant, in document order, whose local name matches the first name in
    /// the list, ignoring case and namespace; later names are tried only when earlier ones match
    /// nothing. The element's Value includes the text of all its descendants and passes through
    /// ConsultaRecarga.Valor. Returns an empty string when nothing matches.
    /// </summary>
    private static string FindValue(XContainer container, params string[] names)
    {
        foreach (var name in names)
        {
            var node = container.Descendants().FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            if (node is not null)
                return ConsultaRecarga.Valor(node.Value);
        }

        return string.Empty;
    }

    private static bool IsAnyName(string value, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (string.Equals(value, c, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Log text passes through RedaccionSensible.Redactar before it is logged.
    /// </summary>
    private static string TrimForLog(string text)
    {
        return RedaccionSensible.Redactar(text);
    }

    /// <summary>
    /// Any element named Fault at any depth, ignoring case and namespace, counts as a fault. The
    /// code comes from faultcode or Code and the message from faultstring, Reason or Text, with a
    /// fixed message when none is present.
    /// </summary>
    private static void ThrowIfSoapFault(XDocument doc)
    {
        var fault = doc.Descendants().FirstOrDefault(x => string.Equals(x.Name.LocalName, "Fault", StringComparison.OrdinalIgnoreCase));
        if (fault is null)
        {
            return;
        }

        var faultCode = FindValue(fault, "faultcode", "Code");
        var faultString = FindValue(fault, "faultstring", "Reason", "Text");
        throw new EmidaException(
            string.IsNullOrWhiteSpace(faultString) ? "SOAP Fault recibido de Emida." : faultString,
            faultCode);
    }

    /// <summary>
    /// Holds the code and message pair returned by GetActiveMessageAsync.
    /// </summary>
    public readonly record struct RespuestaMensajes(string ResponseCode, string ResponseMessage);

    /// <summary>
    /// Holds the result of SubmitPaymentNotificationExtAsync, including the full reply text.
    /// </summary>
    public readonly record struct RespuestaAvisoDeposito(string ResponseCode, string ResponseMessage, string PaymentRequestId, string RawXml);

    /// <summary>
    /// Fetches an active message for a site, clerk and marca with language option 2. Its fallback
    /// goes straight to executeCommand with the same values as JSON, with no legacy envelope. The
    /// message is taken from the first of several tag names, ending with ActiveMessage.
    /// </summary>
    public async Task<RespuestaMensajes> GetActiveMessageAsync(string siteId, string clerkId, string marca, string invoiceNo, CancellationToken ct = default)
    {
        var cargaReferencia = string.Join(string.Empty,
            XmlStringTag("version", "01"),
            XmlStringTag("siteId", siteId),
            XmlStringTag("clerkId", clerkId),
            XmlStringTag("marca", marca),
            XmlStringTag("invoiceNo", invoiceNo),
            XmlStringTag("languageOption", "2"));

        string xml;
        try
        {
            var axexoEnvelope = BuildUrnOperationEnvelope("getActiveMessage", cargaReferencia);
            _logger.Info("getActiveMessage: intentando variante Axexo.");
            xml = await EjecutarAsync(axexoEnvelope, "getActiveMessage", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error("getActiveMessage Axexo falló; se intenta executeCommand/legado.", ex);
            var parametros = "{\"version\":\"01\",\"siteId\":\"" + JsonEscape(siteId) + "\",\"clerkId\":\"" +
                             JsonEscape(clerkId) + "\",\"marca\":\"" + JsonEscape(marca) + "\",\"invoiceNo\":\"" +
                             JsonEscape(invoiceNo) + "\",\"languageOption\":\"2\"}";
            var executeBody = string.Join(string.Empty,
                XmlStringTag("command", "getActiveMessage"),
                XmlStringTag("parameters", parametros));
            xml = await EjecutarAsync(BuildExecuteCommandEnvelope(executeBody), "executeCommand", ct).ConfigureAwait(false);
        }

        var doc = XDocument.Parse(xml);
        ThrowIfSoapFault(doc);
        var body = EmidaParse.UnwrapSoapReturn(doc);

        var responseCode = FindValue(body, "ResponseCode", "responseCode");
        var message = FindValue(body, "ResponseMessage", "responseMessage", "message", "Message", "ActiveMessage", "activeMessage");
        return new RespuestaMensajes(responseCode, message);
    }

    /// <summary>
    /// Makes a single attempt with no fallback and hands back the unwrapped return document as it
    /// is.
    /// </summary>
    public async Task<XDocument> SubmitPaymentNotificationUtilAsync(CancellationToken ct = default)
    {
        var cargaReferencia = string.Join(string.Empty,
            XmlStringTag("version", "01"),
            XmlStringTag("terminalId", _options.TerminalId),
            XmlStringTag("clerkPassword", _options.ClerkId),
            XmlStringTag("languageId", "1"));

        var xml = await EjecutarAsync(
            BuildUrnOperationEnvelope("SubmitPaymentNotificationUtil", cargaReferencia),
            "SubmitPaymentNotificationUtil",
            ct).ConfigureAwait(false);
        var doc = XDocument.Parse(xml);
        ThrowIfSoapFault(doc);
        return EmidaParse.UnwrapSoapReturn(doc);
    }

    /// <summary>
    /// Sends a deposit notice in one attempt, with amount and date formatted by DepositoEmida.
    /// accountType and transferAccount are left out when null, while depositCode is always sent and
    /// becomes an empty element when null.
    /// </summary>
    public async Task<RespuestaAvisoDeposito> SubmitPaymentNotificationExtAsync(
        decimal importe,
        DateTime fechaDeposito,
        string documentNumber,
        string bankCode,
        string invoiceType,
        string? depositCode,
        string? accountType,
        string? transferAccount,
        CancellationToken ct = default)
    {
        var cargaReferencia = string.Join(string.Empty,
            XmlStringTag("version", "01"),
            XmlStringTag("terminalId", _options.TerminalId),
            XmlStringTag("amount", DepositoEmida.Monto(importe)),
            XmlStringTag("clerkPassword", _options.ClerkId),
            XmlStringTag("documentNumber", documentNumber),
            XmlStringTag("documentDate", DepositoEmida.Fecha(fechaDeposito)),
            XmlStringTag("bankCode", bankCode),
            XmlStringTag("invoiceType", invoiceType),
            XmlStringTag("depositCode", depositCode!),
            accountType is null ? string.Empty : XmlStringTag("accountType", accountType),
            transferAccount is null ? string.Empty : XmlStringTag("transferAccount", transferAccount),
            XmlStringTag("languageId", "2"));

        var xml = await EjecutarAsync(
            BuildUrnOperationEnvelope("SubmitPaymentNotificationExt", cargaReferencia),
            "SubmitPaymentNotificationExt",
            ct).ConfigureAwait(false);
        var doc = XDocument.Parse(xml);
        ThrowIfSoapFault(doc);
        var body = EmidaParse.UnwrapSoapReturn(doc);
        return new RespuestaAvisoDeposito(
            FindValue(body, "ResponseCode", "responseCode"),
            FindValue(body, "ResponseMessage", "responseMessage"),
            FindValue(body, "PaymentRequestId", "paymentRequestId", "PaymentRequestID"),
            xml);
    }

    /// <summary>
    /// Sends a PinDistSale with the fixed productId 454 and the given invoice number, with no
    /// amount or account tags. It returns the whole reply text once that text is known not to hold
    /// a SOAP fault.
    /// </summary>
    public async Task<string> EstadoDepositosAsync(string invoiceNo, CancellationToken ct = default)
    {
        var cargaReferencia = string.Join(string.Empty,
            XmlStringTag("version", "01"),
            XmlStringTag("terminalId", _options.TerminalId),
            XmlStringTag("clerkId", _options.ClerkId),
            XmlStringTag("productId", "454"),
            XmlStringTag("invoiceNo", invoiceNo),
            XmlStringTag("languageOption", "2"));

        var xml = await EjecutarAsync(
            BuildUrnOperationEnvelope("PinDistSale", cargaReferencia),
            "PinDistSale",
            ct).ConfigureAwait(false);
        // The parsed document serves only the fault check; parsing also throws XmlException on a
        // malformed reply.
        var doc = XDocument.Parse(xml);
        ThrowIfSoapFault(doc);
        return xml;
    }

    /// <summary>
    /// CommTest — prueba de comunicación. Se prueba primero la variante URN+encoding
    /// (igual que el resto de operaciones Axexo) y después la variante URN.
    /// </summary>
    public async Task<string> CommTestAsync(CancellationToken ct = default)
    {
        // When both variants fail, the first variant's exception is rethrown and the second is
        // only logged.
        Exception? last = null;

        try
        {
            var xml = BuildUrnOperationEnvelope("CommTest", string.Empty);
            _logger.Info("CommTest: variante URN+encoding.");
            return await EjecutarAsync(xml, "CommTest", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            last = ex;
            _logger.Error("CommTest variante URN+encoding falló.", ex);
        }

        try
        {
            var xml = BuildUrnOperationEnvelopeNoEncodingStyle("CommTest", string.Empty);
            _logger.Info("CommTest: variante URN.");
            return await EjecutarAsync(xml, "CommTest", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error("CommTest variante URN falló.", ex);
            throw last ?? ex;
        }
    }

    /// <summary>
    /// Uses the operation name as the SOAPAction.
    /// </summary>
    private async Task<string> SendSoapAsync(string operation, string operationBody, CancellationToken ct, int? esperaSegundos = null)
    {
        var xml = BuildSoapEnvelope(operation, operationBody);
        return await EjecutarAsync(xml, operation, ct, esperaSegundos).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries executeCommand first and then the legacy envelope. The body factory runs inside the
    /// first try, so an exception while building it counts as the first failure. If both fail, the
    /// executeCommand exception is rethrown.
    /// </summary>
    private async Task<string> SendSoapWithExecuteCommandFallbackAsync(
        string operation,
        Func<string> executeCommandBodyFactory,
        string legacyBody,
        CancellationToken ct,
        int? esperaSegundos = null)
    {
        Exception? last;

        try
        {
            var xml = BuildExecuteCommandEnvelope(executeCommandBodyFactory());
            _logger.Info($"{operation}: intentando con executeCommand.");
            return await EjecutarAsync(xml, "executeCommand", ct, esperaSegundos).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            last = ex;
            _logger.Error($"Variante falló en {operation} usando executeCommand.", ex);
        }

        try
        {
            _logger.Info($"{operation}: intentando con SOAP legado.");
            return await SendSoapAsync(operation, legacyBody, ct, esperaSegundos).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error($"Variante falló en {operation} usando SOAP legado.", ex);
            throw last ?? ex;
        }
    }
}
