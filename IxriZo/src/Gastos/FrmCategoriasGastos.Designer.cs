namespace IxriZo.Gastos;

partial class FrmCategoriasGastos
{
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.FlowLayoutPanel flpBarra;
    private DevExpress.XtraEditors.SimpleButton btnNueva;
    private DevExpress.XtraEditors.SimpleButton btnGuardar;
    private DevExpress.XtraEditors.SimpleButton btnActivar;
    private DevExpress.XtraEditors.SimpleButton btnEliminar;
    private DevExpress.XtraEditors.LabelControl lblAyuda;
    private DevExpress.XtraGrid.GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView view;
    private DevExpress.XtraGrid.Columns.GridColumn colNombre;
    private DevExpress.XtraEditors.Repository.RepositoryItemTextEdit rteNombre;
    private DevExpress.XtraGrid.Columns.GridColumn colEsFijo;
    private DevExpress.XtraGrid.Columns.GridColumn colAfectaUtilidad;
    private DevExpress.XtraGrid.Columns.GridColumn colOrden;
    private DevExpress.XtraGrid.Columns.GridColumn colActivo;
    // Clasificación DIOT por categoría
    private DevExpress.XtraGrid.Columns.GridColumn colTipoDiot;
    private DevExpress.XtraGrid.Columns.GridColumn colNaturalezaDiot;
    private DevExpress.XtraEditors.Repository.RepositoryItemImageComboBox ricNaturalezaDiot;
    private DevExpress.XtraEditors.Repository.RepositoryItemImageComboBox ricTipoDiot;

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
        btnActivar = new DevExpress.XtraEditors.SimpleButton();
        btnEliminar = new DevExpress.XtraEditors.SimpleButton();
        lblAyuda = new DevExpress.XtraEditors.LabelControl();
        grid = new DevExpress.XtraGrid.GridControl();
        view = new DevExpress.XtraGrid.Views.Grid.GridView();
        colNombre = new DevExpress.XtraGrid.Columns.GridColumn();
        rteNombre = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
        colEsFijo = new DevExpress.XtraGrid.Columns.GridColumn();
        colAfectaUtilidad = new DevExpress.XtraGrid.Columns.GridColumn();
        colOrden = new DevExpress.XtraGrid.Columns.GridColumn();
        colActivo = new DevExpress.XtraGrid.Columns.GridColumn();
        colTipoDiot = new DevExpress.XtraGrid.Columns.GridColumn();
        ricTipoDiot = new DevExpress.XtraEditors.Repository.RepositoryItemImageComboBox();
        colNaturalezaDiot = new DevExpress.XtraGrid.Columns.GridColumn();
        ricNaturalezaDiot = new DevExpress.XtraEditors.Repository.RepositoryItemImageComboBox();
        flpBarra.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        ((System.ComponentModel.ISupportInitialize)rteNombre).BeginInit();
        ((System.ComponentModel.ISupportInitialize)ricTipoDiot).BeginInit();
        ((System.ComponentModel.ISupportInitialize)ricNaturalezaDiot).BeginInit();
        SuspendLayout();
        // barra de acciones
        flpBarra.AutoSize = true;
        flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpBarra.Controls.Add(btnNueva);
        flpBarra.Controls.Add(btnGuardar);
        flpBarra.Controls.Add(btnActivar);
        flpBarra.Controls.Add(btnEliminar);
        flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
        flpBarra.Name = "flpBarra";
        flpBarra.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
        flpBarra.TabIndex = 0;
        //
        // btnNueva
        //
        btnNueva.Enabled = false; // se habilita al cargar el catálogo
        btnNueva.Name = "btnNueva";
        btnNueva.Size = new System.Drawing.Size(90, 30);
        btnNueva.TabIndex = 0;
        btnNueva.Text = "Nueva";
        btnNueva.Click += new System.EventHandler(BtnNueva_Click);
        //
        // btnGuardar
        //
        btnGuardar.Enabled = false; // se habilita al cargar el catálogo
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(130, 30);
        btnGuardar.TabIndex = 1;
        btnGuardar.Text = "Guardar cambios";
        btnGuardar.Click += new System.EventHandler(BtnGuardar_Click);
        //
        // btnActivar
        //
        btnActivar.Enabled = false; // se habilita al cargar el catálogo
        btnActivar.Name = "btnActivar";
        btnActivar.Size = new System.Drawing.Size(150, 30);
        btnActivar.TabIndex = 2;
        btnActivar.Text = "Activar / desactivar";
        btnActivar.Click += new System.EventHandler(BtnActivar_Click);
        //
        // btnEliminar
        //
        btnEliminar.Enabled = false; // se habilita al cargar el catálogo
        btnEliminar.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
        btnEliminar.Name = "btnEliminar";
        btnEliminar.Size = new System.Drawing.Size(90, 30);
        btnEliminar.TabIndex = 3;
        btnEliminar.Text = "Eliminar";
        btnEliminar.Click += new System.EventHandler(BtnEliminar_Click);
        //
        // lblAyuda
        //
        lblAyuda.Appearance.Options.UseTextOptions = true;
        lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblAyuda.Dock = System.Windows.Forms.DockStyle.Top;
        lblAyuda.Name = "lblAyuda";
        lblAyuda.Padding = new System.Windows.Forms.Padding(10, 2, 10, 6);
        lblAyuda.TabIndex = 1;
        lblAyuda.Text = "Desmarque «Resta en utilidad» para lo que NO es gasto: bóveda, préstamos, mercancía.";
        //
        // grid
        //
        grid.Dock = System.Windows.Forms.DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] { rteNombre, ricTipoDiot, ricNaturalezaDiot });
        grid.TabIndex = 2;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        //
        // view
        //
        view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colNombre, colEsFijo, colAfectaUtilidad, colOrden, colActivo, colTipoDiot, colNaturalezaDiot });
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsView.ShowGroupPanel = false;
        view.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(view_FocusedRowChanged);
        //
        // colNombre
        //
        colNombre.Caption = "Categoría";
        colNombre.ColumnEdit = rteNombre;
        colNombre.FieldName = "Nombre";
        colNombre.Name = "colNombre";
        colNombre.Visible = true;
        colNombre.VisibleIndex = 0;
        colNombre.Width = 220;
        //
        // rteNombre — máximo 80 caracteres
        //
        rteNombre.AutoHeight = false;
        rteNombre.MaxLength = 80;
        rteNombre.Name = "rteNombre";
        //
        // colEsFijo
        //
        colEsFijo.Caption = "Fijo";
        colEsFijo.FieldName = "EsFijo";
        colEsFijo.Name = "colEsFijo";
        colEsFijo.Visible = true;
        colEsFijo.VisibleIndex = 1;
        colEsFijo.Width = 60;
        //
        // colAfectaUtilidad
        //
        colAfectaUtilidad.Caption = "Resta en utilidad";
        colAfectaUtilidad.FieldName = "AfectaUtilidad";
        colAfectaUtilidad.Name = "colAfectaUtilidad";
        colAfectaUtilidad.Visible = true;
        colAfectaUtilidad.VisibleIndex = 2;
        colAfectaUtilidad.Width = 120;
        //
        // colOrden
        //
        colOrden.Caption = "Orden";
        colOrden.FieldName = "Orden";
        colOrden.Name = "colOrden";
        colOrden.Visible = true;
        colOrden.VisibleIndex = 3;
        colOrden.Width = 60;
        //
        // colActivo
        //
        colActivo.Caption = "Activa";
        colActivo.FieldName = "Activo";
        colActivo.Name = "colActivo";
        colActivo.Visible = true;
        colActivo.VisibleIndex = 4;
        colActivo.Width = 60;
        //
        // colTipoDiot
        //
        colTipoDiot.Caption = "Tipo de operación (DIOT)";
        colTipoDiot.ColumnEdit = ricTipoDiot;
        colTipoDiot.FieldName = "TipoOperacionDiot";
        colTipoDiot.Name = "colTipoDiot";
        colTipoDiot.Visible = true;
        colTipoDiot.VisibleIndex = 5;
        colTipoDiot.Width = 220;
        //
        // ricTipoDiot
        //
        ricTipoDiot.AutoHeight = false;
        ricTipoDiot.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        ricTipoDiot.Name = "ricTipoDiot";
        ricTipoDiot.NullText = "85 · Otros (sin elegir)";
        //
        // colNaturalezaDiot
        //
        colNaturalezaDiot.Caption = "Naturaleza ante el IVA (DIOT)";
        colNaturalezaDiot.ColumnEdit = ricNaturalezaDiot;
        colNaturalezaDiot.FieldName = "NaturalezaIvaDiot";
        colNaturalezaDiot.Name = "colNaturalezaDiot";
        colNaturalezaDiot.Visible = true;
        colNaturalezaDiot.VisibleIndex = 6;
        colNaturalezaDiot.Width = 240;
        // ricNaturalezaDiot — Normal no lleva marca
        //
        ricNaturalezaDiot.AutoHeight = false;
        ricNaturalezaDiot.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        ricNaturalezaDiot.Name = "ricNaturalezaDiot";
        ricNaturalezaDiot.NullText = "Normal (por la tasa de su IVA)";
        //
        // FrmCategoriasGastos
        //
        ClientSize = new System.Drawing.Size(880, 520);
        Controls.Add(grid);
        Controls.Add(lblAyuda);
        Controls.Add(flpBarra);
        Name = "FrmCategoriasGastos";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = Titulo;
        Load += new System.EventHandler(FrmCategoriasGastos_Load);
        flpBarra.ResumeLayout(false);
        flpBarra.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        ((System.ComponentModel.ISupportInitialize)rteNombre).EndInit();
        ((System.ComponentModel.ISupportInitialize)ricTipoDiot).EndInit();
        ((System.ComponentModel.ISupportInitialize)ricNaturalezaDiot).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
