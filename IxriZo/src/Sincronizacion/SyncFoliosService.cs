using IxriZo.Helpers;
using IxriZo.Servicios;
using Microsoft.Data.SqlClient;

namespace IxriZo.Sincronizacion;

/// <summary>
/// Todas las cajas comparten la misma serie de documentos. Si en cada base vive su propio consecutivo,
/// los documentos se repiten. Por eso los contadores de <c>dbo.Folios</c> se alinean de una base a otra.
///
/// <para>Lleva <b>arriba-solamente</b>: nunca baja un contador.</para>
/// </summary>
public static class SyncFoliosService
{
    /// <summary>
    /// Avanza, <b>de una base a la otra</b>, cada serie de consecutivos de documento que vaya por delante,
    /// sin lanzar excepciones.
    /// </summary>
    /// <returns><see langword="null"/> si quedo al dia; el mensaje del fallo si no.</returns>
    public static string? MezclarSinLanzar(string csDesde, string csHacia, string sentido)
    {
        try
        {
            // Only this call may throw; any exception from it becomes the returned message, so
            // callers never see an exception and null always means the counters were merged.
            int n = Mezclar(csDesde, csHacia);
            if (n > 0)
                AppLogger.Info($"[SyncFolios] {sentido}: {n} contador(es) de folio adelantado(s)");
            return null;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[SyncFolios] " + sentido + ": no se pudieron mezclar los contadores de folio: " + ex.Message);
            return ex.Message;
        }
    }

    /// <returns>cuantas series se movieron en la base destino</returns>
    public static int Mezclar(string csDesde, string csHacia)
    {
        // Every source row is read into memory first so the read connection is closed before the
        // destination connection and its transaction are opened.
        var desde = new List<(string tipo, int caja, int n, DateTime actualizacion)>();

        using (var lectura = new SqlConnection(csDesde))
        {
            lectura.Open();

            // Antes de la primera venta pueden no existir aun. No es un error.
            using (var existe = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.Folios', N'U') IS NULL THEN 0 ELSE 1 END", lectura))
            {
                // A missing table means zero rows moved, not a failure, so the caller still gets
                // null.
                if (Convert.ToInt32(existe.ExecuteScalar()) == 0)
                    return 0;
            }

            using var cmd = new SqlCommand(
                "SELECT tipo_documento, numero_caja, ultimo_consecutivo, fecha_actualizacion FROM dbo.Folios",
                lectura);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                desde.Add((r.GetString(0), r.GetInt32(1), r.GetInt32(2),
                    r.IsDBNull(3) ? DateTime.MinValue : r.GetDateTime(3)));
        }

        // An empty source table never opens the destination, so the table there is neither created
        // nor locked.
        if (desde.Count == 0)
            return 0;

        int movidos = 0;
        using var escritura = new SqlConnection(csHacia);
        escritura.Open();
        // The destination may not have the table yet; it is created before the transaction starts
        // so the INSERT branch has somewhere to write.
        FolioService.AsegurarTabla(escritura);

        using var tx = escritura.BeginTransaction();
        try
        {
            foreach (var (tipo, caja, n, fecha) in desde)
            {
                // The condition ultimo_consecutivo < @n is what keeps this raise-only: with 120 at
                // the destination and 95 at the source nothing changes, and with 95 against 120 it
                // becomes 120. UPDLOCK and HOLDLOCK hold the key range so a concurrent insert
                // cannot come in between the UPDATE and the existence check. @mov is 1 only when a
                // row was raised or inserted.
                using var up = new SqlCommand(
                    "\r\n" +
                    "UPDATE dbo.Folios WITH (UPDLOCK, HOLDLOCK)\r\n" +
                    "SET ultimo_consecutivo = @n, fecha_actualizacion = @f\r\n" +
                    "WHERE tipo_documento = @tipo AND numero_caja = @caja AND ultimo_consecutivo < @n;\r\n" +
                    "DECLARE @mov INT = @@ROWCOUNT;\r\n" +
                    "IF @mov = 0 AND NOT EXISTS (SELECT 1 FROM dbo.Folios WHERE tipo_documento = @tipo AND numero_caja = @caja)\r\n" +
                    "BEGIN\r\n" +
                    "    INSERT INTO dbo.Folios (tipo_documento, numero_caja, ultimo_consecutivo, fecha_actualizacion) VALUES (@tipo, @caja, @n, @f);\r\n" +
                    "    SET @mov = 1;\r\n" +
                    "END\r\n" +
                    "SELECT @mov;",
                    escritura, tx);
                up.Parameters.AddWithValue("@tipo", tipo);
                up.Parameters.AddWithValue("@caja", caja);
                up.Parameters.AddWithValue("@n", n);
                // A source row without a date takes the current system time instead of writing
                // DateTime.MinValue.
                up.Parameters.AddWithValue("@f",
                    fecha == DateTime.MinValue ? Configuracion.HorarioSistema.Ahora() : fecha);

                movidos += Convert.ToInt32(up.ExecuteScalar());
            }

            // All series move together: one failure rolls back every row already raised in this
            // run.
            tx.Commit();
        }
        catch
        {
            // A failure during rollback is swallowed so the original exception is the one that
            // gets rethrown.
            try { tx.Rollback(); } catch { }
            throw;
        }

        return movidos;
    }
}
