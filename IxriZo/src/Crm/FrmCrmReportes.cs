/*
 * Shows a read-only funnel report of CRM opportunities, grouped by the dimension picked in the
 * combo and filtered through the shared filter bar. Pressing Consultar on the bar runs Consultar.
 * It reads the grouping, asks CrmService.ReporteEmbudo for rows using a WHERE clause the bar
 * builds over the Columnas mapping, and passes the rows to Pintar. Pintar rebuilds the grid, the
 * indicator band and the summary label from those rows. The bar's Limpiado event empties all three
 * again. Exporting writes whatever the grid holds at that moment.
 */
using IxriZo.Consultas;
using IxriZo.Core.Crm;
using IxriZo.Helpers;
using IxriZo.Reportes;

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Forms;

using DevExpress.XtraBars;
using DevExpress.XtraEditors;

namespace IxriZo.Crm;

/// <summary>El reporte de embudo: para dirección Y para el vendedor — cada
/// quien ve lo suyo con el contexto que traiga. Conteo y monto de lo abierto / ganado
/// / perdido, la tasa de cierre, y el PONDERADO: lo que el embudo vale en serio, no en
/// promesa. Solo lectura — las oportunidades se mueven en la ficha del prospecto.</summary>
public sealed class FrmCrmReportes : XtraForm
{
    /// <summary>El mismo orden para todos (no depende de qué se vea): si el combo pide la
    /// clave por su texto, en un equipo que no sea de México falla el entendimiento.</summary>
    private static readonly AgrupacionCrm[] Agrupaciones =
    {
        AgrupacionCrm.Etapa,
        AgrupacionCrm.Vendedor,
        AgrupacionCrm.Giro,
        AgrupacionCrm.Origen,
        AgrupacionCrm.MotivoPerdida,
    };

    // ───────── BARRA (botones al borde de la ventana) ─────────

    private FiltroMovimientosBar _barra = null!;
    /// <summary>
    /// Combo items are added in Agrupaciones order, so an item's index is also its position in that
    /// array. VerPor depends on this to map the selection back to a grouping.
    /// </summary>
    private ComboBoxEdit _cboVerPor = null!;

    private System.ComponentModel.IContainer? components;
    private BarManager barManager1 = null!;
    private Bar barTools = null!;
    private BarButtonItem barBtnExportarExcel = null!;
    private BarButtonItem barBtnCerrar = null!;
    private BarDockControl barDockControlTop = null!;
    private BarDockControl barDockControlBottom = null!;
    private BarDockControl barDockControlLeft = null!;
    private BarDockControl barDockControlRight = null!;
    private LabelControl lblResumen = null!;
    private BandaIndicadores banda = null!;
    private DevExpress.XtraGrid.GridControl gridControl1 = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView gridView1 = null!;

    /// <summary>Lo que son mis datos por donde se elija — aquí todas las fechas son la de
    /// ALTA de la oportunidad.</summary>
    private static readonly FiltroMovimientosColumnas Columnas = new()
    {
        ColFecha = "o.FechaAlta",
        ColTienda = "p.IdTienda",
        ColVendedor = "o.IdVendedor",
    };

    /// <summary>
    /// InitializeComponent must run first, because ConfigurarUi uses banda, gridView1 and
    /// lblResumen, which are created there.
    /// </summary>
    public FrmCrmReportes()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // The bar is mounted before anything else, since the fields and event hookups below all go
        // through _barra.
        _barra = FiltroMovimientosBar.Montar(this);
        _barra.SincronizarVisibilidad(Columnas);

        // Cómo agrupar; de entrada, por etapa.
        _cboVerPor = new ComboBoxEdit { Width = 170 };
        // With the text editor disabled, the user can only pick a listed item, so SelectedIndex
        // always matches an entry of Agrupaciones once it is set.
        _cboVerPor.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        foreach (AgrupacionCrm a in Agrupaciones)
        {
            _cboVerPor.Properties.Items.Add(CrmService.Titulo(a));
        }
        // Index 0 is Etapa, the default grouping.
        _cboVerPor.SelectedIndex = 0;

        _barra.AgregarCampos(
            UiReflujo.Campo("Ver por:", _cboVerPor, 170, 56, 26));

        _barra.Consultar += Consultar;
        // Clearing the bar resets the three outputs Pintar fills, and puts the label back to a
        // prompt.
        _barra.Limpiado += () =>
        {
            gridControl1.DataSource = null;
            banda.Vaciar();
            lblResumen.Text = "Elija el periodo y presione Consultar.";
        };

        CrmUi.Ayuda(lblResumen);
        // The band starts empty, so it shows no indicators before the first query.
        banda.Vaciar();
        gridView1.OptionsView.ShowIndicator = false;

        ConsultaVistasLayoutHelper.Attach(this);
        GridDobleClic.Propio(gridView1);
    }

    /// <summary>
    /// Loading the bar waits for Load, when the form and its controls exist.
    /// </summary>
    private void FrmCrmReportes_Load(object sender, EventArgs e) => _barra.Cargar();

    // ───────── LA CONSULTA ─────────

    private AgrupacionCrm VerPor => Agrupaciones[Math.Max(0, _cboVerPor.SelectedIndex)];

    /// <summary>
    /// The grouping is read once, so the same value drives both the query and Pintar's first
    /// column. VerPor turns an index of -1 into 0, which falls back to Etapa. The WHERE delegate
    /// passes the date, store and seller columns from Columnas and null for the four filters this
    /// report does not map.
    /// </summary>
    private void Consultar()
    {
        AgrupacionCrm por = VerPor;
        CrmUi.Intentar(this, Text, () =>
        {
            IReadOnlyList<ReporteEmbudoCrm.Renglon> renglones = CrmService.ReporteEmbudo(
                CrmContexto.Actual(), por, cmd => _barra.ConstruirWhere(
                cmd, Columnas.ColFecha, Columnas.ColTienda, null, null, null, null, Columnas.ColVendedor));
            Pintar(por, renglones);
        });
    }

    private void Pintar(AgrupacionCrm por, IReadOnlyList<ReporteEmbudoCrm.Renglon> renglones)
    {
        var dt = new DataTable();
        // The first column is named after the grouping, so its header changes between queries.
        dt.Columns.Add(CrmService.Titulo(por), typeof(string));
        dt.Columns.Add("Oportunidades", typeof(int));
        dt.Columns.Add("Abiertas", typeof(int));
        dt.Columns.Add("Ganadas", typeof(int));
        dt.Columns.Add("Perdidas", typeof(int));
        dt.Columns.Add("Monto abierto", typeof(decimal));
        dt.Columns.Add("Ponderado", typeof(decimal));
        dt.Columns.Add("Monto ganado", typeof(decimal));
        dt.Columns.Add("Monto perdido", typeof(decimal));
        dt.Columns.Add("% de cierre", typeof(decimal));

        foreach (ReporteEmbudoCrm.Renglon r in renglones)
        {
            // A missing close rate is stored as DBNull, so its cell shows blank rather than 0.
            dt.Rows.Add(r.Nombre, r.Oportunidades, r.Abiertas, r.Ganadas, r.Perdidas,
                r.MontoAbierto, r.Ponderado, r.MontoGanado, r.MontoPerdido,
                (object?)r.PorcentajeCierre ?? DBNull.Value);
        }

        // The old columns are cleared because the first header may have changed. PopulateColumns
        // then makes one grid column per DataTable column, and the lookups by name below depend on
        // that.
        gridView1.Columns.Clear();
        gridControl1.DataSource = dt;
        gridView1.PopulateColumns();
        foreach (string montos in new[] { "Monto abierto", "Ponderado", "Monto ganado", "Monto perdido" })
        {
            DevExpress.XtraGrid.Columns.GridColumn col = gridView1.Columns[montos];
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            col.DisplayFormat.FormatString = "$#,##0.00";
            // Each money column gets a footer sum. For example, rows of 1500 and 2500 show
            // $4,000.00.
            col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, montos, "{0:$#,##0.00}");
        }
        foreach (string conteos in new[] { "Oportunidades", "Abiertas", "Ganadas", "Perdidas" })
        {
            gridView1.Columns[conteos].Summary.Add(
                DevExpress.Data.SummaryItemType.Sum, conteos, "{0:#,##0}");
        }
        gridView1.Columns["% de cierre"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        // The quoted ' %' is a literal, so the value is not multiplied by 100: 37.5 shows as 37.50
        // %.
        gridView1.Columns["% de cierre"].DisplayFormat.FormatString = "0.00' %'";
        gridView1.BestFitColumns();

        // Los totales, en la banda arriba del grid.
        banda.MostrarEstado(CrmUi.Banda(PresentacionCrm.TarjetasReporte(renglones)));
        // An empty result gets a fixed message. Otherwise the bar's dates are formatted as
        // dd/MM/yyyy with the invariant culture, and the grouping title is lowercased.
        lblResumen.Text = renglones.Count == 0
            ? "No hay oportunidades registradas en ese periodo con esos filtros."
            : string.Format(CultureInfo.InvariantCulture,
                "Oportunidades registradas del {0:dd/MM/yyyy} al {1:dd/MM/yyyy}, agrupadas por {2}.",
                _barra.FechaDesde, _barra.FechaHasta, CrmService.Titulo(por).ToLowerInvariant());
    }

    // ───────── EXPORTACIÓN ─────────

    private void barBtnExportarExcel_ItemClick(object sender, ItemClickEventArgs e)
    {
        // A null path ends the export without writing anything.
        string? ruta = PdfExportHelper.ResolverRutaExport("Excel|*.xlsx", "Embudo.xlsx");
        if (ruta is null)
        {
            return;
        }

        // The form's Text is passed along with the grid and the chosen path.
        PdfExportHelper.ExportarXlsx(gridControl1, ruta, Text);
    }

    private void barBtnCerrar_ItemClick(object sender, ItemClickEventArgs e) => Close();

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Docked controls are laid out from the last one added: the bar docks go outermost, then
    /// lblResumen at the top, banda below it, and the grid fills the rest.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        barManager1 = new BarManager(components);
        barTools = new Bar();
        barBtnExportarExcel = new BarButtonItem();
        barBtnCerrar = new BarButtonItem();
        barDockControlTop = new BarDockControl();
        barDockControlBottom = new BarDockControl();
        barDockControlLeft = new BarDockControl();
        barDockControlRight = new BarDockControl();
        lblResumen = new LabelControl();
        banda = new BandaIndicadores();
        gridControl1 = new DevExpress.XtraGrid.GridControl();
        gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
        ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
        SuspendLayout();

        barManager1.Bars.AddRange(new Bar[] { barTools });
        barManager1.DockControls.Add(barDockControlTop);
        barManager1.DockControls.Add(barDockControlBottom);
        barManager1.DockControls.Add(barDockControlLeft);
        barManager1.DockControls.Add(barDockControlRight);
        barManager1.Form = this;
        barManager1.Items.AddRange(new BarItem[] { barBtnExportarExcel, barBtnCerrar });
        barManager1.MainMenu = barTools;
        barManager1.MaxItemId = 2;

        barTools.BarName = "Tools";
        barTools.DockCol = 0;
        barTools.DockRow = 0;
        barTools.DockStyle = BarDockStyle.Top;
        barTools.LinksPersistInfo.AddRange(new LinkPersistInfo[]
        {
            new LinkPersistInfo(barBtnExportarExcel),
            new LinkPersistInfo(barBtnCerrar),
        });
        barTools.OptionsBar.MultiLine = true;
        barTools.OptionsBar.UseWholeRow = true;
        barTools.Text = "Tools";

        barBtnExportarExcel.Caption = "Exportar Excel";
        barBtnExportarExcel.Id = 0;
        barBtnExportarExcel.Name = "barBtnExportarExcel";
        barBtnExportarExcel.ItemClick += barBtnExportarExcel_ItemClick;

        barBtnCerrar.Caption = "Cerrar";
        barBtnCerrar.Id = 1;
        barBtnCerrar.Name = "barBtnCerrar";
        barBtnCerrar.ItemClick += barBtnCerrar_ItemClick;

        lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblResumen.Dock = DockStyle.Top;
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new Padding(10, 6, 10, 6);
        lblResumen.TabIndex = 0;
        lblResumen.Text = "Elija el periodo (fecha en que se registró la oportunidad), cómo agrupar, y presione Consultar.";

        banda.Dock = DockStyle.Top;
        banda.Name = "banda";
        banda.Padding = new Padding(4, 0, 4, 4);
        banda.Size = new System.Drawing.Size(1000, 96);
        banda.TabIndex = 2;

        gridControl1.Dock = DockStyle.Fill;
        gridControl1.MainView = gridView1;
        gridControl1.MenuManager = barManager1;
        gridControl1.Name = "gridControl1";
        gridControl1.TabIndex = 1;
        gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });

        gridView1.GridControl = gridControl1;
        gridView1.Name = "gridView1";
        gridView1.OptionsBehavior.Editable = false;
        gridView1.OptionsView.ShowFooter = true;
        gridView1.OptionsView.ShowGroupPanel = false;

        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1000, 600);
        Controls.Add(gridControl1);
        Controls.Add(banda);
        Controls.Add(lblResumen);
        Controls.Add(barDockControlLeft);
        Controls.Add(barDockControlRight);
        Controls.Add(barDockControlBottom);
        Controls.Add(barDockControlTop);
        Name = "FrmCrmReportes";
        Text = "Cómo va el embudo";
        WindowState = FormWindowState.Maximized;
        Load += FrmCrmReportes_Load;

        ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
