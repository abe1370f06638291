/*
 * Runs a full-screen price checker that rotates logos while idle, looks up a scanned code and
 * shows its price details for a while. Codes come from the text box on Enter or from a serial
 * scanner, whose handler buffers text under a lock and hands each complete line to the UI thread;
 * both paths end in Procesar. Procesar fills the labels, stops the logo rotation and restarts
 * _timerLimpiar, whose tick calls MostrarEspera to go back to the idle screen. Load must prepare
 * the logos and the port before the idle screen starts rotating, and FormClosed closes the port
 * and disposes the logos.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Servicios;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Verificador de precios: pantalla a pantalla completa, independiente de la venta.
    /// Muestra logos alternados de cliente y IxriZo y, tras un escaneo (teclado o
    /// lector serial directo), la información del producto: nombre, clave, precio al
    /// público, promociones y ofertas vigentes.
    /// </summary>
    public partial class FrmVerificadorPrecios : DevExpress.XtraEditors.XtraForm
    {
        #region Campos

        /// <summary>
        /// Logo images created in InicializarLogos; the form owns them and disposes them in
        /// LiberarLogos.
        /// </summary>
        private Image _logoIxriZo;
        private Image _logoCliente;
        /// <summary>
        /// True while the IxriZo logo is on screen and false while the client logo is; AlternarLogo
        /// flips it on each logo timer tick.
        /// </summary>
        private bool _mostrandoZaltanex = true;
        private SerialPort _serial;
        /// <summary>
        /// Holds serial text that has not yet reached a CR or LF. It is read and changed only under
        /// _serialLock.
        /// </summary>
        private readonly StringBuilder _serialBuffer = new StringBuilder();
        private readonly object _serialLock = new object();
        /// <summary>
        /// Last applied font scale. It starts at 0, so the first resize with a positive height
        /// always applies fonts.
        /// </summary>
        private float _factorLetra;

        #endregion

        #region Inicialización

        public FrmVerificadorPrecios()
        {
            InitializeComponent();
        }

        private void FrmVerificadorPrecios_Load(object? sender, EventArgs e)
        {
            // Logos and the logo timer interval must exist before MostrarEspera, because
            // IniciarAlternanciaLogo picks the image and starts the timer from them.
            InicializarLogos();
            InicializarSerial();
            MostrarEspera();
            _txtCodigo.Focus();
        }

        private void FrmVerificadorPrecios_Resize(object? sender, EventArgs e)
        {
            AjustarTipografia();
        }

        /// <summary>
        /// Hace que la tipografía se escale con el alto real del área del formulario.
        /// </summary>
        private void AjustarTipografia()
        {
            int alto = ClientSize.Height;
            if (alto <= 0) return;

            // Tamaños de referencia para un área de 830px de alto.
            float factor = Math.Clamp(alto / 830f, 0.45f, 1.6f);
            // Changes under 0.01 are skipped, so small resizes do not rebuild nine fonts.
            if (Math.Abs(factor - _factorLetra) < 0.01f) return;
            _factorLetra = factor;

            // Example: a height of 415px gives 415/830 = 0.5, so this title is 11pt; a height of
            // 2000px gives 2.41, which is clamped to 1.6, so the price below is 128pt.
            Letra(_lblTitulo, 22f * factor, FontStyle.Bold);
            Letra(_lblNombre, 34f * factor, FontStyle.Bold);
            Letra(_lblClave, 16f * factor, FontStyle.Regular);
            Letra(_lblPrecioCap, 18f * factor, FontStyle.Bold);
            Letra(_lblPrecio, 80f * factor, FontStyle.Bold);
            Letra(_lblNiveles, 22f * factor, FontStyle.Regular);
            Letra(_lblVolumen, 20f * factor, FontStyle.Regular);
            Letra(_lblPromos, 24f * factor, FontStyle.Bold);
            Letra(_lblPie, 12f * factor, FontStyle.Regular);
        }

        private static void Letra(LabelControl l, float puntos, FontStyle estilo)
        {
            // The size never drops below 7pt. At a factor of 0.5, the 12pt footer would be 6pt and
            // is raised to 7.
            l.Appearance.Font = new Font("Segoe UI", Math.Max(7f, puntos), estilo);
            l.Appearance.Options.UseFont = true;
        }

        private void FrmVerificadorPrecios_KeyDown(object? sender, KeyEventArgs e)
        {
            // The form has KeyPreview on, so Escape closes it even while the code box has focus.
            if (e.KeyCode == Keys.Escape)
                Close();
        }

        private void FrmVerificadorPrecios_FormClosed(object? sender, FormClosedEventArgs e)
        {
            CerrarSerial();
            LiberarLogos();
        }

        private void TxtCodigo_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // Marks Enter as handled and suppresses the key press, so the editor does not also
            // process it as a keystroke.
            e.Handled = true;
            e.SuppressKeyPress = true;
            Procesar(_txtCodigo.Text);
        }

        private void TimerLogo_Tick(object? sender, EventArgs e)
        {
            AlternarLogo();
        }

        private void TimerLimpiar_Tick(object? sender, EventArgs e)
        {
            // The timer is one-shot: it stops itself and is started again only by the next lookup.
            _timerLimpiar.Stop();
            MostrarEspera();
        }

        #endregion

        #region Pantalla

        /// <summary>Vuelve a la pantalla de espera con los logos rotando.</summary>
        private void MostrarEspera()
        {
            MostrarResultado(false);
            // The result labels are cleared as well as hidden, so a stale product never shows up
            // when the layout is made visible again.
            _lblNombre.Text = _lblClave.Text = _lblPrecioCap.Text = _lblPrecio.Text = _lblNiveles.Text = _lblVolumen.Text = _lblPromos.Text = "";
            _picLogo.Visible = true;
            IniciarAlternanciaLogo();
            _txtCodigo.Text = "";
            _txtCodigo.Focus();
        }

        /// <summary>Muestra u oculta los bloques de la información del producto.</summary>
        private void MostrarResultado(bool v)
        {
            _lblNombre.Visible = v;
            _lblClave.Visible = v;
            _lblPrecioCap.Visible = v;
            _lblPrecio.Visible = v;
            _lblNiveles.Visible = v;
            _lblVolumen.Visible = v;
            _lblPromos.Visible = v;
        }

        /// <summary>Consulta un código y presenta la información en pantalla.</summary>
        private void Procesar(string? codigo)
        {
            codigo = (codigo ?? "").Trim();
            // The box is emptied before validation, so a scan that is blank after trimming only
            // clears it and keeps focus.
            _txtCodigo.Text = "";
            if (string.IsNullOrWhiteSpace(codigo))
            {
                _txtCodigo.Focus();
                return;
            }

            int idTienda = Program.IdTienda;
            int idListaPrecio = 0;

            VerificadorPreciosService.Resultado r;
            try
            {
                // A lookup failure is logged and replaced by a fresh Resultado, so the screen
                // still switches to the result layout instead of the exception escaping the key or
                // serial handler.
                r = VerificadorPreciosService.Consultar(codigo, idTienda, idListaPrecio);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmVerificadorPrecios] " + ex.Message);
                r = new VerificadorPreciosService.Resultado();
            }

            // The logo spans all eight layout rows, so it is hidden here to reveal the product
            // labels that share those cells.
            _timerLogo.Stop();
            _picLogo.Visible = false;
            MostrarResultado(true);

            if (!r.Encontrado)
            {
                // Código inexistente, vacío o desactivado
                bool desactivado = r.AvisoDesactivado.Length > 0;
                _lblNombre.Text = desactivado ? "Código desactivado" : "Producto no encontrado";
                _lblClave.Text = desactivado ? r.AvisoDesactivado : "Código: " + codigo;
                _lblPrecioCap.Text = "";
                _lblPrecio.Text = "—";
                _lblNiveles.Text = "";
                _lblVolumen.Text = "";
                _lblPromos.Text = "";
            }
            else
            {
                _lblNombre.Text = r.Nombre;
                _lblClave.Text = "Clave: " + r.Clave + (string.IsNullOrEmpty(r.Unidad) ? "" : "   ·   " + r.Unidad);

                // Precio principal: el neto del primer nivel.
                decimal precioBase = 0;
                if (r.Niveles.Count > 0)
                    precioBase = r.Niveles[0].PrecioNeto;

                string importeUnitario = "";
                // With a scanned total, the large figure is that total and the first-level net
                // price moves to the levels block as the unit price. Example: quantity 1.5 with
                // unit kg gives the caption "TOTAL  ·  1.5 kg".
                if (r.TotalEscaneado.HasValue)
                {
                    // Código escaneado con cantidad: el precio principal es el TOTAL.
                    string cant = r.CantidadEscaneada.HasValue
                        ? r.CantidadEscaneada.Value.ToString("0.###") + (string.IsNullOrEmpty(r.Unidad) ? "" : " " + r.Unidad)
                        : "";
                    _lblPrecioCap.Text = string.IsNullOrWhiteSpace(cant) ? "TOTAL" : "TOTAL  ·  " + cant;
                    _lblPrecio.Text = r.TotalEscaneado.Value.ToString("C2");
                    if (precioBase > 0)
                        importeUnitario = "Precio unitario:  " + precioBase.ToString("C2") + "\n";
                }
                else
                {
                    _lblPrecioCap.Text = "PRECIO";
                    _lblPrecio.Text = precioBase > 0 ? precioBase.ToString("C2") : "—";
                }

                // Resto de los niveles (el primero ya está en el precio principal).
                var niveles = new StringBuilder();
                // Starts at index 1 because level 0 is already shown as the main or unit price.
                for (int n = 1; n < r.Niveles.Count; n++)
                    niveles.AppendLine("Precio nivel " + r.Niveles[n].Nivel + ":  " + r.Niveles[n].PrecioNeto.ToString("C2"));
                _lblNiveles.Text = (importeUnitario + niveles.ToString()).TrimEnd();

                // Cantidades a precio especial por volumen.
                var vol = new StringBuilder();
                foreach (var v in r.Volumen)
                    vol.AppendLine("Desde " + v.CantidadMinima.ToString("N0") + " pzas:  " + v.PrecioNeto.ToString("C2"));
                // The volume heading is added only when at least one volume row exists, so
                // products without volume pricing leave the block empty.
                _lblVolumen.Text = vol.Length > 0 ? "PRECIO POR VOLUMEN\n" + vol.ToString().TrimEnd() : "";

                var promos = new StringBuilder();
                if (!string.IsNullOrEmpty(r.Oferta)) promos.AppendLine(r.Oferta);
                if (!string.IsNullOrEmpty(r.Promocion)) promos.AppendLine(r.Promocion);
                _lblPromos.Text = promos.ToString().TrimEnd();
            }

            // Regresa sola a la espera tras unos segundos
            _timerLimpiar.Stop();
            // Stopping before starting restarts the countdown, so each new scan gets the full
            // 12000 ms set for this timer before the screen resets.
            _timerLimpiar.Start();
            _txtCodigo.Focus();
        }

        #endregion

        #region Logos

        private void InicializarLogos()
        {
            try
            {
                _logoIxriZo = PosMiniaturasService.CrearLogoIxriZo(700, 480);
                _logoCliente = PosMiniaturasService.LogoPersonalizadoAImagen();
                // The interval is in milliseconds, so the seconds from configuration are
                // multiplied by 1000.
                _timerLogo.Interval = ObtenerSegundosMiniatura() * 1000;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmVerificadorPrecios] logos: " + ex.Message);
            }
        }

        private void IniciarAlternanciaLogo()
        {
            // Empieza mostrando el logo del cliente (si lo hay); si no, el de IxriZo
            _mostrandoZaltanex = _logoCliente == null;
            _picLogo.Image = _logoCliente ?? _logoIxriZo;

            _timerLogo.Stop();
            if (_logoCliente != null)
                _timerLogo.Start();
        }

        private void AlternarLogo()
        {
            if (_mostrandoZaltanex)
            {
                // With no client logo the image stays on the IxriZo logo.
                if (_logoCliente != null)
                {
                    _mostrandoZaltanex = false;
                    _picLogo.Image = _logoCliente;
                }
            }
            else
            {
                _mostrandoZaltanex = true;
                _picLogo.Image = _logoIxriZo;
            }
        }

        private static int ObtenerSegundosMiniatura()
        {
            try
            {
                var valor = new ConfigService().Get("ART_MINIATURA_SEGUNDOS");
                // Values below 1 or not numeric fall back to 5 seconds, and larger values are
                // capped at 30. Example: "45" gives 30 and "0" gives 5.
                if (int.TryParse(valor, out var seg) && seg >= 1) return Math.Min(seg, 30);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmVerificadorPrecios] " + ex.Message);
            }
            return 5;
        }

        private void LiberarLogos()
        {
            try
            {
                _timerLogo.Stop();
                // The PictureBox lets go of the image before it is disposed, so it is not left
                // holding a disposed image.
                _picLogo.Image = null;
                _logoIxriZo?.Dispose();
                _logoIxriZo = null;
                _logoCliente?.Dispose();
                _logoCliente = null;
            }
            catch { }
        }

        #endregion

        #region Lector serial directo

        /// <summary>
        /// Escanea directamente contra el lector serial.
        /// Configuración: DEV_ESCANER_HABILITADO, DEV_ESCANER_PUERTO_COM,
        /// DEV_ESCANER_BAUD, DEV_ESCANER_PARIDAD, DEV_ESCANER_BITS_DATOS, DEV_ESCANER_BITS_PARO,
        /// DEV_ESCANER_HANDSHAKE. Con valores por defecto 9600 N 8 1.
        /// </summary>
        private void InicializarSerial()
        {
            try
            {
                var cfg = new ConfigService();
                var habilitado = cfg.Get("DEV_ESCANER_HABILITADO");
                // The scanner is opened only when the setting equals TRUE in any letter case and a
                // port name is set; otherwise the form works with the keyboard only.
                if (!string.Equals(habilitado, "TRUE", StringComparison.OrdinalIgnoreCase)) return;

                var port = cfg.Get("DEV_ESCANER_PUERTO_COM").Trim();
                if (string.IsNullOrWhiteSpace(port)) return;

                // Each setting that is not given or does not parse falls back to its default,
                // giving 9600 baud, no parity, 8 data bits and one stop bit.
                int baud = int.TryParse(cfg.Get("DEV_ESCANER_BAUD"), out var b) && b > 0 ? b : 9600;
                Parity paridad = Enum.TryParse<Parity>(cfg.Get("DEV_ESCANER_PARIDAD"), true, out var p) ? p : Parity.None;
                int bitsDatos = int.TryParse(cfg.Get("DEV_ESCANER_BITS_DATOS"), out var d) ? d : 8;
                StopBits bitsParo = Enum.TryParse<StopBits>(cfg.Get("DEV_ESCANER_BITS_PARO"), true, out var sb) ? sb : StopBits.One;
                Handshake handshake = Enum.TryParse<Handshake>(cfg.Get("DEV_ESCANER_HANDSHAKE"), true, out var hs) ? hs : Handshake.None;

                _serial = new SerialPort(port, baud, paridad, bitsDatos, bitsParo)
                {
                    Handshake = handshake,
                    ReadTimeout = -1,
                    WriteTimeout = 1000
                };
                _serial.DataReceived += Serial_DataReceived;
                _serial.Open();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmVerificadorPrecios] serial: " + ex.Message);
                // On a failed open the port is disposed and set to null, so the handlers and
                // CerrarSerial treat the scanner as absent.
                _serial?.Dispose();
                _serial = null;
            }
        }

        /// <summary>Acumula los bytes del lector y dispara la búsqueda al llegar un Enter/LF.</summary>
        private void Serial_DataReceived(object? sender, SerialDataReceivedEventArgs e)
        {
            if (_serial == null || !_serial.IsOpen) return;
            try
            {
                // DataReceived runs on a secondary thread, so reads and buffer changes happen here
                // and only the lookup is passed to the UI thread.
                string data = _serial.ReadExisting();
                if (string.IsNullOrEmpty(data)) return;

                var completos = new System.Collections.Generic.List<string>();
                lock (_serialLock)
                {
                    _serialBuffer.Append(data);
                    string actual = _serialBuffer.ToString();
                    // Every terminated code is taken per event. Any text after the last
                    // terminator stays in the buffer for the next event.
                    int idx = actual.IndexOfAny(new[] { '\r', '\n' });
                    // With no terminator, text is kept until it passes 256 characters and is then
                    // dropped, so input without line ends cannot grow the buffer without bound.
                    if (idx < 0 && _serialBuffer.Length > 256)
                    {
                        _serialBuffer.Clear();
                    }
                    while (idx >= 0)
                    {
                        // Example: a buffer of "123\r\n45" yields "123", removes the run of CR and
                        // LF after it, and leaves "45"; a later "6\n" then completes "456". A
                        // leading terminator yields an empty code, which is skipped below.
                        completos.Add(actual.Substring(0, idx).Trim());
                        int hasta = idx;
                        while (hasta < actual.Length && (actual[hasta] == '\r' || actual[hasta] == '\n')) hasta++;
                        _serialBuffer.Remove(0, hasta);
                        actual = _serialBuffer.ToString();
                        idx = actual.IndexOfAny(new[] { '\r', '\n' });
                    }
                }

                foreach (string codigo in completos)
                {
                    if (string.IsNullOrWhiteSpace(codigo)) continue;
                    // BeginInvoke queues the lookup on the UI thread without blocking, since
                    // Procesar changes controls.
                    if (InvokeRequired) BeginInvoke(new Action(() => Procesar(codigo)));
                    else Procesar(codigo);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmVerificadorPrecios] " + ex.Message);
            }
        }

        private void CerrarSerial()
        {
            try
            {
                _timerLimpiar.Stop();
                if (_serial != null)
                {
                    // The handler is detached before closing, so no further data event can queue a
                    // lookup while the port shuts down.
                    _serial.DataReceived -= Serial_DataReceived;
                    if (_serial.IsOpen) _serial.Close();
                    _serial.Dispose();
                    _serial = null;
                }
            }
            catch { }
        }

        #endregion
    }
}
