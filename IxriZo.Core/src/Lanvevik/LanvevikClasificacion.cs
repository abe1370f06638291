namespace IxriZo.Core.Lanvevik;

/// <summary>
/// El resultado de un intento de cobro contra Lanvevik Mivimex, ya llevado a UNA decisión:
/// se cobró, se denegó por las reglas del sistema, o quedó AMBIGUO.
/// </summary>
public enum LanvevikResultadoTipo
{
    /// <summary>Lanvevik Mivimex aplicó el cargo.</summary>
    Exito,

    /// <summary>Lanvevik Mivimex rechazó por saldo insuficiente. Transacción denegada.</summary>
    SaldoInsuficiente,

    /// <summary>Lanvevik Mivimex rechazó porque el concepto del saldo ya venció.</summary>
    ConceptoVencido,

    /// <summary>PIN incorrecto.</summary>
    PinInvalido,

    /// <summary>Lanvevik Mivimex bloqueó la cuenta del socio por intentos fallidos de PIN.</summary>
    CuentaBloqueada,

    /// <summary>El socio no existe, o su tarjeta no se encontró.</summary>
    NoEncontrado,

    /// <summary>El cargo que se quiso devolver no existe en Lanvevik Mivimex.</summary>
    CargoNoEncontrado,

    /// <summary>La tarjeta del socio está inactiva.</summary>
    TarjetaInactiva,

    /// <summary>El cargo ya había sido devuelto.</summary>
    YaDevuelto,

    /// <summary>La API key no tiene tienda configurada, o no es válida (401/403).</summary>
    ConfiguracionInvalida,

    /// <summary>Lanvevik Mivimex limitó la tienda (429). Se puede reintentar tras esperar.</summary>
    LimiteExcedido,

    /// <summary>Caída de la plataforma (5xx) o rechazo no reconocido. OJO: un 5xx en una
    /// operación de dinero puede haberse cobrado igual, por eso ahí se degrada a
    /// <see cref="Ambiguo"/> y no se reintenta.</summary>
    ErrorPlataforma,

    /// <summary>
    /// No se sabe si Lanvevik Mivimex aplicó el cargo: la petición murió por red o timeout,
    /// o respondió con un 5xx. SOLO se produce en operaciones de dinero: en una
    /// consulta no existe, porque una consulta que cayó no deja nada a medias y se pide de nuevo.
    /// Hay que VERIFICARLO con Lanvevik Mivimex antes de reintentar.
    /// </summary>
    Ambiguo,
}

/// <summary>
/// Clasificación de una respuesta de Lanvevik Mivimex. INMUTABLE.
/// </summary>
public sealed record LanvevikClasificacion(
    LanvevikResultadoTipo Tipo,
    bool EsDenegacionLimpia,
    bool PuedeReintentar,
    string Mensaje)
{
    public bool EsExito => Tipo == LanvevikResultadoTipo.Exito;
}

/// <summary>
/// Clasifica una respuesta HTTP de Lanvevik Mivimex llevándola a código Y texto.
///
/// <para>
/// La clasificación va primero por el campo <c>error</c> (llevado a slug), luego por
/// palabras reconocidas dentro de ese mismo slug y, si nada coincide, por el código HTTP.
/// El texto de <c>message</c> solo ENRIQUECE el mensaje, no decide.
/// </para>
///
/// <para>
/// Regla de fondo: si Lanvevik Mivimex no confirma la operación, el cargo PUDO haberse
/// aplicado. Por eso un timeout o un 5xx se degradan a <c>Ambiguo</c>, que la capa de
/// cobro no reintenta: reintentar a ciegas es como se cobra dos veces.
/// </para>
/// </summary>
public static class LanvevikRespuesta
{
    /// <summary>Clasifica por código HTTP, el campo <c>error</c> y el <c>message</c>.</summary>
    public static LanvevikClasificacion Clasificar(
        int httpStatus,
        string? errorCode,
        string? mensaje,
        bool esOperacionDeDinero)
    {
        // The error code is slugged first so that "Insufficient balance", "INSUFFICIENT-BALANCE"
        // and "insufficient_balance" all reach the same case below.
        var slug = Slug(errorCode);
        var texto = (mensaje ?? string.Empty).Trim();

        // A recognized error code wins over the HTTP status, so a known rejection sent with a 5xx
        // is still a clean denial and never turns into Ambiguo.
        switch (slug)
        {
            case "insufficient_balance":
                return new(LanvevikResultadoTipo.SaldoInsuficiente, true, false,
                    "Saldo insuficiente. Transacción denegada.");
            case "templates_expired":
                return new(LanvevikResultadoTipo.ConceptoVencido, true, false,
                    "El concepto del saldo ya venció. Transacción denegada.");
            case "invalid_pin":
                return new(LanvevikResultadoTipo.PinInvalido, true, false,
                    "PIN incorrecto." + (texto.Length > 0 ? " " + texto : ""));
            case "account_locked":
                return new(LanvevikResultadoTipo.CuentaBloqueada, true, false,
                    "La cuenta del socio está bloqueada por intentos fallidos de PIN. "
                    + "Debe desbloquearla Lanvevik Mivimex.");
            case "user_not_found":
                return new(LanvevikResultadoTipo.NoEncontrado, true, false,
                    "No existe ese número de socio.");
            case "card_not_found":
                return new(LanvevikResultadoTipo.NoEncontrado, true, false,
                    "No se encontró la tarjeta del socio.");
            case "charge_not_found":
                return new(LanvevikResultadoTipo.CargoNoEncontrado, true, false,
                    "Lanvevik Mivimex no encuentra ese cargo.");
            case "card_inactive":
                return new(LanvevikResultadoTipo.TarjetaInactiva, true, false,
                    "La tarjeta del socio no está activa.");
            case "already_refunded":
                return new(LanvevikResultadoTipo.YaDevuelto, true, false,
                    "El cargo ya había sido devuelto.");
            case "no_store_configured":
                return new(LanvevikResultadoTipo.ConfiguracionInvalida, true, false,
                    "La API key de Lanvevik Mivimex no tiene tienda asociada. Revise la configuración.");
        }

        // Si el código no se reconoció, se buscan palabras conocidas en él y, si
        // tampoco, se mira el código HTTP.
        var porFrase = PorFrase(slug);
        // The phrase fallback runs before the status switch, so an unrecognized code that contains
        // a known word is still classified by meaning, even on a 5xx.
        if (porFrase != null) return porFrase;

        switch (httpStatus)
        {
            // Success is decided only here, after every error check, so a 200 that carries a
            // recognized error code is still reported as that error.
            case 200:
            case 201:
                return new(LanvevikResultadoTipo.Exito, false, false, string.Empty);
            case 401:
                return new(LanvevikResultadoTipo.ConfiguracionInvalida, true, false,
                    "Lanvevik Mivimex rechazó la API key (falta o es inválida). Revise la configuración.");
            case 403:
                return new(LanvevikResultadoTipo.ConfiguracionInvalida, true, false,
                    "La API key de Lanvevik Mivimex no tiene el permiso necesario para esta operación.");
            case 404:
                return new(LanvevikResultadoTipo.NoEncontrado, true, false,
                    "Lanvevik Mivimex no encontró el recurso solicitado.");
            case 423:
                return new(LanvevikResultadoTipo.CuentaBloqueada, true, false,
                    "La cuenta del socio está bloqueada por intentos fallidos de PIN.");
            case 429:
                return new(LanvevikResultadoTipo.LimiteExcedido, true, true,
                    "Lanvevik Mivimex está recibiendo demasiadas peticiones de esta tienda. "
                    + "Espere unos segundos.");
            default:
                // Red, timeout o 5xx: en una operación de dinero NO se sabe si se
                // aplicó. Nunca se da por denegado.
                if (httpStatus <= 0 || httpStatus >= 500)
                {
                    // A money operation becomes Ambiguo with retry off, and is not marked a clean
                    // denial; a balance query has nothing half done, so it may be retried.
                    return esOperacionDeDinero
                        ? new(LanvevikResultadoTipo.Ambiguo, false, false,
                            "No se recibió confirmación de Lanvevik Mivimex y el cargo PUDO haberse "
                            + "aplicado. NO se reintentó para no cobrar dos veces. Verifique el "
                            + "saldo del socio con Lanvevik Mivimex antes de volver a cobrar.")
                        : new(LanvevikResultadoTipo.ErrorPlataforma, true, true,
                            "No se pudo consultar el saldo con Lanvevik Mivimex. Intente de nuevo."
                            + (texto.Length > 0 ? "\n\nDetalle: " + texto : ""));
                }

                // Any other 4xx reaches this point: it is a clean denial, but it is not retried,
                // because the same request would be rejected again.
                return new(LanvevikResultadoTipo.ErrorPlataforma, true, false,
                    "Lanvevik Mivimex rechazó la operación."
                    + (slug.Length > 0 ? " (" + slug + ")" : "")
                    + (texto.Length > 0 ? "\n\nDetalle: " + texto : ""));
        }
    }

    /// <summary>
    /// El servidor de Lanvevik Mivimex no se alcanzó (caída, firewall, internet apagado, DNS).
    /// </summary>
    public static LanvevikClasificacion SinRespuesta(string? detalle, bool esOperacionDeDinero)
        => Clasificar(0, null, detalle, esOperacionDeDinero);

    /// <summary>
    /// Pasa el <c>error</c> (p. ej. "Insufficient balance") a un identificador comparable:
    /// minúsculas, y cada tramo de caracteres no alfanuméricos se vuelve un solo '_'.
    /// </summary>
    public static string Slug(string? valor)
    {
        // ToLowerInvariant keeps the slug independent of the machine culture, so the comparisons
        // against the fixed codes behave the same on every till.
        var texto = (valor ?? string.Empty).Trim().ToLowerInvariant();
        if (texto.Length == 0) return string.Empty;

        var sb = new System.Text.StringBuilder(texto.Length);
        var ultimoRaro = false;
        foreach (var c in texto)
        {
            // Only ASCII letters and digits are kept; accented letters count as separators, so
            // "vencido" matches but "caducó" becomes "caduc".
            if (char.IsAsciiLetterOrDigit(c)) { sb.Append(c); ultimoRaro = false; }
            else if (!ultimoRaro) { sb.Append('_'); ultimoRaro = true; }
        }
        // Separators at either end are trimmed, so " Invalid PIN! " gives "invalid_pin" and not
        // "_invalid_pin_".
        return sb.ToString().Trim('_');
    }

    /// <summary>Respaldo: reconoce palabras conocidas dentro del slug del código.</summary>
    private static LanvevikClasificacion? PorFrase(string slug)
    {
        // An empty slug means there was no error code, so classification moves on to the HTTP
        // status.
        if (slug.Length == 0) return null;

        // Order matters: a slug is matched by the first rule it fits, so "pin_locked" is
        // CuentaBloqueada, not PinInvalido, because "lock" is tested before "pin".
        if (Contiene("insufficient") || Contiene("saldo", "insuficiente") || Contiene("fondos", "insuficientes"))
            return new(LanvevikResultadoTipo.SaldoInsuficiente, true, false,
                "Saldo insuficiente. Transacción denegada.");
        if (Contiene("lock") || Contiene("bloquead"))
            return new(LanvevikResultadoTipo.CuentaBloqueada, true, false,
                "La cuenta del socio está bloqueada por intentos fallidos de PIN. "
                + "Debe desbloquearla Lanvevik Mivimex.");
        if (Contiene("pin"))
            return new(LanvevikResultadoTipo.PinInvalido, true, false, "PIN incorrecto.");
        if (Contiene("api_key") || Contiene("apikey") || Contiene("unauthorized") || Contiene("no_autorizado"))
            return new(LanvevikResultadoTipo.ConfiguracionInvalida, true, false,
                "Lanvevik Mivimex rechazó la API key (falta o es inválida). Revise la configuración.");
        if (Contiene("expired") || Contiene("vencid") || Contiene("caducad"))
            return new(LanvevikResultadoTipo.ConceptoVencido, true, false,
                "El concepto del saldo ya venció. Transacción denegada.");
        if (Contiene("refunded") || Contiene("devuelt"))
            return new(LanvevikResultadoTipo.YaDevuelto, true, false, "El cargo ya había sido devuelto.");
        if (Contiene("inactive") || Contiene("inactiv"))
            return new(LanvevikResultadoTipo.TarjetaInactiva, true, false,
                "La tarjeta del socio no está activa.");

        return null;

        // Every part must appear somewhere in the slug, in any order, so "saldo_es_insuficiente"
        // matches ("saldo", "insuficiente").
        bool Contiene(params string[] partes)
        {
            foreach (var p in partes)
                if (!slug.Contains(p, StringComparison.Ordinal)) return false;
            return true;
        }
    }
}
