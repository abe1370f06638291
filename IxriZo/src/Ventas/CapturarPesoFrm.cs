using System;
using System.Threading.Tasks;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Ventas
{
    public sealed partial class CapturarPesoFrm : XtraForm
    {
        /// <summary>
        /// Null means no scale is attached: the form opens for manual entry only, with the read
        /// button disabled and no automatic read on show.
        /// </summary>
        private readonly Func<decimal?> _leerBascula;
        private readonly bool           _autoAceptar;
        public decimal Peso => Convert.ToDecimal(_txtPeso.Value);

        public CapturarPesoFrm(Func<decimal?> leerBascula)
        {
            _leerBascula = leerBascula;
            // Auto-aceptar si el cajero activó bit en Settings.
            // Si está ON: al obtener lectura válida cerrar el dialog directamente.
            try
            {
                string v = new IxriZo.Configuracion.ConfigService().Get("POS_BASCULA_AUTO_ACEPTAR");
                // Auto-accept is on only when the setting is "TRUE" (any case) or "1". Any error
                // reading the setting leaves it off.
                _autoAceptar = string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
            }
            catch { _autoAceptar = false; }
            InitializeComponent();
            _lblEstado.Text = leerBascula != null ? "Conectando con báscula..." : "Capture el peso manualmente";
            _btnLeer.Enabled = leerBascula != null;
        }

        private void BtnLeer_Click(object sender, EventArgs e) => LeerAsync();

        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            if (Peso <= 0)
            {
                XtraMessageBox.Show("Capture un peso válido.", "Validación",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                // The accept button carries DialogResult OK, so resetting it to None is what keeps
                // the dialog open after a rejected weight.
                DialogResult = System.Windows.Forms.DialogResult.None;
            }
        }

        // Auto-leer la báscula al abrir el dialog. Sin esto el cajero
        // tenía que presionar "Leer báscula" aunque ya viera la balanza conectada.
        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);
            if (_leerBascula != null) LeerAsync();
        }

        /// <summary>
        /// Disables the read button and the weight editor while the scale is read, so a second read
        /// cannot start and a typed value cannot be overwritten mid-read. Both are re-enabled in
        /// finally, whether the read succeeds or fails.
        /// </summary>
        private async Task LeerAsync()
        {
            _lblEstado.Text = "Leyendo báscula...";
            _btnLeer.Enabled = false;
            _txtPeso.Enabled  = false;
            decimal? peso = null;
            // The scale read runs off the UI thread. The code after the await runs on the form's
            // thread again, so the controls below can be updated. A thrown exception leaves peso
            // null and falls through to manual entry.
            try   { peso = await Task.Run(() => _leerBascula()); }
            // Exception exposure: log the message for diagnostics.
            catch (Exception ex) { AppLogger.Debug("[CapturarPesoFrm] " + ex.Message); }
            finally
            {
                _btnLeer.Enabled = true;
                _txtPeso.Enabled = true;
            }


            // A zero or negative reading is treated the same as no reading.
            if (peso.HasValue && peso.Value > 0)
            {
                _txtPeso.Value   = peso.Value;
                _lblEstado.Text  = $"✓ Peso leído: {peso.Value:N3} kg";
                // Sonido de confirmación para que el cajero sepa que el peso ya se capturó.
                try { System.Media.SystemSounds.Beep.Play(); } catch { }
                // Auto-accept closes with OK directly, without passing through BtnAceptar_Click.
                // The value is already known to be positive here.
                if (_autoAceptar && !IsDisposed)
                {
                    DialogResult = System.Windows.Forms.DialogResult.OK;
                    return;
                }
            }
            else
            {
                _lblEstado.Text  = "Sin lectura — capture el peso manualmente";
                _txtPeso.Focus();
            }
        }
    }
}
