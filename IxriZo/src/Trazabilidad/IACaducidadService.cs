/*
 * Recommends an action for each lot near or past expiry, asking Claude through Anthropic.SDK and
 * falling back to fixed local rules. RecomendarAsync keeps only lots flagged Critico, Proximo or
 * Caducado. It builds a pipe-separated prompt with ConstruirPrompt and sends it with a fixed
 * system prompt. LimpiarJson and Parsear then turn the reply into recommendations. Missing
 * configuration, an empty focus list, a timeout, any exception or an empty parse all lead to
 * GenerarLocal, so the caller always receives a result. TuvoIA is set to true only on the AI path.
 */
using System.Text;
using System.Text.Json;
using Anthropic.SDK;
using Anthropic.SDK.Messaging;
using Message = Anthropic.SDK.Messaging.Message; // System.Windows.Forms.Message también entra por los usings globales
using IxriZo.Config;
using IxriZo.Core.Inventario;

namespace IxriZo.Trazabilidad;

/// <summary>IA Claude para recomendar acciones sobre lotes por caducar.</summary>
public sealed class IACaducidadService
{
    private readonly string _apiKey;
    private readonly string _modelo;
    /// <summary>
    /// This also serves as the cut length for article names in ConstruirPrompt, not only as the lot
    /// cap.
    /// </summary>
    private const int MaxLotesEnviar = 40;
    private const int TimeoutSeg = 45;

    public IACaducidadService()
    {
        _apiKey = ZaltanexConfig.ClaudeApiKey;
        _modelo = ZaltanexConfig.ClaudeModelo;
    }

    /// <summary>
    /// Both a non-blank key and the global IA flag are required; either one missing sends every
    /// call to GenerarLocal.
    /// </summary>
    public bool EstaConfigurada =>
        !string.IsNullOrWhiteSpace(_apiKey) && ZaltanexConfig.IAActiva;

    public async Task<ResultadoCaducidadIA> RecomendarAsync(
        IReadOnlyList<LoteCaducidadDetalle> lotes,
        CancellationToken ct = default)
    {
        var foco = lotes
            .Where(l => l.Semaforo is SemaforoCaducidad.Critico or SemaforoCaducidad.Proximo or SemaforoCaducidad.Caducado)
            .ToList();

        // With no lots in focus, GenerarLocal returns no recommendations and a summary reading "0
        // lote(s)".
        if (!EstaConfigurada || foco.Count == 0)
            return GenerarLocal(foco);

        try
        {
            var prompt = ConstruirPrompt(foco);
            // The HttpClient gives up at 45 s, and the linked token below cancels at 50 s or
            // earlier if the caller's token fires.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeg) };
            using var cliente = new AnthropicClient(new APIAuthentication(_apiKey), http);
            var parametros = new MessageParameters
            {
                Model = string.IsNullOrWhiteSpace(_modelo) ? "claude-sonnet-5" : _modelo,
                MaxTokens = 2048,
                Stream = false,
                Temperature = 0m,
                System =
                [
                    new SystemMessage(SystemPrompt(), null)
                ],
                Messages =
                [
                    new Message(RoleType.User, prompt)
                ]
            };

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(50));
            var resp = await cliente.Messages.GetClaudeMessageAsync(parametros, cts.Token);
            var texto = resp.Message?.ToString() ?? string.Empty;
            var parseado = Parsear(texto);
            // A reply with no parsable array elements is treated as a failure rather than returned
            // empty.
            if (parseado.Recomendaciones.Count == 0)
                return GenerarLocal(foco);
            parseado.TuvoIA = true;
            return parseado;
        }
        catch (OperationCanceledException)
        {
            // A timeout or caller cancellation is not rethrown; it yields local recommendations
            // instead.
            return GenerarLocal(foco);
        }
        catch (Exception)
        {
            return GenerarLocal(foco);
        }
    }

    /// <summary>
    /// The JSON keys named here must match the property names read in Parsear.
    /// </summary>
    private static string SystemPrompt() =>
        """
        Usted es experto en gestión de perecederos para retail/farmacia en México (incluye COFEPRIS).
        Tarea: para cada LOTE por vencer, recomiende UNA acción para minimizar la pérdida.

        Reglas estrictas:
        1. Responda ÚNICAMENTE con JSON válido (array), sin Markdown, sin texto adicional.
        2. Formato exacto:
        [{"id_lote":1,"accion":"PROMOCION|TRASPASO|DEVOLUCION|VENDER_YA|MERMA","descuento_pct":0,"almacen_destino":"","justificacion":"...","perdida_estimada":0.0,"confianza":0.0}]
        3. accion: PROMOCION (rebaja para acelerar venta), TRASPASO (mover a almacén con más rotación),
           DEVOLUCION (regresar a proveedor si aplica), VENDER_YA (priorizar exhibición sin rebaja),
           MERMA (ya caducado o sin salida: dar de baja).
        4. descuento_pct entero 0–80; perdida_estimada en pesos (>=0); confianza 0.0–1.0.
        5. justificacion máx 100 caracteres, en español de México, formal e impersonal, de usted: sin tuteo ni expresiones coloquiales.
        6. NO invente existencias ni costos: use los dados.
        """;

    private static string ConstruirPrompt(IReadOnlyList<LoteCaducidadDetalle> lotes)
    {
        // Only the first 40 focus lots are sent, so the model never sees any lots beyond that.
        IReadOnlyList<LoteCaducidadDetalle> usados = lotes.Count > MaxLotesEnviar
            ? lotes.Take(MaxLotesEnviar).ToList()
            : lotes;

        var sb = new StringBuilder("LOTES POR VENCER (id|articulo|dias_restantes|cantidad|costo_unit|valor_en_riesgo|almacen|proveedor):\n");
        foreach (var l in usados)
        {
            sb.AppendLine(
                $"{l.IdLote}|{Truncar(l.Nombre, MaxLotesEnviar)}|{l.DiasRestantes}|{l.Cantidad:N2}|{l.Costo:N2}|{l.ValorEnRiesgo:N2}|{Truncar(l.Almacen,20)}|{Truncar(l.Proveedor,25)}");
        }
        sb.AppendLine("\nDevuelva el JSON array con una recomendación por cada lote listado.");
        return sb.ToString();
    }

    private ResultadoCaducidadIA Parsear(string? respuesta)
    {
        var salida = new ResultadoCaducidadIA();
        if (string.IsNullOrWhiteSpace(respuesta)) return salida;
        try
        {
            // Any JSON error, including a wrong value type such as a string id_lote, is swallowed
            // by the catch below. Elements added before the failure are kept, so a partial list
            // can be returned.
            var json = LimpiarJson(respuesta);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return salida;

            foreach (var el in doc.RootElement.EnumerateArray())
            {
                salida.Recomendaciones.Add(new RecomendacionCaducidadIA
                {
                    IdLote = el.TryGetProperty("id_lote", out var idl) ? idl.GetInt32() : 0,
                    Accion = el.TryGetProperty("accion", out var acc) ? acc.GetString() ?? "VENDER_YA" : "VENDER_YA",
                    DescuentoSugeridoPct = el.TryGetProperty("descuento_pct", out var dp) ? (decimal)dp.GetDouble() : 0,
                    AlmacenDestino = el.TryGetProperty("almacen_destino", out var ad) ? ad.GetString() ?? "" : "",
                    Justificacion = el.TryGetProperty("justificacion", out var just) ? just.GetString() ?? "" : "",
                    PerdidaEstimada = el.TryGetProperty("perdida_estimada", out var pe) ? (decimal)pe.GetDouble() : 0,
                    Confianza = el.TryGetProperty("confianza", out var conf) ? conf.GetDouble() : 0
                });
            }
        }
        catch (Exception)
        {
        }
        return salida;
    }

    private static string LimpiarJson(string s)
    {
        s = s.Trim();
        // For example, "```json\n[...]\n```" drops the opening fence line and the closing fence;
        // the bracket slice below then removes any text around the array.
        if (s.StartsWith("```"))
        {
            var ini = s.IndexOf('\n');
            var fin = s.LastIndexOf("```");
            if (ini >= 0 && fin > ini) s = s[(ini + 1)..fin].Trim();
        }
        int a = s.IndexOf('[');
        int b = s.LastIndexOf(']');
        if (a >= 0 && b > a) s = s[a..(b + 1)];
        return s;
    }

    /// <summary>Recomendaciones básicas sin IA.</summary>
    private static ResultadoCaducidadIA GenerarLocal(IReadOnlyList<LoteCaducidadDetalle> lotes)
    {
        var salida = new ResultadoCaducidadIA { TuvoIA = false };
        decimal total = 0;
        foreach (var l in lotes)
        {
            total += l.ValorEnRiesgo;
            // Only a Caducado result from this call gives MERMA. A lot whose Semaforo is Caducado
            // but which is classified otherwise, and is not Critico, ends in the 15 % branch.
            var nivel = LoteCaducado.Clasificar(l.DiasRestantes, 7, 30);
            var rec = new RecomendacionCaducidadIA
            {
                IdLote = l.IdLote,
                Confianza = 0.6
            };
            if (nivel == NivelCaducidad.Caducado)
            {
                rec.Accion = "MERMA";
                rec.PerdidaEstimada = l.ValorEnRiesgo;
                rec.Justificacion = "Caducado: dar de baja y registrar merma.";
            }
            else if (l.Semaforo == SemaforoCaducidad.Critico)
            {
                // When IdProveedor is null the action becomes VENDER_YA, yet the 40 % discount is
                // still set.
                rec.Accion = l.IdProveedor.HasValue ? "PROMOCION" : "VENDER_YA";
                rec.DescuentoSugeridoPct = 40m;
                // Example: a ValorEnRiesgo of 1,000.00 gives a loss of 400.00 here, or 150.00 in
                // the 15 % branch.
                rec.PerdidaEstimada = Math.Round(l.ValorEnRiesgo * 0.40m, 2);
                rec.Justificacion = "Vence muy pronto: rebaja agresiva para acelerar venta.";
            }
            else
            {
                rec.Accion = "PROMOCION";
                rec.DescuentoSugeridoPct = 15m;
                rec.PerdidaEstimada = Math.Round(l.ValorEnRiesgo * 0.15m, 2);
                rec.Justificacion = "Próximo a vencer: promoción moderada o traspaso a alta rotación.";
            }
            salida.Recomendaciones.Add(rec);
        }
        // The total counts the ValorEnRiesgo of every focus lot, whatever action it received.
        salida.ResumenEjecutivo =
            $"{lotes.Count} lote(s) en riesgo por ${total:N2}. " +
            "Sugerencias locales (sin IA): priorice promociones y mermas.";
        return salida;
    }

    private string? Sanitizar(string? m)
    {
        // Replaces every occurrence of the API key in a text with a placeholder, so the key does
        // not appear in the returned string.
        if (!string.IsNullOrEmpty(m) && !string.IsNullOrEmpty(_apiKey) && m.Contains(_apiKey))
            m = m.Replace(_apiKey, "[CLAVE_OCULTA]");
        return m;
    }

    /// <summary>
    /// Returns "" for null or empty input, otherwise the first n characters; for example,
    /// Truncar("Almacén Central Norte", 20) yields "Almacén Central Nort".
    /// </summary>
    private static string Truncar(string? s, int n) =>
        string.IsNullOrEmpty(s) ? "" : s.Length <= n ? s : s[..n];
}
