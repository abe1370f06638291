/*
 * Sends one customer's account statement by email from a small dialog. On Load the service builds
 * the statement once just to prefill the recipient and the window title. Enviar checks the fields
 * and the mail configuration, builds the statement again, replaces its Email with whatever was
 * typed, and hands it to the service to send. Every outcome is reported in the status label, and
 * the Enviar button is turned off while a send is in progress.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Cobranza
{
    public sealed class FrmEnviarEstadoCuenta : XtraForm
    {
        private readonly int _idCliente;
        private readonly CobranzaService _svc;

        public FrmEnviarEstadoCuenta(int idCliente, CobranzaService svc)
        {
            InitializeComponent();
            _idCliente = idCliente;
            _svc = svc;

            _txtAsunto.Text = $"Estado de Cuenta al {HorarioSistema.Ahora().Date:dd/MM/yyyy}";

            // EnviarAsync catches its own exceptions, so none escapes this async event handler.
            _btnEnviar.Click += async (_, _) => await EnviarAsync();
            _btnCerrar.Click += (_, _) => Close();

            // The form appears before this finishes, so Para fills in a moment after it opens.
            Load += async (_, _) => await CargarEmailClienteAsync();
        }

        private async Task CargarEmailClienteAsync()
        {
            try
            {
                var ec = await _svc.GenerarEstadoCuentaAsync(_idCliente);
                if (ec != null)
                {
                    // A customer with no stored email leaves Para empty for the user to type.
                    _txtPara.Text = ec.Email ?? "";
                    Text = "Enviar Estado de Cuenta — " + ec.NombreCliente;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the form stays usable with whatever Para holds.
                AppLogger.Debug("[FrmEnviarEstadoCuenta] " + ex.Message);
            }
        }

        private async Task EnviarAsync()
        {
            // Trimming makes whitespace-only input count as empty; the address format is not
            // checked here.
            string emailPara = _txtPara.Text.Trim();
            string asunto    = _txtAsunto.Text.Trim();
            string cuerpo    = _memCuerpo.Text.Trim();

            if (string.IsNullOrEmpty(emailPara))
            {
                _lblStatus.ForeColor = System.Drawing.Color.DarkRed;
                _lblStatus.Text      = "Ingrese la dirección de correo del destinatario.";
                return;
            }
            if (string.IsNullOrEmpty(asunto))
            {
                _lblStatus.ForeColor = System.Drawing.Color.DarkRed;
                _lblStatus.Text      = "Ingrese el asunto del correo.";
                return;
            }

            // Disabled so a second click can't start another send while awaiting; every failure
            // path below turns it back on.
            _btnEnviar.Enabled = false;
            _lblStatus.ForeColor = System.Drawing.Color.DarkBlue;
            _lblStatus.Text      = "Enviando correo...";

            try
            {
                // Checked before building the statement, so a bad configuration costs no query;
                // its message is shown as is.
                if (!CorreoService.HayConfiguracionValida(out string configError))
                {
                    _lblStatus.ForeColor = System.Drawing.Color.DarkRed;
                    _lblStatus.Text      = configError;
                    _btnEnviar.Enabled   = true;
                    return;
                }

                var config = _svc.ObtenerConfigCorreo();
                // Construir EC con el email destino sobreescrito
                var ec = await _svc.GenerarEstadoCuentaAsync(_idCliente);
                if (ec == null)
                {
                    _lblStatus.ForeColor = System.Drawing.Color.DarkRed;
                    _lblStatus.Text      = "No se pudo obtener el estado de cuenta del cliente.";
                    _btnEnviar.Enabled   = true;
                    return;
                }
                // The typed address wins over the stored one, so editing Para redirects the send.
                ec.Email = emailPara;

                var resultado = await _svc.EnviarEstadoCuentaAsync(ec, config, asunto, cuerpo);
                if (resultado.Enviado)
                {
                    _lblStatus.ForeColor = System.Drawing.Color.DarkGreen;
                    _lblStatus.Text      = "Correo enviado correctamente a " + resultado.Email + ".";
                    // Stays disabled after success so the same statement isn't sent twice from
                    // this form; Cerrar still works.
                    _btnEnviar.Enabled   = false;
                }
                else
                {
                    _lblStatus.ForeColor = System.Drawing.Color.DarkRed;
                    _lblStatus.Text      = "Error al enviar: " + resultado.Error;
                    _btnEnviar.Enabled   = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the configuration, statement or send calls ends here and lets
                // the user retry.
                _lblStatus.ForeColor = System.Drawing.Color.DarkRed;
                _lblStatus.Text      = "Error: " + ex.Message;
                _btnEnviar.Enabled   = true;
            }
        }

        private System.ComponentModel.IContainer? components = null;
        private TextEdit _txtPara = null!, _txtAsunto = null!;
        private MemoEdit _memCuerpo = null!;
        private SimpleButton _btnEnviar = null!, _btnCerrar = null!;
        private LabelControl _lblStatus = null!;
        private System.Windows.Forms.TableLayoutPanel tbl = null!;
        private LabelControl labelControl1 = null!;
        private LabelControl labelControl2 = null!;
        private LabelControl labelControl3 = null!;
        private System.Windows.Forms.Panel pnlBotones = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Two columns, a fixed 70 px label column and an editor column taking the rest. Para and
        /// Asunto get fixed 30 px rows, Cuerpo takes the leftover height, then come a 24 px status
        /// row and a 40 px button row.
        /// </summary>
        private void InitializeComponent()
        {
            _txtPara     = new TextEdit();
            _txtAsunto   = new TextEdit();
            _memCuerpo   = new MemoEdit();
            _btnEnviar   = new SimpleButton();
            _btnCerrar   = new SimpleButton();
            _lblStatus   = new LabelControl();
            Text         = "Enviar Estado de Cuenta";
            Size         = new System.Drawing.Size(540, 480);
            MinimumSize  = new System.Drawing.Size(440, 400);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox  = false;

            tbl = new TableLayoutPanel();
            tbl.Dock = DockStyle.Fill;
            tbl.RowCount    = 6;
            tbl.ColumnCount = 2;
            tbl.Padding     = new Padding(12);
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70f));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));

            labelControl1 = new LabelControl();
            labelControl1.Text = "Para:";
            labelControl1.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            labelControl1.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            tbl.Controls.Add(labelControl1, 0, 0);

            _txtPara.Dock = DockStyle.Fill;
            tbl.Controls.Add(_txtPara, 1, 0);

            labelControl2 = new LabelControl();
            labelControl2.Text = "Asunto:";
            labelControl2.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            labelControl2.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            tbl.Controls.Add(labelControl2, 0, 1);

            _txtAsunto.Dock = DockStyle.Fill;
            tbl.Controls.Add(_txtAsunto, 1, 1);

            labelControl3 = new LabelControl();
            labelControl3.Text = "Cuerpo:";
            labelControl3.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            labelControl3.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            tbl.Controls.Add(labelControl3, 0, 2);

            _memCuerpo.Dock = DockStyle.Fill;
            _memCuerpo.Text = "Estimado cliente,\r\n\r\nAdjuntamos su estado de cuenta al corte indicado en el asunto.\r\n\r\nPor favor, no dude en contactarnos si tiene alguna duda o aclaración.\r\n\r\nAtentamente,\r\nDepartamento de Crédito y Cobranza";
            tbl.Controls.Add(_memCuerpo, 1, 2);

            _lblStatus.Text      = "";
            _lblStatus.ForeColor = System.Drawing.Color.DarkRed;
            _lblStatus.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            tbl.SetColumnSpan(_lblStatus, 2);
            tbl.Controls.Add(_lblStatus, 0, 3);

            pnlBotones = new Panel();
            pnlBotones.Dock = DockStyle.Fill;
            _btnEnviar.Text     = "Enviar";
            _btnEnviar.Location = new System.Drawing.Point(0, 6);
            _btnEnviar.Width    = 100;
            _btnCerrar.Text     = "Cerrar";
            _btnCerrar.Location = new System.Drawing.Point(110, 6);
            _btnCerrar.Width    = 80;
            pnlBotones.Controls.AddRange(new Control[] { _btnEnviar, _btnCerrar });
            tbl.SetColumnSpan(pnlBotones, 2);
            tbl.Controls.Add(pnlBotones, 0, 4);

            Controls.Add(tbl);
        }
    }
}
