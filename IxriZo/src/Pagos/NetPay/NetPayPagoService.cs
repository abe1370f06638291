/*
 * Runs NetPay terminal operations by pairing an HTTP order with a database wait. Each operation
 * posts JSON through NetPaySmartClient and classifies the acknowledgment. It then polls
 * NetPayRespuestas for a response of the expected class that matches the transaction, orderId or
 * folio. A charge is inserted into PagosNetPay as PENDIENTE before the order is sent, then set to
 * RECHAZADA, SIN_CONFIRMAR or the status the terminal reports. Localizar maps an orderId or folio
 * to the newest PagosNetPay row, and cancellation, reprint, FolioDe and EstaCancelado all rely on
 * it.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using IxriZo.Core.Bancario;
using IxriZo.Helpers;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Motor de pagos NetPay SmartPOS: registra el cobro en <c>PagosNetPay</c>, manda la orden a la
/// terminal y espera la respuesta que el callback deja en <c>NetPayRespuestas</c>. Cancelación,
/// reimpresión y consulta de estatus siguen el mismo camino (orden + respuesta).
/// </summary>
public sealed class NetPayPagoService
{
    private readonly NetPaySmartClient _client;

    /// <summary>Opciones con que opera el motor.</summary>
    public NetPayOptions Opciones { get; }

    public NetPayPagoService(NetPayOptions? opciones = null, NetPaySmartClient? client = null)
    {
        // With no options passed, they are read from config, and the client is built from the same
        // options, so both use one base URL and one set of credentials.
        Opciones = opciones ?? NetPayOptions.DesdeConfig();
        _client = client ?? new NetPaySmartClient(Opciones);
    }

    /// <summary>
    /// Cobra en la terminal. <paramref name="propina"/> se manda según <paramref name="mandarPropina"/>
    /// y <paramref name="topePropinaPct"/> (si vienen nulos, los de las opciones).
    /// </summary>
    public async Task<NetPayCobroResult> CobrarAsync(decimal monto, int? idVenta, int? meses, decimal? propina,
        decimal? topePropinaPct, bool? mandarPropina, string orderId, string? referencia, CancellationToken ct = default)
    {
        // PlanearPropina decides what is actually sent; the stored MontoSolicit and the posted
        // amount both come from envio.Importe, not from monto directly.
        var envio = NetPayPromocion.PlanearPropina(monto, propina ?? 0m,
            mandarPropina ?? Opciones.MandarPropina, topePropinaPct ?? Opciones.TopePropinaPct);
        // The local transaction id is stored as ZaltanexTxnId and also sent under traceability in
        // "N" form (32 hex digits), so a callback row can be matched back to this charge.
        var txn = Guid.NewGuid();
        // The row exists before the order leaves, so a charge whose reply is lost still has a
        // PENDIENTE record. orderId fills both OrderId and Folio; OrderId can later be replaced by
        // the terminal's value.
        using (var cnn = SqlConnectionFactory.OpenNew("NetPay.Cobrar"))
            cnn.Execute(@"INSERT INTO dbo.PagosNetPay (ZaltanexTxnId, VentaId, MontoSolicit, Estatus, OrderId, Folio, Referencia, PropinaSolicit)
VALUES (@txn, @idVenta, @monto, 'PENDIENTE', @orderId, @orderId, @referencia, @propina)",
                new { txn, idVenta, monto = envio.Importe, orderId, referencia, propina = envio.Propina });

        var cuerpo = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["serialNumber"] = Opciones.SerialNumber,
            ["storeId"] = Opciones.StoreId,
            ["amount"] = envio.Importe,
            ["msi"] = NetPayDespacho.FormatoMsi(meses),
            ["tipAmount"] = NetPayDespacho.FormatoPropina(envio.Propina),
            ["folioNumber"] = orderId,
            ["traceability"] = new Dictionary<string, string> { ["zaltanexTxnId"] = txn.ToString("N") },
        });
        // The optional wake delay honours the token; if it is cancelled, the exception propagates
        // and the row stays PENDIENTE.
        if (Opciones.WakeDelaySeconds > 0)
            await Task.Delay(TimeSpan.FromSeconds(Opciones.WakeDelaySeconds), ct).ConfigureAwait(false);
        // PostAsync returns (null, null) when there was no HTTP response at all.
        var (http, resp) = await _client.PostAsync(Opciones.SalePath, cuerpo, ct).ConfigureAwait(false);
        var acuse = NetPayDespacho.LeerAcuse(resp);

        // Only a NoEnviado classification marks the charge RECHAZADA right away; any other result
        // goes on to wait for the terminal.
        if (NetPayDespacho.Clasificar("sale", http, acuse) == ResultadoDespacho.NoEnviado)
        {
            // An acknowledgment that explicitly says not sent is reported as an unregistered
            // serial number; any other failure reports the HTTP code.
            var msg = acuse == AcuseDespacho.NoEnviado
                ? "La terminal no está dada de alta en NetPay: revise el número de serie."
                : $"NetPay no recibió la orden (HTTP {http}).";
            Actualizar(txn, "RECHAZADA", null, msg);
            return new NetPayCobroResult { Estatus = "RECHAZADA", ZaltanexTxnId = txn.ToString("N"), Folio = orderId, Mensaje = msg };
        }

        var r = await EsperarAsync(txn, orderId, ClaseResultadoNetPay.Venta, ct).ConfigureAwait(false);
        if (r is null)
        {
            const string msg = "La terminal no confirmó el cobro: consulte su estatus antes de cobrar de nuevo.";
            using var cnn = SqlConnectionFactory.OpenNew("NetPay.SinConfirmar");
            // The Estatus = 'PENDIENTE' condition stops this from overwriting a row whose status
            // has already changed, and SinConfirmarUtc records when the charge became unconfirmed.
            cnn.Execute("UPDATE dbo.PagosNetPay SET Estatus = 'SIN_CONFIRMAR', SinConfirmarUtc = SYSUTCDATETIME(), Mensaje = @msg WHERE ZaltanexTxnId = @txn AND Estatus = 'PENDIENTE'",
                new { txn, msg });
            return new NetPayCobroResult { Estatus = "SIN_CONFIRMAR", ZaltanexTxnId = txn.ToString("N"), Folio = orderId, Mensaje = msg };
        }

        // A response without a charge status counts as RECHAZADA.
        var estatus = r.EstatusCobro ?? "RECHAZADA";
        // Keeps the last four characters, so "411111******1234" gives "1234"; four characters or
        // fewer are kept as they are, and null gives "".
        var ultimos4 = (r.CardNumber ?? "").Length > 4 ? r.CardNumber![^4..] : r.CardNumber ?? "";
        // Amount texts that cannot be parsed become 0 through Decimal.
        var cobrado = Decimal(r.Amount);
        var propinaRep = Decimal(r.TipAmount);
        // COALESCE keeps the local orderId when the response has none; Marca uses CardTypeName and
        // falls back to BankName. MontoCobrado and Propina store the raw response texts.
        using (var cnn = SqlConnectionFactory.OpenNew("NetPay.Respuesta"))
            cnn.Execute(@"UPDATE dbo.PagosNetPay SET Estatus = @estatus, ResponseCode = @ResponseCode, AuthCode = @AuthCode,
 OrderId = COALESCE(@OrderId, OrderId), Marca = @Marca, Ultimos4 = @ultimos4, TipoTarjeta = @TipoTarjeta, MontoCobrado = @Amount,
 Propina = @TipAmount, Mensaje = @Message, FechaTerminal = @TransDate, FechaResp = SYSUTCDATETIME()
WHERE ZaltanexTxnId = @txn",
                new { txn, estatus, r.ResponseCode, r.AuthCode, r.OrderId, Marca = r.CardTypeName ?? r.BankName, ultimos4,
                      TipoTarjeta = r.CardType, r.Amount, r.TipAmount, r.Message, r.TransDate });
        // Folio is the local orderId, while OrderId is the terminal's. Propina is what
        // PropinaDeMas derives from the reported and the sent tip, and Mensaje uses the promotion
        // warning when there is one.
        return new NetPayCobroResult
        {
            Aprobada = r.Aprobada,
            Estatus = estatus,
            ZaltanexTxnId = txn.ToString("N"),
            ResponseCode = r.ResponseCode ?? "",
            AuthCode = r.AuthCode ?? "",
            OrderId = r.OrderId ?? "",
            Folio = orderId,
            Marca = r.CardTypeName ?? r.BankName ?? "",
            Ultimos4 = ultimos4,
            TipoTarjeta = r.CardType ?? "",
            MontoCobrado = cobrado,
            Propina = NetPayPromocion.PropinaDeMas(propinaRep, envio.Propina ?? 0m),
            PropinaEnviada = envio.Propina ?? 0m,
            Meses = meses ?? 0,
            Mensaje = NetPayPromocion.AvisoPromocionRechazada(meses, r.Message) ?? r.Message ?? "",
        };
    }

    /// <summary>Cancela un cobro aprobado (por orderId o folio) y espera la confirmación de la terminal.</summary>
    public async Task<NetPayCancelacionResult> CancelarCobroAsync(string ordenOFolio, CancellationToken ct = default)
    {
        // When no row matches, the given text is used as both orderId and folio.
        var cobro = Localizar(ordenOFolio);
        var orderId = cobro?.OrderId ?? ordenOFolio;
        var folio = cobro?.Folio ?? ordenOFolio;
        var cuerpo = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["serialNumber"] = Opciones.SerialNumber,
            ["storeId"] = Opciones.StoreId,
            ["orderId"] = orderId,
        });
        var (http, resp) = await _client.PostAsync(Opciones.CancelPath, cuerpo, ct).ConfigureAwait(false);
        var acuse = NetPayDespacho.LeerAcuse(resp);
        // If the order was not sent, nothing is awaited and the row is left as it was.
        if (NetPayDespacho.Clasificar(NetPayResultado.OperacionCancelar, http, acuse) == ResultadoDespacho.NoEnviado)
            return new NetPayCancelacionResult { Estado = EstadoCancelacionNetPay.NoEnviada, OrderId = orderId, Folio = folio,
                Mensaje = $"NetPay no recibió la cancelación (HTTP {http})." };

        // Without a local row the transaction id is null, and a SQL equality with NULL never
        // matches, so only the orderId can find the response.
        var r = await EsperarAsync(cobro?.ZaltanexTxnId, orderId, ClaseResultadoNetPay.Cancelacion, ct).ConfigureAwait(false);
        if (r is null)
            return new NetPayCancelacionResult { Estado = EstadoCancelacionNetPay.SinRespuesta, OrderId = orderId, Folio = folio,
                ZaltanexTxnId = cobro?.ZaltanexTxnId.ToString("N") ?? "",
                Mensaje = "La terminal no confirmó la cancelación: consulte el estatus del cobro." };

        // Only response code "00" counts as a confirmed cancellation.
        var confirmada = r.ResponseCode == "00";
        // «CANCELADA» es una espera abandonada, sin confirmar; la cancelación confirmada queda «ANULADA».
        if (confirmada && cobro is not null)
            Actualizar(cobro.ZaltanexTxnId, "ANULADA", r.ResponseCode, r.Message);
        // A rejected cancellation leaves the row's status unchanged; a confirmed one with no local
        // row returns Confirmada without updating anything.
        return new NetPayCancelacionResult
        {
            Estado = confirmada ? EstadoCancelacionNetPay.Confirmada : EstadoCancelacionNetPay.Rechazada,
            OrderId = orderId, Folio = folio, ZaltanexTxnId = cobro?.ZaltanexTxnId.ToString("N") ?? "",
            ResponseCode = r.ResponseCode ?? "", Mensaje = r.Message ?? "",
        };
    }

    /// <summary>Cancela el cobro; sin esperar a quien lo pidió más que la propia cancelación.</summary>
    public Task<NetPayCancelacionResult> CancelarAsync(string orderId, CancellationToken ct = default)
        => CancelarCobroAsync(orderId, ct);

    /// <summary>Pide a la terminal la reimpresión del comprobante del cobro.</summary>
    public async Task<(bool ok, string mensaje)> ReimprimirCobroAsync(string ordenOFolio, CancellationToken ct = default)
    {
        // The stored folio is looked up first, because the reprint order is sent by folio.
        var (http, resp) = await PedirReimpresionAsync(FolioDe(ordenOFolio), ct).ConfigureAwait(false);
        // Success needs both an Enviado acknowledgment and a 2xx code; this does not wait for the
        // terminal's reprint response.
        return NetPayDespacho.LeerAcuse(resp) == AcuseDespacho.Enviado && http is >= 200 and < 300
            ? (true, "La terminal recibió la reimpresión.")
            : (false, $"NetPay no aceptó la reimpresión (HTTP {http}).");
    }

    /// <summary>
    /// Estatus real de un folio: se pide su reimpresión y la respuesta de la terminal
    /// (módulo de reimpresión) dice si quedó aprobado, cancelado, declinado o reversado.
    /// </summary>
    public async Task<NetPayEstatusFolio> ConsultarEstatusAsync(string folio, CancellationToken ct = default)
    {
        // The HTTP result of the reprint order is ignored; the answer comes only from the
        // Reimpresion response for this folio.
        await PedirReimpresionAsync(folio, ct).ConfigureAwait(false);
        var r = await EsperarAsync(null, folio, ClaseResultadoNetPay.Reimpresion, ct).ConfigureAwait(false);
        if (r is null)
            return new NetPayEstatusFolio { Folio = folio, Descripcion = "La terminal no respondió la consulta del folio " + folio + "." };
        // Compares FolioNumber, or OrderId when FolioNumber is missing, ignoring case.
        var coincide = string.Equals(r.FolioNumber ?? r.OrderId, folio, StringComparison.OrdinalIgnoreCase);
        var estatus = r.EstatusCobroPorFolio ?? "";
        var modulo = NetPayResultado.DescribirModulo(r.ReprintModule);
        // The description uses the module text and falls back to the terminal's message when that
        // text is empty.
        return new NetPayEstatusFolio
        {
            Folio = folio, Respondio = true, FolioCoincide = coincide,
            ReprintModule = r.ReprintModule ?? "", ResponseCode = r.ResponseCode ?? "",
            Mensaje = r.Message ?? "", EstatusCobro = estatus, Respuesta = r,
            Descripcion = coincide
                ? $"Folio {folio}: {(modulo.Length > 0 ? modulo : r.Message)}"
                : $"La terminal respondió con otro folio ({r.FolioNumber}) en lugar de {folio}.",
        };
    }

    /// <summary>Liga a la venta guardada el cobro NetPay (por su ZaltanexTxnId).</summary>
    public static void VincularVenta(string zaltanexTxnId, int idVenta)
    {
        // A text that is not a Guid, in either "N" or dashed form, is ignored without error.
        if (!Guid.TryParse(zaltanexTxnId, out var txn)) return;
        using var cnn = SqlConnectionFactory.OpenNew("NetPay.VincularVenta");
        cnn.Execute("UPDATE dbo.PagosNetPay SET VentaId = @idVenta WHERE ZaltanexTxnId = @txn", new { idVenta, txn });
    }

    /// <summary>True si el cobro de ese orderId/folio ya quedó cancelado en NetPay.</summary>
    public static bool EstaCancelado(string ordenOFolio)
        => string.Equals(Localizar(ordenOFolio)?.Estatus?.Trim(), "ANULADA", StringComparison.OrdinalIgnoreCase);

    /// <summary>Folio con que NetPay conoce el cobro de ese orderId (o el mismo texto si ya es folio).</summary>
    public static string FolioDe(string ordenOFolio)
    {
        var c = Localizar(ordenOFolio);
        // A row with a folio returns that folio; with no row or an empty folio, the input comes
        // back unchanged.
        return string.IsNullOrWhiteSpace(c?.Folio) ? ordenOFolio : c!.Folio!;
    }

    private static CobroLocalizadoRow? Localizar(string ordenOFolio)
    {
        using var cnn = SqlConnectionFactory.OpenNew("NetPay.Localizar");
        // Either column can match; when several rows share the value, the newest by FechaAlta
        // wins.
        return cnn.QueryFirstOrDefault<CobroLocalizadoRow>(
            "SELECT TOP 1 ZaltanexTxnId, Estatus, OrderId, Folio FROM dbo.PagosNetPay WHERE OrderId = @x OR Folio = @x ORDER BY FechaAlta DESC",
            new { x = ordenOFolio });
    }

    private Task<(int? Http, string? Cuerpo)> PedirReimpresionAsync(string folio, CancellationToken ct)
        => _client.PostAsync(Opciones.ReprintPath, JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["serialNumber"] = Opciones.SerialNumber,
            ["storeId"] = Opciones.StoreId,
            ["folioNumber"] = folio,
        }), ct);

    /// <summary>
    /// Espera (sondeando <c>NetPayRespuestas</c>) la respuesta de la clase pedida para la transacción
    /// o el orderId/folio; null si no llega en el tiempo de espera.
    /// </summary>
    private async Task<NetPayResultado?> EsperarAsync(Guid? txn, string orderOFolio, ClaseResultadoNetPay clase, CancellationToken ct)
    {
        // The deadline comes from EsperaEfectivaSeg applied to PollTimeoutSeconds.
        var limite = DateTime.UtcNow.AddSeconds(NetPayDespacho.EsperaEfectivaSeg(Opciones.PollTimeoutSeconds));
        long ultimo = 0;
        // Takes the highest IdRespuesta before waiting, so only rows added afterwards are
        // considered; an empty table gives 0.
        using (var cnn = SqlConnectionFactory.OpenNew("NetPay.Esperar"))
            ultimo = cnn.ExecuteScalar<long?>("SELECT MAX(IdRespuesta) FROM dbo.NetPayRespuestas") ?? 0;
        while (DateTime.UtcNow < limite)
        {
            // Each round waits first; a cancelled token throws here and ends the wait.
            await Task.Delay(Opciones.PollIntervalMs, ct).ConfigureAwait(false);
            List<RespuestaNetPayRow> filas;
            using (var cnn = SqlConnectionFactory.OpenNew("NetPay.Esperar"))
                filas = cnn.Query<RespuestaNetPayRow>(
                    @"SELECT IdRespuesta, Clase, Folio, OrderId, ResponseCode, ReprintModule, Payload FROM dbo.NetPayRespuestas
WHERE IdRespuesta > @ultimo AND (ZaltanexTxnId = @txn OR OrderId = @x OR Folio = @x) ORDER BY IdRespuesta",
                    new { ultimo, txn, x = orderOFolio }).ToList();
            // Rows are read in arrival order, and the first row of the requested class wins. Rows
            // of other classes are skipped, but ultimo stays the same, so they are read again on
            // every round.
            foreach (var f in filas)
            {
                var r = NetPayResultado.Leer(f.Payload);
                if (r.Clase == clase) return r;
            }
        }
        // Reaching the deadline with no matching class returns null, and callers treat null as
        // unconfirmed.
        return null;
    }

    private static void Actualizar(Guid txn, string estatus, string? responseCode, string? mensaje)
    {
        using var cnn = SqlConnectionFactory.OpenNew("NetPay.Actualizar");
        // COALESCE keeps the stored ResponseCode when null is passed, as it is for a RECHAZADA set
        // before any response.
        cnn.Execute("UPDATE dbo.PagosNetPay SET Estatus = @estatus, ResponseCode = COALESCE(@responseCode, ResponseCode), Mensaje = @mensaje, FechaResp = SYSUTCDATETIME() WHERE ZaltanexTxnId = @txn",
            new { txn, estatus, responseCode, mensaje });
    }

    /// <summary>
    /// Parses with the invariant culture, so "1,250.50" gives 1250.50; null or invalid text gives
    /// 0.
    /// </summary>
    private static decimal Decimal(string? texto)
        => decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
}
