using DevExpress.Data.Camera;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Camera;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Captura de foto con una cámara web conectada. La cámara se enciende al
    /// mostrar esta ventana y se apaga al cerrarla; Capturar devuelve el cuadro actual.
    /// </summary>
    public partial class FrmCapturaCamara : XtraForm
    {
        /// <summary>
        /// True while the combo is being filled, so the selection changes this causes don't start
        /// the camera before the window is shown.
        /// </summary>
        private bool _cargando;

        /// <summary>La foto tomada, o null si se canceló o no se capturó nada.</summary>
        public System.Drawing.Bitmap? FotoCapturada { get; private set; }

        public FrmCapturaCamara()
        {
            InitializeComponent();
        }

        private void FrmCapturaCamara_Load(object sender, EventArgs e)
        {
            CargarCamaras();
        }

        private void FrmCapturaCamara_Shown(object sender, EventArgs e)
        {
            // Mientras nadie está viendo el vídeo, nadie debe estar usando la cámara:
            // se enciende al mostrar la ventana, no al abrirla.
            EncenderCamara();
        }

        private void FrmCapturaCamara_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Runs on every way out (Capturar, Cancelar, closing the window), so the camera is
            // always released. A failed stop is ignored so it can't block closing.
            try { camVista.Stop(); } catch { /* ya se había parado */ }
        }

        private void CmbCamara_SelectedIndexChanged(object sender, EventArgs e)
        {
            CambiarCamara();
        }

        private void BtnCapturar_Click(object sender, EventArgs e)
        {
            Capturar();
        }

        /// <summary>Lista en el combo todas las cámaras que detecte el sistema.</summary>
        private void CargarCamaras()
        {
            try
            {
                _cargando = true;
                cmbCamara.Properties.Items.Clear();

                var camaras = CameraControl.GetDevices();
                if (camaras != null)
                {
                    foreach (var cam in camaras)
                        cmbCamara.Properties.Items.Add(cam);
                }

                if (cmbCamara.Properties.Items.Count == 0)
                {
                    XtraMessageBox.Show(this,
                        "No se detectó ninguna cámara web conectada. Conecte una y vuelva a abrir esta ventana, " +
                        "o cargue la foto con «Examinar» o «Pegar».",
                        "Cámara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    // This fires SelectedIndexChanged, which CambiarCamara ignores while _cargando
                    // is set. The camera starts later, on Shown.
                    cmbCamara.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmCapturaCamara.CargarCamaras",
                    "No se pudo leer la lista de cámaras conectadas.", ex);
            }
            finally
            {
                // Reset in finally so a failure reading the devices doesn't leave camera changes
                // disabled.
                _cargando = false;
            }
        }

        /// <summary>Enciende la cámara seleccionada y la muestra en vivo.</summary>
        private void EncenderCamara()
        {
            // With no camera listed there is nothing to start, and the user was already warned on
            // Load.
            if (cmbCamara.SelectedItem is not CameraDeviceInfo cam) return;

            try
            {
                camVista.Start(CameraControl.GetDevice(cam));
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmCapturaCamara.EncenderCamara",
                    "No se pudo encender la cámara.", ex);
            }
        }

        /// <summary>Apaga la cámara en uso y enciende la recién seleccionada.</summary>
        private void CambiarCamara()
        {
            if (_cargando) return;
            if (cmbCamara.SelectedItem is not CameraDeviceInfo cam) return;

            try
            {
                // The current device is stopped first so it is released before the new one starts.
                camVista.Stop();
                camVista.Start(CameraControl.GetDevice(cam));
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmCapturaCamara.CambiarCamara",
                    "No se pudo cambiar de cámara.", ex);
            }
        }

        /// <summary>Toma el cuadro actual del vídeo y cierra la ventana con el resultado.</summary>
        private void Capturar()
        {
            try
            {
                var cuadro = camVista.TakeSnapshot();
                // The window stays open so the user can try again.
                if (cuadro == null)
                {
                    XtraMessageBox.Show(this,
                        "No se pudo capturar la imagen. Verifique que la cámara esté activa.",
                        "Cámara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                FotoCapturada = cuadro;
                // OK is what tells the caller FotoCapturada holds a frame. On Cancelar it stays
                // null.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmCapturaCamara.Capturar",
                    "No se pudo capturar la foto.", ex);
            }
        }
    }
}
