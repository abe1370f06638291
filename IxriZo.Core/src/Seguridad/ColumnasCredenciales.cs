using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Seguridad;

/// <summary>
/// Columnas que jamás salen por el borde de sincronización.
/// </summary>
public static class ColumnasCredenciales
{
    /// <summary>
    /// Matching is by exact column name ignoring case; a column like "PasswordHint" is not
    /// excluded.
    /// </summary>
    private static readonly string[] _nombres =
    {
        "Password", "Contrasena", "Contraseña",
        "PasswordHash", "PasswordSalt", "PasswordAlgo",
        "PinRestaurante", "Pin",
        "Template",
    };

    /// <summary>
    /// Nombres de columna excluidos.
    /// </summary>
    public static IReadOnlyList<string> Nombres => _nombres;

    /// <summary>True si la columna no puede tocar el Central.</summary>
    public static bool Es(string columna)
    {
        // Null and whitespace become empty and are never treated as credentials, so Publicables
        // keeps them.
        var c = (columna ?? string.Empty).Trim();
        if (c.Length == 0) return false;
        return _nombres.Any(n => string.Equals(n, c, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Los mismos nombres como lista de literales SQL (N'...'), separados por comas.
    /// </summary>
    public static string ListaSql() =>
        string.Join(",", _nombres.Select(n => "N'" + n.Replace("'", "''") + "'"));

    /// <summary>Deja fuera cualquier columna credencial de una lista de columnas.</summary>
    public static IEnumerable<string> Publicables(IEnumerable<string> columnas) =>
        (columnas ?? Enumerable.Empty<string>()).Where(c => !Es(c));
}
