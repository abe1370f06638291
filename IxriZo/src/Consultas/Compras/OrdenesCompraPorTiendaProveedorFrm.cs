/*
 * Runs a read-only purchase-order query and shows it grouped by supplier, with one quantity column
 * per store. The filter bar's Consultar event starts CargarDatos. That method checks the schema,
 * builds the SQL from the bar's WHERE clause, the chosen statuses and the chosen suppliers, reads
 * the rows and consolidates them into a ConsolidadoOrdenes kept in _ultimo. Pintar then rebuilds
 * the DataTable, the summaries, the store columns, the column order and the summary cards. The
 * _conImportes flag is read once per query and gates every price and amount the grid, footers and
 * cards show. The supplier button prints one supplier's rows from _ultimo; Limpiado resets
 * everything.
 */
using System.ComponentModel;
using System.Data;
using System.Drawing.Drawing2D;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Core.Compras;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Reportes;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Compras
{
    /// <summary>
    /// Consulta de órdenes de compra consolidadas por proveedor: el papel del pedido.
    /// Es de solo lectura y no escribe nada.
    /// </summary>
    public partial class OrdenesCompraPorTiendaProveedorFrm : XtraForm
    {
        // Las columnas de cada tienda llevan su cantidad y su importe con estos prefijos.

        private const string PrefijoCantidad = "Q_";
        /// <summary>
        /// QuitarColumnasDeTienda removes every grid column whose FieldName starts with either
        /// prefix, so no fixed column may ever use a field name beginning with "Q_" or "I_".
        /// </summary>
        private const string PrefijoImporte = "I_";

        /// <summary>
        /// A composite format for summary items, where {0} is the computed sum; 1234.5 shows as
        /// "$1,234.50".
        /// </summary>
        private const string FormatoDineroCompuesto = "{0:$#,##0.00}";

        /// <summary>
        /// The filter bar mounted in ConfigurarUi: it supplies the WHERE text, its SQL parameters
        /// and the date range, and raises Consultar and Limpiado.
        /// </summary>
        private FiltroMovimientosBar _filtros;

        private CheckedComboBoxEdit _cboProveedores;
        private CheckedComboBoxEdit _cboEstatus;
        /// <summary>
        /// Reused across queries: PintarResumen adds it to flpResumen and LimpiarResumen takes it
        /// out again without disposing it.
        /// </summary>
        private SimpleButton _btnPedido;
        /// <summary>
        /// Created inside the components container, so Dispose releases it with the form.
        /// </summary>
        private ToolTipController _tips;

        /// <summary>
        /// Only chooses which hint GridVacio_Dibujar draws on an empty grid.
        /// </summary>
        private bool _yaConsulto;
        /// <summary>
        /// Read once per query in CargarDatos. The table, the summaries, the store columns, the
        /// column order and the cards all read this same value, so a single permission check
        /// governs what the whole result shows.
        /// </summary>
        private bool _conImportes;
        /// <summary>
        /// The last consolidated result. It is null before the first query and after Limpiar, and
        /// BtnPedido_Click prints from it.
        /// </summary>
        private ConsolidadoOrdenes? _ultimo;

        // El rango de fechas que se consultó, para el título del pedido.

        private DateTime _desde;
        /// <summary>
        /// Set only after a read succeeds, so the printed title matches the data on screen even if
        /// the bar's dates are changed afterwards.
        /// </summary>
        private DateTime _hasta;

        /// <summary>
        /// InitializeComponent must run first because ConfigurarUi works on the controls it
        /// creates. The layout helper is attached here, and Pintar later asks it whether a saved
        /// view exists.
        /// </summary>
        public OrdenesCompraPorTiendaProveedorFrm()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            ConfigurarUi();
        }

        /// <summary>
        /// Runs once, from the constructor. It adds the supplier and status filters and the print
        /// button, sets number formats, and hooks the tooltip, cell-style and empty-grid handlers.
        /// </summary>
        private void ConfigurarUi()
        {
            flpResumen.BackColor = TemaTouch.Fondo;

            // Every later call on _filtros depends on the bar this returns.
            _filtros = FiltroMovimientosBar.Montar(this);

            // El catálogo de tiendas viene de InventarioCompra y cada sucursal trae sus
            // propios almacenes: sin esto, "Todas" mezcla los almacenes de varias tiendas.
            // Con una sola escogida no cambia nada.
            _filtros.CascadaAlmacenPorTienda = true;

            // Con sucursal y no con tienda: una orden se le hace a un CEDIS y a un
            // PROVEEDOR, y ambos son sucursal, no tienda.
            _filtros.MostrarFiltros(tienda: true, almacen: false,
                caja: false, cajero: false, vendedor: false);

            // Its items are loaded in the Load handler by ReporteFiltros.CargarProveedores, and
            // its checked values go into the SQL through ReporteFiltros.Seleccionados.
            _cboProveedores = new CheckedComboBoxEdit { Size = new Size(220, 22) };
            _cboProveedores.ToolTip = "Vacío: todos los proveedores. Para el papel de un solo proveedor no hace "
                + "falta filtrarlo: basta seleccionar uno de sus renglones y presionar «Pedido del proveedor…».";

            // The statuses checked here are read back by EstatusMarcados.
            _cboEstatus = new CheckedComboBoxEdit { Size = new Size(190, 22) };

            // Each status string serves as both the item value and its caption. Every item starts
            // unchecked and enabled.
            foreach (string estatus in RecepcionOrdenCompra.Estatus)
            {
                _cboEstatus.Properties.Items.Add(estatus, estatus, CheckState.Unchecked, true);
            }

            // Sin «Seleccionar todo»: no marcar ninguno ya equivale a «menos canceladas»,
            // y eso ya lo dice el aviso.
            _cboEstatus.Properties.SelectAllItemVisible = false;
            // Shown whenever no status is checked.
            _cboEstatus.Properties.NullText = "(Todas menos canceladas)";
            _cboEstatus.ToolTip = "Por omisión, las órdenes POR ENVIAR: Borrador y Aprobada. Sin marcar ninguno "
                + "entran todas menos las canceladas; una cancelada solo entra si se marca.";

            // Por omisión vienen marcadas las órdenes por enviar.
            EstatusPorOmision();

            // Both editors become labelled fields of the filter bar, each with a fixed editor
            // width and label width.
            _filtros.AgregarCampos(
                UiReflujo.Campo("Proveedor:", _cboProveedores, anchoEditor: 220, anchoRotulo: 70),
                UiReflujo.Campo("Estatus:", _cboEstatus, anchoEditor: 190, anchoRotulo: 56));

            // These two handlers are the only paths that run a query or reset the form.
            _filtros.Consultar += CargarDatos;
            _filtros.Limpiado += Limpiar;

            // Not placed in any container here: PintarResumen adds it to flpResumen after a query
            // with results.
            _btnPedido = new SimpleButton
            {
                Text = "Pedido del proveedor…",
                AutoSize = true,
                Margin = new Padding(4, 14, 8, 4),
                // Solo tiene algo que imprimir cuando hay una consulta hecha.
                Enabled = false,
            };

            _btnPedido.ToolTip = "Vista previa del pedido consolidado del proveedor del renglón seleccionado —con lo que pide "
                + "cada tienda—, lista para imprimir o exportar a PDF o Excel y mandarla.";
            // Prints the supplier of the focused row, or the only supplier in the result.
            _btnPedido.Click += BtnPedido_Click;

            // Sin formato de moneda en cantidades: un pedido puede ser fraccionario.
            Numero(colCantidad, "#,##0.###");

            // Price and amount use a currency pattern with two decimals, while Cantidad keeps up
            // to three decimals.
            Numero(colPrecio, "$#,##0.00");
            Numero(colImporte, "$#,##0.00");

            // El total del pedido resalta.
            colCantidad.AppearanceCell.FontStyleDelta = System.Drawing.FontStyle.Bold;
            // Both the cells and the header of the total column are drawn bold.
            colCantidad.AppearanceHeader.FontStyleDelta = System.Drawing.FontStyle.Bold;

            // Agrupar por proveedor es lo que arma el papel de cada uno: no se deja quitar.
            colProveedor.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;

            // The designer leaves components null and never creates it, so the container is
            // created on demand. This lets Dispose release the tooltip controller.
            _tips = new ToolTipController(components ?? (components = new Container()));
            // Per-cell tooltip text is computed on demand in Tips_GetActiveObjectInfo instead of
            // being fixed on the columns.
            _tips.GetActiveObjectInfo += Tips_GetActiveObjectInfo;
            // The grid must use this controller, or the handler above would never fire for it.
            gridControl1.ToolTipController = _tips;

            // RowCellStyle paints mixed-price cells amber, and CustomDrawEmptyForeground draws the
            // hint when the grid has no rows.
            gridView1.RowCellStyle += GridView_RowCellStyle;
            gridView1.CustomDrawEmptyForeground += GridVacio_Dibujar;
        }

        /// <summary>
        /// Catalogs load on Load rather than in the constructor, so their database reads happen
        /// once the form is being shown.
        /// </summary>
        private void OrdenesCompraPorTiendaProveedorFrm_Load(object sender, EventArgs e)
        {
            _filtros.CargarCatalogos();

            ReporteFiltros.CargarProveedores(_cboProveedores);
        }

        // ── Consulta ────────────────────────────────────────────────────────────────

        private void CargarDatos()
        {
            // Any exception is logged and reported. A failure before Pintar leaves _ultimo, the
            // dates and the grid exactly as the previous query left them.
            try
            {
                // El permiso se revisa AHORA: el usuario pudo cambiar entre consultas.

                _conImportes = CostosVisibles.Permitido();

                // The same list supplies the placeholder count given to Consulta and the values
                // given to AgregarEstatus, so the two stay in step.
                IReadOnlyList<string> estatus = ConsolidadoOrdenesCompra.EstatusAConsultar(EstatusMarcados());

                List<RenglonOrdenCompra> renglones;

                // The connection is disposed when this block ends, including on the early return
                // below. The reader is closed before that.
                using (SqlConnection conn = SqlConnectionFactory.OpenNew())
                {
                    // Probes the database. If a required object is absent, the user is told which
                    // one (Faltante) and the method returns without touching the grid or _ultimo.
                    OrdenesCompraPorTiendaSql.Esquema esquema = OrdenesCompraPorTiendaSql.Sondear(conn);

                    if (!esquema.Disponible)
                    {
                        XtraMessageBox.Show(this,
                            $"Esta base todavía no tiene {esquema.Faltante}, que la consulta necesita.\n\n"
                            + "Se crea al abrir Órdenes de Compra o con Administración → Verificar y "
                            + "reparar tablas.",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

                        return;
                    }

                    // Los filtros del Bar sobre las columnas de la consulta.

                    string where = _filtros.ConstruirWhere(OrdenesCompraPorTiendaSql.Columnas);

                    // The SQL text is built from the probed schema, the bar's WHERE clause, the
                    // number of statuses and the checked suppliers. The parameters are added
                    // afterwards on the same command.
                    using (SqlCommand cmd = new SqlCommand(
                               OrdenesCompraPorTiendaSql.Consulta(esquema, where, estatus.Count,
                                   ReporteFiltros.Seleccionados(_cboProveedores)), conn))
                    {
                        // Allows up to 120 seconds instead of the default 30.
                        cmd.CommandTimeout = 120;

                        OrdenesCompraPorTiendaSql.AgregarEstatus(cmd, estatus);
                        // Supplies the parameters that the text from ConstruirWhere refers to, so
                        // both calls must use the same bar state.
                        _filtros.AgregarParametros(cmd);

                        using (SqlDataReader rd = cmd.ExecuteReader())
                        {
                            // Leer fills the list while the reader is still open. Everything after
                            // this works on that list alone.
                            renglones = OrdenesCompraPorTiendaSql.Leer(rd);
                        }
                    }
                }

                // The range is captured only after a successful read, for the title
                // BtnPedido_Click builds.
                _desde = _filtros.FechaDesde;
                _hasta = _filtros.FechaHasta;

                // _yaConsulto becomes true only here, so the empty-grid hint switches to the "no
                // results" text only after a query has actually run.
                _ultimo = ConsolidadoOrdenesCompra.Consolidar(renglones);
                _yaConsulto = true;

                Pintar(_ultimo);
            }
            catch (Exception ex)
            {
                // The tag identifies the query step in the error log.
                ErroresUi.Registrar("OrdenesCompraPorTiendaProveedorFrm.Consultar", ex);

                XtraMessageBox.Show(this,
                    "No fue posible consultar las órdenes de compra:\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes the data and the dynamic store columns between BeginUpdate and EndUpdate, so the
        /// view redraws once. EndUpdate sits in finally so the view is not left locked if a removal
        /// throws.
        /// </summary>
        private void Limpiar()
        {
            gridView1.BeginUpdate();

            try
            {
                gridControl1.DataSource = null;
                QuitarColumnasDeTienda();
            }
            finally
            {
                gridView1.EndUpdate();
            }

            // After this, BtnPedido_Click finds no result and does nothing, and the empty grid
            // shows the first-use hint again.
            _ultimo = null;
            _yaConsulto = false;

            // Todos los proveedores es la omisión, y las órdenes por enviar también.
            _cboProveedores.EditValue = null;
            // Clears the supplier choice and re-checks the default statuses, the same state the
            // form starts with.
            EstatusPorOmision();

            // Removes the cards and disables the button, then hides the empty panel.
            LimpiarResumen();
            flpResumen.Visible = false;
        }

        /// <summary>
        /// Las órdenes por enviar: Borrador y Aprobada.
        /// </summary>
        private void EstatusPorOmision()
        {
            // Joins the defaults with ", " because CheckedComboBoxEdit reads checked values from a
            // comma-separated string; for example, Borrador and Aprobada become "Borrador,
            // Aprobada".
            _cboEstatus.SetEditValue(string.Join(", ", ConsolidadoOrdenesCompra.EstatusPorOmision));
        }

        private IEnumerable<string> EstatusMarcados()
        {
            // Turns the edit value back into a list: "Borrador, Aprobada" gives "Borrador" and
            // "Aprobada". A null value, meaning nothing is checked, gives an empty sequence. The
            // Select is lazy and only runs when EstatusAConsultar enumerates it.
            return (_cboEstatus.EditValue?.ToString() ?? string.Empty)
                .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim());
        }

        /// <summary>
        /// Order matters here. The previous store columns go first, because the set of stores can
        /// change between queries. The summaries are reset before the new store columns add their
        /// own group summaries, since ConfigurarResumenes clears that collection. Ordering comes
        /// last, once every column exists.
        /// </summary>
        private void Pintar(ConsolidadoOrdenes c)
        {
            gridView1.BeginUpdate();

            try
            {
                QuitarColumnasDeTienda();
                gridControl1.DataSource = ArmarTabla(c);
                ConfigurarResumenes();
                AgregarColumnasDeTienda(c);
                OrdenarColumnas(c);
            }
            finally
            {
                gridView1.EndUpdate();
            }

            // Expanding happens after EndUpdate, so the new groups exist. BestFitColumns runs only
            // when the helper reports no saved view.
            gridView1.ExpandAllGroups();

            if (!ConsultaVistasLayoutHelper.TieneVistaGuardada(this))
            {
                gridView1.BestFitColumns();
            }

            // The cards are built from the same consolidated result as the grid.
            PintarResumen(c);
        }

        /// <summary>
        /// Builds one row per consolidated article. Hidden helper columns and a quantity/amount
        /// pair per store are added; stores with Llave 5 and 7 give Q_5, I_5, Q_7 and I_7. Without
        /// cost permission, Precio, Importe and the price range stay DBNull and PreciosDistintos is
        /// false, so no cell, highlight or tooltip can reveal a cost.
        /// </summary>
        private DataTable ArmarTabla(ConsolidadoOrdenes c)
        {
            DataTable dt = new DataTable("OrdenesCompraPorTienda");

            dt.Columns.Add("Proveedor", typeof(string));
            dt.Columns.Add("Clave", typeof(string));
            dt.Columns.Add("Articulo", typeof(string));
            dt.Columns.Add("CodigoProveedor", typeof(string));
            dt.Columns.Add("Unidad", typeof(string));
            dt.Columns.Add("Cantidad", typeof(decimal));
            dt.Columns.Add("Precio", typeof(decimal));
            dt.Columns.Add("Importe", typeof(decimal));
            dt.Columns.Add("Ordenes", typeof(string));

            // La columna que advierte de los precios contradictorios y el detalle para
            // el tooltip: ninguna de las dos se muestra a secas.
            dt.Columns.Add("PrecioMinimo", typeof(decimal));
            dt.Columns.Add("PrecioMaximo", typeof(decimal));
            dt.Columns.Add("PreciosDistintos", typeof(bool));

            foreach (TiendaConsolidada tienda in c.Tiendas)
            {
                // Llave must be distinct for each store. A repeated key makes Columns.Add throw,
                // and the error reaches the catch in CargarDatos.
                dt.Columns.Add(PrefijoCantidad + tienda.Llave, typeof(decimal));
                dt.Columns.Add(PrefijoImporte + tienda.Llave, typeof(decimal));
            }

            foreach (ArticuloConsolidado a in c.Articulos)
            {
                DataRow row = dt.NewRow();

                row["Proveedor"] = a.Proveedor;
                row["Clave"] = a.Clave;
                row["Articulo"] = a.Articulo;
                row["CodigoProveedor"] = a.CodigoProveedor;
                row["Unidad"] = a.Unidad;
                row["Cantidad"] = a.Cantidad;
                // Lists every order folio the row comes from. The Ordenes tooltip shows the full
                // list when the column is too narrow.
                row["Ordenes"] = string.Join(", ", a.Folios);

                // Precio e importe solo entran con el permiso de ver costos.

                row["PreciosDistintos"] = _conImportes && a.PreciosDistintos;

                // PreciosDistintos, set just above, is forced false without permission, matching
                // these cells staying DBNull.
                if (_conImportes)
                {
                    row["Precio"] = a.Precio;
                    row["Importe"] = a.Importe;
                    row["PrecioMinimo"] = a.PrecioMinimo;
                    row["PrecioMaximo"] = a.PrecioMaximo;
                }

                foreach (TiendaConsolidada tienda in c.Tiendas)
                {
                    // A store that did not order the article leaves its cell as DBNull, so the
                    // grid shows a blank rather than 0.
                    if (a.CantidadPorTienda.TryGetValue(tienda.Llave, out decimal q))
                    {
                        row[PrefijoCantidad + tienda.Llave] = q;
                    }

                    if (_conImportes && a.ImportePorTienda.TryGetValue(tienda.Llave, out decimal imp))
                    {
                        row[PrefijoImporte + tienda.Llave] = imp;
                    }
                }

                // Rows are added in the order of c.Articulos. Grouping by Proveedor then
                // rearranges them on screen.
                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// El resumen trae el número de artículos por proveedor y al pie. El importe del
        /// proveedor sigue ahí porque es la cifra con la que el papel se manda: sin
        /// permiso de costos no va.
        /// </summary>
        private void ConfigurarResumenes()
        {
            // Clearing first keeps repeated queries from stacking duplicate items. Store-column
            // summaries live on columns that QuitarColumnasDeTienda disposes, but their group
            // items sit in GroupSummary and are dropped here.
            gridView1.GroupSummary.Clear();

            colArticulo.Summary.Clear();
            colImporte.Summary.Clear();

            // With no target column, the count appears in the group row itself, for example "12
            // artículos" beside the supplier.
            gridView1.GroupSummary.Add(new GridGroupSummaryItem(
                summaryType: DevExpress.Data.SummaryItemType.Count,
                fieldName: "Articulo",
                showInGroupColumnFooter: null,
                displayFormat: "{0:n0} artículos"));

            // The footer count covers every row of the query, across all suppliers.
            colArticulo.Summary.Add(new GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Count,
                "Articulo", "{0:n0} artículos"));

            // Without permission, no money summary of any kind is added.
            if (!_conImportes)
            {
                return;
            }

            // El importe del proveedor, en la fila del grupo y al pie de su columna en el grupo.
            gridView1.GroupSummary.Add(new GridGroupSummaryItem(
                summaryType: DevExpress.Data.SummaryItemType.Sum,
                fieldName: "Importe",
                showInGroupColumnFooter: null,
                displayFormat: FormatoDineroCompuesto));

            // The same sum as the previous item, but shown in the group footer under colImporte,
            // while the previous one appears in the group row.
            gridView1.GroupSummary.Add(new GridGroupSummaryItem(
                summaryType: DevExpress.Data.SummaryItemType.Sum,
                fieldName: "Importe",
                showInGroupColumnFooter: colImporte,
                displayFormat: FormatoDineroCompuesto));

            // Y el total de la consulta al pie de la columna.
            colImporte.Summary.Add(new GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Sum,
                "Importe", FormatoDineroCompuesto));
        }

        /// <summary>
        /// Una columna de cantidad por tienda y, con permiso de costos, una de importe
        /// oculta que da el total de la tienda al pie.
        /// </summary>
        private void AgregarColumnasDeTienda(ConsolidadoOrdenes c)
        {
            // For each store, adds a visible quantity column. With permission, it also adds a
            // hidden amount column that only feeds summaries placed under the quantity column.
            // That footer therefore shows money, not a quantity sum: amount cells of 30 and 10
            // show "$40.00", not the quantity total.
            foreach (TiendaConsolidada tienda in c.Tiendas)
            {
                GridColumn col = new GridColumn
                {
                    FieldName = PrefijoCantidad + tienda.Llave,
                    Caption = tienda.Nombre,
                    Name = "colQ_" + tienda.Llave,
                    ToolTip = _conImportes
                        ? $"Lo que pidió {tienda.Nombre}. Al pie, su importe."
                        : $"Lo que pidió {tienda.Nombre}.",
                };

                Numero(col, "#,##0.###");
                // Store columns cannot become grouping keys, which keeps grouping by supplier
                // only.
                col.OptionsColumn.AllowGroup = DevExpress.Utils.DefaultBoolean.False;

                // Added unordered, and visible by default. OrdenarColumnas later places it between
                // the identifying columns and Cantidad.
                gridView1.Columns.Add(col);

                if (_conImportes)
                {
                    // Kept hidden and out of the customization form, so the user cannot bring it
                    // into view. It exists only so its field can be summed.
                    GridColumn impCol = new GridColumn
                    {
                        FieldName = PrefijoImporte + tienda.Llave,
                        Caption = "Importe " + tienda.Nombre,
                        Name = "colI_" + tienda.Llave,
                        Visible = false,
                    };

                    impCol.OptionsColumn.ShowInCustomizationForm = false;

                    gridView1.Columns.Add(impCol);

                    // Al pie de su propia columna de cantidad: la columna se cierra sobre
                    // el total de la tienda.
                    col.Summary.Add(new GridColumnSummaryItem(
                        DevExpress.Data.SummaryItemType.Sum, impCol.FieldName, FormatoDineroCompuesto));

                    // Y en el pie de cada grupo, bajo la columna de la tienda.
                    gridView1.GroupSummary.Add(new GridGroupSummaryItem(
                        DevExpress.Data.SummaryItemType.Sum,
                        impCol.FieldName,
                        col,
                        FormatoDineroCompuesto));
                }
            }
        }

        /// <summary>
        /// Matches columns by prefix using ordinal comparison. The ToList snapshot lets columns be
        /// removed without changing the collection being enumerated, and each removed column is
        /// disposed.
        /// </summary>
        private void QuitarColumnasDeTienda()
        {
            foreach (GridColumn col in gridView1.Columns.Cast<GridColumn>()
                         .Where(x => x.FieldName.StartsWith(PrefijoCantidad, StringComparison.Ordinal)
                                  || x.FieldName.StartsWith(PrefijoImporte, StringComparison.Ordinal))
                         .ToList())
            {
                gridView1.Columns.Remove(col);
                col.Dispose();
            }
        }

        /// <summary>
        /// Builds the display order and numbers the visible columns in sequence; hidden entries get
        /// no index. colProveedor is left out because it is shown as group rows. For example, with
        /// no supplier codes and two stores, the indexes are Clave 0, Articulo 1, Unidad 2, the
        /// stores 3 and 4, Cantidad 5, Precio 6, Importe 7 and Ordenes 8.
        /// </summary>
        private void OrdenarColumnas(ConsolidadoOrdenes c)
        {
            // Supplier code and unit are shown only when at least one article has a non-empty
            // value. The Length checks assume non-null strings.
            bool hayClave = c.Articulos.Any(a => a.CodigoProveedor.Length > 0);
            bool hayUnidad = c.Articulos.Any(a => a.Unidad.Length > 0);

            // Identificación → lo que pide cada tienda → el total a pedir → precios →
            // de dónde sale. Sin permiso, precio e importe se ocultan; la cantidad se queda.
            List<(GridColumn Col, bool Visible)> orden =
            [
                (colClave, true),
                (colArticulo, true),
                (colCodigoProveedor, hayClave),
                (colUnidad, hayUnidad),
            ];

            // ColumnByFieldName returns null for a missing field, and the loop below skips such
            // entries.
            orden.AddRange(c.Tiendas.Select(t => (gridView1.Columns.ColumnByFieldName(PrefijoCantidad + t.Llave), true)));

            orden.Add((colCantidad, true));
            orden.Add((colPrecio, _conImportes));
            orden.Add((colImporte, _conImportes));
            orden.Add((colOrdenes, true));

            int indice = 0;

            foreach ((GridColumn? col, bool visible) in orden)
            {
                if (col is null)
                {
                    continue;
                }

                col.Visible = visible;

                if (visible)
                {
                    col.VisibleIndex = indice++;
                }
            }
        }

        /// <summary>
        /// Sets a numeric display format and right-aligns both the cells and the header, so digits
        /// line up under the caption.
        /// </summary>
        private static void Numero(GridColumn col, string formato)
        {
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = formato;
            col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            col.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        }

        /// <summary>
        /// Reads the hidden flag column. Any value that is not a boolean, such as DBNull, counts as
        /// false.
        /// </summary>
        private bool PreciosDistintos(int rowHandle)
        {
            object? v = gridView1.GetRowCellValue(rowHandle, "PreciosDistintos");
            return v is bool && (bool)v;
        }

        // ── Lo que el precio promedio esconde ────────────────────────────────────────

        private void GridView_RowCellStyle(object? sender, RowCellStyleEventArgs e)
        {
            // Only Precio cells on flagged rows are restyled. Without permission, the flag is
            // always false.
            if (e.Column != colPrecio || !PreciosDistintos(e.RowHandle))
            {
                return;
            }

            // En ámbar: el mismo artículo se capturó a precios distintos en las tiendas,
            // y el precio del pedido solo puede ser un promedio.
            (System.Drawing.Color fondo, System.Drawing.Color texto) = ColorSemantico.Suave(ColorSemantico.Alerta);
            // Suave returns a soft background and a text colour derived from the alert colour.
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
        }

        /// <summary>
        /// Acts only on data cells of this grid. A flagged price cell gets its min–max range, and
        /// an Ordenes cell gets its full folio list. The key combines row handle and field, so
        /// moving to another cell produces a new tooltip.
        /// </summary>
        private void Tips_GetActiveObjectInfo(object? sender, ToolTipControllerGetActiveObjectInfoEventArgs e)
        {
            if (e.SelectedControl != gridControl1)
            {
                return;
            }

            GridHitInfo hit = gridView1.CalcHitInfo(e.ControlMousePosition);

            if (!hit.InRowCell)
            {
                return;
            }

            string? text = null;

            if (hit.Column == colPrecio && PreciosDistintos(hit.RowHandle))
            {
                // El detalle que no cabe en la pantalla: entre cuánto estuvo y de dónde salió
                // el promedio.
                decimal min = Convert.ToDecimal(gridView1.GetRowCellValue(hit.RowHandle, "PrecioMinimo"));
                // The flag can be true only when the minimum and maximum were written (both depend
                // on _conImportes), so these conversions never meet DBNull.
                decimal max = Convert.ToDecimal(gridView1.GetRowCellValue(hit.RowHandle, "PrecioMaximo"));

                text = $"Las tiendas capturaron este artículo a precios distintos: de {min.ToString("$#,##0.00")} "
                    + $"a {max.ToString("$#,##0.00")}.\nEl precio del pedido es el promedio (importe ÷ cantidad): "
                    + "conviene confirmarlo con el proveedor antes de mandarlo.";
            }
            else if (hit.Column == colOrdenes)
            {
                // El renglón se queda angosto y los folios se ven enteros en el tooltip.
                text = gridView1.GetRowCellValue(hit.RowHandle, "Ordenes") as string;
            }

            // Empty or whitespace text leaves e.Info unset, so no tooltip appears.
            if (!string.IsNullOrWhiteSpace(text))
            {
                e.Info = new ToolTipControlInfo($"{hit.RowHandle}:{hit.Column.FieldName}", text);
            }
        }

        /// <summary>
        /// Draws the hint only when there are no data rows; _yaConsulto picks between the "no
        /// results" and the first-use text. The text box is inset 16 px on each side and 24 px from
        /// the top, with a height of 64. Its width is clamped at zero, so grid bounds 20 px wide
        /// give a width of 0 instead of −12.
        /// </summary>
        private void GridVacio_Dibujar(object? sender, CustomDrawEventArgs e)
        {
            if (gridView1.DataRowCount > 0)
            {
                return;
            }

            string mensaje = _yaConsulto
                ? "No hay órdenes de compra con esos filtros. La fecha es la de la orden, y por omisión "
                    + "entran solo las que están por enviar (Borrador y Aprobada)."
                : "Seleccione las fechas, la tienda, el proveedor y el estatus, y presione Consultar. "
                    + "Por omisión entran las órdenes por enviar (Borrador y Aprobada).";

            using StringFormat sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
            };

            var area = new System.Drawing.Rectangle(
                e.Bounds.X + 16, e.Bounds.Y + 24,
                Math.Max(0, e.Bounds.Width - 32), 64);

            // The hint uses the grid's font and the system grey text brush.
            e.Graphics.DrawString(mensaje, gridControl1.Font, System.Drawing.SystemBrushes.GrayText, area, sf);
        }

        // ── Resumen: las mismas tarjetas que el touch ───────────────────────────────

        private static readonly System.Drawing.Font FuenteRotulo = TemaTouch.Fuente(8.25f);
        /// <summary>
        /// Both fonts are static and shared by every card and notice, across all instances of the
        /// form.
        /// </summary>
        private static readonly System.Drawing.Font FuenteCifra = TemaTouch.Fuente(13f, bold: true);

        /// <summary>
        /// Layout is suspended while the panel is emptied and refilled. ResumeLayout in finally
        /// also runs on the early return for an empty result, which leaves the panel hidden and the
        /// button disabled from LimpiarResumen.
        /// </summary>
        private void PintarResumen(ConsolidadoOrdenes c)
        {
            flpResumen.SuspendLayout();

            try
            {
                LimpiarResumen();

                if (c.Vacio)
                {
                    flpResumen.Visible = false;
                    return;
                }

                // The main figure is the total amount with permission, or the article count
                // without it. Its detail line reads, for example, "12 órdenes · 1 tienda · 3
                // proveedores".
                flpResumen.Controls.Add(Tarjeta("Pedido consolidado",
                    _conImportes ? c.Importe.ToString("$#,##0.00") : Plural(c.Articulos.Count, "artículo", "artículos"),
                    Plural(c.Ordenes, "orden", "órdenes") + " · "
                        + Plural(c.Tiendas.Count, "tienda", "tiendas") + " · "
                        + Plural(c.Proveedores.Count, "proveedor", "proveedores"),
                    destacada: true));

                // One card per store, in the same order as the store columns.
                foreach (TiendaConsolidada t in c.Tiendas)
                {
                    flpResumen.Controls.Add(Tarjeta(t.Nombre,
                        _conImportes ? t.Importe.ToString("$#,##0.00") : Plural(t.Articulos, "artículo", "artículos"),
                        Plural(t.Ordenes, "orden", "órdenes") + " · " + Plural(t.Proveedores, "proveedor", "proveedores"),
                        destacada: false));
                }

                // Appears only when at least one article is flagged, repeating the amber
                // highlight's warning in the summary.
                if (c.ArticulosConPreciosDistintos > 0)
                {
                    flpResumen.Controls.Add(Aviso(
                        Plural(c.ArticulosConPreciosDistintos, "artículo", "artículos")
                            + " con precios distintos entre tiendas (en ámbar): conviene confirmar el precio con el proveedor.",
                        ColorSemantico.Alerta));
                }

                // Tells the user why no amounts are shown, using the neutral colour.
                if (!_conImportes)
                {
                    flpResumen.Controls.Add(Aviso("Sin importes: su usuario no tiene el permiso para ver costos. "
                        + "El pedido impreso lo indica.", ColorSemantico.Neutro));
                }

                // The button is re-added on every paint because LimpiarResumen removes it. It is
                // enabled only here, once a non-empty result exists.
                _btnPedido.Enabled = true;
                flpResumen.Controls.Add(_btnPedido);
                flpResumen.Visible = true;
            }
            finally
            {
                flpResumen.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Works on a snapshot list so controls can be removed while iterating. Cards and notices
        /// are disposed; _btnPedido is kept for reuse and left disabled.
        /// </summary>
        private void LimpiarResumen()
        {
            foreach (Control ctrl in flpResumen.Controls.Cast<Control>().ToList())
            {
                flpResumen.Controls.Remove(ctrl);

                if (ctrl != _btnPedido)
                {
                    ctrl.Dispose();
                }
            }

            _btnPedido.Enabled = false;
        }

        /// <summary>
        /// A top-down panel with three labels: title, figure and detail. It sizes to its contents
        /// and is at least 150 px wide. A highlighted card draws its figure in the accent colour.
        /// </summary>
        private static Control Tarjeta(string titulo, string cifra, string detalle, bool destacada)
        {
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = TemaTouch.Panel,
                Padding = new Padding(12, 8, 16, 8),
                Margin = new Padding(0, 0, 8, 4),
                MinimumSize = new Size(150, 0),
            };

            // Borde fino en vez de sombra.
            panel.Paint += Tarjeta_Paint;

            panel.Controls.Add(Rotulo(titulo, FuenteRotulo, TemaTouch.TextoTenue));
            panel.Controls.Add(Rotulo(cifra, FuenteCifra, destacada ? TemaTouch.Acento : TemaTouch.Texto));
            panel.Controls.Add(Rotulo(detalle, FuenteRotulo, TemaTouch.TextoTenue));

            return panel;
        }

        /// <summary>
        /// Draws a one-pixel border. Width − 1 and Height − 1 are used because DrawRectangle covers
        /// one more pixel than its size, which would push the right and bottom edges outside the
        /// panel.
        /// </summary>
        private static void Tarjeta_Paint(object? sender, PaintEventArgs e)
        {
            if (sender is not Control c)
            {
                return;
            }

            using Pen pen = new Pen(TemaTouch.Separador);
            e.Graphics.DrawRectangle(pen, 0, 0, c.Width - 1, c.Height - 1);
        }

        /// <summary>
        /// Vertical auto-size keeps the width from layout and grows the height to fit the text. The
        /// Use flags make the font and colour override the skin.
        /// </summary>
        private static LabelControl Rotulo(string texto, System.Drawing.Font fuente, System.Drawing.Color color)
        {
            LabelControl lbl = new LabelControl
            {
                Text = texto,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Margin = new Padding(0, 1, 0, 1),
            };

            lbl.Appearance.Font = fuente;
            lbl.Appearance.ForeColor = color;
            lbl.Appearance.Options.UseFont = true;
            lbl.Appearance.Options.UseForeColor = true;

            return lbl;
        }

        /// <summary>
        /// Un aviso con los colores semánticos.
        /// </summary>
        private static Control Aviso(string texto, System.Drawing.Color juicio)
        {
            (System.Drawing.Color fondo, System.Drawing.Color borde) = ColorSemantico.Suave(juicio);

            // The notice is 300 px wide and uses the background and text colours that Suave
            // derives from the given colour.
            LabelControl lbl = new LabelControl
            {
                Text = texto,
                AutoSizeMode = LabelAutoSizeMode.Default,
                Width = 300,
                Padding = new Padding(10, 8, 10, 8),
                Margin = new Padding(0, 0, 8, 4),
            };

            lbl.Appearance.Font = FuenteRotulo;
            lbl.Appearance.ForeColor = borde;
            lbl.Appearance.BackColor = fondo;
            lbl.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            lbl.Appearance.Options.UseFont = true;
            lbl.Appearance.Options.UseForeColor = true;
            lbl.Appearance.Options.UseBackColor = true;
            lbl.Appearance.Options.UseTextOptions = true;

            return lbl;
        }

        /// <summary>
        /// Uses the singular only for exactly 1, and formats the number with the current culture's
        /// group separator: 0 gives "0 artículos", 1 gives "1 artículo" and 1500 gives "1,500
        /// artículos".
        /// </summary>
        private static string Plural(int n, string uno, string varios) =>
            n.ToString("#,##0") + " " + (n == 1 ? uno : varios);

        // ── Papel por proveedor ─────────────────────────────────────────────────────

        private void BtnPedido_Click(object? sender, EventArgs e)
        {
            // With no result or an empty one there is nothing to print. The button is normally
            // disabled in that state anyway.
            if (_ultimo is null || _ultimo.Vacio)
            {
                return;
            }

            // El papel es de UN proveedor: el del renglón que esté seleccionado, o el
            // único que salió de la consulta. Con varios y sin foco no hay cuál imprimir.
            string? proveedor = ProveedorEnFoco() ?? (_ultimo.Proveedores.Count == 1
                ? _ultimo.Proveedores[0].Proveedor
                : null);

            // Null means several suppliers came back and no row is focused.
            if (proveedor is null)
            {
                XtraMessageBox.Show(this,
                    "Seleccione un renglón del proveedor cuyo pedido quiere imprimir: el papel es de un "
                    + "solo proveedor.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

                return;
            }

            // El título del pedido: el proveedor y el rango de fechas que se consultó.
            string reporte = ConsolidadoOrdenesCompra.TituloPedido(proveedor, _desde, _hasta, _conImportes);

            // The user's own filter string and its enabled state are saved, so the finally block
            // can put both back after the preview.
            string filtroActual = gridView1.ActiveFilterString;
            bool filtroVigente = gridView1.ActiveFilterEnabled;

            try
            {
                // Replaces whatever filter was active with Proveedor = the chosen supplier. Groups
                // are then expanded, so the preview prints every row of that supplier.
                gridView1.ActiveFilterCriteria = new DevExpress.Data.Filtering.BinaryOperator(
                    colProveedor.FieldName, proveedor);

                gridView1.ExpandAllGroups();

                PdfExportHelper.MostrarVistaPrevia(gridControl1, reporte);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("OrdenesCompraPorTiendaProveedorFrm.Pedido", ex);

                XtraMessageBox.Show(this,
                    "No fue posible armar el pedido del proveedor:\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Restored even when the preview throws, so the grid returns to the user's view.
                gridView1.ActiveFilterString = filtroActual;
                gridView1.ActiveFilterEnabled = filtroVigente;
            }
        }

        /// <summary>
        /// Returns the supplier of the focused row. A group row gives its group value, a data row
        /// gives its Proveedor cell, and an empty value counts as none.
        /// </summary>
        private string? ProveedorEnFoco()
        {
            int rh = gridView1.FocusedRowHandle;

            // InvalidRowHandle means no row is focused.
            if (rh == GridControl.InvalidRowHandle)
            {
                return null;
            }

            object? val = gridView1.IsGroupRow(rh)
                ? gridView1.GetGroupRowValue(rh, colProveedor)
                : gridView1.GetRowCellValue(rh, colProveedor);

            string proveedor = val?.ToString() ?? string.Empty;

            return proveedor.Length == 0 ? null : proveedor;
        }

        // ── Ciclo de vida ───────────────────────────────────────────────────────────

        protected override void Dispose(bool disposing)
        {
            // Releasing components also disposes the ToolTipController created in ConfigurarUi.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
