using System.Globalization;
using System.Text.Json;

namespace IxriZo.Core.Bancario;

/// <summary>
/// Despacho NetPay: las decisiones puras del carril HTTP,
/// sin red ni cliente — se prueban completas (§16.2). El cliente que usa
/// estas funciones vive en <c>IxriZo</c>.
///
/// El módulo no responde con el resultado de la operación, de modo que
/// la clasificación no se puede hacer por HTTP solo (spec v1.7 §14.1.2
/// y §12.7): viene de la firma del llamado —el <c>oauth</c> nunca es un
/// cobro— y del código que el módulo repite en el árbol de respuesta.
/// </summary>
public static class NetPayDespacho
{
    /// <summary>
    /// Código de aceptación que el módulo repite en el árbol de
    /// respuesta (spec v1.7 §14.1.2 #5 y #7): "la terminal recibió la
    /// instrucción" — no dice que la operación haya concluido.
    /// </summary>
    public const string CodigoEnviado = "00";

    /// <summary>
    /// El módulo no conoce el número de terminal: no la configuró y la
    /// asumió vacía, o no la configuró en absoluto (spec v1.7 §14.1.2
    /// #4; banner "<c>Serie Incorrecta! Configura numero de terminal</c>").
    /// Es el único acuse que hay que corregir en configuración.
    /// </summary>
    public const string CodigoTerminalNoEncontrada = "19";

    /// <summary>
    /// Rango de la espera entre envíos fallidos (spec v1.7 §14.1.2 #3).
    /// </summary>
    public const int EsperaMinimaSeg = 200;
    public const int EsperaMaximaSeg = 600;

    /// <summary>
    /// Margen de seguridad de la vida del token OAuth:
    /// se renueva antes de que caduque, para no aceptar un token que el
    /// preflight de §14.1.2 #2 rechazaría.
    /// </summary>
    public const int VidaTokenPorOmisionSeg = 43199;
    public const int RenovacionMaximaTokenSeg = 11 * 60 * 60;

    /// <summary>
    /// Qué se puede afirmar de un despacho, según el mensaje y—en
    /// peticiones con cuerpo JSON— el código que el módulo repite en la
    /// respuesta. <c>NoEnviado</c> es el único que autoriza repetir la
    /// orden (spec v1.7 §14.1.2 #2, #4, #5 y #7). El resultado de la
    /// operación sale del acuse del botón —no de la petición de
    /// devolución— y lo clasifica la confirmación (§12.7).
    /// </summary>
    public static ResultadoDespacho Clasificar(string? operacion, int? codigoHttp)
    {
        // El acceso a la terminal no es un cobro: si el módulo no lo
        // entregó, no hay orden que pudiera haber quedado sin confirmar.
        if (string.Equals(operacion?.Trim(), "oauth", StringComparison.OrdinalIgnoreCase))
            return ResultadoDespacho.NoEnviado;

        // Un 4xx que no sea de los que dicen "reintenta" quiere decir que
        // el módulo nunca recibió la orden — el único estado en el que
        // repetirla no pone dos cobros en la pista bancaria: afiliación
        // (/v2) o serie (/v1) no mapeadas, cuerpo que no es JSON,
        // cuerpos indebidos.
        if (codigoHttp is int codigo
            && codigo is >= 400 and <= 499
            && codigo is not (408 or 429))
            return ResultadoDespacho.NoEnviado;

        return ResultadoDespacho.SinConfirmar; // §14.1.10: nunca concluyente.
    }

    /// <summary>
    /// El acuse del despacho según el código que el módulo repite en la
    /// respuesta: sin código o con <c>00</c>, enviado; con <c>19</c>, no
    /// enviado; con cualquier otro, sin confirmar.
    /// </summary>
    public static AcuseDespacho LeerAcuse(string? cuerpo)
    {
        string? codigo = LeerCodigo(cuerpo);
        // A missing or unreadable code counts as sent, so a response body that cannot be parsed
        // never authorises repeating a charge.
        if (codigo is null || codigo == CodigoEnviado) return AcuseDespacho.Enviado;
        // Only 19 permits a retry, and any other unknown code stays unconfirmed.
        return codigo == CodigoTerminalNoEncontrada ? AcuseDespacho.NoEnviado : AcuseDespacho.SinConfirmar;
    }

    /// <summary>
    /// Lee el código que el módulo repite en la respuesta (spec v1.7
    /// §14.1.2 #15): la primera clave del primer nivel que se llame
    /// <c>code</c>, sin importar mayúsculas. Devuelve <c>null</c> si el
    /// cuerpo está vacío, no es un objeto JSON, no trae la clave o su
    /// valor no es texto ni número.
    /// Un código numérico de un solo dígito se normaliza con cero a la
    /// izquierda (el módulo manda <c>0</c>; el de terminal no encontrada,
    /// <c>"19"</c> — §14.1.2 #4).
    /// </summary>
    public static string? LeerCodigo(string? cuerpo)
    {
        if (string.IsNullOrWhiteSpace(cuerpo)) return null;
        try
        {
            using var documento = JsonDocument.Parse(cuerpo);
            if (documento.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Keys are matched without regard to case, and only the first match is considered. If
            // that first match holds an invalid value, null is returned without looking at later
            // "code" keys.
            foreach (JsonProperty propiedad in documento.RootElement.EnumerateObject())
            {
                if (!propiedad.Name.Equals("code", StringComparison.OrdinalIgnoreCase)) continue;
                string? texto = propiedad.Value.ValueKind switch
                {
                    JsonValueKind.String => propiedad.Value.GetString()?.Trim(),
                    JsonValueKind.Number => propiedad.Value.GetRawText(),
                    _ => null,
                };
                if (string.IsNullOrEmpty(texto)) return null; // clave presente, valor inválido
                // A single-digit number gets a leading zero, so 0 becomes "00" and matches
                // CodigoEnviado. A string "0" stays as it is, and so does the number 19.
                return propiedad.Value.ValueKind == JsonValueKind.Number && texto.Length == 1
                    ? "0" + texto : texto;
            }
            return null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Clasifica un despacho con el acuse ya leído (spec v1.8 §14.1.2
    /// #2, #4 y #5, §14.1.10): la terminal no encontrada (código
    /// <c>19</c>, §12.7) no se envió — repetir la orden tras la
    /// configuración corrige el caso, y ese acuse manda sobre el código
    /// HTTP. Con cualquier otro acuse, o sin él, decide la clasificación
    /// por operación y código HTTP.
    /// </summary>
    public static ResultadoDespacho Clasificar(string? operacion, int? codigoHttp, AcuseDespacho? acuse)
        => acuse == AcuseDespacho.NoEnviado ? ResultadoDespacho.NoEnviado : Clasificar(operacion, codigoHttp);

    /// <summary>
    /// La espera efectiva entre envíos fallidos (spec v1.7 §14.1.2 #3):
    /// el módulo acepta una orden nueva cada **200-600 ms**; fuera de
    /// ese rango la UI de la terminal se rezaga.
    /// </summary>
    public static int EsperaEfectivaSeg(int configurado)
        => Math.Clamp(configurado, EsperaMinimaSeg, EsperaMaximaSeg);

    /// <summary>
    /// Segundos de vida útil dejados al token tras renovarlo: el
    /// <c>expires_in</c> que entrega el módulo menos el margen (si no lo
    /// trajo, los <see cref="VidaTokenPorOmisionSeg"/> conocidos). El
    /// resultado se acota a una renovación por refresco de 11 horas.
    /// </summary>
    public static int VidaUtilTokenSeg(int expiresIn, int margenSeg)
    {
        // A zero or negative expires_in uses the default of 43199.
        int vida = expiresIn > 0 ? expiresIn : VidaTokenPorOmisionSeg;
        // A negative margin counts as zero and the life never drops below zero. For example, 43199
        // with a 300 margin gives 42899, which is then capped at 39600 seconds (11 h).
        return Math.Min(RenovacionMaximaTokenSeg, Math.Max(0, vida - Math.Max(0, margenSeg)));
    }

    /// <summary>
    /// El campo <c>months</c> del móvil (spec v1.7 §13.4 fila 5) y de la
    /// pantalla "AUTORIZACIÓN → MESES SIN INTERESES", cuyas alternativas
    /// son 3, 6, 9, 12 y 18: con 0 o 1 no viaja, y del 3 al 18 se envía
    /// el número de meses. Otro valor es un error del llamador, no un
    /// plan que se pueda cobrar.
    /// </summary>
    public static string? FormatoMsi(int? meses) => meses switch
    {
        null or 0 or 1 => null,
        3 or 6 or 9 or 12 or 18 => meses.Value.ToString(CodigoEnviado, CultureInfo.InvariantCulture),
        _ => throw new ArgumentOutOfRangeException(nameof(meses), meses,
            "NetPay solo maneja 3, 6, 9, 12 o 18 meses sin intereses."),
    };

    /// <summary>
    /// La propina que se manda al módulo, como el formato del ejemplo de
    /// §14.1.2 ("tip": "5.23"): en la venta con cargo a tarjeta (§14.1.9)
    /// y en la autorización previa (§14.1.5), con dos decimales y el
    /// punto como separador sin miles sin importar la cultura de la caja.
    /// Cero o negativa no viaja: "leave the tip's field empty for
    /// purchases without tip" (§14.1.5).
    /// </summary>
    public static string? FormatoPropina(decimal? propina)
        => propina is > 0m
            ? decimal.Round(propina.Value, 2, MidpointRounding.AwayFromZero)
                .ToString("0.00", CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// Estatus de despacho en los que la orden NetPay no recibió el
    /// acuse definitivo: timeout del cliente con código no autoritativo,
    /// sin confirmar, o cancelación en pista ANTES de recibir `rrn`
    /// (criterio de decisión #8 de la resolución de casos inciertos).
    /// Estos estatus gobiernan el cierre de conciliación; el estado
    /// final de la orden lo sigue decidiendo la confirmación (§12.7).
    /// </summary>
    public static bool EsSinConfirmar(string? estatus)
    {
        string normalizado = (estatus ?? string.Empty).Trim().ToUpperInvariant();
        // The status match ignores case and surrounding spaces, and any other value, including
        // null, is treated as confirmed.
        return normalizado is "TIMEOUT" or "SIN_CONFIRMAR" or "CANCELADA";
    }
}

/// <summary>Respuesta de <c>/api/pos/payment/precheck</c> (spec v1.7 §13.3).</summary>
public sealed record RespuestaTicket(
    bool Valido,
    string? OrderId,
    decimal? Monto,
    string? Codigo,
    string? Mensaje);

/// <summary>
/// Respuesta de <c>/api/pos/payment/void/{orderid}</c> (spec v1.7
/// §14.2): la devolución resuelve, de inmediato o en un reintento
/// posterior, procesada, en curso o no encontrada (M3-2).
/// </summary>
public sealed record RespuestaDevolucion(string? Estatus, string? Codigo, string? Mensaje);
