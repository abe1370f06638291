namespace IxriZo.Contabilidad
{
    partial class FrmPresupuestoReal
    {
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.CheckEdit _porCentro;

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
            _porCentro = new DevExpress.XtraEditors.CheckEdit();
            Banda.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_porCentro.Properties).BeginInit();
            SuspendLayout();
            // Banda: se le añade el casillero.
            Banda.Controls.Add(_porCentro);
            // _porCentro
            _porCentro.Margin = new System.Windows.Forms.Padding(0, 4, 10, 4);
            _porCentro.Name = "_porCentro";
            _porCentro.Properties.Caption = "Separar por centro de costo";
            _porCentro.Size = new System.Drawing.Size(190, 20);
            _porCentro.TabIndex = 6;
            // FrmPresupuestoReal
            ClientSize = new System.Drawing.Size(980, 600);
            Name = "FrmPresupuestoReal";
            Text = "Presupuesto contra real";
            Banda.ResumeLayout(false);
            Banda.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_porCentro.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
