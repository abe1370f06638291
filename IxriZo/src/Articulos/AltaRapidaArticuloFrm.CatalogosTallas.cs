/*
 * Handles part of the quick create and edit form for articles: it fills the catalog lookups,
 * filters subfamilies by the chosen family, reloads prices when the price list changes, and loads
 * warehouses and stock for the selected warehouse. It also builds an optional "Tallas" tab, but
 * only when the Articulos table has a ManejaTallas column. The methods share form state.
 * _idArticuloEdicionActivo tells an edit from a new article, _tallasDisponibles gates every size
 * method, and _cargandoTallas and _cargandoArticulo stop change events from reloading while data
 * is being loaded. InicializarTabTallas must run before CargarTallasDelArticulo and GuardarTallas.
 * CargarTallasDelArticulo records the loaded ManejaTallas value in _manejaTallasAlCargar, and
 * GuardarTallas compares against it inside the caller's SQL transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Inventario;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Alta / edición rápida de artículo.
    /// </summary>
    public partial class AltaRapidaArticuloFrm    {


        #region Catálogos

        /// <summary>
        /// Each catalog is passed several alternative queries over differently named views or
        /// tables. The family, subfamily and category results are kept in fields because the family
        /// cascade later filters _dtSubFamilias again. The units table stays local and feeds three
        /// lookups.
        /// </summary>
        private void CargarCatalogos()
        {
            _dtFamilias = ConsultarConFallback(
                "SELECT * FROM vw_familias ORDER BY 1",
                "SELECT * FROM vw_familia ORDER BY 1",
                "SELECT * FROM Familias ORDER BY 1");

            _dtSubFamilias = ConsultarConFallback(
                "SELECT * FROM vw_subfamilias ORDER BY 1",
                "SELECT * FROM vw_subfamilia ORDER BY 1",
                "SELECT * FROM Subfamilias ORDER BY 1");

            _dtCategorias = ConsultarConFallback(
                "SELECT * FROM vw_categorias ORDER BY 1",
                "SELECT * FROM vw_categoria ORDER BY 1",
                "SELECT * FROM Categorias ORDER BY 1");

            var dtUnidades = ConsultarConFallback(
                "SELECT * FROM vw_unidades ORDER BY 1",
                "SELECT * FROM Unidades ORDER BY 1");

            // The two arrays give candidate column names for the key and the display text, so the
            // same call fits whichever column names the query returned.
            ConfigurarLookup(lkpFamilia,   _dtFamilias,    new[] { "IdFamilia",    "id_familia",    "id" }, new[] { "Nombre", "nombre", "Descripcion", "descripcion" });
            ConfigurarLookup(lkpSubFamilia,_dtSubFamilias, new[] { "IdSubfamilia", "id_subfamilia", "id" }, new[] { "Nombre", "nombre", "Descripcion", "descripcion" });
            ConfigurarLookup(lkpCategoria, _dtCategorias,  new[] { "IdCategoria",  "id_categoria",  "id" }, new[] { "Nombre", "nombre", "Descripcion", "descripcion" });
            ConfigurarLookup(lkpUnidadEntrada, dtUnidades, new[] { "IdUnidad", "id_unidad", "id" }, new[] { "Nombre", "nombre", "Clave", "clave" });
            ConfigurarLookup(lkpUnidadSalida,  dtUnidades, new[] { "IdUnidad", "id_unidad", "id" }, new[] { "Nombre", "nombre", "Clave", "clave" });
            // Only the entry and exit units get a default value. The auxiliary unit lookup is
            // configured afterwards and starts empty.
            EstablecerUnidadDefault(lkpUnidadEntrada);
            EstablecerUnidadDefault(lkpUnidadSalida);
            ConfigurarLookup(lkpUnidadAuxiliar, dtUnidades, new[] { "IdUnidad", "id_unidad", "id" }, new[] { "Nombre", "nombre", "Clave", "clave" });
            CargarClavesSatDeUnidades();
            // A change to either the exit unit or the SAT unit refreshes the same SAT hint.
            lkpUnidadSalida.EditValueChanged    += (_, __) => ActualizarPistaUnidadSat();
            lkpUnidadSAT.EditValueChanged       += (_, __) => ActualizarPistaUnidadSat();

            // The tax object combo and the tax scheme selector are set up before the tax scheme
            // catalog is loaded into them.
            ConfigurarObjetoImpuestoCombo();
            InicializarSelectorEsquemaImpuesto();
            CargarCatalogoEsquemasImpuesto();
        }

        #endregion

        #region Cascada Familia → SubFamilia

        /// <summary>
        /// Rebinds the subfamily lookup to the rows that belong to the chosen family, then drops a
        /// subfamily selection that is no longer in the list.
        /// </summary>
        private void lkpFamilia_EditValueChanged(object sender, EventArgs e)
        {
            // If the subfamily catalog came back empty, there is nothing to filter and the lookup
            // is left alone.
            if (_dtSubFamilias.Rows.Count == 0) return;

            var familiaId = lkpFamilia.EditValue;
            // With no family chosen, the full subfamily list is bound again instead of a filtered
            // one.
            if (familiaId == null || familiaId == DBNull.Value)
            {
                ConfigurarLookup(lkpSubFamilia, _dtSubFamilias,
                    new[] { "IdSubfamilia", "id_subfamilia", "id" },
                    new[] { "Nombre", "nombre", "Descripcion", "descripcion" });
                return;
            }

            // If no foreign key column to the family is found among the candidates, the lookup
            // keeps its current rows.
            var colFk = EncontrarColumna(_dtSubFamilias, new[] { "IdFamilia", "id_familia", "familia_id" });
            if (string.IsNullOrWhiteSpace(colFk)) return;

            // Single quotes are doubled because the value goes inside a quoted literal in a
            // DataTable.Select expression.
            var val = familiaId.ToString()?.Replace("'", "''") ?? "0";
            // Converting the column to a string makes the comparison work whatever the column's
            // type. For example, family 7 gives CONVERT([IdFamilia], 'System.String') = '7'.
            var rows = _dtSubFamilias.Select($"CONVERT([{colFk}], 'System.String') = '{val}'");
            // Clone copies only the schema. ImportRow then copies each matching row into the new
            // table, so the shared catalog table is never changed.
            var dtFiltered = _dtSubFamilias.Clone();
            foreach (var row in rows) dtFiltered.ImportRow(row);

            ConfigurarLookup(lkpSubFamilia, dtFiltered,
                new[] { "IdSubfamilia", "id_subfamilia", "id" },
                new[] { "Nombre", "nombre", "Descripcion", "descripcion" });

            // After rebinding, a selected subfamily that is not among the filtered ids is cleared.
            // Ids are compared as ordinal invariant strings, so subfamily 12 survives family 3
            // only if 12 appears in that family's rows.
            var readSubVal = lkpSubFamilia.EditValue;
            var colSubfamiliaId = EncontrarColumna(dtFiltered, new[] { "IdSubfamilia", "id_subfamilia", "id" });
            if (readSubVal != null && readSubVal != DBNull.Value && !string.IsNullOrWhiteSpace(colSubfamiliaId))
            {
                var k = Convert.ToString(readSubVal, CultureInfo.InvariantCulture) ?? string.Empty;
                if (!dtFiltered.AsEnumerable().Any(r =>
                        string.Equals(Convert.ToString(r[colSubfamiliaId], CultureInfo.InvariantCulture),
                            k, StringComparison.Ordinal)))
                    lkpSubFamilia.EditValue = null;
            }
        }

        #endregion

        #region Cambio de listas de precios

        /// <summary>
        /// When the price list changes, an article being edited reloads its own prices and a new
        /// article loads the default prices.
        /// </summary>
        private void lkpListaPrecios_EditValueChanged(object sender, EventArgs e)
        {
            if (_idArticuloEdicionActivo.HasValue)
                CargarPreciosUnificados(_idArticuloEdicionActivo.Value);
            else
                CargarPreciosDefault();
            // Runs after either load, so it sees the prices that were just loaded.
            TomarHuellaDePrecios();
        }

        #endregion

        #region Almacén de inventario y existencia inicial

        /// <summary>
        /// Loads active warehouses sorted by name, counting a NULL Activo as active, into a
        /// searchable lookup. Any error is only logged at debug level.
        /// </summary>
        private void CargarAlmacenesInventario()
        {
            try
            {
                var dt = new DataTable();
                using (var conn = SqlConnectionFactory.OpenNew())
                using (var cmd  = new SqlCommand("SELECT IdAlmacen, ISNULL(Clave,'') AS Clave, ISNULL(Nombre,'') AS Nombre FROM Almacenes WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", conn))
                using (var da   = new SqlDataAdapter(cmd))
                    da.Fill(dt);

                lueAlmacenInv.Properties.Columns.Clear();
                lueAlmacenInv.Properties.ShowHeader = false;
                ConfigurarLookupBuscable(lueAlmacenInv, dt, "IdAlmacen", "Clave", "Nombre");

                // The default is Program.IdAlmacen if that warehouse is in the list. Otherwise the
                // first row is used, and an empty list leaves the lookup without a value.
                if (dt.Rows.Count > 0)
                {
                    var def = Program.IdAlmacen;
                    bool existe = def.HasValue && dt.AsEnumerable().Any(r => Convert.ToInt32(r["IdAlmacen"]) == def.Value);
                    lueAlmacenInv.EditValue = existe ? def.Value : Convert.ToInt32(dt.Rows[0]["IdAlmacen"]);
                }

                // Removing the handler before adding it keeps a single subscription even if this
                // method runs more than once.
                lueAlmacenInv.EditValueChanged -= lueAlmacenInv_EditValueChanged;
                lueAlmacenInv.EditValueChanged += lueAlmacenInv_EditValueChanged;
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[AltaRapida] CargarAlmacenesInventario: " + ex.Message); }
        }

        private void lueAlmacenInv_EditValueChanged(object sender, EventArgs e)
        {
            // Skipped while an article is being loaded, so setting the warehouse during the load
            // does not trigger a reload of its own.
            if (_cargandoArticulo) return;
            CargarInventarioPorAlmacen();
        }

        /// <summary>
        /// Stock is loaded first, then component costs are refreshed for the newly selected
        /// warehouse.
        /// </summary>
        private void CargarInventarioPorAlmacen()
        {
            CargarInventarioPorAlmacenCore();
            RefrescarCostosComponentes();
        }

        /// <summary>
        /// Shows the stock, minimum, maximum and last cost of the edited article in the selected
        /// warehouse.
        /// </summary>
        private void CargarInventarioPorAlmacenCore()
        {
            int idAlmacen = (lueAlmacenInv.EditValue is int i) ? i : 0;
            // Stock is reset first so no stale value stays on screen. With no warehouse, or for a
            // new article, it stays 0 and the minimum, maximum and cost fields are not touched.
            txtExistenciaActual.EditValue = 0m;
            if (idAlmacen <= 0 || !_idArticuloEdicionActivo.HasValue) return;

            // When the article is managed by size, the stock shown is the total across its sizes,
            // and the minimum, maximum and cost fields are left as they are.
            if (_tallasDisponibles && _chkManejaTallas != null && _chkManejaTallas.Checked)
            {
                txtExistenciaActual.EditValue = ArticulosTallaService.ObtenerExistenciaTotal(
                    _idArticuloEdicionActivo.Value, idAlmacen);
                return;
            }

            var idArt = _idArticuloEdicionActivo.Value;
            try
            {
                using var conn = SqlConnectionFactory.OpenNew();
                // Reads at most one Existencias row, and ISNULL turns missing values into 0.
                const string sql = @"
SELECT TOP 1
       ISNULL(Existencia, 0)        AS Existencia,
       ISNULL(ExistenciaMinima, 0)  AS ExistenciaMinima,
       ISNULL(ExistenciaMaxima, 0)  AS ExistenciaMaxima,
       ISNULL(CostoUltimo, 0)       AS CostoUltimo
FROM Existencias
WHERE IdArticulo = @IdArticulo AND IdAlmacen = @IdAlmacen";
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@IdArticulo", idArt);
                cmd.Parameters.AddWithValue("@IdAlmacen",  idAlmacen);
                using var rd = cmd.ExecuteReader();
                // With no row for this article and warehouse, the minimum, maximum and cost fields
                // are set to 0.
                if (rd.Read())
                {
                    txtExistenciaActual.EditValue = Convert.ToDecimal(rd["Existencia"]);
                    txtStockMinimo.EditValue      = Convert.ToDecimal(rd["ExistenciaMinima"]);
                    txtStockMaximo.EditValue      = Convert.ToDecimal(rd["ExistenciaMaxima"]);
                    txtCosto.EditValue            = Convert.ToDecimal(rd["CostoUltimo"]);
                }
                else
                {
                    txtStockMinimo.EditValue = 0m;
                    txtStockMaximo.EditValue = 0m;
                    txtCosto.EditValue       = 0m;
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[AltaRapida] CargarInventarioPorAlmacen: " + ex.Message); }
        }
        #endregion

        #region Tallas del artículo (pestaña "Tallas")

        /// <summary>
        /// Crea la pestaña "Tallas" (curva y grid de tallas seleccionables con
        /// código de barras por talla y existencia de referencia). Solo se construye
        /// cuando existe la columna Articulos.ManejaTallas; si no, se oculta
        /// "Maneja tallas".
        /// </summary>
        private void InicializarTabTallas()
        {
            // This flag gates every other size method in the form. If the column is missing, the
            // tab is never created and the "Maneja tallas" checkbox is hidden.
            _tallasDisponibles = ColumnaExisteSimple("Articulos", "ManejaTallas");

            if (!_tallasDisponibles)
            {
                chkManejaTallas.Visible = false;
                return;
            }

            // The tab is added hidden and is only shown when the checkbox is checked.
            _tabTallas = new XtraTabPage { Text = "Tallas" };
            tabControl.TabPages.Add(_tabTallas);

            // Se muestra solo cuando el artículo maneja tallas.
            _tabTallas.PageVisible = false;

            _chkManejaTallas = chkManejaTallas;
            // Toggling the checkbox updates which controls are enabled and shows or hides the tab
            // to match.
            chkManejaTallas.CheckedChanged += (_, __) =>
            {
                ActualizarEstadoTallas();
                if (_tabTallas != null)
                    _tabTallas.PageVisible = chkManejaTallas.Checked;
            };

            var lblCurva = new LabelControl { Text = "Curva:", Location = new Point(20, 20) };
            _lkpCurvaTalla = new LookUpEdit { Location = new Point(65, 16), Size = new Size(280, 22) };
            _lkpCurvaTalla.Properties.NullText = "-- Seleccionar curva --";
            // A curve change reloads the grid, except while _cargandoTallas is set. In that case
            // CargarTallasDelArticulo reloads the grid itself, once the checkbox and curve have
            // been set.
            _lkpCurvaTalla.EditValueChanged += (_, __) =>
            {
                if (!_cargandoTallas)
                    CargarGridTallasArt();
            };

            // The grid is anchored on all four sides so it resizes with the tab.
            _gridTallasArt = new GridControl
            {
                Location = new Point(20, 50),
                Size = new Size(1000, 540),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            _viewTallasArt = new GridView();
            _gridTallasArt.MainView = _viewTallasArt;
            _gridTallasArt.ViewCollection.AddRange(new BaseView[] { _viewTallasArt });
            _viewTallasArt.GridControl = _gridTallasArt;
            _viewTallasArt.OptionsView.ShowGroupPanel = false;
            _viewTallasArt.OptionsBehavior.Editable = true;

            var lblAyuda = new LabelControl
            {
                Text = "Marque las tallas que aplican y capture el código de barras de cada una. La existencia se captura por talla vía conteo/ajuste.",
                Location = new Point(20, 596),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(1000, 22),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };

            _tabTallas.Controls.Add(lblCurva);
            _tabTallas.Controls.Add(_lkpCurvaTalla);
            _tabTallas.Controls.Add(_gridTallasArt);
            _tabTallas.Controls.Add(lblAyuda);

            // The grid's DataTable must exist before any rows are loaded, and the enabled state is
            // applied last.
            ConfigurarGridTallasArt();
            CargarCurvasTalla();
            ActualizarEstadoTallas();
        }

        /// <summary>
        /// Configura las columnas del grid de tallas.
        /// </summary>
        private void ConfigurarGridTallasArt()
        {
            // CargarGridTallasArt adds rows by position, so rows must use the same column order as
            // defined here.
            _dtTallasArt = new DataTable();
            _dtTallasArt.Columns.Add("Incluir", typeof(bool));
            _dtTallasArt.Columns.Add("IdTalla", typeof(int));
            _dtTallasArt.Columns.Add("Talla", typeof(string));
            _dtTallasArt.Columns.Add("Orden", typeof(int));
            _dtTallasArt.Columns.Add("CodigoBarras", typeof(string));
            _dtTallasArt.Columns.Add("Existencia", typeof(decimal));

            _gridTallasArt.DataSource = _dtTallasArt;
            _viewTallasArt.PopulateColumns();

            _viewTallasArt.OptionsView.ColumnAutoWidth = false;
            _viewTallasArt.OptionsView.BestFitMode = GridBestFitMode.Full;
            _viewTallasArt.HorzScrollVisibility = ScrollVisibility.Auto;

            // IdTalla is hidden but stays in the table because TallasSeleccionadasDelGrid reads it
            // when saving.
            var colTalla = _viewTallasArt.Columns["IdTalla"];
            if (colTalla != null)
                colTalla.Visible = false;

            SetupCol("Incluir", "Incluir", 60, 0, false, "");
            SetupCol("Talla", "Talla", 110, 1, true, "");
            SetupCol("Orden", "Orden", 70, 2, true, "");
            SetupCol("CodigoBarras", "Código de barras", 200, 3, false, "");
            SetupCol("Existencia", "Existencia", 110, 4, true, "N4");
        }

        /// <summary>
        /// Fills the curve lookup with active curves, using IdCurvaTalla as the key and Nombre as
        /// the only column shown. Errors are logged at debug level.
        /// </summary>
        private void CargarCurvasTalla()
        {
            if (!_tallasDisponibles || _lkpCurvaTalla == null) return;
            try
            {
                var dtCurvas = TallasService.ListarCurvas(soloActivas: true);
                _lkpCurvaTalla.Properties.DataSource = dtCurvas;
                _lkpCurvaTalla.Properties.ValueMember = "IdCurvaTalla";
                _lkpCurvaTalla.Properties.DisplayMember = "Nombre";
                _lkpCurvaTalla.Properties.Columns.Clear();
                _lkpCurvaTalla.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Curva", 200));
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[AltaRapida] CargarCurvasTalla: " + ex.Message); }
        }

        /// <summary>
        /// Pobla el grid de tallas de la curva elegida: las activas del catálogo
        /// y las ya asignadas al artículo aunque se hayan desactivado del catálogo.
        /// La columna de existencia es de referencia.
        /// </summary>
        private void CargarGridTallasArt()
        {
            if (!_tallasDisponibles || _viewTallasArt == null) return;
            // Rows are cleared before the curve check, so having no curve selected leaves an empty
            // grid.
            _dtTallasArt.Rows.Clear();

            if (!(_lkpCurvaTalla?.EditValue is int idCurva)) return;

            // Holds, per IdTalla, whether the article has that size active and what its barcode
            // is.
            var asignadas = new Dictionary<int, (bool activo, string codigoBarras)>();
            var existencProIdTalla = new Dictionary<int, decimal>();
            if (_idArticuloEdicionActivo.HasValue)
            {
                try
                {
                    var dtAsignadas = ArticulosTallaService.ObtenerTallasDeArticulo(_idArticuloEdicionActivo.Value);
                    foreach (DataRow ra in dtAsignadas.Rows)
                    {
                        // Rows with no IdTalla are skipped, and a NULL Activo counts as inactive.
                        if (ra["IdTalla"] == DBNull.Value) continue;
                        int idTalla = Convert.ToInt32(ra["IdTalla"]);
                        bool activo = ra["Activo"] != DBNull.Value && Convert.ToBoolean(ra["Activo"]);
                        asignadas[idTalla] = (activo, ra["CodigoBarras"]?.ToString() ?? "");
                    }

                    // Uses the warehouse in the lookup. Otherwise it uses Program.IdAlmacen, and a
                    // null value there sums stock over every warehouse.
                    var idAlmacen = (lueAlmacenInv.EditValue is int a) ? a : Program.IdAlmacen;
                    existencProIdTalla = ExistenciaPorIdTalla(_idArticuloEdicionActivo.Value, idAlmacen);
                }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[AltaRapida] CargarGridTallasArt: " + ex.Message); }
            }

            try
            {
                var dtTallas = TallasService.ListarTallas(idCurva);
                foreach (DataRow r in dtTallas.Rows)
                {
                    int idTalla = Convert.ToInt32(r["IdTalla"]);
                    // A size is checked only if it is assigned to the article and that assignment
                    // is active.
                    bool yaAsignada = asignadas.TryGetValue(idTalla, out var info) && info.activo;
                    // A catalog size is treated as active when the column is missing or its value
                    // is NULL. An inactive size is still listed if the article has it active. For
                    // example, a size deactivated in the catalog but still active on the article
                    // appears checked, while one that is inactive and unassigned is skipped.
                    bool tallaActiva = !dtTallas.Columns.Contains("Activo")
                        || r["Activo"] == DBNull.Value || Convert.ToBoolean(r["Activo"]);
                    if (!tallaActiva && !yaAsignada)
                        continue;
                    // When the size is not assigned, the out tuple is the default with a null
                    // barcode, so an empty string is used.
                    var codigoBarras = info.codigoBarras ?? "";
                    decimal existencia = existencProIdTalla.TryGetValue(idTalla, out var exTalla) ? exTalla : 0m;
                    // Values follow the column order set in ConfigurarGridTallasArt. Stock is 0
                    // for sizes with no stock record.
                    _dtTallasArt.Rows.Add(
                        yaAsignada,
                        idTalla,
                        r["Valor"]?.ToString() ?? "",
                        r["Orden"] == DBNull.Value ? 0 : Convert.ToInt32(r["Orden"]),
                        codigoBarras,
                        existencia);
                }
                _viewTallasArt.BestFitColumns();
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[AltaRapida] CargarGridTallasArt/listar: " + ex.Message); }
        }

        /// <summary>Filas seleccionadas ("Incluir") del grid de tallas, como
        /// TallaSeleccion (IdTalla + código de barras), para GuardarTallas.</summary>
        private List<TallaSeleccion> TallasSeleccionadasDelGrid()
        {
            // Commits any edit still open in the grid into the DataTable, so a checkbox that was
            // just clicked is counted.
            _viewTallasArt?.CloseEditor();
            _viewTallasArt?.UpdateCurrentRow();

            var lista = new List<TallaSeleccion>();
            foreach (DataRow r in _dtTallasArt.Rows)
            {
                // A NULL in Incluir is treated as not selected.
                if (r["Incluir"] == DBNull.Value || !Convert.ToBoolean(r["Incluir"])) continue;
                lista.Add(new TallaSeleccion
                {
                    IdTalla = Convert.ToInt32(r["IdTalla"]),
                    CodigoBarras = r["CodigoBarras"]?.ToString()
                });
            }
            return lista;
        }

        /// <summary>
        /// Enables the curve lookup and the grid only when the checkbox is checked, and a missing
        /// checkbox counts as unchecked.
        /// </summary>
        private void ActualizarEstadoTallas()
        {
            bool activo = _chkManejaTallas?.Checked == true;
            if (_lkpCurvaTalla != null) _lkpCurvaTalla.Enabled = activo;
            if (_gridTallasArt != null) _gridTallasArt.Enabled = activo;

            // Con tallas activo la existencia se captura por talla, no en el campo
            // base: se desactiva y indica el camino correcto.
            if (txtExistenciaInicial != null)
            {
                txtExistenciaInicial.Enabled = !activo;
                // The base initial stock is zeroed so nothing entered there is saved alongside
                // per-size stock.
                if (activo) txtExistenciaInicial.EditValue = 0m;
                txtExistenciaInicial.ToolTip = activo
                    ? "Este artículo se maneja POR TALLA: la existencia se captura por talla, no aquí. Guarde el artículo con sus tallas y capture las piezas desde Inventario → Movimientos de inventario (entrada) o desde el conteo físico."
                    : string.Empty;
            }
            // The label is renamed to show that stock goes by size.
            if (_lblExistenciaInicial != null)
                _lblExistenciaInicial.Text = activo ? "Existencia inicial (por talla)" : "Existencia inicial";
        }

        /// <summary>
        /// Precarga el manejo de tallas del artículo abierto: ManejaTallas +
        /// curva + qué tallas están asignadas (con su código de barras).
        /// </summary>
        private void CargarTallasDelArticulo()
        {
            if (!_tallasDisponibles || _chkManejaTallas == null) return;
            // Suppresses the curve lookup's change event during the load. It is reset in finally
            // even if the query fails.
            _cargandoTallas = true;
            try
            {
                bool manejaTallas = false;
                int? idCurva = null;
                // A new article keeps the defaults: no sizes and no curve.
                if (_idArticuloEdicionActivo.HasValue)
                {
                    using var conn = SqlConnectionFactory.OpenNew();
                    using var cmd = new SqlCommand("SELECT ISNULL(ManejaTallas,0) AS M, IdCurvaTalla FROM Articulos WHERE IdArticulo=@a", conn);
                    cmd.Parameters.AddWithValue("@a", _idArticuloEdicionActivo.Value);
                    using var rd = cmd.ExecuteReader();
                    if (rd.Read())
                    {
                        // ISNULL makes a NULL flag read as 0, which means no sizes.
                        manejaTallas = Convert.ToInt32(rd["M"]) == 1;
                        idCurva = rd["IdCurvaTalla"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["IdCurvaTalla"]);
                    }
                }

                // Keeps the loaded value so GuardarTallas can tell whether the article switched to
                // or from size management.
                _manejaTallasAlCargar = manejaTallas;
                // Setting Checked also raises CheckedChanged, which updates the enabled controls
                // and the tab visibility.
                _chkManejaTallas.Checked = manejaTallas;
                if (idCurva.HasValue) _lkpCurvaTalla.EditValue = idCurva.Value;

                // The grid is reloaded explicitly here because the curve change event was
                // suppressed while the curve was set.
                CargarGridTallasArt();
                ActualizarEstadoTallas();
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[AltaRapida] CargarTallasDelArticulo: " + ex.Message); }
            finally { _cargandoTallas = false; }
        }

        /// <summary>
        /// Persiste Articulos.ManejaTallas/IdCurvaTalla y la sincronización de
        /// tallas asignadas (con código de barras por talla), dentro de la
        /// transacción recibida.
        /// </summary>
        private void GuardarTallas(SqlTransaction trx, int idArticulo)
        {
            // Does nothing when sizes are unavailable or the tab was never built.
            if (!_tallasDisponibles || _chkManejaTallas == null) return;

            bool manejaTallas = _chkManejaTallas.Checked;
            // A missing or non-integer curve value becomes 0, which is then saved as NULL.
            int idCurva = (_lkpCurvaTalla?.EditValue is int c) ? c : 0;

            // Artículo existente que pasa a manejar tallas → su existencia
            // sin talla se pone en cero.
            if (manejaTallas && _idArticuloEdicionActivo.HasValue && !_manejaTallasAlCargar)
            {
                // Runs only for an existing article that was loaded without sizes and is now saved
                // with them. New articles, and articles that already had sizes, skip this step.
                ArticulosTallaService.PonerExistenciaArticuloEnCero(
                    idArticulo,
                    txtSKU.Text.Trim(),
                    txtNombre.Text.Trim(),
                    trx);
            }

            // Uses the transaction's own connection, so this update commits or rolls back together
            // with the rest of the save.
            using (var cmd = new SqlCommand(
                "UPDATE Articulos SET ManejaTallas=@m, IdCurvaTalla=@c WHERE IdArticulo=@a", trx.Connection, trx))
            {
                cmd.Parameters.AddWithValue("@m", manejaTallas);
                // The curve is stored only when sizes are on and the id is positive. For example,
                // sizes off with curve 4 selected saves NULL.
                cmd.Parameters.Add("@c", SqlDbType.Int).Value = manejaTallas && idCurva > 0 ? idCurva : DBNull.Value;
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.ExecuteNonQuery();
            }

            // Size rows are synchronized only while sizes are on. Turning sizes off makes no
            // synchronization call here.
            if (manejaTallas)
            {
                var seleccionadas = TallasSeleccionadasDelGrid();
                ArticulosTallaService.SincronizarTallas(
                    idArticulo,
                    idCurva,
                    seleccionadas,
                    trx);
            }

            // The cache is invalidated only when the flag differs from its value at load time.
            if (manejaTallas != _manejaTallasAlCargar)
                InventarioService.InvalidarCacheTallas();
        }

        /// <summary>Existencia total por talla de un artículo (suma de los almacenes
        /// o del almacén indicado).</summary>
        private Dictionary<int, decimal> ExistenciaPorIdTalla(int idArticulo, int? idAlmacen)
        {
            // The dictionary stays empty, or holds only what was read before an error, because any
            // failure is only logged.
            var dict = new Dictionary<int, decimal>();
            try
            {
                using var conn = SqlConnectionFactory.OpenNew();
                // The LEFT JOIN gives every size of the article a row, with 0 when it has no stock
                // record. A NULL @alm sums across all warehouses.
                using var cmd = new SqlCommand(@"
                    SELECT at.IdTalla, ISNULL(SUM(e.Existencia),0) AS Ex
                    FROM ArticulosTalla at
                    LEFT JOIN Existencias e ON e.IdArticuloTalla = at.IdArticuloTalla
                         AND (@alm IS NULL OR e.IdAlmacen = @alm)
                    WHERE at.IdArticulo = @a
                    GROUP BY at.IdTalla", conn);
                cmd.Parameters.AddWithValue("@a", idArticulo);
                // A null warehouse is sent as DBNull so the IS NULL test in the query matches.
                cmd.Parameters.Add("@alm", SqlDbType.Int).Value = (object?)idAlmacen ?? DBNull.Value;
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) dict[Convert.ToInt32(rd["IdTalla"])] = Convert.ToDecimal(rd["Ex"]);
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[AltaRapida] ExistenciaPorIdTalla: " + ex.Message); }
            return dict;
        }

        /// <summary>
        /// COL_LENGTH returns NULL when the table or column is missing, which gives 0 here. The
        /// table name is qualified with the dbo schema.
        /// </summary>
        private static bool ColumnaExisteSimple(string tabla, string columna)
        {
            try
            {
                using var conn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", conn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }
        #endregion

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            // The save button delegates to GuardarArticulo, passing true.
            GuardarArticulo(true);
        }
    }
}
