/*
 * Schema probes and optional-column writes used while saving sales documents. Each probe asks SQL
 * Server's COL_LENGTH or OBJECT_ID about an object in the dbo schema. The Guardar methods update a
 * column only after a probe finds it, running on the caller's transaction and logging instead of
 * throwing when something fails. Answers are kept in process-wide ConcurrentDictionary caches
 * keyed by table or table.column, so a column added while the program runs can stay unseen until
 * restart. Only _columnaExisteEnTrx avoids that for absent columns, because it stores positive
 * answers alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Ventas
{
    public static class DocumentoVentaSql
    {
        /// <summary>
        /// Shared by ColumnaExisteTrx and the transactional branch of ColumnaExiste. Only true is
        /// stored, so a missing column is queried again on every call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _columnaExisteEnTrx = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stores both true and false for lookups made on a fresh connection, so a column once
        /// found missing is never rechecked in this process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _cacheColumnaExiste = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by bare table name and filled only through GuardarIepsDetalle.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _cacheColIeps = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private static readonly ConcurrentDictionary<string, bool> _cacheColCantAux = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the default, case-sensitive comparer, unlike the other caches. It is only given the
        /// literal "DetalleVentas".
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _cacheColTallaDet = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Keyed as "DetalleVentas.&lt;column&gt;" and stores false as well as true.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _cacheColNivelLista = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// COL_LENGTH returns NULL, seen here as DBNull, when the table or column does not exist. A
        /// query error is logged and answered false without being cached, so the next call retries.
        /// </summary>
        internal static bool ColumnaExisteTrx(SqlTransaction trx, string tabla, string columna)
        {
            string key = tabla + "." + columna;
            if (_columnaExisteEnTrx.ContainsKey(key))
            {
                return true;
            }
            try
            {
                using SqlCommand sqlCommand = new SqlCommand("SELECT COL_LENGTH(@t, @c)", trx.Connection, trx);
                // The table name is prefixed with dbo., so callers pass a bare name such as
                // "Ventas".
                sqlCommand.Parameters.AddWithValue("@t", "dbo." + tabla);
                sqlCommand.Parameters.AddWithValue("@c", columna);
                object resultado = sqlCommand.ExecuteScalar();
                bool existe = resultado != null && resultado != DBNull.Value;
                if (existe)
                {
                    _columnaExisteEnTrx[key] = true;
                }
                return existe;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DocumentoVentaSql] " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// With a transaction, the query runs on that connection and shares the positive-only
        /// cache. Without one, it opens its own connection through SqlConnectionFactory and caches
        /// either answer. Neither branch catches errors, so a failed query throws to the caller.
        /// </summary>
        internal static bool ColumnaExiste(string tabla, string columna, SqlTransaction trx = null)
        {
            if (trx != null)
            {
                string key = tabla + "." + columna;
                if (_columnaExisteEnTrx.ContainsKey(key))
                {
                    return true;
                }
                using SqlCommand sqlCommand = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@Tabla, @Columna) IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                sqlCommand.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
                sqlCommand.Parameters.AddWithValue("@Columna", columna);
                // The CASE always yields 1 or 0, never NULL, so Convert.ToInt32 always gets a
                // number.
                bool existeEnTrx = Convert.ToInt32(sqlCommand.ExecuteScalar()) == 1;
                if (existeEnTrx)
                {
                    _columnaExisteEnTrx[key] = true;
                }
                return existeEnTrx;
            }
            string clave = tabla + "." + columna;
            if (_cacheColumnaExiste.TryGetValue(clave, out var value))
            {
                return value;
            }
            using SqlConnection sqlConnection = SqlConnectionFactory.OpenNew("ColumnaExiste");
            using SqlCommand cmdSinTrx = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@Tabla, @Columna) IS NULL THEN 0 ELSE 1 END", sqlConnection);
            cmdSinTrx.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
            cmdSinTrx.Parameters.AddWithValue("@Columna", columna);
            bool existe = Convert.ToInt32(cmdSinTrx.ExecuteScalar()) == 1;
            // Cached even when false.
            _cacheColumnaExiste[clave] = existe;
            return existe;
        }

        internal static string ObtenerColumnaObservaciones(string tabla, SqlTransaction trx)
        {
            // The order decides the result: a table with both Notas and Comentario yields
            // Comentario. Null means none of the five exist, and the caller has no notes column to
            // write.
            string[] candidatas = new string[5] { "Observaciones", "Comentario", "Comentarios", "Notas", "Nota" };
            foreach (string columna in candidatas)
            {
                if (ColumnaExiste(tabla, columna, trx))
                {
                    return columna;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks dbo.Ventas only and caches nothing, so each call costs one query. Errors become
        /// false.
        /// </summary>
        internal static bool VentasColumnaExiste(SqlTransaction trx, string columna)
        {
            try
            {
                using SqlCommand sqlCommand = new SqlCommand("SELECT COL_LENGTH('dbo.Ventas', @c)", trx.Connection, trx);
                sqlCommand.Parameters.AddWithValue("@c", columna);
                object resultado = sqlCommand.ExecuteScalar();
                return resultado != null && resultado != DBNull.Value;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DocumentoVentaSql] " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Type 'P' matches only stored procedures. Errors are not caught here.
        /// </summary>
        internal static bool ProcedimientoExiste(string nombre, SqlTransaction trx)
        {
            using SqlCommand sqlCommand = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@sp, 'P') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
            sqlCommand.Parameters.AddWithValue("@sp", "dbo." + nombre);
            return Convert.ToInt32(sqlCommand.ExecuteScalar()) == 1;
        }

        internal static void GuardarIdVendedor(SqlTransaction trx, int idVenta, int idVendedor)
        {
            // Non-positive ids, or a transaction without a connection, make this a silent no-op.
            if (idVenta <= 0 || idVendedor <= 0 || trx?.Connection == null)
            {
                return;
            }
            try
            {
                using SqlCommand sqlCommand = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Ventas','IdVendedor') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                // The column check runs on every call, without a cache. The ?? 0 covers a null
                // scalar.
                if (Convert.ToInt32(sqlCommand.ExecuteScalar() ?? 0) != 0)
                {
                    using SqlCommand cmdActualizar = new SqlCommand("UPDATE dbo.Ventas SET IdVendedor=@v WHERE IdVenta=@id", trx.Connection, trx);
                    cmdActualizar.Parameters.AddWithValue("@v", idVendedor);
                    cmdActualizar.Parameters.AddWithValue("@id", idVenta);
                    // An unknown IdVenta updates zero rows, and that is not reported.
                    cmdActualizar.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DocumentoVentaSql] IdVendedor venta: " + ex.Message);
            }
        }

        internal static void GuardarIepsEncabezado(SqlTransaction trx, string tabla, string columnaId, int id, decimal ieps)
        {
            if (id <= 0 || trx?.Connection == null)
            {
                return;
            }
            try
            {
                using SqlCommand sqlCommand = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,'IEPS') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                sqlCommand.Parameters.AddWithValue("@t", "dbo." + tabla);
                if (Convert.ToInt32(sqlCommand.ExecuteScalar() ?? 0) == 1)
                {
                    using SqlCommand cmdActualizar = new SqlCommand($"UPDATE dbo.[{tabla.Replace("]", "]]")}] SET IEPS = @ieps WHERE [{columnaId.Replace("]", "]]")}] = @id", trx.Connection, trx);
                    cmdActualizar.Parameters.AddWithValue("@ieps", ieps);
                    cmdActualizar.Parameters.AddWithValue("@id", id);
                    cmdActualizar.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DocumentoVentaSql] IEPS encabezado " + tabla + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Called per line. Unlike the header version, the IEPS check is cached per table, and the
        /// row is matched on the document id column plus Linea.
        /// </summary>
        internal static void GuardarIepsDetalle(SqlTransaction trx, string tabla, string colDocId, int idDoc, int linea, decimal ieps)
        {
            if (idDoc <= 0 || trx?.Connection == null)
            {
                return;
            }
            try
            {
                if (!ColumnaIepsExisteCache(trx, tabla))
                {
                    return;
                }
                using SqlCommand sqlCommand = new SqlCommand($"UPDATE dbo.[{tabla.Replace("]", "]]")}] SET IEPS = @ieps WHERE [{colDocId.Replace("]", "]]")}] = @id AND Linea = @linea", trx.Connection, trx);
                sqlCommand.Parameters.AddWithValue("@ieps", ieps);
                sqlCommand.Parameters.AddWithValue("@id", idDoc);
                sqlCommand.Parameters.AddWithValue("@linea", linea);
                sqlCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DocumentoVentaSql] IEPS detalle " + tabla + ": " + ex.Message);
            }
        }

        private static bool ColumnaIepsExisteCache(SqlTransaction trx, string tabla)
        {
            if (_cacheColIeps.TryGetValue(tabla, out var value))
            {
                return value;
            }
            bool existe = false;
            try
            {
                using SqlCommand sqlCommand = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,'IEPS') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                sqlCommand.Parameters.AddWithValue("@t", "dbo." + tabla);
                existe = Convert.ToInt32(sqlCommand.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DocumentoVentaSql] COL_LENGTH IEPS " + tabla + ": " + ex.Message);
            }
            // A failed probe stores false, so after one error the IEPS column is treated as
            // missing for the rest of the process.
            _cacheColIeps[tabla] = existe;
            return existe;
        }

        internal static void GuardarCantidadAuxiliarDetalle(SqlTransaction trx, int idVenta, int linea, decimal cantidadAuxiliar)
        {
            // Only positive auxiliary quantities are written. Zero leaves whatever the row already
            // holds.
            if (idVenta <= 0 || cantidadAuxiliar <= 0m || trx?.Connection == null)
            {
                return;
            }
            try
            {
                if (!ColumnaCantAuxExisteCache(trx, "DetalleVentas"))
                {
                    return;
                }
                using SqlCommand sqlCommand = new SqlCommand("UPDATE dbo.DetalleVentas SET CantidadAuxiliar = @aux WHERE IdVenta = @id AND Linea = @linea", trx.Connection, trx);
                sqlCommand.Parameters.AddWithValue("@aux", cantidadAuxiliar);
                sqlCommand.Parameters.AddWithValue("@id", idVenta);
                sqlCommand.Parameters.AddWithValue("@linea", linea);
                sqlCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DocumentoVentaSql] CantidadAuxiliar detalle: " + ex.Message);
            }
        }

        private static bool ColumnaCantAuxExisteCache(SqlTransaction trx, string tabla)
        {
            if (_cacheColCantAux.TryGetValue(tabla, out var value))
            {
                return value;
            }
            bool existe = false;
            try
            {
                using SqlCommand sqlCommand = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,'CantidadAuxiliar') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                sqlCommand.Parameters.AddWithValue("@t", "dbo." + tabla);
                existe = Convert.ToInt32(sqlCommand.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DocumentoVentaSql] COL_LENGTH CantidadAuxiliar " + tabla + ": " + ex.Message);
            }
            // As with IEPS, a probe error is cached as false.
            _cacheColCantAux[tabla] = existe;
            return existe;
        }

        internal static void GuardarTallaDetalle(SqlTransaction trx, int idVenta, int linea, int? idArticuloTalla)
        {
            // A null size id leaves the column untouched rather than clearing it.
            if (idVenta <= 0 || !idArticuloTalla.HasValue || trx?.Connection == null)
            {
                return;
            }
            try
            {
                if (!ColumnaTallaDetalleExisteCache(trx, "DetalleVentas"))
                {
                    return;
                }
                using SqlCommand sqlCommand = new SqlCommand("UPDATE dbo.DetalleVentas SET IdArticuloTalla = @iat WHERE IdVenta = @id AND Linea = @linea", trx.Connection, trx);
                sqlCommand.Parameters.AddWithValue("@iat", idArticuloTalla.Value);
                sqlCommand.Parameters.AddWithValue("@id", idVenta);
                sqlCommand.Parameters.AddWithValue("@linea", linea);
                sqlCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DocumentoVentaSql] Talla detalle: " + ex.Message);
            }
        }

        private static bool ColumnaTallaDetalleExisteCache(SqlTransaction trx, string tabla)
        {
            if (_cacheColTallaDet.TryGetValue(tabla, out var value))
            {
                return value;
            }
            bool existe = false;
            try
            {
                using SqlCommand sqlCommand = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,'IdArticuloTalla') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                sqlCommand.Parameters.AddWithValue("@t", "dbo." + tabla);
                existe = Convert.ToInt32(sqlCommand.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DocumentoVentaSql] COL_LENGTH IdArticuloTalla " + tabla + ": " + ex.Message);
            }
            _cacheColTallaDet[tabla] = existe;
            return existe;
        }

        internal static void GuardarNivelListaDetalle(SqlTransaction trx, int idVenta, int linea, int? nivelPrecio, int? idListaPrecio)
        {
            if (idVenta <= 0 || trx?.Connection == null)
            {
                return;
            }
            // Nothing to write when both values are null.
            if (!nivelPrecio.HasValue && !idListaPrecio.HasValue)
            {
                return;
            }
            try
            {
                // Each column is probed separately, so either one can be written without the
                // other.
                bool hayNivel = ColumnaDetVtaExisteCache(trx, "NivelPrecio");
                bool hayLista = ColumnaDetVtaExisteCache(trx, "IdListaPrecio");
                if (!hayNivel && !hayLista)
                {
                    return;
                }
                // The SET list holds only columns that exist. With both present, nivelPrecio 3 and
                // idListaPrecio null give "NivelPrecio = @nivel, IdListaPrecio = @lista" with
                // @lista as DBNull, so the stored list id becomes NULL.
                List<string> asignaciones = new List<string>();
                if (hayNivel)
                {
                    asignaciones.Add("NivelPrecio = @nivel");
                }
                if (hayLista)
                {
                    asignaciones.Add("IdListaPrecio = @lista");
                }
                using SqlCommand sqlCommand = new SqlCommand("UPDATE dbo.DetalleVentas SET " + string.Join(", ", asignaciones) + " WHERE IdVenta = @id AND Linea = @linea", trx.Connection, trx);
                if (hayNivel)
                {
                    sqlCommand.Parameters.AddWithValue("@nivel", nivelPrecio ?? ((object)DBNull.Value));
                }
                if (hayLista)
                {
                    sqlCommand.Parameters.AddWithValue("@lista", idListaPrecio ?? ((object)DBNull.Value));
                }
                sqlCommand.Parameters.AddWithValue("@id", idVenta);
                sqlCommand.Parameters.AddWithValue("@linea", linea);
                sqlCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[DocumentoVentaSql] nivel/lista detalle: " + ex.Message);
            }
        }

        /// <summary>
        /// Caches ColumnaExisteTrx's answer, including false. Because that method turns errors into
        /// false, one failed probe hides the column for the life of the process.
        /// </summary>
        private static bool ColumnaDetVtaExisteCache(SqlTransaction trx, string columna)
        {
            string key = "DetalleVentas." + columna;
            if (_cacheColNivelLista.TryGetValue(key, out var value))
            {
                return value;
            }
            bool existe = ColumnaExisteTrx(trx, "DetalleVentas", columna);
            _cacheColNivelLista[key] = existe;
            return existe;
        }

        /// <summary>
        /// Returns Folio as text. It returns the id itself when Folio is NULL, when no row matches
        /// (null scalar) or when the query throws. For example, id 57 with no folio gives "57".
        /// </summary>
        internal static string ObtenerFolioVenta(int idVenta, SqlTransaction trx)
        {
            try
            {
                using SqlCommand sqlCommand = new SqlCommand("SELECT TOP 1 ISNULL(Folio, CAST(@IdVenta AS nvarchar(30))) FROM Ventas WHERE IdVenta = @IdVenta", trx.Connection, trx);
                sqlCommand.Parameters.AddWithValue("@IdVenta", idVenta);
                return sqlCommand.ExecuteScalar()?.ToString() ?? idVenta.ToString();
            }
            catch
            {
                return idVenta.ToString();
            }
        }
    }
}
