/*
 * Lists cash-drawer movements (withdrawals, increments and collections) from whichever of two
 * movement tables exists, filtered through a shared filter bar plus a type combo. The constructor
 * builds the controls and wires the bar so that Consultar runs Buscar and Limpiado runs Vaciar.
 * Buscar calls CargarMovimientos, which probes the schema through TablaExiste and the cached Col,
 * builds per-table SQL, fills a DataTable and turns drawer ids into names with NombrarCajas; the
 * grid columns, footer sum and totals label are then set from that table. The store is pinned only
 * if UsarTiendaDeLaCaja is called before Load.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Core.Cajas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Restaurante;

namespace IxriZo.Cajas
{
    public class FrmMovimientosCajaReport : DevExpress.XtraEditors.XtraForm,
        IConsultaConTiendaDeLaCaja
    {
        // Qué dice la cuadrícula mientras no hay renglones que mostrar (antes del primer
        // 'Consultar' y cuando una consulta ya corrió pero el filtro no devolvió nada).
        private const string TextoInicial = "Elija los filtros y presione Consultar.";
        private const string TextoSinRenglones = "No hay movimientos de caja con estos filtros.";

        // Las cobranzas se enseñan aparte, con las reglas en IxriZo.Core.Cajas.CobranzaCaja.
        private const string EtiquetaCobranza = "Cobranza";

        private FiltroMovimientosBar? _filtros;
        private ComboBoxEdit? _cboTipo;

        /// <summary>
        /// Set only through the interface and read only in Load, so it takes effect only if it is
        /// set before the form loads.
        /// </summary>
        private bool _tiendaDeLaCaja;

        /// <summary>
        /// False until a query succeeds and reset by Vaciar; it chooses which message the empty
        /// grid draws.
        /// </summary>
        private bool _consultado;

        private System.ComponentModel.IContainer? components;
        private FlowLayoutPanel panelFiltros;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private GridView gridView1;
        private LabelControl lblTotales;

        /// <summary>
        /// Keyed by "table.column" and static, so every instance of the form shares it for the life
        /// of the process; a probe that throws is stored as false as well.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _cacheCols =
            new ConcurrentDictionary<string, bool>();

        public FrmMovimientosCajaReport()
        {
            // Must run first, because ConfigurarUi uses the grid and view it creates.
            InitializeComponent();
            ConfigurarUi();
            ConsultaVistasLayoutHelper.Attach(this);
        }

        // ---- IConsultaConTiendaDeLaCaja ----
        void IConsultaConTiendaDeLaCaja.UsarTiendaDeLaCaja()
        {
            _tiendaDeLaCaja = true;
        }

        internal FiltroMovimientosBar? Filtros => _filtros;
        internal ComboBoxEdit? Tipo => _cboTipo;

        private void ConfigurarUi()
        {
            _filtros = FiltroMovimientosBar.Montar(this);
            // WinForms docks controls in reverse z-order, so bringing the Fill grid to the front
            // makes it dock last and take only the space the filter bar leaves.
            gridControl1.BringToFront();
            _filtros.MostrarFiltros(tienda: true, almacen: false, caja: true, cajero: true,
                vendedor: false);

            _cboTipo = new ComboBoxEdit { Size = new System.Drawing.Size(120, 22) };
            _cboTipo.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
            _cboTipo.Properties.Items.AddRange(new object[] { "Todos", "Retiro", "Incremento",
                EtiquetaCobranza });
            _cboTipo.SelectedIndex = 0;
            _cboTipo.ToolTip = "Retiro: dinero que salió del cajón. Incremento: " +
                "dinero que se metió. Cobranza: lo que se cobró a clientes por su deuda " +
                "(se guarda como incremento, se enseña aparte).";

            _filtros.AgregarCampos(new[]
            {
                UiReflujo.Campo("Tipo:", _cboTipo, anchoEditor: 120, anchoRotulo: 40,
                    alto: 26)
            });

            _filtros.Consultar += Buscar;
            _filtros.Limpiado += Vaciar;

            // Colours the amount and type cells from the row's type text: "Retiro" is dark red,
            // and every other value, including Incremento and Cobranza, is dark green.
            gridView1.RowCellStyle += (s, e) =>
            {
                if (e.Column?.FieldName == "Monto" ||
                    e.Column?.FieldName == "TipoMovimiento")
                {
                    var tipo = gridView1.GetRowCellValue(e.RowHandle, "TipoMovimiento")
                        ?.ToString() ?? "";
                    e.Appearance.ForeColor = tipo == "Retiro"
                        ? System.Drawing.Color.DarkRed
                        : System.Drawing.Color.DarkGreen;
                }
            };

            // Draws only while the view has no data rows. The text box is inset 16 px on each
            // side, starts 24 px down and is 64 px high; Max keeps the width at 0 when the grid is
            // narrower than 32 px.
            gridView1.CustomDrawEmptyForeground += (s, a) =>
            {
                if (gridView1.DataRowCount > 0) return;
                using var format = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center
                };
                var bounds = new System.Drawing.Rectangle(
                    a.Bounds.X + 16, a.Bounds.Y + 24,
                    System.Math.Max(0, a.Bounds.Width - 32), 64);
                a.Graphics.DrawString(
                    _consultado ? TextoSinRenglones : TextoInicial,
                    gridControl1.Font, System.Drawing.SystemBrushes.GrayText, bounds, format);
            };
        }

        private void FrmMovimientosCajaReport_Load(object? sender, EventArgs e)
        {
            // Catalogs are loaded before the store is pinned, so the pinned value has entries to
            // match.
            _filtros!.CargarCatalogos();
            if (_tiendaDeLaCaja)
                _filtros.FijarTiendaDeLaCaja(
                    IxriZo.Restaurante.TiendaRestauranteUi.Alcance());
        }

        private void Vaciar()
        {
            _cboTipo!.SelectedIndex = 0;
            _consultado = false;
            gridControl1.DataSource = null;
            lblTotales.Text = string.Empty;
        }

        private void Buscar()
        {
            try
            {
                string tipo = _cboTipo?.EditValue?.ToString() ?? "Todos";
                var dt = CargarMovimientos(tipo);
                // Set only after the load succeeds; on an exception the grid keeps its previous
                // data source.
                _consultado = true;
                gridControl1.DataSource = dt;
                // Runs before AplicarColumnas, so the fixed widths there replace the best-fit
                // widths.
                gridView1.BestFitColumns();
                AplicarColumnas();
                AplicarSumaFooter();
                ActualizarTotales(dt);
                GridViewHelper.AplicarTodasMejoras(gridView1);
            }
            catch (Exception ex)
            {
                // This also catches the last source's error, which CargarMovimientos rethrows when
                // every existing table failed.
                ErroresUi.Registrar("FrmMovimientosCajaReport.Buscar", ex);
                XtraMessageBox.Show("Error al cargar movimientos: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private DataTable CargarMovimientos(string tipo)
        {
            // Example: "Cobranza" gives esCobranza true and filtrarTipo false, so no @Tipo
            // parameter is added; "Retiro" gives filtrarTipo true.
            bool esCobranza = string.Equals(tipo, EtiquetaCobranza,
                System.StringComparison.OrdinalIgnoreCase);
            bool filtrarTipo = !string.Equals(tipo, "Todos",
                System.StringComparison.OrdinalIgnoreCase) && !esCobranza;

            // Tolerante a esquema: en instalaciones viejas la tabla puede no tener
            // algunas columnas, así que solo se usan las que existen.
            string esCobranzaLegacy = CobranzaCaja.ExprEsCobranza(
                Col("MovimientosCaja", "es_cobranza") ? "mc.es_cobranza" : "",
                Col("MovimientosCaja", "origen_documento") ? "mc.origen_documento" : "",
                Col("MovimientosCaja", "Concepto") ? "mc.Concepto" : "");

            // The same probe for the newer table, which keeps its text in motivo instead of
            // Concepto. A missing column is passed to ExprEsCobranza as an empty string.
            string esCobranzaModerna = CobranzaCaja.ExprEsCobranza(
                Col("movimientos_caja", "es_cobranza") ? "mc.es_cobranza" : "",
                Col("movimientos_caja", "origen_documento") ? "mc.origen_documento" : "",
                Col("movimientos_caja", "motivo") ? "mc.motivo" : "");

            // La expresión que dice el tipo 'real': 'Cobranza' cuando lo es,
            // el tipo de verdad cuando no. Muestra solamente.
            string tipoLegacy = $"CASE WHEN {esCobranzaLegacy} AND mc.Tipo = 'Incremento' " +
                $"THEN '{EtiquetaCobranza}' ELSE mc.Tipo END";
            // Only Incremento rows can be relabelled Cobranza; a Retiro that matches the
            // collection test keeps its own type.
            string tipoModerna = $"CASE WHEN {esCobranzaModerna} AND mc.tipo_movimiento = " +
                $"'Incremento' THEN '{EtiquetaCobranza}' ELSE mc.tipo_movimiento END";

            // El filtro de tipo diferencia lo que se cobró de verdad.
            string filtroTipoLegacy = esCobranza
                ? $" AND mc.Tipo = 'Incremento' AND {esCobranzaLegacy}"
                : filtrarTipo
                    ? (string.Equals(tipo, "Incremento", System.StringComparison.OrdinalIgnoreCase)
                        ? $" AND mc.Tipo = @Tipo AND NOT {esCobranzaLegacy}"
                        : " AND mc.Tipo = @Tipo")
                    : "";
            // With "Incremento", rows that pass the collection test are excluded, so the
            // Incremento and Cobranza filters never return the same row. With "Retiro", the filter
            // only compares against @Tipo.
            string filtroTipoModerna = esCobranza
                ? $" AND mc.tipo_movimiento = 'Incremento' AND {esCobranzaModerna}"
                : filtrarTipo
                    ? (string.Equals(tipo, "Incremento", System.StringComparison.OrdinalIgnoreCase)
                        ? $" AND mc.tipo_movimiento = @Tipo AND NOT {esCobranzaModerna}"
                        : " AND mc.tipo_movimiento = @Tipo")
                    : "";

            // Sources are tried in order, older table first. The first table that exists and loads
            // is returned, so when both exist only the older table's rows are shown. Each builder
            // receives the command because ConstruirWhere is given it.
            var fuentes = new (
                string Tabla,
                System.Func<SqlCommand, string> Sql
            )[]
            {
                ("MovimientosCaja",
                 cmd => SqlLegacy(cmd, tipoLegacy, filtroTipoLegacy)),
                ("movimientos_caja",
                 cmd => SqlModerna(cmd, tipoModerna, filtroTipoModerna))
            };
            // Keeps the error of the last source that existed but failed.
            Exception? ultimo = null;
            foreach (var (tabla, construir) in fuentes)
            {
                if (!TablaExiste(tabla)) continue;
                try
                {
                    using var cn = SqlConnectionFactory.OpenNew("CargarMovimientos");
                    using var cmd = new SqlCommand { Connection = cn };
                    cmd.CommandText = construir(cmd);
                    // Added only when filtrarTipo is true, since only those filter branches
                    // reference @Tipo.
                    if (filtrarTipo) cmd.Parameters.AddWithValue("@Tipo", tipo);

                    var dt = new DataTable("MovimientosCaja");
                    new SqlDataAdapter(cmd).Fill(dt);
                    // Reuses the still-open connection to read the drawer catalog.
                    NombrarCajas(cn, dt);
                    return dt;
                }
                catch (Exception ex)
                {
                    ultimo = ex;
                    AppLogger.Warn($"[FrmMovimientosCajaReport] {tabla}: {ex.Message}");
                }
            }
            // Rethrows only when at least one table existed and every query failed. When neither
            // table exists, the method returns an empty table whose columns are all strings, the
            // default type for Columns.Add(name).
            if (ultimo != null) throw ultimo;
            // Ninguna tabla existe: misma tabla vacía y columnas fijas de siempre.
            var vacia = new DataTable("MovimientosCaja");
            foreach (string columna in new[]
            {
                "Id", "Fecha", "Hora", "TipoMovimiento", "Monto", "Motivo", "Usuario", "Tienda", "Caja"
            })
                vacia.Columns.Add(columna);
            return vacia;
        }

        /// <summary>
        /// Replaces the IdCaja column with a Caja name column at the same position. A null id gives
        /// "", and an id missing from the catalog gives "Caja 3" for id 3. A table without IdCaja,
        /// such as the empty fallback table, is left unchanged.
        /// </summary>
        private static void NombrarCajas(SqlConnection cnn, DataTable dt)
        {
            if (!dt.Columns.Contains("IdCaja")) return;
            var nombres = new System.Collections.Generic.Dictionary<int, string>();
            foreach (var cj in CatalogoCajas.Listar(cnn, null, false, out _))
                nombres[cj.IdCaja] = cj.Nombre;

            int i = dt.Columns["IdCaja"].Ordinal;
            // SetOrdinal inserts Caja where IdCaja was and shifts IdCaja right, so removing IdCaja
            // afterwards leaves Caja in its old place.
            dt.Columns.Add("Caja", typeof(string)).SetOrdinal(i);
            foreach (DataRow dr in dt.Rows)
            {
                if (dr["IdCaja"] is System.DBNull || dr["IdCaja"] == null)
                    dr["Caja"] = string.Empty;
                else
                {
                    int id = System.Convert.ToInt32(dr["IdCaja"]);
                    dr["Caja"] = nombres.TryGetValue(id, out var n) ? n : $"Caja {id}";
                }
            }
            dt.Columns.Remove("IdCaja");
            // Marks the rewritten rows as unchanged, so the grid gets a table with no pending
            // edits.
            dt.AcceptChanges();
        }

        /// <summary>
        /// Maps the filter bar's date, store, drawer and cashier filters to the older table's
        /// columns. The type fragment starts with " AND", and "WHERE 1=1" lets it and the bar's
        /// text be appended directly. Rows come newest first, with the id breaking ties within the
        /// same timestamp.
        /// </summary>
        private string SqlLegacy(SqlCommand cmd, string tipoLegacy, string filtroTipo)
        {
            string where = _filtros!.ConstruirWhere(cmd, "mc.Fecha", "mc.IdTienda",
                colCaja: "mc.IdCaja", colCajero: "mc.IdUsuario");
            return $@"
SELECT
    mc.IdMovimientoCaja                                              AS Id,
    mc.Fecha                                                         AS Fecha,
    CONVERT(VARCHAR(8), mc.Fecha, 108)                               AS Hora,
    {tipoLegacy}                                              AS TipoMovimiento,
    mc.Monto                                                         AS Monto,
    mc.Concepto                                                      AS Motivo,
    ISNULL(u.Nombre, CAST(mc.IdUsuario AS NVARCHAR(20)))             AS Usuario,
    ISNULL(t.Nombre, CAST(mc.IdTienda AS NVARCHAR(50)))              AS Tienda,
    mc.IdCaja                                                        AS IdCaja
FROM dbo.MovimientosCaja mc
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = mc.IdUsuario
LEFT JOIN dbo.Tiendas  t ON t.IdTienda  = mc.IdTienda
WHERE 1=1{where}{filtroTipo}
ORDER BY mc.Fecha DESC, mc.IdMovimientoCaja DESC";
        }

        private string SqlModerna(SqlCommand cmd, string tipoModerna, string filtroTipo)
        {
            // The join through apertura_id is used only when that column and the CorteCaja table
            // both exist.
            bool junta = Col("movimientos_caja", "apertura_id") && TablaExiste("CorteCaja");
            bool tienda = Col("movimientos_caja", "id_tienda");
            bool caja = Col("movimientos_caja", "id_caja");
            // With the join, the cut's store wins and the movement's own column is the fallback;
            // without either source the value is a typed NULL. Example: join present and id_tienda
            // missing gives just cc.IdTienda.
            string tiendaExpr = junta
                ? (tienda ? "ISNULL(cc.IdTienda, mc.id_tienda)" : "cc.IdTienda")
                : (tienda ? "mc.id_tienda" : "CAST(NULL AS INT)");
            string cajaExpr = junta
                ? (caja ? "ISNULL(cc.IdCaja, mc.id_caja)" : "cc.IdCaja")
                : (caja ? "mc.id_caja" : "CAST(NULL AS INT)");

            string juntar = junta
                ? "LEFT JOIN dbo.CorteCaja cc ON cc.IdCorteCaja = mc.apertura_id"
                : "";
            // Filters use k.IdTienda and k.IdCaja, the values the CROSS APPLY resolves, so
            // filtering and the displayed Tienda and Caja use the same store and drawer.
            string where = _filtros!.ConstruirWhere(cmd, "mc.fecha", "k.IdTienda",
                colCaja: "k.IdCaja", colCajero: "mc.usuario_id");
            return $@"
SELECT
    mc.id                                                           AS Id,
    mc.fecha                                                        AS Fecha,
    CONVERT(VARCHAR(8), mc.fecha, 108)                              AS Hora,
    {tipoModerna}                                            AS TipoMovimiento,
    mc.monto                                                        AS Monto,
    mc.motivo                                                       AS Motivo,
    ISNULL(u.Nombre, CAST(mc.usuario_id AS NVARCHAR(20)))           AS Usuario,
    ISNULL(t.Nombre, CAST(k.IdTienda AS NVARCHAR(50)))              AS Tienda,
    k.IdCaja                                                        AS IdCaja
FROM dbo.movimientos_caja mc
{juntar}
CROSS APPLY (SELECT {tiendaExpr} AS IdTienda, {cajaExpr} AS IdCaja) k
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = mc.usuario_id
LEFT JOIN dbo.Tiendas  t ON t.IdTienda  = k.IdTienda
WHERE 1=1{where}{filtroTipo}
ORDER BY mc.fecha DESC, mc.id DESC";
        }

        /// <summary>
        /// Checks for a user table ('U') in the dbo schema; any error counts as "does not exist".
        /// Results are not cached, so each call opens its own connection.
        /// </summary>
        private static bool TablaExiste(string tabla)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("TablaExiste");
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                return System.Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// COL_LENGTH is NULL when the table or the column is missing, so both cases give false.
        /// Each key is queried once and then served from _cacheCols.
        /// </summary>
        private static bool Col(string tabla, string columna)
        {
            return _cacheCols.GetOrAdd(tabla + "." + columna, _ =>
            {
                try
                {
                    using var cn = SqlConnectionFactory.OpenNew("Col");
                    using var cmd = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END",
                        cn);
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    return System.Convert.ToInt32(
                        cmd.ExecuteScalar() ?? 0) == 1;
                }
                catch { return false; }
            });
        }

        /// <summary>
        /// Columns not present in the view are skipped. A format starting with N or C is numeric
        /// and anything else is a date: "N2" gives Numeric and "dd/MM/yyyy" gives DateTime.
        /// </summary>
        private void Col(string campo, string titulo, int ancho, string formato = "")
        {
            var columna = gridView1.Columns[campo];
            if (columna == null) return;
            columna.Caption = titulo;
            columna.Width = ancho;
            if (!string.IsNullOrEmpty(formato))
            {
                columna.DisplayFormat.FormatString = formato;
                columna.DisplayFormat.FormatType =
                    formato.StartsWith("N") || formato.StartsWith("C")
                        ? DevExpress.Utils.FormatType.Numeric
                        : DevExpress.Utils.FormatType.DateTime;
            }
        }

        private void AplicarColumnas()
        {
            // The id stays in the data table but is hidden from the user.
            if (gridView1.Columns["Id"] != null)
                gridView1.Columns["Id"].Visible = false;
            Col("Fecha", "Fecha", 90, "dd/MM/yyyy");
            Col("Hora", "Hora", 70);
            Col("TipoMovimiento", "Tipo", 85);
            Col("Monto", "Monto", 100, "N2");
            Col("Motivo", "Observaciones", 260);
            Col("Usuario", "Usuario", 150);
            Col("Tienda", "Tienda", 120);
            Col("Caja", "Caja", 120);
        }

        private void AplicarSumaFooter()
        {
            // The summary is cleared first, so repeated queries do not stack footer totals. The
            // footer adds every Monto as stored, while the label's Neto subtracts withdrawals.
            var colMonto = gridView1.Columns["Monto"];
            if (colMonto == null) return;
            colMonto.Summary.Clear();
            colMonto.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Monto", "Total: {0:N2}");
        }

        /// <summary>
        /// Sums amounts per type; a DBNull amount counts as 0. Rows with any other type text count
        /// toward Registros but toward no total. Example: withdrawals 100, increments 250 and
        /// collections 50 give Neto 250 + 50 − 100 = 200.
        /// </summary>
        private void ActualizarTotales(DataTable dt)
        {
            decimal totalRetiros = 0, totalIncrementos = 0, totalCobranzas = 0;
            foreach (DataRow dr in dt.Rows)
            {
                string tipo = dr["TipoMovimiento"]?.ToString() ?? "";
                decimal monto = dr["Monto"] == System.DBNull.Value
                    ? 0m : System.Convert.ToDecimal(dr["Monto"]);
                if (tipo == "Retiro") totalRetiros += monto;
                // 'Cobranza' ya llega separado del 'Incremento' (CASE en el SQL).
                else if (tipo == EtiquetaCobranza) totalCobranzas += monto;
                else if (tipo == "Incremento") totalIncrementos += monto;
            }
            // The "$" before each figure is literal text; the number itself uses N2.
            lblTotales.Text =
                $"  Registros: {dt.Rows.Count}   |   " +
                $"Total Retiros: ${totalRetiros:N2}   |   " +
                $"Total Incrementos: ${totalIncrementos:N2}   |   " +
                $"Cobranza: ${totalCobranzas:N2}   |   " +
                $"Neto: ${(totalIncrementos + totalCobranzas - totalRetiros):N2}";
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on an explicit dispose; the base call still
            // runs in both cases.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is added first and the totals label last; the BringToFront in ConfigurarUi then
        /// sets the final docking order.
        /// </summary>
        private void InitializeComponent()
        {
            panelFiltros = new FlowLayoutPanel();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new GridView();
            lblTotales = new LabelControl();
            panelFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();

            // panelFiltros
            panelFiltros.Dock = DockStyle.Top;
            panelFiltros.Name = "bandaAccionesConsulta";
            panelFiltros.AutoSize = true;
            panelFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panelFiltros.WrapContents = true;
            panelFiltros.FlowDirection = FlowDirection.LeftToRight;
            panelFiltros.Padding = new Padding(6, 4, 6, 4);
            panelFiltros.MinimumSize = new System.Drawing.Size(0, 38);

            // lblTotales
            lblTotales.Location = new System.Drawing.Point(0, 0);
            lblTotales.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            lblTotales.Dock = DockStyle.Bottom;
            lblTotales.Height = 22;
            lblTotales.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5f,
                System.Drawing.FontStyle.Bold);

            // gridControl1
            gridControl1.DataSource = null;
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.ViewCollection.Add(gridView1);

            // gridView1
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = true;
            gridView1.OptionsView.ShowIndicator = false;
            gridView1.OptionsView.ShowFooter = true;

            // FrmMovimientosCajaReport
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(900, 520);
            Controls.Add(gridControl1);
            Controls.Add(panelFiltros);
            Controls.Add(lblTotales);
            Name = "FrmMovimientosCajaReport";
            Text = "Movimientos de Caja";
            WindowState = FormWindowState.Maximized;
            Load += FrmMovimientosCajaReport_Load;
            panelFiltros.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
        }
    }
}
