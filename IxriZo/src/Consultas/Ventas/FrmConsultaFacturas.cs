/*
 * Shows a filterable list of invoices read from the vw_facturas view and runs the invoice actions
 * on whichever grid row has focus. CargarDatos asks the database which columns exist, passes that
 * to ConstruirSql, fills the grid, hides technical columns and moves ticket, store and fiscal
 * state next to the folio. Every action reads the focused row through ObtenerIdSeleccionado, and
 * the Estatus value (from the grid or the Facturas table) decides what it may do.
 * ActualizarBotonesTimbrado keeps the toolbar in step. Each dialog, stamping attempt or filter run
 * ends by calling CargarDatos again, so the grid shows the current data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.CFDI;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Reportes;
using IxriZo.Servicios;

namespace IxriZo.Consultas.Ventas;

public sealed class FrmConsultaFacturas : XtraForm
{
    /// <summary>
    /// Built in the constructor, not the designer, and appended to bar1 after the designer buttons.
    /// </summary>
    private readonly BarButtonItem _barBtnTrazabilidad;
    private readonly BarButtonItem _barBtnDescargarPdf;
    /// <summary>
    /// Assigned in ConfigurarFiltros, which the constructor calls, so it is set before Load or
    /// CargarDatos can use it.
    /// </summary>
    private FiltroMovimientosBar _filtros = null!;
    /// <summary>
    /// Its SelectedIndex is turned into a status code through CodigosEstatus, so list items and
    /// array entries must keep the same order.
    /// </summary>
    private DevExpress.XtraEditors.ComboBoxEdit _cboEstatus = null!;

    private IContainer? components;
    private BarManager barManager1 = null!;
    private Bar bar1 = null!;
    private BarButtonItem barBtnAgregar = null!;
    private BarButtonItem barBtnAbrir = null!;
    private BarButtonItem barBtnEditar = null!;
    private BarButtonItem barBtnReimprimir = null!;
    private BarButtonItem barBtnCancelar = null!;
    private BarButtonItem barBtnEnviarCorreo = null!;
    private BarButtonItem barBtnCerrar = null!;
    private BarDockControl barDockControlTop = null!;
    private BarDockControl barDockControlBottom = null!;
    private BarDockControl barDockControlLeft = null!;
    private BarDockControl barDockControlRight = null!;
    private PanelControl panelControl1 = null!;
    private DevExpress.XtraLayout.LayoutControl layoutControl1 = null!;
    private DevExpress.XtraGrid.GridControl gridControl1 = null!;
    private GridView gridView1 = null!;
    private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1 = null!;
    private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1 = null!;

    // Filtro de estatus fiscal del CFDI (5 = en proceso de cancelación).
    internal static readonly int[] CodigosEstatus = { 0, 1, 2, 5, 3, 4 };
    /// <summary>
    /// Equals the code at index 3 of CodigosEstatus, which is the "Solo en proceso de cancelación"
    /// item; ConstruirSql handles it in case 5.
    /// </summary>
    internal const int EstatusEnCancelacion = 5;

    // Columna calculada: estado fiscal vía catálogo compartido.
    internal const string ColEstado = "EstadoFactura";
    /// <summary>
    /// Used both as the SQL alias in ConstruirSql and as the key PresentarTrazabilidad uses to find
    /// the column, so both must match.
    /// </summary>
    internal const string ColTicket = "Ticket";
    /// <summary>
    /// Same pairing as ColTicket: the SQL alias and the grid lookup key for the ticket's store.
    /// </summary>
    internal const string ColTiendaTicket = "TiendaDelTicket";

    /// <summary>
    /// Wires the designer toolbar to the invoice actions, adds two runtime buttons, and builds the
    /// filter bar. Data loads only when the filter bar raises Consultar.
    /// </summary>
    public FrmConsultaFacturas()
    {
        // Must run first: every statement below reads designer fields that are null until this
        // call.
        InitializeComponent();
        ConsultaVistasLayoutHelper.Attach(this);
        Text = "Consulta de Facturas";
        // The grid is display only. Every change goes through the toolbar or the double click,
        // which open other forms.
        gridView1.OptionsBehavior.Editable = false;
        gridView1.OptionsBehavior.ReadOnly = true;
        gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
        gridView1.OptionsView.ShowGroupPanel = false;
        gridView1.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;

        // The designer buttons are reused: Reimprimir prints the PDF, Cancelar downloads the XML,
        // and Editar becomes Timbrar further down. The email button is hidden.
        barBtnReimprimir.Caption = "Imprimir PDF";
        barBtnCancelar.Caption = "Descargar XML";
        barBtnCancelar.Visibility = BarItemVisibility.Always;
        barBtnEnviarCorreo.Visibility = BarItemVisibility.Never;
        ConsultaVistasLayoutHelper.MarcarCerrarVentana(barBtnCerrar);

        barBtnAgregar.ItemClick += delegate { AbrirNuevaFactura(); };
        barBtnAbrir.ItemClick += delegate { AbrirConsultaFactura(); };
        barBtnEditar.Caption = "Timbrar";
        barBtnEditar.ItemClick += delegate { TimbrarFacturaSeleccionada(); };
        barBtnReimprimir.ItemClick += delegate { ImprimirPdfFacturaSeleccionada(); };
        barBtnCancelar.ItemClick += delegate { DescargarXmlFacturaSeleccionada(); };
        // Each focus change re-runs the enablement check. That check may query the database when
        // the grid row does not say "Timbrada".
        gridView1.FocusedRowChanged += delegate { ActualizarBotonesTimbrado(); };
        GridViewHelper.ReforzarSeleccion(gridView1, ActualizarBotonesTimbrado);

        // Created with barManager1 so the manager owns and displays it like the designer items.
        _barBtnTrazabilidad = new BarButtonItem(barManager1, "Ver trazabilidad");
        _barBtnTrazabilidad.ItemClick += delegate { VerTrazabilidadSeleccionada(); };
        bar1.AddItem(_barBtnTrazabilidad);

        // Descarga manual del PDF timbrado (reutiliza el render de impresión).
        _barBtnDescargarPdf = new BarButtonItem(barManager1, "Descargar PDF");
        _barBtnDescargarPdf.ItemClick += delegate { DescargarPdfFacturaSeleccionada(); };
        bar1.AddItem(_barBtnDescargarPdf);

        // Doble clic propio de la grilla: consulta o edición según el estado.
        gridView1.DoubleClick += GridView1_DoubleClick;
        GridAccionesHelper.DobleClicPropio(gridView1);

        // Runs before Load so _filtros exists when the Load handler calls CargarCatalogos.
        ConfigurarFiltros();

        Load += (_, __) =>
        {
            _filtros.CargarCatalogos();
            // No data is loaded yet, so with no focused row all action buttons start disabled.
            ActualizarBotonesTimbrado();
        };
    }

    /// <summary>
    /// Builds the filter bar, adds the status combo as an extra field, and connects the bar's
    /// Consultar and Limpiado events to this form.
    /// </summary>
    private void ConfigurarFiltros()
    {
        _filtros = new FiltroMovimientosBar { CascadaAlmacenPorTienda = true };

        _cboEstatus = new DevExpress.XtraEditors.ComboBoxEdit { Size = new System.Drawing.Size(230, 22) };
        // Typing is disabled, so SelectedIndex can only be one of the six items or -1.
        _cboEstatus.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        _cboEstatus.Properties.Items.AddRange(new object[]
        {
            "Vigentes (timbradas + pendientes)",
            "Solo timbradas",
            "Solo pendientes de timbrar",
            "Solo en proceso de cancelación",
            "Solo canceladas",
            "Todas (incluye canceladas)",
        });
        // Index 0 maps to code 0, so the default query shows non-cancelled invoices.
        _cboEstatus.SelectedIndex = 0;

        // Fila aparte: se reflujea sola debajo de los filtros, sin posición estática.
        _filtros.AgregarCampos(IxriZo.Helpers.UiReflujo.Campo("Estatus:", _cboEstatus, 230, 52, 26));
        _filtros.MostrarFiltros(true, true, true, false, false);
        // The query only runs on the bar's Consultar event, not when the combo changes.
        _filtros.Consultar += CargarDatos;
        // Clearing resets the status to index 0 and unbinds the grid. With no rows,
        // ActualizarBotonesTimbrado disables every action.
        _filtros.Limpiado += () =>
        {
            _cboEstatus.SelectedIndex = 0;
            gridControl1.DataSource = null;
            ActualizarBotonesTimbrado();
        };

        // Z-order inside panelControl1: the filter bar goes to the back and layoutControl1 to the
        // front. With docked controls, WinForms lays out the back one first.
        panelControl1.Controls.Add(_filtros);
        _filtros.SendToBack();
        layoutControl1.BringToFront();
    }

    /// <summary>
    /// Opens a cancelled or stamped invoice read-only and any other invoice for editing and
    /// stamping.
    /// </summary>
    private void GridView1_DoubleClick(object sender, EventArgs e)
    {
        // Cursor.Position is in screen coordinates, so it is converted to grid client coordinates
        // before hit testing.
        var hitInfo = gridView1.CalcHitInfo(gridControl1.PointToClient(Cursor.Position));
        // Ignores clicks on headers, empty space and group rows, which have negative handles.
        if (!hitInfo.InRow || hitInfo.RowHandle < 0) return;
        // Focusing the clicked row first makes the selection helpers below read that row and not
        // the previously focused one.
        gridView1.FocusedRowHandle = hitInfo.RowHandle;

        if (FacturaCanceladaSeleccionada() || FacturaTimbradaSeleccionada())
            AbrirConsultaFactura();
        else
            AbrirEditarTimbrarFactura();
    }

    /// <summary>
    /// Opens FacturaCFDIFrm in its editable mode on the focused invoice.
    /// </summary>
    private void AbrirEditarTimbrarFactura()
    {
        var idFactura = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");
        if (!idFactura.HasValue)
        {
            XtraMessageBox.Show("Seleccione una factura.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var frm = new FacturaCFDIFrm();
        // The invoice loads on Shown, after the form is visible. ShowDialog blocks, so the reload
        // below runs only after the dialog closes.
        frm.Shown += (_, __) => frm.CargarFacturaExistente(idFactura.Value);
        frm.ShowDialog(this);
        CargarDatos();
        ActualizarBotonesTimbrado();
    }

    /// <summary>
    /// Reads the first Cancelada/cancelada value on the focused row. A missing column or empty
    /// value gives false. "True"/"False" parse as booleans. Otherwise "1" or any text starting with
    /// "S" in any case counts as cancelled, so "Si" gives true and "0" gives false.
    /// </summary>
    private bool FacturaCanceladaSeleccionada()
    {
        var valor = ObtenerTextoCampoSeleccionado("Cancelada", "cancelada");
        if (string.IsNullOrWhiteSpace(valor))
            return false;

        if (bool.TryParse(valor, out var canceladaBool))
            return canceladaBool;

        return valor.Trim() == "1" || valor.StartsWith("S", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same flow as AbrirEditarTimbrarFactura, but switches the form to read-only before showing
    /// it.
    /// </summary>
    private void AbrirConsultaFactura()
    {
        var idFactura = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");
        if (!idFactura.HasValue)
        {
            XtraMessageBox.Show("Seleccione una factura.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var frm = new FacturaCFDIFrm();
        frm.ConfigurarModoSoloConsulta();
        frm.Shown += (_, __) => frm.CargarFacturaExistente(idFactura.Value);
        frm.ShowDialog(this);
        CargarDatos();
        ActualizarBotonesTimbrado();
    }

    // Público para que un host pueda recargar la consulta desde fuera.
    public void CargarDatos()
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew(nameof(CargarDatos), "Consultas/Ventas/FrmConsultaFacturas.cs");
            // The column checks let one query work on databases with or without Fecha, Estatus or
            // Cancelada. A null combo falls back to index 0.
            var sql = ConstruirSql(
                FacturasClienteSql.Detectar(cn, null),
                ReporteFiltros.ColExiste(cn, "Facturas", "Fecha"),
                ReporteFiltros.ColExiste(cn, "Facturas", "Estatus"),
                ReporteFiltros.ColExiste(cn, "Facturas", "Cancelada"),
                CodigoEstatus(_cboEstatus?.SelectedIndex ?? 0),
                _filtros.TiendasSeleccionadas(), _filtros.CajasSeleccionadas(), _filtros.AlmacenesSeleccionados(),
                f => ReporteFiltros.CandadoFranquicia(f));

            using var cmd = new SqlCommand(sql, cn);
            // Allows up to 120 seconds for the query.
            cmd.CommandTimeout = 120;
            // ConstruirSql references @desde and @hasta whenever the Fecha column exists, so those
            // values must come from this call.
            _filtros.AgregarParametros(cmd);
            var dt = new System.Data.DataTable();
            dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmConsultaFacturas));

            gridControl1.DataSource = dt;
            // Auto width is turned off so the widths from BestFitColumns stand and the grid
            // scrolls horizontally.
            gridView1.OptionsView.ColumnAutoWidth = false;
            GridViewHelper.AplicarPresentacionColumnas(gridView1);
            gridView1.BestFitColumns();
            GridViewHelper.AplicarTodasMejoras(gridView1);

            // La PK (id/id_factura/IdFactura) se oculta acá, DESPUÉS de
            // BestFitColumns/AplicarTodasMejoras, que recorren las columnas para
            // presentación y ancho.
            var pkColumn = gridView1.Columns.Cast<GridColumn>().FirstOrDefault(c =>
                c.FieldName.Equals("id", StringComparison.OrdinalIgnoreCase) ||
                c.FieldName.Equals("id_factura", StringComparison.OrdinalIgnoreCase) ||
                c.FieldName.Equals("IdFactura", StringComparison.OrdinalIgnoreCase));
            if (pkColumn != null) pkColumn.Visible = false;

            // Runs after the hide-the-key step. AplicarVistaGuardada runs after it, so whatever
            // that call restores is applied on top of the positions set here.
            PresentarTrazabilidad();
            ConsultaVistasLayoutHelper.AplicarVistaGuardada(this, gridView1);
            ActualizarBotonesTimbrado();
        }
        catch (Exception ex)
        {
            // Any failure in connection, SQL building or fill ends here. The grid keeps its
            // previous data source.
            XtraMessageBox.Show("Error al consultar facturas: " + ex.Message, "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Turns a combo index into a status code. For example, index 3 gives code 5 and index 5 gives
    /// code 4. Index -1 or anything past the array gives 0, the "vigentes" filter.
    /// </summary>
    private static int CodigoEstatus(int indiceCombo)
        => indiceCombo >= 0 && indiceCombo < CodigosEstatus.Length ? CodigosEstatus[indiceCombo] : 0;

    /// <summary>
    /// Lista de facturas desde vw_facturas. El ticket y su tienda se resuelven con
    /// FacturasClienteSql, que también aplica la ubicación por ticket; el candado
    /// por ventas lo agrega CfdiPendientesSql.
    /// <para>El estado fiscal se calcula con el catálogo compartido
    /// (FacturasClienteArbol) y se muestra en la columna de estado; el filtro
    /// "en proceso de cancelación" se aplica sobre ese estado calculado.</para></summary>
    internal static string ConstruirSql(
        FacturasClienteSql.Esquema esquema, bool tieneFecha, bool tieneEstatus, bool tieneCancelada,
        int estatus,
        IReadOnlyList<int> tiendas, IReadOnlyList<int> cajas, IReadOnlyList<int> almacenes,
        Func<string, string> candado)
    {
        // Starting with 1=1 lets every optional clause below begin with AND, whatever combination
        // applies.
        var sb = new System.Text.StringBuilder(" WHERE 1=1");
        // Half-open range: with @hasta set to a day, rows up to but excluding midnight of the next
        // day are included, so times on the last day still count.
        if (tieneFecha)
            sb.Append(" AND vf.Fecha >= @desde AND vf.Fecha < DATEADD(DAY,1,@hasta)");

        // Estado fiscal (catálogo compartido): se deriva de Cancelada +
        // Estatus de cancelación + Estatus + UUID.
        var estadoCodigo = IxriZo.Core.Reportes.FacturasClienteArbol.EstadoFiscalSql("fe", esquema.Cancelada, esquema.EstatusCancelacion, esquema.Estatus, esquema.Uuid);
        var estadoTexto = IxriZo.Core.Reportes.FacturasClienteArbol.EstadoFiscalTextoSql("fe", esquema.Cancelada, esquema.EstatusCancelacion, esquema.Estatus, esquema.Uuid);
        // OUTER APPLY keeps view rows that have no matching Facturas row; their CodigoEstado and
        // TextoEstado come back NULL.
        var estadoApply = $" OUTER APPLY (SELECT {estadoCodigo} AS CodigoEstado, {estadoTexto} AS TextoEstado" +
                          " FROM dbo.Facturas fe WHERE fe.IdFactura = vf.IdFactura) efs";

        // Filtro por estatus (códigos: 0 vigentes · 1 timbradas · 2 pendientes ·
        // 3 canceladas · 4 todas incl. canceladas · 5 en proceso de cancelación).
        if (tieneEstatus || tieneCancelada)
        {
            // Without the Cancelada column the literal 0 is used: "=0" then matches every row and
            // "=1" (code 3) matches none.
            var canceladaCol = tieneCancelada ? "ISNULL(vf.Cancelada,0)" : "0";
            // Without Estatus the test is always false. Code 1 then returns nothing, and code 2
            // returns every non-cancelled row.
            var timbradaCol = tieneEstatus ? "UPPER(ISNULL(vf.Estatus,''))='TIMBRADA'" : "(1=0)";
            switch (estatus)
            {
                // Example with both columns and code 1: the WHERE gains "AND
                // UPPER(ISNULL(vf.Estatus,''))='TIMBRADA' AND ISNULL(vf.Cancelada,0)=0".
                case 1: sb.Append($" AND {timbradaCol} AND {canceladaCol}=0"); break;
                case 2: sb.Append($" AND NOT ({timbradaCol}) AND {canceladaCol}=0"); break;
                case 3: sb.Append($" AND {canceladaCol}=1"); break;
                case 4: break;
                // Filters on the computed state code from the OUTER APPLY, not on the raw columns.
                // Like the other cases, it applies only when Estatus or Cancelada exists.
                case 5: sb.Append(" AND efs.CodigoEstado = 2"); break;
                // Covers code 0 and any code not listed: only rows not marked cancelled.
                default: sb.Append($" AND {canceladaCol}=0"); break;
            }
        }

        // When the view has its own IdTienda, vf.IdTienda is passed as the extra column; otherwise
        // null is passed.
        sb.Append(FacturasClienteSql.UbicacionPorTicket(esquema, tiendas, cajas, almacenes,
            aliasFactura: "vf", colSello: esquema.FacturaTiendaVista ? "vf.IdTienda" : null));
        sb.Append(CfdiPendientesSql.CandadoPorVentas("vf", esquema.Vias, esquema.PuedeTienda, candado,
            esquema.FacturaTiendaVista ? "vf.IdTienda" : null));

        // Returns the join text plus the column expressions for the ticket and its store, used in
        // the SELECT below.
        var (joinTicket, colTiendaTk, colTicketTk) = FacturasClienteSql.TiendaYTickets(esquema, "vf",
            esquema.FacturaTiendaVista ? "vf.IdTienda" : null);
        // Newest first by date, or by invoice id when the view has no Fecha.
        var orden = tieneFecha ? "vf.Fecha DESC" : "vf.IdFactura DESC";

        // Clause order matters: the joins from TiendaYTickets come before the OUTER APPLY, and the
        // WHERE built in sb follows both, since the WHERE uses efs and vf.
        return $"SELECT vf.*, {colTicketTk} AS {ColTicket}, {colTiendaTk} AS {ColTiendaTicket}, " +
               $"efs.TextoEstado AS {ColEstado} " +
               $"FROM dbo.vw_facturas vf{joinTicket}{estadoApply}{sb} ORDER BY {orden}";
    }

    /// <summary>
    /// Hides technical columns and places ticket, ticket store and state right after the folio. It
    /// looks columns up by field name and skips any that are absent.
    /// </summary>
    private void PresentarTrazabilidad()
    {
        // La PK (id/id_factura/IdFactura) no se quita: se oculta en CargarDatos,
        // después del formateo de grilla.

        // Columnas técnicas ocultas.
        foreach (var tecnica in new[] { "DocumentoOrigenId", "TipoDocumentoOrigen",
                     "TiendaClave", "TiendaNombre", "IdTienda", "Estatus", "EstatusCancelacion" })
        {
            // The indexer returns null for a field that is not in the result set, so columns that
            // don't exist are skipped.
            var info = gridView1.Columns[tecnica];
            if (info != null) info.Visible = false;
        }

        // Junto al folio, el ticket y la tienda del ticket, y después el estado fiscal.
        var colFolio = gridView1.Columns["Folio"];
        // Example: Folio visible at index 2 puts Ticket at 3, store at 4 and Estado at 5. If Folio
        // is missing or hidden, they go to 0, 1 and 2.
        var indice = colFolio is { Visible: true } ? colFolio.VisibleIndex + 1 : 0;
        var colTicket = gridView1.Columns[ColTicket];
        if (colTicket != null) { colTicket.Caption = ColTicket; colTicket.Visible = true; colTicket.VisibleIndex = indice; }
        var colTienda = gridView1.Columns[ColTiendaTicket];
        if (colTienda != null) { colTienda.Caption = "Tienda (del ticket)"; colTienda.Visible = true; colTienda.VisibleIndex = indice + 1; }
        var colEstado = gridView1.Columns[ColEstado];
        if (colEstado != null)
        {
            colEstado.Caption = "Estado";
            colEstado.Visible = true;
            colEstado.VisibleIndex = indice + 2;
            // Keeps at least 170 pixels so longer state texts are not cut off after
            // BestFitColumns.
            colEstado.Width = Math.Max(colEstado.Width, 170);
        }
    }

    /// <summary>
    /// Opens the invoice form with nothing loaded, then reloads the list once the dialog closes.
    /// </summary>
    private void AbrirNuevaFactura()
    {
        using var frm = new FacturaCFDIFrm();
        frm.ShowDialog(this);
        CargarDatos();
        ActualizarBotonesTimbrado();
    }

    /// <summary>
    /// Returns the first candidate column, in the order given, that exists and holds an integer.
    /// Example: "id" and "id_factura" absent and IdFactura = 42 gives 42. With no focused row, or
    /// only non-numeric values, the result is null.
    /// </summary>
    private int? ObtenerIdSeleccionado(params string[] campos)
    {
        foreach (var campo in campos)
        {
            if (gridView1.Columns[campo] == null) continue;

            var value = gridView1.GetFocusedRowCellValue(campo);
            if (value != null && value != DBNull.Value && int.TryParse(value.ToString(), out var id))
                return id;
        }

        return null;
    }

    /// <summary>
    /// Requires a focused invoice that FacturaTimbradaSeleccionada reports as stamped, then sends
    /// it to FacturaPrintService. Print errors are shown, not thrown.
    /// </summary>
    private void ImprimirPdfFacturaSeleccionada()
    {
        var idFactura = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");
        if (!idFactura.HasValue)
        {
            XtraMessageBox.Show("Seleccione una factura.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!FacturaTimbradaSeleccionada())
        {
            XtraMessageBox.Show("Solo se puede imprimir el PDF de facturas timbradas.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            var impresion = new FacturaPrintService();
            impresion.ImprimirFactura(idFactura.Value, true);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("No fue posible imprimir el PDF: " + ex.Message, "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Checks selection and stamped state, finds the stamped XML, picks a destination and writes
    /// the text there.
    /// </summary>
    private void DescargarXmlFacturaSeleccionada()
    {
        var idFactura = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");
        if (!idFactura.HasValue)
        {
            XtraMessageBox.Show("Seleccione una factura.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!FacturaTimbradaSeleccionada())
        {
            XtraMessageBox.Show("La factura seleccionada no está timbrada.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Tries the XMLTimbrado column, then the file in RutaXML, then the FacturasXML table, in
        // that order.
        var xml = ObtenerXmlTimbrado(idFactura.Value);
        if (string.IsNullOrWhiteSpace(xml))
        {
            XtraMessageBox.Show("No se encontró el XML timbrado para la factura seleccionada.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Carpeta configurada si existe; si no, diálogo Guardar.
        var destinoXml = ResolverDestinoDescarga("RUTA_XML", $"Factura_{idFactura.Value}.xml", "XML|*.xml");
        // Null means the user cancelled the Save dialog; nothing is written.
        if (destinoXml == null) return;

        try
        {
            // Replaces any existing file with the same name. With a configured folder, the user is
            // not asked first.
            File.WriteAllText(destinoXml, xml);
            XtraMessageBox.Show($"XML descargado correctamente en:\n{destinoXml}", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("No fue posible guardar el XML: " + ex.Message, "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Renders the PDF to a temporary file before asking for the destination, so a render failure
    /// stops before any dialog appears.
    /// </summary>
    private void DescargarPdfFacturaSeleccionada()
    {
        var idFactura = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");
        if (!idFactura.HasValue)
        {
            XtraMessageBox.Show("Seleccione una factura.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!FacturaTimbradaSeleccionada())
        {
            XtraMessageBox.Show("Solo se puede descargar el PDF de facturas timbradas.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string pdfTemporal;
        try
        {
            pdfTemporal = new FacturaPrintService().ExportarFacturaPdfTemporal(idFactura.Value);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("No fue posible generar el PDF: " + ex.Message, "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Carpeta configurada si existe; si no, diálogo Guardar.
        var destino = ResolverDestinoDescarga("RUTA_PDF", $"Factura_{idFactura.Value}.pdf", "PDF|*.pdf");
        if (destino == null)
        {
            // Cancelling still removes the temporary file. Delete errors are ignored so cleanup
            // never replaces the real outcome.
            try { File.Delete(pdfTemporal); } catch { }
            return;
        }

        try
        {
            // Overwrites an existing destination file.
            File.Copy(pdfTemporal, destino, true);
            XtraMessageBox.Show($"PDF descargado correctamente en:\n{destino}", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("No fue posible guardar el PDF: " + ex.Message, "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs whether or not the copy succeeded, so the temporary file never stays behind.
            try { File.Delete(pdfTemporal); } catch { }
        }
    }

    /// <summary>
    /// Destino de descarga: carpeta CONFIGURADA (clave en CFDIConfig: RUTA_XML/RUTA_PDF)
    /// con el archivo guardado directo — sin diálogo Guardar. Si la carpeta no está
    /// configurada o no existe, abre el diálogo Guardar.
    /// Devuelve null si el usuario cancela.
    /// </summary>
    private string? ResolverDestinoDescarga(string clave, string nombreArchivo, string filtro)
    {
        // Reads the key with an empty default, scoped to CfdiConfigStore.CajaActual.
        var carpeta = CfdiConfigStore.Get(clave, "", CfdiConfigStore.CajaActual);

        // A folder that is set but no longer exists falls through to the dialog and does not fail.
        if (!string.IsNullOrWhiteSpace(carpeta) && Directory.Exists(carpeta))
            return Path.Combine(carpeta, nombreArchivo);

        using var dialogo = new SaveFileDialog { Filter = filtro, FileName = nombreArchivo };
        return dialogo.ShowDialog(this) == DialogResult.OK ? dialogo.FileName : null;
    }

    /// <summary>
    /// Stamped rows enable print, XML and PDF. Timbrar needs a focused row that is not stamped.
    /// Example: a pending row enables only Timbrar, and no row disables all four.
    /// </summary>
    private void ActualizarBotonesTimbrado()
    {
        var timbrada = FacturaTimbradaSeleccionada();
        var haySeleccion = ObtenerIdSeleccionado("id", "id_factura", "IdFactura").HasValue;

        barBtnReimprimir.Enabled = timbrada;
        barBtnCancelar.Enabled = timbrada;
        _barBtnDescargarPdf.Enabled = timbrada;
        barBtnEditar.Enabled = haySeleccion && !timbrada;
    }

    /// <summary>
    /// Checks that the row is not already stamped and passes the partial-invoice guard before
    /// stamping, then reports the result and reloads.
    /// </summary>
    private void TimbrarFacturaSeleccionada()
    {
        var idFactura = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");
        if (!idFactura.HasValue)
        {
            XtraMessageBox.Show("Seleccione una factura.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (FacturaTimbradaSeleccionada())
        {
            XtraMessageBox.Show("La factura seleccionada ya está timbrada.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Guardia de duplicado: una factura del ticket completo cuyo ticket ya tiene
        // renglones facturados en partidas no se timbra.
        if (FacturaParcialService.EsFacturaCompletaSobreTicketConParciales(idFactura.Value))
        {
            XtraMessageBox.Show(
                "Esta factura ampara el TICKET COMPLETO, pero ese ticket ya tiene renglones facturados en partidas.\n\n" +
                "No se puede timbrar (duplicaría lo ya facturado). Cancele esta factura; el remanente se factura desde " +
                "'Facturar en partidas'.",
                "No disponible", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // Up to two attempts. If the first is rejected for the 72-hour window and the user
            // agrees, the invoice date is set to now and the second result is the one reported.
            var resultado = EjecutarTimbrado(idFactura.Value);
            if (!resultado.Exitoso && CfdiVentanaTimbrado.EsRechazoPorVentana72Horas(resultado.Error)
                && CfdiVentanaTimbrado.PreguntarActualizarFecha("La factura"))
            {
                ActualizarFechaFactura(idFactura.Value, Configuracion.HorarioSistema.Ahora());
                resultado = EjecutarTimbrado(idFactura.Value);
            }

            if (resultado.Exitoso)
            {
                XtraMessageBox.Show($"Factura timbrada correctamente.\nUUID: {resultado.UUID}", "Timbrado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                XtraMessageBox.Show($"No se pudo timbrar la factura:\n{resultado.Error}", "Timbrado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Reloads after success or rejection so the grid and buttons show the new Estatus.
            CargarDatos();
            ActualizarBotonesTimbrado();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("Error al timbrar factura: " + ex.Message, "Timbrado", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Blocks the UI thread until stamping ends. Task.Run keeps the awaited work off the UI
    /// synchronization context, so GetResult cannot deadlock. GetAwaiter().GetResult rethrows the
    /// original exception to the caller's catch.
    /// </summary>
    private static TimbradoResult EjecutarTimbrado(int idFactura)
        => System.Threading.Tasks.Task.Run(async () => await new TimbradoService().TimbrarFacturaAsync(idFactura)).GetAwaiter().GetResult();

    /// <summary>
    /// Writes the new date straight to Facturas on its own connection before stamping is retried.
    /// </summary>
    private void ActualizarFechaFactura(int idFactura, System.DateTime nuevaFecha)
    {
        using var cnFac = SqlConnectionFactory.OpenNew(nameof(ActualizarFechaFactura), "Consultas/Ventas/FrmConsultaFacturas.cs");
        using var cmdFac = new SqlCommand("UPDATE Facturas SET Fecha = @f WHERE IdFactura = @id", cnFac);
        cmdFac.Parameters.AddWithValue("@f", nuevaFecha);
        cmdFac.Parameters.AddWithValue("@id", idFactura);
        cmdFac.ExecuteNonQuery();
    }

    /// <summary>
    /// A grid Estatus of "Timbrada" in any case answers true at once. This works even though
    /// PresentarTrazabilidad hides that column, because hidden columns keep their values. Anything
    /// else queries Facturas. A missing row makes ExecuteScalar return null, which becomes 0, so
    /// the result is false.
    /// </summary>
    private bool FacturaTimbradaSeleccionada()
    {
        var textoEstatus = ObtenerTextoCampoSeleccionado("Estatus", "estatus");
        if (!string.IsNullOrWhiteSpace(textoEstatus) && textoEstatus.Equals("Timbrada", StringComparison.OrdinalIgnoreCase))
            return true;

        var idFactura = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");
        if (!idFactura.HasValue)
            return false;

        // Opens its own connection, so this path may open two connections per call.
        if (!ColumnaExisteFactura("Estatus"))
            return false;

        using var cn = SqlConnectionFactory.OpenNew(nameof(FacturaTimbradaSeleccionada), "Consultas/Ventas/FrmConsultaFacturas.cs");
        using var cmd = new SqlCommand(@"
SELECT TOP 1
    CASE WHEN UPPER(ISNULL(Estatus,'')) = 'TIMBRADA' THEN 1 ELSE 0 END
FROM Facturas
WHERE IdFactura = @id", cn);
        cmd.Parameters.AddWithValue("@id", idFactura.Value);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// Returns the first candidate column with a non-null value, as text, or an empty string when
    /// none has one.
    /// </summary>
    private string ObtenerTextoCampoSeleccionado(params string[] campos)
    {
        foreach (var campo in campos)
        {
            if (gridView1.Columns[campo] == null) continue;

            var value = gridView1.GetFocusedRowCellValue(campo);
            if (value != null && value != DBNull.Value)
                return value.ToString() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the first non-blank XML from three sources, or null when all are missing or blank.
    /// Each existence check opens a separate connection.
    /// </summary>
    private string? ObtenerXmlTimbrado(int idFactura)
    {
        using var cn = SqlConnectionFactory.OpenNew(nameof(ObtenerXmlTimbrado), "Consultas/Ventas/FrmConsultaFacturas.cs");

        if (ColumnaExisteFactura("XMLTimbrado"))
        {
            using var cmdX = new SqlCommand("SELECT XMLTimbrado FROM Facturas WHERE IdFactura = @id", cn);
            cmdX.Parameters.AddWithValue("@id", idFactura);
            var valor = cmdX.ExecuteScalar();
            if (valor != null && valor != DBNull.Value)
            {
                var xml = valor.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(xml))
                    return xml;
            }
        }

        if (ColumnaExisteFactura("RutaXML"))
        {
            using var cmdR = new SqlCommand("SELECT RutaXML FROM Facturas WHERE IdFactura = @id", cn);
            cmdR.Parameters.AddWithValue("@id", idFactura);
            var ruta = cmdR.ExecuteScalar()?.ToString() ?? string.Empty;
            // RutaXML is read as a file path. A blank path or a missing file moves on to the
            // history table.
            if (!string.IsNullOrWhiteSpace(ruta) && File.Exists(ruta))
                return File.ReadAllText(ruta);
        }

        if (TablaExiste("FacturasXML"))
        {
            // When there are several history rows, the one with the latest FechaCreacion wins.
            using var cmdXml = new SqlCommand("SELECT TOP 1 XMLTimbrado FROM FacturasXML WHERE IdFactura = @id ORDER BY FechaCreacion DESC", cn);
            cmdXml.Parameters.AddWithValue("@id", idFactura);
            var xmlHist = cmdXml.ExecuteScalar();
            if (xmlHist != null && xmlHist != DBNull.Value)
            {
                var xml = xmlHist.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(xml))
                    return xml;
            }
        }

        return null;
    }

    /// <summary>
    /// COL_LENGTH gives NULL when the column or the dbo.Facturas table is missing, so both cases
    /// return false.
    /// </summary>
    private bool ColumnaExisteFactura(string columna)
    {
        using var cn = SqlConnectionFactory.OpenNew(nameof(ColumnaExisteFactura), "Consultas/Ventas/FrmConsultaFacturas.cs");
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Facturas', @columna) IS NULL THEN 0 ELSE 1 END", cn);
        cmd.Parameters.AddWithValue("@columna", columna);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// The 'U' type limits the match to user tables. The dbo. prefix is added here, so callers pass
    /// the bare name.
    /// </summary>
    private bool TablaExiste(string tabla)
    {
        using var cn = SqlConnectionFactory.OpenNew(nameof(TablaExiste), "Consultas/Ventas/FrmConsultaFacturas.cs");
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@tabla, 'U') IS NULL THEN 0 ELSE 1 END", cn);
        cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// Shows the traceability chain of the focused invoice as a FACTURA document.
    /// </summary>
    private void VerTrazabilidadSeleccionada()
    {
        var idFactura = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");
        if (!idFactura.HasValue) { XtraMessageBox.Show("Seleccione una factura.", "Trazabilidad", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        MostrarTrazabilidad("FACTURA", idFactura.Value);
    }

    /// <summary>
    /// Builds a read-only grid window at run time. With no rows, only a message is shown.
    /// </summary>
    private void MostrarTrazabilidad(string tipoDocumento, int idDocumento)
    {
        var trazSvc = new TrazabilidadService();
        var dtT = trazSvc.ObtenerCadena(tipoDocumento, idDocumento);
        if (dtT.Rows.Count == 0) { XtraMessageBox.Show("No hay información de trazabilidad para el documento seleccionado.", "Trazabilidad", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var frm = new DevExpress.XtraEditors.XtraForm { Text = "Trazabilidad del documento", StartPosition = FormStartPosition.CenterParent, Width = 900, Height = 500 };
        var ucT = new DevExpress.XtraGrid.GridControl { Dock = DockStyle.Fill, DataSource = dtT };
        var gvT = new DevExpress.XtraGrid.Views.Grid.GridView();
        ucT.MainView = gvT;
        ucT.ViewCollection.Add(gvT);
        // Creates one column per DataTable column, because the result's shape is not fixed here.
        gvT.PopulateColumns();
        gvT.OptionsBehavior.Editable = false;
        gvT.OptionsView.ShowGroupPanel = false;
        frm.Controls.Add(ucT);
        frm.ShowDialog(this);
    }

    private void barBtnReimprimir_ItemClick(object sender, ItemClickEventArgs e)
    {
    }

    /// <summary>
    /// Wired in InitializeComponent.
    /// </summary>
    private void barBtnCerrar_ItemClick(object sender, ItemClickEventArgs e)
    {
        Close();
    }

    private void FrmConsultaFacturas_Load(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Disposes the designer container, which owns barManager1, before the base form cleanup.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout: a top bar with seven buttons (Id 0 to 6), and a panel holding the layout
    /// control, which holds the grid, filling the rest of the form. BeginInit and SuspendLayout
    /// calls are paired with EndInit and ResumeLayout at the end.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        barManager1 = new BarManager(components);
        bar1 = new Bar();
        barBtnAgregar = new BarButtonItem();
        barBtnAbrir = new BarButtonItem();
        barBtnEditar = new BarButtonItem();
        barBtnReimprimir = new BarButtonItem();
        barBtnCancelar = new BarButtonItem();
        barBtnEnviarCorreo = new BarButtonItem();
        barBtnCerrar = new BarButtonItem();
        barDockControlTop = new BarDockControl();
        barDockControlBottom = new BarDockControl();
        barDockControlLeft = new BarDockControl();
        barDockControlRight = new BarDockControl();
        panelControl1 = new PanelControl();
        layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
        gridControl1 = new DevExpress.XtraGrid.GridControl();
        gridView1 = new GridView();
        layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
        layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
        ((ISupportInitialize)barManager1).BeginInit();
        ((ISupportInitialize)panelControl1).BeginInit();
        panelControl1.SuspendLayout();
        ((ISupportInitialize)layoutControl1).BeginInit();
        layoutControl1.SuspendLayout();
        ((ISupportInitialize)gridControl1).BeginInit();
        ((ISupportInitialize)gridView1).BeginInit();
        ((ISupportInitialize)layoutControlGroup1).BeginInit();
        ((ISupportInitialize)layoutControlItem1).BeginInit();
        SuspendLayout();
        //
        // barManager1
        //
        barManager1.Bars.AddRange(new Bar[] { bar1 });
        barManager1.DockControls.Add(barDockControlTop);
        barManager1.DockControls.Add(barDockControlBottom);
        barManager1.DockControls.Add(barDockControlLeft);
        barManager1.DockControls.Add(barDockControlRight);
        barManager1.Form = this;
        barManager1.Items.AddRange(new BarItem[] { barBtnAgregar, barBtnAbrir, barBtnEditar, barBtnReimprimir, barBtnCancelar, barBtnEnviarCorreo, barBtnCerrar });
        barManager1.MaxItemId = 7;
        //
        // bar1
        //
        bar1.BarName = "Herramientas";
        bar1.DockCol = 0;
        bar1.DockRow = 0;
        bar1.DockStyle = BarDockStyle.Top;
        bar1.LinksPersistInfo.AddRange(new LinkPersistInfo[]
        {
            new LinkPersistInfo(barBtnAgregar),
            new LinkPersistInfo(barBtnAbrir),
            new LinkPersistInfo(barBtnEditar),
            new LinkPersistInfo(barBtnReimprimir),
            new LinkPersistInfo(barBtnCancelar),
            new LinkPersistInfo(barBtnEnviarCorreo),
            new LinkPersistInfo(barBtnCerrar, true),
        });
        bar1.OptionsBar.AllowQuickCustomization = false;
        bar1.OptionsBar.DrawBorder = false;
        bar1.Text = "Herramientas";
        //
        // barBtnAgregar
        //
        barBtnAgregar.Caption = "Agregar";
        barBtnAgregar.Id = 0;
        barBtnAgregar.Name = "barBtnAgregar";
        //
        // barBtnAbrir
        //
        barBtnAbrir.Caption = "Abrir";
        barBtnAbrir.Id = 1;
        barBtnAbrir.Name = "barBtnAbrir";
        //
        // barBtnEditar
        //
        barBtnEditar.Caption = "Editar";
        barBtnEditar.Id = 2;
        barBtnEditar.Name = "barBtnEditar";
        //
        // barBtnReimprimir
        //
        barBtnReimprimir.Caption = "Reimprimir";
        barBtnReimprimir.Id = 3;
        barBtnReimprimir.Name = "barBtnReimprimir";
        barBtnReimprimir.ItemClick += barBtnReimprimir_ItemClick;
        //
        // barBtnCancelar
        //
        barBtnCancelar.Caption = "Cancelar";
        barBtnCancelar.Id = 4;
        barBtnCancelar.Name = "barBtnCancelar";
        //
        // barBtnEnviarCorreo
        //
        barBtnEnviarCorreo.Caption = "Enviar por correo";
        barBtnEnviarCorreo.Id = 5;
        barBtnEnviarCorreo.Name = "barBtnEnviarCorreo";
        //
        // barBtnCerrar
        //
        barBtnCerrar.Caption = "Cerrar";
        barBtnCerrar.Id = 6;
        barBtnCerrar.Name = "barBtnCerrar";
        barBtnCerrar.ItemClick += barBtnCerrar_ItemClick;
        //
        // barDockControlTop
        //
        barDockControlTop.CausesValidation = false;
        barDockControlTop.Dock = DockStyle.Top;
        barDockControlTop.Location = new System.Drawing.Point(0, 0);
        barDockControlTop.Manager = barManager1;
        barDockControlTop.Size = new System.Drawing.Size(1100, 35);
        //
        // barDockControlBottom
        //
        barDockControlBottom.CausesValidation = false;
        barDockControlBottom.Dock = DockStyle.Bottom;
        barDockControlBottom.Location = new System.Drawing.Point(0, 698);
        barDockControlBottom.Manager = barManager1;
        barDockControlBottom.Size = new System.Drawing.Size(1100, 0);
        //
        // barDockControlLeft
        //
        barDockControlLeft.CausesValidation = false;
        barDockControlLeft.Dock = DockStyle.Left;
        barDockControlLeft.Location = new System.Drawing.Point(0, 35);
        barDockControlLeft.Manager = barManager1;
        barDockControlLeft.Size = new System.Drawing.Size(0, 663);
        //
        // barDockControlRight
        //
        barDockControlRight.CausesValidation = false;
        barDockControlRight.Dock = DockStyle.Right;
        barDockControlRight.Location = new System.Drawing.Point(1100, 35);
        barDockControlRight.Manager = barManager1;
        barDockControlRight.Size = new System.Drawing.Size(0, 663);
        //
        // panelControl1
        //
        panelControl1.Controls.Add(layoutControl1);
        panelControl1.Dock = DockStyle.Fill;
        panelControl1.Location = new System.Drawing.Point(0, 35);
        panelControl1.Name = "panelControl1";
        panelControl1.Size = new System.Drawing.Size(1100, 663);
        panelControl1.TabIndex = 4;
        //
        // layoutControl1
        //
        layoutControl1.Controls.Add(gridControl1);
        layoutControl1.Dock = DockStyle.Fill;
        layoutControl1.Location = new System.Drawing.Point(2, 2);
        layoutControl1.Name = "layoutControl1";
        layoutControl1.Root = layoutControlGroup1;
        layoutControl1.Size = new System.Drawing.Size(1096, 659);
        layoutControl1.TabIndex = 0;
        //
        // gridControl1
        //
        gridControl1.Location = new System.Drawing.Point(16, 16);
        gridControl1.MainView = gridView1;
        gridControl1.MenuManager = barManager1;
        gridControl1.Name = "gridControl1";
        gridControl1.Size = new System.Drawing.Size(1064, 627);
        gridControl1.TabIndex = 4;
        gridControl1.ViewCollection.AddRange(new BaseView[] { gridView1 });
        //
        // gridView1
        //
        gridView1.GridControl = gridControl1;
        gridView1.Name = "gridView1";
        //
        // layoutControlGroup1
        //
        layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
        layoutControlGroup1.GroupBordersVisible = false;
        layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem1 });
        layoutControlGroup1.Name = "layoutControlGroup1";
        layoutControlGroup1.Size = new System.Drawing.Size(1096, 659);
        layoutControlGroup1.TextVisible = false;
        //
        // layoutControlItem1
        //
        layoutControlItem1.Control = gridControl1;
        layoutControlItem1.Location = new System.Drawing.Point(0, 0);
        layoutControlItem1.Name = "layoutControlItem1";
        layoutControlItem1.Size = new System.Drawing.Size(1070, 633);
        layoutControlItem1.TextVisible = false;
        //
        // FrmConsultaFacturas
        //
        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1100, 698);
        Controls.Add(panelControl1);
        Controls.Add(barDockControlLeft);
        Controls.Add(barDockControlRight);
        Controls.Add(barDockControlBottom);
        Controls.Add(barDockControlTop);
        Font = new System.Drawing.Font("Segoe UI", 8.25F);
        Name = "FrmConsultaFacturas";
        Text = "Consulta de Facturas";
        WindowState = FormWindowState.Maximized;
        Load += FrmConsultaFacturas_Load;
        ((ISupportInitialize)barManager1).EndInit();
        ((ISupportInitialize)panelControl1).EndInit();
        panelControl1.ResumeLayout(false);
        ((ISupportInitialize)layoutControl1).EndInit();
        layoutControl1.ResumeLayout(false);
        ((ISupportInitialize)gridControl1).EndInit();
        ((ISupportInitialize)gridView1).EndInit();
        ((ISupportInitialize)layoutControlGroup1).EndInit();
        ((ISupportInitialize)layoutControlItem1).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
