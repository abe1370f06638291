using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Contabilidad
{
    partial class FrmFlujoEfectivo
    {
        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer? components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            //
            // FrmFlujoEfectivo
            //
            this.ClientSize = new System.Drawing.Size(980, 600);
            this.Name = "FrmFlujoEfectivo";
            this.Text = "Estado de flujos de efectivo";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
