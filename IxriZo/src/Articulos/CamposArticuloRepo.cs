/*
 * Reads and writes the definitions of extra article fields (dbo.CamposArticulo) and each article's
 * values for them (dbo.ArticuloCampoValor) on SQL Server. Every method except Borrar first calls
 * Existe, and a missing table becomes an empty result or a silent no-op rather than an error. The
 * read methods open their own connection, log failures, and report them through an out flag or an
 * error string. Guardar instead runs on the caller's transaction and has no catch, so its
 * exceptions reach the caller. Borrar asks ArticulosQueLoUsan for a usage count and passes it to
 * CampoLibreArticulo.RevisarBorrado before deleting.
 */
using IxriZo.Core.Articulos;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Articulos
{
    // Catálogo de campos adicionales del artículo y sus valores. Campo libre: una base que migró de otro
    // sistema y todavía no tiene estas tablas sencillamente no ve los campos.
    public static class CamposArticuloRepo
    {
        // Definiciones, en el orden en que se capturan y muestran.
        public static List<DefinicionCampoArticulo> Definiciones(bool soloActivos, out bool fallo)
        {
            // Both a failed query and a database with no fields return a list, so fallo is the
            // only way to tell them apart.
            fallo = false;
            var lista = new List<DefinicionCampoArticulo>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // A missing table is not a failure: fallo stays false and callers simply see no
                // fields.
                if (!Existe(cnn, "dbo.CamposArticulo")) return lista;

                // Only a fixed literal is appended for soloActivos, so no parameter is needed;
                // ties in Orden are broken alphabetically by Nombre.
                string sql = @"SELECT IdCampoArticulo, Nombre, Tipo, ISNULL(Opciones,'') AS Opciones,
                                            Obligatorio, Activo, Orden
                                       FROM dbo.CamposArticulo" + (soloActivos ? " WHERE Activo = 1" : "") + @"
                                   ORDER BY Orden, Nombre";
                using var cmd = new SqlCommand(sql, cnn)
                { CommandTimeout = 60 };
                using var rd = cmd.ExecuteReader();
                // NULL columns get defaults here: Obligatorio becomes false, Activo becomes true
                // and Orden becomes 0, while an unknown Tipo falls back to Texto in LeerTipo.
                while (rd.Read())
                    lista.Add(new DefinicionCampoArticulo
                    {
                        Id = Convert.ToInt32(rd["IdCampoArticulo"]),
                        Nombre = rd["Nombre"]?.ToString() ?? string.Empty,
                        Tipo = LeerTipo(rd["Tipo"]?.ToString()),
                        Opciones = rd["Opciones"]?.ToString() ?? string.Empty,
                        Obligatorio = rd["Obligatorio"] != DBNull.Value && Convert.ToBoolean(rd["Obligatorio"]),
                        Activo = rd["Activo"] == DBNull.Value || Convert.ToBoolean(rd["Activo"]),
                        Orden = rd["Orden"] == DBNull.Value ? 0 : Convert.ToInt32(rd["Orden"])
                    });
            }
            catch (Exception ex)
            {
                // If reading fails partway, the list still holds the rows read before the error.
                fallo = true;
                AppLogger.Debug("[CamposArticuloRepo] definiciones: " + ex.Message, null);
            }
            return lista;
        }

        // Valores que un artículo ya guardó, por id de campo.
        public static Dictionary<int, string> Valores(int idArticulo, out bool fallo)
        {
            fallo = false;
            var dic = new Dictionary<int, string>();
            // An id of zero or less returns an empty dictionary without touching the database, and
            // fallo stays false.
            if (idArticulo <= 0) return dic;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                if (!Existe(cnn, "dbo.ArticuloCampoValor")) return dic;

                using var cmd = new SqlCommand(
                    "SELECT IdCampoArticulo, ISNULL(Valor,'') AS Valor FROM dbo.ArticuloCampoValor WHERE IdArticulo = @id",
                    cnn) { CommandTimeout = 60 };
                cmd.Parameters.AddWithValue("@id", idArticulo);
                using var rd = cmd.ExecuteReader();
                // The indexer is used rather than Add, so a repeated field id keeps the last row
                // instead of throwing.
                while (rd.Read())
                    dic[Convert.ToInt32(rd["IdCampoArticulo"])] = rd["Valor"]?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                fallo = true;
                AppLogger.Debug("[CamposArticuloRepo] valores: " + ex.Message, null);
            }
            return dic;
        }

        // Guarda (o deja en blanco) los valores de un artículo, dentro de la transacción que recibe.
        // Vacío quiere decir «no se llena este campo», y borra la fila: no se guardan blancos inservibles.
        public static void Guardar(SqlTransaction trx, int idArticulo, IDictionary<int, string> valores)
        {
            // Invalid input returns silently, with no error, because this method has no out flag.
            if (trx?.Connection == null || idArticulo <= 0 || valores == null) return;
            // The transaction is passed along because SqlClient rejects a command on this
            // connection that is not enlisted in it.
            if (!Existe(trx.Connection, "dbo.ArticuloCampoValor", trx)) return;   // base sin campos: no es un error

            foreach (var kv in valores)
            {
                // Values are trimmed first, so "  " counts as empty and deletes the row, while "
                // rojo " is stored as "rojo".
                string valor = (kv.Value ?? string.Empty).Trim();
                if (valor.Length == 0)
                {
                    using var del = new SqlCommand(
                        "DELETE FROM dbo.ArticuloCampoValor WHERE IdArticulo = @a AND IdCampoArticulo = @c",
                        trx.Connection, trx);
                    del.Parameters.AddWithValue("@a", idArticulo);
                    del.Parameters.AddWithValue("@c", kv.Key);
                    del.ExecuteNonQuery();
                    continue;
                }

                // This is an upsert. It tries UPDATE first and runs INSERT only when no row
                // matched. Field ids that are absent from the dictionary are left untouched.
                const string sql = @"
UPDATE dbo.ArticuloCampoValor SET Valor = @v WHERE IdArticulo = @a AND IdCampoArticulo = @c;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.ArticuloCampoValor (IdArticulo, IdCampoArticulo, Valor) VALUES (@a, @c, @v);";
                using var up = new SqlCommand(sql, trx.Connection, trx);
                up.Parameters.AddWithValue("@a", idArticulo);
                up.Parameters.AddWithValue("@c", kv.Key);
                up.Parameters.AddWithValue("@v", valor);
                up.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only rows with a non-empty value count as use. A non-positive id or a missing table
        /// gives 0.
        /// </summary>
        public static int ArticulosQueLoUsan(int idCampo)
        {
            if (idCampo <= 0) return 0;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                if (!Existe(cnn, "dbo.ArticuloCampoValor")) return 0;
                using var cmd = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.ArticuloCampoValor WHERE IdCampoArticulo = @c AND ISNULL(Valor,'') <> ''",
                    cnn);
                cmd.Parameters.AddWithValue("@c", idCampo);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CamposArticuloRepo] uso: " + ex.Message, null);
                return int.MaxValue;   // sin saber cuántos hay, no se borra
            }
        }

        public static int GuardarDefinicion(DefinicionCampoArticulo campo, out string error)
        {
            error = string.Empty;
            // The validated name in revision.Valor is what gets written, not campo.Nombre as
            // received.
            var revision = CampoLibreArticulo.RevisarDefinicion(campo);
            if (!revision.Valido) { error = revision.Motivo; return 0; }

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                if (!Existe(cnn, "dbo.CamposArticulo"))
                {
                    error = "Esta base todavía no tiene el catálogo de campos adicionales.";
                    return 0;
                }
                const string update = @"UPDATE dbo.CamposArticulo SET Nombre=@n, Tipo=@t, Opciones=@o,
                                        Obligatorio=@ob, Activo=@ac, Orden=@or WHERE IdCampoArticulo=@id; SELECT @id;";
                const string insert = @"INSERT INTO dbo.CamposArticulo (Nombre, Tipo, Opciones, Obligatorio, Activo, Orden)
                                        VALUES (@n, @t, @o, @ob, @ac, @or); SELECT CAST(SCOPE_IDENTITY() AS INT);";
                // Id > 0 picks UPDATE, and that batch returns @id itself. INSERT returns the new
                // identity from SCOPE_IDENTITY in the same batch.
                using var cmd = new SqlCommand(campo.Id > 0 ? update : insert, cnn);
                cmd.Parameters.AddWithValue("@n", revision.Valor);
                // The enum is stored by name, which LeerTipo parses back case-insensitively.
                cmd.Parameters.AddWithValue("@t", campo.Tipo.ToString());
                // A null Opciones is stored as NULL, and Definiciones reads it back as an empty
                // string.
                cmd.Parameters.AddWithValue("@o", campo.Opciones ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ob", campo.Obligatorio);
                cmd.Parameters.AddWithValue("@ac", campo.Activo);
                cmd.Parameters.AddWithValue("@or", campo.Orden);
                if (campo.Id > 0) cmd.Parameters.AddWithValue("@id", campo.Id);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                error = "Ya existe un campo activo llamado «" + campo.Nombre + "».";
                return 0;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                AppLogger.Debug("[CamposArticuloRepo] guardar: " + ex.Message, null);
                return 0;
            }
        }

        public static bool Borrar(DefinicionCampoArticulo campo, out string error)
        {
            error = string.Empty;
            // The usage count is taken on its own connection before validation. On a counting
            // error it arrives as int.MaxValue.
            var revision = CampoLibreArticulo.RevisarBorrado(campo, ArticulosQueLoUsan(campo.Id));
            if (!revision.Valido) { error = revision.Motivo; return false; }
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // The count from ExecuteNonQuery is ignored, so deleting an id with no matching
                // row still returns true.
                using var cmd = new SqlCommand("DELETE FROM dbo.CamposArticulo WHERE IdCampoArticulo = @id", cnn);
                cmd.Parameters.AddWithValue("@id", campo.Id);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Parsing is trimmed and case-insensitive. A null, empty or unrecognised string gives
        /// Texto.
        /// </summary>
        private static TipoCampoArticulo LeerTipo(string? t)
            => Enum.TryParse(t?.Trim(), true, out TipoCampoArticulo tipo) ? tipo : TipoCampoArticulo.Texto;

        // Transaccional: cuando se prueba la existencia dentro de una transacción, el comando tiene
        // que viajar unido a esa transacción; si no, SqlClient rechaza el comando.
        private static bool Existe(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla, Microsoft.Data.SqlClient.SqlTransaction? trx = null)
        {
            try
            {
                // OBJECT_ID with type N'U' matches only user tables and yields 1 or 0. Any
                // exception is reported as false, so a failed check looks like a missing table.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
                cmd.Parameters.AddWithValue("@t", tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }
    }
}
