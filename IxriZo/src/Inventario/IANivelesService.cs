using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Anthropic.SDK;
using Anthropic.SDK.Messaging;
using Message = Anthropic.SDK.Messaging.Message; // System.Windows.Forms.Message también entra por los usings globales
using IxriZo.Config;

namespace IxriZo.Inventario
{
    /// <summary>Artículo que se lleva a la IA para proponer niveles.</summary>
    public sealed class ArticuloNivelInput
    {
        public int    IdArticulo  { get; set; }
        public string Nombre      { get; set; } = "";
        /// <summary>Venta diaria promedio de los últimos 90 días.</summary>
        public double ConsumoDiario { get; set; }
        /// <summary>Unidades vendidas en los últimos 90 días.</summary>
        public double Vendido90   { get; set; }
        /// <summary>Días distintos con venta (mide regularidad).</summary>
        public int    DiasConVenta{ get; set; }
        /// <summary>Lead time en días.</summary>
        public int    LeadTime    { get; set; }
        /// <summary>Existencia actual (referencia).</summary>
        public decimal Existencia { get; set; }
    }

    /// <summary>Sugerencia devuelta por la IA para un artículo.</summary>
    public sealed class SugerenciaNivel
    {
        public int    IdArticulo    { get; set; }
        public decimal MinSugerido  { get; set; }
        public decimal MaxSugerido  { get; set; }
        public string Justificacion { get; set; } = "";
        public double Confianza     { get; set; }
    }

    /// <summary>
    /// <para>
    /// Sugiere stock máximo y mínimo por artículo usando Claude (Anthropic). Solo se
    /// habilita si el administrador configura la API key (ZaltanexConfig.ClaudeApiKey)
    /// y activa la IA.
    /// </para>
    /// <para>
    /// La inferencia puede ser imprecisa o estar desactualizada, por eso la salida es
    /// SIEMPRE una sugerencia editable que el usuario aprueba antes de guardar — nunca
    /// se aplica automáticamente.
    /// </para>
    /// </summary>
    public sealed class IANivelesService
    {
        private readonly string _apiKey;
        private readonly string _modelo;
        private const int TimeoutSeg = 45;

        public IANivelesService()
        {
            _apiKey = ZaltanexConfig.ClaudeApiKey;
            _modelo = ZaltanexConfig.ClaudeModelo;
        }

        /// <summary>True si la IA está habilitada y configurada (ZaltanexConfig).</summary>
        public bool EstaConfigurada => !string.IsNullOrWhiteSpace(_apiKey) && ZaltanexConfig.IAActiva;

        /// <summary>
        /// Pide a Claude niveles min/max para los artículos dados. Si la IA no está
        /// disponible devuelve sugerencias locales conservadoras (consumo diario × lead
        /// time) marcadas como no-IA, para que el usuario siempre tenga algo editable.
        /// </summary>
        public async Task<(List<SugerenciaNivel> Sugerencias, bool DesdeIA)> SugerirAsync(
            IReadOnlyList<ArticuloNivelInput> items, CancellationToken ct = default)
        {
            // With no usable key, the AI disabled, or an empty list, the local formula is used and
            // DesdeIA comes back false.
            if (!EstaConfigurada || items.Count == 0)
                return (items.Select(Local).ToList(), false);

            try
            {
                string prompt = ConstruirPrompt(items);
                // The HTTP timeout is 45 s. The linked token adds a ceiling of 50 s on top of it
                // and still honours the caller's own cancellation.
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeg) })
                using (AnthropicClient cliente = new AnthropicClient(new APIAuthentication(_apiKey), http))
                {
                    MessageParameters parametros = new MessageParameters
                    {
                        Model = string.IsNullOrWhiteSpace(_modelo) ? "claude-sonnet-5" : _modelo,
                        MaxTokens = 8192,
                        Stream    = false,
                        Temperature = 0m,   // determinista: niveles estables entre corridas
                        System    = new List<SystemMessage>
                        {
                            new SystemMessage(SystemPrompt())
                        },
                        Messages  = new List<Message>
                        {
                            new Message(RoleType.User, prompt)
                        }
                    };

                    using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeg + 5));
                        MessageResponse respuesta = await cliente.Messages.GetClaudeMessageAsync(parametros, cts.Token);
                        List<SugerenciaNivel> parsed = Parsear(respuesta.Message.ToString() ?? "");
                        // ToDictionary throws if the model repeats an id. That goes to the general
                        // catch, and every article then gets the local suggestion.
                        Dictionary<int, SugerenciaNivel> porId = parsed.ToDictionary(s => s.IdArticulo, s => s);
                        // The result follows the order of items, one suggestion per article. An
                        // article the response does not cover gets the local formula.
                        List<SugerenciaNivel> final = items.Select(it =>
                            porId.TryGetValue(it.IdArticulo, out SugerenciaNivel s)
                                ? Sanear(s, it)
                                : Local(it)).ToList();
                        // DesdeIA is true as soon as the response parses any element, even if some
                        // articles fell back to the local formula.
                        return (final, parsed.Count > 0);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return (items.Select(Local).ToList(), false);
            }
            catch (Exception)
            {
                // Sin IA: el formulario lo avisa al usuario según el valor de aquí.
                return (items.Select(Local).ToList(), false);
            }
        }

        private static string SystemPrompt() =>
            "Usted es experto en gestión de inventarios (planeación de demanda) para retail/abarrote en México.\r\n" +
            "Tarea: sugerir el STOCK MÍNIMO (punto de reorden) y STOCK MÁXIMO por artículo.\r\n\r\n" +
            "Criterios:\r\n" +
            "- Stock mínimo ≈ consumo diario × lead time + stock de seguridad (mayor si la demanda es\r\n" +
            "  irregular: pocos días con venta sobre 90).\r\n" +
            "- Stock máximo ≈ stock mínimo + consumo de un ciclo de reabasto (≈ 2–4 semanas).\r\n" +
            "- Para demanda muy intermitente, niveles conservadores (no sobre-inventariar).\r\n\r\n" +
            "Reglas estrictas:\r\n" +
            "1. Responda ÚNICAMENTE con JSON válido (array), sin Markdown ni texto.\r\n" +
            "2. Formato: [{\"id_articulo\":1,\"stock_minimo\":5,\"stock_maximo\":20,\"justificacion\":\"...\",\"confianza\":0.0}]\r\n" +
            "3. Enteros >= 0; stock_maximo >= stock_minimo. justificacion máx 90 caracteres.\r\n" +
            "4. NO invente cifras de venta: use SOLO los datos dados.\r\n" +
            "5. La justificacion se redacta en español formal e impersonal, de usted: sin tuteo ni expresiones coloquiales.";

        private static string ConstruirPrompt(IReadOnlyList<ArticuloNivelInput> items)
        {
            StringBuilder sb = new StringBuilder("ARTICULOS (id|nombre|consumo_diario|vendido_90d|dias_con_venta|lead_time_dias|existencia):\n");
            // Only the first 60 articles go to the prompt. The rest get no AI suggestion and fall
            // back to the local formula.
            foreach (ArticuloNivelInput it in items.Take(60))
            {
                // N0 and N3 format with the current culture, so they can include thousands
                // separators.
                sb.AppendLine($"{it.IdArticulo}|{Truncar(it.Nombre, 40)}|{it.ConsumoDiario:N3}|{it.Vendido90:N0}|{it.DiasConVenta}|{it.LeadTime}|{it.Existencia:N0}");
            }
            sb.AppendLine("\nDevuelva el JSON array con stock_minimo y stock_maximo por cada id.");
            return sb.ToString();
        }

        private List<SugerenciaNivel> Parsear(string resp)
        {
            List<SugerenciaNivel> lista = new List<SugerenciaNivel>();
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(LimpiarArray(resp)))
                {
                    // A root that is not an array yields an empty list, which leads to a full
                    // fallback to local values.
                    if (doc.RootElement.ValueKind != JsonValueKind.Array) return lista;
                    foreach (JsonElement e in doc.RootElement.EnumerateArray())
                    {
                        lista.Add(new SugerenciaNivel
                        {
                            IdArticulo    = e.TryGetProperty("id_articulo",   out JsonElement a) ? a.GetInt32()  : 0,
                            MinSugerido   = e.TryGetProperty("stock_minimo",  out JsonElement m) ? (decimal)m.GetDouble() : 0m,
                            MaxSugerido   = e.TryGetProperty("stock_maximo",  out JsonElement x) ? (decimal)x.GetDouble() : 0m,
                            Justificacion = e.TryGetProperty("justificacion", out JsonElement j) ? j.GetString() ?? "" : "",
                            Confianza     = e.TryGetProperty("confianza",     out JsonElement c) ? c.GetDouble() : 0d
                        });
                    }
                }
            }
            catch (Exception) { /* respuesta inválida → los no parseados caen a local */ }
            return lista;
        }

        /// <summary>Garantiza mínimo ≥ 0 y máximo ≥ mínimo.</summary>
        private static SugerenciaNivel Sanear(SugerenciaNivel s, ArticuloNivelInput it)
        {
            // Math.Round rounds to even: a minimum of 2.5 becomes 2 and 3.5 becomes 4.
            decimal min = Math.Max(0m, Math.Round(s.MinSugerido));
            decimal max = Math.Max(min, Math.Round(s.MaxSugerido));
            // The id is taken from the input article, not from the response.
            return new SugerenciaNivel
            {
                IdArticulo    = it.IdArticulo,
                MinSugerido   = min,
                MaxSugerido   = max,
                Justificacion = s.Justificacion,
                Confianza     = s.Confianza
            };
        }

        /// <summary>Sugerencia local conservadora: consumo diario × lead time + seguridad.</summary>
        private static SugerenciaNivel Local(ArticuloNivelInput it)
        {
            // Without a daily average, sales over 90 days are used: 45 units gives 0.5 per day.
            // Seven days is assumed when there is no lead time.
            double consumo = it.ConsumoDiario > 0 ? it.ConsumoDiario
                           : (it.Vendido90 > 0 ? it.Vendido90 / 90.0 : 0.0);
            int lt = it.LeadTime > 0 ? it.LeadTime : 7;
            // Regularidad: menos días con venta sobre 90 → más colchón de seguridad.
            double pesoSeg = it.DiasConVenta >= 45 ? 0.5 : (it.DiasConVenta >= 15 ? 0.8 : 1.2);
            // Example: 2 per day, lead time 5 and 20 days with sales gives a weight of 0.8, so min
            // = ceil(2×5×1.8) = 18 and max = ceil(18 + 60) = 78.
            decimal min = (decimal)Math.Ceiling(consumo * lt * (1 + pesoSeg));
            decimal max = (decimal)Math.Ceiling((double)min + consumo * 30.0);   // ciclo de 30 días
            // An article with any sales in the 90 days never gets a minimum of 0.
            if (min < 1m && it.Vendido90 > 0) min = 1m;
            if (max < min) max = min;
            return new SugerenciaNivel
            {
                IdArticulo    = it.IdArticulo,
                MinSugerido   = min,
                MaxSugerido   = max,
                Confianza     = 0.6,
                Justificacion = $"Consumo {consumo:N2}/día × lead {lt}d + seguridad; ciclo 30 días."
            };
        }

        private static string LimpiarArray(string s)
        {
            s = (s ?? "").Trim();
            // This drops the opening fence line and the closing fence. The text between the first
            // '[' and the last ']' is then taken, so text around the array is ignored.
            if (s.StartsWith("```"))
            {
                int i = s.IndexOf('\n');
                int f = s.LastIndexOf("```");
                if (i >= 0 && f > i) s = s.Substring(i + 1, f - i - 1).Trim();
            }
            int ini = s.IndexOf('[');
            int fin = s.LastIndexOf(']');
            if (ini >= 0 && fin > ini) return s.Substring(ini, fin - ini + 1);
            return s;
        }

        /// <summary>Quita la API key de un mensaje de error antes de loguearlo.</summary>
        private string Sanitizar(string m)
        {
            // Returns the message unchanged when it is empty, when there is no key, or when the
            // key does not appear in it.
            if (string.IsNullOrEmpty(m) || string.IsNullOrEmpty(_apiKey) || !m.Contains(_apiKey))
                return m;
            return m.Replace(_apiKey, "[CLAVE_OCULTA]");
        }

        private static string Truncar(string s, int n) =>
            (!string.IsNullOrEmpty(s) && s.Length > n) ? s.Substring(0, n) : (s ?? "");
    }
}
