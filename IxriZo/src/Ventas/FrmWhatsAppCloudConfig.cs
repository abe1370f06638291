using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Ventas
{
    /// <summary>Configuración de la API oficial de WhatsApp Business (Cloud API de Meta) para el
    /// envío automático de tickets. Guarda el Phone Number ID y el token cifrado en
    /// CONFIGURACIONES. Incluye un botón para probar que el token y el número funcionan.</summary>
    public sealed class FrmWhatsAppCloudConfig : XtraForm
    {
        public FrmWhatsAppCloudConfig()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        // El selector GENERAL/SUCURSAL/CAJA/DEFECTO se arma por código en _rgAplicarA y se carga aquí abajo.
        private readonly RadioGroup _rgAplicarA = AlcanceConfigUi.CrearSelector();

        private void ConfigurarUi()
        {
            _rgAplicarA.Size = new Size(330, 30);
            flpAplicarA.Controls.Add(_rgAplicarA);
        }

        private void FrmWhatsAppCloudConfig_Load(object sender, EventArgs e) => Cargar();

        /// <summary>
        /// async void is used because this is an event handler; every exception is caught inside
        /// ProbarAsync.
        /// </summary>
        private async void BtnProbar_Click(object sender, EventArgs e) => await ProbarAsync();
        private void BtnGuardar_Click(object sender, EventArgs e) => Guardar();
        private void BtnCancelar_Click(object sender, EventArgs e) => Close();

        void Cargar()
        {
            _txtPhoneId.Text = ConfigCaja.Get("WA_CLOUD_PHONE_NUMBER_ID", "");
            _tokenGuardado = ConfigCaja.Get("WA_CLOUD_ACCESS_TOKEN", "");
            _txtToken.Text = string.Empty;
            if (!string.IsNullOrWhiteSpace(_tokenGuardado))
            {
                // Cifrado por SecretProtector; también se acepta el valor plano (configuraciones viejas). Para mostrarlo se descifra (ver SecretProtector.Unprotect).
                try
                { _txtToken.Text = IxriZo.Helpers.SecretProtector.Unprotect(_tokenGuardado); }
                catch
                { _txtToken.Text = _tokenGuardado; }
            }
            _phoneCargado = _txtPhoneId.Text;
            // The "loaded" snapshots are taken after decryption, so Guardar compares the edited
            // text against what the operator actually saw, not against the stored ciphertext.
            _tokenCargadoEnClaro = _txtToken.Text;
            _chkAuto.Checked = string.Equals(new ConfigService().Get("WA_AUTO_ENVIAR_TICKET"), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        void Guardar()
        {
            // _tokenGuardado / _phoneCargado / _tokenCargadoEnClaro llevan los valores que la pantalla mostró al cargarse.
            List<KeyValuePair<string, string>> cambios = new List<KeyValuePair<string, string>>();

            // Phone Number ID y el switch van en CLARO: solo el token se cifra. El Phone ID solo se incluye si cambió.
            string phone = _txtPhoneId.Text.Trim();
            // An unchanged Phone Number ID is left out of the change list so that applying to
            // another scope does not overwrite a value the operator never touched.
            if (!AlcanceConfiguracion.MismoValor(phone, _phoneCargado))
                cambios.Add(new KeyValuePair<string, string>("WA_CLOUD_PHONE_NUMBER_ID", phone));

            // El token solo se incluye cuando lo escrito difiere de lo que se cargó en CLARO; si no, se conserva el
            // guardado original sin volver a cifrarlo.
            if (!string.Equals(_txtToken.Text.Trim(), _tokenCargadoEnClaro.Trim(), StringComparison.Ordinal))
                cambios.Add(new KeyValuePair<string, string>("WA_CLOUD_ACCESS_TOKEN",
                    AlcanceConfigUi.ValorSecreto(_tokenGuardado, _txtToken.Text)));

            // The auto-send switch is always written, even when it was not toggled, so every save
            // carries it to the chosen scope.
            cambios.Add(new KeyValuePair<string, string>("WA_AUTO_ENVIAR_TICKET", _chkAuto.Checked ? "TRUE" : "FALSE"));

            // El alcance lo elige el operario con el selector.
            AlcanceConfiguracion.Alcance alcance = AlcanceConfigUi.Leer(_rgAplicarA);
            // The HashSet marks which keys are secret; the token key is matched case-insensitively
            // so it is recognised whatever casing the caller uses.
            if (!AlcanceConfigUi.Guardar(this, cambios, alcance, "WhatsApp Cloud",
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "WA_CLOUD_ACCESS_TOKEN" }, out AlcanceConfiguracion.Plan? plan))
                return; // se rechazó o la escritura falló: nada se guardó

            // The store and till context is read after saving, only to describe the chosen scope
            // in the confirmation message.
            var (sucAplica, cajaAplica) = ConfigService.ContextoScope();
            // A null plan or a plan without changes gets a separate message instead of a summary
            // of nothing.
            XtraMessageBox.Show(this, plan is null || !plan.HayCambios
                    ? "No había cambios que guardar: lo que muestra la pantalla es lo que esta caja ya usa."
                    : AlcanceConfiguracion.ResumenGuardado(plan, ConfigAlcanceService.DescribirAlcance(alcance, sucAplica, cajaAplica, true)),
                "WhatsApp Cloud", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        async Task ProbarAsync()
        {
            // Disabling the button prevents overlapping tests from being started while one is
            // still running.
            _btnProbar.Enabled = false;
            _lblEstado.Appearance.ForeColor = Color.DimGray;
            _lblEstado.Text = "Probando conexión…";

            try
            {
                // Usa lo que está escrito en pantalla (aunque aún no se haya guardado) para probar.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                // ConfigureAwait(true) resumes on the UI thread, which the label and button
                // updates below require.
                string resultado = await WhatsAppCloudService.ProbarConexionAsync(
                    _txtPhoneId.Text.Trim(), _txtToken.Text.Trim(), cts.Token).ConfigureAwait(true);
                _lblEstado.Appearance.ForeColor = Color.Green;
                _lblEstado.Text = "✓ Conectado: " + resultado;
            }
            catch (Exception ex)
            {
                _lblEstado.Appearance.ForeColor = Color.Firebrick;
                // Any failure, including cancellation by the timeout, is shown in the status label
                // rather than thrown out of the async void handler.
                _lblEstado.Text = "✗ " + ex.Message;
            }
            finally
            {
                // The button is re-enabled in finally so a failed test never leaves it disabled.
                _btnProbar.Enabled = true;
            }
        }

        // ---------------------------------------------------------------------
        // Diseñador
        // ---------------------------------------------------------------------
        private System.ComponentModel.IContainer? components = null;

        private LabelControl lblPhoneId = null!;
        private TextEdit _txtPhoneId = null!;
        private LabelControl lblToken = null!;
        private TextEdit _txtToken = null!;
        private CheckEdit _chkAuto = null!;
        private LabelControl lblHint = null!;
        private LabelControl _lblEstado = null!;
        private SimpleButton _btnProbar = null!;
        private SimpleButton btnGuardar = null!;
        private SimpleButton btnCancelar = null!;
        private LabelControl lblAplicarA = null!;
        private FlowLayoutPanel flpAplicarA = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblPhoneId = new LabelControl();
            _txtPhoneId = new TextEdit();
            lblToken = new LabelControl();
            _txtToken = new TextEdit();
            _chkAuto = new CheckEdit();
            lblHint = new LabelControl();
            _lblEstado = new LabelControl();
            _btnProbar = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnCancelar = new SimpleButton();
            lblAplicarA = new LabelControl();
            flpAplicarA = new FlowLayoutPanel();

            // lblPhoneId
            lblPhoneId.Text = "Phone Number ID";
            lblPhoneId.Location = new Point(20, 23);
            lblPhoneId.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblPhoneId.Size = new Size(172, 20);
            // _txtPhoneId
            _txtPhoneId.Location = new Point(200, 20);
            _txtPhoneId.Width = 310;
            // lblToken
            lblToken.Text = "Access Token";
            lblToken.Location = new Point(20, 55);
            lblToken.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblToken.Size = new Size(172, 20);
            // _txtToken
            _txtToken.Location = new Point(200, 52);
            _txtToken.Width = 310;
            _txtToken.Properties.PasswordChar = '•';
            // _chkAuto
            _chkAuto.Text = "Enviar ticket automáticamente al cerrar la venta (sin preguntar)";
            _chkAuto.Location = new Point(20, 92);
            _chkAuto.Width = 490;
            // lblHint
            lblHint.Text = "Nota: el envío automático requiere que el cliente haya escrito a este número en las últimas 24 h (ventana de servicio de Meta). "
                         + "Para envío garantizado fuera de ese plazo se necesita una plantilla \"utility\" aprobada por Meta.";
            lblHint.Location = new Point(20, 124);
            lblHint.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblHint.Size = new Size(490, 46);
            lblHint.Appearance.ForeColor = Color.DimGray;
            lblHint.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            // _lblEstado
            _lblEstado.Text = "El token se guarda cifrado en la base; sin llave de despliegue, solo para esta caja.";
            _lblEstado.Location = new Point(20, 178);
            _lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblEstado.Size = new Size(490, 20);
            _lblEstado.Appearance.ForeColor = Color.DimGray;
            // _btnProbar
            _btnProbar.Text = "Probar conexión";
            _btnProbar.Location = new Point(20, 212);
            _btnProbar.Size = new Size(130, 30);
            _btnProbar.Click += BtnProbar_Click;
            // btnGuardar
            btnGuardar.Text = "Guardar";
            btnGuardar.Location = new Point(310, 212);
            btnGuardar.Size = new Size(95, 30);
            btnGuardar.Click += BtnGuardar_Click;
            // btnCancelar
            btnCancelar.Text = "Cancelar";
            btnCancelar.Location = new Point(415, 212);
            btnCancelar.Size = new Size(95, 30);
            btnCancelar.Click += BtnCancelar_Click;
            // lblAplicarA
            lblAplicarA.Text = "Aplicar lo que cambie a:";
            lblAplicarA.Location = new Point(20, 262);
            lblAplicarA.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblAplicarA.Size = new Size(160, 20);
            // flpAplicarA — el selector GENERAL/SUCURSAL/CAJA/DEFECTO que arma AlcanceConfigUi.CrearSelector() se carga en ConfigurarUi.
            flpAplicarA.Location = new Point(180, 254);
            flpAplicarA.Size = new Size(340, 36);
            flpAplicarA.WrapContents = false;

            // Form
            Text = "WhatsApp Business Cloud API";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(540, 310); // alto ajustado para que el control del Alcance llegue debajo del botón Guardar
            Controls.Add(lblPhoneId);
            Controls.Add(_txtPhoneId);
            Controls.Add(lblToken);
            Controls.Add(_txtToken);
            Controls.Add(_chkAuto);
            Controls.Add(lblHint);
            Controls.Add(_lblEstado);
            Controls.Add(_btnProbar);
            Controls.Add(btnGuardar);
            Controls.Add(btnCancelar);
            Controls.Add(lblAplicarA);
            Controls.Add(flpAplicarA);
            Load += FrmWhatsAppCloudConfig_Load;
        }

        // Estado encapsulado del diálogo (fuera de InitializeComponent)
        private string _tokenGuardado = string.Empty;           // tal como está guardado en CONFIGURACIONES.VALOR (para conservarlo si no se tocó)
        /// <summary>
        /// Compared against the trimmed text on save.
        /// </summary>
        private string _phoneCargado = string.Empty;            // Phone Number ID en claro que mostró el form al abrir
        /// <summary>
        /// Empty when nothing was stored; if decryption fails it holds the stored value as-is.
        /// </summary>
        private string _tokenCargadoEnClaro = string.Empty;     // token en CLARO que mostró el form al abrir
    }
}
