using System.Text;
using System.Text.Json;

namespace IxriZo.Core.Bancario;

/// <summary>Qué pasó, visto desde lo que la terminal devolvió.</summary>
public enum ClaseResultadoNetPay
{
    /// <summary>El cobro; su estado depende del código de respuesta.</summary>
    Venta,
    /// <summary>Se anuló un cobro. No es un pago.</summary>
    Cancelacion,
    /// <summary>Se volvió a imprimir uno. No se cobró nada.</summary>
    Reimpresion,
    /// <summary>La respuesta no trae código de respuesta.</summary>
    Prueba,
    /// <summary>La respuesta no se pudo leer como un objeto JSON.</summary>
    Ilegible,
}

/// <summary>
/// Lo que NetPay contestó: los campos de la respuesta.
/// </summary>
public sealed class NetPayResultado
{
    public const string OperacionCancelar = "cancel";
    public const string OperacionEstatus = "estatus";

    /// <summary>
    /// Keys compare ignoring case, so "ResponseCode" and "responseCode" are the same field.
    /// </summary>
    private readonly Dictionary<string, string> _campos;
    /// <summary>
    /// This holds the card text exactly as it arrived, only when it had more than 4 digits. It
    /// exists so PayloadParaGuardar can find and mask it.
    /// </summary>
    private readonly string? _tarjetaCruda;

    private NetPayResultado(ClaseResultadoNetPay clase, Dictionary<string, string> campos,
        string? zaltanexTxnId, string? tarjetaCruda, string? operacion = null, string? operacionId = null)
    {
        Clase = clase;
        _campos = campos;
        ZaltanexTxnId = zaltanexTxnId;
        _tarjetaCruda = tarjetaCruda;
        Operacion = operacion;
        OperacionId = operacionId;
    }

    public ClaseResultadoNetPay Clase { get; }

    /// <summary>El zaltanexTxnId que viene en la trazabilidad de la respuesta.</summary>
    public string? ZaltanexTxnId { get; }

    /// <summary>La operación de la trazabilidad, en minúsculas; null si no viene.</summary>
    public string? Operacion { get; }

    /// <summary>El id de la operación que viene en la trazabilidad; null si no viene.</summary>
    public string? OperacionId { get; }

    /// <summary>
    /// This reads the raw isRePrint field. It can be true even when Clase is Cancelacion, because
    /// the trace operation takes precedence in Clasificar.
    /// </summary>
    public bool EsReimpresion => EsVerdadero(Campo("isRePrint"));

    /// <summary>Venta sana: el cobro aprobado.</summary>
    public bool Aprobada => Clase == ClaseResultadoNetPay.Venta && ResponseCode == "00";

    /// <summary>
    /// Estatus del cobro, para el renglón COBRO de la bitácora: "APROBADA" / "RECHAZADA" / null.
    /// Un renglón de una operación (cancelar, reimprimir) no lleva estatus de cobro (null).
    /// </summary>
    public string? EstatusCobro
    {
        get
        {
            if (Clase != ClaseResultadoNetPay.Venta) return null;
            return Aprobada ? "APROBADA" : "RECHAZADA";
        }
    }

    /// <summary>
    /// Estatus del cobro según el módulo de una reimpresión (C / D / RV); null si no es
    /// reimpresión o el módulo no dice nada del cobro.
    /// </summary>
    public string? EstatusCobroPorFolio
    {
        get
        {
            if (Clase != ClaseResultadoNetPay.Reimpresion) return null;
            // "V" (cancelled) and "PRV" return null on purpose. They say nothing about whether the
            // charge was approved.
            return (ReprintModule ?? "").ToUpperInvariant() switch
            {
                "C" => "APROBADA",
                "D" or "RV" => "RECHAZADA",
                _ => null,
            };
        }
    }

    /// <summary>Descripción del módulo de la reimpresión ("Transacción Aprobada/Cancelada/Declinada/Reversada"); "" si no se conoce.</summary>
    public static string DescribirModulo(string? modulo) => (modulo ?? "").Trim().ToUpperInvariant() switch
    {
        "C" => "Transacción Aprobada",
        "V" => "Transacción Cancelada",
        "D" => "Transacción Declinada",
        "RV" => "Transacción Reversada",
        "PRV" => "Transacción Pendiente por Reversar",
        _ => string.Empty,
    };

    public string? ResponseCode => Campo("responseCode");
    public string? Message => Campo("message");
    public string? OrderId => Campo("orderId");
    public string? AuthCode => Campo("authCode");
    public string? Amount => Campo("amount");
    public string? TipAmount => Campo("tipAmount");
    public string? CardType => Campo("cardType");
    public string? CardTypeName => Campo("cardTypeName");
    public string? CardNumber => Campo("cardNumber");
    public string? BankName => Campo("bankName");
    public string? FolioNumber => Campo("folioNumber");
    public string? TransType => Campo("transType");
    public string? TransDate => Campo("transDate");
    public string? TicketDate => Campo("ticketDate");
    public string? ReprintModule => Campo("reprintModule");
    public string? TerminalId => Campo("terminalId");
    public string? TransactionId => Campo("transactionId");
    public string? Promotion => Campo("promotion");

    public string? Campo(string nombre)
        => !string.IsNullOrEmpty(nombre) && _campos.TryGetValue(nombre, out string? valor) ? valor : null;

    /// <summary>
    /// Lee la respuesta de la terminal.
    /// </summary>
    public static NetPayResultado Leer(string? json)
    {
        // The field map is always non-null, even for Ilegible results, so Campo never fails.
        var campos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
            return new NetPayResultado(ClaseResultadoNetPay.Ilegible, campos, null, null);

        JsonDocument doc;
        // Trailing commas and comments are tolerated. Any other malformed input becomes Ilegible
        // rather than throwing.
        try { doc = JsonDocument.Parse(json!, _opciones); }
        catch (JsonException) { return new NetPayResultado(ClaseResultadoNetPay.Ilegible, campos, null, null); }

        using (doc)
        {
            JsonElement raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
                return new NetPayResultado(ClaseResultadoNetPay.Ilegible, campos, null, null);

            string? zaltanexTxnId = null;
            string? operacion = null;
            string? operacionId = null;
            string? tarjetaCruda = null;
            foreach (JsonProperty p in raiz.EnumerateObject())
            {
                // traceability no es un dato del cobro: de ahí salen el zaltanexTxnId
                // y la operación.
                if (p.Name.Equals("traceability", StringComparison.OrdinalIgnoreCase))
                {
                    zaltanexTxnId = LeerTraza(p.Value, "zaltanexTxnId");
                    operacion = LeerTraza(p.Value, "zaltanexOp")?.ToLowerInvariant();
                    operacionId = LeerTraza(p.Value, "zaltanexOpId");
                    continue;
                }

                // If a property repeats, the last value wins. A later null or empty value erases
                // an earlier real one.
                string? valor = Texto(p.Value);
                if (valor is null)
                {
                    // null o vacío: dato ausente dentro de una respuesta legible.
                    campos.Remove(p.Name);
                    continue;
                }

                // Only single-digit numbers are padded. A numeric 12 stays "12", and a string "0"
                // is not touched.
                if (p.Name.Equals("responseCode", StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind == JsonValueKind.Number && valor.Length == 1 && char.IsDigit(valor[0]))
                    valor = "0" + valor; // el "0" a la izquierda se pierde cuando el código viene como número

                if (p.Name.Equals("cardNumber", StringComparison.OrdinalIgnoreCase))
                {
                    string digitos = SoloDigitos(valor);
                    // The raw value is kept before trimming to 4 digits, because the masking later
                    // has to match the exact original text.
                    if (digitos.Length > 4) tarjetaCruda = valor; // trae más que los últimos 4: se enmascara al guardar
                    if (digitos.Length == 0) { campos.Remove(p.Name); continue; } // máscara sola: no está
                    // Only the last 4 digits are kept, with separators and mask characters
                    // removed. For example, "************1234" becomes "1234".
                    valor = digitos.Length <= 4 ? digitos : digitos[^4..];
                }

                campos[p.Name] = valor;
            }

            // Classification uses the fields after cleanup, so a null responseCode counts as
            // absent, giving Prueba.
            return new NetPayResultado(Clasificar(campos, operacion), campos, zaltanexTxnId, tarjetaCruda, operacion, operacionId);
        }
    }

    /// <summary>
    /// La respuesta cruda lista para guardarse: si la tarjeta venía con más que los últimos 4
    /// dígitos, se reemplaza por una copia donde sólo quedan visibles los últimos 4 dígitos y
    /// el resto de los dígitos va con '*'. "" si no hay respuesta.
    /// </summary>
    public static string PayloadParaGuardar(string? crudo, NetPayResultado? leido)
    {
        if (string.IsNullOrEmpty(crudo)) return string.Empty;
        string? trazaCruda = leido?._tarjetaCruda;
        if (trazaCruda is null || trazaCruda.Length <= 0) return crudo;

        int visibles = 4;
        var enmascarada = new StringBuilder(trazaCruda.Length);
        // The loop walks from the end so that the last 4 digits stay visible while separators are
        // kept in place. For example, "4111-1111-1111-1234" becomes "****-****-****-1234".
        for (int i = trazaCruda.Length - 1; i >= 0; i--)
        {
            char caracter = trazaCruda[i];
            if (char.IsDigit(caracter)) enmascarada.Insert(0, visibles-- > 0 ? caracter : '*');
            else enmascarada.Insert(0, caracter);
        }
        // Every exact, case-sensitive occurrence in the raw text is replaced. The rest of the
        // payload is left untouched.
        return crudo.Replace(trazaCruda, enmascarada.ToString(), StringComparison.Ordinal);
    }

    private static ClaseResultadoNetPay Clasificar(Dictionary<string, string> campos, string? operacion)
    {
        // Sin código de respuesta no hay un cobro que clasificar.
        if (!campos.ContainsKey("responseCode")) return ClaseResultadoNetPay.Prueba;

        // The operation from the trace outranks transType and isRePrint.
        if (operacion == OperacionCancelar) return ClaseResultadoNetPay.Cancelacion;
        if (operacion == OperacionEstatus) return ClaseResultadoNetPay.Reimpresion;

        string tipo = campos.TryGetValue("transType", out string? t) ? t.ToUpperInvariant() : string.Empty;

        bool vieneDeReprint = campos.TryGetValue("isRePrint", out string? rep) && EsVerdadero(rep);
        // RV and PRV are handled as a reprint before V is checked. Anything not recognised ends as
        // Venta.
        if (vieneDeReprint || tipo is "RV" or "PRV")
            return ClaseResultadoNetPay.Reimpresion;

        if (tipo == "V") return ClaseResultadoNetPay.Cancelacion;

        return ClaseResultadoNetPay.Venta;
    }

    private static string? LeerTraza(JsonElement traceability, string nombre)
    {
        if (traceability.ValueKind != JsonValueKind.Object) return null;
        foreach (JsonProperty p in traceability.EnumerateObject())
            if (p.Name.Equals(nombre, StringComparison.OrdinalIgnoreCase)) return Texto(p.Value);
        return null;
    }

    /// <summary>
    /// string / número al pie de la letra, bool como "true" / "false"; el resto
    /// —objeto, lista, null— y el texto vacío o "null" son dato ausente.
    /// </summary>
    private static string? Texto(JsonElement e)
    {
        string? s = e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };

        s = s?.Trim();
        // The literal text "null", in any case, is treated as missing, just like a JSON null.
        return string.IsNullOrEmpty(s) || s.Equals("null", StringComparison.OrdinalIgnoreCase) ? null : s;
    }

    /// <summary>
    /// Only "true" (in any case) or "1" count as true. "yes" or "2" are false.
    /// </summary>
    private static bool EsVerdadero(string? v)
        => v is not null && (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1");

    private static string SoloDigitos(string s)
    {
        var digitos = new StringBuilder(s.Length);
        foreach (char c in s)
            if (char.IsDigit(c)) digitos.Append(c);
        return digitos.ToString();
    }

    private static readonly JsonDocumentOptions _opciones = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };
}
