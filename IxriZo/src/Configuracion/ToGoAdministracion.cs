using System;
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Operaciones de administración sobre la vinculación móvil: anular un código sin usar,
    /// cerrar las sesiones de un móvil y revocar un dispositivo. Cada una escribe
    /// <c>Auditoria</c> en la misma transacción que la fila tocada.
    /// </summary>
    internal static class ToGoAdministracion
    {
        /// <summary>Resultado de anular un código antes de que se canjee.</summary>
        public enum ResultadoAnulacion
        {
            Anulado,
            /// <summary>El móvil lo canjeó antes de anularlo: ya hay teléfono vinculado y lo que
            /// corresponde es revocar el dispositivo.</summary>
            YaCanjeado,
            NoExiste
        }

        /// <summary>
        /// Anula un código de vinculación mientras siga sin canjear.
        /// La condición <c>Usado = 0</c> va en el DELETE y es lo que resuelve la carrera con el
        /// canje: la lectura bloquea la fila, y si el canje ya la marcó, el borrado no encuentra
        /// nada. Si el código ya está enlazado a un dispositivo, la FK impide borrarlo.
        /// </summary>
        public static ResultadoAnulacion AnularCodigo(int idVinculacion)
        {
            using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
            using (var tx = cn.BeginTransaction())
            {
                try
                {
                    string detalle;
                    using (var cmd = new SqlCommand(
                        "SELECT Usado, ISNULL(CreadoPor, N''), FechaCreacion FROM dbo.ToGoVinculaciones WITH (UPDLOCK, ROWLOCK) WHERE IdVinculacion = @i;", cn, tx))
                    {
                        cmd.Parameters.AddWithValue("@i", idVinculacion);
                        using var r = cmd.ExecuteReader();
                        // The reader is closed before rolling back, since the connection cannot
                        // roll back while a reader is still open on it.
                        if (!r.Read()) { r.Close(); tx.Rollback(); return ResultadoAnulacion.NoExiste; }
                        // Taking the update lock on this read keeps the row held until commit, so
                        // the check and the delete see the same state.
                        if (r.GetBoolean(0)) { r.Close(); tx.Rollback(); return ResultadoAnulacion.YaCanjeado; }
                        var creadoPor = r.GetString(1);
                        detalle = "generado por " + (creadoPor.Length > 0 ? creadoPor : "(sin dato)")
                                + " el " + r.GetDateTime(2).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) + " UTC";
                    }

                    using (var cmd = new SqlCommand(
                        "DELETE FROM dbo.ToGoVinculaciones WHERE IdVinculacion = @i AND Usado = 0;", cn, tx))
                    {
                        cmd.Parameters.AddWithValue("@i", idVinculacion);
                        // Any count other than 1 means the redeem step marked the row after this
                        // read.
                        if (cmd.ExecuteNonQuery() != 1) { tx.Rollback(); return ResultadoAnulacion.YaCanjeado; }
                    }

                    IxriZo.Helpers.AuditLogService.LogEnTrx(cn, tx, "Seguridad", "ToGoCodigoAnulado",
                        $"Código de vinculación {idVinculacion.ToString(CultureInfo.InvariantCulture)} anulado sin usar ({detalle}).",
                        "ToGoVinculaciones", idVinculacion.ToString(CultureInfo.InvariantCulture), "Info", "FrmIxriZoToGo");

                    tx.Commit();
                    return ResultadoAnulacion.Anulado;
                }
                catch (SqlException q) when (q.Number == 547)
                {
                    // El canje ganó la carrera entre la lectura y el borrado: el código ya está
                    // tomado, y la respuesta es la misma que si se hubiera leído a tiempo.
                    try { tx.Rollback(); } catch { }
                    return ResultadoAnulacion.YaCanjeado;
                }
                catch
                {
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>Revoca el dispositivo y TODAS sus sesiones (el teléfono se ha perdido o
        /// devuelto). Siempre deja constancia en la auditoría.</summary>
        public static int RevocarDispositivo(int idToken, string dispositivo) => Escribir(idToken,
            "UPDATE dbo.ToGoTokens SET Revocado = 1 WHERE (IdToken = @d OR IdTokenPadre = @d) AND Revocado = 0;",
            n => $"Dispositivo «{dispositivo}» (token {idToken.ToString(CultureInfo.InvariantCulture)}) revocado con sus sesiones: {n} token(s).",
            "ToGoDispositivoRevocado", "Warning", siempre: true);

        /// <summary>Cierra las sesiones abiertas de un móvil sin desvincularlo.</summary>
        public static int CerrarSesiones(int idToken, string dispositivo) => Escribir(idToken,
            "UPDATE dbo.ToGoTokens SET Revocado = 1 WHERE IdTokenPadre = @d AND TipoToken = 'sesion' AND Revocado = 0;",
            n => $"Sesiones de «{dispositivo}» (token {idToken.ToString(CultureInfo.InvariantCulture)}) cerradas: {n}. El teléfono sigue vinculado.",
            "ToGoSesionesCerradas", "Info", siempre: false);

        /// <summary>Ejecuta la sentencia sobre el token y, si cambió alguna fila o se pide
        /// siempre, registra la auditoría en la misma transacción.</summary>
        private static int Escribir(int idToken, string sql, Func<int, string> detalle, string accion, string severidad, bool siempre)
        {
            using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
            using (var tx = cn.BeginTransaction())
            {
                try
                {
                    int n;
                    using (var cmd = new SqlCommand(sql, cn, tx))
                    {
                        cmd.Parameters.AddWithValue("@d", idToken);
                        n = cmd.ExecuteNonQuery();
                    }
                    // With siempre false, a call that changes no rows commits nothing and leaves
                    // no audit entry; the count is still returned.
                    if (n > 0 || siempre)
                        IxriZo.Helpers.AuditLogService.LogEnTrx(cn, tx, "Seguridad", accion,
                            detalle(n), "ToGoTokens", idToken.ToString(CultureInfo.InvariantCulture), severidad, "FrmIxriZoToGo");
                    tx.Commit();
                    return n;
                }
                catch { try { tx.Rollback(); } catch { } throw; }
            }
        }
    }
}
