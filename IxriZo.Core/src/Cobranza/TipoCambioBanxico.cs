using System.Globalization;
using System.Text.Json;

namespace IxriZo.Core.Cobranza;

/// <summary>
/// Lector puro del tipo de cambio FIX del dólar publicado por Banxico
/// (requerimiento 7.2).
///
/// Banxico publica la serie por DÍA HÁBIL. `SF43718/datos/oportuno` responde con los
/// datos disponibles; cada dato trae su fecha como texto `dd/MM/yyyy` y aquí se lee con
/// ese formato exacto — NUNCA se deduce la fecha de un MM/dd/yyyy ambiguo.
/// Este lector NO consulta a Banxico: valida estructura, serie, dato y fecha. La consulta,
/// con el token en el encabezado `Bmx-Token`, vive junto a quien lo invoca.
///
/// Forma de la respuesta:
/// { "bmx": { "series": [ { "idSerie": "SF43718", "datos": [ { "fecha": "27/05/2026", "dato": "21.3594" } ] } ] } }
/// `SF43718` es la serie del TIPO DE CAMBIO PARA SOLVENTAR OBLIGACIONES EN MONEDA
/// EXTRANJERA («FIX»): el que aplica un corte en México, no el «para pagos».
/// </summary>
public static class TipoCambioBanxico
{
    public const string SerieFix    = "SF43718";
    public const string EncabezadoToken = "Bmx-Token";

    /// <summary>Llave del token en la tabla CRED (no es de copy_data.inf).</summary>
    public const string ClaveToken  = "BANXICO_SIE_TOKEN";

    public const string Fuente = "BANXICO FIX";
    public const string Moneda = "USD";

    public const string MensajeSinToken =
        "Para obtener el tipo de cambio en línea hace falta el token del Sistema de " +
        "Información Económica de Banxico. Es gratuito: se solicita en el portal de " +
        "Banxico (SIE API) y se captura en Configuración del sistema → Módulos → " +
        "«Tipo de cambio (Banxico)».";

    public const string MensajeTokenIlegible =
        "El token de Banxico está capturado, pero esta computadora no puede leerlo: " +
        "se guardó en otra caja sin llave de despliegue. Captúrelo también en esta " +
        "caja, en Configuración del sistema → Módulos → «Tipo de cambio (Banxico)».";

    public const string MensajeSinRespuesta =
        "Banxico no respondió a tiempo. Vuelva a intentarlo en unos minutos o capture el " +
        "tipo de cambio a mano.";

    public const string MensajeSinConexion =
        "No hubo conexión con Banxico (sin internet o el servicio no se alcanza desde " +
        "esta computadora). Vuelva a intentarlo o capture el tipo de cambio a mano.";

    public const string MensajeNoEntendida =
        "Banxico contestó, pero la respuesta no trae el tipo de cambio FIX. No se " +
        "guardó nada: capture el tipo de cambio a mano.";

    public static string UrlOportuno =>
        $"https://www.banxico.org.mx/SieAPIRest/service/v1/series/{SerieFix}/datos/oportuno";

    /// <summary>
    /// Mensaje al cajero por status HTTP: QUÉ pasó, POR QUÉ y QUÉ SIGUE, en español,
    /// sin jerga.
    /// </summary>
    public static string MotivoHttp(int status) => status switch
    {
        // Banxico rechaza un token que no existe o ya no sirve.
        401 or 403 =>
            "Banxico rechazó el token. Revise que esté bien capturado en Configuración " +
            "del sistema → Módulos → «Tipo de cambio (Banxico)», o solicite uno nuevo en el portal de Banxico.",
        // La serie no vino: la consulta no la reconoció. Es un defecto del código,
        // no del cajero — se le dice y no se reintenta a la ligera.
        404 =>
            "Banxico no reconoció la consulta del tipo de cambio FIX. Capture el tipo de cambio " +
            "a mano y repórtelo a soporte.",
        // Límite de consultas (cuota del token).
        429 =>
            "Se hicieron demasiadas consultas a Banxico en poco tiempo. Espere unos minutos " +
            "y vuelva a intentarlo.",
        // Caída de Banxico: el reintento vale la pena.
        >= 500 and <= 599 =>
            "El servicio de Banxico no está disponible en este momento. Vuelva a intentarlo " +
            "más tarde o capture el tipo de cambio a mano.",
        _ => $"Banxico no entregó el tipo de cambio (respuesta {status.ToString(CultureInfo.InvariantCulture)}). " +
             "Capture el tipo de cambio a mano."
    };

    /// <summary>
    /// Lee la respuesta de Banxico y devuelve el valor FIX de la FECHA MÁS RECIENTE
    /// que trae ESTA MISMA RESPUESTA.
    /// </summary>
    public static Lectura Leer(string json)
    {
        // Empty or blank input never reaches the parser; it is reported with the same message as a
        // reply that lacks the FIX value.
        if (string.IsNullOrWhiteSpace(json)) return Lectura.Falla(MensajeNoEntendida);

        try
        {
            // The document is disposed at the end of the block; every value kept is copied out as
            // a string, DateTime or decimal before that.
            using var doc = JsonDocument.Parse(json);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object ||
                !raiz.TryGetProperty("bmx", out var bmx) ||
                bmx.ValueKind != JsonValueKind.Object ||
                !bmx.TryGetProperty("series", out var series) ||
                series.ValueKind != JsonValueKind.Array)
            {
                return Lectura.Falla(MensajeNoEntendida);
            }

            // Only the first series whose id matches SerieFix is read; that match returns from
            // inside the loop, so any later series with the same id is never looked at.
            foreach (var s in series.EnumerateArray())
            {
                var idSerie = Texto(s, "idSerie").Trim();
                if (!string.Equals(idSerie, SerieFix, StringComparison.OrdinalIgnoreCase)) continue;

                // A matching series without a "datos" array is a failure, not a skip; no other
                // series is tried.
                if (!s.TryGetProperty("datos", out var datos) || datos.ValueKind != JsonValueKind.Array)
                    return Lectura.Falla(MensajeNoEntendida);

                // Recorre TODA la respuesta y se queda con la fecha más reciente: si una
                // llamada alguna vez trajera varios días, el último día hábil manda.
                Lectura? mejor = null;
                foreach (var d in datos.EnumerateArray())
                {
                    var fecha = Texto(d, "fecha").Trim();
                    var dato  = Texto(d, "dato").Trim();

                    // An exact dd/MM/yyyy parse rejects 05/27/2026, so a month-first date is
                    // dropped instead of being read as a different day.
                    if (!DateTime.TryParseExact(fecha, "dd/MM/yyyy",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)) continue;
                    // "12345.6789" — el punto es decimal.
                    if (!decimal.TryParse(dato, NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture, out var valor) || valor <= 0) continue;

                    // With >=, on a tie of dates the later entry in the array wins. Example: 26/05
                    // at 21.30 then 27/05 at 21.36 gives 21.36 for 27/05.
                    if (mejor is null || f >= mejor.Fecha)
                        mejor = new Lectura(true, f.Date, valor, string.Empty);
                }

                // La serie existía, pero ningún dato se pudo leer: que el cajero lo intente
                // de nuevo en vez de guardar un número mal entendido.
                return mejor ?? Lectura.Falla(MensajeNoEntendida);
            }

            // A reply with no series matching SerieFix is treated as not understood.
            return Lectura.Falla(MensajeNoEntendida);
        }
        catch (JsonException)
        {
            // Only malformed JSON lands here; a well-formed reply with the wrong shape was already
            // turned away by the property checks above.
            return Lectura.Falla(MensajeNoEntendida);
        }
    }

    /// <summary>Mensaje al cajero con el valor, la fuente y la fecha determinados por Banxico.</summary>
    public static string MensajeGuardado(Lectura l) =>
        $"Tipo de cambio FIX del dólar determinado por Banxico el " +
        $"{FechaLarga(l.Fecha)}: ${l.Valor.ToString("N4", CultureInfo.InvariantCulture)} por dólar. " +
        $"Se guardó con esa fecha y la fuente «{Fuente}».";

    /// <summary>
    /// "miércoles 27 de mayo de 2026". ES CULTURA FIJA Y NO la del sistema: los nombres de
    /// día y mes salen de tablas propias, así que no dependen de la configuración de la caja.
    /// El día se lee de los componentes de calendario de la fecha tal como viene.
    /// </summary>
    public static string FechaLarga(DateTime f) =>
        $"{Dias[(int)f.DayOfWeek]} {f.Day.ToString(CultureInfo.InvariantCulture)} de " +
        $"{Meses[f.Month - 1]} de {f.Year.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Pregunta de reemplazo cuando ese día YA tenía un tipo de cambio fijado a mano:
    /// se le muestran los DOS números y su origen, y él decide.
    /// </summary>
    public static string PreguntaReemplazo(Lectura l, decimal valorAnterior, string? fuenteAnterior)
    {
        // A blank or missing earlier source is shown to the cashier as "MANUAL".
        var origen = string.IsNullOrWhiteSpace(fuenteAnterior) ? "MANUAL" : fuenteAnterior.Trim();
        return
            $"Para el {l.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)} ya hay un tipo de cambio del dólar de " +
            $"${valorAnterior.ToString("N4", CultureInfo.InvariantCulture)} (fuente «{origen}»). " +
            $"El FIX de Banxico de ese día es ${l.Valor.ToString("N4", CultureInfo.InvariantCulture)}." +
            "\n\n¿Reemplazarlo por el FIX?";
    }

    /// <summary>
    /// ¿Ya está guardado EXACTAMENTE ese valor, de esta fuente? Entonces no hay nada que
    /// reemplazar y no se le pregunta nada: se le dice que ya estaba al día.
    /// </summary>
    public static bool YaEstaGuardado(Lectura l, decimal valorAnterior, string? fuenteAnterior) =>
        valorAnterior == l.Valor &&
        string.Equals((fuenteAnterior ?? string.Empty).Trim(), Fuente, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Missing property, non-object element, or a non-string value (a number such as 21.35, or
    /// null) all come back as an empty string, which the parsers above then reject.
    /// </summary>
    static string Texto(JsonElement e, string propiedad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(propiedad, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Order must match DayOfWeek, which starts at Sunday = 0.
    /// </summary>
    static readonly string[] Dias =
        ["domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado"];

    /// <summary>
    /// Indexed by Month - 1, so January maps to index 0.
    /// </summary>
    static readonly string[] Meses =
    [
        "enero", "febrero", "marzo", "abril", "mayo", "junio",
        "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre"
    ];

    /// <param name="Ok">false = no se pudo determinar; <see cref="Motivo"/> trae el por qué.</param>
    /// <param name="Fecha">Fecha del dato, en calendario (sin hora).</param>
    /// <param name="Valor">Pesos por dólar.</param>
    /// <param name="Motivo">Texto al cajero cuando Ok es false.</param>
    public sealed record Lectura(bool Ok, DateTime Fecha, decimal Valor, string Motivo)
    {
        /// <summary>
        /// A failure carries default(DateTime) and 0 as the value; callers must check Ok before
        /// using Fecha or Valor.
        /// </summary>
        public static Lectura Falla(string motivo) => new(false, default, 0m, motivo);
    }
}
