/*
 * Modal dialog that runs one bank-terminal operation (a charge, a cancellation or a voucher
 * reprint) or a generic async job, showing a marquee and a cancel button while it waits. The
 * constructor sets the label text and wires the cancel button to the shared token source. OnShown
 * starts the work once the dialog is visible and stores the outcome in Resultado, or captures the
 * exception on the generic path. For charges and cancellations it records the operation through
 * CobroTerminal.RegistrarOperacion, then closes with OK or Abort. Esperar<T> wraps a generic job:
 * it shows the dialog, rethrows any captured failure to the caller, and returns the value plus the
 * cancel flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Core.Bancario;
using IxriZo.Helpers;

namespace IxriZo.Bancario;

/// <summary>
/// Ventana modal "Procesando pago en la terminal…" que muestra el POS mientras espera
/// la respuesta de la terminal bancaria.
/// </summary>
public sealed class FrmTerminalProcesando : XtraForm
{
    private readonly decimal _monto;
    private readonly string _orderId;
    private readonly OperacionTerminalModal _op;
    private readonly int? _idVenta;     // venta a ligar al registrar la operación
    private readonly string? _referencia;
    private readonly int? _meses;       // MSI/MCI elegido en el POS (nulo = compra normal)
    /// <summary>
    /// Shared by the cancel button and the running operation; it is disposed with the form.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set by the cancel click, or by an OperationCanceledException on the generic path. It decides
    /// whether a charge or cancellation is still recorded and what Esperar reports.
    /// </summary>
    private bool _canceladoUsuario;

    /// <summary>
    /// Trabajo genérico: en vez de operar con la terminal, el modal corre esta función
    /// pasándole el token de cancelación.
    /// </summary>
    private readonly Func<CancellationToken, Task>? _trabajo;
    /// <summary>
    /// Keeps the generic job's exception with its original stack so Esperar can rethrow it after
    /// ShowDialog returns.
    /// </summary>
    private System.Runtime.ExceptionServices.ExceptionDispatchInfo? _errorTrabajo;

    private LabelControl _lbl;
    private SimpleButton _btnCancelar;
    private MarqueeProgressBarControl marquee;

    /// <summary>Resultado de la operación. Si se canceló la espera, Aprobado=false.</summary>
    public ResultadoPago Resultado { get; private set; } =
        ResultadoPago.Rechazo("Sin respuesta de la terminal.");

    private readonly decimal _propina; // se pasa al cobro de NetPay

    public FrmTerminalProcesando(decimal monto, string orderId,
        OperacionTerminalModal op, int? idVenta = null, string? referencia = null, int? meses = null,
        decimal propina = 0)
    {
        InitializeComponent();
        _monto = monto;
        _orderId = orderId;
        _op = op;
        _idVenta = idVenta;
        _referencia = string.IsNullOrWhiteSpace(referencia) ? null : referencia.Trim();
        // For example, 1 or 0 becomes null (normal purchase), while 6 stays 6 and changes the
        // label to the instalment wording.
        _meses = meses is > 1 ? meses : null; // solo MSI/MCI (≥2); 1/nulo = compra normal
        // A negative tip is clamped to 0 before it reaches the NetPay charge.
        _propina = Math.Max(0m, propina);
        var verbo = _op switch
        {
            OperacionTerminalModal.Cancelacion => "Cancelando en la terminal…",
            OperacionTerminalModal.Reimpresion => "Reimprimiendo voucher…",
            _ => _meses is { } mm ? $"Procesando pago a {NetPayPromocion.Rotulo(mm)}…"
                                  : "Procesando pago en la terminal…",
        };
        _lbl.Text = $"{verbo}\nSiga las instrucciones en la terminal (inserte/acerque la tarjeta y teclee el NIP).";
        _lbl.Location = new System.Drawing.Point(20, 26);
        _lbl.AutoSizeMode = LabelAutoSizeMode.None;      // auto-sizeable + AutoSizeMode=None
        _lbl.Size = new System.Drawing.Size(400, 64);    // → wrap sin truncar
        // Reprints cannot be abandoned. The generic constructor makes the button visible again.
        _btnCancelar.Visible = _op != OperacionTerminalModal.Reimpresion;
        _btnCancelar.Click += (_, _) =>
        {
            _canceladoUsuario = true;
            _btnCancelar.Enabled = false;
            _lbl.Text = _trabajo != null
                ? "Se deja de esperar a la terminal…\nSi la operación llegó a la terminal, se aplica igual: vuelva a consultar su estatus."
                : "Cancelando la espera…\nEn un momento podrá reenviar la petición (verifique en la terminal si alcanzó a cobrar).";
            // Cancelling only signals the token. The dialog stays open until the awaited call in
            // OnShown returns or throws.
            try { _cts.Cancel(); } catch { /* ya cancelado */ }
        };
    }

    /// <summary>Constructor genérico: corre <paramref name="trabajo"/> mostrando el texto indicado.</summary>
    private FrmTerminalProcesando(string texto, Func<CancellationToken, Task> trabajo)
        : this(0, "", OperacionTerminalModal.Reimpresion)
    {
        // Chains to the main constructor with Reimpresion so the controls exist, then overrides
        // the text and shows Cancel.
        _trabajo = trabajo;
        _lbl.Text = texto;
        _btnCancelar.Visible = true;
    }

    /// <summary>Modal genérico: corre <paramref name="operacion"/> mostrando <paramref name="texto"/>
    /// y devuelve su resultado + si el usuario canceló la espera.</summary>
    public static (T Valor, bool Cancelado) Esperar<T>(System.Windows.Forms.IWin32Window owner,
        string texto, Func<CancellationToken, Task<T>> operacion)
    {
        // Stays default if the job is cancelled or fails before assigning it.
        T resultado = default!;
        using var modal = new FrmTerminalProcesando(texto, async ct =>
        {
            resultado = await operacion(ct);
        });
        modal.ShowDialog(owner);
        // Rethrows on the caller's thread with the original stack. A cancelled job does not throw;
        // it returns default with Cancelado=true.
        modal._errorTrabajo?.Throw();
        return (resultado, modal._canceladoUsuario);
    }

    /// <summary>
    /// Because this is async void, every exception from the work is caught below so none escapes to
    /// the message loop.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_trabajo != null)
        {
            try { await _trabajo(_cts.Token); }
            catch (OperationCanceledException) { _canceladoUsuario = true; }
            catch (Exception ex) { _errorTrabajo = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); }
            // The generic path always closes with OK, even on cancel or failure. Callers tell
            // these apart through the tuple and the rethrow.
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        // El proveedor ACTIVO en este momento.
        var proveedorTerminal = TerminalFactory.ProveedorActivo();
        var terminal = TerminalFactory.Crear();
        // With no enabled terminal, the dialog returns a rejection and Abort, and nothing is
        // recorded.
        if (terminal is null)
        {
            Resultado = ResultadoPago.Rechazo("No hay terminal bancaria habilitada.", "ERR");
            DialogResult = DialogResult.Abort;
            Close();
            return;
        }

        try
        {
            // Only NetPaySmartService receives the reference, months and tip. Other providers get
            // just the amount and order id.
            Resultado = _op switch
            {
                OperacionTerminalModal.Cancelacion => await terminal.CancelarAsync(_orderId, _cts.Token),
                OperacionTerminalModal.Reimpresion => await terminal.ReimprimirAsync(_orderId, _cts.Token),
                _ => terminal is NetPaySmartService smart
                    ? await smart.CobrarTarjetaAsync(_monto, _orderId, _referencia, _meses, _propina, _cts.Token)
                    : await terminal.CobrarTarjetaAsync(_monto, _orderId, _cts.Token),
            };
        }
        catch (OperationCanceledException)
        {
            // The CANCELADA code separates a user abort from a terminal or exception error (ERR).
            Resultado = ResultadoPago.Rechazo("Espera cancelada por el usuario.", "CANCELADA");
        }
        catch (Exception ex)
        {
            Resultado = ResultadoPago.Rechazo(ex.Message, "ERR");
        }

        // Se registra la operación salvo que el usuario haya cancelado la espera sin que
        // la terminal la procesara; las reimpresiones no se registran.
        bool hubo = Resultado.Aprobado || !string.IsNullOrEmpty(Resultado.IdTransaccion);
        // For example, if the user cancels and the result is neither approved nor has an
        // IdTransaccion, nothing is recorded. If the user cancels but the terminal returned a
        // transaction id, it is recorded.
        if (_op != OperacionTerminalModal.Reimpresion && (!_canceladoUsuario || hubo))
        {
            var tipo = _op == OperacionTerminalModal.Cancelacion
                ? TipoOperacionTerminal.Cancelacion : TipoOperacionTerminal.Venta;
            CobroTerminal.RegistrarOperacion(Resultado, tipo, _idVenta, proveedorTerminal);
        }

        // The dialog result mirrors Aprobado only; callers read Resultado for codes and voucher.
        DialogResult = Resultado.Aprobado ? DialogResult.OK : DialogResult.Abort;
        Close();
    }

    // ============ Diseñador ============
    protected override void Dispose(bool disposing)
    {
        // Disposes the token source that the cancel button and the operation used.
        if (disposing) { try { _cts.Dispose(); } catch { /* ignore */ } }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.Text = "Terminal bancaria";
        this.ClientSize = new System.Drawing.Size(440, 196);

        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.ControlBox = false;
        this.MaximizeBox = this.MinimizeBox = false;
        this.ShowInTaskbar = false;

        _lbl = new LabelControl();
        _lbl.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
        _lbl.Appearance.TextOptions.WordWrap = WordWrap.Wrap;

        marquee = new MarqueeProgressBarControl();
        marquee.Location = new System.Drawing.Point(20, 104);
        marquee.Size = new System.Drawing.Size(400, 18);

        _btnCancelar = new SimpleButton();
        _btnCancelar.Text = "Cancelar espera";
        _btnCancelar.Location = new System.Drawing.Point(150, 138);
        _btnCancelar.Size = new System.Drawing.Size(140, 34);

        this.Controls.Add(_lbl);
        this.Controls.Add(marquee);
        this.Controls.Add(_btnCancelar);
    }
}
