/*
 * Two modal pickers fill the movement detail table `_dtDetalle`, one from a purchase order and one
 * from a sales ticket being returned. Each builds a throwaway XtraForm with filters and a
 * read-only grid, reloads the grid through a local `CargarGrid`, and continues only when the
 * dialog ends in OK with a focused row. The purchase-order path merges the order's lines into the
 * detail by article and links the order through `_idOrdenCompraRef`. The ticket path reads the
 * sold lines and sets per-article return caps in `_cantVendidaPorArticulo`, net of earlier
 * returns. It also records the ticket, customer and observation text for the return.
 */
using DevExpress.XtraEditors;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Compras;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : XtraForm
    {
        /// <summary>
        /// Lets the user pick a purchase order and copies its lines into `_dtDetalle`, recomputing
        /// stock figures with the movement type currently shown in `cmbTipoMovimiento`. Nothing
        /// changes if the dialog is cancelled, no row is focused, the row has no id, or the order
        /// has no lines.
        /// </summary>
        private void CargarDesdeOrdenCompra()
        {
            // A failure while ensuring the purchase-order schema is only logged at debug level,
            // and the picker still opens.
            try
            {
                IxriZo.Compras.OrdenCompraSchemaHelper.AsegurarEsquema();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmMovimientoInventario] " + ex.Message, null);
            }
            int idProvFiltro = _entidadMovimientoId; // Preseleccionar el proveedor de la entidad
            // A null or DBNull warehouse becomes 0, which later makes every current stock value 0
            // instead of querying inventory.
            int idAlmacenActual = lueAlmacenOrigen.EditValue == null || lueAlmacenOrigen.EditValue == DBNull.Value
                ? 0 : Convert.ToInt32(lueAlmacenOrigen.EditValue);

            // ── Modal de selección de orden ───────
            XtraForm frm = new XtraForm
            {
                Text = "Seleccionar Orden de Compra",
                Width = 900,
                Height = 560,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false
            };

            // The `finally` at the end disposes the modal on every exit path, including the early
            // returns after the dialog closes.
            try
            {
                // Filtro de proveedor
                var lblProv = new LabelControl
                {
                    Text = "Proveedor:",
                    Location = new System.Drawing.Point(10, 10),
                    AutoSizeMode = LabelAutoSizeMode.None,
                    Width = 80
                };
                var lueProv = new LookUpEdit
                {
                    Location = new System.Drawing.Point(90, 7),
                    Width = 250
                };

                // Filtro de estatus
                var lblEst = new LabelControl
                {
                    Text = "Estatus:",
                    Location = new System.Drawing.Point(355, 10),
                    AutoSizeMode = LabelAutoSizeMode.None,
                    Width = 65
                };
                var cmbEst = new ComboBoxEdit
                {
                    Location = new System.Drawing.Point(420, 7),
                    Width = 110
                };
                var btnFiltrar = new SimpleButton
                {
                    Text = "Filtrar",
                    Location = new System.Drawing.Point(540, 5),
                    Width = 75
                };

                var dtProv = OrdenCompraService.ObtenerProveedores();
                // A synthetic first row with a DBNull Id stands for "all suppliers"; selecting it
                // makes `lueProv.EditValue` DBNull, which `CargarGrid` reads as no supplier
                // filter.
                var rowTodos = dtProv.NewRow();
                rowTodos["Id"] = DBNull.Value;
                rowTodos["Nombre"] = "(Todos)";
                dtProv.Rows.InsertAt(rowTodos, 0);
                lueProv.Properties.DataSource = dtProv;
                lueProv.Properties.ValueMember = "Id";
                lueProv.Properties.DisplayMember = "Nombre";
                lueProv.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Proveedor", 240));
                lueProv.EditValue = idProvFiltro > 0 ? (object)idProvFiltro : DBNull.Value;

                cmbEst.Properties.Items.AddRange(new object[] { "Todos", "Borrador", "Enviada", "Aprobada" });
                cmbEst.EditValue = "Todos";

                var gc = new GridControl
                {
                    Location = new System.Drawing.Point(10, 45),
                    Size = new System.Drawing.Size(860, 440)
                };
                var gv = new GridView();
                gc.MainView = gv;
                gv.GridControl = gc;
                gv.OptionsBehavior.Editable = false;
                gv.OptionsView.ShowGroupPanel = false;
                // The view is assigned as MainView and also registered in ViewCollection, so the
                // grid owns it and disposes it along with the form.
                gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gv });

                var btnOk = new SimpleButton
                {
                    Text = "Cargar Artículos",
                    Location = new System.Drawing.Point(665, 500),
                    Width = 130,
                    DialogResult = DialogResult.OK
                };
                var btnCancelar2 = new SimpleButton
                {
                    Text = "Cancelar",
                    Location = new System.Drawing.Point(800, 500),
                    Width = 85,
                    DialogResult = DialogResult.Cancel
                };

                frm.Controls.AddRange(new Control[]
                    { lblProv, lueProv, lblEst, cmbEst, btnFiltrar, gc, btnOk, btnCancelar2 });
                // Enter confirms the dialog like the "Cargar Artículos" button. No CancelButton is
                // set here, so Escape doesn't map to Cancel.
                frm.AcceptButton = btnOk;

                // Re-queries the order list from the current filters and rebuilds the columns. It
                // runs once before the dialog shows and again on each Filtrar click.
                void CargarGrid()
                {
                    int? idProv = lueProv.EditValue as int?;
                    string estatus = cmbEst.EditValue as string;
                    if (estatus == "Todos") estatus = null;

                    // The first two arguments are passed as null. The remaining two are the
                    // supplier and status filters built above.
                    var dt = OrdenCompraService.ObtenerLista(null, null, idProv, estatus);
                    gc.DataSource = dt;
                    // PopulateColumns rebuilds the columns from the new DataTable on every reload,
                    // so the hiding and captions below must run after it each time.
                    gv.PopulateColumns();

                    // Both helpers check that the column exists first, so a column the list query
                    // doesn't return is skipped instead of throwing.
                    void Ocultar(string col) { if (gv.Columns[col] != null) gv.Columns[col].Visible = false; }
                    void Titulo(string col, string t, int w = 0)
                    {
                        if (gv.Columns[col] != null) { gv.Columns[col].Caption = t; if (w > 0) gv.Columns[col].Width = w; }
                    }

                    // Id, payment, tax and total columns stay in the DataTable but are hidden.
                    // `IdOrdenCompra` must remain in the data because the selection is read from
                    // it after the dialog closes.
                    Ocultar("IdOrdenCompra"); Ocultar("IdProveedor");        Ocultar("IdMovimientoInventario");
                    Ocultar("MetodoPago");    Ocultar("ImporteDescuento");   Ocultar("PorcentajeIVA");
                    Ocultar("ImporteIVA");    Ocultar("ImporteTotal");       Ocultar("IdBanco");
                    Ocultar("IdVendedor");

                    Titulo("Folio",        "Folio",      80);
                    Titulo("Fecha",        "Fecha",      90);
                    Titulo("Proveedor",    "Proveedor", 180);
                    Titulo("Estatus",      "Estatus",    80);
                    Titulo("UsuarioAlta",  "Usuario",    80);
                    Titulo("Observaciones","Observaciones");

                    // Only the format string is set here; the shared short-date format is applied
                    // to the order date column.
                    if (gv.Columns["Fecha"] != null) gv.Columns["Fecha"].DisplayFormat.FormatString = HorarioSistema.FormatoFechaCorta;
                }

                btnFiltrar.Click += (s, e) => CargarGrid();
                // A double-click closes the modal with OK only when it lands on a data row; a
                // focused row handle of 0 or more is a data row.
                gv.DoubleClick += (s, e) => { if (gv.FocusedRowHandle >= 0) frm.DialogResult = DialogResult.OK; };

                CargarGrid();

                // Cancel, or closing the window, leaves the movement untouched. An OK with no
                // focused row is treated the same.
                if (frm.ShowDialog(this) != DialogResult.OK) return;
                if (gv.FocusedRowHandle < 0) return;

                // The order id is read from the hidden column of the focused row; a null or DBNull
                // value aborts without a message.
                object val = gv.GetFocusedRowCellValue("IdOrdenCompra");
                if (val == null || val == DBNull.Value) return;
                int idOC = Convert.ToInt32(val);

                // Obtener detalle de la OC seleccionada
                DataTable dtDetalle = OrdenCompraService.ObtenerDetalle(idOC);
                // An order with no detail lines is reported and nothing is loaded.
                // `_idOrdenCompraRef` is not set in that case.
                if (dtDetalle.Rows.Count == 0)
                {
                    XtraMessageBox.Show("La orden seleccionada no tiene artículos.", "Cargar Orden",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Reemplazar detalle actual
                if (_dtDetalle.Rows.Count > 0)
                {
                    // Only when the detail already has rows is the user asked. Yes clears them; No
                    // keeps them, and the order's lines are merged in below.
                    var res = XtraMessageBox.Show(
                        "¿Desea reemplazar el detalle actual con los artículos de la orden?",
                        "Cargar Orden", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (res == DialogResult.Yes)
                        _dtDetalle.Clear();
                }

                // Obtener tipo de movimiento y existencia actual por artículo
                string tipo = cmbTipoMovimiento.Text ?? "";

                // Each order line becomes or updates one row in `_dtDetalle`, matched only by
                // `IdArticulo`.
                foreach (DataRow row in dtDetalle.Rows)
                {
                    int idArticulo = Convert.ToInt32(row["IdArticulo"]);
                    decimal cant = Convert.ToDecimal(row["CantidadSolicitada"]);
                    // A unit price of zero or less falls back to the catalog cost from
                    // `ObtenerCostoArticulo`. For example, a line priced 0 for article 40 takes
                    // article 40's catalog cost.
                    decimal costoUE = Convert.ToDecimal(row["PrecioUnitario"]);
                    string clave = row["Clave"]?.ToString()  ?? "";
                    string nombre = row["Nombre"]?.ToString() ?? "";

                    // Si el precio unitario es 0, obtener costo del catálogo
                    if (costoUE <= 0)
                        costoUE = ObtenerCostoArticulo(idArticulo);

                    // Current stock is read per article from the warehouse chosen in the form;
                    // with no warehouse it stays 0.
                    decimal exAct = idAlmacenActual > 0
                        ? InventarioService.ObtenerExistencia(idArticulo, idAlmacenActual)
                        : 0m;

                    // Buscar si el artículo ya está en el grid
                    var existente = _dtDetalle.Rows
                        .Cast<DataRow>()
                        .FirstOrDefault(r => Convert.ToInt32(r["IdArticulo"]) == idArticulo);

                    // An article already in the grid is not duplicated. Its quantity grows, and
                    // cost and stock are refreshed from this order line.
                    if (existente != null)
                    {
                        // Sumar cantidad
                        decimal nuevaC = Convert.ToDecimal(existente["Cantidad"]) + cant;
                        // For example, 3 units already in the grid plus 5 on the order gives 8.
                        // `ExistenciaNueva` is then recomputed from 8, not from 5.
                        existente["Cantidad"] = nuevaC;
                        // The order line's cost replaces whatever cost the existing row had.
                        existente["Costo"] = costoUE;
                        existente["ExistenciaActual"] = exAct;
                        existente["ExistenciaNueva"] = CalcularExistenciaNueva(tipo, exAct, nuevaC);
                    }
                    else
                    {
                        // A new row gets only these columns. Any other detail columns keep their
                        // DataTable defaults.
                        var newRow = _dtDetalle.NewRow();
                        newRow["IdArticulo"] = idArticulo;
                        newRow["Clave"] = clave;
                        newRow["Nombre"] = nombre;
                        newRow["Cantidad"] = cant;
                        newRow["Costo"] = costoUE;
                        newRow["ExistenciaActual"] = exAct;
                        newRow["ExistenciaNueva"] = CalcularExistenciaNueva(tipo, exAct, cant);
                        _dtDetalle.Rows.Add(newRow);
                    }
                }

                // The order is remembered as the movement's reference even when the user chose to
                // merge rather than replace.
                _idOrdenCompraRef = idOC;

                // Auto-completar proveedor si no hay uno seleccionado
                if (_entidadMovimientoId <= 0)
                {
                    // The supplier is filled from the order header only when the movement has no
                    // entity yet. A header lookup that returns null leaves it empty.
                    var oc = OrdenCompraService.ObtenerEncabezado(idOC);
                    if (oc != null)
                        AsignarEntidadMovimiento(oc.IdProveedor, oc.Proveedor);
                }

                // The grid is refreshed and totals recomputed after all rows change, not once per
                // line.
                gridControlDetalle.RefreshDataSource();
                ActualizarTotales();

                // The count is the number of order lines read, not the number of new grid rows.
                // The folio is read from the closed, not yet disposed, grid view.
                XtraMessageBox.Show(
                    $"Se cargaron {dtDetalle.Rows.Count} artículo(s) desde la orden {gv.GetFocusedRowCellValue("Folio")}.",
                    "Orden Cargada", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally { frm?.Dispose(); }
        }

        // ══════════════════════════════════════════════════════════════════════
        #region Devolución / Traspaso desde Ticket de Venta
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Modal para elegir un ticket de venta (Ventas). Filtra por folio y rango de
        /// fechas (por defecto los últimos 30 días). Al confirmar, dispara la carga de
        /// artículos del ticket para la devolución.
        /// </summary>
        private void BuscarTicketADevolver()
        {
            // A warehouse is required first because the returned goods enter it, and its stock is
            // read for every loaded line.
            if (lueAlmacenOrigen.EditValue == null || lueAlmacenOrigen.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Seleccione primero el almacén donde ingresará la mercancía devuelta.",
                    "Devolución", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueAlmacenOrigen.Focus();
                return;
            }

            // The `finally` at the end disposes this modal on every exit, including cancel and an
            // OK with no focused row.
            XtraForm frm = new XtraForm
            {
                Text = "Seleccionar Ticket a Devolver",
                Width = 900,
                Height = 560,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false
            };

            try
            {
                // The folio box filters by substring, and the two dates bound the sale date. All
                // controls are positioned by hand on the form.
                var lblFolio = new LabelControl { Text = "Folio:", Location = new System.Drawing.Point(10, 12), AutoSizeMode = LabelAutoSizeMode.None, Width = 45 };
                var txtFolio = new TextEdit { Location = new System.Drawing.Point(58, 9), Width = 150 };
                txtFolio.Properties.NullValuePrompt = "Folio del ticket…";
                var lblDesde = new LabelControl { Text = "Desde:", Location = new System.Drawing.Point(222, 12), AutoSizeMode = LabelAutoSizeMode.None, Width = 48 };
                var dtpDesde = new DateEdit { Location = new System.Drawing.Point(272, 9), Width = 115 };
                var lblHasta = new LabelControl { Text = "Hasta:", Location = new System.Drawing.Point(398, 12), AutoSizeMode = LabelAutoSizeMode.None, Width = 48 };
                var dtpHasta = new DateEdit { Location = new System.Drawing.Point(448, 9), Width = 115 };
                var btnFiltrar = new SimpleButton { Text = "Filtrar", Location = new System.Drawing.Point(575, 7), Width = 80 };

                var gc = new GridControl { Location = new System.Drawing.Point(10, 42), Size = new System.Drawing.Size(860, 445) };
                var gv = new GridView();
                gc.MainView = gv;
                gv.GridControl = gc;
                gv.OptionsBehavior.Editable = false;
                gv.OptionsView.ShowGroupPanel = false;
                gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gv });

                var btnOk = new SimpleButton { Text = "Cargar Artículos", Location = new System.Drawing.Point(665, 500), Width = 130, DialogResult = DialogResult.OK };
                var btnCancelar = new SimpleButton { Text = "Cancelar", Location = new System.Drawing.Point(800, 500), Width = 85, DialogResult = DialogResult.Cancel };

                frm.Controls.AddRange(new Control[] { lblFolio, txtFolio, lblDesde, dtpDesde, lblHasta, dtpHasta, btnFiltrar, gc, btnOk, btnCancelar });
                // Escape cancels. No AcceptButton is set, so Enter in the folio box can reload the
                // grid instead of closing the dialog.
                frm.CancelButton = btnCancelar;

                // Dates come from `HorarioSistema.Ahora()`. The default range covers the 30 days
                // before today plus today.
                var hoy = HorarioSistema.Ahora().Date;
                dtpDesde.EditValue = hoy.AddDays(-30);
                dtpHasta.EditValue = hoy;

                // Re-queries up to 300 tickets for the current filters and rebuilds the grid
                // columns. Any database error shows a message and leaves an empty grid.
                void CargarGrid()
                {
                    // An empty date editor falls back to the defaults, so the query always has
                    // both bounds.
                    DateTime desde = ((DateTime?)dtpDesde.EditValue)?.Date ?? hoy.AddDays(-30);
                    DateTime hasta = ((DateTime?)dtpHasta.EditValue)?.Date ?? hoy;
                    string filtroFolio = (txtFolio.Text ?? "").Trim();

                    var dt = new DataTable();
                    try
                    {
                        // Each reload opens its own connection, which the using block closes when
                        // the query ends.
                        using (var cn = SqlConnectionFactory.OpenNew("FrmMovimientoInventario.BuscarTicket", "C:\\ixrizo-inst\\IxriZo\\Inventario\\FrmMovimientoInventario.cs"))
                        {
                            // The upper bound is exclusive on the next midnight, so sales from any
                            // time on the "hasta" day are included. For example, hasta = day 10
                            // gives `Fecha < day 11 00:00`.
                            var filtros = new List<string> { "v.Fecha >= @desde", "v.Fecha < @hasta_mas1" };
                            var cmd = new SqlCommand("", cn);
                            cmd.Parameters.AddWithValue("@desde", desde);
                            cmd.Parameters.AddWithValue("@hasta_mas1", hasta.AddDays(1));
                            if (!string.IsNullOrWhiteSpace(filtroFolio))
                            {
                                // The folio condition is added only when text was typed. The value
                                // is wrapped in % for a contains match, and ISNULL lets tickets
                                // without a folio compare as empty text.
                                filtros.Add("ISNULL(v.Folio,'') LIKE @folio");
                                cmd.Parameters.AddWithValue("@folio", "%" + filtroFolio + "%");
                            }
                            // Only the fixed filter strings above are joined into the SQL; user
                            // input travels as parameters. Articulos counts detail lines per sale,
                            // and the newest sales come first.
                            cmd.CommandText = $@"
SELECT TOP 300 v.IdVenta, v.Folio, v.Fecha,
       ISNULL(c.RazonSocial, N'(Sin cliente)') AS Cliente,
       v.Total, v.Estado,
       (SELECT COUNT(*) FROM DetalleVentas dv WHERE dv.IdVenta = v.IdVenta) AS Articulos
FROM Ventas v
LEFT JOIN Clientes c ON v.IdCliente = c.IdCliente
WHERE {string.Join(" AND ", filtros)}
ORDER BY v.Fecha DESC";
                            cmd.CommandTimeout = 120;
                            // `using (cmd)` disposes the command after Fill; the adapter opens
                            // nothing because the connection is already open.
                            using (cmd) new SqlDataAdapter(cmd).Fill(dt);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure the error is logged and shown, and execution continues with
                        // the empty DataTable so the grid is cleared.
                        AppLogger.Error("[FrmMovimientoInventario.BuscarTicket]", ex);
                        XtraMessageBox.Show("Error al buscar tickets: " + ex.Message, "Devolución", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    // As in the order picker, the columns are regenerated on every reload, so
                    // captions, hiding and formats must be reapplied after each one.
                    gc.DataSource = dt;
                    gv.PopulateColumns();

                    void Titulo(string col, string t) { if (gv.Columns[col] != null) gv.Columns[col].Caption = t; }
                    void Ocultar(string col) { if (gv.Columns[col] != null) gv.Columns[col].Visible = false; }
                    // IdVenta stays in the data, hidden, because the selection is read from it
                    // after the dialog closes.
                    Ocultar("IdVenta");
                    Titulo("Folio", "Ticket"); Titulo("Fecha", "Fecha"); Titulo("Cliente", "Cliente");
                    Titulo("Total", "Total"); Titulo("Estado", "Estado"); Titulo("Articulos", "Artículos");

                    if (gv.Columns["Fecha"] != null) { gv.Columns["Fecha"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime; gv.Columns["Fecha"].DisplayFormat.FormatString = HorarioSistema.FormatoFechaCorta; gv.Columns["Fecha"].Width = 120; }
                    // Total is shown as currency with two decimals using the current culture.
                    if (gv.Columns["Total"] != null) { gv.Columns["Total"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; gv.Columns["Total"].DisplayFormat.FormatString = "c2"; gv.Columns["Total"].Width = 90; }
                    if (gv.Columns["Articulos"] != null) gv.Columns["Articulos"].Width = 70;
                    if (gv.Columns["Folio"] != null) gv.Columns["Folio"].Width = 100;
                    if (gv.Columns["Cliente"] != null) gv.Columns["Cliente"].Width = 220;
                }

                btnFiltrar.Click += (s, e) => CargarGrid();
                // Enter in the folio box reloads the grid. The key press is suppressed so the
                // editor doesn't also act on it.
                txtFolio.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CargarGrid(); } };
                // A double-click on a data row closes the modal with OK, the same as the "Cargar
                // Artículos" button.
                gv.DoubleClick += (s, e) => { if (gv.FocusedRowHandle >= 0) frm.DialogResult = DialogResult.OK; };

                CargarGrid();

                // Cancel, Escape, or an OK with no focused row returns with nothing loaded.
                if (frm.ShowDialog(this) != DialogResult.OK) return;
                if (gv.FocusedRowHandle < 0) return;

                object valId = gv.GetFocusedRowCellValue("IdVenta");
                object valFolio = gv.GetFocusedRowCellValue("Folio");
                // A null or DBNull sale id aborts silently. A missing folio becomes an empty
                // string for the messages and the observation text.
                if (valId == null || valId == DBNull.Value) return;
                int idVenta = Convert.ToInt32(valId);
                string folioVenta = valFolio?.ToString() ?? string.Empty;

                // Loading is done by a separate method that receives the sale id and folio.
                CargarArticulosDeVentaParaDevolucion(idVenta, folioVenta);
            }
            finally { frm?.Dispose(); }
        }

        /// <summary>
        /// Carga al detalle los artículos de un ticket de venta (DetalleVentas) para la devolución.
        /// La cantidad vendida por artículo queda como tope de devolución; opcionalmente se
        /// cargan todos los artículos del ticket o el usuario los captura o escanea a mano.
        /// </summary>
        private void CargarArticulosDeVentaParaDevolucion(int idVenta, string folioVenta)
        {
            // The warehouse is read again here; if it is somehow empty, stock values fall back to
            // 0.
            int idAlmacenOrigen = lueAlmacenOrigen.EditValue == null || lueAlmacenOrigen.EditValue == DBNull.Value
                ? 0 : Convert.ToInt32(lueAlmacenOrigen.EditValue);

            DataTable dt = new DataTable();
            try
            {
                // `ColumnaExisteDetalleVenta` checks for the size column on this same connection
                // before the query is built.
                using (var cn = SqlConnectionFactory.OpenNew("CargarArticulosDeVentaParaDevolucion", "C:\\ixrizo-inst\\IxriZo\\Inventario\\FrmMovimientoInventario.cs"))
                {
                    // Talla de la línea: si DetalleVentas.IdArticuloTalla existe se devuelve la talla
                    // para que el movimiento quede por talla. El nombre y la clave de la línea vienen
                    // del catálogo del artículo; dv.Descripcion solo se usa si fallara el join.
                    bool tieneIdTallaLin = ColumnaExisteDetalleVenta(cn, "IdArticuloTalla");
                    // Without the size column, typed NULL and empty placeholders keep the result
                    // shape the same, so the code below can read `IdArticuloTalla` and `Talla`
                    // either way.
                    string selLin = tieneIdTallaLin
                        ? "dv.IdArticuloTalla AS IdArticuloTalla, ISNULL(t.Valor, N'') AS Talla,"
                        : "CAST(NULL AS INT) AS IdArticuloTalla, CAST(N'' AS NVARCHAR(30)) AS Talla,";
                    // The size joins are LEFT joins, so a line without a size still returns, with
                    // Talla as ''.
                    string joinLin = tieneIdTallaLin
                        ? "LEFT JOIN dbo.ArticulosTalla atx ON atx.IdArticuloTalla = dv.IdArticuloTalla\r\n" +
                          "LEFT JOIN dbo.Tallas         t   ON t.IdTalla           = atx.IdTalla"
                        : "";
                    // Lines come in ticket order by `dv.Linea`. The same article can appear on
                    // several lines and is summed later.
                    var cmd = new SqlCommand($@"
SELECT dv.IdArticulo,
       ISNULL(a.Clave,'')               AS Clave,
       ISNULL(a.Nombre, dv.Descripcion) AS Nombre,
       {selLin}
       dv.Cantidad                      AS CantVendida
FROM dbo.DetalleVentas dv
LEFT JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo
{joinLin}
WHERE dv.IdVenta = @id
ORDER BY dv.Linea", cn);
                    cmd.CommandTimeout = 120;
                    using (cmd)
                    {
                        cmd.Parameters.AddWithValue("@id", idVenta);
                        new SqlDataAdapter(cmd).Fill(dt);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any query failure is logged, shown, and ends the load before the detail or any
                // return state is touched.
                AppLogger.Error("[FrmMovimientoInventario.CargarArticulosDeVentaParaDevolucion]", ex);
                XtraMessageBox.Show("Error al cargar los artículos del ticket: " + ex.Message, "Devolución", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A ticket with no lines returns before the cap dictionary is reset, so earlier return
            // state remains.
            if (dt.Rows.Count == 0)
            {
                XtraMessageBox.Show("El ticket seleccionado no tiene artículos.", "Devolución", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_dtDetalle.Rows.Count > 0)
            {
                var res = XtraMessageBox.Show("¿Desea reemplazar el detalle actual con los artículos del ticket?",
                    "Devolución", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Yes clears the current detail; No keeps it, and ticket lines with the same
                // article and size are merged into the existing rows.
                if (res == DialogResult.Yes) _dtDetalle.Clear();
            }

            // Tope de devolución: la cantidad VENDIDA en el ticket origen, acumulada
            // por artículo (un artículo puede venir en varias líneas del ticket).
            _cantVendidaPorArticulo.Clear();
            // The caps and the preloaded returnable article are reset before the dictionary is
            // rebuilt from this ticket's lines.
            _idArticuloDevolviblePrecargado = 0;

            // Yes loads every eligible line as a grid row. No fills only the caps, so the grid
            // gains no rows and the user enters articles by hand.
            bool extraerTodos = XtraMessageBox.Show(
                "¿Extraer todos los artículos del ticket a la devolución?\n\n" +
                "• Sí: se cargan todos los artículos del ticket.\n" +
                "• No: captúrelos o escanéelos a mano (sólo se permiten artículos de este ticket).",
                "Devolución", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

            // La recarga de tiempo aire y su comisión NO se devuelven: el proveedor no reversa una
            // recarga ya entregada. Se omiten desde la selección para que no inflen la lista ni
            // los totales del movimiento.
            int omitidasRecarga = 0;
            // Every non-recharge line adds to the article's cap, whether or not it is loaded into
            // the grid.
            foreach (DataRow row in dt.Rows)
            {
                int idArticulo = Convert.ToInt32(row["IdArticulo"]);
                decimal cantVendida = Convert.ToDecimal(row["CantVendida"]);

                // Los renglones de recarga no entran a la devolución; el resto del ticket sí.
                if (IxriZo.Core.Recargas.ArticulosRecarga.EsRenglonDeRecarga(row["Clave"]?.ToString()))
                {
                    // Recharge lines go neither into the caps nor into the grid, so they can't be
                    // entered by hand later either.
                    omitidasRecarga++;
                    continue;
                }

                // Acumular cantidad vendida (artículo en varias líneas del ticket)
                if (_cantVendidaPorArticulo.TryGetValue(idArticulo, out decimal yaV))
                    _cantVendidaPorArticulo[idArticulo] = yaV + cantVendida;
                else
                    _cantVendidaPorArticulo[idArticulo] = cantVendida;

                // In manual mode the loop stops here, after the caps are recorded.
                if (!extraerTodos) continue;

                string clave = row["Clave"]?.ToString() ?? string.Empty;
                string nombre = row["Nombre"]?.ToString() ?? string.Empty;
                // Cost always comes from the catalog and never from the ticket. `PrecioVendido` is
                // set to 0 below.
                decimal costo = ObtenerCostoArticulo(idArticulo);
                decimal exAct = idAlmacenOrigen > 0
                    ? InventarioService.ObtenerExistencia(idArticulo, idAlmacenOrigen)
                    : 0m;

                // Talla de la línea: la devolución entra de vuelta a la talla de la que se vendió;
                // la existencia actual debe ser la de esa talla, no la del concentrado.
                int? idTallaSrc = (dt.Columns.Contains("IdArticuloTalla") && row["IdArticuloTalla"] != DBNull.Value)
                                    ? Convert.ToInt32(row["IdArticuloTalla"]) : (int?)null;
                string talla = (dt.Columns.Contains("Talla") && row["Talla"] != DBNull.Value)
                               ? (row["Talla"]?.ToString() ?? "") : "";
                // With a size and a warehouse, the warehouse-wide stock value is replaced by the
                // stock of that size in that warehouse.
                if (idTallaSrc.HasValue && idAlmacenOrigen > 0)
                    exAct = InventarioService.ObtenerExistenciaDeTalla(idArticulo, idAlmacenOrigen, idTallaSrc.Value);

                // Si ya está en el grid, sumar cantidad
                var existente = _dtDetalle.Rows
                    .Cast<DataRow>()
                    .FirstOrDefault(r => Convert.ToInt32(r["IdArticulo"]) == idArticulo && MismaTallaLinea(r, idTallaSrc));

                if (existente != null)
                {
                    // For example, 2 units already in the grid plus 3 sold gives 5 on the row.
                    decimal nuevaC = Convert.ToDecimal(existente["Cantidad"]) + cantVendida;
                    existente["Cantidad"] = nuevaC;
                    // An existing positive cost is kept; only a zero or missing cost takes the
                    // catalog value.
                    if (ToDecimal(existente["Costo"]) <= 0) existente["Costo"] = costo;
                    existente["ExistenciaActual"] = exAct;
                    // New stock is computed with `OrigenDevolucion` instead of the text of the
                    // movement-type combo.
                    existente["ExistenciaNueva"] = CalcularExistenciaNueva(OrigenDevolucion, exAct, nuevaC);
                }
                else
                {
                    var newRow = _dtDetalle.NewRow();
                    newRow["IdArticulo"] = idArticulo;
                    newRow["Clave"] = clave;
                    newRow["Nombre"] = nombre;
                    // A null size becomes DBNull so the row can be stored in the DataTable column.
                    newRow["IdArticuloTalla"] = (object)idTallaSrc ?? DBNull.Value;
                    newRow["Talla"] = talla;
                    newRow["Cantidad"] = cantVendida;
                    newRow["Costo"] = costo;
                    newRow["PrecioVendido"] = 0m;
                    newRow["ExistenciaActual"] = exAct;
                    newRow["ExistenciaNueva"] = CalcularExistenciaNueva(OrigenDevolucion, exAct, cantVendida);
                    _dtDetalle.Rows.Add(newRow);
                }
            }

            // Neteo contra devoluciones PREVIAS sobre este mismo ticket: si ya se devolvió parte de
            // las piezas, la lista no ofrece re-devolver lo ya devuelto (saldo = vendido − ya
            // devuelto, por artículo).
            try
            {
                // Todo lo devuelto del ticket vía Devolucion.
                var devPrevias = ObtenerDevolucionesPreviasPorArticulo(idVenta);
                // Netting runs only when earlier returns exist; otherwise the caps stay at the
                // sold quantities and no row is trimmed.
                if (devPrevias.Count > 0)
                {
                    // Each cap becomes sold minus already returned, floored at 0. For example, 5
                    // sold and 2 returned leaves a cap of 3.
                    foreach (var kv in devPrevias)
                        if (_cantVendidaPorArticulo.TryGetValue(kv.Key, out decimal vd))
                            _cantVendidaPorArticulo[kv.Key] = Math.Max(0, vd - kv.Value);

                    // The loop runs backward because deleting rows as it goes would shift the
                    // indexes of rows not yet visited.
                    for (int i = _dtDetalle.Rows.Count - 1; i >= 0; i--)
                    {
                        var r = _dtDetalle.Rows[i];
                        int idA = Convert.ToInt32(r["IdArticulo"]);
                        decimal saldo = _cantVendidaPorArticulo.TryGetValue(idA, out var vd2) ? vd2 : 0m;
                        // A row whose article has no remaining cap is deleted. That includes rows
                        // kept from before whose article is not on this ticket, because their
                        // saldo defaults to 0.
                        if (saldo <= 0m) { r.Delete(); continue; }
                        // A quantity above the cap is cut to the cap, and new stock is recomputed
                        // from the row's stored current stock. For example, 5 with a cap of 3
                        // becomes 3.
                        if (Convert.ToDecimal(r["Cantidad"]) > saldo)
                        {
                            r["Cantidad"] = saldo;
                            r["ExistenciaNueva"] = CalcularExistenciaNueva(OrigenDevolucion,
                                Convert.ToDecimal(r["ExistenciaActual"]), saldo);
                        }
                    }
                    // AcceptChanges completes the deletions so the deleted rows leave the table.
                    // It also marks every remaining row as Unchanged.
                    _dtDetalle.AcceptChanges();
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[FrmMovimientoInventario] neteo devoluciones previas: {ex.Message}", null); }

            // The message differs depending on whether every line of the ticket was a recharge
            // line or only some.
            if (omitidasRecarga > 0)
            {
                XtraMessageBox.Show(
                    omitidasRecarga == dt.Rows.Count
                        ? "El ticket " + folioVenta + " solo tiene la recarga de tiempo aire " +
                          "(y su comisión), que no se devuelve: el proveedor no reversa una recarga entregada."
                        : "La recarga de tiempo aire y su comisión no se cargan a la devolución: " +
                          "el proveedor no reversa una recarga entregada. Lo demás del ticket sí se puede devolver.",
                    "Devolución", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // The sale id and folio stay on the form after the grid is filled, linking the return
            // to its ticket.
            _idVentaDevolucion = idVenta;
            _folioVentaDevolucion = folioVenta;
            OlvidarTicketValuacion();
            // Devolución: el cliente es el del ticket origen; si el ticket no traía cliente
            // el campo queda vacío.
            if (_lueClienteDev != null)
            {
                // The customer comes from the sale. No customer (id 0 or less) or a failed lookup
                // leaves the field as DBNull.
                try
                {
                    int idCli = ObtenerIdClienteDeVenta(idVenta);
                    _lueClienteDev.EditValue = idCli > 0 ? (object)idCli : DBNull.Value;
                }
                catch { _lueClienteDev.EditValue = DBNull.Value; }
            }

            // Observaciones informativas: referencia al ticket de origen
            string refObs = $"Devolución ref. Ticket {folioVenta} (IdVenta={idVenta})";
            // The ticket reference is written only into an empty observations box, so text the
            // user already typed is kept.
            if (string.IsNullOrWhiteSpace(txtObservaciones.Text))
                txtObservaciones.Text = refObs;

            gridControlDetalle.RefreshDataSource();
            ActualizarTotales();

            // The count shown is the number of lines the query returned for the ticket.
            XtraMessageBox.Show(
                $"Se cargaron {dt.Rows.Count} artículo(s) del ticket {folioVenta}.\n\n" +
                "Ajuste las cantidades a devolver (no puede exceder lo vendido) y presione Guardar.",
                "Ticket Cargado", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Cantidad ya devuelta por artículo en movimientos de devolución
        /// vinculados a un ticket (id_documento = IdVenta).
        /// </summary>
        private static Dictionary<int, decimal> ObtenerDevolucionesPreviasPorArticulo(int idVenta)
        {
            // Returns article id mapped to total quantity already returned against the given sale.
            // The result is empty for an id of 0 or less, and on failure it holds whatever was
            // read before the error.
            var r = new Dictionary<int, decimal>();
            if (idVenta <= 0) return r;
            try
            {
                // Only inventory movements of type 'D' with origin 'Devolucion' whose document id
                // is this sale are summed, one total per article.
                using (var cn = SqlConnectionFactory.OpenNew("ObtenerDevolucionesPreviasPorArticulo", "C:\\ixrizo-inst\\IxriZo\\Inventario\\FrmMovimientoInventario.cs"))
                using (var cmd = new SqlCommand(@"
                SELECT id_articulo, SUM(cantidad) AS dev
                FROM movimientos_inventario
                WHERE id_documento = @id
                  AND tipo_movimiento = 'D'
                  AND origen_documento = 'Devolucion'
                GROUP BY id_articulo", cn))
                {
                    cmd.CommandTimeout = 60;
                    cmd.Parameters.AddWithValue("@id", idVenta);
                    // The reader is disposed after the loop; the command and connection are
                    // disposed by the enclosing usings.
                    using (var dr = cmd.ExecuteReader())
                        while (dr.Read())
                        {
                            int idA = Convert.ToInt32(dr["id_articulo"]);
                            // A NULL sum is treated as 0, and only positive totals are stored, so
                            // articles with nothing returned are absent from the result.
                            decimal dev = dr["dev"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["dev"]);
                            if (dev > 0m) r[idA] = dev;
                        }
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[FrmMovimientoInventario] ObtenerDevolucionesPreviasPorArticulo: {ex.Message}", null); }
            return r;
        }

        #endregion
    }
}
