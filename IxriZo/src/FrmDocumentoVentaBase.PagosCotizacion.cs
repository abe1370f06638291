/*
 * Records the payments of a sales document and saves the document as a quotation, inside SQL
 * transactions that tolerate databases with differing schemas. Payment rows come from the dtPagos
 * grid through ConstruirLineasPago and are split by CalculadoraCambio. RegistrarPagoVenta writes
 * each resulting charge through spPagoRegistrar or a direct INSERT, then stamps the bank
 * commission and the VentasPagos copy. Schema probes (ColumnaExiste, TablaExiste,
 * ObtenerColumnaObservaciones) pick column and table names at run time, and column answers are
 * cached in shared static dictionaries. GuardarCotizacion runs a chain of confirmations, then
 * writes the header, its extras and the detail lines in one transaction; only after commit does it
 * print, clear the form and offer sending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Actualizacion;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Recargas;
using DevExpress.XtraEditors.Repository;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Clientes;
using IxriZo.Ventas;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Ribbon;
using IxriZo.Impresion;
using IxriZo.Reportes;
using IxriZo.Servicios;
using IxriZo.Inventario;
using IxriZo.Core;
using IxriZo.Core.Ventas;


namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        /// <summary>
        /// Answers whether dbo.tabla has the column, using COL_LENGTH. With a transaction, the
        /// probe runs on that transaction's connection and only a positive answer is remembered in
        /// _columnaExisteEnTrx, so a missing column is asked again on every call. Without one, it
        /// opens its own connection and caches both true and false in _cacheColumnaExiste.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna, SqlTransaction trx = null)
        {
            if (trx != null)
            {
                var keyTrx = $"{tabla}.{columna}";
                if (_columnaExisteEnTrx.ContainsKey(keyTrx)) return true;
                // The command must carry trx, because SqlClient refuses to run a command on a
                // connection with a pending local transaction unless it is enlisted in it.
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@Tabla, @Columna) IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@Columna", columna);
                var trxExiste = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                if (trxExiste) _columnaExisteEnTrx[keyTrx] = true;
                return trxExiste;
            }

            // Example: tabla "Ventas" and columna "Folio" give the key "Ventas.Folio"; a later
            // call with the same pair returns the cached answer without touching the database.
            var key = $"{tabla}.{columna}";
            if (_cacheColumnaExiste.TryGetValue(key, out var existe)) return existe;

            // This branch uses a separate short-lived connection, so its answer is not bound to
            // any open transaction.
            using var conn = SqlConnectionFactory.OpenNew();
            using var cmd2 = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@Tabla, @Columna) IS NULL THEN 0 ELSE 1 END", conn);
            cmd2.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
            cmd2.Parameters.AddWithValue("@Columna", columna);
            var result = Convert.ToInt32(cmd2.ExecuteScalar()) == 1;
            _cacheColumnaExiste[key] = result;
            return result;
        }

        /// <summary>
        /// Writes the observations text into whichever observations-like column the table has; when
        /// none of the candidates exists the call does nothing. An explicit argument wins over
        /// _observacionesDocumento, null in both becomes an empty string, and the text is always
        /// trimmed.
        /// </summary>
        private void ActualizarObservacionesDocumento(SqlTransaction trx, string tabla, string campoId, int idDocumento, string observaciones = null)
        {
            string columnaObservaciones = ObtenerColumnaObservaciones(tabla, trx);
            if (string.IsNullOrWhiteSpace(columnaObservaciones)) return;

            string texto = (observaciones ?? _observacionesDocumento ?? string.Empty).Trim();
            // Table, id column and observations column go into the SQL as bracketed identifiers
            // because parameters carry only values; the text and the id travel as parameters.
            using var cmd = new SqlCommand(
                $"UPDATE [{tabla}] SET [{columnaObservaciones}] = @Observaciones WHERE [{campoId}] = @IdDocumento",
                trx.Connection,
                trx);
            cmd.Parameters.AddWithValue("@Observaciones", texto);
            cmd.Parameters.AddWithValue("@IdDocumento", idDocumento);
            cmd.ExecuteNonQuery();
        }
        private static string ObtenerColumnaObservaciones(string tabla, SqlTransaction trx)
        {
            // Order decides: the first candidate that exists is used, so a table with both
            // Observaciones and Notas gets Observaciones, and each probe goes through
            // ColumnaExiste on the same transaction.
            string[] candidatas = { "Observaciones", "Comentario", "Comentarios", "Notas", "Nota" };

            foreach (string col in candidatas)
                if (ColumnaExiste(tabla, col, trx))
                    return col;

            return null;
        }

        /// <summary>
        /// OBJECT_ID with type 'U' matches only user tables in the dbo schema; a null scalar counts
        /// as 0, so a missing table gives false.
        /// </summary>
        private static bool TablaExiste(string tabla, SqlTransaction trx)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END",
                trx.Connection,
                trx);
            cmd.Parameters.AddWithValue("@obj", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static string ResolverTablaMovimientosClientes(SqlTransaction trx)
        {
            // The plural name is tried before the singular one; null means neither table exists.
            foreach (var tabla in new[] { "MovimientosClientes", "MovimientosCliente" })
                if (TablaExiste(tabla, trx))
                    return tabla;
            return null;
        }

        /// <summary>
        /// Adds one customer-account movement per charge of the sale that is neither zero nor in
        /// the customer-credit form. It does nothing unless both the customer id and the sale id
        /// are positive.
        /// </summary>
        private void RegistrarMovimientosClienteAbonosVenta(SqlTransaction trx, int idCliente, int idVenta, string referencia, decimal saldoPendiente)
        {
            if (idCliente <= 0 || idVenta <= 0) return;
            // The planner takes cash change off, so only the amount kept is recorded.
            var (_, _, _, _, totalVenta) = CalcularTotalesDocumento();
            var cobrosCliente = IxriZo.Cajas.CalculadoraCambio.RepartirConCambio(
                ConstruirLineasPago(0), totalVenta);
            foreach (var cobro in cobrosCliente)
            {
                decimal monto = cobro.monto;
                // Charges of zero or less, and charges in the customer-credit form, are left out
                // of the movements.
                if (monto <= 0) continue;
                int idFormaPago = cobro.idFormaPago;
                if (EsFormaPagoCreditoClientes(idFormaPago)) continue;

                IxriZo.Clientes.MovimientosClientesService.RegistrarMovimiento(
                    idCliente: idCliente,
                    concepto: saldoPendiente <= 0 ? "PagoContado" : "Pago",
                    monto: monto,
                    idFormaPago: idFormaPago > 0 ? idFormaPago : null,
                    referencia: referencia,
                    observaciones: "Pago de venta",
                    idUsuario: Program.UsuarioActual?.IdUsuario,
                    trx: trx);
            }
        }

        /// <summary>
        /// Reads the sale's folio inside the transaction; a null Folio, a missing row or any error
        /// all yield the id as text, so idVenta 57 with no folio returns "57".
        /// </summary>
        private static string ObtenerFolioVenta(int idVenta, SqlTransaction trx)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 ISNULL(Folio, CAST(@IdVenta AS nvarchar(30))) FROM Ventas WHERE IdVenta = @IdVenta",
                    trx.Connection, trx);
                cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                return cmd.ExecuteScalar()?.ToString() ?? idVenta.ToString();
            }
            catch { return idVenta.ToString(); }
        }

        /// <summary>
        /// Overload without a transaction: it opens its own connection and, unlike the
        /// transactional one, returns an empty string for a null folio, a missing row or an error.
        /// </summary>
        private static string ObtenerFolioVenta(int idVenta)
        {
            try
            {
                using var conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 ISNULL(Folio, '') FROM Ventas WHERE IdVenta = @IdVenta", conn);
                cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Las filas de pago del documento como <see cref="IxriZo.Cajas.CalculadoraCambio.LineaPago"/>.
        /// El casteo de los valores del grid (<c>DBNull</c>) se queda aquí, en el adaptador de UI.
        /// </summary>
        private System.Collections.Generic.List<IxriZo.Cajas.CalculadoraCambio.LineaPago> ConstruirLineasPago(int idFormaPagoDefault)
        {
            var lineas = new System.Collections.Generic.List<IxriZo.Cajas.CalculadoraCambio.LineaPago>();
            foreach (DataRow fila in dtPagos.Rows)
            {
                // Rows marked Deleted stay in Rows until changes are accepted, and reading their
                // fields throws, so they are skipped.
                if (fila.RowState == DataRowState.Deleted) continue;
                // An empty amount counts as 0 and an empty form falls back to idFormaPagoDefault;
                // the credit and cash flags are then taken from that resolved form.
                decimal monto = fila["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Monto"]);
                int idFormaPago = fila["IdFormaPago"] == DBNull.Value ? idFormaPagoDefault : Convert.ToInt32(fila["IdFormaPago"]);

                lineas.Add(new IxriZo.Cajas.CalculadoraCambio.LineaPago(
                    idFormaPago,
                    monto,
                    EsCredito: EsFormaPagoCreditoClientes(idFormaPago),
                    EsEfectivo: EsFormaPagoEfectivo(idFormaPago)));
            }
            return lineas;
        }

        /// <summary>
        /// ¿El capturado excede el total por un importe del que NO se da cambio?
        /// Aquí se avisa ANTES de guardar, con el detalle por forma de pago.
        /// </summary>
        private bool ConfirmarExcedenteQueNoEsCambio(decimal total, int idFormaPagoDefault)
        {
            IxriZo.Cajas.CalculadoraCambio.Reparto reparto;
            try
            {
                // The same grid lines and total that the save will use are planned here, so the
                // warning reflects what RegistrarPagosVenta will later record.
                reparto = IxriZo.Cajas.CalculadoraCambio.Planear(ConstruirLineasPago(idFormaPagoDefault), total);
            }
            catch (Exception ex)
            {
                // Ante la duda se cuida el flujo de la venta: si el planeador falla, no se
                // bloquea el cobro.
                IxriZo.Helpers.AppLogger.Debug("[VentasFrm] ConfirmarExcedenteQueNoEsCambio: " + ex.Message);
                return true;
            }

            if (reparto.ExcedenteNoEfectivo <= 0m) return true;

            // One line per trimmed form, showing its name with the captured and registered amounts
            // formatted as currency.
            var detalle = new System.Text.StringBuilder();
            foreach (var recorte in reparto.RecortesNoEfectivo)
            {
                detalle.AppendLine($"   · {ObtenerNombreFormaPago(recorte.IdFormaPago)}: capturado {recorte.Capturado:C2} → se registrará {recorte.Registrado:C2}");
            }

            // The message gives the surplus amount and the per-form detail built above.
            var resp = DevExpress.XtraEditors.XtraMessageBox.Show(
                $"El pago excede el total de la venta en {reparto.ExcedenteNoEfectivo:C2}, y ese sobrante NO está " +
                $"en una forma de pago de efectivo: no hay de dónde dar el cambio.\n\n" +
                detalle.ToString() + "\n" +
                $"Si el importe está mal tecleado, corríjalo ahora. Si el cambio ya se entregó de otra forma, se registrará el neto para que el corte cuadre.\n\n" +
                $"¿Guardar la venta así?",
                "El pago excede el total",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            // Only an explicit Yes saves; No returns false so the amounts can be corrected before
            // anything is written.
            return resp == DialogResult.Yes;
        }

        /// <summary>
        /// Registra los cobros del documento en la tabla Pagos, una fila por línea de pago.
        /// </summary>
        private void RegistrarPagosVenta(SqlTransaction trx, int idVenta, decimal totalVenta, int idFormaPagoDefault)
        {
            // The user falls back to id 1 when nobody is logged in, and the stored procedure is
            // checked once for all charges of the sale.
            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            bool existeSpPago = ProcedimientoExiste("spPagoRegistrar", trx);
            bool registroAlguno = false;

            // La Autorizacion capturada viaja por forma de pago.
            var autorizacionesPorForma = new Dictionary<int, Queue<string>>();
            // Without an Autorizacion column in the grid, every charge is sent with an empty
            // reference.
            if (dtPagos.Columns.Contains("Autorizacion"))
            {
                foreach (DataRow f in dtPagos.Rows)
                {
                    if (f.RowState == DataRowState.Deleted) continue;
                    string auto = f["Autorizacion"] == DBNull.Value ? "" : (f["Autorizacion"]?.ToString() ?? "");
                    // Blank authorizations are not queued, so they never take a slot from a later
                    // row of the same form.
                    if (string.IsNullOrWhiteSpace(auto)) continue;
                    int fp = f["IdFormaPago"] == DBNull.Value ? idFormaPagoDefault : Convert.ToInt32(f["IdFormaPago"]);
                    if (!autorizacionesPorForma.TryGetValue(fp, out var q)) { q = new Queue<string>(); autorizacionesPorForma[fp] = q; }
                    q.Enqueue(auto.Trim());
                }
            }

            // Each charge returned by the split becomes one RegistrarPagoVenta call, with the
            // dequeued authorization passed as the payment reference.
            var repartoCobros = IxriZo.Cajas.CalculadoraCambio.RepartirConCambio(
                ConstruirLineasPago(idFormaPagoDefault), totalVenta);

            foreach (var cobro in repartoCobros)
            {
                int idFormaPago = cobro.idFormaPago;
                decimal monto = cobro.monto;
                string autorizacion = autorizacionesPorForma.TryGetValue(idFormaPago, out var qa) && qa.Count > 0
                    ? qa.Dequeue() : "";
                RegistrarPagoVenta(trx, existeSpPago, idVenta, idFormaPago, idUsuario, monto, autorizacion);
                registroAlguno = true;
            }

            // When the split produced no charge, a positive total on a sale that is not on credit
            // is still recorded as a single payment of the whole total in the default form; for
            // example, total 350 with no captured lines writes one payment of 350.
            if (!registroAlguno && totalVenta > 0m && !EsVentaACredito())
                RegistrarPagoVenta(trx, existeSpPago, idVenta, idFormaPagoDefault, idUsuario, totalVenta);
        }

        /// <summary>
        /// Decides whether a form is cash. Ids of 0 or less are never cash; otherwise the
        /// EsEfectivo flag of the matching dtFormasPago row decides. With no matching row, no such
        /// column or a null flag, the answer comes from FormasPagoFlags.
        /// </summary>
        private bool EsFormaPagoEfectivo(int idFormaPago)
        {
            if (idFormaPago <= 0) return false;

            try
            {
                var row = dtFormasPago
                    .AsEnumerable()
                    .FirstOrDefault(r =>
                        r["IdFormaPago"] != DBNull.Value &&
                        Convert.ToInt32(r["IdFormaPago"]) == idFormaPago);

                if (row != null &&
                    row.Table.Columns.Contains("EsEfectivo") &&
                    row["EsEfectivo"] != DBNull.Value)
                {
                    return Convert.ToBoolean(row["EsEfectivo"]);
                }
            }
            catch (Exception ex)
            {
                // Si la consulta falla se registra la causa y se usa la regla general.
                IxriZo.Helpers.AppLogger.Debug("[VentasFrm] EsFormaPagoEfectivo: " + ex.Message);
            }

            // Sin el flag EsEfectivo la regla se consulta en FormasPagoFlags.
            return IxriZo.Cajas.FormasPagoFlags.EsEfectivo(idFormaPago);
        }

        // ── Sobrecarga con trx explícita ──
        private void RegistrarPagoVenta(SqlTransaction trx, bool existeSpPago,
            int idVenta, int idFormaPago, int idUsuario, decimal monto, string referencia = "")
        {
            // Writes one payment row, and a null reference becomes an empty string. In both paths
            // ActualizarOrigenPago follows the insert, then SellarComisionBancaria and the
            // VentasPagos copy; the stamping must come after the insert because it only touches
            // existing Pagos rows whose rate is still null.
            referencia = referencia ?? "";
            if (existeSpPago)
            {
                using var cmd = new SqlCommand("spPagoRegistrar", trx.Connection, trx);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
                cmd.Parameters.AddWithValue("@Monto", monto);
                // Currency and type are fixed to MXN and Pago, and the procedure receives the cash
                // register or DBNull when Program.IdCaja has no value.
                cmd.Parameters.AddWithValue("@Moneda", "MXN");
                cmd.Parameters.AddWithValue("@Referencia", referencia);
                cmd.Parameters.AddWithValue("@Tipo", "Pago");
                // The date is the server clock, read through the same connection and transaction.
                cmd.Parameters.AddWithValue("@Fecha", HorarioSistema.AhoraServidor(trx.Connection, trx));
                int? spIdCaja = Program.IdCaja;
                cmd.Parameters.AddWithValue("@IdCaja", spIdCaja.HasValue ? (object)spIdCaja.Value : DBNull.Value);
                cmd.ExecuteNonQuery();
                ActualizarOrigenPago(trx, idVenta, monto);
                SellarComisionBancaria(trx, idVenta, idFormaPago);
                RegistrarPagoVentaEnVentasPagos(trx, idVenta, idFormaPago, monto);
            }
            else
            {
                // Incluir IdCaja si la columna existe
                bool tieneColCaja = false;
                try
                {
                    // A non-null COL_LENGTH means Pagos has an IdCaja column; if the probe itself
                    // fails, the error is logged and the column is treated as absent.
                    using var chkCaja = new SqlCommand("SELECT COL_LENGTH('dbo.Pagos','IdCaja')", trx.Connection, trx);
                    var res = chkCaja.ExecuteScalar();
                    tieneColCaja = res != null && res != DBNull.Value;
                }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[FrmDocumentoVentaBase] {ex.Message}"); }

                // Schema drift: algunas instalaciones guardan el importe en Importe
                // en lugar de Monto y no tienen las columnas opcionales.
                int? idCaja = Program.IdCaja;
                
                // Obtener fragmento dinámico de columna turno e índice de caja compatible en BD
                (string Columnas, string Valores, string Parametro, int? IdTurno) fragment = IxriZo.Cajas.CajaService.FragmentoTurnoPago(trx.Connection, trx, Program.IdTienda, idCaja);
                
                // The turn fragment from CajaService is appended to both the full insert and the
                // reduced one; its parameter is bound only when IdTurno has a value.
                try
                {
                    // Full insert: the IdCaja column and value are added only when the probe found
                    // the column, so with the column and an empty fragment the column list ends
                    // with Fecha, IdCaja.
                    using var cmd = new SqlCommand(
                        $"INSERT INTO Pagos (IdVenta, IdFormaPago, IdUsuario, Monto, Moneda, Referencia, Tipo, Fecha{(tieneColCaja ? ", IdCaja" : "")}{fragment.Columnas})\r\n" +
                        $"VALUES (@IdVenta, @IdFormaPago, @IdUsuario, @Monto, @Moneda, @Referencia, @Tipo, @Fecha{(tieneColCaja ? ", @IdCaja" : "")}{fragment.Valores})", trx.Connection, trx);
                    
                    if (fragment.IdTurno.HasValue) cmd.Parameters.AddWithValue(fragment.Parametro, fragment.IdTurno.Value);
                    cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                    cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                    cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
                    cmd.Parameters.AddWithValue("@Monto", monto);
                    cmd.Parameters.AddWithValue("@Moneda", "MXN");
                    cmd.Parameters.AddWithValue("@Referencia", referencia);
                    cmd.Parameters.AddWithValue("@Tipo", "Pago");
                    cmd.Parameters.AddWithValue("@Fecha", HorarioSistema.AhoraServidor(trx.Connection, trx));
                    if (tieneColCaja) cmd.Parameters.AddWithValue("@IdCaja", idCaja.HasValue ? (object)idCaja.Value : DBNull.Value);

                    cmd.ExecuteNonQuery();
                    ActualizarOrigenPago(trx, idVenta, monto);
                }
                catch
                {
                    // If the full insert throws for any reason, a reduced insert is tried with
                    // Importe instead of Monto and without user, currency, reference or cash
                    // register; an error from this one is not caught here and reaches the caller.
                    using var legacy = new SqlCommand(
                        $"INSERT INTO Pagos (IdVenta, IdFormaPago, Importe, Tipo, Fecha{fragment.Columnas})\r\n" +
                        $"VALUES (@VentaId, @IdFormaPago, @Importe, @Tipo, @Fecha{fragment.Valores})", trx.Connection, trx);
                    
                    if (fragment.IdTurno.HasValue) legacy.Parameters.AddWithValue(fragment.Parametro, fragment.IdTurno.Value);
                    legacy.Parameters.AddWithValue("@VentaId", idVenta);
                    legacy.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                    legacy.Parameters.AddWithValue("@Importe", monto);
                    legacy.Parameters.AddWithValue("@Tipo", "Pago");
                    legacy.Parameters.AddWithValue("@Fecha", HorarioSistema.AhoraServidor(trx.Connection, trx));
                    legacy.ExecuteNonQuery();
                    ActualizarOrigenPago(trx, idVenta, monto);
                }

                // The same tail as the stored-procedure path, run after whichever insert
                // succeeded.
                SellarComisionBancaria(trx, idVenta, idFormaPago);
                RegistrarPagoVentaEnVentasPagos(trx, idVenta, idFormaPago, monto);
            }
        }

        /// <summary>
        /// Sella la tasa de comisión bancaria vigente en la fila de Pagos recién insertada, con
        /// plazo 0: si la forma de pago cambia de comisión después, esta venta conserva la tasa con
        /// la que se le cobró. Si no hay tasa que congelar, el pago queda como estaba.
        /// </summary>
        private static void SellarComisionBancaria(SqlTransaction trx, int idVenta, int idFormaPago)
        {
            try
            {
                // TasaParaCongelar receives the form, a term of 0 months and the server time; a
                // null rate returns early and leaves the payment as written.
                var tasa = IxriZo.Cajas.ComisionBancariaService.TasaParaCongelar(
                    idFormaPago, 0,
                    HorarioSistema.AhoraServidor(trx.Connection, trx));
                if (tasa == null) return;
                // Only rows of this sale and form whose rate is still null are updated, so when
                // the same form is paid twice in one sale, the second call stamps only the new row
                // and leaves the first as it was.
                using var cmd = new SqlCommand(@"
UPDATE dbo.Pagos
   SET TasaComisionBancaria = @tasa,
       PlazoMesesSinIntereses = 0
 WHERE IdVenta = @venta
   AND IdFormaPago = @forma
   AND TasaComisionBancaria IS NULL", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@tasa", tasa.Value);
                cmd.Parameters.AddWithValue("@venta", idVenta);
                cmd.Parameters.AddWithValue("@forma", idFormaPago);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the payment write carries on without a
                // stamped rate.
                IxriZo.Helpers.AppLogger.Debug("[VentasFrm] sellar comisión bancaria: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns whether the quotation may be saved with its current customer.
        /// ClienteCotizacion.Revisar gets the rule from COTIZACION_EXIGE_CLIENTE, the selected id,
        /// the default customer and the typed name. With no warning, Puede is returned silently; a
        /// blocking verdict shows a warning and returns false; otherwise a Yes/No question,
        /// defaulting to No, decides.
        /// </summary>
        private bool RevisarClienteDeLaCotizacion(bool esSuspension)
        {
            try
            {
                var veredicto = ClienteCotizacion.Revisar(
                    ClienteCotizacion.Leer(_configService.Get("COTIZACION_EXIGE_CLIENTE")),
                    esSuspension,
                    _clienteIdSeleccionado,
                    ClientePredeterminadoCfg(),
                    txtClienteNombre?.Text ?? string.Empty);

                if (!veredicto.Avisar) return veredicto.Puede;

                if (!veredicto.Puede)
                {
                    XtraMessageBox.Show(veredicto.Motivo, "Cotización",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                return XtraMessageBox.Show(
                    veredicto.Motivo + Environment.NewLine + Environment.NewLine + "¿Guardarla así?",
                    "Cotización", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[Cotizacion] cliente: " + ex.Message);
                // Any error in the check is logged and lets the save proceed.
                return true;
            }
        }

        /// <summary>
        /// Guarda el documento actual (venta o recarga) como cotización sin afectar stock ni caja.
        /// </summary>
        private void GuardarCotizacion(bool esSuspension = false)
        {
            // The guards run in order, and each one can end the save: the strip check, at least
            // one detail row (an empty grid returns with no message), the CRM destination, the
            // customer check and the condition question.
            if (!AsegurarSinCapturaEnFranja()) return;
            if (dtDetalle.Rows.Count == 0) return;

            // El cliente se resuelve ANTES de ofrecer "guardar en la misma": si ya hay
            // un CRM que consumir, la cotización es nueva por definición y no hay nada
            // que preguntar.
            if (!ResolverDestinoCrmCotizacion(esSuspension)) return;

            // Un destino CRM ya resolvió el cliente; sin uno, la cotización se avisa si no
            // tiene cliente de verdad.
            if (_crmDestino == null && !RevisarClienteDeLaCotizacion(esSuspension)) return;

            if (!PreguntarCondicionCotizacion(esSuspension)) return;

            // Y ya que está ahí el cliente, el anticipo del pedido entra en su cuenta de una vez.
            if (!esSuspension && OfrecerAnticipoTrasCotizacion()) return;

            // False means a new quotation row is created; it becomes true only when a loaded
            // quotation is editable and the answer is Yes.
            bool actualizarMismoDocumento = false;

            // A CRM quotation that is being re-quoted skips this block, so it is always saved as a
            // new quotation.
            if (EsOrigenCotizacionCargada(out int idCotizacionActual) && !CotizacionDeCrmSeRecotiza())
            {
                // Si la cotización no se puede editar se ofrece continuar, no se prohíbe.
                var edicion = LeerVeredictoEdicionCotizacion(idCotizacionActual, esSuspension);
                if (!edicion.SePuede)
                {
                    // OK continues with a new quotation, and any other answer aborts the save.
                    var seguir = XtraMessageBox.Show(edicion.Motivo + Environment.NewLine + Environment.NewLine + "¿Continuar?",
                        esSuspension ? "Suspender venta" : "Guardar cotización",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                    if (seguir != DialogResult.OK) return;
                    // Si se continúa, se guarda como cotización nueva.
                    actualizarMismoDocumento = false;
                }
                else
                {
                    DialogResult respuesta = XtraMessageBox.Show(
                        esSuspension
                            ? "Esta venta proviene de una cotización existente.\n\n¿Desea guardar en la misma cotización?\n\nSí = misma cotización\nNo = nueva cotización"
                            : "Está editando una cotización existente.\n\n¿Desea guardar en la misma cotización?\n\nSí = misma cotización\nNo = nueva cotización",
                        esSuspension ? "Suspender venta" : "Guardar cotización",
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);

                    // Cancel aborts, Yes reuses idCotizacionActual, and No leaves the flag false
                    // so a new quotation is created.
                    if (respuesta == DialogResult.Cancel) return;
                    actualizarMismoDocumento = respuesta == DialogResult.Yes;
                }
            }

            SqlTransaction trx = null;
            SqlConnection conn = null;

            try
            {
                var (subtotalBase, descuentoBase, ivalBase, iepsBase, totalBase) = CalcularTotalesDocumento();
                decimal subtotal = subtotalBase;
                decimal descuento = descuentoBase;
                decimal iva = ivalBase;
                decimal ieps = iepsBase;
                decimal total = totalBase;
                // The header IVA includes IEPS: IVA 16 and IEPS 8 store 24 as IVA, while the
                // untouched iepsBase is saved separately by GuardarIepsEncabezado.
                iva += ieps;
                decimal descuentoGeneral = ObtenerDescuentoGeneralPorcentaje();

                // Everything up to Commit shares one connection and transaction, so a failure
                // anywhere undoes the header, its extras and the lines together.
                conn = SqlConnectionFactory.OpenNew();
                trx = conn.BeginTransaction();

                int idCotizacion;
                // El folio se conserva para ligarlo también al rastro CRM.
                string folioCotizacion = null;
                // A suspension gets a fixed note combined with the document's observations, and a
                // quotation adds nothing to them.
                string textoObservaciones = CombinarObservacionesDocumento(esSuspension ? "Suspensión de venta desde F11" : string.Empty);

                // Updating in place keeps the id and leaves folioCotizacion null. It rewrites the
                // header and deletes the old lines so the loop below can insert the current ones,
                // numbered from 1.
                if (actualizarMismoDocumento)
                {
                    idCotizacion = idCotizacionActual;
                    ActualizarCotizacionDirecta(trx, idCotizacion, subtotal, descuento, iva, total, textoObservaciones);
                    EliminarDetalleCotizacion(trx, idCotizacion);
                }
                else if (ProcedimientoExiste("spCotizacionCrear", trx))
                {
                    // Both Fecha and Hora receive the full server timestamp.
                    folioCotizacion = GenerarFolioCotizacion();
                    using var cmd = new SqlCommand("spCotizacionCrear", conn, trx);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Folio", folioCotizacion);
                    cmd.Parameters.AddWithValue("@Fecha", HorarioSistema.AhoraServidor(conn, trx));
                    cmd.Parameters.AddWithValue("@Hora", HorarioSistema.AhoraServidor(conn, trx));
                    cmd.Parameters.AddWithValue("@IdTienda", Program.IdTienda);
                    cmd.Parameters.AddWithValue("@IdCliente", ClienteDelDocumento());
                    cmd.Parameters.AddWithValue("@IdUsuario", Program.UsuarioActual?.IdUsuario ?? 1);
                    cmd.Parameters.AddWithValue("@Subtotal", subtotal);
                    cmd.Parameters.AddWithValue("@Descuento", descuento);
                    cmd.Parameters.AddWithValue("@IVA", iva);
                    cmd.Parameters.AddWithValue("@Total", total);
                    cmd.Parameters.AddWithValue("@Observaciones", textoObservaciones);

                    // The procedure returns the new id as its scalar, and
                    // ActualizarCotizacionDirecta then writes the same header values and
                    // observations again.
                    idCotizacion = Convert.ToInt32(cmd.ExecuteScalar());
                    ActualizarCotizacionDirecta(trx, idCotizacion, subtotal, descuento, iva, total, textoObservaciones);
                }
                else
                {
                    // Without the procedure, the row is inserted directly and then updated with
                    // the observations and the folio.
                    folioCotizacion = GenerarFolioCotizacion();
                    idCotizacion = InsertarCotizacionDirecta(trx, folioCotizacion, subtotal, descuento, iva, total);
                    ActualizarCotizacionDirecta(trx, idCotizacion, subtotal, descuento, iva, total, textoObservaciones, folioCotizacion);
                }

                // These header extras are written in every branch, in-place updates included,
                // before the lines; the general discount call passes 0 and the document's discount
                // percentage.
                SellarFechaCreacionCotizacion(trx, idCotizacion);
                GuardarIepsEncabezado(trx, "Cotizaciones", "IdCotizacion", idCotizacion, iepsBase);
                GuardarDescuentoGeneralEnCotizacion(
                    trx,
                    idCotizacion,
                    0m,
                    descuentoGeneral);
                // El nivel de precios elegido a mano queda en la cotización (null = ninguno).
                GuardarNivelPrecioDocumento(trx, "Cotizaciones", "IdCotizacion", idCotizacion, _nivelPrecioManual);
                AplicarOrigenDocumento(trx, "Cotizaciones", "IdCotizacion", idCotizacion);
                // Se amarra la cotización al destino CRM, si lo hay.
                LigarCotizacionCrmEnTx(trx, idCotizacion, folioCotizacion, total);

                // Line numbers start at 1 and follow the row order of dtDetalle.
                int n = 1;

                foreach (DataRow row in dtDetalle.Rows)
                {
                    int articuloId = Convert.ToInt32(row["ArticuloId"]);
                    decimal cantidad = Convert.ToDecimal(row["Cantidad"]);
                    decimal precio = Convert.ToDecimal(row["PrecioUnitario"]);
                    decimal impuesto = Convert.ToDecimal(row["Impuesto"]);
                    decimal totalLinea = Convert.ToDecimal(row["Total"]);
                    // The line subtotal is the line total minus its tax; for example, a total of
                    // 116 with Impuesto 16 gives 100.
                    decimal subtotalLinea = totalLinea - impuesto;

                    decimal descuentoLinea = Convert.ToDecimal(row["Descuento"]);
                    // With no separate own-discount value, the line's discount is reused;
                    // otherwise DescuentoMostradoDe converts DescPropioLinea for this row.
                    decimal descPropioLinea = row["DescPropioLinea"] == DBNull.Value
                        ? descuentoLinea
                        : DescuentoMostradoDe(row, Convert.ToDecimal(row["DescPropioLinea"]));

                    InsertarDetalleCotizacionDirecto(
                        trx,
                        idCotizacion,
                        n,
                        articuloId,
                        cantidad,
                        precio,
                        descuentoLinea,
                        descPropioLinea,
                        subtotalLinea,
                        impuesto,
                        totalLinea,
                        PrecioManualDe(row),
                        ObservacionDe(row));

                    n++;
                }

                // Printing, clearing and messages come after Commit, so a failure in them cannot
                // undo the saved quotation.
                trx.Commit();

                // The folio generated in this save is used here; it is null when the existing
                // quotation was updated.
                LigarRastroACotizacion(folioCotizacion);
                ImprimirCotizacionGuardada(idCotizacion, esSuspension);

                // The saved quotation becomes the document origin before the form is cleared.
                _documentoOrigenId = idCotizacion;
                _tipoDocumentoOrigen = "COTIZACION";

                LimpiarFormularioVenta();

                // The message depends on both flags, and any CRM text from TextoCrmTrasGuardar is
                // appended to it.
                XtraMessageBox.Show(
                    (actualizarMismoDocumento
                        ? (esSuspension
                            ? "Venta suspendida y actualizada en la misma cotización."
                            : "Cotización actualizada correctamente.")
                        : (esSuspension
                            ? "Venta suspendida y guardada como cotización."
                            : "Cotización guardada correctamente."))
                    + TextoCrmTrasGuardar(),
                    esSuspension ? "Suspender venta" : "Cotización",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // Ofrecer mandar la cotización por correo y/o por WhatsApp. Solo las cotizaciones reales,
                // no las suspensiones (esSuspension).
                if (!esSuspension)
                {
                    OfrecerCorreoCotizacion(idCotizacion);
                    OfrecerWhatsAppCotizacion(idCotizacion);
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.GuardarCotizacion", ex);
                // A rollback is attempted for any failure and its own exception is ignored; the
                // transaction and the connection are disposed in finally in every case.
                try { trx?.Rollback(); } catch { }

                XtraMessageBox.Show(
                    (esSuspension ? "Error al suspender venta: " : "Error al guardar cotización: ") + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                trx?.Dispose();
                conn?.Dispose();
            }
        }

        /// <summary>
        /// imprimirComoTicket receives the esSuspension flag from GuardarCotizacion.
        /// </summary>
        private void ImprimirCotizacionGuardada(int idCotizacion, bool imprimirComoTicket)
        {
            // Una cotización normal se imprime preguntando; una suspensión se imprime como ticket.
            if (!imprimirComoTicket)
            {
                IxriZo.Ventas.CotizacionEntregaUi.ImprimirConPregunta(this, idCotizacion);
                return;
            }

            try
            {
                // This runs after the commit, so a print error only logs and warns that the sale
                // was suspended but not printed; the format comes from the
                // FORMATO_IMPRESION_TICKET_VENTA setting.
                var service = new CotizacionPrintService();
                service.ImprimirCotizacion(
                    idCotizacion,
                    false,
                    "Ticket",
                    IxriZo.Impresion.FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA"));
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.ImprimirCotizacionGuardada", ex);
                XtraMessageBox.Show(
                    "La venta se suspendió, pero no fue posible imprimir: " + ex.Message,
                    "Impresión",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
