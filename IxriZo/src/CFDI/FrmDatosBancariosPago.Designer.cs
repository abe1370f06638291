namespace IxriZo.CFDI
{
    public sealed partial class FrmDatosBancariosPago
    {
        private System.ComponentModel.IContainer components = null;

        private DevExpress.XtraEditors.LabelControl lblNumOperacion;
        private DevExpress.XtraEditors.TextEdit _numOperacion;
        private DevExpress.XtraEditors.LabelControl lblTipoCambio;
        private DevExpress.XtraEditors.TextEdit _tipoCambio;
        private DevExpress.XtraEditors.LabelControl lblRfcOrd;
        private DevExpress.XtraEditors.TextEdit _rfcOrd;
        private DevExpress.XtraEditors.LabelControl lblCtaOrd;
        private DevExpress.XtraEditors.TextEdit _ctaOrd;
        private DevExpress.XtraEditors.LabelControl lblNomBancoExt;
        private DevExpress.XtraEditors.TextEdit _nomBancoExt;
        private DevExpress.XtraEditors.LabelControl lblRfcBen;
        private DevExpress.XtraEditors.TextEdit _rfcBen;
        private DevExpress.XtraEditors.LabelControl lblCtaBen;
        private DevExpress.XtraEditors.TextEdit _ctaBen;
        private DevExpress.XtraEditors.SimpleButton btnOk;
        private DevExpress.XtraEditors.SimpleButton btnCancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblNumOperacion = new DevExpress.XtraEditors.LabelControl();
            this._numOperacion = new DevExpress.XtraEditors.TextEdit();
            this.lblTipoCambio = new DevExpress.XtraEditors.LabelControl();
            this._tipoCambio = new DevExpress.XtraEditors.TextEdit();
            this.lblRfcOrd = new DevExpress.XtraEditors.LabelControl();
            this._rfcOrd = new DevExpress.XtraEditors.TextEdit();
            this.lblCtaOrd = new DevExpress.XtraEditors.LabelControl();
            this._ctaOrd = new DevExpress.XtraEditors.TextEdit();
            this.lblNomBancoExt = new DevExpress.XtraEditors.LabelControl();
            this._nomBancoExt = new DevExpress.XtraEditors.TextEdit();
            this.lblRfcBen = new DevExpress.XtraEditors.LabelControl();
            this._rfcBen = new DevExpress.XtraEditors.TextEdit();
            this.lblCtaBen = new DevExpress.XtraEditors.LabelControl();
            this._ctaBen = new DevExpress.XtraEditors.TextEdit();
            this.btnOk = new DevExpress.XtraEditors.SimpleButton();
            this.btnCancel = new DevExpress.XtraEditors.SimpleButton();

            ((System.ComponentModel.ISupportInitialize)(this._numOperacion.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._tipoCambio.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._rfcOrd.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._ctaOrd.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._nomBancoExt.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._rfcBen.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._ctaBen.Properties)).BeginInit();
            this.SuspendLayout();

            this.lblNumOperacion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblNumOperacion.Location = new System.Drawing.Point(18, 21);
            this.lblNumOperacion.Name = "lblNumOperacion";
            this.lblNumOperacion.Size = new System.Drawing.Size(200, 20);
            this.lblNumOperacion.TabIndex = 0;
            this.lblNumOperacion.Text = "No. operación:";

            this._numOperacion.Location = new System.Drawing.Point(225, 18);
            this._numOperacion.Name = "_numOperacion";
            this._numOperacion.Size = new System.Drawing.Size(235, 22);
            this._numOperacion.TabIndex = 1;

            this.lblTipoCambio.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTipoCambio.Location = new System.Drawing.Point(18, 55);
            this.lblTipoCambio.Name = "lblTipoCambio";
            this.lblTipoCambio.Size = new System.Drawing.Size(200, 20);
            this.lblTipoCambio.TabIndex = 2;
            this.lblTipoCambio.Text = "Tipo de cambio (MXN):";

            this._tipoCambio.Location = new System.Drawing.Point(225, 52);
            this._tipoCambio.Name = "_tipoCambio";
            this._tipoCambio.Size = new System.Drawing.Size(235, 22);
            this._tipoCambio.TabIndex = 3;

            this.lblRfcOrd.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblRfcOrd.Location = new System.Drawing.Point(18, 89);
            this.lblRfcOrd.Name = "lblRfcOrd";
            this.lblRfcOrd.Size = new System.Drawing.Size(200, 20);
            this.lblRfcOrd.TabIndex = 4;
            this.lblRfcOrd.Text = "RFC banco ordenante:";

            this._rfcOrd.Location = new System.Drawing.Point(225, 86);
            this._rfcOrd.Name = "_rfcOrd";
            this._rfcOrd.Size = new System.Drawing.Size(235, 22);
            this._rfcOrd.TabIndex = 5;

            this.lblCtaOrd.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCtaOrd.Location = new System.Drawing.Point(18, 123);
            this.lblCtaOrd.Name = "lblCtaOrd";
            this.lblCtaOrd.Size = new System.Drawing.Size(200, 20);
            this.lblCtaOrd.TabIndex = 6;
            this.lblCtaOrd.Text = "Cuenta ordenante (CLABE):";

            this._ctaOrd.Location = new System.Drawing.Point(225, 120);
            this._ctaOrd.Name = "_ctaOrd";
            this._ctaOrd.Size = new System.Drawing.Size(235, 22);
            this._ctaOrd.TabIndex = 7;

            this.lblNomBancoExt.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblNomBancoExt.Location = new System.Drawing.Point(18, 157);
            this.lblNomBancoExt.Name = "lblNomBancoExt";
            this.lblNomBancoExt.Size = new System.Drawing.Size(200, 20);
            this.lblNomBancoExt.TabIndex = 8;
            this.lblNomBancoExt.Text = "Banco ordenante extranjero:";

            this._nomBancoExt.Location = new System.Drawing.Point(225, 154);
            this._nomBancoExt.Name = "_nomBancoExt";
            this._nomBancoExt.Size = new System.Drawing.Size(235, 22);
            this._nomBancoExt.TabIndex = 9;

            this.lblRfcBen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblRfcBen.Location = new System.Drawing.Point(18, 191);
            this.lblRfcBen.Name = "lblRfcBen";
            this.lblRfcBen.Size = new System.Drawing.Size(200, 20);
            this.lblRfcBen.TabIndex = 10;
            this.lblRfcBen.Text = "RFC banco beneficiario:";

            this._rfcBen.Location = new System.Drawing.Point(225, 188);
            this._rfcBen.Name = "_rfcBen";
            this._rfcBen.Size = new System.Drawing.Size(235, 22);
            this._rfcBen.TabIndex = 11;

            this.lblCtaBen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCtaBen.Location = new System.Drawing.Point(18, 225);
            this.lblCtaBen.Name = "lblCtaBen";
            this.lblCtaBen.Size = new System.Drawing.Size(200, 20);
            this.lblCtaBen.TabIndex = 12;
            this.lblCtaBen.Text = "Cuenta beneficiaria:";

            this._ctaBen.Location = new System.Drawing.Point(225, 222);
            this._ctaBen.Name = "_ctaBen";
            this._ctaBen.Size = new System.Drawing.Size(235, 22);
            this._ctaBen.TabIndex = 13;

            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(280, 262);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(90, 28);
            this.btnOk.TabIndex = 14;
            this.btnOk.Text = "Aceptar";

            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(378, 262);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(90, 28);
            this.btnCancel.TabIndex = 15;
            this.btnCancel.Text = "Cancelar";

            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(480, 302);
            this.Controls.Add(this.lblNumOperacion);
            this.Controls.Add(this._numOperacion);
            this.Controls.Add(this.lblTipoCambio);
            this.Controls.Add(this._tipoCambio);
            this.Controls.Add(this.lblRfcOrd);
            this.Controls.Add(this._rfcOrd);
            this.Controls.Add(this.lblCtaOrd);
            this.Controls.Add(this._ctaOrd);
            this.Controls.Add(this.lblNomBancoExt);
            this.Controls.Add(this._nomBancoExt);
            this.Controls.Add(this.lblRfcBen);
            this.Controls.Add(this._rfcBen);
            this.Controls.Add(this.lblCtaBen);
            this.Controls.Add(this._ctaBen);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmDatosBancariosPago";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Datos bancarios del pago (opcional)";

            ((System.ComponentModel.ISupportInitialize)(this._numOperacion.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._tipoCambio.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._rfcOrd.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._ctaOrd.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._nomBancoExt.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._rfcBen.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._ctaBen.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
