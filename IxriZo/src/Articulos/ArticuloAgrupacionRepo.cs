using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;

namespace IxriZo.Articulos
{
    // Agrupación comercial (familia / subfamilia / categoría) de un artículo.
    public readonly record struct AgrupacionArticulo(int? IdFamilia, int? IdSubfamilia, int? IdCategoria);

    // Repo de la agrupación de cada artículo (Articulos.id_familia / IdSubfamilia /
    // id_categoria). El resultado de cada artículo se guarda en un diccionario en memoria para
    // no repetir la consulta SQL. Acceso serializado con lock.
    //
    // Tolerancia a esquemas: las columnas pueden llamarse id_familia / IdSubFamilia / id_categoria
    // o IdFamilia / IdSubfamilia / IdCategoria; se detecta qué columnas existen.
    public static class ArticuloAgrupacionRepo
    {
        private static readonly object _lock = new();
        private static readonly Dictionary<int, AgrupacionArticulo> _cache = new();
        private static string? _select;

        public static void Invalidar()
        {
            lock (_lock) { _cache.Clear(); _select = null; }
        }

        // Agrupación del artículo (default si no existe). Idempotente y cacheada.
        public static AgrupacionArticulo De(int idArticulo)
        {
            // Ids of zero or less return all-null and are never cached.
            if (idArticulo <= 0) return default;

            // The lock is not held during the query, so two threads may read the same id at once;
            // both store the same result.
            lock (_lock) if (_cache.TryGetValue(idArticulo, out var cached)) return cached;

            var fila = default(AgrupacionArticulo);
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                fila = De(cnn, null, idArticulo);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ArticuloAgrupacionRepo] " + ex.Message);
                return fila;
            }

            // A successful read is cached and stays until Invalidar.
            lock (_lock) _cache[idArticulo] = fila;
            return fila;
        }

        // Lee la agrupación (sin cache) usando la conexión/transacción del caller.
        public static AgrupacionArticulo De(SqlConnection cnn, SqlTransaction? trx, int idArticulo)
        {
            if (cnn is null || idArticulo <= 0) return default;

            var select = SelectDe(cnn, trx);
            if (select.Length == 0) return default;

            using var cmd = new SqlCommand(select, cnn, trx);
            cmd.Parameters.AddWithValue("@id", idArticulo);
            using var dr = cmd.ExecuteReader();
            if (!dr.Read()) return default;

            // Convert accepts any integer column type, not only int.
            int? Col(int i) => dr.IsDBNull(i) ? null : Convert.ToInt32(dr.GetValue(i));
            return new AgrupacionArticulo(Col(0), Col(1), Col(2));
        }

        // SELECT tolerante: prueba los dos nombres posibles de cada columna y
        // devuelve NULL si la columna no existe.
        private static string SelectDe(SqlConnection cnn, SqlTransaction? trx)
        {
            static string Col(SqlConnection cnn, SqlTransaction? trx, string candidatoA, string candidatoB)
            {
                foreach (var c in new[] { candidatoA, candidatoB })
                {
                    try
                    {
                        using var cmd = new SqlCommand(
                            "SELECT CASE WHEN COL_LENGTH('dbo.Articulos','" + c + "') IS NULL THEN 0 ELSE 1 END", cnn, trx);
                        // COL_LENGTH yields NULL for a missing column; the first candidate that
                        // exists wins.
                        if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1) return "a.[" + c + "]";
                    }
                    catch { /* error de consulta: se propaga sin fijar el SELECT */ throw; }
                }
                // A missing column becomes a typed NULL, so the result always has three columns
                // and the indexes 0, 1, 2 stay fixed.
                return "CAST(NULL AS INT)";
            }

            // The text is built once per process and reused until Invalidar clears it.
            lock (_lock) { if (_select != null) return _select; }

            // Only the grouping columns vary; the key column is always IdArticulo.
            var sql = $"SELECT TOP 1 {Col(cnn, trx, "IdFamilia", "id_familia")}, {Col(cnn, trx, "IdSubfamilia", "IdSubFamilia")}, " +
                      $"{Col(cnn, trx, "IdCategoria", "id_categoria")} " +
                      "FROM dbo.Articulos a WHERE a.IdArticulo = @id";

            lock (_lock) _select = sql;
            return sql;
        }
    }
}
