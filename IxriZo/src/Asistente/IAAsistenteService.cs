/*
 * Answers natural-language business questions with two calls to a language model through the
 * Anthropic SDK. A cheaper router call picks one tool from the query and action catalogs, and a
 * second streamed call drafts the answer from the real data that query returned. Actions are only
 * proposed back to the caller. Read queries pass a role-permission check that can produce a
 * pending supervisor authorization, which EjecutarAutorizadoAsync later resumes with the same tool
 * and parameters. ConsultarDirectoAsync and ResumenProactivoAsync reuse the catalog and drafting
 * path without the router. Each instance keeps a short history for the router, and outcomes are
 * written best-effort to an audit table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Anthropic.SDK;
using Anthropic.SDK.Common;
using Anthropic.SDK.Messaging;
using Message = Anthropic.SDK.Messaging.Message;
using IxriZo.Config;
using Microsoft.Data.SqlClient;

namespace IxriZo.Asistente
{
    public sealed class IAAsistenteService
    {
        /// <summary>
        /// Key and model names are read once in the constructor, so configuration changes made
        /// later are not seen by an existing instance.
        /// </summary>
        private readonly string _apiKey;
        private readonly string _modelo;
        private readonly string _modeloRouter;
        // Tiempo máximo de cada llamada HTTP a la IA.
        private const int TimeoutSeg = 40;
        // Al router solo se le mandan los últimos N mensajes del historial — suficiente para
        // "y el mes pasado", "y de ese cliente" o "el #2".
        private const int MaxHistorial = 8;
        /// <summary>
        /// Per-instance conversation memory fed to the router on each question; RegistrarTurno
        /// appends to it and LimpiarConversacion empties it.
        /// </summary>
        private readonly List<Message> _historial = new List<Message>();
        /// <summary>
        /// Static, so the tool list built by Tools() is shared by every instance and built only on
        /// the first router call.
        /// </summary>
        private static IList<Anthropic.SDK.Common.Tool> _tools;

        // Regla de tono que se aplica a TODOS los system prompts de Zaltanex, incluido el del router.
        // Centralizado aquí para no duplicar (y desincronizar) el texto en cada uno.
        internal const string RegistroFormal =
            "REGISTRO: responda SIEMPRE en español formal, tratando al usuario de «usted» " +
            "(«¿Desea…?», «Puede…», «su negocio», «Revíselo»), nunca de «tú», aunque el usuario " +
            "escriba de «tú». Sin expresiones coloquiales. Al hablar de sí misma, use la primera persona, " +
            "siempre de usted con el usuario («No encontré la factura», «¿En qué puedo ayudarle?», «Le debo avisar que…»).";

        /// <summary>
        /// Only copies configuration values; no client or connection is created here, each call
        /// builds its own.
        /// </summary>
        public IAAsistenteService()
        {
            _apiKey = ZaltanexConfig.ClaudeApiKey;
            _modelo = ZaltanexConfig.ClaudeModelo;           // redacción (Sonnet)
            _modeloRouter = ZaltanexConfig.ClaudeModeloRouter; // router de herramientas (Haiku, mucho más barato)
        }

        /// <summary>
        /// Both a non-blank key and the module switch are required; every entry point that calls
        /// the model through the router or the summary checks this first.
        /// </summary>
        public bool EstaConfigurada =>
            !string.IsNullOrWhiteSpace(_apiKey) && ZaltanexConfig.IAActiva;

        /// <summary>
        /// Only the history is cleared; the static tool list and any pending authorization held by
        /// the caller are untouched.
        /// </summary>
        public void LimpiarConversacion() => _historial.Clear();

        /// <summary>
        /// Pregunta en lenguaje natural. Tool-use CONDUCIDO POR EL MODELO: le pasamos TODAS las
        /// herramientas y es él quien elige cuál llamar y con qué parámetros, así entiende CUALQUIER
        /// modo de preguntar (no depende de palabras exactas como "vendí/ventas"). Sin herramienta
        /// que encaje → texto libre.
        /// </summary>
        public async Task<RespuestaAsistente> PreguntarAsync(
            string pregunta, Action<string> onToken = null, CancellationToken ct = default)
        {
            // Checked before the empty-question test, so an unconfigured system always gets the
            // configuration hint even for blank input.
            if (!EstaConfigurada)
                return new RespuestaAsistente { Texto = "Zaltanex requiere configurar la IA en Configuración del sistema → pestaña Módulos." };
            if (string.IsNullOrWhiteSpace(pregunta))
                return new RespuestaAsistente { Texto = "Escriba una pregunta." };

            // Declared outside the try so the general catch can audit which tool and parameters
            // were in play when the failure happened.
            string herramienta = "", parametrosJson = "";
            try
            {
                // The HttpClient timeout caps each single request at TimeoutSeg (40 s); the linked
                // source below adds a 45 s cap for the router step, including retries.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeg) };
                using var cliente = new AnthropicClient(new APIAuthentication(_apiKey), http);
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(45)); // tope total (reintentos de red incluidos)

                // The router sees the trimmed history plus the new question, which lets it resolve
                // follow-ups such as "y el mes pasado" against earlier turns; the history itself
                // is only updated after the response.
                var mensajes = new List<Message>(_historial) { new Message(RoleType.User, pregunta) };

                // Modelo CHICO para decidir QUÉ herramienta usar: clasificación estructurada con
                // toda la lista de herramientas. Luego, si sí se ejecutó una consulta, Sonnet redacta.
                var pars = new MessageParameters
                {
                    Model = ModeloRouter(),
                    MaxTokens = 700,
                    Stream = false,
                    Temperature = 0.0m,
                    PromptCaching = PromptCacheType.AutomaticToolsAndSystem,
                    System = new List<SystemMessage> { new SystemMessage(SystemPromptZaltanex()) },
                    Messages = mensajes,
                    Tools = Tools(),
                    ToolChoice = new ToolChoice { Type = ToolChoiceType.Auto }
                };

                // Temperature 0 keeps the tool choice repeatable for the same wording; Auto tool
                // choice lets the model answer in plain text when nothing fits, which is the
                // branch handled just below.
                MessageResponse resp = await cliente.Messages.GetClaudeMessageAsync(pars, cts.Token);
                // Only the first tool request is taken; any further tool uses in the same response
                // are ignored.
                ToolUseContent llamada = resp.Content?.OfType<ToolUseContent>().FirstOrDefault();

                // Respuesta de texto directo (no había herramienta que encaje).
                if (llamada == null)
                {
                    // TextoDe falls back to the response's Message text when no text blocks
                    // arrive, and the fixed greeting covers the case where both are empty.
                    string txt = TextoDe(resp);
                    if (string.IsNullOrWhiteSpace(txt))
                        txt = "¿En qué puedo ayudarle? Puedo consultar ventas, inventario, cobranza, compras y más.";
                    // A plain-text turn is stored with its full reply, while tool turns below
                    // store only a "[herramienta: …]" marker, so the router's memory holds
                    // decisions rather than drafted answers.
                    RegistrarTurno(pregunta, txt); Auditar(pregunta, "conversacion", "", "texto");
                    return new RespuestaAsistente { Texto = txt, Exito = true };
                }

                // A missing name becomes empty, which no catalog lookup matches, so it ends in the
                // "No reconozco" branch.
                herramienta = llamada.Name ?? "";
                var parametros = ExtraerParametros(llamada.Input);
                // Serialized only for auditing; the dictionary itself is what travels to the tool
                // or the proposed action.
                parametrosJson = System.Text.Json.JsonSerializer.Serialize(parametros);

                // The turn is recorded before the action, permission and catalog checks, so even
                // denied or unknown requests become context for the next question.
                RegistrarTurno(pregunta, $"[herramienta: {herramienta}]");

                // ¿Es una ACCIÓN (cobrar, crear)? → proponerla, NO ejecutarla.
                var accion = CatalogoAcciones.Buscar(herramienta);
                // Actions are looked up before queries, so a name present in both catalogs is
                // always treated as an action; the caller receives an AccionPropuesta and must run
                // it itself.
                if (accion != null)
                {
                    Auditar(pregunta, herramienta, parametrosJson, "accion propuesta");
                    return new RespuestaAsistente
                    {
                        Exito = true, Herramienta = herramienta,
                        Accion = new AccionPropuesta { Nombre = herramienta, Parametros = parametros, Descripcion = accion.Descripcion }
                    };
                }

                // Lectura → consultar + redactar. Visibilidad por permiso del rol de quien pregunta.
                var herr = CatalogoConsultas.Buscar(herramienta);
                // Reached when the router names a tool that is in neither catalog; the reply lists
                // the query descriptions so the user sees what can be asked.
                if (herr == null)
                {
                    Auditar(pregunta, herramienta, parametrosJson, "herramienta desconocida");
                    return new RespuestaAsistente { Texto = "No reconozco esa consulta. Puedo ayudarle con: " + ListaHerramientas() };
                }
                // The permission check happens after classification and before any query runs, so
                // a denied user never triggers the SQL behind the tool.
                if (!PuedeUsar(herr))
                {
                    Auditar(pregunta, herramienta, parametrosJson, "sin permiso " + herr.Permiso);
                    return SinPermiso(herr, parametros, pregunta);
                }

                // The router's client is reused for drafting, but the caller's token is passed
                // rather than the 45 s linked one; InterpretarAsync sets its own 40 s cap.
                return await ResponderAsync(cliente, pregunta, herr, parametros, parametrosJson, onToken, ct);
            }
            catch (OperationCanceledException) { return new RespuestaAsistente { Texto = "La consulta tardó demasiado. Intente de nuevo." }; }
            catch (Exception ex)
            {
                // Sanitizar removes any occurrence of the API key from the exception text before
                // it reaches the audit table.
                Auditar(pregunta, herramienta, parametrosJson, "error: " + Sanitizar(ex.Message));
                return new RespuestaAsistente
                {
                    Texto = FallaConFolio("No pude procesar la pregunta.", "Zaltanex.Preguntar", ex)
                };
            }
        }

        /// <summary>
        /// Ejecuta la consulta y redacta. <paramref name="cliente"/> es el cliente con el que se
        /// pidió la herramienta; si es <c>null</c> se crea uno nuevo (caso: la herramienta la pidió
        /// por código, o se reanuda la autorización desde otro mensaje).
        /// </summary>
        private async Task<RespuestaAsistente> ResponderAsync(
            AnthropicClient cliente, string pregunta, HerramientaConsulta herr,
            Dictionary<string, string> pars, string parametrosJson,
            Action<string> onToken, CancellationToken ct)
        {
            // Every query runs first and is audited immediately, so the audit row reflects the
            // data step even if drafting later fails or is skipped.
            var res = herr.Ejecutar(pars);
            Auditar(pregunta, herr.Nombre, parametrosJson, res.Error ?? (res.Literal ? "ok (literal)" : "ok"));
            // An exception inside the tool gets a support folio; a plain Error string is shown as
            // is, since it is expected to be readable already.
            if (res.Excepcion != null)
                return new RespuestaAsistente { Texto = FallaConFolio("No pude completar la consulta.", "Zaltanex." + herr.Nombre, res.Excepcion), Herramienta = herr.Nombre };
            if (res.Error != null)
                return new RespuestaAsistente { Texto = "No pude ejecutar la consulta: " + res.Error, Herramienta = herr.Nombre };

            // Si la herramienta marca su resultado como literal, se usa directo sin pasarlo por
            // la redacción de la IA (evita que invente causas, p. ej. para una venta en cero).
            if (res.Literal)
                return new RespuestaAsistente { Texto = res.Resumen, Detalle = res.Tabla.Rows.Count > 0 ? res.Tabla : null, Herramienta = herr.Nombre, Exito = true, Enlaces = res.Enlaces };

            // A null client means the call came from the authorized or direct paths, which have no
            // router client, so a short-lived one is built with the same 40 s request timeout.
            string texto;
            if (cliente != null)
            {
                texto = await InterpretarAsync(cliente, pregunta, res, onToken, ct);
            }
            else
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeg) };
                using var nuevo = new AnthropicClient(new APIAuthentication(_apiKey), http);
                texto = await InterpretarAsync(nuevo, pregunta, res, onToken, ct);
            }
            // If drafting returns nothing, for example because streaming failed before any token,
            // the tool's own Resumen is shown instead; the table is attached only when it has
            // rows.
            return new RespuestaAsistente
            {
                Texto = string.IsNullOrWhiteSpace(texto) ? res.Resumen : texto,
                Detalle = res.Tabla.Rows.Count > 0 ? res.Tabla : null,
                Herramienta = herr.Nombre, Exito = true, Enlaces = res.Enlaces
            };
        }

        /// <summary>¿Tiene el usuario permiso para esta consulta? Sin permiso declarado, siempre sí.</summary>
        private static bool PuedeUsar(HerramientaConsulta h)
            => string.IsNullOrWhiteSpace(h.Permiso) || IxriZo.Security.RoleGuard.HasPermission(h.Permiso);

        /// <summary>
        /// Respuesta para un usuario que no tiene el permiso. Si el permiso se puede autorizar con
        /// la clave de un supervisor, la pregunta queda pendiente para poder hacérsela una vez
        /// autorizada. Si no, se deja instrucción clara y NO se ejecutó nada.
        /// </summary>
        private static RespuestaAsistente SinPermiso(
            HerramientaConsulta h, Dictionary<string, string> pars, string pregunta)
        {
            // A null permission becomes empty so the description lookup and the message text never
            // receive null.
            var clave = h.Permiso ?? "";
            var descripcion = IxriZo.Security.RoleGuard.DescripcionDe(clave);
            // ParaQue describes what the user was trying to see; when the tool leaves it blank the
            // permission description is reused in the sentence.
            var queda = string.IsNullOrWhiteSpace(h.ParaQue) ? descripcion : h.ParaQue;
            string texto;
            if (h.PermisoDelegable)
                texto = $"Para {queda} hace falta el permiso «{descripcion}» ({clave}), el mismo que pide esa pantalla, y el usuario no lo tiene: " +
                        "no se consultó nada. Si un supervisor que sí lo tiene lo autoriza, la consulta se responde; la autorización se solicita con el enlace de abajo.";
            else
                texto = $"Para {queda} hace falta el permiso «{descripcion}» ({clave}), el mismo que pide su pantalla, y el usuario no lo tiene: " +
                        "no se consultó nada. Ese permiso no se autoriza con la clave de un supervisor; lo concede el administrador en Puestos y permisos.";

            // Exito is true because the denial is a handled, well-formed answer. Autorizacion is
            // filled only for delegable permissions, and its parameters are copied into a new
            // case-insensitive dictionary, so later edits to the original do not change what the
            // supervisor approves.
            return new RespuestaAsistente
            {
                Texto = texto,
                Herramienta = h.Nombre,
                Exito = true,
                Autorizacion = h.PermisoDelegable ? new AutorizacionPendiente
                {
                    Permiso = clave,
                    ParaQue = queda,
                    Herramienta = h.Nombre,
                    Pregunta = pregunta,
                    Parametros = new Dictionary<string, string>(pars, StringComparer.OrdinalIgnoreCase)
                } : null
            };
        }

        /// <summary>
        /// Reanuda una consulta autorizada por un supervisor: se ejecuta la MISMA herramienta con
        /// los MISMOS parámetros con que se pidió, PERO solo si la autorización es del permiso que
        /// pidió la pantalla — así no se amplía el alcance por nada distinto.
        /// </summary>
        public async Task<RespuestaAsistente> EjecutarAutorizadoAsync(
            AutorizacionPendiente a, Action<string> onToken = null, CancellationToken ct = default)
        {
            // The tool is looked up again by name, so the pending request carries only names and
            // parameters, never a tool object.
            var herr = CatalogoConsultas.Buscar(a.Herramienta);
            if (herr == null)
                return new RespuestaAsistente { Texto = "No reconozco esa consulta." };
            // The user's own permission is not checked here; the supervisor authorization replaces
            // it, but only for a delegable tool whose permission matches the one requested
            // (case-insensitive).
            if (!herr.PermisoDelegable || !string.Equals(herr.Permiso, a.Permiso, StringComparison.OrdinalIgnoreCase))
                return new RespuestaAsistente { Texto = "Esa consulta no se puede autorizar por supervisor." };

            try
            {
                var parsJson = System.Text.Json.JsonSerializer.Serialize(a.Parametros);
                // The marker appended to the question appears in both the audit row and the
                // drafting prompt, distinguishing supervisor-approved runs from normal ones.
                return await ResponderAsync(null, a.Pregunta + " [autorizado por supervisor]", herr, a.Parametros, parsJson, onToken, ct);
            }
            catch (OperationCanceledException) { return new RespuestaAsistente { Texto = "La consulta tardó demasiado. Intente de nuevo." }; }
            catch (Exception ex)
            {
                return new RespuestaAsistente
                {
                    Texto = FallaConFolio("No pude procesar la consulta autorizada.", "Zaltanex.Autorizado." + a.Herramienta, ex)
                };
            }
        }

        /// <summary>
        /// Ejecuta una consulta conocida en CÓDIGO (sin que la IA tenga que clasificarla). Reusa el
        /// camino de siempre para herramientas y permisos (SinPermiso, redacción, auditoría).
        /// </summary>
        public async Task<RespuestaAsistente> ConsultarDirectoAsync(
            string herramienta, Dictionary<string, string> pars,
            string descripcion, Action<string> onToken = null, CancellationToken ct = default)
        {
            // Skips the router entirely; the caller supplies the tool name, parameters and a
            // description that stands in for the user's question in audit and drafting.
            var herr = CatalogoConsultas.Buscar(herramienta);
            if (herr == null) return new RespuestaAsistente { Texto = "No reconozco esa consulta." };
            var parsJson = System.Text.Json.JsonSerializer.Serialize(pars);
            // The same permission gate as PreguntarAsync, so a direct call can also yield a
            // pending supervisor authorization.
            if (!PuedeUsar(herr))
            {
                Auditar(descripcion, herramienta, parsJson, "sin permiso " + herr.Permiso);
                return SinPermiso(herr, pars, descripcion);
            }
            try { return await ResponderAsync(null, descripcion, herr, pars, parsJson, onToken, ct); }
            catch (OperationCanceledException) { return new RespuestaAsistente { Texto = "La consulta tardó demasiado. Intente de nuevo." }; }
            catch (Exception ex)
            {
                return new RespuestaAsistente
                {
                    Texto = FallaConFolio("No pude procesar la consulta.", "Zaltanex.Directo." + herramienta, ex)
                };
            }
        }

        /// <summary>
        /// Mensaje FIJO (sin llamar a la IA) con el motivo legible de la falla y su folio. El motivo
        /// y el registro de la falla vienen de <see cref="IxriZo.Diagnostico.ErroresUi"/>.
        /// </summary>
        private static string FallaConFolio(string queNoSeLogro, string origen, Exception ex)
        {
            // ErroresUi.Registrar logs the failure and returns the folio; the readable reason
            // comes from the same class, so the user text needs no model call.
            string folio = IxriZo.Diagnostico.ErroresUi.Registrar(origen, ex, null);
            return $"{queNoSeLogro} {IxriZo.Diagnostico.ErroresUi.MotivoLegible(ex)} " +
                   $"Si el problema continúa, comunique a soporte el folio {folio}.";
        }

        /// <summary>
        /// Resumen DIARIO PROACTIVO. No depende de que el usuario pregunte: ejecuta un conjunto fijo
        /// de consultas RE-USANDO el mismo catálogo (no se duplican las queries SQL) y le pide a Claude
        /// que redacte el resumen, destacando anomalías y una sugerencia.
        /// </summary>
        public async Task<RespuestaAsistente> ResumenProactivoAsync(Action<string> onToken = null, CancellationToken ct = default)
        {
            // Queries run before any model call, and each one checks the user's permission inside
            // Bloque, so the summary never includes areas the user cannot see.
            if (!EstaConfigurada)
                return new RespuestaAsistente { Texto = "Zaltanex requiere configurar la IA en Configuración del sistema → pestaña Módulos." };
            var bloques = new List<string>();
            try
            {
                // The date comes from the system schedule clock, the same one the router prompt
                // uses for HOY, so all blocks agree on which day is today.
                var hoy = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
                Bloque("Ventas de hoy", "ResumenDelDia", new Dictionary<string, string> { ["fecha"] = Fmt(hoy) });
                Bloque("Ventas de ayer", "ResumenDelDia", new Dictionary<string, string> { ["fecha"] = Fmt(hoy.AddDays(-1)) });
                // The range from hoy−6 to hoy covers seven calendar days counting today, compared
                // by the tool against the previous period.
                Bloque("Semana vs previa", "ComparativoVentas", new Dictionary<string, string> { ["fechaInicio"] = Fmt(hoy.AddDays(-6)), ["fechaFin"] = Fmt(hoy) });
                Bloque("Por cobrar", "CuentasPorCobrar", new Dictionary<string, string>());
                Bloque("Inventario bajo", "InventarioBajo", new Dictionary<string, string>());
                Bloque("Caducidades 7d", "Caducidades", new Dictionary<string, string> { ["dias"] = "7" });

                // When every block was skipped the model still receives a placeholder, and the
                // prompt tells it to omit areas without data.
                string datos = bloques.Count > 0 ? string.Join("\n", bloques) : "(sin datos suficientes)";
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeg) };
                using var cliente = new AnthropicClient(new APIAuthentication(_apiKey), http);
                var pars = new MessageParameters
                {
                    Model = Modelo(), MaxTokens = 500, Stream = true, Temperature = 0.3m,
                    System = new List<SystemMessage> { new SystemMessage(SystemPromptResumen()) },
                    Messages = new List<Message> { new Message(RoleType.User,
                        $"Datos reales del negocio (HOY {hoy:dd/MM/yyyy}):\n{datos}\n\nRedacte el resumen del día.") }
                };
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(45));
                var sb = new StringBuilder();
                // Tokens are forwarded to onToken as they arrive, so the caller may show partial
                // text before this method returns.
                await foreach (var tk in cliente.Messages.StreamClaudeMessageAsync(pars, cts.Token))
                {
                    string t = tk?.Delta?.Text ?? "";
                    if (t.Length > 0) { sb.Append(t); onToken?.Invoke(t); }
                }
                Auditar("[resumen del día]", "ResumenProactivo", "", "ok");
                var final = sb.ToString().Trim();
                // If the model produced nothing, the raw block lines are returned so the user
                // still sees the figures.
                return new RespuestaAsistente { Texto = string.IsNullOrWhiteSpace(final) ? datos : final, Exito = true, Herramienta = "ResumenProactivo" };
            }
            catch (OperationCanceledException) { return new RespuestaAsistente { Texto = "El resumen tardó demasiado. Intente de nuevo." }; }
            catch (Exception) { return new RespuestaAsistente { Texto = "No pude generar el resumen." }; }

            // Ejecuta una consulta del catálogo (respetando permiso) y agrega un bloque con su síntesis.
            void Bloque(string titulo, string herramienta, Dictionary<string, string> pars)
            {
                // Failures are isolated per area: a missing tool, lacking permission, an Error
                // result or an exception each just drops that one block.
                try
                {
                    var h = CatalogoConsultas.Buscar(herramienta);
                    if (h == null || !PuedeUsar(h)) return;
                    var r = h.Ejecutar(pars);
                    // Sintesis is preferred over Resumen, and a block is added only when the
                    // result has no error and non-blank text.
                    string s = r?.Sintesis ?? r?.Resumen ?? "";
                    if (r?.Error == null && !string.IsNullOrWhiteSpace(s))
                        bloques.Add($"[{titulo}] {s}");
                }
                catch { /* un área que falla no tumba el resumen */ }
            }
        }
        /// <summary>
        /// Invariant culture keeps the yyyy-MM-dd form regardless of machine locale, matching the
        /// date format the router prompt asks the model to use.
        /// </summary>
        private static string Fmt(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // ---------- helpers ----------

        private static string TextoDe(MessageResponse resp)
        {
            // Concatenates every non-empty text block in order, so text split across several
            // content blocks is kept whole.
            var sb = new StringBuilder();
            if (resp?.Content != null)
                foreach (var c in resp.Content)
                    if (c is TextContent tc && !string.IsNullOrEmpty(tc.Text)) sb.Append(tc.Text);
            string txt = sb.ToString().Trim();
            if (!string.IsNullOrEmpty(txt)) return txt;
            return (resp?.Message?.ToString() ?? "").Trim();
        }

        /// <summary>El SDK entrega los argumentos del tool en un JsonElement; se convierten a texto.</summary>
        private static Dictionary<string, string> ExtraerParametros(object input)
        {
            // Case-insensitive keys let tools read "Fecha" or "fecha" alike; a duplicated key
            // keeps its last value because the indexer overwrites.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string json = input?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(json)) return d;
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return d;
                // Strings are stored unquoted, other kinds as their JSON text, e.g. {"dias":7}
                // gives "7" and a nested object keeps its JSON form.
                foreach (var p in doc.RootElement.EnumerateObject())
                    d[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString();
            }
            catch { /* parámetros inválidos → vacío */ }
            return d;
        }

        // El router clasifica con TODO el catálogo (consultas + acciones). La lista se arma una sola vez.
        private static IList<Anthropic.SDK.Common.Tool> Tools()
        {
            // Built once for the process; query tools come first, then actions, and the list is
            // the same on every call, which keeps the cached tools section of the router prompt
            // stable.
            if (_tools != null) return _tools;
            var list = new List<Anthropic.SDK.Common.Tool>();
            foreach (var h in CatalogoConsultas.Herramientas)
                list.Add(new Anthropic.SDK.Common.Tool(new Function(h.Nombre, h.Descripcion, EsquemaParametros(h.Parametros))));
            foreach (var a in CatalogoAcciones.Acciones)
                list.Add(new Anthropic.SDK.Common.Tool(new Function(a.Nombre, a.Descripcion, EsquemaParametros(a.Parametros))));
            return _tools = list;
        }

        /// <summary>
        /// Builds a JSON Schema object by hand. Example: one required "fecha"-type parameter named
        /// desde gives
        /// {"type":"object","properties":{"desde":{"type":"string","format":"date","description":"…"}},"required":["desde"]}.
        /// </summary>
        private static string EsquemaParametros(List<ParametroHerramienta> ps)
        {
            var props = new StringBuilder();
            var required = new List<string>();
            for (int i = 0; i < ps.Count; i++)
            {
                var p = ps[i];
                // Only "entero" maps to integer; every other type, including "fecha", is a string,
                // and fecha just adds the date format.
                string tipo = p.Tipo == "entero" ? "integer" : "string";
                if (props.Length > 0) props.Append(',');
                props.Append('"').Append(p.Nombre).Append("\":{\"type\":\"").Append(tipo).Append('"');
                if (p.Tipo == "fecha") props.Append(",\"format\":\"date\"");
                // Descriptions go through JsonSerializer so quotes and accents are escaped, and
                // null becomes an empty description.
                props.Append(",\"description\":").Append(JsonSerializer.Serialize(p.Descripcion ?? "")).Append('}');
                if (p.Requerido) required.Add(JsonSerializer.Serialize(p.Nombre));
            }
            return "{\"type\":\"object\",\"properties\":{" + props + "},\"required\":[" + string.Join(",", required) + "]}";
        }

        /// <summary>
        /// Falls back to a fixed model identifier when the configured drafting model is blank.
        /// </summary>
        private string Modelo() => string.IsNullOrWhiteSpace(_modelo) ? "claude-sonnet-5" : _modelo;
        /// <summary>Modelo para el router (clasificar qué herramienta/parámetros toca). Por defecto Haiku — mucho más barato.</summary>
        private string ModeloRouter() => string.IsNullOrWhiteSpace(_modeloRouter) ? "claude-haiku-4-5" : _modeloRouter;

        /// <summary>
        /// Rebuilt on every question, so the HOY line reflects the current date and relative
        /// expressions like "ayer" resolve against it.
        /// </summary>
        private static string SystemPromptZaltanex() =>
            "Usted es \"Zaltanex\", la asistente del negocio de un POS/ERP mexicano, y ayuda al dueño con datos REALES de su sistema.\n" +
            "- " + RegistroFormal + "\n" +
            "- Si el usuario PIDE información o una acción, LLAME a la herramienta adecuada del catálogo con sus parámetros. NUNCA invente cifras.\n" +
            "- Use el HISTORIAL para resolver referencias (\"y el mes pasado\", \"y de ese cliente\", \"el #2\").\n" +
            "- Fechas como YYYY-MM-DD; resuelva las expresiones relativas con la fecha de HOY.\n" +
            "- No agregue parámetros que la herramienta no defina.\n" +
            "- Si el usuario solo saluda o conversa (p. ej. \"Hola Zaltanex\"), responda breve, con cortesía y en español, y ofrezca ayuda, SIN llamar herramienta.\n" +
            "- Si no hay herramienta para lo que se pide, dígalo con claridad y sugiera lo que sí se puede consultar.\n" +
            "- Usted también sabe CÓMO SE USA el sistema: para preguntas de procedimiento (\"cómo doy de alta un artículo\", \"cómo hago el corte\", \"por qué no me deja\", \"dónde veo lo que me deben\") use la herramienta ComoSeHace y conteste con los pasos y la RUTA DE MENÚ. Cite solo lo que la herramienta devuelva.\n" +
            "- Para preguntas sobre UNA factura concreta (\"qué pasó con la factura A 846\", \"por qué no aparece para complemento de pago\", \"por qué no la puedo timbrar\") use ExplicarFactura con la serie y el folio TAL COMO los escribió el usuario (o su UUID).\n" +
            "- Si ComoSeHace indica que algo NO SE PUEDE EXPLICAR AL USUARIO por falta de permiso: NO describa el procedimiento ni lo deduzca. Indíquele qué permiso le falta y que puede pedir la autorización de un supervisor desde la ayuda con F1 (o, si no es delegable, que se lo pida al administrador).\n" +
            "HOY: " + IxriZo.Configuracion.HorarioSistema.Ahora().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>Prompt de la 2ª llamada: explicar los datos YA obtenidos.</summary>
        private static string SystemPromptAnalisis() =>
            "Usted es \"Zaltanex\", analista de negocio de un POS/ERP mexicano. Recibe la pregunta del usuario y los\r\n" +
            "DATOS REALES ya consultados en su base de datos. Redacte la respuesta en español, clara y\r\n" +
            "breve (2 a 4 frases).\r\n" +
            "\r\n" +
            "Reglas:\r\n" +
            "- " + RegistroFormal + "\r\n" +
            "- Use ÚNICAMENTE los datos proporcionados. NUNCA invente ni estime cifras que no estén.\r\n" +
            "- Dé primero el dato principal que responde la pregunta y, si aplica, una observación o\r\n" +
            "  recomendación útil (tendencia, foco de atención, riesgo).\r\n" +
            "- Tono profesional y directo. Sin Markdown, sin listas largas, sin repetir la tabla completa.";

        /// <summary>Prompt del resumen diario proactivo.</summary>
        private static string SystemPromptResumen() =>
            "Usted es \"Zaltanex\", asistente de negocio de un POS/ERP mexicano. Con los DATOS REALES de varias áreas\r\n" +
            "(ventas de hoy y ayer, comparativo semanal, cuentas por cobrar, inventario bajo y caducidades),\r\n" +
            "redacte un RESUMEN del día para el dueño, en español.\r\n" +
            "\r\n" +
            "Reglas:\r\n" +
            "- " + RegistroFormal + "\r\n" +
            "- Use ÚNICAMENTE los datos dados. NUNCA invente ni estime cifras que no estén.\r\n" +
            "- Empiece con un saludo breve y formal (\"Buen día\"). Luego 4 a 6 viñetas cortas con lo importante:\r\n" +
            "  ventas del día y su tendencia, dinero por cobrar y focos de atención (stock bajo, caducidades).\r\n" +
            "- Resalte ANOMALÍAS o riesgos (caída de ventas vs ayer/semana previa, mucho por cobrar,\r\n" +
            "  caducidades con valor alto). Si un área no trae datos, omítala sin inventar.\r\n" +
            "- Cierre con UNA sugerencia accionable. Tono cordial, formal y directo. Sin encabezados Markdown.";

        /// <summary>
        /// 2ª llamada (sin tools): Claude recibe la pregunta original + los DATOS REALES ya
        /// obtenidos y la redacta en español. Si falla, se devuelve lo que se haya recibido.
        /// </summary>
        private async Task<string> InterpretarAsync(AnthropicClient cliente, string pregunta, ResultadoConsulta res,
                                                    Action<string> onToken, CancellationToken ct)
        {
            // Created outside the try so the catch can return whatever text streamed in before a
            // failure.
            var sb = new StringBuilder();
            try
            {
                // The model receives the tool's Resumen plus at most 15 table rows, which bounds
                // prompt size for large results.
                string tablaTxt = (string.IsNullOrWhiteSpace(res.Resumen) ? "" : res.Resumen + "\n") + TablaACompacto(res.Tabla, 15);
                var pars = new MessageParameters
                {
                    Model = Modelo(), MaxTokens = 350, Stream = true, Temperature = 0.2m,
                    System = new List<SystemMessage> { new SystemMessage(SystemPromptAnalisis()) },
                    Messages = new List<Message>
                    {
                        new Message(RoleType.User,
                            $"Pregunta del usuario: {pregunta}\n\nDatos reales obtenidos:\n{tablaTxt}\n\nResponda al usuario.")
                    }
                };
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Its own 40 s cap, linked to the caller's token, limits the drafting stream
                // independently of the router's budget.
                cts.CancelAfter(TimeSpan.FromSeconds(40));
                await foreach (var tk in cliente.Messages.StreamClaudeMessageAsync(pars, cts.Token))
                {
                    string txt = tk?.Delta?.Text ?? "";
                    if (txt.Length > 0) { sb.Append(txt); onToken?.Invoke(txt); }
                }
                return sb.ToString().Trim();
            }
            catch { return sb.ToString().Trim(); }
        }

        /// <summary>
        /// Produces a pipe-separated header plus rows. Example: 20 rows with maxFilas 15 prints 15
        /// rows and then "... (+5 fila[s] más)"; each cell is cut to 40 characters.
        /// </summary>
        private static string TablaACompacto(DataTable t, int maxFilas)
        {
            // A null table, or one with no columns or rows, becomes the literal "(sin filas)" so
            // the prompt never shows an empty data section.
            if (t == null || t.Columns.Count == 0 || t.Rows.Count == 0) return "(sin filas)";
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(" | ", t.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            int n = Math.Min(maxFilas, t.Rows.Count);
            for (int i = 0; i < n; i++)
                sb.AppendLine(string.Join(" | ", t.Columns.Cast<DataColumn>().Select(c => Recortar(t.Rows[i][c]?.ToString() ?? "", 40))));
            if (t.Rows.Count > n) sb.AppendLine($"... (+{t.Rows.Count - n} fila[s] más)");
            return sb.ToString();
        }

        /// <summary>
        /// A 45-character value becomes its first 40 characters plus "…", 41 characters in all.
        /// </summary>
        private static string Recortar(string s, int n) => s.Length > n ? s.Substring(0, n) + "…" : s;

        /// <summary>
        /// Always adds a user/assistant pair, then drops from the front until at most MaxHistorial
        /// (8) messages remain. After a fifth turn the count is 10 and the two oldest are removed,
        /// so the list keeps whole pairs and starts with a user message.
        /// </summary>
        private void RegistrarTurno(string pregunta, string decisionJson)
        {
            _historial.Add(new Message(RoleType.User, pregunta));
            _historial.Add(new Message(RoleType.Assistant,
                string.IsNullOrWhiteSpace(decisionJson) ? "{\"herramienta\":\"ninguna\"}" : decisionJson));
            while (_historial.Count > MaxHistorial) _historial.RemoveAt(0);
        }

        /// <summary>
        /// Used for the unknown-tool reply; trailing periods are trimmed so the "; " separators
        /// read cleanly.
        /// </summary>
        private static string ListaHerramientas() =>
            string.Join("; ", CatalogoConsultas.Herramientas.Select(h => h.Descripcion.TrimEnd('.')));

        /// <summary>
        /// Best-effort: schema creation, connection or insert failures are all swallowed, so
        /// auditing never changes the answer the user receives.
        /// </summary>
        private static void Auditar(string pregunta, string herramienta, string parametros, string resultado)
        {
            try
            {
                // Runs before each insert, so the audit table is ensured to exist even on first
                // use.
                AsistenteSchemaHelper.AsegurarEsquema();
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("Auditar", "Asistente/IAAsistenteService.cs");
                using var cmd = new SqlCommand(
                    "INSERT INTO dbo.AsistenteAuditoria (Pregunta, Herramienta, Parametros, Resultado, Usuario) VALUES (@p,@h,@par,@r,@u)", cn);
                // Text values are cut to 500 characters; Trunc turns null into empty, and a
                // missing current user is stored as DBNull.
                cmd.Parameters.AddWithValue("@p", Trunc(pregunta, 500));
                cmd.Parameters.AddWithValue("@h", (object)herramienta ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@par", (object)Trunc(parametros, 500) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@r", Trunc(resultado, 500));
                cmd.Parameters.AddWithValue("@u", (object)Program.UsuarioActual?.Usuario ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            catch (Exception) { /* best-effort */ }
        }

        /// <summary>
        /// Returns the message unchanged when it or the key is empty, or when the key does not
        /// appear; otherwise every occurrence of the key is replaced.
        /// </summary>
        private string Sanitizar(string m) =>
            (string.IsNullOrEmpty(m) || string.IsNullOrEmpty(_apiKey) || !m.Contains(_apiKey)) ? m : m.Replace(_apiKey, "[CLAVE_OCULTA]");

        /// <summary>
        /// Never returns null: null becomes empty, and only strings longer than n are cut, to
        /// exactly n characters.
        /// </summary>
        private static string Trunc(string s, int n) => (!string.IsNullOrEmpty(s) && s.Length > n) ? s.Substring(0, n) : (s ?? "");
    }
}
