/*
 * Creates or edits one menu row that publishes a database view, reading and saving it through a
 * PublicacionVistaService. Load checks the permission, reads the row when an id was given, fills
 * the lookup tables and then calls Evaluar. After that, every edit handler ends in Evaluar, which
 * recomputes the warnings, the preview path and whether Guardar is enabled. The shared flags
 * _listo and _cargando make handlers return early while controls are filled from code. Saving asks
 * for confirmations, stores a FichaVista, refreshes open accordion menus and rereads the row to
 * report its path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Security;
using IxriZo.Core.Vistas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;
using Padding = System.Windows.Forms.Padding;

namespace IxriZo.Consultas
{
    /// <summary>
    /// "Publicar una vista en el menú": pone en el menú una vista de la base, con sus renglones de siempre
    /// (nombre, grupo, cajón, icono), quién la ve, y los filtros que la consulta genérica ofrecerá para ella.
    /// </summary>
    internal sealed class FrmPublicarVista : XtraForm
    {
        /// <summary>
        /// Title shown while creating; CargarRenglon replaces it with the row's name once an
        /// existing row is loaded.
        /// </summary>
        private const string TituloAlta = "Publicar una vista en el menú";
        private const string Origen = "FrmPublicarVista";
        private const string SinIcono = "Sin icono";
        private const string Pendiente = "…";

        private readonly string _vistaPreelegida;
        /// <summary>
        /// Null while creating a new row; CargarRenglon sets it, including when the user chooses to
        /// open an already published or switched-off row, which turns the form into an edit of that
        /// row.
        /// </summary>
        private int? _id;
        /// <summary>
        /// The row as last read from the service; ArmarFicha and ControlesParaGuardar fall back to
        /// its values when the base cannot store a field or the filters were left untouched.
        /// </summary>
        private FichaVista _ficha;
        private PublicacionVistaService _svc;
        private EstadoMenu _menu;
        /// <summary>
        /// First blocking reason: Bloquear keeps only the first one given, and Evaluar checks it
        /// before every other requirement, so Guardar stays disabled for the life of the form.
        /// </summary>
        private string _bloqueo;
        /// <summary>
        /// Built once in CargarListas from the capabilities the menu table reports; null when the
        /// base stores every optional field.
        /// </summary>
        private string _avisoColumnasMenu;
        private string _avisoVista;
        /// <summary>
        /// Last name proposed automatically for the chosen view; lets a later view change replace
        /// the name only if the user has not typed their own.
        /// </summary>
        private string _nombrePropuesto;
        /// <summary>
        /// Raw fixed-filter text as edited in the helper dialog; null means none.
        /// </summary>
        private string _filtrosFijos;
        /// <summary>
        /// Cancellation source of the sample being read; replaced on each request and set to null
        /// when cancelled.
        /// </summary>
        private CancellationTokenSource _ctsMuestra;
        /// <summary>
        /// False until Load has finished; handlers that call Evaluar return early before then.
        /// </summary>
        private bool _listo;
        /// <summary>
        /// True while controls are filled from code; methods that set it save and restore the
        /// previous value so nested fills keep the outer state.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Whether the user changed filters or tools since the row was loaded; when false on an
        /// edit, the row's saved controls are kept as they were.
        /// </summary>
        private bool _controlesTocados;
        /// <summary>
        /// Guards AjustarAltos against re-entry from the SizeChanged events its own resizing
        /// raises.
        /// </summary>
        private bool _ajustando;

        private IContainer components;
        internal XtraScrollableControl scrContenido;
        internal TableLayoutPanel tlpRaiz;
        internal GroupControl grpVista;
        internal TableLayoutPanel tlpVista;
        internal LabelControl lblVista;
        internal SearchLookUpEdit slkVista;
        internal GridView slkVistaVista;
        internal GridColumn colVistaNombre;
        internal GridColumn colVistaMenu;
        internal SimpleButton btnMuestra;
        internal LabelControl lblColumnasRotulo;
        internal LabelControl lblColumnas;
        internal LabelControl lblMuestra;
        internal GridControl grdMuestra;
        internal GridView grvMuestra;
        internal LabelControl lblAvisoVista;
        internal GroupControl grpDonde;
        internal TableLayoutPanel tlpDonde;
        internal LabelControl lblNombre;
        internal TextEdit txtNombre;
        internal LabelControl lblGrupo;
        internal LookUpEdit lkpGrupo;
        internal LabelControl lblCajon;
        internal ComboBoxEdit cboCajon;
        internal LabelControl lblIcono;
        internal ImageListBoxControl lstIcono;
        internal LabelControl lblSeVeraAsi;
        internal LabelControl lblRutaModulo;
        internal LabelControl lblAvisoDonde;
        internal GroupControl grpQuien;
        internal TableLayoutPanel tlpQuien;
        internal LabelControl lblQuienGrupo;
        internal CheckEdit chkPermiso;
        internal SearchLookUpEdit slkPermiso;
        internal GridView slkPermisoVista;
        internal GridColumn colPermisoDescripcion;
        internal GridColumn colPermisoArea;
        internal CheckEdit chkPersona;
        internal LookUpEdit lkpPersona;
        internal LabelControl lblAvisoQuien;
        internal GroupControl grpFiltros;
        internal TableLayoutPanel tlpFiltros;
        internal LabelControl lblFiltrosAyuda;
        internal GridControl grdFiltros;
        internal GridView grvFiltros;
        internal GridColumn colFiltroUsar;
        internal GridColumn colFiltroEtiqueta;
        internal GridColumn colFiltroColumna;
        internal RepositoryItemCheckEdit repUsar;
        internal RepositoryItemComboBox repColumna;
        internal LabelControl lblFiltrosFijosRotulo;
        internal LabelControl lblFiltrosFijos;
        internal SimpleButton btnFiltrosFijos;
        internal LabelControl lblAvisoFiltros;
        internal SimpleButton btnAvanzadas;
        internal GroupControl grpAvanzadas;
        internal TableLayoutPanel tlpAvanzadas;
        internal LabelControl lblFormConsulta;
        internal TextEdit txtFormConsulta;
        internal LabelControl lblFormEdicion;
        internal TextEdit txtFormEdicion;
        internal LabelControl lblTipoConsulta;
        internal ComboBoxEdit cboTipoConsulta;
        internal LabelControl lblClave;
        internal TextEdit txtClave;
        internal CheckEdit chkFiltraTienda;
        internal LabelControl lblHerramientas;
        internal CheckedListBoxControl lstHerramientas;
        internal LabelControl lblPosicion;
        internal LookUpEdit lkpPosicion;
        internal LabelControl lblAvisoAvanzadas;
        internal TableLayoutPanel tlpPie;
        internal LabelControl lblAvisoGuardar;
        internal SimpleButton btnGuardar;
        internal SimpleButton btnCancelar;

        /// <summary>
        /// One row per database view: YaEnMenu is the menu location or an empty string, IdPublicada
        /// is the published row's id or DBNull when the view is not in the menu.
        /// </summary>
        private readonly DataTable _tablaVistas = Tabla(("Vista", typeof(string)), ("YaEnMenu", typeof(string)),
                                                        ("IdPublicada", typeof(int)));
        private readonly DataTable _tablaGrupos = Tabla(("Grupo", typeof(string)));
        private readonly DataTable _tablaPermisos = Tabla(("Clave", typeof(string)), ("Descripcion", typeof(string)),
                                                          ("Area", typeof(string)));
        private readonly DataTable _tablaPersonas = Tabla(("IdUsuario", typeof(int)), ("Nombre", typeof(string)));
        /// <summary>
        /// Rows after which the new entry can be placed; Id is the menu row to follow and null in
        /// the editor means the default place.
        /// </summary>
        private readonly DataTable _tablaPosiciones = Tabla(("Id", typeof(int)), ("Texto", typeof(string)));
        // «¿esta persona ve este grupo?»: se consulta una vez por persona y grupo.
        private readonly Dictionary<(int Usuario, string GrupoNorm), bool?> _personaVe =
            new Dictionary<(int, string), bool?>();
        // «¿este grupo se ve en esta tienda?» se repite en cada pasada de Evaluar(): se recuerda normalizado.
        private readonly Dictionary<string, bool> _grupoVisible = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Columns of the chosen view; empty until a view is read or when reading fails, and its
        /// Count gates the fixed-filter button and the filter warnings.
        /// </summary>
        private IReadOnlyList<ColumnaVista> _columnas = Array.Empty<ColumnaVista>();
        /// <summary>
        /// Result of the last name-collision search against the menu, recomputed in every Evaluar
        /// pass and read again by Guardar.
        /// </summary>
        private Choque _choque = new Choque(ClaseChoque.Ninguno, null);
        /// <summary>
        /// Active flag that will be saved: true for new rows, the row's own flag on edit, and
        /// forced true when a switched-off row is reopened to bring it back.
        /// </summary>
        private bool _activo = true;
        /// <summary>
        /// Width at which heights were last fitted; -1 makes the first SizeChanged of tlpRaiz
        /// trigger a fit.
        /// </summary>
        private int _anchoAjustado = -1;
        /// <summary>
        /// One row per filter the consulta will offer: Tipo is the key, Usar the check, Filtro the
        /// shown label and Columna the view column it filters.
        /// </summary>
        internal DataTable TablaFiltros { get; } = Tabla(("Tipo", typeof(string)), ("Usar", typeof(bool)),
                                                         ("Filtro", typeof(string)), ("Columna", typeof(string)));

        /// <summary>
        /// id null opens the form for a new row; vistaPreelegida is applied only when creating and
        /// when nothing blocked the form during Load.
        /// </summary>
        public FrmPublicarVista(int? id, string vistaPreelegida = null)
        {
            // Controls must exist before ConfigurarUi binds data sources and events to them.
            InitializeComponent();
            _id = id;
            _vistaPreelegida = vistaPreelegida;
            ConfigurarUi();
        }

        /// <summary>La muestra en curso; nulo si nadie pidió una.</summary>
        internal Task MuestraEnCurso { get; private set; }

        /// <summary>La ruta del renglón tal como quedó guardado; nulo si no se publicó.</summary>
        public string RutaPublicada { get; private set; }

        /// <summary>
        /// Visible, non-empty warnings joined with " | ", giving the form's current messages as one
        /// string.
        /// </summary>
        internal string TextoAvisos => string.Join(" | ",
            Avisos.Where(l => l.Visible && l.Text.Length > 0).Select(l => l.Text));

        /// <summary>
        /// Builds a new array on each access, in the order the sections appear on screen.
        /// </summary>
        private LabelControl[] Avisos => new[]
        {
            lblAvisoVista, lblAvisoDonde, lblAvisoQuien, lblAvisoFiltros, lblAvisoAvanzadas, lblAvisoGuardar,
        };

        private void ConfigurarUi()
        {
            Text = TituloAlta;
            TablaAcomodo.AjustarRenglonesAlEditor(this);
            // Every warning label gets the same soft alert colours, so visibility alone signals a
            // problem.
            var (rojo, rojoTexto) = ColorSemantico.Suave(ColorSemantico.Alerta);
            foreach (LabelControl l in Avisos)
            {
                l.Appearance.BackColor = rojo;
                l.Appearance.ForeColor = rojoTexto;
                l.Appearance.Options.UseBackColor = true;
                l.Appearance.Options.UseForeColor = true;
            }
            TemaTouch.AccionPrincipal(btnGuardar);

            slkVista.Properties.DataSource = _tablaVistas;
            lkpGrupo.Properties.DataSource = _tablaGrupos;
            slkPermiso.Properties.DataSource = _tablaPermisos;
            lkpPersona.Properties.DataSource = _tablaPersonas;
            lkpPosicion.Properties.DataSource = _tablaPosiciones;
            grdFiltros.DataSource = TablaFiltros;
            // Fires on user edits in the filter grid; CargarFiltros sets _cargando, so rows it
            // adds do not count as touched.
            TablaFiltros.ColumnChanged += (_, _) =>
            {
                // marcar, desmarcar o cambiar la columna de un filtro deja fijos los filtros de aquí.
                if (_cargando || !_listo) { return; }
                _controlesTocados = true;
                Evaluar();
            };
            // Posts the combo's value into the DataTable at once, so ColumnChanged fires and
            // Evaluar sees the new column without leaving the cell.
            repColumna.EditValueChanged += (_, _) => grvFiltros.PostEditor();
            // Index 0 is the "no icon" entry with an empty value; IconoElegido treats index 0 as
            // no icon.
            lstIcono.Items.Add(new ImageListBoxItem(string.Empty, SinIcono));
            foreach (var (ruta, nombre) in IconosMenu.Vocabulario) { lstIcono.Items.Add(ItemIcono(ruta, nombre)); }
            lstIcono.SelectedIndex = 0;
            foreach (var (clave, texto) in PublicacionVista.Herramientas)
            {
                // All tools start checked; ControlesParaGuardar saves an empty tool list when
                // every one is checked.
                lstHerramientas.Items.Add(new CheckedListBoxItem(clave, texto, CheckState.Checked));
            }
            // cuando cambia el ancho disponible (p. ej. al aparecer la barra de desplazamiento) se reajustan los altos.
            tlpRaiz.SizeChanged += (_, _) => { if (tlpRaiz.Width != _anchoAjustado) { AjustarAltos(); } };
        }

        /// <summary>
        /// Entry of the icon list whose value is the icon path, drawn at 20×20 with the image
        /// IconosMenu returns for that path.
        /// </summary>
        private static ImageListBoxItem ItemIcono(string ruta, string nombre)
        {
            var item = new ImageListBoxItem(ruta, nombre);
            item.ImageOptions.SvgImage = IconosMenu.Obtener(ruta);
            item.ImageOptions.SvgImageSize = new Size(20, 20);
            return item;
        }

        private void FrmPublicarVista_Load(object sender, EventArgs e)
        {
            // Without the permission the form closes; the close is posted with BeginInvoke so it
            // runs after Load returns, and nothing else in Load runs.
            if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_VISTAS", "Publicar vistas en el menú"))
            {
                BeginInvoke(new Action(() => { DialogResult = DialogResult.Cancel; Close(); }));
                return;
            }
            _svc = NuevoServicio();
            // Set before anything is read so handlers fired while filling lists and the row do not
            // run Evaluar.
            _cargando = true;
            try
            {
                if (_id is int id)
                {
                    // Leer returning null means the id no longer exists; the form stays open but
                    // locked.
                    _ficha = _svc.Leer(id);
                    if (_ficha == null)
                    {
                        Bloquear("El renglón ya no existe (alguien lo borró mientras esta ventana estaba abierta). " +
                                 "No se guardó nada.");
                    }
                }
                // Lists are filled even when the row is missing or blocked, so the controls are
                // not left empty.
                CargarListas();
                // encender false keeps the row's saved active state.
                if (_ficha != null) { CargarRenglon(_ficha, encender: false); }
            }
            catch (PublicacionRechazadaException ex) { Bloquear(ex.Message); }
            catch (Exception ex)
            {
                // ErroresUi.Registrar logs the error and returns the reference number shown to the
                // user.
                string folio = ErroresUi.Registrar(Origen, ex, "cargar la ficha");
                Bloquear("No se pudo leer el menú de la base (folio " + folio + "). Cierre esta ventana y vuelva a " +
                         "intentarlo.");
            }
            finally { _cargando = false; }
            // sin conexión con la central no hay nada que guardar: se anuncia al abrir.
            if (PublicacionVistaService.SinCentral())
            {
                Bloquear("Sin conexión con la central no se publican ni se cambian vistas del menú: el menú lo " +
                         "reparte la oficina. Vuelva a intentarlo cuando la caja esté en línea.");
            }
            // From here on, user edits run Evaluar.
            _listo = true;
            // si se abrió con una vista ya elegida, esa queda puesta.
            if (_bloqueo == null && _id == null && !string.IsNullOrWhiteSpace(_vistaPreelegida))
            {
                // Uses the spelling already in the list when the name matches ignoring brackets,
                // dbo. and case; setting EditValue then runs slkVista_EditValueChanged, which
                // reads columns and proposes a name.
                var elegida = AsegurarVistaEnLista(_vistaPreelegida.Trim());
                slkVista.EditValue = elegida;
            }
            // First full evaluation; earlier ones returned because _listo was false.
            Evaluar();
        }

        // --- listas ---

        private void CargarListas()
        {
            // The service exists here because Load creates it before calling this method.
            var svc = _svc!;
            _tablaVistas.Rows.Clear();
            foreach (var vista in svc.VistasDeLaBase())
            {
                // PublicadaEn null becomes an empty string, and a missing id becomes DBNull, so
                // the IdPublicada test in slkVista_EditValueChanged fails for unpublished views.
                _tablaVistas.Rows.Add(vista.Nombre, vista.PublicadaEn ?? string.Empty,
                                      vista.IdPublicada is int idPub ? (object)idPub : DBNull.Value);
            }
            _menu = svc.LeerMenu();
            _tablaGrupos.Rows.Clear();
            // Groups from the menu are merged with groups that have their own menu, skipping those
            // whose normalized names already appear.
            var grupos = new List<string>(_menu.Grupos);
            foreach (var propio in PuertaConsulta.GruposConMenuPropio)
            {
                if (!grupos.Any(x => PublicacionVista.Normalizar(x) == PublicacionVista.Normalizar(propio)))
                {
                    grupos.Add(propio);
                }
            }
            // Sorted by normalized name with ordinal comparison, so names differing only as
            // Normalizar ignores sort together.
            foreach (var g in grupos.OrderBy(PublicacionVista.Normalizar, StringComparer.Ordinal))
            {
                _tablaGrupos.Rows.Add(g);
            }
            // Passes the row's assigned user, if any, to the service when listing people.
            CargarPersonas(_ficha?.UsuarioAsignado);
            _tablaPermisos.Rows.Clear();
            // A failing permission catalog does not stop the form: the permission box is switched
            // off and a warning is kept for the view section.
            try
            {
                foreach (var f in PuestosService.FuncionesDelCatalogo()
                                                .OrderBy(f => f.Texto, StringComparer.CurrentCultureIgnoreCase))
                {
                    _tablaPermisos.Rows.Add(f.Clave, f.Texto, AreasPermiso.Buscar(f.Area).Nombre);
                }
            }
            catch (Exception ex)
            {
                string folio = ErroresUi.Registrar(Origen, ex, "catálogo de permisos");
                chkPermiso.Enabled = false;
                _avisoVista = "No se pudo leer el catálogo de permisos (folio " + folio + "); " +
                              "«Además, pide el permiso» queda apagado.";
            }
            // lo que la base no guarda no se puede marcar ni desmarcar.
            var m = _menu!;
            lstIcono.Enabled = m.TieneIcono;
            cboCajon.Enabled = m.TieneSubgrupo;
            // Keeps the false set by the catch above even when the base stores permissions.
            chkPermiso.Enabled = chkPermiso.Enabled && m.TienePermiso;
            chkPersona.Enabled = m.TieneUsuarioAsignado;
            grdFiltros.Enabled = m.TieneControlesUi;
            lstHerramientas.Enabled = m.TieneControlesUi;
            txtClave.Enabled = m.TieneClave;
            // Each field the menu table cannot store is named in one warning, e.g. missing icon
            // and key gives "no guarda el icono ni la clave".
            var faltantes = new List<string>();
            if (!m.TieneIcono) { faltantes.Add("el icono"); }
            if (!m.TieneSubgrupo) { faltantes.Add("el cajón"); }
            if (!m.TienePermiso) { faltantes.Add("el permiso"); }
            if (!m.TieneUsuarioAsignado) { faltantes.Add("la persona"); }
            if (!m.TieneControlesUi) { faltantes.Add("los filtros que ofrece"); }
            if (!m.TieneFiltrosFijos) { faltantes.Add("los filtros fijos"); }
            if (!m.TieneClave) { faltantes.Add("la clave"); }
            _avisoColumnasMenu = faltantes.Count == 0
                ? null
                : "El menú de esta base no guarda " + Enumerar(faltantes) +
                  ": esas opciones quedan apagadas hasta actualizar la base.";
        }

        /// <summary>
        /// Clears and refills the people list; inactive people stay listed with a suffix so an
        /// assigned one can still be shown.
        /// </summary>
        private void CargarPersonas(int? asignada)
        {
            _tablaPersonas.Rows.Clear();
            foreach (var p in _svc!.Personas(asignada))
            {
                _tablaPersonas.Rows.Add(p.IdUsuario, p.Activo ? p.Nombre : p.Nombre + " (inactiva)");
            }
        }

        // --- el renglón en la ventana ---

        private void CargarRenglon(FichaVista f, bool encender)
        {
            // A row that acts as the marker for a moved or renamed row blocks the form, yet its
            // values are still loaded below for display.
            var propio = _menu?.Renglones.FirstOrDefault(r => r.Id == f.Id);
            if (propio != null && PublicacionVista.EsMarca(propio, _menu!.Renglones))
            {
                Bloquear("Este renglón es la marca que impide que el sistema vuelva a crear uno que se movió o se " +
                         "renombró; no se edita, porque moverlo la liberaría.");
            }
            _id = f.Id;
            _ficha = f;
            // Reopening a switched-off row to bring it back passes encender true; otherwise the
            // saved flag is kept.
            _activo = encender || f.Activo;
            Text = "Vista en el menú: " + f.NombreItem;

            // Saves the previous flag because Load already has it set; restoring it instead of
            // clearing avoids ending Load's guard early.
            var antes = _cargando;
            _cargando = true;
            try
            {
                // A view missing from the list is added as unpublished, so the lookup can show it.
                var vista = AsegurarVistaEnLista(f.NombreVista);
                slkVista.EditValue = vista;
                // Columns are read before filters are built, because CargarFiltros matches saved
                // columns against _columnas.
                CargarColumnas(vista);
                txtNombre.EditValue = f.NombreItem;
                _nombrePropuesto = null;              // el nombre guardado ya no es una sugerencia.
                // The group from the row is matched by normalized name; an unknown one is appended
                // to the list.
                lkpGrupo.EditValue = AsegurarGrupoEnLista(f.Modulo);
                // Filled after the group is set because LlenarCajones reads GrupoElegido.
                LlenarCajones();
                cboCajon.EditValue = f.Subgrupo ?? string.Empty;
                int idx = 0;
                if (!string.IsNullOrWhiteSpace(f.Icono))
                {
                    // Search starts at 1 to skip the no-icon entry and ignores case; an icon not
                    // in the vocabulary is appended as "Icono actual" so saving keeps it.
                    for (int i = 1; i < lstIcono.ItemCount; i++)
                    {
                        if (string.Equals(lstIcono.Items[i].Value as string, f.Icono, StringComparison.OrdinalIgnoreCase))
                        {
                            idx = i;
                            break;
                        }
                    }
                    if (idx == 0)
                    {
                        lstIcono.Items.Add(ItemIcono(f.Icono, "Icono actual"));
                        idx = lstIcono.ItemCount - 1;
                    }
                }
                lstIcono.SelectedIndex = idx;
                // A permission not in the catalog is added with its key as description, so the
                // lookup can display the saved value.
                if (!string.IsNullOrWhiteSpace(f.Permiso) &&
                    !_tablaPermisos.Rows.Cast<DataRow>().Any(x =>
                        string.Equals((string)x["Clave"], f.Permiso, StringComparison.OrdinalIgnoreCase)))
                {
                    _tablaPermisos.Rows.Add(f.Permiso, f.Permiso, string.Empty);
                }
                chkPermiso.Checked = !string.IsNullOrWhiteSpace(f.Permiso);
                slkPermiso.EditValue = string.IsNullOrWhiteSpace(f.Permiso) ? null : f.Permiso;
                // If the assigned person is not listed, the list is reloaded passing that user id.
                if (f.UsuarioAsignado is int asignada &&
                    !_tablaPersonas.Rows.Cast<DataRow>().Any(x => (int)x["IdUsuario"] == asignada))
                {
                    CargarPersonas(asignada);
                }
                chkPersona.Checked = f.UsuarioAsignado != null;
                lkpPersona.EditValue = f.UsuarioAsignado;
                // Rebuilds filter rows from the saved controls; with none saved, defaults apply.
                CargarFiltros(f.ControlesUi);
                _controlesTocados = false;            // mientras no se toquen, se conservan los del renglón.
                _filtrosFijos = string.IsNullOrWhiteSpace(f.FiltrosFijos) ? null : f.FiltrosFijos;
                MostrarFiltrosFijos();
                txtFormConsulta.EditValue = f.FormularioConsulta;
                txtFormEdicion.EditValue = f.FormularioEdicion;
                // Blank type falls back to CONSULTA, the first item of the combo.
                cboTipoConsulta.EditValue = string.IsNullOrWhiteSpace(f.TipoConsulta) ? "CONSULTA" : f.TipoConsulta;
                txtClave.EditValue = f.Clave;
                chkFiltraTienda.Checked = f.FiltraTienda;
                // Positions depend on group and drawer, so they are filled after both are set.
                LlenarPosiciones();
                lkpPosicion.EditValue = null;         // en ediciones no se mueve.
            }
            finally { _cargando = antes; }
        }

        // --- lo que el usuario está escribiendo ---

        private string? VistaElegida => Vacio(slkVista.EditValue as string);
        /// <summary>
        /// Blank or whitespace selections become null, which Evaluar treats as nothing chosen.
        /// </summary>
        private string GrupoElegido => Vacio(lkpGrupo.EditValue as string);
        /// <summary>
        /// Index 0 or an entry with a blank value means no icon.
        /// </summary>
        private string? IconoElegido => lstIcono.SelectedIndex > 0
            ? Vacio(lstIcono.Items[lstIcono.SelectedIndex].Value as string) : null;
        /// <summary>
        /// The lookup may hold an int, null/DBNull or another value; a string such as "15" parses
        /// to 15 and anything unparsable gives null.
        /// </summary>
        private int? PersonaElegida => lkpPersona.EditValue switch
        {
            int i => i,
            DBNull or null => (int?)null,
            var other => int.TryParse(Convert.ToString(other, CultureInfo.InvariantCulture),
                                      NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : (int?)null,
        };
        /// <summary>
        /// Selected permission key, null when blank.
        /// </summary>
        private string? PermisoElegido => Vacio(slkPermiso.EditValue as string);

        private void slkVista_EditValueChanged(object sender, EventArgs e)
        {
            // Ignored during loading, so setting the view from code does not re-propose names or
            // reset filters.
            if (_cargando || !_listo) { return; }
            var elegida = VistaElegida;
            // A sample shown belongs to the previous view, so it is cancelled and hidden.
            CancelarMuestra();
            // Only when creating: if the chosen view already has a published row, the user may
            // open it instead of adding another entry.
            if (elegida != null && _id is null && FilaVista(elegida) is { } fila &&
                fila["IdPublicada"] is int idPub)
            {
                // la vista ya está publicada: se ofrece abrir ese renglón o publicar otro acceso.
                string donde = (string)fila["YaEnMenu"];
                string pregunta = "Esta vista ya está en el menú en " + donde + ". " +
                    "¿Abrir ese renglón (Sí) o publicar otro acceso a la misma vista (No)?";
                // Yes loads that row and turns the form into its edit; No continues below and
                // prepares a second entry for the same view.
                if (Preguntar(this, pregunta, Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    try
                    {
                        var existente = _svc!.Leer(idPub);
                        if (existente == null)
                        {
                            Aviso(lblAvisoGuardar, "El renglón ya no existe (alguien lo borró mientras esta " +
                                                   "ventana estaba abierta). No se guardó nada.");
                        }
                        else
                        {
                            CargarRenglon(existente, encender: false);
                        }
                    }
                    catch (PublicacionRechazadaException ex) { Bloquear(ex.Message); }
                    catch (Exception ex)
                    {
                        ErroresUi.Mostrar(this, Origen, "No se pudo abrir el renglón del menú.", ex);
                    }
                    // Returns after evaluating so the loaded row's name and filters are not
                    // overwritten by the new-view defaults below.
                    Evaluar();
                    return;
                }
            }
            var antes = _cargando;
            _cargando = true;
            try
            {
                CargarColumnas(elegida);
                // Example: choosing A sets the name to A's proposal; choosing B then replaces it
                // with B's proposal, but a name typed by hand survives both.
                var propuesto = PublicacionVista.SugerirNombre(elegida);
                var ahora = (txtNombre.Text ?? string.Empty).Trim();
                // lo escrito a mano no se toca: solo se reemplaza si estaba vacío o era la propuesta anterior.
                if (ahora.Length == 0 || ahora == _nombrePropuesto) { txtNombre.EditValue = propuesto; }
                _nombrePropuesto = propuesto;
                // Filters go back to the defaults for the new view's columns.
                CargarFiltros(null);
                // When editing, changing the view counts as touching the filters, so the rebuilt
                // filters are saved instead of the old row's.
                if (_id != null) { _controlesTocados = true; }
            }
            finally { _cargando = antes; }
            Evaluar();
        }

        /// <summary>
        /// Reads the view's columns and resets everything derived from them; read errors become the
        /// view warning instead of exceptions.
        /// </summary>
        private void CargarColumnas(string? vista)
        {
            _columnas = Array.Empty<ColumnaVista>();
            _avisoVista = null;
            if (vista != null)
            {
                try { _columnas = _svc!.Columnas(vista); }
                catch (PublicacionRechazadaException ex) { _avisoVista = ex.Message; }
                catch (Exception ex)
                {
                    string folio = ErroresUi.Registrar(Origen, ex, "columnas de " + vista);
                    _avisoVista = "No se pudieron leer las columnas de la vista (folio " + folio + ").";
                }
            }
            // Three states: no view chosen, no columns read ("—"), or the column names joined with
            // " · ".
            lblColumnas.Text = vista == null
                ? "Elija la vista para ver sus columnas."
                : _columnas.Count == 0 ? "—" : string.Join(" · ", _columnas.Select(c => c.Nombre));
            repColumna.Items.Clear();
            // The filter column editor offers only the current view's columns.
            repColumna.Items.AddRange(_columnas.Select(c => (object)c.Nombre).ToArray());
            // Any previous sample is hidden because it may belong to another view.
            grdMuestra.Visible = false;
            lblMuestra.Visible = false;
        }

        /// <summary>
        /// Rebuilds TablaFiltros and the tool checks from a saved controls string; null or blank
        /// means use the defaults.
        /// </summary>
        private void CargarFiltros(string? controlesUi)
        {
            var antes = _cargando;
            _cargando = true;
            try
            {
                TablaFiltros.Rows.Clear();
                // Filter types the helper offers for these columns, each with a default check and
                // a proposed column.
                var ofrecidos = PublicacionVista.FiltrosOfrecidos(_columnas);
                bool conGuardadas = !string.IsNullOrWhiteSpace(controlesUi);
                var (guardados, propios) = PublicacionVista.LeerControlesUi(controlesUi);
                foreach (var f in ofrecidos)
                {
                    var g = guardados.FirstOrDefault(x => x.Tipo == f.Tipo);
                    // With saved controls, a filter is checked only if it was saved; an absent one
                    // comes back as a default tuple whose Tipo is null. Without saved controls the
                    // helper's default applies.
                    bool usar = conGuardadas ? g.Tipo != null : f.MarcadoPorOmision;
                    // A saved column is kept only if the view still has it (ignoring case);
                    // otherwise the proposed column is used.
                    string col = g.Tipo != null && _columnas.Any(c => string.Equals(c.Nombre, g.Columna, StringComparison.OrdinalIgnoreCase))
                        ? g.Columna : f.ColumnaPropuesta;
                    TablaFiltros.Rows.Add(f.Tipo, usar, f.Etiqueta, col);
                }
                // Saved filter types the helper no longer offers are kept checked, labelled with
                // the type in title case, e.g. "fecha" becomes "Fecha".
                foreach (var g in guardados.Where(g => !ofrecidos.Any(o => o.Tipo == g.Tipo)))
                {
                    TablaFiltros.Rows.Add(g.Tipo, true, CultureInfo.CurrentCulture.TextInfo.ToTitleCase(g.Tipo), g.Columna);
                }
                foreach (CheckedListBoxItem item in lstHerramientas.Items)
                {
                    // No saved tools means all checked; otherwise only the saved ones are checked.
                    item.CheckState = propios.Count == 0
                        ? CheckState.Checked
                        : propios.Contains(item.Value as string ?? string.Empty) ? CheckState.Checked : CheckState.Unchecked;
                }
            }
            finally { _cargando = antes; }
        }

        /// <summary>
        /// Starts a sample read; the task is kept in MuestraEnCurso so Evaluar can leave the button
        /// disabled until it completes.
        /// </summary>
        private void btnMuestra_Click(object sender, EventArgs e)
        {
            string? vista = VistaElegida;
            if (vista == null || _svc == null) { return; }
            // Cancels any read still running so its late result is dropped.
            CancelarMuestra();
            var cts = _ctsMuestra = new CancellationTokenSource();
            MuestraEnCurso = MostrarMuestraAsync(vista, cts.Token);
        }

        /// <summary>
        /// Reads the first rows of the view and shows them; errors only change the message, since a
        /// slow or failing view can still be published.
        /// </summary>
        private async Task MostrarMuestraAsync(string vista, CancellationToken ct)
        {
            btnMuestra.Enabled = false;
            grdMuestra.Visible = false;
            Muestra("Leyendo los primeros renglones de la vista…");
            try
            {
                DataTable filas = await _svc!.MuestraAsync(vista, ct);
                // After the await the result is discarded if this request was cancelled or the
                // form was closed, so an older read cannot overwrite a newer one.
                if (ct.IsCancellationRequested || IsDisposed) { return; }
                // limpiar las columnas generadas de la otra vista antes de reemplazar el origen.
                grvMuestra.Columns.Clear();
                grdMuestra.DataSource = filas;
                grvMuestra.PopulateColumns();
                grdMuestra.ForceInitialize();
                // The message depends on the count: 0 rows, exactly 1, or "the first n".
                int n = filas.Rows.Count;
                Muestra(n switch { 1 => "El primer renglón de la vista.", 0 => "La vista no trajo ningún renglón.", _ => $"Los primeros {n} renglones de la vista." });
                // The grid is shown only when there are rows.
                grdMuestra.Visible = n > 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (SqlException) when (ct.IsCancellationRequested) { return; }   // SQL abortado por la cancelación
            catch (SqlException ex) when (ex.Number == -2)
            {
                // tiempo agotado: la vista sigue siendo publicable.
                int seg = _svc!.SegundosMuestra;
                // -2 is the SqlClient timeout number; the message uses the service's configured
                // seconds, singular when it is 1.
                Muestra($"La vista tardó más de {seg} {(seg == 1 ? "segundo" : "segundos")} en contestar; se puede " +
                        "publicar igual.");
            }
            catch (SqlException ex)
            {
                // The server message is trimmed of its final period before one is added, so the
                // text ends with a single period.
                Muestra("La base no pudo leer la vista: " + ex.Message.Trim().TrimEnd('.') + ".");
            }
            catch (PublicacionRechazadaException ex) { Muestra(ex.Message); }
            catch (Exception ex)
            {
                string folio = ErroresUi.Registrar(Origen, ex, "muestra de " + vista);
                Muestra("No se pudo leer la muestra de la vista (folio " + folio + ").");
            }
            finally
            {
                // Runs on every outcome, including cancellation; the button state follows the view
                // chosen now, not the one read.
                if (this.IsDisposed == false)
                {
                    btnMuestra.Enabled = VistaElegida != null;
                    AjustarAltos();
                }
            }
        }

        /// <summary>
        /// Shows a status text under the columns and refits heights, since the label may change
        /// size.
        /// </summary>
        private void Muestra(string texto)
        {
            lblMuestra.Text = texto;
            lblMuestra.Visible = true;
            AjustarAltos();
        }

        /// <summary>
        /// Nothing to do when no read is pending; Cancel can throw if the source was already
        /// disposed, which is ignored.
        /// </summary>
        private void CancelarMuestra()
        {
            if (_ctsMuestra == null) { return; }
            try { _ctsMuestra.Cancel(); }
            catch (ObjectDisposedException) { }
            _ctsMuestra = null;
            grdMuestra.Visible = false;
            lblMuestra.Visible = false;
        }

        // --- donde aparece: grupo, cajón, posición ---

        private void lkpGrupo_EditValueChanged(object sender, EventArgs e)
        {
            // A new group changes which drawers and positions exist, so both lists are refilled
            // before evaluating.
            if (_cargando || !_listo) { return; }
            LlenarCajones();
            LlenarPosiciones();
            Evaluar();
        }

        private void cboCajon_EditValueChanged(object sender, EventArgs e)
        {
            if (_cargando || !_listo) { return; }
            // The drawer decides the list of positions, so it is refilled first.
            LlenarPosiciones();
            Evaluar();
        }

        /// <summary>
        /// Shared handler for the name, icon, permission, forms, type, key, store and position
        /// editors.
        /// </summary>
        private void Captura_Cambio(object sender, EventArgs e)
        {
            if (_cargando || !_listo) { return; }
            Evaluar();
        }

        /// <summary>
        /// Drawers of the group as read from the menu; empty when no group, no menu or an unknown
        /// group.
        /// </summary>
        private IReadOnlyList<string> CajonesDe(string? grupo) =>
            grupo != null && _menu != null && _menu.CajonesPorGrupo.TryGetValue(grupo, out var cajones)
                ? cajones : Array.Empty<string>();

        private void LlenarCajones()
        {
            cboCajon.Properties.Items.Clear();
            // Replaces the drawer choices for the current group; the typed text in the combo is
            // left as is.
            cboCajon.Properties.Items.AddRange(CajonesDe(GrupoElegido).Cast<object>().ToArray());
        }

        private void LlenarPosiciones()
        {
            // The current choice is kept if the new list still contains it.
            object? antes = lkpPosicion.EditValue;
            _tablaPosiciones.Rows.Clear();
            string? grupo = GrupoElegido;
            bool editando = false;
            if (_menu != null && grupo != null)
            {
                // The typed drawer is validated against the group's drawers.
                var res = PublicacionVista.ValidarCajon(cboCajon.Text, grupo, CajonesDe(grupo));
                // un cajón inválido se toma como sin cajón.
                string gn = PublicacionVista.Normalizar(grupo);
                string cn = PublicacionVista.Normalizar(res.Valido ? res.Cajon : null);
                // el renglón que se edita no cuenta entre las posiciones.
                foreach (var r in _menu.Renglones
                    .Where(r => r.Activo && r.Id != _id
                             && PublicacionVista.Normalizar(r.Modulo) == gn
                             && PublicacionVista.Normalizar(r.Subgrupo) == cn)
                    .OrderBy(r => r.OrdenItem ?? int.MaxValue).ThenBy(r => r.Id))
                {
                    // Each option places the row after an active row of the same group and drawer,
                    // ordered by OrdenItem with nulls last, then by Id; e.g. Id 7 (2), Id 3
                    // (none), Id 5 (2) list as 5, 7, 3.
                    _tablaPosiciones.Rows.Add(r.Id, "Después de: " + r.NombreItem);
                }
                // True when the edited row already sits in this group and drawer; then an empty
                // position keeps its place, hence the different null text.
                editando = _ficha != null
                    && PublicacionVista.Normalizar(_ficha.Modulo) == gn
                    && PublicacionVista.Normalizar(_ficha.Subgrupo) == cn;
            }
            // The null text tells what an empty choice means for this case.
            lkpPosicion.Properties.NullText = editando ? "Donde está ahora" : "Al final del cajón";
            // si el sitio elegido ya no está entre los del cajón, se vuelve al de omisión.
            lkpPosicion.EditValue = antes is int id && _tablaPosiciones.Rows.Cast<DataRow>().Any(x => (int)x["Id"] == id)
                ? antes : null;
        }

        // --- quién la ve ---

        private void chkPermiso_CheckedChanged(object sender, EventArgs e)
        {
            // The picker follows the check even during loading, so CargarRenglon leaves it enabled
            // or disabled correctly.
            slkPermiso.Enabled = chkPermiso.Checked;
            if (_cargando || !_listo) { return; }
            Evaluar();
        }

        private void chkPersona_CheckedChanged(object sender, EventArgs e)
        {
            // Same rule as the permission picker.
            lkpPersona.Enabled = chkPersona.Checked;
            if (_cargando || !_listo) { return; }
            Evaluar();
        }

        private void lkpPersona_EditValueChanged(object sender, EventArgs e)
        {
            if (_cargando || !_listo) { return; }
            Evaluar();
        }

        /// <summary>
        /// Name as listed, with the inactive suffix if present; falls back to the id as text when
        /// the person is not listed.
        /// </summary>
        private string NombrePersona(int id) =>
            _tablaPersonas.Rows.Cast<DataRow>().FirstOrDefault(r => (int)r["IdUsuario"] == id)?["Nombre"] as string
            ?? id.ToString(CultureInfo.InvariantCulture);

        // --- filtros que ofrece ---

        private void repUsar_EditValueChanged(object sender, EventArgs e) => grvFiltros.PostEditor();

        /// <summary>
        /// Any change in the tools counts as touching the controls, so ControlesParaGuardar stops
        /// reusing the saved ones.
        /// </summary>
        private void lstHerramientas_ItemCheck(object sender, DevExpress.XtraEditors.Controls.ItemCheckEventArgs e)
        {
            if (_cargando || !_listo) { return; }
            _controlesTocados = true;
            Evaluar();
        }

        /// <summary>
        /// Needs the view's columns; the helper returns null when the dialog is cancelled, and a
        /// blank result means no fixed filters.
        /// </summary>
        private void btnFiltrosFijos_Click(object sender, EventArgs e)
        {
            if (_columnas.Count == 0) { return; }
            string? texto = ConsultaVistasLayoutHelper.EditarFiltrosFijos(
                this, _columnas.Select(c => c.Nombre).ToList(), _filtrosFijos);
            if (texto == null) { return; }
            _filtrosFijos = string.IsNullOrWhiteSpace(texto) ? null : texto;
            MostrarFiltrosFijos();
            Evaluar();
        }

        /// <summary>
        /// Three states: unreadable saved text, none, or one described line per filter.
        /// </summary>
        private void MostrarFiltrosFijos()
        {
            var lineas = ConsultaVistasLayoutHelper.DescribirFiltrosFijos(_filtrosFijos);
            lblFiltrosFijos.Text = lineas == null
                ? "Los filtros fijos guardados no se pueden leer; al cambiarlos se reemplazan."
                : lineas.Count == 0 ? "Ninguno" : string.Join(Environment.NewLine, lineas);
            // The button reads "Agregar…" only when there are no filters; unreadable text still
            // offers "Cambiar…".
            btnFiltrosFijos.Text = lineas != null && lineas.Count == 0 ? "Agregar…" : "Cambiar…";
        }

        /// <summary>
        /// True when the row with Tipo "fecha" is checked; used for the missing-dates warning.
        /// </summary>
        private bool FechaMarcada => TablaFiltros.Rows.Cast<DataRow>()
            .Any(r => r["Tipo"] as string == "fecha" && r["Usar"] is bool b && b);

        // --- avanzado ---

        private void btnAvanzadas_Click(object sender, EventArgs e)
        {
            // Toggles the advanced section, re-evaluates and refits; opening it also scrolls it
            // into view.
            bool abrir = !grpAvanzadas.Visible;
            grpAvanzadas.Visible = abrir;
            btnAvanzadas.Text = abrir ? "Ocultar opciones avanzadas" : "Mostrar opciones avanzadas";
            tlpRaiz.PerformLayout();
            Evaluar();
            AjustarAltos();
            if (abrir) { scrContenido.ScrollControlIntoView(grpAvanzadas); }
        }

        // --- el cálculo: los avisos, el botón y la ruta ---

        private void Evaluar()
        {
            // Recomputes every derived state from the controls; returns early while loading,
            // before Load finishes or after disposal.
            if (!_listo || _cargando || IsDisposed) { return; }
            string? vista = VistaElegida;
            string nombre = (txtNombre.Text ?? string.Empty).Trim();
            string? grupo = GrupoElegido;
            var cajones = CajonesDe(grupo);
            // sin grupo el cajón no se puede validar todavía.
            var res = grupo == null
                ? new ResultadoCajon(true, null, null)
                : PublicacionVista.ValidarCajon(cboCajon.Text, grupo, cajones);
            // Collision search needs a group, a name and the menu; the edited row's own id is
            // excluded.
            _choque = grupo != null && nombre.Length > 0 && _menu != null
                ? PublicacionVista.BuscarChoque(grupo, nombre, _menu.Renglones, _id)
                : new Choque(ClaseChoque.Ninguno, null);

            // --- los renglones de aviso ---

            string grupoLista = _choque.Renglon?.Modulo ?? grupo ?? string.Empty;
            // The first unmet requirement in this order becomes the single blocking message; e.g.
            // with no view and no name only "Elija la vista de la base." shows. A collision with a
            // switched-off row does not block here; Guardar handles it.
            string? puerta = _bloqueo
                ?? (vista == null ? "Elija la vista de la base." : null)
                ?? (nombre.Length == 0 ? "Escriba el nombre con que aparecerá en el menú." : null)
                ?? (grupo == null ? "Elija el grupo del menú." : null)
                ?? (!res.Valido ? res.Motivo : null)
                ?? (_choque.Clase is ClaseChoque.Vivo or ClaseChoque.Marca
                    ? PublicacionVistaService.MotivoChoque(_choque, grupoLista) : null)
                ?? (chkPersona.Checked && PersonaElegida is null
                    ? "Elija la persona que verá el renglón." : null)
                ?? (chkPermiso.Checked && PermisoElegido is null
                    ? "Elija el permiso que se pedirá." : null)
                ?? FiltroSinColumna();
            Aviso(lblAvisoGuardar, puerta);
            // Guardar is enabled exactly when no requirement is missing.
            btnGuardar.Enabled = puerta == null;

            Aviso(lblAvisoVista, _avisoColumnasMenu, _avisoVista);
            // MuestraEnCurso?.IsCompleted != false is true when no sample was asked for or the
            // last one finished.
            btnMuestra.Enabled = vista != null && MuestraEnCurso?.IsCompleted != false;

            // Warns when the group is switched off in this store; GrupoSeVe caches the answer per
            // group.
            string? avisoQuien = grupo == null || GrupoSeVe(grupo) ? null
                : "El grupo " + grupo + " está apagado en esta tienda; el renglón no se verá hasta encenderlo " +
                  "en Configuración → Módulos.";
            // Only for new rows: a switched-off row with the same name exists, and saving will
            // offer to reopen it.
            string? avisoChoque = _choque.Clase == ClaseChoque.Rechazado && _id is null
                ? "Ya hay un renglón apagado con ese nombre en el grupo " + grupoLista + ". " +
                  "Al guardar se ofrecerá abrirlo para volver a ponerlo en el menú."
                : null;
            // For a switched-off row, tells whether saving will bring it back (_activo) or leave
            // it out of the menu.
            string? avisoActivo = _ficha != null && !_ficha.Activo
                ? (_activo ? "Al guardar, este renglón vuelve a aparecer en el menú."
                           : "Este renglón está fuera del menú; guardarlo no lo vuelve a poner " +
                             "(eso se hace en Gestión de vistas).")
                : null;

            // Drawer warnings are computed only when the group is chosen and the drawer valid.
            Aviso(lblAvisoDonde, grupo != null && res.Valido ? PublicacionVista.AvisoSuelto(grupo, res.Cajon, cajones) : null,
                  avisoQuien, avisoChoque, avisoActivo);

            // --- la ruta con que se verá ---

            string rutaVista = PublicacionVista.RutaAcordeon(grupo ?? "…", res.Valido ? res.Cajon : cboCajon.Text,
                                                             nombre.Length > 0 ? nombre : "…");
            // Preview uses "…" for missing parts and shows the raw drawer text when it is invalid.
            lblSeVeraAsi.Text = "Se verá así: " + rutaVista;
            lblSeVeraAsi.ImageOptions.SvgImage = IconosMenu.Obtener(IconoElegido);
            lblSeVeraAsi.ImageOptions.SvgImageSize = new Size(16, 16);

            // Second path shown only when the helper returns one for this group.
            string? rutaModulo = grupo == null ? null
                : PublicacionVista.RutaModulo(grupo, nombre.Length > 0 ? nombre : "…",
                                              PuertaConsulta.GruposConMenuPropio);
            lblRutaModulo.Text = rutaModulo ?? string.Empty;
            lblRutaModulo.Visible = rutaModulo != null;

            lblQuienGrupo.Text = grupo == null
                ? "La ve quien tiene permiso para ver el grupo del menú."
                : "La ve quien tiene permiso para ver el grupo " + grupo + ".";
            string? aviso = null;
            // Checked only when a specific person is chosen; the answer is cached per person and
            // normalized group.
            if (chkPersona.Checked && PersonaElegida is int usuario && grupo != null && _svc != null)
            {
                // se consulta solo al cambiar de grupo o de persona: Evaluar() corre en cada letra.
                var clave = (usuario, PublicacionVista.Normalizar(grupo));
                if (!_personaVe.TryGetValue(clave, out var ve)) { _personaVe[clave] = ve = _svc.PersonaVeGrupo(usuario, grupo); }
                // A null answer gives no warning; only a definite false does.
                if (ve == false)
                {
                    aviso = NombrePersona(usuario) + " no tiene permiso para ver el grupo " + grupo +
                            ": no verá este renglón.";
                }
            }
            Aviso(lblAvisoQuien, aviso);

            // --- los filtros ---

            bool conVista = _columnas.Count > 0;
            // Shown for an edited row with no saved filter choice until the user touches the
            // filters.
            string? avisoPropios = _ficha != null && string.IsNullOrWhiteSpace(_ficha.ControlesUi) && !_controlesTocados
                ? "Este renglón no tiene elegidos sus filtros: la consulta ofrece los que detecta sola. Al marcar o " +
                  "desmarcar uno, quedan fijos los de aquí."
                : null;
            // Filter warnings need the view's columns; without columns they are skipped.
            Aviso(lblAvisoFiltros, conVista ? PublicacionVista.AvisoSinFechas(_columnas, FechaMarcada) : null,
                  conVista ? PublicacionVista.AvisoSinTienda(_columnas) : null, avisoPropios);
            // Fixed filters need columns to choose from and a base that can store them.
            btnFiltrosFijos.Enabled = conVista && _menu is { TieneFiltrosFijos: true };
            bool ninguna = lstHerramientas.Items.Cast<CheckedListBoxItem>().All(i => i.CheckState != CheckState.Checked);
            // Warns when no tool is checked.
            Aviso(lblAvisoAvanzadas, ninguna ? "Sin ninguna herramienta marcada, la consulta enseña todas." : null);

            // Texts above may have changed label heights, so the sections are refitted.
            AjustarAltos();
        }

        /// <summary>
        /// First checked filter with no column, as a blocking message naming that filter.
        /// </summary>
        private string? FiltroSinColumna()
        {
            var fila = TablaFiltros.Rows.Cast<DataRow>().FirstOrDefault(x =>
                x["Usar"] is bool b && b && string.IsNullOrWhiteSpace(x["Columna"] as string));
            return fila == null ? null
                : "Elija la columna de la vista para el filtro «" + fila["Filtro"] + "».";
        }

        /// <summary>
        /// Visibility per normalized group name, cached for the life of the form; if the check
        /// throws, the group is taken as visible and the error only logged.
        /// </summary>
        private bool GrupoSeVe(string grupo)
        {
            string clave = PublicacionVista.Normalizar(grupo);
            if (_grupoVisible.TryGetValue(clave, out var cache)) { return cache; }
            try { cache = GrupoVisible(grupo); }
            catch (Exception ex)
            {
                AppLogger.Debug($"[{Origen}] ¿grupo «{grupo}» visible?: {ex.Message}");
                cache = true;     // ante la duda no se avisa.
            }
            return _grupoVisible[clave] = cache;
        }

        /// <summary>
        /// Joins the non-blank texts with line breaks and hides the label when none remain; e.g.
        /// (null, "A", " ") shows "A".
        /// </summary>
        private static void Aviso(LabelControl l, params string?[] textos)
        {
            string texto = string.Join(Environment.NewLine, textos.Where(t => !string.IsNullOrWhiteSpace(t)));
            l.Text = texto;
            l.Visible = texto.Length > 0;
        }

        /// <summary>
        /// Keeps only the first reason and disables every section; Evaluar keeps Guardar disabled
        /// because _bloqueo leads its requirement chain.
        /// </summary>
        private void Bloquear(string motivo)
        {
            _bloqueo ??= motivo;
            foreach (var c in new Control[] { grpVista, grpDonde, grpQuien, grpFiltros, grpAvanzadas, btnAvanzadas })
            {
                c.Enabled = false;
            }
            btnGuardar.Enabled = false;
            Aviso(lblAvisoGuardar, _bloqueo);
        }

        // --- guardar ---

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            // Re-evaluates so the checks use the current values; a disabled button means a
            // requirement is missing.
            Evaluar();
            if (btnGuardar.Enabled is false || _svc == null) { return; }
            // Non-null here because Evaluar would have blocked without a view and a group.
            string vista = VistaElegida!;
            string grupo = GrupoElegido!;

            // A switched-off row with this name: Yes reopens it with encender true so saving
            // brings it back; No shows the reason and nothing is saved.
            if (_choque.Clase == ClaseChoque.Rechazado && _choque.Renglon is { } mio)
            {
                var pregunta = "Ya hay un renglón apagado con ese nombre en el grupo " + mio.Modulo + ". " +
                    "¿Abrirlo para volver a ponerlo en el menú?";
                if (Preguntar(this, pregunta, Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    try
                    {
                        var apagado = _svc.Leer(mio.Id);
                        if (apagado == null)
                        {
                            Aviso(lblAvisoGuardar, "El renglón ya no existe (alguien lo borró mientras esta " +
                                                   "ventana estaba abierta). No se guardó nada.");
                            return;
                        }
                        CargarRenglon(apagado, encender: true);
                    }
                    catch (PublicacionRechazadaException ex) { Aviso(lblAvisoGuardar, ex.Message); return; }
                    catch (Exception ex)
                    {
                        ErroresUi.Mostrar(this, Origen, "No se pudo abrir el renglón apagado.", ex);
                        return;
                    }
                    Evaluar();
                    return;
                }
                Aviso(lblAvisoGuardar, PublicacionVistaService.MotivoChoque(_choque, mio.Modulo));
                return;
            }

            // Warnings about a view or form that would not open can be overridden with Yes; No
            // stops the save.
            string? problema = ProblemaAlAbrir(vista);
            if (problema != null &&
                Preguntar(this, problema + " ¿Guardar de todos modos?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return;
            }

            // Second confirmation from the service about the view; No stops the save.
            string? replica = _svc.AvisoReplicaLocal(vista);
            if (replica != null &&
                Preguntar(this, replica + " ¿Guardar de todos modos?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return;
            }

            var ficha = ArmarFicha(vista, grupo);
            // Captured before saving to choose between "Publicada" and "Guardada" in the final
            // message.
            bool nueva = _id == null;

            int idGuardado;
            try
            {
                UseWaitCursor = true;
                // Returns the id of the stored row, which is reread below.
                idGuardado = _svc.Guardar(ficha);
            }
            catch (PublicacionRechazadaException ex) { Aviso(lblAvisoGuardar, ex.Message); AjustarAltos(); return; }
            catch (InvalidOperationException ex) when (ex.Message ==
                "Sin conexión con la central no se publican ni se cambian vistas del menú: el menú lo reparte la " +
                "oficina. Vuelva a intentarlo cuando la caja esté en línea.")
            {
                // Only an InvalidOperationException with exactly this text is treated as the
                // offline case and locks the form; other messages reach the general handler.
                Bloquear(ex.Message); AjustarAltos(); return;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, Origen, "No se pudo guardar el renglón del menú.", ex);
                return;
            }
            finally { UseWaitCursor = false; }

            // los menús abiertos se rearman.
            foreach (var abierto in Application.OpenForms.OfType<AccordionShellForm>().ToList())
            {
                // Open shells are copied to a list first; a failing refresh is logged and the
                // others still refresh.
                try { abierto.RefrescarMenu(); }
                catch (Exception ex) { AppLogger.Debug("[FrmPublicarVista] refrescar el acordeón: " + ex.Message); }
            }

            // Path built from what was sent, replaced by the reread row's values when the read
            // works.
            string ruta = PublicacionVista.RutaAcordeon(ficha.Modulo, ficha.Subgrupo, ficha.NombreItem);
            try
            {
                var guardado = _svc.Leer(idGuardado);
                if (guardado != null) { ruta = PublicacionVista.RutaAcordeon(guardado.Modulo, guardado.Subgrupo, guardado.NombreItem); }
            }
            catch (Exception ex) { AppLogger.Debug($"[{Origen}] releer el renglón {idGuardado}: {ex.Message}"); }

            RutaPublicada = ruta;
            Preguntar(this, (nueva ? "Publicada en " : "Guardada en ") + ruta + ".", Text, MessageBoxButtons.OK);
            // OK result tells the caller a row was saved; RutaPublicada holds its path.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Collects the controls into the FichaVista to save; blank texts become null and the type
        /// defaults to CONSULTA.
        /// </summary>
        private FichaVista ArmarFicha(string vista, string grupo)
        {
            // si la vista es la misma del renglón (salvo corchetes, dbo. o mayúsculas) se conserva su nombre original.
            string nombreVista = _ficha != null && ClaveVista(_ficha.NombreVista) == ClaveVista(vista)
                ? _ficha.NombreVista : vista;
            string nombre = (txtNombre.Text ?? string.Empty).Trim();
            // si la base no guarda el icono, se conserva el que ya tenía.
            string? icono = _menu?.TieneIcono == false ? _ficha?.Icono : IconoElegido;
            // Permission and person are saved only while their checks are on; position is set only
            // when a row to follow was chosen.
            return new FichaVista(
                _id, grupo, Vacio(cboCajon.Text), nombre, nombreVista, icono,
                chkPermiso.Checked ? PermisoElegido : null,
                chkPersona.Checked ? PersonaElegida : (int?)null, chkFiltraTienda.Checked, _filtrosFijos,
                ControlesParaGuardar(), Vacio(txtClave.Text), Vacio(txtFormConsulta.Text), Vacio(txtFormEdicion.Text),
                Vacio(cboTipoConsulta.Text) ?? "CONSULTA",
                lkpPosicion.EditValue is int ord ? ord : (int?)null, _activo);
        }

        /// <summary>
        /// Los filtros marcados y las herramientas elegidas, listos para guardar. Si están marcadas todas las
        /// herramientas no se guarda ninguna en particular.
        /// </summary>
        private string? ControlesParaGuardar()
        {
            // si la base no guarda los controles, se conserva lo que ya tenía el renglón.
            if (_menu?.TieneControlesUi is not true) { return _ficha?.ControlesUi; }
            // en una edición donde nadie tocó los filtros, se conserva lo del renglón.
            if (_id is int && !_controlesTocados) { return _ficha?.ControlesUi; }
            // Checked filters become (type, column) pairs; a missing column becomes an empty
            // string.
            var controles = TablaFiltros.Rows.Cast<DataRow>()
                .Where(r => r["Usar"] is bool b && b)
                .Select(r => ((string)r["Tipo"], r["Columna"] as string ?? string.Empty));
            var marcadas = lstHerramientas.Items.Cast<CheckedListBoxItem>()
                .Where(i => i.CheckState == CheckState.Checked)
                .Select(i => i.Value as string ?? string.Empty).ToList();
            // All tools checked is saved as an empty list.
            bool todas = marcadas.Count == lstHerramientas.Items.Count;
            return PublicacionVista.ArmarControlesUi(controles, todas ? Array.Empty<string>() : (IEnumerable<string>)marcadas);
        }

        /// <summary>Aviso no bloqueante: la vista o un formulario que no existen hacen que el renglón no abra;
        /// por eso el mensaje permite publicar igual.</summary>
        private string? ProblemaAlAbrir(string vista)
        {
            // Returns null when the row would open or when the check itself fails; otherwise the
            // first problem found: missing consulta form, missing edit form, or else the view
            // itself.
            string consulta = (txtFormConsulta.Text ?? string.Empty).Trim();
            string edicion = (txtFormEdicion.Text ?? string.Empty).Trim();
            try
            {
                // A new connection is opened only for this check and closed by using.
                using var cn = SqlConnectionFactory.OpenNew();
                if (VistasDiagnostico.EvaluarItem(cn, consulta, edicion, vista, false, null) == null)
                {
                    return null;
                }
            }
            catch (Exception ex) { AppLogger.Debug($"[{Origen}] no se pudo revisar si «{vista}» abre: {ex.Message}"); return null; }
            if (consulta.Length > 0 && !VistasDiagnostico.FormularioExiste(consulta))
            {
                return "La pantalla de consulta «" + consulta + "» no existe en esta versión del sistema: el " +
                       "renglón no abriría.";
            }
            if (edicion.Length > 0 && !VistasDiagnostico.FormularioExiste(edicion))
            {
                return "La pantalla de edición «" + edicion + "» no existe en esta versión del sistema: el " +
                       "renglón no abriría.";
            }
            return "La vista «" + vista + "» no existe en la base: el renglón no abriría.";
        }

        // --- el cierre ---

        private void FrmPublicarVista_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing cancels a pending sample so its result is not applied to a closing form.
            CancelarMuestra();
        }

        // --- contenido y altura de ventana ---

        private void scrContenido_SizeChanged(object sender, EventArgs e) => AjustarAltos();

        /// <summary>
        /// Ajusta el alto de cada grupo visible al de su contenido; repite hasta tres veces si el ancho cambia
        /// al reacomodarse.
        /// </summary>
        private void AjustarAltos()
        {
            // Each visible section gets its frame height plus its table's preferred height at the
            // inner width; e.g. 170 high with 140 inside gives 30, plus 200 wanted gives 230.
            if (_ajustando || IsDisposed) { return; }
            _ajustando = true;
            try
            {
                // Resizing can show or hide the scrollbar and change the width, so up to three
                // passes run until the width stays the same.
                for (int pasada = 0; pasada < 3; pasada++)
                {
                    int ancho = tlpRaiz.Width;
                    tlpRaiz.SuspendLayout();
                    foreach (var (grupo, tabla) in new[]
                    {
                        (grpVista, tlpVista), (grpDonde, tlpDonde), (grpQuien, tlpQuien),
                        (grpFiltros, tlpFiltros), (grpAvanzadas, tlpAvanzadas),
                    })
                    {
                        if (!grupo.Visible) { continue; }
                        int ancho2 = grupo.DisplayRectangle.Width;
                        // A section with no inner width yet is skipped, since its preferred height
                        // would be meaningless.
                        if (ancho2 <= 0) { continue; }
                        int adorno = grupo.Height - grupo.DisplayRectangle.Height;
                        int alto = adorno + tabla.GetPreferredSize(new Size(ancho2, 0)).Height;
                        if (grupo.Height != alto) { grupo.Height = alto; }
                    }
                    tlpRaiz.ResumeLayout(true);
                    _anchoAjustado = tlpRaiz.Width;
                    if (tlpRaiz.Width == ancho) { return; }
                }
            }
            finally { _ajustando = false; }
        }

        // --- helpers ---

        private DataRow? FilaVista(string vista) => _tablaVistas.Rows.Cast<DataRow>()
            .FirstOrDefault(r => string.Equals((string)r["Vista"], vista, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns the list's spelling when a view matches by ClaveVista, so EditValue equals the
        /// ValueMember; otherwise adds it as unpublished.
        /// </summary>
        private string AsegurarVistaEnLista(string vista)
        {
            string clave = ClaveVista(vista);
            var fila = _tablaVistas.Rows.Cast<DataRow>().FirstOrDefault(r => ClaveVista((string)r["Vista"]) == clave);
            if (fila != null) { return (string)fila["Vista"]; }
            _tablaVistas.Rows.Add(vista, string.Empty, DBNull.Value);
            return vista;
        }

        /// <summary>
        /// Same rule for groups, matched by normalized name.
        /// </summary>
        private string AsegurarGrupoEnLista(string grupo)
        {
            string clave = PublicacionVista.Normalizar(grupo);
            if (_tablaGrupos.Rows.Cast<DataRow>().FirstOrDefault(r => PublicacionVista.Normalizar((string)r["Grupo"]) == clave)
                is { } fila)
            {
                return (string)fila["Grupo"];
            }
            _tablaGrupos.Rows.Add(grupo);
            return grupo;
        }

        /// <summary>Comparación de nombre de vista: los corchetes y el <c>dbo.</c> no distinguen.</summary>
        private static string ClaveVista(string? vista)
        {
            // Example: "[dbo].[VentasHora]" and "dbo.ventashora" both become "VENTASHORA"; only a
            // leading "dbo." is removed.
            string clave = (vista ?? string.Empty).Replace("[", string.Empty).Replace("]", string.Empty).Trim();
            if (clave.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) { clave = clave.Substring(4); }
            return clave.ToUpperInvariant();
        }

        /// <summary>
        /// Trims; blank or whitespace-only becomes null, e.g. "  x " gives "x".
        /// </summary>
        private static string? Vacio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Joins with commas and "ni" before the last: ["a"] gives "a", ["a","b","c"] gives "a, b
        /// ni c"; empty gives "".
        /// </summary>
        private static string Enumerar(IReadOnlyList<string> partes) => partes.Count <= 1 ? string.Concat(partes)
            : string.Join(", ", partes.Take(partes.Count - 1)) + " ni " + partes[partes.Count - 1];

        /// <summary>
        /// Builds an empty DataTable with the given column names and types.
        /// </summary>
        private static DataTable Tabla(params (string Nombre, Type Tipo)[] columnas)
        {
            var t = new DataTable();
            foreach (var (nombre, tipo) in columnas)
            {
                t.Columns.Add(nombre, tipo);
            }
            return t;
        }

        /// <summary>
        /// Static, assignable delegates: dialogs, group visibility and service creation go through
        /// these fields, shared by every instance.
        /// </summary>
        internal static Func<IWin32Window?, string, string, MessageBoxButtons, DialogResult> Preguntar = PreguntarConCuadro;
        internal static Func<string, bool> GrupoVisible = ModulosMenu.GrupoVisible;
        internal static Func<PublicacionVistaService> NuevoServicio = () => new PublicacionVistaService(null, null);
        /// <summary>
        /// OK-only messages get the information icon, any other button set the question icon.
        /// </summary>
        private static DialogResult PreguntarConCuadro(IWin32Window? owner, string texto, string titulo, MessageBoxButtons botones) =>
            XtraMessageBox.Show(owner, texto, titulo, botones,
                botones == MessageBoxButtons.OK ? MessageBoxIcon.Information : MessageBoxIcon.Question);

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a scrollable single-column table with the four numbered sections, the advanced
        /// button and the hidden advanced section, plus a bottom bar with the save warning, Guardar
        /// and Cancelar; sections start at fixed sizes that AjustarAltos later replaces.
        /// </summary>
        private void InitializeComponent()
        {
            scrContenido = new XtraScrollableControl();
            tlpRaiz = new TableLayoutPanel();
            grpVista = new GroupControl();
            tlpVista = new TableLayoutPanel();
            lblVista = new LabelControl();
            slkVista = new SearchLookUpEdit();
            slkVistaVista = new GridView();
            colVistaNombre = new GridColumn();
            colVistaMenu = new GridColumn();
            btnMuestra = new SimpleButton();
            lblColumnasRotulo = new LabelControl();
            lblColumnas = new LabelControl();
            lblMuestra = new LabelControl();
            grdMuestra = new GridControl();
            grvMuestra = new GridView();
            lblAvisoVista = new LabelControl();
            grpDonde = new GroupControl();
            tlpDonde = new TableLayoutPanel();
            lblNombre = new LabelControl();
            txtNombre = new TextEdit();
            lblGrupo = new LabelControl();
            lkpGrupo = new LookUpEdit();
            lblCajon = new LabelControl();
            cboCajon = new ComboBoxEdit();
            lblIcono = new LabelControl();
            lstIcono = new ImageListBoxControl();
            lblSeVeraAsi = new LabelControl();
            lblRutaModulo = new LabelControl();
            lblAvisoDonde = new LabelControl();
            grpQuien = new GroupControl();
            tlpQuien = new TableLayoutPanel();
            lblQuienGrupo = new LabelControl();
            chkPermiso = new CheckEdit();
            slkPermiso = new SearchLookUpEdit();
            slkPermisoVista = new GridView();
            colPermisoDescripcion = new GridColumn();
            colPermisoArea = new GridColumn();
            chkPersona = new CheckEdit();
            lkpPersona = new LookUpEdit();
            lblAvisoQuien = new LabelControl();
            grpFiltros = new GroupControl();
            tlpFiltros = new TableLayoutPanel();
            lblFiltrosAyuda = new LabelControl();
            grdFiltros = new GridControl();
            grvFiltros = new GridView();
            colFiltroUsar = new GridColumn();
            colFiltroEtiqueta = new GridColumn();
            colFiltroColumna = new GridColumn();
            repUsar = new RepositoryItemCheckEdit();
            repColumna = new RepositoryItemComboBox();
            lblFiltrosFijosRotulo = new LabelControl();
            lblFiltrosFijos = new LabelControl();
            btnFiltrosFijos = new SimpleButton();
            lblAvisoFiltros = new LabelControl();
            btnAvanzadas = new SimpleButton();
            grpAvanzadas = new GroupControl();
            tlpAvanzadas = new TableLayoutPanel();
            lblFormConsulta = new LabelControl();
            txtFormConsulta = new TextEdit();
            lblFormEdicion = new LabelControl();
            txtFormEdicion = new TextEdit();
            lblTipoConsulta = new LabelControl();
            cboTipoConsulta = new ComboBoxEdit();
            lblClave = new LabelControl();
            txtClave = new TextEdit();
            chkFiltraTienda = new CheckEdit();
            lblHerramientas = new LabelControl();
            lstHerramientas = new CheckedListBoxControl();
            lblPosicion = new LabelControl();
            lkpPosicion = new LookUpEdit();
            lblAvisoAvanzadas = new LabelControl();
            tlpPie = new TableLayoutPanel();
            lblAvisoGuardar = new LabelControl();
            btnGuardar = new SimpleButton();
            btnCancelar = new SimpleButton();
            scrContenido.SuspendLayout();
            tlpRaiz.SuspendLayout();
            ((ISupportInitialize)grpVista).BeginInit();
            grpVista.SuspendLayout();
            tlpVista.SuspendLayout();
            ((ISupportInitialize)slkVista.Properties).BeginInit();
            ((ISupportInitialize)slkVistaVista).BeginInit();
            ((ISupportInitialize)grdMuestra).BeginInit();
            ((ISupportInitialize)grvMuestra).BeginInit();
            ((ISupportInitialize)grpDonde).BeginInit();
            grpDonde.SuspendLayout();
            tlpDonde.SuspendLayout();
            ((ISupportInitialize)txtNombre.Properties).BeginInit();
            ((ISupportInitialize)lkpGrupo.Properties).BeginInit();
            ((ISupportInitialize)cboCajon.Properties).BeginInit();
            ((ISupportInitialize)lstIcono).BeginInit();
            ((ISupportInitialize)grpQuien).BeginInit();
            grpQuien.SuspendLayout();
            tlpQuien.SuspendLayout();
            ((ISupportInitialize)chkPermiso.Properties).BeginInit();
            ((ISupportInitialize)slkPermiso.Properties).BeginInit();
            ((ISupportInitialize)slkPermisoVista).BeginInit();
            ((ISupportInitialize)chkPersona.Properties).BeginInit();
            ((ISupportInitialize)lkpPersona.Properties).BeginInit();
            ((ISupportInitialize)grpFiltros).BeginInit();
            grpFiltros.SuspendLayout();
            tlpFiltros.SuspendLayout();
            ((ISupportInitialize)grdFiltros).BeginInit();
            ((ISupportInitialize)grvFiltros).BeginInit();
            ((ISupportInitialize)repUsar).BeginInit();
            ((ISupportInitialize)repColumna).BeginInit();
            ((ISupportInitialize)grpAvanzadas).BeginInit();
            grpAvanzadas.SuspendLayout();
            tlpAvanzadas.SuspendLayout();
            ((ISupportInitialize)txtFormConsulta.Properties).BeginInit();
            ((ISupportInitialize)txtFormEdicion.Properties).BeginInit();
            ((ISupportInitialize)cboTipoConsulta.Properties).BeginInit();
            ((ISupportInitialize)txtClave.Properties).BeginInit();
            ((ISupportInitialize)chkFiltraTienda.Properties).BeginInit();
            ((ISupportInitialize)lstHerramientas).BeginInit();
            ((ISupportInitialize)lkpPosicion.Properties).BeginInit();
            tlpPie.SuspendLayout();
            SuspendLayout();
            //
            // scrContenido
            //
            scrContenido.AutoScroll = true;
            scrContenido.Controls.Add(tlpRaiz);
            scrContenido.Dock = DockStyle.Fill;
            scrContenido.Name = "scrContenido";
            scrContenido.Size = new Size(880, 652);
            scrContenido.TabIndex = 0;
            scrContenido.SizeChanged += scrContenido_SizeChanged;
            //
            // tlpRaiz
            //
            tlpRaiz.AutoSize = true;
            tlpRaiz.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpRaiz.ColumnCount = 1;
            tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpRaiz.Controls.Add(grpVista, 0, 0);
            tlpRaiz.Controls.Add(grpDonde, 0, 1);
            tlpRaiz.Controls.Add(grpQuien, 0, 2);
            tlpRaiz.Controls.Add(grpFiltros, 0, 3);
            tlpRaiz.Controls.Add(btnAvanzadas, 0, 4);
            tlpRaiz.Controls.Add(grpAvanzadas, 0, 5);
            tlpRaiz.Dock = DockStyle.Top;
            tlpRaiz.Name = "tlpRaiz";
            tlpRaiz.Padding = new Padding(12, 12, 12, 4);
            tlpRaiz.RowCount = 6;
            for (int i = 0; i < 6; i++) { tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
            tlpRaiz.Size = new Size(880, 900);
            tlpRaiz.TabIndex = 0;
            //
            // grpVista
            //
            grpVista.Controls.Add(tlpVista);
            grpVista.Dock = DockStyle.Fill;
            grpVista.Margin = new Padding(0, 0, 0, 10);
            grpVista.Name = "grpVista";
            grpVista.Size = new Size(856, 170);
            grpVista.TabIndex = 0;
            grpVista.Text = "1   ¿Qué vista de la base?";
            //
            // tlpVista
            //
            tlpVista.ColumnCount = 3;
            tlpVista.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            tlpVista.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpVista.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpVista.Controls.Add(lblVista, 0, 0);
            tlpVista.Controls.Add(slkVista, 1, 0);
            tlpVista.Controls.Add(btnMuestra, 2, 0);
            tlpVista.Controls.Add(lblColumnasRotulo, 0, 1);
            tlpVista.Controls.Add(lblColumnas, 1, 1);
            tlpVista.Controls.Add(lblMuestra, 1, 2);
            tlpVista.Controls.Add(grdMuestra, 0, 3);
            tlpVista.Controls.Add(lblAvisoVista, 0, 4);
            tlpVista.Dock = DockStyle.Fill;
            tlpVista.Name = "tlpVista";
            tlpVista.Padding = new Padding(8, 6, 8, 8);
            tlpVista.RowCount = 5;
            for (int i = 0; i < 5; i++) { tlpVista.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
            tlpVista.SetColumnSpan(lblColumnas, 2);
            tlpVista.SetColumnSpan(lblMuestra, 2);
            tlpVista.SetColumnSpan(grdMuestra, 3);
            tlpVista.SetColumnSpan(lblAvisoVista, 3);
            tlpVista.Size = new Size(852, 140);
            tlpVista.TabIndex = 0;
            //
            // lblVista
            //
            lblVista.Anchor = AnchorStyles.Left;
            lblVista.Margin = new Padding(0, 4, 8, 4);
            lblVista.Name = "lblVista";
            lblVista.Size = new Size(90, 15);
            lblVista.TabIndex = 0;
            lblVista.Text = "Vista de la base:";
            //
            // slkVista
            //
            slkVista.Dock = DockStyle.Fill;
            slkVista.Margin = new Padding(0, 4, 8, 4);
            slkVista.Name = "slkVista";
            slkVista.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            slkVista.Properties.DisplayMember = "Vista";
            slkVista.Properties.NullText = "";
            slkVista.Properties.NullValuePrompt = "Busque la vista por su nombre";
            slkVista.Properties.PopupView = slkVistaVista;
            slkVista.Properties.ValueMember = "Vista";
            slkVista.Size = new Size(500, 20);
            slkVista.TabIndex = 1;
            slkVista.EditValueChanged += slkVista_EditValueChanged;
            //
            // slkVistaVista
            //
            slkVistaVista.Columns.AddRange(new GridColumn[] { colVistaNombre, colVistaMenu });
            slkVistaVista.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            slkVistaVista.Name = "slkVistaVista";
            slkVistaVista.OptionsSelection.EnableAppearanceFocusedCell = false;
            slkVistaVista.OptionsView.ShowGroupPanel = false;
            //
            // colVistaNombre
            //
            colVistaNombre.Caption = "Vista";
            colVistaNombre.FieldName = "Vista";
            colVistaNombre.Name = "colVistaNombre";
            colVistaNombre.Visible = true;
            colVistaNombre.VisibleIndex = 0;
            //
            // colVistaMenu
            //
            colVistaMenu.Caption = "Ya en el menú";
            colVistaMenu.FieldName = "YaEnMenu";
            colVistaMenu.Name = "colVistaMenu";
            colVistaMenu.Visible = true;
            colVistaMenu.VisibleIndex = 1;
            //
            // btnMuestra
            //
            btnMuestra.Anchor = AnchorStyles.Left;
            btnMuestra.Margin = new Padding(0, 4, 0, 4);
            btnMuestra.Name = "btnMuestra";
            btnMuestra.Size = new Size(130, 30);
            btnMuestra.TabIndex = 2;
            btnMuestra.Text = "Ver una muestra";
            btnMuestra.Click += btnMuestra_Click;
            //
            // lblColumnasRotulo
            //
            lblColumnasRotulo.Anchor = AnchorStyles.Left;
            lblColumnasRotulo.Margin = new Padding(0, 4, 8, 4);
            lblColumnasRotulo.Name = "lblColumnasRotulo";
            lblColumnasRotulo.Size = new Size(55, 15);
            lblColumnasRotulo.TabIndex = 3;
            lblColumnasRotulo.Text = "Columnas:";
            //
            // lblColumnas
            //
            lblColumnas.Appearance.Options.UseTextOptions = true;
            lblColumnas.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblColumnas.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblColumnas.Dock = DockStyle.Fill;
            lblColumnas.Margin = new Padding(0, 4, 0, 4);
            lblColumnas.Name = "lblColumnas";
            lblColumnas.Size = new Size(660, 15);
            lblColumnas.TabIndex = 4;
            lblColumnas.Text = "Elija la vista para ver sus columnas.";
            //
            // lblMuestra
            //
            lblMuestra.Appearance.Options.UseTextOptions = true;
            lblMuestra.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblMuestra.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblMuestra.Dock = DockStyle.Fill;
            lblMuestra.Margin = new Padding(0, 4, 0, 4);
            lblMuestra.Name = "lblMuestra";
            lblMuestra.Size = new Size(660, 15);
            lblMuestra.TabIndex = 5;
            lblMuestra.Visible = false;
            //
            // grdMuestra
            //
            grdMuestra.Dock = DockStyle.Fill;
            grdMuestra.MainView = grvMuestra;
            grdMuestra.Margin = new Padding(0, 4, 0, 4);
            grdMuestra.Name = "grdMuestra";
            grdMuestra.Size = new Size(836, 150);
            grdMuestra.TabIndex = 6;
            grdMuestra.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { grvMuestra });
            grdMuestra.Visible = false;
            //
            // grvMuestra
            //
            grvMuestra.GridControl = grdMuestra;
            grvMuestra.Name = "grvMuestra";
            grvMuestra.OptionsBehavior.Editable = false;
            grvMuestra.OptionsView.ColumnAutoWidth = false;
            grvMuestra.OptionsView.ShowGroupPanel = false;
            grvMuestra.OptionsView.ShowIndicator = false;
            //
            // lblAvisoVista
            //
            lblAvisoVista.Appearance.Options.UseTextOptions = true;
            lblAvisoVista.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblAvisoVista.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAvisoVista.Dock = DockStyle.Fill;
            lblAvisoVista.Margin = new Padding(0, 6, 0, 0);
            lblAvisoVista.Name = "lblAvisoVista";
            lblAvisoVista.Padding = new Padding(8, 6, 8, 6);
            lblAvisoVista.Size = new Size(836, 27);
            lblAvisoVista.TabIndex = 7;
            lblAvisoVista.Visible = false;
            //
            // grpDonde
            //
            grpDonde.Controls.Add(tlpDonde);
            grpDonde.Dock = DockStyle.Fill;
            grpDonde.Margin = new Padding(0, 0, 0, 10);
            grpDonde.Name = "grpDonde";
            grpDonde.Size = new Size(856, 300);
            grpDonde.TabIndex = 1;
            grpDonde.Text = "2   ¿Cómo se llama y dónde aparece?";
            //
            // tlpDonde
            //
            tlpDonde.ColumnCount = 2;
            tlpDonde.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            tlpDonde.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpDonde.Controls.Add(lblNombre, 0, 0);
            tlpDonde.Controls.Add(txtNombre, 1, 0);
            tlpDonde.Controls.Add(lblGrupo, 0, 1);
            tlpDonde.Controls.Add(lkpGrupo, 1, 1);
            tlpDonde.Controls.Add(lblCajon, 0, 2);
            tlpDonde.Controls.Add(cboCajon, 1, 2);
            tlpDonde.Controls.Add(lblIcono, 0, 3);
            tlpDonde.Controls.Add(lstIcono, 1, 3);
            tlpDonde.Controls.Add(lblSeVeraAsi, 1, 4);
            tlpDonde.Controls.Add(lblRutaModulo, 1, 5);
            tlpDonde.Controls.Add(lblAvisoDonde, 0, 6);
            tlpDonde.Dock = DockStyle.Fill;
            tlpDonde.Name = "tlpDonde";
            tlpDonde.Padding = new Padding(8, 6, 8, 8);
            tlpDonde.RowCount = 7;
            for (int i = 0; i < 7; i++) { tlpDonde.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
            tlpDonde.SetColumnSpan(lblAvisoDonde, 2);
            tlpDonde.Size = new Size(852, 270);
            tlpDonde.TabIndex = 0;
            //
            // lblNombre
            //
            lblNombre.Anchor = AnchorStyles.Left;
            lblNombre.Margin = new Padding(0, 4, 8, 4);
            lblNombre.Name = "lblNombre";
            lblNombre.Size = new Size(105, 15);
            lblNombre.TabIndex = 0;
            lblNombre.Text = "Nombre en el menú:";
            //
            // txtNombre
            //
            txtNombre.Dock = DockStyle.Fill;
            txtNombre.Margin = new Padding(0, 4, 0, 4);
            txtNombre.Name = "txtNombre";
            txtNombre.Properties.MaxLength = 200;
            txtNombre.Properties.NullValuePrompt = "El nombre con que lo buscará quien lo use, por ejemplo «Ventas por hora»";
            txtNombre.Size = new Size(660, 20);
            txtNombre.TabIndex = 1;
            txtNombre.EditValueChanged += Captura_Cambio;
            //
            // lblGrupo
            //
            lblGrupo.Anchor = AnchorStyles.Left;
            lblGrupo.Margin = new Padding(0, 4, 8, 4);
            lblGrupo.Name = "lblGrupo";
            lblGrupo.Size = new Size(37, 15);
            lblGrupo.TabIndex = 2;
            lblGrupo.Text = "Grupo:";
            //
            // lkpGrupo
            //
            lkpGrupo.Dock = DockStyle.Fill;
            lkpGrupo.Margin = new Padding(0, 4, 0, 4);
            lkpGrupo.Name = "lkpGrupo";
            lkpGrupo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpGrupo.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Grupo", "Grupo") });
            lkpGrupo.Properties.DisplayMember = "Grupo";
            lkpGrupo.Properties.DropDownRows = 18;
            lkpGrupo.Properties.NullText = "";
            lkpGrupo.Properties.NullValuePrompt = "Elija el grupo del menú";
            lkpGrupo.Properties.ShowFooter = false;
            lkpGrupo.Properties.ShowHeader = false;
            lkpGrupo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            lkpGrupo.Properties.ValueMember = "Grupo";
            lkpGrupo.Size = new Size(660, 20);
            lkpGrupo.TabIndex = 3;
            lkpGrupo.EditValueChanged += lkpGrupo_EditValueChanged;
            //
            // lblCajon
            //
            lblCajon.Anchor = AnchorStyles.Left;
            lblCajon.Margin = new Padding(0, 4, 8, 4);
            lblCajon.Name = "lblCajon";
            lblCajon.Size = new Size(35, 15);
            lblCajon.TabIndex = 4;
            lblCajon.Text = "Cajón:";
            //
            // cboCajon
            //
            cboCajon.Dock = DockStyle.Fill;
            cboCajon.Margin = new Padding(0, 4, 0, 4);
            cboCajon.Name = "cboCajon";
            cboCajon.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboCajon.Properties.DropDownRows = 14;
            cboCajon.Properties.MaxLength = 120;
            cboCajon.Properties.NullValuePrompt = "Elija un cajón del grupo o escriba uno nuevo; vacío = suelto";
            cboCajon.Size = new Size(660, 20);
            cboCajon.TabIndex = 5;
            cboCajon.EditValueChanged += cboCajon_EditValueChanged;
            //
            // lblIcono
            //
            lblIcono.Anchor = AnchorStyles.Left;
            lblIcono.Margin = new Padding(0, 4, 8, 4);
            lblIcono.Name = "lblIcono";
            lblIcono.Size = new Size(34, 15);
            lblIcono.TabIndex = 6;
            lblIcono.Text = "Icono:";
            //
            // lstIcono
            //
            lstIcono.ColumnWidth = 150;
            lstIcono.Dock = DockStyle.Fill;
            lstIcono.HotTrackItems = true;
            lstIcono.Margin = new Padding(0, 4, 0, 4);
            lstIcono.MultiColumn = true;
            lstIcono.Name = "lstIcono";
            lstIcono.Size = new Size(660, 104);
            lstIcono.TabIndex = 7;
            lstIcono.SelectedIndexChanged += Captura_Cambio;
            //
            // lblSeVeraAsi
            //
            lblSeVeraAsi.Appearance.Options.UseTextOptions = true;
            lblSeVeraAsi.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblSeVeraAsi.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblSeVeraAsi.Dock = DockStyle.Fill;
            lblSeVeraAsi.ImageAlignToText = ImageAlignToText.LeftCenter;
            lblSeVeraAsi.IndentBetweenImageAndText = 6;
            lblSeVeraAsi.Margin = new Padding(0, 8, 0, 4);
            lblSeVeraAsi.Name = "lblSeVeraAsi";
            lblSeVeraAsi.Size = new Size(660, 20);
            lblSeVeraAsi.TabIndex = 8;
            lblSeVeraAsi.Text = "Se verá así: …";
            //
            // lblRutaModulo
            //
            lblRutaModulo.Appearance.Options.UseTextOptions = true;
            lblRutaModulo.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblRutaModulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblRutaModulo.Dock = DockStyle.Fill;
            lblRutaModulo.Margin = new Padding(0, 0, 0, 4);
            lblRutaModulo.Name = "lblRutaModulo";
            lblRutaModulo.Size = new Size(660, 15);
            lblRutaModulo.TabIndex = 9;
            lblRutaModulo.Visible = false;
            //
            // lblAvisoDonde
            //
            lblAvisoDonde.Appearance.Options.UseTextOptions = true;
            lblAvisoDonde.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblAvisoDonde.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAvisoDonde.Dock = DockStyle.Fill;
            lblAvisoDonde.Margin = new Padding(0, 6, 0, 0);
            lblAvisoDonde.Name = "lblAvisoDonde";
            lblAvisoDonde.Padding = new Padding(8, 6, 8, 6);
            lblAvisoDonde.Size = new Size(836, 27);
            lblAvisoDonde.TabIndex = 10;
            lblAvisoDonde.Visible = false;
            //
            // grpQuien
            //
            grpQuien.Controls.Add(tlpQuien);
            grpQuien.Dock = DockStyle.Fill;
            grpQuien.Margin = new Padding(0, 0, 0, 10);
            grpQuien.Name = "grpQuien";
            grpQuien.Size = new Size(856, 150);
            grpQuien.TabIndex = 2;
            grpQuien.Text = "3   ¿Quién la ve?";
            //
            // tlpQuien
            //
            tlpQuien.ColumnCount = 2;
            tlpQuien.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            tlpQuien.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpQuien.Controls.Add(lblQuienGrupo, 0, 0);
            tlpQuien.Controls.Add(chkPermiso, 0, 1);
            tlpQuien.Controls.Add(slkPermiso, 1, 1);
            tlpQuien.Controls.Add(chkPersona, 0, 2);
            tlpQuien.Controls.Add(lkpPersona, 1, 2);
            tlpQuien.Controls.Add(lblAvisoQuien, 0, 3);
            tlpQuien.Dock = DockStyle.Fill;
            tlpQuien.Name = "tlpQuien";
            tlpQuien.Padding = new Padding(8, 6, 8, 8);
            tlpQuien.RowCount = 4;
            for (int i = 0; i < 4; i++) { tlpQuien.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
            tlpQuien.SetColumnSpan(lblQuienGrupo, 2);
            tlpQuien.SetColumnSpan(lblAvisoQuien, 2);
            tlpQuien.Size = new Size(852, 120);
            tlpQuien.TabIndex = 0;
            //
            // lblQuienGrupo
            //
            lblQuienGrupo.Appearance.Options.UseTextOptions = true;
            lblQuienGrupo.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblQuienGrupo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblQuienGrupo.Dock = DockStyle.Fill;
            lblQuienGrupo.Margin = new Padding(0, 4, 0, 6);
            lblQuienGrupo.Name = "lblQuienGrupo";
            lblQuienGrupo.Size = new Size(836, 15);
            lblQuienGrupo.TabIndex = 0;
            lblQuienGrupo.Text = "La ve quien tiene permiso para ver el grupo del menú.";
            //
            // chkPermiso
            //
            chkPermiso.Dock = DockStyle.Fill;
            chkPermiso.Margin = new Padding(0, 4, 8, 4);
            chkPermiso.Name = "chkPermiso";
            chkPermiso.Properties.Caption = "Además, pide el permiso:";
            chkPermiso.Size = new Size(162, 20);
            chkPermiso.TabIndex = 1;
            chkPermiso.CheckedChanged += chkPermiso_CheckedChanged;
            //
            // slkPermiso
            //
            slkPermiso.Dock = DockStyle.Fill;
            slkPermiso.Enabled = false;
            slkPermiso.Margin = new Padding(0, 4, 0, 4);
            slkPermiso.Name = "slkPermiso";
            slkPermiso.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            slkPermiso.Properties.DisplayMember = "Descripcion";
            slkPermiso.Properties.NullText = "";
            slkPermiso.Properties.NullValuePrompt = "Busque el permiso por lo que permite";
            slkPermiso.Properties.PopupView = slkPermisoVista;
            slkPermiso.Properties.ValueMember = "Clave";
            slkPermiso.Size = new Size(660, 20);
            slkPermiso.TabIndex = 2;
            slkPermiso.EditValueChanged += Captura_Cambio;
            //
            // slkPermisoVista
            //
            slkPermisoVista.Columns.AddRange(new GridColumn[] { colPermisoDescripcion, colPermisoArea });
            slkPermisoVista.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            slkPermisoVista.Name = "slkPermisoVista";
            slkPermisoVista.OptionsSelection.EnableAppearanceFocusedCell = false;
            slkPermisoVista.OptionsView.ShowGroupPanel = false;
            //
            // colPermisoDescripcion
            //
            colPermisoDescripcion.Caption = "Permiso";
            colPermisoDescripcion.FieldName = "Descripcion";
            colPermisoDescripcion.Name = "colPermisoDescripcion";
            colPermisoDescripcion.Visible = true;
            colPermisoDescripcion.VisibleIndex = 0;
            //
            // colPermisoArea
            //
            colPermisoArea.Caption = "Área";
            colPermisoArea.FieldName = "Area";
            colPermisoArea.Name = "colPermisoArea";
            colPermisoArea.Visible = true;
            colPermisoArea.VisibleIndex = 1;
            //
            // chkPersona
            //
            chkPersona.Dock = DockStyle.Fill;
            chkPersona.Margin = new Padding(0, 4, 8, 4);
            chkPersona.Name = "chkPersona";
            chkPersona.Properties.Caption = "Solo esta persona:";
            chkPersona.Size = new Size(162, 20);
            chkPersona.TabIndex = 3;
            chkPersona.CheckedChanged += chkPersona_CheckedChanged;
            //
            // lkpPersona
            //
            lkpPersona.Dock = DockStyle.Fill;
            lkpPersona.Enabled = false;
            lkpPersona.Margin = new Padding(0, 4, 0, 4);
            lkpPersona.Name = "lkpPersona";
            lkpPersona.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpPersona.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Nombre") });
            lkpPersona.Properties.DisplayMember = "Nombre";
            lkpPersona.Properties.DropDownRows = 14;
            lkpPersona.Properties.NullText = "";
            lkpPersona.Properties.NullValuePrompt = "Escriba el nombre de la persona";
            lkpPersona.Properties.SearchMode = SearchMode.AutoFilter;
            lkpPersona.Properties.ShowFooter = false;
            lkpPersona.Properties.ShowHeader = false;
            lkpPersona.Properties.ValueMember = "IdUsuario";
            lkpPersona.Size = new Size(660, 20);
            lkpPersona.TabIndex = 4;
            lkpPersona.EditValueChanged += lkpPersona_EditValueChanged;
            //
            // lblAvisoQuien
            //
            lblAvisoQuien.Appearance.Options.UseTextOptions = true;
            lblAvisoQuien.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblAvisoQuien.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAvisoQuien.Dock = DockStyle.Fill;
            lblAvisoQuien.Margin = new Padding(0, 6, 0, 0);
            lblAvisoQuien.Name = "lblAvisoQuien";
            lblAvisoQuien.Padding = new Padding(8, 6, 8, 6);
            lblAvisoQuien.Size = new Size(836, 27);
            lblAvisoQuien.TabIndex = 5;
            lblAvisoQuien.Visible = false;
            //
            // grpFiltros
            //
            grpFiltros.Controls.Add(tlpFiltros);
            grpFiltros.Dock = DockStyle.Fill;
            grpFiltros.Margin = new Padding(0, 0, 0, 10);
            grpFiltros.Name = "grpFiltros";
            grpFiltros.Size = new Size(856, 260);
            grpFiltros.TabIndex = 3;
            grpFiltros.Text = "4   ¿Qué filtros ofrece?";
            //
            // tlpFiltros
            //
            tlpFiltros.ColumnCount = 3;
            tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpFiltros.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpFiltros.Controls.Add(lblFiltrosAyuda, 0, 0);
            tlpFiltros.Controls.Add(grdFiltros, 0, 1);
            tlpFiltros.Controls.Add(lblFiltrosFijosRotulo, 0, 2);
            tlpFiltros.Controls.Add(lblFiltrosFijos, 1, 2);
            tlpFiltros.Controls.Add(btnFiltrosFijos, 2, 2);
            tlpFiltros.Controls.Add(lblAvisoFiltros, 0, 3);
            tlpFiltros.Dock = DockStyle.Fill;
            tlpFiltros.Name = "tlpFiltros";
            tlpFiltros.Padding = new Padding(8, 6, 8, 8);
            tlpFiltros.RowCount = 4;
            for (int i = 0; i < 4; i++) { tlpFiltros.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
            tlpFiltros.SetColumnSpan(lblFiltrosAyuda, 3);
            tlpFiltros.SetColumnSpan(grdFiltros, 3);
            tlpFiltros.SetColumnSpan(lblAvisoFiltros, 3);
            tlpFiltros.Size = new Size(852, 230);
            tlpFiltros.TabIndex = 0;
            //
            // lblFiltrosAyuda
            //
            lblFiltrosAyuda.Appearance.Options.UseTextOptions = true;
            lblFiltrosAyuda.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblFiltrosAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblFiltrosAyuda.Dock = DockStyle.Fill;
            lblFiltrosAyuda.Margin = new Padding(0, 4, 0, 6);
            lblFiltrosAyuda.Name = "lblFiltrosAyuda";
            lblFiltrosAyuda.Size = new Size(836, 15);
            lblFiltrosAyuda.TabIndex = 0;
            lblFiltrosAyuda.Text = "Marque los filtros que ofrecerá la consulta y la columna de la vista con la que filtra cada uno.";
            //
            // grdFiltros
            //
            grdFiltros.Dock = DockStyle.Fill;
            grdFiltros.MainView = grvFiltros;
            grdFiltros.Margin = new Padding(0, 0, 0, 6);
            grdFiltros.Name = "grdFiltros";
            grdFiltros.RepositoryItems.AddRange(new RepositoryItem[] { repUsar, repColumna });
            grdFiltros.Size = new Size(836, 150);
            grdFiltros.TabIndex = 1;
            grdFiltros.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { grvFiltros });
            //
            // grvFiltros
            //
            grvFiltros.Columns.AddRange(new GridColumn[] { colFiltroUsar, colFiltroEtiqueta, colFiltroColumna });
            grvFiltros.GridControl = grdFiltros;
            grvFiltros.Name = "grvFiltros";
            grvFiltros.OptionsCustomization.AllowFilter = false;
            grvFiltros.OptionsCustomization.AllowGroup = false;
            grvFiltros.OptionsCustomization.AllowSort = false;
            grvFiltros.OptionsView.ShowGroupPanel = false;
            grvFiltros.OptionsView.ShowIndicator = false;
            //
            // colFiltroUsar
            //
            colFiltroUsar.Caption = "Ofrecer";
            colFiltroUsar.ColumnEdit = repUsar;
            colFiltroUsar.FieldName = "Usar";
            colFiltroUsar.Name = "colFiltroUsar";
            colFiltroUsar.Visible = true;
            colFiltroUsar.VisibleIndex = 0;
            colFiltroUsar.Width = 70;
            //
            // colFiltroEtiqueta
            //
            colFiltroEtiqueta.Caption = "Filtro";
            colFiltroEtiqueta.FieldName = "Filtro";
            colFiltroEtiqueta.Name = "colFiltroEtiqueta";
            colFiltroEtiqueta.OptionsColumn.AllowEdit = false;
            colFiltroEtiqueta.OptionsColumn.AllowFocus = false;
            colFiltroEtiqueta.Visible = true;
            colFiltroEtiqueta.VisibleIndex = 1;
            colFiltroEtiqueta.Width = 200;
            //
            // colFiltroColumna
            //
            colFiltroColumna.Caption = "Columna de la vista";
            colFiltroColumna.ColumnEdit = repColumna;
            colFiltroColumna.FieldName = "Columna";
            colFiltroColumna.Name = "colFiltroColumna";
            colFiltroColumna.Visible = true;
            colFiltroColumna.VisibleIndex = 2;
            colFiltroColumna.Width = 300;
            //
            // repUsar
            //
            repUsar.AutoHeight = false;
            repUsar.Name = "repUsar";
            repUsar.EditValueChanged += repUsar_EditValueChanged;
            //
            // repColumna
            //
            repColumna.AutoHeight = false;
            repColumna.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            repColumna.Name = "repColumna";
            repColumna.TextEditStyle = TextEditStyles.DisableTextEditor;
            //
            // lblFiltrosFijosRotulo
            //
            lblFiltrosFijosRotulo.Anchor = AnchorStyles.Left;
            lblFiltrosFijosRotulo.Margin = new Padding(0, 4, 8, 4);
            lblFiltrosFijosRotulo.Name = "lblFiltrosFijosRotulo";
            lblFiltrosFijosRotulo.Size = new Size(65, 15);
            lblFiltrosFijosRotulo.TabIndex = 2;
            lblFiltrosFijosRotulo.Text = "Filtros fijos:";
            //
            // lblFiltrosFijos
            //
            lblFiltrosFijos.Appearance.Options.UseTextOptions = true;
            lblFiltrosFijos.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblFiltrosFijos.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblFiltrosFijos.Dock = DockStyle.Fill;
            lblFiltrosFijos.Margin = new Padding(0, 8, 8, 4);
            lblFiltrosFijos.Name = "lblFiltrosFijos";
            lblFiltrosFijos.Size = new Size(530, 15);
            lblFiltrosFijos.TabIndex = 3;
            lblFiltrosFijos.Text = "Ninguno";
            //
            // btnFiltrosFijos
            //
            btnFiltrosFijos.Anchor = AnchorStyles.Left;
            btnFiltrosFijos.Margin = new Padding(0, 4, 0, 4);
            btnFiltrosFijos.Name = "btnFiltrosFijos";
            btnFiltrosFijos.Size = new Size(130, 30);
            btnFiltrosFijos.TabIndex = 4;
            btnFiltrosFijos.Text = "Agregar…";
            btnFiltrosFijos.Click += btnFiltrosFijos_Click;
            //
            // lblAvisoFiltros
            //
            lblAvisoFiltros.Appearance.Options.UseTextOptions = true;
            lblAvisoFiltros.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblAvisoFiltros.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAvisoFiltros.Dock = DockStyle.Fill;
            lblAvisoFiltros.Margin = new Padding(0, 6, 0, 0);
            lblAvisoFiltros.Name = "lblAvisoFiltros";
            lblAvisoFiltros.Padding = new Padding(8, 6, 8, 6);
            lblAvisoFiltros.Size = new Size(836, 27);
            lblAvisoFiltros.TabIndex = 5;
            lblAvisoFiltros.Visible = false;
            //
            // btnAvanzadas
            //
            btnAvanzadas.Anchor = AnchorStyles.Left;
            btnAvanzadas.Margin = new Padding(0, 0, 0, 10);
            btnAvanzadas.Name = "btnAvanzadas";
            btnAvanzadas.Size = new Size(220, 30);
            btnAvanzadas.TabIndex = 4;
            btnAvanzadas.Text = "Mostrar opciones avanzadas";
            btnAvanzadas.Click += btnAvanzadas_Click;
            //
            // grpAvanzadas
            //
            grpAvanzadas.Controls.Add(tlpAvanzadas);
            grpAvanzadas.Dock = DockStyle.Fill;
            grpAvanzadas.Margin = new Padding(0, 0, 0, 10);
            grpAvanzadas.Name = "grpAvanzadas";
            grpAvanzadas.Size = new Size(856, 320);
            grpAvanzadas.TabIndex = 5;
            grpAvanzadas.Text = "Opciones avanzadas";
            grpAvanzadas.Visible = false;
            //
            // tlpAvanzadas
            //
            tlpAvanzadas.ColumnCount = 2;
            tlpAvanzadas.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            tlpAvanzadas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpAvanzadas.Controls.Add(lblFormConsulta, 0, 0);
            tlpAvanzadas.Controls.Add(txtFormConsulta, 1, 0);
            tlpAvanzadas.Controls.Add(lblFormEdicion, 0, 1);
            tlpAvanzadas.Controls.Add(txtFormEdicion, 1, 1);
            tlpAvanzadas.Controls.Add(lblTipoConsulta, 0, 2);
            tlpAvanzadas.Controls.Add(cboTipoConsulta, 1, 2);
            tlpAvanzadas.Controls.Add(lblClave, 0, 3);
            tlpAvanzadas.Controls.Add(txtClave, 1, 3);
            tlpAvanzadas.Controls.Add(chkFiltraTienda, 1, 4);
            tlpAvanzadas.Controls.Add(lblHerramientas, 0, 5);
            tlpAvanzadas.Controls.Add(lstHerramientas, 1, 5);
            tlpAvanzadas.Controls.Add(lblPosicion, 0, 6);
            tlpAvanzadas.Controls.Add(lkpPosicion, 1, 6);
            tlpAvanzadas.Controls.Add(lblAvisoAvanzadas, 0, 7);
            tlpAvanzadas.Dock = DockStyle.Fill;
            tlpAvanzadas.Name = "tlpAvanzadas";
            tlpAvanzadas.Padding = new Padding(8, 6, 8, 8);
            tlpAvanzadas.RowCount = 8;
            for (int i = 0; i < 8; i++) { tlpAvanzadas.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
            tlpAvanzadas.SetColumnSpan(lblAvisoAvanzadas, 2);
            tlpAvanzadas.Size = new Size(852, 290);
            tlpAvanzadas.TabIndex = 0;
            //
            // lblFormConsulta
            //
            lblFormConsulta.Anchor = AnchorStyles.Left;
            lblFormConsulta.Margin = new Padding(0, 4, 8, 4);
            lblFormConsulta.Name = "lblFormConsulta";
            lblFormConsulta.Size = new Size(115, 15);
            lblFormConsulta.TabIndex = 0;
            lblFormConsulta.Text = "Pantalla de consulta:";
            //
            // txtFormConsulta
            //
            txtFormConsulta.Dock = DockStyle.Fill;
            txtFormConsulta.Margin = new Padding(0, 4, 0, 4);
            txtFormConsulta.Name = "txtFormConsulta";
            txtFormConsulta.Properties.MaxLength = 200;
            txtFormConsulta.Properties.NullValuePrompt = "Vacío: la consulta genérica abre la vista";
            txtFormConsulta.Size = new Size(660, 20);
            txtFormConsulta.TabIndex = 1;
            txtFormConsulta.EditValueChanged += Captura_Cambio;
            //
            // lblFormEdicion
            //
            lblFormEdicion.Anchor = AnchorStyles.Left;
            lblFormEdicion.Margin = new Padding(0, 4, 8, 4);
            lblFormEdicion.Name = "lblFormEdicion";
            lblFormEdicion.Size = new Size(110, 15);
            lblFormEdicion.TabIndex = 2;
            lblFormEdicion.Text = "Pantalla de edición:";
            //
            // txtFormEdicion
            //
            txtFormEdicion.Dock = DockStyle.Fill;
            txtFormEdicion.Margin = new Padding(0, 4, 0, 4);
            txtFormEdicion.Name = "txtFormEdicion";
            txtFormEdicion.Properties.MaxLength = 200;
            txtFormEdicion.Properties.NullValuePrompt = "Vacío: el renglón no abre una pantalla de edición";
            txtFormEdicion.Size = new Size(660, 20);
            txtFormEdicion.TabIndex = 3;
            txtFormEdicion.EditValueChanged += Captura_Cambio;
            //
            // lblTipoConsulta
            //
            lblTipoConsulta.Anchor = AnchorStyles.Left;
            lblTipoConsulta.Margin = new Padding(0, 4, 8, 4);
            lblTipoConsulta.Name = "lblTipoConsulta";
            lblTipoConsulta.Size = new Size(95, 15);
            lblTipoConsulta.TabIndex = 4;
            lblTipoConsulta.Text = "Tipo de consulta:";
            //
            // cboTipoConsulta
            //
            cboTipoConsulta.Anchor = AnchorStyles.Left;
            cboTipoConsulta.EditValue = "CONSULTA";
            cboTipoConsulta.Margin = new Padding(0, 4, 0, 4);
            cboTipoConsulta.Name = "cboTipoConsulta";
            cboTipoConsulta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboTipoConsulta.Properties.Items.AddRange(new object[] { "CONSULTA", "REPORTE" });
            cboTipoConsulta.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cboTipoConsulta.Size = new Size(200, 20);
            cboTipoConsulta.TabIndex = 5;
            cboTipoConsulta.EditValueChanged += Captura_Cambio;
            //
            // lblClave
            //
            lblClave.Anchor = AnchorStyles.Left;
            lblClave.Margin = new Padding(0, 4, 8, 4);
            lblClave.Name = "lblClave";
            lblClave.Size = new Size(32, 15);
            lblClave.TabIndex = 6;
            lblClave.Text = "Clave:";
            //
            // txtClave
            //
            txtClave.Dock = DockStyle.Fill;
            txtClave.Margin = new Padding(0, 4, 0, 4);
            txtClave.Name = "txtClave";
            txtClave.Properties.MaxLength = 100;
            txtClave.Properties.NullValuePrompt = "Se genera sola al guardar";
            txtClave.Size = new Size(660, 20);
            txtClave.TabIndex = 7;
            txtClave.EditValueChanged += Captura_Cambio;
            //
            // chkFiltraTienda
            //
            chkFiltraTienda.Dock = DockStyle.Fill;
            chkFiltraTienda.Margin = new Padding(0, 4, 0, 4);
            chkFiltraTienda.Name = "chkFiltraTienda";
            chkFiltraTienda.Properties.Caption = "Filtra por tienda";
            chkFiltraTienda.Size = new Size(660, 20);
            chkFiltraTienda.TabIndex = 8;
            chkFiltraTienda.CheckedChanged += Captura_Cambio;
            //
            // lblHerramientas
            //
            lblHerramientas.Anchor = AnchorStyles.Left;
            lblHerramientas.Margin = new Padding(0, 4, 8, 4);
            lblHerramientas.Name = "lblHerramientas";
            lblHerramientas.Size = new Size(75, 15);
            lblHerramientas.TabIndex = 9;
            lblHerramientas.Text = "Herramientas:";
            //
            // lstHerramientas
            //
            lstHerramientas.CheckOnClick = true;
            lstHerramientas.ColumnWidth = 180;
            lstHerramientas.Dock = DockStyle.Fill;
            lstHerramientas.Margin = new Padding(0, 4, 0, 4);
            lstHerramientas.MultiColumn = true;
            lstHerramientas.Name = "lstHerramientas";
            lstHerramientas.Size = new Size(660, 80);
            lstHerramientas.TabIndex = 10;
            lstHerramientas.ItemCheck += new DevExpress.XtraEditors.Controls.ItemCheckEventHandler(lstHerramientas_ItemCheck);
            //
            // lblPosicion
            //
            lblPosicion.Anchor = AnchorStyles.Left;
            lblPosicion.Margin = new Padding(0, 4, 8, 4);
            lblPosicion.Name = "lblPosicion";
            lblPosicion.Size = new Size(105, 15);
            lblPosicion.TabIndex = 11;
            lblPosicion.Text = "Lugar en el cajón:";
            //
            // lkpPosicion
            //
            lkpPosicion.Dock = DockStyle.Fill;
            lkpPosicion.Margin = new Padding(0, 4, 0, 4);
            lkpPosicion.Name = "lkpPosicion";
            lkpPosicion.Properties.AllowNullInput = DefaultBoolean.True;
            lkpPosicion.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpPosicion.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Texto", "Lugar") });
            lkpPosicion.Properties.DisplayMember = "Texto";
            lkpPosicion.Properties.NullText = "Al final del cajón";
            lkpPosicion.Properties.ShowFooter = false;
            lkpPosicion.Properties.ShowHeader = false;
            lkpPosicion.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            lkpPosicion.Properties.ValueMember = "Id";
            lkpPosicion.Size = new Size(660, 20);
            lkpPosicion.TabIndex = 12;
            lkpPosicion.EditValueChanged += Captura_Cambio;
            //
            // lblAvisoAvanzadas
            //
            lblAvisoAvanzadas.Appearance.Options.UseTextOptions = true;
            lblAvisoAvanzadas.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblAvisoAvanzadas.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAvisoAvanzadas.Dock = DockStyle.Fill;
            lblAvisoAvanzadas.Margin = new Padding(0, 6, 0, 0);
            lblAvisoAvanzadas.Name = "lblAvisoAvanzadas";
            lblAvisoAvanzadas.Padding = new Padding(8, 6, 8, 6);
            lblAvisoAvanzadas.Size = new Size(836, 27);
            lblAvisoAvanzadas.TabIndex = 13;
            lblAvisoAvanzadas.Visible = false;
            //
            // tlpPie
            //
            tlpPie.AutoSize = true;
            tlpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpPie.ColumnCount = 3;
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpPie.Controls.Add(lblAvisoGuardar, 0, 0);
            tlpPie.Controls.Add(btnGuardar, 1, 0);
            tlpPie.Controls.Add(btnCancelar, 2, 0);
            tlpPie.Dock = DockStyle.Bottom;
            tlpPie.Name = "tlpPie";
            tlpPie.Padding = new Padding(12, 8, 12, 12);
            tlpPie.RowCount = 1;
            tlpPie.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpPie.Size = new Size(880, 58);
            tlpPie.TabIndex = 1;
            //
            // lblAvisoGuardar
            //
            lblAvisoGuardar.Appearance.Options.UseTextOptions = true;
            lblAvisoGuardar.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lblAvisoGuardar.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAvisoGuardar.Dock = DockStyle.Fill;
            lblAvisoGuardar.Margin = new Padding(0, 0, 12, 0);
            lblAvisoGuardar.Name = "lblAvisoGuardar";
            lblAvisoGuardar.Padding = new Padding(8, 6, 8, 6);
            lblAvisoGuardar.Size = new Size(600, 27);
            lblAvisoGuardar.TabIndex = 0;
            lblAvisoGuardar.Visible = false;
            //
            // btnGuardar
            //
            btnGuardar.Anchor = AnchorStyles.Right;
            btnGuardar.Margin = new Padding(0, 0, 8, 0);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(120, 36);
            btnGuardar.TabIndex = 1;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            //
            // btnCancelar
            //
            btnCancelar.Anchor = AnchorStyles.Right;
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Margin = new Padding(0);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(120, 36);
            btnCancelar.TabIndex = 2;
            btnCancelar.Text = "Cancelar";
            //
            // FrmPublicarVista
            //
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new Size(880, 710);
            Controls.Add(scrContenido);
            Controls.Add(tlpPie);
            MinimizeBox = false;
            MinimumSize = new Size(640, 480);
            Name = Origen;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = TituloAlta;
            FormClosing += FrmPublicarVista_FormClosing;
            Load += FrmPublicarVista_Load;
            scrContenido.ResumeLayout(false);
            scrContenido.PerformLayout();
            tlpRaiz.ResumeLayout(false);
            ((ISupportInitialize)grpVista).EndInit();
            grpVista.ResumeLayout(false);
            tlpVista.ResumeLayout(false);
            tlpVista.PerformLayout();
            ((ISupportInitialize)slkVista.Properties).EndInit();
            ((ISupportInitialize)slkVistaVista).EndInit();
            ((ISupportInitialize)grdMuestra).EndInit();
            ((ISupportInitialize)grvMuestra).EndInit();
            ((ISupportInitialize)grpDonde).EndInit();
            grpDonde.ResumeLayout(false);
            tlpDonde.ResumeLayout(false);
            tlpDonde.PerformLayout();
            ((ISupportInitialize)txtNombre.Properties).EndInit();
            ((ISupportInitialize)lkpGrupo.Properties).EndInit();
            ((ISupportInitialize)cboCajon.Properties).EndInit();
            ((ISupportInitialize)lstIcono).EndInit();
            ((ISupportInitialize)grpQuien).EndInit();
            grpQuien.ResumeLayout(false);
            tlpQuien.ResumeLayout(false);
            tlpQuien.PerformLayout();
            ((ISupportInitialize)chkPermiso.Properties).EndInit();
            ((ISupportInitialize)slkPermiso.Properties).EndInit();
            ((ISupportInitialize)slkPermisoVista).EndInit();
            ((ISupportInitialize)chkPersona.Properties).EndInit();
            ((ISupportInitialize)lkpPersona.Properties).EndInit();
            ((ISupportInitialize)grpFiltros).EndInit();
            grpFiltros.ResumeLayout(false);
            tlpFiltros.ResumeLayout(false);
            tlpFiltros.PerformLayout();
            ((ISupportInitialize)grdFiltros).EndInit();
            ((ISupportInitialize)grvFiltros).EndInit();
            ((ISupportInitialize)repUsar).EndInit();
            ((ISupportInitialize)repColumna).EndInit();
            ((ISupportInitialize)grpAvanzadas).EndInit();
            grpAvanzadas.ResumeLayout(false);
            tlpAvanzadas.ResumeLayout(false);
            tlpAvanzadas.PerformLayout();
            ((ISupportInitialize)txtFormConsulta.Properties).EndInit();
            ((ISupportInitialize)txtFormEdicion.Properties).EndInit();
            ((ISupportInitialize)cboTipoConsulta.Properties).EndInit();
            ((ISupportInitialize)txtClave.Properties).EndInit();
            ((ISupportInitialize)chkFiltraTienda.Properties).EndInit();
            ((ISupportInitialize)lstHerramientas).EndInit();
            ((ISupportInitialize)lkpPosicion.Properties).EndInit();
            tlpPie.ResumeLayout(false);
            tlpPie.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
