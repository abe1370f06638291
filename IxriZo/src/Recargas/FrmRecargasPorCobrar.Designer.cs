using DevExpress.Utils;
using DevExpress.XtraEditors;

namespace IxriZo.Recargas;

partial class FrmRecargasPorCobrar
{
    private System.ComponentModel.IContainer? components = null;
    private LabelControl lblExplicacion;
    private CheckEdit chkAclaradas;
    private DevExpress.XtraGrid.GridControl _grid;
    private DevExpress.XtraGrid.Views.Grid.GridView _view;
    private FlowLayoutPanel flpBotones;
    private SimpleButton btnCerrar;
    private SimpleButton btnCobrar;
    private SimpleButton btnAclarar;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblExplicacion = new LabelControl();
        chkAclaradas = new CheckEdit();
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new DevExpress.XtraGrid.Views.Grid.GridView();
        flpBotones = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnCobrar = new SimpleButton();
        btnAclarar = new SimpleButton();
        ((System.ComponentModel.ISupportInitialize)chkAclaradas.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // lblExplicacion
        //
        lblExplicacion.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblExplicacion.Appearance.Options.UseTextOptions = true;
        lblExplicacion.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblExplicacion.Dock = DockStyle.Top;
        lblExplicacion.Name = "lblExplicacion";
        lblExplicacion.Padding = new Padding(0, 0, 0, 8);
        lblExplicacion.Size = new Size(876, 44);
        lblExplicacion.TabIndex = 0;
        lblExplicacion.Text = "Recargas y pagos de servicio de esta terminal que ningún ticket ha cobrado. La columna «Qué hacer» dice cómo se resuelve cada una.";
        //
        // chkAclaradas
        //
        chkAclaradas.Dock = DockStyle.Top;
        chkAclaradas.Name = "chkAclaradas";
        chkAclaradas.Properties.Caption = "Ver también las aclaradas como no realizadas (para corregir una aclaración)";
        chkAclaradas.Size = new Size(876, 24);
        chkAclaradas.TabIndex = 1;
        chkAclaradas.CheckedChanged += chkAclaradas_CheckedChanged;
        //
        // _grid
        //
        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.TabIndex = 2;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
        //
        // _view
        //
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = false;
        _view.OptionsView.ShowGroupPanel = false;
        _view.OptionsSelection.MultiSelect = false;
        _view.DoubleClick += _view_DoubleClick;
        //
        // flpBotones
        //
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Controls.Add(btnCobrar);
        flpBotones.Controls.Add(btnAclarar);
        flpBotones.Dock = DockStyle.Bottom;
        flpBotones.FlowDirection = FlowDirection.RightToLeft;
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new Padding(0, 6, 0, 0);
        flpBotones.Size = new Size(876, 60);
        flpBotones.TabIndex = 3;
        flpBotones.WrapContents = false;
        //
        // btnCerrar
        //
        btnCerrar.DialogResult = DialogResult.Cancel;
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(120, 48);
        btnCerrar.TabIndex = 2;
        btnCerrar.Text = "Cerrar";
        //
        // btnCobrar
        //
        btnCobrar.Enabled = false;
        btnCobrar.Name = "btnCobrar";
        btnCobrar.Size = new Size(220, 48);
        btnCobrar.TabIndex = 0;
        btnCobrar.Text = "Cobrar en este ticket";
        btnCobrar.Click += btnCobrar_Click;
        //
        // btnAclarar
        //
        btnAclarar.Enabled = false;
        btnAclarar.Name = "btnAclarar";
        btnAclarar.Size = new Size(160, 48);
        btnAclarar.TabIndex = 1;
        btnAclarar.Text = "Aclarar…";
        btnAclarar.Click += btnAclarar_Click;
        //
        // FrmRecargasPorCobrar
        //
        AutoScaleDimensions = new SizeF(7F, 16F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCerrar;
        ClientSize = new Size(900, 480);
        Controls.Add(_grid);
        Controls.Add(chkAclaradas);
        Controls.Add(lblExplicacion);
        Controls.Add(flpBotones);
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new Size(640, 360);
        Name = "FrmRecargasPorCobrar";
        Padding = new Padding(12);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Recargas pendientes de cobrar o aclarar";
        Load += FrmRecargasPorCobrar_Load;
        ((System.ComponentModel.ISupportInitialize)chkAclaradas.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_view).EndInit();
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
