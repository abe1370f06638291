/*
 * Shows the rows of the vw_ventas_cliente view in a read-only grid, filtered by a shared filter
 * bar and an optional client-type combo, and exports that grid. On Load the view is probed for
 * store, till and seller columns, which decides the filters the bar offers and the columns
 * CargarDatos hands it. The bar's Consultar event, or F5, runs CargarDatos, which rebuilds the SQL
 * and rebinds the grid. Limpiado empties the grid and resets the client-type controls.
 */
using System.Data;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;

namespace IxriZo.Consultas.Personalizadas;

public partial class FrmConsultaVentasporCliente : XtraForm
{
    private readonly string viewName = "vw_ventas_cliente";
    private readonly ComboBoxEdit _cboTipo = new();
    private readonly CheckEdit _chkAgrupar = new();
    private FiltroMovimientosBar _barra = null!;
    /// <summary>
    /// The three column flags stay false unless every probe in ResolverEsquema succeeds; _resuelto
    /// is set only in that case.
    /// </summary>
    private bool _tieneTienda, _tieneCaja, _tieneVendedor, _resuelto;

    public FrmConsultaVentasporCliente()
    {
        InitializeComponent();
        ConstruirPanelFiltros();
        ConsultaVistasLayoutHelper.Attach(this);
        barBtnExportarPdf.ItemClick += delegate { ExportarPdf(); };
        barBtnVistaPrevia.ItemClick += delegate { VistaPrevia(); };
        barBtnExportarCsv.ItemClick += delegate { ExportarCsv(); };
        barBtnExportarExcel.ItemClick += delegate { ExportarExcel(); };
        barBtnCerrar.ItemClick += delegate { Close(); };
        Load += delegate
        {
            ResolverEsquema();
            _barra.CargarCatalogos();
            TipoClienteReporte.CargarCombo(_cboTipo);
        };
    }

    private void ConstruirPanelFiltros()
    {
        var panel = new PanelControl { Dock = DockStyle.Top, Height = 36 };
        TipoClienteReporte.AgregarABarra(panel, _cboTipo, _chkAgrupar, 8, 8);
        _chkAgrupar.CheckedChanged += delegate
            { TipoClienteReporte.PrepararGrid(gridView1, _chkAgrupar.Checked, "Tipo de cliente"); };
        Controls.Add(panel);
        _barra = FiltroMovimientosBar.Montar(this);
        _barra.Consultar += CargarDatos;
        _barra.Limpiado += delegate
        {
            gridControl1.DataSource = null;
            _cboTipo.SelectedIndex = -1;
            _chkAgrupar.Checked = false;
        };
        KeyPreview = true;
        // KeyPreview lets the form see F5 before the focused control does, so the key runs the
        // same query path as the bar's own consult action.
        KeyDown += delegate(object? _, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5) { _barra.LanzarConsulta(); e.Handled = true; }
        };
    }

    private void ResolverEsquema()
    {
        // The guard skips further probing once a probe has succeeded.
        if (_resuelto) return;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            _tieneTienda = ReporteFiltros.ColExiste(cn, viewName, "IdTienda");
            _tieneCaja = ReporteFiltros.ColExiste(cn, viewName, "IdCaja");
            _tieneVendedor = ReporteFiltros.ColExiste(cn, viewName, "IdVendedor");
            _resuelto = true;
        }
        catch (Exception ex) { AppLogger.Debug($"[FrmConsultaVentasporCliente] esquema: {ex.Message}"); }
        // This also runs after a failed probe, with every flag still false.
        _barra.MostrarFiltros(_tieneTienda, false, _tieneCaja, true, _tieneVendedor);
    }

    private void CargarDatos()
    {
        using var cn = SqlConnectionFactory.OpenNew();
        // Columns the view lacks are passed as null.
        var f = new FiltroMovimientosColumnas
        {
            ColFecha = "vc.Fecha",
            ColTienda = _tieneTienda ? "vc.IdTienda" : null,
            ColCaja = _tieneCaja ? "vc.IdCaja" : null,
            ColCajero = "vc.IdUsuario",
            ColVendedor = _tieneVendedor ? "vc.IdVendedor" : null,
        };
        // Unlike the other columns, IdCliente is probed again on each query.
        bool tieneIdCliente = ReporteFiltros.ColExiste(cn, viewName, "IdCliente");
        // The join needs both the column and TipoClienteReporte.Disponible, while the select and
        // filter fragments depend only on the column.
        string joinCli = tieneIdCliente && TipoClienteReporte.Disponible
            ? " LEFT JOIN dbo.Clientes c ON c.IdCliente = vc.IdCliente" : "";
        string selCli = tieneIdCliente
            ? TipoClienteReporte.SelectComa("c.TipoCliente", "Tipo de cliente") : "";
        string whereCli = tieneIdCliente
            ? TipoClienteReporte.Where("c.TipoCliente", _cboTipo) : "";

        // WHERE 1=1 lets each fragment be appended as is; with no filters the query is just SELECT
        // vc.* FROM [vw_ventas_cliente] vc WHERE 1=1.
        using var cmd = new SqlCommand(
            $"SELECT vc.*{selCli}" +
            $"\nFROM [{viewName}] vc{joinCli} WHERE 1=1{_barra.ConstruirWhere(f)}{whereCli}", cn);
        // Parameters must match the fragments built above, so the client-type parameter is added
        // under the same tieneIdCliente test as its WHERE fragment.
        _barra.AgregarParametros(cmd);
        if (tieneIdCliente) TipoClienteReporte.AgregarParametro(cmd, _cboTipo);
        var dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmConsultaVentasporCliente));
        TipoClienteReporte.Canonizar(dt, "Tipo de cliente");
        gridControl1.DataSource = dt;
        // Presentation is applied after binding, so it acts on the new columns, and grouping by
        // client type comes last.
        GridViewHelper.AplicarPresentacionColumnas(gridView1);
        gridView1.BestFitColumns();
        GridViewHelper.AplicarTodasMejoras(gridView1);
        TipoClienteReporte.PrepararGrid(gridView1, _chkAgrupar.Checked, "Tipo de cliente");
    }

    private string TituloExport() => TipoClienteReporte.Titulo(Text, _cboTipo);

    private void ExportarPdf()
    {
        var p = PdfExportHelper.ResolverRutaExport("PDF|*.pdf", "FrmConsultaVentasporCliente.pdf");
        if (p != null) PdfExportHelper.ExportarPdf(gridControl1, p, TituloExport());
    }

    private void ExportarExcel()
    {
        var p = PdfExportHelper.ResolverRutaExport("Excel|*.xlsx", "FrmConsultaVentasporCliente.xlsx");
        if (p != null) PdfExportHelper.ExportarXlsx(gridControl1, p, TituloExport());
    }

    private void ExportarCsv()
    {
        // Unlike PDF and Excel, the CSV file name comes from the form caption and no title is
        // passed.
        var p = PdfExportHelper.ResolverRutaExport("CSV|*.csv", Text + ".csv");
        if (p != null) PdfExportHelper.ExportarCsv(gridControl1, p);
    }

    private void VistaPrevia() => PdfExportHelper.MostrarVistaPrevia(gridControl1, TituloExport());
}
