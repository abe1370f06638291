using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Farmacia
{
    /// <summary>
    /// Alta o cambio de una exención de receta: el tipo de cliente exento, el motivo y si está activa.
    /// Devuelve OK con los datos capturados; quien la abre es quien guarda.
    /// </summary>
    public class FrmExencionRecetaEditar : XtraForm
    {
        private readonly TextEdit _txtTipo = new TextEdit();
        private readonly MemoEdit _txtMotivo = new MemoEdit();
        private readonly CheckEdit _chkActiva = new CheckEdit();

        /// <param name="actual">La exención a cambiar; null = alta.</param>
        public FrmExencionRecetaEditar(ExencionTipoCliente actual)
        {
            Text = actual == null ? "Nueva exención de receta" : "Editar exención de receta";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 230);

            var lblTipo = new LabelControl { Text = "Tipo de cliente:", Location = new Point(12, 15) };
            _txtTipo.SetBounds(130, 12, 275, 22);
            var lblMotivo = new LabelControl { Text = "Motivo:", Location = new Point(12, 47) };
            _txtMotivo.SetBounds(130, 44, 275, 90);
            _chkActiva.Text = "Activa";
            _chkActiva.SetBounds(130, 142, 200, 22);
            var btnAceptar = new SimpleButton { Text = "Aceptar", Bounds = new Rectangle(224, 190, 85, 28) };
            var btnCancelar = new SimpleButton { Text = "Cancelar", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(320, 190, 85, 28) };
            btnAceptar.Click += (_, __) => Aceptar();
            Controls.AddRange(new Control[] { lblTipo, _txtTipo, lblMotivo, _txtMotivo, _chkActiva, btnAceptar, btnCancelar });
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;

            _txtTipo.Text = actual?.TipoMostrar ?? string.Empty;
            _txtMotivo.Text = actual?.Motivo ?? string.Empty;
            _chkActiva.Checked = actual?.Activo ?? true;
        }

        /// <summary>Tipo de cliente exento, como se muestra.</summary>
        public string TipoMostrar => _txtTipo.Text.Trim();

        /// <summary>Por qué no se le pide receta.</summary>
        public string Motivo => _txtMotivo.Text.Trim();

        public bool Activa => _chkActiva.Checked;

        /// <summary>El tipo de cliente y el motivo son obligatorios.</summary>
        private void Aceptar()
        {
            if (TipoMostrar.Length == 0 || Motivo.Length == 0)
            {
                XtraMessageBox.Show(this, "Capture el tipo de cliente y el motivo de la exención.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
