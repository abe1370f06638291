/*
 * Stores bank statement lines and links them to ledger entries on the bank's accounting code.
 * Lines enter through Capturar (typed by hand) or Importar (read from a file), each carrying a
 * fingerprint (Huella) that Existe checks per bank account so the same line is not stored twice.
 * Movimientos, PartidasSinConciliar and Candidatos read the lines and ledger entries, and the
 * amount already linked is the sum of Importe over the rows of dbo.ConciliacionesBancarias that
 * have Vigente = 1. Ligar writes links by hand, while Asentar writes a journal entry and links the
 * line to it in one step. Desconciliar and DarDeBaja soft-delete through flags, and every write
 * goes through EnTransaccion.
 */
using IxriZo.Configuracion;
using IxriZo.Contabilidad;
using IxriZo.Core.Bancos;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System.Data;

namespace IxriZo.Bancos
{
    /// <summary>
    /// Conciliación bancaria: los renglones del estado de cuenta (importados o capturados), su liga con
    /// las partidas del libro del banco y las pólizas de las liquidaciones y de los cargos del banco.
    /// Las reglas son de <see cref="ConciliacionBancariaPlan"/>; aquí solo se lee y se escribe.
    /// </summary>
    public static class ConciliacionBancariaService
    {
        /// <summary>
        /// Module and origin recorded on every journal entry that Asentar writes through
        /// PolizaLibro.RegistrarEnTrx; the line id is passed along with them.
        /// </summary>
        public const string Modulo = "Bancos";
        public const string Origen = "ConciliacionBancaria";

        /// <summary>Lo que dejó una importación del estado de cuenta.</summary>
        public sealed record ResultadoImportacion(int IdImportacion, int Leidos, int Nuevos, int Repetidos, int Rechazados);

        /// <summary>
        /// User id stamped on inserts and on soft deletes; it is 0 when no user is logged in.
        /// </summary>
        private static int Usuario => Program.UsuarioActual?.IdUsuario ?? 0;

        // ──────────────────────────────────────────────────────── ESQUEMA

        public static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction? trx = null)
        {
            // Returns true only when all three tables exist. The optional transaction lets the
            // probe run on a connection that already has a transaction open.
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.MovimientosBancarios', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.ConciliacionesBancarias', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.FormatosEstadoCuenta', N'U') IS NOT NULL THEN 1 ELSE 0 END", cnn, trx);
            // A null scalar becomes 0, which reads as "schema not available".
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>Sondea si la base tiene las tablas de la conciliación bancaria.</summary>
        internal static ResultadoSonda SondearEsquema()
            => SondaEsquema.Preguntar("ConciliacionBancariaService", cnn => EsquemaDisponible(cnn));

        /// <summary>Abre conexión y transacción, corre la tarea y confirma; si falla, deshace.</summary>
        private static T EnTransaccion<T>(Func<SqlConnection, SqlTransaction, T> tarea)
        {
            // The connection and the transaction are disposed when the method returns or throws.
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // The task must use the cnn and trx it is given, so that all of its commands
                // belong to this transaction.
                var r = tarea(cnn, trx);
                trx.Commit();
                return r;
            }
            catch
            {
                // Rollback errors are swallowed so that the rethrow below raises the task's
                // original exception rather than the rollback failure.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        // ──────────────────────────────────────────────────────── CUENTA CONTABLE

        /// <summary>
        /// El código contable contra el que se concilia la cuenta bancaria: el suyo, o el del rol BANCOS
        /// (<paramref name="propia"/> en false). Null si no hay ninguno.
        /// </summary>
        public static string? CuentaContable(int idCuentaBancaria, out bool propia)
        {
            // Public overload without a transaction; it opens its own connection and reads only.
            using var cnn = SqlConnectionFactory.OpenNew();
            return CuentaContable(cnn, null, idCuentaBancaria, out propia);
        }

        /// <summary>
        /// First tries the code of the accounting account joined to the bank account. If that is
        /// empty, falls back to the BANCOS role mapping, and propia stays false.
        /// </summary>
        private static string? CuentaContable(SqlConnection cnn, SqlTransaction? trx, int idCuentaBancaria, out bool propia)
        {
            using (var cmd = new SqlCommand(@"
SELECT cc.Codigo FROM dbo.CuentasBancarias cb
  JOIN dbo.CuentasContables cc ON cc.IdCuenta = cb.IdCuentaContable
 WHERE cb.IdCuentaBancaria = @c", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@c", idCuentaBancaria);
                // The as-cast yields null both when no row matches and when the code is DBNull, so
                // either case leads to the role fallback.
                string? codigo = cmd.ExecuteScalar() as string;
                propia = !string.IsNullOrWhiteSpace(codigo);
                if (propia) return codigo!.Trim();
            }
            var roles = PolizaPeriodoService.LeerCuentasPorRol(cnn, trx);
            // A role entry that exists but is blank counts as missing, so the result is null.
            return roles.TryGetValue("BANCOS", out string? v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        }

        // ──────────────────────────────────────────────────────── CONSULTAS

        /// <summary>
        /// Los renglones vigentes del estado de cuenta del periodo, con lo conciliado, lo que falta, su
        /// estado y la póliza que escribió la conciliación.
        /// </summary>
        public static DataTable Movimientos(int idCuentaBancaria, DateTime desde, DateTime hasta, bool soloPendientes)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // OUTER APPLY sums the live links of each line and keeps the highest generated journal
            // entry id. Lines with no links get Ligado null, which ISNULL turns into 0. Fecha is
            // cast so the DataTable column is DateTime.
            using var cmd = new SqlCommand(@"
SELECT m.IdMovimientoBancario AS Id, CAST(m.Fecha AS DATETIME) AS Fecha, m.Descripcion, m.Referencia,
       m.Cargo, m.Abono, CAST(ISNULL(l.Ligado, 0) AS DECIMAL(18,2)) AS Conciliado, l.Poliza, m.Origen
  FROM dbo.MovimientosBancarios m
  OUTER APPLY (SELECT SUM(c.Importe) AS Ligado, MAX(c.IdPolizaGenerada) AS Poliza
                 FROM dbo.ConciliacionesBancarias c
                WHERE c.IdMovimientoBancario = m.IdMovimientoBancario AND c.Vigente = 1) l
 WHERE m.IdCuentaBancaria = @c AND m.Activo = 1 AND m.Fecha BETWEEN @d AND @h
 ORDER BY m.Fecha, m.IdMovimientoBancario", cnn);
            cmd.Parameters.AddWithValue("@c", idCuentaBancaria);
            // Both bounds are passed as SqlDbType.Date with the time dropped, so BETWEEN includes
            // the whole final day.
            cmd.Parameters.Add("@d", SqlDbType.Date).Value = desde.Date;
            cmd.Parameters.Add("@h", SqlDbType.Date).Value = hasta.Date;
            var dt = new DataTable();
            using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);

            // These two columns are computed here and are not read from the database.
            dt.Columns.Add("PorConciliar", typeof(decimal));
            dt.Columns.Add("Estado", typeof(string));
            foreach (DataRow r in dt.Rows)
            {
                // Capturar allows only one of Cargo and Abono above zero, so Max picks the line's
                // amount. Example: Abono 1500 with 1000 linked gives PorConciliar 500, and
                // Plan.Estado decides the state from 1500 and 1000.
                decimal monto = Math.Max(r.Field<decimal>("Cargo"), r.Field<decimal>("Abono"));
                decimal ligado = r.Field<decimal>("Conciliado");
                // Clamped at zero in case the linked total exceeds the amount.
                r["PorConciliar"] = Math.Max(0m, monto - ligado);
                r["Estado"] = ConciliacionBancariaPlan.Estado(monto, ligado).ToString();
            }
            // The matching rows are copied to a list first, because removing rows while
            // enumerating the table would break the enumeration.
            if (soloPendientes)
                foreach (var r in dt.AsEnumerable().Where(r => r.Field<string>("Estado") == nameof(EstadoConciliacion.Conciliado)).ToList())
                    dt.Rows.Remove(r);
            // Filling the computed columns marked the rows as modified. This marks them unchanged
            // again, so the table reads as freshly loaded.
            dt.AcceptChanges();
            return dt;
        }

        /// <summary>Las partidas del libro del banco del periodo a las que aún les falta su renglón.</summary>
        public static IReadOnlyList<PartidaLibroBanco> PartidasSinConciliar(int idCuentaBancaria, DateTime desde, DateTime hasta)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            string? cuenta = CuentaContable(cnn, null, idCuentaBancaria, out _);
            // With no accounting code there is nothing to match against, so the result is an empty
            // list.
            if (cuenta == null) return Array.Empty<PartidaLibroBanco>();
            // Keeps only entries whose unlinked remainder is above the plan's tolerance, so
            // rounding leftovers do not show as pending.
            return Partidas(cnn, null, cuenta, desde, hasta)
                .Where(p => p.PorLigar > ConciliacionBancariaPlan.Tolerancia).ToList();
        }

        private static List<PartidaLibroBanco> Partidas(SqlConnection cnn, SqlTransaction? trx, string cuenta,
            DateTime desde, DateTime hasta, int? idPartida = null)
        {
            var lista = new List<PartidaLibroBanco>();
            // Reads entries on the given code in polizas whose Estatus is Registrada (a null
            // Estatus counts as Registrada), excluding what PolizaLibroSql.SinContraAsiento
            // filters out. AND binds tighter than OR. So with @idp null the date range applies,
            // and with @idp set only that entry is returned, whatever its date.
            using var cmd = new SqlCommand($@"
SELECT d.IdPartida, d.IdPoliza, p.Fecha, ISNULL(p.Folio, N'') AS Folio,
       ISNULL(NULLIF(d.Concepto, N''), ISNULL(p.Concepto, N'')) AS Concepto,
       ISNULL(d.Cargo, 0) AS Cargo, ISNULL(d.Abono, 0) AS Abono,
       ISNULL((SELECT SUM(c.Importe) FROM dbo.ConciliacionesBancarias c
                WHERE c.IdPartida = d.IdPartida AND c.Vigente = 1), 0) AS YaLigado
  FROM dbo.PolizaPartidas d
  JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE d.Cuenta = @cta
   AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
   AND {PolizaLibroSql.SinContraAsiento("p")}
   AND (@idp IS NULL AND CAST(p.Fecha AS DATE) BETWEEN @d AND @h OR d.IdPartida = @idp)
 ORDER BY p.Fecha, d.IdPartida", cnn, trx);
            cmd.Parameters.Add("@cta", SqlDbType.NVarChar, 150).Value = cuenta;
            cmd.Parameters.Add("@d", SqlDbType.Date).Value = desde.Date;
            cmd.Parameters.Add("@h", SqlDbType.Date).Value = hasta.Date;
            // A null idPartida is sent as DBNull, which switches the query to date-range mode.
            cmd.Parameters.Add("@idp", SqlDbType.Int).Value = (object?)idPartida ?? DBNull.Value;
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                lista.Add(new PartidaLibroBanco(
                    Convert.ToInt32(rd["IdPartida"]), Convert.ToInt32(rd["IdPoliza"]), Convert.ToDateTime(rd["Fecha"]),
                    rd["Folio"].ToString() ?? "", rd["Concepto"].ToString() ?? "",
                    Convert.ToDecimal(rd["Cargo"]), Convert.ToDecimal(rd["Abono"]), Convert.ToDecimal(rd["YaLigado"])));
            return lista;
        }

        /// <summary>El renglón vigente del banco con lo que ya tiene ligado, o null.</summary>
        private static MovimientoParaLigar? Movimiento(SqlConnection cnn, SqlTransaction? trx, int idMovimiento, out int idCuentaBancaria)
        {
            // Set before the query because an out parameter must be assigned even when no row is
            // found.
            idCuentaBancaria = 0;
            // Only active lines are read, and YaLigado counts live links only.
            using var cmd = new SqlCommand(@"
SELECT m.IdCuentaBancaria, m.Fecha, m.Cargo, m.Abono,
       ISNULL((SELECT SUM(c.Importe) FROM dbo.ConciliacionesBancarias c
                WHERE c.IdMovimientoBancario = m.IdMovimientoBancario AND c.Vigente = 1), 0) AS YaLigado
  FROM dbo.MovimientosBancarios m
 WHERE m.IdMovimientoBancario = @id AND m.Activo = 1", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idMovimiento);
            using var rd = cmd.ExecuteReader();
            // Null for a missing line or one that has been soft-deleted.
            if (!rd.Read()) return null;
            idCuentaBancaria = Convert.ToInt32(rd["IdCuentaBancaria"]);
            return new MovimientoParaLigar(idMovimiento, Convert.ToDateTime(rd["Fecha"]),
                Convert.ToDecimal(rd["Cargo"]), Convert.ToDecimal(rd["Abono"]), Convert.ToDecimal(rd["YaLigado"]));
        }

        /// <summary>Las partidas del libro que pueden ligarse al renglón, dentro de la ventana de días.</summary>
        public static IReadOnlyList<CandidatoLiga> Candidatos(int idCuentaBancaria, int idMovimiento, int ventanaDias)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // The line's own account id is discarded here, and the accounting code comes from the
            // idCuentaBancaria argument.
            var m = Movimiento(cnn, null, idMovimiento, out _);
            string? cuenta = CuentaContable(cnn, null, idCuentaBancaria, out _);
            if (m == null || cuenta == null) return Array.Empty<CandidatoLiga>();
            // Window is inclusive on both ends. Example: a line dated the 10th with ventanaDias 3
            // searches from the 7th to the 13th; Plan.Candidatos then decides which entries match.
            var partidas = Partidas(cnn, null, cuenta, m.Fecha.AddDays(-ventanaDias), m.Fecha.AddDays(ventanaDias));
            return ConciliacionBancariaPlan.Candidatos(m, partidas, ventanaDias);
        }

        // ──────────────────────────────────────────────────────── LIGAR / DESHACER

        /// <summary>Liga el renglón con las partidas dadas, por los importes dados, todo o nada.</summary>
        public static void Ligar(int idCuentaBancaria, int idMovimiento, IReadOnlyList<(int idp, decimal monto)> ligas)
        {
            // All links are inserted in one transaction, so one invalid link rolls back the ones
            // already inserted in this call.
            EnTransaccion((cnn, trx) =>
            {
                string cuenta = CuentaContable(cnn, trx, idCuentaBancaria, out _)
                    ?? throw new InvalidOperationException("La cuenta bancaria no tiene cuenta contable ni hay rol BANCOS.");
                foreach (var (idp, monto) in ligas)
                {
                    // Se relee en cada vuelta: la liga anterior ya cuenta en lo que falta.
                    var m = Movimiento(cnn, trx, idMovimiento, out int idCta);
                    // A line that belongs to a different bank account is treated as missing, so
                    // ValidarLiga rejects it.
                    if (m != null && idCta != idCuentaBancaria) m = null;
                    // The dates are ignored because idp is given, which puts the query in
                    // single-entry mode.
                    var p = Partidas(cnn, trx, cuenta, DateTime.MinValue, DateTime.MinValue, idp).FirstOrDefault();
                    string? motivo = ConciliacionBancariaPlan.ValidarLiga(m, p, monto);
                    if (motivo != null) throw new InvalidOperationException(motivo);
                    // A hand-made link writes no journal entry, so IdPolizaGenerada stays null.
                    InsertarLiga(cnn, trx, idMovimiento, idp, monto, null);
                }
                // The return value is not used; it exists only because EnTransaccion is generic
                // over its result.
                return 0;
            });
        }

        /// <summary>
        /// Inserts one link row holding the amount applied from the line to the entry.
        /// IdPolizaGenerada is set only when Asentar wrote the entry.
        /// </summary>
        private static void InsertarLiga(SqlConnection cnn, SqlTransaction trx, int idMovimiento, int idPartida, decimal importe, int? idPoliza)
        {
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.ConciliacionesBancarias (IdMovimientoBancario, IdPartida, Importe, IdPolizaGenerada, IdUsuario)
VALUES (@m, @p, @i, @pol, @u)", cnn, trx);
            cmd.Parameters.AddWithValue("@m", idMovimiento);
            cmd.Parameters.AddWithValue("@p", idPartida);
            cmd.Parameters.Add("@i", SqlDbType.Decimal).Value = importe;
            cmd.Parameters.Add("@pol", SqlDbType.Int).Value = (object?)idPoliza ?? DBNull.Value;
            cmd.Parameters.AddWithValue("@u", Usuario);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Throws on a null or blank reason and otherwise returns it trimmed. Callers run it before
        /// opening a connection.
        /// </summary>
        private static string Motivo(string? motivo) =>
            string.IsNullOrWhiteSpace(motivo) ? throw new InvalidOperationException("Escriba el motivo.") : motivo.Trim();

        /// <summary>Deshace las ligas vigentes del renglón; la póliza que escribió la conciliación se anula.</summary>
        public static void Desconciliar(int idMovimiento, string motivo)
        {
            string m = Motivo(motivo);
            EnTransaccion((cnn, trx) =>
            {
                // Entry ids are collected and the reader closed before the annulments run. The
                // same connection cannot run other commands while a reader is open unless MARS is
                // enabled.
                var polizas = new List<int>();
                using (var cmd = new SqlCommand(@"
SELECT DISTINCT IdPolizaGenerada FROM dbo.ConciliacionesBancarias
 WHERE IdMovimientoBancario = @id AND Vigente = 1 AND IdPolizaGenerada IS NOT NULL", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idMovimiento);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read()) polizas.Add(rd.GetInt32(0));
                }
                // AnularEnTrx returns null on failure along with its reason. Throwing rolls back
                // the annulments already made in this loop as well.
                foreach (int pol in polizas)
                    if (PolizaLibro.AnularEnTrx(cnn, trx, pol, m, out string porQue) == null)
                        throw new InvalidOperationException(porQue);

                // Links are not deleted: they are flagged Vigente = 0 with the time, user and
                // reason, so the line's linked total drops back to zero.
                using var upd = new SqlCommand($@"
UPDATE dbo.ConciliacionesBancarias
   SET Vigente = 0, FechaBaja = {HorarioSistema.SqlAhora()}, IdUsuarioBaja = @u, MotivoBaja = @mot
 WHERE IdMovimientoBancario = @id AND Vigente = 1", cnn, trx);
                upd.Parameters.AddWithValue("@id", idMovimiento);
                upd.Parameters.AddWithValue("@u", Usuario);
                upd.Parameters.AddWithValue("@mot", m);
                // Zero rows updated means the line had no live links. Throwing also undoes any
                // annulment done above.
                if (upd.ExecuteNonQuery() == 0)
                    throw new InvalidOperationException("El renglón no tiene nada conciliado.");
                return 0;
            });
        }

        /// <summary>Da de baja un renglón capturado o importado por error; solo si no tiene nada conciliado.</summary>
        public static void DarDeBaja(int idMovimiento, string motivo)
        {
            string m = Motivo(motivo);
            EnTransaccion((cnn, trx) =>
            {
                // Pattern match on a null result: a missing or inactive line throws.
                if (Movimiento(cnn, trx, idMovimiento, out _) is not { } mov)
                    throw new InvalidOperationException("El renglón ya no existe o ya se dio de baja.");
                // Any live link blocks the soft delete, so the reconciliation must be undone
                // first.
                if (mov.YaLigado > 0m)
                    throw new InvalidOperationException("El renglón tiene partidas conciliadas: desconcílielo primero.");
                // Soft delete. The Activo = 1 condition leaves already deactivated lines
                // untouched.
                using var upd = new SqlCommand($@"
UPDATE dbo.MovimientosBancarios
   SET Activo = 0, FechaBaja = {HorarioSistema.SqlAhora()}, IdUsuarioBaja = @u, MotivoBaja = @mot
 WHERE IdMovimientoBancario = @id AND Activo = 1", cnn, trx);
                upd.Parameters.AddWithValue("@id", idMovimiento);
                upd.Parameters.AddWithValue("@u", Usuario);
                upd.Parameters.AddWithValue("@mot", m);
                upd.ExecuteNonQuery();
                return 0;
            });
        }

        // ──────────────────────────────────────────────────────── ALTA DE RENGLONES

        /// <summary>Da de alta un renglón del estado de cuenta capturado a mano; devuelve su id.</summary>
        public static int Capturar(int idCuentaBancaria, DateTime fecha, string descripcion, string referencia, decimal cargo, decimal abono)
        {
            // Null inputs become empty strings before the length checks.
            descripcion = (descripcion ?? "").Trim();
            referencia = (referencia ?? "").Trim();
            if (descripcion.Length == 0) throw new InvalidOperationException("Escriba la descripción del renglón.");
            // Truncated to the same limits the file reader uses, so typed and imported lines fit
            // the same columns.
            if (descripcion.Length > EstadoCuentaLector.MaximoDescripcion) descripcion = descripcion.Substring(0, EstadoCuentaLector.MaximoDescripcion);
            if (referencia.Length > EstadoCuentaLector.MaximoReferencia) referencia = referencia.Substring(0, EstadoCuentaLector.MaximoReferencia);
            // Exactly one amount must be above zero and neither may be negative. Cargo 100 with
            // abono 0 passes, while 0 and 0, or 100 and 50, are rejected.
            if (cargo < 0m || abono < 0m || (cargo > 0m) == (abono > 0m))
                throw new InvalidOperationException("El renglón lleva un cargo o un abono mayor que cero, no los dos.");
            // Rejects amounts with more than two decimals, since rounding would change them.
            // Example: 12.345 rounds to 12.34, which differs, so it throws, while 12.30 passes.
            if (decimal.Round(cargo, 2) != cargo || decimal.Round(abono, 2) != abono)
                throw new InvalidOperationException("El importe lleva más de dos decimales.");

            return EnTransaccion((cnn, trx) =>
            {
                // Example: two identical 500 deposits typed on the same day. The first gets
                // occurrence 1 and the second finds it taken and gets 2. The check and the insert
                // share the transaction.
                string baseHuella = EstadoCuentaLector.BaseHuella(fecha.Date, descripcion, referencia, cargo, abono);
                // La ocurrencia distingue renglones iguales capturados el mismo día.
                int ocurrencia = 1;
                while (Existe(cnn, trx, idCuentaBancaria, EstadoCuentaLector.Huella(baseHuella, ocurrencia))) ocurrencia++;
                // An empty reference is stored as null. The origin is "Captura" and no import id
                // is recorded.
                return Insertar(cnn, trx, idCuentaBancaria, new RenglonEstadoCuenta(0, fecha.Date, descripcion,
                    referencia.Length == 0 ? null : referencia, cargo, abono, EstadoCuentaLector.Huella(baseHuella, ocurrencia)),
                    "Captura", null);
            });
        }

        /// <summary>
        /// Counts active and inactive lines alike, so a fingerprint stays taken even after
        /// DarDeBaja.
        /// </summary>
        private static bool Existe(SqlConnection cnn, SqlTransaction trx, int idCuentaBancaria, string huella)
        {
            using var cmd = new SqlCommand(
                "SELECT COUNT(1) FROM dbo.MovimientosBancarios WHERE IdCuentaBancaria = @c AND Huella = @h", cnn, trx);
            cmd.Parameters.AddWithValue("@c", idCuentaBancaria);
            cmd.Parameters.AddWithValue("@h", huella);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Returns the new line's id through SCOPE_IDENTITY in the same batch as the insert.
        /// </summary>
        private static int Insertar(SqlConnection cnn, SqlTransaction trx, int idCuentaBancaria, RenglonEstadoCuenta r,
            string origen, int? idImportacion)
        {
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.MovimientosBancarios (IdCuentaBancaria, Fecha, Descripcion, Referencia, Cargo, Abono, Huella, Origen, IdImportacion, IdUsuario)
VALUES (@c, @f, @d, @r, @cargo, @abono, @h, @o, @imp, @u);
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx);
            cmd.Parameters.AddWithValue("@c", idCuentaBancaria);
            cmd.Parameters.Add("@f", SqlDbType.Date).Value = r.Fecha.Date;
            cmd.Parameters.AddWithValue("@d", r.Descripcion);
            cmd.Parameters.AddWithValue("@r", (object?)r.Referencia ?? DBNull.Value);
            cmd.Parameters.Add("@cargo", SqlDbType.Decimal).Value = r.Cargo;
            cmd.Parameters.Add("@abono", SqlDbType.Decimal).Value = r.Abono;
            cmd.Parameters.AddWithValue("@h", r.Huella);
            cmd.Parameters.AddWithValue("@o", origen);
            cmd.Parameters.Add("@imp", SqlDbType.Int).Value = (object?)idImportacion ?? DBNull.Value;
            cmd.Parameters.AddWithValue("@u", Usuario);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Carga lo leído del archivo: los renglones cuya huella ya está en la cuenta no se repiten.
        /// </summary>
        public static ResultadoImportacion Importar(int idCuentaBancaria, string archivo, LecturaEstadoCuenta lectura)
        {
            // The import header is written first so that each inserted line can carry its id. The
            // header's counts are filled in after the loop, in the same transaction.
            return EnTransaccion((cnn, trx) =>
            {
                int idImportacion;
                using (var cmd = new SqlCommand(@"
INSERT INTO dbo.ImportacionesEstadoCuenta (IdCuentaBancaria, Archivo, IdUsuario) VALUES (@c, @a, @u);
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@c", idCuentaBancaria);
                    cmd.Parameters.AddWithValue("@a", (object?)archivo ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@u", Usuario);
                    idImportacion = Convert.ToInt32(cmd.ExecuteScalar());
                }
                int nuevos = 0, repetidos = 0;
                foreach (var r in lectura.Renglones)
                {
                    // Lines inserted earlier in this loop are visible inside the transaction. A
                    // fingerprint that appears twice in the file is therefore stored once and
                    // counted once as repeated.
                    if (Existe(cnn, trx, idCuentaBancaria, r.Huella)) { repetidos++; continue; }
                    Insertar(cnn, trx, idCuentaBancaria, r, "Importacion", idImportacion);
                    nuevos++;
                }
                // Read counts both accepted and rejected lines. Example: 10 lines and 2
                // rejections, with 3 already present, give Leidos 12, Nuevos 7, Repetidos 3 and
                // Rechazados 2.
                var res = new ResultadoImportacion(idImportacion, lectura.Renglones.Count + lectura.Rechazos.Count,
                    nuevos, repetidos, lectura.Rechazos.Count);
                using (var upd = new SqlCommand(@"
UPDATE dbo.ImportacionesEstadoCuenta SET Leidos = @l, Nuevos = @n, Repetidos = @r, Rechazados = @x
 WHERE IdImportacion = @id", cnn, trx))
                {
                    upd.Parameters.AddWithValue("@l", res.Leidos);
                    upd.Parameters.AddWithValue("@n", res.Nuevos);
                    upd.Parameters.AddWithValue("@r", res.Repetidos);
                    upd.Parameters.AddWithValue("@x", res.Rechazados);
                    upd.Parameters.AddWithValue("@id", idImportacion);
                    upd.ExecuteNonQuery();
                }
                return res;
            });
        }

        // ──────────────────────────────────────────────────────── FORMATO DEL ARCHIVO

        /// <summary>El formato del estado de cuenta guardado para la cuenta, o null.</summary>
        public static FormatoEstadoCuenta? LeerFormato(int idCuentaBancaria)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
SELECT FilasEncabezado, ColFecha, ColDescripcion, ColReferencia, ColCargo, ColAbono, ColImporte,
       ImporteNegativoEsCargo, FormatoFecha, SeparadorDecimal
  FROM dbo.FormatosEstadoCuenta WHERE IdCuentaBancaria = @c", cnn);
            cmd.Parameters.AddWithValue("@c", idCuentaBancaria);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;
            // Optional column indexes come back as null when the stored value is DBNull.
            int? N(string c) => rd[c] == DBNull.Value ? null : Convert.ToInt32(rd[c]);
            // A DBNull separator converts to an empty string, so the code below falls back to '.'.
            string sep = rd["SeparadorDecimal"]?.ToString() ?? ".";
            return new FormatoEstadoCuenta(Convert.ToInt32(rd["FilasEncabezado"]), Convert.ToInt32(rd["ColFecha"]),
                Convert.ToInt32(rd["ColDescripcion"]), N("ColReferencia"), N("ColCargo"), N("ColAbono"), N("ColImporte"),
                Convert.ToBoolean(rd["ImporteNegativoEsCargo"]), rd["FormatoFecha"]?.ToString() ?? "dd/MM/yyyy",
                sep.Length > 0 ? sep[0] : '.');
        }

        /// <summary>Guarda (o reemplaza) el formato del estado de cuenta de la cuenta.</summary>
        public static void GuardarFormato(int idCuentaBancaria, FormatoEstadoCuenta f)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // Update-or-insert in a single batch: if no format row exists for the account,
            // @@ROWCOUNT is 0 and the INSERT runs.
            using var cmd = new SqlCommand($@"
UPDATE dbo.FormatosEstadoCuenta
   SET FilasEncabezado = @fe, ColFecha = @cf, ColDescripcion = @cd, ColReferencia = @cr, ColCargo = @cc, ColAbono = @ca,
       ColImporte = @ci, ImporteNegativoEsCargo = @neg, FormatoFecha = @ff, SeparadorDecimal = @sep, IdUsuario = @u,
       FechaModificacion = {HorarioSistema.SqlAhora()}
 WHERE IdCuentaBancaria = @c;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.FormatosEstadoCuenta (IdCuentaBancaria, FilasEncabezado, ColFecha, ColDescripcion, ColReferencia, ColCargo,
                                          ColAbono, ColImporte, ImporteNegativoEsCargo, FormatoFecha, SeparadorDecimal, IdUsuario)
    VALUES (@c, @fe, @cf, @cd, @cr, @cc, @ca, @ci, @neg, @ff, @sep, @u);", cnn);
            // Nullable column indexes are sent as typed Int parameters, so a null value reaches
            // the database as DBNull.
            object N(int? v) => (object?)v ?? DBNull.Value;
            cmd.Parameters.AddWithValue("@c", idCuentaBancaria);
            cmd.Parameters.AddWithValue("@fe", f.FilasEncabezado);
            cmd.Parameters.AddWithValue("@cf", f.ColFecha);
            cmd.Parameters.AddWithValue("@cd", f.ColDescripcion);
            cmd.Parameters.Add("@cr", SqlDbType.Int).Value = N(f.ColReferencia);
            cmd.Parameters.Add("@cc", SqlDbType.Int).Value = N(f.ColCargo);
            cmd.Parameters.Add("@ca", SqlDbType.Int).Value = N(f.ColAbono);
            cmd.Parameters.Add("@ci", SqlDbType.Int).Value = N(f.ColImporte);
            cmd.Parameters.AddWithValue("@neg", f.ImporteNegativoEsCargo);
            cmd.Parameters.AddWithValue("@ff", f.FormatoFecha);
            // The separator char is stored as a one-character string.
            cmd.Parameters.AddWithValue("@sep", f.SeparadorDecimal.ToString());
            cmd.Parameters.AddWithValue("@u", Usuario);
            cmd.ExecuteNonQuery();
        }

        // ──────────────────────────────────────────────────────── PÓLIZAS DEL RENGLÓN

        /// <summary>Póliza de la liquidación de la terminal o de la plataforma; el renglón queda conciliado.</summary>
        public static int? RegistrarLiquidacion(int idCuentaBancaria, int idMovimiento, decimal comision, decimal iva,
            bool plataforma, int? idRazonSocial)
            => Asentar(idCuentaBancaria, idMovimiento, idRazonSocial, plataforma ? "Liquidación de la plataforma" : "Liquidación de la terminal",
                TipoPoliza.Ingreso, (m, c) =>
                {
                    // A settlement must be money that came into the bank; its Abono is the gross
                    // passed to the plan.
                    if (!m.Entra) throw new InvalidOperationException("La liquidación tiene que ser dinero que entró al banco.");
                    return ConciliacionBancariaPlan.Liquidacion(m.Abono, comision, iva, plataforma, c);
                });

        /// <summary>Póliza de un cargo del banco (comisión y su IVA); el renglón queda conciliado.</summary>
        public static int? RegistrarCargoBanco(int idCuentaBancaria, int idMovimiento, decimal comision, decimal iva, int? idRazonSocial)
            => Asentar(idCuentaBancaria, idMovimiento, idRazonSocial, "Cargo del banco", TipoPoliza.Egresos, (m, c) =>
            {
                // A bank charge must be money that left the bank.
                if (m.Entra) throw new InvalidOperationException("El cargo del banco tiene que ser dinero que salió del banco.");
                // Example: a cargo of 116 is accepted with comision 100 and iva 16. A difference
                // above the plan's tolerance is rejected.
                if (Math.Abs(comision + iva - m.Cargo) > ConciliacionBancariaPlan.Tolerancia)
                    throw new InvalidOperationException($"La comisión más su IVA tiene que sumar el cargo ({m.Cargo:N2}).");
                return ConciliacionBancariaPlan.CargoBanco(comision, iva, c);
            });

        /// <summary>
        /// Shared path for both journal entries. It validates the line, builds the plan, writes the
        /// entry and links the whole line to it, all in one transaction.
        /// </summary>
        private static int? Asentar(int idCuentaBancaria, int idMovimiento, int? idRazonSocial, string concepto, TipoPoliza tipo,
            Func<MovimientoParaLigar, CuentasConciliacion, PlanPolizaIngresos> planear)
        {
            return EnTransaccion<int?>((cnn, trx) =>
            {
                var m = Movimiento(cnn, trx, idMovimiento, out int idCta);
                // The line must still be active and belong to the bank account given.
                if (m == null || idCta != idCuentaBancaria) throw new InvalidOperationException("El renglón ya no existe o ya se dio de baja.");
                // Only lines with nothing linked can get an entry, otherwise the amount would be
                // linked twice.
                if (m.YaLigado > 0m) throw new InvalidOperationException("El renglón ya tiene partidas conciliadas.");

                var roles = PolizaPeriodoService.LeerCuentasPorRol(cnn, trx);
                // A role that is missing or blank becomes null, and the plan decides whether it is
                // needed, reporting that through plan.Motivo.
                string? R(string k) => roles.TryGetValue(k, out string? v) && !string.IsNullOrWhiteSpace(v) ? v : null;
                string? banco = CuentaContable(cnn, trx, idCuentaBancaria, out _);
                var c = new CuentasConciliacion(banco, R("TPV_POR_COBRAR"), R("PLATAFORMA_EXTERNA"),
                    R("COMISIONES_BANCARIAS"), R("IVA_ACREDITABLE"));
                var plan = planear(m, c);
                // A plan that does not emit stops everything before any write.
                if (!plan.Emite) throw new InvalidOperationException(plan.Motivo);

                // The entry is dated on the line's date and carries the line id as its origin id,
                // with its folio derived from that id. A null result means PolizaLibro rejected
                // it, and motivo says why.
                int? idPoliza = PolizaLibro.RegistrarEnTrx(cnn, trx, Modulo, Origen, idMovimiento,
                    ConciliacionBancariaPlan.Folio(idMovimiento), concepto,
                    plan.Partidas.Select(p => new PolizaLibro.Partida(p.Cuenta, p.Concepto, p.Cargo, p.Abono)).ToList(),
                    out string motivo, null, m.Fecha, tipo, false, false, idRazonSocial);
                if (idPoliza is not int pol) throw new InvalidOperationException(motivo);

                // El renglón se liga con la partida del banco de la póliza recién escrita.
                int idPartida;
                // Takes the earliest entry posted to the bank's code in the new journal entry as
                // the one to link.
                using (var cmd = new SqlCommand(
                    "SELECT TOP 1 IdPartida FROM dbo.PolizaPartidas WHERE IdPoliza = @p AND Cuenta = @c ORDER BY IdPartida", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@p", pol);
                    cmd.Parameters.AddWithValue("@c", banco!);
                    idPartida = Convert.ToInt32(cmd.ExecuteScalar());
                }
                // Links the full amount of the line together with the entry id, so the line reads
                // as reconciled and Desconciliar can later annul this entry.
                InsertarLiga(cnn, trx, idMovimiento, idPartida, m.Monto, pol);
                return pol;
            });
        }
    }
}
