/*
 * Keeps a customer's account ledger on one screen. Picking a customer in the lookup sets
 * _idCliente, and ActualizarGridYSaldo then reloads the movements grid, the current balance and
 * the breakdown panel, and turns the action buttons on or off. The movement buttons run
 * AbrirDialogoMovimiento: it checks permissions and the open till, then writes the movement and
 * its side entries in one SQL transaction, under the till-cut lock when cash is recorded.
 * Refunding a credit balance and cancelling such a refund follow the same order with their own
 * service. Verify and recalculate compare stored balances with the computed formula and can
 * overwrite them.
 */
using DevExpress.XtraEditors;
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Clientes
{
    public sealed class FrmMovimientosClientes : XtraForm
    {
        /// <summary>
        /// Id of the selected customer. Zero means no customer, and the customer actions check for
        /// that before doing anything.
        /// </summary>
        private int _idCliente = 0;

        private System.ComponentModel.IContainer? components = null;
        /// <summary>
        /// Controls built in InitializeComponent. ConfigurarUi styles them and wires their clicks,
        /// so it must run after InitializeComponent.
        /// </summary>
        private FlowLayoutPanel filaCliente;
        private LabelControl lblCliente;
        private LookUpEdit lueCliente;
        private LabelControl lblSaldoTit;
        private LabelControl lblSaldo;
        private SimpleButton btnReimprimir;
        private SimpleButton btnDevolverFavor;
        private SimpleButton btnCancelarDevolucion;
        private FlowLayoutPanel filaAcciones;
        private SimpleButton btnPago;
        private SimpleButton btnBonif;
        private SimpleButton btnSaldoIni;
        private SimpleButton btnCargo;
        private SimpleButton btnAbono;
        private SimpleButton btnDescuento;
        private Panel pnlSeparadorAcciones;
        private SimpleButton btnVerificar;
        private SimpleButton btnRecalcTodos;
        private SimpleButton btnCerrar;
        private FlowLayoutPanel pnlDesglose;
        private GridControl grid;
        private GridView gridView;

        // Referencias al panel de desglose (se actualizan en ActualizarPanelDesglose)
        private readonly LabelControl lblIniVal = new();
        private readonly LabelControl lblVentasVal = new();
        private readonly LabelControl lblCargosVal = new();
        private readonly LabelControl lblPagosVal = new();
        private readonly LabelControl lblAbonosVal = new();
        private readonly LabelControl lblBonifVal = new();
        private readonly LabelControl lblDescVal = new();

        // DataTable de formas de pago para pasarlo al diálogo hijo
        private DataTable _dtFormasPago = new DataTable();
        // Catálogo acotado a las formas de pago que se ofrecen en los diálogos.
        private DataTable _dtFormasOfrecidas = new DataTable();

        /// <summary>
        /// Builds the controls first, then styles and wires them. Data is loaded later, in the Load
        /// handler.
        /// </summary>
        public FrmMovimientosClientes()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        // ══════════════════════════════════════════════════════════════════
        // CONFIGURACIÓN INICIAL
        // ══════════════════════════════════════════════════════════════════

        private void ConfigurarUi()
        {
            // Fonts and colours are set here in code, on top of the designer defaults, through the
            // shared touch theme.
            lblCliente.Appearance.Font = IxriZo.Ventas.TemaTouch.Fuente(9.5f, bold: true);
            lblSaldoTit.Appearance.Font = IxriZo.Ventas.TemaTouch.Fuente(9.5f, bold: true);
            lblSaldo.Appearance.Font = IxriZo.Ventas.TemaTouch.Fuente(11f, bold: true);
            btnReimprimir.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.AzulFuerte;
            btnReimprimir.Appearance.Options.UseForeColor = true;
            // The three header buttons call their handlers directly. Their Enabled state is set in
            // ActualizarGridYSaldo and ActualizarBotonCancelarDevolucion.
            btnReimprimir.Click += (_, _) => EjecutarReimprimirComprobante();
            btnDevolverFavor.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Bueno;
            btnDevolverFavor.Appearance.Options.UseForeColor = true;
            btnDevolverFavor.Click += (_, _) => EjecutarDevolverSaldoFavor();
            btnCancelarDevolucion.Click += (_, _) => EjecutarCancelarDevolucion();

            // Botones de acción
            ConfigurarBoton(btnPago, IxriZo.Ventas.TemaTouch.Exito, Color.White, () => AbrirDialogoMovimiento("Pago"));
            // Each lambda passes the concept string to AbrirDialogoMovimiento. That string also
            // chooses the required permission and the cash-register plan there.
            ConfigurarBoton(btnBonif, Color.Empty, Color.Empty, () => AbrirDialogoMovimiento("Bonificacion"));
            ConfigurarBoton(btnSaldoIni, Color.Empty, Color.Empty, () => AbrirDialogoMovimiento("SaldoInicial"));
            // Buttons that pass only fgColor keep the default background and get just a coloured
            // caption, as worked out in ConfigurarBoton.
            ConfigurarBoton(btnCargo, Color.Empty, Color.Empty, () => AbrirDialogoMovimiento("OtrosCargos"), fgColor: Color.DarkRed);
            ConfigurarBoton(btnAbono, Color.Empty, Color.Empty, () => AbrirDialogoMovimiento("OtrosAbonos"), fgColor: IxriZo.Helpers.ColorSemantico.Bueno);
            ConfigurarBoton(btnDescuento, Color.Empty, Color.Empty, () => AbrirDialogoMovimiento("Descuento"), fgColor: IxriZo.Ventas.TemaTouch.Violeta);
            ConfigurarBoton(btnVerificar, Color.Empty, Color.Empty, () => EjecutarVerificarSaldo(), fgColor: IxriZo.Ventas.TemaTouch.AzulFuerte);
            // A background and a foreground are both given here, so ConfigurarBoton uses the
            // filled style and ignores fgColor.
            ConfigurarBoton(btnRecalcTodos, IxriZo.Ventas.TemaTouch.Texto, Color.White, () => EjecutarRecalcularTodos());
            // Close is the only action with no customer or permission check.
            btnCerrar.Click += (_, _) => Close();

            // Panel desglose
            pnlDesglose.BackColor = IxriZo.Ventas.TemaTouch.Fondo;
            // Must run before any call to ActualizarPanelDesglose, because it places the value
            // labels inside pnlDesglose.
            ConstruirDesglose();

            // Habilitar botón cancelar devolución solo cuando el renglón seleccionado es una
            // «Devolución de saldo a favor».
            gridView.FocusedRowChanged += (_, _) => ActualizarBotonCancelarDevolucion();
        }

        /// <summary>
        /// Adds seven fixed-size columns to the flow panel, each a 40-pixel-high panel with a
        /// 20-pixel title and a 20-pixel value label. The tuple holds the title, the shared value
        /// label, the width and the value colour.
        /// </summary>
        private void ConstruirDesglose()
        {
            // Crea un panel por cada rubro: título (fila 0) y valor (fila 1)
            var rubros = new[]
            {
                ("Saldo Inicial",      lblIniVal,    120, Color.DarkBlue),
                ("+ Ventas Créd.",     lblVentasVal,  130, Color.DarkBlue),
                ("+ Otros Cargos",     lblCargosVal,  130, Color.DarkBlue),
                ("  Pagos",            lblPagosVal,   110, IxriZo.Helpers.ColorSemantico.Bueno),
                ("  Otros Abonos",    lblAbonosVal,  130, IxriZo.Helpers.ColorSemantico.Bueno),
                ("  Bonificaciones",   lblBonifVal,   140, IxriZo.Helpers.ColorSemantico.Bueno),
                ("  Descuentos",       lblDescVal,    120, IxriZo.Ventas.TemaTouch.Violeta),
            };

            // The tuples are added in array order, so the debit items come before the credit items
            // from left to right.
            foreach (var (titulo, valLabel, ancho, colorVal) in rubros)
            {
                // The left margin is 24 only when the current tuple equals rubros[3], the Pagos
                // entry. This opens a gap between the debit and credit columns, while every other
                // column gets 2.
                var col = new Panel
                {
                    Size = new Size(ancho, 40),
                    Margin = new Padding(rubros[Array.IndexOf(rubros, (titulo, valLabel, ancho, colorVal))] == rubros[3] ? 24 : 2, 1, 2, 1)
                };
                var lblT = new LabelControl
                {
                    Text = titulo,
                    Location = new Point(0, 0),
                    Size = new Size(ancho, 20)
                };
                lblT.Appearance.Font = IxriZo.Ventas.TemaTouch.Fuente(7.5f);
                col.Controls.Add(lblT);

                // Starts at zero. The real figures arrive when ActualizarPanelDesglose runs.
                valLabel.Text = "$0.00";
                valLabel.Location = new Point(0, 20);
                valLabel.Size = new Size(ancho, 20);
                valLabel.Appearance.Font = IxriZo.Ventas.TemaTouch.Fuente(8.5f, bold: true);
                valLabel.Appearance.ForeColor = colorVal;
                valLabel.Appearance.Options.UseForeColor = true;
                valLabel.Appearance.Options.UseFont = true;
                // The shared field label is moved into the new panel, so this method must run only
                // once per form.
                col.Controls.Add(valLabel);
                pnlDesglose.Controls.Add(col);
            }
        }

        /// <summary>
        /// Picks one of two styles. When both bg and fg are set, the button gets a filled
        /// background and caption colour. Otherwise a non-empty fgColor colours only the caption.
        /// fgColor defaults to default(Color), which equals Color.Empty, so btnBonif and
        /// btnSaldoIni keep the skin colours and only get the click handler.
        /// </summary>
        private static void ConfigurarBoton(SimpleButton btn, Color bg, Color fg, Action accion, Color fgColor = default)
        {
            if (bg != Color.Empty && fg != Color.Empty)
            {
                btn.Appearance.BackColor = bg;
                btn.Appearance.ForeColor = fg;
                btn.Appearance.Options.UseBackColor = true;
                btn.Appearance.Options.UseForeColor = true;
            }
            else if (fgColor != Color.Empty)
            {
                btn.Appearance.ForeColor = fgColor;
                btn.Appearance.Options.UseForeColor = true;
            }
            // The click runs the given action with no extra checks. Guards such as the customer
            // check live inside each action.
            btn.Click += (_, _) => accion();
        }

        // ══════════════════════════════════════════════════════════════════
        // CARGA INICIAL
        // ══════════════════════════════════════════════════════════════════

        private void FrmMovimientosClientes_Load(object? sender, EventArgs e)
        {
            try
            {
                // Loads the payment forms before the customer list. If this call throws, the catch
                // below skips the combo and grid load entirely.
                _dtFormasPago = MovimientosClientesService.ObtenerFormasPago();
                // Copy is taken before Acotar trims the copy. The full catalog must keep all its
                // rows for the row-count checks and the cancel dialog.
                _dtFormasOfrecidas = _dtFormasPago.Copy(); IxriZo.Cajas.FormasPagoOfrecidas.Acotar(_dtFormasOfrecidas, "IdFormaPago");
                // Changes the lookup columns before CargarComboClientes binds data. Nombre shrinks
                // from the designer's 300 to 240, and a "Tipo de cliente" column is added to match
                // the extra field that the query selects.
                if (IxriZo.Consultas.TipoClienteReporte.Disponible)
                {
                    lueCliente.Properties.Columns["Nombre"].Width = 240;
                    lueCliente.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo(
                        "Tipo de cliente",
                        "Tipo de cliente", 120));
                }
                // A load error here is only logged inside CargarComboClientes, so the form still
                // opens with an empty lookup.
                CargarComboClientes();
                // _idCliente is still 0 here, so this only shows the empty state and enables
                // btnRecalcTodos.
                ActualizarGridYSaldo();
            }
            catch (Exception ex)
            {
                // Logs the failure and tells the user. The form stays open with whatever loaded
                // before the error.
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmMovimientosClientes.FrmMovimientosClientes_Load", ex);
                XtraMessageBox.Show("Error al inicializar: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Fills the lookup with active customers sorted by name. A NULL Activo counts as active
        /// because of ISNULL(Activo,1), and a NULL Clave shows as an empty string.
        /// </summary>
        private void CargarComboClientes()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                // SelectComa adds the customer-type column to the select list, under the caption
                // the lookup uses. The Load handler adds the matching lookup column when the
                // report type is available.
                using var cmd = new SqlCommand(
                    "SELECT IdCliente, ISNULL(Clave,'') AS Clave, Nombre" + IxriZo.Consultas.TipoClienteReporte.SelectComa("TipoCliente", "Tipo de cliente") + " FROM Clientes " +
                    "WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn);
                var dt = new DataTable();
                using var da = new SqlDataAdapter(cmd);
                da.Fill(dt);
                // Canonizar runs on the filled table, before binding, so the lookup shows the
                // adjusted type values.
                IxriZo.Consultas.TipoClienteReporte.Canonizar(dt, "Tipo de cliente");
                lueCliente.Properties.DataSource = dt;
                // IdCliente becomes the EditValue that LueCliente_Changed parses, and Nombre is
                // the text shown. lueCliente.Text is later used in the permission and dialog
                // captions.
                lueCliente.Properties.ValueMember = "IdCliente";
                lueCliente.Properties.DisplayMember = "Nombre";
            }
            catch (Exception ex)
            {
                // A failure is only written to the debug log. No message is shown, and the lookup
                // keeps its previous data source.
                AppLogger.Debug("[FrmMovimientosClientes] " + ex.Message);
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // EVENTOS
        // ══════════════════════════════════════════════════════════════════

        private void LueCliente_Changed(object? sender, EventArgs e)
        {
            // Reset first, so a cleared selection, DBNull or a value that is not a positive
            // integer leaves no customer selected. For example, EditValue 15 gives "15", which
            // parses to 15, so _idCliente becomes 15, while a cleared value gives 0.
            _idCliente = 0;
            if (lueCliente.EditValue != null && lueCliente.EditValue != DBNull.Value
                && int.TryParse(lueCliente.EditValue.ToString(), out int id) && id > 0)
                _idCliente = id;

            // Every change of selection reloads the grid, balance and breakdown and updates the
            // button states.
            ActualizarGridYSaldo();
        }

        // ══════════════════════════════════════════════════════════════════
        // ACTUALIZAR UI
        // ══════════════════════════════════════════════════════════════════

        private void ActualizarGridYSaldo()
        {
            // Every customer action is enabled or disabled from this one flag. Cancelar devolución
            // has its own rule, which also needs the focused row.
            bool hayCliente = _idCliente > 0;
            btnPago.Enabled = hayCliente;
            btnBonif.Enabled = hayCliente;
            btnSaldoIni.Enabled = hayCliente;
            btnCargo.Enabled = hayCliente;
            btnAbono.Enabled = hayCliente;
            btnDescuento.Enabled = hayCliente;
            btnVerificar.Enabled = hayCliente;
            btnReimprimir.Enabled = hayCliente;
            btnDevolverFavor.Enabled = hayCliente;
            ActualizarBotonCancelarDevolucion();
            btnRecalcTodos.Enabled = true;

            if (!hayCliente)
            {
                // Clears the grid and resets the balance and breakdown, so nothing from the
                // previous customer stays on screen.
                grid.DataSource = null;
                lblSaldo.Text = "$0.00";
                lblSaldo.Appearance.ForeColor = Color.DarkBlue;
                btnRecalcTodos.Enabled = true;
                // The breakdown labels are reset from a newly built DesgloseSaldo rather than left
                // at the previous customer's figures.
                ActualizarPanelDesglose(new DesgloseSaldo());
                return;
            }

            try
            {
                var dt = MovimientosClientesService.ObtenerMovimientos(_idCliente);
                grid.DataSource = null;
                grid.DataSource = dt;   // asigna DataSource nuevo → reset completo del modelo
                // Columns are rebuilt from the new data table, so captions, formats and widths
                // must be set again after every rebind.
                ConfigurarColumnas();

                // ---- Saldo actual y panel de desglose
                decimal saldo = MovimientosClientesService.ObtenerSaldoActual(_idCliente);
                // Uses the current culture's currency format with two decimals, the same as the
                // breakdown labels.
                lblSaldo.Text = saldo.ToString("C2");
                // Color del saldo: «malo» si es deuda, «bueno» si está corriente o a favor
                lblSaldo.Appearance.ForeColor = saldo > 0 ? IxriZo.Helpers.ColorSemantico.Malo : IxriZo.Helpers.ColorSemantico.Bueno;

                // The balance and the breakdown come from two separate service calls, so they can
                // disagree. Verificar saldo shows exactly that kind of discrepancy.
                var desglose = MovimientosClientesService.CalcularDesglose(_idCliente);
                ActualizarPanelDesglose(desglose);
            }
            catch (Exception ex)
            {
                // An error leaves the grid bound to the new data if that step finished, but the
                // balance and breakdown may still show earlier values.
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmMovimientosClientes.ActualizarGridYSaldo", ex);
                XtraMessageBox.Show("Error al cargar movimientos:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only copies the seven amounts into the labels. The saldo calculado is not shown in this
        /// panel; Verificar saldo shows it.
        /// </summary>
        private void ActualizarPanelDesglose(DesgloseSaldo d)
        {
            // Fórmula bancaria:
            //   Columnas DEUDORAS (+): Ventas a Crédito, Otros Cargos
            //   Columnas ACREEDORAS (-): Pagos, Otros Abonos, Bonificaciones, Descuentos
            lblIniVal.Text = d.SaldoInicial.ToString("C2");
            lblVentasVal.Text = d.VentasCredito.ToString("C2");
            lblCargosVal.Text = d.OtrosCargos.ToString("C2");
            lblPagosVal.Text = d.Pagos.ToString("C2");
            lblAbonosVal.Text = d.OtrosAbonos.ToString("C2");
            lblBonifVal.Text = d.Bonificaciones.ToString("C2");
            lblDescVal.Text = d.Descuentos.ToString("C2");
        }

        /// <summary>
        /// Each column is styled only if the data table has it, through the pattern check, so a
        /// query without some field simply skips that block.
        /// </summary>
        private void ConfigurarColumnas()
        {
            var gv = gridView;

            // The id stays in the data but is hidden. Reimprimir and Cancelar devolución read it
            // from the focused row.
            if (gv.Columns["IdMovimientoCliente"] is { } cId) cId.Visible = false;

            if (gv.Columns["Fecha"] is { } cFecha)
            {
                cFecha.Caption = "Fecha";
                cFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                cFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
                cFecha.Width = 130;
            }

            if (gv.Columns["Concepto"] is { } cConc)
            {
                cConc.Caption = "Concepto";
                cConc.Width = 130;
            }

            if (gv.Columns["TipoMovimiento"] is { } cTipo)
            {
                cTipo.Caption = "Tipo";
                cTipo.Width = 65;
            }

            // Monto and the two balance columns share the numeric N2 format and a width of 105, so
            // 1234.5 shows as 1,234.50 under the current culture.
            foreach (var nota in new[] { "Monto", "SaldoAnterior", "SaldoNuevo" })
            {
                if (gv.Columns[nota] is { } c)
                {
                    c.Caption = nota == "Monto" ? "Monto" : nota == "SaldoAnterior" ? "Saldo Anterior" : "Saldo Nuevo";
                    c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    c.DisplayFormat.FormatString = "N2";
                    c.Width = 105;
                }
            }

            // Referencia stays visible. It is also what ActualizarBotonCancelarDevolucion and
            // EjecutarReimprimirComprobante test to recognise a refund row.
            if (gv.Columns["Referencia"] is { } cRef)
            {
                cRef.Caption = "Referencia";
                cRef.Width = 140;
            }

            if (gv.Columns["Observaciones"] is { } cObs)
            {
                cObs.Caption = "Observaciones";
                cObs.Width = 200;
            }

            // Estatus is hidden here, but the field is still present in the row data.
            if (gv.Columns["Estatus"] is { } cEst) cEst.Visible = false;
        }

        /// <summary>
        /// Only data rows are painted. A negative RowHandle is a special row, such as the new-item
        /// or a group row, and gets the default look.
        /// </summary>
        private void GridView_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
        {
            if (e.RowHandle < 0) return;

            // Tipo y Monto: el abono en color «bueno», el cargo en color «malo».
            bool esAbono = string.Equals(gridView.GetRowCellValue(e.RowHandle, "TipoMovimiento")?.ToString() ?? "",
                                         "Abono", StringComparison.OrdinalIgnoreCase);
            // Only the Tipo and Monto cells are coloured. Any type other than "Abono"
            // (case-insensitive), including null or empty, is painted as a charge.
            if (e.Column?.FieldName == "TipoMovimiento" || e.Column?.FieldName == "Monto")
                e.Appearance.ForeColor = esAbono ? IxriZo.Helpers.ColorSemantico.Bueno : IxriZo.Helpers.ColorSemantico.Malo;
        }

        // ══════════════════════════════════════════════════════════════════
        // ACCIONES
        // ══════════════════════════════════════════════════════════════════

        private void AbrirDialogoMovimiento(string concepto)
        {
            // The buttons are already disabled without a customer. This check also covers calls
            // made while the selection is changing.
            if (_idCliente <= 0)
            {
                XtraMessageBox.Show("Seleccione un cliente.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Permiso que exige cada concepto del libro de clientes.
            var exig = IxriZo.Core.Security.PermisoMovimientoManual.Requerido(
                IxriZo.Core.Security.LibroManual.Cobranza, concepto);
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, exig.Permiso, exig.Accion))
                return;

            // The dialog offers only the trimmed payment forms. The planner below is told whether
            // the full catalog has any rows.
            using var dlg = new FrmNuevoMovimientoCliente(concepto, _idCliente, _dtFormasOfrecidas);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            // The plan decides from the concept, amount and payment form whether the till must be
            // open, whether a till entry is made (Asienta), and its type, amount, form, origin and
            // the explanatory Motivo. A null _dtFormasPago makes the lifted comparison false.
            var planCaja = IxriZo.Core.Cobranza.MovimientoClienteCajaPlan.Planear(
                dlg.Concepto, dlg.Monto, dlg.IdFormaPago, _dtFormasPago?.Rows.Count > 0);

            // Checked before any write, so declining to open the till cancels the whole operation
            // with nothing recorded.
            if (planCaja.ExigeCajaAbierta
                && !IxriZo.Cajas.CajaService.RequiereCajaAbierta(this, null, null))
                return;

            // Pagos con una forma por puntos: canjean los puntos de lealtad del cliente,
            // con autorización de supervisor.
            bool esFormaPorPuntos = dlg.Concepto == "Pago"
                && dlg.IdFormaPago is int fPuntos
                && PuntosClientesService.EsFormaPorPuntos(fPuntos);
            if (esFormaPorPuntos)
            {
                if (!RoleGuard.RequirePermissionOSupervisor(this,
                        "FUNC_PUNTOS_CANJE",
                        "Canjear puntos de lealtad para abonar a la deuda"))
                    return;
                // Only the second item of the returned tuple is used, as an error text. An empty
                // string means the redemption can go ahead, and any other text stops the payment
                // before the transaction starts.
                string em = PuntosClientesService.PlanearCanjeDeAbono(
                    _idCliente, dlg.Monto, dlg.IdFormaPago!.Value).Item2;
                if (em.Length > 0)
                {
                    XtraMessageBox.Show(em, "Pago con puntos",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Motivo con el que el movimiento se asienta en la caja.
            string justificacion = "Cobranza cliente — " + (string.IsNullOrWhiteSpace(dlg.Referencia)
                ? "pago capturado en Movimientos de clientes" : dlg.Referencia!.Trim());

            try
            {
                // Declared outside the transaction block because the messages and the printing
                // after the commit need them.
                decimal nuevoSaldo;
                IxriZo.Core.Cobranza.ReciboPagoDocumento? documentacionRecibo = null;
                int idMovimientoCaja = 0;
                decimal? saldoVale = null;

                // Con asiento en caja, el movimiento se registra bajo el candado del corte.
                using (var candadoCorte = planCaja.Asienta
                    ? IxriZo.Cajas.CajaService.AdquirirCandadoCorte(IxriZo.Cajas.CajaService.TiendaActual)
                    : null)
                {
                    long idMovimientoCliente;
                    using (var cnMov = SqlConnectionFactory.OpenNew())
                    {
                        // The customer movement, VAT, points, voucher, receipt and till entry all
                        // use this one transaction. Any exception from any of them rolls all of
                        // them back.
                        using var tran = cnMov.BeginTransaction();
                        try
                        {
                            // Rebates go through RebajaClienteService with the chosen ticket
                            // (IdVenta). Other concepts go to RegistrarMovimiento with the same
                            // transaction passed as trx, and both branches return the new balance
                            // and the movement id.
                            if (dlg.EsRebaja)
                            {
                                // Bonificación y Descuento se registran como rebaja imputada al ticket elegido.
                                var rebaja = RebajaClienteService.RegistrarEnTx(
                                    cnMov, tran, _idCliente,
                                    dlg.Concepto, dlg.IdVenta, dlg.Monto,
                                    dlg.Fecha, dlg.Referencia, dlg.Observaciones,
                                    Program.UsuarioActual?.IdUsuario);
                                nuevoSaldo = rebaja.SaldoNuevo;
                                idMovimientoCliente = rebaja.IdMovimiento;
                            }
                            else
                            {
                                nuevoSaldo = MovimientosClientesService.RegistrarMovimiento(
                                    _idCliente, dlg.Concepto, dlg.Monto, out idMovimientoCliente,
                                    dlg.IdVenta, idFormaPago: dlg.IdFormaPago,
                                    referencia: dlg.Referencia, observaciones: dlg.Observaciones,
                                    idUsuario: Program.UsuarioActual?.IdUsuario, trx: tran,
                                    fecha: dlg.Fecha);
                            }

                            // IVA trasladado del movimiento, cuando el diálogo lo indica.
                            decimal? ivaPuntosCanon = dlg.TasaIva;
                            if (ivaPuntosCanon.HasValue && ivaPuntosCanon.Value > 0)
                                IxriZo.Contabilidad.CargosIvaService.RegistrarEnTx(
                                    cnMov, tran, IxriZo.Core.Contabilidad.LibroTercero.Clientes,
                                    idMovimientoCliente, dlg.Monto, ivaPuntosCanon.Value, Program.UsuarioActual?.IdUsuario);

                            // Abonar canjea los puntos de lealtad del cliente que paga con
                            // esta forma. Bonificación/Descuento NO pasan por aquí.
                            if (esFormaPorPuntos)
                                PuntosClientesService.CanjearPorAbonoEnTx(_idCliente, dlg.Monto,
                                    dlg.IdFormaPago!.Value, $"COB-{idMovimientoCliente}",
                                    Program.UsuarioActual?.IdUsuario, tran);

                            // Pago con vale: no debe dejar saldo a favor; se consume del monedero.
                            if (dlg.Vale is { } vale)
                            {
                                // Checked against the new balance after the movement. A non-null
                                // message throws, the catch below rolls back and rethrows, and the
                                // ValeNoAplicableException handler tells the user that nothing
                                // changed.
                                var msg = IxriZo.Core.Clientes.ValeAbonoPlan.MotivoSaldoAFavor(
                                    nuevoSaldo, dlg.Monto);
                                if (msg != null) throw new ValeNoAplicableException("No se registró el pago: " + msg);
                                // Returns the voucher's remaining balance, which is shown later in
                                // the confirmation message.
                                saldoVale = MonederoService.ConsumirPorAbonoEnTx(vale.IdMonedero,
                                    dlg.Monto, idMovimientoCliente, vale.Codigo,
                                    Program.UsuarioActual?.IdUsuario, tran);
                            }

                            // El recibo se prepara dentro de la misma transacción: si el
                            // movimiento no queda confirmado, no se manda a imprimir.
                            if (dlg.ImprimirComprobante)
                                documentacionRecibo = ReciboPagoClienteUi.PrepararEnTransaccion(
                                    _idCliente, idMovimientoCliente, tran);

                            // Asentar en el corte de caja ABIERTO de la tienda ANTES
                            // del commit: si el INSERT falla se propaga al catch y se
                            // hace rollback.
                            if (planCaja.Asienta)
                                idMovimientoCaja = IxriZo.Cajas.CajaServiceCobranza.AsentarEnTrx(
                                    tran, planCaja.TipoMovimiento, planCaja.Monto, justificacion,
                                    planCaja.IdFormaPago, dlg.IdVenta > 0 ? dlg.IdVenta : (int?)null,
                                    planCaja.OrigenDocumento);

                            // The commit is the last step. The till entry and every side entry
                            // above are confirmed together or not at all.
                            tran.Commit();
                        }
                        catch
                        {
                            // A failure inside Rollback is swallowed so that the original
                            // exception is the one rethrown to the catch handlers below.
                            try { tran.Rollback(); } catch { }
                            throw;
                        }
                    }

                    // Ya confirmado, el candado del corte se suelta antes de la rejilla, los
                    // avisos y la impresión, que no deben detener los cortes de la tienda.
                    candadoCorte?.Dispose();

                    // Runs after the lock is released and the transaction is committed, so the
                    // grid shows the saved movement.
                    ActualizarGridYSaldo();

                    // Three outcomes. A planned till entry that returned a non-positive id means
                    // the money is in the account but in no till cut, and the user is told to add
                    // an increase by hand. An unplanned entry for a "Pago" shows the plan's
                    // Motivo. Anything else gets the normal confirmation.
                    if (planCaja.Asienta && idMovimientoCaja <= 0)
                    {
                        XtraMessageBox.Show(
                            $"El movimiento de ${dlg.Monto:N2} quedó registrado en la cuenta del cliente,\n" +
                            "pero NO se pudo colgar el dinero de ningún corte de caja.\n\n" +
                            "El corte va a salir descuadrado por ese importe.\n" +
                            "Con la caja abierta, registre a mano un INCREMENTO por ese monto\n" +
                            "con el motivo: " + justificacion,
                            "Movimiento registrado, caja NO",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else if (!planCaja.Asienta
                             && string.Equals(dlg.Concepto, "Pago", StringComparison.OrdinalIgnoreCase))
                    {
                        XtraMessageBox.Show(
                            $"El pago de ${dlg.Monto:N2} SÍ quedó registrado en la cuenta del cliente,\n" +
                            "pero NO entró al corte de caja.\n\n" + planCaja.Motivo,
                            "Pago registrado, fuera del corte",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        // The new balance uses the currency format, and NotaFechaCapturada adds a
                        // back-dating note only when the date is before today.
                        string nota = $"Movimiento registrado.\nNuevo saldo: {nuevoSaldo:C2}";
                        nota += NotaFechaCapturada(dlg.Fecha, planCaja.Asienta);
                        // The voucher line appears only when a voucher was used and its
                        // consumption returned a balance.
                        string notaVale = dlg.Vale is { } v && saldoVale.HasValue
                            ? $"\n\nVale {v.Codigo}: se aplicaron {dlg.Monto:C2}; le quedan {saldoVale.Value:C2}."
                            : string.Empty;
                        XtraMessageBox.Show(nota + notaVale, "Registrado",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    // Printing comes last, after the messages, and only works on a recibo prepared
                    // inside the committed transaction.
                    if (dlg.ImprimirComprobante)
                        ReciboPagoClienteUi.ImprimirDespuesDeCommit(
                            this, documentacionRecibo, "movimiento de " + dlg.Monto.ToString("C2"));
                }
            }
            catch (ValeNoAplicableException exVale)
            {
                // Reglas del vale, antes de tocar nada: nada se registró.
                AppLogger.Info($"[FrmMovimientosClientes] pago con vale rechazado (cliente {_idCliente}): {exVale.Message}");
                XtraMessageBox.Show(this,
                    exVale.Message + "\n\nNo se registró nada: la cuenta del cliente, el vale y la caja " +
                    "quedaron como estaban.", "Pago con vale",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (InvalidOperationException exRebaja) when (dlg.EsRebaja)
            {
                // Reglas de Bonificación / Descuento: el registro va en una sola
                // transacción, así que nada se registró.
                AppLogger.Info($"[FrmMovimientosClientes] rebaja rechazada (cliente {_idCliente}): {exRebaja.Message}");
                XtraMessageBox.Show(this, exRebaja.Message + "\n\nNo se registró nada: la cuenta del cliente quedó como estaba.",
                    IxriZo.Core.Cobranza.RebajaTicketCliente.Nombre(dlg.Concepto) == "la bonificación" ? "Bonificación" : "Descuento",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Any other failure ends here after the rollback. The text shown states that
                // neither the account nor the till changed.
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmMovimientosClientes.AbrirDialogoMovimiento",
                    "No se registró el movimiento: ni la cuenta del cliente ni la caja cambiaron.", ex);
            }
        }

        // ══════════════════════════════════════════════════════════════════

        /// <summary>
        /// Aviso cuando la fecha del movimiento es anterior a hoy; si el dinero
        /// entró a la caja, indica que fue al turno abierto de hoy.
        /// </summary>
        private static string NotaFechaCapturada(DateTime fecha, bool movioCaja)
        {
            // Dates of today or later, by the system clock in HorarioSistema, add nothing. Only
            // back-dated movements get a note.
            if (fecha.Date >= IxriZo.Configuracion.HorarioSistema.Ahora().Date)
                return string.Empty;
            // Formatted with the invariant culture, so the note's date layout does not depend on
            // the user's regional settings.
            string f = fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            return "\nFecha del movimiento: " + f + "."
                + (movioCaja ? "\nEl dinero entró al turno de caja abierto de hoy." : string.Empty);
        }

        // Devolución del saldo a favor: se registra como cargo en el estado de
        // cuenta; si sale de caja, el retiro entra al corte abierto.
        private void EjecutarDevolverSaldoFavor()
        {
            // The same customer guard as the other actions, followed by a check of the credit in
            // the customer's favour before any dialog opens.
            if (_idCliente <= 0)
            {
                XtraMessageBox.Show("Seleccione un cliente.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The amount in favour is read before the permission check. Less than one cent counts
            // as no credit.
            decimal? saldoFavor = DevolucionSaldoFavorService.SaldoLibro(_idCliente);
            if (IxriZo.Core.Cobranza.DevolucionSaldoFavorPlan.AFavor(saldoFavor) < 0.01m)
            {
                // Planear is called with a nominal amount of 1 only to get the explanatory Motivo
                // for the no-credit case. Nothing is written.
                var sinFondo = IxriZo.Core.Cobranza.DevolucionSaldoFavorPlan.Planear(
                    saldoFavor, 1m, false, null, false, true);
                XtraMessageBox.Show(sinFondo.Motivo, "Devolver saldo a favor",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A refund is booked as a charge, so it needs the permission for manual "OtrosCargos"
            // in the Cobranza ledger.
            var exig = IxriZo.Core.Security.PermisoMovimientoManual.Requerido(
                IxriZo.Core.Security.LibroManual.Cobranza, "OtrosCargos");
            if (!RoleGuard.RequirePermission(this, exig.Permiso,
                "Devolver el saldo a favor de " + lueCliente.Text))
                return;

            // Tickets que siguen POR COBRAR aunque el estado de cuenta ya no los cobra:
            // se corrigen junto con la devolución, si el usuario lo confirma.
            var pendientes = ReparacionSaldoService.PendientesSinDeudaDe(_idCliente);
            if (pendientes.Count > 0)
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Each pending ticket is listed as a bullet with its Folio and its Importe
                // formatted as N2 in the invariant culture, for example "• T-1: 1234.50".
                string lista = string.Join("\n", pendientes.Select(v =>
                    "   • " + v.Folio + ": " + v.Importe.ToString("N2", inv)));
                // The default button is No (Button2), so pressing Enter cancels the whole refund.
                if (XtraMessageBox.Show(this,
                        "Este cliente tiene tickets que se siguen viendo POR COBRAR aunque su estado de cuenta ya no los cobra:\n\n" +
                        lista +
                        "\n\nAl devolverle su saldo a favor se bajará eso de esos tickets (la misma corrección de «Reparar movimientos»; " +
                        "su saldo no cambia y queda en la bitácora), para que Cobranza no se los vuelva a cobrar.\n\n¿Continuar?",
                        "Devolver saldo a favor",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }

            // The dialog receives the customer name, the amount in favour and the trimmed payment
            // forms. It returns the amount, whether cash leaves the till, the form, the
            // observations and the print choice.
            using var dlg = new FrmDevolverSaldoFavor(lueCliente.Text, saldoFavor, _dtFormasOfrecidas);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            int idTienda = IxriZo.Cajas.CajaService.TiendaActual;
            // The user's own till comes first, and the store's current till is used when the user
            // has none.
            int? idCaja = Program.UsuarioActual?.IdCaja ?? IxriZo.Cajas.CajaService.CajaActual;
            // The till checks apply only when money physically leaves the till. A refund kept on
            // the statement alone skips them.
            if (dlg.SaleDeCaja)
            {
                if (!IxriZo.Cajas.CajaService.RequiereCajaAbierta(this, null, null))
                    return;

                // Reglas compartidas del retiro de caja (forma de caja, tope).
                bool formasDisponibles = _dtFormasPago != null && _dtFormasPago.Rows.Count > 0;
                // The shared cash-withdrawal rules return a verdict. Blocked stops the refund.
                // RequiresConfirm asks the user, with No as the default.
                IxriZo.Core.Cajas.RetiroVeredicto retiro = IxriZo.Cajas.RetiroPolitica.Evaluar(
                    dlg.Monto, dlg.IdFormaPago, formasDisponibles, true, null, null);
                if (retiro.EsBloqueado)
                {
                    XtraMessageBox.Show(retiro.Motivo, "Devolución no permitida",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (retiro.RequiereConfirmar
                    && XtraMessageBox.Show(retiro.Motivo, "Confirmar devolución",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }

            DevolucionSaldoFavorService.Resultado resultado;
            IxriZo.Core.Cobranza.ReciboPagoDocumento? reciboADocumentar = null;
            try
            {
                // The till-cut lock is taken only when cash leaves the till. If a Z cut is
                // running, TomarCandadoCorte throws the rejection exception, which is handled
                // below.
                using (dlg.SaleDeCaja ? TomarCandadoCorte(idTienda) : null)
                {
                    using var cnDev = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                    using var tranDev = cnDev.BeginTransaction();
                    // The refund and its receipt share one transaction. The receipt is built
                    // before the commit so it only describes a saved movement.
                    try { resultado = DevolucionSaldoFavorService.RegistrarEnTx(cnDev, tranDev, _idCliente, dlg.Monto,
                            dlg.SaleDeCaja, dlg.IdFormaPago, dlg.Observaciones, Program.UsuarioActual?.IdUsuario,
                            idTienda, idCaja);
                        // El recibo se arma ANTES del commit.
                        if (dlg.ImprimirComprobante)
                            reciboADocumentar = ReciboPagoClienteUi.PrepararEnTransaccion(
                                _idCliente, resultado.IdMovimiento, tranDev);
                        tranDev.Commit();
                    }
                    catch
                    {
                        // A failed rollback is swallowed so the original exception reaches the
                        // handlers below.
                        try { tranDev.Rollback(); } catch { }
                        throw;
                    }
                }
            }
            catch (DevolucionSaldoRechazadaException exDev)
            {
                AppLogger.Info($"[FrmMovimientosClientes] devolución de saldo rechazada (cliente {_idCliente}): {exDev.Message}");
                XtraMessageBox.Show(exDev.Message, "Devolución no registrada",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmMovimientosClientes.EjecutarDevolverSaldoFavor",
                    "No se registró la devolución; no se movió nada.", ex);
                return;
            }

            // The view is refreshed before the summary, so the grid already shows the new charge
            // when the message appears.
            ActualizarGridYSaldo();
            string aviso = "";
            // The repaired tickets are listed from the second and third items of each tuple, the
            // second as a label and the third as currency.
            if (resultado.TicketsReparados.Count > 0)
                aviso = "\n\nSe bajó lo que marcaban por cobrar: "
                    + string.Join(", ", resultado.TicketsReparados.Select(x =>
                        $"{x.Item2} ({x.Item3:C2})")) + ".";

            XtraMessageBox.Show(
                (resultado.Plan.SaleDeCaja
                    ? $"Se devolvieron {resultado.Plan.Monto:C2} de la caja y quedó el cargo en su estado de cuenta."
                    : $"Quedó el cargo de {resultado.Plan.Monto:C2} en su estado de cuenta; no salió dinero de la caja.")
                + $"\nNuevo saldo: {resultado.SaldoNuevo:C2}" + aviso,
                "Devolución registrada", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Printing happens only after the commit and the confirmation message.
            if (dlg.ImprimirComprobante)
                ReciboPagoClienteUi.ImprimirDespuesDeCommit(
                    this, reciboADocumentar, "devolución de " + resultado.Plan.Monto.ToString("C2"));
        }

        /// <summary>
        /// Enabled only with a customer selected, a data row focused and a Referencia that the
        /// refund plan recognises as a credit-balance refund.
        /// </summary>
        private void ActualizarBotonCancelarDevolucion()
        {
            bool hay = _idCliente > 0 && gridView.FocusedRowHandle >= 0 &&
                IxriZo.Core.Cobranza.DevolucionSaldoFavorPlan.EsDevolucion(
                    gridView.GetFocusedRowCellValue("Referencia")?.ToString());
            btnCancelarDevolucion.Enabled = hay;
        }

        /// <summary>
        /// Cancela la devolución de saldo a favor del renglón seleccionado: abona de
        /// nuevo el monto al estado de cuenta y, si se elige, lo regresa a la caja.
        /// </summary>
        private void EjecutarCancelarDevolucion()
        {
            // Returns without a message when there is no customer or row, or when the row has no
            // movement id.
            if (_idCliente <= 0 || gridView.FocusedRowHandle < 0) return;
            object? idObj = gridView.GetFocusedRowCellValue("IdMovimientoCliente");
            if (idObj == null || idObj == DBNull.Value) return;
            long idMov = Convert.ToInt64(idObj);

            // Se lee el renglón de la base, no la copia del grid.
            DevolucionSaldoFavorService.RenglonDevolucion? renglon;
            try
            {
                using var cnCanc = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                // The movement is read from the database, with no transaction, so stale grid
                // values cannot drive the cancellation.
                renglon = DevolucionSaldoFavorService.LeerRenglon(cnCanc, null, idMov, false);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmMovimientosClientes.EjecutarCancelarDevolucion", ex);
                XtraMessageBox.Show("No se pudo leer el movimiento: " + ex.Message,
                    "Cancelar devolución", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Also rejects a movement that belongs to another customer, in case the grid row and
            // the selection disagree.
            if (renglon == null || renglon.IdCliente != _idCliente)
            {
                XtraMessageBox.Show("No se encontró ese movimiento en el estado de cuenta de este cliente.",
                    "Cancelar devolución", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The plan checks the concept, reference, active flag, amount and whether the refund
            // was already cancelled. When Procede is false, its Motivo is shown and nothing else
            // happens.
            IxriZo.Core.Cobranza.DevolucionSaldoFavorPlan.PlanCancelacion plan =
                IxriZo.Core.Cobranza.DevolucionSaldoFavorPlan.PlanearCancelacion(
                    renglon.Concepto, renglon.Referencia, renglon.Activo, renglon.Monto,
                    renglon.YaCancelado, false, null, false, true);
            if (!plan.Procede)
            {
                XtraMessageBox.Show(plan.Motivo, "Cancelar devolución",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Cancelling re-credits the account, so it needs the "OtrosAbonos" permission rather
            // than the charge permission that the refund itself uses.
            var exig = IxriZo.Core.Security.PermisoMovimientoManual.Requerido(
                IxriZo.Core.Security.LibroManual.Cobranza, "OtrosAbonos");
            if (!RoleGuard.RequirePermission(this, exig.Permiso,
                "Cancelar la devolución de saldo a favor de " + lueCliente.Text))
                return;

            // Unlike the refund, this dialog receives the full payment-form catalog.
            using var dlgCanc = FrmDevolverSaldoFavor.ParaCancelar(
                lueCliente.Text, renglon, _dtFormasPago);
            if (dlgCanc.ShowDialog(this) != DialogResult.OK) return;

            // Si el dinero regresa a la caja, ésta debe estar abierta.
            int idTienda = IxriZo.Cajas.CajaService.TiendaActual;
            int? idCaja = Program.UsuarioActual?.IdCaja ?? IxriZo.Cajas.CajaService.CajaActual;
            // Money coming back into the till needs an open till. No withdrawal rules apply here
            // because nothing leaves.
            if (dlgCanc.SaleDeCaja)
            {
                if (!IxriZo.Cajas.CajaService.RequiereCajaAbierta(this, null, null))
                    return;
            }

            DevolucionSaldoFavorService.ResultadoCancelacion resultado;
            try
            {
                // Con movimiento de caja, se toma el candado del corte.
                using (dlgCanc.SaleDeCaja ? TomarCandadoCorte(idTienda) : null)
                {
                    using var cnCanc = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                    using var tranCanc = cnCanc.BeginTransaction();
                    // CancelarEnTx runs in its own transaction under the same optional lock
                    // pattern as the refund, and a failed rollback is swallowed so the original
                    // error is rethrown.
                    try { resultado = DevolucionSaldoFavorService.CancelarEnTx(cnCanc, tranCanc, _idCliente, idMov,
                            dlgCanc.SaleDeCaja, dlgCanc.IdFormaPago, dlgCanc.Observaciones,
                            Program.UsuarioActual?.IdUsuario, idTienda, idCaja);
                        tranCanc.Commit();
                    }
                    catch
                    {
                        try { tranCanc.Rollback(); } catch { }
                        throw;
                    }
                }
            }
            catch (DevolucionSaldoRechazadaException exC)
            {
                AppLogger.Info($"[FrmMovimientosClientes] cancelación de devolución rechazada (cliente {_idCliente}): {exC.Message}");
                XtraMessageBox.Show(exC.Message, "Cancelación no registrada",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmMovimientosClientes.EjecutarCancelarDevolucion",
                    "No se registró la cancelación; no se movió nada.", ex);
                return;
            }

            // The message depends on RegresaACaja in the returned plan, which may differ from what
            // was chosen in the dialog.
            ActualizarGridYSaldo();
            XtraMessageBox.Show(
                (resultado.Plan.RegresaACaja
                    ? $"Entraron {resultado.Plan.Monto:C2} a la caja y se abonaron a su estado de cuenta."
                    : $"Se abonaron {resultado.Plan.Monto:C2} a su estado de cuenta; no entró dinero a la caja.")
                + $"\nNuevo saldo: {resultado.SaldoNuevo:C2}",
                "Devolución cancelada", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Toma el candado del corte de la tienda; con un Corte Z en curso la
        /// operación se rechaza con un mensaje.
        /// </summary>
        private static SqlConnection TomarCandadoCorte(int tienda)
        {
            // Takes the store's lock through the overload that also returns its state. The
            // caller's using block disposes the returned connection when its transaction block
            // ends.
            SqlConnection? cnCorte = IxriZo.Cajas.CajaService.AdquirirCandadoCorte(tienda, out var estado);
            // Only the Ocupado state is treated as a rejection. The exception type is the one that
            // both refund handlers catch, so the user sees a warning and no write is attempted.
            if (estado == IxriZo.Cajas.CajaService.EstadoCandadoCorte.Ocupado)
                throw new DevolucionSaldoRechazadaException(
                    "En esta tienda hay un Corte Z (o una cancelación de venta) en " +
                    "curso. Espere a que termine y vuelva a intentarlo. No se registró nada.");
            return cnCorte;
        }

        // ══════════════════════════════════════════════════════════════════
        // REIMPRIMIR COMPROBANTE DE PAGO
        // ══════════════════════════════════════════════════════════════════

        private void EjecutarReimprimirComprobante()
        {
            // Three checks in order: a customer is selected, a row is focused, and the row has a
            // movement id. Each failure explains what is missing.
            if (_idCliente <= 0)
            {
                XtraMessageBox.Show("Seleccione un cliente.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (gridView.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show("Seleccione en la lista el movimiento cuyo comprobante desea reimprimir.",
                    "Reimprimir comprobante", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            object? idObj = gridView.GetFocusedRowCellValue("IdMovimientoCliente");
            if (idObj == null || idObj == DBNull.Value)
            {
                XtraMessageBox.Show("El renglón seleccionado no tiene un movimiento identificable en el estado de cuenta.",
                    "Reimprimir comprobante", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A row qualifies if its Referencia marks a credit-balance refund or if its type is
            // "Abono" (trimmed, case-insensitive). Any other charge gets the information message.
            string tipo = (gridView.GetFocusedRowCellValue("TipoMovimiento")?.ToString() ?? "").Trim();
            // Llevan comprobante los abonos y las devoluciones de saldo a favor.
            if (!IxriZo.Core.Cobranza.DevolucionSaldoFavorPlan.EsDevolucion(
                    gridView.GetFocusedRowCellValue("Referencia")?.ToString()) &&
                !string.Equals(tipo, "Abono", StringComparison.OrdinalIgnoreCase))
            {
                XtraMessageBox.Show("El comprobante de pago sólo existe para los ABONOS (pagos, bonificaciones,\n" +
                    "descuentos y otros abonos).\n\nEl renglón seleccionado es un CARGO: no hay pago que acreditar.",
                    "Reimprimir comprobante", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Reprinting uses only the movement id. The receipt content comes from
            // ReciboPagoClienteUi, not from the grid row.
            ReciboPagoClienteUi.Reimprimir(this, Convert.ToInt64(idObj));
        }

        // ══════════════════════════════════════════════════════════════════

        private void EjecutarVerificarSaldo()
        {
            // Returns without a message when no customer is selected.
            if (_idCliente <= 0) return;
            try
            {
                // Returns the stored balance, the calculated balance, their difference, a
                // discrepancy flag and the breakdown used for the calculation.
                var res = MovimientosClientesService.VerificarSaldo(_idCliente);
                var d = res.Desglose;

                // Texto alineado con la fórmula bancaria:
                //    DEBE: VentasCredito + OtrosCargos
                //    HABER: Pagos + Otros Abonos + Bonificaciones + Descuentos
                string msg = $"  Saldo Inicial   : {d.SaldoInicial:C2}\n" +
                             $"+ Ventas Crédito  : {d.VentasCredito:C2}\n" +
                             $"+ Otros Cargos    : {d.OtrosCargos:C2}\n" +
                             $"─────────────────────────────────\n" +
                             $"− Pagos           : {d.Pagos:C2}\n" +
                             $"− Otros Abonos    : {d.OtrosAbonos:C2}\n" +
                             $"− Bonificaciones  : {d.Bonificaciones:C2}\n" +
                             $"− Descuentos      : {d.Descuentos:C2}\n" +
                             $"─────────────────────────────────\n" +
                             $"= Saldo Calculado : {d.SaldoCalculado:C2}";

                // With no discrepancy, the method only reports and stops. Nothing is written.
                if (!res.HayDiscrepancia)
                {
                    XtraMessageBox.Show($"✓  Saldo CORRECTO — no hay discrepancias.\n\n" +
                        $"Saldo almacenado : {res.SaldoAlmacenado:C2}\n\n" +
                        $"── Desglose ──────────────────────\n{msg}",
                        "Verificación de Saldo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var resp = XtraMessageBox.Show(
                    $"⚠  Discrepancia detectada.\n\n" +
                    $"Saldo almacenado : {res.SaldoAlmacenado:C2}\n" +
                    $"Saldo calculado  : {res.SaldoCalculado:C2}\n" +
                    $"Diferencia       : {res.Diferencia:C2}\n\n" +
                    $"── Desglose (fórmula bancaria) ────\n{msg}\n\n" +
                    $"¿Desea CORREGIR el saldo almacenado al valor calculado ({res.SaldoCalculado:C2})?",
                    "Verificación de Saldo — Discrepancia",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                // Only an explicit Yes writes. RecalcularSaldo returns the corrected balance,
                // which is then shown after the grid and labels are reloaded.
                if (resp == DialogResult.Yes)
                {
                    decimal nuevo = MovimientosClientesService.RecalcularSaldo(_idCliente);
                    ActualizarGridYSaldo();
                    XtraMessageBox.Show($"✓  Saldo corregido a {nuevo:C2}.",
                        "Saldo Actualizado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmMovimientosClientes.EjecutarVerificarSaldo", ex);
                XtraMessageBox.Show("Error al verificar saldo:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs over every active customer, not just the selected one, after a Yes/No confirmation.
        /// </summary>
        private void EjecutarRecalcularTodos()
        {
            var resp = XtraMessageBox.Show(
                "Esta operación recalculará el saldo de TODOS los clientes activos\n" +
                "comparando sus movimientos con la fórmula bancaria completa.\n\n" +
                "Solo se modificarán los clientes que presenten discrepancias.\n\n" +
                "¿Desea continuar?",
                "Recalcular Todos los Saldos",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (resp != DialogResult.Yes) return;

            try
            {
                // The call runs on the UI thread, so the wait cursor and the disabled button cover
                // the time the form is blocked.
                Cursor = Cursors.WaitCursor;
                btnRecalcTodos.Enabled = false;
                // The returned count of corrected customers picks the message. Zero means every
                // stored balance already matched.
                int corregidos = MovimientosClientesService.RecalcularTodosLosSaldos();
                XtraMessageBox.Show(
                    corregidos == 0
                        ? "✓  Todos los saldos ya estaban correctos.\nNo fue necesario actualizar ningún cliente."
                        : $"✓  Recálculo completado.\n\n{corregidos} cliente(s) fueron corregidos.\nEl resto ya tenía el saldo correcto.",
                    "Recálculo Finalizado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads the selected customer, whose balance may have been corrected. With no
                // customer it just resets the empty state.
                ActualizarGridYSaldo();
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmMovimientosClientes.EjecutarRecalcularTodos", ex);
                XtraMessageBox.Show("Error durante el recálculo:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block restores the cursor and the button even when the recalculation
                // throws.
                Cursor = Cursors.Default;
                btnRecalcTodos.Enabled = true;
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // DISEÑO
        // ══════════════════════════════════════════════════════════════════

        protected override void Dispose(bool disposing)
        {
            // Disposes the components container if one was assigned, then lets the base form
            // dispose its child controls.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates every control and sets the layout. Buttons that act on a customer start disabled
        /// until ActualizarGridYSaldo runs, and layout is suspended until all properties are set.
        /// </summary>
        private void InitializeComponent()
        {
            filaCliente = new FlowLayoutPanel();
            lblCliente = new LabelControl();
            lueCliente = new LookUpEdit();
            lblSaldoTit = new LabelControl();
            lblSaldo = new LabelControl();
            btnReimprimir = new SimpleButton();
            btnDevolverFavor = new SimpleButton();
            btnCancelarDevolucion = new SimpleButton();
            filaAcciones = new FlowLayoutPanel();
            btnPago = new SimpleButton();
            btnBonif = new SimpleButton();
            btnSaldoIni = new SimpleButton();
            btnCargo = new SimpleButton();
            btnAbono = new SimpleButton();
            btnDescuento = new SimpleButton();
            pnlSeparadorAcciones = new Panel();
            btnVerificar = new SimpleButton();
            btnRecalcTodos = new SimpleButton();
            btnCerrar = new SimpleButton();
            pnlDesglose = new FlowLayoutPanel();
            grid = new GridControl();
            gridView = new GridView();
            filaCliente.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lueCliente.Properties).BeginInit();
            filaAcciones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView).BeginInit();
            SuspendLayout();
            //
            // filaCliente
            //
            filaCliente.AutoSize = true;
            filaCliente.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            filaCliente.Controls.Add(lblCliente);
            filaCliente.Controls.Add(lueCliente);
            filaCliente.Controls.Add(lblSaldoTit);
            filaCliente.Controls.Add(lblSaldo);
            filaCliente.Controls.Add(btnReimprimir);
            filaCliente.Controls.Add(btnDevolverFavor);
            filaCliente.Controls.Add(btnCancelarDevolucion);
            filaCliente.Dock = DockStyle.Top;
            filaCliente.Location = new Point(0, 0);
            filaCliente.Name = "filaCliente";
            filaCliente.Padding = new Padding(4, 4, 4, 2);
            filaCliente.Size = new Size(1000, 38);
            filaCliente.TabIndex = 3;
            filaCliente.WrapContents = true;
            //
            // lblCliente
            //
            lblCliente.Margin = new Padding(4, 7, 4, 3);
            lblCliente.Name = "lblCliente";
            lblCliente.Size = new Size(37, 13);
            lblCliente.TabIndex = 0;
            lblCliente.Text = "Cliente:";
            //
            // lueCliente
            //
            lueCliente.Margin = new Padding(3, 4, 12, 3);
            lueCliente.Name = "lueCliente";
            lueCliente.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lueCliente.Properties.Columns.AddRange(new LookUpColumnInfo[]
            {
                new LookUpColumnInfo("Clave", "Clave", 60),
                new LookUpColumnInfo("Nombre", "Nombre", 300)
            });
            lueCliente.Properties.NullText = "-- Seleccionar cliente --";
            lueCliente.Properties.SearchMode = SearchMode.AutoFilter;
            lueCliente.Properties.ShowHeader = true;
            lueCliente.Size = new Size(460, 22);
            lueCliente.TabIndex = 1;
            lueCliente.EditValueChanged += LueCliente_Changed;
            //
            // lblSaldoTit
            //
            lblSaldoTit.Margin = new Padding(4, 7, 4, 3);
            lblSaldoTit.Name = "lblSaldoTit";
            lblSaldoTit.Size = new Size(62, 13);
            lblSaldoTit.TabIndex = 2;
            lblSaldoTit.Text = "Saldo actual:";
            //
            // lblSaldo
            //
            lblSaldo.Appearance.ForeColor = Color.DarkBlue;
            lblSaldo.Appearance.Options.UseForeColor = true;
            lblSaldo.Margin = new Padding(4, 5, 20, 3);
            lblSaldo.Name = "lblSaldo";
            lblSaldo.Size = new Size(30, 13);
            lblSaldo.TabIndex = 3;
            lblSaldo.Text = "$0.00";
            //
            // btnReimprimir
            //
            btnReimprimir.Enabled = false;
            btnReimprimir.Margin = new Padding(3, 2, 3, 3);
            btnReimprimir.Name = "btnReimprimir";
            btnReimprimir.Size = new Size(200, 26);
            btnReimprimir.TabIndex = 4;
            btnReimprimir.Text = "🖶 Reimprimir comprobante";
            //
            // btnDevolverFavor
            //
            btnDevolverFavor.Enabled = false;
            btnDevolverFavor.Margin = new Padding(3, 2, 3, 3);
            btnDevolverFavor.Name = "btnDevolverFavor";
            btnDevolverFavor.Size = new Size(190, 26);
            btnDevolverFavor.TabIndex = 5;
            btnDevolverFavor.Text = "↩ Devolver saldo a favor";
            //
            // btnCancelarDevolucion
            //
            btnCancelarDevolucion.Enabled = false;
            btnCancelarDevolucion.Margin = new Padding(3, 2, 3, 3);
            btnCancelarDevolucion.Name = "btnCancelarDevolucion";
            btnCancelarDevolucion.Size = new Size(170, 26);
            btnCancelarDevolucion.TabIndex = 6;
            btnCancelarDevolucion.Text = "✖ Cancelar devolución";
            //
            // filaAcciones
            //
            filaAcciones.AutoSize = true;
            filaAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            filaAcciones.Controls.Add(btnPago);
            filaAcciones.Controls.Add(btnBonif);
            filaAcciones.Controls.Add(btnSaldoIni);
            filaAcciones.Controls.Add(btnCargo);
            filaAcciones.Controls.Add(btnAbono);
            filaAcciones.Controls.Add(btnDescuento);
            filaAcciones.Controls.Add(pnlSeparadorAcciones);
            filaAcciones.Controls.Add(btnVerificar);
            filaAcciones.Controls.Add(btnRecalcTodos);
            filaAcciones.Controls.Add(btnCerrar);
            filaAcciones.Dock = DockStyle.Top;
            filaAcciones.Location = new Point(0, 38);
            filaAcciones.Name = "filaAcciones";
            filaAcciones.Padding = new Padding(4, 4, 4, 2);
            filaAcciones.Size = new Size(1000, 40);
            filaAcciones.TabIndex = 2;
            filaAcciones.WrapContents = true;
            //
            // btnPago
            //
            btnPago.Enabled = false;
            btnPago.Margin = new Padding(3);
            btnPago.Name = "btnPago";
            btnPago.Size = new Size(130, 28);
            btnPago.TabIndex = 0;
            btnPago.Text = "Registrar Pago";
            //
            // btnBonif
            //
            btnBonif.Enabled = false;
            btnBonif.Margin = new Padding(3);
            btnBonif.Name = "btnBonif";
            btnBonif.Size = new Size(110, 28);
            btnBonif.TabIndex = 1;
            btnBonif.Text = "Bonificación";
            //
            // btnSaldoIni
            //
            btnSaldoIni.Enabled = false;
            btnSaldoIni.Margin = new Padding(3);
            btnSaldoIni.Name = "btnSaldoIni";
            btnSaldoIni.Size = new Size(110, 28);
            btnSaldoIni.TabIndex = 2;
            btnSaldoIni.Text = "Saldo Inicial";
            //
            // btnCargo
            //
            btnCargo.Enabled = false;
            btnCargo.Margin = new Padding(3);
            btnCargo.Name = "btnCargo";
            btnCargo.Size = new Size(110, 28);
            btnCargo.TabIndex = 3;
            btnCargo.Text = "Otros Cargos";
            //
            // btnAbono
            //
            btnAbono.Enabled = false;
            btnAbono.Margin = new Padding(3);
            btnAbono.Name = "btnAbono";
            btnAbono.Size = new Size(110, 28);
            btnAbono.TabIndex = 4;
            btnAbono.Text = "Otros Abonos";
            //
            // btnDescuento
            //
            btnDescuento.Enabled = false;
            btnDescuento.Margin = new Padding(3);
            btnDescuento.Name = "btnDescuento";
            btnDescuento.Size = new Size(100, 28);
            btnDescuento.TabIndex = 5;
            btnDescuento.Text = "Descuento";
            //
            // pnlSeparadorAcciones
            //
            pnlSeparadorAcciones.Margin = new Padding(0);
            pnlSeparadorAcciones.Name = "pnlSeparadorAcciones";
            pnlSeparadorAcciones.Size = new Size(8, 1);
            pnlSeparadorAcciones.TabIndex = 6;
            //
            // btnVerificar
            //
            btnVerificar.Enabled = false;
            btnVerificar.Margin = new Padding(3);
            btnVerificar.Name = "btnVerificar";
            btnVerificar.Size = new Size(140, 28);
            btnVerificar.TabIndex = 7;
            btnVerificar.Text = "⚖ Verificar Saldo";
            //
            // btnRecalcTodos
            //
            btnRecalcTodos.Enabled = false;
            btnRecalcTodos.Margin = new Padding(3);
            btnRecalcTodos.Name = "btnRecalcTodos";
            btnRecalcTodos.Size = new Size(148, 28);
            btnRecalcTodos.TabIndex = 8;
            btnRecalcTodos.Text = "↺ Recalcular Todos";
            //
            // btnCerrar
            //
            btnCerrar.Margin = new Padding(20, 3, 3, 3);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(110, 28);
            btnCerrar.TabIndex = 9;
            btnCerrar.Text = "Cerrar";
            //
            // pnlDesglose
            //
            pnlDesglose.AutoSize = true;
            pnlDesglose.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pnlDesglose.BorderStyle = BorderStyle.FixedSingle;
            pnlDesglose.Dock = DockStyle.Top;
            pnlDesglose.Location = new Point(0, 78);
            pnlDesglose.Name = "pnlDesglose";
            pnlDesglose.Padding = new Padding(4, 2, 4, 2);
            pnlDesglose.Size = new Size(1000, 50);
            pnlDesglose.TabIndex = 1;
            pnlDesglose.WrapContents = true;
            //
            // grid
            //
            grid.Dock = DockStyle.Fill;
            grid.Location = new Point(0, 128);
            grid.MainView = gridView;
            grid.Name = "grid";
            grid.Size = new Size(1000, 472);
            grid.TabIndex = 0;
            grid.ViewCollection.AddRange(new BaseView[] { gridView });
            //
            // gridView
            //
            gridView.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            gridView.GridControl = grid;
            gridView.Name = "gridView";
            gridView.OptionsBehavior.Editable = false;
            gridView.OptionsBehavior.ReadOnly = true;
            gridView.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView.OptionsView.ShowGroupPanel = false;
            gridView.OptionsView.ShowIndicator = false;
            gridView.CustomDrawCell += GridView_CustomDrawCell;
            //
            // FrmMovimientosClientes
            //
            ClientSize = new Size(1000, 600);
            Controls.Add(grid);
            Controls.Add(pnlDesglose);
            Controls.Add(filaAcciones);
            Controls.Add(filaCliente);
            Name = "FrmMovimientosClientes";
            Text = "Movimientos de Clientes";
            WindowState = FormWindowState.Maximized;
            Load += FrmMovimientosClientes_Load;
            ((System.ComponentModel.ISupportInitialize)lueCliente.Properties).EndInit();
            filaCliente.ResumeLayout(false);
            filaCliente.PerformLayout();
            filaAcciones.ResumeLayout(false);
            filaAcciones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
