using IxriZo.Core.Articulos;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Decisión compartida POS/Portal sobre alcanzar artículos por FAMILIA, SUBFAMILIA o CATEGORÍA.
///
/// <para>Una oferta puede tomar sus artículos de la lista explícita en <c>OfertasDetalle</c> o de la
/// agrupación del catálogo (<c>dbo.OfertasAgrupacion</c>). La condición SQL de la agrupación se arma aquí,
/// una sola vez, para que la caja y el catálogo alcancen exactamente los mismos artículos.</para>
///
/// <para>La agrupación ubica el artículo por igualdad exacta entre <c>g.IdAmbito</c> y la columna física
/// del ámbito en <c>dbo.Articulos</c>, sin comodines ni normalización. Cada llamador sondea qué columnas
/// tiene su base y las pasa a <see cref="CondicionSql"/>.</para>
/// </summary>
public static class OfertaAgrupacion
{
    /// <summary>Ámbitos buscados, en este orden: familia, subfamilia y categoría.</summary>
    public static readonly IReadOnlyList<AgrupacionBusqueda> Ambitos =
        [AgrupacionBusqueda.Familia, AgrupacionBusqueda.Subfamilia, AgrupacionBusqueda.Categoria];

    /// <summary>Nombre de la tabla de agrupaciones de oferta.</summary>
    public const string Tabla = "dbo.OfertasAgrupacion";

    /// <summary>Valor escrito en <c>OfertasAgrupacion.Ambito</c> para cada ámbito conocido.</summary>
    public static string Ambito(AgrupacionBusqueda a) => a switch
    {
        AgrupacionBusqueda.Familia => "Familia",
        AgrupacionBusqueda.Subfamilia => "Subfamilia",
        AgrupacionBusqueda.Categoria => "Categoria",
        _ => string.Empty
    };

    /// <summary>El ámbito que escribe <paramref name="texto"/>, o <see cref="AgrupacionBusqueda.Ninguna"/>.</summary>
    public static AgrupacionBusqueda AmbitoDeTexto(string? texto)
    {
        // Matching is case-insensitive on trimmed text and only covers the three known scopes, so
        // "familia" returns Familia and anything else returns Ninguna.
        string t = (texto ?? string.Empty).Trim();
        foreach (var a in Ambitos)
            if (string.Equals(Ambito(a), t, StringComparison.OrdinalIgnoreCase)) return a;
        return AgrupacionBusqueda.Ninguna;
    }

    /// <summary>Nombre legible de un ámbito, el mismo que aparece en el filtro del catálogo.</summary>
    public static string Nombre(AgrupacionBusqueda a) => FiltroAgrupacionArticulo.Nombre(a);

    /// <summary>
    /// Condición SQL (<c>EXISTS</c>) que decide si <paramref name="aliasOferta"/> alcanza a
    /// <paramref name="exprIdArticulo"/> por agrupación. Devuelve, siempre, <b>qué ámbitos alcanza y por qué
    /// otros no pudo contar</b>, para que la interfaz se lo muestre al dueño.
    /// </summary>
    /// <param name="aliasOferta">Alias de la cabecera de oferta en la consulta, p. ej. <c>"f"</c> o <c>"o"</c>. Se inserta como identificador: por eso se valida.</param>
    /// <param name="exprIdArticulo">Expresión T-SQL del IdArticulo del artículo, p. ej. <c>"art.IdArticulo"</c>. Se valida antes de insertarla.</param>
    /// <param name="columnas">Columna FÍSICA de cada ámbito en la tabla <c>Articulos</c> de <b>esta</b> base, o <c>null</c>/ausente si esta base no la tiene.</param>
    /// <param name="tablaExiste">Si <c>dbo.OfertasAgrupacion</c> existe en esta base.</param>
    public static CondicionAgrupacionOferta CondicionSql(
        string aliasOferta,
        string exprIdArticulo,
        IReadOnlyDictionary<AgrupacionBusqueda, string>? columnas,
        bool tablaExiste)
    {
        // No table means no condition. Aplica is false and the caller keeps only the explicit
        // offer items.
        if (!tablaExiste)
            // Una base sin la tabla se comporta como antes: cada oferta alcanza solo a sus artículos.
            return new CondicionAgrupacionOferta(string.Empty, false,
                "Esta base no tiene la tabla de agrupaciones de oferta: cada oferta alcanza solo a sus " +
                "artículos, como siempre.", []);

        string alias = (aliasOferta ?? string.Empty).Trim();
        string expr = (exprIdArticulo ?? string.Empty).Trim();
        // Both values are inserted into SQL as text, not as parameters, so any character outside
        // the allowed set rejects the whole condition.
        if (!EsIdentificador(alias) || !EsExpresionSegura(expr))
            return new CondicionAgrupacionOferta(string.Empty, false,
                "El alias de la oferta o la expresión del artículo no son válidos; la oferta por " +
                "agrupación no se aplica.", []);

        var ramas = new List<string>();
        var cubiertas = new List<AgrupacionBusqueda>();
        var faltan = new List<string>();

        foreach (var a in Ambitos)
        {
            // A missing key, a null value or a blank name all mean this database lacks that
            // column. That scope is listed as missing instead of failing the whole condition.
            string col = columnas is not null && columnas.TryGetValue(a, out var c) ? (c ?? string.Empty).Trim() : string.Empty;
            if (col.Length == 0) { faltan.Add(Nombre(a)); continue; }
            // One bad column name disables every scope, not just its own, so no partial SQL is
            // built from an unchecked name.
            if (!EsIdentificador(col))
                return new CondicionAgrupacionOferta(string.Empty, false,
                    $"El nombre de columna sondeado para {Nombre(a)} no es válido; la oferta por agrupación " +
                    $"se apaga entera.", []);

            // Igualdad exacta; ámbito y columna van dentro del MISMO paréntesis.
            ramas.Add($"(g.Ambito = N'{Ambito(a)}' AND ar.[{col}] = g.IdAmbito)");
            // Branches are added in the order of Ambitos, so the SQL and the reason message always
            // list scopes as family, subfamily, category.
            cubiertas.Add(a);
        }

        // With no branches an EXISTS would have an empty OR, so it is reported as not applicable.
        if (ramas.Count == 0)
            return new CondicionAgrupacionOferta(string.Empty, false,
                "El catálogo de artículos de esta base no tiene columna de familia, subfamilia ni categoría: " +
                "la oferta por agrupación no puede alcanzar a nadie.", []);

        // Example output with alias "o": EXISTS (SELECT 1 FROM dbo.OfertasAgrupacion g INNER JOIN
        // dbo.Articulos ar ON ar.IdArticulo = art.IdArticulo WHERE g.IdOferta = o.IdOferta AND
        // ((g.Ambito = N'Familia' AND ar.[Familia] = g.IdAmbito))).
        var sql = new System.Text.StringBuilder();
        sql.Append("EXISTS (SELECT 1 FROM ").Append(Tabla).Append(" g")
           .Append(" INNER JOIN dbo.Articulos ar ON ar.IdArticulo = ").Append(expr)
           .Append(" WHERE g.IdOferta = ").Append(alias).Append(".IdOferta AND (")
           .Append(string.Join(" OR ", ramas)).Append("))");

        // The reason always names the covered scopes and, when some are missing, adds which ones
        // cannot match.
        string motivo = "Alcanza por " + Enumerar(cubiertas.ConvertAll(Nombre)) + ".";
        if (faltan.Count > 0)
            motivo += " Esta base no tiene columna de " + Enumerar(faltan) +
                      " en el catálogo de artículos, así que esa agrupación no alcanza a nadie.";

        return new CondicionAgrupacionOferta(sql.ToString(), true, motivo, cubiertas);
    }

    private static bool EsIdentificador(string s)
    {
        // 128 characters is the SQL Server identifier length limit; only letters, digits and
        // underscores pass, so brackets and quotes cannot close the surrounding syntax.
        if (string.IsNullOrEmpty(s) || s.Length > 128) return false;
        foreach (char ch in s)
            if (!char.IsLetterOrDigit(ch) && ch != '_') return false;
        return true;
    }

    /// <summary>
    /// Como <see cref="EsIdentificador"/>, pero acepta también puntos, arroba y corchetes para expresiones
    /// como <c>alias.columna</c> o <c>[DB].dbo.Articulos</c>.
    /// </summary>
    private static bool EsExpresionSegura(string s)
    {
        if (string.IsNullOrEmpty(s) || s.Length > 128) return false;
        foreach (char ch in s)
            if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '.' && ch != '@' && ch != '[' && ch != ']') return false;
        return true;
    }

    /// <summary>
    /// Spanish list wording: "A", "A y B", "A, B y C".
    /// </summary>
    private static string Enumerar(List<string> nombres) => nombres.Count switch
    {
        0 => string.Empty,
        1 => nombres[0],
        2 => nombres[0] + " y " + nombres[1],
        _ => string.Join(", ", nombres.GetRange(0, nombres.Count - 1)) + " y " + nombres[^1]
    };
}

/// <summary>Resultado de <see cref="OfertaAgrupacion.CondicionSql"/>: el SQL, si aplica, el porqué y los ámbitos cubiertos.</summary>
public readonly record struct CondicionAgrupacionOferta(string Sql, bool Aplica, string Motivo, IReadOnlyList<AgrupacionBusqueda> Cubiertas);
