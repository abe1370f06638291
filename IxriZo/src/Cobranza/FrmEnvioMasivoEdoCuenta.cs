/*
 * Runs a bulk e-mail send of account statements for the clients matching the given filter, and
 * lists each client's outcome in a grid. On load, a background check decides whether to reveal the
 * client-type column. Pressing start checks the mail settings, loads the mail config, then awaits
 * the service's bulk send. That send reports progress through a callback that updates the status
 * label, counter and bar. Results are copied into a list bound to the grid. A cancellation source
 * shared by the cancel button and the closing handler stops the run, and _procesando blocks a
 * second start and makes closing ask first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Cobranza;

/// <summary>
/// Envío masivo de estados de cuenta: recorre los clientes del filtro y envía a cada uno su estado de cuenta
/// en PDF por correo, mostrando el avance y un resumen de correos enviados / no enviados. Usa
/// <see cref="CobranzaService.EnvioMasivoAsync"/>. El envío se puede cancelar.
///
/// La columna «Tipo de cliente» de la lista de resultados sólo se muestra si
/// <see cref="TipoClienteReporte.Disponible"/> da verdadero; si no, el grid queda con sus columnas de siempre.
/// El filtro por tipo de cliente llega ya resuelto en <see cref="FiltroEstadoCuenta.TipoCliente"/>; con él el
/// lote sólo reparte a los clientes de ese tipo.
/// </summary>
public sealed class FrmEnvioMasivoEdoCuenta : XtraForm
{
    private readonly CobranzaService _svc;
    private readonly FiltroEstadoCuenta _filtro;
    /// <summary>
    /// Bound directly as the grid's DataSource; a plain List raises no change notifications, so
    /// every Clear or AddRange is followed by RefreshDataSource.
    /// </summary>
    private readonly List<ResultadoEnvioCorreo> _resultados = new();
    /// <summary>
    /// Replaced at each start so a previous cancellation does not carry into the new run; the
    /// cancel button and the closing handler both cancel whichever instance is current.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// True from the start click until its finally block; it blocks a second start and makes
    /// FormClosing ask before closing.
    /// </summary>
    private bool _procesando;
    /// <summary>
    /// Set once the operator confirms closing during a run, so a later FormClosing in the same run
    /// cancels without asking again; reset at each start.
    /// </summary>
    private bool _cierreConfirmado;

    private IContainer? components;
    private TableLayoutPanel tlpEstado;
    private LabelControl lblEstado;
    private ProgressBarControl progressBar;
    private LabelControl lblContador;
    private GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView view;
    private GridColumn colNombreCliente;
    private GridColumn colTipoCliente;
    private GridColumn colEmail;
    private GridColumn colEnviado;
    private GridColumn colError;
    private FlowLayoutPanel flpBotones;
    private SimpleButton btnIniciar;
    private SimpleButton btnCancelar;
    private SimpleButton btnCerrar;

    public FrmEnvioMasivoEdoCuenta(CobranzaService svc, FiltroEstadoCuenta filtro)
    {
        InitializeComponent();
        _svc = svc;
        _filtro = filtro;
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // El mensaje inicial, consistente con el filtro que entra: el operador debe ver, antes de arrancar,
        // sobre qué clientes corre el lote.
        string alcance = _filtro.TipoCliente == null
            ? ""
            : _filtro.TipoCliente.Length == 0
                ? " (solo clientes sin tipo)"
                : $" (solo clientes de tipo «{_filtro.TipoCliente}»)";
        Estado($"Presione «Iniciar envío» para comenzar el envío masivo{alcance}.");

        view.Appearance.EvenRow.BackColor = TemaTouch.FilaAlterna;

        flpBotones.BackColor = TemaTouch.Fondo;

        grid.DataSource = _resultados;
    }

    private async void FrmEnvioMasivoEdoCuenta_Load(object? sender, EventArgs e)
    {
        // Sin la columna de tipo en la base de datos, el grid queda con las columnas de siempre.
        try
        {
            // Evaluated on the thread pool so the form stays responsive; IsDisposed is checked
            // after the await because the form may have closed meanwhile.
            bool disponible = await Task.Run(() => TipoClienteReporte.Disponible);
            if (IsDisposed || !disponible)
            {
                return;
            }

            colTipoCliente.Caption = "Tipo de cliente";
            colTipoCliente.OptionsColumn.ShowInCustomizationForm = true;
            // Places the hidden designer column right after the client name, ahead of the e-mail
            // column.
            colTipoCliente.VisibleIndex = 1;
            TipoClienteReporte.PrepararGrid(view, false, "TipoCliente");
        }
        catch (Exception ex)
        {
            // Errors are shown only if the form is still open, since showing a dialog owned by a
            // disposed form would fail.
            if (!IsDisposed)
            {
                ErroresUi.Mostrar(this, "FrmEnvioMasivoEdoCuenta.Load", "No se pudo preparar la lista de resultados del envío.", ex);
            }
        }
    }

    /// <summary>
    /// Colorea las filas de la lista de resultados: verde suave para los enviados, rojo para los clientes a
    /// los que el envío no llegó con un error registrado.
    /// </summary>
    private void View_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
    {
        // Rows not backed by a result object keep the default appearance.
        if (view.GetRow(e.RowHandle) is not ResultadoEnvioCorreo r)
        {
            return;
        }

        // Sent gives the good color; not sent with error text gives the bad color; not sent
        // without error text gets no color and keeps the alternating row background.
        Color? color = r.Enviado ? ColorSemantico.Bueno
            : !string.IsNullOrEmpty(r.Error) ? ColorSemantico.Malo
            : null;
        if (color is null)
        {
            return;
        }

        var (suave, texto) = ColorSemantico.Suave(color.Value);
        e.Appearance.BackColor = suave;
        e.Appearance.ForeColor = texto;
    }

    private async void BtnIniciar_Click(object? sender, EventArgs e)
    {
        if (_procesando)
        {
            return;
        }

        _procesando = true;
        _cierreConfirmado = false;
        btnIniciar.Enabled = false;
        btnCancelar.Enabled = true;
        // Earlier results are cleared before the run, so the grid only ever shows the current run.
        _resultados.Clear();
        grid.RefreshDataSource();
        _cts = new CancellationTokenSource();
        progressBar.EditValue = 0;
        lblContador.Text = "0 / 0";

        Estado("Revisando la configuración de correo…");
        bool envioIniciado = false;
        try
        {
            (bool valida, string mensaje) = await Task.Run(() =>
                (CorreoService.HayConfiguracionValida(out string msg), msg));
            if (IsDisposed)
            {
                return;
            }

            if (!valida)
            {
                Estado(mensaje, ColorSemantico.Malo);
                return;
            }

            ConfigCorreo cfg = await Task.Run(() => _svc.ObtenerConfigCorreo());
            if (IsDisposed)
            {
                return;
            }

            // Created on the UI thread, so Progress posts each report back to it and the controls
            // can be touched directly. Example: 3 of 8 gives 37.5, which Math.Round turns into 38;
            // a total of 0 gives 0 instead of dividing by zero.
            var progreso = new Progress<(int procesados, int total, string nombreCliente)>(p =>
            {
                if (IsDisposed)
                {
                    return;
                }

                Estado(p.nombreCliente);
                lblContador.Text = $"{p.procesados} / {p.total}";
                int pct = p.total > 0 ? (int)Math.Round(p.procesados * 100.0 / p.total) : 0;
                progressBar.Properties.Maximum = 100;
                progressBar.EditValue = pct;
            });

            // Set just before the send, so any failure before this point is reported as "could not
            // start" and leaves the bar untouched.
            envioIniciado = true;
            List<ResultadoEnvioCorreo> resultados = await _svc.EnvioMasivoAsync(_filtro, cfg, progreso, _cts.Token);
            if (IsDisposed)
            {
                return;
            }

            _resultados.AddRange(resultados);
            grid.RefreshDataSource();
            view.BestFitColumns();

            int enviados = _resultados.Count(r => r.Enviado);
            int noEnviados = _resultados.Count(r => !r.Enviado);
            // The service can return normally after cancellation, with a partial list. The token
            // is checked first so a cancelled run is never reported as finished. noEnviados counts
            // every unsent row, with or without an error message.
            if (_cts.IsCancellationRequested)
            {
                // El envío se interrumpió a pedido del operador: un porcentaje parcial no debe quedar como si
                // hubiera terminado.
                Estado($"Envío cancelado. Enviados: {enviados}; no enviados: {noEnviados}.", ColorSemantico.Alerta);
            }
            else if (_resultados.Count == 0)
            {
                // Todos los clientes del filtro están al corriente: hubo repaso, no envíos.
                Estado("Ningún cliente del filtro tiene saldo pendiente: no se envió ningún estado de cuenta.",
                    ColorSemantico.Neutro);
            }
            else
            {
                Estado($"Envío terminado. Enviados: {enviados}; no enviados: {noEnviados}." +
                       (noEnviados > 0 ? " Revise el detalle de los no enviados en la lista." : ""),
                    noEnviados > 0 ? ColorSemantico.Alerta : ColorSemantico.Bueno);
            }
        }
        catch (OperationCanceledException)
        {
            // Los estados de cuenta que ya salieron antes de cancelar no aparecen en la lista: el resultado
            // parcial no se devuelve.
            if (IsDisposed)
            {
                return;
            }

            Estado("Envío cancelado. Los estados de cuenta que ya salieron antes de cancelar no aparecen en la lista.",
                ColorSemantico.Alerta);
            // Redraws the grid, which stays empty because the list was cleared at start and
            // nothing was added.
            grid.RefreshDataSource();
        }
        catch (Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }

            // Mostrar shows the error and returns a folio, which is repeated in the status line so
            // the operator can cite it.
            string folio = ErroresUi.Mostrar(this, "FrmEnvioMasivoEdoCuenta.Enviar",
                envioIniciado
                    ? "El envío de los estados de cuenta se interrumpió."
                    : "No se pudo iniciar el envío.",
                ex);
            Estado(
                (envioIniciado
                    ? "El envío se interrumpió (folio " + folio + "). Los estados de cuenta que ya salieron no aparecen en la lista."
                    : "No se pudo iniciar el envío (folio " + folio + ")."),
                ColorSemantico.Malo);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so a new start is always
            // possible afterwards.
            _procesando = false;
            if (!IsDisposed)
            {
                btnIniciar.Enabled = true;
                btnCancelar.Enabled = false;
                // Al terminar la barra queda llena; si el envío nunca arrancó se deja como estaba.
                if (envioIniciado)
                {
                    progressBar.EditValue = 100;
                }
            }
        }
    }

    /// <summary>
    /// Only signals the token; the awaiting start handler notices it and re-enables the buttons in
    /// its finally block. Disabling here prevents repeated presses.
    /// </summary>
    private void BtnCancelar_Click(object? sender, EventArgs e)
    {
        _cts.Cancel();
        btnCancelar.Enabled = false;
    }

    /// <summary>
    /// Goes through FormClosing, which asks for confirmation while a run is in progress; Esc does
    /// the same because this button is the form's CancelButton.
    /// </summary>
    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    private void FrmEnvioMasivoEdoCuenta_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // With no run in progress the form closes without any prompt.
        if (!_procesando)
        {
            return;
        }

        // El envío está en curso: si el cierre lo pide el operador o el código, se pregunta antes de
        // interrumpirlo; los demás motivos de cierre cancelan el envío sin preguntar.
        if ((e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.None) && !_cierreConfirmado)
        {
            // The default button is No, so pressing Enter by mistake keeps the send running.
            if (XtraMessageBox.Show(
                    this,
                    "El envío está en curso. ¿Desea cancelarlo y cerrar la ventana?",
                    "Confirmar cierre",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            _cierreConfirmado = true;
        }

        // Cancels the run before the form goes away; the start handler then sees IsDisposed after
        // its await and returns without touching controls.
        _cts.Cancel();
    }

    /// <summary>
    /// With no color, UseForeColor is switched off so the label falls back to its default color
    /// instead of keeping the previous run's color.
    /// </summary>
    private void Estado(string texto, Color? color = null)
    {
        lblEstado.Text = texto;
        if (color is not null)
        {
            lblEstado.Appearance.ForeColor = color.Value;
            lblEstado.Appearance.Options.UseForeColor = true;
        }
        else
        {
            lblEstado.Appearance.Options.UseForeColor = false;
        }
    }

    /// <summary>
    /// Disposes the designer container along with the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout. colTipoCliente is created without Visible and hidden from the customization
    /// form; the Load handler is the only place that reveals it.
    /// </summary>
    private void InitializeComponent()
    {
        tlpEstado = new System.Windows.Forms.TableLayoutPanel();
        lblEstado = new DevExpress.XtraEditors.LabelControl();
        progressBar = new DevExpress.XtraEditors.ProgressBarControl();
        lblContador = new DevExpress.XtraEditors.LabelControl();
        grid = new DevExpress.XtraGrid.GridControl();
        view = new DevExpress.XtraGrid.Views.Grid.GridView();
        colNombreCliente = new DevExpress.XtraGrid.Columns.GridColumn();
        colTipoCliente = new DevExpress.XtraGrid.Columns.GridColumn();
        colEmail = new DevExpress.XtraGrid.Columns.GridColumn();
        colEnviado = new DevExpress.XtraGrid.Columns.GridColumn();
        colError = new DevExpress.XtraGrid.Columns.GridColumn();
        flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnIniciar = new DevExpress.XtraEditors.SimpleButton();
        btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)progressBar.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        tlpEstado.SuspendLayout();
        flpBotones.SuspendLayout();
        SuspendLayout();
        // 
        // tlpEstado
        // 
        tlpEstado.AutoSize = true;
        tlpEstado.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpEstado.ColumnCount = 2;
        tlpEstado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize, 100F));
        tlpEstado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpEstado.Controls.Add(lblEstado, 0, 0);
        tlpEstado.Controls.Add(progressBar, 0, 1);
        tlpEstado.Controls.Add(lblContador, 1, 1);
        tlpEstado.Dock = System.Windows.Forms.DockStyle.Top;
        tlpEstado.Name = "tlpEstado";
        tlpEstado.Padding = new System.Windows.Forms.Padding(10, 8, 10, 4);
        tlpEstado.RowCount = 2;
        tlpEstado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 44F));
        tlpEstado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpEstado.TabIndex = 0;
        // 
        // lblEstado
        // 
        lblEstado.Appearance.FontSizeDelta = 1;
        lblEstado.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblEstado.Appearance.Options.UseFont = true;
        lblEstado.Appearance.Options.UseTextOptions = true;
        lblEstado.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        tlpEstado.SetColumnSpan(lblEstado, 2);
        lblEstado.Dock = System.Windows.Forms.DockStyle.Fill;
        lblEstado.Name = "lblEstado";
        lblEstado.TabIndex = 0;
        lblEstado.Text = "Presione «Iniciar envío» para comenzar el envío masivo.";
        // 
        // progressBar
        // 
        progressBar.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        progressBar.Name = "progressBar";
        progressBar.Properties.ProgressViewStyle = DevExpress.XtraEditors.Controls.ProgressViewStyle.Broken;
        progressBar.Size = new System.Drawing.Size(650, 22);
        progressBar.TabIndex = 1;
        // 
        // lblContador
        // 
        lblContador.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblContador.Margin = new System.Windows.Forms.Padding(8, 3, 3, 3);
        lblContador.Name = "lblContador";
        lblContador.TabIndex = 2;
        lblContador.Text = "0 / 0";
        // 
        // grid
        // 
        grid.Dock = System.Windows.Forms.DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 1;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        // 
        // view
        // 
        view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colNombreCliente, colTipoCliente, colEmail, colEnviado, colError });
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ColumnAutoWidth = false;
        view.OptionsView.EnableAppearanceEvenRow = true;
        view.OptionsView.ShowGroupPanel = false;
        view.RowHeight = 22;
        view.CustomDrawCell += View_CustomDrawCell;
        // 
        // colNombreCliente
        // 
        colNombreCliente.Caption = "Cliente";
        colNombreCliente.FieldName = "NombreCliente";
        colNombreCliente.Name = "colNombreCliente";
        colNombreCliente.Visible = true;
        colNombreCliente.VisibleIndex = 0;
        colNombreCliente.Width = 200;
        // 
        // colTipoCliente
        // 
        colTipoCliente.Caption = "Tipo de cliente";
        colTipoCliente.FieldName = "TipoCliente";
        colTipoCliente.Name = "colTipoCliente";
        colTipoCliente.OptionsColumn.ShowInCustomizationForm = false;
        colTipoCliente.Width = 140;
        // 
        // colEmail
        // 
        colEmail.Caption = "Correo";
        colEmail.FieldName = "Email";
        colEmail.Name = "colEmail";
        colEmail.Visible = true;
        colEmail.VisibleIndex = 1;
        colEmail.Width = 220;
        // 
        // colEnviado
        // 
        colEnviado.Caption = "Enviado";
        colEnviado.FieldName = "Enviado";
        colEnviado.Name = "colEnviado";
        colEnviado.Visible = true;
        colEnviado.VisibleIndex = 2;
        colEnviado.Width = 60;
        // 
        // colError
        // 
        colError.Caption = "Error / Detalle";
        colError.FieldName = "Error";
        colError.Name = "colError";
        colError.Visible = true;
        colError.VisibleIndex = 3;
        colError.Width = 240;
        // 
        // flpBotones
        // 
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnIniciar);
        flpBotones.Controls.Add(btnCancelar);
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new System.Windows.Forms.Padding(5, 6, 5, 6);
        flpBotones.TabIndex = 2;
        // 
        // btnIniciar
        // 
        btnIniciar.Name = "btnIniciar";
        btnIniciar.Size = new System.Drawing.Size(120, 30);
        btnIniciar.TabIndex = 0;
        btnIniciar.Text = "Iniciar envío";
        btnIniciar.Click += BtnIniciar_Click;
        // 
        // btnCancelar
        // 
        btnCancelar.Enabled = false;
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(120, 30);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar envío";
        btnCancelar.Click += BtnCancelar_Click;
        // 
        // btnCerrar
        // 
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(90, 30);
        btnCerrar.TabIndex = 2;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += BtnCerrar_Click;
        // 
        // FrmEnvioMasivoEdoCuenta
        // 
        CancelButton = btnCerrar;
        ClientSize = new System.Drawing.Size(764, 501);
        Controls.Add(grid);
        Controls.Add(tlpEstado);
        Controls.Add(flpBotones);
        MinimumSize = new System.Drawing.Size(640, 440);
        Name = "FrmEnvioMasivoEdoCuenta";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Envío masivo de estados de cuenta";
        FormClosing += FrmEnvioMasivoEdoCuenta_FormClosing;
        Load += FrmEnvioMasivoEdoCuenta_Load;
        ((System.ComponentModel.ISupportInitialize)progressBar.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        tlpEstado.ResumeLayout(false);
        tlpEstado.PerformLayout();
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
