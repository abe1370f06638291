using System.Data;
using System.Globalization;
using Dapper;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Bancario;
using IxriZo.Configuracion;
using IxriZo.Core.Bancario;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;

namespace IxriZo.Pagos.NetPay;

/// <summary>Lo que pasó con un cargo que apareció APROBADO cuando el kiosko ya no esperaba
/// el cobro. Sale de <see cref="NetPayCobroDesatendido.RevisarAsync"/>.</summary>
/// <remarks>Mensaje es el de la cancelación; el desenlace es lo que decide el aviso que se
/// muestra.</remarks>
public sealed record ResultadoTardio(
    CobroTardio Cobro,
    DesenlaceCobroTardio Desenlace,
    string Mensaje);

/// <summary>
/// Cobro con la terminal NetPay desde el kiosko y atención de los cargos que la terminal
/// aprobó cuando el kiosko ya había dejado de esperar.
/// </summary>
/// <remarks>
/// Un cargo aprobado fuera de tiempo se manda a cancelar; si la terminal no confirma la
/// cancelación, queda en la cola de reversos y se avisa al personal. Nada de esto toca la
/// venta: en el kiosko un cobro lleva Venta en null hasta que se entrega.
/// </remarks>
public sealed class NetPayCobroDesatendido
{
    private readonly int? _idCaja;
    private readonly int _idTienda;
    private readonly int? _idUsuario;
    private readonly Func<NetPayPagoService> _servicio;
    private int _revisando;

    /// <summary>
    /// This filter is appended to both queries so they only see this kiosk's charges. A row must be
    /// marked SinConfirmarUtc, not discarded, have a kiosk reference, and have a folio that starts
    /// with this register's prefix and has exactly its length. The length check keeps a longer
    /// folio from another register that shares the prefix from matching.
    /// </summary>
    private const string SqlDeEsteKiosko = @"
  AND p.SinConfirmarUtc IS NOT NULL AND p.DescartadoUtc IS NULL
  AND p.Referencia LIKE @ref AND p.Folio LIKE @prefijo AND LEN(p.Folio) = @largo";

    private readonly HashSet<Guid> _vistos = new();
    private readonly Dictionary<Guid, int> _intentos = new();
    private readonly HashSet<Guid> _dejados = new();

    public NetPayCobroDesatendido(int? idCaja, Func<NetPayPagoService>? servicio = null,
        int idTienda = 0, int? idUsuario = null)
    {
        _idCaja = idCaja;
        _idTienda = idTienda;
        _idUsuario = idUsuario;
        _servicio = servicio ?? (() => new NetPayPagoService(null, null));
    }

    /// <summary>Los segundos que el kiosko espera la respuesta de la terminal; 200 si no se
    /// pueden leer las opciones del servicio.</summary>
    public int EsperaSegundos
    {
        get
        {
            // If the options can't be read, the wait is 200 seconds, the same window
            // TerminalEnOtraOperacion uses.
            try { return NetPayDespacho.EsperaEfectivaSeg(_servicio().Opciones.PollTimeoutSeconds); }
            catch { return 200; }
        }
    }

    /// <summary>Cobra con la terminal y espera su respuesta. El folio lo genera la caja y la
    /// referencia lleva la comanda.</summary>
    /// <remarks>
    /// Si se cancela la espera o falla sin resultado, se devuelve un resultado CANCELADA o
    /// SIN_CONFIRMAR con el folio. La operación se registra cuando quedó aprobada, sin
    /// confirmar o con un identificador de transacción.
    /// </remarks>
    public async Task<NetPayCobroResult> CobrarAsync(decimal monto, int idComanda, CancellationToken ct = default)
    {
        var folio = CobroTerminal.GenerarOrderId(_idCaja);

        NetPayPagoService servicio;
        NetPayCobroResult resultado;
        // Building the service can throw. In that case no folio is returned and nothing is
        // recorded, because no request reached the terminal.
        try { servicio = _servicio(); }
        catch (Exception ex)
        {
            AppLogger.Error($"[Kiosko] no se pudo preparar el cobro de la orden {idComanda}: {ex.Message}", ex);
            return new NetPayCobroResult
            {
                Estatus = "ERROR",
                Mensaje = "No se pudo preparar el cobro con la terminal.",
            };
        }

        try
        {
            resultado = await servicio.CobrarAsync(monto, null, null, null, null, null,
                folio, CobroKiosko.Referencia(idComanda), ct);
        }
        catch (OperationCanceledException)
        {
            resultado = new NetPayCobroResult
            {
                Estatus = "CANCELADA",
                Folio = folio,
                Mensaje = "Se dejó de esperar a la terminal. Si el cliente paga, el cargo se cancela automáticamente.",
            };
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[Kiosko] el cobro {folio} de la orden {idComanda} falló sin resultado: {ex.Message}", ex);
            resultado = new NetPayCobroResult
            {
                Estatus = "SIN_CONFIRMAR",
                Folio = folio,
                Mensaje = "No se pudo confirmar el cobro con la terminal.",
            };
        }

        // The operation is recorded whenever the terminal may have the charge: when it was
        // approved, when it is unconfirmed, or when there is a transaction id. A CANCELADA result
        // with no id is not recorded.
        if (resultado.Aprobada || resultado.SinConfirmar || !string.IsNullOrEmpty(resultado.ZaltanexTxnId))
            Registrar(NetPaySmartService.AResultadoPago(resultado, monto, folio), TipoOperacionTerminal.Venta);
        return resultado;
    }

    /// <summary>Los cargos APROBADOS de las últimas 24 horas que no tienen venta y son de este
    /// kiosko, sin los que ya constan como cancelados
    /// (<see cref="NetPayConciliacionRepo.SqlSinCancelar"/>).</summary>
    internal static string SqlTardios(bool hayRespuestas)
    {
        var sql = $@"
SELECT p.ZaltanexTxnId, p.Folio, p.OrderId, p.Referencia, p.FechaAlta,
       CASE WHEN TRY_CONVERT(decimal(18,2), p.MontoCobrado) > 0
            THEN TRY_CONVERT(decimal(18,2), p.MontoCobrado)
            ELSE p.MontoSolicit END AS Monto
FROM dbo.PagosNetPay p
WHERE p.Estatus = 'APROBADA'
  AND p.VentaId IS NULL
  AND p.OrderId IS NOT NULL
  AND p.OrderId <> ''
  AND p.FechaAlta >= DATEADD(HOUR, -24, SYSUTCDATETIME())
{SqlDeEsteKiosko}
{NetPayConciliacionRepo.SqlSinCancelar(hayRespuestas)}
ORDER BY p.FechaAlta;";
        return sql;
    }

    /// <summary>Si la tabla tiene las columnas que identifican al kiosko, y si existe
    /// dbo.NetPayRespuestas.</summary>
    private static (bool Completa, bool HayRespuestas) Sondear(SqlConnection cnn)
    {
        // COL_LENGTH returns NULL for a missing column, and OBJECT_ID with 'U' returns NULL when
        // there is no such user table. This lets one round trip decide whether SqlDeEsteKiosko can
        // run and which form of SqlSinCancelar to use.
        var fila = cnn.QuerySingle<(int Completa, int HayRespuestas)>(@"
SELECT CASE WHEN COL_LENGTH('dbo.PagosNetPay','SinConfirmarUtc') IS NULL
              OR COL_LENGTH('dbo.PagosNetPay','DescartadoUtc') IS NULL
              OR COL_LENGTH('dbo.PagosNetPay','Referencia') IS NULL
              OR COL_LENGTH('dbo.PagosNetPay','Folio') IS NULL THEN 0 ELSE 1 END AS Completa,
       CASE WHEN OBJECT_ID(N'dbo.NetPayRespuestas', N'U') IS NULL THEN 0 ELSE 1 END AS HayRespuestas;");
        return (fila.Completa == 1, fila.HayRespuestas == 1);
    }

    /// <summary>Los parámetros que limitan la consulta a los cargos de este kiosko: referencia
    /// de kiosko, y prefijo y largo del folio de esta caja.</summary>
    private object ParametrosDeEsteKiosko() =>
        new
        {
            @ref = "KIOSKO:%",
            prefijo = new DbString
            {
                Value = CobroKiosko.PrefijoFolioDeCaja(_idCaja) + "%",
                IsAnsi = true,
                Length = 60
            },
            largo = CobroKiosko.LargoFolioDeCaja(_idCaja)
        };

    /// <summary>Los cargos aprobados fuera de tiempo de este kiosko. Vacío si aún no existen
    /// las columnas que los identifican.</summary>
    public IReadOnlyList<CobroTardio> Tardios()
    {
        NetPaySchemaHelper.AsegurarTabla();
        using var cnn = SqlConnectionFactory.OpenNew();
        var sondeo = Sondear(cnn);
        // Without the columns that identify the kiosk, the filter could not be applied, so an
        // empty list is returned instead of every approved charge.
        if (!sondeo.Completa) return Array.Empty<CobroTardio>();
        return cnn.Query<TardioRow>(SqlTardios(sondeo.HayRespuestas), ParametrosDeEsteKiosko())
            .Select(f => new CobroTardio(
                f.ZaltanexTxnId,
                (f.Folio ?? string.Empty).Trim(),
                (f.OrderId ?? string.Empty).Trim(),
                f.Monto,
                (f.Referencia ?? string.Empty).Trim(),
                f.FechaAlta))
            .ToList();
    }

    /// <summary>Si la terminal de este kiosko tiene un cobro reciente que todavía no devuelve
    /// respuesta. Ante cualquier error, o sin las columnas, responde que no.</summary>
    public bool TerminalEnOtraOperacion()
    {
        try
        {
            NetPaySchemaHelper.AsegurarTabla();
            using var cnn = SqlConnectionFactory.OpenNew();
            if (!Sondear(cnn).Completa) return false;

            var p = new DynamicParameters(ParametrosDeEsteKiosko());
            // Only PENDIENTE charges from the last 200 seconds count. A charge created 201 seconds
            // ago no longer blocks a new one.
            p.Add("seg", 200);
            return cnn.ExecuteScalar<int>(@"
SELECT COUNT(*) FROM dbo.PagosNetPay p
WHERE p.Estatus = 'PENDIENTE'
  AND p.FechaAlta >= DATEADD(SECOND, -@seg, SYSUTCDATETIME())
  AND p.SinConfirmarUtc IS NOT NULL
  AND p.DescartadoUtc IS NULL
  AND p.Referencia LIKE @ref
  AND p.Folio LIKE @prefijo
  AND LEN(p.Folio) = @largo;", p) > 0;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[Kiosko] terminal en otra operación: " + ex.Message);
            return false;
        }
    }

    private sealed class TardioRow
    {
        public Guid ZaltanexTxnId { get; set; }
        public string? Folio { get; set; }
        public string? OrderId { get; set; }
        public decimal Monto { get; set; }
        public string? Referencia { get; set; }
        public DateTime FechaAlta { get; set; }
    }

    /// <summary>Revisa una vez: anota lo que aparece como tardío y, a lo que siga sin resolverse
    /// en una pasada siguiente, le pide la cancelación. Devuelve los resultados para que el
    /// llamador muestre el aviso. Si la revisión anterior sigue corriendo, esta sale sin hacer
    /// nada.</summary>
    public async Task<IReadOnlyList<ResultadoTardio>> RevisarAsync(CancellationToken ct = default)
    {
        // Only one pass runs at a time: if a pass is already running, the flag was 1 and this call
        // returns an empty list without touching the tracking sets. The finally block sets it back
        // to 0 on every exit path, including cancellation.
        if (Interlocked.Exchange(ref _revisando, 1) == 1)
            return Array.Empty<ResultadoTardio>();
        try
        {
            IReadOnlyList<CobroTardio> tardios;
            try
            {
                tardios = await Task.Run(() => Tardios(), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLogger.Warn("[Kiosko] no se pudo revisar si hay cargos aprobados fuera de tiempo: " + ex.Message);
                return Array.Empty<ResultadoTardio>();
            }

            var resultados = new List<ResultadoTardio>();
            // Un cargo se manda a cancelar a partir de la segunda pasada en que aparece; los que
            // ya están en la cola de reversos se dejan a quien atiende esa cola.
            HashSet<string>? yaAnotados = null;
            foreach (var t in tardios)
            {
                if (_dejados.Contains(t.ZaltanexTxnId))
                    continue; // ya resueltos o anotados: sin reintentar ni repetir el aviso

                // The reversal queue is read lazily, at most once per pass, and only if some
                // charge gets past the _dejados check. A pass where every charge was already left
                // behind never reads the queue.
                yaAnotados ??= ReversosPendientes.Listar()
                    .Select(p => p.OrderId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Order ids are compared case-insensitively here, so a queued "ab1" also covers
                // "AB1". A charge already in the queue is added to _dejados, so later passes skip
                // it without reading the queue again.
                if (yaAnotados.Contains(t.OrderId)) { _dejados.Add(t.ZaltanexTxnId); continue; }

                // HashSet.Add returns true only the first time an id is seen, so a charge is
                // skipped on the pass where it first appears and its cancellation is requested
                // from the second pass on. This gives the terminal one interval to settle before
                // this class acts on an approval.
                if (_vistos.Add(t.ZaltanexTxnId))
                    continue; // primera vez que aparece: se espera a la siguiente pasada
                // The attempt count starts at 1 on the second sighting and goes up by one on each
                // later pass. It is passed to CobroKiosko.Desenlace, so the same cancellation
                // state can lead to a different outcome depending on how many tries have been
                // made.
                var intento = _intentos.TryGetValue(t.ZaltanexTxnId, out var previo) ? previo + 1 : 1;
                _intentos[t.ZaltanexTxnId] = intento;

                NetPayCancelacionResult cancelado;
                // An OperationCanceledException is not caught here. It reaches the outer catch,
                // and the whole pass returns an empty list, even if some charges were already
                // handled earlier in the loop.
                try { cancelado = await _servicio().CancelarCobroAsync(t.OrderId, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    AppLogger.Error($"[Kiosko] la cancelación del cargo tardío {t.Folio} falló: {ex.Message}", ex);
                    cancelado = new NetPayCancelacionResult
                    {
                        Estado = EstadoCancelacionNetPay.SinRespuesta, OrderId = t.OrderId, Folio = t.Folio,
                        Mensaje = ex.Message,
                    };
                }
                RegistrarCancelacion(cancelado, t.OrderId);

                var desenlace = CobroKiosko.Desenlace(cancelado.Confirmada,
                    cancelado.Estado == EstadoCancelacionNetPay.Rechazada, intento);
                var desde = $"Cargo de {Dinero(t.Monto)} aprobado fuera de tiempo en el kiosko (orden {OrdenDe(t)}, folio {t.Folio}, caja {_idCaja?.ToString(CultureInfo.InvariantCulture) ?? "sin caja"})";
                switch (desenlace)
                {
                    case DesenlaceCobroTardio.Cancelado:
                        // Adding the id to _dejados stops any further retries and repeated
                        // warnings in this instance. _vistos, _intentos and _dejados live only in
                        // memory, so a new instance treats every charge as new again.
                        _dejados.Add(t.ZaltanexTxnId); // la terminal dijo que lo canceló: nadie le cobró al cliente
                        Bitacora("NetPayKioskoTardioCancelado",
                            $"{desde}: la terminal confirmó la cancelación; al cliente no se le cobró.", t, critico: false);
                        break;

                    case DesenlaceCobroTardio.Pendiente:
                        // Va a la cola de reversos para que el personal lo cancele a mano.
                        _dejados.Add(t.ZaltanexTxnId);
                        // The charge is queued before the critical audit entry is written, so
                        // staff see it in AvisoAlPersonal even if the log write fails.
                        ReversosPendientes.Registrar(new[]
                        {
                            new ReversosPendientes.Pendiente(
                                t.OrderId, EsNetPay: true, t.Monto,
                                $"kiosko: cargo aprobado fuera de tiempo (orden {OrdenDe(t)}, folio {t.Folio})",
                                Ahora())
                        });
                        Bitacora("NetPayKioskoTardioSinCancelar",
                            $"{desde}: NO se pudo cancelar ({cancelado.Estado}, intento {intento}): {cancelado.Mensaje} " +
                            "El cargo sigue vivo: cancelarlo en Operaciones de terminal.", t, critico: true);
                        break;

                    // This branch does not add the id to _dejados, so the next pass sends the
                    // cancellation again with a higher attempt number.
                    default: // sin confirmar todavía: se reintenta en las próximas pasadas
                        AppLogger.Warn($"[Kiosko] {desde}: la cancelación no se confirmó " +
                                          $"({cancelado.Estado}); se reintenta (intento {intento} de 3).");
                        break;
                }
                resultados.Add(new ResultadoTardio(t, desenlace, cancelado.Mensaje));
            }
            return resultados;
        }
        catch (OperationCanceledException)
        {
            return Array.Empty<ResultadoTardio>();
        }
        finally
        {
            Interlocked.Exchange(ref _revisando, 0);
        }
    }

    /// <summary>Reverso del kiosko: anota el cargo en la cola de reversos y pide la cancelación.
    /// Si la terminal la confirma, se da de baja con una línea de auditoría; si no, queda en la
    /// cola. Devuelve el resultado de la cancelación.</summary>
    public async Task<NetPayCancelacionResult> ReversarAsync(string ordenOFolio, decimal monto, string contexto,
        CancellationToken ct = default)
    {
        ordenOFolio = (ordenOFolio ?? string.Empty).Trim();
        // The charge is queued before the cancellation is requested, so it stays pending if the
        // call throws or the process stops. It is removed from the queue only when the terminal
        // confirms.
        ReversosPendientes.Registrar(new[]
        {
            new ReversosPendientes.Pendiente(ordenOFolio, EsNetPay: true, monto, contexto, Ahora())
        });

        NetPayCancelacionResult cancelado;
        try { cancelado = await _servicio().CancelarCobroAsync(ordenOFolio, ct); }
        catch (Exception ex)
        {
            AppLogger.Error($"[Kiosko] el reverso de {ordenOFolio} falló: {ex.Message}", ex);
            cancelado = new NetPayCancelacionResult
            {
                Estado = EstadoCancelacionNetPay.SinRespuesta, OrderId = ordenOFolio, Mensaje = ex.Message,
            };
        }
        RegistrarCancelacion(cancelado, ordenOFolio);

        if (cancelado.Confirmada)
        {
            ReversosPendientes.MarcarResuelto(ordenOFolio);
            AuditLogService.Log("Caja", "NetPayKioskoReversado",
                $"Cargo de {Dinero(monto)} reversado en el kiosko ({contexto}): la terminal confirmó la cancelación.",
                "PagosNetPay", string.IsNullOrEmpty(cancelado.ZaltanexTxnId) ? ordenOFolio : cancelado.ZaltanexTxnId,
                "Info", "FrmKiosko");
        }
        else
        {
            AppLogger.Error($"[Kiosko] REVERSO NO CONFIRMADO de {ordenOFolio} ({Dinero(monto)}; {contexto}): " +
                               $"{cancelado.Estado}: {cancelado.Mensaje} — cancelar el cargo a mano si sigue vivo.");
            AuditLogService.Log("Caja", "NetPayKioskoReversoSinConfirmar",
                $"Cargo de {Dinero(monto)} SIN reversar en el kiosko ({contexto}): {cancelado.Estado}: {cancelado.Mensaje} Cancelarlo en Operaciones de terminal.",
                "PagosNetPay", string.IsNullOrEmpty(cancelado.ZaltanexTxnId) ? ordenOFolio : cancelado.ZaltanexTxnId,
                "Critical", "FrmKiosko");
        }
        return cancelado;
    }

    /// <summary>Aviso para el personal con los reversos que siguen pendientes. Null si no
    /// queda ninguno.</summary>
    public static string? AvisoAlPersonal()
    {
        try
        {
            // Lo ya cancelado en NetPay se da de baja antes de armar el aviso.
            var listados = new List<ReversosPendientes.Pendiente>();
            foreach (var p in ReversosPendientes.Listar())
            {
                var cancelado = false;
                if (p.EsNetPay)
                {
                    // If the state lookup fails, the charge stays in the list, so an error can
                    // only add a line to the warning, never hide one.
                    try { cancelado = NetPayPagoService.EstaCancelado(p.OrderId); }
                    catch (Exception ex) { AppLogger.Debug($"[Kiosko] estado del reverso {p.OrderId}: {ex.Message}"); }
                }
                // Charges already cancelled are removed from the queue here, so reading the
                // warning also cleans up the queue.
                if (cancelado) ReversosPendientes.MarcarResuelto(p.OrderId);
                else listados.Add(p);
            }
            if (listados.Count == 0) return null;
            var lista = string.Join(Environment.NewLine, listados.Select(p =>
                $"• {Dinero(p.Monto)} — {FormatoFechaDocumento.FechaHora(p.RegistradoLocal)} — orden {p.OrderId} — {p.Contexto}"));

            return (listados.Count == 1
                       ? "Hay un cargo con tarjeta que este equipo no pudo cancelar:"
                       : $"Hay {listados.Count} cargos con tarjeta que este equipo no pudo cancelar:")
                + Environment.NewLine + Environment.NewLine + lista + Environment.NewLine + Environment.NewLine
                + "Cada uno puede seguir cobrado en la tarjeta del cliente. Se cancela en Punto de Venta → Caja → Operaciones de terminal (o en el portal de NetPay) el mismo día, y conviene verificarlo antes de cerrar el corte.";
        }
        catch (Exception ex) { AppLogger.Debug("[Kiosko] aviso de reversos pendientes: " + ex.Message); return null; }
    }

    /// <summary>Registra la operación con la terminal. Nunca debe romper el cobro.</summary>
    private void Registrar(ResultadoPago resultado, TipoOperacionTerminal tipo)
    {
        try
        {
            TransaccionTerminalRepo.Registrar(
                resultado, tipo,
                idVenta: null, idPago: null,
                idTienda: _idTienda, idCaja: _idCaja, idUsuario: _idUsuario,
                TerminalProveedor.NetPay.ToString());
        }
        catch (Exception ex) { AppLogger.Debug("[Kiosko] registrar operación: " + ex.Message); }
    }

    /// <summary>
    /// Registra una petición de cancelación, salvo que no se haya enviado.
    /// </summary>
    private void RegistrarCancelacion(NetPayCancelacionResult c, string pedida)
    {
        // A request that never reached the terminal leaves no operation record.
        if (c.Estado == EstadoCancelacionNetPay.NoEnviada) return;
        Registrar(CobroTerminal.AResultadoPago(c, pedida), TipoOperacionTerminal.Cancelacion);
    }

    private static void Bitacora(string accion, string detalle, CobroTardio t, bool critico)
    {
        if (critico) AppLogger.Error("[Kiosko] " + detalle);
        else AppLogger.Info("[Kiosko] " + detalle);
        AuditLogService.Log("Caja", accion, detalle,
            "PagosNetPay", t.ZaltanexTxnId.ToString("N"), critico ? "Critical" : "Info", "FrmKiosko");
    }

    private static string OrdenDe(CobroTardio t) =>
        CobroKiosko.ComandaDe(t.Referencia)?.ToString(CultureInfo.InvariantCulture) ?? t.Referencia;

    private static string Dinero(decimal importe) =>
        "$" + decimal.Round(importe, 2, MidpointRounding.AwayFromZero).ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>Hora del servidor, con la del equipo como respaldo.</summary>
    private static DateTime Ahora()
    {
        // The server time is used when it can be read, so queue times are comparable across
        // machines. If that call throws, the local time is used.
        try { return HorarioSistema.AhoraDelServidorOLocal(); }
        catch { return HorarioSistema.Ahora(); }
    }
}
