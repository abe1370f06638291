using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using IxriZo.Core.Bancario;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Cliente HTTP de NetPay SmartPOS: obtiene el AccessToken (password grant, con caché
/// estática compartida por todas las instancias) y manda las peticiones JSON con él.
/// </summary>
public sealed class NetPaySmartClient
{
    private static readonly object Candado = new();
    private static string? _token;
    private static DateTime _venceUtc;

    private readonly NetPayOptions _opt;
    private readonly HttpClient _http;

    public NetPaySmartClient(NetPayOptions opt, HttpClient? http = null)
    {
        _opt = opt;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(opt.HttpTimeoutSeconds > 0 ? opt.HttpTimeoutSeconds : 30) };
    }

    /// <summary>Olvida el token en caché: la siguiente operación se vuelve a autenticar.</summary>
    public static void LimpiarCacheToken()
    {
        lock (Candado) { _token = null; _venceUtc = DateTime.MinValue; }
    }

    /// <summary>AccessToken vigente; si no hay o ya caducó, lo pide a NetPay.</summary>
    public async Task<string> ObtenerTokenAsync(CancellationToken ct = default)
    {
        lock (Candado)
            if (_token is not null && DateTime.UtcNow < _venceUtc) return _token;

        using var req = new HttpRequestMessage(HttpMethod.Post, Url(_opt.OAuthTokenPath))
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = _opt.Username,
                ["password"] = _opt.Password,
            })
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", _opt.AuthString);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var cuerpo = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new NetPayException("oauth", $"NetPay rechazó la autenticación (HTTP {(int)resp.StatusCode}).", resp.StatusCode);

        using var doc = JsonDocument.Parse(cuerpo);
        var raiz = doc.RootElement;
        var token = raiz.TryGetProperty("access_token", out var t) ? t.GetString() ?? "" : "";
        var expira = raiz.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var s) ? s : 0;
        lock (Candado)
        {
            _token = token;
            _venceUtc = DateTime.UtcNow.AddSeconds(NetPayDespacho.VidaUtilTokenSeg(expira, _opt.TokenRenewMarginSeconds));
        }
        return token;
    }

    /// <summary>
    /// Manda <paramref name="json"/> a la ruta con el token. Devuelve el código HTTP y el cuerpo;
    /// (null, null) si no hubo respuesta (timeout o red).
    /// </summary>
    public async Task<(int? Http, string? Cuerpo)> PostAsync(string ruta, string json, CancellationToken ct)
    {
        var token = await ObtenerTokenAsync(ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Post, Url(ruta))
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // Un 401 es token vencido del lado de NetPay: se olvida para que el siguiente lo renueve.
            if ((int)resp.StatusCode == 401) LimpiarCacheToken();
            return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (HttpRequestException) { return (null, null); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return (null, null); }
    }

    private string Url(string ruta) => _opt.BaseUrl.TrimEnd('/') + "/" + (ruta ?? "").TrimStart('/');
}
