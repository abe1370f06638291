/*
 * Produces the production dashboard for orders finished within a date range: one row of totals,
 * the waste broken down by cause, and the top products. Every query takes its period condition
 * from ProduccionPeriodoSql.TerminadasEnPeriodo and binds its parameters with
 * ProduccionPeriodoSql.Parametros. Each query also appends candadoTienda as raw SQL right after
 * that condition, so the caller must pass an empty string or a fragment that continues the WHERE
 * clause. Cost figures are read only when verCostos is true.
 */
using System;
using System.Data;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Tablero de producción · Llave 8: KPIs + desglose por causa + top de productos.
    /// Todas las consultas usan el MISMO criterio de período y el MISMO candado por tienda.
    /// </summary>
    public static class ProduccionDashboardService
    {
        /// <summary>
        /// Reports whether dbo.&lt;tabla&gt; has the column. COL_LENGTH yields NULL when either the
        /// table or the column is absent.
        /// </summary>
        private static bool Col(SqlConnection cnn, string tabla, string col)
        {
            using var q = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            q.Parameters.AddWithValue("@t", "dbo." + tabla);
            q.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(q.ExecuteScalar() ?? 0) == 1;
        }

        public sealed class Kpis
        {
            public int OrdenesTerminadas { get; set; }
            public int TerminadasSinFecha { get; set; }
            public decimal UnidadesProducidas { get; set; }
            public decimal CostoMaterial { get; set; }
            public decimal CostoMO { get; set; }
            public decimal CostoIndirecto { get; set; }
            public decimal CostoTotal { get; set; }
            public decimal MermaPct { get; set; }
            public decimal CostoUnitarioProm { get; set; }
        }

        /// <summary>
        /// Los costos se suman sobre las órdenes terminadas en el período; el costo unitario
        /// promedio es el costo total entre las unidades producidas.
        /// </summary>
        public static Kpis ObtenerKpis(DateTime desde, DateTime hasta, string candadoTienda, bool verCostos)
        {
            var k = new Kpis();
            // Without cost permission, the four cost columns become zero literals of the same
            // type, so the reader below works unchanged. Both variants end in a comma because
            // Planeada follows.
            var selCosto = verCostos
                ? @"ISNULL(SUM(ISNULL(o.CostoMaterialReal,0)),0) AS Mat,
    ISNULL(SUM(ISNULL(o.CostoMOReal,0)),0) AS MO,
    ISNULL(SUM(ISNULL(o.CostoIndirectoReal,0)),0) AS Ind,
    ISNULL(SUM(ISNULL(o.CostoTotalReal,0)),0) AS Total,"
                : "CAST(0 AS DECIMAL(18,4)) AS Mat, CAST(0 AS DECIMAL(18,4)) AS MO, CAST(0 AS DECIMAL(18,4)) AS Ind, CAST(0 AS DECIMAL(18,4)) AS Total,";
            using (var c = SqlConnectionFactory.OpenNew(nameof(ObtenerKpis)))
            using (var cmd = new SqlCommand($@"
SELECT
    COUNT(*) AS Ordenes,
    ISNULL(SUM(ISNULL(o.CantidadProducida,0)),0) AS Unidades,
    {selCosto}
    ISNULL(SUM(ISNULL(o.CantidadPlaneada,0)),0) AS Planeada
FROM dbo.OrdenesProduccion o
WHERE {ProduccionPeriodoSql.TerminadasEnPeriodo("o")}{candadoTienda}", c))
            {
                ProduccionPeriodoSql.Parametros(cmd, desde, hasta);
                using (var dr = cmd.ExecuteReader())
                {
                    // An aggregate without GROUP BY always yields one row, so when no orders
                    // match, the count and sums come back as 0.
                    if (dr.Read())
                    {
                        k.OrdenesTerminadas = Convert.ToInt32(dr["Ordenes"]);
                        k.UnidadesProducidas = Convert.ToDecimal(dr["Unidades"]);
                        k.CostoMaterial = Convert.ToDecimal(dr["Mat"]);
                        k.CostoMO = Convert.ToDecimal(dr["MO"]);
                        k.CostoIndirecto = Convert.ToDecimal(dr["Ind"]);
                        k.CostoTotal = Convert.ToDecimal(dr["Total"]);
                        var plan = Convert.ToDecimal(dr["Planeada"]);
                        // Planned 200 and produced 180 gives (200 − 180) / 200 × 100 = 10.00.
                        // Producing more than planned gives a negative value, and no planned
                        // quantity gives 0.
                        k.MermaPct = plan > 0 ? Math.Round((plan - k.UnidadesProducidas) / plan * 100m, 2) : 0m;
                        // A total cost of 1500 over 120 units gives 12.5000. When verCostos is
                        // false the total is 0, so this is 0 as well.
                        k.CostoUnitarioProm = k.UnidadesProducidas > 0
                            ? Math.Round(k.CostoTotal / k.UnidadesProducidas, 4) : 0m;
                    }
                }
                // Órdenes terminadas sin fecha de fin: quedan fuera de estos KPIs.
                using (var q = new SqlCommand("SELECT COUNT(*) FROM dbo.OrdenesProduccion o WHERE " + ProduccionPeriodoSql.TerminadasSinFecha("o") + candadoTienda, c))
                    k.TerminadasSinFecha = Convert.ToInt32(q.ExecuteScalar() ?? 0);
            }
            return k;
        }

        /// <summary>Desglose de merma por causa (Llave 8): unidades y órdenes merma por motivo.</summary>
        public static DataTable MermaPorCausa(DateTime desde, DateTime hasta, string candadoTienda)
        {
            var dt = new DataTable();
            using var c = SqlConnectionFactory.OpenNew(nameof(MermaPorCausa));
            // When the cause column is absent, the method returns a DataTable with no columns and
            // no rows.
            if (!Col(c, "OrdenesProduccion", "IdCausaMerma")) return dt; // migración pendiente
            // Only orders with planned above produced are counted: planned 50 and produced 45 adds
            // 5 units under that order's cause. Orders without a matching cause are grouped as
            // "(sin clasificar)".
            using var cmd = new SqlCommand($@"
SELECT ISNULL(cm.Nombre, N'(sin clasificar)') AS Causa,
       COUNT(*) AS Ordenes,
       ISNULL(SUM(ISNULL(o.CantidadPlaneada,0) - ISNULL(o.CantidadProducida,0)),0) AS UnidadesMerma
FROM dbo.OrdenesProduccion o
LEFT JOIN dbo.CausasMerma cm ON cm.IdCausa = o.IdCausaMerma
WHERE {ProduccionPeriodoSql.TerminadasEnPeriodo("o")}
  AND ISNULL(o.CantidadPlaneada,0) - ISNULL(o.CantidadProducida,0) > 0{candadoTienda}
GROUP BY ISNULL(cm.Nombre, N'(sin clasificar)')
ORDER BY UnidadesMerma DESC", c);
            ProduccionPeriodoSql.Parametros(cmd, desde, hasta);
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>Top de productos terminados por unidades producidas (Llave 8).</summary>
        public static DataTable TopProductos(DateTime desde, DateTime hasta, string candadoTienda, bool verCostos, int top = 10)
        {
            var dt = new DataTable();
            var selCosto = verCostos ? ",\n       ISNULL(SUM(ISNULL(o.CostoTotalReal,0)),0) AS CostoTotal" : "";
            // With costs visible the ranking is by total cost; otherwise it is by units produced.
            var orden = verCostos ? "CostoTotal DESC" : "Unidades DESC";
            using (var c = SqlConnectionFactory.OpenNew(nameof(TopProductos)))
            using (var cmd = new SqlCommand($@"
SELECT TOP {top}
       ISNULL(NULLIF(a.Nombre,''), ISNULL(a.Descripcion, CAST(o.IdArticuloPT AS NVARCHAR))) AS Producto,
       COUNT(*) AS Ordenes,
       ISNULL(SUM(ISNULL(o.CantidadProducida,0)),0) AS Unidades{selCosto}
FROM dbo.OrdenesProduccion o
LEFT JOIN dbo.Articulos a ON a.IdArticulo = o.IdArticuloPT
WHERE {ProduccionPeriodoSql.TerminadasEnPeriodo("o")}{candadoTienda}
GROUP BY ISNULL(NULLIF(a.Nombre,''), ISNULL(a.Descripcion, CAST(o.IdArticuloPT AS NVARCHAR)))
ORDER BY {orden}", c))
            {
                ProduccionPeriodoSql.Parametros(cmd, desde, hasta);
                new SqlDataAdapter(cmd).Fill(dt);
            }
            return dt;
        }
    }
}
