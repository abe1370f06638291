/*
 * Backs the email settings screen. Loading fills the provider combo, reads the stored
 * configuration into the controls, lists recent sends and then takes a snapshot, so that
 * HayCambios compares later edits against what was loaded. The provider combo decides which group
 * box is shown and which fields ValidarCampos requires. Save, test send and account linking all
 * build their configuration from the current controls plus the refresh token kept in memory. The
 * static members at the end let other modules send mail silently through CorreoService, or write
 * an .eml draft and open it with the default mail program.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Correo;
using IxriZo.Edicion;

namespace IxriZo.Configuracion
{
    public partial class ConfigCorreoFrm : XtraForm, IConfigIncrustable
    {
        /// <summary>
        /// True while the code itself changes the combo, so cmbProveedor_SelectedIndexChanged does
        /// not rebuild the UI halfway through a load.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Refresh token from the stored configuration or from the latest linking. No control shows
        /// it, so it travels in this field into LeerConfigDePantalla and ValidarCampos.
        /// </summary>
        private string _refreshToken = "";
        /// <summary>
        /// Token value when the last snapshot was taken; HayCambios compares it with _refreshToken
        /// because the snapshot only covers controls.
        /// </summary>
        private string _refreshTokenTomado = "";
        /// <summary>
        /// Lets a pending device-code linking be cancelled when the form is closed or disposed, or
        /// when a new linking starts.
        /// </summary>
        private CancellationTokenSource _ctsVinculacion;
        /// <summary>
        /// Snapshot of the control values, created once and retaken after each successful save.
        /// </summary>
        private HuellaPantalla _huella;

        public ConfigCorreoFrm() { InitializeComponent(); }

        /// <summary>
        /// The order matters: tables first, then combo items (CargarConfiguracion sets
        /// SelectedIndex, which needs the items), then values, and the snapshot last so freshly
        /// loaded values do not count as changes.
        /// </summary>
        private void ConfigCorreoFrm_Load(object sender, EventArgs e)
        {
            ConfiguracionSchemaHelper.AsegurarTablas();
            LlenarCombosProveedor();
            CargarConfiguracion();
            CargarHistorial();
            lblMensaje.Text = "";
            memoLog.Text = "";
            TomarHuella();
        }

        // ---- modo incrustado ---------------------------------------

        public void PrepararIncrustada()
        {
            btnCerrar.Visible = false;
            // Embedded, the close button is hidden and btnCerrar_Click never runs, so disposal is
            // what cancels any linking still waiting.
            Disposed += (_, _2) => _ctsVinculacion?.Cancel();
        }

        /// <summary>
        /// Reports changes if any tracked control differs from the snapshot, or if the refresh
        /// token changed. A successful linking alone therefore counts as a change until the next
        /// save, because linking does not retake the snapshot.
        /// </summary>
        public bool HayCambios => (_huella?.HayCambios() ?? false)
            || !string.Equals(_refreshToken, _refreshTokenTomado, StringComparison.Ordinal);

        // El correo no tiene botón Guardar propio: el padre lo llama.
        public bool GuardarCambios() => Guardar();

        /// <summary>
        /// Creates the snapshot object on first use only, leaves the test recipient and log out of
        /// it, and records the current token alongside it.
        /// </summary>
        private void TomarHuella()
        {
            // El cuerpo del correo de prueba no es un dato de configuración.
            _huella ??= new HuellaPantalla(this, _ => false);
            _huella.Excluir(txtDestinatario, memoLog);
            _huella.Tomar();
            _refreshTokenTomado = _refreshToken;
        }

        // ---- carga --------------------------------------------------

        private void LlenarCombosProveedor()
        {
            // The item order here must match the index mapping in ProveedorSeleccionado and
            // CargarConfiguracion: 0 is SMTP, 1 is the corporate app and 2 is the linked account.
            _cargando = true;
            try
            {
                cmbProveedor.Properties.Items.Clear();
                cmbProveedor.Properties.Items.AddRange(new object[]
                {
                    "Servidor SMTP (usuario y contraseña)",
                    "Microsoft 365 corporativo (Entra ID)",
                    "Cuenta Microsoft vinculada (hotmail / outlook / 365)",
                });
                cmbProveedor.SelectedIndex = 0;
            }
            finally { _cargando = false; }
        }

        /// <summary>
        /// Fills every field for all providers, whatever is selected, so switching the combo later
        /// shows stored values. The finally block clears _cargando and applies the UI exactly once,
        /// after the values are in place, even if loading threw.
        /// </summary>
        private void CargarConfiguracion()
        {
            _cargando = true;
            try
            {
                var cfg = CorreoService.ObtenerConfig();
                if (cfg == null)
                {
                    AplicarProveedorUI();
                    return;
                }

                cmbProveedor.SelectedIndex = cfg.Proveedor switch
                {
                    CorreoProveedor.GraphAplicacion            => 1,
                    CorreoProveedor.GraphDelegado    => 2,
                    _                                => 0
                };
                txtSmtp.Text          = cfg.Smtp;
                // A stored port of 0 or below shows as 587. For example, 0 becomes 587 and 465
                // stays 465.
                txtPuerto.EditValue   = cfg.Puerto <= 0 ? 587 : cfg.Puerto;
                txtUsuario.Text       = cfg.Usuario;
                txtPassword.Text      = cfg.Password;
                chkSsl.Checked        = cfg.Ssl;
                txtNombreRemitente.Text = cfg.NombreRemitente;
                txtTenantId.Text      = cfg.TenantId;
                txtClientId.Text      = cfg.ClientId;
                txtClientSecret.Text  = cfg.ClientSecret;
                txtCuentaEnvio.Text   = cfg.CuentaEnvio;
                _refreshToken         = cfg.RefreshToken;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al cargar configuración: " + ex.Message,
                    "Error", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                _cargando = false;
                AplicarProveedorUI();
            }
        }

        /// <summary>
        /// Any index outside 1 and 2 maps to SMTP, including -1 when nothing is selected.
        /// </summary>
        private CorreoProveedor ProveedorSeleccionado => cmbProveedor.SelectedIndex switch
        {
            1 => CorreoProveedor.GraphAplicacion,
            2 => CorreoProveedor.GraphDelegado,
            _ => CorreoProveedor.SmtpBasico
        };

        private void cmbProveedor_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_cargando) return;
            AplicarProveedorUI();
        }

        /// <summary>
        /// Both group boxes sit at the same place on the form, so exactly one of them is made
        /// visible. For a Graph provider the app mode shows the secret and an editable mailbox,
        /// while the linked mode shows the link button and a read-only account that linking fills
        /// in.
        /// </summary>
        private void AplicarProveedorUI()
        {
            var p   = ProveedorSeleccionado;
            bool esGraph = CorreoOAuth.EsGraph(p);
            grpSmtp.Visible  = !esGraph;
            grpGraph.Visible =  esGraph;
            if (!esGraph)
            {
                ActualizarEstadoVinculo();
                return;
            }

            bool secreto = p == CorreoProveedor.GraphAplicacion;
            lblClientSecret.Visible = txtClientSecret.Visible = secreto;
            btnVincular.Visible     = !secreto;

            // Para la cuenta vinculada el tenant es opcional y va vacío en cuentas personales.
            lblTenantId.Text = secreto ? "Id. organización:" : "Id. organización:";
            txtTenantId.Properties.NullValuePrompt =
                secreto ? "Tenant ID (GUID)" : "Opcional — vacío para cuentas personales";

            lblCuentaEnvio.Text = secreto ? "Buzón de envío:" : "Cuenta vinculada:";
            txtCuentaEnvio.Properties.ReadOnly = !secreto;   // se llena al vincular
            txtCuentaEnvio.Properties.NullValuePrompt =
                secreto ? "buzon@sudominio.com" : "se llena al vincular";

            grpGraph.Text = secreto
                ? "Microsoft 365 corporativo (Entra ID — sin contraseña de buzón)"
                : "Cuenta Microsoft vinculada (se firma UNA vez)";

            ActualizarEstadoVinculo();
        }

        /// <summary>
        /// The status text applies only to the linked-account mode. It turns red when no token is
        /// held and green, naming the account if one is known, when a token exists.
        /// </summary>
        private void ActualizarEstadoVinculo()
        {
            if (ProveedorSeleccionado != CorreoProveedor.GraphDelegado)
            {
                lblEstadoVinculo.Text = "";
                return;
            }
            if (string.IsNullOrWhiteSpace(_refreshToken))
            {
                lblEstadoVinculo.Text = "Sin vincular. Presione \"Vincular cuenta...\" y firme con la cuenta que enviará.";
                lblEstadoVinculo.Appearance.ForeColor = System.Drawing.Color.Firebrick;
            }
            else
            {
                string cuenta = txtCuentaEnvio.Text.Trim();
                lblEstadoVinculo.Text = string.IsNullOrWhiteSpace(cuenta)
                    ? "Cuenta vinculada."
                    : "Cuenta vinculada: " + cuenta;
                lblEstadoVinculo.Appearance.ForeColor = System.Drawing.Color.SeaGreen;
            }
            lblEstadoVinculo.Appearance.Options.UseForeColor = true;
        }

        // ---- guardar y probar --------------------------------------

        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        /// <summary>
        /// Shared by the Guardar button and by the parent through GuardarCambios. The snapshot is
        /// retaken only after a successful save, so a failed save leaves HayCambios true.
        /// </summary>
        private bool Guardar()
        {
            if (!ValidarCampos()) return false;
            try
            {
                CorreoService.Guardar(LeerConfigDePantalla());
                lblMensaje.Text = "Configuración de correo guardada correctamente.";
                lblMensaje.Appearance.ForeColor = System.Drawing.Color.Green;
                TomarHuella();
                XtraMessageBox.Show("Configuración de correo guardada correctamente.",
                    "Guardado", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                lblMensaje.Text = "Error al guardar";
                lblMensaje.Appearance.ForeColor = System.Drawing.Color.Red;
                XtraMessageBox.Show("Error al guardar: " + ex.Message,
                    "Error", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Every text field is trimmed except the password and the client secret, which are passed
        /// exactly as typed. Fields of the providers that are not selected are also carried into
        /// the configuration.
        /// </summary>
        private CorreoConfig LeerConfigDePantalla()
        {
            return new CorreoConfig
            {
                Proveedor       = ProveedorSeleccionado,
                Smtp            = txtSmtp.Text.Trim(),
                Puerto          = PuertoCapturado(),
                Usuario         = txtUsuario.Text.Trim(),
                Password        = txtPassword.Text,
                Ssl             = chkSsl.Checked,
                NombreRemitente = txtNombreRemitente.Text.Trim(),
                TenantId        = txtTenantId.Text.Trim(),
                ClientId        = txtClientId.Text.Trim(),
                ClientSecret    = txtClientSecret.Text,
                RefreshToken    = _refreshToken,
                CuentaEnvio     = txtCuentaEnvio.Text.Trim(),
            };
        }

        /// <summary>
        /// Falls back to 587 whenever the value cannot be used. Null gives 587, 70000 is out of
        /// range and gives 587, a value that fails conversion throws and gives 587, and 25 stays
        /// 25.
        /// </summary>
        private int PuertoCapturado()
        {
            try
            {
                int v = Convert.ToInt32(txtPuerto.EditValue ?? 587);
                return v > 0 && v <= 65535 ? v : 587;
            }
            catch { return 587; }
        }

        /// <summary>
        /// Stops at the first missing field, so the user sees one message at a time. The linked
        /// mode requires only the client ID plus a token, so its tenant may stay empty.
        /// </summary>
        private bool ValidarCampos()
        {
            switch (ProveedorSeleccionado)
            {
                case CorreoProveedor.GraphAplicacion:
                    if (!Exigir(txtTenantId,     "Ingrese el Id. de organización (Tenant ID) de Entra ID.")) return false;
                    if (!Exigir(txtClientId,     "Ingrese el Id. de aplicación (Client ID).")) return false;
                    if (!Exigir(txtClientSecret, "Ingrese el secreto de cliente de la aplicación.")) return false;
                    if (!Exigir(txtCuentaEnvio,  "Ingrese el buzón desde el que se enviará el correo.")) return false;
                    return true;

                case CorreoProveedor.GraphDelegado:
                    if (!Exigir(txtClientId, "Ingrese el Id. de aplicación (Client ID).")) return false;
                    if (string.IsNullOrWhiteSpace(_refreshToken))
                    {
                        XtraMessageBox.Show(
                            "Falta vincular la cuenta. Presione \"Vincular cuenta...\" y firme con la cuenta de Microsoft que enviará los correos.",
                            "Validación", System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                        return false;
                    }
                    return true;

                default:
                    if (!Exigir(txtSmtp,     "Ingrese el servidor SMTP.")) return false;
                    if (!Exigir(txtUsuario,  "Ingrese el usuario o email de autenticación.")) return false;
                    if (!Exigir(txtPassword, "Ingrese la contraseña.")) return false;
                    return true;
            }
        }

        /// <summary>
        /// Reads EditValue, so null, empty or whitespace all fail. On failure it shows the message
        /// and moves focus to the field.
        /// </summary>
        private static bool Exigir(BaseEdit campo, string mensaje)
        {
            if (!string.IsNullOrWhiteSpace(campo.EditValue?.ToString())) return true;
            XtraMessageBox.Show(mensaje, "Validación",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            campo.Focus();
            return false;
        }

        // ---- vinculación de la cuenta Microsoft ---------------------

        private async void btnVincular_Click(object sender, EventArgs e)
        {
            // Needs only the client ID here; the tenant may be empty for personal accounts.
            if (!Exigir(txtClientId, "Ingrese primero el Id. de aplicación (Client ID)."))
                return;

            // Without a shared deployment key the user must confirm with Yes; any other answer
            // aborts before a code is requested.
            if (!IxriZo.Helpers.SecretProtector.HayLlaveDeDespliegue() &&
                XtraMessageBox.Show(
                    "Esta caja no tiene SECRETOS_KEY en conexion.ini.\n\n" +
                    "La vinculación se guardará cifrada con la llave de ESTA computadora, así que las demás cajas NO podrán enviar correo con esta cuenta.\n\n" +
                    "Lo correcto es poner el mismo SECRETOS_KEY en todas las cajas y vincular una sola vez.\n\n" +
                    "¿Continuar de todos modos?",
                    "Sin llave compartida",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
                return;

            // Cancels any earlier linking still waiting before starting a new one, so only one
            // wait is active.
            _ctsVinculacion?.Cancel();
            _ctsVinculacion = new CancellationTokenSource();
            var ct = _ctsVinculacion.Token;

            btnVincular.Enabled = false;
            btnVincular.Text    = "Vinculando...";
            memoLog.Text        = "Pidiendo código a Microsoft...\r\n";

            try
            {
                string tenant   = txtTenantId.Text.Trim();
                string cliente  = txtClientId.Text.Trim();

                var codigo = await GraphCorreoClient.IniciarVinculacionAsync(tenant, cliente, ct);

                // Falls back to a fixed device-login address when the response carries no
                // verification URL.
                string url = string.IsNullOrWhiteSpace(codigo.UrlVerificacion)
                    ? "https://microsoft.com/devicelogin"
                    : codigo.UrlVerificacion;
                memoLog.Text +=
                    $"\r\nCÓDIGO: {codigo.CodigoUsuario}\r\n\r\n" +
                    $"1. Abra {url} (en esta PC o en su celular)\r\n" +
                    $"2. Teclee el código de arriba\r\n" +
                    $"3. Firme con la cuenta que va a ENVIAR los correos\r\n\r\n" +
                    "El código se copió al portapapeles. Esperando aprobación...\r\n";

                // Clipboard and browser failures are only logged, because the code and URL are
                // already written in the log box.
                try { System.Windows.Forms.Clipboard.SetText(codigo.CodigoUsuario); }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ConfigCorreo] portapapeles: " + ex.Message); }

                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName        = url,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ConfigCorreo] navegador: " + ex.Message); }

                // Progress reports from the wait are discarded; the log only changes after
                // approval, cancellation or an error.
                var progreso = new System.Progress<string>(_ => { });
                var token = await GraphCorreoClient.EsperarVinculacionAsync(
                    tenant, cliente, codigo, progreso, ct);

                // The account name is filled in before the token check, so the field may show the
                // account even when the missing-token error follows.
                string cuenta = await GraphCorreoClient.ObtenerCuentaVinculadaAsync(token.AccessToken, ct);
                _refreshToken = token.RefreshToken ?? "";
                if (!string.IsNullOrWhiteSpace(cuenta))
                    txtCuentaEnvio.Text = cuenta;

                if (string.IsNullOrWhiteSpace(_refreshToken))
                    throw new InvalidOperationException(
                        "Microsoft no devolvió un token de renovación. " +
                        "Revise que el registro de la aplicación incluya el permiso delegado offline_access.");

                // Se guarda de inmediato para no perder la firma si aún
                // queda pendiente guardar la pantalla.
                CorreoService.GuardarVinculacion(_refreshToken, txtCuentaEnvio.Text.Trim());
                // The token is stored at once, separately from the full save, so the approval is
                // kept even if the screen is never saved.
                memoLog.Text += "\r\nOK Cuenta vinculada: " + txtCuentaEnvio.Text.Trim() + "\r\n";

                lblMensaje.Text = "Cuenta vinculada correctamente.";
                lblMensaje.Appearance.ForeColor = System.Drawing.Color.Green;
            }
            catch (OperationCanceledException)
            {
                memoLog.Text += "\r\nVinculación cancelada.\r\n";
            }
            catch (Exception ex)
            {
                memoLog.Text += "\r\nError: " + ex.Message + "\r\n";
                lblMensaje.Text = "No se pudo vincular la cuenta";
                lblMensaje.Appearance.ForeColor = System.Drawing.Color.Red;
                XtraMessageBox.Show(ex.Message, "Vinculación",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after success, cancellation and error alike, so the button always comes
                // back and the status label reflects the token now held.
                btnVincular.Enabled = true;
                btnVincular.Text    = "Vincular cuenta...";
                ActualizarEstadoVinculo();
            }
        }

        /// <summary>
        /// Shows setup instructions chosen by the provider currently selected in the combo.
        /// </summary>
        private void btnAyudaGraph_Click(object sender, EventArgs e)
        {
            string texto;
            switch (ProveedorSeleccionado)
            {
                case CorreoProveedor.GraphAplicacion:
                    texto =
@"MICROSOFT 365 CORPORATIVO (Entra ID)
El correo sale por HTTPS 443 y sin contraseña de buzón.

En portal.azure.com → Entra ID → Registros de aplicaciones:
1. Nueva aplicación. Copie el Id. de aplicación y el Id. de directorio.
2. Certificados y secretos → nuevo secreto de cliente. Copie el VALOR
   (no el Id.); no se vuelve a mostrar. Anote la fecha en que vence.
3. Permisos de API → Microsoft Graph → permisos de APLICACIÓN → Mail.Send,
   y después ""Conceder consentimiento del administrador"".
4. El buzón de envío debe tener licencia de Exchange Online.

IMPORTANTE — sin el paso 5 la aplicación puede enviar como CUALQUIER
buzón de la empresa. Limítela con una directiva de acceso:
5. En Exchange Online PowerShell:
   New-ApplicationAccessPolicy -AppId <Id. aplicación> `
     -PolicyScopeGroupId <grupo con el buzón> -AccessRight RestrictAccess

Límites de Exchange Online: ~30 mensajes por minuto y 10,000
destinatarios por día, por buzón.";
                    break;

                case CorreoProveedor.GraphDelegado:
                    texto =
@"CUENTA MICROSOFT VINCULADA
Para una cuenta genérica de tienda (EnviosTienda1@hotmail.com) este es el
ÚNICO camino: Microsoft quitó las app passwords de las cuentas personales y
las cuentas nuevas traen SMTP AUTH apagado, así que no se puede enviar con
contraseña aunque sea la correcta.

En portal.azure.com → Entra ID → Registros de aplicaciones:
1. Nueva aplicación. En ""Tipos de cuenta admitidos"" elija
   ""Cualquier directorio organizativo Y cuentas personales de Microsoft"".
   Sin esa opción, una cuenta hotmail no puede firmarse.
2. Autenticación → active ""Permitir flujos de cliente público"".
   Sin eso no funciona la vinculación por código.
3. Permisos de API → Microsoft Graph → permisos DELEGADOS →
   Mail.Send, User.Read y offline_access.
4. Copie el Id. de aplicación aquí. Deje el Id. de organización VACÍO si
   la cuenta es personal.
5. Presione ""Vincular cuenta..."" y firme UNA vez.

La vinculación se guarda cifrada en la base y la reusan todas las cajas,
siempre que compartan el mismo SECRETOS_KEY en conexion.ini.";
                    break;

                default:
                    texto =
@"SERVIDOR SMTP
Usuario y contraseña tradicionales.

Gmail: smtp.gmail.com, puerto 587, SSL. La contraseña debe ser una
""contraseña de aplicación"", no la de la cuenta.

Microsoft 365: smtp.office365.com, puerto 587, SSL. Además el tenant
necesita SMTP AUTH habilitado a nivel organización y en el buzón, y que
el buzón no tenga MFA de por medio.

ATENCIÓN A LA FECHA: Microsoft apaga la autenticación básica de SMTP AUTH
por omisión a fin de diciembre de 2026, y no viene disponible en los
tenants nuevos. Si el correo es de Microsoft, conviene pasarse a uno de
los modos de Graph antes de esa fecha.

Cuentas personales (hotmail.com / outlook.com): ya NO funcionan por aquí.
Use ""Cuenta Microsoft vinculada"".";
                    break;
            }

            XtraMessageBox.Show(texto, "Qué se necesita",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }

        /// <summary>
        /// Sends with the configuration built from the screen, not the saved one, so settings can
        /// be tried before they are saved. The recipient must be non-blank and contain an '@'.
        /// </summary>
        private async void btnProbarCorreo_Click(object sender, EventArgs e)
        {
            string destinatario = txtDestinatario.Text.Trim();
            if (string.IsNullOrWhiteSpace(destinatario) || !destinatario.Contains('@'))
            {
                XtraMessageBox.Show("Ingrese un email destinatario válido.",
                    "Validación", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                txtDestinatario.Focus();
                return;
            }

            if (!ValidarCampos()) return;

            btnProbarCorreo.Enabled = false;
            var cfg = LeerConfigDePantalla();

            // The log shows the sending account for both Graph modes and host, port and SSL for
            // SMTP.
            memoLog.Text = ModoTexto(cfg.Proveedor) + "\r\n";
            memoLog.Text += cfg.Proveedor != CorreoProveedor.SmtpBasico
                ? $"Cuenta de envío: {cfg.CuentaOrigen}\r\n"
                : $"Servidor: {cfg.Smtp}:{cfg.Puerto} (SSL: {(cfg.Ssl ? "sí" : "no")})\r\n";
            memoLog.Text += $"Destinatario: {destinatario}\r\nEnviando...\r\n";

            string cuerpo =
                "<h2>Prueba de Correo - Zenlabex.mx</h2>" +
                "<p>Este es un correo de prueba enviado desde el sistema IxriZo de Zenlabex.mx.</p>" +
                $"<p><b>Fecha:</b> {HorarioSistema.Ahora():dd/MM/yyyy HH:mm:ss}</p>" +
                "<p><b>Modo de envío:</b> " + ModoTexto(cfg.Proveedor) + "</p>" +
                "<hr/><p style='color:gray;font-size:11px;'>Si recibió este correo, la configuración es correcta.</p>";

            try
            {
                await CorreoService.EnviarConAsync(cfg, destinatario, "Zenlabex.mx - Correo de Prueba", cuerpo);

                memoLog.Text += "OK Correo enviado exitosamente.\r\n";
                lblMensaje.Text = "Correo de prueba enviado.";
                lblMensaje.Appearance.ForeColor = System.Drawing.Color.Green;
                // Success and failure are both recorded in the history with document id 0 and
                // folio PRUEBA; the finally block then reloads the grid so the new row appears.
                CorreoService.RegistrarEnvio("Prueba", 0, "PRUEBA",
                    destinatario, "Zenlabex.mx - Correo de Prueba", true, null);
            }
            catch (Exception ex)
            {
                memoLog.Text += "Error: " + ex.Message + "\r\n";
                // The inner exception message is added because send errors often carry their real
                // cause one level down.
                if (ex.InnerException != null)
                    memoLog.Text += "  Detalle: " + ex.InnerException.Message + "\r\n";
                lblMensaje.Text = "Error en envío de prueba";
                lblMensaje.Appearance.ForeColor = System.Drawing.Color.Red;
                CorreoService.RegistrarEnvio("Prueba", 0, "PRUEBA",
                    destinatario, "Zenlabex.mx - Correo de Prueba", false, ex.Message);
            }
            finally
            {
                CargarHistorial();
                btnProbarCorreo.Enabled = true;
            }
        }

        /// <summary>
        /// Short mode names for the log and the test body, one per provider, with SMTP as the
        /// fallback.
        /// </summary>
        private static string ModoTexto(CorreoProveedor p) => p switch
        {
            CorreoProveedor.GraphAplicacion         => "Microsoft 365 corporativo (Entra ID)",
            CorreoProveedor.GraphDelegado => "Cuenta Microsoft vinculada",
            _                             => "Servidor SMTP"
        };

        /// <summary>
        /// Shows the 50 newest rows, newest first. PopulateColumns rebuilds the columns from the
        /// table before captions and widths are set. Any error is only logged and the grid keeps
        /// whatever it showed before.
        /// </summary>
        private void CargarHistorial()
        {
            try
            {
                using (var conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("CargarHistorial"))
                using (var cmd = new SqlCommand(
                    "SELECT TOP 50 TipoDocumento, FolioDocumento, Destinatario, Asunto, " +
                    "  Exitoso, Error, FechaEnvio FROM CorreoEnviado ORDER BY FechaEnvio DESC", conn))
                {
                    var dt = new DataTable();
                    new SqlDataAdapter(cmd).Fill(dt);
                    gridControlHistorial.DataSource = dt;
                    gridViewHistorial.PopulateColumns();

                    ConfigurarColumna("TipoDocumento", "Tipo", 80);
                    ConfigurarColumna("FolioDocumento", "Folio", 80);
                    ConfigurarColumna("Destinatario", "Destinatario", 180);
                    ConfigurarColumna("Asunto", "Asunto", 180);
                    ConfigurarColumna("Exitoso", "OK", 40);
                    ConfigurarColumna("Error", "Error", 150);
                    ConfigurarColumna("FechaEnvio", "Fecha Envío", 130, "dd/MM/yyyy HH:mm");

                    // Paints a row red only when Exitoso holds false; a null Exitoso keeps the
                    // default colour.
                    gridViewHistorial.RowStyle += (s, ev) =>
                    {
                        var row = gridViewHistorial.GetDataRow(ev.RowHandle);
                        if (row != null && row["Exitoso"] != DBNull.Value && !Convert.ToBoolean(row["Exitoso"]))
                        {
                            ev.Appearance.ForeColor = System.Drawing.Color.Red;
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ConfigCorreoFrm.CargarHistorial] " + ex.Message);
            }
        }

        /// <summary>
        /// A field missing from the result is skipped silently. Any non-empty format is applied as
        /// a date-time format.
        /// </summary>
        private void ConfigurarColumna(string fieldName, string caption, int width, string format = "")
        {
            var col = gridViewHistorial.Columns[fieldName];
            if (col == null) return;
            col.Caption = caption;
            col.Width   = width;
            if (!string.IsNullOrEmpty(format))
            {
                col.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.DateTime;
                col.DisplayFormat.FormatString = format;
            }
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            // Cancelling first ends a pending linking wait instead of leaving it running after the
            // form closes.
            _ctsVinculacion?.Cancel();
            Close();
        }

        // ================================================================
        // Métodos estáticos de soporte para otros módulos
        // ================================================================

        /// <summary>
        /// Separa un campo de destinatarios en varias direcciones.
        /// </summary>
        public static List<string> SepararDestinatarios(string campo)
        {
            return CorreoDestinatarios.Separar(campo);
        }

        /// <summary>
        /// Adds each address that CorreoDestinatarios.Separar yields to the To list; an address
        /// MailMessage rejects throws out of this method.
        /// </summary>
        public static void AgregarDestinatarios(MailMessage mail, string campo)
        {
            foreach (string d in CorreoDestinatarios.Separar(campo))
                mail.To.Add(d);
        }

        /// <summary>Envía un correo usando la configuración de BD (envío silencioso).</summary>
        public static async Task<bool> EnviarCorreoAsync(string destinatario, string asunto, string cuerpoHtml,
            string tipoDocumento, int idDocumento, string folio, string rutaAdjunto = null, string rutaAdjunto2 = null)
        {
            // Attachments whose path is blank or does not exist are skipped instead of failing the
            // send.
            List<AdjuntoCorreo> adjuntos = new List<AdjuntoCorreo>();
            if (!string.IsNullOrWhiteSpace(rutaAdjunto) && File.Exists(rutaAdjunto))
            {
                adjuntos.Add(AdjuntoCorreo.DeArchivo(rutaAdjunto));
            }

            // A second path equal to the first, ignoring case, is attached only once. For example,
            // C:\a.pdf and c:\A.PDF produce a single attachment.
            if (!string.IsNullOrWhiteSpace(rutaAdjunto2) && File.Exists(rutaAdjunto2) &&
                !string.Equals(rutaAdjunto2, rutaAdjunto, StringComparison.OrdinalIgnoreCase))
            {
                adjuntos.Add(AdjuntoCorreo.DeArchivo(rutaAdjunto2));
            }

            return await CorreoService.EnviarAsync(destinatario, asunto, cuerpoHtml, tipoDocumento, idDocumento, folio, adjuntos);
        }

        /// <summary>
        /// Deja un .eml con los adjuntos y lo abre con el programa de correo
        /// predeterminado; el destinatario ya va puesto.
        /// </summary>
        public static bool AbrirClienteCorreoPredeterminado(string destinatario, string asunto,
            string cuerpoHtml, string rutaAdjunto = null, string rutaAdjunto2 = null)
        {
            // Any failure, whether writing the draft or starting the program, returns false. The
            // draft file stays in the temp folder either way.
            try
            {
                string eml = CrearBorradorEml(destinatario, asunto, cuerpoHtml, rutaAdjunto, rutaAdjunto2);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = eml,
                    UseShellExecute = true
                });
                return true;
            }
            catch { return false; }
        }

        private static string CrearBorradorEml(string destinatario, string asunto, string cuerpoHtml,
            string rutaAdjunto, string rutaAdjunto2)
        {
            // A random GUID makes the boundary unique for each draft, so it cannot accidentally
            // match text in the body or in the base64 lines.
            string boundary = "----=_IxriZo_" + Guid.NewGuid().ToString("N");

            var sb = new System.Text.StringBuilder();
            // Recipients are split and rejoined with commas, so separators accepted by Separar
            // become a standard address list.
            string to = string.Join(", ", CorreoDestinatarios.Separar(destinatario));
            sb.AppendLine($"To: {to}");
            sb.AppendLine($"Subject: {asunto}");
            sb.AppendLine("MIME-Version: 1.0");
            sb.AppendLine($"Content-Type: multipart/mixed; boundary=\"{boundary}\"");
            sb.AppendLine();
            sb.AppendLine($"--{boundary}");
            sb.AppendLine("Content-Type: text/html; charset=\"utf-8\"");
            sb.AppendLine("Content-Transfer-Encoding: 8bit");
            sb.AppendLine();
            sb.AppendLine(cuerpoHtml ?? string.Empty);
            sb.AppendLine();

            // Si el segundo adjunto es el mismo archivo que el primero, no se repite.
            AdjuntarArchivoEml(sb, boundary, rutaAdjunto);
            AdjuntarArchivoEml(sb, boundary, rutaAdjunto2, compararContra: rutaAdjunto);

            sb.AppendLine($"--{boundary}--");

            // Timestamp plus GUID keeps two drafts created in the same second from overwriting
            // each other.
            string path = Path.Combine(Path.GetTempPath(),
                $"IxriZo_Correo_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.eml");
            File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
            return path;
        }

        private static void AdjuntarArchivoEml(System.Text.StringBuilder sb, string boundary,
            string rutaArchivo, string compararContra = null)
        {
            // Missing or blank paths are skipped silently, and so is a path equal, ignoring case,
            // to compararContra.
            if (string.IsNullOrWhiteSpace(rutaArchivo) || !File.Exists(rutaArchivo)) return;
            if (!string.IsNullOrWhiteSpace(compararContra) &&
                string.Equals(rutaArchivo, compararContra, StringComparison.OrdinalIgnoreCase)) return;

            string nombre = Path.GetFileName(rutaArchivo);
            string mime   = GraphSendMail.MimePorNombre(nombre);
            // The whole file is read into memory and encoded in one go.
            string base64 = Convert.ToBase64String(File.ReadAllBytes(rutaArchivo));

            sb.AppendLine($"--{boundary}");
            sb.AppendLine($"Content-Type: {mime}; name=\"{nombre}\"");
            sb.AppendLine("Content-Transfer-Encoding: base64");
            sb.AppendLine($"Content-Disposition: attachment; filename=\"{nombre}\"");
            sb.AppendLine();
            // Se parte a 76 columnas porque así lo exige el formato .eml.
            for (int i = 0; i < base64.Length; i += 76)
            {
                // Math.Min handles the last short line; for example, 200 base64 characters give
                // lines of 76, 76 and 48.
                sb.AppendLine(base64.Substring(i, Math.Min(76, base64.Length - i)));
            }
            sb.AppendLine();
        }
    }

}
