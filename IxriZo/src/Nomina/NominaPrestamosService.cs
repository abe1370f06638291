/*
 * Manages employee loans repaid by payroll deductions: it lists loans, grants new ones, cancels
 * active ones, and discounts one installment per receipt. Granting writes the installment amount
 * and an initial balance equal to the total. AplicarPendientes resolves the receipt's employee,
 * re-reads the loan balance under a row lock in one transaction per loan, adds the installment to
 * the receipt's deduction detail, lowers the balance, and records the application. The unique key
 * on applications lets a concurrent duplicate roll back rather than discount twice. Cancelar flips
 * only Active loans and logs the change within the same transaction.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Nomina
{
    /// <summary>
    /// Préstamos a empleados con descuento de parcialidades sobre la deducción SAT
    /// <c>012</c> ("Otras deducciones"). Cada préstamo activo se aplica una sola vez por
    /// recibo (idempotente por la clave única IdPrestamo+IdRecibo); el saldo se reduce y
    /// el préstamo pasa a Liquidado al llegar a cero. Cada aplicación (detalle del recibo,
    /// saldo y registro de aplicación) ocurre en una sola transacción.
    /// </summary>
    public static class NominaPrestamosService
    {
        /// <summary>Clave SAT del catálogo de deducciones (Especial).</summary>
        public const string ClaveDeduccionPrestamo = "012";

        #region Consultas
        /// <summary>
        /// Read model of one loan row plus the joined employee name; Listar fills it, and
        /// AplicarPendientes uses its IdPrestamo and MontoParcialidad.
        /// </summary>
        public sealed class Prestamo
        {
            public int IdPrestamo { get; set; }
            public int IdEmpleado { get; set; }
            public string EmpleadoNombre { get; set; } = "";
            public DateTime FechaOtorgamiento { get; set; }
            public decimal MontoTotal { get; set; }
            public int NumeroParcialidades { get; set; }
            public decimal MontoParcialidad { get; set; }
            public decimal SaldoPendiente { get; set; }
            public string Estado { get; set; } = "Activo";
            public string? Observaciones { get; set; }
        }

        public static List<Prestamo> Listar(int? idEmpleado = null, bool soloActivos = false)
        {
            var lista = new List<Prestamo>();
            using var cn = SqlConnectionFactory.OpenNew("Listar");
            using var cmd = new SqlCommand(@"
                SELECT p.IdPrestamo, p.IdEmpleado, e.Nombre + ' ' + ISNULL(e.Apellidos,'') AS EmpleadoNombre,
                       p.FechaOtorgamiento, p.MontoTotal, p.NumeroParcialidades, p.MontoParcialidad,
                       p.SaldoPendiente, p.Estado, p.Observaciones
                FROM dbo.NominaPrestamos p
                JOIN dbo.Empleados e ON e.IdEmpleado = p.IdEmpleado
                WHERE 1=1" + (idEmpleado.HasValue ? " AND p.IdEmpleado=@e" : "")
                            + (soloActivos ? " AND p.Estado=N'Activo'" : "")
                            + " ORDER BY p.FechaOtorgamiento DESC", cn);
            if (idEmpleado.HasValue) cmd.Parameters.AddWithValue("@e", idEmpleado.Value);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                lista.Add(new Prestamo
                {
                    IdPrestamo = Convert.ToInt32(dr["IdPrestamo"]),
                    IdEmpleado = Convert.ToInt32(dr["IdEmpleado"]),
                    EmpleadoNombre = dr["EmpleadoNombre"]?.ToString() ?? "",
                    FechaOtorgamiento = Convert.ToDateTime(dr["FechaOtorgamiento"]),
                    MontoTotal = Convert.ToDecimal(dr["MontoTotal"]),
                    NumeroParcialidades = Convert.ToInt32(dr["NumeroParcialidades"]),
                    MontoParcialidad = Convert.ToDecimal(dr["MontoParcialidad"]),
                    SaldoPendiente = Convert.ToDecimal(dr["SaldoPendiente"]),
                    Estado = dr["Estado"]?.ToString() ?? "Activo",
                    Observaciones = dr["Observaciones"] == DBNull.Value ? null : dr["Observaciones"].ToString()
                });
            return lista;
        }
        #endregion

        #region Otorgar / cancelar
        /// <summary>
        /// Otorga un préstamo; el saldo inicial es el monto total. La parcialidad
        /// se calcula con PrestamoCalculo.
        /// </summary>
        public static int Otorgar(int idEmpleado, DateTime fechaOtorgamiento, decimal montoTotal,
            int numeroParcialidades, string? observaciones)
        {
            // Both checks run before the installment is computed, so a zero count never reaches
            // the calculation and no row is inserted for invalid input.
            if (montoTotal <= 0)
                throw new InvalidOperationException("El monto del préstamo debe ser mayor a cero.");
            if (numeroParcialidades <= 0)
                throw new InvalidOperationException("El número de parcialidades debe ser mayor a cero.");

            var montoParcialidad = Core.Nomina.PrestamoCalculo.CalcularMontoParcialidad(montoTotal, numeroParcialidades);
            using var cn = SqlConnectionFactory.OpenNew("Otorgar");
            using var cmd = new SqlCommand(@"
                INSERT INTO dbo.NominaPrestamos
                    (IdEmpleado, FechaOtorgamiento, MontoTotal, NumeroParcialidades, MontoParcialidad, SaldoPendiente, Estado, Observaciones)
                OUTPUT INSERTED.IdPrestamo
                VALUES (@e, @f, @m, @n, @mp, @m, N'Activo', @o)", cn);
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            // Only the date part is stored; a grant at 15:30 is saved at midnight of that day.
            cmd.Parameters.AddWithValue("@f", fechaOtorgamiento.Date);
            cmd.Parameters.AddWithValue("@m", montoTotal);
            cmd.Parameters.AddWithValue("@n", numeroParcialidades);
            cmd.Parameters.AddWithValue("@mp", montoParcialidad);
            // A null observation is sent as DBNull so the column stays NULL instead of failing
            // parameter binding.
            cmd.Parameters.AddWithValue("@o", (object?)observaciones ?? DBNull.Value);
            // OUTPUT INSERTED.IdPrestamo makes ExecuteScalar return the new identity in the same
            // round trip.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Cancela un préstamo activo (Estado=Cancelado).
        /// No revierte descuentos ya aplicados en recibos. Transaccional: el cambio de
        /// estado, la bitácora y la lectura de los datos del log son una sola unidad.
        /// </summary>
        public static void Cancelar(int idPrestamo)
        {
            using var cn = SqlConnectionFactory.OpenNew("Cancelar");
            // The read, the state change and the audit entry share this transaction, so the log
            // reflects exactly the row that was cancelled.
            using var tran = cn.BeginTransaction();
            try
            {
                string? logDetalle;
                // UPDLOCK keeps the row from being changed by another writer, such as an
                // installment application, until commit. The subquery counts how many installments
                // were already applied, for the log text.
                using (var readCmd = new SqlCommand(@"
                    SELECT p.MontoTotal, p.NumeroParcialidades, p.SaldoPendiente,
                           LTRIM(RTRIM(ISNULL(e.Nombre, N'') + N' ' + ISNULL(e.Apellidos, N''))) AS Empleado,
                           (SELECT COUNT(*) FROM dbo.NominaPrestamosAplicaciones a WHERE a.IdPrestamo = p.IdPrestamo) AS Aplicadas
                    FROM dbo.NominaPrestamos p WITH (UPDLOCK)
                    JOIN dbo.Empleados e ON e.IdEmpleado = p.IdEmpleado
                    WHERE p.IdPrestamo = @id AND p.Estado = N'Activo'", cn, tran))
                {
                    readCmd.Parameters.AddWithValue("@id", idPrestamo);
                    using var drr = readCmd.ExecuteReader();
                    // The reader must be closed before Commit because the connection cannot finish
                    // the transaction while a reader is open. A loan that is missing or not Activo
                    // ends with no change and no log entry.
                    if (!drr.Read()) { drr.Close(); tran.Commit(); return; } // no activo → no-op
                    logDetalle = Core.Nomina.BitacoraNomina.DetallePrestamo(
                        idPrestamo,
                        drr["Empleado"]?.ToString() ?? "",
                        Convert.ToDecimal(drr["MontoTotal"]),
                        Convert.ToInt32(drr["Aplicadas"]),
                        Convert.ToInt32(drr["NumeroParcialidades"]),
                        Convert.ToDecimal(drr["SaldoPendiente"]));
                }

                // Repeating Estado=N'Activo' in the UPDATE keeps it from touching a loan in any
                // other state.
                using var cmd = new SqlCommand(
                    "UPDATE dbo.NominaPrestamos SET Estado=N'Cancelado' WHERE IdPrestamo=@id AND Estado=N'Activo'", cn, tran);
                cmd.Parameters.AddWithValue("@id", idPrestamo);
                cmd.ExecuteNonQuery();

                // Logged through the open connection and transaction, so a rollback also discards
                // the audit row.
                AuditLogService.LogEnTrx(cn, tran, "Nomina", "NominaPrestamoCancelado",
                    logDetalle, "NominaPrestamo", idPrestamo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "Info", "NominaPrestamosService.Cancelar");

                tran.Commit();
            }
            catch
            {
                // A failing rollback is swallowed so the original exception is the one rethrown.
                try { tran.Rollback(); } catch { }
                throw;
            }
        }
        #endregion

        #region Aplicación a recibos
        /// <summary>
        /// Aplica al recibo un descuento por cada préstamo activo del empleado que
        /// todavía no tenga parcialidad en ese recibo y tenga saldo pendiente. El
        /// importe ya existente del concepto 012 en el recibo se SUMA a la
        /// parcialidad. Idempotente: volver a correr no duplica.
        /// </summary>
        public static int AplicarPendientes(int idRecibo)
        {
            // One connection serves the whole run; each loan below gets its own transaction on it,
            // so one loan's failure does not undo loans already committed.
            using var cn = SqlConnectionFactory.OpenNew("AplicarPendientes");
            int idEmpleado;
            string estado;
            using (var cmd = new SqlCommand("SELECT IdEmpleado, Estado FROM dbo.NominaRecibos WHERE IdRecibo=@r", cn))
            {
                cmd.Parameters.AddWithValue("@r", idRecibo);
                using var dr = cmd.ExecuteReader();
                if (!dr.Read()) throw new InvalidOperationException("Recibo no encontrado.");
                idEmpleado = Convert.ToInt32(dr["IdEmpleado"]);
                // A NULL receipt state is treated as Borrador, so only a stamped (Timbrado)
                // receipt is rejected here.
                estado = dr["Estado"]?.ToString() ?? "Borrador";
            }
            if (estado == "Timbrado")
                throw new InvalidOperationException("El recibo ya está timbrado; no se pueden aplicar préstamos (usar cancelación + sustitución).");

            // Checked once without a transaction to fail fast before any work starts.
            NominaPeriodoService.ExigirPeriodoAbiertoDelRecibo(cn, null, idRecibo);

            // The deduction concept is resolved or created once, outside the per-loan
            // transactions.
            int idConceptoDed = ObtenerOCrearConceptoDeduccion();
            int aplicadas = 0;

            // Listar opens its own connection and returns a snapshot; each loan is re-read under
            // lock below, because its state or balance may have changed since.
            foreach (var p in Listar(idEmpleado, soloActivos: true))
            {
                using var tran = cn.BeginTransaction();
                try
                {
                    // El periodo se vuelve a validar dentro de cada transacción.
                    NominaPeriodoService.ExigirPeriodoAbiertoDelRecibo(cn, tran, idRecibo);

                    // Saldo vigente, bloqueado hasta el fin de la transacción; si ya no está activo, se omite.
                    decimal saldoActual;
                    // The UPDLOCK/ROWLOCK read serializes concurrent appliers on the same loan
                    // until this transaction ends, so the balance used for the update is the
                    // current one.
                    using (var lk = new SqlCommand(
                        "SELECT SaldoPendiente FROM dbo.NominaPrestamos WITH (UPDLOCK, ROWLOCK) WHERE IdPrestamo=@p AND Estado=N'Activo'", cn, tran))
                    {
                        lk.Parameters.AddWithValue("@p", p.IdPrestamo);
                        var sv = lk.ExecuteScalar();
                        // A null scalar means the loan is no longer Activo. The transaction is
                        // still committed so a new one can begin on this connection for the next
                        // loan.
                        if (sv == null || sv == DBNull.Value) { tran.Commit(); continue; }
                        saldoActual = Convert.ToDecimal(sv);
                    }

                    // ¿ya aplicado en este recibo?
                    using (var chk = new SqlCommand(
                        "SELECT 1 FROM dbo.NominaPrestamosAplicaciones WHERE IdPrestamo=@p AND IdRecibo=@r", cn, tran))
                    {
                        chk.Parameters.AddWithValue("@p", p.IdPrestamo);
                        chk.Parameters.AddWithValue("@r", idRecibo);
                        // A row here means this loan already discounted on this receipt, which
                        // makes reruns skip it.
                        if (chk.ExecuteScalar() != null) { tran.Commit(); continue; }
                    }

                    var monto = Core.Nomina.PrestamoCalculo.CalcularMontoAplicar(saldoActual, p.MontoParcialidad);
                    // A non-positive amount writes nothing and does not count as applied.
                    if (monto <= 0) { tran.Commit(); continue; }

                    // Detalle 012: acumula monto preexistente + parcialidad
                    decimal existente = 0;
                    using (var sel = new SqlCommand(
                        "SELECT ISNULL(Importe,0) FROM dbo.NominaReciboDetalle WHERE IdRecibo=@r AND IdConcepto=@c", cn, tran))
                    {
                        sel.Parameters.AddWithValue("@r", idRecibo);
                        sel.Parameters.AddWithValue("@c", idConceptoDed);
                        var o = sel.ExecuteScalar();
                        // With no detail row for the concept, existente stays 0 and the insert
                        // branch is taken.
                        if (o != null) existente = Convert.ToDecimal(o);
                    }
                    // Existing amounts are summed: 300 already on the receipt plus a 500
                    // installment stores 800.
                    if (existente > 0)
                    {
                        using var upd = new SqlCommand(
                            "UPDATE dbo.NominaReciboDetalle SET Importe=@i WHERE IdRecibo=@r AND IdConcepto=@c", cn, tran);
                        upd.Parameters.AddWithValue("@i", existente + monto);
                        upd.Parameters.AddWithValue("@r", idRecibo);
                        upd.Parameters.AddWithValue("@c", idConceptoDed);
                        upd.ExecuteNonQuery();
                    }
                    else
                    {
                        using var ins = new SqlCommand(
                            "INSERT INTO dbo.NominaReciboDetalle (IdRecibo, IdConcepto, Importe) VALUES (@r, @c, @i)", cn, tran);
                        ins.Parameters.AddWithValue("@r", idRecibo);
                        ins.Parameters.AddWithValue("@c", idConceptoDed);
                        ins.Parameters.AddWithValue("@i", monto);
                        ins.ExecuteNonQuery();
                    }

                    // Saldo + aplicación (clave única: segunda aplicación = violación = rollback)
                    var nuevoSaldo = saldoActual - monto;
                    // Uses the saldo read and locked inside this transaction. The unique key on
                    // applications rolls back a concurrent second apply before its saldo update can commit.
                    using (var upd = new SqlCommand(@"
                        UPDATE dbo.NominaPrestamos SET SaldoPendiente=@s, Estado = CASE WHEN @s <= 0 THEN N'Liquidado' ELSE Estado END
                        WHERE IdPrestamo=@p", cn, tran))
                    {
                        upd.Parameters.AddWithValue("@s", nuevoSaldo);
                        upd.Parameters.AddWithValue("@p", p.IdPrestamo);
                        upd.ExecuteNonQuery();
                    }
                    // This insert is the last write, so a duplicate-key failure here rolls back
                    // the detail and balance changes made above.
                    using (var ins = new SqlCommand(
                        "INSERT INTO dbo.NominaPrestamosAplicaciones (IdPrestamo, IdRecibo, Monto) VALUES (@p, @r, @m)", cn, tran))
                    {
                        ins.Parameters.AddWithValue("@p", p.IdPrestamo);
                        ins.Parameters.AddWithValue("@r", idRecibo);
                        ins.Parameters.AddWithValue("@m", monto);
                        ins.ExecuteNonQuery();
                    }

                    tran.Commit();
                    // Counted only after a successful commit.
                    aplicadas++;
                }
                catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
                {
                    // Otra transacción concurrente ya aplicó el préstamo a este recibo.
                    tran.Rollback();
                    continue;
                }
                catch
                {
                    // Any other error rolls back only this loan's transaction and stops the loop;
                    // earlier loans stay committed.
                    try { tran.Rollback(); } catch { }
                    throw;
                }
            }
            // The number of loans discounted in this call; it is 0 on a rerun where everything was
            // already applied.
            return aplicadas;
        }

        /// <summary>Concepto de deducción SAT 012 (creado al vuelo si no existe).</summary>
        private static int ObtenerOCrearConceptoDeduccion()
        {
            // The first non-perception concept with deduction type 012 is reused, so repeated
            // calls do not create duplicates when one already exists.
            var existente = NominaConceptosService.Listar(true)
                .Find(c => !c.EsPercepcion && c.IdTipoDeduccionSat == ClaveDeduccionPrestamo);
            if (existente != null) return existente.IdConcepto;

            var nuevo = new NominaConceptosService.Concepto
            {
                Nombre = "Préstamo / anticipo de nómina",
                EsPercepcion = false,
                IdTipoDeduccionSat = ClaveDeduccionPrestamo,
                FormulaTipo = "Manual"
            };
            // The value returned by Guardar is used as the concept id for the receipt detail rows.
            return NominaConceptosService.Guardar(nuevo);
        }
        #endregion
    }
}
