namespace IxriZo.Core.Correo;

/// <summary>
/// Una cuenta puede llevar <b>varios</b> correos en su mismo campo, separados por <b>coma</b>,
/// <b>punto y coma</b>, saltos de línea o tabuladores.
///
/// Aquí vive la separación de ese campo, en un único lugar.
/// </summary>
public static class CorreoDestinatarios
{
    /// <summary>
    /// Line breaks and tabs count as separators, so a field pasted as one address per line splits
    /// the same way as a comma list.
    /// </summary>
    private static readonly char[] Separadores = { ';', ',', '\r', '\n', '\t' };

    /// <summary>
    /// Parte un campo de correos en su lista, recortando espacios y sin repetidos
    /// (insensible a mayúsculas). Vacío → lista vacía, sin lanzar.
    /// </summary>
    public static List<string> Separar(string? campo)
    {
        var resultado = new List<string>();
        if (string.IsNullOrWhiteSpace(campo)) return resultado;

        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pedazo in campo.Split(Separadores, StringSplitOptions.RemoveEmptyEntries))
        {
            var c = pedazo.Trim();
            // Skips chunks made only of spaces, which RemoveEmptyEntries keeps because it runs
            // before trimming.
            if (c.Length == 0) continue;
            if (vistos.Add(c)) resultado.Add(c);
        }
        return resultado;
    }
}
