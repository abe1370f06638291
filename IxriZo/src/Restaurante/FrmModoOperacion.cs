using DevExpress.XtraEditors.Controls;
using IxriZo.Helpers;
using static IxriZo.Helpers.Diseno;
using IxriZo.Ventas;

namespace IxriZo.Restaurante;

/// <summary>Modo de operación de la caja: el salón, la barra para llevar, o los dos.</summary>
/// <remarks>El modo se guarda por caja.</remarks>
public sealed partial class FrmModoOperacion : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Key under which the chosen mode number is stored; reading it back goes through
    /// FrmMesas.LeerModo.
    /// </summary>
    private const string CFG_CLAVE = "REST_MODO_OPERACION";

    public FrmModoOperacion()
    {
        InitializeComponent();
        // Styling and the radio items are set after InitializeComponent so they override the
        // designer values.
        ConfigurarUi();
    }

    // ── Interfaz ─────────────────────────────────────────────────────────────

    private static string TextoCaja(int? idCaja)
        => "Caja " + (idCaja?.ToString() ?? "(sin asignar)") + " · el modo se guarda SÓLO para esta caja.";

    private void ConfigurarUi()
    {
        // The real till is not known yet, so the label first shows the unassigned text.
        lblCaja.Text = TextoCaja(null);
        lblCaja.Appearance.ForeColor = TemaTouch.TextoTenue;            // señal de ayuda, no el aviso
        lblCaja.Appearance.Options.UseForeColor = true;

        // Item values 1, 2 and 3 are the numbers saved as text, so reordering is safe but
        // renumbering changes stored meaning.
        _grp.Properties.Items.AddRange(new RadioGroupItem[]
        {
            new RadioGroupItem(1,
                "Restaurante  ·  servicio a la mesa\n" +
                "    Plano de mesas, comanda por mesa y cobro en caja. Es como opera hoy."),
            new RadioGroupItem(2,
                "Mostrador (FastFood)  ·  sin mesas\n" +
                "    Un botón grande abre la captura y se cobra al terminar. El plano se oculta."),
            new RadioGroupItem(3,
                "Mostrador y mesas  ·  las dos cosas\n" +
                "    Para el negocio con barra para llevar Y salón con servicio a la mesa."),
        });
        // Los items del grupo no son controles: se les da letra con el Appearance del grupo.
        _grp.Properties.Appearance.Font = Tipo.Tactil;
        _grp.Properties.Appearance.Options.UseFont = true;

        Rotulo(lblNota, Tipo.Cuerpo, Paleta.Ambar);
        Boton(btnOk, EstiloBoton.Relleno, Paleta.Verde);
        Boton(btnCancel, EstiloBoton.Neutro);
    }

    private void FrmModoOperacion_Load(object sender, EventArgs e)
    {
        // La caja real se lee en el Load, no en el constructor.
        lblCaja.Text = TextoCaja(Program.IdCaja);
        // The cast assumes LeerModo returns a mode whose numeric value matches one of the item
        // values.
        _grp.EditValue = (int)FrmMesas.LeerModo();
    }

    // ── Guardar ──────────────────────────────────────────────────────────────

    private void btnOk_Click(object sender, EventArgs e) => Guardar();

    private void Guardar()
    {
        try
        {
            // With nothing selected, EditValue is null and mode 1, table service, is saved.
            int modo = Convert.ToInt32(_grp.EditValue ?? 1);
            new IxriZo.Configuracion.ConfigService().Set(CFG_CLAVE, modo.ToString());

            // DialogResult and Close run only after Set returns, so a failed save keeps the dialog
            // open with the previous choice.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // Any exception, including a failed conversion or save, is shown to the user instead
            // of closing.
            DevExpress.XtraEditors.XtraMessageBox.Show(ex.Message, "Modo de operación",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
