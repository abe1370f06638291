namespace IxriZo.Ventas;

partial class FrmBusquedaArticulos
{
    private System.ComponentModel.IContainer components = null!;
    private System.Windows.Forms.TableLayoutPanel panelBusqueda = null!;
    private DevExpress.XtraEditors.TextEdit txtBuscar = null!;
    private DevExpress.XtraEditors.SimpleButton btnBuscar = null!;
    private DevExpress.XtraEditors.ComboBoxEdit cmbAmbitoBusq = null!;
    private DevExpress.XtraEditors.LookUpEdit lueGrupoBusq = null!;
    private System.Windows.Forms.TableLayoutPanel panelBotones = null!;
    private DevExpress.XtraEditors.LabelControl lblAyuda = null!;
    private DevExpress.XtraEditors.SimpleButton btnSeleccionar = null!;
    private DevExpress.XtraEditors.SimpleButton btnCancelar = null!;
    private System.Windows.Forms.TableLayoutPanel tablaCuerpo = null!;
    private DevExpress.XtraGrid.GridControl gridResultados = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView gridView = null!;
    private System.Windows.Forms.Panel pnlInfo = null!;
    private System.Windows.Forms.TableLayoutPanel tablaFicha = null!;
    private DevExpress.XtraEditors.LabelControl lblNombre = null!;
    private DevExpress.XtraEditors.LabelControl lblSku = null!;
    private DevExpress.XtraEditors.LabelControl lblLista = null!;
    private DevExpress.XtraEditors.LabelControl lblListaCap = null!;
    private System.Windows.Forms.FlowLayoutPanel filaExistencia = null!;
    private DevExpress.XtraEditors.LabelControl lblExistValor = null!;
    private DevExpress.XtraEditors.LabelControl lblExistAlmacen = null!;
    private DevExpress.XtraEditors.PictureEdit picPreview = null!;
    private DevExpress.XtraEditors.LabelControl lblNivelesCap = null!;
    private DevExpress.XtraGrid.GridControl gridNiveles = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView gridViewNiveles = null!;
    private DevExpress.XtraEditors.LabelControl lblExistDetCap = null!;
    private DevExpress.XtraGrid.GridControl gridExistDet = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView gridViewExistDet = null!;
    private System.Windows.Forms.Timer timerFiltro = null!;
    private System.Windows.Forms.Timer timerPanel = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        panelBusqueda = new System.Windows.Forms.TableLayoutPanel();
        txtBuscar = new DevExpress.XtraEditors.TextEdit();
        btnBuscar = new DevExpress.XtraEditors.SimpleButton();
        cmbAmbitoBusq = new DevExpress.XtraEditors.ComboBoxEdit();
        lueGrupoBusq = new DevExpress.XtraEditors.LookUpEdit();
        panelBotones = new System.Windows.Forms.TableLayoutPanel();
        lblAyuda = new DevExpress.XtraEditors.LabelControl();
        btnSeleccionar = new DevExpress.XtraEditors.SimpleButton();
        btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        tablaCuerpo = new System.Windows.Forms.TableLayoutPanel();
        gridResultados = new DevExpress.XtraGrid.GridControl();
        gridView = new DevExpress.XtraGrid.Views.Grid.GridView();
        pnlInfo = new System.Windows.Forms.Panel();
        tablaFicha = new System.Windows.Forms.TableLayoutPanel();
        lblNombre = new DevExpress.XtraEditors.LabelControl();
        lblSku = new DevExpress.XtraEditors.LabelControl();
        lblLista = new DevExpress.XtraEditors.LabelControl();
        lblListaCap = new DevExpress.XtraEditors.LabelControl();
        filaExistencia = new System.Windows.Forms.FlowLayoutPanel();
        lblExistValor = new DevExpress.XtraEditors.LabelControl();
        lblExistAlmacen = new DevExpress.XtraEditors.LabelControl();
        picPreview = new DevExpress.XtraEditors.PictureEdit();
        lblNivelesCap = new DevExpress.XtraEditors.LabelControl();
        gridNiveles = new DevExpress.XtraGrid.GridControl();
        gridViewNiveles = new DevExpress.XtraGrid.Views.Grid.GridView();
        lblExistDetCap = new DevExpress.XtraEditors.LabelControl();
        gridExistDet = new DevExpress.XtraGrid.GridControl();
        gridViewExistDet = new DevExpress.XtraGrid.Views.Grid.GridView();
        timerFiltro = new System.Windows.Forms.Timer(components);
        timerPanel = new System.Windows.Forms.Timer(components);
        panelBusqueda.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbAmbitoBusq.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueGrupoBusq.Properties).BeginInit();
        panelBotones.SuspendLayout();
        tablaCuerpo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridResultados).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridView).BeginInit();
        pnlInfo.SuspendLayout();
        tablaFicha.SuspendLayout();
        filaExistencia.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)picPreview.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridNiveles).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridViewNiveles).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridExistDet).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridViewExistDet).BeginInit();
        SuspendLayout();
        // 
        // panelBusqueda
        // 
        panelBusqueda.AutoSize = true;
        panelBusqueda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        panelBusqueda.ColumnCount = 4;
        panelBusqueda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        panelBusqueda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        panelBusqueda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        panelBusqueda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        panelBusqueda.Controls.Add(txtBuscar, 0, 0);
        panelBusqueda.Controls.Add(btnBuscar, 1, 0);
        panelBusqueda.Controls.Add(cmbAmbitoBusq, 2, 0);
        panelBusqueda.Controls.Add(lueGrupoBusq, 3, 0);
        panelBusqueda.Dock = System.Windows.Forms.DockStyle.Top;
        panelBusqueda.Name = "panelBusqueda";
        panelBusqueda.Padding = new System.Windows.Forms.Padding(12, 12, 12, 8);
        panelBusqueda.RowCount = 1;
        panelBusqueda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        panelBusqueda.Size = new System.Drawing.Size(1284, 58);
        panelBusqueda.TabIndex = 0;
        // 
        // txtBuscar
        // 
        txtBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        txtBuscar.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
        txtBuscar.Name = "txtBuscar";
        txtBuscar.Properties.Appearance.FontSizeDelta = 3;
        txtBuscar.Properties.Appearance.Options.UseFont = true;
        txtBuscar.Properties.NullValuePrompt = "Clave, nombre o código de barras";
        txtBuscar.Properties.NullValuePromptShowForEmptyValue = true;
        txtBuscar.Size = new System.Drawing.Size(860, 30);
        txtBuscar.TabIndex = 0;
        txtBuscar.EditValueChanged += TxtBuscar_EditValueChanged;
        txtBuscar.KeyDown += TxtBuscar_KeyDown;
        // 
        // btnBuscar
        // 
        btnBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        btnBuscar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        btnBuscar.Name = "btnBuscar";
        btnBuscar.Size = new System.Drawing.Size(90, 30);
        btnBuscar.TabIndex = 1;
        btnBuscar.Text = "Buscar";
        btnBuscar.Click += BtnBuscar_Click;
        // 
        // cmbAmbitoBusq
        // 
        cmbAmbitoBusq.Anchor = System.Windows.Forms.AnchorStyles.Left;
        cmbAmbitoBusq.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        cmbAmbitoBusq.Name = "cmbAmbitoBusq";
        cmbAmbitoBusq.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cmbAmbitoBusq.Properties.Items.AddRange(new object[] { "Todas", "Familia", "Subfamilia", "Categoría" });
        cmbAmbitoBusq.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cmbAmbitoBusq.Size = new System.Drawing.Size(110, 26);
        cmbAmbitoBusq.TabIndex = 2;
        cmbAmbitoBusq.SelectedIndexChanged += CmbAmbitoBusq_SelectedIndexChanged;
        // 
        // lueGrupoBusq
        // 
        lueGrupoBusq.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lueGrupoBusq.Enabled = false;
        lueGrupoBusq.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        lueGrupoBusq.Name = "lueGrupoBusq";
        lueGrupoBusq.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        lueGrupoBusq.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre") });
        lueGrupoBusq.Properties.DisplayMember = "Nombre";
        lueGrupoBusq.Properties.NullText = "(todas)";
        lueGrupoBusq.Properties.ShowHeader = false;
        lueGrupoBusq.Properties.ValueMember = "Id";
        lueGrupoBusq.Size = new System.Drawing.Size(170, 26);
        lueGrupoBusq.TabIndex = 3;
        // 
        // panelBotones
        // 
        panelBotones.AutoSize = true;
        panelBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        panelBotones.ColumnCount = 3;
        panelBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        panelBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        panelBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        panelBotones.Controls.Add(lblAyuda, 0, 0);
        panelBotones.Controls.Add(btnSeleccionar, 1, 0);
        panelBotones.Controls.Add(btnCancelar, 2, 0);
        panelBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        panelBotones.Name = "panelBotones";
        panelBotones.Padding = new System.Windows.Forms.Padding(12, 8, 12, 12);
        panelBotones.RowCount = 1;
        panelBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        panelBotones.Size = new System.Drawing.Size(1284, 64);
        panelBotones.TabIndex = 2;
        // 
        // lblAyuda
        // 
        lblAyuda.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        lblAyuda.Appearance.Options.UseTextOptions = true;
        lblAyuda.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
        lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        lblAyuda.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        lblAyuda.Name = "lblAyuda";
        lblAyuda.Size = new System.Drawing.Size(900, 34);
        // 
        // btnSeleccionar
        // 
        btnSeleccionar.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
        btnSeleccionar.Name = "btnSeleccionar";
        btnSeleccionar.Size = new System.Drawing.Size(160, 44);
        btnSeleccionar.TabIndex = 0;
        btnSeleccionar.Text = "Agregar";
        btnSeleccionar.Click += BtnSeleccionar_Click;
        // 
        // btnCancelar
        // 
        btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancelar.Margin = new System.Windows.Forms.Padding(0);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(140, 44);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";
        // 
        // tablaCuerpo
        // 
        tablaCuerpo.ColumnCount = 2;
        tablaCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 56F));
        tablaCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 44F));
        tablaCuerpo.Controls.Add(gridResultados, 0, 0);
        tablaCuerpo.Controls.Add(pnlInfo, 1, 0);
        tablaCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
        tablaCuerpo.Name = "tablaCuerpo";
        tablaCuerpo.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
        tablaCuerpo.RowCount = 1;
        tablaCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tablaCuerpo.Size = new System.Drawing.Size(1284, 599);
        tablaCuerpo.TabIndex = 1;
        // 
        // gridResultados
        // 
        gridResultados.Dock = System.Windows.Forms.DockStyle.Fill;
        gridResultados.MainView = gridView;
        gridResultados.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
        gridResultados.Name = "gridResultados";
        gridResultados.TabIndex = 0;
        gridResultados.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView });
        // 
        // gridView
        // 
        gridView.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
        gridView.GridControl = gridResultados;
        gridView.Name = "gridView";
        gridView.OptionsBehavior.Editable = false;
        gridView.OptionsView.ShowGroupPanel = false;
        gridView.OptionsView.ShowIndicator = false;
        gridView.CustomDrawEmptyForeground += GridView_CustomDrawEmptyForeground;
        gridView.FocusedRowChanged += GridView_FocusedRowChanged;
        gridView.DoubleClick += GridView_DoubleClick;
        gridView.KeyDown += GridView_KeyDown;
        gridView.KeyPress += GridView_KeyPress;
        // 
        // pnlInfo
        // 
        pnlInfo.AutoScroll = true;
        pnlInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        pnlInfo.Controls.Add(tablaFicha);
        pnlInfo.Dock = System.Windows.Forms.DockStyle.Fill;
        pnlInfo.Margin = new System.Windows.Forms.Padding(0);
        pnlInfo.Name = "pnlInfo";
        pnlInfo.TabIndex = 1;
        // 
        // tablaFicha
        // 
        tablaFicha.AutoSize = true;
        tablaFicha.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tablaFicha.ColumnCount = 1;
        tablaFicha.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tablaFicha.Controls.Add(lblNombre, 0, 0);
        tablaFicha.Controls.Add(lblSku, 0, 1);
        tablaFicha.Controls.Add(lblLista, 0, 2);
        tablaFicha.Controls.Add(lblListaCap, 0, 3);
        tablaFicha.Controls.Add(filaExistencia, 0, 4);
        tablaFicha.Controls.Add(picPreview, 0, 5);
        tablaFicha.Controls.Add(lblNivelesCap, 0, 6);
        tablaFicha.Controls.Add(gridNiveles, 0, 7);
        tablaFicha.Controls.Add(lblExistDetCap, 0, 8);
        tablaFicha.Controls.Add(gridExistDet, 0, 9);
        tablaFicha.Dock = System.Windows.Forms.DockStyle.Top;
        tablaFicha.Name = "tablaFicha";
        tablaFicha.Padding = new System.Windows.Forms.Padding(14, 12, 14, 12);
        tablaFicha.RowCount = 10;
        for (int i = 0; i < 10; i++)
            tablaFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tablaFicha.Size = new System.Drawing.Size(540, 700);
        tablaFicha.TabIndex = 0;
        // 
        // lblNombre
        // 
        lblNombre.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        lblNombre.Appearance.FontSizeDelta = 3;
        lblNombre.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblNombre.Appearance.Options.UseFont = true;
        lblNombre.Appearance.Options.UseTextOptions = true;
        lblNombre.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblNombre.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblNombre.Margin = new System.Windows.Forms.Padding(0, 0, 0, 2);
        lblNombre.Name = "lblNombre";
        lblNombre.Size = new System.Drawing.Size(512, 21);
        // 
        // lblSku
        // 
        lblSku.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        lblSku.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblSku.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
        lblSku.Name = "lblSku";
        lblSku.Size = new System.Drawing.Size(512, 15);
        // 
        // lblLista
        // 
        lblLista.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        lblLista.Appearance.FontSizeDelta = 11;
        lblLista.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblLista.Appearance.Options.UseFont = true;
        lblLista.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblLista.Margin = new System.Windows.Forms.Padding(0);
        lblLista.Name = "lblLista";
        lblLista.Size = new System.Drawing.Size(512, 35);
        // 
        // lblListaCap
        // 
        lblListaCap.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        lblListaCap.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblListaCap.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
        lblListaCap.Name = "lblListaCap";
        lblListaCap.Size = new System.Drawing.Size(512, 15);
        // 
        // filaExistencia
        // 
        filaExistencia.AutoSize = true;
        filaExistencia.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        filaExistencia.Controls.Add(lblExistValor);
        filaExistencia.Controls.Add(lblExistAlmacen);
        filaExistencia.Margin = new System.Windows.Forms.Padding(0, 0, 0, 12);
        filaExistencia.Name = "filaExistencia";
        filaExistencia.WrapContents = false;
        // 
        // lblExistValor
        // 
        lblExistValor.Appearance.FontSizeDelta = 3;
        lblExistValor.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblExistValor.Appearance.Options.UseFont = true;
        lblExistValor.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
        lblExistValor.Name = "lblExistValor";
        lblExistValor.Text = "—";
        // 
        // lblExistAlmacen
        // 
        lblExistAlmacen.Margin = new System.Windows.Forms.Padding(0, 5, 0, 0);
        lblExistAlmacen.Name = "lblExistAlmacen";
        // 
        // picPreview
        // 
        picPreview.Anchor = System.Windows.Forms.AnchorStyles.Left;
        picPreview.Margin = new System.Windows.Forms.Padding(0, 16, 0, 0);
        picPreview.Name = "picPreview";
        picPreview.Properties.NullText = " ";
        picPreview.Properties.ShowMenu = false;
        picPreview.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
        picPreview.Size = new System.Drawing.Size(260, 180);
        picPreview.TabIndex = 1;
        picPreview.Visible = false;
        // 
        // lblNivelesCap
        // 
        lblNivelesCap.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        lblNivelesCap.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblNivelesCap.Appearance.Options.UseFont = true;
        lblNivelesCap.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblNivelesCap.Margin = new System.Windows.Forms.Padding(0, 18, 0, 4);
        lblNivelesCap.Name = "lblNivelesCap";
        lblNivelesCap.Size = new System.Drawing.Size(512, 15);
        lblNivelesCap.Text = "Niveles de precio";
        // 
        // gridNiveles
        // 
        gridNiveles.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        gridNiveles.MainView = gridViewNiveles;
        gridNiveles.Margin = new System.Windows.Forms.Padding(0);
        gridNiveles.Name = "gridNiveles";
        gridNiveles.Size = new System.Drawing.Size(512, 120);
        gridNiveles.TabIndex = 2;
        gridNiveles.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewNiveles });
        // 
        // gridViewNiveles
        // 
        gridViewNiveles.GridControl = gridNiveles;
        gridViewNiveles.Name = "gridViewNiveles";
        gridViewNiveles.OptionsBehavior.Editable = false;
        gridViewNiveles.OptionsView.ShowGroupPanel = false;
        gridViewNiveles.OptionsView.ShowIndicator = false;
        // 
        // lblExistDetCap
        // 
        lblExistDetCap.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        lblExistDetCap.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblExistDetCap.Appearance.Options.UseFont = true;
        lblExistDetCap.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblExistDetCap.Margin = new System.Windows.Forms.Padding(0, 14, 0, 4);
        lblExistDetCap.Name = "lblExistDetCap";
        lblExistDetCap.Size = new System.Drawing.Size(512, 15);
        lblExistDetCap.Text = "Existencia por almacén";
        // 
        // gridExistDet
        // 
        gridExistDet.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        gridExistDet.MainView = gridViewExistDet;
        gridExistDet.Margin = new System.Windows.Forms.Padding(0);
        gridExistDet.Name = "gridExistDet";
        gridExistDet.Size = new System.Drawing.Size(512, 160);
        gridExistDet.TabIndex = 3;
        gridExistDet.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewExistDet });
        // 
        // gridViewExistDet
        // 
        gridViewExistDet.GridControl = gridExistDet;
        gridViewExistDet.Name = "gridViewExistDet";
        gridViewExistDet.OptionsBehavior.Editable = false;
        gridViewExistDet.OptionsView.ShowFooter = true;
        gridViewExistDet.OptionsView.ShowGroupPanel = false;
        gridViewExistDet.OptionsView.ShowIndicator = false;
        // 
        // timerFiltro
        // 
        timerFiltro.Interval = 250;
        timerFiltro.Tick += TimerFiltro_Tick;
        // 
        // timerPanel
        // 
        timerPanel.Interval = 120;
        timerPanel.Tick += TimerPanel_Tick;
        // 
        // FrmBusquedaArticulos
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1284, 721);
        Controls.Add(tablaCuerpo);
        Controls.Add(panelBotones);
        Controls.Add(panelBusqueda);
        MaximizeBox = true;
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(640, 480);
        Name = "FrmBusquedaArticulos";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Buscar artículo";
        FormClosing += FrmBusquedaArticulos_FormClosing;
        Load += FrmBusquedaArticulos_Load;
        Shown += FrmBusquedaArticulos_Shown;
        panelBusqueda.ResumeLayout(false);
        panelBusqueda.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbAmbitoBusq.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueGrupoBusq.Properties).EndInit();
        panelBotones.ResumeLayout(false);
        panelBotones.PerformLayout();
        tablaCuerpo.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)gridResultados).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridView).EndInit();
        pnlInfo.ResumeLayout(false);
        pnlInfo.PerformLayout();
        tablaFicha.ResumeLayout(false);
        tablaFicha.PerformLayout();
        filaExistencia.ResumeLayout(false);
        filaExistencia.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)picPreview.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridNiveles).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridViewNiveles).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridExistDet).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridViewExistDet).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
