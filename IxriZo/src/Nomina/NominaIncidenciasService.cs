/*
 * Keeps two kinds of per-receipt incidents, incapacidades and faltas or permisos, with list, save
 * and delete methods over each kind's own table. Saves run the NominaPeriodoService check before
 * writing and choose INSERT or UPDATE by whether the id is positive; each call opens its own
 * connection. Both deletes go through EliminarConBitacora, which locks, describes, deletes and
 * audit-logs a row in one transaction, while a caller-supplied lambda builds the log text.
 * DiasNoPagados sums the days of the unpaid kinds for a receipt.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Nomina;
using IxriZo.Helpers;

namespace IxriZo.Nomina
{
    /// <summary>
    /// Incapacidades y faltas/permisos del recibo.
    /// </summary>
    public static class NominaIncidenciasService
    {
        public const string TipoVacaciones = "Vacaciones";

        // ===== Incapacidades =====

        public sealed class Incapacidad
        {
            /// <summary>
            /// Zero or less means the row is not yet stored, so GuardarIncapacidad inserts it
            /// instead of updating.
            /// </summary>
            public int IdIncapacidad { get; set; }
            public int IdRecibo { get; set; }
            /// <summary>
            /// A new incapacity defaults to Tipo 01.
            /// </summary>
            public string Tipo { get; set; } = "01";
            public DateTime FechaInicio { get; set; }
            public DateTime FechaFin { get; set; }
            /// <summary>
            /// Dias is stored as given; it isn't derived from FechaInicio and FechaFin here.
            /// </summary>
            public int Dias { get; set; }
            /// <summary>
            /// Porcentaje and FolioIMSS are optional: null is written as DBNull and read back as
            /// null.
            /// </summary>
            public decimal? Porcentaje { get; set; }
            public string FolioIMSS { get; set; }
        }

        /// <summary>
        /// Rows come back ordered by FechaInicio; a receipt without incapacities yields an empty
        /// list.
        /// </summary>
        public static List<Incapacidad> ListarIncapacidades(int idRecibo)
        {
            var list = new List<Incapacidad>();
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                SELECT IdIncapacidad, IdRecibo, Tipo, FechaInicio, FechaFin, Dias, Porcentaje, FolioIMSS
                FROM dbo.NominaIncapacidades WHERE IdRecibo=@r ORDER BY FechaInicio", cn);
            cmd.Parameters.AddWithValue("@r", idRecibo);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                list.Add(new Incapacidad
                {
                    IdIncapacidad = Convert.ToInt32(dr["IdIncapacidad"]),
                    IdRecibo = Convert.ToInt32(dr["IdRecibo"]),
                    Tipo = dr["Tipo"]?.ToString() ?? "01",
                    FechaInicio = Convert.ToDateTime(dr["FechaInicio"]),
                    FechaFin = Convert.ToDateTime(dr["FechaFin"]),
                    Dias = Convert.ToInt32(dr["Dias"]),
                    Porcentaje = dr["Porcentaje"] == DBNull.Value ? null
                        : Convert.ToDecimal(dr["Porcentaje"]),
                    FolioIMSS = dr["FolioIMSS"] == DBNull.Value ? null : dr["FolioIMSS"].ToString()
                });
            return list;
        }

        /// <summary>
        /// New rows are checked against their receipt and existing rows by their own id, all before
        /// any write, so if the check throws nothing changes. Unlike overtime weeks, the dates keep
        /// any time part they are given.
        /// </summary>
        public static void GuardarIncapacidad(Incapacidad inc)
        {
            using var cn = SqlConnectionFactory.OpenNew();
            if (inc.IdIncapacidad <= 0)
                NominaPeriodoService.ExigirPeriodoAbiertoDelRecibo(cn, null, inc.IdRecibo);
            else
                NominaPeriodoService.ExigirPeriodoAbiertoDelRenglon(cn, null, "NominaIncapacidades", inc.IdIncapacidad);
            if (inc.IdIncapacidad <= 0)
            {
                using var cmd = new SqlCommand(@"
                    INSERT INTO dbo.NominaIncapacidades (IdRecibo, Tipo, FechaInicio, FechaFin, Dias, Porcentaje, FolioIMSS)
                    VALUES (@r, @t, @fi, @ff, @d, @p, @f)", cn);
                cmd.Parameters.AddWithValue("@r", inc.IdRecibo);
                cmd.Parameters.AddWithValue("@t", inc.Tipo);
                cmd.Parameters.AddWithValue("@fi", inc.FechaInicio);
                cmd.Parameters.AddWithValue("@ff", inc.FechaFin);
                cmd.Parameters.AddWithValue("@d", inc.Dias);
                cmd.Parameters.AddWithValue("@p", (object)inc.Porcentaje ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@f", (object)inc.FolioIMSS ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            else
            {
                // IdRecibo is not part of the UPDATE, so an incapacity stays on the receipt it was
                // created for.
                using var cmd = new SqlCommand(@"
                    UPDATE dbo.NominaIncapacidades SET Tipo=@t, FechaInicio=@fi, FechaFin=@ff, Dias=@d, Porcentaje=@p, FolioIMSS=@f
                    WHERE IdIncapacidad=@id", cn);
                cmd.Parameters.AddWithValue("@t", inc.Tipo);
                cmd.Parameters.AddWithValue("@fi", inc.FechaInicio);
                cmd.Parameters.AddWithValue("@ff", inc.FechaFin);
                cmd.Parameters.AddWithValue("@d", inc.Dias);
                cmd.Parameters.AddWithValue("@p", (object)inc.Porcentaje ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@f", (object)inc.FolioIMSS ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", inc.IdIncapacidad);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The lambda reads the locked row's columns plus the joined Empleado name to build the
        /// audit text. The dates go through Fecha so that a null date reaches the formatter as
        /// null.
        /// </summary>
        public static void EliminarIncapacidad(int idIncapacidad)
            => EliminarConBitacora("NominaIncapacidades", "IdIncapacidad", idIncapacidad,
                "NominaIncapacidadEliminada",
                dr => BitacoraNomina.DetalleIncapacidad(Convert.ToInt32(dr["IdRecibo"]),
                    dr["Empleado"]?.ToString() ?? "", dr["Tipo"]?.ToString() ?? "",
                    Fecha(dr["FechaInicio"]), Fecha(dr["FechaFin"]), Convert.ToInt32(dr["Dias"])),
                nameof(NominaIncidenciasService) + ".EliminarIncapacidad");

        /// <summary>
        /// Converts a reader value to a date, or to null when the value is null or DBNull.
        /// </summary>
        private static DateTime? Fecha(object v)
            => v != null && v != DBNull.Value ? Convert.ToDateTime(v) : (DateTime?)null;

        // Eliminación genérica con renglón previo (incapacidad / falta-permiso) + bitácora.
        private static void EliminarConBitacora(string tabla, string columnaId, int id,
            string accion, Func<SqlDataReader, string> detalle, string origen)
        {
            // The period check, locked read, DELETE and audit entry all run in one transaction.
            // Either all of them happen, or on any exception the rollback undoes them.
            using var cn = SqlConnectionFactory.OpenNew();
            using var trx = cn.BeginTransaction();
            try
            {
                NominaPeriodoService.ExigirPeriodoAbiertoDelRenglon(cn, trx, tabla, id);
                string det;
                int idRecibo;
                // Table and column names are spliced into the SQL text because they can't be
                // parameters; both callers pass fixed literals. UPDLOCK holds the row until
                // commit, and the inner joins treat a row whose receipt or employee is missing as
                // not found.
                using (var cmd = new SqlCommand($@"
                    SELECT h.*, LTRIM(RTRIM(ISNULL(e.Nombre, N'') + N' ' + ISNULL(e.Apellidos, N''))) AS Empleado
                    FROM dbo.{tabla} h WITH (UPDLOCK)
                    JOIN dbo.NominaRecibos r ON r.IdRecibo = h.IdRecibo
                    JOIN dbo.Empleados e ON e.IdEmpleado = r.IdEmpleado
                    WHERE h.{columnaId} = @id", cn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    using var dr = cmd.ExecuteReader();
                    // An absent row returns quietly after the empty transaction is committed, with
                    // no audit entry. The reader is closed first to free the connection.
                    if (!dr.Read())
                    {
                        dr.Close();
                        trx.Commit();
                        return;
                    }
                    idRecibo = Convert.ToInt32(dr["IdRecibo"]);
                    // detalle must run here, while the reader is still on the row, because the
                    // reader is disposed at the end of this block.
                    det = detalle(dr);
                }
                using (var cmd = new SqlCommand($"DELETE FROM dbo.{tabla} WHERE {columnaId} = @id", cn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                // The entry is filed under the receipt id as invariant-culture text, with the
                // action and origin names given by the caller.
                AuditLogService.LogEnTrx(cn, trx, "Nomina", accion, det, "NominaRecibo",
                    idRecibo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "Info", origen);
                trx.Commit();
            }
            catch
            {
                // Rollback errors are swallowed so that the original exception propagates.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        // ===== Faltas / permisos =====

        public sealed class FaltaPermiso
        {
            /// <summary>
            /// Zero or less marks a new row, which GuardarFaltaPermiso inserts.
            /// </summary>
            public int IdFaltaPermiso { get; set; }
            public int IdRecibo { get; set; }
            /// <summary>
            /// Defaults to Falta, one of the two kinds that DiasNoPagados counts.
            /// </summary>
            public string Tipo { get; set; } = "Falta";
            public DateTime FechaInicio { get; set; }
            public DateTime FechaFin { get; set; }
            /// <summary>
            /// This is the day count entered by the caller; DiasNoPagados sums this value, not the
            /// date range.
            /// </summary>
            public int Dias { get; set; }
            /// <summary>
            /// Optional; null is stored as DBNull and read back as null.
            /// </summary>
            public string Motivo { get; set; }
        }

        /// <summary>
        /// Returns the receipt's rows ordered by FechaInicio, or an empty list when there are none.
        /// </summary>
        public static List<FaltaPermiso> ListarFaltasPermisos(int idRecibo)
        {
            var list = new List<FaltaPermiso>();
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                SELECT IdFaltaPermiso, IdRecibo, Tipo, FechaInicio, FechaFin, Dias, Motivo
                FROM dbo.NominaFaltasPermisos WHERE IdRecibo=@r ORDER BY FechaInicio", cn);
            cmd.Parameters.AddWithValue("@r", idRecibo);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                list.Add(new FaltaPermiso
                {
                    IdFaltaPermiso = Convert.ToInt32(dr["IdFaltaPermiso"]),
                    IdRecibo = Convert.ToInt32(dr["IdRecibo"]),
                    Tipo = dr["Tipo"]?.ToString() ?? "Falta",
                    FechaInicio = Convert.ToDateTime(dr["FechaInicio"]),
                    FechaFin = Convert.ToDateTime(dr["FechaFin"]),
                    Dias = Convert.ToInt32(dr["Dias"]),
                    Motivo = dr["Motivo"] == DBNull.Value ? null : dr["Motivo"].ToString()
                });
            return list;
        }

        /// <summary>
        /// Follows the same flow as GuardarIncapacidad: the period check runs first, then an INSERT
        /// for a non-positive id or an UPDATE by id. IdRecibo is left unchanged on update.
        /// </summary>
        public static void GuardarFaltaPermiso(FaltaPermiso fp)
        {
            using var cn = SqlConnectionFactory.OpenNew();
            if (fp.IdFaltaPermiso <= 0)
                NominaPeriodoService.ExigirPeriodoAbiertoDelRecibo(cn, null, fp.IdRecibo);
            else
                NominaPeriodoService.ExigirPeriodoAbiertoDelRenglon(cn, null, "NominaFaltasPermisos", fp.IdFaltaPermiso);
            if (fp.IdFaltaPermiso <= 0)
            {
                using var cmd = new SqlCommand(@"
                    INSERT INTO dbo.NominaFaltasPermisos (IdRecibo, Tipo, FechaInicio, FechaFin, Dias, Motivo)
                    VALUES (@r, @t, @fi, @ff, @d, @m)", cn);
                cmd.Parameters.AddWithValue("@r", fp.IdRecibo);
                cmd.Parameters.AddWithValue("@t", fp.Tipo);
                cmd.Parameters.AddWithValue("@fi", fp.FechaInicio);
                cmd.Parameters.AddWithValue("@ff", fp.FechaFin);
                cmd.Parameters.AddWithValue("@d", fp.Dias);
                cmd.Parameters.AddWithValue("@m", (object)fp.Motivo ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            else
            {
                using var cmd = new SqlCommand(@"
                    UPDATE dbo.NominaFaltasPermisos SET Tipo=@t, FechaInicio=@fi, FechaFin=@ff, Dias=@d, Motivo=@m
                    WHERE IdFaltaPermiso=@id", cn);
                cmd.Parameters.AddWithValue("@t", fp.Tipo);
                cmd.Parameters.AddWithValue("@fi", fp.FechaInicio);
                cmd.Parameters.AddWithValue("@ff", fp.FechaFin);
                cmd.Parameters.AddWithValue("@d", fp.Dias);
                cmd.Parameters.AddWithValue("@m", (object)fp.Motivo ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", fp.IdFaltaPermiso);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes through EliminarConBitacora on the faltas table. The audit detail is built from
        /// the row's receipt, employee, type, dates and days.
        /// </summary>
        public static void EliminarFaltaPermiso(int idFaltaPermiso)
            => EliminarConBitacora("NominaFaltasPermisos", "IdFaltaPermiso", idFaltaPermiso,
                "NominaFaltaPermisoEliminada",
                dr => BitacoraNomina.DetalleFalta(Convert.ToInt32(dr["IdRecibo"]),
                    dr["Empleado"]?.ToString() ?? "", dr["Tipo"]?.ToString() ?? "",
                    Fecha(dr["FechaInicio"]), Fecha(dr["FechaFin"]), Convert.ToInt32(dr["Dias"])),
                nameof(NominaIncidenciasService) + ".EliminarFaltaPermiso");

        /// <summary>Días no pagados del recibo = Falta + PermisoSinGoce.</summary>
        public static int DiasNoPagados(int idRecibo)
        {
            // ISNULL turns a SUM over no matching rows into 0. For example, rows of Falta 2 days,
            // PermisoSinGoce 1 day and one of any other Tipo with 3 days give 3.
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                SELECT ISNULL(SUM(Dias), 0) FROM dbo.NominaFaltasPermisos
                WHERE IdRecibo=@r AND Tipo IN (N'Falta', N'PermisoSinGoce')", cn);
            cmd.Parameters.AddWithValue("@r", idRecibo);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }
}
