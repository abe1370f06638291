namespace IxriZo.Consultas;

/// <summary>
/// Reparte la cantidad devuelta de un movimiento entre los renglones de su venta que tienen el
/// mismo artículo, en proporción a la cantidad de cada renglón.
///
/// factor = MIN(1, cantidad_del_movimiento ÷ cantidad_total_del_artículo_en_la_venta), en [0..1];
/// 0 si la venta no tiene cantidad de ese artículo.
/// </summary>
public static class DevolucionRenglonSql
{
    // OUTER APPLY que suma la cantidad y cuenta los renglones de la venta para el artículo
    // del movimiento.
    public static string Apply(string aliasMov = "md", string alias = "tkd",
        string tabla = "dbo.DetalleVentas",
        string colVenta = "IdVenta", string colArticulo = "IdArticulo", string colCantidad = "Cantidad") =>
        $@"OUTER APPLY (
              SELECT CAST(SUM(ISNULL(x.[{colCantidad}], 0)) AS decimal(18,4)) AS Cantidad,
                     COUNT(*) AS Renglones
                FROM {tabla} x
               WHERE x.[{colVenta}] = {aliasMov}.id_documento
                 AND x.[{colArticulo}] = {aliasMov}.id_articulo
          ) {alias}";

    // El factor por sí solo, limitado a 1; 0 si la venta no suma cantidad del artículo.
    public static string Factor(string aliasMov = "md", string alias = "tkd") =>
        $"(CASE WHEN ISNULL({alias}.Cantidad, 0) > 0\r\n" +
        $"                     THEN CASE WHEN ISNULL({aliasMov}.cantidad, 0) > {alias}.Cantidad THEN 1\r\n" +
        $"                               ELSE ISNULL({aliasMov}.cantidad, 0) / {alias}.Cantidad END\r\n" +
        $"                     ELSE 0 END)";

    // Parte de la devolución que va al renglón del detalle: proporcional a su cantidad, o
    // repartida por igual entre los renglones si la venta no suma cantidad.
    public static string Cantidad(string aliasDetalle, string aliasMov = "md", string alias = "tkd", string colCantidad = "Cantidad") =>
        $"(CASE WHEN ISNULL({alias}.Cantidad, 0) > 0\r\n" +
        $"                     THEN ISNULL({aliasMov}.cantidad, 0) * ISNULL({aliasDetalle}.[{colCantidad}], 0) / {alias}.Cantidad\r\n" +
        $"                     ELSE CAST(ISNULL({aliasMov}.cantidad, 0) AS decimal(18,4)) / NULLIF({alias}.Renglones, 0) END)";
}
