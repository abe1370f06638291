using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxriZo.Core.Lanvevik;
using IxriZo.Helpers;

namespace IxriZo.Lanvevik
{
    /// <summary>
    /// Resumen de un cargo u operación, tal como lo regresa el API.
    /// </summary>
    /// <param name="ChargeId">Identificador del cargo.</param>
    /// <param name="TotalAmount">Monto total del cargo.</param>
    /// <param name="TotalRefunded">Lo que ya se devolvió de ese cargo.</param>
    /// <param name="EsRefundable">Indica si un cargo válido todavía se puede devolver.</param>
    /// <param name="Estatus">Estatus declarado por el API.</param>
    /// <param name="Referencia">Referencia opcional informada en el cargo.</param>
    /// <param name="Resultado">Clasificación amigable de la operación.</param>
    /// <param name="Raw">Cuerpo original de la respuesta, útil para diagnóstico.</param>
    public sealed record LanvevikCargoDetalle(
        string ChargeId,
        decimal TotalAmount,
        decimal TotalRefunded,
        bool EsRefundable,
        string Estatus,
        string Referencia,
        LanvevikClasificacion Resultado,
        string Raw);

    /// <summary>
    /// Servicio del lado POS contra el API REST de Lanvevik Mivimex. Solo llama HTTPS
    /// SALIENTE y nunca almacena credenciales del socio ni el PIN.
    /// </summary>
    public sealed class LanvevikService
    {
        /// <summary>
        /// One shared client for every instance; the five-minute pooled lifetime makes connections
        /// reopen periodically so DNS changes are picked up without recreating the client.
        /// </summary>
        private static readonly HttpClient _http = new(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        });

        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading; the anonymous bodies
        /// here already use lowercase member names, so the wire names match either way.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

        private const string EP_BALANCE = "/cards/balance";
        private const string EP_CHARGES = "/charges";
        private const string EP_CARDS = "/cards";

        private readonly LanvevikConfig _cfg;

        public LanvevikService(LanvevikConfig? cfg = null)
        {
            _cfg = cfg ?? LanvevikConfig.Cargar();
        }

        /// <summary>Configuración efectiva que está usando el servicio.</summary>
        public LanvevikConfig Config => _cfg;

        /// <summary>
        /// Indica si el servicio tiene configuración mínima para operar.
        /// </summary>
        public bool Habilitada => _cfg.EstaConfigurada;

        // ---------------------------------------------------------------
        // Saldo. POST {base}/cards/balance   Authorization: Bearer <API KEY>
        // { "socio": "<Número de socio>", "pin": "<PIN del socio>" }
        // Es el ÚNICO endpoint que pide dos datos (socio + PIN); los demás
        // sólo usan el API KEY.
        // ---------------------------------------------------------------
        /// <summary>
        /// Consulta saldo y plantillas vigentes del socio en Lanvevik Mivimex.
        /// </summary>
        /// <param name="socio">Número o identificador del socio en Lanvevik.</param>
        /// <param name="pin">PIN del socio. No se guarda en logs; se redacta.</param>
        /// <param name="ct">Token de cancelación.</param>
        /// <returns>Resultado interpretado para mostrar al operador.</returns>
        public async Task<LanvevikSaldoRespuesta> ConsultarSaldoAsync(string socio, string pin, CancellationToken ct = default)
        {
            // The PIN goes in the request body; only the redacted raw body is ever returned to the
            // caller.
            string body = JsonSerializer.Serialize(new { socio, pin });
            var (_, raw, cls) = await EnviarAsync(HttpMethod.Post, EP_BALANCE, body, esOperacionDeDinero: false, ct).ConfigureAwait(false);

            // Any non-success returns no balance; the raw body is redacted first because it may
            // echo the PIN that was sent.
            if (cls.EsExito is false)
                return new LanvevikSaldoRespuesta(null, cls, Redactar(raw));

            try
            {
                using var doc = JsonDocument.Parse(raw);
                // El saldo viene en data.user / data.card / data.balance. Se lee SOLO
                // el "total"; las plantillas individuales se guardan sin sumarse.
                var data = doc.RootElement.GetProperty("data");
                // Prop returns a default element when a section is missing, so a response without
                // user, card or balance still parses and yields empty fields rather than throwing.
                var user = Prop(data, "user");
                var card = Prop(data, "card");
                var bal = Prop(data, "balance");

                var plantillas = new List<LanvevikTemplate>();
                // Templates are optional: when balance is not an object or has no templates array,
                // the list stays empty.
                if (bal.ValueKind == JsonValueKind.Object
                    && bal.TryGetProperty("templates", out var tpls)
                    && tpls.ValueKind == JsonValueKind.Array)
                {
                    foreach (var t in tpls.EnumerateArray())
                    {
                        plantillas.Add(new LanvevikTemplate(
                            LeerInt(t, "template_id"),
                            LeerTexto(t, "template_name"),
                            LeerDecimal(t, "balance"),
                            LeerFecha(t, "start"),
                            LeerFecha(t, "end")));
                    }
                }

                // The total is taken as reported and never recomputed from the templates.
                var saldo = new LanvevikSaldo(
                    Socio: LeerTexto(user, "socio"),
                    Nombre: LeerTexto(user, "name"),
                    CardNumber: LeerTexto(card, "card_number"),
                    Estatus: LeerTexto(card, "status"),
                    Expira: LeerFecha(card, "expiration_date"),
                    Total: LeerDecimal(bal, "total"),
                    Templates: plantillas);

                // El número de tarjeta es imprescindible: sin él NO se puede cobrar
                // (la ruta del cargo usa el mismo valor que se busca aquí).
                if (string.IsNullOrWhiteSpace(saldo.CardNumber))
                {
                    // This is classified as an unexpected format even though the HTTP call
                    // succeeded, because a balance without a card number cannot be charged.
                    var s = new LanvevikClasificacion(LanvevikResultadoTipo.ErrorPlataforma, true, true,
                        "Lanvevik Mivimex no devolvió el número de tarjeta del socio.");
                    return new LanvevikSaldoRespuesta(null, s, Redactar(raw));
                }
                return new LanvevikSaldoRespuesta(saldo, cls, Redactar(raw));
            }
            catch (Exception ex)
            {
                // Any exception from parsing (for example a missing "data" property, which
                // GetProperty throws on) lands here.
                AppLogger.Warn("[Lanvevik] no se pudo interpretar la respuesta de saldo", ex);
                var s = new LanvevikClasificacion(LanvevikResultadoTipo.ErrorPlataforma, true, true,
                    "Lanvevik Mivimex respondió en un formato que no se pudo interpretar.");
                return new LanvevikSaldoRespuesta(null, s, Redactar(raw));
            }
        }

        // ---------------------------------------------------------------
        // Cargo. POST {base}/cards/{cardNumber}/charge   Authorization: Bearer <API KEY>
        // { "amount": 0.00, "description": "", "reference": "" }
        //
        // amount: el monto a cobrar, redondeado a 2 decimales.
        // description: texto visible en el portal, recortado a 200 caracteres.
        // reference: referencia interna anotada en el cargo.
        // ---------------------------------------------------------------
        /// <summary>
        /// Realiza un cargo de consumo sobre una tarjeta Lanvevik Mivimex. Es la única
        /// operación que mueve saldo de cliente en esta integración.
        /// </summary>
        /// <param name="cardNumber">Número real de la tarjeta Lanvevik.</param>
        /// <param name="monto">Monto cobrado, redondeado a 2 decimales.</param>
        /// <param name="descripcion">Descripción visible en el portal (máx. 200).</param>
        /// <param name="referencia">Referencia interna anotada en el cargo.</param>
        /// <param name="ct">Token de cancelación.</param>
        /// <returns>ChargeId, total confirmado por Lanvevik y clasificación de error.</returns>
        public async Task<LanvevikCargoRespuesta> CobrarAsync(string cardNumber, decimal monto,
            string descripcion, string? referencia, CancellationToken ct = default)
        {
            string body = JsonSerializer.Serialize(new
            {
                amount = LanvevikSaldoCalculo.Redondear(monto),
                description = Recorta(descripcion, 200),
                reference = referencia,
            });

            // The card number is escaped because it becomes a path segment; a value with "/" or
            // "?" would otherwise change the route.
            string ruta = EP_CARDS + "/" + Uri.EscapeDataString(cardNumber) + "/charge";
            var (_, raw, cls) = await EnviarAsync(HttpMethod.Post, ruta, body, esOperacionDeDinero: true, ct).ConfigureAwait(false);

            // On a failed charge the id is empty and the total is 0, so a caller cannot mistake it
            // for a recorded charge.
            if (cls.EsExito is false)
                return new LanvevikCargoRespuesta("", 0m, cls, Redactar(raw));

            // El identificador del cargo es el charge_id ("chg_..."). Si no viene,
            // el sistema no puede devolver el cargo y se informa al operador.
            string chargeId = "";
            decimal total = 0m;
            // A parse failure here is only logged: the charge was already accepted by the API, so
            // the outcome is decided by the empty-id check below rather than by this exception.
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var data = doc.RootElement.GetProperty("data");
                chargeId = LeerTexto(data, "charge_id");
                total = LeerDecimal(data, "total_amount");
            }
            catch (Exception ex) { AppLogger.Warn("[Lanvevik] no se pudo leer el charge_id del cargo", ex); }

            // An accepted charge with no id is reported as a distinct non-success type, because
            // money may have moved but the charge could not be refunded later.
            if (string.IsNullOrWhiteSpace(chargeId))
            {
                var malo = new LanvevikClasificacion(
                    LanvevikResultadoTipo.Ambiguo, false, false,
                    "Lanvevik Mivimex aceptó el cargo pero no devolvió su identificador, así que el "
                    + "sistema no podría devolverlo. Verifique el saldo del socio con Lanvevik Mivimex.");
                // The total is still returned (possibly 0 if unreadable) so the operator sees what
                // the API confirmed.
                return new LanvevikCargoRespuesta("", total, malo, Redactar(raw));
            }
            return new LanvevikCargoRespuesta(chargeId, total, cls, Redactar(raw));
        }

        // ---------------------------------------------------------------
        // Detalle de un cargo. GET {base}/charges/{charge_id}
        // ---------------------------------------------------------------
        /// <summary>
        /// Consulta el detalle de un cargo por su ID.
        /// </summary>
        /// <param name="chargeId">Identificador guardado en el ticket.</param>
        /// <param name="ct">Token de cancelación.</param>
        public async Task<LanvevikCargoDetalle> ObtenerCargoAsync(string chargeId, CancellationToken ct = default)
        {
            string ruta = EP_CHARGES + "/" + Uri.EscapeDataString(chargeId);
            var (_, raw, cls) = await EnviarAsync(HttpMethod.Get, ruta, null, esOperacionDeDinero: false, ct).ConfigureAwait(false);

            // Failed lookups echo back the requested id with zero amounts and not refundable, so a
            // caller never treats them as a refundable charge.
            if (cls.EsExito is false)
                return new LanvevikCargoDetalle(chargeId, 0m, 0m, false, "", "", cls, Redactar(raw));

            try
            {
                using var doc = JsonDocument.Parse(raw);
                var data = doc.RootElement.GetProperty("data");
                return new LanvevikCargoDetalle(
                    LeerTexto(data, "charge_id"),
                    LeerDecimal(data, "total_amount"),
                    LeerDecimal(data, "total_refunded"),
                    LeerBool(data, "is_refundable"),
                    LeerTexto(data, "status"),
                    LeerTexto(data, "reference"),
                    cls, Redactar(raw));
            }
            catch
            {
                var s = new LanvevikClasificacion(LanvevikResultadoTipo.ErrorPlataforma, true, true,
                    "No se pudo interpretar el detalle del cargo.");
                return new LanvevikCargoDetalle(chargeId, 0m, 0m, false, "", "", s, Redactar(raw));
            }
        }

        // ---------------------------------------------------------------
        // Refund. POST {base}/charges/{charge_id}/refund   Authorization: Bearer <API KEY>
        // Cuerpo vacío "{}".
        // ---------------------------------------------------------------
        /// <summary>
        /// Devuelve un cargo Lanvevik. Solo debe usarse con cargos válidos y dentro
        /// del periodo permitido por el comercio/proceso.
        /// </summary>
        /// <param name="chargeId">ID del cargo a devolver.</param>
        /// <param name="ct">Token de cancelación.</param>
        public async Task<LanvevikClasificacion> DevolverAsync(string chargeId, CancellationToken ct = default)
        {
            string ruta = EP_CHARGES + "/" + Uri.EscapeDataString(chargeId) + "/refund";
            // The empty "{}" body is sent explicitly; the refund is flagged as a money operation,
            // and only the classification is returned, never the body.
            var (_, _, cls) = await EnviarAsync(HttpMethod.Post, ruta, "{}", esOperacionDeDinero: true, ct).ConfigureAwait(false);
            return cls;
        }

        // ---------------------------------------------------------------
        // Prueba de conexión (no cobra ni devuelve nada).
        // ---------------------------------------------------------------
        /// <summary>
        /// Prueba de conectividad y API key. No requiere cobrar ni devolver dinero.
        /// </summary>
        /// <param name="ct">Token de cancelación.</param>
        public async Task<(bool Ok, string Mensaje)> ProbarConexionAsync(CancellationToken ct = default)
        {
            // Without minimal configuration no request is sent at all.
            if (_cfg.EstaConfigurada is false)
                return (false, "Faltan datos: habilite la integración y capture la API key.");

            // Sondea la API con el detalle de un cargo que no existe.
            LanvevikCargoDetalle det = await ObtenerCargoAsync("chg_PRUEBA_IXRIZO_NO_EXISTE", ct).ConfigureAwait(false);
            // A not-found or bad-request reply means the request got past authentication, so the
            // key is counted as accepted; only an authentication error marks the key as rejected.
            switch (det.Resultado.Tipo)
            {
                case LanvevikResultadoTipo.NoEncontrado:
                case LanvevikResultadoTipo.CargoNoEncontrado:
                    return (true, "Conexión correcta. Lanvevik Mivimex aceptó la API key.\n\nAmbiente: " + AmbienteLegible());
                case LanvevikResultadoTipo.ConfiguracionInvalida:
                    return (false, det.Resultado.Mensaje);
                case LanvevikResultadoTipo.ErrorPlataforma:
                    return (false, det.Resultado.Mensaje);
                // Success on an id that should not exist is still taken as proof the key works.
                case LanvevikResultadoTipo.Exito:
                    return (true, "Conexión correcta (respuesta inesperada pero autenticada).\n\nAmbiente: " + AmbienteLegible());
                default:
                    return (false, det.Resultado.Mensaje);
            }
        }

        /// <summary>
        /// Descripción legible del ambiente detectado por el prefijo de la API key.
        /// </summary>
        public string AmbienteLegible() => _cfg.Ambiente switch
        {
            "TEST" => "PRUEBAS (key kj_test_) — los cargos NO mueven dinero real.",
            "LIVE" => "PRODUCCIÓN (key kj_live_) — los cargos SÍ mueven dinero real.",
            _ => "DESCONOCIDO — la API key no trae el prefijo kj_test_ ni kj_live_.",
        };

        // ===============================================================
        // Helpers privados
        // ===============================================================
        private async Task<(int Status, string Raw, LanvevikClasificacion Cls)> EnviarAsync(
            HttpMethod metodo, string ruta, string? cuerpoJson, bool esOperacionDeDinero, CancellationToken ct)
        {
            // Trailing slashes are trimmed so a base URL ending in "/" plus a route starting with
            // "/" does not produce "//".
            string url = _cfg.BaseUrl.TrimEnd('/') + ruta;
            try
            {
                using var req = new HttpRequestMessage(metodo, url);
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", _cfg.ApiKey);
                req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                if (cuerpoJson is not null)
                    req.Content = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

                // The linked source adds the configured timeout on top of the caller's token; both
                // the send and the body read use it, so the timeout covers the whole exchange, not
                // just the headers.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(_cfg.TimeoutSeg));

                using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
                string raw = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                int status = (int)resp.StatusCode;

                // The error code and message are read from the body for every status, including
                // 2xx, and the classification decides from status plus these fields.
                var (errorCode, message) = LeerErrorDelCuerpo(raw);
                // esOperacionDeDinero travels into the classification so charges and refunds can
                // be treated differently from reads when the outcome is uncertain.
                var cls = LanvevikRespuesta.Clasificar(status, errorCode, message, esOperacionDeDinero);
                return (status, raw, cls);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                AppLogger.Warn($"[Lanvevik] timeout en {metodo} {ruta}", null);
                // A status of 0 with an empty body marks "no response"; callers then hand Redactar
                // an empty string.
                return (0, "", LanvevikRespuesta.SinRespuesta("Se agotó el tiempo de espera.", esOperacionDeDinero));
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[Lanvevik] error de red en {metodo} {ruta}", ex);
                return (0, "", LanvevikRespuesta.SinRespuesta(ex.Message, esOperacionDeDinero));
            }
        }

        private static (string? ErrorCode, string? Message) LeerErrorDelCuerpo(string raw)
        {
            // An empty body, a non-object root or invalid JSON all yield no code and no message
            // instead of throwing.
            if (string.IsNullOrWhiteSpace(raw)) return (null, null);
            try
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, null);
                // Only string values are taken; an "error" that is an object or a number is
                // ignored.
                string? code = doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
                string? msg = doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                return (code, msg);
            }
            catch { return (null, null); }
        }

        /// <summary>
        /// Oculta el PIN en cualquier cadena (raw) que vaya a guardarse en log/BD.
        /// Ej: <c>Lanvevik: NO_BALANCE (cuerpo: {"socio":"x","pin":"123456"})</c>
        /// → <c>... {"socio":"x","pin":"****"} ...</c>.
        /// </summary>
        /// <param name="raw">Cadena a sanitizar (cuerpo de respuesta, línea de log, etc.).</param>
        public static string Redactar(string raw)
        {
            // Empty or null input yields an empty string, so callers can pass the raw body from a
            // failed send (which is "") without a null check.
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            // Cubre tanto "pin":"valor" como "pin": "valor", case-insensitive.
            return System.Text.RegularExpressions.Regex.Replace(
                raw,
                "(\"pin\"\\s*:\\s*)\"[^\"]*\"",
                "$1\"****\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // ---------------- lectura tolerante del JSON ----------------
        private static JsonElement Prop(JsonElement obj, string nombre)
            => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(nombre, out var v) ? v : default;

        /// <summary>
        /// Numbers are kept as their JSON text so ids or card numbers sent as numbers are not lost;
        /// any other kind gives "".
        /// </summary>
        private static string LeerTexto(JsonElement obj, string nombre) => Prop(obj, nombre).ValueKind switch
        {
            JsonValueKind.String => Prop(obj, nombre).GetString() ?? "",
            JsonValueKind.Number => Prop(obj, nombre).ToString(),
            _ => "",
        };

        private static int LeerInt(JsonElement obj, string nombre)
        {
            var v = Prop(obj, nombre);
            // Values that do not fit in an int, or are not whole numbers, fall through and end as
            // 0.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)) return n;
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int s)) return s;
            return 0;
        }

        private static decimal LeerDecimal(JsonElement obj, string nombre)
        {
            var v = Prop(obj, nombre);
            // Amounts may arrive as numbers or as strings; strings are parsed with the invariant
            // culture so "12.50" is read the same on any machine locale. Anything else gives 0.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out decimal d)) return d;
            if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal ds)) return ds;
            return 0m;
        }

        private static bool LeerBool(JsonElement obj, string nombre)
        {
            var v = Prop(obj, nombre);
            // Only the JSON literal true or a "true"/"True" string count as true; absent or
            // malformed values are false.
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out bool b)) return b;
            return false;
        }

        /// <summary>Fechas como "2028-05-28" → DateOnly; null si no se puede leer.</summary>
        private static DateOnly? LeerFecha(JsonElement obj, string nombre)
        {
            string s = LeerTexto(obj, nombre);
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Date-only text is tried first; a full timestamp such as "2028-05-28T10:00:00" falls
            // back to DateTime and keeps only the date part.
            if (DateOnly.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return DateOnly.FromDateTime(dt);
            return null;
        }

        /// <summary>
        /// Null becomes "" and surrounding whitespace is removed before cutting, so a 205-character
        /// text yields its first 200 characters.
        /// </summary>
        private static string Recorta(string? t, int max)
        {
            t = (t ?? "").Trim();
            return t.Length > max ? t[..max] : t;
        }
    }
}
