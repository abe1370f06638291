/*
 * Collects a new doctor's data, checks the required fields and whether the cédula is already
 * registered through RecetasService, then saves the doctor and exposes its new id. When the dialog
 * is shown modally, a successful save closes it with OK; validation or save failures show a
 * message and leave it open.
 */
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;
using IxriZo.Farmacia;

namespace IxriZo.Ventas;

internal sealed partial class FrmMedicoQuickAdd : XtraForm
{
    /// <summary>
    /// Stays 0 unless GuardarMedicoAsync returns, so read it only after the dialog returns OK.
    /// </summary>
    public int IdMedicoCreado { get; private set; }

    public FrmMedicoQuickAdd()
    {
        InitializeComponent();
    }

    private async void BtnOk_Click(object? sender, EventArgs e)
    {
        await GuardarAsync();
    }

    private async Task GuardarAsync()
    {
        // Only these three fields are required; the rest may be saved as empty strings.
        if (string.IsNullOrWhiteSpace(_txtNombre.Text) ||
            string.IsNullOrWhiteSpace(_txtApPat.Text) ||
            string.IsNullOrWhiteSpace(_txtCedula.Text))
        {
            XtraMessageBox.Show("Nombre, apellido paterno y cédula profesional son obligatorios.",
                "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            var svc = new RecetasService();
            // The cédula is trimmed both here and when saving, so surrounding spaces can't slip
            // past the duplicate check.
            if (await svc.ExisteCedulaAsync(_txtCedula.Text.Trim(), 0))
            {
                XtraMessageBox.Show("Ya existe un médico registrado con esa cédula.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var m = new Medico
            {
                Nombre                  = _txtNombre.Text.Trim(),
                ApellidoPaterno         = _txtApPat.Text.Trim(),
                ApellidoMaterno         = _txtApMat.Text.Trim(),
                Cedula                  = _txtCedula.Text.Trim(),
                CedulaEspecialidad      = _txtCedEsp.Text.Trim(),
                Especialidad            = _txtEspecialidad.Text.Trim(),
                Clinica                 = _txtClinica.Text.Trim(),
                Telefono                = _txtTelefono.Text.Trim(),
                HabilitadoControlados   = _chkControlados.Checked
            };
            IdMedicoCreado = await svc.GuardarMedicoAsync(m);
            // Reached only after a successful save; an exception skips it and the dialog stays
            // open.
            DialogResult   = DialogResult.OK;
        }
        catch (Exception ex)
        {
            // The error is logged before the message box is shown.
            ErroresUi.Registrar("FrmMedicoQuickAdd.GuardarAsync", ex, null);
            XtraMessageBox.Show("No se pudo guardar el médico:\n" + ex.Message,
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
