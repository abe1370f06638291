/*
 * Sends sealed CFDI XML to a PAC for stamping, asks the PAC to cancel stamped UUIDs, and queries
 * the SAT's public status service. For both stamping and cancellation, the transport is chosen
 * only from substrings of the configured URL: hand-built SOAP envelopes, one provider's stamp API,
 * or a JSON POST. SOAP replies are read through RespuestaPacSoap. Before stamping, the XML can be
 * checked against the SAT schema, and a config flag can turn that check off. Replies then pass
 * through tolerant helpers that pull codes, messages, flags and UUIDs out of differently shaped
 * JSON, XML or text. A "timbre previo" (307) rejection becomes a normal result whenever the
 * existing UUID can be found in the reply.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;

namespace IxriZo.Fiscal;

internal sealed partial class PACService
{
    /// <summary>
    /// Source of every URL, credential, RFC and CSD path used below; each method reads it at call
    /// time and none of them writes to it.
    /// </summary>
    private readonly FiscalConfig _config;
    // HttpClients estáticos compartidos: uno para las llamadas SOAP y otro para las REST.
    private static readonly System.Net.Http.HttpClient _httpPAC     = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Both clients share a 60-second timeout; ConsultarEstatusCfdiAsync posts through _httpPAC and
    /// its own token can only end a request sooner.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _httpPACJson = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    public PACService(FiscalConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// Stamps a sealed sale CFDI. It requires UrlPACTimbrado and may check the schema first. It
    /// then dispatches on the URL shape to SOAP, the provider stamp API or a JSON POST, and returns
    /// the UUID with the stamped XML.
    /// </summary>
    public async Task<PACResponse> TimbrarAsync(string xmlSellado)
    {
        if (string.IsNullOrWhiteSpace(_config.UrlPACTimbrado))
        {
            throw new InvalidOperationException("URL de timbrado PAC no configurada.");
        }

        // Validación del CFDI contra el XSD del SAT antes de enviarlo al PAC. Los CFDI con
        // complemento solo ADVIERTEN (log) y se envían igual; los CFDI sin complemento con
        // observaciones se rechazan antes de enviarse.
        if (!ValidacionXsdDesactivada())
        {
            // CfdiXsdValidador returns a list of observations; an empty list means the XML passed
            // and nothing is logged or thrown.
            var observaciones = CfdiXsdValidador.Validar(xmlSellado);
            if (observaciones.Count > 0)
            {
                // Each observation gets its own bulleted line, e.g. two observations A and B
                // become " • A", a newline, then " • B".
                var detalle = " • " + string.Join("\n • ", observaciones);
                // The complement test is a case-insensitive substring search over the whole XML,
                // so the word appearing anywhere, even inside a namespace or attribute, makes the
                // CFDI count as having one.
                if (xmlSellado.IndexOf("Complemento", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    throw new InvalidOperationException(
                        "El CFDI no cumple el esquema XSD del SAT (se detuvo ANTES de enviar al PAC):\n" + detalle);
                }

                IxriZo.Helpers.AppLogger.Warn(
                    "[PACService] CFDI con complemento con observaciones XSD (no se bloquea):\n" + detalle, null);
            }
        }

        // SOAP is tested first, so a URL that also matches the provider host patterns is still
        // sent as SOAP.
        if (EsUrlSoap(_config.UrlPACTimbrado))
        {
            return await TimbrarSoapAsync(_config.UrlPACTimbrado, xmlSellado);
        }

        if (EsUrlSwSapien(_config.UrlPACTimbrado))
        {
            return await TimbrarSwSapienAsync(_config.UrlPACTimbrado, xmlSellado);
        }

        // Any URL matching neither pattern gets a JSON body whose single "xml" field holds the
        // UTF-8 bytes of the sealed XML in Base64.
        var payloadObj = new
        {
            xml = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlSellado))
        };

        var payload = JsonSerializer.Serialize(payloadObj);
        string respuesta;
        try
        {
            // A failure raised as InvalidOperationException whose message reads as a previous
            // stamp is caught here. Recovery can search only that message text, because no code or
            // data is available on this path.
            respuesta = await PostJsonAsync(_config.UrlPACTimbrado, payload);
        }
        catch (InvalidOperationException ex) when (EsTimbrePrevio(null, ex.Message))
        {
            if (TryRecuperarTimbrePrevio(null, ex.Message, string.Empty, xmlSellado, out var recuperadoRest))
            {
                return recuperadoRest!;
            }

            throw;
        }

        // JsonDocument.Parse throws JsonException on a non-JSON body, and LeerCampo throws if the
        // root is not an object or the field is not a string.
        using var doc = JsonDocument.Parse(respuesta);
        var uuid = LeerCampo(doc.RootElement, "uuid");
        var xml = LeerCampo(doc.RootElement, "xml");
        // A reply without a UUID may still be a previous-stamp answer. The whole body is passed as
        // the message so its UUID can be searched; otherwise the call fails.
        if (string.IsNullOrWhiteSpace(uuid))
        {
            if (TryRecuperarTimbrePrevio(null, respuesta, xml, xmlSellado, out var recuperado))
            {
                return recuperado!;
            }

            throw new InvalidOperationException("El PAC no devolvió UUID.");
        }

        // The "xml" field is expected as Base64 of UTF-8. When it is blank, the sealed input is
        // returned as the stamped XML; invalid Base64 throws FormatException.
        var xmlResultado = string.IsNullOrWhiteSpace(xml)
            ? xmlSellado
            : Encoding.UTF8.GetString(Convert.FromBase64String(xml));

        return new PACResponse { UUID = uuid, XmlTimbrado = xmlResultado };
    }

    /// <summary>
    /// Timbra un CFDI de nómina SELLADO usando la <b>URL de nómina configurada</b>
    /// (<see cref="FiscalConfig.UrlPACTimbradoNomina"/>); no se asume el mismo endpoint que la venta.
    ///
    /// Usa el mismo mecanismo de transporte que el timbrado de venta según la URL configurada
    /// (SOAP, SW Sapien o REST). Devuelve igual que TimbrarAsync: el XML timbrado y el UUID.
    /// </summary>
    public async Task<PACResponse> TimbrarNominaAsync(string xmlSellado)
    {
        // Unlike CancelarAsync there is no fallback to UrlPACTimbrado; a blank payroll URL stops
        // the call before validation or any network request.
        if (string.IsNullOrWhiteSpace(_config.UrlPACTimbradoNomina))
        {
            throw new InvalidOperationException(
                "URL de timbrado de NÓMINA no configurada. Captúrela en Configuración → " +
                "Facturación Electrónica con el endpoint real que documente su PAC para nómina " +
                "(NO se asume el mismo endpoint que usa la venta).");
        }

        // Validación contra el XSD del SAT: en nómina es solo ADVERTENCIA y NO bloquea el timbrado.
        if (!ValidacionXsdDesactivada())
        {
            // Observations are only logged, whether or not a complement is present, which differs
            // from the blocking rule in TimbrarAsync.
            var observaciones = CfdiXsdValidador.Validar(xmlSellado);
            if (observaciones.Count > 0)
            {
                IxriZo.Helpers.AppLogger.Warn(
                    "[PACService] CFDI de nómina con observaciones XSD (no se bloquea, el XSD de nómina " +
                    "1.2 aún no está cargado en el validador):\n • " + string.Join("\n • ", observaciones),
                    null);
            }
        }

        // Same dispatch order as the sale path: SOAP pattern first, then the provider host, then
        // JSON.
        if (EsUrlSoap(_config.UrlPACTimbradoNomina))
        {
            return await TimbrarSoapAsync(_config.UrlPACTimbradoNomina, xmlSellado);
        }

        if (EsUrlSwSapien(_config.UrlPACTimbradoNomina))
        {
            return await TimbrarSwSapienAsync(_config.UrlPACTimbradoNomina, xmlSellado);
        }

        // Forma REST: { "xml": "<base64>" }.
        var payloadObj = new
        {
            xml = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlSellado))
        };

        var payload = JsonSerializer.Serialize(payloadObj);
        string respuesta;
        try
        {
            respuesta = await PostJsonAsync(_config.UrlPACTimbradoNomina, payload);
        }
        catch (InvalidOperationException ex) when (EsTimbrePrevio(null, ex.Message))
        {
            if (TryRecuperarTimbrePrevio(null, ex.Message, string.Empty, xmlSellado, out var recuperadoRest))
            {
                return recuperadoRest!;
            }

            throw;
        }

        using var doc = JsonDocument.Parse(respuesta);
        var uuid = LeerCampo(doc.RootElement, "uuid");
        var xml = LeerCampo(doc.RootElement, "xml");
        // Same previous-stamp recovery as the sale path; only the final error message names the
        // payroll receipt.
        if (string.IsNullOrWhiteSpace(uuid))
        {
            if (TryRecuperarTimbrePrevio(null, respuesta, xml, xmlSellado, out var recuperado))
            {
                return recuperado!;
            }

            throw new InvalidOperationException("El PAC no devolvió UUID para el recibo de nómina.");
        }

        var xmlResultado = string.IsNullOrWhiteSpace(xml)
            ? xmlSellado
            : Encoding.UTF8.GetString(Convert.FromBase64String(xml));

        return new PACResponse { UUID = uuid, XmlTimbrado = xmlResultado };
    }

    /// <summary>Kill-switch de la validación XSD del CFDI antes de timbrar (CFDI_VALIDAR_XSD = 0).</summary>
    private static bool ValidacionXsdDesactivada()
    {
        // A missing key defaults to "1", which keeps validation on. Only "0", "false" or "no"
        // disable it, after trimming and ignoring case; a value such as "off" keeps it on.
        try
        {
            var raw = (IxriZo.CFDI.CfdiConfigStore.Get("CFDI_VALIDAR_XSD", "1") ?? "1").Trim();
            return raw == "0"
                || raw.Equals("false", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("no", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // If the config store throws, validation stays enabled.
            return false;
        }
    }

    /// <summary>
    /// Cancels a stamped UUID. It picks the cancel URL, normalizes the reason code and enforces the
    /// substitution-folio rule. It then cancels over SOAP, or with a JSON POST whose reply
    /// ValidarRespuestaCancelacionRest interprets.
    /// </summary>
    public async Task<CancelacionPacResultado> CancelarAsync(string uuid, string motivo, string? folioSustitucion = null, string? rfcReceptor = null, decimal? total = null)
    {
        if (string.IsNullOrWhiteSpace(uuid))
        {
            throw new InvalidOperationException("UUID requerido para cancelación.");
        }

        // UrlPACCancelacion wins when set; otherwise the stamping URL is reused, and the call
        // fails only when both are blank.
        var urlCancel = string.IsNullOrWhiteSpace(_config.UrlPACCancelacion)
            ? _config.UrlPACTimbrado
            : _config.UrlPACCancelacion;

        if (string.IsNullOrWhiteSpace(urlCancel))
        {
            throw new InvalidOperationException("URL de cancelación PAC no configurada.");
        }

        // The reason is reduced to a two-digit code before any check, e.g. "01 Con relación"
        // becomes "01" and an unrecognized value becomes "02". The folio rule below therefore sees
        // only the normalized code.
        var motivoNormalizado = NormalizarMotivoCancelacion(motivo);
        var folioNormalizado = string.IsNullOrWhiteSpace(folioSustitucion) ? string.Empty : folioSustitucion.Trim();

        if (string.Equals(motivoNormalizado, "01", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(folioNormalizado))
        {
            throw new InvalidOperationException("Para motivo 01 el PAC requiere folio de sustitución (UUID relacionado).");
        }

        // El folio de sustitución solo aplica al motivo 01; en 02/03/04 no se envía.
        if (!string.Equals(motivoNormalizado, "01", StringComparison.OrdinalIgnoreCase))
        {
            folioNormalizado = string.Empty;
        }

        // Only the SOAP path can use rfcReceptor and total, and only when its CSD retry runs; the
        // JSON body carries uuid, motivo and folioSustitucion alone.
        if (EsUrlSoap(urlCancel))
        {
            return await CancelarSoapAsync(urlCancel, uuid, motivoNormalizado, folioNormalizado, rfcReceptor, total);
        }

        var payloadObj = new
        {
            uuid,
            motivo = motivoNormalizado,
            folioSustitucion = folioNormalizado
        };

        var payload = JsonSerializer.Serialize(payloadObj);

        // Any exception from PostJsonAsync propagates unchanged; cancellation has no
        // previous-stamp style recovery.
        var respuesta = await PostJsonAsync(urlCancel, payload);
        return ValidarRespuestaCancelacionRest(respuesta, uuid);
    }

    /// <summary>
    /// Classifies a cancellation reply. All four inputs are joined and lower-cased for the
    /// rejection and in-process checks, but confirmation looks only at code and status. Example:
    /// code "201", status "Cancelado", message "Solicitud recibida" gives ConfirmadaInmediata; the
    /// same with message "Rechazada" gives EnProceso. Null parts interpolate as empty text.
    /// </summary>
    internal static EstadoCancelacionPac ClasificarDesenlaceCancelacion(
        string? codigo, string? estado, string? mensaje, string? acuse)
    {
        string texto = $"{codigo} {estado} {mensaje} {acuse}".ToLowerInvariant();
        string campos = $"{codigo} {estado}".ToLowerInvariant();

        // La palabra "cancelado" en el texto completo no basta: solo se da por cancelada
        // cuando el código o el estado lo indican y no hay rechazo; en cualquier otro caso
        // queda en proceso para seguir consultándola.
        if (texto.Contains("en proceso") || texto.Contains("enproceso")
            || texto.Contains("en_proceso") || texto.Contains("en proces"))
        {
            return EstadoCancelacionPac.EnProceso;
        }

        // Negatives such as "no cancelable" or "rechazada" anywhere in the text map to EnProceso,
        // not to a failure state. They are checked before confirmation, so a status of "Cancelado"
        // with a rejection message is not confirmed.
        if (texto.Contains("no cancel") || texto.Contains("sin cancel")
            || texto.Contains("rechaz"))
        {
            return EstadoCancelacionPac.EnProceso;
        }

        // The prefix "sin aceptaci" matches both the accented and unaccented spelling of "sin
        // aceptación"; all four markers are searched only in code and status.
        if (campos.Contains("sin aceptaci") || campos.Contains("plazo vencido")
            || campos.Contains("cancelado") || campos.Contains("cancelada"))
        {
            return EstadoCancelacionPac.ConfirmadaInmediata;
        }

        // No marker at all, including all-empty inputs, falls through to EnProceso.
        return EstadoCancelacionPac.EnProceso;
    }

    /// <summary>
    /// Builds the result. Estado comes from the classifier, which also sees raw; code and message
    /// are trimmed; raw, capped at 500 characters by Limitar, becomes the acuse.
    /// </summary>
    private static CancelacionPacResultado ResultadoCancelacion(string? code, string? status, string? message, string raw)
    {
        return new CancelacionPacResultado
        {
            Estado = ClasificarDesenlaceCancelacion(code, status, message, raw),
            CodigoPac = (code ?? string.Empty).Trim(),
            MensajePac = (message ?? string.Empty).Trim(),
            Acuse = Limitar(raw ?? string.Empty)
        };
    }

    /// <summary>
    /// Consulta el estatus del CFDI en el servicio público del SAT (sin CSD). La expresión impresa
    /// se escapa para XML con SecurityElement.Escape.
    /// </summary>
    public async Task<ConsultaEstatusCfdiResultado> ConsultarEstatusCfdiAsync(
        string uuid,
        string rfcEmisor,
        string rfcReceptor,
        decimal total,
        int timeoutSegundos = 20)
    {
        // Every failure path returns instead of throwing: an invalid UUID, a non-2xx status or any
        // exception all give Consultado = false with the reason in Detalle.
        if (string.IsNullOrWhiteSpace(uuid) || !Guid.TryParse(uuid, out _))
        {
            return new ConsultaEstatusCfdiResultado { Consultado = false, Detalle = "UUID inválido para consulta." };
        }

        // The total is written with six decimals in invariant culture, e.g. 1160.5 becomes
        // "1160.500000". The RFCs are trimmed and the UUID is upper-cased.
        var totalText = total.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
        var expr = $"?re={(rfcEmisor ?? string.Empty).Trim()}&rr={(rfcReceptor ?? string.Empty).Trim()}&tt={totalText}&id={uuid.ToUpperInvariant()}";
        // The expression uses '&' separators, which must become &amp; to sit inside an XML
        // element.
        var exprEscapado = System.Security.SecurityElement.Escape(expr) ?? string.Empty;
        var soapBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
            + "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\">"
            + "<s:Header/><s:Body><tem:Consulta>"
            + "<tem:expresionImpresa>" + exprEscapado + "</tem:expresionImpresa>"
            + "</tem:Consulta></s:Body></s:Envelope>";

        try
        {
            using var content = new StringContent(soapBody, Encoding.UTF8, "text/xml");
            content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");
            content.Headers.Add("SOAPAction", "\"http://tempuri.org/IConsultaCFDIService/Consulta\"");

            // The caller's timeout is clamped to 1 to 60 seconds, so 0 becomes 1 and 120 becomes
            // 60; the shared client's 60-second limit still applies.
            using var cts = new CancellationTokenSource(
                TimeSpan.FromSeconds(Math.Clamp(timeoutSegundos, 1, 60)));
            using var resp = await _httpPAC.PostAsync(
                "https://consultaqr.facturaelectronica.sat.gob.mx/ConsultaCFDIService.svc", content, cts.Token);
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
            {
                return new ConsultaEstatusCfdiResultado { Consultado = false, Detalle = $"El SAT respondió {(int)resp.StatusCode}." };
            }

            // LoadXml throws XmlException on a non-XML body, and the outer catch turns that into a
            // failed result.
            var xml = new XmlDocument();
            xml.LoadXml(body);
            // Finds the first element with that local name anywhere in the document, ignoring
            // namespace prefixes; a missing node yields an empty string.
            string NodeText(string name)
            {
                return xml.SelectSingleNode($"//*[local-name()='{name}']")?.InnerText?.Trim() ?? string.Empty;
            }

            var estado = NodeText("Estado");
            var codigo = NodeText("CodigoEstatus");
            var cancel = NodeText("EstatusCancelacion");

            // Checks run in order, so any state containing "cancel" wins. "Vigente" maps to
            // Vigente, "No Encontrado" to NoEncontrado, and empty or unknown text to
            // Indeterminado.
            var mapped = estado.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0
                ? EstadoCfdiSat.Cancelado
                : estado.IndexOf("vigente", StringComparison.OrdinalIgnoreCase) >= 0
                    ? EstadoCfdiSat.Vigente
                    : estado.IndexOf("no encontrado", StringComparison.OrdinalIgnoreCase) >= 0
                        ? EstadoCfdiSat.NoEncontrado
                        : EstadoCfdiSat.Indeterminado;

            // "Consultado" = el SAT dio un estado reconocible.
            var consultado = mapped != EstadoCfdiSat.Indeterminado;
            return new ConsultaEstatusCfdiResultado
            {
                Estado = mapped,
                EstatusCancelacion = cancel,
                CodigoEstatus = codigo,
                Consultado = consultado,
                Detalle = string.IsNullOrWhiteSpace(estado) ? "Respuesta del SAT sin estado legible." : estado
            };
        }
        catch (Exception ex)
        {
            // A timeout from the token arrives here as a cancellation exception and is reported
            // like any other error.
            return new ConsultaEstatusCfdiResultado { Consultado = false, Detalle = ex.Message };
        }
    }

    /// <summary>
    /// Interprets a JSON-or-text cancellation reply in a fixed order: plain success text, then
    /// plain error text, then JSON fields. A result is returned only on a recognized success, and
    /// its Estado can still be EnProceso. Every other outcome throws InvalidOperationException.
    /// </summary>
    private static CancelacionPacResultado ValidarRespuestaCancelacionRest(string? respuesta, string uuid)
    {
        var raw = (respuesta ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidOperationException("El PAC no devolvió confirmación de cancelación.");
        }

        // A body that reads as success, e.g. "OK" or text containing "cancelado", is accepted
        // unless it is JSON with a false success flag. {"success":true,"message":"cancelado"}
        // returns here with the whole body as its message; {"success":false,"message":"cancelado"}
        // falls through.
        if (EsTextoExitosoCancelacion(raw) && !TieneIndicadorFalloJson(raw))
        {
            return ResultadoCancelacion(null, null, raw, raw);
        }

        // Text containing error, fault, rechaz or invalid is rejected here, before JSON parsing,
        // even if a JSON field elsewhere reports success.
        if (PareceTextoErrorCancelacion(raw))
        {
            throw new InvalidOperationException("PAC cancelación rechazada: " + Limitar(raw));
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // Each lookup takes the first listed name that exists with a usable type; when none
            // matches, the out value is an empty string.
            TryGetString(root, out var codigo, "code", "codigo", "estatus", "statusCode", "responseCode");
            TryGetString(root, out var estado, "status", "estado", "result", "resultado", "estatusCancelacion", "EstatusCancelacion");
            TryGetString(root, out var mensaje, "error", "message", "mensaje", "detalle", "descripcion");

            // Success signals are tried in order: a true flag, then code 0, 200, 201 or 202, then
            // a status that is a success word. The first match returns, and the classifier then
            // decides between confirmed and in process.
            if (TryGetBool(root, out var boolOk, "success", "ok", "exitoso", "resultado", "isSuccess") && boolOk)
            {
                return ResultadoCancelacion(codigo, estado, mensaje, raw);
            }

            if (!string.IsNullOrWhiteSpace(codigo))
            {
                if (codigo == "0" || codigo == "200" || codigo == "201" || codigo == "202")
                {
                    return ResultadoCancelacion(codigo, estado, mensaje, raw);
                }
            }

            if (!string.IsNullOrWhiteSpace(estado) && EsValorExitosoCancelacion(estado))
            {
                return ResultadoCancelacion(codigo, estado, mensaje, raw);
            }

            // A message that is not itself a success word becomes the rejection reason; an empty
            // message leads to the generic not-confirmed error below.
            if (!string.IsNullOrWhiteSpace(mensaje) && !EsValorExitosoCancelacion(mensaje))
            {
                throw new InvalidOperationException("PAC cancelación rechazada: " + mensaje);
            }

            throw new InvalidOperationException(
                $"El PAC no confirmó la cancelación del UUID {uuid}. Respuesta: {Limitar(raw)}");
        }
        catch (JsonException)
        {
            // Non-JSON text that matched neither the success nor the error word checks ends here;
            // InvalidOperationException thrown inside the try is not caught by this handler.
            throw new InvalidOperationException(
                $"El PAC no devolvió una confirmación válida de cancelación para UUID {uuid}. Respuesta: {Limitar(raw)}");
        }
    }

    /// <summary>
    /// True only for valid JSON whose first recognized flag is false. Non-JSON text, or JSON
    /// without a flag, returns false, so plain success text is not blocked.
    /// </summary>
    private static bool TieneIndicadorFalloJson(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return TryGetBool(doc.RootElement, out var ok, "success", "ok", "exitoso", "resultado", "isSuccess") && !ok;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the first listed property that yields a boolean: true/false literals, strings
    /// bool.TryParse accepts, the string "1", or any Int32 number (non-zero means true). A value
    /// fitting none of these, such as the string "0" or "Cancelado", is skipped and the next name
    /// is tried.
    /// </summary>
    private static bool TryGetBool(JsonElement root, out bool value, params string[] nombres)
    {
        foreach (var nombre in nombres)
        {
            if (TryGetPropertyIgnoreCase(root, nombre, out var prop))
            {
                if (prop.ValueKind == JsonValueKind.True || prop.ValueKind == JsonValueKind.False)
                {
                    value = prop.GetBoolean();
                    return true;
                }

                if (prop.ValueKind == JsonValueKind.String)
                {
                    var text = prop.GetString() ?? string.Empty;
                    if (bool.TryParse(text, out var parsed))
                    {
                        value = parsed;
                        return true;
                    }

                    if (text == "1")
                    {
                        value = true;
                        return true;
                    }
                }

                if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var n))
                {
                    value = n != 0;
                    return true;
                }
            }
        }

        value = false;
        return false;
    }

    /// <summary>
    /// Accepts only string or number values. Numbers keep their raw JSON text, so 200 becomes "200"
    /// and 0.0 stays "0.0"; booleans, objects and nulls are skipped.
    /// </summary>
    private static bool TryGetString(JsonElement root, out string value, params string[] nombres)
    {
        foreach (var nombre in nombres)
        {
            if (TryGetPropertyIgnoreCase(root, nombre, out var prop))
            {
                if (prop.ValueKind == JsonValueKind.String)
                {
                    value = prop.GetString() ?? string.Empty;
                    return true;
                }

                if (prop.ValueKind == JsonValueKind.Number)
                {
                    value = prop.GetRawText();
                    return true;
                }
            }
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Linear, case-insensitive search that returns the first matching property in document order;
    /// a non-object root such as an array never matches and does not throw.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement root, string name, out JsonElement value)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        foreach (var prop in root.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Negative words are checked first, so "no cancelado" or "error: cancelado" is not success.
    /// Only "OK" must match exactly; the other success words are substring matches, so "cancelada"
    /// and "aceptado" also pass.
    /// </summary>
    private static bool EsTextoExitosoCancelacion(string texto)
    {
        var t = texto.Trim();
        if (string.IsNullOrWhiteSpace(t))
        {
            return false;
        }

        if (t.IndexOf("no cancel", StringComparison.OrdinalIgnoreCase) >= 0
            || t.IndexOf("sin cancel", StringComparison.OrdinalIgnoreCase) >= 0
            || t.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
            || t.IndexOf("rechaz", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return false;
        }

        return t.Equals("OK", StringComparison.OrdinalIgnoreCase)
            || t.IndexOf("cancelad", StringComparison.OrdinalIgnoreCase) >= 0
            || t.IndexOf("success", StringComparison.OrdinalIgnoreCase) >= 0
            || t.IndexOf("aceptad", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Any of the four words anywhere in the text counts, ignoring case; blank text is not an
    /// error.
    /// </summary>
    private static bool PareceTextoErrorCancelacion(string texto)
    {
        var t = texto.Trim();
        if (string.IsNullOrWhiteSpace(t))
        {
            return false;
        }

        return t.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
            || t.IndexOf("fault", StringComparison.OrdinalIgnoreCase) >= 0
            || t.IndexOf("rechaz", StringComparison.OrdinalIgnoreCase) >= 0
            || t.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Exact, case-insensitive match against a fixed set; unlike EsTextoExitosoCancelacion,
    /// "cancelado por el SAT" does not match because the extra words make it unequal.
    /// </summary>
    private static bool EsValorExitosoCancelacion(string value)
    {
        var v = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(v))
        {
            return false;
        }

        return v.Equals("ok", StringComparison.OrdinalIgnoreCase)
            || v.Equals("success", StringComparison.OrdinalIgnoreCase)
            || v.Equals("cancelado", StringComparison.OrdinalIgnoreCase)
            || v.Equals("cancelada", StringComparison.OrdinalIgnoreCase)
            || v.Equals("aceptado", StringComparison.OrdinalIgnoreCase)
            || v.Equals("accepted", StringComparison.OrdinalIgnoreCase)
            || v.Equals("0", StringComparison.OrdinalIgnoreCase)
            || v.Equals("200", StringComparison.OrdinalIgnoreCase)
            || v.Equals("201", StringComparison.OrdinalIgnoreCase)
            || v.Equals("202", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches the URL against two fixed substrings that identify one provider's API; blank URLs
    /// never match.
    /// </summary>
    private static bool EsUrlSwSapien(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        return url.Contains("sw.com.mx", StringComparison.OrdinalIgnoreCase)
            || url.Contains("swsapien", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A URL that already contains "/stamp" is left as is. Any other URL loses its trailing slashes
    /// and gets the fixed stamp path appended, e.g. "host/" becomes "host/cfdi40/stamp/v4/b64".
    /// </summary>
    private static string NormalizarEndpointSwStamp(string url)
    {
        var u = (url ?? string.Empty).Trim();
        if (u.Contains("/stamp", StringComparison.OrdinalIgnoreCase))
            return u;

        return u.TrimEnd('/') + "/cfdi40/stamp/v4/b64";
    }

    /// <summary>
    /// A URL counts as SOAP if it contains ?wsdl, .asmx, /wsdl or servicio.do anywhere, ignoring
    /// case; blank URLs never do. This choice decides the transport for both stamping and
    /// cancellation.
    /// </summary>
    private static bool EsUrlSoap(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        return url.Contains("?wsdl", StringComparison.OrdinalIgnoreCase)
            || url.Contains(".asmx", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/wsdl", StringComparison.OrdinalIgnoreCase)
            || url.Contains("servicio.do", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stamps over SOAP with a hand-built envelope, using timbrarConSello when the CSD key can be
    /// exported as PEM and timbrar otherwise. HTTP errors and faults are rejected, and code 200 or
    /// 0 is success. Any other code first tries previous-stamp recovery, then throws.
    /// </summary>
    private async Task<PACResponse> TimbrarSoapAsync(string wsdlOrEndpointUrl, string xmlSellado)
    {
        // The post goes to the configured URL with "?wsdl" removed, so either the WSDL address or
        // the bare endpoint can be configured.
        var endpoint = wsdlOrEndpointUrl.Replace("?wsdl", "", StringComparison.OrdinalIgnoreCase).Trim();
        // UsuarioPAC holds the API key; PasswordPAC is used only when UsuarioPAC is blank.
        var apiKeyRaw = !string.IsNullOrWhiteSpace(_config.UsuarioPAC)
            ? _config.UsuarioPAC
            : _config.PasswordPAC;

        if (string.IsNullOrWhiteSpace(apiKeyRaw))
        {
            throw new InvalidOperationException("Para PAC SOAP se requiere API key en UsuarioPAC.");
        }

        // The CFDI travels as escaped text rather than nested XML, so '<' becomes &lt; and so on;
        // the server gets the original XML back after unescaping.
        var xmlEscapado = System.Security.SecurityElement.Escape(xmlSellado) ?? string.Empty;
        var apikeyEscapado = System.Security.SecurityElement.Escape(apiKeyRaw) ?? string.Empty;

        // si hay .key -> timbrarConSello(apikey, xmlCFDI, keyPEM)
        // si NO hay .key -> timbrar(apikey, xmlCFDI)
        var soapAction = string.Empty;
        var soapBody = string.Empty;
        // If the key file cannot be read or decrypted, the plain timbrar operation is used instead
        // and no error is raised.
        if (TryObtenerKeyPem(out var keyPemRaw))
        {
            soapAction = "urn:ServicioTimbradoWS#timbrarConSello";
            var keyPemEscapado = System.Security.SecurityElement.Escape(keyPemRaw) ?? string.Empty;
            soapBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:ws_api\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">"
                + "<soapenv:Body><urn:timbrarConSello>"
                + "<apikey xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + apikeyEscapado + "</apikey>"
                + "<xmlCFDI xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + xmlEscapado + "</xmlCFDI>"
                + "<keyPEM xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + keyPemEscapado + "</keyPEM>"
                + "</urn:timbrarConSello></soapenv:Body></soapenv:Envelope>";
        }
        else
        {
            soapAction = "urn:ServicioTimbradoWS#timbrar";
            soapBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:ws_api\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">"
                + "<soapenv:Body><urn:timbrar>"
                + "<apikey xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + apikeyEscapado + "</apikey>"
                + "<xmlCFDI xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + xmlEscapado + "</xmlCFDI>"
                + "</urn:timbrar></soapenv:Body></soapenv:Envelope>";
        }

        // The content type is replaced to spell out charset=utf-8, and the SOAPAction value is
        // wrapped in double quotes.
        using var content = new StringContent(soapBody, Encoding.UTF8, "text/xml");
        content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");
        content.Headers.Add("SOAPAction", "\"" + soapAction + "\"");
        using var response = await _httpPAC.PostAsync(endpoint, content);

        var respuesta = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"PAC SOAP respondió {(int)response.StatusCode}: {Limitar(respuesta)}");
        }

        // Si el PAC responde SOAP Fault, se registra la respuesta cruda y se propaga el detalle.
        if (PareceFaultSoap(respuesta, out var fault))
        {
            RegistrarRespuestaCruda("timbrado (Fault)", respuesta);
            throw new InvalidOperationException("PAC SOAP Fault: " + fault);
        }

        // Code, message and data come from RespuestaPacSoap.TryLeerResultado; a body it cannot
        // read is logged in full and throws inside ParsearRespuestaSoapTimbrado.
        var (code, message, data) = ParsearRespuestaSoapTimbrado(respuesta);
        if (!string.Equals(code, "200", StringComparison.OrdinalIgnoreCase) && !string.Equals(code, "0", StringComparison.OrdinalIgnoreCase))
        {
            // Recovery runs before the RFC check, so a previous-stamp reply whose message mentions
            // an RFC still returns the existing UUID.
            if (TryRecuperarTimbrePrevio(code, message, data, xmlSellado, out var recuperado))
            {
                return recuperado!;
            }

            // Messages that mention RFC get a hint about the CSD, the test API key and the account
            // setup; this branch does not log the raw response.
            if (message.Contains("LRFC", StringComparison.OrdinalIgnoreCase)
                || message.Contains("RFC", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"PAC SOAP timbrado rechazado. Code={code}. Message={message}. " +
                    "Verifique que el RFC emisor corresponda al CSD (.cer/.key), que la API key sea del ambiente de PRUEBAS " +
                    "y que ese RFC está habilitado en su cuenta PAC.");
            }

            RegistrarRespuestaCruda("timbrado rechazado", respuesta);
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(message)
                    ? "PAC SOAP timbrado rechazado sin code ni message. Respuesta: " + Limitar(respuesta)
                    : $"PAC SOAP timbrado rechazado. Code={code}. Message={message}");
        }

        // data may be Base64 or plain XML. If decoding yields text without '<', the sealed input
        // is returned as XmlTimbrado, but the UUID must still be found in the decoded text.
        var xmlTimbrado = IntentarDecodificarBase64(data);
        var uuid = ExtraerUuid(xmlTimbrado);
        if (string.IsNullOrWhiteSpace(uuid))
        {
            throw new InvalidOperationException("PAC SOAP no devolvió UUID en la respuesta.");
        }

        return new PACResponse
        {
            UUID = uuid,
            XmlTimbrado = xmlTimbrado.Contains("<", StringComparison.Ordinal) ? xmlTimbrado : xmlSellado
        };
    }

    /// <summary>
    /// Obtiene la llave privada del CSD en PEM, la necesita timbrarConSello.
    /// Importa el .key como PKCS#8 (cifrado si hay contraseña); devuelve false si no se pudo leer.
    /// </summary>
    private bool TryObtenerKeyPem(out string keyPem)
    {
        keyPem = string.Empty;
        try
        {
            // A blank path or a missing file returns false without an exception.
            if (string.IsNullOrWhiteSpace(_config.RutaKEY) || !File.Exists(_config.RutaKEY))
            {
                return false;
            }

            // The .key is read as raw bytes and imported as PKCS#8, encrypted when PasswordKEY is
            // set and plain otherwise; a wrong password or format throws and is caught below.
            var der = File.ReadAllBytes(_config.RutaKEY);
            using var rsa = RSA.Create();
            if (!string.IsNullOrWhiteSpace(_config.PasswordKEY))
            {
                rsa.ImportEncryptedPkcs8PrivateKey(_config.PasswordKEY, der, out _);
            }
            else
            {
                rsa.ImportPkcs8PrivateKey(der, out _);
            }

            // Exports the key as unencrypted PKCS#8 PEM text, which is what goes into the keyPEM
            // element.
            keyPem = rsa.ExportPkcs8PrivateKeyPem();
            return !string.IsNullOrWhiteSpace(keyPem);
        }
        catch
        {
            // Every failure maps to false, which makes TimbrarSoapAsync fall back to the operation
            // without the key.
            return false;
        }
    }

    /// <summary>
    /// Turns RespuestaPacSoap.TryLeerResultado into a tuple. When it cannot read the body, the full
    /// body is logged and an error carrying the first 500 characters is thrown.
    /// </summary>
    private static (string code, string message, string data) ParsearRespuestaSoapTimbrado(string soap)
    {
        if (!IxriZo.Core.Fiscal.RespuestaPacSoap.TryLeerResultado(soap, out var r))
        {
            RegistrarRespuestaCruda("respuesta no XML", soap);
            throw new InvalidOperationException("PAC SOAP respondió algo que no es XML: " + Limitar(soap));
        }

        return (r.Code, r.Message, r.Data);
    }

    /// <summary>
    /// Guarda la respuesta cruda del PAC (sin limitar a 500) para poder diagnosticar
    /// el detalle del error sin tener que reproducir el problema.
    /// </summary>
    private static void RegistrarRespuestaCruda(string contexto, string soap)
    {
        // Logging errors are swallowed so that a logging failure never replaces the exception the
        // caller is about to throw.
        try
        {
            // The body passes through RespuestaPacSoap.Recortar with 16000, while exception texts
            // use Limitar's 500 characters.
            IxriZo.Helpers.AppLogger.Warn(
                "[PACService] Respuesta cruda del PAC SOAP (" + contexto + "): "
                + IxriZo.Core.Fiscal.RespuestaPacSoap.Recortar(soap, 16000), null);
        }
        catch { }
    }

    /// <summary>
    /// Cancels over SOAP in up to two rounds. The first is a plain cancelar with API key, reason
    /// and folio. If that is refused with text pointing at the CSD, a second round goes through
    /// CancelarSoapConCsdAsync. In both rounds, codes 200, 0, 201 and 202 count as accepted.
    /// </summary>
    private async Task<CancelacionPacResultado> CancelarSoapAsync(string wsdlOrEndpointUrl, string uuid, string motivo, string folioSustitucion, string? rfcReceptor, decimal? total)
    {
        var endpoint = wsdlOrEndpointUrl.Replace("?wsdl", "", StringComparison.OrdinalIgnoreCase).Trim();
        var apiKeyRaw = !string.IsNullOrWhiteSpace(_config.UsuarioPAC) ? _config.UsuarioPAC : _config.PasswordPAC;
        if (string.IsNullOrWhiteSpace(apiKeyRaw))
        {
            throw new InvalidOperationException("Para PAC SOAP se requiere API key en UsuarioPAC.");
        }

        var apiKeyEscapado = System.Security.SecurityElement.Escape(apiKeyRaw) ?? string.Empty;
        var uuidEscapado = System.Security.SecurityElement.Escape(uuid) ?? string.Empty;
        var motivoEscapado = System.Security.SecurityElement.Escape(motivo) ?? string.Empty;
        var folioEscapado = System.Security.SecurityElement.Escape(folioSustitucion ?? string.Empty) ?? string.Empty;

        // Primer intento: cancelar(apikey, uuid, motivo, folioSustitucion). Si la respuesta indica
        // que se requiere el CSD, se reintenta con CancelarSoapConCsdAsync.
        var bodyMulti = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
            + "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:ws_api\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">"
            + "<soapenv:Body><urn:cancelar>"
            + "<apikey xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + apiKeyEscapado + "</apikey>"
            + "<uuid xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + uuidEscapado + "</uuid>"
            + "<motivo xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + motivoEscapado + "</motivo>"
            + "<folioSustitucion xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + folioEscapado + "</folioSustitucion>"
            + "</urn:cancelar></soapenv:Body></soapenv:Envelope>";

        using var content = new StringContent(bodyMulti, Encoding.UTF8, "text/xml");
        content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");
        content.Headers.Add("SOAPAction", "\"urn:ServicioTimbradoWS#cancelar\"");
        using var response = await _httpPAC.PostAsync(endpoint, content);

        var respuesta = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"PAC SOAP cancelación respondió {(int)response.StatusCode}: {Limitar(respuesta)}");
        }

        if (PareceFaultSoap(respuesta, out var fault))
        {
            RegistrarRespuestaCruda("cancelación (Fault)", respuesta);
            throw new InvalidOperationException("PAC SOAP Fault (cancelación): " + fault);
        }

        // Parsed like stamping replies; a body that cannot be read is logged and thrown as a
        // non-XML error.
        var (code, message, data) = ParsearRespuestaSoapCancelacion(respuesta);
        var acepta = string.Equals(code, "200", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(code, "0", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(code, "201", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(code, "202", StringComparison.OrdinalIgnoreCase);

        // The CSD retry runs only after a refusal; an accepted first round is returned even if its
        // text mentions cer and key.
        var necesitaCsdFallback = !acepta && RequiereCancelacionConCsd(code, message, data);
        if (necesitaCsdFallback)
        {
            try
            {
                // The retry returns the raw body, and its code is judged here by the same four
                // accepted values.
                var respuestaCsd = await CancelarSoapConCsdAsync(endpoint, uuid, motivo, folioSustitucion, rfcReceptor, total);
                var (codeCsd, msgCsd, dataCsd) = ParsearRespuestaSoapCancelacion(respuestaCsd);
                var aceptaCsd = string.Equals(codeCsd, "200", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(codeCsd, "0", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(codeCsd, "201", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(codeCsd, "202", StringComparison.OrdinalIgnoreCase);
                if (aceptaCsd)
                {
                    // Solicitud aceptada: el desenlace (cancelada o en proceso) lo clasifica ResultadoCancelacion.
                    return ResultadoCancelacion(codeCsd, null, msgCsd, dataCsd);
                }

                // This rejection is thrown inside the try, so the catch below wraps it again;
                // callers always get the first-round code and message plus the retry's reason.
                throw new InvalidOperationException(
                    $"PAC SOAP cancelación rechazada. Code={codeCsd}. Message={msgCsd}. Data={Limitar(dataCsd)}");
            }
            catch (Exception fallbackEx)
            {
                throw new InvalidOperationException(
                    $"PAC SOAP cancelación rechazada. Code={code}. Message={message}. Data={Limitar(data)}. " +
                    $"Además, el reintento con CSD no fue aceptado por el endpoint SOAP: {fallbackEx.Message}");
            }
        }

        // Reached when the refusal did not look CSD-related.
        if (!acepta)
        {
            throw new InvalidOperationException(
                $"PAC SOAP cancelación rechazada. Code={code}. Message={message}. Data={Limitar(data)}");
        }

        // Aceptada por el PAC: puede quedar en proceso hasta la confirmación del SAT.
        return ResultadoCancelacion(code, null, message, data);
    }

    /// <summary>
    /// Turns a PEM file into DER bytes and leaves anything else untouched. Only data whose first
    /// byte is '-', as in a "-----BEGIN" line, is treated as PEM, and the first PEM block's Base64
    /// body is decoded. Empty input, DER input and unparsable PEM come back unchanged.
    /// </summary>
    private static byte[] ComoDer(byte[] crudo)
    {
        if (crudo.Length == 0 || crudo[0] != (byte)'-')
        {
            return crudo;
        }

        try
        {
            var pem = Encoding.ASCII.GetString(crudo);
            if (PemEncoding.TryFind(pem, out var campos))
            {
                return Convert.FromBase64String(pem[campos.Base64Data]);
            }
        }
        catch
        {
            // Si no era PEM válido, se intenta con los bytes crudos.
        }

        return crudo;
    }

    /// <summary>
    /// Cancelación SOAP con CSD: envía el .cer y el .key en Base64, la contraseña de la llave,
    /// el RFC emisor y receptor, el total, el motivo y el folio de sustitución.
    /// Intenta primero "cancelar" y luego "cancelar2"; si una operación no existe en el WSDL
    /// se pasa a la siguiente.
    /// </summary>
    private async Task<string> CancelarSoapConCsdAsync(string endpoint, string uuid, string motivo, string folioSustitucion, string? rfcReceptor, decimal? total)
    {
        // The RFC and both CSD files are checked before any request, so a misconfiguration fails
        // with a specific message.
        if (string.IsNullOrWhiteSpace(_config.RFC))
        {
            throw new InvalidOperationException("RFC emisor no configurado para cancelación SOAP.");
        }

        if (string.IsNullOrWhiteSpace(_config.RutaCER) || !File.Exists(_config.RutaCER))
        {
            throw new InvalidOperationException("Archivo .cer no encontrado para cancelación SOAP.");
        }

        if (string.IsNullOrWhiteSpace(_config.RutaKEY) || !File.Exists(_config.RutaKEY))
        {
            throw new InvalidOperationException("Archivo .key no encontrado para cancelación SOAP.");
        }

        // CancelarSoapAsync rejects a blank key before calling here, so the check is not repeated.
        var apiKeyRaw = !string.IsNullOrWhiteSpace(_config.UsuarioPAC) ? _config.UsuarioPAC : _config.PasswordPAC;
        // Both files are sent as Base64 of DER, after ComoDer converts any PEM file.
        var cer = ComoDer(File.ReadAllBytes(_config.RutaCER));
        var key = ComoDer(File.ReadAllBytes(_config.RutaKEY));
        var cerB64 = Convert.ToBase64String(cer);
        var keyB64 = Convert.ToBase64String(key);

        var apiKeyEscapado = System.Security.SecurityElement.Escape(apiKeyRaw) ?? string.Empty;
        var uuidEscapado = System.Security.SecurityElement.Escape(uuid) ?? string.Empty;
        var motivoEscapado = System.Security.SecurityElement.Escape(motivo) ?? string.Empty;
        var folioEscapado = System.Security.SecurityElement.Escape(folioSustitucion ?? string.Empty) ?? string.Empty;
        var rfcEscapado = System.Security.SecurityElement.Escape(_config.RFC) ?? string.Empty;
        var rfcReceptorEscapado = System.Security.SecurityElement.Escape((rfcReceptor ?? string.Empty).Trim()) ?? string.Empty;
        var cerEscapado = System.Security.SecurityElement.Escape(cerB64) ?? string.Empty;
        var keyEscapado = System.Security.SecurityElement.Escape(keyB64) ?? string.Empty;
        var passKeyEscapado = System.Security.SecurityElement.Escape(_config.PasswordKEY ?? string.Empty) ?? string.Empty;

        // El total va con punto decimal (InvariantCulture) sin importar la cultura del equipo.
        var totalText = total.GetValueOrDefault().ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        var totalEscapado = System.Security.SecurityElement.Escape(totalText) ?? "0";

        // Tried in order; cancelar2 is attempted only when cancelar is reported as unsupported.
        var variantes = new[]
        {
            ("urn:ServicioTimbradoWS#cancelar",  "cancelar"),
            ("urn:ServicioTimbradoWS#cancelar2", "cancelar2")
        };

        string ultimoFaultDetalle = "";

        foreach (var (action, metodo) in variantes)
        {
            // Orden: apikey, keyCSD, cerCSD, passCSD, uuid, rfcEmisor, rfcReceptor, total, motivo, folioSustitucion.
            string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:urn=\"urn:ws_api\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">"
                + "<soapenv:Body><urn:" + metodo + ">"
                + "<apikey xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + apiKeyEscapado + "</apikey>"
                + "<keyCSD xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + keyEscapado + "</keyCSD>"
                + "<cerCSD xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + cerEscapado + "</cerCSD>"
                + "<passCSD xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + passKeyEscapado + "</passCSD>"
                + "<uuid xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + uuidEscapado + "</uuid>"
                + "<rfcEmisor xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + rfcEscapado + "</rfcEmisor>"
                + "<rfcReceptor xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + rfcReceptorEscapado + "</rfcReceptor>"
                + "<total xsi:type=\"xsd:double\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + totalEscapado + "</total>"
                + "<motivo xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + motivoEscapado + "</motivo>"
                + "<folioSustitucion xsi:type=\"xsd:string\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + folioEscapado + "</folioSustitucion>"
                + "</urn:" + metodo + "></soapenv:Body></soapenv:Envelope>";

            using var content = new StringContent(body, Encoding.UTF8, "text/xml");
            content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");
            content.Headers.Add("SOAPAction", "\"" + action + "\"");

            using var response = await _httpPAC.PostAsync(endpoint, content);
            var respuesta = await response.Content.ReadAsStringAsync();

            // Si la operación no existe en el WSDL se intenta la siguiente variante.
            if (!response.IsSuccessStatusCode)
            {
                // An HTTP error whose body does not look like an unsupported operation stops the
                // loop with an exception, and the next variant is not tried.
                if (EsOperacionSoapNoSoportada(respuesta))
                {
                    ultimoFaultDetalle = $"{metodo}: operación no soportada por WSDL.";
                    continue;
                }
                throw new InvalidOperationException(
                    $"PAC SOAP cancelación respondió {(int)response.StatusCode}: {Limitar(respuesta)}");
            }

            // Faults follow the same rule: an unsupported operation moves on, and any other fault
            // is thrown.
            if (PareceFaultSoap(respuesta, out var fault))
            {
                if (EsOperacionSoapNoSoportada(fault))
                {
                    ultimoFaultDetalle = $"{metodo}: operación no soportada por WSDL.";
                    continue;
                }
                throw new InvalidOperationException("PAC SOAP Fault (cancelación): " + fault);
            }

            // A 2xx reply without a fault is returned raw, without checking its code;
            // CancelarSoapAsync decides acceptance.
            return respuesta;
        }

        // Reached only when every variant was reported unsupported; the message names the last one
        // tried.
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(ultimoFaultDetalle)
            ? "Ninguna variante SOAP con CSD fue aceptada por el endpoint de cancelación."
            : ultimoFaultDetalle);
    }

    /// <summary>
    /// Joins code, message and data and looks for "CACFDI33", or for both "cer" and "key" as
    /// substrings, which also match inside longer words such as "certificado". Example: a message
    /// saying the .cer and .key are required returns true.
    /// </summary>
    private static bool RequiereCancelacionConCsd(string? code, string? message, string? data)
    {
        var mezcla = $"{code} {message} {data}";
        if (mezcla.IndexOf("CACFDI33", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return mezcla.IndexOf("cer", StringComparison.OrdinalIgnoreCase) >= 0
               && mezcla.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The third pattern counts any text mentioning both "Client" and "fault", so a generic client
    /// fault also moves CancelarSoapConCsdAsync on to the next variant; blank text never does.
    /// </summary>
    private static bool EsOperacionSoapNoSoportada(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }

        // Mensajes con los que el servidor SOAP indica que la operación no existe.
        return texto.IndexOf("not defined in the WSDL", StringComparison.OrdinalIgnoreCase) >= 0
               || (texto.IndexOf("Procedure", StringComparison.OrdinalIgnoreCase) >= 0
                   && texto.IndexOf("not present", StringComparison.OrdinalIgnoreCase) >= 0)
               || (texto.IndexOf("Client", StringComparison.OrdinalIgnoreCase) >= 0
                   && texto.IndexOf("fault", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Same adapter as for stamping, with a cancellation-specific log context and error message.
    /// </summary>
    private static (string code, string message, string data) ParsearRespuestaSoapCancelacion(string soap)
    {
        if (!IxriZo.Core.Fiscal.RespuestaPacSoap.TryLeerResultado(soap, out var r))
        {
            RegistrarRespuestaCruda("cancelación, respuesta no XML", soap);
            throw new InvalidOperationException("PAC SOAP cancelación respondió algo que no es XML: " + Limitar(soap));
        }

        return (r.Code, r.Message, r.Data);
    }

    /// <summary>
    /// Keeps the first two characters when, after trimming, they are 01, 02, 03 or 04; anything
    /// shorter or different, including null, becomes "02". Example: " 03 No se llevó a cabo" gives
    /// "03" and "1" gives "02".
    /// </summary>
    private static string NormalizarMotivoCancelacion(string? motivo)
    {
        var value = (motivo ?? string.Empty).Trim();
        if (value.Length >= 2)
        {
            var prefijo = value.Substring(0, 2);
            if (prefijo == "01" || prefijo == "02" || prefijo == "03" || prefijo == "04")
            {
                return prefijo;
            }
        }

        return "02";
    }

    /// <summary>
    /// Delegates both fault detection and extraction of the fault text to RespuestaPacSoap.EsFault.
    /// </summary>
    private static bool PareceFaultSoap(string? soap, out string fault)
    {
        return IxriZo.Core.Fiscal.RespuestaPacSoap.EsFault(soap, out fault);
    }

    /// <summary>
    /// 307 = el comprobante ya contiene un timbre previo en el PAC ("307. El comprobante
    /// contiene un timbre previo."). Suele ocurrir al reintentar cuando un intento anterior
    /// sí timbró pero su respuesta no llegó o no se pudo guardar.
    /// </summary>
    private static bool EsTimbrePrevio(string? code, string? message)
    {
        // Code "307" after trimming, or either phrase in the message ignoring case, marks a
        // previous stamp; REST callers pass a null code, so only the phrases count there.
        var c = (code ?? string.Empty).Trim();
        var m = message ?? string.Empty;
        return c == "307"
               || m.Contains("timbre previo", StringComparison.OrdinalIgnoreCase)
               || m.Contains("contiene un timbre", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Intenta RECUPERAR el timbre existente ante un "timbre previo" del PAC.
    /// Decodifica primero un eventual Base64 de los datos y busca el UUID en ellos o en el mensaje,
    /// descartando un UUID que ya venía dentro del XML enviado (documento relacionado).
    ///
    /// Devuelve false si la respuesta no es de timbre previo; true y un PACResponse {UUID, XmlTimbrado}
    /// si se localizó el UUID. Si es timbre previo pero no hay UUID recuperable, lanza una excepción
    /// para que se recupere el CFDI desde el portal del PAC.
    /// </summary>
    private static bool TryRecuperarTimbrePrevio(string? code, string? mensaje, string? datos, string xmlSellado, out PACResponse? recuperado)
    {
        recuperado = null;
        if (!EsTimbrePrevio(code, mensaje))
        {
            return false;
        }

        // Primero decodifica Base64 (el XML timbrado puede venir codificado), luego busca el UUID.
        var decodificado = IntentarDecodificarBase64(datos ?? string.Empty);
        var uuid = ExtraerUuid(decodificado);
        if (string.IsNullOrWhiteSpace(uuid))
        {
            // The message is searched only when the data yielded no UUID.
            uuid = ExtraerUuid(mensaje ?? string.Empty);
        }

        // Si el UUID encontrado ya estaba dentro del XML enviado, es de un documento relacionado
        // y no el timbre nuevo: se descarta.
        if (!string.IsNullOrWhiteSpace(uuid))
        {
            if (!string.IsNullOrWhiteSpace(xmlSellado) &&
                xmlSellado.IndexOf(uuid, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                IxriZo.Helpers.AppLogger.Warn(
                    "[PACService] 307 timbre previo: el UUID " + uuid + " ya venía DENTRO del XML " +
                    "enviado (documento relacionado), no es el timbre nuevo; se descarta y se pide recuperarlo del PAC.", null);
                uuid = string.Empty;
            }
        }

        if (!string.IsNullOrWhiteSpace(uuid))
        {
            // Solo se conserva XML timbrado si el PAC devolvió el CFDI; si no, se conserva el
            // XML sellado local y se deja aviso en el log.
            var traeTimbrado = decodificado.Contains("<", StringComparison.Ordinal);
            IxriZo.Helpers.AppLogger.Warn(
                "[PACService] 307 timbre previo: se recuperó el UUID existente " + uuid + " del PAC; " +
                "se reconcilia el timbrado." + (traeTimbrado ? string.Empty :
                    " AVISO: el PAC no devolvió el CFDI timbrado; se conserva el XML SELLADO local " +
                    "(SIN TimbreFiscalDigital). Descargue el XML timbrado del portal del PAC para el cliente."), null);
            recuperado = new PACResponse
            {
                UUID = uuid,
                XmlTimbrado = traeTimbrado ? decodificado : xmlSellado
            };
            return true;
        }

        // A previous stamp without a usable UUID is logged as an error and thrown, so this method
        // never returns true without a UUID.
        var codigoTxt = string.IsNullOrWhiteSpace(code) ? string.Empty : ", Code=" + code;
        IxriZo.Helpers.AppLogger.Error(
            "[PACService] 307 timbre previo SIN UUID recuperable" + codigoTxt + ". " +
            "Respuesta del PAC: " + Limitar(mensaje ?? string.Empty), null);
        throw new InvalidOperationException(
            "El comprobante ya está timbrado en el PAC (timbre previo" + codigoTxt + "), pero la respuesta " +
            "no incluyó el UUID. Recupere el CFDI timbrado desde el portal del PAC e impórtelo para reconciliar la factura.");
    }

    /// <summary>
    /// Código de 3 dígitos SOLO si aparece AL INICIO del texto ("307. El comprobante…").
    /// </summary>
    private static string CodigoAlInicioDelTexto(string texto)
    {
        // The lookahead rejects a number that continues as a decimal or a longer figure. "307. El
        // comprobante" gives "307", while "307.5 x" and "3071" give an empty string.
        var m = Regex.Match(texto ?? string.Empty, @"^\s*(?<c>\d{3})(?![\d,.]\d)\b");
        return m.Success ? m.Groups["c"].Value : string.Empty;
    }

    /// <summary>
    /// Localiza el UUID del TIMBRE del PAC en un texto, ignorando el UUID de un CfdiRelacionado.
    /// Orden: (1) atributo UUID dentro del nodo TimbreFiscalDigital; (2) «UUID=» genérico tras
    /// quitar los CfdiRelacionado; (3) "uuid": de un JSON; (4) primer UUID con formato 8-4-4-4-12.
    /// </summary>
    private static string ExtraerUuid(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        // Runs on the original text and stops at the tag's first '>', so it reads only a UUID
        // attribute on the TimbreFiscalDigital element itself.
        var mTfd = Regex.Match(
            input,
            "TimbreFiscalDigital[^>]*\\bUUID\\s*=\\s*\"(?<u>[0-9A-Fa-f\\-]{36})\"",
            RegexOptions.IgnoreCase);
        if (mTfd.Success)
        {
            return mTfd.Groups["u"].Value;
        }

        // Removes every tag whose content mentions CfdiRelacionado, e.g. a related-document
        // element carrying its own UUID attribute, so the generic patterns below cannot pick it.
        var input2 = Regex.Replace(input, "<[^>]*CfdiRelacionado[^>]*>", string.Empty, RegexOptions.IgnoreCase);

        // The 36-character class accepts any mix of hex digits and dashes, not only the 8-4-4-4-12
        // layout.
        var m = Regex.Match(input2, "UUID\\s*=\\s*\"(?<u>[0-9A-Fa-f\\-]{36})\"", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            return m.Groups["u"].Value;
        }

        var m2 = Regex.Match(input2, "\"uuid\"\\s*:\\s*\"(?<u>[0-9A-Fa-f\\-]{36})\"", RegexOptions.IgnoreCase);
        if (m2.Success)
        {
            return m2.Groups["u"].Value;
        }

        // Last resort: the first well-formed 8-4-4-4-12 value anywhere in the remaining text.
        var m3 = Regex.Match(input2, "(?<u>[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})");
        return m3.Success ? m3.Groups["u"].Value : string.Empty;
    }

    /// <summary>
    /// Returns decoded UTF-8 text when the input is valid Base64 and decodes to non-blank text;
    /// otherwise the input comes back unchanged. Plain XML fails to decode because of '&lt;' and
    /// passes through, but other text that happens to be valid Base64 is decoded, which is why
    /// callers test the result for '&lt;'.
    /// </summary>
    private static string IntentarDecodificarBase64(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return s;
        }

        try
        {
            var bytes = Convert.FromBase64String(s);
            var decoded = Encoding.UTF8.GetString(bytes);
            return string.IsNullOrWhiteSpace(decoded) ? s : decoded;
        }
        catch
        {
            return s;
        }
    }

    /// <summary>
    /// Substring checks for common envelope tags or WSDL wording; blank text never counts as SOAP.
    /// </summary>
    private static bool PareceRespuestaSoap(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }

        return s.Contains("SOAP-ENV:Envelope", StringComparison.OrdinalIgnoreCase)
            || s.Contains("<soap:Envelope", StringComparison.OrdinalIgnoreCase)
            || s.Contains("/wsdl", StringComparison.OrdinalIgnoreCase)
            || s.Contains("is not defined in the WSDL", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Caps text at 500 characters followed by "..." for exception and log messages; null or empty
    /// text comes back unchanged.
    /// </summary>
    private static string Limitar(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }

        return s.Length <= 500 ? s : s.Substring(0, 500) + "...";
    }

    /// <summary>
    /// Returns the first property matched case-insensitively as a string, or empty when absent or
    /// JSON null. A non-object root or a non-string value makes JsonElement throw
    /// InvalidOperationException.
    /// </summary>
    private static string LeerCampo(JsonElement element, string nombre)
    {
        foreach (var prop in element.EnumerateObject())
        {
            if (string.Equals(prop.Name, nombre, StringComparison.OrdinalIgnoreCase))
            {
                return prop.Value.GetString() ?? string.Empty;
            }
        }

        return string.Empty;
    }
}
