/*
 * Reads card refund requests and the NetPay charges they point to. It serves the review list, the
 * pending count shown on other tills, and the search for approved charges with how much of each
 * can still be refunded. Several queries first check whether a table or column exists, and leave
 * that part out when it is missing instead of failing. The private helpers take an optional
 * transaction, so Registrar can run the same reads while it holds its lock on the charge. The
 * remaining amount is always computed by NetPayDevolucion.Disponible from the charge amount and
 * every earlier request with the same NetPay transaction id.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Bancario;
using IxriZo.Helpers;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Leer lo que se pidió devolver por tarjeta: la pantalla de revisión, el contador de solicitudes
/// por resolver que ven las demás cajas, y el cálculo de cuánto sí se le puede regresar a un
/// cobro cuando ya hubo una devolución anterior.
/// </summary>
public sealed partial class NetPayDevolucionService
{
    /// <summary>
    /// Shared column list for Leer and Listar. Each caller appends its own WHERE clause, so the
    /// text must end right after the table alias d.
    /// </summary>
    private const string SqlFilas = @"
SELECT d.IdNetPayDevolucion, d.Origen, d.IdVenta, d.FolioVenta, d.FolioDevolucion, d.ZaltanexTxnId, d.TransactionIdNetPay,
       d.Monto, d.MontoCobro, d.Motivo, d.Estatus, d.Codigo, d.Mensaje, d.IdFormaPago, d.IdTienda, d.IdCaja, d.IdUsuario,
       d.FechaSolicitud, d.FechaRespuesta, d.IdMovimientoCaja, d.IdFormaPagoLiquida, d.FolioVale, d.Resolucion,
       d.MotivoResolucion, d.FechaResolucion, d.IdSolicitudAnterior
FROM dbo.NetPayDevoluciones d";

    /// <summary>
    /// The probe is keyed "NetPayDevolucion" and uses the table-exists query. EsquemaDisponible
    /// below reads only its Disponible flag.
    /// </summary>
    internal static IxriZo.Helpers.ResultadoSonda SondearEsquema() => IxriZo.Helpers.SondaEsquema.Preguntar("NetPayDevolucion", SqlHayTabla);

    public static bool EsquemaDisponible() => SondearEsquema().Disponible;

    /// <summary>Formas de pago que toman el cobro por la terminal.</summary>
    public static HashSet<int> FormasConTerminal()
    {
        using var cnn = SqlConnectionFactory.OpenNew("FormasConTerminal");
        // The column is read through sp_executesql so the batch still compiles when UsaTerminal
        // does not exist. In that case the ELSE branch returns an empty result and the set comes
        // back empty.
        return new HashSet<int>(cnn.Query<int>(@"
IF COL_LENGTH('dbo.FormasPago','UsaTerminal') IS NOT NULL
    EXEC sp_executesql N'SELECT IdFormaPago FROM dbo.FormasPago WHERE ISNULL(UsaTerminal,0) = 1';
ELSE
    SELECT CAST(0 AS INT) AS IdFormaPago WHERE 1 = 0;"));
    }

    /// <summary>
    /// Returns null when the id has no row. It does not probe the table first, so a database
    /// without NetPayDevoluciones makes the query throw.
    /// </summary>
    public static FilaDevolucionNetPay? Leer(int idSolicitud)
    {
        using var cnn = SqlConnectionFactory.OpenNew("Leer");
        return cnn.QueryFirstOrDefault<FilaDevolucionNetPay>(
            SqlFilas + " WHERE d.IdNetPayDevolucion = @id;", new { id = idSolicitud });
    }

    /// <param name="soloPorResolver">Las que todavía le urgen a la dueña: NetPayDevolucion decide
    /// cuáles son.</param>
    public static List<FilaDevolucionNetPay> Listar(DateTime desde, DateTime hasta, bool soloPorResolver)
    {
        // The store filter is appended right after a condition, so it has to be empty or start
        // with a connective such as AND.
        var filtroTienda = Consultas.ReporteFiltros.FiltroTiendaCandado("d.IdTienda");
        // In pending mode the date range is ignored. The SQL keeps unresolved rows that are either
        // not approved, or approved sale refunds not yet posted to the cash register.
        var sql = SqlFilas + " WHERE "
            + (soloPorResolver
                ? "d.Resolucion IS NULL AND (d.Estatus <> 'APROBADA' OR (d.Origen = 'DEVOLUCION' AND d.IdMovimientoCaja IS NULL))"
                : "d.FechaSolicitud >= @desde AND d.FechaSolicitud < @hasta")
            + filtroTienda + " ORDER BY d.FechaSolicitud DESC, d.IdNetPayDevolucion DESC;";
        using var cnn = SqlConnectionFactory.OpenNew("Listar");
        // A missing table gives an empty list instead of an error, so the pending count is 0 on
        // databases that lack it.
        if (cnn.ExecuteScalar<int>(SqlHayTabla) != 1) return new List<FilaDevolucionNetPay>();
        var filas = cnn.Query<FilaDevolucionNetPay>(sql, new { desde, hasta }).AsList();
        // Date-range mode returns the SQL rows as they are. Pending mode also applies the rule
        // that depends on the current time.
        if (!soloPorResolver) return filas;
        var ahora = HorarioSistema.Ahora();
        // The current time is read once, so every row is judged against the same instant.
        return filas.Where(f => IxriZo.Core.Bancario.NetPayDevolucion.PorResolver(f.Solicitud, ahora)).ToList();
    }

    /// <summary>Cuántas hay por resolver ahora mismo, para el aviso de las demás cajas.</summary>
    public static int ContarPorResolver()
    {
        // The date bounds do not matter because pending mode skips the date filter. Any failure is
        // logged at debug level and counted as zero, so the notice on other tills never throws.
        try { return Listar(DateTime.MinValue, DateTime.MaxValue, true).Count; }
        catch (Exception ex)
        {
            AppLogger.Debug("[NetPayDevolucion] por resolver: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Los cobros aprobados de NetPay de una venta, con cuánto le queda por devolver a cada uno:
    /// una venta puede tener varios cobros y hay que poder devolverlos todos.
    /// </summary>
    public static List<CobroNetPayDevolvible> CobrosDeVenta(int idVenta, SqlConnection? cnnExistente = null)
    {
        var lista = new List<CobroNetPayDevolvible>();
        // A non-positive sale id returns an empty list without opening a connection.
        if (idVenta <= 0) return lista;
        SqlConnection? propia = null;
        try
        {
            // propia is set only when this method opens its own connection. The finally block
            // disposes only that one and leaves a caller's connection open.
            var cnn = cnnExistente ?? (propia = SqlConnectionFactory.OpenNew("CobrosDeVenta"));
            // One round trip returns all the schema flags. Each optional SQL fragment below is
            // added only when its table or column exists. The third flag, whether NetPayRespuestas
            // exists, goes to SqlSinCancelar.
            var (tieneBitacora, tieneFolio, tieneXml, tieneDev) = Sondear(cnn);
            // Con la bitácora de la terminal también cuentan los cobros que no guardaron la venta.
            var lateralBitacora = !tieneBitacora ? string.Empty : @"
   OR EXISTS (SELECT 1 FROM dbo.TransaccionesTerminal t
              WHERE t.IdVenta = @v AND t.Tipo = 'VENTA' AND t.Aprobado = 1
                AND ((NULLIF(p.OrderId,'') IS NOT NULL AND (t.IdTransaccionSpin = p.OrderId OR t.ReferenciaTerminal = p.OrderId))
                     " + (tieneFolio ? "OR (NULLIF(p.Folio,'') IS NOT NULL AND t.ReferenciaTerminal = p.Folio)" : string.Empty) + "))";
            // Approved charges tied to the sale by VentaId, or through the terminal log by order
            // id or folio. Monto prefers MontoCobrado: "150.00" gives 150.00. When it is NULL or
            // cannot convert (for example "abc"), TRY_CONVERT yields NULL and MontoSolicit is
            // used.
            var rows = cnn.Query<(Guid ZaltanexTxnId, string Folio, string OrderId, decimal Monto)>(
                $@"
SELECT p.ZaltanexTxnId, {(tieneFolio ? "p.Folio" : "CAST(NULL AS VARCHAR(60))")} AS Folio, p.OrderId,
       COALESCE(TRY_CONVERT(DECIMAL(18,2), p.MontoCobrado), p.MontoSolicit) AS Monto
FROM dbo.PagosNetPay p
WHERE p.Estatus = 'APROBADA' AND (p.VentaId = @v {lateralBitacora})"
    + NetPayConciliacionRepo.SqlSinCancelar(tieneXml)
    + " ORDER BY p.FechaAlta, p.ZaltanexTxnId;", new { v = idVenta }).AsList();
            foreach (var r in rows)
            {
                // The transaction id costs one more query per charge.
                var txn = TransactionIdDe(cnn, null, r.ZaltanexTxnId)?.Trim();
                var disponible = r.Monto;
                // Without the refunds table or a transaction id, the whole charge counts as
                // available. Earlier requests are matched by NetPay transaction id, not by
                // ZaltanexTxnId.
                if (tieneDev && !string.IsNullOrEmpty(txn))
                {
                    disponible = IxriZo.Core.Bancario.NetPayDevolucion.Disponible(r.Monto,
                        LeerSolicitudes(cnn, null, "TransactionIdNetPay = @t",
                            new { t = Ansi(txn!, 80) }));
                }
                // An empty transaction id is stored as null, so callers can tell the charge cannot
                // be sent to NetPay.
                lista.Add(new CobroNetPayDevolvible(r.ZaltanexTxnId,
                    r.Folio, r.OrderId, string.IsNullOrEmpty(txn) ? null : txn, r.Monto, disponible, idVenta));
            }
            return lista;
        }
        finally
        {
            (propia as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Busca por su folio o su orden de NetPay un cobro que no pertenece a ninguna venta, para
    /// devolverlo como cobro sin venta.
    /// </summary>
    public static (CobroNetPayDevolvible? Cobro, string? Error) CobroSinVenta(string folioOOrden)
    {
        // Null and blank input both end up as an empty key and get the prompt message.
        var clave = (folioOOrden ?? string.Empty).Trim();
        if (clave.Length == 0)
            return (null, "Escriba el folio del cobro o la orden de NetPay.");
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("CobroSinVenta");
            var (_, tieneFolio, _, tieneDev) = Sondear(cnn);
            // When the Folio column is missing, only the order id is searched.
            var donde = tieneFolio ? "OrderId = @x OR Folio = @x" : "OrderId = @x";
            // TOP 2 is enough to tell none, exactly one, or ambiguous apart. The key is sent as
            // varchar, cut to 60 characters.
            var ids = cnn.Query<Guid>($"SELECT TOP 2 ZaltanexTxnId FROM dbo.PagosNetPay WHERE {donde};",
                new { x = Ansi(clave, 60) }).AsList();
            if (ids.Count == 0)
                return (null, "No hay un cobro de NetPay con ese folio u orden en esta base.");
            if (ids.Count > 1)
                return (null, "Hay dos cobros con ese dato: escriba la orden de NetPay del que " +
                              "quiere devolver.");
            var cobro = LeerCobro(cnn, null, ids[0]);
            // Covers both a row that vanished after the search and a charge in any status other
            // than APROBADA.
            if (cobro is null || cobro.Estatus != "APROBADA")
                return (null, "Ese cobro no está aprobado: no hay dinero que devolver.");
            // Checked before the sale link, so a cancelled charge gets the cancellation message
            // even when it belongs to a sale.
            if (HayCancelacionConfirmada(cnn, null, cobro.ZaltanexTxnId, cobro.OrderId))
                return (null, "Ese cobro ya fue cancelado en la terminal: el dinero ya se le regresó " +
                              "al cliente con la cancelación.");
            // Any charge tied to a sale, directly or through the terminal log, is refused here.
            // Only charges with no sale continue.
            if (VentaDelCobro(cnn, null, cobro).HasValue)
                return (null, "Ese cobro es de una venta: la devolución se hace desde la devolución " +
                              "de mercancía de ese ticket, para que la mercancía y el dinero queden " +
                              "juntos.");
            var txn = TransactionIdDe(cnn, null, cobro.ZaltanexTxnId)?.Trim();
            if (string.IsNullOrEmpty(txn))
                return (null, "El cobro no guardó el identificador (transactionId) que NetPay pide " +
                              "para devolver: la devolución se hace desde el portal de NetPay.");
            // Same remaining-amount rule as CobrosDeVenta: without the refunds table, the full
            // charge amount is available.
            var disponible = tieneDev
                ? IxriZo.Core.Bancario.NetPayDevolucion.Disponible(cobro.Monto,
                    LeerSolicitudes(cnn, null, "TransactionIdNetPay = @t", new { t = Ansi(txn!, 80) }))
                : cobro.Monto;
            // A null sale id marks the result as a charge without a sale.
            return (new CobroNetPayDevolvible(cobro.ZaltanexTxnId, cobro.Folio, cobro.OrderId, txn,
                cobro.Monto, disponible, null), null);
        }
        catch (Exception ex)
        {
            // Any database error becomes a user message instead of an exception.
            AppLogger.Warn("[NetPayDevolucion] cobro sin venta: " + ex.Message);
            return (null, "No se pudo consultar el cobro: " + ex.Message);
        }
    }

    /// <summary>
    /// The table probe runs inside the caller's transaction. Only sale-return requests (Origen
    /// DEVOLUCION) for that sale are returned.
    /// </summary>
    internal static List<SolicitudDevolucion> SolicitudesDeVenta(SqlConnection cnn,
        SqlTransaction? trx, int idVenta)
    {
        if (cnn.ExecuteScalar<int>(SqlHayTabla, transaction: trx) == 0)
            return new List<SolicitudDevolucion>();
        return LeerSolicitudes(cnn, trx, "IdVenta = @v AND Origen = 'DEVOLUCION'", new { v = idVenta });
    }

    // Lo que se lee de un cobro en PagosNetPay.
    private sealed class CobroLeido
    {
        public Guid ZaltanexTxnId { get; set; }
        public string Estatus { get; set; } = string.Empty;
        public string? OrderId { get; set; }
        public string? Folio { get; set; }
        public int? VentaId { get; set; }
        public decimal Monto { get; set; }
    }

    /// <summary>
    /// donde is concatenated into the SQL, so callers pass fixed text and put values in prm. A null
    /// IdFormaPago maps to 0, and IdMovimientoCaja becomes only a posted/not-posted flag.
    /// </summary>
    private static List<SolicitudDevolucion> LeerSolicitudes(SqlConnection cnn,
        SqlTransaction? trx, string donde, object prm)
    {
        return cnn.Query<(string Origen, string Estatus, string? Resolucion, decimal Monto,
                           int? IdFormaPago, int? IdFormaPagoLiquida, int? IdMovimientoCaja,
                           string? Codigo, DateTime FechaSolicitud)>(
            "SELECT Origen, Estatus, Resolucion, Monto, IdFormaPago, IdFormaPagoLiquida, IdMovimientoCaja, Codigo, FechaSolicitud " +
            "FROM dbo.NetPayDevoluciones WHERE " + donde + ";", prm, trx).AsList().Select(f => new SolicitudDevolucion(
           f.Origen, f.Estatus, f.Resolucion, f.Monto, f.IdFormaPago ?? 0, f.IdFormaPagoLiquida,
            f.IdMovimientoCaja.HasValue, f.Codigo, f.FechaSolicitud)).ToList();
    }

    /// <summary>
    /// Probes the Folio column on every call; without it Folio reads as NULL. The amount uses the
    /// same MontoCobrado-then-MontoSolicit rule. Returns null when the id has no row.
    /// </summary>
    private static CobroLeido? LeerCobro(SqlConnection cnn, SqlTransaction? trx, Guid zaltanexTxnId)
    {
        var tieneFolio = cnn.ExecuteScalar<int>("SELECT CASE WHEN COL_LENGTH('dbo.PagosNetPay','Folio') IS NULL THEN 0 ELSE 1 END",
            transaction: trx) == 1;
        return cnn.QueryFirstOrDefault<CobroLeido>(@"
SELECT ZaltanexTxnId, Estatus, OrderId, " + (tieneFolio ? "Folio" : "CAST(NULL AS VARCHAR(60)) AS Folio") + @", VentaId,
       COALESCE(TRY_CONVERT(DECIMAL(18,2), MontoCobrado), MontoSolicit) AS Monto
FROM dbo.PagosNetPay WHERE ZaltanexTxnId = @id;", new { id = zaltanexTxnId }, trx);
    }

    /// <summary>
    /// La venta del cobro: su VentaId o, si no lo trae, la venta que la bitácora de la terminal
    /// liga a la misma orden o folio.
    /// </summary>
    private static int? VentaDelCobro(SqlConnection cnn, SqlTransaction? trx, CobroLeido c)
    {
        // A null, zero or negative VentaId falls through to the terminal-log lookup.
        if (c.VentaId is > 0) return c.VentaId;
        // Without the terminal log table there is no other way to find the sale, so the result is
        // null.
        if (cnn.ExecuteScalar<int>(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.TransaccionesTerminal','U') IS NULL THEN 0 ELSE 1 END",
                transaction: trx) != 1) return null;
        // An empty order or folio turns off its own branch through the <> '' tests. The oldest
        // matching log row wins. A query with no match returns null.
        return cnn.ExecuteScalar<int?>(@"
SELECT TOP 1 t.IdVenta FROM dbo.TransaccionesTerminal t
WHERE t.IdVenta IS NOT NULL AND t.Tipo = 'VENTA' AND t.Aprobado = 1
  AND ((@orden <> '' AND (t.IdTransaccionSpin = @orden OR t.ReferenciaTerminal = @orden)) OR (@folio <> '' AND t.ReferenciaTerminal = @folio))
ORDER BY t.IdTransaccionTerminal;",
            new { orden = (c.OrderId ?? string.Empty).Trim(), folio = (c.Folio ?? string.Empty).Trim() },
            trx);
    }

    /// <summary>
    /// El transactionId del cobro: de la respuesta de venta más reciente en NetPayRespuestas o, si
    /// no hay, del payload guardado con el cobro.
    /// </summary>
    private static string? TransactionIdDe(SqlConnection cnn, SqlTransaction? trx, Guid zaltanexTxnId)
    {
        // Uses the newest VENTA response by IdRespuesta. If the table is missing or holds no such
        // response, it falls back to the PayloadJson saved with the charge.
        var payload = cnn.ExecuteScalar<string>(@"
IF OBJECT_ID(N'dbo.NetPayRespuestas', N'U') IS NOT NULL
   AND EXISTS (SELECT 1 FROM dbo.NetPayRespuestas WHERE ZaltanexTxnId = @cobro AND Clase = 'VENTA')
    SELECT TOP 1 Payload FROM dbo.NetPayRespuestas WHERE ZaltanexTxnId = @cobro AND Clase = 'VENTA' ORDER BY IdRespuesta DESC;
ELSE
    SELECT PayloadJson FROM dbo.PagosNetPay WHERE ZaltanexTxnId = @cobro;", new { cobro = zaltanexTxnId }, trx);
        // A blank transaction id is returned as null, the same as a missing one.
        var txn = NetPayResultado.Leer(payload).TransactionId;
        return string.IsNullOrWhiteSpace(txn) ? null : txn;
    }

    /// <summary>
    /// Si la orden ya la canceló NetPay (la cancelación aprobada quedó en NetPayRespuestas), el
    /// dinero ya se le regresó al cliente y la devolución no se manda.
    /// </summary>
    private static bool HayCancelacionConfirmada(SqlConnection cnn, SqlTransaction? trx,
        Guid cobro, string? orderId)
    {
        // Looks for a CANCELACION response with code '00', matched by the internal charge id or,
        // when an order id is given, by order. A missing table means no cancellation.
        return cnn.ExecuteScalar<int>(@"
IF OBJECT_ID(N'dbo.NetPayRespuestas', N'U') IS NULL SELECT 0;
ELSE SELECT CASE WHEN EXISTS (
        SELECT 1 FROM dbo.NetPayRespuestas
        WHERE Clase = 'CANCELACION' AND ResponseCode = '00'
          AND (ZaltanexTxnId = @cobro OR (@orden <> '' AND OrderId = @orden))) THEN 1 ELSE 0 END;",
            new { cobro, orden = Ansi((orderId ?? string.Empty).Trim(), 60)! }, trx) == 1;
    }

    private static (bool Bitacora, bool Folio, bool Xml, bool Devoluciones) Sondear(
        SqlConnection cnn, SqlTransaction? trx = null)
    {
        // Each column is 1 when its table or column exists, and the tuple turns each one into a
        // bool.
        var (bitacora, folio, xml, dev) = cnn.QueryFirst<(int B, int F, int X, int D)>(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.TransaccionesTerminal', N'U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.PagosNetPay','Folio') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID(N'dbo.NetPayRespuestas', N'U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID(N'dbo.NetPayDevoluciones', N'U') IS NULL THEN 0 ELSE 1 END;",
            transaction: trx);
        return (bitacora == 1, folio == 1, xml == 1, dev == 1);
    }
}
