namespace IxriZo.Contabilidad;

partial class FrmIvaDelMes
{
    /// <summary>Variable del diseñador.</summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>Libera recursos utilizados por el formulario.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>Método necesario para compatibilidad con el diseñador.</summary>
    private void InitializeComponent()
    {
        this.SuspendLayout();
        // 
        // FrmIvaDelMes
        // 
        this.ClientSize = new System.Drawing.Size(980, 600);
        this.Name = "FrmIvaDelMes";
        this.Text = "IVA del mes";
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion
}
