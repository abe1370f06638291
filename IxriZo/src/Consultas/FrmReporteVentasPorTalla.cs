/*
 * Builds a read-only report of sales per article size, with a per-size summary tab, a sale-by-sale
 * tab and a totals strip. On load, the form checks that DetalleVentas has IdArticuloTalla and
 * closes itself if it does not. Otherwise it fills the filter bar. Each Consultar click runs
 * CargarDatos, which reads the optional Ventas columns on a pool thread, lets the bar build its
 * WHERE fragment, runs both queries off the UI thread and binds the two DataTables. The
 * _consultando flag, set through Ocupado, blocks overlapping queries. ColumnaExiste results are
 * cached statically, so they are shared by every instance in the process.
 */
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using System.Collections.Concurrent;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;

namespace IxriZo.Consultas
{
    public sealed class FrmReporteVentasPorTalla : DevExpress.XtraEditors.XtraForm
    {
        private const string TextoInstruccion = "Elija el periodo y presione Consultar.";
        private const string TextoSinVentas = "No se vendió ninguna talla en el periodo y filtros elegidos.";

        /// <summary>
        /// Assigned in ConfigurarUi, which the constructor runs right after InitializeComponent, so
        /// it is set before Load or any bar event can fire.
        /// </summary>
        private FiltroMovimientosBar _filtros = null!;
        /// <summary>
        /// True from Ocupado(true) until the finally block of CargarDatos, so a Consultar click
        /// during an await returns at once.
        /// </summary>
        private bool _consultando;

        private System.ComponentModel.IContainer components = null!;
        private DevExpress.XtraTab.XtraTabControl tabs = null!;
        private DevExpress.XtraTab.XtraTabPage pagResumen = null!;
        private DevExpress.XtraGrid.GridControl gridResumen = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView viewResumen = null!;
        private DevExpress.XtraTab.XtraTabPage pagDetalle = null!;
        private DevExpress.XtraGrid.GridControl gridDetalle = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView viewDetalle = null!;
        private DevExpress.XtraEditors.LabelControl lblTotales = null!;

        public FrmReporteVentasPorTalla()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _filtros = FiltroMovimientosBar.Montar(this);
            // Brings the Fill-docked tabs to the front so they are laid out after the bar that
            // Montar adds and take only the space left over.
            tabs.BringToFront();
            _filtros.MostrarFiltros(
                tienda: true,
                almacen: false,
                caja: true,
                cajero: true,
                vendedor: true);
            // The bar's Consultar event is the only path into CargarDatos; Limpiado resets both
            // grids and the strip to the instruction text.
            _filtros.Consultar += CargarDatos;
            _filtros.Limpiado += Filtros_Limpiado;
        }

        private void FrmReporteVentasPorTalla_Load(object sender, EventArgs e)
        {
            // El reporte lee DetalleVentas.IdArticuloTalla. Sin esa columna el SELECT falla en SQL.
            var falta = Helpers.SondaEsquema.Preguntar(
                nameof(FrmReporteVentasPorTalla),
                "SELECT CASE WHEN COL_LENGTH('dbo.DetalleVentas','IdArticuloTalla') IS NULL THEN 0 ELSE 1 END");
            // The probe's SELECT gives 0 when the column is missing, so Disponible false means the
            // report cannot run on this database.
            if (!falta.Disponible)
            {
                Helpers.SondaEsquema.Avisar(this, falta,
                    $"{nameof(FrmReporteVentasPorTalla)}.Esquema",
                    "Esta base todavía no guarda la talla en el renglón de la venta.\n\n" +
                    "Ejecute Administración → Verificar / reparar tablas y vuelva a intentarlo.\n\n" +
                    "Importante: solo se puede reportar lo que se venda A PARTIR de que la columna " +
                    "existe. Las ventas anteriores no traen la talla y no se pueden recuperar.",
                    "Módulo no disponible",
                    System.Windows.Forms.MessageBoxIcon.Information);
                // Queues Close on the message loop so the form closes after this Load handler
                // returns, not while it is still running.
                BeginInvoke(new Action(Close));
                return;
            }

            try
            {
                // A failure here is only reported: the form stays open and the user can still
                // press Consultar.
                _filtros.Cargar();
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmReporteVentasPorTalla)}.Load",
                    "No se pudieron cargar las tiendas, cajas, cajeros y vendedores del filtro.", ex);
            }
        }

        /// <summary>
        /// Clears both data sources so the grids fall back to drawing the instruction through
        /// Rejilla_DibujarVacia.
        /// </summary>
        private void Filtros_Limpiado()
        {
            gridResumen.DataSource = null;
            gridDetalle.DataSource = null;
            TextoVacio(TextoInstruccion);
            Estado(TextoInstruccion);
        }

        /// <summary>
        /// Paints the current _textoVacio in the empty area of either grid; TextoVacio changes it
        /// and forces a repaint.
        /// </summary>
        private void Rejilla_DibujarVacia(object sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
        {
            e.Appearance.DrawString(e.Cache, _textoVacio, e.Bounds);
        }

        /// <summary>
        /// async void because it is an event handler, so every failure must be caught here. The
        /// dates are captured before the first await so the log line in the catch shows the period
        /// that was actually queried.
        /// </summary>
        private async void CargarDatos()
        {
            if (_consultando) return;

            var desde = _filtros.FechaDesde;
            var hasta = _filtros.FechaHasta;

            Ocupado(true);
            TextoVacio("Consultando…");
            Estado("Consultando las ventas por talla…");
            try
            {
                // LeerEsquema can open connections through ColumnaExiste, so it runs on a pool
                // thread. The IsDisposed checks after each await stop code from touching controls
                // of a form closed meanwhile.
                var esquema = await Task.Run(LeerEsquema);
                if (IsDisposed) return;

                // Built on the UI thread, between the two Task.Run calls, because it reads the
                // filter controls.
                string whereBarra = _filtros.ConstruirWhere(esquema.Columnas);
                var resultado = await Task.Run(() => Leer(esquema.FiltroCanceladas, whereBarra, desde, hasta));
                if (IsDisposed) return;

                Pintar(resultado);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                gridResumen.DataSource = null;
                gridDetalle.DataSource = null;
                TextoVacio("No se pudo consultar. Vuelva a presionar Consultar.");
                // Mostrar returns a reference number that is repeated in the strip so the user can
                // quote it.
                var folio = IxriZo.Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmReporteVentasPorTalla)}.Consultar",
                    "No se pudieron consultar las ventas por talla.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
                Estado($"No se pudo consultar (folio {folio}). Revise la conexión y vuelva a presionar Consultar.",
                       ColorSemantico.Neutro);
            }
            finally
            {
                if (!IsDisposed) Ocupado(false);
                // Reset outside the IsDisposed check so the flag is cleared even when
                // Ocupado(false) is skipped.
                _consultando = false;
            }
        }

        private sealed record EsquemaVenta(FiltroMovimientosColumnas Columnas, string FiltroCanceladas);

        /// <summary>
        /// Every value is resolved through ColumnaExiste, so after the first call in the process
        /// this costs no queries.
        /// </summary>
        private static EsquemaVenta LeerEsquema()
            => new(Columnas(), FiltroCanceladas());

        /// <summary>
        /// A null column tells the bar that this filter has no Ventas column to point at on this
        /// database.
        /// </summary>
        private static FiltroMovimientosColumnas Columnas() => new FiltroMovimientosColumnas
        {
            ColFecha    = "v.Fecha",
            // Tienda, caja, cajero y vendedor pueden no existir en una base sin la columna opcional.
            ColTienda   = ColumnaExiste("dbo.Ventas", "IdTienda")   ? "v.IdTienda"   : null,
            ColCaja     = ColumnaExiste("dbo.Ventas", "IdCaja")     ? "v.IdCaja"     : null,
            ColCajero   = ColumnaExiste("dbo.Ventas", "IdUsuario")  ? "v.IdUsuario"  : null,
            ColVendedor = ColumnaExiste("dbo.Ventas", "IdVendedor") ? "v.IdVendedor" : null,
        };

        private sealed record Resultado(DataTable Resumen, DataTable Detalle);

        /// <summary>
        /// Picks the first cancellation marker present: Cancelada treated as a 0/1 flag with NULL
        /// as 0, else Estatus compared case-insensitively with 'CANCELADA', else nothing. Each
        /// fragment starts with " AND" because it is appended straight after the first WHERE
        /// condition.
        /// </summary>
        private static string FiltroCanceladas()
        {
            if (ColumnaExiste("dbo.Ventas", "Cancelada"))
                return " AND ISNULL(v.Cancelada, 0) = 0";
            if (ColumnaExiste("dbo.Ventas", "Estatus"))
                return " AND UPPER(ISNULL(v.Estatus, '')) <> 'CANCELADA'";
            return "";
        }

        private static Resultado Leer(
            string filtroCanceladas,
            string whereBarra,
            DateTime desde,
            DateTime hasta)
        {
            // The two queries run one after another, each on its own connection; a failure in
            // either propagates to the catch in CargarDatos.
            return new Resultado(
                LeerResumen(filtroCanceladas, whereBarra, desde, hasta),
                LeerDetalle(filtroCanceladas, whereBarra, desde, hasta));
        }

        /// <summary>Los parámetros de fecha de la barra se registran siempre, se usen o no.</summary>
        private static void Parametros(SqlCommand cmd, DateTime desde, DateTime hasta)
        {
            _ = cmd.Parameters.AddWithValue("@desde", desde);
            _ = cmd.Parameters.AddWithValue("@hasta", hasta);
        }

        private static DataTable LeerResumen(string filtroCanceladas, string whereBarra, DateTime desde, DateTime hasta)
        {
            // One row per article size. Devueltas comes from a correlated subquery that only
            // filters by article size, movement type 'D' and date. Because the upper bound is the
            // day after @hasta, a @hasta at midnight includes all of that day. GROUP BY carries
            // t.Orden so ORDER BY may use it, and IdArticuloTalla keeps separate size rows apart
            // even when key, name and value coincide. Placeholders {0}{1} receive the cancellation
            // and bar fragments. Any non-empty bar fragment must begin with its own connector.
            const string sql = @"
SELECT a.Clave                                   AS Clave,
       a.Nombre                                  AS Articulo,
       t.Valor                                   AS Talla,
       SUM(dv.Cantidad)                          AS Piezas,
       SUM(dv.Total)                             AS Importe,
       COUNT(DISTINCT dv.IdVenta)                AS Tickets,
       ISNULL((SELECT SUM(mi.cantidad)
               FROM dbo.movimientos_inventario mi
               WHERE mi.id_articulo_talla = atx.IdArticuloTalla
                 AND mi.tipo_movimiento = 'D'
                 AND mi.fecha >= @desde
                 AND mi.fecha <  DATEADD(DAY, 1, @hasta)), 0) AS Devueltas
FROM dbo.DetalleVentas dv
INNER JOIN dbo.Ventas         v   ON v.IdVenta          = dv.IdVenta
INNER JOIN dbo.ArticulosTalla atx ON atx.IdArticuloTalla = dv.IdArticuloTalla
INNER JOIN dbo.Tallas         t   ON t.IdTalla           = atx.IdTalla
INNER JOIN dbo.Articulos      a   ON a.IdArticulo        = atx.IdArticulo
WHERE dv.IdArticuloTalla IS NOT NULL{0}{1}
GROUP BY a.Clave, a.Nombre, t.Valor, t.Orden, atx.IdArticuloTalla
ORDER BY SUM(dv.Total) DESC, a.Clave, t.Orden";
            using var con = Helpers.SqlConnectionFactory.OpenNew(nameof(LeerResumen));
            // string.Format fills the placeholders, so the SQL text must contain no other braces.
            using var cmd = new SqlCommand(string.Format(sql, filtroCanceladas, whereBarra), con);
            Parametros(cmd, desde, hasta);
            return ConsultaSqlDiag.Llenar(cmd, $"{nameof(FrmReporteVentasPorTalla)}.Resumen");
        }

        private static DataTable LeerDetalle(string filtroCanceladas, string whereBarra, DateTime desde, DateTime hasta)
        {
            // Same joins and fragments as the summary, one row per sale line. The LEFT JOIN keeps
            // sales without a client and shows an empty name. The text itself does not name @desde
            // or @hasta; Parametros binds them anyway.
            const string sql = @"
SELECT v.Fecha                                   AS Fecha,
       v.Folio                                   AS Folio,
       a.Clave                                   AS Clave,
       a.Nombre                                  AS Articulo,
       t.Valor                                   AS Talla,
       dv.Cantidad                               AS Piezas,
       dv.PrecioUnitario                         AS PrecioUnitario,
       dv.Total                                  AS Importe,
       ISNULL(c.Nombre, N'')                     AS Cliente
FROM dbo.DetalleVentas dv
INNER JOIN dbo.Ventas         v   ON v.IdVenta           = dv.IdVenta
INNER JOIN dbo.ArticulosTalla atx ON atx.IdArticuloTalla = dv.IdArticuloTalla
INNER JOIN dbo.Tallas         t   ON t.IdTalla           = atx.IdTalla
INNER JOIN dbo.Articulos      a   ON a.IdArticulo        = atx.IdArticulo
LEFT  JOIN dbo.Clientes       c   ON c.IdCliente         = v.IdCliente
WHERE dv.IdArticuloTalla IS NOT NULL" + "{0}{1}" + @"
ORDER BY v.Fecha DESC, v.IdVenta DESC";
            using var con = Helpers.SqlConnectionFactory.OpenNew(nameof(LeerDetalle));
            using var cmd = new SqlCommand(string.Format(sql, filtroCanceladas, whereBarra), con);
            Parametros(cmd, desde, hasta);
            return ConsultaSqlDiag.Llenar(cmd, $"{nameof(FrmReporteVentasPorTalla)}.Detalle");
        }

        /// <summary>
        /// Captions and widths are applied after binding, because Encabezar looks up columns that
        /// the view generates from the DataTable.
        /// </summary>
        private void Pintar(Resultado r)
        {
            gridResumen.DataSource = r.Resumen;
            Encabezar(viewResumen, "Clave", "Clave", 100);
            Encabezar(viewResumen, "Articulo", "Artículo", 280);
            Encabezar(viewResumen, "Talla", "Talla", 80);
            Encabezar(viewResumen, "Piezas", "Piezas vendidas", 130);
            Encabezar(viewResumen, "Importe", "Importe", 130);
            Encabezar(viewResumen, "Tickets", "Tickets", 90);
            Encabezar(viewResumen, "Devueltas", "Piezas devueltas", 140);
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(viewResumen);

            gridDetalle.DataSource = r.Detalle;
            Encabezar(viewDetalle, "Fecha", "Fecha", 150);
            Encabezar(viewDetalle, "Folio", "Folio", 130);
            Encabezar(viewDetalle, "Clave", "Clave", 100);
            Encabezar(viewDetalle, "Articulo", "Artículo", 260);
            Encabezar(viewDetalle, "Talla", "Talla", 80);
            Encabezar(viewDetalle, "Piezas", "Piezas", 90);
            Encabezar(viewDetalle, "PrecioUnitario", "Precio unitario", 120);
            Encabezar(viewDetalle, "Importe", "Importe", 120);
            Encabezar(viewDetalle, "Cliente", "Cliente", 200);
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(viewDetalle);

            // Set after binding so an empty result shows the no-sales message instead of
            // "Consultando…".
            TextoVacio(TextoSinVentas);
            MostrarTotales(r.Resumen);
        }

        private static void Encabezar(DevExpress.XtraGrid.Views.Grid.GridView view, string campo, string caption, int ancho)
        {
            var col = view.Columns[campo];
            // A missing field is skipped quietly, so a renamed SQL alias only loses its caption
            // and width.
            if (col == null) return;
            col.Caption = caption;
            col.Width = ancho;
        }

        /// <summary>Totales del resumen en la franja inferior.</summary>
        private void MostrarTotales(DataTable dt)
        {
            // With no rows there is no first row to name, so the strip only shows the no-sales
            // text.
            if (dt.Rows.Count == 0)
            {
                Estado(TextoSinVentas);
                return;
            }

            // DBNull counts as 0. Example: Piezas 3, NULL and 2 add up to 5.
            decimal piezas = 0m, importe = 0m, devueltas = 0m;
            foreach (DataRow r in dt.Rows)
            {
                piezas   += r["Piezas"]    == DBNull.Value ? 0m : Convert.ToDecimal(r["Piezas"]);
                importe  += r["Importe"]   == DBNull.Value ? 0m : Convert.ToDecimal(r["Importe"]);
                devueltas += r["Devueltas"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Devueltas"]);
            }

            // El resumen va ordenado de mayor a menor por importe: la primera fila es la que más dejó.
            DataRow top = dt.Rows[0];
            // Example: Articulo "Botín" with Talla "25" gives "Botín talla 25".
            string lider = $"{top["Articulo"]} talla {top["Talla"]}";

            // The custom format turns 1234.5 into "$1,234.50", with separators taken from the
            // current culture; Importe sums sale totals only, which is why the text warns that
            // returns are not subtracted.
            Estado($"{piezas:N0} pieza(s) por {importe.ToString("$#,##0.00")}" +
                   $"   ·   la que más dejó: {lider}" +
                   $"   ·   {devueltas:N0} pieza(s) devuelta(s) en el periodo" +
                   $"   ·   el importe es de venta BRUTA (no le resta las devoluciones).");
        }

        /// <summary>
        /// Keyed by "table.column", such as "dbo.Ventas.IdTienda". The cache is static and
        /// thread-safe because it is used from pool threads, and a result stays fixed until the
        /// process restarts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _cacheCols = new();

        private static bool ColumnaExiste(string tabla, string columna)
        {
            string key = tabla + "." + columna;
            if (_cacheCols.TryGetValue(key, out var cached)) return cached;

            using var con = Helpers.SqlConnectionFactory.OpenNew(nameof(ColumnaExiste));
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", con);
            cmd.Parameters.AddWithValue("@t", tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            // COL_LENGTH is NULL for a missing table or column, so the CASE yields 0; a null
            // scalar is also treated as not existing.
            bool existe = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            _cacheCols[key] = existe;
            return existe;
        }

        /// <summary>
        /// Text drawn in an empty grid; it starts as the instruction and is switched by TextoVacio.
        /// </summary>
        private string _textoVacio = TextoInstruccion;

        private void Ocupado(bool ocupado)
        {
            // This is the only place besides the finally in CargarDatos that changes _consultando.
            // Limpiar is disabled too, so the grids cannot be cleared while a query is still
            // running.
            _consultando = ocupado;
            _filtros.BtnConsultar.Enabled = !ocupado;
            _filtros.BtnConsultar.Text = ocupado ? "Consultando…" : "Consultar";
            _filtros.BtnLimpiar.Enabled = !ocupado;
            UseWaitCursor = ocupado;
        }

        /// <summary>
        /// Invalidate makes both grids repaint, which runs Rejilla_DibujarVacia again with the new
        /// text.
        /// </summary>
        private void TextoVacio(string texto)
        {
            _textoVacio = texto;
            gridResumen.Invalidate();
            gridDetalle.Invalidate();
        }

        /// <summary>
        /// With no tone, both Use flags are turned off, so the label goes back to its default
        /// colors after an earlier error tint.
        /// </summary>
        private void Estado(string texto, System.Drawing.Color? tono = null)
        {
            lblTotales.Text = texto;
            if (tono is { } c)
            {
                // Suave returns a background and font pair, which are applied together so the text
                // stays readable.
                var (fondo, fuente) = ColorSemantico.Suave(c);
                lblTotales.Appearance.BackColor = fondo;
                lblTotales.Appearance.ForeColor = fuente;
                lblTotales.Appearance.Options.UseBackColor = true;
                lblTotales.Appearance.Options.UseForeColor = true;
            }
            else
            {
                lblTotales.Appearance.Options.UseBackColor = false;
                lblTotales.Appearance.Options.UseForeColor = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Two tabs, each holding a non-editable grid with fixed column widths and a footer. Both
        /// views share the empty-area handler. The wrapping label docked at the bottom grows
        /// vertically to fit long status text.
        /// </summary>
        private void InitializeComponent()
        {
            tabs = new DevExpress.XtraTab.XtraTabControl();
            pagResumen = new DevExpress.XtraTab.XtraTabPage();
            gridResumen = new DevExpress.XtraGrid.GridControl();
            viewResumen = new DevExpress.XtraGrid.Views.Grid.GridView();
            pagDetalle = new DevExpress.XtraTab.XtraTabPage();
            gridDetalle = new DevExpress.XtraGrid.GridControl();
            viewDetalle = new DevExpress.XtraGrid.Views.Grid.GridView();
            lblTotales = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)tabs).BeginInit();
            tabs.SuspendLayout();
            pagResumen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridResumen).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewResumen).BeginInit();
            pagDetalle.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewDetalle).BeginInit();
            SuspendLayout();
            // 
            // tabs
            // 
            tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            tabs.Name = "tabs";
            tabs.SelectedTabPage = pagResumen;
            tabs.Size = new System.Drawing.Size(1180, 600);
            tabs.TabIndex = 0;
            tabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { pagResumen, pagDetalle });
            // 
            // pagResumen
            // 
            pagResumen.Controls.Add(gridResumen);
            pagResumen.Name = "pagResumen";
            pagResumen.Size = new System.Drawing.Size(1178, 575);
            pagResumen.Text = "Por talla";
            // 
            // gridResumen
            // 
            gridResumen.Dock = System.Windows.Forms.DockStyle.Fill;
            gridResumen.MainView = viewResumen;
            gridResumen.Name = "gridResumen";
            gridResumen.TabIndex = 0;
            gridResumen.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewResumen });
            // 
            // viewResumen
            // 
            viewResumen.GridControl = gridResumen;
            viewResumen.Name = "viewResumen";
            viewResumen.OptionsBehavior.Editable = false;
            viewResumen.OptionsView.ColumnAutoWidth = false;
            viewResumen.OptionsView.ShowFooter = true;
            viewResumen.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
            // 
            // pagDetalle
            // 
            pagDetalle.Controls.Add(gridDetalle);
            pagDetalle.Name = "pagDetalle";
            pagDetalle.Size = new System.Drawing.Size(1178, 575);
            pagDetalle.Text = "Venta por venta";
            // 
            // gridDetalle
            // 
            gridDetalle.Dock = System.Windows.Forms.DockStyle.Fill;
            gridDetalle.MainView = viewDetalle;
            gridDetalle.Name = "gridDetalle";
            gridDetalle.TabIndex = 0;
            gridDetalle.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewDetalle });
            // 
            // viewDetalle
            // 
            viewDetalle.GridControl = gridDetalle;
            viewDetalle.Name = "viewDetalle";
            viewDetalle.OptionsBehavior.Editable = false;
            viewDetalle.OptionsView.ColumnAutoWidth = false;
            viewDetalle.OptionsView.ShowFooter = true;
            viewDetalle.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
            // 
            // lblTotales
            // 
            lblTotales.Appearance.Options.UseTextOptions = true;
            lblTotales.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblTotales.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTotales.Dock = System.Windows.Forms.DockStyle.Bottom;
            lblTotales.Name = "lblTotales";
            lblTotales.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
            lblTotales.TabIndex = 1;
            lblTotales.Text = TextoInstruccion;
            // 
            // FrmReporteVentasPorTalla
            // 
            ClientSize = new System.Drawing.Size(1180, 640);
            Controls.Add(tabs);
            Controls.Add(lblTotales);
            Name = "FrmReporteVentasPorTalla";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Qué tallas se vendieron";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Load += FrmReporteVentasPorTalla_Load;
            ((System.ComponentModel.ISupportInitialize)tabs).EndInit();
            tabs.ResumeLayout(false);
            tabs.PerformLayout();
            pagResumen.ResumeLayout(false);
            pagResumen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridResumen).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewResumen).EndInit();
            pagDetalle.ResumeLayout(false);
            pagDetalle.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewDetalle).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
