using System;
using System.Security.Cryptography;
using System.Text;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// La marca del Mensaje Diario: DIA OPERATIVO + huella del texto, de modo que sustituir el
/// texto reabre el aviso el mismo día, y el mismo texto vuelve a mostrarse una vez en cada
/// día nuevo. PURA y sin dependencia de SQL ni del reloj: el día operativo lo pasa quien llama.
/// </summary>
public static class MensajeDiario
{
    /// <summary>Clave del mensaje diario.</summary>
    public const string Clave = "REST_MENSAJE_DIARIO";

    /// <summary>Clave de la marca del último aviso mostrado (día + huella, sin el texto).</summary>
    public const string ClaveVisto = "REST_MENSAJE_DIARIO_VISTO";

    /// <summary>Huella del texto: SHA-256 truncado a 64 bits hex. Basta para detectar
    /// «cambió el texto» sin usar GetHashCode (cambia entre ejecuciones).</summary>
    private static string Huella(string texto)
    {
        // The text is trimmed before hashing, so changes that only add or remove surrounding
        // whitespace do not reopen the notice.
        var h = SHA256.HashData(Encoding.UTF8.GetBytes((texto ?? string.Empty).Trim()));
        // The first 8 bytes of the hash become 16 hex characters.
        return Convert.ToHexString(h, 0, 8);
    }

    /// <summary>La marca que se persiste para <paramref name="texto"/> en el día operativo dado.</summary>
    public static string Marca(string texto, DateTime diaOperacion)
        => diaOperacion.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "|" + Huella(texto);

    /// <summary>
    /// ¿Toca mostrar? True si hay texto y la marca guardada no es la de este texto en este
    /// día: primera vez del día, o el encargado publicó un texto nuevo. Si ya se mostró y
    /// el texto no cambió, no se vuelve a mostrar ese día.
    /// </summary>
    public static bool TocaMostrar(string texto, string marcaGuardada, DateTime diaOperacion)
    {
        // A blank text never shows, whatever mark is stored.
        if (!string.IsNullOrWhiteSpace(texto) == false) return false;
        // The stored mark is trimmed and compared ordinally. An empty or null mark never matches,
        // so the notice shows.
        return !string.Equals((marcaGuardada ?? string.Empty).Trim(), Marca(texto, diaOperacion), StringComparison.Ordinal);
    }
}
