using System.Drawing;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Inventario;

partial class FrmAlertasStock
{
    private System.ComponentModel.IContainer? components = null;

    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        tlpCeldaTienda = new TableLayoutPanel();
        lblTienda = new LabelControl();
        cmbTienda = new LookUpEdit();
        tlpCeldaAlmacen = new TableLayoutPanel();
        lblAlmacen = new LabelControl();
        cmbAlmacen = new LookUpEdit();
        tlpCeldaCategoria = new TableLayoutPanel();
        lblCategoria = new LabelControl();
        cmbCategoria = new LookUpEdit();
        tlpCeldaFamilia = new TableLayoutPanel();
        lblFamilia = new LabelControl();
        cmbFamilia = new LookUpEdit();
        tlpCeldaSubfamilia = new TableLayoutPanel();
        lblSubfamilia = new LabelControl();
        cmbSubfamilia = new LookUpEdit();
        tlpCeldaTipo = new TableLayoutPanel();
        lblTipo = new LabelControl();
        cmbTipo = new ComboBoxEdit();
        btnActualizar = new SimpleButton();
        btnGenerarOC = new SimpleButton();
        btnNiveles = new SimpleButton();
        flpResumen = new FlowLayoutPanel();
        pnlCriticos = new PanelControl();
        lblCriticosNum = new LabelControl();
        lblCriticos = new LabelControl();
        pnlBajos = new PanelControl();
        lblBajosNum = new LabelControl();
        lblBajos = new LabelControl();
        pnlTotal = new PanelControl();
        lblTotalNum = new LabelControl();
        lblTotal = new LabelControl();
        pnlIA = new PanelControl();
        txtIAResumen = new MemoEdit();
        tlpIACabecera = new TableLayoutPanel();
        lblIATitulo = new LabelControl();
        btnIAToggle = new SimpleButton();
        grid = new GridControl();
        gridView = new GridView();
        colAlerta = new GridColumn();
        colDescripcion = new GridColumn();
        colClave = new GridColumn();
        colCategoria = new GridColumn();
        colAlmacen = new GridColumn();
        colStockActual = new GridColumn();
        colStockMinimo = new GridColumn();
        colConsumoDiario = new GridColumn();
        colDiasRestantes = new GridColumn();
        colLeadTime = new GridColumn();
        colCantidadSugerida = new GridColumn();
        flpFiltros.SuspendLayout();
        tlpCeldaTienda.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cmbTienda.Properties).BeginInit();
        tlpCeldaAlmacen.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cmbAlmacen.Properties).BeginInit();
        tlpCeldaCategoria.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cmbCategoria.Properties).BeginInit();
        tlpCeldaFamilia.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cmbFamilia.Properties).BeginInit();
        tlpCeldaSubfamilia.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cmbSubfamilia.Properties).BeginInit();
        tlpCeldaTipo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cmbTipo.Properties).BeginInit();
        flpResumen.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pnlCriticos).BeginInit();
        pnlCriticos.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pnlBajos).BeginInit();
        pnlBajos.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pnlTotal).BeginInit();
        pnlTotal.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pnlIA).BeginInit();
        pnlIA.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtIAResumen.Properties).BeginInit();
        tlpIACabecera.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridView).BeginInit();
        SuspendLayout();
        // 
        // flpFiltros
        // 
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(tlpCeldaTienda);
        flpFiltros.Controls.Add(tlpCeldaAlmacen);
        flpFiltros.Controls.Add(tlpCeldaCategoria);
        flpFiltros.Controls.Add(tlpCeldaFamilia);
        flpFiltros.Controls.Add(tlpCeldaSubfamilia);
        flpFiltros.Controls.Add(tlpCeldaTipo);
        flpFiltros.Controls.Add(btnActualizar);
        flpFiltros.Controls.Add(btnGenerarOC);
        flpFiltros.Controls.Add(btnNiveles);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(6, 4, 6, 4);
        flpFiltros.Size = new Size(1084, 70);
        flpFiltros.TabIndex = 0;
        // 
        // tlpCeldaTienda
        // 
        tlpCeldaTienda.Anchor = AnchorStyles.Left;
        tlpCeldaTienda.AutoSize = true;
        tlpCeldaTienda.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaTienda.ColumnCount = 2;
        tlpCeldaTienda.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaTienda.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaTienda.Controls.Add(lblTienda, 0, 0);
        tlpCeldaTienda.Controls.Add(cmbTienda, 1, 0);
        tlpCeldaTienda.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaTienda.Name = "tlpCeldaTienda";
        tlpCeldaTienda.RowCount = 1;
        tlpCeldaTienda.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaTienda.TabIndex = 0;
        // 
        // lblTienda
        // 
        lblTienda.Anchor = AnchorStyles.Left;
        lblTienda.Margin = new Padding(0, 3, 6, 3);
        lblTienda.Name = "lblTienda";
        lblTienda.TabIndex = 0;
        lblTienda.Text = "Tienda:";
        // 
        // cmbTienda
        // 
        cmbTienda.Anchor = AnchorStyles.Left;
        cmbTienda.Margin = new Padding(0, 3, 0, 3);
        cmbTienda.Name = "cmbTienda";
        cmbTienda.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cmbTienda.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Tienda", 150) });
        cmbTienda.Properties.DisplayMember = "Nombre";
        cmbTienda.Properties.NullText = "(Todas)";
        cmbTienda.Properties.ShowHeader = false;
        cmbTienda.Properties.ValueMember = "Id";
        cmbTienda.Size = new Size(150, 20);
        cmbTienda.TabIndex = 1;
        cmbTienda.EditValueChanged += cmbTienda_EditValueChanged;
        // 
        // tlpCeldaAlmacen
        // 
        tlpCeldaAlmacen.Anchor = AnchorStyles.Left;
        tlpCeldaAlmacen.AutoSize = true;
        tlpCeldaAlmacen.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaAlmacen.ColumnCount = 2;
        tlpCeldaAlmacen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaAlmacen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaAlmacen.Controls.Add(lblAlmacen, 0, 0);
        tlpCeldaAlmacen.Controls.Add(cmbAlmacen, 1, 0);
        tlpCeldaAlmacen.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaAlmacen.Name = "tlpCeldaAlmacen";
        tlpCeldaAlmacen.RowCount = 1;
        tlpCeldaAlmacen.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaAlmacen.TabIndex = 1;
        // 
        // lblAlmacen
        // 
        lblAlmacen.Anchor = AnchorStyles.Left;
        lblAlmacen.Margin = new Padding(0, 3, 6, 3);
        lblAlmacen.Name = "lblAlmacen";
        lblAlmacen.TabIndex = 0;
        lblAlmacen.Text = "Almacén:";
        // 
        // cmbAlmacen
        // 
        cmbAlmacen.Anchor = AnchorStyles.Left;
        cmbAlmacen.Margin = new Padding(0, 3, 0, 3);
        cmbAlmacen.Name = "cmbAlmacen";
        cmbAlmacen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cmbAlmacen.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Almacén", 150) });
        cmbAlmacen.Properties.DisplayMember = "Nombre";
        cmbAlmacen.Properties.NullText = "(Todos)";
        cmbAlmacen.Properties.ShowHeader = false;
        cmbAlmacen.Properties.ValueMember = "Id";
        cmbAlmacen.Size = new Size(150, 20);
        cmbAlmacen.TabIndex = 1;
        // 
        // tlpCeldaCategoria
        // 
        tlpCeldaCategoria.Anchor = AnchorStyles.Left;
        tlpCeldaCategoria.AutoSize = true;
        tlpCeldaCategoria.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaCategoria.ColumnCount = 2;
        tlpCeldaCategoria.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaCategoria.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaCategoria.Controls.Add(lblCategoria, 0, 0);
        tlpCeldaCategoria.Controls.Add(cmbCategoria, 1, 0);
        tlpCeldaCategoria.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaCategoria.Name = "tlpCeldaCategoria";
        tlpCeldaCategoria.RowCount = 1;
        tlpCeldaCategoria.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaCategoria.TabIndex = 2;
        // 
        // lblCategoria
        // 
        lblCategoria.Anchor = AnchorStyles.Left;
        lblCategoria.Margin = new Padding(0, 3, 6, 3);
        lblCategoria.Name = "lblCategoria";
        lblCategoria.TabIndex = 0;
        lblCategoria.Text = "Categoría:";
        // 
        // cmbCategoria
        // 
        cmbCategoria.Anchor = AnchorStyles.Left;
        cmbCategoria.Margin = new Padding(0, 3, 0, 3);
        cmbCategoria.Name = "cmbCategoria";
        cmbCategoria.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cmbCategoria.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Categoría", 150) });
        cmbCategoria.Properties.DisplayMember = "Nombre";
        cmbCategoria.Properties.NullText = "(Todas)";
        cmbCategoria.Properties.ShowHeader = false;
        cmbCategoria.Properties.ValueMember = "Id";
        cmbCategoria.Size = new Size(150, 20);
        cmbCategoria.TabIndex = 1;
        cmbCategoria.EditValueChanged += cmbCategoria_EditValueChanged;
        // 
        // tlpCeldaFamilia
        // 
        tlpCeldaFamilia.Anchor = AnchorStyles.Left;
        tlpCeldaFamilia.AutoSize = true;
        tlpCeldaFamilia.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaFamilia.ColumnCount = 2;
        tlpCeldaFamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaFamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaFamilia.Controls.Add(lblFamilia, 0, 0);
        tlpCeldaFamilia.Controls.Add(cmbFamilia, 1, 0);
        tlpCeldaFamilia.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaFamilia.Name = "tlpCeldaFamilia";
        tlpCeldaFamilia.RowCount = 1;
        tlpCeldaFamilia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaFamilia.TabIndex = 3;
        // 
        // lblFamilia
        // 
        lblFamilia.Anchor = AnchorStyles.Left;
        lblFamilia.Margin = new Padding(0, 3, 6, 3);
        lblFamilia.Name = "lblFamilia";
        lblFamilia.TabIndex = 0;
        lblFamilia.Text = "Familia:";
        // 
        // cmbFamilia
        // 
        cmbFamilia.Anchor = AnchorStyles.Left;
        cmbFamilia.Margin = new Padding(0, 3, 0, 3);
        cmbFamilia.Name = "cmbFamilia";
        cmbFamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cmbFamilia.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Familia", 150) });
        cmbFamilia.Properties.DisplayMember = "Nombre";
        cmbFamilia.Properties.NullText = "(Todas)";
        cmbFamilia.Properties.ShowHeader = false;
        cmbFamilia.Properties.ValueMember = "Id";
        cmbFamilia.Size = new Size(150, 20);
        cmbFamilia.TabIndex = 1;
        cmbFamilia.EditValueChanged += cmbFamilia_EditValueChanged;
        // 
        // tlpCeldaSubfamilia
        // 
        tlpCeldaSubfamilia.Anchor = AnchorStyles.Left;
        tlpCeldaSubfamilia.AutoSize = true;
        tlpCeldaSubfamilia.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaSubfamilia.ColumnCount = 2;
        tlpCeldaSubfamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaSubfamilia.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaSubfamilia.Controls.Add(lblSubfamilia, 0, 0);
        tlpCeldaSubfamilia.Controls.Add(cmbSubfamilia, 1, 0);
        tlpCeldaSubfamilia.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaSubfamilia.Name = "tlpCeldaSubfamilia";
        tlpCeldaSubfamilia.RowCount = 1;
        tlpCeldaSubfamilia.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaSubfamilia.TabIndex = 4;
        // 
        // lblSubfamilia
        // 
        lblSubfamilia.Anchor = AnchorStyles.Left;
        lblSubfamilia.Margin = new Padding(0, 3, 6, 3);
        lblSubfamilia.Name = "lblSubfamilia";
        lblSubfamilia.TabIndex = 0;
        lblSubfamilia.Text = "Subfamilia:";
        // 
        // cmbSubfamilia
        // 
        cmbSubfamilia.Anchor = AnchorStyles.Left;
        cmbSubfamilia.Margin = new Padding(0, 3, 0, 3);
        cmbSubfamilia.Name = "cmbSubfamilia";
        cmbSubfamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cmbSubfamilia.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Subfamilia", 150) });
        cmbSubfamilia.Properties.DisplayMember = "Nombre";
        cmbSubfamilia.Properties.NullText = "(Todas)";
        cmbSubfamilia.Properties.ShowHeader = false;
        cmbSubfamilia.Properties.ValueMember = "Id";
        cmbSubfamilia.Size = new Size(150, 20);
        cmbSubfamilia.TabIndex = 1;
        // 
        // tlpCeldaTipo
        // 
        tlpCeldaTipo.Anchor = AnchorStyles.Left;
        tlpCeldaTipo.AutoSize = true;
        tlpCeldaTipo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaTipo.ColumnCount = 2;
        tlpCeldaTipo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaTipo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaTipo.Controls.Add(lblTipo, 0, 0);
        tlpCeldaTipo.Controls.Add(cmbTipo, 1, 0);
        tlpCeldaTipo.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaTipo.Name = "tlpCeldaTipo";
        tlpCeldaTipo.RowCount = 1;
        tlpCeldaTipo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaTipo.TabIndex = 5;
        // 
        // lblTipo
        // 
        lblTipo.Anchor = AnchorStyles.Left;
        lblTipo.Margin = new Padding(0, 3, 6, 3);
        lblTipo.Name = "lblTipo";
        lblTipo.TabIndex = 0;
        lblTipo.Text = "Tipo:";
        // 
        // cmbTipo
        // 
        cmbTipo.Anchor = AnchorStyles.Left;
        cmbTipo.EditValue = "(Todos)";
        cmbTipo.Margin = new Padding(0, 3, 0, 3);
        cmbTipo.Name = "cmbTipo";
        cmbTipo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cmbTipo.Properties.Items.AddRange(new object[] { "(Todos)", "Crítico", "Bajo" });
        cmbTipo.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
        cmbTipo.Size = new Size(150, 20);
        cmbTipo.TabIndex = 1;
        // 
        // btnActualizar
        // 
        btnActualizar.Anchor = AnchorStyles.Left;
        btnActualizar.Margin = new Padding(0, 3, 8, 3);
        btnActualizar.Name = "btnActualizar";
        btnActualizar.Size = new Size(110, 28);
        btnActualizar.TabIndex = 6;
        btnActualizar.Text = "Actualizar";
        btnActualizar.Click += btnActualizar_Click;
        // 
        // btnGenerarOC
        // 
        btnGenerarOC.Anchor = AnchorStyles.Left;
        btnGenerarOC.Enabled = false;
        btnGenerarOC.Margin = new Padding(0, 3, 8, 3);
        btnGenerarOC.Name = "btnGenerarOC";
        btnGenerarOC.Size = new Size(120, 28);
        btnGenerarOC.TabIndex = 7;
        btnGenerarOC.Text = "Generar OC";
        btnGenerarOC.Click += btnGenerarOC_Click;
        // 
        // btnNiveles
        // 
        btnNiveles.Anchor = AnchorStyles.Left;
        btnNiveles.Margin = new Padding(0, 3, 8, 3);
        btnNiveles.Name = "btnNiveles";
        btnNiveles.Size = new Size(160, 28);
        btnNiveles.TabIndex = 8;
        btnNiveles.Text = "Niveles óptimos (IA)";
        btnNiveles.Click += btnNiveles_Click;
        // 
        // flpResumen
        // 
        flpResumen.AutoSize = true;
        flpResumen.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpResumen.Controls.Add(pnlCriticos);
        flpResumen.Controls.Add(pnlBajos);
        flpResumen.Controls.Add(pnlTotal);
        flpResumen.Dock = DockStyle.Top;
        flpResumen.Name = "flpResumen";
        flpResumen.Padding = new Padding(6, 2, 6, 4);
        flpResumen.Size = new Size(1084, 66);
        flpResumen.TabIndex = 1;
        // 
        // pnlCriticos
        // 
        pnlCriticos.Controls.Add(lblCriticosNum);
        pnlCriticos.Controls.Add(lblCriticos);
        pnlCriticos.Margin = new Padding(2, 0, 10, 0);
        pnlCriticos.Name = "pnlCriticos";
        pnlCriticos.Padding = new Padding(6, 2, 6, 2);
        pnlCriticos.Size = new Size(160, 60);
        pnlCriticos.TabIndex = 0;
        // 
        // lblCriticosNum
        // 
        lblCriticosNum.Appearance.FontSizeDelta = 7;
        lblCriticosNum.Appearance.FontStyleDelta = FontStyle.Bold;
        lblCriticosNum.Appearance.Options.UseFont = true;
        lblCriticosNum.Appearance.Options.UseTextOptions = true;
        lblCriticosNum.Appearance.TextOptions.VAlignment = VertAlignment.Center;
        lblCriticosNum.AutoSizeMode = LabelAutoSizeMode.None;
        lblCriticosNum.Dock = DockStyle.Fill;
        lblCriticosNum.Name = "lblCriticosNum";
        lblCriticosNum.Size = new Size(144, 36);
        lblCriticosNum.TabIndex = 0;
        lblCriticosNum.Text = "—";
        // 
        // lblCriticos
        // 
        lblCriticos.Appearance.FontSizeDelta = -1;
        lblCriticos.Appearance.Options.UseFont = true;
        lblCriticos.AutoSizeMode = LabelAutoSizeMode.None;
        lblCriticos.Dock = DockStyle.Bottom;
        lblCriticos.Name = "lblCriticos";
        lblCriticos.Size = new Size(144, 16);
        lblCriticos.TabIndex = 1;
        lblCriticos.Text = "Críticos";
        // 
        // pnlBajos
        // 
        pnlBajos.Controls.Add(lblBajosNum);
        pnlBajos.Controls.Add(lblBajos);
        pnlBajos.Margin = new Padding(2, 0, 10, 0);
        pnlBajos.Name = "pnlBajos";
        pnlBajos.Padding = new Padding(6, 2, 6, 2);
        pnlBajos.Size = new Size(160, 60);
        pnlBajos.TabIndex = 1;
        // 
        // lblBajosNum
        // 
        lblBajosNum.Appearance.FontSizeDelta = 7;
        lblBajosNum.Appearance.FontStyleDelta = FontStyle.Bold;
        lblBajosNum.Appearance.Options.UseFont = true;
        lblBajosNum.Appearance.Options.UseTextOptions = true;
        lblBajosNum.Appearance.TextOptions.VAlignment = VertAlignment.Center;
        lblBajosNum.AutoSizeMode = LabelAutoSizeMode.None;
        lblBajosNum.Dock = DockStyle.Fill;
        lblBajosNum.Name = "lblBajosNum";
        lblBajosNum.Size = new Size(144, 36);
        lblBajosNum.TabIndex = 0;
        lblBajosNum.Text = "—";
        // 
        // lblBajos
        // 
        lblBajos.Appearance.FontSizeDelta = -1;
        lblBajos.Appearance.Options.UseFont = true;
        lblBajos.AutoSizeMode = LabelAutoSizeMode.None;
        lblBajos.Dock = DockStyle.Bottom;
        lblBajos.Name = "lblBajos";
        lblBajos.Size = new Size(144, 16);
        lblBajos.TabIndex = 1;
        lblBajos.Text = "Bajos";
        // 
        // pnlTotal
        // 
        pnlTotal.Controls.Add(lblTotalNum);
        pnlTotal.Controls.Add(lblTotal);
        pnlTotal.Margin = new Padding(2, 0, 10, 0);
        pnlTotal.Name = "pnlTotal";
        pnlTotal.Padding = new Padding(6, 2, 6, 2);
        pnlTotal.Size = new Size(160, 60);
        pnlTotal.TabIndex = 2;
        // 
        // lblTotalNum
        // 
        lblTotalNum.Appearance.FontSizeDelta = 7;
        lblTotalNum.Appearance.FontStyleDelta = FontStyle.Bold;
        lblTotalNum.Appearance.Options.UseFont = true;
        lblTotalNum.Appearance.Options.UseTextOptions = true;
        lblTotalNum.Appearance.TextOptions.VAlignment = VertAlignment.Center;
        lblTotalNum.AutoSizeMode = LabelAutoSizeMode.None;
        lblTotalNum.Dock = DockStyle.Fill;
        lblTotalNum.Name = "lblTotalNum";
        lblTotalNum.Size = new Size(144, 36);
        lblTotalNum.TabIndex = 0;
        lblTotalNum.Text = "—";
        // 
        // lblTotal
        // 
        lblTotal.Appearance.FontSizeDelta = -1;
        lblTotal.Appearance.Options.UseFont = true;
        lblTotal.AutoSizeMode = LabelAutoSizeMode.None;
        lblTotal.Dock = DockStyle.Bottom;
        lblTotal.Name = "lblTotal";
        lblTotal.Size = new Size(144, 16);
        lblTotal.TabIndex = 1;
        lblTotal.Text = "Total en alerta";
        // 
        // pnlIA
        // 
        pnlIA.Controls.Add(txtIAResumen);
        pnlIA.Controls.Add(tlpIACabecera);
        pnlIA.Dock = DockStyle.Top;
        pnlIA.Name = "pnlIA";
        pnlIA.Padding = new Padding(8, 4, 8, 4);
        pnlIA.Size = new Size(1084, 120);
        pnlIA.TabIndex = 2;
        // 
        // txtIAResumen
        // 
        txtIAResumen.Dock = DockStyle.Fill;
        txtIAResumen.EditValue = "Elija los filtros y presione «Actualizar» para cargar las alertas de existencia y el análisis de IA.";
        txtIAResumen.Name = "txtIAResumen";
        txtIAResumen.Properties.ReadOnly = true;
        txtIAResumen.Properties.ScrollBars = ScrollBars.Vertical;
        txtIAResumen.Size = new Size(1064, 80);
        txtIAResumen.TabIndex = 1;
        // 
        // tlpIACabecera
        // 
        tlpIACabecera.AutoSize = true;
        tlpIACabecera.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpIACabecera.ColumnCount = 2;
        tlpIACabecera.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpIACabecera.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpIACabecera.Controls.Add(lblIATitulo, 0, 0);
        tlpIACabecera.Controls.Add(btnIAToggle, 1, 0);
        tlpIACabecera.Dock = DockStyle.Top;
        tlpIACabecera.Name = "tlpIACabecera";
        tlpIACabecera.RowCount = 1;
        tlpIACabecera.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpIACabecera.Size = new Size(1064, 30);
        tlpIACabecera.TabIndex = 0;
        // 
        // lblIATitulo
        // 
        lblIATitulo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblIATitulo.Appearance.FontStyleDelta = FontStyle.Bold;
        lblIATitulo.Appearance.Options.UseFont = true;
        lblIATitulo.Appearance.Options.UseTextOptions = true;
        lblIATitulo.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
        lblIATitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblIATitulo.Name = "lblIATitulo";
        lblIATitulo.Size = new Size(950, 13);
        lblIATitulo.TabIndex = 0;
        lblIATitulo.Text = "🤖  Análisis de Inteligencia Artificial";
        // 
        // btnIAToggle
        // 
        btnIAToggle.Anchor = AnchorStyles.Right;
        btnIAToggle.Name = "btnIAToggle";
        btnIAToggle.Size = new Size(100, 24);
        btnIAToggle.TabIndex = 1;
        btnIAToggle.Text = "▲ Colapsar";
        btnIAToggle.Click += btnIAToggle_Click;
        // 
        // grid
        // 
        grid.Dock = DockStyle.Fill;
        grid.MainView = gridView;
        grid.Name = "grid";
        grid.Size = new Size(1084, 405);
        grid.TabIndex = 3;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView });
        // 
        // gridView
        // 
        gridView.Columns.AddRange(new GridColumn[] { colAlerta, colDescripcion, colClave, colCategoria, colAlmacen, colStockActual, colStockMinimo, colConsumoDiario, colDiasRestantes, colLeadTime, colCantidadSugerida });
        gridView.GridControl = grid;
        gridView.Name = "gridView";
        gridView.OptionsBehavior.Editable = false;
        gridView.OptionsView.BestFitMaxRowCount = 50;
        gridView.OptionsView.ColumnAutoWidth = false;
        gridView.OptionsView.ShowGroupPanel = false;
        gridView.RowStyle += gridView_RowStyle;
        gridView.CustomColumnDisplayText += gridView_CustomColumnDisplayText;
        // 
        // colAlerta
        // 
        colAlerta.Caption = "Alerta";
        colAlerta.FieldName = "Alerta";
        colAlerta.Name = "colAlerta";
        colAlerta.Visible = true;
        colAlerta.VisibleIndex = 0;
        colAlerta.Width = 70;
        // 
        // colDescripcion
        // 
        colDescripcion.Caption = "Artículo";
        colDescripcion.FieldName = "Descripcion";
        colDescripcion.Name = "colDescripcion";
        colDescripcion.Visible = true;
        colDescripcion.VisibleIndex = 1;
        colDescripcion.Width = 260;
        // 
        // colClave
        // 
        colClave.Caption = "Clave";
        colClave.FieldName = "Clave";
        colClave.Name = "colClave";
        colClave.Visible = true;
        colClave.VisibleIndex = 2;
        colClave.Width = 80;
        // 
        // colCategoria
        // 
        colCategoria.Caption = "Categoría";
        colCategoria.FieldName = "Categoria";
        colCategoria.Name = "colCategoria";
        colCategoria.Visible = true;
        colCategoria.VisibleIndex = 3;
        colCategoria.Width = 110;
        // 
        // colAlmacen
        // 
        colAlmacen.Caption = "Almacén";
        colAlmacen.FieldName = "Almacen";
        colAlmacen.Name = "colAlmacen";
        colAlmacen.Visible = true;
        colAlmacen.VisibleIndex = 4;
        colAlmacen.Width = 100;
        // 
        // colStockActual
        // 
        colStockActual.Caption = "Stock actual";
        colStockActual.DisplayFormat.FormatType = FormatType.Numeric;
        colStockActual.FieldName = "StockActual";
        colStockActual.Name = "colStockActual";
        colStockActual.Visible = true;
        colStockActual.VisibleIndex = 5;
        colStockActual.Width = 85;
        // 
        // colStockMinimo
        // 
        colStockMinimo.Caption = "Stock mín.";
        colStockMinimo.DisplayFormat.FormatType = FormatType.Numeric;
        colStockMinimo.FieldName = "StockMinimo";
        colStockMinimo.Name = "colStockMinimo";
        colStockMinimo.Visible = true;
        colStockMinimo.VisibleIndex = 6;
        colStockMinimo.Width = 85;
        // 
        // colConsumoDiario
        // 
        colConsumoDiario.Caption = "Consumo/día";
        colConsumoDiario.DisplayFormat.FormatString = "N3";
        colConsumoDiario.DisplayFormat.FormatType = FormatType.Numeric;
        colConsumoDiario.FieldName = "ConsumoDiario";
        colConsumoDiario.Name = "colConsumoDiario";
        colConsumoDiario.Visible = true;
        colConsumoDiario.VisibleIndex = 7;
        colConsumoDiario.Width = 85;
        // 
        // colDiasRestantes
        // 
        colDiasRestantes.Caption = "Días restantes";
        colDiasRestantes.DisplayFormat.FormatString = "N1";
        colDiasRestantes.DisplayFormat.FormatType = FormatType.Numeric;
        colDiasRestantes.FieldName = "DiasRestantes";
        colDiasRestantes.Name = "colDiasRestantes";
        colDiasRestantes.Visible = true;
        colDiasRestantes.VisibleIndex = 8;
        colDiasRestantes.Width = 90;
        // 
        // colLeadTime
        // 
        colLeadTime.Caption = "Lead time";
        colLeadTime.FieldName = "LeadTime";
        colLeadTime.Name = "colLeadTime";
        colLeadTime.Visible = true;
        colLeadTime.VisibleIndex = 9;
        colLeadTime.Width = 70;
        // 
        // colCantidadSugerida
        // 
        colCantidadSugerida.Caption = "Cant. sugerida";
        colCantidadSugerida.DisplayFormat.FormatType = FormatType.Numeric;
        colCantidadSugerida.FieldName = "CantidadSugerida";
        colCantidadSugerida.Name = "colCantidadSugerida";
        colCantidadSugerida.Visible = true;
        colCantidadSugerida.VisibleIndex = 10;
        colCantidadSugerida.Width = 90;
        // 
        // FrmAlertasStock
        // 
        ClientSize = new Size(1084, 661);
        Controls.Add(grid);
        Controls.Add(pnlIA);
        Controls.Add(flpResumen);
        Controls.Add(flpFiltros);
        MinimumSize = new Size(640, 420);
        Name = "FrmAlertasStock";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Alertas de Stock e IA";
        Load += FrmAlertasStock_Load;
        Shown += FrmAlertasStock_Shown;
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpCeldaTienda.ResumeLayout(false);
        tlpCeldaTienda.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cmbTienda.Properties).EndInit();
        tlpCeldaAlmacen.ResumeLayout(false);
        tlpCeldaAlmacen.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cmbAlmacen.Properties).EndInit();
        tlpCeldaCategoria.ResumeLayout(false);
        tlpCeldaCategoria.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cmbCategoria.Properties).EndInit();
        tlpCeldaFamilia.ResumeLayout(false);
        tlpCeldaFamilia.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cmbFamilia.Properties).EndInit();
        tlpCeldaSubfamilia.ResumeLayout(false);
        tlpCeldaSubfamilia.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cmbSubfamilia.Properties).EndInit();
        tlpCeldaTipo.ResumeLayout(false);
        tlpCeldaTipo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cmbTipo.Properties).EndInit();
        flpResumen.ResumeLayout(false);
        flpResumen.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlCriticos).EndInit();
        pnlCriticos.ResumeLayout(false);
        pnlCriticos.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlBajos).EndInit();
        pnlBajos.ResumeLayout(false);
        pnlBajos.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlTotal).EndInit();
        pnlTotal.ResumeLayout(false);
        pnlTotal.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pnlIA).EndInit();
        pnlIA.ResumeLayout(false);
        pnlIA.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtIAResumen.Properties).EndInit();
        tlpIACabecera.ResumeLayout(false);
        tlpIACabecera.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridView).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    private FlowLayoutPanel flpFiltros;
    private TableLayoutPanel tlpCeldaTienda;
    private LabelControl lblTienda;
    private LookUpEdit cmbTienda;
    private TableLayoutPanel tlpCeldaAlmacen;
    private LabelControl lblAlmacen;
    private LookUpEdit cmbAlmacen;
    private TableLayoutPanel tlpCeldaCategoria;
    private LabelControl lblCategoria;
    private LookUpEdit cmbCategoria;
    private TableLayoutPanel tlpCeldaFamilia;
    private LabelControl lblFamilia;
    private LookUpEdit cmbFamilia;
    private TableLayoutPanel tlpCeldaSubfamilia;
    private LabelControl lblSubfamilia;
    private LookUpEdit cmbSubfamilia;
    private TableLayoutPanel tlpCeldaTipo;
    private LabelControl lblTipo;
    private ComboBoxEdit cmbTipo;
    private SimpleButton btnActualizar;
    private SimpleButton btnGenerarOC;
    private SimpleButton btnNiveles;
    private FlowLayoutPanel flpResumen;
    private PanelControl pnlCriticos;
    private LabelControl lblCriticosNum;
    private LabelControl lblCriticos;
    private PanelControl pnlBajos;
    private LabelControl lblBajosNum;
    private LabelControl lblBajos;
    private PanelControl pnlTotal;
    private LabelControl lblTotalNum;
    private LabelControl lblTotal;
    private PanelControl pnlIA;
    private MemoEdit txtIAResumen;
    private TableLayoutPanel tlpIACabecera;
    private LabelControl lblIATitulo;
    private SimpleButton btnIAToggle;
    private GridControl grid;
    private GridView gridView;
    private GridColumn colAlerta;
    private GridColumn colDescripcion;
    private GridColumn colClave;
    private GridColumn colCategoria;
    private GridColumn colAlmacen;
    private GridColumn colStockActual;
    private GridColumn colStockMinimo;
    private GridColumn colConsumoDiario;
    private GridColumn colDiasRestantes;
    private GridColumn colLeadTime;
    private GridColumn colCantidadSugerida;
}
