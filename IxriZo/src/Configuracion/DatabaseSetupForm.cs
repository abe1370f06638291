/*
 * Runs DatabaseSetup.CrearTodasLasTablas and then VerificacionBaseFuncional.Verificar on a
 * background thread, and appends the outcome to a read-only log. The button is disabled while this
 * runs, so a second run cannot start on top of the first.
 */
using DevExpress.XtraEditors;

namespace IxriZo.Configuracion;

/// <summary>
/// «Verificar Tablas»: vuelve a correr la construcción de la base en la que se trabaja
/// (<see cref="DatabaseSetup.CrearTodasLasTablas"/>, que sólo crea lo que falta) y revisa que
/// haya quedado funcional.
/// </summary>
public sealed class DatabaseSetupForm : XtraForm
{
    private readonly SimpleButton btnVerificar = new SimpleButton { Text = "Verificar/Reparar tablas", Width = 180 };
    private readonly MemoEdit memoLog = new MemoEdit();

    public DatabaseSetupForm()
    {
        Text = "Verificar tablas";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 400);

        var arriba = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 4, 8, 4) };
        arriba.Controls.Add(btnVerificar);
        memoLog.Dock = DockStyle.Fill;
        memoLog.Properties.ReadOnly = true;
        Controls.Add(memoLog);
        Controls.Add(arriba);

        // The log opens with the server and database taken from AppConfig, so the output shows
        // which database was checked.
        memoLog.Text = "Base de datos: " + AppConfig.Servidor + " / " + AppConfig.BaseDatos + Environment.NewLine;
        btnVerificar.Click += async (_, _) => await VerificarAsync();
    }

    private async Task VerificarAsync()
    {
        // Disabled here and re-enabled in finally, so the button comes back even when the check
        // throws.
        btnVerificar.Enabled = false;
        UseWaitCursor = true;
        memoLog.Text += "Verificando y creando lo que falte…" + Environment.NewLine;
        try
        {
            // Both steps run inside Task.Run so the form stays responsive. Only the returned list
            // comes back to the UI thread, where memoLog is updated.
            var anomalias = await Task.Run(() =>
            {
                DatabaseSetup.CrearTodasLasTablas();
                // The connection is opened after the creation step and disposed when the lambda
                // returns.
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNewParaEsquema();
                return VerificacionBaseFuncional.Verificar(cnn);
            });
            // An empty list prints the complete-database line. Otherwise each pending item goes on
            // its own line.
            memoLog.Text += anomalias.Count == 0
                ? "La base de datos está completa." + Environment.NewLine
                : "Quedan pendientes:" + Environment.NewLine + string.Join(Environment.NewLine, anomalias) + Environment.NewLine;
        }
        catch (Exception ex)
        {
            memoLog.Text += "No se terminó: " + ex.Message + Environment.NewLine;
            // The message is logged in the memo and also passed to ErroresUi.Mostrar with this
            // form as owner.
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "DatabaseSetupForm.Verificar", "No se pudieron verificar las tablas.", ex);
        }
        finally
        {
            UseWaitCursor = false;
            btnVerificar.Enabled = true;
        }
    }
}
