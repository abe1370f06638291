using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Correo;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Configuracion;

/// <summary>
/// Attachment for a mail: either a file on disk or bytes already in memory. Nombre is the file name
/// the recipient sees and also picks the MIME type.
/// </summary>
public sealed class AdjuntoCorreo
{
    public string Nombre { get; init; } = "";
    /// <summary>Ruta de un archivo a adjuntar (se toma de aquí si <see cref="Contenido"/> viene vacío).</summary>
    public string? Ruta { get; init; }
    /// <summary>Contenido del adjunto ya armado en memoria (p. ej. el archivo XML del CFDi).</summary>
    public byte[]? Contenido { get; init; }

    public static AdjuntoCorreo DeArchivo(string ruta)
        => new() { Nombre = Path.GetFileName(ruta), Ruta = ruta };

    public static AdjuntoCorreo DeBytes(string nombre, byte[] datos)
        => new() { Nombre = nombre, Contenido = datos };

    /// <summary>
    /// In-memory content wins over the path. An attachment that yields null is skipped by both send
    /// paths instead of failing the send.
    /// </summary>
    public byte[]? Leer()
    {
        // An empty array counts as absent, so Ruta is used in that case.
        if (Contenido is { Length: > 0 }) return Contenido;
        // A missing file returns null rather than throwing, so the mail goes out without that
        // attachment.
        if (!string.IsNullOrWhiteSpace(Ruta) && File.Exists(Ruta)) return File.ReadAllBytes(Ruta);
        return null;
    }
}

/// <summary>
/// Configuración del correo de la empresa. <b>Hay dos maneras de enviar y esta clase cubre las dos</b>:
/// SMTP (Gmail, servidor propio…) y Microsoft Graph mediante OAuth 2.0 (Microsoft 365 y cuentas personales).
/// <para>
/// En Microsoft 365 SMTP AUTH suele venir deshabilitado en el tenant y el servicio devuelve
/// <i>535 5.7.139 Authentication unsuccessful</i>, que se ve como un error de clave y no lo es.
/// Graph funciona y además no depende de la salida SMTP de la caja.
/// </para>
/// </summary>
public sealed class CorreoConfig
{
    public CorreoProveedor Proveedor { get; init; }

    // SMTP
    public string Smtp { get; init; } = "";
    public int Puerto { get; init; } = 587;
    public string Usuario { get; init; } = "";
    public string Password { get; init; } = "";
    /// <summary>Para SMTP: StartTLS (587). Para los puertos 25/80/3535, auto-TLS.</summary>
    public bool Ssl { get; init; } = true; // retrocompatibilidad: si no se indica se toma el valor histórico

    // Microsoft Graph
    public string TenantId { get; init; } = "";
    public string ClientId { get; init; } = "";
    public string ClientSecret { get; init; } = "";
    /// <summary>Refresh token de la cuenta delegada que se vinculó ("Vincular cuenta").</summary>
    public string RefreshToken { get; init; } = "";

    /// <summary>Buzón que envía por Graph.</summary>
    public string CuentaEnvio { get; init; } = "";

    /// <summary>Nombre visible del remitente. Aplica a los dos caminos.</summary>
    public string NombreRemitente { get; init; } = "";

    /// <summary>
    /// Dirección desde la que sale el correo. En SMTP es el usuario de la autenticación; en Graph el
    /// buzón de envío.
    /// </summary>
    public string CuentaOrigen
        => CorreoOAuth.EsGraph(Proveedor) ? CuentaEnvio : Usuario;

    /// <summary>
    /// Each provider checks only the fields its own path uses. Delegated Graph does not require
    /// TenantId or CuentaEnvio here.
    /// </summary>
    public bool EsValido
        => Proveedor switch
        {
            CorreoProveedor.GraphAplicacion => !string.IsNullOrWhiteSpace(TenantId)
                && !string.IsNullOrWhiteSpace(ClientId)
                && !string.IsNullOrWhiteSpace(ClientSecret)
                && !string.IsNullOrWhiteSpace(CuentaEnvio),

            CorreoProveedor.GraphDelegado => !string.IsNullOrWhiteSpace(ClientId)
                                            && !string.IsNullOrWhiteSpace(RefreshToken),

            _ => !string.IsNullOrWhiteSpace(Smtp)
                && Puerto > 0
                && !string.IsNullOrWhiteSpace(Usuario)
                && !string.IsNullOrWhiteSpace(Password),
        };

    /// <summary>Mensaje para el anuncio cuando la configuración está <b>incompleta</b>.</summary>
    public string QueFalta
        => Proveedor switch
        {
            CorreoProveedor.GraphAplicacion =>
                "Faltan datos del registro de Entra ID (organización, aplicación, secreto o buzón de envío).",
            CorreoProveedor.GraphDelegado =>
                "La cuenta no está vinculada. Vaya a Configuración → Correo electrónico y presione \"Vincular cuenta\".",
            _ => "Falta configurar el servidor SMTP en Configuración → Correo electrónico.",
        };
}

public static class CorreoService
{
    // ─────────────────────── Config ───────────────────────

    /// <summary>
    /// Lee la configuración ya <b>descifrada</b>. Devuelve <c>null</c> si no hay fila <b>o si falla la lectura</b>.
    /// <see cref="HayConfiguracionValida"/> usa <see cref="ObtenerConfig(out Exception)"/> para
    /// distinguir "falta configurar" de "falló la lectura".
    /// </summary>
    public static CorreoConfig? ObtenerConfig()
        => ObtenerConfig(out _);

    /// <summary>
    /// Variante que informa el fallo, para que el anuncio pueda decir "revise la conexión" en vez de
    /// "falta configurar el correo".
    /// </summary>
    public static CorreoConfig? ObtenerConfig(out Exception? error)
    {
        // Set before the try so callers can rely on null meaning the read succeeded.
        error = null;
        try
        {
            // Makes sure the table exists before reading, so a fresh database reads as "no row"
            // and not as an error.
            ConfiguracionSchemaHelper.AsegurarTablas();
            using var cn = SqlConnectionFactory.OpenNew("ObtenerConfig");
            using var cmd = new SqlCommand(@"
SELECT TOP 1 Smtp, Puerto, Usuario, Password, Ssl, NombreRemitente,
       Proveedor, TenantId, ClientId, ClientSecret, RefreshToken, CuentaEnvio
  FROM ConfigCorreo ORDER BY IdConfigCorreo DESC", cn);
            using var dr = cmd.ExecuteReader();
            // No row returns null with error left null, which callers treat as "not configured".
            if (!dr.Read()) return null;

            // Missing columns read as empty, or as the defaults 587 and true. Secrets come back
            // decrypted from their stored protected form.
            return new CorreoConfig
            {
                Proveedor      = CorreoOAuth.DeClave(Texto(dr, "Proveedor")),
                Smtp           = Texto(dr, "Smtp"),
                Puerto         = Entero(dr, "Puerto", 587),
                Usuario        = Texto(dr, "Usuario"),
                Password       = SecretProtector.Unprotect(Texto(dr, "Password")),
                Ssl            = Booleano(dr, "Ssl", true),
                NombreRemitente= Texto(dr, "NombreRemitente"),
                TenantId       = Texto(dr, "TenantId"),
                ClientId       = Texto(dr, "ClientId"),
                ClientSecret   = SecretProtector.Unprotect(Texto(dr, "ClientSecret")),
                RefreshToken   = SecretProtector.Unprotect(Texto(dr, "RefreshToken")),
                CuentaEnvio    = Texto(dr, "CuentaEnvio"),
            };
        }
        catch (Exception ex)
        {
            // Se registra como Debug: el fallo se devuelve al llamador, que decide cómo informarlo.
            AppLogger.Debug($"[CorreoService.ObtenerConfig] {ex.Message}");
            error = ex;
            return null;
        }
    }

    /// <summary>
    /// ¿Hay configuración de correo <b>usable</b>? Si no, <paramref name="queFalta"/> dice por qué.
    /// </summary>
    public static bool HayConfiguracionValida(out string queFalta)
    {
        // A read failure and a missing row both give null. Only ex tells them apart.
        var cfg = ObtenerConfig(out var ex);
        if (cfg == null && ex != null)
        {
            // The logged folio is shown to the user so the failure can be found in the error log.
            var folio = ErroresUi.Registrar("CorreoService.HayConfiguracionValida", ex);
            queFalta = "No se pudo leer la configuración de correo: revise la conexión con el servidor y vuelva a intentarlo (folio " + folio + ").";
            return false;
        }

        if (cfg == null)
        {
            queFalta = "No hay configuración de correo. Configúrela en Configuración → Correo electrónico.";
            return false;
        }

        // The message is empty exactly when the configuration is valid.
        queFalta = cfg.EsValido ? "" : cfg.QueFalta;
        return cfg.EsValido;
    }

    /// <summary>Guarda la configuración. Los secretos se guardan cifrados y se leen descifrados.</summary>
    public static void Guardar(CorreoConfig cfg)
    {
        ConfiguracionSchemaHelper.AsegurarTablas();

        // Keeps a single row: it updates every existing row, or inserts one if the table is empty.
        // RefreshToken is not in this statement, so saving settings keeps an existing account
        // link.
        string sql = @"
IF EXISTS (SELECT 1 FROM ConfigCorreo)
    UPDATE ConfigCorreo
       SET Smtp = @Smtp, Puerto = @Puerto, Usuario = @Usuario, Password = @Password,
           Ssl = @Ssl, NombreRemitente = @Nombre, Proveedor = @Proveedor,
           TenantId = @TenantId, ClientId = @ClientId, ClientSecret = @ClientSecret,
           CuentaEnvio = @CuentaEnvio, FechaModificacion = " + HorarioSistema.SqlAhora() + @"
ELSE
    INSERT INTO ConfigCorreo (Smtp, Puerto, Usuario, Password, Ssl, NombreRemitente,
                              Proveedor, TenantId, ClientId, ClientSecret, CuentaEnvio)
    VALUES (@Smtp, @Puerto, @Usuario, @Password, @Ssl, @Nombre,
            @Proveedor, @TenantId, @ClientId, @ClientSecret, @CuentaEnvio)";

        using var cn = SqlConnectionFactory.OpenNew("Guardar");
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@Smtp", cfg.Smtp ?? "");
        // A zero or negative port is stored as 587, matching the read default.
        cmd.Parameters.AddWithValue("@Puerto", cfg.Puerto <= 0 ? 587 : cfg.Puerto);
        cmd.Parameters.AddWithValue("@Usuario", cfg.Usuario ?? "");
        cmd.Parameters.AddWithValue("@Password", SecretProtector.Protect(cfg.Password ?? ""));
        cmd.Parameters.AddWithValue("@Ssl", cfg.Ssl);
        cmd.Parameters.AddWithValue("@Nombre", cfg.NombreRemitente ?? "");
        cmd.Parameters.AddWithValue("@Proveedor", CorreoOAuth.AClave(cfg.Proveedor));
        cmd.Parameters.AddWithValue("@TenantId", cfg.TenantId ?? "");
        cmd.Parameters.AddWithValue("@ClientId", cfg.ClientId ?? "");
        cmd.Parameters.AddWithValue("@ClientSecret", SecretProtector.Protect(cfg.ClientSecret ?? ""));
        cmd.Parameters.AddWithValue("@CuentaEnvio", cfg.CuentaEnvio ?? "");
        cmd.ExecuteNonQuery();

        // Si cambió el tenant, la aplicación o el buzón, no se reutiliza un token ajeno.
        GraphCorreoClient.LimpiarCache();
    }

    /// <summary>Guarda el refresh token que dejó una vinculación exitosa, cifrado.</summary>
    public static void GuardarVinculacion(string? refreshToken, string? cuentaEnvio)
    {
        try
        {
            ConfiguracionSchemaHelper.AsegurarTablas();

            // Si se indica el buzón, se guarda también.
            var sql = string.IsNullOrWhiteSpace(cuentaEnvio)
                ? "UPDATE ConfigCorreo SET RefreshToken = @Refresh, FechaModificacion = " + HorarioSistema.SqlAhora()
                : "UPDATE ConfigCorreo SET RefreshToken = @Refresh, CuentaEnvio = @Cuenta, FechaModificacion = " + HorarioSistema.SqlAhora();

            using var cn = SqlConnectionFactory.OpenNew("GuardarVinculacion");
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@Refresh", SecretProtector.Protect(refreshToken ?? ""));
            if (!string.IsNullOrWhiteSpace(cuentaEnvio))
                cmd.Parameters.AddWithValue("@Cuenta", cuentaEnvio);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // Failures are only logged. The caller gets no signal that the token was not stored.
            AppLogger.Error("[CorreoService.GuardarVinculacion] no se pudo guardar el refresh token", ex);
        }
    }

    // ─────────────────────── Enviar ───────────────────────

    /// <summary>
    /// Envía un correo con la configuración guardada y registra el intento en CorreoEnviado.
    /// Devuelve true si se mandó con éxito; si no, el motivo queda en el log y en CorreoEnviado.
    /// </summary>
    public static async Task<bool> EnviarAsync(string destinatarios, string asunto, string cuerpoHtml,
        string tipoDocumento, int idDocumento, string folio,
        IEnumerable<AdjuntoCorreo>? adjuntos = null, CancellationToken ct = default)
    {
        var cfg = ObtenerConfig();
        // An invalid configuration is still recorded as a failed send, with the reason the
        // settings screen would show.
        if (cfg == null || !cfg.EsValido)
        {
            RegistrarEnvio(tipoDocumento, idDocumento, folio, destinatarios, asunto, false, cfg?.QueFalta ?? "No hay configuración de correo.");
            return false;
        }

        try
        {
            // Any send failure is caught, logged and recorded. This method returns false and never
            // throws for it.
            await EnviarConAsync(cfg, destinatarios, asunto, cuerpoHtml, adjuntos, ct).ConfigureAwait(false);
            RegistrarEnvio(tipoDocumento, idDocumento, folio, destinatarios, asunto, true, null);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[CorreoService] falló el envío de {tipoDocumento} {folio}", ex);
            RegistrarEnvio(tipoDocumento, idDocumento, folio, destinatarios, asunto, false, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Envía con una configuración dada (la que prueba "Enviar correo de prueba" antes de guardarse).
    /// </summary>
    public static async Task EnviarConAsync(CorreoConfig cfg, string destinatarios, string asunto, string cuerpoHtml,
        IEnumerable<AdjuntoCorreo>? adjuntos = null, CancellationToken ct = default)
    {
        // Fails before any network or token work when no recipient address is left after
        // splitting.
        var destino = CorreoDestinatarios.Separar(destinatarios);
        if (destino.Count == 0) throw new InvalidOperationException("El correo no lleva ningún destinatario.");

        if (CorreoOAuth.EsGraph(cfg.Proveedor))
            await EnviarPorGraphAsync(cfg, destino, asunto, cuerpoHtml, adjuntos, ct).ConfigureAwait(false);
        else
            await Task.Run(() => EnviarPorSmtp(cfg, destino, asunto, cuerpoHtml, adjuntos), ct).ConfigureAwait(false);
    }

    // ─────────────────────── Microsoft Graph (OAuth) ───────────────────────

    private static async Task EnviarPorGraphAsync(CorreoConfig cfg, List<string> destino, string asunto, string cuerpoHtml,
        IEnumerable<AdjuntoCorreo>? adjuntos, CancellationToken ct)
    {
        var adj = new List<GraphAdjunto>();
        if (adjuntos != null)
        {
            foreach (var a in adjuntos)
            {
                // Null entries and unreadable or empty attachments are dropped silently.
                var bytes = a?.Leer();
                if (bytes is { Length: > 0 })
                    adj.Add(new GraphAdjunto
                    {
                        Nombre      = a!.Nombre,
                        ContentType = GraphSendMail.MimePorNombre(a.Nombre),
                        Contenido   = bytes,
                    });
            }
        }

        // The message is built before the token is fetched, so an attachment error costs no token
        // request.
        var cuerpo = GraphSendMail.Construir(asunto, cuerpoHtml, destino, adj, guardarEnEnviados: true);
        var token = await ObtenerAccessTokenAsync(cfg, ct).ConfigureAwait(false);
        await GraphCorreoClient.EnviarAsync(CorreoOAuth.UrlSendMail(cfg.Proveedor, cfg.CuentaEnvio), token, cuerpo, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// El access token se cachea y se renueva al expirar.
    /// </summary>
    private static async Task<string> ObtenerAccessTokenAsync(CorreoConfig cfg, CancellationToken ct)
    {
        // The cache key combines provider, application and sending address. A token is never
        // reused across accounts or modes.
        var clave = $"{CorreoOAuth.AClave(cfg.Proveedor)}|{cfg.ClientId}|{cfg.CuentaOrigen}";

        var cacheado = GraphCorreoClient.TokenCacheado(clave);
        if (cacheado != null) return cacheado.AccessToken;

        // Application mode uses the client secret; delegated mode redeems the stored refresh
        // token.
        TokenGraph token = cfg.Proveedor == CorreoProveedor.GraphAplicacion
            ? await GraphCorreoClient.ObtenerTokenAplicacionAsync(cfg.TenantId, cfg.ClientId, cfg.ClientSecret, ct).ConfigureAwait(false)
            : await GraphCorreoClient.RefrescarTokenAsync(cfg.TenantId, cfg.ClientId, cfg.RefreshToken, ct).ConfigureAwait(false);

        // Microsoft puede devolver un refresh token nuevo en cada renovación: hay que conservarlo.
        if (cfg.Proveedor == CorreoProveedor.GraphDelegado
            && !string.IsNullOrWhiteSpace(token.RefreshToken)
            && !string.Equals(token.RefreshToken, cfg.RefreshToken, StringComparison.Ordinal))
        {
            // Passing null for the mailbox keeps the stored CuentaEnvio.
            GuardarVinculacion(token.RefreshToken, null);
        }

        GraphCorreoClient.GuardarEnCache(clave, token);
        return token.AccessToken;
    }

    // ─────────────────────── SMTP ───────────────────────

    private static void EnviarPorSmtp(CorreoConfig cfg, List<string> destino, string asunto, string cuerpoHtml,
        IEnumerable<AdjuntoCorreo>? adjuntos)
    {
        // Without a display name, the user address is also used as the name.
        var remitente = string.IsNullOrWhiteSpace(cfg.NombreRemitente) ? cfg.Usuario : cfg.NombreRemitente!;

        // The message is rebuilt for each port attempt because the previous one, with its
        // attachment streams, is disposed at the end of the attempt.
        MailMessage Construir()
        {
            var m = new MailMessage
            {
                From = new MailAddress(cfg.Usuario, remitente),
                Subject = asunto,
                IsBodyHtml = true,
                Body = cuerpoHtml,
            };
            foreach (var d in destino) m.To.Add(d);

            if (adjuntos != null)
                foreach (var a in adjuntos)
                {
                    var bytes = a?.Leer();
                    if (bytes is { Length: > 0 })
                        m.Attachments.Add(new Attachment(new MemoryStream(bytes), a!.Nombre,
                            GraphSendMail.MimePorNombre(a.Nombre)));
                }
            return m;
        }

        // Puerto configurado primero y después los puertos de respaldo: 587, 80 y 3535.
        var puertos = new List<int> { cfg.Puerto <= 0 ? 587 : cfg.Puerto };
        foreach (var p in new[] { 587, 80, 3535 })
            if (!puertos.Contains(p)) puertos.Add(p);

        // Keeps only the last connection error, which is attached to the final exception.
        Exception? ultimaTransitoria = null;
        foreach (var puerto in puertos)
        {
            try
            {
                // With a 20000 ms timeout per port, four blocked ports can take about 80 seconds
                // before giving up.
                using var smtp = new SmtpClient(cfg.Smtp, puerto)
                {
                    Credentials = new NetworkCredential(cfg.Usuario, cfg.Password),
                    EnableSsl = cfg.Ssl,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    Timeout = 20000,
                };
                using var msg = Construir();
                smtp.Send(msg);
                return; // enviado
            }
            catch (Exception ex) when (EsErrorDeConexion(ex))
            {
                ultimaTransitoria = ex; // este puerto no conectó: probar el siguiente
            }
        }

        // Reached only when every port failed with a connection error. The message lists the fixed
        // backup ports, even if the configured port was a different one.
        throw new Exception(
            "No se pudo conectar al servidor de correo por ningún puerto (587/80/3535). " +
            "Es muy probable que el firewall o el ISP de la caja bloquee el puerto de salida. " +
            "Si el correo es de Microsoft, considera cambiar a Microsoft Graph en Configuración → Correo electrónico: " +
            "sale por HTTPS 443 y no lo bloquea nadie. Detalle: " + (ultimaTransitoria?.Message ?? "desconocido"),
            ultimaTransitoria);
    }

    /// <summary>
    /// ¿Es un problema de <b>conectar al servidor</b> (puerto bloqueado / inalcanzable) y no de la contraseña,
    /// el destinatario o el contenido? Estos sí vale la pena reintentar por otro puerto.
    /// <para>
    /// La señal fiable, independiente del idioma, es el <c>SocketException</c> que va colgado de la cadena de
    /// <c>InnerException</c> de <c>SmtpClient.Send</c>; además se revisan mensajes conocidos.
    /// </para>
    /// </summary>
    internal static bool EsErrorDeConexion(Exception ex)
    {
        // Walks the whole InnerException chain, because SmtpClient wraps the socket error in one
        // or more outer exceptions.
        for (var cur = ex; cur != null; cur = cur.InnerException!)
        {
            if (cur is SocketException) return true;   // bloqueo de firewall, puerto cerrado, host inalcanzable
            // Covers connections that drop partway through the handshake as well as those that
            // never open.
            if (cur is IOException) return true;        // conexión reseteada a mitad del apretón de manos

            var m = cur.Message ?? string.Empty;
            // Text matching backs up the type checks for messages in Spanish and English. "Failure
            // sending mail" is the generic SmtpException text, so it matches many wrapped
            // failures.
            if (m.Contains("intento de conexión", StringComparison.OrdinalIgnoreCase)
             || m.Contains("no ha podido responder", StringComparison.OrdinalIgnoreCase)   // Windows en español
             || m.Contains("no respondió adecuadamente", StringComparison.OrdinalIgnoreCase)
             || m.Contains("tiempo de espera", StringComparison.OrdinalIgnoreCase)
             || m.Contains("timed out", StringComparison.OrdinalIgnoreCase)
             || m.Contains("Unable to connect", StringComparison.OrdinalIgnoreCase)
             || m.Contains("Failure sending mail", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Deja rastro del envío para auditoría. No lanza: nunca debe tirar el cobro.</summary>
    public static void RegistrarEnvio(string tipoDocumento, int idDocumento, string folio,
        string destinatario, string asunto, bool exitoso, string? error)
    {
        try
        {
            // Audit insert failures are swallowed, so a missing table or lost connection never
            // breaks the checkout flow.
            ConfiguracionSchemaHelper.AsegurarTablas();
            using var cn = SqlConnectionFactory.OpenNew("RegistrarEnvio");
            using var cmd = new SqlCommand(
                "INSERT INTO CorreoEnviado (TipoDocumento, IdDocumento, FolioDocumento,   Destinatario, Asunto, Exitoso, Error) " +
                "VALUES (@Tipo, @IdDoc, @Folio, @Dest, @Asunto, @Exitoso, @Error)", cn);
            cmd.Parameters.AddWithValue("@Tipo", tipoDocumento ?? "");
            cmd.Parameters.AddWithValue("@IdDoc", idDocumento);
            cmd.Parameters.AddWithValue("@Folio", folio ?? "");
            // Cut to 250 characters so long recipient lists or subjects fit the column. Example: a
            // 300-character list keeps its first 250.
            cmd.Parameters.AddWithValue("@Dest", Recortar(destinatario, 250));
            cmd.Parameters.AddWithValue("@Asunto", Recortar(asunto, 250));
            cmd.Parameters.AddWithValue("@Exitoso", exitoso);
            // A successful send stores NULL, not an empty string, in Error.
            cmd.Parameters.AddWithValue("@Error", (object?)error ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // Se registra como Debug: no registrar el envío no es un error de la caja.
            AppLogger.Debug("[CorreoService.RegistrarEnvio] " + ex.Message);
        }
    }

    // ─────────────────────── Helpers ───────────────────────

    private static string Texto(SqlDataReader dr, string columna)
    {
        // Reads a column as text. NULL or an absent column gives an empty string.
        try
        {
            var ord = dr.GetOrdinal(columna);
            // Any value type is converted with ToString, so numeric columns read here too.
            return dr.IsDBNull(ord) ? "" : dr.GetValue(ord)?.ToString() ?? "";
        }
        catch (IndexOutOfRangeException)
        {
            return ""; // columna ausente
        }
    }

    private static int Entero(SqlDataReader dr, string columna, int porDefecto)
        => int.TryParse(Texto(dr, columna), out var n) && n > 0 ? n : porDefecto;

    private static bool Booleano(SqlDataReader dr, string columna, bool porDefecto)
    {
        try
        {
            var ord = dr.GetOrdinal(columna);
            // NULL or an absent column gives the default, so older rows without Ssl keep the
            // previous behaviour.
            return dr.IsDBNull(ord) ? porDefecto : Convert.ToBoolean(dr.GetValue(ord));
        }
        catch (IndexOutOfRangeException)
        {
            return porDefecto;
        }
    }

    private static string Recortar(string? texto, int max)
    {
        texto ??= "";
        // Null becomes empty. Longer text is cut by UTF-16 code units, not by characters the user
        // sees.
        return texto.Length <= max ? texto : texto.Substring(0, max);
    }
}
