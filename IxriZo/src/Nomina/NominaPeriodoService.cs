/*
 * Stores payroll periods, receipts and receipt detail lines in SQL Server, and runs the receipt
 * calculation. New periods start Abierto, and only CerrarPeriodo and ReabrirPeriodo change that
 * state: each does so in one transaction with a row lock and an audit entry. The receipt writers
 * here first pass through ExigirAbierto, which refuses when the period is closed, the receipt is
 * Timbrado or the receipt awaits PAC confirmation. Calcular reads the period, employee and detail,
 * rewrites the salary line, loads the ISR tariff, subsidy and UMA, and runs the engine. It then
 * rewrites the ISR and IMSS lines and stores the totals as Calculado.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Nomina;
using IxriZo.Helpers;

namespace IxriZo.Nomina
{
    /// <summary>
    /// Persistencia de los períodos de nómina (NominaPeriodos), los recibos (NominaRecibos) y el
    /// detalle de cada recibo (NominaReciboDetalle).
    ///
    /// El detalle de un recibo por concepto: las percepciones se guardan con su importe Gravado/
    /// Exento; las deducciones, con el importe total en la columna Importe (tal como indica el
    /// esquema de las tablas).
    /// </summary>
    public static class NominaPeriodoService
    {
        // Sonda del esquema: disponible cuando existen las tablas de empleados y de períodos.
        internal static ResultadoSonda SondearEsquema()
            => SondaEsquema.Preguntar("NominaPeriodoService",
                "SELECT CASE WHEN OBJECT_ID(N'dbo.Empleados', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.NominaPeriodos', N'U') IS NOT NULL THEN 1 ELSE 0 END");

        /// <summary>
        /// Reads only the Disponible flag of the probe result, whose query yields 1 only when both
        /// dbo.Empleados and dbo.NominaPeriodos exist as user tables.
        /// </summary>
        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        // ------------------------------------------------------------------
        // Períodos
        // ------------------------------------------------------------------

        public static int CrearPeriodo(DateTime fechaInicio, DateTime fechaFin, DateTime fechaPago,
                                       string idPeriodicidad)
        {
            // Variante que abre su propia conexión; la sobrecarga interna permite crear el período
            // dentro de una conexión y transacción ya abiertas.
            if (fechaFin < fechaInicio)
                throw new InvalidOperationException("La fecha fin no puede ser anterior a la fecha de inicio.");

            // No transaction is opened here, so the INSERT in the inner overload runs on its own
            // and is committed as soon as it executes.
            using var cnn = SqlConnectionFactory.OpenNew();
            // Passes a null transaction; SqlCommand accepts null and then runs outside any
            // transaction.
            return CrearPeriodo(cnn, null, fechaInicio, fechaFin, fechaPago, idPeriodicidad);
        }

        /// <summary>
        /// Callers that already hold a connection call this overload directly and skip the public
        /// one, so the date check is repeated here.
        /// </summary>
        internal static int CrearPeriodo(SqlConnection cnn, SqlTransaction? tx, DateTime fechaInicio,
                                         DateTime fechaFin, DateTime fechaPago, string? idPeriodicidad)
        {
            // Only an end strictly before the start is rejected; a start equal to the end passes
            // as a one-day period.
            if (fechaFin < fechaInicio)
                throw new InvalidOperationException("La fecha fin no puede ser anterior a la fecha de inicio.");

            // OUTPUT INSERTED.IdPeriodo returns the generated key in the same statement, and
            // ExecuteScalar reads it below; the state literal makes every new period open.
            using var cmd = new SqlCommand(@"
                INSERT INTO dbo.NominaPeriodos (FechaInicio, FechaFin, FechaPago, IdPeriodicidadPago, Estado)
                OUTPUT INSERTED.IdPeriodo
                VALUES (@fi, @ff, @fp, @pp, N'Abierto')", cnn, tx);
            // Date drops any time of day, so the stored values are calendar days whatever time the
            // caller's DateTime carried.
            cmd.Parameters.AddWithValue("@fi", fechaInicio.Date);
            cmd.Parameters.AddWithValue("@ff", fechaFin.Date);
            cmd.Parameters.AddWithValue("@fp", fechaPago.Date);
            // A null periodicity is stored as SQL NULL; ListarPeriodos and Calcular read it back
            // as null, and Calcular's sueldo step then does nothing.
            cmd.Parameters.AddWithValue("@pp", (object?)idPeriodicidad ?? DBNull.Value);

            // ExecuteScalar returns the first column of the first row, which here is the OUTPUT
            // key.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Returns the proposed dates and periodicity without inserting anything, or null when
        /// there is no base period or no next period can be derived.
        /// </summary>
        public static (DateTime FechaInicio, DateTime FechaFin, DateTime FechaPago, string? IdPeriodicidadPago)?
            CalcularSiguientePeriodo()
        {
            // All periods are loaded and the latest FechaFin is chosen in memory.
            // OrderByDescending is stable, so on a tie the SQL order wins and the period with the
            // later FechaInicio is taken.
            var ultimo = ListarPeriodos().OrderByDescending(p => p.FechaFin).FirstOrDefault();
            // With an empty table there is nothing to derive from; GenerarSiguientePeriodo turns
            // this null into its exception.
            if (ultimo is null) return null;

            var ultimoCalculo = new PeriodoCalculo.Periodo(ultimo.FechaInicio, ultimo.FechaFin,
                ultimo.FechaPago, ultimo.IdPeriodicidadPago);

            // The calculation works from the last period's dates and periodicity only; a null
            // result is passed on unchanged.
            var siguiente = PeriodoCalculo.CalcularSiguiente(ultimoCalculo);
            if (siguiente is null) return null;

            var s = siguiente.Value;
            return (s.FechaInicio, s.FechaFin, s.FechaPago, s.IdPeriodicidadPago);
        }

        /// <summary>
        /// Computes and then inserts through the public CrearPeriodo. ListarPeriodos and the insert
        /// each open their own connection, and no transaction joins them.
        /// </summary>
        public static int GenerarSiguientePeriodo()
        {
            // A null here covers both causes named in the message, and the caller cannot tell
            // which one applied.
            var siguiente = CalcularSiguientePeriodo()
                ?? throw new InvalidOperationException(
                    "No se pudo calcular el siguiente período automáticamente — o no hay ningún período previo, o su " +
                    "periodicidad (Unidad de obra / Comisión / Precio alzado / Otra) no tiene un calendario fijo. Cree el " +
                    "período a mano.");

            return CrearPeriodo(siguiente.FechaInicio, siguiente.FechaFin, siguiente.FechaPago,
                siguiente.IdPeriodicidadPago);
        }

        /// <summary>
        /// Returns every period, newest FechaInicio first, each read over a fresh connection that
        /// closes when the method returns.
        /// </summary>
        public static List<Periodo> ListarPeriodos()
        {
            var lista = new List<Periodo>();
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                SELECT IdPeriodo, FechaInicio, FechaFin, FechaPago, IdPeriodicidadPago, Estado
                FROM dbo.NominaPeriodos ORDER BY FechaInicio DESC", cnn);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // An SQL NULL periodicity becomes a C# null; the other columns are converted
                // directly.
                lista.Add(new Periodo
                {
                    IdPeriodo = Convert.ToInt32(dr["IdPeriodo"]),
                    FechaInicio = Convert.ToDateTime(dr["FechaInicio"]),
                    FechaFin = Convert.ToDateTime(dr["FechaFin"]),
                    FechaPago = Convert.ToDateTime(dr["FechaPago"]),
                    IdPeriodicidadPago = dr["IdPeriodicidadPago"] == DBNull.Value ? null : dr["IdPeriodicidadPago"].ToString(),
                    Estado = dr["Estado"]?.ToString() ?? "Abierto"
                });
            }
            // An empty table yields an empty list, never null.
            return lista;
        }

        // ------------------------------------------------------------------
        // Candado del período (PeriodoNominaCandado)
        //
        // El cierre y la reapertura son los únicos cambios de estado del período: se leen y se
        // escriben en la misma transacción que la bitácora, con lock pesimista (UPDLOCK + ROWLOCK)
        // sobre la fila del período.
        //
        // El motivo de la reapertura no se guarda en NominaPeriodos; queda en el AuditLog, la misma
        // bitácora en la que se anota quién cierra o reabre y cuándo.
        // ------------------------------------------------------------------

        public static string? CerrarPeriodo(int idPeriodo, int? idAutoriza)
        {
            // Contract: null on success, and a user-facing message for expected refusals (period
            // gone, validation failed). Database errors are rethrown after a rollback.
            using var cnn = SqlConnectionFactory.OpenNew();
            // The locked read, the count, the update and the audit insert all share this
            // transaction, so they commit or vanish together.
            using var tx = cnn.BeginTransaction();
            try
            {
                // The UPDLOCK taken here is held until commit or rollback, so a second close or
                // reopen of the same period waits at this read instead of reading a stale state.
                var leido = LeerParaCambiarEstado(cnn, tx, idPeriodo);
                // Rolling back before returning ends the transaction and releases the lock
                // straight away, without waiting for disposal.
                if (leido is null) { tx.Rollback(); return "El período ya no existe. Vuelva a consultar la lista."; }

                // ValidarCierre gets the state read under lock; a non-null return is the refusal
                // text passed back to the caller.
                var problema = PeriodoNominaCandado.ValidarCierre(leido.Value.Estado);
                if (problema is not null) { tx.Rollback(); return problema; }

                // Cuántos recibos quedan congelados con el cierre: va en el detalle de la bitácora.
                int recibos;
                // The count is read inside the same transaction and only feeds the audit detail
                // text through DetalleCierre.
                using (var cmd = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.NominaRecibos WHERE IdPeriodo=@id", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", idPeriodo);
                    recibos = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // The close timestamp comes from the SQL expression that HorarioSistema builds and
                // that is joined into the statement text; only the period id is a parameter.
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.NominaPeriodos SET Estado=N'Cerrado', FechaCierre=" + HorarioSistema.SqlAhora()
                    + " WHERE IdPeriodo=@id", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", idPeriodo);
                    cmd.ExecuteNonQuery();
                }

                // The audit row uses this connection and transaction, so a failure before Commit
                // leaves neither the state change nor its log. ReabrirPeriodo later searches for
                // this exact action, entity type and invariant-formatted id.
                AuditLogService.LogEnTrx(cnn, tx, "Nomina", "NominaPeriodoCerrado",
                    PeriodoNominaCandado.DetalleCierre(leido.Value.Inicio, leido.Value.Fin, recibos,
                        Autorizo(idAutoriza)),
                    "NominaPeriodo", idPeriodo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "Info", "FrmNominaPeriodo");

                // Only after Commit are the new state and its audit entry visible to other
                // connections.
                tx.Commit();
                return null;
            }
            catch
            {
                // The rollback is wrapped so that its own failure, for example on a broken
                // connection, cannot replace the original exception; throw; rethrows that
                // exception with its stack.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Same contract as CerrarPeriodo. The reason is checked by ValidarReapertura and kept only
        /// in the audit detail, not in NominaPeriodos.
        /// </summary>
        public static string? ReabrirPeriodo(int idPeriodo, int? idAutoriza, string motivo)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var tx = cnn.BeginTransaction();
            try
            {
                // Takes the same update lock as CerrarPeriodo, so a close and a reopen of one
                // period run one after the other.
                var leido = LeerParaCambiarEstado(cnn, tx, idPeriodo);
                if (leido is null) { tx.Rollback(); return "El período ya no existe. Vuelva a consultar la lista."; }

                var problema = PeriodoNominaCandado.ValidarReapertura(leido.Value.Estado, motivo);
                if (problema is not null) { tx.Rollback(); return problema; }

                // Quién cerró, tomado de la misma bitácora, para dejarlo anotado en la reapertura.
                string? cerradoPor = null;
                // Finds the most recent close entry for this period. It matches the literal
                // action, entity type and id strings that CerrarPeriodo writes, so all three must
                // stay in step.
                using (var cmd = new SqlCommand(
                    "SELECT TOP (1) NombreUsuario, IdUsuario FROM dbo.AuditLog " +
                    "WHERE Accion = @a AND EntidadTipo = @e AND EntidadId = @id ORDER BY Fecha DESC",
                    cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@a", "NominaPeriodoCerrado");
                    cmd.Parameters.AddWithValue("@e", "NominaPeriodo");
                    cmd.Parameters.AddWithValue("@id",
                        idPeriodo.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    using var dr = cmd.ExecuteReader();
                    // Without a matching close entry, cerradoPor stays null, and DetalleReapertura
                    // gets null.
                    if (dr.Read())
                    {
                        var porNombre = dr.IsDBNull(0) ? null : dr.GetString(0);
                        // A non-blank user name is used as is. Otherwise the numeric user id is
                        // used: a blank name with IdUsuario 7 gives "el usuario 7". If both are
                        // null the result is null.
                        cerradoPor = !string.IsNullOrWhiteSpace(porNombre) ? porNombre
                            : (dr.IsDBNull(1) ? null
                                : "el usuario " + Convert.ToInt32(dr.GetValue(1))
                                    .ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                // FechaCierre is cleared, so the original close time survives only in
                // leido.Value.FechaCierre, which goes into the reopen audit detail.
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.NominaPeriodos SET Estado=N'Abierto', FechaCierre=NULL WHERE IdPeriodo=@id",
                    cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", idPeriodo);
                    cmd.ExecuteNonQuery();
                }

                // Logged with severity Warning, against Info for a close, under the same entity
                // type and id format the lookup above uses.
                AuditLogService.LogEnTrx(cnn, tx, "Nomina", "NominaPeriodoReabierto",
                    PeriodoNominaCandado.DetalleReapertura(leido.Value.Inicio, leido.Value.Fin, cerradoPor,
                        leido.Value.FechaCierre, Autorizo(idAutoriza), motivo),
                    "NominaPeriodo", idPeriodo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "Warning", "FrmNominaPeriodo");

                // The reopen becomes visible only here, together with its audit entry.
                tx.Commit();
                return null;
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Builds the "who authorised" phrase for audit details: id 12 gives "el supervisor
        /// (usuario 12)", and null gives the text for the current session's own permission.
        /// </summary>
        private static string Autorizo(int? idAutoriza)
            => idAutoriza is { } id
                ? "el supervisor (usuario " + id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")"
                : "la sesión con su permiso";

        /// <summary>
        /// Estado del período, sus fechas y la fecha de cierre leída con UPDLOCK + ROWLOCK, para que
        /// dos cierres o reaperturas simultáneos sobre la misma fila se serialicen. null si ya no
        /// existe.
        /// </summary>
        private static (string Estado, DateTime Inicio, DateTime Fin, DateTime? FechaCierre)?
            LeerParaCambiarEstado(SqlConnection cnn, SqlTransaction tx, int idPeriodo)
        {
            // WITH (UPDLOCK, ROWLOCK) keeps an update lock on this one row for the rest of the
            // caller's transaction. That is why tx is not nullable here.
            using var cmd = new SqlCommand(@"
                SELECT Estado, FechaInicio, FechaFin, FechaCierre FROM dbo.NominaPeriodos WITH (UPDLOCK, ROWLOCK)
                WHERE IdPeriodo=@id", cnn, tx);
            cmd.Parameters.AddWithValue("@id", idPeriodo);
            using var dr = cmd.ExecuteReader();
            // No row means the period was deleted or never existed; callers turn null into their
            // "ya no existe" message.
            if (!dr.Read()) return null;
            var estado = dr["Estado"]?.ToString() ?? "Abierto";
            var inicio = Convert.ToDateTime(dr["FechaInicio"]);
            var fin = Convert.ToDateTime(dr["FechaFin"]);
            // FechaCierre is NULL while the period is open, giving a null here.
            DateTime? cierre = dr["FechaCierre"] == DBNull.Value ? null : Convert.ToDateTime(dr["FechaCierre"]);
            return (estado, inicio, fin, cierre);
        }

        /// <summary>
        /// Bloquea escribir en los recibos y su detalle cuando el período está cerrado
        /// (PeriodoNominaCandado). REPEATABLEREAD para que un cierre concurrente no se cuele entre la
        /// lectura y la escritura.
        ///
        /// Recibe la conexión (y la transacción, si la hay) de la operación en curso para no abrir una
        /// segunda conexión.
        /// </summary>
        internal static void ExigirPeriodoAbierto(SqlConnection cnn, SqlTransaction? tx, int idPeriodo)
        {
            // This query returns only the period's columns. With no EstadoRecibo or EnDuda in the
            // result, ExigirAbierto checks only the period state. The REPEATABLEREAD hint keeps
            // the shared lock on the row until the reading transaction ends.
            ExigirAbierto(cnn, tx, @"
                SELECT Estado, FechaInicio, FechaFin FROM dbo.NominaPeriodos WITH (REPEATABLEREAD) WHERE IdPeriodo=@id",
                idPeriodo);
        }

        /// <summary>
        /// Resolves the period through the receipt. It adds the receipt's state and the EnDuda
        /// flag, so ExigirAbierto also refuses Timbrado and pending receipts.
        /// </summary>
        internal static void ExigirPeriodoAbiertoDelRecibo(SqlConnection cnn, SqlTransaction? tx, int idRecibo)
        {
            // ColumnaEnDuda is evaluated on every call and its SQL is spliced into the query; the
            // receipt id stays a parameter.
            ExigirAbierto(cnn, tx, @"
                SELECT p.Estado, p.FechaInicio, p.FechaFin, r.IdRecibo, r.Estado AS EstadoRecibo, " + ColumnaEnDuda(cnn, tx) + @" AS EnDuda
                FROM dbo.NominaRecibos r JOIN dbo.NominaPeriodos p WITH (REPEATABLEREAD) ON p.IdPeriodo = r.IdPeriodo
                WHERE r.IdRecibo=@id", idRecibo);
        }

        /// <summary>
        /// Lo mismo que ExigirPeriodoAbiertoDelRecibo, resolviendo el recibo desde el renglón tocado
        /// (IdIncapacidad / IdFaltaPermiso / IdHoraExtra) y subiendo por la tabla correspondiente.
        /// </summary>
        internal static void ExigirPeriodoAbiertoDelRenglon(SqlConnection cnn, SqlTransaction? tx,
                                                            string tabla, int id)
        {
            // Only these three table names map to a key column. Any other value throws before the
            // SQL is built, so only listed names are interpolated into the query.
            string claveCol = tabla switch
            {
                "NominaIncapacidades" => "IdIncapacidad",
                "NominaFaltasPermisos" => "IdFaltaPermiso",
                "NominaHorasExtra" => "IdHoraExtra",
                _ => throw new ArgumentOutOfRangeException(nameof(tabla), tabla, "Tabla hija de recibo no declarada.")
            };
            // Goes up from the child row to its receipt and period; the result has the same column
            // shape as ExigirPeriodoAbiertoDelRecibo, so ExigirAbierto applies all three checks.
            ExigirAbierto(cnn, tx, $@"
                SELECT p.Estado, p.FechaInicio, p.FechaFin, r.IdRecibo, r.Estado AS EstadoRecibo, {ColumnaEnDuda(cnn, tx)} AS EnDuda
                FROM dbo.{tabla} h
                JOIN dbo.NominaRecibos r ON r.IdRecibo = h.IdRecibo
                JOIN dbo.NominaPeriodos p WITH (REPEATABLEREAD) ON p.IdPeriodo = r.IdPeriodo
                WHERE h.{claveCol}=@id", id);
        }

        private static void ExigirAbierto(SqlConnection cnn, SqlTransaction? tx, string sql, int id)
        {
            // Runs on the caller's connection and transaction, so any lock from a table hint
            // belongs to the caller's unit of work.
            using var cmd = new SqlCommand(sql, cnn, tx);
            cmd.Parameters.AddWithValue("@id", id);
            using var dr = cmd.ExecuteReader();
            // Only the first row is read; a missing row ends the check without error.
            if (!dr.Read())
                return; // El guardián deja escribir si no hay con qué determinar el estado.

            // PeriodoNominaCandado decides from the state text whether receipts may change; on
            // refusal the message carries the period's start and end dates.
            if (!PeriodoNominaCandado.PermiteCambiarRecibos(dr["Estado"]?.ToString()))
                throw new InvalidOperationException(PeriodoNominaCandado.MensajeCerrado(
                    Convert.ToDateTime(dr["FechaInicio"]), Convert.ToDateTime(dr["FechaFin"])));

            // Un recibo timbrado no se modifica aunque el período siga abierto.
            if (HayColumna(dr, "EstadoRecibo")
                && string.Equals((dr["EstadoRecibo"]?.ToString() ?? "").Trim(), "Timbrado", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(BitacoraNomina.MensajeReciboTimbrado(Convert.ToInt32(dr["IdRecibo"])));

            // Recibo en duda (timbrado pendiente de confirmar por el PAC): tampoco se edita.
            if (HayColumna(dr, "EnDuda")
                && dr["EnDuda"] != DBNull.Value && Convert.ToInt32(dr["EnDuda"]) == 1)
                throw new InvalidOperationException(
                    TimbradoReciboNomina.MotivoBloqueoEdicion(TimbradoReciboNomina.Nombre(Convert.ToInt32(dr["IdRecibo"]))));
        }

        /// <summary>
        /// Expresión SQL de la columna EnDuda para las consultas de arriba: 1 si NominaRecibos tiene
        /// XmlPendientePac y el recibo lo tiene con valor, 0 en cualquier otro caso.
        /// </summary>
        private static string ColumnaEnDuda(SqlConnection cnn, SqlTransaction? tx)
            => NominaCfdiService.HayColumnaPendiente(cnn, tx)
                ? "CASE WHEN r.XmlPendientePac IS NULL THEN 0 ELSE 1 END"
                : "0";

        /// <summary>
        /// Case-insensitive scan of the result's column names, so one reader path can serve both
        /// the period-only query and the receipt queries.
        /// </summary>
        private static bool HayColumna(SqlDataReader dr, string nombre)
        {
            for (int i = 0; i < dr.FieldCount; i++)
                if (string.Equals(dr.GetName(i), nombre, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ------------------------------------------------------------------
        // Recibos
        // ------------------------------------------------------------------

        /// <summary>
        /// Devuelve el IdRecibo del (período, empleado); si no existe, lo crea copiando la plantilla
        /// de conceptos activos del empleado como detalle inicial.
        /// </summary>
        public static int ObtenerOCrearRecibo(int idPeriodo, int idEmpleado)
        {
            // This method uses no transaction: the lookup, the guard, the receipt insert and the
            // template lines each run as separate statements.
            using var cnn = SqlConnectionFactory.OpenNew();

            // An existing receipt is returned before the period guard runs, so getting one from a
            // closed period still works; only creating one is blocked.
            using (var chk = new SqlCommand(
                "SELECT IdRecibo FROM dbo.NominaRecibos WHERE IdPeriodo=@p AND IdEmpleado=@e", cnn))
            {
                chk.Parameters.AddWithValue("@p", idPeriodo);
                chk.Parameters.AddWithValue("@e", idEmpleado);
                var existente = chk.ExecuteScalar();
                // ExecuteScalar returns null when no row matches, which sends control on to
                // creation.
                if (existente is not null) return Convert.ToInt32(existente);
            }

            // No se crean recibos nuevos en un período cerrado.
            ExigirPeriodoAbierto(cnn, null, idPeriodo);

            int idRecibo;
            // New receipts start as Borrador; no totals are written here.
            using (var cmd = new SqlCommand(@"
                INSERT INTO dbo.NominaRecibos (IdPeriodo, IdEmpleado, Estado)
                OUTPUT INSERTED.IdRecibo
                VALUES (@p, @e, N'Borrador')", cnn))
            {
                cmd.Parameters.AddWithValue("@p", idPeriodo);
                cmd.Parameters.AddWithValue("@e", idEmpleado);
                // The generated id comes back through OUTPUT INSERTED.IdRecibo in the same
                // statement.
                idRecibo = Convert.ToInt32(cmd.ExecuteScalar());
            }

            // Copiar la plantilla de conceptos del empleado como detalle inicial.
            var plantilla = EmpleadoConceptosService.Listar(idEmpleado);
            // Each template line is written by the column rule: a perception fills Gravado and
            // Exento with Importe NULL, while a deduction of 150 is stored as (NULL, NULL, 150).
            // An empty template leaves the receipt with no detail.
            foreach (var linea in plantilla)
            {
                using var cmdD = new SqlCommand(@"
                    INSERT INTO dbo.NominaReciboDetalle (IdRecibo, IdConcepto, ImporteGravado, ImporteExento, Importe)
                    VALUES (@r, @c, @g, @e, @i)", cnn);
                cmdD.Parameters.AddWithValue("@r", idRecibo);
                cmdD.Parameters.AddWithValue("@c", linea.IdConcepto);
                cmdD.Parameters.AddWithValue("@g", linea.EsPercepcion ? (object)linea.ImporteGravado : DBNull.Value);
                cmdD.Parameters.AddWithValue("@e", linea.EsPercepcion ? (object)linea.ImporteExento : DBNull.Value);
                cmdD.Parameters.AddWithValue("@i", !linea.EsPercepcion ? (object)linea.Importe : DBNull.Value);
                cmdD.ExecuteNonQuery();
            }
            return idRecibo;
        }

        /// <summary>
        /// The employee name is built in SQL as Nombre plus a space plus Apellidos, with ISNULL
        /// covering missing surnames; rows are sorted by that name.
        /// </summary>
        public static List<Recibo> ListarRecibos(int idPeriodo)
        {
            var lista = new List<Recibo>();
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                SELECT r.IdRecibo, r.IdPeriodo, r.IdEmpleado, e.Nombre + ' ' + ISNULL(e.Apellidos,'') AS EmpleadoNombre,
                       r.Estado, r.TotalPercepciones, r.TotalDeducciones, r.Neto
                FROM dbo.NominaRecibos r
                JOIN dbo.Empleados e ON e.IdEmpleado = r.IdEmpleado
                WHERE r.IdPeriodo=@p ORDER BY EmpleadoNombre", cnn);
            cmd.Parameters.AddWithValue("@p", idPeriodo);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // The totals are the stored values last written by Calcular, not sums of the
                // detail lines.
                lista.Add(new Recibo
                {
                    IdRecibo = Convert.ToInt32(dr["IdRecibo"]),
                    IdPeriodo = Convert.ToInt32(dr["IdPeriodo"]),
                    IdEmpleado = Convert.ToInt32(dr["IdEmpleado"]),
                    EmpleadoNombre = dr["EmpleadoNombre"]?.ToString() ?? "",
                    Estado = dr["Estado"]?.ToString() ?? "Borrador",
                    TotalPercepciones = Convert.ToDecimal(dr["TotalPercepciones"]),
                    TotalDeducciones = Convert.ToDecimal(dr["TotalDeducciones"]),
                    Neto = Convert.ToDecimal(dr["Neto"])
                });
            }
            return lista;
        }

        /// <summary>
        /// ISNULL turns the unused columns into 0. A deduction line reads back with Gravado and
        /// Exento at 0, and a perception line with Importe at 0. Perceptions come first, then by
        /// concept name.
        /// </summary>
        public static List<LineaDetalle> ListarDetalle(int idRecibo)
        {
            var lista = new List<LineaDetalle>();
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                SELECT d.IdConcepto, c.Nombre AS ConceptoNombre, c.EsPercepcion,
                       ISNULL(d.ImporteGravado,0) AS ImporteGravado, ISNULL(d.ImporteExento,0) AS ImporteExento,
                       ISNULL(d.Importe,0) AS Importe
                FROM dbo.NominaReciboDetalle d
                JOIN dbo.NominaConceptos c ON c.IdConcepto = d.IdConcepto
                WHERE d.IdRecibo=@r ORDER BY c.EsPercepcion DESC, c.Nombre", cnn);
            cmd.Parameters.AddWithValue("@r", idRecibo);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                lista.Add(new LineaDetalle
                {
                    IdConcepto = Convert.ToInt32(dr["IdConcepto"]),
                    ConceptoNombre = dr["ConceptoNombre"]?.ToString() ?? "",
                    EsPercepcion = Convert.ToBoolean(dr["EsPercepcion"]),
                    ImporteGravado = Convert.ToDecimal(dr["ImporteGravado"]),
                    ImporteExento = Convert.ToDecimal(dr["ImporteExento"]),
                    Importe = Convert.ToDecimal(dr["Importe"])
                });
            }
            return lista;
        }

        /// <summary>
        /// Commits only if the inner overload returns normally. On an exception the transaction is
        /// disposed uncommitted, which rolls it back.
        /// </summary>
        public static void GuardarDetalle(int idRecibo, IEnumerable<LineaDetalle> lineas)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var tx = cnn.BeginTransaction();
            GuardarDetalle(cnn, tx, idRecibo, lineas);
            tx.Commit();
        }

        /// <summary>
        /// Sobrecarga que participa de una transacción ajena. El commit es responsabilidad del
        /// llamador.
        /// </summary>
        internal static void GuardarDetalle(SqlConnection cnn, SqlTransaction tx, int idRecibo,
                                            IEnumerable<LineaDetalle> lineas)
        {
            // Runs the guard inside the caller's transaction first, so a closed period, a Timbrado
            // receipt or a receipt pending PAC stops the save before anything is deleted.
            ExigirPeriodoAbiertoDelRecibo(cnn, tx, idRecibo);

            // No editar un recibo timbrado.
            using (var chk = new SqlCommand("SELECT Estado FROM dbo.NominaRecibos WHERE IdRecibo=@r", cnn, tx))
            {
                chk.Parameters.AddWithValue("@r", idRecibo);
                var estado = chk.ExecuteScalar()?.ToString();
                // This second check compares the raw state exactly with "Timbrado", while the
                // guard above trims and ignores case.
                if (estado == "Timbrado")
                    throw new InvalidOperationException("El recibo ya está timbrado; no se puede editar (usar cancelación + sustitución).");
            }

            // Borrar detalle previo y reinsertar.
            using (var del = new SqlCommand("DELETE FROM dbo.NominaReciboDetalle WHERE IdRecibo=@r", cnn, tx))
            {
                // The whole detail is replaced: any line missing from lineas is lost, including
                // sueldo, ISR and IMSS lines. An empty sequence leaves the receipt with no detail.
                del.Parameters.AddWithValue("@r", idRecibo);
                del.ExecuteNonQuery();
            }

            foreach (var l in lineas)
            {
                using var cmd = new SqlCommand(@"
                    INSERT INTO dbo.NominaReciboDetalle (IdRecibo, IdConcepto, ImporteGravado, ImporteExento, Importe)
                    VALUES (@r, @c, @g, @e, @i)", cnn, tx);
                cmd.Parameters.AddWithValue("@r", idRecibo);
                cmd.Parameters.AddWithValue("@c", l.IdConcepto);
                // Same column rule as ObtenerOCrearRecibo: only the columns that match
                // EsPercepcion are written, and the others are stored as NULL whatever the object
                // holds.
                cmd.Parameters.AddWithValue("@g", l.EsPercepcion ? (object)l.ImporteGravado : DBNull.Value);
                cmd.Parameters.AddWithValue("@e", l.EsPercepcion ? (object)l.ImporteExento : DBNull.Value);
                cmd.Parameters.AddWithValue("@i", !l.EsPercepcion ? (object)l.Importe : DBNull.Value);
                cmd.ExecuteNonQuery();
            }

            // Marcar como Borrador al tocar detalle.
            using (var upd = new SqlCommand("UPDATE dbo.NominaRecibos SET Estado=N'Borrador' WHERE IdRecibo=@r",
                cnn, tx))
            {
                upd.Parameters.AddWithValue("@r", idRecibo);
                upd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Aplica el sueldo base proporcional, calcula IMSS + ISR sobre el recibo, guarda/actualiza
        /// los renglones sintéticos (clave SAT 002 = ISR, 001 = IMSS) y refresca los totales.
        /// Devuelve el resultado para mostrar al usuario.
        /// </summary>
        public static NominaCalculo.Resultado Calcular(int idRecibo)
        {
            // The reads and the sueldo rewrite run without a transaction; only the final writes of
            // ISR, IMSS and totals share one, at the end of the method.
            using var cnn = SqlConnectionFactory.OpenNew();

            string? idPeriodicidad;
            decimal salarioBase, sdi;
            string estadoActual;
            DateTime fechaPago, pInicio, pFin;
            // One query fetches the period data, the employee's salary figures and the receipt
            // state; if the receipt is missing, the method throws.
            using (var cmd = new SqlCommand(@"
                SELECT p.IdPeriodicidadPago, e.SalarioBaseCotiz, e.SalarioDiarioIntegrado, r.Estado, p.FechaPago, p.FechaInicio, p.FechaFin
                FROM dbo.NominaRecibos r
                JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                JOIN dbo.Empleados e ON e.IdEmpleado = r.IdEmpleado
                WHERE r.IdRecibo=@r", cnn))
            {
                cmd.Parameters.AddWithValue("@r", idRecibo);
                using var dr = cmd.ExecuteReader();
                if (!dr.Read()) throw new InvalidOperationException("Recibo no encontrado.");
                idPeriodicidad = dr["IdPeriodicidadPago"] == DBNull.Value ? null : dr["IdPeriodicidadPago"].ToString();
                salarioBase = Convert.ToDecimal(dr["SalarioBaseCotiz"]);
                // A NULL integrated daily salary is taken as 0 rather than failing the conversion.
                sdi = dr["SalarioDiarioIntegrado"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["SalarioDiarioIntegrado"]);
                estadoActual = dr["Estado"]?.ToString() ?? "Borrador";
                fechaPago = Convert.ToDateTime(dr["FechaPago"]);
                pInicio = Convert.ToDateTime(dr["FechaInicio"]);
                pFin = Convert.ToDateTime(dr["FechaFin"]);
            }

            // Exact-match early exit with a recalculation message; the guard below repeats the
            // Timbrado test in its trimmed, case-insensitive form and adds the period and pending
            // checks.
            if (estadoActual == "Timbrado")
                throw new InvalidOperationException("El recibo ya está timbrado; no se puede recalcular (usar cancelación + sustitución).");

            ExigirPeriodoAbiertoDelRecibo(cnn, null, idRecibo);

            // Sueldo base proporcional a los días pagados, antes de leer el detalle para el cálculo.
            CalcularYAplicarSueldoBase(cnn, idRecibo);

            // Inactive concepts are included, so an existing ISR or IMSS line is still recognised
            // when its concept has been deactivated. Find returns the first match for each SAT
            // key.
            var conceptos = NominaConceptosService.Listar(soloActivos: false);
            var isr = conceptos.Find(c => !c.EsPercepcion && c.IdTipoDeduccionSat == "002");
            var imss = conceptos.Find(c => !c.EsPercepcion && c.IdTipoDeduccionSat == "001");

            // Conceptos de sueldo (percepción SAT 001 sin clave de sistema).
            var conceptosIds = new HashSet<int>(
                conceptos.Where(c => c.EsPercepcion && c.IdTipoPercepcionSat == "001" && c.ClaveSistema == null)
                    .Select(c => c.IdConcepto));

            // Se prende cuando el recibo trae sueldo con importe; entra al cálculo de días cotizados.
            var haySueldo = false;

            var lineas = new List<NominaCalculo.LineaPercepcion>();
            // Percepciones con su clave SAT, para separar el ISR de los recibos extraordinarios.
            var percepcionesIsr = new List<IsrSeparacion.Percepcion>();
            // Maps each perception concept to its SAT perception type for IsrSeparacion.
            // ToDictionary throws if the catalog lists the same IdConcepto twice.
            var tipoSatPorConcepto = conceptos.Where(c => c.EsPercepcion)
                .ToDictionary(c => c.IdConcepto, c => c.IdTipoPercepcionSat);
            var deducciones = new List<NominaCalculo.LineaDeduccion>();

            foreach (var l in ListarDetalle(idRecibo))
            {
                if (l.EsPercepcion)
                {
                    lineas.Add(new NominaCalculo.LineaPercepcion(l.ImporteGravado, l.ImporteExento));
                    // A line whose concept is not a catalog perception gets a null SAT type.
                    percepcionesIsr.Add(new IsrSeparacion.Percepcion(
                        tipoSatPorConcepto.TryGetValue(l.IdConcepto, out var tipo) ? tipo : null,
                        l.ImporteGravado, l.ImporteExento));
                    // Only a salary-concept line with a positive gravado plus exento sets the
                    // flag; a zero-valued salary line leaves it false.
                    if (conceptosIds.Contains(l.IdConcepto) && l.ImporteGravado + l.ImporteExento > 0)
                        haySueldo = true;
                }
                else if ((isr is null || l.IdConcepto != isr.IdConcepto)
                      && (imss is null || l.IdConcepto != imss.IdConcepto))
                {
                    deducciones.Add(new NominaCalculo.LineaDeduccion(l.Importe));
                }
            }

            // The tariff and subsidy tables are chosen by the year of the pay date, as an
            // invariant digit string, not by the period's start or end.
            var vigenciaIsr = fechaPago.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Un recibo extraordinario (finiquito o PTU) se calcula con la tarifa mensual
            // (periodicidad 05) y sin subsidio, sin importar la periodicidad de la nómina ordinaria.
            var extraordinario = ImssCalculo.PeriodoExtraordinario(idPeriodicidad);
            // Only the tariff lookup uses "05" for extraordinary receipts; the subsidy and
            // cotized-day steps still use the stored periodicity.
            var periodicidadGravada = extraordinario ? "05" : idPeriodicidad;
            var tarifa = CargarTarifaIsr(cnn, vigenciaIsr, periodicidadGravada);
            // An empty tariff stops the calculation instead of letting it produce an ISR of zero.
            if (tarifa.Count == 0)
                throw new InvalidOperationException(extraordinario
                    ? $"No hay tarifa ISR MENSUAL (periodicidad 05) capturada para {vigenciaIsr}. Los " +
                      "recibos extraordinarios —el finiquito y la PTU— se calculan con la tarifa mensual " +
                      "aunque la empresa pague por semana o por quincena. Vaya a Nóminas → Tablas fiscales " +
                      "y capture (o importe por CSV) la tarifa mensual de ese año."
                    : $"No hay tarifa ISR capturada para la vigencia {vigenciaIsr} / periodicidad " +
                      $"\"{idPeriodicidad}\" — sin esto el motor NO puede calcular el ISR (antes se calculaba " +
                      "en $0 en silencio, lo cual retiene de menos sin que se note). Vaya a Nóminas → " +
                      "Tablas fiscales y captúrela (o impórtela por CSV) antes de calcular este recibo.");

            // Extraordinary receipts get an empty subsidy list. For ordinary ones an empty list,
            // meaning no subsidy captured, is allowed and the calculation goes on.
            var subsidio = extraordinario
                ? new List<IsrCalculo.RangoSubsidio>()
                : CargarSubsidio(cnn, vigenciaIsr, idPeriodicidad);

            // A missing or non-positive UMA value stops the calculation before the IMSS step.
            var uma = NominaTablasFiscalesService.ObtenerValorNumerico("NOMINA_UMA_VIGENTE");
            if (uma <= 0)
                throw new InvalidOperationException("Falta configurar el valor de la UMA vigente en Nóminas → Tablas " +
                    "fiscales — sin eso, el IMSS no se puede calcular con la fórmula oficial (el excedente de 3 UMA " +
                    "quedaría mal).");

            // Cotized days come from the extraordinary flag, whether salary was paid, the period's
            // day count, the unpaid days and the sum of incapacity days.
            var diasCotizados = ImssCalculo.DiasCotizadosRecibo(
                ImssCalculo.PeriodoExtraordinario(idPeriodicidad), haySueldo,
                SueldoBaseCalculo.DiasPeriodo(pInicio, pFin),
                NominaIncidenciasService.DiasNoPagados(idRecibo),
                NominaIncidenciasService.ListarIncapacidades(idRecibo).Sum(i => i.Dias));

            // Extraordinary receipts go through IsrSeparacion with the SAT-typed perceptions and
            // the SDI, and its Recibo part is used. Ordinary ones go through NominaCalculo with
            // plain lines and the subsidy.
            var resultado = extraordinario
                ? IsrSeparacion.Calcular(percepcionesIsr, deducciones, salarioBase, diasCotizados, uma, tarifa, sdi).Recibo
                : NominaCalculo.Calcular(lineas, deducciones, salarioBase, diasCotizados, uma, tarifa, subsidio);

            using (var tx = cnn.BeginTransaction())
            {
                // The guard runs again inside the write transaction, because the period could have
                // been closed during the unlocked steps above.
                ExigirPeriodoAbiertoDelRecibo(cnn, tx, idRecibo);

                // Renglones sintéticos de ISR (002) e IMSS (001).
                if (isr is not null) UpsertDetalleSintetico(cnn, tx, idRecibo, isr.IdConcepto, resultado.IsrRetenido);
                // A missing ISR or IMSS concept in the catalog means that line is not written at
                // all, though the engine's amounts still enter the totals.
                if (imss is not null) UpsertDetalleSintetico(cnn, tx, idRecibo, imss.IdConcepto, resultado.ImssCuotaObrera);

                // The totals are the engine's result values, not sums over the detail table, and
                // they are saved in the same transaction as the synthetic lines.
                using var cmd2 = new SqlCommand(@"
                    UPDATE dbo.NominaRecibos SET
                        TotalPercepciones=@tp, TotalDeducciones=@td, Neto=@neto, Estado=N'Calculado'
                    WHERE IdRecibo=@r", cnn, tx);
                cmd2.Parameters.AddWithValue("@tp", resultado.TotalPercepciones);
                cmd2.Parameters.AddWithValue("@td", resultado.TotalDeducciones);
                cmd2.Parameters.AddWithValue("@neto", resultado.Neto);
                cmd2.Parameters.AddWithValue("@r", idRecibo);
                cmd2.ExecuteNonQuery();
                // Lines, totals and the Calculado state become visible together only at this
                // commit.
                tx.Commit();
            }

            return resultado;
        }

        /// <summary>
        /// Recalcula el renglón de sueldo del recibo: salario diario integrado del empleado por los
        /// días pagados del período (días del período menos días no pagados). Sin periodicidad no
        /// hace nada; con importe cero solo borra el renglón previo.
        /// </summary>
        private static void CalcularYAplicarSueldoBase(SqlConnection cnn, int idRecibo)
        {
            // Re-reads the receipt on its own, without a transaction, so it sees the database as
            // it is at that moment.
            DateTime inicio, fin;
            decimal sdi;
            string? idPeriodicidad;
            using (var cmd = new SqlCommand(@"
                SELECT r.IdEmpleado, p.FechaInicio, p.FechaFin, p.IdPeriodicidadPago, e.SalarioDiarioIntegrado
                FROM dbo.NominaRecibos r
                JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                JOIN dbo.Empleados e ON e.IdEmpleado = r.IdEmpleado
                WHERE r.IdRecibo=@r", cnn))
            {
                cmd.Parameters.AddWithValue("@r", idRecibo);
                using var dr = cmd.ExecuteReader();
                if (!dr.Read()) throw new InvalidOperationException("Recibo no encontrado.");
                inicio = Convert.ToDateTime(dr["FechaInicio"]);
                fin = Convert.ToDateTime(dr["FechaFin"]);
                idPeriodicidad = dr["IdPeriodicidadPago"] == DBNull.Value ? null : dr["IdPeriodicidadPago"].ToString();
                sdi = dr["SalarioDiarioIntegrado"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["SalarioDiarioIntegrado"]);
            }

            // Without a periodicity nothing is touched, so any existing salary line is kept as it
            // was.
            if (string.IsNullOrWhiteSpace(idPeriodicidad)) return;

            // The day count, paid days and amount come from SueldoBaseCalculo; unpaid days come
            // from the receipt's incidents.
            var diasPeriodo = SueldoBaseCalculo.DiasPeriodo(inicio, fin);
            var diasNoPagados = NominaIncidenciasService.DiasNoPagados(idRecibo);
            var diasPagados = SueldoBaseCalculo.DiasPagados(diasPeriodo, diasNoPagados);
            var sueldo = SueldoBaseCalculo.Calcular(sdi, diasPagados);
            // May create the salary concept if no active one exists, which makes the delete below
            // target that concept's id.
            var idConcepto = ObtenerOCrearConceptoSueldo();

            // The delete runs before the amount check, so repeated runs leave at most one salary
            // line and a zero result removes the old one.
            using (var del = new SqlCommand(
                "DELETE FROM dbo.NominaReciboDetalle WHERE IdRecibo=@r AND IdConcepto=@c", cnn))
            {
                del.Parameters.AddWithValue("@r", idRecibo);
                del.Parameters.AddWithValue("@c", idConcepto);
                del.ExecuteNonQuery();
            }
            if (sueldo <= 0) return;
            using var ins = new SqlCommand(@"
                INSERT INTO dbo.NominaReciboDetalle (IdRecibo, IdConcepto, ImporteGravado, ImporteExento)
                VALUES (@r, @c, @g, 0)", cnn);
            ins.Parameters.AddWithValue("@r", idRecibo);
            ins.Parameters.AddWithValue("@c", idConcepto);
            ins.Parameters.AddWithValue("@g", sueldo);
            ins.ExecuteNonQuery();
        }

        /// <summary>
        /// IdConcepto del sueldo (percepción SAT 001 sin clave de sistema); si no existe en el
        /// catálogo activo, lo da de alta.
        /// </summary>
        private static int ObtenerOCrearConceptoSueldo()
        {
            // Only active concepts are searched, and the first match wins; an inactive salary
            // concept does not stop a new one being created.
            var existente = NominaConceptosService.Listar(soloActivos: true)
                .Find(c => c.EsPercepcion && c.IdTipoPercepcionSat == "001" && c.ClaveSistema == null);
            if (existente is not null) return existente.IdConcepto;

            // The id returned by Guardar is used as the new concept's id; the created concept
            // matches the search filter, so later calls find it.
            return NominaConceptosService.Guardar(new NominaConceptosService.Concepto
            {
                Nombre = "Sueldo",
                EsPercepcion = true,
                IdTipoPercepcionSat = "001",
                FormulaTipo = "Manual"
            });
        }

        /// <summary>
        /// Inserta o actualiza un renglón sintético de ISR/IMSS: borra primero los renglones previos
        /// de ese concepto en el recibo y, si el importe es positivo, inserta el nuevo en la columna
        /// Importe (la que el esquema usa para deducciones).
        /// </summary>
        private static void UpsertDetalleSintetico(SqlConnection cnn, SqlTransaction tx, int idRecibo,
                                                   int idConcepto, decimal importe)
        {
            // Removes every row of this concept on the receipt, so a duplicate earlier line also
            // disappears, before an optional single insert.
            using (var del = new SqlCommand(
                "DELETE FROM dbo.NominaReciboDetalle WHERE IdRecibo=@r AND IdConcepto=@c", cnn, tx))
            {
                del.Parameters.AddWithValue("@r", idRecibo);
                del.Parameters.AddWithValue("@c", idConcepto);
                del.ExecuteNonQuery();
            }
            // A zero or negative amount leaves no line: an IsrRetenido of 0 simply removes the old
            // ISR line.
            if (importe <= 0) return;
            // Only Importe is filled; ImporteGravado and ImporteExento stay NULL, the way
            // deductions are stored.
            using var ins = new SqlCommand(@"
                INSERT INTO dbo.NominaReciboDetalle (IdRecibo, IdConcepto, Importe)
                VALUES (@r, @c, @i)", cnn, tx);
            ins.Parameters.AddWithValue("@r", idRecibo);
            ins.Parameters.AddWithValue("@c", idConcepto);
            ins.Parameters.AddWithValue("@i", importe);
            ins.ExecuteNonQuery();
        }

        // ------------------------------------------------------------------
        // Tablas fiscales para el motor
        // ------------------------------------------------------------------

        /// <summary>Todos los renglones de la tarifa ISR para una vigencia+periodicidad.</summary>
        private static List<IsrCalculo.Rango> CargarTarifaIsr(SqlConnection cnn, string vigencia,
                                                              string? periodicidad)
        {
            // Rows sorted by ascending LimiteInferior; a NULL LimiteSuperior is passed as null to
            // the range.
            var lista = new List<IsrCalculo.Rango>();
            using var cmd = new SqlCommand(@"
                SELECT LimiteInferior, LimiteSuperior, CuotaFija, PorcentajeExcedente
                FROM dbo.NominaTablaIsr WHERE Vigencia=@v AND Periodicidad=@p ORDER BY LimiteInferior", cnn);
            cmd.Parameters.AddWithValue("@v", vigencia);
            // With a null periodicity the condition becomes Periodicidad = NULL, which matches no
            // row under SQL Server's default null handling. The list is then empty and Calcular
            // raises its missing-tariff error.
            cmd.Parameters.AddWithValue("@p", (object?)periodicidad ?? DBNull.Value);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                lista.Add(new IsrCalculo.Rango(
                    Convert.ToDecimal(dr["LimiteInferior"]),
                    dr["LimiteSuperior"] == DBNull.Value ? null : Convert.ToDecimal(dr["LimiteSuperior"]),
                    Convert.ToDecimal(dr["CuotaFija"]),
                    Convert.ToDecimal(dr["PorcentajeExcedente"])));
            }
            return lista;
        }

        /// <summary>Renglones del subsidio al empleo para una vigencia+periodicidad. Vacío si no hay
        /// subsidio capturado.</summary>
        private static List<IsrCalculo.RangoSubsidio> CargarSubsidio(SqlConnection cnn, string vigencia,
                                                                     string? periodicidad)
        {
            // Same query pattern as the tariff. An empty result is a valid state here and means no
            // subsidy applies.
            var lista = new List<IsrCalculo.RangoSubsidio>();
            using var cmd = new SqlCommand(@"
                SELECT LimiteInferior, LimiteSuperior, Subsidio
                FROM dbo.NominaTablaSubsidioEmpleo WHERE Vigencia=@v AND Periodicidad=@p ORDER BY LimiteInferior", cnn);
            cmd.Parameters.AddWithValue("@v", vigencia);
            cmd.Parameters.AddWithValue("@p", (object?)periodicidad ?? DBNull.Value);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // A NULL upper limit is carried as null; the subsidy amount is read as decimal.
                lista.Add(new IsrCalculo.RangoSubsidio(
                    Convert.ToDecimal(dr["LimiteInferior"]),
                    dr["LimiteSuperior"] == DBNull.Value ? null : Convert.ToDecimal(dr["LimiteSuperior"]),
                    Convert.ToDecimal(dr["Subsidio"])));
            }
            return lista;
        }

        /// <summary>
        /// One NominaPeriodos row as ListarPeriodos reads it; Estado is the text that CerrarPeriodo
        /// and ReabrirPeriodo switch between Abierto and Cerrado.
        /// </summary>
        public sealed class Periodo
        {
            public int IdPeriodo { get; set; }
            public DateTime FechaInicio { get; set; }
            public DateTime FechaFin { get; set; }
            public DateTime FechaPago { get; set; }
            public string? IdPeriodicidadPago { get; set; }
            public string Estado { get; set; } = "Abierto";
        }

        /// <summary>
        /// Receipt summary for listings. The totals are those Calcular last stored, and Estado
        /// holds the texts used in this class: Borrador, Calculado, Timbrado.
        /// </summary>
        public sealed class Recibo
        {
            public int IdRecibo { get; set; }
            public int IdPeriodo { get; set; }
            public int IdEmpleado { get; set; }
            public string EmpleadoNombre { get; set; } = "";
            public string Estado { get; set; } = "Borrador";
            public decimal TotalPercepciones { get; set; }
            public decimal TotalDeducciones { get; set; }
            public decimal Neto { get; set; }
        }

        /// <summary>
        /// Detail line for reading and saving. On save only the columns that match EsPercepcion are
        /// written, and ConceptoNombre is ignored.
        /// </summary>
        public sealed class LineaDetalle
        {
            public int IdConcepto { get; set; }
            public string ConceptoNombre { get; set; } = "";
            public bool EsPercepcion { get; set; }
            public decimal ImporteGravado { get; set; }
            public decimal ImporteExento { get; set; }
            public decimal Importe { get; set; }
        }
    }
}
