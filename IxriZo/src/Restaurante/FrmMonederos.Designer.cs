namespace IxriZo.Restaurante
{
    partial class FrmMonederos
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.FlowLayoutPanel flpBarra;
        private DevExpress.XtraEditors.SimpleButton btnNuevo;
        private DevExpress.XtraEditors.SimpleButton btnMov;
        private DevExpress.XtraEditors.SimpleButton btnToggle;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;

        /// <summary>
        /// Limpiar los recursos que se estén utilizando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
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
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.flpBarra = new System.Windows.Forms.FlowLayoutPanel();
            this.btnNuevo = new DevExpress.XtraEditors.SimpleButton();
            this.btnMov = new DevExpress.XtraEditors.SimpleButton();
            this.btnToggle = new DevExpress.XtraEditors.SimpleButton();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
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
            this.flpBarra.Controls.Add(this.btnNuevo);
            this.flpBarra.Controls.Add(this.btnMov);
            this.flpBarra.Controls.Add(this.btnToggle);
            this.flpBarra.Controls.Add(this.btnCerrar);
            this.flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
            this.flpBarra.Location = new System.Drawing.Point(0, 0);
            this.flpBarra.Name = "flpBarra";
            this.flpBarra.Padding = new System.Windows.Forms.Padding(4);
            this.flpBarra.Size = new System.Drawing.Size(760, 64);
            this.flpBarra.TabIndex = 0;
            // 
            // btnNuevo
            // 
            this.btnNuevo.Margin = new System.Windows.Forms.Padding(4);
            this.btnNuevo.Name = "btnNuevo";
            this.btnNuevo.Size = new System.Drawing.Size(160, 48);
            this.btnNuevo.TabIndex = 0;
            this.btnNuevo.Text = "Nuevo monedero";
            this.btnNuevo.Click += new System.EventHandler(this.btnNuevo_Click);
            // 
            // btnMov
            // 
            this.btnMov.Margin = new System.Windows.Forms.Padding(4);
            this.btnMov.Name = "btnMov";
            this.btnMov.Size = new System.Drawing.Size(250, 48);
            this.btnMov.TabIndex = 1;
            this.btnMov.Text = "Recargar / transferir / ajustar";
            this.btnMov.Click += new System.EventHandler(this.btnMov_Click);
            // 
            // btnToggle
            // 
            this.btnToggle.Margin = new System.Windows.Forms.Padding(4);
            this.btnToggle.Name = "btnToggle";
            this.btnToggle.Size = new System.Drawing.Size(180, 48);
            this.btnToggle.TabIndex = 2;
            this.btnToggle.Text = "Activar / desactivar";
            this.btnToggle.Click += new System.EventHandler(this.btnToggle_Click);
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
            // _grid
            // 
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.Location = new System.Drawing.Point(0, 64);
            this._grid.MainView = this._view;
            this._grid.Name = "_grid";
            this._grid.Size = new System.Drawing.Size(760, 396);
            this._grid.TabIndex = 1;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this._view});
            // 
            // _view
            // 
            this._view.GridControl = this._grid;
            this._view.Name = "_view";
            this._view.OptionsBehavior.Editable = false;
            this._view.OptionsSelection.MultiSelect = false;
            this._view.OptionsView.ShowGroupPanel = false;
            this._view.DoubleClick += new System.EventHandler(this._view_DoubleClick);
            // 
            // FrmMonederos
            // 
            this.ClientSize = new System.Drawing.Size(760, 460);
            this.Controls.Add(this._grid);
            this.Controls.Add(this.flpBarra);
            this.MinimumSize = new System.Drawing.Size(480, 320);
            this.Name = "FrmMonederos";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Monederos / Gift Cards";
            this.Load += new System.EventHandler(this.FrmMonederos_Load);
            this.flpBarra.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
