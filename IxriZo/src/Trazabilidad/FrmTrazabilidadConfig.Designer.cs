using DevExpress.XtraEditors;
using DevExpress.XtraGrid;

namespace IxriZo.Trazabilidad;

public sealed partial class FrmTrazabilidadConfig
{
    private System.ComponentModel.IContainer components = null;

    // Panel derecho
    private PanelControl _pnlConfig;
    private System.Windows.Forms.FlowLayoutPanel flpAcciones;
    private SimpleButton _btnGuardar;
    private SimpleButton _btnNuevo;
    private SimpleButton _btnConfigGlobal;
    private CheckEdit _chkActivo;
    private System.Windows.Forms.FlowLayoutPanel _pnlSerie;
    private CheckEdit _chkReqEnt;
    private CheckEdit _chkReqSal;
    private CheckEdit _chkGarantia;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaMeses;
    private LabelControl lblMeses;
    private SpinEdit _spnMeses;
    private System.Windows.Forms.FlowLayoutPanel _pnlLote;
    private CheckEdit _chkSaldo;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaProximo;
    private LabelControl lblProximo;
    private SpinEdit _spnProximo;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaCritico;
    private LabelControl lblCritico;
    private SpinEdit _spnCritico;
    private RadioGroup _rdgTipo;
    private LabelControl lblTipo;
    private LabelControl _lblArticulo;

    // Panel izquierdo
    private PanelControl pnlIzq;
    private GridControl _gridArt;
    private DevExpress.XtraGrid.Views.Grid.GridView _gridArtView;
    private DevExpress.XtraGrid.Columns.GridColumn colArtClave;
    private DevExpress.XtraGrid.Columns.GridColumn colArtNombre;
    private DevExpress.XtraGrid.Columns.GridColumn colArtTipo;
    private DevExpress.XtraGrid.Columns.GridColumn colArtActivo;
    private LabelControl lblEstadoArticulos;
    private PanelControl pnlSearch;
    private SearchControl _search;
    private LabelControl lblBuscar;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        _pnlConfig = new PanelControl();
        flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
        _btnGuardar = new SimpleButton();
        _btnNuevo = new SimpleButton();
        _btnConfigGlobal = new SimpleButton();
        _chkActivo = new CheckEdit();
        _pnlSerie = new System.Windows.Forms.FlowLayoutPanel();
        _chkReqEnt = new CheckEdit();
        _chkReqSal = new CheckEdit();
        _chkGarantia = new CheckEdit();
        tlpCeldaMeses = new System.Windows.Forms.TableLayoutPanel();
        lblMeses = new LabelControl();
        _spnMeses = new SpinEdit();
        _pnlLote = new System.Windows.Forms.FlowLayoutPanel();
        _chkSaldo = new CheckEdit();
        tlpCeldaProximo = new System.Windows.Forms.TableLayoutPanel();
        lblProximo = new LabelControl();
        _spnProximo = new SpinEdit();
        tlpCeldaCritico = new System.Windows.Forms.TableLayoutPanel();
        lblCritico = new LabelControl();
        _spnCritico = new SpinEdit();
        _rdgTipo = new RadioGroup();
        lblTipo = new LabelControl();
        _lblArticulo = new LabelControl();
        pnlIzq = new PanelControl();
        _gridArt = new GridControl();
        _gridArtView = new DevExpress.XtraGrid.Views.Grid.GridView();
        colArtClave = new DevExpress.XtraGrid.Columns.GridColumn();
        colArtNombre = new DevExpress.XtraGrid.Columns.GridColumn();
        colArtTipo = new DevExpress.XtraGrid.Columns.GridColumn();
        colArtActivo = new DevExpress.XtraGrid.Columns.GridColumn();
        lblEstadoArticulos = new LabelControl();
        pnlSearch = new PanelControl();
        _search = new SearchControl();
        lblBuscar = new LabelControl();
        ((System.ComponentModel.ISupportInitialize)_pnlConfig).BeginInit();
        _pnlConfig.SuspendLayout();
        flpAcciones.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).BeginInit();
        _pnlSerie.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_chkReqEnt.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkReqSal.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkGarantia.Properties).BeginInit();
        tlpCeldaMeses.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnMeses.Properties).BeginInit();
        _pnlLote.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_chkSaldo.Properties).BeginInit();
        tlpCeldaProximo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnProximo.Properties).BeginInit();
        tlpCeldaCritico.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnCritico.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_rdgTipo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)pnlIzq).BeginInit();
        pnlIzq.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridArt).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_gridArtView).BeginInit();
        ((System.ComponentModel.ISupportInitialize)pnlSearch).BeginInit();
        pnlSearch.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_search.Properties).BeginInit();
        SuspendLayout();
        // 
        // _pnlConfig
        // 
        _pnlConfig.AutoScroll = true;
        _pnlConfig.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
        _pnlConfig.Controls.Add(flpAcciones);
        _pnlConfig.Controls.Add(_chkActivo);
        _pnlConfig.Controls.Add(_pnlSerie);
        _pnlConfig.Controls.Add(_pnlLote);
        _pnlConfig.Controls.Add(_rdgTipo);
        _pnlConfig.Controls.Add(lblTipo);
        _pnlConfig.Controls.Add(_lblArticulo);
        _pnlConfig.Dock = System.Windows.Forms.DockStyle.Fill;
        _pnlConfig.Enabled = false;
        _pnlConfig.Name = "_pnlConfig";
        _pnlConfig.Padding = new System.Windows.Forms.Padding(10);
        _pnlConfig.TabIndex = 1;
        // 
        // flpAcciones
        // 
        flpAcciones.AutoSize = true;
        flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpAcciones.Controls.Add(_btnGuardar);
        flpAcciones.Controls.Add(_btnNuevo);
        flpAcciones.Controls.Add(_btnConfigGlobal);
        flpAcciones.Dock = System.Windows.Forms.DockStyle.Top;
        flpAcciones.Name = "flpAcciones";
        flpAcciones.Padding = new System.Windows.Forms.Padding(0, 8, 0, 4);
        flpAcciones.TabIndex = 6;
        // 
        // _btnGuardar
        // 
        _btnGuardar.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        _btnGuardar.Name = "_btnGuardar";
        _btnGuardar.Size = new System.Drawing.Size(170, 30);
        _btnGuardar.TabIndex = 0;
        _btnGuardar.Text = "Guardar configuración";
        _btnGuardar.Click += BtnGuardar_Click;
        // 
        // _btnNuevo
        // 
        _btnNuevo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        _btnNuevo.Name = "_btnNuevo";
        _btnNuevo.Size = new System.Drawing.Size(140, 30);
        _btnNuevo.TabIndex = 1;
        _btnNuevo.Text = "Agregar artículo…";
        _btnNuevo.Click += BtnNuevo_Click;
        // 
        // _btnConfigGlobal
        // 
        _btnConfigGlobal.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        _btnConfigGlobal.Name = "_btnConfigGlobal";
        _btnConfigGlobal.Size = new System.Drawing.Size(220, 30);
        _btnConfigGlobal.TabIndex = 2;
        _btnConfigGlobal.Text = "Configuración global de caducidad…";
        _btnConfigGlobal.Click += BtnConfigGlobal_Click;
        // 
        // _chkActivo
        // 
        _chkActivo.Dock = System.Windows.Forms.DockStyle.Top;
        _chkActivo.EditValue = true;
        _chkActivo.Name = "_chkActivo";
        _chkActivo.Properties.Caption = "Activo";
        _chkActivo.Size = new System.Drawing.Size(400, 26);
        _chkActivo.TabIndex = 5;
        // 
        // _pnlSerie
        // 
        _pnlSerie.AutoSize = true;
        _pnlSerie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pnlSerie.Controls.Add(_chkReqEnt);
        _pnlSerie.Controls.Add(_chkReqSal);
        _pnlSerie.Controls.Add(_chkGarantia);
        _pnlSerie.Controls.Add(tlpCeldaMeses);
        _pnlSerie.Dock = System.Windows.Forms.DockStyle.Top;
        _pnlSerie.Name = "_pnlSerie";
        _pnlSerie.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
        _pnlSerie.TabIndex = 4;
        _pnlSerie.Visible = false;
        // 
        // _chkReqEnt
        // 
        _chkReqEnt.EditValue = true;
        _chkReqEnt.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        _chkReqEnt.Name = "_chkReqEnt";
        _chkReqEnt.Properties.Caption = "Requerir serie en entradas";
        _chkReqEnt.Size = new System.Drawing.Size(210, 20);
        _chkReqEnt.TabIndex = 0;
        // 
        // _chkReqSal
        // 
        _chkReqSal.EditValue = true;
        _chkReqSal.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        _chkReqSal.Name = "_chkReqSal";
        _chkReqSal.Properties.Caption = "Requerir serie en salidas";
        _chkReqSal.Size = new System.Drawing.Size(200, 20);
        _chkReqSal.TabIndex = 1;
        // 
        // _chkGarantia
        // 
        _chkGarantia.EditValue = true;
        _chkGarantia.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        _chkGarantia.Name = "_chkGarantia";
        _chkGarantia.Properties.Caption = "Control de garantía";
        _chkGarantia.Size = new System.Drawing.Size(170, 20);
        _chkGarantia.TabIndex = 2;
        // 
        // tlpCeldaMeses
        // 
        tlpCeldaMeses.AutoSize = true;
        tlpCeldaMeses.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaMeses.ColumnCount = 2;
        tlpCeldaMeses.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaMeses.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaMeses.Controls.Add(lblMeses, 0, 0);
        tlpCeldaMeses.Controls.Add(_spnMeses, 1, 0);
        tlpCeldaMeses.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
        tlpCeldaMeses.Name = "tlpCeldaMeses";
        tlpCeldaMeses.RowCount = 1;
        tlpCeldaMeses.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaMeses.TabIndex = 3;
        // 
        // lblMeses
        // 
        lblMeses.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblMeses.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblMeses.Name = "lblMeses";
        lblMeses.TabIndex = 0;
        lblMeses.Text = "Meses de garantía:";
        // 
        // _spnMeses
        // 
        _spnMeses.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _spnMeses.EditValue = new decimal(new int[] { 12, 0, 0, 0 });
        _spnMeses.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _spnMeses.Name = "_spnMeses";
        _spnMeses.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        _spnMeses.Properties.IsFloatValue = false;
        _spnMeses.Properties.MaxValue = new decimal(new int[] { 120, 0, 0, 0 });
        _spnMeses.Size = new System.Drawing.Size(70, 20);
        _spnMeses.TabIndex = 1;
        // 
        // _pnlLote
        // 
        _pnlLote.AutoSize = true;
        _pnlLote.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pnlLote.Controls.Add(_chkSaldo);
        _pnlLote.Controls.Add(tlpCeldaProximo);
        _pnlLote.Controls.Add(tlpCeldaCritico);
        _pnlLote.Dock = System.Windows.Forms.DockStyle.Top;
        _pnlLote.Name = "_pnlLote";
        _pnlLote.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
        _pnlLote.TabIndex = 3;
        // 
        // _chkSaldo
        // 
        _chkSaldo.EditValue = true;
        _chkSaldo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        _chkSaldo.Name = "_chkSaldo";
        _chkSaldo.Properties.Caption = "Controlar saldo por lote";
        _chkSaldo.Size = new System.Drawing.Size(200, 20);
        _chkSaldo.TabIndex = 0;
        // 
        // tlpCeldaProximo
        // 
        tlpCeldaProximo.AutoSize = true;
        tlpCeldaProximo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaProximo.ColumnCount = 2;
        tlpCeldaProximo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaProximo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaProximo.Controls.Add(lblProximo, 0, 0);
        tlpCeldaProximo.Controls.Add(_spnProximo, 1, 0);
        tlpCeldaProximo.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
        tlpCeldaProximo.Name = "tlpCeldaProximo";
        tlpCeldaProximo.RowCount = 1;
        tlpCeldaProximo.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaProximo.TabIndex = 1;
        // 
        // lblProximo
        // 
        lblProximo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblProximo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblProximo.Name = "lblProximo";
        lblProximo.TabIndex = 0;
        lblProximo.Text = "Alertar próximos (días):";
        // 
        // _spnProximo
        // 
        _spnProximo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _spnProximo.EditValue = new decimal(new int[] { 30, 0, 0, 0 });
        _spnProximo.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _spnProximo.Name = "_spnProximo";
        _spnProximo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        _spnProximo.Properties.IsFloatValue = false;
        _spnProximo.Properties.MaxValue = new decimal(new int[] { 365, 0, 0, 0 });
        _spnProximo.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
        _spnProximo.Size = new System.Drawing.Size(70, 20);
        _spnProximo.TabIndex = 1;
        // 
        // tlpCeldaCritico
        // 
        tlpCeldaCritico.AutoSize = true;
        tlpCeldaCritico.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaCritico.ColumnCount = 2;
        tlpCeldaCritico.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaCritico.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tlpCeldaCritico.Controls.Add(lblCritico, 0, 0);
        tlpCeldaCritico.Controls.Add(_spnCritico, 1, 0);
        tlpCeldaCritico.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
        tlpCeldaCritico.Name = "tlpCeldaCritico";
        tlpCeldaCritico.RowCount = 1;
        tlpCeldaCritico.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCeldaCritico.TabIndex = 2;
        // 
        // lblCritico
        // 
        lblCritico.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCritico.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblCritico.Name = "lblCritico";
        lblCritico.TabIndex = 0;
        lblCritico.Text = "Alerta crítica (días):";
        // 
        // _spnCritico
        // 
        _spnCritico.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _spnCritico.EditValue = new decimal(new int[] { 7, 0, 0, 0 });
        _spnCritico.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _spnCritico.Name = "_spnCritico";
        _spnCritico.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        _spnCritico.Properties.IsFloatValue = false;
        _spnCritico.Properties.MaxValue = new decimal(new int[] { 365, 0, 0, 0 });
        _spnCritico.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
        _spnCritico.Size = new System.Drawing.Size(70, 20);
        _spnCritico.TabIndex = 1;
        // 
        // _rdgTipo
        // 
        _rdgTipo.Dock = System.Windows.Forms.DockStyle.Top;
        _rdgTipo.EditValue = 0;
        _rdgTipo.Name = "_rdgTipo";
        _rdgTipo.Properties.Columns = 1;
        _rdgTipo.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[]
        {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(0, "Sin control"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(1, "Por lote"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(2, "Por caducidad"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(3, "Por número de serie")
        });
        _rdgTipo.Size = new System.Drawing.Size(400, 100);
        _rdgTipo.TabIndex = 2;
        _rdgTipo.SelectedIndexChanged += RdgTipo_Changed;
        // 
        // lblTipo
        // 
        lblTipo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblTipo.Dock = System.Windows.Forms.DockStyle.Top;
        lblTipo.Name = "lblTipo";
        lblTipo.Padding = new System.Windows.Forms.Padding(0, 8, 0, 4);
        lblTipo.TabIndex = 1;
        lblTipo.Text = "Tipo de control de trazabilidad:";
        // 
        // _lblArticulo
        // 
        _lblArticulo.Appearance.FontSizeDelta = 2;
        _lblArticulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        _lblArticulo.Appearance.Options.UseFont = true;
        _lblArticulo.Appearance.Options.UseTextOptions = true;
        _lblArticulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblArticulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        _lblArticulo.Dock = System.Windows.Forms.DockStyle.Top;
        _lblArticulo.Name = "_lblArticulo";
        _lblArticulo.TabIndex = 0;
        _lblArticulo.Text = "Elija un artículo de la lista o presione «Agregar artículo…».";
        // 
        // pnlIzq
        // 
        pnlIzq.Controls.Add(_gridArt);
        pnlIzq.Controls.Add(lblEstadoArticulos);
        pnlIzq.Controls.Add(pnlSearch);
        pnlIzq.Controls.Add(lblBuscar);
        pnlIzq.Dock = System.Windows.Forms.DockStyle.Left;
        pnlIzq.Name = "pnlIzq";
        pnlIzq.Size = new System.Drawing.Size(420, 600);
        pnlIzq.TabIndex = 0;
        // 
        // _gridArt
        // 
        _gridArt.Dock = System.Windows.Forms.DockStyle.Fill;
        _gridArt.MainView = _gridArtView;
        _gridArt.Name = "_gridArt";
        _gridArt.TabIndex = 3;
        _gridArt.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _gridArtView });
        // 
        // _gridArtView
        // 
        _gridArtView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[]
        { colArtClave, colArtNombre, colArtTipo, colArtActivo });
        _gridArtView.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
        _gridArtView.GridControl = _gridArt;
        _gridArtView.Name = "_gridArtView";
        _gridArtView.OptionsBehavior.Editable = false;
        _gridArtView.OptionsView.ShowGroupPanel = false;
        _gridArtView.FocusedRowChanged += GridArtView_FocusedRowChanged;
        // 
        // colArtClave
        // 
        colArtClave.Caption = "Clave";
        colArtClave.FieldName = "ClaveArticulo";
        colArtClave.Name = "colArtClave";
        colArtClave.Visible = true;
        colArtClave.VisibleIndex = 0;
        colArtClave.Width = 80;
        // 
        // colArtNombre
        // 
        colArtNombre.Caption = "Artículo";
        colArtNombre.FieldName = "NombreArticulo";
        colArtNombre.Name = "colArtNombre";
        colArtNombre.Visible = true;
        colArtNombre.VisibleIndex = 1;
        colArtNombre.Width = 200;
        // 
        // colArtTipo
        // 
        colArtTipo.Caption = "Tipo de control";
        colArtTipo.FieldName = "TipoControlStr";
        colArtTipo.Name = "colArtTipo";
        colArtTipo.Visible = true;
        colArtTipo.VisibleIndex = 2;
        colArtTipo.Width = 90;
        // 
        // colArtActivo
        // 
        colArtActivo.Caption = "Activo";
        colArtActivo.FieldName = "Activo";
        colArtActivo.Name = "colArtActivo";
        colArtActivo.Visible = true;
        colArtActivo.VisibleIndex = 3;
        colArtActivo.Width = 50;
        // 
        // lblEstadoArticulos
        // 
        lblEstadoArticulos.Appearance.Options.UseTextOptions = true;
        lblEstadoArticulos.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblEstadoArticulos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblEstadoArticulos.Dock = System.Windows.Forms.DockStyle.Bottom;
        lblEstadoArticulos.Name = "lblEstadoArticulos";
        lblEstadoArticulos.Padding = new System.Windows.Forms.Padding(10, 3, 10, 3);
        lblEstadoArticulos.TabIndex = 2;
        lblEstadoArticulos.Text = "Consultando…";
        // 
        // pnlSearch
        // 
        pnlSearch.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
        pnlSearch.Controls.Add(_search);
        pnlSearch.Dock = System.Windows.Forms.DockStyle.Top;
        pnlSearch.Name = "pnlSearch";
        pnlSearch.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);
        pnlSearch.Size = new System.Drawing.Size(420, 30);
        pnlSearch.TabIndex = 1;
        // 
        // _search
        // 
        _search.Dock = System.Windows.Forms.DockStyle.Fill;
        _search.Name = "_search";
        _search.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Repository.ClearButton(),
            new DevExpress.XtraEditors.Repository.SearchButton()});
        _search.Properties.NullValuePrompt = "Clave o nombre del artículo";
        _search.TabIndex = 0;
        _search.EditValueChanged += Search_EditValueChanged;
        // 
        // lblBuscar
        // 
        lblBuscar.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblBuscar.Appearance.Options.UseFont = true;
        lblBuscar.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        lblBuscar.Dock = System.Windows.Forms.DockStyle.Top;
        lblBuscar.Name = "lblBuscar";
        lblBuscar.Padding = new System.Windows.Forms.Padding(10, 4, 4, 0);
        lblBuscar.Size = new System.Drawing.Size(420, 20);
        lblBuscar.TabIndex = 0;
        lblBuscar.Text = "Buscar artículo:";
        // 
        // FrmTrazabilidadConfig
        // 
        ClientSize = new System.Drawing.Size(1100, 600);
        Controls.Add(_pnlConfig);
        Controls.Add(pnlIzq);
        MinimumSize = new System.Drawing.Size(520, 380);
        Name = "FrmTrazabilidadConfig";
        Text = Titulo;
        WindowState = System.Windows.Forms.FormWindowState.Maximized;
        Load += FrmTrazabilidadConfig_Load;
        Shown += FrmTrazabilidadConfig_Shown;
        Resize += FrmTrazabilidadConfig_Resize;
        ((System.ComponentModel.ISupportInitialize)_pnlConfig).EndInit();
        _pnlConfig.ResumeLayout(false);
        _pnlConfig.PerformLayout();
        flpAcciones.ResumeLayout(false);
        flpAcciones.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).EndInit();
        _pnlSerie.ResumeLayout(false);
        _pnlSerie.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_chkReqEnt.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkReqSal.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkGarantia.Properties).EndInit();
        tlpCeldaMeses.ResumeLayout(false);
        tlpCeldaMeses.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_spnMeses.Properties).EndInit();
        _pnlLote.ResumeLayout(false);
        _pnlLote.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_chkSaldo.Properties).EndInit();
        tlpCeldaProximo.ResumeLayout(false);
        tlpCeldaProximo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_spnProximo.Properties).EndInit();
        tlpCeldaCritico.ResumeLayout(false);
        tlpCeldaCritico.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_spnCritico.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_rdgTipo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)pnlIzq).EndInit();
        pnlIzq.ResumeLayout(false);
        pnlIzq.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_gridArt).EndInit();
        ((System.ComponentModel.ISupportInitialize)_gridArtView).EndInit();
        ((System.ComponentModel.ISupportInitialize)pnlSearch).EndInit();
        pnlSearch.ResumeLayout(false);
        pnlSearch.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_search.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
