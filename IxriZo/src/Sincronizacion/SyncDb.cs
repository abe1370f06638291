/*
 * Reads SQL Server catalog metadata for dbo tables and applies batches of rows to a destination
 * database. The metadata covers column lists, blob columns, primary keys, identity columns and
 * declared types. Each write path creates a staging table through SyncSqlBuilder, bulk-copies the
 * DataTable into it keeping identity values, runs a MERGE or INSERT built by SyncSqlBuilder, then
 * drops the staging table, all inside the caller's transaction. Watermarks in dbo.SyncEstado are
 * keyed by table and direction, and AplicarLote writes the rows and the new watermark in one
 * transaction so they commit or roll back together. Log rows use a separate connection so a failed
 * log write cannot disturb the data transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;

namespace IxriZo.Sincronizacion
{
    /// <summary>
    /// Acceso SQL crudo en ADO.NET para el motor de sincronización.
    /// </summary>
    internal static class SyncDb
    {
        /// <summary>Columnas con tipo binario gigante (image / varbinary(max)): no se transportan.</summary>
        internal static HashSet<string> ColumnasBlob(SqlConnection cnn, string tabla)
        {
            // Case-insensitive set, so callers can test column names whatever casing they use.
            var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A max_length of -1 marks the (max) variant, so fixed-length varbinary(n) columns are
            // not reported.
            const string q = @"
SELECT c.name
FROM sys.columns c
JOIN sys.types  t ON t.user_type_id = c.user_type_id
WHERE c.object_id = OBJECT_ID(@t)
  AND (t.name = 'image' OR (t.name = 'varbinary' AND c.max_length = -1))";
            using var cmd = new SqlCommand(q, cnn);
            // The name is always qualified with dbo; an unknown table makes OBJECT_ID return NULL,
            // and the result is then empty rather than an error.
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            using var dr = cmd.ExecuteReader();
            while (dr.Read()) r.Add(dr.GetString(0));
            return r;
        }

        internal static List<string> Columnas(SqlConnection cnn, string tabla)
        {
            var r = new List<string>();
            // Computed columns are excluded, and ordering by column_id returns columns in declared
            // order.
            const string q = "SELECT c.name FROM sys.columns c WHERE c.object_id = OBJECT_ID(@t) AND c.is_computed = 0 ORDER BY c.column_id";
            using var cmd = new SqlCommand(q, cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            using var dr = cmd.ExecuteReader();
            while (dr.Read()) r.Add(dr.GetString(0));
            return r;
        }

        /// <summary>PK si es simple (1 columna); null si es compuesta.</summary>
        internal static string? PkSimple(SqlConnection cnn, string tabla)
        {
            const string q = @"
SELECT c.name
FROM sys.indexes i
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE i.object_id = OBJECT_ID(@t) AND i.is_primary_key = 1";
            using var cmd = new SqlCommand(q, cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            var l = new List<string>();
            using var dr = cmd.ExecuteReader();
            while (dr.Read()) l.Add(dr.GetString(0));
            // A table with no primary key also yields null, not only a composite key.
            return l.Count == 1 ? l[0] : null;
        }

        /// <summary>Columnas de la PK en orden de la clave, simples o compuestas.</summary>
        internal static List<string> Pk(SqlConnection cnn, string tabla)
        {
            // Unlike PkSimple, rows are ordered by key_ordinal so composite keys keep key order;
            // the list is empty when there is no primary key.
            const string q = @"
SELECT c.name
FROM sys.indexes i
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE i.object_id = OBJECT_ID(@t) AND i.is_primary_key = 1
ORDER BY ic.key_ordinal";
            using var cmd = new SqlCommand(q, cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            var l = new List<string>();
            using var dr = cmd.ExecuteReader();
            while (dr.Read()) l.Add(dr.GetString(0));
            return l;
        }

        /// <summary>Definición SQL (tipo con longitud, precisión o escala) de cada columna pedida, en el mismo orden.</summary>
        internal static List<string> TiposSql(SqlConnection cnn, string tabla, IReadOnlyList<string> columnas)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            const string q = @"
SELECT c.name, ty.name, c.max_length, c.precision, c.scale
FROM sys.columns c JOIN sys.types ty ON ty.user_type_id = c.user_type_id
WHERE c.object_id = OBJECT_ID(@t)";
            using (var cmd = new SqlCommand(q, cnn))
            {
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    string tipo = dr.GetString(1).ToLowerInvariant();
                    // max_length is in bytes, and -1 means (max).
                    short ml = dr.GetInt16(2);
                    string def;
                    switch (tipo)
                    {
                        case "char": case "varchar": case "binary": case "varbinary":
                            def = tipo + "(" + (ml == -1 ? "max" : ml.ToString()) + ")"; break;
                        case "nchar": case "nvarchar":
                            // Unicode types use two bytes per character, so nvarchar(50) has
                            // max_length 100, and 100 / 2 gives nvarchar(50).
                            def = tipo + "(" + (ml == -1 ? "max" : (ml / 2).ToString()) + ")"; break;
                        case "decimal": case "numeric":
                            // Precision and scale come from their own columns, so precision 18 and
                            // scale 2 give decimal(18,2).
                            def = $"{tipo}({dr.GetByte(3)},{dr.GetByte(4)})"; break;
                        case "time": case "datetime2": case "datetimeoffset":
                            // For these types the fractional-seconds precision is stored in scale,
                            // so scale 7 gives datetime2(7).
                            def = $"{tipo}({dr.GetByte(4)})"; break;
                        default:
                            // Every other type is emitted as its bare sys.types name, found
                            // through user_type_id.
                            def = tipo; break;
                    }
                    // Keyed by column name case-insensitively, so caller column names need not
                    // match catalog casing.
                    map[dr.GetString(0)] = def;
                }
            }
            var salida = new List<string>();
            // Output follows the caller's column order, not catalog order, and throws on the first
            // requested column the table lacks.
            foreach (string c in columnas)
            {
                if (!map.TryGetValue(c, out string? t))
                    throw new InvalidOperationException($"La columna {c} no existe en {tabla}.");
                salida.Add(t!);
            }
            return salida;
        }

        internal static string? ColumnaIdentidadEntre(SqlConnection cnn, string tabla, IReadOnlyList<string> columnas)
        {
            const string q = "SELECT name FROM sys.identity_columns WHERE object_id = OBJECT_ID(@t)";
            using var cmd = new SqlCommand(q, cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            // ExecuteScalar gives the first row's name, or null when the table has no identity
            // column.
            string? ident = cmd.ExecuteScalar() as string;
            // The identity column is returned only if it is among the transported columns
            // (case-insensitive match); otherwise null.
            return ident != null && columnas.Contains(ident, StringComparer.OrdinalIgnoreCase) ? ident : null;
        }

        /// <summary>Upsert con PK compuesta: SqlBulkCopy a la temporal + MERGE + DROP.</summary>
        internal static void AplicarUpsertsCompuesta(SqlConnection cnnDestino, SqlTransaction tx, string tabla,
            IReadOnlyList<string> pk, IReadOnlyList<string> columnas, string? columnaIdentity, DataTable lote, IReadOnlyCollection<string>? noActualizar = null)
        {
            // The staging table has the given columns, and later steps reach it only through
            // NombreTemporal, so both builders must agree on the name.
            using (var cm = new SqlCommand(SyncSqlBuilder.ConstruirCreateTemporal(tabla, columnas), cnnDestino, tx))
                cm.ExecuteNonQuery();

            // KeepIdentity copies the batch's identity values as they are instead of letting the
            // server generate new ones.
            using (var bulk = new SqlBulkCopy(cnnDestino, SqlBulkCopyOptions.KeepIdentity, tx))
            {
                bulk.DestinationTableName = SyncSqlBuilder.NombreTemporal(tabla);
                bulk.BulkCopyTimeout = 120;
                // Mapping is by name, so lote must have columns with these names, and lote columns
                // not listed are not copied.
                foreach (string c in columnas) bulk.ColumnMappings.Add(c, c);
                bulk.WriteToServer(lote);
            }
            // MERGE matches on every column of the composite key; noActualizar columns are left
            // untouched on update, and the timeout is 120 seconds.
            SqlCommand cmMerge = new SqlCommand(SyncSqlBuilder.ConstruirMergeCompuesta(tabla, pk, columnas, columnaIdentity, noActualizar), cnnDestino, tx);
            cmMerge.CommandTimeout = 120;
            using (var cm = cmMerge) cm.ExecuteNonQuery();

            // The drop runs only after the MERGE succeeds, because an exception in any earlier
            // step leaves the method before this line.
            using (var cm = new SqlCommand($"DROP TABLE {SyncSqlBuilder.NombreTemporal(tabla)};", cnnDestino, tx))
                cm.ExecuteNonQuery();
        }

        internal static bool PkEsIdentidad(SqlConnection cnn, string tabla, string pk)
        {
            const string q = "SELECT COUNT(1) FROM sys.identity_columns WHERE object_id = OBJECT_ID(@t) AND name = @c";
            using var cmd = new SqlCommand(q, cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", pk);
            // The count is 1 only when the named column is the table's identity column; a missing
            // table or another column gives 0 and false.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        // ---- SyncEstado / SyncLog (SQL destino) ----

        /// <summary>byte[8] o el cero si no hay marca: corrida incremental desde el comienzo.</summary>
        internal static byte[] LeerMarca(SqlConnection cnnDestino, string tabla, string direccion)
        {
            // SyncEstado holds at most one watermark per table and direction pair, as read here
            // and written by GuardarMarca.
            const string q = "SELECT MarcaAgua FROM dbo.SyncEstado WHERE Tabla=@t AND Direccion=@d";
            using var cmd = new SqlCommand(q, cnnDestino);
            cmd.Parameters.AddWithValue("@t", tabla);
            cmd.Parameters.AddWithValue("@d", direccion);
            // No row, or a NULL MarcaAgua, falls back to SyncMarcaAgua.Cero, so the first
            // incremental run starts from the beginning.
            return cmd.ExecuteScalar() as byte[] ?? SyncMarcaAgua.Cero;
        }

        internal static void GuardarMarca(SqlConnection cnn, SqlTransaction tx, string tabla, string direccion, byte[] marca, int filas)
        {
            // The upsert adds filas to FilasAcum on update and starts it at filas on insert;
            // UltimaCorrida uses the SQL expression from HorarioSistema.SqlAhora, inlined into the
            // text.
            string q = $@"
MERGE dbo.SyncEstado AS d
USING (SELECT @t AS Tabla, @dir AS Direccion) AS o ON d.Tabla=o.Tabla AND d.Direccion=o.Direccion
WHEN MATCHED THEN UPDATE SET MarcaAgua=@m, UltimaCorrida={HorarioSistema.SqlAhora()}, FilasAcum=d.FilasAcum+@f
WHEN NOT MATCHED THEN INSERT (Tabla, Direccion, MarcaAgua, UltimaCorrida, FilasAcum)
VALUES (@t, @dir, @m, {HorarioSistema.SqlAhora()}, @f);";
            using var cmd = new SqlCommand(q, cnn, tx);
            cmd.Parameters.AddWithValue("@t", tabla);
            cmd.Parameters.AddWithValue("@dir", direccion);
            // Declared as Binary with length 8 to match the eight-byte watermark.
            cmd.Parameters.Add("@m", System.Data.SqlDbType.Binary, 8).Value = marca;
            cmd.Parameters.AddWithValue("@f", filas);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Bitácora en conexión propia: si la de datos falla, el log queda igual (y viceversa).</summary>
        internal static void RegistrarLog(string csDestino, string tabla, string direccion, int filas, long duracionMs, string? error)
        {
            // Every step is wrapped, including opening the connection, so any failure only reaches
            // AppLogger.Debug and is never rethrown.
            try
            {
                using var cnn = new SqlConnection(csDestino);
                cnn.Open();
                // The IF guard makes this a no-op on databases without a SyncLog table.
                const string q = @"
IF OBJECT_ID(N'dbo.SyncLog','U') IS NOT NULL
INSERT INTO dbo.SyncLog (Tabla, Direccion, Filas, DuracionMs, Error)
VALUES (@t, @d, @f, @ms, @e);";
                using var cmd = new SqlCommand(q, cnn);
                cmd.Parameters.AddWithValue("@t", tabla);
                cmd.Parameters.AddWithValue("@d", direccion);
                cmd.Parameters.AddWithValue("@f", filas);
                // Clamps the duration before the int cast, so a value beyond int.MaxValue is
                // stored as int.MaxValue instead of overflowing.
                cmd.Parameters.AddWithValue("@ms", (int)Math.Min(duracionMs, int.MaxValue));
                // A null error is sent as DBNull so the column stores SQL NULL.
                cmd.Parameters.AddWithValue("@e", (object?)error ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Un fallo escribiendo la bitácora no debe tapar el resultado real de la sincronización.
                AppLogger.Debug("[SyncDb.Log] " + ex.Message);
            }
        }

        /// <summary>
        /// Upsert del lote + avance de marca, todo en UNA transacción: si algo cae a medio
        /// camino, la marca no se mueve y la próxima corrida reintenta lo mismo (idempotente).
        /// </summary>
        internal static void AplicarLote(SqlConnection cnnDestino, string tabla, string pk, IReadOnlyList<string> columnas,
            bool pkEsIdentity, DataTable lote, string direccion, byte[] nuevaMarca, IReadOnlyCollection<string>? noActualizar = null)
        {
            // If anything throws before Commit, disposing the uncommitted transaction rolls back
            // both the upsert and the watermark.
            using var tx = cnnDestino.BeginTransaction();
            AplicarUpserts(cnnDestino, tx, tabla, pk, columnas, pkEsIdentity, lote, noActualizar: noActualizar);
            // The rows counted are the rows in the batch, not the rows the MERGE actually changed.
            GuardarMarca(cnnDestino, tx, tabla, direccion, nuevaMarca, lote.Rows.Count);
            tx.Commit();
        }

        /// <summary>
        /// SqlBulkCopy (conservando valores de identidad) a la temporal + SQL previo opcional + MERGE + DROP.
        /// noActualizar: columnas que el MERGE no pisa al actualizar.
        /// </summary>
        internal static void AplicarUpserts(SqlConnection cnnDestino, SqlTransaction tx, string tabla, string pk,
            IReadOnlyList<string> columnas, bool pkEsIdentity, DataTable lote,
            IReadOnlyList<string>? sqlAntesDelMerge = null, IReadOnlyCollection<string>? noActualizar = null)
        {
            using (var cm = new SqlCommand(SyncSqlBuilder.ConstruirCreateTemporal(tabla, columnas), cnnDestino, tx))
                cm.ExecuteNonQuery();

            using (var bulk = new SqlBulkCopy(cnnDestino, SqlBulkCopyOptions.KeepIdentity, tx))
            {
                bulk.DestinationTableName = SyncSqlBuilder.NombreTemporal(tabla);
                bulk.BulkCopyTimeout = 120;
                foreach (string c in columnas) bulk.ColumnMappings.Add(c, c);
                bulk.WriteToServer(lote);
            }

            // Optional statements run after the staging table is filled and before the MERGE, in
            // the same transaction, so they can work on the staged rows; a null list runs nothing.
            foreach (string sql in sqlAntesDelMerge ?? Array.Empty<string>())
            {
                using var cm = new SqlCommand(sql, cnnDestino, tx) { CommandTimeout = 120 };
                cm.ExecuteNonQuery();
            }

            // Single-column key variant; pkEsIdentity is passed to the builder along with the
            // columns excluded from update.
            SqlCommand cmMerge = new SqlCommand(SyncSqlBuilder.ConstruirMerge(tabla, pk, columnas, pkEsIdentity, noActualizar), cnnDestino, tx);
            cmMerge.CommandTimeout = 120;
            using (var cm = cmMerge) cm.ExecuteNonQuery();

            using (var cm = new SqlCommand($"DROP TABLE {SyncSqlBuilder.NombreTemporal(tabla)};", cnnDestino, tx))
                cm.ExecuteNonQuery();
        }

        /// <summary>
        /// Como AplicarUpserts pero solo inserta las filas nuevas: cuenta en la temporal las
        /// que faltan en destino y, si hay alguna, las inserta. Devuelve cuántas eran.
        /// </summary>
        internal static int AplicarSoloAltas(SqlConnection cnnDestino, SqlTransaction tx, string tabla, string pk,
            IReadOnlyList<string> columnas, bool pkEsIdentity, DataTable lote)
        {
            using (var cm = new SqlCommand(SyncSqlBuilder.ConstruirCreateTemporal(tabla, columnas), cnnDestino, tx))
                cm.ExecuteNonQuery();

            using (var bulk = new SqlBulkCopy(cnnDestino, SqlBulkCopyOptions.KeepIdentity, tx))
            {
                bulk.DestinationTableName = SyncSqlBuilder.NombreTemporal(tabla);
                bulk.BulkCopyTimeout = 120;
                foreach (string c in columnas) bulk.ColumnMappings.Add(c, c);
                bulk.WriteToServer(lote);
            }

            int insertadas;
            // Counts staged rows the builder's query finds missing from the destination, before
            // anything is inserted.
            using (var cmCuenta = new SqlCommand(SyncSqlBuilder.ConstruirConteoSoloAltas(tabla, pk), cnnDestino, tx) { CommandTimeout = 120 })
                insertadas = Convert.ToInt32(cmCuenta.ExecuteScalar() ?? 0);

            // The INSERT is skipped when nothing is new.
            if (insertadas > 0)
            {
                using var cm = new SqlCommand(SyncSqlBuilder.ConstruirInsertSoloAltas(tabla, pk, columnas, pkEsIdentity), cnnDestino, tx) { CommandTimeout = 120 };
                cm.ExecuteNonQuery();
            }

            using (var cm = new SqlCommand($"DROP TABLE {SyncSqlBuilder.NombreTemporal(tabla)};", cnnDestino, tx))
                cm.ExecuteNonQuery();

            // Returns the count taken before the insert, not the rows affected reported by the
            // INSERT itself.
            return insertadas;
        }
    }
}
