namespace IxriZo.Clientes
{
    partial class FrmHistorialListaCliente
    {
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.LabelControl lblEncabezado;
        private DevExpress.XtraGrid.GridControl gridHistorial;
        private DevExpress.XtraGrid.Views.Grid.GridView viewHistorial;
        private DevExpress.XtraEditors.PanelControl panelPie;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;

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
            this.lblEncabezado = new DevExpress.XtraEditors.LabelControl();
            this.gridHistorial = new DevExpress.XtraGrid.GridControl();
            this.viewHistorial = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.panelPie = new DevExpress.XtraEditors.PanelControl();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.gridHistorial)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewHistorial)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelPie)).BeginInit();
            this.panelPie.SuspendLayout();
            this.SuspendLayout();
            this.lblEncabezado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEncabezado.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblEncabezado.Location = new System.Drawing.Point(0, 0);
            this.lblEncabezado.Name = "lblEncabezado";
            this.lblEncabezado.Padding = new System.Windows.Forms.Padding(10, 8, 10, 8);
            this.lblEncabezado.Size = new System.Drawing.Size(760, 29);
            this.lblEncabezado.TabIndex = 0;
            this.lblEncabezado.Text = "Historial de la lista y el nivel de precio del cliente";
            //
            // gridHistorial
            //
            this.gridHistorial.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridHistorial.Location = new System.Drawing.Point(0, 29);
            this.gridHistorial.MainView = this.viewHistorial;
            this.gridHistorial.Name = "gridHistorial";
            this.gridHistorial.Size = new System.Drawing.Size(760, 343);
            this.gridHistorial.TabIndex = 1;
            this.gridHistorial.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewHistorial });
            //
            // viewHistorial
            //
            this.viewHistorial.GridControl = this.gridHistorial;
            this.viewHistorial.Name = "viewHistorial";
            this.viewHistorial.OptionsBehavior.Editable = false;
            this.viewHistorial.OptionsView.ShowGroupPanel = false;
            //
            // panelPie
            //
            this.panelPie.Controls.Add(this.btnCerrar);
            this.panelPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelPie.Location = new System.Drawing.Point(0, 372);
            this.panelPie.Name = "panelPie";
            this.panelPie.Size = new System.Drawing.Size(760, 48);
            this.panelPie.TabIndex = 2;
            //
            // btnCerrar
            //
            this.btnCerrar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCerrar.Location = new System.Drawing.Point(646, 10);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(104, 28);
            this.btnCerrar.TabIndex = 0;
            this.btnCerrar.Text = "Cerrar";
            //
            // FrmHistorialListaCliente
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCerrar;
            this.ClientSize = new System.Drawing.Size(760, 420);
            this.Controls.Add(this.gridHistorial);
            this.Controls.Add(this.panelPie);
            this.Controls.Add(this.lblEncabezado);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(520, 300);
            this.Name = "FrmHistorialListaCliente";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Historial de lista y nivel";
            this.Load += new System.EventHandler(this.FrmHistorialListaCliente_Load);
            ((System.ComponentModel.ISupportInitialize)(this.gridHistorial)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewHistorial)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelPie)).EndInit();
            this.panelPie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
