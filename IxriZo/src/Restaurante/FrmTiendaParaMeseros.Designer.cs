namespace IxriZo.Restaurante;

partial class FrmTiendaParaMeseros
{
    private System.ComponentModel.IContainer components;

    private DevExpress.XtraEditors.LabelControl lblMensaje;
    private System.Windows.Forms.FlowLayoutPanel pnlDestino;
    private DevExpress.XtraEditors.LabelControl lblDestino;
    private DevExpress.XtraEditors.ComboBoxEdit cboDestino;
    private DevExpress.XtraEditors.LabelControl lblNota;
    private System.Windows.Forms.FlowLayoutPanel pnlBotones;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;
    private DevExpress.XtraEditors.SimpleButton btnAceptar;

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
        this.lblMensaje  = new DevExpress.XtraEditors.LabelControl();
        this.pnlDestino  = new System.Windows.Forms.FlowLayoutPanel();
        this.lblDestino  = new DevExpress.XtraEditors.LabelControl();
        this.cboDestino  = new DevExpress.XtraEditors.ComboBoxEdit();
        this.lblNota     = new DevExpress.XtraEditors.LabelControl();
        this.pnlBotones  = new System.Windows.Forms.FlowLayoutPanel();
        this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        this.btnAceptar  = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)(this.cboDestino.Properties)).BeginInit();
        this.pnlDestino.SuspendLayout();
        this.pnlBotones.SuspendLayout();
        this.SuspendLayout();

        // lblMensaje
        this.lblMensaje.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblMensaje.Appearance.Options.UseTextOptions = true;
        this.lblMensaje.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblMensaje.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblMensaje.Location = new System.Drawing.Point(0, 0);
        this.lblMensaje.Name = "lblMensaje";
        this.lblMensaje.Padding = new System.Windows.Forms.Padding(12, 12, 12, 6);
        this.lblMensaje.Size = new System.Drawing.Size(460, 49);
        this.lblMensaje.TabIndex = 0;
        this.lblMensaje.Text = "Estos usuarios no tienen tienda: sin una, no salen en la lista de meseros de ninguna caja. ¿A dónde van?";

        // pnlDestino
        this.pnlDestino.AutoSize = true;
        this.pnlDestino.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.pnlDestino.Controls.Add(this.lblDestino);
        this.pnlDestino.Controls.Add(this.cboDestino);
        this.pnlDestino.Dock = System.Windows.Forms.DockStyle.Top;
        this.pnlDestino.Location = new System.Drawing.Point(0, 49);
        this.pnlDestino.Name = "pnlDestino";
        this.pnlDestino.Padding = new System.Windows.Forms.Padding(9, 2, 9, 2);
        this.pnlDestino.Size = new System.Drawing.Size(460, 33);
        this.pnlDestino.TabIndex = 1;
        this.pnlDestino.WrapContents = false;

        // lblDestino
        this.lblDestino.Location = new System.Drawing.Point(12, 10);
        this.lblDestino.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
        this.lblDestino.Name = "lblDestino";
        this.lblDestino.Size = new System.Drawing.Size(40, 13);
        this.lblDestino.TabIndex = 0;
        this.lblDestino.Text = "Van a:";

        // cboDestino
        this.cboDestino.Location = new System.Drawing.Point(58, 7);
        this.cboDestino.Margin = new System.Windows.Forms.Padding(3, 5, 3, 4);
        this.cboDestino.Name = "cboDestino";
        this.cboDestino.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.cboDestino.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        this.cboDestino.Size = new System.Drawing.Size(320, 20);
        this.cboDestino.TabIndex = 1;

        // lblNota
        this.lblNota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblNota.Appearance.Options.UseTextOptions = true;
        this.lblNota.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblNota.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblNota.Location = new System.Drawing.Point(0, 82);
        this.lblNota.Name = "lblNota";
        this.lblNota.Padding = new System.Windows.Forms.Padding(12, 6, 12, 6);
        this.lblNota.Size = new System.Drawing.Size(460, 38);
        this.lblNota.TabIndex = 2;
        this.lblNota.Text = "Los que ya tienen tienda la conservan. «Cualquier tienda» los hace salir en la lista de meseros de todas las cajas.";

        // pnlBotones
        this.pnlBotones.AutoSize = true;
        this.pnlBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.pnlBotones.Controls.Add(this.btnCancelar);
        this.pnlBotones.Controls.Add(this.btnAceptar);
        this.pnlBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.pnlBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        this.pnlBotones.Location = new System.Drawing.Point(0, 132);
        this.pnlBotones.Name = "pnlBotones";
        this.pnlBotones.Padding = new System.Windows.Forms.Padding(6, 4, 6, 6);
        this.pnlBotones.Size = new System.Drawing.Size(460, 50);
        this.pnlBotones.TabIndex = 3;

        // btnCancelar
        this.btnCancelar.Location = new System.Drawing.Point(345, 7);
        this.btnCancelar.Name = "btnCancelar";
        this.btnCancelar.Size = new System.Drawing.Size(100, 34);
        this.btnCancelar.TabIndex = 1;
        this.btnCancelar.Text = "Cancelar";
        this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;

        // btnAceptar
        this.btnAceptar.Location = new System.Drawing.Point(209, 7);
        this.btnAceptar.Name = "btnAceptar";
        this.btnAceptar.Size = new System.Drawing.Size(130, 34);
        this.btnAceptar.TabIndex = 0;
        this.btnAceptar.Text = "Continuar";
        this.btnAceptar.Click += new System.EventHandler(this.btnAceptar_Click);

        // FrmTiendaParaMeseros
        this.AcceptButton = this.btnAceptar;
        this.CancelButton = this.btnCancelar;
        this.ClientSize = new System.Drawing.Size(460, 182);
        this.Controls.Add(this.lblNota);
        this.Controls.Add(this.pnlDestino);
        this.Controls.Add(this.lblMensaje);
        this.Controls.Add(this.pnlBotones);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "FrmTiendaParaMeseros";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "¿A qué tienda van?";
        ((System.ComponentModel.ISupportInitialize)(this.cboDestino.Properties)).EndInit();
        this.pnlDestino.ResumeLayout(false);
        this.pnlDestino.PerformLayout();
        this.pnlBotones.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
