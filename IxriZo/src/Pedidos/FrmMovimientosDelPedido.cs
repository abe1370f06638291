/*
 * Shows a read-only window for one order. It finds the sale the order was charged under and fills
 * three grids: cash movements, customer account movements and the status timeline. The constructor
 * stores the order id and folio, then the Load event runs Consultar. Consultar opens one
 * connection and passes it to every reader and probe. Each query is built from which optional
 * tables and columns Tab and Col find on that connection, so an absent optional piece is left out
 * instead of failing. The timeline is always filled, and the other two grids only when a sale is
 * found.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using IxriZo.Helpers;
using IxriZo.Diagnostico;
using IxriZo.Reportes;

namespace IxriZo.Pedidos
{
    /// <summary>
    /// Las cuatro lecturas de siempre de un pedido, juntas en una sola
    /// ventana.
    ///
    /// Un pedido que todavía no se cobra solo mueve el dinero y la cuenta del
    /// cliente cuando se cobra, así que antes hacía falta ir a buscar tres
    /// pantallas distintas (Pagos, Movimientos de caja, Cuenta del cliente) y
    /// cruzarlas a mano. Esto las reúne en un solo lugar, sin capturar nada.
    ///
    /// Cuando el pedido todavía NO se ha cobrado las dos primeras no tienen
    /// nada que mostrar, y vuelve a verse la ventana después de cobrarlo.
    /// </summary>
    public sealed class FrmMovimientosDelPedido : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Filters both the sale lookup in ResolverVenta and the history query in LeerHistorial.
        /// </summary>
        private readonly int    _idPedido;
        /// <summary>
        /// Only used to build the window title.
        /// </summary>
        private readonly string _folio;

        private IContainer     components;
        private XtraTabControl _tabs;
        private XtraTabPage    tabCaja;
        private GridControl    _gridCaja;
        private GridView       _vistaCaja;
        private XtraTabPage    tabCliente;
        private GridControl    _gridCliente;
        private GridView       _vistaCliente;
        private XtraTabPage    tabHist;
        private GridControl    _gridHist;
        private GridView       _vistaHist;
        private PanelControl   pie;
        private LabelControl   _lblEstado;

        public FrmMovimientosDelPedido(int idPedido, string folio)
        {
            InitializeComponent();

            _idPedido = idPedido;
            // A null folio becomes empty, so the title then ends right after "Movimientos del
            // pedido ".
            _folio    = folio ?? string.Empty;
            // Replaces the generic title set in InitializeComponent, which has already run at this
            // point.
            Text      = "Movimientos del pedido " + _folio;

            // Must come after InitializeComponent, because the three views it configures are
            // created there.
            ConfigurarUi();
        }

        // ── Presentación ────────────────────────────────────────────────

        private void ConfigurarUi()
        {
            GridViewHelper.AplicarTodasMejoras(_vistaCaja);
            GridViewHelper.AplicarTodasMejoras(_vistaCliente);
            GridViewHelper.AplicarTodasMejoras(_vistaHist);

            // These run after AplicarTodasMejoras, so these footer values are the last ones
            // written to the views.
            _vistaCaja.OptionsView.ShowFooter    = false;
            _vistaCliente.OptionsView.ShowFooter = false;
            _vistaHist.OptionsView.ShowFooter    = false;
        }

        /// <summary>
        /// El formato por naturaleza va aparte, después de cargar los datos,
        /// porque el grid todavía no tiene columnas al configurarse.
        /// </summary>
        private void AplicarFormato()
        {
            // The history view is never passed here and keeps only the general improvements.
            GridViewHelper.AplicarFormatoPorNaturaleza(_vistaCaja);
            GridViewHelper.AplicarFormatoPorNaturaleza(_vistaCliente);
        }

        private void FrmMovimientosDelPedido_Load(object sender, EventArgs e)
        {
            // The data is read when the window loads, not in the constructor.
            Consultar();
        }

        // ── Lectura ─────────────────────────────────────────────────────

        private void Consultar()
        {
            try
            {
                // The finally block restores the cursor even after the early return for an
                // uncharged order or after an exception.
                Cursor = Cursors.WaitCursor;

                // This single connection serves the sale lookup, the three readers and every Tab
                // or Col probe. It is closed when the using block ends.
                using (var cnn = SqlConnectionFactory.OpenNew(
                    "Consultar", "FrmMovimientosDelPedido.cs"))
                {
                    // Resolved first because the cash and customer reads are both keyed by the
                    // sale id, not by the order id.
                    var idVenta = ResolverVenta(cnn);

                    // El historial siempre tiene algo que mostrar, esté o no
                    // cobrado: en el caso de un pedido pendiente es justamente
                    // lo único que vale la pena enseñar.
                    _gridHist.DataSource = LeerHistorial(cnn);

                    // Null covers both an order with no charged sale and a database without
                    // PedidoRepartidor.IdVenta. Returning here skips AplicarFormato for the
                    // emptied grids.
                    if (idVenta == null)
                    {
                        _gridCaja.DataSource    = null;
                        _gridCliente.DataSource = null;
                        _lblEstado.Text =
                            "Este pedido TODAVÍA NO SE HA COBRADO, así que no movió dinero ni la cuenta " +
                            "del cliente. Se cobra desde «Cobrar pedido», que abre el punto de venta con sus partidas.";
                        return;
                    }

                    _gridCaja.DataSource    = LeerCaja(cnn, idVenta.Value);
                    _gridCliente.DataSource = LeerCliente(cnn, idVenta.Value);
                    // Only called after the DataSource assignments, because the grid columns come
                    // from the bound tables.
                    AplicarFormato();

                    _lblEstado.Text =
                        $"Pedido cobrado con la venta {idVenta.Value}. Lo de «Dinero en la caja» ya está contado en el corte " +
                        $"del corte en que se cobró; esta pantalla solo lo muestra, no lo vuelve a sumar.";
                }
            }
            catch (Exception ex)
            {
                // Any failure from opening the connection or from a query ends up here. Grids
                // bound before the failure keep their rows, and the label shows the exception
                // message.
                ErroresUi.Registrar("FrmMovimientosDelPedido.Consultar", ex);
                _lblEstado.Text = "No se pudieron leer los movimientos: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// El pedido sabe en qué venta se cobró
        /// (PedidoRepartidor.IdVenta), y por ahí se encuentran sus pagos y sus
        /// movimientos de caja. Devuelve null si todavía no se ha cobrado.
        /// </summary>
        private int? ResolverVenta(SqlConnection cnn)
        {
            // If the column is absent, the order is treated as not yet charged.
            if (!Col(cnn, "PedidoRepartidor", "IdVenta"))
                return null;

            // Several rows may link the order to a sale, so rows with IdVenta set are ranked by
            // Activo descending, then by the newest IdPedidoRepartidor. For example, rows (Activo
            // 0, id 7, sale 50) and (Activo 1, id 3, sale 42) give 42.
            using (var cmd = new SqlCommand(@"
SELECT TOP 1 IdVenta
FROM dbo.PedidoRepartidor
WHERE IdPedido = @id AND IdVenta IS NOT NULL
ORDER BY Activo DESC, IdPedidoRepartidor DESC", cnn))
            {
                cmd.Parameters.AddWithValue("@id", _idPedido);
                var v = cmd.ExecuteScalar();
                // No row gives a null from ExecuteScalar and a SQL null gives DBNull. Both map to
                // null.
                return v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
            }
        }

        /// <summary>
        /// Todo lo que se movió en la caja por esta venta. Los pagos toman el
        /// nombre de la forma de pago del catálogo cuando existe.
        ///
        /// OJO: esto se está leyendo, no volviendo a registrar. Lo de la caja
        /// ya quedó contado cuando se cobró, y mostrarlo aquí no lo repite.
        /// </summary>
        private DataTable LeerCaja(SqlConnection cnn, int idVenta)
        {
            // Both sources append into this same five-column table, so one grid shows them
            // together.
            var dt = NuevaTablaCaja();

            if (Tab(cnn, "Pagos"))
            {
                // A missing Fecha column yields null dates. For the amount, Monto is preferred,
                // then Importe, and otherwise a literal zero.
                var colFecha = Col(cnn, "Pagos", "Fecha")   ? "p.Fecha"  : "CAST(NULL AS DATETIME)";
                var colMonto = Col(cnn, "Pagos", "Monto")   ? "p.Monto"
                             : Col(cnn, "Pagos", "Importe") ? "p.Importe" : "CAST(0 AS DECIMAL(18,2))";
                var colTipo  = Col(cnn, "Pagos", "Tipo")    ? "ISNULL(p.Tipo, 'Pago')" : "'Pago'";

                // A null or whitespace-only form name becomes an empty string, and other names are
                // trimmed.
                var colFp = Tab(cnn, "FormasPago")
                    ? "ISNULL(NULLIF(LTRIM(RTRIM(fp.Nombre)), ''), '')" : "''";
                // A LEFT JOIN keeps payments whose IdFormaPago has no catalog row. colFp and
                // joinFp test the same condition, so alias fp is only referenced when joined.
                var joinFp = Tab(cnn, "FormasPago")
                    ? "LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago" : "";

                using (var cmd = new SqlCommand($@"
SELECT {colFecha} AS Fecha, {colTipo} AS Concepto, {colFp} AS Forma, {colMonto} AS Monto, N'Cobro de la venta' AS Origen
FROM dbo.Pagos p
{joinFp}
WHERE p.IdVenta = @v", cnn))
                {
                    cmd.Parameters.AddWithValue("@v", idVenta);
                    Volcar(cmd, dt);
                }
            }

            // Lo de la caja que le pegó a esta misma venta, sin contar los
            // cobros (esos ya salieron de Pagos, no se duplican).
            if (Col(cnn, "movimientos_caja", "id_documento") &&
                Col(cnn, "movimientos_caja", "origen_documento"))
            {
                // Here the join also needs the id_forma_pago column. Both expressions use the same
                // two-part test so that they stay in step.
                var colFp = Tab(cnn, "FormasPago") && Col(cnn, "movimientos_caja", "id_forma_pago")
                    ? "ISNULL(NULLIF(LTRIM(RTRIM(fp.Nombre)), ''), '')" : "''";
                var joinFp = Tab(cnn, "FormasPago") && Col(cnn, "movimientos_caja", "id_forma_pago")
                    ? "LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mc.id_forma_pago" : "";

                // Rows are matched by id_documento equal to the sale id. Only the three listed
                // origen_documento values are kept, compared after trimming, with a null origin
                // treated as empty.
                using (var cmd = new SqlCommand($@"
SELECT mc.fecha AS Fecha, mc.tipo_movimiento AS Concepto, {colFp} AS Forma,
       mc.monto AS Monto, ISNULL(mc.motivo, '') AS Origen
FROM dbo.movimientos_caja mc
{joinFp}
WHERE mc.id_documento = @v
  AND LTRIM(RTRIM(ISNULL(mc.origen_documento, N''))) IN
      (N'Devolucion', N'NotaVenta',
       N'MovimientoCliente')", cnn))
                {
                    cmd.Parameters.AddWithValue("@v", idVenta);
                    Volcar(cmd, dt);
                }
            }

            // Lo más viejo primero, así se lee como se fue sucediendo.
            dt.DefaultView.Sort = "Fecha ASC";
            // ToTable copies the rows in the view's sorted order, so rows from Pagos and from
            // movimientos_caja are interleaved by date.
            return dt.DefaultView.ToTable();
        }

        /// <summary>
        /// La cuenta del cliente cambia al cobrar: el cobro la abona, y si
        /// sobró dinero queda a favor.
        /// </summary>
        private DataTable LeerCliente(SqlConnection cnn, int idVenta)
        {
            // The schema is fixed up front, so the grid gets the same columns even when the method
            // returns early with no rows.
            var dt = new DataTable();
            dt.Columns.Add("Fecha", typeof(DateTime));
            dt.Columns.Add("Tipo", typeof(string));
            dt.Columns.Add("Concepto", typeof(string));
            dt.Columns.Add("Monto", typeof(decimal));
            dt.Columns.Add("Referencia", typeof(string));

            // Both the table and its IdVenta column are required. Otherwise the empty table is
            // returned.
            if (!Tab(cnn, "MovimientosClientes") || !Col(cnn, "MovimientosClientes", "IdVenta"))
                return dt;

            var colConcepto   = Col(cnn, "MovimientosClientes", "Concepto")
                ? "ISNULL(Concepto, '')" : "''";
            var colReferencia = Col(cnn, "MovimientosClientes", "Referencia")
                ? "ISNULL(Referencia, '')" : "''";
            // The filter is only added when an Activo column exists, and then rows with a null
            // Activo count as active.
            var soloActivos   = Col(cnn, "MovimientosClientes", "Activo")
                ? " AND ISNULL(Activo, 1) = 1" : "";

            using (var cmd = new SqlCommand($@"
SELECT Fecha, TipoMovimiento AS Tipo, {colConcepto} AS Concepto, Monto, {colReferencia} AS Referencia
FROM dbo.MovimientosClientes
WHERE IdVenta = @v{soloActivos}
ORDER BY Fecha", cnn))
            {
                cmd.Parameters.AddWithValue("@v", idVenta);
                // A null Fecha stays DBNull and a null Monto becomes 0. Text columns that hold
                // DBNull turn into empty strings through ToString.
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                        dt.Rows.Add(
                            dr["Fecha"] == DBNull.Value ? (object)DBNull.Value : Convert.ToDateTime(dr["Fecha"]),
                            dr["Tipo"]?.ToString() ?? "",
                            dr["Concepto"]?.ToString() ?? "",
                            dr["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Monto"]),
                            dr["Referencia"]?.ToString() ?? "");
            }
            return dt;
        }

        /// <summary>
        /// Cada vez que el pedido cambió de estatus y por qué (aceptado,
        /// ruteado, despachado, entregado, cancelado...). Es lo que falta
        /// cuando un pedido lleva días y no se sabe nada más que «Pendiente».
        /// </summary>
        private DataTable LeerHistorial(SqlConnection cnn)
        {
            // Same fixed-schema approach as LeerCliente, so the timeline grid keeps its five
            // columns even with no history.
            var dt = new DataTable();
            dt.Columns.Add("Fecha", typeof(DateTime));
            dt.Columns.Add("Estatus", typeof(string));
            dt.Columns.Add("Usuario", typeof(string));
            dt.Columns.Add("Motivo", typeof(string));
            dt.Columns.Add("Nota", typeof(string));

            // Without the history table the grid is bound to an empty table rather than raising an
            // error.
            if (!Tab(cnn, "PedidoEstatusHist"))
                return dt;

            // Each lookup join is added only with its table, paired with the column expression
            // that reads from it. Otherwise a blank literal takes the name's place.
            var colEstatus = Tab(cnn, "EstatusPedido")
                ? "ISNULL(e.Nombre, '')" : "''";
            var joinEstatus = Tab(cnn, "EstatusPedido")
                ? "LEFT JOIN dbo.EstatusPedido e ON e.IdEstatusPedido = h.IdEstatusPedido" : "";

            // Shows the trimmed Nombre and falls back to the Usuario login when Nombre is null or
            // blank. For example, Nombre '  ' with Usuario 'caja1' shows 'caja1'.
            var colUsuario = Col(cnn, "Usuarios", "Nombre")
                ? "ISNULL(NULLIF(LTRIM(RTRIM(u.Nombre)), ''), ISNULL(u.Usuario, ''))" : "''";
            var joinUsuario = Col(cnn, "Usuarios", "Nombre")
                ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = h.IdUsuario" : "";

            var colMotivo = Tab(cnn, "MotivosNoEntrega")
                ? "ISNULL(m.Nombre, '')" : "''";
            var joinMotivo = Tab(cnn, "MotivosNoEntrega")
                ? "LEFT JOIN dbo.MotivosNoEntrega m ON m.IdMotivoNoEntrega = h.IdMotivoNoEntrega" : "";

            // h.Id breaks ties, so entries with the same Fecha keep a fixed order.
            using (var cmd = new SqlCommand($@"
SELECT h.Fecha, {colEstatus} AS Estatus, {colUsuario} AS Usuario, {colMotivo} AS Motivo, ISNULL(h.Nota, '') AS Nota
FROM dbo.PedidoEstatusHist h
{joinEstatus}
{joinUsuario}
{joinMotivo}
WHERE h.IdPedido = @id
ORDER BY h.Fecha, h.Id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", _idPedido);
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                        dt.Rows.Add(
                            dr["Fecha"] == DBNull.Value ? (object)DBNull.Value : Convert.ToDateTime(dr["Fecha"]),
                            dr["Estatus"]?.ToString() ?? "",
                            dr["Usuario"]?.ToString() ?? "",
                            dr["Motivo"]?.ToString() ?? "",
                            dr["Nota"]?.ToString() ?? "");
            }
            return dt;
        }

        /// <summary>
        /// Both cash queries alias their columns to these five names, which Volcar reads by name.
        /// </summary>
        private static DataTable NuevaTablaCaja()
        {
            var dt = new DataTable();
            dt.Columns.Add("Fecha", typeof(DateTime));
            dt.Columns.Add("Concepto", typeof(string));
            dt.Columns.Add("Forma", typeof(string));
            dt.Columns.Add("Monto", typeof(decimal));
            dt.Columns.Add("Origen", typeof(string));
            return dt;
        }

        /// <summary>
        /// Values are appended by position in the order Fecha, Concepto, Forma, Monto, Origen,
        /// matching NuevaTablaCaja. A null Monto becomes 0.
        /// </summary>
        private static void Volcar(SqlCommand cmd, DataTable dt)
        {
            using (var dr = cmd.ExecuteReader())
                while (dr.Read())
                    dt.Rows.Add(
                        dr["Fecha"] == DBNull.Value ? (object)DBNull.Value : Convert.ToDateTime(dr["Fecha"]),
                        dr["Concepto"]?.ToString() ?? "",
                        dr["Forma"]?.ToString() ?? "",
                        dr["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Monto"]),
                        dr["Origen"]?.ToString() ?? "");
        }

        /// <summary>
        /// ¿Existe la columna en esta base? Si no se puede saber, se toma
        /// como que no existe.
        /// </summary>
        private static bool Col(SqlConnection cnn, string tabla, string columna)
        {
            // COL_LENGTH gives null when either the table or the column is missing, and the table
            // name is always qualified with dbo. Any exception counts as "absent", so the caller
            // drops that optional column instead of aborting.
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// OBJECT_ID with type 'U' only matches user tables, so a view with that name counts as
        /// missing. Errors also return false.
        /// </summary>
        private static bool Tab(SqlConnection cnn, string tabla)
        {
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds three tab pages, each holding a read-only grid with an auto-filter row, plus a
        /// bottom panel with a wrapping status label. BeginInit and SuspendLayout are paired with
        /// EndInit and ResumeLayout at the end. The tabs are added before the panel, so when
        /// docking is applied the panel takes the bottom strip and the tabs fill the rest.
        /// </summary>
        private void InitializeComponent()
        {
            _tabs         = new XtraTabControl();
            tabCaja       = new XtraTabPage();
            _gridCaja     = new GridControl();
            _vistaCaja    = new GridView();
            tabCliente    = new XtraTabPage();
            _gridCliente  = new GridControl();
            _vistaCliente = new GridView();
            tabHist       = new XtraTabPage();
            _gridHist     = new GridControl();
            _vistaHist    = new GridView();
            pie           = new PanelControl();
            _lblEstado    = new LabelControl();

            ((ISupportInitialize)_tabs).BeginInit();
            _tabs.SuspendLayout();
            tabCaja.SuspendLayout();
            ((ISupportInitialize)_gridCaja).BeginInit();
            ((ISupportInitialize)_vistaCaja).BeginInit();
            tabCliente.SuspendLayout();
            ((ISupportInitialize)_gridCliente).BeginInit();
            ((ISupportInitialize)_vistaCliente).BeginInit();
            tabHist.SuspendLayout();
            ((ISupportInitialize)_gridHist).BeginInit();
            ((ISupportInitialize)_vistaHist).BeginInit();
            ((ISupportInitialize)pie).BeginInit();
            pie.SuspendLayout();
            SuspendLayout();

            // _tabs
            _tabs.Dock            = DockStyle.Fill;
            _tabs.Location        = new Point(0, 0);
            _tabs.Name            = "_tabs";
            _tabs.SelectedTabPage = tabCaja;
            _tabs.Size            = new Size(940, 480);
            _tabs.TabIndex        = 0;
            _tabs.TabPages.AddRange(new XtraTabPage[] { tabCaja, tabCliente, tabHist });

            // tabCaja
            tabCaja.Controls.Add(_gridCaja);
            tabCaja.Name = "tabCaja";
            tabCaja.Size = new Size(938, 455);
            tabCaja.Text = "Dinero en la caja";

            // _gridCaja
            _gridCaja.Dock     = DockStyle.Fill;
            _gridCaja.Location = new Point(0, 0);
            _gridCaja.MainView = _vistaCaja;
            _gridCaja.Name     = "_gridCaja";
            _gridCaja.Size     = new Size(938, 455);
            _gridCaja.TabIndex = 0;
            _gridCaja.ViewCollection.AddRange(new BaseView[] { _vistaCaja });

            // _vistaCaja
            _vistaCaja.GridControl                   = _gridCaja;
            _vistaCaja.Name                          = "_vistaCaja";
            _vistaCaja.OptionsBehavior.Editable      = false;
            _vistaCaja.OptionsView.ShowAutoFilterRow = true;

            // tabCliente
            tabCliente.Controls.Add(_gridCliente);
            tabCliente.Name = "tabCliente";
            tabCliente.Size = new Size(938, 455);
            tabCliente.Text = "Cuenta del cliente";

            // _gridCliente
            _gridCliente.Dock     = DockStyle.Fill;
            _gridCliente.Location = new Point(0, 0);
            _gridCliente.MainView = _vistaCliente;
            _gridCliente.Name     = "_gridCliente";
            _gridCliente.Size     = new Size(938, 455);
            _gridCliente.TabIndex = 0;
            _gridCliente.ViewCollection.AddRange(new BaseView[] { _vistaCliente });

            // _vistaCliente
            _vistaCliente.GridControl                   = _gridCliente;
            _vistaCliente.Name                          = "_vistaCliente";
            _vistaCliente.OptionsBehavior.Editable      = false;
            _vistaCliente.OptionsView.ShowAutoFilterRow = true;

            // tabHist
            tabHist.Controls.Add(_gridHist);
            tabHist.Name = "tabHist";
            tabHist.Size = new Size(938, 455);
            tabHist.Text = "Línea de tiempo";

            // _gridHist
            _gridHist.Dock     = DockStyle.Fill;
            _gridHist.Location = new Point(0, 0);
            _gridHist.MainView = _vistaHist;
            _gridHist.Name     = "_gridHist";
            _gridHist.Size     = new Size(938, 455);
            _gridHist.TabIndex = 0;
            _gridHist.ViewCollection.AddRange(new BaseView[] { _vistaHist });

            // _vistaHist
            _vistaHist.GridControl                   = _gridHist;
            _vistaHist.Name                          = "_vistaHist";
            _vistaHist.OptionsBehavior.Editable      = false;
            _vistaHist.OptionsView.ShowAutoFilterRow = true;

            // pie
            pie.Controls.Add(_lblEstado);
            pie.Dock     = DockStyle.Bottom;
            pie.Location = new Point(0, 480);
            pie.Name     = "pie";
            pie.Padding  = new Padding(8);
            pie.Size     = new Size(940, 40);
            pie.TabIndex = 1;

            // _lblEstado
            _lblEstado.Appearance.ForeColor              = Color.FromArgb(90, 90, 90);
            _lblEstado.Appearance.Options.UseForeColor   = true;
            _lblEstado.Appearance.Options.UseTextOptions = true;
            _lblEstado.Appearance.TextOptions.WordWrap   = WordWrap.Wrap;
            _lblEstado.AutoSizeMode                      = LabelAutoSizeMode.None;
            _lblEstado.Dock                              = DockStyle.Fill;
            _lblEstado.Location                          = new Point(10, 10);
            _lblEstado.Name                              = "_lblEstado";
            _lblEstado.Size                              = new Size(920, 20);
            _lblEstado.TabIndex                          = 0;

            // FrmMovimientosDelPedido
            ClientSize = new Size(940, 520);
            Controls.Add(_tabs);
            Controls.Add(pie);
            Name          = "FrmMovimientosDelPedido";
            StartPosition = FormStartPosition.CenterParent;
            Text          = "Movimientos del pedido";
            Load         += new EventHandler(FrmMovimientosDelPedido_Load);

            ((ISupportInitialize)_tabs).EndInit();
            _tabs.ResumeLayout(false);
            tabCaja.ResumeLayout(false);
            ((ISupportInitialize)_gridCaja).EndInit();
            ((ISupportInitialize)_vistaCaja).EndInit();
            tabCliente.ResumeLayout(false);
            ((ISupportInitialize)_gridCliente).EndInit();
            ((ISupportInitialize)_vistaCliente).EndInit();
            tabHist.ResumeLayout(false);
            ((ISupportInitialize)_gridHist).EndInit();
            ((ISupportInitialize)_vistaHist).EndInit();
            ((ISupportInitialize)pie).EndInit();
            pie.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
