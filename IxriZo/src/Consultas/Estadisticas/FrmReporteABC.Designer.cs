using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Consultas.Estadisticas;

partial class FrmReporteABC
{
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.FlowLayoutPanel flpFiltros;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaDesde;
    private LabelControl lblDesde;
    private DateEdit dtpDesde;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaHasta;
    private LabelControl lblHasta;
    private DateEdit dtpHasta;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaCriterio;
    private LabelControl lblCriterio;
    private ComboBoxEdit cmbCriterio;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaTiendas;
    private LabelControl lblTiendas;
    private CheckedComboBoxEdit lkpTienda;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaCaja;
    private LabelControl lblCaja;
    private LookUpEdit lkpCaja;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaCajero;
    private LabelControl lblCajero;
    private LookUpEdit lkpCajero;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaVendedor;
    private LabelControl lblVendedor;
    private LookUpEdit lkpVendedor;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaCategoria;
    private LabelControl lblCategoria;
    private LookUpEdit lkpCategoria;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaFamilia;
    private LabelControl lblFamilia;
    private LookUpEdit lkpFamilia;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaSubfamilia;
    private LabelControl lblSubfamilia;
    private LookUpEdit lkpSubfamilia;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaAlmacen;
    private LabelControl lblAlmacen;
    private LookUpEdit lkpAlmacen;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaUmbralA;
    private LabelControl lblUmbralA;
    private SpinEdit spnUmbralA;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaUmbralB;
    private LabelControl lblUmbralB;
    private SpinEdit spnUmbralB;
    private SimpleButton btnConsultar;
    private SimpleButton btnExcelGrid;
    private SimpleButton btnPdfChart;
    private SimpleButton btnImgChart;
    private LabelControl lblResumen;
    private DevExpress.XtraTab.XtraTabControl tabGraficas;
    private DevExpress.XtraTab.XtraTabPage tabPareto;
    private ChartControl chartPareto;
    private DevExpress.XtraTab.XtraTabPage tabPie;
    private ChartControl chartPie;
    private DevExpress.XtraGrid.GridControl gridControl;
    private GridView gridView;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
        this.tlpCeldaDesde = new System.Windows.Forms.TableLayoutPanel();
        this.lblDesde = new DevExpress.XtraEditors.LabelControl();
        this.dtpDesde = new DevExpress.XtraEditors.DateEdit();
        this.tlpCeldaHasta = new System.Windows.Forms.TableLayoutPanel();
        this.lblHasta = new DevExpress.XtraEditors.LabelControl();
        this.dtpHasta = new DevExpress.XtraEditors.DateEdit();
        this.tlpCeldaCriterio = new System.Windows.Forms.TableLayoutPanel();
        this.lblCriterio = new DevExpress.XtraEditors.LabelControl();
        this.cmbCriterio = new DevExpress.XtraEditors.ComboBoxEdit();
        this.tlpCeldaTiendas = new System.Windows.Forms.TableLayoutPanel();
        this.lblTiendas = new DevExpress.XtraEditors.LabelControl();
        this.lkpTienda = new DevExpress.XtraEditors.CheckedComboBoxEdit();
        this.tlpCeldaCaja = new System.Windows.Forms.TableLayoutPanel();
        this.lblCaja = new DevExpress.XtraEditors.LabelControl();
        this.lkpCaja = new DevExpress.XtraEditors.LookUpEdit();
        this.tlpCeldaCajero = new System.Windows.Forms.TableLayoutPanel();
        this.lblCajero = new DevExpress.XtraEditors.LabelControl();
        this.lkpCajero = new DevExpress.XtraEditors.LookUpEdit();
        this.tlpCeldaVendedor = new System.Windows.Forms.TableLayoutPanel();
        this.lblVendedor = new DevExpress.XtraEditors.LabelControl();
        this.lkpVendedor = new DevExpress.XtraEditors.LookUpEdit();
        this.tlpCeldaCategoria = new System.Windows.Forms.TableLayoutPanel();
        this.lblCategoria = new DevExpress.XtraEditors.LabelControl();
        this.lkpCategoria = new DevExpress.XtraEditors.LookUpEdit();
        this.tlpCeldaFamilia = new System.Windows.Forms.TableLayoutPanel();
        this.lblFamilia = new DevExpress.XtraEditors.LabelControl();
        this.lkpFamilia = new DevExpress.XtraEditors.LookUpEdit();
        this.tlpCeldaSubfamilia = new System.Windows.Forms.TableLayoutPanel();
        this.lblSubfamilia = new DevExpress.XtraEditors.LabelControl();
        this.lkpSubfamilia = new DevExpress.XtraEditors.LookUpEdit();
        this.tlpCeldaAlmacen = new System.Windows.Forms.TableLayoutPanel();
        this.lblAlmacen = new DevExpress.XtraEditors.LabelControl();
        this.lkpAlmacen = new DevExpress.XtraEditors.LookUpEdit();
        this.tlpCeldaUmbralA = new System.Windows.Forms.TableLayoutPanel();
        this.lblUmbralA = new DevExpress.XtraEditors.LabelControl();
        this.spnUmbralA = new DevExpress.XtraEditors.SpinEdit();
        this.tlpCeldaUmbralB = new System.Windows.Forms.TableLayoutPanel();
        this.lblUmbralB = new DevExpress.XtraEditors.LabelControl();
        this.spnUmbralB = new DevExpress.XtraEditors.SpinEdit();
        this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
        this.btnExcelGrid = new DevExpress.XtraEditors.SimpleButton();
        this.btnPdfChart = new DevExpress.XtraEditors.SimpleButton();
        this.btnImgChart = new DevExpress.XtraEditors.SimpleButton();
        this.lblResumen = new DevExpress.XtraEditors.LabelControl();
        this.tabGraficas = new DevExpress.XtraTab.XtraTabControl();
        this.tabPareto = new DevExpress.XtraTab.XtraTabPage();
        this.chartPareto = new DevExpress.XtraCharts.ChartControl();
        this.tabPie = new DevExpress.XtraTab.XtraTabPage();
        this.chartPie = new DevExpress.XtraCharts.ChartControl();
        this.gridControl = new DevExpress.XtraGrid.GridControl();
        this.gridView = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.flpFiltros.SuspendLayout();
        this.tlpCeldaDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtpDesde.Properties.CalendarTimeProperties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtpDesde.Properties)).BeginInit();
        this.tlpCeldaHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtpHasta.Properties.CalendarTimeProperties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtpHasta.Properties)).BeginInit();
        this.tlpCeldaCriterio.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cmbCriterio.Properties)).BeginInit();
        this.tlpCeldaTiendas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).BeginInit();
        this.tlpCeldaCaja.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpCaja.Properties)).BeginInit();
        this.tlpCeldaCajero.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpCajero.Properties)).BeginInit();
        this.tlpCeldaVendedor.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpVendedor.Properties)).BeginInit();
        this.tlpCeldaCategoria.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpCategoria.Properties)).BeginInit();
        this.tlpCeldaFamilia.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpFamilia.Properties)).BeginInit();
        this.tlpCeldaSubfamilia.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpSubfamilia.Properties)).BeginInit();
        this.tlpCeldaAlmacen.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpAlmacen.Properties)).BeginInit();
        this.tlpCeldaUmbralA.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.spnUmbralA.Properties)).BeginInit();
        this.tlpCeldaUmbralB.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.spnUmbralB.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.tabGraficas)).BeginInit();
        this.tabGraficas.SuspendLayout();
        this.tabPareto.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.chartPareto)).BeginInit();
        this.tabPie.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.chartPie)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridControl)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridView)).BeginInit();
        this.SuspendLayout();
        // 
        // flpFiltros
        // 
        this.flpFiltros.AutoSize = true;
        this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flpFiltros.Controls.Add(this.tlpCeldaDesde);
        this.flpFiltros.Controls.Add(this.tlpCeldaHasta);
        this.flpFiltros.Controls.Add(this.tlpCeldaCriterio);
        this.flpFiltros.Controls.Add(this.tlpCeldaTiendas);
        this.flpFiltros.Controls.Add(this.tlpCeldaCaja);
        this.flpFiltros.Controls.Add(this.tlpCeldaCajero);
        this.flpFiltros.Controls.Add(this.tlpCeldaVendedor);
        this.flpFiltros.Controls.Add(this.tlpCeldaCategoria);
        this.flpFiltros.Controls.Add(this.tlpCeldaFamilia);
        this.flpFiltros.Controls.Add(this.tlpCeldaSubfamilia);
        this.flpFiltros.Controls.Add(this.tlpCeldaAlmacen);
        this.flpFiltros.Controls.Add(this.tlpCeldaUmbralA);
        this.flpFiltros.Controls.Add(this.tlpCeldaUmbralB);
        this.flpFiltros.Controls.Add(this.btnConsultar);
        this.flpFiltros.Controls.Add(this.btnExcelGrid);
        this.flpFiltros.Controls.Add(this.btnPdfChart);
        this.flpFiltros.Controls.Add(this.btnImgChart);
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
        this.tlpCeldaDesde.Controls.Add(this.dtpDesde, 1, 0);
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
        // dtpDesde
        // 
        this.dtpDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.dtpDesde.EditValue = null;
        this.dtpDesde.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.dtpDesde.Name = "dtpDesde";
        this.dtpDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.dtpDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        this.dtpDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        this.dtpDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        this.dtpDesde.Size = new System.Drawing.Size(120, 20);
        this.dtpDesde.TabIndex = 1;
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
        this.tlpCeldaHasta.Controls.Add(this.dtpHasta, 1, 0);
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
        // dtpHasta
        // 
        this.dtpHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.dtpHasta.EditValue = null;
        this.dtpHasta.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.dtpHasta.Name = "dtpHasta";
        this.dtpHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.dtpHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        this.dtpHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        this.dtpHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        this.dtpHasta.Size = new System.Drawing.Size(120, 20);
        this.dtpHasta.TabIndex = 1;
        // 
        // tlpCeldaCriterio
        // 
        this.tlpCeldaCriterio.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaCriterio.AutoSize = true;
        this.tlpCeldaCriterio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaCriterio.ColumnCount = 2;
        this.tlpCeldaCriterio.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCriterio.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCriterio.Controls.Add(this.lblCriterio, 0, 0);
        this.tlpCeldaCriterio.Controls.Add(this.cmbCriterio, 1, 0);
        this.tlpCeldaCriterio.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaCriterio.Name = "tlpCeldaCriterio";
        this.tlpCeldaCriterio.RowCount = 1;
        this.tlpCeldaCriterio.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCriterio.TabIndex = 2;
        // 
        // lblCriterio
        // 
        this.lblCriterio.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCriterio.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblCriterio.Name = "lblCriterio";
        this.lblCriterio.TabIndex = 0;
        this.lblCriterio.Text = "Criterio:";
        // 
        // cmbCriterio
        // 
        this.cmbCriterio.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.cmbCriterio.EditValue = "Ventas ($)";
        this.cmbCriterio.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.cmbCriterio.Name = "cmbCriterio";
        this.cmbCriterio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.cmbCriterio.Properties.Items.AddRange(new object[] {
            "Ventas ($)",
            "Unidades",
            "Utilidad C.Último",
            "Utilidad C.Promedio",
            "Margen % C.Último",
            "Margen % C.Promedio"});
        this.cmbCriterio.Size = new System.Drawing.Size(150, 20);
        this.cmbCriterio.TabIndex = 1;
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
        this.tlpCeldaTiendas.Controls.Add(this.lkpTienda, 1, 0);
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
        // lkpTienda
        // 
        this.lkpTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lkpTienda.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.lkpTienda.Name = "lkpTienda";
        this.lkpTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.lkpTienda.Properties.DisplayMember = "Nombre";
        this.lkpTienda.Properties.NullText = "(Todas)";
        this.lkpTienda.Properties.SelectAllItemVisible = true;
        this.lkpTienda.Properties.ValueMember = "Id";
        this.lkpTienda.Size = new System.Drawing.Size(160, 20);
        this.lkpTienda.TabIndex = 1;
        // 
        // tlpCeldaCaja
        // 
        this.tlpCeldaCaja.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaCaja.AutoSize = true;
        this.tlpCeldaCaja.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaCaja.ColumnCount = 2;
        this.tlpCeldaCaja.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCaja.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCaja.Controls.Add(this.lblCaja, 0, 0);
        this.tlpCeldaCaja.Controls.Add(this.lkpCaja, 1, 0);
        this.tlpCeldaCaja.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaCaja.Name = "tlpCeldaCaja";
        this.tlpCeldaCaja.RowCount = 1;
        this.tlpCeldaCaja.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCaja.TabIndex = 4;
        // 
        // lblCaja
        // 
        this.lblCaja.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCaja.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblCaja.Name = "lblCaja";
        this.lblCaja.TabIndex = 0;
        this.lblCaja.Text = "Caja:";
        // 
        // lkpCaja
        // 
        this.lkpCaja.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lkpCaja.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.lkpCaja.Name = "lkpCaja";
        this.lkpCaja.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.lkpCaja.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 200) });
        this.lkpCaja.Properties.DisplayMember = "Nombre";
        this.lkpCaja.Properties.NullText = "(Todos)";
        this.lkpCaja.Properties.ShowHeader = false;
        this.lkpCaja.Properties.ValueMember = "Id";
        this.lkpCaja.Size = new System.Drawing.Size(160, 20);
        this.lkpCaja.TabIndex = 1;
        // 
        // tlpCeldaCajero
        // 
        this.tlpCeldaCajero.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaCajero.AutoSize = true;
        this.tlpCeldaCajero.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaCajero.ColumnCount = 2;
        this.tlpCeldaCajero.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCajero.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCajero.Controls.Add(this.lblCajero, 0, 0);
        this.tlpCeldaCajero.Controls.Add(this.lkpCajero, 1, 0);
        this.tlpCeldaCajero.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaCajero.Name = "tlpCeldaCajero";
        this.tlpCeldaCajero.RowCount = 1;
        this.tlpCeldaCajero.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCajero.TabIndex = 5;
        // 
        // lblCajero
        // 
        this.lblCajero.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCajero.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblCajero.Name = "lblCajero";
        this.lblCajero.TabIndex = 0;
        this.lblCajero.Text = "Cajero:";
        // 
        // lkpCajero
        // 
        this.lkpCajero.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lkpCajero.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.lkpCajero.Name = "lkpCajero";
        this.lkpCajero.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.lkpCajero.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 200) });
        this.lkpCajero.Properties.DisplayMember = "Nombre";
        this.lkpCajero.Properties.NullText = "(Todos)";
        this.lkpCajero.Properties.ShowHeader = false;
        this.lkpCajero.Properties.ValueMember = "Id";
        this.lkpCajero.Size = new System.Drawing.Size(160, 20);
        this.lkpCajero.TabIndex = 1;
        // 
        // tlpCeldaVendedor
        // 
        this.tlpCeldaVendedor.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaVendedor.AutoSize = true;
        this.tlpCeldaVendedor.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaVendedor.ColumnCount = 2;
        this.tlpCeldaVendedor.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaVendedor.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaVendedor.Controls.Add(this.lblVendedor, 0, 0);
        this.tlpCeldaVendedor.Controls.Add(this.lkpVendedor, 1, 0);
        this.tlpCeldaVendedor.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaVendedor.Name = "tlpCeldaVendedor";
        this.tlpCeldaVendedor.RowCount = 1;
        this.tlpCeldaVendedor.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaVendedor.TabIndex = 6;
        // 
        // lblVendedor
        // 
        this.lblVendedor.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblVendedor.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblVendedor.Name = "lblVendedor";
        this.lblVendedor.TabIndex = 0;
        this.lblVendedor.Text = "Vendedor:";
        // 
        // lkpVendedor
        // 
        this.lkpVendedor.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lkpVendedor.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.lkpVendedor.Name = "lkpVendedor";
        this.lkpVendedor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.lkpVendedor.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 200) });
        this.lkpVendedor.Properties.DisplayMember = "Nombre";
        this.lkpVendedor.Properties.NullText = "(Todos)";
        this.lkpVendedor.Properties.ShowHeader = false;
        this.lkpVendedor.Properties.ValueMember = "Id";
        this.lkpVendedor.Size = new System.Drawing.Size(160, 20);
        this.lkpVendedor.TabIndex = 1;
        // 
        // tlpCeldaCategoria
        // 
        this.tlpCeldaCategoria.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaCategoria.AutoSize = true;
        this.tlpCeldaCategoria.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaCategoria.ColumnCount = 2;
        this.tlpCeldaCategoria.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCategoria.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCategoria.Controls.Add(this.lblCategoria, 0, 0);
        this.tlpCeldaCategoria.Controls.Add(this.lkpCategoria, 1, 0);
        this.tlpCeldaCategoria.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaCategoria.Name = "tlpCeldaCategoria";
        this.tlpCeldaCategoria.RowCount = 1;
        this.tlpCeldaCategoria.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCategoria.TabIndex = 7;
        // 
        // lblCategoria
        // 
        this.lblCategoria.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCategoria.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblCategoria.Name = "lblCategoria";
        this.lblCategoria.TabIndex = 0;
        this.lblCategoria.Text = "Categoría:";
        // 
        // lkpCategoria
        // 
        this.lkpCategoria.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lkpCategoria.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.lkpCategoria.Name = "lkpCategoria";
        this.lkpCategoria.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.lkpCategoria.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 200) });
        this.lkpCategoria.Properties.DisplayMember = "Nombre";
        this.lkpCategoria.Properties.NullText = "(Todos)";
        this.lkpCategoria.Properties.ShowHeader = false;
        this.lkpCategoria.Properties.ValueMember = "Id";
        this.lkpCategoria.Size = new System.Drawing.Size(160, 20);
        this.lkpCategoria.TabIndex = 1;
        // 
        // tlpCeldaFamilia
        // 
        this.tlpCeldaFamilia.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaFamilia.AutoSize = true;
        this.tlpCeldaFamilia.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaFamilia.ColumnCount = 2;
        this.tlpCeldaFamilia.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaFamilia.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaFamilia.Controls.Add(this.lblFamilia, 0, 0);
        this.tlpCeldaFamilia.Controls.Add(this.lkpFamilia, 1, 0);
        this.tlpCeldaFamilia.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaFamilia.Name = "tlpCeldaFamilia";
        this.tlpCeldaFamilia.RowCount = 1;
        this.tlpCeldaFamilia.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaFamilia.TabIndex = 8;
        // 
        // lblFamilia
        // 
        this.lblFamilia.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblFamilia.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblFamilia.Name = "lblFamilia";
        this.lblFamilia.TabIndex = 0;
        this.lblFamilia.Text = "Familia:";
        // 
        // lkpFamilia
        // 
        this.lkpFamilia.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lkpFamilia.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.lkpFamilia.Name = "lkpFamilia";
        this.lkpFamilia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.lkpFamilia.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 200) });
        this.lkpFamilia.Properties.DisplayMember = "Nombre";
        this.lkpFamilia.Properties.NullText = "(Todos)";
        this.lkpFamilia.Properties.ShowHeader = false;
        this.lkpFamilia.Properties.ValueMember = "Id";
        this.lkpFamilia.Size = new System.Drawing.Size(160, 20);
        this.lkpFamilia.TabIndex = 1;
        this.lkpFamilia.EditValueChanged += new System.EventHandler(this.lkpFamilia_EditValueChanged);
        // 
        // tlpCeldaSubfamilia
        // 
        this.tlpCeldaSubfamilia.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaSubfamilia.AutoSize = true;
        this.tlpCeldaSubfamilia.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaSubfamilia.ColumnCount = 2;
        this.tlpCeldaSubfamilia.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaSubfamilia.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaSubfamilia.Controls.Add(this.lblSubfamilia, 0, 0);
        this.tlpCeldaSubfamilia.Controls.Add(this.lkpSubfamilia, 1, 0);
        this.tlpCeldaSubfamilia.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaSubfamilia.Name = "tlpCeldaSubfamilia";
        this.tlpCeldaSubfamilia.RowCount = 1;
        this.tlpCeldaSubfamilia.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaSubfamilia.TabIndex = 9;
        // 
        // lblSubfamilia
        // 
        this.lblSubfamilia.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblSubfamilia.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblSubfamilia.Name = "lblSubfamilia";
        this.lblSubfamilia.TabIndex = 0;
        this.lblSubfamilia.Text = "Subfamilia:";
        // 
        // lkpSubfamilia
        // 
        this.lkpSubfamilia.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lkpSubfamilia.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.lkpSubfamilia.Name = "lkpSubfamilia";
        this.lkpSubfamilia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.lkpSubfamilia.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 200) });
        this.lkpSubfamilia.Properties.DisplayMember = "Nombre";
        this.lkpSubfamilia.Properties.NullText = "(Todos)";
        this.lkpSubfamilia.Properties.ShowHeader = false;
        this.lkpSubfamilia.Properties.ValueMember = "Id";
        this.lkpSubfamilia.Size = new System.Drawing.Size(160, 20);
        this.lkpSubfamilia.TabIndex = 1;
        // 
        // tlpCeldaAlmacen
        // 
        this.tlpCeldaAlmacen.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaAlmacen.AutoSize = true;
        this.tlpCeldaAlmacen.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaAlmacen.ColumnCount = 2;
        this.tlpCeldaAlmacen.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaAlmacen.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaAlmacen.Controls.Add(this.lblAlmacen, 0, 0);
        this.tlpCeldaAlmacen.Controls.Add(this.lkpAlmacen, 1, 0);
        this.tlpCeldaAlmacen.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaAlmacen.Name = "tlpCeldaAlmacen";
        this.tlpCeldaAlmacen.RowCount = 1;
        this.tlpCeldaAlmacen.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaAlmacen.TabIndex = 10;
        // 
        // lblAlmacen
        // 
        this.lblAlmacen.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblAlmacen.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblAlmacen.Name = "lblAlmacen";
        this.lblAlmacen.TabIndex = 0;
        this.lblAlmacen.Text = "Almacén:";
        // 
        // lkpAlmacen
        // 
        this.lkpAlmacen.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lkpAlmacen.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.lkpAlmacen.Name = "lkpAlmacen";
        this.lkpAlmacen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.lkpAlmacen.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 200) });
        this.lkpAlmacen.Properties.DisplayMember = "Nombre";
        this.lkpAlmacen.Properties.NullText = "(Todos)";
        this.lkpAlmacen.Properties.ShowHeader = false;
        this.lkpAlmacen.Properties.ValueMember = "Id";
        this.lkpAlmacen.Size = new System.Drawing.Size(180, 20);
        this.lkpAlmacen.TabIndex = 1;
        // 
        // tlpCeldaUmbralA
        // 
        this.tlpCeldaUmbralA.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaUmbralA.AutoSize = true;
        this.tlpCeldaUmbralA.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaUmbralA.ColumnCount = 2;
        this.tlpCeldaUmbralA.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaUmbralA.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaUmbralA.Controls.Add(this.lblUmbralA, 0, 0);
        this.tlpCeldaUmbralA.Controls.Add(this.spnUmbralA, 1, 0);
        this.tlpCeldaUmbralA.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaUmbralA.Name = "tlpCeldaUmbralA";
        this.tlpCeldaUmbralA.RowCount = 1;
        this.tlpCeldaUmbralA.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaUmbralA.TabIndex = 11;
        // 
        // lblUmbralA
        // 
        this.lblUmbralA.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblUmbralA.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblUmbralA.Name = "lblUmbralA";
        this.lblUmbralA.TabIndex = 0;
        this.lblUmbralA.Text = "Umbral A %:";
        // 
        // spnUmbralA
        // 
        this.spnUmbralA.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.spnUmbralA.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.spnUmbralA.Name = "spnUmbralA";
        this.spnUmbralA.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.spnUmbralA.Properties.IsFloatValue = false;
        this.spnUmbralA.Properties.Mask.EditMask = "n0";
        this.spnUmbralA.Properties.MaxValue = new decimal(new int[] { 99, 0, 0, 0 });
        this.spnUmbralA.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
        this.spnUmbralA.Size = new System.Drawing.Size(70, 20);
        this.spnUmbralA.TabIndex = 1;
        this.spnUmbralA.ToolTip = "Tope del % acumulado para la clase A (los más importantes).";
        // 
        // tlpCeldaUmbralB
        // 
        this.tlpCeldaUmbralB.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaUmbralB.AutoSize = true;
        this.tlpCeldaUmbralB.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaUmbralB.ColumnCount = 2;
        this.tlpCeldaUmbralB.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaUmbralB.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaUmbralB.Controls.Add(this.lblUmbralB, 0, 0);
        this.tlpCeldaUmbralB.Controls.Add(this.spnUmbralB, 1, 0);
        this.tlpCeldaUmbralB.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaUmbralB.Name = "tlpCeldaUmbralB";
        this.tlpCeldaUmbralB.RowCount = 1;
        this.tlpCeldaUmbralB.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaUmbralB.TabIndex = 12;
        // 
        // lblUmbralB
        // 
        this.lblUmbralB.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblUmbralB.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblUmbralB.Name = "lblUmbralB";
        this.lblUmbralB.TabIndex = 0;
        this.lblUmbralB.Text = "Umbral B %:";
        // 
        // spnUmbralB
        // 
        this.spnUmbralB.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.spnUmbralB.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.spnUmbralB.Name = "spnUmbralB";
        this.spnUmbralB.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.spnUmbralB.Properties.IsFloatValue = false;
        this.spnUmbralB.Properties.Mask.EditMask = "n0";
        this.spnUmbralB.Properties.MaxValue = new decimal(new int[] { 99, 0, 0, 0 });
        this.spnUmbralB.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
        this.spnUmbralB.Size = new System.Drawing.Size(70, 20);
        this.spnUmbralB.TabIndex = 1;
        this.spnUmbralB.ToolTip = "Tope del % acumulado para la clase B. Lo que queda arriba de él es clase C.";
        // 
        // btnConsultar
        // 
        this.btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
        this.btnConsultar.Name = "btnConsultar";
        this.btnConsultar.Size = new System.Drawing.Size(130, 28);
        this.btnConsultar.TabIndex = 12;
        this.btnConsultar.Text = "Consultar";
        this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
        // 
        // btnExcelGrid
        // 
        this.btnExcelGrid.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnExcelGrid.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
        this.btnExcelGrid.Name = "btnExcelGrid";
        this.btnExcelGrid.Size = new System.Drawing.Size(140, 28);
        this.btnExcelGrid.TabIndex = 13;
        this.btnExcelGrid.Text = "Exportar Excel";
        this.btnExcelGrid.Click += new System.EventHandler(this.btnExcelGrid_Click);
        // 
        // btnPdfChart
        // 
        this.btnPdfChart.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnPdfChart.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
        this.btnPdfChart.Name = "btnPdfChart";
        this.btnPdfChart.Size = new System.Drawing.Size(120, 28);
        this.btnPdfChart.TabIndex = 14;
        this.btnPdfChart.Text = "Gráfica PDF";
        this.btnPdfChart.Click += new System.EventHandler(this.btnPdfChart_Click);
        // 
        // btnImgChart
        // 
        this.btnImgChart.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnImgChart.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
        this.btnImgChart.Name = "btnImgChart";
        this.btnImgChart.Size = new System.Drawing.Size(120, 28);
        this.btnImgChart.TabIndex = 15;
        this.btnImgChart.Text = "Gráfica PNG";
        this.btnImgChart.Click += new System.EventHandler(this.btnImgChart_Click);
        // 
        // lblResumen
        // 
        this.lblResumen.Appearance.Options.UseTextOptions = true;
        this.lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
        this.lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblResumen.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblResumen.Name = "lblResumen";
        this.lblResumen.Padding = new System.Windows.Forms.Padding(8, 5, 8, 5);
        this.lblResumen.TabIndex = 1;
        this.lblResumen.Text = "Elija el periodo y los filtros, y presione Consultar.";
        // 
        // tabGraficas
        // 
        this.tabGraficas.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.tabGraficas.Name = "tabGraficas";
        this.tabGraficas.SelectedTabPage = this.tabPareto;
        this.tabGraficas.Size = new System.Drawing.Size(1384, 300);
        this.tabGraficas.TabIndex = 3;
        this.tabGraficas.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] {
            this.tabPareto,
            this.tabPie});
        // 
        // tabPareto
        // 
        this.tabPareto.Controls.Add(this.chartPareto);
        this.tabPareto.Name = "tabPareto";
        this.tabPareto.Size = new System.Drawing.Size(1382, 275);
        this.tabPareto.Text = "Pareto (valor del criterio y % acumulado)";
        // 
        // chartPareto
        // 
        this.chartPareto.Dock = System.Windows.Forms.DockStyle.Fill;
        this.chartPareto.Legend.Name = "Default Legend";
        this.chartPareto.Name = "chartPareto";
        this.chartPareto.SeriesSerializable = new DevExpress.XtraCharts.Series[0];
        this.chartPareto.Size = new System.Drawing.Size(1382, 275);
        this.chartPareto.TabIndex = 0;
        // 
        // tabPie
        // 
        this.tabPie.Controls.Add(this.chartPie);
        this.tabPie.Name = "tabPie";
        this.tabPie.Size = new System.Drawing.Size(1382, 275);
        this.tabPie.Text = "Distribución A / B / C";
        // 
        // chartPie
        // 
        this.chartPie.Dock = System.Windows.Forms.DockStyle.Fill;
        this.chartPie.Legend.Name = "Default Legend";
        this.chartPie.Name = "chartPie";
        this.chartPie.SeriesSerializable = new DevExpress.XtraCharts.Series[0];
        this.chartPie.Size = new System.Drawing.Size(1382, 275);
        this.chartPie.TabIndex = 0;
        // 
        // gridControl
        // 
        this.gridControl.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gridControl.MainView = this.gridView;
        this.gridControl.Name = "gridControl";
        this.gridControl.TabIndex = 2;
        this.gridControl.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridView});
        // 
        // gridView
        // 
        this.gridView.GridControl = this.gridControl;
        this.gridView.Name = "gridView";
        this.gridView.OptionsBehavior.Editable = false;
        this.gridView.OptionsView.ColumnAutoWidth = false;
        this.gridView.OptionsView.ShowFooter = true;
        this.gridView.OptionsView.ShowGroupPanel = false;
        this.gridView.RowCellStyle += new DevExpress.XtraGrid.Views.Grid.RowCellStyleEventHandler(this.GridView_RowCellStyle);
        // 
        // FrmReporteABC
        // 
        this.ClientSize = new System.Drawing.Size(1384, 781);
        this.Controls.Add(this.gridControl);
        this.Controls.Add(this.tabGraficas);
        this.Controls.Add(this.lblResumen);
        this.Controls.Add(this.flpFiltros);
        this.MinimumSize = new System.Drawing.Size(520, 380);
        this.Name = "FrmReporteABC";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Productos que más dejan (ABC)";
        this.Load += new System.EventHandler(this.FrmReporteABC_Load);
        this.flpFiltros.ResumeLayout(false);
        this.flpFiltros.PerformLayout();
        this.tlpCeldaDesde.ResumeLayout(false);
        this.tlpCeldaDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtpDesde.Properties.CalendarTimeProperties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtpDesde.Properties)).EndInit();
        this.tlpCeldaHasta.ResumeLayout(false);
        this.tlpCeldaHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtpHasta.Properties.CalendarTimeProperties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtpHasta.Properties)).EndInit();
        this.tlpCeldaCriterio.ResumeLayout(false);
        this.tlpCeldaCriterio.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cmbCriterio.Properties)).EndInit();
        this.tlpCeldaTiendas.ResumeLayout(false);
        this.tlpCeldaTiendas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).EndInit();
        this.tlpCeldaCaja.ResumeLayout(false);
        this.tlpCeldaCaja.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpCaja.Properties)).EndInit();
        this.tlpCeldaCajero.ResumeLayout(false);
        this.tlpCeldaCajero.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpCajero.Properties)).EndInit();
        this.tlpCeldaVendedor.ResumeLayout(false);
        this.tlpCeldaVendedor.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpVendedor.Properties)).EndInit();
        this.tlpCeldaCategoria.ResumeLayout(false);
        this.tlpCeldaCategoria.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpCategoria.Properties)).EndInit();
        this.tlpCeldaFamilia.ResumeLayout(false);
        this.tlpCeldaFamilia.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpFamilia.Properties)).EndInit();
        this.tlpCeldaSubfamilia.ResumeLayout(false);
        this.tlpCeldaSubfamilia.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpSubfamilia.Properties)).EndInit();
        this.tlpCeldaAlmacen.ResumeLayout(false);
        this.tlpCeldaAlmacen.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpAlmacen.Properties)).EndInit();
        this.tlpCeldaUmbralA.ResumeLayout(false);
        this.tlpCeldaUmbralA.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.spnUmbralA.Properties)).EndInit();
        this.tlpCeldaUmbralB.ResumeLayout(false);
        this.tlpCeldaUmbralB.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.spnUmbralB.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.tabGraficas)).EndInit();
        this.tabGraficas.ResumeLayout(false);
        this.tabGraficas.PerformLayout();
        this.tabPareto.ResumeLayout(false);
        this.tabPareto.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.chartPareto)).EndInit();
        this.tabPie.ResumeLayout(false);
        this.tabPie.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.chartPie)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridControl)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridView)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
