using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Ventas;

/// <summary>
/// Preview del mensaje antes de abrir WhatsApp Web / desktop.
///
/// Flujo:
///   1) Pide al usuario que confirme / edite el teléfono y el mensaje
///   2) Llama <see cref="WhatsAppHelper.AbrirChat"/> y cierra con OK
///
/// El usuario tiene que presionar "Enviar" en la app donde se abra el chat.
/// </summary>
public sealed partial class FrmEnviarTicketWhatsApp : XtraForm
{
    public FrmEnviarTicketWhatsApp(string? telefono, string mensaje)
    {
        InitializeComponent();
        // A null phone shows as an empty box, so staff can type one in.
        txtNumero.Text  = telefono ?? string.Empty;
        txtMensaje.Text = mensaje  ?? string.Empty;
    }

    private void BtnEnviar_Click(object? sender, EventArgs e)
    {
        // An empty result means the number was rejected, and the dialog stays open for correction.
        var telNorm = WhatsAppHelper.NormalizarNumero(txtNumero.Text, "52");
        if (string.IsNullOrEmpty(telNorm))
        {
            XtraMessageBox.Show("Ingrese un número de WhatsApp válido (al menos 10 dígitos).",
                "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // OK means only that the chat opened; staff still press send in WhatsApp. On failure the
        // form stays open.
        if (WhatsAppHelper.AbrirChat(telNorm, txtMensaje.Text))
        {
            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            XtraMessageBox.Show(
                "No se pudo abrir WhatsApp. Verifique que WhatsApp (app o web) esté disponible.",
                "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
