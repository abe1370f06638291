using System.Drawing;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using IxriZo.Helpers;

namespace IxriZo.Produccion;

public sealed partial class FrmDashboardProduccion
{
    private System.ComponentModel.IContainer? components = null;

    private FlowLayoutPanel flpFiltros;
    private TableLayoutPanel tlpCeldaDesde;
    private LabelControl lblDesde;
    private DateEdit dtDesde;
    private TableLayoutPanel tlpCeldaHasta;
    private LabelControl lblHasta;
    private DateEdit dtHasta;
    private SimpleButton btnConsultar;
    private LabelControl lblEstado;

    private FlowLayoutPanel flpTarjetas;
    private PanelControl pnlOrdenes;
    private LabelControl lblOrdenesValor;
    private LabelControl lblOrdenesTitulo;
    private PanelControl pnlUnidades;
    private LabelControl lblUnidadesValor;
    private LabelControl lblUnidadesTitulo;
    private PanelControl pnlCostoTotal;
    private LabelControl lblCostoTotalValor;
    private LabelControl lblCostoTotalTitulo;
    private PanelControl pnlCostoUnitario;
    private LabelControl lblCostoUnitarioValor;
    private LabelControl lblCostoUnitarioTitulo;
    private PanelControl pnlMerma;
    private LabelControl lblMermaValor;
    private LabelControl lblMermaTitulo;
    private PanelControl pnlMaterial;
    private LabelControl lblMaterialValor;
    private LabelControl lblMaterialTitulo;
    private PanelControl pnlManoObra;
    private LabelControl lblManoObraValor;
    private LabelControl lblManoObraTitulo;
    private PanelControl pnlIndirectos;
    private LabelControl lblIndirectosValor;
    private LabelControl lblIndirectosTitulo;

    private TableLayoutPanel tlpTablas;
    private GroupControl grpMerma;
    private DataGridView gridMerma;
    private GroupControl grpTop;
    private DataGridView gridTop;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        // Controles ------------------------------------------------------
        flpFiltros = new FlowLayoutPanel();
        tlpCeldaDesde = new TableLayoutPanel();
        lblDesde = new LabelControl();
        dtDesde = new DateEdit();
        tlpCeldaHasta = new TableLayoutPanel();
        lblHasta = new LabelControl();
        dtHasta = new DateEdit();
        btnConsultar = new SimpleButton();
        lblEstado = new LabelControl();
        flpTarjetas = new FlowLayoutPanel();
        pnlOrdenes = new PanelControl();
        lblOrdenesValor = new LabelControl();
        lblOrdenesTitulo = new LabelControl();
        pnlUnidades = new PanelControl();
        lblUnidadesValor = new LabelControl();
        lblUnidadesTitulo = new LabelControl();
        pnlCostoTotal = new PanelControl();
        lblCostoTotalValor = new LabelControl();
        lblCostoTotalTitulo = new LabelControl();
        pnlCostoUnitario = new PanelControl();
        lblCostoUnitarioValor = new LabelControl();
        lblCostoUnitarioTitulo = new LabelControl();
        pnlMerma = new PanelControl();
        lblMermaValor = new LabelControl();
        lblMermaTitulo = new LabelControl();
        pnlMaterial = new PanelControl();
        lblMaterialValor = new LabelControl();
        lblMaterialTitulo = new LabelControl();
        pnlManoObra = new PanelControl();
        lblManoObraValor = new LabelControl();
        lblManoObraTitulo = new LabelControl();
        pnlIndirectos = new PanelControl();
        lblIndirectosValor = new LabelControl();
        lblIndirectosTitulo = new LabelControl();
        tlpTablas = new TableLayoutPanel();
        grpMerma = new GroupControl();
        gridMerma = new DataGridView();
        grpTop = new GroupControl();
        gridTop = new DataGridView();

        flpFiltros.SuspendLayout();
        tlpCeldaDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).BeginInit();
        tlpCeldaHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).BeginInit();
        flpTarjetas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pnlOrdenes).BeginInit();
        pnlOrdenes.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pnlUnidades).BeginInit();
        pnlUnidades.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pnlCostoTotal).BeginInit();
        pnlCostoTotal.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pnlCostoUnitario).BeginInit();
        pnlCostoUnitario.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pnlMerma).BeginInit();
        pnlMerma.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pnlMaterial).BeginInit();
        pnlMaterial.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pnlManoObra).BeginInit();
        pnlManoObra.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pnlIndirectos).BeginInit();
        pnlIndirectos.SuspendLayout();
        tlpTablas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grpMerma).BeginInit();
        grpMerma.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridMerma).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grpTop).BeginInit();
        grpTop.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridTop).BeginInit();
        SuspendLayout();

        // Form ------------------------------------------------------------
        ClientSize = new Size(940, 600);
        Name = "FrmDashboardProduccion";
        StartPosition = FormStartPosition.CenterParent;

        // Barra de filtros -------------------------------------------------
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(6, 4, 6, 4);
        flpFiltros.TabIndex = 0;
        flpFiltros.Controls.Add(tlpCeldaDesde);
        flpFiltros.Controls.Add(tlpCeldaHasta);
        flpFiltros.Controls.Add(btnConsultar);

        tlpCeldaDesde.AutoSize = true;
        tlpCeldaDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaDesde.Anchor = AnchorStyles.Left;
        tlpCeldaDesde.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaDesde.Name = "tlpCeldaDesde";
        tlpCeldaDesde.TabIndex = 0;
        tlpCeldaDesde.ColumnCount = 2;
        tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaDesde.RowCount = 1;
        tlpCeldaDesde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaDesde.Controls.Add(lblDesde, 0, 0);
        tlpCeldaDesde.Controls.Add(dtDesde, 1, 0);

        lblDesde.Anchor = AnchorStyles.Left;
        lblDesde.Margin = new Padding(0, 3, 6, 3);
        lblDesde.Name = "lblDesde";
        lblDesde.TabIndex = 0;
        lblDesde.Text = "Desde:";

        dtDesde.Anchor = AnchorStyles.Left;
        dtDesde.EditValue = null;
        dtDesde.Margin = new Padding(0, 3, 0, 3);
        dtDesde.Name = "dtDesde";
        dtDesde.Properties.Buttons.AddRange(new[]
        {
            new EditorButton(ButtonPredefines.Combo),
        });
        dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new[]
        {
            new EditorButton(),
        });
        dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtDesde.Size = new Size(115, 20);
        dtDesde.TabIndex = 1;

        tlpCeldaHasta.AutoSize = true;
        tlpCeldaHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaHasta.Anchor = AnchorStyles.Left;
        tlpCeldaHasta.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaHasta.Name = "tlpCeldaHasta";
        tlpCeldaHasta.TabIndex = 1;
        tlpCeldaHasta.ColumnCount = 2;
        tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaHasta.RowCount = 1;
        tlpCeldaHasta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaHasta.Controls.Add(lblHasta, 0, 0);
        tlpCeldaHasta.Controls.Add(dtHasta, 1, 0);

        lblHasta.Anchor = AnchorStyles.Left;
        lblHasta.Margin = new Padding(0, 3, 6, 3);
        lblHasta.Name = "lblHasta";
        lblHasta.TabIndex = 0;
        lblHasta.Text = "Hasta:";

        dtHasta.Anchor = AnchorStyles.Left;
        dtHasta.EditValue = null;
        dtHasta.Margin = new Padding(0, 3, 0, 3);
        dtHasta.Name = "dtHasta";
        dtHasta.Properties.Buttons.AddRange(new[]
        {
            new EditorButton(ButtonPredefines.Combo),
        });
        dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new[]
        {
            new EditorButton(),
        });
        dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtHasta.Size = new Size(115, 20);
        dtHasta.TabIndex = 1;

        btnConsultar.Anchor = AnchorStyles.Left;
        btnConsultar.Margin = new Padding(0, 3, 12, 3);
        btnConsultar.Name = "btnConsultar";
        btnConsultar.Size = new Size(110, 28);
        btnConsultar.TabIndex = 2;
        btnConsultar.Text = TextoConsultar;
        btnConsultar.Click += btnConsultar_Click;

        lblEstado.Appearance.Options.UseTextOptions = true;
        lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblEstado.Dock = DockStyle.Top;
        lblEstado.Name = "lblEstado";
        lblEstado.Padding = new Padding(8, 2, 8, 4);
        lblEstado.TabIndex = 1;
        lblEstado.Text = "Elija el periodo y presione Consultar.";

        // Tarjetas --------------------------------------------------------
        flpTarjetas.AutoSize = true;
        flpTarjetas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpTarjetas.Dock = DockStyle.Top;
        flpTarjetas.Name = "flpTarjetas";
        flpTarjetas.Padding = new Padding(6, 0, 6, 4);
        flpTarjetas.TabIndex = 2;
        flpTarjetas.Controls.Add(pnlOrdenes);
        flpTarjetas.Controls.Add(pnlUnidades);
        flpTarjetas.Controls.Add(pnlCostoTotal);
        flpTarjetas.Controls.Add(pnlCostoUnitario);
        flpTarjetas.Controls.Add(pnlMerma);
        flpTarjetas.Controls.Add(pnlMaterial);
        flpTarjetas.Controls.Add(pnlManoObra);
        flpTarjetas.Controls.Add(pnlIndirectos);

        ConfigurarTarjeta(pnlOrdenes, lblOrdenesValor, lblOrdenesTitulo, "Ordenes", 0);
        ConfigurarTarjeta(pnlUnidades, lblUnidadesValor, lblUnidadesTitulo, "Unidades", 1);
        ConfigurarTarjeta(pnlCostoTotal, lblCostoTotalValor, lblCostoTotalTitulo, "CostoTotal", 2);
        ConfigurarTarjeta(pnlCostoUnitario, lblCostoUnitarioValor, lblCostoUnitarioTitulo, "CostoUnitario", 3);
        ConfigurarTarjeta(pnlMerma, lblMermaValor, lblMermaTitulo, "Merma", 4);
        ConfigurarTarjeta(pnlMaterial, lblMaterialValor, lblMaterialTitulo, "Material", 5);
        ConfigurarTarjeta(pnlManoObra, lblManoObraValor, lblManoObraTitulo, "ManoObra", 6);
        ConfigurarTarjeta(pnlIndirectos, lblIndirectosValor, lblIndirectosTitulo, "Indirectos", 7);

        lblOrdenesTitulo.Text = "Órdenes terminadas";
        lblUnidadesTitulo.Text = "Unidades producidas";
        lblCostoTotalTitulo.Text = "Costo total";
        lblCostoUnitarioTitulo.Text = "Costo unitario promedio";
        lblMermaTitulo.Text = "% de merma";
        lblMaterialTitulo.Text = "Costo de material";
        lblManoObraTitulo.Text = "Mano de obra";
        lblIndirectosTitulo.Text = "Gastos indirectos";

        // Tablas ----------------------------------------------------------
        tlpTablas.ColumnCount = 2;
        tlpTablas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        tlpTablas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        tlpTablas.Controls.Add(grpMerma, 0, 0);
        tlpTablas.Controls.Add(grpTop, 1, 0);
        tlpTablas.Dock = DockStyle.Fill;
        tlpTablas.Name = "tlpTablas";
        tlpTablas.Padding = new Padding(6, 0, 6, 6);
        tlpTablas.RowCount = 1;
        tlpTablas.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tlpTablas.TabIndex = 3;

        grpMerma.Controls.Add(gridMerma);
        grpMerma.Dock = DockStyle.Fill;
        grpMerma.Name = "grpMerma";
        grpMerma.TabIndex = 0;
        grpMerma.Text = "Merma por causa";

        gridMerma.AllowUserToAddRows = false;
        gridMerma.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        gridMerma.Dock = DockStyle.Fill;
        gridMerma.MultiSelect = false;
        gridMerma.Name = "gridMerma";
        gridMerma.ReadOnly = true;
        gridMerma.RowHeadersVisible = false;
        gridMerma.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        gridMerma.TabIndex = 0;
        gridMerma.DataBindingComplete += gridMerma_DataBindingComplete;

        grpTop.Controls.Add(gridTop);
        grpTop.Dock = DockStyle.Fill;
        grpTop.Name = "grpTop";
        grpTop.TabIndex = 1;
        grpTop.Text = "Productos terminados con más costo";

        gridTop.AllowUserToAddRows = false;
        gridTop.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        gridTop.Dock = DockStyle.Fill;
        gridTop.MultiSelect = false;
        gridTop.Name = "gridTop";
        gridTop.ReadOnly = true;
        gridTop.RowHeadersVisible = false;
        gridTop.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        gridTop.TabIndex = 0;
        gridTop.DataBindingComplete += gridTop_DataBindingComplete;

        // Agregación: la tabla llena el centro; el resto son cabeceras fijas arriba en su
        // tamaño natural.
        Controls.Add(tlpTablas);
        Controls.Add(flpTarjetas);
        Controls.Add(lblEstado);
        Controls.Add(flpFiltros);

        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpCeldaDesde.ResumeLayout(false);
        tlpCeldaDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).EndInit();
        tlpCeldaHasta.ResumeLayout(false);
        tlpCeldaHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).EndInit();
        flpTarjetas.ResumeLayout(false);
        flpTarjetas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlOrdenes).EndInit();
        pnlOrdenes.ResumeLayout(false);
        pnlOrdenes.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlUnidades).EndInit();
        pnlUnidades.ResumeLayout(false);
        pnlUnidades.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlCostoTotal).EndInit();
        pnlCostoTotal.ResumeLayout(false);
        pnlCostoTotal.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlCostoUnitario).EndInit();
        pnlCostoUnitario.ResumeLayout(false);
        pnlCostoUnitario.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlMerma).EndInit();
        pnlMerma.ResumeLayout(false);
        pnlMerma.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlMaterial).EndInit();
        pnlMaterial.ResumeLayout(false);
        pnlMaterial.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlManoObra).EndInit();
        pnlManoObra.ResumeLayout(false);
        pnlManoObra.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlIndirectos).EndInit();
        pnlIndirectos.ResumeLayout(false);
        pnlIndirectos.PerformLayout();
        tlpTablas.ResumeLayout(false);
        tlpTablas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)gridMerma).EndInit();
        ((System.ComponentModel.ISupportInitialize)grpMerma).EndInit();
        grpMerma.ResumeLayout(false);
        grpMerma.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)gridTop).EndInit();
        ((System.ComponentModel.ISupportInitialize)grpTop).EndInit();
        grpTop.ResumeLayout(false);
        grpTop.PerformLayout();
        ResumeLayout(false);
        PerformLayout();

        Text = Titulo;
    }

    private void ConfigurarTarjeta(PanelControl panel, LabelControl valor, LabelControl titulo, string nombre, int tabIndex)
    {
        panel.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
        panel.LookAndFeel.UseDefaultLookAndFeel = false;
        panel.LookAndFeel.Style = LookAndFeelStyle.Flat;
        panel.Margin = new Padding(4);
        panel.Name = "pnl" + nombre;
        panel.Padding = new Padding(10, 6, 8, 6);
        panel.Size = new Size(200, 76);
        panel.TabIndex = tabIndex;
        panel.Controls.Add(valor);
        panel.Controls.Add(titulo);

        titulo.Appearance.ForeColor = Color.White;
        titulo.Appearance.Options.UseForeColor = true;
        titulo.Appearance.Options.UseTextOptions = true;
        titulo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        titulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        titulo.Dock = DockStyle.Top;
        titulo.Name = "lbl" + nombre + "Titulo";
        titulo.TabIndex = 0;

        valor.Appearance.FontSizeDelta = 5;
        valor.Appearance.FontStyleDelta = FontStyle.Bold;
        valor.Appearance.ForeColor = Color.White;
        valor.Appearance.Options.UseFont = true;
        valor.Appearance.Options.UseForeColor = true;
        valor.AutoSizeMode = LabelAutoSizeMode.Vertical;
        valor.Dock = DockStyle.Top;
        valor.Name = "lbl" + nombre + "Valor";
        valor.Padding = new Padding(0, 4, 0, 0);
        valor.TabIndex = 1;
        valor.Text = "—";
    }
}
