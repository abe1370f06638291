namespace IxriZo.Core.Datos;

using System.Globalization;
using System.Text;

/// <summary>
/// Texto de las búsquedas del mostrador.
///
/// La consulta se parte por su comodín y cada parte se escapa, ya sea para un parámetro LIKE de SQL
/// Server o para el <c>RowFilter</c> de un DataView, así el texto del usuario se busca literal.
///
/// La comparación en memoria ignora acentos y mayúsculas, porque el vendedor no tiene por qué saber
/// cómo está escrito el nombre registrado; <see cref="Rango"/> pone primero lo que empieza por la consulta.
/// </summary>
public static class TextoBusqueda
{
    /// <summary>El separador de las partes de una consulta.</summary>
    public const char Comodin = '%';

    /// <summary>Las partes no vacías de una consulta, en orden. Una consulta sin letra es ninguna parte.</summary>
    public static IReadOnlyList<string> Partes(string? consulta)
    {
        if (string.IsNullOrWhiteSpace(consulta))
        {
            return Array.Empty<string>();
        }

        return consulta.Split(Comodin)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToArray();
    }

    /// <summary>True sólo si la consulta no trae ninguna parte: "", "%", "%  % %".</summary>
    public static bool EsVacia(string? consulta) => Partes(consulta).Count == 0;

    /// <summary>
    /// El parámetro de un LIKE de contención para una consulta con comodines:
    /// <c>%parte1%parte2...%</c>, cada parte escapada. Va como parámetro, así que el texto del usuario
    /// nunca entra en el SQL.
    /// </summary>
    public static string ParametroLikeContiene(string? consulta)
    {
        IReadOnlyList<string> partes = Partes(consulta);
        if (partes.Count == 0)
        {
            // An empty query gives "%", which matches every non-null value.
            return Comodin + string.Empty;
        }
        return Comodin + string.Join(Comodin, partes.Select(EscaparLikeSql)) + Comodin;
    }

    /// <summary>
    /// El contenido de UNA parte dentro de un LIKE de SQL Server: los comodines propios del texto se
    /// buscan literales.
    /// </summary>
    public static string EscaparLikeSql(string parte)
    {
        if (string.IsNullOrEmpty(parte))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(parte.Length + 8);
        foreach (char c in parte)
        {
            switch (c)
            {
                // Cada uno va dentro de una clase de un solo carácter, que lo casa literal.
                case '[': sb.Append("[[]"); break;
                case '_': sb.Append("[_]"); break;
                case '%': sb.Append("[%]"); break;
                default: sb.Append(c); break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// El contenido de UNA parte dentro de la sintaxis <c>LIKE</c> del <c>RowFilter</c> de un DataView:
    /// ahí <b>no existe la cláusula ESCAPE</b>, así que los comodines y los corchetes del usuario van
    /// cada uno en una clase de un carácter y la comilla se dobla.
    /// </summary>
    public static string EscaparRowFilterLike(string parte)
    {
        if (string.IsNullOrEmpty(parte))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(parte.Length + 8);
        foreach (char c in parte)
        {
            switch (c)
            {
                // La comilla cerraría el literal del RowFilter; '*' y '%' son sus comodines y los
                // corchetes abrirían o cerrarían una clase.
                case '\'': sb.Append("''"); break;
                case '[': sb.Append("[[]"); break;
                case ']': sb.Append("[]]"); break;
                case '*': sb.Append("[*]"); break;
                case '%': sb.Append("[%]"); break;
                default: sb.Append(c); break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Una cláusula LIKE del <c>RowFilter</c> para UNA columna y un texto con comodines, con cada
    /// parte escapada: <c>(C LIKE '%p1%' AND C LIKE '%p2%')</c>. <paramref name="expresionColumna"/>
    /// va tal cual en la expresión; <c>""</c> si la consulta no lleva ninguna parte útil.
    /// </summary>
    public static string ClausulaRowFilter(string expresionColumna, string? consulta)
    {
        IReadOnlyList<string> partes = Partes(consulta);
        // With no column expression nothing is emitted instead of a bare "LIKE".
        if (partes.Count == 0 || string.IsNullOrWhiteSpace(expresionColumna))
        {
            return string.Empty;
        }

        // Parts are ANDed, so order between them is not enforced here, unlike Rango.
        return "(" + string.Join(" AND ",
            partes.Select(p => expresionColumna + " LIKE '%" + EscaparRowFilterLike(p) + "%'")) + ")";
    }

    /// <summary>
    /// El filtro del <c>RowFilter</c>: OR de contiene por cada columna, convertida a texto. Devuelve
    /// <c>""</c> -sin filtro- si no hay parte útil o no hay columnas.
    /// </summary>
    public static string FiltroRowFilterContiene(
        string? consulta, params string[] columnas)
    {
        if (EsVacia(consulta) || columnas is null || columnas.Length == 0)
        {
            return string.Empty;
        }

        // Blank column names are dropped; if all are blank the result is "", meaning no filter.
        return string.Join(" OR ", columnas.Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => ClausulaRowFilter(ExpresionTexto(c), consulta)));
    }

    /// <summary>
    /// La expresión <c>ISNULL(CONVERT(..., 'System.String'), '')</c> para una columna: el nombre va
    /// entre corchetes, con <c>\</c> y <c>]</c> escapados.
    /// </summary>
    public static string ExpresionTexto(string nombreColumna)
    {
        // Backslash is doubled before ']' is escaped, so the backslash added for ']' is not
        // doubled again.
        string col = (nombreColumna ?? string.Empty).Replace("\\", "\\\\").Replace("]", "\\]");
        return "ISNULL(CONVERT([" + col + "], 'System.String'), '')";
    }

    /// <summary>Texto sin acentos -ni diéresis-, en minúsculas, para comparar contra el del candidato.</summary>
    public static string Normalizar(string? texto)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return string.Empty;
        }

        // FormD splits "é" into "e" plus a combining mark so the mark can be dropped; e.g.
        // "Pingüino" becomes "pinguino".
        string descompuesto = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (char c in descompuesto)
        {
            // Se quitan las MARCAS (los acentos) y se recompone lo que queda.
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>True si el candidato contiene las partes <b>en orden</b>, sin importar acentos ni mayúsculas.</summary>
    public static bool Coincide(string? candidato, string? consulta) => Rango(candidato, consulta) >= 0;

    /// <summary>
    /// Qué tan bien casa el candidato con la consulta, para ordenar los resultados. Se recorre hasta
    /// encontrar un rango <c>0</c>.
    /// </summary>
    /// <returns><c>0</c> al empezar por la consulta, <c>1</c> al empezar después de un separador, <c>2</c> dentro de una palabra, <c>-1</c> si no aparece en secuencia.</returns>
    public static int Rango(string? candidato, string? consulta)
    {
        // Parts that normalise to nothing, e.g. a lone combining mark, are dropped; no usable part
        // scores 0 and matches everything.
        string[] partes = Partes(consulta).Select(Normalizar).Where(p => p.Length > 0).ToArray();
        if (partes.Length == 0)
        {
            return 0;
        }

        string texto = Normalizar(candidato);

        int mejor = -1;
        // Every occurrence of the first part is tried, since a later one can score better or be
        // the only one followed by the rest in order.
        int desde = texto.IndexOf(partes[0], StringComparison.Ordinal);
        while (desde >= 0)
        {
            if (RestoEnOrden(texto, partes, desde + partes[0].Length))
            {
                // E.g. query "sal" in "la sal" scores 1 (after a space), in "cesal" scores 2, and
                // in "sal fina" scores 0.
                int rango = desde == 0 ? 0 : char.IsLetterOrDigit(texto[desde - 1]) ? 2 : 1;
                if (mejor < 0 || rango < mejor)
                {
                    mejor = rango;
                }
                if (mejor == 0)
                {
                    break;
                }
            }

            // Advancing by 1, not by the part's length, also finds overlapping occurrences.
            desde = texto.IndexOf(partes[0], desde + 1, StringComparison.Ordinal);
        }

        return mejor;
    }

    private static bool RestoEnOrden(string c, string[] partes, int desde)
    {
        for (int i = 1; i < partes.Length; i++)
        {
            // Each part is searched after the end of the previous one, so parts may not overlap
            // and must appear in order.
            int hallado = c.IndexOf(partes[i], desde, StringComparison.Ordinal);
            if (hallado < 0)
            {
                return false;
            }
            desde = hallado + partes[i].Length;
        }

        return true;
    }

    /// <summary>
    /// Los índices de los textos que coinciden, ordenados por <see cref="Rango"/> y, dentro del mismo
    /// rango, en su orden original.
    /// </summary>
    public static IReadOnlyList<int> Buscar(IReadOnlyList<string>? textos, string? consulta)
    {
        if (textos is null || textos.Count == 0)
        {
            return Array.Empty<int>();
        }

        var encontrados = new List<(int Rango, int Indice)>(textos.Count);
        for (int i = 0; i < textos.Count; i++)
        {
            int rango = Rango(textos[i], consulta);
            if (rango >= 0)
            {
                encontrados.Add((rango, i));
            }
        }

        // LINQ OrderBy is stable, and the index tie-break makes equal-rank results keep their
        // input order anyway.
        return encontrados.OrderBy(x => x.Rango).ThenBy(x => x.Indice).Select(x => x.Indice).ToArray();
    }
}
