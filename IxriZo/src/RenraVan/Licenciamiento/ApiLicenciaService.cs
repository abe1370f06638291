using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;

namespace RenraVan.Licenciamiento;

// Cliente HTTP del servidor de licencias.
public sealed class ApiLicenciaService : ILicenciaService
{
    private readonly HttpClient _http;
    private readonly string _apiKey;

    public ApiLicenciaService(string baseUrl, string apiKey, HttpClient? http = null)
    {
        _http = http ?? new HttpClient();
        // The trailing slash makes relative routes append to the base path. A base ending in /api
        // becomes /api/, so "activar" resolves to /api/activar; without the slash it would resolve
        // to /activar.
        _http.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        // This is only an outer cap. Post sets the real per-attempt limit with its own token,
        // which is 5 s for startup revalidation.
        _http.Timeout = TimeoutActivacion;
        _apiKey = apiKey ?? string.Empty;
    }

    public ResultadoActivacion ValidarYActivar(string licenseKey, string fingerprint,
        string nombreEquipo, string ip, string version)
    {
        // Malformed keys are rejected locally and never reach the server.
        if (!LicenseKey.FormatoValido(licenseKey))
            return ResultadoActivacion.Error("CLAVE_INVALIDA", "La clave debe tener 25 caracteres.");

        // Componentes del equipo para reporte. Si no se pueden leer, se envian vacios
        // sin bloquear la activacion.
        ComponentesEquipo c;
        try { c = Fingerprint.Componentes(); }
        catch { c = new ComponentesEquipo(); }

        var cuerpo = new
        {
            licenseKey,
            fingerprint,
            nombreEquipo,
            ip,
            version,
            discoSerie = c.DiscoSerie,
            boardSerie = c.BoardSerie,
            equipoUuid = c.EquipoUuid,
            soVersion = c.SoVersion,
            cpu = c.Cpu,
            ramMb = c.RamMb,
            componentes = c.Json
        };
        // La activacion usa el timeout largo (30 s) y reintenta una vez.
        return Post("activar", cuerpo, revalidacionDeArranque: false);
    }

    // Timeout de la activacion: 30 segundos.
    private static readonly TimeSpan TimeoutActivacion = TimeSpan.FromSeconds(30);

    public ResultadoActivacion Revalidar(string licenseKey, string fingerprint)
    {
        if (!LicenseKey.FormatoValido(licenseKey))
            return ResultadoActivacion.Error("CLAVE_INVALIDA", "Formato de clave invalido.");
        return Post("revalidar", new { licenseKey, fingerprint }, revalidacionDeArranque: true);
    }

    // Una falla de red, timeout o status 5xx se reintenta (salvo en la revalidacion de
    // arranque) y, si persiste, se comunica como error de conexion o de servidor.
    //
    // La revalidacion de arranque tiene 5 segundos y un solo intento, para que un
    // servidor caido no retrase el arranque.
    private static readonly TimeSpan TimeoutRevalidacion = TimeSpan.FromSeconds(5);

    private ResultadoActivacion Post(string ruta, object cuerpo, bool revalidacionDeArranque)
    {
        // Conductor del timeout: revalidacion de arranque usa la versión corta;
        // otros llamadores (Activar) usan la versión larga de activación (30 s).
        var timeoutPorIntento = revalidacionDeArranque ? TimeoutRevalidacion : TimeoutActivacion;
        // Arranque revalida contra el servidor con un solo intento para no trabar el
        // login si no hay conexion; las operaciones normales reintentan un poco mas.
        int intentos = revalidacionDeArranque ? 1 : 2;
        Exception? ultimoMotivo = null;
        for (int i = 0; i < intentos; i++)
        {
            try
            {
                // Built inside the loop because an HttpRequestMessage cannot be sent twice.
                using var req = new HttpRequestMessage(HttpMethod.Post, ruta)
                {
                    Content = JsonContent.Create(cuerpo)
                };
                if (!string.IsNullOrEmpty(_apiKey))
                    req.Headers.Add("X-Api-Key", _apiKey);

                // CancellationTokenSource con el timeout del intento actual
                // (timeoutPorIntento).
                using var cts = new CancellationTokenSource(timeoutPorIntento);
                using var resp = _http.Send(req, cts.Token);
                // A 401 is returned at once and never retried.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    return ResultadoActivacion.Error("NO_AUTORIZADO", "La aplicacion no esta autorizada (API key invalida).");

                // Leer el cuerpo como texto antes de deserializar: si no es JSON
                // (p.ej. nginx respondiendo un HTML 404/502 durante un reinicio o caida),
                // no queremos exponer al cajero un mensaje tecnico tipo
                // "'<' is an invalid start of a value". Mostramos uno amable.
                string cuerpoTexto;
                using (var sr = new StreamReader(resp.Content.ReadAsStream()))
                    cuerpoTexto = sr.ReadToEnd();

                // Un 5xx se reintenta y, si persiste, se informa como fallo del servidor.
                if (!resp.IsSuccessStatusCode)
                {
                    // Only 5xx answers are retried, after a 3 s pause, while attempts remain. A
                    // 4xx falls through and returns immediately. Worst case for activation: 30 s +
                    // 3 s + 30 s, about 63 s.
                    if ((int)resp.StatusCode >= 500 && i < intentos - 1) { Thread.Sleep(3000); continue; }
                    // During startup revalidation, a 5xx uses the same code as an unreachable
                    // server, so callers treat it as a connection failure.
                    if (revalidacionDeArranque && (int)resp.StatusCode >= 500)
                        return ResultadoActivacion.Error("ERROR_CONEXION", $"El servidor de licencias respondio {(int)resp.StatusCode}.");
                    return ResultadoActivacion.Error("ERROR_SERVIDOR", $"El servidor de licencias respondio {(int)resp.StatusCode}. Intente de nuevo en un momento.");
                }

                // Only the very first character is checked. A body with leading whitespace before
                // the JSON is treated as non-JSON.
                if (string.IsNullOrWhiteSpace(cuerpoTexto) ||
                    (cuerpoTexto[0] != '{' && cuerpoTexto[0] != '['))
                {
                    return ResultadoActivacion.Error(
                        revalidacionDeArranque ? "ERROR_CONEXION" : "RESPUESTA_INVALIDA",
                        "Respuesta inesperada del servidor de licencias. Verifique su conexion o reintente.");
                }

                var r = JsonSerializer.Deserialize<ResultadoActivacion>(cuerpoTexto, Json);
                return r ?? ResultadoActivacion.Error("SIN_RESPUESTA", "El servidor no devolvio respuesta.");
            }
            // Fallo inesperado de red/timeout/socket cerrado: se reintenta solo si no es
            // el ultimo intento; si falla siempre, ultimoMotivo conserva el detalle tecnico.
            catch (Exception ex)
            {
                // Any exception in the attempt lands here and is retried the same way as a network
                // error, including a failure while reading or parsing the body.
                ultimoMotivo = ex;
                if (i < intentos - 1) Thread.Sleep(2000);
            }
        }
        // A token timeout surfaces as an OperationCanceledException. The message then cites the
        // per-attempt limit, 5 or 30 seconds, not the total time spent.
        bool fueTimeout = ultimoMotivo is System.OperationCanceledException;
        return ResultadoActivacion.Error("ERROR_CONEXION",
            fueTimeout
                ? $"El servidor de licencias no respondio en {(int)timeoutPorIntento.TotalSeconds} segundos."
                : "No se pudo contactar al servidor de licencias: " + (ultimoMotivo?.Message ?? "sin detalle"));
    }

    /// <summary>
    /// Case-insensitive, so camelCase fields from the server bind to the PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
