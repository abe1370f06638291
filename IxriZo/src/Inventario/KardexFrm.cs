/*
 * Windows form that lists stock movements for one article, or for every article under a family,
 * subfamily or category, over a date range and either one warehouse or all of them. The search
 * button checks the filters and asks KardexService for a DataTable. It then computes the period
 * close once through KardexCierre into _cierre, binds the grid, shows or hides the optional
 * columns and refreshes the totals strip. The custom grid footers and the closing-stock label both
 * read _cierre, so it must be set before the footer summaries are recomputed. The _ult fields keep
 * the last successful query so the PDF preview rebuilds exactly that query, while Excel export
 * writes out the grid itself.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// A query replaces all shown state at once: grid data source, column visibility, grouping,
    /// report header texts, the _ult snapshot and _cierre all change together inside the search
    /// handler.
    /// </summary>
    public class KardexFrm : XtraForm
    {
        // Un Kardex por artículo o por agrupador: cada consulta reemplaza a la anterior. La
        // existencia del cierre vive en el encabezado (Existencia final) y en el pie de la
        // cuadrícula, no como una fila de total dentro de ella.

        // ── Consulta vigente (con la que se llenó la cuadrícula) ─────────────────────────────
        private bool _hayConsulta;
        /// <summary>
        /// Snapshot of the filters of the last successful search. BtnPdf_Click reads these rather
        /// than the controls, so editing the filters afterwards does not change what the PDF shows
        /// until the user searches again.
        /// </summary>
        private int _ultIdArticulo;
        /// <summary>
        /// Stored even in single-article mode, where it holds Familia; BtnPdf_Click ignores it then
        /// because it passes a null type when _ultPorArticulo is true.
        /// </summary>
        private TipoAgrupador _ultTipoAgr;
        private int _ultIdAgrupador;
        private int? _ultIdAlmacen;
        private DateTime _ultIni;
        private DateTime _ultFin;
        /// <summary>
        /// Read once in the constructor and never changed, so the cost columns, the cost combo and
        /// the cost note are decided for the life of the form.
        /// </summary>
        private readonly bool _veCostos;
        /// <summary>
        /// Null or a non-positive id means no article is preselected on load.
        /// </summary>
        private readonly int? _idArticuloPreseleccion;
        /// <summary>
        /// Standard .NET three-section numeric format: positives, negatives, and an empty zero
        /// section, so a movement column shows a blank cell instead of 0. Example: 12.5 shows as
        /// "12.5", -3 as "-3", 0 as nothing.
        /// </summary>
        private const string FmtUnidad     = "#,##0.####;-#,##0.####;";
        /// <summary>
        /// Single-section format, so a zero existence still shows as "0"; also used for the footers
        /// of the unit columns.
        /// </summary>
        private const string FmtExistencia = "#,##0.####";
        /// <summary>
        /// Standard currency format with two decimals, following the current culture.
        /// </summary>
        private const string FmtDinero = "c2";
        // En pantalla el costo usa el formato de MONEDA ($1,234.56).

        // Tipo de pie de una columna.
        private const int PieNinguno = 0;
        /// <summary>
        /// Footer that adds up the column with the grid's built-in Sum, used for movement
        /// quantities where adding rows makes sense.
        /// </summary>
        private const int PieSuma    = 1;
        /// <summary>
        /// Footer of type Custom whose value ViewKardex_CustomSummaryCalculate takes from _cierre
        /// instead of from the rows.
        /// </summary>
        private const int PieCierre  = 2;

        // ── Controles ─────────────────────────────────────────────────────────────────────────
        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flowFiltros;
        private LabelControl lblAgrupar;
        private ComboBoxEdit cboAgrupar;
        private LabelControl lblArticulo;
        private LookUpEdit luArticulo;
        private LookUpEdit luAgrupador;
        private LabelControl lblAlmacen;
        private LookUpEdit luAlmacen;
        private LabelControl lblInicio;
        private DateEdit dtInicio;
        private LabelControl lblFin;
        private DateEdit dtFin;
        private SimpleButton btnBuscar;
        private SimpleButton btnExportar;
        private LabelControl lblCosto;
        private ComboBoxEdit cboCosto;
        private SimpleButton btnPdf;
        private FlowLayoutPanel flowTotales;
        private LabelControl lblTotalEntradas;
        private LabelControl lblTotalSalidas;
        private LabelControl lblExistenciaFinal;
        private LabelControl lblNotaCosto;
        private GridControl gridKardex;
        private GridView viewKardex;

        // Encabezado del reporte: lo fija la última consulta (no viaja con cada renglón).
        private string _tituloReporte    = "Kardex de Artículo";
        /// <summary>
        /// Set by each search and passed to the PDF header together with the stored dates.
        /// </summary>
        private string _subtituloReporte = "";
        private string _ultAlmacenTxt    = "";
        /// <summary>
        /// Decides in BtnPdf_Click whether the PDF is requested for one article or for a group.
        /// </summary>
        private bool _ultPorArticulo = true;

        // Cierre vigente: se calcula junto con la consulta y ni la cuadrícula ni el
        // encabezado lo recalculan. La regla vive en KardexCierre para poderse probar.
        private Core.Inventario.KardexCierre.Cierre _cierre = Core.Inventario.KardexCierre.Cierre.Vacio;

        /// <summary>idArticuloPreseleccion: el Kardex queda enfocado en ese artículo. Aun así,
        /// por diseño, el artículo se selecciona *sin consultar* — el usuario elige el rango y
        /// presiona “Ver Kardex” igual que cualquier otra consulta pesada.</summary>
        public KardexFrm() : this(null) { }

        /// <summary>
        /// InitializeComponent must run first because ConfigurarUi touches every control, and
        /// _veCostos must be set before ConfigurarUi because ConfigurarColumnas reads it to decide
        /// whether cost columns exist.
        /// </summary>
        public KardexFrm(int? idArticuloPreseleccion)
        {
            InitializeComponent();
            _veCostos = CostosVisibles.Permitido();
            _idArticuloPreseleccion = idArticuloPreseleccion;
            ConfigurarUi();
        }

        // ── Inicialización ────────────────────────────────────────────────────────────────────

        private void ConfigurarUi()
        {
            // The SelectedIndexChanged handler is already wired by InitializeComponent, so moving
            // from no selection to index 0 runs AplicarModoAgrupar and hides the group lookup; in
            // article mode it makes no service call.
            cboAgrupar.SelectedIndex = 0;               // "Por artículo"
            cboCosto.SelectedIndex   = 0;               // "Último costo"
            lblCosto.Visible = _veCostos;
            cboCosto.Visible = _veCostos;

            // Default range is the last twelve months up to today, with both ends at midnight by
            // way of .Date.
            dtInicio.EditValue = HorarioSistema.Ahora().Date.AddMonths(-12);
            dtFin.EditValue    = HorarioSistema.Ahora().Date;

            ConfigurarColumnas();
            // Passing null puts the dash placeholders in the totals strip before any query has
            // run.
            ActualizarTotales(null);
        }

        private void KardexFrm_Load(object sender, EventArgs e)
        {
            // Lookups are filled here, not in the constructor; the preselected id is set
            // afterwards so luArticulo already has its data source and can show the description
            // for that id.
            CargarDatosFiltros();
            if (_idArticuloPreseleccion is int idPre && idPre > 0)
            {
                cboAgrupar.SelectedIndex = 0;               // un artículo: modo por artículo
                luArticulo.EditValue      = idPre;
            }
        }

        // ── Eventos ───────────────────────────────────────────────────────────────────────────

        private void CboAgrupar_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Each change of grouping mode swaps the visible lookup and reloads the group list;
            // the grid keeps the previous results until the next search.
            AplicarModoAgrupar();
        }

        private void LuAgrupador_KeyDown(object? sender, KeyEventArgs e)
        {
            // Enter in either lookup runs the same validation and search as the "Ver Kardex"
            // button.
            if (e.KeyCode == Keys.Enter) { BtnBuscar_Click(sender, e); }
        }

        private void LuArticulo_KeyDown(object? sender, KeyEventArgs e)
        {
            // The selector shortcut opens the article picker over all articles; a cancelled picker
            // returns null and leaves the current selection in place.
            if (Articulos.SelectorArticulos.EsAtajo(e))
            {
                Articulos.SelectorArticulos.ArticuloRef? elegido =
                    Articulos.SelectorArticulos.Mostrar(this, "", Articulos.SelectorArticulos.Ambito.Todos);
                if (elegido != null) { luArticulo.EditValue = elegido.IdArticulo; }
                // Marks the key as consumed so the lookup editor does not also act on the shortcut
                // keystroke.
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Enter) { BtnBuscar_Click(sender, e); }
        }

        // ── Columnas de la cuadrícula ─────────────────────────────────────────────────────────

        private void ConfigurarColumnas()
        {
            // Cleared first so the column set is rebuilt from scratch; the visibility changes made
            // per query start again from these defaults.
            viewKardex.Columns.Clear();

            // Artículo, Almacén y Talla se alimentan en el dataset pero arrancan OCULTAS:
            // la consulta decide si se muestran.
            AgregarColumna("Articulo",       "Artículo",         240).Visible = false;
            AgregarColumna("Almacen",        "Almacén",          130).Visible = false;
            AgregarColumna("Fecha",          "Fecha",             95, "dd/MM/yyyy", HorzAlignment.Center);
            AgregarColumna("Documento",      "Documento",        120);
            AgregarColumna("TipoMovimiento", "Concepto",         150);
            AgregarColumna("Talla",          "Talla",             70).Visible = false;
            // Entradas and Salidas get a Sum footer because movements add up; the existence
            // columns get a close footer because each row is a running balance.
            AgregarColumna("Entradas",       "Entradas",          80, FmtUnidad, HorzAlignment.Far, PieSuma, FmtExistencia);
            AgregarColumna("Salidas",        "Salidas",           80, FmtUnidad, HorzAlignment.Far, PieSuma, FmtExistencia);
            AgregarColumna("ExistenciaActual", "Existencia",      95, FmtExistencia, HorzAlignment.Far, PieCierre, FmtExistencia);
            AgregarColumna("EntradasAux",    "Entradas Aux.",     85, FmtUnidad, HorzAlignment.Far, PieSuma, FmtExistencia);
            AgregarColumna("SalidasAux",     "Salidas Aux.",      85, FmtUnidad, HorzAlignment.Far, PieSuma, FmtExistencia);
            AgregarColumna("ExistenciaAuxiliar", "Existencia Aux.", 95, FmtExistencia, HorzAlignment.Far, PieCierre, FmtExistencia);
            // Costos: se muestran en moneda. Solo a quien tiene permiso de verlos.
            if (_veCostos)
            {
                // These columns exist only when costs are visible; without them the cost cases in
                // ViewKardex_CustomSummaryCalculate are never reached.
                AgregarColumna("ValorUltimoCosto",   "Valor Últ. Costo",  110, FmtDinero, HorzAlignment.Far, PieCierre, FmtDinero);
                AgregarColumna("ValorCostoPromedio", "Valor Costo Prom.", 115, FmtDinero, HorzAlignment.Far, PieCierre, FmtDinero);
                AgregarColumna("ValuadoCon",         "Valuado con",       130);
            }
        }

        /// <summary>
        /// Adds a read-only visible column bound to the DataTable field named by campo. A non-empty
        /// formato becomes a numeric display format, and pie picks the footer: none, a grid Sum, or
        /// a Custom value filled from _cierre. formatoPie is wrapped as a composite format, e.g.
        /// FmtDinero gives "{0:c2}".
        /// </summary>
        private GridColumn AgregarColumna(string campo, string caption, int ancho, string formato = "",
            HorzAlignment align = HorzAlignment.Near, int pie = PieNinguno, string formatoPie = "")
        {
            GridColumn col = viewKardex.Columns.AddVisible(campo);
            col.Caption = caption;
            col.Width = ancho;
            col.OptionsColumn.AllowEdit = false;
            col.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Center;
            col.AppearanceCell.TextOptions.HAlignment = align;
            if (!string.IsNullOrEmpty(formato))
            {
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = formato;
            }
            if (pie == PieSuma)
            {
                col.SummaryItem.SummaryType = SummaryItemType.Sum;
                col.SummaryItem.DisplayFormat = "{0:" + formatoPie + "}";
            }
            else if (pie == PieCierre)
            {
                col.SummaryItem.SummaryType = SummaryItemType.Custom;
                col.SummaryItem.DisplayFormat = "{0:" + formatoPie + "}";
            }
            return col;
        }

        // Los pies de existencia y valores NO suman columna por columna: muestran el cierre
        // del período. Sumar renglones que son estados daba una existencia sin sentido.
        private void ViewKardex_CustomSummaryCalculate(object? sender, CustomSummaryEventArgs e)
        {
            // Only total footers are handled, and only in the Finalize stage, which the grid
            // raises once after the rows are processed; the Start and Calculate stages are left
            // alone because the value does not depend on the rows.
            if (e.Item is not GridSummaryItem gsi) { return; }
            if (e.SummaryProcess != CustomSummaryProcess.Finalize) { return; }

            // Fields other than these four keep whatever the grid gives them; every column defined
            // with PieCierre is covered here.
            switch (gsi.FieldName)
            {
                case "ExistenciaActual":   e.TotalValue = _cierre.Existencia; break;
                case "ExistenciaAuxiliar": e.TotalValue = _cierre.ExistenciaAuxiliar; break;
                case "ValorUltimoCosto":   e.TotalValue = _cierre.ValorUltimo; break;
                case "ValorCostoPromedio": e.TotalValue = _cierre.ValorPromedio; break;
            }
        }

        // ── Carga de filtros ──────────────────────────────────────────────────────────────────

        private void CargarDatosFiltros()
        {
            // Both lookups load in one try: on any failure the error only goes to the debug log
            // and the lookups may stay without data, so a later search fails validation instead of
            // raising an error.
            try
            {
                // An empty search text is passed, and the whole result becomes the article list
                // that AutoFilter narrows as the user types.
                DataTable tblArt = KardexService.BuscarArticulos("");
                luArticulo.Properties.DataSource    = tblArt;
                luArticulo.Properties.ValueMember   = "IdArticulo";
                luArticulo.Properties.DisplayMember = "Descripcion";
                luArticulo.Properties.Columns.Clear();
                luArticulo.Properties.Columns.Add(new LookUpColumnInfo("Clave",       "Clave",       90));
                luArticulo.Properties.Columns.Add(new LookUpColumnInfo("Descripcion", "Descripción", 280));
                luArticulo.Properties.PopupWidth   = 420;
                luArticulo.Properties.SearchMode   = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
                luArticulo.Properties.BestFitMode  = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;

                DataTable tblAlm = KardexService.ObtenerAlmacenes();
                // A synthetic first row whose IdAlmacen is DBNull, so "all warehouses" is a
                // selectable item; EditValue DBNull picks it by default.
                DataRow filaTodos = tblAlm.NewRow();
                filaTodos["IdAlmacen"] = DBNull.Value;
                filaTodos["Nombre"]    = "(Todos)";
                tblAlm.Rows.InsertAt(filaTodos, 0);

                luAlmacen.Properties.DataSource  = tblAlm;
                luAlmacen.EditValue = DBNull.Value;

                // Called again here because the group list can only be loaded once the form is up;
                // when the combo is already in group mode this reloads that list.
                AplicarModoAgrupar();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[KardexFrm] CargarDatosFiltros: " + ex.Message, null);
            }
        }

        // ── Buscar ────────────────────────────────────────────────────────────────────────────

        private void BtnBuscar_Click(object? sender, EventArgs e)
        {
            // SelectedIndex -1 (nothing selected) also counts as article mode, matching
            // AplicarModoAgrupar.
            bool porArticulo = cboAgrupar.SelectedIndex <= 0;
            int idArticulo = 0;
            int idAgrupador = 0;
            if (porArticulo)
            {
                // Any EditValue that is not an int, such as null or DBNull, becomes 0 and triggers
                // the warning below.
                idArticulo = luArticulo.EditValue is int x ? x : 0;
                if (idArticulo <= 0)
                {
                    XtraMessageBox.Show("Seleccione un artículo.", "Kardex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            else
            {
                idAgrupador = luAgrupador.EditValue is int y ? y : 0;
                if (idAgrupador <= 0)
                {
                    XtraMessageBox.Show(
                        "Seleccione un(a) " + EtiquetaTipo(TipoAgrupadorSeleccionado()) + ".",
                        "Kardex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Both dates must be real DateTime values; a cleared editor holds null and stops the
            // search here.
            if (dtInicio.EditValue is not DateTime fechaInicio ||
                dtFin.EditValue    is not DateTime fechaFin)
            {
                XtraMessageBox.Show("Indique un rango de fechas válido.", "Kardex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Equal dates are accepted, giving a one-day range.
            if (fechaInicio > fechaFin)
            {
                XtraMessageBox.Show("La fecha inicio no puede ser mayor que la fecha fin.", "Kardex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int? idAlmacen = luAlmacen.EditValue is int ia && ia > 0 ? ia : null;
            string lblAlmacenTxt = idAlmacen == null ? "Todos los almacenes" : luAlmacen.Text;

            try
            {
                // Everything from here on is inside the try, so a service error shows a message
                // box and the finally block always restores the cursor.
                Cursor = Cursors.WaitCursor;

                TipoAgrupador tipoAgr = porArticulo ? TipoAgrupador.Familia : TipoAgrupadorSeleccionado();
                DataTable dt;
                if (porArticulo)
                {
                    dt = KardexService.ObtenerKardex(idArticulo, idAlmacen, fechaInicio, fechaFin, _veCostos);
                    _tituloReporte = "Artículo: " + luArticulo.Text;
                }
                else
                {
                    dt = KardexService.ObtenerKardexAgrupado(
                        tipoAgr, idAgrupador, idAlmacen, fechaInicio, fechaFin, _veCostos);
                    _tituloReporte = "Agrupado por " + EtiquetaTipo(tipoAgr) + ": " + luAgrupador.Text;
                }
                _subtituloReporte = $"{lblAlmacenTxt}  ·  Del {fechaInicio:dd/MM/yyyy} al {fechaFin:dd/MM/yyyy}";
                _ultAlmacenTxt = idAlmacen.HasValue ? "Almacén: " + lblAlmacenTxt : lblAlmacenTxt;
                // Header texts and the _ult snapshot are written only after the service call has
                // returned, so a failed query leaves the previous snapshot in place for the PDF.
                _ultPorArticulo = porArticulo;

                _ultIdArticulo  = idArticulo;
                _ultTipoAgr     = tipoAgr;
                _ultIdAgrupador = idAgrupador;
                _ultIdAlmacen   = idAlmacen;
                _ultIni         = fechaInicio;
                _ultFin         = fechaFin;
                // Enables BtnPdf_Click; it stays true for the life of the form once any search has
                // succeeded.
                _hayConsulta    = true;

                // El cierre se calcula UNA vez por consulta.
                _cierre = Core.Inventario.KardexCierre.Cerrar(RenglonesParaCierre(dt));

                // _cierre is assigned before binding so that any footer recalculation triggered by
                // the new data source already reads this query's close rather than the previous
                // one.
                gridKardex.DataSource = dt;
                // Grouping is applied after binding so the Articulo column groups the new rows.
                AplicarVistaAgrupada(agrupado: !porArticulo);

                // Almacén: con un almacén fijo no aporta, así que se oculta. Con todos los
                // almacenes se muestra de primero, o de segundo tras el Artículo si se agrupa.
                DevExpress.XtraGrid.Columns.GridColumn? colAlm = viewKardex.Columns["Almacen"];
                if (colAlm != null)
                {
                    // Example: with all warehouses in article mode the column moves to position 0;
                    // in group mode it takes position 1, after Artículo.
                    colAlm.Visible = idAlmacen == null;
                    if (colAlm.Visible && porArticulo == false)
                    {
                        colAlm.VisibleIndex = 1;
                    }
                    else if (colAlm.Visible)
                    {
                        colAlm.VisibleIndex = 0;
                    }
                }
                // The Talla column shows only if some row has a non-blank size, and it is then
                // placed right after the Concepto column.
                bool hayAlgunaTalla = dt.Columns.Contains("Talla") &&
                    dt.AsEnumerable().Any(r => !string.IsNullOrWhiteSpace(r["Talla"]?.ToString()));
                var colTalla = viewKardex.Columns["Talla"];
                if (colTalla != null)
                {
                    colTalla.Visible = hayAlgunaTalla;
                    if (hayAlgunaTalla)
                    {
                        var colDoc = viewKardex.Columns["TipoMovimiento"];
                        if (colDoc != null) { colTalla.VisibleIndex = colDoc.VisibleIndex + 1; }
                    }
                }
                // Existencias AUXILIAR: solo cuando algún renglón trae movimiento o saldo
                // auxiliar distinto de cero; si no, las columnas se ocultan.
                bool hayAux = dt.Columns.Contains("EntradasAux") && dt.AsEnumerable().Any(r =>
                    (r["EntradasAux"] != DBNull.Value     && Convert.ToDecimal(r["EntradasAux"]) != 0) ||
                    (r["SalidasAux"] != DBNull.Value      && Convert.ToDecimal(r["SalidasAux"]) != 0) ||
                    (r["ExistenciaAuxiliar"] != DBNull.Value && Convert.ToDecimal(r["ExistenciaAuxiliar"]) != 0));
                // The three auxiliary columns are shown or hidden together by the single hayAux
                // flag.
                foreach (string colX in new[] { "EntradasAux", "SalidasAux", "ExistenciaAuxiliar" })
                {
                    if (viewKardex.Columns[colX] != null) { viewKardex.Columns[colX].Visible = hayAux; }
                }

                // Forces the footers to recompute now that _cierre and the column set match the
                // new data.
                viewKardex.UpdateTotalSummary();
                // The totals strip is refreshed even for an empty result, in which case the dash
                // placeholders return before the message below.
                ActualizarTotales(dt, agrupado: !porArticulo);

                if (dt.Rows.Count == 0)
                {
                    XtraMessageBox.Show(
                        "No se encontraron movimientos en el rango seleccionado.\n" +
                        "Verifique el rango de fechas y el almacén.",
                        "Kardex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar el Kardex:\n" + ex.Message,
                    "Kardex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>Proyecta la última consulta a las cifras que el cierre necesita. Los costos
        /// y la existencia auxiliar nulos pasan como <c>null</c> y el cierre decide qué hacer
        /// con el faltante.</summary>
        private static System.Collections.Generic.IEnumerable<Core.Inventario.KardexCierre.Renglon> RenglonesParaCierre(DataTable dt)
        {
            // Campo por campo: la columna puede no venir en la consulta.
            bool Tiene(DataRow r, string c) => dt.Columns.Contains(c) && r[c] != DBNull.Value;
            // Lazy iterator: rows are read only while KardexCierre.Cerrar enumerates them. Each
            // field is checked separately, so a missing column and a DBNull value are handled
            // alike: ids fall back to 0, existence to 0m, and the size id, auxiliary existence and
            // both costs to null. Example: a row whose ValorUltimoCosto is DBNull is passed with
            // uUlt null and a numeric existence.
            foreach (DataRow r in dt.Rows)
            {
                int idArticulo = Tiene(r, "IdArticulo") ? Convert.ToInt32(r["IdArticulo"]) : 0;
                int idAlmacen  = Tiene(r, "IdAlmacen")  ? Convert.ToInt32(r["IdAlmacen"])  : 0;
                int? idArticuloTalla = Tiene(r, "IdArticuloTalla") ? Convert.ToInt32(r["IdArticuloTalla"]) : (int?)null;
                decimal existencia = Tiene(r, "ExistenciaActual")   ? Convert.ToDecimal(r["ExistenciaActual"]) : 0m;
                decimal? existAux  = Tiene(r, "ExistenciaAuxiliar") ? Convert.ToDecimal(r["ExistenciaAuxiliar"]) : (decimal?)null;
                decimal? uUlt      = Tiene(r, "ValorUltimoCosto")   ? Convert.ToDecimal(r["ValorUltimoCosto"])   : (decimal?)null;
                decimal? cProm     = Tiene(r, "ValorCostoPromedio") ? Convert.ToDecimal(r["ValorCostoPromedio"]) : (decimal?)null;
                yield return new Core.Inventario.KardexCierre.Renglon(idArticulo, idAlmacen, idArticuloTalla, existencia, existAux, uUlt, cProm);
            }
        }

        /// <summary>Traduce el combo al tipo de agrupador: Familia, Subfamilia o Categoría.</summary>
        private TipoAgrupador TipoAgrupadorSeleccionado()
        {
            // Matches the item text exactly; "Por artículo", an unknown text or a null selection
            // all fall back to Familia.
            return cboAgrupar.SelectedItem?.ToString() switch
            {
                "Subfamilia" => TipoAgrupador.Subfamilia,
                "Categoría"  => TipoAgrupador.Categoria,
                _            => TipoAgrupador.Familia,
            };
        }

        /// <summary>
        /// Lowercase labels used inside the warning messages, the NullText of the group lookup and
        /// the report title.
        /// </summary>
        private static string EtiquetaTipo(TipoAgrupador t) => t switch
        {
            TipoAgrupador.Subfamilia => "subfamilia",
            TipoAgrupador.Categoria  => "categoría",
            _                        => "familia",
        };

        /// <summary>Alterna el filtro entre “un artículo” y “todos los de un agrupador”.</summary>
        private void AplicarModoAgrupar()
        {
            // The article label is reused as the label of the group lookup, showing for example
            // "Subfamilia:".
            bool porArticulo = cboAgrupar.SelectedIndex <= 0;
            lblArticulo.Visible  = porArticulo;
            luArticulo.Visible   = porArticulo;
            luAgrupador.Visible  = !porArticulo;
            lblArticulo.Text     = porArticulo ? "Artículo:" : cboAgrupar.SelectedItem?.ToString() + ":";

            if (!porArticulo)
            {
                TipoAgrupador tipoAgr = TipoAgrupadorSeleccionado();
                // The group list is reloaded on every switch into a group mode, and EditValue is
                // cleared so an id from another group type is never searched with the new type.
                DataTable dtAgrupadores = KardexService.ObtenerAgrupadores(tipoAgr);
                luAgrupador.Properties.DataSource = dtAgrupadores;
                luAgrupador.Properties.Columns.Clear();
                luAgrupador.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 220));
                luAgrupador.Properties.NullText = "(Seleccione " + EtiquetaTipo(tipoAgr) + "…)";
                luAgrupador.EditValue = null;
            }
        }

        /// <summary>Alterna entre vista simple (por artículo) y agrupada (por agrupador).</summary>
        private void AplicarVistaAgrupada(bool agrupado)
        {
            // Without the Articulo column there is nothing to group by and the view stays as it
            // is.
            var colArt = viewKardex.Columns["Articulo"];
            if (colArt == null) { return; }

            // Group summaries are cleared on every query so switching modes or searching again
            // never stacks duplicate Entradas and Salidas summaries.
            viewKardex.GroupSummary.Clear();

            if (agrupado)
            {
                colArt.Visible      = true;
                colArt.GroupIndex   = 0;
                viewKardex.OptionsView.ShowGroupPanel = false;
                // Group rows add up only movements, with two decimals; the per-article balance is
                // not summed here.
                viewKardex.GroupSummary.Add(DevExpress.Data.SummaryItemType.Sum, "Entradas", null, "Entradas: {0:N2}");
                viewKardex.GroupSummary.Add(DevExpress.Data.SummaryItemType.Sum, "Salidas",  null, "Salidas: {0:N2}");
                // Groups are expanded so the movements are visible right away instead of collapsed
                // headers.
                viewKardex.ExpandAllGroups();
            }
            else
            {
                // GroupIndex -1 ungroups the column before hiding it, turning the view back into a
                // flat list.
                colArt.GroupIndex   = -1;
                colArt.Visible      = false;   // un solo artículo: la columna no aporta
            }
        }

        // ── PDF (vista previa) ────────────────────────────────────────────────────────────────

        private void BtnPdf_Click(object? sender, EventArgs e)
        {
            // Toma la consulta VIGENTE (artículo/agrupador, almacén, rango) y la arma como
            // reporte valorizado con el costo elegido en el combo.
            if (!_hayConsulta || !(gridKardex.DataSource is DataTable t) || t.Rows.Count == 0)
            {
                // Also shown when the last search returned no rows, since the grid then holds an
                // empty table.
                XtraMessageBox.Show("Primero ejecute la consulta (Ver Kardex).",
                    "Vista previa / PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                Cursor = Cursors.WaitCursor;
                // Exactly one of idArt and tipo is set: the article id in article mode, the group
                // type otherwise.
                int? idArt = _ultPorArticulo ? (int?)_ultIdArticulo : null;           // un solo artículo
                TipoAgrupador? tipo = _ultPorArticulo ? null : (TipoAgrupador?)_ultTipoAgr;
                // Filters come from the _ult snapshot, but the cost choice is read from the combo
                // at click time; the last argument is true unless "Costo promedio" (index 1) is
                // selected.
                KardexService.DocumentoKardex dtPdf = KardexService.ObtenerDocumentoValorizado(
                    idArt, tipo, _ultIdAgrupador, _ultIdAlmacen, _ultIni, _ultFin,
                    _veCostos, cboCosto.SelectedIndex != 1);
                Reportes.KardexPdfHelper.MostrarKardex(dtPdf,
                    new Reportes.KardexPdfHelper.Encabezado(_tituloReporte, _ultAlmacenTxt, _ultIni, _ultFin));
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No fue posible generar el PDF:\n" + ex.Message,
                    "Vista previa / PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }
        }

        // ── Exportar Excel ────────────────────────────────────────────────────────────────────

        private void BtnExportar_Click(object? sender, EventArgs e)
        {
            // Only an unbound grid is refused; an empty result from an earlier search still
            // exports.
            if (gridKardex.DataSource == null)
            {
                XtraMessageBox.Show("Primero ejecute la consulta.", "Exportar",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The suggested file name carries today's date as year, month and day digits; the
            // dialog is disposed at the end of the method.
            using var sfd = new SaveFileDialog
            {
                Filter   = "Excel (*.xlsx)|*.xlsx",
                FileName = $"Kardex_{HorarioSistema.Ahora().Date:yyyyMMdd}.xlsx"
            };

            if (sfd.ShowDialog() != DialogResult.OK) { return; }

            try
            {
                // Writes the grid's current view, so hidden columns, grouping and footers as set
                // by the last query shape the file.
                gridKardex.ExportToXlsx(sfd.FileName);
                XtraMessageBox.Show("Archivo exportado correctamente.", "Exportar",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al exportar:\n" + ex.Message, "Exportar",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ── Totales ───────────────────────────────────────────────────────────────────────────

        /// <summary>Sin <paramref name="dt"/>: la consulta quedó vacía y se limpian los
        /// rótulos. Con dato: entradas y salidas son la suma del recorrido, y la existencia
        /// es la del CIERRE, no una suma de estados.</summary>
        private void ActualizarTotales(DataTable? dt, bool agrupado = false)
        {
            // Also used for the initial state from ConfigurarUi. In group mode the third label
            // shows an article count instead of an existence.
            if (dt == null || dt.Rows.Count == 0)
            {
                lblTotalEntradas.Text   = "Total Entradas: —";
                lblTotalSalidas.Text    = "Total Salidas: —";
                lblExistenciaFinal.Text = agrupado ? "Artículos: —" : "Existencia Final: —";
                lblNotaCosto.Text       = string.Empty;
                return;
            }

            // DBNull movements count as zero. Example: rows with Entradas 10, DBNull and 2.5 give
            // "Total Entradas: 12.5000".
            decimal tEnt = 0, tSal = 0;
            foreach (DataRow r in dt.Rows)
            {
                tEnt += r["Entradas"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Entradas"]);
                tSal += r["Salidas"]  == DBNull.Value ? 0 : Convert.ToDecimal(r["Salidas"]);
            }

            lblTotalEntradas.Text = $"Total Entradas: {tEnt:N4}";
            lblTotalSalidas.Text  = $"Total Salidas: {tSal:N4}";

            if (agrupado)
            {
                // Counts distinct article ids across the rows; DBNull ids count as 0 and add one
                // more distinct value. Example: ids 5, 5 and 7 show "Artículos: 2".
                int artDist = dt.AsEnumerable()
                    .Select(r => r["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdArticulo"]))
                    .Distinct().Count();
                lblExistenciaFinal.Text = $"Artículos: {artDist}";
            }
            else
            {
                // The closing existence comes from _cierre, not from the rows; when the close
                // covers more than one key the number of warehouse/size keys is appended.
                lblExistenciaFinal.Text = _cierre.VariasLlaves
                    ? $"Existencia Final: {_cierre.Existencia:N4}  ({_cierre.Llaves} almacén/talla)"
                    : $"Existencia Final: {_cierre.Existencia:N4}";
            }

            // Nota de los renglones valuados con el costo de hoy o sin costo.
            if (_veCostos && dt.Columns.Contains("ValuadoCon"))
            {
                // Counts rows whose ValuadoCon text matches exactly, case-sensitive; the note is
                // built only when costs are visible and the column exists.
                int soloHoy  = dt.AsEnumerable().Count(r => string.Equals(r["ValuadoCon"]?.ToString(), "Costo de hoy", StringComparison.Ordinal));
                int sinCosto = dt.AsEnumerable().Count(r => string.Equals(r["ValuadoCon"]?.ToString(), "Sin costo", StringComparison.Ordinal));
                var notas = new System.Collections.Generic.List<string>();
                if (soloHoy  > 0) notas.Add($"{soloHoy} renglón(es) valuados con el costo de HOY: no guardan el de su día");
                if (sinCosto > 0) notas.Add($"{sinCosto} sin costo: su valor no suma");
                lblNotaCosto.Text = notas.Count == 0 ? string.Empty : string.Join("  ·  ", notas) + ".";
            }
            else
            {
                lblNotaCosto.Text = string.Empty;
            }
        }

        // ── Diseño ────────────────────────────────────────────────────────────────────────────

        protected override void Dispose(bool disposing)
        {
            // Only the components container is disposed here; the controls added to the form are
            // released through base.Dispose.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls and wires every event handler, including the grid's
        /// CustomSummaryCalculate. The grid is added to Controls first so that, with Dock Fill, it
        /// takes the space left between the filter panel docked at the top and the totals panel
        /// docked at the bottom. BeginInit and EndInit bracket the editor properties so their
        /// settings are applied together.
        /// </summary>
        private void InitializeComponent()
        {
            flowFiltros        = new FlowLayoutPanel();
            lblAgrupar         = new LabelControl();
            cboAgrupar         = new ComboBoxEdit();
            lblArticulo        = new LabelControl();
            luArticulo         = new LookUpEdit();
            luAgrupador        = new LookUpEdit();
            lblAlmacen         = new LabelControl();
            luAlmacen          = new LookUpEdit();
            lblInicio          = new LabelControl();
            dtInicio           = new DateEdit();
            lblFin             = new LabelControl();
            dtFin              = new DateEdit();
            btnBuscar          = new SimpleButton();
            btnExportar        = new SimpleButton();
            lblCosto           = new LabelControl();
            cboCosto           = new ComboBoxEdit();
            btnPdf             = new SimpleButton();
            flowTotales        = new FlowLayoutPanel();
            lblTotalEntradas   = new LabelControl();
            lblTotalSalidas    = new LabelControl();
            lblExistenciaFinal = new LabelControl();
            lblNotaCosto       = new LabelControl();
            gridKardex         = new GridControl();
            viewKardex         = new GridView();
            flowFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboAgrupar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)luArticulo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)luAgrupador.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)luAlmacen.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtInicio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtInicio.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtFin.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtFin.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboCosto.Properties).BeginInit();
            flowTotales.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridKardex).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewKardex).BeginInit();
            SuspendLayout();
            //
            // flowFiltros
            //
            flowFiltros.AutoSize = true;
            flowFiltros.AutoSizeMode = AutoSizeMode.GrowOnly;
            flowFiltros.Controls.Add(lblAgrupar);
            flowFiltros.Controls.Add(cboAgrupar);
            flowFiltros.Controls.Add(lblArticulo);
            flowFiltros.Controls.Add(luArticulo);
            flowFiltros.Controls.Add(luAgrupador);
            flowFiltros.Controls.Add(lblAlmacen);
            flowFiltros.Controls.Add(luAlmacen);
            flowFiltros.Controls.Add(lblInicio);
            flowFiltros.Controls.Add(dtInicio);
            flowFiltros.Controls.Add(lblFin);
            flowFiltros.Controls.Add(dtFin);
            flowFiltros.Controls.Add(btnBuscar);
            flowFiltros.Controls.Add(btnExportar);
            flowFiltros.Controls.Add(lblCosto);
            flowFiltros.Controls.Add(cboCosto);
            flowFiltros.Controls.Add(btnPdf);
            flowFiltros.Dock = DockStyle.Top;
            flowFiltros.Location = new Point(0, 0);
            flowFiltros.Name = "flowFiltros";
            flowFiltros.Padding = new Padding(8, 8, 8, 4);
            flowFiltros.Size = new Size(1184, 70);
            flowFiltros.TabIndex = 0;
            //
            // lblAgrupar
            //
            lblAgrupar.AutoSizeMode = LabelAutoSizeMode.None;
            lblAgrupar.Margin = new Padding(0, 5, 4, 4);
            lblAgrupar.Name = "lblAgrupar";
            lblAgrupar.Size = new Size(66, 16);
            lblAgrupar.Text = "Agrupar por:";
            //
            // cboAgrupar
            //
            cboAgrupar.Margin = new Padding(0, 2, 14, 4);
            cboAgrupar.Name = "cboAgrupar";
            cboAgrupar.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboAgrupar.Properties.Items.AddRange(new object[] { "Por artículo", "Familia", "Subfamilia", "Categoría" });
            cboAgrupar.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cboAgrupar.Size = new Size(118, 20);
            cboAgrupar.TabIndex = 1;
            cboAgrupar.SelectedIndexChanged += CboAgrupar_SelectedIndexChanged;
            //
            // lblArticulo
            //
            lblArticulo.AutoSizeMode = LabelAutoSizeMode.None;
            lblArticulo.Margin = new Padding(0, 5, 4, 4);
            lblArticulo.Name = "lblArticulo";
            lblArticulo.Size = new Size(55, 16);
            lblArticulo.Text = "Artículo:";
            //
            // luArticulo
            //
            luArticulo.Margin = new Padding(0, 2, 4, 4);
            luArticulo.Name = "luArticulo";
            luArticulo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            luArticulo.Properties.NullText = "(Seleccione un artículo)";
            luArticulo.Size = new Size(320, 20);
            luArticulo.TabIndex = 2;
            luArticulo.KeyDown += LuArticulo_KeyDown;
            //
            // luAgrupador
            //
            luAgrupador.Margin = new Padding(0, 2, 16, 4);
            luAgrupador.Name = "luAgrupador";
            luAgrupador.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            luAgrupador.Properties.DisplayMember = "Nombre";
            luAgrupador.Properties.NullText = "(Seleccione…)";
            luAgrupador.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
            luAgrupador.Properties.ValueMember = "Id";
            luAgrupador.Size = new Size(260, 20);
            luAgrupador.TabIndex = 3;
            luAgrupador.Visible = false;
            luAgrupador.KeyDown += LuAgrupador_KeyDown;
            //
            // lblAlmacen
            //
            lblAlmacen.AutoSizeMode = LabelAutoSizeMode.None;
            lblAlmacen.Margin = new Padding(0, 5, 4, 4);
            lblAlmacen.Name = "lblAlmacen";
            lblAlmacen.Size = new Size(58, 16);
            lblAlmacen.Text = "Almacén:";
            //
            // luAlmacen
            //
            luAlmacen.Margin = new Padding(0, 2, 16, 4);
            luAlmacen.Name = "luAlmacen";
            luAlmacen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            luAlmacen.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Almacén", 140) });
            luAlmacen.Properties.DisplayMember = "Nombre";
            luAlmacen.Properties.NullText = "(Todos)";
            luAlmacen.Properties.ShowFooter = false;
            luAlmacen.Properties.ShowHeader = false;
            luAlmacen.Properties.ValueMember = "IdAlmacen";
            luAlmacen.Size = new Size(160, 20);
            luAlmacen.TabIndex = 4;
            //
            // lblInicio
            //
            lblInicio.AutoSizeMode = LabelAutoSizeMode.None;
            lblInicio.Margin = new Padding(0, 5, 4, 4);
            lblInicio.Name = "lblInicio";
            lblInicio.Size = new Size(28, 16);
            lblInicio.Text = "Del:";
            //
            // dtInicio
            //
            dtInicio.EditValue = null;
            dtInicio.Margin = new Padding(0, 2, 8, 4);
            dtInicio.Name = "dtInicio";
            dtInicio.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtInicio.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtInicio.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtInicio.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtInicio.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTime;
            dtInicio.Size = new Size(100, 20);
            dtInicio.TabIndex = 5;
            //
            // lblFin
            //
            lblFin.AutoSizeMode = LabelAutoSizeMode.None;
            lblFin.Margin = new Padding(0, 5, 4, 4);
            lblFin.Name = "lblFin";
            lblFin.Size = new Size(20, 16);
            lblFin.Text = "Al:";
            //
            // dtFin
            //
            dtFin.EditValue = null;
            dtFin.Margin = new Padding(0, 2, 16, 4);
            dtFin.Name = "dtFin";
            dtFin.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtFin.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtFin.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtFin.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtFin.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTime;
            dtFin.Size = new Size(100, 20);
            dtFin.TabIndex = 6;
            //
            // btnBuscar
            //
            btnBuscar.Margin = new Padding(0, 2, 8, 4);
            btnBuscar.Name = "btnBuscar";
            btnBuscar.Size = new Size(100, 23);
            btnBuscar.TabIndex = 7;
            btnBuscar.Text = "Ver Kardex";
            btnBuscar.Click += BtnBuscar_Click;
            //
            // btnExportar
            //
            btnExportar.Margin = new Padding(0, 2, 8, 4);
            btnExportar.Name = "btnExportar";
            btnExportar.Size = new Size(110, 23);
            btnExportar.TabIndex = 8;
            btnExportar.Text = "Exportar Excel";
            btnExportar.Click += BtnExportar_Click;
            //
            // lblCosto
            //
            lblCosto.AutoSizeMode = LabelAutoSizeMode.None;
            lblCosto.Margin = new Padding(0, 5, 4, 4);
            lblCosto.Name = "lblCosto";
            lblCosto.Size = new Size(38, 16);
            lblCosto.Text = "Costo:";
            //
            // cboCosto
            //
            cboCosto.Margin = new Padding(0, 2, 6, 4);
            cboCosto.Name = "cboCosto";
            cboCosto.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboCosto.Properties.Items.AddRange(new object[] { "Último costo", "Costo promedio" });
            cboCosto.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cboCosto.Size = new Size(120, 20);
            cboCosto.TabIndex = 9;
            //
            // btnPdf
            //
            btnPdf.Margin = new Padding(0, 2, 0, 4);
            btnPdf.Name = "btnPdf";
            btnPdf.Size = new Size(130, 23);
            btnPdf.TabIndex = 10;
            btnPdf.Text = "Vista previa / PDF";
            btnPdf.Click += BtnPdf_Click;
            //
            // flowTotales
            //
            flowTotales.AutoSize = true;
            flowTotales.AutoSizeMode = AutoSizeMode.GrowOnly;
            flowTotales.Controls.Add(lblTotalEntradas);
            flowTotales.Controls.Add(lblTotalSalidas);
            flowTotales.Controls.Add(lblExistenciaFinal);
            flowTotales.Controls.Add(lblNotaCosto);
            flowTotales.Dock = DockStyle.Bottom;
            flowTotales.Location = new Point(0, 631);
            flowTotales.Name = "flowTotales";
            flowTotales.Padding = new Padding(10, 6, 10, 2);
            flowTotales.Size = new Size(1184, 30);
            flowTotales.TabIndex = 2;
            //
            // lblTotalEntradas
            //
            lblTotalEntradas.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTotalEntradas.AutoSizeMode = LabelAutoSizeMode.None;
            lblTotalEntradas.Name = "lblTotalEntradas";
            lblTotalEntradas.Size = new Size(220, 16);
            //
            // lblTotalSalidas
            //
            lblTotalSalidas.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTotalSalidas.AutoSizeMode = LabelAutoSizeMode.None;
            lblTotalSalidas.Name = "lblTotalSalidas";
            lblTotalSalidas.Size = new Size(220, 16);
            //
            // lblExistenciaFinal
            //
            lblExistenciaFinal.Appearance.FontStyleDelta = FontStyle.Bold;
            lblExistenciaFinal.AutoSizeMode = LabelAutoSizeMode.None;
            lblExistenciaFinal.Name = "lblExistenciaFinal";
            lblExistenciaFinal.Size = new Size(320, 16);
            //
            // lblNotaCosto
            //
            lblNotaCosto.AutoSizeMode = LabelAutoSizeMode.None;
            lblNotaCosto.Name = "lblNotaCosto";
            lblNotaCosto.Size = new Size(480, 16);
            //
            // gridKardex
            //
            gridKardex.Dock = DockStyle.Fill;
            gridKardex.Location = new Point(0, 76);
            gridKardex.MainView = viewKardex;
            gridKardex.Name = "gridKardex";
            gridKardex.Size = new Size(1184, 550);
            gridKardex.TabIndex = 1;
            gridKardex.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewKardex });
            //
            // viewKardex
            //
            viewKardex.GridControl = gridKardex;
            viewKardex.Name = "viewKardex";
            viewKardex.OptionsBehavior.Editable = false;
            viewKardex.OptionsCustomization.AllowFilter = true;
            viewKardex.OptionsCustomization.AllowSort = true;
            viewKardex.OptionsView.ColumnAutoWidth = false;
            viewKardex.OptionsView.ShowFooter = true;
            viewKardex.OptionsView.ShowGroupPanel = false;
            viewKardex.CustomSummaryCalculate += ViewKardex_CustomSummaryCalculate;
            //
            // KardexFrm
            //
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1184, 661);
            Controls.Add(gridKardex);
            Controls.Add(flowTotales);
            Controls.Add(flowFiltros);
            MinimumSize = new Size(640, 400);
            Name = "KardexFrm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Kardex de Artículo";
            Load += KardexFrm_Load;
            flowFiltros.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)cboAgrupar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)luArticulo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)luAgrupador.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)luAlmacen.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtInicio.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtInicio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtFin.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtFin.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboCosto.Properties).EndInit();
            flowTotales.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridKardex).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewKardex).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
