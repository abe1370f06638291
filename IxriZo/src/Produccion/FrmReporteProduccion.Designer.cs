namespace IxriZo.Produccion
{
    partial class FrmReporteProduccion
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpCeldaDesde = new System.Windows.Forms.TableLayoutPanel();
            this.lblDesde = new DevExpress.XtraEditors.LabelControl();
            this.dtDesde = new DevExpress.XtraEditors.DateEdit();
            this.tlpCeldaHasta = new System.Windows.Forms.TableLayoutPanel();
            this.lblHasta = new DevExpress.XtraEditors.LabelControl();
            this.dtHasta = new DevExpress.XtraEditors.DateEdit();
            this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this.btnVistaPrevia = new DevExpress.XtraEditors.SimpleButton();
            this.btnPdf = new DevExpress.XtraEditors.SimpleButton();
            this.btnExcel = new DevExpress.XtraEditors.SimpleButton();
            this.lblResumen = new DevExpress.XtraEditors.LabelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpFiltros.SuspendLayout();
            this.tlpCeldaDesde.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).BeginInit();
            this.tlpCeldaHasta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            this.SuspendLayout();
            //
            // flpFiltros
            //
            this.flpFiltros.AutoSize = true;
            this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpFiltros.Controls.Add(this.tlpCeldaDesde);
            this.flpFiltros.Controls.Add(this.tlpCeldaHasta);
            this.flpFiltros.Controls.Add(this.btnConsultar);
            this.flpFiltros.Controls.Add(this.btnVistaPrevia);
            this.flpFiltros.Controls.Add(this.btnPdf);
            this.flpFiltros.Controls.Add(this.btnExcel);
            this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpFiltros.Name = "flpFiltros";
            this.flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.flpFiltros.TabIndex = 0;
            //
            // tlpCeldaDesde
            //
            this.tlpCeldaDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaDesde.AutoSize = true;
            this.tlpCeldaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaDesde.ColumnCount = 2;
            this.tlpCeldaDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDesde.Controls.Add(this.lblDesde, 0, 0);
            this.tlpCeldaDesde.Controls.Add(this.dtDesde, 1, 0);
            this.tlpCeldaDesde.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaDesde.Name = "tlpCeldaDesde";
            this.tlpCeldaDesde.RowCount = 1;
            this.tlpCeldaDesde.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaDesde.TabIndex = 0;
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
            // tlpCeldaHasta
            //
            this.tlpCeldaHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tlpCeldaHasta.AutoSize = true;
            this.tlpCeldaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpCeldaHasta.ColumnCount = 2;
            this.tlpCeldaHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaHasta.Controls.Add(this.lblHasta, 0, 0);
            this.tlpCeldaHasta.Controls.Add(this.dtHasta, 1, 0);
            this.tlpCeldaHasta.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.tlpCeldaHasta.Name = "tlpCeldaHasta";
            this.tlpCeldaHasta.RowCount = 1;
            this.tlpCeldaHasta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCeldaHasta.TabIndex = 1;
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
            // btnConsultar
            //
            this.btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            this.btnConsultar.Name = "btnConsultar";
            this.btnConsultar.Size = new System.Drawing.Size(110, 28);
            this.btnConsultar.TabIndex = 2;
            this.btnConsultar.Text = TextoConsultar;
            this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
            //
            // btnVistaPrevia
            //
            this.btnVistaPrevia.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnVistaPrevia.Name = "btnVistaPrevia";
            this.btnVistaPrevia.Size = new System.Drawing.Size(165, 28);
            this.btnVistaPrevia.TabIndex = 3;
            this.btnVistaPrevia.Text = "Imprimir / Vista previa";
            this.btnVistaPrevia.Click += new System.EventHandler(this.btnVistaPrevia_Click);
            //
            // btnPdf
            //
            this.btnPdf.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnPdf.Name = "btnPdf";
            this.btnPdf.Size = new System.Drawing.Size(120, 28);
            this.btnPdf.TabIndex = 4;
            this.btnPdf.Text = "Exportar PDF";
            this.btnPdf.Click += new System.EventHandler(this.btnPdf_Click);
            //
            // btnExcel
            //
            this.btnExcel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnExcel.Name = "btnExcel";
            this.btnExcel.Size = new System.Drawing.Size(120, 28);
            this.btnExcel.TabIndex = 5;
            this.btnExcel.Text = "Exportar Excel";
            this.btnExcel.Click += new System.EventHandler(this.btnExcel_Click);
            //
            // lblResumen
            //
            this.lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblResumen.Appearance.Options.UseFont = true;
            this.lblResumen.Appearance.Options.UseTextOptions = true;
            this.lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblResumen.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblResumen.Name = "lblResumen";
            this.lblResumen.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblResumen.TabIndex = 1;
            this.lblResumen.Text = "Elija el periodo y presione Consultar: estándar contra real, merma y margen de las órdenes terminadas.";
            //
            // grid
            //
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.TabIndex = 2;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
                this.view});
            //
            // view
            //
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsBehavior.Editable = false;
            this.view.OptionsView.ColumnAutoWidth = false;
            this.view.OptionsView.ShowFooter = true;
            this.view.OptionsView.ShowGroupPanel = false;
            //
            // FrmReporteProduccion
            //
            this.ClientSize = new System.Drawing.Size(1000, 560);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblResumen);
            this.Controls.Add(this.flpFiltros);
            this.Name = "FrmReporteProduccion";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = Titulo;
            this.flpFiltros.ResumeLayout(false);
            this.flpFiltros.PerformLayout();
            this.tlpCeldaDesde.ResumeLayout(false);
            this.tlpCeldaDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).EndInit();
            this.tlpCeldaHasta.ResumeLayout(false);
            this.tlpCeldaHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.FlowLayoutPanel flpFiltros;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaDesde;
        private DevExpress.XtraEditors.LabelControl lblDesde;
        private DevExpress.XtraEditors.DateEdit dtDesde;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaHasta;
        private DevExpress.XtraEditors.LabelControl lblHasta;
        private DevExpress.XtraEditors.DateEdit dtHasta;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraEditors.SimpleButton btnVistaPrevia;
        private DevExpress.XtraEditors.SimpleButton btnPdf;
        private DevExpress.XtraEditors.SimpleButton btnExcel;
        private DevExpress.XtraEditors.LabelControl lblResumen;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
    }
}
