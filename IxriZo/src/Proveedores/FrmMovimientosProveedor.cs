/*
 * Shows one supplier's account ledger and balance, and lets the operator record movements against
 * it: payments, rebates, other charges and credits, initial balance, credit notes, and assignments
 * of credit balance to open invoices. It also offers balance checks and a recalculation of every
 * supplier. Load reads the payment-form catalog and fills the supplier lookup. Picking a supplier
 * sets _idProveedor and calls ActualizarGridYSaldo, the single refresh that every successful
 * action calls again afterwards. Each action checks the supplier and a permission, opens a dialog
 * or confirmation, calls a service, then refreshes. The CandadoCxP lock, rebuilt on each use,
 * decides whether data covers the whole chain or only the user's stores.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;

namespace IxriZo.Proveedores
{
    /// <summary>
    /// Screen state is the selected supplier id and the payment-form table; everything else is
    /// re-read from services on each refresh.
    /// </summary>
    public sealed class FrmMovimientosProveedor : XtraForm
    {
        /// <summary>
        /// Zero means no supplier is selected. Only LueProv_Changed sets it, and every action
        /// returns early unless it is greater than zero.
        /// </summary>
        private int _idProveedor = 0;

        // Título del saldo y nota sobre su alcance: sin licencia de matriz se muestran el saldo y los
        // movimientos asentados en sus tiendas.
        private const string TituloSaldoCadena = "Saldo actual:";
        /// <summary>
        /// ActualizarGridYSaldo swaps between this title and TituloSaldoCadena on each refresh,
        /// depending on candado.Restringido. The designer uses TituloSaldoCadena as the starting
        /// text.
        /// </summary>
        private const string TituloSaldoSusTiendas = "Saldo de sus tiendas:";
        private const string NotaSaldoSusTiendas =
            "El saldo y los movimientos son los asentados en sus tiendas. El saldo del proveedor con toda la cadena lo revisa la matriz.";

        // ── Controles WinForms ────────────────────────────────────────────────
        // InitializeComponent construye todo el árbol de controles y el diseño:
        //   filaProveedor → fila del proveedor (etiqueta, buscador, saldo, botón de reimpresión)
        //   filaAcciones  → fila única de acciones; entre ellas queda un espacio de 8 px
        //                   (`pnlSeparador`) antes de Verificar / Recalcular todos y Cerrar.
        private global::System.ComponentModel.IContainer components = null;

        private global::System.Windows.Forms.FlowLayoutPanel filaProveedor;
        private global::System.Windows.Forms.FlowLayoutPanel filaAcciones;
        private global::DevExpress.XtraEditors.LabelControl lblProveedorTit;
        private global::DevExpress.XtraEditors.LookUpEdit lueProv;
        private global::DevExpress.XtraEditors.LabelControl lblSaldoTit;
        private global::DevExpress.XtraEditors.LabelControl lblSaldo;
        private global::DevExpress.XtraEditors.LabelControl lblDesglose;
        private global::DevExpress.XtraEditors.SimpleButton btnPago;
        private global::DevExpress.XtraEditors.SimpleButton btnBonif;
        private global::DevExpress.XtraEditors.SimpleButton btnSaldoIni;
        private global::DevExpress.XtraEditors.SimpleButton btnCargo;
        private global::DevExpress.XtraEditors.SimpleButton btnAbono;
        private global::DevExpress.XtraEditors.SimpleButton btnDescuento;
        private global::DevExpress.XtraEditors.SimpleButton btnNotaCredito;
        private global::DevExpress.XtraEditors.SimpleButton btnCancelarNota;
        private global::DevExpress.XtraEditors.SimpleButton btnAsignarSaldo;
        // Espacio que separa Verificar / Recalcular todos del resto de acciones.
        private global::System.Windows.Forms.Panel pnlSeparador;
        private global::DevExpress.XtraEditors.SimpleButton btnVerificar;
        private global::DevExpress.XtraEditors.SimpleButton btnRecalcTodos;
        private global::DevExpress.XtraEditors.SimpleButton btnReimprimir;
        private global::DevExpress.XtraEditors.SimpleButton btnCerrar;
        /// <summary>
        /// Rebound on each refresh to the DataTable from ObtenerMovimientos. ConfigurarColumnas
        /// then sets captions, formats and widths by field name.
        /// </summary>
        private global::DevExpress.XtraGrid.GridControl grid;
        private global::DevExpress.XtraGrid.Views.Grid.GridView gridView;

        /// <summary>
        /// Starts as an empty table, so if ObtenerFormasPago throws during Load, the dialog and the
        /// hayCatalogoFormas checks see zero rows rather than null.
        /// </summary>
        private global::System.Data.DataTable _dtFormasPago = new DataTable();

        public FrmMovimientosProveedor()
        {
            // Must run before ConfigurarUi, which sets fonts and click handlers on controls that
            // only exist after this call.
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Runs once from the constructor. Each call adds another Click handler to every button, so
        /// calling it again would make each action fire twice.
        /// </summary>
        private void ConfigurarUi()
        {
            // Fuentes legibles
            lblProveedorTit.Appearance.Font = Ventas.TemaTouch.Fuente(9.5f, true);
            lblSaldoTit.Appearance.Font = Ventas.TemaTouch.Fuente(9.5f, true);
            lblSaldo.Appearance.Font = Ventas.TemaTouch.Fuente(11f, true);
            lblSaldo.Appearance.ForeColor = Color.DarkBlue;

            // ── Fila de acciones: un mismo alto para todos, rol solo por color ──
            // Pago y Recalcular todos llevan fondo; el resto, solo color de texto.
            ConfigurarBoton(btnPago, Ventas.TemaTouch.Exito, Color.White, () => AbrirDialogoMovimiento("Pago"));
            ConfigurarBoton(btnBonif, accion: () => AbrirDialogoMovimiento("Bonificacion"));
            ConfigurarBoton(btnSaldoIni, accion: () => AbrirDialogoMovimiento("SaldoInicial"));
            ConfigurarBoton(btnCargo, accion: () => AbrirDialogoMovimiento("OtrosCargos"), fgColor: Color.DarkRed);
            // Otros abonos: texto verde.
            ConfigurarBoton(btnAbono, accion: () => AbrirDialogoMovimiento("OtrosAbonos"), fgColor: Helpers.ColorSemantico.Bueno);
            // Texto violeta, sin fondo.
            ConfigurarBoton(btnDescuento, accion: () => AbrirDialogoMovimiento("Descuento"), fgColor: Ventas.TemaTouch.Violeta);
            // These three actions do not go through AbrirDialogoMovimiento. Each has its own
            // method with its own permission check.
            ConfigurarBoton(btnNotaCredito, accion: AbrirNotaCredito, fgColor: Helpers.ColorSemantico.Bueno);
            ConfigurarBoton(btnCancelarNota, accion: CancelarNotaCredito, fgColor: Color.DarkRed);
            ConfigurarBoton(btnAsignarSaldo, accion: AsignarSaldoAFavor, fgColor: Ventas.TemaTouch.AzulFuerte);
            ConfigurarBoton(btnVerificar, accion: EjecutarVerificarSaldo, fgColor: Ventas.TemaTouch.AzulFuerte);
            // Passing both a background and a text color takes ConfigurarBoton's first branch, so
            // this button and Pago are the only ones with a painted background.
            ConfigurarBoton(btnRecalcTodos, Ventas.TemaTouch.Texto, Color.White, EjecutarRecalcularTodos);

            // Close and reprint are wired directly, not through ConfigurarBoton, so they keep the
            // default appearance.
            btnCerrar.Click += (_, _) => Close();
            btnReimprimir.Click += (_, _) => EjecutarReimprimirComprobante();

            // Fuente pequeña para labels informativos
            lblDesglose.Appearance.Font = Ventas.TemaTouch.Fuente(8.5f, false);
            lblDesglose.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        }

        // Con fondo y texto dados se pinta el fondo (UseBackColor); si no, solo el color del texto.
        private static void ConfigurarBoton(SimpleButton btn, Color bg = default, Color fg = default, Action accion = null, Color fgColor = default)
        {
            // default(Color) is Color.Empty, so a color counts as given only when it is not Empty.
            // For example, btnPago passes bg and fg, takes this branch and gets a painted
            // background. btnBonif passes neither, so it keeps the default look. When bg and fg
            // are both given, fgColor is ignored.
            if (bg != default && fg != default)
            {
                btn.Appearance.BackColor = bg;
                btn.Appearance.ForeColor = fg;
                btn.Appearance.Options.UseBackColor = true;
                btn.Appearance.Options.UseForeColor = true;
            }
            else if (fgColor != default)
            {
                btn.Appearance.ForeColor = fgColor;
                btn.Appearance.Options.UseForeColor = true;
            }
            // The lambda captures accion, and every click invokes it.
            btn.Click += (_, _) => accion();
        }

        // ── Form Load ────────────────────────────────────────────────────

        private void FrmMovimientosProveedor_Load(object sender, EventArgs e)
        {
            // The order matters. The payment forms are read before any dialog can need them. The
            // lookup is filled next. The first refresh runs with _idProveedor still 0, so it only
            // disables the buttons and clears the grid. Any exception is logged and shown, and the
            // form stays open.
            try
            {
                _dtFormasPago = MovimientosProveedoresService.ObtenerFormasPago();
                CargarComboProveedores();
                ActualizarGridYSaldo();
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Registrar("FrmMovimientosProveedor.FrmMovimientosProveedor_Load", ex);
                XtraMessageBox.Show("Error al inicializar: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ── Combo proveedores ─────────────────────────────────────────────

        private void CargarComboProveedores()
        {
            // Lists active suppliers ordered by name. A NULL Activo counts as active, and a NULL
            // Clave or Nombre becomes an empty string. A failure is only written to the debug log,
            // which leaves the lookup without rows and shows no message.
            try
            {
                using (var con = Helpers.SqlConnectionFactory.OpenNew("CargarComboProveedores"))
                using (var cmd = new SqlCommand("SELECT IdProveedor, ISNULL(Clave,'') AS Clave, ISNULL(Nombre,'') AS Nombre FROM Proveedores WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", con))
                {
                    var dt = new DataTable();
                    using (var da = new SqlDataAdapter(cmd)) { da.Fill(dt); }
                    // LookUpEdit: mostrar Nombre, con fila de encabezados Clave | Nombre
                    lueProv.Properties.DataSource = dt;
                    // EditValue becomes the IdProveedor of the chosen row, which LueProv_Changed
                    // parses. The Clave and Nombre aliases must match the lookup columns declared
                    // in InitializeComponent.
                    lueProv.Properties.ValueMember = "IdProveedor";
                    lueProv.Properties.DisplayMember = "Nombre";
                }
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[FrmMovimientosProveedor] " + ex.Message);
            }
        }

        private void LueProv_Changed(object sender, EventArgs e)
        {
            // Resets to 0 first, so a cleared or unparseable value leaves no supplier selected.
            // For example, null or DBNull (NullText shown) keeps 0, disables the actions and
            // clears the grid. An EditValue of 42 parses to 42 and loads that supplier.
            _idProveedor = 0;
            if (lueProv.EditValue != null && lueProv.EditValue != DBNull.Value
                && int.TryParse(lueProv.EditValue.ToString(), out var id) && id > 0)
                _idProveedor = id;
            ActualizarGridYSaldo();
        }

        // ── Grid y saldo ─────────────────────────────────────────────────

        private void ActualizarGridYSaldo()
        {
            // Candado de cadena: sin licencia de matriz se muestran los movimientos de sus tiendas
            // y el saldo se lee de ahí mismo.
            var candado = CuentasPorPagar.CandadoCxP.Armar();
            // The lock is rebuilt on every refresh rather than cached, so the title and the scope
            // of rows and balance always match the current lock.
            lblSaldoTit.Text = candado.Restringido ? TituloSaldoSusTiendas : TituloSaldoCadena;

            bool hayProveedor = _idProveedor > 0;
            btnPago.Enabled = hayProveedor;
            btnBonif.Enabled = hayProveedor;
            btnSaldoIni.Enabled = hayProveedor;
            btnCargo.Enabled = hayProveedor;
            btnAbono.Enabled = hayProveedor;
            btnDescuento.Enabled = hayProveedor;
            btnNotaCredito.Enabled = hayProveedor;
            btnCancelarNota.Enabled = hayProveedor;
            btnAsignarSaldo.Enabled = hayProveedor;
            btnVerificar.Enabled = hayProveedor;
            btnReimprimir.Enabled = hayProveedor;

            // With no supplier, the screen is cleared and the color reset, and the method returns
            // before any database access.
            if (!hayProveedor) { grid.DataSource = null; lblSaldo.Text = "$0.00"; lblDesglose.Text = ""; lblSaldo.Appearance.ForeColor = Color.DarkBlue; return; }

            try
            {
                var dt = MovimientosProveedoresService.ObtenerMovimientos(_idProveedor, candado);
                grid.DataSource = null;
                grid.DataSource = dt; // seteo fresco para evitar filas fantasma
                // Runs after each new binding, so the captions and formats apply to the columns of
                // the table just bound.
                ConfigurarColumnas();

                // Saldo con el mismo alcance que los movimientos (sin licencia de matriz: sus tiendas).
                decimal saldo = MovimientosProveedoresService.ObtenerSaldoSegunAlcance(_idProveedor, candado);
                // The balance uses the same candado as the movements, so grid and label cover the
                // same stores.
                lblSaldo.Text = saldo.ToString("C2");
                // A positive balance is drawn dark red, and zero or negative green. For example, 0
                // is green and 0.01 is red.
                lblSaldo.Appearance.ForeColor = saldo > 0 ? Color.DarkRed : Color.FromArgb(0, 130, 0);

                // The restricted path returns here, so the chain-wide breakdown is never computed
                // for it.
                if (candado.Restringido)
                {
                    // Sin licencia de matriz no se muestra el desglose de toda la cadena.
                    lblDesglose.Text = NotaSaldoSusTiendas;
                    // Se ocultan las columnas de saldo corrido.
                    foreach (var f in new[] { "SaldoAnterior", "SaldoNuevo" })
                    {
                        // A column can be missing if the returned table lacks that field, hence
                        // the null check.
                        var col = gridView.Columns[f];
                        if (col != null) col.Visible = false;
                    }
                    return;
                }

                // A separate try, so that a failed breakdown only blanks this label. The grid and
                // balance already shown stay, and no error is displayed.
                try
                {
                    var desglose = MovimientosProveedoresService.CalcularDesglose(_idProveedor);
                    // The terms are laid out as in EjecutarVerificarSaldo: charges (initial
                    // balance, credit purchases, other charges) before the bar, and credits
                    // (payments, other credits, bonuses, discounts) after it.
                    lblDesglose.Text =
                        $"Saldo Ini: {desglose.SaldoInicial:N2}  " +
                        $"Compras: {desglose.ComprasCredito:N2}  " +
                        $"Otros Cargos: {desglose.OtrosCargos:N2}  " +
                        $"| Pagos: {desglose.Pagos:N2}  " +
                        $"Otros Abonos: {desglose.OtrosAbonos:N2}  " +
                        $"Bonificaciones: {desglose.Bonificaciones:N2}  " +
                        $"Descuentos: {desglose.Descuentos:N2}  " +
                        $"= Saldo calculado: {desglose.SaldoCalculado:N2}";
                }
                catch { lblDesglose.Text = ""; }
            }
            catch (Exception ex)
            {
                // Any failure in the movements or balance read is logged and shown. The grid may
                // already have been rebound when the failure comes from the balance read.
                Diagnostico.ErroresUi.Registrar("FrmMovimientosProveedor.ActualizarGridYSaldo", ex);
                XtraMessageBox.Show("Error al cargar movimientos:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ConfigurarColumnas()
        {
            // Each column is looked up by field name and skipped if absent, so a table lacking
            // some fields still displays.
            var view = gridView; // XtraGrid

            // Hidden but kept in the data: EjecutarReimprimirComprobante reads it from the focused
            // row.
            var colId = view.Columns["IdMovimientoProveedor"];
            if (colId != null) colId.Visible = false;

            var colFecha = view.Columns["Fecha"];
            // Shown as day/month/year with 24-hour time.
            if (colFecha != null){ colFecha.Caption = "Fecha"; colFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime; colFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm"; colFecha.Width = 130; }

            var colConc = view.Columns["Concepto"];
            if (colConc != null) { colConc.Caption = "Concepto"; colConc.Width = 130; }

            var colTipo = view.Columns["TipoMovimiento"];
            if (colTipo != null) { colTipo.Caption = "Tipo"; colTipo.Width = 65; }

            var colMonto = view.Columns["Monto"];
            if (colMonto != null) { colMonto.Caption = "Monto"; colMonto.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; colMonto.DisplayFormat.FormatString = "N2"; colMonto.Width = 105; }

            var colSaldoAnt = view.Columns["SaldoAnterior"];
            if (colSaldoAnt != null) { colSaldoAnt.Caption = "Saldo Anterior"; colSaldoAnt.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; colSaldoAnt.DisplayFormat.FormatString = "N2"; colSaldoAnt.Width = 105; }

            var colSaldoNvo = view.Columns["SaldoNuevo"];
            if (colSaldoNvo != null) { colSaldoNvo.Caption = "Saldo Nuevo"; colSaldoNvo.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; colSaldoNvo.DisplayFormat.FormatString = "N2"; colSaldoNvo.Width = 105; }

            var colRef = view.Columns["Referencia"];
            if (colRef != null) { colRef.Caption = "Referencia"; colRef.Width = 140; }

            var colObs = view.Columns["Observaciones"];
            if (colObs != null) { colObs.Caption = "Observaciones"; colObs.Width = 200; }

            var colEst = view.Columns["Estatus"];
            // Estatus stays in the data source but is not shown.
            if (colEst != null) colEst.Visible = false;
        }

        private void GridView_CustomDrawCell(object sender, DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventArgs e)
        {
            // Negative handles are the grid's special rows, such as group rows, which have no
            // movement to read.
            if (e.RowHandle < 0)
                return;
            var view = gridView;
            var tipo = view.GetRowCellValue(e.RowHandle, "TipoMovimiento")?.ToString() ?? "";
            // Only an exact, case-insensitive "Abono" counts as a credit. Anything else, including
            // an empty or missing type, is drawn as a charge. Only the Tipo and Monto cells are
            // recolored.
            bool esAbono = string.Equals(tipo, "Abono", StringComparison.OrdinalIgnoreCase);
            string f = e.Column?.FieldName;
            if (f == "TipoMovimiento" || f == "Monto")
            {
                // ForeColor por celda: verde los abonos, rojo los cargos.
                e.Appearance.ForeColor = esAbono ? Color.FromArgb(0, 130, 0) : Color.DarkRed;
            }
        }

        private void AbrirNotaCredito()
        {
            // The button is already disabled without a supplier; this check also covers any other
            // path that calls the method.
            if (_idProveedor <= 0)
            {
                XtraMessageBox.Show("Seleccione un proveedor.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Nota de crédito is gated by the discount permission code, not by a code of its own.
            if (!Security.RoleGuard.RequirePermission(this, "FUNC_CXP_DESCUENTO", "Aplicar una nota de crédito del proveedor"))
                return;

            // lueProv.Text is the displayed Nombre, trimmed. An empty text becomes an empty
            // string.
            string nomProveedor = lueProv.Text?.Trim() ?? string.Empty;
            using var frm = new CuentasPorPagar.FrmNotaCreditoProveedor(_idProveedor, nomProveedor);
            // Refreshes only when the dialog returns OK; any other result leaves the screen as it
            // was.
            if (frm.ShowDialog(this) == DialogResult.OK) ActualizarGridYSaldo();
        }

        private void CancelarNotaCredito()
        {
            if (_idProveedor <= 0)
            {
                XtraMessageBox.Show("Seleccione un proveedor.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Sin la autorización no se cancela nada; el autorizante pasa al formulario de cancelación.
            var (ok, idAutorizanteCancela) = Security.RoleGuard.RequirePermissionConAutorizante(
                this,
                "FUNC_CXP_CANCELAR_NOTA_CREDITO",
                "Cancelar una nota de crédito del proveedor");

            if (!ok) return;

            string nomProveedor = lueProv.Text?.Trim() ?? string.Empty;
            using var frm = new CuentasPorPagar.FrmCancelarNotaCreditoProveedor(_idProveedor, nomProveedor, idAutorizanteCancela);
            if (frm.ShowDialog(this) == DialogResult.OK) ActualizarGridYSaldo();
        }

        /// <summary>
        /// Reads credit balances and open purchases in the lock's scope, builds a plan locally, and
        /// shows it for confirmation. Only after a Yes does the service apply the assignment, and
        /// the screen refreshes only on success.
        /// </summary>
        private void AsignarSaldoAFavor()
        {
            if (_idProveedor <= 0)
            {
                XtraMessageBox.Show("Seleccione un proveedor.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!Security.RoleGuard.RequirePermission(this, "FUNC_CXP_REGISTRAR_PAGO", "Asignar el saldo a favor del proveedor a sus facturas"))
                return;

            var candado = CuentasPorPagar.CandadoCxP.Armar();
            // Appended to the messages only in restricted mode, so the operator knows the lists
            // cover only their stores.
            string cobertura = candado.Restringido
                ? Environment.NewLine + Environment.NewLine
                  + "Solo se consideran los saldos a favor asentados en sus tiendas y las compras de sus tiendas."
                : string.Empty;

            // Both reads use the same candado, so balances and purchases have one scope.
            var saldos = CuentasPorPagar.AsignacionSaldoService.SaldosAFavor(_idProveedor, candado, out bool fallaSaldos);
            var compras = CuentasPorPagar.AsignacionSaldoService.ComprasAbiertas(_idProveedor, candado, out bool fallaCompras);
            // Fallo de lectura NO es "no hay nada": con listas vacías se diría que no hay saldo a favor
            // cuando en realidad no se pudo leer.
            if (fallaSaldos || fallaCompras)
            {
                XtraMessageBox.Show(
                    "No se pudo leer el saldo a favor o las compras con saldo de este proveedor."
                    + Environment.NewLine + Environment.NewLine
                    + "No es que no haya: es que no se sabe. Vuelva a intentarlo.",
                    "Asignar saldo a favor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Planear works only on the two lists already read, so the preview costs no extra
            // query.
            var plan = Core.Compras.AsignacionSaldoProveedor.Planear(saldos, compras);

            // With nothing to assign, Motivo explains why and the method stops before any
            // confirmation.
            if (!plan.Hay)
            {
                XtraMessageBox.Show(plan.Motivo + cobertura,
                    "Asignar saldo a favor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Qué facturas se cubren, agrupando por compra y por si es gasto.
            var lineas = new List<string>();
            // Grouping and the folio lookup both use the pair (IdCompra, EsGasto), so a purchase
            // and an expense that share an IdCompra value stay on separate lines.
            foreach (var g in plan.Asignaciones.GroupBy(a => (a.IdCompra, a.EsGasto)))
            {
                // When no folio is found, the line falls back to the numeric id.
                var folio = compras.FirstOrDefault(c => c.IdCompra == g.Key.IdCompra && c.EsGasto == g.Key.EsGasto).Folio
                            ?? g.Key.IdCompra.ToString();
                lineas.Add($"  • {folio}: {g.Sum(a => a.Importe):N2}");
            }
            // Lists at most 15 lines. For example, 20 grouped lines show the first 15 and then "…
            // y 5 más".
            int tope = Math.Min(lineas.Count, 15);
            var detalle = string.Join(Environment.NewLine, lineas.GetRange(0, tope));
            if (lineas.Count > tope) detalle += Environment.NewLine + $"  … y {lineas.Count - tope} más";

            var confirm = XtraMessageBox.Show(
                plan.Motivo + Environment.NewLine + Environment.NewLine + detalle + cobertura
                + Environment.NewLine + Environment.NewLine + "¿Aplicar la asignación?",
                "Asignar saldo a favor", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            // Aplicar gets only the supplier and the lock, not the plan shown above, so the
            // service works out the assignment it applies.
            var r = CuentasPorPagar.AsignacionSaldoService.Aplicar(_idProveedor, candado);
            XtraMessageBox.Show(r.Exitoso
                    ? $"Se asignaron {r.Asignado:N2} en {r.Aplicaciones} aplicación(es).{Environment.NewLine}{Environment.NewLine}"
                      + "El saldo del proveedor NO cambió: ese abono ya estaba asentado. "
                      + "Lo que cambió es qué factura queda cubierta."
                    : r.Mensaje,
                "Asignar saldo a favor",
                MessageBoxButtons.OK,
                r.Exitoso ? MessageBoxIcon.Information : MessageBoxIcon.Error);

            // The summary notes that the balance does not change; the refresh still runs so the
            // grid reflects the new coverage.
            if (r.Exitoso) ActualizarGridYSaldo();
        }

        // ── Dialog MOVIMIENTO PROVEEDORES ────────────────────────────────

        private void AbrirDialogoMovimiento(string concepto)
        {
            // Flow: check the supplier, then the concept's permission, then the dialog. Next comes
            // the register plan (open register and withdrawal policy), then the branch that saves,
            // then refresh and notice. Printing and the cheque offer come last.
            if (_idProveedor <= 0)
            {
                XtraMessageBox.Show("Seleccione un proveedor.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Cada concepto exige su propio permiso
            var exigenciaMovimiento = Core.Security.PermisoMovimientoManual.Requerido(
                Core.Security.LibroManual.CuentasPorPagar, concepto);
            // The required permission and its action text come from the concept. For example,
            // "Pago" and "Descuento" can each need a different permission code.
            if (!Security.RoleGuard.RequirePermission(this, exigenciaMovimiento.Permiso, exigenciaMovimiento.Accion))
                return;

            // El candado se toma antes de abrir el diálogo, igual que en AsignarSaldoAFavor.
            var candado = CuentasPorPagar.CandadoCxP.Armar();

            // The dialog receives the payment-form table loaded at startup, which may be empty if
            // that read failed.
            using var frm = new FrmNuevoMovimientoProveedor(concepto, _idProveedor, _dtFormasPago);
            // Canceling the dialog leaves nothing saved and no refresh.
            if (frm.ShowDialog(this) != DialogResult.OK) return;

            // Plan de caja del movimiento: decide si exige caja abierta y si asienta el retiro.
            var planPago = IxriZo.Core.Compras.PagoProveedorCajaPlan.Planear(
                concepto: frm.Concepto, monto: frm.Monto, idFormaPago: frm.IdFormaPago,
                descuentaCaja: IxriZo.Compras.CompraCajaConfig.DescuentaCaja(),
                formaAplicaRetiros: frm.IdFormaPago.HasValue &&
                    IxriZo.Cajas.FormasPagoFlags.AplicaRetirosIncrementos(frm.IdFormaPago.Value),
                hayCatalogoFormas: _dtFormasPago != null && _dtFormasPago.Rows.Count > 0);
            // The plan is built from the dialog's concept, amount and payment form plus the
            // register configuration. Only when it requires an open register are the register
            // check and the withdrawal policy applied. Other movements go straight to saving.
            if (planPago.ExigeCajaAbierta)
            {
                // Returns before saving when no register is open for this store and register.
                if (!Cajas.CajaService.RequiereCajaAbierta(this, Program.IdTienda, Program.IdCaja))
                    return;
                // Misma política que el retiro de caja y el resto de pagos salientes.
                var veredictoPago = Cajas.RetiroPolitica.Evaluar(
                    planPago.Monto, planPago.IdFormaPago,
                    hayFormasQueOfrecer: _dtFormasPago != null && _dtFormasPago.Rows.Count > 0,
                    sacaDinero: true, Program.IdTienda, Program.IdCaja);
                // A blocked verdict stops the payment; a confirm verdict below only warns. Its
                // default button is No, so pressing Enter cancels.
                if (veredictoPago.EsBloqueado)
                {
                    XtraMessageBox.Show(veredictoPago.Motivo, "Pago no permitido",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Aviso, no bloqueo: confirmar procede.
                if (veredictoPago.RequiereConfirmar
                    && XtraMessageBox.Show(veredictoPago.Motivo, "Confirmar pago",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
            }

            // El resultado del pago trae su folio para el aviso y el comprobante.
            ResultadoPagoProv resultPago = null;
            // Exactly one branch saves, and each yields the new balance to show. Payments go to
            // RegistrarPago with the register plan, rebates to RebajaProveedorService, and all
            // other concepts to RegistrarMovimiento.
            try
            {
                // IdUsuario = operador de la captura
                decimal saldoNuevoMostrado;
                // The branch is chosen by frm.Concepto, the dialog's value, not by the button's
                // concept argument.
                if (frm.Concepto == "Pago")
                {
                    resultPago = MovimientosProveedoresService.RegistrarPago(
                        _idProveedor,
                        frm.Monto,
                        frm.IdFormaPago,
                        frm.IdCompra,
                        frm.Referencia,
                        frm.Observaciones,
                        Program.UsuarioActual?.IdUsuario,
                        Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario,
                        planCaja: planPago,
                        fecha: frm.Fecha);
                    // resultPago is set as soon as RegistrarPago returns, so printing and the
                    // cheque offer after the try run whenever the payment was saved. Non-payment
                    // branches leave it null, which also drops the folio and register notice from
                    // the message.
                    saldoNuevoMostrado = resultPago.SaldoNuevo;
                }
                else if (frm.EsRebaja)
                {
                    // Las rebajas se registran con su propio servicio.
                    var rebaja = RebajaProveedorService.Registrar(
                        _idProveedor, frm.Concepto, frm.IdCompra,
                        frm.Monto, frm.Fecha, frm.Referencia, frm.Observaciones,
                        Program.UsuarioActual?.IdUsuario);
                    saldoNuevoMostrado = rebaja.SaldoNuevo;
                }
                else
                {
                    var nuevoSaldo = MovimientosProveedoresService.RegistrarMovimiento(
                        _idProveedor,
                        frm.Concepto,
                        frm.Monto,
                        frm.IdCompra,
                        frm.IdFormaPago,
                        frm.Referencia,
                        frm.Observaciones,
                        idUsuario: Program.UsuarioActual?.IdUsuario,
                        fecha: frm.Fecha,
                        tasaIva: frm.TasaIva);
                    saldoNuevoMostrado = nuevoSaldo;
                }

                // Se refresca la pantalla y se avisa con el nuevo saldo según el alcance.
                ActualizarGridYSaldo();
                // The notice combines the folio (or a generic text), the scoped new balance, any
                // register notice from the payment, and a note when the date is in the past.
                XtraMessageBox.Show(
                    (resultPago != null && !string.IsNullOrWhiteSpace(resultPago.Folio)
                        ? "Pago " + resultPago.Folio + " registrado."
                        : "Movimiento registrado.")
                    + LineaNuevoSaldo(saldoNuevoMostrado, candado)
                    + ((resultPago?.AvisoCaja.Length ?? 0) > 0 ? "\n" + resultPago.AvisoCaja : string.Empty)
                    + NotaFechaCapturada(frm.Fecha, planPago.Asienta),
                    "Registrado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (PagoProveedorRechazadoException prex)
            {
                // Movimiento rechazado: no se guardó nada.
                Helpers.AppLogger.Info($"[FrmMovimientosProveedor] movimiento rechazado (proveedor {_idProveedor}): {prex.Message}");
                XtraMessageBox.Show(prex.Message, "Movimiento no registrado",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Refreshes even though nothing changed, so the screen matches the stored state
                // after the rejection.
                ActualizarGridYSaldo(); // el saldo no cambió
            }
            catch (InvalidOperationException ivx) when (frm.EsRebaja)
            {
                // Rebaja rechazada por el servicio: la cuenta queda intacta.
                Helpers.AppLogger.Info($"[FrmMovimientosProveedor] rebaja rechazada (proveedor {_idProveedor}): {ivx.Message}");
                // The when filter treats InvalidOperationException as a rejection only for
                // rebates. For other concepts it falls through to the general handler below.
                XtraMessageBox.Show(this,
                    ivx.Message + "\n\nNo se registró nada: la cuenta del proveedor quedó como estaba.",
                    "Movimiento no registrado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Any other failure is shown through the error helper with the given text.
                Diagnostico.ErroresUi.Mostrar(this, "FrmMovimientosProveedor.AbrirDialogoMovimiento",
                    "No se registró el movimiento: ni la cuenta del proveedor ni la caja cambiaron.", ex);
            }

            // La impresión del comprobante va fuera del try: una falla al imprimir no revierte lo guardado.
            if (resultPago != null && frm.ImprimirComprobante)
                ReciboPagoProveedorUi.ImprimirTrasPago(this, resultPago.IdPagoProveedor, resultPago.Folio);
            // Oferta de emitir el cheque del pago recién registrado, independiente del comprobante.
            if (resultPago != null)
                Bancos.ChequesUi.OfrecerEmitir(this, resultPago.IdPagoProveedor);
        }

        // "Nuevo saldo" del aviso de registro. Sin licencia de matriz se muestra el saldo de sus tiendas.
        private string LineaNuevoSaldo(decimal saldoCadena, CuentasPorPagar.CandadoCxP candado)
        {
            // Unrestricted mode shows the chain balance returned by the save. Restricted mode
            // queries the scoped balance again, because the returned value covers the whole chain.
            if (!candado.Restringido)
                return $"\nNuevo saldo: {saldoCadena:C2}";

            try
            {
                var saldoSus = MovimientosProveedoresService.ObtenerSaldoSegunAlcance(_idProveedor, candado);
                return $"\nNuevo saldo de sus tiendas: {saldoSus:C2}";
            }
            catch (Exception ex)
            {
                // On failure the line is omitted rather than letting the notice fail after the
                // movement is already saved.
                Helpers.AppLogger.Warn("[FrmMovimientosProveedor] saldo de sus tiendas tras registrar: " + ex.Message);
                return string.Empty;
            }
        }

        // El pago con retiro de caja entra al turno abierto de hoy, así que con una fecha pasada
        // se le avisa al operador.
        private static string NotaFechaCapturada(DateTime fecha, bool movioCaja)
        {
            // Compares dates only, so today at any hour or a future date adds nothing. For
            // example, a movement dated yesterday 18:00 seen today at 10:00 yields the date note.
            // The register line is added only if movioCaja (the plan's Asienta) is true.
            if (fecha.Date >= Configuracion.HorarioSistema.Ahora().Date)
                return string.Empty;
            // The invariant culture keeps the slashes in dd/MM/yyyy whatever the machine's
            // regional settings.
            var f = fecha.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            return "\nFecha del movimiento: " + f + "."
                + (movioCaja ? "\nEl retiro de caja entró al turno abierto de hoy." : string.Empty);
        }

        // ════════ REIMPRIMIR COMPROBANTE DE PAGO ════════
        // Reimprime el comprobante de un pago ya registrado, sin modificar datos.

        private void EjecutarReimprimirComprobante()
        {
            // The checks run in order: a focused row, a non-null movement id, a Concepto column in
            // the table, and a concept equal to "Pago" (trimmed, case-insensitive). Only then is
            // the receipt reprinted. Data is never modified here.
            if (gridView.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show(this, "Seleccione en la lista el movimiento del que desea reimprimir el comprobante.",
                    "Comprobante de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var idObj = gridView.GetFocusedRowCellValue("IdMovimientoProveedor");
            if (idObj == null || idObj == DBNull.Value)
            {
                XtraMessageBox.Show(this, "El renglón seleccionado no tiene un movimiento asociado.",
                    "Comprobante de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Checks that the column exists, not its value: without it, a payment cannot be told
            // apart from other credits.
            if (gridView.Columns["Concepto"] == null)
            {
                XtraMessageBox.Show(this,
                    "Esta base de datos no guarda el concepto de cada movimiento, así que no puede distinguirse un pago de otro tipo de abono y no es posible emitir el comprobante.",
                    "Comprobante de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // El comprobante se emite solo para los pagos.
            var concepto = (gridView.GetFocusedRowCellValue("Concepto")?.ToString() ?? "").Trim();
            if (!string.Equals(concepto, "Pago", StringComparison.OrdinalIgnoreCase))
            {
                XtraMessageBox.Show(this,
                    "El comprobante sólo se emite para movimientos de tipo Pago; el seleccionado es «"
                    + (concepto.Length > 0 ? concepto : "sin concepto") + "».",
                    "Comprobante de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Convert.ToInt64 accepts the id whether the column holds int or long values.
            ReciboPagoProveedorUi.Reimprimir(this, Convert.ToInt64(idObj));
        }

        // ── Verificar Saldo ──────────────────────────────────────────────

        private void EjecutarVerificarSaldo()
        {
            // Returns silently without a supplier. VerificacionSaldoSoloMatriz.Permitida decides
            // whether this user may verify at all.
            if (_idProveedor <= 0) return;
            if (!CuentasPorPagar.VerificacionSaldoSoloMatriz.Permitida(this))
                return;
            try
            {
                // The result carries the stored balance, the one computed from movements, their
                // difference and the same breakdown as the label.
                var resultado = MovimientosProveedoresService.VerificarSaldo(_idProveedor);
                var d = resultado.Desglose;
                var mensaje =
                    $"Saldo almacenado : {resultado.SaldoAlmacenado:N2}\n" +
                    $"Saldo calculado  : {resultado.SaldoCalculado:N2}\n" +
                    $"Diferencia       : {resultado.Diferencia:N2}\n\n" +
                    $"Desglose:\n" +
                    $"  Saldo inicial    : {d.SaldoInicial:N2}\n" +
                    $"  Compras crédito  : {d.ComprasCredito:N2}\n" +
                    $"  Otros cargos     : {d.OtrosCargos:N2}\n" +
                    $"  (-) Pagos        : {d.Pagos:N2}\n" +
                    $"  (-) Otros abonos : {d.OtrosAbonos:N2}\n" +
                    $"  (-) Bonificaciones: {d.Bonificaciones:N2}\n" +
                    $"  (-) Descuentos   : {d.Descuentos:N2}";

                // HayDiscrepancia, not Diferencia, decides which message is shown.
                if (!resultado.HayDiscrepancia)
                {
                    XtraMessageBox.Show(mensaje + "\n\n✔ Saldo correcto.", "Verificación de Saldo",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Hay discrepancia - preguntar si desea corregir
                var confirm = XtraMessageBox.Show(
                    $"{mensaje}\n\n⚠ Hay una discrepancia de {resultado.Diferencia:N2}.\n" +
                    "¿Desea corregir el saldo ahora?",
                    "Verificación de Saldo",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (confirm == DialogResult.Yes)
                {
                    // Correction runs only after Yes. The returned value is the balance now
                    // stored, and the refresh shows it.
                    decimal corregido = MovimientosProveedoresService.RecalcularSaldo(_idProveedor);
                    ActualizarGridYSaldo();
                    XtraMessageBox.Show(
                        $"Saldo corregido a {corregido:N2}.",
                        "Corregido", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Registrar("FrmMovimientosProveedor.EjecutarVerificarSaldo", ex);
                XtraMessageBox.Show("Error al verificar saldo:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void EjecutarRecalcularTodos()
        {
            // Not tied to the selected supplier; it covers every supplier after one confirmation.
            if (!CuentasPorPagar.VerificacionSaldoSoloMatriz.Permitida(this))
                return;

            var confirm = XtraMessageBox.Show(
                "¿Desea recalcular el saldo de TODOS los proveedores?\n" +
                "Sólo se corregirán los que tengan discrepancias.",
                "Recalcular Todos",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes) return;

            // The button is disabled and the wait cursor set during the run, and the finally block
            // restores both even if the service throws.
            btnRecalcTodos.Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                // Recalcula el saldo de todos los proveedores y corrige los que tengan discrepancia.
                int corregidos = MovimientosProveedoresService.RecalcularTodosLosSaldos(null);
                // Refreshes only the current supplier's view; with none selected, this just clears
                // the screen.
                ActualizarGridYSaldo();
                XtraMessageBox.Show(
                    corregidos == 0
                        ? "Todos los saldos están correctos. No se realizaron cambios."
                        : $"Se corrigieron {corregidos} proveedor(es).",
                    "Recalcular Todos",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Registrar("FrmMovimientosProveedor.EjecutarRecalcularTodos", ex);
                XtraMessageBox.Show("Error al recalcular saldos:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
                btnRecalcTodos.Enabled = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the components container only on an explicit dispose, then lets the base
            // form dispose its controls.
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            filaProveedor = new global::System.Windows.Forms.FlowLayoutPanel();
            lblProveedorTit = new global::DevExpress.XtraEditors.LabelControl();
            lueProv = new global::DevExpress.XtraEditors.LookUpEdit();
            lblSaldoTit = new global::DevExpress.XtraEditors.LabelControl();
            lblSaldo = new global::DevExpress.XtraEditors.LabelControl();
            btnReimprimir = new global::DevExpress.XtraEditors.SimpleButton();
            filaAcciones = new global::System.Windows.Forms.FlowLayoutPanel();
            btnPago = new global::DevExpress.XtraEditors.SimpleButton();
            btnBonif = new global::DevExpress.XtraEditors.SimpleButton();
            btnSaldoIni = new global::DevExpress.XtraEditors.SimpleButton();
            btnCargo = new global::DevExpress.XtraEditors.SimpleButton();
            btnAbono = new global::DevExpress.XtraEditors.SimpleButton();
            btnDescuento = new global::DevExpress.XtraEditors.SimpleButton();
            btnNotaCredito = new global::DevExpress.XtraEditors.SimpleButton();
            btnCancelarNota = new global::DevExpress.XtraEditors.SimpleButton();
            btnAsignarSaldo = new global::DevExpress.XtraEditors.SimpleButton();
            pnlSeparador = new global::System.Windows.Forms.Panel();
            btnVerificar = new global::DevExpress.XtraEditors.SimpleButton();
            btnRecalcTodos = new global::DevExpress.XtraEditors.SimpleButton();
            btnCerrar = new global::DevExpress.XtraEditors.SimpleButton();
            lblDesglose = new global::DevExpress.XtraEditors.LabelControl();
            grid = new global::DevExpress.XtraGrid.GridControl();
            gridView = new global::DevExpress.XtraGrid.Views.Grid.GridView();
            filaProveedor.SuspendLayout();
            ((global::System.ComponentModel.ISupportInitialize)lueProv.Properties).BeginInit();
            filaAcciones.SuspendLayout();
            ((global::System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((global::System.ComponentModel.ISupportInitialize)gridView).BeginInit();
            SuspendLayout();
            // 
            // filaProveedor  (proveedor + reimprimir comprobante)
            // 
            filaProveedor.AutoSize = true;
            filaProveedor.AutoSizeMode = global::System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            filaProveedor.Controls.Add(lblProveedorTit);
            filaProveedor.Controls.Add(lueProv);
            filaProveedor.Controls.Add(lblSaldoTit);
            filaProveedor.Controls.Add(lblSaldo);
            filaProveedor.Controls.Add(btnReimprimir);
            filaProveedor.Dock = global::System.Windows.Forms.DockStyle.Top;
            filaProveedor.Location = new global::System.Drawing.Point(0, 0);
            filaProveedor.Name = "filaProveedor";
            filaProveedor.Padding = new global::System.Windows.Forms.Padding(4, 4, 4, 2);
            filaProveedor.Size = new global::System.Drawing.Size(1100, 40);
            filaProveedor.TabIndex = 0;
            filaProveedor.WrapContents = true;
            // 
            // lblProveedorTit
            // 
            lblProveedorTit.Margin = new global::System.Windows.Forms.Padding(4, 7, 4, 3);
            lblProveedorTit.Name = "lblProveedorTit";
            lblProveedorTit.Text = "Proveedor:";
            // 
            // lueProv
            // 
            lueProv.Margin = new global::System.Windows.Forms.Padding(3, 4, 12, 3);
            lueProv.Name = "lueProv";
            lueProv.Properties.Buttons.AddRange(new global::DevExpress.XtraEditors.Controls.EditorButton[] { new global::DevExpress.XtraEditors.Controls.EditorButton(global::DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lueProv.Properties.Columns.AddRange(new global::DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new global::DevExpress.XtraEditors.Controls.LookUpColumnInfo("Clave", "Clave", 60), new global::DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 300) });
            lueProv.Properties.NullText = "-- Seleccionar proveedor --";
            lueProv.Properties.SearchMode = global::DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
            lueProv.Properties.ShowHeader = true;
            lueProv.Size = new global::System.Drawing.Size(460, 22);
            lueProv.TabIndex = 1;
            lueProv.EditValueChanged += LueProv_Changed;
            // 
            // lblSaldoTit
            // 
            lblSaldoTit.Margin = new global::System.Windows.Forms.Padding(4, 7, 4, 3);
            lblSaldoTit.Name = "lblSaldoTit";
            lblSaldoTit.Text = TituloSaldoCadena;
            // 
            // lblSaldo
            // 
            lblSaldo.Margin = new global::System.Windows.Forms.Padding(4, 5, 20, 3);
            lblSaldo.Name = "lblSaldo";
            lblSaldo.Text = "$0.00";
            // 
            // btnReimprimir
            // 
            btnReimprimir.Enabled = false;
            btnReimprimir.Margin = new global::System.Windows.Forms.Padding(3, 2, 3, 3);
            btnReimprimir.Name = "btnReimprimir";
            btnReimprimir.Size = new global::System.Drawing.Size(200, 28);
            btnReimprimir.TabIndex = 2;
            btnReimprimir.Text = "Reimprimir comprobante";
            // 
            // filaAcciones  (una sola fila; el rol de cada control se lee del color, no de su altura)
            // 
            filaAcciones.AutoSize = true;
            filaAcciones.AutoSizeMode = global::System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            filaAcciones.Controls.Add(btnPago);
            filaAcciones.Controls.Add(btnBonif);
            filaAcciones.Controls.Add(btnSaldoIni);
            filaAcciones.Controls.Add(btnCargo);
            filaAcciones.Controls.Add(btnAbono);
            filaAcciones.Controls.Add(btnDescuento);
            filaAcciones.Controls.Add(btnNotaCredito);
            filaAcciones.Controls.Add(btnCancelarNota);
            filaAcciones.Controls.Add(btnAsignarSaldo);
            filaAcciones.Controls.Add(pnlSeparador);
            filaAcciones.Controls.Add(btnVerificar);
            filaAcciones.Controls.Add(btnRecalcTodos);
            filaAcciones.Controls.Add(btnCerrar);
            filaAcciones.Dock = global::System.Windows.Forms.DockStyle.Top;
            filaAcciones.Location = new global::System.Drawing.Point(0, 40);
            filaAcciones.Name = "filaAcciones";
            filaAcciones.Padding = new global::System.Windows.Forms.Padding(4, 4, 4, 2);
            filaAcciones.Size = new global::System.Drawing.Size(1100, 40);
            filaAcciones.TabIndex = 1;
            filaAcciones.WrapContents = true;
            // 
            // btnPago
            // 
            btnPago.Enabled = false;
            btnPago.Margin = new global::System.Windows.Forms.Padding(3, 3, 3, 3);
            btnPago.Name = "btnPago";
            btnPago.Size = new global::System.Drawing.Size(130, 28);
            btnPago.TabIndex = 0;
            btnPago.Text = "Registrar Pago";
            // 
            // btnBonif
            // 
            btnBonif.Enabled = false;
            btnBonif.Margin = new global::System.Windows.Forms.Padding(3, 3, 3, 3);
            btnBonif.Name = "btnBonif";
            btnBonif.Size = new global::System.Drawing.Size(110, 28);
            btnBonif.TabIndex = 1;
            btnBonif.Text = "Bonificación";
            // 
            // btnSaldoIni
            // 
            btnSaldoIni.Enabled = false;
            btnSaldoIni.Margin = new global::System.Windows.Forms.Padding(3, 3, 3, 3);
            btnSaldoIni.Name = "btnSaldoIni";
            btnSaldoIni.Size = new global::System.Drawing.Size(110, 28);
            btnSaldoIni.TabIndex = 2;
            btnSaldoIni.Text = "Saldo Inicial";
            // 
            // btnCargo
            // 
            btnCargo.Enabled = false;
            btnCargo.Margin = new global::System.Windows.Forms.Padding(3, 3, 3, 3);
            btnCargo.Name = "btnCargo";
            btnCargo.Size = new global::System.Drawing.Size(110, 28);
            btnCargo.TabIndex = 3;
            btnCargo.Text = "Otros Cargos";
            // 
            // btnAbono
            // 
            btnAbono.Enabled = false;
            btnAbono.Margin = new global::System.Windows.Forms.Padding(3, 3, 3, 3);
            btnAbono.Name = "btnAbono";
            btnAbono.Size = new global::System.Drawing.Size(110, 28);
            btnAbono.TabIndex = 4;
            btnAbono.Text = "Otros Abonos";
            // 
            // btnDescuento
            // 
            btnDescuento.Enabled = false;
            btnDescuento.Margin = new global::System.Windows.Forms.Padding(3, 3, 3, 3);
            btnDescuento.Name = "btnDescuento";
            btnDescuento.Size = new global::System.Drawing.Size(100, 28);
            btnDescuento.TabIndex = 5;
            btnDescuento.Text = "Descuento";
            // 
            // btnNotaCredito
            // 
            btnNotaCredito.Enabled = false;
            btnNotaCredito.Margin = new global::System.Windows.Forms.Padding(3, 3, 3, 3);
            btnNotaCredito.Name = "btnNotaCredito";
            btnNotaCredito.Size = new global::System.Drawing.Size(130, 28);
            btnNotaCredito.TabIndex = 6;
            btnNotaCredito.Text = "Nota de crédito";
            // 
            // btnCancelarNota
            // 
            btnCancelarNota.Enabled = false;
            btnCancelarNota.Margin = new global::System.Windows.Forms.Padding(3, 3, 3, 3);
            btnCancelarNota.Name = "btnCancelarNota";
            btnCancelarNota.Size = new global::System.Drawing.Size(190, 28);
            btnCancelarNota.TabIndex = 7;
            btnCancelarNota.Text = "Cancelar nota de crédito…";
            // 
            // btnAsignarSaldo
            // 
            btnAsignarSaldo.Enabled = false;
            btnAsignarSaldo.Margin = new global::System.Windows.Forms.Padding(3, 3, 3, 3);
            btnAsignarSaldo.Name = "btnAsignarSaldo";
            btnAsignarSaldo.Size = new global::System.Drawing.Size(150, 28);
            btnAsignarSaldo.TabIndex = 8;
            btnAsignarSaldo.Text = "Asignar saldo a favor";
            // 
            // pnlSeparador
            // 
            pnlSeparador.Margin = new global::System.Windows.Forms.Padding(0, 0, 0, 0);
            pnlSeparador.Name = "pnlSeparador";
            pnlSeparador.Size = new global::System.Drawing.Size(8, 1);
            pnlSeparador.TabIndex = 9;
            // 
            // btnVerificar
            // 
            btnVerificar.Enabled = false;
            btnVerificar.Margin = new global::System.Windows.Forms.Padding(3, 3, 3, 3);
            btnVerificar.Name = "btnVerificar";
            btnVerificar.Size = new global::System.Drawing.Size(140, 28);
            btnVerificar.TabIndex = 10;
            btnVerificar.Text = "⚖ Verificar Saldo";
            // 
            // btnRecalcTodos
            // 
            btnRecalcTodos.Margin = new global::System.Windows.Forms.Padding(3, 3, 3, 3);
            btnRecalcTodos.Name = "btnRecalcTodos";
            btnRecalcTodos.Size = new global::System.Drawing.Size(150, 28);
            btnRecalcTodos.TabIndex = 11;
            btnRecalcTodos.Text = "↺ Recalcular Todos";
            // 
            // btnCerrar
            // 
            btnCerrar.Margin = new global::System.Windows.Forms.Padding(20, 3, 3, 3);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new global::System.Drawing.Size(110, 28);
            btnCerrar.TabIndex = 12;
            btnCerrar.Text = "Cerrar";
            // 
            // lblDesglose
            // 
            lblDesglose.AutoSizeMode = global::DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblDesglose.Dock = global::System.Windows.Forms.DockStyle.Top;
            lblDesglose.Location = new global::System.Drawing.Point(0, 80);
            lblDesglose.Name = "lblDesglose";
            lblDesglose.Padding = new global::System.Windows.Forms.Padding(8, 2, 8, 4);
            lblDesglose.Size = new global::System.Drawing.Size(1100, 19);
            lblDesglose.TabIndex = 2;
            lblDesglose.Text = "";
            // 
            // grid
            // 
            grid.Dock = global::System.Windows.Forms.DockStyle.Fill;
            grid.Location = new global::System.Drawing.Point(0, 99);
            grid.MainView = gridView;
            grid.Name = "grid";
            grid.Size = new global::System.Drawing.Size(1100, 551);
            grid.TabIndex = 3;
            grid.ViewCollection.AddRange(new global::DevExpress.XtraGrid.Views.Base.BaseView[] { gridView });
            // 
            // gridView
            // 
            gridView.FocusRectStyle = global::DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            gridView.GridControl = grid;
            gridView.Name = "gridView";
            gridView.OptionsBehavior.Editable = false;
            gridView.OptionsBehavior.ReadOnly = true;
            gridView.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView.OptionsView.ShowGroupPanel = false;
            gridView.OptionsView.ShowIndicator = false;
            gridView.CustomDrawCell += this.GridView_CustomDrawCell;
            // 
            // FrmMovimientosProveedor
            // 
            ClientSize = new global::System.Drawing.Size(1100, 650);
            Controls.Add(grid);
            Controls.Add(lblDesglose);
            Controls.Add(filaAcciones);
            Controls.Add(filaProveedor);
            Name = "FrmMovimientosProveedor";
            Text = "Movimientos de Proveedores";
            WindowState = global::System.Windows.Forms.FormWindowState.Maximized;
            Load += FrmMovimientosProveedor_Load;
            filaProveedor.ResumeLayout(false);
            filaProveedor.PerformLayout();
            ((global::System.ComponentModel.ISupportInitialize)lueProv.Properties).EndInit();
            filaAcciones.ResumeLayout(false);
            ((global::System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)gridView).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
