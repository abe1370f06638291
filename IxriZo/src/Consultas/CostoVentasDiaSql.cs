using IxriZo.Consultas.Estadisticas;
using IxriZo.Core.Inventario;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>
/// Construye el SQL de ventas por día: notas, piezas, venta, impuestos, devoluciones, costo,
/// utilidad, margen sobre venta y sobre costo, y ticket promedio. El costo de la venta sale del
/// plan de <see cref="CostoVentaSql"/>; las devoluciones se toman de movimientos_inventario
/// cuando existe.
/// </summary>
public static class CostoVentasDiaSql
{
    public sealed class Opciones
    {
        /// <summary>
        /// When set, dv.Total is used and Cantidad × PrecioUnitario is the fallback for rows where
        /// it is null.
        /// </summary>
        public bool TieneTotalLinea { get; init; }
        /// <summary>
        /// If both IVA and IEPS exist, only IVA is counted as tax, for sales and for returns.
        /// </summary>
        public bool TieneIva { get; init; }
        public bool TieneIeps { get; init; }

        /// <summary>Toma el costo promedio vigente de Existencias.</summary>
        public bool UsarExistencias { get; init; }
        /// <summary>
        /// Only matters when UsarExistencias is on and Almacenes is not empty.
        /// </summary>
        public bool ExistenciasPorAlmacen { get; init; }

        /// <summary>Columna de costo del artículo como respaldo. null = no hay.</summary>
        public string? ColCostoArticulo { get; init; }

        /// <summary>Hay tabla movimientos_inventario para filtrar por almacén y tomar devoluciones.</summary>
        public bool TieneMovInv { get; init; }

        /// <summary>Filtro opcional por almacén (enruta tanto ventas como existencias).</summary>
        public IReadOnlyList<int> Almacenes { get; init; } = Array.Empty<int>();

        /// <summary>Filtro de fechas y cancelados, ya construido por el SP que lo usa.</summary>
        public string Filtro { get; init; } = "";

        /// <summary>
        /// Igual que <see cref="Filtro"/>, pero para las DEVOLUCIONES.
        /// </summary>
        public string FiltroDevoluciones { get; init; } = "";

        /// <summary>Expresión del costo unitario de un renglón devuelto.</summary>
        public string CostoUnitarioDevolucion { get; init; } = "0";
    }

    /// <summary>
    /// El "costo de hoy" de un renglón: el promedio ponderado de Existencias y, cuando no hay
    /// existencias, el costo del artículo.
    /// </summary>
    public static string CostoDeHoy(Opciones o)
    {
        // The expression refers to the aliases a (Articulos) and ec (Existencias subquery). It is
        // only valid inside the query Construir builds, and ec exists there only with
        // UsarExistencias. Example: with ColCostoArticulo "Costo" it gives
        // ISNULL(ec.CostoPromedio, ISNULL(a.[Costo], 0)).
        string general = o.ColCostoArticulo != null
            ? "ISNULL(a.[" + o.ColCostoArticulo + "], 0)"
            : "0";
        return o.UsarExistencias ? "ISNULL(ec.CostoPromedio, " + general + ")" : general;
    }

    public static string Construir(Opciones o, CostoVentaSql.Plan plan)
    {
        if (o == null) throw new ArgumentNullException(nameof(o));
        if (plan == null) throw new ArgumentNullException(nameof(plan));

        // Filtro is pasted directly after WHERE 1=1, so it must be empty or begin with AND.
        string filtro = o.Filtro ?? "";
        // A null or empty Almacenes list means no warehouse filter anywhere in the query.
        bool filtrado = o.Almacenes != null && o.Almacenes.Count > 0;
        // The ids become an IN literal. Example: [1, 3] gives "1,3".
        string lista = filtrado ? string.Join(",", o.Almacenes) : "";
        // Sales are limited by warehouse only through movimientos_inventario. A sale line stays if
        // a movement for the same sale and article, with an origin containing "Venta", is in one
        // of the listed warehouses. Without that table, Almacenes does not restrict sales rows.
        if (filtrado && o.TieneMovInv)
            filtro = filtro + " AND EXISTS (SELECT 1 FROM dbo.movimientos_inventario mi2 "
                   + "WHERE mi2.id_documento = v.IdVenta AND mi2.id_articulo = dv.IdArticulo "
                   + "AND mi2.origen_documento LIKE '%Venta%' AND mi2.id_almacen IN (" + lista + "))";

        string totalLinea = o.TieneTotalLinea
            ? "ISNULL(dv.Total, ISNULL(dv.Cantidad,0) * ISNULL(dv.PrecioUnitario,0))"
            : "ISNULL(dv.Cantidad,0) * ISNULL(dv.PrecioUnitario,0)";
        string impuesto = o.TieneIva ? "ISNULL(dv.IVA,0)" : (o.TieneIeps ? "ISNULL(dv.IEPS,0)" : "0");

        string joinEx = "";
        if (o.UsarExistencias)
        {
            // The stock cost is restricted to the chosen warehouses only when
            // ExistenciasPorAlmacen is set; otherwise all warehouses are averaged.
            string filtroEx = (filtrado && o.ExistenciasPorAlmacen) ? "WHERE e.IdAlmacen IN (" + lista + ")" : "";
            // Averages CostoPromedio weighted by positive stock only, and falls back to
            // MAX(CostoPromedio) when no warehouse has stock. Example: 10 units at 5 and 30 at 7
            // give (50 + 210) / 40 = 6.5, and a row with -4 units is ignored.
            joinEx = "\r\n    LEFT JOIN (\r\n" +
                     "        SELECT e.IdArticulo,\r\n" +
                     "               CASE WHEN SUM(CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END) > 0\r\n" +
                     "                    THEN SUM(e.CostoPromedio * CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END)\r\n" +
                     "                         / SUM(CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END)\r\n" +
                     "                    ELSE MAX(e.CostoPromedio) END AS CostoPromedio\r\n" +
                     "        FROM dbo.Existencias e\r\n" +
                     "        " + filtroEx + "\r\n" +
                     "        GROUP BY e.IdArticulo\r\n" +
                     "    ) ec ON ec.IdArticulo = dv.IdArticulo";
        }

        // The plan's expression is a per-unit cost. It is wrapped in parentheses so its COALESCE
        // stays whole when multiplied by the quantity.
        string costoUnit = "(" + plan.CostoUnitario + ") * ISNULL(dv.Cantidad,0)";

        string joinDev = "";
        if (o.TieneMovInv)
        {
            // FiltroDevoluciones is appended after the Devolucion condition, so like Filtro it
            // must be empty or begin with AND.
            string filtroDev = o.FiltroDevoluciones ?? "";
            // Returns are filtered on the warehouse of the return movement itself.
            if (filtrado) filtroDev = filtroDev + " AND md.id_almacen IN (" + lista + ")";

            string totalLineaDev = o.TieneTotalLinea
                ? "ISNULL(dvd.Total, ISNULL(dvd.Cantidad,0) * ISNULL(dvd.PrecioUnitario,0))"
                : "ISNULL(dvd.Cantidad,0) * ISNULL(dvd.PrecioUnitario,0)";
            // A returned amount is the line total minus its tax, which keeps it comparable with
            // VentaSinImpuestos in the outer select.
            string impuestoDev = o.TieneIva ? " - ISNULL(dvd.IVA,0)" : (o.TieneIeps ? " - ISNULL(dvd.IEPS,0)" : "");
            // Both fragments use the alias tkd, which only exists through the
            // DevolucionRenglonSql.Apply clause added to the FROM below.
            string factorDev   = DevolucionRenglonSql.Factor("md", "tkd");
            string cantDev     = DevolucionRenglonSql.Cantidad("dvd", "md", "tkd", "Cantidad");
            // The FULL JOIN keeps days with returns but no sales, which is why the outer select
            // takes ISNULL(X.Fecha, D.Fecha) and wraps every X column in ISNULL.
            joinDev =
                $"\r\n    FULL JOIN (\r\n" +
                "        SELECT CAST(md.fecha AS date) AS Fecha,\r\n" +
                $"               CAST(SUM(({totalLineaDev}{impuestoDev}) * ({factorDev})) AS decimal(18,2))                 AS Devuelto,\r\n" +
                $"               CAST(SUM(({o.CostoUnitarioDevolucion}) * {cantDev}) AS decimal(18,2))              AS CostoDev\r\n" +
                "          FROM dbo.movimientos_inventario md\r\n" +
                "          JOIN dbo.Ventas v ON v.IdVenta = md.id_documento\r\n" +
                "          JOIN dbo.DetalleVentas dvd ON dvd.IdVenta = md.id_documento\r\n" +
                "                                    AND dvd.IdArticulo = md.id_articulo\r\n" +
                "          LEFT JOIN dbo.Articulos a ON a.IdArticulo = dvd.IdArticulo\r\n" +
                "          " + DevolucionRenglonSql.Apply("md", "tkd", "dbo.DetalleVentas", "IdVenta", "IdArticulo", "Cantidad") + "\r\n" +
                "         WHERE md.tipo_movimiento = 'D'\r\n" +
                "           AND ISNULL(md.origen_documento,'') = 'Devolucion'" + filtroDev + "\r\n" +
                "         GROUP BY CAST(md.fecha AS date)\r\n" +
                "    ) D ON D.Fecha = X.Fecha";
        }
        else
        {
            // Sin puente movimientos_inventario no hay forma de aislar las devoluciones por artículo
            // sin tocar almacenes, así que el valor se deja en 0 y la columna sigue existiendo.
            joinDev = "\r\n    LEFT JOIN (\r\n        SELECT CAST(NULL AS date) AS Fecha,\r\n               CAST(NULL AS decimal(18,2)) AS Devuelto,\r\n               CAST(NULL AS decimal(18,2)) AS CostoDev\r\n         WHERE 1 = 0\r\n    ) D ON D.Fecha = X.Fecha";
        }

        // Net sales are Venta − Impuestos − Devuelto, and cost is Costo − CostoDev. Both margins
        // return 0 when their divisor is 0. Example: Venta 1160, Impuestos 160, Devuelto 100,
        // Costo 600, CostoDev 60 give VentaNeta 900, Costo 540 and Utilidad 360. That makes
        // MargenPct 40.00 and UtilidadCostoPct 66.67. TicketPromedio divides gross Venta, taxes
        // included, by NumNotas.
        return $@"
SELECT ISNULL(X.Fecha, D.Fecha)                                       AS Fecha,
       ISNULL(X.NumNotas, 0)                                          AS NumNotas,
       ISNULL(X.Piezas, CAST(0 AS decimal(18,3)))                     AS Piezas,
       ISNULL(X.Venta, CAST(0 AS decimal(18,2)))                      AS Venta,
       ISNULL(X.Impuestos, CAST(0 AS decimal(18,2)))                  AS Impuestos,
       CAST(ISNULL(X.Venta,0) - ISNULL(X.Impuestos,0) AS decimal(18,2))                AS VentaSinImpuestos,
       ISNULL(D.Devuelto, CAST(0 AS decimal(18,2)))                   AS Devuelto,
       CAST(ISNULL(X.Venta,0) - ISNULL(X.Impuestos,0) - ISNULL(D.Devuelto,0) AS decimal(18,2)) AS VentaNeta,
       CAST(ISNULL(X.Costo,0) - ISNULL(D.CostoDev,0) AS decimal(18,2))                 AS Costo,
       CAST(ISNULL(X.Venta,0) - ISNULL(X.Impuestos,0) - ISNULL(D.Devuelto,0)
            - (ISNULL(X.Costo,0) - ISNULL(D.CostoDev,0)) AS decimal(18,2))             AS Utilidad,
       CASE WHEN (ISNULL(X.Venta,0) - ISNULL(X.Impuestos,0) - ISNULL(D.Devuelto,0)) <> 0
            THEN ROUND((ISNULL(X.Venta,0) - ISNULL(X.Impuestos,0) - ISNULL(D.Devuelto,0)
                        - (ISNULL(X.Costo,0) - ISNULL(D.CostoDev,0))) * 100.0
                       / CAST(ISNULL(X.Venta,0) - ISNULL(X.Impuestos,0) - ISNULL(D.Devuelto,0) AS FLOAT), 2)
            ELSE 0 END                                                AS MargenPct,
       -- La misma utilidad medida sobre el COSTO (Mark Up): el método de utilidad de la empresa decide cuál de las dos
       -- columnas va primero (MetodoUtilidadColumnas); ninguna cambia de cuenta.
       CASE WHEN (ISNULL(X.Costo,0) - ISNULL(D.CostoDev,0)) <> 0
            THEN ROUND((ISNULL(X.Venta,0) - ISNULL(X.Impuestos,0) - ISNULL(D.Devuelto,0)
                        - (ISNULL(X.Costo,0) - ISNULL(D.CostoDev,0))) * 100.0
                       / CAST(ISNULL(X.Costo,0) - ISNULL(D.CostoDev,0) AS FLOAT), 2)
            ELSE 0 END                                                AS UtilidadCostoPct,
       CAST(CASE WHEN ISNULL(X.NumNotas,0) > 0 THEN X.Venta / X.NumNotas
                 ELSE 0 END AS decimal(18,2))                         AS TicketPromedio,
       ISNULL(X.RenglonesConCostoDeHoy, 0)                            AS RenglonesConCostoDeHoy
FROM (
    SELECT CAST(v.Fecha AS date)                                      AS Fecha,
           COUNT(DISTINCT v.IdVenta)                                  AS NumNotas,
           CAST(SUM(ISNULL(dv.Cantidad,0)) AS decimal(18,3))          AS Piezas,
           CAST(SUM({totalLinea}) AS decimal(18,2))                        AS Venta,
           CAST(SUM({impuesto}) AS decimal(18,2))                          AS Impuestos,
           CAST(SUM({costoUnit}) AS decimal(18,2))                   AS Costo,
           {plan.RenglonesConCostoDeHoy}                              AS RenglonesConCostoDeHoy
      FROM dbo.DetalleVentas dv
      JOIN dbo.Ventas    v ON v.IdVenta    = dv.IdVenta
      LEFT JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo{joinEx}
     WHERE 1=1{filtro}
     GROUP BY CAST(v.Fecha AS date)
) X{joinDev}
ORDER BY Fecha";
    }
}
