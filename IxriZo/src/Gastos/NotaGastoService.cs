/*
 * Registers and cancels credit notes against an expense so that the cash box, the supplier
 * account, the accounting entries and the audit log all move inside one SQL Server transaction.
 * Each public method opens its own connection and a Serializable transaction, then calls an
 * internal overload that works on a connection and transaction it is given. Registrar reads the
 * expense, locks it, has NotaGastoPlan decide the amounts and destination, inserts the note, posts
 * either a cash increment or a supplier credit, tries to post the accounting entry, and writes the
 * log. Cancelar locks the note, plans the reversal from the stored amounts, posts the opposite
 * movement, marks the note inactive and reverses its entry. Checks with OBJECT_ID and COL_LENGTH
 * let databases that lack later tables or columns keep working with fewer features.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Globalization;
using IxriZo.CuentasPorPagar;
using IxriZo.Helpers;
using IxriZo.Contabilidad;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Proveedores;
using IxriZo.Core.Compras;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Gastos;
using IxriZo.Servicios;

namespace IxriZo.Gastos
{
    /// <summary>
    /// Nota de crédito de un gasto (migración V693): el proveedor rebaja parte del importe del gasto y su IVA.
    /// Según cómo se pagó el gasto, la nota se asienta en la caja (ingreso del efectivo devuelto) o en la
    /// cuenta del proveedor (abono a la CxP). La nota se contabiliza en su propia póliza y al cancelarse
    /// se revierte todo lo que movió.
    /// </summary>
    public static class NotaGastoService
    {
        /// <summary>
        /// ¿Esta base tiene la tabla de notas? Una base que todavía no migró no truena: solo no se ven ni se
        /// hacen notas.
        /// </summary>
        public static bool Disponible(SqlConnection cnn, SqlTransaction trx = null)
        {
            // OBJECT_ID with type 'U' matches only a user table. The optional transaction is
            // passed to the command so it can run on a connection that already has one open.
            using var chk = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.GastosNotasCredito', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            // The CASE always yields 0 or 1, so the null fallback only guards the conversion.
            return Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>Lectura del gasto para mostrarlo: sin transacción, sin candado.</summary>
        public static GastoNotaInfo Leer(int idGasto)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // The call passes no transaction, so for a credit expense Leer gets the paid amount
            // through PagadoSinTransaccion. No row lock is taken because nothing is written.
            return Leer(cnn, null, idGasto, bloquear: false);
        }

        /// <summary>Las notas de crédito de un gasto, vigentes o canceladas.</summary>
        public static DataTable Notas(int idGasto)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            var dt = new DataTable("NotasGasto");
            // When the table is missing, this returns an empty table with no columns, so a grid
            // bound to it shows nothing instead of failing.
            if (!Disponible(cnn)) return dt;
            // Cancelled notes stay in the result with Estado 'CANCELADA'. Ordering by the identity
            // column lists them in the order they were captured, and null Uuid and
            // MotivoCancelacion values come back as empty strings.
            using var cmd = new SqlCommand(@"
SELECT n.IdNotaGasto, n.Folio, n.Fecha, n.Total, n.Iva, n.Destino, ISNULL(n.Uuid, N'') AS Uuid, n.Motivo,
       CASE WHEN n.Activo = 1 THEN N'Vigente' ELSE N'CANCELADA' END AS Estado, ISNULL(n.MotivoCancelacion, N'') AS MotivoCancelacion
  FROM dbo.GastosNotasCredito n
 WHERE n.IdGasto = @g
 ORDER BY n.IdNotaGasto", cnn);
            cmd.Parameters.Add("@g", SqlDbType.Int).Value = idGasto;
            using var da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Lee el gasto con lo que hace falta para planear y contabilizar la nota. Con
        /// <paramref name="bloquear"/> pone candado de fila: dos notas a la vez del mismo gasto leerían
        /// las mismas notas vivas y el gasto se pasaría del total.
        /// </summary>
        internal static GastoNotaInfo Leer(SqlConnection cnn, SqlTransaction trx, int idGasto, bool bloquear)
        {
            // Builds a SQL fragment that yields 1 when the named column exists in dbo.Gastos. The
            // column name is pasted into the text, and it is only called with the fixed names
            // below.
            string Col(string ch) => $"CASE WHEN COL_LENGTH('dbo.Gastos', '{ch}') IS NULL THEN 0 ELSE 1 END";

            // This throws instead of returning an empty result because Registrar depends on this
            // read and cannot continue without the table.
            if (!Disponible(cnn, trx))
                throw new InvalidOperationException("Esta base todavía no registra notas de crédito de gastos (falta la migración V693): corra Verificar/Reparar tablas.");

            // Las columnas de retenciones y de DIOT son de migraciones posteriores: si no existen, no se
            // descuenta nada y la nota se calcula como siempre.
            bool retIvaEnGastos, retIsrEnGastos, retLocalEnGastos, naturalezaEnCat, tipoOpEnCat, retEnNota;
            {
                // One round trip returns six existence flags. Their order must match the ordinals
                // read below.
                using var chk = new SqlCommand($"SELECT {Col("IvaRetenido")}, {Col("IsrRetenido")}, {Col("LocalRetenido")},\r\n                CASE WHEN COL_LENGTH('dbo.CategoriasGastos', 'NaturalezaIvaDiot') IS NULL THEN 0 ELSE 1 END,\r\n                CASE WHEN COL_LENGTH('dbo.CategoriasGastos', 'TipoOperacionDiot') IS NULL THEN 0 ELSE 1 END,\r\n                CASE WHEN COL_LENGTH('dbo.GastosNotasCredito', 'IvaRetenido') IS NULL THEN 0 ELSE 1 END", cnn, trx);
                using var list = chk.ExecuteReader();
                // A SELECT without FROM always returns exactly one row, so the result of Read is
                // not checked.
                list.Read();
                retIvaEnGastos = list.GetInt32(0) == 1;
                retIsrEnGastos = list.GetInt32(1) == 1;
                retLocalEnGastos = list.GetInt32(2) == 1;
                naturalezaEnCat = list.GetInt32(3) == 1;
                tipoOpEnCat = list.GetInt32(4) == 1;
                retEnNota = list.GetInt32(5) == 1;
            }

            // When the note stores its retentions, the Deuda sum counts each note at its net
            // amount. For example, a note of 116 with 10.67 of IVA retention and 10 of ISR
            // retention counts as 95.33. Without those columns it counts the gross total.
            var baseTotal = retEnNota ? "(n.Total - n.IvaRetenido - n.IsrRetenido - n.LocalRetenido)" : "n.Total";
            // Only columns that exist go into the sum. With IvaRetenido and IsrRetenido present,
            // the text is "ISNULL(g.IvaRetenido, 0) + ISNULL(g.IsrRetenido, 0)".
            var sumaRet = string.Join(" + ", new[]
            {
                retIvaEnGastos   ? "ISNULL(g.IvaRetenido, 0)"   : null,
                retIsrEnGastos   ? "ISNULL(g.IsrRetenido, 0)"   : null,
                retLocalEnGastos ? "ISNULL(g.LocalRetenido, 0)" : null,
            }.Where(x => x != null));
            // With none of the three columns present, the literal 0 keeps the CAST below valid
            // SQL.
            if (sumaRet.Length == 0) sumaRet = "0";

            var idGastoP = 0;
            var folio = "";
            string categoria = "", proveedor = "";
            int? idProveedor = null, idFormaPago = null;
            var deducible = false;
            // These are assigned only inside the reader block. The throw on a missing row is what
            // lets them count as definitely assigned afterwards.
            bool usoExclusivo, activo, esCredito, deCaja;
            decimal total, iva, retenciones, notas, notasDeuda, retIva, retIsr, retLocal;
            string tipoOperacionDiot = null;

            // The folio falls back to G-<id> when it is empty. DeCaja is true when the expense has
            // a cash movement. Notas adds up the totals of active notes of any destination, while
            // NotasDeuda adds up only the Deuda ones. With bloquear set, UPDLOCK plus HOLDLOCK
            // keep the expense row locked until the transaction ends, so a second note on the same
            // expense waits for this one to finish.
            using (var cmd = new SqlCommand($@"
SELECT g.IdGasto, ISNULL(NULLIF(g.Folio, N''), CONCAT(N'G-', g.IdGasto)) AS Folio, ISNULL(c.Nombre, N'') AS Categoria,
       ISNULL(p.Nombre, N'') AS Proveedor, g.IdProveedor, g.IdFormaPago, CAST(ISNULL(g.Deducible, 0) AS BIT) AS Deducible,
       {(naturalezaEnCat ? "ISNULL(c.NaturalezaIvaDiot, N'')" : "N''")} AS Naturaleza,
       CAST(ISNULL(g.Activo, 1) AS BIT) AS Activo, CAST(ISNULL(g.EsCredito, 0) AS BIT) AS EsCredito,
       CAST(CASE WHEN g.IdMovimientoCaja IS NULL THEN 0 ELSE 1 END AS BIT) AS DeCaja,
       ISNULL(g.Total, 0) AS Total, ISNULL(g.Iva, 0) AS Iva, CAST({sumaRet} AS DECIMAL(18,2)) AS Retenciones,
       {(retIvaEnGastos ? "ISNULL(g.IvaRetenido, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS RetIva,
       {(retIsrEnGastos ? "ISNULL(g.IsrRetenido, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS RetIsr,
       {(retLocalEnGastos ? "ISNULL(g.LocalRetenido, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS RetLocal,
       {(tipoOpEnCat ? "c.TipoOperacionDiot" : "CAST(NULL AS NVARCHAR(2))")} AS TipoOperacionDiot,
       ISNULL((SELECT SUM(n.Total) FROM dbo.GastosNotasCredito n WHERE n.IdGasto = g.IdGasto AND n.Activo = 1), 0) AS Notas,
       ISNULL((SELECT SUM({baseTotal}) FROM dbo.GastosNotasCredito n WHERE n.IdGasto = g.IdGasto AND n.Activo = 1 AND n.Destino = N'Deuda'), 0) AS NotasDeuda
  FROM dbo.Gastos g{(bloquear ? " WITH (UPDLOCK, HOLDLOCK)" : "")}
  LEFT JOIN dbo.CategoriasGastos c ON c.IdCategoriaGasto = g.IdCategoriaGasto
  LEFT JOIN dbo.Proveedores p ON p.IdProveedor = g.IdProveedor
 WHERE g.IdGasto = @g", cnn, trx))
            {
                cmd.Parameters.Add("@g", SqlDbType.Int).Value = idGasto;
                using var r = cmd.ExecuteReader();
                // Reached when the id was deleted or never existed.
                if (!r.Read()) throw new InvalidOperationException("El gasto ya no existe.");
                idGastoP = Convert.ToInt32(r["IdGasto"]);
                folio = r["Folio"]?.ToString() ?? "";
                categoria = r["Categoria"]?.ToString() ?? "";
                proveedor = r["Proveedor"]?.ToString() ?? "";
                idProveedor = r["IdProveedor"] == DBNull.Value ? null : Convert.ToInt32(r["IdProveedor"]);
                idFormaPago = r["IdFormaPago"] == DBNull.Value ? null : Convert.ToInt32(r["IdFormaPago"]);
                deducible = Convert.ToBoolean(r["Deducible"]);
                // The flag is true when DiotCalculo.UsoExclusivoDe returns anything for the
                // category's DIOT nature. When the column is missing, the nature is read as an
                // empty string.
                usoExclusivo = DiotCalculo.UsoExclusivoDe(r["Naturaleza"]?.ToString()) != null;
                activo    = Convert.ToBoolean(r["Activo"]);
                esCredito = Convert.ToBoolean(r["EsCredito"]);
                deCaja    = Convert.ToBoolean(r["DeCaja"]);
                total = Convert.ToDecimal(r["Total"]);
                iva   = Convert.ToDecimal(r["Iva"]);
                retenciones = Convert.ToDecimal(r["Retenciones"]);
                notas = Convert.ToDecimal(r["Notas"]);
                notasDeuda = Convert.ToDecimal(r["NotasDeuda"]);
                retIva = Convert.ToDecimal(r["RetIva"]);
                retIsr = Convert.ToDecimal(r["RetIsr"]);
                retLocal = Convert.ToDecimal(r["RetLocal"]);
                // Stays null when the category has no value or when the column does not exist.
                tipoOperacionDiot = r["TipoOperacionDiot"] == DBNull.Value ? null : r["TipoOperacionDiot"]?.ToString();
            }

            // Lo pagado de un gasto a crédito sale de la CxP; un gasto de contado no tiene pagos que considerar.
            var pagado = (esCredito && trx != null) ? CuentasPorPagarService.PagadoDelGasto(cnn, trx, idGastoP)
                       : (esCredito ? PagadoSinTransaccion(cnn, idGastoP) : 0m);

            // GastoParaNota carries the figures that NotaGastoPlan checks a new note against:
            // total, IVA, status, payments, retentions and the notes already applied.
            return new GastoNotaInfo(idGastoP, folio, categoria, proveedor, idProveedor, idFormaPago, deducible,
                usoExclusivo, new GastoParaNota(total, iva, activo, esCredito, deCaja, pagado, retenciones, notas, notasDeuda,
                    retIva, retIsr, retLocal), tipoOperacionDiot);
        }

        /// <summary>
        /// PagadoDelGasto requires a transaction, so a short one is opened on the free connection
        /// and committed right away. The connection must not already have a transaction open, which
        /// holds for the connection opened in Leer(int).
        /// </summary>
        private static decimal PagadoSinTransaccion(SqlConnection cnn, int idGasto)
        {
            using var trx = cnn.BeginTransaction();
            var pagado = CuentasPorPagarService.PagadoDelGasto(cnn, trx, idGasto);
            trx.Commit();
            return pagado;
        }

        /// <summary>Registra la nota en su transacción (abre y confirma).</summary>
        public static NotaGastoResultado Registrar(int idGasto, decimal total, string uuid, string motivo)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // This is declared before the transaction, and using declarations are disposed in
            // reverse order. So it is disposed after the transaction.
            using var aislamiento = SqlConnectionFactory.RestablecerAislamientoAlSalir(cnn);
            // Serializable keeps the ranges read later protected from inserts by other sessions
            // until commit. Those ranges are the active notes of the expense and the duplicate
            // UUID lookup.
            using var trx = cnn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                var r = Registrar(cnn, trx, idGasto, total, uuid, motivo);
                trx.Commit();
                return r;
            }
            catch
            {
                // A failing rollback is ignored so that the rethrow reports the original exception
                // with its stack trace.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Registra la nota en la transacción que reciba: alta, movimiento de caja o de CxP, póliza y bitácora.
        /// </summary>
        internal static NotaGastoResultado Registrar(SqlConnection cnn, SqlTransaction trx, int idGasto,
            decimal total, string uuid, string motivo)
        {
            // The reason is checked before any database work, because it is stored with the note
            // and in the log.
            if (string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException("La nota de crédito pide el motivo: queda con ella y en la bitácora.");

            // Validates the fiscal UUID that was captured. imp.Uuid stays null when none was
            // given, and the checks below rely on that.
            var imp = UuidCfdi.RevisarCapturado(uuid);
            if (!imp.Procede) throw new InvalidOperationException(imp.Motivo);

            // This first read takes no lock. It only finds out whether the expense is on credit
            // and which supplier it has.
            var g = Leer(cnn, trx, idGasto, bloquear: false);

            // el proveedor se bloquea antes que el gasto.
            if (g.Datos.EsCredito && g.IdProveedor is int idProv)
                MovimientosProveedoresService.BloquearProveedor(idProv, trx);

            // The plan uses this locked read, since figures from the first read may have changed
            // before the lock was taken.
            g = Leer(cnn, trx, idGasto, bloquear: true);
            var ctx = ContextoCaja.EfectivoRequerido();
            // The box context must give a store and a box; a null here makes .Value throw.
            var idTienda = ctx.IdTienda!.Value; var idCaja = ctx.IdCaja!.Value;
            // Falls back to user 1 when nobody is signed in.
            var idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            // The server time is used for the note, its cash or supplier movement, and its
            // accounting entry.
            var fecha = HorarioSistema.AhoraServidor(cnn, trx);

            // aperturaCaja is null when this box has no open session. Planear only receives
            // whether one exists and can reject a cash destination on that basis.
            var aperturaCaja = CajaService.ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
            // The plan chooses the destination, the amounts, whether to post to the box or to the
            // supplier, and the rejection text.
            var plan = NotaGastoPlan.Planear(g.Datos, total, aperturaCaja != null);
            if (!plan.EsValido) throw new InvalidOperationException(plan.Rechazo);

            // Las retenciones de la nota se guardan en columnas de la migración V696.
            bool retEnNota;
            // Checked again here because the INSERT below needs to know whether the retention
            // columns exist.
            using (var chk = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.GastosNotasCredito', 'IvaRetenido') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                retEnNota = Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1;
            // Refuses to save the note instead of storing it without the retention amounts the
            // plan computed.
            if (plan.Retenciones > 0m && !retEnNota)
                throw new InvalidOperationException("El gasto tiene retenciones y esta base todavía no las guarda en la nota (falta la migración V696): corra Verificar/Reparar tablas.");

            // A supplier credit needs a supplier; an expense on credit without one cannot take the
            // note.
            if (plan.AsientaCxp && g.IdProveedor == null)
                throw new InvalidOperationException("El gasto a crédito no tiene proveedor: no hay a quién abonarle la nota.");

            // Un folio fiscal solo puede estar en una nota vigente.
            if (imp.Uuid != null)
            {
                // Only active notes are searched, so cancelling a note frees its UUID. Under
                // Serializable, the range read here stays locked until commit.
                using var ufolio = new SqlCommand(
                    "SELECT TOP 1 Folio FROM dbo.GastosNotasCredito WHERE Activo = 1 AND Uuid = @u", cnn, trx);
                ufolio.Parameters.Add("@u", SqlDbType.NVarChar, 50).Value = imp.Uuid;
                if (ufolio.ExecuteScalar() is string dup)
                    throw new InvalidOperationException($"El folio fiscal {imp.Uuid} ya está en la nota de crédito {dup}.");
            }

            // The folio is generated inside this transaction, with the prefix NG and numbered for
            // the current box.
            var folio = new FolioService().GenerarFolioEnTx(cnn, trx, "NG", idCaja);
            int idNota;
            // The retention columns and their parameters are appended at the end of both lists so
            // their positions match. OUTPUT INSERTED.IdNotaGasto makes ExecuteScalar return the
            // new identity.
            using (var ins = new SqlCommand(@"
INSERT INTO dbo.GastosNotasCredito
    (IdGasto, Folio, Fecha, IdTienda, IdCaja, IdUsuario, Subtotal, Iva, Total, Destino, IdFormaPago, Uuid, Motivo, Activo" + (retEnNota ? ", IvaRetenido, IsrRetenido, LocalRetenido" : "") + @")
OUTPUT INSERTED.IdNotaGasto
VALUES (@g, @folio, @f, @t, @c, @u, @sub, @iva, @tot, @dest, @fp, @uuid, @m, 1" + (retEnNota ? ", @ri, @rs, @rl" : "") + ")", cnn, trx))
            {
                // These parameters are added only when the matching placeholders exist in the
                // statement.
                if (retEnNota)
                {
                    ins.Parameters.Add("@ri", SqlDbType.Decimal).Value = plan.IvaRetenido;
                    ins.Parameters.Add("@rs", SqlDbType.Decimal).Value = plan.IsrRetenido;
                    ins.Parameters.Add("@rl", SqlDbType.Decimal).Value = plan.LocalRetenido;
                }
                ins.Parameters.Add("@g", SqlDbType.Int).Value = idGasto;
                ins.Parameters.Add("@folio", SqlDbType.NVarChar, 20).Value = folio;
                ins.Parameters.Add("@f", SqlDbType.DateTime).Value = fecha;
                ins.Parameters.Add("@t", SqlDbType.Int).Value = idTienda;
                ins.Parameters.Add("@c", SqlDbType.Int).Value = idCaja;
                ins.Parameters.Add("@u", SqlDbType.Int).Value = idUsuario;
                ins.Parameters.Add("@sub", SqlDbType.Decimal).Value = plan.Subtotal;
                ins.Parameters.Add("@iva", SqlDbType.Decimal).Value = plan.Iva;
                ins.Parameters.Add("@tot", SqlDbType.Decimal).Value = plan.Total;
                // The destination is stored as the enum name, and Cancelar parses it back with
                // Enum.TryParse.
                ins.Parameters.Add("@dest", SqlDbType.NVarChar, 10).Value = plan.Destino.ToString();
                // A null payment method is written as DBNull.
                ins.Parameters.Add("@fp", SqlDbType.Int).Value = (object)g.IdFormaPago ?? DBNull.Value;
                ins.Parameters.Add("@uuid", SqlDbType.NVarChar, 50).Value = (object)imp.Uuid ?? DBNull.Value;
                var m = motivo.Trim();
                // Trimmed and cut to 300 characters; a 350-character reason stores its first 300.
                // The log below keeps up to 1000 characters of the whole text.
                ins.Parameters.Add("@m", SqlDbType.NVarChar, 300).Value = m.Length > 300 ? m[..300] : m;
                idNota = Convert.ToInt32(ins.ExecuteScalar());
            }

            // A cash destination records an Incremento of plan.Neto in the current box session,
            // tied to the note by id and type NotaGasto. Item1 is the movement id, which is
            // written back onto the note.
            if (plan.AsientaCaja)
            {
                var idMov = CajaService.InsertarMovimientoCajaEnTrx(cnn, trx,
                    "Incremento", plan.Neto, Recortar($"NOTA DE CRÉDITO {folio} DEL GASTO {g.Folio} — {g.Categoria}", 300),
                    idTienda, idCaja, aperturaCaja, idUsuario, fecha, g.IdFormaPago,
                    idNota, "NotaGasto", null).Item1;
                using var upd = new SqlCommand("UPDATE dbo.GastosNotasCredito SET IdMovimientoCaja = @m WHERE IdNotaGasto = @id", cnn, trx);
                upd.Parameters.AddWithValue("@m", idMov);
                upd.Parameters.AddWithValue("@id", idNota);
                upd.ExecuteNonQuery();
            }

            // A supplier destination posts an OtrosAbonos movement of plan.Neto to the supplier,
            // with the note folio as its reference.
            if (plan.AsientaCxp)
            {
                MovimientosProveedoresService.RegistrarMovimiento(
                    g.IdProveedor!.Value, "OtrosAbonos", plan.Neto, null, g.IdFormaPago,
                    folio, Recortar("Nota de crédito del gasto " + g.Folio + " — " + g.Categoria, 200),
                    idUsuario, null, trx);
            }

            // La póliza de la nota: una falla al contabilizar no tumba la nota, se devuelve como aviso.
            var aviso = ContabilizarNota(cnn, trx, idNota, folio, g, plan, fecha);
            // The planner's warning comes first and the accounting warning is appended after a
            // space; either one may be empty.
            if (plan.Aviso.Length > 0) aviso = aviso.Length == 0 ? plan.Aviso : plan.Aviso + " " + aviso;

            // The es-MX culture formats the logged amounts as pesos, for example $1,160.00,
            // whatever the machine culture is.
            var mx = CultureInfo.GetCultureInfo("es-MX");
            // Retentions and the net refund are mentioned only when there are retentions, and the
            // text is cut to 1000 characters.
            var bitacora = $"Nota {folio} del gasto {g.Folio} ({g.Categoria}): {plan.Total.ToString("C2", mx)} con IVA {plan.Iva.ToString("C2", mx)}"
                + (plan.Retenciones > 0m ? $"; disminuye {plan.Retenciones.ToString("C2", mx)} de retenciones y regresa {plan.Neto.ToString("C2", mx)}" : "")
                + $"; {NotaGastoPlan.Texto(plan.Destino)}" + (imp.Uuid != null ? $"; folio fiscal {imp.Uuid}" : "") + ". Motivo: " + motivo.Trim();
            // The entry is keyed to the expense id, not the note, with level Info.
            AuditLogService.LogEnTrx(cnn, trx, "Gastos", "Nota de crédito del gasto",
                bitacora.Length > 1000 ? bitacora[..1000] : bitacora, "Gasto", idGasto.ToString(CultureInfo.InvariantCulture), "Info", "NotaGastoService");

            // aviso is empty when neither the plan nor the accounting step had anything to report.
            return new NotaGastoResultado(idNota, folio, plan.Destino, plan.Total, plan.Iva, aviso);
        }

        /// <summary>
        /// Cancela una nota: revierte el movimiento de caja o de CxP que hizo y su póliza.
        /// </summary>
        public static void Cancelar(int idNota, string motivo)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var aislamiento = SqlConnectionFactory.RestablecerAislamientoAlSalir(cnn);
            // Same transaction pattern as Registrar, including the isolation reset and the
            // rollback that ignores its own failure.
            using var trx = cnn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                Cancelar(cnn, trx, idNota, motivo);
                trx.Commit();
            }
            catch
            {
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>Cancela la nota en la transacción que reciba (ver <see cref="Registrar(SqlConnection, SqlTransaction, int, decimal, string, string)"/>).</summary>
        internal static void Cancelar(SqlConnection cnn, SqlTransaction trx, int idNota, string motivo)
        {
            // The reason is required before any work, because it is stored on the cancelled note
            // and in the log.
            if (string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException("Cancelar la nota de crédito pide el motivo: queda con ella y en la bitácora.");
            if (!Disponible(cnn, trx))
                throw new InvalidOperationException("Esta base no tiene notas de crédito de gastos (falta la migración V693).");

            // La columna IvaRetenido es de la migración V696: sin ella la nota no tiene retenciones.
            bool retEnNota;
            // Without the column, the query below selects zero constants under the same names, so
            // the reads by name still work.
            using (var chk = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.GastosNotasCredito', 'IvaRetenido') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                retEnNota = Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1;

            int idGasto;
            string folio, folioGasto;
            bool activo;
            DestinoNotaGasto destino;
            decimal total, iva, retIva, retIsr, retLocal;
            int? idProveedor, idFormaPago;
            // UPDLOCK and HOLDLOCK on the note row make two cancellations of the same note run one
            // after the other. The second one then reads Activo as false.
            using (var cmd = new SqlCommand(@"
SELECT n.IdGasto, n.Folio, ISNULL(NULLIF(g.Folio, N''), CONCAT(N'G-', g.IdGasto)) AS FolioGasto, n.Total, n.Iva, n.Activo, n.Destino,
       g.IdProveedor, n.IdFormaPago, " + (retEnNota ? "n.IvaRetenido, n.IsrRetenido, n.LocalRetenido" : "CAST(0 AS DECIMAL(18,2)) AS IvaRetenido, CAST(0 AS DECIMAL(18,2)) AS IsrRetenido, CAST(0 AS DECIMAL(18,2)) AS LocalRetenido") + @"
  FROM dbo.GastosNotasCredito n WITH (UPDLOCK, HOLDLOCK)
 INNER JOIN dbo.Gastos g ON g.IdGasto = n.IdGasto
 WHERE n.IdNotaGasto = @id", cnn, trx))
            {
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idNota;
                using var r = cmd.ExecuteReader();
                if (!r.Read()) throw new InvalidOperationException("La nota de crédito ya no existe.");
                idGasto = Convert.ToInt32(r["IdGasto"]);
                folio = r["Folio"]?.ToString() ?? "";
                folioGasto = r["FolioGasto"]?.ToString() ?? "";
                total = Convert.ToDecimal(r["Total"]);
                iva = Convert.ToDecimal(r["Iva"]);
                activo = Convert.ToBoolean(r["Activo"]);
                // A destination that is missing or not recognized is treated as Deuda.
                destino = Enum.TryParse<DestinoNotaGasto>(r["Destino"]?.ToString(), out var d) ? d : DestinoNotaGasto.Deuda;
                idProveedor = r["IdProveedor"] == DBNull.Value ? null : Convert.ToInt32(r["IdProveedor"]);
                idFormaPago = r["IdFormaPago"] == DBNull.Value ? null : Convert.ToInt32(r["IdFormaPago"]);
                retIva = Convert.ToDecimal(r["IvaRetenido"]);
                retIsr = Convert.ToDecimal(r["IsrRetenido"]);
                retLocal = Convert.ToDecimal(r["LocalRetenido"]);
            }

            // Cash is returned through the current session's box, which may not be the box where
            // the note was registered.
            var ctx = ContextoCaja.EfectivoRequerido();
            var idTienda = ctx.IdTienda!.Value; var idCaja = ctx.IdCaja!.Value;
            var idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            var fecha = HorarioSistema.AhoraServidor(cnn, trx);
            // Solo una nota que regresó efectivo a la caja necesita la caja abierta para cancelarse.
            var idAperturaCaja = destino != DestinoNotaGasto.Caja ? null
                : CajaService.ObtenerAperturaEnTrx(cnn, trx, idTienda, idCaja);
            // Planning uses the amounts stored on the note, not figures recomputed from the
            // expense, so the reversal matches what was posted. An inactive note, or a cash note
            // without an open session, can be rejected here.
            var plan = NotaGastoPlan.PlanearCancelacion(destino, total, iva, activo, idAperturaCaja != null, retIva, retIsr, retLocal);
            if (!plan.EsValido) throw new InvalidOperationException(plan.Rechazo);

            // A cash note is reversed with a Retiro of the same net amount, linked to the note
            // with the type CancelacionNotaGasto.
            if (plan.AsientaCaja)
                CajaService.InsertarMovimientoCajaEnTrx(
                    cnn, trx, "Retiro", plan.Neto,
                    Recortar("CANCELACIÓN NOTA DE CRÉDITO " + folio + " DEL GASTO " + folioGasto, 300),
                    idTienda, idCaja, idAperturaCaja, idUsuario, fecha, idFormaPago,
                    idNota, "CancelacionNotaGasto", null);

            // The supplier is locked and then charged OtrosCargos, the opposite of the OtrosAbonos
            // posted at registration. Without a supplier id, this step is skipped.
            if (plan.AsientaCxp && idProveedor is int idProv)
            {
                MovimientosProveedoresService.BloquearProveedor(idProv, trx);
                MovimientosProveedoresService.RegistrarMovimiento(
                    idProv, "OtrosCargos", plan.Neto, null, idFormaPago,
                    folio, Recortar("Cancelación de la nota de crédito del gasto " + folioGasto, 200),
                    idUsuario, null, trx);
            }

            // The Activo = 1 condition makes a second cancellation update nothing. The exception
            // then rolls back the movements already posted above.
            using (var upd = new SqlCommand(@"
UPDATE dbo.GastosNotasCredito
   SET Activo = 0, FechaCancelacion = @f, UsuarioCancela = @u, MotivoCancelacion = @m
 WHERE IdNotaGasto = @id AND Activo = 1", cnn, trx))
            {
                upd.Parameters.AddWithValue("@f", fecha);
                upd.Parameters.AddWithValue("@u", idUsuario);
                var m = motivo.Trim();
                // The reason is trimmed and cut to 300 characters before it is stored.
                upd.Parameters.AddWithValue("@m", m.Length > 300 ? m[..300] : m);
                upd.Parameters.AddWithValue("@id", idNota);
                if (upd.ExecuteNonQuery() == 0) throw new InvalidOperationException("La nota de crédito ya estaba cancelada.");
            }

            // Unlike registration, a failed reversal here throws, so the whole cancellation rolls
            // back.
            ReversarPoliza(cnn, trx, idNota, folio, motivo);

            // The total is formatted with N2 under the current culture.
            var bitacora = $"Nota {folio} del gasto {folioGasto} cancelada ({total:N2}). Motivo: {motivo.Trim()}";
            AuditLogService.LogEnTrx(cnn, trx, "Gastos", "Nota de crédito del gasto cancelada",
                bitacora.Length > 1000 ? bitacora[..1000] : bitacora, "Gasto", idGasto.ToString(CultureInfo.InvariantCulture), "Warning", "NotaGastoService");
        }

        /// <summary>
        /// Cuántas notas de crédito vigentes tiene el gasto.
        /// </summary>
        internal static int NotasVivas(SqlConnection cnn, SqlTransaction trx, int idGasto)
        {
            // Returns 0 when the table does not exist.
            if (!Disponible(cnn, trx)) return 0;
            using var c = new SqlCommand("SELECT COUNT(*) FROM dbo.GastosNotasCredito WHERE IdGasto = @g AND Activo = 1", cnn, trx);
            c.Parameters.AddWithValue("@g", idGasto);
            return Convert.ToInt32(c.ExecuteScalar() ?? 0);
        }

        // ---------------------------------------------------------------- póliza

        /// <summary>
        /// La póliza de una nota (V694). Una falla aquí no tumba la nota: el movimiento de caja o de CxP ya
        /// quedó y el motivo se regresa como aviso.
        /// </summary>
        private static string ContabilizarNota(SqlConnection cnn, SqlTransaction trx, int idNota, string folio,
            GastoNotaInfo g, PlanNotaGasto plan, DateTime fecha)
        {
            try
            {
                // roles maps role names to account codes. Cta returns an empty string for a role
                // with no account, and PolizaNotaGastoPlan can then decline with a reason.
                var roles = PolizaPeriodoService.LeerCuentasPorRol(cnn, trx);
                string Cta(string rol) => roles.TryGetValue(rol, out var c) ? c : "";
                // With no roles at all, no entry can be built, and the note stays registered with
                // this warning.
                if (roles.Count == 0) return "El catálogo de cuentas no tiene ninguna cuenta con rol: la nota se registró sin póliza.";

                // The accounts are passed by position, so this order must match the CuentasGasto
                // constructor.
                var cuentas = new CuentasGasto(
                    Cta("GASTOS"), Cta("CAJA"), Cta("BANCOS"),
                    Cta("PROVEEDORES"), Cta("IVA_ACREDITABLE"),
                    Cta("IVA_PENDIENTE_ACREDITAR"),
                    Cta("IVA_RETENIDO"),
                    Cta("ISR_RETENIDO_HONORARIOS"),
                    Cta("ISR_RETENIDO_ARRENDAMIENTO"),
                    Cta("IVA_NO_ACREDITABLE"),
                    Cta("ISR_RETENIDO_OTROS"),
                    Cta("IMPUESTOS_LOCALES_RETENIDOS"),
                    Cta("RETENCIONES_POR_EFECTUAR"));
                var poliza = PolizaNotaGastoPlan.Construir(new NotaGastoContable(
                    idNota, folio, $"{g.Categoria}: gasto {g.Folio}", plan.Total, plan.Iva, g.Deducible,
                    plan.Destino, null, g.UsoExclusivo,
                    plan.IvaRetenido, plan.IsrRetenido, plan.LocalRetenido,
                    g.TipoOperacionDiot), cuentas);
                // When Construir declines, the reason is written to the application log and
                // returned as a warning.
                if (!poliza.Emite)
                {
                    AppLogger.Warn("[NotaGastoService] La nota " + folio + " NO se contabilizó: " + poliza.Motivo);
                    return "La nota se registró sin póliza: " + poliza.Motivo;
                }

                // La razón social de la póliza la decide el documento del gasto: su caja y su tienda.
                int? idCajaDoc = null, idTiendaDoc = null;
                // The box and store used here are the expense's own, not the current session's.
                using (var cd = new SqlCommand("SELECT IdCaja, IdTienda FROM dbo.Gastos WHERE IdGasto = @g", cnn, trx))
                {
                    cd.Parameters.AddWithValue("@g", g.IdGasto);
                    using var r = cd.ExecuteReader();
                    if (r.Read())
                    {
                        idCajaDoc = r.IsDBNull(0) ? null : r.GetInt32(0);
                        idTiendaDoc = r.IsDBNull(1) ? null : r.GetInt32(1);
                    }
                }

                // Finds the legal entity from the expense's box, store and the note date. When it
                // cannot be found, the note stays without an entry.
                var res = RazonesSocialesService.Resolutor(cnn, trx, false).DeDocumento(idCajaDoc, null, idTiendaDoc, fecha);
                if (!res.Resuelta) return "La nota se registró sin póliza: " + res.Error;

                // Converts the planned lines into ledger lines; the last argument is passed as
                // null.
                var partidas = poliza.Partidas.Select(x => new PolizaLibro.Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono, null)).ToList();
                var idPoliza = PolizaLibro.RegistrarEnTrx(cnn, trx, "Gastos", "NotaGasto", idNota, folio,
                    $"Nota de crédito {folio} del gasto {g.Folio} — {g.Categoria}", partidas, out var errPol,
                    idTiendaDoc, fecha, null, false, false, res.IdRazonSocial);
                // On success, returns the plan's optional remark, or an empty string; on failure,
                // the error from the ledger.
                return idPoliza.HasValue ? (poliza.Motivo ?? "") : "La nota se registró sin póliza: " + errPol;
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into a warning, so the note and its movement
                // still commit.
                AppLogger.Error("[NotaGastoService] No se pudo contabilizar la nota " + folio + ": " + ex.Message, ex);
                return "La nota se registró sin póliza (el error quedó en la bitácora): " + ex.Message;
            }
        }

        /// <summary>
        /// Cancelación de la póliza de una nota: se registra el contra-asiento con cargos y abonos invertidos.
        /// </summary>
        private static void ReversarPoliza(SqlConnection cnn, SqlTransaction trx, int idNota, string folio, string motivoCancelacion)
        {
            // With no Polizas table, there is nothing to reverse.
            using (var chk = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.Polizas','U') IS NOT NULL THEN 1 ELSE 0 END", cnn, trx))
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) != 1) return;

            var partidas = new List<PolizaLibro.Partida>();
            int idPoliza = 0;
            // Reads the lines of the note's entry that meet the condition
            // PolizaLibroSql.SinContraAsiento builds for alias p, in line order.
            using (var q = new SqlCommand($@"
SELECT d.Cuenta, d.Concepto, d.Cargo, d.Abono, p.IdPoliza
  FROM dbo.PolizaPartidas d
 INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE p.Modulo = N'Gastos' AND p.Origen = N'NotaGasto'
   AND p.IdDocumento = @n AND {PolizaLibroSql.SinContraAsiento("p")}
 ORDER BY d.IdPartida", cnn, trx))
            {
                q.Parameters.AddWithValue("@n", idNota);
                using var r = q.ExecuteReader();
                while (r.Read())
                {
                    // Cargo and Abono are swapped, so a line with a charge of 100 and a credit of
                    // 0 becomes a charge of 0 and a credit of 100. idPoliza keeps the id from the
                    // last row read.
                    partidas.Add(new PolizaLibro.Partida(r.GetString(0), r.GetString(1), r.GetDecimal(3), r.GetDecimal(2), null));
                    idPoliza = r.GetInt32(4);
                }
            }
            // No lines means the note was registered without an entry.
            if (partidas.Count == 0) return; // la nota se registró sin póliza: nada que revertir

            // The reversal takes the store and legal entity of the original entry and passes null
            // for the date.
            var id = PolizaLibro.RegistrarEnTrx(cnn, trx, "Gastos", "CancelacionNotaGasto", idNota, folio,
                "Cancelación de la nota de crédito " + folio + (string.IsNullOrWhiteSpace(motivoCancelacion) ? "" : " — " + motivoCancelacion),
                partidas, out var err, PolizaLibro.TiendaDe(cnn, trx, idPoliza), null, null, false, false,
                PolizaLibro.RazonSocialDe(cnn, trx, idPoliza));
            // Throwing here makes the calling transaction roll back the whole cancellation.
            if (id == null) throw new InvalidOperationException($"No se pudo revertir la póliza de la nota {folio}: {err}. No se canceló nada.");
        }

        /// <summary>
        /// Null or empty gives an empty string; longer text is cut, so 350 characters with max 300
        /// keeps the first 300.
        /// </summary>
        private static string Recortar(string s, int max) => string.IsNullOrEmpty(s) ? "" : s.Length > max ? s[..max] : s;
    }
}
