using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraReports.UI;
using IxriZo.Compras;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Proveedores;
using Microsoft.Data.SqlClient;
using IxriZo.Security;
using IxriZo.Core.Articulos;
using IxriZo.Consultas;
using DevExpress.XtraTab;
using IxriZo.Farmacia;

namespace IxriZo.Articulos
{
    public partial class AltaRapidaArticuloFrm : XtraForm
    {
        // ---------- Catálogos extendidos ----------

        private void PonerSeleccionCatExt(IReadOnlyDictionary<int, int> seleccion)
        {
            if (_tabCatalogosExt == null) return;              // no hay página que llenar
            bool prevAcomodando = _catExtAcomodando;
            // The previous flag is saved and restored instead of set to false, so a nested call
            // during an outer arrangement does not re-enable the change handler too early.
            _catExtAcomodando = true;                          // nada de esto debe parecer a "el dueño cambió algo"
            try
            {
                bool soloConsulta = _modo == ModoCapturaConsulta.Consultar || _catExtSinCargar;
                var programada = new Dictionary<int, int>();   // la selección con los hijos ya acomodados

                foreach (var c in _catalogosExt)
                {
                    if (!_editoresCatExt.TryGetValue(c.Id, out var lkp)) continue;

                    // Only a parent already placed in the programmed selection counts; catalogues
                    // are walked in list order, so a parent listed after its child is never found
                    // programmed and the child stays disabled.
                    var padre = c.IdPadre is int idPadre ? _catalogosExt.FirstOrDefault(x => x.Id == idPadre) : null;
                    int? idPadrePrograma = padre != null && programada.TryGetValue(padre.Id, out var ppx) ? ppx : (int?)null;
                    int? deseado = seleccion != null && seleccion.TryGetValue(c.Id, out var dx) ? dx : (int?)null;
                    // A child keeps its requested value only when its parent ended up with a
                    // single value in this pass; otherwise the stale child value is dropped rather
                    // than shown under the wrong parent.
                    if (padre != null && idPadrePrograma == null) deseado = null;   // el padre no tiene un solo valor: este nivel no queda programado

                    lkp.Properties.DataSource = OpcionesCatExt(c, idPadrePrograma, deseado);
                    lkp.EditValue = deseado;
                    // Only values actually assigned enter the programmed map, which is what later
                    // children read as their parent's value.
                    if (deseado is int v) programada[c.Id] = v;

                    bool habil = padre == null || idPadrePrograma != null;   // sin el padre elegido no hay qué mostrar
                    lkp.Enabled = habil;
                    lkp.Properties.ReadOnly = soloConsulta;
                    // The placeholder names the parent to choose; when the editor is enabled the
                    // text is empty.
                    lkp.Properties.NullText = habil ? string.Empty : "Elija primero " + padre.Descripcion;
                    if (_botonesMasCatExt.TryGetValue(c.Id, out var mas))
                        mas.Enabled = habil && !soloConsulta;          // sólo donde se puede añadir al momento elegido
                }
            }
            finally
            {
                _catExtAcomodando = prevAcomodando;
            }
        }
        /// <summary>
        /// Builds the option table for one catalogue, filtered by the parent value; the chosen
        /// value is appended at the end even when the filter excludes it.
        /// </summary>
        private DataTable OpcionesCatExt(CatalogoExt catalogo, int? idValorPadre, int? idValorElegido)
        {
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Clave", typeof(string));
            dt.Columns.Add("Descripcion", typeof(string));
            dt.Columns.Add("Texto", typeof(string));           // lo que ven en la lista: "Clave · Descripción"
            dt.Columns.Add("TextoBuscable", typeof(string));   // clave y descripción: por aquí busca el mostrador

            var delCatalogo = _valoresExt.Where(v => v.IdCatalogo == catalogo.Id).ToList();
            var idsAgregados = new HashSet<int>();
            foreach (var v in CatalogosExtendidos.OpcionesDe(catalogo, delCatalogo, idValorPadre))
            {
                idsAgregados.Add(v.Id);
                dt.Rows.Add(v.Id, v.Clave, v.Descripcion, v.Clave + " · " + v.Descripcion,
                    Helpers.DesplegableColumnasBusqueda.TextoBuscable(v.Clave, v.Descripcion));
            }

            // Lo que ya está guardado no se va sólo porque lo hayan desactivado después:
            // se despliega igual, con la marca. Mientras nadie lo cambie, el artículo lo conserva tal cual.
            if (idValorElegido is int elegido && !idsAgregados.Contains(elegido))
            {
                var yaGuardado = delCatalogo.FirstOrDefault(x => x.Id == elegido);
                // A chosen id no longer present in the catalogue values adds no row.
                if (yaGuardado != null)
                {
                    string sufijo = yaGuardado.Activo ? " (no corresponde)" : " (inactivo)";
                    dt.Rows.Add(yaGuardado.Id, yaGuardado.Clave, yaGuardado.Descripcion + sufijo, yaGuardado.Clave + " · " + yaGuardado.Descripcion + sufijo,
                        Helpers.DesplegableColumnasBusqueda.TextoBuscable(yaGuardado.Clave, yaGuardado.Descripcion));
                }
            }
            return dt;
        }
        /// <summary>
        /// Reacts only to user edits; a change cascades through the rule in CatalogosExtendidos and
        /// then the whole page is laid out again.
        /// </summary>
        private void CatalogoExt_EditValueChanged(object sender, EventArgs e)
        {
            if (_catExtAcomodando) return;                    // lo pone el programa, no el mostrador
            if (sender is not SearchLookUpEdit lkp || lkp.Tag is not int idCatalogo) return;
            // ToDictionary throws if two values share an Id, so the value list must hold unique
            // ids.
            var porId = _valoresExt.ToDictionary(v => v.Id);

            // Se cascada sólo lo que cuelga de esto y se borra lo que ya no corresponde;
            // los hermanos de este nivel se quedan intactos. La regla vive en CatalogosExtendidos.
            PonerSeleccionCatExt(CatalogosExtendidos.AlCambiar(SeleccionCatExt(), idCatalogo, _catalogosExt, porId));
            if (!_catExtSinCargar) MostrarAvisoCatExt(string.Empty);
        }
        private void BtnMasCatalogoExt_Click(object sender, EventArgs e)
        {
            if (sender is SimpleButton boton && boton.Tag is int idCatalogo) AgregarValorCatalogoExtendido(idCatalogo);
        }
        /// <summary>
        /// Opens the value editor for one catalogue and, if something was saved, selects it;
        /// nothing happens in consult mode, before the page is loaded, without permission, or when
        /// the parent level has no value yet.
        /// </summary>
        private void AgregarValorCatalogoExtendido(int idCatalogo)
        {
            var catalogo = _catalogosExt.FirstOrDefault(c => c.Id == idCatalogo);
            if (catalogo == null || _modo == ModoCapturaConsulta.Consultar || _catExtSinCargar) return;
            if (!RoleGuard.HasPermission(AccordionShellForm.PermisoDeGrupoVistas("Catálogos"))) return;

            var seleccion = SeleccionCatExt();

            // El padre es sólo lo que ya está elegido arriba.
            int? idValorPadre = null;
            if (catalogo.IdPadre is int padre)
            {
                if (!seleccion.TryGetValue(padre, out var valorPadre)) return;
                idValorPadre = valorPadre;
            }

            int? nuevo;
            using (var frm = new FrmCatalogoExtendidoValores())
            {
                frm.Preparar(idCatalogo, idValorPadre, true);
                FrmCatalogosExtendidos.MostrarValores.Invoke(this, frm);
                // Read before disposing the form, since the id stays valid even if the user closed
                // the editor without confirming.
                nuevo = frm.IdValorEntregado;              // lo que alcanzó a guardar, aunque después se saliera
            }

            // Lo que no alcanzó a guardarse no se selecciona.
            CatalogosExtendidosRepo.Invalidar();
            _valoresExt = CatalogosExtendidosRepo.TodosLosValores();
            // A null or non-positive id means nothing was saved, and the selection is left as it
            // was.
            if (nuevo is int id && id > 0) seleccion[idCatalogo] = id;

            var porId = _valoresExt.ToDictionary(v => v.Id);
            PonerSeleccionCatExt(CatalogosExtendidos.AlCambiar(seleccion, idCatalogo, _catalogosExt, porId));
        }
        /// <summary>
        /// Returns true with a null result when there is nothing to check; on a rejection it moves
        /// to the page and focuses the offending editor if it is enabled, then returns false.
        /// </summary>
        private bool ValidarCatalogosExtendidos(out (IReadOnlyDictionary<int, int> Seleccion, IReadOnlyCollection<int> MarcasAAplicar)? guardar)
        {
            guardar = null;
            if (_tabCatalogosExt == null || _catExtSinCargar || _catalogosExt.Count == 0) return true;

            var seleccion = SeleccionCatExt();
            // An article not yet saved is checked with id 0.
            var dictamen = CatalogosExtendidosRepo.RevisarParaGuardar(_idArticuloEdicionActivo ?? 0, seleccion,
                _catalogosExt.Select(c => c.Id).ToList(), out var marcasAAplicar);
            if (!dictamen.Valido)
            {
                // Regresa a la página que lo resuelve, en el campo de que se trata.
                tabControl.SelectedTabPage = _tabCatalogosExt;
                if (_editoresCatExt.TryGetValue(dictamen.IdCatalogo, out var editor) && editor.Enabled) editor.Focus();
                MostrarRechazoDeCatalogosExtendidos(dictamen.Motivo);
                return false;
            }

            guardar = (seleccion, marcasAAplicar);
            return true;
        }
        private void MostrarRechazoDeCatalogosExtendidos(string motivo)
        {
            if (_tabCatalogosExt != null) tabControl.SelectedTabPage = _tabCatalogosExt;     // que se vea lo que se rechaza
            XtraMessageBox.Show(this, motivo, TituloCatalogosExt, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// A null result from validation means nothing to write, so no statement runs in the
        /// transaction.
        /// </summary>
        private void GuardarCatalogosExtendidos(SqlTransaction trx, int idArticulo, (IReadOnlyDictionary<int, int> Seleccion, IReadOnlyCollection<int> MarcasAAplicar)? guardar)
        {
            if (guardar is not var (seleccion, marcasAAplicar)) return;
            CatalogosExtendidosRepo.GuardarDeArticulo(trx, idArticulo, seleccion, marcasAAplicar);
        }

        private void CargarArbolControl()
        {
            // Events are wired before any early return, so the lookups react even when the table
            // is missing or loading fails.
            CablearEventosControl();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("CargarArbolControl");
                // En una base vieja la tabla puede no existir: no se consulta una tabla que el motor no reconoce.
                using (var cmdExiste = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.ClasificacionControlados','U') IS NULL THEN 0 ELSE 1 END", cnn))
                    if (Convert.ToInt32(cmdExiste.ExecuteScalar() ?? 0) == 0) return;
                _conGruposControl = IxriZo.Farmacia.GruposControlRepo.GruposDisponibles(cnn);
                _arbolControl = _conGruposControl
                    ? IxriZo.Farmacia.GruposControlRepo.CargarArbol(cnn)
                    : SinGrupos(cnn);
            }
            catch (Exception ex) { AppLogger.Debug("[AltaRapida] CargarArbolControl: " + ex.Message); }

            // Aparece sólo cuando hay grupos de control.
            lblGrupoControl.Visible = lkpGrupoControl.Visible = _conGruposControl;
            RefiltrarGruposControl();
        }

        // Los subgrupos del catálogo viejo no pertenecen a ningún grupo: se dan tal cual.
        private static IxriZo.Farmacia.GruposControlRepo.Arbol SinGrupos(SqlConnection cnn)
        {
            var lista = new List<IxriZo.Farmacia.GruposControlRepo.Subgrupo>();
            using (var cmd = new SqlCommand(
                "SELECT IdClasificacion, ISNULL(Clave,''), Nombre, CAST(ISNULL(Activo,1) AS BIT) FROM dbo.ClasificacionControlados ORDER BY Nombre", cnn))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                    lista.Add(new IxriZo.Farmacia.GruposControlRepo.Subgrupo(rd.GetInt32(0), rd.GetString(1), rd.GetString(2), null, rd.GetBoolean(3), "", 0));
            return new IxriZo.Farmacia.GruposControlRepo.Arbol(Array.Empty<IxriZo.Farmacia.GruposControlRepo.Grupo>(), lista);
        }

        private void CablearEventosControl()
        {
            // Guards against adding the handlers twice when loading runs more than once.
            if (_eventosControlCableados) return;
            _eventosControlCableados = true;
            lkpGrupoControl.EditValueChanged += LkpGrupoControl_EditValueChanged;
            lkpClasificacion.EditValueChanged += LkpClasificacion_EditValueChanged;
        }

        private int? SubgrupoElegido =>
            lkpClasificacion.EditValue is int v && v > 0 ? v : (int?)null;

        // Un subgrupo sin grupo pertenece al renglón "sin grupo" (0).
        private int? GrupoDelSubgrupo(int idClasificacion)
        {
            var subgrupo = _arbolControl?.Subgrupos.FirstOrDefault(x => x.IdClasificacion == idClasificacion);
            // Null means the subgroup is not in the tree; 0 means it exists but has no group.
            return subgrupo == null ? (int?)null : subgrupo.IdGrupo ?? IdSinGrupo;
        }

        // Dos listas que se gobiernan una a la otra.
        private void RefiltrarGruposControl()
        {
            if (_arbolControl == null) return;
            bool soloRecetados = chkRequiereReceta.Checked;
            int? elegidoSubgrupo = SubgrupoElegido;
            int? elegidoGrupo = elegidoSubgrupo is int idc ? GrupoDelSubgrupo(idc) : null;

            var vistos = new DataTable();
            vistos.Columns.Add("IdGrupo", typeof(int));
            vistos.Columns.Add("Nombre", typeof(string));

            // Lo que no se ofrece sólo reaparece si es lo ya elegido.
            foreach (var g in _arbolControl.Grupos)
            {
                bool regimen = IxriZo.Core.Farmacia.GruposControlSanitario.SeOfrece(true, g.CodigoRegimen, g.Activo, soloRecetados);
                if (!regimen && g.IdGrupo != elegidoGrupo) continue;
                vistos.Rows.Add(g.IdGrupo, g.Nombre);
            }

            // El renglón sin grupo sólo aparece si hay subgrupos sueltos y se piden recetados
            // o ya es el grupo elegido.
            bool hayHuerfanos = _arbolControl.Subgrupos
                .Any(s => s.IdGrupo == null && (s.Activo || s.IdClasificacion == elegidoSubgrupo));
            if (hayHuerfanos && (soloRecetados || elegidoGrupo == IdSinGrupo))
                vistos.Rows.Add(IdSinGrupo, "(Sin grupo — controlado de ley)");

            _filtrandoControl = true;
            try
            {
                var previo = lkpGrupoControl.EditValue;
                lkpGrupoControl.Properties.DataSource = vistos;
                lkpGrupoControl.Properties.DisplayMember = "Nombre";
                lkpGrupoControl.Properties.ValueMember = "IdGrupo";
                lkpGrupoControl.Properties.Columns.Clear();
                lkpGrupoControl.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Grupo"));
                lkpGrupoControl.Properties.ShowHeader = false;
                // The chosen subgroup's group wins over the group previously shown; the value is
                // kept only if it is among the rows just built, otherwise it is cleared.
                var elegido = elegidoGrupo ?? (previo is int pv ? pv : (int?)null);
                // With no groups everything hangs under row 0, so that row is forced as the
                // selection.
                if (!_conGruposControl) elegido = IdSinGrupo;   // sin grupos todo queda en el renglón sin grupo
                bool casa = elegido != null && vistos.AsEnumerable().Any(r => r.Field<int>("IdGrupo") == elegido.Value);
                lkpGrupoControl.EditValue = casa ? elegido : null;
            }
            finally { _filtrandoControl = false; }
            RefiltrarSubgruposControl();
        }

        private void RefiltrarSubgruposControl()
        {
            if (_arbolControl == null) return;
            int? grupo = lkpGrupoControl.EditValue is int gv ? gv : (int?)null;
            int? actual = SubgrupoElegido;

            var vistos = new DataTable();
            vistos.Columns.Add("IdClasificacion", typeof(int));
            vistos.Columns.Add("Nombre", typeof(string));
            foreach (var s in _arbolControl.Subgrupos)
            {
                // Without groups every subgroup passes the group filter; with groups, no group
                // chosen shows no subgroups.
                bool casaGrupo = _conGruposControl ? (grupo != null && (s.IdGrupo ?? IdSinGrupo) == grupo.Value) : true;
                if (!casaGrupo) continue;
                // An inactive subgroup stays listed only while it is the current selection, so an
                // existing article does not lose it.
                if (!s.Activo && s.IdClasificacion != actual) continue;
                vistos.Rows.Add(s.IdClasificacion, s.Nombre);
            }

            _filtrandoControl = true;
            try
            {
                lkpClasificacion.Properties.DataSource = vistos;
                lkpClasificacion.Properties.DisplayMember = "Nombre";
                lkpClasificacion.Properties.ValueMember = "IdClasificacion";
                lkpClasificacion.Properties.Columns.Clear();
                lkpClasificacion.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Subgrupo"));
                lkpClasificacion.Properties.ShowHeader = false;
                bool sigue = actual != null && vistos.AsEnumerable().Any(r => r.Field<int>("IdClasificacion") == actual.Value);
                // Clearing goes through the filtering flag, so it does not trigger the subgroup
                // handler again.
                if (!sigue) lkpClasificacion.EditValue = null;
            }
            finally { _filtrandoControl = false; }
        }

        private void LkpGrupoControl_EditValueChanged(object sender, EventArgs e)
        {
            if (_filtrandoControl) return;
            RefiltrarSubgruposControl();
        }

        private void LkpClasificacion_EditValueChanged(object sender, EventArgs e)
        {
            if (_filtrandoControl || _arbolControl == null) return;
            // Sin subgrupo elegido queda todo a la vista; con uno elegido se ajusta el grupo
            // para que ninguno de los dos quede apuntando a una contradicción.
            if (SubgrupoElegido is int id)
            {
                var g = GrupoDelSubgrupo(id);
                // Groups are refiltered only when the subgroup belongs to a group other than the
                // one shown, which avoids rebuilding on every choice.
                if (g != (lkpGrupoControl.EditValue as int?)) RefiltrarGruposControl();
            }
            else
            {
                _filtrandoControl = true;
                // Clearing the subgroup clears the group too, or returns it to row 0 when there
                // are no groups, so the full list is offered again.
                try { lkpGrupoControl.EditValue = _conGruposControl ? null : (object)IdSinGrupo; }
                finally { _filtrandoControl = false; }
                RefiltrarSubgruposControl();
            }
        }

        private bool EsProductoTerminadoEnFicha => chkEsCompuesto.Checked && chkEsProductoTerminado.Checked;

        /// <summary>
        /// The costing method is read once and then kept for the life of the form.
        /// </summary>
        private MetodoCosteo Metodo => _metodoCosteo ??= IxriZo.Inventario.CosteoService.MetodoActual();
    }
}
