using DevExpress.XtraEditors;
using System.Windows.Forms;

namespace IxriZo
{
    /// <summary>Avisos cortos al usuario sobre la ventana activa.</summary>
    internal static class MensajeService
    {
        /// <summary>Aviso de que algo salió bien.</summary>
        internal static void Exito(string mensaje)
            => XtraMessageBox.Show(Form.ActiveForm, mensaje, "IxriZo", MessageBoxButtons.OK, MessageBoxIcon.Information);

        /// <summary>Aviso de que algo falló.</summary>
        internal static void Error(string mensaje)
            => XtraMessageBox.Show(Form.ActiveForm, mensaje, "IxriZo", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
