using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Restaurante;

partial class FrmPinMesero
{
    private IContainer components = null;

    private TableLayoutPanel tlpPin;
    private LabelControl lblPin;
    private TextEdit txtPin;
    private FlowLayoutPanel pnlBotones;
    private SimpleButton btnCancelar;
    private SimpleButton btnAceptar;
    private SimpleButton btnHuella;
    private SimpleButton btnSupervisor;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            components?.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tlpPin = new TableLayoutPanel();
        lblPin = new LabelControl();
        txtPin = new TextEdit();
        pnlBotones = new FlowLayoutPanel();
        btnCancelar = new SimpleButton();
        btnAceptar = new SimpleButton();
        btnHuella = new SimpleButton();
        btnSupervisor = new SimpleButton();
        ((System.ComponentModel.ISupportInitialize)txtPin.Properties).BeginInit();
        tlpPin.SuspendLayout();
        pnlBotones.SuspendLayout();
        SuspendLayout();
        // 
        // tlpPin
        // 
        tlpPin.AutoSize = true;
        tlpPin.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpPin.ColumnCount = 1;
        tlpPin.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 272F));
        tlpPin.Controls.Add(lblPin, 0, 0);
        tlpPin.Controls.Add(txtPin, 0, 1);
        tlpPin.Controls.Add(pnlBotones, 0, 2);
        tlpPin.Controls.Add(btnHuella, 0, 3);
        tlpPin.Controls.Add(btnSupervisor, 0, 4);
        tlpPin.Location = new Point(0, 0);
        tlpPin.Name = "tlpPin";
        tlpPin.Padding = new Padding(12);
        tlpPin.RowCount = 5;
        tlpPin.RowStyles.Add(new RowStyle());
        tlpPin.RowStyles.Add(new RowStyle());
        tlpPin.RowStyles.Add(new RowStyle());
        tlpPin.RowStyles.Add(new RowStyle());
        tlpPin.RowStyles.Add(new RowStyle());
        tlpPin.Size = new Size(296, 190);
        tlpPin.TabIndex = 0;
        // 
        // lblPin
        // 
        lblPin.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblPin.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
        lblPin.Appearance.Options.UseTextOptions = true;
        lblPin.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        lblPin.Location = new Point(15, 15);
        lblPin.Margin = new Padding(3, 3, 3, 6);
        lblPin.Name = "lblPin";
        lblPin.Size = new Size(266, 13);
        lblPin.TabIndex = 0;
        lblPin.Text = "Ingrese el PIN del mesero:";
        // 
        // txtPin
        // 
        txtPin.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        txtPin.Location = new Point(15, 37);
        txtPin.Name = "txtPin";
        txtPin.Properties.PasswordChar = '●';
        txtPin.Properties.UseSystemPasswordChar = false;
        txtPin.Size = new Size(266, 22);
        txtPin.TabIndex = 1;
        // 
        // pnlBotones
        // 
        pnlBotones.AutoSize = true;
        pnlBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        pnlBotones.Controls.Add(btnCancelar);
        pnlBotones.Controls.Add(btnAceptar);
        pnlBotones.Dock = DockStyle.Fill;
        pnlBotones.FlowDirection = FlowDirection.RightToLeft;
        pnlBotones.Location = new Point(12, 70);
        pnlBotones.Margin = new Padding(0, 8, 0, 4);
        pnlBotones.Name = "pnlBotones";
        pnlBotones.Size = new Size(272, 38);
        pnlBotones.TabIndex = 2;
        pnlBotones.WrapContents = false;
        // 
        // btnCancelar
        // 
        btnCancelar.DialogResult = DialogResult.Cancel;
        btnCancelar.Location = new Point(185, 3);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new Size(84, 32);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";
        // 
        // btnAceptar
        // 
        btnAceptar.DialogResult = DialogResult.OK;
        btnAceptar.Location = new Point(95, 3);
        btnAceptar.Name = "btnAceptar";
        btnAceptar.Size = new Size(84, 32);
        btnAceptar.TabIndex = 0;
        btnAceptar.Text = "Aceptar";
        // 
        // btnHuella
        // 
        btnHuella.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        btnHuella.Location = new Point(15, 115);
        btnHuella.Name = "btnHuella";
        btnHuella.Size = new Size(266, 30);
        btnHuella.TabIndex = 3;
        btnHuella.Text = "🔒 Huella";
        btnHuella.Visible = false;
        btnHuella.Click += btnHuella_Click;
        // 
        // btnSupervisor
        // 
        btnSupervisor.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        btnSupervisor.Location = new Point(15, 151);
        btnSupervisor.Name = "btnSupervisor";
        btnSupervisor.Size = new Size(266, 30);
        btnSupervisor.TabIndex = 4;
        btnSupervisor.Text = "🛡 Supervisor…";
        btnSupervisor.Visible = false;
        btnSupervisor.Click += btnSupervisor_Click;
        // 
        // FrmPinMesero
        // 
        AcceptButton = btnAceptar;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        CancelButton = btnCancelar;
        ClientSize = new Size(296, 190);
        Controls.Add(tlpPin);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmPinMesero";
        StartPosition = FormStartPosition.CenterParent;
        Text = "PIN del mesero";
        Load += FrmPinMesero_Load;
        Shown += FrmPinMesero_Shown;
        ((System.ComponentModel.ISupportInitialize)txtPin.Properties).EndInit();
        tlpPin.ResumeLayout(false);
        tlpPin.PerformLayout();
        pnlBotones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
