namespace IxriZo.Lavanderia;

partial class FrmArticulosComoServicio
{
    private System.ComponentModel.IContainer components = null;

    private DevExpress.XtraEditors.LabelControl _lblAyuda;
    private DevExpress.XtraGrid.GridControl _grid;
    private DevExpress.XtraGrid.Views.Grid.GridView _view;
    private FlowLayoutPanel _flpPie;
    private DevExpress.XtraEditors.SimpleButton _btnCancelar;
    private DevExpress.XtraEditors.SimpleButton _btnAgregar;
    private DevExpress.XtraEditors.LabelControl _lblSeleccion;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this._lblAyuda = new DevExpress.XtraEditors.LabelControl();
        this._grid = new DevExpress.XtraGrid.GridControl();
        this._view = new DevExpress.XtraGrid.Views.Grid.GridView();
        this._flpPie = new FlowLayoutPanel();
        this._btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        this._btnAgregar = new DevExpress.XtraEditors.SimpleButton();
        this._lblSeleccion = new DevExpress.XtraEditors.LabelControl();
        ((System.ComponentModel.ISupportInitialize)this._grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this._view).BeginInit();
        this._flpPie.SuspendLayout();
        this.SuspendLayout();
        //
        // _lblAyuda
        //
        this._lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Default;
        this._lblAyuda.Appearance!.Options.UseTextOptions = true;
        this._lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this._lblAyuda.Dock = DockStyle.Top;
        this._lblAyuda.Location = new Point(0, 0);
        this._lblAyuda.Name = "_lblAyuda";
        this._lblAyuda.Padding = new Padding(12, 10, 12, 8);
        this._lblAyuda.Size = new Size(760, 52);
        this._lblAyuda.TabIndex = 0;
        this._lblAyuda.Text = "Marque los artículos que ya tiene en el catálogo y que se cobran en la lavandería. " +
                              "Cada uno se agrega como servicio con su mismo nombre y, mientras no le capture escalones, " +
                              "cobra su precio de lista. Lo que se pesa nace por kilo; lo demás, por pieza.";
        //
        // _grid
        //
        this._grid.Dock = DockStyle.Fill;
        this._grid.Location = new Point(0, 52);
        this._grid.MainView = this._view;
        this._grid.Name = "_grid";
        this._grid.Size = new Size(760, 408);
        this._grid.TabIndex = 1;
        this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });
        //
        // _view
        //
        this._view.GridControl = this._grid;
        this._view.Name = "_view";
        this._view.OptionsBehavior.Editable = false;
        this._view.OptionsFind.AlwaysVisible = true;
        this._view.OptionsFind.FindNullPrompt = "Buscar por clave o nombre…";
        this._view.OptionsSelection.MultiSelect = true;
        this._view.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.CheckBoxRowSelect;
        this._view.OptionsView.ShowGroupPanel = false;
        this._view.SelectionChanged += View_SelectionChanged;
        //
        // _flpPie
        //
        this._flpPie.AutoSize = true;
        this._flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        this._flpPie.Controls.Add(this._btnCancelar);
        this._flpPie.Controls.Add(this._btnAgregar);
        this._flpPie.Controls.Add(this._lblSeleccion);
        this._flpPie.Dock = DockStyle.Bottom;
        this._flpPie.FlowDirection = FlowDirection.RightToLeft;
        this._flpPie.Location = new Point(0, 460);
        this._flpPie.Name = "_flpPie";
        this._flpPie.Padding = new Padding(8, 6, 8, 6);
        this._flpPie.Size = new Size(760, 48);
        this._flpPie.TabIndex = 2;
        //
        // _btnCancelar
        //
        this._btnCancelar.DialogResult = DialogResult.Cancel;
        this._btnCancelar.Name = "_btnCancelar";
        this._btnCancelar.Size = new Size(100, 30);
        this._btnCancelar.TabIndex = 1;
        this._btnCancelar.Text = "Cancelar";
        //
        // _btnAgregar
        //
        this._btnAgregar.Enabled = false;
        this._btnAgregar.Name = "_btnAgregar";
        this._btnAgregar.Size = new Size(200, 30);
        this._btnAgregar.TabIndex = 0;
        this._btnAgregar.Text = "Agregar como servicios";
        this._btnAgregar.Click += BtnAgregar_Click;
        //
        // _lblSeleccion
        //
        this._lblSeleccion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this._lblSeleccion.Margin = new Padding(3, 9, 12, 3);
        this._lblSeleccion.Name = "_lblSeleccion";
        this._lblSeleccion.Size = new Size(300, 18);
        this._lblSeleccion.TabIndex = 2;
        this._lblSeleccion.Text = "Ninguno marcado";
        //
        // FrmArticulosComoServicio
        //
        this.CancelButton = this._btnCancelar;
        this.ClientSize = new Size(760, 508);
        this.Controls.Add(this._grid);
        this.Controls.Add(this._lblAyuda);
        this.Controls.Add(this._flpPie);
        this.MinimizeBox = false;
        this.MinimumSize = new Size(560, 380);
        this.Name = "FrmArticulosComoServicio";
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = "Agregar artículos existentes como servicios";
        this.Load += FrmArticulosComoServicio_Load;
        ((System.ComponentModel.ISupportInitialize)this._grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)this._view).EndInit();
        this._flpPie.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
