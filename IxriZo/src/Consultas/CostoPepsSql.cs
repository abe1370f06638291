using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>
/// Helper PEPS: centraliza los fragmentos SQL que calculan el costo de las capas vigentes más
/// antiguas (CapasCosto) de un artículo. Todo antecedido de un chequeo <see cref="Disponible"/>
/// porque la BD puede no tener la columna CantidadRestante.
/// </summary>
public static class CostoPepsSql
{
    /// <summary>
    /// True si la BD actual tiene la columna CantidadRestante en dbo.CapasCosto. Sin ella los
    /// fragmentos de abajo devuelven string.Empty (o el respaldo) y el SP sigue compilando
    /// contra su costo-snapshot.
    /// </summary>
    public static bool Disponible(SqlConnection cnn)
    {
        // Any error while checking, such as a closed connection or missing permission, is treated
        // as the column not existing.
        try
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.CapasCosto','CantidadRestante') IS NULL THEN 0 ELSE 1 END",
                cnn);
            // ExecuteScalar may return null or DBNull; both become 0 and count as unavailable.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Fragmento OUTER APPLY que suma las capas PEPS vigentes de un artículo (valor y
    /// CantidadRestante). Llave del apply:
    /// <paramref name="exprIdArticulo"/> → IdArticulo de <c>dbo.CapasCosto</c>.
    /// Si la base no tiene <c>CantidadRestante</c> regresa <c>string.Empty</c>.
    /// </summary>
    /// <param name="cnn">Conexión activa donde se revisa si existe la columna.</param>
    /// <param name="exprIdArticulo">Sustituto SQL del IdArticulo (columna del artículo, <c>@ArticuloId</c>, etc.).</param>
    /// <param name="filtroAlmacen">
    /// Filtro opcional de almacén aplicado sobre <c>dbo.CapasCosto</c> (ej. <c>AND
    /// cc.IdAlmacen = @AlmacenId</c>). Quien llame debe asegurar que <c>@AlmacenId</c> esté declarado en el SP.
    /// </param>
    /// <param name="alias">Alias SQL del OUTER APPLY resultante (default <c>pe</c>).</param>
    public static string Join(SqlConnection cnn, string exprIdArticulo, string filtroAlmacen = "", string alias = "pe")
    {
        // An empty fragment means no OUTER APPLY is added, so callers must also use Expr, which
        // then returns only the fallback and never mentions the alias.
        if (!Disponible(cnn)) return string.Empty;
        return
$@"
OUTER APPLY (
    SELECT SUM(cc.CantidadRestante * cc.CostoUnitario) AS Valor,
           SUM(cc.CantidadRestante)                    AS Cantidad
    FROM dbo.CapasCosto cc
    WHERE cc.IdArticulo = {exprIdArticulo}
      AND ISNULL(cc.CantidadRestante,0) > 0
      {filtroAlmacen}
) {alias}";
    }

    /// <summary>
    /// CTE auxiliar que produce <c>nombre(IdArticulo, CostoPeps)</c>: el promedio ponderado de
    /// las capas vigentes de cada artículo.
    /// </summary>
    /// <param name="filtroAlmacen">
    /// Filtro opcional de almacén (ej. <c>AND cc.IdAlmacen = @AlmacenId</c>).
    /// </param>
    public static string CtePorArticulo(string nombre, string filtroAlmacen = "")
    {
        // The filter is placed right after the WHERE condition, so it must start with AND; blank
        // input adds nothing.
        string wh = string.IsNullOrWhiteSpace(filtroAlmacen) ? string.Empty : " " + filtroAlmacen.Trim();
        return
$@"{nombre} AS (
    SELECT cc.IdArticulo,
           SUM(cc.CantidadRestante * cc.CostoUnitario)
               / NULLIF(SUM(cc.CantidadRestante),0) AS CostoPeps
    FROM dbo.CapasCosto cc
    WHERE ISNULL(cc.CantidadRestante,0) > 0{wh}
    GROUP BY cc.IdArticulo )";
    }

    /// <summary>
    /// Expresión de costo: promedio ponderado PEPS PRIMERO. Sólo si el artículo de la fila no
    /// tiene capas vigentes cae al costo-respaldo. Si la BD no tiene CantidadRestante regresa
    /// directamente el respaldo.
    /// </summary>
    public static string Expr(SqlConnection cnn, string exprRespaldo, string alias = "pe")
    {
        // Same check as Join, so Expr and Join agree on whether the alias pe exists in the query.
        if (!Disponible(cnn)) return exprRespaldo;
        // Example: Valor 150 and Cantidad 10 give 15; Cantidad 0 or no layers gives NULL, so the
        // fallback cost is used.
        return $"ISNULL({alias}.Valor / NULLIF({alias}.Cantidad, 0), {exprRespaldo})";
    }
}
