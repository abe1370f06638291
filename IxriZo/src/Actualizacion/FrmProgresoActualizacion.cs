/*
 * Modal dialog that streams the update ZIP to the given path and reports the outcome through
 * DialogResult, DescargaOk and Error. The download starts when the form is first shown and runs
 * under one cancellation token that the Cancel button trips. On cancel or failure the partial file
 * is deleted. The caller reads DescargaOk and Error after ShowDialog returns.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Actualizacion;

/// <summary>
/// Descarga del ZIP de la actualización con barra de progreso y, sobre todo, CANCELABLE.
///
/// El archivo se baja con HttpClient leyendo el Content-Length del servidor (o el tamaño que
/// trae el manifiesto), así que hay progreso real y el "Cancelar" de verdad se detiene.
/// </summary>
public sealed class FrmProgresoActualizacion : XtraForm
{
    private readonly InfoActualizacion _info;
    private readonly string _destZip;
    /// <summary>
    /// Shared by the request, the stream reads and the file writes, so one Cancel stops whichever
    /// step is running.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private System.ComponentModel.IContainer? components;
    private ProgressBarControl _bar;
    private LabelControl _lbl;
    private SimpleButton _btnCancelar;

    /// <summary>Indica si la descarga terminó completa.</summary>
    public bool DescargaOk { get; private set; }
    /// <summary>
    /// Null on success, "cancelado" after a user cancel, otherwise the exception message; the
    /// caller shows no error box for "cancelado".
    /// </summary>
    public string? Error { get; private set; }

    /// <summary>Ruta del ZIP descargado.</summary>
    public string RutaZip => _destZip;

    public FrmProgresoActualizacion(InfoActualizacion info, string destZip)
    {
        InitializeComponent();
        _info = info;
        _destZip = destZip;
        _lbl.Text = "Descargando la versión " + _info.Version + "…";
        _btnCancelar.Click += (_, _) =>
        {
            _cts.Cancel();
            // The dialog does not close here; it closes only when DescargarAsync catches the
            // cancellation and sets DialogResult.
            _btnCancelar.Enabled = false;
        };
        Shown += async (_, _) => await DescargarAsync();
    }

    private async Task DescargarAsync()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_destZip)!);
            // With no timeout, a slow but live download is never cut off; only Cancel stops it.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
            // instead of buffered in memory.
            using var resp = await http.GetAsync(_info.Url, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
            resp.EnsureSuccessStatusCode();

            // Falls back to the manifest size when the server sends no Content-Length; if both are
            // zero or less, the bar never moves.
            long total = resp.Content.Headers.ContentLength ?? _info.Size;
            using var src = await resp.Content.ReadAsStreamAsync(_cts.Token);
            using var dst = new FileStream(_destZip, FileMode.Create, FileAccess.Write, FileShare.None);

            var buf = new byte[81920];
            long leidos = 0;
            int ultimo = -1;
            int n;
            while ((n = await src.ReadAsync(buf.AsMemory(), _cts.Token)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), _cts.Token);
                leidos += n;
                if (total > 0)
                {
                    // Integer percent: 5,242,880 of 20,971,520 bytes gives 25. Reporting only when
                    // it changes keeps UI updates to about 101.
                    int pct = (int)(leidos * 100 / total);
                    if (pct != ultimo) { ultimo = pct; Reportar(pct, leidos, total); }
                }
            }
            DescargaOk = true;
            // Setting DialogResult closes the modal form, and ShowDialog returns to the caller.
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }
        catch (OperationCanceledException)
        {
            Error = "cancelado";
            TryDelete();
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            TryDelete();
            DialogResult = System.Windows.Forms.DialogResult.Abort;
        }
    }

    private void Reportar(int pct, long leidos, long total)
    {
        // Puede invocarse fuera del hilo de UI; el control vive en el UI.
        void aplicar()
        {
            _bar.EditValue = pct;
            _lbl.Text = $"Descargando la versión {_info.Version}…  {pct}%  ({leidos / 1048576}" +
                        $" / {total / 1048576} MB)";
        }
        if (IsDisposed) return;
        // BeginInvoke queues the update without blocking the download loop.
        if (InvokeRequired) BeginInvoke((Action)aplicar);
        else aplicar();
    }

    private void TryDelete()
    {
        try { if (File.Exists(_destZip)) File.Delete(_destZip); } catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        _bar = new ProgressBarControl();
        _lbl = new LabelControl();
        _btnCancelar = new SimpleButton();

        Text = "Actualización de IxriZo";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ControlBox = false;
        ClientSize = new Size(450, 132);

        _lbl.Location = new Point(16, 18);
        _lbl.AutoSizeMode = LabelAutoSizeMode.None;
        _lbl.Size = new Size(418, 40);
        Controls.Add(_lbl);

        _bar.Location = new Point(16, 64);
        _bar.Size = new Size(418, 22);
        _bar.Properties.Minimum = 0;
        _bar.Properties.Maximum = 100;
        _bar.Properties.ShowTitle = true;
        Controls.Add(_bar);

        _btnCancelar.Text = "Cancelar";
        _btnCancelar.Location = new Point(354, 96);
        _btnCancelar.Size = new Size(80, 26);
        Controls.Add(_btnCancelar);
    }
}
