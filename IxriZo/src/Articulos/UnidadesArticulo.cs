using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;

using IxriZo.Helpers;

namespace IxriZo.Articulos
{
    // Devuelve el factor de conversión y los nombres de las unidades de salida y de entrada de cada artículo.
    // El factor se toma por UMBRAL (> 1, no igual a 1): una relación que venga en 0 o negativa colgaría
    // la división y una relación menor a 1 mal capturada no se usa.
    public static class UnidadesArticulo
    {
        // Conversión ya resuelta por artículo.
        private static readonly ConcurrentDictionary<int, UnidadesDeArticulo> _cache = new();
        /// <summary>
        /// Guards only _nombresUnidad; _cache is a ConcurrentDictionary and needs no lock of its
        /// own.
        /// </summary>
        private static readonly object _lock = new();
        private static Dictionary<int, string> _nombresUnidad;

        // Vacía la caché de conversiones y la de nombres de unidad.
        public static void Limpiar()
        {
            _cache.Clear();
            // Clearing the names under the lock keeps a CargarNombres running on another thread
            // from seeing a half-reset map; the next call reloads the names from the database.
            lock (_lock) { _nombresUnidad = null; }
        }

        // Descarta la conversión guardada de un artículo para que se vuelva a consultar.
        public static void Invalidar(int idArticulo)
        {
            _cache.TryRemove(idArticulo, out _);
        }

        // En qué unidad sale el artículo y su factor cuando viene en una distinta. Factor = 1 es uno por uno.
        public static UnidadesDeArticulo Obtener(int idArticulo)
        {
            // Ids of zero or below never reach the cache or the database; they get the shared
            // empty conversion.
            if (idArticulo <= 0)
            {
                return UnidadesDeArticulo.Vacia;
            }
            // GetOrAdd may run Cargar more than once for the same id when threads race, but only
            // one result is kept in the cache.
            return _cache.GetOrAdd(idArticulo, Cargar);
        }

        // Carga bajo demanda (solo si el artículo no está en caché).
        private static UnidadesDeArticulo Cargar(int idArticulo)
        {
            // El factor solo se toma si supera 1: una relación negativa o cero colgaría la división.
            ArticuloSnapshot art = ArticuloCache.Obtener(idArticulo);
            // Example: RelacionCompraVenta 0 with FactorConversion 12 gives 12; both 0.5 gives 1,
            // so the factor is never below 1.
            decimal fact = art.RelacionCompraVenta > 1 ? art.RelacionCompraVenta
                         : (art.FactorConversion > 1 ? art.FactorConversion : 1);

            string unidad = string.Empty;
            string entrada = string.Empty;
            // Any database error leaves Salida and Entrada empty but still caches the factor from
            // ArticuloCache, so the item keeps that result until Invalidar or Limpiar.
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("Cargar");
                int idSalida = 0, idEntrada = 0;
                using (var cmd = new SqlCommand("SELECT TOP 1 * FROM dbo.Articulos WHERE IdArticulo = @id", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idArticulo);
                    using var dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        // Column names are gathered case-insensitively because different schemas
                        // name the unit columns differently; LeerId tries each candidate in order.
                        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < dr.FieldCount; i++) cols.Add(dr.GetName(i));
                        idSalida = LeerId(dr, cols, "IdUnidadSalida", "id_unidad_salida", "IdUnidad", "id_unidad",
                                          "unidad_id", "IdUnidadMedida");
                        idEntrada = LeerId(dr, cols, "IdUnidadEntrada", "id_unidad_entrada",
                                           "IdUnidadCompra", "id_unidad_compra");
                    }
                }

                // Reuses the same open connection; the name map is loaded once and then shared by
                // every item.
                var nombres = CargarNombres(cnn);
                if (idSalida > 0 && nombres.TryGetValue(idSalida, out var ns))
                {
                    unidad = ns;
                }
                if (idEntrada > 0 && nombres.TryGetValue(idEntrada, out var ne))
                {
                    entrada = ne;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[UnidadesArticulo] " + ex.Message);
            }

            // A falta de unidad de entrada por id se toma UnidadAuxiliar; uno vacío o el valor por omisión
            // "Auxiliar" dejan el factor sin nombre de entrada.
            if (string.IsNullOrWhiteSpace(entrada) && fact > 1
                && !string.IsNullOrWhiteSpace(art.UnidadAuxiliar)
                && !string.Equals(art.UnidadAuxiliar.Trim(), "Auxiliar", StringComparison.OrdinalIgnoreCase))
            {
                entrada = art.UnidadAuxiliar.Trim();
            }
            // Compared after the UnidadAuxiliar fallback, so an auxiliary name equal to the sale
            // unit is dropped as well.
            if (!string.IsNullOrWhiteSpace(entrada) && string.Equals(entrada, unidad, StringComparison.OrdinalIgnoreCase))
            {
                entrada = string.Empty; // misma unidad: no hay dos formas que recordar
            }

            var res = new UnidadesDeArticulo { Factor = fact, Salida = unidad, Entrada = entrada };
            return res;
        }

        // Conversión en lote: se piden los ids de una vez en lugar de renglón a renglón. Solo trae lo que falta.
        // Si la consulta terminó, los ids que no volvieron quedan en caché con la conversión vacía.
        public static void Precargar(IEnumerable<int> idsArticulo)
        {
            if (idsArticulo == null)
            {
                return;
            }

            var pendientes = new List<int>();
            foreach (var id in idsArticulo)
            {
                // Ids already cached are skipped, and so are ids of zero or below; a duplicate id
                // in the input is queried more than once but only cached once.
                if (id > 0 && !_cache.ContainsKey(id))
                {
                    pendientes.Add(id);
                }
            }
            if (pendientes.Count == 0)
            {
                return;
            }

            bool consultado = false;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("Precargar");
                var nombres = CargarNombres(cnn);

                // Por tandas de 500 ids para no armar un IN demasiado grande.
                for (int offset = 0; offset < pendientes.Count; offset += 500)
                {
                    // Example: 1,200 pending ids run as tandas of 500, 500 and 200.
                    var tanda = pendientes.GetRange(offset, Math.Min(500, pendientes.Count - offset));
                    string listaIds = string.Join(",", tanda);
                    // The ids are ints joined into the IN list, so only digits, minus signs and
                    // commas reach the SQL text.
                    using var cmd = new SqlCommand("SELECT * FROM dbo.Articulos WHERE IdArticulo IN (" + listaIds + ")", cnn);
                    using var dr = cmd.ExecuteReader();
                    HashSet<string> cols = null;
                    while (dr.Read())
                    {
                        if (cols == null)
                        {
                            cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < dr.FieldCount; i++) cols.Add(dr.GetName(i));
                        }
                        int id = Convert.ToInt32(dr["IdArticulo"]);
                        // Plain assignment, not TryAdd: a row read here replaces whatever another
                        // thread put in meanwhile.
                        _cache[id] = Armar(dr, cols, nombres);
                    }
                }
                // Only set after every batch finished; a failure part way leaves the earlier
                // batches cached but skips the empty fill-in below.
                consultado = true;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[UnidadesArticulo.Precargar] " + ex.Message);
            }

            // Un fallo no cuenta como cargado: esas filas se volverán a pedir.
            if (!consultado)
            {
                return;
            }
            foreach (int id in pendientes)
            {
                // TryAdd keeps rows already loaded and only fills ids the query did not return,
                // such as deleted items, so they are not asked for again.
                _cache.TryAdd(id, UnidadesDeArticulo.Vacia);
            }
        }

        // Arma la conversión de un renglón de dbo.Articulos; las columnas que no existan quedan por omisión.
        private static UnidadesDeArticulo Armar(SqlDataReader dr, HashSet<string> cols, Dictionary<int, string> nombres)
        {
            decimal fact = LeerDecimal(dr, cols, "RelacionCompraVenta");
            decimal factConv = LeerDecimal(dr, cols, "FactorConversion");
            // Same threshold rule as Cargar, with both missing columns read as 0, so the factor
            // falls back to 1.
            fact = fact > 1 ? fact : (factConv > 1 ? factConv : 1M);

            int idSalida = LeerId(dr, cols, "IdUnidadSalida", "id_unidad_salida", "IdUnidad", "id_unidad", "unidad_id", "IdUnidadMedida");
            int idEntrada = LeerId(dr, cols, "IdUnidadEntrada", "id_unidad_entrada", "IdUnidadCompra", "id_unidad_compra");
            string unidad = string.Empty;
            string entrada = string.Empty;
            if (idSalida > 0 && nombres.TryGetValue(idSalida, out var ns))
            {
                unidad = ns;
            }
            if (idEntrada > 0 && nombres.TryGetValue(idEntrada, out var ne))
            {
                entrada = ne;
            }
            // Unlike Cargar, the fallback reads UnidadAuxiliar from the row itself and only when
            // that column exists and is not NULL.
            if (string.IsNullOrWhiteSpace(entrada) && fact > 1 && cols.Contains("UnidadAuxiliar")
                && dr["UnidadAuxiliar"] != DBNull.Value)
            {
                var aux = dr["UnidadAuxiliar"]?.ToString()?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(aux) && !string.Equals(aux, "Auxiliar", StringComparison.OrdinalIgnoreCase))
                {
                    entrada = aux;
                }
            }
            if (!string.IsNullOrWhiteSpace(entrada) && string.Equals(entrada, unidad, StringComparison.OrdinalIgnoreCase))
            {
                entrada = string.Empty; // misma unidad: no hay dos formas que recordar
            }
            return new UnidadesDeArticulo { Factor = fact, Salida = unidad, Entrada = entrada };
        }

        private static decimal LeerDecimal(SqlDataReader dr, HashSet<string> cols, string col)
        {
            if (!cols.Contains(col) || dr[col] == DBNull.Value)
            {
                return 0M;
            }
            // A value that cannot be converted counts as 0, which the threshold then turns into
            // factor 1.
            try { return Convert.ToDecimal(dr[col]); } catch { return 0M; }
        }

        private static int LeerId(SqlDataReader dr, HashSet<string> cols, params string[] cands)
        {
            foreach (var c in cands)
            {
                if (cols.Contains(c) && dr[c] != DBNull.Value)
                {
                    // A bad value in one candidate column moves on to the next; 0 means no unit
                    // found.
                    try { return Convert.ToInt32(dr[c]); } catch { /* siguiente candidato */ }
                }
            }
            return 0;
        }

        private static Dictionary<int, string> CargarNombres(SqlConnection cnn)
        {
            lock (_lock)
            {
                if (_nombresUnidad != null)
                {
                    return _nombresUnidad;
                }
                var dic = new Dictionary<int, string>();
                bool sinRespuesta = false;
                try
                {
                    // Se prueba primero la vista y luego la tabla de unidades; se usa la primera que exista.
                    DataTable tabla = null;
                    // A source that fails is skipped; if neither source exists the map stays empty.
                    string[] fuentes = { "SELECT * FROM vw_unidades", "SELECT * FROM Unidades" };
                    foreach (var sql in fuentes)
                    {
                        try
                        {
                            using var cmd = new SqlCommand(sql, cnn);
                            var dt = new DataTable();
                            // Once a source fills, the loop stops, so the view wins over the table
                            // whenever both exist.
                            new SqlDataAdapter(cmd).Fill(dt);
                            tabla = dt;
                            sinRespuesta = false;
                            break;
                        }
                        catch (Exception ex)
                        {
                            /* esta fuente no existe en la base; se intenta la siguiente */
                            sinRespuesta |= !(ex is SqlException se && se.Number == 208);
                        }
                    }

                    if (tabla != null)
                    {
                        // Candidates are matched case-insensitively, so the lower-case duplicates
                        // here find the same column as the first spelling.
                        string colId = PrimeraCol(tabla, "IdUnidad", "id_unidad", "id");
                        string colNom = PrimeraCol(tabla, "Nombre", "nombre", "Clave", "clave", "Descripcion", "descripcion");
                        if (colId != null && colNom != null)
                        {
                            foreach (DataRow r in tabla.Rows)
                            {
                                if (r[colId] != DBNull.Value)
                                {
                                    // A later row with the same id replaces the earlier name; a
                                    // NULL name is stored as an empty string.
                                    dic[Convert.ToInt32(r[colId])] = r[colNom]?.ToString()?.Trim() ?? string.Empty;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[UnidadesArticulo.Nombres] " + ex.Message);
                }
                // A source that failed for a reason other than not existing leaves nothing cached,
                // so the next call retries; otherwise an empty map is cached too.
                if (sinRespuesta)
                {
                    throw new InvalidOperationException("No se pudieron leer los nombres de unidad.");
                }
                _nombresUnidad = dic;
                return dic;
            }
        }

        private static string PrimeraCol(DataTable dt, params string[] cands)
        {
            foreach (var c in cands)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    if (string.Equals(dc.ColumnName, c, StringComparison.OrdinalIgnoreCase))
                    {
                        return dc.ColumnName;
                    }
                }
            }
            return null;
        }
    }
}
