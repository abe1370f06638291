using System.Diagnostics;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Configuracion;

/// <summary>
/// Ventana de espera que se muestra <b>solo si la preparación inicial se está tardando</b>
/// (<see cref="MsAntesDeAparecer"/> ms; la arranca un temporizador de la propia ventana, en el hilo
/// de UI, así que no depende del hilo del trabajo).
/// <para>
/// Si el trabajo termina antes de ese plazo <b>no se muestra nada</b>: el operador no ve ni un destello.
/// </para>
/// </summary>
internal sealed class ProgresoArranque : XtraForm
{
    /// <summary>
    /// Tiempo de gracia: si la preparación termina antes, nunca se ve la ventana.
    /// </summary>
    private const int MsAntesDeAparecer = 800;
    /// <summary>
    /// Completion of this task is what closes the window. The heartbeat only watches it and never
    /// waits on it.
    /// </summary>
    private readonly Task _trabajo;
    /// <summary>
    /// Starts when the window is constructed, before ShowDialog. So the 800 ms grace period and the
    /// elapsed time shown both count from creation.
    /// </summary>
    private readonly Stopwatch _reloj = Stopwatch.StartNew();

    private ProgresoArranque(string titulo, Task trabajo)
    {
        _trabajo = trabajo;
        InitializeComponent();
        ConfigurarUi(titulo);
    }

    private void ConfigurarUi(string titulo)
    {
        lblTitulo.Text = titulo;
        lblTiempo.Appearance.ForeColor = TemaTouch.TextoTenue;
        lblTiempo.Appearance.Options.UseForeColor = true;
    }

    /// <summary>Arranca el latido cuando la ventana ya está lista para mostrarse.</summary>
    private void ProgresoArranque_Load(object? sender, EventArgs e)
    {
        tmrLatido.Start();
    }

    private void TmrLatido_Tick(object? sender, EventArgs e)
    {
        // Checked before the visibility rule. A task that finishes within the grace period closes
        // the window while Opacity is still 0, so it is never seen.
        if (_trabajo.IsCompleted)
        {
            tmrLatido.Stop();
            Close();
            return;
        }
        // Opacity 0 doubles as the "not shown yet" flag. With a 150 ms tick the window appears
        // between about 800 and 950 ms after creation.
        if (Opacity == 0 && _reloj.ElapsedMilliseconds >= MsAntesDeAparecer)
        {
            // En ese registro queda la causa probable si el cliente reporta el cuelgue otra vez.
            Opacity = 1;
            AppLogger.Info("[Arranque] la preparación se está tardando; se muestra la ventana de espera.");
        }
        // Only a visible window has its elapsed-time text refreshed.
        if (Opacity > 0)
        {
            // Sin latido visible, un operador asume que el sistema se colgó y fuerza el cierre.
            lblTiempo.Text = $"Tiempo transcurrido: {_reloj.Elapsed:mm\\:ss}. No cierre ni vuelva a abrir IxriZo.";
        }
    }

    private void Etapa(string texto)
    {
        // Called from the worker thread. Before the handle exists BeginInvoke would throw, so
        // stages reported that early reach only the log.
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            // BeginInvoke does not block the worker on the UI thread. Only the label text shows;
            // the worker keeps running.
            if (InvokeRequired) BeginInvoke(new Action(() => lblEtapa.Text = texto));
            else lblEtapa.Text = texto;
        }
        catch (Exception ex) { AppLogger.Debug($"[ProgresoArranque] {ex.Message}"); }
    }

    /// <summary>
    /// Corre <paramref name="trabajo"/> en un hilo y no devuelve el control hasta que termina,
    /// mostrando <see cref="ProgresoArranque"/> si la espera pasa de <see cref="MsAntesDeAparecer"/>.
    /// Si <paramref name="trabajo"/> lanza, la excepción se anota en el registro y no se propaga.
    /// </summary>
    public static void Ejecutar(string titulo, Action<Action<string>> trabajo)
    {
        var total = Stopwatch.StartNew();
        long msEtapaAnterior = 0;
        string etapaActual = "(inicio)";
        ProgresoArranque? frm = null;
        // Logs how long the previous stage lasted before recording the new one. Stages at 0 and
        // 1200 ms log "(inicio): 1200 ms → texto".
        void Medir(string texto)
        {
            var ahora = total.ElapsedMilliseconds;
            AppLogger.Info($"[Arranque] {etapaActual}: {ahora - msEtapaAnterior} ms  →  {texto}");
            msEtapaAnterior = ahora;
            etapaActual = texto;
        }
        void Etapa(string texto)
        {
            Medir(texto);
            // frm is still null until the window is built. Stages reported before then are
            // measured and logged but not shown.
            frm?.Etapa(texto);
        }

        Task? tarea = null;
        try
        {
            // El error del trabajo se recoge dentro de la tarea y solo se anota en el registro.
            tarea = Task.Run(() =>
            {
                try { trabajo(Etapa); }
                catch (Exception ex) { AppLogger.Error("[ProgresoArranque] el trabajo de arranque falló", ex); }
            });

            // El temporizador de la ventana arranca en su Load.
            frm = new ProgresoArranque(titulo, tarea);

            // Returns only after the heartbeat's Close, once the task has completed.
            frm.ShowDialog();   // vuelve solo después del Close del latido, cuando la tarea terminó
            // The task swallows its own exceptions, so this only guarantees completion before the
            // final timing is logged.
            tarea.Wait();
            Medir("(fin)");
            total.Stop();
            AppLogger.Info($"[Arranque] preparación de la base terminada en {total.Elapsed.TotalSeconds:N1} s.");
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[ProgresoArranque] sin ventana de espera: {ex.Message}");
            // Sin ventana hay que esperar igual el trabajo; si ni siquiera arrancó, se corre aquí.
            try
            {
                // If the task already started, it is waited for rather than run a second time.
                if (tarea != null) tarea.Wait();
                else trabajo(t => Medir(t)); // último recurso: sincrónico
            }
            catch (Exception inner)
            {
                AppLogger.Error("[ProgresoArranque] el trabajo de arranque falló", inner);
            }
        }
        finally
        {
            // Runs on both paths. A failure while disposing is logged and never masks the work's
            // outcome.
            try { frm?.Dispose(); } catch (Exception ex) { AppLogger.Debug($"[ProgresoArranque] {ex.Message}"); }
        }
    }

    /// <summary>Liberar la ventana de espera de arranque</summary>
    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
        }

        base.Dispose(disposing);
    }

    #region Diseñador

    /// <summary>
    /// Diseñador de la ventana de espera de arranque
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        tmrLatido = new System.Windows.Forms.Timer(components);
        tlpRaiz = new TableLayoutPanel();
        lblTitulo = new LabelControl();
        lblEtapa = new LabelControl();
        barra = new DevExpress.XtraEditors.MarqueeProgressBarControl();
        lblTiempo = new LabelControl();
        tlpRaiz.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)barra.Properties).BeginInit();
        SuspendLayout();
        // 
        // tmrLatido
        // 
        tmrLatido.Interval = 150;
        tmrLatido.Tick += TmrLatido_Tick;
        // 
        // tlpRaiz
        // 
        tlpRaiz.ColumnCount = 1;
        tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpRaiz.Controls.Add(lblTitulo, 0, 0);
        tlpRaiz.Controls.Add(lblEtapa, 0, 1);
        tlpRaiz.Controls.Add(barra, 0, 2);
        tlpRaiz.Controls.Add(lblTiempo, 0, 3);
        tlpRaiz.Dock = DockStyle.Fill;
        tlpRaiz.Name = "tlpRaiz";
        tlpRaiz.Padding = new Padding(21, 14, 21, 8);
        tlpRaiz.RowCount = 4;
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
        tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpRaiz.Size = new Size(460, 150);
        tlpRaiz.TabIndex = 0;
        // 
        // lblTitulo
        // 
        lblTitulo.Appearance.FontSizeDelta = 2;
        lblTitulo.Appearance.FontStyleDelta = FontStyle.Bold;
        lblTitulo.Appearance.Options.UseFont = true;
        lblTitulo.Appearance.Options.UseTextOptions = true;
        lblTitulo.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
        lblTitulo.AutoSizeMode = LabelAutoSizeMode.Horizontal;
        lblTitulo.Dock = DockStyle.Fill;
        lblTitulo.Name = "lblTitulo";
        lblTitulo.Size = new Size(412, 24);
        lblTitulo.TabIndex = 0;
        lblTitulo.Text = "IxriZo está preparando el sistema";
        // 
        // lblEtapa
        // 
        lblEtapa.Appearance.Options.UseTextOptions = true;
        lblEtapa.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
        lblEtapa.AutoSizeMode = LabelAutoSizeMode.Horizontal;
        lblEtapa.Dock = DockStyle.Fill;
        lblEtapa.Name = "lblEtapa";
        lblEtapa.Size = new Size(412, 20);
        lblEtapa.TabIndex = 1;
        lblEtapa.Text = "Conectando con la base de datos…";
        // 
        // barra
        // 
        barra.Dock = DockStyle.Top;
        barra.Margin = new Padding(3, 5, 3, 3);
        barra.Name = "barra";
        barra.Size = new Size(412, 16);
        barra.TabIndex = 2;
        // 
        // lblTiempo
        // 
        lblTiempo.Appearance.Options.UseTextOptions = true;
        lblTiempo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
        lblTiempo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
        lblTiempo.AutoSizeMode = LabelAutoSizeMode.Horizontal;
        lblTiempo.Dock = DockStyle.Fill;
        lblTiempo.Name = "lblTiempo";
        lblTiempo.Size = new Size(412, 36);
        lblTiempo.TabIndex = 3;
        lblTiempo.Text = "No cierre ni vuelva a abrir IxriZo.";
        // 
        // ProgresoArranque
        // 
        ClientSize = new Size(460, 150);
        ControlBox = false;
        Controls.Add(tlpRaiz);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "ProgresoArranque";
        Opacity = 0D;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "IxriZo";
        Load += ProgresoArranque_Load;
        tlpRaiz.ResumeLayout(false);
        tlpRaiz.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)barra.Properties).EndInit();
        ResumeLayout(false);
    }

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Timer tmrLatido;
    private TableLayoutPanel tlpRaiz;
    private LabelControl lblTitulo;
    private LabelControl lblEtapa;
    private DevExpress.XtraEditors.MarqueeProgressBarControl barra;
    private LabelControl lblTiempo;

    #endregion Diseñador
}
