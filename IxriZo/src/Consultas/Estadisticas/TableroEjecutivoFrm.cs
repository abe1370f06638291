/*
 * Drives a read-only sales dashboard. On load it reads the active stores on a worker thread, fills
 * the store picker and, only if that worked, runs a first query; after that it queries only when
 * Actualizar is pressed. Actualizar copies the period, stores and goal type on the UI thread, Leer
 * gathers KPIs, daily sales, a top-15 item list and the current goal off that thread, and Pintar
 * fills the seven cards, the bar chart, the grid and the status line. Every filter change bumps
 * _versionFiltros and clears any figures shown, so a reply is painted only if its filters are
 * still the ones on screen. _consultando allows one query at a time, and _veCostos, set once at
 * load, decides whether the margin and inventory cards are filled.
 */
using DevExpress.XtraEditors;
namespace IxriZo.Consultas.Estadisticas
{
    using Ventas = IxriZo.Ventas;
    /// <summary>
    /// Resumen ejecutivo del negocio: al presionar Actualizar pinta KPIs, ventas por día y top de artículos
    /// para el periodo y las tiendas elegidas (vacío = todas las del alcance del usuario). Ventas incluyen
    /// impuestos. Margen y valor de inventario se muestran solo si el usuario puede ver costos.
    /// </summary>
    public partial class TableroEjecutivoFrm : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Titulo becomes the window caption in InitializeComponent, and cTxtActualizar is put back
        /// on the button in Actualizar's finally block after it showed "Consultando…".
        /// </summary>
        private const string Titulo = "Resumen del negocio (BI)";
        private const string cTxtActualizar = "Actualizar";
        private const string cTxtInstruccion = "Elija el periodo y las tiendas, y presione Actualizar.";

        /// <summary>
        /// Set once by AplicarPermisoCostos during Load; Pintar writes the margin and inventory
        /// cards only when it is true.
        /// </summary>
        private bool _veCostos;
        /// <summary>
        /// True from the start of Actualizar until its finally block; it makes a second Actualizar
        /// return at once and keeps btnMetas_Click from starting a query in the middle of another.
        /// </summary>
        private bool _consultando;
        // las cifras en pantalla corresponden a los filtros con los que se consultó
        private bool _consultado;
        // sube con CADA cambio de filtro (no solo los que disparan Actualizar), para no pintar una respuesta vieja
        private int _versionFiltros;

        private const string cSinValor = "—";
        /// <summary>
        /// Shown when the read worked but a KPI has no value, unlike "—", which means the figure
        /// was cleared or cannot be shown.
        /// </summary>
        private const string cSinDato = "Sin dato";

        /// <summary>
        /// Each of these three properties builds a new array on every read; all three list the
        /// seven cards in the same order as flpTarjetas.
        /// </summary>
        private DevExpress.XtraEditors.PanelControl[] Tarjetas => new[]
        {
            pnlVentas, pnlTickets, pnlTicketProm, pnlMargen, pnlInventario, pnlRotacion, pnlMeta
        };
        private DevExpress.XtraEditors.LabelControl[] TitulosTarjeta => new[]
        {
            lblTitVentas, lblTitTickets, lblTitTicketProm, lblTitMargen, lblTitInventario, lblTitRotacion, lblTitMeta
        };
        private DevExpress.XtraEditors.LabelControl[] ValoresTarjeta => new[]
        {
            lblVentas, lblTickets, lblTicketProm, lblMargen, lblInventario, lblRotacion, lblMeta
        };

        public TableroEjecutivoFrm()
        {
            // ConfigurarUi must come after InitializeComponent, because it colours and wires
            // controls that only exist once that call has created them.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // DevExpress appearance values take effect only with their matching Options.Use… flag
            // set, so each colour below is paired with that flag.
            flpTarjetas.BackColor = Ventas.TemaTouch.Fondo;
            foreach (var card in Tarjetas)
            {
                card.Appearance.BackColor = Ventas.TemaTouch.Panel;
                card.Appearance.BorderColor = Ventas.TemaTouch.Separador;
                card.Appearance.Options.UseBackColor = true;
                card.Appearance.Options.UseBorderColor = true;
            }
            foreach (var t in TitulosTarjeta)
            {
                t.Appearance.ForeColor = Ventas.TemaTouch.TextoTenue;
                t.Appearance.Options.UseForeColor = true;
            }
            foreach (var v in ValoresTarjeta)
            {
                v.Appearance.ForeColor = Ventas.TemaTouch.Texto;
                v.Appearance.Options.UseForeColor = true;
            }
            lblNota.Appearance.ForeColor = Ventas.TemaTouch.TextoTenue;
            lblNota.Appearance.Options.UseForeColor = true;
            Ventas.TemaTouch.AccionPrincipal(btnActualizar);

            // Starts with the instruction text and no tone, so UseBackColor stays off.
            Estado(cTxtInstruccion);

            // la gráfica se acota a la mitad del panel (entre 120 y 300 px) para que el top quepa en una ventana chica
            split.SizeChanged += (_, _) => AcotarGrafica();
            // Shown sizes the chart once more when the form is first displayed, besides every
            // later size change of the split.
            Shown += (_, _) => AcotarGrafica();

            Helpers.UiReflujo.ScrollCuandoNoCabe(this, 300);
        }

        private void AcotarGrafica()
        {
            // Worked example: a split 470 px high gives 235, which lies within 120..300 and is
            // kept; 800 px gives 400, capped at 300; 200 px gives 100, raised to 120.
            var max = System.Math.Min(300, System.Math.Max(120, split.Height / 2));
            // A zero height, seen before layout, is skipped, and the splitter is set only when it
            // differs, so resizing does not set it again and again.
            if (split.Height > 0 && split.SplitterPosition != max)
                split.SplitterPosition = max;
        }

        private async void TableroEjecutivoFrm_Load(object sender, System.EventArgs e)
        {
            // Runs before any data is read, so cards hidden for lack of cost permission never show
            // a figure.
            AplicarPermisoCostos();

            var cargoTiendas = false;
            // Disabled while the store list loads, so no query starts before the picker has its
            // data.
            btnActualizar.Enabled = false;
            Estado("Cargando la lista de tiendas…");
            try
            {
                // LeerTiendas is static and touches no control, which is what lets it run on a
                // thread-pool thread.
                var dtTiendas = await System.Threading.Tasks.Task.Run(LeerTiendas);
                // The form may have been closed during the await; touching its controls then would
                // fail.
                if (IsDisposed) return;
                // el alcance de franquicia también acota la lista de tiendas del filtro
                Franquicias.FranquiciaReportGuard.FiltrarCatalogoTiendas(dtTiendas, "IdTienda");
                // The designer binds ValueMember to IdTienda and DisplayMember to Nombre, the two
                // columns LeerTiendas returns.
                lkpTienda.Properties.DataSource = dtTiendas;
                FiltroTiendas.HabilitarMemoria(lkpTienda);
                Estado(cTxtInstruccion);
                cargoTiendas = true;
            }
            catch (System.Exception ex)
            {
                if (IsDisposed) return;
                // Mostrar returns a folio, which is repeated in the status line so the user can
                // quote it.
                var folio = Diagnostico.ErroresUi.Mostrar(this, "TableroEjecutivoFrm.Load",
                    "No se pudo cargar la lista de tiendas del filtro.", ex);
                Estado("No se pudo cargar la lista de tiendas (folio " + folio + "). "
                     + "Puede presionar Actualizar para ver todas las tiendas a su alcance, "
                     + "o cerrar la ventana y volver a abrirla.", Helpers.ColorSemantico.Neutro);
            }
            finally
            {
                // Re-enabled on success and on failure alike, so after a failed load the user can
                // still query every store in scope.
                if (!IsDisposed) btnActualizar.Enabled = true;
            }

            // solo se consulta de entrada si la lista de tiendas cargó; sin ella caería en «todas»
            if (cargoTiendas && !IsDisposed) Actualizar();
        }

        private static System.Data.DataTable LeerTiendas()
        {
            // A new connection per call, disposed when the using block ends; the adapter fills the
            // table while it is open.
            using (var cn = Helpers.SqlConnectionFactory.OpenNew("LeerTiendas"))
            {
                var dt = new System.Data.DataTable();
                // Stores with a null Activo count as active, a null name becomes an empty string,
                // and rows come sorted by name.
                using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter(
                    "SELECT IdTienda, ISNULL(Nombre,'') AS Nombre FROM dbo.Tiendas WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn))
                {
                    da.Fill(dt);
                    return dt;
                }
            }
        }

        // Sin permiso de ver costos se ocultan las tarjetas de margen y de valor de inventario.
        private void AplicarPermisoCostos()
        {
            bool ve;
            try
            {
                // Any failure while checking the permission is treated as no permission and only
                // logged, so cost figures stay hidden.
                ve = Inventario.CostosVisibles.Permitido();
            }
            catch (System.Exception ex)
            {
                ve = false;
                Diagnostico.ErroresUi.Registrar("TableroEjecutivoFrm.PermisoCostos", ex, null);
            }
            _veCostos = ve;
            if (_veCostos) return;
            // Only these two cards are hidden; the rotation card stays visible without cost
            // permission.
            pnlMargen.Visible = false;
            pnlInventario.Visible = false;
        }

        // Rango [desde, hasta] del periodo elegido; la semana empieza el lunes.
        private System.ValueTuple<System.DateTime, System.DateTime> RangoSeleccionado()
        {
            // Only the date part is kept, so both ends of every range are whole days and hasta is
            // always today.
            var hoy = Configuracion.HorarioSistema.Ahora().Date;
            // Item order is Hoy, Esta semana, Este mes, Este año, Últimos 30 días; index 2 and any
            // other index, -1 included, fall to the month. Week example: on a Wednesday DayOfWeek
            // is 3, (3+6)%7 = 2, so the range starts two days back on Monday; on a Sunday (0) it
            // starts six days back. AddDays(-29) plus today makes 30 days.
            return cmbPeriodo.SelectedIndex switch
            {
                0 => (hoy, hoy),                                   // Hoy
                1 => (hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7)), hoy), // Esta semana (lunes)
                3 => (new System.DateTime(hoy.Year, 1, 1), hoy),   // Este año
                4 => (hoy.AddDays(-29), hoy),                      // Últimos 30 días
                _ => (new System.DateTime(hoy.Year, hoy.Month, 1), hoy), // Este mes (por defecto)
            };
        }

        /// <summary>
        /// An empty list means the user ticked no store.
        /// </summary>
        private System.Collections.Generic.List<int> TiendasSeleccionadas()
            => FiltroTiendas.Seleccionadas(lkpTienda);

        // Tipo de meta que corresponde al periodo elegido. Los periodos flotantes (semana, 30 días) no tienen
        // meta propia: null = no se le pinta meta.
        private string TipoMetaSeleccionado() => cmbPeriodo.SelectedIndex switch
        {
            0 => "Diario",
            2 => "Mensual",
            3 => "Anual",
            _ => null,
        };

        /// <summary>
        /// Both filter editors route to the same handler, so period and store changes are handled
        /// alike.
        /// </summary>
        private void cmbPeriodo_SelectedIndexChanged(object sender, System.EventArgs e) => FiltrosCambiaron();
        private void lkpTienda_EditValueChanged(object sender, System.EventArgs e) => FiltrosCambiaron();

        // Mover un filtro no vuelve a consultar: vacía las cifras y pide presionar Actualizar, para que no queden
        // cifras de otros filtros bajo el encabezado nuevo.
        private void FiltrosCambiaron()
        {
            // Incremented even before anything is shown, so a query already running, such as the
            // one started by Load, is thrown away when it returns.
            _versionFiltros++;
            // Before the first successful query there is nothing to clear, and the current status
            // text, perhaps a load error, is left in place.
            if (!_consultado) return;
            Vaciar();
            Estado("Cambió el periodo o las tiendas: presione Actualizar para ver las cifras que les corresponden.");
        }

        private void btnActualizar_Click(object sender, System.EventArgs e) => Actualizar();

        private void btnMetas_Click(object sender, System.EventArgs e)
        {
            // The goals dialog opens only after the permission check passes; otherwise nothing
            // happens.
            if (!Security.RoleGuard.RequirePermissionOSupervisor(this, "FUNC_RPT_METAS",
                    "Configurar metas de venta"))
                return;
            using (var p = new FrmMetasVentas()) p.ShowDialog(this);
            // las metas pudieron cambiar: si ya había cifras, se recalculan
            if (_consultado && !_consultando) Actualizar();
        }

        private async void Actualizar()
        {
            // Guards against a second query while one is running, for example from btnMetas_Click
            // or a double press.
            if (_consultando) return;

            // Filters are read here on the UI thread, and only these locals go into the worker
            // lambda, which reads no control.
            var (desde, hasta) = RangoSeleccionado();
            var idTiendas = TiendasSeleccionadas();
            // True only with no store ticked and a scope that is not restricted; with a restricted
            // scope an empty list does not mean every store. It is passed only to the goal lookup.
            var todas = idTiendas.Count == 0 && !Franquicias.FranquiciaReportGuard.AlcanceTiendas().Restringido;
            var tipoMeta = TipoMetaSeleccionado();

            // Snapshot compared after the await with the current counter, to detect a filter
            // change made while waiting.
            var version = _versionFiltros;
            _consultando = true;
            btnActualizar.Enabled = false;
            btnActualizar.Text = "Consultando…";
            Estado("Consultando…");
            UseWaitCursor = true;

            try
            {
                // KPIs, gráfica, top y meta se leen fuera del hilo de la UI.
                var lectura = await System.Threading.Tasks.Task.Run(() => Leer(desde, hasta, idTiendas, todas, tipoMeta));

                if (IsDisposed) return;

                // se cambió un filtro MIENTRAS se consultaba: esta respuesta describe otros filtros
                if (version != _versionFiltros)
                {
                    Vaciar();
                    Estado("Cambió el periodo o las tiendas mientras se consultaba: presione Actualizar para ver las cifras que les corresponden.");
                    return;
                }

                // _consultado is set only after Pintar returns, so an exception thrown while
                // painting goes to the catch, which clears the screen.
                Pintar(lectura, desde, hasta, tipoMeta);
                _consultado = true;
            }
            catch (System.Exception ex)
            {
                if (IsDisposed) return;
                // Vaciar also resets _consultado; the extra text sent to the error log records the
                // dates and store ids that failed.
                Vaciar();
                var folio = Diagnostico.ErroresUi.Mostrar(this, "TableroEjecutivoFrm.Actualizar",
                    "No se pudo consultar el resumen del negocio.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}, tiendas [{string.Join(",", idTiendas)}]");
                Estado("No se pudo consultar (folio " + folio + "). Revise la conexión y vuelva a presionar Actualizar.",
                    Helpers.ColorSemantico.Neutro);
            }
            finally
            {
                // Reset even if the form was disposed; the controls are touched only when it still
                // exists.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnActualizar.Text = cTxtActualizar;
                    btnActualizar.Enabled = true;
                }
            }
        }

        // Todo lo que se lee fuera del hilo de la UI para pintar el tablero.
        private sealed record LecturaTablero(
            TableroBiService.ResumenKpis Kpis,
            System.Data.DataTable PorDia,
            System.Data.DataTable Top,
            MetaVigente Meta,
            System.Exception ErrorMeta,
            Core.Compras.BaseMargen Metodo);

        /// <summary>
        /// Runs on a thread-pool thread and reads no control. The three service reads run one after
        /// another; an exception from any of them reaches Actualizar's catch, which clears the
        /// screen, while a goal failure is kept in the result instead.
        /// </summary>
        private static LecturaTablero Leer(
            System.DateTime desde, System.DateTime hasta, System.Collections.Generic.List<int> idTiendas,
            bool todas, string tipoMeta)
        {
            var kpis = TableroBiService.ObtenerKpis(desde, hasta, idTiendas);
            var porDia = TableroBiService.VentasPorDia(desde, hasta, idTiendas);
            // 15 is the number of rows requested for the top list.
            var top = TableroBiService.TopArticulos(desde, hasta, idTiendas, 15);

            // La meta se lee aparte: si falla, el error se guarda y los KPIs y la gráfica se pintan igual.
            MetaVigente meta = null; System.Exception errorMeta = null;
            // tipoMeta is null for the floating periods, so no goal is read for them and Meta and
            // ErrorMeta both stay null.
            if (tipoMeta != null)
                try { meta = MetasVentasService.ObtenerVigente(tipoMeta, idTiendas, todas); }
                catch (System.Exception ex) { errorMeta = ex; }

            // The method returned here decides in Pintar which margin heads the card and which one
            // goes to its tooltip.
            var metodo = IxriZo.Articulos.MetodoUtilidadConfig.ParaReporte(Core.Compras.BaseMargen.SobreVenta);
            return new LecturaTablero(kpis, porDia, top, meta, errorMeta, metodo);
        }

        // Solo presenta lo ya leído: no consulta la base de datos.
        private void Pintar(LecturaTablero l, System.DateTime desde, System.DateTime hasta, string tipo)
        {
            var k = l.Kpis;
            // Each reason other than Ninguno blocks its group of figures: SinVentas the sales,
            // margin, rotation, chart and top; SinInventario the inventory value and rotation.
            var maletasSinVenta = k.SinVentas != Core.Franquicias.MotivoSinCifras.Ninguno;
            var maletasSinInventario = k.SinInventario != Core.Franquicias.MotivoSinCifras.Ninguno;
            var porqueVentas = Core.Franquicias.FranquiciaAlcance.Aviso(k.SinVentas);
            var porqueCostos = Core.Franquicias.FranquiciaAlcance.Aviso(k.SinInventario);

            // Una cifra que no se puede mostrar lleva el motivo en el tooltip; se limpian los de la consulta anterior.
            foreach (var tile in ValoresTarjeta) tile.ToolTip = string.Empty;

            // With sales blocked, the three sales cards show "—" and carry the reason in their
            // tooltips instead of figures.
            if (maletasSinVenta)
            {
                SinCifra(lblVentas, porqueVentas);
                SinCifra(lblTickets, porqueVentas);
                SinCifra(lblTicketProm, porqueVentas);
            }
            else
            {
                lblVentas.Text = Pesos(k.Ventas);
                // N0 gives a whole number with group separators, e.g. 1234 as "1,234" under comma
                // grouping.
                lblTickets.Text = k.Tickets.ToString("N0");
                lblTicketProm.Text = Pesos(k.TicketPromedio);
            }

            // Without cost permission these cards are hidden, so they are left untouched here.
            if (_veCostos)
            {
                // With SobreVenta the card shows MargenPct and the tooltip shows UtilidadCostoPct;
                // otherwise the two swap. Example: MargenPct 32.44 shows "32.4%".
                var bruto = l.Metodo == Core.Compras.BaseMargen.SobreVenta;
                lblTitMargen.Text = bruto ? "MARGEN BRUTO" : "UTILIDAD S/COSTO";
                if (maletasSinVenta)
                {
                    SinCifra(lblMargen, porqueVentas);
                }
                else
                {
                    var margen = bruto ? k.MargenPct : k.UtilidadCostoPct;
                    var otra = bruto ? k.UtilidadCostoPct : k.MargenPct;
                    lblMargen.Text = margen.HasValue ? $"{margen.Value:N1}%" : cSinDato;
                    lblMargen.ToolTip = Core.Compras.MargenBase.NombreLargo(l.Metodo) + "." +
                        (otra.HasValue ? $"\n{Core.Compras.MargenBase.NombreLargo(Core.Compras.MargenBase.Otra(l.Metodo))}: {otra.Value:N1}%." : "");
                }

                // Inventory uses the inventory reason, not the sales one.
                if (maletasSinInventario)
                    SinCifra(lblInventario, porqueCostos);
                else
                    lblInventario.Text = k.ValorInventario.HasValue ? Pesos(k.ValorInventario.Value) : cSinDato;
            }
            // Rotation needs sales and inventory together; when both are blocked the sales reason
            // is the one shown.
            if (maletasSinVenta || maletasSinInventario)
                SinCifra(lblRotacion, maletasSinVenta ? porqueVentas : porqueCostos);
            else
                lblRotacion.Text = k.RotacionAnual.HasValue ? $"{k.RotacionAnual.Value:N2}x" : cSinDato;

            if (maletasSinVenta)
            {
                // sin ventas que mostrar: la gráfica y el top se vacían
                VaciarGrafica();
                // With sales blocked the chart keeps no bars and only a title that points to the
                // status line.
                chart.Titles.Add(new DevExpress.XtraCharts.ChartTitle
                {
                    Text = "Ventas por día: no se le pueden enseñar (vea el aviso de arriba)",
                });
                grid.DataSource = null;
                // Columns are removed along with the data, so no headers from the previous top
                // remain in the empty grid.
                view.Columns.Clear();
            }
            else
            {
                CargarGrafica(l.PorDia);
                CargarTop(l.Top);
            }

            // The status line starts with the inclusive range in day/month/year form and the day
            // count, and warns when no cost valuation exists.
            var txt = $"{desde:dd/MM/yyyy} – {hasta:dd/MM/yyyy}  ·  {k.Dias} día(s)"
                    + (k.HayCosto ? "" : "  ·  (sin valuación de costo)");
            // The "no sales" prefix appears only when sales are not blocked, there are zero
            // tickets and the daily table is empty.
            if (!maletasSinVenta && k.Tickets == 0 && l.PorDia.Rows.Count == 0)
                txt = "No hay ventas en el periodo elegido para esas tiendas.  ·  " + txt;
            // ActualizarMeta paints the goal card as a side effect and returns the text appended
            // to this line.
            txt += ActualizarMeta(l, tipo);

            var motivos = Core.Franquicias.FranquiciaAlcance.Avisos(k.SinVentas, k.SinInventario);
            // When any scope reason exists, the reasons lead the line and it takes the neutral
            // tone; otherwise it has no tone.
            if (motivos.Length > 0) Estado(motivos + "   ·   " + txt, Helpers.ColorSemantico.Neutro);
            else Estado(txt);
        }

        // Una tarjeta sin cifra muestra "—" y dice el porqué en el tooltip.
        private static void SinCifra(DevExpress.XtraEditors.LabelControl valor, string motivo)
        {
            // Same "—" that Vaciar uses, so a blocked card looks like a cleared one apart from its
            // tooltip.
            valor.Text = "—";
            valor.ToolTip = motivo;
        }

        // Pinta la tarjeta de la meta y devuelve el texto que se agrega a la línea de estado.
        private string ActualizarMeta(LecturaTablero l, string tipo)
        {
            // The checks run in order: no goal type, goal read failed, sales blocked, no usable
            // goal, and only then a percentage.
            if (tipo == null)
            {
                PintarMeta(Helpers.ColorSemantico.Neutro);
                lblMeta.Text = "No aplica";
                lblMeta.ToolTip = "Las metas son diarias, mensuales o anuales: elija «Hoy», «Este mes» o «Este año» para ver el avance.";
                return "";
            }

            if (l.ErrorMeta != null)
            {
                // The goal error is only logged, not shown in a dialog; its folio goes into the
                // status line while the other figures stay painted.
                var folio = Diagnostico.ErroresUi.Registrar("TableroEjecutivoFrm.Meta", l.ErrorMeta, "tipo " + tipo);
                PintarMeta(Helpers.ColorSemantico.Neutro);
                lblMeta.Text = cSinDato;
                lblMeta.ToolTip = "No se pudo leer la meta de venta.";
                return "   ·   No se pudo leer la meta de venta (folio " + folio + "); las demás cifras sí son las del periodo.";
            }

            // The reason comes from the KPIs first, then from the goal's own SinVentas; a null
            // goal counts as Ninguno.
            var motivo = l.Kpis.SinVentas != Core.Franquicias.MotivoSinCifras.Ninguno
                ? l.Kpis.SinVentas : l.Meta?.SinVentas ?? Core.Franquicias.MotivoSinCifras.Ninguno;

            // si las ventas del periodo no se pueden mostrar, tampoco se compara contra la meta
            if (motivo != Core.Franquicias.MotivoSinCifras.Ninguno)
            {
                PintarMeta(Helpers.ColorSemantico.Neutro);
                SinCifra(lblMeta, "No se compara contra la meta: las ventas del periodo no se le pueden enseñar.\n"
                               + Core.Franquicias.FranquiciaAlcance.Aviso(motivo));
                return "";
            }

            var meta = l.Meta;
            // Any state other than Hay, including a goal that was never read, ends as "Sin meta".
            if (meta == null || meta.Estado != Core.Estadisticas.EstadoMeta.Hay)
            {
                PintarMeta(Helpers.ColorSemantico.Neutro);
                // global is true only for NoSeSabe, which also means meta is not null when its
                // Motivo is read in the tooltip.
                var global = meta?.Estado == Core.Estadisticas.EstadoMeta.NoSeSabe;
                lblMeta.Text = "Sin meta";
                lblMeta.ToolTip = global
                    ? "La meta de este periodo no se puede reconstruir: " + meta.Motivo + "."
                    : "No hay una meta de venta vigente para este tipo de periodo y estas tiendas. Se captura en «Configurar metas»."
                      + (string.IsNullOrWhiteSpace(meta?.Motivo) ? "" : "\nSin meta: " + meta.Motivo + ".");
                // The status line gets a note only when the goal carries a non-blank reason.
                return string.IsNullOrWhiteSpace(meta?.Motivo) ? "" : "   ·   Sin meta " + tipo.ToLowerInvariant() + ": " + meta.Motivo;
            }

            // Attainment compares real sales with the goal amount; the expected progress comes
            // from the goal's start, end and today's date; IndiceRitmo joins the two and Evaluar
            // turns the result into a traffic light.
            var porc = Core.Estadisticas.MetaVentasCalculo.PorcentajeCumplimiento(meta.VentasReales, meta.Monto);
            var diasElapsed = Core.Estadisticas.MetaVentasCalculo.ProgresoEsperado(meta.Inicio, meta.Fin, Configuracion.HorarioSistema.Ahora().Date);
            var semaforo = Core.Estadisticas.MetaVentasCalculo.Evaluar(Core.Estadisticas.MetaVentasCalculo.IndiceRitmo(porc, diasElapsed));
            var juicio = semaforo switch
            {
                Core.Estadisticas.MetaVentasCalculo.Semaforo.Verde => Helpers.ColorSemantico.Bueno,
                Core.Estadisticas.MetaVentasCalculo.Semaforo.Amarillo => Helpers.ColorSemantico.Alerta,
                _ => Helpers.ColorSemantico.Malo,
            };

            PintarMeta(juicio);
            // N0 rounds to a whole percent, e.g. 87.6 shows "88%".
            lblMeta.Text = $"{porc:N0}%";
            lblMeta.ToolTip = string.Empty;
            // The projection is built from real sales and the same expected progress used for the
            // traffic light.
            var proyeccion = Core.Estadisticas.MetaVentasCalculo.Proyeccion(meta.VentasReales, diasElapsed);
            var alcance = meta.EsGlobal ? "global" : "de las tiendas elegidas";
            return $"   ·   Meta {alcance} {tipo.ToLowerInvariant()}: {Pesos(meta.Monto)}  ·  Real: {Pesos(meta.VentasReales)}  ·  Proyección: {Pesos(proyeccion)}";
        }

        private void PintarMeta(System.Drawing.Color? juicio)
        {
            // null restores the theme colours; Vaciar uses it, while ActualizarMeta always passes
            // a tone, Neutro at the least.
            if (juicio == null)
            {
                pnlMeta.Appearance.BackColor = Ventas.TemaTouch.Panel;
                lblMeta.Appearance.ForeColor = Ventas.TemaTouch.Texto;
                return;
            }
            var (bg, fg) = Helpers.ColorSemantico.Suave(juicio.Value);
            pnlMeta.Appearance.BackColor = bg;
            lblMeta.Appearance.ForeColor = fg;
        }

        // cifras → "—", sin color de juicio, sin gráfica ni top
        private void Vaciar()
        {
            // All seven cards are cleared, hidden ones included, and their tooltips with them.
            foreach (var v in ValoresTarjeta)
            {
                v.Text = "—";
                v.ToolTip = string.Empty;
            }
            PintarMeta(null);
            VaciarGrafica();
            grid.DataSource = null;
            view.Columns.Clear();
            // With _consultado false, a later filter change does not clear a second time and keeps
            // the status text already shown.
            _consultado = false;
        }

        // Quita series y títulos de la gráfica.
        private void VaciarGrafica()
        {
            // Titles are cleared as well as series because each paint adds a new title; without
            // this they would pile up.
            chart.Series.Clear();
            chart.Titles.Clear();
        }

        // Línea de estado bajo los filtros; con tono lleva el fondo suave de ese color.
        private void Estado(string texto, System.Drawing.Color? tono = null)
        {
            lblResumen.Text = texto;
            // A tone paints both background and text from the soft variant of that colour.
            if (tono.HasValue)
            {
                var (bg, fg) = Helpers.ColorSemantico.Suave(tono.Value);
                lblResumen.Appearance.BackColor = bg;
                lblResumen.Appearance.ForeColor = fg;
                lblResumen.Appearance.Options.UseBackColor = true;
            }
            else
            {
                lblResumen.Appearance.ForeColor = Ventas.TemaTouch.TextoTenue;
                // Turning off UseBackColor drops the background a previous tone left behind.
                lblResumen.Appearance.Options.UseBackColor = false;
            }
            lblResumen.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// The $ is literal and grouping follows the current culture: 1234.5 gives "$1,234.50" and
        /// -1234.5 gives "-$1,234.50" under comma grouping.
        /// </summary>
        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        private void CargarGrafica(System.Data.DataTable dt)
        {
            // Clears first so calling this again replaces the chart instead of adding to it.
            VaciarGrafica();
            chart.Titles.Add(new DevExpress.XtraCharts.ChartTitle { Text = "Ventas por día (con impuestos)" });

            // An empty table leaves only the title, with no series.
            if (dt.Rows.Count == 0) return;

            // The table must have a Dia date column and a Ventas value column; the series reads
            // them by name.
            var serie = new DevExpress.XtraCharts.Series("Ventas", DevExpress.XtraCharts.ViewType.Bar)
            {
                ArgumentDataMember = "Dia",
                ArgumentScaleType = DevExpress.XtraCharts.ScaleType.DateTime,
                DataSource = dt
            };
            serie.ValueDataMembers.AddRange("Ventas");
            serie.LabelsVisibility = DevExpress.Utils.DefaultBoolean.False;
            // The accent colour is set only when the series view really is a bar view.
            if (serie.View is DevExpress.XtraCharts.BarSeriesView bar)
                bar.Color = Ventas.TemaTouch.Acento;
            chart.Series.Add(serie);
            chart.Legend.Visibility = DevExpress.Utils.DefaultBoolean.False;

            // The X axis is measured in days and labelled day/month; the Y axis shows currency
            // without decimals and no title.
            if (chart.Diagram is DevExpress.XtraCharts.XYDiagram d)
            {
                d.AxisX.DateTimeScaleOptions.MeasureUnit = DevExpress.XtraCharts.DateTimeMeasureUnit.Day;
                d.AxisX.Label.TextPattern = "{A:dd/MM}";
                d.AxisY.Label.TextPattern = "{V:$#,##0}";
                d.AxisY.Title.Visibility = DevExpress.Utils.DefaultBoolean.False;
            }
        }

        private void CargarTop(System.Data.DataTable dt)
        {
            grid.DataSource = dt;
            // PopulateColumns rebuilds the columns from the table just bound, so PresentarTop must
            // follow it to set captions and formats.
            view.PopulateColumns();
            PresentarTop(view);
        }

        /// <summary>
        /// Static and given the view as a parameter, so it depends only on the column names, not on
        /// this form's state.
        /// </summary>
        internal static void PresentarTop(DevExpress.XtraGrid.Views.Grid.GridView view)
        {
            void T(string col, string caption, string fmt = "")
            {
                var c = view.Columns[col];
                // A missing column is skipped, so the table may lack any of these columns without
                // error.
                if (c == null) return;
                c.Caption = caption;
                // A numeric format is set only when one is given; C2 shows currency with two
                // decimals in the current culture.
                if (!string.IsNullOrEmpty(fmt))
                {
                    c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    c.DisplayFormat.FormatString = fmt;
                }
            }

            T("Clave", "Clave");
            T("Articulo", "Artículo");
            T("Cantidad", "Cantidad", "N2");
            T("Venta", "Venta", "C2");
            T("PctContrib", "% Contrib.", "N2");
            T("PctAcum", "% Acum.", "N2");
            T("Clase", "ABC");
            TopArticulosEstadisticaSql.TitularPiezas(view);

            // 'Articulo' arranca ancha para que quepa el nombre; el resto se ajusta al contenido.
            var art = view.Columns["Articulo"];
            // Width is set before BestFitColumns, which then fits the columns to their content.
            if (art != null) art.Width = 280;
            view.BestFitColumns();
        }
    }
}
