/*
 * Shows each client's outstanding balances in a top grid and, on double-click or button press,
 * fills a bottom grid with detail for the focused row. Before every load it checks the database
 * schema and picks one of two sources. If the view vw_estado_cuenta_clientes exists, it lists
 * account-statement movements. Otherwise it lists open sales from Ventas, building the paid and
 * balance expressions from whichever columns exist. The detail action checks which source is
 * loaded: sale lines for a sale row, or client movements for a statement row.
 */
using System;
using System.Windows.Forms;

namespace IxriZo.Consultas.Clientes
{
    public class CobranzaDetalladaFrm : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Disposed in Dispose when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components;

        // Campos del diseñador
        private DevExpress.XtraGrid.GridControl _gridCobranza = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewCobranza = null!;
        private DevExpress.XtraGrid.GridControl _gridDetalle = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView _viewDetalle = null!;
        private DevExpress.XtraEditors.SimpleButton _btnVerDetalle = null!;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar = null!;

        /// <summary>
        /// Built here instead of in InitializeComponent; AgregarABarra places them on the form
        /// together with the Tipo filter.
        /// </summary>
        private readonly DevExpress.XtraEditors.ComboBoxEdit _cboTipo = new();
        private readonly DevExpress.XtraEditors.CheckEdit _chkAgrupar = new();

        public CobranzaDetalladaFrm()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Double-click and the button share one handler, so both routes show the same detail.
            _viewCobranza.DoubleClick += (_, __) => CargarDetalleTicketSeleccionado();
            _btnVerDetalle.Click += (_, __) => CargarDetalleTicketSeleccionado();
            _btnCerrar.Click += (_, __) => Close();

            TipoClienteReporte.AgregarABarra(this, _cboTipo, _chkAgrupar, 200, 348);
            _chkAgrupar.CheckedChanged += (_, __) => TipoClienteReporte.PrepararGrid(_viewCobranza, _chkAgrupar.Checked);
            // SelectedIndexChanged is attached only after CargarCombo, so selection changes made
            // while filling the combo do not start a load; the explicit call below does the first
            // load.
            Load += (_, __) =>
            {
                TipoClienteReporte.CargarCombo(_cboTipo);
                _cboTipo.SelectedIndexChanged += (_, __) => CargarCobranzaDetallada();
                CargarCobranzaDetallada();
            };
        }

        /// <summary>
        /// Runs the schema checks again on every load, each on its own connection: one check for
        /// the view and, without it, seven more for Ventas and Pagos.
        /// </summary>
        private void CargarCobranzaDetallada()
        {
            if (TablaExiste("vw_estado_cuenta_clientes"))
            {
                CargarEstadoCuentaClientes();
                return;
            }

            var tieneSaldoPendiente = ColumnaExiste("Ventas", "SaldoPendiente");
            var tieneCancelada = ColumnaExiste("Ventas", "Cancelada");
            var tieneFecha = ColumnaExiste("Ventas", "Fecha");
            var tienePagos = TablaExiste("Pagos");
            var tieneMonto = ColumnaExiste("Pagos", "Monto");
            var tieneImporte = ColumnaExiste("Pagos", "Importe");
            var tieneTipo = ColumnaExiste("Pagos", "Tipo");

            // Default when no usable payments table or amount column exists: every sale counts as
            // unpaid.
            var campoPagado = "CAST(0 AS DECIMAL(18,2))";

            if (tienePagos && (tieneMonto || tieneImporte))
            {
                // Monto wins when both amount columns exist; the name comes only from these two
                // literals before it goes into the SQL text.
                var campoImporte = tieneMonto ? "Monto" : "Importe";
                // With a Tipo column, only rows typed 'Pago' (or with a null type) add to the paid
                // sum; any other type adds 0.
                var importeConSigno = tieneTipo
                    ? $"CASE WHEN ISNULL(p.Tipo, 'Pago') = 'Pago' THEN ISNULL(p.[{campoImporte}], 0) ELSE 0 END"
                    : $"ISNULL(p.[{campoImporte}], 0)";

                campoPagado = $@"ISNULL((
                    SELECT SUM({importeConSigno})
                    FROM Pagos p
                    WHERE p.IdVenta = v.IdVenta
                ), 0)";
            }

            // Negative balances are clamped to 0. Example without SaldoPendiente: Total 1000 and
            // payments of 300 give Saldo 700; payments of 1200 give -200, clamped to 0, and the
            // WHERE below drops the row.
            var campoSaldo = tieneSaldoPendiente
                ? "CASE WHEN ISNULL(v.SaldoPendiente, 0) < 0 THEN 0 ELSE ISNULL(v.SaldoPendiente, 0) END"
                : $"CASE WHEN ISNULL(v.Total, 0) - {campoPagado} < 0 THEN 0 ELSE ISNULL(v.Total, 0) - {campoPagado} END";

            // Without a Fecha column every row shows today's date and 0 days overdue, so the order
            // falls back to the sale's position only by chance.
            var campoFecha = tieneFecha ? "v.Fecha" : "@FechaActual";
            // Whole days between the sale date and @FechaActual. A sale from 10 days before today
            // gives 10.
            var campoDias = tieneFecha
                ? "DATEDIFF(DAY, CAST(v.Fecha AS DATE), @FechaActual)"
                : "0";

            // The balance expression is repeated in WHERE so only sales still owing appear. Rows
            // are sorted most overdue first, then by date.
            string sql = $@"
SELECT
    v.IdVenta,
    v.IdCliente,
    ISNULL(c.Nombre, '') AS Cliente,
    ISNULL(v.Folio, CAST(v.IdVenta AS NVARCHAR(30))) AS Folio,
    {campoFecha} AS Fecha,
    ISNULL(v.Total, 0) AS Total,
    {campoPagado} AS Pagado,
    {campoSaldo} AS Saldo,
    {campoDias} AS [Dias Vencido]{TipoClienteReporte.SelectComa("c.TipoCliente")}
FROM Ventas v
LEFT JOIN Clientes c ON c.IdCliente = v.IdCliente
WHERE {(tieneCancelada ? "ISNULL(v.Cancelada, 0) = 0" : "1=1")}
  AND {campoSaldo} > 0{TipoClienteReporte.Where("c.TipoCliente", _cboTipo)}
ORDER BY [Dias Vencido] DESC, Fecha";

            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cn);
            // @FechaActual is the date part of the system clock, so day counts do not depend on
            // the current time of day.
            cmd.Parameters.AddWithValue("@FechaActual", IxriZo.Configuracion.HorarioSistema.Ahora().Date);
            TipoClienteReporte.AgregarParametro(cmd, _cboTipo);

            var dt = new System.Data.DataTable();
            dt = ConsultaSqlDiag.Llenar(cmd, nameof(CobranzaDetalladaFrm));
            TipoClienteReporte.Canonizar(dt);
            _gridCobranza.DataSource = dt;

            // The IDs stay in the DataTable so the detail handler can still read them from the
            // focused row; only their columns are hidden.
            if (_viewCobranza.Columns["IdVenta"] != null)
                _viewCobranza.Columns["IdVenta"]!.Visible = false;

            if (_viewCobranza.Columns["IdCliente"] != null)
                _viewCobranza.Columns["IdCliente"]!.Visible = false;

            ConfigurarResumenTipo();
        }

        /// <summary>
        /// Statement-mode source: one row per client movement, newest first, skipping rows with
        /// Activo = 0. A null Activo counts as active.
        /// </summary>
        private void CargarEstadoCuentaClientes()
        {
            var sql = $@"
SELECT
    m.IdMovimientoCliente,
    m.IdCliente,
    ISNULL(m.ClienteClave, '') AS Clave,
    ISNULL(m.ClienteNombre, '') AS Cliente,
    m.Fecha,
    m.TipoMovimiento,
    ISNULL(m.Cargo, 0) AS Cargo,
    ISNULL(m.Abono, 0) AS Abono,
    ISNULL(m.Monto, 0) AS Monto,
    ISNULL(m.FormaPago, '') AS FormaPago,
    m.Referencia,
    ISNULL(m.Observaciones, '') AS Observaciones,
    m.IdVenta,
    m.IdPago{TipoClienteReporte.SelectComa("c.TipoCliente")}
FROM dbo.vw_estado_cuenta_clientes m
LEFT JOIN dbo.Clientes c ON c.IdCliente = m.IdCliente
WHERE ISNULL(m.Activo, 1) = 1{TipoClienteReporte.Where("c.TipoCliente", _cboTipo)}
ORDER BY m.Fecha DESC, m.IdMovimientoCliente DESC";

            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cn);
            TipoClienteReporte.AgregarParametro(cmd, _cboTipo);

            var dt = new System.Data.DataTable();
            dt = ConsultaSqlDiag.Llenar(cmd, nameof(CobranzaDetalladaFrm));
            TipoClienteReporte.Canonizar(dt);
            _gridCobranza.DataSource = dt;

            if (_viewCobranza.Columns["IdMovimientoCliente"] != null)
                _viewCobranza.Columns["IdMovimientoCliente"]!.Visible = false;

            if (_viewCobranza.Columns["IdCliente"] != null)
                _viewCobranza.Columns["IdCliente"]!.Visible = false;

            if (_viewCobranza.Columns["IdVenta"] != null)
                _viewCobranza.Columns["IdVenta"]!.Visible = false;

            if (_viewCobranza.Columns["IdPago"] != null)
                _viewCobranza.Columns["IdPago"]!.Visible = false;

            // Applies N2 number formatting to the money columns and turns off their footer totals.
            foreach (var col in new[] { "Cargo", "Abono", "Monto" })
            {
                var c = _viewCobranza.Columns[col];
                if (c != null)
                {
                    c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    c.DisplayFormat.FormatString = "N2";
                    c.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.None;
                    c.SummaryItem.DisplayFormat = "{0:N2}";
                }
            }

            ConfigurarResumenTipo();
            // Relabels the button because in this mode it shows related movements instead of
            // ticket lines.
            _btnVerDetalle.Text = "Ver movimientos relacionados";
        }
        /// <summary>
        /// Called after each load because setting DataSource rebuilds the columns. It widens the
        /// client-type column if present and reapplies grouping from the checkbox.
        /// </summary>
        private void ConfigurarResumenTipo()
        {
            var col = _viewCobranza.Columns["Tipo de cliente"];
            if (col != null) col.Width = 140;
            TipoClienteReporte.PrepararGrid(_viewCobranza, _chkAgrupar.Checked);
        }

        private void CargarDetalleTicketSeleccionado()
        {
            // TipoMovimiento appears only in the statement-view query, so its presence means the
            // grid holds movements instead of sales.
            if (_viewCobranza.Columns["TipoMovimiento"] != null)
            {
                CargarDetalleDesdeMovimientos();
                return;
            }

            var idVentaObj = _viewCobranza.GetFocusedRowCellValue("IdVenta");

            // Rejects null, DBNull, unparsable and non-positive IDs, for example an empty grid
            // with no focused row.
            if (idVentaObj == null ||
                idVentaObj == DBNull.Value ||
                !int.TryParse(idVentaObj.ToString(), out var idVenta) ||
                idVenta <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "Seleccione un ticket válido.",
                    "Cobranza Detallada",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Description prefers the sale line's own text; an empty one falls back to the article
            // name, then to ''.
            var sql = @"
SELECT
    dv.Linea,
    a.Clave AS SKU,
    COALESCE(NULLIF(dv.Descripcion, ''), a.Nombre, '') AS Descripcion,
    dv.Cantidad,
    dv.PrecioUnitario,
    dv.Descuento,
    dv.Subtotal,
    dv.IVA,
    dv.Total
FROM dbo.DetalleVentas dv
LEFT JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo
WHERE dv.IdVenta = @IdVenta
ORDER BY dv.Linea";

            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);

            var dt = new System.Data.DataTable();
            dt = ConsultaSqlDiag.Llenar(cmd, nameof(CobranzaDetalladaFrm));
            _gridDetalle.DataSource = dt;
        }

        private void CargarDetalleDesdeMovimientos()
        {
            // A movement needs a valid client ID; its sale ID is optional.
            var idClienteObj = _viewCobranza.GetFocusedRowCellValue("IdCliente");
            if (idClienteObj == null ||
                idClienteObj == DBNull.Value ||
                !int.TryParse(idClienteObj.ToString(), out var idCliente) ||
                idCliente <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "Seleccione un movimiento válido.",
                    "Cobranza Detallada",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var idVentaObj = _viewCobranza.GetFocusedRowCellValue("IdVenta");
            // A missing or unparsable IdVenta becomes 0, which selects the client-wide query
            // below.
            var idVenta = idVentaObj != null &&
                          idVentaObj != DBNull.Value &&
                          int.TryParse(idVentaObj.ToString(), out var idVentaTmp)
                ? idVentaTmp
                : 0;

            var sql = string.Empty;

            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand();
            cmd.Connection = cn;

            // For a movement tied to a sale, lists all that sale's active movements oldest first.
            // Otherwise it lists the client's 200 newest active movements.
            if (idVenta > 0)
            {
                sql = @"
SELECT
    IdMovimientoCliente,
    Fecha,
    TipoMovimiento,
    Monto,
    ISNULL(Referencia, '') AS Referencia,
    ISNULL(Observaciones, '') AS Observaciones,
    ISNULL(Estatus, '') AS Estatus
FROM dbo.MovimientosClientes
WHERE IdCliente = @IdCliente
  AND IdVenta = @IdVenta
  AND ISNULL(Activo, 1) = 1
ORDER BY Fecha, IdMovimientoCliente";

                cmd.Parameters.AddWithValue("@IdCliente", idCliente);
                cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            }
            else
            {
                sql = @"
SELECT TOP 200
    IdMovimientoCliente,
    Fecha,
    TipoMovimiento,
    Monto,
    ISNULL(Referencia, '') AS Referencia,
    ISNULL(Observaciones, '') AS Observaciones,
    ISNULL(Estatus, '') AS Estatus
FROM dbo.MovimientosClientes
WHERE IdCliente = @IdCliente
  AND ISNULL(Activo, 1) = 1
ORDER BY Fecha DESC, IdMovimientoCliente DESC";

                cmd.Parameters.AddWithValue("@IdCliente", idCliente);
            }

            cmd.CommandText = sql;

            var dt = new System.Data.DataTable();
            dt = ConsultaSqlDiag.Llenar(cmd, nameof(CobranzaDetalladaFrm));
            _gridDetalle.DataSource = dt;
        }

        /// <summary>
        /// Prefixes the dbo schema. OBJECT_ID matches any object with that name, including a view,
        /// which is why it also tests vw_estado_cuenta_clientes. A null scalar counts as missing.
        /// </summary>
        private static bool TablaExiste(string tabla)
        {
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@obj) IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@obj", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is missing, so both cases
        /// report false.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Releases the component container when disposing managed resources, then lets the base
        /// form finish.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the movement grid at the top, the detail button below it, the detail grid under
        /// that and the close button at the bottom right. Both grid views are read-only with the
        /// group panel hidden.
        /// </summary>
        private void InitializeComponent()
        {
            _gridCobranza = new DevExpress.XtraGrid.GridControl();
            _viewCobranza = new DevExpress.XtraGrid.Views.Grid.GridView();
            _gridDetalle = new DevExpress.XtraGrid.GridControl();
            _viewDetalle = new DevExpress.XtraGrid.Views.Grid.GridView();
            _btnVerDetalle = new DevExpress.XtraEditors.SimpleButton();
            _btnCerrar = new DevExpress.XtraEditors.SimpleButton();

            Text = "Cobranza Detallada";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(1080, 640);

            _gridCobranza.Location = new System.Drawing.Point(12, 12);
            _gridCobranza.Size = new System.Drawing.Size(1056, 330);
            _gridCobranza.MainView = _viewCobranza;
            _gridCobranza.ViewCollection.Add(_viewCobranza);
            _viewCobranza.OptionsBehavior.Editable = false;
            _viewCobranza.OptionsView.ShowGroupPanel = false;

            _gridDetalle.Location = new System.Drawing.Point(12, 380);
            _gridDetalle.Size = new System.Drawing.Size(1056, 210);
            _gridDetalle.MainView = _viewDetalle;
            _gridDetalle.ViewCollection.Add(_viewDetalle);
            _viewDetalle.OptionsBehavior.Editable = false;
            _viewDetalle.OptionsView.ShowGroupPanel = false;

            _btnVerDetalle.Text = "Ver detalle del ticket";
            _btnVerDetalle.Location = new System.Drawing.Point(12, 346);
            _btnVerDetalle.Size = new System.Drawing.Size(170, 28);

            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Location = new System.Drawing.Point(968, 600);
            _btnCerrar.Size = new System.Drawing.Size(100, 28);

            Controls.Add(_gridCobranza);
            Controls.Add(_btnVerDetalle);
            Controls.Add(_gridDetalle);
            Controls.Add(_btnCerrar);
        }
    }
}
