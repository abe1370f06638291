/*
 * Shows, for a chosen period, how much each article sold on average: per calendar day, per day
 * with sales, per ticket, per week and per month. Load reads which optional tables and columns the
 * database has into a cached Esquema, hides the filters the database lacks and loads the filter
 * catalogs. If Load could not read the schema, Consultar reads it later. Consultar collects the
 * filter bar and grouping selections on the UI thread into a Pedido. It then runs Leer on a
 * background thread to execute the generated SQL and turn raw rows into display rows through
 * Promediar, and finally binds the grid, sets the captions and writes a totals line. Exporting
 * reuses the period of the last query, and the _consultando flag keeps two queries from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Reportes;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Promedio de ventas por artículo en un periodo, y lo que eso deja al día, a la semana
    /// y al mes.
    ///
    /// El check «Restar devoluciones (neto)» (encendido por defecto) resta la mercancía
    /// devuelta en el periodo antes de promediar; apagarlo se avisa junto con la cifra.
    /// </summary>
    public sealed class FrmReportePromedioVentasArticulo : XtraForm
    {
        /// <summary>
        /// Used both as the window caption and as the title of every message box this form shows.
        /// </summary>
        private const string Titulo = "Promedio de ventas por artículo";

        // Texto fijo del estado hasta que se consulta: Limpiar lo repone.
        private const string TextoInicial = "Elija el periodo y presione Consultar.";

        /// <summary>
        /// Filter bar mounted on this form by ConfigurarUi; it supplies the dates, the store,
        /// warehouse, register, cashier and salesperson selections, and the WHERE fragments built
        /// from them.
        /// </summary>
        private FiltroMovimientosBar _barra;
        /// <summary>
        /// True from the moment a query starts until its finally block runs. It stops a second
        /// Consultar from starting and makes the checkbox handler ignore changes made during a
        /// query.
        /// </summary>
        private bool _consultando;
        // Esquema leído una vez (en Load o en el primer Consultar).
        private Esquema _esquema;
        // Periodo de la última consulta: lo que se pone en el título de la exportación.
        private DateTime _desdeConsultado;
        /// <summary>
        /// Both dates stay at DateTime's default until the first successful query; Exportar refuses
        /// to run with an empty grid, so that default never reaches a file title.
        /// </summary>
        private DateTime _hastaConsultado;

        /// <summary>
        /// Aviso para artículos que no salieron sueltos ni se devolvieron, pero sí salieron
        /// dentro de combos.
        /// </summary>
        internal const string AvisoSoloEnCombos = "solo salió dentro de combos";

        /// <summary>
        /// InitializeComponent has to run first, because ConfigurarUi wires handlers that use the
        /// grid and the grouping combos it creates.
        /// </summary>
        public FrmReportePromedioVentasArticulo()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        // =============================================================
        // UI
        // =============================================================
        private void ConfigurarUi()
        {
            // Consultar is the only query entry point. It is reached from the bar's Consultar
            // event, and it is also where the schema is read again if Load failed.
            _barra = FiltroMovimientosBar.Montar(this);
            _barra.Consultar += Consultar;
            // Clearing the family combo also raises _cboFamilias_EditValueChanged, which reloads
            // the subfamily list from the family selection.
            _barra.Limpiado += delegate
            {
                // Las agrupaciones también son filtro: Limpiar las devuelve a «Todas».
                _grid.DataSource = null;
                _cboCategorias.EditValue = null;
                _cboFamilias.EditValue = null;
                _cboSubfamilias.EditValue = null;
                Estado(TextoInicial, false);
            };
        }

        /// <summary>
        /// The schema read and the catalog load are in separate try blocks, so a failed schema read
        /// still lets the catalogs load. CargarAgrupaciones then finds no schema and returns, and
        /// Consultar loads the groupings after it reads the schema.
        /// </summary>
        private void FrmReportePromedioVentasArticulo_Load(object sender, EventArgs e)
        {
            try
            {
                Esquema esq = LeerEsquema();
                _esquema = esq;
                AplicarEsquema(esq);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReportePromedioVentasArticulo.Load",
                    "No se pudo leer qué columnas tiene esta base para el reporte. " +
                    "Se volverá a intentar al presionar Consultar.", ex);
            }

            try
            {
                _barra.CargarCatalogos();
                CargarAgrupaciones();
            }
            catch (Exception ex)
            {
                // Sin los filtros el reporte no se puede usar: se dice, en vez de quedarse mudo.
                ErroresUi.Mostrar(this, "FrmReportePromedioVentasArticulo.Load",
                    "No se pudieron cargar los filtros (tiendas, almacenes, cajas, cajeros, " +
                    "vendedores, categorías, familias y subfamilias).", ex);
            }
        }

        // Categoría / Familia / Subfamilia, sólo las que existen en esta base.
        private void CargarAgrupaciones()
        {
            // Null means the schema has not been read yet. Nothing is loaded, because the flags
            // that say which groupings exist are unknown.
            Esquema esq = _esquema;
            if (esq == null) return;

            if (esq.TieneCategoria) ReporteFiltros.CargarCategorias(_cboCategorias);
            if (esq.TieneFamilia) ReporteFiltros.CargarFamilias(_cboFamilias);
            // Sin familia elegida, la subfamilia muestra TODAS las subfamilias.
            if (esq.TieneSubfamilia)
                ReporteFiltros.CargarSubfamilias(_cboSubfamilias, new List<int>());
        }

        /// <summary>
        /// Keeps the subfamily list limited to the checked families. It runs only when the database
        /// has a subfamily column, because CargarAgrupaciones never filled the combo otherwise.
        /// </summary>
        private void _cboFamilias_EditValueChanged(object sender, EventArgs e)
        {
            if (_esquema?.TieneSubfamilia ?? false)
                ReporteFiltros.CargarSubfamilias(_cboSubfamilias, ReporteFiltros.Seleccionados(_cboFamilias));
        }

        // Cambiar «Restar devoluciones» no cambia el esquema: sólo se limpia y se pide volver
        // a consultar.
        private void _chkNeto_CheckedChanged(object sender, EventArgs e)
        {
            // AplicarEsquema sets Checked to false when there is no inventory table. That happens
            // either during Load, while the grid has no data, or during Consultar, while
            // _consultando is true; in both cases this guard keeps the grid and the status
            // untouched.
            if (_consultando || _grid.DataSource == null) return;
            _grid.DataSource = null;
            Estado("Cambió «Restar devoluciones»: presione Consultar para ver el promedio con ese criterio.", false);
        }

        private void _btnExcel_Click(object sender, EventArgs e) => Exportar("xlsx");
        private void _btnPdf_Click(object sender, EventArgs e) => Exportar("pdf");

        // Qué columnas y tablas opcionales tiene esta base.
        private static Esquema LeerEsquema()
        {
            // Opens its own connection, so it can run from Load on the UI thread or through
            // Task.Run from Consultar.
            using (SqlConnection con = SqlConnectionFactory.OpenNew())
            {
                // The movement table's columns are checked only when the table exists. The &&
                // short-circuits, so TieneMovAlmacen and TieneMovPrecio are false without a query
                // when it is missing.
                bool conMov = ReporteFiltros.TablaExiste(con, "movimientos_inventario");
                return new Esquema(
                    TieneTienda: ReporteFiltros.ColExiste(con, "Ventas", "IdTienda"),
                    TieneCaja: ReporteFiltros.ColExiste(con, "Ventas", "IdCaja"),
                    TieneVendedor: ReporteFiltros.ColExiste(con, "Ventas", "IdVendedor"),
                    TieneCancel: ReporteFiltros.ColExiste(con, "Ventas", "Cancelada"),
                    TieneIva: ReporteFiltros.ColExiste(con, "DetalleVentas", "IVA"),
                    TieneTotalLinea: ReporteFiltros.ColExiste(con, "DetalleVentas", "Total"),
                    TieneMovInv: conMov,
                    TieneMovAlmacen: conMov && ReporteFiltros.ColExiste(con, "movimientos_inventario", "id_almacen"),
                    TieneMovPrecio: conMov && ReporteFiltros.ColExiste(con, "movimientos_inventario", "precio_venta"),
                    TieneCategoria: ReporteFiltros.ColExiste(con, "Articulos", "IdCategoria"),
                    TieneFamilia: ReporteFiltros.ColExiste(con, "Articulos", "IdFamilia"),
                    TieneSubfamilia: ReporteFiltros.ColExiste(con, "Articulos", "IdSubfamilia"));
            }
        }

        // Lo que la base no tiene no se ofrece como filtro.
        private void AplicarEsquema(Esquema esq)
        {
            // The cashier filter is passed as true regardless of the schema, because Consultar
            // filters on v.IdUsuario and vd.IdUsuario without checking for them. The warehouse
            // filter depends on the movement table having id_almacen.
            _barra.MostrarFiltros(esq.TieneTienda, esq.TieneMovAlmacen, esq.TieneCaja, true, esq.TieneVendedor);

            // Without the movement table there is nothing to subtract, so the check is turned off
            // and locked. PonerOcupado keeps it disabled after each query by looking at the same
            // flag.
            if (!esq.TieneMovInv)
            {
                _chkNeto.Checked = false;
                _chkNeto.Enabled = false;
                _chkNeto.ToolTip = "Esta base no registra devoluciones de mercancía (no existe " +
                                   "movimientos_inventario), así que no hay nada que restar.";
            }

            _cboCategorias.Enabled = esq.TieneCategoria;
            _cboFamilias.Enabled = esq.TieneFamilia;
            _cboSubfamilias.Enabled = esq.TieneSubfamilia;
        }

        // =============================================================
        // Consulta
        // =============================================================
        private async void Consultar()
        {
            // Ignores a second click while a query is running; the buttons are also disabled by
            // PonerOcupado.
            if (_consultando) return;

            // The raw EditValue is checked before reading FechaDesde and FechaHasta, so an empty
            // date picker is reported to the user and the query does not run.
            if (!(_barra.Desde.EditValue is DateTime) || !(_barra.Hasta.EditValue is DateTime))
            {
                XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DateTime desde = _barra.FechaDesde, hasta = _barra.FechaHasta;
            // A reversed period is rejected before any database work starts. A period where both
            // dates are the same day passes.
            if (hasta < desde)
            {
                XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The flag is set before the first await. Together with the finally block below, this
            // guarantees it is reset on every path out of the try, including the early returns
            // after IsDisposed.
            _consultando = true;
            PonerOcupado(true);
            Estado("Consultando…", false);
            try
            {
                try
                {
                    // Normalmente el esquema ya está cacheado (Load lo leyó): aquí sólo se usa.
                    // Si Load no pudo leerlo, se lee ahora en segundo plano.
                    Esquema esq = _esquema ?? await Task.Run(LeerEsquema);
                    // The form can be closed while the background read is pending; once it is
                    // disposed, its controls must not be touched.
                    if (IsDisposed) return;
                    // Only the first successful read applies the schema and loads the groupings,
                    // which are the steps Load skipped when its own read failed.
                    if (_esquema == null)
                    {
                        _esquema = esq;
                        AplicarEsquema(esq);
                        CargarAgrupaciones();
                    }

                    // Subtracting returns needs both the user's choice and the movement table.
                    // With restar false, the SQL, the column tooltip and the status line all treat
                    // the figures as gross sales.
                    bool restar = _chkNeto.Checked && esq.TieneMovInv;
                    // Un filtro de almacén sin la columna en el kardex filtraría por una columna
                    // inexistente: se queda como si no estuviera.
                    bool usaAlmacen = esq.TieneMovAlmacen && _barra.AlmacenesSeleccionados().Count > 0;
                    // Both WHERE fragments come from the same bar selections. Sales are filtered
                    // on the sale header v and the warehouse alias alm. Returns are filtered on
                    // the movement date md.fecha and on the header vd of the ticket the return
                    // belongs to.
                    string filtroVenta = _barra.ConstruirWhere(new FiltroMovimientosColumnas
                    {
                        ColFecha = "v.Fecha",
                        ColTienda = esq.TieneTienda ? "v.IdTienda" : null,
                        ColAlmacen = usaAlmacen ? "alm.id_almacen" : null,
                        ColCaja = esq.TieneCaja ? "v.IdCaja" : null,
                        ColCajero = "v.IdUsuario",
                        ColVendedor = esq.TieneVendedor ? "v.IdVendedor" : null,
                    });
                    // md.fecha es la fecha del kardex de la devolución.
                    string filtroDevolucion = _barra.ConstruirWhere(new FiltroMovimientosColumnas
                    {
                        ColFecha = "md.fecha",
                        ColTienda = esq.TieneTienda ? "vd.IdTienda" : null,
                        ColAlmacen = usaAlmacen ? "md.id_almacen" : null,
                        ColCaja = esq.TieneCaja ? "vd.IdCaja" : null,
                        ColCajero = "vd.IdUsuario",
                        ColVendedor = esq.TieneVendedor ? "vd.IdVendedor" : null,
                    });
                    // Every value the background thread needs is copied here from the controls.
                    // Grouping lists are empty when the database lacks that column, so unchecked
                    // and unavailable groupings reach the SQL the same way.
                    var pedido = new Pedido(esq, filtroVenta, filtroDevolucion, restar, usaAlmacen,
                        esq.TieneCategoria ? ReporteFiltros.Seleccionados(_cboCategorias) : new List<int>(),
                        esq.TieneFamilia ? ReporteFiltros.Seleccionados(_cboFamilias) : new List<int>(),
                        esq.TieneSubfamilia ? ReporteFiltros.Seleccionados(_cboSubfamilias) : new List<int>(),
                        _chkSoloMovidos.Checked, desde, hasta);

                    // Leído ANTES de entrar al hilo: HayFiltroDeDocumento toca controles de la
                    // barra, que sólo se leen en el hilo de la UI. El hilo sólo hace la consulta.
                    bool hayFiltroDocumento = HayFiltroDeDocumento();
                    // Leer runs on the thread pool and touches no controls; everything it uses
                    // comes from pedido.
                    Resultado res = await Task.Run(() => Leer(pedido));
                    if (IsDisposed) return;

                    // Binding comes before PintarColumnas because the view's columns are created
                    // from the bound table. Captions, tooltips and formats can only be set once
                    // those columns exist.
                    _grid.DataSource = res.Tabla;
                    PintarColumnas();
                    Resumir(res.Tabla, res.Dias, esq, restar, hayFiltroDocumento);

                    // La exportación usa el periodo de ESTA consulta, no el de los filtros
                    // cuando se cambien sin volver a presionar Consultar.
                    _desdeConsultado = desde;
                    _hastaConsultado = hasta;
                }
                catch (Exception ex)
                {
                    // A closed form has nowhere to show the error, so the exception is dropped.
                    if (IsDisposed) return;
                    _grid.DataSource = null;
                    // Mostrar returns a reference code for the error. The status line repeats it
                    // so the user can quote it after closing the message.
                    string folio = ErroresUi.Mostrar(this, "FrmReportePromedioVentasArticulo.Consultar",
                        "No se pudo generar el reporte de promedio de ventas por artículo.", ex,
                        $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
                    // Passing true paints the status in the neutral semantic color instead of the
                    // label's default.
                    Estado("No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.", true);
                }
            }
            finally
            {
                // Runs even after the IsDisposed early returns. Only the control updates are
                // skipped when the form is gone.
                _consultando = false;
                if (!IsDisposed) PonerOcupado(false);
            }
        }

        // Toda la consulta en el hilo de fondo: ventas y devoluciones por artículo del periodo,
        // y luego los promedios por renglón.
        private static Resultado Leer(Pedido p)
        {
            // Runs on a background thread with its own connection. It reads only the Pedido, never
            // the form's controls.
            Esquema esq = p.Esq;
            using (SqlConnection con = SqlConnectionFactory.OpenNew())
            {
                // The kardex-composite check is made only when the pieces view is used. Otherwise
                // ConCompuestoEnKardex is false without a query.
                bool usarVista = PiezasVendidasSql.UsarVista(con);
                var opc = new PromedioVentasArticuloSql.Opciones
                {
                    TieneCancel = esq.TieneCancel,
                    TieneTotalLinea = esq.TieneTotalLinea,
                    TieneIva = esq.TieneIva,
                    TieneMovInv = esq.TieneMovInv,
                    TieneMovAlmacen = esq.TieneMovAlmacen,
                    TieneMovPrecio = esq.TieneMovPrecio,
                    TieneCategoria = esq.TieneCategoria,
                    TieneFamilia = esq.TieneFamilia,
                    TieneSubfamilia = esq.TieneSubfamilia,
                    FiltroVenta = p.FiltroVenta,
                    FiltroDevolucion = p.FiltroDevolucion,
                    RestarDevoluciones = p.Restar,
                    UsaAlmacen = p.UsaAlmacen,
                    Categorias = p.Categorias,
                    Familias = p.Familias,
                    Subfamilias = p.Subfamilias,
                    SoloConMovimiento = p.SoloConMovimiento,
                    ConVistaPiezas = usarVista,
                    ConCompuestoEnKardex = usarVista && PiezasVendidasSql.HayCompuestoEnKardex(con),
                };
                // Timeout amplio: en bases grandes la consulta tarda.
                using (SqlCommand cmd = new SqlCommand(PromedioVentasArticuloSql.PorArticulo(opc), con) { CommandTimeout = 180 })
                {
                    // The period goes in as SQL parameters, while the filters arrive as prebuilt
                    // WHERE text inside the command.
                    cmd.Parameters.AddWithValue("@desde", p.Desde);
                    cmd.Parameters.AddWithValue("@hasta", p.Hasta);
                    // The raw table has one row per article, with sold and returned units, sold
                    // and returned amounts, tickets and days with sales. When the SQL produces
                    // them, it also has the combo piece columns.
                    DataTable crudo = ConsultaSqlDiag.Llenar(cmd, "FrmReportePromedioVentasArticulo");

                    // The day count is computed once for the whole period. The same count is the
                    // divisor for every row and for the status line's daily amount.
                    int dias = PromedioVentasArticulo.DiasDelPeriodo(p.Desde, p.Hasta);
                    DataTable tabla = Promediar(crudo, dias, p.Restar);
                    return new Resultado(tabla, dias);
                }
            }
        }

        /// <summary>
        /// Arma la tabla de la pantalla: por renglón calcula los promedios y la última columna
        /// (aviso) con lo que explica ese renglón.
        /// </summary>
        internal static DataTable Promediar(DataTable crudo, int dias, bool restarDevoluciones)
        {
            // The combo columns are added only when the SQL returned both, so the grid shows
            // either both or neither.
            bool tieneCombos = crudo.Columns.Contains("PiezasEnCombos") && crudo.Columns.Contains("TotalPiezas");

            var dt = new DataTable();
            // The order of these columns must match the order of the values appended to filas
            // below. Rows are added by position, so inserting a column here without a value at the
            // same place there shifts every later value into the wrong column.
            dt.Columns.Add("Clave", typeof(string));
            dt.Columns.Add("Articulo", typeof(string));
            dt.Columns.Add("Unidades", typeof(decimal));
            if (tieneCombos)
            {
                dt.Columns.Add("PiezasEnCombos", typeof(decimal));
                dt.Columns.Add("TotalPiezas", typeof(decimal));
            }
            dt.Columns.Add("Importe", typeof(decimal));
            dt.Columns.Add("Tickets", typeof(int));
            dt.Columns.Add("DiasConVenta", typeof(int));
            dt.Columns.Add("DiasDelPeriodo", typeof(int));
            dt.Columns.Add("UnidadesPorDia", typeof(decimal));
            dt.Columns.Add("UnidadesPorDiaConVenta", typeof(decimal));
            dt.Columns.Add("UnidadesPorTicket", typeof(decimal));
            dt.Columns.Add("PrecioPromedio", typeof(decimal));
            dt.Columns.Add("ImportePorDia", typeof(decimal));
            dt.Columns.Add("ImportePorSemana", typeof(decimal));
            dt.Columns.Add("ImportePorMes", typeof(decimal));
            dt.Columns.Add("Aviso", typeof(string));

            // Each raw row produces exactly one display row; there is no grouping or filtering
            // here, so the display keeps the SQL's rows and order.
            foreach (DataRow r in crudo.Rows)
            {
                var entrada = new PromedioVentasArticulo.Entrada
                {
                    Clave = Txt(r, "Clave"),
                    Articulo = Txt(r, "Articulo"),
                    UnidadesVendidas = Dec(r, "UnidadesVendidas"),
                    UnidadesDevueltas = Dec(r, "UnidadesDevueltas"),
                    ImporteVendido = Dec(r, "ImporteVendido"),
                    ImporteDevuelto = Dec(r, "ImporteDevuelto"),
                    Tickets = Ent(r, "Tickets"),
                    DiasConVenta = Ent(r, "DiasConVenta"),
                };
                // Calcular does the arithmetic and decides which motives apply. This method only
                // arranges its output and turns the motives into the Aviso text.
                PromedioVentasArticulo.Resultado res = PromedioVentasArticulo.Calcular(entrada, dias, restarDevoluciones);

                // Las etiquetas de los motivos del renglón, sin repetir. FraccionTrunca se omite
                // cuando el renglón ya trae SinVenta.
                var motivos = new List<string>();
                // DiasConVentaRecortados is dropped when SinDiasConVenta is also present. Labels
                // that come back empty are skipped, and repeated labels are kept once; several
                // motives end up joined as "a, b".
                foreach (PromedioVentasArticulo.Motivo m in res.Motivos)
                    if (m != PromedioVentasArticulo.Motivo.DiasConVentaRecortados
                        || !res.Motivos.Contains(PromedioVentasArticulo.Motivo.SinDiasConVenta))
                    {
                        string eti = PromedioVentasArticulo.Etiqueta(m);
                        // Etiqueta can return an empty string for a motive that has nothing to
                        // tell the user, and such motives leave no trace in Aviso.
                        if (eti.Length > 0 && !motivos.Contains(eti)) motivos.Add(eti);
                    }

                // Piezas que salieron dentro de combos (sólo si la consulta las trae).
                decimal enCombos = tieneCombos ? Dec(r, "PiezasEnCombos") : 0m;

                // Sin venta suelta ni devolución, pero con piezas en combos: ése es el único aviso.
                if (tieneCombos && entrada.UnidadesVendidas == 0m && entrada.UnidadesDevueltas == 0m
                    && enCombos > 0m) { motivos.Clear(); motivos.Add(AvisoSoloEnCombos); }

                // Example with combos: 10 loose units and 4 pieces in combos give Unidades 10,
                // PiezasEnCombos 4 and TotalPiezas 14. The loose 10 stays the base of every
                // average.
                var filas = new List<object>
                {
                    res.Clave, res.Articulo, res.Unidades,
                };
                // Las dos columnas de combos, sólo si la consulta las trae.
                if (tieneCombos) { filas.Add(enCombos); filas.Add(res.Unidades + enCombos); }
                // The nullable averages go through Val, so a "does not apply" from Calcular shows
                // as an empty cell instead of a zero.
                filas.AddRange(new object[]
                {
                    res.Importe, res.Tickets, res.DiasConVenta, res.DiasDelPeriodo,
                    Val(res.UnidadesPorDiaCalendario), Val(res.UnidadesPorDiaConVenta),
                    Val(res.UnidadesPorTicket), Val(res.PrecioPromedio),
                    Val(res.ImportePorDia), Val(res.ImportePorSemana), Val(res.ImportePorMes),
                    string.Join(", ", motivos),
                });
                // ToArray gives Rows.Add the positional values, one for each column created above.
                dt.Rows.Add(filas.ToArray());
            }
            return dt;
        }

        // Val para «null = no aplica»: columnas decimales aceptan DBNull, no null a secas.
        private static object Val(decimal? v) => v.HasValue ? (object)v.Value : DBNull.Value;

        // === Lectura a prueba de columnas faltantes y NULLs ===
        private static string Txt(DataRow r, string col)
            => r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToString(r[col]) ?? "" : "";
        /// <summary>
        /// Missing columns and NULLs read as zero, so SQL variants that leave out returns or combo
        /// data still produce full rows.
        /// </summary>
        private static decimal Dec(DataRow r, string col)
            => r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToDecimal(r[col]) : 0m;
        /// <summary>
        /// Tickets and DiasConVenta come through here; a missing column gives 0, which Calcular
        /// receives like any other count.
        /// </summary>
        private static int Ent(DataRow r, string col)
            => r.Table.Columns.Contains(col) && !r.IsNull(col) ? Convert.ToInt32(r[col]) : 0;

        // =============================================================
        // Presentación
        // =============================================================
        private void PintarColumnas()
        {
            // Títulos y tips de las columnas.
            Titular("Clave", "Clave");
            // Each call is skipped by Titular when the bound table lacks that column, as happens
            // for the combo columns.
            Titular("Articulo", "Artículo");
            // The tooltip reads the checkbox at paint time. Changing the checkbox clears the grid,
            // so the state seen here is the one the data was queried with.
            Titular("Unidades", "Unidades del periodo", "Lo que se vendió en todo el periodo" + (_chkNeto.Checked ? ", ya restadas las devoluciones." : "."));
            Titular("PiezasEnCombos", PresentacionColumna.Titulo("PiezasEnCombos"), "Piezas del artículo que salieron dentro de un combo. No están en las unidades del periodo ni en los promedios de al lado, que son de lo vendido suelto.");
            Titular("TotalPiezas", PresentacionColumna.Titulo("TotalPiezas"), "Unidades del periodo más las que salieron dentro de combos: total de piezas del artículo que salieron del almacén. No se suma en el pie de la tabla: el combo y sus componentes se sumarían juntos.");
            Titular("Importe", "Importe del periodo", "Lo que se cobró por ese artículo, con impuestos: es lo comparable contra el precio del anaquel.");
            Titular("Tickets", "Tickets", "En cuántas notas distintas apareció el artículo. Las devoluciones no le quitan tickets: el ticket existió.");
            Titular("DiasConVenta", "Días con venta", "En cuántos días DISTINTOS del periodo se vendió al menos una vez. Es el divisor de la columna 'Unidades/día con venta'.");
            Titular("DiasDelPeriodo", "Días del periodo", "Días de calendario del rango elegido, ambos extremos incluidos.");
            // The tooltip text depends on whether the combo total column was bound, because the
            // loose-only rate differs from the rate that includes combo pieces.
            Titular("UnidadesPorDia", "Unidades/día", "Unidades ÷ DÍAS DEL PERIODO (se haya vendido o no). " + (_view.Columns["TotalPiezas"] != null ? "Es la velocidad de rotación de lo vendido suelto; la rotación que incluye las piezas que salieron dentro de combos se obtiene con «Total de piezas» ÷ días del periodo." : "Es la velocidad real de rotación: es la que sirve para reponer."));
            Titular("UnidadesPorDiaConVenta", "Unidades/día con venta", "Unidades ÷ DÍAS CON VENTA. Cuánto sale el día que se vende. Muy por encima de la columna de al lado = artículo esporádico: no lo reponga con esta cifra.");
            Titular("UnidadesPorTicket", "Unidades/ticket", "Cuánto se lleva quien lo compra. Sirve para decidir empaque, kits y promociones.");
            Titular("PrecioPromedio", "Precio promedio", "Importe ÷ unidades: el precio EFECTIVO al que salió, ya con descuentos, niveles y ofertas. Comparado contra su lista, es lo que se está regalando.");
            Titular("ImportePorDia", "Importe/día", "Importe del periodo ÷ días del periodo.");
            Titular("ImportePorSemana", "Importe/semana", "El de día × 7.");
            Titular("ImportePorMes", "Importe/mes", "El de día × 30.4375 (365.25 ÷ 12). Es lo que deja el artículo al mes: con eso se decide si vale el espacio del anaquel.");
            Titular("Aviso", "Aviso", "Qué le faltó a este renglón. Vacío = no hubo nada que explicar.");

            // The general grid helpers run after the captions and before the format and summary
            // changes below, so those changes are applied on top of what the helpers set.
            GridViewHelper.AnchoFijoScrollLateral(_view);
            GridViewHelper.AplicarTodasMejoras(_view);

            // 4 decimales: el precio promedio conviene verlo sin redondear a centavos.
            var cPrecio = _view.Columns["PrecioPromedio"];
            // The format string makes 12.3456 display as $12.3456 instead of being cut to cents.
            if (cPrecio != null) { cPrecio.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; cPrecio.DisplayFormat.FormatString = "$#,##0.0000"; }

            // Los promedios y los conteos de días no llevan total en el pie: sumados entre
            // artículos no significan nada.
            foreach (string campo in new[]{"UnidadesPorDia", "UnidadesPorDiaConVenta", "UnidadesPorTicket",
                "PrecioPromedio", "ImportePorDia", "ImportePorSemana", "ImportePorMes", "DiasConVenta", "DiasDelPeriodo"})
                _view.Columns[campo]?.Summary.Clear();
        }

        /// <summary>Título y tip de una columna; un tip null deja el que venía.</summary>
        private void Titular(string campo, string titulo, string tip = null)
        {
            // The view's columns come from the bound table, so a field the query did not return
            // has no column to set.
            var c = _view.Columns[campo];
            if (c == null) return;        // hay estructuras en que la columna no sale: no es error
            c.Caption = titulo;
            // A null tip leaves the existing tooltip in place; an empty string would replace it.
            if (tip != null) c.ToolTip = tip;
        }

        /// <summary>
        /// Builds the single status line after binding. It sums the whole table, not the visible
        /// grid, and adds warnings about what the database lacks and about how returns were
        /// treated.
        /// </summary>
        private void Resumir(DataTable dt, int dias, Esquema esq, bool restar, bool hayFiltroDocumento)
        {
            // Guards the division below; a count of zero or less shows a message instead of
            // totals.
            if (dias <= 0)
            {
                Estado("El periodo no tiene días: la fecha «Hasta» es anterior a la de «Desde».", false);
                return;
            }
            if (dt.Rows.Count == 0)
            {
                Estado($"No hay ventas en el periodo elegido ({dias} día(s)) con esos filtros.", false);
                return;
            }

            // Totales del periodo completo.
            decimal unidades = dt.AsEnumerable().Sum(r => r.IsNull("Unidades") ? 0m : Convert.ToDecimal(r["Unidades"]));
            // NULL amounts count as zero in the sum, the same convention Dec uses.
            decimal importe = dt.AsEnumerable().Sum(r => r.IsNull("Importe") ? 0m : Convert.ToDecimal(r["Importe"]));
            // Las piezas de combos NO se le suman a «Unidades»: van aparte.
            string extraCombos = !dt.Columns.Contains("PiezasEnCombos") ? "" : $"   En combos: {dt.AsEnumerable().Sum(r => r.IsNull("PiezasEnCombos") ? 0m : Convert.ToDecimal(r["PiezasEnCombos"])):N2}";

            // Example: an amount of 3,650.00 over 30 days gives 121.666…, shown as 121.67 after
            // rounding to two places.
            decimal diario = Math.Round(importe / dias, 2);
            string extra = "";
            // The no-tax warning needs both columns missing; either one alone is enough for the
            // amount to be reported as taxed.
            if (!esq.TieneTotalLinea && !esq.TieneIva)
                extra += "   ⚠ esta base no guarda el total ni el IVA por partida: el importe sale del subtotal, sin impuestos";
            if (!esq.TieneMovInv)
                extra += "   ⚠ esta base no registra devoluciones: el promedio es de lo VENDIDO, sin netear";
            else if (!restar)
                extra += "   ⚠ sin restar devoluciones";
            // Returns without a ticket have no store, register or cashier, so a filter on any of
            // those leaves them out of the net figure.
            if (restar && hayFiltroDocumento)
                extra += "   ⚠ con filtro de tienda/caja/cajero, las devoluciones SIN ticket quedan fuera del neto";

            Estado($"{dt.Rows.Count:N0} artículo(s) en {dias} día(s).   " +
                   $"Unidades: {unidades:N2}{extraCombos}   Importe: {Pesos(importe)}   " +
                   $"Importe/día del negocio: {Pesos(diario)}" + extra, false);
        }

        /// <summary>
        /// Custom format with two decimals, for example 1234.5 shows as $1,234.50 with the current
        /// culture's separators.
        /// </summary>
        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        /// <summary>
        /// Si hay filtro de tienda, caja o cajero: con él, las devoluciones sin ticket quedan
        /// fuera del neto, y se avisa.
        /// </summary>
        private bool HayFiltroDeDocumento()
        {
            // Only store, register and cashier count; salesperson and warehouse filters do not
            // trigger the warning about unticketed returns.
            return _barra.TiendasSeleccionadas().Count > 0
                || _barra.CajasSeleccionadas().Count > 0
                || _barra.CajerosSeleccionados().Count > 0;
        }

        private void Exportar(string tipo)
        {
            // An empty view means either no query yet or a cleared grid, so an export never
            // carries the default dates in its title.
            if (_view.RowCount <= 0)
            {
                XtraMessageBox.Show(this, "Primero consulte: no hay datos que exportar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Anything other than "pdf" is treated as Excel, both for the extension and for
                // the exporter used below.
                string ext = tipo == "pdf" ? "pdf" : "xlsx";
                string ruta = PdfExportHelper.ResolverRutaExport(
                    tipo == "pdf" ? "PDF (*.pdf)|*.pdf" : "Excel (*.xlsx)|*.xlsx",
                    $"PromedioVentasArticulo_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.{ext}");
                // A null path means the user cancelled the file dialog, so nothing is written or
                // shown.
                if (ruta == null) return;

                // El periodo y el criterio del neto van en el encabezado del archivo: un Excel
                // sin fechas ni criterio es un número suelto.
                string titulo = $"{Text} — {_desdeConsultado:dd/MM/yyyy} a {_hastaConsultado:dd/MM/yyyy}"
                                + (_chkNeto.Checked ? " (neto de devoluciones)" : " (sin restar devoluciones)");

                // Both exporters receive the grid control, so the file holds what the grid shows.
                if (tipo == "pdf") PdfExportHelper.ExportarPdf(_grid, ruta, titulo);
                else PdfExportHelper.ExportarXlsx(_grid, ruta, titulo);

                // The message shows the full path so the user can find the file.
                XtraMessageBox.Show(this, "Archivo generado:\n" + ruta, "Exportación",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReportePromedioVentasArticulo.Exportar",
                    tipo == "pdf"
                        ? "No se pudo exportar el promedio de ventas por artículo a PDF."
                        : "No se pudo exportar el promedio de ventas por artículo a Excel.",
                    ex);
            }
        }

        /// <summary>
        /// Disables every control that could start another query, clear the filters or export while
        /// a query runs, and turns on the wait cursor.
        /// </summary>
        private void PonerOcupado(bool ocupado)
        {
            _barra.BtnConsultar.Enabled = !ocupado;
            _barra.BtnLimpiar.Enabled = !ocupado;
            _btnExcel.Enabled = !ocupado;
            _btnPdf.Enabled = !ocupado;
            // While the schema is unknown the checkbox stays enabled. Once the schema shows no
            // movement table, it stays disabled even after the query ends.
            _chkNeto.Enabled = !ocupado && (_esquema?.TieneMovInv ?? true);
            UseWaitCursor = ocupado;
        }

        /// <summary>
        /// With neutro false, the label color is reset to its default by turning UseForeColor off,
        /// so an earlier error color does not linger into the next message.
        /// </summary>
        private void Estado(string texto, bool neutro)
        {
            _lblEstado.Text = texto;
            _lblEstado.Appearance.ForeColor = neutro ? ColorSemantico.Neutro : System.Drawing.Color.Empty;
            _lblEstado.Appearance.Options.UseForeColor = neutro;
        }

        // =============================================================
        // Datos
        // =============================================================
        private sealed record Esquema(bool TieneTienda, bool TieneCaja, bool TieneVendedor, bool TieneCancel,
            bool TieneIva, bool TieneTotalLinea, bool TieneMovInv, bool TieneMovAlmacen, bool TieneMovPrecio,
            bool TieneCategoria, bool TieneFamilia, bool TieneSubfamilia);

        /// <summary>
        /// Immutable snapshot of what the user chose, taken on the UI thread and handed to Leer on
        /// the background thread.
        /// </summary>
        private sealed record Pedido(Esquema Esq, string FiltroVenta, string FiltroDevolucion, bool Restar,
            bool UsaAlmacen, List<int> Categorias, List<int> Familias, List<int> Subfamilias,
            bool SoloConMovimiento, DateTime Desde, DateTime Hasta);

        /// <summary>
        /// Pairs the display table with the day count that Resumir needs for its daily amount and
        /// its messages.
        /// </summary>
        private sealed record Resultado(DataTable Tabla, int Dias);

        // =============================================================
        // Diseño
        // =============================================================
        private System.ComponentModel.IContainer components = null;
        private FlowLayoutPanel flpOpciones;
        private TableLayoutPanel tlpCeldaCategoria;
        private LabelControl lblCategoria;
        private CheckedComboBoxEdit _cboCategorias;
        private TableLayoutPanel tlpCeldaFamilia;
        private LabelControl lblFamilia;
        private CheckedComboBoxEdit _cboFamilias;
        private TableLayoutPanel tlpCeldaSubfamilia;
        private LabelControl lblSubfamilia;
        private CheckedComboBoxEdit _cboSubfamilias;
        /// <summary>
        /// Starts checked, so the net figure is the default. The form turns it off and locks it
        /// when the database has no movement table.
        /// </summary>
        private CheckEdit _chkNeto;
        /// <summary>
        /// Starts checked; its value goes to the SQL as SoloConMovimiento through the Pedido.
        /// </summary>
        private CheckEdit _chkSoloMovidos;
        private SimpleButton _btnExcel;
        private SimpleButton _btnPdf;
        private LabelControl _lblEstado;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;

        /// <summary>
        /// Disposes the designer container when there is one, then hands off to the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is added to the form before the status label and the option panel, so the two
        /// top-docked strips claim their space first and the grid fills the rest. Both checkboxes
        /// start checked, and the status label starts with TextoInicial, the same text Limpiar puts
        /// back.
        /// </summary>
        private void InitializeComponent()
        {
            this.flpOpciones = new FlowLayoutPanel();
            this.tlpCeldaCategoria = new TableLayoutPanel();
            this.lblCategoria = new LabelControl();
            this._cboCategorias = new CheckedComboBoxEdit();
            this.tlpCeldaFamilia = new TableLayoutPanel();
            this.lblFamilia = new LabelControl();
            this._cboFamilias = new CheckedComboBoxEdit();
            this.tlpCeldaSubfamilia = new TableLayoutPanel();
            this.lblSubfamilia = new LabelControl();
            this._cboSubfamilias = new CheckedComboBoxEdit();
            this._chkNeto = new CheckEdit();
            this._chkSoloMovidos = new CheckEdit();
            this._btnExcel = new SimpleButton();
            this._btnPdf = new SimpleButton();
            this._lblEstado = new LabelControl();
            this._grid = new DevExpress.XtraGrid.GridControl();
            this._view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpOpciones.SuspendLayout();
            this.tlpCeldaCategoria.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._cboCategorias.Properties)).BeginInit();
            this.tlpCeldaFamilia.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._cboFamilias.Properties)).BeginInit();
            this.tlpCeldaSubfamilia.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._cboSubfamilias.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._chkNeto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._chkSoloMovidos.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).BeginInit();
            this.SuspendLayout();
            //
            // flpOpciones
            //
            this.flpOpciones.AutoSize = true;
            this.flpOpciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flpOpciones.Controls.Add(this.tlpCeldaCategoria);
            this.flpOpciones.Controls.Add(this.tlpCeldaFamilia);
            this.flpOpciones.Controls.Add(this.tlpCeldaSubfamilia);
            this.flpOpciones.Controls.Add(this._chkNeto);
            this.flpOpciones.Controls.Add(this._chkSoloMovidos);
            this.flpOpciones.Controls.Add(this._btnExcel);
            this.flpOpciones.Controls.Add(this._btnPdf);
            this.flpOpciones.Dock = DockStyle.Top;
            this.flpOpciones.Name = "flpOpciones";
            this.flpOpciones.Padding = new Padding(6, 4, 6, 4);
            this.flpOpciones.TabIndex = 0;
            //
            // tlpCeldaCategoria
            //
            this.tlpCeldaCategoria.Anchor = AnchorStyles.Left;
            this.tlpCeldaCategoria.AutoSize = true;
            this.tlpCeldaCategoria.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tlpCeldaCategoria.ColumnCount = 2;
            this.tlpCeldaCategoria.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpCeldaCategoria.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpCeldaCategoria.Controls.Add(this.lblCategoria, 0, 0);
            this.tlpCeldaCategoria.Controls.Add(this._cboCategorias, 1, 0);
            this.tlpCeldaCategoria.Margin = new Padding(0, 3, 12, 3);
            this.tlpCeldaCategoria.Name = "tlpCeldaCategoria";
            this.tlpCeldaCategoria.RowCount = 1;
            this.tlpCeldaCategoria.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpCeldaCategoria.TabIndex = 0;
            //
            // lblCategoria
            //
            this.lblCategoria.Anchor = AnchorStyles.Left;
            this.lblCategoria.Margin = new Padding(0, 3, 6, 3);
            this.lblCategoria.Name = "lblCategoria";
            this.lblCategoria.TabIndex = 0;
            this.lblCategoria.Text = "Categoría:";
            //
            // _cboCategorias
            //
            this._cboCategorias.Anchor = AnchorStyles.Left;
            this._cboCategorias.Margin = new Padding(0, 3, 0, 3);
            this._cboCategorias.Name = "_cboCategorias";
            this._cboCategorias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._cboCategorias.Size = new System.Drawing.Size(160, 20);
            this._cboCategorias.TabIndex = 1;
            //
            // tlpCeldaFamilia
            //
            this.tlpCeldaFamilia.Anchor = AnchorStyles.Left;
            this.tlpCeldaFamilia.AutoSize = true;
            this.tlpCeldaFamilia.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tlpCeldaFamilia.ColumnCount = 2;
            this.tlpCeldaFamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpCeldaFamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpCeldaFamilia.Controls.Add(this.lblFamilia, 0, 0);
            this.tlpCeldaFamilia.Controls.Add(this._cboFamilias, 1, 0);
            this.tlpCeldaFamilia.Margin = new Padding(0, 3, 12, 3);
            this.tlpCeldaFamilia.Name = "tlpCeldaFamilia";
            this.tlpCeldaFamilia.RowCount = 1;
            this.tlpCeldaFamilia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpCeldaFamilia.TabIndex = 1;
            //
            // lblFamilia
            //
            this.lblFamilia.Anchor = AnchorStyles.Left;
            this.lblFamilia.Margin = new Padding(0, 3, 6, 3);
            this.lblFamilia.Name = "lblFamilia";
            this.lblFamilia.TabIndex = 0;
            this.lblFamilia.Text = "Familia:";
            //
            // _cboFamilias
            //
            this._cboFamilias.Anchor = AnchorStyles.Left;
            this._cboFamilias.Margin = new Padding(0, 3, 0, 3);
            this._cboFamilias.Name = "_cboFamilias";
            this._cboFamilias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._cboFamilias.Size = new System.Drawing.Size(160, 20);
            this._cboFamilias.TabIndex = 1;
            this._cboFamilias.EditValueChanged += new EventHandler(this._cboFamilias_EditValueChanged);
            //
            // tlpCeldaSubfamilia
            //
            this.tlpCeldaSubfamilia.Anchor = AnchorStyles.Left;
            this.tlpCeldaSubfamilia.AutoSize = true;
            this.tlpCeldaSubfamilia.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tlpCeldaSubfamilia.ColumnCount = 2;
            this.tlpCeldaSubfamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpCeldaSubfamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpCeldaSubfamilia.Controls.Add(this.lblSubfamilia, 0, 0);
            this.tlpCeldaSubfamilia.Controls.Add(this._cboSubfamilias, 1, 0);
            this.tlpCeldaSubfamilia.Margin = new Padding(0, 3, 12, 3);
            this.tlpCeldaSubfamilia.Name = "tlpCeldaSubfamilia";
            this.tlpCeldaSubfamilia.RowCount = 1;
            this.tlpCeldaSubfamilia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpCeldaSubfamilia.TabIndex = 2;
            //
            // lblSubfamilia
            //
            this.lblSubfamilia.Anchor = AnchorStyles.Left;
            this.lblSubfamilia.Margin = new Padding(0, 3, 6, 3);
            this.lblSubfamilia.Name = "lblSubfamilia";
            this.lblSubfamilia.TabIndex = 0;
            this.lblSubfamilia.Text = "Subfamilia:";
            //
            // _cboSubfamilias
            //
            this._cboSubfamilias.Anchor = AnchorStyles.Left;
            this._cboSubfamilias.Margin = new Padding(0, 3, 0, 3);
            this._cboSubfamilias.Name = "_cboSubfamilias";
            this._cboSubfamilias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._cboSubfamilias.Size = new System.Drawing.Size(160, 20);
            this._cboSubfamilias.TabIndex = 1;
            //
            // _chkNeto
            //
            this._chkNeto.Anchor = AnchorStyles.Left;
            this._chkNeto.EditValue = true;
            this._chkNeto.Margin = new Padding(0, 3, 12, 3);
            this._chkNeto.Name = "_chkNeto";
            this._chkNeto.Properties.Caption = "Restar devoluciones (neto)";
            this._chkNeto.Size = new System.Drawing.Size(200, 20);
            this._chkNeto.TabIndex = 3;
            this._chkNeto.ToolTip = "Resta la mercancía devuelta en el periodo antes de promediar. Apagada, el promedio es de lo que se vendió, sin descontar lo que regresó.";
            this._chkNeto.CheckedChanged += new EventHandler(this._chkNeto_CheckedChanged);
            //
            // _chkSoloMovidos
            //
            this._chkSoloMovidos.Anchor = AnchorStyles.Left;
            this._chkSoloMovidos.EditValue = true;
            this._chkSoloMovidos.Margin = new Padding(0, 3, 12, 3);
            this._chkSoloMovidos.Name = "_chkSoloMovidos";
            this._chkSoloMovidos.Properties.Caption = "Solo artículos con movimiento";
            this._chkSoloMovidos.Size = new System.Drawing.Size(210, 20);
            this._chkSoloMovidos.TabIndex = 4;
            this._chkSoloMovidos.ToolTip = "Apagada, salen también los artículos que no se movieron en el periodo, con sus promedios en cero. Sobre un catálogo grande son miles de renglones.";
            //
            // _btnExcel
            //
            this._btnExcel.Anchor = AnchorStyles.Left;
            this._btnExcel.Margin = new Padding(0, 3, 6, 3);
            this._btnExcel.Name = "_btnExcel";
            this._btnExcel.Size = new System.Drawing.Size(120, 28);
            this._btnExcel.TabIndex = 5;
            this._btnExcel.Text = "Exportar Excel";
            this._btnExcel.Click += new EventHandler(this._btnExcel_Click);
            //
            // _btnPdf
            //
            this._btnPdf.Anchor = AnchorStyles.Left;
            this._btnPdf.Margin = new Padding(0, 3, 12, 3);
            this._btnPdf.Name = "_btnPdf";
            this._btnPdf.Size = new System.Drawing.Size(110, 28);
            this._btnPdf.TabIndex = 6;
            this._btnPdf.Text = "Exportar PDF";
            this._btnPdf.Click += new EventHandler(this._btnPdf_Click);
            //
            // _lblEstado
            //
            this._lblEstado.Appearance.Options.UseTextOptions = true;
            this._lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this._lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this._lblEstado.Dock = DockStyle.Top;
            this._lblEstado.Name = "_lblEstado";
            this._lblEstado.Padding = new Padding(8, 4, 8, 4);
            this._lblEstado.TabIndex = 1;
            this._lblEstado.Text = TextoInicial;
            //
            // _grid
            //
            this._grid.Dock = DockStyle.Fill;
            this._grid.MainView = this._view;
            this._grid.Name = "_grid";
            this._grid.TabIndex = 2;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });
            //
            // _view
            //
            this._view.GridControl = this._grid;
            this._view.Name = "_view";
            this._view.OptionsBehavior.Editable = false;
            this._view.OptionsView.ShowGroupPanel = false;
            //
            // FrmReportePromedioVentasArticulo
            //
            this.ClientSize = new System.Drawing.Size(1220, 640);
            this.Controls.Add(this._grid);
            this.Controls.Add(this._lblEstado);
            this.Controls.Add(this.flpOpciones);
            this.MinimumSize = new System.Drawing.Size(520, 380);
            this.Name = "FrmReportePromedioVentasArticulo";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = Titulo;
            this.Load += new EventHandler(this.FrmReportePromedioVentasArticulo_Load);
            this.flpOpciones.ResumeLayout(false);
            this.flpOpciones.PerformLayout();
            this.tlpCeldaCategoria.ResumeLayout(false);
            this.tlpCeldaCategoria.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._cboCategorias.Properties)).EndInit();
            this.tlpCeldaFamilia.ResumeLayout(false);
            this.tlpCeldaFamilia.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._cboFamilias.Properties)).EndInit();
            this.tlpCeldaSubfamilia.ResumeLayout(false);
            this.tlpCeldaSubfamilia.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._cboSubfamilias.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._chkNeto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._chkSoloMovidos.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
