using System.ComponentModel;
using DevExpress.XtraEditors;

namespace IxriZo.Ventas
{
    partial class CapturarUnidadAuxiliarFrm
    {
        private System.ComponentModel.IContainer components = null;
        private LabelControl lblCantidad;
        private SpinEdit _txtCantidad;
        private SimpleButton btnAceptar;
        private SimpleButton btnCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblCantidad = new LabelControl();
            _txtCantidad = new SpinEdit();
            btnAceptar = new SimpleButton();
            btnCancelar = new SimpleButton();

            // lblCantidad
            lblCantidad.Location = new System.Drawing.Point(20, 25);

            // _txtCantidad
            _txtCantidad.Location = new System.Drawing.Point(140, 20);
            _txtCantidad.Width = 200;
            _txtCantidad.Properties.IsFloatValue = true;
            _txtCantidad.Properties.MaskSettings.Set("mask", "n3");
            _txtCantidad.Properties.MinValue = 0.001M;
            _txtCantidad.Properties.MaxValue = 999999M;
            _txtCantidad.Value = 1M;

            // btnAceptar
            btnAceptar.Text = "Aceptar";
            btnAceptar.Location = new System.Drawing.Point(175, 65);
            btnAceptar.Width = 80;
            btnAceptar.DialogResult = System.Windows.Forms.DialogResult.OK;
            btnAceptar.Click += BtnAceptar_Click;

            // btnCancelar
            btnCancelar.Text = "Cancelar";
            btnCancelar.Location = new System.Drawing.Point(260, 65);
            btnCancelar.Width = 80;
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;

            // Form
            Text = "Unidad auxiliar";
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Width = 380;
            Height = 150;
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;

            Controls.Add(lblCantidad);
            Controls.Add(_txtCantidad);
            Controls.Add(btnAceptar);
            Controls.Add(btnCancelar);
        }
    }
}
