/*
 * Lists articles with a search filter, shows the focused article's data and preview image, and
 * lets the user upload, manage or delete its images. The constructor wires every button, key and
 * grid event; the form's Load runs an unfiltered CargarArticulos. Focus changes call
 * ActualizarDetalle, which fills the labels, loads the preview through CargarImagenEnPreview and
 * enables the image buttons. Each image action calls ArticulosImagenesService or an editor form,
 * then RefrescarFila reloads the grid so the image flag stays current. The actions share
 * _idArticuloActual, set by ActualizarDetalle and reset by LimpiarDetalle.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace IxriZo.Consultas.Articulos
{
    public partial class ArticulosImagenesFrm : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Id of the article in the detail panel; 0 means none is selected, and every image action
        /// and the preview double-click check this before doing anything.
        /// </summary>
        private int _idArticuloActual = 0;

        public ArticulosImagenesFrm()
        {
            InitializeComponent();

            // Refresh reruns the query with the current trimmed search text, so the active filter
            // is kept.
            btnActualizar.ItemClick  += (_, __) => CargarArticulos(txtBuscar.Text.Trim());
            btnCargarImagen.ItemClick += (_, __) => CargarImagen();
            btnGestionarFotos.ItemClick += (_, __) => GestionarFotos();
            btnEliminarImagen.ItemClick += (_, __) => EliminarImagen();
            btnCerrar.ItemClick      += (_, __) => Close();

            btnBuscar.Click  += (_, __) => CargarArticulos(txtBuscar.Text.Trim());
            // Clear empties the box and then loads with an empty criterion, which picks the
            // unfiltered query.
            btnLimpiar.Click += (_, __) => { txtBuscar.Text = string.Empty; CargarArticulos(string.Empty); };

            txtBuscar.KeyDown += (_, ev) =>
            {
                // Enter runs the same search as the Buscar button; Handled marks the key as
                // consumed by this handler.
                if (ev.KeyCode == System.Windows.Forms.Keys.Return)
                {
                    CargarArticulos(txtBuscar.Text.Trim());
                    ev.Handled = true;
                }
            };

            viewArticulos.FocusedRowChanged += (_, __) => ActualizarDetalle();
            // ActualizarDetalle is also given to GridViewHelper.ReforzarSeleccion along with the
            // view, besides the FocusedRowChanged handler above.
            IxriZo.Reportes.GridViewHelper.ReforzarSeleccion(viewArticulos, ActualizarDetalle);

            // Double-clicking a grid row opens the same file picker as the Cargar Imagen button,
            // for the focused article.
            viewArticulos.DoubleClick += (_, __) => CargarImagen();
            // Doble clic al PREVIEW → visor de imagen grande
            picImagen.DoubleClick += (_, __) =>
            {
                // The viewer gets the id and the name currently shown in the detail label, and
                // opens only when an article is selected.
                if (_idArticuloActual > 0)
                    IxriZo.Articulos.FrmVisorImagenesArticulo.Mostrar(this, _idArticuloActual, lblNombreValor.Text);
            };

            // Cargar al abrir
            this.Load += (_, __) => CargarArticulos(string.Empty);
        }

        // -------------------------------------------------------------------
        // Carga de datos
        // -------------------------------------------------------------------

        public void CargarArticulos(string criterio = "")
        {
            // One connection serves both the main query and the fallback, and is disposed when the
            // method returns.
            using var con = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            try
            {
                // An empty or whitespace criterion picks the query without WHERE, and no parameter
                // is added; "  " therefore lists every article.
                bool hayCriterio = !string.IsNullOrWhiteSpace(criterio);
                string criterioLike = IxriZo.Core.Datos.TextoBusqueda.ParametroLikeContiene(criterio.Trim());
                // precioExpr is SQL text built from the connection for alias "a" and spliced into
                // the SELECT as PrecioVenta; the user's text reaches the query only through
                // @criterio.
                string precioExpr = IxriZo.Precios.PrecioVigenteSql.DeEstaCaja(con, "a");

                // Both variants return the same columns, ordered by Nombre; TieneImagen is 'Sí'
                // when dbo.ArticulosImagenes has at least one row for the article, which the
                // Imagen column and the green row color depend on.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    hayCriterio
                    ? $@"SELECT a.IdArticulo,
                               a.Clave,
                               a.Nombre,
                               a.Descripcion,
                               {precioExpr} AS PrecioVenta,
                               ISNULL(a.Costo, 0)          AS Costo,
                               ISNULL(a.UnidadNombre, '')  AS Unidad,
                               ISNULL(a.FamiliaNombre, '') AS Familia,
                               a.Activo,
                               CASE WHEN EXISTS (SELECT 1 FROM dbo.ArticulosImagenes ai WHERE ai.IdArticulo = a.IdArticulo) THEN 'Sí' ELSE 'No' END AS TieneImagen
                        FROM vwArticulos a
                        WHERE a.Clave    LIKE @criterio
                           OR a.Nombre  LIKE @criterio
                           OR a.Descripcion LIKE @criterio
                        ORDER BY a.Nombre"
                    : $@"SELECT a.IdArticulo,
                               a.Clave,
                               a.Nombre,
                               a.Descripcion,
                               {precioExpr} AS PrecioVenta,
                               ISNULL(a.Costo, 0)          AS Costo,
                               ISNULL(a.UnidadNombre, '')  AS Unidad,
                               ISNULL(a.FamiliaNombre, '') AS Familia,
                               a.Activo,
                               CASE WHEN EXISTS (SELECT 1 FROM dbo.ArticulosImagenes ai WHERE ai.IdArticulo = a.IdArticulo) THEN 'Sí' ELSE 'No' END AS TieneImagen
                        FROM vwArticulos a
                        ORDER BY a.Nombre", con);

                if (hayCriterio) cmd.Parameters.AddWithValue("@criterio", criterioLike);

                var dt = new DataTable();
                dt = ConsultaSqlDiag.Llenar(cmd, "ArticulosImagenesFrm");
                // Adds a "Precio Neto" column for Program.IdTienda, matched on IdArticulo, before
                // binding so the grid shows it.
                PrecioNetoSqlHelper.AgregarColumnaADataTable(dt, Program.IdTienda, "IdArticulo", "Precio Neto");
                gridArticulos.DataSource = dt;
                // Runs after binding because it looks up view columns by field name and skips any
                // that are not present.
                ConfigurarColumnas();
            }
            catch (Exception ex)
            {
                // Fallback: la vista 'vwArticulos' puede no existir en todas las bases
                try
                {
                    // After any failure of the first attempt, the same load is retried against the
                    // Articulos table. Costo, Unidad and Familia become the constants 0 and '',
                    // and the search no longer matches Descripcion. Column names are unchanged, so
                    // ConfigurarColumnas and ActualizarDetalle work as before.
                    bool hayCriterio = !string.IsNullOrWhiteSpace(criterio);
                    string criterioLike = IxriZo.Core.Datos.TextoBusqueda.ParametroLikeContiene(criterio.Trim());
                    string precioExpr = IxriZo.Precios.PrecioVigenteSql.DeEstaCaja(con, "a");

                    using var cmdFallback = new Microsoft.Data.SqlClient.SqlCommand(
                        hayCriterio
                        ? $@"SELECT a.IdArticulo, a.Clave, a.Nombre, a.Descripcion,
                                   {precioExpr} AS PrecioVenta,
                                   0 AS Costo, '' AS Unidad, '' AS Familia, a.Activo,
                                   CASE WHEN EXISTS (SELECT 1 FROM dbo.ArticulosImagenes ai WHERE ai.IdArticulo = a.IdArticulo) THEN 'Sí' ELSE 'No' END AS TieneImagen
                            FROM Articulos a
                            WHERE a.Clave LIKE @criterio OR a.Nombre LIKE @criterio
                            ORDER BY a.Nombre"
                        : $@"SELECT a.IdArticulo, a.Clave, a.Nombre, a.Descripcion,
                                   {precioExpr} AS PrecioVenta,
                                   0 AS Costo, '' AS Unidad, '' AS Familia, a.Activo,
                                   CASE WHEN EXISTS (SELECT 1 FROM dbo.ArticulosImagenes ai WHERE ai.IdArticulo = a.IdArticulo) THEN 'Sí' ELSE 'No' END AS TieneImagen
                            FROM Articulos a
                            ORDER BY a.Nombre", con);

                    if (hayCriterio) cmdFallback.Parameters.AddWithValue("@criterio", criterioLike);
                    var dtFallback = new DataTable();
                    dtFallback = ConsultaSqlDiag.Llenar(cmdFallback, "ArticulosImagenesFrm");
                    PrecioNetoSqlHelper.AgregarColumnaADataTable(dtFallback, Program.IdTienda, "IdArticulo", "Precio Neto");
                    gridArticulos.DataSource = dtFallback;
                    ConfigurarColumnas();
                }
                catch
                {
                    // Reached only when the fallback also fails; the message shows the first
                    // attempt's exception, and the grid keeps its previous data source.
                    DevExpress.XtraEditors.XtraMessageBox.Show($"Error al cargar artículos: {ex.Message}",
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // -------------------------------------------------------------------
        // Configuración de columnas del grid
        // -------------------------------------------------------------------

        private void ConfigurarColumnas()
        {
            // Every column lookup is null-checked, so a result set without one of these fields is
            // skipped. IdArticulo is hidden but stays in the row, where ActualizarDetalle reads
            // it.
            if (viewArticulos.Columns["IdArticulo"] != null)
                viewArticulos.Columns["IdArticulo"].Visible = false;

            if (viewArticulos.Columns["Clave"] != null)
                viewArticulos.Columns["Clave"].Caption = "SKU";

            if (viewArticulos.Columns["Nombre"] != null)
                viewArticulos.Columns["Nombre"].Caption = "Nombre";

            if (viewArticulos.Columns["Descripcion"] != null)
                viewArticulos.Columns["Descripcion"].Caption = "Descripción";

            if (viewArticulos.Columns["PrecioVenta"] != null)
            {
                viewArticulos.Columns["PrecioVenta"].Caption = "Precio";
                viewArticulos.Columns["PrecioVenta"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                viewArticulos.Columns["PrecioVenta"].DisplayFormat.FormatString = "N2";
            }

            if (viewArticulos.Columns["Costo"] != null)
            {
                // Without cost permission the Costo column is removed from the view while its data
                // stays in the DataTable; ActualizarDetalle blanks the cost label separately.
                if (!IxriZo.Inventario.CostosVisibles.Permitido())
                    viewArticulos.Columns.Remove(viewArticulos.Columns["Costo"]);
                else
                {
                    viewArticulos.Columns["Costo"].Caption = "Costo";
                    viewArticulos.Columns["Costo"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                    viewArticulos.Columns["Costo"].DisplayFormat.FormatString = "N2";
                }
            }

            if (viewArticulos.Columns["Unidad"] != null)
                viewArticulos.Columns["Unidad"].Caption = "Unidad";

            if (viewArticulos.Columns["Familia"] != null)
                viewArticulos.Columns["Familia"].Caption = "Familia";

            if (viewArticulos.Columns["Activo"] != null)
                viewArticulos.Columns["Activo"].Caption = "Activo";

            if (viewArticulos.Columns["TieneImagen"] != null)
                viewArticulos.Columns["TieneImagen"].Caption = "Imagen";

            // Color en las filas: verde si tiene imagen
            viewArticulos.RowStyle += (s, ev) =>
            {
                // Negative handles belong to non-data rows such as group rows (the group panel is
                // enabled), which have no TieneImagen value.
                if (ev.RowHandle < 0) return;
                var cell = viewArticulos.GetRowCellValue(ev.RowHandle, "TieneImagen")?.ToString();
                if (cell == "Sí")
                    ev.Appearance.ForeColor = System.Drawing.Color.DarkGreen;
            };
        }

        // -------------------------------------------------------------------
        // Detalle y miniatura
        // -------------------------------------------------------------------

        private void ActualizarDetalle()
        {
            // A negative handle means no data row has focus, so the panel is cleared and the image
            // buttons are disabled.
            if (viewArticulos.FocusedRowHandle < 0)
            {
                LimpiarDetalle();
                return;
            }

            var row = viewArticulos.GetDataRow(viewArticulos.FocusedRowHandle);
            if (row == null) { LimpiarDetalle(); return; }

            _idArticuloActual = Convert.ToInt32(row["IdArticulo"]);

            lblClaveValor.Text   = S(row, "Clave");
            lblNombreValor.Text  = S(row, "Nombre");
            lblDescValor.Text    = S(row, "Descripcion");

            string precio = S(row, "PrecioVenta");
            // The price is read back from its string form; if it parses, it is shown with the
            // currency pattern (1234.5 becomes "$1,234.50" in a culture using comma groups and a
            // decimal point), otherwise the raw text is shown.
            if (decimal.TryParse(precio, out decimal pv))
                lblPrecioValor.Text = pv.ToString("$#,##0.00");
            else lblPrecioValor.Text = precio;

            // When costs are hidden the empty string fails TryParse, so the label is set to empty.
            string costo = IxriZo.Inventario.CostosVisibles.Permitido() ? S(row, "Costo") : string.Empty;
            if (decimal.TryParse(costo, out decimal c))
                lblCostoValor.Text = c.ToString("$#,##0.00");
            else lblCostoValor.Text = costo;

            lblUnidadValor.Text  = S(row, "Unidad");
            lblFamValor.Text     = S(row, "Familia");
            lblActivoValor.Text  = S(row, "Activo");

            // The preview must load before the Eliminar button state is set, because that state
            // reads picImagen.Image.
            CargarImagenEnPreview(_idArticuloActual);

            btnCargarImagen.Enabled  = true;
            btnGestionarFotos.Enabled = true;
            btnEliminarImagen.Enabled = picImagen.Image != null;
        }

        /// <summary>
        /// Loads the article's stored bytes through Obtener, converts them with AImage and shows
        /// either the picture or the "Sin imagen" label. The two controls share the top slot and
        /// are toggled as a pair; a null image or any exception leaves only the label visible.
        /// </summary>
        private void CargarImagenEnPreview(int idArticulo)
        {
            try
            {
                var img = IxriZo.Articulos.ArticulosImagenesService.AImage(
                    IxriZo.Articulos.ArticulosImagenesService.Obtener(idArticulo));
                if (img != null)
                {
                    picImagen.Image = img;
                    picImagen.Visible = true;
                    lblSinImagen.Visible = false;
                }
                else
                {
                    picImagen.Image = null;
                    picImagen.Visible = false;
                    lblSinImagen.Visible = true;
                }
            }
            catch { picImagen.Image = null; picImagen.Visible = false; lblSinImagen.Visible = true; }
        }

        private void LimpiarDetalle()
        {
            // Resetting the id to 0 makes every image action refuse to run until a row is focused
            // again.
            _idArticuloActual = 0;
            picImagen.Image = null;
            picImagen.Visible = false;
            lblSinImagen.Visible = true;
            lblClaveValor.Text = lblNombreValor.Text = lblDescValor.Text = string.Empty;
            lblPrecioValor.Text = lblCostoValor.Text = lblUnidadValor.Text = string.Empty;
            lblFamValor.Text = lblActivoValor.Text = string.Empty;
            btnCargarImagen.Enabled = btnGestionarFotos.Enabled = btnEliminarImagen.Enabled = false;
        }

        // -------------------------------------------------------------------
        // Cargar / eliminar imagen
        // -------------------------------------------------------------------

        private void CargarImagen()
        {
            // With no article selected the user is told to pick one and nothing else happens.
            if (_idArticuloActual <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Seleccione un artículo primero.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Seleccionar imagen del artículo",
                Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|Todos los archivos|*.*"
            };

            // Cancelling the dialog leaves the stored image and the preview as they were.
            if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;

            try
            {
                // The whole file is read into memory and passed to Guardar; the preview is then
                // reloaded from the service, so it shows what was stored rather than the local
                // file.
                byte[] bytes = System.IO.File.ReadAllBytes(dlg.FileName);
                IxriZo.Articulos.ArticulosImagenesService.Guardar(_idArticuloActual, bytes);
                CargarImagenEnPreview(_idArticuloActual);
                btnEliminarImagen.Enabled = true;
                // Reloads the grid so TieneImagen and the row color reflect the new image.
                RefrescarFila();
                DevExpress.XtraEditors.XtraMessageBox.Show("Imagen guardada correctamente.",
                    "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show($"Error al guardar la imagen: {ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void GestionarFotos()
        {
            if (_idArticuloActual <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Seleccione un artículo primero.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Editar returns whether something changed. The preview is reloaded either way, but
            // the grid reload runs only when cambio is true.
            bool cambio = IxriZo.Articulos.FrmEditarFotosArticulo.Editar(
                this, _idArticuloActual, lblNombreValor.Text);
            CargarImagenEnPreview(_idArticuloActual);
            btnEliminarImagen.Enabled = picImagen.Image != null;
            if (cambio) RefrescarFila();
        }

        private void EliminarImagen()
        {
            // Deleting requires both a selected article and a visible preview image.
            if (_idArticuloActual <= 0 || picImagen.Image == null)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("No hay imagen que eliminar.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (DevExpress.XtraEditors.XtraMessageBox.Show(
                    "¿Eliminar la imagen del artículo seleccionado?",
                    "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != System.Windows.Forms.DialogResult.Yes) return;

            try
            {
                // After the service deletes the image, the preview is cleared locally without
                // querying again.
                IxriZo.Articulos.ArticulosImagenesService.Eliminar(_idArticuloActual);
                picImagen.Image = null;
                picImagen.Visible = false;
                lblSinImagen.Visible = true;
                btnEliminarImagen.Enabled = false;
                RefrescarFila();
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show($"Error al eliminar la imagen: {ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void RefrescarFila()
        {
            // Remembers the focused row handle, reloads with the current filter, then restores
            // focus by handle, not by IdArticulo. With handle 3 and 10 rows after the reload,
            // focus returns to handle 3; with handle 5 and only 4 rows, focus is left as the
            // reload set it.
            int fila = viewArticulos.FocusedRowHandle;
            CargarArticulos(txtBuscar.Text.Trim());
            if (fila >= 0 && fila < viewArticulos.RowCount)
                viewArticulos.FocusedRowHandle = fila;
        }

        // -------------------------------------------------------------------
        // Helper
        // -------------------------------------------------------------------

        private static string S(DataRow row, string col)
        {
            // A column missing from the table gives an empty string. A DBNull value also gives an
            // empty string, since DBNull.ToString returns an empty string.
            if (!row.Table.Columns.Contains(col)) return string.Empty;
            return row[col]?.ToString() ?? string.Empty;
        }
    }
}
