using System.Globalization;

namespace IxriZo.Core.Articulos;

/// <summary>
/// SQL de los catálogos extendidos: columnas que se agregan a los queries de
/// artículos (maestro y reportes) y condición por grupo. Se deriva todo de la
/// lista de Ids de catálogo que recibe, así que el cliente no necesita conocer
/// los catálogos de cada negocio de antemano.
/// </summary>
public static class CatalogosExtendidosSql
{
    /// <summary>Nombre del parámetro SQL con el Id del catálogo extendido
    /// que usa <see cref="CondicionBusqueda"/>.</summary>
    public const string ParametroCatalogo = "@catExt";

    /// <summary>Prefijo de las columnas-resultado: <c>CatExt_{idCatalogo}</c>
    /// (descripción) y <c>CatExt_{idCatalogo}_Clave</c>.</summary>
    public const string PrefijoColumna = "CatExt_";

    /// <summary>Columna-resultado con la Descripción del valor asignado.</summary>
    public static string ColumnaDescripcion(int idCatalogo) => PrefijoColumna + Id(idCatalogo);

    /// <summary>Columna-resultado con la Clave del valor asignado.</summary>
    public static string ColumnaClave(int idCatalogo) => PrefijoColumna + Id(idCatalogo) + "_Clave";

    /// <summary>
    /// Joins LEFT a las asignaciones extendidas de cada catálogo (uno por
    /// catálogo, no un PIVOT: agregar un catálogo no cambia la forma del
    /// query, solo suma una columna y un LEFT JOIN).
    /// <paramref name="exprIdArticulo"/> es la expresión del Id del artículo
    /// en el query (<c>a.IdArticulo</c>); solo admite letras, dígitos, guion
    /// bajo, punto y corchetes.
    /// </summary>
    public static string Joins(IEnumerable<int> idsCatalogo, string exprIdArticulo)
    {
        // Validated before the loop, so a bad expression throws even when the Id list is empty.
        var expr = Expresion(exprIdArticulo);
        var sb = new System.Text.StringBuilder();
        // A null or empty Id list yields an empty string, leaving the host query unchanged.
        foreach (var id in idsCatalogo ?? Enumerable.Empty<int>())
        {
            // Any Id of zero or less throws here, part-way through building; no partial SQL is
            // returned.
            var idTxt = Id(id);
            // Aliases are cx{id} and cv{id}, so a repeated Id in the list produces duplicate
            // aliases; callers pass each catalog once. For Id 7: "LEFT JOIN
            // dbo.ArticuloCatalogoExtendido cx7 ON cx7.IdArticulo = a.IdArticulo AND
            // cx7.IdCatalogoExt = 7".
            sb.Append('\n')
              .Append("LEFT JOIN dbo.ArticuloCatalogoExtendido cx").Append(idTxt)
              .Append(" ON cx").Append(idTxt).Append(".IdArticulo = ").Append(expr)
              .Append(" AND cx").Append(idTxt).Append(".IdCatalogoExt = ").Append(idTxt);
            sb.Append('\n')
              .Append("LEFT JOIN dbo.CatalogosExtendidosValores cv").Append(idTxt)
              .Append(" ON cv").Append(idTxt).Append(".IdValorExt = cx").Append(idTxt).Append(".IdValorExt");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Bloque de columnas a agregar a un SELECT por catálogo: descripción
    /// (vacía si no hay valor) y clave (vacía si no hay valor). El orden y los
    /// alias salen de <paramref name="idsCatalogo"/>.
    /// </summary>
    public static string SelectLista(IEnumerable<int> idsCatalogo)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var id in idsCatalogo ?? Enumerable.Empty<int>())
        {
            var idTxt = Id(id);
            // Each entry starts with a comma so the block appends after existing SELECT columns;
            // it relies on the cv{id} aliases from Joins with the same Id list. Id 7 gives
            // [CatExt_7] and [CatExt_7_Clave].
            sb.Append(", ISNULL(cv").Append(idTxt).Append(".Descripcion, N'') AS [").Append(ColumnaDescripcion(id)).Append(']')
              .Append(", ISNULL(cv").Append(idTxt).Append(".Clave, N'') AS [").Append(ColumnaClave(id)).Append(']');
        }
        return sb.ToString();
    }

    /// <summary>Expresión SQL de la descripción del valor del catálogo
    /// asignado al artículo, o <paramref name="textoSinValor"/> si no tiene
    /// valor. El texto va a un literal SQL con los apóstrofos
    /// duplicados.</summary>
    public static string ExprDescripcion(int idCatalogo, string textoSinValor)
    {
        var texto = textoSinValor ?? string.Empty;
        // Apostrophes are doubled so the text stays inside the N'…' literal: "O'Neil" becomes
        // N'O''Neil'.
        return "ISNULL(" + ExprGrupo(idCatalogo) + ", N'" + texto.Replace("'", "''") + "')";
    }

    /// <summary>Expresión SQL de la descripción del valor del catálogo
    /// asignado al artículo, sin default: NULL si no tiene valor.</summary>
    public static string ExprGrupo(int idCatalogo) => "cv" + Id(idCatalogo) + ".Descripcion";

    /// <summary>Condición SQL: el artículo tiene el valor
    /// <c>@grupoArticulo</c> en el catálogo extendido Id <c>@catExt</c>.</summary>
    public static string CondicionBusqueda(string exprIdArticulo)
    {
        // Uses an independent EXISTS with its own alias cx, so it works whether or not Joins was
        // added to the query.
        var expr = Expresion(exprIdArticulo);
        return "EXISTS (SELECT 1 FROM dbo.ArticuloCatalogoExtendido cx"
            + " WHERE cx.IdArticulo = " + expr + " AND cx.IdCatalogoExt = @catExt AND cx.IdValorExt = @grupoArticulo)";
    }

    private static string Id(int idCatalogo)
    {
        // Only positive Ids are accepted; the text is built with the invariant culture so the
        // number has no group separators.
        if (idCatalogo <= 0)
            throw new ArgumentOutOfRangeException(nameof(idCatalogo), idCatalogo, "El Id del catálogo extendido debe ser mayor que cero.");
        return idCatalogo.ToString(CultureInfo.InvariantCulture);
    }

    private static string Expresion(string exprIdArticulo)
    {
        var e = (exprIdArticulo ?? string.Empty).Trim();
        // Whitelist of characters because the expression is pasted straight into SQL; empty or
        // whitespace-only input is rejected too.
        if (e.Length == 0 || e.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '.' && ch != '[' && ch != ']'))
            throw new ArgumentException("La expresión del IdArticulo solo admite letras, dígitos, guion bajo, punto y corchetes.", nameof(exprIdArticulo));
        return e;
    }
}
