using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxriZo.Core.Correo;

namespace IxriZo.Configuracion
{
    /// <summary>Código de vinculación para cuenta delegada (flujo device code).</summary>
    public sealed class CodigoVinculacion
    {
        /// <summary>Código que el usuario escribe en el sitio de Microsoft.</summary>
        public string CodigoUsuario { get; init; } = "";

        /// <summary>Página donde se escribe el código.</summary>
        public string UrlVerificacion { get; init; } = "";

        /// <summary>Identificador interno del intento; va al servidor en cada sondeo.</summary>
        public string CodigoDispositivo { get; init; } = "";

        /// <summary>Segundos mínimos entre sondeos. Microsoft lo dicta y hay que respetarlo.</summary>
        public int IntervaloSegundos { get; init; } = 5;

        /// <summary>Segundos de vida del código antes de caducar.</summary>
        public int ExpiraEnSegundos { get; init; } = 900;
    }

    /// <summary>Token de acceso más el refresh token para renovarlo en silencio.</summary>
    public sealed class TokenGraph
    {
        public string AccessToken { get; init; } = "";

        /// <summary>Null cuando se obtuvo en modo aplicación (no hay usuario delegado).</summary>
        public string? RefreshToken { get; init; }

        public DateTime VenceUtc { get; init; }
    }

    /// <summary>
    /// Cliente HTTP contra Microsoft Graph y el servicio de identidad. Solo habla; todas las decisiones
    /// de si hay que renovar o no son puras y están en <see cref="CorreoOAuth"/>.
    ///
    /// Dos credenciales posibles:
    /// • Delegada: el dependiente vincula su cuenta con código (<see cref="IniciarVinculacionAsync"/> /
    ///   <see cref="EsperarVinculacionAsync"/>).
    /// • Aplicación: cédula de la aplicación + buzón fijo, token sin usuario
    ///   (<see cref="ObtenerTokenAplicacionAsync"/>).
    ///
    /// Graph no recibe asunto/cuerpo como texto suelto: envía un JSON con todo (<see cref="EnviarAsync"/>).
    /// </summary>
    public static class GraphCorreoClient
    {
        /// <summary>Un solo cliente en toda la app (no se instancia uno nuevo por correo).</summary>
        private static readonly HttpClient _http = new HttpClient
            { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>Token en caché: clave → token. Se conserva entre envíos; un token vencido no se reusa.</summary>
        private static readonly Dictionary<string, TokenGraph> _cache = new();
        /// <summary>
        /// Every read and write of _cache goes through this lock, because Dictionary is not
        /// thread-safe and sends can overlap.
        /// </summary>
        private static readonly object _candado = new();

        // ---------- Modo aplicación (client_credentials) ----------

        /// <summary>
        /// Pide un token de aplicación contra el directorio indicado. No hay usuario delegado: los envíos
        /// salen todos del mismo buzón fijo.
        /// </summary>
        public static async Task<TokenGraph> ObtenerTokenAplicacionAsync(
            string tenantId, string clientId, string clientSecret, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(tenantId))
                throw new InvalidOperationException(
                    "Falta el Id. de organización (Tenant ID). El modo de aplicación pide un token CONTRA " +
                    "un directorio concreto; 'common' no sirve aquí.");

            // client_id is trimmed but client_secret is sent exactly as given.
            var campos = new Dictionary<string, string>
            {
                ["client_id"]     = clientId?.Trim() ?? "",
                ["client_secret"] = clientSecret ?? "",
                ["scope"]         = CorreoOAuth.Scopes(CorreoProveedor.GraphAplicacion),
                ["grant_type"]    = "client_credentials",
            };

            var json = await PostFormAsync(CorreoOAuth.UrlToken(tenantId), campos, ct).ConfigureAwait(false);
            return LeerToken(json, refreshPrevio: null);
        }

        // ---------- Vinculación por código (delegada) ----------

        /// <summary>Primer paso: pide a Microsoft un código y una página donde escribirlo.</summary>
        public static async Task<CodigoVinculacion> IniciarVinculacionAsync(
            string tenantId, string clientId, CancellationToken ct = default)
        {
            var campos = new Dictionary<string, string>
            {
                ["client_id"] = clientId?.Trim() ?? "",
                ["scope"]     = CorreoOAuth.Scopes(CorreoProveedor.GraphDelegado),
            };

            var json = await PostFormAsync(CorreoOAuth.UrlDeviceCode(tenantId), campos, ct).ConfigureAwait(false);

            return new CodigoVinculacion
            {
                CodigoUsuario      = Texto(json, "user_code"),
                UrlVerificacion    = Texto(json, "verification_uri"),
                CodigoDispositivo  = Texto(json, "device_code"),
                IntervaloSegundos  = Math.Max(1, Entero(json, "interval", 5)),
                ExpiraEnSegundos   = Math.Max(60, Entero(json, "expires_in", 900)),
            };
        }

        /// <summary>
        /// Segundo paso: consulta cada N segundos hasta que Microsoft responde. El bucle termina cuando
        /// hay token, cuando Microsoft rechaza la vinculación o cuando vence el plazo.
        /// </summary>
        public static async Task<TokenGraph> EsperarVinculacionAsync(
            string tenantId, string clientId, CodigoVinculacion codigo,
            IProgress<string>? avance = null, CancellationToken ct = default)
        {
            var campos = new Dictionary<string, string>
            {
                ["client_id"]   = clientId?.Trim() ?? "",
                ["grant_type"]  = "urn:ietf:params:oauth:grant-type:device_code",
                ["device_code"] = codigo.CodigoDispositivo,
            };

            // espera can only grow (through slow_down). It never drops back to the original
            // interval.
            int espera = codigo.IntervaloSegundos;
            var limite = DateTime.UtcNow.AddSeconds(codigo.ExpiraEnSegundos);

            while (DateTime.UtcNow < limite)
            {
                ct.ThrowIfCancellationRequested();
                // The delay comes before each request, so the first poll happens one interval
                // after starting. A delay that begins just before the deadline still ends in one
                // more poll.
                await Task.Delay(TimeSpan.FromSeconds(espera), ct).ConfigureAwait(false);

                // This uses the permissive POST because authorization_pending and slow_down arrive
                // as errors that are part of the normal flow.
                var (json, error) = await PostFormPermisivoAsync(CorreoOAuth.UrlToken(tenantId), campos, ct)
                    .ConfigureAwait(false);

                switch (error)
                {
                    case null:
                        // The device-code response carries its own refresh token, so there is no
                        // earlier one to fall back on.
                        return LeerToken(json, refreshPrevio: null);

                    case "authorization_pending":
                        avance?.Report("Esperando a que se apruebe el acceso...");
                        break;

                    case "slow_down":
                        // Each slow_down adds 5 seconds for the rest of the wait: 5 becomes 10,
                        // then 15.
                        espera += 5; // Microsoft pidió bajar la frecuencia; se respeta
                        break;

                    case "authorization_declined":
                        throw new InvalidOperationException("Se rechazó el acceso desde la cuenta de Microsoft.");

                    case "expired_token":
                        throw new InvalidOperationException(
                            "El código caducó antes de que se aprobara. Vuelva a generar uno.");

                    default:
                        throw new InvalidOperationException(DescribirError(error, Texto(json, "error_description")));
                }
            }

            // This is reached when the local deadline passes without a final answer from
            // Microsoft.
            throw new InvalidOperationException("El código caducó antes de que se aprobara. Vuelva a generar uno.");
        }

        /// <summary>
        /// Renueva el access token con el refresh token guardado. Si no hay refresh token (vinculación
        /// caducada o revocada) falla con un mensaje que le dice al usuario qué hacer.
        /// </summary>
        public static async Task<TokenGraph> RefrescarTokenAsync(
            string tenantId, string clientId, string refreshToken, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(refreshToken))
                throw new InvalidOperationException(
                    "La cuenta no está vinculada. Entre a Configuración de correo y presione \"Vincular cuenta\".");

            var campos = new Dictionary<string, string>
            {
                ["client_id"]     = clientId?.Trim() ?? "",
                ["grant_type"]    = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["scope"]         = CorreoOAuth.Scopes(CorreoProveedor.GraphDelegado),
            };

            var json = await PostFormAsync(CorreoOAuth.UrlToken(tenantId), campos, ct).ConfigureAwait(false);
            // The current refresh token is passed on so it is kept if the response does not
            // include a new one.
            return LeerToken(json, refreshToken);
        }

        // ---------- Cuenta de envío ----------

        /// <summary>Toma un token del caché si todavía sirve; null si hay que renovar.</summary>
        public static TokenGraph? TokenCacheado(string clave)
        {
            lock (_candado)
            {
                if (!_cache.TryGetValue(clave, out var token)) return null;
                // Entries that need renewal are not removed. They stay in the dictionary until
                // GuardarEnCache overwrites them or LimpiarCache runs.
                return CorreoOAuth.RequiereRenovacion(token.AccessToken, token.VenceUtc, DateTime.UtcNow)
                    ? null
                    : token;
            }
        }

        /// <summary>Deja un token en el caché para el siguiente envío.</summary>
        public static void GuardarEnCache(string clave, TokenGraph token)
        {
            lock (_candado)
                _cache[clave] = token;
        }

        /// <summary>Se invoca cuando cambia la cuenta de envío, para no reusar el token de la anterior.</summary>
        public static void LimpiarCache()
        {
            lock (_candado)
                _cache.Clear();
        }

        // ---------- Envío ----------

        /// <summary>
        /// POST al <c>sendMail</c>. Graph responde 202 si aceptó el mensaje; cualquier otra respuesta
        /// se convierte en una excepción con un mensaje legible.
        /// </summary>
        public static async Task EnviarAsync(string urlSendMail, string accessToken, string cuerpoJson,
            CancellationToken ct = default)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, urlSendMail);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            req.Content = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // Accepted (202) is itself a 2xx code, so any success status returns here.
            if (resp.StatusCode == HttpStatusCode.Accepted || resp.IsSuccessStatusCode) return;

            var cuerpo = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException(DescribirErrorGraph(resp.StatusCode, cuerpo));
        }

        /// <summary>
        /// Correo de la cuenta vinculada, para mostrarlo en la configuración. Si el token no sirve devuelve "".
        /// </summary>
        public static async Task<string> ObtenerCuentaVinculadaAsync(string accessToken, CancellationToken ct = default)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status check. A non-success status returns "" rather
            // than throwing, but network failures and invalid JSON still throw.
            var cuerpo = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return "";

            using var json = JsonDocument.Parse(cuerpo);
            var raiz = json.RootElement;
            var mail = Texto(raiz, "mail");
            // mail can be empty or absent, so userPrincipalName is used as the fallback.
            return string.IsNullOrWhiteSpace(mail) ? Texto(raiz, "userPrincipalName") : mail;
        }

        // ---------- Ayudas HTTP y lectura de JSON ----------

        /// <summary>
        /// POST form-urlencoded. Microsoft responde con <c>error</c> dentro de un 400 en varios casos que
        /// NO son fallo real (device_code). Por eso el error se devuelve aparte con
        /// <see cref="PostFormPermisivoAsync"/> y esta variante solo lo convierte en excepción.
        /// </summary>
        private static async Task<JsonElement> PostFormAsync(
            string url, Dictionary<string, string> campos, CancellationToken ct)
        {
            var (json, error) = await PostFormPermisivoAsync(url, campos, ct).ConfigureAwait(false);
            if (error != null)
                throw new InvalidOperationException(DescribirError(error, Texto(json, "error_description")));
            return json;
        }

        /// <summary>
        /// POST que devuelve el error de Microsoft en lugar de lanzar (lo usa el sondeo de vinculación).
        /// Si llega algo que no es JSON (proxy, firewall, portal cautivo) el texto va en la excepción.
        /// </summary>
        private static async Task<(JsonElement json, string? error)> PostFormPermisivoAsync(
            string url, Dictionary<string, string> campos, CancellationToken ct)
        {
            using var contenido = new FormUrlEncodedContent(campos);
            using var resp = await _http.PostAsync(url, contenido, ct).ConfigureAwait(false);
            var cuerpo = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            JsonElement json;
            try
            {
                // Clone copies the element so it stays usable apart from the JsonDocument it was
                // parsed from.
                json = JsonDocument.Parse(cuerpo).RootElement.Clone();
            }
            catch (JsonException)
            {
                // Only the first 200 characters of the body go into the message, so an HTML page
                // does not flood the dialog.
                throw new InvalidOperationException(
                    $"Microsoft respondió algo que no es JSON ({(int)resp.StatusCode}). " +
                    $"Suele ser un proxy o un portal de red de por medio. Detalle: {Recortar(cuerpo, 200)}");
            }

            var error = Texto(json, "error");
            // A missing, non-string or empty "error" value all count as no error.
            return (json, string.IsNullOrEmpty(error) ? null : error);
        }

        private static TokenGraph LeerToken(JsonElement json, string? refreshPrevio)
        {
            var access = Texto(json, "access_token");
            if (string.IsNullOrWhiteSpace(access))
                throw new InvalidOperationException("Microsoft no devolvió token de acceso.");

            var refresh = Texto(json, "refresh_token");
            // Renewal responses may omit refresh_token. In that case the previous one is kept so
            // the link survives. In application mode both are null.
            if (string.IsNullOrWhiteSpace(refresh)) refresh = refreshPrevio;

            return new TokenGraph
            {
                AccessToken  = access,
                RefreshToken = refresh,
                VenceUtc     = CorreoOAuth.CalcularVencimiento(Entero(json, "expires_in", 3600), DateTime.UtcNow),
            };
        }

        /// <summary>Mensajes legibles para los errores que más se ven.</summary>
        private static string DescribirError(string error, string? descripcion)
        {
            var raw = descripcion ?? "";
            // The specific AADSTS codes are checked before the generic error names. For example,
            // invalid_client with AADSTS7000215 gets the wrong-secret message rather than the
            // generic credentials one.
            if (raw.Contains("AADSTS7000215"))
                return "El secreto de cliente es incorrecto. Verifique que se pegó completo el VALOR del secreto (no el Id. del secreto). " +
                       $"Detalle: {Recortar(raw, 200)}";
            if (raw.Contains("AADSTS7000222"))
                return "El secreto de cliente EXPIRÓ. Genere uno nuevo en Entra ID → Registros de aplicaciones → " +
                       "Certificados y secretos, y péguelo aquí.";
            if (raw.Contains("AADSTS700016") || raw.Contains("AADSTS900023"))
                return "No se encontró la aplicación en ese directorio. Revise el Id. de aplicación (Client ID) " +
                       $"y el Id. de organización (Tenant ID). Detalle: {Recortar(raw, 200)}";
            if (raw.Contains("AADSTS7000218"))
                return "El registro de la aplicación no permite flujos de cliente público. En Entra ID → " +
                       "Autenticación, activa \"Permitir flujos de cliente público\"; sin eso no se puede " +
                       "vincular una cuenta con código.";
            if (raw.Contains("AADSTS50194") || raw.Contains("AADSTS50020"))
                return "Esa cuenta no puede usar esta aplicación. Si es una cuenta personal (hotmail.com / " +
                       "outlook.com), el registro en Entra ID debe admitir \"cuentas en cualquier directorio y " +
                       $"cuentas personales de Microsoft\". Detalle: {Recortar(raw, 200)}";
            // invalid_grant is checked only after the AADSTS codes, so a more specific description
            // wins.
            if (error == "invalid_grant")
                return "La vinculación caducó o fue revocada. Entre a Configuración de correo y presione " +
                       $"\"Vincular cuenta\" otra vez. Detalle: {Recortar(raw, 200)}";
            if (error == "invalid_client")
                return $"Credenciales de la aplicación inválidas. Revise Id. de aplicación y secreto. Detalle: {Recortar(raw, 200)}";

            // Unknown errors show Microsoft's description cut to 400 characters, or just the error
            // name when there is no description.
            return string.IsNullOrWhiteSpace(raw)
                ? $"Microsoft rechazó la petición ({error})."
                : Recortar(raw, 400);
        }

        /// <summary>Mensaje legible para los códigos HTTP de Graph sendMail.</summary>
        private static string DescribirErrorGraph(HttpStatusCode codigo, string cuerpo)
        {
            // The body is cut to 300 characters before it goes into any of the messages below.
            var detalle = Recortar(cuerpo, 300);

            return codigo switch
            {
                HttpStatusCode.Unauthorized =>
                    "Microsoft rechazó el token al enviar. Vuelva a guardar la configuración de correo (y si es cuenta " +
                    $"vinculada, vincúlela de nuevo). Detalle: {detalle}",
                HttpStatusCode.Forbidden =>
                    "La aplicación no tiene permiso para enviar por ese buzón. Faltan dos cosas típicas: el permiso " +
                    "Mail.Send CON consentimiento del administrador, y —si se usa una directiva de acceso de aplicación— " +
                    $"que este buzón esté dentro del grupo permitido. Detalle: {detalle}",
                HttpStatusCode.NotFound =>
                    "No se encontró el buzón desde el que se quiere enviar. Revise la cuenta de envío y que tenga licencia " +
                    $"de Exchange Online. Detalle: {detalle}",
                HttpStatusCode.RequestEntityTooLarge =>
                    "El correo pesa más de lo que Graph acepta en un solo envío. Reduzca o comprima los adjuntos. " +
                    $"Detalle: {detalle}",
                (HttpStatusCode)429 =>
                    "Microsoft está limitando el envío (demasiados correos seguidos). Exchange Online permite ~30 " +
                    $"mensajes por minuto por buzón. Espere y reintente. Detalle: {detalle}",
                _ =>
                    $"Microsoft Graph respondió {(int)codigo}. Detalle: {detalle}",
            };
        }

        /// <summary>
        /// Returns "" when the root is not an object, the property is missing, or its value is not
        /// a string. Callers therefore never see null.
        /// </summary>
        private static string Texto(JsonElement json, string propiedad)
            => json.ValueKind == JsonValueKind.Object &&
               json.TryGetProperty(propiedad, out var valor) &&
               valor.ValueKind == JsonValueKind.String
               ? valor.GetString() ?? ""
               : "";

        private static int Entero(JsonElement json, string propiedad, int porDefecto)
        {
            if (json.ValueKind != JsonValueKind.Object ||
                !json.TryGetProperty(propiedad, out var valor))
                return porDefecto;

            if (valor.ValueKind == JsonValueKind.Number && valor.TryGetInt32(out var n)) return n;
            // A number sent as a string is also accepted, for example "900". A number outside int
            // range, or any other kind of value, gives porDefecto.
            return valor.ValueKind == JsonValueKind.String && int.TryParse(valor.GetString(), out var m) ? m : porDefecto;
        }

        private static string Recortar(string? texto, int max)
        {
            texto ??= "";
            // For example, 250 characters with max 200 become the first 200 plus "...". A null
            // input becomes "".
            return texto.Length > max ? texto[..max] + "..." : texto;
        }
    }
}
