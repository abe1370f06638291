using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Clientes;
using IxriZo.Core.Fiscal;

namespace IxriZo.CFDI;

/// <summary>
/// Descuento pactado después de la venta, consolidable en una sola factura.
///
/// No toca la venta, su cobro, su fecha ni su folio fiscal. Registra el abono
/// del descuento en el estado de cuenta del cliente y la bitácora del reparto.
/// El motor de cálculo vive en <see cref="DescuentoFacturaConsolidada"/> del Core.
/// </summary>
internal static class DescuentoPactadoService
{
    /// <summary>
    /// Prefijo del asiento que registra el abono en el estado de cuenta del
    /// cliente. La referencia guarda el id de la factura para deshacerlo sin
    /// ambigüedad.
    /// </summary>
    internal const string PrefijoReferencia = "DSC-";

    /// <summary>
    /// Invariant culture keeps the id free of group separators, so the reference looked up at
    /// cancellation matches the one written.
    /// </summary>
    internal static string Referencia(int idFactura) =>
        PrefijoReferencia + idFactura.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// ¿La base completa tiene el registro del descuento pactado (V718)?
    ///
    /// Una factura NO debe llevar un descuento en su XML que después no figure
    /// en el estado de cuenta ni se pueda revertir al cancelarla. Por eso, si el
    /// esquema no existe se RECHAZA la consolidación, pero ANTES de crear la factura.
    /// </summary>
    internal static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction trx)
    {
        // Both the log table and the invoice flag column must exist; either one alone counts as
        // unavailable.
        using var cmd = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(N'dbo.FacturaDescuentoPactado', N'U') IS NOT NULL
                   AND COL_LENGTH('dbo.Facturas', 'ConceptosDelDetalle') IS NOT NULL THEN 1 ELSE 0 END",
            cnn, trx);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// Registra un abono por ticket en el estado de cuenta del receptor y la
    /// bitácora del reparto, en la misma transacción de la factura. Cada asiento
    /// queda con la referencia de la factura y concepto <c>Descuento</c>.
    ///
    /// Aborta si el esquema no existe o si la factura no tiene receptor.
    /// </summary>
    internal static IReadOnlyList<AbonoTicket> RegistrarEnTx(
        SqlTransaction trx, int idFactura, string documento, int idReceptor,
        IReadOnlyList<DescuentoFacturaConsolidada.DescuentoDeTicket> reparto, int? idUsuario)
    {
        var abonos = new List<AbonoTicket>();
        // An empty or null split is not an error: the invoice goes on with no credit, and the
        // schema is not even checked.
        if (reparto == null || reparto.Count == 0) return abonos; // sin descuento pactado

        var cnn = trx.Connection ?? throw new ArgumentException("Transacción inválida.", nameof(trx));
        // Checked inside the same transaction before any insert, so a missing table leaves nothing
        // half-written.
        if (!EsquemaDisponible(cnn, trx))
            throw new InvalidOperationException(
                "La base no tiene todavía el registro del descuento pactado (V718): "
                + "ejecute Verificar/Reparar tablas y vuelva a generar la factura. "
                + "No se facturó nada.");
        // The credit needs an account to land on; a receiver id of zero or less would post to no
        // customer.
        if (idReceptor <= 0)
            throw new InvalidOperationException(
                "La factura con descuento pactado necesita un cliente al cual abonar el descuento.");

        // The ids are integers from the split, so joining them into the IN list cannot carry text;
        // duplicates are removed so each sale is read once.
        var tickets = reparto.Select(r => r.IdVenta).Distinct().ToList();

        // Cliente y saldo pendiente de cada ticket, bloqueando las filas. Si la
        // base no tiene la columna de saldo, el saldo se lee como desconocido.
        bool hayColSaldo = MovimientosClientesService
            .ColumnaExiste("Ventas", "SaldoPendiente", trx);
        var saldoPorTicket = new Dictionary<int, (int Cliente, decimal? Saldo)>();
        // UPDLOCK holds the sale rows until the invoice transaction ends, so another transaction
        // cannot change the balance read here before it is reduced.
        using (var cmd = new SqlCommand(
            $"SELECT IdVenta, ISNULL(IdCliente, 0), {(hayColSaldo ? "SaldoPendiente" : "CAST(NULL AS DECIMAL(18,2))")} "
          + $"FROM dbo.Ventas WITH (UPDLOCK, ROWLOCK) WHERE IdVenta IN ({string.Join(",", tickets)})",
            cnn, trx))
        using (var rd = cmd.ExecuteReader())
            while (rd.Read())
                saldoPorTicket[rd.GetInt32(0)] =
                    (Convert.ToInt32(rd.GetValue(1)),
                     rd.IsDBNull(2) ? (decimal?)null : Convert.ToDecimal(rd.GetValue(2)));

        // One account entry per ticket, not per line, so one movement id covers every line of that
        // ticket's split; the reversal groups by that id.
        foreach (var g in reparto.GroupBy(r => r.IdVenta))
        {
            int idVenta = g.Key;
            // A ticket missing from Ventas aborts the whole invoice instead of posting a credit
            // against a sale that does not exist.
            if (!saldoPorTicket.TryGetValue(idVenta, out var ticket))
                throw new InvalidOperationException(
                    $"No se encontró el ticket {idVenta} del lote: no se facturó nada.");

            decimal total = g.Sum(r => r.Total);
            // A ticket whose lines add up to zero or less gets no entry and no log rows, so it is
            // absent from the returned list.
            if (total <= 0m) continue;
            // The open balance is reduced only when the ticket already belongs to the receiver;
            // otherwise the credit is posted without a sale link and without reduction.
            bool mismoCliente = ticket.Cliente == idReceptor;
            decimal reduccion = mismoCliente
                ? DescuentoFacturaConsolidada.ReduccionSaldoPendiente(total, ticket.Saldo)
                : 0m; // otro cliente: el abono no se le aplica al crédito ajeno

            MovimientosClientesService.RegistrarMovimiento(
                idReceptor, "Descuento", total, out long idMov,
                mismoCliente ? idVenta : (int?)null, null, null,
                Referencia(idFactura),
                "Descuento pactado en la factura " + documento,
                idUsuario, trx, null,
                reduccion > 0m, null);
            // Without a movement id the log rows could not be linked to the entry, and the
            // cancellation could not find them to undo.
            if (idMov <= 0)
                throw new InvalidOperationException(
                    "No se pudo leer el asiento del descuento en el estado de cuenta: no se facturó nada.");

            decimal porReducir = reduccion;
            foreach (var partida in g)
            {
                // Spread the ticket's reduction over its lines in order until used up: a reduction
                // of 30 over lines of 20 and 25 records 20 and 10, so the per-line sums equal what
                // the reversal must give back.
                decimal reducidaAqui = Math.Min(porReducir, partida.Total);
                porReducir -= reducidaAqui;

                using var ins = new SqlCommand(@"INSERT INTO dbo.FacturaDescuentoPactado
                    (IdFactura, IdVenta, IdCliente, TasaIva, Base, Iva, IdMovimientoCliente, SaldoPendienteReducido, IdUsuario)
                    VALUES (@f, @v, @c, @t, @b, @i, @m, @r, @u)", cnn, trx);
                ins.Parameters.AddWithValue("@f", idFactura);
                ins.Parameters.AddWithValue("@v", idVenta);
                ins.Parameters.AddWithValue("@c", idReceptor);
                ins.Parameters.AddWithValue("@t", partida.TasaIva);
                ins.Parameters.AddWithValue("@b", partida.Base);
                ins.Parameters.AddWithValue("@i", partida.Impuesto);
                ins.Parameters.AddWithValue("@m", idMov);
                ins.Parameters.AddWithValue("@r", reducidaAqui);
                ins.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
                ins.ExecuteNonQuery();
            }
            abonos.Add(new AbonoTicket(idVenta, idReceptor, idMov, total, reduccion));
        }
        return abonos;
    }

    /// <summary>
    /// Deshace el efecto en el estado de cuenta al cancelar la factura: es el
    /// VÍNCULO del descuento, no la descripción, quien decide.
    /// </summary>
    internal static int RevertirEnTx(SqlTransaction trx, int idFactura)
    {
        var cnn = trx.Connection ?? throw new ArgumentException("Transacción inválida.", nameof(trx));
        // Without the log table no credit was ever posted, so cancelling has nothing to undo.
        using (var chk = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(N'dbo.FacturaDescuentoPactado', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return 0;

        var movs = new List<(long Id, int Venta, int Cliente, decimal Reducido)>();
        // Lines of one ticket share a movement, so grouping by it gives one row per entry with the
        // total reduction to give back.
        using (var q = new SqlCommand(@"SELECT IdMovimientoCliente, MAX(IdVenta), MAX(ISNULL(IdCliente, 0)), SUM(SaldoPendienteReducido)
              FROM dbo.FacturaDescuentoPactado WHERE IdFactura = @f AND IdMovimientoCliente IS NOT NULL
              GROUP BY IdMovimientoCliente", cnn, trx))
        {
            q.Parameters.AddWithValue("@f", idFactura);
            using var rd = q.ExecuteReader();
            while (rd.Read())
                movs.Add((Convert.ToInt64(rd.GetValue(0)), Convert.ToInt32(rd.GetValue(1)),
                          Convert.ToInt32(rd.GetValue(2)), Convert.ToDecimal(rd.GetValue(3))));
        }
        if (movs.Count == 0) return 0;

        var desactivados = MovimientosClientesService.DesactivarMovimientosEnTx(
            movs.Select(m => m.Id), trx);

        // La reducción que hizo un abono solo se deshace si el asiento realmente
        // estaba activo: si ya estaba deshecho no había reducido nada.
        foreach (var m in movs.Where(m => desactivados.Contains(m.Id)))
            MovimientosClientesService.RestituirSaldoPendienteVenta(m.Venta, m.Reducido, trx);

        // Each affected customer is recalculated once after all entries are off, not once per
        // entry.
        foreach (int cliente in movs.Where(m => desactivados.Contains(m.Id) && m.Cliente > 0)
                                    .Select(m => m.Cliente).Distinct())
            MovimientosClientesService.RecalcularSaldo(cliente, trx);

        // The count is of entries switched off now, not of those found, so a repeated cancellation
        // returns zero.
        return desactivados.Count;
    }

    /// <summary>
    /// ¿La factura está marcada en <c>Facturas.ConceptosDelDetalle</c>?
    /// Si la base no tiene el campo, devuelve <c>false</c>.
    /// </summary>
    internal static bool SeTimbraConElDetalle(SqlConnection cnn, SqlTransaction trx, int idFactura)
    {
        // The inner query runs through sp_executesql so it is only compiled when the column
        // exists; a direct reference would fail on older databases.
        using var cmd = new SqlCommand(@"IF COL_LENGTH('dbo.Facturas', 'ConceptosDelDetalle') IS NULL
            SELECT CAST(0 AS INT) ELSE EXEC sp_executesql
              N'SELECT CAST(ISNULL(MAX(CAST(ConceptosDelDetalle AS INT)), 0) AS INT) FROM dbo.Facturas WHERE IdFactura = @f',
              N'@f INT', @f = @f", cnn, trx);
        cmd.Parameters.AddWithValue("@f", idFactura);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <param name="Total">El monto total del descuento abonado por el ticket.</param>
    /// <param name="Reducido">Lo efectivamente descontado del saldo pendiente del
    /// ticket: es lo que la reversión DEBE devolver.</param>
    internal readonly record struct AbonoTicket(int IdVenta, int IdCliente, long IdMovimientoCliente, decimal Total, decimal Reducido);
}
