/*
 * Lists production orders in a read-only grid and drives their life cycle from one toolbar. The
 * filter bar raises Consultar, which CargarDatos answers by reading the schema, building the SQL
 * from the bar's WHERE clause and parameters, and binding the resulting table; Limpiado empties
 * the grid again. State chips above the grid count the rows per order state and filter the grid in
 * place, and _filtroEstado plus the _aplicandoFiltro guard keep them in step with filters the user
 * sets by hand. Most buttons check a permission before opening a dialog or calling a production
 * service, and Recargar re-runs the query afterwards only when one has already been run.
 */
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Produccion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
#pragma warning disable CA1416 // Only target Windows
namespace IxriZo.Produccion;

public class FrmOrdenesProduccion : XtraForm
{
    /// <summary>
    /// Inner bar width, in pixels, from which the group captions (Ciclo, Durante la producción, and
    /// so on) are shown as well as the buttons.
    /// </summary>
    private const int AnchoConRotulos = 1100;
    /// <summary>
    /// Inner bar width from which the summary caption and the whole Recetas group are shown and the
    /// chips get their wider padding.
    /// </summary>
    private const int AnchoCompleto = 760;
    private IxriZo.Consultas.FiltroMovimientosBar _filtros = null!;
    private bool _yaConsulto;
    /// <summary>
    /// Text that replaces the usual empty-grid message; set when the database lacks the orders
    /// table, cleared by a successful query or by Limpiado.
    /// </summary>
    private string? _aviso;
    /// <summary>
    /// Null until AjustarGrupos first runs, so that first run always differs from the stored value
    /// and calls ActualizarVisibles.
    /// </summary>
    private bool? _ancha;
    private bool? _rotulos;
    /// <summary>
    /// State string of the active chip, used both as the grid filter value and as the key for
    /// bolding the chip; null means no chip filter ("Todas").
    /// </summary>
    private string? _filtroEstado;
    /// <summary>
    /// True only while LblEstado_Click sets the grid filter, so GridView1_ColumnFilterChanged does
    /// not treat that change as a manual one.
    /// </summary>
    private bool _aplicandoFiltro;
    private System.ComponentModel.IContainer? components = null;

    public FrmOrdenesProduccion()
    {
        InitializeComponent();
        IxriZo.Consultas.ConsultaVistasLayoutHelper.Attach(this);
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // The z-order calls below run after the filter bar is mounted: WinForms docks the control
        // at the back first, so panelAcciones becomes the outermost top band and the grid, brought
        // to front last, fills whatever space remains.
        _filtros = IxriZo.Consultas.FiltroMovimientosBar.Montar(this);
        panelAcciones.SendToBack();
        panelEstados.BringToFront();
        lblOrden.BringToFront();
        gridControl1.BringToFront();
        IxriZo.Ventas.TemaTouch.AccionPrincipal(btnNueva);
        IxriZo.Ventas.TemaTouch.AccionPeligrosa(btnCancelar);
        foreach (var l in new[] { lblCiclo, lblCaptura, lblDocumento, lblRecetas, lblResumen })
        { l.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.TextoTenue; l.Appearance.Options.UseForeColor = true; }
        // Cada grupo se acota al ancho de la barra: lo que no cabe se envuelve
        // dentro del mismo grupo.
        panelAcciones.SizeChanged += (_, _) => AjustarGrupos();
        AjustarGrupos();
        _filtros.Consultar += CargarDatos;
        // Clearing the filters returns the form to its never-queried state: no data, no warning
        // text, no chip filter, so the empty grid shows the initial prompt again.
        _filtros.Limpiado += () =>
        {
            gridControl1.DataSource = null;
            _yaConsulto = false;
            _aviso = null;
            if (_filtroEstado != null)
            {
                _filtroEstado = null;
                gridView1.ActiveFilterCriteria = null;
            }
            ActualizarVisibles();
            MostrarOrden();
        };
        _filtros.MostrarFiltros(vendedor: true);
        gridView1.CustomDrawEmptyForeground += GridVacio_Dibujar;
    }

    /// <summary>
    /// Derives the layout mode from the bar's inner width. Example: a client width of 1116 minus
    /// padding 6+6 gives 1104, which is at least 1100, so captions and the full layout show; at 900
    /// the width is 888, so the layout stays wide but the captions hide; below 772 both are off.
    /// The floor of 120 keeps a collapsed bar from producing negative sizes.
    /// </summary>
    private void AjustarGrupos()
    {
        int anchoBarra = Math.Max(120, panelAcciones.ClientSize.Width - panelAcciones.Padding.Horizontal);
        bool ancha = anchoBarra >= AnchoCompleto;   // entran los cuatro botones de cada grupo
        bool rotulos = anchoBarra >= AnchoConRotulos; // entran además las etiquetas de cada grupo
        // Visibility is only recomputed when a threshold is crossed, not on every pixel of resize.
        if (_ancha != ancha || _rotulos != rotulos)
        {
            _ancha = ancha;
            _rotulos = rotulos;
            ActualizarVisibles();
        }
        foreach (var g in new[] { flpCiclo, flpCaptura, flpDocumento, flpRecetas })
        {
            // Caps each group at the bar width minus its own margin (18 for the 0,0,18,0 margin),
            // so a group wider than the bar wraps its buttons inside itself; the height of 0
            // leaves the height unlimited. With a bar of 888 the cap is 870.
            var cota = new Size(Math.Max(60, anchoBarra - g.Margin.Horizontal), 0);
            // Assigning only on change avoids triggering a relayout when the size is the same.
            if (g.MaximumSize != cota) g.MaximumSize = cota;
        }
    }

    /// <summary>
    /// Applies the cached width flags and the query state to the captions, the Recetas group, the
    /// order line and the chip panel. A null flag counts as wide, which only matters if this runs
    /// before AjustarGrupos.
    /// </summary>
    private void ActualizarVisibles()
    {
        bool ancha = _ancha ?? true, rotulos = _rotulos ?? true;
        foreach (var l in new[] { lblCiclo, lblCaptura, lblDocumento, lblRecetas }) l.Visible = rotulos;
        lblResumen.Visible = ancha;
        flpRecetas.Visible = ancha; // el grupo entero
        // The order line needs both a wide bar and at least one query; the chip panel needs a
        // query that actually bound a table.
        lblOrden.Visible = ancha && _yaConsulto;
        panelEstados.Visible = _yaConsulto && gridControl1.DataSource != null;
        var relleno = ancha ? new Padding(8, 4, 8, 4) : new Padding(4, 4, 4, 4);
        foreach (var l in new[] { lblTodas, lblPlaneada, lblLiberada, lblEnProceso, lblTerminada, lblCancelada })
            l.Padding = relleno;
    }

    private void FrmOrdenesProduccion_Load(object? sender, EventArgs e) => _filtros.CargarCatalogos();

    /// Mensaje del «sin resultados» sobre la grilla vacía.
    private void GridVacio_Dibujar(object? sender, CustomDrawEventArgs e)
    {
        // Draws only when the view has no data rows, whether because nothing was queried, the
        // query returned nothing or a chip filter hides every row.
        if (gridView1.DataRowCount > 0) return;
        // Priority: a warning from CargarDatos wins, then the "no results" text once a query has
        // run, otherwise the prompt to choose dates.
        string mensaje = _aviso ?? (_yaConsulto
            ? "No hay órdenes de producción con esos filtros. La fecha que se filtra es la fecha planeada de la orden."
            : "Elija las fechas y presione Consultar.");
        using var fmt = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
        // The text box is inset 16 px on each side and 24 px from the top, 64 px tall; the width
        // is clamped to 0 when the grid is narrower than 32 px.
        e.Graphics.DrawString(mensaje, gridControl1.Font, System.Drawing.SystemBrushes.GrayText,
            new System.Drawing.Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24, Math.Max(0, e.Bounds.Width - 32), 64), fmt);
    }

    /// <summary>
    /// Runs one query end to end. Order matters: the schema read decides the columns, the bar is
    /// synced to those columns before it builds the WHERE clause, and the parameters are added to
    /// the same command the clause was written for. Any exception is logged and shown, leaving the
    /// previous grid contents in place.
    /// </summary>
    private void CargarDatos()
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew(nameof(CargarDatos));
            var esquema = OrdenesProduccionConsultaSql.Leer(cn);
            // Set as soon as the schema read succeeds, so a later failure still leaves the form
            // counted as queried and Recargar will retry.
            _yaConsulto = true;
            // When the table is missing the grid is emptied and the warning is drawn in its place;
            // Invalidate forces the empty-foreground handler to repaint with the new text.
            if (!esquema.Tabla)
            {
                gridControl1.DataSource = null;
                ActualizarVisibles();
                _aviso = "Esta base todavía no tiene la tabla de órdenes de producción: la crea la migración de Producción al iniciar la aplicación, o Administración → Verificar y reparar tablas.";
                gridView1.Invalidate();
                return;
            }
            _aviso = null;
            // Only the columns this schema actually has are offered to the filter bar.
            var cols = OrdenesProduccionConsultaSql.ColumnasBarra(esquema);
            _filtros.SincronizarVisibilidad(cols);
            string where = _filtros.ConstruirWhere(cols);
            // Whether cost columns are included in the SQL depends on CostosVisibles.Permitido.
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(OrdenesProduccionConsultaSql.Consulta(esquema, IxriZo.Inventario.CostosVisibles.Permitido(), where), cn);
            cmd.CommandTimeout = 120;
            _filtros.AgregarParametros(cmd);
            var dt = new DataTable("OrdenesProduccion");
            using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter(cmd)) da.Fill(dt);
            // A new query always starts without a chip filter so the chip counts match the rows
            // the bar returned.
            if (_filtroEstado != null)
            {
                _filtroEstado = null; // la consulta se hizo con la barra: las fichas del resumen deben concordar con ella
                gridView1.ActiveFilterCriteria = null;
            }
            gridControl1.DataSource = dt;
            // Column widths are fitted first, then hidden columns and captions are set, then
            // formats, and only then is the saved view applied.
            gridView1.BestFitColumns();
            ConfigurarColumnas();
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(gridView1);
            Formatos();
            IxriZo.Consultas.ConsultaVistasLayoutHelper.AplicarVistaGuardada(this, gridView1);
            // Chips are recounted from the full table, not from the filtered view.
            PintarEstados(dt);
            ActualizarVisibles();
            MostrarOrden();
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar(nameof(FrmOrdenesProduccion) + ".Consultar", ex);
            XtraMessageBox.Show("No fue posible consultar las órdenes:\n" + ex.Message,
                "Producción", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// Recarga solo si ya hubo una consulta; si nunca se ha consultado no se trae nada todavía.
    private void Recargar() { if (_yaConsulto) CargarDatos(); }

    private void ConfigurarColumnas()
    {
        // A null caption hides the column; any field the query did not return is skipped.
        Columna("Id", null);
        Columna("Folio", "Folio");
        Columna("ClavePT", "Clave");
        Columna("ProductoTerminado", "Producto terminado");
        Columna("Planeada", "Planeada");
        Columna("Producida", "Producida");
        Columna("Estado", "Estado");
        Columna("CostoTotal", "Costo total");
        Columna("FechaPlan", "Planeada el");
        Columna("FechaFin", "Aplicada el");
        Columna("Poliza", "Póliza");
    }

    private void Formatos()
    {
        // Two date formats and two quantity formats with up to four decimals; for example 1234.5
        // shows as 1,234.5 and 12 as 12. Cost uses two decimals with a dollar sign.
        Formato("FechaPlan", DevExpress.Utils.FormatType.DateTime, "dd/MM/yyyy hh:mm tt");
        Formato("FechaFin", DevExpress.Utils.FormatType.DateTime, "dd/MM/yyyy hh:mm tt");
        Formato("Planeada", DevExpress.Utils.FormatType.Numeric, "#,##0.####");
        Formato("Producida", DevExpress.Utils.FormatType.Numeric, "#,##0.####");
        Formato("CostoTotal", DevExpress.Utils.FormatType.Numeric, "$#,##0.00");
    }

    private void Columna(string campo, string? titulo)
    {
        var c = gridView1.Columns[campo];
        if (c == null) return;
        if (titulo == null) c.Visible = false; else c.Caption = titulo;
    }

    private void Formato(string campo, DevExpress.Utils.FormatType tipo, string formato)
    {
        var c = gridView1.Columns[campo];
        if (c == null) return;
        c.DisplayFormat.FormatType = tipo;
        c.DisplayFormat.FormatString = formato;
    }

    /// <summary>
    /// Returns the focused data row, or tells the user to pick one and returns null; every caller
    /// stops on null.
    /// </summary>
    private DataRow? OrdenSeleccionada()
    {
        var r = gridView1.GetFocusedDataRow();
        if (r == null) XtraMessageBox.Show("Seleccione una orden.", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return r;
    }

    /// <summary>
    /// Convert.ToInt32 requires a non-null Id value; a DBNull here would throw.
    /// </summary>
    private static int IdDe(DataRow r) => Convert.ToInt32(r["Id"]);
    /// <summary>
    /// A DBNull folio or estado turns into an empty string through ToString.
    /// </summary>
    private static string FolioDe(DataRow r) => r["Folio"]?.ToString() ?? "";
    private static string EstadoDe(DataRow r) => r["Estado"]?.ToString() ?? "";
    private static bool Cerrada(string estado) => EstadoOrdenProduccion.Cerrada(estado);

    // ---------- fichas de la consulta por estado de la orden ----------

    /// Repinta las fichas con los conteos de la consulta.
    private void PintarEstados(DataTable? dt)
    {
        // Starts with a zero for every known state so each chip shows a count even when none of
        // its rows exist.
        var conteo = EstadoOrdenProduccion.Todos.ToDictionary(e => e, _ => 0);
        int total = 0;
        if (dt != null && dt.Columns.Contains("Estado"))
            foreach (DataRow row in dt.Rows)
            {
                // The total counts every row, including those whose state does not normalize to a
                // known one. Example: rows Planeada, Planeada, Terminada give Todas 3, Planeadas
                // 2, Terminadas 1 and 0 for the rest.
                total++;
                string? e = EstadoOrdenProduccion.Normalizar(row["Estado"]?.ToString());
                if (e != null) conteo[e]++;
            }

        JuicioEstadoUi.Pintar(lblTodas, $"Todas  {total:N0}", JuicioEstado.Neutro);
        // The active chip is drawn in bold; "Todas" is bold when there is no chip filter.
        Negritas(lblTodas, _filtroEstado == null);
        foreach (var (label, estado) in ChipsDeEstado())
        {
            JuicioEstadoUi.Pintar(label, $"{EstadoOrdenProduccion.Plural(estado)}  {conteo[estado]:N0}",
                EstadoOrdenProduccion.Juicio(estado));
            Negritas(label, _filtroEstado == estado);
        }
    }

    /// <summary>
    /// Pairs each clickable chip with the exact state string used as the filter value and as the
    /// count key; lblTodas is deliberately absent.
    /// </summary>
    private IEnumerable<(LabelControl Ficha, string Estado)> ChipsDeEstado()
    {
        yield return (lblPlaneada, "Planeada");
        yield return (lblLiberada, "Liberada");
        yield return (lblEnProceso, "En proceso");
        yield return (lblTerminada, "Terminada");
        yield return (lblCancelada, "Cancelada");
    }

    private static void Negritas(LabelControl l, bool si)
    {
        l.Appearance.Font = IxriZo.Ventas.TemaTouch.Fuente(9f, si);
        l.Appearance.Options.UseFont = true;
    }

    /// Filtra la tabla por estado o, si la ficha ya era la activa, lo quita.
    private void LblEstado_Click(object? sender, EventArgs e)
    {
        // A click on lblTodas matches no pair, so FirstOrDefault yields a default tuple with a
        // null state, and the next line clears the filter. Clicking the already active chip also
        // toggles back to null.
        var estado = ChipsDeEstado().FirstOrDefault(x => x.Ficha == sender).Estado;
        _filtroEstado = (estado == _filtroEstado) ? null : estado;  // null = sin filtro
        // The guard is reset in finally so an exception while setting the criteria cannot leave
        // manual-filter detection switched off.
        _aplicandoFiltro = true;
        try { gridView1.ActiveFilterCriteria = _filtroEstado switch
            {
                null => null,
                _ => new DevExpress.Data.Filtering.BinaryOperator("Estado", _filtroEstado),
            };  // criterio nativo de la grilla
        }
        finally { _aplicandoFiltro = false; }
        // Nada de _yaConsulto = false: el «sin resultados» es de la CONSULTA
        // (_aviso), no del filtro; aquí el usuario está acotando lo que ya
        // tiene en pantalla.
        PintarEstados(gridControl1.DataSource as DataTable);
        // The focused row can change once the filter hides rows, so the order line is refreshed.
        MostrarOrden();
    }

    /// Si el usuario cambia el filtro de la grilla y ya no es el de la ficha
    /// activa, se vuelve a marcar «Todas» (null).
    private void GridView1_ColumnFilterChanged(object? sender, EventArgs e)
    {
        // Ignores changes made by the chip itself and does nothing when no chip is active.
        if (_aplicandoFiltro || _filtroEstado == null) return;
        // Compares the current criteria's text with the text of the chip's own criteria; if the
        // user adds or changes any condition the texts differ, the chip is released to "Todas"
        // while the grid keeps the user's filter.
        string igual = new DevExpress.Data.Filtering.BinaryOperator("Estado", _filtroEstado).ToString();
        if (!string.Equals(gridView1.ActiveFilterCriteria?.ToString(), igual, StringComparison.Ordinal))
        {
            _filtroEstado = null;
            PintarEstados(gridControl1.DataSource as DataTable);
        }
    }

    private void GridView1_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e) => MostrarOrden();

    /// La línea de orden nombra el siguiente paso de la orden enfocada.
    private void MostrarOrden()
    {
        // Without a focused row, the line tells apart an empty result after a query from a grid
        // that still needs a selection.
        var r = gridView1.GetFocusedDataRow();
        if (r == null || !r.Table.Columns.Contains("Estado"))
        {
            lblOrden.Text = _yaConsulto && gridView1.DataRowCount == 0
                ? "Sin órdenes a la vista."
                : "Elija una orden para ver su siguiente paso.";
            return;
        }
        string producto = r.Table.Columns.Contains("ProductoTerminado")
            ? r["ProductoTerminado"]?.ToString() ?? ""
            : "";
        string estado = EstadoDe(r);
        // Example: folio OP-7, product Pan, state Liberada gives "Orden OP-7 · Pan · Liberada."
        // followed by the next step text for that state.
        lblOrden.Text = $"Orden {FolioDe(r)} · {producto} · {estado}.   {EstadoOrdenProduccion.SiguientePaso(estado)}";
    }

    /// La celda de estado se pinta según su juicio; las canceladas, en gris.
    private void GridView1_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        // Negative handles are not data rows, so only data rows are styled.
        if (e.RowHandle < 0) return;
        string estado = EstadoOrdenProduccion.Normalizar(gridView1.GetRowCellValue(e.RowHandle, "Estado")?.ToString()) ?? "";
        // The state cell gets the colours of its state's rating; in cancelled rows every other
        // cell gets the dimmed text colour.
        if (e.Column?.FieldName == "Estado")
        {
            var (fondo, texto) = JuicioEstadoUi.Colores(EstadoOrdenProduccion.Juicio(estado));
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
            return;
        }
        if (estado == "Cancelada")
            e.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.TextoTenue;
    }

    // ---------- importar recetas de productos terminados ----------

    private void BtnImportarRecetas_Click(object? sender, EventArgs e)
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_PROD_RECETAS", "Importar recetas de productos terminados")) return;
        using var frm = new FrmImportarRecetasPT();
        frm.ShowDialog(this);
    }

    /// Doble clic sobre una fila o celda abre la orden en consulta.
    private void GridView1_DoubleClick(object? sender, EventArgs e)
    {
        // Hit-testing at the mouse position limits the double click to rows and cells, so double
        // clicks on headers or empty space do nothing.
        var hit = gridView1.CalcHitInfo(gridControl1.PointToClient(Control.MousePosition));
        if (hit.InRow || hit.InRowCell) ConsultarOrden();
    }

    private void BtnNueva_Click(object? sender, EventArgs e)
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_PROD_ORDEN_CREAR", "Crear orden de producción")) return;
        using var frm = new FrmCrearOrdenProduccion();
        // A new order is only shown after re-running the query through the bar, which uses its
        // current filters.
        if (frm.ShowDialog(this) == DialogResult.OK) _filtros.LanzarConsulta();
    }

    private void BtnConsultar_Click(object? sender, EventArgs e) => ConsultarOrden();

    /// <summary>
    /// Read-only view of the order; this path has no permission check, unlike the buttons that
    /// change data.
    /// </summary>
    private void ConsultarOrden()
    {
        var r = OrdenSeleccionada(); if (r == null) return;
        try
        {
            using var f = new FrmConsultaOrdenProduccion(IdDe(r));
            f.ShowDialog(this);
        }
        catch (Exception ex) { XtraMessageBox.Show("No fue posible abrir la orden: " + ex.Message, "Producción", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void BtnCostos_Click(object? sender, EventArgs e)
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_PROD_COSTOS", "Capturar costos de producción")) return;
        var r = OrdenSeleccionada(); if (r == null) return;
        string folio = FolioDe(r), estado = EstadoDe(r);
        // Orders in a closed state cannot take more costs; the same closed-state check guards
        // subproducts, real consumption and applying.
        if (Cerrada(estado))
        {
            XtraMessageBox.Show($"La orden {folio} ya está {estado}; no admite más costos.", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var f = new FrmCostosOrden(IdDe(r), folio);
        f.ShowDialog(this);
    }

    private void BtnSubproductos_Click(object? sender, EventArgs e)
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_PROD_SUBPRODUCTOS", "Capturar subproductos")) return;
        var r = OrdenSeleccionada(); if (r == null) return;
        string folio = FolioDe(r), estado = EstadoDe(r);
        if (Cerrada(estado))
        {
            XtraMessageBox.Show($"La orden {folio} ya está {estado}; no admite cambios de subproductos.", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var f = new FrmSubproductosOrden(IdDe(r), folio);
        f.ShowDialog(this);
    }

    private void BtnAvance_Click(object? sender, EventArgs e)
    {
        // Shares the permission used for advancing the state; it has no closed-state check.
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_PROD_ORDEN_ESTADO", "Avance de operaciones")) return;
        var r = OrdenSeleccionada(); if (r == null) return;
        using var f = new FrmAvanceOperaciones(IdDe(r), FolioDe(r));
        f.ShowDialog(this);
    }

    private void BtnConsumoReal_Click(object? sender, EventArgs e)
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_PROD_ORDEN_APLICAR", "Capturar consumo real")) return;
        var r = OrdenSeleccionada(); if (r == null) return;
        string folio = FolioDe(r), estado = EstadoDe(r);
        if (Cerrada(estado))
        {
            XtraMessageBox.Show($"La orden {folio} ya está {estado}; el consumo real ya no aplica.", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var f = new FrmConsumoRealOrden(IdDe(r), folio);
        f.ShowDialog(this);
    }

    private void BtnAvanzar_Click(object? sender, EventArgs e)
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_PROD_ORDEN_ESTADO", "Avanzar estado de la orden")) return;
        var r = OrdenSeleccionada(); if (r == null) return;
        string folio = FolioDe(r), estado = EstadoDe(r);
        // A null next state means this state cannot be advanced by this button; the message points
        // to Aplicar or Cancelar instead.
        string? sig = EstadoOrdenProduccion.SiguienteEstado(estado);
        if (sig == null)
        {
            XtraMessageBox.Show($"La orden {folio} está en «{estado}»; no admite avance (use Aplicar o Cancelar).", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try { ProduccionOrdenService.CambiarEstado(IdDe(r), sig); Recargar(); }
        catch (Exception ex) { XtraMessageBox.Show("No fue posible cambiar el estado: " + ex.Message, "Producción", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Cancelling runs in three gates before the service call: already cancelled, a blocking reason
    /// reported by the service, and the user's confirmation, whose default button is No. A failure
    /// in either service call leaves the order unchanged and shows why.
    /// </summary>
    private void BtnCancelar_Click(object? sender, EventArgs e)
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_PROD_ORDEN_CANCELAR", "Cancelar orden de producción")) return;
        var r = OrdenSeleccionada(); if (r == null) return;
        int id = IdDe(r); string folio = FolioDe(r), estadoActual = EstadoDe(r);
        if (string.Equals(estadoActual, "Cancelada", StringComparison.OrdinalIgnoreCase))
        {
            XtraMessageBox.Show($"La orden {folio} ya está cancelada.", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Antes de confirmar se revisa si la orden se puede cancelar sola.
        string? bloqueo;
        try { bloqueo = ProduccionOrdenService.MotivoNoCancelable(id); }
        catch (Exception ex) { ErroresUi.Mostrar(this, nameof(FrmOrdenesProduccion) + ".Cancelar", $"No se pudo revisar si la orden {folio} se puede cancelar sola: quedó como estaba.", ex); return; }
        if (bloqueo != null) { XtraMessageBox.Show(bloqueo, "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        // A finished order gets the longer warning because cancelling it reverses inventory and,
        // if it has an accounting entry, records a reversing entry.
        if (XtraMessageBox.Show(string.Equals(estadoActual, "Terminada", StringComparison.OrdinalIgnoreCase)
                ? $"La orden {folio} está APLICADA. Cancelarla REVERSARÁ el inventario:\n" +
                  "• re-entra los insumos consumidos\n• retira el producto terminado producido\n" +
                  "• si tiene póliza, registra la póliza de cancelación que la reversa (la original no se toca)\n\n¿Continuar?"
                : $"¿Cancelar la orden {folio}?",
                "Cancelar orden", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        string resultado;
        try
        {
            // With no logged-in user the service receives 0 as the user id.
            int IdUsuario = Program.UsuarioActual?.IdUsuario ?? 0;
            resultado = ProduccionOrdenService.CancelarOrden(id, IdUsuario);
        }
        catch (Exception ex) { ErroresUi.Mostrar(this, nameof(FrmOrdenesProduccion) + ".Cancelar", $"No se canceló la orden {folio}: quedó como estaba.", ex); return; }
        XtraMessageBox.Show(resultado, "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Recargar();
    }

    /// <summary>
    /// Applying moves inventory and costs, so every prompt before AplicarOrden can still abort with
    /// nothing changed: the produced quantity, the expiry date when the product needs one, the zero
    /// labour warning, the final confirmation and the use of expired lots. Only after the service
    /// succeeds do the result, warnings, waste cause and printing follow.
    /// </summary>
    private void BtnAplicar_Click(object? sender, EventArgs e)
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_PROD_ORDEN_APLICAR", "Aplicar orden de producción")) return;
        var r = OrdenSeleccionada(); if (r == null) return;
        int id = IdDe(r); string folio = FolioDe(r), estado = EstadoDe(r);
        // A null planned quantity counts as 0, which leaves the prompt at "0" and later skips the
        // waste step.
        decimal planeada = r["Planeada"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Planeada"]);
        if (Cerrada(estado))
        {
            XtraMessageBox.Show($"La orden {folio} ya está {estado}.", "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The prompt is prefilled with the planned quantity without trailing zeros: 12.5 shows as
        // "12.5" and 10 as "10".
        string? captura = XtraInputBox.Show(
            "Cantidad realmente producida para la orden " + folio + ":",
            "Aplicar orden", planeada.ToString("0.####"));
        // An empty or blank answer is treated as the user cancelling, with no message.
        if (string.IsNullOrWhiteSpace(captura)) return; // cancelado
        // La cantidad que se aplica mueve inventario y costos: un número
        // inválido o ≤ 0 avisa y NO aplica.
        if (!decimal.TryParse(captura, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out decimal producida) &&
            !decimal.TryParse(captura, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out producida)
            || producida <= 0)
        {
            // Reached when neither the current culture nor the invariant culture parses the text,
            // or the parsed value is zero or negative. Example: "0" and "-3" are refused here,
            // while "2.5" is accepted by the invariant parse even when the current culture uses a
            // comma for decimals.
            XtraMessageBox.Show($"«{captura.Trim()}» no es una cantidad válida: teclee cuánto se produjo, mayor que cero.",
                "Producción", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Si el producto terminado maneja caducidad, se pide aquí; si el
        // operador no la captura, la orden no se aplica.
        DateTime? capturaCaducidad = null;
        if (ProduccionOrdenService.OrdenPTManejaCaducidad(id) &&
            !IxriZo.Trazabilidad.CaducidadCapturadaUi.PedirCaducidadProductoTerminado(this, out capturaCaducidad))
            return;
        if (ProduccionOrdenService.ManoObraPrevista(id) <= 0m &&
            XtraMessageBox.Show("La orden no tiene MANO DE OBRA (MO = 0): no hay ruta de operaciones con tiempo ni MO capturada.\n" +
                "¿Aplicar de todos modos? (el costo del producto terminado NO incluirá mano de obra)",
                "Sin mano de obra", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        if (XtraMessageBox.Show($"Se descontarán los insumos y se dará entrada a {producida:0.####} del producto terminado.\n¿Aplicar la orden {folio}?",
                "Aplicar orden", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // Lotes caducados: la decisión de usarlos es del operador.
        if (!LoteCaducadoProduccionUi.Autorizar(this, id, producida, folio, out var decisiones)) return;
        // Declared outside the try so the result stays available to the post-apply steps below.
        ProduccionOrdenService.ResultadoAplicacion res;
        try
        {
            int IdUsuario = Program.UsuarioActual?.IdUsuario ?? 0;
            res = ProduccionOrdenService.AplicarOrden(id, producida, IdUsuario, capturaCaducidad, decisiones);
        }
        catch (Exception ex) { ErroresUi.Mostrar(this, nameof(FrmOrdenesProduccion) + ".Aplicar", $"No se aplicó la orden {folio}: no se movió el inventario.", ex); return; }
        // Everything from here on runs after the order was applied; a failure is reported as such
        // and does not undo the application.
        try
        {
            // The material variance line is left out when there is no standard material cost; a
            // variance of 0 or more is labelled favourable, a negative one as overspend.
            string variacion = res.CostoEstandarMaterial <= 0m ? "" :
                $"\n\nMaterial estándar: {res.CostoEstandarMaterial:N2}\n" +
                $"Variación material (estándar−real): {res.VariacionMaterial:N2} " +
                $"({(res.VariacionMaterial >= 0 ? "favorable" : "sobrecosto")})";
            string variacionMO = res.VariacionMO == 0m ? "" :
                $"\nVariación MO (estándar−real): {res.VariacionMO:N2} " +
                $"({(res.VariacionMO >= 0 ? "favorable" : "sobrecosto")})";
            string sub = res.ValorSubproductos > 0m ? $"\nSubproductos (−): {res.ValorSubproductos:N2}" : "";
            // Cost detail is shown only to users allowed to see costs; the others get quantities
            // only.
            if (IxriZo.Inventario.CostosVisibles.Permitido())
                XtraMessageBox.Show($"Orden {res.Folio} aplicada.\n\n" +
                    $"Material: {res.CostoMaterial:N2}\nMano de obra: {res.CostoManoObra:N2}\n" +
                    $"Indirectos: {res.CostoIndirecto:N2}{sub}\nTotal: {res.CostoTotal:N2}\n" +
                    $"Costo unitario PT: {res.CostoUnitario:N4}" + variacion + variacionMO, "Producción",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                XtraMessageBox.Show($"Orden {res.Folio} aplicada.\n\nSe descontaron los insumos y entraron {producida:0.####} del producto terminado.",
                    "Producción", MessageBoxButtons.OK, MessageBoxIcon.Information);
            if (res.AvisoPoliza.Length > 0)
                XtraMessageBox.Show($"La orden {res.Folio} se aplicó, pero su póliza contable no se registró:\n\n{res.AvisoPoliza}\n\n" +
                    "Se registra después con «Regenerar póliza» sobre esta orden, en Órdenes de producción.",
                    "Póliza de producción", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (res.AvisosLotes.Count > 0)
                XtraMessageBox.Show("La orden se aplicó, pero los lotes de los insumos no alcanzaron a cubrirla:\n\n• " +
                    string.Join("\n• ", res.AvisosLotes),
                    "Trazabilidad de lote", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // Producción menor a lo planeado: se pregunta la causa de la merma
            // después de aplicar.
            if (planeada > 0m && producida < planeada)
            {
                // Example: planned 100, produced 92 gives a waste of 8 and 8 / 100 × 100 = 8.00 %.
                // Requiring planeada > 0 avoids dividing by zero, and the cause is saved only if
                // the dialog returns OK.
                decimal merma = planeada - producida;
                decimal porcentaje = Math.Round(merma / planeada * 100m, 2);
                using var frmCausa = new FrmCausaMerma(merma, porcentaje);
                if (frmCausa.ShowDialog(this) == DialogResult.OK)
                    ProduccionOrdenService.GuardarMermaOrden(id, frmCausa.IdCausa, frmCausa.Observaciones);
            }

            // La orden aplicada se ofrece imprimir aquí mismo.
            if (XtraMessageBox.Show("¿Imprimir la orden de producción " + res.Folio + "?",
                    "Producción", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                IxriZo.Impresion.OrdenProduccionPrintService.Imprimir(this, id);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, nameof(FrmOrdenesProduccion) + ".DespuesDeAplicar",
                "La orden " + res.Folio + " SÍ se aplicó; falló lo de después (la merma o el papel). " +
                "El papel se imprime desde «Consultar / Imprimir».", ex);
        }
        // Runs even when the post-apply steps failed, since the order was applied either way.
        Recargar();
    }

    /// <summary>
    /// The entry is planned first and its description shown; nothing is written unless the plan
    /// says it can proceed and the user confirms, and the grid is reloaded only on success.
    /// </summary>
    private void BtnRegenerarPoliza_Click(object? sender, EventArgs e)
    {
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_CONT_VER_POLIZAS", "Regenerar la póliza de una orden de producción")) return;
        var r = OrdenSeleccionada(); if (r == null) return;
        int id = IdDe(r);
        try
        {
            // Primero se planea y se muestra al operador lo que se va a registrar.
            var veredicto = ProduccionContabilidadService.PlanearRegeneracion(id);
            if (!veredicto.Procede)
            {
                XtraMessageBox.Show(veredicto.Mensaje, "Regenerar póliza", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (XtraMessageBox.Show(veredicto.Mensaje + "\n\n¿Registrar la póliza?", "Regenerar póliza",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            var (ok, texto) = ProduccionContabilidadService.Regenerar(id, veredicto);
            XtraMessageBox.Show(texto, "Regenerar póliza", MessageBoxButtons.OK,
                ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (ok) Recargar();
        }
        catch (Exception ex) { ErroresUi.Mostrar(this, nameof(FrmOrdenesProduccion) + ".RegenerarPoliza", "No se regeneró la póliza.", ex); }
    }

    protected override void Dispose(bool disposing)
    { if (disposing && components != null) components.Dispose(); base.Dispose(disposing); }

    /// <summary>
    /// Builds the toolbar groups, the chip panel, the order line and a read-only grid. Docking
    /// follows the order of Controls.Add, and ConfigurarUi then resets the z-order. The action
    /// panel is fully laid out at design size 1116 by 44, every chip shares LblEstado_Click, and
    /// the chip panel and order line start hidden until a query runs.
    /// </summary>
    private void InitializeComponent()
    {
            this.panelAcciones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnNueva = new DevExpress.XtraEditors.SimpleButton();
            this.flpCiclo = new System.Windows.Forms.FlowLayoutPanel();
            this.lblCiclo = new DevExpress.XtraEditors.LabelControl();
            this.btnAvanzar = new DevExpress.XtraEditors.SimpleButton();
            this.btnAplicar = new DevExpress.XtraEditors.SimpleButton();
            this.flpCaptura = new System.Windows.Forms.FlowLayoutPanel();
            this.lblCaptura = new DevExpress.XtraEditors.LabelControl();
            this.btnConsumoReal = new DevExpress.XtraEditors.SimpleButton();
            this.btnCostos = new DevExpress.XtraEditors.SimpleButton();
            this.btnSubproductos = new DevExpress.XtraEditors.SimpleButton();
            this.btnAvance = new DevExpress.XtraEditors.SimpleButton();
            this.flpDocumento = new System.Windows.Forms.FlowLayoutPanel();
            this.lblDocumento = new DevExpress.XtraEditors.LabelControl();
            this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this.btnRegenerarPoliza = new DevExpress.XtraEditors.SimpleButton();
            this.flpRecetas = new System.Windows.Forms.FlowLayoutPanel();
            this.lblRecetas = new DevExpress.XtraEditors.LabelControl();
            this.btnImportarRecetas = new DevExpress.XtraEditors.SimpleButton();
            this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this.panelEstados = new System.Windows.Forms.FlowLayoutPanel();
            this.lblResumen = new DevExpress.XtraEditors.LabelControl();
            this.lblTodas = new DevExpress.XtraEditors.LabelControl();
            this.lblPlaneada = new DevExpress.XtraEditors.LabelControl();
            this.lblLiberada = new DevExpress.XtraEditors.LabelControl();
            this.lblEnProceso = new DevExpress.XtraEditors.LabelControl();
            this.lblTerminada = new DevExpress.XtraEditors.LabelControl();
            this.lblCancelada = new DevExpress.XtraEditors.LabelControl();
            this.lblOrden = new DevExpress.XtraEditors.LabelControl();
            this.gridControl1 = new DevExpress.XtraGrid.GridControl();
            this.gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.panelAcciones.SuspendLayout();
            this.flpCiclo.SuspendLayout();
            this.flpCaptura.SuspendLayout();
            this.flpDocumento.SuspendLayout();
            this.flpRecetas.SuspendLayout();
            this.panelEstados.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // panelAcciones
            //
            // Cada grupo de acciones con su rótulo:
            //   «Ciclo» Avanzar · Aplicar
            //   «Durante la producción» Consumo real · Costos · Subproductos · Avance
            //   «Documento» Consultar / Imprimir · Regenerar póliza
            //   «Recetas» Importar
            //   (aparte) Nueva y Cancelar.
            // ---------------------------------------------------------------
            this.panelAcciones.AutoSize = true;
            this.panelAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelAcciones.Controls.Add(this.btnNueva);
            this.panelAcciones.Controls.Add(this.flpCiclo);
            this.panelAcciones.Controls.Add(this.flpCaptura);
            this.panelAcciones.Controls.Add(this.flpDocumento);
            this.panelAcciones.Controls.Add(this.flpRecetas);
            this.panelAcciones.Controls.Add(this.btnCancelar);
            this.panelAcciones.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelAcciones.Location = new System.Drawing.Point(0, 0);
            this.panelAcciones.Name = "panelAcciones";
            this.panelAcciones.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
            this.panelAcciones.Size = new System.Drawing.Size(1116, 44);
            this.panelAcciones.TabIndex = 0;
            // 
            // btnNueva
            // 
            this.btnNueva.Margin = new System.Windows.Forms.Padding(3, 3, 18, 3);
            this.btnNueva.Name = "btnNueva";
            this.btnNueva.Size = new System.Drawing.Size(120, 30);
            this.btnNueva.TabIndex = 0;
            this.btnNueva.Text = "Nueva orden";
            this.btnNueva.Click += new System.EventHandler(this.BtnNueva_Click);
            // 
            // flpCiclo
            // 
            this.flpCiclo.AutoSize = true;
            this.flpCiclo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpCiclo.Controls.Add(this.lblCiclo);
            this.flpCiclo.Controls.Add(this.btnAvanzar);
            this.flpCiclo.Controls.Add(this.btnAplicar);
            this.flpCiclo.Margin = new System.Windows.Forms.Padding(0, 0, 18, 0);
            this.flpCiclo.Name = "flpCiclo";
            this.flpCiclo.TabIndex = 1;
            // 
            // lblCiclo
            // 
            this.lblCiclo.Margin = new System.Windows.Forms.Padding(3, 10, 4, 3);
            this.lblCiclo.Name = "lblCiclo";
            this.lblCiclo.TabIndex = 0;
            this.lblCiclo.Text = "Ciclo:";
            // 
            // btnAvanzar
            // 
            this.btnAvanzar.Name = "btnAvanzar";
            this.btnAvanzar.Size = new System.Drawing.Size(120, 30);
            this.btnAvanzar.TabIndex = 1;
            this.btnAvanzar.Text = "Avanzar estado";
            this.btnAvanzar.ToolTip = "Planeada → Liberada → En proceso.";
            this.btnAvanzar.Click += new System.EventHandler(this.BtnAvanzar_Click);
            // 
            // btnAplicar
            // 
            this.btnAplicar.Name = "btnAplicar";
            this.btnAplicar.Size = new System.Drawing.Size(110, 30);
            this.btnAplicar.TabIndex = 2;
            this.btnAplicar.Text = "Aplicar orden";
            this.btnAplicar.ToolTip = "Descuenta los insumos y da entrada a lo producido.";
            this.btnAplicar.Click += new System.EventHandler(this.BtnAplicar_Click);
            // 
            // flpCaptura
            // 
            this.flpCaptura.AutoSize = true;
            this.flpCaptura.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpCaptura.Controls.Add(this.lblCaptura);
            this.flpCaptura.Controls.Add(this.btnConsumoReal);
            this.flpCaptura.Controls.Add(this.btnCostos);
            this.flpCaptura.Controls.Add(this.btnSubproductos);
            this.flpCaptura.Controls.Add(this.btnAvance);
            this.flpCaptura.Margin = new System.Windows.Forms.Padding(0, 0, 18, 0);
            this.flpCaptura.Name = "flpCaptura";
            this.flpCaptura.TabIndex = 2;
            // 
            // lblCaptura
            // 
            this.lblCaptura.Margin = new System.Windows.Forms.Padding(3, 10, 4, 3);
            this.lblCaptura.Name = "lblCaptura";
            this.lblCaptura.TabIndex = 0;
            this.lblCaptura.Text = "Durante la producción:";
            // 
            // btnConsumoReal
            // 
            this.btnConsumoReal.Name = "btnConsumoReal";
            this.btnConsumoReal.Size = new System.Drawing.Size(110, 30);
            this.btnConsumoReal.TabIndex = 1;
            this.btnConsumoReal.Text = "Consumo real";
            this.btnConsumoReal.Click += new System.EventHandler(this.BtnConsumoReal_Click);
            // 
            // btnCostos
            // 
            this.btnCostos.Name = "btnCostos";
            this.btnCostos.Size = new System.Drawing.Size(160, 30);
            this.btnCostos.TabIndex = 2;
            this.btnCostos.Text = "Costos (MO/indirectos)";
            this.btnCostos.Click += new System.EventHandler(this.BtnCostos_Click);
            // 
            // btnSubproductos
            // 
            this.btnSubproductos.Name = "btnSubproductos";
            this.btnSubproductos.Size = new System.Drawing.Size(110, 30);
            this.btnSubproductos.TabIndex = 3;
            this.btnSubproductos.Text = "Subproductos";
            this.btnSubproductos.Click += new System.EventHandler(this.BtnSubproductos_Click);
            // 
            // btnAvance
            // 
            this.btnAvance.Name = "btnAvance";
            this.btnAvance.Size = new System.Drawing.Size(150, 30);
            this.btnAvance.TabIndex = 4;
            this.btnAvance.Text = "Avance / operaciones";
            this.btnAvance.Click += new System.EventHandler(this.BtnAvance_Click);
            // 
            // flpDocumento
            // 
            this.flpDocumento.AutoSize = true;
            this.flpDocumento.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpDocumento.Controls.Add(this.lblDocumento);
            this.flpDocumento.Controls.Add(this.btnConsultar);
            this.flpDocumento.Controls.Add(this.btnRegenerarPoliza);
            this.flpDocumento.Margin = new System.Windows.Forms.Padding(0, 0, 18, 0);
            this.flpDocumento.Name = "flpDocumento";
            this.flpDocumento.TabIndex = 3;
            // 
            // lblDocumento
            // 
            this.lblDocumento.Margin = new System.Windows.Forms.Padding(3, 10, 4, 3);
            this.lblDocumento.Name = "lblDocumento";
            this.lblDocumento.TabIndex = 0;
            this.lblDocumento.Text = "Documento:";
            // 
            // btnConsultar
            // 
            this.btnConsultar.Name = "btnConsultar";
            this.btnConsultar.Size = new System.Drawing.Size(142, 30);
            this.btnConsultar.TabIndex = 1;
            this.btnConsultar.Text = "Consultar / Imprimir";
            this.btnConsultar.Click += new System.EventHandler(this.BtnConsultar_Click);
            // 
            // btnRegenerarPoliza
            // 
            this.btnRegenerarPoliza.Name = "btnRegenerarPoliza";
            this.btnRegenerarPoliza.Size = new System.Drawing.Size(130, 30);
            this.btnRegenerarPoliza.TabIndex = 2;
            this.btnRegenerarPoliza.Text = "Regenerar póliza";
            this.btnRegenerarPoliza.ToolTip = "Registra la póliza contable de la orden terminada que se quedó sin ella, " +
                "con los costos que guardó al aplicarse; en una orden cancelada, la póliza de cancelación que reversa la suya.";
            this.btnRegenerarPoliza.Click += new System.EventHandler(this.BtnRegenerarPoliza_Click);
            // 
            // flpRecetas
            // 
            this.flpRecetas.AutoSize = true;
            this.flpRecetas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpRecetas.Controls.Add(this.lblRecetas);
            this.flpRecetas.Controls.Add(this.btnImportarRecetas);
            this.flpRecetas.Margin = new System.Windows.Forms.Padding(0, 0, 18, 0);
            this.flpRecetas.Name = "flpRecetas";
            this.flpRecetas.TabIndex = 4;
            // 
            // lblRecetas
            // 
            this.lblRecetas.Margin = new System.Windows.Forms.Padding(3, 10, 4, 3);
            this.lblRecetas.Name = "lblRecetas";
            this.lblRecetas.TabIndex = 0;
            this.lblRecetas.Text = "Recetas:";
            // 
            // btnImportarRecetas
            // 
            this.btnImportarRecetas.Name = "btnImportarRecetas";
            this.btnImportarRecetas.Size = new System.Drawing.Size(140, 30);
            this.btnImportarRecetas.TabIndex = 1;
            this.btnImportarRecetas.Text = "Importar recetas…";
            this.btnImportarRecetas.ToolTip = "Arma la receta de producción de cada producto terminado con los componentes de su ficha.";
            this.btnImportarRecetas.Click += new System.EventHandler(this.BtnImportarRecetas_Click);
            // 
            // btnCancelar
            // 
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(120, 30);
            this.btnCancelar.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.btnCancelar.TabIndex = 5;
            this.btnCancelar.Text = "Cancelar orden";
            this.btnCancelar.Click += new System.EventHandler(this.BtnCancelar_Click);
            // 
            // panelEstados — fichas de la consulta por estado de la orden.
            // Oculta hasta la primera consulta.
            // ---------------------------------------------------------------
            this.panelEstados.AutoSize = true;
            this.panelEstados.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelEstados.Controls.Add(this.lblResumen);
            this.panelEstados.Controls.Add(this.lblTodas);
            this.panelEstados.Controls.Add(this.lblPlaneada);
            this.panelEstados.Controls.Add(this.lblLiberada);
            this.panelEstados.Controls.Add(this.lblEnProceso);
            this.panelEstados.Controls.Add(this.lblTerminada);
            this.panelEstados.Controls.Add(this.lblCancelada);
            this.panelEstados.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelEstados.Name = "panelEstados";
            this.panelEstados.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.panelEstados.TabIndex = 1;
            this.panelEstados.Visible = false;
            // 
            // lblResumen
            // 
            this.lblResumen.Margin = new System.Windows.Forms.Padding(3, 5, 6, 3);
            this.lblResumen.Name = "lblResumen";
            this.lblResumen.TabIndex = 0;
            this.lblResumen.Text = "En la consulta:";
            // 
            // lblTodas
            // 
            this.lblTodas.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblTodas.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            this.lblTodas.Name = "lblTodas";
            this.lblTodas.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblTodas.TabIndex = 1;
            this.lblTodas.Text = "Todas";
            this.lblTodas.Click += new System.EventHandler(this.LblEstado_Click);
            // 
            // lblPlaneada
            // 
            this.lblPlaneada.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblPlaneada.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            this.lblPlaneada.Name = "lblPlaneada";
            this.lblPlaneada.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblPlaneada.TabIndex = 2;
            this.lblPlaneada.Text = "Planeadas";
            this.lblPlaneada.Click += new System.EventHandler(this.LblEstado_Click);
            // 
            // lblLiberada
            // 
            this.lblLiberada.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblLiberada.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            this.lblLiberada.Name = "lblLiberada";
            this.lblLiberada.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblLiberada.TabIndex = 3;
            this.lblLiberada.Text = "Liberadas";
            this.lblLiberada.Click += new System.EventHandler(this.LblEstado_Click);
            // 
            // lblEnProceso
            // 
            this.lblEnProceso.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblEnProceso.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            this.lblEnProceso.Name = "lblEnProceso";
            this.lblEnProceso.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblEnProceso.TabIndex = 4;
            this.lblEnProceso.Text = "En proceso";
            this.lblEnProceso.Click += new System.EventHandler(this.LblEstado_Click);
            // 
            // lblTerminada
            // 
            this.lblTerminada.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblTerminada.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            this.lblTerminada.Name = "lblTerminada";
            this.lblTerminada.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblTerminada.TabIndex = 5;
            this.lblTerminada.Text = "Terminadas";
            this.lblTerminada.Click += new System.EventHandler(this.LblEstado_Click);
            // 
            // lblCancelada
            // 
            this.lblCancelada.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblCancelada.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            this.lblCancelada.Name = "lblCancelada";
            this.lblCancelada.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblCancelada.TabIndex = 6;
            this.lblCancelada.Text = "Canceladas";
            this.lblCancelada.Click += new System.EventHandler(this.LblEstado_Click);
            // 
            // lblOrden — la orden enfocada y su siguiente paso.
            // ---------------------------------------------------------------
            this.lblOrden.Appearance.Options.UseTextOptions = true;
            this.lblOrden.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblOrden.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblOrden.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblOrden.Name = "lblOrden";
            this.lblOrden.Padding = new System.Windows.Forms.Padding(10, 6, 10, 6);
            this.lblOrden.TabIndex = 3;
            this.lblOrden.Visible = false;
            this.lblOrden.Text = "Elija una orden para ver su siguiente paso.";
            // 
            // gridControl1
            // 
            this.gridControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridControl1.Location = new System.Drawing.Point(0, 44);
            this.gridControl1.MainView = this.gridView1;
            this.gridControl1.Name = "gridControl1";
            this.gridControl1.Size = new System.Drawing.Size(1116, 426);
            this.gridControl1.TabIndex = 2;
            this.gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridView1});
            // 
            // gridView1
            // 
            this.gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            this.gridView1.GridControl = this.gridControl1;
            this.gridView1.Name = "gridView1";
            this.gridView1.OptionsBehavior.Editable = false;
            this.gridView1.OptionsBehavior.ReadOnly = true;
            this.gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView1.OptionsView.ShowGroupPanel = false;
            this.gridView1.OptionsView.ShowIndicator = false;
            this.gridView1.DoubleClick += new System.EventHandler(this.GridView1_DoubleClick);
            this.gridView1.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.GridView1_FocusedRowChanged);
            this.gridView1.RowCellStyle += new DevExpress.XtraGrid.Views.Grid.RowCellStyleEventHandler(this.GridView1_RowCellStyle);
            this.gridView1.ColumnFilterChanged += new System.EventHandler(this.GridView1_ColumnFilterChanged);
            // 
            // FrmOrdenesProduccion
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1116, 470);
            this.Controls.Add(this.gridControl1);
            this.Controls.Add(this.lblOrden);
            this.Controls.Add(this.panelEstados);
            this.Controls.Add(this.panelAcciones);
            this.Name = "FrmOrdenesProduccion";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Órdenes de Producción";
            this.Load += new System.EventHandler(this.FrmOrdenesProduccion_Load);
            this.flpCiclo.ResumeLayout(false);
            this.flpCiclo.PerformLayout();
            this.flpCaptura.ResumeLayout(false);
            this.flpCaptura.PerformLayout();
            this.flpDocumento.ResumeLayout(false);
            this.flpDocumento.PerformLayout();
            this.flpRecetas.ResumeLayout(false);
            this.flpRecetas.PerformLayout();
            this.panelAcciones.ResumeLayout(false);
            this.panelAcciones.PerformLayout();
            this.panelEstados.ResumeLayout(false);
            this.panelEstados.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

    }

    private System.Windows.Forms.FlowLayoutPanel panelAcciones;
    private DevExpress.XtraEditors.SimpleButton btnNueva;
    private System.Windows.Forms.FlowLayoutPanel flpCiclo;
    private DevExpress.XtraEditors.LabelControl lblCiclo;
    private DevExpress.XtraEditors.SimpleButton btnAvanzar;
    private DevExpress.XtraEditors.SimpleButton btnAplicar;
    private System.Windows.Forms.FlowLayoutPanel flpCaptura;
    private DevExpress.XtraEditors.LabelControl lblCaptura;
    private DevExpress.XtraEditors.SimpleButton btnConsumoReal;
    private DevExpress.XtraEditors.SimpleButton btnCostos;
    private DevExpress.XtraEditors.SimpleButton btnSubproductos;
    private DevExpress.XtraEditors.SimpleButton btnAvance;
    private System.Windows.Forms.FlowLayoutPanel flpDocumento;
    private DevExpress.XtraEditors.LabelControl lblDocumento;
    private DevExpress.XtraEditors.SimpleButton btnConsultar;
    private DevExpress.XtraEditors.SimpleButton btnRegenerarPoliza;
    private System.Windows.Forms.FlowLayoutPanel flpRecetas;
    private DevExpress.XtraEditors.LabelControl lblRecetas;
    private DevExpress.XtraEditors.SimpleButton btnImportarRecetas;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;
    /// <summary>
    /// Holds the summary caption and the six chips; ActualizarVisibles shows it only after a query
    /// that bound a table.
    /// </summary>
    private System.Windows.Forms.FlowLayoutPanel panelEstados;
    private DevExpress.XtraEditors.LabelControl lblResumen;
    private DevExpress.XtraEditors.LabelControl lblTodas;
    private DevExpress.XtraEditors.LabelControl lblPlaneada;
    private DevExpress.XtraEditors.LabelControl lblLiberada;
    private DevExpress.XtraEditors.LabelControl lblEnProceso;
    private DevExpress.XtraEditors.LabelControl lblTerminada;
    private DevExpress.XtraEditors.LabelControl lblCancelada;
    /// <summary>
    /// Docked at the bottom and wraps its text vertically, so long product names grow the line
    /// instead of being cut off.
    /// </summary>
    private DevExpress.XtraEditors.LabelControl lblOrden;
    private DevExpress.XtraGrid.GridControl gridControl1;
    /// <summary>
    /// Main view of gridControl1; its filter, focus, style and double-click events drive the chips,
    /// the order line and opening an order.
    /// </summary>
    private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
}
