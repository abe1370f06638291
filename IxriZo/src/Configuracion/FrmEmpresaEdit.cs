/*
 * Shows a modal dialog for creating or editing a company's SQL connection profile. The constructor
 * fills the fields from the given profile, or from defaults when it is null. Construir turns the
 * current field values into a new EmpresaProfile. The test button and the save button both use
 * Construir, but only saving validates the input and publishes the result through Resultado with
 * DialogResult.OK.
 */
using System.ComponentModel;
using DevExpress.XtraEditors;

namespace IxriZo.Configuracion;

/// <summary>Alta/edición de una empresa (conexión SQL) vinculada a la caja.</summary>
public sealed class FrmEmpresaEdit : XtraForm
{
    /// <summary>
    /// Copied from the initial profile, or empty for a new one. No control edits it, so every built
    /// profile carries it unchanged.
    /// </summary>
    private readonly string _idCaja;

    private IContainer? components;
    private TableLayoutPanel tlpCampos = null!;
    private LabelControl lblNombre = null!;
    private TextEdit txtNombre = null!;
    private LabelControl lblRfc = null!;
    private TextEdit txtRfc = null!;
    private LabelControl lblServidor = null!;
    private TextEdit txtServidor = null!;
    private LabelControl lblBaseDatos = null!;
    private TextEdit txtBaseDatos = null!;
    private CheckEdit chkWinAuth = null!;
    private LabelControl lblUsuario = null!;
    private TextEdit txtUsuario = null!;
    private LabelControl lblPassword = null!;
    private TextEdit txtPassword = null!;
    private TableLayoutPanel tlpBotones = null!;
    private SimpleButton btnProbar = null!;
    private SimpleButton btnGuardar = null!;
    private SimpleButton btnCancelar = null!;

    /// <summary>
    /// Stays null until Guardar passes validation, so callers should read it only after an OK
    /// dialog result.
    /// </summary>
    public EmpresaProfile? Resultado { get; private set; }

    public FrmEmpresaEdit(EmpresaProfile? inicial)
    {
        // Must run first, because it creates the controls that the lines below write to.
        InitializeComponent();
        _idCaja = inicial?.IdCaja ?? string.Empty;

        Text = inicial == null ? "Nueva empresa" : "Editar empresa";

        if (inicial != null)
        {
            txtNombre.Text = inicial.Nombre;
            txtRfc.Text = inicial.Rfc;
            txtServidor.Text = inicial.Servidor;
            txtBaseDatos.Text = inicial.BaseDatos;
            chkWinAuth.Checked = inicial.WindowsAuth;
            txtUsuario.Text = inicial.Usuario;
            txtPassword.Text = inicial.Password;
        }
        else
        {
            txtServidor.Text = ".";
            txtBaseDatos.Text = "IxriZo";
        }
        // Called explicitly because the CheckedChanged event fires only on a change. A profile
        // without Windows auth leaves Checked false, so no event would run.
        AplicarAuth();
    }

    private void chkWinAuth_CheckedChanged(object sender, EventArgs e) => AplicarAuth();

    private void AplicarAuth()
    {
        var win = chkWinAuth.Checked;
        txtUsuario.Enabled = !win;
        txtPassword.Enabled = !win;
    }

    /// <summary>Valores actuales del formulario como perfil (sin validar).</summary>
    private EmpresaProfile Construir()
    {
        // Text fields are trimmed except the password, which is kept exactly as typed. The RFC is
        // also uppercased.
        return new EmpresaProfile
        {
            Nombre = txtNombre.Text.Trim(),
            Rfc = txtRfc.Text.Trim().ToUpperInvariant(),
            Servidor = txtServidor.Text.Trim(),
            BaseDatos = txtBaseDatos.Text.Trim(),
            WindowsAuth = chkWinAuth.Checked,
            Usuario = txtUsuario.Text.Trim(),
            Password = txtPassword.Text,
            IdCaja = _idCaja
        };
    }

    private void btnProbar_Click(object sender, EventArgs e)
    {
        // Tests the unsaved, unvalidated values currently on screen.
        FrmEmpresas.ProbarConexion(this, btnProbar, Construir());
    }

    private void btnGuardar_Click(object sender, EventArgs e)
    {
        // Only the name and the database are required. The server and the credentials may be left
        // blank.
        if (string.IsNullOrWhiteSpace(txtNombre.Text))
        {
            XtraMessageBox.Show(this, "Capture el nombre de la empresa.", "Requerido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtNombre.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(txtBaseDatos.Text))
        {
            XtraMessageBox.Show(this, "Capture la base de datos.", "Requerido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtBaseDatos.Focus();
            return;
        }

        Resultado = Construir();
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tlpCampos = new TableLayoutPanel();
        lblNombre = new LabelControl();
        txtNombre = new TextEdit();
        lblRfc = new LabelControl();
        txtRfc = new TextEdit();
        lblServidor = new LabelControl();
        txtServidor = new TextEdit();
        lblBaseDatos = new LabelControl();
        txtBaseDatos = new TextEdit();
        chkWinAuth = new CheckEdit();
        lblUsuario = new LabelControl();
        txtUsuario = new TextEdit();
        lblPassword = new LabelControl();
        txtPassword = new TextEdit();
        tlpBotones = new TableLayoutPanel();
        btnProbar = new SimpleButton();
        btnGuardar = new SimpleButton();
        btnCancelar = new SimpleButton();
        tlpCampos.SuspendLayout();
        ((ISupportInitialize)txtNombre.Properties).BeginInit();
        ((ISupportInitialize)txtRfc.Properties).BeginInit();
        ((ISupportInitialize)txtServidor.Properties).BeginInit();
        ((ISupportInitialize)txtBaseDatos.Properties).BeginInit();
        ((ISupportInitialize)chkWinAuth.Properties).BeginInit();
        ((ISupportInitialize)txtUsuario.Properties).BeginInit();
        ((ISupportInitialize)txtPassword.Properties).BeginInit();
        tlpBotones.SuspendLayout();
        SuspendLayout();

        // tlpCampos
        tlpCampos.ColumnCount = 2;
        tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpCampos.Controls.Add(lblNombre, 0, 0);
        tlpCampos.Controls.Add(txtNombre, 1, 0);
        tlpCampos.Controls.Add(lblRfc, 0, 1);
        tlpCampos.Controls.Add(txtRfc, 1, 1);
        tlpCampos.Controls.Add(lblServidor, 0, 2);
        tlpCampos.Controls.Add(txtServidor, 1, 2);
        tlpCampos.Controls.Add(lblBaseDatos, 0, 3);
        tlpCampos.Controls.Add(txtBaseDatos, 1, 3);
        tlpCampos.Controls.Add(chkWinAuth, 1, 4);
        tlpCampos.Controls.Add(lblUsuario, 0, 5);
        tlpCampos.Controls.Add(txtUsuario, 1, 5);
        tlpCampos.Controls.Add(lblPassword, 0, 6);
        tlpCampos.Controls.Add(txtPassword, 1, 6);
        tlpCampos.Dock = DockStyle.Top;
        tlpCampos.Name = "tlpCampos";
        tlpCampos.Padding = new Padding(12, 12, 12, 0);
        tlpCampos.RowCount = 7;
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        tlpCampos.Size = new Size(470, 250);
        tlpCampos.TabIndex = 0;

        // lblNombre
        lblNombre.Anchor = AnchorStyles.Left;
        lblNombre.Name = "lblNombre";
        lblNombre.TabIndex = 0;
        lblNombre.Text = "Nombre / Razón social:";

        // txtNombre
        txtNombre.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        txtNombre.Name = "txtNombre";
        txtNombre.TabIndex = 1;

        // lblRfc
        lblRfc.Anchor = AnchorStyles.Left;
        lblRfc.Name = "lblRfc";
        lblRfc.TabIndex = 2;
        lblRfc.Text = "RFC:";

        // txtRfc
        txtRfc.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        txtRfc.Name = "txtRfc";
        txtRfc.Properties.CharacterCasing = CharacterCasing.Upper;
        txtRfc.Properties.MaxLength = 13;
        txtRfc.TabIndex = 3;

        // lblServidor
        lblServidor.Anchor = AnchorStyles.Left;
        lblServidor.Name = "lblServidor";
        lblServidor.TabIndex = 4;
        lblServidor.Text = "Servidor SQL:";

        // txtServidor
        txtServidor.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        txtServidor.Name = "txtServidor";
        txtServidor.TabIndex = 5;

        // lblBaseDatos
        lblBaseDatos.Anchor = AnchorStyles.Left;
        lblBaseDatos.Name = "lblBaseDatos";
        lblBaseDatos.TabIndex = 6;
        lblBaseDatos.Text = "Base de datos:";

        // txtBaseDatos
        txtBaseDatos.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        txtBaseDatos.Name = "txtBaseDatos";
        txtBaseDatos.TabIndex = 7;

        // chkWinAuth
        chkWinAuth.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        chkWinAuth.Name = "chkWinAuth";
        chkWinAuth.Properties.Caption = "Autenticación de Windows";
        chkWinAuth.TabIndex = 8;
        chkWinAuth.CheckedChanged += chkWinAuth_CheckedChanged;

        // lblUsuario
        lblUsuario.Anchor = AnchorStyles.Left;
        lblUsuario.Name = "lblUsuario";
        lblUsuario.TabIndex = 9;
        lblUsuario.Text = "Usuario SQL:";

        // txtUsuario
        txtUsuario.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        txtUsuario.Name = "txtUsuario";
        txtUsuario.TabIndex = 10;

        // lblPassword
        lblPassword.Anchor = AnchorStyles.Left;
        lblPassword.Name = "lblPassword";
        lblPassword.TabIndex = 11;
        lblPassword.Text = "Contraseña SQL:";

        // txtPassword
        txtPassword.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        txtPassword.Name = "txtPassword";
        txtPassword.Properties.UseSystemPasswordChar = true;
        txtPassword.TabIndex = 12;

        // tlpBotones
        tlpBotones.ColumnCount = 4;
        tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
        tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
        tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
        tlpBotones.Controls.Add(btnProbar, 0, 0);
        tlpBotones.Controls.Add(btnGuardar, 2, 0);
        tlpBotones.Controls.Add(btnCancelar, 3, 0);
        tlpBotones.Dock = DockStyle.Bottom;
        tlpBotones.Name = "tlpBotones";
        tlpBotones.Padding = new Padding(12, 6, 12, 10);
        tlpBotones.RowCount = 1;
        tlpBotones.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tlpBotones.Size = new Size(470, 52);
        tlpBotones.TabIndex = 1;

        // btnProbar
        btnProbar.Dock = DockStyle.Fill;
        btnProbar.Name = "btnProbar";
        btnProbar.TabIndex = 0;
        btnProbar.Text = "Probar";
        btnProbar.Click += btnProbar_Click;

        // btnGuardar
        btnGuardar.Dock = DockStyle.Fill;
        btnGuardar.Name = "btnGuardar";
        btnGuardar.TabIndex = 1;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += btnGuardar_Click;

        // btnCancelar
        btnCancelar.DialogResult = DialogResult.Cancel;
        btnCancelar.Dock = DockStyle.Fill;
        btnCancelar.Name = "btnCancelar";
        btnCancelar.TabIndex = 2;
        btnCancelar.Text = "Cancelar";

        // FrmEmpresaEdit
        AcceptButton = btnGuardar;
        CancelButton = btnCancelar;
        ClientSize = new Size(470, 310);
        Controls.Add(tlpCampos);
        Controls.Add(tlpBotones);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmEmpresaEdit";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Empresa";
        tlpCampos.ResumeLayout(false);
        tlpCampos.PerformLayout();
        ((ISupportInitialize)txtNombre.Properties).EndInit();
        ((ISupportInitialize)txtRfc.Properties).EndInit();
        ((ISupportInitialize)txtServidor.Properties).EndInit();
        ((ISupportInitialize)txtBaseDatos.Properties).EndInit();
        ((ISupportInitialize)chkWinAuth.Properties).EndInit();
        ((ISupportInitialize)txtUsuario.Properties).EndInit();
        ((ISupportInitialize)txtPassword.Properties).EndInit();
        tlpBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
