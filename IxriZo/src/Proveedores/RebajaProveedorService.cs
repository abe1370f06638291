using System;
using System.Collections.Generic;
using System.Data;
using IxriZo.Core.Compras;
using IxriZo.CuentasPorPagar;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Proveedores;

/// <summary>
/// Registro de la rebaja (descuento o bonificación) que se aplica CONTRA UNA COMPRA. El IVA y el IEPS
/// se desglosan en proporción a las líneas de la propia compra. La regla (cuánto de la rebaja procede,
/// qué se reduce, cuándo se rechaza) está en <see cref="RebajaCompraProveedor"/>. Aquí solo se leen
/// los datos de la compra y se persiste el movimiento.
///
/// Presume la columna <c>MovimientosProveedores.IdCompra</c>; quien la invoca verifica su presencia con
/// <see cref="MovimientosProveedoresService.ColumnaExiste(string, string, SqlTransaction)"/>.
/// </summary>
internal static class RebajaProveedorService
{
    /// <summary>
    /// Compras vigentes del proveedor (las 500 más recientes) con su pendiente, contra las que se
    /// puede registrar la rebaja.
    /// </summary>
    internal static DataTable ComprasDelProveedor(int idProveedor)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        var claus = CandadoCxP.Armar().Resolver(cnn);

        // Without a SaldoPendiente column, the pending amount falls back to the purchase total, so
        // a partly paid purchase shows its full total.
        bool tieneSaldo = MovimientosProveedoresService.ColumnaExiste("Compras", "SaldoPendiente");

        // Only non-cancelled purchases of this supplier that pass the CandadoCxP clause are
        // listed, newest first. Purchases on the same date are ordered by the higher IdCompra
        // first.
        using var cmd = new SqlCommand($@"
SELECT TOP 500 c.IdCompra, ISNULL(c.Folio, CAST(c.IdCompra AS NVARCHAR(20))) AS Folio, CONVERT(DATE, c.Fecha) AS Fecha,
       ISNULL(c.Total, 0) AS Total, {(tieneSaldo ? "ISNULL(c.SaldoPendiente, 0)" : "ISNULL(c.Total, 0)")} AS Pendiente
  FROM dbo.Compras c
 WHERE c.IdProveedor = @p AND ISNULL(c.Cancelada, 0) = 0{claus.Compras}
 ORDER BY c.Fecha DESC, c.IdCompra DESC", cnn);
        cmd.Parameters.AddWithValue("@p", idProveedor);

        var dt = new DataTable();
        using var da = new SqlDataAdapter(cmd);
        da.Fill(dt);
        return dt;
    }

    /// <summary>
    /// Datos de la compra leídos para decidir la rebaja.
    /// </summary>
    private sealed record Compra(bool Existe, string Folio, int IdProveedor, bool Cancelada, bool EnOtraMoneda,
        decimal Total, decimal? Saldo, bool Visible);

    /// <summary>
    /// Datos de la compra contra la que se registra la rebaja, tomados de la propia compra. Se bloquea la fila
    /// porque el descuento se aplica contra su saldo: si otra operaci&oacute;n pagara o recibiera NC de la misma
    /// compra entre la lectura y el registro, el total reducido podr&iacute;a exceder el saldo. Con
    /// <c>UPDLOCK</c> la espera ocurre en el registro de la compra y la revalidaci&oacute;n se hace contra el
    /// saldo ya vigente.
    /// </summary>
    private static Compra LeerCompra(SqlConnection cnn, SqlTransaction trx, int idCompra)
    {
        // Column probes receive trx because every command on this connection must join the open
        // transaction.
        bool tieneSaldo = MovimientosProveedoresService.ColumnaExiste("Compras", "SaldoPendiente", trx);
        bool tieneMoneda = MovimientosProveedoresService.ColumnaExiste("Compras", "Moneda", trx);
        var claus = CandadoCxP.Armar().Resolver(cnn);
        // UPDLOCK, ROWLOCK hold the purchase row until commit, so a concurrent credit against the
        // same purchase waits here and then reads the current balance. The last column repeats the
        // lookup under the CandadoCxP clause, so a row can exist and still not be visible. A blank
        // or missing currency counts as local (MXN).
        using var cmd = new SqlCommand($@"
SELECT ISNULL(c.Folio, CAST(c.IdCompra AS NVARCHAR(20))), ISNULL(c.IdProveedor, 0), CAST(ISNULL(c.Cancelada, 0) AS BIT),
       {(tieneMoneda ? "CAST(CASE WHEN UPPER(LTRIM(RTRIM(ISNULL(c.Moneda, N'MXN')))) IN (N'', N'MXN') THEN 0 ELSE 1 END AS BIT)" : "CAST(0 AS BIT)")},
       ISNULL(c.Total, 0), {(tieneSaldo ? "c.SaldoPendiente" : "CAST(NULL AS DECIMAL(18,2))")},
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.Compras c WHERE c.IdCompra = @v{claus.Compras}) THEN 1 ELSE 0 END AS BIT)
  FROM dbo.Compras c WITH (UPDLOCK, ROWLOCK)
 WHERE c.IdCompra = @v", cnn, trx);
        cmd.Parameters.AddWithValue("@v", idCompra);
        using var rd = cmd.ExecuteReader();
        // When no row is found, Existe is false and the other fields are zeroed. Saldo stays null
        // when the column is absent; ComprasDelProveedor substitutes the total in that case
        // instead.
        return rd.Read()
            ? new Compra(true, rd.GetString(0), Convert.ToInt32(rd.GetValue(1)), rd.GetBoolean(2),
                rd.GetBoolean(3), Convert.ToDecimal(rd.GetValue(4)),
                rd.IsDBNull(5) ? null : Convert.ToDecimal(rd.GetValue(5)), rd.GetBoolean(6))
            : new Compra(false, "", 0, false, false, 0, null, false);
    }

    /// <summary>
    /// Lo ya acreditado a la compra — devoluciones, rebajas registradas y notas de cr&eacute;dito aplicadas —,
    /// para que el pendiente de la compra no reduzca m&aacute;s de lo que queda por acreditar.
    /// </summary>
    private static decimal YaAcreditado(SqlConnection cnn, SqlTransaction trx, int idCompra)
    {
        // When the Activo column is missing, every linked movement is counted.
        string filtroActivo = MovimientosProveedoresService.ColumnaExiste("MovimientosProveedores", "Activo", trx)
            ? " AND ISNULL(Activo, 1) = 1" : "";
        // CancelacionDevolucion is subtracted, so a return and its cancellation net to zero. For
        // example, a return of 100 and its cancellation of 100 add 0.
        decimal movs = Escalar(cnn, trx, $@"
SELECT ISNULL(SUM(CASE WHEN Concepto = N'CancelacionDevolucion' THEN -Monto ELSE Monto END), 0)
  FROM dbo.MovimientosProveedores
 WHERE IdCompra = @v{filtroActivo}
   AND Concepto IN (N'DevolucionMercancia', N'CancelacionDevolucion',
                    N'Descuento', N'Bonificacion')", idCompra);
        // Las NC se cuentan por la APLICACI&Oacute;N, que es la fuente comprobable del v&iacute;nculo.
        string filtroCancelado = MovimientosProveedoresService.ColumnaExiste("NotasCreditoProveedor", "Cancelado", trx)
            ? " AND ISNULL(n.Cancelado, 0) = 0" : "";
        decimal ncs = Escalar(cnn, trx, $@"
IF OBJECT_ID(N'dbo.NotasCreditoProveedorAplicaciones', N'U') IS NULL OR OBJECT_ID(N'dbo.NotasCreditoProveedor', N'U') IS NULL
    SELECT CAST(0 AS DECIMAL(18,2))
ELSE EXEC sp_executesql N'
SELECT ISNULL(SUM(ISNULL(a.ImporteAplicado, 0)), 0)
  FROM dbo.NotasCreditoProveedorAplicaciones a
 INNER JOIN dbo.NotasCreditoProveedor n ON n.IdNotaCredito = a.IdNotaCredito
 WHERE a.TipoDocumento = N''COMPRA'' AND a.IdDocumento = @v{filtroCancelado}',
 N'@v INT', @v = @v", idCompra);
        // The note query runs through sp_executesql, so it is only compiled when both tables
        // exist; otherwise notes add 0. Cancelled notes are excluded only when the Cancelado
        // column exists.
        return movs + ncs;
    }

    private static decimal Escalar(SqlConnection cnn, SqlTransaction trx, string sql, int idCompra)
    {
        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.Parameters.AddWithValue("@v", idCompra);
        object v = cmd.ExecuteScalar();
        // A null or DBNull scalar counts as zero.
        return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
    }

    /// <summary>
    /// Purchase lines with subtotal, VAT, IEPS and total are the base for the proportional split.
    /// Null columns are read as zero.
    /// </summary>
    private static List<LineaFiscalCompra> Lineas(SqlConnection cnn, SqlTransaction trx, int idCompra)
    {
        // Without an Ieps column, every line carries zero excise, so none of the rebate is
        // attributed to IEPS.
        bool tieneIeps = MovimientosProveedoresService.ColumnaExiste("DetalleCompras", "Ieps", trx);
        using var cmd = new SqlCommand($@"
SELECT ISNULL(d.IdArticulo, 0), ISNULL(d.Subtotal, 0), ISNULL(d.IVA, 0), {(tieneIeps ? "ISNULL(d.Ieps, 0)" : "CAST(0 AS DECIMAL(18,4))")}, ISNULL(d.Total, 0)
  FROM dbo.DetalleCompras d WHERE d.IdCompra = @v", cnn, trx);
        cmd.Parameters.AddWithValue("@v", idCompra);
        var lineas = new List<LineaFiscalCompra>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lineas.Add(new LineaFiscalCompra(Convert.ToInt32(rd.GetValue(0)), Convert.ToDecimal(rd.GetValue(1)),
                Convert.ToDecimal(rd.GetValue(2)), Convert.ToDecimal(rd.GetValue(3)), Convert.ToDecimal(rd.GetValue(4))));
        return lineas;
    }

    /// <summary>
    /// Resultado del registro: el saldo del proveedor despu&eacute;s del movimiento y la decisi&oacute;n
    /// aplicada sobre la compra (cu&aacute;nto de la rebaja redujo su cr&eacute;dito y cu&aacute;nto se
    /// limit&oacute; al pendiente).
    /// </summary>
    internal sealed record Registro(decimal SaldoNuevo, DecisionRebajaProveedor Decision);

    /// <summary>
    /// Registra un descuento o bonificaci&oacute;n contra la compra dada, en su propia transacci&oacute;n.
    /// Rechaza la rebaja si la compra no es del proveedor indicado. <c>referencia</c> y
    /// <c>observaciones</c> son libres: si referencia va vac&iacute;a se usa el folio de la compra.
    /// </summary>
    internal static Registro Registrar(int idProveedor, string concepto, int? idCompra, decimal monto, DateTime fecha,
        string referencia, string? observaciones, int? idUsuario)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            var reg = RegistrarEnTx(cnn, trx, idProveedor, concepto, idCompra, monto, fecha, referencia,
                observaciones, idUsuario);
            trx.Commit();
            return reg;
        }
        catch
        {
            // A failed rollback is swallowed so that the original exception is the one that
            // propagates.
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Registra el descuento o bonificación contra <paramref name="idCompra"/> DENTRO de una
    /// transacción ya abierta, para que se revierta junto con ella si algo falla después.
    /// La compra debe existir, estar vigente, en moneda nacional y ser del proveedor indicado;
    /// si no, se rechaza con el motivo que da <see cref="RebajaCompraProveedor"/>.
    /// </summary>
    internal static Registro RegistrarEnTx(SqlConnection cnn, SqlTransaction trx, int idProveedor, string concepto,
        int? idCompra, decimal monto, DateTime fecha, string referencia, string? observaciones, int? idUsuario)
    {
        // A concept that does not require a purchase raises ArgumentException, which is kept apart
        // from the business rejections below.
        if (!RebajaCompraProveedor.ExigeCompra(concepto))
            throw new ArgumentException("Solo el descuento y la bonificación se registran contra una compra.", nameof(concepto));

        // With no purchase id, Decidir is called with placeholder values only to obtain its
        // rejection text. The exception is thrown whatever Decidir returns.
        if (idCompra is not > 0)
            throw new InvalidOperationException(RebajaCompraProveedor.Decidir(concepto, monto, null,
                false, "", 0, idProveedor, false, false, 0, 0, null).Motivo);

        var c = LeerCompra(cnn, trx, idCompra.Value);
        // Visibility is folded into the existence argument, so a purchase hidden by CandadoCxP is
        // rejected like a missing one. Prior credits are queried only when the row exists.
        var dec = RebajaCompraProveedor.Decidir(concepto, monto, idCompra.Value, c.Existe && c.Visible, c.Folio,
            c.IdProveedor, idProveedor, c.Cancelada, c.EnOtraMoneda, c.Total,
            c.Existe ? YaAcreditado(cnn, trx, idCompra.Value) : 0m, c.Saldo);
        if (!dec.Procede)
            throw new InvalidOperationException(dec.Motivo);

        // The amount is rounded to cents half away from zero (10.005 becomes 10.01) before it is
        // split and stored.
        decimal monSat = Math.Round(monto, 2, MidpointRounding.AwayFromZero);
        // When Proporcional gives no split, the whole amount is recorded with zero VAT and zero
        // IEPS.
        var desglose = DesgloseCreditoProveedor.Proporcional(monSat, Lineas(cnn, trx, idCompra.Value))
                       ?? new DesgloseCredito(monSat, 0m, 0m);

        // A blank reference becomes "Compra " plus the folio. The last argument tells the movement
        // whether the decision reduced the purchase's credit.
        return new Registro(MovimientosProveedoresService.RegistrarMovimiento(
            idProveedor, concepto, monSat, idCompra, null,
            string.IsNullOrWhiteSpace(referencia) ? "Compra " + c.Folio : referencia,
            observaciones, idUsuario, null, trx, fecha, desglose, dec.Reducido > 0m), dec);
    }
}
