/*
 * Process-wide singleton that, once started with complete credentials, runs three independent
 * background loops on one cancellation token. The first polls the provider's active message every
 * 15 minutes. The second checks purchase-deposit states every 10 minutes. The third checks hourly
 * whether the product catalog needs a refresh. The loops publish results through static fields
 * read by the UI, UltimoMensaje, UltimoError and AvisoDepositos, and raise MensajeRecibido when
 * the message or the deposit warning changes. Dispose cancels the token, ending all three loops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxriZo.Configuracion;
using IxriZo.Core.Recargas;
using IxriZo.Recargas.Models;

namespace IxriZo.Recargas;

public sealed class EmidaMensajeService : IDisposable
{
    private static readonly object _syncInstancia = new object();
    private static EmidaMensajeService? _instancia;

    /// <summary>
    /// Raised with a null sender. The deposit loop also raises it with the unchanged last message,
    /// so subscribers must re-read AvisoDepositos as well.
    /// </summary>
    public static event EventHandler<string>? MensajeRecibido;

    /// <summary>
    /// Volatile because the loops write these fields from pool threads while UI code reads them.
    /// </summary>
    private static volatile string _ultimoMensaje = string.Empty;

    public static string UltimoMensaje => _ultimoMensaje;

    private static volatile string _ultimoError = string.Empty;

    public static string UltimoError => _ultimoError;

    /// <summary>
    /// Aviso de que el proveedor rechazó algún depósito de compra de saldo, o string vacío.
    /// </summary>
    private static volatile string _avisoDepositos = string.Empty;
    public static string AvisoDepositos => _avisoDepositos;

    public static void IniciarSiNoEsta(EmidaOptions opts, IRecargaLogger? logger = null)
    {
        if (opts == null || !opts.CredencialesCompletas)
            return;

        // Unlocked fast path; the check is repeated inside the lock so two concurrent callers
        // cannot create two services.
        if (_instancia != null)
            return;

        lock (_syncInstancia)
        {
            if (_instancia != null)
                return;

            var cliente = new EmidaSoapClient(opts, logger: logger);
            var servicio = new EmidaMensajeService(cliente, opts, logger);
            servicio.Start();
            // Published only after Start has launched the loops.
            _instancia = servicio;
        }
    }

    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    private readonly EmidaSoapClient _client;
    private readonly EmidaOptions _options;
    private readonly InvoiceManager _invoiceManager;
    private readonly IRecargaLogger _logger;

    private EmidaMensajeService(EmidaSoapClient client, EmidaOptions options, IRecargaLogger? logger)
    {
        _client = client;
        _options = options;
        _logger = logger ?? new NullRecargaLogger();
        // A separate "_msg" counter keeps message queries from consuming numbers in the "_cat"
        // catalog sequence.
        _invoiceManager = new InvoiceManager(options.TerminalId + "_msg");
    }

    private void Start()
    {
        // The tasks are discarded; each loop catches its own errors per pass so it keeps running
        // until cancellation.
        _ = LoopAsync(_cts.Token);
        _ = LoopDepositosAsync(_cts.Token);
        _ = LoopCatalogoAsync(_cts.Token);
    }

    private async Task LoopCatalogoAsync(CancellationToken ct)
    {
        var servicio = new RecargaService(_client, _options, _logger);
        var repositorio = new RecargaRepository(logger: _logger);
        bool primera = true;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Only the first pass writes the status line with the last download date.
                bool anotar = primera;
                primera = false;
                await ActualizarCatalogoSiTocaAsync(servicio, repositorio, anotar, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Error("[Catálogo] No se pudo actualizar el catálogo de productos del proveedor; se reintenta en la siguiente revisión.", ex);
            }

            try
            {
                await Task.Delay(TimeSpan.FromMinutes(60), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ActualizarCatalogoSiTocaAsync(RecargaService servicio, RecargaRepository repositorio, bool anotar, CancellationToken ct)
    {
        DateTime? ultima = repositorio.UltimaActualizacionCatalogo();
        // The same check is repeated after taking the terminal lock.
        bool toca = CatalogoEmida.TocaActualizar(ultima, HorarioSistema.Ahora());

        if (anotar)
            _logger.Info($"[Catálogo] Revisión de fondo activa. Última descarga: {ultima?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "nunca"}{(toca ? "; toca actualizar." : "; al día.")}");
        if (!toca)
            return;

        // The using keeps the terminal lock held through the whole download and releases it when
        // the method returns.
        using var candado = await CandadoTerminalEmida.TomarAsync(_options.TerminalId, 0, null, ct).ConfigureAwait(false);

        if (candado.Resultado == CandadoTerminalEmida.Estado.Ocupado)
        {
            _logger.Info("[Catálogo] Toca actualizarlo, pero otra caja tiene la terminal; se revisa en la siguiente hora.");
            return;
        }

        // Otra caja pudo actualizar mientras esta esperaba. Se vuelve a mirar la fecha ya con la terminal
        // libre, o la segunda caja repetiría la misma corrida entera.
        if (!CatalogoEmida.TocaActualizar(repositorio.UltimaActualizacionCatalogo(), HorarioSistema.Ahora()))
            return;

        _logger.Info("[Catálogo] Pasaron 24 horas o más desde la última descarga: se actualiza desde el proveedor.");

        // Only the count of the returned list is used here.
        List<Product> productos = await servicio.ObtenerProductosAsync(ct).ConfigureAwait(false);

        _logger.Info($"[Catálogo] Actualizado en segundo plano. Productos={productos.Count}");
    }

    private async Task LoopDepositosAsync(CancellationToken ct)
    {
        var servicio = new DepositoEmidaService(_client, _options, logger: _logger);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await servicio.ActualizarEstadosAsync(ct).ConfigureAwait(false);

                var rechazados = servicio.RechazadosVigentes();
                // No rejections give an empty string. One rejection with folio F and motivo "M"
                // gives "El proveedor RECHAZÓ el depósito de la compra de saldo F (M): ese saldo
                // no se acreditó…". Three rejections give "…RECHAZÓ 3 depósitos de compras de
                // saldo: …".
                string aviso = rechazados.Count == 0
                    ? string.Empty
                    : (rechazados.Count == 1
                        ? $"El proveedor RECHAZÓ el depósito de la compra de saldo {rechazados[0].Folio}" +
                          (rechazados[0].Motivo.Length > 0 ? $" ({rechazados[0].Motivo})" : string.Empty)
                        : $"El proveedor RECHAZÓ {rechazados.Count} depósitos de compras de saldo")
                      + ": ese saldo no se acreditó. Revíselo en Bancos → Compras de saldo de recargas.";

                // The event fires only when the warning text changes, including when it clears
                // back to empty.
                if (aviso != _avisoDepositos)
                {
                    _avisoDepositos = aviso;
                    MensajeRecibido?.Invoke(null, _ultimoMensaje);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Error("No se pudo consultar el estado de los depósitos avisados al proveedor.", ex);
            }

            try
            {
                await Task.Delay(TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await ConsultarAsync(ct).ConfigureAwait(false);

            try
            {
                await Task.Delay(TimeSpan.FromMinutes(15), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ConsultarAsync(CancellationToken ct)
    {
        // Without a SiteId nothing is queried, and the last message and error stay as they were.
        if (string.IsNullOrWhiteSpace(_options.SiteId))
            return;

        try
        {
            // Every query consumes a new number, sent as nine zero-padded digits, e.g. 42 →
            // "000000042".
            int invoice = _invoiceManager.GetNextInvoice();
            string invoiceStr = invoice.ToString("D9", CultureInfo.InvariantCulture);
            string marca = string.IsNullOrWhiteSpace(_options.Marca) ? "terrecargamos" : _options.Marca;

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Caps each call at 30 seconds. A timeout and a shutdown both end up in the silent
            // OperationCanceledException catch below.
            linked.CancelAfter(TimeSpan.FromSeconds(30));

            var respuesta = await _client.GetActiveMessageAsync(_options.SiteId, _options.ClerkId,
                    marca, invoiceStr, linked.Token)
                .ConfigureAwait(false);

            // Cualquier código distinto de 00 se anota como error del proveedor.
            string code = (respuesta.ResponseCode ?? string.Empty).Trim();
            // An empty code is treated like "00".
            if (code.Length > 0 && code != "00")
            {
                _ultimoError = MensajesEmida.TextoError(code);
                _logger.Info($"getActiveMessage: {_ultimoError}");
                return;
            }

            // The error clears on any successful reply, even one with no messages.
            _ultimoError = string.Empty;
            var texto = MensajesEmida.Leer(respuesta.ResponseMessage);
            // An empty reply keeps the previous UltimoMensaje; the banner is not cleared.
            if (texto.Count == 0)
                return;

            // Cada mensaje se guarda en el buzón para poder consultarlo después.
            try
            {
                // A storage failure is only logged, so the message is still shown below.
                _ = new EmidaMensajesRepository().Guardar(_options.TerminalId, texto);
            }
            catch (Exception ex)
            {
                _logger.Error("No se pudieron guardar los mensajes del proveedor en el buzón.", ex);
            }

            // The messages are flattened into one banner line, e.g. ["A\nB", "C"] → "A B  ·  C".
            string compacto = string.Join("  ·  ", texto.Select(m => m.Replace("\n", " ", StringComparison.Ordinal)));
            if (compacto != _ultimoMensaje)
            {
                _ultimoMensaje = compacto;
                MensajeRecibido?.Invoke(null, compacto);
            }
        }
        catch (OperationCanceledException)
        {
            // Falla silenciosa por timeout o apagado
        }
        catch (Exception ex)
        {
            _logger.Error("getActiveMessage falló.", ex);
        }
    }

    public void Dispose()
    {
        // Cancelling stops each loop at its next delay or cancellation check.
        _cts.Cancel();
        _cts.Dispose();
    }
}
