/*
 * Stores weekly overtime hours per payroll receipt and turns them into the receipt's overtime
 * perception line. Listar, Guardar and Eliminar work on dbo.NominaHorasExtra rows, and each opens
 * its own connection; writes first pass the period check from NominaPeriodoService.
 * AplicarAlRecibo reads those rows through Listar, prices each week with HorasExtraCalculo and
 * sums the results. It then replaces the receipt's NominaReciboDetalle line for the concept whose
 * SAT perception key is ClavePercepcionHorasExtra, creating that concept on first use. Only
 * Eliminar runs in a transaction, where it locks, deletes and audit-logs the row together.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Nomina;
using IxriZo.Helpers;

namespace IxriZo.Nomina
{
    /// <summary>
    /// Horas extra por semana dentro del recibo y sus percepciones (019).
    /// </summary>
    public static class NominaHorasExtraService
    {
        /// <summary>
        /// SAT perception type key matched against NominaConceptosService concepts to find or
        /// create the overtime concept.
        /// </summary>
        public const string ClavePercepcionHorasExtra = "019";

        /// <summary>
        /// One stored week of overtime. An IdHoraExtra of zero or less marks a row not yet
        /// inserted, which Guardar uses to choose INSERT over UPDATE.
        /// </summary>
        public sealed class HoraExtra
        {
            public int IdHoraExtra { get; set; }
            public int IdRecibo { get; set; }
            public DateTime FechaSemana { get; set; }
            public decimal HorasExtraSemana { get; set; }
        }

        /// <summary>
        /// Returns the receipt's weeks ordered by FechaSemana; an unknown receipt yields an empty
        /// list rather than an error.
        /// </summary>
        public static List<HoraExtra> Listar(int idRecibo)
        {
            var list = new List<HoraExtra>();
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                SELECT IdHoraExtra, IdRecibo, FechaSemana, HorasExtraSemana
                FROM dbo.NominaHorasExtra WHERE IdRecibo=@r ORDER BY FechaSemana", cn);
            cmd.Parameters.AddWithValue("@r", idRecibo);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                list.Add(new HoraExtra
                {
                    IdHoraExtra = Convert.ToInt32(dr["IdHoraExtra"]),
                    IdRecibo = Convert.ToInt32(dr["IdRecibo"]),
                    FechaSemana = Convert.ToDateTime(dr["FechaSemana"]),
                    HorasExtraSemana = Convert.ToDecimal(dr["HorasExtraSemana"])
                });
            return list;
        }

        /// <summary>
        /// The period check runs before any write, so if it throws nothing is changed. New rows are
        /// checked against their receipt, and existing rows by their own id in the table.
        /// </summary>
        public static void Guardar(HoraExtra h)
        {
            using var cn = SqlConnectionFactory.OpenNew();
            if (h.IdHoraExtra <= 0)
                NominaPeriodoService.ExigirPeriodoAbiertoDelRecibo(cn, null, h.IdRecibo);
            else
                NominaPeriodoService.ExigirPeriodoAbiertoDelRenglon(cn, null, "NominaHorasExtra", h.IdHoraExtra);
            // The UPDATE leaves IdRecibo untouched, so an existing row can't be moved to another
            // receipt. The generated id of an inserted row is not written back to h.
            if (h.IdHoraExtra <= 0)
            {
                using var cmd = new SqlCommand(@"
                    INSERT INTO dbo.NominaHorasExtra (IdRecibo, FechaSemana, HorasExtraSemana)
                    VALUES (@r, @f, @h)", cn);
                cmd.Parameters.AddWithValue("@r", h.IdRecibo);
                // Only the date part is stored, so any time of day given in FechaSemana is
                // dropped.
                cmd.Parameters.AddWithValue("@f", h.FechaSemana.Date);
                cmd.Parameters.AddWithValue("@h", h.HorasExtraSemana);
                cmd.ExecuteNonQuery();
            }
            else
            {
                using var cmd = new SqlCommand(@"
                    UPDATE dbo.NominaHorasExtra SET FechaSemana=@f, HorasExtraSemana=@h WHERE IdHoraExtra=@id", cn);
                cmd.Parameters.AddWithValue("@f", h.FechaSemana.Date);
                cmd.Parameters.AddWithValue("@h", h.HorasExtraSemana);
                cmd.Parameters.AddWithValue("@id", h.IdHoraExtra);
                cmd.ExecuteNonQuery();
            }
        }

        public static void Eliminar(int idHoraExtra)
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // The period check, read, delete and audit entry share one transaction, so the log
            // describes exactly the row that was removed.
            using var trx = cn.BeginTransaction();
            try
            {
                NominaPeriodoService.ExigirPeriodoAbiertoDelRenglon(cn, trx, "NominaHorasExtra", idHoraExtra);
                int idRecibo;
                DateTime fecha;
                decimal horasSem;
                string empleado;
                // UPDLOCK keeps the row locked until commit, so no other session can change it
                // between this read and the DELETE. The inner joins also mean that a row whose
                // receipt or employee is missing is handled as not found.
                using (var cmd = new SqlCommand(@"
                    SELECT h.IdRecibo, h.FechaSemana, h.HorasExtraSemana,
                           LTRIM(RTRIM(ISNULL(e.Nombre, N'') + N' ' + ISNULL(e.Apellidos, N''))) AS Empleado
                    FROM dbo.NominaHorasExtra h WITH (UPDLOCK)
                    JOIN dbo.NominaRecibos r ON r.IdRecibo = h.IdRecibo
                    JOIN dbo.Empleados e ON e.IdEmpleado = r.IdEmpleado
                    WHERE h.IdHoraExtra = @id", cn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idHoraExtra);
                    using var dr = cmd.ExecuteReader();
                    // A missing row is not an error: the empty transaction is committed and
                    // nothing is logged. The reader is closed first to free the connection for the
                    // commit.
                    if (!dr.Read())
                    {
                        dr.Close();
                        trx.Commit();
                        return;
                    }
                    idRecibo = Convert.ToInt32(dr["IdRecibo"]);
                    fecha = Convert.ToDateTime(dr["FechaSemana"]);
                    horasSem = Convert.ToDecimal(dr["HorasExtraSemana"]);
                    // The name is built from Nombre plus Apellidos and trimmed, with missing parts
                    // treated as empty, so it is blank rather than null when both are missing.
                    empleado = dr["Empleado"]?.ToString() ?? "";
                }

                using (var cmd = new SqlCommand("DELETE FROM dbo.NominaHorasExtra WHERE IdHoraExtra=@id", cn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idHoraExtra);
                    cmd.ExecuteNonQuery();
                }
                // The entry is filed against the receipt. Its id is formatted with the invariant
                // culture so the key text doesn't vary with the machine's settings.
                AuditLogService.LogEnTrx(cn, trx, "Nomina",
                    "NominaHoraExtraEliminada",
                    BitacoraNomina.DetalleHoraExtra(idRecibo, empleado, fecha, horasSem),
                    "NominaRecibo", idRecibo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "Info", nameof(NominaHorasExtraService) + ".Eliminar");
                trx.Commit();
            }
            catch
            {
                // A failure in Rollback is swallowed so that the original exception is the one
                // rethrown.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Calcula horas extra del recibo y guarda/actualiza la percepción 019 en
        /// NominaReciboDetalle (ImporteGravado / ImporteExento).
        /// </summary>
        public static HorasExtraCalculo.Resultado AplicarAlRecibo(int idRecibo)
        {
            using var cn = SqlConnectionFactory.OpenNew();

            decimal salarioIntegrado;
            string estado;
            using (var cmd = new SqlCommand(@"
                SELECT e.SalarioDiarioIntegrado, r.Estado
                FROM dbo.NominaRecibos r JOIN dbo.Empleados e ON e.IdEmpleado = r.IdEmpleado
                WHERE r.IdRecibo=@r", cn))
            {
                cmd.Parameters.AddWithValue("@r", idRecibo);
                using var dr = cmd.ExecuteReader();
                if (!dr.Read())
                    throw new InvalidOperationException("Recibo no encontrado.");
                salarioIntegrado = Convert.ToDecimal(dr["SalarioDiarioIntegrado"]);
                estado = dr["Estado"]?.ToString() ?? "Borrador";
            }
            // A receipt in state Timbrado is refused before the period check and before any detail
            // is touched. A null Estado is read as Borrador and so passes this check.
            if (estado == "Timbrado")
                throw new InvalidOperationException("El recibo ya está timbrado; no se pueden aplicar horas extra (usar cancelación + sustitución).");
            NominaPeriodoService.ExigirPeriodoAbiertoDelRecibo(cn, null, idRecibo);

            // Falls back to 0 when the fiscal table has no value under this key.
            decimal salarioMinimoDiario = NominaTablasFiscalesService.ObtenerValorNumerico(
                "NOMINA_SALARIO_MINIMO_GENERAL", 0m);

            // Listar opens its own second connection, and the weeks it returns are priced one by
            // one while the four amounts are summed. For example, weeks giving MontoDoble 100 and
            // 50 with MontoTriple 0 and 30 total 150 double, 30 triple and a MontoTotal of 180.
            var semanas = Listar(idRecibo);
            decimal dobleTotal = 0m, tripleTotal = 0m, exentoTotal = 0m, gravadoTotal = 0m;
            foreach (var s in semanas)
            {
                // Each week is priced on its own with the employee's SalarioDiarioIntegrado and
                // the minimum wage. The split between double, triple, exempt and taxed amounts is
                // therefore decided per week, not on the receipt total.
                var r = HorasExtraCalculo.Calcular(salarioIntegrado, s.HorasExtraSemana,
                    salarioMinimoDiario, 8m);
                dobleTotal += r.MontoDoble;
                tripleTotal += r.MontoTriple;
                exentoTotal += r.ImporteExento;
                gravadoTotal += r.ImporteGravado;
            }
            var total = new HorasExtraCalculo.Resultado(dobleTotal, tripleTotal,
                dobleTotal + tripleTotal, exentoTotal, gravadoTotal);

            // Concepto 019: se reutiliza el que coincida por clave SAT o se crea.
            int idConcepto = ObtenerOCrearConceptoPercepcion();

            // The receipt's existing line for this concept is deleted first. Running this again
            // therefore replaces the line instead of adding a duplicate, and a week list that
            // totals zero leaves no line at all.
            using (var cmd = new SqlCommand(
                "DELETE FROM dbo.NominaReciboDetalle WHERE IdRecibo=@r AND IdConcepto=@c", cn))
            {
                cmd.Parameters.AddWithValue("@r", idRecibo);
                cmd.Parameters.AddWithValue("@c", idConcepto);
                cmd.ExecuteNonQuery();
            }
            // A line is written only when MontoTotal is positive, with the taxed and exempt parts
            // in their own columns. The totals are returned either way.
            if (total.MontoTotal > 0m)
            {
                using var cmd = new SqlCommand(@"
                    INSERT INTO dbo.NominaReciboDetalle (IdRecibo, IdConcepto, ImporteGravado, ImporteExento)
                    VALUES (@r, @c, @g, @e)", cn);
                cmd.Parameters.AddWithValue("@r", idRecibo);
                cmd.Parameters.AddWithValue("@c", idConcepto);
                cmd.Parameters.AddWithValue("@g", total.ImporteGravado);
                cmd.Parameters.AddWithValue("@e", total.ImporteExento);
                cmd.ExecuteNonQuery();
            }
            return total;
        }

        /// <summary>
        /// Returns the first active perception concept whose SAT key is ClavePercepcionHorasExtra.
        /// Inactive concepts are not searched, so an inactive match still leads to a new concept
        /// being created. A new concept is saved with a Manual formula, and the id that Guardar
        /// returns is used.
        /// </summary>
        private static int ObtenerOCrearConceptoPercepcion()
        {
            var existente = NominaConceptosService.Listar(soloActivos: true)
                .Find(c => c.EsPercepcion && c.IdTipoPercepcionSat == ClavePercepcionHorasExtra);
            if (existente != null)
                return existente.IdConcepto;
            return NominaConceptosService.Guardar(new NominaConceptosService.Concepto
            {
                Nombre = "Horas extra",
                EsPercepcion = true,
                IdTipoPercepcionSat = ClavePercepcionHorasExtra,
                FormulaTipo = "Manual"
            });
        }
    }
}
