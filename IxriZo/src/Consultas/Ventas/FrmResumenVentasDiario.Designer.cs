namespace IxriZo.Consultas.Ventas
{
    partial class FrmResumenVentasDiario
    {
        private System.ComponentModel.IContainer components = null;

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
            this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpDesde = new System.Windows.Forms.TableLayoutPanel();
            this.lblDesde = new DevExpress.XtraEditors.LabelControl();
            this.dtDesde = new DevExpress.XtraEditors.DateEdit();
            this.tlpHasta = new System.Windows.Forms.TableLayoutPanel();
            this.lblHasta = new DevExpress.XtraEditors.LabelControl();
            this.dtHasta = new DevExpress.XtraEditors.DateEdit();
            this.tlpTienda = new System.Windows.Forms.TableLayoutPanel();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this.lkpTienda = new DevExpress.XtraEditors.LookUpEdit();
            this.tlpCaja = new System.Windows.Forms.TableLayoutPanel();
            this.lblCaja = new DevExpress.XtraEditors.LabelControl();
            this.lkpCaja = new DevExpress.XtraEditors.LookUpEdit();
            this.tlpCajero = new System.Windows.Forms.TableLayoutPanel();
            this.lblCajero = new DevExpress.XtraEditors.LabelControl();
            this.lkpCajero = new DevExpress.XtraEditors.LookUpEdit();
            this.tlpVendedor = new System.Windows.Forms.TableLayoutPanel();
            this.lblVendedor = new DevExpress.XtraEditors.LabelControl();
            this.lkpVendedor = new DevExpress.XtraEditors.LookUpEdit();
            this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this.btnExportar = new DevExpress.XtraEditors.SimpleButton();
            this.lblEstado = new DevExpress.XtraEditors.LabelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpFiltros.SuspendLayout();
            this.tlpDesde.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).BeginInit();
            this.tlpHasta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).BeginInit();
            this.tlpTienda.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).BeginInit();
            this.tlpCaja.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpCaja.Properties)).BeginInit();
            this.tlpCajero.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpCajero.Properties)).BeginInit();
            this.tlpVendedor.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpVendedor.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            this.SuspendLayout();
            // 
            // flpFiltros
            // 
            this.flpFiltros.AutoSize = true;
            this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpFiltros.Controls.Add(this.tlpDesde);
            this.flpFiltros.Controls.Add(this.tlpHasta);
            this.flpFiltros.Controls.Add(this.tlpTienda);
            this.flpFiltros.Controls.Add(this.tlpCaja);
            this.flpFiltros.Controls.Add(this.tlpCajero);
            this.flpFiltros.Controls.Add(this.tlpVendedor);
            this.flpFiltros.Controls.Add(this.btnConsultar);
            this.flpFiltros.Controls.Add(this.btnExportar);
            this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpFiltros.Name = "flpFiltros";
            this.flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.flpFiltros.TabIndex = 0;
            // 
            // tlpDesde
            // 
            this.tlpDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpDesde.AutoSize = true;
            this.tlpDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpDesde.ColumnCount = 2;
            this.tlpDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpDesde.Controls.Add(this.lblDesde, 0, 0);
            this.tlpDesde.Controls.Add(this.dtDesde, 1, 0);
            this.tlpDesde.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpDesde.Name = "tlpDesde";
            this.tlpDesde.RowCount = 1;
            this.tlpDesde.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpDesde.TabIndex = 0;
            // 
            // lblDesde
            // 
            this.lblDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblDesde.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblDesde.Name = "lblDesde";
            this.lblDesde.TabIndex = 0;
            this.lblDesde.Text = "Desde:";
            // 
            // dtDesde
            // 
            this.dtDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.dtDesde.EditValue = null;
            this.dtDesde.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.dtDesde.Name = "dtDesde";
            this.dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtDesde.Size = new System.Drawing.Size(115, 20);
            this.dtDesde.TabIndex = 1;
            // 
            // tlpHasta
            // 
            this.tlpHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpHasta.AutoSize = true;
            this.tlpHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpHasta.ColumnCount = 2;
            this.tlpHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpHasta.Controls.Add(this.lblHasta, 0, 0);
            this.tlpHasta.Controls.Add(this.dtHasta, 1, 0);
            this.tlpHasta.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpHasta.Name = "tlpHasta";
            this.tlpHasta.RowCount = 1;
            this.tlpHasta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpHasta.TabIndex = 1;
            // 
            // lblHasta
            // 
            this.lblHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblHasta.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblHasta.Name = "lblHasta";
            this.lblHasta.TabIndex = 0;
            this.lblHasta.Text = "Hasta:";
            // 
            // dtHasta
            // 
            this.dtHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.dtHasta.EditValue = null;
            this.dtHasta.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.dtHasta.Name = "dtHasta";
            this.dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtHasta.Size = new System.Drawing.Size(115, 20);
            this.dtHasta.TabIndex = 1;
            // 
            // tlpTienda
            // 
            this.tlpTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpTienda.AutoSize = true;
            this.tlpTienda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpTienda.ColumnCount = 2;
            this.tlpTienda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpTienda.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpTienda.Controls.Add(this.lblTienda, 0, 0);
            this.tlpTienda.Controls.Add(this.lkpTienda, 1, 0);
            this.tlpTienda.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpTienda.Name = "tlpTienda";
            this.tlpTienda.RowCount = 1;
            this.tlpTienda.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpTienda.TabIndex = 2;
            // 
            // lblTienda
            // 
            this.lblTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTienda.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.TabIndex = 0;
            this.lblTienda.Text = "Tienda:";
            // 
            // lkpTienda
            // 
            this.lkpTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lkpTienda.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.lkpTienda.Name = "lkpTienda";
            this.lkpTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpTienda.Properties.DisplayMember = "Nombre";
            this.lkpTienda.Properties.NullText = "(Todas)";
            this.lkpTienda.Properties.ValueMember = "Id";
            this.lkpTienda.Size = new System.Drawing.Size(180, 20);
            this.lkpTienda.TabIndex = 1;
            this.lkpTienda.EditValueChanged += new System.EventHandler(this.lkpTienda_EditValueChanged);
            // 
            // tlpCaja
            // 
            this.tlpCaja.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCaja.AutoSize = true;
            this.tlpCaja.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCaja.ColumnCount = 2;
            this.tlpCaja.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCaja.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCaja.Controls.Add(this.lblCaja, 0, 0);
            this.tlpCaja.Controls.Add(this.lkpCaja, 1, 0);
            this.tlpCaja.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCaja.Name = "tlpCaja";
            this.tlpCaja.RowCount = 1;
            this.tlpCaja.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCaja.TabIndex = 3;
            // 
            // lblCaja
            // 
            this.lblCaja.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblCaja.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblCaja.Name = "lblCaja";
            this.lblCaja.TabIndex = 0;
            this.lblCaja.Text = "Caja:";
            // 
            // lkpCaja
            // 
            this.lkpCaja.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lkpCaja.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.lkpCaja.Name = "lkpCaja";
            this.lkpCaja.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpCaja.Properties.DisplayMember = "Nombre";
            this.lkpCaja.Properties.NullText = "(Todas)";
            this.lkpCaja.Properties.ValueMember = "Id";
            this.lkpCaja.Size = new System.Drawing.Size(180, 20);
            this.lkpCaja.TabIndex = 1;
            // 
            // tlpCajero
            // 
            this.tlpCajero.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCajero.AutoSize = true;
            this.tlpCajero.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCajero.ColumnCount = 2;
            this.tlpCajero.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCajero.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCajero.Controls.Add(this.lblCajero, 0, 0);
            this.tlpCajero.Controls.Add(this.lkpCajero, 1, 0);
            this.tlpCajero.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCajero.Name = "tlpCajero";
            this.tlpCajero.RowCount = 1;
            this.tlpCajero.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCajero.TabIndex = 4;
            // 
            // lblCajero
            // 
            this.lblCajero.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblCajero.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblCajero.Name = "lblCajero";
            this.lblCajero.TabIndex = 0;
            this.lblCajero.Text = "Cajero:";
            // 
            // lkpCajero
            // 
            this.lkpCajero.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lkpCajero.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.lkpCajero.Name = "lkpCajero";
            this.lkpCajero.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpCajero.Properties.DisplayMember = "Nombre";
            this.lkpCajero.Properties.NullText = "(Todos)";
            this.lkpCajero.Properties.ValueMember = "Id";
            this.lkpCajero.Size = new System.Drawing.Size(180, 20);
            this.lkpCajero.TabIndex = 1;
            // 
            // tlpVendedor
            // 
            this.tlpVendedor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpVendedor.AutoSize = true;
            this.tlpVendedor.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpVendedor.ColumnCount = 2;
            this.tlpVendedor.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpVendedor.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpVendedor.Controls.Add(this.lblVendedor, 0, 0);
            this.tlpVendedor.Controls.Add(this.lkpVendedor, 1, 0);
            this.tlpVendedor.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpVendedor.Name = "tlpVendedor";
            this.tlpVendedor.RowCount = 1;
            this.tlpVendedor.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpVendedor.TabIndex = 5;
            // 
            // lblVendedor
            // 
            this.lblVendedor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblVendedor.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            this.lblVendedor.Name = "lblVendedor";
            this.lblVendedor.TabIndex = 0;
            this.lblVendedor.Text = "Vendedor:";
            // 
            // lkpVendedor
            // 
            this.lkpVendedor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lkpVendedor.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.lkpVendedor.Name = "lkpVendedor";
            this.lkpVendedor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpVendedor.Properties.DisplayMember = "Nombre";
            this.lkpVendedor.Properties.NullText = "(Todos)";
            this.lkpVendedor.Properties.ValueMember = "Id";
            this.lkpVendedor.Size = new System.Drawing.Size(180, 20);
            this.lkpVendedor.TabIndex = 1;
            // 
            // btnConsultar
            // 
            this.btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnConsultar.Name = "btnConsultar";
            this.btnConsultar.Size = new System.Drawing.Size(110, 28);
            this.btnConsultar.TabIndex = 6;
            this.btnConsultar.Text = TextoConsultar;
            this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
            // 
            // btnExportar
            // 
            this.btnExportar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnExportar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnExportar.Name = "btnExportar";
            this.btnExportar.Size = new System.Drawing.Size(120, 28);
            this.btnExportar.TabIndex = 7;
            this.btnExportar.Text = "Exportar Excel";
            this.btnExportar.Click += new System.EventHandler(this.btnExportar_Click);
            // 
            // lblEstado
            // 
            this.lblEstado.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblEstado.Appearance.Options.UseFont = true;
            this.lblEstado.Appearance.Options.UseTextOptions = true;
            this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Padding = new System.Windows.Forms.Padding(10, 5, 10, 5);
            this.lblEstado.TabIndex = 2;
            this.lblEstado.Text = "Elija el periodo y presione Consultar.";
            // 
            // grid
            // 
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.TabIndex = 1;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.view});
            // 
            // view
            // 
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsBehavior.Editable = false;
            this.view.OptionsView.ShowFooter = true;
            this.view.OptionsView.ShowGroupPanel = true;
            // 
            // FrmResumenVentasDiario
            // 
            this.ClientSize = new System.Drawing.Size(1164, 601);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.flpFiltros);
            this.Controls.Add(this.lblEstado);
            this.Name = "FrmResumenVentasDiario";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Titulo;
            this.Load += new System.EventHandler(this.FrmResumenVentasDiario_Load);
            this.flpFiltros.ResumeLayout(false);
            this.flpFiltros.PerformLayout();
            this.tlpDesde.ResumeLayout(false);
            this.tlpDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).EndInit();
            this.tlpHasta.ResumeLayout(false);
            this.tlpHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).EndInit();
            this.tlpTienda.ResumeLayout(false);
            this.tlpTienda.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).EndInit();
            this.tlpCaja.ResumeLayout(false);
            this.tlpCaja.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpCaja.Properties)).EndInit();
            this.tlpCajero.ResumeLayout(false);
            this.tlpCajero.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpCajero.Properties)).EndInit();
            this.tlpVendedor.ResumeLayout(false);
            this.tlpVendedor.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpVendedor.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.FlowLayoutPanel flpFiltros;
        private System.Windows.Forms.TableLayoutPanel tlpDesde;
        private DevExpress.XtraEditors.LabelControl lblDesde;
        private DevExpress.XtraEditors.DateEdit dtDesde;
        private System.Windows.Forms.TableLayoutPanel tlpHasta;
        private DevExpress.XtraEditors.LabelControl lblHasta;
        private DevExpress.XtraEditors.DateEdit dtHasta;
        private System.Windows.Forms.TableLayoutPanel tlpTienda;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        private DevExpress.XtraEditors.LookUpEdit lkpTienda;
        private System.Windows.Forms.TableLayoutPanel tlpCaja;
        private DevExpress.XtraEditors.LabelControl lblCaja;
        private DevExpress.XtraEditors.LookUpEdit lkpCaja;
        private System.Windows.Forms.TableLayoutPanel tlpCajero;
        private DevExpress.XtraEditors.LabelControl lblCajero;
        private DevExpress.XtraEditors.LookUpEdit lkpCajero;
        private System.Windows.Forms.TableLayoutPanel tlpVendedor;
        private DevExpress.XtraEditors.LabelControl lblVendedor;
        private DevExpress.XtraEditors.LookUpEdit lkpVendedor;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraEditors.SimpleButton btnExportar;
        private DevExpress.XtraEditors.LabelControl lblEstado;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
    }
}
