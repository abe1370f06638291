/*
 * Shows a topmost, fixed dialog that keeps the POS locked until the session owner re-enters their
 * password, or else ends the application. Pressing Continuar or Enter runs Intentar, which rejects
 * an empty entry, checks BloqueoIntentosLogin's lockout for the stored user, then verifies through
 * AuthService.Login and requires the returned user id to match Program.UsuarioActual. Success
 * clears the failure count and closes with DialogResult.OK. A wrong password records a failure and
 * shows the attempts left. Cerrar sesión stops the inactivity monitor and then exits the
 * application.
 */
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;
using DevExpress.Utils;
using DevExpress.XtraEditors;

namespace IxriZo.Security;

/// <summary>
/// Pantalla de sesión bloqueada por inactividad y re-autenticación.
///
/// El bloqueo obliga a volver a capturar la contraseña del usuario que tiene la sesión abierta antes de
/// seguir usando el POS.
///
/// Decisiones de diseño:
///  - Se desbloquea tras verificar la contraseña (el mismo <see cref="AuthService.Login"/> con
///    <c>actualizarUltimoAcceso:false</c>, para que no cuente como "último acceso" el desbloqueo).
///  - Tiene lockout propio (<see cref="BloqueoIntentosLogin"/>): intentos fallidos consecutivos se
///    acumulan y, pasado el umbral, el desbloqueo queda deshabilitado un tiempo acotado.
///  - Si la contraseña se pierde, solo queda "Cerrar sesión": el bloqueo no se puede saltar.
/// </summary>
internal sealed class FrmSesionBloqueada : XtraForm
{
    /// <summary>
    /// User name that the password is checked against, and the key for the failed-attempt counter;
    /// a null argument becomes empty in the constructor.
    /// </summary>
    private readonly string _usuario;

    private System.ComponentModel.IContainer? components;
    private System.Windows.Forms.TableLayoutPanel tlpRaiz;
    private LabelControl lblTitulo;
    private LabelControl lblQuien;
    private LabelControl lblPwd;
    private TextEdit txtPassword;
    private LabelControl lblError;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private SimpleButton btnCerrarSesion;
    private SimpleButton btnContinuar;

    public FrmSesionBloqueada(string usuario)
    {
        _usuario = usuario ?? string.Empty;
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // A blank user falls back to the generic prompt rather than quoting an empty name.
        lblQuien.Text = string.IsNullOrWhiteSpace(_usuario)
            ? "Capture su contraseña para continuar."
            : $"Capture la contraseña de «{_usuario}» para continuar.";

        lblError.Appearance.ForeColor = ColorSemantico.Malo;
        lblError.Appearance.Options.UseForeColor = true;

        TemaTouch.Estilo(btnContinuar, TemaTouch.Acento, System.Drawing.Color.White, sz: 12f, bold: true);
        TemaTouch.Estilo(btnCerrarSesion, TemaTouch.Neutro, TemaTouch.Texto, sz: 12f, bold: true);
    }

    private void FrmSesionBloqueada_Shown(object? sender, System.EventArgs e)
    {
        // El foco va a la contraseña: el cajero retoma de inmediato.
        txtPassword.Focus();
    }

    private void BtnContinuar_Click(object? sender, System.EventArgs e) => Intentar();

    private void BtnCerrarSesion_Click(object? sender, System.EventArgs e)
    {
        // El monitor de inactividad se detiene antes de salir para que su timer no siga corriendo
        // sobre un formulario que ya fue liberado.
        BloqueoInactividad.Detener();
        System.Windows.Forms.Application.Exit();
    }

    private void Intentar()
    {
        string password = txtPassword.Text ?? string.Empty;
        // An empty entry is rejected before any lockout check or server call, so it never counts
        // as a failed attempt.
        if (password.Length == 0)
        {
            lblError.Text = "Capture su contraseña.";
            return;
        }

        // This is checked before contacting the server, so a locked-out user gets no verification
        // at all until the wait ends.
        if (BloqueoIntentosLogin.EstaBloqueado(_usuario, out int minutosRestantes))
        {
            lblError.Text = $"Demasiados intentos fallidos: espere {minutosRestantes} minuto(s) o cierre la sesión.";
            return;
        }

        try
        {
            var auth = new AuthService();
            var (ok, _, user) = auth.Login(_usuario, password, soloIdentificar: true);

            // Solo se desbloquea como el dueño de la sesión: no vale entrar con la cuenta de otro cajero.
            bool esMismoUsuario = user is not null && user.IdUsuario == (Program.UsuarioActual?.IdUsuario ?? -1);

            // When Program.UsuarioActual is null, the id is compared to -1, so an ok login with
            // any other id falls through and counts as a failure.
            if (ok && esMismoUsuario)
            {
                BloqueoIntentosLogin.Limpiar(_usuario);
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
                return;
            }
        }
        catch (System.Exception ex)
        {
            // Errors return before RegistrarFallo, so a network or server failure never counts
            // against the attempt limit. The folio ties the message shown to the logged error.
            string folio = ErroresUi.Registrar($"{nameof(FrmSesionBloqueada)}.{nameof(Intentar)}", ex);
            lblError.Text = ErroresUi.EsSinConexion(ex)
                ? $"No se pudo conectar con el servidor para comprobar la contraseña (folio {folio}). Revise la red y vuelva a intentarlo."
                : $"No se pudo comprobar la contraseña (folio {folio}). Vuelva a intentarlo.";
            return;
        }

        // This is reached both on a wrong password and on an ok login as a different user. When
        // restantes is 2, for example, the message reads "Le quedan 2 intento(s)".
        var (_, bloqueado, restantes) = BloqueoIntentosLogin.RegistrarFallo(_usuario);
        lblError.Text = bloqueado
            ? "Contraseña incorrecta. Demasiados intentos fallidos: espere 15 minutos o cierre la sesión."
            : $"Contraseña incorrecta. Le quedan {restantes} intento(s).";
        // Selecting the text lets the cashier type straight over the wrong entry.
        txtPassword.SelectAll();
        txtPassword.Focus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a five-row, two-column table with title, prompt, label plus password box, error line
    /// and button row; every row except the password one spans both columns.
    /// </summary>
    private void InitializeComponent()
    {
        tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
        lblTitulo = new LabelControl();
        lblQuien = new LabelControl();
        lblPwd = new LabelControl();
        txtPassword = new TextEdit();
        lblError = new LabelControl();
        flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnCerrarSesion = new SimpleButton();
        btnContinuar = new SimpleButton();
        tlpRaiz.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtPassword.Properties).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // tlpRaiz
        //
        tlpRaiz.ColumnCount = 2;
        tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
        tlpRaiz.Controls.Add(lblTitulo, 0, 0);
        tlpRaiz.Controls.Add(lblQuien, 0, 1);
        tlpRaiz.Controls.Add(lblPwd, 0, 2);
        tlpRaiz.Controls.Add(txtPassword, 1, 2);
        tlpRaiz.Controls.Add(lblError, 0, 3);
        tlpRaiz.Controls.Add(flpBotones, 0, 4);
        tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpRaiz.Name = "tlpRaiz";
        tlpRaiz.Padding = new System.Windows.Forms.Padding(17, 17, 17, 10);
        tlpRaiz.RowCount = 5;
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30f));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28f));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 36f));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40f));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
        tlpRaiz.SetColumnSpan(lblTitulo, 2);
        tlpRaiz.SetColumnSpan(lblQuien, 2);
        tlpRaiz.SetColumnSpan(lblError, 2);
        tlpRaiz.SetColumnSpan(flpBotones, 2);
        tlpRaiz.Size = new System.Drawing.Size(460, 240);
        tlpRaiz.TabIndex = 0;
        //
        // lblTitulo
        //
        lblTitulo.Appearance.FontSizeDelta = 2;
        lblTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblTitulo.Appearance.Options.UseFont = true;
        lblTitulo.AutoSizeMode = LabelAutoSizeMode.None;
        lblTitulo.Dock = System.Windows.Forms.DockStyle.Fill;
        lblTitulo.Name = "lblTitulo";
        lblTitulo.Size = new System.Drawing.Size(420, 24);
        lblTitulo.TabIndex = 0;
        lblTitulo.Text = "Sesión bloqueada por inactividad";
        //
        // lblQuien
        //
        lblQuien.Appearance.Options.UseTextOptions = true;
        lblQuien.Appearance.TextOptions.Trimming = Trimming.EllipsisCharacter;
        lblQuien.AutoSizeMode = LabelAutoSizeMode.None;
        lblQuien.Dock = System.Windows.Forms.DockStyle.Fill;
        lblQuien.Name = "lblQuien";
        lblQuien.Size = new System.Drawing.Size(420, 22);
        lblQuien.TabIndex = 1;
        lblQuien.Text = "Capture su contraseña para continuar.";
        //
        // lblPwd
        //
        lblPwd.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblPwd.Name = "lblPwd";
        lblPwd.TabIndex = 2;
        lblPwd.Text = "Contraseña:";
        //
        // txtPassword
        //
        txtPassword.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        txtPassword.Name = "txtPassword";
        txtPassword.Properties.UseSystemPasswordChar = true;
        txtPassword.TabIndex = 0;
        //
        // lblError
        //
        lblError.Appearance.Options.UseTextOptions = true;
        lblError.Appearance.TextOptions.VAlignment = VertAlignment.Top;
        lblError.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblError.AutoSizeMode = LabelAutoSizeMode.None;
        lblError.Dock = System.Windows.Forms.DockStyle.Fill;
        lblError.Name = "lblError";
        lblError.Size = new System.Drawing.Size(420, 34);
        lblError.TabIndex = 3;
        //
        // flpBotones
        //
        flpBotones.Controls.Add(btnCerrarSesion);
        flpBotones.Controls.Add(btnContinuar);
        flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
        flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flpBotones.Margin = new System.Windows.Forms.Padding(0);
        flpBotones.Name = "flpBotones";
        flpBotones.TabIndex = 4;
        flpBotones.WrapContents = false;
        //
        // btnCerrarSesion
        //
        btnCerrarSesion.Name = "btnCerrarSesion";
        btnCerrarSesion.Size = new System.Drawing.Size(150, 48);
        btnCerrarSesion.TabIndex = 2;
        btnCerrarSesion.Text = "Cerrar sesión";
        btnCerrarSesion.Click += BtnCerrarSesion_Click;
        //
        // btnContinuar
        //
        btnContinuar.Margin = new System.Windows.Forms.Padding(3, 3, 12, 3);
        btnContinuar.Name = "btnContinuar";
        btnContinuar.Size = new System.Drawing.Size(140, 48);
        btnContinuar.TabIndex = 1;
        btnContinuar.Text = "Continuar";
        btnContinuar.Click += BtnContinuar_Click;
        //
        // FrmSesionBloqueada
        //
        AcceptButton = btnContinuar;
        ClientSize = new System.Drawing.Size(460, 240);
        ControlBox = false;
        Controls.Add(tlpRaiz);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmSesionBloqueada";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "Sesión bloqueada";
        TopMost = true;
        Shown += FrmSesionBloqueada_Shown;
        tlpRaiz.ResumeLayout(false);
        tlpRaiz.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtPassword.Properties).EndInit();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ResumeLayout(false);
    }
}
