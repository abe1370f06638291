/*
 * Shows purchase-order lines grouped into one tab per supplier, lets the user edit only the final
 * quantity, and then saves them as draft purchase orders. Items come either from
 * StockService.ObtenerOCConIAAsync during Load, optionally narrowed to a set of article ids, or
 * ready-made from the list constructor, which skips the service call. ConstruirTabs binds each
 * supplier's items to its own grid. Those rows are the same objects held in _todosItems, so
 * btnConfirmar_Click reads every tab's edits from that list, offers a supplier for unassigned
 * items and calls StockService.GuardarOrdenesCompra. The confirm button stays disabled until Load
 * has built at least one tab.
 */
using System.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Ventas;

namespace IxriZo.Inventario
{
    // ─────────────────────────────────────────────────────────────────────
    // FrmPreviewOrdenCompra — Vista previa editable de OCs antes de guardar
    // Panel IA expandible
    // Proveedores + CantidadFinal pre-cargada por IA. Editable antes de guardar.
    // ─────────────────────────────────────────────────────────────────────
    internal sealed class FrmPreviewOrdenCompra : DevExpress.XtraBars.Ribbon.RibbonForm
    {
        // ── Designer ──────────────────────────────────────────────────────
        private System.ComponentModel.IContainer? components;
        /// <summary>
        /// Top panel stacks the bold title, the header row with the IA label and toggle button, and
        /// the read-only memo that fills the rest; btnIAToggle_Click changes its height.
        /// </summary>
        private DevExpress.XtraEditors.PanelControl pnlSuperior;
        private DevExpress.XtraEditors.MemoEdit txtIASuger;
        private System.Windows.Forms.TableLayoutPanel tlpIACabecera;
        private DevExpress.XtraEditors.LabelControl lblIA;
        private DevExpress.XtraEditors.SimpleButton btnIAToggle;
        private DevExpress.XtraEditors.LabelControl lblTitulo;
        private DevExpress.XtraTab.XtraTabControl tabProveedores;
        private System.Windows.Forms.TableLayoutPanel tlpPie;
        private DevExpress.XtraEditors.LabelControl lblEstado;
        private DevExpress.XtraEditors.SimpleButton btnConfirmar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;

        /// <summary>
        /// Warehouse passed to the service on load and to GuardarOrdenesCompra; items whose
        /// IdAlmacen is zero or negative are counted under this warehouse when orders are grouped.
        /// </summary>
        private readonly int _idAlmacen;
        /// <summary>
        /// Every item shown, across all tabs; each tab's grid binds a sub-list holding the same
        /// objects, so grid edits to CantidadFinal are visible here when confirming.
        /// </summary>
        private List<OrdenCompraItem> _todosItems = new();
        /// <summary>
        /// Keyed by IdProveedor, one entry per tab; rebuilt from scratch by ConstruirTabs and used
        /// to post pending cell edits before saving.
        /// </summary>
        private readonly Dictionary<int, (GridControl grid, GridView view, List<OrdenCompraItem> items)> _tabs = new();
        /// <summary>
        /// Starts true to match the memo being visible and the "▲ Colapsar" caption set in
        /// InitializeComponent.
        /// </summary>
        private bool _iaExpanded = true;
        private readonly AnalisisStockIA _analisisIA;
        /// <summary>
        /// Height the top panel had just before its last collapse; zero until the first collapse,
        /// in which case expanding keeps the current height.
        /// </summary>
        private int _altoSuperiorExpandido;
        /// <summary>
        /// Whether the quantities came from the IA; selects the status and confirmation wording.
        /// Stays false for a pre-loaded list.
        /// </summary>
        private bool _tuvoIA;
        /// <summary>
        /// Created in Load and cancelled in Dispose, so closing the form while the service call is
        /// pending signals cancellation to that call.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;

        /// <summary>
        /// Cuando no es null, se guardan y se previsualizan ÚNICAMENTE los artículos
        /// cuyo IdArticulo esté en este conjunto (los artículos de las alertas que el
        /// usuario pidió comprar).
        /// </summary>
        private readonly HashSet<int>? _soloArticulos;

        // ── Constructores ─────────────────────────────────────────────────
        public FrmPreviewOrdenCompra(int idAlmacen, AnalisisStockIA analisisIA)
            : this(idAlmacen, analisisIA, null) { }

        /// <param name="soloArticulos">Artículos a los que se restringe la OC (null = todos los del almacén).</param>
        public FrmPreviewOrdenCompra(int idAlmacen, AnalisisStockIA analisisIA, IEnumerable<int>? soloArticulos)
        {
            // Creates the controls that ConfigurarUi and every later method use, so it has to run
            // first.
            InitializeComponent();
            _idAlmacen = idAlmacen;
            _analisisIA = analisisIA;
            // The ids are copied into a set for lookups and duplicates collapse; null disables
            // filtering, while an empty sequence filters out every item.
            _soloArticulos = soloArticulos == null ? null : new HashSet<int>(soloArticulos);
            ConfigurarUi();
        }

        /// <summary>
        /// Constructor extendido desde "Solicitud de compra": recibe los artículos a
        /// comprar ya resueltos (del reporte) — sin segunda búsqueda ni IA. Se ofrece
        /// editarlos y se guardan tal cual vía GuardarOrdenesCompra.
        /// </summary>
        public FrmPreviewOrdenCompra(List<OrdenCompraItem> items, string origen, int idAlmacenPorOmision)
            : this(idAlmacenPorOmision, null!)
        {
            // A null list becomes empty, so Load reports that no article was received instead of
            // failing. This constructor chains with a null analysis and no article filter, so
            // _soloArticulos is null here.
            _itemsPrecargados = items ?? new List<OrdenCompraItem>();
            // A blank origin keeps the default text of _origen, which is also the text
            // GuardarOrdenesCompra receives.
            if (!string.IsNullOrWhiteSpace(origen)) _origen = origen;
        }

        // Lista proveniente de Solicitud de compra (si se construyó así el form).
        private readonly List<OrdenCompraItem>? _itemsPrecargados;
        /// <summary>
        /// Origin text shown in the panel for pre-loaded lists and passed to GuardarOrdenesCompra;
        /// only the list constructor can replace it.
        /// </summary>
        private readonly string _origen = "Generada automáticamente — módulo Alertas de Stock";

        /// <summary>
        /// Runs once from the constructor after InitializeComponent: marks btnConfirmar as the main
        /// action through TemaTouch and registers the form with UiReflujo.
        /// </summary>
        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnConfirmar);
            IxriZo.Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        /// <summary>
        /// async void because it is an event handler; every exception is caught inside, since
        /// nothing awaits this method. It ends in one of three ways: pre-loaded list shown, service
        /// failure or empty result reported, or tabs built and confirm enabled.
        /// </summary>
        private async void FrmPreviewOrdenCompra_Load(object? sender, EventArgs e)
        {
            // Fresh source for this load; Dispose cancels it.
            _cts = new System.Threading.CancellationTokenSource();
            // Kept disabled through every early return so nothing can be saved from an empty or
            // failed load.
            btnConfirmar.Enabled = false;
            lblEstado.Text = "Cargando los artículos con el análisis de IA…";
            try
            {
                // Caso 2 — viene de Solicitud de compra: la lista ya viene resuelta
                // (cantidad sugerida tomada del reporte); no se vuelve a buscar.
                if (_itemsPrecargados != null)
                {
                    // Same list instance as _itemsPrecargados, so grid edits change the caller's
                    // items too; _soloArticulos is not applied on this path.
                    _todosItems = _itemsPrecargados;
                    _tuvoIA = false;
                    lblIA.Text = "📄 Origen de las cantidades:";
                    // Clears any label colour so the theme default is used; this path carries no
                    // warning.
                    PintarEtiquetaIA(null);
                    txtIASuger.Text = _origen + " — las cantidades son las que muestra el reporte (sugerido = reponer hasta el máximo, o al doble del mínimo si no hay máximo). Ajústelas aquí antes de generar.";
                    // Empty list: confirm stays disabled and the method ends before any tab is
                    // created.
                    if (_todosItems.Count == 0)
                    {
                        btnConfirmar.Enabled = false;
                        lblEstado.Text = "No se recibió ningún artículo con cantidad sugerida.";
                        return;
                    }
                    ConstruirTabs(_todosItems);
                    btnConfirmar.Enabled = true;
                    lblEstado.Text = $"{_todosItems.Count} artículo(s) en {_tabs.Count} proveedor(es) — " +
                                     "cantidades tomadas del reporte. Revíselas antes de generar.";
                    return;
                }
                // Wait cursor only for the service call; the finally block clears it unless the
                // form has been disposed.
                this.UseWaitCursor = true;
                var resultado = await StockService.ObtenerOCConIAAsync(_idAlmacen, _cts.Token);
                // The form may have been closed while awaiting, and its controls must not be
                // touched after that.
                if (IsDisposed) return;

                _todosItems = resultado.Items;
                _tuvoIA     = resultado.TuvoIA;
                // Fills the top panel before the error check, so the IA text is visible even when
                // the load stops below.
                MostrarPanelIA(resultado.TuvoIA, resultado.AnalisisIA);

                // The service reports a failed query through the static UltimoErrorOC rather than
                // an exception, so it is read right after the call.
                if (!string.IsNullOrWhiteSpace(StockService.UltimoErrorOC))
                {
                    // La consulta de la orden de compra falló: se corta aquí, antes de
                    // construir pestañas, para no mostrar la lista en cero como si fuera real.
                    _todosItems = new List<OrdenCompraItem>();
                    btnConfirmar.Enabled = false;
                    string folio = Diagnostico.ErroresUi.Mostrar(this,
                        "FrmPreviewOrdenCompra.Load", "No se pudieron calcular los artículos de la orden de compra.",
                        new InvalidOperationException(StockService.UltimoErrorOC), $"almacén {_idAlmacen}");
                    lblEstado.Text = "No se pudieron calcular los artículos de la orden de compra " +
                                     $"(folio {folio}). Cierre esta ventana y vuelva a intentarlo.";
                    return;
                }

                // Counts how many service items the filter drops, e.g. 12 items of which 4 have
                // ids in the set leaves 4 and fueraDelFiltro = 8.
                int fueraDelFiltro = 0;
                if (_soloArticulos != null)
                {
                    int antes = _todosItems.Count;
                    _todosItems = _todosItems.Where(it => _soloArticulos.Contains(it.IdArticulo)).ToList();
                    fueraDelFiltro = antes - _todosItems.Count;
                }

                // Suffix for the status line only when a filter is active; the dropped count is
                // mentioned only when it is above zero.
                string nota = _soloArticulos == null ? ""
                    : " Solo los artículos de las alertas a la vista" +
                      (fueraDelFiltro > 0 ? $" ({fueraDelFiltro} más del almacén quedaron fuera por los filtros de Alertas)." : ".");

                // When the filter dropped items, the message says those items exist and how to see
                // them; otherwise it points to configuring minimum stock.
                if (_todosItems.Count == 0)
                {
                    btnConfirmar.Enabled = false;
                    lblEstado.Text = _soloArticulos != null && fueraDelFiltro > 0
                        ? "Ningún artículo de las alertas a la vista necesita orden de compra según el cálculo del sistema " +
                          "(stock mínimo); hay " + fueraDelFiltro + " más en el almacén que sí. Quite los filtros en Alertas de Stock " +
                          "y vuelva a generar para verlos."
                        : "No hay artículos por ordenar (ninguno por debajo de su stock mínimo). " +
                          "Configure el «Stock mínimo» de los artículos para que aparezcan aquí.";
                    return;
                }

                // Tabs are built from the filtered list, so _tabs.Count in the status below is the
                // number of suppliers actually shown.
                ConstruirTabs(_todosItems);
                btnConfirmar.Enabled = true;
                // Same count text for both sources; only the origin wording differs, and the
                // filter note is appended to either.
                lblEstado.Text = (_tuvoIA
                    ? $"{_todosItems.Count} artículo(s) en {_tabs.Count} proveedor(es) — cantidades optimizadas por IA."
                    : $"{_todosItems.Count} artículo(s) en {_tabs.Count} proveedor(es) — ⚠ IA no configurada: cantidades calculadas por el sistema (SP). Revíselas antes de generar.") + nota;
            }
            catch (OperationCanceledException ocEx)
            {
                // Cancellation comes from Dispose during a pending load, so it is only logged and
                // no message is shown.
                IxriZo.Helpers.AppLogger.Debug($"[FrmPreviewOrdenCompra] {ocEx.Message}");
            }
            catch (Exception ex)
            {
                // No dialog for a form that is already gone; otherwise the dialog returns a
                // reference number that is repeated in the status line.
                if (IsDisposed) return;
                btnConfirmar.Enabled = false;
                string folio = Diagnostico.ErroresUi.Mostrar(this,
                    "FrmPreviewOrdenCompra.Load", "No se pudieron cargar los artículos de la orden de compra.",
                    ex, $"almacén {_idAlmacen}");
                lblEstado.Text = $"No se pudieron cargar los artículos (folio {folio}). Cierre esta ventana y vuelva a intentarlo.";
            }
            finally
            {
                // A disposed form's cursor is left alone.
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                }
            }
        }

        // ── Construye tabs por proveedor ──────────────────────────────────
        private void ConstruirTabs(List<OrdenCompraItem> items)
        {
            // Clears both the map and the pages so a rebuild never leaves stale grids behind.
            _tabs.Clear();
            tabProveedores.TabPages.Clear();

            // One group per IdProveedor, ordered by the supplier name of each group's first item;
            // unassigned items that share the same id share one tab.
            var porProveedor = items.GroupBy(it => it.IdProveedor).OrderBy(g => g.First().Proveedor);

            foreach (var grupo in porProveedor)
            {
                var listGrupo = grupo.ToList();
                var prov      = listGrupo[0].Proveedor;
                var email     = listGrupo[0].EmailProveedor ?? "";
                // The tab takes the most pressing priority among its items: any URGENTE wins, then
                // any NORMAL, and anything else, including null or unknown values, counts as
                // PUEDE_ESPERAR.
                var prioridad = listGrupo.Any(it => it.Prioridad == "URGENTE") ? "URGENTE" :
                                listGrupo.Any(it => it.Prioridad == "NORMAL")  ? "NORMAL"  : "PUEDE_ESPERAR";
                // Snapshot of quantity times unit price at build time, e.g. 10 × 5.50 + 3 × 20 =
                // 115, shown with two decimals; it is not recalculated when CantidadFinal is
                // edited.
                var total     = listGrupo.Sum(it => it.CantidadFinal * it.PrecioUnitario);

                // Only the tab caption uses this marker; the header colour comes from
                // JuicioPrioridad.
                string emojiPrio = prioridad switch {
                    "URGENTE"      => "🔴",
                    "NORMAL"       => "🔵",
                    _              => "⚪"
                };

                // Tag holds the supplier key used in _tabs; Truncar cuts the caption name to 20
                // characters.
                var tab = new XtraTabPage
                {
                    Text    = $"{emojiPrio} {Truncar(prov, 20)}",
                    Padding = new System.Windows.Forms.Padding(4),
                    Tag     = grupo.Key
                };

                // Almacenes destino distintos dentro de este proveedor: al guardar se genera
                // una orden por almacén, así que aquí se avisa antes de confirmar.
                int nAlm = listGrupo.Select(it => it.IdAlmacen > 0 ? it.IdAlmacen : _idAlmacen).Distinct().Count();

                // Header info por proveedor (AutoSize en lugar de alto fijo)
                var lblInfoProv = new LabelControl {
                    Text = $"Proveedor: {prov}" +
                           (string.IsNullOrWhiteSpace(email) ? "" : $"  |  Email: {email}") +
                           $"  |  Prioridad: {prioridad}  |  Total estimado: {total:$#,##0.00}" +
                           (nAlm > 1 ? $"  |  ⚠ {nAlm} almacenes: se generará una orden por almacén" : ""),
                    Dock    = System.Windows.Forms.DockStyle.Top,
                    AutoSizeMode = LabelAutoSizeMode.Vertical,
                    Padding = new System.Windows.Forms.Padding(6, 8, 6, 8)
                };
                // Bold and wrapped so a long header with email and a warehouse warning grows
                // downward, with the vertical auto-size setting the height.
                lblInfoProv.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
                lblInfoProv.Appearance.Options.UseFont = true;
                lblInfoProv.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
                lblInfoProv.Appearance.Options.UseTextOptions = true;
                // PUEDE_ESPERAR yields null, which leaves the theme's default text colour.
                var colorPrio = JuicioPrioridad(prioridad);
                if (colorPrio is { } cp)
                {
                    lblInfoProv.Appearance.ForeColor = cp;
                    lblInfoProv.Appearance.Options.UseForeColor = true;
                }

                // Grid editable dentro de la tab
                var gridCtrl = new GridControl { Dock = System.Windows.Forms.DockStyle.Fill };
                // The view must become the grid's MainView before ConfigurarColumnasProv runs,
                // because that method reaches view.GridControl to register the spin editor.
                var gridView = new GridView();
                gridCtrl.MainView = gridView;
                gridCtrl.ViewCollection.Add(gridView);

                ConfigurarColumnasProv(gridView);
                // The grid binds the group's own list, whose rows are the same objects as in
                // _todosItems; rows cannot be added or deleted, so only CantidadFinal changes.
                gridCtrl.DataSource = listGrupo;

                // Every grid has its own view but shares this handler, which reads the view from
                // sender.
                gridView.RowStyle += GridViewProv_RowStyle;

                // Docking is laid out starting from the last-added control, so the label added
                // after the grid takes the top and the Fill grid gets the rest; swapping these
                // lines would let the grid cover the label.
                tab.Controls.Add(gridCtrl);
                tab.Controls.Add(lblInfoProv);
                tabProveedores.TabPages.Add(tab);

                // Kept so btnConfirmar_Click can post pending edits from every tab's view.
                _tabs[grupo.Key] = (gridCtrl, gridView, listGrupo);
            }
        }

        // ── Configura columnas del grid por proveedor ─────────────────────
        private static void ConfigurarColumnasProv(GridView view)
        {
            // Hidden group panel, fixed column widths and no row add or delete, so the set of
            // items is fixed once the tabs are built.
            view.Columns.Clear();
            view.OptionsView.ShowGroupPanel   = false;
            view.OptionsView.ColumnAutoWidth  = false;
            view.OptionsBehavior.AllowAddRows  = DevExpress.Utils.DefaultBoolean.False;
            view.OptionsBehavior.AllowDeleteRows = DevExpress.Utils.DefaultBoolean.False;

            // Each entry gives the OrdenCompraItem field, caption, width in pixels and whether the
            // cell is editable; only CantidadFinal is editable.
            var colDefs = new[]
            {
                ("Prioridad",       "Prioridad",        70,  false),
                ("Clave",           "Clave",             80,  false),
                ("Descripcion",     "Artículo",        240,  false),
                ("StockActual",     "Stock actual",      80,  false),
                ("StockMinimo",     "Stock mínimo",      80,  false),
                ("ConsumoDiario",   "Consumo/día",       80,  false),
                ("CantidadSugerida","Cant. SP",          80,  false),
                ("CantidadIA",      "Cant. IA",          80,  false),
                ("CantidadFinal",   "Cant. FINAL ✏",     90,  true),
                ("PrecioUnitario",  "Precio unit.",       90,  false),
                ("RazonIA",         "Razón IA",          200,  false),
            };

            foreach (var (field, caption, width, editable) in colDefs)
            {
                // VisibleIndex equals the column count before adding, so columns appear in the
                // order of the array.
                var col = new GridColumn
                {
                    FieldName    = field,
                    Caption      = caption,
                    Width        = width,
                    VisibleIndex = view.Columns.Count
                };
                col.OptionsColumn.AllowEdit = editable;

                if (field == "CantidadFinal")
                {
                    // Limits the editable quantity to 0–99999 and allows fractional values; a zero
                    // keeps the row visible but excludes it when saving.
                    var spinRepo = new DevExpress.XtraEditors.Repository.RepositoryItemSpinEdit
                    {
                        MinValue = 0,
                        MaxValue = 99999,
                        Increment = 1,
                        IsFloatValue = true
                    };
                    spinRepo.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.Numeric;
                    // Display, edit and input mask all use the same inventory quantity format, so
                    // the shown value and the typed value agree.
                    spinRepo.DisplayFormat.FormatString = Core.Inventario.CantidadInventario.Mascara;
                    spinRepo.EditFormat.FormatType      = DevExpress.Utils.FormatType.Numeric;
                    spinRepo.EditFormat.FormatString    = Core.Inventario.CantidadInventario.Mascara;
                    spinRepo.Mask.MaskType              = DevExpress.XtraEditors.Mask.MaskType.Numeric;
                    spinRepo.Mask.EditMask              = Core.Inventario.CantidadInventario.Mascara;
                    // Each grid gets its own spin editor, registered in that grid's
                    // RepositoryItems.
                    view.GridControl.RepositoryItems.Add(spinRepo);
                    col.ColumnEdit = spinRepo;
                    col.AppearanceHeader.FontStyleDelta = System.Drawing.FontStyle.Bold;
                    col.AppearanceHeader.Options.UseFont = true;
                    col.AppearanceHeader.ForeColor = TemaTouch.Acento;
                    col.AppearanceHeader.Options.UseForeColor = true;
                }

                // Daily consumption shows three decimals, prices a currency pattern, and stock and
                // suggested quantities whole numbers.
                if (field == "ConsumoDiario")
                {
                    col.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = "N3";
                }
                if (field == "PrecioUnitario")
                {
                    col.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = "$#,##0.00";
                }
                // These are display formats only: N0 rounds what is shown, not the stored value.
                if (field is "CantidadIA" or "CantidadSugerida" or "StockActual" or "StockMinimo")
                {
                    col.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = "N0";
                }

                view.Columns.Add(col);
            }
        }

        /// <summary>
        /// Colour per priority for the header label and rows: URGENTE and NORMAL get semantic
        /// colours, anything else gets none.
        /// </summary>
        private static System.Drawing.Color? JuicioPrioridad(string prioridad) => prioridad switch
        {
            "URGENTE" => IxriZo.Helpers.ColorSemantico.Malo,
            "NORMAL"  => IxriZo.Helpers.ColorSemantico.Neutro,
            _         => null // PUEDE_ESPERAR — sin color
        };

        private void GridViewProv_RowStyle(object? sender, RowStyleEventArgs e)
        {
            // Negative handles are not data rows, so they keep the default style.
            if (e.RowHandle < 0) return;
            if (sender is not GridView view) return;
            if (view.GetRow(e.RowHandle) is not OrdenCompraItem item) return;
            // Rows whose priority has no colour keep the grid's default; otherwise Suave derives
            // the back and fore colours from the priority colour.
            if (JuicioPrioridad(item.Prioridad) is not { } j) return;
            var (back, fore) = IxriZo.Helpers.ColorSemantico.Suave(j);
            e.Appearance.BackColor = back;
            e.Appearance.ForeColor = fore;
        }

        // Muestra IA por encima de grids, iniciando expandido
        private void MostrarPanelIA(bool tuvoIA, AnalisisStockIA? analisis)
        {
            // Two fallback messages: a null analysis with tuvoIA true means the IA was enabled but
            // gave nothing, and tuvoIA false means it is not configured; only the latter colours
            // the label.
            if (analisis == null || !tuvoIA)
            {
                // No se pudieron generar sugerencias con IA (no está configurada, IA apagada,
                // o la llamada falló): el sistema calcula la OC con el SP. Se avisa con un
                // juicio visual NEUTRO (naranja), nunca en rojo.
                if (tuvoIA)
                {
                    txtIASuger.Text = "IA no generó sugerencias en este momento. Se usan las cantidades del sistema (SP).";
                    lblIA.Text = "🤖 Sugerencias de IA:";
                    PintarEtiquetaIA(null);
                }
                else
                {
                    txtIASuger.Text = "⚠ IA no configurada. Las cantidades mostradas en \"Cant. FINAL\" provienen del cálculo " +
                                      "del sistema (SP: consumo de 90 días, stock mínimo y existencia). Puede generarse la OC normalmente; " +
                                      "revise/ajuste las cantidades antes de confirmar.\r\n" +
                                      "Para activar la optimización con IA: Configuración del sistema → pestaña Módulos.";
                    lblIA.Text = "⚠ IA no configurada — se usa la recomendación del sistema (SP):";
                    PintarEtiquetaIA(IxriZo.Helpers.ColorSemantico.Alerta);
                }
                return;
            }

            // Success path: the recommendation line if there is one, then at most five suggested
            // groups; lblIA keeps its caption and colour from InitializeComponent.
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(analisis.Recomendacion))
                sb.AppendLine($"💡 {analisis.Recomendacion}");
            if (analisis.GruposOC.Count > 0)
            {
                sb.AppendLine("Grupos de OC sugeridos por IA:");
                foreach (var g in analisis.GruposOC.Take(5))
                    sb.AppendLine($"  • [{g.Prioridad}] {g.Proveedor} — {g.Justificacion}");
            }
            // TrimEnd drops the trailing line break left by the last AppendLine; an analysis with
            // no recommendation and no groups leaves the memo empty.
            txtIASuger.Text = sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Aplica (o limpia, si juicio == null) el juicio visual de la etiqueta del panel de IA.
        /// </summary>
        private void PintarEtiquetaIA(System.Drawing.Color? juicio)
        {
            // Setting UseForeColor to false makes the label fall back to the theme colour instead
            // of the last value set.
            if (juicio is { } col)
            {
                lblIA.Appearance.ForeColor = col;
                lblIA.Appearance.Options.UseForeColor = true;
            }
            else
            {
                lblIA.Appearance.Options.UseForeColor = false;
            }
        }

        /// <summary>
        /// Hides only the memo and the IA label; the toggle button stays visible so the panel can
        /// be expanded again.
        /// </summary>
        private void btnIAToggle_Click(object? sender, EventArgs e)
        {
            // Alto del panel superior al expandirlo = alto real antes de colapsar.
            if (_iaExpanded) _altoSuperiorExpandido = pnlSuperior.Height;
            _iaExpanded         = !_iaExpanded;
            txtIASuger.Visible  = _iaExpanded;
            lblIA.Visible       = _iaExpanded;
            // Collapsed height fits the title, the header row, the panel's vertical padding and 4
            // more pixels; with the InitializeComponent sizes that is 19 + 30 + 8 + 4 = 61.
            pnlSuperior.Height  = _iaExpanded ? (_altoSuperiorExpandido > 0 ? _altoSuperiorExpandido : pnlSuperior.Height)
                                              : lblTitulo.Height + tlpIACabecera.Height + pnlSuperior.Padding.Vertical + 4;
            btnIAToggle.Text    = _iaExpanded ? "▲ Colapsar" : "▼ Expandir";
        }

        // ── Cancelar ─────────────────────────────────────────────────────
        private void btnCancelar_Click(object? sender, EventArgs e) => Close();

        // ── Confirmar y guardar ───────────────────────────────────────────
        private void btnConfirmar_Click(object? sender, EventArgs e)
        {
            // Errors thrown below re-enable confirm and show a reference number; the finally block
            // clears the wait cursor.
            try
            {
                // Confirmar edición en cada grid para que los valores se reflejen
                foreach (var (_, (_, view, _)) in _tabs)
                    view.PostEditor();

                // PostEditor above commits a cell still being edited into its item before this
                // filter runs; items with zero quantity are not saved.
                var aGenerar = _todosItems.Where(it => it.CantidadFinal > 0).ToList();
                if (aGenerar.Count == 0)
                {
                    XtraMessageBox.Show(this,
                        "No hay artículos con cantidad mayor a cero. Ajuste las cantidades antes de confirmar.",
                        "Sin artículos",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Artículos sin proveedor: no mover al operador entre pestañas — se detectan
                // de una vez y se ofrece asignar el proveedor antes de generar.
                var sinProv = aGenerar.Where(it => it.IdProveedor <= 0).ToList();
                // Yes assigns one chosen supplier to all unassigned items, No keeps them without a
                // supplier for the save, and Cancel stops.
                if (sinProv.Count > 0)
                {
                    var resp = XtraMessageBox.Show(this,
                        $"{sinProv.Count} artículo(s) no tienen proveedor asignado.\n\n" +
                        "• Sí = asignarles un proveedor ahora\n" +
                        "• No = generar la orden SIN proveedor\n" +
                        "• Cancelar = no generar",
                        "Artículos sin proveedor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (resp == DialogResult.Cancel) return;
                    if (resp == DialogResult.Yes)
                    {
                        // A cancelled or empty choice stops the whole save rather than saving only
                        // some items.
                        if (!PedirProveedor(out int idProv, out string nombreProv))
                            return; // se quitó el proveedor o se canceló: no generar a medias
                        // Changes the shared item objects, so they count under the new supplier
                        // when orders are grouped below; the tabs are not rebuilt.
                        foreach (var it in sinProv)
                        {
                            it.IdProveedor = idProv;
                            it.Proveedor   = nombreProv;
                            // Saving the article–supplier link is best effort: a failure is logged
                            // and the save continues.
                            try { IxriZo.Compras.OrdenCompraService.GuardarRelacionArticuloProveedor(it.IdArticulo, idProv, it.PrecioUnitario); } catch (Exception relEx) { IxriZo.Helpers.AppLogger.Debug($"[FrmPreviewOrdenCompra] rel art-prov: {relEx.Message}"); }
                        }
                    }
                }

                // Expected order count is the number of distinct supplier–warehouse pairs, with a
                // non-positive item warehouse replaced by _idAlmacen. Example: supplier 7 with
                // warehouse 0 and supplier 7 with warehouse 2 when _idAlmacen is 2, plus supplier
                // 9 with warehouse 5, gives 2 orders.
                int grupos = aGenerar.Select(it => new { it.IdProveedor, Alm = it.IdAlmacen > 0 ? it.IdAlmacen : _idAlmacen })
                                     .Distinct().Count();
                // The origin wording follows the same source order as Load: pre-loaded list first,
                // then IA, then the system calculation.
                string origen = _itemsPrecargados != null ? "Cantidades tomadas del reporte."
                              : _tuvoIA ? "Cantidades optimizadas por IA."
                              : "⚠ IA no configurada: se usan las cantidades calculadas por el sistema (SP).";
                var confirm = XtraMessageBox.Show(this,
                    $"Se generarán {grupos} orden(es) de compra con {aGenerar.Count} artículo(s).\n{origen}\n\n¿Confirma la generación?",
                    "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Any answer but Yes returns before the button is disabled, so there is nothing to
                // restore.
                if (confirm != DialogResult.Yes) return;

                // Deshabilitar Confirmar durante guardado para evitar doble click
                btnConfirmar.Enabled = false;
                this.UseWaitCursor = true;
                lblEstado.Text = "Guardando las órdenes de compra…";
                // Forces the status text to paint before the synchronous save holds the UI thread.
                lblEstado.Refresh();

                // Returns the ids of the orders created; any error detail is read from the static
                // UltimoErrorGuardar right after the call.
                var idsCreadas = StockService.GuardarOrdenesCompra(aGenerar, _idAlmacen, _origen);
                string detalleGuardar = StockService.UltimoErrorGuardar;
                string contexto = $"almacén {_idAlmacen}, {grupos} orden(es) esperada(s), {idsCreadas.Count} creada(s)";
                // Nothing created: a database detail gets a diagnostic dialog, otherwise a generic
                // hint about missing suppliers; the button is re-enabled so the user can retry
                // from this form.
                if (idsCreadas.Count == 0)
                {
                    if (!string.IsNullOrWhiteSpace(detalleGuardar))
                    {
                        // La base rechazó el guardado (datos/permiso): se muestra el detalle, no "sin proveedor".
                        string folioFallo = Diagnostico.ErroresUi.Mostrar(this,
                            "FrmPreviewOrdenCompra.Confirmar", "No se pudo crear ninguna de las órdenes de compra.",
                            new InvalidOperationException(detalleGuardar), contexto);
                        lblEstado.Text = $"No se creó ninguna orden de compra (folio {folioFallo}).";
                    }
                    else
                    {
                        lblEstado.Text = "No se creó ninguna orden de compra.";
                        XtraMessageBox.Show(this,
                            "No se creó ninguna orden de compra.\n\nVerifique que los artículos tengan proveedor asignado.",
                            "Advertencia",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    btnConfirmar.Enabled = true;
                    return;
                }

                // Partial save: the error is recorded without a diagnostic dialog, then a message
                // warns that generating again here would duplicate the orders already created, and
                // the form closes.
                if (idsCreadas.Count < grupos)
                {
                    string folio = Diagnostico.ErroresUi.Registrar(
                        "FrmPreviewOrdenCompra.Confirmar",
                        new InvalidOperationException(detalleGuardar ?? "Una o más órdenes de compra no se crearon."),
                        contexto);
                    lblEstado.Text = $"Se crearon {idsCreadas.Count} de {grupos} órdenes de compra (folio {folio}).";
                    XtraMessageBox.Show(this,
                        $"Se crearon {idsCreadas.Count} de {grupos} órdenes de compra; las demás no se pudieron crear " +
                        $"(folio {folio}).\n\nQuedan en Borrador en el menú lateral → Compras y Proveedores → Órdenes de compra → Órdenes de Compra.\n\n" +
                        $"Revise ahí cuáles faltan y captúrelas desde esa pantalla: generarlas otra vez desde aquí duplicaría las que sí se crearon.",
                        "Órdenes generadas en parte", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    string msgCreadas = $"✔ Se crearon {idsCreadas.Count} orden(es) de compra correctamente.";
                    lblEstado.Text = msgCreadas;
                    XtraMessageBox.Show(this,
                        $"{msgCreadas}\n\nQuedan en Borrador en el menú lateral → Compras y Proveedores → Órdenes de compra → Órdenes de Compra.",
                        "Órdenes generadas",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // Reached after a full or a partial save, so the same items cannot be saved again
                // from this form.
                Close();
            }
            catch (Exception ex)
            {
                // Re-enabled so the user can try again after the error dialog.
                btnConfirmar.Enabled = true;
                string folio = Diagnostico.ErroresUi.Mostrar(this,
                    "FrmPreviewOrdenCompra.Confirmar", "No se pudieron guardar las órdenes de compra.",
                    ex, $"almacén {_idAlmacen}");
                lblEstado.Text = $"No se pudieron guardar las órdenes de compra (folio {folio}).";
            }
            finally
            {
                // Close may have disposed the form, in which case its cursor is left alone.
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                }
            }
        }

        /// <summary>
        /// Diálogo para elegir un proveedor activo (cuando se generan órdenes y
        /// algunos artículos no traen proveedor asignado). False si no hay
        /// proveedores o el usuario cancela.
        /// </summary>
        private bool PedirProveedor(out int idProveedor, out string nombre)
        {
            // Outputs are set first so every false return leaves id 0 and an empty name.
            idProveedor = 0;
            nombre = string.Empty;
            System.Data.DataTable? dt;
            try
            {
                // The returned table is used with Id as the value member and Nombre as the display
                // member below.
                dt = IxriZo.Compras.OrdenCompraService.ObtenerProveedores();
            }
            catch (Exception exLoad)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmPreviewOrdenCompra.PedirProveedor",
                    "No se pudo cargar la lista de proveedores.", exLoad, null);
                return false;
            }
            // No rows: the user is told to add a supplier or generate without one, and the caller
            // abandons the save.
            if (dt == null || dt.Rows.Count == 0)
            {
                XtraMessageBox.Show(this,
                    "No hay proveedores activos registrados. Dé de alta un proveedor o genere la orden sin proveedor.",
                    "Proveedor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The lookup shows only the name column; the selected value is the row's Id.
            var le = new LookUpEdit();
            le.Properties.DataSource    = dt;
            le.Properties.ValueMember   = "Id";
            le.Properties.DisplayMember = "Nombre";
            le.Properties.NullText      = "(Seleccione)";
            le.Properties.ShowHeader    = false;
            le.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Proveedor", 360));

            var args = new DevExpress.XtraEditors.XtraInputBoxArgs
            {
                Caption      = "Seleccione proveedor",
                Prompt       = "Proveedor para los artículos sin proveedor:",
                Editor       = le,
                DefaultResponse = null
            };
            // Owner makes the input box modal to this form.
            args.Owner = this;
            var resp = DevExpress.XtraEditors.XtraInputBox.Show(args);
            // Null or DBNull means the box was cancelled or nothing was chosen.
            if (resp == null || resp == DBNull.Value) return false;
            idProveedor = Convert.ToInt32(resp);
            // The name comes from the first row with the chosen Id; if no row matches it stays
            // empty.
            foreach (System.Data.DataRow r in dt.Rows)
            {
                if (r["Id"] != DBNull.Value && Convert.ToInt32(r["Id"]) == idProveedor)
                {
                    nombre = r["Nombre"]?.ToString() ?? string.Empty;
                    break;
                }
            }
            // A non-positive id counts as no selection.
            return idProveedor > 0;
        }

        /// <summary>
        /// Uses the range operator, so a 30-character name keeps its first 20 characters and
        /// shorter names are returned unchanged.
        /// </summary>
        private static string Truncar(string s, int max)
            => s.Length > max ? s[..max] : s;

        /// <summary>
        /// Cancelling before disposing lets a pending Load see the cancellation; components holds
        /// the components created by InitializeComponent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _cts?.Cancel(); _cts?.Dispose();
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Besides layout, this wires Load and the two button Click handlers plus the toggle. The
        /// form adds the Fill tab control first, then the bottom footer and the top panel, so
        /// docking reserves top and bottom before the tabs fill the middle; the top panel likewise
        /// adds its Fill memo before the header row and title, which end up stacked above it with
        /// the title topmost.
        /// </summary>
        private void InitializeComponent()
        {
            pnlSuperior = new DevExpress.XtraEditors.PanelControl();
            txtIASuger = new DevExpress.XtraEditors.MemoEdit();
            tlpIACabecera = new System.Windows.Forms.TableLayoutPanel();
            lblIA = new DevExpress.XtraEditors.LabelControl();
            btnIAToggle = new DevExpress.XtraEditors.SimpleButton();
            lblTitulo = new DevExpress.XtraEditors.LabelControl();
            tabProveedores = new DevExpress.XtraTab.XtraTabControl();
            tlpPie = new System.Windows.Forms.TableLayoutPanel();
            lblEstado = new DevExpress.XtraEditors.LabelControl();
            btnConfirmar = new DevExpress.XtraEditors.SimpleButton();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)pnlSuperior).BeginInit();
            pnlSuperior.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtIASuger.Properties).BeginInit();
            tlpIACabecera.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)tabProveedores).BeginInit();
            tlpPie.SuspendLayout();
            SuspendLayout();
            // 
            // pnlSuperior
            // 
            pnlSuperior.Controls.Add(txtIASuger);
            pnlSuperior.Controls.Add(tlpIACabecera);
            pnlSuperior.Controls.Add(lblTitulo);
            pnlSuperior.Dock = System.Windows.Forms.DockStyle.Top;
            pnlSuperior.Name = "pnlSuperior";
            pnlSuperior.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            pnlSuperior.Size = new System.Drawing.Size(1034, 112);
            pnlSuperior.TabIndex = 0;
            // 
            // txtIASuger
            // 
            txtIASuger.Dock = System.Windows.Forms.DockStyle.Fill;
            txtIASuger.Name = "txtIASuger";
            txtIASuger.Properties.ReadOnly = true;
            txtIASuger.Properties.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            txtIASuger.Size = new System.Drawing.Size(1014, 50);
            txtIASuger.TabIndex = 2;
            // 
            // tlpIACabecera
            // 
            tlpIACabecera.AutoSize = true;
            tlpIACabecera.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpIACabecera.ColumnCount = 2;
            tlpIACabecera.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpIACabecera.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpIACabecera.Controls.Add(lblIA, 0, 0);
            tlpIACabecera.Controls.Add(btnIAToggle, 1, 0);
            tlpIACabecera.Dock = System.Windows.Forms.DockStyle.Top;
            tlpIACabecera.Name = "tlpIACabecera";
            tlpIACabecera.RowCount = 1;
            tlpIACabecera.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpIACabecera.Size = new System.Drawing.Size(1014, 30);
            tlpIACabecera.TabIndex = 1;
            // 
            // lblIA
            // 
            lblIA.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lblIA.Appearance.Options.UseTextOptions = true;
            lblIA.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblIA.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblIA.Name = "lblIA";
            lblIA.Size = new System.Drawing.Size(900, 13);
            lblIA.TabIndex = 0;
            lblIA.Text = "🤖 Sugerencias de IA:";
            // 
            // btnIAToggle
            // 
            btnIAToggle.Anchor = System.Windows.Forms.AnchorStyles.Right;
            btnIAToggle.Name = "btnIAToggle";
            btnIAToggle.Size = new System.Drawing.Size(100, 24);
            btnIAToggle.TabIndex = 1;
            btnIAToggle.Text = "▲ Colapsar";
            btnIAToggle.Click += btnIAToggle_Click;
            // 
            // lblTitulo
            // 
            lblTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblTitulo.Appearance.Options.UseFont = true;
            lblTitulo.Appearance.Options.UseTextOptions = true;
            lblTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Padding = new System.Windows.Forms.Padding(0, 2, 0, 4);
            lblTitulo.Size = new System.Drawing.Size(1014, 19);
            lblTitulo.TabIndex = 0;
            lblTitulo.Text = "Confirme y ajuste las cantidades antes de generar las órdenes de compra.";
            // 
            // tabProveedores
            // 
            tabProveedores.Dock = System.Windows.Forms.DockStyle.Fill;
            tabProveedores.Name = "tabProveedores";
            tabProveedores.Size = new System.Drawing.Size(1034, 483);
            tabProveedores.TabIndex = 1;
            // 
            // tlpPie
            // 
            tlpPie.AutoSize = true;
            tlpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpPie.ColumnCount = 3;
            tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpPie.Controls.Add(lblEstado, 0, 0);
            tlpPie.Controls.Add(btnConfirmar, 1, 0);
            tlpPie.Controls.Add(btnCancelar, 2, 0);
            tlpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            tlpPie.Name = "tlpPie";
            tlpPie.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
            tlpPie.RowCount = 1;
            tlpPie.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpPie.Size = new System.Drawing.Size(1034, 50);
            tlpPie.TabIndex = 2;
            // 
            // lblEstado
            // 
            lblEstado.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lblEstado.Appearance.Options.UseTextOptions = true;
            lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblEstado.Name = "lblEstado";
            lblEstado.Size = new System.Drawing.Size(720, 13);
            lblEstado.TabIndex = 0;
            lblEstado.Text = "Cargando los artículos por ordenar…";
            // 
            // btnConfirmar
            // 
            btnConfirmar.Anchor = System.Windows.Forms.AnchorStyles.Right;
            btnConfirmar.Enabled = false;
            btnConfirmar.Margin = new System.Windows.Forms.Padding(8, 3, 3, 3);
            btnConfirmar.Name = "btnConfirmar";
            btnConfirmar.Size = new System.Drawing.Size(170, 30);
            btnConfirmar.TabIndex = 1;
            btnConfirmar.Text = "Confirmar y generar";
            btnConfirmar.Click += btnConfirmar_Click;
            // 
            // btnCancelar
            // 
            btnCancelar.Anchor = System.Windows.Forms.AnchorStyles.Right;
            btnCancelar.Margin = new System.Windows.Forms.Padding(6, 3, 3, 3);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(110, 30);
            btnCancelar.TabIndex = 2;
            btnCancelar.Text = "Cancelar";
            btnCancelar.Click += btnCancelar_Click;
            // 
            // FrmPreviewOrdenCompra
            // 
            ClientSize = new System.Drawing.Size(1034, 645);
            Controls.Add(tabProveedores);
            Controls.Add(tlpPie);
            Controls.Add(pnlSuperior);
            MinimumSize = new System.Drawing.Size(600, 400);
            Name = "FrmPreviewOrdenCompra";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Vista Previa — Órdenes de Compra";
            Load += FrmPreviewOrdenCompra_Load;
            ((System.ComponentModel.ISupportInitialize)pnlSuperior).EndInit();
            pnlSuperior.ResumeLayout(false);
            pnlSuperior.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtIASuger.Properties).EndInit();
            tlpIACabecera.ResumeLayout(false);
            tlpIACabecera.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)tabProveedores).EndInit();
            tlpPie.ResumeLayout(false);
            tlpPie.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
