/*
 * Suggests finished-product production from stock levels and builds the purchase plan for its
 * inputs, reading stock, recipe and article data from SQL Server. SugerirProduccion reads stock,
 * minimum and maximum for eligible finished products in one warehouse and keeps those with a
 * positive suggestion. PlanCompras takes such suggestions and expands each through its active
 * recipe tree into required inputs. It sums those inputs per article, then reads stock, cost and
 * supplier for them in a second warehouse. Only inputs with a positive shortfall are returned,
 * ordered by name; the caller passes the first method's result into the second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Produccion;
using IxriZo.Helpers;

namespace IxriZo.Produccion
{
    /// <summary>Servicio 2B-2: MPS / MRP. Sugerencia de producción de PT por
    /// MÍNIMO/MÁXIMO de existencia y plan de compras de insumos. La lógica numérica
    /// es pura (Core, ProduccionCalculo); aquí solo se leen datos.</summary>
    public static class ProduccionMrpService
    {
        /// <summary>PT con fórmula activa cuya existencia cayó bajo su mínimo,
        /// con la cantidad sugerida para llegar al máximo.</summary>
        public static List<SugerenciaPT> SugerirProduccion(int idAlmacenPT)
        {
            var lista = new List<SugerenciaPT>();
            using (var cn = SqlConnectionFactory.OpenNew("SugerirProduccion", "C:\\ixrizo-inst\\IxriZo\\Produccion\\ProduccionMrpService.cs"))
            using (var cmd = new SqlCommand(@"
                SELECT a.IdArticulo, ISNULL(a.Clave,'') AS Clave,
                       ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS Nombre,
                       ISNULL(e.Existencia,0) AS Existencia,
                       ISNULL(e.ExistenciaMinima,0) AS Minimo,
                       ISNULL(e.ExistenciaMaxima,0) AS Maximo
                FROM dbo.Articulos a
                LEFT JOIN dbo.Existencias e ON e.IdArticulo = a.IdArticulo AND e.IdAlmacen = @alm
                WHERE ISNULL(a.Activo,1)=1 AND ISNULL(a.EsProductoTerminado,0)=1 AND ISNULL(a.EsCompuesto,0)=1
                  AND EXISTS (SELECT 1 FROM dbo.RecetasProduccion r WHERE r.IdArticuloPT=a.IdArticulo AND ISNULL(r.Activa,1)=1)
                ORDER BY a.Nombre", cn))
            {
                // The warehouse filter sits in the LEFT JOIN, so a product with no stock row there
                // still appears with existence, minimum and maximum all 0. A null Activo counts as
                // active, and only finished composite articles with at least one active recipe
                // qualify.
                cmd.Parameters.AddWithValue("@alm", idAlmacenPT);
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                    {
                        decimal existencia = Convert.ToDecimal(dr["Existencia"]);
                        decimal minimo = Convert.ToDecimal(dr["Minimo"]);
                        decimal maximo = Convert.ToDecimal(dr["Maximo"]);
                        // The min/max rule lives in ProduccionCalculo; zero or negative
                        // suggestions are dropped, so the list holds only products that need
                        // production.
                        decimal sugerido = ProduccionCalculo.SugerenciaReposicion(existencia, minimo, maximo);
                        if (sugerido <= 0) continue;
                        lista.Add(new SugerenciaPT
                        {
                            IdArticulo = Convert.ToInt32(dr["IdArticulo"]),
                            Clave = dr["Clave"]?.ToString() ?? "",
                            Nombre = dr["Nombre"]?.ToString() ?? "",
                            Existencia = existencia, Minimo = minimo, Maximo = maximo,
                            Sugerido = sugerido
                        });
                    }
                // Returning inside the using blocks still disposes the reader, command and
                // connection.
                return lista;
            }
        }

        /// <summary>Plan de compras agregado: explota (BOM multinivel) cada sugerencia,
        /// suma los insumos necesarios y devuelve lo que falta vs la existencia del
        /// almacén de insumos. Faltante &lt;= 0 no se reporta.</summary>
        public static List<SugerenciaCompra> PlanCompras(
            IEnumerable<SugerenciaPT> sugerencias, int idAlmacenInsumos)
        {
            // Accumulates the required quantity per input article across all suggestions; for
            // example, two products each needing 2.5 of article 7 leave necesario[7] = 5.
            var necesario = new Dictionary<int, decimal>();
            foreach (var s in sugerencias)
            {
                // Non-positive suggestions and products without an active recipe tree add nothing
                // to the plan.
                if (s.Sugerido <= 0) continue;
                var arbol = RecetasProduccionService.ObtenerArbolActivo(s.IdArticulo);
                if (arbol == null) continue;
                // Each required line is added to the running total for its article, or starts the
                // total when the article is new.
                foreach (var req in ProduccionOrdenService.RequeridosDeLaOrden(arbol, s.Sugerido))
                    necesario[req.IdArticulo] =
                        necesario.TryGetValue(req.IdArticulo, out var p) ? p + req.CantidadRequerida
                                                                         : req.CantidadRequerida;
            }
            // Returning early avoids building an IN () clause with no parameters, which SQL Server
            // rejects as invalid syntax.
            if (necesario.Count == 0) return new List<SugerenciaCompra>();

            var datos = new Dictionary<int, (string Clave, string Nombre, decimal Existencia, decimal Costo, int IdProv)>();
            using (var cn = SqlConnectionFactory.OpenNew("PlanCompras", "C:\\ixrizo-inst\\IxriZo\\Produccion\\ProduccionMrpService.cs"))
            {
                // Robusto a instalaciones donde faltan IdProveedor en Articulos o la
                // tabla ArticulosProveedor.
                bool tieneColProv = ColLen(cn, "Articulos", "IdProveedor");
                // Both probes run on the same open connection before the main query, and either
                // probe returns false if its check throws.
                bool tieneTablaArtProv = ObjId(cn, "ArticulosProveedor");
                string subq = "(SELECT MIN(ap.IdProveedor) FROM dbo.ArticulosProveedor ap WHERE ap.IdArticulo = a.IdArticulo)";
                // When both sources exist, the article's own IdProveedor wins unless it is null or
                // 0. Otherwise the smallest IdProveedor linked in ArticulosProveedor is used, and
                // 0 if there is none; for example, IdProveedor 0 with links 12 and 5 gives 5. With
                // only one source that one is used, and with neither every row gets 0.
                string provExpr = tieneColProv && tieneTablaArtProv
                    ? "ISNULL(NULLIF(a.IdProveedor,0), ISNULL(" + subq + ",0))"
                    : tieneColProv ? "ISNULL(a.IdProveedor,0)"
                    : tieneTablaArtProv ? "ISNULL(" + subq + ",0)"
                    : "0";
                var ids = necesario.Keys.ToList();
                // One named parameter per id (@a0, @a1, …) carries the ids; only provExpr,
                // assembled from fixed strings above, is interpolated into the SQL.
                var paramNames = ids.Select((_, i) => "@a" + i).ToList();
                using (var cmd = new SqlCommand($@"
                    SELECT a.IdArticulo, ISNULL(a.Clave,'') AS Clave,
                           ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS Nombre,
                           ISNULL(e.Existencia,0) AS Existencia,
                           ISNULL(NULLIF(e.CostoUltimo,0), ISNULL(a.Costo,0)) AS Costo,
                           {provExpr} AS IdProveedor
                    FROM dbo.Articulos a
                    LEFT JOIN dbo.Existencias e ON e.IdArticulo = a.IdArticulo AND e.IdAlmacen = @alm
                    WHERE a.IdArticulo IN ({string.Join(",", paramNames)})", cn))
                {
                    // Cost takes the warehouse's last cost and falls back to the article cost when
                    // that is null or 0; stock is 0 when the article has no row in this warehouse.
                    cmd.Parameters.AddWithValue("@alm", idAlmacenInsumos);
                    for (int i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue(paramNames[i], ids[i]);
                    using var dr = cmd.ExecuteReader();
                    // A later row for the same id would overwrite an earlier one; a null supplier
                    // id becomes 0.
                    while (dr.Read())
                        datos[Convert.ToInt32(dr["IdArticulo"])] = (
                            dr["Clave"]?.ToString() ?? "",
                            dr["Nombre"]?.ToString() ?? "",
                            Convert.ToDecimal(dr["Existencia"]),
                            Convert.ToDecimal(dr["Costo"]),
                            dr["IdProveedor"] == DBNull.Value ? 0 : Convert.ToInt32(dr["IdProveedor"]));
                }
            }

            var res = new List<SugerenciaCompra>();
            foreach (var kv in necesario)
            {
                // Totals are rounded to 4 decimals before comparing with stock; for example,
                // 1.23455 becomes 1.2346.
                decimal req = decimal.Round(kv.Value, 4, MidpointRounding.AwayFromZero);
                // An input missing from datos yields the default tuple, with null strings and zero
                // stock and cost. This is why Clave and Nombre fall back to "" below and the full
                // requirement counts as missing.
                datos.TryGetValue(kv.Key, out var d);
                decimal faltante = ProduccionCalculo.Faltante(req, d.Existencia);
                // Inputs whose shortfall from ProduccionCalculo is zero or negative are already
                // covered by stock and are omitted.
                if (faltante <= 0) continue;
                res.Add(new SugerenciaCompra
                {
                    IdArticulo = kv.Key, Clave = d.Clave ?? "", Nombre = d.Nombre ?? "",
                    Requerido = req, Existencia = d.Existencia, Faltante = faltante,
                    CostoUnitario = d.Costo, IdProveedor = d.IdProv
                });
            }
            // Sorting by name applies to the final list, not to the dictionary order used while
            // building it.
            return res.OrderBy(p => p.Nombre).ToList();
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is absent, so both cases
        /// give false. Any exception, such as a permissions error, also reads as absent.
        /// </summary>
        private static bool ColLen(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using var c = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                c.Parameters.AddWithValue("@t", "dbo." + tabla);
                c.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// OBJECT_ID with type 'U' matches only user tables, so a view or other object with this
        /// name gives false.
        /// </summary>
        private static bool ObjId(SqlConnection cnn, string tabla)
        {
            try
            {
                using var c = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
                c.Parameters.AddWithValue("@t", "dbo." + tabla);
                return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Serves both as SugerirProduccion's output and as PlanCompras' input; Sugerido is the
        /// quantity that gets exploded through the recipe.
        /// </summary>
        public sealed class SugerenciaPT
        {
            public int IdArticulo { get; set; }
            public string Clave { get; set; } = "";
            public string Nombre { get; set; } = "";
            public decimal Existencia { get; set; }
            public decimal Minimo { get; set; }
            public decimal Maximo { get; set; }
            public decimal Sugerido { get; set; }
        }

        /// <summary>
        /// Faltante is always positive here, and IdProveedor is 0 when no supplier was found.
        /// </summary>
        public sealed class SugerenciaCompra
        {
            public int IdArticulo { get; set; }
            public string Clave { get; set; } = "";
            public string Nombre { get; set; } = "";
            public decimal Requerido { get; set; }
            public decimal Existencia { get; set; }
            public decimal Faltante { get; set; }
            public decimal CostoUnitario { get; set; }
            public int IdProveedor { get; set; }
        }
    }
}
