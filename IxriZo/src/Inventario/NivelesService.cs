/*
 * Reads and writes stock minimum/maximum levels. The read methods probe table and column names at
 * run time and build SQL text from what exists. On error they log and return an empty or partial
 * list or table instead of throwing. ObtenerArticulosConVentas lists articles sold in the last 90
 * days with their stock, levels and lead time. Aplicar writes a batch of min/max pairs in a single
 * transaction and reports either the affected-row count or an error message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Cálculo y aplicación masiva de mín/máx para Stock Planner V2.
    /// La aplicación masiva se hace con UPDATE por lote dentro de una sola transacción
    /// (sin OUTPUT, compatible con SQL Server 2008 R2).
    /// </summary>
    public static class NivelesService
    {
        /// <summary>
        /// Uses Nombre, then Descripcion, then Nombre as the name column. Inactive stores are
        /// filtered only if Activo exists. On error the rows read so far are returned and the error
        /// is logged at debug level.
        /// </summary>
        public static List<(int Id, string Nombre)> ObtenerTiendas()
        {
            var lista = new List<(int, string)>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                var col = ColExiste(cnn, "Tiendas", "Nombre") ? "Nombre"
                          : ColExiste(cnn, "Tiendas", "Descripcion") ? "Descripcion" : "Nombre";
                var filtro = ColExiste(cnn, "Tiendas", "Activo") ? "WHERE ISNULL(Activo,1)=1" : "";
                // Only the fixed candidates above reach the brackets. ORDER BY 2 sorts by the name
                // column.
                using var cmd = new SqlCommand($"SELECT IdTienda, ISNULL([{col}],'') AS Nombre FROM dbo.Tiendas {filtro} ORDER BY 2", cnn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) lista.Add((Convert.ToInt32(rd["IdTienda"]), rd["Nombre"]?.ToString() ?? ""));
            }
            catch (Exception ex) { AppLogger.Debug("[NivelesService.ObtenerTiendas] " + ex.Message); }
            return lista;
        }

        public static DataTable ObtenerArticulosConVentas(int? idTienda = null, int? idAlmacen = null)
        {
            // Runs outside the try, so exceptions from the schema helper reach the caller. Query
            // errors return an empty or partially filled table.
            AlertasStockSchemaHelper.AsegurarEsquema();
            var tabla = new DataTable();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // Uses DetalleVentas, else detalle_ventas. Col returns the first candidate column
                // that exists, or the first candidate when none do.
                var tablaVD = TablaExiste(cnn, "DetalleVentas") ? "DetalleVentas" : "detalle_ventas";
                var colCant = Col(cnn, tablaVD, "Cantidad", "cantidad");
                var colArtVD = Col(cnn, tablaVD, "IdArticulo", "id_articulo", "articulo_id");
                var colVentaVD = Col(cnn, tablaVD, "IdVenta", "id_venta", "venta_id");

                // Missing columns become literal defaults: stock 0, min/max 0, lead time 7 and
                // active 1.
                var colEx = ColExiste(cnn, "Existencias", "Existencia") ? "ex.Existencia" : "0";
                var ex_min = ColExiste(cnn, "Articulos", "StockMinimo") ? "ISNULL(a.StockMinimo,0)" : "0";
                var ex_max = ColExiste(cnn, "Articulos", "StockMaximo") ? "ISNULL(a.StockMaximo,0)" : "0";
                var ex_lt = ColExiste(cnn, "Articulos", "LeadTime") ? "ISNULL(a.LeadTime,7)" : "7";
                var ex_act = ColExiste(cnn, "Articulos", "Activo") ? "ISNULL(a.Activo,1)" : "1";

                // Filtros opcionales por tienda (Ventas.IdTienda y/o Almacenes.IdTienda).
                bool tieneVentasTienda = ColExiste(cnn, "Ventas", "IdTienda");
                bool tieneAlmacenTienda = ColExiste(cnn, "Almacenes", "IdTienda");
                // The store filter applies to sales only if Ventas.IdTienda exists, and to stock
                // only if Almacenes.IdTienda exists.
                string filtroVentas = tieneVentasTienda
                    ? " AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)" : "";

                // Sums stock over all warehouses of the article unless @IdAlmacen is given.
                // Almacenes is joined only when the store filter needs it.
                string existenciaSub = $@"(SELECT ISNULL(SUM({colEx}),0) FROM dbo.Existencias ex {(tieneAlmacenTienda ? "LEFT JOIN dbo.Almacenes al ON al.IdAlmacen = ex.IdAlmacen" : "")}
                                      WHERE ex.IdArticulo = a.IdArticulo
                                        AND (@IdAlmacen IS NULL OR ex.IdAlmacen = @IdAlmacen){(tieneAlmacenTienda ? " AND (@IdTienda IS NULL OR al.IdTienda = @IdTienda)" : "")})";

                // ConsumoDiario divides the units sold by the whole 90-day window. For example,
                // 90 units sold in the window gives 1 per day, however the sales are spread.
                var sql = $@"
;WITH V AS (
    SELECT vd.[{colArtVD}] AS IdArticulo,
           SUM(vd.[{colCant}]) AS Vendido90,
           ISNULL(SUM(CAST(vd.[{colCant}] AS DECIMAL(18,4))) / 90.0, 0) AS ConsumoDiario,
           COUNT(DISTINCT CAST(v.Fecha AS DATE)) AS DiasConVenta
    FROM dbo.{tablaVD} vd
    INNER JOIN dbo.Ventas v ON vd.[{colVentaVD}] = v.IdVenta
    WHERE v.Fecha >= DATEADD(DAY,-90,{IxriZo.Configuracion.HorarioSistema.SqlAhora()}) AND ISNULL(v.Cancelada,0)=0{filtroVentas}
    GROUP BY vd.[{colArtVD}]
)
SELECT a.IdArticulo,
       ISNULL(a.Clave,'')  AS Clave,
       ISNULL(a.Nombre,'') AS Nombre,
       {existenciaSub}          AS Existencia,
       {ex_min}              AS StockMinimo,
       {ex_max}              AS StockMaximo,
       {ex_lt}             AS LeadTime,
       V.ConsumoDiario,
       V.Vendido90,
       V.DiasConVenta
FROM dbo.Articulos a
INNER JOIN V ON V.IdArticulo = a.IdArticulo
WHERE {ex_act} = 1 AND V.Vendido90 > 0
ORDER BY V.Vendido90 DESC";
                // The INNER JOIN with V drops articles with no sales in the window. Vendido90 > 0
                // also drops those whose net quantity is zero or negative.
                using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 120 };
                // A null id is sent as DBNull, so the "@X IS NULL OR" branches switch that filter
                // off.
                cmd.Parameters.AddWithValue("@IdTienda", (object?)idTienda ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IdAlmacen", (object?)idAlmacen ?? DBNull.Value);
                using var da = new SqlDataAdapter(cmd);
                da.Fill(tabla);
            }
            catch (Exception ex) { AppLogger.Warn("[NivelesService.Obtener] " + ex.Message); }
            return tabla;
        }

        /// <summary>UPDATE por lote en una sola transacción. SQL 2008 R2 compatible (no usa OUTPUT).</summary>
        public static (int Aplicados, string? Error) Aplicar(IEnumerable<(int IdArticulo, decimal Min, decimal Max)> cambios)
        {
            // Passing null makes each check open its own connection. If a column is missing, the
            // method returns (0, message) without touching data.
            if (!ColExiste(null, "Articulos", "StockMinimo") || !ColExiste(null, "Articulos", "StockMaximo"))
                return (0, "La tabla Articulos no tiene columnas StockMinimo/StockMaximo.");

            int total = 0;
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                foreach (var (id, min, max) in cambios)
                {
                    // Entries with a non-positive id or a negative value are skipped silently.
                    if (id <= 0 || min < 0 || max < 0) continue;
                    // A maximum below the minimum is raised to it. For example, min 10 and max 4
                    // store 10/10.
                    var maxSafe = max < min ? min : max;
                    using var cmd = new SqlCommand("UPDATE dbo.Articulos SET StockMinimo=@min, StockMaximo=@max WHERE IdArticulo=@id", cnn, trx);
                    cmd.Parameters.AddWithValue("@min", min);
                    cmd.Parameters.AddWithValue("@max", maxSafe);
                    cmd.Parameters.AddWithValue("@id", id);
                    // Counts affected rows, so ids not found add 0 and Aplicados can be less than
                    // the number of entries.
                    total += cmd.ExecuteNonQuery();
                }
                trx.Commit();
                return (total, null);
            }
            catch (Exception ex)
            {
                // Any failure undoes every update and returns 0 with the message. Errors from the
                // rollback itself are ignored.
                try { trx.Rollback(); } catch { }
                AppLogger.Error("[NivelesService.Aplicar]", ex);
                return (0, ex.Message);
            }
        }

        private static bool TablaExiste(SqlConnection cnn, string t)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@o", "dbo." + t);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// With a null cnn it opens and disposes its own connection. Any error returns false, so an
        /// unreachable database reads as a missing column.
        /// </summary>
        private static bool ColExiste(SqlConnection? cnn, string t, string col)
        {
            var owns = cnn == null;
            cnn ??= SqlConnectionFactory.OpenNew();
            try
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + t);
                cmd.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
            finally { if (owns) cnn.Dispose(); }
        }

        /// <summary>
        /// Falls back to the first candidate even if no candidate exists.
        /// </summary>
        private static string Col(SqlConnection cnn, string t, params string[] cands)
            => cands.FirstOrDefault(c => ColExiste(cnn, t, c)) ?? cands[0];
    }
}
