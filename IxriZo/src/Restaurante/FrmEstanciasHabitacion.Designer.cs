namespace IxriZo.Restaurante
{
    partial class FrmEstanciasHabitacion
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.FlowLayoutPanel flpBarra;
        private DevExpress.XtraEditors.SimpleButton btnCheckIn;
        private DevExpress.XtraEditors.SimpleButton btnCheckOut;
        private DevExpress.XtraEditors.SimpleButton btnCatalogo;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.LabelControl lblInfo;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.flpBarra = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCheckIn = new DevExpress.XtraEditors.SimpleButton();
            this.btnCheckOut = new DevExpress.XtraEditors.SimpleButton();
            this.btnCatalogo = new DevExpress.XtraEditors.SimpleButton();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.lblInfo = new DevExpress.XtraEditors.LabelControl();
            this._grid = new DevExpress.XtraGrid.GridControl();
            this._view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpBarra.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).BeginInit();
            this.SuspendLayout();
            //
            // flpBarra
            //
            this.flpBarra.AutoSize = true;
            this.flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBarra.Controls.Add(this.btnCheckIn);
            this.flpBarra.Controls.Add(this.btnCheckOut);
            this.flpBarra.Controls.Add(this.btnCatalogo);
            this.flpBarra.Controls.Add(this.btnCerrar);
            this.flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpBarra.Location = new System.Drawing.Point(0, 0);
            this.flpBarra.Name = "flpBarra";
            this.flpBarra.Padding = new System.Windows.Forms.Padding(4);
            this.flpBarra.Size = new System.Drawing.Size(760, 64);
            this.flpBarra.TabIndex = 0;
            //
            // btnCheckIn
            //
            this.btnCheckIn.Margin = new System.Windows.Forms.Padding(4);
            this.btnCheckIn.Name = "btnCheckIn";
            this.btnCheckIn.Size = new System.Drawing.Size(200, 48);
            this.btnCheckIn.TabIndex = 0;
            this.btnCheckIn.Text = "Check-in (abrir estancia)";
            this.btnCheckIn.Click += new System.EventHandler(this.btnCheckIn_Click);
            //
            // btnCheckOut
            //
            this.btnCheckOut.Margin = new System.Windows.Forms.Padding(4);
            this.btnCheckOut.Name = "btnCheckOut";
            this.btnCheckOut.Size = new System.Drawing.Size(210, 48);
            this.btnCheckOut.TabIndex = 1;
            this.btnCheckOut.Text = "Check-out (cerrar estancia)";
            this.btnCheckOut.Click += new System.EventHandler(this.btnCheckOut_Click);
            //
            // btnCatalogo
            //
            this.btnCatalogo.Margin = new System.Windows.Forms.Padding(4);
            this.btnCatalogo.Name = "btnCatalogo";
            this.btnCatalogo.Size = new System.Drawing.Size(200, 48);
            this.btnCatalogo.TabIndex = 2;
            this.btnCatalogo.Text = "Catálogo de habitaciones";
            this.btnCatalogo.Click += new System.EventHandler(this.btnCatalogo_Click);
            //
            // btnCerrar
            //
            this.btnCerrar.Margin = new System.Windows.Forms.Padding(4);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(110, 48);
            this.btnCerrar.TabIndex = 3;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            //
            // lblInfo
            //
            this.lblInfo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblInfo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblInfo.Location = new System.Drawing.Point(0, 64);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lblInfo.Size = new System.Drawing.Size(760, 24);
            this.lblInfo.TabIndex = 1;
            this.lblInfo.Text = "El consumo se carga a la habitación como forma de pago \"Cargo a habitación\" en el cobro de la comanda.";
            //
            // _grid
            //
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.Location = new System.Drawing.Point(0, 88);
            this._grid.MainView = this._view;
            this._grid.Name = "_grid";
            this._grid.Size = new System.Drawing.Size(760, 372);
            this._grid.TabIndex = 2;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });
            //
            // _view
            //
            this._view.GridControl = this._grid;
            this._view.Name = "_view";
            this._view.OptionsBehavior.Editable = false;
            this._view.OptionsView.ShowGroupPanel = false;
            //
            // FrmEstanciasHabitacion
            //
            this.ClientSize = new System.Drawing.Size(760, 460);
            this.Controls.Add(this._grid);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.flpBarra);
            this.MinimumSize = new System.Drawing.Size(480, 320);
            this.Name = "FrmEstanciasHabitacion";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Habitaciones — check-in / check-out";
            this.Load += new System.EventHandler(this.FrmEstanciasHabitacion_Load);
            this.flpBarra.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
