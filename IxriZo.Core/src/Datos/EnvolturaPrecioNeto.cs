/*
 * Builds and parses the text of a SQL Server view that wraps a base query as subquery v and adds a
 * PrecioNeto column, with a left join to dbo.Articulos. Armar writes the definition, and Desarmar
 * reads the body, price column and net expression back out of a stored one. MismaDefinicion
 * compares the two while ignoring CREATE versus ALTER, whitespace runs and a trailing semicolon.
 */
using System.Text.RegularExpressions;

namespace IxriZo.Core.Datos;

/// <summary>
/// ConImpuestos is false only when the net expression is exactly the plain rounded-price form.
/// </summary>
public sealed record Envoltura(string Cuerpo, string ColumnaPrecio, string ExprNeto, bool ConImpuestos);

public static class EnvolturaPrecioNeto
{
    public const string AliasArticulo = "art";

    /// <summary>
    /// Returns null rather than throwing when the text is blank, does not follow the layout Armar
    /// writes, has a net expression with no v.[column] reference, or has a blank body. Forma needs
    /// newlines right after FROM ( and right before ), and Armar writes both.
    /// </summary>
    public static Envoltura? Desarmar(string? definicion)
    {
        if (string.IsNullOrWhiteSpace(definicion)) return null;
        var m = Forma.Match(definicion);
        if (!m.Success) return null;
        var expr = m.Groups["expr"].Value.Trim();
        var cv = ColumnaV.Match(expr);
        if (!cv.Success) return null;            // expr sin columna legible: no tocar
        var cuerpo = m.Groups["cuerpo"].Value;
        if (string.IsNullOrWhiteSpace(cuerpo)) return null;
        // Example: expr ROUND(ISNULL(v.[Precio],0), 2) gives ColumnaPrecio Precio and ConImpuestos
        // false, because it matches SinImpuestos.
        return new Envoltura(cuerpo, cv.Groups["col"].Value, expr, !SinImpuestos.IsMatch(expr));
    }

    /// <summary>
    /// Closing brackets are doubled for bracket quoting, so Pre]cio becomes ISNULL(v.[Pre]]cio],0),
    /// and a null price counts as 0.
    /// </summary>
    public static string ExprPrecio(string columnaPrecio)
        => $"ISNULL(v.[{columnaPrecio?.Replace("]", "]]")}],0)";

    public static string ExprNetoSinImpuestos(string columnaPrecio)
        => $"ROUND({ExprPrecio(columnaPrecio)}, 2)";

    public static string Armar(string nombreVista, string cuerpo, string exprNeto, string joinEsquema)
    {
        if (string.IsNullOrWhiteSpace(nombreVista))
            throw new ArgumentException("Falta el nombre de la vista.", nameof(nombreVista));
        // The extra join is appended as given, but Desarmar only recognises a left join to
        // dbo.EsquemasImpuesto on art.IdEsquemaImpuesto.
        var tail = string.IsNullOrWhiteSpace(joinEsquema) ? "" : joinEsquema.Trim();

        return $"ALTER VIEW dbo.[{nombreVista.Replace("]", "]]")}] AS\n" +
               $"SELECT v.*, {exprNeto} AS PrecioNeto\n" +
               $"FROM (\n{cuerpo}\n) v\n" +
               $"LEFT JOIN dbo.Articulos art ON art.IdArticulo = v.IdArticulo" +
               (tail.Length > 0 ? "\n" + tail : "");
    }

    public static bool MismaDefinicion(string guardada, string armada)
        => guardada != null && armada != null && string.Equals(Normalizar(guardada), Normalizar(armada), System.StringComparison.Ordinal);

    /// <summary>
    /// Example: "CREATE VIEW x AS\n SELECT 1;" becomes "VIEW x AS SELECT 1".
    /// </summary>
    private static string Normalizar(string definicion)
        => Espacios.Replace(Inicio.Replace(definicion, ""), " ").Trim().TrimEnd(';').TrimEnd();

    private static readonly Regex Forma = new(
        @"^\s*(?:CREATE|ALTER)\s+VIEW\s+\S+\s+AS\s+SELECT\s+v\.\*\s*,\s*(?<expr>.+?)\s+AS\s+PrecioNeto\s+" +
        @"FROM\s*\(\r?\n(?<cuerpo>.*?)\r?\n\)\s*v\s+LEFT\s+JOIN\s+dbo\.Articulos\s+art\s+ON\s+art\.IdArticulo\s*=\s*v\.IdArticulo" +
        @"(?:\s+LEFT\s+JOIN\s+dbo\.EsquemasImpuesto\s+\w+\s+ON\s+\w+\.IdEsquemaImpuesto\s*=\s*art\.IdEsquemaImpuesto)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    private static readonly Regex ColumnaV = new(@"\bv\.\[(?<col>[^\]]+)\]", RegexOptions.CultureInvariant);
    private static readonly Regex SinImpuestos = new(@"^ROUND\s*\(\s*ISNULL\s*\(\s*v\.\[[^\]]+\]\s*,\s*0\s*\)\s*,\s*2\s*\)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Inicio = new(@"^\s*(?:CREATE|ALTER)\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Espacios = new(@"\s+", RegexOptions.CultureInvariant);
}
