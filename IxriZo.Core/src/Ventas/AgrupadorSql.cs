namespace IxriZo.Core.Ventas;

/// <summary>
/// Arma la condición SQL para filtrar ventas por la depto/checkbox de un Agrupador sin duplicar
/// la lógica en cada reporte. Pura y testeable: no toca la BD, solo construye la cadena.
/// </summary>
public static class AgrupadorSql
{
    /// <summary>
    /// Qué columna de Articulos manda en cada ámbito. Cada reporte la elige.
    /// </summary>
    public readonly record struct Columnas(string Familia, string Subfamilia, string Categoria, string Tipo);

    /// <summary>
    /// This returns an empty string when nothing can be filtered, so callers have to handle "" and
    /// not add an empty AND.
    /// </summary>
    public static string Condicion(string tabla, string colFk, string alias, string colPk,
        string exprIdArticulo, Columnas cols, bool incluirArticulo = false)
    {
        // La condición une los ámbitos con OR dentro de un EXISTS: un renglón se cuenta
        // una sola vez aun cayendo a la vez en su artículo, su categoría y su tipo.
        if (!EsIdentificadorCompuesto(tabla) || !EsIdentificador(colFk) || !EsIdentificador(alias) || !EsIdentificador(colPk) ||
            !EsExpresionSegura(exprIdArticulo))
            return string.Empty; // identificador inválido: mejor no acotar que romper el reporte

        var partes = new List<string>();
        // Family, Subfamily and Category compare the article column with g.IdAmbito. Type compares
        // text, so it is built separately below.
        AgregarAmbito("Familia", cols.Familia); AgregarAmbito("Subfamilia", cols.Subfamilia); AgregarAmbito("Categoria", cols.Categoria);

        var tipo = (cols.Tipo ?? string.Empty).Trim();
        // Type is compared trimmed and case-insensitively. Groupers with blank text are skipped so
        // they cannot match articles that have an empty type.
        if (tipo.Length > 0 && EsIdentificador(tipo))
            partes.Add($"(g.Ambito = N'Tipo' AND LEN(LTRIM(RTRIM(ISNULL(g.Texto,N'')))) > 0 " +
                       $"AND UPPER(LTRIM(RTRIM(ar.[{tipo}]))) = UPPER(LTRIM(RTRIM(g.Texto))))");

        if (incluirArticulo)
            partes.Add("(g.Ambito = N'Articulo' AND g.IdAmbito = ar.IdArticulo)");

        // If no scope has a valid column and the article scope is off, there is no condition to
        // build.
        if (partes.Count == 0) return string.Empty;

        var sb = new System.Text.StringBuilder();
        // Only values that passed the identifier checks are concatenated. The alias "g" for the
        // grouper table and "ar" for dbo.Articulos are fixed, and the scope fragments depend on
        // them.
        sb.Append("EXISTS (SELECT 1 FROM ").Append(tabla).Append(" g ")
          .Append("INNER JOIN dbo.Articulos ar ON ar.IdArticulo = ").Append(exprIdArticulo).Append(' ')
          .Append("WHERE g.").Append(colFk).Append(" = ").Append(alias).Append('.').Append(colPk)
          .Append(" AND (").Append(string.Join(" OR ", partes)).Append("))");
        return sb.ToString();

        void AgregarAmbito(string ambito, string? col)
        {
            var c = (col ?? string.Empty).Trim();
            // A blank or invalid column drops only this scope, and the others still filter.
            if (c.Length == 0 || !EsIdentificador(c)) return; // sin columna => no se filtra por este ámbito
            partes.Add($"(g.Ambito = N'{ambito}' AND g.IdAmbito IS NOT NULL AND ar.[{c}] = g.IdAmbito)");
        }
    }

    // Identificador simple o compuesto (con prefijo de esquema o de base).
    private static bool EsIdentificadorCompuesto(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        // Each dotted part must be a valid identifier on its own. For example, "dbo.Agrupadores"
        // passes, while "dbo..X" and "dbo." fail because they contain an empty part.
        return s.Split('.').All(EsIdentificador);
    }

    // Lo que va a la derecha de "ar.IdArticulo =": una columna del renglón, o un parámetro.
    private static bool EsExpresionSegura(string s)
    {
        var t = (s ?? string.Empty).Trim();
        if (t.Length == 0 || t.Length > 128) return false;
        // A parameter is '@' followed by a simple identifier. "@id" passes and "@" alone fails.
        if (t[0] == '@') return EsIdentificador(t[1..]);
        return EsIdentificadorCompuesto(t);
    }

    // Solo letras, dígitos y guión bajo: previene cualquier intento de inyección por nombre de columna.
    public static bool EsIdentificador(string? s)
    {
        // The 128-character limit matches the maximum SQL Server identifier length.
        if (string.IsNullOrEmpty(s) || s.Length > 128) return false;
        // A leading digit is rejected, so "1col" fails and "_col" passes.
        if (!(char.IsLetter(s[0]) || s[0] == '_')) return false;
        return s.All(c => char.IsLetterOrDigit(c) || c == '_');
    }
}
