using System.Security.Cryptography;
using System.Text;

namespace RenraVan.Licenciamiento;

/// <summary>
/// Llave de licencia del producto: 25 caracteres en alfabeto sin ambigüedades, mostrados como
/// cinco grupos de cinco separados por guiones.
/// </summary>
public static class LicenseKey
{
    public const int Grupos = 5;
    public const int LargoGrupo = 5;
    public const int LargoNormalizado = Grupos * LargoGrupo;          // 25
    public const int LargoFormateado = LargoNormalizado + (Grupos - 1); // 29

    // Sin O, 0, I ni 1 (caracteres ambiguos al transcribir)
    private const string Alfabeto = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Genera una llave nueva al azar, ya formateada ("ABCDE-...-ZXYW2").</summary>
    public static string Generar()
    {
        var sb = new StringBuilder(LargoNormalizado);
        for (int i = 0; i < LargoNormalizado; i++)
            sb.Append(Alfabeto[RandomNumberGenerator.GetInt32(Alfabeto.Length)]);
        return Formatear(sb.ToString());
    }

    /// <summary>Quita espacios y guiones y pasa a mayúsculas.</summary>
    public static string Normalizar(string? clave)
    {
        if (string.IsNullOrEmpty(clave)) return string.Empty;
        var sb = new StringBuilder(LargoNormalizado);
        foreach (char c in clave)
        {
            if (c == '-' || char.IsWhiteSpace(c)) continue;
            // Characters are not filtered here, so letters outside the alphabet survive
            // normalization. FormatoValido is what rejects them.
            sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>Llave mostrada al operador: <c>XXXXX-XXXXX-XXXXX-XXXXX-XXXXX</c>.</summary>
    public static string Formatear(string? clave)
    {
        string n = Normalizar(clave);
        var sb = new StringBuilder(LargoFormateado);
        for (int i = 0; i < n.Length; i++)
        {
            // Puts a dash before positions 5, 10, 15 and 20. Input of any other length is grouped
            // the same way without checking its length.
            if (i > 0 && i % LargoGrupo == 0) sb.Append('-');
            sb.Append(n[i]);
        }
        return sb.ToString();
    }

    /// <summary>True si la llave, ya normalizada, tiene 25 caracteres en el alfabeto permitido.</summary>
    public static bool FormatoValido(string? clave)
    {
        string n = Normalizar(clave);
        if (n.Length != LargoNormalizado) return false;
        foreach (char c in n)
            if (Alfabeto.IndexOf(c) < 0) return false;
        return true;
    }
}
