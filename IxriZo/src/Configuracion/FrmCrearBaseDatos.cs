/*
 * Collects SQL Server connection details for a new or existing database, and can test them, save
 * them as typed, or run the installer to create or complete the database. The fields start from
 * the saved configuration, or from the local installation defaults where a saved value is blank.
 * Each action builds a fresh DatabaseInstallerService from the current fields. Saving and creating
 * both end in Terminar, which reloads the central connection string, may offer to pick this
 * computer's register, shows a summary and closes the dialog with OK.
 */
using DevExpress.XtraEditors;

namespace IxriZo.Configuracion;

/// <summary>
/// Crea la base de datos (o completa una existente) con <see cref="DatabaseInstallerService"/> y
/// deja su conexión guardada en el conexion.ini de esta computadora.
/// </summary>
public sealed class FrmCrearBaseDatos : XtraForm
{
    private readonly TextEdit txtServidor = new TextEdit();
    private readonly TextEdit txtBaseDatos = new TextEdit();
    private readonly CheckEdit chkWinAuth = new CheckEdit { Text = "Autenticación de Windows" };
    private readonly TextEdit txtUsuario = new TextEdit();
    private readonly TextEdit txtPassword = new TextEdit();
    private readonly SimpleButton btnProbar = new SimpleButton { Text = "Probar conexión" };
    private readonly SimpleButton btnCrear = new SimpleButton { Text = "Crear Base de Datos" };
    private readonly SimpleButton btnGuardar = new SimpleButton { Text = "Guardar conexión" };
    private readonly SimpleButton btnCerrar = new SimpleButton { Text = "Cerrar" };
    private readonly ProgressBarControl barra = new ProgressBarControl();
    private readonly MemoEdit memoLog = new MemoEdit();

    /// <summary>Al terminar, ofrecer elegir la caja de esta computadora en la base nueva.</summary>
    public bool ElegirCajaAlGuardar { get; set; } = true;

    /// <summary>La base quedó creada y su conexión guardada.</summary>
    public bool BaseCreada { get; private set; }

    public FrmCrearBaseDatos()
    {
        Text = "Crear base de datos";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(520, 460);

        var tlp = new TableLayoutPanel { Dock = DockStyle.Top, Height = 190, ColumnCount = 2, Padding = new Padding(10) };
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Fila(tlp, "Servidor SQL:", txtServidor);
        Fila(tlp, "Base de datos:", txtBaseDatos);
        Fila(tlp, string.Empty, chkWinAuth);
        Fila(tlp, "Usuario:", txtUsuario);
        Fila(tlp, "Contraseña:", txtPassword);
        txtPassword.Properties.UseSystemPasswordChar = true;

        var botones = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 4, 8, 4) };
        // The panel flows right to left, so the first button added, Cerrar, sits rightmost; read
        // left to right, the buttons are Probar, Guardar, Crear, Cerrar.
        foreach (var b in new[] { btnCerrar, btnCrear, btnGuardar, btnProbar }) { b.Width = 120; botones.Controls.Add(b); }

        barra.Dock = DockStyle.Top;
        memoLog.Dock = DockStyle.Fill;
        memoLog.Properties.ReadOnly = true;

        // Each docked control added later docks first, so tlp ends up at the very top, then the
        // buttons, then the bar, and the memo fills whatever space remains.
        Controls.Add(memoLog);
        Controls.Add(barra);
        Controls.Add(botones);
        Controls.Add(tlp);

        // Lo que ya diga el conexion.ini; si no, la instalación local por omisión.
        txtServidor.Text = string.IsNullOrWhiteSpace(AppConfig.Servidor) ? InstalacionLocal.Servidor : AppConfig.Servidor;
        txtBaseDatos.Text = string.IsNullOrWhiteSpace(AppConfig.BaseDatos) ? InstalacionLocal.BaseDatosPorDefecto : AppConfig.BaseDatos;
        chkWinAuth.Checked = AppConfig.WindowsAuth;
        txtUsuario.Text = string.IsNullOrWhiteSpace(AppConfig.UsuarioDB) ? InstalacionLocal.Usuario : AppConfig.UsuarioDB;
        // The password falls back to the default only when the saved one is null or empty, so a
        // saved password made of spaces is kept; Instalador also never trims it.
        txtPassword.Text = string.IsNullOrEmpty(AppConfig.PasswordDB) ? InstalacionLocal.Password : AppConfig.PasswordDB;
        // This call sets the starting enabled state, because CheckedChanged only fires on later
        // changes.
        AplicarAuth();

        chkWinAuth.CheckedChanged += (_, _) => AplicarAuth();
        btnProbar.Click += (_, _) => Probar();
        btnCrear.Click += async (_, _) => await CrearAsync();
        btnGuardar.Click += (_, _) => Guardar();
        btnCerrar.Click += (_, _) => Close();
    }

    private static void Fila(TableLayoutPanel tlp, string texto, Control control)
    {
        control.Dock = DockStyle.Fill;
        // The current RowCount is the row index, and it is incremented afterwards, so rows appear
        // in call order with the label in column 0 and the control filling column 1.
        tlp.Controls.Add(new LabelControl { Text = texto, Anchor = AnchorStyles.Left }, 0, tlp.RowCount);
        tlp.Controls.Add(control, 1, tlp.RowCount);
        tlp.RowCount++;
    }

    private void AplicarAuth()
    {
        txtUsuario.Enabled = !chkWinAuth.Checked;
        txtPassword.Enabled = !chkWinAuth.Checked;
    }

    /// <summary>
    /// A new instance is built on every call, so each action reads the fields as they are at that
    /// moment; server, database and user are trimmed, the password is not.
    /// </summary>
    private DatabaseInstallerService Instalador() => new DatabaseInstallerService
    {
        Servidor = txtServidor.Text.Trim(),
        NombreBaseDatos = txtBaseDatos.Text.Trim(),
        AutenticacionWindows = chkWinAuth.Checked,
        Usuario = txtUsuario.Text.Trim(),
        Password = txtPassword.Text,
    };

    private void Probar()
    {
        if (Instalador().TestConnection(out string error))
            XtraMessageBox.Show(this, "El servidor respondió.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
            XtraMessageBox.Show(this, "No se pudo conectar al servidor:\n\n" + error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private bool FaltanDatos()
    {
        // Only the server and database names are required; user and password are never checked
        // here.
        if (!string.IsNullOrWhiteSpace(txtServidor.Text) && !string.IsNullOrWhiteSpace(txtBaseDatos.Text)) return false;
        XtraMessageBox.Show(this, "Escriba el servidor y el nombre de la base de datos.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return true;
    }

    /// <summary>Guarda en el conexion.ini la conexión a una base que ya existe, tal como se escribió.</summary>
    private void Guardar()
    {
        if (FaltanDatos()) return;
        var i = Instalador();
        // The values are written without testing the connection first.
        AppConfig.SetBaseDatos(i.Servidor, i.NombreBaseDatos, i.AutenticacionWindows, i.Usuario, i.Password);
        Terminar("La conexión quedó guardada en " + AppConfig.GetIniPath() + ".");
    }

    private async Task CrearAsync()
    {
        if (FaltanDatos()) return;

        var instalador = Instalador();
        // El instalador avisa desde un hilo de fondo: se pasa al hilo de la pantalla.
        instalador.OnLog += m => BeginInvoke(new Action(() => memoLog.Text += m + Environment.NewLine));
        // The progress value is assigned directly to the bar's Position.
        instalador.OnProgress += p => BeginInvoke(new Action(() => barra.Position = p));

        // Only Crear, Probar and Cerrar are disabled while the installer runs.
        btnCrear.Enabled = btnProbar.Enabled = btnCerrar.Enabled = false;
        UseWaitCursor = true;
        bool ok;
        try { ok = await instalador.InstalarAsync(); }
        finally
        {
            // Because this runs in finally, the cursor and buttons are restored even if
            // InstalarAsync throws, before the exception propagates.
            UseWaitCursor = false;
            btnCrear.Enabled = btnProbar.Enabled = btnCerrar.Enabled = true;
        }

        if (!ok)
        {
            // BaseCreada stays false and the dialog stays open, so the user can correct the fields
            // and try again.
            XtraMessageBox.Show(this, "La base de datos no quedó lista; el detalle está en la lista.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // InstalarAsync ya guardó la conexión en el conexion.ini.
        BaseCreada = true;
        Terminar("La base de datos quedó lista y su conexión guardada.");
    }

    private void Terminar(string resumen)
    {
        // The connection string is reloaded before the register offer, which reads
        // AppConfig.GetConnectionString().
        ConexionCentral.RecargarCadenaConexion();
        if (ElegirCajaAlGuardar)
            resumen += " " + CajaTrasConexion.Ofrecer(this, AppConfig.GetConnectionString(),
                CajaTrasConexion.BaseConCajas, FrmElegirCaja.Elegir);
        XtraMessageBox.Show(this, resumen, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Both Guardar and CrearAsync finish here with OK, but only CrearAsync sets BaseCreada to
        // true.
        DialogResult = DialogResult.OK;
        Close();
    }
}
