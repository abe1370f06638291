namespace IxriZo.Contabilidad;

partial class FrmDepreciacion
{
    /// <summary> Variable del diseñador necesaria. </summary>
    private System.ComponentModel.IContainer components = null;

    private DevExpress.XtraTab.XtraTabControl _tabs;
    private DevExpress.XtraTab.XtraTabPage _tabMes;
    private DevExpress.XtraTab.XtraTabPage _tabFiscal;
    private DevExpress.XtraTab.XtraTabPage _tabInpc;

    private BandaContable _bandaMes;
    private System.Windows.Forms.FlowLayoutPanel _pzEjercicio;
    private DevExpress.XtraEditors.LabelControl _lblEjercicio;
    private DevExpress.XtraEditors.SpinEdit _spnEjercicio;
    private System.Windows.Forms.FlowLayoutPanel _pzMes;
    private DevExpress.XtraEditors.LabelControl _lblMes;
    private DevExpress.XtraEditors.ComboBoxEdit _cmbMes;
    private DevExpress.XtraEditors.SimpleButton _btnCalcular;
    private DevExpress.XtraEditors.SimpleButton _btnAsentar;
    private DevExpress.XtraGrid.GridControl _gridMes;
    private DevExpress.XtraGrid.Views.Grid.GridView _vistaMes;
    private DevExpress.XtraEditors.PanelControl _pieMes;
    private DevExpress.XtraEditors.LabelControl _lblMesEstado;

    private BandaContable _bandaFiscal;
    private System.Windows.Forms.FlowLayoutPanel _pzEjFiscal;
    private DevExpress.XtraEditors.LabelControl _lblEjFiscal;
    private DevExpress.XtraEditors.SpinEdit _spnEjFiscal;
    private DevExpress.XtraEditors.SimpleButton _btnFiscal;
    private DevExpress.XtraGrid.GridControl _gridFiscal;
    private DevExpress.XtraGrid.Views.Grid.GridView _vistaFiscal;
    private DevExpress.XtraEditors.PanelControl _pieFiscal;
    private DevExpress.XtraEditors.LabelControl _lblFiscalEstado;

    private BandaContable _bandaInpc;
    private System.Windows.Forms.FlowLayoutPanel _pzInpcEj;
    private DevExpress.XtraEditors.LabelControl _lblInpcEj;
    private DevExpress.XtraEditors.SpinEdit _spnInpcEj;
    private System.Windows.Forms.FlowLayoutPanel _pzInpcMes;
    private DevExpress.XtraEditors.LabelControl _lblInpcMes;
    private DevExpress.XtraEditors.ComboBoxEdit _cmbInpcMes;
    private System.Windows.Forms.FlowLayoutPanel _pzInpcValor;
    private DevExpress.XtraEditors.LabelControl _lblInpcValor;
    private DevExpress.XtraEditors.SpinEdit _spnInpcValor;
    private DevExpress.XtraEditors.SimpleButton _btnInpcGuardar;
    private DevExpress.XtraEditors.SimpleButton _btnInpcBorrar;
    private DevExpress.XtraGrid.GridControl _gridInpc;
    private DevExpress.XtraGrid.Views.Grid.GridView _vistaInpc;
    private DevExpress.XtraEditors.PanelControl _pieInpc;
    private DevExpress.XtraEditors.LabelControl _lblInpcEstado;

    /// <summary> Limpiar los recursos que se estén usando. </summary>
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
        _tabs = new DevExpress.XtraTab.XtraTabControl();
        _tabMes = new DevExpress.XtraTab.XtraTabPage();
        _tabFiscal = new DevExpress.XtraTab.XtraTabPage();
        _tabInpc = new DevExpress.XtraTab.XtraTabPage();

        // ---- Pestaña: corrida del mes ----
        _bandaMes = new BandaContable();
        _pzEjercicio = new System.Windows.Forms.FlowLayoutPanel();
        _lblEjercicio = new DevExpress.XtraEditors.LabelControl();
        _spnEjercicio = new DevExpress.XtraEditors.SpinEdit();
        _pzMes = new System.Windows.Forms.FlowLayoutPanel();
        _lblMes = new DevExpress.XtraEditors.LabelControl();
        _cmbMes = new DevExpress.XtraEditors.ComboBoxEdit();
        _btnCalcular = new DevExpress.XtraEditors.SimpleButton();
        _btnAsentar = new DevExpress.XtraEditors.SimpleButton();
        _gridMes = new DevExpress.XtraGrid.GridControl();
        _vistaMes = new DevExpress.XtraGrid.Views.Grid.GridView();
        _pieMes = new DevExpress.XtraEditors.PanelControl();
        _lblMesEstado = new DevExpress.XtraEditors.LabelControl();

        // ---- Pestaña: deducción fiscal ----
        _bandaFiscal = new BandaContable();
        _pzEjFiscal = new System.Windows.Forms.FlowLayoutPanel();
        _lblEjFiscal = new DevExpress.XtraEditors.LabelControl();
        _spnEjFiscal = new DevExpress.XtraEditors.SpinEdit();
        _btnFiscal = new DevExpress.XtraEditors.SimpleButton();
        _gridFiscal = new DevExpress.XtraGrid.GridControl();
        _vistaFiscal = new DevExpress.XtraGrid.Views.Grid.GridView();
        _pieFiscal = new DevExpress.XtraEditors.PanelControl();
        _lblFiscalEstado = new DevExpress.XtraEditors.LabelControl();

        // ---- Pestaña: INPC ----
        _bandaInpc = new BandaContable();
        _pzInpcEj = new System.Windows.Forms.FlowLayoutPanel();
        _lblInpcEj = new DevExpress.XtraEditors.LabelControl();
        _spnInpcEj = new DevExpress.XtraEditors.SpinEdit();
        _pzInpcMes = new System.Windows.Forms.FlowLayoutPanel();
        _lblInpcMes = new DevExpress.XtraEditors.LabelControl();
        _cmbInpcMes = new DevExpress.XtraEditors.ComboBoxEdit();
        _pzInpcValor = new System.Windows.Forms.FlowLayoutPanel();
        _lblInpcValor = new DevExpress.XtraEditors.LabelControl();
        _spnInpcValor = new DevExpress.XtraEditors.SpinEdit();
        _btnInpcGuardar = new DevExpress.XtraEditors.SimpleButton();
        _btnInpcBorrar = new DevExpress.XtraEditors.SimpleButton();
        _gridInpc = new DevExpress.XtraGrid.GridControl();
        _vistaInpc = new DevExpress.XtraGrid.Views.Grid.GridView();
        _pieInpc = new DevExpress.XtraEditors.PanelControl();
        _lblInpcEstado = new DevExpress.XtraEditors.LabelControl();

        _pzEjercicio.SuspendLayout();
        _pzMes.SuspendLayout();
        _bandaMes.SuspendLayout();
        _pieMes.SuspendLayout();
        _pzEjFiscal.SuspendLayout();
        _bandaFiscal.SuspendLayout();
        _pieFiscal.SuspendLayout();
        _pzInpcEj.SuspendLayout();
        _pzInpcMes.SuspendLayout();
        _pzInpcValor.SuspendLayout();
        _bandaInpc.SuspendLayout();
        _pieInpc.SuspendLayout();
        _tabs.SuspendLayout();
        _tabMes.SuspendLayout();
        _tabFiscal.SuspendLayout();
        _tabInpc.SuspendLayout();
        SuspendLayout();

        // ---- _tabMes: corrida del mes ----
        _lblEjercicio.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblEjercicio.Name = "_lblEjercicio";
        _lblEjercicio.Text = "Ejercicio:";

        _spnEjercicio.Name = "_spnEjercicio";
        _spnEjercicio.Properties.IsFloatValue = false;
        _spnEjercicio.Properties.Mask.EditMask = "n0";
        _spnEjercicio.Properties.Mask.UseMaskAsDisplayFormat = true;
        _spnEjercicio.Properties.MaxValue = 2200M;
        _spnEjercicio.Properties.MinValue = 1990M;
        _spnEjercicio.Size = new System.Drawing.Size(70, 20);
        _spnEjercicio.TabIndex = 0;

        _pzEjercicio.AutoSize = true;
        _pzEjercicio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzEjercicio.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzEjercicio.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
        _pzEjercicio.Name = "_pzEjercicio";
        _pzEjercicio.WrapContents = false;
        _pzEjercicio.Controls.Add(_lblEjercicio);
        _pzEjercicio.Controls.Add(_spnEjercicio);

        _lblMes.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblMes.Name = "_lblMes";
        _lblMes.Text = "Mes:";

        _cmbMes.Name = "_cmbMes";
        _cmbMes.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        _cmbMes.Size = new System.Drawing.Size(120, 20);
        _cmbMes.TabIndex = 1;

        _pzMes.AutoSize = true;
        _pzMes.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzMes.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzMes.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
        _pzMes.Name = "_pzMes";
        _pzMes.WrapContents = false;
        _pzMes.Controls.Add(_lblMes);
        _pzMes.Controls.Add(_cmbMes);

        _btnCalcular.Name = "_btnCalcular";
        _btnCalcular.Size = new System.Drawing.Size(100, 26);
        _btnCalcular.TabIndex = 2;
        _btnCalcular.Text = "Calcular";
        _btnCalcular.Click += BtnCalcular_Click;

        _btnAsentar.Name = "_btnAsentar";
        _btnAsentar.Size = new System.Drawing.Size(170, 26);
        _btnAsentar.TabIndex = 3;
        _btnAsentar.Text = "Asentar la póliza del mes";
        _btnAsentar.Click += BtnAsentar_Click;

        _bandaMes.Controls.Add(_pzEjercicio);
        _bandaMes.Controls.Add(_pzMes);
        _bandaMes.Controls.Add(_btnCalcular);
        _bandaMes.Controls.Add(_btnAsentar);
        _bandaMes.Name = "_bandaMes";
        _bandaMes.TabIndex = 0;

        _gridMes.Dock = System.Windows.Forms.DockStyle.Fill;
        _gridMes.MainView = _vistaMes;
        _gridMes.Name = "_gridMes";
        _gridMes.TabIndex = 1;
        _gridMes.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaMes });

        _vistaMes.GridControl = _gridMes;
        _vistaMes.Name = "_vistaMes";
        _vistaMes.OptionsBehavior.Editable = false;
        _vistaMes.OptionsView.ShowFooter = true;
        _vistaMes.OptionsView.ShowGroupPanel = false;

        _pieMes.Dock = System.Windows.Forms.DockStyle.Bottom;
        _pieMes.Name = "_pieMes";
        _pieMes.Size = new System.Drawing.Size(1000, 74);
        _pieMes.TabIndex = 2;
        _pieMes.Controls.Add(_lblMesEstado);

        _lblMesEstado.Dock = System.Windows.Forms.DockStyle.Fill;
        _lblMesEstado.Name = "_lblMesEstado";
        _lblMesEstado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        _lblMesEstado.Text = "";

        _tabMes.Name = "_tabMes";
        _tabMes.Text = "Corrida del mes";
        _tabMes.Controls.Add(_gridMes);
        _tabMes.Controls.Add(_pieMes);
        _tabMes.Controls.Add(_bandaMes);

        // ---- _tabFiscal: deducción del ejercicio ----
        _lblEjFiscal.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblEjFiscal.Name = "_lblEjFiscal";
        _lblEjFiscal.Text = "Ejercicio:";

        _spnEjFiscal.Name = "_spnEjFiscal";
        _spnEjFiscal.Properties.IsFloatValue = false;
        _spnEjFiscal.Properties.Mask.EditMask = "n0";
        _spnEjFiscal.Properties.Mask.UseMaskAsDisplayFormat = true;
        _spnEjFiscal.Properties.MaxValue = 2200M;
        _spnEjFiscal.Properties.MinValue = 1990M;
        _spnEjFiscal.Size = new System.Drawing.Size(70, 20);
        _spnEjFiscal.TabIndex = 0;

        _pzEjFiscal.AutoSize = true;
        _pzEjFiscal.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzEjFiscal.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzEjFiscal.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
        _pzEjFiscal.Name = "_pzEjFiscal";
        _pzEjFiscal.WrapContents = false;
        _pzEjFiscal.Controls.Add(_lblEjFiscal);
        _pzEjFiscal.Controls.Add(_spnEjFiscal);

        _btnFiscal.Name = "_btnFiscal";
        _btnFiscal.Size = new System.Drawing.Size(100, 26);
        _btnFiscal.TabIndex = 1;
        _btnFiscal.Text = "Calcular";
        _btnFiscal.Click += BtnFiscal_Click;

        _bandaFiscal.Controls.Add(_pzEjFiscal);
        _bandaFiscal.Controls.Add(_btnFiscal);
        _bandaFiscal.Name = "_bandaFiscal";
        _bandaFiscal.TabIndex = 0;

        _gridFiscal.Dock = System.Windows.Forms.DockStyle.Fill;
        _gridFiscal.MainView = _vistaFiscal;
        _gridFiscal.Name = "_gridFiscal";
        _gridFiscal.TabIndex = 1;
        _gridFiscal.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaFiscal });

        _vistaFiscal.GridControl = _gridFiscal;
        _vistaFiscal.Name = "_vistaFiscal";
        _vistaFiscal.OptionsBehavior.Editable = false;
        _vistaFiscal.OptionsView.ShowFooter = true;
        _vistaFiscal.OptionsView.ShowGroupPanel = false;

        _pieFiscal.Dock = System.Windows.Forms.DockStyle.Bottom;
        _pieFiscal.Name = "_pieFiscal";
        _pieFiscal.Size = new System.Drawing.Size(1000, 74);
        _pieFiscal.TabIndex = 2;
        _pieFiscal.Controls.Add(_lblFiscalEstado);

        _lblFiscalEstado.Dock = System.Windows.Forms.DockStyle.Fill;
        _lblFiscalEstado.Name = "_lblFiscalEstado";
        _lblFiscalEstado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        _lblFiscalEstado.Text = "";

        _tabFiscal.Name = "_tabFiscal";
        _tabFiscal.Text = "Deducción fiscal del ejercicio";
        _tabFiscal.Controls.Add(_gridFiscal);
        _tabFiscal.Controls.Add(_pieFiscal);
        _tabFiscal.Controls.Add(_bandaFiscal);

        // ---- _tabInpc: captura de los valores del INPC ----
        _lblInpcEj.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblInpcEj.Name = "_lblInpcEj";
        _lblInpcEj.Text = "Ejercicio:";

        _spnInpcEj.Name = "_spnInpcEj";
        _spnInpcEj.Properties.IsFloatValue = false;
        _spnInpcEj.Properties.Mask.EditMask = "n0";
        _spnInpcEj.Properties.Mask.UseMaskAsDisplayFormat = true;
        _spnInpcEj.Properties.MaxValue = 2200M;
        _spnInpcEj.Properties.MinValue = 1950M;
        _spnInpcEj.Size = new System.Drawing.Size(70, 20);
        _spnInpcEj.TabIndex = 0;

        _pzInpcEj.AutoSize = true;
        _pzInpcEj.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzInpcEj.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzInpcEj.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
        _pzInpcEj.Name = "_pzInpcEj";
        _pzInpcEj.WrapContents = false;
        _pzInpcEj.Controls.Add(_lblInpcEj);
        _pzInpcEj.Controls.Add(_spnInpcEj);

        _lblInpcMes.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblInpcMes.Name = "_lblInpcMes";
        _lblInpcMes.Text = "Mes:";

        _cmbInpcMes.Name = "_cmbInpcMes";
        _cmbInpcMes.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        _cmbInpcMes.Size = new System.Drawing.Size(120, 20);
        _cmbInpcMes.TabIndex = 1;

        _pzInpcMes.AutoSize = true;
        _pzInpcMes.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzInpcMes.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzInpcMes.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
        _pzInpcMes.Name = "_pzInpcMes";
        _pzInpcMes.WrapContents = false;
        _pzInpcMes.Controls.Add(_lblInpcMes);
        _pzInpcMes.Controls.Add(_cmbInpcMes);

        _lblInpcValor.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
        _lblInpcValor.Name = "_lblInpcValor";
        _lblInpcValor.Text = "INPC:";

        _spnInpcValor.Name = "_spnInpcValor";
        _spnInpcValor.Properties.IsFloatValue = true;
        _spnInpcValor.Properties.Mask.EditMask = "n6";
        _spnInpcValor.Properties.Mask.UseMaskAsDisplayFormat = true;
        _spnInpcValor.Properties.MaxValue = 100000M;
        _spnInpcValor.Properties.MinValue = 0M;
        _spnInpcValor.Size = new System.Drawing.Size(110, 20);
        _spnInpcValor.TabIndex = 2;

        _pzInpcValor.AutoSize = true;
        _pzInpcValor.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _pzInpcValor.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        _pzInpcValor.Margin = new System.Windows.Forms.Padding(0, 0, 12, 0);
        _pzInpcValor.Name = "_pzInpcValor";
        _pzInpcValor.WrapContents = false;
        _pzInpcValor.Controls.Add(_lblInpcValor);
        _pzInpcValor.Controls.Add(_spnInpcValor);

        _btnInpcGuardar.Name = "_btnInpcGuardar";
        _btnInpcGuardar.Size = new System.Drawing.Size(100, 26);
        _btnInpcGuardar.TabIndex = 3;
        _btnInpcGuardar.Text = "Guardar";
        _btnInpcGuardar.Click += BtnInpcGuardar_Click;

        _btnInpcBorrar.Name = "_btnInpcBorrar";
        _btnInpcBorrar.Size = new System.Drawing.Size(100, 26);
        _btnInpcBorrar.TabIndex = 4;
        _btnInpcBorrar.Text = "Borrar";
        _btnInpcBorrar.Click += BtnInpcBorrar_Click;

        _bandaInpc.Controls.Add(_pzInpcEj);
        _bandaInpc.Controls.Add(_pzInpcMes);
        _bandaInpc.Controls.Add(_pzInpcValor);
        _bandaInpc.Controls.Add(_btnInpcGuardar);
        _bandaInpc.Controls.Add(_btnInpcBorrar);
        _bandaInpc.Name = "_bandaInpc";
        _bandaInpc.TabIndex = 0;

        _gridInpc.Dock = System.Windows.Forms.DockStyle.Fill;
        _gridInpc.MainView = _vistaInpc;
        _gridInpc.Name = "_gridInpc";
        _gridInpc.TabIndex = 1;
        _gridInpc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaInpc });

        _vistaInpc.GridControl = _gridInpc;
        _vistaInpc.Name = "_vistaInpc";
        _vistaInpc.OptionsBehavior.Editable = false;
        _vistaInpc.OptionsView.ShowGroupPanel = false;
        _vistaInpc.FocusedRowChanged += VistaInpc_FocusedRowChanged;

        _pieInpc.Dock = System.Windows.Forms.DockStyle.Bottom;
        _pieInpc.Name = "_pieInpc";
        _pieInpc.Size = new System.Drawing.Size(1000, 74);
        _pieInpc.TabIndex = 2;
        _pieInpc.Controls.Add(_lblInpcEstado);

        _lblInpcEstado.Dock = System.Windows.Forms.DockStyle.Fill;
        _lblInpcEstado.Name = "_lblInpcEstado";
        _lblInpcEstado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        _lblInpcEstado.Text = "";

        _tabInpc.Name = "_tabInpc";
        _tabInpc.Text = "INPC";
        _tabInpc.Controls.Add(_gridInpc);
        _tabInpc.Controls.Add(_pieInpc);
        _tabInpc.Controls.Add(_bandaInpc);

        // ---- Control: las tres pestañas ----
        _tabs.Dock = System.Windows.Forms.DockStyle.Fill;
        _tabs.Name = "_tabs";
        _tabs.SelectedTabPage = _tabMes;
        _tabs.TabIndex = 0;
        _tabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { _tabMes, _tabFiscal, _tabInpc });

        // ---- Formulario ----
        ClientSize = new System.Drawing.Size(1000, 600);
        Controls.Add(_tabs);
        MinimumSize = new System.Drawing.Size(660, 420);
        Name = "FrmDepreciacion";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "Depreciación de activos fijos";
        Load += FrmDepreciacion_Load;

        _pzEjercicio.ResumeLayout(false);
        _pzMes.ResumeLayout(false);
        _bandaMes.ResumeLayout(false);
        _pieMes.ResumeLayout(false);
        _pzEjFiscal.ResumeLayout(false);
        _bandaFiscal.ResumeLayout(false);
        _pieFiscal.ResumeLayout(false);
        _pzInpcEj.ResumeLayout(false);
        _pzInpcMes.ResumeLayout(false);
        _pzInpcValor.ResumeLayout(false);
        _bandaInpc.ResumeLayout(false);
        _pieInpc.ResumeLayout(false);
        _tabMes.ResumeLayout(false);
        _tabFiscal.ResumeLayout(false);
        _tabInpc.ResumeLayout(false);
        _tabs.ResumeLayout(false);
        ResumeLayout(false);
    }
}
