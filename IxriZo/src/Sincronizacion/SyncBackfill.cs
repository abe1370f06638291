/*
 * Fills missing RowGuid values in the transactional sync tables in the background, in batches. The
 * public entry starts at most one Task per process, guarded by an interlocked flag. Correr then
 * takes a session applock so that only one instance per database proceeds. For each table it
 * checks that the RowGuid column exists and whether change tracking is on, then repeats a batched
 * UPDATE until a batch affects fewer rows than the batch size. Nothing runs in local mode, and a
 * switch to local mode stops the loop between tables.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Sincronizacion
{
    /// <summary>
    /// Backfill histórico de RowGuid — single-writer, nunca bloqueante,
    /// firma por tabla (columna ausente → tabla omitida).
    /// </summary>
    public static class SyncBackfill
    {
        /// <summary>
        /// Holds 0 when idle and 1 when running. It is reset in the Task's finally, so a run that
        /// throws still allows a later call to start again.
        /// </summary>
        private static int _enProgreso;

        /// <summary>
        /// Arranca el backfill en un Task sin awaitar. Idempotente: si ya está corriendo
        /// no hace nada.
        /// </summary>
        public static void BackfillRowGuidsEnSegundoPlano()
        {
            try
            {
                // The backfill is on by default; only the exact value "0" disables it.
                if (Cfg("SYNC_BACKFILL_AUTO", "1") == "0") return;
                if (Interlocked.CompareExchange(ref _enProgreso, 1, 0) != 0) return;

                Task.Run(() =>
                {
                    try { Correr(); }
                    catch (Exception ex) { AppLogger.Debug($"[SyncBackfill] {ex.Message}"); }
                    finally { Interlocked.Exchange(ref _enProgreso, 0); }
                });
            }
            catch (Exception ex) { AppLogger.Debug($"[SyncBackfill] {ex.Message}"); }
        }

        private static void Correr()
        {
            if (ConexionRouter.EnModoLocal) { AppLogger.Debug("[SyncBackfill] modo LOCAL: backfill pospuesto (el RowGuid se rellena contra el origen)."); return; }
            // Examples: "50" is raised to 100, and a non-numeric value falls back to 5000.
            int lote = Entero(Cfg("SYNC_BACKFILL_LOTE", "5000"), 5000);
            if (lote < 100) lote = 100;
            using (var cn = SqlConnectionFactory.OpenNew())
            {
                // applock anti-instancias duplicadas: un solo backfill por BD;
                // el que no lo toma se va en silencio.
                using (var locker = new SqlCommand(
                    "DECLARE @r INT; EXEC @r = sp_getapplock @Resource='IxriZo_SyncBackfill', " +
                    "@LockMode='Exclusive', @LockOwner='Session', @LockTimeout=0; SELECT @r;", cn))
                {
                    // With @LockTimeout=0, sp_getapplock returns a negative code instead of
                    // waiting. The lock is owned by cn's session, so it is held for the whole
                    // table loop and dropped when cn is disposed.
                    if (Convert.ToInt32(locker.ExecuteScalar() ?? -1) < 0) return; // otra instancia en curso
                }
                long total = 0;
                foreach (var tabla in Migrations.TablasSyncTransaccionales)
                {
                    if (ConexionRouter.EnModoLocal) break; // cambio a modo local a mitad de backfill: se aparca
                    try
                    {
                        // Each table gets its own connection, while cn stays open only to keep the
                        // applock.
                        using (var chk = SqlConnectionFactory.OpenNew())
                        {
                            // firma opcional: columna o tabla ausentes → omitida
                            using (var t = new SqlCommand(
                                "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL OR COL_LENGTH(@t,'RowGuid') IS NULL THEN 0 ELSE 1 END", chk))
                            {
                                t.Parameters.AddWithValue("@t", "dbo." + tabla);
                                // The continue leaves the using block, so chk is disposed before
                                // the next table.
                                if (Convert.ToInt32(t.ExecuteScalar() ?? 0) == 0) continue;
                            }

                            // UPDATE en bloques con throttle; con CT se marca el contexto de sync.
                            bool conCT;
                            using (var c = new SqlCommand(
                                "SELECT COUNT(1) FROM sys.change_tracking_tables WHERE object_id = OBJECT_ID(@t)", chk))
                            {
                                c.Parameters.AddWithValue("@t", "dbo." + tabla);
                                conCT = Convert.ToInt32(c.ExecuteScalar() ?? 0) > 0;
                            }

                            string sql = $"UPDATE TOP (@lote) dbo.[{tabla}] SET RowGuid = NEWID() WHERE RowGuid IS NULL";
                            // On change-tracked tables, the UPDATE is prefixed with the context
                            // declaration from SyncSqlBuilder. This tags the generated change rows
                            // with @syncctx.
                            if (conCT) sql = IxriZo.Core.Sincronizacion.SyncSqlBuilder.DeclararContexto()
                                           + "\nWITH CHANGE_TRACKING_CONTEXT (@syncctx)\n" + sql;

                            while (true)
                            {
                                using var cmd = new SqlCommand(sql, chk); cmd.CommandTimeout = 120;
                                cmd.Parameters.AddWithValue("@lote", lote);
                                int n = cmd.ExecuteNonQuery();
                                total += n;
                                // Trace with lote 5000 and 12000 null rows: the batches return
                                // 5000, 5000 and 2000, and the loop stops with 12000 added to
                                // total. With exactly 10000 rows, a third batch returns 0 and ends
                                // the loop.
                                if (n < lote) break;        // terminado
                                Thread.Sleep(400);          // throttle entre bloques
                            }
                        }
                    }
                    catch (Exception ex) { AppLogger.Debug($"[SyncBackfill.{tabla}] {ex.Message}"); }
                }
                // The log is written only if at least one row was filled, across all tables.
                if (total > 0) AppLogger.Info($"[SyncBackfill] RowGuid histórico rellenado: {total:N0} filas.");
            }
        }

        private static string Cfg(string clave, string def)
        {
            // Unlike the Cfg in SincronizadorTienda, this reads only from ConfigCaja. A null value
            // or any exception yields the default.
            try { return IxriZo.Configuracion.ConfigCaja.Get(clave, def) ?? def; }
            catch { return def; }
        }
        private static int Entero(string s, int def) => int.TryParse(s, out var i) ? i : def;
    }
}
