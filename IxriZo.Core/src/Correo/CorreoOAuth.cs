namespace IxriZo.Core.Correo;

/// <summary>
/// Reglas puras de acceso a Microsoft 365 para la salida de correo.
///
/// Tres modos:
/// <list type="bullet">
///   <item><description><see cref="CorreoProveedor.SmtpBasico"/> — nada de este archivo lo usa.</description></item>
///   <item><description><see cref="CorreoProveedor.GraphAplicacion"/> — <b>client credentials</b>: la app entra sola
///   (<c>POST /oauth2/v2.0/token</c> con scope <c>https://graph.microsoft.com/.default</c>), sin sesión que abrir
///   ni código que teclear. Envía desde un buzón nombrado, no como persona.</description></item>
///   <item><description><see cref="CorreoProveedor.GraphDelegado"/> — autenticación de dispositivo
///   (<c>/oauth2/v2.0/devicecode</c> → <c>/oauth2/v2.0/token</c>, scope <c>offline_access User.Read Mail.Send</c>).
///   Envía como el dueño del token.</description></item>
/// </list>
/// </summary>
public static class CorreoOAuth
{
    /// <summary>Anfitrión del identity platform de Microsoft (v2.0).</summary>
    public const string Login = "https://login.microsoftonline.com";

    /// <summary>API de Microsoft Graph a la que apunta el envío.</summary>
    public const string Graph = "https://graph.microsoft.com/v1.0";

    /// <summary>
    /// Margen con el que se renueva el token antes de su vencimiento real (segundos): renovar en el último
    /// instante deja que un envío en curso tope con un token ya vencido.
    /// </summary>
    public const int MargenRenovacionSegundos = 300;

    /// <summary>
    /// Autoridad del URL del token/devicecode: el inquilino indicado o <c>common</c> si no se indicó ninguno.
    /// </summary>
    public static string Autoridad(string tenantId)
    {
        // Only a non-blank tenant becomes the authority, trimmed so stray spaces never reach the
        // URL; a blank or null tenant falls through to "common".
        if (!string.IsNullOrWhiteSpace(tenantId)) return tenantId.Trim();
        return "common";
    }

    /// <summary>URL del endpoint del token considerando el inquilino.</summary>
    public static string UrlToken(string tenantId)
        => Login + "/" + Autoridad(tenantId) + "/oauth2/v2.0/token";

    /// <summary>URL del devicecode (sólo aplica al flujo delegado; en aplicación no se abre sesión).</summary>
    public static string UrlDeviceCode(string tenantId)
        => Login + "/" + Autoridad(tenantId) + "/oauth2/v2.0/devicecode";

    /// <summary>
    /// Scopes del flujo:
    /// - Aplicación: <c>https://graph.microsoft.com/.default</c> — client credentials exige el scope de recurso; el alcance real
    ///   lo decide el permiso <c>Mail.Send</c> de aplicación más el consentimiento de administrador.
    /// - Delegado: <c>offline_access User.Read Mail.Send</c>.
    /// </summary>
    public static string Scopes(CorreoProveedor proveedor)
        => proveedor == CorreoProveedor.GraphAplicacion
            ? "https://graph.microsoft.com/.default"
            : "offline_access User.Read Mail.Send";

    /// <summary>
    /// URL exacta de la acción de envío:
    /// - Delegado: <c>POST /v1.0/me/sendMail</c> — "me" es el dueño del token de sesión.
    /// - Aplicación: <c>POST /v1.0/users/{buzón}/sendMail</c> — la app entra como <b>ella</b>, no como persona,
    ///   así que "me" no existe; hay que nombrar el buzón desde el que se envía (<paramref name="cuentaEnvio"/>).
    /// </summary>
    /// <exception cref="ArgumentException">Modo de aplicación sin buzón de envío.</exception>
    public static string UrlSendMail(CorreoProveedor proveedor, string cuentaEnvio)
    {
        // Every provider except the application mode, SMTP included, gets the delegated "me"
        // route, so callers must check EsGraph before using this URL.
        if (proveedor != CorreoProveedor.GraphAplicacion) return Graph + "/me/sendMail";

        // Null and whitespace are treated alike, so a mailbox of only spaces is rejected just like
        // a missing one.
        string buzon = (cuentaEnvio ?? string.Empty).Trim();
        if (buzon.Length == 0)
            throw new ArgumentException(
                "El modo Entra ID (aplicación) necesita el buzón desde el que se envía: el token es de la app, no de una persona, " +
                "así que Graph no puede adivinar el remitente.", nameof(cuentaEnvio));
        // Se escapa el buzón completo para que viaje como un solo segmento de la ruta.
        return Graph + "/users/" + Uri.EscapeDataString(buzon) + "/sendMail";
    }

    /// <summary>
    /// Indica si hace falta pedir un token nuevo: no hay token, o vence dentro del margen. Recibe las fechas en UTC.
    /// </summary>
    public static bool RequiereRenovacion(string? tokenActual, DateTime venceUtc, DateTime ahoraUtc, int margenSegundos = MargenRenovacionSegundos)
    {
        // With no token at hand the expiry date is meaningless, so renewal is forced regardless of
        // venceUtc.
        if (string.IsNullOrWhiteSpace(tokenActual)) return true;
        // The comparison is inclusive: with the 300-second margin, a token expiring at 12:05:00
        // counts as due at exactly 12:00:00, not a tick later.
        return ahoraUtc.AddSeconds(margenSegundos) >= venceUtc;
    }

    /// <summary>Fecha UTC en que vence un token recién otorgado (<c>expires_in</c> es segundos relativo al instante del otorgamiento).</summary>
    public static DateTime CalcularVencimiento(int expiresInSegundos, DateTime ahoraUtc)
        => expiresInSegundos <= 0 ? ahoraUtc : ahoraUtc.AddSeconds(expiresInSegundos);

    /// <summary>¿El proveedor necesita una cuenta vinculada antes de mandar nada? Sólo el delegado.</summary>
    public static bool RequiereVinculacion(CorreoProveedor proveedor) => proveedor == CorreoProveedor.GraphDelegado;

    /// <summary>¿Es alguno de los dos modos de Graph (no de SMTP Básico)?</summary>
    public static bool EsGraph(CorreoProveedor proveedor)
        => proveedor is CorreoProveedor.GraphAplicacion or CorreoProveedor.GraphDelegado;

    /// <summary>
    /// Valor canónico con que se guarda un proveedor: <c>GRAPH_APP</c>, <c>GRAPH_USER</c> o <c>SMTP</c>.
    /// </summary>
    public static string AClave(CorreoProveedor proveedor) => proveedor switch
    {
        CorreoProveedor.GraphAplicacion => "GRAPH_APP",
        CorreoProveedor.GraphDelegado   => "GRAPH_USER",
        _                                => "SMTP",
    };

    /// <summary>Contrato inverso de <see cref="AClave"/>. Una clave que no es ninguna cae a <see cref="CorreoProveedor.SmtpBasico"/>.</summary>
    public static CorreoProveedor DeClave(string clave) => (clave ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "GRAPH_APP"  => CorreoProveedor.GraphAplicacion,
        "GRAPH_USER" => CorreoProveedor.GraphDelegado,
        _            => CorreoProveedor.SmtpBasico,
    };
}
