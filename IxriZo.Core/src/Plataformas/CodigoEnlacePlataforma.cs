using System.Security.Cryptography;

namespace IxriZo.Core.Plataformas;

/// <summary>
/// Código de enlace de Plataformas: un número de 12 dígitos y una referencia hexadecimal
/// aleatoria.
/// </summary>
public static class CodigoEnlacePlataforma
{
    public const int Digitos = 12;
    public const int BytesToken = 32;
    public const int LargoToken = BytesToken * 2;

    /// <summary>Número aleatorio de 12 dígitos.</summary>
    public static string Generar()
    {
        var sb = new System.Text.StringBuilder(Digitos);
        // Each digit is drawn independently from a cryptographic source, so leading zeros are
        // possible and the code must stay a string.
        for (int i = 0; i < Digitos; i++) sb.Append((char)('0' + RandomNumberGenerator.GetInt32(0, 10)));
        return sb.ToString();
    }

    /// <summary>Deja sólo los dígitos.</summary>
    public static string Normalizar(string? tecleado)
        => new(
            (tecleado ?? string.Empty)
                .Where(EsDigito)
                .ToArray());

    /// <summary>Exactamente 12 dígitos.</summary>
    public static bool EsValido(string? codigo)
        => codigo?.Length == Digitos && codigo.All(EsDigito);

    /// <summary>Para mostrarlo a quien lo va a confirmar: 12 dígitos en grupos de cuatro ("1234 5678 9012").</summary>
    public static string Presentar(this string? codigo)
    {
        string n = Normalizar(codigo);
        // Anything that does not normalize to exactly twelve digits is returned as bare digits,
        // ungrouped.
        return n.Length == Digitos ? $"{n[..4]} {n.Substring(4, 4)} {n.Substring(8, 4)}" : n;
    }

    /// <summary>Referencia aleatoria de 64 dígitos hexadecimales.</summary>
    public static string GenerarToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(BytesToken)).ToLowerInvariant();

    /// <summary>
    /// Only lowercase hex passes, matching what GenerarToken emits; uppercase input is rejected.
    /// </summary>
    public static bool EsTokenValido(string? token)
        => token?.Length == LargoToken && token.All(c => EsDigito(c) || (c >= 'a' && c <= 'f'));

    /// <summary>
    /// Limited to ASCII 0-9, unlike char.IsDigit, which also accepts other Unicode digits.
    /// </summary>
    private static bool EsDigito(char c) => c >= '0' && c <= '9';
}
