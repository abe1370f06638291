namespace IxriZo.Produccion
{
    partial class FrmSubproductosOrden
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.grid = new System.Windows.Forms.DataGridView();
            this.lblAgregar = new DevExpress.XtraEditors.LabelControl();
            this.flpCampos = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaArticulo = new System.Windows.Forms.TableLayoutPanel();
            this.lblClaveArticulo = new DevExpress.XtraEditors.LabelControl();
            this.txtArticulo = new DevExpress.XtraEditors.TextEdit();
            this.btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            this.tlpCeldaTipo = new System.Windows.Forms.TableLayoutPanel();
            this.lblTipo = new DevExpress.XtraEditors.LabelControl();
            this.cboTipo = new DevExpress.XtraEditors.ComboBoxEdit();
            this.tlpCeldaCantidad = new System.Windows.Forms.TableLayoutPanel();
            this.lblCantidad = new DevExpress.XtraEditors.LabelControl();
            this.spnCantidad = new DevExpress.XtraEditors.SpinEdit();
            this.tlpCeldaValor = new System.Windows.Forms.TableLayoutPanel();
            this.lblValor = new DevExpress.XtraEditors.LabelControl();
            this.spnValor = new DevExpress.XtraEditors.SpinEdit();
            this.btnAgregar = new DevExpress.XtraEditors.SimpleButton();
            this.lblArticulo = new DevExpress.XtraEditors.LabelControl();
            this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnQuitar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            this.flpCampos.SuspendLayout();
            this.tlpCeldaArticulo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtArticulo.Properties)).BeginInit();
            this.tlpCeldaTipo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboTipo.Properties)).BeginInit();
            this.tlpCeldaCantidad.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnCantidad.Properties)).BeginInit();
            this.tlpCeldaValor.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnValor.Properties)).BeginInit();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();
            // 
            // grid
            // 
            this.grid.AllowUserToAddRows = false;
            this.grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MultiSelect = false;
            this.grid.Name = "grid";
            this.grid.ReadOnly = true;
            this.grid.RowHeadersVisible = false;
            this.grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.grid.TabIndex = 0;
            this.grid.DataBindingComplete += new System.Windows.Forms.DataGridViewBindingCompleteEventHandler(this.grid_DataBindingComplete);
            // 
            // lblAgregar
            // 
            this.lblAgregar.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblAgregar.Appearance.Options.UseFont = true;
            this.lblAgregar.Appearance.Options.UseTextOptions = true;
            this.lblAgregar.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblAgregar.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAgregar.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblAgregar.Name = "lblAgregar";
            this.lblAgregar.Padding = new System.Windows.Forms.Padding(8, 8, 8, 0);
            this.lblAgregar.TabIndex = 1;
            this.lblAgregar.Text = "Agregar subproducto o coproducto";
            // 
            // flpCampos
            // 
            this.flpCampos.AutoSize = true;
            this.flpCampos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpCampos.Controls.Add(this.tlpCeldaArticulo);
            this.flpCampos.Controls.Add(this.btnBuscar);
            this.flpCampos.Controls.Add(this.tlpCeldaTipo);
            this.flpCampos.Controls.Add(this.tlpCeldaCantidad);
            this.flpCampos.Controls.Add(this.tlpCeldaValor);
            this.flpCampos.Controls.Add(this.btnAgregar);
            this.flpCampos.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpCampos.Name = "flpCampos";
            this.flpCampos.Padding = new System.Windows.Forms.Padding(6, 2, 6, 0);
            this.flpCampos.TabIndex = 2;
            // 
            // tlpCeldaArticulo
            // 
            this.tlpCeldaArticulo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaArticulo.AutoSize = true;
            this.tlpCeldaArticulo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaArticulo.ColumnCount = 2;
            this.tlpCeldaArticulo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpCeldaArticulo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpCeldaArticulo.Controls.Add(this.lblClaveArticulo, 0, 0);
            this.tlpCeldaArticulo.Controls.Add(this.txtArticulo, 1, 0);
            this.tlpCeldaArticulo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.tlpCeldaArticulo.Name = "tlpCeldaArticulo";
            this.tlpCeldaArticulo.RowCount = 1;
            this.tlpCeldaArticulo.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpCeldaArticulo.TabIndex = 0;
            // 
            // lblClaveArticulo
            // 
            this.lblClaveArticulo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblClaveArticulo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblClaveArticulo.Name = "lblClaveArticulo";
            this.lblClaveArticulo.TabIndex = 0;
            this.lblClaveArticulo.Text = "Artículo (clave o código):";
            // 
            // txtArticulo
            // 
            this.txtArticulo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.txtArticulo.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.txtArticulo.Name = "txtArticulo";
            this.txtArticulo.Size = new System.Drawing.Size(130, 20);
            this.txtArticulo.TabIndex = 1;
            this.txtArticulo.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtArticulo_KeyDown);
            // 
            // btnBuscar
            // 
            this.btnBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnBuscar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnBuscar.Name = "btnBuscar";
            this.btnBuscar.Size = new System.Drawing.Size(80, 26);
            this.btnBuscar.TabIndex = 1;
            this.btnBuscar.Text = "Buscar";
            this.btnBuscar.Click += new System.EventHandler(this.btnBuscar_Click);
            // 
            // tlpCeldaTipo
            // 
            this.tlpCeldaTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaTipo.AutoSize = true;
            this.tlpCeldaTipo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaTipo.ColumnCount = 2;
            this.tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpCeldaTipo.Controls.Add(this.lblTipo, 0, 0);
            this.tlpCeldaTipo.Controls.Add(this.cboTipo, 1, 0);
            this.tlpCeldaTipo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaTipo.Name = "tlpCeldaTipo";
            this.tlpCeldaTipo.RowCount = 1;
            this.tlpCeldaTipo.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpCeldaTipo.TabIndex = 2;
            // 
            // lblTipo
            // 
            this.lblTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTipo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblTipo.Name = "lblTipo";
            this.lblTipo.TabIndex = 0;
            this.lblTipo.Text = "Tipo:";
            // 
            // cboTipo
            // 
            this.cboTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cboTipo.EditValue = "Subproducto";
            this.cboTipo.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.cboTipo.Name = "cboTipo";
            this.cboTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboTipo.Properties.Items.AddRange(new object[] {
            "Subproducto",
            "Coproducto"});
            this.cboTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cboTipo.Size = new System.Drawing.Size(120, 20);
            this.cboTipo.TabIndex = 1;
            // 
            // tlpCeldaCantidad
            // 
            this.tlpCeldaCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaCantidad.AutoSize = true;
            this.tlpCeldaCantidad.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaCantidad.ColumnCount = 2;
            this.tlpCeldaCantidad.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpCeldaCantidad.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpCeldaCantidad.Controls.Add(this.lblCantidad, 0, 0);
            this.tlpCeldaCantidad.Controls.Add(this.spnCantidad, 1, 0);
            this.tlpCeldaCantidad.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaCantidad.Name = "tlpCeldaCantidad";
            this.tlpCeldaCantidad.RowCount = 1;
            this.tlpCeldaCantidad.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpCeldaCantidad.TabIndex = 3;
            // 
            // lblCantidad
            // 
            this.lblCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblCantidad.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblCantidad.Name = "lblCantidad";
            this.lblCantidad.TabIndex = 0;
            this.lblCantidad.Text = "Cantidad:";
            // 
            // spnCantidad
            // 
            this.spnCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.spnCantidad.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.spnCantidad.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.spnCantidad.Name = "spnCantidad";
            this.spnCantidad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnCantidad.Properties.MaxValue = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.spnCantidad.Size = new System.Drawing.Size(100, 20);
            this.spnCantidad.TabIndex = 1;
            // 
            // tlpCeldaValor
            // 
            this.tlpCeldaValor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaValor.AutoSize = true;
            this.tlpCeldaValor.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaValor.ColumnCount = 2;
            this.tlpCeldaValor.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpCeldaValor.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpCeldaValor.Controls.Add(this.lblValor, 0, 0);
            this.tlpCeldaValor.Controls.Add(this.spnValor, 1, 0);
            this.tlpCeldaValor.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaValor.Name = "tlpCeldaValor";
            this.tlpCeldaValor.RowCount = 1;
            this.tlpCeldaValor.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpCeldaValor.TabIndex = 4;
            // 
            // lblValor
            // 
            this.lblValor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblValor.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblValor.Name = "lblValor";
            this.lblValor.TabIndex = 0;
            this.lblValor.Text = "Valor unitario:";
            // 
            // spnValor
            // 
            this.spnValor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.spnValor.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.spnValor.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.spnValor.Name = "spnValor";
            this.spnValor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnValor.Properties.MaxValue = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.spnValor.Size = new System.Drawing.Size(110, 20);
            this.spnValor.TabIndex = 1;
            // 
            // btnAgregar
            //
            this.btnAgregar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnAgregar.Enabled = false;
            this.btnAgregar.Name = "btnAgregar";
            this.btnAgregar.Size = new System.Drawing.Size(110, 28);
            this.btnAgregar.TabIndex = 5;
            this.btnAgregar.Text = "Agregar";
            this.btnAgregar.Click += new System.EventHandler(this.btnAgregar_Click);
            //
            // lblArticulo
            //
            this.lblArticulo.Appearance.Options.UseTextOptions = true;
            this.lblArticulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblArticulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;  // que crezca y no se corte
            this.lblArticulo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblArticulo.Name = "lblArticulo";
            this.lblArticulo.Padding = new System.Windows.Forms.Padding(10, 0, 10, 4);
            this.lblArticulo.TabIndex = 3;
            this.lblArticulo.Text = "Escriba la clave del artículo y presione Enter (Ctrl+B abre el buscador).";
            // 
            // flpBotones
            // 
            this.flpBotones.AutoSize = true;
            this.flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBotones.Controls.Add(this.btnQuitar);
            this.flpBotones.Controls.Add(this.btnCerrar);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Padding = new System.Windows.Forms.Padding(6, 2, 6, 6);
            this.flpBotones.TabIndex = 4;
            // 
            // btnQuitar
            // 
            this.btnQuitar.Enabled = false;
            this.btnQuitar.Name = "btnQuitar";
            this.btnQuitar.Size = new System.Drawing.Size(170, 30);
            this.btnQuitar.TabIndex = 0;
            this.btnQuitar.Text = "Quitar seleccionado";
            this.btnQuitar.Click += new System.EventHandler(this.btnQuitar_Click);
            // 
            // btnCerrar
            // 
            this.btnCerrar.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(90, 30);
            this.btnCerrar.TabIndex = 1;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            // 
            // FrmSubproductosOrden
            // 
            this.CancelButton = this.btnCerrar;
            this.ClientSize = new System.Drawing.Size(680, 430);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblAgregar);
            this.Controls.Add(this.flpCampos);
            this.Controls.Add(this.lblArticulo);
            this.Controls.Add(this.flpBotones);
            this.MinimizeBox = false;
            this.Name = "FrmSubproductosOrden";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Subproductos y coproductos";
            this.Load += new System.EventHandler(this.FrmSubproductosOrden_Load);
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtArticulo.Properties)).EndInit();
            this.tlpCeldaArticulo.ResumeLayout(false);
            this.tlpCeldaArticulo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cboTipo.Properties)).EndInit();
            this.tlpCeldaTipo.ResumeLayout(false);
            this.tlpCeldaTipo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnCantidad.Properties)).EndInit();
            this.tlpCeldaCantidad.ResumeLayout(false);
            this.tlpCeldaCantidad.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnValor.Properties)).EndInit();
            this.tlpCeldaValor.ResumeLayout(false);
            this.tlpCeldaValor.PerformLayout();
            this.flpCampos.ResumeLayout(false);
            this.flpCampos.PerformLayout();
            this.flpBotones.ResumeLayout(false);
            this.flpBotones.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        private System.Windows.Forms.DataGridView grid;
        private DevExpress.XtraEditors.LabelControl lblAgregar;
        private System.Windows.Forms.FlowLayoutPanel flpCampos;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaArticulo;
        private DevExpress.XtraEditors.LabelControl lblClaveArticulo;
        private DevExpress.XtraEditors.TextEdit txtArticulo;
        private DevExpress.XtraEditors.SimpleButton btnBuscar;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaTipo;
        private DevExpress.XtraEditors.LabelControl lblTipo;
        private DevExpress.XtraEditors.ComboBoxEdit cboTipo;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaCantidad;
        private DevExpress.XtraEditors.LabelControl lblCantidad;
        private DevExpress.XtraEditors.SpinEdit spnCantidad;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaValor;
        private DevExpress.XtraEditors.LabelControl lblValor;
        private DevExpress.XtraEditors.SpinEdit spnValor;
        private DevExpress.XtraEditors.SimpleButton btnAgregar;
        private DevExpress.XtraEditors.LabelControl lblArticulo;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnQuitar;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
    }
}
