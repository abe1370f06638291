namespace IxriZo.Contabilidad;

partial class FrmCentrosCosto
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.tlpPrincipal      = new System.Windows.Forms.TableLayoutPanel();
        this.flpEdicion        = new System.Windows.Forms.FlowLayoutPanel();
        this.lblClave          = new DevExpress.XtraEditors.LabelControl();
        this.txtClave          = new DevExpress.XtraEditors.TextEdit();
        this.lblNombre         = new DevExpress.XtraEditors.LabelControl();
        this.txtNombre         = new DevExpress.XtraEditors.TextEdit();
        this.lblTienda         = new DevExpress.XtraEditors.LabelControl();
        this.lkpTienda         = new DevExpress.XtraEditors.LookUpEdit();
        this.lblOrden          = new DevExpress.XtraEditors.LabelControl();
        this.spnOrden          = new DevExpress.XtraEditors.SpinEdit();
        this.chkActivo         = new DevExpress.XtraEditors.CheckEdit();
        this.lblEstado         = new DevExpress.XtraEditors.LabelControl();
        this.gridCentros       = new DevExpress.XtraGrid.GridControl();
        this.viewCentros       = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.flpBotones        = new System.Windows.Forms.FlowLayoutPanel();
        this.btnCerrar         = new DevExpress.XtraEditors.SimpleButton();
        this.btnBorrar         = new DevExpress.XtraEditors.SimpleButton();
        this.btnGuardar        = new DevExpress.XtraEditors.SimpleButton();
        this.btnNuevo          = new DevExpress.XtraEditors.SimpleButton();

        this.tlpPrincipal.SuspendLayout();
        this.flpEdicion.SuspendLayout();
        this.flpBotones.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.txtClave.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.txtNombre.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.lkpTienda.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.spnOrden.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.chkActivo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.gridCentros).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.viewCentros).BeginInit();
        this.SuspendLayout();
        //
        // tlpPrincipal
        //
        this.tlpPrincipal.ColumnCount = 1;
        this.tlpPrincipal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpPrincipal.Controls.Add(this.flpEdicion, 0, 0);
        this.tlpPrincipal.Controls.Add(this.lblEstado, 0, 1);
        this.tlpPrincipal.Controls.Add(this.gridCentros, 0, 2);
        this.tlpPrincipal.Controls.Add(this.flpBotones, 0, 3);
        this.tlpPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tlpPrincipal.AutoScroll = true;
        this.tlpPrincipal.Name = "tlpPrincipal";
        this.tlpPrincipal.Padding = new System.Windows.Forms.Padding(8);
        this.tlpPrincipal.RowCount = 4;
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpPrincipal.Size = new System.Drawing.Size(984, 601);
        this.tlpPrincipal.TabIndex = 0;
        //
        // flpEdicion
        //
        this.flpEdicion.AutoSize = true;
        this.flpEdicion.Controls.Add(this.lblClave);
        this.flpEdicion.Controls.Add(this.txtClave);
        this.flpEdicion.Controls.Add(this.lblNombre);
        this.flpEdicion.Controls.Add(this.txtNombre);
        this.flpEdicion.Controls.Add(this.lblTienda);
        this.flpEdicion.Controls.Add(this.lkpTienda);
        this.flpEdicion.Controls.Add(this.lblOrden);
        this.flpEdicion.Controls.Add(this.spnOrden);
        this.flpEdicion.Controls.Add(this.chkActivo);
        this.flpEdicion.Dock = System.Windows.Forms.DockStyle.Fill;
        this.flpEdicion.Name = "flpEdicion";
        this.flpEdicion.Size = new System.Drawing.Size(962, 36);
        this.flpEdicion.TabIndex = 0;
        //
        // lblClave
        //
        this.lblClave.Name = "lblClave";
        this.lblClave.Size = new System.Drawing.Size(40, 13);
        this.lblClave.TabIndex = 0;
        this.lblClave.Text = "Clave:";
        this.lblClave.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
        //
        // txtClave
        //
        this.txtClave.Name = "txtClave";
        this.txtClave.Properties.MaxLength = 20;
        this.txtClave.Size = new System.Drawing.Size(100, 20);
        this.txtClave.TabIndex = 1;
        this.txtClave.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
        //
        // lblNombre
        //
        this.lblNombre.Name = "lblNombre";
        this.lblNombre.Size = new System.Drawing.Size(50, 13);
        this.lblNombre.TabIndex = 2;
        this.lblNombre.Text = "Nombre:";
        this.lblNombre.Margin = new System.Windows.Forms.Padding(9, 8, 3, 3);
        //
        // txtNombre
        //
        this.txtNombre.Name = "txtNombre";
        this.txtNombre.Properties.MaxLength = 120;
        this.txtNombre.Size = new System.Drawing.Size(240, 20);
        this.txtNombre.TabIndex = 3;
        this.txtNombre.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
        //
        // lblTienda
        //
        this.lblTienda.Name = "lblTienda";
        this.lblTienda.Size = new System.Drawing.Size(175, 13);
        this.lblTienda.TabIndex = 4;
        this.lblTienda.Text = "Centro por omisión de la tienda:";
        this.lblTienda.Margin = new System.Windows.Forms.Padding(9, 8, 3, 3);
        //
        // lkpTienda
        //
        this.lkpTienda.Name = "lkpTienda";
        this.lkpTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.lkpTienda.Size = new System.Drawing.Size(200, 20);
        this.lkpTienda.TabIndex = 5;
        this.lkpTienda.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
        //
        // lblOrden
        //
        this.lblOrden.Name = "lblOrden";
        this.lblOrden.Size = new System.Drawing.Size(40, 13);
        this.lblOrden.TabIndex = 6;
        this.lblOrden.Text = "Orden:";
        this.lblOrden.Margin = new System.Windows.Forms.Padding(9, 8, 3, 3);
        //
        // spnOrden
        //
        this.spnOrden.EditValue = 0m;
        this.spnOrden.Name = "spnOrden";
        this.spnOrden.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.spnOrden.Properties.IsFloatValue = false;
        this.spnOrden.Properties.MaxValue = new decimal(new int[] { 99999, 0, 0, 0 });
        this.spnOrden.Properties.MinValue = decimal.Zero;
        this.spnOrden.Size = new System.Drawing.Size(70, 20);
        this.spnOrden.TabIndex = 7;
        this.spnOrden.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
        //
        // chkActivo
        //
        this.chkActivo.Name = "chkActivo";
        this.chkActivo.Properties.Caption = "Activo";
        this.chkActivo.Size = new System.Drawing.Size(80, 20);
        this.chkActivo.TabIndex = 8;
        this.chkActivo.Margin = new System.Windows.Forms.Padding(9, 6, 3, 3);
        //
        // lblEstado
        //
        this.lblEstado.Name = "lblEstado";
        this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblEstado.Size = new System.Drawing.Size(962, 13);
        this.lblEstado.TabIndex = 1;
        this.lblEstado.Text = "Seleccione un centro para corregirlo o presione «Nuevo».";
        this.lblEstado.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblEstado.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
        //
        // gridCentros
        //
        this.gridCentros.MainView = this.viewCentros;
        this.gridCentros.Name = "gridCentros";
        this.gridCentros.Size = new System.Drawing.Size(962, 380);
        this.gridCentros.TabIndex = 2;
        this.gridCentros.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewCentros});
        this.gridCentros.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gridCentros.MinimumSize = new System.Drawing.Size(0, 160);
        //
        // viewCentros
        //
        this.viewCentros.GridControl = this.gridCentros;
        this.viewCentros.Name = "viewCentros";
        this.viewCentros.OptionsBehavior.Editable = false;
        this.viewCentros.OptionsView.ShowGroupPanel = false;
        this.viewCentros.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.viewCentros_FocusedRowChanged);
        //
        // flpBotones
        //
        this.flpBotones.AutoSize = true;
        this.flpBotones.Controls.Add(this.btnCerrar);
        this.flpBotones.Controls.Add(this.btnBorrar);
        this.flpBotones.Controls.Add(this.btnGuardar);
        this.flpBotones.Controls.Add(this.btnNuevo);
        this.flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
        this.flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        this.flpBotones.Name = "flpBotones";
        this.flpBotones.Size = new System.Drawing.Size(962, 36);
        this.flpBotones.TabIndex = 3;
        //
        // btnCerrar
        //
        this.btnCerrar.Name = "btnCerrar";
        this.btnCerrar.Size = new System.Drawing.Size(110, 30);
        this.btnCerrar.TabIndex = 0;
        this.btnCerrar.Text = "Cerrar";
        this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
        this.btnCerrar.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
        //
        // btnBorrar
        //
        this.btnBorrar.Name = "btnBorrar";
        this.btnBorrar.Size = new System.Drawing.Size(110, 30);
        this.btnBorrar.TabIndex = 1;
        this.btnBorrar.Text = "Borrar";
        this.btnBorrar.Click += new System.EventHandler(this.btnBorrar_Click);
        this.btnBorrar.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
        //
        // btnGuardar
        //
        this.btnGuardar.Name = "btnGuardar";
        this.btnGuardar.Size = new System.Drawing.Size(110, 30);
        this.btnGuardar.TabIndex = 2;
        this.btnGuardar.Text = "Guardar";
        this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
        this.btnGuardar.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
        //
        // btnNuevo
        //
        this.btnNuevo.Name = "btnNuevo";
        this.btnNuevo.Size = new System.Drawing.Size(110, 30);
        this.btnNuevo.TabIndex = 3;
        this.btnNuevo.Text = "Nuevo";
        this.btnNuevo.Click += new System.EventHandler(this.btnNuevo_Click);
        this.btnNuevo.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
        //
        // FrmCentrosCosto
        //
        this.ClientSize = new System.Drawing.Size(1000, 640);
        this.Controls.Add(this.tlpPrincipal);
        this.MinimumSize = new System.Drawing.Size(640, 480);
        this.Name = "FrmCentrosCosto";
        this.Text = "Centros de costo";
        this.Load += new System.EventHandler(this.FrmCentrosCosto_Load);

        this.tlpPrincipal.ResumeLayout(false);
        this.tlpPrincipal.PerformLayout();
        this.flpEdicion.ResumeLayout(false);
        this.flpEdicion.PerformLayout();
        this.flpBotones.ResumeLayout(false);
        this.flpBotones.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.txtClave.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.txtNombre.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.lkpTienda.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.spnOrden.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.chkActivo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.gridCentros).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.viewCentros).EndInit();
        this.ResumeLayout(false);
    }

    private System.Windows.Forms.TableLayoutPanel tlpPrincipal;
    private System.Windows.Forms.FlowLayoutPanel  flpEdicion;
    private DevExpress.XtraEditors.LabelControl   lblClave;
    private DevExpress.XtraEditors.TextEdit        txtClave;
    private DevExpress.XtraEditors.LabelControl   lblNombre;
    private DevExpress.XtraEditors.TextEdit        txtNombre;
    private DevExpress.XtraEditors.LabelControl   lblTienda;
    private DevExpress.XtraEditors.LookUpEdit      lkpTienda;
    private DevExpress.XtraEditors.LabelControl   lblOrden;
    private DevExpress.XtraEditors.SpinEdit        spnOrden;
    private DevExpress.XtraEditors.CheckEdit       chkActivo;
    private DevExpress.XtraEditors.LabelControl   lblEstado;
    private DevExpress.XtraGrid.GridControl       gridCentros;
    private DevExpress.XtraGrid.Views.Grid.GridView viewCentros;
    private System.Windows.Forms.FlowLayoutPanel  flpBotones;
    private DevExpress.XtraEditors.SimpleButton   btnCerrar;
    private DevExpress.XtraEditors.SimpleButton   btnBorrar;
    private DevExpress.XtraEditors.SimpleButton   btnGuardar;
    private DevExpress.XtraEditors.SimpleButton   btnNuevo;
}
