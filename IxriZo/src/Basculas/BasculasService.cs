/*
 * Reads and writes the scale catalog in SQL Server: brands, models, scales and PLU assignments.
 * Each public method opens its own connection through SqlConnectionFactory.OpenNew and disposes it
 * before returning, so no state is shared between calls. The read methods return disconnected
 * DataTables. ObtenerPlus looks up which article columns exist before it builds its query.
 * SiguientePluLibre and ContarUso log failures and return fallback values instead of throwing,
 * while Ejecutar lets exceptions reach the caller.
 */
using System;
using Microsoft.Data.SqlClient;
using System.Data;
using IxriZo.Helpers;

namespace IxriZo.Basculas
{
    /// <summary>
    /// Lectura/escritura del catálogo de básculas (marcas, modelos, básculas y PLU).
    /// </summary>
    public static class BasculasService
    {
        /// <summary>
        /// The probe query yields 1 only when all three tables (dbo.Basculas, dbo.BasculaModelos
        /// and dbo.BasculaMarcas) exist, and 0 otherwise.
        /// </summary>
        internal static IxriZo.Helpers.ResultadoSonda SondearEsquema()
        {
            return IxriZo.Helpers.SondaEsquema.Preguntar("BasculasService",
                @"SELECT CASE WHEN OBJECT_ID('dbo.Basculas','U') IS NOT NULL 
        AND OBJECT_ID('dbo.BasculaModelos','U') IS NOT NULL 
        AND OBJECT_ID('dbo.BasculaMarcas','U') IS NOT NULL
       THEN 1 ELSE 0 END;");
        }

        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        /// <summary>
        /// Checks the candidates in the order given, with one COL_LENGTH query per candidate, and
        /// returns the first column that exists in dbo.tabla, or null if none do. The table name is
        /// concatenated into the SQL text, while the column name is passed as a parameter.
        /// </summary>
        private static string PrimeraColumna(SqlConnection cnn, string tabla, params string[] candidatas)
        {
            foreach (var c in candidatas)
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo." + tabla + "', @c) IS NULL THEN 0 ELSE 1 END;", cnn);
                cmd.Parameters.AddWithValue("@c", c);
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 1) return c;
            }
            return null;
        }

        /// <summary>
        /// The DataTable stays usable after the connection is disposed, because the adapter copies
        /// all rows into it.
        /// </summary>
        private static DataTable Consultar(string sql)
        {
            var dt = new DataTable();
            using (var cnn = SqlConnectionFactory.OpenNew("Consultar"))
            using (var da = new SqlDataAdapter(sql, cnn))
                da.Fill(dt);
            return dt;
        }

        public static DataTable ObtenerMarcas(bool soloActivas = false)
        {
            // With soloActivas the filter text ends in a space before ORDER BY; without it the
            // space before the interpolation keeps "BasculaMarcas ORDER BY" well formed.
            return Consultar($@"SELECT IdMarca, Nombre, Orden, Activo FROM dbo.BasculaMarcas {(soloActivas ? "WHERE Activo = 1 " : "")}ORDER BY Orden, Nombre;");
        }

        /// <summary>
        /// Catálogo de modelos con su marca. La descripción del modelo se arma en SQL
        /// como "Marca Modelo (Versión)", omitiendo la versión si está vacía.
        /// </summary>
        public static DataTable ObtenerModelos(bool soloActivos = false)
        {
            // For example, brand 'X', model 'M1' and version '2' give 'X M1 (2)', while a blank or
            // NULL version gives 'X M1'.
            return Consultar($@"SELECT m.IdModelo, m.IdMarca, ma.Nombre AS Marca, m.Modelo, m.[Version],
        LTRIM(RTRIM(ma.Nombre + N' ' + m.Modelo + 
             CASE WHEN LTRIM(RTRIM(ISNULL(m.[Version],N''))) = N'' THEN N''
                  ELSE N' (' + m.[Version] + N')' END)) AS Descripcion,
        m.CapacidadPlus, m.LongDescripcion, m.PrecioMaximo, m.ClaveFormato,
        m.PuertoDefault, m.CodigoTipoPesable, m.CodigoTipoPieza, m.Activo
   FROM dbo.BasculaModelos m
   LEFT JOIN dbo.BasculaMarcas ma ON ma.IdMarca = m.IdMarca {(soloActivos ? " WHERE m.Activo = 1 " : "")}
 ORDER BY ma.Nombre, m.Modelo, m.[Version];");
        }

        public static DataTable ObtenerBasculas(bool soloActivas = false)
        {
            // Unlike ObtenerModelos, every part here is wrapped in ISNULL, so a scale with no
            // model still gets text (possibly empty after trimming) and a CapacidadPlus of 0.
            return Consultar($@"SELECT b.IdBascula, b.Nombre, b.IdTienda, b.IdModelo,
        LTRIM(RTRIM(ISNULL(ma.Nombre,N'') + N' ' + ISNULL(m.Modelo,N'') + 
             CASE WHEN LTRIM(RTRIM(ISNULL(m.[Version],N''))) = N'' THEN N''
                  ELSE N' (' + m.[Version] + N')' END)) AS Modelo,
        ISNULL(m.CapacidadPlus,0) AS CapacidadPlus,
        b.Ip, b.Puerto, b.FiltroDepto, b.Orden, b.Activo
   FROM dbo.Basculas b
   LEFT JOIN dbo.BasculaModelos m  ON m.IdModelo = b.IdModelo
   LEFT JOIN dbo.BasculaMarcas  ma ON ma.IdMarca = m.IdMarca {(soloActivas ? " WHERE b.Activo = 1 " : "")}
 ORDER BY b.Orden, b.Nombre;");
        }

        /// <summary>
        /// Plus cargados. Clave y Articulo se convierten a NVARCHAR para que el tipo de
        /// cada columna quede garantizado:
        ///   Clave    NVARCHAR(40)  = primera de Clave/Codigo/CodigoBarras (o IdArticulo)
        ///   Articulo NVARCHAR(200) = Nombre o Descripcion (o IdArticulo)
        /// </summary>
        public static DataTable ObtenerPlus(int? idBascula = null)
        {
            using var cnn = SqlConnectionFactory.OpenNew("ObtenerPlus");
            // If none of the candidate columns exist, IdArticulo is used instead, and the CONVERT
            // in the query still returns it as text.
            string claveCol = PrimeraColumna(cnn, "Articulos", "Clave", "Codigo", "CodigoBarras") ?? "IdArticulo";
            string nomCol   = PrimeraColumna(cnn, "Articulos", "Nombre", "Descripcion") ?? "IdArticulo";
            // With a scale id, PLUs whose IdBascula is NULL are included too; the ISNULL in the
            // select labels them '(todas)'.
            string where = idBascula.HasValue ? " WHERE (p.IdBascula = @b OR p.IdBascula IS NULL) " : string.Empty;
            string sql = $@"SELECT p.IdBasculaPlu, p.IdBascula, ISNULL(b.Nombre, N'(todas)') AS Bascula,
       p.IdArticulo, 
       CONVERT(NVARCHAR(40), a.{claveCol})  AS Clave,
       CONVERT(NVARCHAR(200), a.{nomCol}) AS Articulo, 
       ISNULL(a.EsPesable, 0) AS EsPesable, p.NumPlu, p.Activo
   FROM dbo.BasculaPlu p
   LEFT JOIN dbo.Basculas  b ON b.IdBascula  = p.IdBascula
   LEFT JOIN dbo.Articulos a ON a.IdArticulo = p.IdArticulo " + where + " ORDER BY p.NumPlu;";

            var dt = new DataTable();
            using var da = new SqlDataAdapter(sql, cnn);
            // @b is added only when the filter text that uses it was appended.
            if (idBascula.HasValue) da.SelectCommand.Parameters.AddWithValue("@b", idBascula.Value);
            da.Fill(dt);
            return dt;
        }

        /// <summary>Sugiere el primer PLU libre >= 1 para la báscula indicada.</summary>
        public static int SiguientePluLibre(int? idBascula = null)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("SiguientePluLibre");
                // Un PLU está ocupado si ya existe activo en la báscula o como PLU global (sin báscula).
                const string sql = @"SELECT ISNULL(MIN(n.num), 1) FROM (SELECT TOP (99999)
    ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) AS num FROM sys.all_objects a, sys.all_objects b) n
  WHERE NOT EXISTS (SELECT 1 FROM dbo.BasculaPlu p
                    WHERE p.NumPlu = n.num AND p.Activo = 1 
                      AND (p.IdBascula = @b OR p.IdBascula IS NULL OR @b IS NULL));";
                // Numbers 1 to 99999 come from a cross join of sys.all_objects, and the smallest
                // one with no active PLU in scope is returned. For example, active PLUs 1, 2 and 4
                // give 3. If no number is free, MIN is NULL and ISNULL returns 1.
                using var cmd = new SqlCommand(sql, cnn);
                // A null scale id is sent as DBNull, so the @b IS NULL branch treats active PLUs
                // on any scale as taken.
                cmd.Parameters.AddWithValue("@b", (object)idBascula ?? DBNull.Value);
                object r = cmd.ExecuteScalar();
                return r == null || r == DBNull.Value ? 1 : Convert.ToInt32(r);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[BasculasService.SiguientePluLibre] " + ex.Message);
                // Any failure falls back to suggesting PLU 1.
                return 1;
            }
        }

        /// <summary>Devuelve cuántas filas referencian el id (0 si es seguro borrar).</summary>
        public static int ContarUso(string sql, int id)
        {
            try
            {
                // The caller's SQL must use @id and return one count as its first column.
                using var cnn = SqlConnectionFactory.OpenNew("ContarUso");
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@id", id);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[BasculasService.ContarUso] " + ex.Message);
                // Returning int.MaxValue on error means a caller that treats 0 as free to delete
                // sees the row as in use.
                return int.MaxValue;
            }
        }

        public static void Ejecutar(string sql, int id)
        {
            using var cnn = SqlConnectionFactory.OpenNew("Ejecutar");
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
    }
}
