/*
 * Shows a modal dialog that makes one user, given by id, set a new password before going on. The
 * constructor builds the controls, then hooks Load and Shown. Load decides whether touch mode and
 * digits-only passwords apply. Typing, or the on-screen keyboards, fill the two fields, and
 * Guardar checks them and saves through AuthService. The dialog closes with OK only after a
 * successful save; Cancel, through CancelButton, closes it with Cancel, and every other failure
 * stays open with a message in lblError.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Security
{
    /// <summary>
    /// Diálogo modal que obliga al usuario a cambiar su contraseña antes de continuar.
    /// Devuelve DialogResult.OK una vez actualizada.
    /// </summary>
    public sealed class FrmCambioPasswordForzado : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// The parameterless constructor passes 0, so the check in Load leaves digits-only mode off
        /// for that case.
        /// </summary>
        private readonly int _idUsuario;
        private readonly string _usuario;
        /// <summary>
        /// Both flags stay false until Load runs, so Teclado uses the alphanumeric keyboard if it
        /// is called earlier.
        /// </summary>
        private bool _touch;
        private bool _numerica;

        private System.ComponentModel.IContainer? components;
        private TableLayoutPanel tlpCuerpo = null!;
        private DevExpress.XtraEditors.LabelControl lblInfo = null!;
        private DevExpress.XtraEditors.LabelControl lblNueva = null!;
        private DevExpress.XtraEditors.TextEdit txtNueva = null!;
        private DevExpress.XtraEditors.SimpleButton btnTecladoNueva = null!;
        private DevExpress.XtraEditors.LabelControl lblConfirma = null!;
        private DevExpress.XtraEditors.TextEdit txtConfirma = null!;
        private DevExpress.XtraEditors.SimpleButton btnTecladoConfirma = null!;
        private DevExpress.XtraEditors.LabelControl lblError = null!;
        private FlowLayoutPanel pnlBotones = null!;
        private DevExpress.XtraEditors.SimpleButton btnCancelar = null!;
        private DevExpress.XtraEditors.SimpleButton btnGuardar = null!;

        /// <summary>Ctor de diseñador.</summary>
        public FrmCambioPasswordForzado() : this(0, "") { }

        /// <param name="idUsuario">Usuario que debe cambiar su contraseña.</param>
        /// <param name="usuario">Login de ese usuario (para mostrarlo en el mensaje).</param>
        public FrmCambioPasswordForzado(int idUsuario, string usuario)
        {
            _idUsuario = idUsuario;
            // A null login becomes empty, so the info message shows '' rather than failing.
            _usuario = usuario ?? "";
            // Must run before ConfigurarUi, which writes to the labels created here.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            lblInfo.Text = $"El usuario '{_usuario}' debe cambiar su contraseña antes de continuar.";
            lblError.Text = "";
            // The flags are computed on Load, not in the constructor, so ModoTouch and the
            // numeric-password setting are read when the dialog opens.
            Load += FrmCambioPasswordForzado_Load;
            Shown += (_, _) => txtNueva.Focus();
        }

        private void FrmCambioPasswordForzado_Load(object? sender, EventArgs e)
        {
            _touch = ModoTouch.Activo;
            // Clave numérica de mesero: en esa caja solo aceptamos dígitos.
            _numerica = IxriZo.Restaurante.ClaveNumericaConfig.Encendida
                        && _idUsuario > 0 && Restaurante.MeserosService.EsMesero(_idUsuario);
            // Adds to the text set in ConfigurarUi instead of replacing it.
            if (_numerica)
                lblInfo.Text += " En esta caja la clave del mesero es numérica: solo dígitos.";
            if (_touch) AplicarModoTouch();
        }

        /// <summary>Fuentes grandes, botones grandes y teclado en pantalla.</summary>
        private void AplicarModoTouch()
        {
            var fLbl = TemaTouch.Fuente(14);
            var fCampo = TemaTouch.Fuente(12, true);

            lblInfo.Appearance.Font = TemaTouch.Fuente(12);
            lblInfo.Appearance.Options.UseFont = true;
            lblNueva.Appearance.Font = fCampo;
            lblNueva.Appearance.Options.UseFont = true;
            lblConfirma.Appearance.Font = fCampo;
            lblConfirma.Appearance.Options.UseFont = true;
            lblError.Appearance.Font = TemaTouch.Fuente(11);
            lblError.Appearance.Options.UseFont = true;
            // lblError has AutoSizeMode None, so its height is raised by hand to fit the larger
            // font.
            lblError.Height = 28;

            foreach (var txt in new[] { txtNueva, txtConfirma })
            {
                txt.Properties.Appearance.Font = fLbl;
                txt.Properties.Appearance.Options.UseFont = true;
                txt.Height = 36;
            }
            foreach (var btn in new[] { btnTecladoNueva, btnTecladoConfirma })
            {
                btn.Visible = true;
                btn.Size = new Size(64, 40);
                TemaTouch.Estilo(btn, TemaTouch.Neutro, TemaTouch.Texto, 15, true);
            }
            // These handlers are attached only in touch mode, so tapping a field opens the
            // keyboard there and nowhere else.
            txtNueva.Click += (_, _) => Teclado(txtNueva, "Nueva contraseña");
            txtConfirma.Click += (_, _) => Teclado(txtConfirma, "Confirmar contraseña");

            btnGuardar.Size = new Size(170, 52);
            TemaTouch.Estilo(btnGuardar, TemaTouch.Exito, Color.White, 14, true);
            btnCancelar.Size = new Size(150, 52);
            TemaTouch.Estilo(btnCancelar, TemaTouch.Neutro, TemaTouch.Texto, 14, true);

            // Replaces the designer size of 470x250 to make room for the larger controls.
            ClientSize = new Size(560, 340);
        }

        private void BtnTecladoNueva_Click(object? sender, EventArgs e) => Teclado(txtNueva, "Nueva contraseña");
        private void BtnTecladoConfirma_Click(object? sender, EventArgs e) => Teclado(txtConfirma, "Confirmar contraseña");

        /// <summary>Abre el teclado (numérico o alfanumérico, según la caja) y, al aceptar, rellena el campo.</summary>
        private void Teclado(DevExpress.XtraEditors.TextEdit campo, string titulo)
        {
            string? clave;
            if (_numerica)
            {
                clave = FrmTecladoNumerico.PedirClave(this, titulo, 0);
            }
            else
            {
                using var dlg = new FrmTecladoAlfanumerico("", titulo, true);
                clave = dlg.ShowDialog(this) == DialogResult.OK ? dlg.Texto : null;
            }
            // Null means the keyboard was cancelled: the field keeps its text and the chain to
            // confirm or save stops.
            if (clave == null) return;
            campo.Text = clave;
            // Tras la nueva, pasar a confirmar; tras confirmar, intentar guardar.
            if (campo == txtNueva) { txtConfirma.Focus(); Teclado(txtConfirma, "Confirmar contraseña"); }
            else if (txtNueva.Text.Length > 0) Guardar();
        }

        /// <summary>
        /// Enter also reaches this method, because btnGuardar is the AcceptButton.
        /// </summary>
        private void BtnGuardar_Click(object? sender, EventArgs e) => Guardar();

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: complexity rule, then digits
        /// only, then match with the confirmation, then save.
        /// </summary>
        private void Guardar()
        {
            lblError.Text = "";
            var nueva = txtNueva.Text ?? "";
            var confirma = txtConfirma.Text ?? "";

            // Política de complejidad de contraseñas.
            var problema = Core.Security.ReglasUsuarios.ProblemaContrasena(nueva);
            if (problema != null) { lblError.Text = problema; return; }

            // char.IsDigit accepts any Unicode decimal digit, not only 0–9.
            if (_numerica && !nueva.All(char.IsDigit))
            {
                lblError.Text = "En esta caja la clave del mesero es numérica: solo dígitos.";
                return;
            }

            // Ordinal comparison, so "Abc" and "abc" count as different.
            if (!string.Equals(nueva, confirma, StringComparison.Ordinal))
            {
                lblError.Text = "Las contraseñas no coinciden.";
                // Selects the confirmation text so the user can retype it at once.
                txtConfirma.SelectAll();
                txtConfirma.Focus();
                return;
            }

            try
            {
                var auth = new AuthService();
                // A false result leaves the dialog open so the user can try again.
                if (!auth.CambiarPassword(_idUsuario, nueva))
                {
                    lblError.Text = "No se pudo actualizar la contraseña. Intente de nuevo.";
                    return;
                }
                // DialogResult is set before Close, so the caller sees OK.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The exception message is shown and logged, and the dialog stays open.
                lblError.Text = "Error al guardar: " + ex.Message;
                AppLogger.Error("[CambioPasswordForzado] Error al cambiar contraseña", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a 3-column table (label, field, keyboard button) with 5 rows: info, new
        /// password, confirmation, error, buttons. The keyboard buttons start hidden until touch
        /// mode shows them. ControlBox is false, so the window has no close box.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCuerpo = new TableLayoutPanel();
            lblInfo = new DevExpress.XtraEditors.LabelControl();
            lblNueva = new DevExpress.XtraEditors.LabelControl();
            txtNueva = new DevExpress.XtraEditors.TextEdit();
            btnTecladoNueva = new DevExpress.XtraEditors.SimpleButton();
            lblConfirma = new DevExpress.XtraEditors.LabelControl();
            txtConfirma = new DevExpress.XtraEditors.TextEdit();
            btnTecladoConfirma = new DevExpress.XtraEditors.SimpleButton();
            lblError = new DevExpress.XtraEditors.LabelControl();
            pnlBotones = new FlowLayoutPanel();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)txtNueva.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtConfirma.Properties).BeginInit();
            tlpCuerpo.SuspendLayout();
            pnlBotones.SuspendLayout();
            SuspendLayout();

            // tlpCuerpo
            tlpCuerpo.ColumnCount = 3;
            tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCuerpo.Controls.Add(lblInfo, 0, 0);
            tlpCuerpo.SetColumnSpan(lblInfo, 3);
            tlpCuerpo.Controls.Add(lblNueva, 0, 1);
            tlpCuerpo.Controls.Add(txtNueva, 1, 1);
            tlpCuerpo.Controls.Add(btnTecladoNueva, 2, 1);
            tlpCuerpo.Controls.Add(lblConfirma, 0, 2);
            tlpCuerpo.Controls.Add(txtConfirma, 1, 2);
            tlpCuerpo.Controls.Add(btnTecladoConfirma, 2, 2);
            tlpCuerpo.Controls.Add(lblError, 0, 3);
            tlpCuerpo.SetColumnSpan(lblError, 3);
            tlpCuerpo.Controls.Add(pnlBotones, 0, 4);
            tlpCuerpo.SetColumnSpan(pnlBotones, 3);
            tlpCuerpo.Dock = DockStyle.Fill;
            tlpCuerpo.Location = new Point(0, 0);
            tlpCuerpo.Name = "tlpCuerpo";
            tlpCuerpo.Padding = new Padding(14, 12, 14, 6);
            tlpCuerpo.RowCount = 5;
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpCuerpo.Size = new Size(470, 250);
            tlpCuerpo.TabIndex = 0;

            // lblInfo
            lblInfo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblInfo.Appearance.ForeColor = Color.FromArgb(50, 50, 100);
            lblInfo.Appearance.Options.UseForeColor = true;
            lblInfo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblInfo.Location = new Point(17, 15);
            lblInfo.Margin = new Padding(3, 3, 3, 10);
            lblInfo.Name = "lblInfo";
            lblInfo.Size = new Size(436, 32);
            lblInfo.Text = "El usuario debe cambiar su contraseña antes de continuar.";

            // lblNueva
            lblNueva.Anchor = AnchorStyles.Left;
            lblNueva.Location = new Point(17, 64);
            lblNueva.Margin = new Padding(3, 6, 8, 6);
            lblNueva.Name = "lblNueva";
            lblNueva.Text = "Nueva contraseña:";

            // txtNueva
            txtNueva.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtNueva.Location = new Point(150, 61);
            txtNueva.Name = "txtNueva";
            txtNueva.Properties.MaxLength = 100;
            txtNueva.Properties.PasswordChar = '●';
            txtNueva.Size = new Size(246, 22);
            txtNueva.TabIndex = 1;

            // btnTecladoNueva
            btnTecladoNueva.Location = new Point(402, 58);
            btnTecladoNueva.Name = "btnTecladoNueva";
            btnTecladoNueva.Size = new Size(48, 30);
            btnTecladoNueva.TabStop = false;
            btnTecladoNueva.Text = "⌨";
            btnTecladoNueva.Visible = false;
            btnTecladoNueva.Click += BtnTecladoNueva_Click;

            // lblConfirma
            lblConfirma.Anchor = AnchorStyles.Left;
            lblConfirma.Location = new Point(17, 98);
            lblConfirma.Margin = new Padding(3, 6, 8, 6);
            lblConfirma.Name = "lblConfirma";
            lblConfirma.Text = "Confirmar contraseña:";

            // txtConfirma
            txtConfirma.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtConfirma.Location = new Point(150, 95);
            txtConfirma.Name = "txtConfirma";
            txtConfirma.Properties.MaxLength = 100;
            txtConfirma.Properties.PasswordChar = '●';
            txtConfirma.Size = new Size(246, 22);
            txtConfirma.TabIndex = 2;

            // btnTecladoConfirma
            btnTecladoConfirma.Location = new Point(402, 92);
            btnTecladoConfirma.Name = "btnTecladoConfirma";
            btnTecladoConfirma.Size = new Size(48, 30);
            btnTecladoConfirma.TabStop = false;
            btnTecladoConfirma.Text = "⌨";
            btnTecladoConfirma.Visible = false;
            btnTecladoConfirma.Click += BtnTecladoConfirma_Click;

            // lblError
            lblError.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblError.Appearance.ForeColor = Color.Red;
            lblError.Appearance.Options.UseForeColor = true;
            lblError.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblError.Location = new Point(17, 132);
            lblError.Margin = new Padding(3, 6, 3, 6);
            lblError.Name = "lblError";
            lblError.Size = new Size(436, 20);
            lblError.Text = "Mensaje de error";

            // pnlBotones
            pnlBotones.Controls.Add(btnCancelar);
            pnlBotones.Controls.Add(btnGuardar);
            pnlBotones.Dock = DockStyle.Fill;
            pnlBotones.FlowDirection = FlowDirection.RightToLeft;
            pnlBotones.Location = new Point(14, 164);
            pnlBotones.Margin = new Padding(0, 6, 0, 0);
            pnlBotones.Name = "pnlBotones";
            pnlBotones.Size = new Size(442, 80);
            pnlBotones.TabIndex = 3;
            pnlBotones.WrapContents = false;

            // btnCancelar
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Location = new Point(342, 3);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(100, 32);
            btnCancelar.TabIndex = 5;
            btnCancelar.Text = "Cancelar";

            // btnGuardar
            btnGuardar.Location = new Point(236, 3);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(100, 32);
            btnGuardar.TabIndex = 4;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += BtnGuardar_Click;

            // FrmCambioPasswordForzado
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
            ClientSize = new Size(470, 250);
            ControlBox = false;
            Controls.Add(tlpCuerpo);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmCambioPasswordForzado";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Cambiar contraseña";
            ((System.ComponentModel.ISupportInitialize)txtNueva.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtConfirma.Properties).EndInit();
            tlpCuerpo.ResumeLayout(false);
            tlpCuerpo.PerformLayout();
            pnlBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
