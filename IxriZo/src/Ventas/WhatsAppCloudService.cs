using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using IxriZo.Configuracion;
using Newtonsoft.Json.Linq;

namespace IxriZo.Ventas;

/// <summary>
/// Envío por la API oficial de WhatsApp Cloud (Graph API de Meta) con el Phone Number ID
/// y el token de la caja (WA_CLOUD_PHONE_NUMBER_ID / WA_CLOUD_ACCESS_TOKEN).
/// </summary>
public static class WhatsAppCloudService
{
    private const string Graph = "https://graph.facebook.com/v19.0/";
    private static readonly HttpClient _http = new();

    private static string PhoneId => ConfigCaja.Get("WA_CLOUD_PHONE_NUMBER_ID", "").Trim();

    private static string Token
    {
        get
        {
            var guardado = ConfigCaja.Get("WA_CLOUD_ACCESS_TOKEN", "");
            if (string.IsNullOrWhiteSpace(guardado)) return string.Empty;
            // Cifrado por SecretProtector; las configuraciones viejas lo traen en claro.
            try { return IxriZo.Helpers.SecretProtector.Unprotect(guardado).Trim(); }
            catch { return guardado.Trim(); }
        }
    }

    /// <summary>Hay Phone Number ID y token: se puede enviar sin abrir el chat.</summary>
    public static bool IsConfigurado => PhoneId.Length > 0 && Token.Length > 0;

    /// <summary>Prueba las credenciales escritas; devuelve el número y nombre verificados.</summary>
    public static async Task<string> ProbarConexionAsync(string phoneId, string token, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Graph + phoneId + "?fields=display_phone_number,verified_name");
        var json = await EnviarAsync(req, token, ct).ConfigureAwait(false);
        return $"{json.Value<string>("display_phone_number")} ({json.Value<string>("verified_name")})";
    }

    /// <summary>Envía un texto; devuelve el wamid del mensaje.</summary>
    public static Task<string> EnviarTextoAsync(string numero, string texto, CancellationToken ct = default)
        => EnviarMensajeAsync(new JObject
        {
            ["messaging_product"] = "whatsapp",
            ["to"] = numero,
            ["type"] = "text",
            ["text"] = new JObject { ["body"] = texto }
        }, ct);

    /// <summary>Sube el archivo y lo envía como documento con su mensaje; devuelve el wamid.</summary>
    public static async Task<string> EnviarDocumentoAsync(string numero, string ruta, string nombreArchivo, string mensaje, CancellationToken ct = default)
    {
        string idMedia;
        using (var contenido = new MultipartFormDataContent())
        {
            var archivo = new ByteArrayContent(File.ReadAllBytes(ruta));
            archivo.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            contenido.Add(new StringContent("whatsapp"), "messaging_product");
            contenido.Add(new StringContent("application/pdf"), "type");
            contenido.Add(archivo, "file", nombreArchivo);
            using var req = new HttpRequestMessage(HttpMethod.Post, Graph + PhoneId + "/media") { Content = contenido };
            idMedia = (await EnviarAsync(req, Token, ct).ConfigureAwait(false)).Value<string>("id");
        }

        return await EnviarMensajeAsync(new JObject
        {
            ["messaging_product"] = "whatsapp",
            ["to"] = numero,
            ["type"] = "document",
            ["document"] = new JObject { ["id"] = idMedia, ["filename"] = nombreArchivo, ["caption"] = mensaje }
        }, ct).ConfigureAwait(false);
    }

    private static async Task<string> EnviarMensajeAsync(JObject cuerpo, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Graph + PhoneId + "/messages")
        {
            Content = new StringContent(cuerpo.ToString(), System.Text.Encoding.UTF8, "application/json")
        };
        var json = await EnviarAsync(req, Token, ct).ConfigureAwait(false);
        return (string)json["messages"]?[0]?["id"] ?? string.Empty;
    }

    /// <summary>Manda la petición con el token; un error de Meta sale como WhatsAppCloudException.</summary>
    private static async Task<JObject> EnviarAsync(HttpRequestMessage req, string token, CancellationToken ct)
    {
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var texto = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        JObject json;
        try { json = JObject.Parse(string.IsNullOrWhiteSpace(texto) ? "{}" : texto); }
        catch (Newtonsoft.Json.JsonException) { json = new JObject(); }
        if (!resp.IsSuccessStatusCode)
            throw new WhatsAppCloudException((string)json["error"]?["message"] ?? $"HTTP {(int)resp.StatusCode}");
        return json;
    }
}
