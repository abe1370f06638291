/*
 * Builds a per-store sales summary for a date range from dbo.Ventas, skipping cancelled sales and
 * adding up totals and positive pending balances, with the largest total first. Before the main
 * query, a separate connection checks whether dbo.Tiendas exists, and the store name is joined in
 * only if it does. Errors are logged rather than thrown, so the caller always gets a table back,
 * which may be empty.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    // Servicio MULTISUCURSAL: agregados que consolidan la operación de
    // VARIAS TIENDAS.
    public static class MultisucursalService
    {
        /// <summary>
        /// Ventas consolidadas por tienda en un rango de fechas: una fila
        /// por IdTienda.
        /// </summary>
        public static DataTable ConsolidadoPorTienda(DateTime desde, DateTime hasta)
        {
            var dt = new DataTable("ConsolidadoTiendas");
            try
            {
                // En instalaciones previas al módulo final puede no existir
                // dbo.Tiendas: se degrada a un nombre vacío en vez de romper
                // toda la consulta.
                bool tablaTiendas = TablaExiste("Tiendas");
                string join = tablaTiendas ? "LEFT JOIN dbo.Tiendas t ON t.IdTienda = v.IdTienda" : "";
                string colNombre = tablaTiendas ? "ISNULL(t.Nombre, '')" : "''";
                // t.Nombre is selected without an aggregate, so it must also be grouped; without
                // the join, grouping is by IdTienda alone.
                string grupo = tablaTiendas ? "v.IdTienda, t.Nombre" : "v.IdTienda";
                // Both bounds are cut to whole days and v.Fecha is cast to DATE, so a sale at
                // 18:30 on the last day is still counted.
                string sql = $@"
                    SELECT v.IdTienda,
                           {colNombre} AS Tienda,
                           COUNT(*) AS NumVentas,
                           ISNULL(SUM(v.Total), 0) AS TotalVentas,
                           ISNULL(SUM(CASE WHEN ISNULL(v.SaldoPendiente, 0) > 0
                                           THEN v.SaldoPendiente ELSE 0 END), 0) AS SaldoCredito
                    FROM dbo.Ventas v
                    {join}
                    WHERE ISNULL(v.Cancelada, 0) = 0
                      AND CAST(v.Fecha AS DATE) BETWEEN @desde AND @hasta
                    GROUP BY {grupo}
                    ORDER BY TotalVentas DESC";
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@desde", desde.Date);
                cmd.Parameters.AddWithValue("@hasta", hasta.Date);
                new SqlDataAdapter(cmd).Fill(dt);
            }
            catch (Exception ex)
            {
                AppLogger.Error("MultisucursalService.ConsolidadoPorTienda", ex);
            }
            // After a failure this table can be empty, which looks the same to the caller as a
            // range with no sales.
            return dt;
        }

        private static bool TablaExiste(string tabla)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                // The check returns 1 only when OBJECT_ID finds a user table ('U'), so a view with
                // that name counts as missing.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch
            {
                // Any failure here is treated as a missing table, so the main query runs without
                // store names instead of failing.
                return false;
            }
        }
    }
}
