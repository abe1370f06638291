using System.Data;

namespace IxriZo.Articulos;

/// <summary>
/// Cruce de un SKU contra la ficha de artículos.
///
/// <para><b>Clave antes que código de barras.</b> Si los dos dan con un artículo, la clave
/// gana: por eso la fila lleva un índice y se ordena por él.</para>
/// </summary>
public static class SkuArticuloSql
{
    /// <summary>
    /// Columna de orden para la unión: la fila de la clave (0) va antes que la del código de
    /// barras (1).
    /// </summary>
    public const string ColumnaOrden = "OrdenSku";

    /// <summary>
    /// Búsqueda exacta por clave o por código de barras, con la clave primero.
    /// <paramref name="columnas"/> va sin la columna de orden; la consulta la agrega.
    /// </summary>
    public static string Exacta(string columnas, string origen, string alias, string parametro)
    {
        // An empty alias leaves the columns unqualified; otherwise "a" becomes "a.".
        var p = string.IsNullOrWhiteSpace(alias) ? string.Empty : alias.Trim() + ".";
        // Each branch is limited to one row, so at most two rows reach the outer sort, and TOP 1
        // there keeps the match by Clave when both branches find one.
        return $@"SELECT TOP 1 x.* FROM (
    SELECT TOP 1 {columnas}, 0 AS {ColumnaOrden} FROM {origen} WHERE {p}Clave = {parametro}
    UNION ALL
    SELECT TOP 1 {columnas}, 1 AS {ColumnaOrden} FROM {origen} WHERE {p}CodigoBarras = {parametro}
) x ORDER BY x.{ColumnaOrden}";
    }

    /// <summary>
    /// Respaldo para cuando la búsqueda exacta no casa: compara clave y código de barras
    /// sin espacios ni nulos.
    /// </summary>
    public static string FiltroRespaldo(string alias, string parametro)
    {
        var p = string.IsNullOrWhiteSpace(alias) ? string.Empty : alias.Trim() + ".";
        // Only the stored values are trimmed; the parameter is compared as given, so the caller
        // has to trim it first.
        return $"LTRIM(RTRIM(ISNULL({p}Clave, ''))) = {parametro} OR LTRIM(RTRIM(ISNULL({p}CodigoBarras, ''))) = {parametro}";
    }

    /// <summary>Quita la columna de orden del resultado, si viene.</summary>
    public static DataTable QuitarOrden(DataTable dt)
    {
        // The table is changed in place and the same instance is returned, for chaining.
        if (dt.Columns.Contains(ColumnaOrden))
            dt.Columns.Remove(ColumnaOrden);
        return dt;
    }
}
