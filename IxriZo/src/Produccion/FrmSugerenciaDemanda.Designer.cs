namespace IxriZo.Produccion
{
    /// <summary>
    /// Diseñador de <see cref="FrmSugerenciaDemanda"/>.
    /// </summary>
    partial class FrmSugerenciaDemanda
    {
        /// <summary>
        /// Variable del diseñador.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpieza de los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben eliminar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaAlmPT = new System.Windows.Forms.TableLayoutPanel();
            this.lblAlmPT = new DevExpress.XtraEditors.LabelControl();
            this.luAlmPT = new DevExpress.XtraEditors.LookUpEdit();
            this.tlpCeldaAlmIns = new System.Windows.Forms.TableLayoutPanel();
            this.lblAlmIns = new DevExpress.XtraEditors.LabelControl();
            this.luAlmIns = new DevExpress.XtraEditors.LookUpEdit();
            this.tlpCeldaVentana = new System.Windows.Forms.TableLayoutPanel();
            this.lblVentana = new DevExpress.XtraEditors.LabelControl();
            this.spnVentana = new DevExpress.XtraEditors.SpinEdit();
            this.tlpCeldaHorizonte = new System.Windows.Forms.TableLayoutPanel();
            this.lblHorizonte = new DevExpress.XtraEditors.LabelControl();
            this.spnHorizonte = new DevExpress.XtraEditors.SpinEdit();
            this.tlpCeldaLead = new System.Windows.Forms.TableLayoutPanel();
            this.lblLead = new DevExpress.XtraEditors.LabelControl();
            this.spnLead = new DevExpress.XtraEditors.SpinEdit();
            this.btnCalcular = new DevExpress.XtraEditors.SimpleButton();
            this.lblEstado = new DevExpress.XtraEditors.LabelControl();
            this.grid = new System.Windows.Forms.DataGridView();
            this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCrear = new DevExpress.XtraEditors.SimpleButton();
            this.flpFiltros.SuspendLayout();
            this.tlpCeldaAlmPT.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.luAlmPT.Properties)).BeginInit();
            this.tlpCeldaAlmIns.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.luAlmIns.Properties)).BeginInit();
            this.tlpCeldaVentana.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnVentana.Properties)).BeginInit();
            this.tlpCeldaHorizonte.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnHorizonte.Properties)).BeginInit();
            this.tlpCeldaLead.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnLead.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();
            // 
            // flpFiltros
            // 
            this.flpFiltros.AutoSize = true;
            this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpFiltros.Controls.Add(this.tlpCeldaAlmPT);
            this.flpFiltros.Controls.Add(this.tlpCeldaAlmIns);
            this.flpFiltros.Controls.Add(this.tlpCeldaVentana);
            this.flpFiltros.Controls.Add(this.tlpCeldaHorizonte);
            this.flpFiltros.Controls.Add(this.tlpCeldaLead);
            this.flpFiltros.Controls.Add(this.btnCalcular);
            this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpFiltros.Name = "flpFiltros";
            this.flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.flpFiltros.TabIndex = 0;
            // 
            // tlpCeldaAlmPT
            // 
            this.tlpCeldaAlmPT.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaAlmPT.AutoSize = true;
            this.tlpCeldaAlmPT.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaAlmPT.ColumnCount = 2;
            this.tlpCeldaAlmPT.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAlmPT.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAlmPT.Controls.Add(this.lblAlmPT, 0, 0);
            this.tlpCeldaAlmPT.Controls.Add(this.luAlmPT, 1, 0);
            this.tlpCeldaAlmPT.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaAlmPT.Name = "tlpCeldaAlmPT";
            this.tlpCeldaAlmPT.RowCount = 1;
            this.tlpCeldaAlmPT.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAlmPT.TabIndex = 0;
            // 
            // lblAlmPT
            // 
            this.lblAlmPT.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblAlmPT.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblAlmPT.Name = "lblAlmPT";
            this.lblAlmPT.TabIndex = 0;
            this.lblAlmPT.Text = "Almacén de producto terminado:";
            // 
            // luAlmPT
            // 
            this.luAlmPT.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.luAlmPT.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.luAlmPT.Name = "luAlmPT";
            this.luAlmPT.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.luAlmPT.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Almacén")});
            this.luAlmPT.Properties.DisplayMember = "Nombre";
            this.luAlmPT.Properties.NullText = "(Seleccione)";
            this.luAlmPT.Properties.ValueMember = "IdAlmacen";
            this.luAlmPT.Size = new System.Drawing.Size(180, 20);
            this.luAlmPT.TabIndex = 1;
            // 
            // tlpCeldaAlmIns
            // 
            this.tlpCeldaAlmIns.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaAlmIns.AutoSize = true;
            this.tlpCeldaAlmIns.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaAlmIns.ColumnCount = 2;
            this.tlpCeldaAlmIns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAlmIns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAlmIns.Controls.Add(this.lblAlmIns, 0, 0);
            this.tlpCeldaAlmIns.Controls.Add(this.luAlmIns, 1, 0);
            this.tlpCeldaAlmIns.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaAlmIns.Name = "tlpCeldaAlmIns";
            this.tlpCeldaAlmIns.RowCount = 1;
            this.tlpCeldaAlmIns.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaAlmIns.TabIndex = 1;
            // 
            // lblAlmIns
            // 
            this.lblAlmIns.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblAlmIns.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblAlmIns.Name = "lblAlmIns";
            this.lblAlmIns.TabIndex = 0;
            this.lblAlmIns.Text = "Almacén de insumos:";
            // 
            // luAlmIns
            // 
            this.luAlmIns.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.luAlmIns.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.luAlmIns.Name = "luAlmIns";
            this.luAlmIns.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.luAlmIns.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Almacén")});
            this.luAlmIns.Properties.DisplayMember = "Nombre";
            this.luAlmIns.Properties.NullText = "(Seleccione)";
            this.luAlmIns.Properties.ValueMember = "IdAlmacen";
            this.luAlmIns.Size = new System.Drawing.Size(180, 20);
            this.luAlmIns.TabIndex = 1;
            // 
            // tlpCeldaVentana
            // 
            this.tlpCeldaVentana.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaVentana.AutoSize = true;
            this.tlpCeldaVentana.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaVentana.ColumnCount = 2;
            this.tlpCeldaVentana.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaVentana.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaVentana.Controls.Add(this.lblVentana, 0, 0);
            this.tlpCeldaVentana.Controls.Add(this.spnVentana, 1, 0);
            this.tlpCeldaVentana.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaVentana.Name = "tlpCeldaVentana";
            this.tlpCeldaVentana.RowCount = 1;
            this.tlpCeldaVentana.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaVentana.TabIndex = 2;
            // 
            // lblVentana
            // 
            this.lblVentana.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblVentana.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblVentana.Name = "lblVentana";
            this.lblVentana.TabIndex = 0;
            this.lblVentana.Text = "Días de ventas a promediar:";
            // 
            // spnVentana
            // 
            this.spnVentana.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.spnVentana.EditValue = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.spnVentana.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.spnVentana.Name = "spnVentana";
            this.spnVentana.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnVentana.Properties.IsFloatValue = false;
            this.spnVentana.Properties.MaxValue = new decimal(new int[] {
            365,
            0,
            0,
            0});
            this.spnVentana.Properties.MinValue = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.spnVentana.Size = new System.Drawing.Size(60, 20);
            this.spnVentana.TabIndex = 1;
            // 
            // tlpCeldaHorizonte
            // 
            this.tlpCeldaHorizonte.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaHorizonte.AutoSize = true;
            this.tlpCeldaHorizonte.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaHorizonte.ColumnCount = 2;
            this.tlpCeldaHorizonte.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaHorizonte.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaHorizonte.Controls.Add(this.lblHorizonte, 0, 0);
            this.tlpCeldaHorizonte.Controls.Add(this.spnHorizonte, 1, 0);
            this.tlpCeldaHorizonte.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaHorizonte.Name = "tlpCeldaHorizonte";
            this.tlpCeldaHorizonte.RowCount = 1;
            this.tlpCeldaHorizonte.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaHorizonte.TabIndex = 3;
            // 
            // lblHorizonte
            // 
            this.lblHorizonte.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblHorizonte.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblHorizonte.Name = "lblHorizonte";
            this.lblHorizonte.TabIndex = 0;
            this.lblHorizonte.Text = "Días a cubrir:";
            // 
            // spnHorizonte
            // 
            this.spnHorizonte.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.spnHorizonte.EditValue = new decimal(new int[] {
            7,
            0,
            0,
            0});
            this.spnHorizonte.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.spnHorizonte.Name = "spnHorizonte";
            this.spnHorizonte.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnHorizonte.Properties.IsFloatValue = false;
            this.spnHorizonte.Properties.MaxValue = new decimal(new int[] {
            365,
            0,
            0,
            0});
            this.spnHorizonte.Properties.MinValue = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.spnHorizonte.Size = new System.Drawing.Size(60, 20);
            this.spnHorizonte.TabIndex = 1;
            // 
            // tlpCeldaLead
            // 
            this.tlpCeldaLead.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaLead.AutoSize = true;
            this.tlpCeldaLead.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaLead.ColumnCount = 2;
            this.tlpCeldaLead.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaLead.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaLead.Controls.Add(this.lblLead, 0, 0);
            this.tlpCeldaLead.Controls.Add(this.spnLead, 1, 0);
            this.tlpCeldaLead.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaLead.Name = "tlpCeldaLead";
            this.tlpCeldaLead.RowCount = 1;
            this.tlpCeldaLead.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaLead.TabIndex = 4;
            // 
            // lblLead
            // 
            this.lblLead.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblLead.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblLead.Name = "lblLead";
            this.lblLead.TabIndex = 0;
            this.lblLead.Text = "Días de reposición:";
            // 
            // spnLead
            // 
            this.spnLead.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.spnLead.EditValue = new decimal(new int[] {
            3,
            0,
            0,
            0});
            this.spnLead.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.spnLead.Name = "spnLead";
            this.spnLead.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnLead.Properties.IsFloatValue = false;
            this.spnLead.Properties.MaxValue = new decimal(new int[] {
            365,
            0,
            0,
            0});
            this.spnLead.Size = new System.Drawing.Size(60, 20);
            this.spnLead.TabIndex = 1;
            // 
            // btnCalcular
            // 
            this.btnCalcular.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnCalcular.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnCalcular.Name = "btnCalcular";
            this.btnCalcular.Size = new System.Drawing.Size(110, 28);
            this.btnCalcular.TabIndex = 5;
            this.btnCalcular.Text = "Calcular";
            this.btnCalcular.Click += new System.EventHandler(this.btnCalcular_Click);
            // 
            // lblEstado
            // 
            this.lblEstado.Appearance.Options.UseTextOptions = true;
            this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstado.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Padding = new System.Windows.Forms.Padding(8, 2, 8, 4);
            this.lblEstado.TabIndex = 1;
            this.lblEstado.Text = "Elija los almacenes y los días, y presione Calcular.";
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
            this.grid.TabIndex = 2;
            this.grid.DataBindingComplete += new System.Windows.Forms.DataGridViewBindingCompleteEventHandler(this.grid_DataBindingComplete);
            // 
            // flpBotones
            // 
            this.flpBotones.AutoSize = true;
            this.flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBotones.Controls.Add(this.btnCerrar);
            this.flpBotones.Controls.Add(this.btnCrear);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Padding = new System.Windows.Forms.Padding(6, 2, 6, 6);
            this.flpBotones.TabIndex = 3;
            // 
            // btnCerrar
            // 
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(90, 30);
            this.btnCerrar.TabIndex = 1;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            // 
            // btnCrear
            // 
            this.btnCrear.Enabled = false;
            this.btnCrear.Name = "btnCrear";
            this.btnCrear.Size = new System.Drawing.Size(190, 30);
            this.btnCrear.TabIndex = 0;
            this.btnCrear.Text = "Crear órdenes sugeridas";
            this.btnCrear.Click += new System.EventHandler(this.btnCrear_Click);
            // 
            // FrmSugerenciaDemanda
            // 
            this.ClientSize = new System.Drawing.Size(940, 560);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblEstado);
            this.Controls.Add(this.flpFiltros);
            this.Controls.Add(this.flpBotones);
            this.Name = "FrmSugerenciaDemanda";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Asistente por demanda";
            this.Load += new System.EventHandler(this.FrmSugerenciaDemanda_Load);
            ((System.ComponentModel.ISupportInitialize)(this.luAlmPT.Properties)).EndInit();
            this.tlpCeldaAlmPT.ResumeLayout(false);
            this.tlpCeldaAlmPT.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.luAlmIns.Properties)).EndInit();
            this.tlpCeldaAlmIns.ResumeLayout(false);
            this.tlpCeldaAlmIns.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnVentana.Properties)).EndInit();
            this.tlpCeldaVentana.ResumeLayout(false);
            this.tlpCeldaVentana.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnHorizonte.Properties)).EndInit();
            this.tlpCeldaHorizonte.ResumeLayout(false);
            this.tlpCeldaHorizonte.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spnLead.Properties)).EndInit();
            this.tlpCeldaLead.ResumeLayout(false);
            this.tlpCeldaLead.PerformLayout();
            this.flpFiltros.ResumeLayout(false);
            this.flpFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            this.flpBotones.ResumeLayout(false);
            this.flpBotones.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flpFiltros;

        // FlowLayoutPanel: las columnas de filtros se apilan en renglones si no caben.
        private System.Windows.Forms.TableLayoutPanel tlpCeldaAlmPT;
        private DevExpress.XtraEditors.LabelControl lblAlmPT;
        private DevExpress.XtraEditors.LookUpEdit luAlmPT;

        private System.Windows.Forms.TableLayoutPanel tlpCeldaAlmIns;
        private DevExpress.XtraEditors.LabelControl lblAlmIns;
        private DevExpress.XtraEditors.LookUpEdit luAlmIns;

        private System.Windows.Forms.TableLayoutPanel tlpCeldaVentana;
        private DevExpress.XtraEditors.LabelControl lblVentana;
        private DevExpress.XtraEditors.SpinEdit spnVentana;

        private System.Windows.Forms.TableLayoutPanel tlpCeldaHorizonte;
        private DevExpress.XtraEditors.LabelControl lblHorizonte;
        private DevExpress.XtraEditors.SpinEdit spnHorizonte;

        private System.Windows.Forms.TableLayoutPanel tlpCeldaLead;
        private DevExpress.XtraEditors.LabelControl lblLead;
        private DevExpress.XtraEditors.SpinEdit spnLead;
        private DevExpress.XtraEditors.SimpleButton btnCalcular;
        private DevExpress.XtraEditors.LabelControl lblEstado;
        private System.Windows.Forms.DataGridView grid;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.SimpleButton btnCrear;
    }
}
