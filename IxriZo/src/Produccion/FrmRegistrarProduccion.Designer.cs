namespace IxriZo.Produccion;

partial class FrmRegistrarProduccion
{
    private System.ComponentModel.IContainer? components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tlpPrincipal = new System.Windows.Forms.TableLayoutPanel();
        lblAyuda = new DevExpress.XtraEditors.LabelControl();
        tlpAlmacenes = new System.Windows.Forms.TableLayoutPanel();
        lblAlmInsumos = new DevExpress.XtraEditors.LabelControl();
        lueAlmInsumos = new DevExpress.XtraEditors.LookUpEdit();
        lblAlmPT = new DevExpress.XtraEditors.LabelControl();
        lueAlmPT = new DevExpress.XtraEditors.LookUpEdit();
        tlpCaptura = new System.Windows.Forms.TableLayoutPanel();
        lblProducto = new DevExpress.XtraEditors.LabelControl();
        txtProducto = new DevExpress.XtraEditors.TextEdit();
        btnAgregar = new DevExpress.XtraEditors.SimpleButton();
        gridProductos = new DevExpress.XtraGrid.GridControl();
        gvProductos = new DevExpress.XtraGrid.Views.Grid.GridView();
        colProducto = new DevExpress.XtraGrid.Columns.GridColumn();
        colCantidad = new DevExpress.XtraGrid.Columns.GridColumn();
        repoCantidad = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
        colCaducidad = new DevExpress.XtraGrid.Columns.GridColumn();
        repoCaducidad = new DevExpress.XtraEditors.Repository.RepositoryItemDateEdit();
        colQuitar = new DevExpress.XtraGrid.Columns.GridColumn();
        repoQuitar = new DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit();
        tlpAvisos = new System.Windows.Forms.TableLayoutPanel();
        lblAvisos = new DevExpress.XtraEditors.LabelControl();
        btnAviso = new DevExpress.XtraEditors.SimpleButton();
        tlpUsoTitulo = new System.Windows.Forms.TableLayoutPanel();
        lblUso = new DevExpress.XtraEditors.LabelControl();
        chkSeparar = new DevExpress.XtraEditors.CheckEdit();
        lblCalculando = new DevExpress.XtraEditors.LabelControl();
        gridUso = new DevExpress.XtraGrid.GridControl();
        gvUso = new DevExpress.XtraGrid.Views.Grid.GridView();
        colUsoProducto = new DevExpress.XtraGrid.Columns.GridColumn();
        colUsoInsumo = new DevExpress.XtraGrid.Columns.GridColumn();
        colUsoSeUsa = new DevExpress.XtraGrid.Columns.GridColumn();
        colUsoHay = new DevExpress.XtraGrid.Columns.GridColumn();
        colUsoQueda = new DevExpress.XtraGrid.Columns.GridColumn();
        flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        tlpPrincipal.SuspendLayout();
        tlpAlmacenes.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)lueAlmInsumos.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueAlmPT.Properties).BeginInit();
        tlpCaptura.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtProducto.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridProductos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gvProductos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)repoCantidad).BeginInit();
        ((System.ComponentModel.ISupportInitialize)repoCaducidad).BeginInit();
        ((System.ComponentModel.ISupportInitialize)repoCaducidad.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)repoQuitar).BeginInit();
        tlpAvisos.SuspendLayout();
        tlpUsoTitulo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)chkSeparar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridUso).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gvUso).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        // 
        // tlpPrincipal
        // 
        tlpPrincipal.ColumnCount = 1;
        tlpPrincipal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpPrincipal.Controls.Add(lblAyuda, 0, 0);
        tlpPrincipal.Controls.Add(tlpAlmacenes, 0, 1);
        tlpPrincipal.Controls.Add(tlpCaptura, 0, 2);
        tlpPrincipal.Controls.Add(gridProductos, 0, 3);
        tlpPrincipal.Controls.Add(tlpAvisos, 0, 4);
        tlpPrincipal.Controls.Add(tlpUsoTitulo, 0, 5);
        tlpPrincipal.Controls.Add(gridUso, 0, 6);
        tlpPrincipal.Controls.Add(flpBotones, 0, 7);
        tlpPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpPrincipal.Name = "tlpPrincipal";
        tlpPrincipal.RowCount = 8;
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 40F));
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 60F));
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPrincipal.TabIndex = 0;
        // 
        // lblAyuda
        // 
        lblAyuda.Appearance.Options.UseTextOptions = true;
        lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblAyuda.Dock = System.Windows.Forms.DockStyle.Fill;
        lblAyuda.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
        lblAyuda.Name = "lblAyuda";
        lblAyuda.Size = new System.Drawing.Size(870, 15);
        lblAyuda.TabIndex = 0;
        lblAyuda.Text = "Lo que se elaboró: salen los insumos y entra el producto terminado";
        // 
        // tlpAlmacenes
        // 
        tlpAlmacenes.AutoSize = true;
        tlpAlmacenes.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpAlmacenes.ColumnCount = 2;
        tlpAlmacenes.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpAlmacenes.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpAlmacenes.Controls.Add(lblAlmInsumos, 0, 0);
        tlpAlmacenes.Controls.Add(lueAlmInsumos, 1, 0);
        tlpAlmacenes.Controls.Add(lblAlmPT, 0, 1);
        tlpAlmacenes.Controls.Add(lueAlmPT, 1, 1);
        tlpAlmacenes.Dock = System.Windows.Forms.DockStyle.Left;
        tlpAlmacenes.Name = "tlpAlmacenes";
        tlpAlmacenes.RowCount = 2;
        tlpAlmacenes.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpAlmacenes.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpAlmacenes.TabIndex = 1;
        // 
        // lblAlmInsumos
        // 
        lblAlmInsumos.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblAlmInsumos.Margin = new System.Windows.Forms.Padding(3, 3, 6, 3);
        lblAlmInsumos.Name = "lblAlmInsumos";
        lblAlmInsumos.TabIndex = 0;
        lblAlmInsumos.Text = "Los insumos salen de:";
        // 
        // lueAlmInsumos
        // 
        lueAlmInsumos.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lueAlmInsumos.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        lueAlmInsumos.Name = "lueAlmInsumos";
        lueAlmInsumos.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        lueAlmInsumos.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("CLAVE", "Clave", 80),
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("DESCRIPCION", "Almacén", 250)});
        lueAlmInsumos.Properties.DisplayMember = "DESCRIPCION";
        lueAlmInsumos.Properties.NullText = "(elija el almacén)";
        lueAlmInsumos.Properties.PopupWidth = 380;
        lueAlmInsumos.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.OnlyInPopup;
        lueAlmInsumos.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        lueAlmInsumos.Properties.ValueMember = "id";
        lueAlmInsumos.Size = new System.Drawing.Size(280, 22);
        lueAlmInsumos.TabIndex = 1;
        lueAlmInsumos.EditValueChanged += LueAlmacen_EditValueChanged;
        // 
        // lblAlmPT
        // 
        lblAlmPT.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblAlmPT.Margin = new System.Windows.Forms.Padding(3, 3, 6, 3);
        lblAlmPT.Name = "lblAlmPT";
        lblAlmPT.TabIndex = 2;
        lblAlmPT.Text = "Lo producido entra a:";
        // 
        // lueAlmPT
        // 
        lueAlmPT.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lueAlmPT.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        lueAlmPT.Name = "lueAlmPT";
        lueAlmPT.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        lueAlmPT.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("CLAVE", "Clave", 80),
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("DESCRIPCION", "Almacén", 250)});
        lueAlmPT.Properties.DisplayMember = "DESCRIPCION";
        lueAlmPT.Properties.NullText = "(elija el almacén)";
        lueAlmPT.Properties.PopupWidth = 380;
        lueAlmPT.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.OnlyInPopup;
        lueAlmPT.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        lueAlmPT.Properties.ValueMember = "id";
        lueAlmPT.Size = new System.Drawing.Size(280, 22);
        lueAlmPT.TabIndex = 3;
        lueAlmPT.EditValueChanged += LueAlmacen_EditValueChanged;
        // 
        // tlpCaptura
        // 
        tlpCaptura.AutoSize = true;
        tlpCaptura.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCaptura.ColumnCount = 3;
        tlpCaptura.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCaptura.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpCaptura.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCaptura.Controls.Add(lblProducto, 0, 0);
        tlpCaptura.Controls.Add(txtProducto, 1, 0);
        tlpCaptura.Controls.Add(btnAgregar, 2, 0);
        tlpCaptura.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpCaptura.Margin = new System.Windows.Forms.Padding(0, 6, 0, 3);
        tlpCaptura.Name = "tlpCaptura";
        tlpCaptura.RowCount = 1;
        tlpCaptura.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCaptura.TabIndex = 2;
        // 
        // lblProducto
        // 
        lblProducto.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblProducto.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblProducto.Appearance.Options.UseFont = true;
        lblProducto.Margin = new System.Windows.Forms.Padding(3, 3, 6, 3);
        lblProducto.Name = "lblProducto";
        lblProducto.TabIndex = 0;
        lblProducto.Text = "¿Qué se produjo?";
        // 
        // txtProducto
        // 
        txtProducto.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        txtProducto.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        txtProducto.Name = "txtProducto";
        txtProducto.Properties.NullValuePrompt = "Escriba o escanee el producto y presione Enter…";
        txtProducto.Size = new System.Drawing.Size(300, 22);
        txtProducto.TabIndex = 1;
        txtProducto.KeyDown += TxtProducto_KeyDown;
        // 
        // btnAgregar
        // 
        btnAgregar.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
        btnAgregar.Name = "btnAgregar";
        btnAgregar.Size = new System.Drawing.Size(130, 48);
        btnAgregar.TabIndex = 2;
        btnAgregar.Text = "+ Agregar";
        btnAgregar.Click += BtnAgregar_Click;
        // 
        // gridProductos
        // 
        gridProductos.Dock = System.Windows.Forms.DockStyle.Fill;
        gridProductos.MainView = gvProductos;
        gridProductos.Name = "gridProductos";
        gridProductos.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            repoCantidad,
            repoCaducidad,
            repoQuitar});
        gridProductos.Size = new System.Drawing.Size(870, 150);
        gridProductos.TabIndex = 3;
        gridProductos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            gvProductos});
        // 
        // gvProductos
        // 
        gvProductos.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            colProducto,
            colCantidad,
            colCaducidad,
            colQuitar});
        gvProductos.GridControl = gridProductos;
        gvProductos.Name = "gvProductos";
        gvProductos.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.MouseDown;
        gvProductos.OptionsCustomization.AllowGroup = false;
        gvProductos.OptionsCustomization.AllowSort = false;
        gvProductos.OptionsMenu.EnableColumnMenu = false;
        gvProductos.OptionsView.ShowGroupPanel = false;
        gvProductos.OptionsView.ShowIndicator = false;
        gvProductos.CustomColumnDisplayText += GvProductos_CustomColumnDisplayText;
        gvProductos.RowCellStyle += GvProductos_RowCellStyle;
        gvProductos.ShowingEditor += GvProductos_ShowingEditor;
        gvProductos.CellValueChanged += GvProductos_CellValueChanged;
        gvProductos.InvalidValueException += GvProductos_InvalidValueException;
        gvProductos.ValidatingEditor += GvProductos_ValidatingEditor;
        gvProductos.KeyDown += GvProductos_KeyDown;
        // 
        // colProducto
        // 
        colProducto.Caption = "Producto terminado";
        colProducto.FieldName = "Producto";
        colProducto.Name = "colProducto";
        colProducto.OptionsColumn.AllowEdit = false;
        colProducto.OptionsColumn.AllowFocus = false;
        colProducto.Visible = true;
        colProducto.VisibleIndex = 0;
        colProducto.Width = 420;
        // 
        // colCantidad
        // 
        colCantidad.Caption = "Cantidad";
        colCantidad.ColumnEdit = repoCantidad;
        colCantidad.FieldName = "Cantidad";
        colCantidad.Name = "colCantidad";
        colCantidad.Visible = true;
        colCantidad.VisibleIndex = 1;
        colCantidad.Width = 120;
        // 
        // repoCantidad
        // 
        repoCantidad.AutoHeight = false;
        repoCantidad.Name = "repoCantidad";
        // 
        // colCaducidad
        // 
        colCaducidad.Caption = "Caducidad";
        colCaducidad.ColumnEdit = repoCaducidad;
        colCaducidad.FieldName = "Caducidad";
        colCaducidad.Name = "colCaducidad";
        colCaducidad.Visible = true;
        colCaducidad.VisibleIndex = 2;
        colCaducidad.Width = 140;
        // 
        // repoCaducidad
        // 
        repoCaducidad.AutoHeight = false;
        repoCaducidad.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Delete)});
        repoCaducidad.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        repoCaducidad.DisplayFormat.FormatString = "dd/MM/yyyy";
        repoCaducidad.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        repoCaducidad.EditFormat.FormatString = "dd/MM/yyyy";
        repoCaducidad.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        repoCaducidad.Name = "repoCaducidad";
        // 
        // colQuitar
        // 
        colQuitar.Caption = "Quitar";
        colQuitar.ColumnEdit = repoQuitar;
        colQuitar.FieldName = "Quitar";
        colQuitar.Name = "colQuitar";
        colQuitar.OptionsColumn.AllowSize = false;
        colQuitar.OptionsColumn.FixedWidth = true;
        colQuitar.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowAlways;
        colQuitar.Visible = true;
        colQuitar.VisibleIndex = 3;
        colQuitar.Width = 70;
        // 
        // repoQuitar
        // 
        repoQuitar.AutoHeight = false;
        repoQuitar.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Delete)});
        repoQuitar.Name = "repoQuitar";
        repoQuitar.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        repoQuitar.ButtonClick += RepoQuitar_ButtonClick;
        // 
        // tlpAvisos
        // 
        tlpAvisos.AutoSize = true;
        tlpAvisos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpAvisos.ColumnCount = 2;
        tlpAvisos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpAvisos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpAvisos.Controls.Add(lblAvisos, 0, 0);
        tlpAvisos.Controls.Add(btnAviso, 1, 0);
        tlpAvisos.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpAvisos.MinimumSize = new System.Drawing.Size(0, 56);
        tlpAvisos.Name = "tlpAvisos";
        tlpAvisos.RowCount = 1;
        tlpAvisos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpAvisos.TabIndex = 4;
        // 
        // lblAvisos
        // 
        lblAvisos.Appearance.Options.UseTextOptions = true;
        lblAvisos.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblAvisos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblAvisos.Dock = System.Windows.Forms.DockStyle.Fill;
        lblAvisos.Margin = new System.Windows.Forms.Padding(3);
        lblAvisos.Name = "lblAvisos";
        lblAvisos.Padding = new System.Windows.Forms.Padding(6);
        lblAvisos.Size = new System.Drawing.Size(700, 27);
        lblAvisos.TabIndex = 0;
        // 
        // btnAviso
        // 
        btnAviso.Anchor = System.Windows.Forms.AnchorStyles.Right;
        btnAviso.Margin = new System.Windows.Forms.Padding(3);
        btnAviso.Name = "btnAviso";
        btnAviso.Size = new System.Drawing.Size(230, 48);
        btnAviso.TabIndex = 1;
        btnAviso.Visible = false;
        btnAviso.Click += BtnAviso_Click;
        // 
        // tlpUsoTitulo
        // 
        tlpUsoTitulo.AutoSize = true;
        tlpUsoTitulo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpUsoTitulo.ColumnCount = 3;
        tlpUsoTitulo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpUsoTitulo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpUsoTitulo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpUsoTitulo.Controls.Add(lblUso, 0, 0);
        tlpUsoTitulo.Controls.Add(chkSeparar, 1, 0);
        tlpUsoTitulo.Controls.Add(lblCalculando, 2, 0);
        tlpUsoTitulo.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpUsoTitulo.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
        tlpUsoTitulo.Name = "tlpUsoTitulo";
        tlpUsoTitulo.RowCount = 1;
        tlpUsoTitulo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpUsoTitulo.TabIndex = 5;
        // 
        // lblUso
        // 
        lblUso.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblUso.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblUso.Appearance.Options.UseFont = true;
        lblUso.Margin = new System.Windows.Forms.Padding(3, 3, 18, 3);
        lblUso.Name = "lblUso";
        lblUso.TabIndex = 0;
        lblUso.Text = "Lo que se va a usar";
        // 
        // chkSeparar
        // 
        chkSeparar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        chkSeparar.Margin = new System.Windows.Forms.Padding(0, 3, 3, 3);
        chkSeparar.Name = "chkSeparar";
        chkSeparar.Properties.Caption = "Separar insumos por producto terminado";
        chkSeparar.Size = new System.Drawing.Size(280, 24);
        chkSeparar.TabIndex = 1;
        chkSeparar.CheckedChanged += ChkSeparar_CheckedChanged;
        // 
        // lblCalculando
        // 
        lblCalculando.Appearance.Options.UseTextOptions = true;
        lblCalculando.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
        lblCalculando.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        lblCalculando.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        lblCalculando.Dock = System.Windows.Forms.DockStyle.Fill;
        lblCalculando.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
        lblCalculando.Name = "lblCalculando";
        lblCalculando.Size = new System.Drawing.Size(200, 24);
        lblCalculando.TabIndex = 2;
        // 
        // gridUso
        // 
        gridUso.Dock = System.Windows.Forms.DockStyle.Fill;
        gridUso.MainView = gvUso;
        gridUso.Name = "gridUso";
        gridUso.Size = new System.Drawing.Size(870, 200);
        gridUso.TabIndex = 6;
        gridUso.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            gvUso});
        // 
        // gvUso
        // 
        gvUso.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            colUsoProducto,
            colUsoInsumo,
            colUsoSeUsa,
            colUsoHay,
            colUsoQueda});
        gvUso.GridControl = gridUso;
        gvUso.GroupFormat = "{1}";
        gvUso.Name = "gvUso";
        gvUso.OptionsBehavior.Editable = false;
        gvUso.OptionsCustomization.AllowGroup = false;
        gvUso.OptionsCustomization.AllowSort = false;
        gvUso.OptionsMenu.EnableColumnMenu = false;
        gvUso.OptionsSelection.EnableAppearanceFocusedCell = false;
        gvUso.OptionsSelection.EnableAppearanceFocusedRow = false;
        gvUso.OptionsView.ShowGroupPanel = false;
        gvUso.OptionsView.ShowIndicator = false;
        gvUso.CustomColumnDisplayText += GvUso_CustomColumnDisplayText;
        gvUso.RowCellStyle += GvUso_RowCellStyle;
        // 
        // colUsoProducto
        // 
        colUsoProducto.Caption = "Producto terminado";
        colUsoProducto.FieldName = "Orden";
        colUsoProducto.Name = "colUsoProducto";
        // 
        // colUsoInsumo
        // 
        colUsoInsumo.Caption = "Insumo";
        colUsoInsumo.FieldName = "Insumo";
        colUsoInsumo.Name = "colUsoInsumo";
        colUsoInsumo.Visible = true;
        colUsoInsumo.VisibleIndex = 0;
        colUsoInsumo.Width = 360;
        // 
        // colUsoSeUsa
        // 
        colUsoSeUsa.Caption = "Se usa";
        colUsoSeUsa.FieldName = "SeUsa";
        colUsoSeUsa.Name = "colUsoSeUsa";
        colUsoSeUsa.Visible = true;
        colUsoSeUsa.VisibleIndex = 1;
        colUsoSeUsa.Width = 120;
        // 
        // colUsoHay
        // 
        colUsoHay.Caption = "Hay";
        colUsoHay.FieldName = "Hay";
        colUsoHay.Name = "colUsoHay";
        colUsoHay.Visible = true;
        colUsoHay.VisibleIndex = 2;
        colUsoHay.Width = 120;
        // 
        // colUsoQueda
        // 
        colUsoQueda.Caption = "Queda";
        colUsoQueda.FieldName = "Queda";
        colUsoQueda.Name = "colUsoQueda";
        colUsoQueda.Visible = true;
        colUsoQueda.VisibleIndex = 3;
        colUsoQueda.Width = 130;
        // 
        // flpBotones
        // 
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnGuardar);
        flpBotones.Controls.Add(btnCancelar);
        flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
        flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flpBotones.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
        flpBotones.Name = "flpBotones";
        flpBotones.TabIndex = 7;
        // 
        // btnGuardar
        // 
        btnGuardar.Enabled = false;
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(200, 48);
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar producción";
        btnGuardar.Click += BtnGuardar_Click;
        // 
        // btnCancelar
        // 
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(130, 48);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";
        btnCancelar.Click += BtnCancelar_Click;
        // 
        // FrmRegistrarProduccion
        // 
        ClientSize = new System.Drawing.Size(900, 620);
        Controls.Add(tlpPrincipal);
        KeyPreview = true;
        Name = "FrmRegistrarProduccion";
        Padding = new System.Windows.Forms.Padding(12, 10, 12, 10);
        Text = Titulo;
        FormClosing += FrmRegistrarProduccion_FormClosing;
        FormClosed += FrmRegistrarProduccion_FormClosed;
        Load += FrmRegistrarProduccion_Load;
        Activated += FrmRegistrarProduccion_Activated;
        KeyDown += FrmRegistrarProduccion_KeyDown;
        tlpPrincipal.ResumeLayout(false);
        tlpPrincipal.PerformLayout();
        tlpAlmacenes.ResumeLayout(false);
        tlpAlmacenes.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)lueAlmInsumos.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueAlmPT.Properties).EndInit();
        tlpCaptura.ResumeLayout(false);
        tlpCaptura.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtProducto.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridProductos).EndInit();
        ((System.ComponentModel.ISupportInitialize)gvProductos).EndInit();
        ((System.ComponentModel.ISupportInitialize)repoCantidad).EndInit();
        ((System.ComponentModel.ISupportInitialize)repoCaducidad.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)repoCaducidad).EndInit();
        ((System.ComponentModel.ISupportInitialize)repoQuitar).EndInit();
        tlpAvisos.ResumeLayout(false);
        tlpAvisos.PerformLayout();
        tlpUsoTitulo.ResumeLayout(false);
        tlpUsoTitulo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)chkSeparar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridUso).EndInit();
        ((System.ComponentModel.ISupportInitialize)gvUso).EndInit();
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
    }

    private System.Windows.Forms.TableLayoutPanel tlpPrincipal;
    private DevExpress.XtraEditors.LabelControl lblAyuda;
    private System.Windows.Forms.TableLayoutPanel tlpAlmacenes;
    private DevExpress.XtraEditors.LabelControl lblAlmInsumos;
    private DevExpress.XtraEditors.LookUpEdit lueAlmInsumos;
    private DevExpress.XtraEditors.LabelControl lblAlmPT;
    private DevExpress.XtraEditors.LookUpEdit lueAlmPT;
    private System.Windows.Forms.TableLayoutPanel tlpCaptura;
    private DevExpress.XtraEditors.LabelControl lblProducto;
    private DevExpress.XtraEditors.TextEdit txtProducto;
    private DevExpress.XtraEditors.SimpleButton btnAgregar;
    private DevExpress.XtraGrid.GridControl gridProductos;
    private DevExpress.XtraGrid.Views.Grid.GridView gvProductos;
    private DevExpress.XtraGrid.Columns.GridColumn colProducto;
    private DevExpress.XtraGrid.Columns.GridColumn colCantidad;
    private DevExpress.XtraEditors.Repository.RepositoryItemTextEdit repoCantidad;
    private DevExpress.XtraGrid.Columns.GridColumn colCaducidad;
    private DevExpress.XtraEditors.Repository.RepositoryItemDateEdit repoCaducidad;
    private DevExpress.XtraGrid.Columns.GridColumn colQuitar;
    private DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit repoQuitar;
    private System.Windows.Forms.TableLayoutPanel tlpAvisos;
    private DevExpress.XtraEditors.LabelControl lblAvisos;
    private DevExpress.XtraEditors.SimpleButton btnAviso;
    private System.Windows.Forms.TableLayoutPanel tlpUsoTitulo;
    private DevExpress.XtraEditors.LabelControl lblUso;
    private DevExpress.XtraEditors.CheckEdit chkSeparar;
    private DevExpress.XtraEditors.LabelControl lblCalculando;
    private DevExpress.XtraGrid.GridControl gridUso;
    private DevExpress.XtraGrid.Views.Grid.GridView gvUso;
    private DevExpress.XtraGrid.Columns.GridColumn colUsoProducto;
    private DevExpress.XtraGrid.Columns.GridColumn colUsoInsumo;
    private DevExpress.XtraGrid.Columns.GridColumn colUsoSeUsa;
    private DevExpress.XtraGrid.Columns.GridColumn colUsoHay;
    private DevExpress.XtraGrid.Columns.GridColumn colUsoQueda;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private DevExpress.XtraEditors.SimpleButton btnGuardar;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;
}
