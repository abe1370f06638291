namespace IxriZo.Consultas.Ventas
{
    partial class DetalleVentasFrm : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private System.Windows.Forms.FlowLayoutPanel panelFiltros;
        private System.Windows.Forms.Panel celdaDesde, celdaHasta;
        private System.Windows.Forms.Panel celdaTiendas, celdaCajas, celdaCajeros, celdaVendedores;
        private System.Windows.Forms.Panel celdaCategorias, celdaFamilias, celdaSubfamilias;
        private DevExpress.XtraEditors.DateEdit dtDesde;
        private DevExpress.XtraEditors.DateEdit dtHasta;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboTiendas;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboCajas;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboCajeros;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboVendedores;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboCategorias;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboFamilias;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboSubfamilias;
        private DevExpress.XtraEditors.LabelControl lblDesde;
        private DevExpress.XtraEditors.LabelControl lblHasta, lblTiendas, lblCajas, lblCajeros, lblVendedores;
        private DevExpress.XtraEditors.LabelControl lblCategorias, lblFamilias, lblSubfamilias;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.gridControl1 = new DevExpress.XtraGrid.GridControl();
            this.gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.panelFiltros = new System.Windows.Forms.FlowLayoutPanel();
            this.celdaDesde = new System.Windows.Forms.Panel();
            this.celdaHasta = new System.Windows.Forms.Panel();
            this.celdaTiendas = new System.Windows.Forms.Panel();
            this.celdaCajas = new System.Windows.Forms.Panel();
            this.celdaCajeros = new System.Windows.Forms.Panel();
            this.celdaVendedores = new System.Windows.Forms.Panel();
            this.celdaCategorias = new System.Windows.Forms.Panel();
            this.celdaFamilias = new System.Windows.Forms.Panel();
            this.celdaSubfamilias = new System.Windows.Forms.Panel();
            this.dtDesde = new DevExpress.XtraEditors.DateEdit();
            this.dtHasta = new DevExpress.XtraEditors.DateEdit();
            this.cboTiendas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            this.cboCajas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            this.cboCajeros = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            this.cboVendedores = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            this.cboCategorias = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            this.cboFamilias = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            this.cboSubfamilias = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            this.lblDesde = new DevExpress.XtraEditors.LabelControl();
            this.lblHasta = new DevExpress.XtraEditors.LabelControl();
            this.lblTiendas = new DevExpress.XtraEditors.LabelControl();
            this.lblCajas = new DevExpress.XtraEditors.LabelControl();
            this.lblCajeros = new DevExpress.XtraEditors.LabelControl();
            this.lblVendedores = new DevExpress.XtraEditors.LabelControl();
            this.lblCategorias = new DevExpress.XtraEditors.LabelControl();
            this.lblFamilias = new DevExpress.XtraEditors.LabelControl();
            this.lblSubfamilias = new DevExpress.XtraEditors.LabelControl();
            this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).BeginInit();
            this.panelFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboTiendas.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboCajas.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboCajeros.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboVendedores.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboCategorias.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboFamilias.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboSubfamilias.Properties)).BeginInit();
            this.SuspendLayout();
            // gridControl1
            this.gridControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridControl1.Location = new System.Drawing.Point(0, 84);
            this.gridControl1.MainView = this.gridView1;
            this.gridControl1.Name = "gridControl1";
            this.gridControl1.Size = new System.Drawing.Size(800, 366);
            this.gridControl1.TabIndex = 1;
            this.gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridView1 });
            this.gridView1.GridControl = this.gridControl1;
            this.gridView1.Name = "gridView1";
            this.gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            this.gridView1.OptionsBehavior.Editable = false;
            this.gridView1.OptionsBehavior.ReadOnly = true;
            this.gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView1.OptionsView.ShowGroupPanel = true;
            this.gridView1.OptionsView.ShowIndicator = false;
            // panelFiltros: FlowLayoutPanel (banda/acciones de consultas).
            this.panelFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelFiltros.Name = "bandaAccionesConsulta";
            this.panelFiltros.AutoSize = true;
            this.panelFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelFiltros.WrapContents = true;
            this.panelFiltros.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.panelFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.panelFiltros.MinimumSize = new System.Drawing.Size(0, 38);
            this.panelFiltros.TabIndex = 0;
            // Celdas de una línea (flujo horizontal del panel): etiqueta + editor.
            this.celdaDesde.Size = new System.Drawing.Size(166, 26);
            this.celdaDesde.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblDesde.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblDesde.Location = new System.Drawing.Point(0, 5);
            this.lblDesde.Name = "lblDesde";
            this.lblDesde.Size = new System.Drawing.Size(44, 16);
            this.lblDesde.Text = "Desde:";
            this.dtDesde.Location = new System.Drawing.Point(48, 3);
            this.dtDesde.Name = "dtDesde";
            this.dtDesde.Size = new System.Drawing.Size(110, 20);
            this.dtDesde.TabIndex = 0;
            this.celdaDesde.Controls.Add(this.lblDesde);
            this.celdaDesde.Controls.Add(this.dtDesde);
            this.celdaHasta.Size = new System.Drawing.Size(166, 26);
            this.celdaHasta.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblHasta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblHasta.Location = new System.Drawing.Point(0, 5);
            this.lblHasta.Name = "lblHasta";
            this.lblHasta.Size = new System.Drawing.Size(44, 16);
            this.lblHasta.Text = "Hasta:";
            this.dtHasta.Location = new System.Drawing.Point(48, 3);
            this.dtHasta.Name = "dtHasta";
            this.dtHasta.Size = new System.Drawing.Size(110, 20);
            this.dtHasta.TabIndex = 1;
            this.celdaHasta.Controls.Add(this.lblHasta);
            this.celdaHasta.Controls.Add(this.dtHasta);
            this.celdaTiendas.Size = new System.Drawing.Size(210, 26);
            this.celdaTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblTiendas.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTiendas.Location = new System.Drawing.Point(0, 5);
            this.lblTiendas.Name = "lblTiendas";
            this.lblTiendas.Size = new System.Drawing.Size(48, 16);
            this.lblTiendas.Text = "Tienda:";
            this.cboTiendas.Location = new System.Drawing.Point(52, 3);
            this.cboTiendas.Name = "cboTiendas";
            this.cboTiendas.Size = new System.Drawing.Size(150, 20);
            this.cboTiendas.TabIndex = 2;
            this.cboTiendas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.celdaTiendas.Controls.Add(this.lblTiendas);
            this.celdaTiendas.Controls.Add(this.cboTiendas);
            this.celdaCajas.Size = new System.Drawing.Size(198, 26);
            this.celdaCajas.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblCajas.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCajas.Location = new System.Drawing.Point(0, 5);
            this.lblCajas.Name = "lblCajas";
            this.lblCajas.Size = new System.Drawing.Size(36, 16);
            this.lblCajas.Text = "Caja:";
            this.cboCajas.Location = new System.Drawing.Point(40, 3);
            this.cboCajas.Name = "cboCajas";
            this.cboCajas.Size = new System.Drawing.Size(150, 20);
            this.cboCajas.TabIndex = 3;
            this.cboCajas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.celdaCajas.Controls.Add(this.lblCajas);
            this.celdaCajas.Controls.Add(this.cboCajas);
            this.celdaCajeros.Size = new System.Drawing.Size(208, 26);
            this.celdaCajeros.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblCajeros.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCajeros.Location = new System.Drawing.Point(0, 5);
            this.lblCajeros.Name = "lblCajeros";
            this.lblCajeros.Size = new System.Drawing.Size(46, 16);
            this.lblCajeros.Text = "Cajero:";
            this.cboCajeros.Location = new System.Drawing.Point(50, 3);
            this.cboCajeros.Name = "cboCajeros";
            this.cboCajeros.Size = new System.Drawing.Size(150, 20);
            this.cboCajeros.TabIndex = 4;
            this.cboCajeros.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.celdaCajeros.Controls.Add(this.lblCajeros);
            this.celdaCajeros.Controls.Add(this.cboCajeros);
            this.celdaVendedores.Size = new System.Drawing.Size(220, 26);
            this.celdaVendedores.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblVendedores.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblVendedores.Location = new System.Drawing.Point(0, 5);
            this.lblVendedores.Name = "lblVendedores";
            this.lblVendedores.Size = new System.Drawing.Size(58, 16);
            this.lblVendedores.Text = "Vendedor:";
            this.cboVendedores.Location = new System.Drawing.Point(62, 3);
            this.cboVendedores.Name = "cboVendedores";
            this.cboVendedores.Size = new System.Drawing.Size(150, 20);
            this.cboVendedores.TabIndex = 5;
            this.cboVendedores.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.celdaVendedores.Controls.Add(this.lblVendedores);
            this.celdaVendedores.Controls.Add(this.cboVendedores);
            this.celdaCategorias.Size = new System.Drawing.Size(222, 26);
            this.celdaCategorias.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblCategorias.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCategorias.Location = new System.Drawing.Point(0, 5);
            this.lblCategorias.Name = "lblCategorias";
            this.lblCategorias.Size = new System.Drawing.Size(60, 16);
            this.lblCategorias.Text = "Categoría:";
            this.cboCategorias.Location = new System.Drawing.Point(64, 3);
            this.cboCategorias.Name = "cboCategorias";
            this.cboCategorias.Size = new System.Drawing.Size(150, 20);
            this.cboCategorias.TabIndex = 6;
            this.cboCategorias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.celdaCategorias.Controls.Add(this.lblCategorias);
            this.celdaCategorias.Controls.Add(this.cboCategorias);
            this.celdaFamilias.Size = new System.Drawing.Size(210, 26);
            this.celdaFamilias.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblFamilias.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblFamilias.Location = new System.Drawing.Point(0, 5);
            this.lblFamilias.Name = "lblFamilias";
            this.lblFamilias.Size = new System.Drawing.Size(48, 16);
            this.lblFamilias.Text = "Familia:";
            this.cboFamilias.Location = new System.Drawing.Point(52, 3);
            this.cboFamilias.Name = "cboFamilias";
            this.cboFamilias.Size = new System.Drawing.Size(150, 20);
            this.cboFamilias.TabIndex = 7;
            this.cboFamilias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.celdaFamilias.Controls.Add(this.lblFamilias);
            this.celdaFamilias.Controls.Add(this.cboFamilias);
            this.celdaSubfamilias.Size = new System.Drawing.Size(224, 26);
            this.celdaSubfamilias.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.lblSubfamilias.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSubfamilias.Location = new System.Drawing.Point(0, 5);
            this.lblSubfamilias.Name = "lblSubfamilias";
            this.lblSubfamilias.Size = new System.Drawing.Size(62, 16);
            this.lblSubfamilias.Text = "Subfamilia:";
            this.cboSubfamilias.Location = new System.Drawing.Point(66, 3);
            this.cboSubfamilias.Name = "cboSubfamilias";
            this.cboSubfamilias.Size = new System.Drawing.Size(150, 20);
            this.cboSubfamilias.TabIndex = 8;
            this.cboSubfamilias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.celdaSubfamilias.Controls.Add(this.lblSubfamilias);
            this.celdaSubfamilias.Controls.Add(this.cboSubfamilias);
            // dtDesde
            this.dtDesde.EditValue = null;
            this.dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtDesde.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtDesde.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtDesde.Properties.Mask.EditMask = "dd/MM/yyyy";
            // dtHasta
            this.dtHasta.EditValue = null;
            this.dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtHasta.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtHasta.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtHasta.Properties.Mask.EditMask = "dd/MM/yyyy";
            // btnConsultar
            this.btnConsultar.Name = "btnConsultar";
            this.btnConsultar.Size = new System.Drawing.Size(110, 24);
            this.btnConsultar.Margin = new System.Windows.Forms.Padding(0, 4, 12, 4);
            this.btnConsultar.TabIndex = 9;
            this.btnConsultar.Text = "Consultar";
            this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
            // panelFiltros: orden de alta = orden visual.
            this.panelFiltros.Controls.Add(this.celdaDesde);
            this.panelFiltros.Controls.Add(this.celdaHasta);
            this.panelFiltros.Controls.Add(this.celdaTiendas);
            this.panelFiltros.Controls.Add(this.celdaCajas);
            this.panelFiltros.Controls.Add(this.celdaCajeros);
            this.panelFiltros.Controls.Add(this.celdaVendedores);
            this.panelFiltros.Controls.Add(this.celdaCategorias);
            this.panelFiltros.Controls.Add(this.celdaFamilias);
            this.panelFiltros.Controls.Add(this.celdaSubfamilias);
            this.panelFiltros.Controls.Add(this.btnConsultar);
            // Form
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.gridControl1);
            this.Controls.Add(this.panelFiltros);
            this.Name = "DetalleVentasFrm";
            this.Text = "Detalle de Ventas";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.DetalleVentasFrm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.gridControl1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboTiendas.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboCajas.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboCajeros.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboVendedores.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboCategorias.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboFamilias.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cboSubfamilias.Properties)).EndInit();
            this.panelFiltros.ResumeLayout(false);
            this.panelFiltros.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
