/*
 * Builds the SQL text for a stock-by-warehouse report that adapts to the schema found at run time.
 * Construir probes the dbo schema on the given connection through Col and Tabla. It then assembles
 * SELECT, FROM, WHERE and ORDER BY pieces so that a missing table or column becomes a typed NULL
 * column and a skipped join. Cost columns and the costing join come from CosteoService only when
 * costs are included. The report query is returned, not run, and the caller must supply @IdTienda,
 * @IdAlmacen, @IdCategoria, @IdFamilia, @IdSubfamilia and @Tipo.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data.Common;
using System.Text;

namespace IxriZo.Consultas
{
    public static class ExistenciasConsultaSql
    {
        public static string Construir(SqlConnection cnn)
        {
            // Cost visibility is taken from CostosVisibles.Permitido() when the caller does not
            // choose it.
            return Construir(cnn, IxriZo.Inventario.CostosVisibles.Permitido());
        }
        public static string Construir(SqlConnection cnn, bool incluirCosto)
        {
            // Each probe is a separate query on cnn. Any failure, such as an unopened connection,
            // reads as "absent", so the query falls back to its minimal form.
            bool artTipo = Col(cnn, "Articulos", "Tipo");
            bool artCat = Col(cnn, "Articulos", "IdCategoria");
            bool artFam = Col(cnn, "Articulos", "IdFamilia");
            bool artSub = Col(cnn, "Articulos", "IdSubfamilia");
            bool almTabla = Tabla(cnn, "Almacenes");
            // The && short-circuits, so a dependent object is probed only when the column needed
            // to join it exists. For example, Categorias is checked only if Articulos.IdCategoria
            // exists.
            bool almTienda = almTabla && Col(cnn, "Almacenes", "IdTienda");
            bool tiendasTabla = Tabla(cnn, "Tiendas");
            bool catTabla = artCat && Tabla(cnn, "Categorias");
            bool famTabla = artFam && Tabla(cnn, "Familias");
            bool subTabla = artSub && Tabla(cnn, "Subfamilias");

            var expr = IxriZo.Inventario.CosteoService.ExprCostoUnitario(cnn, aliasE: "e", aliasA: "a");
            var joinCosto = incluirCosto ? IxriZo.Inventario.CosteoService.JoinCosteo(cnn, "e") : "";
            var select = new StringBuilder();
            select.Append("SELECT ");
            // Fallbacks keep the same column names and types, so callers get the same column set
            // whatever the schema.
            select.Append(almTabla ? "alm.Clave AS [Almacen], alm.Nombre AS [Nombre Almacen], "
                : "CAST(e.IdAlmacen AS NVARCHAR(20)) AS [Almacen], CAST(NULL AS NVARCHAR(100)) AS [Nombre Almacen], ");
            select.Append(almTienda && tiendasTabla
                ? "ti.Clave AS [Tienda], ti.Nombre AS [Nombre Tienda], "
                : "CAST(NULL AS NVARCHAR(50)) AS [Tienda], CAST(NULL AS NVARCHAR(100)) AS [Nombre Tienda], ");
            select.Append("a.Clave AS [Articulo Clave], a.Nombre AS [Articulo], ");
            select.Append(artTipo ? "a.Tipo AS [Tipo], " : "CAST(NULL AS NVARCHAR(50)) AS [Tipo], ");
            select.Append(catTabla ? "cat.Nombre AS [Categoria], " : "CAST(NULL AS NVARCHAR(100)) AS [Categoria], ");
            select.Append(famTabla ? "fam.Nombre AS [Familia], " : "CAST(NULL AS NVARCHAR(100)) AS [Familia], ");
            select.Append(subTabla ? "sub.Nombre AS [Subfamilia], " : "CAST(NULL AS NVARCHAR(100)) AS [Subfamilia], ");
            if (incluirCosto)
            {
                select.Append("ISNULL(e.Existencia,0) AS [Existencia], ");
                // Valor is stock times unit cost, cast to two decimals. For example, 3 × 12.3456 =
                // 37.0368 becomes 37.04.
                select.Append($"CAST({expr} AS DECIMAL(18,4)) AS [Costo], ");
                select.Append($"CAST(ISNULL(e.Existencia,0) * {expr} AS DECIMAL(18,2)) AS [Valor] ");
            }
            else
            {
                // Visibilidad: sin columnas de costo/valor (ni CAST, ni columna vacía).
                select.Append("ISNULL(e.Existencia,0) AS [Existencia] ");
            }

            var from = new StringBuilder();
            // The INNER JOIN drops stock rows without a matching article. The lookups below are
            // LEFT JOINs, so a missing warehouse or category leaves NULLs instead of removing the
            // row.
            from.Append(" FROM dbo.Existencias e INNER JOIN dbo.Articulos a ON a.IdArticulo = e.IdArticulo");
            if (almTabla) from.Append(" LEFT JOIN dbo.Almacenes alm ON alm.IdAlmacen = e.IdAlmacen");
            // Tiendas joins through alm, which is present because almTienda implies almTabla.
            if (almTienda && tiendasTabla) from.Append(" LEFT JOIN dbo.Tiendas ti ON ti.IdTienda = alm.IdTienda");
            if (catTabla) from.Append(" LEFT JOIN dbo.Categorias cat ON cat.IdCategoria = a.IdCategoria");
            if (famTabla) from.Append(" LEFT JOIN dbo.Familias fam ON fam.IdFamilia = a.IdFamilia");
            if (subTabla) from.Append(" LEFT JOIN dbo.Subfamilias sub ON sub.IdSubfamilia = a.IdSubfamilia");
            from.Append(joinCosto);

            // "1=1" lets every condition start with AND. Each fallback condition is always true
            // but still mentions its parameter, so the same parameter set works for every schema.
            var where = new StringBuilder(" WHERE 1=1");
            where.Append(almTienda
                ? " AND (@IdTienda IS NULL OR alm.IdTienda = @IdTienda)"
                : " AND (@IdTienda IS NULL OR @IdTienda IS NOT NULL)");
            where.Append(" AND (@IdAlmacen IS NULL OR e.IdAlmacen = @IdAlmacen)");
            where.Append(artCat ? " AND (@IdCategoria IS NULL OR a.IdCategoria = @IdCategoria)"
                : " AND (@IdCategoria IS NULL OR @IdCategoria IS NOT NULL)");
            where.Append(artFam ? " AND (@IdFamilia IS NULL OR a.IdFamilia = @IdFamilia)"
                : " AND (@IdFamilia IS NULL OR @IdFamilia IS NOT NULL)");
            where.Append(artSub ? " AND (@IdSubfamilia IS NULL OR a.IdSubfamilia = @IdSubfamilia)"
                : " AND (@IdSubfamilia IS NULL OR @IdSubfamilia IS NOT NULL)");
            where.Append(artTipo ? " AND (@Tipo IS NULL OR a.Tipo = @Tipo)"
                : " AND (@Tipo IS NULL OR @Tipo IS NOT NULL)");
            // Candado multi-almacén centralizado.
            where.Append(ReporteFiltros.FiltroAlmacenCandado("e.IdAlmacen"));

            // Without Almacenes, rows are ordered by the raw warehouse id instead of its Clave.
            var order = almTabla ? " ORDER BY alm.Clave, a.Clave" : " ORDER BY e.IdAlmacen, a.Clave";
            return select + from.ToString() + where + order;
        }

        private static bool Col(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                // COL_LENGTH yields NULL when either the table or the column is missing. The table
                // name is always qualified with dbo.
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        private static bool Tabla(SqlConnection cnn, string tabla)
        {
            try
            {
                // The 'U' type matches only user tables, so a view with the same name counts as
                // absent.
                using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }
    }
}
