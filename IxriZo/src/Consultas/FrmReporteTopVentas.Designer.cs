using DevExpress.XtraEditors;

namespace IxriZo.Consultas;

partial class FrmReporteTopVentas
{
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.FlowLayoutPanel flpFiltros;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaDesde;
    private LabelControl lblDesde;
    private DateEdit dtDesde;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaHasta;
    private LabelControl lblHasta;
    private DateEdit dtHasta;
    private RadioGroup rgModo;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaCriterio;
    private LabelControl lblCriterio;
    private ComboBoxEdit cboCriterio;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaTop;
    private LabelControl lblTop;
    private SpinEdit spTop;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaTiendas;
    private LabelControl lblTiendas;
    private CheckedComboBoxEdit cboTiendas;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaCajas;
    private LabelControl lblCajas;
    private CheckedComboBoxEdit cboCajas;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaCajeros;
    private LabelControl lblCajeros;
    private CheckedComboBoxEdit cboCajeros;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaVendedores;
    private LabelControl lblVendedores;
    private CheckedComboBoxEdit cboVendedores;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaCategorias;
    private LabelControl lblCategorias;
    private CheckedComboBoxEdit cboCategorias;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaFamilias;
    private LabelControl lblFamilias;
    private CheckedComboBoxEdit cboFamilias;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaSubfamilias;
    private LabelControl lblSubfamilias;
    private CheckedComboBoxEdit cboSubfamilias;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaTipo;
    private LabelControl lblTipo;
    private ComboBoxEdit cboTipo;
    private CheckEdit chkAgrupar;
    private SimpleButton btnConsultar;
    private LabelControl lblResumen;
    private DevExpress.XtraGrid.GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView view;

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
        flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
        tlpCeldaDesde = new System.Windows.Forms.TableLayoutPanel();
        lblDesde = new LabelControl();
        dtDesde = new DateEdit();
        tlpCeldaHasta = new System.Windows.Forms.TableLayoutPanel();
        lblHasta = new LabelControl();
        dtHasta = new DateEdit();
        rgModo = new RadioGroup();
        tlpCeldaCriterio = new System.Windows.Forms.TableLayoutPanel();
        lblCriterio = new LabelControl();
        cboCriterio = new ComboBoxEdit();
        tlpCeldaTop = new System.Windows.Forms.TableLayoutPanel();
        lblTop = new LabelControl();
        spTop = new SpinEdit();
        tlpCeldaTiendas = new System.Windows.Forms.TableLayoutPanel();
        lblTiendas = new LabelControl();
        cboTiendas = new CheckedComboBoxEdit();
        tlpCeldaCajas = new System.Windows.Forms.TableLayoutPanel();
        lblCajas = new LabelControl();
        cboCajas = new CheckedComboBoxEdit();
        tlpCeldaCajeros = new System.Windows.Forms.TableLayoutPanel();
        lblCajeros = new LabelControl();
        cboCajeros = new CheckedComboBoxEdit();
        tlpCeldaVendedores = new System.Windows.Forms.TableLayoutPanel();
        lblVendedores = new LabelControl();
        cboVendedores = new CheckedComboBoxEdit();
        tlpCeldaCategorias = new System.Windows.Forms.TableLayoutPanel();
        lblCategorias = new LabelControl();
        cboCategorias = new CheckedComboBoxEdit();
        tlpCeldaFamilias = new System.Windows.Forms.TableLayoutPanel();
        lblFamilias = new LabelControl();
        cboFamilias = new CheckedComboBoxEdit();
        tlpCeldaSubfamilias = new System.Windows.Forms.TableLayoutPanel();
        lblSubfamilias = new LabelControl();
        cboSubfamilias = new CheckedComboBoxEdit();
        tlpCeldaTipo = new System.Windows.Forms.TableLayoutPanel();
        lblTipo = new LabelControl();
        cboTipo = new ComboBoxEdit();
        chkAgrupar = new CheckEdit();
        btnConsultar = new SimpleButton();
        lblResumen = new LabelControl();
        grid = new DevExpress.XtraGrid.GridControl();
        view = new DevExpress.XtraGrid.Views.Grid.GridView();
        flpFiltros.SuspendLayout();
        tlpCeldaDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).BeginInit();
        tlpCeldaHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)rgModo.Properties).BeginInit();
        tlpCeldaCriterio.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboCriterio.Properties).BeginInit();
        tlpCeldaTop.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)spTop.Properties).BeginInit();
        tlpCeldaTiendas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).BeginInit();
        tlpCeldaCajas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).BeginInit();
        tlpCeldaCajeros.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboCajeros.Properties).BeginInit();
        tlpCeldaVendedores.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboVendedores.Properties).BeginInit();
        tlpCeldaCategorias.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboCategorias.Properties).BeginInit();
        tlpCeldaFamilias.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboFamilias.Properties).BeginInit();
        tlpCeldaSubfamilias.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboSubfamilias.Properties).BeginInit();
        tlpCeldaTipo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboTipo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkAgrupar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        SuspendLayout();
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(tlpCeldaDesde);
        flpFiltros.Controls.Add(tlpCeldaHasta);
        flpFiltros.Controls.Add(rgModo);
        flpFiltros.Controls.Add(tlpCeldaCriterio);
        flpFiltros.Controls.Add(tlpCeldaTop);
        flpFiltros.Controls.Add(tlpCeldaTiendas);
        flpFiltros.Controls.Add(tlpCeldaCajas);
        flpFiltros.Controls.Add(tlpCeldaCajeros);
        flpFiltros.Controls.Add(tlpCeldaVendedores);
        flpFiltros.Controls.Add(tlpCeldaCategorias);
        flpFiltros.Controls.Add(tlpCeldaFamilias);
        flpFiltros.Controls.Add(tlpCeldaSubfamilias);
        flpFiltros.Controls.Add(tlpCeldaTipo);
        flpFiltros.Controls.Add(btnConsultar);
        flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
        flpFiltros.TabIndex = 0;
        //
        // tlpCeldaDesde
        //
        tlpCeldaDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaDesde.AutoSize = true;
        tlpCeldaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaDesde.ColumnCount = 2;
        tlpCeldaDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaDesde.Controls.Add(lblDesde, 0, 0);
        tlpCeldaDesde.Controls.Add(dtDesde, 1, 0);
        tlpCeldaDesde.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaDesde.Name = "tlpCeldaDesde";
        tlpCeldaDesde.RowCount = 1;
        tlpCeldaDesde.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaDesde.TabIndex = 0;
        //
        // lblDesde
        //
        lblDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblDesde.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblDesde.Name = "lblDesde";
        lblDesde.TabIndex = 0;
        lblDesde.Text = "Desde:";
        //
        // dtDesde
        //
        dtDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        dtDesde.EditValue = null;
        dtDesde.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        dtDesde.Name = "dtDesde";
        dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtDesde.Size = new System.Drawing.Size(115, 20);
        dtDesde.TabIndex = 1;
        //
        // tlpCeldaHasta
        //
        tlpCeldaHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaHasta.AutoSize = true;
        tlpCeldaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaHasta.ColumnCount = 2;
        tlpCeldaHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaHasta.Controls.Add(lblHasta, 0, 0);
        tlpCeldaHasta.Controls.Add(dtHasta, 1, 0);
        tlpCeldaHasta.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaHasta.Name = "tlpCeldaHasta";
        tlpCeldaHasta.RowCount = 1;
        tlpCeldaHasta.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaHasta.TabIndex = 1;
        //
        // lblHasta
        //
        lblHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblHasta.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblHasta.Name = "lblHasta";
        lblHasta.TabIndex = 0;
        lblHasta.Text = "Hasta:";
        //
        // dtHasta
        //
        dtHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        dtHasta.EditValue = null;
        dtHasta.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        dtHasta.Name = "dtHasta";
        dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtHasta.Size = new System.Drawing.Size(115, 20);
        dtHasta.TabIndex = 1;
        //
        // rgModo
        //
        rgModo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        rgModo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        rgModo.Name = "rgModo";
        rgModo.Properties.Appearance.BackColor = System.Drawing.Color.Transparent;
        rgModo.Properties.Appearance.Options.UseBackColor = true;
        rgModo.Properties.Columns = 2;
        rgModo.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] { new DevExpress.XtraEditors.Controls.RadioGroupItem("prod", "Productos"), new DevExpress.XtraEditors.Controls.RadioGroupItem("cli", "Clientes") });
        rgModo.EditValue = "prod";
        rgModo.Size = new System.Drawing.Size(200, 28);
        rgModo.TabIndex = 2;
        rgModo.SelectedIndexChanged += new System.EventHandler(rgModo_SelectedIndexChanged);
        //
        // tlpCeldaCriterio
        //
        tlpCeldaCriterio.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaCriterio.AutoSize = true;
        tlpCeldaCriterio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaCriterio.ColumnCount = 2;
        tlpCeldaCriterio.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaCriterio.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaCriterio.Controls.Add(lblCriterio, 0, 0);
        tlpCeldaCriterio.Controls.Add(cboCriterio, 1, 0);
        tlpCeldaCriterio.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaCriterio.Name = "tlpCeldaCriterio";
        tlpCeldaCriterio.RowCount = 1;
        tlpCeldaCriterio.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaCriterio.TabIndex = 3;
        //
        // lblCriterio
        //
        lblCriterio.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCriterio.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblCriterio.Name = "lblCriterio";
        lblCriterio.TabIndex = 0;
        lblCriterio.Text = "Criterio:";
        //
        // cboCriterio
        //
        cboCriterio.Anchor = System.Windows.Forms.AnchorStyles.Left;
        cboCriterio.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        cboCriterio.Name = "cboCriterio";
        cboCriterio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboCriterio.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cboCriterio.Size = new System.Drawing.Size(150, 20);
        cboCriterio.TabIndex = 1;
        //
        // tlpCeldaTop
        //
        tlpCeldaTop.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaTop.AutoSize = true;
        tlpCeldaTop.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaTop.ColumnCount = 2;
        tlpCeldaTop.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaTop.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaTop.Controls.Add(lblTop, 0, 0);
        tlpCeldaTop.Controls.Add(spTop, 1, 0);
        tlpCeldaTop.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaTop.Name = "tlpCeldaTop";
        tlpCeldaTop.RowCount = 1;
        tlpCeldaTop.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaTop.TabIndex = 4;
        //
        // lblTop
        //
        lblTop.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblTop.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblTop.Name = "lblTop";
        lblTop.TabIndex = 0;
        lblTop.Text = "Top:";
        //
        // spTop
        //
        spTop.Anchor = System.Windows.Forms.AnchorStyles.Left;
        spTop.EditValue = new decimal(new int[] { 20, 0, 0, 0 });
        spTop.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        spTop.Name = "spTop";
        spTop.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        spTop.Properties.IsFloatValue = false;
        spTop.Properties.MaxValue = new decimal(new int[] { 500, 0, 0, 0 });
        spTop.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
        spTop.Size = new System.Drawing.Size(60, 20);
        spTop.TabIndex = 1;
        //
        // tlpCeldaTiendas
        //
        tlpCeldaTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaTiendas.AutoSize = true;
        tlpCeldaTiendas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaTiendas.ColumnCount = 2;
        tlpCeldaTiendas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaTiendas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaTiendas.Controls.Add(lblTiendas, 0, 0);
        tlpCeldaTiendas.Controls.Add(cboTiendas, 1, 0);
        tlpCeldaTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaTiendas.Name = "tlpCeldaTiendas";
        tlpCeldaTiendas.RowCount = 1;
        tlpCeldaTiendas.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaTiendas.TabIndex = 5;
        //
        // lblTiendas
        //
        lblTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblTiendas.Name = "lblTiendas";
        lblTiendas.TabIndex = 0;
        lblTiendas.Text = "Tiendas:";
        //
        // cboTiendas
        //
        cboTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        cboTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        cboTiendas.Name = "cboTiendas";
        cboTiendas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboTiendas.Size = new System.Drawing.Size(170, 20);
        cboTiendas.TabIndex = 1;
        cboTiendas.EditValueChanged += new System.EventHandler(cboTiendas_EditValueChanged);
        //
        // tlpCeldaCajas
        //
        tlpCeldaCajas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaCajas.AutoSize = true;
        tlpCeldaCajas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaCajas.ColumnCount = 2;
        tlpCeldaCajas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaCajas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaCajas.Controls.Add(lblCajas, 0, 0);
        tlpCeldaCajas.Controls.Add(cboCajas, 1, 0);
        tlpCeldaCajas.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaCajas.Name = "tlpCeldaCajas";
        tlpCeldaCajas.RowCount = 1;
        tlpCeldaCajas.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaCajas.TabIndex = 6;
        //
        // lblCajas
        //
        lblCajas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCajas.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblCajas.Name = "lblCajas";
        lblCajas.TabIndex = 0;
        lblCajas.Text = "Cajas:";
        //
        // cboCajas
        //
        cboCajas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        cboCajas.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        cboCajas.Name = "cboCajas";
        cboCajas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboCajas.Size = new System.Drawing.Size(170, 20);
        cboCajas.TabIndex = 1;
        //
        // tlpCeldaCajeros
        //
        tlpCeldaCajeros.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaCajeros.AutoSize = true;
        tlpCeldaCajeros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaCajeros.ColumnCount = 2;
        tlpCeldaCajeros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaCajeros.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaCajeros.Controls.Add(lblCajeros, 0, 0);
        tlpCeldaCajeros.Controls.Add(cboCajeros, 1, 0);
        tlpCeldaCajeros.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaCajeros.Name = "tlpCeldaCajeros";
        tlpCeldaCajeros.RowCount = 1;
        tlpCeldaCajeros.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaCajeros.TabIndex = 7;
        //
        // lblCajeros
        //
        lblCajeros.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCajeros.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblCajeros.Name = "lblCajeros";
        lblCajeros.TabIndex = 0;
        lblCajeros.Text = "Cajero:";
        //
        // cboCajeros
        //
        cboCajeros.Anchor = System.Windows.Forms.AnchorStyles.Left;
        cboCajeros.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        cboCajeros.Name = "cboCajeros";
        cboCajeros.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboCajeros.Size = new System.Drawing.Size(170, 20);
        cboCajeros.TabIndex = 1;
        //
        // tlpCeldaVendedores
        //
        tlpCeldaVendedores.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaVendedores.AutoSize = true;
        tlpCeldaVendedores.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaVendedores.ColumnCount = 2;
        tlpCeldaVendedores.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaVendedores.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaVendedores.Controls.Add(lblVendedores, 0, 0);
        tlpCeldaVendedores.Controls.Add(cboVendedores, 1, 0);
        tlpCeldaVendedores.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaVendedores.Name = "tlpCeldaVendedores";
        tlpCeldaVendedores.RowCount = 1;
        tlpCeldaVendedores.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaVendedores.TabIndex = 8;
        //
        // lblVendedores
        //
        lblVendedores.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblVendedores.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblVendedores.Name = "lblVendedores";
        lblVendedores.TabIndex = 0;
        lblVendedores.Text = "Vendedor:";
        //
        // cboVendedores
        //
        cboVendedores.Anchor = System.Windows.Forms.AnchorStyles.Left;
        cboVendedores.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        cboVendedores.Name = "cboVendedores";
        cboVendedores.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboVendedores.Size = new System.Drawing.Size(170, 20);
        cboVendedores.TabIndex = 1;
        //
        // tlpCeldaCategorias
        //
        tlpCeldaCategorias.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaCategorias.AutoSize = true;
        tlpCeldaCategorias.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaCategorias.ColumnCount = 2;
        tlpCeldaCategorias.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaCategorias.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaCategorias.Controls.Add(lblCategorias, 0, 0);
        tlpCeldaCategorias.Controls.Add(cboCategorias, 1, 0);
        tlpCeldaCategorias.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaCategorias.Name = "tlpCeldaCategorias";
        tlpCeldaCategorias.RowCount = 1;
        tlpCeldaCategorias.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaCategorias.TabIndex = 9;
        //
        // lblCategorias
        //
        lblCategorias.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCategorias.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblCategorias.Name = "lblCategorias";
        lblCategorias.TabIndex = 0;
        lblCategorias.Text = "Categoría:";
        //
        // cboCategorias
        //
        cboCategorias.Anchor = System.Windows.Forms.AnchorStyles.Left;
        cboCategorias.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        cboCategorias.Name = "cboCategorias";
        cboCategorias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboCategorias.Size = new System.Drawing.Size(160, 20);
        cboCategorias.TabIndex = 1;
        //
        // tlpCeldaFamilias
        //
        tlpCeldaFamilias.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaFamilias.AutoSize = true;
        tlpCeldaFamilias.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaFamilias.ColumnCount = 2;
        tlpCeldaFamilias.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaFamilias.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaFamilias.Controls.Add(lblFamilias, 0, 0);
        tlpCeldaFamilias.Controls.Add(cboFamilias, 1, 0);
        tlpCeldaFamilias.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaFamilias.Name = "tlpCeldaFamilias";
        tlpCeldaFamilias.RowCount = 1;
        tlpCeldaFamilias.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaFamilias.TabIndex = 10;
        //
        // lblFamilias
        //
        lblFamilias.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblFamilias.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblFamilias.Name = "lblFamilias";
        lblFamilias.TabIndex = 0;
        lblFamilias.Text = "Familia:";
        //
        // cboFamilias
        //
        cboFamilias.Anchor = System.Windows.Forms.AnchorStyles.Left;
        cboFamilias.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        cboFamilias.Name = "cboFamilias";
        cboFamilias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboFamilias.Size = new System.Drawing.Size(160, 20);
        cboFamilias.TabIndex = 1;
        cboFamilias.EditValueChanged += new System.EventHandler(cboFamilias_EditValueChanged);
        //
        // tlpCeldaSubfamilias
        //
        tlpCeldaSubfamilias.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaSubfamilias.AutoSize = true;
        tlpCeldaSubfamilias.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaSubfamilias.ColumnCount = 2;
        tlpCeldaSubfamilias.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaSubfamilias.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaSubfamilias.Controls.Add(lblSubfamilias, 0, 0);
        tlpCeldaSubfamilias.Controls.Add(cboSubfamilias, 1, 0);
        tlpCeldaSubfamilias.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaSubfamilias.Name = "tlpCeldaSubfamilias";
        tlpCeldaSubfamilias.RowCount = 1;
        tlpCeldaSubfamilias.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaSubfamilias.TabIndex = 11;
        //
        // lblSubfamilias
        //
        lblSubfamilias.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblSubfamilias.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblSubfamilias.Name = "lblSubfamilias";
        lblSubfamilias.TabIndex = 0;
        lblSubfamilias.Text = "Subfamilia:";
        //
        // cboSubfamilias
        //
        cboSubfamilias.Anchor = System.Windows.Forms.AnchorStyles.Left;
        cboSubfamilias.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        cboSubfamilias.Name = "cboSubfamilias";
        cboSubfamilias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboSubfamilias.Size = new System.Drawing.Size(160, 20);
        cboSubfamilias.TabIndex = 1;
        //
        // tlpCeldaTipo
        //
        tlpCeldaTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaTipo.AutoSize = true;
        tlpCeldaTipo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaTipo.ColumnCount = 3;
        tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaTipo.Controls.Add(lblTipo, 0, 0);
        tlpCeldaTipo.Controls.Add(cboTipo, 1, 0);
        tlpCeldaTipo.Controls.Add(chkAgrupar, 2, 0);
        tlpCeldaTipo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaTipo.Name = "tlpCeldaTipo";
        tlpCeldaTipo.RowCount = 1;
        tlpCeldaTipo.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaTipo.TabIndex = 12;
        //
        // lblTipo
        //
        lblTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblTipo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblTipo.Name = "lblTipo";
        lblTipo.TabIndex = 0;
        lblTipo.Text = "Tipo de cliente:";
        //
        // cboTipo
        //
        cboTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        cboTipo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        cboTipo.Name = "cboTipo";
        cboTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cboTipo.Size = new System.Drawing.Size(150, 20);
        cboTipo.TabIndex = 1;
        //
        // chkAgrupar
        //
        chkAgrupar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        chkAgrupar.Margin = new System.Windows.Forms.Padding(6, 3, 0, 3);
        chkAgrupar.Name = "chkAgrupar";
        chkAgrupar.Properties.Caption = "Agrupar por tipo";
        chkAgrupar.Size = new System.Drawing.Size(130, 20);
        chkAgrupar.TabIndex = 2;
        chkAgrupar.CheckedChanged += new System.EventHandler(chkAgrupar_CheckedChanged);
        //
        // btnConsultar
        //
        btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        btnConsultar.Name = "btnConsultar";
        btnConsultar.Size = new System.Drawing.Size(110, 28);
        btnConsultar.TabIndex = 13;
        btnConsultar.Text = TextoConsultar;
        btnConsultar.Click += new System.EventHandler(btnConsultar_Click);
        //
        // lblResumen
        //
        lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblResumen.Appearance.Options.UseFont = true;
        lblResumen.Appearance.Options.UseTextOptions = true;
        lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblResumen.Dock = System.Windows.Forms.DockStyle.Top;
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        lblResumen.TabIndex = 1;
        lblResumen.Text = TextoInstruccion;
        //
        // grid
        //
        grid.Dock = System.Windows.Forms.DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 2;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        //
        // view
        //
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ShowFooter = true;
        view.OptionsView.ShowGroupPanel = false;
        //
        // FrmReporteTopVentas
        //
        ClientSize = new System.Drawing.Size(900, 600);
        Controls.Add(grid);
        Controls.Add(lblResumen);
        Controls.Add(flpFiltros);
        Name = "FrmReporteTopVentas";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = Titulo;
        WindowState = System.Windows.Forms.FormWindowState.Maximized;
        Load += new System.EventHandler(FrmReporteTopVentas_Load);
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
        ((System.ComponentModel.ISupportInitialize)rgModo.Properties).EndInit();
        tlpCeldaCriterio.ResumeLayout(false);
        tlpCeldaCriterio.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboCriterio.Properties).EndInit();
        tlpCeldaTop.ResumeLayout(false);
        tlpCeldaTop.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)spTop.Properties).EndInit();
        tlpCeldaTiendas.ResumeLayout(false);
        tlpCeldaTiendas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).EndInit();
        tlpCeldaCajas.ResumeLayout(false);
        tlpCeldaCajas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).EndInit();
        tlpCeldaCajeros.ResumeLayout(false);
        tlpCeldaCajeros.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboCajeros.Properties).EndInit();
        tlpCeldaVendedores.ResumeLayout(false);
        tlpCeldaVendedores.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboVendedores.Properties).EndInit();
        tlpCeldaCategorias.ResumeLayout(false);
        tlpCeldaCategorias.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboCategorias.Properties).EndInit();
        tlpCeldaFamilias.ResumeLayout(false);
        tlpCeldaFamilias.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboFamilias.Properties).EndInit();
        tlpCeldaSubfamilias.ResumeLayout(false);
        tlpCeldaSubfamilias.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboSubfamilias.Properties).EndInit();
        tlpCeldaTipo.ResumeLayout(false);
        tlpCeldaTipo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboTipo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkAgrupar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
