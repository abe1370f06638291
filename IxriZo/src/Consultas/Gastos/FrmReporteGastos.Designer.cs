namespace IxriZo.Consultas.Gastos
{
    partial class FrmReporteGastos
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
            this.lblResumen = new DevExpress.XtraEditors.LabelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.pnlAcciones = new DevExpress.XtraEditors.PanelControl();
            this.flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancelarGasto = new DevExpress.XtraEditors.SimpleButton();
            this.btnFolioFiscal = new DevExpress.XtraEditors.SimpleButton();
            this.btnNotaCredito = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlAcciones)).BeginInit();
            this.pnlAcciones.SuspendLayout();
            this.flpAcciones.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblResumen
            // 
            this.lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblResumen.Appearance.Options.UseFont = true;
            this.lblResumen.Appearance.Options.UseTextOptions = true;
            this.lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblResumen.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblResumen.Name = "lblResumen";
            this.lblResumen.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblResumen.TabIndex = 1;
            this.lblResumen.Text = TextoInicial;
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
            this.view.RowStyle += new DevExpress.XtraGrid.Views.Grid.RowStyleEventHandler(this.View_RowStyle);
            this.view.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.View_FocusedRowChanged);
            // 
            // pnlAcciones
            // 
            this.pnlAcciones.Controls.Add(this.flpAcciones);
            this.pnlAcciones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlAcciones.Name = "pnlAcciones";
            this.pnlAcciones.Size = new System.Drawing.Size(1100, 44);
            this.pnlAcciones.TabIndex = 3;
            // 
            // flpAcciones
            // 
            this.flpAcciones.Controls.Add(this.btnCancelarGasto);
            this.flpAcciones.Controls.Add(this.btnFolioFiscal);
            this.flpAcciones.Controls.Add(this.btnNotaCredito);
            this.flpAcciones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpAcciones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpAcciones.Name = "flpAcciones";
            this.flpAcciones.Padding = new System.Windows.Forms.Padding(4, 4, 4, 0);
            this.flpAcciones.TabIndex = 0;
            this.flpAcciones.WrapContents = false;
            // 
            // btnCancelarGasto
            // 
            this.btnCancelarGasto.Enabled = false;
            this.btnCancelarGasto.Name = "btnCancelarGasto";
            this.btnCancelarGasto.Size = new System.Drawing.Size(140, 30);
            this.btnCancelarGasto.TabIndex = 0;
            this.btnCancelarGasto.Text = "Cancelar gasto";
            this.btnCancelarGasto.ToolTip = "Cancela el gasto elegido: el renglón no se borra, queda marcado como cancelado y, si el efectivo salió de la caja, regresa como incremento.";
            this.btnCancelarGasto.Click += new System.EventHandler(this.btnCancelarGasto_Click);
            // 
            // btnFolioFiscal
            // 
            this.btnFolioFiscal.Enabled = false;
            this.btnFolioFiscal.Name = "btnFolioFiscal";
            this.btnFolioFiscal.Size = new System.Drawing.Size(150, 30);
            this.btnFolioFiscal.TabIndex = 1;
            this.btnFolioFiscal.Text = "Folio fiscal y XML…";
            this.btnFolioFiscal.ToolTip = "Asigna al gasto elegido el folio fiscal (UUID) o el XML de su factura, o guarda el XML que ya tiene.";
            this.btnFolioFiscal.Click += new System.EventHandler(this.btnFolioFiscal_Click);
            // 
            // btnNotaCredito
            // 
            this.btnNotaCredito.Enabled = false;
            this.btnNotaCredito.Name = "btnNotaCredito";
            this.btnNotaCredito.Size = new System.Drawing.Size(150, 30);
            this.btnNotaCredito.TabIndex = 2;
            this.btnNotaCredito.Text = "Nota de crédito…";
            this.btnNotaCredito.ToolTip = "Registra la bonificación o devolución que el proveedor otorgó sobre el gasto elegido, o cancela una nota.";
            this.btnNotaCredito.Click += new System.EventHandler(this.btnNotaCredito_Click);
            // 
            // FrmReporteGastos
            // 
            this.ClientSize = new System.Drawing.Size(1100, 620);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblResumen);
            this.Controls.Add(this.pnlAcciones);
            this.Name = "FrmReporteGastos";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Gastos";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.FrmReporteGastos_Load);
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlAcciones)).EndInit();
            this.pnlAcciones.ResumeLayout(false);
            this.pnlAcciones.PerformLayout();
            this.flpAcciones.ResumeLayout(false);
            this.flpAcciones.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private DevExpress.XtraEditors.LabelControl lblResumen;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
        private DevExpress.XtraEditors.PanelControl pnlAcciones;
        private System.Windows.Forms.FlowLayoutPanel flpAcciones;
        private DevExpress.XtraEditors.SimpleButton btnCancelarGasto;
        private DevExpress.XtraEditors.SimpleButton btnFolioFiscal;
        private DevExpress.XtraEditors.SimpleButton btnNotaCredito;
    }
}
