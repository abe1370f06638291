/*
 * A dialog that asks for an activation key, reformats the key as it is typed, and then sends it to
 * an ILicenciaService. The key goes along with the machine fingerprint, machine name, local IP and
 * app version, and the service call runs on a worker thread. On success the dialog keeps the
 * result and the formatted key, sets DialogResult to OK and closes. On a rejection or an exception
 * it shows a red message and enables the input again.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxriZo.Helpers;

namespace RenraVan.Licenciamiento
{
    public sealed class ActivacionClienteForm : System.Windows.Forms.Form
    {
        private readonly ILicenciaService _service;
        private readonly string _version;
        private readonly string _motivo;
        /// <summary>
        /// Reentrancy guard: writing txtClave.Text inside TextChanged fires TextChanged again, and
        /// without this flag the handler would call itself recursively.
        /// </summary>
        private bool _formateando;

        private System.ComponentModel.IContainer? components = null;

        private System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private System.Windows.Forms.Label lblTitulo;
        private System.Windows.Forms.Label lblMotivo;
        private System.Windows.Forms.Label lblInstr;
        private System.Windows.Forms.TextBox txtClave;
        private System.Windows.Forms.Label lblEquipo;
        private System.Windows.Forms.Label lblEstado;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private System.Windows.Forms.Button btnCancelar;
        private System.Windows.Forms.Button btnActivar;

        /// <summary>
        /// Stays null until the service returns; it is set for both success and server-reported
        /// failure, but not when the call throws.
        /// </summary>
        public ResultadoActivacion? Resultado { get; private set; }

        public string ClaveActivada { get; private set; } = string.Empty;

        public string Motivo => _motivo;

        public ActivacionClienteForm(ILicenciaService service, string version)
            : this(service, version, null)
        {
        }

        public ActivacionClienteForm(ILicenciaService service, string version, string? motivo)
        {
            // Must run before ConfigurarUi, which writes to controls created here.
            InitializeComponent();
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _version = version ?? string.Empty;
            // A null or whitespace-only reason becomes empty, and ConfigurarUi then hides
            // lblMotivo.
            _motivo = string.IsNullOrWhiteSpace(motivo) ? string.Empty : motivo.Trim();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            lblMotivo.Text = _motivo;
            lblMotivo.Visible = _motivo.Length > 0;
            // 25 caracteres mas 4 guiones entre grupos.
            txtClave.MaxLength = 29;
            lblEquipo.Text = "Equipo: " + Fingerprint.NombreEquipo();
        }

        private void TxtClave_TextChanged(object? sender, EventArgs e)
        {
            if (_formateando) return;
            _formateando = true;
            string formateada = LicenseKey.Formatear(txtClave.Text);
            txtClave.Text = formateada;
            // Puts the caret at the end so typing continues after the reformatted text.
            txtClave.SelectionStart = txtClave.Text.Length;
            _formateando = false;
        }

        private async void BtnActivar_Click(object? sender, EventArgs e)
        {
            // Ignores a second trigger, such as Enter through AcceptButton, while a request is
            // pending, because the button stays disabled during the call.
            if (!btnActivar.Enabled) return;

            if (!LicenseKey.FormatoValido(txtClave.Text))
            {
                MostrarEstado("La clave debe tener 25 caracteres (5 grupos de 5).", false);
                return;
            }

            // The text is read here, on the UI thread, so the worker lambda never touches the
            // TextBox.
            string clave = txtClave.Text;
            UseWaitCursor = true;
            btnActivar.Enabled = false;
            txtClave.Enabled = false;
            MostrarEstado("Validando la clave con el servidor de licencias…", true);

            try
            {
                // Task.Run keeps the blocking service call off the UI thread, and the Fingerprint
                // values are also computed on the worker.
                var resultado = await Task.Run(() => _service.ValidarYActivar(
                    clave, Fingerprint.Generar(), Fingerprint.NombreEquipo(), Fingerprint.IpLocal(), _version));
                // The form may have been closed during the await, so nothing more is done to its
                // controls.
                if (IsDisposed) return;

                Resultado = resultado;
                if (resultado.EsExito)
                {
                    ClaveActivada = LicenseKey.Formatear(clave);
                    DialogResult = DialogResult.OK;
                    // This return still runs the finally block, which re-enables the controls
                    // unless Close has disposed the form.
                    Close();
                    return;
                }

                MostrarEstado(resultado.Mensaje, false);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                AppLogger.Error("[ActivacionClienteForm] la activación lanzó", ex);
                MostrarEstado("No se pudo comunicar con el servidor de licencias. Revise la conexión a internet e intente de nuevo; si continúa, comuníquese a soporte.", false);
            }
            finally
            {
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnActivar.Enabled = true;
                    txtClave.Enabled = true;
                }
            }
        }

        private void MostrarEstado(string texto, bool ok)
        {
            // Passing true shows neutral progress text; passing false shows errors in Firebrick.
            lblEstado.ForeColor = ok ? SystemColors.ControlText : Color.Firebrick;
            lblEstado.Text = texto;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            this.lblTitulo = new System.Windows.Forms.Label();
            this.lblMotivo = new System.Windows.Forms.Label();
            this.lblInstr = new System.Windows.Forms.Label();
            this.txtClave = new System.Windows.Forms.TextBox();
            this.lblEquipo = new System.Windows.Forms.Label();
            this.lblEstado = new System.Windows.Forms.Label();
            this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancelar = new System.Windows.Forms.Button();
            this.btnActivar = new System.Windows.Forms.Button();
            this.tlpRaiz.SuspendLayout();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();

            // tlpRaiz
            this.tlpRaiz.AutoSize = true;
            this.tlpRaiz.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpRaiz.ColumnCount = 1;
            this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 400F));
            this.tlpRaiz.Controls.Add(this.lblTitulo, 0, 0);
            this.tlpRaiz.Controls.Add(this.lblMotivo, 0, 1);
            this.tlpRaiz.Controls.Add(this.lblInstr, 0, 2);
            this.tlpRaiz.Controls.Add(this.txtClave, 0, 3);
            this.tlpRaiz.Controls.Add(this.lblEquipo, 0, 4);
            this.tlpRaiz.Controls.Add(this.lblEstado, 0, 5);
            this.tlpRaiz.Controls.Add(this.flpBotones, 0, 6);
            // Sin acoplar: el formulario se ajusta al panel también en Mono, que con un panel acoplado lo encoge a 1 px de ancho.
            this.tlpRaiz.Dock = System.Windows.Forms.DockStyle.None;
            this.tlpRaiz.Name = "tlpRaiz";
            this.tlpRaiz.Padding = new System.Windows.Forms.Padding(18, 14, 18, 12);
            this.tlpRaiz.RowCount = 7;
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 68F));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpRaiz.TabIndex = 0;

            // lblTitulo
            this.lblTitulo.AutoSize = true;
            this.lblTitulo.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            this.lblTitulo.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.TabIndex = 0;
            this.lblTitulo.Text = "Active su IxriZo";

            // lblMotivo
            this.lblMotivo.AutoSize = true;
            this.lblMotivo.ForeColor = System.Drawing.Color.Firebrick;
            this.lblMotivo.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this.lblMotivo.MaximumSize = new System.Drawing.Size(400, 0);
            this.lblMotivo.Name = "lblMotivo";
            this.lblMotivo.TabIndex = 1;
            this.lblMotivo.Visible = false;

            // lblInstr
            this.lblInstr.AutoSize = true;
            this.lblInstr.Margin = new System.Windows.Forms.Padding(0, 0, 0, 6);
            this.lblInstr.Name = "lblInstr";
            this.lblInstr.TabIndex = 2;
            this.lblInstr.Text = "Ingrese la clave de activación de 25 caracteres:";

            // txtClave
            this.txtClave.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.txtClave.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.txtClave.Font = new System.Drawing.Font("Consolas", 14F);
            this.txtClave.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            this.txtClave.Name = "txtClave";
            this.txtClave.TabIndex = 3;
            this.txtClave.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtClave.TextChanged += new System.EventHandler(this.TxtClave_TextChanged);

            // lblEquipo
            this.lblEquipo.AutoSize = true;
            this.lblEquipo.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblEquipo.Margin = new System.Windows.Forms.Padding(0, 0, 0, 6);
            this.lblEquipo.Name = "lblEquipo";
            this.lblEquipo.TabIndex = 4;
            this.lblEquipo.Text = "Equipo:";

            // lblEstado
            this.lblEstado.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblEstado.ForeColor = System.Drawing.Color.Firebrick;
            this.lblEstado.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Size = new System.Drawing.Size(400, 60);
            this.lblEstado.TabIndex = 5;

            // flpBotones
            this.flpBotones.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.flpBotones.AutoSize = true;
            this.flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBotones.Controls.Add(this.btnCancelar);
            this.flpBotones.Controls.Add(this.btnActivar);
            this.flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpBotones.Margin = new System.Windows.Forms.Padding(0);
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.TabIndex = 6;

            // btnCancelar
            this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(90, 30);
            this.btnCancelar.TabIndex = 1;
            this.btnCancelar.Text = "Cancelar";

            // btnActivar
            this.btnActivar.Name = "btnActivar";
            this.btnActivar.Size = new System.Drawing.Size(90, 30);
            this.btnActivar.TabIndex = 0;
            this.btnActivar.Text = "Activar";
            this.btnActivar.Click += new System.EventHandler(this.BtnActivar_Click);

            // ActivacionClienteForm
            this.AcceptButton = this.btnActivar;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new System.Drawing.Size(436, 230);
            this.Controls.Add(this.tlpRaiz);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ActivacionClienteForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Activación de IxriZo";
            this.flpBotones.ResumeLayout(false);
            this.tlpRaiz.ResumeLayout(false);
            this.tlpRaiz.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
