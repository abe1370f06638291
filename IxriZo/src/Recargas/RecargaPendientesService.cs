using System;
using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Recargas;
using IxriZo.Helpers;

namespace IxriZo.Recargas;

/// <summary>
/// Procesador periódico de recargas que quedaron pendientes, por ejemplo por timeout o corte de red.
///
/// Cada 60 s arma la cola de recargas con la configuración vigente y procesa hasta
/// <see cref="MaxPorCorrida"/> pendientes. Si el servicio no está habilitado o faltan credenciales, no hace
/// nada. Solo corre una pasada a la vez, y volver a llamar a <see cref="Start"/> mientras el timer vive no
/// crea otro.
///
/// Si el proveedor confirma recargas entregadas y sin cobrar, se registra en la bitácora y se avisa en
/// pantalla.
/// </summary>
public static class RecargaPendientesService
{
    private const int IntervaloMs = 60_000;
    private const int MaxPorCorrida = 50;
    private static System.Windows.Forms.Timer? _timer;
    private static System.Windows.Forms.Form? _owner;
    private static bool _ejecutando;

    /// <summary>
    /// Levanta el timer de fondo. <paramref name="ownerForm"/> es la ventana por la que los avisos se pasan
    /// al hilo de la pantalla.
    /// </summary>
    public static void Start(System.Windows.Forms.Form ownerForm)
    {
        // A second call while the timer is alive returns early and does not change the owner
        // window.
        if (_timer != null) return;
        _owner = ownerForm;
        _timer = new System.Windows.Forms.Timer { Interval = IntervaloMs };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    public static void Stop()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// async void: an uncaught exception would bring down the process, so the whole body is inside
    /// try/catch.
    /// </summary>
    private static async void Tick()
    {
        // The WinForms timer fires on the UI thread, so this flag needs no lock; it blocks ticks
        // that arrive while the previous run is still awaiting.
        if (_ejecutando) return; // re-entrancia: una corrida a la vez
        if (_owner == null || _owner.IsDisposed) return;

        _ejecutando = true;
        try
        {
            var options = RecargaService.BuildDefaultOptionsFromConfig();
            if (!options.Habilitado || !options.CredencialesCompletas) return;

            IRecargaLogger logger = new RecargaLoggerAdapter(new Logger());
            var client = new EmidaSoapClient(options, logger: logger);
            var service = new RecargaService(client, options, logger);
            var queue = new RecargaQueueProcessor(new RecargaRepository(logger: logger), service, options, logger);

            var idCaja = ContextoRecarga.Actual().IdCaja;

            // Example: TimeoutSeconds 10 gives max(30,10)+30 = 60 s for the whole run, not for
            // each recarga.
            var timeoutSeconds = Math.Max(30, options.TimeoutSeconds) + 30;
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));

            var procesadas = await queue.ProcesarPendientesAsync(MaxPorCorrida, idCaja, cts.Token)
                .ConfigureAwait(false);
            if (procesadas.Procesadas > 0)
                AppLogger.Info($"[RecargaPendientesService] {procesadas.Procesadas} recarga(s) pendiente(s) reconciliada(s).");

            if (procesadas.AprobadasSinCobrar.Count > 0)
            {
                AppLogger.Warn("[RecargaPendientesService] El proveedor confirmó entregadas y SIN COBRAR: " +
                    string.Join(", ", procesadas.AprobadasSinCobrar.Select(x => $"{x.Folio} ({x.Monto:0.00})")));

                // El aviso se pasa al hilo de la pantalla, y solo si la ventana dueña sigue viva.
                var ventanaDuena = _owner;
                if (ventanaDuena != null && !ventanaDuena.IsDisposed && ventanaDuena.IsHandleCreated)
                {
                    ventanaDuena.BeginInvoke(new Action(() =>
                    {
                        // _porAvisar is only touched on the UI thread, so the list has no lock.
                        _porAvisar.AddRange(procesadas.AprobadasSinCobrar);
                        EntregarAvisos();
                    }));
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[RecargaPendientesService.Tick] {ex.Message}");
        }
        finally
        {
            // Cleared even on an early return or an exception, so the next tick can run.
            _ejecutando = false;
        }
    }

    /// <summary>
    /// Recargas confirmadas sin cobrar que esperan una ventana que pueda avisarlas; las entrega
    /// <see cref="EntregarAvisos"/>.
    /// </summary>
    private static readonly List<RecargaAprobadaSinCobrar> _porAvisar = new();
    private static System.Windows.Forms.Timer? _timerAviso;

    /// <summary>
    /// Entrega los avisos pendientes a la primera ventana abierta que pueda mostrarlos, salvo que haya una
    /// ventana modal abierta. Si no hay ninguna, reintenta cada 15 s.
    /// </summary>
    public static void EntregarAvisos()
    {
        // With nothing left to report, the retry timer stops.
        if (_porAvisar.Count == 0)
        {
            _timerAviso?.Stop();
            return;
        }

        try
        {
            var abiertas = System.Windows.Forms.Application.OpenForms
                .Cast<System.Windows.Forms.Form>()
                .Where(f => !f.IsDisposed)
                .ToArray();

            // Con una ventana modal abierta no se avisa: se reintenta después.
            var aplicarAModal = abiertas.Any(f => f.Modal);

            var ventana = aplicarAModal
                ? null
                : System.Windows.Forms.Application.OpenForms.OfType<IAvisoRecargas>().FirstOrDefault(v => v.PuedeAvisarRecargas);
            if (ventana == null)
            {
                // Sin ventana en ese instante se reintenta con un temporizador, sin esperar al próximo cobro.
                ReintentarAviso();
                return;
            }

            var pendientes = _porAvisar.ToList();
            // Copied and cleared before notifying; if the notice throws, those entries are lost
            // and not retried.
            _porAvisar.Clear();
            _timerAviso?.Stop();
            ventana.AvisarRecargasConfirmadas(
                ColaRecargas.TextoAvisoAprobadas(pendientes, v => v.ToString("C2")));
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[RecargaPendientesService.EntregarAvisos] {ex.Message}");
        }
    }

    private static void ReintentarAviso()
    {
        if (_timerAviso == null)
        {
            // Created once and reused; it keeps running every 15 s until the list is empty.
            _timerAviso = new System.Windows.Forms.Timer { Interval = 15_000 };
            _timerAviso.Tick += (_, _) => EntregarAvisos();
        }
        if (!_timerAviso.Enabled) _timerAviso.Start();
    }
}
