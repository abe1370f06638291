using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace IxriZo.Core.Recargas;

/// <summary>
/// De d&oacute;nde sale la imagen que apoya visualmente la captura de cada compa&ntilde;&iacute;a y c&oacute;mo se
/// valida: el logo vive amarrado a la regla de referencia del cat&aacute;logo.
///
/// <para>
/// Aqu&iacute; solo hay reglas puras. El descargador, el cach&eacute; en disco y el dibujo viven en otra parte.
/// </para>
/// </summary>
public static class ImagenApoyo
{
    /// <summary>Tope de bytes aceptados. Un logo pesa decenas de KB; dos MB deja margen.</summary>
    public const int BytesMaximos = 2_097_152;

    /// <summary>Espera m&aacute;xima en segundos para conseguir el logo.</summary>
    public const int SegundosEspera = 5;

    /// <summary>
    /// Largo m&aacute;ximo aceptado de una direcci&oacute;n de imagen.
    /// </summary>
    public const int LargoMaximoDireccion = 500;

    /// <summary>
    /// Indica si una direcci&oacute;n sirve para una imagen: absoluta, con esquema <c>http</c> o <c>https</c>, host
    /// real, sin credenciales y p&uacute;blica.
    /// </summary>
    /// <remarks>
    /// Rechaza las direcciones de red interna para que el cat&aacute;logo no sirva para explorar la red local.
    /// </remarks>
    public static bool DireccionAceptable(string? url)
    {
        var valor = url?.Trim() ?? string.Empty;
        if (valor.Length == 0 || valor.Length > LargoMaximoDireccion)
            return false;
        if (!Uri.TryCreate(valor, UriKind.Absolute, out var direccion))
            return false;
        if (direccion.Scheme != Uri.UriSchemeHttps && direccion.Scheme != Uri.UriSchemeHttp)
            return false;
        // The host is required and user:password in the address is rejected, so credentials never
        // travel in a catalog image address.
        return direccion.Host.Length > 0 && direccion.UserInfo.Length == 0 && !EsRedInterna(direccion.Host);
    }

    /// <summary>Indica si el host apunta a una direcci&oacute;n interna de alguna forma.</summary>
    private static bool EsRedInterna(string host)
    {
        // The trailing dot is stripped so that "localhost." and similar fully qualified forms
        // cannot slip past the name checks below.
        var valor = (host ?? string.Empty).Trim().TrimEnd('.');
        if (valor.Length == 0)
            return true;
        if (valor.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || valor.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Brackets are removed because Uri.Host gives IPv6 literals as "[::1]", and
        // IPAddress.TryParse would not accept them that way.
        if (IPAddress.TryParse(valor.Trim('[', ']'), out var ip))
        {
            if (IPAddress.IsLoopback(ip))
                return true;
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // Any other native IPv6 address, such as a global one, is accepted here; only
                // IPv4-mapped addresses carry on into the IPv4 ranges.
                if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal
                    || ip.Equals(IPAddress.IPv6Any))
                {
                    return true;
                }
                // Un mapeo a IPv4 se revisa como IPv4.
                if (!ip.IsIPv4MappedToIPv6)
                    return false;
                ip = ip.MapToIPv4();
            }
            var b = ip.GetAddressBytes();
            // Blocked IPv4 ranges are 0/8, 10/8, 127/8, 172.16/12, 192.168/16, 169.254/16
            // (link-local) and 100.64/10 (shared carrier space).
            return b[0] == 0 || b[0] == 10 || b[0] == 127
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
        }

        // Solo digitos y puntos, y no es una IP valida: una forma rara que se trata como interna.
        foreach (var caracter in valor)
        {
            // Any letter means an ordinary host name, which counts as public; only numeric forms
            // that could not be parsed reach the final true.
            if (!char.IsDigit(caracter) && caracter != '.')
                return false;
        }
        return true;
    }

    /// <summary>
    /// De cu&aacute;l direcci&oacute;n sale la imagen de la captura de una referencia: la de la regla que le
    /// corresponde o, si la referencia no coincide, la primera regla que tenga una direcci&oacute;n v&aacute;lida.
    /// </summary>
    public static string DireccionDe(string? referencia, IReadOnlyList<ReglaReferencia> reglas)
    {
        var lista = reglas ?? Array.Empty<ReglaReferencia>();
        if (lista.Count == 0)
            return string.Empty;
        // The image follows the rule that matched the reference; with no match it falls back to
        // the first rule that has an acceptable address, in list order.
        var coincidencia = CatalogoEmida.ValidarReferencia(referencia, lista);
        if (coincidencia.Valida && coincidencia.Regla is not null)
            return Limpia(coincidencia.Regla.UrlImagen);
        foreach (var regla in lista)
        {
            var direccion = Limpia(regla.UrlImagen);
            if (direccion.Length > 0)
                return direccion;
        }
        return string.Empty;
    }

    /// <summary>
    /// Nombre con el que el logo llega a disco: huella de la direcci&oacute;n, as&iacute; el mismo logo se guarda
    /// una sola vez.
    /// </summary>
    public static string NombreEnCache(string? url)
    {
        // The key is the first 16 bytes of SHA-256 over the trimmed address, giving 32 lowercase
        // hex characters plus ".img", so it is always a valid file name.
        var valor = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((url ?? string.Empty)
            .Trim())), 0, 16);
        return valor.ToLowerInvariant() + ".img";
    }

    /// <summary>
    /// Indica si los bytes que llegaron son una imagen y no una p&aacute;gina de error disfrazada de logo:
    /// PNG, JPG, GIF o BMP.
    /// </summary>
    public static bool EsImagen(ReadOnlySpan<byte> contenido)
    {
        // Twelve bytes is the least accepted even though the longest signature checked is 8 bytes.
        if (contenido.Length < 12)
            return false;
        var png = contenido[0] == 0x89 && contenido[1] == 0x50 && contenido[2] == 0x4E && contenido[3] == 0x47
            && contenido[4] == 0x0D && contenido[5] == 0x0A && contenido[6] == 0x1A && contenido[7] == 0x0A;
        var jpg = contenido[0] == 0xFF && contenido[1] == 0xD8 && contenido[2] == 0xFF;
        var gif = contenido[0] == 0x47 && contenido[1] == 0x49 && contenido[2] == 0x46 && contenido[3] == 0x38
            && (contenido[4] == 0x37 || contenido[4] == 0x39) && contenido[5] == 0x61;
        var bmp = contenido[0] == 0x42 && contenido[1] == 0x4D;
        return png || jpg || gif || bmp;
    }

    /// <summary>
    /// Indica si el tama&ntilde;o que anuncia el servidor cabe bajo el tope; <c>null</c> se acepta
    /// (algunos servidores no mandan <c>Content-Length</c>).
    /// </summary>
    public static bool TamanoAceptable(long? declarado)
    {
        // A declared length of zero is rejected; the 2 MB limit is inclusive.
        return declarado is null || (declarado.Value > 0 && declarado.Value <= BytesMaximos);
    }

    /// <summary>Deja solo una direcci&oacute;n que sirva para ir a buscarla.</summary>
    private static string Limpia(string? url)
    {
        var valor = (url ?? string.Empty).Trim();
        return DireccionAceptable(valor) ? valor : string.Empty;
    }
}
