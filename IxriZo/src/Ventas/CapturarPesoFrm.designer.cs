using System.ComponentModel;
using DevExpress.XtraEditors;

namespace IxriZo.Ventas
{
    partial class CapturarPesoFrm
    {
        private System.ComponentModel.IContainer components = null;
        private LabelControl    lblPeso;
        // _txtPeso ahora es SpinEdit (permite editar manual además de báscula).
        private SpinEdit        _txtPeso;
        private LabelControl    _lblEstado;
        private SimpleButton    _btnLeer;
        private SimpleButton    btnAceptar;
        private SimpleButton    btnCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblPeso     = new LabelControl();
            _txtPeso    = new SpinEdit();
            _lblEstado  = new LabelControl();
            _btnLeer    = new SimpleButton();
            btnAceptar  = new SimpleButton();
            btnCancelar = new SimpleButton();

            lblPeso.Text = "Peso (kg):"; lblPeso.Location = new System.Drawing.Point(20,25); lblPeso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None; lblPeso.Width = 80;
            _txtPeso.Location = new System.Drawing.Point(110,20); _txtPeso.Width = 220;
            _txtPeso.Properties.IsFloatValue = true;
            _txtPeso.Properties.MaskSettings.Set("mask", "n3");
            _txtPeso.Properties.MinValue = 0.001M;
            _txtPeso.Properties.MaxValue = 9999M;

            _lblEstado.Location= new System.Drawing.Point(20,60);  _lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None; _lblEstado.Width = 330;

            _btnLeer.Text      = "Leer báscula"; _btnLeer.Location = new System.Drawing.Point(20,90); _btnLeer.Width = 130;
            _btnLeer.Click    += BtnLeer_Click;

            btnAceptar.Text      = "Aceptar"; btnAceptar.Location  = new System.Drawing.Point(165,150); btnAceptar.Width = 85;
            btnAceptar.DialogResult = System.Windows.Forms.DialogResult.OK;
            btnAceptar.Click    += BtnAceptar_Click;

            btnCancelar.Text     = "Cancelar"; btnCancelar.Location = new System.Drawing.Point(255,150); btnCancelar.Width = 85;
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;

            Text = "Capturar peso"; FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            Width = 380; Height = 235;
            AcceptButton = btnAceptar; CancelButton = btnCancelar;

            Controls.AddRange(new System.Windows.Forms.Control[] { lblPeso, _txtPeso, _lblEstado, _btnLeer, btnAceptar, btnCancelar });
        }
    }
}
