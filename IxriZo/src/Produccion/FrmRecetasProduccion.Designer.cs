namespace IxriZo.Produccion;

partial class FrmRecetasProduccion
{
    private System.ComponentModel.IContainer components = null!;

    private System.Windows.Forms.FlowLayoutPanel flpProducto;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaPT;
    private DevExpress.XtraEditors.LabelControl lblClavePT;
    private DevExpress.XtraEditors.TextEdit txtPT;
    private DevExpress.XtraEditors.SimpleButton btnBuscar;
    private DevExpress.XtraEditors.SimpleButton btnSembrar;
    private DevExpress.XtraEditors.SimpleButton btnImportarTodas;
    private DevExpress.XtraEditors.LabelControl lblPT;
    private System.Windows.Forms.FlowLayoutPanel flpReceta;
    private System.Windows.Forms.TableLayoutPanel tlpCdaldaZambre;
    private DevExpress.XtraEditors.LabelControl lblNombre;
    private DevExpress.XtraEditors.TextEdit txtNombre;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaRend;
    private DevExpress.XtraEditors.LabelControl lblRend;
    private DevExpress.XtraEditors.SpinEdit spnRend;
    private System.Windows.Forms.FlowLayoutPanel flpInsumo;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaInsumo;
    private DevExpress.XtraEditors.LabelControl lblInsumo;
    private DevExpress.XtraEditors.TextEdit txtInsumo;
    private DevExpress.XtraEditors.SimpleButton btnAgregar;
    private DevExpress.XtraEditors.SimpleButton btnSub;
    private DevExpress.XtraEditors.SimpleButton btnQuitar;
    private System.Windows.Forms.DataGridView grid;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private DevExpress.XtraEditors.SimpleButton btnOperaciones;
    private DevExpress.XtraEditors.SimpleButton btnVersiones;
    private DevExpress.XtraEditors.SimpleButton btnGuardar;
    private DevExpress.XtraEditors.SimpleButton btnCerrar;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
        flpProducto = new System.Windows.Forms.FlowLayoutPanel();
        tlpCeldaPT = new System.Windows.Forms.TableLayoutPanel();
        lblClavePT = new DevExpress.XtraEditors.LabelControl();
        txtPT = new DevExpress.XtraEditors.TextEdit();
        btnBuscar = new DevExpress.XtraEditors.SimpleButton();
        btnSembrar = new DevExpress.XtraEditors.SimpleButton();
        btnImportarTodas = new DevExpress.XtraEditors.SimpleButton();
        lblPT = new DevExpress.XtraEditors.LabelControl();
        flpReceta = new System.Windows.Forms.FlowLayoutPanel();
        tlpCdaldaZambre = new System.Windows.Forms.TableLayoutPanel();
        lblNombre = new DevExpress.XtraEditors.LabelControl();
        txtNombre = new DevExpress.XtraEditors.TextEdit();
        tlpCeldaRend = new System.Windows.Forms.TableLayoutPanel();
        lblRend = new DevExpress.XtraEditors.LabelControl();
        spnRend = new DevExpress.XtraEditors.SpinEdit();
        flpInsumo = new System.Windows.Forms.FlowLayoutPanel();
        tlpCeldaInsumo = new System.Windows.Forms.TableLayoutPanel();
        lblInsumo = new DevExpress.XtraEditors.LabelControl();
        txtInsumo = new DevExpress.XtraEditors.TextEdit();
        btnAgregar = new DevExpress.XtraEditors.SimpleButton();
        btnSub = new DevExpress.XtraEditors.SimpleButton();
        btnQuitar = new DevExpress.XtraEditors.SimpleButton();
        grid = new System.Windows.Forms.DataGridView();
        flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnOperaciones = new DevExpress.XtraEditors.SimpleButton();
        btnVersiones = new DevExpress.XtraEditors.SimpleButton();
        btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)txtPT.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spnRend.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtInsumo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        flpProducto.SuspendLayout();
        tlpCeldaPT.SuspendLayout();
        flpReceta.SuspendLayout();
        tlpCdaldaZambre.SuspendLayout();
        tlpCeldaRend.SuspendLayout();
        flpInsumo.SuspendLayout();
        tlpCeldaInsumo.SuspendLayout();
        flpBotones.SuspendLayout();
        SuspendLayout();
        // 
        // flpProducto.  En una fila en vez de apilado; cae a varias filas
        // sólo si no cabe.
        // 
        flpProducto.AutoSize = true; flpProducto.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpProducto.Controls.Add(tlpCeldaPT);
        flpProducto.Controls.Add(btnBuscar);
        flpProducto.Controls.Add(btnSembrar);
        flpProducto.Controls.Add(btnImportarTodas);
        flpProducto.Dock = System.Windows.Forms.DockStyle.Top;
        flpProducto.Name = "flpProducto";
        flpProducto.Padding = new System.Windows.Forms.Padding(6, 6, 6, 0);
        flpProducto.TabIndex = 0;
        // 
        // tlpCeldaPT
        // 
        tlpCeldaPT.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaPT.AutoSize = true; tlpCeldaPT.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaPT.ColumnCount = 2;
        tlpCeldaPT.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaPT.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaPT.Controls.Add(lblClavePT, 0, 0);
        tlpCeldaPT.Controls.Add(txtPT, 1, 0);
        tlpCeldaPT.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        tlpCeldaPT.Name = "tlpCeldaPT";
        tlpCeldaPT.RowCount = 1;
        tlpCeldaPT.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaPT.TabIndex = 0;
        // 
        // lblClavePT
        // 
        lblClavePT.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblClavePT.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblClavePT.Name = "lblClavePT";
        lblClavePT.TabIndex = 0;
        lblClavePT.Text = "Producto terminado (clave o código):";
        // 
        // txtPT
        // 
        txtPT.Anchor = System.Windows.Forms.AnchorStyles.Left;
        txtPT.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        txtPT.Name = "txtPT";
        txtPT.Size = new System.Drawing.Size(150, 20);
        txtPT.TabIndex = 1;
        txtPT.KeyDown += txtPT_KeyDown;
        // 
        // btnBuscar
        // 
        btnBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        btnBuscar.Name = "btnBuscar";
        btnBuscar.Size = new System.Drawing.Size(90, 28);
        btnBuscar.TabIndex = 1;
        btnBuscar.Text = "Buscar";
        btnBuscar.Click += btnBuscar_Click;
        // 
        // btnSembrar
        // 
        btnSembrar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        btnSembrar.Name = "btnSembrar";
        btnSembrar.Size = new System.Drawing.Size(190, 28);
        btnSembrar.TabIndex = 2;
        btnSembrar.Text = "Sembrar desde compuesto";
        btnSembrar.Click += btnSembrar_Click;
        // 
        // btnImportarTodas
        // 
        btnImportarTodas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        btnImportarTodas.Name = "btnImportarTodas";
        btnImportarTodas.Size = new System.Drawing.Size(230, 28);
        btnImportarTodas.TabIndex = 3;
        btnImportarTodas.Text = "Importar todas desde las fichas…";
        btnImportarTodas.Click += btnImportarTodas_Click;
        // 
        // lblPT
        // 
        lblPT.Appearance.Options.UseTextOptions = true;
        lblPT.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblPT.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblPT.Dock = System.Windows.Forms.DockStyle.Top;
        lblPT.Name = "lblPT";
        lblPT.Padding = new System.Windows.Forms.Padding(10, 2, 10, 4);
        lblPT.TabIndex = 1;
        lblPT.Text = "Escriba la clave del producto terminado y presione Buscar (Ctrl+B abre el buscador).";
        // 
        // flpReceta
        // 
        flpReceta.AutoSize = true; flpReceta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpReceta.Controls.Add(tlpCdaldaZambre);
        flpReceta.Controls.Add(tlpCeldaRend);
        flpReceta.Dock = System.Windows.Forms.DockStyle.Top;
        flpReceta.Name = "flpReceta";
        flpReceta.Padding = new System.Windows.Forms.Padding(6, 0, 6, 0);
        flpReceta.TabIndex = 2;
        // 
        // tlpCdaldaZambre
        // 
        tlpCdaldaZambre.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCdaldaZambre.AutoSize = true; tlpCdaldaZambre.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCdaldaZambre.ColumnCount = 2;
        tlpCdaldaZambre.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCdaldaZambre.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCdaldaZambre.Controls.Add(lblNombre, 0, 0);
        tlpCdaldaZambre.Controls.Add(txtNombre, 1, 0);
        tlpCdaldaZambre.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCdaldaZambre.Name = "tlpCdaldaZambre";
        tlpCdaldaZambre.RowCount = 1;
        tlpCdaldaZambre.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCdaldaZambre.TabIndex = 0;
        // 
        // lblNombre
        // 
        lblNombre.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblNombre.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblNombre.Name = "lblNombre";
        lblNombre.TabIndex = 0;
        lblNombre.Text = "Nombre de la receta:";
        // 
        // txtNombre
        // 
        txtNombre.Anchor = System.Windows.Forms.AnchorStyles.Left;
        txtNombre.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        txtNombre.Name = "txtNombre";
        txtNombre.Size = new System.Drawing.Size(260, 20);
        txtNombre.TabIndex = 1;
        // 
        // tlpCeldaRend
        // 
        tlpCeldaRend.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaRend.AutoSize = true; tlpCeldaRend.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaRend.ColumnCount = 2;
        tlpCeldaRend.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaRend.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaRend.Controls.Add(lblRend, 0, 0);
        tlpCeldaRend.Controls.Add(spnRend, 1, 0);
        tlpCeldaRend.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaRend.Name = "tlpCeldaRend";
        tlpCeldaRend.RowCount = 1;
        tlpCeldaRend.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaRend.TabIndex = 1;
        // 
        // lblRend
        // 
        lblRend.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblRend.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblRend.Name = "lblRend";
        lblRend.TabIndex = 0;
        lblRend.Text = "Rendimiento base:";
        // 
        // spnRend
        // 
        spnRend.Anchor = System.Windows.Forms.AnchorStyles.Left;
        spnRend.EditValue = new decimal(new int[] { 1, 0, 0, 0 });
        spnRend.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        spnRend.Name = "spnRend";
        spnRend.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        spnRend.Properties.MaxValue = new decimal(new int[] { 1000000, 0, 0, 0 });
        spnRend.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 262144 });
        spnRend.Size = new System.Drawing.Size(100, 20);
        spnRend.TabIndex = 1;
        // 
        // flpInsumo
        // 
        flpInsumo.AutoSize = true; flpInsumo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpInsumo.Controls.Add(tlpCeldaInsumo);
        flpInsumo.Controls.Add(btnAgregar);
        flpInsumo.Controls.Add(btnSub);
        flpInsumo.Controls.Add(btnQuitar);
        flpInsumo.Dock = System.Windows.Forms.DockStyle.Top;
        flpInsumo.Name = "flpInsumo";
        flpInsumo.Padding = new System.Windows.Forms.Padding(6, 0, 6, 4);
        flpInsumo.TabIndex = 3;
        // 
        // tlpCeldaInsumo
        // 
        tlpCeldaInsumo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaInsumo.AutoSize = true; tlpCeldaInsumo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaInsumo.ColumnCount = 2;
        tlpCeldaInsumo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaInsumo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaInsumo.Controls.Add(lblInsumo, 0, 0);
        tlpCeldaInsumo.Controls.Add(txtInsumo, 1, 0);
        tlpCeldaInsumo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        tlpCeldaInsumo.Name = "tlpCeldaInsumo";
        tlpCeldaInsumo.RowCount = 1;
        tlpCeldaInsumo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaInsumo.TabIndex = 0;
        // 
        // lblInsumo
        // 
        lblInsumo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblInsumo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblInsumo.Name = "lblInsumo";
        lblInsumo.TabIndex = 0;
        lblInsumo.Text = "Insumo o sub-receta (clave o código):";
        // 
        // txtInsumo
        // 
        txtInsumo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        txtInsumo.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        txtInsumo.Name = "txtInsumo";
        txtInsumo.Size = new System.Drawing.Size(130, 20);
        txtInsumo.TabIndex = 1;
        txtInsumo.KeyDown += txtInsumo_KeyDown;
        // 
        // btnAgregar
        // 
        btnAgregar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        btnAgregar.Name = "btnAgregar";
        btnAgregar.Size = new System.Drawing.Size(120, 28);
        btnAgregar.TabIndex = 1;
        btnAgregar.Text = "Agregar insumo";
        btnAgregar.Click += btnAgregar_Click;
        // 
        // btnSub
        // 
        btnSub.Anchor = System.Windows.Forms.AnchorStyles.Left;
        btnSub.Name = "btnSub";
        btnSub.Size = new System.Drawing.Size(140, 28);
        btnSub.TabIndex = 2;
        btnSub.Text = "Agregar sub-receta";
        btnSub.Click += btnSub_Click;
        // 
        // btnQuitar
        // 
        btnQuitar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        btnQuitar.Name = "btnQuitar";
        btnQuitar.Size = new System.Drawing.Size(90, 28);
        btnQuitar.TabIndex = 3;
        btnQuitar.Text = "Quitar";
        btnQuitar.Click += btnQuitar_Click;
        // 
        // grid
        // 
        grid.AllowUserToAddRows = false;
        grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        grid.Dock = System.Windows.Forms.DockStyle.Fill;
        grid.Name = "grid";
        grid.RowHeadersVisible = false;
        grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        grid.TabIndex = 4;
        grid.DataBindingComplete += grid_DataBindingComplete;
        grid.DataError += grid_DataError;
        // 
        // flpBotones
        // 
        flpBotones.AutoSize = true; flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnOperaciones);
        flpBotones.Controls.Add(btnVersiones);
        flpBotones.Controls.Add(btnGuardar);
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new System.Windows.Forms.Padding(6, 2, 6, 6);
        flpBotones.TabIndex = 5;
        // 
        // btnOperaciones
        // 
        btnOperaciones.Name = "btnOperaciones";
        btnOperaciones.Size = new System.Drawing.Size(150, 30);
        btnOperaciones.TabIndex = 0;
        btnOperaciones.Text = "Operaciones / ruta";
        btnOperaciones.Click += btnOperaciones_Click;
        // 
        // btnVersiones
        // 
        btnVersiones.Name = "btnVersiones";
        btnVersiones.Size = new System.Drawing.Size(110, 30);
        btnVersiones.TabIndex = 1;
        btnVersiones.Text = "Versiones…";
        btnVersiones.Click += btnVersiones_Click;
        // 
        // btnGuardar
        // 
        btnGuardar.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(130, 30);
        btnGuardar.TabIndex = 2;
        btnGuardar.Text = "Guardar receta";
        btnGuardar.Click += btnGuardar_Click;
        // 
        // btnCerrar
        // 
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(90, 30);
        btnCerrar.TabIndex = 3;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        // 
        // FrmRecetasProduccion
        // 
        ClientSize = new System.Drawing.Size(720, 520);
        Controls.Add(grid);
        Controls.Add(flpInsumo);
        Controls.Add(flpReceta);
        Controls.Add(lblPT);
        Controls.Add(flpProducto);
        Controls.Add(flpBotones);
        Name = "FrmRecetasProduccion";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Recetas / escandallos";
        Load += FrmRecetasProduccion_Load;
        ((System.ComponentModel.ISupportInitialize)txtPT.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spnRend.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtInsumo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        flpProducto.ResumeLayout(false); flpProducto.PerformLayout();
        tlpCeldaPT.ResumeLayout(false); tlpCeldaPT.PerformLayout();
        flpReceta.ResumeLayout(false); flpReceta.PerformLayout();
        tlpCdaldaZambre.ResumeLayout(false); tlpCdaldaZambre.PerformLayout();
        tlpCeldaRend.ResumeLayout(false); tlpCeldaRend.PerformLayout();
        flpInsumo.ResumeLayout(false); flpInsumo.PerformLayout();
        tlpCeldaInsumo.ResumeLayout(false); tlpCeldaInsumo.PerformLayout();
        flpBotones.ResumeLayout(false); flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
