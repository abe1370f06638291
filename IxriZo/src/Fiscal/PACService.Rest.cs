using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace IxriZo.Fiscal;

internal sealed partial class PACService
{
    /// <summary>
    /// POST de un JSON al PAC REST con la credencial de la configuración. Regresa el cuerpo de la
    /// respuesta; un estado HTTP de error se lanza como <see cref="InvalidOperationException"/> con
    /// el texto del PAC (así se reconoce un timbre previo).
    /// </summary>
    private async Task<string> PostJsonAsync(string url, string payload)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };
        var token = !string.IsNullOrWhiteSpace(_config.UsuarioPAC) ? _config.UsuarioPAC : _config.PasswordPAC;
        if (!string.IsNullOrWhiteSpace(token))
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token.Trim());
        using var response = await _httpPACJson.SendAsync(req);
        var respuesta = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"PAC REST respondió {(int)response.StatusCode}: {Limitar(respuesta)}");
        return respuesta;
    }

    /// <summary>
    /// Timbrado con SW Sapien (servicio v4 en Base64): el XML sellado va en Base64 como archivo
    /// «xml» de un formulario, con el token en Authorization; la respuesta trae data.cfdi y data.uuid.
    /// </summary>
    private async Task<PACResponse> TimbrarSwSapienAsync(string url, string xmlSellado)
    {
        var token = !string.IsNullOrWhiteSpace(_config.UsuarioPAC) ? _config.UsuarioPAC : _config.PasswordPAC;
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Para SW Sapien se requiere el token en UsuarioPAC.");

        using var form = new MultipartFormDataContent();
        var archivo = new ByteArrayContent(Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlSellado))));
        archivo.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("text/xml");
        form.Add(archivo, "xml", "xml");
        using var req = new HttpRequestMessage(HttpMethod.Post, NormalizarEndpointSwStamp(url)) { Content = form };
        req.Headers.TryAddWithoutValidation("Authorization", "bearer " + token.Trim());
        using var response = await _httpPACJson.SendAsync(req);
        var respuesta = await response.Content.ReadAsStringAsync();

        string uuid = "", cfdi = "", mensaje = "";
        try
        {
            using var doc = JsonDocument.Parse(respuesta);
            if (TryGetPropertyIgnoreCase(doc.RootElement, "data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                uuid = LeerCampo(data, "uuid");
                cfdi = LeerCampo(data, "cfdi");
            }
            mensaje = LeerCampo(doc.RootElement, "message") + " " + LeerCampo(doc.RootElement, "messageDetail");
        }
        catch (JsonException) { mensaje = Limitar(respuesta); }

        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(uuid))
        {
            if (TryRecuperarTimbrePrevio(null, mensaje, cfdi, xmlSellado, out var recuperado))
                return recuperado!;
            throw new InvalidOperationException($"SW Sapien respondió {(int)response.StatusCode}: {mensaje.Trim()}");
        }

        var xml = string.IsNullOrWhiteSpace(cfdi) ? xmlSellado : IntentarDecodificarBase64(cfdi);
        return new PACResponse { UUID = uuid, XmlTimbrado = xml };
    }
}
