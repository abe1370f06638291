using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Servicios
{
    /// <summary>Avisa al cloud que hay datos nuevos sin
    /// bloquear el punto de venta y sin tragarse el error en silencio.
    ///
    /// <para>Diagnostica con <see cref="AppLogger"/>, limita (una ráfaga de
    /// ventas no satura al cloud con un aviso por ticket) y reporta al
    /// gateway con las credenciales del interno. Es configurable (URL,
    /// cliente, secreto), con el secreto cifrado vía
    /// <see cref="SecretProtector"/>.</para></summary>
    public static class ToGoNotifier
    {
        // -- Conexión (Configuracion, GLOBAL; se lee con caché de vida) --------

        public const string KeyApiUrl = "TOGO_API_URL";
        public const string KeyCliente = "TOGO_CLIENTE";
        public const string KeySecreto = "TOGO_INTERNO_SECRET";
        public const string ApiUrlDefault = "https://togo.example";

        private static readonly HttpClient _http =
            new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // Último aviso por tipo: dentro de la ventana de 10 s no se repite.
        private static readonly ConcurrentDictionary<string, DateTime> _ultimoAvisoUtc =
            new ConcurrentDictionary<string, DateTime>();
        private static readonly TimeSpan _debounce = TimeSpan.FromSeconds(10);

        // Caché de configuración con vida: se relee cada 60 s.
        private static (string Url, string Cliente, string Secreto)? _cfg;
        private static DateTime _cfgLeidaUtc = DateTime.MinValue;
        private static readonly object _cfgLock = new object();

        // ---------------------------------------------------------------------
        // API pública
        // ---------------------------------------------------------------------

        public static void NotificarVenta(int? idTienda) => Notificar("venta", idTienda);

        public static void NotificarCorte(int? idTienda) => Notificar("corte", idTienda);

        /// <summary>Movimiento de mercancía (traspaso recibido, recepción de
        /// mercancía, ajuste de inventario).</summary>
        public static void NotificarMovimiento(int? idTienda) => Notificar("movimiento", idTienda);

        public static void Notificar(string tipo, int? idTienda)
        {
            try
            {
                var ahora = DateTime.UtcNow;
                // GetOrAdd seeds a new type with DateTime.MinValue, so the first notice of each
                // type always passes the 10 s window.
                var ultimo = _ultimoAvisoUtc.GetOrAdd(tipo, DateTime.MinValue);
                // Debounce is per type: a sale at 0 s is sent, sales at 3 s and 9 s are dropped, a
                // sale at 11 s is sent; "corte" is not held back by recent "venta" notices.
                if (ahora - ultimo < _debounce) return; // una ráfaga no es mil solicitudes
                // The timestamp is set before config is read or the request is sent, so an
                // unconfigured or failed notice still blocks that type for 10 s.
                _ultimoAvisoUtc[tipo] = ahora;

                // Read on the calling thread, but at most once a minute; in between the cached
                // tuple or null comes back without touching the database.
                var cfg = LeerConfig();
                if (cfg == null) return; // no configurado: agente 100% por sondeo

                // El POS no espera la respuesta; un fallo solo se registra.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // TrimEnd avoids a double slash when the configured URL ends in '/'.
                        var url = cfg.Value.Url.TrimEnd('/') + "/v1/interno/notificar";
                        using var req = new HttpRequestMessage(HttpMethod.Post, url);
                        // TryAddWithoutValidation does not throw on unusual header values, which
                        // would otherwise escape into the log instead of being sent.
                        req.Headers.TryAddWithoutValidation("X-ToGo-Cliente", cfg.Value.Cliente);
                        req.Headers.TryAddWithoutValidation("X-ToGo-Secret", cfg.Value.Secreto);
                        req.Content = new StringContent(
                            JsonSerializer.Serialize(new { tipo, id_tienda = idTienda }),
                            Encoding.UTF8, "application/json");

                        // The shared HttpClient times out after 10 s; a timeout surfaces as an
                        // exception and is logged below.
                        using var resp = await _http.SendAsync(req).ConfigureAwait(false);
                        if (!resp.IsSuccessStatusCode)
                            AppLogger.Debug("[ToGoNotifier] " + tipo + ": HTTP " + (int)resp.StatusCode);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Debug("[ToGoNotifier] " + tipo + ": " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                // Outer catch keeps the till running if the debounce or config step throws before
                // the background task starts.
                AppLogger.Debug("[ToGoNotifier] " + ex.Message);
            }
        }

        // ---------------------------------------------------------------------
        // Configuración — GLOBAL + secreto cifrado.
        // ---------------------------------------------------------------------

        private static (string Url, string Cliente, string Secreto)? LeerConfig()
        {
            lock (_cfgLock)
            {
                // Within 60 s of the last attempt the cached value is returned, even when that
                // attempt failed and left null.
                if (DateTime.UtcNow - _cfgLeidaUtc < TimeSpan.FromSeconds(60))
                    return _cfg;
                // Stamped before reading, so a failing read is not retried on every call but only
                // after another 60 s.
                _cfgLeidaUtc = DateTime.UtcNow;

                try
                {
                    var svc = new ConfigService();
                    var cliente = (svc.GetGlobal(KeyCliente) ?? "").Trim();
                    var secreto = SecretProtector.Unprotect(svc.GetGlobal(KeySecreto) ?? "").Trim();
                    var url = (svc.GetGlobal(KeyApiUrl) ?? "").Trim();
                    // An empty URL falls back to the default; client and secret have no default.
                    if (url.Length == 0) url = ApiUrlDefault;

                    // Both client and secret must be non-empty; otherwise the notifier stays off
                    // and callers return silently.
                    _cfg = cliente.Length > 0 && secreto.Length > 0
                        ? (url, cliente, secreto)
                        : ((string, string, string)?)null;
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[ToGoNotifier] config: " + ex.Message);
                    _cfg = null;
                }

                return _cfg;
            }
        }
    }
}
