using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Clientes;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using CoreMonedero = IxriZo.Core.Ventas.RestitucionCancelacion.ConsumoMonedero;

namespace IxriZo.Ventas;

/// <summary>
/// Devuelve lo que se descontó del cliente al cancelar una venta.
///
/// En la FORMA DE PAGO y en lo que se HIZO el cliente puso cosas suyas
/// (su dinero, su anticipo, su vale de crédito): cancelar el ticket no se
/// las puede quedar el negocio ni convertirse en una nota de crédito que no
/// fue de ninguna manera por algo real que no recibió.
/// </summary>
internal static class RestitucionCancelacionService
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    internal sealed record Resultado(
        decimal Monedero, int Monederos, decimal Anticipo,
        decimal AnticipoSinLugar, decimal ValeDescontado, int IdPedido);


    // =========================================================================
    // EJECUCIÓN ÚNICA (dentro de la transacción de cancelar)
    // =========================================================================

    internal static Resultado RestituirEnTx(SqlConnection cnn, SqlTransaction trx,
                                             int idVenta, string folio, int? idUsuario)
    {
        // Only runs when both ledger tables and the IdVenta, Concepto and Importe columns exist;
        // otherwise the list stays empty and the plan returns nothing to any card.
        var consumos = new List<RestitucionCancelacion.ConsumoMonedero>();
        decimal recarga = 0m;

        // ---------------------------------------------------------------
        // 1) MONEDERO — cada tarjeta se regresa a la que se le descontó.
        // ---------------------------------------------------------------
        if (Escalar(cnn, trx, @"
SELECT CASE WHEN OBJECT_ID('dbo.MovimientosMonedero','U') IS NOT NULL AND OBJECT_ID('dbo.Monederos','U') IS NOT NULL
             AND COL_LENGTH('dbo.MovimientosMonedero','IdVenta') IS NOT NULL
             AND COL_LENGTH('dbo.MovimientosMonedero','Concepto') IS NOT NULL
             AND COL_LENGTH('dbo.MovimientosMonedero','Importe') IS NOT NULL THEN 1 ELSE 0 END") == 1)
        {
            // One row per card: a consumption is stored as a negative Importe, so it is negated to
            // a positive amount; what an earlier cancellation already returned comes back as
            // Restituido, so a repeated cancellation does not pay the card twice.
            using (var cmd = new SqlCommand(@"
SELECT IdMonedero,
       SUM(CASE WHEN Concepto = @consumo THEN -ISNULL(Importe, 0) ELSE 0 END) AS Consumido,
       SUM(CASE WHEN Concepto = @cancela THEN ISNULL(Importe, 0) ELSE 0 END) AS Restituido
  FROM dbo.MovimientosMonedero
 WHERE IdVenta = @v AND Concepto IN (@consumo, @cancela)
 GROUP BY IdMonedero", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@v", idVenta);
                cmd.Parameters.AddWithValue("@consumo", "Consumo");
                cmd.Parameters.AddWithValue("@cancela", "Cancelacion");
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    consumos.Add(new CoreMonedero(
                        Convert.ToInt32(rd[0]),
                        Convert.ToDecimal(rd[1]),
                        Convert.ToDecimal(rd[2])));
                }
            }

            // Una recarga aplicada en la misma venta no es un "pago con monedero":
            // es dinero del cliente echado a la tarjeta. Se suma aparte para que el
            // cálculo la tenga en cuenta.
            using (var cmd = new SqlCommand(
                "SELECT ISNULL(SUM(ISNULL(Importe, 0)), 0) FROM dbo.MovimientosMonedero WHERE IdVenta = @v AND Concepto = @recarga", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@v", idVenta);
                cmd.Parameters.AddWithValue("@recarga", "Recarga");
                // Zero when the sale recorded no top-up, because SUM over no rows gives NULL and
                // the outer ISNULL turns it into 0.
                recarga = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
            }
        }

        // ---------------------------------------------------------------
        // 2) ANTICIPO — lo aplicado se regresa a los anticipos del pedido.
        // ---------------------------------------------------------------
        decimal aplicado = AnticipoAplicadoEnPagos(cnn, trx, idVenta);
        // Zero means the sale does not name an order; then no deposits are read and everything
        // applied ends up as AnticipoSinLugar.
        int idPedido = PedidoDeLaVenta(cnn, trx, idVenta);
        // Deposits are only locked and read when there is both an order and something applied, so
        // the common sale without deposit skips the locking query.
        var anticipos = idPedido > 0 && aplicado > 0m
            ? AnticiposConCandado(cnn, trx, idPedido)
            : new List<AnticipoRecibido>();

        // Pure calculation; every write below follows from this plan, inside the same transaction.
        var plan = RestitucionCancelacion.Calcular(consumos, recarga, aplicado, anticipos);

        foreach (var m in plan.Monederos)
            MonederoService.RestituirPorCancelacion(m.Id, m.Monto, idVenta, folio, idUsuario, trx);

        foreach (var a in plan.Anticipos)
        {
            // The guard keeps MontoAplicado from going below zero; if the row no longer has that
            // much applied, zero rows change and the whole cancellation is rolled back by the
            // exception.
            using (var cmd = new SqlCommand(@"
UPDATE dbo.Anticipos SET MontoAplicado = ISNULL(MontoAplicado, 0) - @m
 WHERE IdAnticipo = @id AND ISNULL(MontoAplicado, 0) >= @m", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@m", a.Monto);
                cmd.Parameters.AddWithValue("@id", a.Id);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException(
                        $"El anticipo {a.Id} cambió mientras se cancelaba la venta {folio}; vuelva a intentarlo.");
            }

            AuditLogService.LogEnTrx(cnn, trx, "Ventas", "AnticipoRestituido",
                $"Se canceló la venta {folio}: el anticipo {a.Id} del pedido {idPedido} recupera {a.Monto.ToString("N2", Inv)} " +
                "que la venta había aplicado.", "Anticipo", a.Id.ToString(Inv), "Info", "CancelacionVenta");
        }

        // Lo aplicado que el plan NO pudo devolver no tiene a dónde ir.
        // Se deja el rastro: se ve que al pedido le faltan pesos y por qué.
        if (plan.AnticipoSinLugar > 0m)
        {
            AuditLogService.LogEnTrx(cnn, trx, "Ventas", "AnticipoSinRestituir",
                $"Se canceló la venta {folio}: aplicó {aplicado.ToString("N2", Inv)} de anticipo y {plan.AnticipoSinLugar.ToString("N2", Inv)} " +
                $"no se pudieron regresar a ningún anticipo {(idPedido > 0 ? $"del pedido {idPedido}." : "(la venta no dice de qué pedido salió).")}",
                "Venta", idVenta.ToString(Inv), "Warning", "CancelacionVenta");
        }

        // Totals come from the plan, not from what was read, so they match exactly what was
        // written.
        return new Resultado(plan.TotalMonedero, plan.Monederos.Count, plan.TotalAnticipo,
            plan.AnticipoSinLugar, plan.ValeDescontado, idPedido);
    }

    /// <summary>
    /// Cuánto se cobró realmente con formas de pago que APLICAN anticipo.
    ///
    ///  - En Pagos puede existir la columna Monto, la columna Importe o ambas;
    ///    se toma la que tenga valor.
    ///  - Si existe la columna Tipo, solo cuentan las filas de tipo 'Pago'.
    /// </summary>
    private static decimal AnticipoAplicadoEnPagos(SqlConnection cnn, SqlTransaction trx, int idVenta)
    {
        // With no payment method marked as applying a deposit there is nothing to return and no
        // query runs.
        var flags = FormasPagoFlags.Catalogo().Where(f => f.EsAplicacionAnticipo).Select(f => f.Id).ToList();
        if (flags.Count == 0) return 0m;

        bool tieneMonto = Escalar(cnn, trx, "SELECT CASE WHEN COL_LENGTH('dbo.Pagos','Monto') IS NULL THEN 0 ELSE 1 END") == 1;
        bool tieneImporte = Escalar(cnn, trx, "SELECT CASE WHEN COL_LENGTH('dbo.Pagos','Importe') IS NULL THEN 0 ELSE 1 END") == 1;
        if (!tieneMonto && !tieneImporte) return 0m;
        // When both columns exist Monto wins and Importe is only the fallback for rows where Monto
        // is NULL.
        string importe = tieneMonto && tieneImporte ? "ISNULL(p.Monto, p.Importe)" : tieneMonto ? "p.Monto" : "p.Importe";

        // Rows with a NULL Tipo count as payments, so older rows without a type are still
        // included.
        string soloPagos = Escalar(cnn, trx,
            "SELECT CASE WHEN COL_LENGTH('dbo.Pagos','Tipo') IS NULL THEN 0 ELSE 1 END") == 1
            ? " AND ISNULL(p.Tipo, 'Pago') = 'Pago'" : "";

        var pars = new List<string>();
        using var cmd = new SqlCommand { Connection = cnn, Transaction = trx };
        foreach (var f in flags)
        {
            // One named parameter per method id (@f0, @f1, ...) so the IN list is built without
            // putting values into the SQL text.
            string p = "@f" + pars.Count.ToString(Inv);
            pars.Add(p); cmd.Parameters.AddWithValue(p, f);
        }
        cmd.CommandText = $"SELECT ISNULL(SUM(ISNULL({importe}, 0)), 0) FROM dbo.Pagos p " +
                          $"WHERE p.IdVenta = @v{soloPagos} AND p.IdFormaPago IN ({string.Join(", ", pars)})";
        cmd.Parameters.AddWithValue("@v", idVenta);
        // A negative net sum is clamped to zero so the plan never receives a negative amount to
        // return.
        return Math.Max(0m, Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m));
    }

    private static int PedidoDeLaVenta(SqlConnection cnn, SqlTransaction trx, int idVenta)
    {
        if (Escalar(cnn, trx, @"SELECT CASE WHEN COL_LENGTH('dbo.Ventas','DocumentoOrigenId') IS NULL
                                               OR COL_LENGTH('dbo.Ventas','TipoDocumentoOrigen') IS NULL THEN 0 ELSE 1 END") != 1)
            return 0;
        using var cmd = new SqlCommand(@"
SELECT TOP 1 ISNULL(DocumentoOrigenId, 0) FROM dbo.Ventas
 WHERE IdVenta = @v AND UPPER(LTRIM(RTRIM(ISNULL(TipoDocumentoOrigen, N'')))) = UPPER(@tipo)", cnn, trx);
        cmd.Parameters.AddWithValue("@v", idVenta);
        cmd.Parameters.AddWithValue("@tipo", "PEDIDO");
        var o = cmd.ExecuteScalar();
        // NULL or a missing sale both map to 0, the same "no order" value used when the columns do
        // not exist.
        return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
    }

    /// <summary>Anticipos del pedido con CANDADO, de más antiguo a más nuevo.</summary>
    private static List<AnticipoRecibido> AnticiposConCandado(
        SqlConnection cnn, SqlTransaction trx, int idPedido)
    {
        var res = new List<AnticipoRecibido>();
        if (!AnticipoPedidoService.EsquemaDisponible(cnn, trx)) return res;

        // UPDLOCK with HOLDLOCK keeps these rows locked until the transaction ends, so no other
        // cancellation or application can change MontoAplicado between this read and the UPDATE.
        using var cmd = new SqlCommand(@"
SELECT IdAnticipo, ISNULL(IdFormaPago, 0), Monto, ISNULL(Cancelado, 0), ISNULL(MontoAplicado, 0)
  FROM dbo.Anticipos WITH (UPDLOCK, HOLDLOCK) WHERE IdPedido = @p ORDER BY IdAnticipo", cnn, trx);
        cmd.Parameters.AddWithValue("@p", idPedido);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            res.Add(new AnticipoRecibido(
                rd.GetInt32(0), rd.GetInt32(1), rd.GetDecimal(2), !Convert.ToBoolean(rd.GetValue(3)), rd.GetDecimal(4), 0m));
        return res;
    }

    private static int Escalar(SqlConnection cnn, SqlTransaction trx, string sql)
    {
        using var cmd = new SqlCommand(sql, cnn, trx);
        // A NULL result counts as 0, which every caller treats as "not available".
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }
}
