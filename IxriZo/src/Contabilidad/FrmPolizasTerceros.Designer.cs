namespace IxriZo.Contabilidad
{
    public sealed partial class FrmPolizasTerceros
    {
        private System.ComponentModel.IContainer components;
        private BandaContable _banda;
        private System.Windows.Forms.FlowLayoutPanel _pnlDesde;
        private DevExpress.XtraEditors.LabelControl _lblDesde;
        private DevExpress.XtraEditors.DateEdit _dtDesde;
        private System.Windows.Forms.FlowLayoutPanel _pnlHasta;
        private DevExpress.XtraEditors.LabelControl _lblHasta;
        private DevExpress.XtraEditors.DateEdit _dtHasta;
        private System.Windows.Forms.FlowLayoutPanel _pnlAlcance;
        private DevExpress.XtraEditors.LabelControl _lblAlcance;
        private DevExpress.XtraEditors.ComboBoxEdit _cboAlcance;
        private DevExpress.XtraEditors.SimpleButton _btnConsultar;
        private DevExpress.XtraEditors.SimpleButton _btnRegistrar;
        private DevExpress.XtraEditors.SimpleButton _btnImprimir;
        private DevExpress.XtraEditors.SplitContainerControl _split;
        private DevExpress.XtraEditors.GroupControl _grpClientes;
        private DevExpress.XtraGrid.GridControl _gridCli;
        private DevExpress.XtraGrid.Views.Grid.GridView _vistaCli;
        private DevExpress.XtraEditors.GroupControl _grpProveedores;
        private DevExpress.XtraGrid.GridControl _gridProv;
        private DevExpress.XtraGrid.Views.Grid.GridView _vistaProv;
        private DevExpress.XtraEditors.PanelControl _pnlPie;
        private DevExpress.XtraEditors.MemoEdit _memoAvisos;
        private DevExpress.XtraEditors.LabelControl _lblEstado;
        private System.Windows.Forms.FlowLayoutPanel _pnlRazon;
        private DevExpress.XtraEditors.LabelControl _lblRazon;
        private DevExpress.XtraEditors.LookUpEdit _razon;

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
            _banda = new BandaContable();
            _pnlRazon = new System.Windows.Forms.FlowLayoutPanel();
            _lblRazon = new DevExpress.XtraEditors.LabelControl();
            _razon = new DevExpress.XtraEditors.LookUpEdit();
            _pnlDesde = new System.Windows.Forms.FlowLayoutPanel();
            _lblDesde = new DevExpress.XtraEditors.LabelControl();
            _dtDesde = new DevExpress.XtraEditors.DateEdit();
            _pnlHasta = new System.Windows.Forms.FlowLayoutPanel();
            _lblHasta = new DevExpress.XtraEditors.LabelControl();
            _dtHasta = new DevExpress.XtraEditors.DateEdit();
            _pnlAlcance = new System.Windows.Forms.FlowLayoutPanel();
            _lblAlcance = new DevExpress.XtraEditors.LabelControl();
            _cboAlcance = new DevExpress.XtraEditors.ComboBoxEdit();
            _btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            _btnRegistrar = new DevExpress.XtraEditors.SimpleButton();
            _btnImprimir = new DevExpress.XtraEditors.SimpleButton();
            _split = new DevExpress.XtraEditors.SplitContainerControl();
            _grpClientes = new DevExpress.XtraEditors.GroupControl();
            _gridCli = new DevExpress.XtraGrid.GridControl();
            _vistaCli = new DevExpress.XtraGrid.Views.Grid.GridView();
            _grpProveedores = new DevExpress.XtraEditors.GroupControl();
            _gridProv = new DevExpress.XtraGrid.GridControl();
            _vistaProv = new DevExpress.XtraGrid.Views.Grid.GridView();
            _pnlPie = new DevExpress.XtraEditors.PanelControl();
            _memoAvisos = new DevExpress.XtraEditors.MemoEdit();
            _lblEstado = new DevExpress.XtraEditors.LabelControl();

            _banda.SuspendLayout();
            _pnlRazon.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_razon.Properties).BeginInit();
            _pnlDesde.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).BeginInit();
            _pnlHasta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).BeginInit();
            _pnlAlcance.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_cboAlcance.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_split).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_split.Panel1).BeginInit();
            _split.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_split.Panel2).BeginInit();
            _split.Panel2.SuspendLayout();
            _split.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_grpClientes).BeginInit();
            _grpClientes.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridCli).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_vistaCli).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_grpProveedores).BeginInit();
            _grpProveedores.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_gridProv).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_vistaProv).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_pnlPie).BeginInit();
            _pnlPie.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_memoAvisos.Properties).BeginInit();
            SuspendLayout();

            // _pnlRazon
            _pnlRazon.AutoSize = true;
            _pnlRazon.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pnlRazon.Controls.Add(_lblRazon);
            _pnlRazon.Controls.Add(_razon);
            _pnlRazon.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            _pnlRazon.Name = "_pnlRazon";
            _pnlRazon.Size = new System.Drawing.Size(290, 25);
            _pnlRazon.TabIndex = 9;
            _pnlRazon.Visible = false;
            _pnlRazon.WrapContents = false;
            // _lblRazon
            _lblRazon.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            _lblRazon.Name = "_lblRazon";
            _lblRazon.Text = "Razón social:";
            // _razon
            _razon.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            _razon.Name = "_razon";
            _razon.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _razon.Properties.NullText = "";
            _razon.Properties.ShowFooter = false;
            _razon.Properties.ShowHeader = false;
            _razon.Size = new System.Drawing.Size(218, 20);
            _razon.TabIndex = 1;
            // _banda
            _banda.AutoSize = true;
            _banda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _banda.Controls.Add(_pnlRazon);
            _banda.Controls.Add(_pnlDesde);
            _banda.Controls.Add(_pnlHasta);
            _banda.Controls.Add(_pnlAlcance);
            _banda.Controls.Add(_btnConsultar);
            _banda.Controls.Add(_btnRegistrar);
            _banda.Controls.Add(_btnImprimir);
            _banda.Dock = System.Windows.Forms.DockStyle.Top;
            _banda.Location = new System.Drawing.Point(0, 0);
            _banda.Name = "_banda";
            _banda.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            _banda.Size = new System.Drawing.Size(980, 41);
            _banda.TabIndex = 0;
            // _pnlDesde
            _pnlDesde.AutoSize = true;
            _pnlDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pnlDesde.Controls.Add(_lblDesde);
            _pnlDesde.Controls.Add(_dtDesde);
            _pnlDesde.Location = new System.Drawing.Point(8, 6);
            _pnlDesde.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            _pnlDesde.Name = "_pnlDesde";
            _pnlDesde.Size = new System.Drawing.Size(160, 25);
            _pnlDesde.TabIndex = 0;
            _pnlDesde.WrapContents = false;
            // _lblDesde
            _lblDesde.Location = new System.Drawing.Point(0, 5);
            _lblDesde.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            _lblDesde.Name = "_lblDesde";
            _lblDesde.Size = new System.Drawing.Size(38, 15);
            _lblDesde.TabIndex = 0;
            _lblDesde.Text = "Desde:";
            // _dtDesde
            _dtDesde.EditValue = null;
            _dtDesde.Location = new System.Drawing.Point(44, 2);
            _dtDesde.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            _dtDesde.Name = "_dtDesde";
            _dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _dtDesde.Size = new System.Drawing.Size(116, 20);
            _dtDesde.TabIndex = 1;
            // _pnlHasta
            _pnlHasta.AutoSize = true;
            _pnlHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pnlHasta.Controls.Add(_lblHasta);
            _pnlHasta.Controls.Add(_dtHasta);
            _pnlHasta.Location = new System.Drawing.Point(178, 6);
            _pnlHasta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            _pnlHasta.Name = "_pnlHasta";
            _pnlHasta.Size = new System.Drawing.Size(158, 25);
            _pnlHasta.TabIndex = 1;
            _pnlHasta.WrapContents = false;
            // _lblHasta
            _lblHasta.Location = new System.Drawing.Point(0, 5);
            _lblHasta.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            _lblHasta.Name = "_lblHasta";
            _lblHasta.Size = new System.Drawing.Size(36, 15);
            _lblHasta.TabIndex = 0;
            _lblHasta.Text = "Hasta:";
            // _dtHasta
            _dtHasta.EditValue = null;
            _dtHasta.Location = new System.Drawing.Point(42, 2);
            _dtHasta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            _dtHasta.Name = "_dtHasta";
            _dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _dtHasta.Size = new System.Drawing.Size(116, 20);
            _dtHasta.TabIndex = 1;
            // _pnlAlcance
            _pnlAlcance.AutoSize = true;
            _pnlAlcance.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pnlAlcance.Controls.Add(_lblAlcance);
            _pnlAlcance.Controls.Add(_cboAlcance);
            _pnlAlcance.Location = new System.Drawing.Point(346, 6);
            _pnlAlcance.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            _pnlAlcance.Name = "_pnlAlcance";
            _pnlAlcance.Size = new System.Drawing.Size(316, 25);
            _pnlAlcance.TabIndex = 2;
            _pnlAlcance.WrapContents = false;
            // _lblAlcance
            _lblAlcance.Location = new System.Drawing.Point(0, 5);
            _lblAlcance.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            _lblAlcance.Name = "_lblAlcance";
            _lblAlcance.Size = new System.Drawing.Size(50, 15);
            _lblAlcance.TabIndex = 0;
            _lblAlcance.Text = "Alcance:";
            // _cboAlcance
            _cboAlcance.EditValue = "Sin el cobro a clientes";
            _cboAlcance.Location = new System.Drawing.Point(56, 2);
            _cboAlcance.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            _cboAlcance.Name = "_cboAlcance";
            _cboAlcance.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _cboAlcance.Properties.Items.AddRange(new object[] {
            "Sin el cobro a clientes",
            "Incluir también el cobro a clientes"});
            _cboAlcance.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cboAlcance.Size = new System.Drawing.Size(260, 20);
            _cboAlcance.TabIndex = 1;
            _cboAlcance.ToolTip = "El cobro a un cliente lo asienta la CONTABILIZACIÓN AUTOMÁTICA desde su fecha " +
                "de inicio (aquí se descarta). Inclúyalo aquí solo para meses anteriores a esa " +
                "fecha; con las dos cosas el mismo dinero quedaría registrado dos veces.";
            // _btnConsultar
            _btnConsultar.Location = new System.Drawing.Point(672, 8);
            _btnConsultar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            _btnConsultar.Name = "_btnConsultar";
            _btnConsultar.Size = new System.Drawing.Size(100, 23);
            _btnConsultar.TabIndex = 3;
            _btnConsultar.Text = TextoConsultar;
            _btnConsultar.Click += BtnConsultar_Click;
            // _btnRegistrar
            _btnRegistrar.Enabled = false;
            _btnRegistrar.Location = new System.Drawing.Point(780, 8);
            _btnRegistrar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            _btnRegistrar.Name = "_btnRegistrar";
            _btnRegistrar.Size = new System.Drawing.Size(120, 23);
            _btnRegistrar.TabIndex = 4;
            _btnRegistrar.Text = "Registrar pólizas";
            _btnRegistrar.Click += BtnRegistrar_Click;
            // _btnImprimir
            _btnImprimir.Enabled = false;
            _btnImprimir.Location = new System.Drawing.Point(8, 39);
            _btnImprimir.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            _btnImprimir.Name = "_btnImprimir";
            _btnImprimir.Size = new System.Drawing.Size(96, 23);
            _btnImprimir.TabIndex = 5;
            _btnImprimir.Text = "Imprimir…";
            _btnImprimir.Click += BtnImprimir_Click;
            // _split
            _split.Dock = System.Windows.Forms.DockStyle.Fill;
            _split.Horizontal = false;
            _split.Location = new System.Drawing.Point(0, 41);
            _split.Name = "_split";
            _split.Panel1.Controls.Add(_grpClientes);
            _split.Panel2.Controls.Add(_grpProveedores);
            _split.Size = new System.Drawing.Size(980, 469);
            _split.SplitterPosition = 240;
            _split.TabIndex = 1;
            // _grpClientes
            _grpClientes.Controls.Add(_gridCli);
            _grpClientes.Dock = System.Windows.Forms.DockStyle.Fill;
            _grpClientes.Location = new System.Drawing.Point(0, 0);
            _grpClientes.Name = "_grpClientes";
            _grpClientes.Size = new System.Drawing.Size(980, 240);
            _grpClientes.TabIndex = 0;
            _grpClientes.Text = "CLIENTES — cuentas por cobrar";
            // _gridCli
            _gridCli.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridCli.Location = new System.Drawing.Point(2, 23);
            _gridCli.MainView = _vistaCli;
            _gridCli.Name = "_gridCli";
            _gridCli.Size = new System.Drawing.Size(976, 215);
            _gridCli.TabIndex = 0;
            _gridCli.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            _vistaCli});
            // _vistaCli
            _vistaCli.GridControl = _gridCli;
            _vistaCli.Name = "_vistaCli";
            _vistaCli.OptionsBehavior.Editable = false;
            _vistaCli.OptionsView.ShowFooter = true;
            _vistaCli.OptionsView.ShowGroupPanel = false;
            // _grpProveedores
            _grpProveedores.Controls.Add(_gridProv);
            _grpProveedores.Dock = System.Windows.Forms.DockStyle.Fill;
            _grpProveedores.Location = new System.Drawing.Point(0, 0);
            _grpProveedores.Name = "_grpProveedores";
            _grpProveedores.Size = new System.Drawing.Size(980, 219);
            _grpProveedores.TabIndex = 0;
            _grpProveedores.Text = "PROVEEDORES — cuentas por pagar";
            // _gridProv
            _gridProv.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridProv.Location = new System.Drawing.Point(2, 23);
            _gridProv.MainView = _vistaProv;
            _gridProv.Name = "_gridProv";
            _gridProv.Size = new System.Drawing.Size(976, 194);
            _gridProv.TabIndex = 0;
            _gridProv.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            _vistaProv});
            // _vistaProv
            _vistaProv.GridControl = _gridProv;
            _vistaProv.Name = "_vistaProv";
            _vistaProv.OptionsBehavior.Editable = false;
            _vistaProv.OptionsView.ShowFooter = true;
            _vistaProv.OptionsView.ShowGroupPanel = false;
            // _pnlPie
            _pnlPie.Controls.Add(_memoAvisos);
            _pnlPie.Controls.Add(_lblEstado);
            _pnlPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            _pnlPie.Location = new System.Drawing.Point(0, 510);
            _pnlPie.Name = "_pnlPie";
            _pnlPie.Size = new System.Drawing.Size(980, 130);
            _pnlPie.TabIndex = 2;
            // _memoAvisos
            _memoAvisos.Dock = System.Windows.Forms.DockStyle.Fill;
            _memoAvisos.Location = new System.Drawing.Point(2, 24);
            _memoAvisos.Name = "_memoAvisos";
            _memoAvisos.Properties.ReadOnly = true;
            _memoAvisos.Properties.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            _memoAvisos.Size = new System.Drawing.Size(976, 104);
            _memoAvisos.TabIndex = 1;
            // _lblEstado
            _lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblEstado.Dock = System.Windows.Forms.DockStyle.Top;
            _lblEstado.Location = new System.Drawing.Point(2, 2);
            _lblEstado.Name = "_lblEstado";
            _lblEstado.Padding = new System.Windows.Forms.Padding(6, 4, 6, 0);
            _lblEstado.Size = new System.Drawing.Size(976, 22);
            _lblEstado.TabIndex = 0;
            _lblEstado.Text = TextoInstruccion;
            // FrmPolizasTerceros
            ClientSize = new System.Drawing.Size(980, 640);
            Controls.Add(_split);
            Controls.Add(_pnlPie);
            Controls.Add(_banda);
            MinimumSize = new System.Drawing.Size(560, 400);
            Name = "FrmPolizasTerceros";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Pólizas de clientes y proveedores";
            Load += FrmPolizasTerceros_Load;

            ((System.ComponentModel.ISupportInitialize)_razon.Properties).EndInit();
            _pnlRazon.ResumeLayout(false);
            _pnlRazon.PerformLayout();
            _banda.ResumeLayout(false);
            _banda.PerformLayout();
            _pnlDesde.ResumeLayout(false);
            _pnlDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).EndInit();
            _pnlHasta.ResumeLayout(false);
            _pnlHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).EndInit();
            _pnlAlcance.ResumeLayout(false);
            _pnlAlcance.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_cboAlcance.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_split.Panel1).EndInit();
            _split.Panel1.ResumeLayout(false);
            _split.Panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_split.Panel2).EndInit();
            _split.Panel2.ResumeLayout(false);
            _split.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_split).EndInit();
            _split.ResumeLayout(false);
            _split.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_grpClientes).EndInit();
            _grpClientes.ResumeLayout(false);
            _grpClientes.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_gridCli).EndInit();
            ((System.ComponentModel.ISupportInitialize)_vistaCli).EndInit();
            ((System.ComponentModel.ISupportInitialize)_grpProveedores).EndInit();
            _grpProveedores.ResumeLayout(false);
            _grpProveedores.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_gridProv).EndInit();
            ((System.ComponentModel.ISupportInitialize)_vistaProv).EndInit();
            ((System.ComponentModel.ISupportInitialize)_pnlPie).EndInit();
            _pnlPie.ResumeLayout(false);
            _pnlPie.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_memoAvisos.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
