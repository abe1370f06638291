namespace IxriZo.Restaurante
{
    partial class CorteMeseroFrm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.FlowLayoutPanel flpBarra;
        private DevExpress.XtraEditors.SimpleButton btnImprimir;
        private DevExpress.XtraEditors.CheckEdit chkPorCategoria;
        private DevExpress.XtraEditors.CheckEdit chkPorArticulo;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.LabelControl _lblResumen;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.flpBarra          = new System.Windows.Forms.FlowLayoutPanel();
            this.btnImprimir       = new DevExpress.XtraEditors.SimpleButton();
            this.chkPorCategoria   = new DevExpress.XtraEditors.CheckEdit();
            this.chkPorArticulo    = new DevExpress.XtraEditors.CheckEdit();
            this.btnCerrar         = new DevExpress.XtraEditors.SimpleButton();
            this._lblResumen       = new DevExpress.XtraEditors.LabelControl();
            this._grid             = new DevExpress.XtraGrid.GridControl();
            this._view             = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.flpBarra.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chkPorCategoria.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkPorArticulo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).BeginInit();
            this.SuspendLayout();

            // Barra
            this.flpBarra.AutoSize       = true;
            this.flpBarra.AutoSizeMode   = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBarra.Controls.Add(this.btnImprimir);
            this.flpBarra.Controls.Add(this.chkPorCategoria);
            this.flpBarra.Controls.Add(this.chkPorArticulo);
            this.flpBarra.Controls.Add(this.btnCerrar);
            this.flpBarra.Dock           = System.Windows.Forms.DockStyle.Top;
            this.flpBarra.Location       = new System.Drawing.Point(0, 0);
            this.flpBarra.Name           = "flpBarra";
            this.flpBarra.Padding        = new System.Windows.Forms.Padding(6, 4, 6, 2);
            this.flpBarra.Size           = new System.Drawing.Size(900, 54);
            this.flpBarra.TabIndex       = 0;

            this.btnImprimir.Margin      = new System.Windows.Forms.Padding(4);
            this.btnImprimir.Name        = "btnImprimir";
            this.btnImprimir.Size        = new System.Drawing.Size(120, 40);
            this.btnImprimir.TabIndex    = 0;
            this.btnImprimir.Text        = "Imprimir";
            this.btnImprimir.Click      += new System.EventHandler(this.btnImprimir_Click);

            this.chkPorCategoria.EditValue = true;
            this.chkPorCategoria.Margin    = new System.Windows.Forms.Padding(8, 14, 4, 4);
            this.chkPorCategoria.Name      = "chkPorCategoria";
            this.chkPorCategoria.Properties.Caption = "Por categoría";
            this.chkPorCategoria.Size      = new System.Drawing.Size(100, 20);
            this.chkPorCategoria.TabIndex  = 2;

            this.chkPorArticulo.EditValue  = false;
            this.chkPorArticulo.Margin     = new System.Windows.Forms.Padding(4, 14, 8, 4);
            this.chkPorArticulo.Name       = "chkPorArticulo";
            this.chkPorArticulo.Properties.Caption = "Por artículo";
            this.chkPorArticulo.Size       = new System.Drawing.Size(100, 20);
            this.chkPorArticulo.TabIndex   = 3;

            this.btnCerrar.Margin        = new System.Windows.Forms.Padding(4);
            this.btnCerrar.Name          = "btnCerrar";
            this.btnCerrar.Size          = new System.Drawing.Size(120, 40);
            this.btnCerrar.TabIndex      = 1;
            this.btnCerrar.Text          = "Cerrar";
            this.btnCerrar.Click        += new System.EventHandler(this.btnCerrar_Click);

            // Resumen
            this._lblResumen.Appearance.Options.UseTextOptions = true;
            this._lblResumen.Appearance.TextOptions.WordWrap   = DevExpress.Utils.WordWrap.Wrap;
            this._lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblResumen.Dock        = System.Windows.Forms.DockStyle.Top;
            this._lblResumen.Location    = new System.Drawing.Point(0, 54);
            this._lblResumen.Name        = "_lblResumen";
            this._lblResumen.Padding     = new System.Windows.Forms.Padding(12, 10, 8, 8);
            this._lblResumen.Size        = new System.Drawing.Size(900, 78);
            this._lblResumen.TabIndex    = 1;

            // Grid
            this._grid.Dock              = System.Windows.Forms.DockStyle.Fill;
            this._grid.Location          = new System.Drawing.Point(0, 132);
            this._grid.MainView          = this._view;
            this._grid.Name              = "_grid";
            this._grid.Size              = new System.Drawing.Size(900, 428);
            this._grid.TabIndex          = 2;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });
            this._view.GridControl       = this._grid;
            this._view.Name              = "_view";
            this._view.OptionsBehavior.Editable = false;
            this._view.OptionsView.ShowGroupPanel = false;
            this._view.OptionsView.ShowFooter     = true;

            // Form
            this.ClientSize  = new System.Drawing.Size(900, 560);
            this.Controls.Add(this._grid);
            this.Controls.Add(this._lblResumen);
            this.Controls.Add(this.flpBarra);
            this.MinimumSize = new System.Drawing.Size(480, 320);
            this.Name = "CorteMeseroFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Corte del mesero";
            this.Load += new System.EventHandler(this.CorteMeseroFrm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.chkPorCategoria.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkPorArticulo.Properties)).EndInit();
            this.flpBarra.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
