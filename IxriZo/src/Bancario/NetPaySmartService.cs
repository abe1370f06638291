using IxriZo.Helpers;
using IxriZo.Pagos.NetPay;

namespace IxriZo.Bancario;

/// <summary>
/// NetPay SmartPOS API Server (PLG): opera la terminal de forma remota por su número de serie.
/// Autentica contra NetPay (usuario y contraseña capturados) y delega cada operación
/// (cobro, cancelación, reimpresión y consulta de estatus) en el motor NetPayPagoService,
/// normalizando la respuesta a ResultadoPago.
/// </summary>
public sealed class NetPaySmartService : ITerminalBancaria
{
    private readonly TerminalConfig _cfg;
    private readonly NetPayOptions _opt;
    private readonly NetPaySmartClient _client;
    // Solo para pruebas: HttpClient inyectado y ajuste opcional de las opciones del motor.
    private readonly System.Net.Http.HttpClient? _http;
    private readonly Action<NetPayOptions>? _ajustar;

    // Texto del resultado correcto de la prueba de conexión.
    internal const string MensajeConexionCorrecta =
        "Conexión correcta: NetPay entregó el token con el usuario y la contraseña capturados. "
        + "El número de comercio y la serie de la terminal no se comprueban aquí: los comprueba el primer cobro.";

    public NetPaySmartService(TerminalConfig? cfg = null)
    {
        _cfg = cfg ?? TerminalConfig.Cargar();
        _opt = NetPayOptions.DesdeBase(_cfg);
        // The timeout is capped at 90 seconds, and 90 is also used when the setting is zero or
        // negative: 120 becomes 90, 30 stays 30 and 0 becomes 90.
        _opt.HttpTimeoutSeconds = _cfg.TimeoutSeg > 0 ? Math.Min(_cfg.TimeoutSeg, 90) : 90;
        _client = new NetPaySmartClient(_opt);
    }

    /// <summary>Constructor de prueba: HttpClient inyectado y, opcional, un ajuste de
    /// NetPayOptions aplicado a cada motor creado.</summary>
    internal NetPaySmartService(TerminalConfig cfg, System.Net.Http.HttpClient http,
        Action<NetPayOptions>? ajustar = null) : this(cfg)
    {
        _http = http;
        _ajustar = ajustar;
        // This replaces the client built by the chained constructor, so the token is requested
        // through the injected HttpClient.
        _client = new NetPaySmartClient(_opt, http);
    }

    private NetPayPagoService Motor()
    {
        // Each operation gets fresh options read from the configuration, so the adjustment never
        // touches the shared _opt or its timeout.
        var opt = NetPayOptions.DesdeBase(_cfg);
        _ajustar?.Invoke(opt);
        // Without an injected HttpClient the engine receives null for its client.
        if (_http is not null) return new NetPayPagoService(opt, new NetPaySmartClient(opt, _http));
        return new NetPayPagoService(opt, null);
    }

    public bool Habilitada => _cfg.EstaConfigurada;

    /// <summary>
    /// Prueba la autenticación: URL + usuario + clave -> AccessToken. No cobra.
    /// </summary>
    public async Task<(bool ok, string mensaje)> ProbarConexionAsync(CancellationToken ct = default)
    {
        if (!Habilitada)
            return (false, "Faltan datos de configuración (terminal habilitada, URL, StoreId, serial, usuario o contraseña).");
        // The cache is cleared before requesting the token, so the test really authenticates and
        // does not pass on a token cached earlier.
        InvalidarToken();   // prueba de conexión: NUNCA reutilizar un token viejo
        try
        {
            var token = await ObtenerTokenAsync(ct);
            // The token is dropped again after the test, on success and on failure, so later
            // charges request their own token.
            InvalidarToken();
            // An empty or null token counts as a failure even when no exception was thrown.
            return string.IsNullOrEmpty(token)
                ? (false, "No se obtuvo token.")
                : (true, MensajeConexionCorrecta);
        }
        catch (Exception ex) { InvalidarToken(); return (false, ex.Message); }
    }

    public Task<ResultadoPago> CobrarTarjetaAsync(decimal monto, string orderId, CancellationToken ct = default)
        => CobrarTarjetaAsync(monto, orderId, referencia: null, ct);

    public Task<ResultadoPago> CobrarTarjetaAsync(decimal monto, string orderId, string? referencia, CancellationToken ct)
        => CobrarTarjetaAsync(monto, orderId, referencia, meses: null, propina: 0m, ct);

    /// <summary>Monto en pesos. <paramref name="meses"/> indica las MSI y <paramref name="propina"/> > 0
    /// la propina; ambos opcionales — sin ellos es un cobro directo.</summary>
    public async Task<ResultadoPago> CobrarTarjetaAsync(decimal monto, string orderId, string? referencia,
        int? meses, decimal propina, CancellationToken ct)
    {
        if (!Habilitada)
            return ResultadoPago.Rechazo("Terminal bancaria no configurada.");
        // Zero and negative amounts are rejected before the network is touched.
        if (monto <= 0m)
            return ResultadoPago.Rechazo("Monto inválido.");

        try
        {
            var r = await Motor().CobrarAsync(monto, null, meses,
                propina > 0m ? propina : null, null, null,
                orderId, referencia, ct).ConfigureAwait(false);
            // If the engine reports no charged amount, the requested amount is reported instead.
            return AResultadoPago(r, monto, orderId);
        }
        catch (OperationCanceledException) { return ResultadoPago.Rechazo("Espera cancelada por el usuario.", "CANCELADA"); }
        catch (Exception ex)
        {
            AppLogger.Debug("[NetPay] cobro async: " + ex.Message);
            return ResultadoPago.Rechazo("Error al cobrar en la terminal: " + ex.Message, "ERR");
        }
    }

    // Adaptación pura de la respuesta del motor NetPay a ResultadoPago (sin red).
    internal static ResultadoPago AResultadoPago(NetPayCobroResult r, decimal monto, string? orderId)
        => new ResultadoPago
        {
            Aprobado = r.Aprobada,
            CodigoRespuesta = string.IsNullOrEmpty(r.ResponseCode) ? r.Estatus : r.ResponseCode,
            Mensaje = r.Mensaje,
            Monto = r.MontoCobrado > 0m ? r.MontoCobrado : monto,
            Propina = r.Propina,
            Autorizacion = r.AuthCode,
            Ultimos4 = r.Ultimos4,
            Marca = r.Marca,
            TipoTarjeta = r.TipoTarjeta,
            OrderId = CobroTerminal.ReferenciaNetPay(new[] { orderId, r.Folio, r.OrderId }),
            IdTransaccion = r.OrderId,
            Meses = r.Aprobada ? r.Meses : 0
        };

    public async Task<ResultadoPago> CancelarAsync(string orderId, CancellationToken ct = default)
    {
        if (!Habilitada) return ResultadoPago.Rechazo("Terminal bancaria no configurada.");
        try
        {
            var r = await Motor().CancelarCobroAsync(orderId, ct).ConfigureAwait(false);
            return CobroTerminal.AResultadoPago(r, orderId);
        }
        catch (OperationCanceledException)
        {
            // Se dejó de esperar, pero el servidor de NetPay pudo haber aplicado la cancelación:
            // se devuelve un resultado que pide consultar el estatus en vez de propagar.
            return ResultadoPago.Rechazo(
                "Se dejó de esperar la confirmación de la terminal: la cancelación pudo aplicarse. Consulte el estatus del cobro.", "CANCELADA");
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[NetPay] cancelación: " + ex.Message);
            return ResultadoPago.Rechazo("Error al cancelar en la terminal: " + ex.Message, "ERR");
        }
    }

    /// <summary>Reimprime el voucher de un cobro aprobado.</summary>
    public async Task<ResultadoPago> ReimprimirAsync(string orderId, CancellationToken ct = default)
    {
        if (!Habilitada) return ResultadoPago.Rechazo("Terminal bancaria no configurada.");
        try
        {
            var (ok, msg) = await Motor().ReimprimirCobroAsync(orderId, ct).ConfigureAwait(false);
            // A successful reprint is reported with code "00" and the requested order id, because
            // the engine only returns a flag and a message.
            return ok ? new ResultadoPago { Aprobado = true, CodigoRespuesta = "00", Mensaje = msg, OrderId = orderId }
                      : ResultadoPago.Rechazo(msg, "ERR");
        }
        catch (OperationCanceledException) { return ResultadoPago.Rechazo("Espera cancelada por el usuario.", "CANCELADA"); }
        catch (Exception ex)
        {
            AppLogger.Debug("[NetPay] reimpresión: " + ex.Message);
            return ResultadoPago.Rechazo("Error al reimprimir en la terminal: " + ex.Message, "ERR");
        }
    }

    /// <summary>Estatus del cobro del folio, consultado al motor NetPay.</summary>
    public Task<NetPayEstatusFolio> ConsultarEstatusAsync(string folio, CancellationToken ct = default)
        => Motor().ConsultarEstatusAsync(folio, ct);

    /// <summary>Obtiene el AccessToken del cliente (que lo mantiene en caché).</summary>
    private Task<string> ObtenerTokenAsync(CancellationToken ct)
        => _client.ObtenerTokenAsync(ct);

    /// <summary>
    /// The token cache is static in NetPaySmartClient, so clearing it affects every instance of the
    /// service.
    /// </summary>
    private static void InvalidarToken()
        => NetPaySmartClient.LimpiarCacheToken();

    /// <summary>Invalida el cache del token NetPay (p.ej. al reconfigurar).</summary>
    public static void LimpiarTokenCache() => InvalidarToken();
}
