/*
 * Builds a sales dashboard form with five colored cards and a top-products grid, filled on demand
 * by the Actualizar button. Consultar reads the permission, store filter and system date on the UI
 * thread, then runs Leer on a worker thread. Leer opens its own connection, runs one single-row
 * SELECT for the card totals and a second query for the top products, and packs the results into a
 * Lectura record. Pintar turns that record into card text, colors and comparison notes, binds the
 * grid and writes the status line. The _consultando flag, set through Ocupado, keeps a second
 * click from starting an overlapping query. TopProductosSql, ProductoExpr and PresentarTop are
 * internal static and depend only on their arguments.
 */
using System;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Indicadores del negocio en una sola vista: ventas de hoy, del mes en curso y su contraste
    /// contra el mes anterior, tickets y ticket promedio, margen del mes —solo donde el usuario
    /// tiene permiso sobre utilidades— y el Top 5 de productos vendidos este mes. No elige
    /// periodo: sus tarjetas se quedan en el día de hoy y el mes en curso.
    /// </summary>
    public sealed class FrmReporteDashboardKPIs : XtraForm
    {
        public FrmReporteDashboardKPIs()
        {
            InitializeComponent();
            // ConfigurarUi wraps labels and panels created by the designer, so it must run after
            // InitializeComponent.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Each card bundles its panel with its title, value and delta labels so one call
            // repaints all of them together; these fields stay null until this runs.
            _vHoy      = new Tarjeta(pnlHoy, lblHoyTitulo, lblHoyValor, lblHoyDelta);
            _vMes      = new Tarjeta(pnlMes, lblMesTitulo, lblMesValor, lblMesDelta);
            _vTickets  = new Tarjeta(pnlTickets, lblTicketsTitulo, lblTicketsValor, lblTicketsDelta);
            _vProm     = new Tarjeta(pnlPromedio, lblPromedioTitulo, lblPromedioValor, lblPromedioDelta);
            _vMargen   = new Tarjeta(pnlMargen, lblMargenTitulo, lblMargenValor, lblMargenDelta);

            // Every card starts with a dash and the neutral color until the first query returns.
            foreach (Tarjeta t in Tarjetas())
                t.Pintar("—", ColorSemantico.Neutro, "—");

            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        /// <summary>
        /// Builds a new array on every call, in the order Hoy, Mes, Tickets, Promedio, Margen; used
        /// to paint all cards alike at startup and after a failed query.
        /// </summary>
        private Tarjeta[] Tarjetas() => new[] { _vHoy, _vMes, _vTickets, _vProm, _vMargen };

        /// <summary>
        /// The designer and Ocupado(false) both read this constant, so the idle button caption has
        /// a single source.
        /// </summary>
        private const string TextoActualizar = "Actualizar";
        // Los montos de estos indicadores van sin centavos; el ticket promedio es la excepción
        // y muestra precio, con dos decimales.
        private const string FormatoPesosEnteros = "$#,##0";

        /// <summary>
        /// Card wrappers built once in ConfigurarUi and repainted on every query.
        /// </summary>
        private Tarjeta _vHoy, _vMes, _vTickets, _vProm, _vMargen;
        /// <summary>
        /// True from Ocupado(true) until the finally block in Consultar clears it.
        /// </summary>
        private bool _consultando;

        // ---------------------------------------------------------------
        // Carga y acciones
        // ---------------------------------------------------------------
        private void FrmReporteDashboardKPIs_Load(object? sender, EventArgs e)
        {
            // Exceptions from the permission check or the store load are caught and reported, so
            // the Load handler returns normally.
            try
            {
                // Sin permiso sobre utilidades la tarjeta de margen no se muestra.
                pnlMargen.Visible = RoleGuard.HasPermission("FUNC_RPT_UTILIDAD");
                ReporteFiltros.CargarTiendas(cboTiendas);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteDashboardKPIs.Load", "No se pudo cargar la lista de tiendas del filtro.", ex);
            }
        }

        /// <summary>
        /// Only delegates; the re-entry guard and error handling live in Consultar.
        /// </summary>
        private void btnActualizar_Click(object? sender, EventArgs e) => Consultar();

        /// <summary>
        /// The awaited work and the painting sit inside try/catch, so their errors reach ErroresUi
        /// instead of escaping this async void method.
        /// </summary>
        private async void Consultar()
        {
            // A click while a query runs returns here; the button is also disabled, so this covers
            // clicks that were queued before it was.
            if (_consultando) return;

            // Permission is read again on each query, not only at Load, and the same value decides
            // whether Leer asks for costs.
            bool veUtilidad = RoleGuard.HasPermission("FUNC_RPT_UTILIDAD");
            pnlMargen.Visible = veUtilidad;

            // The store filter becomes a SQL fragment on v.IdTienda that is appended after every
            // WHERE clause of both queries; it is built here because Leer, on a worker thread,
            // must not read controls.
            string fT = ReporteFiltros.CandadoFranquicia("v.IdTienda", cboTiendas, null, null, false);

            // El día "de hoy" y el mes en curso se toman del horario del sistema, no del reloj
            // de esta PC.
            DateTime hoy = HorarioSistema.Ahora().Date;

            // Ocupado(true) sets _consultando before the await, so the guard above holds for the
            // whole query.
            Ocupado(true);
            Estado("Consultando los indicadores…");

            try
            {
                // Leer receives only plain values; after the await, execution resumes on the UI
                // thread, where Pintar may touch controls.
                Lectura lec = await Task.Run(() => Leer(veUtilidad, fT, hoy));
                // The form may have been closed while Leer ran; touching the controls of a
                // disposed form would throw.
                if (IsDisposed) return;
                Pintar(lec);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;

                // On failure every card shows a dash with a note, so numbers from an earlier query
                // do not stay on screen.
                foreach (Tarjeta t in Tarjetas())
                    t.Pintar("—", ColorSemantico.Neutro, "no se pudo consultar");

                grid.DataSource = null;
                // The returned folio is repeated in the status line; the date is passed along as
                // extra context.
                string folio = ErroresUi.Mostrar(this, "FrmReporteDashboardKPIs.Consultar",
                    "No se pudieron consultar los indicadores del negocio.", ex,
                    $"hoy {hoy:yyyy-MM-dd}");
                Estado("No se pudo consultar (folio " + folio + "). Revise la conexión y vuelva a presionar Actualizar.",
                    ColorSemantico.Neutro);
            }
            finally
            {
                // A disposed form's controls are left alone, but the flag is cleared in every
                // case.
                if (!IsDisposed) Ocupado(false);
                _consultando = false;
            }
        }

        // ---------------------------------------------------------------
        // Lectura
        // ---------------------------------------------------------------
        private static Lectura Leer(bool veUtilidad, string fT, DateTime hoy)
        {
            // A connection of its own for this call, disposed when the method ends; both commands
            // below share it.
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("Leer");

            // Costo capturado en el renglón de venta: del que sale la utilidad del mes. Sólo se
            // usa si el usuario ve utilidades y la columna existe en la base.
            bool tieneCosto = veUtilidad &&
                ReporteFiltros.ColExiste(cn, "DetalleVentas", "CostoUnitario");

            // inicioMes is the first day of the current month; diasCurso counts elapsed days
            // including today, so on day 10 it is 10.
            DateTime inicioMes = new(hoy.Year, hoy.Month, 1);
            int diasCurso = (hoy - inicioMes).Days + 1;

            // El "mes anterior" se recorta al mismo número de días en curso que va el mes:
            // contrastar unos días del mes contra el mes anterior entero no dice nada.
            DateTime inicioAnt = inicioMes.AddMonths(-1);
            // Example: on day 31 after a 28-day month, Min(31, 28) = 28, so finAnt is inicioAnt
            // plus 27 days, the previous month's last day; on day 10 it is inicioAnt plus 9.
            DateTime finAnt    = inicioAnt.AddDays(
                Math.Min(diasCurso, DateTime.DaysInMonth(inicioAnt.Year, inicioAnt.Month)) - 1);

            // La suma de costos sólo se arma si la base ya trae la columna; si no, va en cero.
            string mCosto = tieneCosto
                ? $@"(SELECT ISNULL(SUM(dv.Cantidad*ISNULL(dv.CostoUnitario,0)),0) FROM dbo.DetalleVentas dv JOIN dbo.Ventas v ON v.IdVenta=dv.IdVenta WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @ini AND @hoy{fT})"
                : "0";
            // Same cost subquery as mCosto but over the trimmed previous-month window, so both
            // margins cover matching days.
            string iCosto = tieneCosto
                ? $@"(SELECT ISNULL(SUM(dv.Cantidad*ISNULL(dv.CostoUnitario,0)),0) FROM dbo.DetalleVentas dv JOIN dbo.Ventas v ON v.IdVenta=dv.IdVenta WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @iniAnt AND @finAnt{fT})"
                : "0";

            // One row of seven scalar subqueries. Sales whose Cancelada is 1 are left out, while
            // null counts as not cancelled; dates are cast to date so the time of day is ignored,
            // and BETWEEN includes both ends.
            string sql = $@"
                    SELECT
                        (SELECT ISNULL(SUM(v.Total),0) FROM dbo.Ventas v WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date)=@hoy{fT}) AS VentasHoy,
                        (SELECT ISNULL(SUM(v.Total),0) FROM dbo.Ventas v WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @ini AND @hoy{fT}) AS VentasMes,
                        (SELECT COUNT(*) FROM dbo.Ventas v WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @ini AND @hoy{fT}) AS TicketsMes,
                        {mCosto} AS CostoMes,
                        (SELECT ISNULL(SUM(v.Total),0) FROM dbo.Ventas v WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @iniAnt AND @finAnt{fT}) AS VentasAnt,
                        (SELECT COUNT(*) FROM dbo.Ventas v WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @iniAnt AND @finAnt{fT}) AS TicketsAnt,
                        {iCosto} AS CostoAnt";

            // These zeros remain if the reader yields no row.
            decimal ventasHoy = 0m, ventasMes = 0m, ventasAnt = 0m, costoMes = 0m, costoAnt = 0m;
            int ticketsMes = 0, ticketsAnt = 0;

            using (var cmd = new SqlCommand(sql, cn))
            {
                // AddWithValue infers the parameter types from the DateTime values; all four are
                // midnight dates compared against the cast columns.
                cmd.Parameters.AddWithValue("@hoy", hoy);
                cmd.Parameters.AddWithValue("@ini", inicioMes);
                cmd.Parameters.AddWithValue("@iniAnt", inicioAnt);
                cmd.Parameters.AddWithValue("@finAnt", finAnt);

                using var dr = cmd.ExecuteReader();
                // A SELECT without FROM yields one row, so this reads it once.
                if (dr.Read())
                {
                    // CostoMes and CostoAnt come back as the literal 0 when tieneCosto is false,
                    // which Pintar never uses because it checks TieneCosto first.
                    ventasHoy  = Dec(dr["VentasHoy"]);
                    ventasMes  = Dec(dr["VentasMes"]);
                    ticketsMes = Int(dr["TicketsMes"]);
                    costoMes   = Dec(dr["CostoMes"]);
                    ventasAnt  = Dec(dr["VentasAnt"]);
                    ticketsAnt = Int(dr["TicketsAnt"]);
                    costoAnt   = Dec(dr["CostoAnt"]);
                }
            }

            // UsarVista is asked on the same open connection, and its answer picks one of the two
            // SQL shapes in TopProductosSql.
            string topSql = TopProductosSql(fT, PiezasVendidasSql.UsarVista(cn));

            var top = new DataTable();
            using (var cmdTop = new SqlCommand(topSql, cn))
            {
                // The top query covers only the current month, so @iniAnt and @finAnt are not
                // added.
                cmdTop.Parameters.AddWithValue("@hoy", hoy);
                cmdTop.Parameters.AddWithValue("@ini", inicioMes);
                // The adapter runs the command on the already open connection and fills the table
                // with its rows.
                new SqlDataAdapter(cmdTop).Fill(top);
            }

            // Everything goes back as a Lectura, so Pintar needs no database access.
            return new Lectura(hoy, inicioMes, diasCurso, tieneCosto, ventasHoy, ventasMes,
                ticketsMes, costoMes, ventasAnt, ticketsAnt, costoAnt, top);
        }

        private void Pintar(Lectura l)
        {
            decimal ventasHoy = l.VentasHoy, ventasMes = l.VentasMes, ventasAnt = l.VentasAnt;
            decimal costoMes = l.CostoMes, costoAnt = l.CostoAnt;
            int ticketsMes = l.TicketsMes, ticketsAnt = l.TicketsAnt;
            // With no tickets the average is zero instead of a division by zero; for example
            // 30,000 in sales over 1,200 tickets gives 25.00.
            decimal promedio = ticketsMes > 0 ? ventasMes / ticketsMes : 0m;
            decimal promAnt  = ticketsAnt > 0 ? ventasAnt / ticketsAnt : 0m;

            // Daily average over elapsed days including today, e.g. 30,000 over 10 days is 3,000;
            // with no sales it is null, so the today card gets no reference.
            decimal? promedioCurso = l.DiasCurso > 0 && ventasMes > 0 ? ventasMes / l.DiasCurso : null;

            // El día de hoy se compara contra el promedio diario del mes en curso.
            _vHoy.Pintar(ventasHoy.ToString(FormatoPesosEnteros),
                ColorSemantico.Comparar(ventasHoy, promedioCurso, 10m),
                ColorSemantico.Delta(ventasHoy, promedioCurso, "vs promedio diario"));
            // Here and on the two cards below, a previous-month value of zero becomes null, so the
            // comparison has no reference rather than comparing against zero.
            _vMes.Pintar(ventasMes.ToString(FormatoPesosEnteros),
                ColorSemantico.Comparar(ventasMes, ventasAnt > 0 ? ventasAnt : (decimal?)null, 10m),
                ColorSemantico.Delta(ventasMes, ventasAnt > 0 ? ventasAnt : (decimal?)null, "vs mes anterior"));
            _vTickets.Pintar(ticketsMes.ToString("n0"),
                ColorSemantico.Comparar(ticketsMes, ticketsAnt > 0 ? ticketsAnt : (decimal?)null, 10m),
                ColorSemantico.Delta(ticketsMes, ticketsAnt > 0 ? ticketsAnt : (decimal?)null, "vs mes anterior"));
            _vProm.Pintar(promedio.ToString("$#,##0.00"),
                ColorSemantico.Comparar(promedio, promAnt > 0 ? promAnt : (decimal?)null, 10m),
                ColorSemantico.Delta(promedio, promAnt > 0 ? promAnt : (decimal?)null, "vs mes anterior"));

            // Without captured costs the margin card shows a dash rather than a misleading margin.
            if (!l.TieneCosto)
            {
                _vMargen.Pintar("—", ColorSemantico.Neutro, "sin costo capturado");
            }
            else
            {
                // La ganancia del mes: lo vendido con IVA menos el costo de eso mismo, con la base
                // de margen configurada para reportes. El mes anterior se saca igual, para poder
                // compararlo; la otra base se muestra en la ayuda emergente.
                IxriZo.Core.Compras.BaseMargen usado = IxriZo.Articulos.MetodoUtilidadConfig.ParaReporte(IxriZo.Core.Compras.BaseMargen.SobreVenta);
                // ParaReporte receives BaseMargen.SobreVenta as its argument; otro is the other
                // base, used only for the tooltip figure.
                IxriZo.Core.Compras.BaseMargen otro = IxriZo.Core.Compras.MargenBase.Otra(usado);
                // The title follows the chosen base: SobreVenta shows "Margen", any other base
                // shows "Utilidad".
                _vMargen.Titulo.Text = usado == IxriZo.Core.Compras.BaseMargen.SobreVenta
                    ? "Margen del mes (con IVA)" : "Utilidad del mes (con IVA)";

                decimal? margen = IxriZo.Core.Compras.MargenBase.DeVenta(ventasMes, costoMes, usado);
                // A null margin is shown as 0.0; rounding to one decimal comes before coloring and
                // comparing, so color and delta use the displayed figure.
                decimal margenPct = Math.Round(margen ?? 0m, 1);

                decimal? margenAnt = IxriZo.Core.Compras.MargenBase.DeVenta(ventasAnt, costoAnt, usado);
                // Stays null when DeVenta gives no previous margin.
                decimal? margenAntPct = margenAnt.HasValue ? Math.Round(margenAnt.Value, 1) : null;

                decimal? margenOtro = IxriZo.Core.Compras.MargenBase.DeVenta(ventasMes, costoMes, otro);
                _vMargen.Valor.ToolTip = IxriZo.Core.Compras.MargenBase.NombreLargo(usado)
                    + ", contra la venta con IVA."
                    + (margenOtro.HasValue
                        ? $"\n{IxriZo.Core.Compras.MargenBase.NombreLargo(otro)}: {Math.Round(margenOtro.Value, 1):n1} %."
                        : "");

                // On decimal?, a null margenAntPct makes the comparison false, so both a missing
                // and a non-positive previous margin leave no reference.
                decimal? margenAntRef = margenAntPct > 0 ? margenAntPct : null;
                // A negative margin is always Malo, whatever the comparison would give.
                var colorMargen = margenPct < 0 ? ColorSemantico.Malo
                    : ColorSemantico.Comparar(margenPct, margenAntRef, 10m);
                _vMargen.Pintar(margenPct.ToString("n1") + " %", colorMargen,
                    ColorSemantico.Delta(margenPct, margenAntRef, "vs mes anterior"));
            }

            // PopulateColumns rebuilds the columns from the new table's schema, so PresentarTop
            // must run after it to find the named columns.
            grid.DataSource = l.Top;
            view.PopulateColumns();
            PresentarTop(view);

            string alcance = $"del {FormatoFechaDocumento.SoloFecha(l.InicioMes)} " +
                             $"al {FormatoFechaDocumento.SoloFecha(l.Hoy)}";
            // The empty message shows only when there are no tickets and no top rows; otherwise
            // the status names the date range and the comparison rule.
            Estado(ticketsMes == 0 && l.Top.Rows.Count == 0
                ? "No hay ventas en el mes en curso (" + alcance + ")."
                : "Ventas " + alcance + ", comparadas contra el mismo tramo de días del mes anterior. " +
                  "Presione Actualizar para volver a consultar.");
        }

        // ---------------------------------------------------------------
        // Presentación del Top 5
        // ---------------------------------------------------------------
        internal static void PresentarTop(DevExpress.XtraGrid.Views.Grid.GridView view)
        {
            // Columns are looked up by name and skipped when absent, so this works with either SQL
            // shape from TopProductosSql.
            var colUnidades = view.Columns["Unidades"];
            if (colUnidades != null)
            {
                colUnidades.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                colUnidades.DisplayFormat.FormatString = "n2";
            }
            var colImporte = view.Columns["Importe"];
            if (colImporte != null)
            {
                colImporte.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                colImporte.DisplayFormat.FormatString = "c2";
                // The sum appears in the footer because the designer turns ShowFooter on; it adds
                // only the rows returned, at most n.
                colImporte.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Importe", "{0:c2}");
            }

            IxriZo.Consultas.Estadisticas.TopArticulosEstadisticaSql.TitularPiezas(view);

            if (view.Columns["Producto"] != null) view.Columns["Producto"].Width = 320;
            view.BestFitColumns();
        }

        // ---------------------------------------------------------------
        // Top 5
        // ---------------------------------------------------------------
        internal static string TopProductosSql(string filtroTienda, bool conVistaPiezas, int n = 5)
        {
            // fT is appended verbatim after each WHERE, and n goes straight into TOP, 5 by
            // default.
            string fT = filtroTienda;

            // Habilitada receives the flag the caller read from the database and decides between
            // the pieces view and plain sale lines.
            if (PiezasVendidasSql.Habilitada(conVistaPiezas))
            {
                // Con la vista de piezas, unidades e importe salen de cada renglón de piezas y el
                // producto se toma del artículo de ese renglón.
                string apv = PiezasVendidasSql.Unir(true, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad", "pv");
                // ProductoExpr(true) is repeated in GROUP BY because SQL Server cannot group by
                // the Producto alias; HAVING keeps groups that pass TieneVentaSuelta, and ordering
                // by Importe descending lets TOP keep the largest.
                return $@"SELECT TOP {n} {ProductoExpr(true)} AS Producto,
                                          CAST(SUM({PiezasVendidasSql.DelRenglon("dv.Cantidad", "pv")}) AS decimal(18,2)) AS Unidades,
                                          {PiezasVendidasSql.ColumnasNuevas("pv")},
                                          CAST(SUM({PiezasVendidasSql.DelRenglon("dv.Total", "pv")}) AS decimal(18,2)) AS Importe
                                   FROM dbo.DetalleVentas dv JOIN dbo.Ventas v ON v.IdVenta=dv.IdVenta
                                        {apv}
                                        LEFT JOIN dbo.Articulos ar ON ar.IdArticulo=pv.IdArticulo
                                   WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @ini AND @hoy{fT}
                                   GROUP BY {ProductoExpr(true)}
                                   HAVING {PiezasVendidasSql.TieneVentaSuelta("pv")}
                                   ORDER BY Importe DESC";
            }

            // Lines whose article does not match the LEFT JOIN are grouped under their own
            // description, so they still count toward the ranking.
            return $@"SELECT TOP {n} ISNULL(ar.Nombre, dv.Descripcion) AS Producto,
                                          CAST(SUM(dv.Cantidad) AS decimal(18,2)) AS Unidades,
                                          CAST(SUM(dv.Total) AS decimal(18,2)) AS Importe
                                   FROM dbo.DetalleVentas dv JOIN dbo.Ventas v ON v.IdVenta=dv.IdVenta
                                        LEFT JOIN dbo.Articulos ar ON ar.IdArticulo=dv.IdArticulo
                                   WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @ini AND @hoy{fT}
                                   GROUP BY ISNULL(ar.Nombre, dv.Descripcion) ORDER BY Importe DESC";
        }

        // Sin nombre de artículo, el renglón fuera de combo usa su descripción; el que va en
        // combo usa la clave del artículo y, si tampoco la hay, "(sin nombre)".
        internal static string ProductoExpr(bool conVista) =>
            conVista
                ? "ISNULL(ar.Nombre, CASE WHEN pv.EnCombo = 0 THEN dv.Descripcion " +
                  "ELSE ISNULL(NULLIF(ar.Clave, N''), N'(sin nombre)') END)"
                : "ISNULL(ar.Nombre, dv.Descripcion)";

        // ---------------------------------------------------------------
        // Ayudas
        // ---------------------------------------------------------------
        private static decimal Dec(object o) => o == DBNull.Value ? 0m : Convert.ToDecimal(o);
        /// <summary>
        /// Both helpers map DBNull to zero and convert anything else, so a NULL column reads as 0.
        /// </summary>
        private static int Int(object o) => o == DBNull.Value ? 0 : Convert.ToInt32(o);

        /// <summary>
        /// The one place that flips the busy state: the flag, the button's enabled state and
        /// caption, and the wait cursor.
        /// </summary>
        private void Ocupado(bool ocupado)
        {
            _consultando = ocupado;
            btnActualizar.Enabled = !ocupado;
            btnActualizar.Text = ocupado ? "Consultando…" : TextoActualizar;
            UseWaitCursor = ocupado;
        }

        /// <summary>
        /// With no tone the custom colors are switched off, so a plain message drops any color left
        /// by an earlier error.
        /// </summary>
        private void Estado(string texto, Color? tono = null)
        {
            lblEstado.Text = texto;
            if (tono.HasValue)
            {
                // Suave returns a background and text color pair derived from the tone.
                var (fondo, letra) = ColorSemantico.Suave(tono.Value);
                lblEstado.Appearance.BackColor = fondo;
                lblEstado.Appearance.ForeColor = letra;
                lblEstado.Appearance.Options.UseBackColor = true;
                lblEstado.Appearance.Options.UseForeColor = true;
            }
            else
            {
                lblEstado.Appearance.Options.UseBackColor = false;
                lblEstado.Appearance.Options.UseForeColor = false;
            }
        }

        /// <summary>
        /// Holds references to one card's four controls; the form owns and disposes the controls
        /// themselves.
        /// </summary>
        private sealed class Tarjeta
        {
            public Tarjeta(PanelControl panel, LabelControl titulo, LabelControl valor, LabelControl delta)
            {
                Panel = panel;
                Titulo = titulo;
                Valor = valor;
                Delta = delta;
            }

            public PanelControl Panel { get; }
            public LabelControl Titulo { get; }
            public LabelControl Valor { get; }
            public LabelControl Delta { get; }

            /// <summary>
            /// Sets value text, delta text and panel color; the title is left alone, so the margin
            /// title set in Pintar persists.
            /// </summary>
            public void Pintar(string valor, Color color, string delta)
            {
                Valor.Text = valor;
                Delta.Text = delta;
                Panel.Appearance.BackColor = color;
                Panel.Appearance.Options.UseBackColor = true;
            }
        }

        /// <summary>
        /// Immutable result of Leer carried from the worker thread to Pintar; Top holds the grid
        /// rows.
        /// </summary>
        private sealed record Lectura(DateTime Hoy, DateTime InicioMes, int DiasCurso, bool TieneCosto,
            decimal VentasHoy, decimal VentasMes, int TicketsMes, decimal CostoMes,
            decimal VentasAnt, int TicketsAnt, decimal CostoAnt, DataTable Top);

        /// <summary>
        /// Disposes the designer container, then the base form, which disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        // ---------------------------------------------------------------
        // Diseño
        // ---------------------------------------------------------------
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.FlowLayoutPanel flpFiltros;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaTiendas;
        private DevExpress.XtraEditors.LabelControl lblTiendas;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboTiendas;
        private DevExpress.XtraEditors.SimpleButton btnActualizar;
        private System.Windows.Forms.FlowLayoutPanel flpTarjetas;
        private DevExpress.XtraEditors.PanelControl pnlHoy;
        private DevExpress.XtraEditors.LabelControl lblHoyDelta;
        private DevExpress.XtraEditors.LabelControl lblHoyValor;
        private DevExpress.XtraEditors.LabelControl lblHoyTitulo;
        private DevExpress.XtraEditors.PanelControl pnlMes;
        private DevExpress.XtraEditors.LabelControl lblMesDelta;
        private DevExpress.XtraEditors.LabelControl lblMesValor;
        private DevExpress.XtraEditors.LabelControl lblMesTitulo;
        private DevExpress.XtraEditors.PanelControl pnlTickets;
        private DevExpress.XtraEditors.LabelControl lblTicketsDelta;
        private DevExpress.XtraEditors.LabelControl lblTicketsValor;
        private DevExpress.XtraEditors.LabelControl lblTicketsTitulo;
        private DevExpress.XtraEditors.PanelControl pnlPromedio;
        private DevExpress.XtraEditors.LabelControl lblPromedioDelta;
        private DevExpress.XtraEditors.LabelControl lblPromedioValor;
        private DevExpress.XtraEditors.LabelControl lblPromedioTitulo;
        private DevExpress.XtraEditors.PanelControl pnlMargen;
        private DevExpress.XtraEditors.LabelControl lblMargenDelta;
        private DevExpress.XtraEditors.LabelControl lblMargenValor;
        private DevExpress.XtraEditors.LabelControl lblMargenTitulo;
        private DevExpress.XtraEditors.LabelControl lblTop;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
        private DevExpress.XtraEditors.LabelControl lblEstado;

        /// <summary>
        /// Docked children are added in reverse visual order because WinForms docks the last-added
        /// control first; in each card the title, added last, ends up on top, and the form's Fill
        /// grid, added first, takes the space left over.
        /// </summary>
        private void InitializeComponent()
        {
            this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaTiendas = new System.Windows.Forms.TableLayoutPanel();
            this.lblTiendas = new DevExpress.XtraEditors.LabelControl();
            this.cboTiendas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            this.btnActualizar = new DevExpress.XtraEditors.SimpleButton();
            this.flpTarjetas = new System.Windows.Forms.FlowLayoutPanel();
            this.pnlHoy = new DevExpress.XtraEditors.PanelControl();
            this.lblHoyDelta = new DevExpress.XtraEditors.LabelControl();
            this.lblHoyValor = new DevExpress.XtraEditors.LabelControl();
            this.lblHoyTitulo = new DevExpress.XtraEditors.LabelControl();
            this.pnlMes = new DevExpress.XtraEditors.PanelControl();
            this.lblMesDelta = new DevExpress.XtraEditors.LabelControl();
            this.lblMesValor = new DevExpress.XtraEditors.LabelControl();
            this.lblMesTitulo = new DevExpress.XtraEditors.LabelControl();
            this.pnlTickets = new DevExpress.XtraEditors.PanelControl();
            this.lblTicketsDelta = new DevExpress.XtraEditors.LabelControl();
            this.lblTicketsValor = new DevExpress.XtraEditors.LabelControl();
            this.lblTicketsTitulo = new DevExpress.XtraEditors.LabelControl();
            this.pnlPromedio = new DevExpress.XtraEditors.PanelControl();
            this.lblPromedioDelta = new DevExpress.XtraEditors.LabelControl();
            this.lblPromedioValor = new DevExpress.XtraEditors.LabelControl();
            this.lblPromedioTitulo = new DevExpress.XtraEditors.LabelControl();
            this.pnlMargen = new DevExpress.XtraEditors.PanelControl();
            this.lblMargenDelta = new DevExpress.XtraEditors.LabelControl();
            this.lblMargenValor = new DevExpress.XtraEditors.LabelControl();
            this.lblMargenTitulo = new DevExpress.XtraEditors.LabelControl();
            this.lblTop = new DevExpress.XtraEditors.LabelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lblEstado = new DevExpress.XtraEditors.LabelControl();
            this.flpFiltros.SuspendLayout();
            this.tlpCeldaTiendas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboTiendas.Properties)).BeginInit();
            this.flpTarjetas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlHoy)).BeginInit();
            this.pnlHoy.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlMes)).BeginInit();
            this.pnlMes.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTickets)).BeginInit();
            this.pnlTickets.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlPromedio)).BeginInit();
            this.pnlPromedio.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlMargen)).BeginInit();
            this.pnlMargen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            this.SuspendLayout();
            //
            // flpFiltros
            //
            this.flpFiltros.AutoSize = true;
            this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpFiltros.Controls.Add(this.tlpCeldaTiendas);
            this.flpFiltros.Controls.Add(this.btnActualizar);
            this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpFiltros.Name = "flpFiltros";
            this.flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.flpFiltros.TabIndex = 0;
            //
            // tlpCeldaTiendas
            //
            this.tlpCeldaTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaTiendas.AutoSize = true;
            this.tlpCeldaTiendas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaTiendas.ColumnCount = 2;
            this.tlpCeldaTiendas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTiendas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTiendas.Controls.Add(this.lblTiendas, 0, 0);
            this.tlpCeldaTiendas.Controls.Add(this.cboTiendas, 1, 0);
            this.tlpCeldaTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaTiendas.Name = "tlpCeldaTiendas";
            this.tlpCeldaTiendas.RowCount = 1;
            this.tlpCeldaTiendas.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaTiendas.TabIndex = 0;
            //
            // lblTiendas
            //
            this.lblTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblTiendas.Name = "lblTiendas";
            this.lblTiendas.TabIndex = 0;
            this.lblTiendas.Text = "Tiendas:";
            //
            // cboTiendas
            //
            this.cboTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cboTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.cboTiendas.Name = "cboTiendas";
            this.cboTiendas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboTiendas.Size = new System.Drawing.Size(300, 20);
            this.cboTiendas.TabIndex = 1;
            //
            // btnActualizar
            //
            this.btnActualizar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnActualizar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnActualizar.Name = "btnActualizar";
            this.btnActualizar.Size = new System.Drawing.Size(110, 28);
            this.btnActualizar.TabIndex = 1;
            this.btnActualizar.Text = TextoActualizar;
            this.btnActualizar.Click += new System.EventHandler(this.btnActualizar_Click);
            //
            // flpTarjetas
            //
            this.flpTarjetas.AutoSize = true;
            this.flpTarjetas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpTarjetas.Controls.Add(this.pnlHoy);
            this.flpTarjetas.Controls.Add(this.pnlMes);
            this.flpTarjetas.Controls.Add(this.pnlTickets);
            this.flpTarjetas.Controls.Add(this.pnlPromedio);
            this.flpTarjetas.Controls.Add(this.pnlMargen);
            this.flpTarjetas.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpTarjetas.Name = "flpTarjetas";
            this.flpTarjetas.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.flpTarjetas.TabIndex = 1;
            //
            // pnlHoy
            //
            this.pnlHoy.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlHoy.Controls.Add(this.lblHoyDelta);
            this.pnlHoy.Controls.Add(this.lblHoyValor);
            this.pnlHoy.Controls.Add(this.lblHoyTitulo);
            this.pnlHoy.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            this.pnlHoy.LookAndFeel.UseDefaultLookAndFeel = false;
            this.pnlHoy.Margin = new System.Windows.Forms.Padding(6);
            this.pnlHoy.Name = "pnlHoy";
            this.pnlHoy.Padding = new System.Windows.Forms.Padding(12, 8, 8, 6);
            this.pnlHoy.Size = new System.Drawing.Size(200, 112);
            this.pnlHoy.TabIndex = 0;
            //
            // lblHoyTitulo
            //
            this.lblHoyTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblHoyTitulo.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblHoyTitulo.Appearance.Options.UseFont = true;
            this.lblHoyTitulo.Appearance.Options.UseForeColor = true;
            this.lblHoyTitulo.Appearance.Options.UseTextOptions = true;
            this.lblHoyTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblHoyTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblHoyTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblHoyTitulo.Name = "lblHoyTitulo";
            this.lblHoyTitulo.TabIndex = 0;
            this.lblHoyTitulo.Text = "Ventas de hoy (con IVA)";
            //
            // lblHoyValor
            //
            this.lblHoyValor.Appearance.FontSizeDelta = 7;
            this.lblHoyValor.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblHoyValor.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblHoyValor.Appearance.Options.UseFont = true;
            this.lblHoyValor.Appearance.Options.UseForeColor = true;
            this.lblHoyValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblHoyValor.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblHoyValor.Name = "lblHoyValor";
            this.lblHoyValor.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this.lblHoyValor.TabIndex = 1;
            this.lblHoyValor.Text = "—";
            //
            // lblHoyDelta
            //
            this.lblHoyDelta.Appearance.FontSizeDelta = -1;
            this.lblHoyDelta.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblHoyDelta.Appearance.Options.UseFont = true;
            this.lblHoyDelta.Appearance.Options.UseForeColor = true;
            this.lblHoyDelta.Appearance.Options.UseTextOptions = true;
            this.lblHoyDelta.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblHoyDelta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblHoyDelta.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblHoyDelta.Name = "lblHoyDelta";
            this.lblHoyDelta.Text = "—";
            this.lblHoyDelta.TabIndex = 2;
            //
            // pnlMes
            //
            this.pnlMes.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlMes.Controls.Add(this.lblMesDelta);
            this.pnlMes.Controls.Add(this.lblMesValor);
            this.pnlMes.Controls.Add(this.lblMesTitulo);
            this.pnlMes.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            this.pnlMes.LookAndFeel.UseDefaultLookAndFeel = false;
            this.pnlMes.Margin = new System.Windows.Forms.Padding(6);
            this.pnlMes.Name = "pnlMes";
            this.pnlMes.Padding = new System.Windows.Forms.Padding(12, 8, 8, 6);
            this.pnlMes.Size = new System.Drawing.Size(200, 112);
            this.pnlMes.TabIndex = 1;
            //
            // lblMesTitulo
            //
            this.lblMesTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblMesTitulo.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblMesTitulo.Appearance.Options.UseFont = true;
            this.lblMesTitulo.Appearance.Options.UseForeColor = true;
            this.lblMesTitulo.Appearance.Options.UseTextOptions = true;
            this.lblMesTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblMesTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblMesTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblMesTitulo.Name = "lblMesTitulo";
            this.lblMesTitulo.TabIndex = 0;
            this.lblMesTitulo.Text = "Ventas del mes (con IVA)";
            //
            // lblMesValor
            //
            this.lblMesValor.Appearance.FontSizeDelta = 7;
            this.lblMesValor.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblMesValor.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblMesValor.Appearance.Options.UseFont = true;
            this.lblMesValor.Appearance.Options.UseForeColor = true;
            this.lblMesValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblMesValor.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblMesValor.Name = "lblMesValor";
            this.lblMesValor.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this.lblMesValor.TabIndex = 1;
            this.lblMesValor.Text = "—";
            //
            // lblMesDelta
            //
            this.lblMesDelta.Appearance.FontSizeDelta = -1;
            this.lblMesDelta.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblMesDelta.Appearance.Options.UseFont = true;
            this.lblMesDelta.Appearance.Options.UseForeColor = true;
            this.lblMesDelta.Appearance.Options.UseTextOptions = true;
            this.lblMesDelta.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblMesDelta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblMesDelta.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblMesDelta.Name = "lblMesDelta";
            this.lblMesDelta.Text = "—";
            this.lblMesDelta.TabIndex = 2;
            //
            // pnlTickets
            //
            this.pnlTickets.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlTickets.Controls.Add(this.lblTicketsDelta);
            this.pnlTickets.Controls.Add(this.lblTicketsValor);
            this.pnlTickets.Controls.Add(this.lblTicketsTitulo);
            this.pnlTickets.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            this.pnlTickets.LookAndFeel.UseDefaultLookAndFeel = false;
            this.pnlTickets.Margin = new System.Windows.Forms.Padding(6);
            this.pnlTickets.Name = "pnlTickets";
            this.pnlTickets.Padding = new System.Windows.Forms.Padding(12, 8, 8, 6);
            this.pnlTickets.Size = new System.Drawing.Size(200, 112);
            this.pnlTickets.TabIndex = 2;
            //
            // lblTicketsTitulo
            //
            this.lblTicketsTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblTicketsTitulo.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblTicketsTitulo.Appearance.Options.UseFont = true;
            this.lblTicketsTitulo.Appearance.Options.UseForeColor = true;
            this.lblTicketsTitulo.Appearance.Options.UseTextOptions = true;
            this.lblTicketsTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblTicketsTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTicketsTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTicketsTitulo.Name = "lblTicketsTitulo";
            this.lblTicketsTitulo.TabIndex = 0;
            this.lblTicketsTitulo.Text = "Tickets del mes";
            //
            // lblTicketsValor
            //
            this.lblTicketsValor.Appearance.FontSizeDelta = 7;
            this.lblTicketsValor.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblTicketsValor.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblTicketsValor.Appearance.Options.UseFont = true;
            this.lblTicketsValor.Appearance.Options.UseForeColor = true;
            this.lblTicketsValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTicketsValor.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTicketsValor.Name = "lblTicketsValor";
            this.lblTicketsValor.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this.lblTicketsValor.TabIndex = 1;
            this.lblTicketsValor.Text = "—";
            //
            // lblTicketsDelta
            //
            this.lblTicketsDelta.Appearance.FontSizeDelta = -1;
            this.lblTicketsDelta.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblTicketsDelta.Appearance.Options.UseFont = true;
            this.lblTicketsDelta.Appearance.Options.UseForeColor = true;
            this.lblTicketsDelta.Appearance.Options.UseTextOptions = true;
            this.lblTicketsDelta.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblTicketsDelta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTicketsDelta.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTicketsDelta.Name = "lblTicketsDelta";
            this.lblTicketsDelta.Text = "—";
            this.lblTicketsDelta.TabIndex = 2;
            //
            // pnlPromedio
            //
            this.pnlPromedio.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlPromedio.Controls.Add(this.lblPromedioDelta);
            this.pnlPromedio.Controls.Add(this.lblPromedioValor);
            this.pnlPromedio.Controls.Add(this.lblPromedioTitulo);
            this.pnlPromedio.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            this.pnlPromedio.LookAndFeel.UseDefaultLookAndFeel = false;
            this.pnlPromedio.Margin = new System.Windows.Forms.Padding(6);
            this.pnlPromedio.Name = "pnlPromedio";
            this.pnlPromedio.Padding = new System.Windows.Forms.Padding(12, 8, 8, 6);
            this.pnlPromedio.Size = new System.Drawing.Size(200, 112);
            this.pnlPromedio.TabIndex = 3;
            //
            // lblPromedioTitulo
            //
            this.lblPromedioTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblPromedioTitulo.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblPromedioTitulo.Appearance.Options.UseFont = true;
            this.lblPromedioTitulo.Appearance.Options.UseForeColor = true;
            this.lblPromedioTitulo.Appearance.Options.UseTextOptions = true;
            this.lblPromedioTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblPromedioTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblPromedioTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblPromedioTitulo.Name = "lblPromedioTitulo";
            this.lblPromedioTitulo.TabIndex = 0;
            this.lblPromedioTitulo.Text = "Ticket promedio (con IVA)";
            //
            // lblPromedioValor
            //
            this.lblPromedioValor.Appearance.FontSizeDelta = 7;
            this.lblPromedioValor.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblPromedioValor.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblPromedioValor.Appearance.Options.UseFont = true;
            this.lblPromedioValor.Appearance.Options.UseForeColor = true;
            this.lblPromedioValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblPromedioValor.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblPromedioValor.Name = "lblPromedioValor";
            this.lblPromedioValor.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this.lblPromedioValor.TabIndex = 1;
            this.lblPromedioValor.Text = "—";
            //
            // lblPromedioDelta
            //
            this.lblPromedioDelta.Appearance.FontSizeDelta = -1;
            this.lblPromedioDelta.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblPromedioDelta.Appearance.Options.UseFont = true;
            this.lblPromedioDelta.Appearance.Options.UseForeColor = true;
            this.lblPromedioDelta.Appearance.Options.UseTextOptions = true;
            this.lblPromedioDelta.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblPromedioDelta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblPromedioDelta.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblPromedioDelta.Name = "lblPromedioDelta";
            this.lblPromedioDelta.Text = "—";
            this.lblPromedioDelta.TabIndex = 2;
            //
            // pnlMargen
            //
            this.pnlMargen.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.pnlMargen.Controls.Add(this.lblMargenDelta);
            this.pnlMargen.Controls.Add(this.lblMargenValor);
            this.pnlMargen.Controls.Add(this.lblMargenTitulo);
            this.pnlMargen.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
            this.pnlMargen.LookAndFeel.UseDefaultLookAndFeel = false;
            this.pnlMargen.Margin = new System.Windows.Forms.Padding(6);
            this.pnlMargen.Name = "pnlMargen";
            this.pnlMargen.Padding = new System.Windows.Forms.Padding(12, 8, 8, 6);
            this.pnlMargen.Size = new System.Drawing.Size(200, 112);
            this.pnlMargen.TabIndex = 4;
            //
            // lblMargenTitulo
            //
            this.lblMargenTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblMargenTitulo.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblMargenTitulo.Appearance.Options.UseFont = true;
            this.lblMargenTitulo.Appearance.Options.UseForeColor = true;
            this.lblMargenTitulo.Appearance.Options.UseTextOptions = true;
            this.lblMargenTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblMargenTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblMargenTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblMargenTitulo.Name = "lblMargenTitulo";
            this.lblMargenTitulo.TabIndex = 0;
            this.lblMargenTitulo.Text = "Margen del mes (con IVA)";
            //
            // lblMargenValor
            //
            this.lblMargenValor.Appearance.FontSizeDelta = 7;
            this.lblMargenValor.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblMargenValor.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblMargenValor.Appearance.Options.UseFont = true;
            this.lblMargenValor.Appearance.Options.UseForeColor = true;
            this.lblMargenValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblMargenValor.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblMargenValor.Name = "lblMargenValor";
            this.lblMargenValor.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this.lblMargenValor.TabIndex = 1;
            this.lblMargenValor.Text = "—";
            //
            // lblMargenDelta
            //
            this.lblMargenDelta.Appearance.FontSizeDelta = -1;
            this.lblMargenDelta.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblMargenDelta.Appearance.Options.UseFont = true;
            this.lblMargenDelta.Appearance.Options.UseForeColor = true;
            this.lblMargenDelta.Appearance.Options.UseTextOptions = true;
            this.lblMargenDelta.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblMargenDelta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblMargenDelta.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblMargenDelta.Name = "lblMargenDelta";
            this.lblMargenDelta.Text = "—";
            this.lblMargenDelta.TabIndex = 2;
            //
            // lblTop
            //
            this.lblTop.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblTop.Appearance.Options.UseFont = true;
            this.lblTop.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTop.Name = "lblTop";
            this.lblTop.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblTop.TabIndex = 2;
            this.lblTop.Text = "Top 5 productos del mes (por importe)";
            //
            // grid
            //
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.TabIndex = 3;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.view});
            //
            // view
            //
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsBehavior.Editable = false;
            this.view.OptionsView.ShowFooter = true;
            this.view.OptionsView.ShowGroupPanel = false;
            //
            // lblEstado
            //
            this.lblEstado.Appearance.Options.UseTextOptions = true;
            this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblEstado.TabIndex = 4;
            this.lblEstado.Text = "Presione Actualizar para ver los indicadores del día y del mes.";
            //
            // FrmReporteDashboardKPIs
            //
            this.ClientSize = new System.Drawing.Size(900, 600);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblTop);
            this.Controls.Add(this.flpTarjetas);
            this.Controls.Add(this.flpFiltros);
            this.Controls.Add(this.lblEstado);
            this.Name = "FrmReporteDashboardKPIs";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Indicadores del negocio (clásico)";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.FrmReporteDashboardKPIs_Load);
            this.flpFiltros.ResumeLayout(false);
            this.flpFiltros.PerformLayout();
            this.tlpCeldaTiendas.ResumeLayout(false);
            this.tlpCeldaTiendas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboTiendas.Properties)).EndInit();
            this.flpTarjetas.ResumeLayout(false);
            this.flpTarjetas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlHoy)).EndInit();
            this.pnlHoy.ResumeLayout(false);
            this.pnlHoy.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlMes)).EndInit();
            this.pnlMes.ResumeLayout(false);
            this.pnlMes.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTickets)).EndInit();
            this.pnlTickets.ResumeLayout(false);
            this.pnlTickets.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlPromedio)).EndInit();
            this.pnlPromedio.ResumeLayout(false);
            this.pnlPromedio.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pnlMargen)).EndInit();
            this.pnlMargen.ResumeLayout(false);
            this.pnlMargen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
