// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace Anthropic.SDK.Messaging;

/// <summary>
/// La API de mensajes: <c>POST {base}/v1/messages</c> con las cabeceras <c>x-api-key</c> y
/// <c>anthropic-version</c>. La base sale de la variable de entorno <c>ANTHROPIC_BASE_URL</c>;
/// sin ella, la dirección pública de Anthropic.
/// </summary>
public class MessagesEndpoint
{
    private const string BasePublica = "https://api.anthropic.com";
    private const string VersionApi = "2023-06-01";
    private readonly AnthropicClient _cliente;

    internal MessagesEndpoint(AnthropicClient cliente) => _cliente = cliente;

    /// <summary>Manda la petición sin flujo y devuelve los bloques de la respuesta.</summary>
    public async Task<MessageResponse> GetClaudeMessageAsync(MessageParameters parameters, CancellationToken ctx = default)
    {
        parameters.Stream = false;
        using var resp = await EnviarAsync(parameters, HttpCompletionOption.ResponseContentRead, ctx).ConfigureAwait(false);
        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        // Only the content blocks are filled. Id, model, stop reason and usage stay unset, whereas
        // the package's response carries them.
        var r = new MessageResponse();
        if (doc.RootElement.TryGetProperty("content", out var bloques) && bloques.ValueKind == JsonValueKind.Array)
            foreach (var b in bloques.EnumerateArray())
            {
                string tipo = b.TryGetProperty("type", out var t) ? t.GetString() : "";
                if (tipo == "text")
                    r.Content.Add(new TextContent { Text = b.GetProperty("text").GetString() });
                else if (tipo == "tool_use")
                    r.Content.Add(new ToolUseContent
                    {
                        Id = b.GetProperty("id").GetString(),
                        Name = b.GetProperty("name").GetString(),
                        Input = b.GetProperty("input").Clone()
                    });
            }
        return r;
    }

    /// <summary>Manda la petición con flujo (SSE) y entrega un evento por cada línea <c>data:</c>.</summary>
    public async IAsyncEnumerable<MessageResponse> StreamClaudeMessageAsync(MessageParameters parameters,
        [EnumeratorCancellation] CancellationToken ctx = default)
    {
        parameters.Stream = true;
        using var resp = await EnviarAsync(parameters, HttpCompletionOption.ResponseHeadersRead, ctx).ConfigureAwait(false);
        using var registro = ctx.Register(resp.Dispose);
        using var lector = new StreamReader(await resp.Content.ReadAsStreamAsync().ConfigureAwait(false), Encoding.UTF8);
        string linea;
        while ((linea = await LeerLineaAsync(lector, ctx).ConfigureAwait(false)) != null)
        {
            if (!linea.StartsWith("data:", StringComparison.Ordinal)) continue;
            using var doc = JsonDocument.Parse(linea.Substring(5));
            var raiz = doc.RootElement;
            string tipo = raiz.TryGetProperty("type", out var t) ? t.GetString() : "";
            if (tipo == "error")
                throw new HttpRequestException("Anthropic: " + raiz.GetProperty("error").GetRawText());
            // Each event carries only the delta text. The package also fills the event's other
            // fields, such as usage and stop reason.
            var evento = new MessageResponse();
            if (raiz.TryGetProperty("delta", out var d) && d.TryGetProperty("text", out var texto))
                evento.Delta = new Delta { Text = texto.GetString() };
            yield return evento;
            if (tipo == "message_stop") yield break;
        }
    }

    /// <summary>Una lectura cortada por la cancelación se informa como cancelación.</summary>
    private static async Task<string> LeerLineaAsync(StreamReader lector, CancellationToken ctx)
    {
        try { return await lector.ReadLineAsync().ConfigureAwait(false); }
        catch (Exception) when (ctx.IsCancellationRequested) { throw new OperationCanceledException(ctx); }
    }

    private async Task<HttpResponseMessage> EnviarAsync(MessageParameters p, HttpCompletionOption modo, CancellationToken ctx)
    {
        string baseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = BasePublica;
        var peticion = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/v1/messages")
        {
            Content = new ByteArrayContent(Cuerpo(p))
        };
        peticion.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        peticion.Headers.Add("x-api-key", _cliente.Auth?.ApiKey ?? "");
        peticion.Headers.Add("anthropic-version", VersionApi);
        var resp = await _cliente.HttpClient.SendAsync(peticion, modo, ctx).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode) return resp;
        string error = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        resp.Dispose();
        throw new HttpRequestException($"Anthropic respondió {(int)resp.StatusCode} {resp.ReasonPhrase}: {error}");
    }

    /// <summary>El JSON de la petición: model, max_tokens, stream, temperature, system, messages, tools, tool_choice.</summary>
    private static byte[] Cuerpo(MessageParameters p)
    {
        bool cache = p.PromptCaching == PromptCacheType.AutomaticToolsAndSystem;
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("model", p.Model);
            w.WriteNumber("max_tokens", p.MaxTokens);
            w.WriteBoolean("stream", p.Stream == true);
            if (p.Temperature.HasValue) w.WriteNumber("temperature", p.Temperature.Value);
            if (p.System != null && p.System.Count > 0)
            {
                w.WriteStartArray("system");
                for (int i = 0; i < p.System.Count; i++)
                {
                    w.WriteStartObject();
                    w.WriteString("type", "text");
                    w.WriteString("text", p.System[i].Text);
                    if (cache && i == p.System.Count - 1) CacheEfimera(w);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            w.WriteStartArray("messages");
            foreach (var m in p.Messages ?? new List<Message>())
            {
                w.WriteStartObject();
                w.WriteString("role", m.Role == RoleType.Assistant ? "assistant" : "user");
                w.WriteStartArray("content");
                // Only text blocks are written, so tool_use and tool_result blocks in a turn are
                // dropped. The package serializes those blocks too.
                foreach (var c in m.Content.OfType<TextContent>())
                {
                    w.WriteStartObject();
                    w.WriteString("type", "text");
                    w.WriteString("text", c.Text);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            if (p.Tools != null && p.Tools.Count > 0)
            {
                w.WriteStartArray("tools");
                for (int i = 0; i < p.Tools.Count; i++)
                {
                    var f = p.Tools[i].Function;
                    w.WriteStartObject();
                    w.WriteString("name", f.Name);
                    w.WriteString("description", f.Description);
                    w.WritePropertyName("input_schema");
                    w.WriteRawValue(f.Parameters);
                    if (cache && i == p.Tools.Count - 1) CacheEfimera(w);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            if (p.ToolChoice != null)
            {
                w.WriteStartObject("tool_choice");
                // The type is always auto, whatever ToolChoice holds, while the package sends the
                // choice's own type and tool name.
                w.WriteString("type", "auto");
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    private static void CacheEfimera(Utf8JsonWriter w)
    {
        w.WriteStartObject("cache_control");
        w.WriteString("type", "ephemeral");
        w.WriteEndObject();
    }
}
