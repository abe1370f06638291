using System.IO;
using System.Text;
using System.Text.Json;

namespace IxriZo.Core.Correo;

/// <summary>Un archivo adjunto del envío por Microsoft Graph.</summary>
public sealed class GraphAdjunto
{
    public string Nombre { get; init; } = "";

    public string ContentType { get; init; } = "application/octet-stream";

    public byte[] Contenido { get; init; } = [];
}

/// <summary>
/// Armado puro de la petición de Microsoft Graph <c>sendMail</c>: el texto JSON del envío, el tope de lo que Graph admite
/// (se revisa antes de tocar la red, para que un adjunto de más se reporte como tal y no como un fallo del servicio) y la
/// codificación base64 de cada adjunto.
/// </summary>
public static class GraphSendMail
{
    /// <summary>Tope de los adjuntos de un envío, medido en base64 (3 MB), que es lo que Graph de verdad cuenta.</summary>
    public const long LimiteBase64Bytes = 3L * 1024 * 1024;

    /// <summary>Tamaño exacto en base64 de <paramref name="bytesCrudos"/> (4 caracteres por cada 3 bytes, redondeado hacia arriba).</summary>
    public static long TamanoBase64(long bytesCrudos)
        => bytesCrudos <= 0 ? 0 : ((bytesCrudos + 2) / 3) * 4;

    /// <summary>¿Cabe el juego completo de adjuntos en un solo envío? Se suma el tamaño en base64 de todos: varios archivos que caben por separado pueden no caber juntos.</summary>
    /// <param name="tamanosCrudos">Un tamaño crudo por archivo.</param>
    /// <param name="totalBase64">El total en base64 de todos juntos.</param>
    public static bool CabeEnUnEnvio(IEnumerable<long> tamanosCrudos, out long totalBase64)
    {
        // The out value is reset first, so a null sequence yields 0 and counts as fitting.
        totalBase64 = 0;
        if (tamanosCrudos is not null)
            foreach (long b in tamanosCrudos) totalBase64 += TamanoBase64(b);
        // The limit itself fits: exactly 3,145,728 base64 bytes, which is 2,359,296 raw bytes, is
        // accepted.
        return totalBase64 <= LimiteBase64Bytes;
    }

    /// <summary>Tipo MIME por extensión; lo que no se reconoce es <c>application/octet-stream</c>.</summary>
    public static string MimePorNombre(string? nombreArchivo)
    {
        // The extension is lowercased, so "FACTURA.PDF" maps like ".pdf"; a name with no extension
        // yields an empty string and falls to octet-stream.
        string ext = Path.GetExtension(nombreArchivo ?? string.Empty).ToLowerInvariant();
        return ext switch
        {
            ".pdf"  => "application/pdf",
            ".xml"  => "application/xml",
            ".txt"  => "text/plain",
            ".csv"  => "text/csv",
            ".htm"  => "text/html",
            ".html" => "text/html",
            ".jpg"  => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".png"  => "image/png",
            ".zip"  => "application/zip",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            _       => "application/octet-stream",
        };
    }

    /// <summary>
    /// Arma el cuerpo JSON completo del envío: <c>subject</c>, <c>body</c> (<c>HTML</c>), destinatarios
    /// y adjuntos, más <c>saveToSentItems</c> según <paramref name="guardarEnEnviados"/>.
    /// </summary>
    /// <param name="destinatarios">Al menos uno; una lista vacía se rechaza aquí en vez de llegar a Graph.</param>
    /// <param name="adjuntos">Cada <see cref="GraphAdjunto.Contenido"/> se pasa a base64 aquí mismo; los vacíos se omiten y el tope se verifica sobre el tamaño en base64 (<see cref="LimiteBase64Bytes"/>).</param>
    /// <exception cref="ArgumentException">Lista de destinatarios vacía.</exception>
    /// <exception cref="InvalidOperationException">Los adjuntos, en base64, pasan de <see cref="LimiteBase64Bytes"/>.</exception>
    public static string Construir(
        string asunto,
        string cuerpoHtml,
        IEnumerable<string> destinatarios,
        IEnumerable<GraphAdjunto>? adjuntos = null,
        bool guardarEnEnviados = true)
    {
        // Blank addresses are dropped before counting, so a list of only blanks is rejected just
        // like an empty one.
        var recibos = new List<string>();
        if (destinatarios is not null)
            foreach (var d in destinatarios) if (!string.IsNullOrWhiteSpace(d)) recibos.Add(d.Trim());
        if (recibos.Count == 0) throw new ArgumentException("El correo no lleva ningún destinatario.", nameof(destinatarios));

        var adjuntosListos = new List<GraphAdjunto>();
        long totalBase64 = 0;
        if (adjuntos is not null)
            foreach (var a in adjuntos)
            {
                // Empty or null attachments are skipped before the size sum, so they neither count
                // against the limit nor appear in the JSON.
                if (a is null || a.Contenido is null || a.Contenido.Length == 0) continue;
                adjuntosListos.Add(a);
                totalBase64 += TamanoBase64(a.Contenido.Length);
            }
        // The limit is checked on the base64 total before any encoding, so an oversized set fails
        // without allocating the encoded strings. Example: two files of 1,800,000 raw bytes are
        // 2,400,000 base64 bytes each, and 4,800,000 together exceeds 3,145,728.
        if (totalBase64 > LimiteBase64Bytes)
            throw new InvalidOperationException(
                $"Los adjuntos pesan {totalBase64 / 1024} KB en base64 y Microsoft Graph corta el " +
                $"envío en {LimiteBase64Bytes / 1024} KB. Mande menos archivos o comprímalos.");

        // The writer is declared after the stream, so it is disposed first; the explicit Flush
        // below is still required before reading the buffer.
        using var flujo = new MemoryStream();
        using var w = new Utf8JsonWriter(flujo);

        w.WriteStartObject();
        w.WritePropertyName("message");
        w.WriteStartObject();

        w.WriteString("subject", asunto ?? string.Empty);
        w.WritePropertyName("body");
        w.WriteStartObject();
        w.WriteString("contentType", "HTML");
        w.WriteString("content", cuerpoHtml ?? string.Empty);
        w.WriteEndObject();

        w.WritePropertyName("toRecipients");
        w.WriteStartArray();
        foreach (var a in recibos)
        {
            w.WriteStartObject();
            w.WritePropertyName("emailAddress");
            w.WriteStartObject();
            w.WriteString("address", a);
            w.WriteEndObject();
            w.WriteEndObject();
        }
        w.WriteEndArray();

        // The attachments property is written only when something survived filtering, so mail
        // without files carries no empty array.
        if (adjuntosListos.Count > 0)
        {
            w.WritePropertyName("attachments");
            w.WriteStartArray();
            foreach (var a in adjuntosListos)
            {
                w.WriteStartObject();
                w.WriteString("@odata.type", "#microsoft.graph.fileAttachment");
                w.WriteString("name", string.IsNullOrWhiteSpace(a.Nombre) ? "adjunto" : a.Nombre);
                // An explicit content type wins; the extension lookup is used only when the caller
                // left it blank.
                w.WriteString("contentType", string.IsNullOrWhiteSpace(a.ContentType) ? MimePorNombre(a.Nombre) : a.ContentType);
                w.WriteString("contentBytes", Convert.ToBase64String(a.Contenido));
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        w.WriteEndObject(); // /message

        // saveToSentItems belongs to the root object, not to message, so it is written only after
        // message is closed.
        w.WriteBoolean("saveToSentItems", guardarEnEnviados);

        w.WriteEndObject(); // raíz

        w.Flush();
        return Encoding.UTF8.GetString(flujo.ToArray());
    }
}
