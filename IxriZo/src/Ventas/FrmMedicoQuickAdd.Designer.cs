namespace IxriZo.Ventas;

partial class FrmMedicoQuickAdd
{
    private System.ComponentModel.IContainer components;

    protected override void Dispose(bool disposing) {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.lblNombre          = new DevExpress.XtraEditors.LabelControl();
        this._txtNombre         = new DevExpress.XtraEditors.TextEdit();
        this.lblApPat            = new DevExpress.XtraEditors.LabelControl();
        this._txtApPat           = new DevExpress.XtraEditors.TextEdit();
        this.lblApMat            = new DevExpress.XtraEditors.LabelControl();
        this._txtApMat           = new DevExpress.XtraEditors.TextEdit();
        this.lblCedula           = new DevExpress.XtraEditors.LabelControl();
        this._txtCedula          = new DevExpress.XtraEditors.TextEdit();
        this.lblCedEsp           = new DevExpress.XtraEditors.LabelControl();
        this._txtCedEsp          = new DevExpress.XtraEditors.TextEdit();
        this.lblEspecialidad     = new DevExpress.XtraEditors.LabelControl();
        this._txtEspecialidad    = new DevExpress.XtraEditors.TextEdit();
        this.lblClinica          = new DevExpress.XtraEditors.LabelControl();
        this._txtClinica         = new DevExpress.XtraEditors.TextEdit();
        this.lblTelefono         = new DevExpress.XtraEditors.LabelControl();
        this._txtTelefono        = new DevExpress.XtraEditors.TextEdit();
        this._chkControlados     = new DevExpress.XtraEditors.CheckEdit();
        this.btnOk              = new DevExpress.XtraEditors.SimpleButton();
        this.btnCanc            = new DevExpress.XtraEditors.SimpleButton();

        this.lblNombre.Text     = "Nombre(s):";   this.lblNombre.Location = new System.Drawing.Point(15, 18);   this.lblNombre.Width = 140;
        this._txtNombre.Location = new System.Drawing.Point(160, 15); this._txtNombre.Size = new System.Drawing.Size(360, 22);

        this.lblApPat.Text      = "Apellido paterno:"; this.lblApPat.Location = new System.Drawing.Point(15, 50);  this.lblApPat.Width = 140;
        this._txtApPat.Location  = new System.Drawing.Point(160, 47); this._txtApPat.Size = new System.Drawing.Size(360, 22);

        this.lblApMat.Text      = "Apellido materno:"; this.lblApMat.Location = new System.Drawing.Point(15, 82); this.lblApMat.Width = 140;
        this._txtApMat.Location  = new System.Drawing.Point(160, 79); this._txtApMat.Size = new System.Drawing.Size(360, 22);

        this.lblCedula.Text     = "Cédula profesional:"; this.lblCedula.Location = new System.Drawing.Point(15, 114); this.lblCedula.Width = 140;
        this._txtCedula.Location = new System.Drawing.Point(160, 111); this._txtCedula.Size = new System.Drawing.Size(360, 22);

        this.lblCedEsp.Text     = "Cédula especialidad:"; this.lblCedEsp.Location = new System.Drawing.Point(15, 146); this.lblCedEsp.Width = 140;
        this._txtCedEsp.Location = new System.Drawing.Point(160, 143); this._txtCedEsp.Size = new System.Drawing.Size(360, 22);

        this.lblEspecialidad.Text = "Especialidad:";    this.lblEspecialidad.Location = new System.Drawing.Point(15, 178); this.lblEspecialidad.Width = 140;
        this._txtEspecialidad.Location = new System.Drawing.Point(160, 175); this._txtEspecialidad.Size = new System.Drawing.Size(360, 22);

        this.lblClinica.Text    = "Clínica / hospital:"; this.lblClinica.Location = new System.Drawing.Point(15, 210); this.lblClinica.Width = 140;
        this._txtClinica.Location = new System.Drawing.Point(160, 207); this._txtClinica.Size = new System.Drawing.Size(360, 22);

        this.lblTelefono.Text   = "Teléfono:";       this.lblTelefono.Location = new System.Drawing.Point(15, 242); this.lblTelefono.Width = 140;
        this._txtTelefono.Location = new System.Drawing.Point(160, 239); this._txtTelefono.Size = new System.Drawing.Size(360, 22);

        this._chkControlados.Text = "Habilitado para recetar medicamentos controlados (COFEPRIS)";
        this._chkControlados.Location = new System.Drawing.Point(15, 271);
        this._chkControlados.Size = new System.Drawing.Size(500, 22);

        this.btnOk.Text  = "Guardar";  this.btnOk.Location  = new System.Drawing.Point(320, 300); this.btnOk.Size  = new System.Drawing.Size(100, 30);
        this.btnOk.Click += this.BtnOk_Click;
        this.btnCanc.Text = "Cancelar"; this.btnCanc.Location = new System.Drawing.Point(428, 300); this.btnCanc.Size = new System.Drawing.Size(100, 30);
        this.btnCanc.DialogResult = System.Windows.Forms.DialogResult.Cancel;

        this.Text = "Nuevo médico — alta rápida";
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.MinimizeBox = false; this.MaximizeBox = false;
        this.ClientSize = new System.Drawing.Size(540, 340);
        this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.lblNombre, this._txtNombre, this.lblApPat, this._txtApPat, this.lblApMat, this._txtApMat,
            this.lblCedula, this._txtCedula, this.lblCedEsp, this._txtCedEsp, this.lblEspecialidad, this._txtEspecialidad,
            this.lblClinica, this._txtClinica, this.lblTelefono, this._txtTelefono, this._chkControlados,
            this.btnOk, this.btnCanc
        });
        this.AcceptButton = this.btnOk;
        this.CancelButton = this.btnCanc;
    }

    private DevExpress.XtraEditors.LabelControl lblNombre;
    private DevExpress.XtraEditors.TextEdit _txtNombre;
    private DevExpress.XtraEditors.LabelControl lblApPat;
    private DevExpress.XtraEditors.TextEdit _txtApPat;
    private DevExpress.XtraEditors.LabelControl lblApMat;
    private DevExpress.XtraEditors.TextEdit _txtApMat;
    private DevExpress.XtraEditors.LabelControl lblCedula;
    private DevExpress.XtraEditors.TextEdit _txtCedula;
    private DevExpress.XtraEditors.LabelControl lblCedEsp;
    private DevExpress.XtraEditors.TextEdit _txtCedEsp;
    private DevExpress.XtraEditors.LabelControl lblEspecialidad;
    private DevExpress.XtraEditors.TextEdit _txtEspecialidad;
    private DevExpress.XtraEditors.LabelControl lblClinica;
    private DevExpress.XtraEditors.TextEdit _txtClinica;
    private DevExpress.XtraEditors.LabelControl lblTelefono;
    private DevExpress.XtraEditors.TextEdit _txtTelefono;
    private DevExpress.XtraEditors.CheckEdit _chkControlados;
    private DevExpress.XtraEditors.SimpleButton btnOk;
    private DevExpress.XtraEditors.SimpleButton btnCanc;
}
