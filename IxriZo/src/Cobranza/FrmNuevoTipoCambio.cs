/*
 * Dialog for entering a manual exchange rate. The constructor builds the controls, then preselects
 * the first currency and today's system date. On save, the handler rejects a non-positive rate,
 * sends a TipoCambio marked MANUAL to the service, and closes with OK only if saving succeeded.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;

namespace IxriZo.Cobranza;

/// <summary>
/// Alta de un tipo de cambio manual: la cajera captura cuántos pesos vale una unidad de la
/// moneda en la fecha elegida y se guarda con fuente MANUAL.
/// </summary>
internal sealed partial class FrmNuevoTipoCambio : XtraForm
{
    private readonly CobranzaService _svc;

    public FrmNuevoTipoCambio(CobranzaService svc)
    {
        InitializeComponent();
        _svc = svc;
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        cmbMoneda.Properties.Items.AddRange(["USD", "EUR", "GBP", "CAD"]);
        cmbMoneda.SelectedIndex = 0;

        // Only the date part is kept, so no time of day reaches the saved record.
        dtFecha.DateTime = HorarioSistema.Ahora().Date;
    }

    private async void btnGuardar_Click(object sender, EventArgs e)
    {
        if (!Validate()) { return; }

        // A rate of zero or less never reaches the service, and focus returns to the editor.
        if (spnTipoCambio.Value <= 0m)
        {
            XtraMessageBox.Show(this,
                "Capture el tipo de cambio: cuántos pesos vale una unidad de la moneda.",
                "Requerido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            spnTipoCambio.Focus();
            return;
        }

        // Stays disabled while the save is awaited so a second click cannot save twice; it is
        // re-enabled only on failure.
        btnGuardar.Enabled = false;
        try
        {
            await _svc.GuardarTipoCambioAsync(new TipoCambio
            {
                Moneda = cmbMoneda.Text.Trim().ToUpper(),
                Fecha = dtFecha.DateTime.Date,
                ValorCambio = spnTipoCambio.Value,
                Fuente = "MANUAL"
            });
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNuevoTipoCambio.Guardar",
                "No se pudo guardar el tipo de cambio.", ex);
            btnGuardar.Enabled = true;
            return;
        }

        // OK tells the caller that a rate was stored.
        DialogResult = DialogResult.OK;
        Close();
    }
}
