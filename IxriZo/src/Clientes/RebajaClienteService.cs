/*
 * Records a discount or bonus against one sale ticket inside a single SQL transaction. Registrar
 * opens a connection and transaction and hands off to RegistrarEnTx. RegistrarEnTx checks the
 * schema, locks the ticket, reads the sale row and sums what was already returned and already
 * rebated. All of that goes to RebajaTicketCliente.Decidir, and only if the decision proceeds is a
 * customer movement posted, followed by a RebajasCliente row tying the movement to the sale.
 * Column-existence checks let every query adapt to databases lacking Cancelada, SaldoPendiente or
 * Activo.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.CFDI;
using IxriZo.Core;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;

namespace IxriZo.Clientes;

/// <summary>Descuento y bonificación contra un ticket específico.</summary>
internal static class RebajaClienteService
{
    /// <summary>
    /// Tests for table dbo.RebajasCliente with OBJECT_ID; a null scalar is treated as 0, so a
    /// missing table yields false. It takes the caller's transaction so it can run inside
    /// RegistrarEnTx.
    /// </summary>
    internal static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction? trx)
    {
        using var c = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.RebajasCliente', N'U') IS NULL THEN 0 ELSE 1 END",
            cnn, trx);
        return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// Lists up to 500 of the customer's sales, newest first, on its own connection with no
    /// transaction. Folio falls back to the IdVenta text, Pendiente is 0 when SaldoPendiente is
    /// absent, and cancelled sales are filtered out only when the Cancelada column exists.
    /// </summary>
    internal static DataTable TicketsDelCliente(int idCliente)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        bool cancelada = MovimientosClientesService.ColumnaExiste("Ventas", "Cancelada");
        bool saldo = MovimientosClientesService.ColumnaExiste("Ventas", "SaldoPendiente");
        using var cmd = new SqlCommand($@"
SELECT TOP 500 v.IdVenta, ISNULL(v.Folio, CAST(v.IdVenta AS NVARCHAR(20))) AS Folio, CONVERT(DATE, v.Fecha) AS Fecha,
       ISNULL(v.Total, 0) AS Total, {(saldo ? "ISNULL(v.SaldoPendiente, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS Pendiente
  FROM dbo.Ventas v
 WHERE v.IdCliente = @c{(cancelada ? " AND ISNULL(v.Cancelada, 0) = 0" : "")}
 ORDER BY v.Fecha DESC, v.IdVenta DESC", cnn);
        cmd.Parameters.AddWithValue("@c", idCliente);
        var t = new DataTable();
        using var da = new SqlDataAdapter(cmd);
        da.Fill(t);
        return t;
    }

    /// <summary>
    /// Existe false marks a sale that was not found; Saldo is null when the SaldoPendiente column
    /// is absent or its value is NULL.
    /// </summary>
    private sealed record Ticket(bool Existe, string Folio, int IdCliente, bool Cancelado,
        decimal Total, decimal? Saldo);

    /// <summary>
    /// UPDLOCK and ROWLOCK keep the sale row locked until the transaction ends, so two rebates on
    /// the same ticket cannot both read the same totals.
    /// </summary>
    private static Ticket LeerTicket(SqlConnection cnn, SqlTransaction trx, int idVenta)
    {
        bool cancelada = MovimientosClientesService.ColumnaExiste("Ventas", "Cancelada", trx);
        bool saldo = MovimientosClientesService.ColumnaExiste("Ventas", "SaldoPendiente", trx);
        using var cmd = new SqlCommand($@"
SELECT ISNULL(v.Folio, CAST(v.IdVenta AS NVARCHAR(20))), ISNULL(v.IdCliente, 0),
       {(cancelada ? "CAST(ISNULL(v.Cancelada, 0) AS BIT)" : "CAST(0 AS BIT)")}, ISNULL(v.Total, 0),
       {(saldo ? "v.SaldoPendiente" : "CAST(NULL AS DECIMAL(18,2))")}
  FROM dbo.Ventas v WITH (UPDLOCK, ROWLOCK)
 WHERE v.IdVenta = @v", cnn, trx);
        cmd.Parameters.AddWithValue("@v", idVenta);
        using var r = cmd.ExecuteReader();
        // A missing sale returns a Ticket with Existe false instead of throwing, leaving the
        // rejection to Decidir.
        if (!r.Read()) return new Ticket(false, "", 0, false, 0, null);
        return new Ticket(true, r.GetString(0), Convert.ToInt32(r.GetValue(1)),
            r.GetBoolean(2), Convert.ToDecimal(r.GetValue(3)),
            r.IsDBNull(4) ? null : Convert.ToDecimal(r.GetValue(4)));
    }

    /// <summary>
    /// The returned amount is the larger of two sources, not their sum: inventory returns (quantity
    /// times sale price) and ledger 'Devolucion' credits. For example, 300 from inventory and 250
    /// from the ledger gives 300, so a return recorded in both places is not counted twice.
    /// </summary>
    private static decimal Devuelto(SqlConnection cnn, SqlTransaction trx, int idVenta)
    {
        decimal total = 0m;
        using (var c = new SqlCommand(
                   @"SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario','precio_venta') IS NULL
          OR COL_LENGTH('dbo.movimientos_inventario','id_documento') IS NULL THEN 0 ELSE 1 END",
                   cnn, trx))
        {
            // The inventory query runs through sp_executesql only when both columns exist, because
            // a static reference to a missing column would make the whole batch fail to compile.
            // The outer @v is bound by Escalar.
            if (Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1)
                total = Math.Max(total, Escalar(cnn, trx, @"
EXEC sp_executesql N'SELECT ISNULL(SUM(ISNULL(cantidad, 0) * ISNULL(precio_venta, 0)), 0) FROM dbo.movimientos_inventario
 WHERE id_documento = @v AND tipo_movimiento = ''D'' AND origen_documento = ''Devolucion''', N'@v INT', @v = @v",
                    idVenta));
        }
        total = Math.Max(total, Escalar(cnn, trx, $@"
SELECT ISNULL(SUM(Monto), 0) FROM dbo.MovimientosClientes
 WHERE IdVenta = @v AND Concepto = N'Devolucion' AND TipoMovimiento = N'Abono'{Activo(trx)}",
            idVenta));
        return total;
    }

    /// <summary>
    /// Sums active 'Abono' movements for Descuento, Bonificacion and NotaCredito. To that it adds
    /// Base plus Iva of agreed invoice discounts whose movement exists and is active but is not yet
    /// tied to this sale.
    /// </summary>
    private static decimal YaRebajado(SqlConnection cnn, SqlTransaction trx, int idVenta)
    {
        decimal movimientos = Escalar(cnn, trx, $@"
SELECT ISNULL(SUM(Monto), 0) FROM dbo.MovimientosClientes
 WHERE IdVenta = @v AND TipoMovimiento = N'Abono'
   AND Concepto IN (N'Descuento', N'Bonificacion', N'NotaCredito'){Activo(trx)}",
            idVenta);
        // El pactado a factura cuenta aunque todavía no exista su movimiento
        // heredado: la factura nació con un pago implícito y el ticket ya
        // bajó de saldo, así que rebajar otra vez por ahí sería pagarlo dos
        // veces.
        decimal pactado = Escalar(cnn, trx, @"
IF OBJECT_ID(N'dbo.FacturaDescuentoPactado', N'U') IS NULL SELECT CAST(0 AS DECIMAL(18,2))
ELSE EXEC sp_executesql N'
SELECT ISNULL(SUM(f.Base + f.Iva), 0) FROM dbo.FacturaDescuentoPactado f
 WHERE f.IdVenta = @v
   AND NOT EXISTS (SELECT 1 FROM dbo.MovimientosClientes m WHERE m.IdMovimientoCliente = f.IdMovimientoCliente AND m.IdVenta = @v)
   AND EXISTS (SELECT 1 FROM dbo.MovimientosClientes m WHERE m.IdMovimientoCliente = f.IdMovimientoCliente AND ISNULL(m.Activo, 1) = 1)',
 N'@v INT', @v = @v", idVenta);
        // For example, 100 in movements plus 50 agreed on the invoice gives 150 already rebated.
        return movimientos + pactado;
    }

    /// <summary>
    /// Returns a filter fragment appended to queries. When the Activo column is missing it is empty
    /// and every row counts; rows with NULL Activo count as active.
    /// </summary>
    private static string Activo(SqlTransaction? trx) =>
        MovimientosClientesService.ColumnaExiste("MovimientosClientes", "Activo", trx)
            ? " AND ISNULL(Activo, 1) = 1" : "";

    private static decimal Escalar(SqlConnection cnn, SqlTransaction? trx, string sql, int idVenta)
    {
        using var c = new SqlCommand(sql, cnn, trx);
        c.Parameters.AddWithValue("@v", idVenta);
        object? o = c.ExecuteScalar();
        return o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);
    }

    internal sealed record Registro(decimal SaldoNuevo, long IdMovimiento, DecisionRebaja Decision);

    /// <summary>
    /// The concept is checked before any connection is opened. Any exception rolls back the whole
    /// transaction, including the movement already posted.
    /// </summary>
    internal static Registro Registrar(int idCliente, string concepto, int? idVenta, decimal monto,
        DateTime fecha, string? referencia, string? observaciones, int? idUsuario)
    {
        if (!RebajaTicketCliente.ExigeTicket(concepto))
            throw new ArgumentException("Solo el descuento y la bonificación se registran contra un ticket.", nameof(concepto));
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            var res = RegistrarEnTx(cnn, trx, idCliente, concepto, idVenta, monto, fecha, referencia,
                observaciones, idUsuario);
            trx.Commit();
            return res;
        }
        catch
        {
            // A failing rollback is swallowed so that the original exception is the one rethrown.
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Meant for callers that already hold a transaction; it never commits or rolls back itself.
    /// </summary>
    internal static Registro RegistrarEnTx(SqlConnection cnn, SqlTransaction trx, int idCliente,
        string concepto, int? idVenta, decimal monto, DateTime fecha, string? referencia,
        string? observaciones, int? idUsuario)
    {
        if (!RebajaTicketCliente.ExigeTicket(concepto))
            throw new ArgumentException("Solo el descuento y la bonificación se registran contra un ticket.", nameof(concepto));
        if (!EsquemaDisponible(cnn, trx))
            throw new InvalidOperationException(
                "La base no tiene todavía el registro de descuentos por ticket (V720): " +
                "ejecute Verificar/Reparar tablas y vuelva a intentarlo. No se registró nada.");
        // Without a ticket, Decidir is still called with empty ticket data only to build the
        // rejection message, which is then thrown.
        if (idVenta == null || idVenta.Value <= 0)
        {
            var decision = RebajaTicketCliente.Decidir(concepto, monto, null, false, "", 0, idCliente,
                false, false, null, 0m, 0m, 0m, null);
            throw new InvalidOperationException(decision.Motivo);
        }
        // The ticket lock is taken before any read, so every total passed to Decidir is computed
        // under it.
        FacturaParcialService.TomarCandadoTicket(cnn, trx, idVenta.Value, 15000);
        Ticket t = LeerTicket(cnn, trx, idVenta.Value);
        // For a nonexistent ticket, the invoice evaluation and both sums are skipped and zeros are
        // passed instead.
        VentaFacturadaService.Estado? pactado = t.Existe
            ? VentaFacturadaService.Evaluar(cnn, trx, idVenta.Value) : null;
        decimal devuelto = t.Existe ? Devuelto(cnn, trx, idVenta.Value) : 0m;
        decimal yaRebajado = t.Existe ? YaRebajado(cnn, trx, idVenta.Value) : 0m;
        DecisionRebaja d = RebajaTicketCliente.Decidir(concepto, monto, idVenta, t.Existe, t.Folio,
            t.IdCliente, idCliente, t.Cancelado, pactado?.Facturado == true, pactado?.Motivo,
            t.Total, devuelto, yaRebajado, t.Saldo);
        if (!d.Procede) throw new InvalidOperationException(d.Motivo);

        long id;
        // The amount is rounded to two decimals away from zero, so 10.005 becomes 10.01. The
        // reference defaults to "Ticket " plus the folio, and the pending balance is reduced only
        // when the decision's Reducido is positive.
        decimal saldo = MovimientosClientesService.RegistrarMovimiento(
            idCliente, concepto, Math.Round(monto, 2, MidpointRounding.AwayFromZero), out id,
            idVenta,
            referencia: string.IsNullOrWhiteSpace(referencia) ? "Ticket " + t.Folio : referencia,
            observaciones: observaciones,
            idUsuario: idUsuario, trx: trx, fecha: fecha,
            reducirSaldoPendiente: d.Reducido > 0m);
        // A non-positive id means the new movement could not be read back. Throwing here makes
        // Registrar roll back the movement as well.
        if (id <= 0)
            throw new InvalidOperationException(
                "No se pudo leer el asiento en el estado de cuenta: no se registró nada.");
        // Stores how much pending balance this rebate reduced; a null user id is written as
        // DBNull.
        using (var c = new SqlCommand(@"
INSERT INTO dbo.RebajasCliente (IdMovimientoCliente, IdVenta, SaldoPendienteReducido, IdUsuario)
VALUES (@m, @v, @r, @u)", cnn, trx))
        {
            c.Parameters.AddWithValue("@m", id);
            c.Parameters.AddWithValue("@v", idVenta.Value);
            c.Parameters.AddWithValue("@r", d.Reducido);
            c.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
            c.ExecuteNonQuery();
        }
        return new Registro(saldo, id, d);
    }
}
