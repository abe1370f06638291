using System.Globalization;
using System.Text.Json;

namespace IxriZo.Core.Bancario;

/// <summary>
/// Órdenes de pago de Mercado Pago Point. Reglas puras: el estado de la orden, la pregunta tras
/// abandonarla, el reverso disponible, la lectura del pago y de la respuesta del reembolso.
/// </summary>
/// <remarks>
/// <code>
/// // Estados: created|at_terminal (en curso) · action_required · processed · canceled ·
/// //          failed · expired · refunded
/// // Pago legible: transactions.payments[0].{id, reference_id, status, amount, paid_amount,
/// //                                         tip_amount, payment_method{id, brand, type,
/// //                                         last_four_digits, installments}, authorization_code}
/// </code>
/// </remarks>
public static class MercadoPagoOrden
{
    /// <summary>
    /// Marca interna (no es una orden de Mercado Pago): el cliente abandonó la espera sin confirmar
    /// el desenlace porque MP no contestó a tiempo. La orden pudo cobrarse igual, por eso el
    /// comprobante preguntará en vez de reimprimir ni anular.
    /// </summary>
    public const string CodigoSinConfirmar = "SIN_CONFIRMAR";

    /// <summary>Código de la aplicación para una orden cancelada desde Mercado Pago.</summary>
    public const string CodigoCancelada = "CANCELED";

    /// <summary>Clasifica el estado crudo de una orden.</summary>
    public static EstadoOrdenMp Clasificar(string status)
    {
        // Null, blank or unknown values become Desconocido; the match ignores case and surrounding
        // spaces.
        return (status ?? string.Empty).Trim().ToLowerInvariant()
        switch
        {
            "created" or "at_terminal" => EstadoOrdenMp.EnCurso,
            "action_required" => EstadoOrdenMp.RevisarEnTerminal,
            "processed" => EstadoOrdenMp.Pagada,
            "canceled" => EstadoOrdenMp.Cancelada,
            "failed" => EstadoOrdenMp.Fallida,
            "expired" => EstadoOrdenMp.Expirada,
            "refunded" => EstadoOrdenMp.Reembolsada,
            _ => EstadoOrdenMp.Desconocido,
        };
    }

    /// <summary>Identificador de la orden (propiedad id de la raíz).</summary>
    public static string IdDe(string json)
    {
        return LeerTexto(json, "id");
    }

    /// <summary>Estado de la orden leído de la raíz del JSON.</summary>
    public static EstadoOrdenMp EstadoDe(string json)
    {
        return Clasificar(LeerTexto(json, "status"));
    }

    /// <summary>
    /// Vencimiento de la orden como duración ISO 8601 en minutos (mínimo 1 minuto, máximo 3 horas),
    /// redondeando hacia arriba el timeout en segundos.
    /// </summary>
    public static string ExpiracionIso(int timeoutSeg)
    {
        // Example: 61 seconds gives (61 + 59) / 60 = 2 minutes; 20000 seconds is capped at 180.
        // The long addition keeps int.MaxValue from overflowing before the division.
        var minutos = timeoutSeg <= 0 ? 1 : (int)Math.Min(180, (timeoutSeg + 59L) / 60);
        // The Max(1, ...) is a second floor; any positive timeout already yields at least 1
        // minute, so the result is always between PT1M and PT180M.
        return "PT" + Math.Max(1, minutos).ToString(CultureInfo.InvariantCulture) + "M";
    }

    /// <summary>
    /// Desenlace de una orden abandonada según su estado real: pagada cuenta como cobrada;
    /// cancelada, expirada o reembolsada, como no cobrada; fallida, como rechazada; el resto queda
    /// sin confirmar.
    /// </summary>
    public static DesenlaceAbandono TrasAbandono(EstadoOrdenMp estado)
    {
        // Desconocido, EnCurso and RevisarEnTerminal all end up as SinConfirmar, because the order
        // could still be charged.
        return estado switch
        {
            EstadoOrdenMp.Pagada => DesenlaceAbandono.Cobrado,
            EstadoOrdenMp.Cancelada or EstadoOrdenMp.Expirada or EstadoOrdenMp.Reembolsada => DesenlaceAbandono.NoCobrado,
            EstadoOrdenMp.Fallida => DesenlaceAbandono.Rechazado,
            _ => DesenlaceAbandono.SinConfirmar,
        };
    }

    /// <summary>Reverso que corresponde al estado real, no al intento local del operador.</summary>
    public static AccionReverso ParaReversar(EstadoOrdenMp estado)
    {
        // Unlike TrasAbandono, Reembolsada here is reported apart from the other never-charged
        // states.
        return estado switch
        {
            // Ya cobrada: se devuelve el dinero.
            EstadoOrdenMp.Pagada => AccionReverso.Reembolsar,
            // El cliente todavía no pagó; cancelar libera la terminal.
            EstadoOrdenMp.EnCurso => AccionReverso.Cancelar,
            // Nunca se cobró: el importe local se revierte sin mover un centavo.
            EstadoOrdenMp.Cancelada or EstadoOrdenMp.Fallida or EstadoOrdenMp.Expirada => AccionReverso.NadaQueReversar,
            // Alguien más ya devolvió el dinero; duplicar el reintegro lo tocaría dos veces.
            EstadoOrdenMp.Reembolsada => AccionReverso.YaReembolsada,
            // Qué se cobró no está confirmado: devolver a ciegas puede tocar pesos de más o
            // de menos. Se deja para revisar en Mercado Pago en vez de adivinar.
            _ => AccionReverso.NoSePuede,
        };
    }

    /// <summary>
    /// Lectura de la respuesta del reembolso. Un 2xx solo cuenta como aceptado si el reembolso
    /// quedó confirmado; 425 o 409 movement_operations_pending se reintentan; 409
    /// order_already_refunded y refund_in_progress no son rechazos reales.
    /// </summary>
    public static RespuestaReembolso ClasificarReembolso(int http, string raw)
    {
        if (http is >= 200 and <= 299)
        {
            // A 2xx whose body does not yet show the order refunded with every refund processed is
            // reported as in progress, not accepted, so the caller checks again instead of closing
            // it.
            return ReembolsoConfirmado(raw) ? RespuestaReembolso.Aceptado : RespuestaReembolso.EnProceso;
        }

        // The retryable check runs before the other 409 codes, so a body that names
        // movement_operations_pending is retried even if it also mentions another code.
        if (http == 425 || (http == 409 && Trae(raw, "movement_operations_pending")))
        {
            return RespuestaReembolso.Reintentar;
        }

        if (http == 409 && Trae(raw, "order_already_refunded"))
        {
            return RespuestaReembolso.YaReembolsado;
        }

        if (http == 409 && Trae(raw, "refund_in_progress"))
        {
            return RespuestaReembolso.EnProceso;
        }

        // Any status not matched above, including 3xx and 5xx, counts as a rejection.
        return RespuestaReembolso.Rechazado;
    }

    /// <summary>
    /// ¿Quedó confirmado el reembolso? La orden debe estar reembolsada y cada refund de
    /// transactions.refunds en estado processed; sin lista de refunds se da por confirmado.
    /// </summary>
    public static bool ReembolsoConfirmado(string json)
    {
        // The state check comes first; a body that is empty or unreadable yields Desconocido and
        // therefore false before parsing is attempted.
        if (EstadoDe(json) != EstadoOrdenMp.Reembolsada)
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var raiz = doc.RootElement;
            // A missing transactions object or refunds array confirms the refund on the order
            // state alone; an empty array also confirms, because All over no items is true.
            return !raiz.TryGetProperty("transactions", out var trx)
                || trx.ValueKind != JsonValueKind.Object
                || !trx.TryGetProperty("refunds", out var reembolsos)
                || reembolsos.ValueKind != JsonValueKind.Array
                || reembolsos.EnumerateArray().All(r => string.Equals(Texto(r, "status").Trim(), "processed", StringComparison.OrdinalIgnoreCase));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Qué cobró la orden: el primer pago de transactions.payments con su referencia, estado,
    /// montos, cuotas, marca, tipo, últimos cuatro dígitos de la tarjeta y autorización. Con
    /// lectura imposible devuelve el pago vacío.
    /// </summary>
    public static PagoOrdenMp LeerPago(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return PagoOrdenMp.Vacio;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object
                || !raiz.TryGetProperty("transactions", out var trx)
                || trx.ValueKind != JsonValueKind.Object
                || !trx.TryGetProperty("payments", out var pagos)
                || pagos.ValueKind != JsonValueKind.Array
                || pagos.GetArrayLength() == 0
                || pagos[0].ValueKind != JsonValueKind.Object)
            {
                return PagoOrdenMp.Vacio;
            }

            var pago = pagos[0];
            var referencia = Texto(pago, "reference_id");
            // When reference_id is empty, the id inside a reference object is used instead.
            if (referencia.Length == 0 && pago.TryGetProperty("reference", out var antigua) && antigua.ValueKind == JsonValueKind.Object)
            {
                referencia = Texto(antigua, "id");
            }

            var marca = string.Empty;
            var mtipo = string.Empty;
            var digitos = string.Empty;
            var cuotas = 0;
            if (pago.TryGetProperty("payment_method", out var metodo) && metodo.ValueKind == JsonValueKind.Object)
            {
                // The brand comes from payment_method.id first and brand only if id is blank; the
                // order of names in each Primero call is the priority.
                marca = Primero(metodo, "id", "brand");
                mtipo = Primero(metodo, "type");
                digitos = Primero(metodo, "last_four_digits", "last4", "card_last_four");
                cuotas = Entero(metodo, "installments");
            }

            // The card object is consulted only when payment_method gave no digits.
            if (digitos.Length == 0 && pago.TryGetProperty("card", out var tarjeta) && tarjeta.ValueKind == JsonValueKind.Object)
            {
                digitos = Primero(tarjeta, "last_digits", "last_four_digits", "last4");
            }

            digitos = digitos.Trim();
            // Only the last four characters are kept, so "4111111111111111" becomes "1111".
            if (digitos.Length > 4)
            {
                digitos = digitos[^4..];
            }

            return new PagoOrdenMp(
                Id: Texto(pago, "id").Trim(),
                Operacion: referencia.Trim(),
                Estado: Texto(pago, "status").Trim().ToLowerInvariant(),
                Importe: Importe(pago, "amount"),
                Pagado: Importe(pago, "paid_amount"),
                Propina: Importe(pago, "tip_amount"),
                Meses: cuotas,
                Marca: marca.Trim(),
                TipoTarjeta: mtipo.Trim(),
                Ultimos4: digitos,
                Autorizacion: Primero(pago, "authorization_code", "auth_code").Trim());
        }
        catch (JsonException)
        {
            return PagoOrdenMp.Vacio;
        }
    }

    /// <summary>Importe cobrado: el pagado o, de faltar, el solicitado más propina.</summary>
    public static decimal ImporteCobrado(PagoOrdenMp pago, decimal solicitado)
    {
        // Paid amount wins when positive. Otherwise the tip is added to the order amount, or to
        // the requested amount when the order amount is zero. Example: Pagado 0, Importe 0,
        // solicitado 100, Propina 10 gives 110.
        return pago.Pagado > 0 ? pago.Pagado : (pago.Importe > 0 ? pago.Importe : solicitado) + pago.Propina;
    }

    // "6 mensualidades", para el comprobante.
    public static string RotuloMensualidades(int meses)
    {
        return meses.ToString(CultureInfo.InvariantCulture) + " mensualidades";
    }

    /// <summary>
    /// Motivo legible de una respuesta de error: busca códigos conocidos en el cuerpo y, si no
    /// hay ninguno, se guía por el código HTTP.
    /// </summary>
    public static string MotivoLegible(int http, string raw)
    {
        // The order of these checks matters: the first code found in the body sets the message,
        // and HTTP status is only used when none is present.
        if (Trae(raw, "insufficient_money_for_refund"))
        {
            return "La cuenta de Mercado Pago no tiene saldo suficiente para devolver el cobro.";
        }

        if (Trae(raw, "refund_period_exceeded"))
        {
            return "Ya venció el plazo de 90 días para devolver este cobro.";
        }

        if (Trae(raw, "order_payment_not_yet_enabled_for_refund"))
        {
            return "Mercado Pago todavía no habilita la devolución de este cobro. Reintente en unos minutos.";
        }

        if (Trae(raw, "cannot_cancel_order"))
        {
            return "La orden ya no se puede cancelar desde el sistema. Cancélela en la terminal.";
        }

        if (Trae(raw, "payment_not_refundable") || Trae(raw, "amount_not_refundable") || Trae(raw, "cannot_refund_order") || Trae(raw, "max_refunds_exceeded"))
        {
            return "Mercado Pago no permite devolver este cobro desde el sistema. Devuélvalo desde el panel de Mercado Pago.";
        }

        if (Trae(raw, "already_queued_order_for_terminal"))
        {
            return "La terminal ya tiene un cobro en espera. Termínelo o cancélelo en la terminal y reintente.";
        }

        if (Trae(raw, "movement_operations_pending"))
        {
            return "Mercado Pago tiene operaciones pendientes en la cuenta y todavía no deja devolver este cobro. Reintente en unos minutos.";
        }

        if (Trae(raw, "refund_in_progress"))
        {
            return "Mercado Pago ya está procesando la devolución de este cobro. No la repita: consulte en unos minutos en qué quedó.";
        }

        if (Trae(raw, "order_not_found"))
        {
            return "Mercado Pago no encontró la orden.";
        }

        // Only 401 and 403 get a specific message; every other status falls through to the generic
        // text with the number.
        if (http == 401 || http == 403)
        {
            return "Mercado Pago rechazó el Access Token o la terminal no pertenece a esa cuenta. Revise Configuración → Integración de terminales.";
        }

        return "Mercado Pago contestó HTTP " + http.ToString(CultureInfo.InvariantCulture) + ".";
    }

    // Mínimo: existencia del código, sin asumir dónde lo pone MP.
    private static bool Trae(string raw, string clave)
    {
        // A plain case-insensitive substring search, so a code found anywhere in the body counts,
        // including inside a longer word or a message text.
        return !string.IsNullOrEmpty(raw) && raw.Contains(clave, StringComparison.OrdinalIgnoreCase);
    }

    // Lectura por propiedad con tolerancia de forma: texto, número o ausente.
    private static string Texto(JsonElement obj, string propiedad)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(propiedad, out var valor))
        {
            return string.Empty;
        }

        return valor.ValueKind switch
        {
            JsonValueKind.String => valor.GetString() ?? string.Empty,
            JsonValueKind.Number => valor.GetRawText(),
            _ => string.Empty,
        };
    }

    // Primera propiedad con texto no blanco, en el orden dado.
    private static string Primero(JsonElement obj, params string[] propiedades)
    {
        foreach (var propiedad in propiedades)
        {
            var texto = Texto(obj, propiedad);
            if (!string.IsNullOrWhiteSpace(texto))
            {
                return texto;
            }
        }

        return string.Empty;
    }

    // Monto positivo o cero (nunca negativo).
    private static decimal Importe(JsonElement obj, string propiedad)
    {
        var texto = Texto(obj, propiedad).Trim();
        // Zero, negative, non-numeric or absent values all become 0, so a 0 cannot tell "missing"
        // from "zero". Thousands separators are not allowed, so "1,000" reads as 0.
        return texto.Length != 0
            && decimal.TryParse(
                texto,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out var monto)
            && monto > 0
                ? monto
                : 0;
    }

    // Entero (cuotas): solo un número entero con valor entre 1 y 1000.
    private static int Entero(JsonElement obj, string propiedad)
    {
        var monto = Importe(obj, propiedad);
        // Example: 6 gives 6; 6.5, 0 and 1001 give 0. Because it goes through Importe, a string
        // such as "12" also counts.
        return monto >= 1 && monto <= 1000 && monto == decimal.Truncate(monto) ? (int)monto : 0;
    }

    /// <summary>Lee una propiedad de la raíz del JSON devuelto por Mercado Pago; "" ante cualquier anomalía.</summary>
    private static string LeerTexto(string json, string propiedad)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return string.Empty;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            // Unlike Texto, a numeric id or status is ignored here and reads as an empty string; a
            // non-object root also gives an empty string.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(propiedad, out var valor)
                && valor.ValueKind == JsonValueKind.String
                    ? valor.GetString() ?? string.Empty
                    : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }
}
