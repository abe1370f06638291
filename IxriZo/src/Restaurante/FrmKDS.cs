/*
 * Runs a kitchen display that polls the database on a timer for order lines still in the kitchen,
 * groups them into one card per order, and lets staff move a single line or a whole card to its
 * next state. On load it reads the display options, builds the station filter and the options
 * button, runs a first load and then starts the timer. Each refresh follows one path:
 * ObtenerPlatillosCocina builds the query from optional schema detected once per process and
 * filters rows by station routing, ArmarIndicaciones and, if enabled, ColapsarKits rewrite the
 * rows, and CrearTarjetaComanda draws them. Every action handler calls ComandaService and then
 * reloads at once. A failed refresh keeps the previous board and shows a red indicator with the
 * retry interval and an incident folio.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Restaurante;
using IxriZo.Configuracion;
using Microsoft.Data.SqlClient;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Keeps state between refreshes: the station filter, the option flags read at load or changed
    /// from the options menu, and the refresh indicator state. Every refresh rebuilds all cards
    /// from scratch, so no card or button outlives one cycle.
    /// </summary>
    public class FrmKDS : XtraForm
    {
        // Colores por estado, tomados de la paleta. Son estáticos para no recalcularlos con
        // cada tarjeta.
        static readonly Color ClrEnCocina   = Helpers.Diseno.Paleta.Naranja; // En cocina
        static readonly Color ClrPreparando = Helpers.Diseno.Paleta.Azul;    // En preparación
        static readonly Color ClrListo      = Helpers.Diseno.Paleta.Verde;   // Listo para entregar
        static readonly Color ClrEntregado  = Helpers.Diseno.Paleta.Gris;    // Entregado (atenuado)
        /// <summary>
        /// Used as the background of every card header, which carries white text.
        /// </summary>
        static readonly Color ClrHeader     = Helpers.Diseno.Paleta.Texto;

        /// <summary>
        /// Name of the column that ArmarIndicaciones adds to the result table. CrearTarjetaComanda
        /// shows it instead of the raw notes when the column is present, and ColapsarKits
        /// overwrites it on the row that stands for a whole kit.
        /// </summary>
        internal const string ColIndicaciones    = "Indicaciones";
        /// <summary>
        /// Appears in both the main query and the modifiers query. Those run as one batch, so the
        /// parameter is added only once to the combined command.
        /// </summary>
        internal const string ParametroTiendaKds = "@idTiendaKds";

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Writes every state change: single line, preparing, batch ready and batch delivered.
        /// </summary>
        private readonly ComandaService _service = new ComandaService();
        private System.Windows.Forms.Timer _timer;
        private System.Windows.Forms.FlowLayoutPanel pnlToolbar;
        private DevExpress.XtraEditors.SimpleButton btnRefrescar;
        private DevExpress.XtraEditors.LabelControl lblTitulo;
        private DevExpress.XtraEditors.LabelControl lblUltimoRefresh;
        private System.Windows.Forms.FlowLayoutPanel pnlComandas;
        // En modo táctil las tarjetas y los botones crecen.
        private int AnchoTarjeta   => _tactil ? 360 : 300;
        /// <summary>
        /// Height of the per-line action buttons. AgregarBotonLinea centres them vertically, so a
        /// taller button does not change the row layout.
        /// </summary>
        private int AltoBoton      => _tactil ? 40 : 24;

        /// <summary>
        /// The initial value is overwritten in FrmKDS_Load from KDS_MACROS, and later by the
        /// options menu, before any card reads it.
        /// </summary>
        private bool _macros   = true;
        private bool _tactil;

        // Folio de incidente de la última falla del refresco; se muestra en el tooltip del indicador.
        private string _folioFalla = string.Empty;

        /// <summary>
        /// Null means all stations. The "Todas" item has Id 0 and maps to null, so 0 is never
        /// passed to the station filter.
        /// </summary>
        private System.Nullable<int>  _idPuntoFiltrar;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbFiltro;
        private bool  _usaPreparacion;
        private bool  _tiemposActivos;
        private bool  _folioPrimero;
        private bool  _kitUnRenglon;
        /// <summary>
        /// Set while ConstruirFiltroEstacion picks the saved station, so the change handler does
        /// not write REST_KDS_ESTACION back during setup.
        /// </summary>
        private bool  _cargandoFiltro;

        // Umbrales de "demora" (minutos) cuando el artículo no tiene meta propia.
        private const int UMBRAL_DEMORADO_MIN  = 10;   // ámbar
        /// <summary>
        /// Used only when the article's MetaAmbar and MetaRojo are both 0. Any positive article
        /// goal sends the line through SlaPreparacion.Calcular instead.
        /// </summary>
        private const int UMBRAL_MUY_DEMORADO_MIN = 20; // rojo

        // Fuentes del tablero, tomadas de la escala tipográfica; una sola instancia para toda
        // la vida del form.
        static readonly Font FntMesa        = Helpers.Diseno.Tipo.Titulo3;
        static readonly Font FntMesaTactil  = Helpers.Diseno.Tipo.Titulo2;
        static readonly Font FntFolio       = Helpers.Diseno.Tipo.Nota;
        static readonly Font FntNombre      = Helpers.Diseno.Tipo.Realce;
        static readonly Font FntNotas       = Helpers.Diseno.Tipo.Nota;
        static readonly Font FntMinutos     = Helpers.Diseno.Tipo.Micro;
        static readonly Font FntMinutosBold = Helpers.Diseno.Tipo.MicroFuerte;
        static readonly Font FntBoton       = Helpers.Diseno.Tipo.NotaFuerte;
        static readonly Font FntBotonTactil = Helpers.Diseno.Tipo.Realce;

        // Estado del indicador de último refresco.
        private System.DateTime? _ultimoRefrescoOk;
        /// <summary>
        /// True from the first failed refresh until the next successful one. While it stays true,
        /// further failures reuse the same incident folio.
        /// </summary>
        private bool             _refrescoFallando;
        /// <summary>
        /// Original label colour, captured on the first failure so that a successful refresh can
        /// restore it after the red error colour.
        /// </summary>
        private System.Nullable<Color> _colorRefresco;

        // Tablas/columnas opcionales: se detectan una vez por proceso en lugar de en cada refresco.
        private static bool? _cacheTieneKits, _cacheHayMetas, _cacheHayPuntoArticulo,
                             _cacheHayCajaComanda;
        /// <summary>
        /// Unlike the nullable caches above, these three only stick once they are true. A false
        /// result is queried again on every refresh until the table or column exists. All these
        /// caches are static, so they are shared by every open instance of the form.
        /// </summary>
        private static bool _cacheHayCajaEnvio, _cacheHayNotaPreparacion,
                            _cacheHayModificadores;

        /// <summary>
        /// Layout and styling only; no data is read until Load.
        /// </summary>
        public FrmKDS()
        {
            InitializeComponent();
            Text = "Monitor de Cocina (KDS)";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState   = FormWindowState.Maximized;
            Helpers.Diseno.Rotulo(lblTitulo, Helpers.Diseno.Tipo.Titulo3);
            pnlComandas.BackColor = Helpers.Diseno.Paleta.Fondo;
            pnlToolbar.Paint += (_, e) => Helpers.Diseno.Barra(e.Graphics, pnlToolbar.ClientRectangle);
        }

        /// <summary>
        /// The option flags must be read before the filter is built and before the first
        /// CargarPlatillos, because card rendering and the query read them.
        /// </summary>
        private void FrmKDS_Load(object sender, EventArgs e)
        {
            ConexionCentral.AsegurarConexion();
            _usaPreparacion = Helpers.ConfigCache.GetBool("KDS_USA_PREPARACION", false);
            _macros      = Helpers.ConfigCache.GetBool("KDS_MACROS", true);
            _tactil      = Helpers.ConfigCache.GetBool("KDS_TACTIL", false);
            _folioPrimero = OpcionesRestauranteConfig.Casilla("REST_KDS_FOLIO_PRIMERO");
            _kitUnRenglon = OpcionesRestauranteConfig.Casilla("REST_KDS_KIT_UN_RENGLON");
            _tiemposActivos = OpcionesRestauranteConfig.Casilla("REST_TIEMPOS_ORDENADO");
            // Sets _idPuntoFiltrar before the first load, so the board opens already filtered to
            // the saved station.
            ConstruirFiltroEstacion();
            ConstruirBotonOpciones();
            CargarPlatillos();
            // The interval is clamped to at least 3 seconds. A stored 0 gives 3000 ms, and 15
            // gives 15000 ms.
            int segundos = (int)OpcionesRestauranteConfig.Numero("REST_KDS_SEGUNDOS");
            _timer = new System.Windows.Forms.Timer { Interval = Math.Max(3, segundos) * 1000 };
            // A Windows Forms timer raises Tick on the UI thread, so each refresh runs inline
            // there and two refreshes never overlap.
            _timer.Tick += (_, __) => CargarPlatillos();
            _timer.Start();
        }

        /// <summary>
        /// Builds the station combo: "Todas" (Id 0) first, then the active print points sorted by
        /// name. It then selects the saved station and only afterwards attaches the change handler.
        /// </summary>
        private void ConstruirFiltroEstacion()
        {
            var lbl = new LabelControl { Text = "Estación:", Location = new System.Drawing.Point(560, 16) };
            Helpers.Diseno.Rotulo(lbl, Helpers.Diseno.Tipo.CuerpoFuerte, Helpers.Diseno.Paleta.TextoSecundario);
            _cmbFiltro = new ComboBoxEdit { Location = new System.Drawing.Point(625, 13), Size = new System.Drawing.Size(200, 22) };
            _cmbFiltro.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            // Estaciones del catálogo
            try
            {
                // A failure here is only logged at debug level. The combo keeps whatever items
                // were added before the exception.
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();
                using var cmd = new SqlCommand("SELECT IdPuntoImpresion, Nombre FROM dbo.PuntosImpresion WHERE Activo=1 ORDER BY Nombre", cnn);
                using var r = cmd.ExecuteReader();
                _cmbFiltro.Properties.Items.Add(new EstacionItem(0, "Todas"));
                while (r.Read())
                    _cmbFiltro.Properties.Items.Add(new EstacionItem(Convert.ToInt32(r["IdPuntoImpresion"]), r["Nombre"]?.ToString() ?? ""));
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[FrmKDS] " + ex.Message); }
            // Collects only real station ids (greater than 0), so EstacionInicial receives the
            // saved REST_KDS_ESTACION value together with the stations that actually exist. Its
            // result, null or an id, becomes the starting filter.
            var estIds = new System.Collections.Generic.List<int>();
            foreach (var it in _cmbFiltro.Properties.Items)
                if (it is EstacionItem eit && eit.Id > 0) estIds.Add(eit.Id);
            var guardada = IxriZo.Core.Restaurante.MonitorCocina.EstacionInicial(
                (int)OpcionesRestauranteConfig.Numero("REST_KDS_ESTACION"), estIds);
            // The selection starts at "Todas" and moves to the item whose Id equals the saved
            // station, if one is found in the list.
            _cargandoFiltro = true;
            _cmbFiltro.SelectedIndex = 0;
            if (guardada.HasValue)
                for (int i = 0; i < _cmbFiltro.Properties.Items.Count; i++)
                    if (_cmbFiltro.Properties.Items[i] is EstacionItem itE && itE.Id == guardada.Value)
                    { _cmbFiltro.SelectedIndex = i; break; }
            _idPuntoFiltrar = guardada;
            _cargandoFiltro = false;
            // Attached after the initial selection, so setting SelectedIndex during setup neither
            // saves nor triggers an extra load.
            _cmbFiltro.SelectedIndexChanged += (_, __) =>
            {
                if (_cmbFiltro.SelectedItem is EstacionItem item)
                {
                    // Choosing "Todas" clears the filter. Any other choice is stored as an
                    // invariant-culture number; a failed save is only logged, and the board
                    // reloads either way.
                    _idPuntoFiltrar = item.Id == 0 ? null : item.Id;
                    if (!_cargandoFiltro)
                        try { new Configuracion.ConfigService().Set("REST_KDS_ESTACION", item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
                        catch (Exception ex) { Helpers.AppLogger.Debug("[FrmKDS] guardar estación: " + ex.Message); }
                }
                CargarPlatillos();
            };
            pnlToolbar.Controls.Add(lbl);
            pnlToolbar.Controls.Add(_cmbFiltro);
            lbl.BringToFront(); _cmbFiltro.BringToFront();
        }

        // ─────────────────────────────────────────────────────────────
        //  Carga de platillos pendientes
        // ─────────────────────────────────────────────────────────────

        private void CargarPlatillos()
        {
            // Callers on another thread are marshalled to the UI thread synchronously, because the
            // method changes controls directly.
            if (InvokeRequired) { Invoke(new Action(CargarPlatillos)); return; }
            // Rows are fetched and rewritten before any card is removed. A failure in the query or
            // in the row rewrite therefore leaves the previous board visible, which is what the
            // failure text reports as the time of the board shown.
            try
            {
                // Returns the line rows already filtered by station, plus a map from line id to
                // its modifiers.
                var dt = ObtenerPlatillosCocina(_idPuntoFiltrar, out var modificadores);
                // Indicaciones primero; el colapso de kits las reutiliza.
                ArmarIndicaciones(dt, modificadores);
                // Collapsing relies on the indications column that was just built for each
                // component row.
                if (_kitUnRenglon)
                    ColapsarKits(dt, modificadores);

                // Hora del último refresco correcto; si un ciclo falla, el indicador la conserva.
                _ultimoRefrescoOk = HorarioSistema.Ahora();
                _refrescoFallando = false;
                // Restores the colour captured at the first failure. If nothing ever failed, the
                // designer colour stays.
                if (_colorRefresco.HasValue) lblUltimoRefresh.Appearance.ForeColor = _colorRefresco.Value;
                lblUltimoRefresh.Width = 240;          // Restaura el ancho fijo tras una falla.
                lblUltimoRefresh.ToolTip = string.Empty;
                lblUltimoRefresh.Text = "Último refresco: " + _ultimoRefrescoOk.Value.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                // Se suspende el layout mientras se arma y se liberan las tarjetas anteriores.
                pnlComandas.SuspendLayout();
                // Each old card is removed and disposed one at a time. Controls.Clear would detach
                // the cards without disposing them and their child controls.
                while (pnlComandas.Controls.Count > 0) { var c = pnlComandas.Controls[0]; pnlComandas.Controls.RemoveAt(0); c.Dispose(); }
                // Agrupar por comanda
                var comandas = new Dictionary<int, (string folio, string mesa, List<DataRow> lineas)>();
                // Groups the rows by IdComanda. Folio and Mesa come from the first row seen for
                // each order, and the line order within a card is the order of the query.
                foreach (DataRow row in dt.Rows)
                {
                    int    idC   = Convert.ToInt32(row["IdComanda"]);
                    string folio = row["Folio"]?.ToString() ?? "";
                    string mesa  = row["Mesa"]?.ToString() ?? "";
                    if (!comandas.ContainsKey(idC))
                        comandas[idC] = (folio, mesa, new List<DataRow>());
                    comandas[idC].lineas.Add(row);
                }
                // Cards are added in the order the dictionary enumerates the orders, and the query
                // sorts rows by FechaEnvio.
                foreach (var (idComanda, (folio, mesa, lineas)) in comandas)
                    pnlComandas.Controls.Add(CrearTarjetaComanda(idComanda, folio, mesa, lineas));
                pnlComandas.ResumeLayout();
            }
            catch (Exception ex)
            {
                // Keeps pnlComandas from staying suspended when the failure happens after
                // SuspendLayout, while the cards were being built.
                pnlComandas.ResumeLayout();
                // Only the first failure of a run of failures is registered, so a refresh that
                // keeps failing does not create a new incident on every tick. A null folio becomes
                // empty.
                if (!_refrescoFallando)
                    _folioFalla = Diagnostico.ErroresUi.Registrar("FrmKDS.CargarPlatillos", ex) ?? string.Empty;
                _refrescoFallando = true;
                // The ??= captures the label's current colour only once, before it is ever turned
                // red.
                var lblColor = _colorRefresco ?? (_colorRefresco = lblUltimoRefresh.Appearance.ForeColor);
                // Interval / 1000 gives the seconds shown; 15000 ms shows as 15. If the very first
                // load fails, the timer does not exist yet, and the 10000 fallback shows 10.
                lblUltimoRefresh.Text = TextoFallaRefresco(
                    HorarioSistema.Ahora(), (_timer?.Interval ?? 10000) / 1000, _ultimoRefrescoOk);
                // El tooltip lleva un motivo legible y el folio de incidente para soporte.
                lblUltimoRefresh.ToolTip = Diagnostico.ErroresUi.MotivoLegible(
                    ex, "Ocurrió un error interno al armar el tablero.")
                    + (_folioFalla.Length > 0 ? " Folio de incidente: " + _folioFalla + "." : string.Empty);
                lblUltimoRefresh.Appearance.ForeColor = Helpers.ColorSemantico.Malo;
                // The label grows to fit the longer failure text plus 8 pixels, never below 240. A
                // successful refresh resets the width to 240.
                lblUltimoRefresh.Width = Math.Max(240,
                    TextRenderer.MeasureText(lblUltimoRefresh.Text, lblUltimoRefresh.Font).Width + 8);
            }
        }

        /// <summary>Texto del indicador cuando un ciclo de refresco falla: hora del intento,
        /// hora de lo que se ve (<paramref name="ultimoOk"/>, el último refresco correcto) y
        /// cada cuánto se reintenta.</summary>
        internal static string TextoFallaRefresco(System.DateTime cuando, int segundosReintento,
            System.DateTime? ultimoOk = null)
        {
            // For example, a failure at 14:05:30 with 15 seconds and a last success at 14:05:00
            // gives "No se pudo actualizar a las 14:05:30; lo que se ve es de las 14:05:00. Se
            // reintenta cada 15 s." With no earlier success the middle clause is left out. Seconds
            // below 1 are shown as 1.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            return "No se pudo actualizar a las " + cuando.ToString("HH:mm:ss", ci)
                + (ultimoOk.HasValue ? "; lo que se ve es de las " + ultimoOk.Value.ToString("HH:mm:ss", ci) : string.Empty)
                + $". Se reintenta cada {Math.Max(1, segundosReintento)} s.";
        }

        // ─────────────────────────────────────────────────────────────
        //  Tarjeta de comanda
        // ─────────────────────────────────────────────────────────────

        private Panel CrearTarjetaComanda(int idComanda, string folio, string mesa, List<DataRow> lineas)
        {
            // The card's height is set only at the end, from the running offset y, because the
            // line rows have variable heights.
            var pnl = new Panel
            {
                Width      = AnchoTarjeta,
                Padding    = new Padding(0),
                Margin     = new Padding(8),
                BackColor  = Color.White
            };

            // Header con folio y mesa
            var pnlHeader = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = _tactil ? 52 : 42,
                BackColor = ClrHeader
            };
            // Encabezado returns the texts for the large mesa label and the small folio label,
            // depending on _folioPrimero.
            var (lblMesaTxt, lblFolioTxt) = IxriZo.Core.Restaurante.MonitorCocina.Encabezado(mesa, folio, _folioPrimero);
            var lblMesa = new Label
            {
                Text      = lblMesaTxt,
                ForeColor = Color.White,
                Font      = _tactil ? FntMesaTactil : FntMesa,
                Location  = new System.Drawing.Point(10, _tactil ? 14 : 10),
                AutoSize  = true
            };
            var lblFolio = new Label
            {
                Text      = lblFolioTxt,
                ForeColor = Helpers.Diseno.Mezclar(Helpers.Diseno.Paleta.Azul, Color.White, 0.62f),
                Font      = FntFolio,
                Location  = new System.Drawing.Point(_tactil ? 120 : 180, _tactil ? 4 : 14),
                AutoSize  = true
            };
            pnlHeader.Controls.AddRange(new Control[] { lblMesa, lblFolio });
            pnl.Controls.Add(pnlHeader);

            // y is the running top offset inside the card. Each block is placed at y, then y moves
            // past it, and the final value sets the card height.
            int y = pnlHeader.Height + 4;

            // ── Macro-botones de lote: un toque despacha toda la tarjeta ──
            // Las líneas en cocina o en preparación pasan a listo; las listas, a entregado.
            if (_macros)
            {
                // Lines in the kitchen or in preparation go to the batch "ready" list, and ready
                // lines go to the batch "deliver" list. Delivered lines join neither.
                var idsPendientes = new System.Collections.Generic.List<int>();
                var idsListos = new System.Collections.Generic.List<int>();
                foreach (DataRow row in lineas)
                {
                    int st = Convert.ToInt32(row["Status"]);
                    int idD = Convert.ToInt32(row["IdDetalleComanda"]);
                    if (st == (int)EstadoLinea.EnCocina || st == (int)EstadoLinea.EnPreparacion)
                        idsPendientes.Add(idD);
                    else if (st == (int)EstadoLinea.Listo)
                        idsListos.Add(idD);
                }
                // The action strip is added only when at least one batch button has work to do, so
                // a card with only delivered lines has no strip.
                if (idsPendientes.Count > 0 || idsListos.Count > 0)
                {
                    var pnlAcciones = new Panel
                    {
                        Location = new System.Drawing.Point(0, y), Width = AnchoTarjeta,
                        Height = (_tactil ? 34 : 28) + 8, BackColor = Helpers.Diseno.Paleta.Fondo
                    };
                    // Buttons are laid out from the right edge leftwards. In non-touch mode the
                    // card is 300 wide and each button 96, so Entregar lands at x = 192 and Listo
                    // at x = 92.
                    int x = pnlAcciones.Width - 8;
                    if (idsListos.Count > 0)
                    {
                        var b = MacroBoton($"⚡ Entregar ({idsListos.Count})", Helpers.Diseno.Paleta.Azul);
                        x -= b.Width + 4; b.Location = new System.Drawing.Point(x, 4);
                        // Each lambda captures the id list built for this card in this refresh.
                        // Clicking runs the batch on exactly the lines shown.
                        b.Click += (_, __) => EjecutarMacro(idsListos, aListo: false);
                        pnlAcciones.Controls.Add(b);
                    }
                    if (idsPendientes.Count > 0)
                    {
                        var b = MacroBoton($"⚡ Listo ({idsPendientes.Count})", ClrListo);
                        x -= b.Width + 4; b.Location = new System.Drawing.Point(x, 4);
                        b.Click += (_, __) => EjecutarMacro(idsPendientes, aListo: true);
                        pnlAcciones.Controls.Add(b);
                    }
                    pnl.Controls.Add(pnlAcciones);
                    y += pnlAcciones.Height;
                }
            }

            // Un renglón por artículo.
            foreach (var row in lineas)
            {
                int    idDetalle = Convert.ToInt32(row["IdDetalleComanda"]);
                string articulo  = row["Articulo"]?.ToString() ?? "";
                // When course timing is on and the row has a course, the course name is prefixed
                // in brackets. A null TiempoOrden leaves the name as it is.
                if (_tiemposActivos && row.Table.Columns.Contains("TiempoOrden")
                    && row["TiempoOrden"] != DBNull.Value)
                    articulo = "[" + TiemposOrdenado.Nombre(TiemposOrdenadoService.Catalogo(),
                        Convert.ToInt32(row["TiempoOrden"])) + "] " + articulo;
                string notas     = row["Notas"]?.ToString() ?? "";
                int    status    = Convert.ToInt32(row["Status"]);
                // Indicaciones ya armadas; sin ellas, la nota de la línea con el nombre de su kit.
                if (row.Table.Columns.Contains(ColIndicaciones))
                    notas = row[ColIndicaciones]?.ToString() ?? "";
                else
                {
                // Used only when the indications column is missing. KitRef "Combo" with note "sin
                // sal" gives "Kit: Combo · sin sal", and with no note just "Kit: Combo".
                var kitRef = row.Table.Columns.Contains("KitRef") ? (row["KitRef"]?.ToString() ?? "") : "";
                if (!string.IsNullOrEmpty(kitRef)) notas = string.IsNullOrEmpty(notas) ? "Kit: " + kitRef : "Kit: " + kitRef + " · " + notas;
                }
                // Minutes since FechaEnvio come from the query. A null value counts as 0, which
                // shows no elapsed time and flags no delay.
                int    minutos   = row.Table.Columns.Contains("MinutosTranscurridos") && row["MinutosTranscurridos"] != DBNull.Value
                                   ? Convert.ToInt32(row["MinutosTranscurridos"]) : 0;
                // La demora sólo cuenta para líneas en cocina o en preparación.
                bool   esCocina  = status == (int)EstadoLinea.EnCocina || status == (int)EstadoLinea.EnPreparacion;
                int    metaAmbar = row.Table.Columns.Contains("MetaAmbar") && row["MetaAmbar"] != DBNull.Value
                                   ? Convert.ToInt32(row["MetaAmbar"]) : 0;
                int    metaRojo  = row.Table.Columns.Contains("MetaRojo") && row["MetaRojo"] != DBNull.Value
                                   ? Convert.ToInt32(row["MetaRojo"]) : 0;
                bool   demoraAmbar, demoraRojo;
                // A goal of 0 means the article has none, so a single positive goal is enough to
                // use per-article timing. The start is rebuilt as now minus the elapsed minutes.
                // Amber covers both Atencion and Mala, and red only Mala, so red always implies
                // amber.
                if (esCocina && (metaAmbar > 0 || metaRojo > 0))
                {
                    // Metas por artículo; tope de 12 h.
                    var metaArt = new Core.Restaurante.MetaPreparacion(metaAmbar, metaRojo);
                    var ahoraArt = HorarioSistema.Ahora();
                    var estArt = Core.Restaurante.SlaPreparacion.Calcular(
                        ahoraArt.AddMinutes(-minutos), null, HorarioSistema.Ahora(), metaArt, 720);
                    demoraAmbar = estArt.Semaforo == Core.Restaurante.SemaforoPreparacion.Atencion
                               || estArt.Semaforo == Core.Restaurante.SemaforoPreparacion.Mala;
                    demoraRojo  = estArt.Semaforo == Core.Restaurante.SemaforoPreparacion.Mala;
                }
                else
                {
                    // With the default thresholds, 12 minutes gives amber only and 25 gives amber
                    // and red. Ready or delivered lines are never flagged.
                    demoraAmbar = esCocina && minutos >= UMBRAL_DEMORADO_MIN;     // sin meta por artículo
                    demoraRojo  = esCocina && minutos >= UMBRAL_MUY_DEMORADO_MIN;
                }
                // Kitchen lines with elapsed time show it, for example "12 min". Other lines fall
                // back to the MinutosCocina column, and a null value shows nothing.
                string minTxt    = esCocina && minutos > 0  ? $"{minutos} min"
                                 : (row["Minutos"] == DBNull.Value ? "" : row["Minutos"] + " min");

                // A red delay overrides the status tint. Otherwise the status picks a 10% tint,
                // and delivered lines get the alternate surface colour.
                Color bgBand = demoraRojo    ? Helpers.Diseno.Tinte(Helpers.Diseno.Paleta.Rojo, 0.10f)
                             : status == (int)EstadoLinea.EnCocina      ? Helpers.Diseno.Tinte(ClrEnCocina, 0.10f)
                             : status == (int)EstadoLinea.EnPreparacion ? Helpers.Diseno.Tinte(ClrPreparando, 0.10f)
                             : status == (int)EstadoLinea.Listo         ? Helpers.Diseno.Tinte(ClrListo, 0.10f)
                             : status == (int)EstadoLinea.Entregado     ? Helpers.Diseno.Paleta.SuperficieAlterna
                             : Helpers.Diseno.Paleta.Superficie;
                // Counts the button slots to reserve on the right. A line in the kitchen gets 2
                // when the preparation step is on and 1 otherwise; ready or in-preparation lines
                // get 1; delivered lines get 0. This matches the buttons added below.
                int rebanillas = status == (int)EstadoLinea.EnCocina
                                 ? (_usaPreparacion ? 2 : 1)
                                 : ((status == (int)EstadoLinea.Listo || status == (int)EstadoLinea.EnPreparacion) ? 1 : 0);
                int btnW       = _tactil ? 104 : 80;
                int textoW     = AnchoTarjeta - 14 - rebanillas * (btnW + 6) - 10;
                // La caja de notas se dimensiona a su contenido.
                string notasTxt = string.IsNullOrEmpty(notas) ? string.Empty : "⚑ " + notas.Replace("\n", Environment.NewLine);
                // Notes are measured word-wrapped at the text width, at least 16 pixels high plus
                // 2, so multi-line indications are not clipped.
                int notasH = notasTxt.Length == 0 ? 0
                           : Math.Max(16, TextRenderer.MeasureText(notasTxt, FntNotas, new System.Drawing.Size(textoW, 0),
                                 TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 2);
                // A row without notes is 52 high. With notes it is max(68, 52 + notes height);
                // notes of 30 pixels give 82. Touch mode adds 14 in both cases.
                var pnlLinea = new Panel
                {
                    Location  = new System.Drawing.Point(0, y),
                    Width     = AnchoTarjeta,
                    Height    = (notasTxt.Length == 0 ? 52 : Math.Max(68, 26 + notasH + 26)) + (_tactil ? 14 : 0),
                    BackColor = bgBand
                };

                // Banda lateral del alto del renglón, más ancha si hay demora.
                var bandaColor = demoraRojo
                    ? Helpers.Diseno.Paleta.Rojo
                    : demoraAmbar
                        ? Helpers.Diseno.Paleta.Ambar
                        : status == (int)EstadoLinea.EnCocina
                            ? ClrEnCocina
                            : status == (int)EstadoLinea.EnPreparacion
                                ? ClrPreparando
                                : status == (int)EstadoLinea.Listo
                                    ? ClrListo
                                    : ClrEntregado;
                // The side band spans the full row height and widens from 5 to 8 pixels when the
                // line is delayed.
                pnlLinea.Controls.Add(new Panel
                {
                    Location = new System.Drawing.Point(0, 0),
                    Size = new System.Drawing.Size(demoraRojo || demoraAmbar ? 8 : 5, pnlLinea.Height),
                    BackColor = bandaColor
                });

                // Nombre del producto
                var lblArticulo = new Label
                {
                    Text      = articulo,
                    Font      = FntNombre,
                    ForeColor = Helpers.Diseno.Paleta.Texto,
                    Location  = new System.Drawing.Point(14, 6),
                    Size      = new System.Drawing.Size(textoW, 20),
                    AutoEllipsis = true
                };
                pnlLinea.Controls.Add(lblArticulo);

                // Notas
                if (notasTxt.Length > 0)
                {
                    // UseMnemonic is turned off so that an "&" in a customer note is shown as
                    // typed, not treated as a shortcut marker.
                    var lblNotas = new Label
                    {
                        Text      = notasTxt,
                        Font      = FntNotas,
                        ForeColor = Helpers.Diseno.Paleta.Ambar,
                        Location  = new System.Drawing.Point(14, 26),
                        Size      = new System.Drawing.Size(textoW, notasH),
                        UseMnemonic = false
                    };
                    pnlLinea.Controls.Add(lblNotas);
                }

                // Minutos transcurridos
                if (!string.IsNullOrEmpty(minTxt))
                {
                    // A red delay reads like "⏰ 25 min  ¡DEMORA!" and amber like "⏱ 12 min". The
                    // label sits 18 pixels above the row's bottom edge.
                    var lblMin = new Label
                    {
                        Text      = (demoraRojo ? "⏰ " : demoraAmbar ? "⏱ " : "") + minTxt + (demoraRojo ? "  ¡DEMORA!" : ""),
                        Font      = demoraAmbar ? FntMinutosBold : FntMinutos,
                        ForeColor = demoraRojo ? Helpers.Diseno.Paleta.Rojo
                                  : demoraAmbar ? Helpers.Diseno.Paleta.Ambar
                                  : Helpers.Diseno.Paleta.TextoSecundario,
                        Location  = new System.Drawing.Point(14, pnlLinea.Height - 18),
                        AutoSize  = true
                    };
                    pnlLinea.Controls.Add(lblMin);
                }

                // Botones de acción, de derecha a izquierda por su ancho real.
                int xR = pnlLinea.Width - 8;
                // AgregarBotonLinea returns the next free right edge, so Preparar is placed to the
                // left of Listo. Delivered lines get no button.
                if (status == (int)EstadoLinea.EnCocina)
                {
                    xR = AgregarBotonLinea(pnlLinea, xR, "✓ Listo", ClrListo, idDetalle, BtnListo_Click);
                    if (_usaPreparacion)
                        AgregarBotonLinea(pnlLinea, xR, "▶ Preparar", ClrPreparando, idDetalle, BtnPreparar_Click);
                }
                else if (status == (int)EstadoLinea.EnPreparacion)
                {
                    AgregarBotonLinea(pnlLinea, xR, "✓ Listo", ClrListo, idDetalle, BtnListo_Click);
                }
                else if (status == (int)EstadoLinea.Listo)
                {
                    AgregarBotonLinea(pnlLinea, xR, "↑ Entregar", Helpers.Diseno.Paleta.Azul, idDetalle, BtnEntregar_Click);
                }

                pnl.Controls.Add(pnlLinea);
                // Rows are separated by a 2-pixel gap that shows the card's white background.
                y += pnlLinea.Height + 2;
            }

            // Leaves an 8-pixel bottom margin below the last row.
            pnl.Height = y + 8;
            return pnl;
        }

        /// <summary>
        /// Each button is vertically centred in its row and stores the line id in Tag, which the
        /// click handlers read back. With row width 300 in non-touch mode, the first button sits at
        /// x = 212 and returns 206, so the next one sits at 126.
        /// </summary>
        private int AgregarBotonLinea(Panel pnl, int xDerecha, string texto, System.Drawing.Color color, int idDetalle, EventHandler click)
        {
            int btnW = _tactil ? 104 : 80;
            var btn = new SimpleButton
            {
                Text   = texto,
                Size   = new System.Drawing.Size(btnW, AltoBoton),
                Location = new System.Drawing.Point(xDerecha - btnW, (pnl.Height - AltoBoton) / 2),
                Tag    = idDetalle
            };
            btn.Appearance.BackColor = color;
            btn.Appearance.ForeColor = Color.White;
            btn.Appearance.Font = _tactil ? FntBotonTactil : FntBoton;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            btn.Click += click;
            pnl.Controls.Add(btn);
            btn.BringToFront();  // por encima del texto de la línea
            return btn.Location.X - 6;  // próximo espacio hacia la izquierda
        }

        /// <summary>
        /// Botón de macro de tarjeta, con estilo de relleno del color dado.
        /// </summary>
        private DevExpress.XtraEditors.SimpleButton MacroBoton(string texto, System.Drawing.Color color)
        {
            // The size is fixed per mode, so the right-to-left placement in CrearTarjetaComanda
            // can subtract a known width.
            var b = new DevExpress.XtraEditors.SimpleButton
            {
                Size = new System.Drawing.Size(_tactil ? 116 : 96, _tactil ? 34 : 28),
                Text = texto
            };
            Helpers.Diseno.Boton(b, Helpers.EstiloBoton.Relleno, color,
                _tactil ? Helpers.Diseno.Tipo.Realce : Helpers.Diseno.Tipo.CuerpoFuerte);
            return b;
        }

        /// <summary>Lanza una macro de tarjeta sobre todas sus líneas (listo, o entregar+surtir).</summary>
        private void EjecutarMacro(System.Collections.Generic.IReadOnlyCollection<int> idsDetalle, bool aListo)
        {
            // If the user lacks FUNC_REST_SURTIR and no supervisor authorises, nothing changes. An
            // exception from the service or from printing shows a message and skips the reload.
            if (!Security.RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_SURTIR", aListo ? "Marcar el lote listo" : "Entregar el lote"))
                return;
            try
            {
                if (aListo)
                    _service.MarcarLoteListo(idsDetalle);
                else
                {
                    _service.MarcarLoteEntregado(idsDetalle);
                    // The pick ticket is printed only after the lines are marked delivered, and
                    // only when that option is on.
                    ImprimirSurtidoSiSePide(idsDetalle);
                }
                // Recarga inmediata, sin esperar al temporizador.
                CargarPlatillos();
            }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Botón de opciones del monitor: paso «en preparación», macros de lote y modo táctil.
        /// Se guardan en la configuración y aplican al momento, sin reiniciar.
        /// </summary>
        private void ConstruirBotonOpciones()
        {
            // Each click on the gear builds a new menu, so the check marks always reflect the
            // current field values.
            var btn = new SimpleButton
            {
                Text = "⚙", Size = new System.Drawing.Size(34, 26),
                Location = new System.Drawing.Point(834, 11)   // a la derecha de "Último refresco"
            };
            btn.Click += (_, __) =>
            {
                var m = new ContextMenuStrip
                {
                    Font = Helpers.Diseno.Tipo.Tactil
                };
                AgregarToggle(m, "Paso «En preparación» (el cocinero toma el platillo)", "KDS_USA_PREPARACION", _usaPreparacion, v => _usaPreparacion = v);
                AgregarToggle(m, "Macros de lote (⚡ Listo / ⚡ Entregar por tarjeta)", "KDS_MACROS", _macros, v => _macros = v);
                AgregarToggle(m, "Modo táctil (botones y letra de dedo)", "KDS_TACTIL", _tactil, v => _tactil = v);
                Helpers.FrmMenuTactil.Mostrar(this, "Opciones del monitor de cocina", m);
            };
            pnlToolbar.Controls.Add(btn);
            btn.BringToFront();
        }

        private void AgregarToggle(ContextMenuStrip menu, string texto, string clave, bool actual, Action<bool> aplicar)
        {
            // CheckOnClick flips the check mark before CheckedChanged fires. The handler then
            // stores "TRUE" or "FALSE" and invalidates the cached value so the next GetBool reads
            // the new one.
            var it = new ToolStripMenuItem(texto) { Checked = actual, CheckOnClick = true };
            it.CheckedChanged += (_, __) =>
            {
                try
                {
                    new Configuracion.ConfigService().Set(clave, it.Checked ? "TRUE" : "FALSE");
                    Helpers.ConfigCache.Invalidate(clave);
                    // The field is updated before the reload, so new cards already use the option.
                    // If saving throws, the field is left as it was.
                    aplicar(it.Checked);
                    CargarPlatillos();  // el botón nuevo aparece/desaparece al tiro
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(ex.Message, "Configuración del KDS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            menu.Items.Add(it);
        }

        private void BtnPreparar_Click(object sender, EventArgs e)
        {
            // Ignores clicks from anything other than a button whose Tag holds a line id, as set
            // by AgregarBotonLinea.
            if (sender is not SimpleButton btn || btn.Tag is not int idDetalle) return;
            try { _service.MarcarEnPreparacion(idDetalle); CargarPlatillos(); }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void BtnListo_Click(object sender, EventArgs e)
        {
            if (sender is not SimpleButton btn || btn.Tag is not int idDetalle) return;
            if (!Security.RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_SURTIR", "Marcar platillo listo")) return;
            try { _service.MarcarListo(idDetalle); CargarPlatillos(); }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void BtnEntregar_Click(object sender, EventArgs e)
        {
            if (sender is not SimpleButton btn || btn.Tag is not int idDetalle) return;
            if (!Security.RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_SURTIR", "Marcar platillo entregado")) return;
            // Order: mark delivered, print if requested, then reload. The print runs for this one
            // line only.
            try { _service.MarcarEntregado(idDetalle); ImprimirSurtidoSiSePide(new[] { idDetalle }); CargarPlatillos(); }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Al entregar, imprime el ticket de surtido si la opción está activa.
        /// </summary>
        private void ImprimirSurtidoSiSePide(System.Collections.Generic.IReadOnlyCollection<int> idsDetalle)
        {
            // The option is read on every delivery, so turning it on or off needs no restart. An
            // empty warning means nothing to report.
            if (!OpcionesRestauranteConfig.Casilla("REST_TICKET_SURTIDO")) return;
            var aviso = Impresion.EtiquetaSurtidoPrintService.ImprimirSurtido(idsDetalle);
            if (aviso.Length > 0)
                XtraMessageBox.Show(aviso, "Ticket de surtido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void btnRefrescar_Click(object sender, EventArgs e) => CargarPlatillos();

        // ─────────────────────────────────────────────────────────────
        //  SQL: platillos pendientes de cocina
        // ─────────────────────────────────────────────────────────────

        private static DataTable ObtenerPlatillosCocina(System.Nullable<int> idPunto, out Dictionary<int, List<IxriZo.Core.Restaurante.ModificadorCocina>> modificadores)
        {
            // Static and called on every refresh. It opens its own connection, which disposes when
            // the method ends.
            using var cnn = new Microsoft.Data.SqlClient.SqlConnection(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva());
            cnn.Open();

            // The first call checks the table or column and stores the result. Later calls read
            // the cached value without querying, whether that value is true or false.
            bool tieneKits      = _cacheTieneKits ?? (_cacheTieneKits = TablaExiste(cnn, "DetalleComandaKitItems")).Value;
            bool hayMetas      = _cacheHayMetas ?? (_cacheHayMetas = ColumnaExiste(cnn, "Articulos", "MinutosPrepAmbar")).Value;
            bool hayPuntoArticulo = _cacheHayPuntoArticulo ?? (_cacheHayPuntoArticulo = ColumnaExiste(cnn, "Articulos", "IdPuntoImpresion")).Value;
            bool hayCajaComanda = _cacheHayCajaComanda ?? (_cacheHayCajaComanda = ColumnaExiste(cnn, "MaestroComandas", "IdCaja")).Value;
            // La caja de envío de la línea, si existe, manda sobre la caja del pedido.
            if (!_cacheHayCajaEnvio) _cacheHayCajaEnvio = ColumnaExiste(cnn, "DetalleComandas", "IdCajaEnvio");
            // While false, these checks run again on every refresh. Once true, they are skipped.
            if (!_cacheHayNotaPreparacion) _cacheHayNotaPreparacion = ColumnaExiste(cnn, "Articulos", "NotaPreparacion");
            if (!_cacheHayModificadores) _cacheHayModificadores = TablaExiste(cnn, "DetalleComandaModificadores");

            // The main query is always filtered by the store. kitComoPaquete is read again on each
            // refresh, so changing it takes effect on the next cycle.
            string sql = ArmarSqlPlatillos(tieneKits, hayMetas, hayPuntoArticulo, _cacheHayCajaEnvio, hayCajaComanda,
                porTienda: true,
                kitComoPaquete: OpcionesRestauranteConfig.Casilla("REST_KIT_UNA_IMPRESORA"),
                hayNotaPreparacion: _cacheHayNotaPreparacion);
            // Segundo resultado: modificadores de todos los renglones en cocina, en una sola consulta.
            if (_cacheHayModificadores)
                sql += ";" + Environment.NewLine + ArmarSqlModificadores(true);
            // Main query and modifiers query run as one batch with one parameter, so a single
            // round trip returns both result sets.
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue(ParametroTiendaKds, Program.IdTienda);
            var ds = new DataSet();
            // Filling a DataSet yields one table per result set: Tables[0] holds the lines and
            // Tables[1] the modifiers, when that query was appended.
            new SqlDataAdapter(cmd).Fill(ds);
            var dt = ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
            // Without the modifiers table the map is empty rather than null, so later lookups need
            // no null check.
            modificadores = ds.Tables.Count > 1 ? ModificadoresPorRenglon(ds.Tables[1])
                                                : new Dictionary<int, List<IxriZo.Core.Restaurante.ModificadorCocina>>();

            // Filtro por estación con la misma regla de ruteo que ticket y etiqueta.
            if (idPunto.HasValue)
            {
                // The routing configuration is reused for up to 30 seconds. The factory opens a
                // separate connection only when a reload is needed.
                var ruteo = RuteoImpresionRepo.CargarCacheado(
                    () => { var c = new SqlConnection(ConexionRouter.CadenaActiva()); c.Open(); return c; },
                    TimeSpan.FromSeconds(30));
                FiltrarPorEstacion(dt, idPunto.Value, ruteo);
            }

            return dt;
        }

        /// <summary>Deja sólo los renglones que VAN a la estación dada (Core.RuteoImpresion = mismo
        /// criterio que el ticket al imprimir).</summary>
        internal static void FiltrarPorEstacion(System.Data.DataTable dt, int idPunto, ConfigRuteo ruteo)
        {
            // Each row's category, print point, cash-register and article routing columns go to
            // the same VaAlPunto rule used by tickets. Rows are collected first and removed after
            // the loop, because removing rows while enumerating the collection would invalidate
            // the enumerator.
            bool tieneImg = dt.Columns.Contains("RutaArticulo");
            var aQuitar = new System.Collections.Generic.List<System.Data.DataRow>();
            foreach (System.Data.DataRow r in dt.Rows)
            {
                int idCcat = r["RutaCategoria"] is DBNull ? 0 : Convert.ToInt32(r["RutaCategoria"]);
                int? pPunto = r["RutaPunto"] is DBNull ? null : Convert.ToInt32(r["RutaPunto"]);
                int? pCaja = r["RutaCaja"] is DBNull ? null : Convert.ToInt32(r["RutaCaja"]);
                // Without the RutaArticulo column, or with a null value, no forced points are
                // passed.
                var forzados = tieneImg && !(r["RutaArticulo"] is DBNull)
                    ? ruteo.ForzadosDe(Convert.ToInt32(r["RutaArticulo"])) : null;
                if (!Core.Restaurante.RuteoImpresion.VaAlPunto(
                    idPunto, idCcat, pPunto, pCaja, ruteo.Reglas, ruteo.PuntosActivos, forzados))
                    aQuitar.Add(r);
            }
            // AcceptChanges leaves the remaining rows Unchanged, so the table carries no pending
            // edits into later steps.
            foreach (var r in aQuitar) dt.Rows.Remove(r);
            dt.AcceptChanges();
        }

        /// <summary>
        /// Colapsa los componentes de cada kit en una sola fila: la primera toma el nombre del
        /// kit, su cantidad y el desglose de los componentes (también en las indicaciones, si
        /// existen); las demás filas del kit se quitan.
        /// </summary>
        internal static void ColapsarKits(
            System.Data.DataTable dt,
            System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.List<IxriZo.Core.Restaurante.ModificadorCocina>> modificadores = null)
        {
            // Component rows of one kit share their line's IdDetalleComanda, so grouping by that
            // id gathers each kit. Rows with an empty KitRef are left untouched.
            if (!dt.Columns.Contains("KitRef")) return;
            bool hayIndicaciones = dt.Columns.Contains(ColIndicaciones);
            var kits = new Dictionary<int, List<DataRow>>();
            foreach (DataRow row in dt.Rows)
            {
                if (string.IsNullOrEmpty(row["KitRef"]?.ToString())) continue;
                int id = Convert.ToInt32(row["IdDetalleComanda"]);
                // Rows are added in query order, which sorts components by OrdenComponente.
                // filas[0] is therefore the first component of the kit.
                if (!kits.TryGetValue(id, out var filas)) kits[id] = filas = new List<DataRow>();
                filas.Add(row);
            }
            var aQuitar = new List<DataRow>();
            foreach (var (_, filas) in kits)
            {
                // The first row is reused for the whole kit, keeping its position in the order's
                // list of lines.
                DataRow primera = filas[0];
                // KitCantidad is the quantity of the line that bought the kit, and 1 when it is
                // null.
                decimal cantidadKit = dt.Columns.Contains("KitCantidad") && primera["KitCantidad"] != DBNull.Value
                    ? Convert.ToDecimal(primera["KitCantidad"]) : 1m;
                var componentes = new List<(string, decimal)>();
                foreach (DataRow f in filas)
                    componentes.Add((f["Articulo"]?.ToString() ?? "",
                        f["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(f["Cantidad"])));
                // Each component's Cantidad is already multiplied by the kit quantity in SQL. A
                // kit ordered twice with components A×1 and B×3 passes (A, 2), (B, 6) and 2.
                string textoKit = IxriZo.Core.Restaurante.MonitorCocina.TextoKit(componentes, cantidadKit);
                string notasKit = primera["Notas"]?.ToString() ?? "";
                if (hayIndicaciones)
                {
                    var lineas = new List<string> { textoKit };
                    lineas.AddRange(IxriZo.Core.Restaurante.IndicacionesCocina.NotasDeComponentes(
                        filas.Select(f => (f["Articulo"]?.ToString() ?? "", Texto(f, "NotaArticulo"))).ToList()));
                    lineas.AddRange(IxriZo.Core.Restaurante.IndicacionesCocina.BloquePaquete(
                        ModificadoresDe(modificadores, Convert.ToInt32(primera["IdDetalleComanda"])),
                        Texto(primera, "NotaPaquete"), notasKit, "  "));
                    // Lines are joined with "\n", and CrearTarjetaComanda turns them into
                    // Environment.NewLine. The component notes and the package block replace the
                    // per-component indications built earlier.
                    primera[ColIndicaciones] = string.Join("\n", lineas);
                }
                // The row now shows the kit's name and quantity instead of its first component.
                primera["Articulo"] = primera["KitRef"];
                primera["Cantidad"] = cantidadKit;
                primera["Notas"]    = string.IsNullOrWhiteSpace(notasKit) ? textoKit : textoKit + " · " + notasKit;
                // Clearing KitRef keeps the card from adding a "Kit:" prefix again, and a second
                // call finds nothing left to collapse.
                primera["KitRef"]   = "";
                for (int i = 1; i < filas.Count; i++) aQuitar.Add(filas[i]);
            }
            foreach (var r in aQuitar) dt.Rows.Remove(r);
            dt.AcceptChanges();
        }

        /// <summary>Arma la columna de indicaciones de cada fila con la misma regla que el
        /// ticket (Core.Restaurante.IndicacionesCocina). A una fila de kit se le antepone
        /// «Kit: nombre» y la nota del artículo; el bloque del paquete va sólo en la última
        /// fila de cada kit.</summary>
        internal static void ArmarIndicaciones(
            System.Data.DataTable dt,
            System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.List<IxriZo.Core.Restaurante.ModificadorCocina>> modificadores)
        {
            // Adds the column when missing, so calling the method again only overwrites its
            // values.
            if (!dt.Columns.Contains(ColIndicaciones))
                dt.Columns.Add(ColIndicaciones, typeof(string));
            bool hayKitRef = dt.Columns.Contains("KitRef");
            var filas = new System.Collections.Generic.List<(int id, bool esKit)>(dt.Rows.Count);
            foreach (DataRow r in dt.Rows)
                filas.Add((Convert.ToInt32(r["IdDetalleComanda"]),
                           hayKitRef && !string.IsNullOrEmpty(r["KitRef"]?.ToString())));
            // filas is parallel to dt.Rows by index, and UltimaDeCadaKit returns one flag per
            // index marking the last row of each kit.
            var ultimaDeKit = IxriZo.Core.Restaurante.IndicacionesCocina.UltimaDeCadaKit(filas);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow row = dt.Rows[i];
                var mods = ModificadoresDe(modificadores, filas[i].id);
                string notaArt = Texto(row, "NotaArticulo");
                string notas = Texto(row, "Notas");
                System.Collections.Generic.List<string> lineas;
                // Kit components get "Kit: name", then "> note" for their own preparation note.
                // The modifiers, package note and line notes go only on the last component, so
                // they are not repeated for each component.
                if (filas[i].esKit)
                {
                    lineas = new System.Collections.Generic.List<string> { "Kit: " + Texto(row, "KitRef") };
                    if (!string.IsNullOrWhiteSpace(notaArt)) lineas.Add("> " + notaArt.Trim());
                    // Rows that are not kits get the same per-line text as the kitchen ticket,
                    // from IndicacionesCocina.Renglones.
                    if (ultimaDeKit[i])
                        lineas.AddRange(IxriZo.Core.Restaurante.IndicacionesCocina.BloquePaquete(
                            mods, Texto(row, "NotaPaquete"), notas, "  "));
                }
                else
                    lineas = IxriZo.Core.Restaurante.IndicacionesCocina.Renglones(mods, notaArt, notas);
                row[ColIndicaciones] = string.Join("\n", lineas);
            }
        }

        /// <summary>
        /// Agrupa por renglón el resultado de modificadores.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<IxriZo.Core.Restaurante.ModificadorCocina>>
            ModificadoresPorRenglon(System.Data.DataTable t)
        {
            // Keeps the query order inside each line's list. A null Tipo or PrecioExtra becomes 0,
            // and a null name becomes empty.
            var por = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<IxriZo.Core.Restaurante.ModificadorCocina>>();
            foreach (DataRow m in t.Rows)
            {
                int id = Convert.ToInt32(m["IdDetalleComanda"]);
                if (!por.TryGetValue(id, out var lista)) por[id] = lista = new System.Collections.Generic.List<IxriZo.Core.Restaurante.ModificadorCocina>();
                lista.Add(new IxriZo.Core.Restaurante.ModificadorCocina(
                    m["Tipo"] == DBNull.Value ? (byte)0 : Convert.ToByte(m["Tipo"]),
                    m["NombreSnapshot"]?.ToString() ?? "",
                    m["PrecioExtra"] == DBNull.Value ? 0m : Convert.ToDecimal(m["PrecioExtra"])));
            }
            return por;
        }

        /// <summary>
        /// Returns an empty new list when the map is null or has no entry for the line, so callers
        /// can pass the result on without checks.
        /// </summary>
        private static System.Collections.Generic.List<IxriZo.Core.Restaurante.ModificadorCocina>
            ModificadoresDe(System.Collections.Generic.IReadOnlyDictionary<int,
                System.Collections.Generic.List<IxriZo.Core.Restaurante.ModificadorCocina>> modificadores,
                int idDetalle)
            => modificadores != null && modificadores.TryGetValue(idDetalle, out var l)
               ? l : new System.Collections.Generic.List<IxriZo.Core.Restaurante.ModificadorCocina>();

        /// <summary>Texto de una columna que puede no existir (Articulos.NotaPreparacion es
        /// opcional, como el resto): vacío si falta o es nulo.</summary>
        private static string Texto(System.Data.DataRow r, string columna)
            => r.Table.Columns.Contains(columna) && r[columna] != DBNull.Value
                ? r[columna]?.ToString() ?? "" : "";

        /// <summary>
        /// Consulta de los modificadores de los renglones en cocina, sólo de líneas y comandas
        /// activas. El parámetro @idTiendaKds se reusa del query principal.
        /// </summary>
        internal static string ArmarSqlModificadores(bool porTienda)
        {
            // Uses the same line and order status filter as the main query, so only modifiers of
            // rows that can appear on the board are returned.
            string filtroTienda = porTienda ? " AND mc.IdTienda = @idTiendaKds" : "";
            return $@"
                SELECT dcm.IdDetalleComanda, dcm.Tipo, dcm.NombreSnapshot, dcm.PrecioExtra
                FROM  dbo.DetalleComandaModificadores dcm
                INNER JOIN dbo.DetalleComandas  dc ON dc.IdDetalleComanda = dcm.IdDetalleComanda
                INNER JOIN dbo.MaestroComandas  mc ON mc.IdComanda        = dc.IdComanda
                WHERE dc.Status IN (2, 3, 6) AND mc.Status NOT IN (5, 6){filtroTienda}
                ORDER BY dcm.IdDetalleComanda, dcm.IdDetalleComandaModif";
        }

        /// <summary>
        /// Query de los platillos en cocina (status 2/3/6: en cocina, listo, en preparación).
        /// Las columnas opcionales de kits, metas, puntos, cajas y notas se detectan antes; aquí
        /// sólo se eligen las expresiones correspondientes.
        /// </summary>
        internal static string ArmarSqlPlatillos(
            bool tieneKits,
            bool hayMetas,                 // De dbo.Articulos: columnas de meta por artículo
            bool hayPuntoArticulo,         // Articulos.IdPuntoImpresion (cocineta por producto)
            bool hayCajaEnvio,             // DetalleComandas.IdCajaEnvio
            bool hayCajaComanda,           // MaestroComandas.IdCaja
            bool porTienda,
            bool kitComoPaquete = false,
            bool hayNotaPreparacion = false
        ) {
            // La nota de preparación es opcional: sin la columna va en null.
            string selNota = hayNotaPreparacion ? "a.NotaPreparacion" : "CAST(NULL AS NVARCHAR(500))";
            string selNotaComp = hayNotaPreparacion ? "ca.NotaPreparacion" : "CAST(NULL AS NVARCHAR(500))";
            // En un kit, la nota del artículo comprado va como nota del paquete.
            string selNotaLinea = hayNotaPreparacion && kitComoPaquete ? "a.NotaPreparacion" : (hayNotaPreparacion ? "a.NotaPreparacion" : "CAST(NULL AS NVARCHAR(500))");
            // The filter refers to the parameter by name, and the store id is bound as a
            // SqlParameter when the command runs.
            string filtroTienda = porTienda ? $" AND mc.IdTienda = {ParametroTiendaKds}" : "";
            // With both columns present, the line's IdCajaEnvio is used when set and the order's
            // IdCaja otherwise. With neither present, RutaCaja is null.
            string colCajaEnvio = hayCajaEnvio && hayCajaComanda ? "COALESCE(dc.IdCajaEnvio, mc.IdCaja)"
                                : hayCajaEnvio ? "dc.IdCajaEnvio"
                                : hayCajaComanda ? "mc.IdCaja"
                                : "CAST(NULL AS INT)";
            string colPuntoArt = hayPuntoArticulo ? "a.IdPuntoImpresion" : "CAST(NULL AS INT)";
            string colTiempo = ComandaService.TieneColumnaTiempo() ? "dc.TiempoOrden" : "CAST(NULL AS INT)";
            // When a kit is treated as one package, its component rows route by the purchased
            // article's category, print point and id. Otherwise each component routes by its own.
            string rutaCategoria = kitComoPaquete ? "a.IdCategoria" : "ca.IdCategoria";
            string rutaPunto = !hayPuntoArticulo ? "CAST(NULL AS INT)"
                             : kitComoPaquete ? "a.IdPuntoImpresion" : "ca.IdPuntoImpresion";
            string rutaArticulo = kitComoPaquete ? "a.IdArticulo" : "ca.IdArticulo";
            // Elapsed minutes are computed in SQL against the HorarioSistema.SqlAhora expression
            // and are null until FechaEnvio is set.
            string minutosTranscurridos = "CASE WHEN dc.FechaEnvio IS NOT NULL\n                         THEN DATEDIFF(MINUTE, dc.FechaEnvio, " + HorarioSistema.SqlAhora() + ") ELSE NULL END";
            string metaAmbar   = hayMetas ? "ISNULL(a.MinutosPrepAmbar,0)" : "0";
            string metaRojo    = hayMetas ? "ISNULL(a.MinutosPrepRojo,0)"  : "0";
            string metaAmbarCa = hayMetas ? "ISNULL(ca.MinutosPrepAmbar,0)" : "0";
            string metaRojoCa  = hayMetas ? "ISNULL(ca.MinutosPrepRojo,0)"  : "0";
            // Sin mesa: el tipo de servicio dice si es a domicilio o para llevar.
            const string exprMesa = @"CASE WHEN mc.IdMesa IS NULL
                         THEN CASE ISNULL(mc.TipoServicio,1)
                                  WHEN 3 THEN N'DOMICILIO' WHEN 2 THEN N'PARA LLEVAR' ELSE N'SIN MESA' END
                         ELSE N'Mesa ' + CAST(m.Numero AS NVARCHAR(20)) END";

            // Covers lines without kit items. Columns that only kits fill (KitRef '', NotaPaquete
            // null, OrdenComponente 0) are constant here, so both halves of the UNION ALL match in
            // count, order and type.
            string baseSelect = $@"
                SELECT dc.IdDetalleComanda, dc.IdComanda, mc.Folio, {exprMesa} AS Mesa,
                       a.Nombre AS Articulo, dc.Cantidad, dc.Notas, dc.Status, dc.FechaEnvio,
                       dc.MinutosCocina AS Minutos, {minutosTranscurridos} AS MinutosTranscurridos,
                       {metaAmbar} AS MetaAmbar, {metaRojo} AS MetaRojo,
                       CAST('' AS NVARCHAR(150)) AS KitRef,
                       ISNULL(a.IdCategoria, 0) AS RutaCategoria, {colPuntoArt} AS RutaPunto, {colCajaEnvio} AS RutaCaja,
                       a.IdArticulo AS RutaArticulo, dc.Cantidad AS KitCantidad, {colTiempo} AS TiempoOrden,
                       {selNota} AS NotaArticulo, CAST(NULL AS NVARCHAR(500)) AS NotaPaquete, 0 AS OrdenComponente
                FROM  dbo.DetalleComandas dc
                INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
                LEFT  JOIN dbo.Mesas          m  ON m.IdMesa     = mc.IdMesa
                INNER JOIN dbo.Articulos      a  ON a.IdArticulo = dc.IdArticulo
                WHERE dc.Status IN (2, 3, 6) AND mc.Status NOT IN (5, 6){filtroTienda}
                  {(tieneKits ? "AND NOT EXISTS (SELECT 1 FROM dbo.DetalleComandaKitItems ki WHERE ki.IdDetalleComanda = dc.IdDetalleComanda)" : "")}";

            // One row per kit component. Cantidad is the line quantity times the component
            // quantity, so 2 × 3 gives 6, and a null component quantity counts as 1. KitRef
            // carries the purchased article's name, and OrdenComponente the kit item id.
            string kitItemsSelect = tieneKits ? $@"
                UNION ALL
                SELECT dc.IdDetalleComanda, dc.IdComanda, mc.Folio, {exprMesa} AS Mesa,
                       ca.Nombre AS Articulo, dc.Cantidad * ISNULL(ki.Cantidad,1) AS Cantidad,
                       dc.Notas, dc.Status, dc.FechaEnvio,
                       dc.MinutosCocina AS Minutos, {minutosTranscurridos} AS MinutosTranscurridos,
                       {metaAmbarCa} AS MetaAmbar, {metaRojoCa} AS MetaRojo,
                       CAST(a.Nombre AS NVARCHAR(150)) AS KitRef,
                       ISNULL({rutaCategoria}, 0) AS RutaCategoria, {rutaPunto} AS RutaPunto, {colCajaEnvio} AS RutaCaja,
                       {rutaArticulo} AS RutaArticulo, dc.Cantidad AS KitCantidad, {colTiempo} AS TiempoOrden,
                       {selNotaComp} AS NotaArticulo, {selNotaLinea} AS NotaPaquete, ki.IdDetalleComandaKitItem AS OrdenComponente
                FROM  dbo.DetalleComandas dc
                INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
                LEFT  JOIN dbo.Mesas          m  ON m.IdMesa     = mc.IdMesa
                INNER JOIN dbo.Articulos      a  ON a.IdArticulo = dc.IdArticulo
                INNER JOIN dbo.DetalleComandaKitItems ki ON ki.IdDetalleComanda = dc.IdDetalleComanda
                INNER JOIN dbo.Articulos      ca ON ca.IdArticulo = ki.IdArticulo
                WHERE dc.Status IN (2, 3, 6) AND mc.Status NOT IN (5, 6){filtroTienda}" : "";

            // The ORDER BY applies to the whole union: oldest send time first, then by order and
            // line, and finally components in kit-item order.
            return baseSelect + kitItemsSelect +
                   " ORDER BY FechaEnvio ASC, IdComanda, IdDetalleComanda, OrdenComponente";
        }

        /// <summary>
        /// OBJECT_ID with type 'U' matches only a user table in dbo. Unlike ColumnaExiste, a query
        /// error here is not caught and fails the refresh.
        /// </summary>
        private static bool TablaExiste(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla)
        {
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// COL_LENGTH is null when either the table or the column is missing. A query error is
        /// logged and treated as absent.
        /// </summary>
        private static bool ColumnaExiste(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[FrmKDS] " + ex.Message); return false; }
        }

        /// <summary>
        /// Accepts "TRUE" or "SI" in any case, or exactly "1". Blank or any other text is false.
        /// </summary>
        private static bool EsTrue(string v) =>
            !string.IsNullOrWhiteSpace(v) &&
            (v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
             v.Equals("1") ||
             v.Equals("SI", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A blank value returns the given default. Otherwise EsTrue decides.
        /// </summary>
        private static bool EsTrueDefault(string v, bool def) =>
            string.IsNullOrWhiteSpace(v) ? def : EsTrue(v);

        /// <summary>
        /// ToString supplies the text the combo shows. Id 0 is reserved for "Todas".
        /// </summary>
        private sealed class EstacionItem
        {
            public int Id { get; }
            public string Nombre { get; }
            public EstacionItem(int id, string nombre) { Id = id; Nombre = nombre; }
            public override string ToString() => Nombre;
        }

        /// <summary>
        /// Stops and disposes the timer when the form closes, so no Tick runs a refresh against a
        /// closed form.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer?.Stop();
            _timer?.Dispose();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// pnlComandas is added before pnlToolbar, so the Fill panel takes the space left below the
        /// auto-sized, top-docked toolbar. The combo and gear button are appended to the toolbar
        /// later, in Load.
        /// </summary>
        private void InitializeComponent()
        {
            pnlToolbar       = new System.Windows.Forms.FlowLayoutPanel();
            btnRefrescar     = new DevExpress.XtraEditors.SimpleButton();
            lblUltimoRefresh = new DevExpress.XtraEditors.LabelControl();
            lblTitulo        = new DevExpress.XtraEditors.LabelControl();
            pnlComandas      = new System.Windows.Forms.FlowLayoutPanel();
            SuspendLayout();

            // pnlToolbar
            pnlToolbar.Dock          = DockStyle.Top;
            pnlToolbar.AutoSize      = true;
            pnlToolbar.AutoSizeMode  = AutoSizeMode.GrowAndShrink;
            pnlToolbar.WrapContents  = true;
            pnlToolbar.FlowDirection = FlowDirection.LeftToRight;
            pnlToolbar.Padding       = new Padding(12, 9, 12, 9);
            pnlToolbar.MinimumSize   = new System.Drawing.Size(0, 50);

            // lblTitulo
            lblTitulo.Text         = "Monitor de Cocina";
            lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblTitulo.Size         = new System.Drawing.Size(196, 28);
            lblTitulo.Margin       = new Padding(0, 3, 12, 3);

            // btnRefrescar
            btnRefrescar.Text   = "⟳  Refrescar";
            btnRefrescar.Size   = new System.Drawing.Size(120, 32);
            btnRefrescar.Margin = new Padding(0, 1, 12, 1);
            btnRefrescar.Click += btnRefrescar_Click;

            // lblUltimoRefresh
            lblUltimoRefresh.Text         = "";
            lblUltimoRefresh.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblUltimoRefresh.Size         = new System.Drawing.Size(240, 20);
            lblUltimoRefresh.Margin       = new Padding(0, 7, 0, 7);
            lblUltimoRefresh.Appearance.ForeColor = Color.Gray;

            pnlToolbar.Controls.AddRange(new Control[] { lblTitulo, btnRefrescar, lblUltimoRefresh });

            // pnlComandas
            pnlComandas.Dock          = DockStyle.Fill;
            pnlComandas.AutoScroll    = true;
            pnlComandas.FlowDirection = FlowDirection.LeftToRight;
            pnlComandas.WrapContents  = true;
            pnlComandas.Padding       = new Padding(12);

            // FrmKDS
            ClientSize = new System.Drawing.Size(1280, 720);
            Controls.AddRange(new Control[] { pnlComandas, pnlToolbar });
            Load += FrmKDS_Load;
            ResumeLayout(false);
        }
    }
}
