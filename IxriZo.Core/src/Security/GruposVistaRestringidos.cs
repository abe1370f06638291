namespace IxriZo.Core.Security;

/// <summary>
/// Los grupos de vista restringidos y los puestos que los reciben.
/// </summary>
public static class GruposVistaRestringidos
{
    /// <summary>La clave contra los puestos que la reciben.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Puestos =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["FUNC_VISTA_PROSPECTOS"] = new[] { "GERENTE", "VENDEDOR" },
        };

    public static bool EsRestringido(string? clave)
        => !string.IsNullOrWhiteSpace(clave) && Puestos.ContainsKey(clave!.Trim());

    public static IReadOnlyList<string> PuestosDe(string? clave)
        => !string.IsNullOrWhiteSpace(clave) && Puestos.TryGetValue(clave!.Trim(), out var p)
            ? p
            : Array.Empty<string>();

    /// <summary>Los pares como valores SQL: <c>(N'CLAVE', N'PUESTO')</c>.</summary>
    public static string SqlValores()
        => string.Join(", ",
            Puestos.SelectMany(kv => kv.Value.Select(p => $"(N'{Lit(kv.Key)}', N'{Lit(p)}')")));

    /// <summary>Las claves como lista SQL.</summary>
    public static string SqlLista()
        => string.Join(", ", Puestos.Keys.Select(k => $"N'{Lit(k)}'"));

    /// <summary>
    /// Doubles single quotes so each value stays inside its N'' SQL literal.
    /// </summary>
    private static string Lit(string s) => (s ?? string.Empty).Replace("'", "''");
}
