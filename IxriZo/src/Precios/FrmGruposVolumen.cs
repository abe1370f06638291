/*
 * Edits a catalog of volume groups, which are named sets of families, subfamilies, categories,
 * types or single articles whose quantities are added together when a quantity price tier is
 * looked up. On load it reads display names and the captured types, fills the value picker for the
 * chosen scope, and lists the groups; focusing a row in the list shows that group's header and
 * members in the detail area. Members live in a DataTable bound to the member grid, and saving,
 * duplicate checks and the summary all rebuild Miembro objects from its rows. Two flags coordinate
 * the events: _cargando mutes change handlers while the code itself fills controls, and
 * _hayCambios marks unsaved edits, which focus changes, Nuevo and closing ask about before
 * discarding. Saving goes through GruposVolumenRepo and then reloads the list with the saved id
 * focused.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Articulos;
using IxriZo.Core.Articulos;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;

namespace IxriZo.Precios
{
    /// <summary>
    /// O-2. Catálogo de grupos de volumen: al ticket entran los artículos de UNO en UNO
    /// y el precio por cantidad se busca con la suma de los artículos del grupo.
    /// </summary>
    public partial class FrmGruposVolumen : XtraForm
    {
        /// <summary>
        /// Groups as last read by Refrescar; Mostrar and the focus handler look groups up here by
        /// Id, and Mostrar uses the highest Orden here to propose the order of a new group.
        /// </summary>
        private List<GrupoVolumen> _grupos = new List<GrupoVolumen>();
        /// <summary>
        /// Id of the group in the detail area, with 0 for a new unsaved group; every member built
        /// from the screen carries it, and Eliminar does nothing while it is 0 or less.
        /// </summary>
        private int _idActual;
        // Miembros del grupo en edición, como tabla para el grid.
        private readonly DataTable _miembros = new DataTable();
        /// <summary>
        /// Display names keyed by (scope, id), loaded once on Load; AgregarFilaMiembro falls back
        /// to an article query or "#id" when a key is missing or its name is empty.
        /// </summary>
        private Dictionary<(string, int), string> _nombres =
            new Dictionary<(string, int), string>();
        /// <summary>
        /// _cargando is set while the code fills controls so that Captura_Cambio and the focus
        /// handler ignore the events this raises; _hayCambios marks edits not yet saved.
        /// </summary>
        private bool _cargando, _hayCambios;

        public FrmGruposVolumen()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The columns mirror Miembro: scope, its numeric id (DBNull for Tipo), free text
            // (DBNull except for Tipo), and the readable description; MiembrosEnPantalla reads
            // them back by these names.
            _miembros.Columns.Add("Ambito", typeof(string));
            _miembros.Columns.Add("IdAmbito", typeof(int));
            _miembros.Columns.Add("Texto", typeof(string));
            _miembros.Columns.Add("Descripcion", typeof(string));
            gridMiembros.DataSource = _miembros;
            // PopulateColumns makes one grid column per table column; only Descripcion stays
            // visible, and the other three are kept for rebuilding members.
            gvMiembros.PopulateColumns();
            foreach (var c in new[] { "Ambito", "IdAmbito", "Texto" })
                if (gvMiembros.Columns[c] != null) gvMiembros.Columns[c].Visible = false;
            if (gvMiembros.Columns["Descripcion"] != null)
                gvMiembros.Columns["Descripcion"].Caption = "Suman juntos";
            // Valor inicial del combo de ámbito: Familia.
            cmbAmbito.SelectedIndexChanged -= cmbAmbito_SelectedIndexChanged;
            // The handler is detached while the first index is set so that CargarValores does not
            // run in the constructor; Load calls it explicitly after filling the type list.
            cmbAmbito.SelectedIndex = 0;
            cmbAmbito.SelectedIndexChanged += cmbAmbito_SelectedIndexChanged;
        }

        private void FrmGruposVolumen_Load(object sender, EventArgs e)
        {
            // Names must be loaded before Refrescar, because Mostrar describes each member through
            // AgregarFilaMiembro, which reads them.
            _nombres = AgrupadorArticulosRepo.Nombres();
            foreach (var t in AgrupadorArticulosRepo.TiposCapturados()) cmbTipo.Properties.Items.Add(t);
            CargarValores();
            Refrescar(0);
        }

        // ======================================================================
        // Lista y detalle
        // ======================================================================

        private void Refrescar(int seleccionar)
        {
            // Reloads the groups and rebuilds the list; seleccionar is the id to focus afterwards.
            // A read failure leaves an empty list plus a warning, so the form still opens.
            try { _grupos = GruposVolumenRepo.Listar(); }
            catch (Exception ex)
            {
                _grupos = new List<GrupoVolumen>();
                XtraMessageBox.Show(this,
                    "No se pudo leer el catálogo de grupos: " + ex.Message +
                    "\n\nSi la base no tiene la migración 1.9.320.99, aplíquela en Administración → Verificar tablas.",
                    "Grupos de volumen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            var tabla = new DataTable();
            tabla.Columns.Add("Id", typeof(int));
            tabla.Columns.Add("Grupo", typeof(string));
            tabla.Columns.Add("Miembros", typeof(int));
            tabla.Columns.Add("Activo", typeof(bool));
            foreach (var g in _grupos) tabla.Rows.Add(g.Id, g.Nombre, g.Miembros.Count, g.Activo);
            // Rebinding can move the focused row, and with _cargando set the focus handler does
            // not show a group or ask about changes while the list is rebuilt.
            _cargando = true;
            gridGrupos.DataSource = tabla;
            gvGrupos.PopulateColumns();
            if (gvGrupos.Columns["Id"] != null) gvGrupos.Columns["Id"].Visible = false;
            _cargando = false;

            // Found id: focus its row and show it. Id 0 with groups: show the first group.
            // Otherwise the detail is cleared for a new group. For example, after a delete,
            // Refrescar(0) with three groups left shows the first one.
            var pick = _grupos.FirstOrDefault(g => g.Id == seleccionar);
            if (pick != null)
            {
                // A negative handle means no matching row, so focus stays where it is, but the
                // group is still shown. Guardar and Eliminar clear _hayCambios before calling
                // here, so the focus event this can raise does not prompt.
                int h = gvGrupos.LocateByValue("Id", pick.Id);
                if (h >= 0) gvGrupos.FocusedRowHandle = h;
                Mostrar(pick);
            }
            else if (_grupos.Count > 0 && seleccionar == 0)
            {
                Mostrar(_grupos[0]);
            }
            else
            {
                Mostrar(null);
            }
        }

        private void gvGrupos_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            // Also ignored when the focused row has no int Id or is already the group on screen,
            // so refocusing the same row never prompts again.
            if (_cargando) return;
            object v = gvGrupos.GetFocusedRowCellValue("Id");
            if (!(v is int)) return;
            int id = (int)v;
            if (id == _idActual) return;
            // If the user declines, the detail keeps the edited group and nothing is reloaded.
            if (_hayCambios && XtraMessageBox.Show(this,
                    "Hay cambios sin guardar en el grupo. ¿Descartarlos?", "Grupos de volumen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            Mostrar(_grupos.FirstOrDefault(g => g.Id == id));
        }

        /// <summary>
        /// A null g clears the detail for a new group, which starts active with order 10 when there
        /// are no groups, else highest Orden plus 10; for example orders 10, 20 and 35 give 45.
        /// </summary>
        private void Mostrar(GrupoVolumen g)
        {
            _cargando = true;
            _idActual = g == null ? 0 : g.Id;
            txtNombre.Text = g?.Nombre ?? string.Empty;
            spnOrden.Value = g == null
                ? (_grupos.Count == 0 ? 10 : _grupos.Max(x => x.Orden) + 10)
                : g.Orden;
            chkActivo.Checked = g == null || g.Activo;
            // Runs under _cargando so the editor events raised while filling do not count as
            // changes; _hayCambios is reset afterwards.
            _miembros.Rows.Clear();
            foreach (var m in g?.Miembros ?? new List<VolumenAgrupado.Miembro>())
                AgregarFilaMiembro(m);
            _cargando = false;
            _hayCambios = false;
            // Runs after the flags are reset, so the summary does not carry the unsaved notice.
            ActualizarResumen();
        }

        private void AgregarFilaMiembro(VolumenAgrupado.Miembro m)
        {
            string nombre;
            // Tipo members show their text; other scopes try _nombres, then a database lookup for
            // articles, else "#" plus the id, e.g. a family 7 with no known name shows "#7".
            if (m.Ambito == "Tipo") nombre = m.Texto ?? "";
            else
            {
                string n;
                nombre = _nombres.TryGetValue((m.Ambito, m.IdAmbito ?? 0), out n) && n.Length > 0
                    ? n
                    : (m.Ambito == "Articulo" ? NombreArticulo(m.IdAmbito ?? 0) : "#" + m.IdAmbito);
            }
            // Null id or text is stored as DBNull, which MiembrosEnPantalla turns back into null.
            _miembros.Rows.Add(m.Ambito, (object)m.IdAmbito ?? (object)DBNull.Value,
                m.Texto ?? (object)DBNull.Value, VolumenAgrupado.Describir(m, nombre));
        }

        /// <summary>Nombre de un artículo por su id (mismo formato que el buscador del POS).</summary>
        private static string NombreArticulo(int id)
        {
            try
            {
                // The name is the article key plus its description, falling back to Nombre when
                // the description is empty, then trimmed; any failure, missing row or empty result
                // gives "#" plus the id.
                using (var cn = SqlConnectionFactory.OpenNew("NombreArticulo", @"C:\ixrizo-inst\IxriZo\Precios\FrmGruposVolumen.cs"))
                using (var cmd = new SqlCommand(
                    "SELECT TOP 1 LTRIM(RTRIM(ISNULL(Clave,'') + ' ' + ISNULL(NULLIF(Descripcion,''), ISNULL(Nombre,'')))) " +
                    "FROM dbo.Articulos WHERE IdArticulo=@id", cn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    string s = Convert.ToString(cmd.ExecuteScalar());
                    return s != null && s.Length > 0 ? s : "#" + id;
                }
            }
            catch { return "#" + id; }
        }

        private string AmbitoElegido()
        {
            // With nothing selected EditValue is not a string, and the scope defaults to Familia.
            return cmbAmbito.EditValue as string ?? "Familia";
        }

        private void cmbAmbito_SelectedIndexChanged(object sender, EventArgs e)
        {
            CargarValores();
        }

        /// <summary>Llena el combo de valores según el ámbito elegido.</summary>
        private void CargarValores()
        {
            var ambito = AmbitoElegido();
            bool esTipo = ambito == "Tipo";
            // Tipo has no id catalog: it uses the free-text combo filled on load, so the lookup is
            // hidden and not reloaded.
            cmbTipo.Visible = esTipo;
            lueValor.Visible = !esTipo;
            if (esTipo) return;
            // On failure the error only goes to the debug log and the lookup keeps its previous
            // data.
            try
            {
                DataTable datos;
                // Articles are read directly, only active ones (a null Activo counts as active),
                // sorted by name; any other scope that is not Familia or Subfamilia is listed as
                // Categoria.
                if (ambito == "Articulo")
                {
                    datos = new DataTable();
                    using (var cn = SqlConnectionFactory.OpenNew("CargarValores", @"C:\ixrizo-inst\IxriZo\Precios\FrmGruposVolumen.cs"))
                    using (var da = new SqlDataAdapter(
                        "SELECT IdArticulo AS Id, LTRIM(RTRIM(ISNULL(Clave,'') + ' ' + " +
                        "ISNULL(NULLIF(Descripcion,''), ISNULL(Nombre,'')))) AS Nombre " +
                        "FROM dbo.Articulos WHERE ISNULL(Activo,1)=1 ORDER BY 2", cn)) da.Fill(datos);
                }
                else
                    datos = AgrupacionCatalogoRepo.Listar(ambito == "Familia"
                        ? AgrupacionBusqueda.Familia
                        : ambito == "Subfamilia" ? AgrupacionBusqueda.Subfamilia : AgrupacionBusqueda.Categoria);
                // Both sources must supply Id and Nombre columns, since the lookup binds to them
                // by name.
                lueValor.Properties.DataSource = datos;
                lueValor.Properties.ValueMember = "Id";
                lueValor.Properties.DisplayMember = "Nombre";
                lueValor.Properties.Columns.Clear();
                lueValor.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Nombre", 240));
                lueValor.Properties.SearchMode = SearchMode.AutoFilter;
                // Cleared so an id picked under the previous scope cannot be added under the new
                // one.
                lueValor.EditValue = null;
            }
            catch (Exception ex) { AppLogger.Debug("[FrmGruposVolumen] valores: " + ex.Message); }
        }

        /// <summary>Miembros tal como están en pantalla.</summary>
        private List<VolumenAgrupado.Miembro> MiembrosEnPantalla()
        {
            // Each row becomes a Miembro tied to _idActual, which is 0 while the group is new.
            return _miembros.Rows.Cast<DataRow>()
                .Select(r => new VolumenAgrupado.Miembro(
                    _idActual, r["Ambito"].ToString(),
                    r["IdAmbito"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdAmbito"]),
                    r["Texto"] == DBNull.Value ? null : r["Texto"].ToString()))
                .ToList();
        }

        private void btnAgregarMiembro_Click(object sender, EventArgs e)
        {
            string ambito = AmbitoElegido();
            VolumenAgrupado.Miembro nuevo;
            if (ambito == "Tipo")
            {
                // The typed text is trimmed and a blank one is rejected; it does not have to be
                // one of the listed types.
                string tipo = (cmbTipo.Text ?? string.Empty).Trim();
                if (tipo.Length == 0) { Aviso("Escriba o elija el TIPO de artículo (el texto de su ficha)."); return; }
                nuevo = new VolumenAgrupado.Miembro(_idActual, ambito, null, tipo);
            }
            else
            {
                object v = lueValor.EditValue;
                // The lookup value must be a positive int id.
                if (!(v is int) || (int)v <= 0)
                { Aviso("Elija qué " + ambito.ToLowerInvariant() + " suma en el grupo."); return; }
                nuevo = new VolumenAgrupado.Miembro(_idActual, ambito, (int)v, null);
            }
            // Duplicates are checked with MismoMiembro against what is on screen, including
            // unsaved rows.
            if (MiembrosEnPantalla().Any(x => VolumenAgrupado.MismoMiembro(x, nuevo)))
            { Aviso("Ya está en el grupo."); return; }
            AgregarFilaMiembro(nuevo);
            // Called directly because adding a row raises no editor event that would flag the
            // change.
            Captura_Cambio(this, EventArgs.Empty);
        }

        private void btnQuitarMiembro_Click(object sender, EventArgs e)
        {
            // Null when the member grid has no focused row, for example when it is empty.
            DataRow r = gvMiembros.GetFocusedDataRow();
            if (r == null) return;
            _miembros.Rows.Remove(r);
            Captura_Cambio(this, EventArgs.Empty);
        }

        private void Captura_Cambio(object sender, EventArgs e)
        {
            if (_cargando) return;
            _hayCambios = true;
            ActualizarResumen();
        }

        /// <summary>Resumen de cuánta mercancía alcanza el grupo hoy, contra el maestro.</summary>
        private void ActualizarResumen()
        {
            var lista = MiembrosEnPantalla();
            // Any overlap setting other than MenorOrden or Prohibido is described as taking the
            // highest sum.
            string traslape = GruposVolumenRepo.Traslape == TraslapeVolumen.MenorOrden
                ? "manda el grupo de menor orden"
                : GruposVolumenRepo.Traslape == TraslapeVolumen.Prohibido
                    ? "no se permite"
                    : "toma la suma más alta";
            string texto;
            if (lista.Count == 0)
                texto = "El grupo no tiene miembros: no suma nada.";
            else
            {
                bool trunco;
                // Resolves the members to article ids; when trunco comes back set, no count is
                // shown.
                var ids = AgrupadorArticulosRepo.ArticulosDe(lista, out trunco);
                // Only the first 300 ids are checked for a sale unit, one lookup each, so with
                // 1,000 articles the count of articles without a unit covers at most 300.
                int conUnidad = ids.Take(300).Count(id => string.IsNullOrWhiteSpace(UnidadesArticulo.Obtener(id).Salida));
                texto = trunco
                    ? "No se pudo contar a cuántos artículos alcanza."
                    : $"Hoy alcanza a {ids.Count} artículo(s)."
                      + (conUnidad > 0 ? $" {conUnidad} no tienen unidad de venta capturada y cuentan como PIEZA." : "");
            }
            lblResumen.Text = texto + "   Artículo en dos grupos (Configuración → Punto de venta): " + traslape + "."
                              + (_hayCambios ? "   Cambios SIN GUARDAR." : "");
        }

        private void btnNuevo_Click(object sender, EventArgs e)
        {
            // Default button is No, so pressing Enter keeps the edits.
            if (_hayCambios && XtraMessageBox.Show(this, "Hay cambios sin guardar. ¿Descartarlos?", "Grupos de volumen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            Mostrar(null);
            txtNombre.Focus();
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            Guardar();
        }

        private bool Guardar()
        {
            // Requires a trimmed name and at least one member; returns true only when the repo
            // saved, which OnFormClosing relies on to decide whether to close.
            var g = new GrupoVolumen
            {
                Id = _idActual,
                Nombre = txtNombre.Text.Trim(),
                Orden = (int)spnOrden.Value,
                Activo = chkActivo.Checked,
                Miembros = MiembrosEnPantalla()
            };
            if (g.Nombre.Length == 0) { Aviso("Escriba el nombre del grupo."); txtNombre.Focus(); return false; }
            if (g.Miembros.Count == 0) { Aviso("Agregue al menos una familia, subfamilia, categoría, tipo o artículo que sume en el grupo."); return false; }
            try
            {
                // The repo returns the group's id, new for a new group; _hayCambios is cleared
                // before Refrescar so refocusing the row does not prompt.
                int id = GruposVolumenRepo.Guardar(g);
                _hayCambios = false;
                Refrescar(id);
                XtraMessageBox.Show(this,
                    "Grupo «" + g.Nombre + "» guardado. En el punto de venta, sus artículos suman su cantidad para el escalón de precio desde la siguiente captura.",
                    "Grupos de volumen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, ex.Message, "No se guardó", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        private void btnEliminar_Click(object sender, EventArgs e)
        {
            // A new group that was never saved has nothing to delete.
            if (_idActual <= 0) return;
            string nombre = txtNombre.Text.Trim();
            if (XtraMessageBox.Show(this,
                    "¿Eliminar el grupo «" + nombre + "»? Sus artículos vuelven a buscar su escalón solo con lo suyo. (Para dejar de usarlo sin borrarlo, quítele «Activo».)",
                    "Eliminar grupo", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            try
            {
                GruposVolumenRepo.Eliminar(_idActual, nombre);
                _hayCambios = false;
                // After a delete the first remaining group is shown, or an empty detail if none
                // remain.
                Refrescar(0);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, ex.Message, "No se eliminó", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_hayCambios)
            {
                var r = XtraMessageBox.Show(this, "Hay cambios sin guardar en el grupo. ¿Guardarlos?",
                    "Grupos de volumen", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Cancel, or Yes with a failed save, keeps the form open; No closes it and drops
                // the edits.
                if (r == DialogResult.Cancel || (r == DialogResult.Yes && !Guardar()))
                { e.Cancel = true; return; }
            }
            base.OnFormClosing(e);
        }

        private void Aviso(string texto)
        {
            XtraMessageBox.Show(this, texto, "Grupos de volumen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
