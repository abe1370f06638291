using System.Globalization;
using System.Text.Json;
using IxriZo.Core.Bancario;

namespace IxriZo.Pagos.NetPay;

public sealed partial class NetPayDevolucionService
{
    /// <summary>Cuerpo de la consulta del ticket del cobro (de ahí sale su orderId).</summary>
    private static string CuerpoTicket(string storeId, string transactionId)
        => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["storeId"] = storeId,
            ["transactionId"] = transactionId,
        });

    /// <summary>Cuerpo de la devolución a la tarjeta del cobro, por el monto y el motivo dados.</summary>
    private static string CuerpoDevolucion(string storeId, string transactionId, string? orderId, decimal monto, string motivo)
        => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["storeId"] = storeId,
            ["transactionId"] = transactionId,
            ["orderId"] = orderId,
            ["amount"] = NetPayDevolucion.Redondear(monto),
            ["reason"] = motivo,
        });

    /// <summary>
    /// Lee la respuesta del ticket: válido solo con HTTP 2xx, código "00" (o sin código) y un orderId.
    /// Sin respuesta (null) no es válido.
    /// </summary>
    private static RespuestaTicket LeerTicket(int? http, string? cuerpo)
    {
        if (http is null) return new RespuestaTicket(false, null, null, null, "NetPay no respondió la consulta del ticket.");
        var codigo = NetPayDespacho.LeerCodigo(cuerpo);
        var orderId = ValorDe(cuerpo, "orderId");
        var monto = decimal.TryParse(ValorDe(cuerpo, "amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var m) ? m : (decimal?)null;
        var valido = http is >= 200 and < 300 && (codigo is null || codigo == NetPayDespacho.CodigoEnviado)
            && !string.IsNullOrWhiteSpace(orderId);
        return new RespuestaTicket(valido, orderId, monto, codigo,
            valido ? null : ValorDe(cuerpo, "message") ?? $"NetPay no entregó el ticket del cobro (HTTP {http}).");
    }

    /// <summary>
    /// Lee la respuesta de la devolución: HTTP 2xx con código "00" es APROBADA; sin respuesta o con
    /// 408/429/5xx, SIN_CONFIRMAR (pudo aplicarse); cualquier otra, RECHAZADA.
    /// </summary>
    private static RespuestaDevolucion LeerDevolucion(int? http, string? cuerpo)
    {
        var codigo = NetPayDespacho.LeerCodigo(cuerpo);
        var mensaje = ValorDe(cuerpo, "message");
        if (http is null || NetPayDespacho.Clasificar("devolucion", http) == ResultadoDespacho.SinConfirmar && http is not (>= 200 and < 300))
            return new RespuestaDevolucion("SIN_CONFIRMAR", codigo, mensaje ?? "NetPay no confirmó la devolución: consulte su estatus.");
        if (http is >= 200 and < 300 && codigo == NetPayDespacho.CodigoEnviado)
            return new RespuestaDevolucion("APROBADA", codigo, mensaje ?? "Devolución aprobada por NetPay.");
        return new RespuestaDevolucion("RECHAZADA", codigo, mensaje ?? $"NetPay rechazó la devolución (HTTP {http}).");
    }

    // Texto de una clave del primer nivel del JSON (sin importar mayúsculas); null si no está.
    private static string? ValorDe(string? cuerpo, string clave)
    {
        if (string.IsNullOrWhiteSpace(cuerpo)) return null;
        try
        {
            using var doc = JsonDocument.Parse(cuerpo);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Name.Equals(clave, StringComparison.OrdinalIgnoreCase))
                    return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
            return null;
        }
        catch (JsonException) { return null; }
    }
}
