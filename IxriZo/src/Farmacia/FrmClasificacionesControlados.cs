/*
 * A Windows Forms editor for a two-level catalog: control groups, each with a régimen, and the
 * subgroups inside them that articles are classified into. The left tree shows every group
 * followed by its subgroups, plus a synthetic "Sin grupo" node for subgroups whose group is
 * missing. The right panel edits whichever record is current. In Load, a CatalogoCrudBar is
 * mounted that drives new, save, delete and navigation by calling back into Ir, Guardar,
 * Anterior/Siguiente, PuedeEliminar and Eliminar. Groups are keyed by their negated id and
 * subgroups by their own id, all in one _orden list that CargarCatalogo rebuilds after every
 * change. After each load, a HuellaPantalla snapshot gives the baseline the bar uses to ask
 * whether there are unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Dapper;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraLayout;
using DevExpress.XtraTreeList.Columns;
using IxriZo.Core.Catalogos;
using IxriZo.Core.Farmacia;
using IxriZo.Edicion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Farmacia
{
    public class FrmClasificacionesControlados : XtraForm
    {
        // Los grupos llevan su id en negativo dentro de la navegación del catálogo: grupos y subgrupos
        // comparten la misma barra, así que un grupo con id 2 no debe confundirse con el subgrupo 2.

        private const int NodoSinGrupo = int.MinValue;

        /// <summary>
        /// Navigation order: each group's negated id followed by its subgroups' ids, then the
        /// orphan subgroups. Siguiente, Anterior and the bar's Total all read it, and
        /// CargarCatalogo rebuilds it.
        /// </summary>
        private readonly List<int> _orden = new List<int>();
        /// <summary>
        /// Starts as an empty tree so that lookups made before the first load find nothing instead
        /// of dereferencing null.
        /// </summary>
        private GruposControlRepo.Arbol _arbol = new GruposControlRepo.Arbol(
            Array.Empty<GruposControlRepo.Grupo>(), Array.Empty<GruposControlRepo.Subgrupo>());
        /// <summary>
        /// Null while a new record (alta) is on screen, negative for a group, positive for a
        /// subgroup; it is set only after Ir has loaded the record successfully.
        /// </summary>
        private int? _idActual;
        /// <summary>
        /// Kind of the alta on screen; TipoEnPantalla falls back to it when _idActual is null.
        /// </summary>
        private Tipo _tipoAlta = Tipo.Grupo;
        /// <summary>
        /// Set only for the duration of PedirAlta's call to the bar's Nuevo, so PrepararAlta can
        /// tell which button asked for the alta; the finally there clears it together with
        /// _grupoParaAlta.
        /// </summary>
        private Tipo? _altaPedida;
        private int? _grupoParaAlta;
        private List<TipoOpcion> _tipos = new List<TipoOpcion>();
        /// <summary>
        /// Stored ClaveTipo of a subgroup that has no IdTipo. Every Ir resets it; MostrarReglas and
        /// ConfirmarTipo read it.
        /// </summary>
        private string _claveHuerfana = string.Empty;
        private CatalogoCrudBar _barra;
        private HuellaPantalla _huella;
        private CatalogoCrudService _servicioGrupos;
        private CatalogoCrudService _servicioSubgrupos;
        /// <summary>
        /// Verdict from PuedeEliminar's VerificarBorrado, passed on to the service's Eliminar;
        /// PuedeEliminar resets it to null each time it runs.
        /// </summary>
        private BorradoCatalogoPlan.Resultado _veredicto;
        /// <summary>
        /// True while code itself rebinds or refocuses the tree, so TreeGrupos_FocusedNodeChanged
        /// does not treat that as the user choosing a record.
        /// </summary>
        private bool _sincronizandoArbol;
        /// <summary>
        /// True while MostrarGrupo or MostrarSubgrupo fill the editors, so each EditValueChanged
        /// does not redraw the hints; they call MostrarTextos once at the end instead.
        /// </summary>
        private bool _cargando;

        private enum Tipo
        {
            Grupo = 0,
            Subgrupo = 1,
        }

        public FrmClasificacionesControlados()
        {
            InitializeComponent();
            // Needs the controls that InitializeComponent creates, so it must run after it.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Group nodes and the "Sin grupo" node carry IdPadre 0, so this root value puts them
            // at the top level.
            treeGrupos.RootValue = 0;

            lkpRegimen.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Régimen"));
            // The lookup stores the régimen code (ValueMember "Codigo"); MostrarTextos and Guardar
            // turn it back into a régimen with DeCodigo.
            lkpRegimen.Properties.DataSource = GruposControlSanitario.Regimenes
                .Select(r => new RegimenOpcion
                {
                    Codigo = GruposControlSanitario.Codigo(r),
                    Nombre = GruposControlSanitario.Nombre(r),
                }).ToList();

            lkpGrupoPadre.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Grupo"));
            lkpGrupoPadre.Properties.Columns.Add(new LookUpColumnInfo("NombreRegimen", "Régimen"));

            lkpListaLgs.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Lista de la LGS"));
            lkpListaLgs.Properties.Columns.Add(new LookUpColumnInfo("Fundamento", "Fundamento"));

            lkpTipo.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Tipo de receta"));
            lkpTipo.Properties.Columns.Add(new LookUpColumnInfo("MaxSurtidos", "Surtidos"));
            lkpTipo.Properties.Columns.Add(new LookUpColumnInfo("DiasVigencia", "Días"));
        }

        private void FrmClasificacionesControlados_Load(object sender, EventArgs e)
        {
            try
            {
                using (var cn = SqlConnectionFactory.OpenNew("FrmClasificacionesControlados_Load"))
                {
                    // Checks the tables exist before anything reads them. Close is posted with
                    // BeginInvoke so that it runs after this Load handler has returned.
                    if (!GruposControlRepo.GruposDisponibles(cn))
                    {
                        XtraMessageBox.Show(this,
                            "Esta base todavía no tiene los grupos de control de medicamentos: falta aplicarle " +
                            "la actualización de la base (V574). Se aplica sola al entrar a Administración " +
                            "con esta versión, o con «Verificar/Reparar tablas».",
                            "Grupos de control", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        BeginInvoke(new Action(Close));
                        return;
                    }
                }

                // Types must be loaded before any record is shown, because MostrarSubgrupo selects
                // lkpTipo by IdTipo against this list.
                CargarTipos();
                CargarCatalogo();
                // Either service can come back null when its table's schema cannot be read;
                // PuedeEliminar and Eliminar then refuse to delete.
                _servicioGrupos = CrearServicio("GruposControlSanitario");
                _servicioSubgrupos = CrearServicio("ClasificacionControlados");
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudo leer el catálogo de grupos de control:\n" + ex.Message,
                    "Grupos de control", MessageBoxButtons.OK, MessageBoxIcon.Error);
                BeginInvoke(new Action(Close));
                return;
            }

            // The bar is mounted only after the catalog loaded, so the callbacks see a filled
            // _orden; HayCambios answers false until _huella exists.
            _barra = CatalogoCrudBar.Montar(this, new CatalogoCrudOpciones
            {
                Tabla = "ClasificacionControlados",
                Navegan = new Control[] { panelArbol },
                IdActual = () => _idActual,
                Guardar = Guardar,
                Ir = IrYTomarHuella,
                Anterior = Anterior,
                Siguiente = Siguiente,
                Total = () => _orden.Count,
                Eliminar = Eliminar,
                PuedeEliminar = PuedeEliminar,
                HayCambios = () => _huella?.HayCambios() ?? false,
                DescripcionGuardado = DescripcionGuardado,
            });

            // The predicate picks out the bar's own controls and the tree panel, which the
            // snapshot treats apart from the edited fields.
            _huella = new HuellaPantalla(this, c => (_barra?.Contiene(c) ?? false) || ReferenceEquals(c, panelArbol));

            // An empty catalog gives null, which Ir turns into an alta of a group.
            int? primero = _orden.Count > 0 ? _orden[0] : (int?)null;
            IrYTomarHuella(primero);
            _barra.Refrescar();
        }

        private void FrmClasificacionesControlados_Shown(object sender, EventArgs e)
        {
            // The baseline is taken again once the form is visible, so it matches what the user
            // first sees.
            _huella?.Tomar();
            _barra?.Refrescar();
        }

        /// <summary>El esquema de la tabla sale de la base; si no se puede leer, no hay servicio.</summary>
        private static CatalogoCrudService CrearServicio(string tabla)
        {
            try
            {
                var esquema = CatalogoEsquema.LeerPrimera(tabla);
                return esquema == null ? null : new CatalogoCrudService(esquema);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmClasificacionesControlados] esquema de " + tabla + ": " + ex.Message);
                return null;
            }
        }

        internal sealed class TipoOpcion
        {
            public int IdTipo { get; init; }
            public string Clave { get; init; } = string.Empty;
            public string Nombre { get; init; } = string.Empty;
            public int MaxSurtidos { get; init; }
            public int DiasVigencia { get; init; }
            public bool PermiteControlados { get; init; }
        }

        internal sealed class ListaLgsOpcion
        {
            public string Clave { get; init; } = string.Empty;
            public string Nombre { get; init; } = string.Empty;
            public string Fundamento { get; init; } = string.Empty;
        }

        internal sealed class RegimenOpcion
        {
            public string Codigo { get; init; } = string.Empty;
            public string Nombre { get; init; } = string.Empty;
        }

        internal sealed class GrupoOpcion
        {
            public int IdGrupo { get; init; }
            public string Nombre { get; init; } = string.Empty;
            public string NombreRegimen { get; init; } = string.Empty;
        }

        /// <summary>
        /// The reader reads these columns by position 0 to 6, so their order must not change.
        /// ISNULL makes a missing MaxSurtidos 1, PermiteControlados false and Activo true.
        /// </summary>
        internal const string SqlTipos = @"
            SELECT IdTipo, Clave, Nombre, ISNULL(MaxSurtidos,1), DiasVigencia, CAST(ISNULL(PermiteControlados,0) AS BIT),
                   CAST(ISNULL(Activo,1) AS BIT)
              FROM dbo.TiposReceta
             ORDER BY Nombre";

        /// <summary>Los tipos INACTIVOS no se descartan: un subgrupo puede seguir exigiendo uno. Se
        /// ofrecen marcados, no ocultos.</summary>
        private void CargarTipos()
        {
            var datos = new List<TipoOpcion>();
            using (var cn = SqlConnectionFactory.OpenNew("CargarTipos"))
            using (var cmd = new SqlCommand(SqlTipos, cn))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                {
                    // Column 6 is Activo; an inactive type keeps its row and only gets "
                    // (inactivo)" appended to its name.
                    bool activo = rd.GetBoolean(6);
                    datos.Add(new TipoOpcion
                    {
                        IdTipo = rd.GetInt32(0), Clave = rd.GetString(1),
                        Nombre = activo ? rd.GetString(2) : rd.GetString(2) + " (inactivo)",
                        MaxSurtidos = rd.GetInt32(3), DiasVigencia = rd.GetInt32(4),
                        PermiteControlados = rd.GetBoolean(5),
                    });
                }
            _tipos = datos;
            // The list becomes lkpTipo's data, keyed by IdTipo as set in InitializeComponent.
            lkpTipo.Properties.DataSource = _tipos;
        }

        // ============================================================
        //  Árbol
        // ============================================================

        internal sealed class NodoArbol
        {
            /// <summary>
            /// Id and IdPadre are the tree's key and parent fields: IdPadre is 0 for top nodes, a
            /// negated group id for a subgroup, or NodoSinGrupo for an orphan.
            /// </summary>
            public int Id { get; init; }
            public int IdPadre { get; init; }
            public string Nombre { get; init; } = string.Empty;
            public string Detalle { get; init; } = string.Empty;
            public int? Articulos { get; init; }
        }

        /// <summary>
        /// Rereads the whole catalog and rebuilds _orden, the tree and the parent-group lookup. For
        /// example, groups 1 (subgroups 5 and 7) and 2 (subgroup 3), plus orphan 9, give _orden =
        /// [-1, 5, 7, -2, 3, 9].
        /// </summary>
        private void CargarCatalogo()
        {
            using (var cn = SqlConnectionFactory.OpenNew("CargarCatalogo"))
                _arbol = GruposControlRepo.CargarArbol(cn);

            _orden.Clear();
            var nodos = new List<NodoArbol>();
            // Set of existing group ids, used below to find subgroups whose group is null or
            // missing.
            var idsGrupo = new HashSet<int>(_arbol.Grupos.Select(g => g.IdGrupo));

            foreach (var g in _arbol.Grupos)
            {
                _orden.Add(-g.IdGrupo);
                nodos.Add(new NodoArbol
                {
                    Id = -g.IdGrupo, IdPadre = 0,
                    Nombre = g.Nombre + (g.Activo ? string.Empty : " (inactivo)"),
                    Detalle = GruposControlSanitario.Nombre(g.Regimen),
                    Articulos = g.Articulos,
                });

                foreach (var s in _arbol.Subgrupos.Where(s => s.IdGrupo == g.IdGrupo))
                {
                    _orden.Add(s.IdClasificacion);
                    // A subgroup's Detalle shows its LGS list only when its group's régimen
                    // carries one.
                    nodos.Add(NodoDe(s, -g.IdGrupo, GruposControlSanitario.LlevaListaLgs(g.Regimen)));
                }
            }

            // Los subgrupos cuyo grupo falta no se pierden: se cuelgan bajo un aviso.
            var huerfanos = _arbol.Subgrupos
                .Where(s => !s.IdGrupo.HasValue || !idsGrupo.Contains(s.IdGrupo.Value)).ToList();
            // The "Sin grupo" node appears only when orphans exist; its article count is the sum
            // of theirs.
            if (huerfanos.Count > 0)
            {
                nodos.Add(new NodoArbol
                {
                    Id = NodoSinGrupo, IdPadre = 0, Nombre = "Sin grupo",
                    Detalle = "Se tratan como controlados de ley",
                    Articulos = huerfanos.Sum(s => s.Articulos),
                });
                foreach (var s in huerfanos)
                {
                    _orden.Add(s.IdClasificacion);
                    // Orphans are shown as deLey, matching the rule that a subgroup without a
                    // group counts as controlled by law.
                    nodos.Add(NodoDe(s, NodoSinGrupo, deLey: true));
                }
            }

            // Rebinding the data moves the focused node; the flag keeps that from triggering
            // navigation.
            _sincronizandoArbol = true;
            try
            {
                treeGrupos.DataSource = nodos;
                treeGrupos.ExpandAll();
            }
            finally { _sincronizandoArbol = false; }

            // Inactive groups stay selectable as parents but are marked, as in the tree.
            lkpGrupoPadre.Properties.DataSource = _arbol.Grupos
                .Select(g => new GrupoOpcion
                {
                    IdGrupo = g.IdGrupo,
                    Nombre = g.Nombre + (g.Activo ? string.Empty : " (inactivo)"),
                    NombreRegimen = GruposControlSanitario.Nombre(g.Regimen),
                }).ToList();
        }

        /// <summary>
        /// Builds a subgroup's node. When deLey is set, Detalle is the list's catalog name, or the
        /// raw stored key when the catalog does not know it; otherwise Detalle is empty.
        /// </summary>
        private static NodoArbol NodoDe(GruposControlRepo.Subgrupo s, int idPadre, bool deLey)
        {
            return new NodoArbol
            {
                Id = s.IdClasificacion, IdPadre = idPadre,
                Nombre = s.Nombre + (s.Activo ? string.Empty : " (inactivo)"),
                Detalle = deLey ? CatalogoRecetasLey.Grupo(s.ListaLgs)?.Nombre ?? s.ListaLgs : string.Empty,
                Articulos = s.Articulos,
            };
        }

        /// <summary>
        /// Ignores focus changes made by code, those before the bar exists, those on the synthetic
        /// node, and those on the record already shown.
        /// </summary>
        private void TreeGrupos_FocusedNodeChanged(object sender, DevExpress.XtraTreeList.FocusedNodeChangedEventArgs e)
        {
            if (_sincronizandoArbol || _barra == null || e.Node == null) return;
            if (!(treeGrupos.GetDataRecordByNode(e.Node) is NodoArbol nodo)) return;
            if (nodo.Id == NodoSinGrupo) return;
            if (nodo.Id == _idActual) return;

            int destino = nodo.Id;
            // Navigation is posted so that it runs after the focus change completes. If the bar's
            // IrA does not move, focus returns to the node of the record still on screen.
            BeginInvoke(new Action(() =>
            {
                if (_barra.IrA(destino)) return;
                SeleccionarNodo(_idActual);
            }));
        }

        /// <summary>
        /// A null id, or an id with no node, leaves no node focused, which is how an alta shows in
        /// the tree.
        /// </summary>
        private void SeleccionarNodo(int? id)
        {
            _sincronizandoArbol = true;
            try
            {
                var n = id.HasValue ? treeGrupos.FindNodeByKeyID(id.Value) : null;
                treeGrupos.FocusedNode = n;
                if (n != null) treeGrupos.MakeNodeVisible(n);
            }
            finally { _sincronizandoArbol = false; }
        }

        // ============================================================
        //  Navegación
        // ============================================================

        private int? Siguiente(int? id)
        {
            if (_orden.Count == 0) return null;
            if (id == null) return _orden[0];
            int i = _orden.IndexOf(id.Value);
            if (i < 0) return _orden[0];
            return i + 1 < _orden.Count ? _orden[i + 1] : (int?)null;
        }

        /// <summary>
        /// Mirror of Siguiente: null or an unknown id goes to the last entry, and the first entry
        /// has nothing before it.
        /// </summary>
        private int? Anterior(int? id)
        {
            if (_orden.Count == 0) return null;
            if (id == null) return _orden[_orden.Count - 1];
            int i = _orden.IndexOf(id.Value);
            if (i < 0) return _orden[_orden.Count - 1];
            return i > 0 ? _orden[i - 1] : (int?)null;
        }

        // ============================================================
        //  Lo que SE VE depende de lo que se edita
        // ============================================================

        private void IrYTomarHuella(int? id)
        {
            Ir(id);
            _huella?.Tomar();
        }

        /// <summary>
        /// Always reloads the record from the database rather than from _arbol. A negative id is a
        /// group and is negated back, so -4 loads group 4. A record that is no longer found goes to
        /// YaNoExiste.
        /// </summary>
        private void Ir(int? id)
        {
            // Cleared first so that only MostrarSubgrupo can set it for the record now being
            // shown.
            _claveHuerfana = string.Empty;
            if (id == null) { PrepararAlta(); return; }

            if (id.Value < 0)
            {
                GruposControlRepo.GrupoCaptura g;
                using (var cn = SqlConnectionFactory.OpenNew("Ir"))
                    g = GruposControlRepo.CargarGrupo(cn, -id.Value);
                if (g == null) { YaNoExiste(); return; }
                _idActual = id;
                MostrarGrupo(g);
            }
            else
            {
                GruposControlRepo.SubgrupoCaptura s;
                using (var cn = SqlConnectionFactory.OpenNew("Ir"))
                    s = GruposControlRepo.CargarSubgrupo(cn, id.Value);
                if (s == null) { YaNoExiste(); return; }
                _idActual = id;
                MostrarSubgrupo(s);
            }
            SeleccionarNodo(id);
        }

        /// <summary>
        /// Rereads the catalog and moves to the first record, or to an alta if none remain; the
        /// caller's snapshot, if any, is taken afterwards.
        /// </summary>
        private void YaNoExiste()
        {
            XtraMessageBox.Show(this, "Ese grupo o subgrupo ya no existe: otra caja lo borró.",
                "Grupos de control", MessageBoxButtons.OK, MessageBoxIcon.Information);
            CargarCatalogo();
            _idActual = null;
            if (_orden.Count > 0) Ir(_orden[0]); else PrepararAlta();
        }

        private void PrepararAlta()
        {
            // A requested alta wins; otherwise the new record has the same kind, and the same
            // group, as what is on screen.
            Tipo tipo = _altaPedida ?? TipoEnPantalla();
            int? grupo = _altaPedida != null ? _grupoParaAlta : GrupoEnPantalla();
            // A subgroup needs a group, so with no groups the alta becomes one of a group.
            if (tipo == Tipo.Subgrupo && _arbol.Grupos.Count == 0) tipo = Tipo.Grupo;

            _idActual = null;
            _tipoAlta = tipo;
            if (tipo == Tipo.Grupo)
            {
                // Un grupo nace «Solo clasifica»: agrupa sin cambiar la venta.
                int orden = _arbol.Grupos.Count == 0 ? 10 : _arbol.Grupos.Max(g => g.Orden) + 10;
                MostrarGrupo(new GruposControlRepo.GrupoCaptura
                    { Regimen = GruposControlSanitario.Regimen.SoloClasifica, Orden = Math.Min(orden, 9999) });
            }
            else MostrarSubgrupo(new GruposControlRepo.SubgrupoCaptura { IdGrupo = grupo });
            // Clears focus in the tree, since an alta has no node.
            SeleccionarNodo(null);
        }

        private Tipo TipoEnPantalla()
        {
            // A current id decides by its sign; without one, the kind of the pending alta applies.
            if (_idActual is { } id && id != 0) return id < 0 ? Tipo.Grupo : Tipo.Subgrupo;
            return _tipoAlta;
        }

        /// <summary>
        /// Also blanks every subgroup-only editor, so no value from a previously shown subgroup
        /// stays behind.
        /// </summary>
        private void MostrarGrupo(GruposControlRepo.GrupoCaptura g)
        {
            _cargando = true;
            try
            {
                txtClave.Text = g.Clave;
                txtNombre.Text = g.Nombre;
                lkpRegimen.EditValue = GruposControlSanitario.Codigo(g.Regimen);
                spnOrden.Value = g.Orden;
                txtFundamento.Text = g.Fundamento;
                memDescripcion.Text = g.Descripcion;
                chkActivo.Checked = g.Activo;

                lkpGrupoPadre.EditValue = null;
                string valor;
                // With null, the list offers only the catalog's lists and the out value stays
                // null.
                lkpListaLgs.Properties.DataSource = ListasDeLaLey(null, out valor);
                lkpListaLgs.EditValue = null;
                lkpTipo.EditValue = null;
                spnMaxUnidades.Value = 0;
            }
            finally { _cargando = false; }
            MostrarTextos();
        }

        private void MostrarSubgrupo(GruposControlRepo.SubgrupoCaptura s)
        {
            _cargando = true;
            try
            {
                txtClave.Text = s.Clave;
                txtNombre.Text = s.Nombre;
                // The parent is set first, because MostrarTextos later reads its régimen to decide
                // which fields to show.
                lkpGrupoPadre.EditValue = s.IdGrupo;

                string valor;
                lkpListaLgs.Properties.DataSource = ListasDeLaLey(s.ListaLgs, out valor);
                // Uses the normalized key from ListasDeLaLey, so a stored key that the catalog
                // does not know still displays.
                lkpListaLgs.EditValue = valor;

                // Lo guardado se conserva aunque ya no exista en el catálogo: la pantalla no puede
                // borrarle el tipo sin que nadie lo decida. Con id se elige por id; una clave huérfana
                // no tiene a qué ficha corresponder, así que es de solo aviso.
                lkpTipo.EditValue = s.IdTipo;
                // A subgroup with an IdTipo never gets an orphan key, even if it also stores a
                // ClaveTipo.
                if (s.IdTipo == null && !string.IsNullOrWhiteSpace(s.ClaveTipo)) _claveHuerfana = s.ClaveTipo.Trim();

                spnMaxUnidades.Value = s.MaxUnidades;
                txtFundamento.Text = s.Fundamento;
                memDescripcion.Text = s.Descripcion;
                chkActivo.Checked = s.Activo;

                // Blanks the group-only editors, so no value from a group shown earlier remains.
                lkpRegimen.EditValue = null;
                spnOrden.Value = 0;
            }
            finally { _cargando = false; }
            MostrarTextos();
        }

        /// <summary>Lo guardado que ya no está en el catálogo se conserva a la vista: la pantalla no
        /// decide borrarlo. El valor es la clave de la lista.</summary>
        private static List<ListaLgsOpcion> ListasDeLaLey(string actual, out string valor)
        {
            var datos = CatalogoRecetasLey.Grupos
                .Select(g => new ListaLgsOpcion { Clave = g.Clave, Nombre = g.Nombre, Fundamento = g.Fundamento })
                .ToList();

            valor = null;
            if (!string.IsNullOrWhiteSpace(actual))
            {
                valor = CatalogoRecetasLey.Grupo(actual)?.Clave;
                if (valor == null)
                {
                    valor = actual.Trim();
                    datos.Add(new ListaLgsOpcion { Clave = valor, Nombre = valor + " (no es una lista de la LGS)", Fundamento = string.Empty });
                }
            }
            return datos;
        }

        private void Lookup_EditValueChanged(object sender, EventArgs e)
        {
            // Any lookup the user changes redraws the hints and visible fields; during loading,
            // the Mostrar methods redraw once at the end.
            if (!_cargando) MostrarTextos();
        }

        private void Lookup_ButtonClick(object sender, ButtonPressedEventArgs e)
        {
            // The Delete button empties the lookup; the resulting EditValueChanged then redraws
            // the hints.
            if (e.Button.Kind == ButtonPredefines.Delete && sender is BaseEdit b) b.EditValue = null;
        }

        /// <summary>
        /// With no parent chosen, or a parent missing from _arbol, the subgroup is treated as
        /// ControladoDeLey, the same rule as the "Sin grupo" node.
        /// </summary>
        private GruposControlSanitario.Regimen RegimenDelGrupoElegido()
        {
            if (!(lkpGrupoPadre.EditValue is int idGrupo)) return GruposControlSanitario.Regimen.ControladoDeLey;
            return _arbol.Grupos.FirstOrDefault(g => g.IdGrupo == idGrupo)?.Regimen
                   ?? GruposControlSanitario.Regimen.ControladoDeLey;
        }

        /// <summary>
        /// For a group on screen, returns its positive id; otherwise returns the parent lookup's
        /// value, which may be null.
        /// </summary>
        private int? GrupoEnPantalla()
        {
            if (_idActual is { } id && id < 0) return -_idActual.Value;
            return lkpGrupoPadre.EditValue as int?;
        }

        /// <summary>
        /// Fields for the LGS list, recipe type and maximum units show only for a subgroup whose
        /// group's régimen carries a list. A subgroup without that régimen gets the lblNoSeAsigna
        /// explanation instead.
        /// </summary>
        private void MostrarTextos()
        {
            Tipo tipo = TipoEnPantalla();
            bool esGrupo = tipo == Tipo.Grupo;
            var regimen = RegimenDelGrupoElegido();
            bool controlados = !esGrupo && GruposControlSanitario.LlevaListaLgs(regimen);

            // Batches the visibility changes into a single relayout.
            layoutControl1.BeginUpdate();
            try
            {
                Mostrar(itemRegimen, esGrupo);
                Mostrar(itemRegimenQueHace, esGrupo);
                Mostrar(itemOrden, esGrupo);
                Mostrar(itemGrupoPadre, !esGrupo);
                Mostrar(itemListaLgs, controlados);
                Mostrar(itemListaFundamento, controlados);
                Mostrar(itemTipo, controlados);
                Mostrar(itemReglaTipo, controlados);
                Mostrar(itemMaxUnidades, controlados);
                Mostrar(itemNoSeAsigna, !esGrupo && !controlados);
            }
            finally { layoutControl1.EndUpdate(); }

            // The fundamento length limit follows the kind on screen: 150 for a group, 100 for a
            // subgroup.
            txtFundamento.Properties.MaxLength = esGrupo ? 150 : 100;
            chkActivo.Properties.Caption = esGrupo
                ? "Activo (sus subgrupos se ofrecen al clasificar un artículo)"
                : "Activo (se ofrece al clasificar un artículo)";

            string nombre = txtNombre.Text.Trim();
            // Null when no parent is chosen; the subgroup text then states the "controlled by law"
            // rule.
            string nombreGrupo = lkpGrupoPadre.GetSelectedDataRow() is GrupoOpcion g ? g.Nombre : null;
            if (esGrupo)
            {
                Text = _idActual != null ? "Grupos de control de medicamentos - Grupo «" + nombre + "»"
                                         : "Grupos de control de medicamentos - Alta de grupo";
                lblQueEs.Text = _idActual != null
                    ? "GRUPO. Su régimen dice qué hace el sistema con los artículos de sus subgrupos."
                    : "ALTA DE UN GRUPO. Nace «Solo clasifica»: agrupa sin cambiar la venta.";

                // Shows what the chosen régimen does, or asks for one when none is chosen.
                var regimenElegido = GruposControlSanitario.DeCodigo(lkpRegimen.EditValue as string);
                lblRegimenQueHace.Text = regimenElegido is { } r
                    ? GruposControlSanitario.QueHace(r)
                    : "Elija el régimen del grupo.";
            }
            else
            {
                Text = _idActual != null ? "Grupos de control de medicamentos - Subgrupo «" + nombre + "»"
                                         : "Grupos de control de medicamentos - Alta de subgrupo";
                lblQueEs.Text = (_idActual != null ? "SUBGRUPO" : "ALTA DE UN SUBGRUPO")
                    + (nombreGrupo != null ? " del grupo «" + nombreGrupo + "». Es lo que se elige al clasificar un artículo."
                                           : ". Sin grupo se trata como controlado de ley.");
                lblNoSeAsigna.Text = GruposControlSanitario.QueHace(regimen);
            }

            lblArticulos.Text = TextoArticulos(tipo);
            MostrarReglas();
        }

        private static void Mostrar(LayoutControlItem item, bool visible)
        {
            item.Visibility = visible ? DevExpress.XtraLayout.Utils.LayoutVisibility.Always
                                      : DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
        }

        /// <summary>
        /// Counts come from _arbol, so they are as of the last CargarCatalogo. " " instead of an
        /// empty string matches the labels' designer default. A group with 3 subgroups and 0
        /// articles reads "3 subgrupos, sin artículos clasificados: …".
        /// </summary>
        private string TextoArticulos(Tipo tipo)
        {
            if (_idActual == null) return " ";
            if (tipo == Tipo.Grupo)
            {
                var g = _arbol.Grupos.FirstOrDefault(x => x.IdGrupo == -_idActual.Value);
                if (g == null) return " ";
                string subgrupos = g.Subgrupos == 1 ? "1 subgrupo" : g.Subgrupos + " subgrupos";
                return g.Articulos == 0
                    ? subgrupos + ", sin artículos clasificados: su régimen se puede cambiar."
                    : subgrupos + ", " + Articulos(g.Articulos) + " en ellos: su régimen no cambia mientras los tenga.";
            }

            var s = _arbol.Subgrupos.FirstOrDefault(x => x.IdClasificacion == _idActual.Value);
            if (s == null) return " ";
            return s.Articulos == 0
                ? "Sin artículos clasificados."
                : Articulos(s.Articulos) + ": no pasa a un grupo de otro régimen mientras los tenga.";
        }

        private static string Articulos(int n)
        {
            return n == 1 ? "1 artículo clasificado" : n + " artículos clasificados";
        }

        /// <summary>
        /// Describes the chosen type's limits; for example, MaxSurtidos 1 and DiasVigencia 30 read
        /// "…a lo más 1 vez y vale 30 días." With no type chosen, it either warns about the orphan
        /// key or says any type works.
        /// </summary>
        private void MostrarReglas()
        {
            var lista = lkpListaLgs.GetSelectedDataRow() as ListaLgsOpcion;
            lblListaFundamento.Text = lista == null || lista.Fundamento.Length == 0
                ? " " : "Fundamento de la lista: " + lista.Fundamento + ".";

            var tipo = lkpTipo.GetSelectedDataRow() as TipoOpcion;
            if (tipo == null)
            {
                lblReglaTipo.Text = _claveHuerfana.Length > 0
                    ? "Exige «" + _claveHuerfana + "», que no es ningún tipo del catálogo de tipos de receta: elija uno."
                    : "Sin tipo exigido: cualquier tipo de receta sirve para estos medicamentos.";
                return;
            }
            lblReglaTipo.Text =
                $"Con este tipo la receta se surte a lo más {tipo.MaxSurtidos} {(tipo.MaxSurtidos == 1 ? "vez" : "veces")} " +
                $"y vale {tipo.DiasVigencia} días.";
            if (!tipo.PermiteControlados)
                lblReglaTipo.Text += " Este tipo NO está marcado para recetar controlados.";
        }

        // ============================================================
        //  Altas
        // ============================================================

        private void BtnNuevoGrupo_Click(object sender, EventArgs e) => PedirAlta(Tipo.Grupo, null);

        private void BtnNuevoSubgrupo_Click(object sender, EventArgs e)
        {
            if (_arbol.Grupos.Count == 0)
            {
                XtraMessageBox.Show(this, "Primero dé de alta un grupo: un subgrupo va dentro de uno.",
                    "Nuevo subgrupo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            PedirAlta(Tipo.Subgrupo, GrupoEnPantalla());
        }

        /// <summary>
        /// The requested kind and group exist only while the bar's Nuevo runs, which is when
        /// PrepararAlta can read them; finally clears them even if Nuevo throws.
        /// </summary>
        private void PedirAlta(Tipo tipo, int? grupo)
        {
            if (_barra == null) return;
            _altaPedida = tipo;
            _grupoParaAlta = grupo;
            try { _barra.Nuevo(); }
            finally { _altaPedida = null; _grupoParaAlta = null; }
        }

        // ============================================================
        //  Guardar
        // ============================================================

        private string DescripcionGuardado()
        {
            string nombre = txtNombre.Text.Trim();
            if (_idActual is { } id && id < 0) return "Grupo guardado: «" + nombre + "».";
            if (_idActual is { } id2 && id2 > 0)
            {
                string padre = lkpGrupoPadre.GetSelectedDataRow() is GrupoOpcion g ? g.Nombre : null;
                return padre == null ? "Subgrupo guardado: «" + nombre + "»." : $"Subgrupo guardado: «{nombre}», en el grupo «{padre}».";
            }
            return null;
        }

        /// <summary>
        /// Always returns false, so validation can end Guardar with "return Aviso(...)".
        /// </summary>
        private bool Aviso(string texto, Control foco)
        {
            XtraMessageBox.Show(this, texto, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            foco?.Focus();
            return false;
        }

        /// <summary>
        /// Validates, builds the capture and lets the repository save it. A returned id means
        /// success, null means the text in error explains why. On success, the catalog is reread
        /// and the saved record shown again with a new baseline; any exception is shown and the
        /// save reported as failed.
        /// </summary>
        private bool Guardar()
        {
            Tipo tipo = TipoEnPantalla();
            string clave = txtClave.Text.Trim();
            string nombre = txtNombre.Text.Trim();
            string que = tipo == Tipo.Grupo ? "del grupo" : "del subgrupo";

            if (clave.Length == 0) return Aviso("Capture la clave " + que + ".", txtClave);
            if (nombre.Length == 0) return Aviso("Capture el nombre " + que + ": es lo que se ve en el árbol y en las listas.", txtNombre);

            int? idCreado;
            string error;

            try
            {
                if (tipo == Tipo.Grupo)
                {
                    // Both a missing and an unknown régimen code stop the save and put focus on
                    // the régimen lookup.
                    if (GruposControlSanitario.DeCodigo(lkpRegimen.EditValue as string) is not GruposControlSanitario.Regimen regimen)
                        return Aviso("Elija el régimen del grupo: es lo que dice qué hace el sistema con sus artículos.", lkpRegimen);

                    var grupo = new GruposControlRepo.GrupoCaptura
                    {
                        IdGrupo = _idActual == null ? (int?)null : -_idActual.Value,
                        Clave = clave, Nombre = nombre, Regimen = regimen,
                        Fundamento = txtFundamento.Text, Descripcion = memDescripcion.Text,
                        Orden = (int)spnOrden.Value, Activo = chkActivo.Checked,
                    };
                    int? id = GruposControlRepo.GuardarGrupo(grupo, out error);
                    // The saved group's id is negated so that Ir treats it as a group.
                    idCreado = id == null ? (int?)null : -id.Value;
                }
                else
                {
                    int? idGrupo = lkpGrupoPadre.EditValue as int?;
                    // Only a new subgroup must have a parent; an existing one may be saved without
                    // one, which makes it an orphan.
                    if (_idActual == null && idGrupo == null)
                        return Aviso("Elija el grupo del subgrupo: un subgrupo nuevo va dentro de un grupo.", lkpGrupoPadre);

                    // When the group's régimen carries no list, the list and type are saved as
                    // null regardless of what the lookups hold.
                    bool llevaLista = GruposControlSanitario.LlevaListaLgs(RegimenDelGrupoElegido());
                    var tipoReceta = llevaLista ? lkpTipo.GetSelectedDataRow() as TipoOpcion : null;
                    if (llevaLista && !ConfirmarTipo(tipoReceta)) return false;

                    string lista = llevaLista ? lkpListaLgs.EditValue as string : null;
                    int? id = GruposControlRepo.GuardarSubgrupo(new GruposControlRepo.SubgrupoCaptura
                    {
                        IdClasificacion = _idActual, Clave = clave, Nombre = nombre, IdGrupo = idGrupo,
                        ListaLgs = string.IsNullOrWhiteSpace(lista) ? null : lista,
                        IdTipo = tipoReceta?.IdTipo, ClaveTipo = tipoReceta?.Clave,
                        MaxUnidades = (int)spnMaxUnidades.Value, Fundamento = txtFundamento.Text,
                        Descripcion = memDescripcion.Text, Activo = chkActivo.Checked,
                    }, out error);
                    idCreado = id;
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudo guardar:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The repository may give no message; a generic one is shown then.
            if (idCreado == null)
            {
                XtraMessageBox.Show(this, error ?? "No se pudo guardar.", "No se guardó", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Both services are reloaded after any save, before the catalog is reread.
            _servicioGrupos?.RecargarIds(); _servicioSubgrupos?.RecargarIds();
            CargarCatalogo();
            IrYTomarHuella(idCreado);
            return true;
        }

        /// <summary>
        /// Two confirmations, each defaulting to No. The first is for dropping an orphan type key
        /// with nothing chosen to replace it; the second is for requiring a type not marked for
        /// controlled drugs. Declining either puts focus on lkpTipo and cancels the save.
        /// </summary>
        private bool ConfirmarTipo(TipoOpcion tipo)
        {
            if (tipo == null && _claveHuerfana.Length > 0 && XtraMessageBox.Show(this,
                    "Este subgrupo exigía «" + _claveHuerfana + "», que no es ningún tipo de receta del catálogo, " +
                    "y no eligió otro.\n\nSi guarda así, sus medicamentos dejarán de exigir un tipo de receta. " +
                    "¿Guardar de todas formas?",
                    "Tipo de receta", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                lkpTipo.Focus(); return false;
            }
            if (tipo != null && !tipo.PermiteControlados && XtraMessageBox.Show(this,
                    "El tipo «" + tipo.Nombre + "» no está marcado para recetar medicamentos controlados.\n\n" +
                    "¿Exigirlo de todas formas?",
                    "Tipo de receta", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                lkpTipo.Focus(); return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the service allows deletion, keeping its verdict for Eliminar.
        /// Otherwise it offers to deactivate instead, and even after a successful deactivation it
        /// returns false so the bar does not delete.
        /// </summary>
        private bool PuedeEliminar()
        {
            _veredicto = null;
            // With nothing current there is nothing to delete.
            if (!(_idActual is { } id)) return false;

            var servicio = id < 0 ? _servicioGrupos : _servicioSubgrupos;
            if (servicio == null)
            {
                XtraMessageBox.Show(this, "No se pudo leer el catálogo para revisar quién lo usa: no se elimina.",
                    "Eliminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var prev = System.Windows.Forms.Cursor.Current;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            BorradoCatalogoPlan.Resultado v;
            // Math.Abs turns a group's negative key back into its id; the wait cursor is restored
            // even if the check throws.
            try { v = servicio.VerificarBorrado(Math.Abs(id)); }
            finally { System.Windows.Forms.Cursor.Current = prev; }

            if (v.PuedeBorrar) { _veredicto = v; return true; }

            // The active flag comes from _arbol, the last catalog read.
            bool yaInactivo = id >= 0
                ? _arbol.Subgrupos.FirstOrDefault(s => s.IdClasificacion == id)?.Activo == false
                : _arbol.Grupos.FirstOrDefault(g => g.IdGrupo == -id)?.Activo == false;
            if (yaInactivo)
            {
                XtraMessageBox.Show(this, v.Motivo + "\n\nYa está inactivo: no se ofrece al clasificar un artículo.",
                    "No se puede eliminar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (XtraMessageBox.Show(this, (v.Motivo + "\n\n" + v.Alternativa + "\n\n¿Desactivarlo ahora?").Trim(),
                    "No se puede eliminar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return false;

            if (!servicio.Desactivar(Math.Abs(id)))
            {
                XtraMessageBox.Show(this, "No se pudo desactivar: " + (servicio.UltimoError ?? "error desconocido"),
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // After deactivating, the catalog is reread and the same record shown again with a new
            // baseline.
            CargarCatalogo();
            IrYTomarHuella(id);
            _barra?.Refrescar();
            return false;
        }

        /// <summary>
        /// Hands the service the verdict kept by PuedeEliminar. After a successful delete, the
        /// service and the catalog are reloaded; moving to another record is left to the caller.
        /// </summary>
        private bool Eliminar(int id)
        {
            var servicio = id < 0 ? _servicioGrupos : _servicioSubgrupos;
            if (servicio == null) return false;

            if (!servicio.Eliminar(Math.Abs(id), _veredicto))
            {
                XtraMessageBox.Show(this, "No se pudo eliminar: " + (servicio.UltimoError ?? "error desconocido"),
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            servicio.RecargarIds();
            CargarCatalogo();
            return true;
        }

        // ============================================================
        //  Diseño
        // ============================================================

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Two columns: the tree panel takes 40% of the width and the editor layout 60%.
        /// </summary>
        private TableLayoutPanel tablaPrincipal;
        private Panel panelArbol;
        private DevExpress.XtraTreeList.TreeList treeGrupos;
        private TreeListColumn colNombre;
        private TreeListColumn colDetalle;
        private TreeListColumn colArticulos;
        private FlowLayoutPanel flujoBotonesArbol;
        private SimpleButton btnNuevoGrupo;
        private SimpleButton btnNuevoSubgrupo;
        /// <summary>
        /// Holds every editor; MostrarTextos switches its items' visibility between the group and
        /// subgroup views.
        /// </summary>
        private LayoutControl layoutControl1;
        private LabelControl lblQueEs;
        private TextEdit txtClave;
        private TextEdit txtNombre;
        private LookUpEdit lkpRegimen;
        private LabelControl lblRegimenQueHace;
        private SpinEdit spnOrden;
        private LookUpEdit lkpGrupoPadre;
        private LookUpEdit lkpListaLgs;
        private LabelControl lblListaFundamento;
        private LookUpEdit lkpTipo;
        private LabelControl lblReglaTipo;
        private SpinEdit spnMaxUnidades;
        private LabelControl lblNoSeAsigna;
        private TextEdit txtFundamento;
        private MemoEdit memDescripcion;
        private CheckEdit chkActivo;
        private LabelControl lblArticulos;
        private LabelControl lblAyuda;
        private LayoutControlGroup layoutControlGroup1;
        private LayoutControlItem itemQueEs;
        private LayoutControlItem itemClave;
        private LayoutControlItem itemNombre;
        private LayoutControlItem itemRegimen;
        private LayoutControlItem itemRegimenQueHace;
        private LayoutControlItem itemOrden;
        private LayoutControlItem itemGrupoPadre;
        private LayoutControlItem itemListaLgs;
        private LayoutControlItem itemListaFundamento;
        private LayoutControlItem itemTipo;
        private LayoutControlItem itemReglaTipo;
        private LayoutControlItem itemMaxUnidades;
        private LayoutControlItem itemNoSeAsigna;
        private LayoutControlItem itemFundamento;
        private LayoutControlItem itemDescripcion;
        private LayoutControlItem itemActivo;
        private LayoutControlItem itemArticulos;
        private LayoutControlItem itemAyuda;
        private EmptySpaceItem emptySpaceItem1;

        /// <summary>
        /// Disposes the container components only when disposing; then base.Dispose releases the
        /// form and its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places the controls. The tree binds NodoArbol through KeyFieldName "Id" and
        /// ParentFieldName "IdPadre", and the lookups' ValueMember values (Codigo, IdGrupo, Clave,
        /// IdTipo) are the ones the code reads back from EditValue. The Load, Shown, focus, button
        /// and lookup handlers are all attached here.
        /// </summary>
        private void InitializeComponent()
        {
            tablaPrincipal = new TableLayoutPanel();
            panelArbol = new Panel();
            treeGrupos = new DevExpress.XtraTreeList.TreeList();
            colNombre = new TreeListColumn();
            colDetalle = new TreeListColumn();
            colArticulos = new TreeListColumn();
            flujoBotonesArbol = new FlowLayoutPanel();
            btnNuevoGrupo = new SimpleButton();
            btnNuevoSubgrupo = new SimpleButton();
            layoutControl1 = new LayoutControl();
            lblQueEs = new LabelControl();
            txtClave = new TextEdit();
            txtNombre = new TextEdit();
            lkpRegimen = new LookUpEdit();
            lblRegimenQueHace = new LabelControl();
            spnOrden = new SpinEdit();
            lkpGrupoPadre = new LookUpEdit();
            lkpListaLgs = new LookUpEdit();
            lblListaFundamento = new LabelControl();
            lkpTipo = new LookUpEdit();
            lblReglaTipo = new LabelControl();
            spnMaxUnidades = new SpinEdit();
            lblNoSeAsigna = new LabelControl();
            txtFundamento = new TextEdit();
            memDescripcion = new MemoEdit();
            chkActivo = new CheckEdit();
            lblArticulos = new LabelControl();
            lblAyuda = new LabelControl();
            layoutControlGroup1 = new LayoutControlGroup();
            itemQueEs = new LayoutControlItem();
            itemClave = new LayoutControlItem();
            itemNombre = new LayoutControlItem();
            itemRegimen = new LayoutControlItem();
            itemRegimenQueHace = new LayoutControlItem();
            itemOrden = new LayoutControlItem();
            itemGrupoPadre = new LayoutControlItem();
            itemListaLgs = new LayoutControlItem();
            itemListaFundamento = new LayoutControlItem();
            itemTipo = new LayoutControlItem();
            itemReglaTipo = new LayoutControlItem();
            itemMaxUnidades = new LayoutControlItem();
            itemNoSeAsigna = new LayoutControlItem();
            itemFundamento = new LayoutControlItem();
            itemDescripcion = new LayoutControlItem();
            itemActivo = new LayoutControlItem();
            itemArticulos = new LayoutControlItem();
            itemAyuda = new LayoutControlItem();
            emptySpaceItem1 = new EmptySpaceItem();
            tablaPrincipal.SuspendLayout();
            panelArbol.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)treeGrupos).BeginInit();
            flujoBotonesArbol.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtClave.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpRegimen.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnOrden.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpGrupoPadre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpListaLgs.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpTipo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnMaxUnidades.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFundamento.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)memDescripcion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemQueEs).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemClave).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemNombre).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemRegimen).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemRegimenQueHace).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemOrden).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemGrupoPadre).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemListaLgs).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemListaFundamento).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemTipo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemReglaTipo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemMaxUnidades).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemNoSeAsigna).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemFundamento).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemDescripcion).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemActivo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemArticulos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)itemAyuda).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem1).BeginInit();
            SuspendLayout();
            //
            // tablaPrincipal
            //
            tablaPrincipal.ColumnCount = 2;
            tablaPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            tablaPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            tablaPrincipal.Controls.Add(panelArbol, 0, 0);
            tablaPrincipal.Controls.Add(layoutControl1, 1, 0);
            tablaPrincipal.Dock = DockStyle.Fill;
            tablaPrincipal.Location = new System.Drawing.Point(0, 0);
            tablaPrincipal.Name = "tablaPrincipal";
            tablaPrincipal.RowCount = 1;
            tablaPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tablaPrincipal.Size = new System.Drawing.Size(900, 560);
            tablaPrincipal.TabIndex = 0;
            //
            // panelArbol
            //
            panelArbol.Controls.Add(treeGrupos);
            panelArbol.Controls.Add(flujoBotonesArbol);
            panelArbol.Dock = DockStyle.Fill;
            panelArbol.Location = new System.Drawing.Point(0, 0);
            panelArbol.Margin = new System.Windows.Forms.Padding(0);
            panelArbol.Name = "panelArbol";
            panelArbol.Size = new System.Drawing.Size(360, 560);
            panelArbol.TabIndex = 0;
            //
            // treeGrupos
            //
            treeGrupos.Columns.AddRange(new TreeListColumn[] { colNombre, colDetalle, colArticulos });
            treeGrupos.Dock = DockStyle.Fill;
            treeGrupos.KeyFieldName = "Id";
            treeGrupos.Location = new System.Drawing.Point(0, 42);
            treeGrupos.Name = "treeGrupos";
            treeGrupos.OptionsBehavior.Editable = false;
            treeGrupos.OptionsView.ShowIndicator = false;
            treeGrupos.ParentFieldName = "IdPadre";
            treeGrupos.Size = new System.Drawing.Size(360, 518);
            treeGrupos.TabIndex = 1;
            treeGrupos.FocusedNodeChanged += new DevExpress.XtraTreeList.FocusedNodeChangedEventHandler(TreeGrupos_FocusedNodeChanged);
            //
            // colNombre
            //
            colNombre.Caption = "Grupo / subgrupo";
            colNombre.FieldName = "Nombre";
            colNombre.MinWidth = 90;
            colNombre.Name = "colNombre";
            colNombre.Visible = true;
            colNombre.VisibleIndex = 0;
            colNombre.Width = 190;
            //
            // colDetalle
            //
            colDetalle.Caption = "Régimen / lista";
            colDetalle.FieldName = "Detalle";
            colDetalle.MinWidth = 60;
            colDetalle.Name = "colDetalle";
            colDetalle.Visible = true;
            colDetalle.VisibleIndex = 1;
            colDetalle.Width = 120;
            //
            // colArticulos
            //
            colArticulos.Caption = "Art.";
            colArticulos.FieldName = "Articulos";
            colArticulos.MinWidth = 32;
            colArticulos.Name = "colArticulos";
            colArticulos.ToolTip = "Artículos clasificados en «Artículos Controlados»";
            colArticulos.Visible = true;
            colArticulos.VisibleIndex = 2;
            colArticulos.Width = 44;
            //
            // flujoBotonesArbol
            //
            flujoBotonesArbol.AutoSize = true;
            flujoBotonesArbol.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flujoBotonesArbol.Controls.Add(btnNuevoGrupo);
            flujoBotonesArbol.Controls.Add(btnNuevoSubgrupo);
            flujoBotonesArbol.Dock = DockStyle.Top;
            flujoBotonesArbol.Location = new System.Drawing.Point(0, 0);
            flujoBotonesArbol.Name = "flujoBotonesArbol";
            flujoBotonesArbol.Padding = new System.Windows.Forms.Padding(4, 4, 4, 4);
            flujoBotonesArbol.Size = new System.Drawing.Size(360, 42);
            flujoBotonesArbol.TabIndex = 0;
            //
            // btnNuevoGrupo
            //
            btnNuevoGrupo.Location = new System.Drawing.Point(7, 7);
            btnNuevoGrupo.Name = "btnNuevoGrupo";
            btnNuevoGrupo.Size = new System.Drawing.Size(92, 28);
            btnNuevoGrupo.TabIndex = 0;
            btnNuevoGrupo.Text = "Nuevo grupo";
            btnNuevoGrupo.ToolTip = "Dar de alta un grupo: el régimen dice qué hace el sistema con sus artículos";
            btnNuevoGrupo.Click += new EventHandler(BtnNuevoGrupo_Click);
            //
            // btnNuevoSubgrupo
            //
            btnNuevoSubgrupo.Location = new System.Drawing.Point(105, 7);
            btnNuevoSubgrupo.Name = "btnNuevoSubgrupo";
            btnNuevoSubgrupo.Size = new System.Drawing.Size(104, 28);
            btnNuevoSubgrupo.TabIndex = 1;
            btnNuevoSubgrupo.Text = "Nuevo subgrupo";
            btnNuevoSubgrupo.ToolTip = "Dar de alta un subgrupo en el grupo que está a la vista";
            btnNuevoSubgrupo.Click += new EventHandler(BtnNuevoSubgrupo_Click);
            //
            // layoutControl1
            //
            layoutControl1.Controls.Add(lblQueEs);
            layoutControl1.Controls.Add(txtClave);
            layoutControl1.Controls.Add(txtNombre);
            layoutControl1.Controls.Add(lkpRegimen);
            layoutControl1.Controls.Add(lblRegimenQueHace);
            layoutControl1.Controls.Add(spnOrden);
            layoutControl1.Controls.Add(lkpGrupoPadre);
            layoutControl1.Controls.Add(lkpListaLgs);
            layoutControl1.Controls.Add(lblListaFundamento);
            layoutControl1.Controls.Add(lkpTipo);
            layoutControl1.Controls.Add(lblReglaTipo);
            layoutControl1.Controls.Add(spnMaxUnidades);
            layoutControl1.Controls.Add(lblNoSeAsigna);
            layoutControl1.Controls.Add(txtFundamento);
            layoutControl1.Controls.Add(memDescripcion);
            layoutControl1.Controls.Add(chkActivo);
            layoutControl1.Controls.Add(lblArticulos);
            layoutControl1.Controls.Add(lblAyuda);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new System.Drawing.Point(360, 0);
            layoutControl1.Margin = new System.Windows.Forms.Padding(0);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.Root = layoutControlGroup1;
            layoutControl1.Size = new System.Drawing.Size(540, 560);
            layoutControl1.TabIndex = 1;
            //
            // lblQueEs
            //
            lblQueEs.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblQueEs.Location = new System.Drawing.Point(12, 12);
            lblQueEs.Name = "lblQueEs";
            lblQueEs.Size = new System.Drawing.Size(516, 13);
            lblQueEs.StyleController = layoutControl1;
            lblQueEs.TabIndex = 0;
            lblQueEs.Text = " ";
            //
            // txtClave
            //
            txtClave.Location = new System.Drawing.Point(152, 29);
            txtClave.Name = "txtClave";
            txtClave.Properties.MaxLength = 20;
            txtClave.Size = new System.Drawing.Size(376, 20);
            txtClave.StyleController = layoutControl1;
            txtClave.TabIndex = 1;
            //
            // txtNombre
            //
            txtNombre.Location = new System.Drawing.Point(152, 53);
            txtNombre.Name = "txtNombre";
            txtNombre.Properties.MaxLength = 100;
            txtNombre.Size = new System.Drawing.Size(376, 20);
            txtNombre.StyleController = layoutControl1;
            txtNombre.TabIndex = 2;
            //
            // lkpRegimen
            //
            lkpRegimen.Location = new System.Drawing.Point(152, 77);
            lkpRegimen.Name = "lkpRegimen";
            lkpRegimen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpRegimen.Properties.DisplayMember = "Nombre";
            lkpRegimen.Properties.NullText = "(elija el régimen)";
            lkpRegimen.Properties.ShowHeader = false;
            lkpRegimen.Properties.ValueMember = "Codigo";
            lkpRegimen.Size = new System.Drawing.Size(376, 20);
            lkpRegimen.StyleController = layoutControl1;
            lkpRegimen.TabIndex = 3;
            lkpRegimen.EditValueChanged += new EventHandler(Lookup_EditValueChanged);
            //
            // lblRegimenQueHace
            //
            lblRegimenQueHace.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblRegimenQueHace.Location = new System.Drawing.Point(12, 101);
            lblRegimenQueHace.Name = "lblRegimenQueHace";
            lblRegimenQueHace.Size = new System.Drawing.Size(516, 26);
            lblRegimenQueHace.StyleController = layoutControl1;
            lblRegimenQueHace.TabIndex = 4;
            lblRegimenQueHace.Text = " ";
            //
            // spnOrden
            //
            spnOrden.EditValue = 0m;
            spnOrden.Location = new System.Drawing.Point(152, 131);
            spnOrden.Name = "spnOrden";
            spnOrden.Properties.IsFloatValue = false;
            spnOrden.Properties.MaxValue = 9999m;
            spnOrden.Size = new System.Drawing.Size(376, 20);
            spnOrden.StyleController = layoutControl1;
            spnOrden.TabIndex = 5;
            spnOrden.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            //
            // lkpGrupoPadre
            //
            lkpGrupoPadre.Location = new System.Drawing.Point(152, 155);
            lkpGrupoPadre.Name = "lkpGrupoPadre";
            lkpGrupoPadre.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpGrupoPadre.Properties.DisplayMember = "Nombre";
            lkpGrupoPadre.Properties.NullText = "(sin grupo: se trata como controlado de ley)";
            lkpGrupoPadre.Properties.ValueMember = "IdGrupo";
            lkpGrupoPadre.Size = new System.Drawing.Size(376, 20);
            lkpGrupoPadre.StyleController = layoutControl1;
            lkpGrupoPadre.TabIndex = 6;
            lkpGrupoPadre.EditValueChanged += new EventHandler(Lookup_EditValueChanged);
            //
            // lkpListaLgs
            //
            lkpListaLgs.Location = new System.Drawing.Point(152, 179);
            lkpListaLgs.Name = "lkpListaLgs";
            lkpListaLgs.Properties.Buttons.AddRange(new EditorButton[]
            {
                new EditorButton(ButtonPredefines.Combo),
                new EditorButton(ButtonPredefines.Delete),
            });
            lkpListaLgs.Properties.DisplayMember = "Nombre";
            lkpListaLgs.Properties.NullText = "(sin lista de la LGS)";
            lkpListaLgs.Properties.ValueMember = "Clave";
            lkpListaLgs.Size = new System.Drawing.Size(376, 20);
            lkpListaLgs.StyleController = layoutControl1;
            lkpListaLgs.TabIndex = 7;
            lkpListaLgs.ButtonClick += new ButtonPressedEventHandler(Lookup_ButtonClick);
            lkpListaLgs.EditValueChanged += new EventHandler(Lookup_EditValueChanged);
            //
            // lblListaFundamento
            //
            lblListaFundamento.Location = new System.Drawing.Point(12, 203);
            lblListaFundamento.Name = "lblListaFundamento";
            lblListaFundamento.Size = new System.Drawing.Size(516, 13);
            lblListaFundamento.StyleController = layoutControl1;
            lblListaFundamento.TabIndex = 8;
            lblListaFundamento.Text = " ";
            //
            // lkpTipo
            //
            lkpTipo.Location = new System.Drawing.Point(152, 220);
            lkpTipo.Name = "lkpTipo";
            lkpTipo.Properties.Buttons.AddRange(new EditorButton[]
            {
                new EditorButton(ButtonPredefines.Combo),
                new EditorButton(ButtonPredefines.Delete),
            });
            lkpTipo.Properties.DisplayMember = "Nombre";
            lkpTipo.Properties.NullText = "(no exige un tipo de receta)";
            lkpTipo.Properties.ValueMember = "IdTipo";
            lkpTipo.Size = new System.Drawing.Size(376, 20);
            lkpTipo.StyleController = layoutControl1;
            lkpTipo.TabIndex = 9;
            lkpTipo.ButtonClick += new ButtonPressedEventHandler(Lookup_ButtonClick);
            lkpTipo.EditValueChanged += new EventHandler(Lookup_EditValueChanged);
            //
            // lblReglaTipo
            //
            lblReglaTipo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblReglaTipo.Location = new System.Drawing.Point(12, 244);
            lblReglaTipo.Name = "lblReglaTipo";
            lblReglaTipo.Size = new System.Drawing.Size(516, 13);
            lblReglaTipo.StyleController = layoutControl1;
            lblReglaTipo.TabIndex = 10;
            lblReglaTipo.Text = " ";
            //
            // spnMaxUnidades
            //
            spnMaxUnidades.EditValue = 0m;
            spnMaxUnidades.Location = new System.Drawing.Point(152, 261);
            spnMaxUnidades.Name = "spnMaxUnidades";
            spnMaxUnidades.Properties.IsFloatValue = false;
            spnMaxUnidades.Properties.MaxValue = 100000m;
            spnMaxUnidades.Size = new System.Drawing.Size(376, 20);
            spnMaxUnidades.StyleController = layoutControl1;
            spnMaxUnidades.TabIndex = 11;
            spnMaxUnidades.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            //
            // lblNoSeAsigna
            //
            lblNoSeAsigna.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblNoSeAsigna.Location = new System.Drawing.Point(12, 285);
            lblNoSeAsigna.Name = "lblNoSeAsigna";
            lblNoSeAsigna.Size = new System.Drawing.Size(516, 26);
            lblNoSeAsigna.StyleController = layoutControl1;
            lblNoSeAsigna.TabIndex = 12;
            lblNoSeAsigna.Text = " ";
            //
            // txtFundamento
            //
            txtFundamento.Location = new System.Drawing.Point(152, 315);
            txtFundamento.Name = "txtFundamento";
            txtFundamento.Properties.MaxLength = 150;
            txtFundamento.Size = new System.Drawing.Size(376, 20);
            txtFundamento.StyleController = layoutControl1;
            txtFundamento.TabIndex = 13;
            //
            // memDescripcion
            //
            memDescripcion.Location = new System.Drawing.Point(152, 339);
            memDescripcion.Name = "memDescripcion";
            memDescripcion.Properties.MaxLength = 300;
            memDescripcion.Size = new System.Drawing.Size(376, 56);
            memDescripcion.StyleController = layoutControl1;
            memDescripcion.TabIndex = 14;
            //
            // chkActivo
            //
            chkActivo.EditValue = true;
            chkActivo.Location = new System.Drawing.Point(12, 399);
            chkActivo.Name = "chkActivo";
            chkActivo.Properties.Caption = "Activo";
            chkActivo.Size = new System.Drawing.Size(516, 19);
            chkActivo.StyleController = layoutControl1;
            chkActivo.TabIndex = 15;
            //
            // lblArticulos
            //
            lblArticulos.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblArticulos.Location = new System.Drawing.Point(12, 422);
            lblArticulos.Name = "lblArticulos";
            lblArticulos.Size = new System.Drawing.Size(516, 13);
            lblArticulos.StyleController = layoutControl1;
            lblArticulos.TabIndex = 16;
            lblArticulos.Text = " ";
            //
            // lblAyuda
            //
            lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAyuda.Location = new System.Drawing.Point(12, 439);
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Size = new System.Drawing.Size(516, 52);
            lblAyuda.StyleController = layoutControl1;
            lblAyuda.TabIndex = 17;
            lblAyuda.Text = "El régimen lo dice el GRUPO, y sus subgrupos son lo que se elige al clasificar un artículo. " +
                "Hoy solo se asignan los subgrupos de un grupo activo de «Controlados de ley»: el libro COFEPRIS, " +
                "la receta y la exención todavía no distinguen el régimen. El tipo de receta se guarda por su clave: " +
                "renombrarlo no desengancha el subgrupo. Lo que se cambia aquí rige las recetas NUEVAS.";
            //
            // layoutControlGroup1
            //
            layoutControlGroup1.EnableIndentsWithoutBorders = DefaultBoolean.True;
            layoutControlGroup1.GroupBordersVisible = false;
            layoutControlGroup1.Items.AddRange(new BaseLayoutItem[]
            {
                itemQueEs, itemClave, itemNombre, itemRegimen, itemRegimenQueHace, itemOrden, itemGrupoPadre,
                itemListaLgs, itemListaFundamento, itemTipo, itemReglaTipo, itemMaxUnidades, itemNoSeAsigna,
                itemFundamento, itemDescripcion, itemActivo, itemArticulos, itemAyuda, emptySpaceItem1,
            });
            layoutControlGroup1.Name = "Root";
            layoutControlGroup1.Size = new System.Drawing.Size(540, 560);
            layoutControlGroup1.TextVisible = false;
            //
            // itemQueEs
            //
            itemQueEs.Control = lblQueEs;
            itemQueEs.Location = new System.Drawing.Point(0, 0);
            itemQueEs.Name = "itemQueEs";
            itemQueEs.Size = new System.Drawing.Size(520, 17);
            itemQueEs.TextSize = new System.Drawing.Size(0, 0);
            itemQueEs.TextVisible = false;
            //
            // itemClave
            //
            itemClave.Control = txtClave;
            itemClave.Location = new System.Drawing.Point(0, 17);
            itemClave.Name = "itemClave";
            itemClave.Size = new System.Drawing.Size(520, 24);
            itemClave.Text = "Clave";
            itemClave.TextSize = new System.Drawing.Size(128, 13);
            //
            // itemNombre
            //
            itemNombre.Control = txtNombre;
            itemNombre.Location = new System.Drawing.Point(0, 41);
            itemNombre.Name = "itemNombre";
            itemNombre.Size = new System.Drawing.Size(520, 24);
            itemNombre.Text = "Nombre";
            itemNombre.TextSize = new System.Drawing.Size(128, 13);
            //
            // itemRegimen
            //
            itemRegimen.Control = lkpRegimen;
            itemRegimen.Location = new System.Drawing.Point(0, 65);
            itemRegimen.Name = "itemRegimen";
            itemRegimen.Size = new System.Drawing.Size(520, 24);
            itemRegimen.Text = "Régimen";
            itemRegimen.TextSize = new System.Drawing.Size(128, 13);
            //
            // itemRegimenQueHace
            //
            itemRegimenQueHace.Control = lblRegimenQueHace;
            itemRegimenQueHace.Location = new System.Drawing.Point(0, 89);
            itemRegimenQueHace.Name = "itemRegimenQueHace";
            itemRegimenQueHace.Size = new System.Drawing.Size(520, 30);
            itemRegimenQueHace.TextSize = new System.Drawing.Size(0, 0);
            itemRegimenQueHace.TextVisible = false;
            //
            // itemOrden
            //
            itemOrden.Control = spnOrden;
            itemOrden.Location = new System.Drawing.Point(0, 119);
            itemOrden.Name = "itemOrden";
            itemOrden.Size = new System.Drawing.Size(520, 24);
            itemOrden.Text = "Orden en la lista";
            itemOrden.TextSize = new System.Drawing.Size(128, 13);
            //
            // itemGrupoPadre
            //
            itemGrupoPadre.Control = lkpGrupoPadre;
            itemGrupoPadre.Location = new System.Drawing.Point(0, 143);
            itemGrupoPadre.Name = "itemGrupoPadre";
            itemGrupoPadre.Size = new System.Drawing.Size(520, 24);
            itemGrupoPadre.Text = "Grupo";
            itemGrupoPadre.TextSize = new System.Drawing.Size(128, 13);
            //
            // itemListaLgs
            //
            itemListaLgs.Control = lkpListaLgs;
            itemListaLgs.Location = new System.Drawing.Point(0, 167);
            itemListaLgs.Name = "itemListaLgs";
            itemListaLgs.Size = new System.Drawing.Size(520, 24);
            itemListaLgs.Text = "Lista de la LGS";
            itemListaLgs.TextSize = new System.Drawing.Size(128, 13);
            //
            // itemListaFundamento
            //
            itemListaFundamento.Control = lblListaFundamento;
            itemListaFundamento.Location = new System.Drawing.Point(0, 191);
            itemListaFundamento.Name = "itemListaFundamento";
            itemListaFundamento.Size = new System.Drawing.Size(520, 17);
            itemListaFundamento.TextSize = new System.Drawing.Size(0, 0);
            itemListaFundamento.TextVisible = false;
            //
            // itemTipo
            //
            itemTipo.Control = lkpTipo;
            itemTipo.Location = new System.Drawing.Point(0, 208);
            itemTipo.Name = "itemTipo";
            itemTipo.Size = new System.Drawing.Size(520, 24);
            itemTipo.Text = "Tipo de receta exigido";
            itemTipo.TextSize = new System.Drawing.Size(128, 13);
            //
            // itemReglaTipo
            //
            itemReglaTipo.Control = lblReglaTipo;
            itemReglaTipo.Location = new System.Drawing.Point(0, 232);
            itemReglaTipo.Name = "itemReglaTipo";
            itemReglaTipo.Size = new System.Drawing.Size(520, 17);
            itemReglaTipo.TextSize = new System.Drawing.Size(0, 0);
            itemReglaTipo.TextVisible = false;
            //
            // itemMaxUnidades
            //
            itemMaxUnidades.Control = spnMaxUnidades;
            itemMaxUnidades.Location = new System.Drawing.Point(0, 249);
            itemMaxUnidades.Name = "itemMaxUnidades";
            itemMaxUnidades.Size = new System.Drawing.Size(520, 24);
            itemMaxUnidades.Text = "Máx. por receta";
            itemMaxUnidades.TextSize = new System.Drawing.Size(128, 13);
            //
            // itemNoSeAsigna
            //
            itemNoSeAsigna.Control = lblNoSeAsigna;
            itemNoSeAsigna.Location = new System.Drawing.Point(0, 273);
            itemNoSeAsigna.Name = "itemNoSeAsigna";
            itemNoSeAsigna.Size = new System.Drawing.Size(520, 30);
            itemNoSeAsigna.TextSize = new System.Drawing.Size(0, 0);
            itemNoSeAsigna.TextVisible = false;
            //
            // itemFundamento
            //
            itemFundamento.Control = txtFundamento;
            itemFundamento.Location = new System.Drawing.Point(0, 303);
            itemFundamento.Name = "itemFundamento";
            itemFundamento.Size = new System.Drawing.Size(520, 24);
            itemFundamento.Text = "Fundamento legal";
            itemFundamento.TextSize = new System.Drawing.Size(128, 13);
            //
            // itemDescripcion
            //
            itemDescripcion.Control = memDescripcion;
            itemDescripcion.Location = new System.Drawing.Point(0, 327);
            itemDescripcion.Name = "itemDescripcion";
            itemDescripcion.Size = new System.Drawing.Size(520, 60);
            itemDescripcion.Text = "Descripción";
            itemDescripcion.TextSize = new System.Drawing.Size(128, 13);
            //
            // itemActivo
            //
            itemActivo.Control = chkActivo;
            itemActivo.Location = new System.Drawing.Point(0, 387);
            itemActivo.Name = "itemActivo";
            itemActivo.Size = new System.Drawing.Size(520, 23);
            itemActivo.TextSize = new System.Drawing.Size(0, 0);
            itemActivo.TextVisible = false;
            //
            // itemArticulos
            //
            itemArticulos.Control = lblArticulos;
            itemArticulos.Location = new System.Drawing.Point(0, 410);
            itemArticulos.Name = "itemArticulos";
            itemArticulos.Size = new System.Drawing.Size(520, 17);
            itemArticulos.TextSize = new System.Drawing.Size(0, 0);
            itemArticulos.TextVisible = false;
            //
            // itemAyuda
            //
            itemAyuda.Control = lblAyuda;
            itemAyuda.Location = new System.Drawing.Point(0, 427);
            itemAyuda.Name = "itemAyuda";
            itemAyuda.Size = new System.Drawing.Size(520, 56);
            itemAyuda.TextSize = new System.Drawing.Size(0, 0);
            itemAyuda.TextVisible = false;
            //
            // emptySpaceItem1
            //
            emptySpaceItem1.AllowHotTrack = false;
            emptySpaceItem1.Location = new System.Drawing.Point(0, 483);
            emptySpaceItem1.Name = "emptySpaceItem1";
            emptySpaceItem1.Size = new System.Drawing.Size(520, 57);
            emptySpaceItem1.TextSize = new System.Drawing.Size(0, 0);
            //
            // FrmClasificacionesControlados
            //
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(900, 560);
            Controls.Add(tablaPrincipal);
            Name = "FrmClasificacionesControlados";
            Text = "Grupos de control de medicamentos";
            Load += new EventHandler(FrmClasificacionesControlados_Load);
            Shown += new EventHandler(FrmClasificacionesControlados_Shown);
            tablaPrincipal.ResumeLayout(false);
            panelArbol.ResumeLayout(false);
            panelArbol.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)treeGrupos).EndInit();
            flujoBotonesArbol.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtClave.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpRegimen.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnOrden.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpGrupoPadre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpListaLgs.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpTipo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnMaxUnidades.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFundamento.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)memDescripcion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemQueEs).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemClave).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemNombre).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemRegimen).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemRegimenQueHace).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemOrden).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemGrupoPadre).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemListaLgs).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemListaFundamento).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemTipo).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemReglaTipo).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemMaxUnidades).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemNoSeAsigna).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemFundamento).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemDescripcion).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemActivo).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemArticulos).EndInit();
            ((System.ComponentModel.ISupportInitialize)itemAyuda).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem1).EndInit();
            ResumeLayout(false);
        }
    }
}
