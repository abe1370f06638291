using IxriZo.Core.Inventario;

namespace IxriZo.Consultas;

/// <summary>
/// Totales por tipo de movimiento desde <c>movimientos_inventario</c>: naturaleza y tipo se
/// derivan con <see cref="TipoMovimientoInventario"/>.
/// </summary>
public static class TotalesTipoMovimientoSql
{
    /// <param name="colOrigen">Columna con Codigo del tipo (o NULL si no hay).</param>
    /// <param name="filtroExtra">AND adicional a la cláusula WHERE por fecha (tienda, por ejemplo).</param>
    public static string Construir(string colOrigen, string filtroExtra) => $@"
SELECT {TipoMovimientoInventario.ExpresionNaturalezaSql("m.tipo_movimiento", colOrigen)}                                        AS Naturaleza,
       {TipoMovimientoInventario.ExpresionNombreSql("m.tipo_movimiento", colOrigen)}                                       AS TipoMovimiento,
       COUNT(*)                                         AS Movimientos,
       COUNT(DISTINCT m.id_articulo)                    AS Articulos,
       COUNT(DISTINCT m.id_documento)                   AS Documentos,
       CAST(SUM(ISNULL(m.cantidad,0)) AS decimal(18,4)) AS Unidades
  FROM dbo.movimientos_inventario m
 WHERE CAST(m.fecha AS date) BETWEEN @desde AND @hasta{filtroExtra}
 GROUP BY {TipoMovimientoInventario.ExpresionNaturalezaSql("m.tipo_movimiento", colOrigen)}, {TipoMovimientoInventario.ExpresionNombreSql("m.tipo_movimiento", colOrigen)}
 ORDER BY Naturaleza, Unidades DESC";
}
