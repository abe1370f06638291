/*
 * Records a payment against one outstanding purchase of a supplier, in a DevExpress dialog. On
 * load it fills the payment-method lookup, asks for a supplier if none was given, then loads the
 * supplier name and the purchases that still have a positive balance. Focusing a grid row shows
 * that balance and hands it to the proposed-amount helper, keyed by purchase id and folio.
 * Registering re-reads the balance from the database, plans the cash-drawer effect, asks for
 * confirmation and calls the payment service. It then reloads the list, offers to cancel a small
 * residual balance and prints the receipt; every loader reads the shared supplier id.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dapper;
using Microsoft.Data.SqlClient;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Proveedores
{
    public class FrmPagosProveedor : XtraForm
    {
        /// <summary>
        /// Zero or negative means no supplier is chosen, and every loader and the register button
        /// test for `&lt;= 0`. The constructor sets it and the supplier-selection dialog replaces
        /// it.
        /// </summary>
        private int _proveedorId;

        private System.ComponentModel.IContainer components;
        private PanelControl pnlEncabezado;
        private LabelControl lblProveedor;
        private SimpleButton btnSeleccionarProveedor;
        private GridControl gridControl;
        private GridView gridView;
        private TableLayoutPanel tlpPie;
        private LabelControl lblSaldo;
        private TextEdit txtMonto;
        private SimpleButton btnRegistrarPago;
        private SimpleButton btnCerrar;
        private LabelControl lblFormaPago;
        private LookUpEdit lueFormaPago;

        /// <summary>
        /// Receives `Proponer` with the focused purchase's key and balance, and `Olvidar` at the
        /// start of each reload and whenever no row is focused.
        /// </summary>
        private readonly IxriZo.Helpers.ImportePropuesto _montoPropuesto = new IxriZo.Helpers.ImportePropuesto();

        /// <summary>
        /// `InitializeComponent` must run before `ConfigurarUi`, because the latter wires events on
        /// controls that only exist afterwards. Data loading waits for the `Load` event.
        /// </summary>
        public FrmPagosProveedor(int proveedorId)
        {
            _proveedorId = proveedorId;
            InitializeComponent();
            ConfigurarUi();
            // La computadora recuerda el tamaño, en lugar de nacer del tamaño de la pantalla otra vez.
            IxriZo.Consultas.ConsultaVistasLayoutHelper.Attach(this);
        }

        /// <summary>
        /// The grid helper receives `ActualizarSaldoSeleccionado` as its selection callback, so the
        /// balance label and proposed amount follow the selected row.
        /// </summary>
        private void ConfigurarUi()
        {
            // Clic, casillita y foco de fila: los tres caminos, con una sola definición.
            IxriZo.Reportes.GridViewHelper.ReforzarSeleccion(gridView, ActualizarSaldoSeleccionado);
            btnCerrar.Click += (_, __) => Close();
        }

        /// <summary>
        /// Wired in `InitializeComponent`; refreshes the balance label and proposed amount on every
        /// focus change.
        /// </summary>
        private void GridView_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            ActualizarSaldoSeleccionado();
        }

        /// <summary>
        /// Keeps only methods that both apply to withdrawals and increments and are offered for
        /// supplier payments, projected to `Id`/`Nombre` pairs that become the lookup's value and
        /// display members. When exactly one method survives it is preselected; with zero or
        /// several the user must pick.
        /// </summary>
        private void CargarFormasPago()
        {
            try
            {
                // Solo las que AQUÍ si se pueden usar Y sí salen del cajón. Un pago a crédito no entra.
                var formas = IxriZo.Cajas.FormasPagoFlags.Catalogo()
                    .Where(f => f.AplicaRetirosIncrementos && IxriZo.Cajas.FormasPagoFlags.SeOfreceAlPagarProveedor(f.Id))
                    .Select(f => new { f.Id, f.Nombre }).ToList();

                lueFormaPago.Properties.DataSource = formas;
                lueFormaPago.Properties.DisplayMember = "Nombre";
                lueFormaPago.Properties.ValueMember = "Id";

                if (formas.Count == 1)
                    lueFormaPago.EditValue = formas[0].Id;
            }
            catch (Exception ex)
            {
                // Failures are only logged and not rethrown, so the form still opens. The lookup
                // is then left without a `DataSource`, which `HayFormasQueOfrecer` reports as
                // false.
                Helpers.AppLogger.Debug("[FrmPagosProveedor] catálogo de formas: " + ex.Message);
            }
        }

        /// <summary>La forma elegida, o null si no eligió ninguna. Un pago a proveedor no exige forma.</summary>
        private int? FormaPagoElegida()
        {
            // An empty lookup can hold either null or `DBNull`, and both map to "no method
            // chosen".
            if (lueFormaPago.EditValue != null && lueFormaPago.EditValue != DBNull.Value)
                return Convert.ToInt32(lueFormaPago.EditValue);
            return null;
        }

        /// <summary>Si de verdad se puede pedir una forma (en lugar de esconder la lista)</summary>
        private bool HayFormasQueOfrecer()
        {
            // The `ToList` result implements `ICollection`, so this counts the loaded methods. It
            // is false when the catalog failed to load or filtered down to nothing, and the result
            // feeds both the payment plan and the withdrawal policy.
            return lueFormaPago.Properties.DataSource is System.Collections.ICollection data && data.Count > 0;
        }

        /// <summary>
        /// Methods are loaded first so the lookup is ready before anything else. If the selection
        /// dialog is cancelled, `_proveedorId` stays `&lt;= 0` and the two loaders below show the
        /// "(no seleccionado)" label and an empty grid.
        /// </summary>
        private void FrmPagosProveedor_Load(object sender, EventArgs e)
        {
            CargarFormasPago();
            if (_proveedorId <= 0)
            {
                BtnSeleccionarProveedor_Click(this, EventArgs.Empty);
            }

            CargarProveedor();
            CargarComprasPendientes();
        }

        /// <summary>
        /// A missing supplier row makes `ExecuteScalar` return null, and the label then falls back
        /// to "Proveedor". The "Proveedor:" prefix matters, because the payment confirmation and
        /// the residual offer strip it to recover the name.
        /// </summary>
        private void CargarProveedor()
        {
            if (_proveedorId <= 0)
            {
                lblProveedor.Text = "Proveedor: (no seleccionado)";
                return;
            }

            using var cn = Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("SELECT TOP 1 Nombre FROM Proveedores WHERE IdProveedor = @id", cn);
            cmd.Parameters.AddWithValue("@id", _proveedorId);
            string nombre = cmd.ExecuteScalar()?.ToString() ?? "Proveedor";
            lblProveedor.Text = "Proveedor: " + nombre;
        }

        /// <summary>
        /// Clears the proposed amount before reloading. With no supplier, an empty table replaces
        /// the grid's data.
        /// </summary>
        private void CargarComprasPendientes()
        {
            _montoPropuesto.Olvidar();
            if (_proveedorId <= 0)
            {
                gridControl.DataSource = new DataTable();
                return;
            }

            // Saldo de la compra: probar si hay campo SaldoPendiente, si no usar Total
            string saldoExpr = ColumnaExiste("Compras", "SaldoPendiente") ? "ISNULL(c.SaldoPendiente, c.Total)" : "ISNULL(c.Total, 0)";

            // The lock's clause fragment `cl.Compras` is pasted right after `> 0` in the WHERE
            // clause. It must therefore be empty or carry its own leading operator for the SQL to
            // stay valid.
            var candado = IxriZo.CuentasPorPagar.CandadoCxP.Armar();
            var tabla = new DataTable();
            using (var cn = Helpers.SqlConnectionFactory.OpenNew())
            {
                var cl = candado.Resolver(cn);
                // The same balance expression is used for the shown `Saldo` and for the filter.
                // For example, `SaldoPendiente` NULL with `Total` 500 lists a balance of 500,
                // while `SaldoPendiente` 0 drops the row. Rows come newest first, with ties broken
                // by higher id.
                string qc =
                    $"SELECT c.IdCompra, c.Folio, c.Fecha, c.Total, {saldoExpr} AS Saldo\n" +
                    "FROM Compras c\n" +
                    "WHERE c.IdProveedor = @idProveedor\n" +
                    $"  AND {saldoExpr} > 0{cl.Compras}\n" +
                    "ORDER BY c.Fecha DESC, c.IdCompra DESC";
                using var cmd = new SqlCommand(qc, cn);
                cmd.Parameters.AddWithValue("@idProveedor", _proveedorId);
                var adapter = new SqlDataAdapter(cmd);
                adapter.Fill(tabla);
            }

            // Columns are generated from the bound table, so each is looked up by name before use.
            // `IdCompra` is hidden but is still read through `GetFocusedRowCellValue` for the key
            // and for the payment.
            gridControl.DataSource = tabla;
            if (gridView.Columns["IdCompra"] != null)
                gridView.Columns["IdCompra"].Visible = false;
            if (gridView.Columns["Total"] != null)
                gridView.Columns["Total"].DisplayFormat.FormatString = "N2";
            if (gridView.Columns["Saldo"] != null)
                gridView.Columns["Saldo"].DisplayFormat.FormatString = "N2";

            // La fila se selecciona en un momento (ver GridViewHelper), así que el monto propuesto del
            // renglón no llega siempre por el evento focal: se revisa también al cerrar cada carga.
            ActualizarSaldoSeleccionado();
        }

        /// <summary>
        /// A cancelled dialog returns early, leaving the current supplier and list untouched;
        /// otherwise both are reloaded for the new id.
        /// </summary>
        private void BtnSeleccionarProveedor_Click(object sender, EventArgs e)
        {
            if (!IxriZo.Proveedores.FrmBuscarProveedor.Elegir(this, out int id, out string _)) return;
            _proveedorId = id;
            CargarProveedor();
            CargarComprasPendientes();
        }

        /// <summary>
        /// A negative handle means no data row is focused, for example on an empty grid. A null or
        /// `DBNull` `Saldo` counts as 0. A balance of 1234.5 shows as "Saldo: $1,234.50" under a
        /// culture with comma grouping and a point for decimals.
        /// </summary>
        private void ActualizarSaldoSeleccionado()
        {
            if (gridView.FocusedRowHandle < 0)
            {
                lblSaldo.Text = "Saldo: $0.00";
                _montoPropuesto.Olvidar();
                return;
            }
            object saldoObj = gridView.GetFocusedRowCellValue("Saldo");
            decimal saldo = saldoObj == null || saldoObj == DBNull.Value ? 0m : Convert.ToDecimal(saldoObj);
            lblSaldo.Text = $"Saldo: ${saldo:N2}";
            _montoPropuesto.Proponer(txtMonto, ClaveCompraSeleccionada(), saldo);
        }

        /// <summary>Lo mismo que la caja: la compra elegida, y el único momento de desecharla es cerrar</summary>
        private string ClaveCompraSeleccionada()
        {
            // Key example: `IdCompra` 57 and folio " A-12 " give "57|A-12". A row without an id
            // gives "-|" followed by the folio.
            object id = gridView.GetFocusedRowCellValue("IdCompra");
            string folio = (gridView.GetFocusedRowCellValue("Folio")?.ToString() ?? string.Empty).Trim();
            return (id == null || id == DBNull.Value ? "-" : id.ToString())
                + "|" + folio;
        }

        /// <summary>
        /// Every guard below returns before anything is written: supplier, focused row, permission,
        /// amount, current balance, cash-drawer checks and confirmation.
        /// </summary>
        private void BtnRegistrarPago_Click(object sender, EventArgs e)
        {
            if (_proveedorId <= 0)
            {
                XtraMessageBox.Show("Seleccione un proveedor.", "Pagos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (gridView.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show("Seleccione una compra.", "Pagos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The permission check comes after the cheap selection checks and before the amount is
            // parsed.
            if (!Security.RoleGuard.RequirePermission(this, "FUNC_CXP_REGISTRAR_PAGO", "Registrar un pago al proveedor"))
                return;

            // 28-VIII: el monto se valida con NumberStyles + CurrentCulture y un fallo es visible.
            const System.Globalization.NumberStyles estiloMonto =
                System.Globalization.NumberStyles.AllowDecimalPoint
                | System.Globalization.NumberStyles.AllowThousands
                | System.Globalization.NumberStyles.AllowLeadingSign
                | System.Globalization.NumberStyles.AllowTrailingSign
                | System.Globalization.NumberStyles.AllowLeadingWhite
                | System.Globalization.NumberStyles.AllowTrailingWhite
                | System.Globalization.NumberStyles.AllowCurrencySymbol;
            string textoMonto = (txtMonto.Text ?? string.Empty).Trim();
            // Parsing tries the current culture first, then strips "$" and tries the invariant
            // culture. A sign is accepted by the parse, so "-5" or "0" parse fine but are rejected
            // by `monto <= 0` with the same warning.
            if (!(decimal.TryParse(textoMonto, estiloMonto, System.Globalization.CultureInfo.CurrentCulture, out decimal monto)
                  || decimal.TryParse(textoMonto.Replace("$", string.Empty), estiloMonto,
                                      System.Globalization.CultureInfo.InvariantCulture, out monto))
                || monto <= 0m)
            {
                XtraMessageBox.Show(this, "«" + textoMonto + "» no es un monto válido: escriba cuánto se le paga, mayor que cero.",
                    "Pagos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtMonto.Focus();
                txtMonto.SelectAll();
                return;
            }

            // A row is known to be focused here, checked above.
            int idCompra = Convert.ToInt32(gridView.GetFocusedRowCellValue("IdCompra"));

            // Candado de saldos: lo que se le va a deber no puede ser mayor a lo que se debía ahora.
            decimal saldoActual;
            // The balance is re-read with the same `SaldoPendiente`/`Total` choice the list uses.
            // A missing row yields 0, so any positive amount is then rejected. If the query
            // throws, the balance falls back to the grid's `Saldo` value from the last load.
            try
            {
                string saldoExprV = ColumnaExiste("Compras", "SaldoPendiente") ? "ISNULL(SaldoPendiente, Total)" : "ISNULL(Total, 0)";
                using var cnV = Helpers.SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand("SELECT " + saldoExprV + " FROM Compras WITH (UPDLOCK, ROWLOCK) WHERE IdCompra = @id", cnV);
                cmd.Parameters.AddWithValue("@id", idCompra);
                object r = cmd.ExecuteScalar();
                saldoActual = (r == null || r == DBNull.Value) ? 0m : Convert.ToDecimal(r);
            }
            catch
            {
                saldoActual = Convert.ToDecimal(gridView.GetFocusedRowCellValue("Saldo"));
            }

            // Example: the grid showed 1000, but the database now holds 300; a payment of 500 is
            // refused and the list reloads so the new balance is shown.
            if (monto > saldoActual)
            {
                XtraMessageBox.Show($"El monto (${monto:N2}) no puede ser mayor al saldo pendiente actual (${saldoActual:N2}).\n" +
                                    "Es posible que otro usuario haya registrado un pago. Recargue la pantalla.",
                                "Pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                CargarComprasPendientes();
                return;
            }

            // Candado de caja, antes del confirmar: o se verifica y se sabe qué hacer, o se avisa que no se
            // pudo verificar.
            int? formaPagoId = FormaPagoElegida();
            // The plan combines the amount, the chosen method, whether purchases discount the cash
            // drawer, whether that method supports withdrawals, and whether any methods were
            // offered. Its flags pick the branch below, and the same plan is passed unchanged to
            // the service.
            bool descuenta       = Compras.CompraCajaConfig.DescuentaCaja();
            bool soportaRetiro   = formaPagoId.HasValue && Cajas.FormasPagoFlags.AplicaRetirosIncrementos(formaPagoId.Value);
            var planPago = IxriZo.Core.Compras.PagoProveedorCajaPlan.Planear("Pago", monto, formaPagoId, descuenta, soportaRetiro, HayFormasQueOfrecer());
            if (planPago.ExigeCajaAbierta)
            {
                // Aborts unless the drawer for the program's store and register is open.
                if (!Cajas.CajaService.RequiereCajaAbierta(this, Program.IdTienda, Program.IdCaja))
                    return;

                // A blocked verdict shows its reason and moves focus to the method lookup. A
                // verdict that requires confirmation asks Yes/No with No as the default.
                var veredictoRetiro = Cajas.RetiroPolitica.Evaluar(planPago.Monto, planPago.IdFormaPago, HayFormasQueOfrecer(), true, Program.IdTienda, Program.IdCaja);
                if (veredictoRetiro.EsBloqueado)
                {
                    XtraMessageBox.Show(veredictoRetiro.Motivo, "Pago no permitido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    lueFormaPago.Focus();
                    return;
                }
                if (veredictoRetiro.RequiereConfirmar && XtraMessageBox.Show(veredictoRetiro.Motivo, "Confirmar pago",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }
            else if (descuenta)
            {
                // Cae AQUÍ con una forma que no se puede retirar, o sin forma elegida. Se le DICE.
                XtraMessageBox.Show("Este pago no va a salir de la caja:\n\n" + planPago.Motivo,
                    "El pago no llegará al corte", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Reached when the drawer is discounted but the plan needs no open drawer, and the
                // warning is shown in every such case. Without a method the payment stops so one
                // can be picked; with a non-withdrawable method it continues after the warning.
                if (!formaPagoId.HasValue)
                {
                    lueFormaPago.Focus();
                    return;
                }
            }

            // Stays null until the service returns. The general catch uses it to tell the user
            // whether the payment was recorded, and the receipt printing after the `try` depends
            // on it.
            ResultadoPagoProv resultadoPago = null;
            // The name comes from the header label minus its "Proveedor:" prefix.
            string nombreProveedor = (lblProveedor?.Text ?? string.Empty).Replace("Proveedor:", "").Trim();
            string folioCompra = gridView.GetFocusedRowCellValue("Folio")?.ToString() ?? string.Empty;
            string strInfoPago = (lueFormaPago?.Text ?? string.Empty).Trim();
            string strConfirmarPago = $"¿Registrar el pago?\n\nProveedor: {nombreProveedor}\nCompra: {folioCompra}\nMonto: ${monto:N2}"
                + (strInfoPago.Length > 0 ? "\nForma: " + strInfoPago : string.Empty);

            // Confirmation defaults to No, so pressing Enter does not register the payment.
            if (XtraMessageBox.Show(this, strConfirmarPago, "Confirmar pago",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            try
            {
                // The purchase id and the cash plan travel with the payment, so the service
                // applies both the supplier account and the drawer effect.
                resultadoPago = MovimientosProveedoresService.RegistrarPago(
                    _proveedorId,
                    monto,
                    formaPagoId,
                    idCompra: idCompra,
                    concepto: "Pago desde compras",
                    observaciones: "Pago desde compras",
                    idUsuario: Program.UsuarioActual?.IdUsuario,
                    usuarioNombre: Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario,
                    planCaja: planPago);

                // Después del commit: el monto propuesto ya se consumió y la lista trae el saldo real.
                txtMonto.Text = "0.00";
                // The reload shows the purchase's new balance, or drops the purchase when its
                // balance reaches zero.
                CargarComprasPendientes();
                // Shows the folio when the service returned one, plus any cash-drawer notice it
                // produced.
                XtraMessageBox.Show(
                    (string.IsNullOrWhiteSpace(resultadoPago.Folio) ? "Pago registrado." : $"Pago {resultadoPago.Folio} registrado.")
                    + (resultadoPago.AvisoCaja.Length > 0 ? "\n" + resultadoPago.AvisoCaja : string.Empty),
                    "Pagos", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Runs after the success message. It has its own `try`, so its failures never
                // reach the catches below.
                OfrecerCancelarSaldoResidual(idCompra);
            }
            catch (PagoProveedorRechazadoException ex)
            {
                // Se le dice POR QUÉ. Y se recarga: si hay una disputa, la compra deja de estar en la lista
                // de pagables.
                Helpers.AppLogger.Info("[FrmPagosProveedor] pago rechazado: " + ex.Message);
                // The rejection reason is shown as is, and the list reloads so purchases that are
                // no longer payable disappear.
                XtraMessageBox.Show(ex.Message, "Pago no registrado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                CargarComprasPendientes();
            }
            catch (Exception ex)
            {
                // Sin esto la ventana se cierra sin dejar rastro y el usuario no sabe si el pago se aplicó.
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmPagosProveedor.BtnRegistrarPago_Click",
                    resultadoPago == null
                        ? "No se registró el pago: ni la cuenta del proveedor ni la caja cambiaron."
                        : "El pago SÍ quedó registrado, pero no se pudo actualizar la pantalla. No lo registre de nuevo.", ex);
            }

            // FUERA del try: el pago YA quedó registrado; el recibo se imprime después. SI.26-IV.
            if (resultadoPago != null)
                ReciboPagoProveedorUi.ImprimirTrasPago(this, resultadoPago.IdPagoProveedor, resultadoPago.Folio);
        }

        /// <summary>Si el pago dejó un saldo residual bajo el máximo, se ofrece cancelarlo. Nunca
        /// automático: el usuario decide y el saldo queda asentado en el estado de cuenta con su motivo.</summary>
        private void OfrecerCancelarSaldoResidual(int idCompra)
        {
            // A maximum of zero or less turns the offer off. The plan weighs the supplier's
            // balance, obtained under the same payables lock the list uses, against that maximum.
            // The user then gets a No-default Yes/No question and a separate permission check
            // before a "Descuento" movement for the planned amount is recorded. That movement is
            // linked to the purchase when its id is positive.
            try
            {
                decimal maximo = Clientes.SaldoResidualConfig.MaximoProveedores;
                if (maximo <= 0) return;
                string nombre = (lblProveedor?.Text ?? string.Empty).Replace("Proveedor:", "").Trim();
                var plan = Core.Cobranza.SaldoResidualPlan.Evaluar(
                    MovimientosProveedoresService.ObtenerSaldoSegunAlcance(_proveedorId, IxriZo.CuentasPorPagar.CandadoCxP.Armar()), maximo, nombre);
                if (!plan.HayQueOfrecer) return;

                if (XtraMessageBox.Show(
                        plan.Motivo + Environment.NewLine + Environment.NewLine +
                        "¿Darlo por saldado? Queda asentado en el estado de cuenta con su motivo.",
                        "Saldo residual", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                    != DialogResult.Yes) return;
                if (!Security.RoleGuard.RequirePermission(this, "FUNC_CXP_DESCUENTO",
                        $"Cancelar el saldo residual de {plan.ImporteACancelar:C2}")) return;

                MovimientosProveedoresService.RegistrarMovimiento(
                    _proveedorId, "Descuento", plan.ImporteACancelar, idCompra > 0 ? (int?)idCompra : null,
                    referencia: Core.Cobranza.SaldoResidualPlan.Referencia(idCompra > 0 ? idCompra.ToString() : string.Empty),
                    observaciones: "CANCELACION SALDO RESIDUAL",
                    idUsuario: Program.UsuarioActual?.IdUsuario);
                CargarComprasPendientes();
            }
            catch (Exception exR)
            {
                // Failures here are only logged as warnings, because the payment itself is already
                // recorded and shown.
                Helpers.AppLogger.Warn("[FrmPagosProveedor] saldo residual: " + exR.Message);
            }
        }

        /// <summary>
        /// `COL_LENGTH` yields NULL when the table or column is missing, and the query maps that to
        /// 0 or 1. With a transaction the command runs on that transaction's connection; otherwise
        /// a new connection is opened for the single check.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna, Microsoft.Data.SqlClient.SqlTransaction trx = null)
        {
            const string sql = "SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END";
            if (trx != null) { using var cmd = new SqlCommand(sql, trx.Connection, trx); return ColPorBytes(cmd, tabla, columna); }
            using var cn = Helpers.SqlConnectionFactory.OpenNew();
            using var cmd2 = new SqlCommand(sql, cn); return ColPorBytes(cmd2, tabla, columna);
        }

        /// <summary>
        /// Adds its parameters to the given command, so each command can be used only once.
        /// Example: ("Compras", "SaldoPendiente") checks `COL_LENGTH('dbo.Compras',
        /// 'SaldoPendiente')`. A null scalar counts as 0, giving false.
        /// </summary>
        internal static bool ColPorBytes(SqlCommand cmd, string tabla, string columna)
        {
            cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Disposes the designer container before the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is added first and the header last, so docking places the header at the top,
        /// the footer at the bottom and lets the grid fill the rest. Row 0 of the footer holds the
        /// balance label across all six columns. Row 1 holds the amount, the method label and
        /// lookup, the register button, a stretching spacer and the close button. The grid is
        /// read-only, and the lookup blocks typing so a value can only come from the list.
        /// </summary>
        private void InitializeComponent()
        {
            pnlEncabezado = new PanelControl();
            lblProveedor = new LabelControl();
            btnSeleccionarProveedor = new SimpleButton();
            gridControl = new GridControl();
            gridView = new GridView();
            tlpPie = new TableLayoutPanel();
            lblSaldo = new LabelControl();
            txtMonto = new TextEdit();
            lblFormaPago = new LabelControl();
            lueFormaPago = new LookUpEdit();
            btnRegistrarPago = new SimpleButton();
            btnCerrar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)pnlEncabezado).BeginInit();
            pnlEncabezado.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControl).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView).BeginInit();
            tlpPie.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtMonto.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueFormaPago.Properties).BeginInit();
            SuspendLayout();

            // pnlEncabezado
            pnlEncabezado.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlEncabezado.Controls.Add(lblProveedor);
            pnlEncabezado.Controls.Add(btnSeleccionarProveedor);
            pnlEncabezado.Dock = DockStyle.Top;
            pnlEncabezado.Location = new Point(12, 0);
            pnlEncabezado.Name = "pnlEncabezado";
            pnlEncabezado.Padding = new Padding(0, 8, 0, 4);
            pnlEncabezado.Size = new Size(875, 40);
            pnlEncabezado.TabIndex = 0;

            // lblProveedor
            lblProveedor.Appearance.Font = new Font("Tahoma", 10f, FontStyle.Bold);
            lblProveedor.Appearance.Options.UseFont = true;
            lblProveedor.Appearance.Options.UseTextOptions = true;
            lblProveedor.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblProveedor.AutoSizeMode = LabelAutoSizeMode.None;
            lblProveedor.Dock = DockStyle.Fill;
            lblProveedor.Location = new Point(0, 8);
            lblProveedor.Name = "lblProveedor";
            lblProveedor.Size = new Size(728, 28);
            lblProveedor.TabIndex = 0;
            lblProveedor.Text = "Proveedor:";

            // btnSeleccionarProveedor
            btnSeleccionarProveedor.Dock = DockStyle.Right;
            btnSeleccionarProveedor.Location = new Point(728, 8);
            btnSeleccionarProveedor.Name = "btnSeleccionarProveedor";
            btnSeleccionarProveedor.Size = new Size(147, 28);
            btnSeleccionarProveedor.TabIndex = 1;
            btnSeleccionarProveedor.Text = "Seleccionar proveedor";
            btnSeleccionarProveedor.Click += BtnSeleccionarProveedor_Click;

            // gridControl
            gridControl.Dock = DockStyle.Fill;
            gridControl.Location = new Point(12, 40);
            gridControl.MainView = gridView;
            gridControl.Name = "gridControl";
            gridControl.Size = new Size(875, 380);
            gridControl.TabIndex = 1;
            gridControl.ViewCollection.AddRange(new BaseView[] { gridView });

            // gridView
            gridView.GridControl = gridControl;
            gridView.Name = "gridView";
            gridView.OptionsBehavior.Editable = false;
            gridView.OptionsView.ShowGroupPanel = false;
            gridView.FocusedRowChanged += GridView_FocusedRowChanged;

            // tlpPie
            tlpPie.ColumnCount = 6;
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 153f));
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 97f));
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 193f));
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f));
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115f));
            tlpPie.Controls.Add(lblSaldo, 0, 0);
            tlpPie.Controls.Add(txtMonto, 0, 1);
            tlpPie.Controls.Add(lblFormaPago, 1, 1);
            tlpPie.Controls.Add(lueFormaPago, 2, 1);
            tlpPie.Controls.Add(btnRegistrarPago, 3, 1);
            tlpPie.Controls.Add(btnCerrar, 5, 1);
            tlpPie.Dock = DockStyle.Bottom;
            tlpPie.Location = new Point(12, 420);
            tlpPie.Name = "tlpPie";
            tlpPie.Padding = new Padding(0, 12, 0, 16);
            tlpPie.RowCount = 2;
            tlpPie.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            tlpPie.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            tlpPie.Size = new Size(875, 100);
            tlpPie.TabIndex = 2;
            tlpPie.SetColumnSpan(lblSaldo, 6);

            // lblSaldo
            lblSaldo.Anchor = AnchorStyles.Left;
            lblSaldo.Appearance.Font = new Font("Tahoma", 10f, FontStyle.Bold);
            lblSaldo.Appearance.Options.UseFont = true;
            lblSaldo.Margin = new Padding(0, 3, 3, 3);
            lblSaldo.Name = "lblSaldo";
            lblSaldo.TabIndex = 0;
            lblSaldo.Text = "Saldo: $0.00";

            // txtMonto
            txtMonto.Anchor = AnchorStyles.Left;
            txtMonto.Margin = new Padding(0, 3, 13, 3);
            txtMonto.Name = "txtMonto";
            txtMonto.Properties.NullText = "0.00";
            txtMonto.Size = new Size(140, 24);
            txtMonto.TabIndex = 1;

            // lblFormaPago
            lblFormaPago.Anchor = AnchorStyles.Left;
            lblFormaPago.Margin = new Padding(0, 3, 3, 3);
            lblFormaPago.Name = "lblFormaPago";
            lblFormaPago.TabIndex = 2;
            lblFormaPago.Text = "Forma de pago:";

            // lueFormaPago
            lueFormaPago.Anchor = AnchorStyles.Left;
            lueFormaPago.Margin = new Padding(0, 3, 13, 3);
            lueFormaPago.Name = "lueFormaPago";
            lueFormaPago.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            lueFormaPago.Properties.NullText = "(Seleccione)";
            lueFormaPago.Properties.ShowHeader = false;
            lueFormaPago.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            lueFormaPago.Size = new Size(180, 24);
            lueFormaPago.TabIndex = 3;

            // btnRegistrarPago
            btnRegistrarPago.Anchor = AnchorStyles.Left;
            btnRegistrarPago.Margin = new Padding(0, 3, 0, 3);
            btnRegistrarPago.Name = "btnRegistrarPago";
            btnRegistrarPago.Size = new Size(140, 30);
            btnRegistrarPago.TabIndex = 4;
            btnRegistrarPago.Text = "Registrar Pago";
            btnRegistrarPago.Click += BtnRegistrarPago_Click;

            // btnCerrar
            btnCerrar.Anchor = AnchorStyles.Right;
            btnCerrar.Margin = new Padding(0, 3, 0, 3);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(115, 30);
            btnCerrar.TabIndex = 5;
            btnCerrar.Text = "Cerrar";

            // FrmPagosProveedor
            ClientSize = new Size(900, 520);
            Controls.Add(gridControl);
            Controls.Add(tlpPie);
            Controls.Add(pnlEncabezado);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmPagosProveedor";
            Padding = new Padding(12, 0, 13, 0);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Pagos a Proveedores";
            Load += FrmPagosProveedor_Load;

            ((System.ComponentModel.ISupportInitialize)pnlEncabezado).EndInit();
            pnlEncabezado.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControl).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView).EndInit();
            tlpPie.ResumeLayout(false);
            tlpPie.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtMonto.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueFormaPago.Properties).EndInit();
            ResumeLayout(false);
        }
    }
}
