// Compat: stand-in for the .NET 5 System.Security.Cryptography.PemEncoding, which net48 lacks.
namespace System.Security.Cryptography;

/// <summary>Las posiciones de un bloque PEM dentro de un texto.</summary>
public readonly struct PemFields
{
    internal PemFields(Range location, Range label, Range base64Data)
    {
        Location = location;
        Label = label;
        Base64Data = base64Data;
    }

    /// <summary>Del «-----BEGIN» al final del «-----END ...-----».</summary>
    public Range Location { get; }

    /// <summary>La etiqueta, como «PRIVATE KEY».</summary>
    public Range Label { get; }

    /// <summary>El texto Base64 entre las dos líneas.</summary>
    public Range Base64Data { get; }
}

/// <summary>Busca bloques PEM en un texto.</summary>
public static class PemEncoding
{
    /// <summary>El primer bloque PEM del texto, si hay uno con etiquetas que coinciden.</summary>
    public static bool TryFind(string pemData, out PemFields fields)
    {
        fields = default;
        const string inicio = "-----BEGIN ", fin = "-----END ", cierre = "-----";
        int a = pemData.IndexOf(inicio, StringComparison.Ordinal);
        if (a < 0) return false;
        int etiquetaIni = a + inicio.Length;
        int etiquetaFin = pemData.IndexOf(cierre, etiquetaIni, StringComparison.Ordinal);
        if (etiquetaFin < 0) return false;
        string etiqueta = pemData.Substring(etiquetaIni, etiquetaFin - etiquetaIni);
        string pie = fin + etiqueta + cierre;
        int datosIni = etiquetaFin + cierre.Length;
        int p = pemData.IndexOf(pie, datosIni, StringComparison.Ordinal);
        if (p < 0) return false;
        // El Base64 va sin los espacios y saltos de línea que lo rodean.
        int b = datosIni, e = p;
        while (b < e && char.IsWhiteSpace(pemData[b])) b++;
        while (e > b && char.IsWhiteSpace(pemData[e - 1])) e--;
        fields = new PemFields(new Range(a, p + pie.Length), new Range(etiquetaIni, etiquetaFin), new Range(b, e));
        return true;
    }
}
