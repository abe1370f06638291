/*
 * Creates a database backup at a chosen path and restores one from a .bak file, running each long
 * operation on a background task through BackupService. Both operations share the _ocupado flag,
 * set through Ocupado, which disables the inputs and stops the user from closing the window, by
 * the close box or by Escape, while work is running. A restore first checks the permission, then
 * reads the current connections and shows them before asking for confirmation, and on success it
 * ends the whole application. After each await, the handlers check IsDisposed before touching any
 * control.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Cajas;

public partial class FrmBackupRestore : XtraForm
{
    /// <summary>True mientras corre un respaldo o una restauración: bloquea los botones y la tecla Escape.</summary>
    private bool _ocupado;

    public FrmBackupRestore()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it uses the controls created there.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Aviso en rojo: restaurar es una operación destructiva.
        lblAvisoRestaurar.Appearance.ForeColor = ColorSemantico.Malo;
        // The ForeColor set above is only applied while this option is on.
        lblAvisoRestaurar.Appearance.Options.UseForeColor = true;

        // Propone la ruta sugerida para el respaldo.
        txtRutaRespaldo.Text = BackupService.RutaSugerida();
    }

    /// <summary>
    /// The dialog starts from the file name already in the text box, so the suggested name is kept.
    /// Cancelling leaves the path unchanged.
    /// </summary>
    private void BtnExaminarRespaldo_Click(object sender, System.EventArgs e)
    {
        using SaveFileDialog dialogo = new()
        {
            Filter = "Archivos de respaldo|*.bak",
            FileName = System.IO.Path.GetFileName(txtRutaRespaldo.Text),
        };
        if (dialogo.ShowDialog(this) == DialogResult.OK)
        {
            txtRutaRespaldo.Text = dialogo.FileName;
        }
    }

    private void BtnExaminarRestaurar_Click(object sender, System.EventArgs e)
    {
        using OpenFileDialog dialogo = new()
        {
            Filter = "Archivos de respaldo|*.bak",
        };
        if (dialogo.ShowDialog(this) == DialogResult.OK)
        {
            txtRutaRestaurar.Text = dialogo.FileName;
        }
    }

    private void BtnCerrar_Click(object sender, System.EventArgs e)
    {
        Close();
    }

    private async void BtnRespaldar_Click(object sender, System.EventArgs e)
    {
        // This async void handler can be raised again while an earlier run is still awaiting, so a
        // click during work is ignored.
        if (_ocupado)
        {
            return;
        }

        string ruta = txtRutaRespaldo.Text.Trim();
        // The text is trimmed first, so a path made only of spaces counts as empty.
        if (ruta.Length == 0)
        {
            XtraMessageBox.Show(this, "Indique la ruta donde se guardará el respaldo.", "Respaldar",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The checkbox is read here on the UI thread because the lambda below runs on a worker
        // thread.
        bool comprimir = chkComprimir.Checked;
        Ocupado(true, "Generando el respaldo; puede tardar varios minutos…");
        try
        {
            // El respaldo va en un hilo de fondo para no congelar la pantalla.
            string archivo = await System.Threading.Tasks.Task.Run(() => BackupService.CrearBackup(ruta, comprimir));
            // The form may have been closed during the await by a close the user did not start.
            // Controls are not touched after disposal.
            if (IsDisposed)
            {
                return;
            }

            Estado($"Respaldo generado: {archivo}", ColorSemantico.Bueno);
            XtraMessageBox.Show(this, "Respaldo creado:\n" + archivo, "Respaldar",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (System.Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }

            // ErroresUi.Mostrar returns a folio, which is repeated in the status line.
            string folio = ErroresUi.Mostrar(this, "FrmBackupRestore.Respaldar", "No se pudo crear el respaldo.", ex);
            Estado($"No se pudo crear el respaldo (folio {folio}).", ColorSemantico.Malo);
        }
        finally
        {
            // Runs even after the early return above, but it skips re-enabling once the form is
            // disposed.
            if (!IsDisposed)
            {
                Ocupado(false);
            }
        }
    }

    private async void BtnRestaurar_Click(object sender, System.EventArgs e)
    {
        if (_ocupado)
        {
            return;
        }

        // The permission is checked before the file, so a user without it never reaches the
        // connection check.
        if (!RoleGuard.RequirePermission(this, "FUNC_CFG_RESPALDO"))
        {
            return;
        }

        string archivo = txtRutaRestaurar.Text.Trim();
        // The file must exist at click time. An empty path fails here without touching the disk.
        if (archivo.Length == 0 || !System.IO.File.Exists(archivo))
        {
            XtraMessageBox.Show(this, "Seleccione un archivo .bak válido.", "Restaurar",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Paso 1: ver quién está conectado ANTES de pedir confirmación, para que el usuario decida con esa
        // información en la mano.
        Ocupado(true, "Revisando qué cajas están conectadas…");
        ConexionesRestauracion.Resultado conexiones;
        // There is no catch here, so a failure while reading connections re-enables the controls
        // and then leaves the method.
        try
        {
            conexiones = await System.Threading.Tasks.Task.Run(BackupService.LeerConexiones);
        }
        finally
        {
            if (!IsDisposed)
            {
                Ocupado(false);
            }
        }

        if (IsDisposed)
        {
            return;
        }

        lblConectadas.Text = conexiones.Texto;
        // For example, 0 other computers shows neutral text, and 2 shows the alert color.
        lblConectadas.Appearance.ForeColor = conexiones.OtrasComputadoras == 0
            ? ColorSemantico.Neutro
            : ColorSemantico.Alerta;
        lblConectadas.Appearance.Options.UseForeColor = true;

        // The default button is No, so pressing Enter does not restore. Any answer other than Yes
        // cancels.
        if (XtraMessageBox.Show(this,
                "Esta operación reemplaza la base de datos actual: lo capturado después de ese respaldo se pierde.\n\nArchivo: "
                    + archivo + "\n\n" + conexiones.Texto + "\n\n¿Desea restaurar?",
                "Restaurar respaldo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
            != DialogResult.Yes)
        {
            return;
        }

        Ocupado(true, "Restaurando; puede tardar varios minutos. No cierre IxriZo.");
        try
        {
            await System.Threading.Tasks.Task.Run(() => BackupService.Restaurar(archivo));
            if (IsDisposed)
            {
                return;
            }

            Estado("Restauración completa.", ColorSemantico.Bueno);
            // _ocupado is still true when Application.Exit runs, but that close is not
            // UserClosing, so OnFormClosing lets it through.
            XtraMessageBox.Show(this,
                "Restauración completada.\n\nIxriZo se cerrará al aceptar para volver a conectarse a la base restaurada.",
                "Restaurar respaldo", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Se cierra la aplicación para que vuelva a conectarse a la base restaurada.
            Application.Exit();
        }
        catch (System.Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }

            string folio = ErroresUi.Mostrar(this, "FrmBackupRestore.Restaurar", "No se pudo restaurar el respaldo.", ex);
            Estado($"No se pudo restaurar el respaldo (folio {folio}).", ColorSemantico.Malo);
        }
        finally
        {
            if (!IsDisposed)
            {
                Ocupado(false);
            }
        }
    }

    /// <summary>Activa/desactiva el estado ocupado: reloj de espera, botones y el texto de estado.</summary>
    private void Ocupado(bool si, string? texto = null)
    {
        // The same value drives every input at once. A null texto keeps the current status, so the
        // final result message stays visible.
        _ocupado = si;
        UseWaitCursor = si;
        btnRespaldar.Enabled = btnRestaurar.Enabled = btnCerrar.Enabled = !si;
        btnExaminarRespaldo.Enabled = btnExaminarRestaurar.Enabled = !si;
        txtRutaRespaldo.Enabled = txtRutaRestaurar.Enabled = chkComprimir.Enabled = !si;
        if (texto != null)
        {
            Estado(texto, ColorSemantico.Neutro);
        }
    }

    private void Estado(string texto, Color color)
    {
        lblEstado.Text = texto;
        lblEstado.Appearance.ForeColor = color;
        lblEstado.Appearance.Options.UseForeColor = true;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Durante un respaldo o una restauración el usuario no puede cerrar la ventana.
        if (_ocupado && e.CloseReason == CloseReason.UserClosing)
        {
            // Only a close started by the user is cancelled. Application exit and other reasons
            // still close the form.
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While busy, Escape falls through to the base handling instead of closing.
        if (keyData == Keys.Escape && !_ocupado)
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
