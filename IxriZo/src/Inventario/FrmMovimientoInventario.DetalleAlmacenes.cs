/*
 * Builds and drives the detail grid of the inventory movement form, loads the warehouse catalog
 * into the origin and destination lookups, and looks up articles in the database. The grid is
 * bound to an in-memory DataTable, and quantity and cost edits flow through one CellValueChanged
 * handler. That handler caps return quantities, recomputes the new stock and refreshes the totals.
 * A shared _suppressCellChange flag wraps each programmatic write so that the write is not
 * processed as a user edit. Changing the movement type or the origin warehouse triggers refreshes
 * of the title band, existences and costs. Database lookups try a list of queries in order and
 * keep the first result that has a column set, logging any failures.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Datos;
using IxriZo.Core.Inventario;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Creates the detail table, binds it to the grid and styles the grid columns. Handlers are
        /// attached with +=, so this method is meant to run only once per form instance; a second
        /// call would attach every handler again.
        /// </summary>
        private void InicializarGridDetalle()
        {
            // Every captured line lives in this table; the grid only displays it. Hidden columns
            // still carry values used for returns, lots and sizes.
            _dtDetalle = new DataTable("DetalleMovimiento");
            // Vaciar el detalle reinicia las marcas de "omitir precios" y "aviso ya dado".
            _dtDetalle.TableCleared += (_, __) =>
            {
                _omitirPreciosResto = false;
                _avisoPrecioCentralDado = false;
            };
            // Both TableCleared handlers run when the table is cleared, so clearing the detail
            // also drops any line that is still being captured.
            _dtDetalle.TableCleared += (_, __) => DescartarPartidaEnCaptura();
            _dtDetalle.Columns.Add("IdArticulo", typeof(int));
            _dtDetalle.Columns.Add("Clave", typeof(string));
            _dtDetalle.Columns.Add("Nombre", typeof(string));
            _dtDetalle.Columns.Add("Cantidad", typeof(decimal));
            _dtDetalle.Columns.Add("Unidad", typeof(string));           // unidad que maneja el articulo
            _dtDetalle.Columns.Add("Costo", typeof(decimal));
            _dtDetalle.Columns.Add("PrecioVendido", typeof(decimal));   // OCULTA (devolución)
            _dtDetalle.Columns.Add("Comprado", typeof(decimal));        // OCULTA
            _dtDetalle.Columns.Add("YaDevuelto", typeof(decimal));      // OCULTA
            _dtDetalle.Columns.Add("ExistenciaActual", typeof(decimal));
            _dtDetalle.Columns.Add("ExistenciaNueva", typeof(decimal));
            _dtDetalle.Columns.Add("IdArticuloTalla", typeof(int));
            _dtDetalle.Columns.Add("Talla", typeof(string));
            _dtDetalle.Columns.Add("IdLote", typeof(int));               // lote asignado al renglón
            _dtDetalle.Columns.Add("Lote", typeof(string));              // inventario por lote (caducidades)
            _dtDetalle.Columns.Add("LoteCaducidad", typeof(DateTime));   // fecha_caducidad del lote (oculta)
            _dtDetalle.Columns.Add("LotePeps", typeof(bool));            // lote tipo PEPS (oculta)
            _dtDetalle.Columns.Add("LoteTono", typeof(string));          // TONO del lote
            _dtDetalle.Columns.Add("LoteAncho", typeof(decimal));        // ANCHO del lote
            _dtDetalle.Columns.Add("LoteEsPieza", typeof(bool));         // lote atado a una pieza exacta
            _dtDetalle.Columns.Add("PendienteAsignar", typeof(bool));

            // PopulateColumns creates one grid column for each DataTable column, so the grid's
            // field names match the table's column names used throughout this file.
            gridControlDetalle.DataSource = _dtDetalle;
            gridViewDetalle.PopulateColumns();

            // ── Columnas visibles ──

            gridViewDetalle.Columns["IdArticulo"].Visible = false;
            // The null checks keep the setup from throwing if a column is not present in the grid.
            // The unchecked columns below are treated as always present.
            if (gridViewDetalle.Columns["IdArticuloTalla"] != null)
                gridViewDetalle.Columns["IdArticuloTalla"].Visible = false;
            if (gridViewDetalle.Columns["Talla"] != null)
            {
                gridViewDetalle.Columns["Talla"].Caption = "Talla";
                gridViewDetalle.Columns["Talla"].Width = 70;
                gridViewDetalle.Columns["Talla"].OptionsColumn.AllowEdit = false;
                // Places the size column fourth among the visible columns, after the column that
                // sits at visible index 2.
                gridViewDetalle.Columns["Talla"].VisibleIndex = 3;
            }
            if (gridViewDetalle.Columns["IdLote"] != null)
                gridViewDetalle.Columns["IdLote"].Visible = false;      // enlace interno
            if (gridViewDetalle.Columns["LoteCaducidad"] != null)
                gridViewDetalle.Columns["LoteCaducidad"].Visible = false;
            if (gridViewDetalle.Columns["Lote"] != null)
            {
                gridViewDetalle.Columns["Lote"].Caption = "Lote";
                gridViewDetalle.Columns["Lote"].OptionsColumn.AllowEdit = false;
            }

            gridViewDetalle.Columns["Clave"].Caption = "Clave";
            gridViewDetalle.Columns["Clave"].Width = 100;
            gridViewDetalle.Columns["Clave"].OptionsColumn.AllowEdit = false;

            gridViewDetalle.Columns["Nombre"].Caption = "Artículo";
            gridViewDetalle.Columns["Nombre"].Width = 280;
            gridViewDetalle.Columns["Nombre"].OptionsColumn.AllowEdit = false;

            gridViewDetalle.Columns["Cantidad"].Caption = "Cantidad";
            gridViewDetalle.Columns["Cantidad"].Width = 100;
            gridViewDetalle.Columns["Cantidad"].DisplayFormat.FormatType =
                DevExpress.Utils.FormatType.Numeric;
            gridViewDetalle.Columns["Cantidad"].DisplayFormat.FormatString = "N4";

            if (gridViewDetalle.Columns["Unidad"] != null)
            {
                gridViewDetalle.Columns["Unidad"].Caption = "Unidad";
                gridViewDetalle.Columns["Unidad"].Width = 80;
                gridViewDetalle.Columns["Unidad"].OptionsColumn.AllowEdit = false;
            }

            gridViewDetalle.Columns["Costo"].Caption = "Costo unitario";
            gridViewDetalle.Columns["Costo"].Width = 90;
            gridViewDetalle.Columns["Costo"].DisplayFormat.FormatType =
                DevExpress.Utils.FormatType.Numeric;
            gridViewDetalle.Columns["Costo"].DisplayFormat.FormatString = "N2";

            if (gridViewDetalle.Columns["PrecioVendido"] != null)
            {
                var cPV = gridViewDetalle.Columns["PrecioVendido"];
                cPV.Caption = "Precio vendido";
                cPV.Width = 100;
                cPV.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                cPV.DisplayFormat.FormatString = "N2";
                cPV.OptionsColumn.AllowEdit = false;
                // PrecioVendido is formatted but hidden. It stays in the row as data for returns
                // and is not shown to the user.
                cPV.Visible = false;
            }
            // Formats and hides Comprado and YaDevuelto the same way: four decimals, read-only and
            // not visible.
            foreach (var (col, caption) in new[] {
                ("Comprado", "Comprado"), ("YaDevuelto", "Ya devuelto") })
            {
                var c = gridViewDetalle.Columns[col];
                if (c != null)
                {
                    c.Caption = caption;
                    c.Width = 90;
                    c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    c.DisplayFormat.FormatString = "N4";
                    c.OptionsColumn.AllowEdit = false;
                    c.Visible = false;
                }
            }

            gridViewDetalle.Columns["ExistenciaActual"].Caption = "Exist. Actual";
            gridViewDetalle.Columns["ExistenciaActual"].Width = 100;
            gridViewDetalle.Columns["ExistenciaActual"].DisplayFormat.FormatType =
                DevExpress.Utils.FormatType.Numeric;
            gridViewDetalle.Columns["ExistenciaActual"].DisplayFormat.FormatString = "N4";
            gridViewDetalle.Columns["ExistenciaActual"].OptionsColumn.AllowEdit = false;

            gridViewDetalle.Columns["ExistenciaNueva"].Caption = "Exist. Nueva";
            gridViewDetalle.Columns["ExistenciaNueva"].Width = 100;
            gridViewDetalle.Columns["ExistenciaNueva"].DisplayFormat.FormatType =
                DevExpress.Utils.FormatType.Numeric;
            gridViewDetalle.Columns["ExistenciaNueva"].DisplayFormat.FormatString = "N4";
            gridViewDetalle.Columns["ExistenciaNueva"].OptionsColumn.AllowEdit = false;

            gridViewDetalle.OptionsView.ShowGroupPanel = false;
            gridViewDetalle.OptionsView.ShowIndicator = true;
            // With ColumnAutoWidth on, the widths set above act as relative proportions across the
            // grid width, not as fixed pixel sizes.
            gridViewDetalle.OptionsView.ColumnAutoWidth = true;

            // Selección múltiple de renglones
            gridViewDetalle.OptionsSelection.MultiSelect = true;
            // RowSelect multi-select lets the user select several whole rows at once, for example
            // to act on them from the key handler.
            gridViewDetalle.OptionsSelection.MultiSelectMode = GridMultiSelectMode.RowSelect;

            // ── Eventos ──

            gridViewDetalle.CellValueChanged += gridViewDetalle_CellValueChanged;
            // Attached after the columns are configured, so no handler runs during setup.
            gridViewDetalle.KeyDown += GridDetalle_KeyDown;
            gridViewDetalle.DoubleClick += gridViewDetalle_DoubleClick;

            // ── Columnas extra de modo compra ──
            ConfigurarColumnasCompra();
        }

        /// <summary>
        /// Reacts only to user edits of Costo or Cantidad. Costo only refreshes the totals.
        /// Cantidad may be capped for a return, then recalculates ExistenciaNueva and the totals.
        /// </summary>
        private void gridViewDetalle_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Programmatic writes to the row set this flag, so the handler does not process its
            // own writes as new user edits.
            if (_suppressCellChange) return;

            // Cambiar el costo actualiza los totales.
            if (e.Column.FieldName == "Costo")
            {
                ActualizarTotales();
                return;
            }

            // Any other column is ignored here, including ExistenciaNueva, which this handler
            // writes itself.
            if (e.Column.FieldName != "Cantidad") return;

            if (!(gridViewDetalle.GetRow(e.RowHandle) is DataRowView drv)) return;

            // An empty cell counts as zero, both for the quantity and for the article id.
            decimal cantidad = drv["Cantidad"] == DBNull.Value
                ? 0m : Convert.ToDecimal(drv["Cantidad"]);

            int idArticulo = drv["IdArticulo"] == DBNull.Value
                ? 0 : Convert.ToInt32(drv["IdArticulo"]);

            // Devolución: la cantidad no puede exceder lo vendido; se recorta y se avisa.
            string tipoForm = cmbTipoMovimiento.Text ?? string.Empty;
            // The cap applies only when the movement type text matches OrigenDevolucion
            // case-insensitively and the article appears in _cantVendidaPorArticulo. Example: 5
            // sold and 8 typed, so the cell is reset to 5, a warning is shown, and 5 is used for
            // the stock calculation.
            if (string.Equals(tipoForm, OrigenDevolucion, StringComparison.OrdinalIgnoreCase)
                && _cantVendidaPorArticulo.TryGetValue(idArticulo, out var cantVendidaMax)
                && cantidad > cantVendidaMax)
            {
                // The corrected value is written under the suppress flag. The try/finally resets
                // the flag even if the write throws.
                _suppressCellChange = true;
                try { drv["Cantidad"] = cantVendidaMax; }
                finally { _suppressCellChange = false; }
                // The local value is updated too, so the stock calculation below uses the capped
                // quantity and not the typed one.
                cantidad = cantVendidaMax;
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    $"No puede devolver más de lo vendido ({cantVendidaMax:N4}).",
                    "Devolución", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            decimal existenciaActual = drv["ExistenciaActual"] == DBNull.Value
                ? 0m : Convert.ToDecimal(drv["ExistenciaActual"]);

            // ExistenciaNueva depends on the movement type, the current stock and the quantity. It
            // is written under the flag for the same reason as the cap above.
            _suppressCellChange = true;
            try
            {
                drv["ExistenciaNueva"] = CalcularExistenciaNueva(
                    tipoForm, existenciaActual, cantidad);
            }
            finally { _suppressCellChange = false; }

            ActualizarTotales();
        }

        /// <summary>
        /// Fills both warehouse lookups from one catalog and then applies the default origin
        /// warehouse.
        /// </summary>
        private void CargarAlmacenes()
        {
            var dtAlmacenes = ObtenerCatalogoAlmacenes();
            // Bodegas listadas = alcance de la franquicia activa.
            IxriZo.Franquicias.FranquiciaReportGuard.FiltrarCatalogoAlmacenes(dtAlmacenes, "id");
            // The emptiness check comes after the franchise filter call. The warning does not stop
            // the method, so both lookups are still configured, with an empty list.
            if (dtAlmacenes.Rows.Count == 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "No se encontraron almacenes activos.",
                    "Almacenes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            ConfigurarLookUpAlmacen(lueAlmacenOrigen, dtAlmacenes);
            // The destination lookup receives its own copy of the table, so the two lookups do not
            // share one DataTable instance.
            ConfigurarLookUpAlmacen(lueAlmacenDestino, dtAlmacenes.Copy());
            IxriZo.Inventario.AlmacenPredeterminado.Aplicar(
                lueAlmacenOrigen, dtAlmacenes, "id", IxriZo.Core.Inventario.RolAlmacen.Origen);
        }

        /// <summary>
        /// Always returns a table with exactly the columns id (int), CLAVE and DESCRIPCION, even
        /// when no query succeeds, so callers can bind it without checking its schema.
        /// </summary>
        internal static DataTable ObtenerCatalogoAlmacenes()
        {
            DataTable dt = new DataTable();
            // The queries are tried from first to last. The first three filter out inactive rows
            // and fill an empty clave with the id. The SELECT * queries return raw columns that
            // are mapped by name below.
            string[] queries =
            {
                @"SELECT IdAlmacen AS id,
                          ISNULL(NULLIF(LTRIM(RTRIM(CAST(Clave AS VARCHAR(50)))), ''), CAST(IdAlmacen AS VARCHAR(50))) AS CLAVE,
                          Nombre AS DESCRIPCION
                   FROM vwAlmacenes
                   WHERE ISNULL(Activo, 1) = 1
                   ORDER BY Nombre",
                @"SELECT IdAlmacen AS id,
                          ISNULL(NULLIF(LTRIM(RTRIM(CAST(Clave AS VARCHAR(50)))), ''), CAST(IdAlmacen AS VARCHAR(50))) AS CLAVE,
                          Nombre AS DESCRIPCION
                   FROM Almacenes
                   WHERE ISNULL(Activo, 1) = 1
                   ORDER BY Nombre",
                @"SELECT idAlmacen AS id,
                          ISNULL(NULLIF(LTRIM(RTRIM(CAST(clave AS VARCHAR(50)))), ''), CAST(idAlmacen AS VARCHAR(50))) AS CLAVE,
                          Nombre AS DESCRIPCION
                   FROM almacenes
                   ORDER BY Nombre",
                @"SELECT * FROM Almacenes",
                @"SELECT * FROM almacenes"
            };

            // Each query opens its own connection. The first result that has any columns ends the
            // loop, even if it has no rows. A query that throws is logged at debug level, and the
            // next query is tried.
            foreach (string query in queries)
            {
                try
                {
                    using (SqlConnection conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        dt = new DataTable();
                        new SqlDataAdapter(cmd).Fill(dt);
                        if (dt.Columns.Count > 0) break;
                    }
                }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmMovimientoInventario] " + ex.Message); }
            }

            // Nunca devolver sin columnas.

            DataTable normalized = new DataTable();
            normalized.Columns.Add("id", typeof(int));
            normalized.Columns.Add("CLAVE", typeof(string));
            normalized.Columns.Add("DESCRIPCION", typeof(string));

            // When every query failed, dt has no columns, and the empty normalized table is
            // returned.
            if (dt.Columns.Count == 0) return normalized;

            // Detect actual column names
            string colId = BuscarColumna(dt, "id", "IdAlmacen", "idAlmacen", "Id", "id_almacen");
            string colClave = BuscarColumna(dt, "CLAVE", "Clave", "clave", "Codigo", "codigo");
            string colDesc = BuscarColumna(dt, "DESCRIPCION", "Descripcion", "descripcion",
                "Nombre", "nombre", "Almacen", "almacen");

            // Rows cannot be built without an id column and a name column. The clave column is
            // optional and falls back to the id.
            if (string.IsNullOrWhiteSpace(colId) || string.IsNullOrWhiteSpace(colDesc))
                return normalized;

            foreach (DataRow row in dt.Rows)
            {
                // Rows whose id is null or not an integer are skipped. DBNull converts to an empty
                // string, which fails TryParse.
                if (!int.TryParse(row[colId]?.ToString(), out int id)) continue;

                string nombre = row[colDesc]?.ToString() ?? string.Empty;
                // Rows with a blank name are skipped, so each lookup entry has visible text.
                if (string.IsNullOrWhiteSpace(nombre)) continue;

                string clave = string.IsNullOrWhiteSpace(colClave)
                    ? id.ToString()
                    : row[colClave]?.ToString() ?? string.Empty;

                // A blank clave is replaced by the id. Example: id 7 with clave "  " becomes CLAVE
                // "7".
                if (string.IsNullOrWhiteSpace(clave))
                    clave = id.ToString();

                DataRow nr = normalized.NewRow();
                nr["id"] = id;
                nr["CLAVE"] = clave;
                nr["DESCRIPCION"] = nombre;
                normalized.Rows.Add(nr);
            }

            return normalized;
        }

        /// <summary>
        /// Busca el nombre real de una columna probando nombres candidatos (a veces vienen
        /// como Clave/Nombre/IdAlmacen, otras como CLAVE/DESCRIPCION/id). Devuelve null si no existe.
        /// </summary>
        private static string BuscarColumna(DataTable dt, params string[] candidatos)
        {
            // Candidates are tried in the order given, comparing names case-insensitively, and the
            // real spelling of the column is returned. For the first query, "id" matches the
            // column id directly. For SELECT * with a column named IdAlmacen, the "IdAlmacen"
            // candidate matches it.
            foreach (string nombre in candidatos)
            {
                DataColumn col = dt.Columns.Cast<DataColumn>()
                    .FirstOrDefault(c => string.Equals(c.ColumnName, nombre, StringComparison.OrdinalIgnoreCase));
                if (col != null) return col.ColumnName;
            }
            return null;
        }

        /// <summary>
        /// Uses the id column as the value and DESCRIPCION as the displayed text. Clearing the
        /// columns first keeps repeated calls from adding duplicate popup columns.
        /// </summary>
        private static void ConfigurarLookUpAlmacen(DevExpress.XtraEditors.LookUpEdit lue, DataTable dt)
        {
            lue.Properties.DataSource = dt;
            lue.Properties.ValueMember = "id";
            lue.Properties.DisplayMember = "DESCRIPCION";
            lue.Properties.NullText = "[Seleccione almacén]";
            lue.Properties.ShowHeader = true;
            // HideTextEditor hides the text box, so a warehouse is chosen from the list and not
            // typed as free text.
            lue.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            lue.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoComplete;
            lue.Properties.Columns.Clear();
            lue.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo(
                "CLAVE", "Clave", 80));
            lue.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo(
                "DESCRIPCION", "Almacén", 250));
            lue.Properties.PopupWidth = 380;
        }

        /// <summary>
        /// Runs each (Sql, Parametros) pair in order on a fresh connection and returns the first
        /// result that has columns, even one with zero rows. Only an exception moves on to the next
        /// query.
        /// </summary>
        private DataTable EjecutarConsultaConFallback(
            (string Sql, Action<SqlCommand> Parametros)[] consultas)
        {
            foreach (var item in consultas)
            {
                try
                {
                    using (SqlConnection conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                    using (SqlCommand cmd = new SqlCommand(item.Sql, conn))
                    {
                        // A null Parametros means the query takes no parameters.
                        item.Parametros?.Invoke(cmd);
                        DataTable dt = new DataTable();
                        new SqlDataAdapter(cmd).Fill(dt);
                        if (dt.Columns.Count > 0)
                            return dt;
                    }
                }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[FrmMovimientoInventario] " + ex.Message); }
            }

            // When every query fails, the result has no columns at all, unlike
            // ObtenerCatalogoAlmacenes. Callers must handle a table without columns.
            return new DataTable();
        }

        /// <summary>
        /// Searches articles in three sources, in order: vwArticulos, then vw_articulos, then the
        /// Articulos table. A blank criterion lists every article from the chosen source.
        /// </summary>
        private DataTable BuscarArticulosConFallback(string criterio)
        {
            bool hayFiltro = !string.IsNullOrWhiteSpace(criterio);
            // Búsquedas literales (% y _ no son comodín).
            string like = TextoBusqueda.ParametroLikeContiene(criterio.Trim());

            // El nombre del artículo respeta la configuración de texto del artículo.
            string expr = IxriZo.Articulos.TextoArticuloConfig.ExpresionSql("a.");

            // Each source has a filtered form and an unfiltered form. The parameter action is
            // attached only when there is a filter, because the unfiltered SQL has no @criterio.
            // Only the Articulos fallback limits results to active rows and to 300 rows.
            return EjecutarConsultaConFallback(new[]
            {
                (
                    hayFiltro
                    ? $@"SELECT a.IdArticulo,
                                  ISNULL(a.Clave, '') AS Clave,
                                  {expr} AS Nombre
                           FROM vwArticulos a
                           WHERE a.Clave LIKE @criterio
                              OR a.Nombre LIKE @criterio
                              OR a.Descripcion LIKE @criterio
                              OR a.CodigoBarras LIKE @criterio
                           ORDER BY Nombre"
                    : $@"SELECT a.IdArticulo,
                                  ISNULL(a.Clave, '') AS Clave,
                                  {expr} AS Nombre
                           FROM vwArticulos a
                           ORDER BY Nombre",
                    hayFiltro
                    ? new Action<SqlCommand>(c => c.Parameters.AddWithValue("@criterio", like))
                    : null
                ),
                (
                    hayFiltro
                    ? $@"SELECT a.IdArticulo,
                                  ISNULL(a.Clave, '') AS Clave,
                                  {expr} AS Nombre
                           FROM vw_articulos a
                           WHERE a.Clave LIKE @criterio
                              OR a.Nombre LIKE @criterio
                              OR a.Descripcion LIKE @criterio
                              OR a.CodigoBarras LIKE @criterio
                           ORDER BY Nombre"
                    : $@"SELECT a.IdArticulo,
                                  ISNULL(a.Clave, '') AS Clave,
                                  {expr} AS Nombre
                           FROM vw_articulos a
                           ORDER BY Nombre",
                    hayFiltro
                    ? new Action<SqlCommand>(c => c.Parameters.AddWithValue("@criterio", like))
                    : null
                ),
                (
                    hayFiltro
                    ? $@"SELECT TOP 300 a.IdArticulo,
                                  ISNULL(a.Clave, '') AS Clave,
                                  {expr} AS Nombre
                           FROM Articulos a
                           WHERE ISNULL(a.Activo, 1) = 1
                             AND (a.Clave LIKE @criterio
                               OR a.Nombre LIKE @criterio
                               OR a.Descripcion LIKE @criterio
                               OR a.CodigoBarras LIKE @criterio)
                           ORDER BY Nombre"
                    : $@"SELECT TOP 300 a.IdArticulo,
                                  ISNULL(a.Clave, '') AS Clave,
                                  {expr} AS Nombre
                           FROM Articulos a
                           WHERE ISNULL(a.Activo, 1) = 1
                           ORDER BY Nombre",
                    hayFiltro
                    ? new Action<SqlCommand>(c => c.Parameters.AddWithValue("@criterio", like))
                    : null
                )
            });
        }

        /// <summary>
        /// Looks up at most one article whose trimmed clave or trimmed barcode equals the trimmed
        /// SKU. The three sources are tried in the same order as the search above. A null SKU is
        /// searched as an empty string.
        /// </summary>
        private DataTable BuscarArticuloPorSkuConFallback(string sku)
        {
            // El código de barras puede guardarse con espacios al final:
            // se compara recortado. Match por clave O por código de barras.
            string skuNormalizado = sku?.Trim() ?? string.Empty;
            // The name falls back to Descripcion when Nombre is null or empty. Example: Nombre ''
            // and Descripcion 'Tornillo' gives 'Tornillo'. If both are null, the result is ''.
            return EjecutarConsultaConFallback(new[]
            {
                (@"SELECT TOP 1 IdArticulo,
                             ISNULL(Clave, '') AS Clave,
                             ISNULL(NULLIF(Nombre, ''), ISNULL(Descripcion, '')) AS Nombre
                      FROM vwArticulos
                      WHERE LTRIM(RTRIM(ISNULL(Clave, ''))) = @sku
                         OR LTRIM(RTRIM(ISNULL(CodigoBarras, ''))) = @sku",
                    new Action<SqlCommand>(c => c.Parameters.AddWithValue("@sku", skuNormalizado))),
                (@"SELECT TOP 1 IdArticulo,
                             ISNULL(Clave, '') AS Clave,
                             ISNULL(NULLIF(Nombre, ''), ISNULL(Descripcion, '')) AS Nombre
                      FROM vw_articulos
                      WHERE LTRIM(RTRIM(ISNULL(Clave, ''))) = @sku
                         OR LTRIM(RTRIM(ISNULL(CodigoBarras, ''))) = @sku",
                    new Action<SqlCommand>(c => c.Parameters.AddWithValue("@sku", skuNormalizado))),
                (@"SELECT TOP 1 IdArticulo,
                             ISNULL(Clave, '') AS Clave,
                             ISNULL(NULLIF(Nombre, ''), ISNULL(Descripcion, '')) AS Nombre
                      FROM Articulos
                      WHERE LTRIM(RTRIM(ISNULL(Clave, ''))) = @sku
                         OR LTRIM(RTRIM(ISNULL(CodigoBarras, ''))) = @sku",
                    new Action<SqlCommand>(c => c.Parameters.AddWithValue("@sku", skuNormalizado)))
            });
        }

        // ── Tipos de movimiento ──

        private void ActualizarBandaTipo()
        {
            // Sets the title text and the band colors from the current movement type. While a
            // document is loaded for viewing, the text is prefixed with CONSULTA and the folio.
            string tipo = cmbTipoMovimiento.Text ?? string.Empty;
            string desc = DireccionMovimiento.Banda(tipo);
            lblTitulo.Text = _consultaCargada
                ? "CONSULTA " + _docConsultado?.Folio + " · " + desc
                : desc;

            // Banda con color semántico por sentido
            // (entrada = bueno, salida = malo, resto = neutro).
            // Siempre BackColor + ForeColor juntos sobre los tonos suaves.
            var (bg, fg) = IxriZo.Helpers.ColorSemantico.Suave(
                DireccionMovimiento.De(tipo) switch
                {
                    DireccionMovimiento.Sentido.Entra => IxriZo.Helpers.ColorSemantico.Bueno,
                    DireccionMovimiento.Sentido.Sale  => IxriZo.Helpers.ColorSemantico.Malo,
                    _                                    => IxriZo.Helpers.ColorSemantico.Neutro
                });
            // Both Use flags must be set for the appearance colors to override the default look of
            // the label.
            lblTitulo.Appearance.BackColor = bg;
            lblTitulo.Appearance.ForeColor = fg;
            lblTitulo.Appearance.Options.UseBackColor = true;
            lblTitulo.Appearance.Options.UseForeColor = true;
            lblTitulo.Padding = new Padding(10, 3, 10, 3);
        }

        /// <summary>
        /// Each of these refreshes reads the newly selected type from cmbTipoMovimiento.Text.
        /// RecalcularExistenciasNuevas is included because ExistenciaNueva depends on the type.
        /// </summary>
        private void cmbTipoMovimiento_SelectedIndexChanged(object sender, EventArgs e)
        {
            ActualizarBandaTipo();
            RefrescarFolioPrevio();
            ActualizarVisibilidadDestino();
            ActualizarConfiguracionEntidadMovimiento();
            RecalcularExistenciasNuevas();
            AplicarVistaCompra();
        }

        /// <summary>
        /// Stock and cost both depend on the origin warehouse, so all three refreshes run whenever
        /// the warehouse changes.
        /// </summary>
        private void lueAlmacenOrigen_EditValueChanged(object sender, EventArgs e)
        {
            ActualizarExistenciaArticuloBuscar();
            RecalcularExistenciasNuevas();
            RefrescarCostosGridPorAlmacen();
        }

        /// <summary>
        /// Al cambiar el almacén origen, las partidas capturadas se conservan y
        /// su costo se reevalúa contra el almacén nuevo.
        /// </summary>
        private void RefrescarCostosGridPorAlmacen()
        {
            // Returns early when there are no lines, when the document fixes the cost, or when no
            // valid origin warehouse is selected (id of 0 or less).
            if (_dtDetalle.Rows.Count == 0) return;
            // Cuando el costo lo fija el documento, no se toca.
            if (CostoLoFijaElDocumento(cmbTipoMovimiento.Text)) return;
            int idAlmacen = ObtenerIdAlmacenOrigenSeguro();
            if (idAlmacen <= 0) return;

            // The flag is raised around all the cost writes, and the totals are recomputed once
            // after the loop instead of once for each row.
            _suppressCellChange = true;
            try
            {
                foreach (DataRow dr in _dtDetalle.Rows)
                {
                    int idArt = dr["IdArticulo"] == DBNull.Value
                        ? 0 : Convert.ToInt32(dr["IdArticulo"]);
                    if (idArt <= 0) continue;

                    // Only a positive cost replaces the current one. Example: a lookup that
                    // returns 0 for the new warehouse keeps the cost already on the line.
                    decimal costoNuevo = ObtenerCostoArticulo(idArt, idAlmacen, null);
                    if (costoNuevo > 0m)
                        dr["Costo"] = costoNuevo;
                }
            }
            finally { _suppressCellChange = false; }

            // Repaints the grid after the DataRow writes. ActualizarTotales then sums the new
            // costs.
            gridControlDetalle.RefreshDataSource();
            ActualizarTotales();
        }

        /// <summary>
        /// Keeps the selected article only while the text still matches its clave.
        /// </summary>
        private void lueArticuloBuscar_EditValueChanged(object sender, EventArgs e)
        {
            string textoActual = (lueArticuloBuscar.Text ?? string.Empty).Trim();
            string claveSeleccionada = (_claveArticuloSeleccionado ?? string.Empty).Trim();

            // The comparison is trimmed and case-insensitive. Example: with clave "AB12" selected,
            // the text "ab12" keeps the selection, but "AB1" clears it.
            if (_idArticuloSeleccionado > 0 &&
                !string.Equals(textoActual, claveSeleccionada, StringComparison.OrdinalIgnoreCase))
            {
                LimpiarArticuloSeleccionado();
            }

            // Runs whether or not the selection was cleared, so the shown stock always matches the
            // current state.
            ActualizarExistenciaArticuloBuscar();
        }
    }
}
