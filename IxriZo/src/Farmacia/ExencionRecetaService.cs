/*
 * Keeps an in-memory catalog of customer types exempt from prescriptions and records which sale
 * lines used an exemption. SondearEsquema checks once whether both exemption tables exist and
 * remembers the answer in _disponible. Listar fills _cache lazily under the same lock, and only
 * when that check passes. Guardar and Desactivar write on a connection of their own and then call
 * Refrescar, which clears both cached values so the next read checks again and reloads.
 * RegistrarEnTrx does not use the cache; it writes log rows inside the caller's transaction.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Core.Farmacia;
using IxriZo.Helpers;

namespace IxriZo.Farmacia
{
    /// <summary>
    /// Tipo de cliente exento de receta — se lee de la tabla RecetaExencionTipoCliente.
    /// </summary>
    public sealed class ExencionTipoCliente
    {
        /// <summary>
        /// Guardar treats a value above zero as an existing row to update; zero or a negative value
        /// makes it insert.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// tipo de cliente.
        /// </summary>
        public string Tipo { get; set; } = string.Empty;
        /// <summary>
        /// Guardar builds the canonical Tipo from this text, not from Tipo, and stores this text
        /// trimmed.
        /// </summary>
        public string TipoMostrar { get; set; } = string.Empty;
        /// <summary>
        /// motivo.
        /// </summary>
        public string Motivo { get; set; } = string.Empty;
        /// <summary>
        /// Listar reads a NULL column as false, and Desactivar sets it to false instead of deleting
        /// the row.
        /// </summary>
        public bool Activo { get; set; } = true;
        /// <summary>
        /// usuario alta.
        /// </summary>
        public string UsuarioAlta { get; set; } = string.Empty;
        /// <summary>
        /// Fecha de alta.
        /// </summary>
        public DateTime FechaAlta { get; set; }
    }

    /// <summary>
    /// Conjunto de tipos de cliente exentos de receta médica (tabla RecetaExencionTipoCliente).
    /// Al guardar, el tipo se lleva a su forma canónica
    /// (<see cref="IxriZo.Core.Clientes.TipoClienteNormalizador"/>).
    /// </summary>
    public static class ExencionRecetaService
    {
        /// <summary>
        /// Catálogo en caché; null obliga a releerlo.
        /// </summary>
        private static List<ExencionTipoCliente>? _cache;
        /// <summary>
        /// Null means no definite answer yet. It stays null after a SinRespuesta result, so the
        /// next call asks the database again.
        /// </summary>
        private static bool? _disponible;
        /// <summary>
        /// Guards both _cache and _disponible. Listar calls EsquemaDisponible while holding it,
        /// which works because a C# lock can be re-entered by the same thread.
        /// </summary>
        private static readonly object _candado = new();

        /// <summary>Forzar a releer la tabla en la próxima consulta.</summary>
        public static void Refrescar()
        {
            // Clearing both fields makes the next Listar check the tables again as well as reread
            // the catalog.
            lock (_candado) { _cache = null; _disponible = null; }
        }

        /// <summary>
        /// Returns the remembered Si/No while one is cached; otherwise it asks SondaEsquema whether
        /// both RecetaExencionTipoCliente and RecetaExencionBitacora exist.
        /// </summary>
        internal static ResultadoSonda SondearEsquema()
        {
            lock (_candado)
            {
                if (_disponible != null) return _disponible.Value ? ResultadoSonda.Si : ResultadoSonda.No;
                var res = SondaEsquema.Preguntar(nameof(ExencionRecetaService),
                    "SELECT CASE WHEN OBJECT_ID(N'dbo.RecetaExencionTipoCliente', N'U') IS NOT NULL " +
                    "AND OBJECT_ID(N'dbo.RecetaExencionBitacora', N'U') IS NOT NULL THEN 1 ELSE 0 END");
                // Only a definite answer is kept; a no-answer result is passed back to the caller
                // but is not cached.
                if (res.Estado != EstadoEsquema.SinRespuesta) _disponible = res.Disponible;
                return res;
            }
        }

        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        /// <summary>
        /// Tipos de cliente exentos activos, en la forma canónica guardada, para comparar contra el tipo de cliente de la venta.
        /// </summary>
        public static IReadOnlyList<string> TiposExentos()
        {
            var lista = new List<string>();
            // Returns the stored canonical Tipo, not TipoMostrar, in TipoCliente order, since that
            // is how Listar loads the cache.
            foreach (var e in Listar(soloActivos: true))
                lista.Add(e.Tipo);
            return lista;
        }

        /// <summary>
        /// Listar.
        /// </summary>
        public static List<ExencionTipoCliente> Listar(bool soloActivos)
        {
            // Loading and filtering both happen under the lock, so a concurrent caller cannot see
            // a half-filled cache.
            lock (_candado)
            {
                if (_cache == null)
                {
                    // The empty list is cached before any query. When the tables are missing it
                    // stays empty until Refrescar, which avoids a new query on every call.
                    _cache = new List<ExencionTipoCliente>();
                    if (EsquemaDisponible())
                    {
                        try
                        {
                            using var cnn = SqlConnectionFactory.OpenNew();
                            using var cmd = new SqlCommand(
                                "SELECT IdExencion, TipoCliente, TipoMostrar, Motivo, Activo, UsuarioAlta, FechaAlta " +
                                "FROM dbo.RecetaExencionTipoCliente ORDER BY TipoCliente", cnn);
                            using var dr = cmd.ExecuteReader();
                            while (dr.Read())
                            {
                                _cache.Add(new ExencionTipoCliente
                                {
                                    Id = dr.GetInt32(0),
                                    Tipo = dr.IsDBNull(1) ? string.Empty : dr.GetString(1),
                                    TipoMostrar = dr.IsDBNull(2) ? string.Empty : dr.GetString(2),
                                    Motivo = dr.IsDBNull(3) ? string.Empty : dr.GetString(3),
                                    Activo = !dr.IsDBNull(4) && dr.GetBoolean(4),
                                    UsuarioAlta = dr.IsDBNull(5) ? string.Empty : dr.GetString(5),
                                    FechaAlta = dr.IsDBNull(6) ? DateTime.MinValue : dr.GetDateTime(6)
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Drops rows read before the failure and caches an empty catalog, so
                            // callers see no exempt types until Refrescar.
                            _cache = new List<ExencionTipoCliente>();
                            AppLogger.Debug("[EXENCION] No se pudo leer el catálogo: " + ex.Message);
                        }
                    }
                }
                // Each call gets a new list, so callers cannot change the cached list, but the
                // ExencionTipoCliente objects in it are the cached ones.
                var res = new List<ExencionTipoCliente>();
                foreach (var e in _cache)
                    if (!soloActivos || e.Activo)
                        res.Add(e);
                return res;
            }
        }

        /// <summary>
        /// Guardar.
        /// </summary>
        public static void Guardar(ExencionTipoCliente e, string usuario)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            // A blank TipoMostrar normalizes to an empty string and is rejected before any
            // connection is opened.
            string canon = IxriZo.Core.Clientes.TipoClienteNormalizador.Normalizar(e.TipoMostrar);
            if (canon.Length == 0)
                throw new InvalidOperationException("Escriba el tipo de cliente.");

            using var cnn = SqlConnectionFactory.OpenNew();
            // The update leaves UsuarioAlta and FechaAlta as they are; only the insert sets
            // UsuarioAlta.
            if (e.Id > 0)
            {
                using var cmd = new SqlCommand(
                    "UPDATE dbo.RecetaExencionTipoCliente SET TipoCliente=@t, TipoMostrar=@tm, Motivo=@m, Activo=@a WHERE IdExencion=@id", cnn);
                cmd.Parameters.AddWithValue("@t", canon);
                // A null TipoMostrar or Motivo is sent as DBNull; other values are sent trimmed.
                cmd.Parameters.AddWithValue("@tm", (object?)e.TipoMostrar?.Trim() ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@m", (object?)e.Motivo?.Trim() ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@a", e.Activo);
                cmd.Parameters.AddWithValue("@id", e.Id);
                cmd.ExecuteNonQuery();
            }
            else
            {
                using var cmd = new SqlCommand(
                    "INSERT INTO dbo.RecetaExencionTipoCliente (TipoCliente, TipoMostrar, Motivo, Activo, UsuarioAlta) " +
                    "VALUES (@t, @tm, @m, @a, @u)", cnn);
                cmd.Parameters.AddWithValue("@t", canon);
                cmd.Parameters.AddWithValue("@tm", (object?)e.TipoMostrar?.Trim() ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@m", (object?)e.Motivo?.Trim() ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@a", e.Activo);
                // A null user is stored as an empty string. FechaAlta is not supplied by this
                // insert.
                cmd.Parameters.AddWithValue("@u", usuario ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
            // The write has already succeeded; clearing the cache makes the next Listar reread the
            // table.
            Refrescar();
        }

        /// <summary>
        /// Desactiva la exención (no la borra).
        /// </summary>
        public static void Desactivar(int id)
        {
            // Does not check the schema and does not catch exceptions. An unknown id updates no
            // rows, without an error.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "UPDATE dbo.RecetaExencionTipoCliente SET Activo = 0 WHERE IdExencion = @id", cnn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            Refrescar();
        }

        /// <summary>
        /// True si el artículo es controlado (según <see cref="ExencionRecetaCliente.CondicionControladoSql"/>).
        /// A prueba de fallos: ante un error responde true.
        /// </summary>
        public static bool EsControlado(int idArticulo)
        {
            // Ids of zero or below count as not controlled without a query, while a query error
            // counts as controlled.
            if (idArticulo <= 0) return false;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // When ArticulosControlados is missing, the query returns 0, meaning not
                // controlled. Otherwise the condition comes from
                // ExencionRecetaCliente.CondicionControladoSql and is tested against @id.
                using var cmd = new SqlCommand(
                    "IF OBJECT_ID(N'dbo.ArticulosControlados', N'U') IS NULL SELECT 0 ELSE " +
                    "SELECT CASE WHEN " + ExencionRecetaCliente.CondicionControladoSql("@id") + " THEN 1 ELSE 0 END", cnn);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                // A null scalar is read as 0, meaning not controlled.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[EXENCION] No se pudo revisar si el artículo es controlado: " + ex.Message);
                return true; // ante la duda no se abre el paso a la exención
            }
        }

        /// <summary>
        /// Returns true at the first row that is not deleted and whose RecetaExenta is true. A null
        /// table, an empty table or a missing column gives false, and DBNull values are skipped.
        /// </summary>
        public static bool HayRenglonesExentos(System.Data.DataTable? dtDetalle)
        {
            if (dtDetalle == null || dtDetalle.Rows.Count == 0 || !dtDetalle.Columns.Contains("RecetaExenta"))
                return false;
            foreach (System.Data.DataRow r in dtDetalle.Rows)
            {
                // Reading a field of a Deleted DataRow throws, so such rows are skipped before
                // RecetaExenta is read.
                if (r.RowState == System.Data.DataRowState.Deleted
                    || r["RecetaExenta"] == DBNull.Value) continue;
                if (Convert.ToBoolean(r["RecetaExenta"])) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the caller's connection and transaction, so the log rows commit or roll back
        /// with the sale. Returns the number of rows inserted, which is 0 when there is no
        /// transaction connection, no detail rows or no RecetaExenta column.
        /// </summary>
        public static int RegistrarEnTrx(SqlTransaction trx, int idVenta, string? folioVenta, int idCliente,
            string? nombreCliente, string? tipoCliente, System.Data.DataTable? dtDetalle,
            string usuario, int idTienda, int idCaja)
        {
            if (trx?.Connection == null || dtDetalle == null || dtDetalle.Rows.Count == 0) return 0;
            if (!dtDetalle.Columns.Contains("RecetaExenta")) return 0;
            int n = 0;
            foreach (System.Data.DataRow r in dtDetalle.Rows)
            {
                if (r.RowState == System.Data.DataRowState.Deleted) continue;
                if (r["RecetaExenta"] == DBNull.Value || !Convert.ToBoolean(r["RecetaExenta"])) continue;
                using var cmd = new SqlCommand(
                    "INSERT INTO dbo.RecetaExencionBitacora (IdVenta, FolioVenta, IdCliente, NombreCliente, TipoCliente, " +
                    "IdArticulo,  ClaveArticulo, Descripcion, Cantidad, Usuario, IdTienda, IdCaja, Motivo) " +
                    "VALUES (@v, @fv, @cli, @ncli, @tipo, @art, @clave, @desc, @cant, @u, @t, @c, @mot)", trx.Connection, trx);
                // Ids of zero or below are stored as NULL; for example, idVenta 0 gives a NULL
                // IdVenta.
                cmd.Parameters.AddWithValue("@v", idVenta > 0 ? idVenta : DBNull.Value);
                cmd.Parameters.AddWithValue("@fv", (object?)folioVenta ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cli", idCliente > 0 ? idCliente : DBNull.Value);
                cmd.Parameters.AddWithValue("@ncli", (object?)nombreCliente ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@tipo", (object?)tipoCliente ?? DBNull.Value);
                // If the detail table lacks ArticuloId or Cantidad, NULL is inserted instead of
                // throwing.
                cmd.Parameters.AddWithValue("@art", Col(r, "ArticuloId"));
                cmd.Parameters.AddWithValue("@clave", Txt(r, "SKU"));
                cmd.Parameters.AddWithValue("@desc", Txt(r, "Descripcion"));
                cmd.Parameters.AddWithValue("@cant", Col(r, "Cantidad"));
                cmd.Parameters.AddWithValue("@u", (object?)usuario ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@t", idTienda > 0 ? idTienda : DBNull.Value);
                cmd.Parameters.AddWithValue("@c", idCaja > 0 ? idCaja : DBNull.Value);
                cmd.Parameters.AddWithValue("@mot", Txt(r, "RecetaExentaMotivo"));
                cmd.ExecuteNonQuery();
                n++;
            }
            return n;
        }

        /// <summary>
        /// Returns DBNull when the column does not exist or the value is null; otherwise it returns
        /// the raw value.
        /// </summary>
        private static object Col(System.Data.DataRow r, string c)
            => r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? r[c] : DBNull.Value;

        /// <summary>
        /// Turns a present value into text, so a numeric SKU of 1234 becomes "1234"; a missing
        /// column or null value gives DBNull.
        /// </summary>
        private static object Txt(System.Data.DataRow r, string c)
            => Col(r, c) is { } v && v != DBNull.Value ? Convert.ToString(v) ?? string.Empty : DBNull.Value;
    }
}
