/*
 * Counts open quotations that are about to expire and those already expired, for use in a notice.
 * Leer opens its own connection and delegates to LeerEn, which can also run on a caller's
 * connection and transaction. LeerEn first checks which tables and columns exist, uses them to
 * build the date expression, the open-quotation filter and the store restriction, and then runs a
 * single aggregate query. Any failure sets falloConsulta and returns all zeros.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Notificaciones;

namespace IxriZo.Ventas
{
    /// <summary>
    /// DiasMasCercana is the fewest days left among the quotations counted in PorVencer. It is 0
    /// both when none are counted and when the nearest one expires today.
    /// </summary>
    public readonly record struct CotizacionesPendientes(int PorVencer, int DiasMasCercana, int Vencidas);

    public static class CotizacionPendienteRepo
    {
        public static CotizacionesPendientes Leer(int vigenciaDias, int diasAviso, out bool falloConsulta,
            CandadoCampana candado = null)
        {
            falloConsulta = false;
            // A validity of zero or less disables the check: the result is all zeros and
            // falloConsulta stays false.
            if (vigenciaDias <= 0) return default;
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                    return LeerEn(cnn, null, vigenciaDias, diasAviso, out falloConsulta, candado);
            }
            catch (Exception ex) { falloConsulta = true; AppLogger.Debug("[CotizacionPendienteRepo] " + ex.Message); return default; }
        }

        public static CotizacionesPendientes LeerEn(SqlConnection cnn, SqlTransaction trx,
            int vigenciaDias, int diasAviso, out bool falloConsulta,
            CandadoCampana candado = null)
        {
            falloConsulta = false;
            if (vigenciaDias <= 0) return default;
            int porVencer = 0, dias = 0, vencidas = 0;
            try
            {
                // A missing table is not treated as a failure: the result is zeros and
                // falloConsulta stays false.
                if (!Tabla(cnn, trx, "dbo.Cotizaciones")) return default;
                // Passes FechaCreacion when that column exists, together with Fecha;
                // VigenciaCotizacion turns these into the date expression used below.
                var expr = VigenciaCotizacion.ExpresionFechaSql(
                    Columna(cnn, trx, "Cotizaciones", "FechaCreacion") ? "FechaCreacion" : null, "Fecha");
                var abierta = Abierta(cnn, trx);
                var colTienda = Columna(cnn, trx, "Cotizaciones", "IdTienda") ? "c.IdTienda" : null;
                // When a CandadoCampana is given, it supplies the store clause; otherwise the
                // general franchise filter is used. colTienda is null when Cotizaciones has no
                // IdTienda column.
                var clausulaFranquicia = candado != null
                    ? candado.Clausula(colTienda, null)
                    : Consultas.ReporteFiltros.CandadoFranquicia(colTienda);
                // The expiry date is the quotation date plus @vig days. For example, with a
                // validity of 15 and a warning window of 3, a quotation dated the 1st expires on
                // the 16th. On the 13th it has 3 days left, so it counts in PorVencer and sets
                // DiasMin to 3 unless another is nearer. On the 17th it counts in Vencidas.
                using (var cmd = new SqlCommand($@"
SELECT
    PorVencer = ISNULL(SUM(CASE WHEN DATEDIFF(DAY, CAST({HorarioSistema.SqlAhora()} AS DATE),
                                    DATEADD(DAY, @vig, CAST({expr} AS DATE))) BETWEEN 0 AND @aviso
                                THEN 1 ELSE 0 END), 0),
    DiasMin   = ISNULL(MIN(CASE WHEN DATEDIFF(DAY, CAST({HorarioSistema.SqlAhora()} AS DATE),
                                    DATEADD(DAY, @vig, CAST({expr} AS DATE))) BETWEEN 0 AND @aviso
                                THEN DATEDIFF(DAY, CAST({HorarioSistema.SqlAhora()} AS DATE),
                                    DATEADD(DAY, @vig, CAST({expr} AS DATE))) END), 0),
    Vencidas  = ISNULL(SUM(CASE WHEN DATEADD(DAY, @vig, CAST({expr} AS DATE)) < CAST({HorarioSistema.SqlAhora()} AS DATE)
                                THEN 1 ELSE 0 END), 0)
FROM dbo.Cotizaciones c
WHERE {abierta} {clausulaFranquicia}", cnn, trx) { CommandTimeout = 20 })
                {
                    cmd.Parameters.AddWithValue("@vig", vigenciaDias);
                    // A negative warning window is clamped to 0, so then only quotations expiring
                    // today count as about to expire.
                    cmd.Parameters.AddWithValue("@aviso", Math.Max(0, diasAviso));
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            porVencer = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0));
                            dias = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1));
                            vencidas = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2));
                        }
                    }
                }
            }
            catch (Exception ex) { falloConsulta = true; AppLogger.Debug("[CotizacionPendienteRepo] " + ex.Message); return default; }
            return new CotizacionesPendientes(porVencer, dias, vencidas);
        }

        /// <summary>
        /// Builds the open-quotation filter from whichever of Vendida and Estado exist; with
        /// neither column, every row counts.
        /// </summary>
        private static string Abierta(SqlConnection cnn, SqlTransaction trx)
        {
            var f = new List<string>();
            if (Columna(cnn, trx, "Cotizaciones", "Vendida")) f.Add("ISNULL(c.Vendida,0) = 0");
            if (Columna(cnn, trx, "Cotizaciones", "Estado")) f.Add("ISNULL(c.Estado,'') NOT IN ('Cancelada','Vendida')");
            return f.Count == 0 ? "1 = 1" : string.Join(" AND ", f);
        }

        private static bool Tabla(SqlConnection cnn, SqlTransaction trx, string tabla)
        {
            try
            {
                using (var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@t", tabla);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The table name is given without a schema and gets the dbo. prefix. A failed query reads
        /// as a missing column, which changes the filters instead of failing the read.
        /// </summary>
        private static bool Columna(SqlConnection cnn, SqlTransaction trx, string tabla, string col)
        {
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", col);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }
    }
}
