using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Restaurante;

public sealed partial class FrmObservacionesRapidas
{
    private System.ComponentModel.IContainer? components;
    private DevExpress.XtraGrid.GridControl _grid = null!;
    private DevExpress.XtraGrid.Views.Grid.GridView _view = null!;
    private System.Windows.Forms.FlowLayoutPanel flpPie = null!;
    private DevExpress.XtraEditors.SimpleButton btnCerrar = null!;
    private DevExpress.XtraEditors.SimpleButton btnGuardar = null!;
    private DevExpress.XtraEditors.SimpleButton btnObligatorias = null!;
    private DevExpress.XtraEditors.SimpleButton btnAlcance = null!;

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
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new GridView();
        flpPie = new System.Windows.Forms.FlowLayoutPanel();
        btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        btnObligatorias = new DevExpress.XtraEditors.SimpleButton();
        btnAlcance = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
        flpPie.SuspendLayout();
        SuspendLayout();
        // 
        // _grid
        // 
        _grid.Dock = System.Windows.Forms.DockStyle.Fill;
        _grid.Location = new System.Drawing.Point(0, 0);
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.Size = new System.Drawing.Size(640, 360);
        _grid.TabIndex = 0;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
        // 
        // _view
        // 
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.AllowDeleteRows = DevExpress.Utils.DefaultBoolean.False;
        _view.OptionsView.NewItemRowPosition = NewItemRowPosition.Bottom;
        _view.OptionsView.ShowGroupPanel = false;
        // 
        // flpPie
        // 
        flpPie.AutoSize = true;
        flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpPie.Controls.Add(btnCerrar);
        flpPie.Controls.Add(btnGuardar);
        flpPie.Controls.Add(btnObligatorias);
        flpPie.Controls.Add(btnAlcance);
        flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flpPie.Name = "flpPie";
        flpPie.Padding = new System.Windows.Forms.Padding(6, 4, 6, 6);
        flpPie.Size = new System.Drawing.Size(640, 60);
        flpPie.TabIndex = 1;
        // 
        // btnCerrar
        // 
        btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCerrar.Margin = new System.Windows.Forms.Padding(4);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(100, 44);
        btnCerrar.TabIndex = 3;
        btnCerrar.Text = "Cerrar";
        // 
        // btnGuardar
        // 
        btnGuardar.Margin = new System.Windows.Forms.Padding(4);
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(120, 44);
        btnGuardar.TabIndex = 2;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += btnGuardar_Click;
        // 
        // btnObligatorias
        //
        btnObligatorias.Margin = new System.Windows.Forms.Padding(4);
        btnObligatorias.Name = "btnObligatorias";
        btnObligatorias.Size = new System.Drawing.Size(180, 44);
        btnObligatorias.TabIndex = 1;
        btnObligatorias.Text = "Dónde es obligatoria…";
        btnObligatorias.Click += btnObligatorias_Click;
        // 
        // btnAlcance
        // 
        btnAlcance.Margin = new System.Windows.Forms.Padding(4);
        btnAlcance.Name = "btnAlcance";
        btnAlcance.Size = new System.Drawing.Size(180, 44);
        btnAlcance.TabIndex = 0;
        btnAlcance.Text = "Alcance de la frase…";
        btnAlcance.Click += btnAlcance_Click;
        // 
        // FrmObservacionesRapidas
        // 
        CancelButton = btnCerrar;
        ClientSize = new System.Drawing.Size(660, 420);
        Controls.Add(_grid);
        Controls.Add(flpPie);
        MinimumSize = new System.Drawing.Size(480, 320);
        Name = "FrmObservacionesRapidas";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Observaciones rápidas de la comanda";
        Load += FrmObservacionesRapidas_Load;
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_view).EndInit();
        flpPie.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
