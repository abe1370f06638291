using System.Text;

namespace IxriZo.Fiscal;

/// <summary>
/// Sanitiza textos para atributos XML del CFDI (Emisor/Receptor/Nombre).
/// </summary>
public static class CfdiNombreFiscal
{
    /// <summary>
    /// Zero-width characters that char.IsControl does not catch. They are dropped so a name that
    /// looks identical on screen matches the registered one.
    /// </summary>
    private static bool EsInvisible(char c) => c is
        '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF';

    /// <summary>
    /// Quita caracteres invisibles y de control y colapsa whitespace (incluye tab, CR, LF) a un espacio.
    /// Trata <c>|</c> como espacio (reservado como delimitador de cadena original).
    /// No deja espacios al inicio ni al final.
    /// </summary>
    public static string Sanear(string? nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre))
            return string.Empty;

        var sb = new StringBuilder(nombre.Length);
        var pendienteEspacio = false;

        foreach (var c in nombre)
        {
            // A run of whitespace or '|' becomes only a pending flag. For example, "  Ana\t|\n
            // Ruiz  " yields "Ana Ruiz".
            if (char.IsWhiteSpace(c) || c == '|')
            {
                // Separators seen before any kept character never set the flag, so the result has
                // no leading space.
                if (sb.Length > 0)
                    pendienteEspacio = true;
                continue;
            }

            if (EsInvisible(c) || char.IsControl(c))
                continue;

            // The space is written only when another kept character follows, so a trailing run
            // never reaches the output.
            if (pendienteEspacio)
            {
                sb.Append(' ');
                pendienteEspacio = false;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }
}
