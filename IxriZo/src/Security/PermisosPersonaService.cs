/*
 * Reads and writes a person's role assignments and permission grants in SQL Server tables, probing
 * the schema first so that a missing table or column makes the work shrink instead of fail.
 * LeerRoles joins the user-role link table to the role catalog, or returns an empty list when
 * either table is absent. ReescribirConcesiones deletes the visible permission codes and reinserts
 * the checked ones, and AplicarRol removes and adds single role links from a precomputed plan.
 * Both write methods demand a transaction with a connection and run every command inside it, so
 * one rollback by the caller undoes them together.
 */
using Microsoft.Data.SqlClient;
using System.Data.Common;
using IxriZo.Core.Security;

namespace IxriZo.Security
{
    /// <summary>
    /// Persistencia única del patrón reutilizable para personas con rol y matriz coordenada.
    /// </summary>
    public static class PermisosPersonaService
    {
        /// <summary>Roles explícitos de una persona, tolerando un esquema sin catálogo de roles.</summary>
        public static IReadOnlyList<AsignacionRolPersona.RolAsignado> LeerRoles(
            SqlConnection cnn,
            SqlTransaction? trx,
            int idUsuario)
        {
            var roles = new List<AsignacionRolPersona.RolAsignado>();
            using (var probe = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.Roles','U') IS NOT NULL AND OBJECT_ID('dbo.UsuariosRoles','U') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.Roles','Clave') IS NULL THEN 0 ELSE 1 END", cnn, trx))
            using (var pr = probe.ExecuteReader())
            {
                // If the probe yields no row or either table is missing, the empty list comes back
                // without querying roles.
                if (!pr.Read() || pr.GetInt32(0) != 1) return roles;
                var claveVisible = pr.GetInt32(1) == 1;
                // The probe's reader is closed first because an open reader on the connection
                // blocks the next command unless MARS is enabled.
                pr.Close();

                // Without a Clave column, a typed NULL is selected instead, so the reader always
                // exposes Clave and each role gets a null key.
                using var cmd = new SqlCommand($@"
SELECT r.IdRol, r.Nombre, {(claveVisible ? "r.Clave" : "CAST(NULL AS NVARCHAR(50))")} AS Clave
FROM dbo.UsuariosRoles ur
INNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol
WHERE ur.IdUsuario = @id", cnn, trx);
                cmd.Parameters.AddWithValue("@id", idUsuario);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    roles.Add(new AsignacionRolPersona.RolAsignado(
                        Convert.ToInt32(r["IdRol"]),
                        r["Nombre"]?.ToString() ?? string.Empty,
                        r["Clave"] == DBNull.Value ? null : r["Clave"]?.ToString()));
            }
            return roles;
        }

        /// <summary>
        /// Borra las concesiones visibles y vuelve a insertar las marcadas; cuando existe
        /// `Activo`, las insertadas quedan activas.
        /// </summary>
        public static void ReescribirConcesiones(
            SqlTransaction trx,
            int idUsuario,
            IReadOnlyCollection<string> visibles,
            IReadOnlySet<string> marcados)
        {
            if (trx?.Connection == null) throw new ArgumentNullException(nameof(trx));
            var codigosVisibles = (visibles ?? Array.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Codes are trimmed and deduplicated ignoring case, so " ver " and "VER" count once;
            // if none remain, nothing is deleted or inserted.
            if (codigosVisibles.Count == 0) return;

            bool tieneActivo;
            using (var p = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Autorizaciones','Activo') IS NULL THEN 0 ELSE 1 END",
                trx.Connection, trx))
                tieneActivo = Convert.ToInt32(p.ExecuteScalar() ?? 0) == 1;

            using (var delVisibles = new SqlCommand
            {
                Connection = trx.Connection,
                Transaction = trx
            })
            {
                // Both sides are upper-cased, with ListaParametros upper-casing the parameters, so
                // stored case doesn't matter. When Activo exists, rows explicitly marked inactive
                // survive this delete.
                delVisibles.CommandText = @"
DELETE FROM dbo.Autorizaciones
WHERE IdUsuario = @u
  AND UPPER(Permiso) IN (" + ListaParametros(delVisibles, "@v", codigosVisibles) + @")" +
                (tieneActivo ? "\r\n  AND ISNULL(Activo, 1) = 1" : "");
                delVisibles.Parameters.AddWithValue("@u", idUsuario);
                delVisibles.ExecuteNonQuery();
            }

            // Only checked codes that are also visible get written, using the trimmed visible
            // spelling. Contains relies on whatever comparer marcados was built with.
            var marcadosSesion = codigosVisibles.Where(c => marcados != null && marcados.Contains(c)).ToList();
            if (marcadosSesion.Count == 0) return;

            // Inactive rows for the checked codes survived the first delete, so they are removed
            // here. Each checked code then ends with only the new active row.
            if (tieneActivo)
            {
                using var reactivar = new SqlCommand
                {
                    Connection = trx.Connection,
                    Transaction = trx
                };
                reactivar.CommandText = @"
DELETE FROM dbo.Autorizaciones
WHERE IdUsuario = @u AND UPPER(Permiso) IN (" + ListaParametros(reactivar, "@d", marcadosSesion) + ")";
                reactivar.Parameters.AddWithValue("@u", idUsuario);
                reactivar.ExecuteNonQuery();
            }

            // All checked codes go into one multi-row INSERT that shares @u. For two codes with
            // Activo present, the text ends "VALUES (@u, @c0, 1), (@u, @c1, 1)".
            using var insertar = new SqlCommand { Connection = trx.Connection, Transaction = trx };
            insertar.Parameters.AddWithValue("@u", idUsuario);
            var filas = new List<string>(marcadosSesion.Count);
            for (var i = 0; i < marcadosSesion.Count; i++)
            {
                insertar.Parameters.AddWithValue("@c" + i, marcadosSesion[i]);
                filas.Add(tieneActivo ? $"(@u, @c{i}, 1)" : $"(@u, @c{i})");
            }
            insertar.CommandText = "INSERT INTO dbo.Autorizaciones (" +
                (tieneActivo ? "IdUsuario, Permiso, Activo" : "IdUsuario, Permiso") +
                ") VALUES " + string.Join(", ", filas);
            insertar.ExecuteNonQuery();
        }

        private static string ListaParametros(
            SqlCommand cmd,
            string prefijo,
            IReadOnlyList<string> valores)
        {
            var nombres = new List<string>(valores.Count);
            for (var i = 0; i < valores.Count; i++)
            {
                var nombre = prefijo + i;
                // Names are the prefix plus an index, e.g. @v0, @v1. Values are upper-cased to
                // match the UPPER(Permiso) comparison in both delete statements.
                cmd.Parameters.AddWithValue(nombre, valores[i].ToUpperInvariant());
                nombres.Add(nombre);
            }
            return string.Join(", ", nombres);
        }

        /// <summary>Pobla el rol elegido al dar de alta y sincroniza el cambio en edición.</summary>
        public static void AplicarRol(
            SqlTransaction trx,
            int idUsuario,
            AsignacionRolPersona.Plan plan)
        {
            if (trx?.Connection == null) throw new ArgumentNullException(nameof(trx));
            // A plan with no change returns before any database work, including the schema probe.
            if (plan.SinCambio) return;

            using (var probe = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.UsuariosRoles','U') IS NULL THEN 0 ELSE 1 END",
                trx.Connection, trx))
                if (Convert.ToInt32(probe.ExecuteScalar() ?? 0) != 1) return;

            // Removal runs before addition, so a plan that swaps roles drops the old link first.
            if (plan.Quitar is { } idQuitar)
                using (var del = new SqlCommand(
                    "DELETE FROM dbo.UsuariosRoles WHERE IdUsuario = @u AND IdRol = @r", trx.Connection, trx))
                {
                    del.Parameters.AddWithValue("@u", idUsuario);
                    del.Parameters.AddWithValue("@r", idQuitar);
                    del.ExecuteNonQuery();
                }

            // The IF NOT EXISTS guard makes adding an already linked role a no-op instead of a
            // duplicate row.
            if (plan.Agregar is { } idAgregar)
                using (var ins = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM dbo.UsuariosRoles WHERE IdUsuario = @u AND IdRol = @r)
    INSERT INTO dbo.UsuariosRoles (IdUsuario, IdRol) VALUES (@u, @r);", trx.Connection, trx))
                {
                    ins.Parameters.AddWithValue("@u", idUsuario);
                    ins.Parameters.AddWithValue("@r", idAgregar);
                    ins.ExecuteNonQuery();
                }
        }
    }
}
