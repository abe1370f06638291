using System.Globalization;
using System.Xml;
using IxriZo.Recargas.Models;
using IxriZo.Core.Recargas;
using IxriZo.Configuracion;

namespace IxriZo.Recargas;

/// <summary>
/// Orquestador de alto nivel para el catálogo y las ventas de recarga Emida.
/// </summary>
public sealed class RecargaService
{
    /// <summary>
    /// Ventana, en minutos, dentro de la que una recarga a la misma referencia,
    /// producto e importe se considera repetida y se rechaza.
    /// </summary>
    public const int VentanaDuplicadoMinutos = 5;

    /// <summary>
    /// One SOAP client serves every call; the static balance query builds its own client from fresh
    /// options instead.
    /// </summary>
    private readonly EmidaSoapClient _soapClient;
    private readonly EmidaOptions _options;
    private readonly IRecargaLogger _logger;

    /// <summary>
    /// Crea el orquestador de recargas y catálogo.
    /// </summary>
    public RecargaService(
        EmidaSoapClient soapClient,
        EmidaOptions options,
        IRecargaLogger? logger = null)
    {
        _soapClient = soapClient;
        _options = options;
        // Logging is always non-null afterwards, so later calls need no null checks.
        _logger = logger ?? new NullRecargaLogger();
    }

    /// <summary>
    /// Construye opciones a partir de la configuración central (con
    /// fallback a <see cref="ConfigCaja"/> legacy). Es la única forma
    /// en que IxriZo debe obtener opciones para Emida.
    /// </summary>
    public static EmidaOptions BuildDefaultOptionsFromConfig()
    {
        // Each setting is taken from the central config first and from the legacy till config only
        // when the first is empty.
        var cfg = new ConfigService();
        string Pick(string clave, string defVal)
        {
            var cfgValue = cfg.Get(clave);
            if (!string.IsNullOrEmpty(cfgValue)) { return cfgValue; }
            var legacy = ConfigCaja.Get(clave, defVal);
            // An empty legacy value also falls back to the default, so a blank key is treated as
            // missing.
            return string.IsNullOrEmpty(legacy) ? defVal : legacy;
        }
        // Identifiers go through the secret reader so stored values are decrypted before use.
        string PickSecure(string clave, string defVal) => LeerSensible(cfg, clave, defVal);

        return new EmidaOptions
        {
            Endpoint                = Pick("EmidaEndpoint",                "https://ws-uat.axexo.com:8180/services/rpcrouter"),
            TerminalId              = PickSecure("EmidaTerminalId",        string.Empty),
            ClerkId                 = PickSecure("EmidaClerkId",           string.Empty),
            MerchantId              = PickSecure("EmidaMerchantId",        string.Empty),
            TimeoutSeconds          = int.TryParse(Pick("EmidaTimeoutSeconds", "40"),
                                                   out var t) ? t : 40,
            TimeoutServicioSeconds = int.TryParse(cfg.Get("EmidaTimeoutServicioSeconds"),
                                                       out var ts) ? ts : 60,
            ChatWidget              = (cfg.Get("EmidaChatWidget") ?? string.Empty).Trim(),
            TipoFacturaDepositos    = (cfg.Get("EmidaTipoFacturaDepositos") ?? string.Empty)
                                                   .Trim().ToUpperInvariant(),
            RetryCount              = int.TryParse(Pick("EmidaRetryCount", "2"), out var r) ? r : 2,
            RetryDelayMs            = int.TryParse(Pick("EmidaRetryDelayMs", "700"), out var d) ? d : 700,
            IgnoreSslErrors         = string.Equals(Pick("EmidaIgnoreSslErrors", "false"),
                                                     "true", StringComparison.OrdinalIgnoreCase),
            ComisionRecarga         = ParseDec(Pick("EmidaComisionRecarga", "0")),
            ComisionServicio       = ParseDec(Pick("EmidaComisionServicio", "0")),
            ComisionOtro            = ParseDec(Pick("EmidaComisionOtro", "0")),
            MostrarSaldoPOS         = string.Equals(Pick("EmidaMostrarSaldoPOS", "false"),
                                                     "true", StringComparison.OrdinalIgnoreCase),
            Habilitado              = string.Equals(Pick("EmidaHabilitado", "false"),
                                                     "true", StringComparison.OrdinalIgnoreCase),
            SeparaComision          = string.Equals(Pick("EmidaSeparaComision", "false"),
                                                     "true", StringComparison.OrdinalIgnoreCase),
            LookupIntervalSeconds   = int.TryParse(Pick("EmidaLookupIntervalSeconds", "10"),
                                                   out var li) ? Math.Max(3, li) : 10,
            LookupMaxAttempts       = int.TryParse(Pick("EmidaLookupMaxAttempts", "4"),
                                                   out var la) ? Math.Max(1, la) : 4,
            SiteId                  = Pick("EmidaSiteId", string.Empty),
            Marca                   = Pick("EmidaMarca", string.Empty),
            OmiteMensajeProveedor   = string.Equals(Pick("EmidaOmiteMensaje", "false"),
                                                     "true", StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Consulta directa del saldo de la cuenta del proveedor. Crea su propio
    /// cliente SOAP en lugar de reutilizar el del <see cref="RecargaService"/>
    /// activo. Devuelve <see langword="null"/> ante cualquier problema de
    /// configuración, red o respuesta.
    /// </summary>
    public static async Task<decimal?> ObtenerSaldoRapidoAsync(
        CancellationToken ct = default)
    {
        // Any failure, including config reading, yields null, so callers cannot tell a network
        // fault from a rejected answer.
        try
        {
            EmidaOptions opts = BuildDefaultOptionsFromConfig();
            var client = new EmidaSoapClient(opts);
            EmidaBalanceResponse balance = await client.GetAccountBalanceAsync(ct)
                                                       .ConfigureAwait(false);
            // An unsuccessful answer is reported as null rather than as a zero balance.
            return balance.IsSuccessful ? balance.Balance : null;
        }
        catch
        {
            return null;
        }
    }

    private static decimal ParseDec(string s)
        => decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>
    /// Lee un secreto de configuración en orden canónico:
    /// 1) <c>config.Get</c>.
    /// 2) <c>ConfigCaja.Get</c>.
    ///
    /// El primero que devuelva valor gana y se intenta desencriptar; si no se
    /// puede, se usa tal cual.
    /// </summary>
    private static string LeerSensible(ConfigService cfg, string clave, string valorDefault)
    {
        // The central config wins only when non-empty; the legacy lookup is then
        // whitespace-checked, so "  " there yields the default.
        string valor = cfg.Get(clave);
        if (!string.IsNullOrEmpty(valor)) { return Descifrar(valor); }

        valor = ConfigCaja.Get(clave, valorDefault);
        if (!string.IsNullOrWhiteSpace(valor)) { return Descifrar(valor); }

        return valorDefault;
    }

    private static string Descifrar(string almacenado)
    {
        if (string.IsNullOrWhiteSpace(almacenado)) { return string.Empty; }
        // A value that does not decrypt, or decrypts to blank, is used as stored, so plain-text
        // settings keep working.
        try { var p = IxriZo.Helpers.SecretProtector.Unprotect(almacenado); return string.IsNullOrWhiteSpace(p) ? almacenado : p; }
        catch { return almacenado; }
    }

    /// <summary>
    /// Consulta el catálogo de productos de recarga y, si es válido, reemplaza
    /// el catálogo local.
    /// </summary>
    public async Task<List<Product>> ObtenerProductosAsync(
        CancellationToken ct = default)
    {
        try
        {
            var response = await _soapClient
                .ProductFlowInfoServiceAsync(ct).ConfigureAwait(false);
            // The repository is created before the checks so the assigned-products question can be
            // asked.
            var repo     = new RecargaRepository(logger: _logger);

            // Un catálogo vacío no reemplaza al que ya había.
            if (response.Catalogo.Count == 0)
            {
                throw new EmidaException(
                    "El proveedor no devolvió productos; se conserva el catálogo guardado. " +
                    "Intente actualizarlo más tarde.");
            }

            // Con productos ya asignados, el catálogo nuevo puede no ser apto
            // para reemplazar al guardado.
            var motivo = CatalogoEmida.MotivoNoReemplazar(
                response.Catalogo, repo.HayProductosAsignados());
            // Any non-empty reason aborts before anything is saved, so the stored catalogue is
            // left untouched.
            if (motivo.Length > 0) { throw new EmidaException(motivo); }

            var list = response.Catalogo.Select(Product.Desde).ToList();

            // The catalogue is saved before the configuration; a failure in the second leaves the
            // new catalogue already in place.
            repo.GuardarCatalogoEmida(response.Catalogo);
            repo.GuardarConfiguracionEmida(_options);

            _logger.Info(
                $"ProductFlowInfoService/GetProductList ok. Productos={list.Count}");
            return list;
        }
        catch (Exception ex)
        {
            _logger.Error("Error al obtener productos Emida.", ex);
            // The error is logged here and rethrown unchanged, so callers still see the original
            // exception.
            throw;
        }
    }

    /// <summary>
    /// Procesa una recarga o un pago de servicio: registra la petición, la
    /// envía y, ante fallos no concluyentes, la reenvía con el mismo invoice;
    /// si sigue sin confirmación, consulta por invoice. Devuelve la respuesta
    /// del proveedor tras guardar su resultado.
    /// </summary>
    public async Task<PinDistSaleResponse> ProcesarRecargaCompleta(
        string referencia,
        decimal monto,
        string productId,
        bool esPagoServicio = false,
        CategoriaRecarga categoria = CategoriaRecarga.Recarga,
        ContextoRecarga? contexto = null,
        CancellationToken ct = default)
    {
        // KISS: validación mínima, fallo temprano.
        if (string.IsNullOrWhiteSpace(referencia))
        { throw new ArgumentException("Referencia requerida.", nameof(referencia)); }
        // Zero and negative amounts are both rejected before any lock or database work.
        if (monto <= 0m)
        { throw new ArgumentException("Monto inválido.", nameof(monto)); }
        if (string.IsNullOrWhiteSpace(productId))
        { throw new ArgumentException("ProductId requerido.", nameof(productId)); }

        // Sin credenciales completas no se prepara ningún envío.
        if (!_options.CredencialesCompletas)
        {
            // Checked before taking the terminal lock, so a misconfigured till never blocks
            // another one.
            throw new EmidaException(_options.FaltanCredenciales());
        }

        // La terminal solo admite una operación a la vez: el candado por
        // número de terminal sirve de exclusión entre cajas.
        using var candado = await CandadoTerminalEmida.TomarAsync(
            _options.TerminalId, 10000, null, ct).ConfigureAwait(false);
        if (candado.Resultado == CandadoTerminalEmida.Estado.Ocupado)
        {
            _logger.Info("[Recarga] La terminal está ocupada por otra caja; no se envió nada.");
            throw new TerminalEmidaOcupadaException();
        }
        if (candado.Resultado == CandadoTerminalEmida.Estado.NoDisponible)
        {
            // Un problema del candado jamás debe impedir cobrar: se sigue como antes.
            _logger.Info($"[Recarga] Sin candado de terminal ({candado.Detalle}); se sigue como antes.");
        }

        var repository = new RecargaRepository(logger: _logger);
        // An explicit context from the caller takes precedence over the one read from the current
        // session.
        ContextoRecarga ctx = contexto ?? ContextoRecarga.Actual();

        // El doble clic, una caja que reintenta o una recarga a la misma
        // referencia no deben llegar al proveedor dos veces: vendería dos veces.
        DateTime? anterior = repository.UltimaRecargaEquivalente(
            _options.TerminalId, referencia, productId, monto, VentanaDuplicadoMinutos);
        if (IdempotenciaRecarga.EsRepeticion(
                anterior, Configuracion.HorarioSistema.Ahora(), VentanaDuplicadoMinutos))
        {
            throw new InvalidOperationException(
                $"Ya se hizo esta misma recarga (misma referencia, producto e importe) hace menos de " +
                $"{VentanaDuplicadoMinutos} minutos. Consúltela en el reporte de recargas antes de repetirla: " +
                $"el saldo pudo haberse entregado ya.");
        }

        var xmlBuilder     = new XmlBuilderEmida(_options.TerminalId, _options.ClerkId, _options.MerchantId);
        var invoiceManager = new InvoiceManager(_options.TerminalId);

        // The invoice is taken before anything is sent and is reused unchanged for every resend
        // and lookup.
        int invoiceNo      = invoiceManager.GetNextInvoice();
        // Sent as nine zero-padded digits: 1234 becomes "000001234".
        string invoiceNoText = invoiceNo.ToString("D9", CultureInfo.InvariantCulture);
        // The invoice used is stored with the configuration before the send, so a crash does not
        // reuse it.
        repository.GuardarConfiguracionEmida(_options, invoiceNoText);

        string requestXml = esPagoServicio
            ? xmlBuilder.BuildInvoiceSaleRequest(
                _options.TerminalId, _options.ClerkId, productId, referencia, monto, invoiceNo)
            : xmlBuilder.BuildPinDistSaleRequest(
                _options.TerminalId, _options.ClerkId, productId, referencia, monto, invoiceNo);

        _logger.Info($"[Recarga] Inicio. Ref={Enmascarar(referencia)}, ProductId={productId}, " +
                     $"Monto={monto:0.00}, Invoice={invoiceNo}, PagoServicio={esPagoServicio}");

        // The sale row is written as «Enviando» before the send, so an interrupted process still
        // leaves a record to reconcile.
        int idRegistro = repository.GuardarRecarga(
            _options.TerminalId,
            _options.ClerkId,
            invoiceNo,
            referencia,
            productId,
            monto,
            "Enviando",
            RedaccionSensible.Redactar(requestXml),
            null,
            null,
            ctx,
            categoria,
            esPagoServicio);

        string metodoSoap = esPagoServicio ? "BillPaymentUserFee" : "PinDistSale";
        var request = new EmidaSaleRequest
        {
            InvoiceNo      = invoiceNoText,
            ProductId      = productId,
            Msisdn         = referencia,
            Amount         = monto,
            EsPagoServicio = esPagoServicio
        };

        // Only this call talks to the provider; it either returns an answer or throws, leaving the
        // row as written above.
        PinDistSaleResponse response = await EjecutarConIdempotenciaAsync(
            request, metodoSoap, invoiceNo, invoiceNoText, repository, ct)
            .ConfigureAwait(false);
        // Both names refer to the same object; the status update below reads from it.
        PinDistSaleResponse salePayload = response;

        var veredicto = ResultadoRecarga.Clasificar(
            salePayload.ResponseCode, salePayload.H2H_RESULT_CODE,
            salePayload.ResponseMessage, salePayload.Origen);

        // An indeterminate result is logged but still saved and returned; the caller decides what
        // to show.
        if (veredicto.Estado == EstadoRecarga.Indeterminada)
        {
            _logger.Error(
                $"[Recarga] Indeterminada. Invoice={invoiceNo}. {veredicto.Motivo}");
        }

        // The 294 check only applies when the answer came to the first request, not to a resend.
        if (response.Origen == OrigenRespuestaRecarga.FolioYaEnviado)
        {
            if (string.Equals((response.H2H_RESULT_CODE ?? string.Empty).Trim(), "294", StringComparison.Ordinal))
            {
                _logger.Error(
                    $"[Recarga] El proveedor contestó 294 (duplicado) a la PRIMERA petición del folio {invoiceNo}: " +
                    $"ese folio ya lo había usado otra operación. No se cobra; el contador de la terminal está atrás.");
            }
        }

        // Conciliación DB idempotente. El registro ya se guardó con su estatus
        // y códigos; aquí solo se actualiza para reflejar el resultado del SOAP.
        // La trama se redacta antes de persistirse.
        repository.ActualizarEstatus(
            terminalId:    _options.TerminalId,
            invoiceNo:     invoiceNo,
            estatus:       veredicto.Estatus,
            responseCode:  salePayload.ResponseCode,
            h2hResultCode: salePayload.H2H_RESULT_CODE,
            responseMessage: salePayload.ResponseMessage,
            transactionId: salePayload.TransactionId,
            pin:           salePayload.Pin,
            carrierControlNo: salePayload.CarrierControlNo,
            transactionDateTime: salePayload.TransactionDateTime,
            rawResponseXml: RedaccionSensible.Redactar(salePayload.RawXmlRespuesta));

        // The returned object carries the unredacted raw response; only the stored copy is
        // redacted.
        _logger.Info($"[Recarga] Fin. Invoice={invoiceNo}, Estado={veredicto.Estado}, " +
                     $"Codigos={salePayload.ResponseCode}/{salePayload.H2H_RESULT_CODE}, Id={idRegistro}");
        return salePayload;
    }

    /// <summary>
    /// Ejecuta el comando SOAP con la misma petición/invoice hasta obtener
    /// respuesta, fallo definitivo, o agotar reenvíos; después consulta por
    /// invoice y, si sigue sin confirmar, deja la operación pendiente.
    /// </summary>
    private async Task<PinDistSaleResponse> EjecutarConIdempotenciaAsync(
        EmidaSaleRequest peticion,
        string operacion,
        int invoiceNo,
        string invoiceNoText,
        RecargaRepository repository,
        CancellationToken ct)
    {
        int envios      = 0;
        // Total sends allowed: RetryCount plus one, never fewer than one even if RetryCount is
        // negative.
        int maxEnvios   = Math.Max(1, _options.RetryCount + 1);
        var desdeElEnvio = System.Diagnostics.Stopwatch.StartNew();
        Exception? ultimo = null;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            envios++;
            // The stopwatch restarts on every send, so the lookup waits count from the last send,
            // not the first.
            desdeElEnvio.Restart();
            FalloIntento clase;
            try
            {
                if (envios > 1)
                {
                    _logger.Info($"[Recarga] Reenvío {envios}/{maxEnvios} de {operacion} con el MISMO invoice {invoiceNo}.");
                }
                EmidaSaleResponse soapResponse = peticion.EsPagoServicio
                    ? await _soapClient.InvoiceSaleAsync(peticion, ct).ConfigureAwait(false)
                    : await _soapClient.PinDistSaleAsync(peticion, ct).ConfigureAwait(false);
                PinDistSaleResponse response =
                    EmidaParse.ParsePinDistSaleResponse(soapResponse.RawXml);
                // If the answer lacks an invoice, the padded one sent is filled in so later
                // records line up.
                if (string.IsNullOrWhiteSpace(response.InvoiceNo))
                {
                    response.InvoiceNo = invoiceNoText;
                }
                response.RawXmlRespuesta = soapResponse.RawXml;
                // Marks whether the answer came to the first request or to a resend, based on the
                // send count and the client's request count.
                response.Origen = IdempotenciaRecarga.OrigenDeRespuesta(envios, soapResponse.Solicitudes);
                return response;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                ultimo = ex;
                clase = EmidaException.Clasificar(ex);
                _logger.Error(
                    $"[Recarga] {operacion} falló ({clase}). Invoice={invoiceNo}.", ex);
            }

            // The failure class and the send count decide between resending, rethrowing, or
            // checking by lookup.
            AccionTrasFallo accion = IdempotenciaRecarga.Decidir(clase, envios, maxEnvios);
            if (accion == AccionTrasFallo.Reenviar)
            {
                if (_options.RetryDelayMs > 0)
                {
                    // The delay honours cancellation, so a cancelled wait throws instead of
                    // resending.
                    await Task.Delay(_options.RetryDelayMs, ct).ConfigureAwait(false);
                }
                continue;
            }
            if (accion == AccionTrasFallo.Rendirse)
            {
                // Rethrows the provider's own exception for failures classed as definitive.
                throw ultimo!;
            }

            // Reached only when sends are used up or the failure is inconclusive; a found result
            // replaces the failed send.
            PinDistSaleResponse? resuelto = await ResolverPorConsultaAsync(
                    invoiceNo, invoiceNoText, _options.Tiempos(peticion.EsPagoServicio),
                    desdeElEnvio, ct)
                .ConfigureAwait(false);
            if (resuelto != null)
            {
                return resuelto;
            }

            // La petición salió, así que la operación podía estar viva. Se marca
            // pendiente para que la reconciliación la consulte después.
            Exception? falloAlMarcar = null;
            try
            {
                repository.EncolarPendiente(
                    _options.TerminalId, invoiceNo,
                    "No se pudo confirmar con el proveedor; queda pendiente de reconciliación.");
            }
            catch (Exception ex)
            {
                falloAlMarcar = ex;
                _logger.Error(
                    $"[Recarga] No se pudo marcar pendiente el folio {invoiceNo}; queda «Enviando», que la cola también reconcilia.",
                    ex);
            }

            // Thrown either way; the inner exception is the last send failure and the marking
            // error, if any, travels alongside.
            throw new RecargaSinConfirmarException(invoiceNo, ultimo!, falloAlMarcar);
        }
    }

    /// <summary>
    /// Consulta el invoice hasta el número de intentos configurado, esperando
    /// entre intentos lo que indiquen los tiempos de consulta. Las consultas
    /// sin resultado o fallidas se absorben y se vuelve a consultar.
    /// </summary>
    /// <param name="desdeElEnvio">
    /// Tiempo transcurrido desde el último envío: decide cuánto queda que esperar.
    /// </param>
    private async Task<PinDistSaleResponse?> ResolverPorConsultaAsync(
        int invoiceNo,
        string invoiceNoText,
        TiemposConsulta tiempos,
        System.Diagnostics.Stopwatch desdeElEnvio,
        CancellationToken ct)
    {
        // The attempt count comes from normalised times, so invalid configured values cannot yield
        // a negative loop.
        int intentos = TiemposEmida.Normalizar(tiempos).Consultas;
        // Not started until the first lookup finishes; before that its elapsed time is zero.
        var desdeLaAnterior = new System.Diagnostics.Stopwatch();
        for (int intento = 1; intento <= intentos; intento++)
        {
            bool cancelada = false;
            TimeSpan espera;
            // The wait is recomputed after each delay, since the needed remaining time depends on
            // both stopwatches.
            while ((espera = TiemposEmida.FaltaParaConsulta(
                        tiempos, intento, desdeElEnvio.Elapsed, desdeLaAnterior.Elapsed))
                   > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(espera, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during a wait ends the lookups quietly and returns null, so the
                    // caller then marks the sale pending.
                    cancelada = true;
                    break;
                }
            }
            if (cancelada)
            {
                break;
            }
            try
            {
                _logger.Info($"[Recarga] Consulta {intento}/{intentos}. Invoice={invoiceNo}");
                LookupTransactionResponse hit = await ConsultarTransaccionAsync(invoiceNo, ct)
                    .ConfigureAwait(false);
                // A blank response code counts as no result and moves on to the next attempt.
                if (!string.IsNullOrWhiteSpace(hit.ResponseCode))
                {
                    // 32 no resuelve nada: el proveedor aún no registra el folio.
                    if (ConsultaRecarga.SinRegistroTodavia(hit.ResponseCode))
                    {
                        _logger.Info(
                            $"[Recarga] Consulta {intento}/{intentos}: el proveedor aún no registra el folio {invoiceNo} (código 32); se vuelve a consultar.");
                        continue;
                    }
                    _logger.Info($"[Recarga] Consulta resuelta en el intento {intento}. " +
                                 $"Codigos={hit.ResponseCode}/{hit.H2H_RESULT_CODE}");
                    // A resolved lookup is reshaped as a sale answer so the caller classifies and
                    // stores it the same way as a direct answer.
                    return new PinDistSaleResponse
                    {
                        Version              = hit.Version,
                        InvoiceNo            = string.IsNullOrWhiteSpace(hit.InvoiceNo) ? invoiceNoText : hit.InvoiceNo,
                        ResponseCode         = hit.ResponseCode,
                        H2H_RESULT_CODE      = hit.H2H_RESULT_CODE,
                        ResponseMessage      = string.IsNullOrWhiteSpace(hit.ResponseMessage) ? "Resultado recuperado consultando al proveedor." : hit.ResponseMessage,
                        TransactionId        = hit.TransactionId,
                        CarrierControlNo     = hit.CarrierControlNo,
                        Pin                  = hit.Pin,
                        TransactionDateTime  = hit.TransactionDateTime
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"[Recarga] Consulta {intento} falló. Invoice={invoiceNo}", ex);
                // A failed lookup is absorbed; only running out of attempts ends the loop.
                continue;
            }
            finally
            {
                // Runs after every attempt, including continues, so the next wait is measured from
                // this lookup.
                desdeLaAnterior.Restart();
            }
        }

        return null;
    }

    private static string Enmascarar(string referencia)
        => RedaccionSensible.Enmascarar(referencia);

    /// <summary>
    /// Wrapper de conveniencia que delega en
    /// <see cref="ProcesarRecargaCompleta"/> con los valores por defecto.
    /// </summary>
    public async Task<PinDistSaleResponse> RealizarRecargaAsync(
        string telefono,
        decimal monto,
        string productId,
        CancellationToken ct = default)
    {
        return await ProcesarRecargaCompleta(telefono, monto, productId, ct: ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Consulta una transacción por su número de factura y combina el
    /// envoltorio de la respuesta con el detalle leído de su XML.
    /// </summary>
    /// <param name="invoiceNo">
    /// Número de factura; si no es positivo se levanta <see cref="ArgumentException"/>.
    /// </param>
    public async Task<LookupTransactionResponse> ConsultarTransaccionAsync(
        int invoiceNo,
        CancellationToken ct = default)
    {
        // Entrada tipada: imposible pasar basura.
        if (invoiceNo <= 0)
        { throw new ArgumentException("InvoiceNo inválido.", nameof(invoiceNo)); }
        // The same nine-digit padding as at sale time, so the lookup matches the invoice that was
        // sent.
        string invoiceNoText = invoiceNo.ToString("D9", CultureInfo.InvariantCulture);
        try
        {
            var lookup = await _soapClient
                .LookupTransactionByInvoiceNoAsync(invoiceNoText, ct)
                .ConfigureAwait(false);

            _logger.Info(
                $"LookupTransactionByInvoiceNo invoice={invoiceNoText}, " +
                $"code={lookup.ResponseCode}/{lookup.H2HResultCode}");

            var detalle = new LookupTransactionResponse();
            try
            {
                // An empty raw body leaves the detail fields blank rather than failing.
                if (!string.IsNullOrWhiteSpace(lookup.RawXml))
                {
                    detalle = EmidaParse.ParseLookupTransactionResponse(lookup.RawXml);
                }
            }
            catch (XmlException ex)
            {
                // Only XML errors in the detail are absorbed; the wrapper codes are still
                // returned.
                _logger.Error("No se pudo leer el detalle de la consulta invoice=" + invoiceNoText + ".", ex);
            }

            return new LookupTransactionResponse
            {
                InvoiceNo               = string.IsNullOrWhiteSpace(lookup.InvoiceNo) ? invoiceNoText : lookup.InvoiceNo,
                // Los códigos los manda el envoltorio, no el detalle.
                ResponseCode         = lookup.ResponseCode,
                H2H_RESULT_CODE      = lookup.H2HResultCode,
                ResponseMessage      = lookup.Message,
                TransactionId        = lookup.TransactionId,
                TransactionStatus    = lookup.TransactionStatus,
                CarrierControlNo     = detalle.CarrierControlNo,
                Pin                  = detalle.Pin,
                TransactionDateTime  = detalle.TransactionDateTime
            };
        }
        catch (Exception ex)
        {
            _logger.Error("Error en LookupTransactionByInvoiceNo invoice=" + invoiceNoText + ".", ex);
            throw;
        }
    }

    /// <summary>
    /// Versión legacy de <see cref="ObtenerProductosAsync"/> que devuelve
    /// el payload normalizado <see cref="EmidaProductCatalogResponse"/>
    /// sin mapear a <see cref="Product"/>.
    /// </summary>
    public Task<EmidaProductCatalogResponse> ObtenerCatalogoAsync(
        CancellationToken ct = default)
    {
        // Returns the catalogue without validation or saving, unlike the method that replaces the
        // stored one.
        return _soapClient.ProductFlowInfoServiceAsync(ct);
    }

    /// <summary>
    /// Versión legacy de <see cref="ConsultarTransaccionAsync(int, CancellationToken)"/>
    /// que recibe el invoice como string tal cual lo entrega el llamador.
    /// </summary>
    public Task<EmidaLookupResponse> ConsultarTransaccionAsync(
        string invoiceNo,
        CancellationToken ct = default)
    {
        // The string is passed on without validation or padding.
        return _soapClient.LookupTransactionByInvoiceNoAsync(invoiceNo, ct);
    }

    /// <summary>
    /// Consulta el saldo de la cuenta y devuelve el payload normalizado
    /// <see cref="EmidaBalanceResponse"/>.
    /// </summary>
    public Task<EmidaBalanceResponse> ConsultarSaldoAsync(
        CancellationToken ct = default)
    {
        return _soapClient.GetAccountBalanceAsync(ct);
    }

    /// <summary>
    /// Variante legacy de <see cref="ProcesarRecargaCompleta"/> que recibe
    /// un <see cref="EmidaSaleRequest"/> ya construido por el llamador
    /// en vez de los parámetros sueltos, y devuelve un
    /// <see cref="EmidaSaleResponse"/>.
    /// </summary>
    public async Task<EmidaSaleResponse> RealizarRecargaAsync(
        EmidaSaleRequest request,
        CancellationToken ct = default)
    {
        if (request == null) { throw new ArgumentNullException(nameof(request)); }
        if (string.IsNullOrWhiteSpace(request.Msisdn))
        { throw new ArgumentException("MSISDN requerido.", nameof(request)); }
        if (string.IsNullOrWhiteSpace(request.ProductId))
        { throw new ArgumentException("ProductId requerido.", nameof(request)); }
        if (request.Amount <= 0m)
        { throw new ArgumentException("Monto inválido.", nameof(request)); }

        // Goes through the full flow, so lock, duplicate window and persistence apply; category
        // follows the bill-payment flag.
        var salePayload = await ProcesarRecargaCompleta(
            request.Msisdn, request.Amount, request.ProductId,
            esPagoServicio: request.EsPagoServicio,
            categoria: request.EsPagoServicio ? CategoriaRecarga.Servicio : CategoriaRecarga.Recarga,
            ct: ct)
            .ConfigureAwait(false);

        // The raw XML is not passed back, so callers of this variant never receive the response
        // body.
        return new EmidaSaleResponse
        {
            InvoiceNo        = salePayload.InvoiceNo,
            ResponseCode     = salePayload.ResponseCode,
            H2HResultCode    = salePayload.H2H_RESULT_CODE,
            Message          = salePayload.ResponseMessage,
            TransactionId    = salePayload.TransactionId,
            AuthorizationCode = salePayload.AuthorizationCode,
            RawXml           = string.Empty
        };
    }
}

/// <summary>
/// La operación se quedó sin confirmación tras agotar los reenvíos y la
/// consulta; queda pendiente de reconciliación.
/// </summary>
public sealed class RecargaSinConfirmarException : TimeoutException
{
    /// <summary>Folio cuyo resultado no se pudo confirmar.</summary>
    public int InvoiceNo { get; }

    /// <summary>
    /// Error al MARCAR la operación como pendiente, si lo hubo. Null significa
    /// que quedó marcada; no null, que su estado sigue siendo «Enviando».
    /// </summary>
    public Exception? ErrorAlEncolar { get; }

    /// <summary>
    /// The message comes from the invoice alone; the provider failure is kept as the inner
    /// exception.
    /// </summary>
    public RecargaSinConfirmarException(int invoiceNo, Exception falloProveedor, Exception? errorAlEncolar = null)
        : base(IxriZo.Core.Recargas.IdempotenciaRecarga.TextoSinConfirmar(invoiceNo), falloProveedor)
    {
        InvoiceNo      = invoiceNo;
        ErrorAlEncolar = errorAlEncolar;
    }
}

/// <summary>
/// La recarga ya se había cobrado.
/// </summary>
public sealed class RecargaYaCobradaException : InvalidOperationException
{
    public RecargaYaCobradaException(string mensaje)
        : base(mensaje) { }
}
