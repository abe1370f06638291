/*
 * Edits which categorías print at one print point, either as a general rule for all cajas (null
 * caja) or for a single caja. Load reads the routing configuration, the caja catalog and the
 * categorías, and puts this point's existing rules into both _originales and _actuales. The combo
 * picks the scope, Pintar rebuilds the grid from _actuales for that scope, and checkbox edits
 * write back into _actuales before Recalcular previews each destination. _cargando stops the event
 * handlers from reacting to changes the code makes itself. Saving writes the difference between
 * the two sets in one transaction, after warning about categorías that would have no station.
 */
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Cajas;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    public sealed partial class FrmAsignarCategoriasAlPunto : XtraForm
    {
        /// <summary>
        /// idPunto selects whose rules are edited. A null name becomes empty after trimming, so
        /// ConfigurarUi falls back to "Punto {id}". ConfigurarUi needs both the controls and these
        /// fields, so it runs last.
        /// </summary>
        public FrmAsignarCategoriasAlPunto(int idPunto, string nombrePunto)
        {
            InitializeComponent();
            _idPunto = idPunto;
            _nombrePunto = (nombrePunto ?? string.Empty).Trim();
            ConfigurarUi();
        }

        private readonly int _idPunto;
        private readonly string _nombrePunto;

        /// <summary>
        /// Backing table for the grid. Its columns are added once in ConfigurarUi, and its rows are
        /// rebuilt on every Pintar.
        /// </summary>
        private readonly DataTable _dt = new DataTable();
        /// <summary>
        /// Replaced in Load. If loading fails it stays ConfigRuteo.Vacia.
        /// </summary>
        private ConfigRuteo _config = ConfigRuteo.Vacia;
        private IReadOnlyList<CajaDelCatalogo> _cajas = Array.Empty<CajaDelCatalogo>();
        /// <summary>
        /// Category id to display name, with "(inactiva)" appended for inactive categorías.
        /// </summary>
        private readonly Dictionary<int, string> _categorias = new Dictionary<int, string>();
        /// <summary>
        /// Keeps the order the categorías arrived in, which is the order the grid rows use.
        /// </summary>
        private readonly List<int> _ordenCategorias = new List<int>();
        /// <summary>
        /// (category, caja) pairs as loaded for this point, where a null caja means the general
        /// rule. Nothing changes this set after Load, so it is the baseline for the change count
        /// and for saving.
        /// </summary>
        private readonly HashSet<(int Cat, int? Caja)> _originales = new HashSet<(int Cat, int? Caja)>();
        /// <summary>
        /// The edited state. Pintar reads it and checkbox edits write to it. It holds the pairs for
        /// every scope, not only the one shown.
        /// </summary>
        private readonly HashSet<(int Cat, int? Caja)> _actuales = new HashSet<(int Cat, int? Caja)>();
        /// <summary>
        /// True while the code repopulates the grid or combo, so CellValueChanged and
        /// SelectedIndexChanged ignore the events this raises.
        /// </summary>
        private bool _cargando;

        /// <summary>
        /// null = «Todas las cajas» (regla general); un id = solo esa caja. Es la pestaña
        /// seleccionada, que es de donde se lee y adonde se escribe el estado.
        /// </summary>
        private int? CajaDelAmbito => (cmbAmbito.SelectedItem as Ambito)?.IdCaja;

        #region montaje

        private void ConfigurarUi()
        {
            // For example, idPunto 7 with name "  " is trimmed to empty and shown as "Punto 7".
            var nombre = _nombrePunto.Length > 0 ? _nombrePunto : $"Punto {_idPunto}";
            lblTitulo.Text = nombre;
            Text = "Qué se imprime en «" + nombre + "»";

            // Pintar adds rows by position, so this column order (id, check, name, destination)
            // must match Rows.Add there.
            _dt.Columns.Add("IdCategoria", typeof(int));
            _dt.Columns.Add("Aqui", typeof(bool));
            _dt.Columns.Add("Categoria", typeof(string));
            _dt.Columns.Add("SaleEn", typeof(string));
            gridCategorias.DataSource = _dt;

            // Creates one grid column per table column. The lookups below adjust each column only
            // if it exists.
            viewCategorias.PopulateColumns();
            if (viewCategorias.Columns["IdCategoria"] is { } idCol) idCol.Visible = false;

            if (viewCategorias.Columns["Aqui"] is { } aqui)
            {
                aqui.Caption = "Aquí";
                aqui.Width = 56;
                aqui.OptionsColumn.FixedWidth = true;
                // EditValueChanged salta al pulsarla, así que el texto de la derecha
                // ("sale en") se recalcula al momento y en vivo — no hay que guardar
                // para ver el efecto.
                var casilla = new RepositoryItemCheckEdit();
                // PostEditor commits the checkbox value to the row at once, which raises
                // CellValueChanged without leaving the cell.
                casilla.EditValueChanged += (_, _) => viewCategorias.PostEditor();
                gridCategorias.RepositoryItems.Add(casilla);
                aqui.ColumnEdit = casilla;
            }

            if (viewCategorias.Columns["Categoria"] is { } cat)
            {
                cat.Caption = "Categoría";
                // Only the "Aqui" column stays editable.
                cat.OptionsColumn.AllowEdit = false;
                cat.Width = 200;
            }

            if (viewCategorias.Columns["SaleEn"] is { } sale)
            {
                sale.Caption = "Se imprime en";
                sale.OptionsColumn.AllowEdit = false;
                sale.Width = 300;
            }

            Diseno.Rotulo(lblTitulo, Diseno.Tipo.Titulo2);
            Diseno.Rotulo(lblAmbito, Diseno.Tipo.CuerpoFuerte);
            Diseno.Rotulo(lblExplica, Diseno.Tipo.Cuerpo, Diseno.Paleta.TextoSecundario);
            Diseno.Rotulo(lblResumen, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
            Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);

            // The database work runs on Load, once the form is shown, not in the constructor.
            Load += FrmAsignarCategoriasAlPunto_Load;
        }

        private void FrmAsignarCategoriasAlPunto_Load(object? sender, EventArgs e)
        {
            try
            {
                // One connection serves the configuration, the caja catalog and the categorías.
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    _config = RuteoImpresionRepo.Cargar(cnn);
                    // The caja catalog is read only when the configuration has the caja column.
                    // Otherwise only the general scope will exist.
                    _cajas = _config.HayColumnaCaja
                        ? CatalogoCajas.Listar(cnn, null, false, out _)
                        : Array.Empty<CajaDelCatalogo>();
                    CargarCategorias(cnn);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this,
                    "No se pudo leer la configuración de impresión:\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Saving is disabled and LlenarAmbitos is skipped, so the combo and grid stay
                // empty.
                btnGuardar.Enabled = false;
                return;
            }

            // Only this point's rules seed both sets. They start equal, so no changes are counted.
            foreach (var r in _config.Reglas)
            {
                if (r.IdPuntoImpresion != _idPunto) continue;
                _originales.Add((r.IdCategoria, r.IdCaja));
                _actuales.Add((r.IdCategoria, r.IdCaja));
            }

            LlenarAmbitos();
        }

        /// <summary>Las categorías en el orden en que llegan; las inactivas se rotulan como tales.</summary>
        private void CargarCategorias(SqlConnection cnn)
        {
            foreach (var c in RuteoImpresionRepo.Categorias(cnn, null, _idPunto))
            {
                // A repeated id keeps its first position, but the later name overwrites the
                // earlier one.
                if (!_categorias.ContainsKey(c.IdCategoria)) _ordenCategorias.Add(c.IdCategoria);
                _categorias[c.IdCategoria] = c.Activa ? c.Nombre : c.Nombre + " (inactiva)";
            }
        }

        /// <summary>
        /// Una vez por mostrar: llena las pestañas de caja y marca la de «todas».
        /// A partir de aquí solo se cambia _actuales y se repinta.
        /// </summary>
        private void LlenarAmbitos()
        {
            // Stops the SelectedIndex assignment below from calling Pintar. Pintar runs once,
            // after the flag is cleared.
            _cargando = true;
            try
            {
                cmbAmbito.Properties.Items.Clear();
                // The general scope is always item 0.
                cmbAmbito.Properties.Items.Add(new Ambito { IdCaja = null });

                // Las cajas con reglas pero retiradas del catálogo también aparecen, si no
                // su marca no se ve y no tiene dónde corregirse.
                var marcadas = new HashSet<int>(_actuales.Where(x => x.Caja != null).Select(x => x.Caja!.Value));
                foreach (var c in _cajas)
                {
                    // Inactive cajas are skipped unless some pair in _actuales already uses them.
                    if (!c.Activa && !marcadas.Contains(c.IdCaja)) continue;
                    cmbAmbito.Properties.Items.Add(new Ambito { IdCaja = c.IdCaja, Nombre = c.ToString() });
                }

                // Adds ids that have pairs but are missing from the catalog, sorted. For example,
                // with pairs for cajas {3, 9} and only 3 in the catalog, "Caja 9 (no está en el
                // catálogo)" is added.
                foreach (var id in marcadas.Where(id => _cajas.All(c => c.IdCaja != id)).OrderBy(id => id))
                    cmbAmbito.Properties.Items.Add(new Ambito { IdCaja = id, Nombre = $"Caja {id} (no está en el catálogo)" });

                // The selector is hidden when there is no caja column or when only the general
                // item exists.
                var mostrar = _config.HayColumnaCaja && cmbAmbito.Properties.Items.Count > 1;
                tlpAmbito.Visible = mostrar;

                // Counts are set before selecting, so the first item's text already includes them.
                ContarPropias();
                cmbAmbito.SelectedIndex = 0;
            }
            finally { _cargando = false; }

            Pintar();
        }

        /// <summary>Cuántas categorías de cada caja tiene este punto (lo que hay en sus pestañas).</summary>
        private void ContarPropias()
        {
            // Counts pairs whose caja matches the item. The general item counts the pairs with a
            // null caja.
            foreach (var item in cmbAmbito.Properties.Items)
                if (item is Ambito a) a.Propias = _actuales.Count(x => x.Caja == a.IdCaja);

            // Restores the previous flag, so a call from inside LlenarAmbitos does not clear
            // _cargando early.
            var viejo = _cargando;
            _cargando = true;
            try
            {
                // El combo muestra el texto de ToString, que ahora cambia: hay que
                // «salir» y volver a entrar para repintar la pestaña.
                var sel = cmbAmbito.SelectedItem;
                // Both assignments raise SelectedIndexChanged, which returns early because
                // _cargando is true.
                cmbAmbito.SelectedItem = null;
                cmbAmbito.SelectedItem = sel;
            }
            finally { _cargando = viejo; }
        }

        #endregion

        #region pintado

        private void cmbAmbito_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_cargando) return;
            Pintar();
        }

        private void Pintar()
        {
            // The scope is read once, before the rows are rebuilt.
            var caja = CajaDelAmbito;

            _cargando = true;
            try
            {
                _dt.BeginLoadData();
                _dt.Rows.Clear();
                foreach (var c in _ordenCategorias)
                    _dt.Rows.Add(c, _actuales.Contains((c, caja)), _categorias[c], string.Empty);
                _dt.EndLoadData();
            }
            finally { _cargando = false; }

            if (viewCategorias.Columns["SaleEn"] is { } sale)
                sale.Caption = caja == null ? "Se imprime en (cajas sin reglas propias)" : "Desde esta caja se imprime en";

            // Lo fijo se dice arriba con lo que cambia: si la marca está en una
            // pestaña de caja, sobre ESA caja.
            lblExplica.Text = caja == null
                ? "Lo marcado se imprime en este punto desde CUALQUIER caja, salvo desde las que tengan reglas propias para esa categoría. Para que una caja imprima en otro lado, elíjala en «Aplica a»."
                : "Lo que se marque aquí manda sobre la regla general DESDE ESTA CAJA: esa categoría deja de imprimirse en los puntos de «todas las cajas» y sale solo en los que la tengan marcada para esta caja. La columna de la derecha dice a dónde va a salir cada una.";

            Recalcular();
        }

        private void viewCategorias_CellValueChanged(object? sender, CellValueChangedEventArgs e)
        {
            // Reacts only to user edits of the "Aqui" column.
            if (_cargando || e.Column?.FieldName != "Aqui") return;
            if (viewCategorias.GetDataRow(e.RowHandle) is not { } row) return;

            var cat = Convert.ToInt32(row["IdCategoria"]);
            var clave = (cat, CajaDelAmbito);
            // Any value other than boolean true, including DBNull, removes the pair.
            if (row["Aqui"] is true) _actuales.Add(clave); else _actuales.Remove(clave);
            // Counts are refreshed before the preview, so the combo text and the summary agree.
            ContarPropias();
            Recalcular();
        }

        private List<ReglaRuteo> ReglasResultantes()
        {
            var lista = new List<ReglaRuteo>();
            // Keeps every other point's rules and replaces this point's rules with _actuales, each
            // created with the last argument true.
            foreach (var r in _config.Reglas) if (r.IdPuntoImpresion != _idPunto) lista.Add(r);
            foreach (var (cat, caja) in _actuales) lista.Add(new ReglaRuteo(_idPunto, cat, caja, true));
            return lista;
        }

        /// <summary>
        /// «A dónde va cada categoría» se calcula sobre los puntos ACTIVOS, más el
        /// de esta lista aunque esté desactivado: lo que se esté marcando para él
        /// tiene que verse en el texto.
        /// </summary>
        private HashSet<int> PuntosParaVistaPrevia()
        {
            var vivos = new HashSet<int>(_config.PuntosActivos);
            vivos.Add(_idPunto);
            return vivos;
        }

        private void Recalcular()
        {
            // The rules and live points are built once and shared by every row in this pass.
            var reglas = ReglasResultantes();
            var vivos = PuntosParaVistaPrevia();
            var caja = CajaDelAmbito;

            // Writing SaleEn changes cells, so the flag keeps CellValueChanged from handling it.
            _cargando = true;
            try
            {
                foreach (DataRow row in _dt.Rows)
                {
                    var cat = Convert.ToInt32(row["IdCategoria"]);
                    row["SaleEn"] = TextoDestino(cat, caja, reglas, vivos);
                }
            }
            finally { _cargando = false; }

            PintarResumen(reglas, vivos);
        }

        /// <summary>
        /// En una pestaña de caja basta con el destino desde esa caja. En la de
        /// «todas las cajas» se añade el desglose de las cajas con reglas propias
        /// para la categoría: «barra · Caja 1 → cocina».
        /// </summary>
        private string TextoDestino(int cat, int? caja, List<ReglaRuteo> reglas, HashSet<int> vivos)
        {
            var res = RuteoImpresion.Destinos(cat, null, caja, reglas, vivos);
            // An unresolved result is shown as "— ninguna estación —" rather than as an empty
            // list.
            var destino = res.Resuelto ? string.Join(", ", res.Puntos.Select(NombrePunto)) : "— ninguna estación —";

            if (caja != null) return destino;

            var porCaja = new List<string>();
            // Each distinct caja that has a rule for this category at a live point gets its own
            // destination, sorted by id, giving for example "cocina   ·   Caja 1 → barra".
            foreach (var id in reglas.Where(r => r.IdCategoria == cat && r.IdCaja != null
                                                                     && vivos.Contains(r.IdPuntoImpresion))
                                      .Select(r => r.IdCaja!.Value).Distinct().OrderBy(x => x))
            {
                var r = RuteoImpresion.Destinos(cat, null, id, reglas, vivos);
                porCaja.Add(NombreCaja(id) + " → " + string.Join(", ", r.Puntos.Select(NombrePunto)));
            }

            return porCaja.Count == 0 ? destino : destino + "   ·   " + string.Join("; ", porCaja);
        }

        private void PintarResumen(List<ReglaRuteo> reglas, HashSet<int> vivos)
        {
            // Splits _actuales into general pairs and caja-specific pairs.
            int enTodas = _actuales.Count(x => x.Caja == null);
            int porCaja = _actuales.Count(x => x.Caja != null);

            var cuantos = new List<string>
            {
                enTodas == 1 ? "1 categoría para todas las cajas" : $"{enTodas} categorías para todas las cajas",
            };
            if (porCaja > 0)
                cuantos.Add(porCaja == 1 ? "1 regla propia de una caja" : $"{porCaja} reglas propias de alguna caja");
            // Shown only for a known point (one with a name entry) that is not in the active set.
            if (!_config.PuntosActivos.Contains(_idPunto) && _config.NombresPunto.ContainsKey(_idPunto))
                cuantos.Add("este punto está DESACTIVADO: mientras lo esté, lo marcado aquí no se imprime");
            // Counts the size of the symmetric difference. For example, originals {(5,null)} and
            // current {(5,1)} give 2 changes.
            int cambios = _actuales.Except(_originales).Count() + _originales.Except(_actuales).Count();
            if (cambios > 0) cuantos.Add(cambios == 1 ? "1 cambio sin guardar" : $"{cambios} cambios sin guardar");

            lblResumen.Text = string.Join(" · ", cuantos) + ".";
        }

        /// <summary>
        /// A missing or empty name falls back to "Punto {id}".
        /// </summary>
        private string NombrePunto(int id) => _config.NombresPunto.TryGetValue(id, out var n) && n.Length > 0
            ? n : $"Punto {id}";

        /// <summary>
        /// Cajas missing from the catalog are shown as "Caja {id}".
        /// </summary>
        private string NombreCaja(int id) => _cajas.FirstOrDefault(c => c.IdCaja == id)?.Nombre ?? $"Caja {id}";

        #endregion

        #region guardar

        private void btnGuardar_Click(object? sender, EventArgs e)
        {
            // Commits any pending checkbox edit, so _actuales is current before the diff.
            viewCategorias.CloseEditor();
            viewCategorias.UpdateCurrentRow();

            var paraAgregar = _actuales.Except(_originales).ToList();
            var paraQuitar = _originales.Except(_actuales).ToList();

            // With nothing changed, the form closes with OK and the database is not touched.
            if (paraAgregar.Count == 0 && paraQuitar.Count == 0)
            {
                DialogResult = DialogResult.OK;   // no hay nada que tocar
                return;
            }

            var sinEstacion = CategoriasQueSeQuedanSinEstacion();
            // The warning defaults to No and lists at most 15 names, followed by a count of the
            // rest.
            if (sinEstacion.Count > 0)
            {
                var r = XtraMessageBox.Show(this,
                    "Con este cambio, estas categorías se quedan SIN estación y nadie las va a preparar:\n\n" +
                    "  · " + string.Join("\n  · ", sinEstacion.Take(15))
                    + (sinEstacion.Count > 15 ? $"\n  · … y {sinEstacion.Count - 15} más" : "")
                    + "\n\n¿Guardar de todos modos?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                // Any answer other than Yes leaves the form open without saving.
                if (r != DialogResult.Yes) return;
            }

            try
            {
                // If GuardarCambios throws, Commit is never reached and disposing the uncommitted
                // transaction rolls it back.
                using (var cnn = SqlConnectionFactory.OpenNew())
                using (var tx = cnn.BeginTransaction())
                {
                    RuteoImpresionRepo.GuardarCambios(cnn, tx, _idPunto, paraAgregar, paraQuitar);
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se guardó nada:\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The cache is invalidated only after a successful commit.
            RuteoImpresionRepo.InvalidarCache();
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Categorías tocadas que se quedarían sin estación desde «todas las cajas» o
        /// desde alguna caja activa, comparando las reglas de antes con las resultantes.
        /// </summary>
        private List<string> CategoriasQueSeQuedanSinEstacion()
        {
            // The scopes checked are the general one plus each active caja.
            var estados = new List<int?> { null };
            estados.AddRange(_cajas.Where(c => c.Activa).Select(c => (int?)c.IdCaja));
            // Unlike the preview, this uses only truly active points, so this point is not added
            // when it is inactive.
            var vivos = _config.PuntosActivos;

            // The touched categorías are those in the symmetric difference, deduplicated and
            // ordered by name. The hits are grouped into one line per category, listing the scopes
            // it would be left without.
            return RuteoImpresion.QuedanSinEstacion(
                    new HashSet<int>(_actuales.Except(_originales).Concat(_originales.Except(_actuales))
                             .Select(x => x.Cat)).OrderBy(c => _categorias.TryGetValue(c, out var n) ? n : ""),
                    estados, _config.Reglas, ReglasResultantes(), vivos)
                .GroupBy(h => h.Item1)
                .Select(g => (_categorias.TryGetValue(g.Key, out var n) ? n : $"Categoría {g.Key}")
                             + " (desde " + string.Join(", ", g.Select(h => h.Item2 == null ? "todas las cajas" : NombreCaja(h.Item2.Value))) + ")")
                .ToList();
        }

        #endregion

        /// <summary>
        /// Pestaña de ámbito del combo: null = todas las cajas. El combo muestra el
        /// recuento de marcas propias; la pestaña no guarda nada, es solo etiqueta.
        /// </summary>
        private sealed class Ambito
        {
            /// <summary>
            /// A null value is the general-rule item.
            /// </summary>
            public int? IdCaja { get; init; }
            public string Nombre { get; init; } = string.Empty;
            /// <summary>
            /// Set by ContarPropias and read by ToString, the text the combo displays.
            /// </summary>
            public int Propias { get; set; }

            /// <summary>
            /// For example, caja "Caja 1" with Propias 2 shows "Caja 1 — 2 propia(s) aquí". With 0
            /// it shows just the name.
            /// </summary>
            public override string ToString()
                => IdCaja == null
                    ? "Todas las cajas (regla general)" + (Propias > 0 ? $" — {Propias} categoría(s) aquí" : "")
                    : Nombre + (Propias > 0 ? $" — {Propias} propia(s) aquí" : "");
        }
    }
}
