/*
 * Finds saved sales in vwVentas by folio, store and register, and sends the focused one back to
 * the ticket printer marked as a reprint. On load it probes the schema once to pick a register
 * filter, fills the store and register lookups, reloads registers whenever the store changes, and
 * runs a first search once the form is shown. Searching builds parameterized SQL text, binds the
 * result to the grid, and sets captions and formats only on the first bind. Reprinting reads the
 * sale's detail lines, choosing optional columns by probing the schema. It takes totals from the
 * focused grid row and header data from the print service, then calls the printer.
 */
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Reimprimir los tickets de las ventas ya guardadas (cobradas).
    /// </summary>
    public class ReimprimirTicketFrm : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Set after the first bind that produces grid columns, so ConfigurarColumnas runs once and
        /// later searches keep the columns as they are.
        /// </summary>
        private bool _columnasConfiguradas;

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        private DevExpress.XtraEditors.LookUpEdit lkeTienda;
        private DevExpress.XtraEditors.LabelControl lblCaja;
        private DevExpress.XtraEditors.LookUpEdit lkeCaja;
        private DevExpress.XtraEditors.LabelControl lblFolio;
        private DevExpress.XtraEditors.TextEdit txtFolio;
        private DevExpress.XtraEditors.SimpleButton btnBuscar;
        private DevExpress.XtraEditors.SimpleButton btnReimprimir;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;

        /// <summary>
        /// Attach runs after InitializeComponent, so the helper receives the form with its controls
        /// already created.
        /// </summary>
        public ReimprimirTicketFrm()
        {
            InitializeComponent();
            IxriZo.Consultas.ConsultaVistasLayoutHelper.Attach(this);
        }

        /// <summary>
        /// Works because KeyPreview is set in InitializeComponent, letting the form see keys before
        /// the focused control does; F5 behaves like the search button and Escape closes, each
        /// marked handled so the control does not process the key again.
        /// </summary>
        private void ReimprimirTicketFrm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5) { btnBuscar_Click(sender, e); e.Handled = true; return; }
            if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; return; }
        }

        /// <summary>
        /// Order matters: the filter kind must be known before any search, stores must be filled
        /// before registers because CargarCajasCombo reads lkeTienda.EditValue, and the change
        /// handler is attached only afterwards so the initial store selection does not reload
        /// registers a second time. The first search waits for Shown so its error box appears over
        /// a visible form.
        /// </summary>
        private void ReimprimirTicketFrm_Load(object sender, EventArgs e)
        {
            _cajaFilterKind = DetectarCajaFilter();
            CargarTiendasCombo();
            CargarCajasCombo();
            lkeTienda.EditValueChanged += (_, __) => CargarCajasCombo();
            Shown += (_, __) => btnBuscar_Click(this, EventArgs.Empty);
        }

        // El form tolera el esquema nuevo (vwVentas/Ventas con IdCaja) y el
        // antiguo (ventas.caja_id): el filtro de caja se detecta por columnas.
        // El combo de caja toma la lista de Cajas detectando sus columnas
        // (Numero/NumeroCaja, Nombre/Descripcion, Activo e IdTienda opcionales).
        private string _cajaFilterKind = "none"; // "view" | "modern" | "legacy" | "none"
        /// <summary>
        /// Maps IdCaja to register number for folio-prefix filtering; rebuilt on each register
        /// reload and holding entries only for registers whose number column is not null.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, int> _numeroPorCaja =
            new System.Collections.Generic.Dictionary<int, int>();

        /// <summary>
        /// The CASE stops at the first match, so the view's IdCaja is preferred over the Ventas
        /// table, which is preferred over the lowercase ventas.caja_id. COL_LENGTH yields NULL when
        /// either the object or the column is absent, and any exception also gives "none", leaving
        /// the folio prefix as the only register filter.
        /// </summary>
        private static string DetectarCajaFilter()
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(@"
SELECT CASE
    WHEN COL_LENGTH('dbo.vwVentas','IdCaja') IS NOT NULL THEN 'view'
    WHEN COL_LENGTH('dbo.Ventas','IdCaja')   IS NOT NULL THEN 'modern'
    WHEN COL_LENGTH('dbo.ventas','caja_id')  IS NOT NULL THEN 'legacy'
    ELSE 'none' END", cnn);
                return cmd.ExecuteScalar()?.ToString() ?? "none";
            }
            catch { return "none"; }
        }

        /// <summary>
        /// Probes one column of dbo.Cajas on the caller's open connection; any error counts as the
        /// column being absent.
        /// </summary>
        private static bool ColumnaCajas(SqlConnection cnn, string columna)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Cajas', @c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the register query from column expressions chosen by probing, then fills the
        /// lookup with a leading "(Todas las cajas)" row. If anything throws, the label and lookup
        /// are hidden, and btnBuscar checks Visible, so the register filter is then skipped.
        /// </summary>
        private void CargarCajasCombo()
        {
            try
            {
                // A null or non-int EditValue falls back to Program.IdTienda; any value <= 0, such
                // as -1 from "(Todas las tiendas)", means all stores.
                int idTienda = (lkeTienda.EditValue as int? ?? Program.IdTienda);
                bool todasTiendas = idTienda <= 0;
                using var cnn = SqlConnectionFactory.OpenNew();
                // Numero wins over NumeroCaja; with neither, the literal NULL makes every row's
                // Numero DBNull, so no register gets a folio prefix and ordering switches to
                // Nombre.
                string colNumero = ColumnaCajas(cnn, "Numero") ? "c.Numero"
                    : ColumnaCajas(cnn, "NumeroCaja") ? "c.NumeroCaja" : "NULL";
                string colNombre = ColumnaCajas(cnn, "Nombre") ? "c.Nombre"
                    : ColumnaCajas(cnn, "Descripcion") ? "c.Descripcion" : "''";
                // Without an Activo column every register is listed; a NULL Activo counts as
                // active.
                string filtroActivo = ColumnaCajas(cnn, "Activo") ? "ISNULL(c.Activo, 1) = 1" : "1 = 1";
                bool tieneTiendaCaja = ColumnaCajas(cnn, "IdTienda");
                // The @IdTienda <= 0 test lets one SQL text serve both a single store and all
                // stores; without an IdTienda column the store choice cannot narrow the list.
                string filtroTienda = tieneTiendaCaja
                    ? "(@IdTienda <= 0 OR c.IdTienda = @IdTienda)" : "1 = 1";
                string colTienda = tieneTiendaCaja
                    ? "(SELECT TOP 1 ISNULL(t.Nombre, '') FROM dbo.Tiendas t WHERE t.IdTienda = c.IdTienda)" : "''";
                // Only the fixed fragments chosen above are interpolated; the store id travels as
                // a parameter.
                using var cmd = new SqlCommand($@"
SELECT c.IdCaja,
       {colNumero} AS Numero,
       {colNombre} AS Nombre,
       {colTienda} AS Tienda
FROM dbo.Cajas c
WHERE {filtroActivo} AND {filtroTienda}
ORDER BY Tienda, {(colNumero == "NULL" ? "Nombre" : "Numero")}", cnn);
                // Added even when the filter text does not reference it, in which case the server
                // ignores it.
                cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                var dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                // The lookup source keeps only id and display name; the -1 row is the "all
                // registers" choice, which btnBuscar treats as no filter because it requires
                // idCaja > 0.
                var src = new DataTable();
                src.Columns.Add("IdCaja", typeof(int));
                src.Columns.Add("Nombre", typeof(string));
                src.Rows.Add(-1, "(Todas las cajas)");
                _numeroPorCaja.Clear();
                foreach (DataRow r in dt.Rows)
                {
                    int id = Convert.ToInt32(r["IdCaja"]);
                    string nombre = r["Nombre"]?.ToString() ?? "";
                    // Fallback names: an empty name with Numero 3 shows "Caja 3"; with no number
                    // and id 17 it shows "Caja id 17".
                    if (string.IsNullOrWhiteSpace(nombre))
                        nombre = r["Numero"] != DBNull.Value ? $"Caja {r["Numero"]}" : $"Caja id {id}";
                    string tienda = r["Tienda"]?.ToString() ?? "";
                    // The store prefix is added only when all stores are listed, giving for
                    // example "Centro — Caja 3"; with one store it would be redundant.
                    if (todasTiendas && !string.IsNullOrWhiteSpace(tienda))
                        nombre = tienda + " — " + nombre;
                    if (r["Numero"] != DBNull.Value)
                        _numeroPorCaja[id] = Convert.ToInt32(r["Numero"]);
                    src.Rows.Add(id, nombre);
                }
                lkeCaja.Properties.DataSource = src;
                lkeCaja.Properties.DisplayMember = "Nombre";
                lkeCaja.Properties.ValueMember = "IdCaja";
                lkeCaja.Properties.ShowHeader = false;
                lkeCaja.Properties.ShowFooter = false;
                lkeCaja.Properties.Columns.Clear();
                lkeCaja.Properties.Columns.Add(
                    new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Caja", 180));
                // Keeps Program.IdCaja selected only if it is positive and present in the list
                // just built; for example, register 5 missing from the chosen store's list falls
                // back to -1.
                int idDefault = Program.IdCaja.GetValueOrDefault() > 0 ? Program.IdCaja.Value : -1;
                bool existe = src.AsEnumerable().Any(r => Convert.ToInt32(r["IdCaja"]) == idDefault);
                lkeCaja.EditValue = existe ? idDefault : -1;
            }
            catch
            {
                lblCaja.Visible = false;
                lkeCaja.Visible = false;
            }
        }

        /// <summary>
        /// Fills the store lookup from active stores after a "(Todas las tiendas)" row with id -1;
        /// on failure the controls are hidden and btnBuscar then ignores the store filter.
        /// </summary>
        private void CargarTiendasCombo()
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT IdTienda, Nombre FROM Tiendas WHERE Activo = 1 ORDER BY Nombre", cnn);
                var dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                var src = new DataTable();
                src.Columns.Add("IdTienda", typeof(int));
                src.Columns.Add("Nombre", typeof(string));
                src.Rows.Add(-1, "(Todas las tiendas)");
                foreach (DataRow r in dt.Rows)
                    src.Rows.Add(r["IdTienda"], r["Nombre"]);
                lkeTienda.Properties.DataSource = src;
                lkeTienda.Properties.DisplayMember = "Nombre";
                lkeTienda.Properties.ValueMember = "IdTienda";
                lkeTienda.Properties.ShowHeader = false;
                lkeTienda.Properties.ShowFooter = false;
                lkeTienda.Properties.Columns.Clear();
                lkeTienda.Properties.Columns.Add(
                    new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Tienda", 200));
                // Preselects the program's store when it is positive, otherwise -1 for all stores.
                int idTiendaActual = Program.IdTienda > 0 ? Program.IdTienda : -1;
                lkeTienda.EditValue = idTiendaActual;
            }
            catch
            {
                lblTienda.Visible = false;
                lkeTienda.Visible = false;
            }
        }

        /// <summary>
        /// Rebuilds the query from the current filters on each call; it also runs from F5 and from
        /// Shown.
        /// </summary>
        private void btnBuscar_Click(object sender, EventArgs e)
        {
            // After trimming, an empty folio adds no folio condition.
            string folio = txtFolio.Text.Trim();

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    var sb = new System.Text.StringBuilder();
                    // TOP 500 caps the result; with the ORDER BY below, the newest sales are the
                    // ones kept.
                    sb.AppendLine("SELECT TOP 500 v.IdVenta, v.Folio, v.Fecha,");
                    sb.AppendLine("       v.Subtotal, v.Descuento, v.IVA, v.Total,");
                    // The Estado expression comes from CancelacionVentaPendienteService, built on
                    // this same connection against the alias v.
                    sb.AppendLine("       " + IxriZo.CFDI.CancelacionVentaPendienteService
                        .EstadoVentaSql(cnn, "v") + " AS Estado");
                    sb.AppendLine("FROM vwVentas v");
                    // WHERE 1=1 lets every optional filter append uniformly as "AND ...".
                    sb.AppendLine("WHERE 1=1");

                    // The command exists before its text so each parameter is added next to the
                    // fragment that uses it; the text is assigned once, after all fragments.
                    using (var cmd = new SqlCommand())
                    {
                        cmd.Connection = cnn;

                        if (!string.IsNullOrEmpty(folio))
                        {
                            sb.AppendLine("  AND v.Folio LIKE @Folio");
                            // The pattern is built by TextoBusqueda.ParametroLikeContiene and
                            // passed as a parameter, not spliced into the SQL.
                            cmd.Parameters.AddWithValue("@Folio", Core.Datos.TextoBusqueda.ParametroLikeContiene(folio));
                        }
                        // A hidden lookup, a null value or the -1 "all" row all skip the store
                        // filter.
                        if (lkeTienda.Visible && lkeTienda.EditValue is int idTienda && idTienda > 0)
                        {
                            sb.AppendLine("  AND v.IdTienda = @IdTienda");
                            cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                        }
                        // Register conditions are OR-ed, so a sale matches by its register id or
                        // by its folio prefix.
                        if (lkeCaja.Visible && lkeCaja.EditValue is int idCaja && idCaja > 0)
                        {
                            var cond = new System.Collections.Generic.List<string>();
                            // With kind "none" the fragment is empty, so neither the id condition
                            // nor @IdCaja is added.
                            string vals = _cajaFilterKind switch
                            {
                                "view"   => "v.IdCaja = @IdCaja",
                                "modern" => "v.IdVenta IN (SELECT IdVenta FROM dbo.Ventas WHERE IdCaja = @IdCaja)",
                                "legacy" => "v.IdVenta IN (SELECT id FROM dbo.ventas WHERE caja_id = @IdCaja)",
                                _ => ""
                            };
                            if (vals.Length > 0)
                            {
                                cond.Add(vals);
                                cmd.Parameters.AddWithValue("@IdCaja", idCaja);
                            }
                            if (_numeroPorCaja.TryGetValue(idCaja, out int numCaja) && numCaja > 0)
                            {
                                // Folios con prefijo de una letra y el numero de
                                // caja a dos digitos: alternativa al filtro por
                                // IdCaja, o filtro principal cuando no lo hay.
                                cond.Add("v.Folio LIKE @FolioCaja");
                                // D2 pads the number: register 3 gives "[A-Za-z]03%", matching one
                                // letter then "03" at the start of the folio; register 123 gives
                                // three digits.
                                cmd.Parameters.AddWithValue("@FolioCaja", $"[A-Za-z]{numCaja:D2}%");
                            }
                            // When there is neither an id fragment nor a register number, no
                            // register condition is written and all registers match.
                            if (cond.Count > 0)
                                sb.AppendLine("  AND (" + string.Join(" OR ", cond) + ")");
                        }
                        // Incluir TODAS las ventas (canceladas y sin cancelar)
                        sb.AppendLine("ORDER BY v.Fecha DESC, v.IdVenta DESC");

                        cmd.CommandText = sb.ToString();

                        var dt = new DataTable();
                        new SqlDataAdapter(cmd).Fill(dt);

                        // Binding a new table replaces the previous results.
                        gridControl1.DataSource = dt;

                        // Columns appear only once a bind has created them from the table, which
                        // is why the check waits for Count > 0.
                        if (!_columnasConfiguradas && gridView1.Columns.Count > 0)
                        {
                            ConfigurarColumnas();
                            _columnasConfiguradas = true;
                        }

                        // Seleccionar la primera fila
                        if (gridView1.RowCount > 0)
                            gridView1.FocusedRowHandle = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("ReimprimirTicketFrm.btnBuscar_Click", ex);
                DevExpress.XtraEditors.XtraMessageBox.Show("Error al buscar: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// IdVenta stays in the data but is hidden, because reprinting reads it from the focused
        /// row.
        /// </summary>
        private void ConfigurarColumnas()
        {
            FormatearColumna("IdVenta", "", 0, false);
            FormatearColumna("Folio", "Folio", 130, true);
            FormatearColumna("Fecha", "Fecha", 90, true, "dd/MM/yyyy");
            FormatearColumna("Subtotal", "Subtotal", 90, true, "N2");
            FormatearColumna("Descuento", "Desc.", 70, true, "N2");
            FormatearColumna("IVA", "IVA", 70, true, "N2");
            FormatearColumna("Total", "Total", 90, true, "N2");
            FormatearColumna("Estado", "Estado", 160, true);
        }

        /// <summary>
        /// A column not in the result is skipped. Formats starting with "N" or "C" are numeric;
        /// anything else, such as "dd/MM/yyyy", is treated as a date. An empty format leaves the
        /// column's format unchanged.
        /// </summary>
        private void FormatearColumna(string field, string caption, int width, bool visible, string fmt = "")
        {
            var col = gridView1.Columns[field];
            if (col == null) return;
            col.Caption = caption;
            col.Width = width;
            col.Visible = visible;
            if (!string.IsNullOrEmpty(fmt))
            {
                col.DisplayFormat.FormatType = fmt.StartsWith("N") || fmt.StartsWith("C") ? DevExpress.Utils.FormatType.Numeric : DevExpress.Utils.FormatType.DateTime;
                col.DisplayFormat.FormatString = fmt;
            }
        }

        private void btnReimprimir_Click(object sender, EventArgs e)
        {
            // A negative handle means no row is focused, for example after a search with no
            // results.
            if (gridView1.FocusedRowHandle < 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Seleccione una venta", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int ventaId = Convert.ToInt32(gridView1.GetFocusedRowCellValue("IdVenta"));
            string folio = gridView1.GetFocusedRowCellValue("Folio")?.ToString() ?? "";

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    // Up to two sources for the auxiliary quantity: inventory movements recorded
                    // for this sale as "NotaVenta" per article, and the detail column.
                    // BuscarTicketFrm.ConstruirSelCantAux turns the list into one SELECT
                    // expression.
                    var cantAuxSources = new System.Collections.Generic.List<string>();
                    if (ColumnaExiste(cnn, "movimientos_inventario", "cantidad_auxiliar"))
                        cantAuxSources.Add(
                            "(SELECT SUM(ISNULL(m.cantidad_auxiliar,0)) FROM dbo.movimientos_inventario m " +
                            "WHERE m.id_documento = dv.IdVenta AND m.origen_documento = 'NotaVenta' " +
                            "AND m.id_articulo = dv.IdArticulo)");
                    if (ColumnaExiste(cnn, "DetalleVentas", "CantidadAuxiliar"))
                        cantAuxSources.Add("dv.CantidadAuxiliar");
                    string selCantAux = BuscarTicketFrm.ConstruirSelCantAux(cantAuxSources);
                    // A missing column is replaced by a typed constant so the DataTable keeps the
                    // same columns and types for the printer.
                    string selDescVol = ColumnaExiste(cnn, "DetalleVentas", "DescuentoVolumen")
                        ? "ISNULL(dv.DescuentoVolumen, 0)" : "CAST(0 AS DECIMAL(18,4))";
                    string selObs = ColumnaExiste(cnn, "DetalleVentas", "Observacion")
                        ? "ISNULL(dv.Observacion, '')" : "CAST('' AS NVARCHAR(300))";
                    // The name uses the line's own trimmed description first, then the article
                    // name, then empty. LEFT JOINs keep lines whose article or unit no longer
                    // exists.
                    using (var cmd = new SqlCommand($@"
SELECT  dv.IdVenta,
        dv.Linea,
        dv.IdArticulo,
        ISNULL(a.Clave, '')                                              AS ArticuloClave,
        COALESCE(NULLIF(LTRIM(RTRIM(dv.Descripcion)), ''), a.Nombre, '') AS ArticuloNombre,
        dv.Cantidad,
        dv.PrecioUnitario,
        dv.Descuento,
        dv.Subtotal,
        dv.IVA,
        dv.Total,
        ISNULL(u.Nombre, '') AS Unidad,
        {selCantAux} AS CantidadAuxiliar,
        {selDescVol} AS DescuentoVolumen,
        {selObs} AS Observacion
FROM    dbo.DetalleVentas dv
LEFT JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo
LEFT JOIN dbo.Unidades  u ON u.IdUnidad   = a.IdUnidad
WHERE   dv.IdVenta = @venta_id
ORDER BY dv.Linea", cnn))
                    {
                        cmd.Parameters.AddWithValue("@venta_id", ventaId);

                        var dt = new DataTable();
                        new SqlDataAdapter(cmd).Fill(dt);
                        // Compuestos de platillos (cocina) en la reimpresión.
                        KitVentaService.AgregarComponentesAlDetalle(cnn, null, ventaId, dt);

                        // Totals come from the focused grid row, as read by the last search, not
                        // from a new query.
                        decimal subtotal = Convert.ToDecimal(gridView1.GetFocusedRowCellValue("Subtotal"));
                        decimal descuento = Convert.ToDecimal(gridView1.GetFocusedRowCellValue("Descuento"));
                        // El renglón "I.V.A." del ticket se imprime sin el IEPS:
                        // se resta al imprimir.
                        decimal iva = Convert.ToDecimal(gridView1.GetFocusedRowCellValue("IVA"));
                        decimal total = Convert.ToDecimal(gridView1.GetFocusedRowCellValue("Total"));
                        // Fecha/hora real del ticket: la del grid solo como
                        // fallback si la lectura no la da.
                        string fechaHora = IxriZo.Impresion.TicketPrintService.LeerFechaHoraVenta(ventaId);
                        // LeerFechaHoraVenta returning empty falls back to the grid date: a
                        // DateTime goes through FechaHoraTicket, and anything else through its
                        // text.
                        if (fechaHora.Length == 0)
                        {
                            object gv = gridView1.GetFocusedRowCellValue("Fecha");
                            fechaHora = gv is DateTime gd
                                ? IxriZo.Impresion.TicketPrintService.FechaHoraTicket(gd)
                                : gv?.ToString() ?? "";
                        }
                        // Notes are read on a separate connection and become empty on any error.
                        // The restaurant and recharge helpers then each extend the text returned
                        // by the previous step.
                        string observaciones = ObtenerObservacionesVenta(ventaId);
                        // Ticket de restaurante: mesa / mesero / personas del registro.
                        observaciones = IxriZo.Restaurante.TicketRestauranteDatos.Completar(
                            cnn, ventaId, dt, observaciones, true);
                        // Recargas: anota los códigos de la venta.
                        observaciones = IxriZo.Recargas.CodigosRecargaImpresion.Unir(
                            observaciones, IxriZo.Recargas.CodigosRecargaImpresion.ParaReimpresion(this, ventaId));
                        decimal ieps = IxriZo.Impresion.TicketPrintService.LeerIepsVenta(ventaId);
                        // Caja/cajero/vendedor/cobrado/cambio del ticket original.
                        var datosVenta =
                            IxriZo.Impresion.TicketPrintService.LeerDatosVenta(ventaId, total);
                        var tp = new IxriZo.Impresion.TicketPrintService();
                        // The printed IVA is clamped at zero, for example IVA 16.00 with IEPS 4.00
                        // prints 12.00, while IEPS above IVA prints 0. The payment method is left
                        // blank, and esReimpresion marks the ticket as a reprint.
                        tp.ImprimirNotaVenta(
                            folio, fechaHora, datosVenta.Caja, datosVenta.Cajero,
                            subtotal, descuento, Math.Max(0m, iva - ieps), total, datosVenta.Pagado, datosVenta.Cambio,
                            dt, formaPago: "", observaciones: observaciones, idVenta: ventaId,
                            vendedor: datosVenta.Vendedor, ieps: ieps,
                            esReimpresion: true);
                    }
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("ReimprimirTicketFrm.btnReimprimir_Click", ex);
                DevExpress.XtraEditors.XtraMessageBox.Show("Error al reimprimir: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Takes the bare table name and prefixes "dbo." for COL_LENGTH; any error counts as the
        /// column being absent, so the optional expression falls back to its constant.
        /// </summary>
        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// A missing sale makes ExecuteScalar return null, and both that case and any error yield
        /// an empty string.
        /// </summary>
        private static string ObtenerObservacionesVenta(int ventaId)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 ISNULL(Observaciones, '') FROM Ventas WHERE IdVenta = @ventaId", cnn);
                cmd.Parameters.AddWithValue("@ventaId", ventaId);
                return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Controls added to the form are disposed by the base call; components is only disposed
        /// when it was assigned.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// NullText on each lookup is what shows while EditValue is null, and KeyPreview here is
        /// what lets ReimprimirTicketFrm_KeyDown receive F5 and Escape.
        /// </summary>
        private void InitializeComponent()
        {
            lblTienda = new DevExpress.XtraEditors.LabelControl();
            lkeTienda = new DevExpress.XtraEditors.LookUpEdit();
            lblCaja = new DevExpress.XtraEditors.LabelControl();
            lkeCaja = new DevExpress.XtraEditors.LookUpEdit();
            lblFolio = new DevExpress.XtraEditors.LabelControl();
            txtFolio = new DevExpress.XtraEditors.TextEdit();
            btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            btnReimprimir = new DevExpress.XtraEditors.SimpleButton();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            ((System.ComponentModel.ISupportInitialize)lkeTienda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkeCaja.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();
            //
            // lblTienda
            //
            lblTienda.Location = new System.Drawing.Point(12, 15);
            lblTienda.Name = "lblTienda";
            lblTienda.Text = "Tienda:";
            //
            // lkeTienda
            //
            lkeTienda.Location = new System.Drawing.Point(58, 12);
            lkeTienda.Name = "lkeTienda";
            lkeTienda.Size = new System.Drawing.Size(200, 20);
            lkeTienda.Properties.NullText = "(Todas las tiendas)";
            lkeTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            //
            // lblCaja
            //
            lblCaja.Location = new System.Drawing.Point(272, 15);
            lblCaja.Name = "lblCaja";
            lblCaja.Text = "Caja:";
            //
            // lkeCaja
            //
            lkeCaja.Location = new System.Drawing.Point(305, 12);
            lkeCaja.Name = "lkeCaja";
            lkeCaja.Size = new System.Drawing.Size(185, 20);
            lkeCaja.Properties.NullText = "(Todas las cajas)";
            lkeCaja.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            //
            // lblFolio
            //
            lblFolio.Location = new System.Drawing.Point(12, 45);
            lblFolio.Name = "lblFolio";
            lblFolio.Text = "Folio:";
            //
            // txtFolio
            //
            txtFolio.Location = new System.Drawing.Point(58, 42);
            txtFolio.Name = "txtFolio";
            txtFolio.Size = new System.Drawing.Size(200, 20);
            //
            // btnBuscar
            //
            btnBuscar.Location = new System.Drawing.Point(272, 40);
            btnBuscar.Name = "btnBuscar";
            btnBuscar.Size = new System.Drawing.Size(90, 25);
            btnBuscar.Text = "Buscar (F5)";
            btnBuscar.Click += btnBuscar_Click;
            //
            // btnReimprimir
            //
            btnReimprimir.Location = new System.Drawing.Point(502, 11);
            btnReimprimir.Name = "btnReimprimir";
            btnReimprimir.Size = new System.Drawing.Size(90, 25);
            btnReimprimir.Text = "Reimprimir";
            btnReimprimir.Click += btnReimprimir_Click;
            //
            // btnCerrar
            //
            btnCerrar.Location = new System.Drawing.Point(502, 41);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(90, 25);
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // gridControl1
            //
            gridControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            gridControl1.Location = new System.Drawing.Point(12, 78);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(580, 290);
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            //
            // gridView1
            //
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsView.ShowGroupPanel = false;
            //
            // ReimprimirTicketFrm
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(604, 380);
            Controls.Add(lblTienda);
            Controls.Add(lkeTienda);
            Controls.Add(lblCaja);
            Controls.Add(lkeCaja);
            Controls.Add(lblFolio);
            Controls.Add(txtFolio);
            Controls.Add(btnBuscar);
            Controls.Add(btnReimprimir);
            Controls.Add(btnCerrar);
            Controls.Add(gridControl1);
            KeyPreview = true;
            MinimizeBox = false;
            Name = "ReimprimirTicketFrm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Reimprimir Ticket";
            Load += ReimprimirTicketFrm_Load;
            KeyDown += ReimprimirTicketFrm_KeyDown;
            ((System.ComponentModel.ISupportInitialize)lkeTienda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkeCaja.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
