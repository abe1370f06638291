/*
 * Reads the catalogue of registers from dbo.Cajas, adjusting the query to whichever columns the
 * database actually has. Each read first probes the schema with Sondear, and with SondearAlmacenes
 * when Cajas has an IdAlmacen column. It then builds the SELECT from the resulting Columnas with
 * ArmarSql, maps each row through Leer, and uses ConCasilla to add the warehouse-of-another-store
 * setting. The public methods either open their own connection or use the caller's connection and
 * transaction. Errors are logged and reported through the fallo out flag with an empty result or
 * null instead of being thrown.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Cajas
{
    public static class CatalogoCajas
    {
        /// <summary>
        /// SQL condition text that is true only when dbo.Cajas exists and has an IdTienda column,
        /// so registers can be filtered by store.
        /// </summary>
        internal const string SqlSiCajasDicenSuTienda =
            "OBJECT_ID(N'dbo.Cajas', N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Cajas', N'IdTienda') IS NOT NULL";

        /// <summary>
        /// The using disposes the connection after the inner overload has built the whole list. The
        /// inner overload catches its own errors, so this catch mainly covers a failure to open the
        /// connection.
        /// </summary>
        public static IReadOnlyList<CajaDelCatalogo> Listar(bool soloActivas, out bool fallo)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(quien: "Listar");
                return Listar(cnn, null, soloActivas, out fallo);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[CatalogoCajas] no se pudo abrir la conexión: " + ex.Message);
                fallo = true;
                return Array.Empty<CajaDelCatalogo>();
            }
        }

        /// <summary>
        /// A missing dbo.Cajas table gives an empty list with fallo still false, which tells "no
        /// catalogue" apart from "could not read it".
        /// </summary>
        public static IReadOnlyList<CajaDelCatalogo> Listar(
            SqlConnection cnn, SqlTransaction? tx, bool soloActivas, out bool fallo)
        {
            var lista = new List<CajaDelCatalogo>();
            fallo = false;
            try
            {
                var cols = Sondear(cnn, tx);
                if (!cols.TablaCajas)
                    return lista;

                using var cmd = new SqlCommand(ArmarSql(cols, soloActivas), cnn, tx);
                // The reader sits in its own using block so it is closed before ConCasilla runs
                // more commands on the same connection, which cannot normally have a second reader
                // open.
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                        lista.Add(Leer(dr));

                // Each entry is replaced by its enriched copy, so the list costs one extra
                // configuration query per register whose warehouse belongs to another store.
                for (int i = 0; i < lista.Count; i++)
                    lista[i] = ConCasilla(cnn, tx, lista[i]);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[CatalogoCajas] no se pudo leer el catálogo: " + ex.Message);
                fallo = true;
                // Partial rows are discarded on any failure, so callers never get half a catalogue
                // together with fallo set.
                lista.Clear();
            }
            return lista;
        }

        /// <summary>
        /// Returns null with fallo false both for a non-positive id and for an id with no row;
        /// fallo is true only when the read itself failed.
        /// </summary>
        public static CajaDelCatalogo? Buscar(
            SqlConnection cnn, SqlTransaction? tx, int idCaja, out bool fallo)
        {
            fallo = false;
            if (idCaja <= 0) return null;
            try
            {
                var cols = Sondear(cnn, tx);
                if (!cols.TablaCajas) return null;

                // El filtro por id va como parámetro, no concatenado.
                using var cmd = new SqlCommand(ArmarSql(cols, false, porId: true), cnn, tx);
                cmd.Parameters.Add(new SqlParameter("@IdCaja",
                    System.Data.SqlDbType.Int) { Value = idCaja });
                CajaDelCatalogo? encontrada;
                // The reader is closed before ConCasilla for the same reason as in Listar.
                using (var dr = cmd.ExecuteReader())
                    encontrada = dr.Read() ? Leer(dr) : null;
                return encontrada is null ? null : ConCasilla(cnn, tx, encontrada);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[CatalogoCajas] no se pudo leer la caja {idCaja}: {ex.Message}");
                fallo = true;
                return null;
            }
        }

        /// <summary>
        /// The fallo flag is discarded, so a null result cannot tell an invalid id, a missing
        /// register and a failed read apart.
        /// </summary>
        public static string? NombreDe(int idCaja)
        {
            if (idCaja <= 0) return null;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(quien: "NombreDe");
                return Buscar(cnn, null, idCaja, out _)?.Nombre;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[CatalogoCajas] no se pudo abrir la conexión: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a two-column Id/Nombre table, with the name taken from each record's ToString.
        /// When the read fails, the table still has both columns but no rows, and fallo says why.
        /// </summary>
        public static System.Data.DataTable TablaCombo(bool soloActivas, bool idComoTexto, out bool fallo)
        {
            var tabla = new System.Data.DataTable();
            tabla.Columns.Add("Id", idComoTexto ? typeof(string) : typeof(int));
            tabla.Columns.Add("Nombre", typeof(string));
            var listado = Listar(soloActivas, out fallo);
            foreach (var c in listado)
                tabla.Rows.Add(
                    idComoTexto
                        ? (object)c.IdCaja.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : c.IdCaja,
                    c.ToString());
            return tabla;
        }

        // Prende la casilla "dejar almacenar mercancía de esta caja aunque el almacén sea de otra tienda"
        // apenas la caja sale del catálogo. La casilla se lee en la tienda de la caja y para esa caja.
        // Un fallo al leer deja la casilla apagada.
        private static CajaDelCatalogo ConCasilla(SqlConnection cnn, SqlTransaction? tx, CajaDelCatalogo c)
        {
            // GetValueOrDefault turns a missing store of the warehouse into 0, which skips the
            // query. Example: a register of store 2 with a warehouse of store 5 is queried; with a
            // warehouse of store 2 it is returned unchanged.
            if (c.TiendaDelAlmacen.GetValueOrDefault() <= 0 || c.TiendaDelAlmacen == c.IdTienda)
                return c;   // sin almacén o con el suyo: nada que prender, sobra consultarla.
            try
            {
                var valor = ConfigService.ResolverEnBase(
                    cnn, tx, "CAJA_ALMACEN_OTRA_TIENDA", c.IdTienda, c.IdCaja);
                // The with expression copies the record, changing only PermiteAlmacenOtraTienda.
                return c with { PermiteAlmacenOtraTienda = ContextoCajaRegla.CasillaEncendida(valor) };
            }
            catch (Exception ex)
            {
                AppLogger.Warn(
                    $"[CatalogoCajas] no se pudo leer la casilla del almacén de otra tienda de la caja {c.IdCaja}: {ex.Message}");
                return c;
            }
        }

        /// <summary>
        /// El SELECT de los ids de las cajas de una tienda, para usarlo dentro de un <c>IN (…)</c>.
        /// La expresión de la tienda, <paramref name="parametroTienda"/>, la pone quien llama.
        /// </summary>
        internal static string SqlIdsDeCajasDeTienda(string parametroTienda) =>
            $"SELECT c.IdCaja FROM dbo.Cajas c WHERE c.IdTienda = {parametroTienda}";

        /// <summary>
        /// Reads by the aliases that ArmarSql always emits. A NULL Numero falls back to the id, and
        /// a NULL Activa reads as inactive here, although the generated SQL already turns a NULL
        /// Activo into 1.
        /// </summary>
        private static CajaDelCatalogo Leer(SqlDataReader dr)
        {
            int id = Convert.ToInt32(dr["IdCaja"]);
            int numero = dr["Numero"] is DBNull ? id : Convert.ToInt32(dr["Numero"]);
            string descripcion = dr["Descripcion"]?.ToString() ?? string.Empty;
            int? idTienda = dr["IdTienda"] is DBNull ? null : Convert.ToInt32(dr["IdTienda"]);
            string tienda = dr["Tienda"]?.ToString() ?? string.Empty;
            bool activa = dr["Activa"] is not DBNull && Convert.ToBoolean(dr["Activa"]);
            int? idAlmacen = dr["IdAlmacen"] is DBNull ? null : Convert.ToInt32(dr["IdAlmacen"]);
            int? tiendaDelAlmacen = dr["TiendaDelAlmacen"] is DBNull
                ? null : Convert.ToInt32(dr["TiendaDelAlmacen"]);
            return new CajaDelCatalogo(id, numero, descripcion, idTienda, tienda, activa,
                idAlmacen, tiendaDelAlmacen);
        }

        /// <summary>
        /// Each flag records whether a probed column or table exists. Numero stands for the
        /// NumeroCaja column and NumeroLegado for a column literally named Numero. The three
        /// warehouse strings are filled only when IdAlmacen is true.
        /// </summary>
        internal readonly record struct Columnas(
            bool TablaCajas, bool Numero, bool Descripcion, bool IdTienda, bool Activo,
            bool Tiendas,
            bool NumeroLegado = false, bool NombreLegado = false,
            // El almacén en el que la caja anota lo que recibe. Viene del catálogo
            // del almacén (Almacenes) y la tienda de ese almacén sale de su fila.
            bool IdAlmacen = false,
            string? AlmacenTabla = null, string? AlmacenColId = null,
            string? AlmacenColTienda = null)
        {
            /// <summary>
            /// The warehouse join needs all four pieces, so a warehouse table without a recognised
            /// id or store column leaves TiendaDelAlmacen NULL.
            /// </summary>
            public bool AlmacenConTienda =>
                IdAlmacen && AlmacenTabla != null && AlmacenColId != null && AlmacenColTienda != null;
        }

        /// <summary>
        /// Checks all nine flags in one round trip. A SELECT with no FROM always returns exactly
        /// one row, so the single Read is enough. The column order must match the positional order
        /// of the Columnas constructor.
        /// </summary>
        internal static Columnas Sondear(SqlConnection cnn, SqlTransaction? tx)
        {
            const string sql = @"
SELECT CASE WHEN OBJECT_ID('dbo.Cajas','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Cajas','NumeroCaja')  IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Cajas','Descripcion') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Cajas','IdTienda')    IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Cajas','Activo')      IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Tiendas','IdTienda') IS NOT NULL
             AND COL_LENGTH('dbo.Tiendas','Nombre')   IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.Cajas','Numero')      IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Cajas','Nombre')      IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Cajas','IdAlmacen')   IS NULL THEN 0 ELSE 1 END;";
            Columnas cols;
            using (var cmd = new SqlCommand(sql, cnn, tx))
            using (var dr = cmd.ExecuteReader())
            {
                dr.Read();
                cols = new Columnas(dr.GetInt32(0) == 1, dr.GetInt32(1) == 1, dr.GetInt32(2) == 1,
                    dr.GetInt32(3) == 1, dr.GetInt32(4) == 1,
                    dr.GetInt32(5) == 1,
                    dr.GetInt32(6) == 1, dr.GetInt32(7) == 1, dr.GetInt32(8) == 1);
            }
            // Without an IdAlmacen column the warehouse catalogue is never probed, and the three
            // table and column names stay null.
            if (!cols.IdAlmacen)
                return cols;

            // The description column is not needed for the register query, so it is dropped.
            var (tabla, colId, _, colTienda) = SondearAlmacenes(cnn, tx);
            return cols with { AlmacenTabla = tabla, AlmacenColId = colId, AlmacenColTienda = colTienda };
        }

        /// <summary>
        /// El catálogo en el que vive cada almacén y el nombre de sus columnas de id, descripción y tienda.
        /// Si la tabla no está, todo sale nulo y la caja se muestra sin la tienda de su almacén.
        /// </summary>
        internal static (string? tabla, string? colId, string? colDescripcion, string? colTienda) SondearAlmacenes(
            SqlConnection cnn, SqlTransaction? tx)
        {
            // Returns the first value of the query, or null when it is NULL, missing or blank. The
            // table name goes in as a dbo-qualified parameter for OBJECT_ID.
            string? Es(string sql, string? tabla = null)
            {
                using var cmd = new SqlCommand(sql, cnn, tx);
                if (tabla != null) cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
                var valor = cmd.ExecuteScalar();
                string? nombre = (valor is null or DBNull) ? null : valor.ToString();
                return string.IsNullOrWhiteSpace(nombre) ? null : nombre;
            }

            // If both spellings exist, for instance under a case-sensitive collation, the
            // capitalised Almacenes wins.
            string? tabla = Es(@"
SELECT TOP 1 t.name FROM sys.tables t
WHERE SCHEMA_NAME(t.schema_id) = 'dbo' AND t.name IN ('Almacenes', 'almacenes')
ORDER BY CASE t.name WHEN 'Almacenes' THEN 0 ELSE 1 END");
            // No warehouse table means none of the column lookups can run.
            if (tabla == null) return (null, null, null, null);

            // When several candidate names exist, the ORDER BY picks the first of IdAlmacen, id,
            // Id, id_almacen.
            string? colId = Es(@"
SELECT TOP 1 name FROM sys.columns
WHERE object_id = OBJECT_ID(@tabla) AND name IN ('IdAlmacen', 'id', 'Id', 'id_almacen')
ORDER BY CASE name WHEN 'IdAlmacen' THEN 0 WHEN 'id' THEN 1 WHEN 'Id' THEN 2 ELSE 3 END", tabla);

            string? colDescripcion = Es(@"
SELECT TOP 1 name FROM sys.columns
WHERE object_id = OBJECT_ID(@tabla) AND name IN ('DESCRIPCION', 'Descripcion', 'Nombre', 'NOMBRE', 'Clave', 'CLAVE')
ORDER BY CASE name WHEN 'DESCRIPCION' THEN 0 WHEN 'Descripcion' THEN 1 WHEN 'Nombre' THEN 2 WHEN 'NOMBRE' THEN 3 WHEN 'Clave' THEN 4 ELSE 5 END", tabla);

            // A null result here turns AlmacenConTienda off even when the table and its id column
            // were found.
            string? colTienda = Es(@"
SELECT TOP 1 name FROM sys.columns
WHERE object_id = OBJECT_ID(@tabla) AND name IN ('IdTienda', 'idTienda', 'TiendaId')
ORDER BY CASE name WHEN 'IdTienda' THEN 0 WHEN 'idTienda' THEN 1 ELSE 2 END", tabla);

            return (tabla, colId, colDescripcion, colTienda);
        }

        /// <summary>
        /// Every column in the result has a fixed alias and type whether or not its source exists,
        /// so Leer never needs to know the schema. Missing sources become typed NULLs, empty
        /// strings or a constant true.
        /// </summary>
        internal static string ArmarSql(Columnas cols, bool soloActivas, bool porId = false)
        {
            // Numero también cae al id cuando la columna existe pero la fila no lo tiene.
            string numero = cols.Numero
                ? "ISNULL(TRY_CONVERT(INT, c.NumeroCaja), c.IdCaja)"
                : cols.NumeroLegado
                    ? "ISNULL(TRY_CONVERT(INT, c.Numero), c.IdCaja)"
                    : "c.IdCaja";
            // Con las dos columnas, manda Descripcion y se cae a Nombre cuando viene vacía.
            string descripcion = cols.Descripcion && cols.NombreLegado
                ? "LTRIM(RTRIM(COALESCE(NULLIF(LTRIM(RTRIM(CONVERT(NVARCHAR(200), c.Descripcion))), N''), CONVERT(NVARCHAR(200), c.Nombre), N'')))"
                : cols.Descripcion
                    ? "LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(200), c.Descripcion), N'')))"
                    : cols.NombreLegado
                        ? "LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(200), c.Nombre), N'')))"
                        : "CAST(N'' AS NVARCHAR(200))";
            // The store name is only available when both Cajas.IdTienda and a usable dbo.Tiendas
            // exist, since it comes from the join below.
            string idTienda = cols.IdTienda ? "c.IdTienda" : "CAST(NULL AS INT)";
            string tiendaLect = cols.IdTienda && cols.Tiendas
                ? "LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(200), t.Nombre), N'')))"
                : "CAST(N'' AS NVARCHAR(200))";
            string activa = cols.Activo ? "CAST(ISNULL(c.Activo, 1) AS BIT)" : "CAST(1 AS BIT)";
            string idAlmacen = cols.IdAlmacen ? "c.IdAlmacen" : "CAST(NULL AS INT)";
            // The column and table names found by probing are placed inside brackets and read
            // through the al alias of the warehouse join.
            string tiendaDelAlmacen = cols.AlmacenConTienda
                ? $"al.[{cols.AlmacenColTienda}]"
                : "CAST(NULL AS INT)";
            string joinTienda = cols.IdTienda && cols.Tiendas
                ? "LEFT JOIN dbo.Tiendas t ON t.IdTienda = c.IdTienda"
                : string.Empty;
            // The warehouse join is added on its own line after the store join, or alone when
            // there is no store join.
            if (cols.AlmacenConTienda)
                joinTienda += (joinTienda.Length > 0 ? Environment.NewLine : string.Empty)
                    + $"LEFT JOIN dbo.[{cols.AlmacenTabla}] al ON al.[{cols.AlmacenColId}] = c.IdAlmacen";

            var condiciones = new List<string>();
            // El filtro de activas sólo aplica si existe la columna Activo; una caja sin valor cuenta como activa.
            if (soloActivas && cols.Activo) condiciones.Add("ISNULL(c.Activo, 1) = 1");
            // Buscar supplies the @IdCaja parameter that this condition expects.
            if (porId) condiciones.Add("c.IdCaja = @IdCaja");
            string where = condiciones.Count > 0 ? "WHERE " + string.Join(" AND ", condiciones) : string.Empty;

            // IdCaja is always the final tiebreaker, so registers with the same number still come
            // back in a fixed order.
            string orden = cols.Numero || cols.NumeroLegado
                ? numero + ", c.IdCaja"
                : "c.IdCaja";
            // With store names available, registers are grouped by store first: for example ORDER
            // BY store name, number, IdCaja.
            string ordenDesempate = cols.IdTienda && cols.Tiendas
                ? tiendaLect + ", " + orden
                : orden;

            return $@"
SELECT c.IdCaja, {numero} AS Numero, {descripcion} AS Descripcion,
       {idTienda} AS IdTienda, {tiendaLect} AS Tienda, {activa} AS Activa, {idAlmacen} AS IdAlmacen,
       {tiendaDelAlmacen} AS TiendaDelAlmacen
FROM dbo.Cajas c
{joinTienda}
{where}
ORDER BY {ordenDesempate};";
        }
    }
}
