namespace IxriZo.Inventario;

/// <summary>
/// Expresiones SQL para resolver el costo de un movimiento de inventario a partir del
/// costo registrado en <c>Existencias</c>.
/// </summary>
internal static class CostoMovimientoSql
{
    /// <summary>
    /// Subconsulta con el mayor costo positivo de <paramref name="columnaCosto"/> para el
    /// artículo en el almacén del movimiento; NULL si no hay costo positivo.
    /// </summary>
    /// <remarks>
    /// <paramref name="columnaCosto"/> es la columna del método actual; se construye con
    /// <c>MetodoCosteoHelper.ColumnaCosto</c>, nunca viene de entrada de usuario.
    /// </remarks>
    internal static string CostoDelAlmacen(string columnaCosto, string exprArticulo, string exprAlmacen)
    {
        // The CASE drops zero, negative and NULL costs before MAX, so a missing positive cost
        // yields NULL rather than 0.
        return $"(SELECT MAX(CASE WHEN ISNULL(ex.{columnaCosto},0) > 0 THEN ex.{columnaCosto} END) " +
               $"FROM dbo.Existencias ex WHERE ex.IdArticulo = {exprArticulo} AND ex.IdAlmacen = {exprAlmacen})";
    }

    /// <summary>
    /// LEFT JOIN con el costo actual de <c>Existencias</c> agrupado por artículo y almacén:
    /// el mayor CostoUltimo positivo y el mayor CostoPromedio positivo. Una columna que no
    /// se pide se devuelve como NULL.
    /// </summary>
    internal static string JoinCostoDeHoy(string aliasMovimiento, string alias, bool conUltimo, bool conPromedio)
    {
        // A column that is not requested is typed DECIMAL(18,4), so both branches expose the same
        // column shape to the outer query.
        var ult = conUltimo ? "MAX(CASE WHEN ISNULL(CostoUltimo,0) > 0 THEN CostoUltimo END)" : "CAST(NULL AS DECIMAL(18,4))";
        var prom = conPromedio ? "MAX(CASE WHEN ISNULL(CostoPromedio,0) > 0 THEN CostoPromedio END)" : "CAST(NULL AS DECIMAL(18,4))";

        // The join keys are the movement's id_articulo and id_almacen columns, so aliasMovimiento
        // must point to a source that has those columns.
        return $"LEFT JOIN (SELECT IdArticulo, IdAlmacen, {ult} AS CostoUltimo, {prom} AS CostoPromedio " +
               $"FROM dbo.Existencias GROUP BY IdArticulo, IdAlmacen) {alias} " +
               $"ON {alias}.IdArticulo = {aliasMovimiento}.id_articulo AND {alias}.IdAlmacen = {aliasMovimiento}.id_almacen";
    }
}
