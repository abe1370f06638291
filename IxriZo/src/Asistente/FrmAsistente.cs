using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraEditors.Repository;
using IxriZo.Consultas.Estadisticas;
using IxriZo.Configuracion;
using IxriZo.Core.Asistente;
using IxriZo.Helpers;
using DevExpress.XtraPivotGrid;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Asistente;

/// <summary>
/// El asistente conversacional del negocio.
///
/// El servicio decide qué consultar y la respuesta se construye con las cifras reales
/// que devuelve. El texto aparece por streaming con la fuente entre paréntesis; el
/// detalle de los números se muestra aparte, junto al chat.
///
/// Encadenar turnos: el historial se conserva hasta «Nueva conversación». Las acciones
/// sobre el sistema (abrir un módulo, exportar) pasan por confirmación; nunca se
/// ejecuta código ni se toca la base.
/// </summary>
public sealed partial class FrmAsistente : XtraForm
{
    private IAAsistenteService? _svcCreado;
    /// <summary>
    /// The service is created on first use, so opening the form creates none until a query or
    /// reset.
    /// </summary>
    private IAAsistenteService _svc => _svcCreado ??= new IAAsistenteService();
    private TranscripcionAsistente _conversacion = null!;
    private CancellationTokenSource? _cts;
    private DataTable? _ultimaTabla;
    private bool _ocupado;
    // Sesión del chat: si cambia, ya nadie termina el renglón de Zaltanex que estaba en curso.
    private int _turno;

    public FrmAsistente()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _chat.Document.DefaultCharacterProperties.FontName = DevExpress.XtraEditors.WindowsFormsSettings.DefaultFont.Name;
        _chat.Document.DefaultCharacterProperties.FontSize = DevExpress.XtraEditors.WindowsFormsSettings.DefaultFont.SizeInPoints;
        _conversacion = new TranscripcionAsistente(_chat.Document, TemaTouch.Acento);
        TemaTouch.Estilo(_btnSend, TemaTouch.Acento, Color.White,
            DevExpress.XtraEditors.WindowsFormsSettings.DefaultFont.SizeInPoints, bold: true);

        _conversacion.Zaltanex("Hola, soy Zaltanex. Pregúnteme sobre su negocio y le respondo con la cifra " +
            "real de su sistema. Puedo consultar:\r\n" +
            "• Ventas: por periodo, del día, por vendedor, por forma de pago, lo más vendido, los mejores clientes.\r\n" +
            "• Cobranza: «¿cuánto me debe …?» (con sus documentos, lo vencido y su último pago) y «¿quién me debe?».\r\n" +
            "• Compras y lo que les debe a sus proveedores.\r\n" +
            "• Inventario: lo que se está acabando, caducidades, productos sin venta.\r\n" +
            "Lo que aparece en azul y subrayado se pulsa: abre el estado de cuenta, la venta o la " +
            "ficha, con los mismos permisos de siempre. Puede encadenar preguntas («¿cuánto vendí este " +
            "mes?» y luego «¿y el mes pasado?»), pedirme que abra una pantalla o que exporte la última " +
            "consulta. Las cifras salen de su base de datos; nunca las invento. «Nueva conversación» " +
            "empieza de cero. ¿En qué puedo ayudarle?");
    }

    private void BtnSend_Click(object? sender, EventArgs e) => Enviar();

    private void Input_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode is not Keys.Enter) return;
        e.Handled = true;
        e.SuppressKeyPress = true;
        Enviar();
    }

    private void BtnNueva_Click(object? sender, EventArgs e) => NuevaConversacion();
    private void BtnResumen_Click(object? sender, EventArgs e) => ResumenDelDia();

    // --- hiperenlaces: un clic abre la pantalla ya cargada del registro -----------

    private void Chat_HyperlinkClick(object? sender, DevExpress.XtraRichEdit.HyperlinkClickEventArgs e)
    {
        e.Handled = true;
        var (abrir, autorizar) = _conversacion.Resolver(e.Hyperlink?.NavigateUri);
        if (abrir != null) AbrirEnlace(abrir);
        else if (autorizar != null) Autorizar(autorizar);
    }

    // Al cerrar el formulario se cancela lo que siga corriendo.
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        base.OnFormClosed(e);
    }

    // --- enviar un turno ----------------------------------------------------------

    private async void Enviar()
    {
        string pregunta = _input.Text.Trim();
        // Blank text or a running turn is ignored without clearing the box, so the user's typing
        // is kept.
        if (pregunta.Length == 0 || _ocupado) return;

        _conversacion.Usuario(pregunta);
        AlFinal();
        _input.Text = string.Empty;

        await CorrerAsync((onToken, ct) => _svc.PreguntarAsync(pregunta, onToken, ct));
    }

    // --- resumen del día (botón del pie) ------------------------------------------

    private async void ResumenDelDia()
    {
        if (_ocupado) return;
        _conversacion.Usuario("Resumen del día");
        AlFinal();
        await CorrerAsync((onToken, ct) => _svc.ResumenProactivoAsync(onToken, ct));
    }

    // --- nueva conversación: olvida el historial ----------------------------------

    private void NuevaConversacion()
    {
        // Incremented before cancelling so that fragments already queued through BeginInvoke fail
        // the turn check and are not painted after Limpiar.
        _turno++;       // los fragmentos pendientes del turno anterior ya no se pintan
        _cts?.Cancel();
        _svc.LimpiarConversacion();
        _conversacion.Limpiar();
        MostrarDetalle(null);
        _ultimaTabla = null;
        _conversacion.Zaltanex("Conversación reiniciada. ¿En qué puedo ayudarle?");
        _input.Focus();
    }

    /// <summary>Corre una consulta al servicio mostrando el texto por streaming.</summary>
    private async Task CorrerAsync(
        Func<Action<string>, CancellationToken, Task<RespuestaAsistente>> consulta)
    {
        // Second guard because AbrirEnlace and Autorizar also call in; _ocupado is set before the
        // first await, so two clicks on the UI thread cannot start two queries.
        if (_ocupado) return;

        _ocupado = true;
        // Captured before any await; every later write compares it with _turno, so a reset during
        // the query discards both the result and any error message of the old turn.
        int miTurno = _turno;
        HabilitarCaptura(false);

        // Cancela lo que siga corriendo antes de arrancar el nuevo.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        void AlLlegarFragmento(string delta)
        {
            void Aplicar()
            {
                // Runs on the UI thread, possibly after the turn ended: a fragment that arrives
                // once the form is disposed or «Nueva conversación» bumped _turno is dropped, so
                // it never lands in the new transcript.
                if (IsDisposed || miTurno != _turno) return;
                _conversacion.Fragmento(delta);
                AlFinal();
            }
            // El servicio avisa el texto sobre la marcha; el streaming llega desde un hilo
            // de trabajo y hay que llevarlo al de la interfaz antes de tocar el editor.
            if (IsDisposed) return;
            // BeginInvoke rather than Invoke, so the worker thread streaming tokens never blocks
            // waiting on the UI thread.
            if (InvokeRequired) BeginInvoke((Action)Aplicar);
            else Aplicar();
        }

        try
        {
            var r = await consulta(AlLlegarFragmento, token);
            if (!IsDisposed && miTurno == _turno) Mostrar(r);
        }
        catch (Exception ex)
        {
            if (!IsDisposed && miTurno == _turno)
            {
                _conversacion.Zaltanex($"Ocurrió un error: {ex.Message}");
                AlFinal();
            }
        }
        finally
        {
            // Released in finally so an exception or cancellation never leaves input disabled;
            // controls are touched only if the form still exists.
            _ocupado = false;
            if (!IsDisposed)
            {
                HabilitarCaptura(true);
                _input.Focus();
            }
        }
    }

    private void Mostrar(RespuestaAsistente r)
    {
        // Acción sobre el sistema: nunca la ejecuta el servicio. El texto que la
        // acompañe salió por streaming; se cierra el renglón y se ejecuta con su
        // confirmación.
        if (r.Accion != null)
        {
            // With an action there is no source suffix, links or detail table; only the streamed
            // line is closed before the confirmation dialog appears.
            _conversacion.TerminarEscritura();
            ManejarAccion(r.Accion);
            AlFinal();
            return;
        }

        // The source suffix is shown only on success and when a tool name exists, e.g. "
        // (fuente: SaldoCliente)"; a failed call shows the text alone.
        string sufijo = string.IsNullOrEmpty(r.Herramienta) || !r.Exito ? "" : $"   (fuente: {r.Herramienta})";
        // Si la respuesta llegó por streaming, el renglón ya tiene el texto: solo se
        // completa con el sufijo y los enlaces. Si no, se escribe de una vez.
        if (_conversacion.ZaltanexEscribiendo)
            _conversacion.TerminarEscritura(sufijo, r.Enlaces);
        else
            _conversacion.Zaltanex(r.Texto + sufijo, r.Enlaces);

        if (r.Autorizacion != null)
            _conversacion.Autorizacion(r.Autorizacion);

        MostrarDetalle(r.Detalle);
        AlFinal();
    }

    private void MostrarDetalle(DataTable? t)
    {
        _grid.DataSource = t;
        if (t == null) { _view.Columns.Clear(); return; }
        PresentarDetalle(_view);
        // Only a non-empty table becomes the export target; an empty result keeps the previous
        // _ultimaTabla, while null (new conversation) clears the grid columns.
        if (t.Rows.Count > 0)
        {
            _view.BestFitColumns();
            _ultimaTabla = t;
        }
    }

    /// <summary>
    /// Vista del detalle: genera las columnas y les aplica el formato por naturaleza y
    /// los títulos de piezas de las estadísticas.
    /// </summary>
    internal static void PresentarDetalle(GridView view)
    {
        view.PopulateColumns();
        GridViewHelper.AplicarFormatoPorNaturaleza(view);
        TopArticulosEstadisticaSql.TitularPiezas(view);
    }

    private void HabilitarCaptura(bool si)
    {
        _input.Enabled = si;
        _btnSend.Enabled = si;
        _btnResumen.Enabled = si;
    }

    private void AlFinal()
    {
        try
        {
            // Scrolling failures are logged only; they must not stop a response from being shown.
            _chat.Document.CaretPosition = _chat.Document.Range.End;
            _chat.ScrollToCaret();
        }
        catch (Exception ex) { AppLogger.Debug($"[FrmAsistente] desplazar: {ex.Message}"); }
    }

    // --- hiperenlaces: lo que el clic encadena ------------------------------------

    /// <summary>
    /// Abre el estado de cuenta / la venta / la ficha del enlace tocado, con la
    /// pantalla que el resto del sistema usa para el mismo registro y con sus
    /// permisos.
    /// </summary>
    private async void AbrirEnlace(EnlaceSugerido enlace)
    {
        // El saldo de un cliente y el detalle de una venta se consultan aquí mismo,
        // en el chat, como un turno más de la conversación.
        var consulta = enlace.Destino switch
        {
            DestinoEnlace.ConsultarSaldoCliente => ("SaldoCliente",   "idCliente"),
            DestinoEnlace.ConsultarFactura => ("ExplicarFactura", "idFactura"),
            _ => ((string, string)?)null
        };
        // Balance and invoice links become a direct query in the chat and need a free turn; other
        // destinations open a separate window even while a query runs.
        if (consulta is { } c)
        {
            if (_ocupado) return;
            _conversacion.Usuario(enlace.Texto);
            AlFinal();
            // Key comparison is case-insensitive; the id is written with invariant culture so no
            // locale grouping or sign format reaches the service.
            var pars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [c.Item2] = enlace.Id.ToString(CultureInfo.InvariantCulture)
            };
            await CorrerAsync((onToken, ct) => _svc.ConsultarDirectoAsync(
                c.Item1, pars, enlace.Texto, onToken, ct));
            return;
        }

        // El resto abre la pantalla del registro como ventana aparte.
        try
        {
            if (!AbrirEnlaceAsistente.Abrir(this, enlace))
            {
                _conversacion.Zaltanex("Ese enlace todavía no abre ninguna pantalla desde aquí.");
                AlFinal();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[FrmAsistente] enlace {enlace.Destino}: {ex}");
            _conversacion.Zaltanex("No pude abrir esa pantalla: " + ex.Message);
            AlFinal();
        }
    }

    // --- autorizar una consulta que lo pide ---------------------------------------

    /// <summary>
    /// La pregunta no se negó: choca con un permiso sensible. Se pide la autorización
    /// de un supervisor y, si la acredita, se ejecuta la consulta pendiente.
    /// </summary>
    private async void Autorizar(AutorizacionPendiente a)
    {
        if (_ocupado) return;

        // If the supervisor does not grant the permission, nothing is sent to the service and the
        // pending query is not run.
        if (!RoleGuard.RequirePermission(this, a.Permiso, a.ParaQue))
        {
            _conversacion.Zaltanex("Sin la autorización no consulté nada.");
            AlFinal();
            return;
        }

        _conversacion.Usuario(a.Pregunta + " (con la autorización de un supervisor)");
        AlFinal();
        await CorrerAsync((onToken, ct) => _svc.EjecutarAutorizadoAsync(a, onToken, ct));
    }

    // --- manejo de la acción: nunca ejecuta código; siempre confirma ------

    private void ManejarAccion(AccionPropuesta accion)
    {
        switch (accion.Nombre)
        {
            case "AbrirModulo":
            {
                // A missing "modulo" parameter and a blank one are treated alike: the user is
                // asked which module instead of being shown a confirmation.
                accion.Parametros.TryGetValue("modulo", out string? mod);
                mod = (mod ?? "").Trim();
                if (string.IsNullOrWhiteSpace(mod))
                {
                    _conversacion.Zaltanex("¿Qué módulo desea abrir?");
                    return;
                }
                if (!Confirmar($"¿Abrir el módulo \"{mod}\"?"))
                {
                    _conversacion.Zaltanex("Acción cancelada.");
                    return;
                }
                EjecutarAbrirModulo(mod);
                break;
            }

            case "ExportarResultado":
            {
                // Export needs a prior query with rows; the row count goes in the confirmation
                // text so the user sees how much will be written.
                if (_ultimaTabla == null || _ultimaTabla.Rows.Count == 0)
                {
                    _conversacion.Zaltanex("No hay una tabla reciente para exportar. Primero haga una consulta.");
                    return;
                }
                if (!Confirmar($"¿Exportar la última consulta ({_ultimaTabla.Rows.Count} fila[s]) a un archivo CSV?"))
                {
                    _conversacion.Zaltanex("Acción cancelada.");
                    return;
                }
                ExportarTabla(_ultimaTabla);
                break;
            }

            default:
                _conversacion.Zaltanex("No reconozco esa acción.");
                break;
        }
    }

    private bool Confirmar(string texto) =>
        XtraMessageBox.Show(this, texto, "Confirmar acción",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>
    /// Pide a la forma principal que abra el módulo (reusa su menú, permisos y sus
    /// etiquetas exactas, sin hardcodear formularios). Solo se alcanza con el botón
    /// "Sí" de la confirmación, y la acción la posee la forma principal.
    /// </summary>
    private void EjecutarAbrirModulo(string mod)
    {
        // Localiza la forma principal abierta.
        var shell = Application.OpenForms.OfType<AccordionShellForm>().FirstOrDefault();
        if (shell == null)
        {
            _conversacion.Zaltanex("No pude acceder al menú principal.");
            return;
        }
        // Checked before the "Abriendo" message so an unknown name gets a reply instead of closing
        // the chat.
        if (!shell.ExisteModulo(mod))
        {
            _conversacion.Zaltanex($"No encontré el módulo \"{mod}\" en el menú. Revise el nombre (tal como aparece en el menú).");
            return;
        }

        _conversacion.Zaltanex($"Abriendo \"{mod}\"…");

        // The form closes right after queuing; the module opens on the main form's next message
        // loop cycle, once this form is gone.
        var shellLocal   = shell;
        var formNameLocal = mod;

        // Se cierra primero y la acción corre en el ciclo siguiente, ya sobre el
        // formulario principal.
        shellLocal.BeginInvoke((Action)(() => { shellLocal.AbrirModuloPorNombre(formNameLocal); }));
        Close();
    }

    private void ExportarTabla(DataTable dt)
    {
        using var sfd = new SaveFileDialog
        {
            Title = "Exportar resultado",
            Filter = "CSV (Excel) (*.csv)|*.csv",
            FileName = $"asistente_{HorarioSistema.Ahora().ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture)}.csv",
        };

        if (sfd.ShowDialog(this) != DialogResult.OK)
        {
            _conversacion.Zaltanex("Exportación cancelada.");
            return;
        }

        try
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => CsvCampo(c.ColumnName))));
            foreach (DataRow row in dt.Rows)
                sb.AppendLine(string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => CsvCampo(row[c]?.ToString() ?? ""))));

            // UTF-8 with BOM so Excel detects the encoding and keeps accented characters when
            // opening the CSV.
            File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true));
            _conversacion.Zaltanex($"Exportado a: {sfd.FileName}");
            // Opening the file afterwards is best effort; the export already succeeded, so failing
            // to launch it is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true }); }
            catch { /* ignorar si no se puede abrir */ }
        }
        catch (Exception ex)
        {
            _conversacion.Zaltanex("No se pudo exportar: " + ex.Message);
        }
    }

    /// <summary>
    /// Quoting per CSV convention: a field with a comma, quote or line break is quoted and inner
    /// quotes doubled, e.g. a"b,c becomes "a""b,c".
    /// </summary>
    private static string CsvCampo(string s) =>
        s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r')
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
}
