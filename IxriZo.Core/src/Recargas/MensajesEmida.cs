using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxriZo.Core.Recargas;

/// <summary>
/// Lectura y huella de los mensajes que Emida entrega en el buz&oacute;n de la terminal.
/// Sin estado: descargar y marcar como le&iacute;do es de la capa que escribe la base.
///
/// <para>
/// La respuesta trae <c>messages</c> (arreglo de cadenas, <c>[]</c> cuando no hay nada), o un c&oacute;digo
/// de error junto a un mensaje.
/// </para>
/// </summary>
public static class MensajesEmida
{
    /// <summary>Meses de historial que se piden.</summary>
    public const int MesesHistorial = 3;

    // Un patr&oacute;n patol&oacute;gico no debe colgar el proceso.
    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Los textos de <c>responseMessage</c>. Si es un JSON con el arreglo <c>messages</c>, cada elemento es
    /// un mensaje; si no, el texto completo (con las secuencias <c>\n</c> convertidas en saltos) es uno solo.
    /// </summary>
    public static IReadOnlyList<string> Leer(string? responseMessage)
    {
        string crudo = (responseMessage ?? string.Empty).Trim();
        var mensajes = new List<string>();
        if (crudo.Length == 0)
            return mensajes;

        // Only text that begins with '{' is tried as JSON; a JSON object without a "messages"
        // array, or one that fails to parse, falls through and is read as a single plain message.
        if (crudo.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                using var json = JsonDocument.Parse(crudo);
                if (json.RootElement.ValueKind == JsonValueKind.Object
                    && json.RootElement.TryGetProperty("messages", out var lista)
                    && lista.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in lista.EnumerateArray())
                    {
                        // Non-string items, such as numbers or objects, keep their raw JSON text;
                        // empty items are dropped.
                        string valor = Limpio(item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString());
                        if (valor.Length > 0)
                            mensajes.Add(valor);
                    }
                    // An empty array returns an empty list here and never goes on to the
                    // plain-text reading.
                    return mensajes;
                }
            }
            catch (JsonException)
            {
                // Se lee como texto plano.
            }
        }

        // Literal backslash-n sequences become real line breaks only in the plain-text path.
        string limpio = Limpio(crudo.Replace("\\n", "\n", StringComparison.Ordinal));
        if (limpio.Length > 0)
            mensajes.Add(limpio);
        return mensajes;
    }

    /// <summary>
    /// Huella estable de un mensaje: coincide para el mismo texto sin importar los saltos ni los espacios
    /// dobles que lo separan.
    /// </summary>
    public static string Huella(string? mensaje)
    {
        // Every run of whitespace becomes one space and the result is trimmed before hashing, so
        // line breaks and double spaces do not change the hash.
        string canonico = System.Text.RegularExpressions.Regex.Replace(mensaje ?? string.Empty, @"\s+", " ", System.Text.RegularExpressions.RegexOptions.None, Limite).Trim();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonico))).ToLowerInvariant();
    }

    /// <summary>
    /// Texto que se anota cuando el buz&oacute;n no se pudo leer, seg&uacute;n el c&oacute;digo de error.
    /// </summary>
    public static string TextoError(string? codigo)
    {
        string cod = (codigo ?? string.Empty).Trim();
        // Known codes get their own text; any other non-empty code is shown inside the generic
        // message.
        return cod switch
        {
            "132" => "El proveedor no reconoce la marca capturada (código 132). Revise «Marca (mensajes)» en la configuración de recargas.",
            "96" => "El proveedor no le ha asignado el buzón de mensajes a esta terminal (código 96). Solicítelo al proveedor.",
            "13" => "El proveedor tuvo un error interno al dar los mensajes (código 13). Se vuelve a consultar en 15 minutos.",
            _ when cod.Length > 0 => "El proveedor no contestó el buzón de mensajes (código " + cod + "). Se vuelve a consultar en 15 minutos.",
            _ => "El proveedor no contestó el buzón de mensajes. Se vuelve a consultar en 15 minutos.",
        };
    }

    private static string Limpio(string? entrada) => (entrada ?? string.Empty)
        .Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
}
