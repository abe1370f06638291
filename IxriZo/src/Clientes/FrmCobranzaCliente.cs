/*
 * Lets a cashier collect payments against a customer's account by ticking pending documents in a
 * grid. Load fills the payment methods, opens the customer search when none was passed, and builds
 * _dtVentas either from the movements table or from Ventas and Pagos, adding a synthetic
 * initial-balance row when one is pending. Ticking or editing rows recomputes the read-only total,
 * and _rellenandoCobro mutes the cell-change handler while code writes cells. Registering builds a
 * plan that sets aside invoiced documents for the payment complement, then checks permissions,
 * points, vale and the open cash register. It then writes in one transaction, prints, offers
 * residual cancellation and reloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Diagnostico;
using IxriZo.Configuracion;
using IxriZo.Reportes;
using IxriZo.Cajas;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Cobranza con estado de cuenta del cliente.
    /// Grid de pendientes + resumen + recibo.
    /// </summary>
    public class FrmCobranzaCliente : XtraForm
    {
        #region Campos Privados
        /// <summary>
        /// Customer whose account is shown. A value of 0 or less means none is selected, and every
        /// loader checks this before querying. Only the search dialog's Seleccionar changes it
        /// after construction.
        /// </summary>
        private int _clienteId = 0;
        /// <summary>
        /// Code of the last vale read in this form. It is handed to FrmPagoConVale as the starting
        /// code, so a second payment with the same vale needs no rereading, and it is cleared when
        /// another customer is chosen.
        /// </summary>
        private string? _folioVale = null;
        /// <summary>
        /// Names of the two columns PrepararColumnasCobro appends to the grid table: a bool that
        /// marks the row for charging and a decimal amount to apply to it.
        /// </summary>
        private const string ColIncluir = "Incluir";
        private const string ColAplicar = "Aplicar";
        /// <summary>
        /// Set to true while code itself writes Incluir or Aplicar, so GridCobro_CellValueChanged
        /// returns at once instead of reacting to those writes and re-entering.
        /// </summary>
        private bool _rellenandoCobro = false;
        /// <summary>
        /// Data source of the grid, replaced by a new table on every load. TotalCobro,
        /// RecortarMarcados and DocumentosMarcados read the marks from here rather than from the
        /// grid view.
        /// </summary>
        private DataTable _dtVentas = new DataTable();
        /// <summary>
        /// Raw payment-method rows from the last CargarFormasPago. The combo is filled from a
        /// filtered subset of them.
        /// </summary>
        private DataTable _dtFormasPago = new DataTable();

        private System.ComponentModel.IContainer? components = null;
        private TableLayoutPanel tablaEncabezado;
        private LabelControl lblCliente;
        private SimpleButton btnSeleccionarCliente;
        private DevExpress.XtraGrid.GridControl gridControl;
        private GridView gridView;
        private TableLayoutPanel tablaPie;
        private LabelControl lblSaldo;
        private LabelControl lblOrigenCobro;
        private LabelControl lblTotalCobro;
        private LabelControl lblFormaPago;
        private TextEdit txtMonto;
        private ComboBoxEdit cmbFormaPago;
        private SimpleButton btnRegistrarAbono;
        private SimpleButton btnPlazoPactado;
        private SimpleButton btnCerrar;
        #endregion

        #region Constructor
        /// <summary>
        /// clienteId may be 0 or negative; the Load handler then opens the customer search before
        /// loading anything.
        /// </summary>
        public FrmCobranzaCliente(int clienteId)
        {
            _clienteId = clienteId;
            InitializeComponent();
            // Must run after InitializeComponent, because it attaches handlers to gridView and
            // btnCerrar, which are created there.
            ConfigurarUi();
        }
        #endregion

        #region Inicialización de UI
        private void ConfigurarUi()
        {
            // The focus-change handler and the helper both call ActualizarSaldoSeleccionado, so
            // the balance and origin labels follow whichever row is focused.
            this.gridView.FocusedRowChanged += (s, e) => ActualizarSaldoSeleccionado();
            GridViewHelper.ReforzarSeleccion(this.gridView, ActualizarSaldoSeleccionado);

            this.btnCerrar.Click += (s, e) => Close();
        }
        #endregion

        #region Eventos de Ciclo de Vida
        /// <summary>
        /// Payment methods are loaded first, so the combo is filled even if no customer gets
        /// chosen. If the search dialog is cancelled, _clienteId stays at 0 and the two loads below
        /// show the not-selected label and an empty grid.
        /// </summary>
        private void FrmCobranzaCliente_Load(object? sender, EventArgs e)
        {
            CargarFormasPago();

            if (_clienteId <= 0)
            {
                BtnSeleccionarCliente_Click(this, EventArgs.Empty);
            }

            CargarCliente();
            CargarVentasCredito();
        }
        #endregion

        #region Carga de Datos
        /// <summary>
        /// Shows the customer's name and, when available, their type in the header label. With no
        /// customer it shows a placeholder, and any database failure leaves just "Cliente".
        /// </summary>
        private void CargarCliente()
        {
            if (_clienteId <= 0)
            {
                this.lblCliente.Text = "Cliente: (no seleccionado)";
                return;
            }

            try
            {
                using var cn = SqlConnectionFactory.OpenNew("CargarCliente");
                // The extra type column is appended by SelectComa. Ordinal 1 is read below only
                // when TipoClienteReporte.Disponible is true, so the reader never touches a column
                // the query may lack.
                using var cmd = new SqlCommand(
                    "SELECT ISNULL(Nombre,'') AS Nombre" + Consultas.TipoClienteReporte.SelectComa("TipoCliente", "Tipo") + " FROM Clientes WHERE IdCliente = @id", cn);
                cmd.Parameters.AddWithValue("@id", _clienteId);

                string nombreCliente = "Cliente";
                string tipoCliente = "";
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        nombreCliente = reader.IsDBNull(0) ? "Cliente" : reader.GetString(0);
                        if (Consultas.TipoClienteReporte.Disponible && !reader.IsDBNull(1))
                            tipoCliente = reader.GetString(1);
                    }
                }
                // The type appears in brackets after the name only when a non-empty value was
                // read. Otherwise the label is just "Cliente: name".
                this.lblCliente.Text = tipoCliente.Length == 0
                    ? $"Cliente: {nombreCliente}"
                    : $"Cliente: {nombreCliente}   [{tipoCliente}]";
            }
            catch
            {
                this.lblCliente.Text = "Cliente";
            }
        }

        /// <summary>
        /// Rebuilds the grid of pending documents. When a movements table exists, balances come
        /// from it, grouped per sale and reference. Otherwise they are computed from Ventas minus
        /// the Pagos rows. Both paths add the initial-balance row, reset the charge columns, bind
        /// the table, set captions and refresh the labels.
        /// </summary>
        private void CargarVentasCredito()
        {
            // With no customer, an empty table is bound so that the total and the labels reset to
            // zero instead of showing the previous customer's data.
            if (_clienteId <= 0)
            {
                _dtVentas = new DataTable();
                this.gridControl.DataSource = _dtVentas;
                ActualizarTotalCobro();
                ActualizarSaldoSeleccionado();
                return;
            }

            // Returns the first existing name from a fixed list, or null. A null result sends the
            // load to the Ventas and Pagos path further down.
            string? tablaMov = ResolverTablaMovimientosClientes();

            if (!string.IsNullOrWhiteSpace(tablaMov))
            {
                // Una factura ya timbrada no es cobrable aqui: su saldo lo lleva el
                // complemento de pago, y cobrarla aqui la dejaria cobrada dos veces.
                string condFacturado;
                // The connection is used only to detect how invoicing is stored, and it is closed
                // before the main query. The IdVenta IS NULL branch lets manual charges without a
                // sale pass, whatever their invoice state.
                using (var cnDet = SqlConnectionFactory.OpenNew("CargarVentasCredito"))
                {
                    condFacturado = " AND (m.IdVenta IS NULL OR " + IxriZo.Core.Fiscal.VentaFacturada.CondicionNoFacturado(
                        IxriZo.CFDI.VentaFacturadaService.Detectar(cnDet), "v", incluirOrigen: true) + ")";
                }

                // Groups movements by sale and reference. Total counts only Cargo rows and Pagado
                // counts only Abono rows, but Saldo subtracts every non-Cargo row. Example:
                // charges of 1000 and an abono of 300 give Total 1000, Pagado 300 and Saldo 700.
                // HAVING drops groups whose Saldo is 0 or negative, so paid-off documents
                // disappear. A blank reference becomes VTA-id, or (SIN REFERENCIA) when there is
                // no sale.
                string sqlMov = $@"SELECT
                                MAX(m.IdVenta) AS IdVenta,
                                CASE
                                    WHEN ISNULL(MAX(m.Referencia), '') = ''
                                        THEN CASE WHEN MAX(m.IdVenta) IS NULL THEN '(SIN REFERENCIA)' ELSE CONCAT('VTA-', MAX(m.IdVenta)) END
                                    ELSE MAX(m.Referencia)
                                END AS Folio,
                                CAST(MAX(m.Fecha) AS DATE) AS Fecha,
                                SUM(CASE WHEN m.TipoMovimiento = 'Cargo' THEN ISNULL(m.Monto, 0) ELSE 0 END) AS Total,
                                SUM(CASE WHEN m.TipoMovimiento = 'Abono' THEN ISNULL(m.Monto, 0) ELSE 0 END) AS Pagado,
                                SUM(CASE WHEN m.TipoMovimiento = 'Cargo' THEN ISNULL(m.Monto, 0) ELSE -ISNULL(m.Monto, 0) END) AS Saldo
                           FROM dbo.[{tablaMov}] m
                           LEFT JOIN Ventas v ON v.IdVenta = m.IdVenta
                           WHERE m.IdCliente = @clienteId
                             AND ISNULL(m.Activo, 1) = 1
                             {condFacturado}
                           GROUP BY m.IdVenta, m.Referencia
                           HAVING SUM(CASE WHEN m.TipoMovimiento = 'Cargo' THEN ISNULL(m.Monto, 0) ELSE -ISNULL(m.Monto, 0) END) > 0
                           ORDER BY Fecha DESC";

                // The table name inside the SQL comes only from the fixed candidate list in
                // ResolverTablaMovimientosClientes. The customer id goes in as a parameter.
                using var cnMov = SqlConnectionFactory.OpenNew("CargarVentasCredito");
                using var cmdMov = new SqlCommand(sqlMov, cnMov) ;
                cmdMov.Parameters.AddWithValue("@clienteId", _clienteId);

                _dtVentas = new DataTable();
                new SqlDataAdapter(cmdMov).Fill(_dtVentas);
                // The initial-balance row is appended before PrepararColumnasCobro, so it also
                // starts unmarked with an amount of 0.
                AgregarRenglonSaldoInicialPendiente(_dtVentas);
                PrepararColumnasCobro(_dtVentas);
                gridControl.DataSource = _dtVentas;

                // IdVenta is hidden but stays in the table. DocumentosMarcados,
                // EsRenglonSaldoInicialSeleccionado and the agreed-term button all read it.
                if (this.gridView.Columns["IdVenta"] != null) this.gridView.Columns["IdVenta"].Visible = false;
                if (this.gridView.Columns["Folio"] != null) this.gridView.Columns["Folio"].Caption = "Folio/Referencia";
                if (this.gridView.Columns["Fecha"] != null) this.gridView.Columns["Fecha"].Caption = "Fecha";
                if (this.gridView.Columns["Total"] != null)
                {
                    this.gridView.Columns["Total"].Caption = "Cargo";
                    this.gridView.Columns["Total"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    this.gridView.Columns["Total"].DisplayFormat.FormatString = "N2";
                }
                if (this.gridView.Columns["Pagado"] != null)
                {
                    this.gridView.Columns["Pagado"].Caption = "Abonado";
                    this.gridView.Columns["Pagado"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    this.gridView.Columns["Pagado"].DisplayFormat.FormatString = "N2";
                }
                if (this.gridView.Columns["Saldo"] != null)
                {
                    this.gridView.Columns["Saldo"].Caption = "Saldo";
                    this.gridView.Columns["Saldo"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    this.gridView.Columns["Saldo"].DisplayFormat.FormatString = "N2";
                }

                // Locks every column except the two charge columns and recomputes the total. It
                // must run after binding, because it works on the grid's generated columns.
                ConfigurarColumnasCobro();
                ActualizarSaldoSeleccionado();
                // Skips the Ventas and Pagos query below, which serves only when no movements
                // table exists.
                return;
            }

            // Fallback legado: ventas + pagos (soporta DBs viejas sin Monto).
            string? columnaMonto = ColumnaExiste("Pagos", "Monto") ? "Monto"
                                 : ColumnaExiste("Pagos", "Importe") ? "Importe"
                                 : null;

            // Each schema probe opens its own connection. The results decide which optional
            // columns and filters the query uses.
            bool tienePagosTipo = ColumnaExiste("Pagos", "Tipo");
            bool tieneVentasIdFormaPago = ColumnaExiste("Ventas", "IdFormaPago");
            bool tieneFormasPagoCreditoClientes = ColumnaExiste("FormasPago", "CreditoClientes");

            // When Pagos has neither amount column, payments count as 0, so Saldo equals Total for
            // every sale.
            string? expresionMonto = string.IsNullOrWhiteSpace(columnaMonto)
                ? "0"
                : $"ISNULL(p.[{columnaMonto}], 0)";

            // When Pagos has a Tipo column, only rows typed Pago (or with no type) reduce the
            // balance. Rows of any other type add 0.
            string expresionPago = tienePagosTipo
                ? $"CASE WHEN ISNULL(p.Tipo, 'Pago') = 'Pago' THEN {expresionMonto} ELSE 0 END"
                : expresionMonto;

            string joinFormasCredito = string.Empty;
            string whereCredito = string.Empty;
            // The credit filter applies only when both Ventas.IdFormaPago and
            // FormasPago.CreditoClientes exist. It keeps sales paid with a method flagged as
            // customer credit. Without both columns, no sale is excluded for its payment method.
            if (tieneVentasIdFormaPago)
            {
                if (tieneFormasPagoCreditoClientes)
                {
                    joinFormasCredito = " LEFT JOIN FormasPago fp ON fp.IdFormaPago = v.IdFormaPago ";
                    whereCredito = " AND ISNULL(fp.CreditoClientes, 0) = 1";
                }
                else
                {
                    whereCredito = string.Empty;
                }
            }

            // Misma regla que arriba: una factura ya timbrada no se cobra aqui,
            // la cobra el complemento de pago.
            string whereFacturado;
            // The invoiced-document clause is built from the resolved link and from whether
            // Facturas has IdClienteDeudor, on a short-lived connection of its own.
            using (var cnLib = SqlConnectionFactory.OpenNew("CargarVentasCredito"))
            {
                string ligaDeudor = IxriZo.Cobranza.CobranzaDeudorSql.ResolverLiga(cnLib);
                whereFacturado = IxriZo.Cobranza.CobranzaDeudorSql.Clausula(
                    ColumnaExiste("Facturas", "IdClienteDeudor"), ligaDeudor);
            }

            // Pagado sums the payment expression over the joined Pagos rows, and Saldo is Total
            // minus that sum. Example: a sale of 500 with payments of 200 and 100 gives Pagado 300
            // and Saldo 200. A sale with no payments shows Pagado 0 through the ISNULL. HAVING
            // keeps only positive balances, newest first, with IdVenta breaking ties on the same
            // date.
            string sql = $@"SELECT
                                v.IdVenta,
                                v.Folio,
                                v.Fecha,
                                v.Total,
                                ISNULL(SUM({expresionPago}), 0) AS Pagado,
                                (v.Total - ISNULL(SUM({expresionPago}), 0)) AS Saldo
                           FROM Ventas v
                           {joinFormasCredito}
                           LEFT JOIN Pagos p ON p.IdVenta = v.IdVenta
                           WHERE v.Cancelada = 0
                             {whereFacturado}
                             {whereCredito}
                           GROUP BY v.IdVenta, v.Folio, v.Fecha, v.Total
                           HAVING (v.Total - ISNULL(SUM({expresionPago}), 0)) > 0
                           ORDER BY v.Fecha DESC, v.IdVenta DESC";

            using var cn = SqlConnectionFactory.OpenNew("CargarVentasCredito");
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@clienteId", _clienteId);

            _dtVentas = new DataTable();
            new SqlDataAdapter(cmd).Fill(_dtVentas);

            AgregarRenglonSaldoInicialPendiente(_dtVentas);
            PrepararColumnasCobro(_dtVentas);
            gridControl.DataSource = _dtVentas;

            // This path labels the columns Total and Pagado, while the movements path labels them
            // Cargo and Abonado. The formats are the same.
            if (this.gridView.Columns["IdVenta"] != null) this.gridView.Columns["IdVenta"].Visible = false;
            if (this.gridView.Columns["Folio"] != null) this.gridView.Columns["Folio"].Caption = "Folio";
            if (this.gridView.Columns["Fecha"] != null) this.gridView.Columns["Fecha"].Caption = "Fecha";
            if (this.gridView.Columns["Total"] != null)
            {
                this.gridView.Columns["Total"].Caption = "Total";
                this.gridView.Columns["Total"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                this.gridView.Columns["Total"].DisplayFormat.FormatString = "N2";
            }
            if (this.gridView.Columns["Pagado"] != null)
            {
                this.gridView.Columns["Pagado"].Caption = "Pagado";
                this.gridView.Columns["Pagado"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                this.gridView.Columns["Pagado"].DisplayFormat.FormatString = "N2";
            }
            if (this.gridView.Columns["Saldo"] != null)
            {
                this.gridView.Columns["Saldo"].Caption = "Saldo";
                this.gridView.Columns["Saldo"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                this.gridView.Columns["Saldo"].DisplayFormat.FormatString = "N2";
            }

            ConfigurarColumnasCobro();
            ActualizarSaldoSeleccionado();
        }
        #endregion

        #region Eventos UI
        /// <summary>
        /// Builds a modal customer search in code. It is also called directly from Load when no
        /// customer was passed. The local functions Buscar and Seleccionar capture the dialog's
        /// controls. A selection reloads the form before the dialog closes.
        /// </summary>
        private void BtnSeleccionarCliente_Click(object? sender, EventArgs e)
        {
            try
            {
                using var frm = new XtraForm
                {
                    Text = "Buscar cliente",
                    Size = new Size(860, 480),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false
                };

                TextEdit txtQ = new TextEdit { Location = new Point(70, 12), Width = 480 };
                DevExpress.XtraEditors.LabelControl lbl = new DevExpress.XtraEditors.LabelControl
                {
                    Text = "Buscar:",
                    Location = new Point(12, 15)
                };

                DevExpress.XtraEditors.SimpleButton btnBuscar = new DevExpress.XtraEditors.SimpleButton
                {
                    Text = "Buscar",
                    Location = new Point(560, 10),
                    Width = 90
                };

                DataGridView grid = new DataGridView
                {
                    Location = new Point(12, 45),
                    Size = new Size(820, 380),
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };

                frm.Controls.AddRange(new Control[] { lbl, txtQ, btnBuscar, grid });

                // Lists active customers ordered by name. A non-empty query narrows the list by
                // name, RFC or key through one LIKE parameter built by TextoBusqueda; an empty
                // query lists every active customer.
                void Buscar()
                {
                    string q = txtQ.Text.Trim();
                    string sql = "SELECT IdCliente AS id, Clave AS codigo, Nombre, RFC, Email, Direccion"
                               + Consultas.TipoClienteReporte.SelectComa("TipoCliente", "Tipo de cliente") + @"
                                   FROM Clientes
                                   WHERE ISNULL(Activo, 1) = 1";
                    if (!string.IsNullOrWhiteSpace(q))
                        sql += " AND (Nombre LIKE @q OR RFC LIKE @q OR Clave LIKE @q)";
                    sql += " ORDER BY Nombre";

                    using var cn = SqlConnectionFactory.OpenNew("BtnSeleccionarCliente_Click");
                    using var cmd = new SqlCommand(sql, cn);
                    if (!string.IsNullOrWhiteSpace(q))
                        cmd.Parameters.AddWithValue("@q", IxriZo.Core.Datos.TextoBusqueda.ParametroLikeContiene(q));

                    DataTable dt = new DataTable();
                    new SqlDataAdapter(cmd).Fill(dt);
                    // The type column is passed through Canonizar before binding, so the grid
                    // shows it in the form that helper produces.
                    Consultas.TipoClienteReporte.Canonizar(dt, "Tipo de cliente");
                    grid.DataSource = dt;

                    // Oculta la columna ID
                    if (grid.Columns.Contains("id"))
                        grid.Columns["id"].Visible = false;
                }

                // Does nothing without a current row. Otherwise it takes the hidden id, forgets
                // the previous customer's vale code, reloads the header and the grid, and then
                // closes the dialog.
                void Seleccionar()
                {
                    if (grid.CurrentRow == null) return;
                    _clienteId = Convert.ToInt32(grid.CurrentRow.Cells["id"].Value);
                    _folioVale = null;   // cliente nuevo: el vale del anterior ya no aplica
                    CargarCliente();
                    CargarVentasCredito();
                    frm.Close();
                }

                btnBuscar.Click += (s, ev) => Buscar();
                txtQ.KeyDown += (s, ev) => { if (ev.KeyCode == Keys.Enter) Buscar(); };
                grid.DoubleClick += (s, ev) => Seleccionar();
                grid.KeyDown += (s, ev) => { if (ev.KeyCode == Keys.Enter) Seleccionar(); };

                // Runs one search before showing the dialog, so it opens already listing
                // customers.
                Buscar();
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                // Any failure while building or using the dialog is logged and shown as a warning.
                // _clienteId changes only if Seleccionar had already run.
                IxriZo.Diagnostico.ErroresUi.Registrar(
                    "FrmCobranzaCliente.BtnSeleccionarCliente_Click", ex);
                XtraMessageBox.Show(
                    "No fue posible abrir el buscador de clientes: " + ex.Message,
                    "Cobranza",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Updates the footer labels for the focused row. A negative row handle means no data row
        /// is focused, so the labels go back to zero and "Sin selección".
        /// </summary>
        private void ActualizarSaldoSeleccionado()
        {
            if (this.gridView.FocusedRowHandle < 0)
            {
                lblSaldo.Text = "Saldo: $0.00";
                lblOrigenCobro.Text = "Origen: Sin selección";
                lblOrigenCobro.Appearance.ForeColor = Color.SteelBlue;
                return;
            }

            object saldoObj = this.gridView.GetFocusedRowCellValue("Saldo");
            // A missing or DBNull balance is shown as 0 instead of throwing in Convert.ToDecimal.
            decimal saldo = saldoObj == null || saldoObj == DBNull.Value ? 0m : Convert.ToDecimal(saldoObj);
            lblSaldo.Text = $"Saldo: ${saldo:N2}";

            // Rows that count as initial balance (see EsRenglonSaldoInicialSeleccionado) are shown
            // in gold. All other rows are shown in green with their trimmed folio when it has one.
            bool saldoInicial = EsRenglonSaldoInicialSeleccionado();
            if (saldoInicial)
            {
                lblOrigenCobro.Text = "Origen: SALDO INICIAL";
                lblOrigenCobro.Appearance.ForeColor = Color.DarkGoldenrod;
            }
            else
            {
                string folio = (this.gridView.GetFocusedRowCellValue("Folio")?.ToString() ?? string.Empty).Trim();
                lblOrigenCobro.Text = string.IsNullOrWhiteSpace(folio)
                    ? "Origen: Ticket/Referencia"
                    : $"Origen: Ticket/Referencia ({folio})";
                lblOrigenCobro.Appearance.ForeColor = Color.SeaGreen;
            }
        }
        #endregion

        #region Cobro marcando documentos (Incluir / Aplicar)
        /// <summary>
        /// Adds the two charge columns if they are missing and resets every row to unmarked with 0
        /// to apply. Because each load goes through here, reloading always clears earlier marks.
        /// </summary>
        private void PrepararColumnasCobro(DataTable? dt)
        {
            if (dt == null) return;
            if (!dt.Columns.Contains(ColIncluir))
                dt.Columns.Add(ColIncluir, typeof(bool));
            if (!dt.Columns.Contains(ColAplicar))
                dt.Columns.Add(ColAplicar, typeof(decimal));

            foreach (DataRow r in dt.Rows)
            {
                r[ColIncluir] = false;
                r[ColAplicar] = 0m;
            }
        }

        /// <summary>
        /// Locks all columns first, then re-enables only the two charge columns. Incluir goes first
        /// as a checkbox and Aplicar goes last as a spin editor bounded from 0 to 999999999, so a
        /// negative amount cannot be typed. The method ends by recomputing the total.
        /// </summary>
        private void ConfigurarColumnasCobro()
        {
            foreach (GridColumn col in this.gridView.Columns)
                col.OptionsColumn.AllowEdit = false;

            GridColumn? colIncluir = this.gridView.Columns[ColIncluir];
            if (colIncluir != null)
            {
                colIncluir.Caption = "Cobrar";
                colIncluir.Width = 55;
                colIncluir.OptionsColumn.AllowEdit = true;
                colIncluir.VisibleIndex = 0;
                colIncluir.ColumnEdit = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            }

            GridColumn? colAplicar = this.gridView.Columns[ColAplicar];
            if (colAplicar != null)
            {
                colAplicar.Caption = "Importe a aplicar";
                colAplicar.Width = 120;
                colAplicar.OptionsColumn.AllowEdit = true;
                // Count − 1 puts the amount column in the last visible position.
                colAplicar.VisibleIndex = this.gridView.Columns.Count - 1;
                colAplicar.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                colAplicar.DisplayFormat.FormatString = "N2";
                colAplicar.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

                var spin = new DevExpress.XtraEditors.Repository.RepositoryItemSpinEdit
                {
                    IsFloatValue = true,
                    MinValue = 0m,
                    MaxValue = 999999999m
                };
                spin.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                spin.DisplayFormat.FormatString = "N2";
                colAplicar.ColumnEdit = spin;
            }

            ActualizarTotalCobro();
        }

        /// <summary>
        /// Edits to Aplicar only recompute the total. Toggling Incluir fills or clears the amount.
        /// Example: ticking a row with Saldo 700 and Aplicar 0 sets Aplicar to
        /// ImportePropuesto.Redondear(700), while a positive amount the user already typed is kept.
        /// Unticking sets it to 0.
        /// </summary>
        private void GridCobro_CellValueChanged(object? sender, CellValueChangedEventArgs e)
        {
            if (_rellenandoCobro) return;
            try
            {
                if (e.Column?.FieldName == ColAplicar)
                {
                    ActualizarTotalCobro();
                    return;
                }
                if (e.Column?.FieldName != ColIncluir) return;

                if (!(this.gridView.GetRow(e.RowHandle) is DataRowView drv)) return;

                bool incluir = drv[ColIncluir] != DBNull.Value && Convert.ToBoolean(drv[ColIncluir]);
                decimal aplicar = drv[ColAplicar] == DBNull.Value
                    ? 0m
                    : Convert.ToDecimal(drv[ColAplicar]);

                // The flag is raised before writing to drv, because those writes fire
                // CellValueChanged again. The finally block lowers it even if a conversion throws.
                _rellenandoCobro = true;
                try
                {
                    if (!incluir)
                        drv[ColAplicar] = 0m;
                    else if (aplicar <= 0m)
                    {
                        decimal saldo = drv["Saldo"] == DBNull.Value ? 0m : Convert.ToDecimal(drv["Saldo"]);
                        if (saldo > 0m)
                            drv[ColAplicar] = IxriZo.Helpers.ImportePropuesto.Redondear(saldo);
                    }
                }
                finally
                {
                    _rellenandoCobro = false;
                }

                // Repaints the row so the filled or cleared amount shows before the total is
                // updated.
                this.gridView.RefreshRow(e.RowHandle);
                ActualizarTotalCobro();
            }
            catch (Exception ex)
            {
                // Errors here are only written to the debug log. The user gets no message and the
                // row keeps whatever was written before the failure.
                AppLogger.Debug(
                    "[FrmCobranzaCliente] captura de cobro: " + ex.Message);
            }
        }

        /// <summary>
        /// Sums Aplicar over rows that are marked and not deleted. An unmarked row adds nothing
        /// even if it still holds an amount. Example: marked 700 and 250 plus an unmarked 100 give
        /// 950. Without the charge columns the result is 0.
        /// </summary>
        private decimal TotalCobro()
        {
            if (_dtVentas == null || !_dtVentas.Columns.Contains(ColIncluir))
                return 0m;

            decimal total = 0;
            foreach (DataRow r in _dtVentas.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                bool incluir = r[ColIncluir] != DBNull.Value && Convert.ToBoolean(r[ColIncluir]);
                if (!incluir) continue;
                total += r[ColAplicar] == DBNull.Value ? 0m : Convert.ToDecimal(r[ColAplicar]);
            }
            return total;
        }

        /// <summary>
        /// Collects the marked rows in table order and passes their amounts, with the limit, to
        /// ValeAbonoPlan.Recortar. It writes the results back by position, which assumes one result
        /// per row in the same order. A row whose amount drops to 0 or less is also unmarked. The
        /// grid and the total are refreshed afterwards.
        /// </summary>
        private void RecortarMarcados(decimal monto)
        {
            if (_dtVentas == null || !_dtVentas.Columns.Contains(ColIncluir)) return;
            var marcados = _dtVentas.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted
                            && r[ColIncluir] != DBNull.Value
                            && Convert.ToBoolean(r[ColIncluir]))
                .ToList();

            var recortados = IxriZo.Core.Clientes.ValeAbonoPlan.Recortar(
                marcados.Select(r => r[ColAplicar] == DBNull.Value ? 0m : Convert.ToDecimal(r[ColAplicar])).ToList(),
                monto);

            _rellenandoCobro = true;
            try
            {
                for (int i = 0; i < marcados.Count; i++)
                {
                    marcados[i][ColAplicar] = recortados[i];
                    if (recortados[i] <= 0m)
                        marcados[i][ColIncluir] = false;
                }
            }
            finally
            {
                _rellenandoCobro = false;
            }

            this.gridView.RefreshData();
            ActualizarTotalCobro();
        }

        /// <summary>
        /// txtMonto is read-only and shows only this sum. A total of 0 or less sets it to null, so
        /// its NullText "0.00" shows instead.
        /// </summary>
        private void ActualizarTotalCobro()
        {
            decimal total = TotalCobro();
            txtMonto.EditValue = total > 0 ? total.ToString("N2") : null;
        }

        /// <summary>
        /// Turns every marked row into a DocumentoCobro for CobroMultiDocumentoPlan. A blank folio
        /// becomes VTA-id, or SALDO INICIAL when there is no sale. Facturado is looked up once per
        /// row with a sale id, each lookup a separate query; rows without a sale are never flagged
        /// as invoiced.
        /// </summary>
        private List<IxriZo.Core.Cobranza.CobroMultiDocumentoPlan.DocumentoCobro> DocumentosMarcados()
        {
            var lista = new List<IxriZo.Core.Cobranza.CobroMultiDocumentoPlan.DocumentoCobro>();
            if (_dtVentas == null || !_dtVentas.Columns.Contains(ColIncluir)) return lista;

            foreach (DataRow r in _dtVentas.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                bool incluir = r[ColIncluir] != DBNull.Value && Convert.ToBoolean(r[ColIncluir]);
                if (!incluir) continue;

                int? idVenta = r["IdVenta"] != DBNull.Value ? Convert.ToInt32(r["IdVenta"]) : (int?)null;
                string folio = (r["Folio"]?.ToString() ?? string.Empty).Trim();
                if (folio.Length == 0) folio = idVenta.HasValue ? $"VTA-{idVenta.Value}" : "SALDO INICIAL";

                lista.Add(new IxriZo.Core.Cobranza.CobroMultiDocumentoPlan.DocumentoCobro
                {
                    IdVenta = idVenta,
                    Folio = folio,
                    Saldo = r["Saldo"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Saldo"]),
                    Marcado = true,
                    Importe = r[ColAplicar] == DBNull.Value ? 0m : Convert.ToDecimal(r[ColAplicar]),
                    Facturado = idVenta.HasValue && TicketYaFacturado(idVenta.Value)
                });
            }
            return lista;
        }

        /// <summary>
        /// True when the focused folio reads SALDO INICIAL in any letter case, or when the row has
        /// no IdVenta. Manual charges from the movements table therefore also count as initial
        /// balance here.
        /// </summary>
        private bool EsRenglonSaldoInicialSeleccionado()
        {
            string folio = (this.gridView.GetFocusedRowCellValue("Folio")?.ToString() ?? string.Empty).Trim();
            if (string.Equals(folio, "SALDO INICIAL", StringComparison.OrdinalIgnoreCase))
                return true;

            object idObj = this.gridView.GetFocusedRowCellValue("IdVenta");
            return idObj == null || idObj == DBNull.Value;
        }

        #region Registro de Abono
        /// <summary>
        /// The guard key includes the customer id, so only repeated clicks for the same customer
        /// within the 3-second window are turned away, and those are just logged. The guard is
        /// released in finally and the operation marker is disposed after RegistrarAbonoCore
        /// returns or throws.
        /// </summary>
        private void BtnRegistrarAbono_Click(object? sender, EventArgs e)
        {
            string guardClave = $"FrmCobranzaCliente.RegistrarAbono_{_clienteId}";
            if (!AntiDoubleClickGuard.TryEnter(guardClave, TimeSpan.FromSeconds(3)))
            {
                AppLogger.Warn("Cobranza: doble-click bloqueado");
                return;
            }

            using (OperacionEnCurso.MarcarVenta("FrmCobranza.RegistrarAbono"))
            {
                try { RegistrarAbonoCore(sender, e); }
                finally { AntiDoubleClickGuard.Exit(guardClave); }
            }
        }

        /// <summary>
        /// Runs the whole charge: plan the marked documents, validate, ask for confirmation, then
        /// write in one transaction the payments, the account movements, the points, the vale, the
        /// receipt and the cash entry. After the commit it prints, offers residual cancellation,
        /// reloads and offers the complement for invoiced documents. Every early return before the
        /// transaction leaves the database untouched.
        /// </summary>
        private void RegistrarAbonoCore(object? sender, EventArgs e)
        {
            if (_clienteId <= 0)
            {
                XtraMessageBox.Show("Seleccione un cliente para continuar.", "Cobranza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Closes any open cell editor and commits it, so a value still being typed reaches
                // _dtVentas before DocumentosMarcados reads it. A failure here is ignored and the
                // previous cell value is used.
                this.gridView.CloseEditor();
                this.gridView.UpdateCurrentRow();
            }
            catch { /* ignore */ }

            // El plan de aplicacion decide a quien se cobra: las facturas timbradas se
            // apartan (su saldo lo lleva el complemento de pago).
            var planCobro = IxriZo.Core.Cobranza.CobroMultiDocumentoPlan.Planear(DocumentosMarcados());

            // When documents are set aside, a plan that cannot proceed shows its reason with the
            // list and stops. Otherwise the cashier must confirm going on without them. The check
            // that follows covers plans that fail with nothing set aside.
            if (planCobro.Descartes.Count > 0)
            {
                string listaDescartes = string.Join("\n",
                    planCobro.Descartes.Select(d => "  • " + d.Folio + ": " + d.Motivo));
                if (!planCobro.Procede)
                {
                    XtraMessageBox.Show(planCobro.Motivo + "\n\n" + listaDescartes,
                        "Cobranza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (XtraMessageBox.Show(
                        "Estos documentos NO se van a cobrar:\n\n" + listaDescartes +
                        "\n\n¿Continuar con los demás?",
                        "Cobranza", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
            if (!planCobro.Procede)
            {
                XtraMessageBox.Show(planCobro.Motivo, "Cobranza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // montoCierre is what goes into the drawer and on every message and record below. When
            // no folios were paid, the description falls back to "Cobranza".
            decimal montoCierre = planCobro.TotalAlCajon;
            string folioVentaTxt = planCobro.FoliosAbonados.Length > 0 ? planCobro.FoliosAbonados : "Cobranza";

            // Un vale no puede pagar documentos facturados: su pago va por el complemento,
            // y el complemento no descuenta el saldo de un vale.
            int idFormaPago0 = ObtenerIdFormaPagoSeleccionada();
            if (idFormaPago0 > 0)
            {
                bool esMon = IxriZo.Cajas.FormasPagoFlags.De(idFormaPago0)?.EsMonedero ?? false;
                bool hayFacturados = planCobro.ParaComplemento.Count > 0;
                if (esMon && hayFacturados)
                {
                    XtraMessageBox.Show(this,
                        "Entre lo marcado hay documentos con factura: su pago se registra con el " +
                        "complemento de pago, y el complemento no descuenta el saldo de un vale.\n\n" +
                        string.Join("\n", planCobro.ParaComplemento.Select(f => "  • " + f.Folio)) +
                        "\n\nDesmárquelos para pagar lo demás con el vale, o use otra forma de pago.",
                        "Pago con vale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Si todo lo marcado esta facturado, no se cobra aqui: se ofrece el
            // timbrado del complemento de pago.
            if (planCobro.Abonos.Count == 0)
            {
                OfrecerComplementoDeLosFacturados(planCobro);
                return;
            }

            // Becomes true only right after the commit. It decides whether the general error
            // message says the payment was saved, and the vale catch applies only while it is
            // still false.
            bool cobroRegistrado = false;
            try
            {
                int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;

                int idFormaPago = ObtenerIdFormaPagoSeleccionada();
                if (idFormaPago <= 0)
                {
                    XtraMessageBox.Show("Seleccione una forma de pago.", "Cobranza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    cmbFormaPago.Focus();
                    return;
                }

                // The permission prompt shows the amount to be registered. A denied check returns
                // before any database write.
                if (!IxriZo.Security.RoleGuard.RequirePermission(
                        this, "FUNC_CXC_REGISTRAR_ABONO",
                        $"Registrar un abono de {montoCierre:C2} en el estado de cuenta del cliente"))
                    return;

                decimal puntosPorAbono = 0m;

                // Paying with points first needs the canje permission or a supervisor.
                // PlanearCanjeDeAbono then returns the points required or an error text; a
                // non-empty error stops the charge. The points are kept for the confirmation and
                // for the redemption inside the transaction.
                if (PuntosClientesService.EsFormaPorPuntos(idFormaPago))
                {
                    // Abonar a la deuda con puntos lleva el mismo candado de supervisor que
                    // el canje de mercancia por puntos.
                    if (!IxriZo.Security.RoleGuard.RequirePermissionOSupervisor(
                            this, "FUNC_PUNTOS_CANJE",
                            "Canjear puntos de lealtad para abonar a la deuda"))
                        return;

                    var (puntosRequeridos, errorPuntos) = PuntosClientesService.PlanearCanjeDeAbono(_clienteId, montoCierre, idFormaPago, null);

                    if (errorPuntos.Length > 0)
                    {
                        XtraMessageBox.Show(errorPuntos, "Abono con puntos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    puntosPorAbono = puntosRequeridos;
                }

                IxriZo.Core.Clientes.ValeLeido? valeLeido = null;

                // Un monedero se gasta con su codigo: se lee el vale antes de seguir.
                if (IxriZo.Cajas.FormasPagoFlags.De(idFormaPago)?.EsMonedero == true)
                {
                    // The vale dialog receives the customer, the amount to pay and the last code
                    // used. A cancelled dialog, or one that returns no vale, ends the charge with
                    // nothing written.
                    using var frmVale = new FrmPagoConVale(_clienteId, montoCierre,
                        "Por pagar en lo marcado:", _folioVale);
                    if (frmVale.ShowDialog(this) != DialogResult.OK || !frmVale.Vale.HasValue) return;

                    valeLeido = frmVale.Vale;
                    _folioVale = valeLeido.Value.Codigo;

                    // Si el vale no alcanza para todo lo marcado, se abona hasta su saldo
                    // y se recorta el plan.
                    if (frmVale.Monto < montoCierre)
                    {
                        RecortarMarcados(frmVale.Monto);
                        planCobro = IxriZo.Core.Cobranza.CobroMultiDocumentoPlan.Planear(DocumentosMarcados());
                        if (!planCobro.Procede || planCobro.Abonos.Count == 0)
                        {
                            XtraMessageBox.Show(this,
                                planCobro.Motivo.Length > 0 ? planCobro.Motivo
                                    : "No quedó nada que abonar con el vale.",
                                "Pago con vale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        montoCierre = planCobro.TotalAlCajon;
                        folioVentaTxt = planCobro.FoliosAbonados.Length > 0 ? planCobro.FoliosAbonados : "Cobranza";
                    }
                }

                // Requires an open cash register before the confirmation. Without one the method
                // returns and nothing is written.
                if (!CajaService.RequiereCajaAbierta(this, null, null)) return;

                // The confirmation lists the amount, the payment method and the documents, plus
                // lines for the points and the vale only when those apply.
                string confirmacion = $"¿Registrar el abono?\n\nMonto: ${montoCierre:N2}\nForma: {cmbFormaPago.Text?.Trim()}\nDocumentos: {folioVentaTxt}";
                string confirmacionPuntos = puntosPorAbono > 0m
                    ? $"\nPuntos que se le descuentan al cliente: {puntosPorAbono:N0}"
                    : "";
                string confirmacionVale = valeLeido.HasValue
                    ? $"\nVale {valeLeido.Value.Codigo}: se le descuentan ${montoCierre:N2} (saldo leído ${valeLeido.Value.Saldo:N2})"
                    : "";
                if (XtraMessageBox.Show(this, confirmacion + confirmacionPuntos + confirmacionVale,
                        "Confirmar abono", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                // These values are set inside the transaction and read after it, for the messages,
                // the receipt and the warning about the cash cut.
                decimal saldoInicialMaterializado = 0m;
                decimal? saldoRestanteVale = null;
                int movimientoCajaId = 0;
                IxriZo.Core.Cobranza.ReciboPagoDocumento? recibo = null;
                using SqlConnection cnCobra = IxriZo.Cajas.CajaService.AdquirirCandadoCorte(
                    IxriZo.Cajas.CajaService.TiendaActual);

                // The connection from AdquirirCandadoCorte stays open through its using until the
                // method ends, spanning the transaction, printing and reloads. The writes
                // themselves all go through cn and trx.
                using var cn = SqlConnectionFactory.OpenNew("RegistrarAbonoCore");
                using var trx = cn.BeginTransaction();

                try
                {
                    // Runs first in the transaction, so an initial balance not yet in the ledger
                    // is recorded before the payments. Its amount, when positive, is reported in
                    // the success message.
                    saldoInicialMaterializado = SaldoInicialLibro.Materializar(
                        _clienteId, idUsuario, trx);

                    // Checked once inside the transaction. Each payment tied to a sale then goes
                    // through the stored procedure when it exists, and through a direct INSERT
                    // otherwise.
                    bool spExiste = ProcedimientoExiste("spPagoRegistrar", trx);

                    long idPrimerMovimiento = 0;
                    decimal saldoTrasAbonos = 0m;
                    foreach (var ab in planCobro.Abonos)
                    {
                        if (ab.IdVenta.HasValue && spExiste)
                        {
                            // Pago dirigido a un ticket por el procedimiento almacenado.
                            using var cmdSp = new SqlCommand("spPagoRegistrar", cn, trx);
                            cmdSp.CommandType = CommandType.StoredProcedure;
                            cmdSp.Parameters.AddWithValue("@IdVenta", ab.IdVenta.Value);
                            cmdSp.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                            cmdSp.Parameters.AddWithValue("@IdUsuario", idUsuario);
                            cmdSp.Parameters.AddWithValue("@Monto", ab.Importe);
                            cmdSp.Parameters.AddWithValue("@Moneda", "MXN");
                            cmdSp.Parameters.AddWithValue("@Referencia", "Cobranza cliente");
                            cmdSp.Parameters.AddWithValue("@Tipo", "Pago");
                            cmdSp.Parameters.AddWithValue("@Fecha",
                                IxriZo.Configuracion.HorarioSistema.Ahora());
                            int? cajaIdSp = Program.UsuarioActual?.IdCaja ?? CajaService.CajaActual;
                            cmdSp.Parameters.AddWithValue("@IdCaja",
                                (object?)cajaIdSp ?? DBNull.Value);

                            // @EsCobranza is passed only when Pagos has that column.
                            if (ColumnaExiste("Pagos", "EsCobranza", trx))
                                cmdSp.Parameters.AddWithValue("@EsCobranza", true);

                                cmdSp.ExecuteNonQuery();
                        }
                        else if (ab.IdVenta.HasValue)
                        {
                            RegistrarPagoDirecto(ab.IdVenta.Value, idFormaPago, idUsuario, ab.Importe, trx);
                        }
                        // IdVenta null = cobranza libre (bolsa): no toca ningun ticket.

                        // El movimiento del estado de cuenta se asienta siempre, con o sin ticket.
                        string ref0 = ab.Folio;
                        // Each payment adds a ledger movement, whether or not it is tied to a
                        // sale. Only the balance after the last movement is kept, and the first
                        // movement's id becomes the reference for points, the vale and the
                        // receipt.
                        saldoTrasAbonos = MovimientosClientesService.RegistrarMovimiento(
                            _clienteId, "Pago", ab.Importe, out long idMovimiento, ab.IdVenta, null,
                            idFormaPago, ref0,
                            "Abono cobranza", idUsuario, trx);
                        if (idPrimerMovimiento == 0)
                            idPrimerMovimiento = idMovimiento;

                    }

                    // Points are redeemed in the same transaction, referenced as COB- followed by
                    // the first movement id, so a later failure also rolls the redemption back.
                    if (puntosPorAbono > 0)
                    {
                        PuntosClientesService.CanjearPorAbonoEnTx(
                            _clienteId, montoCierre, idFormaPago, $"COB-{idPrimerMovimiento}",
                            idUsuario, trx);
                    }

                    // El vale se consume solo si el saldo que queda lo respalda.
                    if (valeLeido.HasValue)
                    {
                        // A non-null reason from MotivoSaldoAFavor throws
                        // ValeNoAplicableException. The catch below rolls back and rethrows it,
                        // and because cobroRegistrado is still false, the vale-specific handler
                        // shows the message.
                        IxriZo.Core.Clientes.ValeLeido vl = valeLeido.GetValueOrDefault();
                        string? motivoMon = IxriZo.Core.Clientes.ValeAbonoPlan.MotivoSaldoAFavor(
                            saldoTrasAbonos, montoCierre);
                        if (motivoMon is not null) throw new ValeNoAplicableException("No se registró el abono: " + motivoMon);
                        // Consumes the vale inside the transaction and returns the balance it has
                        // left, which the success message shows.
                        saldoRestanteVale = MonederoService.ConsumirPorAbonoEnTx(
                            vl.IdMonedero, montoCierre, idPrimerMovimiento, vl.Codigo, idUsuario, trx);
                    }

                    // The receipt is built from the first movement, inside the transaction, so it
                    // reflects uncommitted data. It is printed only after the commit.
                    recibo = ReciboPagoClienteUi.PrepararEnTransaccion(
                        _clienteId, idPrimerMovimiento, trx);

                    // With several payments the receipt built from the first movement would show
                    // only part of the charge, so its amount, amount in words and documents are
                    // replaced with the plan's totals. Example: SaldoAnterior 1500 and montoCierre
                    // 1000 give SaldoNuevo 500.
                    if (recibo != null && planCobro.Abonos.Count > 1)
                    {
                        // el recibo se hizo sobre lo que marcó el cobrador; si el plan
                        // dividió entre varios tickets, el documento lo dice el plan.
                        recibo.Importe = montoCierre;
                        recibo.ImporteLetra = IxriZo.Helpers.NumerosALetras.Convertir(montoCierre, "pesos");
                        recibo.SaldoNuevo = recibo.SaldoAnterior - montoCierre;
                        recibo.DocumentosAplicados = planCobro.FoliosAbonados;
                    }

                    // El abono tambien entra al corte de caja como incremento.
                    movimientoCajaId = IxriZo.Cajas.CajaServiceCobranza.AsentarEnTrx(
                        trx, "Incremento", montoCierre,
                        "Cobranza cliente — " + folioVentaTxt,
                        idFormaPago,
                        planCobro.Abonos.Count == 1 && planCobro.Abonos[0].IdVenta > 0 ? planCobro.Abonos[0].IdVenta : null,
                        "CobranzaCliente");

                    // The flag is set right after the commit, so any later failure is reported as
                    // happening after a saved payment.
                    trx.Commit();
                    cobroRegistrado = true;
                }
                catch
                {
                    // Any failure undoes every write in the transaction, including the ledger,
                    // points, vale and cash entry, and is rethrown to the handlers at the end of
                    // the method.
                    trx.Rollback();
                    throw;
                }

                // No esconder la falla de caja: el abono sí quedó, pero si no llegó a
                // ningún corte la caja va a salir descuadrada en esta cantidad.
                if (movimientoCajaId <= 0)
                {
                    // The payment stands, and the cashier is told to enter the increment by hand
                    // with the same description used for the cash entry.
                    XtraMessageBox.Show(
                        $"El ABONO de ${montoCierre:N2} quedó registrado en la cuenta del cliente,\n" +
                        $"pero NO se pudo colgar el dinero de ningún corte de caja.\n\n" +
                        $"El corte va a salir descuadrado por ese importe.\n" +
                        $"Con la caja abierta, registre a mano un INCREMENTO por ese monto\n" +
                        $"con el motivo: Cobranza cliente — {folioVentaTxt}",
                        "Cobranza: abono registrado, caja NO",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    // Mentions the initial balance recorded at the start of the transaction only
                    // when it was greater than 0.
                    string suffix = saldoInicialMaterializado > 0m
                        ? "Abono registrado correctamente.\n\n" +
                          $"Además se incorporó al estado de cuenta el SALDO INICIAL de" +
                          $" ${saldoInicialMaterializado:N2}\n" +
                          "que estaba capturado en la ficha del cliente y no aparecía en sus movimientos."
                        : "Abono registrado correctamente.";

                    // The vale line appears only when a vale was used and its remaining balance
                    // came back.
                    string suffixValeAbono = valeLeido.HasValue && saldoRestanteVale.HasValue
                        ? $"\n\nVale {valeLeido.Value.Codigo}: se aplicaron ${montoCierre:N2}; le quedan ${saldoRestanteVale.Value:N2}."
                        : string.Empty;

                    XtraMessageBox.Show(suffix + suffixValeAbono,
                        "Cobranza", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // Printing happens only after the commit, so a printing problem cannot undo the
                // recorded payment.
                ReciboPagoClienteUi.ImprimirDespuesDeCommit(
                    this,
                    recibo,
                    $"abono de ${montoCierre:N2}");

                // Offers to write off a small leftover balance, using the paid-documents
                // description as its reference.
                OfrecerCancelarSaldoResidual(idUsuario, folioVentaTxt);

                // Reloading removes paid documents from the grid and clears all marks before the
                // complement is offered.
                CargarCliente();
                CargarVentasCredito();

                // Lo que marcó y no se le dio se timbra en este mismo paso, con el importe
                // ya puesto.
                OfrecerComplementoDeLosFacturados(planCobro);
            }
            catch (ValeNoAplicableException vex) when (!cobroRegistrado)
            {
                // El vale no respaldaba el pago: se informa y no se registra nada.
                AppLogger.Info(
                    $"[FrmCobranzaCliente] abono con vale rechazado (cliente {_clienteId}): {vex.Message}");
                // Shown only when the vale rejection happened before the commit, so telling the
                // user that nothing changed matches the rollback.
                XtraMessageBox.Show(this,
                    vex.Message + "\n\nNo se registró nada: la cuenta del cliente, el vale y la caja quedaron como estaban.",
                    "Pago con vale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Si el cobro ya se confirmó, el mensaje no puede decir que falló.
                ErroresUi.Mostrar(this, "FrmCobranzaCliente.RegistrarAbonoCore",
                    cobroRegistrado
                        ? "El abono SÍ quedó registrado; lo que falló fue lo de después. No lo vuelva a cobrar: revise el estado de cuenta del cliente."
                        : "No se registró el abono: ni la cuenta del cliente ni la caja cambiaron.",
                    ex);
            }
        }

        /// <summary>
        /// Si lo marcado incluía documentos timbrados (apartados del cobro), ofrece en el
        /// acto el timbrado del complemento de pago para cada uno, con el importe ya puesto.
        /// </summary>
        private void OfrecerComplementoDeLosFacturados(
            IxriZo.Core.Cobranza.CobroMultiDocumentoPlan.Resultado? plan)
        {
            // Does nothing when there is no plan or no invoiced document. Otherwise each invoiced
            // document opens the complement stamping with its amount and the payment method now
            // selected, which is 0 if none is selected.
            if (plan == null || plan.ParaComplemento.Count == 0) return;
            try
            {
                string lista = string.Join("\n",
                    plan.ParaComplemento.Select(f => $"  • {f.Folio}: {f.Importe:C2}"));
                XtraMessageBox.Show(
                    "Estos documentos tienen FACTURA, así que su pago se registra con el complemento " +
                    "(REP) y no aquí:\n\n" + lista +
                    "\n\nSe abrirá el timbrado de cada uno con el importe ya puesto.",
                    "Cobranza: facturas con complemento",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                // La forma de pago que se acaba de elegir para el cobro vale para el REP.
                int idFormaSeleccionada = ObtenerIdFormaPagoSeleccionada();

                // Set when any stamping call reports success. Only then is the form reloaded.
                bool algunoTimbrado = false;
                foreach (var fac in plan.ParaComplemento)
                    if (IxriZo.CFDI.ComplementoPagoUi.OfrecerTimbrarComplemento(
                            this, fac.IdVenta, fac.Importe, idFormaSeleccionada))
                        algunoTimbrado = true;

                // Si se timbró, refrescar para que el REP aparezca de inmediato.
                if (algunoTimbrado)
                {
                    CargarCliente();
                    CargarVentasCredito();
                }
            }
            catch (Exception exRep)
            {
                // A failure is logged and explained. Whatever was charged in this form is not
                // affected.
                IxriZo.Diagnostico.ErroresUi.Registrar(
                    "FrmCobranzaCliente.OfrecerComplementoDeLosFacturados", exRep);
                XtraMessageBox.Show(
                    "No se pudo abrir el timbrado del complemento de pago. Lo que se abonó aquí SÍ " +
                    "quedó registrado; las facturas marcadas siguen pendientes y se cobran desde el " +
                    "módulo Complemento de Pago.\n\n" + exRep.Message,
                    "Cobranza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        #endregion

        #region Métodos Auxiliares de Datos
        /// <summary>
        /// Tests the column with COL_LENGTH on dbo.table. With a transaction it queries that
        /// transaction's connection, so it sees uncommitted schema and needs no extra connection.
        /// Without one it opens a new connection on every call. A null scalar counts as missing.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna, SqlTransaction? trx = null)
        {
            if (trx != null)
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END",
                    trx.Connection,
                    trx);
                cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@columna", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }

            using var cn = SqlConnectionFactory.OpenNew("ColumnaExiste");
            using var cmd2 = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END",
                cn);
            cmd2.Parameters.AddWithValue("@tabla", "dbo." + tabla);
            cmd2.Parameters.AddWithValue("@columna", columna);
            return Convert.ToInt32(cmd2.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Fills the combo with items of the form "id - name", which ObtenerIdFormaPagoSeleccionada
        /// parses back. The Activo filter applies only when the column exists. Nothing is
        /// preselected, and on any failure the combo is left empty.
        /// </summary>
        private void CargarFormasPago()
        {
            try
            {
                string sql = ColumnaExiste("FormasPago", "Activo")
                    ? "SELECT IdFormaPago, Nombre FROM FormasPago WHERE ISNULL(Activo,1)=1 ORDER BY Nombre"
                    : "SELECT IdFormaPago, Nombre FROM FormasPago ORDER BY Nombre";

                using var cn = SqlConnectionFactory.OpenNew("CargarFormasPago");
                using var cmd = new SqlCommand(sql, cn);

                _dtFormasPago = new DataTable();
                new SqlDataAdapter(cmd).Fill(_dtFormasPago);

                cmbFormaPago.Properties.Items.Clear();
                // The two filters together keep rows with a non-null id whose method is not
                // flagged as customer credit. Credit cannot pay off credit.
                var pCred = _dtFormasPago.Rows.Cast<DataRow>()
                    .Where(x => x["IdFormaPago"] == DBNull.Value ||
                                !IxriZo.Cajas.FormasPagoFlags.EsCreditoClientes(
                                    Convert.ToInt32(x["IdFormaPago"])))
                    .Where(x => x["IdFormaPago"] != DBNull.Value);
                // Cobrando, el cajero no ve ni escoge un metodo que la configuracion
                // dejo fuera de lo que se ofrece cobrar.
                foreach (DataRow row in IxriZo.Cajas.FormasPagoOfrecidas.Acotar(
                             pCred, x => Convert.ToInt32(x["IdFormaPago"])))
                {
                    // The list is narrowed once more by FormasPagoOfrecidas.Acotar before each
                    // remaining row becomes an item.
                    cmbFormaPago.Properties.Items.Add($"{row["IdFormaPago"]} - {row["Nombre"]}");
                }

                // Index -1 leaves no method selected, so the cashier must choose one. An empty
                // text parses to 0 and is rejected when registering.
                cmbFormaPago.SelectedIndex = -1;
            }
            catch
            {
                cmbFormaPago.Properties.Items.Clear();
            }
        }

        /// <summary>
        /// Takes the text before the first dash. Example: "3 - Efectivo" has its dash at index 2,
        /// so "3" parses to 3. Text without a dash is parsed whole, and text that starts with a
        /// dash or does not parse gives 0.
        /// </summary>
        private int ObtenerIdFormaPagoSeleccionada()
        {
            string text = cmbFormaPago.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text)) return 0;

            int index = text.IndexOf('-');
            string idPart = index > 0 ? text.Substring(0, index).Trim() : text;
            return int.TryParse(idPart, out int id) ? id : 0;
        }

        /// <summary>
        /// OBJECT_ID with type 'U' finds only user tables in dbo. Transaction handling matches
        /// ColumnaExiste.
        /// </summary>
        private static bool TablaExiste(string tabla, SqlTransaction? trx = null)
        {
            if (trx != null)
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@obj", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }

            using var cn = SqlConnectionFactory.OpenNew("TablaExiste");
            using var cmd2 = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", cn);
            cmd2.Parameters.AddWithValue("@obj", "dbo." + tabla);
            return Convert.ToInt32(cmd2.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Candidates are tried in order and the first existing table wins. Null means neither
        /// exists.
        /// </summary>
        private static string? ResolverTablaMovimientosClientes(SqlTransaction? trx = null)
        {
            var candidatas = new[] { "MovimientosClientes", "MovimientosCliente" };
            foreach (var tabla in candidatas)
            {
                if (TablaExiste(tabla, trx))
                    return tabla;
            }

            return null;
        }

        /// <summary>
        /// Looks the procedure up with type 'P'. The name is passed without a schema prefix, unlike
        /// the table and column probes.
        /// </summary>
        private static bool ProcedimientoExiste(string nombre, SqlTransaction? trx = null)
        {
            if (trx != null)
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@nombre, 'P') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@nombre", nombre);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }

            using var cn = SqlConnectionFactory.OpenNew("ProcedimientoExiste");
            using var cmd2 = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@nombre, 'P') IS NULL THEN 0 ELSE 1 END", cn);
            cmd2.Parameters.AddWithValue("@nombre", nombre);
            return Convert.ToInt32(cmd2.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Indica si el ticket ya tiene factura timbrada: su deuda la liquida el
        /// complemento de pago. Un fallo al consultar deja el documento como no facturado.
        /// </summary>
        private static bool TicketYaFacturado(int idVenta)
        {
            // Ids of 0 or less return false without querying.
            if (idVenta <= 0) return false;
            try
            {
                return IxriZo.CFDI.VentaFacturadaService.Evaluar(idVenta).Facturado;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug(
                    $"[FrmCobranzaCliente.TicketYaFacturado] {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Inserts one Pagos row, adjusting the column list to the columns that exist. Every schema
        /// probe runs on the transaction's connection when one is given. The amount goes into
        /// Monto, or into Importe when Monto is missing. IdCaja is added only when EsCobranza also
        /// exists, and the origin pair only when both columns exist.
        /// </summary>
        private static void RegistrarPagoDirecto(int idVenta, int idFormaPago, int idUsuario, decimal monto, SqlTransaction? trx = null)
        {
            string? columnaMonto = ColumnaExiste("Pagos", "Monto", trx) ? "Monto" : "Importe";
            bool tieneEsCobranza = ColumnaExiste("Pagos", "EsCobranza", trx);
            bool tieneIdCaja = tieneEsCobranza && ColumnaExiste("Pagos", "IdCaja", trx);
            bool tieneOrigen = ColumnaExiste("Pagos", "DocumentoOrigenId", trx) &&
                               ColumnaExiste("Pagos", "TipoDocumentoOrigen", trx);

            // el cobro va etiquetado para no contaminarse con las ventas.
            int? idTipoCobranza = ColumnaExiste("Pagos", "IdTipoMovimiento", trx) && trx?.Connection != null
                ? Cajas.TiposMovimientoCajaRepo.Cobranza(trx.Connection, trx)
                : null;
            // The movement type is written only when Pagos has the column and the type id could be
            // read on the transaction's connection.
            bool tieneTipo = idTipoCobranza.HasValue;

            // El cobro tambien sella el turno con el que el corte lo cuenta.
            (string Columnas, string Valores, string ParametroTurno, int? ValorTurno) turnoPago = CajaService.FragmentoTurnoPago(trx.Connection, trx, Program.IdTienda, Program.IdCaja);

            // Adds exactly the parameters matching the columns chosen below. The shift parameter
            // is added only when FragmentoTurnoPago returned a value for it.
            void Llenar(SqlCommand cmd)
            {
                if (turnoPago.ValorTurno != null)
                    cmd.Parameters.AddWithValue(turnoPago.ParametroTurno, turnoPago.ValorTurno.Value);
                cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                cmd.Parameters.AddWithValue("@IdFormaPago", idFormaPago);
                cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
                cmd.Parameters.AddWithValue("@Monto", monto);
                cmd.Parameters.AddWithValue("@Moneda", "MXN");
                cmd.Parameters.AddWithValue("@Referencia", "Cobranza cliente");
                cmd.Parameters.AddWithValue("@Tipo", "Pago");
                cmd.Parameters.AddWithValue("@Fecha", IxriZo.Configuracion.HorarioSistema.Ahora());

                if (tieneIdCaja)
                {
                    // The register comes from the current user when set, otherwise from
                    // CajaService.CajaActual; DBNull is stored when neither is available.
                    int? cajaCobro = Program.UsuarioActual?.IdCaja ?? CajaService.CajaActual;
                    cmd.Parameters.AddWithValue("@IdCaja", (object?)cajaCobro ?? DBNull.Value);
                }

                if (tieneEsCobranza)
                    cmd.Parameters.AddWithValue("@EsCobranza", true);

                if (tieneTipo)
                    cmd.Parameters.AddWithValue("@IdTipoMovimiento", idTipoCobranza!.Value);

                if (tieneOrigen)
                {
                    cmd.Parameters.AddWithValue("@DocumentoOrigenId", idVenta);
                    cmd.Parameters.AddWithValue("@TipoDocumentoOrigen", "VENTA");
                }
            }

            // Columns and values are concatenated in the same order, so each column lines up with
            // its parameter. Example: only IdCaja and EsCobranza present give ", IdCaja,
            // EsCobranza" and ", @IdCaja, @EsCobranza", followed by the shift fragments.
            string extraCols = (tieneIdCaja ? ", IdCaja" : "")
                               + (tieneEsCobranza ? ", EsCobranza" : "")
                               + (tieneTipo ? ", IdTipoMovimiento" : "")
                               + (tieneOrigen ? ", DocumentoOrigenId, TipoDocumentoOrigen" : "")
                               + turnoPago.Columnas;
            string extraVals = (tieneIdCaja ? ", @IdCaja" : "")
                               + (tieneEsCobranza ? ", @EsCobranza" : "")
                               + (tieneTipo ? ", @IdTipoMovimiento" : "")
                               + (tieneOrigen ? ", @DocumentoOrigenId, @TipoDocumentoOrigen" : "")
                               + turnoPago.Valores;

            string sqlInsert = $@"
                INSERT INTO Pagos (IdVenta, IdFormaPago, IdUsuario, [{columnaMonto}], Moneda, Referencia, Tipo, Fecha{extraCols})
                VALUES (@IdVenta, @IdFormaPago, @IdUsuario, @Monto, @Moneda, @Referencia, @Tipo, @Fecha{extraVals})";

            // With a transaction the insert is part of it and is undone on rollback. Without one
            // it runs on its own connection and commits by itself.
            if (trx != null)
            {
                using var cmd = new SqlCommand(sqlInsert, trx.Connection, trx);
                Llenar(cmd);
                cmd.ExecuteNonQuery();
            }
            else
            {
                using var cn = SqlConnectionFactory.OpenNew("RegistrarPagoDirecto");
                using var cmd2 = new SqlCommand(sqlInsert, cn);
                Llenar(cmd2);
                cmd2.ExecuteNonQuery();
            }
        }
        #endregion

        /// <summary>
        /// Si el saldo que le queda al cliente entra en el umbral configurado, ofrece
        /// cancelarlo como saldo residual y lo asienta en el estado de cuenta.
        /// </summary>
        private void OfrecerCancelarSaldoResidual(int idUsuario, string referenciaDocumento)
        {
            // Any value of 0 or less in the configured maximum turns the feature off. The balance
            // is read fresh after the commit, and SaldoResidualPlan.Evaluar decides whether and
            // how much to offer. The prompt defaults to No and needs the descuento permission. The
            // write-off is a Pago movement recorded outside any transaction, and any failure is
            // only logged as a warning.
            try
            {
                decimal umbral = SaldoResidualConfig.MaximoClientes;
                if (umbral <= 0m) return;

                decimal saldo = IxriZo.Clientes.MovimientosClientesService
                    .ObtenerSaldoActual(_clienteId);

                var plan = IxriZo.Core.Cobranza.SaldoResidualPlan.Evaluar(
                    saldo, umbral, lblCliente?.Text ?? string.Empty);
                if (!plan.HayQueOfrecer) return;

                var r = XtraMessageBox.Show(
                    plan.Motivo + Environment.NewLine + Environment.NewLine +
                    "¿Darlo por pagado? Queda asentado en el estado de cuenta con su motivo.",
                    "Saldo residual", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes) return;

                if (!IxriZo.Security.RoleGuard.RequirePermission(
                        this, "FUNC_CXC_DESCUENTO",
                        $"Cancelar el saldo residual de {plan.ImporteACancelar:C2}"))
                    return;

                MovimientosClientesService.RegistrarMovimiento(
                    _clienteId, "Pago", plan.ImporteACancelar, out _, null, null, null,
                    IxriZo.Core.Cobranza.SaldoResidualPlan.Referencia(referenciaDocumento),
                    "CANCELACION SALDO RESIDUAL", idUsuario);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FrmCobranzaCliente] saldo residual: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds a synthetic SALDO INICIAL row when some of the initial balance is still unpaid.
        /// Missing columns are created first, so the row can be built even on a table shaped
        /// differently. If a row with that folio already exists in any letter case, nothing is
        /// added.
        /// </summary>
        private void AgregarRenglonSaldoInicialPendiente(DataTable? dtVentas)
        {
            if (dtVentas == null)
                return;

            decimal saldoInicialPendiente = ObtenerSaldoInicialPendienteCliente();
            if (saldoInicialPendiente <= 0)
                return;

            if (!dtVentas.Columns.Contains("IdVenta"))
                dtVentas.Columns.Add("IdVenta", typeof(int));
            if (!dtVentas.Columns.Contains("Folio"))
                dtVentas.Columns.Add("Folio", typeof(string));
            if (!dtVentas.Columns.Contains("Fecha"))
                dtVentas.Columns.Add("Fecha", typeof(DateTime));
            if (!dtVentas.Columns.Contains("Total"))
                dtVentas.Columns.Add("Total", typeof(decimal));
            if (!dtVentas.Columns.Contains("Pagado"))
                dtVentas.Columns.Add("Pagado", typeof(decimal));
            if (!dtVentas.Columns.Contains("Saldo"))
                dtVentas.Columns.Add("Saldo", typeof(decimal));

            foreach (DataRow existente in dtVentas.Rows)
            {
                string folio = (existente["Folio"]?.ToString() ?? string.Empty).Trim();
                if (string.Equals(folio, "SALDO INICIAL", StringComparison.OrdinalIgnoreCase))
                    return;
            }

            // The row has no sale, today's date, and Total equal to Saldo with Pagado 0. It is
            // therefore marked as initial balance and can be paid but has no sale to attach a
            // payment to.
            DataRow row = dtVentas.NewRow();
            row["IdVenta"] = DBNull.Value;
            row["Folio"] = "SALDO INICIAL";
            row["Fecha"] = HorarioSistema.Ahora().Date;
            row["Total"] = saldoInicialPendiente;
            row["Pagado"] = 0m;
            row["Saldo"] = saldoInicialPendiente;
            dtVentas.Rows.Add(row);
        }

        /// <summary>
        /// Computes the initial balance still unpaid as the customer's base balance minus the
        /// positive pending balances of their sales, clamped at 0. Example: base 1200 and pending
        /// 800 give 400, while pending 1500 gives 0. Column names are probed case by case, and any
        /// failure returns 0, so no initial-balance row appears.
        /// </summary>
        private decimal ObtenerSaldoInicialPendienteCliente()
        {
            if (_clienteId <= 0)
                return 0m;

            try
            {
                // The key column is IdCliente when present, otherwise id. The same name is used in
                // the correlated subquery and in the WHERE.
                string clienteId = ColumnaExiste("Clientes", "IdCliente") ? "IdCliente" : "id";
                // La columna de saldo puede estar en minusculas en bases viejas.
                string saldoInicial = ColumnaExiste("Clientes", "SaldoInicial") ? "ISNULL(c.SaldoInicial, 0)"
                                    : ColumnaExiste("Clientes", "saldo_inicial") ? "ISNULL(c.saldo_inicial, 0)"
                                    : "CAST(0 AS DECIMAL(18,2))";
                // The current-balance expression falls back to the initial-balance expression when
                // its own value is null or its column is missing.
                string saldoState = ColumnaExiste("Clientes", "SaldoActual")
                    ? $"ISNULL(c.SaldoActual, {saldoInicial})"
                    : ColumnaExiste("Clientes", "saldo_actual") ? $"ISNULL(c.saldo_actual, {saldoInicial})"
                    : saldoInicial;
                // Si el saldo inicial ya se asento en el libro, no se cuenta dos veces.
                string saldoInicialBase;
                using (var cnLib = SqlConnectionFactory.OpenNew("ObtenerSaldoInicialPendienteCliente"))
                {
                    // When no initial-balance column exists, the expression is the CAST literal
                    // and null is passed instead. LibroClientesSql builds the base so that a
                    // balance already recorded in the ledger is not counted twice.
                    saldoInicialBase = IxriZo.Cobranza.LibroClientesSql.ExpresionSaldoDelCliente(
                        IxriZo.Cobranza.LibroClientesSql.Detectar(cnLib), "c." + clienteId,
                        saldoInicial.StartsWith("CAST(", StringComparison.Ordinal) ? null : saldoInicial, saldoState);
                }
                // Adds up each of the customer's sales' SaldoPendiente, counting negative values
                // as 0 and cancelled sales as 0 when Cancelada exists. Without the Ventas table or
                // either column, nothing is treated as consumed.
                string consumidoVentas = TablaExiste("Ventas") && ColumnaExiste("Ventas", "SaldoPendiente") && ColumnaExiste("Ventas", "IdCliente")
                    ? @"ISNULL((
                        SELECT SUM(CASE
                            WHEN " + (ColumnaExiste("Ventas", "Cancelada") ? "ISNULL(v.Cancelada, 0) = 0" : "1=1") + @"
                                THEN CASE WHEN ISNULL(v.SaldoPendiente, 0) < 0 THEN 0 ELSE ISNULL(v.SaldoPendiente, 0) END
                            ELSE 0
                        END)
                        FROM Ventas v
                        WHERE v.IdCliente = c." + clienteId + @"
                    ), 0)"
                    : "CAST(0 AS DECIMAL(18,2))";

                // The difference appears twice in the CASE, once to compare and once as the
                // result, so the value never goes below 0. When no customer row matches,
                // ExecuteScalar returns null, which becomes 0.
                string sql = @"
SELECT
    CASE
        WHEN (" + saldoInicialBase + " - " + consumidoVentas + @") < 0 THEN 0
        ELSE (" + saldoInicialBase + " - " + consumidoVentas + @")
    END
FROM Clientes c
WHERE c." + clienteId + " = @IdCliente";

                using var cn = SqlConnectionFactory.OpenNew("ObtenerSaldoInicialPendienteCliente");
                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@IdCliente", _clienteId);
                object val = cmd.ExecuteScalar();
                return val == null || val == DBNull.Value ? 0m : Convert.ToDecimal(val);
            }
            catch
            {
                return 0m;
            }
        }

        // ====================== PLAZO PACTADO ================================

        /// <summary>
        /// Registra la fecha en que se acordo pagar ESTE documento, por encima del plazo
        /// general del cliente.
        /// </summary>
        private void BtnPlazoPactado_Click(object? sender, EventArgs e)
        {
            // El documento sale de la FILA seleccionada.
            int idDoc = 0;
            // The document comes from the focused row's IdVenta. A missing value, DBNull or a read
            // error leaves 0, which is rejected right below.
            try
            {
                object idCel = gridView?.GetFocusedRowCellValue("IdVenta");
                if (idCel != null && idCel != DBNull.Value)
                    idDoc = Convert.ToInt32(idCel);
            }
            catch { idDoc = 0; }

            // Rows without a sale, such as the initial balance and manual charges, have no due
            // date of their own and are refused with an explanation.
            if (idDoc <= 0)
            {
                XtraMessageBox.Show(
                    "Seleccione el documento al que quiere pactarle un plazo.\n\n" +
                    "Los renglones sin documento (cargos manuales) no tienen vencimiento propio: " +
                    "se rigen por el plazo del cliente.",
                    "Plazo pactado",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            try
            {
                using var cn = SqlConnectionFactory.OpenNew("BtnPlazoPactado_Click");

                // Stops with a message when the database lacks the agreed-date field, before
                // anything is read or written.
                if (!IxriZo.Cobranza.VencimientoPactadoService.Disponible(cn))
                {
                    XtraMessageBox.Show(
                        "Esta base todavía no tiene el campo de vencimiento pactado.\n\n" +
                        "Ejecute Administración → Verificar/Reparar tablas y vuelva a intentarlo.",
                        "Plazo pactado",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // The current agreed date, or today when none exists, is proposed in the input
                // box.
                DateTime? actual = IxriZo.Cobranza.VencimientoPactadoService.Leer(idDoc, cn);

                string sugerida = (actual ?? HorarioSistema.Ahora().Date).ToString("dd/MM/yyyy");

                // A cancelled box returns null and becomes empty text, which means removing the
                // agreement. The confirmation still has to be accepted before anything is saved.
                string txt = XtraInputBox.Show(
                    "Fecha en que se acordó pagar este documento (dd/mm/aaaa).\n\n" +
                    "Déjelo VACÍO para quitar el acuerdo y volver al plazo del cliente.",
                    "Plazo pactado",
                    sugerida) ?? string.Empty;

                txt = txt.Trim();

                DateTime? nueva = null;
                if (txt.Length > 0)
                {
                    // Primero la cultura actual; si no, los formatos fijos.
                    if (!DateTime.TryParse(txt, CultureInfo.CurrentCulture,
                            DateTimeStyles.None, out DateTime f) &&
                        !DateTime.TryParseExact(txt,
                            new[] { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd" },
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out f))
                    {
                        XtraMessageBox.Show(
                            "«" + txt + "» no es una fecha válida. Use el formato dd/mm/aaaa.",
                            "Plazo pactado",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }
                    // The current culture is tried first, then the fixed invariant formats. Only
                    // the date part is kept.
                    nueva = f.Date;
                }

                string leyenda = nueva.HasValue
                    ? $"Este documento vencerá el {nueva.Value:dd/MM/yyyy}, en vez del plazo general del cliente."
                    : "Se quitará el acuerdo: el documento volverá al plazo general del cliente.";

                // The confirmation defaults to No, so pressing Enter does not save.
                if (XtraMessageBox.Show(
                        leyenda + "\n\n¿Guardar?",
                        "Plazo pactado",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;

                // Guardar returns an error text. An empty string means the date was stored or
                // cleared.
                string texto = IxriZo.Cobranza.VencimientoPactadoService.Guardar(
                    idDoc, nueva, cn);

                if (texto.Length > 0)
                {
                    XtraMessageBox.Show(texto, "Plazo pactado",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                XtraMessageBox.Show(
                    nueva == null
                        ? "Acuerdo quitado: el documento vuelve al plazo del cliente."
                        : "Plazo pactado guardado: " + nueva.Value.ToString("dd/MM/yyyy") + ".",
                    "Plazo pactado",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmCobranzaCliente.BtnPlazoPactado", ex);
                XtraMessageBox.Show(
                    "No se pudo guardar el plazo pactado.\n\n" + ex.Message,
                    "Plazo pactado",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disposes the designer container when there is one, then lets the base form release its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a header row with the customer label and search button, the grid filling the
        /// middle, and a five-row footer with totals and actions, then wires the Click,
        /// CellValueChanged and Load handlers. The grid is added first, so the docked footer and
        /// header take their edges and it fills the rest. txtMonto is read-only and the combo
        /// disallows typing, so the amount comes only from the grid and the method text is always a
        /// parseable item.
        /// </summary>
        private void InitializeComponent()
        {
            this.tablaEncabezado = new TableLayoutPanel();
            this.lblCliente = new LabelControl();
            this.btnSeleccionarCliente = new SimpleButton();
            this.gridControl = new DevExpress.XtraGrid.GridControl();
            this.gridView = new GridView();
            this.tablaPie = new TableLayoutPanel();
            this.lblSaldo = new LabelControl();
            this.lblOrigenCobro = new LabelControl();
            this.lblTotalCobro = new LabelControl();
            this.lblFormaPago = new LabelControl();
            this.txtMonto = new TextEdit();
            this.cmbFormaPago = new ComboBoxEdit();
            this.btnRegistrarAbono = new SimpleButton();
            this.btnPlazoPactado = new SimpleButton();
            this.btnCerrar = new SimpleButton();
            this.tablaEncabezado.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView)).BeginInit();
            this.tablaPie.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtMonto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbFormaPago.Properties)).BeginInit();
            this.SuspendLayout();
            //
            // tablaEncabezado
            //
            this.tablaEncabezado.AutoSize = true;
            this.tablaEncabezado.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tablaEncabezado.ColumnCount = 2;
            this.tablaEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tablaEncabezado.ColumnStyles.Add(new ColumnStyle());
            this.tablaEncabezado.Controls.Add(this.lblCliente, 0, 0);
            this.tablaEncabezado.Controls.Add(this.btnSeleccionarCliente, 1, 0);
            this.tablaEncabezado.Dock = DockStyle.Top;
            this.tablaEncabezado.Location = new Point(9, 0);
            this.tablaEncabezado.Name = "tablaEncabezado";
            this.tablaEncabezado.Padding = new Padding(0, 5, 0, 0);
            this.tablaEncabezado.RowCount = 1;
            this.tablaEncabezado.RowStyles.Add(new RowStyle());
            this.tablaEncabezado.Size = new Size(882, 39);
            this.tablaEncabezado.TabIndex = 0;
            //
            // lblCliente
            //
            this.lblCliente.Anchor = AnchorStyles.Left;
            this.lblCliente.Appearance.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            this.lblCliente.Appearance.Options.UseFont = true;
            this.lblCliente.Location = new Point(3, 15);
            this.lblCliente.Name = "lblCliente";
            this.lblCliente.Size = new Size(52, 16);
            this.lblCliente.TabIndex = 0;
            this.lblCliente.Text = "Cliente:";
            //
            // btnSeleccionarCliente
            //
            this.btnSeleccionarCliente.Anchor = AnchorStyles.Right;
            this.btnSeleccionarCliente.Location = new Point(752, 8);
            this.btnSeleccionarCliente.Name = "btnSeleccionarCliente";
            this.btnSeleccionarCliente.Size = new Size(127, 28);
            this.btnSeleccionarCliente.TabIndex = 1;
            this.btnSeleccionarCliente.Text = "Seleccionar cliente";
            this.btnSeleccionarCliente.Click += new EventHandler(this.BtnSeleccionarCliente_Click);
            //
            // gridControl
            //
            this.gridControl.Dock = DockStyle.Fill;
            this.gridControl.Location = new Point(9, 39);
            this.gridControl.MainView = this.gridView;
            this.gridControl.Name = "gridControl";
            this.gridControl.Size = new Size(882, 356);
            this.gridControl.TabIndex = 1;
            this.gridControl.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridView });
            //
            // gridView
            //
            this.gridView.GridControl = this.gridControl;
            this.gridView.Name = "gridView";
            this.gridView.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.MouseDown;
            this.gridView.OptionsBehavior.Editable = true;
            this.gridView.OptionsView.ShowGroupPanel = false;
            this.gridView.CellValueChanged += new CellValueChangedEventHandler(this.GridCobro_CellValueChanged);
            //
            // tablaPie
            //
            this.tablaPie.AutoSize = true;
            this.tablaPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tablaPie.ColumnCount = 6;
            this.tablaPie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 146F));
            this.tablaPie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tablaPie.ColumnStyles.Add(new ColumnStyle());
            this.tablaPie.ColumnStyles.Add(new ColumnStyle());
            this.tablaPie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0F));
            this.tablaPie.ColumnStyles.Add(new ColumnStyle());
            this.tablaPie.Controls.Add(this.lblSaldo, 0, 0);
            this.tablaPie.Controls.Add(this.lblOrigenCobro, 0, 1);
            this.tablaPie.Controls.Add(this.lblTotalCobro, 0, 2);
            this.tablaPie.Controls.Add(this.lblFormaPago, 1, 3);
            this.tablaPie.Controls.Add(this.txtMonto, 0, 4);
            this.tablaPie.Controls.Add(this.cmbFormaPago, 1, 4);
            this.tablaPie.Controls.Add(this.btnRegistrarAbono, 2, 4);
            this.tablaPie.Controls.Add(this.btnPlazoPactado, 3, 4);
            this.tablaPie.Controls.Add(this.btnCerrar, 5, 4);
            this.tablaPie.Dock = DockStyle.Bottom;
            this.tablaPie.Location = new Point(9, 395);
            this.tablaPie.Name = "tablaPie";
            this.tablaPie.Padding = new Padding(0, 4, 0, 6);
            this.tablaPie.RowCount = 5;
            this.tablaPie.RowStyles.Add(new RowStyle());
            this.tablaPie.RowStyles.Add(new RowStyle());
            this.tablaPie.RowStyles.Add(new RowStyle());
            this.tablaPie.RowStyles.Add(new RowStyle());
            this.tablaPie.RowStyles.Add(new RowStyle());
            this.tablaPie.Size = new Size(882, 125);
            this.tablaPie.TabIndex = 2;
            //
            // lblSaldo
            //
            this.lblSaldo.Anchor = AnchorStyles.Left;
            this.lblSaldo.Appearance.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            this.lblSaldo.Appearance.Options.UseFont = true;
            this.tablaPie.SetColumnSpan(this.lblSaldo, 6);
            this.lblSaldo.Location = new Point(3, 7);
            this.lblSaldo.Name = "lblSaldo";
            this.lblSaldo.Size = new Size(85, 16);
            this.lblSaldo.TabIndex = 0;
            this.lblSaldo.Text = "Saldo: $0.00";
            //
            // lblOrigenCobro
            //
            this.lblOrigenCobro.Anchor = AnchorStyles.Left;
            this.lblOrigenCobro.Appearance.Font = new Font("Tahoma", 8.5F, FontStyle.Bold);
            this.lblOrigenCobro.Appearance.ForeColor = Color.SteelBlue;
            this.lblOrigenCobro.Appearance.Options.UseFont = true;
            this.lblOrigenCobro.Appearance.Options.UseForeColor = true;
            this.tablaPie.SetColumnSpan(this.lblOrigenCobro, 6);
            this.lblOrigenCobro.Location = new Point(3, 29);
            this.lblOrigenCobro.Name = "lblOrigenCobro";
            this.lblOrigenCobro.Size = new Size(135, 14);
            this.lblOrigenCobro.TabIndex = 1;
            this.lblOrigenCobro.Text = "Origen: Sin selección";
            //
            // lblTotalCobro
            //
            this.lblTotalCobro.Anchor = AnchorStyles.Left;
            this.lblTotalCobro.Appearance.Font = new Font("Tahoma", 8.5F, FontStyle.Bold);
            this.lblTotalCobro.Appearance.Options.UseFont = true;
            this.lblTotalCobro.AutoSizeMode = LabelAutoSizeMode.None;
            this.tablaPie.SetColumnSpan(this.lblTotalCobro, 6);
            this.lblTotalCobro.Location = new Point(3, 49);
            this.lblTotalCobro.Name = "lblTotalCobro";
            this.lblTotalCobro.Size = new Size(360, 16);
            this.lblTotalCobro.TabIndex = 2;
            this.lblTotalCobro.Text = "Total a cobrar (marque los documentos en el grid):";
            //
            // lblFormaPago
            //
            this.lblFormaPago.Anchor = AnchorStyles.Left;
            this.lblFormaPago.Appearance.Font = new Font("Tahoma", 9F, FontStyle.Bold);
            this.lblFormaPago.Appearance.Options.UseFont = true;
            this.lblFormaPago.Location = new Point(149, 71);
            this.lblFormaPago.Name = "lblFormaPago";
            this.lblFormaPago.Size = new Size(93, 14);
            this.lblFormaPago.TabIndex = 3;
            this.lblFormaPago.Text = "Forma de pago:";
            //
            // txtMonto
            //
            this.txtMonto.Anchor = AnchorStyles.Left;
            this.txtMonto.Location = new Point(3, 94);
            this.txtMonto.Name = "txtMonto";
            this.txtMonto.Properties.Appearance.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            this.txtMonto.Properties.Appearance.ForeColor = Color.FromArgb(0, 90, 160);
            this.txtMonto.Properties.Appearance.Options.UseFont = true;
            this.txtMonto.Properties.Appearance.Options.UseForeColor = true;
            this.txtMonto.Properties.NullText = "0.00";
            this.txtMonto.Properties.ReadOnly = true;
            this.txtMonto.Size = new Size(140, 24);
            this.txtMonto.TabIndex = 4;
            this.txtMonto.ToolTip = "Suma de los importes marcados en el grid. Marque los documentos y ajuste su importe.";
            //
            // cmbFormaPago
            //
            this.cmbFormaPago.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.cmbFormaPago.Location = new Point(149, 94);
            this.cmbFormaPago.Name = "cmbFormaPago";
            this.cmbFormaPago.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbFormaPago.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbFormaPago.Size = new Size(220, 24);
            this.cmbFormaPago.TabIndex = 5;
            //
            // btnRegistrarAbono
            //
            this.btnRegistrarAbono.Anchor = AnchorStyles.Left;
            this.btnRegistrarAbono.Location = new Point(375, 91);
            this.btnRegistrarAbono.Name = "btnRegistrarAbono";
            this.btnRegistrarAbono.Size = new Size(140, 30);
            this.btnRegistrarAbono.TabIndex = 6;
            this.btnRegistrarAbono.Text = "Registrar Abono";
            this.btnRegistrarAbono.Click += new EventHandler(this.BtnRegistrarAbono_Click);
            //
            // btnPlazoPactado
            //
            this.btnPlazoPactado.Anchor = AnchorStyles.Left;
            this.btnPlazoPactado.Location = new Point(521, 91);
            this.btnPlazoPactado.Name = "btnPlazoPactado";
            this.btnPlazoPactado.Size = new Size(160, 30);
            this.btnPlazoPactado.TabIndex = 7;
            this.btnPlazoPactado.Text = "Plazo pactado…";
            this.btnPlazoPactado.ToolTip = "Registra la fecha en que se acordó que ESTE documento se paga, en vez del plazo general del cliente.\r\n\r\nSin esto, un acuerdo no se puede registrar: el documento sigue apareciendo vencido, el cobrador llama a un cliente que ya tiene un arreglo y el candado de morosos le niega crédito nuevo a alguien que no debe nada vencido.";
            this.btnPlazoPactado.Click += new EventHandler(this.BtnPlazoPactado_Click);
            //
            // btnCerrar
            //
            this.btnCerrar.Anchor = AnchorStyles.Right;
            this.btnCerrar.Location = new Point(764, 91);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new Size(115, 30);
            this.btnCerrar.TabIndex = 8;
            this.btnCerrar.Text = "Cerrar";
            //
            // FrmCobranzaCliente
            //
            this.ClientSize = new Size(900, 520);
            this.Controls.Add(this.gridControl);
            this.Controls.Add(this.tablaPie);
            this.Controls.Add(this.tablaEncabezado);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmCobranzaCliente";
            this.Padding = new Padding(9, 0, 9, 0);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Cobranza por Cliente";
            this.Load += new EventHandler(this.FrmCobranzaCliente_Load);
            this.tablaEncabezado.ResumeLayout(false);
            this.tablaEncabezado.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtMonto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbFormaPago.Properties)).EndInit();
            this.tablaPie.ResumeLayout(false);
            this.tablaPie.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
    #endregion
}
