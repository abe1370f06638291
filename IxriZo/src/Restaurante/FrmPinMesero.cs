using IxriZo.Security;
using IxriZo.Security.Huella;
using DevExpress.XtraEditors;

namespace IxriZo.Restaurante;

/// <summary>
/// Pide el PIN del mesero antes de montar una mesa o cambiar de mesero. Si se
/// pasa <paramref name="idUsuarioEsperado"/> y hay lector de huella, ofrece
/// validar que la huella leída sea la de ESE mesero. Además deja entrar
/// por supervisor (RoleGuard o SupervisorAuthDialog).
/// </summary>
internal sealed partial class FrmPinMesero : XtraForm
{
    private readonly int? _idUsuarioEsperado;
    private readonly bool _conSupervisor;

    /// <summary>PIN digitado.</summary>
    public string Pin => txtPin.Text ?? "";

    /// <summary>True si se autenticó con la huella del mesero.</summary>
    public bool AutorizadoPorHuella { get; private set; }

    /// <summary>True si la cuenta se abre por supervisión (sin PIN del mesero).</summary>
    public bool AutorizadoPorSupervisor { get; private set; }

    /// <summary>IdUsuario del supervisor que autorizó (0 si fue RoleGuard del usuario actual).</summary>
    public int IdSupervisorAutorizo { get; private set; }

    /// <param name="nombreMesero">Nombre a mostrar.</param>
    /// <param name="idUsuarioEsperado">Id del mesero para validar huella (null = solo PIN).</param>
    /// <param name="conSupervisor">Si muestra el botón de supervisor.</param>
    public FrmPinMesero(string nombreMesero, int? idUsuarioEsperado = null, bool conSupervisor = true)
    {
        InitializeComponent();
        _idUsuarioEsperado = idUsuarioEsperado;
        _conSupervisor = conSupervisor;
        ConfigurarUi(nombreMesero);
    }

    private void ConfigurarUi(string nombreMesero)
    {
        lblPin.Text = $"Ingrese el PIN de {nombreMesero}:";
        // The designer also starts this button hidden, so it appears only when conSupervisor is
        // true.
        btnSupervisor.Visible = _conSupervisor;
    }

    /// <summary>
    /// The designer starts this button hidden. It becomes visible only when a waiter id was given
    /// and a reader is configured.
    /// </summary>
    private void FrmPinMesero_Load(object? sender, EventArgs e)
    {
        // Huella se deshabilita si no hay usuario esperado o no hay lector.
        btnHuella.Visible = _idUsuarioEsperado.HasValue && HayLector();
    }

    private static bool HayLector()
    {
        // An exception while checking configuration hides the fingerprint button instead of
        // breaking the form load.
        try { return FingerprintProviderFactory.HayProveedorConfigurado(); }
        catch { return false; }
    }

    private void FrmPinMesero_Shown(object? sender, EventArgs e)
    {
        // Foco al PIN siempre; si hay huella disponible queda como alternativa.
        txtPin.Focus();
    }

    private void btnHuella_Click(object? sender, EventArgs e)
    {
        IntentarHuella();
    }

    private void btnSupervisor_Click(object? sender, EventArgs e)
    {
        // Si RoleGuard tiene permiso al usuario actual, supervisa directo.
        if (RoleGuard.HasPermission("FUNC_REST_SUPERVISOR_MESA"))
        {
            // The flag is set before DialogResult, which closes the modal form, so the caller sees
            // it as soon as ShowDialog returns.
            AutorizadoPorSupervisor = true;
            // Zero marks that the current user holds the permission through RoleGuard, not that a
            // second person signed in.
            IdSupervisorAutorizo = 0;
            DialogResult = DialogResult.OK;
            return;
        }

        int? idSup = SupervisorAuthDialog.AutorizarConUsuario(this,
            "FUNC_REST_SUPERVISOR_MESA",
            "Entrar a la cuenta sin el PIN del mesero");
        // A cancelled dialog (null) or a non-positive id counts as no authorisation, and the form
        // stays open with no flags changed.
        if (!idSup.HasValue || idSup.Value <= 0) return;

        AutorizadoPorSupervisor = true;
        IdSupervisorAutorizo = idSup.Value;
        DialogResult = DialogResult.OK;
    }

    private void IntentarHuella()
    {
        try
        {
            var prov = FingerprintProviderFactory.Crear();
            if (!prov.Disponible)
            {
                XtraMessageBox.Show(
                    "Lector de huella no disponible.\n" +
                    $"Proveedor configurado: {prov.Nombre}.",
                    "Huella", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Se identifica entre todas las huellas activas y luego se exige que sea este mesero.
            var candidatos = HuellaService.ObtenerActivos(prov.Formato);
            if (candidatos.Count == 0)
            {
                XtraMessageBox.Show("No hay huellas registradas.", "Huella",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var cap = prov.Capturar();
            if (!cap.Ok)
            {
                XtraMessageBox.Show(cap.Error, "Huella",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var id = prov.Identificar(cap.Template, candidatos);
            // When no waiter id was given, the int? comparison with null is always unequal, so a
            // match is rejected rather than accepted for any user.
            if (!id.Ok || id.IdUsuario <= 0 || id.IdUsuario != _idUsuarioEsperado)
            {
                XtraMessageBox.Show("Huella no reconocida para este mesero.",
                    "Acceso denegado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            AutorizadoPorHuella = true;
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            // Any failure from the provider or service keeps the dialog open and leaves
            // AutorizadoPorHuella false, so PIN or supervisor are still available.
            XtraMessageBox.Show("Error al leer la huella: " + ex.Message,
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
