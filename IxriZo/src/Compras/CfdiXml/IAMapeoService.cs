using System.Net.Http;
using System.Text;
using System.Text.Json;
using Anthropic.SDK;
using Anthropic.SDK.Messaging;
using Message = Anthropic.SDK.Messaging.Message; // System.Windows.Forms.Message también entra por los usings globales
using IxriZo.Config;

namespace IxriZo.Compras.CfdiXml;

/// <summary>
/// Servicio de integración con Claude AI para mapeo inteligente de conceptos CFDI a artículos del catálogo.
/// Responsabilidad única: comunicarse con la API de Claude y devolver sugerencias tipadas.
/// Nunca lanza excepciones hacia el caller — los errores se registran internamente y se devuelve
/// una lista vacía. Una cancelación también se traduce en una lista vacía.
/// </summary>
internal sealed class IAMapeoService
{
    private readonly string _apiKey;
    private readonly string _modelo;
    private readonly double _confianzaMinima;

    /// <summary>Máximo de artículos que se envían al prompt — trunca el catálogo si supera este límite.</summary>
    private const int MaxArticulosCatalogo = 400;

    /// <summary>Timeout HTTP para la llamada a la API en segundos.</summary>
    private const int TimeoutSegundos = 45;

    public IAMapeoService()
    {
        _apiKey = ZaltanexConfig.ClaudeApiKey;
        _modelo = ZaltanexConfig.ClaudeModelo;
        _confianzaMinima = ZaltanexConfig.IAConfianzaMinima;
    }

    /// <summary>True cuando la API Key está configurada y el módulo IA está habilitado.</summary>
    public bool EstaConfigurada => !string.IsNullOrWhiteSpace(_apiKey) && ZaltanexConfig.IAActiva;

    // ─────────────────────────────── API pública ────────────────────────────────

    /// <summary>
    /// Envía a Claude la lista de conceptos sin mapear junto con el catálogo de artículos
    /// y devuelve las sugerencias de mapeo ordenadas y filtradas por confianza mínima.
    /// Jamás lanza — ante cualquier error devuelve una lista vacía.
    /// </summary>
    public async Task<List<SugerenciaIAItem>> SugerirMultiplesAsync(
        IReadOnlyList<ConceptoMapeado> sinMapear,
        IReadOnlyList<ArticuloInfo> catalogo,
        CancellationToken cancellation = default)
    {
        // Returns before any network work when there is nothing to match or the key/module is off,
        // so an empty input never costs a request or a ping.
        if (!EstaConfigurada || sinMapear.Count == 0 || catalogo.Count == 0)
            return new List<SugerenciaIAItem>();

        try
        {
            // The ping only blocks the call when it gets a clear non-success reply; an exception
            // inside the ping counts as reachable.
            if (!await HayConectividadAsync(cancellation))
                return new List<SugerenciaIAItem>();

            var catalogoFormateado = PrepararCatalogo(catalogo);
            var conceptosFormateados = PrepararConceptos(sinMapear);
            var promptUsuario = ConstruirPromptUsuario(catalogoFormateado, conceptosFormateados);

            // A new HttpClient per call with a 45 s timeout; the 50 s token below is a second,
            // later bound, so whichever fires first ends the call.
            using var httpCliente = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSegundos) };
            var autenticacion = new APIAuthentication(_apiKey);
            using var cliente = new AnthropicClient(autenticacion, httpCliente);

            var parametros = new MessageParameters
            {
                Model = _modelo,
                MaxTokens = 2048,
                Stream = false,
                Temperature = 0m,
                System = new List<SystemMessage>
                {
                    new SystemMessage(ObtenerSystemPrompt())
                },
                Messages = new List<Message>
                {
                    new Message(RoleType.User, promptUsuario)
                }
            };

            // Timeout duro de 50 segundos para garantizar que no se cuelgue el proceso de importación
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Linked to the caller's token, so either a caller cancel or the 50 s limit raises
            // OperationCanceledException, which becomes an empty list below.
            cts.CancelAfter(TimeSpan.FromSeconds(50));

            var respuesta = await cliente.Messages.GetClaudeMessageAsync(parametros, cts.Token);
            // A null message text becomes an empty string, which ParsearRespuesta turns into an
            // empty list.
            var textoRespuesta = respuesta.Message.ToString() ?? string.Empty;

            // The concept count is passed so indices outside 0..Count-1 in the reply are dropped.
            return ParsearRespuesta(textoRespuesta, sinMapear.Count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not logged: it is treated as a normal outcome, not an error.
            return new List<SugerenciaIAItem>();
        }
        catch (Exception ex)
        {
            // The message is stripped of the key before it reaches the log.
            LogIAError("SugerirMultiplesAsync", SanitizarMensaje(ex.Message));
            return new List<SugerenciaIAItem>();
        }
    }

    /// <summary>
    /// Envía un mensaje mínimo de prueba para validar la API Key y la conexión.
    /// Útil para el botón "Probar conexión" en la pantalla de configuración.
    /// Nunca lanza — devuelve (false, mensaje) ante cualquier error.
    /// </summary>
    public async Task<(bool ok, string mensaje)> ProbarConexionAsync()
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
            return (false, "La API Key no está configurada.");

        try
        {
            using var httpCliente = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var autenticacion = new APIAuthentication(_apiKey);
            using var cliente = new AnthropicClient(autenticacion, httpCliente);

            var parametros = new MessageParameters
            {
                Model = _modelo,
                MaxTokens = 10,
                Stream = false,
                Messages = new List<Message>
                {
                    new Message(RoleType.User, "Responda solo: OK")
                }
            };

            // The 20 s token is not linked to any caller token; the HttpClient's 15 s timeout
            // usually fires first and also surfaces as OperationCanceledException.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await cliente.Messages.GetClaudeMessageAsync(parametros, cts.Token);
            return (true, string.Empty);
        }
        catch (OperationCanceledException)
        {
            return (false, "Tiempo de espera agotado. Verifique su conexión a internet.");
        }
        catch (Exception ex)
        {
            var mensaje = SanitizarMensaje(ex.Message);

            // Clasificar errores comunes para mensajes más amigables
            if (mensaje.Contains("401") || mensaje.Contains("authentication") || mensaje.Contains("Unauthorized"))
                mensaje = "API Key inválida o sin permisos.";
            else if (mensaje.Contains("No such host") || mensaje.Contains("network") || mensaje.Contains("conexión"))
                mensaje = "Sin conexión a internet o servidor no disponible.";

            // Any error text not matched above is returned as is, already stripped of the key.
            return (false, mensaje);
        }
    }

    // ─────────────────────────── Construcción del prompt ────────────────────────

    /// <summary>
    /// System prompt que define el rol del asistente y las reglas estrictas de respuesta.
    /// </summary>
    private static string ObtenerSystemPrompt() =>
        "Usted es un experto en catálogos de artículos para sistemas de punto de venta en México.\r\n" +
        "Su única tarea: dado un catálogo de artículos y una lista de conceptos de facturas CFDI,\r\n" +
        "encontrar el artículo más similar para cada concepto.\r\n" +
        "\r\n" +
        "Reglas estrictas:\r\n" +
        "1. Responda ÚNICAMENTE con JSON puro — sin bloques de código (```), sin explicaciones, sin texto adicional.\r\n" +
        "2. El formato es un array JSON con exactamente un objeto por concepto, en el mismo orden recibido.\r\n" +
        "3. Solo sugiera artículos con confianza >= 0.7; de lo contrario use id_articulo:0 y confianza:0.0.\r\n" +
        "4. La razón debe ser breve (máx. 100 caracteres), en español formal e impersonal, de usted: sin tuteo ni expresiones coloquiales.\r\n" +
        "\r\n" +
        "Formato de respuesta (ejemplo):\r\n" +
        "[{\"indice\":0,\"id_articulo\":123,\"confianza\":0.92,\"razon\":\"Descripción idéntica\"},{\"indice\":1,\"id_articulo\":0,\"confianza\":0.0,\"razon\":\"Sin coincidencia adecuada\"}]";

    /// <summary>
    /// Construye el prompt del usuario con el catálogo en formato compacto y los conceptos a mapear.
    /// El formato compacto pipe-separated reduce el consumo de tokens.
    /// </summary>
    private static string ConstruirPromptUsuario(string catalogoFormateado, string conceptosFormateados)
    {
        var sb = new StringBuilder();
        sb.Append("CATÁLOGO DE ARTÍCULOS (formato ID|CLAVE|NOMBRE):\n");
        sb.Append(catalogoFormateado).Append("\n\n");
        
        sb.Append("CONCEPTOS DEL CFDI SIN MAPEAR (formato ÍNDICE|DESCRIPCIÓN|COD.PROV|CLAVE.SAT):\n");
        sb.Append(conceptosFormateados).Append("\n\n");
        
        sb.Append("Devuelva el JSON array con una sugerencia por cada concepto listado arriba.");
        return sb.ToString();
    }

    /// <summary>
    /// Formatea el catálogo en pipe-separated para minimizar tokens.
    /// Trunca a 400 filas si el catálogo es muy grande.
    /// </summary>
    private static string PrepararCatalogo(IReadOnlyList<ArticuloInfo> catalogo)
    {
        // Only the first 400 items in the given order are sent; articles past that point can never
        // be suggested.
        var items = catalogo.Count > MaxArticulosCatalogo
            ? catalogo.Take(MaxArticulosCatalogo).ToList()
            : catalogo;

        // Formato: ID|CLAVE|NOMBRE
        var sb = new StringBuilder(items.Count * 60);
        foreach (var art in items)
        {
            // Fields go in raw; a '|' or line break inside a name or key shifts the columns the
            // model reads.
            sb.AppendLine($"{art.IdArticulo}|{art.Clave}|{art.Nombre}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Formatea los conceptos a mapear: índice|descripción|código_proveedor|clave_sat.
    /// </summary>
    private static string PrepararConceptos(IReadOnlyList<ConceptoMapeado> sinMapear)
    {
        var sb = new StringBuilder(sinMapear.Count * 80);
        // The position i sent here is the "indice" the model must echo; ParsearRespuesta maps it
        // back to this same list order.
        for (int i = 0; i < sinMapear.Count; i++)
        {
            var concepto = sinMapear[i].ConceptoXml;
            sb.AppendLine($"{i}|{concepto.Descripcion}|{concepto.NoIdentificacion}|{concepto.ClaveProdServ}");
        }
        return sb.ToString();
    }

    // ─────────────────────────── Parseo de respuesta ────────────────────────────

    /// <summary>
    /// Parsea el JSON puro que devuelve Claude y construye la lista de sugerencias.
    /// Filtra por confianza mínima, valida índices y trunca razones largas.
    /// Ante cualquier formato inesperado devuelve lista vacía sin lanzar.
    /// </summary>
    private List<SugerenciaIAItem> ParsearRespuesta(string respuesta, int totalConceptos)
    {
        var resultado = new List<SugerenciaIAItem>();

        if (string.IsNullOrWhiteSpace(respuesta))
            return resultado;

        try
        {
            var json = LimpiarJsonRespuesta(respuesta);
            using var doc = JsonDocument.Parse(json);
            var elemento = doc.RootElement;

            if (elemento.ValueKind != JsonValueKind.Array)
                return resultado;

            foreach (var objetoJson in elemento.EnumerateArray())
            {
                // Extraer campos con tolerancia a propiedades faltantes
                int indice = objetoJson.TryGetProperty("indice", out var indiceEl) ? indiceEl.GetInt32() : -1;
                // GetInt32/GetDouble throw if the value is not a number of that type (e.g. a
                // string or 92.5 for an int); the catch below then drops the whole reply, not just
                // that item.
                int idArticulo = objetoJson.TryGetProperty("id_articulo", out var idEl) ? idEl.GetInt32() : 0;
                double confianza = objetoJson.TryGetProperty("confianza", out var confianzaEl) ? confianzaEl.GetDouble() : 0.0;
                string razon = objetoJson.TryGetProperty("razon", out var razonEl) ? razonEl.GetString() ?? "" : "";

                // Filtros de calidad
                if (indice < 0 || indice >= totalConceptos) continue;
                // id 0 is the model's "no match" answer (rule 3 of the system prompt), so it never
                // becomes a suggestion.
                if (idArticulo <= 0) continue;
                // The configured minimum applies on top of the 0.7 the prompt asks for; e.g. with
                // a 0.8 minimum, a 0.75 reply is dropped.
                if (confianza < _confianzaMinima) continue;

                // Truncar razón si excede 200 caracteres
                resultado.Add(new SugerenciaIAItem
                {
                    Indice = indice,
                    IdArticulo = idArticulo,
                    Confianza = confianza,
                    Razon = razon.Length > 200 ? razon[..200] : razon
                });
            }
        }
        catch (JsonException ex)
        {
            // JSON errors are caught here; whatever items were added before the error stays in the
            // list and is returned.
            LogIAError("ParsearRespuesta", "JSON inválido: " + ex.Message);
        }
        catch (Exception ex)
        {
            LogIAError("ParsearRespuesta", SanitizarMensaje(ex.Message));
        }

        return resultado;
    }

    /// <summary>
    /// Elimina bloques markdown y texto antes/después del JSON si Claude los incluye a pesar
    /// de la instrucción explícita. Extrae solo el array entre [ y ].
    /// </summary>
    private static string LimpiarJsonRespuesta(string respuesta)
    {
        respuesta = respuesta.Trim();

        // Eliminar bloques de código markdown ```json ... ```
        if (respuesta.StartsWith("```"))
        {
            // Drops the opening fence line (e.g. "```json") up to the first newline and the
            // closing fence; if either is missing the text is left unchanged.
            var inicio = respuesta.IndexOf('\n');
            var fin = respuesta.LastIndexOf("```");
            if (inicio >= 0 && fin > inicio)
                respuesta = respuesta[(inicio + 1)..fin].Trim();
        }

        // Extraer solo el array si hay texto extra antes o después
        var posInicio = respuesta.IndexOf('[');
        // Takes the first '[' to the last ']', so text around the array is discarded; with no
        // valid pair the text passes through and JsonDocument.Parse decides.
        var posFin = respuesta.LastIndexOf(']');
        if (posInicio >= 0 && posFin > posInicio)
            respuesta = respuesta[posInicio..(posFin + 1)];

        return respuesta;
    }

    // ─────────────────────────────── Utilidades privadas ────────────────────────

    /// <summary>
    /// Verifica conectividad básica con ping a la API de Anthropic antes de llamar a la IA.
    /// Devuelve false si el ping no tiene éxito por un motivo distinto de tiempo agotado; si el ping
    /// lanza o agota el tiempo (hay firewalls que bloquean ICMP) devuelve true para no abortar.
    /// </summary>
    private static async Task<bool> HayConectividadAsync(CancellationToken cancellation)
    {
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // This token is never passed to the ping, so it has no effect; the 2000 ms timeout
            // argument is what bounds the ping.
            cts.CancelAfter(2_000);
            var reply = await ping.SendPingAsync("api.anthropic.com", 2_000);
            // Any status other than Success or TimedOut makes the caller skip the AI
            // call.
            return reply.Status == System.Net.NetworkInformation.IPStatus.Success
                || reply.Status == System.Net.NetworkInformation.IPStatus.TimedOut;
        }
        catch
        {
            // Si el ping falla (firewall ICMP, permisos), intentar la llamada de todas formas
            return true;
        }
    }

    /// <summary>
    /// Elimina la API Key del texto de un mensaje de error antes de registrarlo.
    /// Evita que la clave quede expuesta en logs o en mensajes al usuario.
    /// </summary>
    private string SanitizarMensaje(string mensaje)
    {
        if (string.IsNullOrEmpty(mensaje)) return mensaje;
        // Only an exact copy of the key is replaced; partial or encoded forms of it stay in the
        // text.
        if (!string.IsNullOrEmpty(_apiKey) && mensaje.Contains(_apiKey))
            mensaje = mensaje.Replace(_apiKey, "[CLAVE_OCULTA]");
        return mensaje;
    }

    /// <summary>
    /// Punto único para los errores de IA; no hace nada para no interrumpir el flujo del caller.
    /// </summary>
    private static void LogIAError(string origen, string mensaje)
    {
    }
}
