/*
 * Turns one sales ticket into an invoice and hands it to stamping; this part of the form also
 * handles choosing the customer. btnFacturar_Click drives the flow. It validates, checks whether
 * the ticket sits in a global invoice or already has a live invoice, and asks for confirmation. It
 * then saves customer edits, settles who owes any pending balance, and may pull the ticket out of
 * the global invoice. Last, it either rewrites a pending invoice (ActualizarDatosFacturaPendiente)
 * or creates a new one (GuardarFactura), then calls TimbrarFacturaAsync. The methods share form
 * state: _ventaIdSeleccionada, _clienteIdSeleccionado, _clienteIdVenta, _deudorElegido and
 * _ticketEnGlobal. Each save is one SqlTransaction that also records the chosen debtor, and it
 * writes only the dbo.Facturas columns that exist.
 */
using System.Data;
using Dapper;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Fiscal;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Recargas;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    public partial class FrmFacturarTicket : XtraForm
    {
        /// <summary>
        /// Builds a modal customer search dialog in code. A double-click or Enter on a grid row
        /// stores that IdCliente in _clienteIdSeleccionado, reloads the customer fields through
        /// CargarDatosCliente, and closes the dialog.
        /// </summary>
        private void btnBuscarCliente_Click(object sender, EventArgs e)
        {
            var frm = new XtraForm { Text = "Buscar Cliente", Size = new Size(860, 480), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
            var txtQ = new TextEdit { Location = new Point(70, 12), Width = 480 };
            var lbl = new LabelControl { Text = "Buscar:", Location = new Point(12, 15) };
            var btnFind = new DevExpress.XtraEditors.SimpleButton { Text = "Buscar", Location = new Point(560, 10), Width = 90 };
            var grid = new System.Windows.Forms.DataGridView { Location = new Point(12, 45), Size = new Size(820, 380), ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            frm.Controls.AddRange(new Control[] { lbl, txtQ, btnFind, grid });

            // With an empty search box this lists the first 200 active customers by name.
            // Otherwise it keeps only rows whose Nombre, RazonSocial or RFC contains the text; for
            // example "ABC" is sent as "%ABC%". Rows with a NULL Activo count as active. A query
            // error is shown to the user and leaves the grid as it was.
            Action load = () =>
            {
                try
                {
                    using var cn = SqlConnectionFactory.OpenNew();
                    var q = txtQ.Text?.Trim() ?? string.Empty;
                    string sql = string.IsNullOrWhiteSpace(q)
                        ? "SELECT TOP 200 IdCliente, Nombre, RazonSocial, RFC, CodigoPostal, Correo FROM Clientes WHERE (Activo=1 OR Activo IS NULL) ORDER BY Nombre"
                        : "SELECT TOP 200 IdCliente, Nombre, RazonSocial, RFC, CodigoPostal, Correo FROM Clientes WHERE (Activo=1 OR Activo IS NULL) AND (Nombre LIKE @q OR RazonSocial LIKE @q OR RFC LIKE @q) ORDER BY Nombre";
                    var da = new SqlDataAdapter(sql, cn);
                    // The parameter is added only for the filtered query, because the unfiltered
                    // SQL has no @q placeholder.
                    if (!string.IsNullOrWhiteSpace(q)) da.SelectCommand.Parameters.AddWithValue("@q", "%" + q + "%");
                    var dt = new DataTable(); da.Fill(dt);
                    grid.AutoGenerateColumns = true;
                    grid.DataSource = dt;
                    // The column is hidden but stays in each row, so the double-click and Enter
                    // handlers can still read IdCliente from the cells.
                    if (grid.Columns.Contains("IdCliente")) grid.Columns["IdCliente"].Visible = false; // Ocultar ID
                }
                catch (Exception ex)
                {
                    Diagnostico.ErroresUi.Mostrar(this, "FrmFacturarTicket.btnBuscarCliente", "No se pudo cargar la lista de clientes. Revise la conexión y vuelva a intentar.", ex);
                }
            };
            // The Buscar button and Enter in the search box both rerun the same query.
            // SuppressKeyPress keeps the Enter key from also reaching the text box.
            btnFind.Click += (s, ev) => load();
            txtQ.KeyDown += (s, ev) => { if (ev.KeyCode == Keys.Enter) { ev.SuppressKeyPress = true; load(); } };
            // A double-click with no current row does nothing and leaves the dialog open.
            grid.DoubleClick += (s, ev) => 
            {
                if (grid.CurrentRow != null)
                {
                    int id = Convert.ToInt32(grid.CurrentRow.Cells["IdCliente"].Value);
                    _clienteIdSeleccionado = id;
                    CargarDatosCliente();
                    frm.Close();
                }
            };

            // Enter in the grid is marked handled so the grid does not move to the next row first.
            // Unlike a double-click, Enter closes the dialog even when no row is current, and the
            // selected customer is then left unchanged.
            grid.KeyDown += (s, ev) =>
            {
                if (ev.KeyCode == Keys.Enter)
                {
                    ev.SuppressKeyPress = true;
                    ev.Handled = true;
                    if (grid.CurrentRow != null)
                    {
                        int id = Convert.ToInt32(grid.CurrentRow.Cells["IdCliente"].Value);
                        _clienteIdSeleccionado = id;
                        CargarDatosCliente();
                    }
                    frm.Close();
                }
            };
            // The list is filled once before the dialog opens, so it starts with the unfiltered
            // top 200.
            load();
            frm.ShowDialog(this);
        }

        /// <summary>
        /// Runs the quick-add customer dialog. Only an OK result with a positive ClienteId replaces
        /// the selected customer and reloads its data; a cancel leaves the current selection
        /// untouched.
        /// </summary>
        private void btnAltaRapidaCliente_Click(object sender, EventArgs e)
        {
            using var frm = new Clientes.AltaRapidaClienteFrm();
            if (frm.ShowDialog(this) != DialogResult.OK || frm.ClienteId <= 0)
                return;

            _clienteIdSeleccionado = frm.ClienteId;
            CargarDatosCliente();
        }

        private async void btnFacturar_Click(object? sender, EventArgs e)
        {
            // While _operacionFacturaEnCurso is set the click returns at once, so a second click
            // during an operation starts nothing.
            if (_operacionFacturaEnCurso)
                return;

            if (!ValidarDatos())
                return;

            // El ticket ya está cerrado en una factura global. Lo primero es decidir con
            // la MISMA regla de «Generar factura», antes de confirmar.
            TicketEnGlobalService.Situacion glob = null;
            // planGlobal stays null unless the ticket is found in a global invoice and its plan
            // allows continuing. Later steps use planGlobal != null to pick the global path.
            IxriZo.Core.Fiscal.TicketEnGlobal.Plan planGlobal = null;
            // _ticketEnGlobal only marks that the ticket was seen in a global invoice. The current
            // state is read again here. If that read fails, the handler stops before any
            // confirmation or write.
            if (_ticketEnGlobal != null)
            {
                try { glob = TicketEnGlobalService.Leer(_ventaIdSeleccionada.Value); }
                catch (Exception ex)
                {
                    Diagnostico.ErroresUi.Mostrar(this, "FrmFacturarTicket.TicketEnGlobal",
                        "No se pudo revisar la factura global de este ticket. No se facturó nada.", ex);
                    return;
                }

                // If Leer returns null, the ticket is no longer in a global invoice and the flow
                // goes on as for a normal ticket.
                if (glob != null)
                {
                    planGlobal = TicketEnGlobalUi.Plan(glob);
                    // Only the Reexpedir and NotaCredito actions let invoicing go on. Any other
                    // action just shows the plan's message and stops.
                    if (planGlobal.Accion != IxriZo.Core.Fiscal.TicketEnGlobal.Accion.Reexpedir
                        && planGlobal.Accion != IxriZo.Core.Fiscal.TicketEnGlobal.Accion.NotaCredito)
                    {
                        XtraMessageBox.Show(planGlobal.Mensaje, "Ticket en una factura global",
                                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
            }

            // Antes de tocar nada: ¿el ticket ya tiene CUALQUIER factura viva?
            var facturaExistente = ObtenerFacturaDelTicket(_ventaIdSeleccionada.Value);
            // On the non-global path, an existing invoice that is stamped or being cancelled
            // blocks a new one, and its Motivo text explains why. When glob is set this check is
            // skipped, because the global plan governs instead.
            if (glob == null && facturaExistente != null
                && (facturaExistente.Timbrada || facturaExistente.CancelacionEnProceso))
            {
                XtraMessageBox.Show(facturaExistente.Motivo,
                                    "Ya facturado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A retry happens only outside the global path, when a live invoice exists that is not
            // stamped. Stamped or cancelling invoices already returned above, so this is the
            // pending case, and it reuses that invoice's IdFactura and folio.
            bool reintentoPendiente = glob == null && facturaExistente != null
                && !facturaExistente.Timbrada;

            // The text, title and icon follow the same three cases. The global case shows the plan
            // text plus a customer summary, the retry case explains that the folio is reused, and
            // the plain case asks for a normal confirmation. Totals use the N2 format, e.g. 1234.5
            // shows as 1,234.50 under a culture with comma grouping.
            var confirm = XtraMessageBox.Show(
                planGlobal != null
                    ? IxriZo.Core.Fiscal.TicketEnGlobal.Texto(planGlobal)
                      + $"\n\nFactura del cliente:\n" +
                        $"Folio:    {txtFolio.Text}\nCliente:  {txtClienteNombre.Text}\nRFC:      {txtRFC.Text}\n" +
                        $"Total:    ${_total:N2}\n\n" + "¿Continuar?"
                : (reintentoPendiente
                    ? $"Este ticket tiene una factura PENDIENTE de timbrar.\n\n" +
                      $"Factura  {facturaExistente.Documento}\n" +
                      $"Cliente:  {txtClienteNombre.Text}\nRFC:      {txtRFC.Text}\n" +
                      $"Total:    ${_total:N2}\n\n" +
                      "Se reintentará el timbrado REUSANDO el mismo folio (no se genera uno nuevo),\n" +
                      "con los datos actuales del cliente y del CFDI.\n" +
                      "¿Continuar?"
                    : $"¿Generar factura para el ticket?\n\n" +
                      $"Folio:    {txtFolio.Text}\n" +
                      $"Cliente:  {txtClienteNombre.Text}\n" +
                      $"RFC:      {txtRFC.Text}\n" +
                      $"Total:    ${_total:N2}"),
                planGlobal != null ? "Facturar un ticket que está en una factura global"
                : (reintentoPendiente ? "Reintentar timbrado" : "Confirmar Facturación"),
                MessageBoxButtons.YesNo,
                planGlobal != null ? MessageBoxIcon.Warning
                : (reintentoPendiente ? MessageBoxIcon.Question : MessageBoxIcon.Question));

            if (confirm != DialogResult.Yes)
                return;

            // Customer edits are saved only after the Yes answer. If saving fails, nothing in the
            // global or invoice tables has been touched yet.
            if (!GuardarEdicionCliente())
                return;

            // The debtor question runs before any invoice write, so _deudorElegido is already set
            // when the save transaction calls AplicarDeudorDeLaFactura.
            if (!PreguntarDeudorSiHaceFalta())
                return;

            // Se confirmó: ahora sí se saca el ticket de la global.
            if (glob != null && planGlobal != null)
            {
                // Pulling the ticket out of the global happens only after every confirmation. The
                // busy state is cleared in finally even if the call throws, and a false result
                // ends the click there. Clearing _ticketEnGlobal afterwards means the form no
                // longer treats this ticket as part of a global invoice.
                CambiarEstadoOperacion(true, "Sacando el ticket de la factura global...");
                bool sacado;
                try
                {
                    sacado = await TicketEnGlobalUi.SacarDeLaGlobalAsync(this, glob, planGlobal);
                }
                finally
                {
                    CambiarEstadoOperacion(false);
                }
                if (!sacado)
                    return;
                _ticketEnGlobal = null;
            }

            // Reintento sin cambios: NO fuerza nada sobre un intento ambiguo.
            bool reintentarSinCorrecciones = false;

            // For a retry, a non-null reason from MotivoBloqueoPorIntentoAmbiguo means the earlier
            // stamping attempt has an unclear outcome. In that case the retry must resend the
            // invoice exactly as stored.
            if (reintentoPendiente)
            {
                string motivoIntento = CfdiService.MotivoBloqueoPorIntentoAmbiguo(facturaExistente.IdFactura, string.Empty);
                if (motivoIntento != null)
                {
                    // Se avisa ANTES de mover un solo dato: si el cajero dice que no, la
                    // corrección que acaba de capturar tiene que quedar intacta.
                    var continuarSinCambios = XtraMessageBox.Show(
                        motivoIntento + "\n\n" +
                        "Se reintentará TAL CUAL: las correcciones de esta pantalla NO se aplican. ¿Continuar?",
                        "Reintento sin cambios", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                    if (continuarSinCambios != DialogResult.Yes)
                        return;

                    // This flag skips ActualizarDatosFacturaPendiente below, so the stored invoice
                    // is stamped unchanged.
                    reintentarSinCorrecciones = true;
                }
            }

            try
            {
                // Shows a busy message that matches the case; the finally block at the end always
                // clears it.
                CambiarEstadoOperacion(true, reintentoPendiente
                    ? "Reintentando timbrado..."
                    : "Generando factura...");

                // Si hay factura pendiente, REINTENTAR el timbrado REUSANDO el mismo folio.
                // NO se genera uno nuevo (eso quemaba el consecutivo y dejaba huecos).
                int idFactura;
                // A retry keeps the existing IdFactura and only rewrites its editable fields,
                // unless the unchanged retry was chosen. A new invoice goes through
                // GuardarFactura, which takes the next folio inside its transaction.
                if (reintentoPendiente)
                {
                    if (!reintentarSinCorrecciones)
                        ActualizarDatosFacturaPendiente(facturaExistente.IdFactura);
                    idFactura = facturaExistente.IdFactura;
                }
                else
                {
                    idFactura = GuardarFactura();
                }

                // The ticket list is refreshed only when stamping reports success. A failed stamp
                // leaves the invoice pending, and a later click retries it through the
                // reintentoPendiente path.
                bool timbrado = await TimbrarFacturaAsync(idFactura);
                if (timbrado)
                    BuscarTickets();
            }
            catch (System.InvalidOperationException ioex)
            {
                // Bloqueo de negocio (p. ej. trae otros artículos). No es un fallo del sistema,
                // así que se maneja sin «Ver detalle técnico».
                AppLogger.Warn($"[FacturarTicket] {ioex.Message}");
                // InvalidOperationException carries the business blocks thrown by GuardarFactura,
                // such as already invoiced, untaxed lines or the recharge rules. By then its
                // transaction has been rolled back, so the message is shown as a plain warning.
                lblMensaje.Text = "No se generó la factura.";
                XtraMessageBox.Show(this,
                    ioex.Message + "\n\nNo se generó la factura.",
                    "No se pudo facturar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Any other failure goes to the diagnostics dialog with the sale and customer ids.
                // The entered data stays on screen so the user can press Facturar again.
                lblMensaje.Text = "No se generó la factura.";
                Diagnostico.ErroresUi.Mostrar(this, "FrmFacturarTicket.btnFacturar_Click",
                    "No se pudo generar la factura de este ticket y no se timbró nada ante el SAT. " +
                    "Los datos siguen capturados en pantalla: puede volver a presionar «Facturar».",
                    ex, $"IdVenta={_ventaIdSeleccionada}; IdCliente={_clienteIdSeleccionado}");
            }
            finally
            {
                // Runs on every path out of the try, including the early business-block warning,
                // so the form never stays in the busy state.
                CambiarEstadoOperacion(false);
            }
        }

        // Factura que ya existe sobre este ticket: folio + UUID, si está
        // vigente o en cancelación, O PENDIENTE de timbrar. Permite detectar duplicados.
        private FacturaTicketInfo ObtenerFacturaDelTicket(int idVenta)
        {
            // Takes the first invoice that VentaFacturadaService reports as Vigente and not
            // partial, so partial invoices never count as the ticket's invoice. Motivo is built
            // from a FacturaViva verdict with that invoice's document, UUID and cancellation flag.
            try
            {
                var r = VentaFacturadaService.Evaluar(idVenta);
                var f = r.Facturas.FirstOrDefault(x => x.Vigente && !x.EsParcial);
                if (f == null)
                    return null;

                return new FacturaTicketInfo
                {
                    IdFactura = f.IdFactura,
                    Documento = f.Documento,
                    UUID = f.Uuid,
                    CancelacionEnProceso = f.CancelacionEnProceso,
                    Motivo = IxriZo.Core.Fiscal.VentaFacturada.Describir(
                        new IxriZo.Core.Fiscal.VeredictoFacturado(true, IxriZo.Core.Fiscal.RazonFacturado.FacturaViva, f.IdFactura),
                        f.Documento, f.Uuid, f.CancelacionEnProceso)
                };
            }
            catch (Exception ex)
            {
                // A read error is logged at debug level and treated as no invoice. The click
                // handler then takes the new-invoice path, where GuardarFactura repeats the
                // already-invoiced check under the ticket lock.
                AppLogger.Debug($"[FacturarTicket.ObtenerFacturaDelTicket] {ex.Message}");
            }
            return null;
        }

        // ¿De quién es la factura que ya existe?
        private static int? ClienteDeLaFactura(int idFactura)
        {
            // Returns the IdCliente stored on the invoice. It returns null when the row is
            // missing, the column is NULL, or the query throws; the error is only logged at debug
            // level.
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand("SELECT IdCliente FROM dbo.Facturas WHERE IdFactura = @Id", cn);
                cmd.Parameters.AddWithValue("@Id", idFactura);
                var v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value
                    ? (int?)null
                    : Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FacturarTicket.ClienteDeLaFactura] {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Rewrites a pending invoice with the current customer and CFDI choices before stamping is
        /// retried. Codes come from the start of the combo text: "G03 - Gastos en general" gives
        /// "G03", and "01 - Efectivo" gives "01". Shorter text is used as is, trimmed. The method
        /// defaults to PUE when the combo text is shorter than three characters.
        /// </summary>
        private void ActualizarDatosFacturaPendiente(int idFactura)
        {
            // Extraer clave SAT real de los displays (el ComboBoxEdit muestra "CODIGO - DESCRIPCION")
            string usoCfdi = cmbUsoCFDI.Text.Length >= 3 ? cmbUsoCFDI.Text[..3] : cmbUsoCFDI.Text.Trim();
            string formaPago = cmbFormaPago.Text.Length >= 2 ? cmbFormaPago.Text[..2] : cmbFormaPago.Text.Trim();
            // El método SÍ puede cambiar en el reintento: se lee el del combo.
            string metodoPago = cmbMetodoPago.Text.Length >= 3 ? cmbMetodoPago.Text[..3].ToUpperInvariant() : "PUE";
            // PPD always forces FormaPago 99, whatever was picked in the combo.
            if (metodoPago == "PPD") formaPago = "99";

            // The method-against-balance check, the UPDATE and the debtor assignment share one
            // transaction. Any failure rolls all of them back, so the pending invoice keeps its
            // earlier values.
            using var cn = SqlConnectionFactory.OpenNew();
            using var trx = cn.BeginTransaction();
            try
            {
                // El mismo candado «un ticket, un método» que al facturar.
                if (_ventaIdSeleccionada.HasValue)
                    RevisarMetodoContraSaldoEnTx(cn, trx, _ventaIdSeleccionada.Value, metodoPago);

                // The SET list holds only columns that exist in dbo.Facturas, so a table without,
                // say, MetodoPago still gets the other fields. If none exist, no UPDATE runs, but
                // the debtor is still applied and committed.
                var colsFact = ObtenerColumnasTabla("Facturas", trx);
                var setParts = new List<string>();
                if (colsFact.Contains("IdCliente")) setParts.Add("IdCliente = @IdCliente");
                if (colsFact.Contains("UsoCFDI")) setParts.Add("UsoCFDI = @UsoCFDI");
                if (colsFact.Contains("FormaPago")) setParts.Add("FormaPago = @FormaPago");
                if (colsFact.Contains("MetodoPago")) setParts.Add("MetodoPago = @MetodoPago");
                // Se deja Pendiente para que se pueda volver a intentar.
                if (colsFact.Contains("EstatusSAT")) setParts.Add("EstatusSAT = 'Pendiente'");

                if (setParts.Count > 0)
                {
                    using var cmd = new SqlCommand(
                        $"UPDATE dbo.Facturas SET {string.Join(", ", setParts)} WHERE IdFactura = @Id", cn, trx);
                    // With no customer selected, the invoice is written with IdCliente 1.
                    cmd.Parameters.AddWithValue("@IdCliente", _clienteIdSeleccionado ?? 1);
                    cmd.Parameters.AddWithValue("@UsoCFDI", usoCfdi);
                    cmd.Parameters.AddWithValue("@FormaPago", formaPago);
                    cmd.Parameters.AddWithValue("@MetodoPago", metodoPago);
                    cmd.Parameters.AddWithValue("@Id", idFactura);
                    cmd.ExecuteNonQuery();
                }
                // Mismo criterio que al crear, en la misma transacción que el resto.
                AplicarDeudorDeLaFactura(idFactura, trx);
                trx.Commit();
            }
            catch
            {
                // A failed rollback is ignored so that the original exception is the one rethrown
                // to the click handler.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        // El deudor solo se decide cuando el cliente de la factura no es el cliente con
        // el que se emitió el ticket y el ticket tiene deuda: ahí la obligación cambia de
        // manos (cesión de deuda) y el cajero dice quién queda como deudor.
        //
        // Devuelve false SOLO si el cajero cierra sin contestar: no se factura sin respuesta.
        private bool PreguntarDeudorSiHaceFalta()
        {
            // Clearing _deudorElegido first keeps an answer from an earlier click from carrying
            // over to this invoice. The dialog appears only when all three ids are known, the
            // invoice customer differs from the ticket's, and the ticket's debt is positive.
            // Example: a ticket issued to customer 7 with 150.00 owed and invoiced to customer 9
            // opens the dialog; closing it without an answer returns false and stops invoicing.
            _deudorElegido = null;

            if (!_ventaIdSeleccionada.HasValue || !_clienteIdSeleccionado.HasValue || !_clienteIdVenta.HasValue)
                return true;

            if (_clienteIdSeleccionado.Value == _clienteIdVenta.Value)
                return true;

            decimal deuda;
            try
            {
                // Only the debt amount is used; the second tuple value is discarded. No
                // transaction is passed because this is a read before any write.
                using var cn = SqlConnectionFactory.OpenNew();
                (deuda, _) = Cobranza.CesionFacturaService.LeerDeudaDelDocumento(_ventaIdSeleccionada.Value, cn, null);
            }
            catch (Exception ex)
            {
                // If the debt cannot be read, invoicing goes on without a debtor choice; the
                // failure is only logged as a warning.
                AppLogger.Warn($"[FrmFacturarTicket] No se pudo leer la deuda del ticket {_ventaIdSeleccionada}: {ex.Message}");
                return true;
            }

            if (deuda <= 0m)
                return true;

            _deudorElegido = Cobranza.FrmDeudorFactura.Preguntar(this,
                txtFolio.Text, ObtenerNombreDeCliente(_clienteIdVenta.Value), ObtenerNombreDeCliente(_clienteIdSeleccionado.Value), deuda);

            return _deudorElegido != null;
        }

        // Se llama DENTRO de la transacción que creó/actualizó la factura, ANTES del
        // Commit: la cesión y la factura son un solo hecho y se revierten juntas.
        private void AplicarDeudorDeLaFactura(int idFactura, SqlTransaction trx)
        {
            // Does nothing for a non-positive id or when no debtor was chosen. The user id passed
            // may be null when no user is signed in.
            if (idFactura <= 0 || _deudorElegido == null) return;

            Cobranza.CesionFacturaService.Aplicar(idFactura, _deudorElegido.Value,
                Program.UsuarioActual?.IdUsuario, trx);
        }

        /// <summary>
        /// Returns an empty string for a missing customer, a NULL name (through ISNULL) or any
        /// error. The debtor dialog then shows a blank name instead of failing.
        /// </summary>
        private static string ObtenerNombreDeCliente(int idCliente)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand("SELECT TOP 1 ISNULL(Nombre,'') FROM dbo.Clientes WHERE IdCliente = @id", cn);
                cmd.Parameters.AddWithValue("@id", idCliente);
                return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Creates a new invoice for the selected ticket and returns its IdFactura. Everything from
        /// the ticket lock to the debtor assignment runs in one transaction, in this order: lock,
        /// blocking checks, folio, invoice row, origin, notes, link row, detail, totals, debtor.
        /// </summary>
        private int GuardarFactura()
        {
            // Generar nueva factura (solo llega aquí si no hay factura pendiente)
            string serieFactura = IxriZo.Servicios.FolioService.ResolverSerieTienda(Program.IdTienda);
            // Extraer clave SAT real de los displays (el ComboBoxEdit muestra "CODIGO - DESCRIPCION")
            string usoCfdi = cmbUsoCFDI.Text.Substring(0, 3);
            // Substring needs at least three and two characters. Shorter combo text throws before
            // any connection is opened, and the click handler reports it as a general error.
            string formaPago = cmbFormaPago.Text.Substring(0, 2);
            // As in the pending update, PPD below forces FormaPago to 99, and short method text
            // falls back to PUE.
            string metodoPago = cmbMetodoPago.Text.Length >= 3 ? cmbMetodoPago.Text[..3].ToUpperInvariant() : "PUE";
            string lugarExpedicion = ObtenerLugarExpedicionPredeterminado();

            if (metodoPago == "PPD")
                formaPago = "99";

            using var cn = SqlConnectionFactory.OpenNew();
            var trx = cn.BeginTransaction();
            try
            {
                // Candado antes de validar: dos facturaciones del mismo ticket no
                // llegan a ver ambas que no hay factura.
                FacturaParcialService.TomarCandadoTicket(cn, trx, _ventaIdSeleccionada.Value);

                // Revisar DENTRO del candado. Si este ticket trae una partida sin
                // impuestos no se factura.
                string motivoTicketNoFacturable;
                // A false result carries the reason the ticket cannot be invoiced. It is thrown as
                // InvalidOperationException, so the catch below rolls back first and the click
                // handler shows it as a business warning.
                if (!BloquearSiTicketYaFacturado(_ventaIdSeleccionada.Value, trx, out motivoTicketNoFacturable))
                    throw new InvalidOperationException(motivoTicketNoFacturable);

                // Any ticket returned here has a line without taxes. A single entry blocks the
                // whole invoice, and its reason text comes from TicketSinImpuestos.
                var noFacturables = TicketSinImpuestosService.TicketsSinImpuestos(cn, trx, new[] { _ventaIdSeleccionada.Value });
                if (noFacturables.Count > 0)
                    throw new InvalidOperationException(
                        Core.Fiscal.TicketSinImpuestos.MotivoNoSeFactura(noFacturables.Values.ToList()));

                // Candado «un ticket, un método»: impide PUE sobre un saldo que sigue vivo.
                RevisarMetodoContraSaldoEnTx(cn, trx, _ventaIdSeleccionada.Value, metodoPago);

                // Si el ticket trae recargas, se decide si se puede facturar.
                {
                    // Recharge rules apply only when the ticket has a recharge entry. Decidir gets
                    // 1 for PPD and 0 otherwise, and a negative decision aborts with its Motivo.
                    var porVenta = FacturaRecargaService.Leer(cn, trx, new[] { _ventaIdSeleccionada.Value });
                    if (porVenta.TryGetValue(_ventaIdSeleccionada.Value, out FacturaRecargaService.Montos rec))
                    {
                        var d = FacturaRecargaService.Decidir(_ventaIdSeleccionada.Value, rec,
                            metodoPago == "PPD" ? 1m : 0m);
                        if (!d.SeFactura)
                            throw new InvalidOperationException(d.Motivo);
                    }
                }

                // Folio DENTRO de la misma transacción: si el Insert de la Factura falla
                // después, el folio no queda quemado.
                int siguienteFolio = new IxriZo.Servicios.FolioService()
                    .GenerarFolioFacturaSerieEnTx(cn, trx, serieFactura, false);

                // The stored procedure is preferred when dbo.spFacturaCrear exists; otherwise the
                // row is built column by column in CrearFacturaDirecta.
                int idFactura;
                // Intentar usar el SP si existe; de lo contrario, usar INSERT directo robusto
                if (ProcedimientoExiste("spFacturaCrear", trx))
                {
                    // The savepoint lets a unique-key collision from the procedure be undone back
                    // to this point. The lock, the folio and the checks done earlier in the same
                    // transaction are kept.
                    using (var saveSp = new SqlCommand("SAVE TRANSACTION SpFacturaCrearSave", cn, trx))
                        saveSp.ExecuteNonQuery();
                    try
                    {
                        // The procedure gets the same values the direct insert would use and
                        // returns the new id as a scalar. Currency is fixed to MXN with exchange
                        // rate 1, and the date comes from HorarioSistema.Ahora().
                        using var cmd = new SqlCommand("spFacturaCrear", cn, trx);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Serie", serieFactura);
                        cmd.Parameters.AddWithValue("@Folio", siguienteFolio);
                        cmd.Parameters.AddWithValue("@Fecha", IxriZo.Configuracion.HorarioSistema.Ahora());
                        cmd.Parameters.AddWithValue("@IdCliente", _clienteIdSeleccionado ?? 1);
                        cmd.Parameters.AddWithValue("@IdVenta", _ventaIdSeleccionada);
                        cmd.Parameters.AddWithValue("@Subtotal", _subtotal);
                        cmd.Parameters.AddWithValue("@IVA", _iva);
                        cmd.Parameters.AddWithValue("@Total", _total);
                        cmd.Parameters.AddWithValue("@FormaPago", formaPago);
                        cmd.Parameters.AddWithValue("@MetodoPago", metodoPago);
                        cmd.Parameters.AddWithValue("@UsoCFDI", usoCfdi);
                        cmd.Parameters.AddWithValue("@LugarExpedicion", lugarExpedicion);
                        cmd.Parameters.AddWithValue("@Moneda", "MXN");
                        cmd.Parameters.AddWithValue("@TipoCambio", 1);
                        idFactura = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                    catch (SqlException ex) when (EsErrorUniquePorNullEnFacturas(ex))
                    {
                        // El SP chocó con un unique sobre valores NULL: se regresa al punto
                        // guardado y se inserta de forma directa.
                        using (var rbSp = new SqlCommand("ROLLBACK TRANSACTION SpFacturaCrearSave", cn, trx))
                            rbSp.ExecuteNonQuery();
                        // The fallback reuses siguienteFolio, so the collision does not use up a
                        // second folio.
                        idFactura = CrearFacturaDirecta(trx, siguienteFolio, _clienteIdSeleccionado ?? 1, _ventaIdSeleccionada.Value,
                            _subtotal, _iva, _total, formaPago, metodoPago, usoCfdi, lugarExpedicion, serieFactura);
                    }
                }
                else
                {
                    idFactura = CrearFacturaDirecta(trx, siguienteFolio, _clienteIdSeleccionado ?? 1, _ventaIdSeleccionada.Value,
                        _subtotal, _iva, _total, formaPago, metodoPago, usoCfdi, lugarExpedicion, serieFactura);
                }

                // Link table
                // Origen EXPLICITO de la factura.
                AplicarOrigenFactura(idFactura, _ventaIdSeleccionada.Value, trx);

                // Observaciones por documento: sólo se guardan si la tabla tiene una
                // columna para eso.
                AplicarObservacionesFactura(idFactura, trx);

                // The FacturasVentas row links the invoice to the sale inside the same
                // transaction, so a later failure removes the link together with the invoice.
                using var cmdLink = new SqlCommand("INSERT INTO FacturasVentas (IdFactura, IdVenta) VALUES (@IdFactura, @IdVenta)", cn, trx);
                cmdLink.Parameters.AddWithValue("@IdFactura", idFactura);
                cmdLink.Parameters.AddWithValue("@IdVenta", _ventaIdSeleccionada);
                cmdLink.ExecuteNonQuery();

                // Detalle de la factura a partir de la venta.
                FacturacionMultipleFrm.InsertarDetalleFacturaDesdeVenta(trx, idFactura, _ventaIdSeleccionada.Value);
                // El importe del detalle se redondea a 2 decimales y en tickets grandes el
                // total difiere; se recalcula el total de la factura a partir de su propio
                // detalle.
                FacturacionMultipleFrm.RecalcularTotalesFacturaDesdeDetalle(trx, idFactura);
                // Deudor elegido, en la misma transacción que la factura.
                AplicarDeudorDeLaFactura(idFactura, trx);
                // The id is returned only after the commit, so the caller never stamps an invoice
                // that was not saved.
                trx.Commit();
                return idFactura;
            }
            catch
            {
                // Any failure, including the business blocks above, undoes the folio, the invoice
                // rows and the debtor assignment before the exception is rethrown.
                trx.Rollback();
                throw;
            }
        }
        // Observaciones del documento: se guardan SOLO si la tabla Facturas trae una
        // columna dedicada.
        private void AplicarObservacionesFactura(int idFactura, SqlTransaction trx)
        {
            // If Facturas has none of the known note columns, the notes are simply not stored.
            // Otherwise the text is trimmed, and a null value is written as an empty string.
            string col = ObtenerColumnaObservacionesFactura(trx);
            if (string.IsNullOrWhiteSpace(col))
                return;

            using var cmd = new SqlCommand(
                $"UPDATE Facturas SET [{col}] = @Observaciones WHERE IdFactura = @IdFactura", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@Observaciones", (_observacionesDocumento ?? string.Empty).Trim());
            cmd.Parameters.AddWithValue("@IdFactura", idFactura);
            cmd.ExecuteNonQuery();
        }

        private static string ObtenerColumnaObservacionesFactura(SqlTransaction trx)
        {
            // The first existing name in this order wins. For example, a table with both
            // Comentario and Notas stores the notes in Comentario.
            foreach (string c in new[] { "Observaciones", "Comentario", "Comentarios", "Notas", "Nota" })
            {
                if (ColumnaExiste("Facturas", c, trx))
                    return c;
            }
            return null;
        }

        /// <summary>
        /// Builds an INSERT from only the Facturas columns that exist, matched without regard to
        /// case; add silently drops values whose column is missing. The series defaults to "A" when
        /// the caller gives none.
        /// </summary>
        private static int CrearFacturaDirecta(SqlTransaction trx, int folio, int idCliente, int idVenta, decimal subtotal, decimal iva, decimal total, string formaPago, string metodoPago, string usoCfdi, string lugarExpedicion, string serie = "A")
        {
            var columnas = ObtenerColumnasTabla("Facturas", trx);
            var valores = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            void add(string col, object val) { if (columnas.Contains(col)) valores[col] = val; }

            add("Serie", serie);
            add("Folio", folio);
            add("Fecha", IxriZo.Configuracion.HorarioSistema.Ahora());
            add("IdCliente", idCliente);
            add("IdVenta", idVenta);
            // Origen de la factura: DocumentoOrigenId + TipoDocumentoOrigen.
            add("DocumentoOrigenId", idVenta);
            add("TipoDocumentoOrigen", "VENTA");
            add("Subtotal", subtotal);
            add("IVA", iva);
            add("Total", total);
            add("FormaPago", formaPago);
            add("MetodoPago", metodoPago);
            add("UsoCFDI", usoCfdi);
            add("LugarExpedicion", lugarExpedicion);
            add("Moneda", "MXN");
            add("TipoCambio", 1m);
            // New rows start as "Pendiente Timbrado".
            add("Estatus", "Pendiente Timbrado");
            // UUID provisional mientras no existe el timbre ante el SAT.
            add("UUID", $"PEND-{Guid.NewGuid():N}");

            // Throws only when none of the listed columns exist, which makes an empty INSERT
            // impossible.
            if (valores.Count == 0)
                throw new InvalidOperationException("No se pudo preparar inserción en tabla Facturas.");

            // Column names and @p placeholders come from the same unchanged dictionary, so they
            // pair up by position: if Serie and Folio are listed first, they bind to @p0 and @p1.
            string cols = string.Join(", ", valores.Keys.Select(c => $"[{c}]"));
            string vals = string.Join(", ", valores.Keys.Select((_, i) => $"@p{i}"));

            // SCOPE_IDENTITY returns the identity created by this INSERT, which becomes the
            // method's result.
            using var cmd = new SqlCommand($"INSERT INTO Facturas ({cols}) VALUES ({vals}); SELECT CAST(SCOPE_IDENTITY() AS INT);", trx.Connection, trx);
            int i2 = 0;
            foreach (var kv in valores)
            {
                cmd.Parameters.AddWithValue($"@p{i2++}", kv.Value ?? DBNull.Value);
            }
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        private static bool ProcedimientoExiste(string nombre, SqlTransaction trx)
        {
            // The check runs on the open transaction because a command on a connection with a
            // pending transaction must be enlisted in it. The name is looked up in dbo, and type
            // 'P' limits the match to procedures.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@sp, 'P') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@sp", $"dbo.{nombre}");
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        // Violación de un unique de Facturas en la que intervienen valores NULL.
        private static bool EsErrorUniquePorNullEnFacturas(SqlException ex)
        {
            // 2627 and 2601 are SQL Server's duplicate-key errors for unique constraints and
            // unique indexes. Only collisions whose message names Facturas and shows a (<NULL>)
            // key value qualify, so any other duplicate still fails the save.
            return (ex.Number == 2627 || ex.Number == 2601)
                && ex.Message.Contains("Facturas", StringComparison.OrdinalIgnoreCase)
                && ex.Message.Contains("(<NULL>)", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the column names of the dbo user table from sys.columns into a case-insensitive
        /// set. An unknown table gives an empty set, so every add or SET part built from it is
        /// skipped.
        /// </summary>
        private static HashSet<string> ObtenerColumnasTabla(string tabla, SqlTransaction trx)
        {
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new SqlCommand("SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@tb, 'U')", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@tb", $"dbo.{tabla}");
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) cols.Add(rd.GetString(0));
            return cols;
        }
    }
}
