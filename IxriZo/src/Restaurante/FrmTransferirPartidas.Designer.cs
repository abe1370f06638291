namespace IxriZo.Restaurante;

partial class FrmTransferirPartidas
{
    private System.ComponentModel.IContainer components;

    private DevExpress.XtraEditors.LabelControl lblIndicacion;
    private DevExpress.XtraEditors.CheckedListBoxControl lista;
    private DevExpress.XtraEditors.SimpleButton btnTransferir;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;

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
        this.lblIndicacion = new DevExpress.XtraEditors.LabelControl();
        this.lista         = new DevExpress.XtraEditors.CheckedListBoxControl();
        this.btnTransferir = new DevExpress.XtraEditors.SimpleButton();
        this.btnCancelar   = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)(this.lista)).BeginInit();
        this.SuspendLayout();

        this.lblIndicacion.Location = new System.Drawing.Point(14, 12);
        this.lblIndicacion.Name     = "lblIndicacion";
        this.lblIndicacion.TabIndex = 0;
        this.lblIndicacion.Text     = "Marque las partidas que se van a la otra cuenta:";

        this.lista.Anchor   = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom;
        this.lista.Location = new System.Drawing.Point(14, 36);
        this.lista.Name     = "lista";
        this.lista.Size     = new System.Drawing.Size(492, 330);
        this.lista.TabIndex = 1;

        this.btnTransferir.Anchor   = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
        this.btnTransferir.Location = new System.Drawing.Point(288, 376);
        this.btnTransferir.Name     = "btnTransferir";
        this.btnTransferir.Size     = new System.Drawing.Size(110, 32);
        this.btnTransferir.TabIndex = 2;
        this.btnTransferir.Text     = "Transferir";
        this.btnTransferir.Click   += new System.EventHandler(this.btnTransferir_Click);

        this.btnCancelar.Anchor       = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
        this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancelar.Location     = new System.Drawing.Point(404, 376);
        this.btnCancelar.Name         = "btnCancelar";
        this.btnCancelar.Size         = new System.Drawing.Size(96, 32);
        this.btnCancelar.TabIndex     = 3;
        this.btnCancelar.Text         = "Cancelar";

        this.CancelButton = this.btnCancelar;
        this.ClientSize   = new System.Drawing.Size(520, 420);
        this.Controls.Add(this.lblIndicacion);
        this.Controls.Add(this.lista);
        this.Controls.Add(this.btnTransferir);
        this.Controls.Add(this.btnCancelar);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
        this.MaximizeBox     = false;
        this.MinimizeBox     = false;
        this.Name            = "FrmTransferirPartidas";
        this.StartPosition   = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text            = "Transferir partidas";
        ((System.ComponentModel.ISupportInitialize)(this.lista)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
