/*
 * Builds, opens and searches the system configuration form. The constructor lays out the screen in
 * a fixed order: per-computer controls, lazily built tabs, pages moved in from ConfiguracionFrm,
 * and extra module sections. All pages are then regrouped into titled sections. On Load,
 * CargarAlAbrir builds the visible page, loads tabs and legacy modules, runs the deferred loaders
 * and takes fingerprints last. A search (Enter or F3) builds every tab, gathers matches from
 * section titles, page texts and the cached indexes of embedded tabs, then steps through them with
 * a shared position that IrA uses to select the page and focus the control or row.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using IxriZo.Core.Compras;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Dispositivos;
using IxriZo.Core.Impresion;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Text index per embedded tab, filled once by IndiceDe and reused by every later search;
        /// no shown code removes entries.
        /// </summary>
        private readonly Dictionary<PestanaIncrustada, List<EntradaIndice>> _indiceIncrustadas = new();
        /// <summary>
        /// Matches of the last gathered search; the list is replaced only when BuscarOpcion gathers
        /// again.
        /// </summary>
        private List<Coincidencia> _coincidencias = new();
        /// <summary>
        /// Position in _coincidencias of the match on screen; it is reset to -1 on every new
        /// gathering and then advanced by BusquedaOpciones.Siguiente.
        /// </summary>
        private int _coincidenciaActual = -1;
        /// <summary>
        /// Serial device controls keyed by name, ignoring case.
        /// </summary>
        private readonly Dictionary<string, SerialDeviceControls> _serialDevices = new(StringComparer.OrdinalIgnoreCase);

        // ── Compras: método y utilidades ─────────────────────────
        private BaseMargen _metodoUtilidadVisto = BaseMargen.SobreVenta;
        private string _pisoUtilidadTextoCargado = string.Empty;
        private readonly Dictionary<BloquePropuesta, BaseEdit> _edPropuesta = new();

        /// <summary>
        /// Actions that CargarAlAbrir runs after the tabs are loaded; each one runs in its own try,
        /// so one failure does not skip the rest.
        /// </summary>
        private readonly List<Action> _cargadoresDiferidos = new();
        private decimal _puntosCanjeCargado = 100m;
        private CheckEdit[] _chkMermasNormales = Array.Empty<CheckEdit>();
        private bool[] _mermasNormalesCargadas = Array.Empty<bool>();
        private string _direccionPrecargadaDeRespaldo = string.Empty;
        private string _zonaAlCargar = string.Empty;
        private readonly Dictionary<string, ComboBoxEdit> _cmbFormatoDocumento = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, SpinEdit> _spnPuntosDocumento = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CheckEdit> _chkPreguntaAlImprimir = new(StringComparer.OrdinalIgnoreCase);
        private CheckEdit[] _chkNetpayMsi = Array.Empty<CheckEdit>();
        private SpinEdit[] _spnNetpayMsiMin = Array.Empty<SpinEdit>();
        /// <summary>
        /// Created with the form but placed in flpAplicarA only at the end of ConfigurarUi; the
        /// legacy form reads its current value through AlcanceDeModulos.
        /// </summary>
        private readonly RadioGroup _rgAplicarA = AlcanceConfigUi.CrearSelector();

        private readonly Dictionary<string, string> _movidaCargada = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _secretoCargadoEnClaro = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pages moved over from ConfiguracionFrm, in the order they were taken.
        /// </summary>
        private readonly List<XtraTabPage> _paginasLegacy = new();

        /// <summary>Memoria indexada por la <em>referencia</em>: cada control es una llave distinta,
        /// sin depender del <c>Equals</c> de ningún control.</summary>
        private readonly Dictionary<object, string> _huellaCargada = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Like _huellaCargada, this set compares controls by reference, not by Equals.
        /// </summary>
        private readonly HashSet<Control> _raicesHuella = new(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// These four members are internal delegates so the box picker, the unsaved-changes prompt,
        /// the restart notice and the restart itself can be swapped; the defaults call
        /// FrmElegirCaja, XtraMessageBox and ReinicioApp.
        /// </summary>
        internal Func<IWin32Window, bool> ElegirCajaSesion
            = owner => FrmElegirCaja.Elegir(owner, ModoEleccionCaja.Sesion);

        /// <summary>
        /// For YesNoCancel, Button3 is Cancel, so pressing Enter on this prompt cancels rather than
        /// answering yes or no.
        /// </summary>
        internal Func<IWin32Window, string, DialogResult> PreguntarCambiosSinGuardar
            = (owner, texto) => XtraMessageBox.Show(owner, texto, "Caja de esta computadora",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3);

        internal Action<IWin32Window, string> AvisarReinicio
            = (owner, texto) => XtraMessageBox.Show(owner, texto, "Caja de esta computadora",
                MessageBoxButtons.OK, MessageBoxIcon.Information);

        internal Action Reiniciar = () => ReinicioApp.Reiniciar();

        private readonly List<Control> _fueraDeLaHuella = new();

        /// <summary>Página → su pestaña incrustada.</summary>
        private readonly Dictionary<XtraTabPage, PestanaIncrustada> _incrustadaDePagina = new();
        /// <summary>
        /// A list of pairs rather than a dictionary, so the editors keep their insertion order.
        /// </summary>
        private readonly List<(OpcionRestaurante Clave, BaseEdit Edit)> _opcionesRest = new();
        /// <summary>
        /// Lazy tabs by key; _pestanaDePagina below is the reverse lookup from a page to its key.
        /// </summary>
        private readonly Dictionary<Pestana, PestanaPerezosa> _perezosas = new();
        private readonly Dictionary<XtraTabPage, Pestana> _pestanaDePagina = new();

        /// <summary>
        /// Created on first use and kept in the backing field; the next property works the same
        /// way.
        /// </summary>
        private ConfigService _configService => _configServiceLazy ??= new ConfigService();

        private SystemConfigService _systemConfigService => _systemConfigServiceLazy ??= new SystemConfigService();

        public FrmConfigurarSistema()
        {
            // Designer controls must exist first, because ConfigurarUi adds to _tabControl and
            // flpAplicarA.
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Order matters: ReorganizarEnSecciones only regroups pages already in _tabControl, so
        /// every page and module section must be added before it; otherwise it would stay outside
        /// the sections.
        /// </summary>
        private void ConfigurarUi()
        {
            CrearControlesCajaDeEstaComputadora();
            CrearPestanas();
            AgregarPestanasConfiguracionLegacy();
            AgregarSeccionIaAModulos();
            AgregarSeccionEmidaAModulos();
            AgregarSeccionBanxicoAModulos();
            AgregarSeccionPortalWebAModulos();
            AgregarSeccionActualizacionesAModulos();
            AgregarSeccionSecretosAModulos();
            ReacomodarModulosPorRenglones();
            RegistrarPestanasIncrustadas();
            ReorganizarEnSecciones();
            EngancharConstruccionAlAbrir();
            AjustarPestanasAlAncho();

            // The scope selector is added last, after all the tab work.
            _rgAplicarA.Size = new Size(360, 30);
            _rgAplicarA.Margin = new Padding(3);
            flpAplicarA.Controls.Add(_rgAplicarA);
        }

        public void AbrirEnLaHora()
        {
            // Selects the Generales page at once; focusing waits for Shown, and is skipped if the
            // check box is null or disposed.
            Seleccionar(_perezosas[Pestana.Generales].Pagina);
            Shown += (_, _) =>
            {
                CheckEdit? chk = _chkAzureServidor;
                if (chk != null && !chk.IsDisposed)
                    TextosDePantalla.Enfocar(chk);
            };
        }

        private void _txtBuscarOpcion_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter triggers a search; Handled and SuppressKeyPress keep the key from
            // reaching the editor.
            if (e.KeyCode != Keys.Enter)
                return;

            e.Handled = true;
            e.SuppressKeyPress = true;
            BuscarOpcion(_txtBuscarOpcion.Text);
        }

        private void _btnGuardar_Click(object sender, EventArgs e)
        {
            GuardarConfiguracion();
        }

        private void _btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnExportar_Click(object sender, EventArgs e)
        {
            ExportarConfiguracion();
        }

        private void btnImportar_Click(object sender, EventArgs e)
        {
            ImportarConfiguracion();
        }

        private void btnCopiarCajas_Click(object sender, EventArgs e)
        {
            CopiarConfiguracionACajas();
        }

        private void FrmConfigurarSistema_Load(object sender, EventArgs e)
        {
            CargarAlAbrir();
        }

        /// <summary>
        /// Construye la página visible, carga las pestañas ya construidas y los módulos legacy,
        /// pinta la leyenda de «Aplicar a», corre los cargadores diferidos y toma las huellas.
        /// </summary>
        internal void CargarAlAbrir()
        {
            // The visible page is built before loading, and _cargado is set after built tabs load
            // but before the legacy modules load.
            ConstruirPaginaVisible();
            CargarPestanasConstruidas(true);
            _cargado = true;
            CargarModulosLegacy();
            CargarLegacyScope();

            // La leyenda se pinta DESPUÉS de cargar la página.
            try
            {
                // A failure building the legend is only logged at debug level and does not stop
                // the load.
                _lblAplicarA.Text = AlcanceConfigUi.TextoDeEstaComputadora();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[" + nameof(FrmConfigurarSistema) + "] aplicar a: " + ex.Message);
            }

            // Lo diferido se carga DESPUÉS de cargar las pestañas.
            foreach (Action refrescar in _cargadoresDiferidos)
            {
                try { refrescar(); }
                catch (Exception ex) { AppLogger.Debug("[FrmConfigurarSistema] cargador diferido: " + ex.Message); }
            }
            // Fingerprints are taken last, so they hold the values just loaded, including those
            // written by the deferred loaders.
            TomarHuellas();
        }

        private void BuscarOpcion(string termino)
        {
            // Null becomes empty and blanks are trimmed; terms that BusquedaOpciones rejects only
            // clear the result label.
            termino = (termino ?? string.Empty).Trim();
            if (!BusquedaOpciones.HayQueBuscar(termino))
            {
                MostrarResultadoBusqueda(string.Empty);
                return;
            }

            // Gathering runs again when the term differs from the last one or the last gathering
            // found nothing. Repeating the same term with matches only advances the position.
            // Example: Enter on "iva" gathers, moves -1 to the first match, and a second Enter
            // moves on to the next.
            if (!BusquedaOpciones.MismaBusqueda(_ultimaBusqueda, termino) || _coincidencias.Count == 0)
            {
                Cursor anterior = Cursor.Current;
                // The wait cursor is restored in finally, even if building or gathering throws.
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    // Every tab is built first, because lazy pages have no controls to read until
                    // they are built.
                    ConstruirTodasLasPestanas();
                    _coincidencias = ReunirCoincidencias(termino);
                }
                finally
                {
                    Cursor.Current = anterior;
                }
                _ultimaBusqueda = termino;
                _coincidenciaActual = -1;
            }

            if (_coincidencias.Count == 0)
            {
                MostrarResultadoBusqueda(string.Empty);
                XtraMessageBox.Show(this,
                    "No se encontró ninguna opción que diga \"" + termino + "\".",
                    "Buscar opción",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The advanced position is shown as a notice and then used to navigate.
            _coincidenciaActual = BusquedaOpciones.Siguiente(_coincidenciaActual, _coincidencias.Count);
            MostrarResultadoBusqueda(BusquedaOpciones.Aviso(_coincidenciaActual, _coincidencias.Count));
            IrA(_coincidencias[_coincidenciaActual]);
        }

        private void MostrarResultadoBusqueda(string texto)
        {
            _lblBuscarResultado.Text = texto;
            _lblBuscarResultado.Visible = texto.Length > 0;
        }

        private void _txtBuscarOpcion_EditValueChanged(object sender, EventArgs e)
        {
            // Editing the box away from the last term hides the stale count; the old list stays,
            // and the different term forces a new gathering on the next search.
            if (!BusquedaOpciones.MismaBusqueda(_ultimaBusqueda, _txtBuscarOpcion.Text))
                MostrarResultadoBusqueda(string.Empty);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F3 repeats the search only when the box holds a searchable term and then consumes
            // the key; any other key goes to the base handling.
            if (keyData == Keys.F3 && BusquedaOpciones.HayQueBuscar(_txtBuscarOpcion.Text))
            {
                BuscarOpcion(_txtBuscarOpcion.Text);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Walks each section, then each page of its inner tab controls. Embedded pages are matched
        /// through their cached index, not their live controls; plain pages are matched by the
        /// texts read from them.
        /// </summary>
        private List<Coincidencia> ReunirCoincidencias(string termino)
        {
            var encontradas = new List<Coincidencia>();

            foreach (XtraTabPage seccion in _tabControl.TabPages)
            {
                // La sección cuenta por su título sólo si ninguna de sus pestañas coincide ya.
                if (BusquedaOpciones.Coincide(seccion.Text, termino))
                {
                    // A section title counts only if no child tab title matches too. For example,
                    // with term "caja", a section "Caja" whose child tab "Caja" also matches adds
                    // no section entry.
                    bool algunaHijaCoincide = seccion.Controls.OfType<XtraTabControl>()
                        .SelectMany(t => t.TabPages.Cast<XtraTabPage>())
                        .Any(p => BusquedaOpciones.Coincide(p.Text, termino));
                    if (!algunaHijaCoincide)
                        encontradas.Add(new Coincidencia { Destino = seccion });
                }

                foreach (XtraTabControl interno in seccion.Controls.OfType<XtraTabControl>())
                {
                    foreach (XtraTabPage pagina in interno.TabPages)
                    {
                        if (_incrustadaDePagina.TryGetValue(pagina, out PestanaIncrustada? incrustada))
                        {
                            CoincidenciasIncrustada(incrustada, termino, encontradas);
                            continue;
                        }

                        // Reset per page, so a control with several matching texts on the same
                        // page yields one match.
                        var vistos = new HashSet<Control>();
                        foreach (TextosDePantalla.Texto texto in TextosDePantalla.Leer(pagina))
                        {
                            if (BusquedaOpciones.Coincide(texto.Valor, termino) && vistos.Add(texto.Destino))
                                encontradas.Add(new Coincidencia { Destino = texto.Destino });
                        }
                    }
                }
            }

            return encontradas;
        }

        /// <summary>
        /// A title match adds an entry holding only the tab, and IrA then just selects its page.
        /// Row entries are always added; control entries are de-duplicated by control number, so a
        /// label and another text of control 3 both matching give one entry.
        /// </summary>
        private void CoincidenciasIncrustada(PestanaIncrustada inc, string termino, List<Coincidencia> lista)
        {
            if (BusquedaOpciones.Coincide(inc.Titulo, termino))
                lista.Add(new Coincidencia { Incrustada = inc });

            var controlesVistos = new HashSet<int>();
            foreach (EntradaIndice entrada in IndiceDe(inc))
            {
                if (!BusquedaOpciones.Coincide(entrada.Texto, termino))
                    continue;

                if (entrada.Renglon != null || controlesVistos.Add(entrada.Control))
                {
                    lista.Add(new Coincidencia
                    {
                        Incrustada = inc,
                        Texto = entrada.Texto,
                        Ocurrencia = entrada.Ocurrencia,
                        Renglon = entrada.Renglon,
                    });
                }
            }
        }

        /// <summary>
        /// Índice de textos de una pestaña incrustada. Se arma una sola vez creando una copia
        /// temporal de su ventana y se guarda para las búsquedas siguientes.
        /// </summary>
        private List<EntradaIndice> IndiceDe(PestanaIncrustada inc)
        {
            // Cached lists return at once, including an empty list left by a failed build, so a
            // failing window is not recreated on each search.
            if (_indiceIncrustadas.TryGetValue(inc, out List<EntradaIndice>? existente))
                return existente;

            var indice = new List<EntradaIndice>();
            try
            {
                using XtraForm ventana = inc.Crear();
                var ocurrencias = new Dictionary<string, int>(StringComparer.Ordinal);
                var numeroDeControl = new Dictionary<Control, int>();

                foreach (TextosDePantalla.Texto texto in TextosDePantalla.Leer(ventana))
                {
                    // Counts earlier identical texts: the first "Nombre" gets 0 and the second 1.
                    // IrA passes that number to TextosDePantalla.Buscar to reach the same text in
                    // the live window.
                    ocurrencias.TryGetValue(texto.Valor, out int ocurrencia);
                    ocurrencias[texto.Valor] = ocurrencia + 1;

                    if (!numeroDeControl.TryGetValue(texto.Destino, out int numero))
                    {
                        // Control numbers are handed out from 0 in first-seen order and only serve
                        // to de-duplicate in CoincidenciasIncrustada.
                        numero = numeroDeControl.Count;
                        numeroDeControl[texto.Destino] = numero;
                    }

                    indice.Add(new EntradaIndice(texto.Valor, ocurrencia, numero, null));
                }

                // Rows get occurrence 0, control -1 and a non-null Renglon, which exempts them
                // from control de-duplication.
                if (ventana is IConfigBuscableEnRenglones buscable)
                {
                    foreach (string renglon in buscable.RenglonesBuscables())
                        indice.Add(new EntradaIndice(renglon, 0, -1, renglon));
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FrmConfigurarSistema] buscar en «" + inc.Titulo + "»: " + ex.Message);
            }

            // Stored even after an exception, keeping whatever entries were read before it.
            _indiceIncrustadas[inc] = indice;
            return indice;
        }

        private void IrA(Coincidencia coincidencia)
        {
            PestanaIncrustada? inc = coincidencia.Incrustada;
            // Without an embedded tab, focuses the target control or section page, if any.
            if (inc == null)
            {
                if (coincidencia.Destino != null)
                    TextosDePantalla.Enfocar(coincidencia.Destino);
                return;
            }

            Seleccionar(inc.Pagina);
            // A page with no controls has not opened its embedded window yet, so it is opened
            // before looking for the target.
            if (inc.Pagina.Controls.Count == 0)
                AbrirSiEsIncrustada(inc.Pagina);

            XtraForm? ventana = inc.Ventana;
            // The live window may still be missing after opening; then only the page stays
            // selected.
            if (ventana == null || ventana.IsDisposed)
                return;

            if (coincidencia.Renglon != null)
            {
                (ventana as IConfigBuscableEnRenglones)?.EnfocarRenglon(coincidencia.Renglon);
                return;
            }

            // A title-only match has no Texto, so it ends with the page selected.
            if (coincidencia.Texto != null)
            {
                Control? destino = TextosDePantalla.Buscar(ventana, coincidencia.Texto, coincidencia.Ocurrencia);
                if (destino != null)
                    TextosDePantalla.Enfocar(destino);
            }
        }

        /// <summary>
        /// Pasa a esta ventana las pestañas de <see cref="ConfiguracionFrm"/> cuyo nombre no está
        /// en <c>PestanasLegacyQueNoPersisten</c>.
        /// </summary>
        private void AgregarPestanasConfiguracionLegacy()
        {
            // Scope is read from the selector each time the legacy form asks, not copied now.
            _legacyConfiguracionFrm = new ConfiguracionFrm();
            _legacyConfiguracionFrm.AlcanceDeModulos = () => AlcanceConfigUi.Leer(_rgAplicarA);

            // The legacy tab control is a non-public field read by reflection; if it is absent or
            // not an XtraTabControl, no pages are moved.
            var tabLegacy = typeof(ConfiguracionFrm)
                .GetField("tabControl", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(_legacyConfiguracionFrm) as XtraTabControl;
            if (tabLegacy == null)
                return;

            // ToArray takes a snapshot, because pages are removed from the collection inside the
            // loop.
            foreach (XtraTabPage pagina in tabLegacy.TabPages.Cast<XtraTabPage>().ToArray())
            {
                if (PestanasLegacyQueNoPersisten.Contains(pagina.Name, StringComparer.OrdinalIgnoreCase))
                    continue;

                tabLegacy.TabPages.Remove(pagina);
                _tabControl.TabPages.Add(pagina);
                _paginasLegacy.Add(pagina);
            }
        }

        /// <summary>
        /// Agrupa las pestañas sueltas en las secciones de <c>MapaSecciones</c>; lo que no cae en
        /// ninguna queda al final en «Otros».
        /// </summary>
        private void ReorganizarEnSecciones()
        {
            // Every page is taken out and then re-added under sections, in the order of
            // MapaSecciones and of the titles within each section, not in their original order.
            List<XtraTabPage> todas = _tabControl.TabPages.Cast<XtraTabPage>().ToList();
            foreach (XtraTabPage pagina in todas)
                _tabControl.TabPages.Remove(pagina);

            var pendientes = new List<XtraTabPage>(todas);
            foreach ((string seccion, string[] titulos) in MapaSecciones)
            {
                var hijas = new List<XtraTabPage>();
                foreach (string titulo in titulos)
                {
                    // Titles are compared trimmed and ignoring case. The first match is taken and
                    // removed from pendientes, so each page lands in one section at most.
                    XtraTabPage? pagina = pendientes.FirstOrDefault(
                        p => string.Equals(p.Text?.Trim(), titulo, StringComparison.OrdinalIgnoreCase));
                    if (pagina == null)
                        continue;

                    hijas.Add(pagina);
                    pendientes.Remove(pagina);
                }

                // Sections none of whose titles was found are left out.
                if (hijas.Count != 0)
                    _tabControl.TabPages.Add(CrearSeccion(seccion, hijas));
            }

            // Leftover pages keep their original relative order under «Otros».
            if (pendientes.Count > 0)
                _tabControl.TabPages.Add(CrearSeccion("Otros", pendientes));
        }

        private static XtraTabPage CrearSeccion(string titulo, List<XtraTabPage> hijas)
        {
            // Each section is a page holding one filling, multi-line inner tab control with the
            // child pages.
            var pagina = new XtraTabPage { Text = titulo, Name = "seccion_" + titulo };
            var pestanas = new XtraTabControl { Dock = DockStyle.Fill, MultiLine = DefaultBoolean.True };
            foreach (XtraTabPage hija in hijas)
                pestanas.TabPages.Add(hija);

            pagina.Controls.Add(pestanas);
            return pagina;
        }

        private void CrearPestanas()
        {
            // The titles given here are the texts that ReorganizarEnSecciones matches against
            // MapaSecciones; renaming one moves its tab to «Otros» unless the map changes too.
            Registrar(Pestana.PuntoVenta, "Punto de venta", CrearTabPuntoVenta);
            Registrar(Pestana.Generales, "Generales", CrearTabGenerales);
            Registrar(Pestana.PoliticasClientes, "Políticas de clientes", CrearTabPoliticasClientes);
            Registrar(Pestana.Puntos, "Puntos", CrearTabPuntos);
            Registrar(Pestana.Movimientos, "Movimientos", CrearTabMovimientos);
            Registrar(Pestana.DocumentosPrecios, "Documentos y precios", CrearTabDocumentosPrecios);
            Registrar(Pestana.TicketsYFormatos, "Tickets y formatos", CrearTabTicketsYFormatos);
            Registrar(Pestana.FormatosImpresion, "Formatos de impresión", CrearTabFormatosImpresion);
            Registrar(Pestana.OpcionesDocumento, "Opciones por documento", CrearTabOpcionesDocumento);
            Registrar(Pestana.CodigosConPeso, "Cód. con cantidad", CrearTabCodigosConPeso);
            Registrar(Pestana.Rollos, "Rollos / Telas", CrearTabRollos);
            Registrar(Pestana.Catalogos, "Catálogos", CrearTabCatalogos);
            Registrar(Pestana.Restaurante, "Restaurante", CrearTabRestaurante);
            Registrar(Pestana.Caja, "Caja", CrearTabCaja);
            Registrar(Pestana.Compras, "Compras", CrearTabCompras);
            Registrar(Pestana.Terminales, "Integración de terminales", CrearTabTerminales);
            Registrar(Pestana.PlataformasReparto, "Plataformas de reparto", CrearTabPlataformasReparto);
            Registrar(Pestana.Hibrido, "Modo Híbrido", CrearTabHibrido);
            Registrar(Pestana.Dispositivos, "Dispositivos", CrearTabDispositivos);
            Registrar(Pestana.Lavanderia, "Lavandería", CrearTabLavanderia);
        }

        private static string NumeroInvariante(string? texto)
        {
            // Empty or blank input returns empty, as does text that parses in neither culture.
            string recortado = (texto ?? string.Empty).Trim();
            if (recortado.Length == 0)
                return string.Empty;

            // The current culture is tried first, then the invariant one. In a culture with comma
            // decimals, "12,50" parses to 12.50 and returns "12.50", keeping the decimal's
            // trailing zero.
            if (decimal.TryParse(recortado, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal valor) ||
                decimal.TryParse(recortado, NumberStyles.Number, CultureInfo.InvariantCulture, out valor))
                return valor.ToString(CultureInfo.InvariantCulture);

            return string.Empty;
        }

        /// <summary>Si el texto NO se puede leer como secuencia de escape, lo avisa: esa secuencia
        /// no se mandará a la impresora. <paramref name="cual"/> dice de qué secuencia se trata.</summary>
        private static void AvisarSecuenciaInvalida(string texto, string cual)
        {
            // Valid sequences return silently; an invalid one only triggers a warning that
            // includes the reason, and nothing here stops the caller.
            SecuenciaLeida leida = SecuenciaEscape.Leer(texto);
            if (!leida.Invalida)
                return;

            XtraMessageBox.Show(
                "La secuencia de escape " + cual + " no se puede leer y NO se mandará a la impresora:"
                    + Environment.NewLine + Environment.NewLine + leida.Motivo,
                "Secuencia de escape",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }
}
