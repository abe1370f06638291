/*
 * Reads the remote-authorization settings, decides whether a cashier may send a request and
 * whether a remote reply may be accepted, and builds the SQL and the texts shown at the till.
 * Settings arrive as raw strings and are read with lenient defaults. `EstadoEfectivo` turns an
 * expired `Pendiente` into `Caducada`, and request checks, reply checks and till text all rely on
 * it. `LimpiarTexto` applies the same cleaning to the reason and the comment, both when validating
 * and when displaying. The UPDATE from `SqlResponder` only changes a row that is still pending and
 * unexpired on the database clock, so a late reply affects no rows.
 */
using System.Text;

namespace IxriZo.Core.Security;

public static class AutorizacionRemota
{
    public const string ClaveHabilitada = "AUTZ_REMOTA_HABILITADA";
    public const string ClaveMotivoObligatorio = "AUTZ_REMOTA_MOTIVO_OBLIGATORIO";
    public const string ClaveMinutos = "AUTZ_REMOTA_MINUTOS";

    /// <summary>
    /// `LeerMinutos` returns this default, and clamps any parsed value into the range below.
    /// </summary>
    public const int MinutosPorOmision = 5;
    public const int MinutosMinimo = 1;
    public const int MinutosMaximo = 60;

    public const int LargoTexto = 500;

    public const int SegundosSondeo = 2;

    public static bool LeerHabilitada(string? valor) => EsVerdadero(valor);

    public static bool LeerMotivoObligatorio(string? valor)
    {
        // A blank or missing setting makes the reason required. Any other value not read as true,
        // such as "NO", makes it optional.
        if (string.IsNullOrWhiteSpace(valor)) return true;
        return EsVerdadero(valor);
    }

    public static int LeerMinutos(string? valor)
    {
        // For example, " 90 " gives 60, "0" gives 1, and "abc" or a number too large for int gives
        // 5.
        if (string.IsNullOrWhiteSpace(valor) || !int.TryParse(valor.Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n))
        {
            return MinutosPorOmision;
        }
        return Math.Min(MinutosMaximo, Math.Max(MinutosMinimo, n));
    }

    private static bool EsVerdadero(string? v)
    {
        // The comparison ignores case because the text is upper-cased first, so "sí" becomes "SÍ"
        // and matches.
        var s = (v ?? string.Empty).Trim().ToUpperInvariant();
        return s == "TRUE" || s == "1" || s == "SI" || s == "SÍ";
    }

    public static string EstadoEfectivo(string? estado, DateTime expiraUtc, DateTime ahoraUtc)
    {
        var e = Normalizar(estado);
        // Only `Pendiente` can turn into `Caducada`, and the exact moment of expiry already counts
        // as expired. Unknown text normalizes to an empty string and is passed through as is.
        return e == Estados.Pendiente && ahoraUtc >= expiraUtc ? Estados.Caducada : e;
    }

    public static bool EstaViva(string? estado, DateTime expiraUtc, DateTime ahoraUtc)
        => EstadoEfectivo(estado, expiraUtc, ahoraUtc) == Estados.Pendiente;

    public static string Normalizar(string? estado)
    {
        var e = (estado ?? string.Empty).Trim();
        foreach (var conocido in Estados.Todos)
            if (string.Equals(conocido, e, StringComparison.OrdinalIgnoreCase)) return conocido;
        return string.Empty;
    }

    /// <summary>
    /// The checks run in order and the first failure supplies the message. A reason made only of
    /// spaces or control characters counts as missing.
    /// </summary>
    public static Veredicto PuedeSolicitar(bool habilitada, string? permiso, string? motivo, bool motivoObligatorio)
    {
        if (!habilitada)
            return new Veredicto(false, "La autorización a distancia está apagada en esta caja (Configuración → Punto de venta → Autorización del supervisor).");

        if (string.IsNullOrWhiteSpace(permiso))
            return new Veredicto(false, "Esta autorización no nombra un permiso, así que no se puede pedir a distancia: quien aprueba no tendría con qué demostrar que puede hacerlo.");

        if (motivoObligatorio && string.IsNullOrWhiteSpace(LimpiarTexto(motivo, LargoTexto)))
            return new Veredicto(false, "Escriba el motivo: quien la aprueba a distancia no está viendo la caja.");

        return new Veredicto(true, string.Empty);
    }

    public static Veredicto PuedeResponder(
        string? estadoActual, DateTime expiraUtc, DateTime ahoraUtc,
        bool enAlcance,
        Respuesta respuesta, string? comentario,
        bool credencialesOk, bool esAdmin, IReadOnlySet<string> efectivos, string permiso)
    {
        var efectivo = EstadoEfectivo(estadoActual, expiraUtc, ahoraUtc);

        // Reach is checked before state, so a request outside the user's reach gets the same
        // message whatever its state.
        if (!enAlcance)
            return new Veredicto(false, "Esa solicitud es de una tienda que su acceso no alcanza.");

        if (efectivo != Estados.Pendiente)
            return new Veredicto(false, PorQueYaNo(efectivo));

        // A rejection needs a comment that is still non-empty after cleaning. An approval needs
        // none.
        if (respuesta == Respuesta.Rechazar && string.IsNullOrWhiteSpace(LimpiarTexto(comentario, LargoTexto)))
            return new Veredicto(false, "Escriba por qué la rechaza: el cajero lo lee en la caja con el cliente enfrente.");

        // Credentials are checked before the permission, so a wrong password is reported before a
        // missing permission.
        if (!credencialesOk)
            return new Veredicto(false, "Usuario o contraseña del punto de venta incorrectos.");

        if (!RbacResolucion.PuedeDelegar(esAdmin, efectivos, permiso))
            return new Veredicto(false, "Su usuario no tiene el permiso que se está pidiendo, así que no puede aprobarlo ni rechazarlo. Pídaselo a quien lo tenga.");

        return new Veredicto(true, string.Empty);
    }

    // ------------------------------------------------------------
    // SQL
    // ------------------------------------------------------------

    public static string SqlResponder(string exprHoraLocal) => $@"
UPDATE dbo.AutorizacionesRemotas
   SET Estado = @estado, FechaRespuesta = {exprHoraLocal},
       IdUsuarioResponde = @idResp, UsuarioResponde = @uResp, Comentario = @comentario, Canal = @canal
 WHERE IdAutorizacionRemota = @id AND Estado = N'Pendiente' AND FechaExpiraUtc > SYSUTCDATETIME();";

    /// <summary>
    /// Any value other than `Aprobar` maps to `Rechazada`.
    /// </summary>
    public static string EstadoDe(Respuesta r) => r == Respuesta.Aprobar ? Estados.Aprobada : Estados.Rechazada;

    // ------------------------------------------------------------
    // Texto para el cajero
    // ------------------------------------------------------------

    public static string PorQueYaNo(string? estado)
        => Normalizar(estado) switch
        {
            Estados.Aprobada        => "Esa solicitud ya fue aprobada.",
            Estados.Rechazada       => "Esa solicitud ya fue rechazada.",
            Estados.Cancelada       => "El cajero cerró el cuadro: la solicitud se canceló.",
            Estados.Caducada        => "La solicitud caducó sin respuesta. Si hace falta, que la vuelvan a mandar desde la caja.",
            Estados.AutorizadaLocal => "Ya la autorizó un supervisor en la caja.",
            Estados.Pendiente       => "La solicitud sigue pendiente.",
            _                       => "Esa solicitud no está en un estado que se pueda contestar."
        };

    /// Lo que el cuadro del cajero le dice: el estado, quién respondió y el comentario si lo hay.
    public static string TextoParaCaja(string? estado, DateTime expiraUtc, DateTime ahoraUtc,
                                       string? quienResponde, string? comentario)
    {
        var e = EstadoEfectivo(estado, expiraUtc, ahoraUtc);
        // With no responder name, the text falls back to "el supervisor".
        var quien = string.IsNullOrWhiteSpace(quienResponde) ? "el supervisor" : quienResponde!.Trim();
        var nota = LimpiarTexto(comentario, LargoTexto);
        var pie  = nota.Length > 0 ? $" «{nota}»" : string.Empty;

        // The countdown rounds the remaining seconds up and floors them at zero. For example,
        // 125.3 s becomes 126 and shows "2:06", and a time already past shows "0:00".
        return e switch
        {
            Estados.Pendiente =>
                $"Esperando respuesta en IxriZo ToGo… caduca en {(int)Math.Max(0, Math.Ceiling((expiraUtc - ahoraUtc).TotalSeconds)) / 60}:{(int)Math.Max(0, Math.Ceiling((expiraUtc - ahoraUtc).TotalSeconds)) % 60:00}. " +
                "Un supervisor también puede autorizar aquí con su clave.",
            Estados.Aprobada        => $"Aprobada a distancia por {quien}.{pie}",
            Estados.Rechazada       => $"Rechazada por {quien}.{pie} Puede volver a pedirla.",
            Estados.Caducada        => "Nadie la contestó a tiempo y caducó. Puede volver a pedirla.",
            Estados.Cancelada       => "La solicitud se canceló.",
            Estados.AutorizadaLocal => "Autorizada en la caja.",
            _                       => string.Empty
        };
    }

    // ------------------------------------------------------------
    // Texto
    // ------------------------------------------------------------

    public static string LimpiarTexto(string? texto, int max = LargoTexto)
    {
        // Null or empty input returns an empty string, not null.
        if (string.IsNullOrEmpty(texto)) return string.Empty;

        var sb = new StringBuilder(texto.Length);
        var espacio = false;
        foreach (var ch in texto)
        {
            // Each run of whitespace or control characters becomes one space, and only between
            // visible characters. For example, "  a\t\n b  " becomes "a b".
            if (char.IsWhiteSpace(ch) || char.IsControl(ch)) { espacio = sb.Length > 0; continue; }
            if (espacio) { sb.Append(' '); espacio = false; }
            sb.Append(ch);
        }

        // The length is counted in UTF-16 code units, after whitespace has been collapsed.
        if (sb.Length <= max) return sb.ToString();

        // No partimos un par sustituto a la mitad.
        var corte = max;
        // If the last kept unit is a high surrogate, the cut moves back one unit. With max 500,
        // that returns 499 units. `TrimEnd` then drops a space left at the cut.
        if (corte > 0 && char.IsHighSurrogate(sb[corte - 1])) corte--;
        return sb.ToString(0, corte).TrimEnd();
    }

    /// <summary>Los estados de la solicitud.</summary>
    public static class Estados
    {
        public const string Pendiente       = "Pendiente";
        public const string Aprobada        = "Aprobada";
        public const string Rechazada       = "Rechazada";
        public const string Cancelada       = "Cancelada";
        public const string Caducada        = "Caducada";
        public const string AutorizadaLocal = "AutorizadaLocal";

        /// <summary>
        /// `Normalizar` and `ListaSql` both walk this list, so a state missing from it normalizes
        /// to an empty string.
        /// </summary>
        public static readonly IReadOnlyList<string> Todos =
            new[] { Pendiente, Aprobada, Rechazada, Cancelada, Caducada, AutorizadaLocal };

        /// <summary>
        /// Produces single-quoted names separated by commas, for example 'Pendiente', 'Aprobada'.
        /// The names are inserted without escaping.
        /// </summary>
        public static string ListaSql()
        {
            var sb = new StringBuilder();
            foreach (var e in Todos)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append('\'').Append(e).Append('\'');
            }
            return sb.ToString();
        }
    }

    public enum Respuesta { Aprobar, Rechazar }

    /// <summary>
    /// `Motivo` is empty when `Procede` is true, and otherwise holds the message for the user.
    /// </summary>
    public sealed record Veredicto(bool Procede, string Motivo);
}
