/*
 * Suggests how the columns of an imported file map to the fields of one migration entity, and
 * suggests SAT product keys for product descriptions. MapearColumnasAsync builds a prompt from the
 * headers, up to 15 sample rows and the entity's field list, and sends it to the Anthropic
 * Messages API. ParsearMapeo then turns the JSON array reply into mappings and forces any unknown
 * field to "(ignorar)". If the service is not configured, the call fails, or no usable mapping
 * comes back, MapeoLocal matches normalized headers against the synonym lists instead.
 * SugerirClaveProdServAsync sends its request the same way, but keeps only keys that
 * ExisteEnCatalogo finds in the local SQL Server catalog.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Anthropic.SDK;
using Anthropic.SDK.Messaging;
using Message = Anthropic.SDK.Messaging.Message; // System.Windows.Forms.Message también entra por los usings globales
using IxriZo.Config;

namespace IxriZo.Migracion;

/// <summary>Mapeo SUGERIDO de una columna del archivo a un campo de la tabla destino.</summary>
public sealed class MapeoColumna
{
    public string ColumnaOrigen { get; set; } = "";
    public string CampoDestino  { get; set; } = "";   // nombre exacto del campo, o "(ignorar)"
    /// <summary>
    /// Expected in 0.0–1.0, as the prompt asks. MapeoLocal sets 0.7 for a match and 0.2 for
    /// "(ignorar)", and ParsearMapeo uses 0.5 when the reply omits the value.
    /// </summary>
    public double Confianza     { get; set; }
}

public sealed class ResultadoMapeoColumnas
{
    /// <summary>
    /// From MapeoLocal this holds exactly one entry per header, in header order. From ParsearMapeo
    /// it holds one entry per reply item with a non-blank columna_origen, so a header can be
    /// missing or repeated.
    /// </summary>
    public List<MapeoColumna> Mapeos { get; set; } = new();
    /// <summary>True si el mapeo vino de la IA (false = heurística local).</summary>
    public bool TuvoIA { get; set; }
}

/// <summary>Contenido leído de un archivo fuente: encabezados y filas.</summary>
public sealed class DatosArchivo
{
    public string Fuente { get; set; } = "";
    public List<string> Encabezados { get; set; } = new();
    public List<string[]> Filas { get; set; } = new();
}

/// <summary>
/// Servicio IA de migración. Llama a Claude (Anthropic) con Clave + Modelo de ZaltanexConfig.
/// Degradación elegante: sin clave o error → mapeo por heurística local, nunca rompe el flujo.
/// </summary>
public sealed class IAMigracionService
{
    private readonly string _apiKey;
    private readonly string _modelo;
    /// <summary>
    /// Used as the HttpClient timeout. The linked cancellation source waits five seconds longer, so
    /// a caller that passes no token still gets a hard stop at 50 seconds.
    /// </summary>
    private const int TimeoutSeg = 45;

    /// <summary>
    /// The key and model are read once per instance, while EstaConfigurada re-reads IAActiva on
    /// every check.
    /// </summary>
    public IAMigracionService()
    {
        _apiKey = ZaltanexConfig.ClaudeApiKey;
        _modelo = ZaltanexConfig.ClaudeModelo;
    }

    public bool EstaConfigurada => !string.IsNullOrWhiteSpace(_apiKey) && ZaltanexConfig.IAActiva;

    /// <summary>Sugiere el mapeo de columnas con IA; cae a heurística local si falla.</summary>
    public async Task<ResultadoMapeoColumnas> MapearColumnasAsync(
        IReadOnlyList<string> encabezados, IReadOnlyList<string[]> muestra,
        EntidadMigracion entidad, CancellationToken ct = default)
    {
        // With no key, AI switched off, or no headers, the result comes from the heuristic with no
        // network call; zero headers gives an empty list.
        if (!EstaConfigurada || encabezados.Count == 0)
            return MapeoLocal(encabezados, entidad);

        try
        {
            string prompt = ConstruirPromptMapeo(encabezados, muestra, entidad);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeg) };
            using var cliente = new AnthropicClient(new APIAuthentication(_apiKey), http);
            // Temperature 0 keeps answers as repeatable as the service allows. A blank model
            // setting falls back to a built-in model name.
            var p = new MessageParameters
            {
                Model       = string.IsNullOrWhiteSpace(_modelo) ? "claude-sonnet-5" : _modelo,
                MaxTokens   = 1500,
                Stream      = false,
                Temperature = 0m,
                System      = new List<SystemMessage> { new(SystemPromptMapeo()) },
                Messages    = new List<Message> { new(RoleType.User, prompt) }
            };
            // Links the caller's token with a 50-second deadline, and whichever fires first
            // cancels the request. The resulting exception is caught below and turned into the
            // local mapping.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeg + 5));
            var resp = await cliente.Messages.GetClaudeMessageAsync(p, cts.Token);
            var mapeo = ParsearMapeo(resp.Message.ToString() ?? "", entidad);
            // An empty parse counts as a failed AI answer: the reply was not JSON, was not an
            // array, or every item lacked columna_origen.
            if (mapeo.Mapeos.Count == 0) return MapeoLocal(encabezados, entidad);
            mapeo.TuvoIA = true;
            return mapeo;
        }
        catch (Exception) { return MapeoLocal(encabezados, entidad); }
    }

    // ── Prompts ───────────────────────────────────────────────────────────────

    private static string SystemPromptMapeo() =>
        """
        Usted es experto en ERPs/POS de México (Aspel, Microsip, CONTPAQi). Tarea: mapear las COLUMNAS
        de un archivo de catálogo a los CAMPOS DE DESTINO indicados en el mensaje.

        Reglas estrictas:
        1. Responda ÚNICAMENTE con JSON válido (array), sin Markdown ni texto.
        2. Formato: [{"columna_origen":"...","campo_destino":"...","confianza":0.0}]
        3. campo_destino DEBE ser EXACTAMENTE uno de la lista de campos válidos del mensaje, o "(ignorar)".
        4. Si una columna no corresponde a ningún campo, use "(ignorar)".
        5. confianza 0.0–1.0. Una columna por entrada. Español México.
        """;

    /// <summary>
    /// The valid field list ends with "(ignorar)", which matches the set ParsearMapeo checks
    /// against. At most 15 sample rows are sent, with each cell cut to 30 characters, so the prompt
    /// size stays bounded whatever the file length.
    /// </summary>
    private static string ConstruirPromptMapeo(IReadOnlyList<string> enc, IReadOnlyList<string[]> muestra,
                                               EntidadMigracion entidad)
    {
        var campos = MigracionEntidad.NombresCampos(entidad);
        var sb = new StringBuilder($"ENTIDAD: {MigracionEntidad.Nombre(entidad)}\n");
        sb.AppendLine($"CAMPOS VÁLIDOS: {string.Join(", ", campos)}, (ignorar)");
        sb.AppendLine($"\nENCABEZADOS: {string.Join(" | ", enc)}\n\nMUESTRA (hasta 15 filas):");
        foreach (var fila in muestra.Take(15))
            sb.AppendLine(string.Join(" | ", fila.Select(x => Truncar(x, 30))));
        sb.AppendLine("\nDevuelva el JSON de mapeo, una entrada por cada encabezado.");
        return sb.ToString();
    }

    /// <summary>
    /// Checks each campo_destino against a case-insensitive set of the entity's field names plus
    /// "(ignorar)"; anything outside the set becomes "(ignorar)". A match keeps the casing the
    /// reply used, so "nombre" stays "nombre". If an item throws mid-loop, such as a confianza that
    /// is not a JSON number, the catch returns the entries added so far.
    /// </summary>
    private ResultadoMapeoColumnas ParsearMapeo(string resp, EntidadMigracion entidad)
    {
        var resultado = new ResultadoMapeoColumnas();
        try
        {
            using var doc = JsonDocument.Parse(LimpiarArray(resp));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return resultado;
            var valid = new HashSet<string>(MigracionEntidad.NombresCampos(entidad), StringComparer.OrdinalIgnoreCase)
            { "(ignorar)" };

            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var col = item.TryGetProperty("columna_origen", out var c) ? c.GetString() ?? "" : "";
                var cam = item.TryGetProperty("campo_destino",  out var d) ? d.GetString() ?? "" : "";
                var conf = item.TryGetProperty("confianza",     out var f) ? f.GetDouble() : 0.5;
                if (string.IsNullOrWhiteSpace(col)) continue;
                if (!valid.Contains(cam)) cam = "(ignorar)";
                resultado.Mapeos.Add(new MapeoColumna { ColumnaOrigen = col, CampoDestino = cam, Confianza = conf });
            }
        }
        catch (Exception) { /* respuesta no parseable → caller usa local */ }
        return resultado;
    }

    /// <summary>Mapeo heurístico local (sin IA): compara encabezado normalizado con sinónimos.</summary>
    public static ResultadoMapeoColumnas MapeoLocal(IReadOnlyList<string> encabezados, EntidadMigracion entidad)
    {
        var res = new ResultadoMapeoColumnas { TuvoIA = false };
        // (sinónimo, campo) de mayor longitud primero para probar coincidencia más específica.
        var pares = MigracionEntidad.Campos(entidad)
            .SelectMany(c => c.Sinonimos.Select(s => (Campo: c.Campo, Syn: s)))
            .OrderByDescending(p => p.Syn.Length)
            .ToList();

        foreach (var enc in encabezados)
        {
            var norm = Norm(enc);
            // The first pair whose synonym appears inside the normalized header wins. Example:
            // "Código de Barras" becomes "codigodebarras", which matches CodigoBarras's 14-letter
            // synonym before Clave's 6-letter "codigo" is tried. With no match, FirstOrDefault
            // yields a default tuple whose Campo is null, which gives "(ignorar)".
            string campo = pares.FirstOrDefault(p => norm.Contains(p.Syn)).Campo ?? "(ignorar)";
            res.Mapeos.Add(new MapeoColumna
            {
                ColumnaOrigen = enc,
                CampoDestino  = campo,
                Confianza     = campo == "(ignorar)" ? 0.2 : 0.7
            });
        }
        return res;
    }

    /// <summary>
    /// Pide a la IA la sugerencia de la clave SAT (c_ClaveProdServ, 8 dígitos) para una lista de
    /// descripciones de producto. Devuelve solo las que trae y que existen en el catálogo local;
    /// el resto (y la no-IA, clave inválida o error) se queda sin sugerencia. Nunca rompe el flujo.
    /// </summary>
    public async Task<Dictionary<string, string>> SugerirClaveProdServAsync(
        IReadOnlyList<string> descripciones, CancellationToken ct = default)
    {
        // Keys are the description text the reply returns, compared case-insensitively. A
        // description that the reply rewrites will not equal the input text.
        var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Drops blank descriptions and exact duplicates (Distinct is case-sensitive here) and
        // keeps at most the first 60, so later products get no suggestion.
        var contenido = descripciones.Where(d => !string.IsNullOrWhiteSpace(d))
                                     .Distinct().Take(60).ToList();
        if (!EstaConfigurada || contenido.Count == 0) return res;

        try
        {
            var prompt = new StringBuilder("Sugiera la clave SAT c_ClaveProdServ (8 dígitos) para cada producto:\n");
            foreach (var d in contenido) prompt.AppendLine("- " + Truncar(d, 60));
            prompt.AppendLine("\nResponda SOLO JSON: [{\"descripcion\":\"...\",\"clave_prodserv\":\"01010101\"}]");

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeg) };
            using var cliente = new AnthropicClient(new APIAuthentication(_apiKey), http);
            var p = new MessageParameters
            {
                Model = string.IsNullOrWhiteSpace(_modelo) ? "claude-sonnet-5" : _modelo,
                MaxTokens = 2000, Stream = false, Temperature = 0m,
                System   = new List<SystemMessage> { new("Usted es experto en el catálogo c_ClaveProdServ del SAT (México). Responda solo JSON válido.") },
                Messages = new List<Message> { new(RoleType.User, prompt.ToString()) }
            };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeg + 5));
            var resp = await cliente.Messages.GetClaudeMessageAsync(p, cts.Token);

            using var doc = JsonDocument.Parse(LimpiarArray(resp.Message.ToString() ?? ""));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return res;

            // When the reply repeats a description, the last key given for it wins. Keys are
            // trimmed, but only their presence in the catalog is checked, not their format.
            var candidatos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var desc = item.TryGetProperty("descripcion",     out var a) ? a.GetString() ?? "" : "";
                var clave = item.TryGetProperty("clave_prodserv", out var b) ? b.GetString() ?? "" : "";
                if (!string.IsNullOrWhiteSpace(desc) && !string.IsNullOrWhiteSpace(clave))
                    candidatos[desc] = clave.Trim();
            }
            // Validación en BD: solo se aceptan claves que existan en el catálogo.
            foreach (var kv in candidatos)
                if (ClaveProdServExiste(kv.Value)) res[kv.Key] = kv.Value;
        }
        catch (Exception) { /* sin sugerencias: se queda en blanco */ }
        return res;
    }

    /// <summary>¿La clave SAT existe en el catálogo local cargado?</summary>
    public static bool ClaveProdServExiste(string clave) =>
        ExisteEnCatalogo("sat_claves_prod_serv", "clave", clave);

    /// <summary>¿La clave de unidad SAT existe en el catálogo local cargado?</summary>
    public static bool ClaveUnidadExiste(string clave) =>
        ExisteEnCatalogo("sat_unidades", "clave", clave);

    private static bool ExisteEnCatalogo(string tabla, string col, string valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return false;
        try
        {
            using var cn = Helpers.SqlConnectionFactory.OpenNew(); using var cmd = new Microsoft.Data.SqlClient.SqlCommand($"SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.{tabla} WHERE {col}=@v) THEN 1 ELSE 0 END", cn);
            cmd.Parameters.AddWithValue("@v", valor.Trim());
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    // ── utilidades ────────────────────────────────────────────────────────────

    private static string LimpiarArray(string s)
    {
        // Example: a reply "```json\n[{...}]\n```" loses its fence lines, and then the outermost [
        // ... ] is cut out, which also drops any prose around it. Text without brackets is
        // returned unchanged, and the callers' JSON parse then throws or sees a non-array.
        s = (s ?? "").Trim();
        // Quita fences ```json ... ``` si vienen.
        if (s.StartsWith("```"))
        {
            int ini = s.IndexOf('\n'), fin = s.LastIndexOf("```");
            if (ini >= 0 && fin > ini) s = s[(ini + 1)..fin].Trim();
        }
        int a = s.IndexOf('['), b = s.LastIndexOf(']');
        return (a >= 0 && b > a) ? s[a..(b + 1)] : s;
    }

    /// <summary>
    /// Lowercases the text, splits accented letters into a base letter plus a mark (FormD), and
    /// keeps only unmarked letters and digits, so "Teléfono Móvil" becomes "telefonomovil".
    /// </summary>
    private static string Norm(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var t = s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var ch in t)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
                sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes ""; for example, Truncar("abcdef", 3) returns "abc".
    /// </summary>
    private static string Truncar(string s, int n) => string.IsNullOrEmpty(s) || s.Length <= n ? s ?? "" : s[..n];
}
