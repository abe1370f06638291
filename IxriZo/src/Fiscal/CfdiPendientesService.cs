using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using IxriZo.CFDI;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Fiscal
{
    /// <summary>
    /// Facturas registradas en dbo.Facturas sin timbrar (UUID vacío o placeholder 'PEND-*').
    /// La cola es de datos: sobrevive a reinicios. Se reintenta el timbrado en segundo plano;
    /// best-effort (no bloquea el cobro).
    /// </summary>
    public static class CfdiPendientesService
    {
        // "Pendiente" = UUID vacío O placeholder PEND-* del registro postergado, Y no cancelada.
        private const string WherePendiente =
            "(ISNULL(f.UUID,'') = '' OR f.UUID LIKE 'PEND-%') AND ISNULL(f.Estatus,'') NOT LIKE '%cancel%'";

        /// <summary>
        /// Returns 0 both when nothing is pending and when any failure occurs, including an
        /// unreachable database, so a zero count does not prove the queue is empty.
        /// </summary>
        public static int ContarPendientes(int idTienda)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(ContarPendientes));
                // Without a UUID column pending rows cannot be told apart, so the count is
                // reported as zero rather than querying a missing column.
                if (!Col(cnn, "Facturas", "UUID")) return 0;
                // ISNULL(f.IdTienda, @IdTienda) makes rows with no store match every store, so
                // invoices without a store show up in each store's count.
                var filtroTienda = Col(cnn, "Facturas", "IdTienda") ? " AND ISNULL(f.IdTienda, @IdTienda) = @IdTienda" : string.Empty;
                using var cmd = new SqlCommand(
                    $"SELECT COUNT(1) FROM dbo.Facturas f WHERE {WherePendiente}{filtroTienda}", cnn) { CommandTimeout = 15 };
                cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                // A NULL scalar becomes 0 before the conversion.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[CfdiPendientes.Contar] {ex.Message}");
                return 0;
            }
        }

        /// <summary>Facturas postergadas reales (en dbo.Facturas, UUID vacío), más viejas primero.</summary>
        public static DataTable ListarPendientes(int idTienda)
        {
            var dt = new DataTable();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(ListarPendientes));
                if (!Col(cnn, "Facturas", "UUID")) return dt;
                var filtroTienda = Col(cnn, "Facturas", "IdTienda") ? " AND ISNULL(f.IdTienda, @IdTienda) = @IdTienda" : string.Empty;
                // Optional columns are probed one by one and replaced with empty literals, so the
                // same SELECT keeps working on databases that lack Serie, RazonSocial or Receptor.
                var colSerie = Col(cnn, "Facturas", "Serie") ? "ISNULL(f.Serie,'')" : "''";
                var colRs = Col(cnn, "Facturas", "RazonSocial") ? "ISNULL(f.RazonSocial,'')"
                          : (Col(cnn, "Facturas", "Receptor") ? "ISNULL(f.Receptor,'')" : "''");
                using var da = new SqlDataAdapter(new SqlCommand($@"
SELECT f.IdFactura, {colSerie} AS Serie, f.Folio, f.Fecha, {colRs} AS Receptor,
       ISNULL(f.Total,0) AS Total
FROM dbo.Facturas f
WHERE {WherePendiente}{filtroTienda}
ORDER BY f.Fecha ASC", cnn) { CommandTimeout = 30 });
                da.SelectCommand.Parameters.AddWithValue("@IdTienda", idTienda);
                // On any failure the table handed back may be empty or partly filled, and callers
                // cannot tell it apart from a real result.
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[CfdiPendientes.Listar] {ex.Message}");
            }
            return dt;
        }

        // ── Autoprocesamiento en segundo plano ────────────────────────────
        // Best-effort: si falla algo, la venta NO se afecta (sigue la cola de pendientes),
        // solo se reintenta después. Throttle + anti-reentrada para no bloquear el cobro
        // ni golpear el PAC.
        private static int _enProgreso = 0;
        /// <summary>
        /// MinValue makes the very first call pass the minutes throttle.
        /// </summary>
        private static DateTime _ultimaRondaUtc = DateTime.MinValue;
        /// <summary>
        /// Failure counts per IdFactura live only in memory for the life of the process, so a
        /// restart lets invoices that were being skipped be tried again.
        /// </summary>
        private static readonly ConcurrentDictionary<int, int> _fallosSesion = new ConcurrentDictionary<int, int>();

        /// <summary>
        /// Fuego-y-olvido: dispara una pasada de pendientes en segundo plano si han pasado
        /// CFDI_DIFERIDO_MIN minutos desde la última y no hay otra corriendo.
        /// Desactivable con CFDI_DIFERIDO_AUTO=0.
        /// </summary>
        public static void ReintentarEnSegundoPlano(int idTienda)
        {
            try
            {
                if (Cfg("CFDI_DIFERIDO_AUTO", "1") == "0") return;
                var minimo = Entero(Cfg("CFDI_DIFERIDO_MIN", "10"), 10);
                // This time check runs before the CompareExchange, and the timestamp is only
                // written inside the task, so two calls close together can both pass it; the
                // CompareExchange is what lets only one of them go on.
                if ((DateTime.UtcNow - _ultimaRondaUtc).TotalMinutes < minimo) return;
                // Only the caller that swaps 0 for 1 starts a round; the finally inside the task
                // puts it back to 0, so any exception still frees the flag.
                if (Interlocked.CompareExchange(ref _enProgreso, 1, 0) != 0) return; // ya hay una corriendo

                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The stamp is taken when the round starts, not when it ends, so a slow
                        // round does not push the next one further back.
                        _ultimaRondaUtc = DateTime.UtcNow;
                        var r = await ReintentarPendientesAsync(idTienda, forzar: false);
                        if (r.Timbradas > 0 || r.Errores > 0)
                            AppLogger.Info($"[CfdiPendientes.Auto] timbradas={r.Timbradas} errores={r.Errores} " +
                                           $"omitidas={r.Omitidas} abortadaPorRed={r.AbortadaPorRed}");
                    }
                    catch (Exception ex) { AppLogger.Debug($"[CfdiPendientes.Auto] {ex.Message}"); }
                    finally { Interlocked.Exchange(ref _enProgreso, 0); }
                });
            }
            catch (Exception ex) { AppLogger.Debug($"[CfdiPendientes.Auto] {ex.Message}"); }
        }

        /// <summary>
        /// Timbra las facturas pendientes de los últimos N días (CFDI_DIFERIDO_DIAS), salvo que se
        /// fuerce. Cap por ronda (no explotar el PAC) y aborto tras dos errores de red seguidos.
        /// </summary>
        public static async Task<Resultado> ReintentarPendientesAsync(int idTienda, bool forzar, int maxPorRonda = 25, Action<string>? progreso = null)
        {
            var r = new Resultado();
            var pendientes = ListarPendientes(idTienda);
            if (pendientes.Rows.Count == 0) return r;

            var diasVentana = Entero(Cfg("CFDI_DIFERIDO_DIAS", "3"), 3);
            var fallosRedSeguidos = 0;
            var svc = new CfdiService();

            foreach (DataRow row in pendientes.Rows)
            {
                // Omitted rows do not count toward the cap; only attempts do. With the default of
                // 25, at most 25 stampings are tried per round.
                if (r.Timbradas + r.Errores >= maxPorRonda) break; // ronda tope

                var id = Convert.ToInt32(row["IdFactura"]);
                // A NULL Fecha becomes MinValue, so outside a forced run it always falls outside
                // the window and is counted as omitted.
                var fecha = row["Fecha"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["Fecha"]);
                if (!forzar)
                {
                    // With the default of 3 days, an invoice dated more than 72 hours before now
                    // is skipped unless the run is forced.
                    if (fecha < HorarioSistema.Ahora().AddDays(-diasVentana)) { r.Omitidas++; continue; }
                    // After three failures in this session an invoice is skipped until the process
                    // restarts or a forced run stamps it.
                    if (_fallosSesion.TryGetValue(id, out var fallos) && fallos >= 3) { r.Omitidas++; continue; }
                }
                var etiqueta = $"{row["Serie"]}{row["Folio"]}".Trim();
                progreso?.Invoke($"Timbrando {etiqueta}…");
                try
                {
                    var timbrado = await svc.TimbrarFactura(id);
                    if (timbrado.Exitoso)
                    {
                        r.Timbradas++;
                        fallosRedSeguidos = 0;
                        _fallosSesion.TryRemove(id, out _);
                        r.Detalle.Add($"✓ {etiqueta}: {timbrado.UUID}");
                    }
                    else
                    {
                        r.Errores++;
                        _fallosSesion.AddOrUpdate(id, 1, (_, n) => n + 1);
                        var err = timbrado.Error ?? "error desconocido";
                        r.Detalle.Add($"✗ {etiqueta}: {err}");
                        // Only network errors that come back to back count toward the abort; a
                        // success resets the counter, but a non-network error leaves it as it is.
                        if (EsErrorDeRed(err) && ++fallosRedSeguidos >= 2) { r.AbortadaPorRed = true; break; }
                    }
                }
                catch (Exception ex)
                {
                    r.Errores++;
                    _fallosSesion.AddOrUpdate(id, 1, (_, n) => n + 1);
                    r.Detalle.Add($"✗ {etiqueta}: {ex.Message}");
                    if (EsErrorDeRed(ex.Message) && ++fallosRedSeguidos >= 2) { r.AbortadaPorRed = true; break; }
                }
            }
            return r;
        }

        private static bool EsErrorDeRed(string? error)
        {
            var msg = (error ?? string.Empty).ToLowerInvariant();
            // Matching is done on substrings of the lower-cased message in Spanish and English;
            // "red" must be a whole word. A business error whose text holds a word like "host" is
            // also treated as a network error.
            return msg.Contains("conexi") || System.Text.RegularExpressions.Regex.IsMatch(msg, @"\bred\b") || msg.Contains("network")
                || msg.Contains("timeout") || msg.Contains("tiempo de espera") || msg.Contains("host")
                || msg.Contains("ssl") || msg.Contains("socket") || msg.Contains("dns")
                || msg.Contains("httprequest") || msg.Contains("no such") || msg.Contains("unreachable");
        }

        private static bool Col(SqlConnection cnn, string tabla, string col)
        {
            // COL_LENGTH returns NULL when the table or the column does not exist, which gives 0
            // here.
            using var c = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            c.Parameters.AddWithValue("@t", "dbo." + tabla);
            c.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        }

        // Acceso a ConfigCaja tolerante a errores: ante cualquier falla devuelve el valor por defecto.
        private static string Cfg(string clave, string def)
        {
            try { return ConfigCaja.Get(clave, def) ?? def; } catch { return def; }
        }

        /// <summary>
        /// If the text is null or not a number, the default is used; a value of 0 or a negative
        /// value is accepted as it stands.
        /// </summary>
        private static int Entero(string? s, int def) => int.TryParse(s, out var n) ? n : def;

        public sealed class Resultado
        {
            public int Timbradas;
            public int Errores;
            public int Omitidas;
            public bool AbortadaPorRed;
            public List<string> Detalle { get; } = new();
        }
    }
}
