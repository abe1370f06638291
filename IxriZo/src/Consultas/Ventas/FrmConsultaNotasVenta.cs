/*
 * Lists sales notes in a read-only grid and opens FrmNotaVenta to add, view or edit one.
 * CargarDatos runs when the filter panel raises Consultar, after each capture dialog closes, and
 * when "Mostrar facturadas" is toggled once a first query has run. It reads vw_notas_venta with
 * only the filters whose columns exist, or falls back to the Ventas table on any exception. It
 * then adds a Hora column if one is missing, drops cancelled rows and, unless the check is on,
 * drops notes that already have a CFDI. The focused row's id, read from whichever id column is
 * present, drives both the capture window and the traceability popup.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using IxriZo.CFDI;
using IxriZo.Core.Fiscal;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Servicios;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Ventas
{
    public sealed class FrmConsultaNotasVenta : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Created at runtime rather than in InitializeComponent; it shows the document chain of
        /// the focused note in a popup grid.
        /// </summary>
        private readonly BarButtonItem _barBtnTrazabilidad;
        /// <summary>
        /// CargarDatos reads its state on every load: while it is unchecked, rows whose sale id is
        /// in the invoiced set are removed.
        /// </summary>
        private readonly BarCheckItem _chkMostrarFacturados;
        /// <summary>
        /// Mounted in the constructor; its date, store, register and warehouse clauses and its date
        /// parameters shape the view query.
        /// </summary>
        private PanelFiltrosConsulta _filtros;
        /// <summary>
        /// Set at the start of every CargarDatos; until then, toggling the check does not fill the
        /// grid before the user has asked for a query.
        /// </summary>
        private bool _yaSeConsulto;

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraBars.BarManager barManager1;
        private DevExpress.XtraBars.Bar bar1;
        private DevExpress.XtraBars.BarButtonItem barBtnAgregar;
        private DevExpress.XtraBars.BarButtonItem barBtnAbrir;
        private DevExpress.XtraBars.BarButtonItem barBtnEditar;
        private DevExpress.XtraBars.BarButtonItem barBtnReimprimir;
        private DevExpress.XtraBars.BarButtonItem barBtnCancelar;
        private DevExpress.XtraBars.BarButtonItem barBtnEnviarCorreo;
        private DevExpress.XtraBars.BarButtonItem barBtnCerrar;
        private DevExpress.XtraBars.BarDockControl barDockControlTop;
        private DevExpress.XtraBars.BarDockControl barDockControlBottom;
        private DevExpress.XtraBars.BarDockControl barDockControlLeft;
        private DevExpress.XtraBars.BarDockControl barDockControlRight;
        private DevExpress.XtraEditors.PanelControl panelControl1;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;

        public FrmConsultaNotasVenta()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            Text = "Consulta de Notas de Venta";
            // The grid only displays data; full-row focus makes it plain which row Abrir, Editar
            // and trazabilidad will read the id from.
            gridView1.OptionsBehavior.Editable             = false;
            gridView1.OptionsBehavior.ReadOnly             = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel           = false;
            gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;

            // Sin reimpresión, cancelación ni correo directo.
            // Agregar, Abrir y Editar usan la misma ventana FrmNotaVenta.
            barBtnReimprimir.Visibility  = BarItemVisibility.Never;
            barBtnCancelar.Visibility    = BarItemVisibility.Never;
            barBtnEnviarCorreo.Visibility = BarItemVisibility.Never;

            ConsultaVistasLayoutHelper.MarcarCerrarVentana(barBtnCerrar);
            // Nuevo needs no selected row; Consultar and Editar need one, and AbrirCaptura warns
            // and stops without it.
            barBtnAgregar.ItemClick += (_, __) => AbrirCaptura(ModoCapturaConsulta.Nuevo);
            barBtnAbrir.ItemClick   += (_, __) => AbrirCaptura(ModoCapturaConsulta.Consultar);
            barBtnEditar.ItemClick  += (_, __) => AbrirCaptura(ModoCapturaConsulta.Editar);

            // Ver trazabilidad: documento origen / resultado.
            _barBtnTrazabilidad = new DevExpress.XtraBars.BarButtonItem(barManager1, "Ver trazabilidad");
            _barBtnTrazabilidad.ItemClick += (_, __) => VerTrazabilidadSeleccionada();
            bar1.AddItem(_barBtnTrazabilidad);

            // "Mostrar facturadas": sin marcar, las notas que ya tienen CFDI se
            // quitan del listado; al cambiarlo se vuelve a consultar.
            _chkMostrarFacturados = new BarCheckItem(barManager1)
            {
                Caption = "Mostrar facturadas",
                Checked = false
            };
            _chkMostrarFacturados.CheckedChanged += (_, __) =>
            {
                if (_yaSeConsulto) CargarDatos();
            };
            bar1.AddItem(_chkMostrarFacturados);

            // Panel común: Inicio / Fin / Tienda / Caja / Almacén / Consultar.
            _filtros = PanelFiltrosConsulta.Montar(panelControl1, conCajaAlmacen: true);
            // The panel's Consultar button is the normal way the grid gets filled.
            _filtros.Consultar += CargarDatos;
            layoutControl1.BringToFront();

            // Catalogs load on Load, once the form exists, rather than in the constructor.
            Load += (_, __) => _filtros.CargarCatalogos();
        }

        /// <summary>
        /// Builds the grid's table from the view (or the fallback), enriches and filters it in
        /// memory, then binds it and adjusts the columns; the same path serves every refresh.
        /// </summary>
        public void CargarDatos()
        {
            // Set before the query, so even a failed attempt lets later toggles of the check
            // reload.
            _yaSeConsulto = true;
            DataTable dt = new DataTable();
            try
            {
                using (SqlConnection conn = SqlConnectionFactory.OpenNew("CargarDatos"))
                {
                    // Se comprueba qué columnas trae la vista vw_notas_venta antes
                    // de filtrar por ellas: cada criterio del panel solo aplica si
                    // la columna existe.
                    bool tieneFecha      = ReporteFiltros.ColExiste(conn, "vw_notas_venta", "Fecha");
                    bool tieneTienda     = ReporteFiltros.ColExiste(conn, "vw_notas_venta", "IdTienda");
                    bool tieneCaja       = ReporteFiltros.ColExiste(conn, "vw_notas_venta", "IdCaja");
                    bool tieneAlmacen    = ReporteFiltros.ColExiste(conn, "vw_notas_venta", "IdAlmacen");
                    // With none of the four columns present, the query filters nothing beyond 1=1
                    // and returns the whole view.
                    string where = " WHERE 1=1"
                        + (tieneFecha   ? _filtros.ClausulaFecha("vn.Fecha")      : "")
                        + (tieneTienda  ? _filtros.ClausulaTienda("vn.IdTienda")  : "")
                        + (tieneCaja    ? _filtros.ClausulaCaja("vn.IdCaja")      : "")
                        + (tieneAlmacen ? _filtros.ClausulaAlmacen("vn.IdAlmacen") : "");
                    // Without a Fecha column, rows arrive in whatever order the view yields.
                    string orden = tieneFecha ? " ORDER BY vn.Fecha DESC" : "";
                    using (SqlCommand cmd = new SqlCommand(
                        "SELECT vn.* FROM dbo.vw_notas_venta vn" + where + orden, conn))
                    {
                        // Only the date filter adds parameters to cmd; the other clauses are
                        // appended as SQL text alone.
                        if (tieneFecha) _filtros.AgregarParamsFecha(cmd);
                        dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmConsultaNotasVenta));
                    }
                }
            }
            catch (Exception ex)
            {
                // Si la vista vw_notas_venta falla, se recurre a la tabla Ventas
                // directa y se avisa al usuario con el folio del incidente.
                string folio = ErroresUi.Registrar("FrmConsultaNotasVenta.CargarDatos", ex,
                    "la consulta a vw_notas_venta falló; se usó el respaldo SIN filtros");
                // Any exception on the view path, including one from a column check, lands here;
                // if the fallback also throws, the exception leaves CargarDatos and the grid keeps
                // its previous data.
                dt = CargarDesdeTablaVentas();
                XtraMessageBox.Show(
                    "No se pudo consultar la vista de notas de venta, así que se muestra un " +
                    "listado de respaldo tomado directamente de Ventas.\n\n" +
                    "IMPORTANTE: ese respaldo NO aplica los filtros de fecha, tienda ni caja, " +
                    "así que lo que se muestra puede incluir movimientos fuera del rango pedido.\n\n" +
                    $"Folio de incidente: {folio}",
                    "Consulta degradada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // The fallback already returns Hora, so this fills the hour only for view results that
            // lack it.
            if (dt.Rows.Count > 0 && !dt.Columns.Contains("Hora")) AgregarHoraDesdeVentas(dt);

            // Se quitan las notas canceladas según la columna que traiga el origen de datos.
            if (dt.Columns.Contains("Cancelada"))
            {
                // A null Cancelada counts as not cancelled. The rows are collected with ToList
                // before any Delete, and AcceptChanges then takes them out of the
                // table.
                foreach (DataRow row in dt.AsEnumerable().Where(r => r["Cancelada"] != DBNull.Value && Convert.ToBoolean(r["Cancelada"])).ToList())
                    row.Delete();
                dt.AcceptChanges();
            }
            else if (dt.Columns.Contains("Estatus"))
            {
                // The text is compared without regard to case, so "Cancelada" and "CANCELADA" are both
                // removed. A null status is treated as empty and stays.
                foreach (DataRow row in dt.AsEnumerable().Where(r => string.Equals(Convert.ToString(r["Estatus"]), "CANCELADA", StringComparison.OrdinalIgnoreCase)).ToList())
                    row.Delete();
                dt.AcceptChanges();
            }
            else if (dt.Columns.Contains("Estado"))
            {
                // Same text rule as Estatus, used only when neither Cancelada nor Estatus exists.
                foreach (DataRow row in dt.AsEnumerable().Where(r => string.Equals(Convert.ToString(r["Estado"]), "CANCELADA", StringComparison.OrdinalIgnoreCase)).ToList())
                    row.Delete();
                dt.AcceptChanges();
            }

            // The check starts unchecked, so the first query already hides invoiced notes.
            if (_chkMostrarFacturados == null || !_chkMostrarFacturados.Checked)
                QuitarFacturados(dt);

            gridControl1.DataSource = dt;
            // With auto width off, BestFitColumns sizes each column to its content and the grid
            // scrolls sideways instead of squeezing columns.
            gridView1.OptionsView.ColumnAutoWidth = false;
            gridView1.BestFitColumns();
            GridViewHelper.AplicarPresentacionColumnas(gridView1);
            GridViewHelper.AplicarTodasMejoras(gridView1);

            // El ID se usa internamente para abrir y ver la trazabilidad; no se muestra.
            var colIdVisual = gridView1.Columns.Cast<DevExpress.XtraGrid.Columns.GridColumn>()
                .FirstOrDefault(c => c.FieldName.Equals("id", StringComparison.OrdinalIgnoreCase)
                    || c.FieldName.Equals("id_venta", StringComparison.OrdinalIgnoreCase)
                    || c.FieldName.Equals("IdVenta", StringComparison.OrdinalIgnoreCase));
            if (colIdVisual != null) colIdVisual.Visible = false;
            // Set after the helper calls, so these visibility and caption settings are the last
            // ones applied to Hora.
            if (gridView1.Columns["Hora"] != null)
            {
                gridView1.Columns["Hora"].Visible = true;
                gridView1.Columns["Hora"].Caption = "Hora";
            }
        }

        /// <summary>
        /// Fallback listing from Ventas that ignores the panel filters. It excludes cancelled sales
        /// in SQL and returns Cancelada as 0, so the later Cancelada filter removes nothing. It
        /// keeps rows of the program's store plus rows with no store: with Program.IdTienda 3,
        /// IdTienda 3 and NULL pass and 5 does not.
        /// </summary>
        private static DataTable CargarDesdeTablaVentas()
        {
            // Este respaldo se usa cuando la vista vw_notas_venta no puede consultarse.
            bool tieneHora = ColumnaExiste("Ventas", "Hora");
            // Style 108 gives hh:mm:ss text; a null Hora shows as 00:00:00, and if Ventas has no
            // Hora column every row gets an empty string.
            string selectHora = tieneHora
                ? "CONVERT(varchar(8), ISNULL(v.Hora, CAST('00:00:00' AS time)), 108)"
                : "''";

            // The ORDER BY inserts "v.Hora DESC," only when that column exists, so ties on Fecha
            // are broken by hour and then by newest IdVenta.
            string sql = $@"
SELECT
    v.IdVenta,
    v.Folio,
    v.Fecha,
    {selectHora} AS Hora,
    ISNULL(c.Nombre, 'PUBLICO EN GENERAL') AS Cliente,
    ISNULL(v.Subtotal, 0) AS Subtotal,
    ISNULL(v.IVA, 0) AS IVA,
    ISNULL(v.Total, 0) AS Total,
    ISNULL(v.Cancelada, 0) AS Cancelada
FROM Ventas v
LEFT JOIN Clientes c ON c.IdCliente = v.IdCliente
WHERE ISNULL(v.Cancelada, 0) = 0
  AND ISNULL(v.IdTienda, @IdTienda) = @IdTienda
ORDER BY v.Fecha DESC, {(tieneHora ? "v.Hora DESC," : string.Empty)} v.IdVenta DESC";

            using (SqlConnection conn = SqlConnectionFactory.OpenNew("CargarDesdeTablaVentas"))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@IdTienda", Program.IdTienda);
                return ConsultaSqlDiag.Llenar(cmd, nameof(FrmConsultaNotasVenta));
            }
        }

        /// <summary>
        /// Adds a text Hora column by looking up each row's sale id in Ventas with one IN query. It
        /// returns without adding the column if no id column is found, Ventas lacks Hora, or no
        /// positive id exists. Rows with no id or no match get an empty string.
        /// </summary>
        private static void AgregarHoraDesdeVentas(DataTable dt)
        {
            string colId = ResolverColumnaIdVenta(dt);
            if (string.IsNullOrWhiteSpace(colId) || !ColumnaExiste("Ventas", "Hora"))
                return;

            // Null ids count as 0 and are dropped, and duplicates collapse: ids 5, 5, null, 7
            // become the list 5,7.
            var ids = dt.AsEnumerable()
                .Select(r => r[colId] == DBNull.Value ? 0 : Convert.ToInt32(r[colId]))
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            if (ids.Count == 0) return;

            // The IN list is made of integers produced by Convert.ToInt32 joined with commas, so
            // it holds only digits, minus signs and commas.
            string sql = @"
SELECT IdVenta, CONVERT(varchar(8), ISNULL(Hora, CAST('00:00:00' AS time)), 108) AS Hora
FROM Ventas
WHERE IdVenta IN (" + string.Join(",", ids) + ")";

            var horas = new System.Collections.Generic.Dictionary<int, string>();
            using (SqlConnection conn = SqlConnectionFactory.OpenNew("AgregarHoraDesdeVentas"))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            using (SqlDataReader rd = cmd.ExecuteReader())
            {
                // Each IdVenta maps to the last Hora read for it.
                while (rd.Read())
                    horas[Convert.ToInt32(rd["IdVenta"])] = rd["Hora"]?.ToString() ?? "";
            }

            // The column is added only after the reader closes, then filled in one pass over every
            // row.
            dt.Columns.Add("Hora", typeof(string));
            foreach (DataRow row in dt.Rows)
            {
                int id = row[colId] == DBNull.Value ? 0 : Convert.ToInt32(row[colId]);
                row["Hora"] = id > 0 && horas.TryGetValue(id, out string h) ? h : string.Empty;
            }
        }

        /// <summary>
        /// Tries the candidate names in this order, ignoring case, and returns the column's actual
        /// spelling so later indexers match. A table with both id and IDVENTA yields "IDVENTA",
        /// because IdVenta is checked first.
        /// </summary>
        private static string ResolverColumnaIdVenta(DataTable dt)
        {
            string[] candidatos = { "IdVenta", "id_venta", "id", "Id Venta" };
            foreach (var col in candidatos)
            {
                if (dt.Columns.Cast<DataColumn>().Any(c => string.Equals(c.ColumnName, col, StringComparison.OrdinalIgnoreCase)))
                    return dt.Columns.Cast<DataColumn>().First(c => string.Equals(c.ColumnName, col, StringComparison.OrdinalIgnoreCase)).ColumnName;
            }
            return null;
        }

        /// <summary>
        /// COL_LENGTH yields NULL when the dbo table or the column does not exist, which maps to
        /// false; each call opens its own connection.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            using (SqlConnection conn = SqlConnectionFactory.OpenNew("ColumnaExiste"))
            using (SqlCommand cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@Tabla, @Columna) IS NULL THEN 0 ELSE 1 END",
                conn))
            {
                cmd.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@Columna", columna);
                object result = cmd.ExecuteScalar();
                return Convert.ToInt32(result ?? 0) == 1;
            }
        }

        /// <summary>
        /// Removes notes whose sale id is in the invoiced set. It does nothing on an empty table, a
        /// table with no id column, or an empty set, which includes the case where detection
        /// failed.
        /// </summary>
        private static void QuitarFacturados(DataTable dt)
        {
            if (dt.Rows.Count == 0) return;
            string colId = ResolverColumnaIdVenta(dt);
            if (string.IsNullOrWhiteSpace(colId)) return;

            var facturadas = ObtenerVentasFacturadas();
            if (facturadas.Count == 0) return;

            bool cambio = false;
            // Iterates a ToList snapshot so that Delete does not alter the collection being
            // enumerated; AcceptChanges runs only if a row was deleted.
            foreach (DataRow row in dt.Rows.Cast<DataRow>().ToList())
            {
                int idVenta = row[colId] == DBNull.Value ? 0 : Convert.ToInt32(row[colId]);
                if (idVenta <= 0 || !facturadas.Contains(idVenta)) continue;
                row.Delete();
                cambio = true;
            }
            if (cambio) dt.AcceptChanges();
        }

        /// <summary>
        /// Reads the first column of the invoiced-sales query as sale ids, skipping nulls. Any
        /// exception is swallowed and yields an empty set, which leaves the listing unfiltered.
        /// </summary>
        private static System.Collections.Generic.HashSet<int> ObtenerVentasFacturadas()
        {
            var facturadas = new System.Collections.Generic.HashSet<int>();
            try
            {
                using (SqlConnection conn = SqlConnectionFactory.OpenNew("ObtenerVentasFacturadas"))
                using (SqlCommand cmd = new SqlCommand(
                    VentaFacturada.ConsultaFacturados(VentaFacturadaService.Detectar(conn, null), incluirOrigen: true), conn))
                {
                    // The timeout is 120 seconds, since this query may scan all invoices and their
                    // origins.
                    cmd.CommandTimeout = 120;
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            if (rd[0] == DBNull.Value) continue;
                            facturadas.Add(Convert.ToInt32(rd[0]));
                        }
                    }
                }
            }
            catch
            {
                // Si falla la deteccion, no se quita ninguna nota y la consulta sigue.
            }
            return facturadas;
        }

        /// <summary>
        /// Opens FrmNotaVenta modally in the given mode and, once it closes, reloads the grid
        /// however the dialog ended; this reload also sets _yaSeConsulto.
        /// </summary>
        private void AbrirCaptura(ModoCapturaConsulta modo)
        {
            int? id = modo == ModoCapturaConsulta.Nuevo
                ? null
                : ObtenerIdSeleccionado("id", "id_venta", "IdVenta", "Id Venta");

            if (modo != ModoCapturaConsulta.Nuevo && id == null)
            {
                XtraMessageBox.Show("Seleccione un registro.", "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var frm = new FrmNotaVenta(modo, id))
            {
                frm.ShowDialog(this);
                CargarDatos();
            }
        }

        private void barBtnCerrar_ItemClick(object sender, ItemClickEventArgs e) => Close();

        /// <summary>
        /// Tries the names in order, skips columns the grid lacks, and returns the first
        /// focused-row value that parses as an int. If id is null for the row, id_venta is tried
        /// next; with no focused row or no parsable value, it returns null.
        /// </summary>
        private int? ObtenerIdSeleccionado(params string[] campos)
        {
            foreach (var campo in campos)
            {
                if (gridView1.Columns[campo] == null) continue;
                var valor = gridView1.GetFocusedRowCellValue(campo);
                if (valor != null && valor != DBNull.Value && int.TryParse(valor.ToString(), out int id))
                    return id;
            }
            return null;
        }

        private void VerTrazabilidadSeleccionada()
        {
            // "Id Venta" is not in this list, unlike AbrirCaptura's, so a grid whose only id
            // column has that name reports no selection here.
            int? id = ObtenerIdSeleccionado("id", "id_venta", "IdVenta");
            if (id == null)
            {
                XtraMessageBox.Show("Seleccione una nota de venta.", "Trazabilidad",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            MostrarTrazabilidad("VENTA", id.Value);
        }

        /// <summary>
        /// Fetches the chain for the document type and id; an empty result shows a message instead
        /// of the popup.
        /// </summary>
        private void MostrarTrazabilidad(string tipoDocumento, int idDocumento)
        {
            var trazabilidad = new TrazabilidadService();
            DataTable dt = trazabilidad.ObtenerCadena(tipoDocumento, idDocumento);
            if (dt.Rows.Count == 0)
            {
                XtraMessageBox.Show("No hay información de trazabilidad para el documento seleccionado.",
                    "Trazabilidad", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var frm = new DevExpress.XtraEditors.XtraForm())
            {
                frm.Text = "Trazabilidad del documento";
                frm.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                frm.Width = 900;
                frm.Height = 500;

                var grid = new DevExpress.XtraGrid.GridControl
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    DataSource = dt
                };
                // PopulateColumns runs after DataSource is set, so the view gets one column per
                // column of the chain table.
                var view = new DevExpress.XtraGrid.Views.Grid.GridView();
                grid.MainView = view;
                grid.ViewCollection.Add(view);
                view.PopulateColumns();
                view.OptionsBehavior.Editable = false;
                view.OptionsView.ShowGroupPanel = false;

                frm.Controls.Add(grid);
                frm.ShowDialog(this);
            }
        }

        /// <summary>
        /// components owns barManager1, so disposing it also releases the bar manager.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: one top toolbar and a panel holding a layout control that wraps the
        /// grid. MaxItemId 7 is one past the highest designer item Id, 6.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            barManager1 = new DevExpress.XtraBars.BarManager(components);
            bar1 = new DevExpress.XtraBars.Bar();
            barBtnAgregar = new DevExpress.XtraBars.BarButtonItem();
            barBtnAbrir = new DevExpress.XtraBars.BarButtonItem();
            barBtnEditar = new DevExpress.XtraBars.BarButtonItem();
            barBtnReimprimir = new DevExpress.XtraBars.BarButtonItem();
            barBtnCancelar = new DevExpress.XtraBars.BarButtonItem();
            barBtnEnviarCorreo = new DevExpress.XtraBars.BarButtonItem();
            barBtnCerrar = new DevExpress.XtraBars.BarButtonItem();
            barDockControlTop = new DevExpress.XtraBars.BarDockControl();
            barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
            barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
            barDockControlRight = new DevExpress.XtraBars.BarDockControl();
            panelControl1 = new DevExpress.XtraEditors.PanelControl();
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)panelControl1).BeginInit();
            panelControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).BeginInit();
            SuspendLayout();
            //
            // barManager1
            //
            barManager1.Bars.AddRange(new DevExpress.XtraBars.Bar[] { bar1 });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] {
                barBtnAgregar, barBtnAbrir, barBtnEditar, barBtnReimprimir,
                barBtnCancelar, barBtnEnviarCorreo, barBtnCerrar });
            barManager1.MaxItemId = 7;
            //
            // bar1
            //
            bar1.BarName = "Herramientas";
            bar1.DockCol = 0;
            bar1.DockRow = 0;
            bar1.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
            bar1.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
                new DevExpress.XtraBars.LinkPersistInfo(barBtnAgregar),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnAbrir),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnEditar),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnReimprimir),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnCancelar),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnEnviarCorreo),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnCerrar, true) });
            bar1.OptionsBar.AllowQuickCustomization = false;
            bar1.OptionsBar.DrawDragBorder = false;
            bar1.Text = "Herramientas";
            //
            // barBtnAgregar
            //
            barBtnAgregar.Caption = "Agregar";
            barBtnAgregar.Id = 0;
            barBtnAgregar.Name = "barBtnAgregar";
            //
            // barBtnAbrir
            //
            barBtnAbrir.Caption = "Abrir";
            barBtnAbrir.Id = 1;
            barBtnAbrir.Name = "barBtnAbrir";
            //
            // barBtnEditar
            //
            barBtnEditar.Caption = "Editar";
            barBtnEditar.Id = 2;
            barBtnEditar.Name = "barBtnEditar";
            //
            // barBtnReimprimir
            //
            barBtnReimprimir.Caption = "Reimprimir";
            barBtnReimprimir.Id = 3;
            barBtnReimprimir.Name = "barBtnReimprimir";
            //
            // barBtnCancelar
            //
            barBtnCancelar.Caption = "Cancelar";
            barBtnCancelar.Id = 4;
            barBtnCancelar.Name = "barBtnCancelar";
            //
            // barBtnEnviarCorreo
            //
            barBtnEnviarCorreo.Caption = "Enviar por correo";
            barBtnEnviarCorreo.Id = 5;
            barBtnEnviarCorreo.Name = "barBtnEnviarCorreo";
            //
            // barBtnCerrar
            //
            barBtnCerrar.Caption = "Cerrar";
            barBtnCerrar.Id = 6;
            barBtnCerrar.Name = "barBtnCerrar";
            barBtnCerrar.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(barBtnCerrar_ItemClick);
            //
            // barDockControlTop
            //
            barDockControlTop.CausesValidation = false;
            barDockControlTop.Dock = System.Windows.Forms.DockStyle.Top;
            barDockControlTop.Location = new System.Drawing.Point(0, 0);
            barDockControlTop.Manager = barManager1;
            barDockControlTop.Size = new System.Drawing.Size(1100, 35);
            //
            // barDockControlBottom
            //
            barDockControlBottom.CausesValidation = false;
            barDockControlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            barDockControlBottom.Location = new System.Drawing.Point(0, 700);
            barDockControlBottom.Manager = barManager1;
            barDockControlBottom.Size = new System.Drawing.Size(1100, 0);
            //
            // barDockControlLeft
            //
            barDockControlLeft.CausesValidation = false;
            barDockControlLeft.Dock = System.Windows.Forms.DockStyle.Left;
            barDockControlLeft.Location = new System.Drawing.Point(0, 35);
            barDockControlLeft.Manager = barManager1;
            barDockControlLeft.Size = new System.Drawing.Size(0, 665);
            //
            // barDockControlRight
            //
            barDockControlRight.CausesValidation = false;
            barDockControlRight.Dock = System.Windows.Forms.DockStyle.Right;
            barDockControlRight.Location = new System.Drawing.Point(1100, 35);
            barDockControlRight.Manager = barManager1;
            barDockControlRight.Size = new System.Drawing.Size(0, 665);
            //
            // panelControl1
            //
            panelControl1.Controls.Add(layoutControl1);
            panelControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            panelControl1.Location = new System.Drawing.Point(0, 35);
            panelControl1.Name = "panelControl1";
            panelControl1.Size = new System.Drawing.Size(1100, 665);
            panelControl1.TabIndex = 4;
            //
            // layoutControl1
            //
            layoutControl1.Controls.Add(gridControl1);
            layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            layoutControl1.Location = new System.Drawing.Point(2, 2);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.Root = layoutControlGroup1;
            layoutControl1.Size = new System.Drawing.Size(1096, 661);
            layoutControl1.TabIndex = 0;
            //
            // gridControl1
            //
            gridControl1.Location = new System.Drawing.Point(16, 16);
            gridControl1.MainView = gridView1;
            gridControl1.MenuManager = barManager1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(1064, 629);
            gridControl1.TabIndex = 4;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            //
            // gridView1
            //
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            //
            // layoutControlGroup1
            //
            layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            layoutControlGroup1.GroupBordersVisible = false;
            layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem1 });
            layoutControlGroup1.Name = "layoutControlGroup1";
            layoutControlGroup1.Size = new System.Drawing.Size(1096, 661);
            layoutControlGroup1.TextVisible = false;
            //
            // layoutControlItem1
            //
            layoutControlItem1.Control = gridControl1;
            layoutControlItem1.Location = new System.Drawing.Point(0, 0);
            layoutControlItem1.Name = "layoutControlItem1";
            layoutControlItem1.Size = new System.Drawing.Size(1070, 635);
            layoutControlItem1.TextVisible = false;
            //
            // FrmConsultaNotasVenta
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1100, 700);
            Controls.Add(panelControl1);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Name = "FrmConsultaNotasVenta";
            Text = "Consulta de Notas de Venta";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
            ((System.ComponentModel.ISupportInitialize)panelControl1).EndInit();
            panelControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
