/*
 * Reads and records the Deliverect order pause for a store. Vigente takes the newest
 * PlataformaPausas row across the store's active DELIVERECT links and judges it against the SQL
 * server's clock; it returns null when the schema check fails. Pedir opens a connection and a
 * transaction, delegates to PedirEnTx, and commits only when the result is ok. PedirEnTx validates
 * the request, then inserts one row per registered link.
 */
using System;
using IxriZo.Core.Plataformas;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// La pausa de pedidos hacia Deliverect: el estado vigente, y anotar un cambio pedido
    /// en la terminal. La terminal solo escribe en <c>dbo.PlataformaPausas</c>; aplicar a
    /// Deliverect es del servicio de sincronización.
    /// </summary>
    public sealed class PausaPlataformasService
    {
        /// <summary>Estado vigente de la sucursal.</summary>
        public EstadoPausa Vigente(int idTienda)
        {
            using var cnn = Abrir();
            return Vigente(cnn, null, idTienda);
        }

        /// <summary>Estado vigente dentro de una conexión y transacción.</summary>
        internal static EstadoPausa Vigente(SqlConnection cnn, SqlTransaction tx, int idTienda)
        {
            if (!CartaPlataformaService.EsquemaDisponible(cnn, tx)) return null;

            // The server's SYSUTCDATETIME() comes back in the same row, so expiry is judged by the
            // database clock and not the PC's. ORDER BY IdPausa DESC picks the latest request,
            // whichever link it was written for.
            const string sql = @"
SELECT TOP (1) p.Pausar, p.ReanudarUtc, CAST(CASE WHEN p.AvisadaUtc IS NULL THEN 0 ELSE 1 END AS BIT), p.Error, ISNULL(p.Motivo, N''),
       SYSUTCDATETIME(), CAST(1 AS BIT)
  FROM dbo.PlataformaPausas p
  JOIN dbo.PlataformaEnlaces e ON e.IdEnlace = p.IdEnlace
 WHERE e.Proveedor = @prov AND e.IdTienda = @t AND e.Activo = 1
 ORDER BY p.IdPausa DESC";
            using var cmd = new SqlCommand(sql, cnn, tx);
            cmd.Parameters.AddWithValue("@prov", "DELIVERECT");
            cmd.Parameters.AddWithValue("@t", idTienda);
            using var rd = cmd.ExecuteReader();
            // With no pause row the store counts as not paused, with no resume time, and the
            // notified flag is set to true.
            if (!rd.Read()) return new EstadoPausa(false, null, true, null, string.Empty);

            // SQL datetime values come back with Kind Unspecified. SpecifyKind labels them as UTC
            // without shifting the value, so they compare correctly with ahoraUtc.
            DateTime? reanudar = rd.IsDBNull(1)
                ? (DateTime?)null
                : DateTime.SpecifyKind(rd.GetDateTime(1), DateTimeKind.Utc);
            var ahoraUtc = DateTime.SpecifyKind(rd.GetDateTime(5), DateTimeKind.Utc);
            var pausa = PausaPlataformas.EstaPausada(rd.GetBoolean(0), reanudar, ahoraUtc);

            return new EstadoPausa(
                pausa,
                reanudar,
                rd.GetBoolean(2),
                rd.IsDBNull(3) ? null : rd.GetString(3),
                rd.GetString(4));
        }

        /// <summary>
        /// Anota la pausa (o la reanudación) de la sucursal, con quién lo pidió.
        ///
        /// Si la sucursal tiene varios enlaces Deliverect registrados, se anotan todos.
        /// </summary>
        public (bool ok, string mensaje) Pedir(int idTienda, bool pausar, int? minutos, string motivo, int? idUsuario, int idCaja)
        {
            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction();
            try
            {
                var r = PedirEnTx(cnn, tx, idTienda, pausar, minutos, motivo, idUsuario, idCaja);
                // Every failing return in PedirEnTx happens before the insert loop. Rollback
                // therefore only closes a transaction that wrote nothing.
                if (r.ok) tx.Commit(); else tx.Rollback();
                return r;
            }
            catch
            {
                // A failure during rollback is swallowed, so the throw below rethrows the
                // exception that caused it.
                try { tx.Rollback(); } catch { /* lo original importa */ }
                throw;
            }
        }

        /// <summary>La pausa dentro de una transacción.</summary>
        internal static (bool ok, string mensaje) PedirEnTx(SqlConnection cnn, SqlTransaction tx, int idTienda, bool pausar, int? minutos, string motivo, int? idUsuario, int idCaja)
        {
            if (!CartaPlataformaService.EsquemaDisponible(cnn, tx))
                return (false, "Esta base todavía no tiene la actualización para pausar las plataformas.");

            var enlaces = CartaPlataformaService.EnlacesRegistrados(cnn, tx, idTienda);
            if (enlaces.Count == 0)
                return (false, "Esta sucursal no tiene un enlace con Deliverect que ya esté registrado: no hay nada que pausar.");

            // Hora del servidor SQL, no la de la PC.
            DateTime ahoraUtc;
            using (var cmd = new SqlCommand("SELECT SYSUTCDATETIME()", cnn, tx))
                ahoraUtc = DateTime.SpecifyKind((DateTime)cmd.ExecuteScalar()!, DateTimeKind.Utc);

            bool ok;
            DateTime? reanudarUtc;
            string enQue;

            // Resuming needs no duration and no reason, and it stores a null resume time.
            if (!pausar)
            {
                ok = true;
                reanudarUtc = null;
                enQue = "Reanudada.";
            }
            else
            {
                (ok, reanudarUtc, enQue) = PausaPlataformas.Regreso(ahoraUtc, minutos);
            }
            // When pausing, Regreso derives the resume time from the server's now and minutos. Its
            // text is either the error returned here or the detail appended to the success
            // message.
            if (!ok) return (false, enQue);

            // A reason is required only for a pause. It is checked after the duration, so an
            // invalid duration is reported first.
            if (pausar && string.IsNullOrWhiteSpace(motivo))
                return (false, "Escriba por qué se pausan las plataformas: queda en la bitácora.");

            // Every link gets its own row inside the same transaction. Either all links record the
            // change or none do.
            foreach (var enlace in enlaces)
            {
                const string sql = @"
INSERT INTO dbo.PlataformaPausas (IdEnlace, Pausar, ReanudarUtc, Motivo, IdUsuario, IdCaja)
VALUES (@e, @p, @r, @m, @u, @c)";
                using var cmd = new SqlCommand(sql, cnn, tx);
                cmd.Parameters.AddWithValue("@e", enlace.IdEnlace);
                cmd.Parameters.AddWithValue("@p", pausar);
                cmd.Parameters.AddWithValue("@r", (object?)reanudarUtc ?? DBNull.Value);
                // The reason is trimmed and cut to 200 characters, so a 250-character text keeps
                // its first 200. A blank reason, possible only when resuming, is stored as NULL.
                cmd.Parameters.AddWithValue("@m", string.IsNullOrWhiteSpace(motivo)
                    ? (object)DBNull.Value
                    : motivo.Trim().Length > 200 ? motivo.Trim()[..200] : motivo.Trim());
                cmd.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@c", idCaja);
                cmd.ExecuteNonQuery();
            }

            return (true, pausar
                ? "Plataformas en pausa. " + enQue + " El servicio central se lo avisa a Deliverect en unos segundos."
                : "Plataformas reanudadas. El servicio central se lo avisa a Deliverect en unos segundos.");
        }

        private static SqlConnection Abrir() => SqlConnectionFactory.OpenNew();
    }
}
