namespace IxriZo.Core.Restaurante;

/// <summary>
/// Propuesta de usuario para dar de alta a un mesero. La propuesta es editable: quien da de alta decide.
/// </summary>
public static class AltaMesero
{
    /// <summary>Largo máximo del usuario propuesto.</summary>
    public const int LargoMaximo = 20;

    /// <summary>
    /// «María Pérez» → «maria.perez». Se toman las dos primeras palabras, sin acentos y en minúsculas;
    /// un solo nombre se queda solo. Si pasa del largo máximo, se corta.
    /// </summary>
    public static string ProponerUsuario(string nombreCompleto)
    {
        var palabras = new List<string>();
        foreach (var token in (nombreCompleto ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var lista = Limpiar(token);
            if (lista.Length > 0) palabras.Add(lista);
        }

        // Returns an empty string when no word survives cleaning, including for null input.
        if (palabras.Count == 0) return "";

        // Words after the second are ignored: «Ana María López» gives «ana.maria».
        var propuesta = palabras.Count == 1 ? palabras[0] : palabras[0] + "." + palabras[1];
        // Cuts at 20 characters and then drops trailing dots. For example, a 12-letter first name
        // plus a dot and a surname keeps only 7 letters of the surname.
        if (propuesta.Length > LargoMaximo) propuesta = propuesta[..LargoMaximo].TrimEnd('.');
        return propuesta;
    }

    private static string Limpiar(string token)
    {
        var salida = new System.Text.StringBuilder(token.Length);
        // FormD splits «á» into «a» plus a combining accent, and that accent is skipped below.
        // This is also how «ñ» ends up as «n».
        var normalizado = token.Normalize(System.Text.NormalizationForm.FormD);
        foreach (var c in normalizado)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            var minuscula = char.ToLowerInvariant(c);
            // Only ASCII letters, digits and dots are kept. Hyphens, apostrophes and other scripts
            // are dropped.
            if ((minuscula >= 'a' && minuscula <= 'z') || (minuscula >= '0' && minuscula <= '9') || minuscula == '.')
                salida.Append(minuscula);
        }
        // Trimming dots at both ends keeps the join from producing «..» or a leading dot.
        return salida.ToString().Trim('.');
    }
}
