using System.Globalization;
using System.Text.Json;

namespace IxriZo.Core.Bancario;

/// <summary>Una terminal de la cuenta de Mercado Pago, ya traducida para decidir.</summary>
public sealed record TerminalMp(
    string Id,
    string PosId,
    string StoreId,
    string ExternalPosId,
    string Modo);

/// <summary>Lectura del listado de terminales: la página y el total que informó Mercado Pago.</summary>
public sealed record LecturaTerminales(
    IReadOnlyList<TerminalMp> Terminales,
    int Total);

/// <summary>
/// Terminales de Mercado Pago: leer el listado, describir el modo operativo y ponerlas en modo PDV.
/// </summary>
public static class MercadoPagoTerminales
{
    /// <summary>Único modo en que la orden llega a la pantalla del cliente.</summary>
    public const string ModoPdv = "PDV";

    /// <summary>
    /// Lectura tolerante del listado: solo entran las terminales con id; un JSON ilegible deja la
    /// lista vacía y el total en cero.
    /// </summary>
    public static LecturaTerminales Leer(string json)
    {
        var lista = new List<TerminalMp>();
        var total = 0;
        if (string.IsNullOrWhiteSpace(json))
        {
            return new LecturaTerminales(lista, 0);
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var raiz = doc.RootElement;
            if (raiz.ValueKind == JsonValueKind.Object
                && raiz.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("terminals", out var terminales)
                && terminales.ValueKind == JsonValueKind.Array)
            {
                foreach (var t in terminales.EnumerateArray())
                {
                    var id = Texto(t, "id");
                    // Entries without an id, or whose id is blank after trimming, are dropped
                    // silently, so a partial list still loads.
                    if (id.Length != 0)
                    {
                        lista.Add(new TerminalMp(id, Texto(t, "pos_id"), Texto(t, "store_id"), Texto(t, "external_pos_id"), Texto(t, "operating_mode")));
                    }
                }
            }

            if (raiz.ValueKind == JsonValueKind.Object
                && raiz.TryGetProperty("paging", out var paging)
                && paging.ValueKind == JsonValueKind.Object
                && paging.TryGetProperty("total", out var tot)
                && tot.ValueKind == JsonValueKind.Number
                && tot.TryGetInt32(out var n))
            {
                // A total that is not a number or does not fit in an int is ignored and leaves 0,
                // and the list count is then used.
                total = n;
            }
        }
        catch (JsonException)
        {
            // Un listado ilegible deja la lista vacía.
        }

        // The reported total is never less than the terminals actually read, so a missing or
        // smaller paging.total cannot hide rows already in the list.
        return new LecturaTerminales(lista, Math.Max(total, lista.Count));
    }

    /// <summary>¿El modo operativo deja la terminal donde se cobran las órdenes?</summary>
    public static bool EsPdv(string modo)
    {
        return string.Equals((modo ?? string.Empty).Trim(), ModoPdv, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Modo operativo de Mercado Pago en lenguaje de negocio.</summary>
    public static string ModoLegible(string modo)
    {
        return (modo ?? string.Empty).Trim().ToUpperInvariant()
        switch
        {
            // The input is upper-cased before the match, so "pdv" also matches ModoPdv. Unknown
            // modes are shown trimmed but with their original casing.
            ModoPdv => "Integrada al punto de venta (PDV)",
            "STANDALONE" => "Independiente (no recibe cobros del sistema)",
            "SELF_SERVICE" => "Autoservicio",
            "UNDEFINED" or "" => "Sin modo definido",
            _ => (modo ?? string.Empty).Trim(),
        };
    }

    /// <summary>Línea legible de una terminal para mostrarle al operador.</summary>
    public static string Describir(TerminalMp t)
    {
        // When only one of the two ids is missing, a dash stands in for that one.
        var posStore = t.StoreId.Length == 0 && t.PosId.Length == 0
            ? "sin sucursal ni caja asociada"
            : "sucursal " + (t.StoreId.Length == 0 ? "—" : t.StoreId) + ", caja " + (t.PosId.Length == 0 ? "—" : t.PosId);
        return t.Id + " · " + ModoLegible(t.Modo) + " · " + posStore;
    }

    /// <summary>Cuerpo JSON del pedido que pone la terminal en modo PDV.</summary>
    public static string CuerpoModoPdv(string terminalId)
    {
        // Serializing an anonymous object means the terminal id is escaped by the serializer, not
        // concatenated into the body.
        return JsonSerializer.Serialize(new
        {
            terminals = new[]
            {
                new { terminal_id = terminalId, operating_mode = ModoPdv },
            },
        });
    }

    /// <summary>
    /// ¿La respuesta del cambio de modo confirma que quedó en PDV? Busca la terminal en
    /// terminals[] con operating_mode PDV; no se asume.
    /// </summary>
    public static bool QuedoEnPdv(string json, string terminalId)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("terminals", out var lista) || lista.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            foreach (var t in lista.EnumerateArray())
            {
                // The id match ignores case. Any entry with that id in PDV mode is enough, even
                // when other entries in the list say otherwise.
                if (string.Equals(Texto(t, "id"), terminalId, StringComparison.OrdinalIgnoreCase) && EsPdv(Texto(t, "operating_mode")))
                {
                    return true;
                }
            }

            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Motivo legible de un error al cambiar el modo; lo demás lo resuelve MotivoLegible.</summary>
    public static string MotivoModoPdv(int http, string raw)
    {
        if (Trae(raw, "store_pos_not_found"))
        {
            return "La terminal no tiene sucursal o caja asociada en Mercado Pago. Asóciela desde la aplicación de Mercado Pago y vuelva a intentarlo.";
        }

        // Status 412 is checked only after store_pos_not_found, so a 412 whose body names that
        // code gets the missing-store message.
        if (http == 412)
        {
            return "Esa caja de Mercado Pago ya tiene otra terminal en modo PDV. Cada caja admite una sola.";
        }

        if (Trae(raw, "terminal_not_allowed_action"))
        {
            return "Mercado Pago no permite cambiar el modo de esta terminal (el modelo no es compatible o es de otra cuenta).";
        }

        if (http == 404)
        {
            return "Mercado Pago no encontró esa terminal en la cuenta.";
        }

        // Codes and statuses not handled here fall back to the general order messages, including
        // the 401/403 token text.
        return MercadoPagoOrden.MotivoLegible(http, raw);
    }

    private static bool Trae(string raw, string clave)
    {
        return !string.IsNullOrEmpty(raw) && raw.Contains(clave, StringComparison.OrdinalIgnoreCase);
    }

    private static string Texto(JsonElement e, string propiedad)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(propiedad, out var valor))
        {
            return string.Empty;
        }

        return valor.ValueKind switch
        {
            JsonValueKind.String => (valor.GetString() ?? string.Empty).Trim(),
            JsonValueKind.Number => valor.TryGetInt64(out var n) ? n.ToString(CultureInfo.InvariantCulture) : valor.GetRawText(),
            _ => string.Empty,
        };
    }
}
