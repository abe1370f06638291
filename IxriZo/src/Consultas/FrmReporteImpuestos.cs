/*
 * Builds a tax summary of non-cancelled sales: the user picks a date range, a grouping and store
 * and register filters, and a grid shows subtotal, discount, IVA, IEPS, total and ticket count per
 * day, per month or as one total. Consultar reads every filter on the UI thread into a Filtros
 * record. Leer then runs on a worker thread, opens its own connection, checks which optional
 * Ventas columns exist, and builds one aggregate query. Pintar binds the result back on the UI
 * thread, formats the money columns and their footer sums, and writes the summary line. The
 * _consultando flag and the disabled button keep the form to one query at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>
/// Reporte Resumen de Impuestos. Agrupa Ventas donde Cancelada=0 por día, por mes o
/// en un solo total, resume Subtotal, Descuento, IVA, IEPS y Total, y muestra totales al pie.
/// IEPS se hace opcional tras comprobar existencia de Ventas.IEPS.
/// </summary>
public sealed class FrmReporteImpuestos : DevExpress.XtraEditors.XtraForm
{
    private const string Titulo = "Resumen de Impuestos";

    /// <summary>
    /// Restores the button caption after a query, because Consultar swaps it for a progress text
    /// while it runs.
    /// </summary>
    private const string TextoConsultar = "Consultar";

    //Candado anti doble corrida en paralelo.

    private bool _consultando; 

    private System.ComponentModel.IContainer? components; 

    private System.Windows.Forms.FlowLayoutPanel flpFiltros;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaDesde;
    private DevExpress.XtraEditors.LabelControl lblDesde;
    private DevExpress.XtraEditors.DateEdit dtDesde;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaHasta;
    private DevExpress.XtraEditors.LabelControl lblHasta;
    private DevExpress.XtraEditors.DateEdit dtHasta;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaAgrupar;
    private DevExpress.XtraEditors.LabelControl lblAgrupar;
    private DevExpress.XtraEditors.ComboBoxEdit cboAgrupar;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaTiendas;
    private DevExpress.XtraEditors.LabelControl lblTiendas;
    private DevExpress.XtraEditors.CheckedComboBoxEdit cboTiendas;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaCajas;
    private DevExpress.XtraEditors.LabelControl lblCajas;
    private DevExpress.XtraEditors.CheckedComboBoxEdit cboCajas;
    private DevExpress.XtraEditors.SimpleButton btnConsultar;
    private DevExpress.XtraEditors.LabelControl lblResumen;
    private DevExpress.XtraGrid.GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView view;

    public FrmReporteImpuestos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        DateTime hoy = HorarioSistema.Ahora().Date;
        dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
        dtHasta.EditValue = hoy;
        // Defaults the period to the first day of the current month through today, so a first
        // Consultar gives month-to-date totals.
        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmReporteImpuestos_Load(object? sender, EventArgs e)
    {
        try
        {
            ReporteFiltros.CargarTiendas(cboTiendas);
            // The register list is first loaded with an empty store selection;
            // cboTiendas_EditValueChanged reloads it whenever the checked stores change.
            ReporteFiltros.CargarCajas(cboCajas, Array.Empty<int>());
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReporteImpuestos.Load", "No se pudieron cargar las tiendas y las cajas del filtro.", ex, null);
        }
    }

    private void cboTiendas_EditValueChanged(object? sender, EventArgs e)
    {
        ReporteFiltros.CargarCajas(cboCajas, ReporteFiltros.Seleccionados(cboTiendas));
    }

    private void btnConsultar_Click(object? sender, EventArgs e)
    {
        Consultar();
    }

    private async void Consultar()
    {
        // Any click that arrives while a query is still running is ignored.
        if (_consultando)
            return;

        if (dtDesde.EditValue is not DateTime desde || dtHasta.EditValue is not DateTime hasta)
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.", Titulo,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        if (hasta.Date < desde.Date)
        {
            XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.", Titulo,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        // All control values are read here on the UI thread, because Leer runs on a worker thread
        // and may only use this snapshot. cboAgrupar's SelectedIndex becomes the grouping mode: 0
        // by day, 1 by month, 2 total; -1 falls into Leer's by-day default.
        var filtros = new Filtros(
            desde.Date,
            hasta.Date,
            cboAgrupar.SelectedIndex,
            ReporteFiltros.CandadoFranquicia("v.IdTienda", cboTiendas, null, null, false),
            ReporteFiltros.Seleccionados(cboCajas));

        _consultando = true;
        btnConsultar.Enabled = false;
        btnConsultar.Text = "Consultando…";
        lblResumen.Text = "Consultando…";
        UseWaitCursor = true;
        try
        {
            var (dt, tieneIeps) = await Task.Run(() => Leer(filtros));
            // The form may have been closed while the query ran, so nothing is painted onto a
            // disposed form.
            if (IsDisposed)
                return;
            Pintar(dt, tieneIeps, filtros.Modo);
        }
        catch (Exception ex)
        {
            if (IsDisposed)
                return;
            // Clears the grid so rows from an earlier query are not shown next to the error
            // message.
            grid.DataSource = null;
            string folio = ErroresUi.Mostrar(this, "FrmReporteImpuestos.Consultar", "No se pudo consultar el resumen de impuestos del periodo.", ex,
                $"desde {filtros.Desde:yyyy-MM-dd} hasta {filtros.Hasta:yyyy-MM-dd}, modo {filtros.Modo}");
            lblResumen.Text = "No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.";
        }
        finally
        {
            // The flag is reset even if the form is disposed, and the controls are only touched if
            // it is still alive.
            _consultando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnConsultar.Text = TextoConsultar;
                btnConsultar.Enabled = true;
            }
        }
    }

    private static (DataTable, bool) Leer(Filtros filtros)
    {
        using SqlConnection cn = SqlConnectionFactory.OpenNew();

        // Each query checks the schema, so databases whose Ventas table lacks IEPS, Descuento or
        // IdCaja still work. Missing money columns become the constant 0, and a missing IdCaja
        // drops the register filter.
        bool tieneIeps = ReporteFiltros.ColExiste(cn, "Ventas", "IEPS", null);
        bool tieneDescuento = ReporteFiltros.ColExiste(cn, "Ventas", "Descuento", null);
        bool tieneCaja = ReporteFiltros.ColExiste(cn, "Ventas", "IdCaja", null);

        string iepsExpr = tieneIeps ? "ISNULL(v.IEPS,0)" : "0";
        string descuentoExpr = tieneDescuento ? "ISNULL(v.Descuento,0)" : "0";
        string candadoTienda = filtros.CandadoTienda;
        // Both filter strings are pasted right after the date condition, so each must be empty or
        // begin with its own AND.
        string filtroCajas = tieneCaja ? ReporteFiltros.InClause("v.IdCaja", filtros.Cajas) : "";

        string periodo, groupBy, orderBy;
        switch (filtros.Modo)
        {
            case 1:
                // Style 126 is ISO 8601, and char(7) keeps its year-month prefix (yyyy-MM), so
                // months sort correctly as text.
                periodo = "CONVERT(char(7), v.Fecha, 126) AS Periodo";
                groupBy = "GROUP BY CONVERT(char(7), v.Fecha, 126)";
                orderBy = "ORDER BY Periodo";
                break;
            case 2:
                // With no GROUP BY the aggregate always returns exactly one row, even over zero
                // sales. COUNT is then 0 and the sums are NULL, which is why Pintar checks for
                // DBNull.
                periodo = "'Total' AS Periodo";
                groupBy = "";
                orderBy = "";
                break;
            default:
                periodo = "CAST(v.Fecha AS date) AS Periodo";
                groupBy = "GROUP BY CAST(v.Fecha AS date)";
                orderBy = "ORDER BY Periodo";
                break;
        }

        // IEPS is taken out of the stored IVA, so the two columns are reported apart. For example,
        // a sale with IVA 16.00 and IEPS 3.00 shows IVA 13.00 and IEPS 3.00.
        string sql = $@"
                SELECT {periodo},
                       CAST(SUM(v.Subtotal) AS decimal(18,2)) AS Subtotal,
                       CAST(SUM({descuentoExpr}) AS decimal(18,2)) AS Descuento,
                       CAST(SUM(v.IVA - {iepsExpr}) AS decimal(18,2)) AS IVA,
                       CAST(SUM({iepsExpr}) AS decimal(18,2)) AS IEPS,
                       CAST(SUM(v.Total) AS decimal(18,2)) AS Total,
                       COUNT(*) AS Tickets
                FROM dbo.Ventas v
                WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @desde AND @hasta{candadoTienda}{filtroCajas}
                {groupBy} {orderBy}";

        var dt = new DataTable();
        using (var cmd = new SqlCommand(sql, cn))
        {
            // Both parameters are whole dates and Fecha is cast to date, so BETWEEN includes every
            // sale on both the first and the last day.
            cmd.Parameters.AddWithValue("@desde", filtros.Desde);
            cmd.Parameters.AddWithValue("@hasta", filtros.Hasta);
            new SqlDataAdapter(cmd).Fill(dt);
        }
        return (dt, tieneIeps);
    }

    private void Pintar(DataTable dt, bool tieneIeps, int modo)
    {
        grid.DataSource = dt;
        // Columns are rebuilt from the new DataTable, so captions, formats and footer sums are set
        // again on every query.
        view.PopulateColumns();

        var colPeriodo = view.Columns["Periodo"];
        if (colPeriodo != null)
        {
            colPeriodo.Caption = "Período";
            // Only by-day mode returns real dates; by-month and total modes return text, so they
            // keep their plain display.
            if (modo == 0)
            {
                colPeriodo.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                colPeriodo.DisplayFormat.FormatString = "dd/MM/yyyy";
            }
        }

        foreach (string campo in new[] { "Subtotal", "Descuento", "IVA", "IEPS", "Total" })
            Dinero(campo);

        var colTickets = view.Columns["Tickets"];
        if (colTickets != null)
            colTickets.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Tickets", "{0:n0}");

        var colIeps = view.Columns["IEPS"];
        // Without a Ventas.IEPS column that column is always zero, so it is hidden rather than
        // shown empty.
        if (colIeps != null && !tieneIeps)
            colIeps.Visible = false;

        view.BestFitColumns();

        int tickets = 0;
        decimal iva = 0m, ieps = 0m, total = 0m;
        foreach (DataRow row in dt.Rows)
        {
            // Sums the same rows as the grid footers so the bold label can repeat the key totals;
            // NULL sums from an empty total-mode row count as zero.
            tickets += row["Tickets"] == DBNull.Value ? 0 : Convert.ToInt32(row["Tickets"]);
            iva += row["IVA"] == DBNull.Value ? 0m : Convert.ToDecimal(row["IVA"]);
            ieps += row["IEPS"] == DBNull.Value ? 0m : Convert.ToDecimal(row["IEPS"]);
            total += row["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Total"]);
        }

        // The ticket count, not the row count, decides emptiness, because total mode returns one
        // row even when nothing was sold.
        if (tickets == 0)
        {
            lblResumen.Text = "No hay ventas en el periodo elegido.";
            return;
        }

        lblResumen.Text = $"Tickets: {tickets:n0}   ·   IVA: {Pesos(iva)}"
            + (tieneIeps ? "   ·   IEPS: " + Pesos(ieps) : string.Empty)
            + "   ·   Total vendido: " + Pesos(total);
    }

    /// <summary>
    /// Gives a money column a peso display format and a footer sum with the same format; columns
    /// not present in the result are skipped.
    /// </summary>
    private void Dinero(string campo)
    {
        var col = view.Columns[campo];
        if (col == null)
            return;
        col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        col.DisplayFormat.FormatString = "$#,##0.00";
        col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, campo, "{0:$#,##0.00}");
    }

    private static string Pesos(decimal v) => v.ToString("$#,##0.00");

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Controls are added grid first, then the summary label and the filter row, so the two
    /// top-docked panels take their height and the grid fills what remains. The cboAgrupar items
    /// must stay in the order of the Modo values that Leer switches on.
    /// </summary>
    private void InitializeComponent()
    {
        this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
        this.tlpCeldaDesde = new System.Windows.Forms.TableLayoutPanel();
        this.lblDesde = new DevExpress.XtraEditors.LabelControl();
        this.dtDesde = new DevExpress.XtraEditors.DateEdit();
        this.tlpCeldaHasta = new System.Windows.Forms.TableLayoutPanel();
        this.lblHasta = new DevExpress.XtraEditors.LabelControl();
        this.dtHasta = new DevExpress.XtraEditors.DateEdit();
        this.tlpCeldaAgrupar = new System.Windows.Forms.TableLayoutPanel();
        this.lblAgrupar = new DevExpress.XtraEditors.LabelControl();
        this.cboAgrupar = new DevExpress.XtraEditors.ComboBoxEdit();
        this.tlpCeldaTiendas = new System.Windows.Forms.TableLayoutPanel();
        this.lblTiendas = new DevExpress.XtraEditors.LabelControl();
        this.cboTiendas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
        this.tlpCeldaCajas = new System.Windows.Forms.TableLayoutPanel();
        this.lblCajas = new DevExpress.XtraEditors.LabelControl();
        this.cboCajas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
        this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
        this.lblResumen = new DevExpress.XtraEditors.LabelControl();
        this.grid = new DevExpress.XtraGrid.GridControl();
        this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.flpFiltros.SuspendLayout();
        this.tlpCeldaDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.dtDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.dtDesde.Properties).BeginInit();
        this.tlpCeldaHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.dtHasta.Properties).BeginInit();
        this.tlpCeldaAgrupar.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.cboAgrupar.Properties).BeginInit();
        this.tlpCeldaTiendas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.cboTiendas.Properties).BeginInit();
        this.tlpCeldaCajas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.cboCajas.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.view).BeginInit();
        this.SuspendLayout();
        // 
        // flpFiltros
        // 
        this.flpFiltros.AutoSize = true;
        this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flpFiltros.Controls.Add(this.tlpCeldaDesde);
        this.flpFiltros.Controls.Add(this.tlpCeldaHasta);
        this.flpFiltros.Controls.Add(this.tlpCeldaAgrupar);
        this.flpFiltros.Controls.Add(this.tlpCeldaTiendas);
        this.flpFiltros.Controls.Add(this.tlpCeldaCajas);
        this.flpFiltros.Controls.Add(this.btnConsultar);
        this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
        this.flpFiltros.Name = "flpFiltros";
        this.flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
        this.flpFiltros.TabIndex = 0;
        // 
        // tlpCeldaDesde
        // 
        this.tlpCeldaDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaDesde.AutoSize = true;
        this.tlpCeldaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaDesde.ColumnCount = 2;
        this.tlpCeldaDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaDesde.Controls.Add(this.lblDesde, 0, 0);
        this.tlpCeldaDesde.Controls.Add(this.dtDesde, 1, 0);
        this.tlpCeldaDesde.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaDesde.Name = "tlpCeldaDesde";
        this.tlpCeldaDesde.RowCount = 1;
        this.tlpCeldaDesde.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaDesde.TabIndex = 0;
        // 
        // lblDesde
        // 
        this.lblDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblDesde.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblDesde.Name = "lblDesde";
        this.lblDesde.TabIndex = 0;
        this.lblDesde.Text = "Desde:";
        // 
        // dtDesde
        // 
        this.dtDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.dtDesde.EditValue = null;
        this.dtDesde.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.dtDesde.Name = "dtDesde";
        this.dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
        new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
        new DevExpress.XtraEditors.Controls.EditorButton()});
        this.dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        this.dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        this.dtDesde.Size = new System.Drawing.Size(115, 20);
        this.dtDesde.TabIndex = 1;
        // 
        // tlpCeldaHasta
        // 
        this.tlpCeldaHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaHasta.AutoSize = true;
        this.tlpCeldaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaHasta.ColumnCount = 2;
        this.tlpCeldaHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaHasta.Controls.Add(this.lblHasta, 0, 0);
        this.tlpCeldaHasta.Controls.Add(this.dtHasta, 1, 0);
        this.tlpCeldaHasta.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaHasta.Name = "tlpCeldaHasta";
        this.tlpCeldaHasta.RowCount = 1;
        this.tlpCeldaHasta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaHasta.TabIndex = 1;
        // 
        // lblHasta
        // 
        this.lblHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblHasta.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblHasta.Name = "lblHasta";
        this.lblHasta.TabIndex = 0;
        this.lblHasta.Text = "Hasta:";
        // 
        // dtHasta
        // 
        this.dtHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.dtHasta.EditValue = null;
        this.dtHasta.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.dtHasta.Name = "dtHasta";
        this.dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
        new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
        new DevExpress.XtraEditors.Controls.EditorButton()});
        this.dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        this.dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        this.dtHasta.Size = new System.Drawing.Size(115, 20);
        this.dtHasta.TabIndex = 1;
        // 
        // tlpCeldaAgrupar
        // 
        this.tlpCeldaAgrupar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaAgrupar.AutoSize = true;
        this.tlpCeldaAgrupar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaAgrupar.ColumnCount = 2;
        this.tlpCeldaAgrupar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaAgrupar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaAgrupar.Controls.Add(this.lblAgrupar, 0, 0);
        this.tlpCeldaAgrupar.Controls.Add(this.cboAgrupar, 1, 0);
        this.tlpCeldaAgrupar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaAgrupar.Name = "tlpCeldaAgrupar";
        this.tlpCeldaAgrupar.RowCount = 1;
        this.tlpCeldaAgrupar.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaAgrupar.TabIndex = 2;
        // 
        // lblAgrupar
        // 
        this.lblAgrupar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblAgrupar.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblAgrupar.Name = "lblAgrupar";
        this.lblAgrupar.TabIndex = 0;
        this.lblAgrupar.Text = "Agrupar:";
        // 
        // cboAgrupar
        // 
        this.cboAgrupar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.cboAgrupar.EditValue = "Por día";
        this.cboAgrupar.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.cboAgrupar.Name = "cboAgrupar";
        this.cboAgrupar.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
        new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.cboAgrupar.Properties.Items.AddRange(new object[] {
        "Por día",
        "Por mes",
        "Total"});
        this.cboAgrupar.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        this.cboAgrupar.Size = new System.Drawing.Size(140, 20);
        this.cboAgrupar.TabIndex = 1;
        // 
        // tlpCeldaTiendas
        // 
        this.tlpCeldaTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaTiendas.AutoSize = true;
        this.tlpCeldaTiendas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaTiendas.ColumnCount = 2;
        this.tlpCeldaTiendas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaTiendas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaTiendas.Controls.Add(this.lblTiendas, 0, 0);
        this.tlpCeldaTiendas.Controls.Add(this.cboTiendas, 1, 0);
        this.tlpCeldaTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaTiendas.Name = "tlpCeldaTiendas";
        this.tlpCeldaTiendas.RowCount = 1;
        this.tlpCeldaTiendas.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaTiendas.TabIndex = 3;
        // 
        // lblTiendas
        // 
        this.lblTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblTiendas.Name = "lblTiendas";
        this.lblTiendas.TabIndex = 0;
        this.lblTiendas.Text = "Tiendas:";
        // 
        // cboTiendas
        // 
        this.cboTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.cboTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.cboTiendas.Name = "cboTiendas";
        this.cboTiendas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
        new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.cboTiendas.Size = new System.Drawing.Size(230, 20);
        this.cboTiendas.TabIndex = 1;
        this.cboTiendas.EditValueChanged += new System.EventHandler(this.cboTiendas_EditValueChanged);
        // 
        // tlpCeldaCajas
        // 
        this.tlpCeldaCajas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaCajas.AutoSize = true;
        this.tlpCeldaCajas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaCajas.ColumnCount = 2;
        this.tlpCeldaCajas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCajas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCajas.Controls.Add(this.lblCajas, 0, 0);
        this.tlpCeldaCajas.Controls.Add(this.cboCajas, 1, 0);
        this.tlpCeldaCajas.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaCajas.Name = "tlpCeldaCajas";
        this.tlpCeldaCajas.RowCount = 1;
        this.tlpCeldaCajas.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCajas.TabIndex = 4;
        // 
        // lblCajas
        // 
        this.lblCajas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCajas.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblCajas.Name = "lblCajas";
        this.lblCajas.TabIndex = 0;
        this.lblCajas.Text = "Cajas:";
        // 
        // cboCajas
        // 
        this.cboCajas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.cboCajas.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.cboCajas.Name = "cboCajas";
        this.cboCajas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
        new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.cboCajas.Size = new System.Drawing.Size(210, 20);
        this.cboCajas.TabIndex = 1;
        // 
        // btnConsultar
        // 
        this.btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.btnConsultar.Name = "btnConsultar";
        this.btnConsultar.Size = new System.Drawing.Size(110, 28);
        this.btnConsultar.TabIndex = 5;
        this.btnConsultar.Text = TextoConsultar;
        this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
        // 
        // lblResumen
        // 
        this.lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        this.lblResumen.Appearance.Options.UseFont = true;
        this.lblResumen.Appearance.Options.UseTextOptions = true;
        this.lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblResumen.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblResumen.Name = "lblResumen";
        this.lblResumen.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        this.lblResumen.TabIndex = 1;
        this.lblResumen.Text = "Elija el periodo, las tiendas y las cajas, y presione Consultar.";
        // 
        // grid
        // 
        this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this.grid.MainView = this.view;
        this.grid.Name = "grid";
        this.grid.TabIndex = 2;
        this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
        this.view});
        // 
        // view
        // 
        this.view.GridControl = this.grid;
        this.view.Name = "view";
        this.view.OptionsBehavior.Editable = false;
        this.view.OptionsView.ShowFooter = true;
        this.view.OptionsView.ShowGroupPanel = false;
        // 
        // FrmReporteImpuestos
        // 
        this.ClientSize = new System.Drawing.Size(900, 560);
        this.Controls.Add(this.grid);
        this.Controls.Add(this.lblResumen);
        this.Controls.Add(this.flpFiltros);
        this.Name = "FrmReporteImpuestos";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = Titulo;
        this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
        this.Load += new System.EventHandler(this.FrmReporteImpuestos_Load);
        this.flpFiltros.ResumeLayout(false);
        this.flpFiltros.PerformLayout();
        this.tlpCeldaDesde.ResumeLayout(false);
        this.tlpCeldaDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.dtDesde.Properties).EndInit();
        this.tlpCeldaHasta.ResumeLayout(false);
        this.tlpCeldaHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.dtHasta.Properties).EndInit();
        this.tlpCeldaAgrupar.ResumeLayout(false);
        this.tlpCeldaAgrupar.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.cboAgrupar.Properties).EndInit();
        this.tlpCeldaTiendas.ResumeLayout(false);
        this.tlpCeldaTiendas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.cboTiendas.Properties).EndInit();
        this.tlpCeldaCajas.ResumeLayout(false);
        this.tlpCeldaCajas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.cboCajas.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.view).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    /// <summary>
    /// An immutable snapshot of the filters, passed from the UI thread to Leer. Modo holds the
    /// grouping index, CandadoTienda the SQL store condition and Cajas the checked register ids.
    /// </summary>
    private sealed record Filtros(DateTime Desde, DateTime Hasta, int Modo, string CandadoTienda, List<int> Cajas);
}
