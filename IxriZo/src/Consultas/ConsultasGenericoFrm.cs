using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using DevExpress.XtraEditors;
using IxriZo.Reportes;
using IxriZo.Franquicias;
using IxriZo.Consultas.Estadisticas;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    public partial class ConsultasGenericoFrm : XtraForm, ConsultaVistasLayoutHelper.IVistaRefrescable
    {
        private readonly string querySQL;
        private EstadisticasSchemaHelper.SchemaMap _schema;
        private readonly int _idTiendaPreset;
        private LookUpEdit lkpAlmacen;
        private LookUpEdit lkpTipo;
        private LookUpEdit lkpProveedor;
        private readonly string _filtrosFijosJson;
        private readonly string _vistaKey;
        private readonly bool _esVistaPlana;
        // Tienda a la que le pertenece la caja. Si la caja es del restaurante, el reporte no deja
        // elegir otra tienda.
        private IxriZo.Core.Restaurante.TiendaRestaurante.Alcance? _alcanceTienda;
        private readonly string _controlesUiJson;

        // Filtros fijos (vienen del JSON de la vista; el usuario no los edita, se aplican
        // siempre en tiempo de ejecución).
        // DTO que recibe los filtros fijos por JSON: campo, operador y valor(es).
        private sealed class FiltroFijoRt
        {
            public string Campo { get; set; } = string.Empty;
            public string Operador { get; set; } = "contiene";  // igual|distinto|contiene|empieza|mayor|menor|entre|vacio
            public string Valor { get; set; }
            public string Valor2 { get; set; }
        }

        // ── Paleta de filtros configurable desde otro programa ───────────────
        // Mismo catálogo y misma carga de combos que Estadísticas (ReporteFiltros), pero aplicados
        // arriba del SELECT contra las columnas reales que vienen en la vista.
        private readonly List<FiltroFijoRt> _filtrosFijos = new();  // filtro rígido, no lo cambia el usuario
        private readonly List<PalFiltro> _palFiltros = new();
        private readonly HashSet<string> _palHerramientas = new(StringComparer.OrdinalIgnoreCase);
        private bool _tienePaleta;

        private sealed class PalFiltro
        {
            /// <summary>
            /// The type is lowercased when parsed. fecha, tipo and articulo get their own editors,
            /// and every other type gets a checked combo.
            /// </summary>
            public string Tipo = string.Empty;          // clave del catálogo (tienda|caja|fecha|...)
            public string Columna = string.Empty;       // columna que se filtra en la vista
            public Control Control;                     // CheckedComboBoxEdit | DateEdit | TextEdit
            /// <summary>
            /// Fin is null for every type except fecha, and ConstruirWherePaleta skips a date
            /// filter when it is missing.
            /// </summary>
            public DevExpress.XtraEditors.DateEdit Fin; // sólo fecha (segundo dateEdit del rango)
        }

        private sealed class ControlesUiDto
        {
            public List<FiltroDto> filtros { get; set; }
            public List<string> herramientas { get; set; }
        }

        private sealed class FiltroDto
        {
            public string tipo { get; set; }
            public string columna { get; set; }
        }

        /// <summary>Declara punto de venta al formulario: el reporte va a la tienda de la caja.</summary>
        protected void FijarTiendaDeLaCaja(IxriZo.Core.Restaurante.TiendaRestaurante.Alcance alcance)
            => _alcanceTienda = alcance;

        public ConsultasGenericoFrm(string titulo, string query)
            : this(titulo, query, false, 0, null, null, null, true) { }

        public ConsultasGenericoFrm(string titulo, string query, bool filtrarPorTienda, int idTiendaDefault,
            string vistaKey = null, string filtrosFijosJson = null,
            string controlesUiJson = null, bool autoConsultar = false)
        {
            InitializeComponent();
            // Copia de la query ORIGINAL (antes de que el filtrado por tienda reescriba
            // la fuente a `SELECT * FROM (...)`): la detección de la columna de tienda usa ésta.
            var queryOrigen = query;
            // Layout por vista: vistaKey identifica qué vista es para guardar y restaurar su layout.
            if (string.IsNullOrWhiteSpace(vistaKey))
            {
                // Sin clave explícita, se deriva del título.
                vistaKey = "Gen_" + new string((titulo ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
            }
            ConsultaVistasLayoutHelper.Attach(this, vistaKey);
            this.Text = titulo;
            if (filtrarPorTienda)
            {
                query = AdaptarQueryParaTienda(query);
                _idTiendaPreset = idTiendaDefault;
            }

            // ── Filtros que selecciona el usuario (JSON opcional; columnas reales de la vista) ──
            _controlesUiJson = controlesUiJson;
            ParsearControlesUi();

            // The flat-view check runs on the query after store adaptation. A query wrapped for a
            // store no longer matches, so it gets no standard filters.
            _esVistaPlana = _reVistaPlana.IsMatch(query);
            // Standard filters are only injected when there is no palette. Otherwise the same
            // columns would be filtered twice, by the palette and by the injected parameters.
            if (_esVistaPlana && !_tienePaleta)
            {
                query = InyectarFiltrosEstandar(query);
            }
            querySQL = query;

            // Candado de franquicia: la columna de tienda/sucursal se detecta SOBRE LA QUERY ORIGINAL.
            // Si la vista trae una columna de tienda, un franquiciatario ve solo sus tiendas.
            var alcanceTiendas = IxriZo.Franquicias.FranquiciaReportGuard.AlcanceTiendas();
            // The original query is used because after AdaptarQueryParaTienda the store column
            // sits behind the _vq alias. Users whose store scope is not restricted skip the
            // database round trip entirely.
            _colTiendaCandado = alcanceTiendas.Restringido ? DetectarColumnaTienda(queryOrigen) : null;
            // Vista sin @IdTienda y sin columna de tienda en su fuente: no hay cómo acotarla, así que
            // se le cierra al franquiciatario.
            _bloqueadoPorFranquicia = alcanceTiendas.Restringido
                && !query.Contains("@IdTienda", StringComparison.OrdinalIgnoreCase)
                && _colTiendaCandado == null;
            _filtrosFijosJson = filtrosFijosJson;
            _vistaKey = vistaKey;
            ParsearFiltrosFijos();
            bool hayFijos = _filtrosFijos.Count > 0;

            // Detectar si la query usa filtros adicionales
            CrearFiltrosExtra(query);

            // Sólo mostrar controles referenciados en la query real (no asumirlos).
            if (query.Contains("@FechaInicio"))
            {
                panelFechas.Visible = true;
                // HorarioSistema es la fuente de "ahora" del programa.
                var ahora = IxriZo.Configuracion.HorarioSistema.Ahora();
                dateInicio.DateTime = ahora.Date;
                dateFin.DateTime    = ahora.Date;
            }
            else
            {
                panelFechas.Visible = false;
            }
            // This check is case-sensitive, unlike the @IdCategoria check inside it. "@idtienda"
            // would leave the panel hidden.
            if (query.Contains("@IdTienda"))
            {
                panelFiltros.Visible = true;
                if (!query.Contains("@IdCategoria", StringComparison.OrdinalIgnoreCase))
                {
                    lblCategoria.Visible = lkpCategoria.Visible = false;
                    lblFamilia.Visible   = lkpFamilia.Visible   = false;
                    lblSubfamilia.Visible = lkpSubfamilia.Visible = false;
                }
                Load += (_, __) =>
                {
                    // The lookups are filled before the lock, because the lock filters the
                    // lookup's DataSource and needs it loaded.
                    CargarLookups();
                    // Si el acceso es el candado de franquicia, el lookup ya fijó/acotó
                    // la tienda y no debe sobrescribirse con el preset de la UI.
                    var bloqueada = AplicarCandadoTiendaLookup();
                    if (!bloqueada && _idTiendaPreset > 0)
                    {
                        try { lkpTienda.EditValue = _idTiendaPreset; } catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ConsultasGenericoFrm] preset tienda: " + ex.Message); }
                    }
                    // Al final: gana sobre el candado de franquicia y sobre el preset.
                    AplicarTiendaFija();
                    // Con tienda preseleccionada se consulta al abrir, salvo en vistas planas.
                    if (!bloqueada && _idTiendaPreset > 0 && !_esVistaPlana)
                        EjecutarConsulta();
                };
                lkpFamilia.EditValueChanged += (_, __) =>
                { if (_schema != null) FiltrarSubfamilias(); };
                lkpTienda.EditValueChanged  += (_, __) =>
                { if (lkpAlmacen != null) FiltrarAlmacenes(); };
            }
            bool mostrarConsultar;
            // A flat view or a palette has no date-panel button, so the view panel gets its own
            // Consultar button, except when the date panel already shows one.
            mostrarConsultar = (_esVistaPlana || _tienePaleta) && !panelFechas.Visible;
            ConstruirPanelVista(mostrarConsultar: mostrarConsultar, hayFijos: hayFijos);

            // Paleta de filtros que el usuario marca al abrir la vista (tiendas, cajas, fecha…).
            if (_tienePaleta)
            {
                ConstruirPaletaFiltros();
                AplicarHerramientasPaleta();
            }

            // Con autoConsultar y sin ningún filtro visible, la consulta corre al abrir el formulario.
            if (autoConsultar && !panelFechas.Visible && !panelFiltros.Visible && !_tienePaleta)
            {
                Load += (_, __) => EjecutarConsulta();
            }
        }

        /// <summary>
        /// Lee los filtros fijos declarados por JSON y los guarda para aplicarlos en tiempo de ejecución.
        /// Sin JSON, o con un JSON que no se puede leer, no agrega ningún filtro.
        /// </summary>
        private void ParsearFiltrosFijos()
        {
            if (string.IsNullOrWhiteSpace(_filtrosFijosJson)) return;
            try
            {
                var lista = JsonConvert.DeserializeObject<List<FiltroFijoRt>>(_filtrosFijosJson);
                if (lista == null) return;
                foreach (var f in lista)
                    if (!string.IsNullOrWhiteSpace(f.Campo)) _filtrosFijos.Add(f);
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ConsultasGenericoFrm] parse filtros fijos: " + ex.Message); }
        }

        // ── controles_ui: filtros y herramientas que el usuario controla al abrir la vista ───────
        // Tipos del catálogo de Estadisticas (tienda, categoria…) contra columnas reales de la vista;
        // herramientas (vista_previa, excel, guardar_vista…) sólo muestran u ocultan botones.

        private static string EtiquetaFiltro(string tipo) => tipo switch
        {
            "fecha" => "Fecha", "tienda" => "Tienda", "caja" => "Caja", "categoria" => "Categoría",
            "familia" => "Familia", "subfamilia" => "Subfamilia", "tipo" => "Tipo", "articulo" => "Artículo",
            "cajero" => "Cajero", "vendedor" => "Vendedor", "almacen" => "Almacén", "proveedor" => "Proveedor",
            _ => tipo
        };

        /// <summary>
        /// Carga los filtros y herramientas que el usuario controla al abrir la vista, desde el JSON
        /// de controles_ui. Un JSON que no se puede leer deja el formulario sin paleta.
        /// </summary>
        private void ParsearControlesUi()
        {
            if (string.IsNullOrWhiteSpace(_controlesUiJson)) return;
            try
            {
                var dto = JsonConvert.DeserializeObject<ControlesUiDto>(_controlesUiJson);
                if (dto == null) return;
                if (dto.filtros != null)
                    foreach (var f in dto.filtros)
                        if (!string.IsNullOrWhiteSpace(f.tipo) && !string.IsNullOrWhiteSpace(f.columna))
                            _palFiltros.Add(new PalFiltro { Tipo = f.tipo.Trim().ToLowerInvariant(), Columna = f.columna.Trim() });
                if (dto.herramientas != null)
                    foreach (var h in dto.herramientas)
                        if (!string.IsNullOrWhiteSpace(h))
                            _palHerramientas.Add(h.Trim().ToLowerInvariant());
                // The palette exists when there are filters or tools. Tools alone turn off
                // standard-filter injection and add a Consultar button.
                _tienePaleta = _palFiltros.Count > 0 || _palHerramientas.Count > 0;
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ConsultasGenericoFrm] parse controles_ui: " + ex.Message); }
        }

        /// <summary>
        /// Construye la paleta de filtros (checked-combos, textos y rangos de fecha) arriba del grid.
        /// Mismo catálogo y misma carga de combos que Estadísticas (ReporteFiltros), pero aplicada
        /// fuera del SELECT contra columnas reales.
        /// </summary>
        private void ConstruirPaletaFiltros()
        {
            if (_palFiltros.Count == 0) return;
            var panel = new PanelControl { Dock = System.Windows.Forms.DockStyle.Top, Name = "panelPaletaFiltros" };
            Controls.Add(panel);
            // Index 2 puts this panel between the view panel and the fixed panels in docking
            // order, so it appears above the date and store panels.
            Controls.SetChildIndex(panel, 2); // sobre los paneles fijos de fecha/tienda

            const int pad = 8, x0 = 8;
            int x = x0, y = 6, h = 24;
            CheckedComboBoxEdit ccTiendas = null, ccFamilias = null;

            foreach (var f in _palFiltros)
            {
                var lbl = new LabelControl { Text = EtiquetaFiltro(f.Tipo) + ":", Location = new System.Drawing.Point(x, y + 3), AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None, Size = new System.Drawing.Size(78, 18) };
                panel.Controls.Add(lbl);
                x += 82;
                if (f.Tipo == "fecha")
                {
                    var d1 = new DevExpress.XtraEditors.DateEdit { Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(105, h) };
                    d1.DateTime = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
                    var sep = new LabelControl { Text = "a", Location = new System.Drawing.Point(x + 109, y + 3) };
                    var d2 = new DevExpress.XtraEditors.DateEdit { Location = new System.Drawing.Point(x + 122, y), Size = new System.Drawing.Size(105, h) };
                    d2.DateTime = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
                    panel.Controls.Add(d1); panel.Controls.Add(sep); panel.Controls.Add(d2);
                    f.Control = d1; f.Fin = d2;
                    x += 122 + 110;
                }
                else if (f.Tipo == "tipo" || f.Tipo == "articulo")
                {
                    var te = new DevExpress.XtraEditors.TextEdit { Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(150, h) };
                    panel.Controls.Add(te);
                    f.Control = te;
                    x += 156;
                }
                else
                {
                    var cc = new CheckedComboBoxEdit { Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(170, h) };
                    CargarCatalogoPaleta(f.Tipo, cc, ccTiendas, ccFamilias);
                    panel.Controls.Add(cc);
                    f.Control = cc;
                    // A store or family combo only feeds the box or subfamily combos that come
                    // after it in the JSON. A box combo listed first loads with no stores
                    // selected.
                    if (f.Tipo == "tienda") ccTiendas = cc;   // cascada caja→tienda, familia→subfamilia
                    if (f.Tipo == "familia") ccFamilias = cc;
                    x += 176;
                }
                x += pad + 2;
                // Once the next control would pass x=1050, the row wraps and y moves down one
                // control height plus padding.
                if (x > 1050) { x = x0; y += h + pad; }
            }
            // The height follows the last row used. For example, with two rows: 6 + 32 + 24 + 10 =
            // 72 px.
            panel.Height = y + h + 10;

            // Conexión en cascada: al cambiar las tiendas se recargan las cajas; al cambiar las familias,
            // las subfamilias.
            if (ccTiendas != null)
                foreach (var f in _palFiltros)
                    if (f.Tipo == "caja" && f.Control is CheckedComboBoxEdit ccCaja)
                        ccTiendas.EditValueChanged += (_, __) => IxriZo.Consultas.ReporteFiltros.CargarCajas(ccCaja, IxriZo.Consultas.ReporteFiltros.Seleccionados(ccTiendas));

            if (ccFamilias != null)
                foreach (var f in _palFiltros)
                    if (f.Tipo == "subfamilia" && f.Control is CheckedComboBoxEdit ccSub)
                        ccFamilias.EditValueChanged += (_, __) => IxriZo.Consultas.ReporteFiltros.CargarSubfamilias(ccSub, IxriZo.Consultas.ReporteFiltros.Seleccionados(ccFamilias));
        }

        /// <summary>Carga el checked-combo con la misma lista maestra que Estadísticas.</summary>
        private static void CargarCatalogoPaleta(string tipo, CheckedComboBoxEdit cc,
            CheckedComboBoxEdit tiendas, CheckedComboBoxEdit familias)
        {
            switch (tipo)
            {
                case "tienda": IxriZo.Consultas.ReporteFiltros.CargarTiendas(cc); break;
                // With no store combo yet, the box list is loaded for an empty store selection.
                case "caja": IxriZo.Consultas.ReporteFiltros.CargarCajas(cc, tiendas == null ? (IEnumerable<int>)Array.Empty<int>() : IxriZo.Consultas.ReporteFiltros.Seleccionados(tiendas)); break;
                case "categoria": IxriZo.Consultas.ReporteFiltros.CargarCategorias(cc); break;
                case "familia": IxriZo.Consultas.ReporteFiltros.CargarFamilias(cc); break;
                case "subfamilia": IxriZo.Consultas.ReporteFiltros.CargarSubfamilias(cc, familias == null ? (IEnumerable<int>)Array.Empty<int>() : IxriZo.Consultas.ReporteFiltros.Seleccionados(familias)); break;
                case "cajero": IxriZo.Consultas.ReporteFiltros.CargarCajeros(cc); break;
                case "vendedor": IxriZo.Consultas.ReporteFiltros.CargarVendedores(cc); break;
                case "almacen": IxriZo.Consultas.ReporteFiltros.CargarAlmacenes(cc); break;
                case "proveedor": IxriZo.Consultas.ReporteFiltros.CargarProveedores(cc); break;
            }
        }

        /// <summary>Fragmento WHERE desde la paleta (parámetros numerados @pf#). Vacío si no hay.</summary>
        private string ConstruirWherePaleta(List<KeyValuePair<string, object>> pParams)
        {
            if (_palFiltros.Count == 0) return string.Empty;
            var tokens = new List<string>();
            int i = 0;
            foreach (var f in _palFiltros)
            {
                // The column comes from the controles_ui JSON, so it is bracketed and any "]" is
                // doubled, the same way as the fixed filters.
                var colRef = "[" + (f.Columna ?? string.Empty).Replace("]", "]]") + "]";
                if (f.Tipo == "fecha")
                {
                    if (f.Control is DevExpress.XtraEditors.DateEdit d1 && f.Fin is { } d2)
                    {
                        // Palette numbering starts again at zero for each run and does not reach
                        // the @ff names of the fixed filters. Both kinds of parameter go into one
                        // list, so their names must stay apart.
                        var p0 = "@pf" + i++; var p1 = "@pf" + i++;
                        tokens.Add($"({colRef} >= {p0} AND {colRef} < {p1})");
                        pParams.Add(new KeyValuePair<string, object>(p0, d1.DateTime.Date));
                        // The end of the range is exclusive and set to the next midnight. For
                        // example, from 1 March to 3 March gives >= 1 March 00:00 and < 4 March
                        // 00:00, which includes every time on the 3rd.
                        pParams.Add(new KeyValuePair<string, object>(p1, d2.DateTime.Date.AddDays(1)));
                    }
                }
                else if (f.Tipo == "tipo" || f.Tipo == "articulo")
                {
                    if (f.Control is TextEdit te)
                    {
                        var txt = te.Text;
                        if (!string.IsNullOrWhiteSpace(txt))
                        {
                            var p0 = "@pf" + i++;
                            tokens.Add("CONVERT(NVARCHAR(MAX), " + colRef + ") LIKE " + p0);
                            pParams.Add(new KeyValuePair<string, object>(p0, "%" + txt.Trim() + "%"));
                        }
                    }
                }
                else if (f.Control is CheckedComboBoxEdit cc)
                {
                    var ids = IxriZo.Consultas.ReporteFiltros.Seleccionados(cc);
                    if (ids.Count > 0)
                        tokens.Add(colRef + " IN (" + string.Join(",", ids) + ")");
                }
            }
            return tokens.Count == 0 ? string.Empty : string.Join(" AND ", tokens);
        }

        /// <summary>Muestra u oculta botones según las herramientas pedidas como control UI.</summary>
        private void AplicarHerramientasPaleta()
        {
            // Without any tools listed, every button keeps its default visibility. Once one tool
            // is listed, every tool not listed is hidden.
            if (_palHerramientas.Count == 0) return;
            bool TieneHerramienta(string h) => _palHerramientas.Contains(h);
            btnVistaPrevia.Visible = TieneHerramienta("vista_previa");
            btnExportarExcel.Visible = TieneHerramienta("excel");
            btnExportarCsv.Visible = TieneHerramienta("csv");
            btnExportarPdf.Visible = TieneHerramienta("pdf");
            // El panel de botones de vista genérica (Guardar/Restablecer) lo crea ConstruirPanelVista.
            var pv = Controls.OfType<PanelControl>().FirstOrDefault(p => p.Name == "panelVistaGenerica");
            if (pv != null)
            {
                foreach (var b in pv.Controls.OfType<SimpleButton>())
                {
                    if (b.Text == "Guardar Vista") b.Visible = TieneHerramienta("guardar_vista");
                    else if (b.Text == "Restablecer Vista") b.Visible = TieneHerramienta("restaurar_vista");
                }
            }
        }

        /// <summary>Inyecta filtros estándar por columna existente (Fecha, IdTienda,
        /// IdCategoria/Familia/Subfamilia, Tipo) cuando la query es una vista plana
        /// tipo `SELECT * FROM [db].[owner].[Vista]`. Cada filtro se emite como
        /// `(@X IS NULL OR col = @X)`, de modo que un parámetro NULL no filtra.</summary>
        private string InyectarFiltrosEstandar(string query)
        {
            Dictionary<string, Type> cols;
            try { cols = ObtenerEsquemaColumnas(query); }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ConsultasGenericoFrm] esquema vista: " + ex.Message);
                return query;
            }
            // If the schema cannot be read, the view is left unfiltered instead of failing at
            // open.
            if (cols.Count == 0) return query;

            string Col(params string[] cands)
            {
                foreach (var c in cands) if (cols.ContainsKey(c)) return c;
                return null;
            }
            string DateCol()
            {
                var c = Col("Fecha", "FechaVenta", "FechaDocumento", "FechaMovimiento",
                    "Fecha_Documento", "FechaEmision", "FechaHora", "FechaDoc");
                if (c != null) return c;
                // When no column has a known date name, the first DateTime column in the reader's
                // order is used.
                foreach (var kv in cols) if (kv.Value == typeof(DateTime)) return kv.Key;
                return null;
            }

            string colFecha = DateCol(), colTienda = Col("IdTienda", "id_tienda", "IdSucursal"),
                colCat = Col("IdCategoria", "id_categoria"), colFam = Col("IdFamilia", "id_familia"), colSub = Col("IdSubfamilia", "id_subfamilia"),
                colTipoCat = Col("Tipo", "TipoDocumento", "Tipo_Documento", "TipoDoc");

            var clausulas = new List<string>();
            if (colFecha != null)
                clausulas.Add($"([{colFecha}] IS NULL OR [{colFecha}] BETWEEN @FechaInicio AND @FechaFin)");
            // Category, family and subfamily only get filters when the view has a store column,
            // because only then does @IdTienda show the panel that holds their lookups.
            if (colTienda != null)
            {
                clausulas.Add("(@IdTienda IS NULL OR [" + colTienda + "] = @IdTienda)");
                if (colCat != null) clausulas.Add("(@IdCategoria IS NULL OR [" + colCat + "] = @IdCategoria)");
                if (colFam != null) clausulas.Add("(@IdFamilia IS NULL OR [" + colFam + "] = @IdFamilia)");
                if (colSub != null) clausulas.Add("(@IdSubfamilia IS NULL OR [" + colSub + "] = @IdSubfamilia)");
            }
            // @Tipo is compared as text so that a numeric or text type column both match the value
            // from the lookup.
            if (colTipoCat != null)
                clausulas.Add("(@Tipo IS NULL OR CONVERT(NVARCHAR(MAX), [" + colTipoCat + "]) = @Tipo)");
            if (clausulas.Count == 0) return query;

            // The injected parameters make the constructor show the date panel, store panel and
            // Tipo lookup later, because those checks look for the names in this rewritten query.
            return "SELECT * FROM (\n" + query + "\n) AS _std WHERE " + string.Join(" AND ", clausulas);
        }

        /// <summary>SELECT TOP 0 * contra la query original; lee los nombres y
        /// tipos de columna del reader SchemaOnly sin traer datos.</summary>
        private static Dictionary<string, Type> ObtenerEsquemaColumnas(string query)
        {
            var dict = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ObtenerEsquemaColumnas");
            // Wrapping the query with TOP 0 returns column names and types without reading rows.
            // This works because the regex only accepts a bare "SELECT * FROM name", which has no
            // parameters.
            using var cmd = new SqlCommand("SELECT TOP 0 * FROM (\n" + query + "\n) AS _s", cnn);
            using var rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
            for (int i = 0; i < rdr.FieldCount; i++) dict[rdr.GetName(i)] = rdr.GetFieldType(i);
            return dict;
        }

        private void ConstruirPanelVista(bool mostrarConsultar, bool hayFijos)
        {
            var panelVista = new PanelControl { Dock = System.Windows.Forms.DockStyle.Top, Height = 38, Name = "panelVistaGenerica" };
            Controls.Add(panelVista);
            // Index 1 docks this panel just below the top button bar.
            Controls.SetChildIndex(panelVista, 1);

            var btnGuardar = new SimpleButton { Text = "Guardar Vista", Location = new System.Drawing.Point(8, 6), Size = new System.Drawing.Size(120, 26) };
            btnGuardar.Click += (_, __) => ConsultaVistasLayoutHelper.GuardarVista(this, gridView1, _vistaKey);
            panelVista.Controls.Add(btnGuardar);

            var btnRestablecer = new SimpleButton { Text = "Restablecer Vista", Location = new System.Drawing.Point(134, 6), Size = new System.Drawing.Size(130, 26) };
            btnRestablecer.Click += (_, __) => ConsultaVistasLayoutHelper.RestablecerVista(this, gridView1, _vistaKey);
            panelVista.Controls.Add(btnRestablecer);

            if (mostrarConsultar)
            {
                // The button is anchored to the right. Its x is at least 280, so it does not cover
                // Guardar and Restablecer even while the panel is still narrow.
                var btn = new SimpleButton { Text = "Consultar", Size = new System.Drawing.Size(110, 28), Location = new System.Drawing.Point(Math.Max(280, panelVista.Width - 120), 5), Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right };
                btn.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);
                btn.Appearance.ForeColor = System.Drawing.Color.White;
                btn.Appearance.Options.UseBackColor = true;
                btn.Appearance.Options.UseForeColor = true;
                btn.Click += (_, __) => EjecutarConsulta();
                panelVista.Controls.Add(btn);
            }

            // Etiqueta con el resumen de filtros fijos (sólo lectura, tiempo de ejecución).
            if (hayFijos)
            {
                var lbl = new LabelControl
                {
                    Text = "Filtros: " + ResumenFiltrosFijos(),
                    Location = new System.Drawing.Point(272, 12),
                    AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                    Size = new System.Drawing.Size(Math.Max(120, panelVista.Width - 272 - 130), 16),
                    Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
                };
                lbl.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
                lbl.ToolTip = ResumenFiltrosFijos();
                panelVista.Controls.Add(lbl);
            }
        }

        private string ResumenFiltrosFijos() => string.Join(";   ",
            _filtrosFijos.Select(f => f.Operador == "vacio" ? $"{f.Campo} vacío"
                : f.Operador == "entre" ? $"{f.Campo} entre {f.Valor} y {f.Valor2}"
                : $"{f.Campo} {SimboloOperador(f.Operador)} {f.Valor}"));

        /// <summary>Construye el fragmento WHERE de los filtros fijos y suma sus parámetros a la lista.</summary>
        private string ConstruirWhereFiltrosFijos(List<KeyValuePair<string, object>> ffParams)
        {
            if (_filtrosFijos.Count == 0) return string.Empty;
            var tokens = new List<string>();
            int i = 0;
            foreach (var f in _filtrosFijos)
            {
                // Doubling "]" keeps a column name from the JSON inside its brackets. For example,
                // "Total]x" becomes [Total]]x].
                var colRef = "[" + (f.Campo ?? string.Empty).Replace("]", "]]") + "]"; // la columna sale de un JSON: se escapa
                var op = f.Operador ?? "contiene";
                var valor = f.Valor ?? string.Empty;
                // "vacio" takes no parameter. It matches both NULL and the empty string, after
                // converting the value to text so it works on numeric columns too.
                if (op == "vacio") { tokens.Add($"({colRef} IS NULL OR CONVERT(NVARCHAR(MAX), {colRef}) = '')"); continue; }
                // Every operator except "vacio" needs a value. A filter with an empty or blank
                // value is dropped instead of producing "= ''".
                if (string.IsNullOrWhiteSpace(valor)) continue;
                // The counter grows only when a parameter is really emitted, so the names stay in
                // sequence. For example, a "vacio" filter and then an "igual" filter give only
                // @ff0.
                var p0 = "@ff" + i++;
                switch (op)
                {
                    case "empieza":
                        tokens.Add($"CONVERT(NVARCHAR(MAX), {colRef}) LIKE {p0}");
                        ffParams.Add(new KeyValuePair<string, object>(p0, valor + "%")); break;
                    case "igual":
                        tokens.Add($"{colRef} = {p0}");
                        ffParams.Add(new KeyValuePair<string, object>(p0, valor)); break;
                    case "distinto":
                        tokens.Add($"{colRef} <> {p0}");
                        ffParams.Add(new KeyValuePair<string, object>(p0, valor)); break;
                    case "mayor":
                        tokens.Add($"{colRef} > {p0}");
                        ffParams.Add(new KeyValuePair<string, object>(p0, valor)); break;
                    case "menor":
                        tokens.Add($"{colRef} < {p0}");
                        ffParams.Add(new KeyValuePair<string, object>(p0, valor)); break;
                    case "entre":
                        var valor2 = f.Valor2 ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(valor2))
                        {
                            // Sin segundo valor no hay rango: se filtra como "desde".
                            tokens.Add($"{colRef} >= {p0}");
                            ffParams.Add(new KeyValuePair<string, object>(p0, valor));
                            break;
                        }
                        // With a second value, "entre" takes two consecutive names. For example,
                        // if @ff0 is the lower bound, @ff1 is the upper bound, and the next filter
                        // starts at @ff2.
                        var p1 = "@ff" + i++;
                        tokens.Add($"{colRef} BETWEEN {p0} AND {p1}");
                        ffParams.Add(new KeyValuePair<string, object>(p0, valor));
                        ffParams.Add(new KeyValuePair<string, object>(p1, valor2));
                        break;
                    default: // contiene
                        tokens.Add($"CONVERT(NVARCHAR(MAX), {colRef}) LIKE {p0}");
                        ffParams.Add(new KeyValuePair<string, object>(p0, "%" + valor + "%")); break;
                }
            }
            return tokens.Count == 0 ? string.Empty : string.Join(" AND ", tokens);
        }

        internal static string SimboloOperador(string op) => op switch
        {
            "igual" => "=",
            "distinto" => "≠",
            "mayor" => ">",
            "menor" => "<",
            "entre" => "entre",
            "empieza" => "empieza con",
            "vacio" => "vacío",
            _ => "contiene",
        };

        private static string AdaptarQueryParaTienda(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return query;
            // A query that already takes @IdTienda filters itself, so wrapping it would only add a
            // filter on the same value.
            if (query.Contains("@IdTienda", StringComparison.OrdinalIgnoreCase)) return query;
            string col = DetectarColumnaTienda(query);
            if (col == null) return query;
            // Un `ORDER BY` terminal no puede quedar dentro de la subconsulta envolvente: se recorta
            // y se lleva al SELECT externo, después del filtro de tienda.
            string interno = RecortarOrderByTerminal(query, out string ordenExterno);
            // "@IdTienda IS NULL" lets a cleared lookup return every store. The terminal ORDER BY
            // is put back after the WHERE because SQL Server does not allow it inside a derived
            // table without TOP.
            return $"SELECT * FROM ({interno}) AS _vq WHERE (@IdTienda IS NULL OR _vq.[{col}] = @IdTienda){ordenExterno}";
        }

        /// <summary>Si el SQL termina en «ORDER BY …», lo separa del final para colgar afuera el
        /// predicado de la tienda.</summary>
        private static string RecortarOrderByTerminal(string query, out string ordenExterno)
        {
            ordenExterno = string.Empty;
            var mOrder = System.Text.RegularExpressions.Regex.Match(query,
                @"\bORDER\s+BY\s+[^()]*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            // Un ORDER BY dentro de un paréntesis no es el terminal: la expresión exige que no haya
            // paréntesis entre "BY " y el final de la cadena.
            if (!mOrder.Success) return query;
            // Table prefixes such as "v." are removed from the ORDER BY because the outer SELECT
            // only sees the alias _vq. For example, "ORDER BY v.Fecha, t.Nombre" becomes "ORDER BY
            // Fecha, Nombre".
            var campos = System.Text.RegularExpressions.Regex.Replace(mOrder.Value, @"\b\w+\s*\.", string.Empty);
            ordenExterno = " " + campos.Trim();
            return query.Substring(0, mOrder.Index);
        }

        /// <summary>
        /// Pregunta a la fuente de la consulta por la columna de tienda (IdTienda, id_tienda o
        /// IdSucursal), leyendo el esquema con SchemaOnly y con los parámetros en NULL.
        /// </summary>
        private static string DetectarColumnaTienda(string query)
        {
            try
            {
                // El `ORDER BY` terminal no es válido dentro del SELECT envolvente.
                var interno = RecortarOrderByTerminal(query, out _);

                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("DetectarColumnaTienda");
                using var cmd = new SqlCommand("SELECT TOP 0 * FROM (" + interno + ") AS _q", cnn);
                // Each @name found in the SQL is bound to NULL once, so the schema-only read can
                // run without "must declare the scalar variable" errors. A name used twice is
                // added only once.
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(interno, @"@\w+"))
                    if (!cmd.Parameters.Contains(m.Value)) cmd.Parameters.AddWithValue(m.Value, DBNull.Value);
                using var rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                var tabla = rdr.GetSchemaTable();
                if (tabla == null) return null;
                foreach (DataRow row in tabla.Rows)
                {
                    var nombre = row["ColumnName"]?.ToString() ?? string.Empty;
                    // Only the first column with one of these three names counts, and it is
                    // returned with the spelling the source uses.
                    if (nombre.Equals("IdTienda", StringComparison.OrdinalIgnoreCase)
                        || nombre.Equals("id_tienda", StringComparison.OrdinalIgnoreCase)
                        || nombre.Equals("IdSucursal", StringComparison.OrdinalIgnoreCase))
                        return nombre;
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ConsultasGenericoFrm] DetectarColumnaTienda: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Acota el lookup de tienda al alcance del acceso: un usuario ligado a una tienda ve y
        /// consulta solo la suya (fijada y bloqueada); uno de tiendas agrupadas, solo las suyas.
        /// Devuelve true cuando el candado de franquicia ya fijó la tienda, para que la carga no
        /// sobrescriba esa decisión con el preset.
        /// </summary>
        private bool AplicarCandadoTiendaLookup()
        {
            var alcance = IxriZo.Franquicias.FranquiciaReportGuard.AlcanceTiendas();
            // A scope that is not restricted, or has no stores, returns false, so the UI preset is
            // applied as usual.
            if (!alcance.Restringido || alcance.Tiendas.Count == 0) return false;

            try
            {
                // Acota la lista a las tiendas del alcance.
                if (lkpTienda.Properties.DataSource is DataTable cat)
                {
                    var filtrada = cat.Clone();
                    foreach (DataRow row in cat.Rows)
                    {
                        // Rows with no Id cannot be in the scope and are skipped.
                        if (row["Id"] == DBNull.Value) continue;
                        if (alcance.Tiendas.Contains(Convert.ToInt32(row["Id"]))) filtrada.ImportRow(row);
                    }
                    lkpTienda.Properties.DataSource = filtrada;
                }

                // A user tied to a single store gets it fixed and the lookup disabled, so
                // @IdTienda always carries their store.
                if (!alcance.Agrupado)
                {
                    lkpTienda.EditValue = alcance.Tiendas.First();
                    lkpTienda.Enabled = false;
                    lkpTienda.Properties.NullText = "(su tienda)";
                }
                else if (_colTiendaCandado != null)
                {
                    // Agrupado con columna de tienda en la fuente: el grid se filtra por el candado en
                    // el SELECT, así que el lookup queda en (Todas).
                    lkpTienda.EditValue = null;
                    lkpTienda.Properties.NullText = "(Todas mis tiendas)";
                }
                else
                {
                    // Agrupado SIN columna de tienda: se fija la primera del alcance.
                    lkpTienda.EditValue = alcance.Tiendas.First();
                    lkpTienda.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.False;
                    lkpTienda.Properties.NullText = "(elija una de sus tiendas)";
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ConsultasGenericoFrm] candado franquicia: " + ex.Message); }
            // True is returned even if the try block failed, so the preset never overrides a scope
            // that was only partly applied.
            return true;
        }

        // ── Candado de franquicia ─────────────────────────
        // Columna de tienda/sucursal detectada en la fuente; con ella el SELECT se acota a las
        // tiendas del usuario.
        private readonly string _colTiendaCandado;
        // Reporte sin columna de tienda en la fuente y sin @IdTienda: se le deniega al franquiciatario.
        private readonly bool _bloqueadoPorFranquicia;

        private void CrearFiltrosExtra(string query)
        {
            bool usaAlmacen = query.Contains("@IdAlmacen", StringComparison.OrdinalIgnoreCase);
            bool usaTipo = query.Contains("@Tipo", StringComparison.OrdinalIgnoreCase);
            bool usaProveedor = query.Contains("@IdProveedor", StringComparison.OrdinalIgnoreCase);
            if (!usaAlmacen && !usaTipo && !usaProveedor) return;

            panelFiltros.Visible = true;
            // The panel grows to 74 px to fit a second row of controls at y=44 below the store and
            // catalogue row.
            if (panelFiltros.Height < 74) panelFiltros.Height = 74;

            // Almacén
            if (usaAlmacen)
            {
                panelFiltros.Controls.Add(new LabelControl { Text = "Almacén:", Location = new System.Drawing.Point(10, 48) });
                lkpAlmacen = new LookUpEdit { Location = new System.Drawing.Point(60, 44), Size = new System.Drawing.Size(130, 20) };
                lkpAlmacen.Properties.NullText = "(Todos)";
                panelFiltros.Controls.Add(lkpAlmacen);
            }

            // Proveedor
            if (usaProveedor)
            {
                panelFiltros.Controls.Add(new LabelControl { Text = "Proveedor:", Location = new System.Drawing.Point(200, 48) });
                lkpProveedor = new LookUpEdit { Location = new System.Drawing.Point(268, 44), Size = new System.Drawing.Size(132, 20) };
                lkpProveedor.Properties.NullText = "(Todos)";
                panelFiltros.Controls.Add(lkpProveedor);
            }

            // Tipo (texto)
            if (usaTipo)
            {
                panelFiltros.Controls.Add(new LabelControl { Text = "Tipo:", Location = new System.Drawing.Point(410, 48) });
                lkpTipo = new LookUpEdit { Location = new System.Drawing.Point(465, 44), Size = new System.Drawing.Size(130, 20) };
                lkpTipo.Properties.NullText = "(Todos)";
                panelFiltros.Controls.Add(lkpTipo);
            }

            // Botón consultar de filtros extra
            if (!querySQL.Contains("@FechaInicio", StringComparison.OrdinalIgnoreCase))
            {
                var btn = new SimpleButton { Text = "Consultar", Location = new System.Drawing.Point(620, 42), Size = new System.Drawing.Size(100, 26) };
                btn.Click += (_, __) => EjecutarConsulta();
                panelFiltros.Controls.Add(btn);
            }
        }

        private void CargarLookups()
        {
            using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("CargarLookups"))
            {
                // Almacenes filtrados por la tienda elegida.
                FiltrarAlmacenes(cnn);

                // Tipo (desde Articulos)
                if (lkpTipo != null)
                {
                    try
                    {
                        var dtT = new DataTable();
                        new SqlDataAdapter("SELECT DISTINCT LTRIM(RTRIM(Tipo)) AS Id, LTRIM(RTRIM(Tipo)) AS Nombre FROM dbo.Articulos WHERE Tipo IS NOT NULL AND LTRIM(RTRIM(Tipo)) <> '' ORDER BY 1", cnn).Fill(dtT);
                        lkpTipo.Properties.DataSource = dtT;
                        lkpTipo.Properties.DisplayMember = "Nombre";
                        lkpTipo.Properties.ValueMember = "Id";
                        lkpTipo.Properties.NullText = "(Todos)";
                        lkpTipo.EditValue = null;
                    }
                    catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ConsultasGenericoFrm] lkpTipo: " + ex.Message); }
                }

                // Proveedor
                if (lkpProveedor != null)
                {
                    try
                    {
                        var dtP = new DataTable();
                        new SqlDataAdapter("SELECT IdProveedor AS Id, ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(Nombre,''))),''),'Proveedor '+CAST(IdProveedor AS NVARCHAR(10))) AS Nombre FROM dbo.Proveedores WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn).Fill(dtP);
                        lkpProveedor.Properties.DataSource = dtP;
                        lkpProveedor.Properties.DisplayMember = "Nombre";
                        lkpProveedor.Properties.ValueMember = "Id";
                        lkpProveedor.Properties.NullText = "(Todos)";
                        lkpProveedor.EditValue = null;
                    }
                    catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ConsultasGenericoFrm] lkpProveedor: " + ex.Message); }
                }

                // Tiendas/Categorias/Familias/Subfamilias
                try
                {
                    // _schema is set only here, so the family→subfamily cascade does nothing until
                    // the lookups have loaded.
                    _schema = EstadisticasSchemaHelper.Build(cnn);
                    CargarLookup(lkpTienda, $"SELECT t.[{_schema.TiendasIdCol}] AS Id, t.[{_schema.TiendasNombreCol}] AS Nombre FROM [{_schema.TiendasTable}] t ORDER BY 2", cnn);
                    CargarLookup(lkpCategoria, $"SELECT c.[{_schema.CategoriasIdCol}] AS Id, c.[{_schema.CategoriasDescripcionCol}] AS Nombre FROM [{_schema.CategoriasTable}] c ORDER BY 2", cnn);
                    CargarLookup(lkpFamilia, $"SELECT f.[{_schema.FamiliasIdCol}] AS Id, f.[{_schema.FamiliasDescripcionCol}] AS Nombre FROM [{_schema.FamiliasTable}] f ORDER BY 2", cnn);
                    FiltrarSubfamilias(cnn);
                }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ConsultasGenericoFrm] " + ex.Message); }
            }
        }

        /// <summary>
        /// Recarga el lookup de almacenes filtrado por la tienda seleccionada. Si la tabla de
        /// almacenes no tiene columna IdTienda, carga el catálogo completo.
        /// </summary>
        private void FiltrarAlmacenes(SqlConnection cnnParam = null)
        {
            if (lkpAlmacen == null) return;
            try
            {
                // The connection is only owned and disposed here when the caller passed none.
                // Under CargarLookups the caller's open connection is reused.
                using var cnn = cnnParam == null ? IxriZo.Helpers.SqlConnectionFactory.OpenNew("FiltrarAlmacenes") : null;
                var conn = cnnParam ?? cnn;
                int? idTienda = Val(lkpTienda.EditValue);
                bool tieneIdTienda = IxriZo.Consultas.Estadisticas.EstadisticasSchemaHelper.ColumnExists(conn, "Almacenes", "IdTienda");

                // The store id goes straight into the SQL as text. It is a parsed int?, so only a
                // number can appear there.
                string sql = idTienda.HasValue && tieneIdTienda
                    ? $"SELECT IdAlmacen AS Id, Nombre AS Nombre FROM dbo.Almacenes WHERE IdTienda = {idTienda.Value} ORDER BY 2"
                    : "SELECT IdAlmacen AS Id, Nombre AS Nombre FROM dbo.Almacenes ORDER BY 2";

                CargarLookup(lkpAlmacen, sql, conn);
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ConsultasGenericoFrm] FiltrarAlmacenes: " + ex.Message); }
        }

        private static void CargarLookup(LookUpEdit lkp, string sql, SqlConnection cnn)
        {
            var dt = new DataTable();
            new SqlDataAdapter(sql, cnn).Fill(dt);
            lkp.Properties.DataSource = dt;
            lkp.Properties.DisplayMember = "Nombre";
            lkp.Properties.ValueMember = "Id";
            lkp.Properties.NullText = "(Todos)";
            lkp.EditValue = null;
        }

        private void FiltrarSubfamilias(SqlConnection cnnParam = null)
        {
            if (_schema == null) return;
            try
            {
                using var cnn = cnnParam == null ? IxriZo.Helpers.SqlConnectionFactory.OpenNew("FiltrarSubfamilias") : null;
                var conn = cnnParam ?? cnn;
                int? idFam = Val(lkpFamilia.EditValue);
                // The link to family can be named IdFamilia or familia_id depending on the schema.
                // With neither, the full subfamily list is shown even if a family is selected.
                string famCol = IxriZo.Consultas.Estadisticas.EstadisticasSchemaHelper.ColumnExists(conn, _schema.SubfamiliasTable, "IdFamilia") ? "IdFamilia"
                              : IxriZo.Consultas.Estadisticas.EstadisticasSchemaHelper.ColumnExists(conn, _schema.SubfamiliasTable, "familia_id") ? "familia_id" : "";
                string sql = $"SELECT sf.[{_schema.SubfamiliasIdCol}] AS Id, sf.[{_schema.SubfamiliasDescripcionCol}] AS Nombre FROM [{_schema.SubfamiliasTable}] sf";
                if (idFam.HasValue && !string.IsNullOrEmpty(famCol)) sql += $" WHERE sf.[{famCol}] = {idFam.Value} ORDER BY 2";
                else sql += " ORDER BY 2";

                var dt = new DataTable();
                new SqlDataAdapter(sql, conn).Fill(dt);
                lkpSubfamilia.Properties.DataSource = dt;
                lkpSubfamilia.Properties.DisplayMember = "Nombre";
                lkpSubfamilia.Properties.ValueMember = "Id";
                lkpSubfamilia.Properties.NullText = "(Todas)";
                lkpSubfamilia.EditValue = null;
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ConsultasGenericoFrm] " + ex.Message); }
        }

        private void btnConsultar_Click(object sender, EventArgs e) => EjecutarConsulta();

        /// <summary>Vuelve a ejecutar la consulta de la vista.</summary>
        public void RefrescarVista() => EjecutarConsulta();

        /// <summary>
        /// Ejecuta la consulta con los parámetros de los filtros visibles (@FechaInicio/@FechaFin,
        /// @IdTienda y catálogo, @IdAlmacen, @Tipo, @IdProveedor), la paleta y los filtros fijos,
        /// y carga el resultado en el grid.
        /// </summary>
        private void EjecutarConsulta()
        {
            // El franquiciatario no puede ver los registros de todas las franquicias.
            // Reporte sin la columna de tienda en la fuente: se le deniega.
            if (_bloqueadoPorFranquicia)
            {
                XtraMessageBox.Show(this,
                    "Su usuario está acotado a una franquicia y este reporte no distingue de qué tienda es cada renglón, " +
                    "así que no se puede acotar a la suya.\n\n" +
                    "Mostrar el reporte completo enseñaría información de toda la cadena. Pida el dato al administrador, o que a " +
                    "este reporte se le agregue su columna de tienda.",
                    "Reporte no disponible para franquicia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Reporte de caja: se decide antes de tocar la base si puede consultarse.
            var alcanceTienda = _alcanceTienda;
            // Once this check passes, the query is known to have @IdTienda, so the till's store
            // can always be forced into it.
            if (alcanceTienda.HasValue && alcanceTienda.Value.Modo != IxriZo.Core.Restaurante.TiendaRestaurante.Modo.Elige)
            {
                var alc = alcanceTienda.Value;
                // A till that cannot query shows its own reason. A query without @IdTienda cannot
                // be limited to the till's store, so it is refused before any connection opens.
                var motivo = !alc.PuedeConsultar
                    ? alc.Motivo
                    : !querySQL.Contains("@IdTienda", StringComparison.OrdinalIgnoreCase)
                        ? "Este reporte no distingue de qué tienda es cada renglón, así que no se puede acotar " +
                          "a la tienda de esta caja. Solo el administrador lo consulta completo."
                        : null;
                if (motivo != null)
                {
                    XtraMessageBox.Show(this, motivo, "Tienda de esta caja",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            try
            {
                // ── Filtros del usuario aplicados arriba del SELECT (paleta + filtros fijos) ──
                var ffParams = new List<KeyValuePair<string, object>>();
                string wherePaleta = _tienePaleta ? ConstruirWherePaleta(ffParams) : string.Empty;
                string whereFiltros = ConstruirWhereFiltrosFijos(ffParams);
                var whereTokensAhora = new List<string>();
                if (!string.IsNullOrEmpty(wherePaleta)) whereTokensAhora.Add(wherePaleta);
                if (!string.IsNullOrEmpty(whereFiltros)) whereTokensAhora.Add(whereFiltros);
                string whereCombinado = string.Join(" AND ", whereTokensAhora);

                // Envuelve la consulta original en un SELECT * FROM (...) AS _flt WHERE ...
                // Mantiene los filtros previos (@FechaInicio/@FechaFin/@IdTienda/...) intactos adentro.
                string sqlFinal = string.IsNullOrEmpty(whereCombinado)
                    ? querySQL
                    : "SELECT * FROM (\n" + querySQL + "\n) AS _flt WHERE " + whereCombinado;

                // Candado de franquicia: si la fuente trae la columna de tienda, el conjunto se acota
                // en SQL a las tiendas del usuario (enteros del alcance, sin inyección).
                if (_colTiendaCandado != null)
                {
                    var alcCon = IxriZo.Franquicias.FranquiciaReportGuard.AlcanceTiendas();
                    if (alcCon.Restringido && alcCon.Tiendas.Count > 0)
                        sqlFinal = $"SELECT * FROM (\n{sqlFinal}\n) AS _tf WHERE _tf.[{_colTiendaCandado}] IN ({string.Join(",", alcCon.Tiendas)})";
                }

                {
                    using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("EjecutarConsulta");
                    using var cmd = new SqlCommand(sqlFinal, cnn);

                    // The end date covers its whole day up to the last second. For example,
                    // picking 5 March as the end date sends 5 March 23:59:59, so the inner BETWEEN
                    // still catches sales from that evening.
                    if (querySQL.Contains("@FechaInicio")) { cmd.Parameters.AddWithValue("@FechaInicio", dateInicio.DateTime.Date); cmd.Parameters.AddWithValue("@FechaFin", dateFin.DateTime.Date.AddDays(1).AddSeconds(-1)); }
                    // Category, family and subfamily are only sent together with @IdTienda. A
                    // query that uses @IdCategoria without @IdTienda would get no value for it.
                    if (querySQL.Contains("@IdTienda"))
                    {
                        // Punto de venta: si la caja es de este restaurante, la tienda la pone la caja.
                        int? idTienda = Val(lkpTienda.EditValue);
                        // For a till computer the store from TiendaParaConsultar replaces whatever
                        // the lookup shows.
                        if (alcanceTienda.HasValue)
                            idTienda = IxriZo.Core.Restaurante.TiendaRestaurante.TiendaParaConsultar(alcanceTienda.Value, idTienda);
                        int? idCateg = Val(lkpCategoria.EditValue), idFam = Val(lkpFamilia.EditValue), idSub = Val(lkpSubfamilia.EditValue);
                        cmd.Parameters.AddWithValue("@IdTienda", idTienda ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@IdCategoria", idCateg ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@IdFamilia", idFam ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@IdSubfamilia", idSub ?? (object)DBNull.Value);
                    }
                    if (querySQL.Contains("@IdAlmacen", StringComparison.OrdinalIgnoreCase))
                        cmd.Parameters.AddWithValue("@IdAlmacen", Val(lkpAlmacen?.EditValue) ?? (object)DBNull.Value);
                    if (querySQL.Contains("@Tipo", StringComparison.OrdinalIgnoreCase))
                    {
                        var ev = lkpTipo?.EditValue;
                        string tipoVal = ev == null || ev == DBNull.Value ? null : ev.ToString();
                        cmd.Parameters.AddWithValue("@Tipo", string.IsNullOrWhiteSpace(tipoVal) ? (object)DBNull.Value : tipoVal);
                    }
                    if (querySQL.Contains("@IdProveedor", StringComparison.OrdinalIgnoreCase))
                        cmd.Parameters.AddWithValue("@IdProveedor", Val(lkpProveedor?.EditValue) ?? (object)DBNull.Value);
                    // These parameters are added last. Their names (@pf#, @ff#) never clash with
                    // the fixed names set above.
                    foreach (var kv in ffParams) cmd.Parameters.AddWithValue(kv.Key, kv.Value);

                    var da = new SqlDataAdapter(cmd);
                    var dt = new DataTable(); da.Fill(dt);
                    // The data is adjusted before binding so the grid and exports show the
                    // canonical values.
                    TipoClienteReporte.Canonizar(dt);
                    gridControl1.DataSource = dt;
                    GridViewHelper.AplicarPresentacionColumnas(gridView1);
                    GridViewHelper.AplicarTodasMejoras(gridView1);
                    gridView1.OptionsView.ColumnAutoWidth = false;
                    // A saved layout for this vistaKey takes priority over automatic column
                    // widths.
                    if (!ConsultaVistasLayoutHelper.AplicarVistaGuardada(this, gridView1, _vistaKey)) gridView1.BestFitColumns();
                }
            }
            catch (Exception ex) { XtraMessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        private void btnVistaPrevia_Click(object sender, EventArgs e)
        {
            if (gridView1.RowCount <= 0)
            {
                XtraMessageBox.Show("No hay datos para previsualizar.", "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            PdfExportHelper.MostrarVistaPrevia(gridControl1, this.Text);
        }

        private void btnExportarExcel_Click(object sender, EventArgs e)
        {
            ExportarGrid(
                filtro: "Excel (*.xlsx)|*.xlsx",
                extensionPorDefecto: ".xlsx",
                exportAction: ruta => PdfExportHelper.ExportarXlsx(gridControl1, ruta, this.Text),
                tipoArchivo: "Archivo de Excel"
            );
        }

        private void btnExportarCsv_Click(object sender, EventArgs e)
        {
            ExportarGrid(
                filtro: "CSV (*.csv)|*.csv",
                extensionPorDefecto: ".csv",
                exportAction: ruta => PdfExportHelper.ExportarCsv(gridControl1, ruta),
                tipoArchivo: "Archivo CSV"
            );
        }

        private void btnExportarPdf_Click(object sender, EventArgs e)
        {
            ExportarGrid(
                filtro: "PDF (*.pdf)|*.pdf",
                extensionPorDefecto: ".pdf",
                exportAction: ruta => PdfExportHelper.ExportarPdf(gridControl1, ruta, this.Text),
                tipoArchivo: "Archivo PDF"
            );
        }

        private void ExportarGrid(string filtro, string extensionPorDefecto, Action<string> exportAction, string tipoArchivo)
        {
            try
            {
                if (gridView1.RowCount <= 0)
                {
                    XtraMessageBox.Show("No hay datos para exportar.", "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The file name uses the form title and the local time, for example
                // "Ventas_20240105_143000.xlsx". It is just a suggestion passed to
                // ResolverRutaExport.
                string nombreArchivo = $"{this.Text}_{IxriZo.Configuracion.HorarioSistema.Ahora():yyyyMMdd_HHmmss}{extensionPorDefecto}";
                var ruta = PdfExportHelper.ResolverRutaExport(filtro, nombreArchivo);
                // A null path means the user cancelled, so nothing is exported and no message is
                // shown.
                if (ruta == null) return;
                exportAction(ruta);
                XtraMessageBox.Show($"{tipoArchivo} generado correctamente.\n{ruta}", "Exportación completada", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al exportar: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Any value that is null, DBNull or not an integer becomes null, so a cleared lookup or a
        /// text id like "A1" sends NULL and the query skips that filter. "12" gives 12 and "12.5"
        /// gives null.
        /// </summary>
        private static int? Val(object v) => (v == null || v == DBNull.Value) ? (int?)null : (int.TryParse(v.ToString(), out int n) ? n : (int?)null);
    }
}
