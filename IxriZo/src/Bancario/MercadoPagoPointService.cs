using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using IxriZo.Core.Bancario;
using IxriZo.Helpers;

namespace IxriZo.Bancario
{
    /// <summary>
    /// Terminal Mercado Pago Point (TPV físico). API Orders v1.
    /// Inicia un cobro (Orden) en la terminal; el cliente paga ahí y se hace un polling
    /// del estado hasta aprobar o rechazar.
    ///
    /// Abandono: si se agota el tiempo de espera, NO se da por cancelado el cobro (MP puede
    /// seguir intentándolo en la terminal y aprobarlo después): se intenta la cancelación de la
    /// orden y se verifica el desenlace. Si no se logra confirmar, se devuelve un resultado
    /// no aprobado con código "SIN_CONFIRMAR".
    ///
    /// Reverso: la orden se toma de la caché del cobro, si no de TransaccionTerminalRepo.
    /// CodigoRespuesta del resultado: "REFUNDED" = devuelto en Mercado Pago; "SIN_CARGO" = la
    /// orden nunca se cobró (no hay nada que devolver).
    /// </summary>
    public sealed class MercadoPagoPointService : ITerminalBancaria
    {
        private readonly MercadoPagoPointConfig _cfg;
        private static readonly HttpClient _http = new();
        private const string EP_ORDERS = "/v1/orders";
        private const string EP_TERMINALS = "/terminals/v1/list";

        // Modo de operación de la terminal (solo Point lo necesita; ver PonerEnModoPdvAsync)
        private const string EP_TERMINALS_SETUP = "/terminals/v1/setup";

        // API Orders v1 de MP limita el tamaño de página a 50 (con 100 el servidor responde
        // invalid_request: "size<50"); se pide el máximo permitido.
        private const int MAX_TERMINALES = 50;

        // Polling del estado de la orden mientras el cliente paga en la terminal.
        private const int POLL_MS = 2500;

        // Verificación del desenlace cuando se abandonó el polling (timeout) o se canceló
        // y no se supo si se cobró: se consulta la orden unos cuantos segundos.
        private const int RESOLVER_INTENTOS = 5;
        private const int RESOLVER_POLL_MS = 2000;
        private const int RESOLVER_TOPE_SEG = 40;

        // Reintentos del reembolso cuando MP responde con un error transitorio: se reintenta con espera.
        private const int REEMBOLSO_INTENTOS = 3;
        private const int REEMBOLSO_ESPERA_MS = 3000;

        /// <summary>
        /// Correlación orden POS (ordenId) ↔ orden Mercado Pago (mp_order_id), registrada
        /// en cuanto Mercado Pago acepta el cobro y antes de cualquier espera.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _ordenMpPorOrdenPos =
            new(StringComparer.OrdinalIgnoreCase);

        public MercadoPagoPointService(MercadoPagoPointConfig? cfg = null)
        {
            _cfg = cfg ?? MercadoPagoPointConfig.Cargar();
        }

        public bool Habilitada => _cfg.EstaConfigurada;

        public async Task<(bool ok, string motivo)> ProbarConexionAsync(CancellationToken ct = default)
        {
            if (!Habilitada)
                return (false, "Faltan datos (Access Token o Terminal ID).");
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    _cfg.BaseUrl + EP_TERMINALS);
                req.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", _cfg.AccessToken);
                // Each request gets 30 s, linked to the caller's token.
                using var cts = Linked(ct, 30);
                using var resp = await _http.SendAsync(req, cts.Token);
                var body = await resp.Content.ReadAsStringAsync(cts.Token);

                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                    resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    return (false, $"Access Token rechazado por Mercado Pago (HTTP {(int)resp.StatusCode}).");

                if (!resp.IsSuccessStatusCode)
                    return (false, $"HTTP {(int)resp.StatusCode}: {Recorta(body)}");

                // The terminal id is found by a case-insensitive substring search of the raw
                // response, not by parsing it. Not finding it still counts as a working
                // connection, with a warning.
                return !string.IsNullOrEmpty(_cfg.TerminalId) &&
                       body.IndexOf(_cfg.TerminalId, StringComparison.OrdinalIgnoreCase) >= 0
                    ? (true, "Conexión OK: token válido y Terminal ID " + _cfg.TerminalId + " encontrado.")
                    : (true, "Conexión OK: token válido. ⚠ El Terminal ID " + _cfg.TerminalId +
                             " no apareció en la lista de terminales (verifíquelo).");
            }
            catch (TaskCanceledException)
            {
                return (false, "Tiempo de espera agotado con Mercado Pago.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public async Task<(bool ok, string motivo, IReadOnlyList<TerminalMp> terminales)>
            ListarTerminalesAsync(CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(_cfg.AccessToken))
                return (false, "Capture primero el Access Token.", Array.Empty<TerminalMp>());
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    _cfg.BaseUrl + EP_TERMINALS + "?limit=" + MAX_TERMINALES);
                req.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", _cfg.AccessToken);
                using var cts = Linked(ct, 30);
                using var resp = await _http.SendAsync(req, cts.Token);
                var body = await resp.Content.ReadAsStringAsync(cts.Token);

                if (!resp.IsSuccessStatusCode)
                    return (false, MercadoPagoOrden.MotivoLegible((int)resp.StatusCode, body),
                        Array.Empty<TerminalMp>());

                var lista = MercadoPagoTerminales.Leer(body);
                // When the account has more terminals than the page size of 50, the total and the
                // shown count differ. The message says how many are shown.
                string resumen = lista.Terminales.Count == 0
                    ? "La cuenta no tiene terminales Point compatibles. Vincule la terminal a esta cuenta desde la aplicación de Mercado Pago."
                    : lista.Total > lista.Terminales.Count
                        ? $"Se muestran {lista.Terminales.Count} de {lista.Total} terminales."
                        : $"{lista.Terminales.Count} terminal(es) en la cuenta.";
                return (true, resumen, lista.Terminales);
            }
            catch (OperationCanceledException)
            {
                return (false, "Tiempo de espera agotado con Mercado Pago.", Array.Empty<TerminalMp>());
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[MPPoint] listar terminales: " + ex.Message);
                return (false, "No hubo comunicación con Mercado Pago. Revise la conexión a internet.",
                    Array.Empty<TerminalMp>());
            }
        }

        /// <summary>
        /// Solo Point: pone en modo PDV la terminal indicada. Si la terminal está en su
        /// propio modo (integrado) las órdenes de la API se quedan en «at_terminal» y el
        /// pago no llega nunca. No existe API para escribir el ID de terminal: ese dato se
        /// captura en la terminal al activarla, y aquí se elige del listado.
        /// </summary>
        public async Task<(bool ok, string motivo)> PonerEnModoPdvAsync(string terminalId,
            CancellationToken ct = default)
        {
            terminalId = (terminalId ?? "").Trim();
            if (terminalId.Length == 0)
                return (false, "Elija primero la terminal.");
            if (string.IsNullOrWhiteSpace(_cfg.AccessToken))
                return (false, "Capture primero el Access Token.");
            try
            {
                using var req = new HttpRequestMessage(new HttpMethod("PATCH"),
                    _cfg.BaseUrl + EP_TERMINALS_SETUP);
                req.Content = new StringContent(
                    MercadoPagoTerminales.CuerpoModoPdv(terminalId),
                    Encoding.UTF8, "application/json");
                req.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", _cfg.AccessToken);
                using var cts = Linked(ct, 30);
                using var resp = await _http.SendAsync(req, cts.Token);
                var body = await resp.Content.ReadAsStringAsync(cts.Token);
                AppLogger.Info($"[MPPoint] modo PDV pedido para la terminal {terminalId}: HTTP {(int)resp.StatusCode}");

                if (!resp.IsSuccessStatusCode)
                    return (false, MercadoPagoTerminales.MotivoModoPdv((int)resp.StatusCode, body));

                // A success status alone is not enough. The response must show this terminal in
                // PDV mode.
                return MercadoPagoTerminales.QuedoEnPdv(body, terminalId)
                    ? (true, "La terminal " + terminalId + " quedó en modo PDV.")
                    : (false, "Mercado Pago contestó sin confirmar el modo PDV. " +
                              "Pulse «Buscar terminales» para ver cómo quedó.");
            }
            catch (OperationCanceledException)
            {
                return (false, "Tiempo de espera agotado con Mercado Pago. " +
                              "Pulse «Buscar terminales» para ver cómo quedó.");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[MPPoint] modo PDV: " + ex.Message);
                return (false, "No hubo comunicación con Mercado Pago. Revise la conexión a internet.");
            }
        }

        /// <summary>
        /// Cobrar = crear una Orden (POST /v1/orders) en la terminal con el monto exacto y
        /// hacer polling de su estado. 'type' de la transacción: "point" (tarjeta).
        /// Si no llega a confirmarse (timeout / cancelación abortada) intenta resolver el
        /// desenlace; si no se logra, devuelve SIN_CONFIRMAR (nunca «negado»).
        /// </summary>
        public async Task<ResultadoPago> CobrarTarjetaAsync(decimal monto, string orderId,
            CancellationToken ct = default)
        {
            if (!Habilitada)
                return ResultadoPago.Rechazo("Terminal Mercado Pago no configurada.", "ERR");
            if (monto <= 0)
                return ResultadoPago.Rechazo("Monto inválido.", "ERR");

            string mpOrderId;
            try
            {
                var payment = new Dictionary<string, object>
                {
                    ["amount"] = monto.ToString("0.00", CultureInfo.InvariantCulture),
                };
                // Con print_on_terminal=no_ticket la terminal no imprime el voucher.
                var point = new Dictionary<string, object>
                {
                    ["terminal_id"] = _cfg.TerminalId,
                };
                // The no_ticket option is only added when the config turns terminal printing off.
                // Otherwise the terminal's default applies.
                if (!_cfg.ImprimeEnTerminal)
                    point["print_on_terminal"] = "no_ticket";

                var orden = new Dictionary<string, object>
                {
                    ["type"] = "point",
                    ["external_reference"] = orderId,
                    ["description"] = "Venta IxriZo",
                    ["expiration_time"] = MercadoPagoOrden.ExpiracionIso(_cfg.TimeoutSeg),
                    ["transactions"] = new Dictionary<string, object>
                    {
                        ["payments"] = new[] { payment },
                    },
                    ["config"] = new Dictionary<string, object>
                    {
                        ["point"] = point,
                    },
                };
                string json = JsonSerializer.Serialize(orden);

                using var req = new HttpRequestMessage(HttpMethod.Post, _cfg.BaseUrl + EP_ORDERS);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                req.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", _cfg.AccessToken);
                // The POS order id is the idempotency key. Resending the same sale reuses the key
                // rather than creating a second charge for the same order.
                req.Headers.TryAddWithoutValidation("X-Idempotency-Key", orderId);
                using var cts = Linked(ct, 30);
                using var resp = await _http.SendAsync(req, cts.Token);
                var raw = await resp.Content.ReadAsStringAsync(cts.Token);

                if (!resp.IsSuccessStatusCode)
                    return NoAprobado("ORDER", "Mercado Pago no aceptó el cobro. " +
                        MercadoPagoOrden.MotivoLegible((int)resp.StatusCode, raw), monto,
                        orderId, "", raw);

                mpOrderId = MercadoPagoOrden.IdDe(raw);
                // A success status without an order id leaves nothing to poll or cancel. The
                // cashier is told to check the terminal by hand.
                if (string.IsNullOrEmpty(mpOrderId))
                    return NoAprobado("SIN_CONFIRMAR",
                        "Mercado Pago aceptó el cobro pero no devolvió su orden. " +
                        "Revise la terminal: si muestra el cobro, cancélelo en ella antes de reintentar.",
                        monto, orderId, "", raw);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[MPPoint] crear orden sin respuesta (orden POS " + orderId + "): " + ex.Message);
                return NoAprobado("SIN_CONFIRMAR",
                    "No hubo respuesta de Mercado Pago al enviar el cobro. " +
                    "Revise la terminal: si muestra el cobro, cancélelo en ella antes de reintentar.",
                    monto, orderId, "", "");
            }

            // De aquí en adelante el cobro EXISTE y el cliente puede estar pagando en la
            // terminal: ningún abandono (timeout del cajero) o cancelación puede rendirlo.
            _ordenMpPorOrdenPos[orderId] = mpOrderId; // correlación antes de cualquier espera
            // The correlation is recorded just above this line, before any wait. A reversal can
            // then find the Mercado Pago order even if the wait is abandoned or the caller
            // cancels.
            return await EsperarResultadoAsync(mpOrderId, monto, orderId, ct);
        }

        /// <summary>
        /// Consulta periódicamente el estado de la orden hasta tener un desenlace; si se
        /// agota el tiempo o se cancela la espera, intenta resolver el abandono.
        /// </summary>
        private async Task<ResultadoPago> EsperarResultadoAsync(string mpOrderId,
            decimal monto, string orderId, CancellationToken ct)
        {
            // This starts as ATerminal. If no poll ever gets a reply (for example, an immediate
            // cancel or a network outage), the abandonment path still tries to cancel the charge.
            EstadoOrdenMp ultimo = EstadoOrdenMp.EnCurso;
            DateTime fin = DateTime.UtcNow.AddSeconds(_cfg.TimeoutSeg);

            while (DateTime.UtcNow < fin && !ct.IsCancellationRequested)
            {
                try { await Task.Delay(POLL_MS, ct); }
                catch (OperationCanceledException) { break; }

                var (estado, raw) = await ConsultarAsync(mpOrderId, ct);
                // A failed query reports Desconocido. It does not overwrite the last known state,
                // so the abandonment decision uses the most recent real answer.
                if (estado != EstadoOrdenMp.Desconocido)
                    ultimo = estado;

                var r = Desenlace(estado, raw, monto, orderId, mpOrderId);
                if (r != null) return r;
            }

            // The loop ends for one of three reasons: the configured timeout ran out, the caller
            // cancelled, or a delay was interrupted. In each case the charge may still be live on
            // the terminal, so the result is never reported as declined here.
            return await ResolverAbandonoAsync(mpOrderId, monto, orderId, ultimo);
        }

        private async Task<ResultadoPago> ResolverAbandonoAsync(string mpOrderId, decimal monto,
            string orderId, EstadoOrdenMp ultimo)
        {
            // This uses its own 40-second limit, not the caller's token. A cashier who already
            // cancelled the wait still gets the cancel request and the follow-up checks. The limit
            // covers both the cancel request and all the queries.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(RESOLVER_TOPE_SEG));

            // Cobro vivo en la terminal: se intenta cancelar antes de liberar el POS.
            EstadoOrdenMp estado = ultimo;
            // Cancellation is only requested while the order was last seen at the terminal, or
            // never seen at all. Any other known state is left alone, and the loop below just
            // reads it.
            if (estado == EstadoOrdenMp.Desconocido || estado == EstadoOrdenMp.EnCurso)
                await PedirCancelacionAsync(mpOrderId, cts.Token);

            // At most 5 queries with 2 s between them, about 8 s of waiting plus request time. The
            // 40-second cap above can cut this short.
            for (int i = 0; i < RESOLVER_INTENTOS; i++)
            {
                var (estado2, raw) = await ConsultarAsync(mpOrderId, cts.Token);
                if (estado2 != EstadoOrdenMp.Desconocido)
                    estado = estado2;

                var r = Desenlace(estado2, raw, monto, orderId, mpOrderId);
                if (r != null)
                    return r;

                // A payment waiting for confirmation on the device will not resolve by polling.
                // The loop stops early and reports that the terminal needs attention.
                if (estado2 == EstadoOrdenMp.Pagada)
                    break; // la terminal pide confirmar el pago en el equipo

                try { await Task.Delay(RESOLVER_POLL_MS, cts.Token); }
                catch (OperationCanceledException) { break; }
            }

            AppLogger.Warn($"[MPPoint] cobro SIN CONFIRMAR: orden MP {mpOrderId} " +
                           $"(orden POS {orderId}) quedó en {estado}");
            return NoAprobado("SIN_CONFIRMAR", estado == EstadoOrdenMp.Pagada
                    ? "La terminal pide confirmar el pago en el equipo. " +
                      "Revise la terminal: si el cobro pasó, no lo repita."
                    : "No se confirmó si el cliente pagó: el cobro sigue en la terminal. " +
                      "Cancélelo en la terminal y verifique si se cobró antes de reintentar.",
                monto, orderId, mpOrderId, "");
        }

        /// <summary>Desenlace del cobro según el estado (mismo criterio en polling y resolución).</summary>
        private static ResultadoPago? Desenlace(EstadoOrdenMp estado, string raw,
            decimal monto, string orderId, string mpOrderId)
        {
            switch (MercadoPagoOrden.TrasAbandono(estado))
            {
                case DesenlaceAbandono.Cobrado:
                    return Mapear(raw, monto, orderId, mpOrderId, aprobado: true);

                case DesenlaceAbandono.Rechazado:
                    return Mapear(raw, monto, orderId, mpOrderId, aprobado: false);

                case DesenlaceAbandono.NoCobrado:
                    return estado == EstadoOrdenMp.Expirada
                        ? NoAprobado("EXPIRED", "El cobro caducó en la terminal sin pagarse. No se cobró.",
                            monto, orderId, mpOrderId, raw)
                        : NoAprobado("CANCELED",
                            estado == EstadoOrdenMp.Reembolsada
                                ? "El cobro se devolvió en Mercado Pago. El cliente no quedó cobrado."
                                : "Cobro cancelado. Mercado Pago confirma que no se cobró.",
                            monto, orderId, mpOrderId, raw);

                default:
                    // Todavía no se sabe el desenlace.
                    return null;
            }
        }

        /// <summary>
        /// Reverso de un cobro. La orden se lee de la caché del cobro, si no de TransaccionTerminalRepo.
        /// Si el cobro sigue vivo en la terminal se cancela; si ya se cobró se reembolsa
        /// (POST /v1/orders/{id}/refund). El refund es asíncrono: la orden pasa a
        /// «refund_requested» y luego a «refunded»; por eso, si no quedó confirmado, se espera
        /// a que termine y solo entonces se da por devuelto.
        /// Si la orden nunca se cobró no hay nada que devolver.
        /// </summary>
        public async Task<ResultadoPago> CancelarAsync(string orderId, CancellationToken ct = default)
        {
            if (!Habilitada)
                return ResultadoPago.Rechazo("Terminal Mercado Pago no configurada.", "ERR");

            string mpOrderId;
            try { mpOrderId = BuscarOrdenMp(orderId); }
            catch (Exception ex)
            {
                AppLogger.Error("[MPPoint] reverso: no se pudo leer la bitácora de la terminal (orden POS " + orderId + ")", ex);
                return NoAprobado("SIN_ORDEN",
                    "No se pudo consultar el registro de este cobro (sin conexión con la base). " +
                    "Reintente o devuélvalo desde el panel de Mercado Pago.",
                    0m, orderId, "", "");
            }
            if (string.IsNullOrEmpty(mpOrderId))
                return NoAprobado("SIN_ORDEN",
                    "No se encontró la orden de Mercado Pago de este cobro. " +
                    "Devuélvalo desde el panel de Mercado Pago.",
                    0m, orderId, "", "");

            // One 90-second limit covers the whole reversal: the initial query, the cancel
            // attempts, the refund retries and the refund confirmation.
            using var lim = Linked(ct, 90);

            // El estado manda: si el cobro sigue vivo en la terminal ESTO ES UNA
            // CANCELACIÓN, y nunca se devuelve un cobro vivo.
            var (estado, raw) = await ConsultarAsync(mpOrderId, lim.Token);

            // A live charge is cancelled first and then re-read. The switch below acts on the
            // updated state, so a charge that is still live is never refunded.
            if (MercadoPagoOrden.ParaReversar(estado) == AccionReverso.Cancelar)
            {
                await PedirCancelacionAsync(mpOrderId, lim.Token);
                // The loop stops as soon as the state no longer calls for cancelling, or after 5
                // tries.
                for (int i = 0;
                     i < RESOLVER_INTENTOS &&
                     MercadoPagoOrden.ParaReversar(estado) == AccionReverso.Cancelar;
                     i++)
                {
                    // The first query runs right after the cancel request, with no delay. Later
                    // queries wait 2 s each.
                    if (i > 0)
                    {
                        try { await Task.Delay(RESOLVER_POLL_MS, lim.Token); }
                        catch (OperationCanceledException) { break; }
                    }
                    var (e2, raw2) = await ConsultarAsync(mpOrderId, lim.Token);
                    // The raw body is updated together with the state, so messages and
                    // ReembolsoConfirmado read the same response that set the state.
                    if (e2 != EstadoOrdenMp.Desconocido) { estado = e2; raw = raw2; }
                }
            }

            // If the cancel never took effect, the state still says Cancelar, and the case below
            // reports it as unconfirmed.
            switch (MercadoPagoOrden.ParaReversar(estado))
            {
                case AccionReverso.NadaQueReversar:
                    return Reversado("SIN_CARGO",
                        "Mercado Pago confirma que este cobro no se hizo: no hay cargo que devolver.",
                        orderId, mpOrderId, raw);

                case AccionReverso.Reembolsar:
                    return await ReembolsarAsync(mpOrderId, orderId, lim.Token);

                case AccionReverso.YaReembolsada:
                    // Distinguir «devuelto de verdad» de «devolución pedida y MP la está
                    // procesando»: ya pedida, solo se averigua su estado (el refund ya está
                    // solicitado, nunca se repite).
                    return MercadoPagoOrden.ReembolsoConfirmado(raw)
                        ? Reversado("REFUNDED", "El cobro ya estaba devuelto en Mercado Pago.",
                            orderId, mpOrderId, raw)
                        : await ConfirmarReembolsoAsync(mpOrderId, orderId, raw, lim.Token);

                case AccionReverso.Cancelar:
                    return NoAprobado("SIN_CONFIRMAR",
                        "El cobro sigue en la terminal y no se dejó cancelar. Cancélelo en la terminal.",
                        0m, orderId, mpOrderId, raw);

                default: // aún no se puede ni cancelar ni devolver
                    return NoAprobado("SIN_CONFIRMAR", estado == EstadoOrdenMp.Pagada
                            ? "La terminal pide confirmar el pago en el equipo. " +
                              "Resuélvalo en la terminal y vuelva a intentar la cancelación."
                            : "No se pudo consultar el cobro en Mercado Pago. " +
                              "Reintente; si persiste, devuélvalo desde el panel de Mercado Pago.",
                        0m, orderId, mpOrderId, raw);
            }
        }

        /// <summary>
        /// POST /v1/orders/{order_id}/refund. Interpreta la respuesta (MercadoPagoOrden):
        /// • “ya devuelto” → REFUNDED;
        /// • devolución aceptada pero en proceso → Mercado Pago la procesa de forma
        ///   asíncrona; se espera a que termine de procesarse.
        /// • error transitorio → se reintenta tras una espera.
        /// Cualquier otra respuesta es un rechazo real y se lee en español.
        /// </summary>
        private async Task<ResultadoPago> ReembolsarAsync(string mpOrderId, string orderId, CancellationToken ct)
        {
            int http = 0;
            string raw = "";
            for (int intento = 1; intento <= REEMBOLSO_INTENTOS; intento++)
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{_cfg.BaseUrl}{EP_ORDERS}/{mpOrderId}/refund");
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.AccessToken);
                    // Clave única por solicitud: cada reintento lleva su propia clave.
                    req.Headers.TryAddWithoutValidation("X-Idempotency-Key",
                        $"{mpOrderId}-refund-{Guid.NewGuid():N}");
                    using var cts = Linked(ct, 30);
                    using var resp = await _http.SendAsync(req, cts.Token);
                    var body = await resp.Content.ReadAsStringAsync(cts.Token);
                    http = (int)resp.StatusCode;
                    raw = body;

                    switch (MercadoPagoOrden.ClasificarReembolso(http, body))
                    {
                        case RespuestaReembolso.YaDevuelto:
                            return Reversado("REFUNDED",
                                "El cobro ya estaba devuelto en Mercado Pago.",
                                orderId, mpOrderId, body);
                        case RespuestaReembolso.Devuelto:
                            return Reversado("REFUNDED", "Cobro devuelto en Mercado Pago.",
                                orderId, mpOrderId, body);
                        case RespuestaReembolso.Procesando:
                            // Aceptada y encolada: MP lo termina solo. No se reintenta la
                            // devolución; se averigua su estado.
                            AppLogger.Info($"[MPPoint] devolución aceptada y en proceso (orden MP " +
                                           $"{mpOrderId}, HTTP {http}): se consulta hasta «refunded».");
                            return await ConfirmarReembolsoAsync(mpOrderId, orderId, body, ct);
                        // The when clause only retries before the last attempt. A transient error
                        // on the third attempt falls through to default and is reported as a
                        // refund failure.
                        case RespuestaReembolso.Transitorio when intento < REEMBOLSO_INTENTOS:
                            // This break leaves only the switch, not the for loop. Execution
                            // continues to the wait below.
                            break; // reintentar en breve
                        default:
                            AppLogger.Warn($"[MPPoint] devolución NO aceptada (orden MP {mpOrderId}, " +
                                           $"HTTP {http}): {Recorta(body)}");
                            return NoAprobado("REFUND",
                                "No se devolvió el cobro. " + MercadoPagoOrden.MotivoLegible(http, body),
                                0m, orderId, mpOrderId, body);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("[MPPoint] devolución sin respuesta (orden MP " + mpOrderId + "): " + ex.Message);
                    return NoAprobado("SIN_CONFIRMAR",
                        "No hubo respuesta de Mercado Pago a la devolución. " +
                        "Vuelva a intentarla: si ya se hizo, el sistema lo detecta y no la repite.",
                        0m, orderId, mpOrderId, "");
                }

                // Error transitorio: se espera y se reintenta.
                try { await Task.Delay(REEMBOLSO_ESPERA_MS, ct); }
                catch (OperationCanceledException) { break; }
            }

            // This point is reached after the retries run out or the wait is cancelled. http and
            // raw hold the last response, or 0 and an empty string if none arrived.
            AppLogger.Warn($"[MPPoint] devolución NO aceptada (orden MP {mpOrderId}, " +
                           $"HTTP {http}): {Recorta(raw)}");
            return NoAprobado("REFUND",
                "No se devolvió el cobro. " + MercadoPagoOrden.MotivoLegible(http, raw),
                0m, orderId, mpOrderId, raw);
        }

        /// <summary>
        /// La devolución ya está pedida y Mercado Pago la procesa de forma asíncrona; se
        /// vuelve «refunded» unos segundos después. Se espera a que quede confirmada en vez
        /// de reportarla como no confirmada mientras MP la estaba devolviendo.
        /// </summary>
        private async Task<ResultadoPago> ConfirmarReembolsoAsync(string mpOrderId, string orderId,
            string rawDevolucion, CancellationToken ct)
        {
            string ultimo = rawDevolucion;
            for (int i = 0; i < RESOLVER_INTENTOS; i++)
            {
                // The first check also waits 2 s, since the refund was just accepted. Five checks
                // take about 10 s.
                try { await Task.Delay(RESOLVER_POLL_MS, ct); }
                catch (OperationCanceledException) { break; }

                var (estado, raw) = await ConsultarAsync(mpOrderId, ct);
                // Failed queries are skipped but still use up one of the 5 attempts.
                if (estado == EstadoOrdenMp.Desconocido)
                    continue;
                ultimo = raw;
                // Only a confirmed refund counts as returned. Any other state ends as
                // SIN_CONFIRMAR with the last body read.
                if (MercadoPagoOrden.ReembolsoConfirmado(raw))
                    return Reversado("REFUNDED", "Cobro devuelto en Mercado Pago.",
                        orderId, mpOrderId, raw);
            }

            AppLogger.Warn("[MPPoint] devolución sin confirmar (orden MP " + mpOrderId +
                           "): Mercado Pago la aceptó y no la ha terminado.");
            return NoAprobado("SIN_CONFIRMAR",
                "Mercado Pago aceptó la devolución, pero todavía la está procesando: el cobro no se da por devuelto. " +
                "Vuelva a intentar la cancelación en unos minutos; el sistema consultará en qué quedó y no la repetirá.",
                0m, orderId, mpOrderId, ultimo);
        }

        /// <summary>
        /// Point/API v1 no expone una operación REST para reimprimir el voucher de una orden
        /// de pago físico (la reimpresión es una función local de la terminal). No se finge un
        /// éxito de reimpresión: se reporta como rechazo.
        /// </summary>
        public Task<ResultadoPago> ReimprimirAsync(string orderId, CancellationToken ct = default)
            => Task.FromResult(ResultadoPago.Rechazo(
                "La terminal Mercado Pago reimprime el voucher localmente (pendiente en API v1).", "NA"));

        // ------------------------------------------------------------------ MP API

        private async Task<(EstadoOrdenMp estado, string raw)> ConsultarAsync(
            string mpOrderId, CancellationToken ct)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    _cfg.BaseUrl + EP_ORDERS + "/" + mpOrderId);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.AccessToken);
                using var cts = Linked(ct, 30);
                using var resp = await _http.SendAsync(req, cts.Token);
                var body = await resp.Content.ReadAsStringAsync(cts.Token);
                return resp.IsSuccessStatusCode
                    ? (MercadoPagoOrden.EstadoDe(body), body)
                    : (EstadoOrdenMp.Desconocido, "");
            }
            catch (Exception)
            {
                return (EstadoOrdenMp.Desconocido, "");
            }
        }

        /// <summary>
        /// Pide a MP cancelar una orden que aún no se ha cobrado. Los errores solo se registran.
        /// </summary>
        private async Task PedirCancelacionAsync(string mpOrderId, CancellationToken ct)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{_cfg.BaseUrl}{EP_ORDERS}/{mpOrderId}/cancel");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.AccessToken);
                req.Headers.TryAddWithoutValidation("X-Idempotency-Key",
                    $"{mpOrderId}-cancel-{Guid.NewGuid():N}");
                // Sin este header MercadoPago rechaza la cancelación de órdenes en "at_terminal"
                // con "cancelable_status": "Order status at_terminal is not cancelable without
                // x-allow-cancelable-status header".
                req.Headers.TryAddWithoutValidation("x-allow-cancelable-status", "at_terminal");
                // The cancel request gets 15 s, shorter than the 30 s used elsewhere. The response
                // status is only logged; callers re-read the order to see the result.
                using var cts = Linked(ct, 15);
                using var resp = await _http.SendAsync(req, cts.Token);
                AppLogger.Info($"[MPPoint] cancelación pedida para la orden MP {mpOrderId}: HTTP {(int)resp.StatusCode}");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[MPPoint] cancelación sin respuesta (orden MP " + mpOrderId + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Orden MP del reverso. Prioridad:
        ///   1) Caché en memoria (ordenId → mp_order_id) de la sesión donde ocurrió el cobro.
        ///   2) Registro de la transacción de terminal (TransaccionTerminalRepo), p.ej. tras
        ///      reiniciar el POS.
        ///
        /// Si la consulta de transacciones falla, se deja pasar la excepción al llamador
        /// para no reportar un falso «No se encontró la orden».
        /// </summary>
        private static string BuscarOrdenMp(string orderId)
        {
            // A blank POS order id returns an empty result without touching the cache or the
            // repository.
            if (string.IsNullOrWhiteSpace(orderId))
                return "";

            // The cache comes first. It is static, so it is shared by every instance in the
            // process, but it is lost when the POS restarts.
            if (_ordenMpPorOrdenPos.TryGetValue(orderId, out var desdeCache))
                return desdeCache;

            // Exceptions from this lookup are deliberately not caught, so the caller can tell "no
            // record" from "database unreachable".
            var tupla = TransaccionTerminalRepo.BuscarVentaPorReferencia(orderId, "MercadoPago");
            if (tupla is null)
                return "";

            // The order id is read from the stored response (Item2). If none can be read, Item1 is
            // used instead.
            var id = MercadoPagoOrden.IdDe(tupla.Value.Item2);
            return string.IsNullOrEmpty(id) ? tupla.Value.Item1 : id;
        }

        /// <summary>
        /// The result carries both the caller's cancellation and a per-call timeout in seconds. The
        /// caller must dispose it, which is why every use has using.
        /// </summary>
        private static CancellationTokenSource Linked(CancellationToken ct, int seg)
        {
            var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(seg));
            return cts;
        }

        private static ResultadoPago NoAprobado(string codigo, string mensaje, decimal monto,
            string orderId, string mpOrderId, string raw) => new()
        {
            Aprobado = false,
            CodigoRespuesta = codigo,
            Mensaje = mensaje,
            Monto = monto,
            OrderId = orderId,
            IdTransaccion = mpOrderId,
            RespuestaRaw = raw,
        };

        private static ResultadoPago Reversado(string codigo, string mensaje, string orderId,
            string mpOrderId, string raw) => new()
        {
            Aprobado = true,
            CodigoRespuesta = codigo,
            Mensaje = mensaje,
            Monto = 0m,
            OrderId = orderId,
            IdTransaccion = mpOrderId,
            RespuestaRaw = raw,
        };

        private static ResultadoPago Mapear(string raw, decimal monto, string orderId, string mpOrderId,
            bool aprobado)
        {
            try
            {
                // An empty body is parsed as "{}". Status and detail then come out empty instead
                // of throwing.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
                var root = doc.RootElement;
                string status = Str(root, "status").ToLowerInvariant();
                string detail = Str(root, "status_detail");

                var pago = MercadoPagoOrden.LeerPago(raw);
                // Importe realmente cobrado (incluye propina si se tecleó en la terminal).
                decimal cobrado = aprobado ? MercadoPagoOrden.ImporteCobrado(pago, monto) : monto;
                decimal propina = aprobado ? pago.Propina : 0m;

                return new ResultadoPago
                {
                    Aprobado = aprobado,
                    CodigoRespuesta = string.IsNullOrEmpty(detail) ? status : detail,
                    Mensaje = aprobado
                        ? (propina > 0m
                            ? "Pago aprobado por Mercado Pago, con propina de $" +
                              propina.ToString("N2", CultureInfo.InvariantCulture) + " tecleada en la terminal."
                            : "Pago aprobado por Mercado Pago.")
                        : $"Pago no aprobado (orden: {status}" +
                          (string.IsNullOrEmpty(pago.Estado) ? "" : $", pago: {pago.Estado}") + ").",
                    Monto = cobrado,
                    Propina = propina,
                    // MP no distingue MSI de crédito en Orders v1: no se marca como sin intereses.
                    Meses = aprobado && pago.Meses > 1 ? pago.Meses : 0,
                    MesesSinIntereses = false,
                    Operacion = pago.Operacion,
                    Autorizacion = pago.Autorizacion,
                    Ultimos4 = pago.Ultimos4,
                    Marca = pago.Marca,
                    TipoTarjeta = pago.TipoTarjeta,
                    Folio = pago.Id,
                    OrderId = orderId,
                    IdTransaccion = mpOrderId,
                    Voucher = "",
                    RespuestaRaw = raw,
                };
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[MPPoint] no se pudo leer el detalle del pago (orden MP " + mpOrderId + "): " + ex.Message);
                return new ResultadoPago
                {
                    Aprobado = aprobado,
                    CodigoRespuesta = aprobado ? "processed" : "failed",
                    Mensaje = aprobado ? "Pago aprobado por Mercado Pago." : "Pago no aprobado por Mercado Pago.",
                    Monto = monto,
                    OrderId = orderId,
                    IdTransaccion = mpOrderId,
                    RespuestaRaw = raw,
                };
            }
        }

        private static string Str(JsonElement e, string p)
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(p, out var v))
                return "";
            // Non-string values such as numbers or booleans are returned as their JSON text, so
            // reading a field never fails on its type.
            return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
        }

        /// <summary>
        /// Text is cut to 300 characters for logs and messages. A null or empty input gives an
        /// empty string.
        /// </summary>
        private static string Recorta(string? s)
            => string.IsNullOrEmpty(s) ? "" : (s.Length > 300 ? s[..300] : s);
    }
}
