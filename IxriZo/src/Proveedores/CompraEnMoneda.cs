using IxriZo.Cobranza;
using IxriZo.Core.Compras;
using Microsoft.Data.SqlClient;

namespace IxriZo.Proveedores;

/// <summary>El documento de compra visto en la moneda en que se capturó.</summary>
internal static class CompraEnMoneda
{
    /// <summary>Los datos de la compra, bloqueada, que cualquiera de los tres cálculos usa.</summary>
    internal sealed record Leida(int IdCompra, MonedaProveedor.Documento Documento)
    {
        public string Moneda => Documento.Moneda;
        public decimal TipoCambio => Documento.TipoCambio;
    }

    /// <summary>
    /// Returns null, meaning no foreign-currency handling, for a non-positive id, a schema without
    /// the currency columns, a missing row, a null currency or a purchase in MXN.
    /// </summary>
    internal static Leida? Leer(int idCompra, SqlTransaction trx)
    {
        if (idCompra <= 0)
            return null;
        if (!MovimientosProveedoresService.ColumnaExiste("Compras", "Moneda", trx) ||
            !MovimientosProveedoresService.ColumnaExiste("Compras", "TipoCambio", trx) ||
            !MovimientosProveedoresService.ColumnaExiste("Compras", "SaldoPendiente", trx))
            return null;

        // UPDLOCK/ROWLOCK: la fila queda bloqueada durante la transacción; el saldo en pesos sale
        // de SaldoPendiente, o del total cuando no lo hay.
        const string Sql = @"
SELECT Moneda, ISNULL(TipoCambio, 0), ISNULL(SaldoPendiente, ISNULL(Total, 0))
  FROM dbo.Compras WITH (UPDLOCK, ROWLOCK)
 WHERE IdCompra = @id";

        using var cmd = new SqlCommand(Sql, trx.Connection, trx);
        cmd.Parameters.AddWithValue("@id", idCompra);
        using var rd = cmd.ExecuteReader();
        if (!rd.Read() || rd.IsDBNull(0))
            return null;

        string moneda = MonedaProveedor.Normalizar(rd.GetString(0));
        // Compared after Normalizar, so "MXN" here matches however the stored code was written.
        if (moneda == "MXN")
            return null;

        decimal tipoCambio = Convert.ToDecimal(rd.GetValue(1));
        // A negative pending balance is clamped to zero and never carried as a foreign balance.
        decimal saldoPesos = Math.Max(0m, Convert.ToDecimal(rd.GetValue(2)));
        // With no pending balance or no usable rate the foreign balance is zero, so AMoneda is
        // never given a zero rate.
        decimal saldoMoneda = saldoPesos <= 0m || tipoCambio <= 0m
            ? 0m
            : MonedaProveedor.AMoneda(saldoPesos, tipoCambio);
        return new Leida(idCompra, new MonedaProveedor.Documento(moneda, tipoCambio, saldoMoneda, saldoPesos));
    }

    /// <summary>En qué tipo de cambio va el pago contra este documento.</summary>
    internal static decimal TipoCambioDelPago(Leida doc, string monedaPago, decimal tipoCambioPago,
        DateTime fechaPago, bool alCapturarLaCompra, SqlTransaction trx)
    {
        // When the payment is in the document's own currency, its rate applies unchanged and the
        // catalog is not read.
        if (MonedaProveedor.Normalizar(monedaPago) == doc.Moneda)
            return tipoCambioPago;
        // El tipo de cambio con el que nació la compra es el dato más propio del documento:
        // la fluctuación sale de la diferencia entre liquidar con él o al del día de pago.
        return alCapturarLaCompra
            ? doc.TipoCambio
            : TipoCambioCatalogo.A(trx.Connection, trx, doc.Moneda, fechaPago)?.Valor ?? 0m;
    }

    /// <summary>Lo que el pago deja de ser cuando un documento en otra moneda se liquida a otro tipo de cambio.</summary>
    internal static decimal FluctuacionDelPago(int idPago, SqlTransaction trx)
    {
        if (!MovimientosProveedoresService.ColumnaExiste("PagosProveedoresAplicaciones", "ImportePagadoMxn", trx))
            return 0m;

        const string Sql = @"
SELECT ISNULL(SUM(ImportePagadoMxn - ImporteAplicado), 0) FROM dbo.PagosProveedoresAplicaciones
 WHERE IdPagoProveedor = @i AND ImportePagadoMxn IS NOT NULL";
        using var cmd = new SqlCommand(Sql, trx.Connection, trx);
        cmd.Parameters.AddWithValue("@i", idPago);
        // Rows written before ImportePagadoMxn was filled are excluded, so they add nothing to the
        // fluctuation.
        return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
    }

    /// <summary>El documento, como lo pagó la aplicación.</summary>
    internal static MonedaProveedor.EnMoneda? EnMonedaDeLaAplicacion(int idPago, int idCompra, SqlTransaction trx)
    {
        if (!MovimientosProveedoresService.ColumnaExiste("PagosProveedoresAplicaciones", "ImporteAplicadoMoneda", trx) ||
            !MovimientosProveedoresService.ColumnaExiste("Compras", "Moneda", trx) ||
            !MovimientosProveedoresService.ColumnaExiste("Compras", "TipoCambio", trx))
            return null;

        const string Sql = @"
SELECT c.Moneda, ISNULL(c.TipoCambio, 0), SUM(a.ImporteAplicadoMoneda)
  FROM dbo.PagosProveedoresAplicaciones a INNER JOIN dbo.Compras c ON c.IdCompra = a.IdDocumento
 WHERE a.IdPagoProveedor = @i AND a.IdDocumento = @d AND a.TipoDocumento = N'COMPRA' AND a.ImporteAplicadoMoneda IS NOT NULL
 GROUP BY c.Moneda, c.TipoCambio";
        using var cmd = new SqlCommand(Sql, trx.Connection, trx);
        cmd.Parameters.AddWithValue("@i", idPago);
        cmd.Parameters.AddWithValue("@d", idCompra);
        using var rd = cmd.ExecuteReader();
        // A null currency or a null summed amount means there is nothing in foreign currency to
        // report.
        if (!rd.Read() || rd.IsDBNull(0) || rd.IsDBNull(2))
            return null;

        return MonedaProveedor.EnMoneda.De(rd.GetString(0), Convert.ToDecimal(rd.GetValue(1)), Convert.ToDecimal(rd.GetValue(2)));
    }

    /// <summary>El importe en moneda y lo pagado en pesos, ya salidos del cálculo a contravalor.</summary>
    internal static void CompletarAplicacion(int idPago, int idCompra, decimal importeMoneda,
        decimal pesosPagados, SqlTransaction trx)
    {
        // Without both columns nothing is written, which matches the readers that then return null
        // or zero.
        if (!MovimientosProveedoresService.ColumnaExiste("PagosProveedoresAplicaciones", "ImporteAplicadoMoneda", trx) ||
            !MovimientosProveedoresService.ColumnaExiste("PagosProveedoresAplicaciones", "ImportePagadoMxn", trx))
            return;

        const string Sql = @"
UPDATE dbo.PagosProveedoresAplicaciones SET ImporteAplicadoMoneda = @m, ImportePagadoMxn = @p
 WHERE IdPagoProveedor = @i AND IdDocumento = @d AND TipoDocumento = N'COMPRA'";

        using var cmd = new SqlCommand(Sql, trx.Connection, trx);
        cmd.Parameters.AddWithValue("@m", importeMoneda);
        cmd.Parameters.AddWithValue("@p", pesosPagados);
        cmd.Parameters.AddWithValue("@i", idPago);
        cmd.Parameters.AddWithValue("@d", idCompra);
        cmd.ExecuteNonQuery();
    }
}
