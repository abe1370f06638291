using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Bancario;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Bancario;
using IxriZo.Helpers;
using static IxriZo.Core.Bancario.NetPayDevolucion;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Devolución con tarjeta a través de NetPay.
///
/// Qué se necesita para que sirva: el storeId y la llave de la API de devoluciones de NetPay.
/// Sin las dos, la devolución no se manda: queda registrada para resolverse después (reintentar,
/// confirmar que NetPay ya la aplicó, regresar en efectivo o en vale, o descartarla).
///
/// Dos llamadas: pedir el ticket (NetPay da la orden que exige en la devolución) y entonces
/// devolver con esa orden. El transactionId se lee de la respuesta guardada del cobro.
///
/// Un cobro solo (Origen = COBRO_SIN_VENTA) regresa el dinero sin tocar el corte: no hay venta
/// que cerrar. Lo demás es idéntico.
/// </summary>
public sealed partial class NetPayDevolucionService
{
    /// <summary>
    /// One shared client for every instance built without its own. The infinite timeout is
    /// deliberate: each call sets its own deadline through a linked token in EnviarAsync. Otherwise
    /// HttpClient's default 100-second timeout could cut off the 60-second refund wait plus the
    /// body read.
    /// </summary>
    private static readonly HttpClient _compartido = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly HttpClient _http;
    private readonly string _apiKey, _storeId, _urlTicket, _urlDevolucion;
    private readonly TimeSpan _esperaTicket, _esperaDevolucion;

    private const string SqlHayTabla =
        "SELECT CASE WHEN OBJECT_ID(N'dbo.NetPayDevoluciones','U') IS NULL THEN 0 ELSE 1 END";

    public const string TextoSinEsquema =
        "Esta base todavía no tiene el registro de devoluciones con tarjeta (V745): se crea al " +
        "actualizar el sistema (Verificar/Reparar tablas).";

    public NetPayDevolucionService(string? apiKey, string? storeId,
        string? urlTicket = null, string? urlDevolucion = null, HttpClient? http = null,
        TimeSpan? esperaTicket = null, TimeSpan? esperaDevolucion = null)
    {
        // Null becomes empty and blanks are trimmed, so FaltaConfiguracion only has to test Length
        // == 0.
        _apiKey = (apiKey ?? string.Empty).Trim();
        _storeId = (storeId ?? string.Empty).Trim();
        // Any blank URL falls back to the sandbox address. Only a non-blank configured value
        // replaces it.
        _urlTicket = string.IsNullOrWhiteSpace(urlTicket)
            ? "https://sandbox.api-netpay.com/ticket-sandbox/api/print-ticket" : urlTicket.Trim();
        _urlDevolucion = string.IsNullOrWhiteSpace(urlDevolucion)
            ? "https://sandbox.api-netpay.com/transaction-154/api/credit-api" : urlDevolucion.Trim();
        _http = http ?? _compartido;
        // Callers may shorten the waits. Otherwise the public defaults below apply: 30 s for the
        // ticket, 60 s for the refund.
        _esperaTicket = esperaTicket ?? EsperaTicket;
        _esperaDevolucion = esperaDevolucion ?? EsperaDevolucion;
    }

    public static readonly TimeSpan EsperaTicket = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan EsperaDevolucion = TimeSpan.FromSeconds(60);

    /// <summary>Arma el servicio con la llave y el storeId de Terminales; el storeId cae a la
    /// configuración de NetPay si Terminales no lo trae.</summary>
    public static NetPayDevolucionService DesdeConfiguracion(HttpClient? http = null)
    {
        var c = TerminalConfig.Cargar();
        var storeId = c.StoreId;
        // Terminales takes priority. The NetPay settings are read only when its storeId is blank,
        // and a failure there is only logged, leaving storeId blank so FaltaConfiguracion reports
        // it.
        if (string.IsNullOrWhiteSpace(storeId))
        {
            try { storeId = NetPayOptions.DesdeConfig().StoreId ?? string.Empty; }
            catch (Exception ex) { AppLogger.Debug("[NetPayDevolucion] storeId: " + ex.Message); }
        }
        return new NetPayDevolucionService(c.DevolucionApiKey, storeId,
            c.DevolucionUrlTicket, c.DevolucionUrl, http);
    }

    /// <summary>Lo que falta para poder devolver, o null si ya se puede. Se guarda como razón
    /// cuando se registra sin esos datos.</summary>
    public string? FaltaConfiguracion
    {
        get
        {
            // Only the first missing item is reported, the API key before the storeId, so fixing
            // one may reveal the other.
            if (_apiKey.Length == 0)
                return "Falta la llave de la API de devoluciones de NetPay (Configuración → " +
                       "Terminales). NetPay la entrega al habilitar las devoluciones.";
            if (_storeId.Length == 0)
                return "Falta el número de comercio (storeId) de NetPay en Configuración → " +
                       "Terminales.";
            return null;
        }
    }

    public bool Configurada => FaltaConfiguracion is null;

    /// <summary>
    /// Registra la devolución de un cobro y la manda a NetPay: primero pide el ticket y luego la
    /// devolución. El registro se hace con un applock sobre el cobro, para que dos cajas no
    /// devuelvan más de lo que queda. Si NetPay la aprueba y es de una venta, se asienta en el
    /// corte.
    /// </summary>
    public async Task<ResultadoDevolucionNetPay> SolicitarAsync(
        PeticionDevolucionNetPay p, CancellationToken ct = default, string? sinEnviarPorque = null)
    {
        if (p is null) throw new ArgumentNullException(nameof(p));
        var motivo = IxriZo.Core.Bancario.NetPayDevolucion.NormalizarMotivo(p.Motivo);
        // The record is written before anything goes to NetPay. Every outcome after this point has
        // an id and is closed on that row, even when nothing is sent.
        var (id, transactionId, errorRegistro) = Registrar(p, motivo);
        if (errorRegistro is not null)
            return ResultadoDevolucionNetPay.Negada(p.Monto, errorRegistro);

        // An explicit sinEnviarPorque overrides the configuration check. The request is then
        // recorded and closed as NO_ENVIADA without any HTTP call, even if the service is fully
        // configured.
        var faltaSql = string.IsNullOrWhiteSpace(sinEnviarPorque) ? FaltaConfiguracion : sinEnviarPorque.Trim();
        if (faltaSql is not null)
        {
            Cerrar(id, "NO_ENVIADA", null, null, "La devolución no se mandó: " + faltaSql,
                null, null, null);
            return new ResultadoDevolucionNetPay(id, "NO_ENVIADA", null,
                "La devolución no se mandó: " + faltaSql, p.Monto, false, null);
        }

        // The ticket request still honours the caller's token. Cancelling here means no refund was
        // sent, so leaving the row NO_ENVIADA is accurate.
        var (httpTicket, cuerpoT) = await EnviarAsync(_urlTicket,
            CuerpoTicket(_storeId, transactionId), _esperaTicket, ct).ConfigureAwait(false);
        // A timeout or network failure comes back as (null, null). LeerTicket then decides that it
        // is not valid, so the row closes as NO_ENVIADA with whatever body there was.
        var ticket = LeerTicket(httpTicket, cuerpoT);
        if (!ticket.Valido)
        {
            Cerrar(id, "NO_ENVIADA", ticket.Codigo, httpTicket, ticket.Mensaje, cuerpoT, null, ticket.OrderId);
            return new ResultadoDevolucionNetPay(id, "NO_ENVIADA", ticket.Codigo, ticket.Mensaje,
                p.Monto, false, null);
        }

        // The refund needs the orderId that the ticket just returned, so these two calls cannot be
        // reordered or run in parallel.
        var cuerpo = CuerpoDevolucion(_storeId, transactionId, ticket.OrderId, p.Monto, motivo);
        // Una vez enviada, la devolución no se cancela con el ct de la pantalla: la respuesta
        // tiene que quedar anotada aunque quien la pidió ya no espere.
        var (http, cuerpoResp) = await EnviarAsync(_urlDevolucion, cuerpo, _esperaDevolucion, CancellationToken.None)
            .ConfigureAwait(false);
        var resultado = LeerDevolucion(http, cuerpoResp);
        // The outcome is written before the caller is answered. Cerrar only touches a row still in
        // PENDIENTE, so it can never overwrite a resolution made from another till.
        Cerrar(id, resultado.Estatus, resultado.Codigo, http, resultado.Mensaje, cuerpoT, cuerpoResp, ticket.OrderId);
        if (resultado.Estatus != "APROBADA")
            return new ResultadoDevolucionNetPay(id, resultado.Estatus, resultado.Codigo,
                resultado.Mensaje, p.Monto, false, null);

        // The terminal log is written only for approved refunds, and its failures never change the
        // result.
        RegistrarEnTerminal(id, cuerpoResp, "Devolución aprobada por NetPay.");

        // Lo de arriba (el dinero en la tarjeta) ya está hecho y NetPay ya lo sabe: se asienta el
        // efectivo que le corresponde a la caja. Si eso falla, se ve en la lista para asentarlo a
        // mano: no se le dice al cliente que no se le devolvió el dinero si ya se le devolvió.
        if (p.Origen != "DEVOLUCION")
            return new ResultadoDevolucionNetPay(id, resultado.Estatus, resultado.Codigo,
                resultado.Mensaje, p.Monto, false, null);

        // A null result means the cash movement exists. Otherwise the refund stays approved but
        // unposted, and Listar keeps showing it until someone posts it.
        var errorAsiento = AsentarEnCorte(id, p.IdRepartidor);
        return new ResultadoDevolucionNetPay(id, resultado.Estatus, resultado.Codigo,
            resultado.Mensaje, p.Monto, errorAsiento is null, errorAsiento);
    }

    private static (int Id, string TransactionId, string? Error) Registrar(PeticionDevolucionNetPay p, string motivo)
    {
        using var cnn = SqlConnectionFactory.OpenNew("Registrar");
        // If the table is missing, nothing else is queried. The caller gets TextoSinEsquema
        // instead of a SQL error.
        if (cnn.ExecuteScalar<int>(SqlHayTabla) != 1)
            return (0, null!, TextoSinEsquema);
        var cobro = LeerCobro(cnn, null, p.ZaltanexTxnId);
        if (cobro is null) return (0, null!, "No se encontró el cobro de NetPay en esta base.");
        if (cobro.Estatus != "APROBADA")
            return (0, null!, "Ese cobro no está aprobado: no hay dinero que devolver.");
        var transactionId = TransactionIdDe(cnn, null, p.ZaltanexTxnId);
        if (string.IsNullOrWhiteSpace(transactionId))
            return (0, null!, "El cobro no guardó el identificador (transactionId) que NetPay pide " +
                              "para devolver: la devolución se hace desde el portal de NetPay.");
        transactionId = transactionId!.Trim();
        // 80 is the length used for TransactionIdNetPay in the lock name and in every query. A
        // longer value would be truncated and could collide with another charge's lock or rows.
        if (transactionId.Length > 80)
            return (0, null!, "El identificador del cobro no es válido para NetPay.");

        using var sqlCandado = SqlConnectionFactory.RestablecerAislamientoAlSalir(cnn);
        using var trx = cnn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
        try
        {
            // Lock owned by the transaction: it is released at Commit or Rollback, never left
            // held. It waits up to 15 s. sp_getapplock returns 0 or 1 when granted and a negative
            // value for timeout, deadlock, cancel or error.
            var resultado = cnn.ExecuteScalar<int>(
                "DECLARE @r INT; EXEC @r = sp_getapplock @Resource = @recurso, " +
                "@LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 15000; SELECT @r;",
                new { recurso = "NetPayDevolucion:" + transactionId }, transaction: trx);
            if (resultado < 0)
            {
                trx.Rollback();
                return (0, null!, "Otra caja está pidiendo una devolución de este mismo cobro: espere " +
                                  "un momento y vuelva a intentarlo.");
            }
            // All checks from here on run under the lock, so two tills cannot both pass them
            // against the same charge.
            if (HayCancelacionConfirmada(cnn, trx, p.ZaltanexTxnId, cobro.OrderId))
            {
                trx.Rollback();
                return (0, null!, "Ese cobro ya fue cancelado en la terminal: el dinero ya se le " +
                                  "regresó al cliente con la cancelación.");
            }
            // The sale is resolved from VentaId or the terminal log, so a charge whose row lost
            // its sale still counts as a sale's charge.
            var ventaDelCobro = VentaDelCobro(cnn, trx, cobro);
            if (p.Origen == "COBRO_SIN_VENTA" && ventaDelCobro.HasValue)
            {
                trx.Rollback();
                return (0, null!, "Ese cobro es de una venta: la devolución se hace desde la " +
                                  "devolución de mercancía de ese ticket, para que la mercancía y " +
                                  "el dinero queden juntos.");
            }
            // For a merchandise return, the request must name a sale and the charge must resolve
            // to that same sale. A null on either side is rejected.
            if (p.Origen == "DEVOLUCION" && (!p.IdVenta.HasValue || ventaDelCobro != p.IdVenta))
            {
                trx.Rollback();
                return (0, null!, "Ese cobro no es del ticket que se está devolviendo.");
            }
            // Reintento: la solicitud anterior se cierra antes de medir lo que queda
            if (p.IdSolicitudAnterior.HasValue)
            {
                var anterior = p.IdSolicitudAnterior!.Value;
                // Only an unresolved, non-approved row for this same transactionId can be
                // superseded. Zero rows means another till already resolved or retried it, and
                // nothing is inserted.
                var reemplazada = cnn.Execute(@"
UPDATE dbo.NetPayDevoluciones
   SET Resolucion = 'REINTENTADA', MotivoResolucion = @m, IdUsuarioResuelve = @u, IdUsuarioAutorizaResolucion = @a,
       FechaResolucion = " + HorarioSistema.SqlAhora() + @"
 WHERE IdNetPayDevolucion = @id AND Resolucion IS NULL AND Estatus IN ('RECHAZADA','NO_ENVIADA','SIN_CONFIRMAR','PENDIENTE')
   AND TransactionIdNetPay = @t;",
                    new
                    {
                        id = anterior, m = Texto(motivo, 200)!, u = p.IdUsuario, a = p.IdUsuarioAutoriza,
                        t = Ansi(transactionId, 80),
                    }, transaction: trx);
                if (reemplazada != 1)
                {
                    trx.Rollback();
                    return (0, null!, "Esa devolución ya la resolvió alguien más: actualice la lista.");
                }
            }
            // Dentro del candado, en la misma base en que se inserta: lo que valía antes puede
            // haber cambiado mientras se esperaba el turno.
            var solicitudes = LeerSolicitudes(cnn, trx, "TransactionIdNetPay = @t",
                new { t = Ansi(transactionId, 80) });
            // The amount left and the validation are both computed by NetPayDevolucion. A non-null
            // rechazo holds the message shown to staff.
            var disponible = IxriZo.Core.Bancario.NetPayDevolucion.Disponible(cobro.Monto, solicitudes);
            var rechazo = IxriZo.Core.Bancario.NetPayDevolucion.Validar(p.Monto, disponible, motivo);
            if (rechazo is not null) { trx.Rollback(); return (0, null!, rechazo); }

            // The row starts as PENDIENTE. IdVenta is stored only for DEVOLUCION, so a standalone
            // charge never carries a sale even if the request had one.
            var id = cnn.ExecuteScalar<int>(@"
INSERT INTO dbo.NetPayDevoluciones
    (Origen, IdVenta, FolioVenta, FolioDevolucion, ZaltanexTxnId, TransactionIdNetPay, Monto, MontoCobro, Motivo, Estatus,
     IdFormaPago, IdTienda, IdCaja, IdUsuario, IdUsuarioAutoriza, IdSolicitudAnterior)
VALUES (@origen, @venta, @folioVenta, @folioDev, @txn, @t, @monto, @montoCobro, @motivo, 'PENDIENTE',
        @forma, @tienda, @caja, @usuario, @autoriza, @anterior);
SELECT CAST(SCOPE_IDENTITY() AS INT);",
                new
                {
                    origen = Ansi(p.Origen, 16), venta = p.Origen == "DEVOLUCION" ? p.IdVenta : null,
                    folioVenta = Texto(p.FolioVenta, 60),
                    folioDev = Texto(p.FolioDevolucion, 60), txn = p.ZaltanexTxnId, t = Ansi(transactionId, 80),
                    monto = p.Monto, montoCobro = cobro.Monto, motivo = Texto(motivo, 200)!,
                    forma = p.IdFormaPago, tienda = p.IdTienda, caja = p.IdCaja,
                    usuario = p.IdUsuario, autoriza = p.IdUsuarioAutoriza, anterior = p.IdSolicitudAnterior,
                }, transaction: trx);
            // Committing releases the applock. The row now counts against the charge for any later
            // request.
            trx.Commit();
            return (id, transactionId, null);
        }
        catch
        {
            // Rollback itself can fail on a broken connection. That failure is swallowed so the
            // original exception is the one rethrown.
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    private static void Cerrar(int id, string estatus, string? codigo, int? http, string? mensaje,
        string? respuestaTicket, string? respuestaDevolucion, string? orderIdTicket)
    {
        // The Estatus = 'PENDIENTE' condition makes the first close win. Calling it again, or
        // after a resolution, changes nothing.
        var sql = @"
UPDATE dbo.NetPayDevoluciones
   SET Estatus = @estatus, Codigo = @codigo, HttpStatus = @http, Mensaje = @mensaje, RespuestaTicket = @rt,
       RespuestaDevolucion = @rd, OrderIdTicket = @orden, FechaRespuesta = " + HorarioSistema.SqlAhora() + @"
 WHERE IdNetPayDevolucion = @id AND Estatus = 'PENDIENTE';";
        // Two attempts, 500 ms apart, blocking the thread. If both fail, the error is only logged
        // and the row stays PENDIENTE for staff to resolve, while the caller still gets NetPay's
        // answer.
        for (int intento = 1; intento <= 2; intento++)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("Cerrar");
                cnn.Execute(sql, new
                {
                    id, estatus = Ansi(estatus, 16), codigo = Ansi(codigo, 8), http, mensaje = Texto(mensaje, 500),
                    rt = respuestaTicket, rd = respuestaDevolucion, orden = Ansi(orderIdTicket, 120),
                });
                return;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[NetPayDevolucion] no se pudo anotar la respuesta de la " +
                                $"solicitud {id} ({estatus}), intento {intento}", ex);
                if (intento == 1) Thread.Sleep(500);
            }
        }
    }

    private async Task<(int? Http, string? Cuerpo)> EnviarAsync(string url, string json,
        TimeSpan espera, CancellationToken ct)
    {
        try
        {
            // Linked to the caller's token, with the per-call wait added. Either one cancels both
            // the send and the body read.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(espera);
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            // The key goes in as the raw header value, with no scheme. TryAddWithoutValidation
            // keeps HttpClient from rejecting that format.
            req.Headers.TryAddWithoutValidation("Authorization", _apiKey);
            using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var cuerpo = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            // Non-success HTTP codes are not exceptions here. The status and body are returned for
            // LeerTicket or LeerDevolucion to interpret.
            return ((int)resp.StatusCode, cuerpo);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[NetPayDevolucion] sin respuesta de " + url + ": " + ex.Message);
            return (null, null);
        }
    }

    /// <summary>
    /// Asienta en el corte, como Dev:&lt;forma&gt;, el dinero de una devolución de venta que NetPay
    /// aprobó o que se confirmó a mano. La solicitud se liga a su movimiento en la misma
    /// transacción, y solo si todavía no tiene uno, para no asentarla dos veces.
    /// Devuelve null si quedó asentada (o ya lo estaba), o el motivo si no.
    /// </summary>
    public static string? AsentarEnCorte(int idSolicitud, int? idRepartidor = null)
    {
        try
        {
            var fila = Leer(idSolicitud);
            if (fila is null) return "No se encontró la devolución.";
            if (fila.Origen != "DEVOLUCION" || !fila.IdVenta.HasValue)
                return "La devolución de un cobro sin venta no se asienta en el corte: ese dinero " +
                       "nunca entró a la caja.";
            // Already linked to a movement counts as success, so calling this twice never posts
            // twice.
            if (fila.IdMovimientoCaja.HasValue) return null;
            // Either NetPay approved it or staff confirmed it by hand as APLICADA. Any other state
            // has no card money to account for.
            if (fila.Estatus != "APROBADA" && fila.Resolucion != "APLICADA")
                return "NetPay no ha aprobado esa devolución: no hay nada que asentar.";
            if (!(fila.IdFormaPago > 0))
                return "La devolución no dice con qué forma de pago se cobró: no se puede asentar.";
            // "Tarjeta" is only the fallback label when the payment form has no name.
            var nombreForma = FormasPagoFlags.NombreDe(fila.IdFormaPago!.Value, "Tarjeta");
            var concepto = $"Dev:{nombreForma} Devolución del ticket {fila.FolioVenta} (NetPay, " +
                           $"solicitud {fila.IdNetPayDevolucion})";
            // Ligar runs inside the movement's transaction. If it throws because another till got
            // there first, the movement is rolled back with it.
            CajaService.RegistrarMovimientoCaja(
                "Devuelto", fila.Monto, Recortar(concepto, 200),
                null, null, fila.IdFormaPago.Value, fila.IdVenta.Value,
                "Devolucion", false, idRepartidor, false,
                (cnn, trx, idMov) =>
                    Ligar(cnn, trx, idSolicitud, idMov, fila.IdFormaPago.Value, null));
            return null;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[NetPayDevolucion] no se asentó en el corte la solicitud {idSolicitud}: {ex.Message}");
            return ex.Message;
        }
    }

    /// <summary>Liga la solicitud al movimiento de caja que la asentó; con resolución, además la
    /// deja resuelta. Falla si otra caja ya la asentó o la resolvió.</summary>
    private static void Ligar(SqlConnection cnn, SqlTransaction trx, int idSolicitud, int idMovimiento,
        int idFormaLiquida, (string Resolucion, string? Motivo, int? IdUsuario, int? IdAutoriza)? resolucion)
    {
        // Without a resolution, this only links the movement to an approved or confirmed refund.
        // With one, it also records how the unreturned money was settled.
        var asignar = resolucion is null
            ? "IdMovimientoCaja = @mov, IdFormaPagoLiquida = @forma"
            : "IdMovimientoCaja = @mov, IdFormaPagoLiquida = @forma, Resolucion = @res, MotivoResolucion = @motivo, " +
              "IdUsuarioResuelve = @u, IdUsuarioAutorizaResolucion = @a, FechaResolucion = " + HorarioSistema.SqlAhora();
        // The two conditions are mutually exclusive. An approved refund can never also be settled
        // in cash, and an unapproved one cannot be posted as a card refund.
        var condicion = resolucion is null
            ? "AND (Estatus = 'APROBADA' OR Resolucion = 'APLICADA')"
            : "AND Resolucion IS NULL AND Estatus <> 'APROBADA'";
        var movidas = cnn.Execute(
            $"UPDATE dbo.NetPayDevoluciones SET {asignar} WHERE IdNetPayDevolucion = @id AND IdMovimientoCaja IS NULL {condicion};",
            new
            {
                id = idSolicitud, mov = idMovimiento, forma = idFormaLiquida,
                res = Ansi(resolucion?.Resolucion, 16), motivo = Texto(resolucion?.Motivo, 200),
                u = resolucion?.IdUsuario, a = resolucion?.IdAutoriza,
            }, transaction: trx);
        // Any count other than 1 aborts the enclosing transaction, which is what keeps a second
        // movement from being saved.
        if (movidas != 1)
            throw new InvalidOperationException("Esa devolución ya quedó asentada o resuelta desde otra " +
                                                "caja: no se registró otro movimiento.");
    }

    /// <summary>Anota la devolución en la bitácora de la terminal, junto al cobro que devuelve.</summary>
    private static void RegistrarEnTerminal(int idSolicitud, string? respuesta, string mensaje)
    {
        try
        {
            var fila = Leer(idSolicitud);
            // Refunds without a linked charge, or whose charge row is gone, are skipped silently.
            // This log is best-effort.
            if (fila is null || !fila.ZaltanexTxnId.HasValue) return;
            CobroLeido? cobro;
            using (var cnn = SqlConnectionFactory.OpenNew("RegistrarEnTerminal"))
                cobro = LeerCobro(cnn, null, fila.ZaltanexTxnId.Value);
            if (cobro is null) return;
            var resultado = new ResultadoPago
            {
                Aprobado = true,
                CodigoRespuesta = "02",
                Mensaje = mensaje,
                Monto = fila.Monto,
                OrderId = CobroTerminal.ReferenciaNetPay(cobro.Folio, cobro.OrderId),
                IdTransaccion = cobro.OrderId ?? string.Empty,
                RespuestaRaw = respuesta ?? string.Empty,
            };
            TransaccionTerminalRepo.Registrar(resultado, TipoOperacionTerminal.Devolucion, fila.IdVenta, null,
                fila.IdTienda ?? CajaService.TiendaActual,
                Program.UsuarioActual?.IdCaja ?? CajaService.CajaActual,
                Program.UsuarioActual?.IdUsuario, TerminalProveedor.NetPay.ToString());
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[NetPayDevolucion] registro de la terminal: " + ex.Message);
        }
    }

    /// <summary>NetPay sí aplicó la devolución aunque no lo confirmó: se anota como aplicada y,
    /// si es de una venta, se asienta en el corte.</summary>
    public static string? ConfirmarAplicada(int idSolicitud, string? motivo, int? idUsuario, int? idAutoriza,
        int? idRepartidor = null)
    {
        // The state is checked once here, then enforced again by the UPDATE's WHERE clause against
        // concurrent changes.
        string? error = PuedeResolver(idSolicitud, AccionDevolucion.ConfirmarAplicada, motivo,
            out var fila)!;
        if (error is not null) return error;
        using (var cnn = SqlConnectionFactory.OpenNew("ConfirmarAplicada"))
        {
            // APROBADA rows are excluded, so an approval that arrived from NetPay cannot also be
            // marked as confirmed by hand.
            var movidas = cnn.Execute(@"
UPDATE dbo.NetPayDevoluciones
   SET Resolucion = 'APLICADA', MotivoResolucion = @m, IdUsuarioResuelve = @u, IdUsuarioAutorizaResolucion = @a,
       FechaResolucion = " + HorarioSistema.SqlAhora() + @"
 WHERE IdNetPayDevolucion = @id AND Resolucion IS NULL AND Estatus <> 'APROBADA';",
                new { id = idSolicitud, m = Texto(NormalizarMotivo(motivo), 200), u = idUsuario, a = idAutoriza });
            if (movidas != 1) return "Esa devolución ya la resolvió alguien más: actualice la lista.";
        }
        RegistrarEnTerminal(idSolicitud, null,
            "Devolución confirmada a mano: NetPay sí la aplicó.");
        // fila was read before the update. Origen never changes, so using it here is still valid.
        if (fila!.Origen != "DEVOLUCION") return null;
        return AsentarEnCorte(idSolicitud, idRepartidor);
    }

    public static string? ResolverEnEfectivo(int idSolicitud, string? motivo,
        int? idUsuario, int? idAutoriza, int? idRepartidor = null)
    {
        string? error = PuedeResolver(idSolicitud, AccionDevolucion.Efectivo, motivo, out var fila);
        if (error is not null) return error;
        // Cash needs a payment form flagged as cash. Without one, nothing is recorded.
        var idEfectivo = FormasPagoFlags.IdEfectivoPreferido();
        if (idEfectivo is null)
            return "Ninguna forma de pago está marcada como efectivo (Catálogos → Formas de " +
                   "pago): no se puede regresar en efectivo.";
        var motivoLimpio = NormalizarMotivo(motivo);
        try
        {
            var nombreForma = FormasPagoFlags.NombreDe(idEfectivo.Value, "Efectivo");
            // Movement and resolution are saved together through Ligar. If the row was resolved
            // meanwhile, the exception rolls back the cash movement too.
            CajaService.RegistrarMovimientoCaja(
                "Devuelto", fila!.Monto,
                Recortar($"Dev:{nombreForma} Devolución del ticket {fila.FolioVenta} (NetPay no la " +
                         $"devolvió, solicitud {fila.IdNetPayDevolucion})", 200),
                null, null, idEfectivo.Value, fila.IdVenta!.Value,
                "Devolucion", false, idRepartidor, false,
                (cnn, trx, idMov) =>
                    Ligar(cnn, trx, idSolicitud, idMov, idEfectivo.Value,
                        ("EFECTIVO", motivoLimpio, idUsuario, idAutoriza)));
            return null;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[NetPayDevolucion] efectivo de la solicitud {idSolicitud}: {ex.Message}");
            return ex.Message;
        }
    }

    /// <summary>Lo mismo que ResolverEnEfectivo pero emite un vale de devolución en el monedero
    /// del cliente.</summary>
    public static (string? Folio, string? Error) ResolverEnVale(int idSolicitud, string? motivo,
        int? idUsuario, int? idAutoriza)
    {
        var error = PuedeResolver(idSolicitud, AccionDevolucion.Vale, motivo, out var fila);
        if (error is not null) return (null, error);
        var motivoLimpio = NormalizarMotivo(motivo);
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("ResolverEnVale");
            // Un solo trago: el documento del vale y ligarlo a la solicitud no pueden quedar a
            // medias.
            using var trx = cnn.BeginTransaction();
            try
            {
                var (_, folio) = Clientes.MonederoService.CrearValeDevolucion(
                    fila!.Monto, null,
                    "Devolución del ticket " + fila.FolioVenta + " (NetPay no la devolvió)",
                    $"Solicitud de devolución NetPay {fila.IdNetPayDevolucion}: {motivoLimpio}", idUsuario, trx,
                    null, fila.IdVenta);
                // Besides being unresolved and unapproved, the row must have no cash movement, so
                // it can never be settled both in cash and as a voucher.
                var movidas = cnn.Execute(@"
UPDATE dbo.NetPayDevoluciones
   SET Resolucion = 'VALE', FolioVale = @vale, MotivoResolucion = @m, IdUsuarioResuelve = @u, IdUsuarioAutorizaResolucion = @a,
       FechaResolucion = " + HorarioSistema.SqlAhora() + @"
 WHERE IdNetPayDevolucion = @id AND Resolucion IS NULL AND Estatus <> 'APROBADA' AND IdMovimientoCaja IS NULL;",
                    new { id = idSolicitud, vale = Texto(folio, 40), m = Texto(motivoLimpio, 200)!,
                          u = idUsuario, a = idAutoriza }, transaction: trx);
                // Throwing rather than returning sends control to the rollback below, which
                // cancels the voucher just issued.
                if (movidas != 1)
                    throw new InvalidOperationException("Esa devolución ya la resolvió alguien más: " +
                                                        "no se emitió el vale.");
                trx.Commit();
                return (folio, null);
            }
            catch
            {
                try { trx.Rollback(); } catch { }
                throw;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[NetPayDevolucion] vale de la solicitud {idSolicitud}: {ex.Message}");
            return (null, ex.Message);
        }
    }

    /// <summary>La dueña decide que no procede: deja de venir en las listas y queda anotado.</summary>
    public static string? Descartar(int idSolicitud, string? motivo, int? idUsuario, int? idAutoriza)
    {
        var error = PuedeResolver(idSolicitud, AccionDevolucion.Descartar, motivo, out _);
        if (error is not null) return error;
        using var cnn = SqlConnectionFactory.OpenNew("Descartar");
        // Approved refunds cannot be discarded. Card money was returned and must stay accounted
        // for.
        var movidas = cnn.Execute(@"
UPDATE dbo.NetPayDevoluciones
   SET Resolucion = 'DESCARTADA', MotivoResolucion = @m, IdUsuarioResuelve = @u, IdUsuarioAutorizaResolucion = @a,
       FechaResolucion = " + HorarioSistema.SqlAhora() + @"
 WHERE IdNetPayDevolucion = @id AND Resolucion IS NULL AND Estatus <> 'APROBADA';",
            new { id = idSolicitud, m = Texto(NormalizarMotivo(motivo), 200)!, u = idUsuario, a = idAutoriza });
        return movidas == 1 ? null : "Esa devolución ya la resolvió alguien más: actualice la lista.";
    }

    /// <summary>
    /// Ensaya otra vez una devolución anotada: o NetPay rechazó el intento o nunca recibió la
    /// instrucción. La solicitud vieja se cierra y el reenvío apunta a ella.
    /// El motivo de antes se conserva, para no tener que teclearlo de nuevo.
    /// </summary>
    public Task<ResultadoDevolucionNetPay> ReintentarAsync(int idSolicitud, string? motivo, int? idUsuario,
        int? idAutoriza, int? idRepartidor = null, CancellationToken ct = default)
    {
        var error = PuedeResolver(idSolicitud, AccionDevolucion.Reintentar, motivo, out var fila);
        // fila may be null when the row is missing or unreadable; the amount then reports as 0.
        if (error is not null) return Task.FromResult(ResultadoDevolucionNetPay.Negada(fila?.Monto ?? 0, error));
        // The new request carries idSolicitud as its previous request. Registrar then closes the
        // old row as REINTENTADA inside the lock, before the amount left is measured.
        var p = new PeticionDevolucionNetPay(fila!.ZaltanexTxnId!.Value, fila.Monto,
            string.IsNullOrWhiteSpace(motivo) ? fila.Motivo : motivo!,
            fila.Origen, fila.IdVenta, fila.FolioVenta, fila.FolioDevolucion, fila.IdFormaPago,
            fila.IdTienda ?? CajaService.TiendaActual, Program.UsuarioActual?.IdCaja ?? CajaService.CajaActual,
            idUsuario, idAutoriza, idRepartidor, idSolicitud);
        return SolicitarAsync(p, ct);
    }

    /// <summary>
    /// Comprueba que la acción todavía proceda para la devolución. El motivo es obligatorio en
    /// todas menos en reintentar, que conserva el anterior.
    /// </summary>
    private static string? PuedeResolver(int idSolicitud, AccionDevolucion accion, string? motivo,
        out FilaDevolucionNetPay? fila)
    {
        fila = null;
        try { fila = Leer(idSolicitud); }
        catch (Exception ex) { return "No se pudo leer la devolución: " + ex.Message; }
        if (fila is null) return "No se encontró la devolución.";
        if (accion != AccionDevolucion.Reintentar && NormalizarMotivo(motivo).Length == 0)
            return "Escriba el motivo: es lo que explica después por qué se resolvió así.";
        // Acciones returns bit flags for the actions allowed now. It takes the current time, so
        // what is allowed can change with the request's age.
        if ((Acciones(fila.Solicitud, HorarioSistema.Ahora()) & accion) == 0)
            return "Esa acción ya no procede para esta devolución (" +
                   Describir(EstatusVisible(fila.Estatus, fila.FechaSolicitud, HorarioSistema.Ahora())) +
                   (fila.Resolucion is null ? "" : ", " + DescribirResolucion(fila.Resolucion)) +
                   ").";
        // Retrying needs the original charge to rebuild the request; without it, the merchandise
        // return is the only path.
        if (accion == AccionDevolucion.Reintentar && !fila.ZaltanexTxnId.HasValue)
            return "La devolución no conserva su cobro: pídala desde la devolución de mercancía.";
        return null;
    }

    /// <summary>
    /// A fixed Length keeps the parameter size stable across calls. Longer values are cut silently
    /// to fit the column.
    /// </summary>
    private static Dapper.DbString Ansi(string? s, int largo) =>
        new() { Value = s is null ? null : Recortar(s, largo), IsAnsi = true, Length = largo };

    private static Dapper.DbString Texto(string? s, int largo) =>
        new() { Value = s is null ? null : Recortar(s, largo), IsAnsi = false, Length = largo };

    private static string Recortar(string s, int max) => s.Length > max ? s.Substring(0, max) : s;
}
