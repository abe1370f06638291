/*
 * Lists the rows of dbo.VistasPersonalizadas and lets the user publish, edit, open, duplicate,
 * hide and restore them. Each load first reads the table's column names, then picks the legacy or
 * the modern query, and binds the result through EnlazarLegacy or EnlazarModerno. Those steps set
 * _usaEsquemaLegacy, _sinId and _sinCentral, which ActualizarBotones and the click handlers read
 * to decide what is allowed. After every change the list is reloaded with CargarVistas(id) so the
 * touched row gets focus again, and where the menu itself changed, every open AccordionShellForm
 * is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraGrid.Views.Base;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Security;
using IxriZo.Core.Vistas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Consultas
{
    // Ordena lo que aparece en el menú: necesita un servidor central para publicar y
    // cambiar, por eso sólo opera con conexión. Sin él se queda con las mismas vistas de
    // siempre y un aviso, en vez de dejar la pantalla muerta.
    public class GestorVistasFrm : DevExpress.XtraEditors.XtraForm, ConsultaVistasLayoutHelper.IVistaRefrescable
    {
        /// <summary>
        /// Source label passed to ErroresUi when showing or logging errors from this screen.
        /// </summary>
        private const string Origen = "GestorVistasFrm";
        /// <summary>
        /// Text for the "En el menú" column, chosen per row in EnlazarModerno: an active row gets
        /// EnMenuSi, an inactive marker row gets EnMenuLapida, and any other inactive row gets
        /// EnMenuNo.
        /// </summary>
        private const string EnMenuSi = "Sí";
        private const string EnMenuNo = "No";
        private const string EnMenuLapida = "No · marca de un renglón movido";
        /// <summary>
        /// Default text for "Quién la ve" when the row has no usuario_asignado.
        /// </summary>
        private const string QuienGrupo = "Quien ve el grupo";

        // Una base con la forma anterior (IdVista, NombreVista) sigue mostrando lo de
        // siempre, en vez de fallar porque no tiene las columnas nuevas.
        private bool _usaEsquemaLegacy;

        // Una base a medio actualizar tiene la tabla pero sin la columna «id» (el renglón
        // del menú): publicar y cambiar renglones irían a parar a otra. Esta pantalla no lo
        // deja: avisa y no publica ni cambia.
        private bool _sinId;

        // Sin conexión con la central no se publican ni se cambian vistas del menú, así que
        // los botones se apagan. Se lee fresca en cada carga: el estado va y viene, sin reiniciar.
        private bool _sinCentral;

        /// <summary>
        /// Becomes true only after a successful bind. Until then CargarVistas does not read the
        /// focused row, and ActualizarBotones keeps every action off.
        /// </summary>
        private bool _cargado;
        /// <summary>
        /// Makes sure GridViewHelper.AplicarTodasMejoras runs at most once for the life of the
        /// form, even though the list is reloaded many times.
        /// </summary>
        private bool _mejorasAplicadas;

        /// <summary>
        /// Fixed column list for the older table shape, sorted by module and name; used only when
        /// both IdVista and NombreVista exist.
        /// </summary>
        private const string ConsultaLegacy =
            @"
SELECT IdVista, NombreVista, Descripcion, TipoVista, Modulo, Activa, EsEstandar, EsEditable, FechaCreacion, UsuarioCreador
FROM dbo.VistasPersonalizadas ORDER BY Modulo, NombreVista;";

        private System.ComponentModel.IContainer? components;
        internal FlowLayoutPanel flpBotones;
        internal DevExpress.XtraEditors.SimpleButton btnNueva;
        internal DevExpress.XtraEditors.SimpleButton btnEditar;
        internal DevExpress.XtraEditors.SimpleButton btnAbrir;
        internal DevExpress.XtraEditors.SimpleButton btnQuitar;
        internal DevExpress.XtraEditors.SimpleButton btnVolver;
        internal DevExpress.XtraEditors.SimpleButton btnDuplicar;
        internal DevExpress.XtraEditors.SimpleButton btnEliminar;
        internal DevExpress.XtraEditors.SimpleButton btnCerrar;
        internal DevExpress.XtraEditors.LabelControl lblAviso;
        internal DevExpress.XtraTab.XtraTabControl tabVistas;
        internal DevExpress.XtraTab.XtraTabPage tabMenu;
        internal DevExpress.XtraGrid.GridControl gridControl1;
        internal DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        internal DevExpress.XtraEditors.CheckEdit chkVerQuitados;
        internal DevExpress.XtraTab.XtraTabPage tabSinPublicar;
        internal DevExpress.XtraGrid.GridControl gridSinPublicar;
        internal DevExpress.XtraGrid.Views.Grid.GridView gridViewSinPublicar;
        internal FlowLayoutPanel flpSinPublicar;
        internal DevExpress.XtraEditors.SimpleButton btnPublicarVista;
        internal DevExpress.XtraEditors.LabelControl lblSinPublicar;
        /// <summary>
        /// Hosts the status bar: labelRegistros shows the row counts from ActualizarConteo, and
        /// labelEstado shows the result of the last hide, restore or duplicate.
        /// </summary>
        private DevExpress.XtraBars.BarManager barManager1;
        private DevExpress.XtraBars.Bar bar3;
        private DevExpress.XtraBars.BarStaticItem labelRegistros;
        private DevExpress.XtraBars.BarStaticItem labelEstado;
        private DevExpress.XtraBars.BarDockControl barDockControlTop;
        private DevExpress.XtraBars.BarDockControl barDockControlBottom;
        private DevExpress.XtraBars.BarDockControl barDockControlLeft;
        private DevExpress.XtraBars.BarDockControl barDockControlRight;

        /// <summary>
        /// Its single "Vista" column is added once in ConfigurarUi. Each modern bind empties and
        /// refills the same table, so the grid is bound to it only once.
        /// </summary>
        private readonly DataTable _dtSinPublicar = new DataTable();
        /// <summary>
        /// Replaced on every load by the legacy or the modern result; AplicarFiltro,
        /// ActualizarConteo and FilaEnfocada all work on whichever table is current.
        /// </summary>
        private DataTable _dtVistas = new DataTable();

        // Cada columna que falte en la base se pide como NULL (o con su valor por omisión),
        // para que una base sin migrar igual se pueda listar.
        private static string ConsultaModerna(System.Collections.Generic.HashSet<string> columnas)
        {
            // An existing column is bracket-quoted as it is; a missing one becomes a typed NULL
            // under the same alias, so the result always has the same columns. For example, with
            // no icono column the query gets CAST(NULL AS nvarchar(200)) AS [icono].
            string Col(string c, string tipoNulo) =>
                columnas.Contains(c) ? "[" + c + "]" : $"CAST(NULL AS {tipoNulo}) AS [{c}]";

            // The three bit flags are handled apart from the rest: a missing filtra_tienda or
            // es_libre reads as 0, a missing activo reads as 1 (so every row counts as in the
            // menu), and a stored NULL in any of them reads as 0.
            var cols = new System.Collections.Generic.List<string>
            {
                Col("id", "int"), Col("modulo", "nvarchar(200)"), Col("subgrupo", "nvarchar(200)"),
                Col("nombre_item", "nvarchar(200)"), Col("nombre_vista", "nvarchar(256)"),
                Col("formulario_consulta", "nvarchar(200)"), Col("formulario_edicion", "nvarchar(200)"),
                Col("tipo_consulta", "nvarchar(50)"), Col("icono", "nvarchar(200)"),
                Col("permiso", "nvarchar(200)"), Col("usuario_asignado", "int"), Col("creada_por", "int"),
                columnas.Contains("filtra_tienda") ? "CAST(ISNULL([filtra_tienda], 0) AS bit) AS [filtra_tienda]" : "CAST(0 AS bit) AS [filtra_tienda]",
                columnas.Contains("es_libre") ? "CAST(ISNULL([es_libre], 0) AS bit) AS [es_libre]" : "CAST(0 AS bit) AS [es_libre]",
                Col("orden_modulo", "int"), Col("orden_item", "int"),
                columnas.Contains("activo") ? "CAST(ISNULL([activo], 0) AS bit) AS [activo]" : "CAST(1 AS bit) AS [activo]",
            };
            // Keeps only the sort columns that exist, in this fixed priority. If only modulo and
            // nombre_item exist, the result is "[modulo], [nombre_item]". If none exist the string
            // is empty, and no ORDER BY is added.
            string orden = string.Join(", ", new[] { "orden_modulo", "modulo", "orden_item", "nombre_item" }
                .Where(columnas.Contains).Select(c => "[" + c + "]"));
            // Every column name in the text comes from the literals above; the table's own column
            // set only decides which literal form is used.
            return "SELECT " + string.Join(", ", cols)
                + " FROM dbo.VistasPersonalizadas" + (orden.Length > 0 ? " ORDER BY " + orden : "") + ";";
        }

        /// <summary>
        /// Builds and configures the controls only; the data is loaded later, in the Load event.
        /// </summary>
        public GestorVistasFrm()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Reloads while keeping the current row: the parameterless overload passes null, so the
        /// focused row's id is used.
        /// </summary>
        public void RefrescarVista() => CargarVistas();

        private void ConfigurarUi()
        {
            ConsultaVistasLayoutHelper.Attach(this);
            // Doble clic en lo desocupado de la grilla no abre un renglón: la fila enfocada
            // seguía siendo la de antes y la pantalla abría la vista equivocada.
            GridAccionesHelper.DobleClicPropio(gridView1);
            GridAccionesHelper.DobleClicPropio(gridViewSinPublicar);

            // El aviso se pinta con el color de alerta.
            var (avisoBase, avisoTexto) = ColorSemantico.Suave(ColorSemantico.Alerta);
            lblAviso.Appearance.BackColor = avisoBase;
            lblAviso.Appearance.ForeColor = avisoTexto;
            lblAviso.Appearance.Options.UseBackColor = true;
            lblAviso.Appearance.Options.UseForeColor = true;

            // Publicar es la acción principal de la pantalla.
            TemaTouch.AccionPrincipal(btnNueva);

            // La grilla de vistas sin publicar tiene una sola columna, armada a mano.
            _dtSinPublicar.Columns.Add("Vista", typeof(string));
            // The field name "Vista" must match the DataTable column added above and the name that
            // btnPublicarVista_Click reads.
            var colVista = gridViewSinPublicar.Columns.AddVisible("Vista", "Vista de la base");
            colVista.OptionsColumn.AllowEdit = false;

            // Runs before any data is loaded: _cargado is still false, so publishing and every row
            // action start disabled.
            ActualizarBotones();
        }

        // Vista modernizada de VistasPersonalizadas: el árbol de tres niveles, cada ruta
        // como le llega al cajón, y quién más puede verla.
        private static readonly (string Campo, string Titulo, bool Visible)[] ColumnasMenu =
        {
            ("modulo", "Grupo", true), ("subgrupo", "Cajón", true),
            ("nombre_item", "Nombre en el menú", true), ("nombre_vista", "Vista de la base", true),
            ("QuienLaVe", "Quién la ve", true), ("EnElMenu", "En el menú", true),
            ("formulario_consulta", "Pantalla de consulta", false),
            ("formulario_edicion", "Pantalla de edición", false), ("tipo_consulta", "Tipo de consulta", false),
            ("icono", "Icono", false), ("permiso", "Permiso (clave)", false),
            ("filtra_tienda", "Filtra por tienda", false), ("es_libre", "Vista libre", false),
            ("orden_modulo", "Orden del grupo", false), ("orden_item", "Orden dentro del grupo", false),
            ("id", "Número de renglón", false),
        };

        // Activo y quién lo pidió no se imprimen como columna (dirían Bool y un número),
        // pero la pantalla los recuerda para casar la selección: escondidas, no afuera,
        // porque mandan en el renglón resaltado y en qué botones se ofrecen.
        private static readonly string[] ColumnasInternas = { "activo", "usuario_asignado", "creada_por", "EnMenu", "EsLapida" };

        /// <summary>
        /// Rebuilds gridView1's columns from ColumnasMenu. Visible entries get consecutive indexes
        /// in array order, so the first six become 0 to 5; the other entries get -1. The internal
        /// columns are also added hidden, and they are the only ones removed from the customization
        /// form.
        /// </summary>
        private void DeclararColumnasMenu()
        {
            gridView1.Columns.Clear();
            int orden = 0;
            foreach (var (campo, titulo, visible) in ColumnasMenu)
            {
                var col = gridView1.Columns.AddField(campo);
                col.Caption = titulo;
                col.OptionsColumn.AllowEdit = false;
                col.VisibleIndex = visible ? orden++ : -1;
            }
            foreach (var interno in ColumnasInternas)
            {
                var col = gridView1.Columns.AddField(interno);
                col.VisibleIndex = -1;
                col.OptionsColumn.ShowInCustomizationForm = false;
            }
        }

        /// <summary>
        /// In the designer this returns early, so no database call is made.
        /// </summary>
        private void GestorVistasFrm_Load(object sender, EventArgs e)
        {
            if (DesignMode) return;
            CargarVistas();
        }

        /// <summary>
        /// Passing null means "keep whatever row is focused now".
        /// </summary>
        private void CargarVistas() => CargarVistas(null);

        /// <summary>
        /// The row to focus is the explicit enfocar if given; otherwise, once data has been loaded,
        /// it is the focused row's id; on the first load there is none. Any failure is shown to the
        /// user. The finally block updates the buttons and the count even after an error, using
        /// whatever flags were set before the failure.
        /// </summary>
        private void CargarVistas(int? enfocar)
        {
            int? id = enfocar ?? (_cargado ? IdDe(FilaEnfocada()) : null);
            try
            {
                // Read again on every load, before the table is queried, so the warning and the
                // buttons follow the current connection state.
                _sinCentral = PublicacionVistaService.SinCentral();

                // Se lee con una conexión propia: primero qué columnas tiene la tabla y,
                // según eso, la consulta que toca.
                DataTable dt = new DataTable();
                HashSet<string> columnas;
                // The connection is disposed at the end of this block, before any binding or
                // service call.
                using (var cnn = SqlConnectionFactory.OpenNew(nameof(CargarVistas)))
                {
                    columnas = ColumnasDeLaTabla(cnn);
                    // Con IdVista y NombreVista la tabla tiene la forma anterior; sin «id» no
                    // se puede ubicar un renglón del menú.
                    _usaEsquemaLegacy = columnas.Contains("IdVista") && columnas.Contains("NombreVista");
                    // _sinId applies only to the modern shape, because the legacy shape has its
                    // own key, IdVista. If the table is missing, the column set is empty, so the
                    // legacy flag is false and _sinId is true.
                    _sinId = !_usaEsquemaLegacy && !columnas.Contains("id");

                    // An empty column set means OBJECT_ID found no table. No query runs, and dt
                    // stays empty with no columns.
                    if (columnas.Count > 0)
                    {
                        using var cmd = new SqlCommand(
                            _usaEsquemaLegacy ? ConsultaLegacy : ConsultaModerna(columnas), cnn);
                        using var da = new SqlDataAdapter(cmd);
                        da.Fill(dt);
                    }
                }

                // columnas.Count == 0 tells EnlazarModerno that the table is missing, which
                // selects its missing-table warning.
                if (_usaEsquemaLegacy) EnlazarLegacy(dt);
                else EnlazarModerno(dt, columnas.Count == 0);
                // Set only once a bind has finished; after a failed first load, the next load
                // still will not try to read the focused row.
                _cargado = true;
                Enfocar(id);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, Origen, "No se pudieron leer las vistas del menú.", ex);
            }
            finally { ActualizarBotones(); ActualizarConteo(); }
        }

        /// <summary>
        /// Reads the column names from sys.columns. The set ignores case, so checks such as "id" or
        /// "IdVista" match however the database spells them. A missing table returns an empty set.
        /// </summary>
        private static HashSet<string> ColumnasDeLaTabla(SqlConnection cnn)
        {
            const string Sql = "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.VistasPersonalizadas');";
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new SqlCommand(Sql, cnn);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) cols.Add(rd.GetString(0));
            return cols;
        }

        /// <summary>
        /// Adds four computed columns, looks up person names and permission texts, and builds a
        /// RenglonMenu for each row to decide which rows are markers. It then fills the computed
        /// columns and binds the grid. Last, it refills the unpublished list and sets the captions
        /// and the warning. sinTabla leaves the unpublished list empty.
        /// </summary>
        private void EnlazarModerno(DataTable dt, bool sinTabla)
        {
            var svc = new PublicacionVistaService();
            dt.Columns.Add("QuienLaVe", typeof(string));
            dt.Columns.Add("EnElMenu", typeof(string));
            dt.Columns.Add("EnMenu", typeof(bool));
            dt.Columns.Add("EsLapida", typeof(bool));

            // Only rows with a non-null usuario_asignado are looked up; NombresDePersonas removes
            // duplicate ids.
            var nombres = NombresDePersonas(svc, dt.Rows.Cast<DataRow>()
                .Where(r => r["usuario_asignado"] is not DBNull)
                .Select(r => Convert.ToInt32(r["usuario_asignado"], System.Globalization.CultureInfo.InvariantCulture)));
            // The permission catalog is read only if at least one row has a non-blank permiso.
            var permisos = TextosDePermisos(dt.Rows.Cast<DataRow>().Any(r => !string.IsNullOrWhiteSpace(r["permiso"] as string)));
            // La marca de un renglón movido se decide con la misma regla del menú (PublicacionVista.EsMarca).
            var renglones = dt.Rows.Cast<DataRow>().Select(r =>
            {
                // A null id becomes 0, and a null module or item becomes an empty string, so
                // RenglonMenu always gets non-null names.
                int id = Entero(r["id"]) ?? 0;
                string modulo = r["modulo"] as string ?? "";
                string? cajon = r["subgrupo"] as string;
                string item = r["nombre_item"] as string ?? "";
                bool activa = r["activo"] is bool act && act;
                int? prioridad = Entero(r["orden_modulo"]);
                int? ordenItem = Entero(r["orden_item"]);
                string? pantalla = r["formulario_consulta"] as string;
                string? clave = r["nombre_vista"] as string;
                // A row counts as hecha when es_libre is true or creada_por has a value.
                bool hecha = (r["es_libre"] is bool libre && libre) || !(r["creada_por"] is DBNull);
                return new RenglonMenu(id, modulo, cajon, item, activa, prioridad, ordenItem, pantalla, clave, hecha);
            }).ToList();
            // renglones was built from dt.Rows in the same order, so renglones[i] is the record
            // for row r. EsMarca compares that record against the whole list.
            int i = 0;
            foreach (DataRow r in dt.Rows)
            {
                var (activa, esMarca) = (r["activo"] is bool act && act, PublicacionVista.EsMarca(renglones[i++], renglones));
                r["EnMenu"] = activa;
                r["EsLapida"] = esMarca;
                r["EnElMenu"] = activa ? EnMenuSi : esMarca ? EnMenuLapida : EnMenuNo;
                r["QuienLaVe"] = QuienLaVe(r, nombres, permisos);
            }
            // Clears the Modified state that the computed values left on each row.
            dt.AcceptChanges();

            // Columns are declared only when the grid lacks EnElMenu: on the first modern bind, or
            // after a legacy bind has cleared them.
            if (gridView1.Columns["EnElMenu"] == null) DeclararColumnasMenu();
            _dtVistas = dt;
            // The row filter is set on the table's DefaultView before binding, so hidden rows
            // never show up, not even briefly.
            AplicarFiltro();
            gridControl1.DataSource = _dtVistas;
            if (!_mejorasAplicadas) { GridViewHelper.AplicarTodasMejoras(gridView1);
            GridViewHelper.AplicarTodasMejoras(gridViewSinPublicar); _mejorasAplicadas = true; }

            // When there is no id column or no table, the list stays empty, and the zero count
            // also keeps the publish button off.
            _dtSinPublicar.Rows.Clear();
            if (!_sinId && !sinTabla)
                foreach (var v in svc.VistasDeLaBase().Where(v => v.PublicadaEn == null))
                    _dtSinPublicar.Rows.Add(v.Nombre);
            // Bound only once; later reloads refill the same table in place.
            if (gridSinPublicar.DataSource == null) gridSinPublicar.DataSource = _dtSinPublicar;

            int faltan = _dtSinPublicar.Rows.Count;
            // The text follows the count: 0 and 1 have their own sentences, and any other count is
            // printed, for example "3 vistas de la base no están en el menú…".
            lblSinPublicar.Text = faltan switch
            {
                0 => "Todas las vistas de la base ya están en el menú.",
                1 => "Una vista de la base no está en el menú. Elíjala y presione «Publicar…».",
                _ => $"{faltan} vistas de la base no están en el menú. Elija una y presione «Publicar…».",
            };
            tabSinPublicar.PageVisible = true;
            chkVerQuitados.Visible = true;
            btnEliminar.Visible = false;
            // The modern shape has no delete; hiding and restoring take its place.
            btnQuitar.Visible = btnVolver.Visible = true;
            btnNueva.Text = "Publicar una vista…";
            // Only the caption changes: without a central server the button stays enabled so the
            // record can still be viewed.
            btnEditar.Text = _sinCentral ? "Ver…" : "Editar…";

            // Only the first matching case applies: missing table, then missing id, then no
            // central. A null result hides the label.
            string? aviso = sinTabla ? "Esta base no tiene la tabla del menú (VistasPersonalizadas)."
                : _sinId ? "El menú de esta base tiene la forma anterior (sin la columna «id») y esta pantalla no lo puede modificar. Comuníquese con soporte para actualizar la base."
                : _sinCentral ? "Sin conexión con la central no se publican ni se cambian vistas del menú: el menú lo reparte la oficina. Vuelva a intentarlo cuando la caja esté en línea."
                : (string?)null;
            lblAviso.Text = aviso ?? string.Empty;
            lblAviso.Visible = aviso != null;
        }

        /// <summary>
        /// The grid columns are generated from the legacy query. IdVista is hidden but kept,
        /// because focusing and every action use it. Captions are set only for columns that exist.
        /// The unpublished tab, the checkbox and hide/restore are hidden, and delete is shown.
        /// </summary>
        private void EnlazarLegacy(DataTable dt)
        {
            _dtVistas = dt;
            gridView1.Columns.Clear();
            gridControl1.DataSource = _dtVistas;
            gridView1.PopulateColumns();
            var colIdLegacy = gridView1.Columns["IdVista"];
            if (colIdLegacy != null) colIdLegacy.Visible = false;
            void Titulo(string campo, string titulo) { var c = gridView1.Columns[campo]; if (c != null) c.Caption = titulo; }
            Titulo("NombreVista", "Nombre"); Titulo("Descripcion", "Descripción");
            Titulo("TipoVista", "Tipo"); Titulo("Modulo", "Módulo"); Titulo("Activa", "Activa");
            Titulo("EsEstandar", "Estándar"); Titulo("EsEditable", "Editable");
            Titulo("FechaCreacion", "Creada"); Titulo("UsuarioCreador", "Usuario");
            if (!_mejorasAplicadas) { GridViewHelper.AplicarTodasMejoras(gridView1); _mejorasAplicadas = true; }
            tabSinPublicar.PageVisible = false;
            chkVerQuitados.Visible = false;
            btnQuitar.Visible = btnVolver.Visible = false;
            btnEliminar.Visible = true;
            btnNueva.Text = "Nueva vista";
            btnEditar.Text = "Editar…";
            lblAviso.Visible = false;
        }

        // A qué personas pertenece el cajón y quiénes más llegan por un permiso, en una frase.
        private static string QuienLaVe(DataRow r, System.Collections.Generic.IReadOnlyDictionary<int, string> personas,
            System.Collections.Generic.IReadOnlyDictionary<string, string> permisos)
        {
            // Example: a row assigned to user 7 with no name found reads "Solo el usuario 7". If
            // its permiso maps to text T, it reads "Solo el usuario 7 + permiso: T". An unmapped
            // key is shown as it is.
            string quien = QuienGrupo;
            if (!(r["usuario_asignado"] is DBNull))
            {
                int id = Convert.ToInt32(r["usuario_asignado"], System.Globalization.CultureInfo.InvariantCulture);
                quien = "Solo " + (personas.TryGetValue(id, out var n) ? n : $"el usuario {id}");
            }
            // Trimmed before use; a blank value adds no permission part. The lookup ignores case
            // because of the dictionary's comparer.
            string? permiso = (r["permiso"] as string)?.Trim();
            if (string.IsNullOrEmpty(permiso)) return quien;
            return quien + " + permiso: " + (permisos.TryGetValue(permiso, out var texto) ? texto : permiso);
        }

        // Los asignados que no vienen en la lista general se buscan uno a uno y, si están
        // inactivos, se marcan así. Si la consulta falla, queda el número del usuario.
        private static System.Collections.Generic.IReadOnlyDictionary<int, string> NombresDePersonas(
            PublicacionVistaService svc, System.Collections.Generic.IEnumerable<int> ids)
        {
            // If no ids are asked for, no service call is made. The general list fills names
            // first; only the ids still missing are asked for one at a time. An exception ends the
            // lookups but keeps the names already found; QuienLaVe shows the number for any id
            // without a name.
            var nombres = new System.Collections.Generic.Dictionary<int, string>();
            var quiero = ids.Distinct().ToList();
            if (quiero.Count == 0) return nombres;
            try
            {
                foreach (var p in svc.Personas(null))
                    nombres[p.IdUsuario] = p.Nombre;
                foreach (var id in quiero.Where(i => !nombres.ContainsKey(i)))
                    foreach (var p in svc.Personas(id).Where(p => p.IdUsuario == id))
                        nombres[id] = p.Activo ? p.Nombre : p.Nombre + " (inactivo)";
            }
            catch (Exception ex) { ErroresUi.Registrar(Origen, ex, "nombres de las personas asignadas"); }
            return nombres;
        }

        // Para la columna «Quién la ve»: las claves de permiso renglón a renglón son letras
        // sin explicación, así se leen las funciones del catálogo.
        private static System.Collections.Generic.IReadOnlyDictionary<string, string> TextosDePermisos(bool hayPermisos)
        {
            // Keys ignore case, and a later catalog entry with the same key overwrites an earlier
            // one. If the catalog fails, whatever was read so far is returned.
            var textos = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!hayPermisos) return textos;
            try
            {
                foreach (var f in PuestosService.FuncionesDelCatalogo()) textos[f.Clave] = f.Texto;
            }
            catch (Exception ex) { ErroresUi.Registrar(Origen, ex, "catálogo de permisos"); }
            return textos;
        }

        // Esconder no es borrar: sin «Ver también los quitados del menú» sólo se ven los
        // renglones que están en el menú.
        private void AplicarFiltro()
        {
            // Applies only to modern data that has the computed EnMenu column; the legacy list is
            // never filtered.
            if (_usaEsquemaLegacy || !_dtVistas.Columns.Contains("EnMenu")) return;
            _dtVistas.DefaultView.RowFilter = chkVerQuitados.Checked ? string.Empty : "EnMenu = true";
        }

        private void chkVerQuitados_CheckedChanged(object? sender, EventArgs e)
        {
            // El filtro borra filas de la vista y el enlace mueve la selección sin avisar:
            // los botones se comparan con lo que queda, y si lo de antes se fue, se enfoca lo
            // que hay en su lugar en vez de dejarlos apagados hasta que alguien toque el grid.
            int? id = IdDe(FilaEnfocada());
            AplicarFiltro();
            Enfocar(id);
            ActualizarBotones();
            ActualizarConteo();
        }

        /// <summary>
        /// Every change of focus checks again which actions the new row allows.
        /// </summary>
        private void gridView1_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e) => ActualizarBotones();

        /// <summary>
        /// FilaEnfocada only counts on the menu tab, so switching tabs changes both the buttons and
        /// the count line.
        /// </summary>
        private void tabVistas_SelectedPageChanged(object? sender, DevExpress.XtraTab.TabPageChangedEventArgs e) { ActualizarBotones(); ActualizarConteo(); }

        // Los botones dependen del renglón enfocado en la pestaña del menú: sin renglón se
        // apagan. Publicar depende de la lista de vistas sin publicar.
        private void ActualizarBotones()
        {
            // On the unpublished tab fila is null, so every row action turns off there.
            var fila = tabVistas.SelectedTabPage == tabMenu ? FilaEnfocada() : null;
            // The legacy shape ignores the central and id flags: creating a view needs only a
            // finished load, and each row action needs only a focused row.
            if (_usaEsquemaLegacy)
            {
                btnNueva.Enabled = _cargado;
                btnEditar.Enabled = btnAbrir.Enabled = btnEliminar.Enabled = btnDuplicar.Enabled = fila != null;
                return;
            }
            // Every change to the menu needs a finished load, a reachable central server and an id
            // column.
            bool puedo = _cargado && !_sinCentral && !_sinId;
            var activa = fila?["activo"] is bool a && a;
            var esMarca = fila?["EsLapida"] is bool m && m;
            btnNueva.Enabled = puedo;
            // Edit does not need the central server, because it then opens for viewing only; it
            // does need the id column to find the record.
            btnEditar.Enabled = fila != null && !_sinId;
            // Una marca no se abre.
            btnAbrir.Enabled = fila != null && !esMarca;
            // For a given row with puedo true, exactly one of hide and restore is enabled,
            // depending on activo.
            btnQuitar.Enabled = puedo && fila != null && activa;
            btnVolver.Enabled = puedo && fila != null && !activa;
            btnDuplicar.Enabled = puedo && fila != null;
            // Publishing also needs at least one unpublished view; this does not depend on which
            // tab is showing.
            btnPublicarVista.Enabled = puedo && _dtSinPublicar.Rows.Count > 0;
        }

        /// <summary>
        /// The unpublished tab shows its own count. Legacy data, or data without the computed
        /// columns, shows the raw row count. Otherwise the rows in the menu are counted over the
        /// whole table, not just the filtered view. For example, 10 rows with 7 active and the
        /// checkbox on gives "Renglones: 10 (7 en el menú)".
        /// </summary>
        private void ActualizarConteo()
        {
            if (tabVistas.SelectedTabPage == tabSinPublicar)
                labelRegistros.Caption = $"Vistas sin publicar: {_dtSinPublicar.Rows.Count}";
            else if (_usaEsquemaLegacy || !_dtVistas.Columns.Contains("EnMenu"))
                labelRegistros.Caption = $"Vistas: {_dtVistas.Rows.Count}";
            else
            {
                var en = _dtVistas.Rows.Cast<DataRow>().Count(r => r["EnMenu"] is true);
                labelRegistros.Caption = chkVerQuitados.Checked
                    ? $"Renglones: {_dtVistas.Rows.Count} ({en} en el menú)"
                    : $"Renglones en el menú: {en}";
            }
        }

        /// <summary>
        /// Negative handles, such as no row, a group row or the auto-filter row, give null.
        /// </summary>
        private DataRow? FilaEnfocada()
        {
            if (gridView1.FocusedRowHandle < 0) return null;
            return gridView1.GetDataRow(gridView1.FocusedRowHandle);
        }

        /// <summary>
        /// The key column depends on the table shape. It returns null if the row is null, the
        /// column is absent, or the value is DBNull.
        /// </summary>
        private int? IdDe(DataRow? fila)
        {
            if (fila == null) return null;
            string col = _usaEsquemaLegacy ? "IdVista" : "id";
            if (!fila.Table.Columns.Contains(col) || fila[col] is DBNull) return null;
            return Convert.ToInt32(fila[col], System.Globalization.CultureInfo.InvariantCulture);
        }

        // Enfoca el renglón por su llave: IdVista en el esquema anterior, id en el menú.
        private void Enfocar(int? id)
        {
            if (id == null) return;
            // LocateByValue returns a negative handle when the id is no longer present, for
            // example because it was deleted or filtered out. Focus then stays where the grid put
            // it.
            int h = gridView1.LocateByValue(_usaEsquemaLegacy ? "IdVista" : "id", id.Value);
            if (h >= 0) gridView1.FocusedRowHandle = h;
        }

        /// <summary>
        /// Both null and DBNull map to null; any other value is converted with the invariant
        /// culture.
        /// </summary>
        private static int? Entero(object? valor) =>
            valor is DBNull || valor == null ? (int?)null : Convert.ToInt32(valor, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The text comes from PublicacionVista.RutaAcordeon. A null module or item becomes empty;
        /// the subgroup may stay null.
        /// </summary>
        private static string Ruta(DataRow fila) =>
            PublicacionVista.RutaAcordeon(fila["modulo"] as string ?? string.Empty,
                fila["subgrupo"] as string, fila["nombre_item"] as string ?? string.Empty);

        // Los avisos pasan por el mismo hueco que la ficha (FrmPublicarVista.Preguntar),
        // que una prueba puede reemplazar.
        private void Avisar(string texto) =>
            FrmPublicarVista.Preguntar(this, texto, Text, MessageBoxButtons.OK);

        /// <summary>
        /// ToList takes a snapshot of the open shells first. A failure in one shell is logged at
        /// debug level and does not stop the others.
        /// </summary>
        private static void RefrescarAcordeones()
        {
            foreach (var shell in Application.OpenForms.OfType<AccordionShellForm>().ToList())
            {
                try { shell.RefrescarMenu(); }
                catch (Exception ex)
                {
                    AppLogger.Debug($"[GestorVistasFrm] refrescar el acordeón: {ex.Message}");
                }
            }
        }

        // La ficha se abre como diálogo; si se guardó, se recarga la lista.
        private void AbrirFicha(int? id, string? vista = null)
        {
            // A null id opens a new publication, and vista preselects the database view. On OK the
            // list reloads focused on id; for a new entry id is null, so the previously focused
            // row keeps focus.
            using var ficha = new FrmPublicarVista(id, vista);
            if (MostrarFicha(this, ficha) == DialogResult.OK) CargarVistas(id);
        }

        // Hueco de pruebas: la ventana dialoga, una prueba no.
        internal static Func<IWin32Window, FrmPublicarVista, DialogResult> MostrarFicha =
            (dueno, ficha) => ficha.ShowDialog(dueno);

        /// <summary>
        /// Legacy opens EditorVistasFrm and reloads and refreshes the menu only on OK; the modern
        /// shape opens an empty ficha.
        /// </summary>
        private void btnNueva_Click(object? sender, EventArgs e)
        {
            if (_usaEsquemaLegacy)
            {
                using var frm = new EditorVistasFrm();
                if (frm.ShowDialog(this) == DialogResult.OK) { CargarVistas(); RefrescarAcordeones(); }
                return;
            }
            AbrirFicha(null);
        }

        /// <summary>
        /// In the legacy shape the list and the menu are reloaded whatever the dialog returns.
        /// </summary>
        private void btnEditar_Click(object? sender, EventArgs e)
        {
            var fila = FilaEnfocada();
            if (fila == null) { Avisar("Elija un renglón de la lista."); return; }
            if (_usaEsquemaLegacy)
            {
                using var frm = new EditorVistasFrm(Convert.ToInt32(fila["IdVista"], System.Globalization.CultureInfo.InvariantCulture));
                frm.ShowDialog(this); CargarVistas(); RefrescarAcordeones();
            }
            else if (IdDe(fila) is { } id)
                AbrirFicha(id);
        }

        // Doble clic en un renglón: en el esquema anterior abre la vista; en el menú, la ficha.
        internal void gridView1_DoubleClick(object? sender, EventArgs e)
        {
            // Only a mouse event carries a location, so a double click outside any row is ignored.
            // Legacy then opens the view, and the modern shape opens the ficha.
            if (e is DevExpress.Utils.DXMouseEventArgs me && !gridView1.CalcHitInfo(me.Location).InRow) return;
            if (FilaEnfocada() == null) return;
            if (_usaEsquemaLegacy) btnAbrir_Click(sender, e); else btnEditar_Click(sender, e);
        }

        private void btnPublicarVista_Click(object? sender, EventArgs e)
        {
            // A negative focused handle, or a blank cell, leads to the notice below instead of
            // opening the ficha.
            string? vista = gridViewSinPublicar.FocusedRowHandle >= 0
                ? gridViewSinPublicar.GetRowCellValue(gridViewSinPublicar.FocusedRowHandle, "Vista") as string
                : null;
            if (string.IsNullOrWhiteSpace(vista)) { Avisar("Elija la vista que quiere publicar."); return; }
            AbrirFicha(null, vista);
        }

        // Doble clic en «Vistas sin publicar» publica y doble clic en blanco (o si el botón
        // está apagado) lo ignora, como el otro gridView1_DoubleClick de aquí.
        private void gridViewSinPublicar_DoubleClick(object? sender, EventArgs e)
        {
            if (e is DevExpress.Utils.DXMouseEventArgs me
                && !gridViewSinPublicar.CalcHitInfo(me.Location).InRow) return;
            // The button's Enabled state already covers being offline, a missing id and an empty
            // list, so a double click cannot publish when the button could not.
            if (!btnPublicarVista.Enabled) return;
            btnPublicarVista_Click(sender, e);
        }

        private void btnQuitar_Click(object? sender, EventArgs e) => CambiarEnMenu(false);

        private void btnVolver_Click(object? sender, EventArgs e) => CambiarEnMenu(true);

        /// <summary>
        /// Shared by hide and restore: check that a row with an id is focused, call the service,
        /// refresh the open menus, reload focused on the same id, then report. A rejection shows
        /// its own message; any other failure shows a generic one. Both return before anything is
        /// refreshed.
        /// </summary>
        private void CambiarEnMenu(bool ponerlo)
        {
            var fila = FilaEnfocada();
            if (fila == null || IdDe(fila) is not { } id) { Avisar("Elija un renglón de la lista."); return; }
            // The route is read before the change because CargarVistas replaces _dtVistas, and
            // with it this row.
            string ruta = Ruta(fila);
            // El servicio puede rechazar el cambio; el motivo se avisa tal cual.
            try { new PublicacionVistaService().CambiarActivo(id, ponerlo); }
            catch (PublicacionRechazadaException ex) { Avisar(ex.Message); return; }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, Origen, ponerlo
                    ? "No se pudo volver a poner la vista en el menú."
                    : "No se pudo quitar la vista del menú.", ex);
                return;
            }
            RefrescarAcordeones();
            // After hiding a row with the checkbox off, the row drops out of the filtered view and
            // cannot be focused; the status text explains how to see it.
            CargarVistas(id);
            labelEstado.Caption = ponerlo
                ? $"«{ruta}» volvió al menú."
                : $"«{ruta}» salió del menú. Para verlo aquí marque «Ver también los quitados del menú».";
        }

        // Duplicar crea el renglón fuera del menú: la copia no aparece hasta que se pone.
        private void btnDuplicar_Click(object? sender, EventArgs e)
        {
            // Legacy rows are copied with direct SQL. A modern row without an id returns with no
            // notice.
            var fila = FilaEnfocada();
            if (fila == null) { Avisar("Elija un renglón de la lista."); return; }
            if (_usaEsquemaLegacy) { DuplicarLegacy(fila); return; }
            if (IdDe(fila) is not { } id) return;
            int copia;
            try { copia = new PublicacionVistaService().Duplicar(id); }
            catch (PublicacionRechazadaException ex) { Avisar(ex.Message); return; }
            catch (Exception ex) { ErroresUi.Mostrar(this, Origen, "No se pudo duplicar el renglón del menú.", ex); return; }
            // La copia nace quitada: el filtro oculta quitados por defecto, y una copia que no
            // aparece en la grilla se da por perdida.
            if (!chkVerQuitados.Checked) chkVerQuitados.Checked = true;
            // Checking the box raises chkVerQuitados_CheckedChanged, which reapplies the filter.
            // The reload then focuses the copy before its ficha opens.
            CargarVistas(copia);
            labelEstado.Caption = "La copia se creó fuera del menú. Al terminarla, póngala con «Volver al menú».";
            AbrirFicha(copia);
        }

        private void DuplicarLegacy(DataRow fila)
        {
            try
            {
                // La copia nace inactiva y editable, nunca estándar.
                const string Sql = @"
INSERT INTO dbo.VistasPersonalizadas
    (NombreVista, Descripcion, ConsultaSQL, TipoVista, Modulo, ConfiguracionControles, PermisosRoles, Activa, EsEditable, EsEstandar, UsuarioCreador)
SELECT NombreVista + N' (copia)', Descripcion, ConsultaSQL, TipoVista, Modulo, ConfiguracionControles, PermisosRoles, 0, 1, 0, @U
FROM dbo.VistasPersonalizadas WHERE IdVista = @Id;";
                using var cnn = SqlConnectionFactory.OpenNew(nameof(DuplicarLegacy));
                using var cmd = new SqlCommand(Sql, cnn);
                // AddWithValue infers each SQL type from the .NET value: a string for @U and an
                // int for @Id.
                cmd.Parameters.AddWithValue("@U", Program.UsuarioActual?.Usuario ?? "admin");
                cmd.Parameters.AddWithValue("@Id", Convert.ToInt32(fila["IdVista"], System.Globalization.CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { ErroresUi.Mostrar(this, Origen, "No se pudo duplicar la vista.", ex); return; }
            labelEstado.Caption = "La copia se creó inactiva.";
            CargarVistas();
        }

        /// <summary>
        /// Works only on legacy rows. It refuses standard views, asks for confirmation through the
        /// same dialog hook as Avisar, deletes by IdVista, then reloads and refreshes the open
        /// menus.
        /// </summary>
        private void btnEliminar_Click(object? sender, EventArgs e)
        {
            // Sólo el esquema anterior borra; en el menú se quita y se vuelve a poner.
            var fila = FilaEnfocada();
            if (!_usaEsquemaLegacy || fila == null) return;
            // "is true" matches only a boxed true, so a DBNull EsEstandar does not block deletion.
            if (fila["EsEstandar"] is true) { Avisar("Las vistas estándar no se eliminan."); return; }
            if (FrmPublicarVista.Preguntar(this, $"¿Eliminar la vista «{fila["NombreVista"]}»?", Text,
                    MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(btnEliminar_Click));
                using var cmd = new SqlCommand("DELETE FROM dbo.VistasPersonalizadas WHERE IdVista = @pk;", cnn);
                cmd.Parameters.AddWithValue("@pk", Convert.ToInt32(fila["IdVista"], System.Globalization.CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { ErroresUi.Mostrar(this, Origen, "No se pudo eliminar la vista.", ex); return; }
            CargarVistas(); RefrescarAcordeones();
        }

        /// <summary>
        /// A legacy row opens in VistaGenericaFrm only if it is active. A modern row opens its own
        /// form by name if one resolves, otherwise the generic consultation for its view key;
        /// marker rows and rows with neither are refused.
        /// </summary>
        private void btnAbrir_Click(object? sender, EventArgs e)
        {
            var fila = FilaEnfocada();
            if (fila == null) { Avisar("Elija un renglón de la lista."); return; }

            Form? frm;
            if (_usaEsquemaLegacy)
            {
                object? activaLeg = fila["Activa"];
                if (!(activaLeg is bool lactiva && lactiva)) { Avisar("La vista elegida está inactiva."); return; }
                frm = new VistaGenericaFrm(Convert.ToInt32(fila["IdVista"], System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                // Un renglón marcado no se abre: no tiene qué mostrar.
                if (fila["EsLapida"] is bool marca && marca)
                {
                    Avisar("Este renglón es la marca que impide que el sistema vuelva a crear uno que se movió o se renombró; no se edita, porque moverlo la liberaría.");
                    return;
                }
                string formulario = fila["formulario_consulta"] as string ?? string.Empty;
                string clave = fila["nombre_vista"] as string ?? string.Empty;
                // If the item has no name, the view key is used as the window title.
                string nombre = fila["nombre_item"] as string ?? clave;
                // Sin pantalla propia, la vista se abre en la consulta genérica (PuertaConsulta).
                frm = CrearFormulario(formulario);
                if (frm == null && !string.IsNullOrWhiteSpace(clave))
                    frm = new ConsultasGenericoFrm(nombre, PuertaConsulta.ConsultaDeVista(clave));
                if (frm == null) { Avisar("Este renglón no tiene pantalla de consulta ni vista que abrir."); return; }
            }

            // Como hijo MDI cuando hay donde dibujarlo y como ventana aparte cuando no.
            frm.MdiParent = MdiParent ?? ParentForm;
            if (frm.MdiParent == null) frm.StartPosition = FormStartPosition.CenterParent;
            frm.Show();
        }

        /// <summary>
        /// Resolves a form class by name. Three namespaces are tried in order, ignoring case, and
        /// then any Form type in the assembly with that simple name. For "X",
        /// IxriZo.Consultas.Personalizadas.X is tried first. The type must be non-abstract with a
        /// public parameterless constructor; the instance is cast with "as", so a type that is not
        /// a form gives null.
        /// </summary>
        private static Form? CrearFormulario(string formulario)
        {
            if (string.IsNullOrWhiteSpace(formulario)) return null;
            var asm = typeof(GestorVistasFrm).Assembly;
            var tipo = asm.GetType($"IxriZo.Consultas.Personalizadas.{formulario}", false, true)
                       ?? asm.GetType($"IxriZo.Consultas.{formulario}", false, true)
                       ?? asm.GetType($"IxriZo.{formulario}", false, true)
                       ?? asm.GetTypes().FirstOrDefault(t => t.Name.Equals(formulario, StringComparison.OrdinalIgnoreCase) && typeof(Form).IsAssignableFrom(t));
            if (tipo == null || tipo.IsAbstract || tipo.GetConstructor(Type.EmptyTypes) == null) return null;
            return Activator.CreateInstance(tipo) as Form;
        }

        private void btnCerrar_Click(object? sender, EventArgs e) => Close();

        /// <summary>
        /// Disposes the designer container, which owns barManager1, then lets the base form dispose
        /// the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the button strip and the warning label dock at the top, the status bar
        /// at the bottom, and the tabs fill the rest. Events are wired here. tabVistas is added to
        /// Controls first, so with Fill docking it takes only the space the other docked controls
        /// leave.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            flpBotones = new FlowLayoutPanel();
            btnNueva = new DevExpress.XtraEditors.SimpleButton();
            btnEditar = new DevExpress.XtraEditors.SimpleButton();
            btnAbrir = new DevExpress.XtraEditors.SimpleButton();
            btnQuitar = new DevExpress.XtraEditors.SimpleButton();
            btnVolver = new DevExpress.XtraEditors.SimpleButton();
            btnDuplicar = new DevExpress.XtraEditors.SimpleButton();
            btnEliminar = new DevExpress.XtraEditors.SimpleButton();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            lblAviso = new DevExpress.XtraEditors.LabelControl();
            tabVistas = new DevExpress.XtraTab.XtraTabControl();
            tabMenu = new DevExpress.XtraTab.XtraTabPage();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            chkVerQuitados = new DevExpress.XtraEditors.CheckEdit();
            tabSinPublicar = new DevExpress.XtraTab.XtraTabPage();
            gridSinPublicar = new DevExpress.XtraGrid.GridControl();
            gridViewSinPublicar = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpSinPublicar = new FlowLayoutPanel();
            btnPublicarVista = new DevExpress.XtraEditors.SimpleButton();
            lblSinPublicar = new DevExpress.XtraEditors.LabelControl();
            barManager1 = new DevExpress.XtraBars.BarManager(components);
            bar3 = new DevExpress.XtraBars.Bar();
            labelRegistros = new DevExpress.XtraBars.BarStaticItem();
            labelEstado = new DevExpress.XtraBars.BarStaticItem();
            barDockControlTop = new DevExpress.XtraBars.BarDockControl();
            barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
            barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
            barDockControlRight = new DevExpress.XtraBars.BarDockControl();
            flpBotones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)tabVistas).BeginInit();
            tabVistas.SuspendLayout();
            tabMenu.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkVerQuitados.Properties).BeginInit();
            tabSinPublicar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridSinPublicar).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewSinPublicar).BeginInit();
            flpSinPublicar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
            SuspendLayout();
            //
            // flpBotones
            //
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnNueva);
            flpBotones.Controls.Add(btnEditar);
            flpBotones.Controls.Add(btnAbrir);
            flpBotones.Controls.Add(btnQuitar);
            flpBotones.Controls.Add(btnVolver);
            flpBotones.Controls.Add(btnDuplicar);
            flpBotones.Controls.Add(btnEliminar);
            flpBotones.Controls.Add(btnCerrar);
            flpBotones.Dock = DockStyle.Top;
            flpBotones.Location = new Point(0, 0);
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(6, 8, 6, 4);
            flpBotones.Size = new Size(1200, 52);
            flpBotones.TabIndex = 0;
            //
            // btnNueva
            //
            btnNueva.Margin = new Padding(4);
            btnNueva.Name = "btnNueva";
            btnNueva.Size = new Size(170, 32);
            btnNueva.TabIndex = 0;
            btnNueva.Text = "Publicar una vista…";
            btnNueva.Click += btnNueva_Click;
            //
            // btnEditar
            //
            btnEditar.Margin = new Padding(4);
            btnEditar.Name = "btnEditar";
            btnEditar.Size = new Size(110, 32);
            btnEditar.TabIndex = 1;
            btnEditar.Text = "Editar…";
            btnEditar.Click += btnEditar_Click;
            //
            // btnAbrir
            //
            btnAbrir.Margin = new Padding(4);
            btnAbrir.Name = "btnAbrir";
            btnAbrir.Size = new Size(120, 32);
            btnAbrir.TabIndex = 2;
            btnAbrir.Text = "Abrir vista";
            btnAbrir.Click += btnAbrir_Click;
            //
            // btnQuitar
            //
            btnQuitar.Margin = new Padding(4);
            btnQuitar.Name = "btnQuitar";
            btnQuitar.Size = new Size(140, 32);
            btnQuitar.TabIndex = 3;
            btnQuitar.Text = "Quitar del menú";
            btnQuitar.Click += btnQuitar_Click;
            //
            // btnVolver
            //
            btnVolver.Margin = new Padding(4);
            btnVolver.Name = "btnVolver";
            btnVolver.Size = new Size(140, 32);
            btnVolver.TabIndex = 4;
            btnVolver.Text = "Volver al menú";
            btnVolver.Click += btnVolver_Click;
            //
            // btnDuplicar
            //
            btnDuplicar.Margin = new Padding(4);
            btnDuplicar.Name = "btnDuplicar";
            btnDuplicar.Size = new Size(110, 32);
            btnDuplicar.TabIndex = 5;
            btnDuplicar.Text = "Duplicar";
            btnDuplicar.Click += btnDuplicar_Click;
            //
            // btnEliminar
            //
            btnEliminar.Margin = new Padding(4);
            btnEliminar.Name = "btnEliminar";
            btnEliminar.Size = new Size(110, 32);
            btnEliminar.TabIndex = 6;
            btnEliminar.Text = "Eliminar";
            btnEliminar.Visible = false;
            btnEliminar.Click += btnEliminar_Click;
            //
            // btnCerrar
            //
            btnCerrar.Margin = new Padding(4);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(110, 32);
            btnCerrar.TabIndex = 7;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // lblAviso
            //
            lblAviso.Appearance.Options.UseTextOptions = true;
            lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAviso.Dock = DockStyle.Top;
            lblAviso.Location = new Point(0, 52);
            lblAviso.Name = "lblAviso";
            lblAviso.Padding = new Padding(10, 6, 10, 6);
            lblAviso.Size = new Size(1200, 27);
            lblAviso.TabIndex = 1;
            lblAviso.Visible = false;
            //
            // tabVistas
            //
            tabVistas.Dock = DockStyle.Fill;
            tabVistas.Location = new Point(0, 79);
            tabVistas.Name = "tabVistas";
            tabVistas.SelectedTabPage = tabMenu;
            tabVistas.Size = new Size(1200, 501);
            tabVistas.TabIndex = 2;
            tabVistas.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { tabMenu, tabSinPublicar });
            tabVistas.SelectedPageChanged += tabVistas_SelectedPageChanged;
            //
            // tabMenu
            //
            tabMenu.Controls.Add(gridControl1);
            tabMenu.Controls.Add(chkVerQuitados);
            tabMenu.Name = "tabMenu";
            tabMenu.Size = new Size(1198, 476);
            tabMenu.Text = "En el menú";
            //
            // gridControl1
            //
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new Point(0, 28);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new Size(1198, 448);
            gridControl1.TabIndex = 1;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            //
            // gridView1
            //
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsView.ShowAutoFilterRow = true;
            gridView1.OptionsView.ShowGroupPanel = false;
            gridView1.FocusedRowChanged += gridView1_FocusedRowChanged;
            gridView1.DoubleClick += gridView1_DoubleClick;
            //
            // chkVerQuitados
            //
            chkVerQuitados.Dock = DockStyle.Top;
            chkVerQuitados.Location = new Point(0, 0);
            chkVerQuitados.Name = "chkVerQuitados";
            chkVerQuitados.Padding = new Padding(6, 4, 6, 4);
            chkVerQuitados.Properties.Caption = "Ver también los quitados del menú";
            chkVerQuitados.Size = new Size(1198, 28);
            chkVerQuitados.TabIndex = 0;
            chkVerQuitados.CheckedChanged += chkVerQuitados_CheckedChanged;
            //
            // tabSinPublicar
            //
            tabSinPublicar.Controls.Add(gridSinPublicar);
            tabSinPublicar.Controls.Add(flpSinPublicar);
            tabSinPublicar.Name = "tabSinPublicar";
            tabSinPublicar.Size = new Size(1198, 476);
            tabSinPublicar.Text = "Vistas de la base sin publicar";
            //
            // gridSinPublicar
            //
            gridSinPublicar.Dock = DockStyle.Fill;
            gridSinPublicar.Location = new Point(0, 44);
            gridSinPublicar.MainView = gridViewSinPublicar;
            gridSinPublicar.Name = "gridSinPublicar";
            gridSinPublicar.Size = new Size(1198, 432);
            gridSinPublicar.TabIndex = 1;
            gridSinPublicar.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewSinPublicar });
            //
            // gridViewSinPublicar
            //
            gridViewSinPublicar.GridControl = gridSinPublicar;
            gridViewSinPublicar.Name = "gridViewSinPublicar";
            gridViewSinPublicar.OptionsBehavior.Editable = false;
            gridViewSinPublicar.OptionsBehavior.ReadOnly = true;
            gridViewSinPublicar.OptionsView.ShowAutoFilterRow = true;
            gridViewSinPublicar.OptionsView.ShowGroupPanel = false;
            gridViewSinPublicar.DoubleClick += gridViewSinPublicar_DoubleClick;
            //
            // flpSinPublicar
            //
            flpSinPublicar.AutoSize = true;
            flpSinPublicar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpSinPublicar.Controls.Add(btnPublicarVista);
            flpSinPublicar.Controls.Add(lblSinPublicar);
            flpSinPublicar.Dock = DockStyle.Top;
            flpSinPublicar.Location = new Point(0, 0);
            flpSinPublicar.Name = "flpSinPublicar";
            flpSinPublicar.Padding = new Padding(4);
            flpSinPublicar.Size = new Size(1198, 44);
            flpSinPublicar.TabIndex = 0;
            //
            // btnPublicarVista
            //
            btnPublicarVista.Margin = new Padding(4);
            btnPublicarVista.Name = "btnPublicarVista";
            btnPublicarVista.Size = new Size(120, 32);
            btnPublicarVista.TabIndex = 0;
            btnPublicarVista.Text = "Publicar…";
            btnPublicarVista.Click += btnPublicarVista_Click;
            //
            // lblSinPublicar
            //
            lblSinPublicar.Anchor = AnchorStyles.Left;
            lblSinPublicar.Margin = new Padding(8, 4, 4, 4);
            lblSinPublicar.Name = "lblSinPublicar";
            lblSinPublicar.Size = new Size(250, 13);
            lblSinPublicar.TabIndex = 1;
            lblSinPublicar.Text = "Elija una vista de la base y presione «Publicar…».";
            //
            // barManager1
            //
            barManager1.Bars.AddRange(new DevExpress.XtraBars.Bar[] { bar3 });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] { labelRegistros, labelEstado });
            barManager1.MaxItemId = 2;
            barManager1.StatusBar = bar3;
            //
            // bar3
            //
            bar3.BarName = "Status bar";
            bar3.CanDockStyle = DevExpress.XtraBars.BarCanDockStyle.Bottom;
            bar3.DockCol = 0;
            bar3.DockRow = 0;
            bar3.DockStyle = DevExpress.XtraBars.BarDockStyle.Bottom;
            bar3.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[]
            {
                new DevExpress.XtraBars.LinkPersistInfo(labelRegistros),
                new DevExpress.XtraBars.LinkPersistInfo(labelEstado, true)
            });
            bar3.OptionsBar.AllowQuickCustomization = false;
            bar3.OptionsBar.DrawDragBorder = false;
            bar3.OptionsBar.UseWholeRow = true;
            bar3.Text = "Status bar";
            //
            // labelRegistros
            //
            labelRegistros.Caption = "Renglones: 0";
            labelRegistros.Id = 0;
            labelRegistros.Name = "labelRegistros";
            //
            // labelEstado
            //
            labelEstado.Id = 1;
            labelEstado.Name = "labelEstado";
            //
            // barDockControlTop
            //
            barDockControlTop.CausesValidation = false;
            barDockControlTop.Dock = DockStyle.Top;
            barDockControlTop.Location = new Point(0, 0);
            barDockControlTop.Manager = barManager1;
            barDockControlTop.Size = new Size(1200, 0);
            //
            // barDockControlBottom
            //
            barDockControlBottom.CausesValidation = false;
            barDockControlBottom.Dock = DockStyle.Bottom;
            barDockControlBottom.Location = new Point(0, 580);
            barDockControlBottom.Manager = barManager1;
            barDockControlBottom.Size = new Size(1200, 26);
            //
            // barDockControlLeft
            //
            barDockControlLeft.CausesValidation = false;
            barDockControlLeft.Dock = DockStyle.Left;
            barDockControlLeft.Location = new Point(0, 0);
            barDockControlLeft.Manager = barManager1;
            barDockControlLeft.Size = new Size(0, 580);
            //
            // barDockControlRight
            //
            barDockControlRight.CausesValidation = false;
            barDockControlRight.Dock = DockStyle.Right;
            barDockControlRight.Location = new Point(1200, 0);
            barDockControlRight.Manager = barManager1;
            barDockControlRight.Size = new Size(0, 580);
            //
            // GestorVistasFrm
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1200, 606);
            Controls.Add(tabVistas);
            Controls.Add(lblAviso);
            Controls.Add(flpBotones);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Name = "GestorVistasFrm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Gestión de vistas";
            Load += GestorVistasFrm_Load;
            flpBotones.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)tabVistas).EndInit();
            tabVistas.ResumeLayout(false);
            tabMenu.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkVerQuitados.Properties).EndInit();
            tabSinPublicar.ResumeLayout(false);
            tabSinPublicar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridSinPublicar).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewSinPublicar).EndInit();
            flpSinPublicar.ResumeLayout(false);
            flpSinPublicar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
