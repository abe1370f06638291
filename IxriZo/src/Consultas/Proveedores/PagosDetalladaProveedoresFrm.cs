/*
 * Lists supplier account activity for a chosen period and filters, and shows a detail grid for the
 * focused row. If the database has the vw_estado_cuenta_proveedores view, the list shows its
 * movements; otherwise it shows purchases that still carry a balance. EsquemaPagos.Leer probes
 * which view, tables and columns exist, at Load or on the first query, and the cached result picks
 * the loader, the bar's visible filters and the columns behind ConstruirWhere. Each load opens its
 * own connection, resolves the store lock through CandadoCxP on it and splices the returned
 * clauses into the SQL text, while user values travel as parameters. Cancelling a payment checks
 * store, then permission, then confirmation, and then re-runs the query through the bar.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Configuracion;

namespace IxriZo.Consultas.Proveedores
{
    /// <summary>
    /// Holds one cached schema probe and two grids: the upper list, whose columns change with the
    /// mode, and the lower detail driven by the list's focused row.
    /// </summary>
    public class PagosDetalladaProveedoresFrm : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Shown at start and again whenever the bar's filters are cleared.
        /// </summary>
        private const string TextoInicial = "Elija el periodo y los filtros, y presione Consultar.";
        /// <summary>
        /// Presence of this view in dbo switches the form to movement mode; it is also probed to
        /// see whether it reads MovimientosProveedores.
        /// </summary>
        private const string VistaLibro = "vw_estado_cuenta_proveedores";
        /// <summary>
        /// Alias under which MovimientosProveedores is joined in the statement query; the store
        /// expression from Leer and the ml.IdCaja and ml.IdUsuario filter columns depend on it, so
        /// it must match the join text in CargarEstadoCuentaProveedores.
        /// </summary>
        private const string AliasLibro = "ml";

        /// <summary>
        /// Null until Load or a Consultar manages to read the schema; once set it is reused for the
        /// life of the form and never re-read.
        /// </summary>
        private EsquemaPagos? _esquema;

        private System.ComponentModel.IContainer? components = null;
        private FiltroMovimientosBar _barra;
        private LabelControl _lblEstado;
        private TableLayoutPanel _tabla;
        private GridControl _gridPagos;
        private GridView _viewPagos;
        private FlowLayoutPanel _flpAcciones;
        private SimpleButton _btnVerDetalle;
        private SimpleButton _btnCancelarPago;
        private GridControl _gridDetalle;
        private GridView _viewDetalle;
        private FlowLayoutPanel _flpPie;
        private SimpleButton _btnCerrar;

        public PagosDetalladaProveedoresFrm()
        {
            // Controls must exist before ConfigurarUi wires events to them, so this order cannot
            // be swapped.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _viewPagos.DoubleClick += (_, __) =>
            {
                // Double-click with an empty list does nothing silently, unlike the buttons, which
                // explain why through HayRenglones.
                if (_viewPagos.DataRowCount > 0)
                    CargarDetalleCompraSeleccionada();
            };
            IxriZo.Reportes.GridAccionesHelper.DobleClicPropio(_viewPagos);

            _btnVerDetalle.Click += (_, __) =>
            {
                if (HayRenglones("Ver detalle"))
                    CargarDetalleCompraSeleccionada();
            };
            _btnCancelarPago.Click += (_, __) =>
            {
                if (HayRenglones("Cancelar pago"))
                    CancelarPagoSeleccionado();
            };
            _btnCerrar.Click += (_, __) => this.Close();

            _barra.MostrarFiltros(true, false, true, true, false);
            // The bar's user filter is labelled as who registered the record, matching the
            // IdUsuario columns that Columnas maps it to.
            _barra.RotularFiltro(_barra.Cajeros, "Registró:");
            _barra.Consultar += Barra_Consultar;
            _barra.Limpiado += Barra_Limpiado;

            ConsultaVistasLayoutHelper.Attach(this);
        }

        /// <summary>
        /// A failure here is shown but leaves _esquema null, so the next Consultar probes the
        /// schema again instead of running without it.
        /// </summary>
        private void PagosDetalladaProveedoresFrm_Load(object? sender, EventArgs e)
        {
            try
            {
                _barra.CargarCatalogos();
                // The empty selection of the user filter is shown as meaning every user.
                _barra.Cajeros.Properties.NullText = _barra.Cajeros.Properties.NullValuePrompt = "(Todos)";

                EsquemaPagos esquema = EsquemaPagos.Leer();
                _esquema = esquema;
                AplicarEsquema(esquema);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this,
                    "PagosDetalladaProveedoresFrm.Load",
                    "No se pudo consultar qué columnas tiene esta base para ajustar los filtros. Se vuelve a intentar al presionar Consultar.",
                    ex);
            }
        }

        private void Barra_Consultar()
        {
            Consultar();
        }

        private void Barra_Limpiado()
        {
            // Both grids are emptied so no rows from the previous period stay on screen next to
            // the reset status text.
            VaciarRejilla(_viewPagos, _gridPagos);
            VaciarRejilla(_viewDetalle, _gridDetalle);
            PonerEstado(TextoInicial);
        }

        private static void VaciarRejilla(GridView view, GridControl grid)
        {
            // Columns are cleared as well as the source so the next binding, whose column set
            // differs between modes, generates a fresh layout; try/finally keeps EndUpdate from
            // being skipped if clearing throws.
            view.BeginUpdate();
            try
            {
                view.Columns.Clear();
                grid.DataSource = null;
            }
            finally { view.EndUpdate(); }
        }

        private void PonerEstado(string texto)
        {
            _lblEstado.Text = texto;
            // Update repaints at once so the text is visible before a synchronous query blocks the
            // UI thread.
            _lblEstado.Update();
        }

        private bool HayRenglones(string titulo)
        {
            // DataRowCount counts data rows only, so a list with no results is treated as empty.
            if (_viewPagos.DataRowCount > 0)
                return true;

            XtraMessageBox.Show(this,
                "La lista está vacía. Elija el periodo y los filtros, presione Consultar y seleccione un renglón.",
                titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// OBJECT_ID resolves any object type under dbo, so a table with this name also counts; the
        /// check runs on the caller's open connection.
        /// </summary>
        private static bool ObjetoExiste(SqlConnection cnn, string nombre)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@obj) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@obj", "dbo." + nombre);
            // A null scalar is taken as 0, meaning not found.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shows only the filters whose columns exist and relabels the detail button, since in
        /// movement mode it lists related movements rather than purchase lines.
        /// </summary>
        private void AplicarEsquema(EsquemaPagos e)
        {
            _barra.SincronizarVisibilidad(e.Columnas());
            _btnVerDetalle.Text = e.Libro ? "Ver movimientos relacionados" : "Ver detalle de la compra";
        }

        private void Consultar()
        {
            // Dates are captured before the work so the summary and the error context name the
            // range that was requested.
            DateTime desde = _barra.FechaDesde, hasta = _barra.FechaHasta;
            // The disabled button blocks a second click while the query runs; finally restores the
            // cursor and the button on every exit, including the early return.
            UseWaitCursor = true; _barra.BtnConsultar.Enabled = false;
            PonerEstado("Consultando…");
            try
            {
                // A fresh read is cached and applied before ConstruirWhere runs, so the bar's
                // visible filters match the columns the clause will use.
                EsquemaPagos e = _esquema ?? EsquemaPagos.Leer();
                if (_esquema == null) { _esquema = e; AplicarEsquema(e); }

                // The old detail belonged to a row of the previous result, so it is cleared before
                // anything else.
                VaciarRejilla(_viewDetalle, _gridDetalle);
                // Purchase mode without Compras.Fecha has no column to bound the period, so the
                // list is emptied and no query runs.
                if (!e.Libro && !e.CompraFecha)
                {
                    VaciarRejilla(_viewPagos, _gridPagos);
                    PonerEstado("Esta base no guarda la fecha de las compras, así que no se puede consultar por periodo.");
                    return;
                }

                int renglones = e.Libro ? CargarEstadoCuentaProveedores(e) : CargarPagosDetallada(e);
                PonerEstado(Resumen(e, renglones, desde, hasta));
            }
            catch (Exception ex)
            {
                // Emptying the list stops stale rows from being read as the failed period's
                // result; the folio returned by ErroresUi is put into the status text.
                VaciarRejilla(_viewPagos, _gridPagos);
                string folio = IxriZo.Diagnostico.ErroresUi.Mostrar(this,
                    "PagosDetalladaProveedoresFrm.Consultar",
                    "No se pudo consultar los movimientos de los proveedores del periodo.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
                PonerEstado("No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.");
            }
            finally { UseWaitCursor = false; _barra.BtnConsultar.Enabled = true; }
        }

        /// <summary>
        /// N0 adds group separators in the current culture, so 1234 rows in movement mode read as
        /// "1,234 movimiento(s)" followed by the range. An empty result gets the lock explanation
        /// when rows cannot be bound to a store under restriction; otherwise it gets the plain
        /// no-data text.
        /// </summary>
        private static string Resumen(EsquemaPagos e, int renglones, DateTime desde, DateTime hasta)
        {
            string rango = $"del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}";
            if (renglones > 0)
                return e.Libro
                    ? $"{renglones:N0} movimiento(s) {rango}."
                    : $"{renglones:N0} compra(s) con saldo pendiente {rango}.";

            // Si la razón es el candado y no la ausencia de datos, decirlo.
            if (!e.SabeTienda
                && IxriZo.CuentasPorPagar.CandadoCxP.Armar().Restringido)
                return "Usted ve solo lo de sus tiendas, y esta base no guarda en qué tienda "
                    + "se registró cada movimiento: no hay cómo acotarlo, así que no se enseña nada. "
                    + "Pida la consulta a la matriz.";

            return e.Libro
                ? "No hay movimientos " + rango + " con los filtros elegidos."
                : "No hay compras con saldo pendiente " + rango + " con los filtros elegidos.";
        }

        /// <summary>
        /// Compras con saldo pendiente del periodo, para bases sin estado de cuenta de proveedores.
        /// </summary>
        private int CargarPagosDetallada(EsquemaPagos e)
        {
            // The paid amount stays zero when payments cannot be linked to purchases; for example,
            // a Total of 500 with no PagosProveedores link gives Pagado 0 and Saldo 500.
            string exprPagado = "CAST(0 AS DECIMAL(18,2))";

            // The correlated subquery refers to the outer alias c, so it only works inside the
            // Compras query below. With a Total of 1000 and payments summing to 1200, the clamp
            // yields Saldo 0 and the WHERE > 0 drops the row.
            if (e.PagosPorCompra)
                exprPagado =
                    @"ISNULL((
                    SELECT SUM(ISNULL(pp.Monto, 0))
                    FROM PagosProveedores pp
                    WHERE pp.IdCompra = c.IdCompra
                ), 0)";

            // El saldo se acota en cero para presentarse.
            string exprSaldo = e.CompraSaldo
                ? "CASE WHEN ISNULL(c.SaldoPendiente, 0) < 0 THEN 0 ELSE ISNULL(c.SaldoPendiente, 0) END"
                : $"CASE WHEN ISNULL(c.Total, 0) - {exprPagado} < 0 THEN 0 ELSE ISNULL(c.Total, 0) - {exprPagado} END";

            // The lock clause and the filter clause are pasted directly after "> 0", so each must
            // be empty or start with its own AND.
            IxriZo.CuentasPorPagar.CandadoCxP candado = IxriZo.CuentasPorPagar.CandadoCxP.Armar();

            // The clause names parameters that AgregarParametros adds later from the same bar, so
            // both must read the bar in the same state.
            string where = _barra.ConstruirWhere(e.Columnas());

            using var cn = SqlConnectionFactory.OpenNew("CargarPagosDetallada");
            IxriZo.CuentasPorPagar.ClausulasCxP acotar = candado.Resolver(cn);
            // Dias Vencido counts calendar days from the purchase date to the date parameter; a
            // purchase made ten days ago shows 10. Sorting puts the oldest debts first, and the
            // Folio falls back to the IdCompra as text.
            string sql = $@"
SELECT
    c.IdCompra,
    c.IdProveedor,
    ISNULL(p.Nombre, '') AS Proveedor,
    ISNULL(c.Folio, CAST(c.IdCompra AS NVARCHAR(30))) AS Folio,
    c.Fecha AS Fecha,
    ISNULL(c.Total, 0) AS Total,
    {exprPagado} AS Pagado,
    {exprSaldo} AS Saldo,
    DATEDIFF(DAY, CAST(c.Fecha AS DATE), @FechaActual) AS [Dias Vencido]
FROM Compras c
LEFT JOIN Proveedores p ON p.IdProveedor = c.IdProveedor
WHERE {exprSaldo} > 0{acotar.Compras}{where}
ORDER BY [Dias Vencido] DESC, Fecha";

            using var cmd = new SqlCommand(sql, cn);
            // Today's date comes from HorarioSistema rather than the server clock; .Date drops the
            // time so the day count is whole days.
            cmd.Parameters.AddWithValue("@FechaActual", HorarioSistema.Ahora().Date);
            _barra.AgregarParametros(cmd);

            var dt = ConsultaSqlDiag.Llenar(cmd, "PagosDetalladaProveedoresFrm");
            _gridPagos.DataSource = dt;
            _viewPagos.BestFitColumns();
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(_viewPagos);
            // The ids stay in the bound data because CargarDetalleCompraSeleccionada reads
            // IdCompra from the focused row; they are only hidden, and only after binding has
            // created the columns.
            if (_viewPagos.Columns["IdCompra"] != null)
                _viewPagos.Columns["IdCompra"].Visible = false;
            if (_viewPagos.Columns["IdProveedor"] != null)
                _viewPagos.Columns["IdProveedor"].Visible = false;
            // The row count feeds Resumen's status text.
            return dt.Rows.Count;
        }

        /// <summary>
        /// Lists active statement movements of the period; under store restriction they are
        /// narrowed by movement id or suppressed entirely.
        /// </summary>
        private int CargarEstadoCuentaProveedores(EsquemaPagos e)
        {
            IxriZo.CuentasPorPagar.CandadoCxP candado = IxriZo.CuentasPorPagar.CandadoCxP.Armar();
            string where = _barra.ConstruirWhere(e.Columnas());
            // The ml join exists only when the view reads the ledger; Leer sets the store, caja
            // and usuario columns that reference ml only in that same case.
            string joinTienda = e.VistaLeeLibro
                ? "\nLEFT JOIN dbo.MovimientosProveedores ml ON ml.IdMovimientoProveedor = m.IdMovimientoProveedor"
                : string.Empty;

            using var cn = SqlConnectionFactory.OpenNew("CargarEstadoCuentaProveedores");
            IxriZo.CuentasPorPagar.ClausulasCxP acotar = candado.Resolver(cn);
            // Without restriction there is no extra filter. With restriction and a view that reads
            // the ledger, rows are limited by movement id through the ledger clause. Otherwise "
            // AND 1=0" returns nothing, because a movement's store cannot be told, and Resumen
            // then explains the empty result.
            string filtroTienda = !acotar.Restringido ? string.Empty
                : IxriZo.CuentasPorPagar.SondasCandadoCxP.VistaLeeLibro(cn, VistaLibro)
                    ? IxriZo.Core.Compras.CandadoMovimientosProveedor.RenglonPorId(true, "m.IdMovimientoProveedor", acotar.Libro)
                    : " AND 1=0";
            // Newest first, with the movement id as a tie-break within the same date.
            string sql = $@"
SELECT
    m.IdMovimientoProveedor,
    m.IdProveedor,
    ISNULL(m.ProveedorClave, '') AS Clave,
    ISNULL(m.ProveedorNombre, '') AS Proveedor,
    m.Fecha,
    m.TipoMovimiento,
    ISNULL(m.Cargo, 0) AS Cargo,
    ISNULL(m.Abono, 0) AS Abono,
    ISNULL(m.Monto, 0) AS Monto,
    ISNULL(m.FormaPago, '') AS FormaPago,
    m.Referencia,
    ISNULL(m.Observaciones, '') AS Observaciones,
    m.IdCompra,
    m.IdPagoProveedor
FROM dbo.vw_estado_cuenta_proveedores m{joinTienda}
WHERE ISNULL(m.Activo, 1) = 1{filtroTienda}{where}
ORDER BY m.Fecha DESC, m.IdMovimientoProveedor DESC";

            using var cmd = new SqlCommand(sql, cn);
            _barra.AgregarParametros(cmd);
            DataTable dt = ConsultaSqlDiag.Llenar(cmd, "PagosDetalladaProveedoresFrm");
            _gridPagos.DataSource = dt;
            _viewPagos.BestFitColumns();
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(_viewPagos);
            // Ids are hidden but kept for the detail and cancel actions, which read them from the
            // focused row.
            foreach (string id in new[] { "IdMovimientoProveedor", "IdProveedor", "IdCompra" })
            {
                if (_viewPagos.Columns[id] != null)
                    _viewPagos.Columns[id].Visible = false;
            }
            if (_viewPagos.Columns["IdPagoProveedor"] != null)
                _viewPagos.Columns["IdPagoProveedor"].Visible = false;
            // Amounts show two decimals. The summary type is None, so no footer total is computed,
            // but the format is ready if a summary is switched on.
            foreach (string col in new[] { "Cargo", "Abono", "Monto" })
            {
                var gridCol = _viewPagos.Columns[col];
                if (gridCol == null) continue;
                gridCol.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                gridCol.DisplayFormat.FormatString = "N2";
                gridCol.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.None;
                gridCol.SummaryItem.DisplayFormat = "{0:N2}";
            }
            return dt.Rows.Count;
        }


        /// <summary>
        /// Detalle de la compra seleccionada.
        /// </summary>
        private void CargarDetalleCompraSeleccionada()
        {
            // Only statement-view results have TipoMovimiento, so its presence selects the
            // related-movements detail instead of purchase lines.
            if (_viewPagos.Columns["TipoMovimiento"] != null)
            {
                CargarDetalleDesdeMovimientos();
                return;
            }

            object? val = _viewPagos.GetFocusedRowCellValue("IdCompra");

            // The value goes through ToString, so an integral value of any numeric type within int
            // range passes; null, DBNull, text and ids of zero or less are rejected.
            if (val == null || val == DBNull.Value || !int.TryParse(val.ToString(), out int idCompra) || idCompra <= 0)
            {
                XtraMessageBox.Show("Seleccione una compra válida.", "Pagos Detallados",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // El desglose se arma con las columnas que existan en esta base.
            bool hayIeps = ColumnaExiste("DetalleCompras", "Ieps");
            // ColumnaExiste uses its own connection, separate from the query's. The IVA and IEPS
            // expressions adapt to whether DetalleCompras has an Ieps column.
            string exprIva  = IxriZo.Core.Impresion.DesgloseDocumentoAlmacen.ExpresionIvaSql("dc", hayIeps);
            string exprIeps = IxriZo.Core.Impresion.DesgloseDocumentoAlmacen.ExpresionIepsSql("dc", hayIeps);

            // Candado de tienda: el detalle de una compra de otra tienda no se lee.
            IxriZo.CuentasPorPagar.CandadoCxP candado = IxriZo.CuentasPorPagar.CandadoCxP.Armar();

            // When the lock is restricted, acotarCompra narrows dc.IdCompra to allowed purchases,
            // so another store's purchase yields no lines rather than an error.
            using var cn = SqlConnectionFactory.OpenNew("CargarDetalleCompraSeleccionada");
            IxriZo.CuentasPorPagar.ClausulasCxP acotar = candado.Resolver(cn);
            string acotarCompra = IxriZo.Core.Compras.CandadoMovimientosProveedor
                .CompraPorId(acotar.Restringido, "dc.IdCompra", acotar.Compras);
            // NULLIF makes an empty Nombre fall through to Descripcion, and then to an empty
            // string.
            string sql = $@"
SELECT
    dc.Linea,
    a.Clave AS SKU,
    COALESCE(NULLIF(a.Nombre, ''), a.Descripcion, '') AS Descripcion,
    dc.Cantidad,
    dc.PrecioUnitario,
    dc.Descuento,
    dc.Subtotal,
    {exprIva}  AS IVA,
    {exprIeps} AS IEPS,
    dc.Total
FROM dbo.DetalleCompras dc
LEFT JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo
WHERE dc.IdCompra = @IdCompra{acotarCompra}
ORDER BY dc.Linea";

            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@IdCompra", idCompra);

            DataTable dtD = new DataTable();
            dtD = ConsultaSqlDiag.Llenar(cmd, "PagosDetalladaProveedoresFrm");

            _gridDetalle.DataSource = dtD;
            _viewDetalle.BestFitColumns();
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(_viewDetalle);
        }

        /// <summary>
        /// Shows the movements of the focused row's purchase when it has one; otherwise it shows
        /// the supplier's latest 200 active movements.
        /// </summary>
        private void CargarDetalleDesdeMovimientos()
        {
            object? valProv = _viewPagos.GetFocusedRowCellValue("IdProveedor");
            if (valProv == null || valProv == DBNull.Value || !int.TryParse(valProv.ToString(), out int idProveedor) || idProveedor <= 0)
            {
                XtraMessageBox.Show("Seleccione un movimiento válido.", "Pagos Detallados",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            object? valCompra = _viewPagos.GetFocusedRowCellValue("IdCompra");
            // A missing, null or non-numeric IdCompra, such as on a movement not tied to a
            // purchase, becomes 0 and selects the supplier-wide branch.
            int idCompra = valCompra != null && valCompra != DBNull.Value && int.TryParse(valCompra.ToString(), out int ic) ? ic : 0;

            // Mismo candado que el detalle de compras (CargarDetalleCompraSeleccionada).
            IxriZo.CuentasPorPagar.CandadoCxP candado = IxriZo.CuentasPorPagar.CandadoCxP.Armar();

            using var cn = SqlConnectionFactory.OpenNew("CargarDetalleDesdeMovimientos");
            // AliasLibro is spliced right after the table name and Libro after the Activo test in
            // both branches, so the table alias and the lock clause come from the same resolved
            // object.
            IxriZo.CuentasPorPagar.ClausulasCxP acotar = candado.Resolver(cn);
            string sql;
            using var cmd = new SqlCommand();
            cmd.Connection = cn;

            // Movements of one purchase are listed oldest first to read as a sequence; the
            // supplier-wide branch is capped at 200 and lists the newest first.
            if (idCompra > 0)
            {
                sql = $@"
SELECT
    IdMovimientoProveedor,
    Fecha,
    TipoMovimiento,
    Monto,
    ISNULL(Referencia, '') AS Referencia,
    ISNULL(Observaciones, '') AS Observaciones,
    ISNULL(Estatus, '') AS Estatus
FROM dbo.MovimientosProveedores{acotar.AliasLibro}
WHERE IdProveedor = @IdProveedor
  AND IdCompra = @IdCompra
  AND ISNULL(Activo, 1) = 1{acotar.Libro}
ORDER BY Fecha, IdMovimientoProveedor";
                cmd.Parameters.AddWithValue("@IdProveedor", idProveedor);
                cmd.Parameters.AddWithValue("@IdCompra", idCompra);
            }
            else
            {
                sql = $@"
SELECT TOP 200
    IdMovimientoProveedor,
    Fecha,
    TipoMovimiento,
    Monto,
    ISNULL(Referencia, '') AS Referencia,
    ISNULL(Observaciones, '') AS Observaciones,
    ISNULL(Estatus, '') AS Estatus
FROM dbo.MovimientosProveedores{acotar.AliasLibro}
WHERE IdProveedor = @IdProveedor
  AND ISNULL(Activo, 1) = 1{acotar.Libro}
ORDER BY Fecha DESC, IdMovimientoProveedor DESC";
                cmd.Parameters.AddWithValue("@IdProveedor", idProveedor);
            }

            // The text is set after the branch so one command object on one connection serves both
            // cases.
            cmd.CommandText = sql;

            DataTable dtD = new DataTable();
            dtD = ConsultaSqlDiag.Llenar(cmd, "PagosDetalladaProveedoresFrm");

            _gridDetalle.DataSource = dtD;
            _viewDetalle.BestFitColumns();
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(_viewDetalle);
        }

        /// <summary>
        /// Cancela el pago del renglón seleccionado, previa comprobación de tienda,
        /// permiso FUNC_CXP_REGISTRAR_PAGO y confirmación, y vuelve a consultar.
        /// </summary>
        private void CancelarPagoSeleccionado()
        {
            // Only statement-view results carry IdPagoProveedor, so in purchase mode the action
            // stops here.
            if (_viewPagos.Columns["IdPagoProveedor"] == null)
            {
                XtraMessageBox.Show(
                    "La cancelación de pagos está disponible en la vista de estado de cuenta de proveedores.",
                    "Cancelar pago", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            object? val = _viewPagos.GetFocusedRowCellValue("IdPagoProveedor");
            // Rows without a payment id, such as charges, are rejected before any store or
            // permission check.
            if (val == null || val == DBNull.Value || !int.TryParse(val.ToString(), out int idPago) || idPago <= 0)
            {
                XtraMessageBox.Show(
                    "Seleccione un renglón de PAGO (con folio de pago).",
                    "Cancelar pago", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // El estado de cuenta trae los pagos que el proveedor recibió
            // aunque los haya registrado otra tienda: se puede ver, pero
            // solo se puede cancelar uno registrado en sus propias tiendas,
            // y eso se comprueba aquí, antes de pedir contraseña o confirmación.
            if (!PagoEsDeSusTiendas(idPago, out string motivoTienda))
            {
                XtraMessageBox.Show(motivoTienda,
                    "Cancelar pago", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The permission prompt comes after the store check, so a store rejection never asks
            // for credentials; a false result aborts with no further message here.
            if (!RoleGuard.RequirePermission(this, "FUNC_CXP_REGISTRAR_PAGO", "Cancelar un pago a proveedor"))
                return;

            var confirm = XtraMessageBox.Show(
                $"¿Cancelar el pago #{idPago}?\n\n" +
                "Se revertirá el abono y se restituirá el saldo pendiente " +
                "de las compras que se habían pagado con él.",
                "Cancelar pago", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Anything but an explicit Yes, including closing the box, cancels.
            if (confirm != DialogResult.Yes)
                return;

            try
            {
                // The service receives the payment id, a fixed reason and the current user's id,
                // which is null when no user is set.
                var estado = IxriZo.Proveedores.MovimientosProveedoresService.CancelarPagoProveedor(
                    idPago, "Cancelación manual desde consulta de pagos",
                    Program.UsuarioActual?.IdUsuario);

                // A non-empty AvisoCaja from the service is appended after a blank line.
                XtraMessageBox.Show(
                    "Pago cancelado correctamente." +
                        (estado.AvisoCaja.Length > 0 ? "\n\n" + estado.AvisoCaja : string.Empty),
                    "Cancelar pago", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Re-running the query refreshes the list so the cancelled payment shows its new
                // state.
                _barra.LanzarConsulta();
            }
            catch (IxriZo.Proveedores.PagoProveedorRechazadoException exRechazo)
            {
                // A service rejection is shown as a warning and still refreshes the list; other
                // failures are logged and shown without a refresh.
                XtraMessageBox.Show(exRechazo.Message, "Pago no cancelado",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);

                _barra.LanzarConsulta();
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar(
                    "PagosDetalladaProveedoresFrm.CancelarPago", ex);
                XtraMessageBox.Show(
                    "No se pudo cancelar el pago:\n" + ex.Message,
                    "Cancelar pago", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// ¿El pago <paramref name="idPago"/> se registró en una tienda de esta credencial?
        /// Sin restricción siempre es true. <paramref name="motivo"/> explica por qué no.
        /// </summary>
        private bool PagoEsDeSusTiendas(int idPago, out string motivo)
        {
            // The out value is cleared first so every return path leaves a defined value.
            motivo = string.Empty;
            IxriZo.CuentasPorPagar.CandadoCxP candado = IxriZo.CuentasPorPagar.CandadoCxP.Armar();
            // Without a store restriction any payment may be cancelled and no query runs.
            if (!candado.Restringido)
                return true;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("PagoEsDeSusTiendas");
                IxriZo.CuentasPorPagar.ClausulasCxP acotar = candado.Resolver(cn);
                // The clause on p.IdPagoProveedor is built from the lock's registration clause and
                // a probe of whether the ledger links to payments; EXISTS then says whether this
                // payment passes it.
                string acotarPago = IxriZo.Core.Compras.CandadoMovimientosProveedor.PagoAsentado(
                    true, "p.IdPagoProveedor",
                    acotar.LibroRegistro, IxriZo.CuentasPorPagar.SondasCandadoCxP.LibroLigaPago(cn));
                string sql =
                    "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.PagosProveedores p"
                    + " WHERE p.IdPagoProveedor = @id" + acotarPago + ") THEN 1 ELSE 0 END";
                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@id", idPago);
                // A null scalar counts as 0, so the payment is treated as not from the user's
                // stores.
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1)
                    return true;
                motivo = "Ese pago no se registró en sus tiendas, así que no se puede cancelar "
                    + "desde aquí, aunque aparezca en su estado de cuenta porque paga una compra "
                    + "de su tienda. La cancelación la realiza la tienda que lo registró o la matriz."
                    + " No se canceló nada.";
                return false;
            }
            catch (Exception ex)
            {
                // Any error during the check denies the cancellation and is logged with the
                // payment id, so an unverified payment is never cancelled.
                IxriZo.Diagnostico.ErroresUi.Registrar(
                    "PagosDetalladaProveedoresFrm.PagoEsDeSusTiendas", ex, $"IdPagoProveedor={idPago}");
                motivo = "No se pudo comprobar que ese pago se haya registrado en sus tiendas, así que"
                    + " no se canceló nada. Vuelva a intentarlo.";
                return false;
            }
        }

        /// <summary>
        /// Opens its own connection; COL_LENGTH is null when either the table or the column is
        /// missing, and both cases give false.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            using var cn = SqlConnectionFactory.OpenNew("ColumnaExiste");
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// The bar sits at the top, the status label below it, and a four-row table fills the rest:
        /// the list at 60%, the action buttons, the detail at 40% and the close button. Docking
        /// follows reverse z-order, so adding the table first and the bar last keeps the bar
        /// topmost and the table filling the remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            _barra = new FiltroMovimientosBar();
            _lblEstado = new LabelControl();
            _tabla = new TableLayoutPanel();
            _gridPagos = new GridControl();
            _viewPagos = new GridView();
            _flpAcciones = new FlowLayoutPanel();
            _btnVerDetalle = new SimpleButton();
            _btnCancelarPago = new SimpleButton();
            _gridDetalle = new GridControl();
            _viewDetalle = new GridView();
            _flpPie = new FlowLayoutPanel();
            _btnCerrar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_gridPagos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewPagos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_gridDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewDetalle).BeginInit();
            _tabla.SuspendLayout();
            _flpAcciones.SuspendLayout();
            _flpPie.SuspendLayout();
            this.SuspendLayout();
            //
            // _barra
            //
            _barra.Dock = DockStyle.Top;
            _barra.Name = "_barra";
            _barra.TabIndex = 0;
            //
            // _lblEstado
            //
            _lblEstado.Appearance.FontStyleDelta = FontStyle.Bold;
            _lblEstado.Appearance.Options.UseFont = true;
            _lblEstado.Appearance.Options.UseTextOptions = true;
            _lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblEstado.Dock = DockStyle.Top;
            _lblEstado.Name = "_lblEstado";
            _lblEstado.Padding = new Padding(8, 4, 8, 4);
            _lblEstado.TabIndex = 1;
            _lblEstado.Text = TextoInicial;
            //
            // _tabla
            //
            _tabla.ColumnCount = 1;
            _tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _tabla.Controls.Add(_gridPagos, 0, 0);
            _tabla.Controls.Add(_flpAcciones, 0, 1);
            _tabla.Controls.Add(_gridDetalle, 0, 2);
            _tabla.Controls.Add(_flpPie, 0, 3);
            _tabla.Dock = DockStyle.Fill;
            _tabla.Name = "_tabla";
            _tabla.Padding = new Padding(8, 4, 8, 4);
            _tabla.RowCount = 4;
            _tabla.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
            _tabla.RowStyles.Add(new RowStyle());
            _tabla.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            _tabla.RowStyles.Add(new RowStyle());
            _tabla.TabIndex = 2;
            //
            // _gridPagos
            //
            _gridPagos.Dock = DockStyle.Fill;
            _gridPagos.MainView = _viewPagos;
            _gridPagos.Name = "_gridPagos";
            _gridPagos.TabIndex = 0;
            _gridPagos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewPagos });
            //
            // _viewPagos
            //
            _viewPagos.GridControl = _gridPagos;
            _viewPagos.Name = "_viewPagos";
            _viewPagos.OptionsBehavior.Editable = false;
            _viewPagos.OptionsView.ShowGroupPanel = true;
            //
            // _flpAcciones
            //
            _flpAcciones.AutoSize = true;
            _flpAcciones.Controls.Add(_btnVerDetalle);
            _flpAcciones.Controls.Add(_btnCancelarPago);
            _flpAcciones.Dock = DockStyle.Fill;
            _flpAcciones.Name = "_flpAcciones";
            _flpAcciones.TabIndex = 1;
            //
            // _btnVerDetalle
            //
            _btnVerDetalle.AutoSize = true;
            _btnVerDetalle.MinimumSize = new Size(190, 28);
            _btnVerDetalle.Name = "_btnVerDetalle";
            _btnVerDetalle.TabIndex = 0;
            _btnVerDetalle.Text = "Ver detalle de la compra";
            //
            // _btnCancelarPago
            //
            _btnCancelarPago.AutoSize = true;
            _btnCancelarPago.MinimumSize = new Size(200, 28);
            _btnCancelarPago.Name = "_btnCancelarPago";
            _btnCancelarPago.TabIndex = 1;
            _btnCancelarPago.Text = "Cancelar pago seleccionado";
            //
            // _gridDetalle
            //
            _gridDetalle.Dock = DockStyle.Fill;
            _gridDetalle.MainView = _viewDetalle;
            _gridDetalle.Name = "_gridDetalle";
            _gridDetalle.TabIndex = 2;
            _gridDetalle.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _viewDetalle });
            //
            // _viewDetalle
            //
            _viewDetalle.GridControl = _gridDetalle;
            _viewDetalle.Name = "_viewDetalle";
            _viewDetalle.OptionsBehavior.Editable = false;
            _viewDetalle.OptionsView.ShowGroupPanel = true;
            //
            // _flpPie
            //
            _flpPie.AutoSize = true;
            _flpPie.Controls.Add(_btnCerrar);
            _flpPie.Dock = DockStyle.Fill;
            _flpPie.FlowDirection = FlowDirection.RightToLeft;
            _flpPie.Name = "_flpPie";
            _flpPie.TabIndex = 3;
            //
            // _btnCerrar
            //
            _btnCerrar.MinimumSize = new Size(100, 28);
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new Size(100, 28);
            _btnCerrar.TabIndex = 0;
            _btnCerrar.Text = "Cerrar";
            //
            // PagosDetalladaProveedoresFrm
            //
            this.ClientSize = new Size(1080, 640);
            this.Controls.Add(_tabla);
            this.Controls.Add(_lblEstado);
            this.Controls.Add(_barra);
            this.Name = "PagosDetalladaProveedoresFrm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Pagos Detallados";
            this.Load += PagosDetalladaProveedoresFrm_Load;
            ((System.ComponentModel.ISupportInitialize)_gridPagos).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewPagos).EndInit();
            ((System.ComponentModel.ISupportInitialize)_gridDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewDetalle).EndInit();
            _flpPie.ResumeLayout(false);
            _flpAcciones.ResumeLayout(false);
            _flpAcciones.PerformLayout();
            _tabla.ResumeLayout(false);
            _tabla.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Columnas disponibles en esta base: estado de cuenta de proveedores (Libro)
        /// o, en su defecto, compras y pagos.
        /// </summary>
        private sealed record EsquemaPagos(
            bool Libro,
            bool VistaLeeLibro,
            string? TiendaLibro,
            bool CajaLibro,
            bool UsuarioLibro,
            bool CompraFecha,
            bool CompraTienda,
            bool CompraUsuario,
            bool CompraSaldo,
            bool PagosPorCompra)
        {
            /// <summary>
            /// Runs every probe on one connection. If the view exists, the form works in movement
            /// mode; the store expression and the caja and usuario filters are set only when the
            /// view reads the ledger, and every purchase flag is false. If the view is absent, each
            /// purchase flag comes from a column check, and PagosPorCompra needs the
            /// PagosProveedores table plus both its Monto and IdCompra columns.
            /// </summary>
            public static EsquemaPagos Leer()
            {
                using var cn = SqlConnectionFactory.OpenNew("Leer");
                if (ObjetoExiste(cn, VistaLibro))
                {
                    bool leeLibro = IxriZo.CuentasPorPagar.SondasCandadoCxP.VistaLeeLibro(cn, VistaLibro);
                    return new EsquemaPagos(
                        true,
                        leeLibro,
                        leeLibro ? IxriZo.CuentasPorPagar.CandadoCxP.ExpresionTiendaLibro(cn, AliasLibro) : null,
                        leeLibro && ReporteFiltros.ColExiste(cn, "MovimientosProveedores", "IdCaja", null),
                        leeLibro && ReporteFiltros.ColExiste(cn, "MovimientosProveedores", "IdUsuario", null),
                        false, false, false, false, false);
                }

                // Short-circuit evaluation skips the column probes when the table is missing.
                bool hayPagos = ReporteFiltros.TablaExiste(cn, "PagosProveedores", null);
                return new EsquemaPagos(
                    false, false, null, false, false,
                    ReporteFiltros.ColExiste(cn, "Compras", "Fecha", null),
                    ReporteFiltros.ColExiste(cn, "Compras", "IdTienda", null),
                    ReporteFiltros.ColExiste(cn, "Compras", "IdUsuario", null),
                    ReporteFiltros.ColExiste(cn, "Compras", "SaldoPendiente", null),
                    hayPagos
                        && ReporteFiltros.ColExiste(cn, "PagosProveedores", "Monto", null)
                        && ReporteFiltros.ColExiste(cn, "PagosProveedores", "IdCompra", null));
            }

            /// <summary>
            /// Purchase mode maps to c.* columns, with an empty date column when Compras.Fecha is
            /// missing and null for an absent store or user column. Movement mode always filters on
            /// m.Fecha and uses ml.* for caja and usuario only when Leer found them.
            /// </summary>
            public FiltroMovimientosColumnas Columnas()
            {
                if (!Libro)
                    return new FiltroMovimientosColumnas
                    {
                        ColFecha = CompraFecha ? "c.Fecha" : "",
                        ColTienda = CompraTienda ? "c.IdTienda" : null,
                        ColCajero = CompraUsuario ? "c.IdUsuario" : null
                    };

                return new FiltroMovimientosColumnas
                {
                    ColFecha = "m.Fecha",
                    ColTienda = TiendaLibro,
                    ColCaja = CajaLibro ? "ml.IdCaja" : null,
                    ColCajero = UsuarioLibro ? "ml.IdUsuario" : null
                };
            }

            /// <summary>
            /// False means rows cannot be bound to a store; Resumen then explains an empty
            /// restricted result, and the statement query suppresses every row under restriction.
            /// </summary>
            public bool SabeTienda => Libro ? TiendaLibro != null : CompraTienda;
        }
    }
}
