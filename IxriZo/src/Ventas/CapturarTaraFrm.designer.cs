using System.ComponentModel;
using DevExpress.XtraEditors;

namespace IxriZo.Ventas
{
    partial class CapturarTaraFrm
    {
        private System.ComponentModel.IContainer components = null;
        private LabelControl _lblPesoBruto;
        private LabelControl _lblTara;
        private LabelControl _lblInfoTara;
        private SpinEdit _txtTara;
        private SimpleButton btnAceptar;
        private SimpleButton btnCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _lblPesoBruto = new LabelControl();
            _lblTara      = new LabelControl();
            _lblInfoTara  = new LabelControl();
            _txtTara      = new SpinEdit();
            btnAceptar    = new SimpleButton();
            btnCancelar   = new SimpleButton();

            _lblPesoBruto.Location = new System.Drawing.Point(20, 20);
            _lblPesoBruto.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblPesoBruto.Width = 320;

            _lblTara.Location = new System.Drawing.Point(20, 55);

            _lblInfoTara.Location = new System.Drawing.Point(20, 85);
            _lblInfoTara.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblInfoTara.Width = 320;

            _txtTara.Location = new System.Drawing.Point(120, 50);
            _txtTara.Width = 220;
            _txtTara.Properties.IsFloatValue = true;
            _txtTara.Properties.MinValue = 0;
            _txtTara.Properties.MaxValue = 9999;

            btnAceptar.Text = "Aceptar";
            btnAceptar.Location = new System.Drawing.Point(175, 130);
            btnAceptar.Width = 80;
            btnAceptar.DialogResult = System.Windows.Forms.DialogResult.OK;
            btnAceptar.Click += BtnAceptar_Click;

            btnCancelar.Text = "Cancelar";
            btnCancelar.Location = new System.Drawing.Point(260, 130);
            btnCancelar.Width = 80;
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;

            Text = "Capturar tara";
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Width = 380;
            Height = 220;
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;

            Controls.Add(_lblPesoBruto);
            Controls.Add(_lblTara);
            Controls.Add(_lblInfoTara);
            Controls.Add(_txtTara);
            Controls.Add(btnAceptar);
            Controls.Add(btnCancelar);
        }
    }
}
