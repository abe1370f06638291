namespace IxriZo.Core.Articulos;

/// <summary>
/// Arma la condición sobre <c>Articulos</c> con la que la búsqueda y el catálogo se acotan a la familia, subfamilia, categoría o
/// catálogo extendido que se eligió.
///
/// <para>
/// La condición va como <c>EXISTS</c> ligada al identificador del artículo de la consulta de fuera, y se pega a un SQL ya armado
/// con <see cref="PegarAlWhere"/>.
/// </para>
/// </summary>
public static class FiltroAgrupacionArticulo
{
    /// <summary>Nombre del parámetro con el que se pasa el valor de la agrupación.</summary>
    public const string Parametro = "@grupoArticulo";

    /// <summary>
    /// La condición para el SQL de búsqueda.
    ///
    /// <para>
    /// <paramref name="aliasArticulo"/> es la expresión del <c>IdArticulo</c> del artículo en el SQL que la va a usar; si viene vacía
    /// se usa <c>a.IdArticulo</c>.
    /// </para>
    /// </summary>
    public static FiltroAgrupacion Condicion(AgrupacionBusqueda agrupacion, int idAgrupacion, string aliasArticulo, string columna)
    {
        if (agrupacion == AgrupacionBusqueda.Ninguna)
        {
            return new FiltroAgrupacion(string.Empty, false, "Sin agrupación elegida: la búsqueda sale como siempre.");
        }

        // An id of zero or below means nothing was chosen; the empty Sql lets PegarAlWhere return
        // the query unchanged.
        if (idAgrupacion <= 0)
        {
            return new FiltroAgrupacion(string.Empty, false, "No se eligió ninguna agrupación.");
        }

        var col = (columna ?? string.Empty).Trim();
        if (col.Length == 0)
        {
            // La base no trae la columna, así que no hay llave por la que buscar.
            return new FiltroAgrupacion(string.Empty, false,
                $"Esta base no tiene la columna de {Nombre(agrupacion)} en el catálogo de artículos, así que la búsqueda no se acota.");
        }

        // El nombre de columna no es parámetro de un comando: se acota a identificadores simples para que nada fuera de eso
        // llegue a armar el SQL.
        foreach (var ch in col)
        {
            // Only letters, digits and underscore pass, so no character can close the [col]
            // brackets early. IsLetterOrDigit also accepts non-ASCII letters.
            if (!char.IsLetterOrDigit(ch) && ch != '_')
            {
                return new FiltroAgrupacion(string.Empty, false, "El nombre de columna sondeado no es válido; no se acota.");
            }
        }

        // The alias is pasted into the SQL as given, after trimming; only an empty or blank alias
        // falls back to a.IdArticulo.
        var art = string.IsNullOrWhiteSpace(aliasArticulo) ? "a.IdArticulo" : aliasArticulo.Trim();
        // The chosen value never goes into the text; the caller has to bind @grupoArticulo to the
        // command.
        var sql = $"EXISTS (SELECT 1 FROM dbo.Articulos ar WHERE ar.IdArticulo = {art} " +
                  $"AND ar.[{col}] = {Parametro})";
        return new FiltroAgrupacion(sql, true, $"Acotada por {Nombre(agrupacion)}.");
    }

    /// <summary>
    /// La condición cuando se elige un valor de un <b>catálogo extendido</b> en vez de un rubro del catálogo de artículos.
    /// La forma de la condición la pone <c>CatalogosExtendidosSql.CondicionBusqueda</c>.
    /// </summary>
    public static FiltroAgrupacion CondicionCatalogoExtendido(int idCatalogoExt, int idValor, string aliasArticulo)
    {
        if (idCatalogoExt <= 0)
        {
            return new FiltroAgrupacion(string.Empty, false, "Sin catálogo extendido elegido: la búsqueda sale como siempre.");
        }

        if (idValor <= 0)
        {
            return new FiltroAgrupacion(string.Empty, false, "No se eligió ningún valor del catálogo.");
        }

        var art = string.IsNullOrWhiteSpace(aliasArticulo) ? "a.IdArticulo" : aliasArticulo.Trim();
        return new FiltroAgrupacion(CatalogosExtendidosSql.CondicionBusqueda(art), true,
            "Acotada por un catálogo extendido.");
    }

    /// <summary>
    /// El despacho entre las dos familias de agrupación: si <paramref name="idCatalogoExt"/> es positivo manda la de catálogos extendidos,
    /// si no la del rubro del catálogo de artículos.
    /// </summary>
    public static FiltroAgrupacion Para(AgrupacionBusqueda agrupacion, int idElegido, int idCatalogoExt, string aliasArticulo, string columna)
    {
        // A positive extended catalog wins even when agrupacion is set, and idElegido is then read
        // as the catalog value id.
        if (idCatalogoExt > 0)
        {
            return CondicionCatalogoExtendido(idCatalogoExt, idElegido, aliasArticulo);
        }

        return Condicion(agrupacion, idElegido, aliasArticulo, columna);
    }

    /// <summary>Nombre del rubro en castellano para el motivo.</summary>
    public static string Nombre(AgrupacionBusqueda a) => a switch
    {
        AgrupacionBusqueda.Familia => "familia",
        AgrupacionBusqueda.Subfamilia => "subfamilia",
        AgrupacionBusqueda.Categoria => "categoría",
        _ => "ninguna",
    };

    /// <summary>
    /// Coloca <paramref name="condicion"/> sobre un SQL ya armado, sea el de catálogo o el de búsqueda.
    ///
    /// <para>
    /// La mete dentro de la <c>WHERE</c>, antes del <c>ORDER BY</c>, y agrupa lo que ya estaba entre paréntesis para que un <c>OR</c>
    /// existente no deje pasar filas de otra agrupación. Si el SQL no trae <c>WHERE</c>, se agrega una antes del orden.
    /// </para>
    /// </summary>
    public static string PegarAlWhere(string sqlBase, string condicion)
    {
        var s = sqlBase ?? string.Empty;
        if (string.IsNullOrWhiteSpace(condicion))
        {
            return s;
        }

        // The search needs the surrounding spaces, so a WHERE at the very start or after a line
        // break is not found.
        var wherePos = s.IndexOf(" WHERE ", System.StringComparison.OrdinalIgnoreCase);
        if (wherePos < 0)
        {
            return InsertarAntesDelOrderBy(s, " WHERE " + condicion);
        }

        var orderPos = s.IndexOf(" ORDER BY ", System.StringComparison.OrdinalIgnoreCase);
        // An ORDER BY before the WHERE is ignored, and the body runs to the end of the string.
        var finWhere = orderPos > wherePos ? orderPos : s.Length;

        // 7 is the length of " WHERE ". For "SELECT * FROM T a WHERE x=1 OR y=2 ORDER BY n" the
        // result is "... WHERE (x=1 OR y=2) AND cond ORDER BY n".
        var antes = s.Substring(0, wherePos + 7);
        var cuerpo = s.Substring(wherePos + 7, finWhere - (wherePos + 7)).Trim();
        var despues = finWhere < s.Length ? s.Substring(finWhere) : string.Empty;

        // despues keeps the leading space of " ORDER BY", so no separator is added before it.
        return antes + "(" + cuerpo + ") AND " + condicion + despues;
    }

    /// <summary>Mete un <b>texto ya armado</b> antes del <c>ORDER BY</c>, o al final si el SQL no trae uno.</summary>
    private static string InsertarAntesDelOrderBy(string s, string texto)
    {
        var orderPos = s.IndexOf(" ORDER BY ", System.StringComparison.OrdinalIgnoreCase);
        return orderPos >= 0 ? s.Substring(0, orderPos) + texto + s.Substring(orderPos) : s + texto;
    }
}
