/*
 * Searches stored quotations by date range, folio, client, status and store, shows the lines of
 * the focused quotation, and lets the user pick one or delete it. Load fills the status list and
 * store lookup, then runs a first search. BuscarCotizaciones builds one parameterised query from
 * whichever filters are set, binds the result, focuses the first row and loads its lines. Each
 * later change of focused row reloads the lines through CargarDetalle. Two flags ensure each
 * grid's captions and formats are applied once per binding, and Limpiar resets them. A pick stores
 * the id in CotizacionIdSeleccionada and closes with DialogResult.OK.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Datos;
using IxriZo.Helpers;

namespace IxriZo.Ventas
{
    public partial class BuscarCotizacionFrm : XtraForm
    {
        /// <summary>
        /// Stays -1 unless SeleccionarCotizacion succeeds, which sets it just before closing with
        /// DialogResult.OK. A caller that sees Cancel should ignore it.
        /// </summary>
        public int CotizacionIdSeleccionada { get; private set; } = -1;

        /// <summary>
        /// True once the quotations grid has its captions, widths and formats. Reset by Limpiar so
        /// that the next bind styles the new columns again.
        /// </summary>
        private bool _columnasCotizacionesConfiguradas = false;
        /// <summary>
        /// Same role for the lines grid. It is also reset on every search, because each search
        /// clears the lines grid before binding new lines.
        /// </summary>
        private bool _columnasDetalleConfiguradas      = false;

        /// <summary>
        /// Created in Load with the folio box, the quotations view, the selection callback and a
        /// cancel callback. The form keeps the reference for its lifetime.
        /// </summary>
        private IxriZo.Helpers.BuscadorKeyboardHelper _keyboardHelper;

        public BuscarCotizacionFrm()
        {
            InitializeComponent();
        }

        private void BuscarCotizacionFrm_Load(object sender, EventArgs e)
        {
            // Fechas por defecto: último mes
            DateTime ahora = IxriZo.Configuracion.HorarioSistema.Ahora();
            // Example: if Ahora gives 15 March at 10:40, the range is 14 February 00:00 to 15
            // March 00:00. Limpiar applies the same defaults.
            dtFechaDesde.EditValue = ahora.Date.AddDays(-30);
            dtFechaHasta.EditValue = ahora.Date;

            // Index 0 is the "(Todas)" entry. BuscarCotizaciones only adds a status filter when
            // SelectedIndex is greater than 0, and it then sends the item text ("Vigente" or
            // "Convertida") as the value.
            cmbEstado.Properties.Items.Add("(Todas)");
            cmbEstado.Properties.Items.Add("Vigente");
            cmbEstado.Properties.Items.Add("Convertida");
            cmbEstado.SelectedIndex = 1; // Vigente por defecto

            // The store lookup must be filled first, because the first search reads
            // lkeTienda.Visible and its EditValue.
            CargarTiendasCombo();
            BuscarCotizaciones();

            // Inicializar helper de teclado
            _keyboardHelper = new IxriZo.Helpers.BuscadorKeyboardHelper(
                txtFolio,
                gridViewCotizaciones,
                SeleccionarCotizacion,
                () => { DialogResult = DialogResult.Cancel; Close(); }
            );

            // Mostrar hint cuando hay una fila enfocada
            gridViewCotizaciones.FocusedRowChanged += (_, _) =>
            {
                // This lambda runs in addition to the designer-wired FocusedRowChanged handler, so
                // a row change both reloads the lines and replaces the result count with this key
                // hint.
                if (gridViewCotizaciones.FocusedRowHandle >= 0)
                    lblResultados.Text = "↑↓ Navegar  |  Enter Seleccionar  |  Esc Volver a buscar  |  Supr Eliminar";
            };

            // Focus starts in the folio box.
            txtFolio.Focus();
        }

        /// <summary>
        /// Fills the store lookup with a first row of -1 for all stores, followed by every active
        /// store in name order.
        /// </summary>
        private void CargarTiendasCombo()
        {
            // Any failure hides the label and the lookup. Searches then skip the store filter,
            // because they check lkeTienda.Visible.
            try
            {
                using (SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(CargarTiendasCombo)))
                using (SqlCommand cmd = new SqlCommand("SELECT IdTienda, Nombre FROM Tiendas WHERE Activo = 1 ORDER BY Nombre", conn))
                {
                    DataTable dt = new DataTable();
                    new SqlDataAdapter(cmd).Fill(dt);

                    DataTable combo = new DataTable();
                    combo.Columns.Add("IdTienda", typeof(int));
                    combo.Columns.Add("Nombre",   typeof(string));
                    // -1 stands for all stores. The search filters only on ids above 0, so this
                    // row, like a null value, returns quotations from every store.
                    combo.Rows.Add(-1, "(Todas las tiendas)");
                    foreach (DataRow row in dt.Rows)
                        combo.Rows.Add(row["IdTienda"], row["Nombre"]);

                    lkeTienda.Properties.DataSource    = combo;
                    lkeTienda.Properties.DisplayMember = "Nombre";
                    lkeTienda.Properties.ValueMember   = "IdTienda";
                    lkeTienda.Properties.ShowHeader    = false;
                    lkeTienda.Properties.ShowFooter    = false;
                    lkeTienda.Properties.Columns.Clear();
                    // Only the name column is shown in the drop-down. The id stays the value
                    // member.
                    lkeTienda.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Tienda", 200));

                    // The form opens on the program's current store when Program.IdTienda is above
                    // 0. Otherwise it opens on the all-stores row.
                    int defaultId = Program.IdTienda > 0 ? Program.IdTienda : -1;
                    lkeTienda.EditValue = defaultId;
                }
            }
            catch
            {
                lblTienda.Visible  = false;
                lkeTienda.Visible  = false;
            }
        }

        /// <summary>
        /// KeyPreview is set in the designer, so these keys reach the form before the focused
        /// control.
        /// </summary>
        private void BuscarCotizacionFrm_KeyDown(object sender, KeyEventArgs e)
        {
            // F5 searches from anywhere on the form, the same as the Buscar button.
            if (e.KeyCode == Keys.F5)
            {
                BuscarCotizaciones();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Delete && gridControlCotizaciones.ContainsFocus)
            {
                EliminarCotizacionSeleccionada();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Enter && txtCliente.Focused)
            {
                BuscarCotizaciones();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape
                     && !txtFolio.ContainsFocus
                     && !gridControlCotizaciones.ContainsFocus)
            {
                Close();
                e.Handled = true;
            }
        }

        private void btnBuscar_Click(object sender, EventArgs e)
        {
            BuscarCotizaciones();
        }

        /// <summary>
        /// Each call opens its own connection. A failure at any step is logged and shown in a
        /// message box, and the grids keep their previous contents.
        /// </summary>
        private void BuscarCotizaciones()
        {
            try
            {
                using (SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(BuscarCotizaciones)))
                {
                    StringBuilder sql = new StringBuilder();

                    // The result is capped at 200 rows. With the ORDER BY below, these are the 200
                    // newest matches by date, with ties broken by higher id.
                    sql.AppendLine("SELECT TOP 200");
                    sql.AppendLine("  c.IdCotizacion,");
                    sql.AppendLine("  c.Folio,");
                    sql.AppendLine("  c.Fecha,");
                    sql.AppendLine("  c.Hora,");
                    // Quotations with no client appear as 'Público General'. A client filter
                    // compares cl.Nombre, which is NULL for those rows, so they never match once
                    // client text is entered.
                    sql.AppendLine("  ISNULL(cl.Nombre, 'Público General') AS Cliente,");
                    sql.AppendLine("  ISNULL(u.Nombre, '')                 AS Usuario,");
                    sql.AppendLine("  c.Subtotal,");
                    sql.AppendLine("  c.Descuento,");
                    sql.AppendLine("  c.IVA,");
                    sql.AppendLine("  c.Total,");
                    sql.AppendLine("  c.Estado,");
                    sql.AppendLine("  c.Observaciones");
                    sql.AppendLine("FROM Cotizaciones c");
                    sql.AppendLine("LEFT JOIN Clientes cl ON c.IdCliente = cl.IdCliente");
                    sql.AppendLine("LEFT JOIN Usuarios u  ON c.IdUsuario = u.IdUsuario");
                    // The always-true condition lets every optional filter below start with AND,
                    // whether or not an earlier filter was added.
                    sql.AppendLine("WHERE 1=1");

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;

                        // An empty DateEdit can hold null or DBNull, so both are checked. Either
                        // date can be left empty for an open-ended range.
                        if (dtFechaDesde.EditValue != null && dtFechaDesde.EditValue != DBNull.Value)
                        {
                            sql.AppendLine("  AND c.Fecha >= @FechaDesde");
                            // .Date drops the time of day. The bounds are sent as midnight values.
                            cmd.Parameters.AddWithValue("@FechaDesde", Convert.ToDateTime(dtFechaDesde.EditValue).Date);
                        }

                        if (dtFechaHasta.EditValue != null && dtFechaHasta.EditValue != DBNull.Value)
                        {
                            sql.AppendLine("  AND c.Fecha <= @FechaHasta");
                            cmd.Parameters.AddWithValue("@FechaHasta", Convert.ToDateTime(dtFechaHasta.EditValue).Date);
                        }

                        string folio = txtFolio.Text.Trim();
                        if (!string.IsNullOrEmpty(folio))
                        {
                            sql.AppendLine("  AND c.Folio LIKE @Folio");
                            // The user's text goes into the parameter value, built by
                            // TextoBusqueda.ParametroLikeContiene, and is not placed in the SQL
                            // text.
                            cmd.Parameters.AddWithValue("@Folio",     TextoBusqueda.ParametroLikeContiene(folio));
                        }

                        string cliente = txtCliente.Text.Trim();
                        if (!string.IsNullOrEmpty(cliente))
                        {
                            sql.AppendLine("  AND cl.Nombre LIKE @Cliente");
                            cmd.Parameters.AddWithValue("@Cliente",   TextoBusqueda.ParametroLikeContiene(cliente));
                        }

                        if (cmbEstado.SelectedIndex > 0)
                        {
                            sql.AppendLine("  AND c.Estado = @Estado");
                            cmd.Parameters.AddWithValue("@Estado", cmbEstado.Text);
                        }

                        // The pattern match needs EditValue to hold a boxed int. A null value, or
                        // the -1 all-stores row, adds no filter.
                        if (lkeTienda.Visible && lkeTienda.EditValue is int tiendaSel)
                        {
                            if (tiendaSel > 0)
                            {
                                sql.AppendLine("  AND c.IdTienda = @IdTienda");
                                cmd.Parameters.AddWithValue("@IdTienda", tiendaSel);
                            }
                        }

                        // When the per-scope setting is on and dbo.Cotizaciones has a Vendida
                        // column, quotations marked sold are hidden. NULL counts as not sold. The
                        // column check runs only when the setting is on, and each of the two
                        // helpers opens its own connection.
                        if (VenderSoloUnaVezActivo() && ColumnaExisteEnCotizaciones("Vendida"))
                        {
                            sql.AppendLine("  AND ISNULL(c.Vendida, 0) = 0");
                        }

                        sql.AppendLine("ORDER BY c.Fecha DESC, c.IdCotizacion DESC");

                        cmd.CommandText = sql.ToString();

                        DataTable dt = new DataTable("Cotizaciones");
                        new SqlDataAdapter(cmd).Fill(dt);

                        gridControlCotizaciones.DataSource = dt;

                        // Columns exist only after a data source is bound. The styling is
                        // therefore applied after the first bind that yields columns, and not
                        // again until the flag is reset.
                        if (!_columnasCotizacionesConfiguradas && gridViewCotizaciones.Columns.Count > 0)
                        {
                            ConfigurarColumnasCotizaciones();
                            _columnasCotizacionesConfiguradas = true;
                        }

                        lblResultados.Text = $"{dt.Rows.Count} cotización(es) encontrada(s)";

                        // Old lines are cleared so they never show under a new result set. The
                        // flag is reset so the next lines binding is styled again.
                        gridControlDetalle.DataSource = null;
                        _columnasDetalleConfiguradas  = false;

                        // Focusing row 0 and calling CargarDetalle directly means the lines load
                        // even when row 0 was already focused and no focus-change event fires.
                        // With zero rows, the lines grid stays empty.
                        if (gridViewCotizaciones.RowCount > 0)
                        {
                            gridViewCotizaciones.FocusedRowHandle = 0;
                            CargarDetalle();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar(
                    "BuscarCotizacionFrm.BuscarCotizaciones",
                    ex);
                XtraMessageBox.Show("Error al buscar cotizaciones: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The id column is hidden with width 0 but stays in the view. Selection, deletion and the
        /// lines lookup all read it from the focused row.
        /// </summary>
        private void ConfigurarColumnasCotizaciones()
        {
            ConfigurarColumna(gridViewCotizaciones, "IdCotizacion", "",           0,   false);
            ConfigurarColumna(gridViewCotizaciones, "Folio",        "Folio",      130, true);
            ConfigurarColumna(gridViewCotizaciones, "Fecha",        "Fecha",       90, true, "dd/MM/yyyy");
            ConfigurarColumna(gridViewCotizaciones, "Hora",         "Hora",        70, true);
            ConfigurarColumna(gridViewCotizaciones, "Cliente",      "Cliente",    200, true);
            ConfigurarColumna(gridViewCotizaciones, "Usuario",      "Usuario",    120, true);
            ConfigurarColumna(gridViewCotizaciones, "Subtotal",     "Subtotal",    90, true, "N2");
            ConfigurarColumna(gridViewCotizaciones, "Descuento",    "Descuento",   80, true, "N2");
            ConfigurarColumna(gridViewCotizaciones, "IVA",          "IVA",         80, true, "N2");
            ConfigurarColumna(gridViewCotizaciones, "Total",        "Total",      100, true, "N2");
            ConfigurarColumna(gridViewCotizaciones, "Estado",       "Estado",      80, true);
            ConfigurarColumna(gridViewCotizaciones, "Observaciones","Observaciones",150,true);

            // The footer is switched on in the designer. This adds a running sum of Total over the
            // rows shown, formatted like "Total: 1,234.50".
            var colTotal = gridViewCotizaciones.Columns["Total"];
            if (colTotal != null)
            {
                colTotal.SummaryItem.SummaryType   = DevExpress.Data.SummaryItemType.Sum;
                colTotal.SummaryItem.DisplayFormat = "Total: {0:N2}";
            }
        }

        /// <summary>
        /// The three id columns are hidden but remain in the bound table. Line, SKU, name and the
        /// money columns are shown.
        /// </summary>
        private void ConfigurarColumnasDetalle()
        {
            ConfigurarColumna(gridViewDetalle, "IdDetalleCotizacion", "",            0,   false);
            ConfigurarColumna(gridViewDetalle, "IdCotizacion",        "",            0,   false);
            ConfigurarColumna(gridViewDetalle, "IdArticulo",          "",            0,   false);
            ConfigurarColumna(gridViewDetalle, "Linea",               "#",          40,   true);
            ConfigurarColumna(gridViewDetalle, "Clave",               "SKU",       100,   true);
            ConfigurarColumna(gridViewDetalle, "ArticuloNombre",      "Artículo",  280,   true);
            ConfigurarColumna(gridViewDetalle, "Cantidad",            "Cantidad",   80,   true, "N2");
            ConfigurarColumna(gridViewDetalle, "PrecioUnitario",      "Precio Unit.",100,  true, "N2");
            ConfigurarColumna(gridViewDetalle, "Descuento",           "Descuento",  80,   true, "N2");
            ConfigurarColumna(gridViewDetalle, "Subtotal",            "Subtotal",   90,   true, "N2");
            ConfigurarColumna(gridViewDetalle, "IVA",                 "IVA",        80,   true, "N2");
            ConfigurarColumna(gridViewDetalle, "Total",               "Total",     100,   true, "N2");
        }

        /// <summary>
        /// A field missing from the view is skipped, so one list works with any query shape. The
        /// format picks the type. "N2" or any text starting with N or C is numeric, and anything
        /// else, such as "dd/MM/yyyy", is treated as a date-time. An empty format leaves the
        /// display format unchanged.
        /// </summary>
        private static void ConfigurarColumna(GridView view, string fieldName,
            string caption, int width, bool visible, string format = "")
        {
            GridColumn col = view.Columns[fieldName];
            if (col == null) return;
            col.Caption = caption;
            col.Width   = width;
            col.Visible = visible;
            if (!string.IsNullOrEmpty(format))
            {
                if (format.StartsWith("N") || format.StartsWith("C"))
                {
                    col.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.Numeric;
                    col.DisplayFormat.FormatString = format;
                }
                else
                {
                    col.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.DateTime;
                    col.DisplayFormat.FormatString = format;
                }
            }
        }

        private void gridViewCotizaciones_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            CargarDetalle();
        }

        /// <summary>
        /// With no focused row, the lines grid is cleared. A null id returns early and leaves
        /// whatever lines are already shown.
        /// </summary>
        private void CargarDetalle()
        {
            if (gridViewCotizaciones.FocusedRowHandle < 0)
            {
                gridControlDetalle.DataSource = null;
                return;
            }

            object val = gridViewCotizaciones.GetFocusedRowCellValue("IdCotizacion");
            if (val == null || val == DBNull.Value) return;

            int idCotizacion = Convert.ToInt32(val);

            try
            {
                // Lookup errors inside the helper are logged there. The catch below only sees
                // failures outside that per-table loop, such as opening the connection or binding.
                DataTable dtD = ObtenerDetalleCotizacionConFallback(idCotizacion);

                gridControlDetalle.DataSource = dtD;

                if (!_columnasDetalleConfiguradas && gridViewDetalle.Columns.Count > 0)
                {
                    ConfigurarColumnasDetalle();
                    _columnasDetalleConfiguradas = true;
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar(
                    "BuscarCotizacionFrm.CargarDetalle",
                    ex);
                XtraMessageBox.Show("Error al cargar detalle: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Tries the candidate table names in order on one connection and returns the lines from
        /// the first table that exists and can be queried. If a table is missing it moves on at
        /// once. If a table raises an error, the error is logged and the next name is tried. A
        /// table that exists but has no lines for this id still returns, with an empty result.
        /// </summary>
        private static DataTable ObtenerDetalleCotizacionConFallback(int idCotizacion)
        {
            string[] tablasCandidatas = { "CotizacionesDetalle", "DetalleCotizaciones", "DetailCotizaciones" };

            using (SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(ObtenerDetalleCotizacionConFallback)))
            {
                foreach (string tabla in tablasCandidatas)
                {
                    try
                    {
                        using (SqlCommand chk = new SqlCommand(
                            "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", conn))
                        {
                            // OBJECT_ID with type 'U' finds user tables only, so a view with the
                            // same name counts as missing. The dbo prefix matches the schema
                            // filter used in the column query below.
                            chk.Parameters.AddWithValue("@t", "dbo." + tabla);
                            int ex = Convert.ToInt32(chk.ExecuteScalar());
                            if (ex == 0) continue;
                        }

                        // Column names are matched ignoring case, so "iva" in the schema satisfies
                        // a check for "IVA".
                        var cols = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        using (SqlCommand cCols = new SqlCommand(
                            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = @t", conn))
                        {
                            cCols.Parameters.AddWithValue("@t", tabla);
                            using (SqlDataReader rdr = cCols.ExecuteReader())
                                while (rdr.Read()) cols.Add(rdr.GetString(0));
                        }

                        // The first key column found is used both for the output id and for
                        // ordering. When none of the three names exists, pk is null.
                        string pk = cols.Contains("IdDetalleCotizacion")  ? "dc.[IdDetalleCotizacion]"
                                  : cols.Contains("IdCotizacionDetalle")  ? "dc.[IdCotizacionDetalle]"
                                  : cols.Contains("Id")                   ? "dc.[Id]"
                                  : null;

                        // With no key column, every line reports 0 as its id.
                        string idDetExpr = pk ?? "0";
                        // A stored Linea value is used as is. Otherwise lines are numbered 1, 2,
                        // 3… in key order, or in no set order when there is no key.
                        string lineaExpr = cols.Contains("Linea")
                            ? "ISNULL(dc.[Linea], 0)"
                            : (pk != null ? $"ROW_NUMBER() OVER (ORDER BY {pk})" : "ROW_NUMBER() OVER (ORDER BY (SELECT NULL))");
                        string descExpr  = cols.Contains("Descuento")
                            ? "ISNULL(dc.[Descuento], 0)"
                            : "CAST(0 AS decimal(18,2))";
                        // Subtotal and Total stand in for each other. Example: a table with Total
                        // but no Subtotal shows Total in both output columns. A table with neither
                        // shows 0.00 in both.
                        string subtExpr  = cols.Contains("Subtotal")
                            ? "ISNULL(dc.[Subtotal], 0)"
                            : (cols.Contains("Total") ? "ISNULL(dc.[Total], 0)" : "CAST(0 AS decimal(18,2))");
                        // IVA falls back to a column named Impuesto, and then to 0.00.
                        string ivaExpr   = cols.Contains("IVA")
                            ? "ISNULL(dc.[IVA], 0)"
                            : (cols.Contains("Impuesto") ? "ISNULL(dc.[Impuesto], 0)" : "CAST(0 AS decimal(18,2))");
                        string totalExpr = cols.Contains("Total")
                            ? "ISNULL(dc.[Total], 0)"
                            : (cols.Contains("Subtotal") ? "ISNULL(dc.[Subtotal], 0)" : "CAST(0 AS decimal(18,2))");

                        // Every branch returns the same column names and aliases, so the fixed
                        // column setup in ConfigurarColumnasDetalle fits any candidate table. The
                        // table name is inserted from the fixed candidate list. The quotation id
                        // is the only parameter.
                        string sql = $@"
                        SELECT
                            {idDetExpr}                           AS IdDetalleCotizacion,
                            dc.[IdCotizacion],
                            {lineaExpr}                           AS Linea,
                            dc.[IdArticulo],
                            ISNULL(a.[Clave],  '')             AS Clave,
                            ISNULL(a.[Nombre], '')             AS ArticuloNombre,
                            ISNULL(dc.[Cantidad],       0)     AS Cantidad,
                            ISNULL(dc.[PrecioUnitario], 0)     AS PrecioUnitario,
                            {descExpr}                            AS Descuento,
                            {subtExpr}                        AS Subtotal,
                            {ivaExpr}                             AS IVA,
                            {totalExpr}                           AS Total
                        FROM [{tabla}] dc
                        LEFT JOIN Articulos a ON dc.[IdArticulo] = a.[IdArticulo]
                        WHERE dc.[IdCotizacion] = @IdCotizacion
                        ORDER BY {(pk != null ? pk : "(SELECT NULL)")}";

                        using (SqlCommand cmdD = new SqlCommand(sql, conn))
                        {
                            cmdD.Parameters.AddWithValue("@IdCotizacion", idCotizacion);
                            DataTable dtD = new DataTable("Detalle");
                            new SqlDataAdapter(cmdD).Fill(dtD);
                            return dtD;
                        }
                    }
                    catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[BuscarCotizacionFrm] " + ex.Message, null); }
                }

                // Reached when no candidate table exists or every attempt failed. The grid then
                // binds an empty table and shows no lines.
                return new DataTable("Detalle");
            }
        }

        private void gridViewCotizaciones_DoubleClick(object sender, EventArgs e)
        {
            SeleccionarCotizacion();
        }

        private void btnSeleccionar_Click(object sender, EventArgs e)
        {
            SeleccionarCotizacion();
        }

        private void btnEliminar_Click(object sender, EventArgs e)
        {
            EliminarCotizacionSeleccionada();
        }

        /// <summary>
        /// The checks run in order: a row must be focused, its status must not read "Convertida"
        /// (compared ignoring case), and the user must confirm. Only then is the database touched.
        /// </summary>
        private void EliminarCotizacionSeleccionada()
        {
            if (gridViewCotizaciones.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show("Seleccione una cotización.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string estado = gridViewCotizaciones.GetFocusedRowCellValue("Estado")?.ToString() ?? "";
            if (estado.Equals("Convertida", StringComparison.OrdinalIgnoreCase))
            {
                XtraMessageBox.Show("No se puede eliminar una cotización convertida a venta.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Assumes the focused row holds a non-null id. The folio is used in the prompt, and
            // the id is shown instead when there is no folio.
            int idCotizacion = Convert.ToInt32(gridViewCotizaciones.GetFocusedRowCellValue("IdCotizacion"));
            string folio     = gridViewCotizaciones.GetFocusedRowCellValue("Folio")?.ToString() ?? idCotizacion.ToString();

            if (XtraMessageBox.Show($"¿Desea eliminar la cotización {folio}?\nEsta acción no se puede deshacer.",
                    "Confirmar eliminación", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                // The status check, the line deletes and the header delete run as one batch inside
                // one transaction, so either all rows go or none do.
                using (SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(EliminarCotizacionSeleccionada)))
                using (SqlTransaction tran = conn.BeginTransaction())
                {
                    try
                    {
                        // UPDLOCK with HOLDLOCK keeps the quotation row locked until commit, so
                        // its status cannot change between the check and the delete. A NULL status
                        // counts as 'Vigente'. If the row is gone or converted, RETURN ends the
                        // batch before anything is deleted. Lines are removed from each of the
                        // three candidate tables that exists, then the header row.
                        const string sql = @"
IF NOT EXISTS (SELECT 1 FROM dbo.Cotizaciones WITH (UPDLOCK, HOLDLOCK)
               WHERE IdCotizacion = @IdCotizacion
                 AND ISNULL(Estado, 'Vigente') <> 'Convertida')
    RETURN;

IF OBJECT_ID('dbo.DetalleCotizaciones',  'U') IS NOT NULL
    DELETE FROM dbo.DetalleCotizaciones  WHERE IdCotizacion = @IdCotizacion;

IF OBJECT_ID('dbo.CotizacionesDetalle', 'U') IS NOT NULL
    DELETE FROM dbo.CotizacionesDetalle  WHERE IdCotizacion = @IdCotizacion;

IF OBJECT_ID('dbo.DetailCotizaciones',  'U') IS NOT NULL
    DELETE FROM dbo.DetailCotizaciones   WHERE IdCotizacion = @IdCotizacion;

DELETE FROM dbo.Cotizaciones
WHERE IdCotizacion = @IdCotizacion
  AND ISNULL(Estado, 'Vigente') <> 'Convertida';";
                        using (SqlCommand cmd = new SqlCommand(sql, conn, tran))
                        {
                            cmd.Parameters.AddWithValue("@IdCotizacion", idCotizacion);
                            int rows = cmd.ExecuteNonQuery();
                            // The commit happens before the row count is looked at, so a zero
                            // count just commits an empty transaction.
                            tran.Commit();

                            // The count is the sum of rows affected by every statement in the
                            // batch, and zero or less means nothing matched the id and status.
                            if (rows <= 0)
                            {
                                XtraMessageBox.Show("No se pudo eliminar la cotización seleccionada.", "Aviso",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;
                            }

                            XtraMessageBox.Show("Cotización eliminada correctamente.", "Éxito",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);

                            // The list is refreshed so the deleted row disappears. The new search
                            // also clears and reloads the lines.
                            BuscarCotizaciones();
                        }
                    }
                    catch { tran.Rollback(); throw; }
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar(
                    "BuscarCotizacionFrm.EliminarCotizacionSeleccionada",
                    ex);
                XtraMessageBox.Show("Error al eliminar cotización: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reached from a double-click, the Seleccionar button and the keyboard helper. A converted
        /// quotation is refused here by exact text match, so its id is never returned to the
        /// caller.
        /// </summary>
        private void SeleccionarCotizacion()
        {
            if (gridViewCotizaciones.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show("Seleccione una cotización.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string estado = gridViewCotizaciones.GetFocusedRowCellValue("Estado")?.ToString() ?? "";
            if (estado == "Convertida")
            {
                XtraMessageBox.Show(
                    "Esta cotización ya fue convertida a venta.\nSeleccione una cotización vigente.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            CotizacionIdSeleccionada = Convert.ToInt32(
                gridViewCotizaciones.GetFocusedRowCellValue("IdCotizacion"));

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Restores the same defaults as Load and clears both grids without querying. The reset
        /// flags make the next search style the columns again.
        /// </summary>
        private void btnLimpiar_Click(object sender, EventArgs e)
        {
            DateTime ahora = IxriZo.Configuracion.HorarioSistema.Ahora();
            dtFechaDesde.EditValue = ahora.Date.AddDays(-30);
            dtFechaHasta.EditValue = ahora.Date;
            txtFolio.Text          = "";
            txtCliente.Text        = "";
            cmbEstado.SelectedIndex = 1;

            // Only reset when the lookup loaded. A hidden lookup keeps its value, and searches
            // ignore it.
            if (lkeTienda.Visible)
                lkeTienda.EditValue = Program.IdTienda > 0 ? Program.IdTienda : -1;

            gridControlCotizaciones.DataSource = null;
            gridControlDetalle.DataSource      = null;
            _columnasCotizacionesConfiguradas  = false;
            _columnasDetalleConfiguradas       = false;
            lblResultados.Text                 = "";

            txtFolio.Focus();
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            // Sets Cancel explicitly so the caller does not read CotizacionIdSeleccionada.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // ==========================================================
        //  CONFIGURACION HELPERS
        // ==========================================================

        private static bool VenderSoloUnaVezActivo()
        {
            try
            {
                using (SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(VenderSoloUnaVezActivo)))
                {
                    // A missing or non-positive register or store id becomes DBNull, which turns
                    // off that branch of the WHERE clause.
                    int? idCaja   = (Program.IdCaja != null && Program.IdCaja > 0) ? Program.IdCaja   : (int?)null;
                    int? idTienda = Program.IdTienda > 0 ? (int?)Program.IdTienda : null;

                    // The most specific match wins: a row for this register, then a row for this
                    // store with no register, then the global row. Within a level, the highest
                    // IdConfiguracionScope wins. Example: for register 3 with a register-3 row of
                    // "0" and a global row of "1", the result is "0", so the setting is off.
                    const string sql = @"
SELECT TOP 1 Valor
FROM   dbo.ConfiguracionSistemaScope
WHERE  Clave = 'COTIZACIONES_VENDER_SOLO_UNA_VEZ'
  AND  (
           (@IdCaja   IS NOT NULL AND IdCaja = @IdCaja)
        OR (@IdTienda IS NOT NULL AND IdCaja IS NULL AND IdTienda = @IdTienda)
        OR (IdCaja IS NULL AND IdTienda IS NULL)
       )
ORDER BY
    CASE
        WHEN @IdCaja   IS NOT NULL AND IdCaja = @IdCaja                              THEN 0
        WHEN @IdTienda IS NOT NULL AND IdCaja IS NULL AND IdTienda = @IdTienda       THEN 1
        ELSE 2
    END,
    IdConfiguracionScope DESC";

                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@IdCaja",   (object)idCaja ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@IdTienda", (object)idTienda ?? DBNull.Value);

                        object r = cmd.ExecuteScalar();
                        // Only a value whose text is exactly "1" turns the setting on. Values such
                        // as "true" or " 1" read as off.
                        return r != null && r != DBNull.Value && r.ToString() == "1";
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// COL_LENGTH returns NULL when the table or column does not exist, which gives 0 here. Any
        /// error also gives false, so the Vendida filter is simply left out.
        /// </summary>
        private static bool ColumnaExisteEnCotizaciones(string columna)
        {
            try
            {
                using (SqlConnection conn = SqlConnectionFactory.OpenNew(nameof(ColumnaExisteEnCotizaciones)))
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Cotizaciones', @col) IS NULL THEN 0 ELSE 1 END", conn))
                {
                    cmd.Parameters.AddWithValue("@col", columna);
                    return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                }
            }
            catch { return false; }
        }
    }
}
