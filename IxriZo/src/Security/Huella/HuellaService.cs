/*
 * Enrols, lists, counts and deletes fingerprint templates in dbo.UsuariosHuella, opening a new
 * connection from SqlConnectionFactory for each query. Guardar stores the HuellaCrypto.Protect
 * form of a template, and ObtenerActivos hands callers the Unprotect form. Guardar and
 * EliminarPorUsuario write their audit entry in the same transaction as the change, so a failing
 * audit call undoes the change. The optional Formato column is probed on each save or listing, and
 * the SQL is chosen to match. Errors are logged and returned as false, 0 or an empty or partial
 * list instead of being thrown.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Configuracion;

namespace IxriZo.Security.Huella
{
    /// <summary>CRUD de plantillas en dbo.UsuariosHuella (una fila por dedo; una activa por usuario+dedo). Bitácora obligatoria.</summary>
    public static class HuellaService
    {
        /// <summary>True si la tabla existe.</summary>
        public static bool TablaDisponible()
        {
            // Any error, such as a failed connection, also yields false, so callers can't tell it
            // apart from a missing table.
            try
            {
                using (var cn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.UsuariosHuella','U') IS NULL THEN 0 ELSE 1 END", cn))
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex) { AppLogger.Debug("[HuellaService.TablaDisponible] " + ex.Message); return false; }
        }

        /// <summary>Guarda (reemplaza) la plantilla del dedo para el usuario. formato = Formato del proveedor (ej. 'ZK-SourceAFIS').</summary>
        public static bool Guardar(int idUsuario, int dedo, byte[] template, int calidad, string formato, string bitacora)
        {
            // Only the user id and the template are validated; dedo, calidad and formato are
            // passed through unchecked.
            if (idUsuario <= 0 || template == null || template.Length == 0) return false;
            try
            {
                byte[] protegida = HuellaCrypto.Protect(template);
                // The probe opens its own connection outside the transaction; if it fails it
                // reports false and the INSERT leaves Formato out.
                bool haveFormatoCol = ColumnaFormatoExiste();
                // Delete-then-insert in one batch replaces any row for this user and finger,
                // active or not, which keeps at most one row per pair.
                string sql = haveFormatoCol
                    ? "DELETE FROM dbo.UsuariosHuella WHERE IdUsuario = @u AND Dedo = @d;\r\n" +
                      "INSERT INTO dbo.UsuariosHuella (IdUsuario, Dedo, Template, Calidad, Formato, FechaAlta, Activo)\r\n" +
                      "VALUES (@u, @d, @t, @c, @f, " + HorarioSistema.SqlAhora() + ", 1);"
                    : "DELETE FROM dbo.UsuariosHuella WHERE IdUsuario = @u AND Dedo = @d;\r\n" +
                      "INSERT INTO dbo.UsuariosHuella (IdUsuario, Dedo, Template, Calidad, FechaAlta, Activo)\r\n" +
                      "VALUES (@u, @d, @t, @c, " + HorarioSistema.SqlAhora() + ", 1);";

                using (var cn = SqlConnectionFactory.OpenNew())
                using (var tx = cn.BeginTransaction())
                {
                    using (var cmd = new SqlCommand(sql, cn, tx))
                    {
                        cmd.Parameters.AddWithValue("@u", idUsuario);
                        cmd.Parameters.AddWithValue("@d", dedo);
                        // Size -1 declares varbinary(max), so the parameter size is not inferred
                        // from this particular template's length.
                        cmd.Parameters.Add("@t", System.Data.SqlDbType.VarBinary, -1).Value = (object)protegida;
                        cmd.Parameters.AddWithValue("@c", calidad);
                        // A null formato is stored as NULL, which ObtenerActivos accepts for every
                        // reader format.
                        if (haveFormatoCol) cmd.Parameters.AddWithValue("@f", (object)formato ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                    // The audit insert runs before Commit; if it throws, the transaction is
                    // disposed uncommitted, the replacement rolls back, and the method returns
                    // false.
                    AuditLogService.LogEnTrx(cn, tx, "Seguridad", "HuellaEnrolada", bitacora, "Usuario", idUsuario.ToString(), "Warning", "FrmHuellaConfig");
                    tx.Commit();
                }
                return true;
            }
            catch (Exception ex) { AppLogger.Error("[HuellaService.Guardar]", ex); return false; }
        }

        /// <summary>Plantillas activas de todos los usuarios activos con el formato de esta lectora: (IdUsuario, Template).</summary>
        public static List<(int Id, byte[] Tpl)> ObtenerActivos(string formato)
        {
            var lista = new List<(int, byte[])>();
            try
            {
                // las plantillas sin formato registrado siguen siendo compatibles.
                bool haveFormatoCol = ColumnaFormatoExiste();
                // With formato "ZK-SourceAFIS", rows with that value or NULL match and rows with
                // another format are left out; a null formato makes "= @f" never true, so only
                // NULL-format rows remain.
                string compatFormato = haveFormatoCol ? " AND (h.Formato = @f OR h.Formato IS NULL)" : string.Empty;
                // ISNULL(...,1) counts a NULL Activo as active on both tables, and the inner join
                // drops templates whose user row does not exist.
                using (var cn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(
                    "\r\nSELECT h.IdUsuario, h.Template\r\n" +
                    "FROM dbo.UsuariosHuella h\r\n" +
                    "INNER JOIN dbo.Usuarios u ON u.IdUsuario = h.IdUsuario\r\n" +
                    "WHERE ISNULL(h.Activo, 1) = 1 AND ISNULL(u.Activo, 1) = 1" + compatFormato, cn))
                {
                    if (haveFormatoCol) cmd.Parameters.AddWithValue("@f", (object)formato ?? DBNull.Value);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            byte[] tpl = r["Template"] as byte[];
                            // Empty or NULL template cells are skipped; if Unprotect or a
                            // conversion throws, reading stops and the rows already added are
                            // still returned.
                            if (tpl != null && tpl.Length > 0) lista.Add((Convert.ToInt32(r["IdUsuario"]), HuellaCrypto.Unprotect(tpl)));
                        }
                }
            }
            catch (Exception ex) { AppLogger.Debug("[HuellaService.ObtenerActivos] " + ex.Message); }
            return lista;
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the column or the table is missing, and every error
        /// is also reported as false.
        /// </summary>
        private static bool ColumnaFormatoExiste()
        {
            try
            {
                using (var cn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.UsuariosHuella','Formato') IS NULL THEN 0 ELSE 1 END", cn))
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>Cantidad de huellas activas registradas para el usuario.</summary>
        public static int CuentaPorUsuario(int idUsuario)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                // Counts active rows over all fingers, including rows whose Activo is NULL.
                using var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.UsuariosHuella WHERE IdUsuario = @u AND ISNULL(Activo,1)=1", cn);
                cmd.Parameters.AddWithValue("@u", idUsuario);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            catch (Exception ex) { AppLogger.Debug("[HuellaService.CuentaPorUsuario] " + ex.Message); return 0; }
        }

        /// <summary>Elimina todas las huellas del usuario (re-enrolar). Bitácora obligatoria.</summary>
        public static bool EliminarPorUsuario(int idUsuario, string bitacora)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var tx = cn.BeginTransaction();
                int n;
                // Deletes every row for the user, including inactive ones.
                using (var cmd = new SqlCommand("DELETE FROM dbo.UsuariosHuella WHERE IdUsuario = @u", cn, tx))
                { cmd.Parameters.AddWithValue("@u", idUsuario); n = cmd.ExecuteNonQuery(); }
                // Zero deleted rows still produces an audit entry and a true result; the count is
                // appended to the caller's text.
                AuditLogService.LogEnTrx(cn, tx, "Seguridad", "HuellaEliminada", bitacora + " (" + n + " huella(s) borrada(s))", "Usuario", idUsuario.ToString(), "Warning", "FrmHuellaConfig");
                tx.Commit();
                return true;
            }
            catch (Exception ex) { AppLogger.Error("[HuellaService.EliminarPorUsuario]", ex); return false; }
        }
    }
}
