using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Notificaciones
{
    /// <summary>
    /// Sistema de alertas al dueño (V328). Dos mitades:
    ///
    /// 1) ALTA — la caja ENCOLA (<see cref="Encolar"/>): INSERT directo en
    ///    dbo.AlertasPendientes por cada regla que coincida, sin red. Si el canal
    ///    está caído, la alerta espera; nunca frena la venta.
    /// 2) ENVÍO — el despachador (timer de 1 min) toma un lock de aplicación
    ///    (una sola instancia a la vez) y manda las pendientes por el canal de
    ///    cada regla: correo SMTP, Telegram Bot API o WhatsApp Cloud API (V337).
    /// </summary>
    public static class AlertasService
    {
        // ── Catálogo de eventos ──────────────────────────────────────────────
        public const string EvCorteZ = "CORTE_Z";
        public const string EvCancelacion = "CANCELACION";
        public const string EvRetiro = "RETIRO";
        public const string EvDevolucion = "DEVOLUCION";
        public const string EvVentaAlta = "VENTA_ALTA";
        public const string EvDescuentoAlto = "DESCUENTO_ALTO";
        public const string EvIncremento = "INCREMENTO";        // entrada de efectivo a caja (sin venta)
        public const string EvArqueoDiferencia = "ARQUEO_DIFERENCIA";
        public const string EvAutorizacion = "AUTORIZACION";     // supervisor autorizó con su PIN
        // Vigilancia (V332): los hallazgos del campanazo se empujan al dueño.
        // El evento exacto es 'VIG_' + Tipo (p. ej. 'VIG_STOCK'). La regla
        // VIGILANCIA recibe todos los hallazgos.
        public const string EvVigilancia = "VIGILANCIA";
        public const string PrefijoVigilancia = "VIG_";

        public const string CanalCorreo = "correo";
        public const string CanalTelegram = "telegram";
        public const string CanalWhatsApp = "whatsapp";   // V337 — alertas al dueño por WhatsApp Cloud API

        // Clave de la tabla global de configuración.
        public const string KeyTelegramToken = "ALERTAS_TELEGRAM_TOKEN";

        // sp_getapplock con owner=Session: se libera en la misma conexión que lo tomó.
        private const string RecursoLock = "IXRIZO_ALERTAS_DESPACHO";
        private const string RecursoLockVigilancia = "IXRIZO_ALERTAS_VIGILANCIA";
        /// <summary>
        /// Pending means Intentos below this value; at or above it the alert is exhausted.
        /// </summary>
        public const int MaxIntentos = 5; // tope de reintentos antes de abandonar una alerta

        private static int _despachando;
        private static System.Threading.Timer? _timer;

        // ════════════════════════════════ ENCOLAR (caja) ════════════════════════════════

        /// <summary>
        /// Encola una alerta para el dueño. CERO red: solo un INSERT a
        /// <c>dbo.AlertasPendientes</c> por cada regla que coincida (evento + umbral +
        /// tienda). <b>Nunca</b> arroja excepción a quien la llama — el cobro y la
        /// operación de caja deben seguir sin importar el estado de correo/Telegram.
        /// </summary>
        /// <param name="monto">Valor numérico del evento (ventas, retiros…) para probar los umbrales de las reglas; null si el evento no lo tiene.</param>
        /// <param name="idTienda">Tienda del evento para probar el filtro de tienda de la regla; null = no se filtra por tienda.</param>
        /// <param name="ventanaAntiRepeticionHoras">Si &gt; 0, no se re-encola la misma alerta (mismos evento/título/canal/destinatario) en ese lapso — evita inundar al dueño con repetidas de vigilancia.</param>
        public static void Encolar(string evento, string titulo, string mensaje,
            decimal? monto = null, int? idTienda = null, int ventanaAntiRepeticionHoras = 0)
        {
            // Every failure is caught and logged only at debug level, so a sale or till operation
            // never sees an exception from here.
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("Encolar");
                // When the tables are missing, the alert is logged and dropped. It is not kept to
                // be queued later.
                if (!TablasListas(cnn))
                {
                    AppLogger.Warn("[Alertas.Encolar] dbo.AlertasReglas no existe (migración V328 sin aplicar): las alertas al dueño no se registran. Corra «Verificar/Reparar tablas».");
                    return;
                }
                // Any event that starts with VIG_ (any case) also matches rules stored under
                // VIGILANCIA. One catch-all rule therefore receives every finding. Other events
                // pass null and match only their exact key.
                string? ecDomVig = evento.StartsWith(PrefijoVigilancia, StringComparison.OrdinalIgnoreCase) ? EvVigilancia : null;

                // 1) Reglas activas que coinciden con el evento (exacto o dominio VIG_ vigilancia), tienda y umbral — todo en SQL.
                var destinos = new List<(string Canal, string Destinatario)>();
                // DISTINCT collapses rules that share channel and recipient into one queued row. A
                // null @t or @m switches that filter off. A rule with a null IdTienda or Umbral
                // matches any store or amount. Example: Umbral 5000 with monto 4999.99 does not
                // match; 5000 matches; a null monto matches.
                using (var cmd = new SqlCommand(@"
SELECT DISTINCT Canal, Destinatario FROM dbo.AlertasReglas
WHERE Activo = 1
  AND (Evento = @e OR (@ec IS NOT NULL AND Evento = @ec))
  AND (IdTienda IS NULL OR @t IS NULL OR IdTienda = @t)
  AND (Umbral IS NULL OR @m IS NULL OR @m >= Umbral);", cnn))
                {
                    cmd.Parameters.AddWithValue("@e", evento);
                    cmd.Parameters.AddWithValue("@ec", (object?)ecDomVig ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@t", (object?)idTienda ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@m", (object?)monto ?? DBNull.Value);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read()) destinos.Add((rd.GetString(0), rd.GetString(1)));
                }

                // 2) Un INSERT por destino. Ventana anti-repetición: no duplicar la misma alerta (mismo evento/título/canal/destinatario) dentro de la ventana dada (0 = sin ventana).
                foreach (var (canal, destinatario) in destinos)
                {
                    // The check and the INSERT run as one batch. With @h = 0 the row is always
                    // inserted. With @h = 12, a row with the same evento, título, canal and
                    // destinatario created within the last 12 hours (measured from SqlAhora)
                    // blocks the new one.
                    using var ins = new SqlCommand(@"
IF @h <= 0 OR NOT EXISTS (
        SELECT 1 FROM dbo.AlertasPendientes
        WHERE Evento = @e AND Titulo = @t AND Canal = @c AND Destinatario = @d
          AND FechaCreacion >= DATEADD(HOUR, -@h, " + Configuracion.HorarioSistema.SqlAhora() + @"))
INSERT INTO dbo.AlertasPendientes (Evento, Titulo, Mensaje, Canal, Destinatario)
VALUES (@e, @t, @m, @c, @d);", cnn);
                    ins.Parameters.AddWithValue("@e", evento);
                    // Título is cut to 200 characters and mensaje to 2000; null becomes an empty
                    // string.
                    ins.Parameters.AddWithValue("@t", Recortar(titulo, 200));
                    ins.Parameters.AddWithValue("@m", Recortar(mensaje, 2000));
                    ins.Parameters.AddWithValue("@c", canal);
                    ins.Parameters.AddWithValue("@d", destinatario);
                    // A negative window is clamped to 0, which means no window.
                    ins.Parameters.AddWithValue("@h", Math.Max(0, ventanaAntiRepeticionHoras));
                    ins.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Alertas.Encolar] " + ex.Message);
            }
        }

        // ════════════════════════════════ DESPACHADOR ════════════════════════════════

        /// <summary>Marca de cuándo arrancó el último despacho (lo lee el diagnóstico de la pantalla).</summary>
        public static DateTime? UltimoDespachoUtc =>
            _ultimoDespachoUtc == DateTime.MinValue ? (DateTime?)null : _ultimoDespachoUtc;

        /// <summary>Arranca el timer del despachador (primer pulso a los 30 s, luego cada minuto). Llamarlo de nuevo no hace nada.</summary>
        public static void IniciarDespachador()
        {
            // A second call keeps the existing timer.
            if (_timer != null) return;
            try
            {
                // First tick at 30 s, then every minute. Each tick applies its own interval checks
                // before doing any work.
                _timer = new System.Threading.Timer(_ => Pulso(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Alertas.IniciarDespachador] " + ex.Message);
            }
        }

        private static void Pulso()
        {
            try
            {
                // Both calls only launch background tasks and return, so the pulse itself finishes
                // quickly.
                VigilarEnSegundoPlano();
                DespacharEnSegundoPlano();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Alertas.Pulso] " + ex.Message);
            }
        }

        /// <summary>Lanza un despacho en segundo plano si ya pasó el intervalo (<c>ALERTAS_DESPACHO_MIN</c>, 2 min) y no hay otro en curso.</summary>
        public static void DespacharEnSegundoPlano()
        {
            int minutos = LeerMinutos("ALERTAS_DESPACHO_MIN", 2);
            // While _ultimoDespachoUtc is still MinValue the difference is huge, so the first
            // pulse always passes. With the default of 2 minutes and a 1-minute timer, about every
            // other pulse dispatches. A non-positive or unreadable setting falls back to 2.
            if ((DateTime.UtcNow - _ultimoDespachoUtc).TotalMinutes < minutos) return;
            // CompareExchange switches the flag from 0 to 1 only when no dispatch is running in
            // this process; otherwise the call returns. The finally block in the task resets it to
            // 0, so an exception in Despachar never leaves the flag stuck at 1.
            if (Interlocked.CompareExchange(ref _despachando, 1, 0) != 0) return;
            // The timestamp is set before the task starts, so even a dispatch that fails waits the
            // full interval before the next attempt.
            _ultimoDespachoUtc = DateTime.UtcNow;
            _ = Task.Run(() =>
            {
                try { Despachar(); }
                catch (Exception ex) { AppLogger.Warn("[Alertas.Despacho] " + ex.Message); }
                finally { Interlocked.Exchange(ref _despachando, 0); }
            });
        }

        private static int LeerMinutos(string clave, int def)
        {
            try
            {
                // Unparsable, zero or negative values fall back to def. This helper is also used
                // to read an hour count.
                return int.TryParse(Configuracion.ConfigCaja.Get(clave, def.ToString()), out var m) && m > 0 ? m : def;
            }
            catch { return def; }
        }

        /// <summary>Despacho síncrono: toma el lock y envía un lote de pendientes. Devuelve (enviadas, fallidas); (0, 0) si otra instancia tiene el lock.</summary>
        public static (int Enviadas, int Fallidas) Despachar()
        {
            using var cnn = SqlConnectionFactory.OpenNew("Despachar");
            // The lock is owned by the session, so it is tied to cnn. This connection must stay
            // open until LiberarLock runs in the finally block. With a timeout of 0, a second
            // instance does not wait: it gets (0, 0) straight away.
            if (!TomarLock(cnn, RecursoLock)) return (0, 0);
            try
            {
                return DespacharConLock();
            }
            finally { LiberarLock(cnn, RecursoLock); }
        }

        private static (int Enviadas, int Fallidas) DespacharConLock()
        {
            var lote = new List<(int Id, string Titulo, string Mensaje, string Canal, string Destinatario)>();
            // The batch is read on its own connection, which closes before any sending. That way
            // no reader stays open while the network calls run, and MarcarEnviada and MarcarFallo
            // open their own connections.
            using (var cnn = SqlConnectionFactory.OpenNew("DespacharConLock"))
            {
                if (!TablasListas(cnn)) return (0, 0);
                // At most 20 alerts per pass, oldest IdAlerta first. Once a row's Intentos reaches
                // MaxIntentos it is never picked again until ReintentarFallidas sets it back to 0.
                using var cmd = new SqlCommand(@"
SELECT TOP 20 IdAlerta, Titulo, Mensaje, Canal, Destinatario
FROM dbo.AlertasPendientes
WHERE Enviada = 0 AND Intentos < @max
ORDER BY IdAlerta;", cnn);
                cmd.Parameters.AddWithValue("@max", MaxIntentos);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    lote.Add((rd.GetInt32(0), rd.GetString(1), rd.GetString(2), rd.GetString(3), rd.GetString(4)));
            }
            if (lote.Count == 0) return (0, 0);

            string? token = LeerTokenTelegram();
            ConfigCorreoAlertas? correo = null;
            int enviadas = 0, fallidas = 0;
            foreach (var a in lote)
            {
                try
                {
                    if (string.Equals(a.Canal, CanalTelegram, StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrWhiteSpace(token))
                            throw new InvalidOperationException("Sin token de bot de Telegram (configurarlo en Alertas al dueño).");
                        EnviarTelegram(token, a.Destinatario, a.Titulo + "\n" + a.Mensaje);
                    }
                    else if (string.Equals(a.Canal, CanalWhatsApp, StringComparison.OrdinalIgnoreCase))
                    {
                        EnviarWhatsApp(a.Destinatario, a.Titulo + "\n" + a.Mensaje);
                    }
                    else if (string.Equals(a.Canal, CanalCorreo, StringComparison.OrdinalIgnoreCase))
                    {
                        // The mail configuration is read at most once per batch, and only when a
                        // mail alert turns up. If it is missing, the throw counts as a failure of
                        // that one alert and raises its Intentos.
                        correo ??= LeerConfigCorreo() ?? throw new InvalidOperationException("Sin configuración de correo (Configuración → Correo).");
                        EnviarCorreo(correo, a.Destinatario, "IxriZo — " + a.Titulo, a.Mensaje);
                    }
                    else throw new InvalidOperationException($"Canal desconocido '{a.Canal}'.");
                    // MarcarEnviada sits inside the try. If it throws after a successful send, the
                    // alert is recorded as failed and stays pending.
                    MarcarEnviada(a.Id);
                    enviadas++;
                }
                catch (Exception ex)
                {
                    // MarcarFallo swallows its own errors, so a failed update does not stop the
                    // rest of the batch.
                    MarcarFallo(a.Id, ex.Message);
                    fallidas++;
                    AppLogger.Warn($"[Alertas] {a.Canal} → {a.Destinatario}: {ex.Message}");
                }
            }
            return (enviadas, fallidas);
        }

        private static bool TomarLock(SqlConnection cnn, string recurso = RecursoLock)
        {
            try
            {
                using var cmd = new SqlCommand("sp_getapplock", cnn) { CommandType = CommandType.StoredProcedure };
                cmd.Parameters.AddWithValue("@Resource", recurso);
                cmd.Parameters.AddWithValue("@LockMode", "Exclusive");
                cmd.Parameters.AddWithValue("@LockOwner", "Session");
                cmd.Parameters.AddWithValue("@LockTimeout", 0);
                var ret = cmd.Parameters.Add("@ret", SqlDbType.Int);
                ret.Direction = ParameterDirection.ReturnValue;
                cmd.ExecuteNonQuery();
                // sp_getapplock returns 0 or 1 when the lock is granted and a negative value on
                // timeout, cancel, deadlock or error. An exception also counts as not taken.
                return ret.Value is int r && r >= 0;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Alertas.Lock] " + ex.Message);
                return false;
            }
        }

        private static void LiberarLock(SqlConnection cnn, string recurso = RecursoLock)
        {
            try
            {
                using var cmd = new SqlCommand("sp_releaseapplock", cnn) { CommandType = CommandType.StoredProcedure };
                cmd.Parameters.AddWithValue("@Resource", recurso);
                cmd.Parameters.AddWithValue("@LockOwner", "Session");
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Alertas.Lock] release: " + ex.Message);
            }
        }

        // ── Vigilancia al dueño (V332) — alimentada por el motor del campanazo ──

        /// <summary>
        /// Vigilancia al dueño (V332): evalúa TODO el motor del campanazo
        /// (<see cref="NotificacionesService.Evaluar(int, CandadoCampana, bool)"/> con
        /// <c>candado=SinRestriccion</c>, <c>forzarTodo=true</c>) y encola un evento
        /// <c>VIG_&lt;Tipo&gt;</c> por cada hallazgo.
        /// Las reglas activas eligen CUÁLES y a QUIÉN (canal + destinatario; mismo
        /// envío que el resto: correo SMTP, Telegram, WhatsApp), filtradas por tienda.
        /// La llama el pulso del despachador, con su propio intervalo
        /// (<c>ALERTAS_VIGILANCIA_MIN</c>, 30 min); la ventana anti-repetición
        /// (<c>ALERTAS_VIGILANCIA_REPITE_H</c>, 12 h) evita mensajes por el mismo punto.
        /// Nunca arroja al llamador.
        /// </summary>
        public static void VigilarEnSegundoPlano()
        {
            int minutos = LeerMinutos("ALERTAS_VIGILANCIA_MIN", 30);
            // The timestamp is set before the task runs. Only the vigilance application lock keeps
            // two runs from overlapping.
            if ((DateTime.UtcNow - _ultimaVigilanciaUtc).TotalMinutes < minutos) return;
            _ultimaVigilanciaUtc = DateTime.UtcNow;
            _ = Task.Run(() => { try { VigilarYEncolar(); } catch (Exception ex) { AppLogger.Debug("[Alertas.Vigilancia] " + ex.Message); } });
        }

        /// <summary>
        /// Núcleo de vigilancia (síncrono): si hay reglas de vigilancia activas, toma
        /// el lock y encola los hallazgos como eventos <c>VIG_&lt;Tipo&gt;</c>.
        /// Devuelve los hallazgos encolados (0 si no había reglas de vigilancia o no
        /// tomó el lock).
        /// </summary>
        public static int VigilarYEncolar()
        {
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("VigilarYEncolar");
            // The rule check comes before the lock and the costly evaluation. A failed query
            // counts as having no rules.
            if (!HayReglasDeVigilancia(cnn)) return 0;   // ¡barato! sin reglas → fuera
            if (!TomarLock(cnn, RecursoLockVigilancia)) return 0;
            try
            {
                return VigilarConLock();
            }
            finally { LiberarLock(cnn, RecursoLockVigilancia); }
        }

        private static bool HayReglasDeVigilancia(SqlConnection cnn)
        {
            try
            {
                if (!TablasListas(cnn)) return false;
                var cmd = new SqlCommand(@"
SELECT COUNT(1) FROM dbo.AlertasReglas
-- LEFT y no LIKE: el prefijo trae '_', que en LIKE es comodín de un carácter.
WHERE Activo = 1 AND (Evento = @todo OR LEFT(Evento, LEN(@pref)) = @pref);", cnn);
                using (cmd) { cmd.Parameters.AddWithValue("@todo", EvVigilancia); cmd.Parameters.AddWithValue("@pref", PrefijoVigilancia);
                              return Convert.ToInt32(cmd.ExecuteScalar()) > 0; }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Alertas.HayReglasDeVigilancia] " + ex.Message);
                return false;
            }
        }

        private static int VigilarConLock()
        {
            // Tienda por defecto (viaja al evento VIG_*; el filtro por tienda de
            // la regla decide a quién le llega). 0 si no hay.
            int idTienda = 0;
            // Any configuration error leaves 0. Evaluar receives 0, but Encolar receives null, so
            // rules for every store match.
            try { idTienda = Configuracion.AppConfig.IdTiendaDefault ?? 0; } catch { }

            // UN evento VIG_<Tipo> por hallazgo.
            var hallazgos = NotificacionesService.Evaluar(idTienda, CandadoCampana.SinRestriccion, true);
            // Una sola ventana anti-repetición para todos los tipos.
            int horasRepite = LeerMinutos("ALERTAS_VIGILANCIA_REPITE_H", 12);
            int encolados = 0;
            foreach (var n in hallazgos)
            {
                Encolar(EventoDeVigilancia(n.Tipo), n.Titulo, n.Mensaje,
                        idTienda: idTienda > 0 ? idTienda : (int?)null,
                        ventanaAntiRepeticionHoras: horasRepite);
                encolados++;
            }
            return encolados;
        }

        /// <summary>Evento de vigilancia para un Tipo del campanazo ('Stock' → 'VIG_STOCK'): prefijo + tipo en mayúsculas y sin espacios ('OTRO' si viene vacío).</summary>
        public static string EventoDeVigilancia(string tipo)
        {
            // Example: " stock bajo " becomes "VIG_STOCKBAJO". A null or blank tipo becomes
            // "VIG_OTRO".
            string t = (tipo ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", "");
            return PrefijoVigilancia + (t.Length == 0 ? "OTRO" : t);
        }

        private static void EnviarWhatsApp(string telefono, string texto)
        {
            if (!Ventas.WhatsAppCloudService.IsConfigurado)
                throw new InvalidOperationException("WhatsApp Cloud sin configurar (Phone Number ID + Access Token en Ventas → Configurar WhatsApp).");
            // Blocks on the async send; from the dispatcher this runs on a pool thread.
            Ventas.WhatsAppCloudService.EnviarTextoAsync(telefono, texto).GetAwaiter().GetResult();
        }

        private static void EnviarTelegram(string token, string chatId, string texto)
        {
            var body = JsonSerializer.Serialize(new { chat_id = chatId, text = texto });
            using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            // The token travels in the URL path. The call uses the shared client and its 20-second
            // timeout.
            var resp = _http.PostAsync($"https://api.telegram.org/bot{token}/sendMessage", content).GetAwaiter().GetResult();
            string raw;
            using (resp) raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // The send counts only if the HTTP status is a success and the body contains
            // "ok":true. The error text is cut to 200 characters.
            if (!resp.IsSuccessStatusCode || !raw.Contains("\"ok\":true"))
                throw new InvalidOperationException($"Telegram {(int)resp.StatusCode}: {Recortar(raw, 200)}");
        }

        private static ConfigCorreoAlertas? LeerConfigCorreo()
        {
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("LeerConfigCorreo");
                using var cmd = new SqlCommand("SELECT TOP 1 Smtp,Puerto,Usuario,Password,Ssl,NombreRemitente FROM dbo.ConfigCorreo ORDER BY IdConfigCorreo DESC", cnn);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) return null;
                // Null columns take defaults: port 587, SSL on, sender "IxriZo", empty strings
                // elsewhere. The password is stored protected and unprotected here.
                var c = new ConfigCorreoAlertas
                {
                    Smtp = rd.IsDBNull(0) ? "" : rd.GetString(0),
                    Puerto = rd.IsDBNull(1) ? 587 : rd.GetInt32(1),
                    Usuario = rd.IsDBNull(2) ? "" : rd.GetString(2),
                    Password = rd.IsDBNull(3) ? "" : SecretProtector.Unprotect(rd.GetString(3)),
                    Ssl = rd.IsDBNull(4) || rd.GetBoolean(4),
                    NombreRemitente = rd.IsDBNull(5) ? "IxriZo" : rd.GetString(5),
                };
                // Returns null when server or user is blank or on any error. Callers read null as
                // "mail not configured".
                return string.IsNullOrWhiteSpace(c.Smtp) || string.IsNullOrWhiteSpace(c.Usuario) ? null : c;
            }
            catch { return null; }
        }

        // El envío usa la misma infraestructura SMTP de CorreoService (configuración y remitente de la cuenta del negocio).
        private static void EnviarCorreo(ConfigCorreoAlertas cfg, string destinatario, string asunto, string cuerpo)
        {
            _ = cfg; // firma conservada (el llamador aún busca la config para el mensaje de error)
            var c = Configuracion.CorreoService.ObtenerConfig() ?? throw new InvalidOperationException("No hay configuración de correo.");
            if (!c.EsValido) throw new InvalidOperationException(c.QueFalta);
            // The body is HTML-encoded inside a pre block, so line breaks and characters such as <
            // and > show as written.
            string html = "<pre style='font-family:Segoe UI,Arial,sans-serif;font-size:13px;'>"
                        + System.Net.WebUtility.HtmlEncode(cuerpo ?? string.Empty) + "</pre>";
            Configuracion.CorreoService.EnviarConAsync(c, destinatario, asunto, html, null).GetAwaiter().GetResult();
        }

        // ════════════════════════════════ TOKEN TELEGRAM (tabla de configuración) ════════════════════════════════

        /// <summary>Token del bot de Telegram (tabla global de configuración, cifrado);
        /// null si no está capturado o no se pudo leer.</summary>
        public static string? LeerTokenTelegram()
        {
            try
            {
                string v = new Configuracion.ConfigService().Get(KeyTelegramToken) ?? string.Empty;
                // An empty or blank stored value gives null, the same as no token.
                v = SecretProtector.Unprotect(v).Trim();
                return string.IsNullOrWhiteSpace(v) ? null : v;
            }
            catch { return null; }
        }

        public static void GuardarTokenTelegram(string token)
        {
            // A blank token stores an empty string, which LeerTokenTelegram reads as null.
            new Configuracion.ConfigService().Set(KeyTelegramToken,
                string.IsNullOrWhiteSpace(token) ? string.Empty : SecretProtector.Protect(token.Trim()));
        }

        /// <summary>Prueba un solo canal de entrega y devuelve (ok, detalle) para la UI.</summary>
        public static (bool Ok, string Detalle) ProbarCanal(string canal, string destinatario)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(destinatario))
                    return (false, "Capture el destinatario de la prueba.");
                if (string.Equals(canal, CanalTelegram, StringComparison.OrdinalIgnoreCase))
                {
                    string? token = LeerTokenTelegram();
                    if (string.IsNullOrWhiteSpace(token))
                        return (false, "Guarde primero el token del bot.");
                    EnviarTelegram(token, destinatario.Trim(), "✅ Prueba de IxriZo — Alertas al dueño funcionando.");
                }
                else if (string.Equals(canal, CanalWhatsApp, StringComparison.OrdinalIgnoreCase))
                {
                    EnviarWhatsApp(destinatario.Trim(), "✅ Prueba de IxriZo — Alertas al dueño funcionando.");
                }
                else if (string.Equals(canal, CanalCorreo, StringComparison.OrdinalIgnoreCase))
                {
                    var cfg = LeerConfigCorreo() ?? throw new InvalidOperationException("Sin configuración de correo. Captúrela en Configuración → Correo (servidor SMTP y usuario).");
                    EnviarCorreo(cfg, destinatario.Trim(), "IxriZo — prueba de alertas", "✅ Prueba de IxriZo — Alertas al dueño funcionando.");
                }
                else return (false, $"Canal desconocido '{canal}'.");
                return (true, "Mensaje de prueba enviado.");
            }
            catch (Exception ex)
            {
                // Adds the inner exception message so the UI shows the underlying cause.
                return (false, ex.InnerException is { } inner ? $"{ex.Message} — {inner.Message}" : ex.Message);
            }
        }

        /// <summary>Wrapper de compatibilidad (botones «Probar Telegram»).</summary>
        public static (bool Ok, string Detalle) ProbarTelegram(string chatId) => ProbarCanal(CanalTelegram, chatId);

        // ════════════════════════════════ DIAGNÓSTICO (señal visible, no caja negra) ════════════════════════════════

        /// <summary>
        /// Estado del sistema de alertas para la pantalla de configuración: reglas de
        /// la BD, cola por estado y, por cada canal que alguna regla activa use, si
        /// ESTE equipo puede entregarlo.
        /// </summary>
        public sealed class DiagnosticoAlertas
        {
            public bool TablasListas;
            public int ReglasActivas;
            public int ReglasTotal;
            public int Pendientes;          // por reintentar
            public int Agotadas;            // Intentos >= MaxIntentos: el despachador ya no las toma
            public int EnviadasHoy;
            public string? UltimoError;     // el más reciente, de una alerta aún NO enviada
            public DateTime? UltimoEnvio;
            public bool CorreoOk;  public string CorreoDetalle = "";
            public bool TelegramOk; public string TelegramDetalle = "";
            public bool WhatsAppOk; public string WhatsAppDetalle = "";
            /// <summary>Canales que alguna regla activa usa y que NO están configurados en este equipo.</summary>
            public List<string> CanalesUsadosSinConfigurar = new();
        }

        public static DiagnosticoAlertas Diagnosticar()
        {
            var d = new DiagnosticoAlertas();
            var token = LeerTokenTelegram();
            d.TelegramOk = token != null;
            d.TelegramDetalle = d.TelegramOk ? "Token configurado" : "Sin token de bot (@BotFather).";
            bool correoOk = LeerConfigCorreo() != null;
            d.CorreoOk = correoOk;
            d.CorreoDetalle = correoOk ? "SMTP configurado" : "Falta SMTP/usuario en Configuración → Correo.";
            try { d.WhatsAppOk = Ventas.WhatsAppCloudService.IsConfigurado; } catch { d.WhatsAppOk = false; }
            d.WhatsAppDetalle = d.WhatsAppOk ? "Cloud API configurada (recuerde la ventana de 24 h de Meta)" : "Falta Phone Number ID / Access Token en Ventas → Configurar WhatsApp.";
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("Diagnosticar");
                d.TablasListas = TablasListas(cnn);
                // Without the tables only the channel fields are filled; every counter stays at 0.
                if (!d.TablasListas) return d;
                // "Today" is the date part of SqlAhora. UltimoError looks only at unsent alerts,
                // since MarcarEnviada clears the error on success.
                using (var cmd = new SqlCommand(@"
SELECT
  (SELECT COUNT(1) FROM dbo.AlertasReglas)                                              AS ReglasTotal,
  (SELECT COUNT(1) FROM dbo.AlertasReglas WHERE Activo = 1)                             AS ReglasActivas,
  (SELECT COUNT(1) FROM dbo.AlertasPendientes WHERE Enviada = 0 AND Intentos <  @max)   AS Pendientes,
  (SELECT COUNT(1) FROM dbo.AlertasPendientes WHERE Enviada = 0 AND Intentos >= @max)   AS Agotadas,
  (SELECT COUNT(1) FROM dbo.AlertasPendientes WHERE Enviada = 1
        AND FechaEnvio >= CAST(" + Configuracion.HorarioSistema.SqlAhora() + @" AS DATE))                                      AS EnviadasHoy,
  (SELECT MAX(FechaEnvio) FROM dbo.AlertasPendientes WHERE Enviada = 1)                 AS UltimoEnvio,
  (SELECT TOP 1 UltimoError FROM dbo.AlertasPendientes
     WHERE UltimoError IS NOT NULL AND Enviada = 0 ORDER BY IdAlerta DESC)              AS UltimoError;", cnn))
                {
                    cmd.Parameters.AddWithValue("@max", MaxIntentos);
                    using var rd = cmd.ExecuteReader();
                    if (rd.Read())
                    {
                        d.ReglasTotal = rd.GetInt32(0); d.ReglasActivas = rd.GetInt32(1);
                        d.Pendientes = rd.GetInt32(2); d.Agotadas = rd.GetInt32(3);
                        d.EnviadasHoy = rd.GetInt32(4);
                        d.UltimoEnvio = rd.IsDBNull(5) ? (DateTime?)null : rd.GetDateTime(5);
                        d.UltimoError = rd.IsDBNull(6) ? null : rd.GetString(6);
                    }
                }

                // Canales usados por las reglas activas contra lo que este equipo puede entregar.
                using var cmdC = new SqlCommand("SELECT DISTINCT Canal FROM dbo.AlertasReglas WHERE Activo = 1", cnn);
                using var rdC = cmdC.ExecuteReader();
                while (rdC.Read())
                {
                    var c = rdC.GetString(0);
                    // A channel name outside the three known ones always counts as unconfigured.
                    bool ok = c.Equals(CanalTelegram, StringComparison.OrdinalIgnoreCase) ? d.TelegramOk
                            : c.Equals(CanalCorreo,   StringComparison.OrdinalIgnoreCase) ? d.CorreoOk
                            : c.Equals(CanalWhatsApp, StringComparison.OrdinalIgnoreCase) ? d.WhatsAppOk
                            : false;
                    if (!ok) d.CanalesUsadosSinConfigurar.Add(c);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[Alertas.Diagnosticar] " + ex.Message); }
            return d;
        }

        /// <summary>
        /// Reintenta las alertas no enviadas: reinicia los intentos de toda pendiente
        /// que ya haya fallado (Intentos &gt; 0). Acción manual del dueño desde el
        /// diagnóstico; devuelve cuántas quedaron reabiertas.
        /// </summary>
        public static int ReintentarFallidas()
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ReintentarFallidas");
                if (!TablasListas(cnn)) return 0;
                // Reopens only unsent rows that have already failed; rows never tried are left
                // alone. Returns the number of rows updated.
                var cmd = new SqlCommand("UPDATE dbo.AlertasPendientes SET Intentos = 0 WHERE Enviada = 0 AND Intentos > 0", cnn);
                using (cmd) return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[Alertas.ReintentarFallidas] " + ex.Message);
                return 0;
            }
        }

        private static bool TablasListas(SqlConnection cnn)
        {
            var cmd = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(N'dbo.AlertasReglas','U') IS NOT NULL
         AND OBJECT_ID(N'dbo.AlertasPendientes','U') IS NOT NULL THEN 1 ELSE 0 END", cnn);
            // True only when both tables exist.
            using (cmd) return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        private static void MarcarEnviada(int id)
        {
            using var cnn = SqlConnectionFactory.OpenNew("MarcarEnviada");
            // Clearing UltimoError keeps sent rows out of the diagnostic's latest-error query.
            var cmd = new SqlCommand("UPDATE dbo.AlertasPendientes SET Enviada=1, FechaEnvio=" + Configuracion.HorarioSistema.SqlAhora() + ", UltimoError=NULL WHERE IdAlerta=@i", cnn);
            using (cmd) { cmd.Parameters.AddWithValue("@i", id); cmd.ExecuteNonQuery(); }
        }

        private static void MarcarFallo(int id, string error)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("MarcarFallo");
                // Each failure adds one to Intentos. After MaxIntentos failures the row shows as
                // Agotada and is no longer dispatched.
                var cmd = new SqlCommand("UPDATE dbo.AlertasPendientes SET Intentos=Intentos+1, UltimoError=@e WHERE IdAlerta=@i", cnn);
                using (cmd)
                {
                    cmd.Parameters.AddWithValue("@e", Recortar(error, 500));
                    cmd.Parameters.AddWithValue("@i", id);
                    cmd.ExecuteNonQuery();
                }
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Example: Recortar("abcdef", 4) gives "abcd". Null or empty gives "".
        /// </summary>
        private static string Recortar(string? s, int max) => string.IsNullOrEmpty(s) ? "" : s.Length > max ? s[..max] : s;
        private sealed class ConfigCorreoAlertas
        {
            public string Smtp = ""; public int Puerto = 587; public string Usuario = "";
            public string Password = ""; public bool Ssl = true; public string NombreRemitente = "";
        }

        /// <summary>Eventos del catálogo: clave, nombre para la UI y descripción del monto que se compara con el umbral (vacía si el evento no trae monto).</summary>
        public static readonly (string Clave, string Nombre, string Monto)[] Eventos = new[]
        {
            (EvCorteZ,            "Corte Z (cierre de caja)",          "total vendido en el corte"),
            (EvCancelacion,       "Cancelación de venta",              "total de la venta cancelada"),
            (EvRetiro,            "Retiro de efectivo",                "monto retirado"),
            (EvIncremento,        "Entrada de efectivo a caja",        "monto ingresado"),
            (EvDevolucion,        "Devolución de mercancía",           ""),
            (EvVentaAlta,         "Venta de monto alto",               "total del ticket"),
            (EvDescuentoAlto,     "Descuento alto en una venta",       "descuento en pesos"),
            (EvArqueoDiferencia,  "Arqueo con diferencia de efectivo", "diferencia en pesos (faltante o sobrante)"),
            (EvAutorizacion,      "Autorización de supervisor concedida", ""),
            // Vigilancia al dueño (V332): TODO o por hallazgo del campanazo.
            (EvVigilancia,        "Vigilancia: TODO lo de abajo",                   ""),
            (PrefijoVigilancia + "STOCK",      "Vigilancia: stock bajo / agotado",               ""),
            (PrefijoVigilancia + "INVENTARIO", "Vigilancia: existencias negativas",              ""),
            (PrefijoVigilancia + "CADUCIDAD",  "Vigilancia: productos por caducar",              ""),
            (PrefijoVigilancia + "CARTERA",    "Vigilancia: cartera vencida (clientes)",         ""),
            (PrefijoVigilancia + "CXP",        "Vigilancia: cuentas por pagar vencidas",         ""),
            (PrefijoVigilancia + "FALTANTE",   "Vigilancia: faltante de caja",                   ""),
            (PrefijoVigilancia + "CANCELACIONES", "Vigilancia: cancelaciones del día",          ""),
            (PrefijoVigilancia + "BAJOCOSTO",  "Vigilancia: ventas por debajo del costo",        ""),
            (PrefijoVigilancia + "CFDIPEND",   "Vigilancia: CFDI sin timbrar",                   ""),
            (PrefijoVigilancia + "SINFACTURAR","Vigilancia: ventas sin facturar",                ""),
            (PrefijoVigilancia + "META",       "Vigilancia: meta de ventas",                     ""),
            (PrefijoVigilancia + "OFERTA",     "Vigilancia: ofertas por terminar",               ""),
            (PrefijoVigilancia + "LICENCIA",   "Vigilancia: licencia por vencer",                ""),
            (PrefijoVigilancia + "INACTIVOS",  "Vigilancia: clientes inactivos",                 ""),
            (PrefijoVigilancia + "SINVENTA",   "Vigilancia: productos sin venta",                ""),
            (PrefijoVigilancia + "ALERTAS",    "Vigilancia: alertas que no se pudieron enviar",  ""),
        };

        /// <summary>
        /// One static client shared by all Telegram sends, each limited to 20 seconds.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// MinValue means "never"; UltimoDespachoUtc reports it as null, and the interval checks
        /// treat it as long overdue.
        /// </summary>
        private static DateTime _ultimoDespachoUtc = DateTime.MinValue;
        private static DateTime _ultimaVigilanciaUtc = DateTime.MinValue;
    }
}
