using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Sincronizacion;
using Newtonsoft.Json;

namespace IxriZo.Configuracion
{
    public static class SincronizacionService
    {
        private const string KEY_CARPETA = "SYNC_CARPETA_SNAPSHOT";

        /// <summary>
        /// Genera un reporte JSON con los totales del día y lo deja en la carpeta indicada, en la
        /// configurada o, si no hay ninguna, junto al ejecutable. Devuelve la ruta del archivo.
        /// </summary>
        public static string GenerarSnapshotDia(DateTime fecha, string carpetaDestino = null)
        {
            int? idTienda = Program.IdTienda;
            // The store filter is added only when the store id is positive; with no store or zero,
            // sales from every store are counted.
            int ventasNum = EscalarInt("SELECT COUNT(*) FROM dbo.Ventas WHERE ISNULL(Cancelada,0)=0 AND CAST(Fecha AS DATE)=@f" + FiltroTienda(idTienda), fecha, idTienda);
            decimal ventasTotal = EscalarDec("SELECT ISNULL(SUM(Total),0) FROM dbo.Ventas WHERE ISNULL(Cancelada,0)=0 AND CAST(Fecha AS DATE)=@f" + FiltroTienda(idTienda), fecha, idTienda);
            // Receivable and payable balances are current totals over all customers and suppliers,
            // not tied to the date or the store.
            decimal porCobrar = EscalarDec("SELECT ISNULL(SUM(ISNULL(SaldoActual,0)),0) FROM dbo.Clientes", fecha, null);
            decimal porPagar = EscalarDec("SELECT ISNULL(SUM(ISNULL(SaldoActual,0)),0) FROM dbo.Proveedores", fecha, null);

            var snap = new Dictionary<string, object>
            {
                ["version"] = 1,
                ["generadoEn"] = HorarioSistema.Ahora().ToString("yyyy-MM-ddTHH:mm:ss"),
                ["fecha"] = fecha.ToString("yyyy-MM-dd"),
                ["idTienda"] = idTienda,
                ["ventas"] = new Dictionary<string, object> { ["num"] = ventasNum, ["total"] = ventasTotal },
                ["cuentasPorCobrar"] = new Dictionary<string, object> { ["saldoTotal"] = porCobrar },
                ["cuentasPorPagar"] = new Dictionary<string, object> { ["saldoTotal"] = porPagar }
            };

            var carpeta = carpetaDestino;
            if (string.IsNullOrWhiteSpace(carpeta))
            {
                // A failing config read counts as no folder configured, so the fallback below
                // still runs.
                try { carpeta = new ConfigService().Get(KEY_CARPETA); } catch { carpeta = string.Empty; }
            }
            if (string.IsNullOrWhiteSpace(carpeta))
                carpeta = IxriZo.Helpers.RutaDiagnostico.ResolverJuntoAlExePrimero("snapshots")
                    ?? throw new IOException("Ninguna carpeta (junto al ejecutable, el perfil o el temporal) admite escritura para el snapshot.");

            Directory.CreateDirectory(carpeta);
            // With no store the name uses 0, e.g. snapshot_0_20240115.json; a second run for the
            // same store and day overwrites the file.
            var nombre = $"snapshot_{(idTienda?.ToString() ?? "0")}_{fecha:yyyyMMdd}.json";
            var ruta = Path.Combine(carpeta, nombre);
            File.WriteAllText(ruta, JsonConvert.SerializeObject(snap, Formatting.Indented));
            return ruta;
        }

        private static string FiltroTienda(int? idTienda) => idTienda.HasValue && idTienda.Value > 0 ? " AND ISNULL(IdTienda,0)=@t" : string.Empty;

        /// <summary>
        /// Counts go through the decimal path and are rounded back, so a failed query is logged
        /// and rethrown like any other.
        /// </summary>
        private static int EscalarInt(string sql, DateTime fecha, int? idTienda) => (int)Math.Round(EscalarDec(sql, fecha, idTienda));

        private static decimal EscalarDec(string sql, DateTime fecha, int? idTienda)
        {
            try
            {
                using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(sql, cn))
                {
                    // Parameters are added only when the SQL names them, so the same helper serves
                    // both filtered and unfiltered queries.
                    if (sql.Contains("@f")) cmd.Parameters.AddWithValue("@f", fecha.Date);
                    if (sql.Contains("@t") && idTienda.HasValue) cmd.Parameters.AddWithValue("@t", idTienda.Value);
                    var v = cmd.ExecuteScalar();
                    return v != null && v != DBNull.Value ? Convert.ToDecimal(v) : 0;
                }
            }
            catch (Exception ex)
            {
                // Any query error is logged and rethrown, so no snapshot is written with
                // zero totals when the database is unreachable.
                IxriZo.Helpers.AppLogger.Error("SincronizacionService.Escalar", ex);
                throw;
            }
        }
    }
}
