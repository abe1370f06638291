using System.Net.Http;
using IxriZo.Configuracion;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;

namespace IxriZo.Cobranza;

/// <summary>
/// Lee el token del Sistema de Información Económica de Banxico (la llave con la que Banxico
/// permite a una aplicación consultar sus datos en línea) y lo usa para consultar el tipo de
/// cambio FIX en vez de que el usuario lo capture a mano.
///
/// - El token se guarda protegido en la configuración del sistema (SecretProtector); si el
///   texto guardado no se puede leer el sistema no se cae: se reporta como ilegible.
/// - La consulta es GET contra el endpoint de Banxico, con el token en la cabecera Bmx-Token.
/// - Los fallos de red, de tiempo o de respuesta quedan registrados y se reportan como una
///   falla que el capturista puede resolver capturando el tipo de cambio a mano.
/// </summary>
internal static class BanxicoTipoCambioService
{
    private const string ClaveTokenBanxico = "BANXICO_SIE_TOKEN";

    internal static readonly TimeSpan TiempoLimite = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Estado de la llave de Banxico tal como quedó guardada en la configuración del sistema.
    /// Capturado: hay una llave y se puede usar. SinCapturar: nunca se guardó ninguna llave.
    /// Ilegible: se guardó una llave pero el texto no se puede leer en esta máquina, por eso
    /// la pantalla pide capturarla de nuevo en vez de decir siempre «guardada» igual que
    /// cuando la llave sí se lee.
    /// </summary>
    internal enum EstadoToken
    {
        /// <summary>Hay una llave guardada y se puede usar.</summary>
        Capturado,

        /// <summary>Aún no se ha guardado ninguna llave.</summary>
        SinCapturar,

        /// <summary>Se guardó una llave, pero su texto no se puede leer en esta máquina.</summary>
        Ilegible
    }

    /// <summary>
    /// Lee el token tal como está guardado y dice en qué estado quedó, de modo que la pantalla
    /// pueda distinguir entre «no se ha guardado ninguna llave» y «se guardó pero no se lee».
    /// </summary>
    internal static (EstadoToken estado, string token) LeerToken()
    {
        // A missing setting reads as empty, so it falls into SinCapturar.
        string protegido = new ConfigService().Get(ClaveTokenBanxico) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(protegido))
        {
            return (EstadoToken.SinCapturar, string.Empty);
        }

        // A stored value that cannot be unprotected is reported as Ilegible rather than thrown, so
        // the screen can ask to capture it again.
        if (!SecretProtector.TryUnprotect(protegido, out string texto, out _))
        {
            return (EstadoToken.Ilegible, string.Empty);
        }

        // A value that unprotects to blank text is treated as never captured; a usable token comes
        // back trimmed.
        return string.IsNullOrWhiteSpace(texto)
            ? (EstadoToken.SinCapturar, string.Empty)
            : (EstadoToken.Capturado, texto.Trim());
    }

    /// <summary>
    /// Consulta el tipo de cambio FIX en Banxico con el token indicado. Una respuesta no
    /// válida, la falta de conexión o el tiempo agotado se reportan como falla capturable.
    /// </summary>
    internal static async Task<TipoCambioBanxico.Lectura> ConsultarAsync(
        string token,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return TipoCambioBanxico.Lectura.Falla(
                "Para obtener el tipo de cambio en línea hace falta el token del " +
                "Sistema de Información Económica de Banxico. Es gratuito: se solicita en el " +
                "portal de Banxico (SIE API) y se captura en Configuración del sistema → Módulos " +
                "→ «Tipo de cambio (Banxico)».");
        }

        try
        {
            // The 15 s HttpClient timeout raises OperationCanceledException without the caller's
            // token being cancelled, which the filtered catch below tells apart.
            using var http = new HttpClient { Timeout = TiempoLimite };
            using var peticion = new HttpRequestMessage(
                HttpMethod.Get,
                TipoCambioBanxico.UrlOportuno);

            // Banxico pide el token en la cabecera, no en la dirección: así no queda escrito en
            // las bitácoras de los servidores intermedios.
            peticion.Headers.TryAddWithoutValidation("Bmx-Token", token.Trim());
            peticion.Headers.TryAddWithoutValidation("Accept", "application/json");

            using HttpResponseMessage respuesta = await http
                .SendAsync(peticion, ct)
                .ConfigureAwait(false);

            // Non-success codes are logged with the number and turned into a capturable failure;
            // the body is not read.
            if (!respuesta.IsSuccessStatusCode)
            {
                AppLogger.Warn(
                    $"[Banxico] la consulta del FIX respondió {(int)respuesta.StatusCode}");
                return TipoCambioBanxico.Lectura.Falla(
                    TipoCambioBanxico.MotivoHttp((int)respuesta.StatusCode));
            }

            string cuerpo = await respuesta.Content
                .ReadAsStringAsync(ct)
                .ConfigureAwait(false);
            TipoCambioBanxico.Lectura lectura = TipoCambioBanxico.Leer(cuerpo);
            // An unreadable body is only logged here; the failed Lectura is still returned so the
            // user sees its reason.
            if (!lectura.Ok)
            {
                AppLogger.Warn(
                    "[Banxico] la respuesta del FIX no trae un dato que se pueda leer");
            }
            return lectura;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            AppLogger.Warn("[Banxico] la consulta del FIX no respondió a tiempo");
            return TipoCambioBanxico.Lectura.Falla(
                "Banxico no respondió a tiempo. Vuelva a intentarlo en unos minutos o capture el tipo de cambio a mano.");
        }
        catch (HttpRequestException e)
        {
            AppLogger.Warn("[Banxico] sin conexión al consultar el FIX: " + e.Message);
            return TipoCambioBanxico.Lectura.Falla(
                "No hubo conexión con Banxico (sin internet o el servicio no se alcanza " +
                "desde esta computadora). Vuelva a intentarlo o capture el tipo de cambio a mano.");
        }
    }
}
