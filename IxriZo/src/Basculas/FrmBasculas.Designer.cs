namespace IxriZo.Basculas;

partial class FrmBasculas
{
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.FlowLayoutPanel flpBarra;
    private DevExpress.XtraEditors.SimpleButton btnNueva;
    private DevExpress.XtraEditors.SimpleButton btnGuardar;
    private DevExpress.XtraEditors.SimpleButton btnAlternar;
    private DevExpress.XtraEditors.SimpleButton btnEliminar;
    private DevExpress.XtraEditors.SimpleButton btnModelos;
    private DevExpress.XtraEditors.LabelControl lblAyuda;
    private DevExpress.XtraGrid.GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView view;
    private DevExpress.XtraGrid.Columns.GridColumn colNombre;
    private DevExpress.XtraGrid.Columns.GridColumn colModelo;
    private DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit rleModelo;
    private DevExpress.XtraGrid.Columns.GridColumn colCapacidad;
    private DevExpress.XtraGrid.Columns.GridColumn colIp;
    private DevExpress.XtraGrid.Columns.GridColumn colPuerto;
    private DevExpress.XtraGrid.Columns.GridColumn colFiltroDepto;
    private DevExpress.XtraGrid.Columns.GridColumn colOrden;
    private DevExpress.XtraGrid.Columns.GridColumn colActivo;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        flpBarra = new System.Windows.Forms.FlowLayoutPanel();
        btnNueva = new DevExpress.XtraEditors.SimpleButton();
        btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        btnAlternar = new DevExpress.XtraEditors.SimpleButton();
        btnEliminar = new DevExpress.XtraEditors.SimpleButton();
        btnModelos = new DevExpress.XtraEditors.SimpleButton();
        lblAyuda = new DevExpress.XtraEditors.LabelControl();
        grid = new DevExpress.XtraGrid.GridControl();
        view = new DevExpress.XtraGrid.Views.Grid.GridView();
        colNombre = new DevExpress.XtraGrid.Columns.GridColumn();
        colModelo = new DevExpress.XtraGrid.Columns.GridColumn();
        rleModelo = new DevExpress.XtraEditors.Repository.RepositoryItemLookUpEdit();
        colCapacidad = new DevExpress.XtraGrid.Columns.GridColumn();
        colIp = new DevExpress.XtraGrid.Columns.GridColumn();
        colPuerto = new DevExpress.XtraGrid.Columns.GridColumn();
        colFiltroDepto = new DevExpress.XtraGrid.Columns.GridColumn();
        colOrden = new DevExpress.XtraGrid.Columns.GridColumn();
        colActivo = new DevExpress.XtraGrid.Columns.GridColumn();
        flpBarra.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        ((System.ComponentModel.ISupportInitialize)rleModelo).BeginInit();
        SuspendLayout();
        //
        // flpBarra
        //
        flpBarra.AutoSize = true;
        flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpBarra.Controls.Add(btnNueva);
        flpBarra.Controls.Add(btnGuardar);
        flpBarra.Controls.Add(btnAlternar);
        flpBarra.Controls.Add(btnEliminar);
        flpBarra.Controls.Add(btnModelos);
        flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
        flpBarra.Name = "flpBarra";
        flpBarra.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
        flpBarra.TabIndex = 0;
        //
        // btnNueva
        //
        btnNueva.Enabled = false;
        btnNueva.Name = "btnNueva";
        btnNueva.Size = new System.Drawing.Size(90, 28);
        btnNueva.TabIndex = 0;
        btnNueva.Text = "Nueva";
        btnNueva.Click += new System.EventHandler(btnNueva_Click);
        //
        // btnGuardar
        //
        btnGuardar.Enabled = false;
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(130, 28);
        btnGuardar.TabIndex = 1;
        btnGuardar.Text = "Guardar cambios";
        btnGuardar.Click += new System.EventHandler(btnGuardar_Click);
        //
        // btnAlternar
        //
        btnAlternar.Enabled = false;
        btnAlternar.Name = "btnAlternar";
        btnAlternar.Size = new System.Drawing.Size(150, 28);
        btnAlternar.TabIndex = 2;
        btnAlternar.Text = "Activar / desactivar";
        btnAlternar.Click += new System.EventHandler(btnAlternar_Click);
        //
        // btnEliminar
        //
        btnEliminar.Enabled = false;
        btnEliminar.Name = "btnEliminar";
        btnEliminar.Size = new System.Drawing.Size(90, 28);
        btnEliminar.TabIndex = 3;
        btnEliminar.Text = "Eliminar";
        btnEliminar.Click += new System.EventHandler(btnEliminar_Click);
        //
        // btnModelos
        //
        btnModelos.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
        btnModelos.Name = "btnModelos";
        btnModelos.Size = new System.Drawing.Size(100, 28);
        btnModelos.TabIndex = 4;
        btnModelos.Text = "Modelos…";
        btnModelos.Click += new System.EventHandler(btnModelos_Click);
        //
        // lblAyuda
        //
        lblAyuda.Appearance.Options.UseTextOptions = true;
        lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblAyuda.Dock = System.Windows.Forms.DockStyle.Top;
        lblAyuda.Name = "lblAyuda";
        lblAyuda.Padding = new System.Windows.Forms.Padding(10, 0, 10, 6);
        lblAyuda.TabIndex = 1;
        lblAyuda.Text = "El modelo trae la capacidad de PLUs y el formato del archivo.";
        //
        // grid
        //
        grid.Dock = System.Windows.Forms.DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] { rleModelo });
        grid.TabIndex = 2;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        //
        // view
        //
        view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colNombre, colModelo, colCapacidad, colIp, colPuerto, colFiltroDepto, colOrden, colActivo });
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsView.ColumnAutoWidth = true;
        view.OptionsView.ShowGroupPanel = false;
        view.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(view_FocusedRowChanged);
        //
        // colNombre
        //
        colNombre.Caption = "Nombre";
        colNombre.FieldName = "Nombre";
        colNombre.Name = "colNombre";
        colNombre.Visible = true;
        colNombre.VisibleIndex = 0;
        colNombre.Width = 160;
        //
        // colModelo
        //
        colModelo.Caption = "Marca / modelo / versión";
        colModelo.ColumnEdit = rleModelo;
        colModelo.FieldName = "IdModelo";
        colModelo.Name = "colModelo";
        colModelo.Visible = true;
        colModelo.VisibleIndex = 1;
        colModelo.Width = 220;
        //
        // rleModelo
        //
        rleModelo.AutoHeight = false;
        rleModelo.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        rleModelo.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Descripcion", "Marca / modelo / versión"),
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("CapacidadPlus", "PLUs que caben") });
        rleModelo.DisplayMember = "Descripcion";
        rleModelo.Name = "rleModelo";
        rleModelo.NullText = "(sin modelo)";
        rleModelo.ValueMember = "IdModelo";
        //
        // colCapacidad
        //
        colCapacidad.Caption = "PLUs que caben";
        colCapacidad.FieldName = "CapacidadPlus";
        colCapacidad.Name = "colCapacidad";
        colCapacidad.OptionsColumn.AllowEdit = false;
        colCapacidad.Visible = true;
        colCapacidad.VisibleIndex = 2;
        colCapacidad.Width = 90;
        //
        // colIp
        //
        colIp.Caption = "Dirección IP";
        colIp.FieldName = "Ip";
        colIp.Name = "colIp";
        colIp.Visible = true;
        colIp.VisibleIndex = 3;
        colIp.Width = 120;
        //
        // colPuerto
        //
        colPuerto.Caption = "Puerto";
        colPuerto.FieldName = "Puerto";
        colPuerto.Name = "colPuerto";
        colPuerto.Visible = true;
        colPuerto.VisibleIndex = 4;
        colPuerto.Width = 70;
        //
        // colFiltroDepto
        //
        colFiltroDepto.Caption = "Solo este departamento";
        colFiltroDepto.FieldName = "FiltroDepto";
        colFiltroDepto.Name = "colFiltroDepto";
        colFiltroDepto.Visible = true;
        colFiltroDepto.VisibleIndex = 5;
        colFiltroDepto.Width = 170;
        //
        // colOrden
        //
        colOrden.Caption = "Orden";
        colOrden.FieldName = "Orden";
        colOrden.Name = "colOrden";
        colOrden.Visible = true;
        colOrden.VisibleIndex = 6;
        colOrden.Width = 60;
        //
        // colActivo
        //
        colActivo.Caption = "Activa";
        colActivo.FieldName = "Activo";
        colActivo.Name = "colActivo";
        colActivo.Visible = true;
        colActivo.VisibleIndex = 7;
        colActivo.Width = 60;
        //
        // FrmBasculas
        //
        ClientSize = new System.Drawing.Size(1000, 540);
        Controls.Add(grid);
        Controls.Add(lblAyuda);
        Controls.Add(flpBarra);
        Name = "FrmBasculas";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Básculas etiquetadoras";
        Load += new System.EventHandler(FrmBasculas_Load);
        flpBarra.ResumeLayout(false);
        flpBarra.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        ((System.ComponentModel.ISupportInitialize)rleModelo).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
