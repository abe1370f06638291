namespace IxriZo.Core.Fiscal;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// <para>
/// Token <b>público</b> de auto-facturación: autoriza que quien conoce el folio pida la factura de
/// su venta.
/// </para>
/// <para>
/// Deriva de la llave HMAC de la empresa: solo quien tiene la llave puede generarlo. El mismo
/// folio y la misma venta producen siempre el mismo token.
/// </para>
/// </summary>
public static class AutofacturaToken
{
    /// <summary>
    /// Genera el token (22 caracteres) para la venta. El folio se normaliza (trim + mayúsculas) antes
    /// de firmar, así el QR y la captura a mano — tecleada por un humano y posiblemente con minúsculas
    /// o espacios — producen el mismo token.
    /// </summary>
    public static string Generar(int idVenta, string folio, string llaveSecreta)
    {
        // Both checks run before any hashing, so a bad sale id or a blank key fails immediately
        // with an exception rather than producing a token.
        if (idVenta <= 0)
            throw new ArgumentException("IdVenta inválido.");
        if (string.IsNullOrWhiteSpace(llaveSecreta))
            throw new ArgumentException("Sin llave HMAC.");

        byte[] key = Encoding.UTF8.GetBytes(llaveSecreta);
        byte[] mac = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(
            $"{idVenta}|{(folio ?? string.Empty).Trim().ToUpperInvariant()}"));

        // The HMAC-SHA256 output is cut to its first 16 bytes. In Base64 those 16 bytes are 24
        // characters ending in "=="; trimming the padding leaves the 22 characters promised above.
        byte[] trunc = new byte[16];
        Array.Copy(mac, trunc, 16);

        // Only the characters are swapped, so the token is URL-safe Base64 and stays
        // case-sensitive. Callers must not change its case.
        return Convert.ToBase64String(trunc)
            .TrimEnd('=')          // sin relleno
            .Replace('+', '-')     // seguro en URL/QR
            .Replace('/', '_');
    }

    /// <summary>
    /// Compara el token recibido con el esperado en tiempo constante. <b>No</b> consulta la BD:
    /// el llamador ya resolvió la venta por folio y le pasó su <c>idVenta</c>.
    /// </summary>
    public static bool Validar(int idVenta, string folio, string token, string llaveSecreta)
    {
        // These guards return false instead of letting Generar throw, so a malformed request is
        // simply rejected.
        if (idVenta <= 0 || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(llaveSecreta)) return false;

        // Generar normalizes the folio, so a typed folio with spaces or lowercase still validates.
        // The token itself is only trimmed.
        string esperado = Generar(idVenta, folio, llaveSecreta);
        byte[] a = Encoding.UTF8.GetBytes(esperado);
        // Only surrounding whitespace is removed from the received token; its case is kept because
        // the token is case-sensitive.
        byte[] b = Encoding.UTF8.GetBytes(token.Trim());

        // Longitudes distintas ⇒ false sin comparar el contenido.
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
}
