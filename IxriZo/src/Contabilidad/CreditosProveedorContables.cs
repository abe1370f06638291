/*
 * Reads, in batches and on the caller's connection and transaction, the purchase, credit,
 * note-application and payment data that supplier-credit journal entries need, and turns it into
 * per-purchase event lists. Schema probes (Sondear, and a second probe inside Pagos) report which
 * optional tables and columns exist, and those flags choose the SQL that PolizaCreditoProveedorSql
 * and PolizaPagoProveedorSql build. Each reader deduplicates its ids into an inline CSV and
 * returns an empty collection, without querying, when that list is empty. Desgloses then works out
 * the base/IVA/IEPS split of each credit from what was read. Eventos combines one purchase's
 * payments, credits and applications into EventoIvaCompra entries whose ids are offset by kind.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Compras;
using IxriZo.Core.Contabilidad;

// Capa de acceso de las pólizas por crédito de proveedor (SQL). Sin diálogos:
// solo lee y devuelve datos; NADA escribe.

namespace IxriZo.Contabilidad;

internal static class CreditosProveedorContables
{
    // Offsets de IdEvento: cada clase tiene su propia base, así que
    // base + idOrigen no colisiona entre uno y otro.
    internal const long BaseLibro = 1000000000000L;
    /// <summary>
    /// Bases are 10^12 apart, so ids stay distinct while an origin id is below 10^12: return 42
    /// gives 1000000000042, note 42 gives 2000000000042, application 42 gives 3000000000042.
    /// </summary>
    internal const long BaseNota = 2000000000000L;

    // Aplicaciones de CxP
    internal const long BaseAplicacion = 3000000000000L;
    /// <summary>
    /// Rank passed to EventoIvaCompra for applications; Eventos gives payments rank 0 and credits
    /// rank 1.
    /// </summary>
    internal const int OrdenAplicacion = 2;

    /// <summary>
    /// Only clase 0 selects BaseLibro; any other value, not just 1, selects BaseNota.
    /// </summary>
    internal static long IdEvento(int clase, long id) => (clase == 0 ? BaseLibro : BaseNota) + id;
    internal static long IdEventoAplicacion(long idAplicacion) => BaseAplicacion + idAplicacion;

    /// <summary>
    /// Runs one FROM-less SELECT in which each column is 1 or 0, testing table existence with
    /// OBJECT_ID and column existence with COL_LENGTH. The eleven flags go to Opciones in column
    /// order. If no row comes back, default(Opciones) is returned.
    /// </summary>
    internal static PolizaCreditoProveedorSql.Opciones Sondear(SqlConnection cnn, SqlTransaction? trx)
    {
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.MovimientosProveedores','U') IS NULL OR COL_LENGTH('dbo.MovimientosProveedores','IdCompra') IS NULL
              OR COL_LENGTH('dbo.MovimientosProveedores','Concepto') IS NULL THEN 0 ELSE 1 END AS L,
       CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','Activo') IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','ImporteBase') IS NULL THEN 0 ELSE 1 END AS D,
       CASE WHEN OBJECT_ID('dbo.NotasCreditoProveedor','U') IS NULL OR OBJECT_ID('dbo.NotasCreditoProveedorAplicaciones','U') IS NULL THEN 0 ELSE 1 END AS N,
       CASE WHEN COL_LENGTH('dbo.NotasCreditoProveedor','Cancelado') IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN COL_LENGTH('dbo.NotasCreditoProveedor','Subtotal') IS NULL
              OR COL_LENGTH('dbo.NotasCreditoProveedor','IdMovimientoDevolucion') IS NULL THEN 0 ELSE 1 END AS ND,
       CASE WHEN COL_LENGTH('dbo.DetalleCompras','Ieps') IS NULL THEN 0 ELSE 1 END AS I,
       CASE WHEN OBJECT_ID('dbo.Proveedores','U') IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN COL_LENGTH('dbo.NotasCreditoProveedor','FechaCancelacion') IS NULL THEN 0 ELSE 1 END AS CF,
       CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','CanalCredito') IS NULL
              OR COL_LENGTH('dbo.MovimientosProveedores','IdFormaPagoReintegro') IS NULL THEN 0 ELSE 1 END AS CR,
       CASE WHEN OBJECT_ID('dbo.DevolucionProveedorAplicaciones','U') IS NULL THEN 0 ELSE 1 END AS AP", cnn, trx);
        using var rd = cmd.ExecuteReader();
        // Only the value 1 counts as true; column i must line up with the i-th Opciones
        // constructor parameter.
        bool B(int i) => rd.GetInt32(i) == 1;
        return rd.Read()
            ? new PolizaCreditoProveedorSql.Opciones(B(0), B(1), B(2), B(3), B(4), B(5), B(6), B(7), B(8), B(9), B(10))
            : default;
    }

    // Ids formateados desde int/long, no datos de usuario: inlinearlos no
    // es inyección.
    private static string Csv(IEnumerable<int> ids)
        => string.Join(",", ids.Distinct().Select(i => i.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Same as the int overload: duplicates dropped, invariant culture so no group separators or
    /// locale digits end up in the SQL.
    /// </summary>
    private static string Csv(IEnumerable<long> ids)
        => string.Join(",", ids.Distinct().Select(i => i.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Turns DBNull or null into null instead of 0, so callers can tell a missing amount from a
    /// zero amount.
    /// </summary>
    private static decimal? D(object v) => v is null or DBNull ? null : Convert.ToDecimal(v);

    // -------------------------------------------------------------------
    // LECTURAS BATCH
    // -------------------------------------------------------------------

    internal sealed record CompraCredito(
        int Id, string Folio, DateTime Fecha, decimal Total, bool Cancelada,
        int? IdTienda, int? IdPoliza, decimal IvaPendiente, string? CuentaPendiente);

    /// <summary>
    /// Cabecera de cada compra + póliza ya guardada + anexo de IVA pendiente
    /// de cada una (clave del anexo = <c>Compras|Compra|&lt;idCompra&gt;</c>), en una consulta.
    /// La tienda sale de la propia compra, si la columna existe.
    /// </summary>
    internal static Dictionary<int, CompraCredito> Compras(
        SqlConnection cnn, SqlTransaction? trx, IEnumerable<int> ids)
    {
        var r = new Dictionary<int, CompraCredito>();
        var idList = Csv(ids);
        // Empty input yields an empty string, so an empty dictionary is returned without touching
        // the database.
        if (idList.Length == 0) return r;

        // Checks whether Compras has an IdTienda column; the flag changes the SQL the builder
        // returns. A null scalar falls back to 0, i.e. no column.
        using var sondaTienda = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH('dbo.Compras','IdTienda') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        bool hayIdTienda = Convert.ToInt32(sondaTienda.ExecuteScalar() ?? 0) == 1;

        using var cmd = new SqlCommand(PolizaCreditoProveedorSql.Compras(idList, hayIdTienda), cnn, trx);
        // Account name and the module/origin parts that the query uses to find the pending-IVA
        // annex of each purchase.
        cmd.Parameters.AddWithValue("@cIva", "IVA pendiente de acreditar");
        cmd.Parameters.AddWithValue("@mC", "Compras");
        cmd.Parameters.AddWithValue("@oC", "Compra");
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            int id = Convert.ToInt32(rd["IdCompra"]);
            // A repeated IdCompra row overwrites the earlier one. A null Fecha becomes
            // DateTime.MinValue and a null IvaPendiente becomes 0.
            r[id] = new CompraCredito(
                id,
                rd["Folio"]?.ToString() ?? "",
                rd["Fecha"] is DBNull ? DateTime.MinValue : Convert.ToDateTime(rd["Fecha"]),
                Convert.ToDecimal(rd["Total"]),
                Convert.ToBoolean(rd["Cancelada"]),
                rd["IdTienda"] is DBNull ? null : Convert.ToInt32(rd["IdTienda"]),
                rd["IdPolizaCompra"] is DBNull ? null : Convert.ToInt32(rd["IdPolizaCompra"]),
                D(rd["IvaPendiente"]) ?? 0m,
                rd["CuentaPendiente"] is DBNull ? null : rd["CuentaPendiente"]?.ToString());
        }
        return r;
    }

    /// <summary>
    /// Lotes de cada compra en UNA consulta → desglose por IVA y por IEPS
    /// (ver <see cref="PolizaCreditoProveedorSql"/>).
    /// Keyed por IdCompra.
    /// </summary>
    internal static Dictionary<int, List<LineaFiscalCompra>> Lineas(
        SqlConnection cnn, SqlTransaction? trx, PolizaCreditoProveedorSql.Opciones o,
        IEnumerable<int> ids)
    {
        var r = new Dictionary<int, List<LineaFiscalCompra>>();
        var idList = Csv(ids);
        if (idList.Length == 0) return r;
        using var cmd = new SqlCommand(PolizaCreditoProveedorSql.Lineas(o, idList), cnn, trx);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            int idc = Convert.ToInt32(rd["IdCompra"]);
            // Groups rows by IdCompra, creating the list on the first row seen. A purchase with no
            // rows gets no key, so readers must use TryGetValue, as Lin in Desgloses does.
            if (!r.TryGetValue(idc, out var l)) r[idc] = l = new List<LineaFiscalCompra>();
            l.Add(new LineaFiscalCompra(
                Convert.ToInt32(rd["IdArticulo"]), Convert.ToDecimal(rd["Subtotal"]),
                Convert.ToDecimal(rd["Iva"]), Convert.ToDecimal(rd["Ieps"]), Convert.ToDecimal(rd["Total"])));
        }
        return r;
    }

    internal sealed record CreditoLeido(
        int Clase, long Id, int IdCompra, DateTime Fecha, string Concepto, decimal Monto,
        DesgloseCredito? Guardado, decimal ImporteNota, DesgloseCredito? NotaCapturada);

    // Devoluciones y notas crédito de todas las compras juntas, en una consulta.
    internal static List<CreditoLeido> CreditosDeCompras(
        SqlConnection cnn, SqlTransaction? trx, PolizaCreditoProveedorSql.Opciones o,
        IEnumerable<int> ids, DateTime inicio)
    {
        var r = new List<CreditoLeido>();
        var idList = Csv(ids);
        // Besides an empty id list, an empty string from the builder also ends with an empty list
        // and no query.
        string sql = idList.Length == 0 ? "" : PolizaCreditoProveedorSql.CreditosDeCompras(o, idList);
        if (sql.Length == 0) return r;
        using var cmd = new SqlCommand(sql, cnn, trx);
        // Typed as Date, and the time of day is dropped, so the filter compares whole days.
        cmd.Parameters.Add("@inicio", System.Data.SqlDbType.Date).Value = inicio.Date;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // A stored return split exists only when ImporteBase is not null; missing IVA or IEPS
            // then count as 0. Likewise NotaCapturada is built only when the note has a Subtotal,
            // from the note total via DeNota.
            decimal? ib = D(rd["ImporteBase"]), ii = D(rd["ImporteIva"]), ie = D(rd["ImporteIeps"]);
            decimal? sub = D(rd["Subtotal"]), iv = D(rd["Iva"]), ieps = D(rd["Ieps"]);
            decimal impN = Convert.ToDecimal(rd["ImporteNota"]);
            r.Add(new CreditoLeido(
                Convert.ToInt32(rd["Clase"]), Convert.ToInt64(rd["Id"]), Convert.ToInt32(rd["IdCompra"]),
                Convert.ToDateTime(rd["Fecha"]), rd["Concepto"]?.ToString() ?? "",
                Convert.ToDecimal(rd["Monto"]),
                ib is null ? null : new DesgloseCredito(ib.Value, ii ?? 0m, ie ?? 0m),
                impN, sub is null ? null : DesgloseCreditoProveedor.DeNota(impN, sub.Value, iv ?? 0m, ieps ?? 0m)));
        }
        return r;
    }

    internal sealed record AplicacionLeida(
        long IdAplicacion, long IdMovimiento, int IdCompraOrigen, int IdCompra,
        decimal Aplicado, DateTime Fecha);

    /// <summary>
    /// Aplicaciones de CxP: cada fila liga el movimiento de crédito de la
    /// compra de origen con la compra a la que se aplica.
    /// </summary>
    internal static List<AplicacionLeida> AplicacionesDeCreditos(
        SqlConnection cnn, SqlTransaction? trx, PolizaCreditoProveedorSql.Opciones o,
        IEnumerable<int> ids, DateTime inicio)
    {
        var r = new List<AplicacionLeida>();
        var idList = Csv(ids);
        // An empty id list, or an empty string from the builder, returns an empty list without
        // querying.
        string sql = idList.Length == 0 ? "" : PolizaCreditoProveedorSql.AplicacionesDeCreditos(o, idList);
        if (sql.Length == 0) return r;
        using var cmd = new SqlCommand(sql, cnn, trx);
        // The start date is sent as a Date, without its time part.
        cmd.Parameters.Add("@inicio", System.Data.SqlDbType.Date).Value = inicio.Date;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            r.Add(new AplicacionLeida(
                Convert.ToInt64(rd["IdAplicacion"]), Convert.ToInt64(rd["IdMovimiento"]),
                Convert.ToInt32(rd["IdCompraOrigen"]), Convert.ToInt32(rd["IdCompra"]),
                Convert.ToDecimal(rd["Aplicado"]), Convert.ToDateTime(rd["Fecha"])));
        return r;
    }

    internal static Dictionary<long, List<(int IdCompra, decimal Aplicado)>> AplicacionesDeNotas(
        SqlConnection cnn, SqlTransaction? trx, IEnumerable<long> idsNotas)
    {
        var r = new Dictionary<long, List<(int, decimal)>>();
        var idList = Csv(idsNotas);
        if (idList.Length == 0) return r;
        using var cmd = new SqlCommand(PolizaCreditoProveedorSql.AplicacionesDeNotas(idList), cnn, trx);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            long idn = Convert.ToInt64(rd["IdNota"]);
            // Groups application rows by note id. Notes with no applications get no key.
            if (!r.TryGetValue(idn, out var l)) r[idn] = l = new List<(int, decimal)>();
            l.Add((Convert.ToInt32(rd["IdCompra"]), Convert.ToDecimal(rd["Aplicado"])));
        }
        // Each note's applications are sorted by IdCompra ascending, so the order RepartirNota
        // receives does not depend on the order of SQL rows.
        foreach (var l in r.Values)
            l.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        return r;
    }

    internal static List<(long IdPago, int IdCompra, decimal AplicadoPesos, DateTime FechaPago)> Pagos(
        SqlConnection cnn, SqlTransaction? trx, IEnumerable<int> ids)
    {
        var r = new List<(long, int, decimal, DateTime)>();
        var idList = Csv(ids);
        if (idList.Length == 0) return r;

        PolizaPagoProveedorSql.Opcionales opt;
        // Probe for the payment tables. Its flags feed PolizaPagoProveedorSql.Opcionales, not the
        // credit Opciones.
        using (var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.PagosProveedores','Cancelado')   IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','Moneda')      IS NULL
              OR COL_LENGTH('dbo.PagosProveedores','TipoCambio')  IS NULL THEN 0 ELSE 1 END AS M,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','IdCompra')    IS NULL THEN 0 ELSE 1 END AS I,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','Folio')       IS NULL THEN 0 ELSE 1 END AS F,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','IdFormaPago') IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN OBJECT_ID('dbo.PagosProveedoresAplicaciones','U') IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN OBJECT_ID('dbo.Proveedores','U')                  IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','IdPagoProveedor') IS NULL
              OR COL_LENGTH('dbo.MovimientosProveedores','Concepto')        IS NULL THEN 0 ELSE 1 END AS L,
       CASE WHEN OBJECT_ID('dbo.PagosProveedores','U') IS NULL THEN 0 ELSE 1 END AS X,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','IdCuentaBancaria') IS NULL
              OR COL_LENGTH('dbo.FormasPago','IdCuentaBancaria')       IS NULL
              OR OBJECT_ID('dbo.CuentasBancarias','U')                  IS NULL
              OR OBJECT_ID('dbo.Cheques','U')                           IS NULL
              OR OBJECT_ID('dbo.CuentasContables','U')                  IS NULL THEN 0 ELSE 1 END AS B,
       CASE WHEN COL_LENGTH('dbo.PagosProveedoresAplicaciones','ImportePagadoMxn') IS NULL THEN 0 ELSE 1 END AS PM",
            cnn, trx))
        using (var rd = cmd.ExecuteReader())
        {
            // With no probe row, or when DeSonda reports the schema unusable, the method returns
            // an empty list and no payment query runs.
            if (!rd.Read()) return r;
            opt = PolizaPagoProveedorSql.Opcionales.DeSonda(rd, out bool ok);
            if (!ok) return r;
        }

        // One query returns the payments applied to all the requested purchases, one row per
        // payment and purchase pair.
        using var cmd2 = new SqlCommand(PolizaPagoProveedorSql.PagosDeCompras(opt, idList), cnn, trx);
        using var rd2 = cmd2.ExecuteReader();
        while (rd2.Read())
            r.Add((Convert.ToInt64(rd2["IdPago"]), Convert.ToInt32(rd2["IdCompra"]),
                   Convert.ToDecimal(rd2["AplicadoPesos"]), Convert.ToDateTime(rd2["FechaPago"])));
        return r;
    }

    // -------------------------------------------------------------------
    // ARMADO DEL LIBRO (sin SQL, puro)
    // -------------------------------------------------------------------

    /// <summary>
    /// Desglose vigente de cada asiento (clase|id|idCompra → base/IVA/IEPS):
    /// devolución → Guardado; cancelación de devolución → lo inverso;
    /// nota → el reparto entre sus aplicaciones.
    /// </summary>
    internal static Dictionary<(int Clase, long Id, int IdCompra), DesgloseCredito> Desgloses(
        IEnumerable<CreditoLeido> creditos,
        IReadOnlyDictionary<long, List<(int IdCompra, decimal Aplicado)>> aplicacionesDeNotas,
        IReadOnlyDictionary<int, List<LineaFiscalCompra>> lineas)
    {
        // Key is (Clase, Id, IdCompra): a note applied to several purchases gets one entry per
        // purchase.
        var desgloses = new Dictionary<(int, long, int), DesgloseCredito>();
        IEnumerable<LineaFiscalCompra>? Lin(int id) => lineas.TryGetValue(id, out var l) ? l : null;

        foreach (var c in creditos)
        {
            if (c.Clase == 0)
            {
                // Return rows (clase 0) get their split from the plan, using the amount, any
                // stored split, and the purchase's lines when there are any.
                var d = PolizaCreditoProveedorPlan.DesgloseDevolucion(c.Monto, c.Guardado, Lin(c.IdCompra));
                // La cancelación de una devolución lleva el desglose invertido.
                bool esCancelacion = c.Concepto == "CancelacionDevolucion";
                // The match is exact and case-sensitive. Example: a split of base 100, IVA 16,
                // IEPS 0 becomes -100, -16, 0.
                desgloses[(0, c.Id, c.IdCompra)] = esCancelacion
                    ? new DesgloseCredito(-d.Base, -d.Iva, -d.Ieps)
                    : d;
            }
            else if (!desgloses.ContainsKey((1, c.Id, c.IdCompra)))
            {
                var aplics = aplicacionesDeNotas.TryGetValue(c.Id, out var l) ? l : null;
                // Splits the note total across its applied purchases, using the captured note
                // split and each purchase's lines through Lin.
                var reparto = PolizaCreditoProveedorPlan.RepartirNota(
                    c.ImporteNota, c.NotaCapturada, aplics, Lin, out var capturaUsada, out _);
                foreach (var (idc, d) in reparto) desgloses[(1, c.Id, idc)] = d;
                // Si el reparto no cubre la compra del crédito: proporcional a
                // sus líneas o, sin líneas, todo a la base.
                if (!reparto.Any(p => p.IdMovimiento == c.IdCompra))
                    desgloses[(1, c.Id, c.IdCompra)] =
                        DesgloseCreditoProveedor.Proporcional(c.Monto, Lin(c.IdCompra))
                        ?? new DesgloseCredito(c.Monto, 0m, 0m);
            }
        }
        return desgloses;
    }

    /// <summary>
    /// Eventos de CxP de una compra: pagos, créditos vigentes (con su
    /// desglose) y aplicaciones. A fecha igual, pagos → créditos → aplicaciones.
    /// </summary>
    /// <param name="creditos">
    /// Los créditos del ciclo (<see cref="CreditoLeido"/>), con su id de asiento.
    /// </param>
    internal static List<EventoIvaCompra> Eventos(
        int idCompra,
        IEnumerable<(long IdPago, int IdCompra, decimal AplicadoPesos, DateTime FechaPago)> pagos,
        IEnumerable<CreditoLeido> creditos,
        IReadOnlyDictionary<(int Clase, long Id, int IdCompra), DesgloseCredito> desgloses,
        IEnumerable<(int IdCompra, long IdAplicacion, decimal Aplicado, DateTime Fecha)>? aplicaciones = null)
    {
        // Entries keep insertion order (payments, then credits, then applications) and are not
        // sorted here. The second argument carries the rank.
        var ev = new List<EventoIvaCompra>();
        foreach (var p in pagos.Where(x => x.IdCompra == idCompra))
            ev.Add(new EventoIvaCompra(p.FechaPago, 0, p.IdPago, p.AplicadoPesos, 0m, 0m));

        foreach (var c in creditos.Where(x => x.IdCompra == idCompra))
        {
            // Un crédito sin desglose o con total cero se omite.
            if (!desgloses.TryGetValue((c.Clase, c.Id, idCompra), out var d) || d.Total == 0m) continue;
            // Credits carry zero paid and the split's total and IVA, with the offset event id so
            // they cannot collide with payment or application ids.
            ev.Add(new EventoIvaCompra(c.Fecha, 1,
                IdEvento(c.Clase, c.Id), 0m, d.Total, d.Iva));
        }

        // A null applications list counts as empty. The tuple order here (IdCompra first) differs
        // from AplicacionLeida, so callers have to map between the two.
        foreach (var a in (aplicaciones ?? Enumerable.Empty<(int, long, decimal, DateTime)>())
                     .Where(x => x.IdCompra == idCompra))
        {
            // Zero-amount applications add no event.
            if (a.Aplicado == 0m) continue;
            ev.Add(new EventoIvaCompra(a.Fecha, OrdenAplicacion,
                IdEventoAplicacion(a.IdAplicacion), a.Aplicado, 0m, 0m));
        }
        return ev;
    }
}
