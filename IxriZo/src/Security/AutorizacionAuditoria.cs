using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace IxriZo.Security
{
    /// <summary>
    /// Registro de cambios de roles y permisos, y de autorizaciones de supervisor, en
    /// <c>BitacoraAutorizaciones</c>.
    /// </summary>
    public static class AutorizacionAuditoria
    {
        public const string TipoPermiso = "PERMISO";
        public const string TipoRol = "ROL";
        /// <summary>Cambios a los permisos de un puesto.</summary>
        public const string TipoPermisoRol = "PERMISO_ROL";
        /// <summary>Cambios al puesto, permisos y cajas de una persona.</summary>
        public const string TipoPermisoUsuario = "PERMISO_USUARIO";
        /// <summary>Cambios de franquiciatario de una persona.</summary>
        public const string TipoFranquiciaUsuario = "FRANQUICIA_USUARIO";
        public const string TipoRolAlta = "ROL_ALTA";
        public const string TipoRolCambio = "ROL_CAMBIO";
        public const string TipoRolBaja = "ROL_BAJA";
        public const string TipoUsuarioAlta = "USUARIO_ALTA";
        public const string TipoUsuarioCambio = "USUARIO_CAMBIO";
        public const string TipoUsuarioBaja = "USUARIO_BAJA";

        /// <summary>Texto legible del tipo de renglón de la bitácora (el código se queda en la base).</summary>
        public static string TextoDeTipo(string tipo)
        {
            if (string.IsNullOrWhiteSpace(tipo)) return string.Empty;
            // Matching ignores surrounding spaces and case, so " rol_alta " reads as TipoRolAlta;
            // unknown codes are returned as given.
            switch (tipo.Trim().ToUpperInvariant())
            {
                case TipoPermiso: return "Autorización de supervisor";
                case TipoRol: return "Autorización por puesto (anterior)";
                case TipoPermisoRol: return "Permisos de un puesto";
                case TipoPermisoUsuario: return "Puesto, permisos y cajas de la persona";
                case TipoFranquiciaUsuario: return "Franquiciatario de la persona";
                case TipoUsuarioAlta: return "Alta de la persona";
                case TipoUsuarioCambio: return "Datos de la persona";
                case TipoUsuarioBaja: return "Eliminación de la persona";
                case TipoRolAlta: return "Alta de un puesto";
                case TipoRolCambio: return "Modificación de un puesto";
                case TipoRolBaja: return "Eliminación de un puesto";
                default: return tipo;
            }
        }

        /// <summary>
        /// Registra un cambio en <c>BitacoraAutorizaciones</c>, <b>usando la misma conexión/transacción del guardado</b>.
        /// El usuario actual queda como quien solicita y quien autoriza.
        /// </summary>
        /// <param name="tipo">Tipo del renglón (una de las constantes <c>Tipo*</c>).</param>
        /// <param name="clave">Qué se modificó (ej. el puesto o el código del permiso).</param>
        /// <param name="operacion">Qué se cambió y a qué valor.</param>
        public static void RegistrarCambioEnTx(SqlTransaction trx, string tipo, string clave, string operacion)
            => RegistrarCambioEnTx(trx, tipo, clave, operacion, null);

        /// <summary>
        /// Igual que <see cref="RegistrarCambioEnTx(SqlTransaction,string,string,string)"/> pero,
        /// si la columna <c>IdUsuarioAfectado</c> existe, escribe también el Id de la persona modificada.
        /// </summary>
        public static void RegistrarCambioEnTx(SqlTransaction trx, string tipo, string clave, string operacion, int? idUsuarioAfectado)
        {
            // Both the transaction and its connection are needed, because every command here is
            // bound to that pair.
            if (trx?.Connection == null) throw new ArgumentNullException(nameof(trx));
            if (string.IsNullOrWhiteSpace(tipo)) throw new ArgumentException("Falta el tipo del renglón.", nameof(tipo));
            // la columna IdUsuarioAfectado sólo se escribe si existe
            bool conColumna = idUsuarioAfectado.HasValue && TieneUsuarioAfectado(trx);
            InsertarCambio(trx, tipo, clave, operacion, idUsuarioAfectado, conColumna);
        }

        /// <summary>
        /// Registra varios renglones bajo la misma clave — <paramref name="primero"/> en el
        /// renglón principal y los de <paramref name="continuaciones"/> en renglones siguientes.
        /// </summary>
        public static void RegistrarConContinuacionesEnTx(SqlTransaction trx, string tipo, string clave, string primero, IReadOnlyList<string> continuaciones, int? idUsuarioAfectado = null)
        {
            if (trx?.Connection == null) throw new ArgumentNullException(nameof(trx));
            if (string.IsNullOrWhiteSpace(tipo)) throw new ArgumentException("Falta el tipo del renglón.", nameof(tipo));
            // The column check runs once and the result is reused for every row, so all rows of
            // one call share the same column list.
            bool conColumna = idUsuarioAfectado.HasValue && TieneUsuarioAfectado(trx);
            InsertarCambio(trx, tipo, clave, primero, idUsuarioAfectado, conColumna);
            // A null list is treated as empty, so only the main row is written.
            foreach (string continuacion in continuaciones ?? Array.Empty<string>())
                InsertarCambio(trx, tipo, clave, continuacion, idUsuarioAfectado, conColumna);
        }

        private static bool TieneUsuarioAfectado(SqlTransaction trx)
        {
            // COL_LENGTH returns NULL when the column is absent, so this reads 1 only when
            // IdUsuarioAfectado exists. It must run on the same transaction, or the command would
            // be rejected while the connection has a pending transaction.
            using var cmd = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH('dbo.BitacoraAutorizaciones','IdUsuarioAfectado') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static void InsertarCambio(SqlTransaction trx, string tipo, string clave, string operacion, int? idUsuarioAfectado, bool conColumna)
        {
            // If the table does not exist the insert is skipped silently instead of failing the
            // surrounding save.
            using var cmd = new SqlCommand($@"
IF OBJECT_ID(N'dbo.BitacoraAutorizaciones', N'U') IS NOT NULL
INSERT INTO dbo.BitacoraAutorizaciones
    (Fecha, Tipo, Clave, Operacion, IdUsuarioSolicita, UsuarioSolicita,
     IdUsuarioAutoriza, UsuarioAutoriza, IdCaja, IdTienda, Equipo{(conColumna ? ", IdUsuarioAfectado" : "")})
VALUES
    (@fecha, @tipo, @clave, @op, @idUsr, @usr, @idUsr, @usr, @caja, @tienda, @equipo{(conColumna ? ", @afectado" : "")});", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@fecha", Configuracion.HorarioSistema.Ahora());
            cmd.Parameters.AddWithValue("@tipo", tipo);
            // Lengths are clipped before sending, e.g. a 150-character key is stored as its first
            // 120 characters, so an overlong value never aborts the insert.
            cmd.Parameters.AddWithValue("@clave", (object?)Truncar(clave, 120) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@op", (object?)Truncar(operacion, 200) ?? DBNull.Value);
            // The same current user fills both the requester and the approver columns; with no
            // signed-in user both are NULL.
            cmd.Parameters.AddWithValue("@idUsr", Program.UsuarioActual?.IdUsuario ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@usr", (object?)Program.UsuarioActual?.Usuario ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@caja", Program.IdCaja ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@tienda", SafeIdTienda() ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@equipo", (object?)Truncar(Environment.MachineName, 120) ?? DBNull.Value);
            if (conColumna) cmd.Parameters.AddWithValue("@afectado", idUsuarioAfectado ?? (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Registra la autorización con firma (quién SOLICITÓ y quién AUTORIZÓ) y, si la tabla ya
        /// tiene esas columnas, el motivo y el Id de la autorización remota: arma el INSERT con las
        /// que existan. Si falla se loggea y sigue.
        /// También encola un aviso (categoría AUTORIZACION) sin interrumpir la operación.
        /// </summary>
        /// <param name="tipo">Constante <see cref="TipoPermiso"/> o <see cref="TipoRol"/>.</param>
        public static void Registrar(string tipo, string? clave, string? operacion,
            int? idUsuarioAutoriza, string? usuarioAutoriza, string? motivo = null,
            int? idAutorizacionRemota = null)
        {
            // Any failure here is logged and swallowed; the approval that called this always goes
            // on, even when nothing was recorded.
            try
            {
                // Opens its own connection, so this row is written independently of any
                // transaction the caller may have open.
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                bool tieneMotivo = false, tieneRemota = false;
                using (var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.BitacoraAutorizaciones','Motivo') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.BitacoraAutorizaciones','IdAutorizacionRemota') IS NULL THEN 0 ELSE 1 END", cn))
                using (var rd = cmd.ExecuteReader())
                {
                    // If no row comes back, both flags stay false and the insert uses only the
                    // base columns.
                    if (rd.Read()) { tieneMotivo = rd.GetInt32(0) == 1; tieneRemota = rd.GetInt32(1) == 1; }
                }

                // The column list and the VALUES list are built from the same two flags, so a
                // column and its parameter are always added together; older tables without Motivo
                // or IdAutorizacionRemota still take the insert. Parameters for absent columns are
                // still added but the SQL never references them.
                using var ins = new SqlCommand($@"
IF OBJECT_ID(N'dbo.BitacoraAutorizaciones', N'U') IS NOT NULL
INSERT INTO dbo.BitacoraAutorizaciones
    (Fecha, Tipo, Clave, Operacion, IdUsuarioSolicita, UsuarioSolicita,
     IdUsuarioAutoriza, UsuarioAutoriza, IdCaja, IdTienda, Equipo{(tieneMotivo ? ", Motivo" : "")}{(tieneRemota ? ", IdAutorizacionRemota" : "")})
VALUES
    (@fecha, @tipo, @clave, @op, @idSol, @uSol, @idAut, @uAut, @caja, @tienda, @equipo{(tieneMotivo ? ", @motivo" : "")}{(tieneRemota ? ", @idRemota" : "")});", cn);
                // A blank or whitespace-only reason is stored as NULL rather than an empty string;
                // otherwise it is trimmed and cut to 500 characters.
                ins.Parameters.AddWithValue("@motivo", (object?)Truncar(string.IsNullOrWhiteSpace(motivo) ? null : motivo!.Trim(), 500) ?? DBNull.Value);
                ins.Parameters.AddWithValue("@idRemota", idAutorizacionRemota ?? (object)DBNull.Value);
                ins.Parameters.AddWithValue("@fecha", Configuracion.HorarioSistema.Ahora());
                // A blank type falls back to TipoPermiso so the row is always stored with a type.
                ins.Parameters.AddWithValue("@tipo", string.IsNullOrWhiteSpace(tipo) ? TipoPermiso : tipo);
                ins.Parameters.AddWithValue("@clave", (object?)Truncar(clave, 120) ?? DBNull.Value);
                ins.Parameters.AddWithValue("@op", (object?)Truncar(operacion, 200) ?? DBNull.Value);
                ins.Parameters.AddWithValue("@idSol", Program.UsuarioActual?.IdUsuario ?? (object)DBNull.Value);
                ins.Parameters.AddWithValue("@uSol", (object?)Program.UsuarioActual?.Usuario ?? DBNull.Value);
                // Here the approver comes from the caller, unlike the in-transaction rows where it
                // is the current user.
                ins.Parameters.AddWithValue("@idAut", (object?)idUsuarioAutoriza ?? DBNull.Value);
                ins.Parameters.AddWithValue("@uAut", (object?)usuarioAutoriza ?? DBNull.Value);
                ins.Parameters.AddWithValue("@caja", Program.IdCaja ?? (object)DBNull.Value);
                ins.Parameters.AddWithValue("@tienda", SafeIdTienda() ?? (object)DBNull.Value);
                ins.Parameters.AddWithValue("@equipo", (object?)Truncar(Environment.MachineName, 120) ?? DBNull.Value);
                ins.ExecuteNonQuery();

                // Aviso (categoría AUTORIZACION). Best-effort: nunca frena la operación.
                try
                {
                    // The alert is queued only after the insert succeeded; if the insert throws,
                    // control jumps to the outer catch and no alert is sent.
                    const string evento = "AUTORIZACION";
                    var titulo  = "Autorización de supervisor: " + Truncar(operacion, 120);
                    var cuerpo  = $"Solicitó: {Program.UsuarioActual?.Usuario ?? "?"}\n" +
                                  $"Autorizó: {usuarioAutoriza ?? "?"}\n" +
                                  $"Permiso: {clave ?? "-"}\nEquipo: {Environment.MachineName}"
                                  + (string.IsNullOrWhiteSpace(motivo) ? string.Empty : "\nMotivo: " + Truncar(motivo!.Trim(), 200))
                                  + (idAutorizacionRemota.HasValue ? "\nAprobada a distancia (IxriZo ToGo)" : string.Empty)
                                  + (Program.IdCaja.HasValue ? $" · Caja {Program.IdCaja}" : string.Empty);
                    IxriZo.Notificaciones.AlertasService.Encolar(evento, titulo, cuerpo, null, SafeIdTienda());
                }
                catch { /* nunca interrumpe la autorización */ }
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error("[AutorizacionAuditoria] no se pudo registrar la autorización en BD", ex);
            }
        }

        /// <summary>id de tienda seguro (Program.IdTienda puede lanzar).</summary>
        private static int? SafeIdTienda()
        {
            // Zero or negative store ids are turned into NULL, as is any exception while reading
            // the property.
            try { int t = Program.IdTienda; return t > 0 ? t : (int?)null; } catch { return null; }
        }

        /// <summary>
        /// Null and empty strings come back unchanged, so callers can still map null to DBNull.
        /// </summary>
        private static string? Truncar(string? s, int max)
            => string.IsNullOrEmpty(s) ? s : (s.Length > max ? s.Substring(0, max) : s);

        /// <summary>Tipos de renglón que corresponden a autorizaciones de supervisor.</summary>
        public static readonly IReadOnlyList<string> TiposAutorizacionSupervisor =
            new[] { TipoPermiso, TipoRol };
    }
}
