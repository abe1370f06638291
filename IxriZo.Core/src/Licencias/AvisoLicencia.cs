using System.Globalization;
using System.Text;

namespace IxriZo.Core.Licencias;

/// <summary>
/// <b>El aviso de que la licencia vence</b>: aquí se decide <b>qué se le dice al cliente y cuándo</b>.
/// </summary>
public static class AvisoLicencia
{
    /// <summary>Con cuánta anticipación se avisa si el ajuste no trae uno.</summary>
    public const int DiasAvisoPorOmision = 30;

    /// <summary>A dónde se manda al cliente si el servidor no dijo una liga válida.</summary>
    public const string UrlRenovacionPorOmision = "https://licencias.example";

    /// <summary>El texto del aviso antes de que la licencia caduque.</summary>
    public const string TextoProximaACaducar =
        "Su licencia está próxima a caducar. Comuníquese a soporte o renueve en línea.";

    /// <summary>El texto del cierre cuando la licencia de este equipo ya no es válida.</summary>
    public const string TextoCierreSinClave =
        "IxriZo se cerrará porque la licencia de este equipo ya no es válida.\n\nPara reactivarlo, ábralo de nuevo y capture la clave de activación vigente en la ventana «Active su IxriZo». Si no la tiene, comuníquese a soporte o renueve en línea.";

    /// <summary>Se volvió a comprobar con el servidor y <b>la licencia es válida</b>.</summary>
    public const string TextoReactivada = "La licencia quedó activa. Puede seguir trabajando.";

    /// <summary>
    /// ¿Se le da tiempo a lo que se está haciendo antes de abrir la ventana? Si no se le da, el cierre
    /// la abría encima del pago — o del ticket a medio imprimir.
    /// </summary>
    /// <param name="documentoEnCurso">Si hay un documento en curso.</param>
    /// <param name="esperando">Cuánto se lleva esperando.</param>
    public static bool EsperarDocumento(bool documentoEnCurso, TimeSpan esperando)
        => documentoEnCurso && esperando < EsperaMaximaDocumento;

    /// <summary>La espera máxima por un documento en curso.</summary>
    public static readonly TimeSpan EsperaMaximaDocumento = TimeSpan.FromMinutes(30);

    /// <summary>
    /// A dónde se manda a renovar: la liga que dijo el SERVIDOR, si la dijo; si no, <see cref="UrlRenovacionPorOmision"/>.
    /// </summary>
    public static string UrlRenovacion(string? capturada)
    {
        // A null or blank value trims to empty, which fails the URI parse and falls back to the
        // default.
        var liga = (capturada ?? string.Empty).Trim();

        // Solo se acepta una liga completa y con https: cualquier otra forma (ausente, una ruta, «ftp»)
        // seguiría siendo una liga que no lleva a ningún formulario.
        if (!Uri.TryCreate(liga, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrEmpty(uri.Host))
        {
            return UrlRenovacionPorOmision;
        }

        // The trimmed original string is returned, not uri.ToString(), so the link stays as the
        // server wrote it.
        return liga;
    }

    /// <summary>Los días que faltan, redondeando <b>hacia arriba</b>: vencer en seis horas es «1 día», no «0».</summary>
    public static int DiasRestantes(DateTime venceUtc, DateTime ahoraUtc)
        => (int)Math.Ceiling((venceUtc - ahoraUtc).TotalDays);

    /// <summary>
    /// ¿Toca mostrar el aviso <b>hoy</b>? Una vez por día — si no, el cliente lo cierra a la primera y
    /// el aviso no le sirve para nada.
    /// </summary>
    /// <remarks>
    /// <paramref name="hoyLocal"/> es <see cref="DateTime.Today"/> de la máquina: «hoy» es el día de la caja,
    /// no el del servidor.
    /// </remarks>
    public static bool MostrarAvisoDiario(DateTime? venceUtc, DateTime ahoraUtc, DateTime hoyLocal,
                                          DateTime? ultimoAvisoDia, int diasAviso)
    {
        // Without an expiry date the daily notice never shows.
        if (venceUtc is not { } vence)
            return false; // sin vencimiento no hay aviso

        // Only the calendar day is compared, so one notice per local day regardless of the hour it
        // was last shown.
        if (ultimoAvisoDia is { } ultimo && ultimo.Date == hoyLocal.Date)
            return false; // ya se avisó hoy

        // Already-expired licences give a negative day count, which is always within the window,
        // so the notice keeps appearing daily.
        return DiasRestantes(vence, ahoraUtc) <= DiasAvisoEfectivos(diasAviso);
    }

    /// <summary>Los días de anticipación del ajuste, o <see cref="DiasAvisoPorOmision"/> si no están entre 1 y 365.</summary>
    public static int DiasAvisoEfectivos(int capturado)
        => capturado < 1 || capturado > 365 ? DiasAvisoPorOmision : capturado;

    /// <summary>
    /// Lo que se le dice al operador cuando quiere <b>empezar un documento nuevo</b> y la licencia ya no es válida.
    /// </summary>
    public static string TextoDocumentoNuevoBloqueado(string? mensaje)
        => "La licencia de este equipo ya no es válida"
           + (string.IsNullOrWhiteSpace(mensaje) ? "." : $": {mensaje!.Trim().TrimEnd('.')}.")
           + "\n\nMientras tanto no se puede empezar un documento nuevo. Termine y guarde lo que tenga en curso:"
           + " en cuanto no haya nada a medias, IxriZo pedirá la clave de activación vigente. Si no la tiene,"
           + " comuníquese a soporte o renueve en línea.";

    /// <summary>
    /// El texto del aviso. Antes de vencer: la fecha de vencimiento y cuándo. Ya vencida: se dice
    /// <i>«caducó el {fecha}»</i>.
    /// </summary>
    public static string TextoAviso(DateTime venceLocal, int diasRestantes)
    {
        var fecha = Fecha(venceLocal);

        // A negative count switches to the past-tense wording; zero still counts as "hoy", not
        // expired.
        if (diasRestantes < 0)
            return $"Su licencia caducó el {fecha}. Comuníquese a soporte o renueve en línea.";

        var sb = new StringBuilder();
        sb.Append(TextoProximaACaducar);
        sb.Append("\n\nFecha de vencimiento: ");
        sb.Append(fecha);
        sb.Append(" (");
        sb.Append(Cuando(diasRestantes));
        sb.Append(").");
        return sb.ToString();
    }

    /// <summary>
    /// El título y el cuerpo de la notificación, y si es urgente: ya vencida o a siete días o menos.
    /// </summary>
    public static (string Titulo, string Cuerpo, bool EsCierre) Notificacion(DateTime venceLocal, int diasRestantes)
    {
        var fecha = Fecha(venceLocal);

        // EsCierre is true for any expired licence and for zero to seven days remaining, e.g. 7 is
        // urgent and 8 is not.
        return diasRestantes < 0
            ? ("Licencia vencida",
               $"Su licencia de IxriZo caducó el {fecha}. Renuévela para conservar las actualizaciones, el soporte y los timbres. Comuníquese a soporte o renueve en línea.",
               true)
            : ("Renovación de licencia",
               $"Su licencia de IxriZo vence el {fecha} ({Cuando(diasRestantes)}). Renuévela a tiempo para no perder las "
               + "actualizaciones, el soporte ni los timbres. Comuníquese a soporte o renueve en línea.",
               diasRestantes <= 7);
    }

    /// <summary>
    /// Juzga la validez sin conexión: reloj atrasado respecto de la última comprobación con el servidor,
    /// licencia caducada, o demasiado tiempo sin comprobarla.
    /// </summary>
    public static JuicioSinConexion JuzgarSinConexion(
        DateTime ahoraUtc, DateTime? ultimoServidorUtc, DateTime? venceUtc,
        TimeSpan maxSinConexion, TimeSpan tolerancia)
    {
        // Reloj retrocedido: el de la máquina va ANTES de la última comprobación que de verdad ocurrió.
        if (ultimoServidorUtc is { } hora && ahoraUtc < hora - tolerancia)
            return new JuicioSinConexion(false, "La fecha y hora de esta computadora están atrasadas respecto de la última vez que se comprobó la licencia. Corrija la fecha y la hora de Windows y vuelva a abrir IxriZo.");

        // Caducó: se compara contra la hora más adelantada entre la de la máquina y la última comprobación.
        DateTime referencia = ultimoServidorUtc is { } ult && ult > ahoraUtc ? ult : ahoraUtc;
        if (venceUtc is { } vence && vence < referencia)
            return new JuicioSinConexion(false, $"La licencia de este equipo caducó el {Fecha(vence.ToLocalTime())}.");

        // Order matters: a rolled-back clock or expiry is reported before staleness. With no
        // recorded server check this test is skipped entirely.
        if (ultimoServidorUtc is { } ultimo && ahoraUtc - ultimo > maxSinConexion)
            return new JuicioSinConexion(false, $"La licencia no se ha podido comprobar con el servidor en más de {maxSinConexion.TotalDays:0} días. Conecte esta computadora a internet y vuelva a abrir IxriZo, o capture la clave de activación.");

        // All three checks passed; a null expiry and null last check together always give a valid
        // result.
        return new JuicioSinConexion(true, "");
    }

    /// <summary>
    /// Lo que el servidor mandó como motivo, tal cual; si no mandó nada, que la licencia ya no es válida.
    /// </summary>
    public static string MotivoDelServidor(string? mensaje)
        => string.IsNullOrWhiteSpace(mensaje)
            ? "El servidor de licencias indica que la licencia de este equipo ya no es válida."
            : $"El servidor de licencias indica: {mensaje!.Trim().TrimEnd('.')}.";

    /// <summary>
    /// Cuando la licencia <b>dejó de ser válida mientras se trabajaba</b>: el motivo y, si se esperó a un
    /// documento en curso, que lo que no se haya guardado se perderá.
    /// </summary>
    public static string TextoInvalidadaEnSesion(string? mensaje, string? documentoAbierto = null)
        => "La licencia de este equipo ya no es válida"
           + (string.IsNullOrWhiteSpace(mensaje) ? "." : $": {mensaje!.Trim().TrimEnd('.')}.")
           + (string.IsNullOrWhiteSpace(documentoAbierto)
               ? ""
               : $"\n\nSe esperó {EsperaMaximaDocumento.TotalMinutes:0} minutos a que terminara lo que está en curso ({documentoAbierto!.Trim()}). "
                 + "Sin la clave, lo que no se haya guardado se perderá al cerrar IxriZo.")
           + "\n\nPara seguir trabajando, capture la clave de activación vigente en la ventana que se abrirá a continuación. Si no la tiene, comuníquese a soporte o renueve en línea.";

    /// <summary>Una fecha en formato humano, en la cultura <b>invariante</b> — la fecha no cambia con la máquina del cliente.</summary>
    private static string Fecha(DateTime d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Negative values are not expected here; TextoAviso returns before calling this when days are
    /// below zero.
    /// </summary>
    private static string Cuando(int dias) => dias switch
    {
        0 => "hoy",
        1 => "mañana",
        _ => $"en {dias} días",
    };
}

/// <summary>
/// El resultado de <see cref="AvisoLicencia.JuzgarSinConexion"/>: si la licencia vale y, si no, por qué.
/// </summary>
public sealed record JuicioSinConexion(bool Valida, string? Motivo);
