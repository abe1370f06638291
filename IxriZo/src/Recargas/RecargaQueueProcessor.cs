using IxriZo.Core.Recargas;
using IxriZo.Recargas.Models;

namespace IxriZo.Recargas;

public sealed class RecargaQueueProcessor
{
    private readonly RecargaRepository _repository;
    private readonly RecargaService _service;
    private readonly EmidaOptions _options;
    private readonly IRecargaLogger _logger;

    public RecargaQueueProcessor(RecargaRepository repository, RecargaService service, EmidaOptions options, IRecargaLogger? logger = null)
    {
        _repository = repository;
        _service = service;
        _options = options;
        // Falls back to a no-op logger, so the logging calls never need null checks.
        _logger = logger ?? new NullRecargaLogger();
    }

    /// <summary>
    /// Consulta en Argis las recargas que quedaron pendientes y actualiza su estatus cuando el
    /// proveedor ya confirmó el resultado. Solo toca su propia terminal: el resultado de una terminal
    /// distinta se omite para no marcarla por error.
    /// Devuelve, además, las recargas aprobadas y aún sin venta asociada, para que puedan cobrarse.
    /// </summary>
    public async Task<ResultadoColaRecargas> ProcesarPendientesAsync(int maxRegistros = 50, int? idCaja = null, CancellationToken ct = default)
    {
        // The list is created before the early return so callers always receive a non-null list.
        var aprobadas = new List<RecargaAprobadaSinCobrar>();
        // With no terminal configured, nothing is marked or queried, and the result is zero with
        // an empty list.
        if (string.IsNullOrWhiteSpace(_options.TerminalId))
            return new ResultadoColaRecargas(0, aprobadas);

        // Las vueltas del sondeo respetan una edad mínima: una recarga recién enviada no se consulta
        // en Argis hasta que pase su espera, para no recibir «no existe» de forma prematura.
        var edadMinima = ColaRecargas.EdadMinimaSegundos(_options.Tiempos(false), _options.Tiempos(true), _options.RetryCount, _options.RetryDelayMs);

        // Las recargas que pasaron la ventana de 5 minutos sin confirmación quedan «Por aclarar».
        int porAclarar = _repository.MarcarPorAclarar(_options.TerminalId, idCaja, 300);
        if (porAclarar > 0)
            _logger.Info($"[Queue] {porAclarar} recarga(s) sin confirmar pasaron la ventana de 5 minutos: quedan «Por aclarar».");

        // Marking runs first, with the same 300-second window passed here, so rows past five
        // minutes are flagged before this fetch.
        var pendientes = _repository.ObtenerPendientes(maxRegistros, _options.TerminalId, idCaja, edadMinima, 300);
        int procesadas = 0;

        foreach (var item in pendientes)
        {
            // Cancellation is checked between rows, so a row already in progress finishes its
            // update.
            ct.ThrowIfCancellationRequested();

            // Respaldo por si la consulta cambia: jamás se escribe el resultado en la fila de otra caja.
            if (!ColaRecargas.MismaTerminal(item.TerminalId, _options.TerminalId))
                continue;

            // La cola comparte candado con las ventas: nunca se superponen dos operaciones en la misma
            // terminal. Si la terminal está ocupada por una venta, se omite y se reintenta en la próxima vuelta.
            using var candado = await CandadoTerminalEmida.TomarAsync(_options.TerminalId, ct: ct).ConfigureAwait(false);
            if (candado.Resultado == CandadoTerminalEmida.Estado.Ocupado)
            {
                _logger.Info("[Queue] La terminal está ocupada por una venta de otra caja; se consulta en la siguiente vuelta.");
                // This is break, not continue: a busy terminal ends the whole pass, and the
                // remaining rows wait for the next pass. The lock is released when each iteration
                // ends.
                break;
            }

            try
            {
                _logger.Info($"[Queue] Procesando pendiente Invoice={item.InvoiceNo}, Telefono={RedaccionSensible.Enmascarar(item.Telefono)}, Monto={item.Monto:0.00}");

                var respuesta = await _service.ConsultarTransaccionAsync(item.InvoiceNo, ct).ConfigureAwait(false);

                // Código 32 («no existe»): Argis aún no encontró el folio porque el proveedor no lo
                // registra de inmediato. Es transitorio, no un rechazo: se deja la recarga pendiente
                // y se reintenta en la próxima vuelta de la cola.
                if (ConsultaRecarga.SinRegistroTodavia(respuesta.ResponseCode))
                {
                    _logger.Info($"[Queue] Invoice={item.InvoiceNo}: el proveedor aún no registra el folio (código 32); sigue pendiente.");
                    continue;
                }

                var veredicto = ResultadoRecarga.Clasificar(respuesta.ResponseCode, respuesta.H2H_RESULT_CODE, respuesta.ResponseMessage);
                // Any state other than approved or rejected is stored as PendienteConfirmacion,
                // which keeps the row in the queue. An approved row is returned for billing only
                // if the update reported success, and only when IdVenta is null or zero or less.
                string estatus = veredicto.Estado switch
                {
                    EstadoRecarga.Aprobada => "Aprobada",
                    EstadoRecarga.Rechazada => "Rechazada",
                    _ => "PendienteConfirmacion"
                };

                // Se guarda el estado con los datos del recibo (Pin, NumeroControl y FechaTransaccion).
                if (_repository.ActualizarEstatus(item.TerminalId, item.InvoiceNo, estatus, respuesta.ResponseCode, respuesta.H2H_RESULT_CODE, respuesta.ResponseMessage, respuesta.TransactionId, respuesta.Pin, respuesta.CarrierControlNo, respuesta.TransactionDateTime))
                {
                    // Una recarga aprobada sin venta asociada se devuelve para que pueda cobrarse.
                    if (veredicto.Estado == EstadoRecarga.Aprobada && (item.IdVenta ?? 0) <= 0)
                        aprobadas.Add(new RecargaAprobadaSinCobrar(item.InvoiceNo, item.Telefono, item.Monto, item.FechaRegistro));
                }
                // This counts every row that got a classified answer, even when ActualizarEstatus
                // returned false. Code-32 rows and rows that threw are not counted.
                procesadas++;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this token stops the pass. Any other
                // OperationCanceledException, such as a timeout inside the query, falls to the
                // general catch and the loop continues.
                throw;
            }
            catch (Exception ex)
            {
                // The row is left unchanged, so it is picked up again on a later pass.
                _logger.Error($"[Queue] Error al procesar pendiente Invoice={item.InvoiceNo}", ex);
            }
        }

        return new ResultadoColaRecargas(procesadas, aprobadas);
    }
}
