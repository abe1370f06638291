/*
 * Sends stock alerts or purchase-order lines to Claude through the Anthropic SDK and turns the
 * JSON reply into analysis objects or per-item quantity changes. Each public method first checks
 * configuration, then pings the API host, then builds a pipe-delimited table prompt and sends one
 * non-streaming request. Every failure path (no key, no network, cancellation, exception,
 * unparsable reply) degrades rather than throws: stock analysis falls back to
 * GenerarAnalisisLocal, while order enrichment returns the item list untouched. The API key, model
 * and confidence threshold are read once in the constructor and shared by both flows.
 */
using Anthropic.SDK;
using Anthropic.SDK.Messaging;
using IxriZo.Config;
using System.Text.Json;

namespace IxriZo.Inventario;

/// <summary>
/// Motor de análisis de stock e inteligencia de OC basado en Claude,
/// con análisis local de respaldo.
/// </summary>
internal sealed class IAStockService
{
    /// <summary>
    /// Read once at construction, so later configuration changes need a new instance;
    /// SanitizarMensaje also uses this value to mask the key in logged error text.
    /// </summary>
    private readonly string _apiKey;
    private readonly string _modelo;
    /// <summary>
    /// Both parsers drop any suggestion whose confianza is below this value. A suggestion without a
    /// confianza field counts as 0.0, so it is dropped unless the threshold is zero or lower.
    /// </summary>
    private readonly double _confianzaMinima;

    /// <summary>
    /// Only the first this-many alerts, in input order, reach the prompt; the local fallback still
    /// sees every alert.
    /// </summary>
    private const int MaxAlertasEnviar = 50;
    /// <summary>
    /// Applies to the HttpClient; the linked cancellation source waits five seconds longer, so the
    /// HttpClient timeout normally fires first.
    /// </summary>
    private const int TimeoutSegundos = 45;

    public IAStockService()
    {
        _apiKey = ZaltanexConfig.ClaudeApiKey;
        _modelo = ZaltanexConfig.ClaudeModelo;
        _confianzaMinima = ZaltanexConfig.IAConfianzaMinima;
    }

    /// <summary>
    /// Requires both a non-blank key and the IAActiva flag; when false, analysis goes straight to
    /// the local fallback and order items come back unchanged.
    /// </summary>
    public bool EstaConfigurada =>
        !string.IsNullOrWhiteSpace(_apiKey) && ZaltanexConfig.IAActiva;

    // ── Análisis principal de stock ───────────────────────────────────────

    /// <summary>
    /// Analiza un conjunto de alertas de stock con Claude y devuelve análisis,
    /// urgencias y recomendaciones agrupadas. Fallback local si la IA no está
    /// disponible o falla.
    /// </summary>
    public async Task<AnalisisStockIA> AnalizarStockAsync(
        IReadOnlyList<AlertaStock> alertas,
        CancellationToken cancellation = default
    )
    {
        // An empty alert list never reaches the service; the local analysis then reports
        // acceptable stock levels with no urgent items.
        if (!EstaConfigurada || alertas.Count == 0)
            return GenerarAnalisisLocal(alertas);

        try
        {
            // The ping runs before any prompt is built, so an unreachable host costs at most the
            // ping timeout.
            if (!await HayConectividadAsync(cancellation))
                return GenerarAnalisisLocal(alertas);

            var alertasFormateadas = PrepararAlertasParaPrompt(alertas);
            var userMessage = ConstruirPromptAnalisis(alertasFormateadas);

            // A new HttpClient and SDK client are created and disposed on each call.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSegundos) };
            using var cliente = new AnthropicClient(new APIAuthentication(_apiKey), http);

            // Temperature 0 keeps replies as repeatable as the model allows, which helps the
            // strict JSON parsing below.
            var request = new MessageParameters
            {
                Model = _modelo,
                MaxTokens = 2048,
                Stream = false,
                System = new List<SystemMessage>
                {
                    new SystemMessage(ObtenerSystemPromptAnalisis())
                },
                Messages = new List<Anthropic.SDK.Messaging.Message>
                {
                    new Anthropic.SDK.Messaging.Message(RoleType.User, userMessage)
                },
                Temperature = 0m
            };

            // The linked source fires on caller cancellation or after 50 s (45 + 5); both end up
            // in the OperationCanceledException handler, as does an HttpClient timeout.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSegundos + 5));

            var response = await cliente.Messages.GetClaudeMessageAsync(request, cts.Token);
            var textoRespuesta = response.Message.ToString() ?? string.Empty;
            // ParsearAnalisis returns null for a blank or invalid reply, and that null also routes
            // to the local analysis.
            return ParsearAnalisis(textoRespuesta, alertas) ?? GenerarAnalisisLocal(alertas);
        }
        catch (OperationCanceledException)
        {
            // Cancelada por el usuario o timeout
            return GenerarAnalisisLocal(alertas);
        }
        catch (Exception ex)
        {
            // The exception text is passed through SanitizarMensaje so the API key cannot appear
            // in the log.
            LogError("AnalizarStockAsync", SanitizarMensaje(ex.Message));
            return GenerarAnalisisLocal(alertas);
        }
    }

    // ── Enriquecimiento de OC con IA ──────────────────────────────────────

    /// <summary>
    /// Calcula cantidades sugeridas por IA para los ítems de una OC.
    /// </summary>
    public async Task<List<OrdenCompraItem>> EnriquecerOCConIAAsync(
        List<OrdenCompraItem> items,
        CancellationToken cancellation = default
    )
    {
        // Returns the same list instance unchanged when the service is off or there is nothing to
        // enrich.
        if (!EstaConfigurada || items.Count == 0)
            return items;

        try
        {
            if (!await HayConectividadAsync(cancellation))
                return items;

            var userMessage = ConstruirPromptOC(PrepararItemsOCParaPrompt(items));

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSegundos) };
            using var cliente = new AnthropicClient(new APIAuthentication(_apiKey), http);

            var request = new MessageParameters
            {
                Model = _modelo,
                MaxTokens = 2048,
                Stream = false,
                System = new List<SystemMessage>
                {
                    new SystemMessage(ObtenerSystemPromptOC())
                },
                Messages = new List<Anthropic.SDK.Messaging.Message>
                {
                    new Anthropic.SDK.Messaging.Message(RoleType.User, userMessage)
                },
                Temperature = 0m
            };

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSegundos + 5));

            var response = await cliente.Messages.GetClaudeMessageAsync(request, cts.Token);
            var textoRespuesta = response.Message.ToString() ?? string.Empty;
            // Changes the items in place, so the returned reference is the caller's own list
            // whether or not any suggestion was applied.
            AplicarSugerenciasOC(textoRespuesta, items);
            return items;
        }
        catch (OperationCanceledException)
        {
            // Cancellation can only happen before AplicarSugerenciasOC runs, so the items come
            // back unmodified.
            return items;
        }
        catch (Exception ex)
        {
            LogError("EnriquecerOCConIAAsync", SanitizarMensaje(ex.Message));
            return items;
        }
    }

    // ── Prompts ───────────────────────────────────────────────────────────

    private static string ObtenerSystemPromptAnalisis() => @"Usted es un experto en gestión de inventarios para sistemas ERP/POS en México.
Su tarea: analizar alertas de stock y generar recomendaciones de reabastecimiento.

Reglas estrictas:
1. Responda ÚNICAMENTE con JSON puro — sin bloques de código (```), sin texto adicional.
2. Use el siguiente formato exacto:
{
  ""resumen_ejecutivo"": ""Texto breve 2-3 oraciones"",
  ""urgentes_hoy"": [
    {""id_articulo"": 1, ""descripcion"": ""..."", ""urgencia"": ""CRITICA|ALTA|MEDIA"", ""mensaje"": ""..."", ""accion"": ""...""}
  ],
  ""recomendacion"": ""Acción principal recomendada"",
  ""grupos_oc"": [
    {
      ""id_proveedor"": 0,
      ""proveedor"": ""General"",
      ""prioridad"": ""URGENTE|NORMAL|PUEDE_ESPERAR"",
      ""justificacion"": ""..."",
      ""items"": [{""id_articulo"": 1, ""cantidad_sugerida"": 10, ""confianza"": 0.9, ""razon"": ""..."", ""prioridad"": ""URGENTE""}]
    }
  ],
  ""patrones"": [
    {""tipo"": ""ESTACIONAL|TENDENCIA|ANOMALIA"", ""descripcion"": ""..."", ""magnitud"": 0.5}
  ]
}
3. urgencia: CRITICA = sin stock y se vende; ALTA = dentro del lead time; MEDIA = bajo mínimo.
4. prioridad OC: URGENTE = stock cero/crítico; NORMAL = bajo mínimo; PUEDE_ESPERAR = preventivo.
5. Todos los textos en español de México, formal e impersonal, de usted: sin tuteo ni expresiones coloquiales. Razones máximo 100 caracteres.";

    /// <summary>
    /// Asks for a top-level JSON array, which matches the '[' and ']' delimiters
    /// AplicarSugerenciasOC passes to LimpiarJson.
    /// </summary>
    private static string ObtenerSystemPromptOC() => @"Usted es un experto en compras y gestión de inventarios para ERP/POS en México.
Su tarea: optimizar cantidades de órdenes de compra basándose en el consumo histórico.

Reglas estrictas:
1. Responda ÚNICAMENTE con JSON puro — array de objetos, sin texto adicional.
2. Formato:
[{""id_articulo"": 1, ""cantidad_sugerida"": 15, ""confianza"": 0.85, ""razon"": ""..."", ""prioridad"": ""URGENTE|NORMAL|PUEDE_ESPERAR""}]
3. cantidad_sugerida >= 1, debe ser número entero.
4. confianza entre 0.0 y 1.0.
5. Textos en español de México, formales e impersonales, de usted: sin tuteo ni expresiones coloquiales. Razones máximo 100 caracteres.";

    /// <summary>
    /// With 80 alerts only the first 50 are sent, so the caller's ordering decides which alerts the
    /// model sees.
    /// </summary>
    private static string PrepararAlertasParaPrompt(IReadOnlyList<AlertaStock> alertas)
    {
        // Limitar a MaxAlertasEnviar para evitar tokens excesivos
        var muestra = alertas.Count > MaxAlertasEnviar
            ? alertas.Take(MaxAlertasEnviar).ToList()
            : alertas;

        // The header row names each pipe-separated column so the model can map values to fields;
        // the column order must stay in step with the AppendLine below.
        var sb = new System.Text.StringBuilder("ID|DESCRIPCION|CLAVE|ALMACEN|STOCK_ACTUAL|STOCK_MIN|LEAD_TIME|CONSUMO_DIA|DIAS_RESTANTES|ALERTA\n");

        foreach (var a in muestra)
        {
            var descCorta = Truncar(a.Descripcion, 50);
            var clave = a.Clave;
            var alm = Truncar(a.Almacen, 20);

            // The N formats use the current culture, so under en-US a stock of 1234.5 becomes
            // "1,234.50"; consumption keeps three decimals and remaining days one.
            sb.AppendLine($"{a.IdArticulo}|{descCorta}|{clave}|{alm}|{a.StockActual:N2}|{a.StockMinimo:N2}|{a.LeadTime}|{a.ConsumoDiario:N3}|{a.DiasRestantes:N1}|{a.Alerta}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Unlike alerts, every order item is sent, with no cap on row count.
    /// </summary>
    private static string PrepararItemsOCParaPrompt(IReadOnlyList<OrdenCompraItem> items)
    {
        var sb = new System.Text.StringBuilder("ID|DESCRIPCION|PROVEEDOR|STOCK_ACTUAL|STOCK_MIN|CONSUMO_DIA|CANT_SP\n");

        foreach (var it in items)
        {
            // CANT_SP carries the item's existing suggested quantity, rounded to a whole number,
            // so the model can adjust it.
            sb.AppendLine($"{it.IdArticulo}|{Truncar(it.Descripcion, 50)}|{Truncar(it.Proveedor, 30)}|{it.StockActual:N2}|{it.StockMinimo:N2}|{it.ConsumoDiario:N3}|{it.CantidadSugerida:N0}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// The prompt fixes id_proveedor to 0 because the alert rows carry no supplier id.
    /// </summary>
    private static string ConstruirPromptAnalisis(string alertasFormateadas) =>
        "ALERTAS DE STOCK ACTUALES:\n" + alertasFormateadas +
        "\n\nAnalice las alertas anteriores y genere el JSON de análisis solicitado. Para grupos_oc use id_proveedor=0, ya que no se cuenta con ese dato. Identifique los artículos más críticos y los patrones de consumo detectables.";

    private static string ConstruirPromptOC(string itemsFormateados) =>
        "ÍTEMS PARA ORDEN DE COMPRA:\n" + itemsFormateados +
        "\n\nOptimice las cantidades de compra considerando el consumo diario, stock mínimo y lead time. Devuelva el JSON array con una sugerencia por cada ítem listado.";

    // ── Parseo de respuesta ───────────────────────────────────────────────

    private AnalisisStockIA? ParsearAnalisis(string respuesta, IReadOnlyList<AlertaStock> alertas)
    {
        // A null result makes AnalizarStockAsync use the local analysis.
        if (string.IsNullOrWhiteSpace(respuesta))
            return null;

        try
        {
            // Keeps only the span from the first '{' to the last '}', dropping any text the model
            // adds around the object.
            var json = LimpiarJson(respuesta, '{', '}');
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Missing summary or recommendation fields become empty strings rather than failing
            // the whole parse.
            var analisis = new AnalisisStockIA
            {
                ResumenEjecutivo = root.TryGetProperty("resumen_ejecutivo", out var resumen)
                    ? resumen.GetString() ?? ""
                    : "",
                Recomendacion = root.TryGetProperty("recomendacion", out var rec)
                    ? rec.GetString() ?? ""
                    : ""
            };

            // UrgentesHoy
            if (root.TryGetProperty("urgentes_hoy", out var urgentes) && urgentes.ValueKind == JsonValueKind.Array)
            {
                // A non-integer id_articulo makes GetInt32 throw; the general catch then returns
                // null and the whole reply is replaced by the local analysis.
                foreach (var u in urgentes.EnumerateArray())
                {
                    analisis.UrgentesHoy.Add(new AlertaIA
                    {
                        IdArticulo = u.TryGetProperty("id_articulo", out var ida) ? ida.GetInt32() : 0,
                        Descripcion = u.TryGetProperty("descripcion", out var desc) ? desc.GetString() ?? "" : "",
                        Urgencia = u.TryGetProperty("urgencia", out var urg) ? urg.GetString() ?? "" : "",
                        Mensaje = u.TryGetProperty("mensaje", out var msg) ? msg.GetString() ?? "" : "",
                        Accion = u.TryGetProperty("accion", out var acc) ? acc.GetString() ?? "" : ""
                    });
                }
            }

            // GruposOC
            if (root.TryGetProperty("grupos_oc", out var grupos) && grupos.ValueKind == JsonValueKind.Array)
            {
                foreach (var g in grupos.EnumerateArray())
                {
                    // A group with no prioridad, or a null one, defaults to "NORMAL".
                    var grupo = new GrupoOCInteligente
                    {
                        IdProveedor = g.TryGetProperty("id_proveedor", out var idp) ? idp.GetInt32() : 0,
                        Proveedor = g.TryGetProperty("proveedor", out var prov) ? prov.GetString() ?? "" : "",
                        Prioridad = g.TryGetProperty("prioridad", out var pri) ? pri.GetString() ?? "NORMAL" : "NORMAL",
                        Justificacion = g.TryGetProperty("justificacion", out var just) ? just.GetString() ?? "" : ""
                    };

                    if (g.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var it in items.EnumerateArray())
                        {
                            var confianza = it.TryGetProperty("confianza", out var conf) ? conf.GetDouble() : 0.0;
                            // With a threshold of 0.7, an item at 0.65 is skipped while one at 0.9
                            // is kept.
                            if (confianza < _confianzaMinima) continue;

                            // A missing cantidad_sugerida defaults to 1 here, whereas
                            // AplicarSugerenciasOC treats a missing quantity as 0 and skips it.
                            grupo.Items.Add(new SugerenciaCantidad
                            {
                                IdArticulo = it.TryGetProperty("id_articulo", out var ida) ? ida.GetInt32() : 0,
                                CantidadSugerida = it.TryGetProperty("cantidad_sugerida", out var cant) ? (decimal)cant.GetDouble() : 1m,
                                Confianza = confianza,
                                Razon = it.TryGetProperty("razon", out var razon) ? razon.GetString() ?? "" : "",
                                Prioridad = it.TryGetProperty("prioridad", out var pri2) ? pri2.GetString() ?? "NORMAL" : "NORMAL"
                            });
                        }
                    }

                    // The group is added even when the threshold filtered out all its items,
                    // leaving an empty Items list.
                    analisis.GruposOC.Add(grupo);
                }
            }

            // Patrones
            if (root.TryGetProperty("patrones", out var patrones) && patrones.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in patrones.EnumerateArray())
                {
                    analisis.Patrones.Add(new PatronDetectado
                    {
                        Tipo = p.TryGetProperty("tipo", out var tp) ? tp.GetString() ?? "" : "",
                        Descripcion = p.TryGetProperty("descripcion", out var desc) ? desc.GetString() ?? "" : "",
                        Magnitud = p.TryGetProperty("magnitud", out var mag) ? mag.GetDouble() : 0
                    });
                }
            }

            return analisis;
        }
        catch (JsonException ex)
        {
            // A JsonException means the reply was not valid JSON even after LimpiarJson; null
            // sends the caller to the fallback.
            LogError("ParsearAnalisis", "JSON inválido: " + ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            LogError("ParsearAnalisis", SanitizarMensaje(ex.Message));
            return null;
        }
    }

    /// <summary>
    /// Writes AI results straight onto the matching items; items with no accepted suggestion keep
    /// their earlier values.
    /// </summary>
    private void AplicarSugerenciasOC(string respuesta, List<OrdenCompraItem> items)
    {
        if (string.IsNullOrWhiteSpace(respuesta))
            return;

        try
        {
            var json = LimpiarJson(respuesta, '[', ']');
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A reply whose root is an object or a scalar leaves every item untouched.
            if (root.ValueKind != JsonValueKind.Array)
                return;

            // Crear índice para lookup rápido
            var porArticulo = new Dictionary<int, OrdenCompraItem>();
            // If two items share an IdArticulo, the later one replaces the earlier in the index,
            // so only the later one can be updated.
            foreach (var it in items)
                porArticulo[it.IdArticulo] = it;

            foreach (var elem in root.EnumerateArray())
            {
                // A missing id yields 0, which the check below rejects.
                var colA = elem.TryGetProperty("id_articulo", out var ida) ? ida.GetInt32() : 0;
                var conf = elem.TryGetProperty("confianza", out var c) ? c.GetDouble() : 0.0;
                var cant = elem.TryGetProperty("cantidad_sugerida", out var cs) ? (decimal)cs.GetDouble() : 0m;
                var razon = elem.TryGetProperty("razon", out var r) ? r.GetString() ?? "" : "";
                var prio = elem.TryGetProperty("prioridad", out var p) ? p.GetString() ?? "NORMAL" : "NORMAL";

                // An element with confianza 0.9 but cantidad_sugerida 0.5 is skipped because the
                // quantity is under 1; a missing quantity (0) is skipped too.
                if (colA <= 0 || conf < _confianzaMinima || cant < 1)
                    continue;

                // Ids in the reply that match no item in the order are ignored.
                if (!porArticulo.TryGetValue(colA, out var item))
                    continue;

                // For example, a suggestion of 12.2 becomes 13.
                item.CantidadIA = Math.Ceiling(cant); // siempre redondear hacia arriba
                // Reasons longer than 200 characters are cut to 200, even though the prompt asks
                // for at most 100.
                item.RazonIA = razon.Length > 200 ? razon[..200] : razon;
                item.Prioridad = prio;

                // Si la IA tiene buena confianza, usar su cantidad como final
                item.CantidadFinal = item.CantidadIA;
            }
        }
        catch (JsonException ex)
        {
            LogError("AplicarSugerenciasOC", "JSON inválido: " + ex.Message);
        }
        catch (Exception ex)
        {
            LogError("AplicarSugerenciasOC", SanitizarMensaje(ex.Message));
        }
    }

    // ── Análisis local (fallback) ─────────────────────────────────────────

    private static AnalisisStockIA GenerarAnalisisLocal(IReadOnlyList<AlertaStock> alertas)
    {
        // Only exact "CRITICO" and "BAJO" values are counted; any other Alerta value falls in
        // neither count.
        var criticos = alertas.Count(a => a.Alerta == "CRITICO");
        var bajos = alertas.Count(a => a.Alerta == "BAJO");

        // Critical items take precedence: with 3 critical and 5 low, the first message appears and
        // still mentions the 5 low items.
        var analisis = new AnalisisStockIA
        {
            ResumenEjecutivo = criticos > 0
                ? $"Se detectaron {criticos} artículo(s) en estado CRÍTICO y {bajos} con stock bajo. Se requiere acción inmediata."
                : bajos > 0
                    ? $"Se detectaron {bajos} artículo(s) con stock bajo. Programe reabastecimiento pronto."
                    : "Todos los artículos monitoreados tienen niveles de stock aceptables.",
            Recomendacion = criticos > 0
                ? "Genere una orden de compra de emergencia para los artículos CRÍTICOS."
                : bajos > 0
                    ? "Programe órdenes de compra preventivas para los artículos con stock bajo."
                    : "Continúe con el ciclo de reabastecimiento regular."
        };

        // Urgentes hoy: hasta 10 artículos en estado crítico
        foreach (var a in alertas.Where(x => x.Alerta == "CRITICO").Take(10))
        {
            // Stock at or below zero is CRITICA; otherwise the item is ALTA and its remaining days
            // are shown rounded, so 2.6 appears as "3".
            analisis.UrgentesHoy.Add(new AlertaIA
            {
                IdArticulo = a.IdArticulo,
                Descripcion = a.Descripcion,
                Urgencia = a.StockActual <= 0 ? "CRITICA" : "ALTA",
                Mensaje = a.StockActual <= 0
                    ? $"Sin existencia — ventas bloqueadas."
                    : $"Solo {a.DiasRestantes:N0} días de stock (lead time: {a.LeadTime} días).",
                Accion = "Ordenar de inmediato al proveedor."
            });
        }

        // The local analysis fills only the summary, the recommendation and the urgent items;
        // GruposOC and Patrones stay as the AnalisisStockIA constructor leaves them.
        return analisis;
    }

    // ── Utilidades ────────────────────────────────────────────────────────

    private static string LimpiarJson(string respuesta, char inicio, char fin)
    {
        // Trimming first lets a reply that starts with a code fence after leading whitespace still
        // match StartsWith.
        respuesta = respuesta.Trim();

        // Quitar markdown si aparece a pesar de la instrucción
        if (respuesta.StartsWith("```"))
        {
            // Skipping the first line drops the opening fence together with any language tag after
            // it.
            var primeraLinea = respuesta.IndexOf('\n');
            var ultimaFence = respuesta.LastIndexOf("```");
            // The content is kept only when a closing fence exists after the first line; otherwise
            // the text goes on to the delimiter search unchanged.
            if (primeraLinea >= 0 && ultimaFence > primeraLinea)
                respuesta = respuesta[(primeraLinea + 1)..ultimaFence].Trim();
        }

        // Buscar el JSON válido entre llaves/corchetes
        var idx1 = respuesta.IndexOf(inicio);
        // Using the last closing delimiter keeps nested objects or arrays intact; the span runs
        // from the first opener to the last closer.
        var idx2 = respuesta.LastIndexOf(fin);
        // When no valid pair is found, the text is returned as is and JsonDocument.Parse will
        // raise a JsonException.
        if (idx1 >= 0 && idx2 > idx1)
            respuesta = respuesta[idx1..(idx2 + 1)];

        return respuesta;
    }

    /// <summary>
    /// A ping that returns false makes both public methods skip the request and take their fallback
    /// path.
    /// </summary>
    private static async Task<bool> HayConectividadAsync(CancellationToken cancellation)
    {
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            cts.CancelAfter(2000);
            // Waits at most 2000 ms for an ICMP echo from the API host.
            var resp = await ping.SendPingAsync("api.anthropic.com", 2000);
            // Only Success and TimedOut let the request go ahead.
            return resp.Status == System.Net.NetworkInformation.IPStatus.Success
                || resp.Status == System.Net.NetworkInformation.IPStatus.TimedOut;
        }
        catch
        {
            // An exception or a timed-out ping (firewalls that drop ICMP) counts as "unknown" and
            // lets the call proceed. Any other non-success status returns false and sends the
            // caller to the local fallback.
            return true; // si no se puede verificar, intentar de todas formas
        }
    }

    /// <summary>
    /// Empty or null messages come back as they are.
    /// </summary>
    private string SanitizarMensaje(string mensaje)
    {
        if (string.IsNullOrEmpty(mensaje))
            return mensaje;
        // Replaces every occurrence of the key, so a message with the key twice is masked in both
        // places.
        if (!string.IsNullOrEmpty(_apiKey) && mensaje.Contains(_apiKey))
            mensaje = mensaje.Replace(_apiKey, "[CLAVE_OCULTA]");
        return mensaje;
    }

    private static void LogError(string origen, string mensaje)
    {
    }

    /// <summary>
    /// Cuts to the first max characters, so a 70-character description becomes its first 50;
    /// shorter strings come back unchanged.
    /// </summary>
    private static string Truncar(string s, int max) =>
        s.Length <= max ? s : s[..max];
}
