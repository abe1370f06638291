namespace IxriZo.Inventario;

partial class FrmSurtirOrden
{
    private System.ComponentModel.IContainer? components;

    private DevExpress.XtraGrid.GridControl _grid = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView _view = null!;
    private DevExpress.XtraEditors.PanelControl pie = null!;
    private DevExpress.XtraEditors.LabelControl _lblResumen = null!;
    private System.Windows.Forms.TableLayoutPanel botones = null!;
    private DevExpress.XtraEditors.SimpleButton _btnImprimir = null!;
    private DevExpress.XtraEditors.SimpleButton _btnSurtir = null!;
    private DevExpress.XtraEditors.SimpleButton btnCancelar = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new DevExpress.XtraGrid.Views.Grid.GridView();
        pie = new DevExpress.XtraEditors.PanelControl();
        _lblResumen = new DevExpress.XtraEditors.LabelControl();
        botones = new System.Windows.Forms.TableLayoutPanel();
        _btnImprimir = new DevExpress.XtraEditors.SimpleButton();
        _btnSurtir = new DevExpress.XtraEditors.SimpleButton();
        btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
        ((System.ComponentModel.ISupportInitialize)pie).BeginInit();
        pie.SuspendLayout();
        botones.SuspendLayout();
        SuspendLayout();

        _grid.Dock = System.Windows.Forms.DockStyle.Fill;
        _grid.Location = new System.Drawing.Point(0, 0);
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.Size = new System.Drawing.Size(940, 444);
        _grid.TabIndex = 0;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsView.ShowGroupPanel = false;
        _view.RowStyle += View_RowStyle;
        _view.CellValueChanged += View_CellValueChanged;

        pie.Controls.Add(_lblResumen);
        pie.Controls.Add(botones);
        pie.Dock = System.Windows.Forms.DockStyle.Bottom;
        pie.Location = new System.Drawing.Point(0, 444);
        pie.Name = "pie";
        pie.Size = new System.Drawing.Size(940, 76);
        pie.TabIndex = 1;

        _lblResumen.Appearance.Options.UseTextOptions = true;
        _lblResumen.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        _lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        _lblResumen.Dock = System.Windows.Forms.DockStyle.Fill;
        _lblResumen.Location = new System.Drawing.Point(2, 2);
        _lblResumen.Name = "_lblResumen";
        _lblResumen.Padding = new System.Windows.Forms.Padding(8, 6, 4, 4);
        _lblResumen.Size = new System.Drawing.Size(692, 72);
        _lblResumen.TabIndex = 0;

        botones.BackColor = System.Drawing.Color.Transparent;
        botones.ColumnCount = 2;
        botones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        botones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        botones.Controls.Add(_btnImprimir, 0, 0);
        botones.Controls.Add(_btnSurtir, 1, 0);
        botones.Controls.Add(btnCancelar, 1, 1);
        botones.Dock = System.Windows.Forms.DockStyle.Right;
        botones.Location = new System.Drawing.Point(694, 2);
        botones.Name = "botones";
        botones.Padding = new System.Windows.Forms.Padding(2);
        botones.RowCount = 2;
        botones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
        botones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
        botones.Size = new System.Drawing.Size(244, 72);
        botones.TabIndex = 1;

        _btnImprimir.Dock = System.Windows.Forms.DockStyle.Fill;
        _btnImprimir.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
        _btnImprimir.Name = "_btnImprimir";
        _btnImprimir.Size = new System.Drawing.Size(110, 28);
        _btnImprimir.TabIndex = 0;
        _btnImprimir.Text = "Imprimir lista";
        _btnImprimir.Click += BtnImprimir_Click;

        _btnSurtir.Dock = System.Windows.Forms.DockStyle.Fill;
        _btnSurtir.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
        _btnSurtir.Name = "_btnSurtir";
        _btnSurtir.Size = new System.Drawing.Size(200, 28);
        _btnSurtir.TabIndex = 1;
        _btnSurtir.Text = "Surtir y generar traspaso";
        _btnSurtir.Click += BtnSurtir_Click;

        btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancelar.Dock = System.Windows.Forms.DockStyle.Fill;
        btnCancelar.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(110, 28);
        btnCancelar.TabIndex = 2;
        btnCancelar.Text = "Cerrar";

        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(940, 520);
        Controls.Add(_grid);
        Controls.Add(pie);
        MinimumSize = new System.Drawing.Size(760, 380);
        Name = "FrmSurtirOrden";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Surtir la orden";
        Load += FrmSurtirOrden_Load;

        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_view).EndInit();
        ((System.ComponentModel.ISupportInitialize)pie).EndInit();
        pie.ResumeLayout(false);
        botones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
