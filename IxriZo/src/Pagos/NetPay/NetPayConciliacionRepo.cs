using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using System;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Consultas de cálculo de conciliación. Sin UI ni estado — recibe parámetros, regresa números.
/// </summary>
public static class NetPayConciliacionRepo
{
    /// <summary>Excluye el cobro que ya tiene gemelo aprobado en el registro de la terminal: por la orden que lleva el cobro o, si la base tiene la columna, por su folio. La fecha del registro se toma desde <paramref name="desdeRegistro"/>.</summary>
    internal static string SqlSinGemelo(bool hayRegistro, bool conFolio, string desdeRegistro)
    {
        // Returns an empty fragment when the terminal table is absent, so the query still runs on
        // databases without it. The folio branch is added only when the column exists, because
        // naming a missing column makes the whole statement fail to compile.
        return !hayRegistro ? "" : $@"
  AND NOT EXISTS (SELECT 1 FROM dbo.TransaccionesTerminal t
                  WHERE t.Aprobado = 1 AND t.Tipo = 'VENTA' AND t.Fecha >= {desdeRegistro}
                    AND ((NULLIF(p.OrderId,'') IS NOT NULL AND (t.IdTransaccionSpin = p.OrderId OR t.ReferenciaTerminal = p.OrderId))
                         {(conFolio ? "OR (NULLIF(p.Folio,'') IS NOT NULL AND t.ReferenciaTerminal = p.Folio)" : string.Empty)}))";
    }

    /// <summary>La planilla de "Ventas del día", literalmente: venta no cancelada, en efectivo y tarjeta por igual, el precio que resultó de verdad (la cifra del cobro)</summary>
    internal static string SqlTotalAprobadoCaja(bool hayRegistro, bool conFolio)
    {
        // A charged amount that is blank or not numeric makes TRY_CONVERT yield NULL, so the
        // requested amount is summed instead. ISNULL turns an empty set into 0 rather than NULL.
        return @"
SELECT ISNULL(SUM(COALESCE(TRY_CONVERT(DECIMAL(18,2), p.MontoCobrado), p.MontoSolicit)), 0)
FROM dbo.PagosNetPay p
INNER JOIN dbo.Ventas v ON v.IdVenta = p.VentaId
WHERE p.Estatus = 'APROBADA' AND ISNULL(v.Cancelada, 0) = 0
  AND (@c IS NULL OR v.IdCaja = @c) AND v.Fecha >= @d AND v.Fecha < @h" + SqlSinGemelo(hayRegistro, conFolio, "DATEADD(DAY, -2, @d)");
    }

    /// <summary>Excluye el cobro con respuesta de cancelación aprobada: por
    /// la propia clave ZALTANEX o, como paquetes viejos, por la orden que lleva el cobro.</summary>
    internal static string SqlSinCancelar(bool hayRespuestas)
    {
        // An empty OrderId never matches by order, so only the ZaltanexTxnId key can exclude such a
        // charge.
        return !hayRespuestas ? "" : @"
  AND NOT EXISTS (SELECT 1 FROM dbo.NetPayRespuestas x
                  WHERE x.Clase = 'CANCELACION' AND x.ResponseCode = '00'
                    AND (x.ZaltanexTxnId = p.ZaltanexTxnId OR (NULLIF(p.OrderId,'') IS NOT NULL AND x.OrderId = p.OrderId)))";
    }

    internal static string SqlContarSinResolver(bool hayRegistro, bool conFolio, bool hayRespuestas)
    {
        // The terminal lookback reaches 3 days back while charges reach only 36 hours, so a twin
        // recorded somewhat earlier than its charge is still found.
        return "\r\nSELECT COUNT(*)\r\nFROM dbo.PagosNetPay p\r\nWHERE p.VentaId IS NULL AND p.Estatus IN ('APROBADA', 'PENDIENTE')\r\n  AND p.FechaAlta >= DATEADD(HOUR, -36, SYSUTCDATETIME())" + SqlSinGemelo(hayRegistro, conFolio, "DATEADD(DAY, -3, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + ")") + SqlSinCancelar(hayRespuestas);
    }

    /// <summary>A prueba de la versión de la base: la tabla de la terminal, el folio y las respuestas</summary>
    static (bool, bool, bool) Sondear(SqlConnection cnn)
    {
        using SqlCommand comando = new SqlCommand("\r\nSELECT CASE WHEN OBJECT_ID(N'dbo.TransaccionesTerminal', N'U') IS NULL THEN 0 ELSE 1 END,\r\n       CASE WHEN COL_LENGTH('dbo.PagosNetPay','Folio') IS NULL THEN 0 ELSE 1 END,\r\n       CASE WHEN OBJECT_ID(N'dbo.NetPayRespuestas', N'U') IS NULL THEN 0 ELSE 1 END", cnn);
        using SqlDataReader sqlDataReader = comando.ExecuteReader();
        // With no row, every optional table or column is treated as absent, which keeps the
        // generated SQL to its base form.
        return sqlDataReader.Read() ? (sqlDataReader.GetInt32(0) == 1, sqlDataReader.GetInt32(1) == 1, sqlDataReader.GetInt32(2) == 1) : (false, false, false);
    }

    /// <summary>Aprobado de la planilla: caja del filtro (nulo = todas), venta no cancelada, en efectivo y tarjeta por igual, el precio que resultó de verdad (la cifra del cobro)</summary>
    public static decimal TotalAprobadoCaja(int? idCaja, DateTime desde, DateTime hasta)
    {
        try
        {
            using SqlConnection sqlConnection = SqlConnectionFactory.OpenNew("TotalAprobadoCaja");
            // The probe runs on the same connection before the text is built, because the SQL
            // shape depends on which objects exist.
            var (hayRegistro, conFolio, _) = Sondear(sqlConnection);
            using var comando = new SqlCommand(SqlTotalAprobadoCaja(hayRegistro, conFolio), sqlConnection);
            // A null register becomes DBNull, so "@c IS NULL" holds and every register is summed.
            comando.Parameters.AddWithValue("@c", (object)idCaja ?? DBNull.Value);
            comando.Parameters.AddWithValue("@d", desde);
            comando.Parameters.AddWithValue("@h", hasta);
            // The result is 2 when @d is Monday 00:00 and @h is Tuesday 00:00: the range includes
            // @d but not @h, so a sale stamped exactly at @h is left out.
            return Convert.ToDecimal(comando.ExecuteScalar() ?? decimal.Zero);
        }
        catch (Exception ex)
        {
            // Any failure, including a timeout, is logged and rethrown, so callers can tell an
            // error from a period with no charges.
            AppLogger.Debug("[NetPayConciliacion] aprobado: " + ex.Message, null);
            throw;
        }
    }

    /// <summary>Cobros de las últimas 36 horas, aprobados o pendientes, que no quedaron ligados a una venta y que no tienen gemelo en la terminal ni cancelación aprobada</summary>
    public static int ContarSinResolver()
    {
        try
        {
            using SqlConnection sqlConnection = SqlConnectionFactory.OpenNew("ContarSinResolver");
            var (hayRegistro, conFolio, hayRespuestas) = Sondear(sqlConnection);
            using var comando = new SqlCommand(SqlContarSinResolver(hayRegistro, conFolio, hayRespuestas), sqlConnection);
            return Convert.ToInt32(comando.ExecuteScalar() ?? 0);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[NetPayConciliacion] sin resolver: " + ex.Message, null);
            throw;
        }
    }
}
