/*
 * Screen for defining combos: buying a trigger article in a given quantity gives a benefit on a
 * set of target articles. The benefit is a percent discount, a fixed price or a price level,
 * optionally limited in pieces, by date range, by store and by price level. On Load it calls
 * ComboSchemaHelper.AsegurarTablas, detects the article key column, reads the current user's
 * scope, fills every lookup and clears the form. Picking a combo in the top lookup loads it
 * through ComboService.CargarCombo, checks it against the user's scope and fills the editors. The
 * two grids move articles between `_dtDisp` and `_dtSel`, and Guardar validates the editors,
 * builds a ComboInfo and hands it to ComboService.GuardarCombo. `_motivoSoloLectura` gates every
 * editing action, `_tiendasLeidas` gates saving, and `_dtSel` is both the target list and the
 * exclusion list for the available-articles query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Datos;
using IxriZo.Core.Franquicias;
using Microsoft.Data.SqlClient;

namespace IxriZo.Precios
{
    /// <summary>
    /// A form that is not null-safe before Load: data only arrives through FrmCombos_Load, while
    /// the constructor only builds and wires controls.
    /// </summary>
    public class FrmCombos : XtraForm
    {
        /// <summary>
        /// Available articles from the last CargarDisponibles query, with columns IdArticulo, Clave
        /// and Nombre in that order. The table is replaced on every query, and the button lambdas
        /// read this field at click time, so they always act on the table currently bound.
        /// </summary>
        private DataTable _dtDisp = new DataTable();
        /// <summary>
        /// Target articles of the combo being edited, with the same three columns in the same
        /// order, as Mover and MoverTodos add rows by position. Its ids are excluded from the
        /// available query and become ComboInfo.Objetivos on save.
        /// </summary>
        private DataTable _dtSel = new DataTable();
        /// <summary>
        /// Name of the article code column found by InicializarColumna. It is pasted in brackets
        /// into every article query, so it has to be set before CargarLookups runs.
        /// </summary>
        private string _colClave = "Clave";
        /// <summary>
        /// Zero means the form holds a new combo; after a successful save it takes the id returned
        /// by GuardarCombo.
        /// </summary>
        private int _idComboActual;
        private bool _tieneTipo;
        // Si no es null, el combo ajeno queda fijo tal como está.
        private string? _motivoSoloLectura;
        // Si no se pudo leer la lista de tiendas, NO se sabe qué tocamos: guardar
        // así mandaría las tiendas relacionadas a «ninguna» y el combo caería en
        // TODA la cadena. Por eso con esto en falso no se puede guardar.
        private bool _tiendasLeidas;
        /// <summary>
        /// Starts unrestricted and is replaced with UsuarioActual during Load, before the store
        /// list is filled, because that list is filtered by it.
        /// </summary>
        private IxriZo.Core.Franquicias.UsuarioPromociones _usuario =
            Core.Franquicias.UsuarioPromociones.SinRestriccion;
        /// <summary>
        /// Help text as designed, captured at Load so AplicarSoloLectura can put it back after
        /// showing a read-only reason.
        /// </summary>
        private string _ayudaOriginal = string.Empty;

        private System.ComponentModel.IContainer? components = null;
        private PanelControl barra;
        private TableLayoutPanel tlpBarra;
        private LabelControl lblCombo;
        private LookUpEdit _lueCombo;
        private SimpleButton btnNuevo;
        private SimpleButton btnGuardar;
        private SimpleButton btnEliminar;
        private FlowLayoutPanel raiz;
        private GroupControl gEnc;
        private LabelControl lblNombre;
        private TextEdit _txtNombre;
        private LabelControl lblDisparador;
        private LookUpEdit _lueDisparador;
        private LabelControl lblCantDisp;
        private SpinEdit _spnCantDisp;
        private LabelControl lblBeneficio;
        private RadioGroup _rgTipo;
        private LabelControl lblValor;
        private SpinEdit _spnValor;
        private LabelControl lblLimite;
        private SpinEdit _spnLimite;
        private CheckEdit _chkActivo;
        private CheckEdit _chkVigencia;
        private LabelControl lblDesde;
        private DateEdit _dtIni;
        private LabelControl lblHasta;
        private DateEdit _dtFin;
        private LabelControl lblAyuda;
        private GroupControl gObj;
        private LabelControl lblFamilia;
        private LookUpEdit _lkpFamilia;
        private LabelControl lblSubfamilia;
        private LookUpEdit _lkpSubfamilia;
        private LabelControl lblCategoria;
        private LookUpEdit _lkpCategoria;
        private LabelControl lblTipoArt;
        private ComboBoxEdit _cmbTipoArt;
        private TextEdit _txtBuscar;
        private SimpleButton btnBuscar;
        private GridControl _gridDisp;
        private GridView _viewDisp;
        private LabelControl lblDisponibles;
        private SimpleButton btnPasar;
        private SimpleButton btnQuitar;
        private SimpleButton btnPasarTodos;
        private SimpleButton btnQuitarTodos;
        private GridControl _gridSel;
        private GridView _viewSel;
        private LabelControl lblEnCombo;
        private GroupControl gAlc;
        private LabelControl lblTiendas;
        private CheckedListBoxControl _clbTiendas;
        private LabelControl lblNiveles;
        private CheckedListBoxControl _clbNiveles;

        /// <summary>
        /// Order matters: ConfigurarUi adds items and handlers to controls that InitializeComponent
        /// creates.
        /// </summary>
        public FrmCombos()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        // ---------------------------------------------------------
        // Configurar UI
        // ---------------------------------------------------------
        private void ConfigurarUi()
        {
            // Item values are chars 'D', 'P' and 'N'; TipoElegido reads EditValue as a char and
            // treats anything else as 'D'.
            _rgTipo.Properties.Items.Add(
                new DevExpress.XtraEditors.Controls.RadioGroupItem('D', "Descuento %"));
            _rgTipo.Properties.Items.Add(
                new DevExpress.XtraEditors.Controls.RadioGroupItem('P', "Precio fijo"));
            _rgTipo.Properties.Items.Add(
                new DevExpress.XtraEditors.Controls.RadioGroupItem('N', "Precio de nivel"));

            // Null or non-positive values are ignored, so LimpiarFormulario can set the lookup to
            // null without loading anything; assigning a saved id after Guardar reloads that combo
            // through this handler when the value changes.
            _lueCombo.EditValueChanged += (_, _) =>
            {
                if (_lueCombo.EditValue is int id && id > 0)
                    CargarCombo(id);
            };

            _chkVigencia.CheckedChanged += (_, _) => AplicarVigencia();

            // Each lookup filter re-queries as soon as it changes, while free text only searches
            // on Enter or the Buscar button.
            _lkpFamilia.EditValueChanged += (_, _) => CargarDisponibles();
            _lkpSubfamilia.EditValueChanged += (_, _) => CargarDisponibles();
            _lkpCategoria.EditValueChanged += (_, _) => CargarDisponibles();
            _cmbTipoArt.EditValueChanged += (_, _) => CargarDisponibles();
            _txtBuscar.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) CargarDisponibles();
            };

            btnNuevo.Click += (_, _) => LimpiarFormulario();
            btnGuardar.Click += (_, _) => Guardar();
            btnEliminar.Click += (_, _) => Eliminar();
            btnBuscar.Click += (_, _) => CargarDisponibles();

            // The tables are passed as field reads inside each lambda, so after CargarDisponibles
            // or LimpiarFormulario replace them, the buttons use the new ones.
            btnPasar.Click += (_, _) => Mover(_viewDisp, _dtDisp, _dtSel);
            btnQuitar.Click += (_, _) => Mover(_viewSel, _dtSel, _dtDisp);
            btnPasarTodos.Click += (_, _) => MoverTodos(_dtDisp, _dtSel);
            btnQuitarTodos.Click += (_, _) => MoverTodos(_dtSel, _dtDisp);
            _viewDisp.DoubleClick += (_, _) => Mover(_viewDisp, _dtDisp, _dtSel);
            _viewSel.DoubleClick += (_, _) => Mover(_viewSel, _dtSel, _dtDisp);
            // Delete on the target grid removes the selected rows; Handled stops the grid from
            // processing the key itself.
            _gridSel.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Delete)
                {
                    Mover(_viewSel, _dtSel, _dtDisp);
                    e.Handled = true;
                }
            };

            IxriZo.Ventas.TemaTouch.AccionPrincipal(btnGuardar);
            IxriZo.Ventas.TemaTouch.AccionPeligrosa(btnEliminar);

            _rgTipo.EditValueChanged += (_, _) => ActualizarRotuloValor();
            // Runs once at setup so the label matches the current choice, which falls back to 'D'
            // while nothing is selected.
            ActualizarRotuloValor();

            // Recomputes the central group's width whenever the flow panel is resized, such as
            // when the form maximizes.
            raiz.SizeChanged += (_, _) => AjustarAnchoObjetivo();
        }

        private void ActualizarRotuloValor()
        {
            // The label names what the single value spinner means for the chosen benefit: a price,
            // a level number or a percentage.
            char t = TipoElegido();
            lblValor.Text = t == 'P' ? "Precio fijo $:" :
                            t == 'N' ? "Nivel de precio:" : "Descuento %:";
        }

        // ---------------------------------------------------------
        // Ancho amplio: se reparte el ancho útil de la columna central entre
        // la lista de disponibles y la de seleccionados (quedan a la par): en
        // pantallas chicas manda el mínimo y aparece la barra de desplazamiento
        // de siempre; en amplias ambas listas se leen completas.
        // ---------------------------------------------------------
        private void AjustarAnchoObjetivo()
        {
            // Usable width is the panel's client width minus its padding and a vertical scroll
            // bar, reserved whether or not one shows.
            int disponible = raiz.ClientSize.Width
                             - raiz.Padding.Horizontal
                             - SystemInformation.VerticalScrollBarWidth;
            // Fixed space taken by the definition and scope groups plus all three groups'
            // horizontal margins. At designer sizes that is 336+8 + 230+8 + 8 = 590.
            int bordes = gEnc.Width + gEnc.Margin.Horizontal
                         + gAlc.Width + gAlc.Margin.Horizontal
                         + gObj.Margin.Horizontal;
            // Clamped to 460–760. For example, a 1400-wide panel with 16 of padding and a 17-pixel
            // scroll bar gives 1367 − 590 = 777, clamped to 760.
            int objetivo = Math.Max(460, Math.Min(760, disponible - bordes));
            // Skips relayout when the width is already right, which happens on most resize events.
            if (gObj.Width == objetivo) return;

            gObj.Width = objetivo;
            int margen = 12, separador = 32;
            // Two equal columns share what is left after two 12 margins, the 32 button column and
            // two 8 gaps. At 760 that is (760 − 72) / 2 = 344, so the buttons sit at 12 + 344 + 8
            // = 364 and the target grid at 364 + 32 + 8 = 404.
            int colW = (objetivo - margen - margen - 8 - separador - 8) / 2;
            _gridDisp.Width = colW;
            int xBotones = _gridDisp.Left + colW + 8;
            foreach (var b in new[] { btnPasar, btnQuitar, btnPasarTodos, btnQuitarTodos })
                b.Left = xBotones;
            _gridSel.Left = xBotones + separador + 8;
            _gridSel.Width = colW;
            lblEnCombo.Left = _gridSel.Left;
        }

        // ---------------------------------------------------------
        // Carga inicial
        // ---------------------------------------------------------
        private void FrmCombos_Load(object sender, EventArgs e)
        {
            // Order matters: the key column must be known before any article query, the user
            // before the store list is filled, and the help text saved before LimpiarFormulario
            // calls AplicarSoloLectura.
            ComboSchemaHelper.AsegurarTablas();
            InicializarColumna();
            _usuario = AlcancePromocionesRepo.UsuarioActual();
            _ayudaOriginal = lblAyuda.Text;
            CargarLookups();
            LimpiarFormulario();
        }

        private void InicializarColumna()
        {
            // Takes the first existing column among Clave, Codigo and SKU, and falls back to
            // "Clave" when none is found or the check fails.
            _colClave = ColumnaExiste("Articulos", "Clave") ? "Clave" :
                        ColumnaExiste("Articulos", "Codigo") ? "Codigo" :
                        ColumnaExiste("Articulos", "SKU") ? "SKU" : "Clave";
            _tieneTipo = ColumnaExiste("Articulos", "Tipo");
        }

        private void CargarLookups()
        {
            // One connection serves every lookup except the three simple ones, which open their
            // own. Any exception logs at debug level and leaves the remaining lists as they were.
            try
            {
                using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("CargarLookups"))
                {
                    var dtArt = new DataTable();
                    // Only active articles are listed, shown as "key - name" and ordered by name.
                    new SqlDataAdapter(
                        "SELECT IdArticulo, ISNULL([" + _colClave + "],'') + ' - ' + ISNULL(Nombre,'') AS Texto " +
                        "FROM Articulos WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn).Fill(dtArt);
                    _lueDisparador.Properties.DataSource = dtArt;
                    _lueDisparador.Properties.DisplayMember = "Texto";
                    _lueDisparador.Properties.ValueMember = "IdArticulo";

                    CargarLookupSimple(_lkpFamilia, "SELECT IdFamilia, Nombre FROM Familias ORDER BY Nombre", "IdFamilia", "Nombre");
                    CargarLookupSimple(_lkpSubfamilia, "SELECT IdSubfamilia, Nombre FROM Subfamilias ORDER BY Nombre", "IdSubfamilia", "Nombre");
                    CargarLookupSimple(_lkpCategoria, "SELECT IdCategoria, Nombre FROM Categorias ORDER BY Nombre", "IdCategoria", "Nombre");

                    _cmbTipoArt.Properties.Items.Clear();
                    _cmbTipoArt.Properties.Items.Add("(Todos)");
                    if (_tieneTipo)
                    {
                        using (var cmd = new SqlCommand(
                            "SELECT DISTINCT LTRIM(RTRIM(Tipo)) AS T FROM Articulos " +
                            "WHERE ISNULL(LTRIM(RTRIM(Tipo)),'')<>'' ORDER BY 1", cn))
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read())
                                _cmbTipoArt.Properties.Items.Add(rd["T"].ToString()!);
                    }
                    _cmbTipoArt.EditValue = "(Todos)";

                    _clbTiendas.Items.Clear();
                    // Cleared before reading so that an exception anywhere in the store read
                    // leaves saving blocked; it only becomes true once the whole list has been
                    // read.
                    _tiendasLeidas = false;
                    using (var cmd = new SqlCommand(
                        "SELECT IdTienda, ISNULL(Nombre,'') AS Nombre FROM Tiendas WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn))
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                        {
                            int idTienda = Convert.ToInt32(rd["IdTienda"]);
                            // Con restricción se listan solo las tiendas que le tocan: en
                            // una franquicia no ve, y ni se entera, que existen otras.
                            if (!_usuario.Restringido
                                || _usuario.Tiendas.Contains(idTienda))
                                _clbTiendas.Items.Add(new DevExpress.XtraEditors.Controls.CheckedListBoxItem(
                                    idTienda, rd["Nombre"].ToString()));
                        }
                    _tiendasLeidas = true;

                    _clbNiveles.Items.Clear();
                    // Failure to read levels is swallowed here on its own, so it does not block
                    // stores or the combo list. NULL levels count as level 1.
                    try
                    {
                        using (var cmd = new SqlCommand(
                            "SELECT DISTINCT ISNULL(NivelPrecio,1) AS N FROM dbo.Precios ORDER BY 1", cn))
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read())
                            {
                                int n = Convert.ToInt32(rd["N"]);
                                _clbNiveles.Items.Add(new DevExpress.XtraEditors.Controls.CheckedListBoxItem(
                                    n, $"Nivel {n}"));
                            }
                    }
                    catch { }
                    // There is always at least "Nivel 1" to choose, even if the Precios query
                    // failed or returned nothing.
                    if (_clbNiveles.Items.Count == 0)
                        _clbNiveles.Items.Add(new DevExpress.XtraEditors.Controls.CheckedListBoxItem(1, "Nivel 1"));
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmCombos.Lookups] " + ex.Message); }
            // Outside the try so the combo list is loaded even when the lookups above failed.
            RecargarComboLookup();
        }

        private void RecargarComboLookup()
        {
            DataTable dt;
            try
            {
                // The full combo list is narrowed in place by AcotarLista using the user's scope
                // properties for the combos table.
                dt = ComboService.ListarCombos();
                AlcancePromocionesRepo.AcotarLista(dt, "IdCombo",
                    AlcancePromocionesRepo.Propiedades(TablaAlcance.Combos, _usuario));
            }
            catch (Exception ex)
            {
                // On failure, an empty table with the same two columns keeps the lookup bindings
                // valid and shows no combos.
                dt = new DataTable();
                dt.Columns.Add("IdCombo", typeof(int));
                dt.Columns.Add("Nombre", typeof(string));
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmCombos.RecargarComboLookup",
                    "No se pudo leer la lista de combos.", ex);
            }
            _lueCombo.Properties.DataSource = dt;
            _lueCombo.Properties.DisplayMember = "Nombre";
            _lueCombo.Properties.ValueMember = "IdCombo";
            // Se anuncia en la propia lista: seleccionar uno ajeno abre la versión
            // de solo consulta, así que el aviso tenía que estar ANTES de elegirlo.
            if (dt.Columns.Contains("SoloLectura"))
            {
                // The guard avoids adding Acceso twice; rows whose SoloLectura is true read "Solo
                // consulta", and all others stay blank.
                if (!dt.Columns.Contains("Acceso"))
                {
                    dt.Columns.Add("Acceso", typeof(string));
                    foreach (DataRow r in dt.Rows)
                        r["Acceso"] = (r["SoloLectura"] is bool b0 && b0) ? "Solo consulta" : "";
                }
                _lueCombo.Properties.Columns.Clear();
                _lueCombo.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 200));
                _lueCombo.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Acceso", "Acceso", 90));
            }
        }

        /// <summary>
        /// Fills a lookup from any two-column query and clears its value, which shows the NullText
        /// "(Todas)" and means no filter. On failure the lookup keeps its previous source.
        /// </summary>
        private void CargarLookupSimple(LookUpEdit l, string sql, string val, string disp)
        {
            try
            {
                using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("CargarLookupSimple"))
                {
                    var dt = new DataTable();
                    new SqlDataAdapter(sql, cn).Fill(dt);
                    l.Properties.DataSource = dt;
                    l.Properties.ValueMember = val;
                    l.Properties.DisplayMember = disp;
                    l.EditValue = null;
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmCombos] " + ex.Message); }
        }

        // ---------------------------------------------------------
        // Artículos disponibles
        // ---------------------------------------------------------
        private void CargarDisponibles()
        {
            try
            {
                // Seeded with 0 so the NOT IN list is never empty, which would be invalid SQL.
                // With targets 5 and 9 the clause reads "a.IdArticulo NOT IN (0,5,9)".
                var ids = new List<int> { 0 };
                foreach (DataRow r in _dtSel.Rows)
                    ids.Add(Convert.ToInt32(r["IdArticulo"]));

                var sb = new System.Text.StringBuilder("a.IdArticulo NOT IN (" + string.Join(",", ids) + ")");
                // Ids are ints from the lookups, inserted as literals; zero or null means no
                // filter on that level.
                if (_lkpFamilia.EditValue is int idF && idF > 0) sb.Append($" AND a.IdFamilia={idF}");
                if (_lkpSubfamilia.EditValue is int idS && idS > 0) sb.Append($" AND a.IdSubfamilia={idS}");
                if (_lkpCategoria.EditValue is int idC && idC > 0) sb.Append($" AND a.IdCategoria={idC}");
                string tipo = _cmbTipoArt.EditValue?.ToString() ?? "";
                // Type filtering needs the Tipo column and a real choice; the value goes in as
                // @tipo, trimmed like the stored side.
                bool filtroTipo = _tieneTipo && !string.IsNullOrWhiteSpace(tipo) && tipo != "(Todos)";
                if (filtroTipo) sb.Append(" AND LTRIM(RTRIM(ISNULL(a.Tipo,'')))=@tipo");
                // The same @b pattern, built by TextoBusqueda.ParametroLikeContiene, is matched
                // against both the key and the name.
                string buscar = _txtBuscar.Text.Trim();
                if (!string.IsNullOrEmpty(buscar))
                    sb.Append($" AND (a.[{_colClave}] LIKE @b OR a.Nombre LIKE @b)");

                // At most 500 active articles, ordered by name, so "move all" only moves what this
                // query returned.
                using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("CargarDisponibles"))
                using (var cmd = new SqlCommand(
                    $"SELECT TOP 500 a.IdArticulo, a.[{_colClave}] AS Clave, a.Nombre AS Nombre " +
                    $"FROM Articulos a WHERE ISNULL(a.Activo,1)=1 AND {sb} ORDER BY a.Nombre", cn))
                {
                    if (filtroTipo) cmd.Parameters.AddWithValue("@tipo", tipo.Trim());
                    if (!string.IsNullOrEmpty(buscar))
                        cmd.Parameters.AddWithValue("@b", IxriZo.Core.Datos.TextoBusqueda.ParametroLikeContiene(buscar));
                    // A fresh table each time, so rows moved earlier do not linger in the
                    // available list.
                    _dtDisp = new DataTable();
                    new SqlDataAdapter(cmd).Fill(_dtDisp);
                    _gridDisp.DataSource = _dtDisp;
                    ConfigGrid(_viewDisp);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar artículos:\n" + ex.Message, "Combos",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------------------------------------------------
        // Config grid
        // ---------------------------------------------------------
        private static void ConfigGrid(GridView v)
        {
            // Called after each DataSource assignment: hides the id and sets captions and widths
            // for whichever of the three columns exist.
            v.OptionsView.ColumnAutoWidth = true;
            var c0 = v.Columns["IdArticulo"] as GridColumn;
            if (c0 != null) c0.Visible = false;
            var cc = v.Columns["Clave"] as GridColumn;
            if (cc != null) { cc.Caption = "Clave"; cc.Width = 70; }
            var cn = v.Columns["Nombre"] as GridColumn;
            if (cn != null) { cn.Caption = "Nombre"; cn.Width = 170; }
        }

        private void Mover(GridView fromView, DataTable from, DataTable to)
        {
            // Moving is editing, so read-only combos ignore it; the same guard is in MoverTodos.
            if (_motivoSoloLectura != null) return;
            // With no multi-selection, the focused row is moved; a negative focused handle means
            // no row, and nothing moves.
            var sel = fromView.GetSelectedRows();
            if (sel.Length == 0 && fromView.FocusedRowHandle >= 0)
                sel = new[] { fromView.FocusedRowHandle };
            // Rows are collected before any deletion so that removing one does not shift the
            // handles of the others.
            var rows = sel.Select(h => fromView.GetDataRow(h)!).Where(r => r != null).ToList();
            foreach (var r in rows)
            {
                EnsureSelCols();
                // Adds by position, relying on both tables having IdArticulo, Clave and Nombre in
                // that order.
                to.Rows.Add(r["IdArticulo"], r["Clave"], r["Nombre"]);
                r.Delete();
            }
            // Commits the deletions so the moved rows disappear from the source instead of staying
            // as deleted rows.
            from.AcceptChanges();
            // Only the target grid is rebound; moving back to the available table appends there
            // until the next query.
            _gridSel.DataSource = _dtSel;
            ConfigGrid(_viewSel);
        }

        private void MoverTodos(DataTable from, DataTable to)
        {
            if (_motivoSoloLectura != null) return;
            EnsureSelCols();
            // Select() returns a copy of the rows, so the source can be cleared afterwards without
            // disturbing the loop.
            foreach (DataRow r in from.Select())
                to.Rows.Add(r["IdArticulo"], r["Clave"], r["Nombre"]);
            from.Rows.Clear();
            _gridDisp.DataSource = _dtDisp;
            ConfigGrid(_viewDisp);
            _gridSel.DataSource = _dtSel;
            ConfigGrid(_viewSel);
        }

        private void EnsureSelCols()
        {
            // Adds the three columns only to a table that has none, so calling it repeatedly is
            // harmless.
            if (_dtSel.Columns.Count == 0)
            {
                _dtSel.Columns.Add("IdArticulo", typeof(int));
                _dtSel.Columns.Add("Clave", typeof(string));
                _dtSel.Columns.Add("Nombre", typeof(string));
            }
        }

        // ---------------------------------------------------------
        // Herramientas de formulario
        // ---------------------------------------------------------
        private void AplicarVigencia()
        {
            // The dates are editable only while the validity box is checked; AplicarSoloLectura
            // overrides this for read-only combos.
            _dtIni.Enabled = _chkVigencia.Checked;
            _dtFin.Enabled = _chkVigencia.Checked;
        }

        private void LimpiarFormulario()
        {
            // Zero makes the next save create a new combo; the null lookup value is ignored by its
            // handler, so no load starts.
            _idComboActual = 0;
            _lueCombo.EditValue = null;
            _txtNombre.Text = "";
            _lueDisparador.EditValue = null;
            _spnCantDisp.Value = 1;
            _rgTipo.EditValue = 'D';
            _spnValor.Value = 0;
            _spnLimite.Value = 0;
            _chkActivo.Checked = true;
            _chkVigencia.Checked = false;
            // Default window is today through one month later, using the system clock from
            // HorarioSistema.
            _dtIni.EditValue = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
            _dtFin.EditValue = IxriZo.Configuracion.HorarioSistema.Ahora().Date.AddMonths(1);
            AplicarVigencia();

            // A fresh target table, so nothing from the previous combo carries over.
            _dtSel = new DataTable();
            EnsureSelCols();
            _gridSel.DataSource = _dtSel;
            ConfigGrid(_viewSel);

            // Una promoción nueva nace donde sí puede vivir este usuario.
            var (idsNuevos, _) = AlcancePromocion.AlcanceInicial(_usuario);
            // A new combo starts with the stores from AlcanceInicial checked, and all others
            // unchecked.
            foreach (DevExpress.XtraEditors.Controls.CheckedListBoxItem it
                     in _clbTiendas.Items)
                it.CheckState = it.Value is int id && idsNuevos.Contains(id)
                    ? CheckState.Checked : CheckState.Unchecked;
            // No levels checked means the combo applies at any level.
            foreach (DevExpress.XtraEditors.Controls.CheckedListBoxItem it
                     in _clbNiveles.Items)
                it.CheckState = CheckState.Unchecked;

            // The catalog reason takes priority; only when it is null does the user's permission
            // to create combos decide. Null means editable.
            _motivoSoloLectura = Sincronizacion.SiempreLocalTienda.MotivoCatalogo();
            _motivoSoloLectura ??= AlcancePromocion.MotivoParaCrear(
                _usuario, TextoPromocion.Combo);
            AplicarSoloLectura();
            // Runs last, so the available list is queried against the now-empty target table.
            CargarDisponibles();
        }

        private void CargarCombo(int id)
        {
            // A null result means the combo could not be read; the form is cleared so no
            // half-loaded combo stays on screen.
            ComboInfo? info = ComboService.CargarCombo(id);
            if (info == null)
            {
                XtraMessageBox.Show(
                    "No se pudo abrir el combo elegido: ya no existe o la base no respondió. " +
                    "Elíjalo de nuevo.",
                    "Combos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                LimpiarFormulario();
                return;
            }
            // Un combo fuera del alcance no se muestra: se avisa y se limpia
            // el formulario.
            PropiedadPromocion pr = AlcancePromocion.Clasificar(
                _usuario, info.Tiendas, null);
            // Combos outside the user's scope are never displayed; the list is reloaded because it
            // may still offer that combo.
            if (!AlcancePromocion.SeEnsena(pr))
            {
                XtraMessageBox.Show(
                    AlcancePromocion.MotivoParaCambiar(_usuario, TextoPromocion.Combo, pr),
                    "Combos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                LimpiarFormulario();
                RecargarComboLookup();
                return;
            }

            _idComboActual = id;
            _txtNombre.Text = info.Nombre;
            _lueDisparador.EditValue = info.IdArticuloDisparador;
            _spnCantDisp.Value = info.CantidadDisparador;
            _rgTipo.EditValue = info.TipoBeneficio;
            _spnValor.Value = info.ValorBeneficio;
            // A null limit shows as 0, which the help text defines as no limit.
            _spnLimite.Value = info.LimiteArticulos ?? 0;
            _chkActivo.Checked = info.Activo;
            _chkVigencia.Checked = info.TieneVigencia;
            // Missing dates fall back to the same defaults as a new combo, so turning validity on
            // later has sensible values.
            _dtIni.EditValue = info.FechaInicio ?? IxriZo.Configuracion.HorarioSistema.Ahora().Date;
            _dtFin.EditValue = info.FechaFin ?? IxriZo.Configuracion.HorarioSistema.Ahora().Date.AddMonths(1);
            AplicarVigencia();

            _dtSel = new DataTable();
            EnsureSelCols();
            // Target names come from Articulos by id. An id with no row there does not appear, and
            // a failed read leaves the grid empty, which Guardar refuses to save.
            if (info.Objetivos.Count > 0)
            {
                try
                {
                    using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("CargarCombo");
                    using var cmd = new SqlCommand(
                        $"SELECT IdArticulo, [{_colClave}] AS Clave, Nombre " +
                        $"FROM Articulos WHERE IdArticulo IN ({string.Join(",", info.Objetivos)})", cn);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                        _dtSel.Rows.Add(Convert.ToInt32(rd["IdArticulo"]),
                            rd["Clave"].ToString()!, rd["Nombre"].ToString()!);
                }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmCombos.CargarObjetivos] " + ex.Message); }
            }
            _gridSel.DataSource = _dtSel;
            ConfigGrid(_viewSel);

            // Checks exactly the stores and levels stored on the combo; listed items not on it are
            // unchecked.
            foreach (DevExpress.XtraEditors.Controls.CheckedListBoxItem it in _clbTiendas.Items)
                it.CheckState = it.Value is int t && info.Tiendas.Contains(t) ? CheckState.Checked : CheckState.Unchecked;
            foreach (DevExpress.XtraEditors.Controls.CheckedListBoxItem it in _clbNiveles.Items)
                it.CheckState = it.Value is int niv && info.Niveles.Contains(niv) ? CheckState.Checked : CheckState.Unchecked;
            var ensenadasC = _clbTiendas.Items.Cast<DevExpress.XtraEditors.Controls.CheckedListBoxItem>()
                .Select(i => i.Value).OfType<int>().ToHashSet();
            // Las tiendas del combo que no están en la lista (inactivas) se
            // agregan marcadas, para que se vean las que lo delimitan.
            if (!_usuario.Restringido)
                foreach (int t in info.Tiendas.Where(t => t > 0 && !ensenadasC.Contains(t)).Distinct())
                    _clbTiendas.Items.Add(new DevExpress.XtraEditors.Controls.CheckedListBoxItem(
                        t, $"Tienda {t} (inactiva)", CheckState.Checked));
            var nivelesEnLista = _clbNiveles.Items.Cast<DevExpress.XtraEditors.Controls.CheckedListBoxItem>()
                .Select(i => i.Value).OfType<int>().ToHashSet();
            // Levels on the combo with no prices are likewise added checked, so saving does not
            // drop them.
            foreach (int n in info.Niveles.Where(n => n > 0 && !nivelesEnLista.Contains(n)).Distinct())
                _clbNiveles.Items.Add(new DevExpress.XtraEditors.Controls.CheckedListBoxItem(
                    n, $"Nivel {n} (sin precios)", CheckState.Checked));

            // Computed after filling the editors, so a combo the user may only view still shows
            // all its data with editing disabled.
            _motivoSoloLectura = Sincronizacion.SiempreLocalTienda.MotivoCatalogo() ?? AlcancePromocion.MotivoParaCambiar(
                _usuario, TextoPromocion.Combo, pr);
            AplicarSoloLectura();

            // Queried after the targets are loaded so they are excluded from the available list.
            CargarDisponibles();
        }

        // Bloquea solo lo que guardaría. La búsqueda y los filtros de artículos
        // se dejan activos a propósito: sirven para ver, no cambian nada.
        private void AplicarSoloLectura()
        {
            // Disabling the scope group covers both the store and the level lists.
            bool editable = _motivoSoloLectura == null;
            foreach (Control c in new Control[]
            {
                _txtNombre, _lueDisparador, _spnCantDisp, _rgTipo, _spnValor,
                _spnLimite, _chkActivo, _chkVigencia, gAlc, btnPasar, btnQuitar,
                btnPasarTodos, btnQuitarTodos, btnGuardar, btnEliminar,
            })
                c.Enabled = editable;
            // Editable combos get the normal date rule back; read-only ones lock both dates
            // whatever the checkbox says.
            if (editable) AplicarVigencia(); else { _dtIni.Enabled = false; _dtFin.Enabled = false; }

            // The help label doubles as the read-only notice, shown in the neutral semantic
            // colour.
            lblAyuda.Text = editable ? _ayudaOriginal : "Solo consulta. " + _motivoSoloLectura;
            lblAyuda.Appearance.ForeColor = editable
                ? SystemColors.ControlText : Helpers.ColorSemantico.Neutro;
            lblAyuda.Appearance.Options.UseForeColor = !editable;
        }

        // ---------------------------------------------------------
        // Guardar / Eliminar
        // ---------------------------------------------------------
        private void Guardar()
        {
            // Checks run from the broadest to the narrowest: permission, store list read, then
            // each required field.
            if (_motivoSoloLectura != null) { Aviso(_motivoSoloLectura); return; }

            if (!_tiendasLeidas)
            {
                Aviso("No se pudo leer la lista de tiendas, así que no se sabe en cuáles " +
                      "aplica el combo y guardarlo podría dejarlo en toda la cadena. " +
                      "Cierre la pantalla y vuelva a abrirla.");
                return;
            }

            if (string.IsNullOrWhiteSpace(_txtNombre.Text))
            { Aviso("Capture el nombre del combo."); return; }

            // Also binds idDisp for the ComboInfo below; a null lookup fails the pattern.
            if (_lueDisparador.EditValue is not int idDisp || idDisp <= 0)
            { Aviso("Seleccione el artículo disparador."); return; }

            if (_dtSel.Rows.Count == 0)
            { Aviso("Agregue al menos un artículo objetivo al combo."); return; }

            // For a price-level benefit, the value must map to a level through
            // ComboNivel.NivelDeValor; a result of 0 is rejected.
            if (TipoElegido() == 'N' && IxriZo.Core.Ventas.ComboNivel.NivelDeValor(_spnValor.Value) == 0)
            { Aviso("Con «Precio de nivel», el valor es el NÚMERO del nivel de precio (1, 2, 3…) al que sale el artículo objetivo."); return; }

            // Derived values: quantity at or below 0 becomes 1, dates are sent only with validity
            // on, a limit of 0 is sent as null, and stores and levels are the checked int values.
            var info = new ComboInfo
            {
                IdCombo = _idComboActual,
                Nombre = _txtNombre.Text.Trim(),
                IdArticuloDisparador = idDisp,
                CantidadDisparador = _spnCantDisp.Value <= 0 ? 1 : _spnCantDisp.Value,
                TipoBeneficio = TipoElegido(),
                ValorBeneficio = _spnValor.Value,
                TieneVigencia = _chkVigencia.Checked,
                FechaInicio = _chkVigencia.Checked ? _dtIni.EditValue as DateTime? : null,
                FechaFin = _chkVigencia.Checked ? _dtFin.EditValue as DateTime? : null,
                LimiteArticulos = _spnLimite.Value > 0 ? (int?)Convert.ToInt32(_spnLimite.Value) : null,
                Activo = _chkActivo.Checked,
                Objetivos = _dtSel.AsEnumerable().Select(r => Convert.ToInt32(r["IdArticulo"])).ToList(),
                Tiendas = _clbTiendas.Items.Cast<DevExpress.XtraEditors.Controls.CheckedListBoxItem>()
                    .Where(i => i.CheckState == CheckState.Checked && i.Value is int)
                    .Select(i => (int)i.Value!).ToList(),
                // Sin niveles marcados no se filtra: aplica a cualquier nivel.
                Niveles = _clbNiveles.Items.Cast<DevExpress.XtraEditors.Controls.CheckedListBoxItem>()
                    .Where(i => i.CheckState == CheckState.Checked && i.Value is int)
                    .Select(i => (int)i.Value!).ToList(),
            };

            // Tiendas vacías = «en todas»: por eso se revisa el alcance aquí,
            // antes de guardar.
            string? negada = AlcancePromocion.MotivoParaGuardar(
                _usuario, TextoPromocion.Combo, info.Tiendas, null);
            // The user's scope is checked locally first; the service can still refuse with
            // PromocionNegadaException.
            if (negada != null) { Aviso(negada); return; }
            try
            {
                // The returned id becomes current, so a new combo turns into an edit of the saved
                // one; reloading the list before setting the lookup makes the new id selectable.
                _idComboActual = ComboService.GuardarCombo(info, _usuario);
                RecargarComboLookup();
                _lueCombo.EditValue = _idComboActual;
                XtraMessageBox.Show("Combo guardado correctamente.", "Combos",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (PromocionNegadaException ex)
            {
                // A scope refusal from the service is shown as a plain warning; any other
                // exception goes to the error dialog with the combo name.
                Aviso(ex.Message);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmCombos.Guardar",
                    "No se pudo guardar el combo; no se cambió nada en la base.", ex, info.Nombre);
            }
        }

        private char TipoElegido()
        {
            // Anything other than 'P' or 'N', including null, is treated as a percent discount.
            return _rgTipo.EditValue is char t && (t == 'P' || t == 'N') ? t : 'D';
        }

        private void Eliminar()
        {
            // Needs an editable, already saved combo and an explicit Yes before calling the
            // service.
            if (_motivoSoloLectura != null) { Aviso(_motivoSoloLectura); return; }
            if (_idComboActual <= 0)
            { Aviso("Seleccione un combo a eliminar."); return; }
            if (XtraMessageBox.Show("¿Eliminar el combo seleccionado?", "Confirmar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                // On success the list is reloaded and the form cleared; on failure the form keeps
                // the combo as it was.
                ComboService.EliminarCombo(_idComboActual, _usuario);
                RecargarComboLookup();
                LimpiarFormulario();
            }
            catch (PromocionNegadaException ex)
            {
                Aviso(ex.Message);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmCombos.Eliminar",
                    "No se pudo eliminar el combo; no se cambió nada en la base.", ex,
                    $"combo {_idComboActual}");
            }
        }

        /// <summary>
        /// Shared warning box used for every validation and permission message.
        /// </summary>
        private static void Aviso(string m) =>
            XtraMessageBox.Show(m, "Combos", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        /// <summary>
        /// COL_LENGTH returns NULL when the column does not exist in the dbo table; any error also
        /// counts as absent.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string col)
        {
            try
            {
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ColumnaExiste");
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Releases the designer container when disposing, then lets the base form dispose its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        // ---------------------------------------------------------
        // Diseño
        // ---------------------------------------------------------
        private void InitializeComponent()
        {
            barra = new PanelControl();
            tlpBarra = new TableLayoutPanel();
            lblCombo = new LabelControl();
            _lueCombo = new LookUpEdit();
            btnNuevo = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnEliminar = new SimpleButton();
            raiz = new FlowLayoutPanel();
            gEnc = new GroupControl();
            lblNombre = new LabelControl();
            _txtNombre = new TextEdit();
            lblDisparador = new LabelControl();
            _lueDisparador = new LookUpEdit();
            lblCantDisp = new LabelControl();
            _spnCantDisp = new SpinEdit();
            lblBeneficio = new LabelControl();
            _rgTipo = new RadioGroup();
            lblValor = new LabelControl();
            _spnValor = new SpinEdit();
            lblLimite = new LabelControl();
            _spnLimite = new SpinEdit();
            _chkActivo = new CheckEdit();
            _chkVigencia = new CheckEdit();
            lblDesde = new LabelControl();
            _dtIni = new DateEdit();
            lblHasta = new LabelControl();
            _dtFin = new DateEdit();
            lblAyuda = new LabelControl();
            gObj = new GroupControl();
            lblFamilia = new LabelControl();
            _lkpFamilia = new LookUpEdit();
            lblSubfamilia = new LabelControl();
            _lkpSubfamilia = new LookUpEdit();
            lblCategoria = new LabelControl();
            _lkpCategoria = new LookUpEdit();
            lblTipoArt = new LabelControl();
            _cmbTipoArt = new ComboBoxEdit();
            _txtBuscar = new TextEdit();
            btnBuscar = new SimpleButton();
            _gridDisp = new GridControl();
            _viewDisp = new GridView();
            lblDisponibles = new LabelControl();
            btnPasar = new SimpleButton();
            btnQuitar = new SimpleButton();
            btnPasarTodos = new SimpleButton();
            btnQuitarTodos = new SimpleButton();
            _gridSel = new GridControl();
            _viewSel = new GridView();
            lblEnCombo = new LabelControl();
            gAlc = new GroupControl();
            lblTiendas = new LabelControl();
            _clbTiendas = new CheckedListBoxControl();
            lblNiveles = new LabelControl();
            _clbNiveles = new CheckedListBoxControl();

            // Barra superior
            barra.Dock = DockStyle.Top;
            barra.Height = 44;

            tlpBarra.Dock = DockStyle.Fill;
            tlpBarra.ColumnCount = 5;
            tlpBarra.RowCount = 1;
            tlpBarra.Padding = new Padding(8, 0, 8, 0);
            tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56f));
            tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88f));
            tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108f));
            tlpBarra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84f));
            tlpBarra.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            lblCombo.Text = "Combo:";
            lblCombo.AutoSizeMode = LabelAutoSizeMode.None;
            lblCombo.Size = new Size(48, 20);
            lblCombo.Anchor = AnchorStyles.Left;
            lblCombo.Margin = new Padding(0, 0, 6, 0);

            _lueCombo.Size = new Size(200, 22);
            _lueCombo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _lueCombo.Margin = new Padding(0, 0, 12, 0);
            _lueCombo.Properties.NullText = "(Nuevo combo)";
            _lueCombo.Properties.ShowHeader = false;

            btnNuevo.Text = "Nuevo";
            btnNuevo.Size = new Size(80, 26);
            btnNuevo.Anchor = AnchorStyles.None;
            btnNuevo.Margin = new Padding(0, 0, 8, 0);

            btnGuardar.Text = "Guardar";
            btnGuardar.Size = new Size(100, 26);
            btnGuardar.Anchor = AnchorStyles.None;
            btnGuardar.Margin = new Padding(0, 0, 8, 0);

            btnEliminar.Text = "Eliminar";
            btnEliminar.Size = new Size(80, 26);
            btnEliminar.Anchor = AnchorStyles.None;
            btnEliminar.Margin = new Padding(0, 0, 0, 0);

            tlpBarra.Controls.Add(lblCombo, 0, 0);
            tlpBarra.Controls.Add(_lueCombo, 1, 0);
            tlpBarra.Controls.Add(btnNuevo, 2, 0);
            tlpBarra.Controls.Add(btnGuardar, 3, 0);
            tlpBarra.Controls.Add(btnEliminar, 4, 0);
            barra.Controls.Add(tlpBarra);

            // Contenedor principal
            raiz.Dock = DockStyle.Fill;
            raiz.AutoScroll = true;
            raiz.WrapContents = true;
            raiz.FlowDirection = FlowDirection.LeftToRight;
            raiz.Padding = new Padding(8, 8, 8, 0);

            // Definición del combo
            gEnc.Text = "Definición del combo";
            gEnc.Size = new Size(336, 600);
            gEnc.Margin = new Padding(0, 0, 8, 8);

            lblNombre.Text = "Nombre:";
            lblNombre.Left = 12;
            lblNombre.Top = 32;
            lblNombre.AutoSize = true;
            _txtNombre.Left = 140;
            _txtNombre.Top = 30;
            _txtNombre.Width = 180;
            _txtNombre.Height = 22;

            lblDisparador.Text = "Al comprar:";
            lblDisparador.Left = 12;
            lblDisparador.Top = 66;
            lblDisparador.AutoSize = true;
            _lueDisparador.Properties.ShowHeader = false;
            _lueDisparador.Properties.NullText = "(Seleccione artículo)";
            _lueDisparador.Left = 140;
            _lueDisparador.Top = 64;
            _lueDisparador.Width = 180;
            _lueDisparador.Height = 22;

            lblCantDisp.Text = "Cantidad:";
            lblCantDisp.Left = 12;
            lblCantDisp.Top = 100;
            lblCantDisp.AutoSize = true;
            _spnCantDisp.Properties.MinValue = 1;
            _spnCantDisp.Properties.MaxValue = 9999;
            _spnCantDisp.Value = 1;
            _spnCantDisp.Left = 140;
            _spnCantDisp.Top = 98;
            _spnCantDisp.Width = 180;
            _spnCantDisp.Height = 22;

            lblBeneficio.Text = "Beneficio:";
            lblBeneficio.Left = 12;
            lblBeneficio.Top = 134;
            lblBeneficio.AutoSize = true;
            _rgTipo.Properties.Columns = 1;
            _rgTipo.Left = 140;
            _rgTipo.Top = 132;
            _rgTipo.Width = 180;
            _rgTipo.Height = 72;

            lblValor.Text = "Descuento %:";
            lblValor.Left = 12;
            lblValor.Top = 214;
            lblValor.AutoSize = true;
            _spnValor.Properties.MinValue = 0;
            _spnValor.Properties.MaxValue = 9999999;
            _spnValor.Left = 140;
            _spnValor.Top = 212;
            _spnValor.Width = 180;
            _spnValor.Height = 22;

            lblLimite.Text = "Límite de piezas:";
            lblLimite.Left = 12;
            lblLimite.Top = 248;
            lblLimite.AutoSize = true;
            _spnLimite.Properties.MinValue = 0;
            _spnLimite.Properties.MaxValue = 9999999;
            _spnLimite.Left = 140;
            _spnLimite.Top = 246;
            _spnLimite.Width = 180;
            _spnLimite.Height = 22;

            _chkActivo.Text = "Activo";
            _chkActivo.Checked = true;
            _chkActivo.Left = 140;
            _chkActivo.Top = 280;
            _chkActivo.Width = 180;
            _chkActivo.Height = 22;

            _chkVigencia.Text = "Tiene vigencia (caduca)";
            _chkVigencia.Left = 140;
            _chkVigencia.Top = 314;
            _chkVigencia.Width = 180;
            _chkVigencia.Height = 22;

            lblDesde.Text = "Vigente desde:";
            lblDesde.Left = 12;
            lblDesde.Top = 350;
            lblDesde.AutoSize = true;
            _dtIni.Left = 140;
            _dtIni.Top = 348;
            _dtIni.Width = 180;
            _dtIni.Height = 22;

            lblHasta.Text = "Vigente hasta:";
            lblHasta.Left = 12;
            lblHasta.Top = 384;
            lblHasta.AutoSize = true;
            _dtFin.Left = 140;
            _dtFin.Top = 382;
            _dtFin.Width = 180;
            _dtFin.Height = 22;

            lblAyuda.Text = "Límite en 0 = sin límite. Con «Precio de nivel» el artículo sale al precio de esa lista (1, 2, 3…), y nunca más caro que el que ya le tocaba.";
            lblAyuda.Left = 12;
            lblAyuda.Top = 418;
            lblAyuda.Width = 308;
            lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAyuda.Appearance.ForeColor = Color.DimGray;
            lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            gEnc.Controls.Add(lblNombre);
            gEnc.Controls.Add(_txtNombre);
            gEnc.Controls.Add(lblDisparador);
            gEnc.Controls.Add(_lueDisparador);
            gEnc.Controls.Add(lblCantDisp);
            gEnc.Controls.Add(_spnCantDisp);
            gEnc.Controls.Add(lblBeneficio);
            gEnc.Controls.Add(_rgTipo);
            gEnc.Controls.Add(lblValor);
            gEnc.Controls.Add(_spnValor);
            gEnc.Controls.Add(lblLimite);
            gEnc.Controls.Add(_spnLimite);
            gEnc.Controls.Add(_chkActivo);
            gEnc.Controls.Add(_chkVigencia);
            gEnc.Controls.Add(lblDesde);
            gEnc.Controls.Add(_dtIni);
            gEnc.Controls.Add(lblHasta);
            gEnc.Controls.Add(_dtFin);
            gEnc.Controls.Add(lblAyuda);

            // Artículos objetivo
            gObj.Text = "Artículos que reciben el beneficio";
            gObj.Size = new Size(460, 600);
            gObj.Margin = new Padding(0, 0, 8, 8);

            lblFamilia.Text = "Familia:";
            lblFamilia.Left = 12;
            lblFamilia.Top = 30;
            lblFamilia.AutoSize = true;
            _lkpFamilia.Left = 70;
            _lkpFamilia.Top = 28;
            _lkpFamilia.Width = 130;
            _lkpFamilia.Properties.ShowHeader = false;
            _lkpFamilia.Properties.NullText = "(Todas)";

            lblSubfamilia.Text = "Subfam.:";
            lblSubfamilia.Left = 210;
            lblSubfamilia.Top = 30;
            lblSubfamilia.AutoSize = true;
            _lkpSubfamilia.Left = 268;
            _lkpSubfamilia.Top = 28;
            _lkpSubfamilia.Width = 130;
            _lkpSubfamilia.Properties.ShowHeader = false;
            _lkpSubfamilia.Properties.NullText = "(Todas)";

            lblCategoria.Text = "Categoría:";
            lblCategoria.Left = 12;
            lblCategoria.Top = 60;
            lblCategoria.AutoSize = true;
            _lkpCategoria.Left = 70;
            _lkpCategoria.Top = 58;
            _lkpCategoria.Width = 130;
            _lkpCategoria.Properties.ShowHeader = false;
            _lkpCategoria.Properties.NullText = "(Todas)";

            lblTipoArt.Text = "Tipo:";
            lblTipoArt.Left = 210;
            lblTipoArt.Top = 60;
            lblTipoArt.AutoSize = true;
            _cmbTipoArt.Left = 268;
            _cmbTipoArt.Top = 58;
            _cmbTipoArt.Width = 130;
            _cmbTipoArt.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;

            _txtBuscar.Left = 12;
            _txtBuscar.Top = 88;
            _txtBuscar.Width = 250;
            _txtBuscar.Properties.NullValuePrompt = "Buscar clave o nombre...";

            btnBuscar.Text = "Buscar";
            btnBuscar.Left = 270;
            btnBuscar.Top = 86;
            btnBuscar.Width = 80;
            btnBuscar.Height = 24;

            lblDisponibles.Text = "Disponibles";
            lblDisponibles.Left = 12;
            lblDisponibles.Top = 118;
            lblDisponibles.AutoSize = true;

            _gridDisp.Left = 12;
            _gridDisp.Top = 136;
            _gridDisp.Width = 188;
            _gridDisp.Height = 400;
            _gridDisp.MainView = _viewDisp;
            _gridDisp.ViewCollection.Add(_viewDisp);
            _viewDisp.GridControl = _gridDisp;
            _viewDisp.OptionsBehavior.Editable = false;
            _viewDisp.OptionsView.ShowGroupPanel = false;
            _viewDisp.OptionsSelection.MultiSelect = true;
            _viewDisp.OptionsSelection.MultiSelectMode = GridMultiSelectMode.RowSelect;

            btnPasar.Text = "▶";
            btnPasar.ToolTip = "Agregar los artículos seleccionados al combo";
            btnPasar.Left = 208;
            btnPasar.Top = 200;
            btnPasar.Width = 32;
            btnPasar.Height = 28;

            btnQuitar.Text = "◀";
            btnQuitar.ToolTip = "Quitar los artículos seleccionados del combo";
            btnQuitar.Left = 208;
            btnQuitar.Top = 236;
            btnQuitar.Width = 32;
            btnQuitar.Height = 28;

            btnPasarTodos.Text = "▶▶";
            btnPasarTodos.ToolTip = "Agregar TODOS los artículos de la lista";
            btnPasarTodos.Left = 208;
            btnPasarTodos.Top = 286;
            btnPasarTodos.Width = 32;
            btnPasarTodos.Height = 28;

            btnQuitarTodos.Text = "◀◀";
            btnQuitarTodos.ToolTip = "Quitar TODOS los artículos del combo";
            btnQuitarTodos.Left = 208;
            btnQuitarTodos.Top = 322;
            btnQuitarTodos.Width = 32;
            btnQuitarTodos.Height = 28;

            lblEnCombo.Text = "En el combo (Supr para quitar)";
            lblEnCombo.Left = 248;
            lblEnCombo.Top = 118;
            lblEnCombo.AutoSize = true;

            _gridSel.Left = 248;
            _gridSel.Top = 136;
            _gridSel.Width = 188;
            _gridSel.Height = 400;
            _gridSel.MainView = _viewSel;
            _gridSel.ViewCollection.Add(_viewSel);
            _viewSel.GridControl = _gridSel;
            _viewSel.OptionsBehavior.Editable = false;
            _viewSel.OptionsView.ShowGroupPanel = false;
            _viewSel.OptionsSelection.MultiSelect = true;
            _viewSel.OptionsSelection.MultiSelectMode = GridMultiSelectMode.RowSelect;

            gObj.Controls.Add(lblFamilia);
            gObj.Controls.Add(_lkpFamilia);
            gObj.Controls.Add(lblSubfamilia);
            gObj.Controls.Add(_lkpSubfamilia);
            gObj.Controls.Add(lblCategoria);
            gObj.Controls.Add(_lkpCategoria);
            gObj.Controls.Add(lblTipoArt);
            gObj.Controls.Add(_cmbTipoArt);
            gObj.Controls.Add(_txtBuscar);
            gObj.Controls.Add(btnBuscar);
            gObj.Controls.Add(_gridDisp);
            gObj.Controls.Add(lblDisponibles);
            gObj.Controls.Add(btnPasar);
            gObj.Controls.Add(btnQuitar);
            gObj.Controls.Add(btnPasarTodos);
            gObj.Controls.Add(btnQuitarTodos);
            gObj.Controls.Add(_gridSel);
            gObj.Controls.Add(lblEnCombo);

            // Alcance
            gAlc.Text = "Dónde aplica (sin marcar = todas)";
            gAlc.Size = new Size(230, 600);
            gAlc.Margin = new Padding(0, 0, 8, 8);

            lblTiendas.Text = "Tiendas:";
            lblTiendas.Left = 12;
            lblTiendas.Top = 28;
            lblTiendas.AutoSize = true;
            _clbTiendas.Left = 12;
            _clbTiendas.Top = 48;
            _clbTiendas.Width = 202;
            _clbTiendas.Height = 240;

            lblNiveles.Text = "Niveles de precio:";
            lblNiveles.Left = 12;
            lblNiveles.Top = 300;
            lblNiveles.AutoSize = true;
            _clbNiveles.Left = 12;
            _clbNiveles.Top = 320;
            _clbNiveles.Width = 202;
            _clbNiveles.Height = 230;

            gAlc.Controls.Add(lblTiendas);
            gAlc.Controls.Add(_clbTiendas);
            gAlc.Controls.Add(lblNiveles);
            gAlc.Controls.Add(_clbNiveles);

            raiz.Controls.Add(gEnc);
            raiz.Controls.Add(gObj);
            raiz.Controls.Add(gAlc);

            // Formulario
            Text = "Gestión de Combos";
            Width = 1240;
            Height = 720;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            Controls.Add(raiz);
            Controls.Add(barra);
            Load += FrmCombos_Load;
        }
    }
}
