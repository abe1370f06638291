/*
 * Windows form for editing the laundry service catalog and its tiered prices: the top grid lists
 * service types and the bottom grid lists the price tiers (escalones) of the focused service.
 * Tiers are loaded for each service when it gets focus and kept in a cache keyed by id, so edits
 * to several services survive moving between them. One Guardar writes every service row and every
 * cached tier table in a single transaction and then reloads everything. Choosing an article can
 * switch off its inventory tracking, and deleting a service already used in orders deactivates it
 * instead. Adding from articles, deleting and closing check HayCambios first and offer to save.
 */
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Lavanderia;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Lavanderia
{
    public class FrmServiciosLavanderia : XtraForm
    {
        /// <summary>
        /// Service types bound to the top grid. It is replaced by a new table on every
        /// CargarServicios, so unsaved edits live only here until Guardar.
        /// </summary>
        private DataTable _dtSrv = new DataTable();
        /// <summary>
        /// Tier table currently bound to the bottom grid. It is the same instance stored in
        /// _rangosPorServicio for the focused service, or an empty table with no columns when no
        /// saved service is focused.
        /// </summary>
        private DataTable _dtRng = new DataTable();
        /// <summary>
        /// Tier tables keyed by IdTipoServicio, filled lazily as services get focus. Guardar and
        /// HayCambios walk only these tables, so a service whose tiers were never shown is neither
        /// saved nor checked. CargarServicios clears it.
        /// </summary>
        private readonly Dictionary<int, DataTable> _rangosPorServicio = new Dictionary<int, DataTable>();
        /// <summary>
        /// Article rows behind the IdArticulo lookup, with columns IdArticulo, Clave, Articulo and
        /// ManejaInventario. RevisarArticuloElegido also searches it. If loading fails it stays an
        /// empty table.
        /// </summary>
        private DataTable _articulos = new DataTable();
        /// <summary>
        /// Id of the focused saved service, or 0 when the focused row is unsaved or no row is
        /// focused. AgregarRango and tier deletion depend on it.
        /// </summary>
        private int _idServicioActual;

        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel _flpBarra;
        private SimpleButton _btnNuevoServicio;
        private SimpleButton _btnNuevoEscalon;
        private SimpleButton _btnGuardar;
        private SimpleButton _btnEliminar;
        private SimpleButton _btnDesdeArticulos;
        private LabelControl _lblAyuda;
        private SplitContainerControl _split;
        private DevExpress.XtraGrid.GridControl _gridSrv;
        private GridView _viewSrv;
        private DevExpress.XtraGrid.GridControl _gridRng;
        private GridView _viewRng;

        public FrmServiciosLavanderia()
        {
            // The grids must exist before ConfigurarUi hooks the services view.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // CargarRangos is passed as the callback for the services view selection.
            // FocusedRowChanged also calls it, so repeat calls must stay cheap, which the tier
            // cache provides.
            GridViewHelper.ReforzarSeleccion(_viewSrv, CargarRangos);
            _lblAyuda.Appearance.ForeColor = TemaTouch.TextoTenue;
            _lblAyuda.Appearance.Options.UseForeColor = true;
        }

        private void FrmServiciosLavanderia_Load(object sender, EventArgs e)
        {
            // Loading waits for Load rather than the constructor, so load errors appear in a
            // message box over a visible form.
            CargarServicios();
        }

        private void ViewSrv_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            // Each focus change rebinds the bottom grid to that service's tiers.
            CargarRangos();
        }

        // --- Avisos al elegir artículo ---------------------------------------

        private void ViewSrv_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Only a change to the article column can trigger the inventory warning. Other columns
            // are just edited in memory.
            if (e.Column?.FieldName == "IdArticulo") RevisarArticuloElegido(e.RowHandle);
        }

        // --- Acciones --------------------------------------------------------

        private void BtnNuevoServicio_Click(object sender, EventArgs e) => AgregarServicio();

        private void BtnNuevoEscalon_Click(object sender, EventArgs e) => AgregarRango();

        private void BtnGuardar_Click(object sender, EventArgs e) => Guardar();

        private void BtnEliminar_Click(object sender, EventArgs e) => Eliminar();

        // El catálogo de artículos ya se capturó una vez: aquí solo se siembra /
        // actualiza el catálogo de SERVICIOS a partir de los que elija.
        private void BtnDesdeArticulos_Click(object sender, EventArgs e) => AgregarDesdeArticulos();

        // --- Carga -----------------------------------------------------------

        private void CargarServicios()
        {
            try
            {
                // Cached tier tables are dropped together with the old service table, so they are
                // rebuilt from the database as services get focus again.
                _rangosPorServicio.Clear();
                // The false argument is the same flag that ServiciosSinPrecio passes as
                // soloActivos: true.
                _dtSrv = LavanderiaService.ObtenerTiposServicio(false);
                _gridSrv.DataSource = _dtSrv;

                // Col only touches columns that exist in the loaded table. Each call sets caption,
                // width, visibility and an optional tooltip and numeric format.
                Col(_viewSrv, "Nombre", "Servicio", 190);
                Col(_viewSrv, "ModoCobro", "Se cobra por", 120);
                Col(_viewSrv, "IdArticulo", "Artículo", 190);
                Col(_viewSrv, "CantidadMinima", "Mínimo que se cobra", 110,
                    ayuda: "Aunque traiga menos, se cobra al menos esta cantidad (3 = se cobran 3 kg aunque sean 2). 0 = sin mínimo.",
                    formato: "n3");
                Col(_viewSrv, "EscalonCantidad", "Se cobra de a", 95,
                    ayuda: "De a cuánto se cobra (0.5 = por medios kilos). 0 = lo que marque la báscula.",
                    formato: "n3");
                Col(_viewSrv, "ModoRedondeo", "Si no completa", 120,
                    ayuda: "Qué pasa cuando la cantidad no completa el «Se cobra de a»: cobrar el siguiente, el exacto o el más cercano.");
                Col(_viewSrv, "RecargoExpressPct", "Recargo urgente (%)", 120,
                    ayuda: "Por ciento sobre el importe del servicio cuando el cliente lo pide urgente. 10 = 10 %.",
                    formato: "n2");
                Col(_viewSrv, "RecargoExpressFijo", "Recargo urgente ($)", 120,
                    ayuda: "Importe fijo que se suma cuando es urgente; se suma al del por ciento si los dos están capturados.",
                    formato: "n2");
                Col(_viewSrv, "ConceptoExpress", "Texto del recargo en el ticket", 180,
                    ayuda: "Cómo se llama el renglón del recargo urgente en el ticket y en la factura.");
                Col(_viewSrv, "DiasPromesa", "Días para entregar", 110,
                    ayuda: "En cuántos días se promete la entrega de este servicio. La recepción promete con el servicio que más tarda.",
                    formato: "n0");
                Col(_viewSrv, "Activo", "Activo", 60);
                // The key stays in the table because Guardar, Eliminar and IdServicioEnFoco read
                // it, but it is hidden from the user.
                var cId = _viewSrv.Columns["IdTipoServicio"];
                if (cId != null) cId.Visible = false;

                // Stored codes are shown as labels. For example, ModoCobro 2 displays as "Pieza"
                // and ModoRedondeo 3 as "Más cercano".
                AplicarEditorLista(_viewSrv, "ModoCobro", (1, "Peso (kg)"), (2, "Pieza"), (3, "Área (m²)"));
                AplicarEditorLista(_viewSrv, "ModoRedondeo", (1, "Escalón iniciado"), (2, "Exacto"), (3, "Más cercano"));
                AplicarLookupArticulo();
                // After rebinding, the bottom grid follows whichever service row is focused in the
                // new table.
                CargarRangos();
            }
            catch (Exception ex) { XtraMessageBox.Show("No se pudieron cargar los servicios: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void AplicarLookupArticulo()
        {
            try
            {
                _articulos = new DataTable();
                // Optional columns are probed first, so the SELECT below only names columns that
                // exist in dbo.Articulos.
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    // Las columnas opcionales solo se piden si existen (DBs viejas).
                    bool tieneManeja = ColumnaArticulos(cnn, "ManejaInventario");
                    bool tieneActivo = ColumnaArticulos(cnn, "Activo");
                    bool tieneClave = ColumnaArticulos(cnn, "Clave");
                    // When ManejaInventario is NULL it counts as on (1). Without the column every
                    // article reads as not tracking inventory, which never triggers the warning in
                    // RevisarArticuloElegido.
                    string sqlManeja = tieneManeja ? "CAST(ISNULL(a.ManejaInventario, 1) AS BIT)" : "CAST(0 AS BIT)";
                    // Clave is trimmed and cast to text. A missing column yields an empty string
                    // for every row, so the lookup column still exists.
                    string sqlClave = tieneClave ? "LTRIM(RTRIM(ISNULL(CAST(a.Clave AS NVARCHAR(50)), N'')))" : "CAST(N'' AS NVARCHAR(50))";
                    // Catálogo de artículos = columna Nombre; fallback a Descripcion.
                    // Los desactivados no se ofrecen, salvo el que ya usa algún servicio.
                    string filtroActivo = tieneActivo
                        ? "WHERE ISNULL(a.Activo, 1) = 1 OR a.IdArticulo IN (SELECT IdArticulo FROM dbo.LavTiposServicio WHERE IdArticulo IS NOT NULL)"
                        : "";
                    // The interpolated fragments are fixed strings chosen above, not user input.
                    // ORDER BY 3 sorts by the Articulo display text, which is Nombre unless empty,
                    // otherwise Descripcion, otherwise an empty string.
                    using (var da = new SqlDataAdapter($@"
SELECT a.IdArticulo, {sqlClave} AS Clave,
       LTRIM(RTRIM(ISNULL(NULLIF(a.Nombre, N''), ISNULL(a.Descripcion, N'')))) AS Articulo,
       {sqlManeja} AS ManejaInventario
  FROM dbo.Articulos a
 {filtroActivo}
 ORDER BY 3", cnn))
                        da.Fill(_articulos);
                }
                // The lookup stores IdArticulo and shows Articulo. AutoFilter searches column
                // index 1, which after the column rebuild below is Articulo.
                RepositoryItemLookUpEdit lk = new RepositoryItemLookUpEdit
                {
                    DataSource = _articulos, DisplayMember = "Articulo", ValueMember = "IdArticulo",
                    NullText = "(sin artículo)", SearchMode = SearchMode.AutoFilter, AutoSearchColumnIndex = 1,
                    DropDownRows = 20
                };
                lk.PopulateColumns();
                lk.Columns.Clear();
                lk.Columns.Add(new LookUpColumnInfo("Clave", "Clave", 70));
                lk.Columns.Add(new LookUpColumnInfo("Articulo", "Artículo", 220));
                lk.Columns.Add(new LookUpColumnInfo("ManejaInventario", "Maneja inventario", 90));
                _gridSrv.RepositoryItems.Add(lk);
                var c = _viewSrv.Columns["IdArticulo"];
                // If the grid has no IdArticulo column, the editor is built but not attached.
                if (c != null) c.ColumnEdit = lk;
            }
            catch (Exception ex)
            {
                // A failed lookup load is only logged. The article column then shows raw ids, and
                // the inventory warning finds no rows.
                AppLogger.Debug("[FrmServiciosLavanderia] lookup artículo: " + ex.Message);
            }
        }

        private static bool ColumnaArticulos(SqlConnection cnn, string columna)
        {
            // COL_LENGTH returns NULL when either the table or the column is absent, which maps to
            // 0 and therefore false.
            using (var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Articulos', @c) IS NULL THEN 0 ELSE 1 END", cnn))
            {
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }

        // Aviso que hace falta para el día a día: un artículo con «Maneja
        // inventario» encendido NO es servicio. Con el descuento de insumos
        // prendido, cada orden le descontaría existencia y a la recepción le
        // negaría el guardado por falta de stock sin que nadie supiera por qué.
        private void RevisarArticuloElegido(int rowHandle)
        {
            try
            {
                // The edited row can be read back from its handle only after the cell value has
                // been committed, which CellValueChanged guarantees.
                var fila = _viewSrv.GetDataRow(rowHandle);
                if (fila == null || fila["IdArticulo"] == DBNull.Value) return;
                int idArt = Convert.ToInt32(fila["IdArticulo"]);

                DataRow art = null;
                // Linear search of the loaded articles. An id missing from the lookup, for example
                // one filtered out, produces no warning.
                foreach (DataRow r in _articulos.Rows)
                    if (Convert.ToInt32(r["IdArticulo"]) == idArt) { art = r; break; }
                // Silent return for articles that do not track inventory, including every article
                // when the column is absent.
                if (art == null || !Bit(art["ManejaInventario"])) return;

                string nombre = Txt(art["Articulo"]);
                var q = XtraMessageBox.Show(
                    $"«{nombre}» maneja inventario.\n\n" +
                    "Un servicio no tiene existencia: con el descuento de insumos encendido, cada orden le " +
                    "movería la suya y la recepción podría negarse por falta de existencia.\n\n" +
                    "¿Apagarle «Maneja inventario» a este artículo? (Queda anotado en la bitácora.)",
                    "Artículo con inventario", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Answering No keeps the article as chosen on the service. Only the inventory flag
                // is left untouched.
                if (q != DialogResult.Yes) return;
                // A second permission check, separate from FUNC_LAV_TARIFAS, because this edits
                // the article catalog rather than the tariff.
                if (!RoleGuard.RequirePermission(this, "FUNC_ART_EDITAR",
                        $"Apagar «Maneja inventario» de «{nombre}» para usarlo como servicio de lavandería")) return;

                // This write runs at once on its own connection, outside Guardar's transaction, so
                // it persists even if the service edits are never saved.
                using (var cnn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.Articulos SET ManejaInventario = 0 WHERE IdArticulo = @id AND ISNULL(ManejaInventario, 1) = 1", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idArt);
                    cmd.ExecuteNonQuery();
                }
                AuditLogService.Log("Articulos", "ManejaInventarioApagado",
                    $"«{nombre}» deja de manejar inventario para usarse como servicio de lavandería",
                    entidadTipo: "Articulo", entidadId: idArt.ToString(CultureInfo.InvariantCulture),
                    severidad: "Info", origen: "Lavandería → Servicios y tarifas");
                // The shared article cache is invalidated so other screens reread the flag instead
                // of using a stale copy.
                IxriZo.Articulos.ArticuloCache.Invalidar(idArt);
                // Updating the local lookup row prevents the same prompt from appearing again if
                // this article is picked once more.
                art["ManejaInventario"] = false;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo cambiar el artículo: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void AgregarServicio()
        {
            // A table with no columns means loading failed, so there is no schema to create a row
            // from.
            if (_dtSrv.Columns.Count == 0) return;
            // IdTipoServicio is left DBNull, which marks the row as new for Guardar (INSERT),
            // Validar (skipped) and Eliminar (removed from memory only).
            var row = _dtSrv.NewRow();
            row["Nombre"] = "Nuevo servicio";
            row["ModoCobro"] = 1;
            row["CantidadMinima"] = 0m;
            row["EscalonCantidad"] = 0m;
            row["ModoRedondeo"] = 1;
            row["RecargoExpressPct"] = 0m;
            row["RecargoExpressFijo"] = 0m;
            row["ConceptoExpress"] = "Servicio urgente";
            row["DiasPromesa"] = 1;
            row["Activo"] = true;
            _dtSrv.Rows.Add(row);
            // Focuses the last row, where the added row appears while the view is unsorted, and
            // opens the name editor.
            _viewSrv.FocusedRowHandle = _viewSrv.RowCount - 1;
            _viewSrv.FocusedColumn = _viewSrv.Columns["Nombre"];
            _viewSrv.ShowEditor();
        }

        // --- Sembrar / actualizar el catálogo desde los artículos -----------

        private void AgregarDesdeArticulos()
        {
            // Pending edits are offered for saving first because the reload after the dialog
            // replaces every table. Answering No continues, and that reload then drops those
            // edits.
            if (HayCambios())
            {
                var q = XtraMessageBox.Show(
                    "Hay servicios o escalones sin guardar.\n\n¿Guardarlos antes de agregar artículos?",
                    "Cambios sin guardar", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (q == DialogResult.Cancel) return;
                if (q == DialogResult.Yes && !Guardar(avisar: false)) return;
            }

            using (var dlg = new FrmArticulosComoServicio())
            {
                // Nothing is reloaded or reported when the dialog is cancelled or produces no
                // plan.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Resultado == null) return;
                // The reload picks up the services the dialog wrote, with their new ids.
                CargarServicios();

                var plan = dlg.Resultado;
                var sb = new StringBuilder(plan.Resumen);
                if (plan.Omitidos.Count > 0)
                {
                    sb.Append("\n\nNo se agregaron:");
                    // At most 12 omitted articles are listed. For example, with 15 omitted the
                    // message shows 12 lines and then "… y 3 más".
                    foreach (var om in plan.Omitidos.Take(12))
                        sb.Append($"\n  • {om.Nombre}: {om.Explicacion}");
                    if (plan.Omitidos.Count > 12)
                        sb.Append($"\n  • … y {plan.Omitidos.Count - 12} más");
                }

                // Los que entraron no tienen escalones y su precio es solo el de
                // lista del artículo: si esa lista está en cero, el cobro falla.
                var sinPrecio = ServiciosSinPrecio();
                var nuevos = new HashSet<string>(plan.Nuevos.Select(n => n.Nombre));
                // Only services added in this run are reported. Older unpriced services are
                // reported by Guardar instead.
                sinPrecio.RemoveAll(n => !nuevos.Contains(n));
                // The warning icon below is chosen by this same count.
                if (sinPrecio.Count > 0)
                {
                    sb.Append("\n\nEstos no tienen precio en la lista de esta caja; la recepción no los " +
                              "podrá cobrar hasta capturarlo en la ficha del artículo o ponerles escalones aquí:" +
                              "\n  • " + string.Join("\n  • ", sinPrecio.Take(12)));
                }
                sb.Append("\n\nRevise en la rejilla si alguno se cobra por kilo en vez de por pieza, y los días para entregar.");
                XtraMessageBox.Show(sb.ToString(), "Servicios agregados", MessageBoxButtons.OK,
                    sinPrecio.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Gets the focused service id, then binds its cached tier table, loading it from the
        /// database only on the first visit. Edits made earlier to that service's tiers are
        /// therefore kept.
        /// </summary>
        private void CargarRangos()
        {
            try
            {
                _idServicioActual = IdServicioEnFoco();

                // Unsaved services have no id, so they cannot own tiers yet.
                if (_idServicioActual > 0)
                {
                    if (!_rangosPorServicio.TryGetValue(_idServicioActual, out var dt))
                    {
                        dt = LavanderiaService.ObtenerRangos(_idServicioActual);
                        _rangosPorServicio[_idServicioActual] = dt;
                    }
                    // The grid and the cache share this same instance, so grid edits are seen by
                    // HayCambios and Guardar.
                    _dtRng = dt;
                }
                else
                    _dtRng = new DataTable();

                _gridRng.DataSource = _dtRng;
                Col(_viewRng, "DesdeCantidad", "A partir de (cantidad)", 150,
                    ayuda: "Cantidad desde la que rige este precio. El primer escalón empieza en 0.", formato: "n3");
                Col(_viewRng, "PrecioUnitario", "Precio por unidad", 150,
                    ayuda: "Precio de UN kilo, pieza o m² dentro de este escalón.", formato: "n2");
                // Both keys are hidden, but AgregarRango, Guardar and Eliminar still read them.
                foreach (var c in new[] { "IdRango", "IdTipoServicio" })
                {
                    var col = _viewRng.Columns[c];
                    if (col != null) col.Visible = false;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmServiciosLavanderia] rangos: " + ex.Message);
            }
        }

        private void AgregarRango()
        {
            // A tier needs a saved parent id. A freshly added service gets its id only after
            // Guardar and the reload that follows.
            if (_idServicioActual <= 0)
            {
                XtraMessageBox.Show(
                    "Primero guarde el servicio y selecciónelo: los escalones cuelgan de un servicio.",
                    "Servicios", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A columnless table means the tier load failed, so no row can be created.
            if (_dtRng.Columns.Count == 0) return;
            var row = _dtRng.NewRow();
            row["IdTipoServicio"] = _idServicioActual;
            // Every new tier starts at DesdeCantidad 0 and price 0, to be edited in the grid.
            // Validar requires the lowest tier of each service to start at 0.
            row["DesdeCantidad"] = _dtRng.Rows.Count == 0 ? 0m : 0m;
            row["PrecioUnitario"] = 0m;
            _dtRng.Rows.Add(row);
            _viewRng.FocusedRowHandle = _viewRng.RowCount - 1;
            _viewRng.FocusedColumn = _viewRng.Columns["DesdeCantidad"];
            _viewRng.ShowEditor();
        }

        private int IdServicioEnFoco()
        {
            // Negative handles cover the case where no row is focused, and yield 0 like an unsaved
            // row does.
            if (_viewSrv.FocusedRowHandle < 0) return 0;
            var r = _viewSrv.GetDataRow(_viewSrv.FocusedRowHandle);
            return r == null || r["IdTipoServicio"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdTipoServicio"]);
        }

        private bool HayCambios()
        {
            // Pending cell edits are committed first so they count as changes. Any failure while
            // committing is ignored so the check still runs.
            try { _viewSrv.CloseEditor(); _viewSrv.UpdateCurrentRow(); _viewRng.CloseEditor(); _viewRng.UpdateCurrentRow(); }
            catch { }
            // GetChanges returns null when no row is added, modified or deleted. Rows removed
            // while still unsaved leave the table, so they do not count.
            if (_dtSrv.GetChanges() != null) return true;
            foreach (DataTable dt in _rangosPorServicio.Values)
                if (dt.GetChanges() != null) return true;
            return false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base call runs first so other closing handlers can cancel. If they did, nothing
            // is asked.
            base.OnFormClosing(e);
            if (e.Cancel || !HayCambios()) return;
            var q = XtraMessageBox.Show("Hay servicios o escalones sin guardar.\n\n¿Guardarlos antes de salir?",
                "Servicios y tarifas", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel keeps the form open, Yes closes only if the save succeeds, and No closes and
            // discards the edits.
            if (q == DialogResult.Cancel) e.Cancel = true;
            else if (q == DialogResult.Yes && !Guardar(avisar: false)) e.Cancel = true;
        }

        // --- Guardar ---------------------------------------------------------

        private bool Guardar(bool avisar = true)
        {
            // Tariff edits require FUNC_LAV_TARIFAS. Returning false makes callers (closing,
            // adding from articles, deleting) stop.
            if (!RoleGuard.RequirePermission(this, "FUNC_LAV_TARIFAS")) return false;
            // Editors are closed before validating so the value being typed is included in both
            // validation and the save.
            _viewSrv.CloseEditor();
            _viewSrv.UpdateCurrentRow();
            _viewRng.CloseEditor();
            _viewRng.UpdateCurrentRow();

            // Validar returns the first problem as text, or null when everything passes.
            string problema = Validar();
            if (problema != null)
            {
                XtraMessageBox.Show(problema, "Revise la tarifa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                using (var tran = cnn.BeginTransaction())
                {
                    try
                    {
                        foreach (DataRow r in _dtSrv.Rows)
                        {
                            // Only rows removed while still unsaved can be marked Deleted here.
                            // Saved services are deleted through SQL in Eliminar.
                            if (r.RowState == DataRowState.Deleted) continue;
                            string nombre = Txt(r["Nombre"]);
                            // Rows with a blank name are skipped and not saved. The reload after
                            // saving then drops them.
                            if (nombre.Length == 0) continue;

                            // A null key means the row was added in this session, so it is
                            // inserted. Otherwise the row is updated by id.
                            bool esNuevo = r["IdTipoServicio"] == DBNull.Value;
                            string sql = esNuevo
                                ? @"
INSERT INTO dbo.LavTiposServicio
    (Nombre, ModoCobro, IdArticulo, CantidadMinima, EscalonCantidad, ModoRedondeo,
     RecargoExpressPct, RecargoExpressFijo, ConceptoExpress, DiasPromesa, Activo)
VALUES (@nom, @mod, @art, @min, @esc, @red, @epc, @efi, @etx, @dia, @act)"
                                : @"
UPDATE dbo.LavTiposServicio
   SET Nombre = @nom, ModoCobro = @mod, IdArticulo = @art, CantidadMinima = @min,
       EscalonCantidad = @esc, ModoRedondeo = @red, RecargoExpressPct = @epc,
       RecargoExpressFijo = @efi, ConceptoExpress = @etx, DiasPromesa = @dia, Activo = @act
 WHERE IdTipoServicio = @id";
                            using (var cmd = new SqlCommand(sql, cnn, tran))
                            {
                                // Names and ticket concept text are cut to 80 characters. For
                                // example, a 100-character name is saved as its first 80.
                                cmd.Parameters.AddWithValue("@nom", Recortar(nombre, 80));
                                // Blank codes fall back to 1 (ModoCobro and ModoRedondeo), and
                                // blank DiasPromesa falls back to 0.
                                cmd.Parameters.AddWithValue("@mod", Ent(r["ModoCobro"], 1));
                                cmd.Parameters.AddWithValue("@art", r["IdArticulo"] == DBNull.Value ? (object)DBNull.Value : r["IdArticulo"]);
                                cmd.Parameters.AddWithValue("@min", Dec(r["CantidadMinima"]));
                                cmd.Parameters.AddWithValue("@esc", Dec(r["EscalonCantidad"]));
                                cmd.Parameters.AddWithValue("@red", Ent(r["ModoRedondeo"], 1));
                                cmd.Parameters.AddWithValue("@epc", Dec(r["RecargoExpressPct"]));
                                cmd.Parameters.AddWithValue("@efi", Dec(r["RecargoExpressFijo"]));
                                cmd.Parameters.AddWithValue("@etx", Recortar(Txt(r["ConceptoExpress"]), 80));
                                cmd.Parameters.AddWithValue("@dia", Ent(r["DiasPromesa"], 0));
                                cmd.Parameters.AddWithValue("@act", Bit(r["Activo"]));
                                if (!esNuevo) cmd.Parameters.AddWithValue("@id", Convert.ToInt32(r["IdTipoServicio"]));
                                cmd.ExecuteNonQuery();
                            }
                        }

                        // Services are written first within the same transaction. Only tiers of
                        // services that were focused at some point are in the cache, and each one
                        // belongs to an already saved service.
                        foreach (DataTable dt in _rangosPorServicio.Values)
                        {
                            foreach (DataRow r in dt.Rows)
                            {
                                if (r.RowState == DataRowState.Deleted) continue;
                                // Tier rows always get a parent id in AgregarRango. This skip only
                                // guards rows that have none.
                                if (r["IdTipoServicio"] == DBNull.Value) continue;
                                bool esNuevo = r["IdRango"] == DBNull.Value;
                                string sql = esNuevo
                                    ? "INSERT INTO dbo.LavServicioRangos (IdTipoServicio, DesdeCantidad, PrecioUnitario) VALUES (@srv, @des, @pre)"
                                    : "UPDATE dbo.LavServicioRangos SET DesdeCantidad = @des, PrecioUnitario = @pre WHERE IdRango = @id";
                                using (var cmd = new SqlCommand(sql, cnn, tran))
                                {
                                    cmd.Parameters.AddWithValue("@srv", Convert.ToInt32(r["IdTipoServicio"]));
                                    cmd.Parameters.AddWithValue("@des", Dec(r["DesdeCantidad"]));
                                    cmd.Parameters.AddWithValue("@pre", Dec(r["PrecioUnitario"]));
                                    if (!esNuevo) cmd.Parameters.AddWithValue("@id", Convert.ToInt32(r["IdRango"]));
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        // All service and tier writes become visible together, or none of them do.
                        tran.Commit();
                    }
                    catch
                    {
                        // If the rollback itself fails, that failure is ignored, so the original
                        // error is the one rethrown to the outer handler.
                        try { tran.Rollback(); } catch { }
                        throw;
                    }

                    // This is checked after the commit so the pricing lookup sees the saved tiers
                    // and articles.
                    var sinPrecio = ServiciosSinPrecio();
                    // With avisar false (save triggered by closing, deleting or adding from
                    // articles), the plain success message is skipped, but an unpriced-service
                    // warning is still shown.
                    if (avisar || sinPrecio.Count > 0)
                    {
                        // Guardar sin escalones no bloquea: cobra el precio de lista
                        // del artículo. Pero si además ese artículo está en cero, la
                        // recepción se queda sin poder cobrar: hay que decirlo al momento.
                        XtraMessageBox.Show(
                            sinPrecio.Count == 0
                                ? "Servicios y tarifas guardados."
                                : "Servicios y tarifas guardados.\n\n" +
                                  "Estos servicios no tienen escalones y su artículo no tiene precio de lista, " +
                                  "así que la recepción no los podrá cobrar hasta capturar uno de los dos:" +
                                  "\n  • " + string.Join("\n  • ", sinPrecio),
                            "Listo", MessageBoxButtons.OK,
                            sinPrecio.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    }
                    // The reload gives new rows their database ids and fresh tables with no
                    // pending changes, which makes HayCambios false again.
                    CargarServicios();
                    return true;
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo guardar: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private string Validar()
        {
            foreach (DataRow r in _dtSrv.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                // Blank or inactive services are not validated. Blank ones are skipped by Guardar
                // anyway.
                if (Txt(r["Nombre"]).Length == 0 || !Bit(r["Activo"])) continue;
                // Sin artículo el cobro ni sale: no hay de dónde tomar precio,
                // IVA ni la clave del SAT.
                if (r["IdTipoServicio"] != DBNull.Value && r["IdArticulo"] == DBNull.Value)
                    return $"«{Txt(r["Nombre"])}» no tiene artículo. Es el renglón con el que se cobra y de donde " +
                           "salen la clave del SAT y la unidad al facturar.";
            }

            // For example, tiers starting at 5 and 10 fail the check, tiers starting at 0 and 5
            // pass, and a service with no tiers passes because it then charges the article's list
            // price.
            foreach (var kv in _rangosPorServicio)
            {
                // ¿el escalón más bajo empieza en 0? Si no, las cantidades
                // menores no tienen precio y la orden no se puede cobrar.
                bool tiene = false, cero = false;
                foreach (DataRow r in kv.Value.Rows)
                {
                    if (r.RowState == DataRowState.Deleted) continue;
                    tiene = true;
                    // Any remaining tier at or below 0 counts as a start at 0, and the scan stops
                    // there.
                    if (Dec(r["DesdeCantidad"]) <= 0m) { cero = true; break; }
                }
                if (tiene && !cero)
                    return $"«{NombreServicio(kv.Key)}»: el primer escalón de precio debe empezar en 0." +
                           "\n\nSi el más bajo empieza en 5, las cantidades menores no tendrían precio y el sistema " +
                           "se negaría a cobrar la orden.";
            }
            return null;
        }

        // Servicios activos a los que el cobro no les llega ningún precio
        // (sin escalones y artículo de lista en cero): la recepción no los
        // puede cobrar.
        private static List<string> ServiciosSinPrecio()
        {
            // Reads the saved catalog, not the grid, and asks the pricing lookup for a price at
            // quantity 1 for each active service. Services whose price origin comes back as
            // SinPrecio are listed by name.
            var sinPrecio = new List<string>();
            try
            {
                foreach (DataRow r in LavanderiaService.ObtenerTiposServicio(soloActivos: true).Rows)
                {
                    int id = Ent(r["IdTipoServicio"], 0);
                    var (_, origen) = LavanderiaService.ObtenerTarifaConOrigen(id, null, 1m);
                    if (origen == CobroLavanderiaPlan.OrigenTarifa.SinPrecio)
                        sinPrecio.Add(Txt(r["Nombre"]));
                }
            }
            catch (Exception ex)
            {
                // On error the names found so far are returned, so the warning may be shorter than
                // it should be, but saving still succeeds.
                AppLogger.Debug("[FrmServiciosLavanderia] sin precio: " + ex.Message);
            }
            return sinPrecio;
        }

        /// <summary>
        /// Looks up the display name for a cached tier table's service id, falling back to the word
        /// "servicio" if the row is not found.
        /// </summary>
        private string NombreServicio(int id)
        {
            foreach (DataRow r in _dtSrv.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                if (r["IdTipoServicio"] != DBNull.Value && Convert.ToInt32(r["IdTipoServicio"]) == id)
                    return Txt(r["Nombre"]);
            }
            return "servicio";
        }

        // --- Eliminar --------------------------------------------------------

        private void Eliminar()
        {
            // The tier grid is the target only while it holds focus. Otherwise the focused service
            // row is the target.
            if (!RoleGuard.RequirePermission(this, "FUNC_LAV_TARIFAS")) return;
            bool enEscalones = _gridRng.ContainsFocus;

            // ¿Se está borrando un renglón que aún no existe (solo vive en
            // memoria)? No toca la BD y no hay nada que confirmar.
            bool borrandoNuevo;
            if (enEscalones)
            {
                var rT = _viewRng.GetDataRow(_viewRng.FocusedRowHandle);
                borrandoNuevo = rT != null && rT["IdRango"] == DBNull.Value;
            }
            else
            {
                var rS0 = _viewSrv.GetDataRow(_viewSrv.FocusedRowHandle);
                borrandoNuevo = rS0 != null && rS0["IdTipoServicio"] == DBNull.Value;
            }

            // Deleting a saved row writes to the database immediately and reloads, so pending
            // edits are offered for saving first. Rows that exist only in memory skip this step.
            if (!borrandoNuevo && HayCambios())
            {
                var q = XtraMessageBox.Show(
                    "Hay servicios o escalones sin guardar.\n\n¿Guardarlos antes de eliminar?",
                    "Cambios sin guardar", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (q == DialogResult.Cancel) return;
                if (q == DialogResult.Yes && !Guardar(avisar: false)) return;
            }

            // Focus is checked again here because a save above reloads the grids.
            if (_gridRng.ContainsFocus && _viewRng.FocusedRowHandle >= 0)
            {
                var r = _viewRng.GetDataRow(_viewRng.FocusedRowHandle);
                if (r == null) return;

                // Delete on a row that was never saved removes it from the table, so nothing
                // remains to write.
                if (r["IdRango"] == DBNull.Value) { r.Delete(); return; }
                if (XtraMessageBox.Show("¿Borrar este escalón de precio?", "Confirmar",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                Ejecutar("DELETE FROM dbo.LavServicioRangos WHERE IdRango = @id", Convert.ToInt32(r["IdRango"]));
                // The cached tier table is dropped and reread so the grid matches the database
                // after the delete.
                _rangosPorServicio.Remove(_idServicioActual);
                CargarRangos();
                return;
            }

            if (_viewSrv.FocusedRowHandle < 0) return;
            var rS = _viewSrv.GetDataRow(_viewSrv.FocusedRowHandle);
            if (rS == null) return;

            if (rS["IdTipoServicio"] == DBNull.Value) { rS.Delete(); return; }
            int id = Convert.ToInt32(rS["IdTipoServicio"]);
            string nombre = Txt(rS["Nombre"]);

            try
            {
                // The count of order lines that use this service decides between deleting it and
                // deactivating it.
                int usos;
                using (var cnn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.LavOrdenDetalle WHERE IdTipoServicio = @id", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    usos = Convert.ToInt32(cmd.ExecuteScalar());
                }

                if (usos > 0)
                {
                    // No se borra: ya está en partidas y se perdería ese histórico.
                    // Se desactiva, sin tocar el detalle.
                    if (XtraMessageBox.Show(
                            $"«{nombre}» se usó en {usos} partida(s), así que no se puede borrar.\n\n" +
                            "¿Desactivarlo? Deja de ofrecerse al capturar y el histórico se conserva.",
                            "No se puede borrar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

                    // Deactivation writes at once and keeps the tiers. Activo 0 also excludes the
                    // service from ServiciosSinPrecio.
                    Ejecutar("UPDATE dbo.LavTiposServicio SET Activo = 0 WHERE IdTipoServicio = @id", id);
                    CargarServicios();
                    return;
                }

                if (XtraMessageBox.Show($"¿Borrar «{nombre}» y sus escalones de precio?", "Confirmar",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                // Tiers are deleted before their service so no tier row is left pointing to a
                // deleted service. Each statement commits on its own, without a shared
                // transaction.
                Ejecutar("DELETE FROM dbo.LavServicioRangos WHERE IdTipoServicio = @id", id);
                Ejecutar("DELETE FROM dbo.LavTiposServicio WHERE IdTipoServicio = @id", id);
                CargarServicios();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo eliminar: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // --- Grid / helpers --------------------------------------------------

        private static void Col(GridView v, string campo, string caption, int ancho, string ayuda = null, string formato = null)
        {
            // Silently ignores fields the bound table lacks, which covers the columnless tier
            // table.
            var c = v.Columns[campo];
            if (c == null) return;
            c.Caption = caption;
            c.Width = ancho;
            c.Visible = true;
            if (ayuda != null) c.ToolTip = ayuda;
            // Format strings such as "n3" show 2.5 as 2.500, and "n0" shows whole days.
            if (formato != null) { c.DisplayFormat.FormatType = FormatType.Numeric; c.DisplayFormat.FormatString = formato; }
        }

        private void AplicarEditorLista(GridView v, string campo, params (object valor, string etiqueta)[] opciones)
        {
            var c = v.Columns[campo];
            if (c == null) return;
            var ri = new RepositoryItemImageComboBox();
            // Each option maps a stored value to a label. A stored value with no matching option
            // has no label to display.
            foreach (var op in opciones) ri.Items.Add(new ImageComboBoxItem(op.etiqueta, op.valor));
            _gridSrv.RepositoryItems.Add(ri);
            c.ColumnEdit = ri;
        }

        /// <summary>
        /// Opens its own connection for one parameterized statement and commits immediately,
        /// outside any transaction.
        /// </summary>
        private static void Ejecutar(string sql, int id)
        {
            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// These converters turn null and DBNull into neutral values: an empty trimmed string, 0m,
        /// the given default, or false.
        /// </summary>
        private static string Txt(object o) => o == null || o == DBNull.Value ? string.Empty : (o.ToString() ?? string.Empty).Trim();
        private static decimal Dec(object o) => o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);
        private static int Ent(object o, int def) => o == null || o == DBNull.Value ? def : Convert.ToInt32(o);
        private static bool Bit(object o) => o != null && o != DBNull.Value && Convert.ToBoolean(o);
        /// <summary>
        /// Cuts the string to at most max characters and returns shorter strings unchanged.
        /// </summary>
        private static string Recortar(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

        // --- Diseño ----------------------------------------------------------

        protected override void Dispose(bool disposing)
        {
            // The components container is the only field here that the base class does not
            // release.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: the toolbar is docked on top, and a vertical split fills the rest,
        /// with services in the upper panel (320 px) and tiers in the lower one. The toolbar is
        /// added to Controls last so it docks first and the split fills the remaining space. Event
        /// handlers are wired here, including Load, row focus and cell changes on the services
        /// view, and the five button clicks.
        /// </summary>
        private void InitializeComponent()
        {
            _flpBarra = new FlowLayoutPanel();
            _btnNuevoServicio = new SimpleButton();
            _btnNuevoEscalon = new SimpleButton();
            _btnGuardar = new SimpleButton();
            _btnEliminar = new SimpleButton();
            _btnDesdeArticulos = new SimpleButton();
            _lblAyuda = new LabelControl();
            _split = new SplitContainerControl();
            _gridSrv = new DevExpress.XtraGrid.GridControl();
            _viewSrv = new GridView();
            _gridRng = new DevExpress.XtraGrid.GridControl();
            _viewRng = new GridView();
            _flpBarra.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_split).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_split.Panel1).BeginInit();
            _split.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_split.Panel2).BeginInit();
            _split.Panel2.SuspendLayout();
            _split.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridSrv).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewSrv).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_gridRng).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_viewRng).BeginInit();
            SuspendLayout();
            //
            // _flpBarra
            //
            _flpBarra.AutoSize = true;
            _flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpBarra.Controls.Add(_btnNuevoServicio);
            _flpBarra.Controls.Add(_btnNuevoEscalon);
            _flpBarra.Controls.Add(_btnGuardar);
            _flpBarra.Controls.Add(_btnEliminar);
            _flpBarra.Controls.Add(_btnDesdeArticulos);
            _flpBarra.Controls.Add(_lblAyuda);
            _flpBarra.Dock = DockStyle.Top;
            _flpBarra.Location = new Point(0, 0);
            _flpBarra.Name = "_flpBarra";
            _flpBarra.Padding = new Padding(7, 5, 7, 3);
            _flpBarra.Size = new Size(1040, 43);
            _flpBarra.TabIndex = 0;
            //
            // _btnNuevoServicio
            //
            _btnNuevoServicio.Name = "_btnNuevoServicio";
            _btnNuevoServicio.Size = new Size(118, 27);
            _btnNuevoServicio.TabIndex = 0;
            _btnNuevoServicio.Text = "Nuevo servicio";
            _btnNuevoServicio.Click += BtnNuevoServicio_Click;
            //
            // _btnNuevoEscalon
            //
            _btnNuevoEscalon.Name = "_btnNuevoEscalon";
            _btnNuevoEscalon.Size = new Size(116, 27);
            _btnNuevoEscalon.TabIndex = 1;
            _btnNuevoEscalon.Text = "Nuevo escalón";
            _btnNuevoEscalon.Click += BtnNuevoEscalon_Click;
            //
            // _btnGuardar
            //
            _btnGuardar.Name = "_btnGuardar";
            _btnGuardar.Size = new Size(110, 27);
            _btnGuardar.TabIndex = 2;
            _btnGuardar.Text = "Guardar todo";
            _btnGuardar.Click += BtnGuardar_Click;
            //
            // _btnEliminar
            //
            _btnEliminar.Name = "_btnEliminar";
            _btnEliminar.Size = new Size(122, 27);
            _btnEliminar.TabIndex = 3;
            _btnEliminar.Text = "Eliminar renglón";
            _btnEliminar.Click += BtnEliminar_Click;
            //
            // _btnDesdeArticulos
            //
            _btnDesdeArticulos.Name = "_btnDesdeArticulos";
            _btnDesdeArticulos.Size = new Size(200, 27);
            _btnDesdeArticulos.TabIndex = 4;
            _btnDesdeArticulos.Text = "Agregar artículos existentes…";
            _btnDesdeArticulos.Click += BtnDesdeArticulos_Click;
            //
            // _lblAyuda
            //
            _lblAyuda.Appearance.Options.UseTextOptions = true;
            _lblAyuda.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblAyuda.Margin = new Padding(8, 3, 3, 3);
            _lblAyuda.Name = "_lblAyuda";
            _lblAyuda.Size = new Size(320, 32);
            _lblAyuda.TabIndex = 5;
            _lblAyuda.Text = "Arriba el servicio; abajo sus escalones de precio. Sin escalones, cobra el precio de lista de su artículo.";
            //
            // _split
            //
            _split.Dock = DockStyle.Fill;
            _split.Horizontal = false;
            _split.Location = new Point(0, 43);
            _split.Name = "_split";
            _split.Panel1.Controls.Add(_gridSrv);
            _split.Panel1.Text = "Panel1";
            _split.Panel2.Controls.Add(_gridRng);
            _split.Panel2.Text = "Panel2";
            _split.Size = new Size(1040, 577);
            _split.SplitterPosition = 320;
            _split.TabIndex = 1;
            //
            // _gridSrv
            //
            _gridSrv.Dock = DockStyle.Fill;
            _gridSrv.Location = new Point(0, 0);
            _gridSrv.MainView = _viewSrv;
            _gridSrv.Name = "_gridSrv";
            _gridSrv.Size = new Size(1040, 320);
            _gridSrv.TabIndex = 0;
            _gridSrv.ViewCollection.AddRange(new BaseView[] { _viewSrv });
            //
            // _viewSrv
            //
            _viewSrv.GridControl = _gridSrv;
            _viewSrv.Name = "_viewSrv";
            _viewSrv.OptionsView.ShowGroupPanel = false;
            _viewSrv.FocusedRowChanged += ViewSrv_FocusedRowChanged;
            _viewSrv.CellValueChanged += ViewSrv_CellValueChanged;
            //
            // _gridRng
            //
            _gridRng.Dock = DockStyle.Fill;
            _gridRng.Location = new Point(0, 0);
            _gridRng.MainView = _viewRng;
            _gridRng.Name = "_gridRng";
            _gridRng.Size = new Size(1040, 247);
            _gridRng.TabIndex = 0;
            _gridRng.ViewCollection.AddRange(new BaseView[] { _viewRng });
            //
            // _viewRng
            //
            _viewRng.GridControl = _gridRng;
            _viewRng.Name = "_viewRng";
            _viewRng.OptionsView.ShowGroupPanel = false;
            //
            // FrmServiciosLavanderia
            //
            ClientSize = new Size(1040, 620);
            Controls.Add(_split);
            Controls.Add(_flpBarra);
            Name = "FrmServiciosLavanderia";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Servicios y tarifas";
            Load += FrmServiciosLavanderia_Load;
            _flpBarra.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_split.Panel1).EndInit();
            _split.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_split.Panel2).EndInit();
            _split.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_split).EndInit();
            _split.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_gridSrv).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewSrv).EndInit();
            ((System.ComponentModel.ISupportInitialize)_gridRng).EndInit();
            ((System.ComponentModel.ISupportInitialize)_viewRng).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
