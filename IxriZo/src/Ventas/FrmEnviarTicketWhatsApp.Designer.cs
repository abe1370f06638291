namespace IxriZo.Ventas;

partial class FrmEnviarTicketWhatsApp
{
    private System.ComponentModel.IContainer components;

    protected override void Dispose(bool disposing) {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        this.lblNumero = new DevExpress.XtraEditors.LabelControl();
        this.txtNumero = new DevExpress.XtraEditors.TextEdit();
        this.lblMensaje = new DevExpress.XtraEditors.LabelControl();
        this.txtMensaje = new DevExpress.XtraEditors.MemoEdit();
        this.lblAyuda = new DevExpress.XtraEditors.LabelControl();
        this.btnEnviar = new DevExpress.XtraEditors.SimpleButton();
        this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();

        // lblNumero
        this.lblNumero.Text = "Número (WhatsApp):";
        this.lblNumero.Left = 16; this.lblNumero.Top = 18; this.lblNumero.AutoSize = true;

        // txtNumero
        this.txtNumero.Left = 140; this.txtNumero.Top = 14; this.txtNumero.Width = 280;
        this.txtNumero.Height = 26;
        this.txtNumero.Properties.NullValuePrompt = "10 dígitos o con lada 52…";

        // lblMensaje
        this.lblMensaje.Text = "Mensaje:";
        this.lblMensaje.Left = 16; this.lblMensaje.Top = 54; this.lblMensaje.AutoSize = true;

        // txtMensaje
        this.txtMensaje.Left = 16; this.txtMensaje.Top = 76; this.txtMensaje.Width = 404;
        this.txtMensaje.Height = 180;

        // lblAyuda
        this.lblAyuda.Text = "Se abrirá WhatsApp con el mensaje listo; solo presione enviar.";
        this.lblAyuda.Left = 16; this.lblAyuda.Top = 264; this.lblAyuda.AutoSize = false;
        this.lblAyuda.Width = 404; this.lblAyuda.Height = 20;
        this.lblAyuda.Appearance.ForeColor = System.Drawing.Color.DimGray;

        // btnEnviar
        this.btnEnviar.Text = "📱  Abrir WhatsApp";
        this.btnEnviar.Left = 196; this.btnEnviar.Top = 290; this.btnEnviar.Width = 130;
        this.btnEnviar.Height = 32;
        this.btnEnviar.Appearance.BackColor = System.Drawing.Color.FromArgb(37, 211, 102);
        this.btnEnviar.Appearance.ForeColor = System.Drawing.Color.White;
        this.btnEnviar.Appearance.Options.UseBackColor = true;
        this.btnEnviar.Appearance.Options.UseForeColor = true;
        this.btnEnviar.Click += this.BtnEnviar_Click;

        // btnCancelar
        this.btnCancelar.Text = "Cancelar";
        this.btnCancelar.Left = 332; this.btnCancelar.Top = 290; this.btnCancelar.Width = 88;
        this.btnCancelar.Height = 32;
        this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;

        // Form
        this.Text = "Enviar ticket por WhatsApp";
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Size = new System.Drawing.Size(460, 360);
        this.AcceptButton = this.btnEnviar;
        this.CancelButton = this.btnCancelar;
        this.Controls.Add(this.lblNumero);
        this.Controls.Add(this.txtNumero);
        this.Controls.Add(this.lblMensaje);
        this.Controls.Add(this.txtMensaje);
        this.Controls.Add(this.lblAyuda);
        this.Controls.Add(this.btnEnviar);
        this.Controls.Add(this.btnCancelar);
    }

    private DevExpress.XtraEditors.LabelControl lblNumero;
    private DevExpress.XtraEditors.TextEdit txtNumero;
    private DevExpress.XtraEditors.LabelControl lblMensaje;
    private DevExpress.XtraEditors.MemoEdit txtMensaje;
    private DevExpress.XtraEditors.LabelControl lblAyuda;
    private DevExpress.XtraEditors.SimpleButton btnEnviar;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;
}
