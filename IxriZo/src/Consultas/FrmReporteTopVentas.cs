/*
 * Builds a ranking of products or customers for a date range and shows it in a grid. The
 * constructor sets a default period and mounts the catalog filter bar, and Load fills the filter
 * lists, then sets _listo. Consultar reads every control on the UI thread into a FiltrosConsulta
 * snapshot and runs Leer on a worker thread. Leer builds the SQL, using TopProductosSql for
 * products, fills a table and prepends a rank column. Pintar then formats the grid and summary.
 * _consultando blocks overlapping queries, and the mode check after the await discards results
 * that no longer match the visible mode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using static IxriZo.Reportes.GridViewHelper;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Top de Ventas: ranking de productos o clientes por periodo, con filtros
    /// de tienda, caja, cajero, vendedor, categoria, familia, subfamilia,
    /// proveedor, tipo de articulo y tipo de cliente.
    /// </summary>
    public sealed partial class FrmReporteTopVentas : XtraForm
    {
        /// <summary>
        /// These constants are used by the designer for the window title, the button caption and
        /// the first summary text, and the code reuses them to restore the button and summary after
        /// a query or a mode change.
        /// </summary>
        private const string Titulo = "Top de Ventas";
        private const string TextoConsultar = "Consultar";
        private const string TextoInstruccion = "Elija el periodo y los filtros, y presione Consultar.";

        /// <summary>
        /// Assigned in ConfigurarUi, right after InitializeComponent; SincronizarFiltroTipo checks
        /// it for null in case it runs before then.
        /// </summary>
        private FiltroCatalogoBar _barCatalogo;
        /// <summary>
        /// True from just before the background query until the finally block; Consultar returns at
        /// once while it is set, so a second click cannot start an overlapping query.
        /// </summary>
        private bool _consultando;
        /// <summary>
        /// Set at the end of Load, even when loading the lists failed; until then
        /// rgModo_SelectedIndexChanged ignores mode changes.
        /// </summary>
        private bool _listo;

        public FrmReporteTopVentas()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because it writes to the editors and the button
            // that InitializeComponent creates.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Periodo por omision: mes en curso, en hora del sistema.
            var hoy = HorarioSistema.Ahora().Date;
            // Desde becomes day 1 of the current month and Hasta is today; on the 17th, for
            // example, the period covers the 1st through the 17th.
            dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
            dtHasta.EditValue = hoy;

            TemaTouch.AccionPrincipal(btnConsultar);
            UiReflujo.ScrollCuandoNoCabe(this, 180);

            // Barra de filtros de catalogo (proveedor, tipo de articulo, cliente).
            _barCatalogo = FiltroCatalogoBar.Montar(this);
            // Controls at the back of the z-order dock first, so the filter panel claims the top
            // edge ahead of other top-docked controls.
            flpFiltros.SendToBack();
        }

        private void FrmReporteTopVentas_Load(object sender, EventArgs e)
        {
            // Si falla la carga de las listas se avisa y el formulario sigue abierto.
            try
            {
                ReporteFiltros.CargarTiendas(cboTiendas);
                // Starts with no stores selected; cboTiendas_EditValueChanged lists the cash
                // registers again once stores are chosen.
                ReporteFiltros.CargarCajas(cboCajas, Array.Empty<int>());
                ReporteFiltros.CargarCajeros(cboCajeros);
                ReporteFiltros.CargarVendedores(cboVendedores);
                ReporteFiltros.CargarCategorias(cboCategorias);
                ReporteFiltros.CargarFamilias(cboFamilias);
                ReporteFiltros.CargarSubfamilias(cboSubfamilias, Array.Empty<int>());
                TipoClienteReporte.CargarCombo(cboTipo);
                // The whole customer-type cell, including the grouping check box, is hidden when
                // TipoClienteReporte reports it is not available.
                tlpCeldaTipo.Visible = TipoClienteReporte.Disponible;
                _barCatalogo.CargarCatalogos();
                _barCatalogo.MostrarFiltros(false, false, false, true, true, true, false);
            }
            catch (Exception ex)
            {
                // The error is shown and the form stays open with whatever lists did load; the
                // next block still runs.
                ErroresUi.Mostrar(this, "FrmReporteTopVentas.Load",
                    "No se pudieron cargar las listas de los filtros (tiendas, cajas, cajeros, vendedores, categorías, familias, proveedores y tipos de cliente).", ex);
            }

            // This is a separate try, so the criteria combo and the enabled states get prepared
            // even when loading the lists failed.
            try
            {
                SincronizarFiltroTipo();
                LlenarCriterios();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteTopVentas.Criterios",
                    "No se pudieron preparar los criterios del reporte (importe, utilidad, unidades).", ex);
            }

            // Mode changes are honored from here on, whether or not the loads above succeeded.
            _listo = true;
        }

        /// <summary>
        /// Runs on every change to the store selection, so the registers offered always follow the
        /// stores currently checked.
        /// </summary>
        private void cboTiendas_EditValueChanged(object sender, EventArgs e)
        {
            // Las cajas se vuelven a listar segun las tiendas elegidas.
            ReporteFiltros.CargarCajas(cboCajas, ReporteFiltros.Seleccionados(cboTiendas));
        }

        private void cboFamilias_EditValueChanged(object sender, EventArgs e)
        {
            // Las subfamilias se vuelven a listar segun las familias elegidas.
            ReporteFiltros.CargarSubfamilias(cboSubfamilias, ReporteFiltros.Seleccionados(cboFamilias));
        }

        private void chkAgrupar_CheckedChanged(object sender, EventArgs e)
        {
            // Applies or removes grouping on the grid as it is now, without running the query
            // again.
            TipoClienteReporte.PrepararGrid(view, chkAgrupar.Checked, "Tipo de cliente");
        }

        /// <summary>
        /// Consultar is async void, so the click returns at once and the query runs in the
        /// background.
        /// </summary>
        private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

        /// <summary>
        /// Cambiar entre productos y clientes vuelve a llenar los criterios,
        /// ajusta los filtros que aplican y limpia el listado anterior, sin
        /// volver a consultar.
        /// </summary>
        private void rgModo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores changes made before Load finishes, when the lists and _barCatalogo may not
            // be ready.
            if (!_listo) return;
            LlenarCriterios();
            SincronizarFiltroTipo();
            // The old rows belong to the other mode's columns and criterion, so they are cleared
            // rather than left on screen.
            grid.DataSource = null;
            lblResumen.Text = TextoInstruccion;
        }

        private void SincronizarFiltroTipo()
        {
            // Customer mode enables the customer-type filter and grouping; product mode enables
            // the article filters instead.
            bool clientes = Modo() == "cli";
            cboTipo.Enabled = clientes;
            chkAgrupar.Enabled = clientes;
            // Los filtros de articulo no aplican en el ranking de clientes.
            bool productos = !clientes;
            // Disabling a control does not clear its selection; the customer query in Leer simply
            // leaves out the category, family and subfamily fragments.
            cboCategorias.Enabled = cboFamilias.Enabled = cboSubfamilias.Enabled = productos;
            if (_barCatalogo != null)
            {
                _barCatalogo.Proveedores.Enabled = productos;
                _barCatalogo.TiposArticulo.Enabled = productos;
            }
        }

        private void LlenarCriterios()
        {
            // The list depends on the mode and permission: products with FUNC_RPT_UTILIDAD get
            // Importe, Utilidad and Unidades; without it, Importe and Unidades; customers get
            // Monto and Frecuencia.
            bool productos = Modo() == "prod";
            bool verUtilidad = RoleGuard.HasPermission("FUNC_RPT_UTILIDAD");

            cboCriterio.Properties.Items.Clear();
            cboCriterio.Properties.Items.AddRange(productos
                ? (verUtilidad
                    ? new object[] { "Importe", "Utilidad", "Unidades" }
                    : new object[] { "Importe", "Unidades" })
                : new object[] { "Monto", "Frecuencia" });
            // Selects the first entry, so Consultar always finds a criterion after a refill.
            cboCriterio.SelectedIndex = 0;
        }

        /// <summary>
        /// A null EditValue is treated as product mode, the same value the designer sets.
        /// </summary>
        private string Modo() => rgModo.EditValue?.ToString() ?? "prod";

        private async void Consultar()
        {
            // Re-entry guard; the button is also disabled while a query runs.
            if (_consultando) return;

            // Los editores de fecha pueden venir vacios: se avisa, no se asume un
            // periodo por el usuario.
            if (dtDesde.EditValue is not DateTime desdeLocal || dtHasta.EditValue is not DateTime hastaLocal)
            {
                // Empty date editors stop the query with a message instead of assuming a period.
                XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only the date parts are compared, so equal days pass; Leer makes Hasta inclusive by
            // filtering v.Fecha < DATEADD(DAY,1,@hasta).
            if (hastaLocal.Date < desdeLocal.Date)
            {
                XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Los filtros se leen aqui, en el hilo de la UI, para no tocar
            // ningun editor desde el hilo en segundo plano.
            FiltrosConsulta f;
            try
            {
                string modo = Modo();
                // The designer limits spTop to 1 through 500 with a default of 20; the cast
                // truncates any fraction, and values below 1 fall back to 20.
                int n = (int)spTop.Value;
                if (n < 1) n = 20;
                // If no criterion is selected, the query uses Importe.
                string criterio = cboCriterio.EditValue?.ToString() ?? "Importe";
                // The permission is checked again at query time, and the profit column is only
                // requested in product mode.
                bool verUtilidad = modo == "prod" && RoleGuard.HasPermission("FUNC_RPT_UTILIDAD");

                // Passes a column only when the bar reports it exists; otherwise it passes null
                // for that column.
                string filtroArticulo = _barCatalogo.ConstruirWhere(new FiltroCatalogoColumnas
                {
                    ColProveedor = _barCatalogo.HayProveedorArticulo ? "ar.IdProveedor" : null,
                    ColTipoArticulo = _barCatalogo.HayTipoArticulo ? "ar.Tipo" : null,
                });
                // The customer fragment is built for both modes; in product mode it is appended to
                // the article query's filters too.
                string filtroCliente = _barCatalogo.ConstruirWhere(new FiltroCatalogoColumnas
                {
                    ColCliente = "v.IdCliente",
                });

                // An immutable snapshot of every filter, so Leer never reads a control from the
                // worker thread.
                f = new FiltrosConsulta(
                    desdeLocal.Date,
                    hastaLocal.Date,
                    modo,
                    n,
                    criterio,
                    verUtilidad,
                    ReporteFiltros.CandadoFranquicia("v.IdTienda", cboTiendas),
                    ReporteFiltros.Seleccionados(cboCajas),
                    ReporteFiltros.Seleccionados(cboCajeros),
                    ReporteFiltros.Seleccionados(cboVendedores),
                    ReporteFiltros.Seleccionados(cboCategorias),
                    ReporteFiltros.Seleccionados(cboFamilias),
                    ReporteFiltros.Seleccionados(cboSubfamilias),
                    filtroArticulo,
                    filtroCliente,
                    TipoClienteReporte.Seleccionado(cboTipo),
                    ParametrosDeLaBarra());
            }
            catch (Exception ex)
            {
                // When reading the filters fails, the grid is cleared and the summary shows the
                // error folio returned by ErroresUi.Mostrar.
                grid.DataSource = null;
                string folio = ErroresUi.Mostrar(this, "FrmReporteTopVentas.Filtros",
                    "No se pudieron leer los filtros del reporte.", ex);
                lblResumen.Text = "No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.";
                return;
            }

            // Se captura antes de lanzar la consulta.
            bool agruparPorTipo = chkAgrupar.Checked && f.Modo == "cli";

            // These busy-state changes are undone in the finally block below.
            _consultando = true;
            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            lblResumen.Text = "Consultando…";
            UseWaitCursor = true;
            try
            {
                // The await resumes on the UI thread, so the code after it can touch controls
                // again.
                var r = await Task.Run(() => Leer(f));
                // Si el formulario se cerro mientras se consultaba, no se pinta nada.
                if (IsDisposed) return;
                // Only a mode change is detected; other filter edits made during the query still
                // show results for the snapshot f.
                if (Modo() != f.Modo)
                {
                    // Se cambio el modo mientras se consultaba: el resultado ya no
                    // corresponde al criterio visible; se descarta sin avisar error.
                    grid.DataSource = null;
                    lblResumen.Text = TextoInstruccion;
                    return;
                }
                Pintar(r, f, agruparPorTipo);
            }
            catch (Exception ex)
            {
                // A closed form must not be touched, so nothing is cleared or shown.
                if (IsDisposed) return;
                grid.DataSource = null;
                // The snapshot's period, mode, criterion and top are added to the error details
                // for diagnosis.
                string detalle = "desde " + f.Desde.ToString("yyyy-MM-dd") + " hasta " + f.Hasta.ToString("yyyy-MM-dd")
                    + ", modo " + f.Modo + ", criterio " + f.Criterio + ", top " + f.N;
                string folio = ErroresUi.Mostrar(this, "FrmReporteTopVentas.Consultar",
                    "No se pudo generar el Top de Ventas del periodo.", ex, detalle);
                lblResumen.Text = "No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.";
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, so the guard is
                // always released; the controls are only restored if the form still exists.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = TextoConsultar;
                    btnConsultar.Enabled = true;
                }
            }
        }

        // Parametros que agrega la barra de filtros de catalogo, para repetirlos en
        // la consulta del hilo en segundo plano.
        private List<(string Nombre, object Valor)> ParametrosDeLaBarra()
        {
            // Lets the bar add its parameters to a throwaway command and copies them as name and
            // value pairs, since a SqlParameter cannot belong to two commands; null values become
            // DBNull.
            var lista = new List<(string Nombre, object Valor)>();
            using var cmdParametros = new SqlCommand();
            _barCatalogo.AgregarParametros(cmdParametros);
            foreach (SqlParameter p in cmdParametros.Parameters)
                lista.Add((p.ParameterName, p.Value ?? DBNull.Value));
            return lista;
        }

        // Hilo en segundo plano: solo SQL y armado de la tabla, sin tocar controles.
        private static Resultado Leer(FiltrosConsulta f)
        {
            // Each query opens its own connection on the worker thread and disposes it when Leer
            // returns.
            using var cn = SqlConnectionFactory.OpenNew();

            // Los filtros de vendedor y de articulo solo se aplican cuando la
            // columna existe en la base; si no, se omiten.
            string filCaja = ReporteFiltros.InClause("v.IdCaja", f.Cajas);
            // The cashier filter uses the sale's user column.
            string filCajero = ReporteFiltros.InClause("v.IdUsuario", f.Cajeros);
            // Each of these four filters is used only when ColExiste finds its column; otherwise
            // it is an empty string and does not restrict the query.
            string filVendedor = ReporteFiltros.ColExiste(cn, "Ventas", "IdVendedor")
                ? ReporteFiltros.InClause("v.IdVendedor", f.Vendedores) : "";
            string filCategoria = ReporteFiltros.ColExiste(cn, "Articulos", "IdCategoria") ? ReporteFiltros.InClause("ar.IdCategoria", f.Categorias) : "";
            string filFamilia = ReporteFiltros.ColExiste(cn, "Articulos", "IdFamilia") ? ReporteFiltros.InClause("ar.IdFamilia", f.Familias) : "";
            string filSubfamilia = ReporteFiltros.ColExiste(cn, "Articulos", "IdSubfamilia") ? ReporteFiltros.InClause("ar.IdSubfamilia", f.Subfamilias) : "";

            string filArticulo = f.FiltroArticulo;
            string filCliente = f.FiltroCliente;
            int N = f.N;
            string criterio = f.Criterio;

            string sql;
            // Stays false in customer mode, so Pintar formats no piece columns there.
            bool vistaPiezas = false;
            if (f.Modo == "prod")
            {
                // Checked once per query and passed on both to the SQL builder and, through
                // Resultado, to Pintar.
                vistaPiezas = PiezasVendidasSql.UsarVista(cn);
                // The with expression copies the options resolved for this database and overrides
                // N, the criterion, permission, filters and view flag. The fragments are appended
                // straight after the date condition, so each non-empty fragment must bring its own
                // leading connector.
                sql = TopProductosSql(TopProductosSqlOpciones.Resolver(cn) with
                {
                    N = N,
                    Criterio = criterio,
                    VeUtilidad = f.VeUtilidad,
                    Filtros = f.CandadoTienda + filCaja + filCajero + filVendedor + filCategoria + filFamilia + filSubfamilia + filArticulo + filCliente,
                    ConVistaPiezas = vistaPiezas
                });
            }
            else
            {
                // Cancelled sales are left out, and the LEFT JOIN keeps sales without a customer,
                // which group by v.IdCliente. Blank names show as the general-public label.
                // TicketProm is the total divided by the count, with NULLIF guarding the division:
                // 3 sales totalling 300.00 give 100.00.
                sql = $@"SELECT ISNULL(NULLIF(LTRIM(RTRIM(cl.Nombre)),''),'(Público en general)') AS Cliente,
                                   COUNT(*) AS NumVentas,
                                   CAST(SUM(ISNULL(v.Total,0)) AS decimal(18,2)) AS Importe,
                                   CAST(SUM(ISNULL(v.Total,0)) / NULLIF(COUNT(*),0) AS decimal(18,2)) AS TicketProm{TipoClienteReporte.SelectComa("cl.TipoCliente", "Tipo de cliente")}
                             FROM dbo.Ventas v
                             LEFT JOIN dbo.Clientes cl ON cl.IdCliente = v.IdCliente
                             WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @desde AND v.Fecha < DATEADD(DAY,1,@hasta){f.CandadoTienda}{filCaja}{filCajero}{filVendedor}{filCliente}{TipoClienteReporte.Where("cl.TipoCliente", f.TipoCliente)}
                             GROUP BY v.IdCliente, cl.Nombre{TipoClienteReporte.GroupByComa("cl.TipoCliente")}";
                // TOP and ORDER BY go in an outer query around the grouped one. Frecuencia orders
                // by NumVentas, and Monto or any other value orders by Importe. N is an int, so
                // only digits enter the text.
                sql = $"SELECT TOP ({N}) * FROM ({sql}) q ORDER BY {(criterio == "Frecuencia" ? "NumVentas" : "Importe")} DESC";
            }

            DataTable t;
            using (var cmd = new SqlCommand(sql, cn))
            {
                // @desde and @hasta are date-only values, so the range runs from Desde at midnight
                // up to, but not including, the day after Hasta.
                cmd.Parameters.AddWithValue("@desde", f.Desde);
                cmd.Parameters.AddWithValue("@hasta", f.Hasta);
                // The customer-type parameter is only added in customer mode, the only SQL that
                // includes TipoClienteReporte.Where.
                if (f.Modo == "cli")
                    TipoClienteReporte.AgregarParametro(cmd, f.TipoCliente);
                foreach (var (nombre, valor) in f.ParametrosCatalogo)
                {
                    // Names already added, such as @desde, are skipped, so a duplicate from the
                    // bar does not raise an error; the first value wins.
                    if (!cmd.Parameters.Contains(nombre)) cmd.Parameters.AddWithValue(nombre, valor);
                }

                // Runs the command and returns the table labelled with this form's name for
                // diagnostics.
                t = ConsultaSqlDiag.Llenar(cmd, "FrmReporteTopVentas");
            }

            // Se agrega la columna de ranking (1..n) al inicio, conservando el
            // tipo de dato de cada columna de la consulta.
            var tabla = new DataTable();
            // The rank column comes first; each query column is then copied with its name and data
            // type.
            tabla.Columns.Add("#", typeof(int));
            foreach (DataColumn c in t.Columns) tabla.Columns.Add(c.ColumnName, c.DataType);
            // Ranks follow the row order of the query's ORDER BY, so the first row is 1, the
            // second 2, and so on.
            int i = 1;
            foreach (DataRow r in t.Rows)
            {
                var nr = tabla.NewRow();
                nr["#"] = i++;
                foreach (DataColumn c in t.Columns) nr[c.ColumnName] = r[c.ColumnName];
                tabla.Rows.Add(nr);
            }
            // Applied after the copy, to the same column name that the customer query and
            // PrepararGrid use.
            TipoClienteReporte.Canonizar(tabla, "Tipo de cliente");
            // Returns the table together with the piece-view flag that Pintar needs.
            return new Resultado(tabla, vistaPiezas);
        }

        private void Pintar(Resultado r, FiltrosConsulta f, bool agruparPorTipo)
        {
            grid.DataSource = r.Tabla;
            // Columns are rebuilt from each new table, because the two modes and the optional
            // columns give different sets.
            view.PopulateColumns();

            var col = view.Columns["#"];
            // Each lookup by name returns null when the column is absent, and that column's
            // formatting is skipped.
            if (col != null) col.Width = 44;

            // Utilidad exists only when VeUtilidad was set, and TicketProm only in customer mode;
            // Dinero skips whichever is missing.
            Dinero("Importe", "Importe");
            Dinero("Utilidad", "Utilidad");
            Dinero("TicketProm", "Ticket Prom.");

            var regular = view.Columns["Cantidad regular"];
            if (regular != null)
            {
                regular.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                regular.DisplayFormat.FormatString = "n2";
                // Only the regular quantity gets a footer total; the auxiliary and entry-unit
                // quantities are just formatted.
                regular.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Cantidad regular", "{0:n2}");
            }
            var aux = view.Columns["Cantidad auxiliar"];
            if (aux != null)
            {
                aux.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                aux.DisplayFormat.FormatString = "n4";
            }
            var uniEnt = view.Columns["Cantidad unidad entrada"];
            if (uniEnt != null)
            {
                uniEnt.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                uniEnt.DisplayFormat.FormatString = "n4";
            }
            var factor = view.Columns["Factor"];
            if (factor != null)
            {
                factor.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                factor.DisplayFormat.FormatString = "n4";
            }

            // Columnas de piezas.
            foreach (string nombre in new[] { "PiezasEnCombos", "TotalPiezas" })
            {
                // These columns appear only in the piece-view query, so the fallback query's table
                // skips this loop entirely.
                var c = view.Columns[nombre];
                if (c == null) continue;
                // Receives the flag captured in Leer, not a fresh check.
                ColumnaDePiezas(c, r.ConVistaPiezas);
                c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                c.DisplayFormat.FormatString = "n2";
            }

            var numVentas = view.Columns["NumVentas"];
            // Customer mode totals the sales count in the footer.
            if (numVentas != null) { numVentas.Caption = "# Ventas"; numVentas.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "NumVentas", "{0:n0}"); }

            // Fits the widths before grouping is applied.
            view.BestFitColumns();

            // Grouping goes after the columns exist, because it looks up the customer-type column
            // in the new column set.
            TipoClienteReporte.PrepararGrid(view, agruparPorTipo, "Tipo de cliente");

            bool productos = f.Modo == "prod";
            int total = r.Tabla.Rows.Count;
            // An empty result still shows the columns, with a message that depends on the mode.
            if (total == 0)
            {
                lblResumen.Text = productos
                    ? "No hay artículos vendidos en el periodo y con los filtros elegidos."
                    : "No hay ventas a clientes en el periodo y con los filtros elegidos.";
            }
            else
            {
                // The criterion is lowercased into the text, so Importe gives ", ordenados por
                // importe"; an empty criterion adds nothing.
                string por = f.Criterio.Length > 0 ? ", ordenados por " + f.Criterio.ToLowerInvariant() : "";
                // For example, 20 products read "Artículos: 20 del" followed by the Desde and
                // Hasta dates in dd/MM/yyyy form.
                lblResumen.Text = (productos ? "Artículos" : "Clientes") + ": " + total.ToString("n0")
                    + " del " + f.Desde.ToString("dd/MM/yyyy") + " al " + f.Hasta.ToString("dd/MM/yyyy") + por + ".";
            }
        }

        /// <summary>
        /// SQL del ranking de productos, con las piezas vendidas por renglon.
        /// Si la vista de piezas no esta habilitada se usa la consulta anterior.
        /// </summary>
        internal static string TopProductosSql(TopProductosSqlOpciones o)
        {
            // While the view flag is off, the query without pieces is returned.
            if (!PiezasVendidasSql.VistaHabilitada)
                return TopProductosSqlAntes(o);

            // Une cada renglon de venta con sus piezas (alias pv).
            string union = PiezasVendidasSql.Unir(o.ConVistaPiezas, "dv.IdVenta", "dv.Linea",
                "dv.IdArticulo", "dv.Cantidad", "pv");
            // A line's amount is its Total, or quantity times unit price when Total is null.
            string importe = "ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario)";
            bool tieneCosto = o.TieneCosto;
            bool verUtilidad = o.VeUtilidad;
            // Profit needs both the cost column and the permission; for a line with Total 100,
            // quantity 2 and cost 30, the profit is 100 - 60 = 40. Otherwise it is a typed NULL.
            string utilidadSQL = (tieneCosto && verUtilidad)
                ? "SUM(" + hel($"{importe} - dv.Cantidad*ISNULL(dv.CostoUnitario,0)") + ")"
                : "CAST(NULL AS decimal(18,2))";
            // The Utilidad column appears whenever VeUtilidad is set, holding NULL if there is no
            // cost column.
            string colUtilidad = verUtilidad ? ",\n                                   CAST(" + utilidadSQL + " AS decimal(18,2)) AS Utilidad" : "";
            // El criterio «Unidades» ordena por el total de piezas; importe y
            // utilidad ordenan por la venta.
            string criterioSql = o.Criterio == "Unidades" ? "TotalPiezas"
                : ((o.Criterio == "Utilidad" && tieneCosto && verUtilidad) ? utilidadSQL : "SUM(" + hel(importe) + ")");

            // Sin columna de factor se toma factor 1.
            string colUniEnt = o.ColUniEnt, colUniSal = o.ColUniSal, colFactor = o.ColFactor;
            string colUniAuxTxt = o.ColUniAuxTxt; bool tieneCantAux = o.TieneCantAux;
            bool tieneUnidades = o.TieneUnidades;
            string uniPk = o.UniPk, uniNom = o.UniNom;
            // Without a factor column the factor is 1.
            string selFactor = colFactor != "" ? $"MAX(CAST(ISNULL(ar.{colFactor},1) AS decimal(18,4)))" : "CAST(1 AS decimal(18,4))";
            // Unit names need both the article's unit column and the Unidades table; otherwise
            // they are empty strings, with no join.
            string selUniEnt = colUniEnt != "" && tieneUnidades ? $"MAX(ISNULL(ue.{uniNom},''))" : "''";
            string selUniSal = colUniSal != "" && tieneUnidades ? $"MAX(ISNULL(us.{uniNom},''))" : "''";
            string selUniAux = colUniAuxTxt != "" ? $"MAX(ISNULL(ar.{colUniAuxTxt},''))" : "''";
            // Without the auxiliary quantity column the value is 0, typed like the real sum.
            string selCantAux = tieneCantAux ? $"CAST(SUM({hel("ISNULL(dv.CantidadAuxiliar,0)")}) AS decimal(18,4))" : "CAST(0 AS decimal(18,4))";
            // Regular quantity divided by the factor: 24 pieces with factor 12 give 2.0000 entry
            // units. A zero factor yields NULL through NULLIF instead of a division error.
            string selCantEnt = colFactor != "" ? $"CAST(SUM({hel("ISNULL(dv.Cantidad,0)")}) / NULLIF(MAX(CAST(ISNULL(ar.{colFactor},1) AS decimal(18,4))),0) AS decimal(18,4))"
                                                : $"CAST(SUM({hel("ISNULL(dv.Cantidad,0)")}) AS decimal(18,4))";
            // The joins match the conditions that produce the unit-name columns, so aliases ue and
            // us exist exactly when they are referenced.
            string joinUniEnt = colUniEnt != "" && tieneUnidades ? $"LEFT JOIN dbo.Unidades ue ON ue.{uniPk} = ar.{colUniEnt}" : "";
            string joinUniSal = colUniSal != "" && tieneUnidades ? $"LEFT JOIN dbo.Unidades us ON us.{uniPk} = ar.{colUniSal}" : "";

            // Importe and Utilidad rankings add a HAVING condition from PiezasVendidasSql; the
            // Unidades ranking adds none.
            string criterioOrden = o.Criterio == "Unidades" ? "" : " HAVING " + PiezasVendidasSql.TieneVentaSuelta("pv");

            // Rows are grouped by the article coming from the piece join (pv), not by
            // dv.IdArticulo, and the article data is joined on pv as well. TOP and ORDER BY sit in
            // the same statement.
            return $@"SELECT TOP ({o.N}) ISNULL(ar.Clave,'') AS Clave, ISNULL(ar.Nombre,'') AS Articulo,
                                   {selUniEnt} AS [Unidad entrada],
                                   {selUniSal} AS [Unidad salida],
                                   {selFactor} AS Factor,
                                   {selUniAux} AS [Unidad auxiliar],
                                   {selCantAux} AS [Cantidad auxiliar],
                                   SUM({hel("dv.Cantidad")}) AS [Cantidad regular],
                                   {selCantEnt} AS [Cantidad unidad entrada],
                                   {PiezasVendidasSql.ColumnasNuevas("pv")},
                                   CAST(SUM({hel(importe)}) AS decimal(18,2)) AS Importe{colUtilidad}
                             FROM dbo.DetalleVentas dv {union}
                             JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta
                             LEFT JOIN dbo.Articulos ar ON ar.IdArticulo = pv.IdArticulo
                             {joinUniEnt}
                             {joinUniSal}
                             WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @desde AND v.Fecha < DATEADD(DAY,1,@hasta){o.Filtros}
                             GROUP BY pv.IdArticulo, ar.Clave, ar.Nombre{criterioOrden}
                             ORDER BY {criterioSql} DESC";

            // Every per-line expression summed above passes through this helper for alias pv.
            static string hel(string expr) => PiezasVendidasSql.DelRenglon(expr, "pv");
        }

        /// <summary>
        /// Consulta de productos sin la vista de piezas; se usa mientras
        /// <see cref="PiezasVendidasSql.VistaHabilitada"/> no se active.
        /// </summary>
        private static string TopProductosSqlAntes(TopProductosSqlOpciones o)
        {
            // In this query, Unidades orders by SUM(dv.Cantidad) and there are no piece columns,
            // so Pintar finds neither PiezasEnCombos nor TotalPiezas.
            int N = o.N;
            string criterio = o.Criterio;
            bool tieneCosto = o.TieneCosto;
            bool verUtilidad = o.VeUtilidad;

            string colUniEnt = o.ColUniEnt, colUniSal = o.ColUniSal, colFactor = o.ColFactor;
            string colUniAuxTxt = o.ColUniAuxTxt; bool tieneCantAux = o.TieneCantAux;
            bool tieneUnidades = o.TieneUnidades;
            string uniPk = o.UniPk, uniNom = o.UniNom;

            string utilidadSQL = (tieneCosto && verUtilidad)
                ? "SUM(ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario) - dv.Cantidad*ISNULL(dv.CostoUnitario,0))"
                : "CAST(NULL AS decimal(18,2))";
            string colUtilidad = verUtilidad ? ",\n                                   CAST(" + utilidadSQL + " AS decimal(18,2)) AS Utilidad" : "";
            // Utilidad only orders by profit when its column can be computed; otherwise the order
            // falls back to the amount.
            string criterioSql = criterio == "Unidades" ? "SUM(dv.Cantidad)"
                : ((criterio == "Utilidad" && tieneCosto && verUtilidad) ? utilidadSQL
                : "SUM(ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario))");

            string selFactor = colFactor != "" ? $"MAX(CAST(ISNULL(ar.{colFactor},1) AS decimal(18,4)))" : "CAST(1 AS decimal(18,4))";
            string selUniEnt = colUniEnt != "" && tieneUnidades ? $"MAX(ISNULL(ue.{uniNom},''))" : "''";
            string selUniSal = colUniSal != "" && tieneUnidades ? $"MAX(ISNULL(us.{uniNom},''))" : "''";
            string selUniAux = colUniAuxTxt != "" ? $"MAX(ISNULL(ar.{colUniAuxTxt},''))" : "''";
            string selCantAux = tieneCantAux ? "CAST(SUM(ISNULL(dv.CantidadAuxiliar,0)) AS decimal(18,4))" : "CAST(0 AS decimal(18,4))";
            string selCantEnt = colFactor != "" ? "CAST(SUM(ISNULL(dv.Cantidad,0)) / NULLIF(MAX(CAST(ISNULL(ar." + colFactor + ",1) AS decimal(18,4))),0) AS decimal(18,4))"
                                                : "CAST(SUM(ISNULL(dv.Cantidad,0)) AS decimal(18,4))";
            string joinUniEnt = colUniEnt != "" && tieneUnidades ? $"LEFT JOIN dbo.Unidades ue ON ue.{uniPk} = ar.{colUniEnt}" : "";
            string joinUniSal = colUniSal != "" && tieneUnidades ? $"LEFT JOIN dbo.Unidades us ON us.{uniPk} = ar.{colUniSal}" : "";

            // Groups directly by the sold line's article, with the same filters and date range as
            // the piece version.
            return $@"SELECT TOP ({N}) ISNULL(ar.Clave,'') AS Clave, ISNULL(ar.Nombre,'') AS Articulo,
                                   {selUniEnt} AS [Unidad entrada],
                                   {selUniSal} AS [Unidad salida],
                                   {selFactor} AS Factor,
                                   {selUniAux} AS [Unidad auxiliar],
                                   {selCantAux} AS [Cantidad auxiliar],
                                   SUM(dv.Cantidad) AS [Cantidad regular],
                                   {selCantEnt} AS [Cantidad unidad entrada],
                                   CAST(SUM(ISNULL(dv.Total, dv.Cantidad*dv.PrecioUnitario)) AS decimal(18,2)) AS Importe{colUtilidad}
                             FROM dbo.DetalleVentas dv
                             JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta
                             LEFT JOIN dbo.Articulos ar ON ar.IdArticulo = dv.IdArticulo
                             {joinUniEnt}
                             {joinUniSal}
                             WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @desde AND v.Fecha < DATEADD(DAY,1,@hasta){o.Filtros}
                             GROUP BY dv.IdArticulo, ar.Clave, ar.Nombre
                             ORDER BY {criterioSql} DESC";
        }

        private void Dinero(string campo, string titulo)
        {
            var col = view.Columns[campo];
            // A column missing from the current result is ignored.
            if (col == null) return;
            col.Caption = titulo;
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = "$#,##0.00";
            // Only Importe and Utilidad get a footer sum; a sum of TicketProm averages would not
            // be a meaningful total.
            if (campo == "Importe" || campo == "Utilidad")
                col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, campo, "{0:$#,##0.00}");
        }

        /// <summary>
        /// Filtros ya leidos de los controles (en el hilo de la UI), para correr la
        /// consulta sin tocar ningun control.
        /// </summary>
        private sealed record FiltrosConsulta(
            DateTime Desde, DateTime Hasta, string Modo, int N, string Criterio,
            bool VeUtilidad, string CandadoTienda, List<int> Cajas, List<int> Cajeros,
            List<int> Vendedores, List<int> Categorias, List<int> Familias, List<int> Subfamilias,
            string FiltroArticulo, string FiltroCliente, string TipoCliente,
            List<(string Nombre, object Valor)> ParametrosCatalogo);

        /// <summary>
        /// ConVistaPiezas tells Pintar how to format the piece columns for the SQL that was
        /// actually run.
        /// </summary>
        private sealed record Resultado(DataTable Tabla, bool ConVistaPiezas);
    }
}
