using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Devoluciones;
using IxriZo.Helpers;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Consulta las formas de pago reales de un ticket de venta. Fuente de verdad para
    /// la "devolución a efectivo": se lee la tabla de pagos en lugar de inferirla del
    /// texto de los movimientos.
    /// </summary>
    internal static class VentasPagosHelper
    {
        // Esquema Pagos(IdVenta, IdFormaPago, Monto, Tipo) y FormasPago(IdFormaPago, Nombre).
        private const string SqlPagosPorVenta = @"
SELECT fp.IdFormaPago, fp.Nombre, ISNULL(SUM(p.Monto),0) AS Monto
FROM Pagos p
INNER JOIN FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
WHERE p.IdVenta = @id
  AND ISNULL(p.Tipo,'Pago') = 'Pago'
GROUP BY fp.IdFormaPago, fp.Nombre
HAVING ISNULL(SUM(p.Monto),0) > 0";

        /// <summary>
        /// Sums only rows whose Tipo is 'Pago' or null, grouped per payment method; methods whose
        /// total is zero or negative are left out, so an empty list means no positive payment was
        /// found.
        /// </summary>
        public static List<(int IdFormaPago, string Nombre, decimal Monto)>
            ObtenerPagosPorVenta(SqlConnection cnn, int idVenta)
        {
            var lista = new List<(int, string, decimal)>();
            using (var cmd = new SqlCommand(SqlPagosPorVenta, cnn))
            {
                cmd.Parameters.AddWithValue("@id", idVenta);
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                        lista.Add((Convert.ToInt32(dr[0]),
                                   dr[1]?.ToString() ?? "",
                                   Convert.ToDecimal(dr[2])));
            }
            return lista;
        }

        /// <summary>
        /// Versión con conexión propia (abre y destruye). Devuelve lista vacía ante
        /// cualquier error, para que el caller caiga al comportamiento previo sin bloquear.
        /// </summary>
        public static List<(int IdFormaPago, string Nombre, decimal Monto)>
            ObtenerPagosPorVenta(int idVenta)
        {
            try
            {
                // The connection is opened here and disposed when the method returns; the overload
                // that receives a connection never disposes it.
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerPagosPorVenta");
                return ObtenerPagosPorVenta(cnn, idVenta);
            }
            catch
            {
                // Any failure, including opening the connection, yields an empty list so the
                // caller falls back to its previous behaviour instead of failing the refund.
                return new List<(int, string, decimal)>();
            }
        }

        /// <summary>
        /// Cobros REALES de un ticket con su destino de reintegro:
        /// forma de pago + monto + flags crédito/lanvevik. Se distingue crédito y lanvevik
        /// POR VARIANTE DE FORMA DE PAGO, nunca por monto positivo/negativo.
        /// Conexión propia por defecto o la transaccional del asistente; si no existe
        /// la columna de monto devuelve lista vacía (el caller hace el fallback).
        /// </summary>
        public static List<CobroForma> ObtenerCobrosPorForma(int idVenta,
            SqlConnection cnnExistente = null, SqlTransaction trx = null)
        {
            var lista = new List<CobroForma>();
            // Ids of zero or below never reach the database.
            if (idVenta <= 0) return lista;
            SqlConnection cnn = null;
            try
            {
                cnn = cnnExistente ?? SqlConnectionFactory.OpenNew("ObtenerCobrosPorForma");
                // Column probes run on the caller's transaction when one is given, because a
                // command on a connection with an open transaction must be enlisted in it.
                bool colMonto = Columna(cnn, trx, "Pagos", "Monto");
                bool colImporte = Columna(cnn, trx, "Pagos", "Importe");
                if (!colMonto && !colImporte) return lista;   // esquema no encaja -> fallback
                // With both columns present Monto wins and Importe only fills rows where Monto is
                // null; e.g. Monto null and Importe 50 counts 50.
                string expMonto = colMonto && colImporte ? "ISNULL(p.Monto, p.Importe)"
                                                         : (colMonto ? "p.Monto" : "p.Importe");
                // A missing flag column becomes an expression that always yields 0, so every
                // method falls back to the cash destination.
                string expCre = Columna(cnn, trx, "FormasPago", "CreditoClientes")
                    ? "CASE WHEN ISNULL(fp.CreditoClientes,0) = 1 THEN 1 ELSE 0 END" : "(0 * fp.IdFormaPago)";
                string expLanvevik = Columna(cnn, trx, "FormasPago", "EsLanvevikEjad")
                    ? "CASE WHEN ISNULL(fp.EsLanvevikEjad,0) = 1 THEN 1 ELSE 0 END" : "(0 * fp.IdFormaPago)";
                // Without a Tipo column every row of the ticket is treated as a payment.
                string filtroTipo = Columna(cnn, trx, "Pagos", "Tipo") ? " AND ISNULL(p.Tipo,'Pago') = 'Pago'" : "";
                // The flag expressions are repeated in GROUP BY so one method yields a single row
                // carrying its own credit and external flags.
                string sql = $@"
SELECT fp.IdFormaPago,
       LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(fp.Nombre)), ''), CONCAT('Forma ', fp.IdFormaPago)))) AS Nombre,
       ISNULL(SUM(ISNULL({expMonto}, 0)), 0) AS Monto,
       {expCre} AS EsCredito,
       {expLanvevik}   AS EsExterno
FROM Pagos p
INNER JOIN FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
WHERE p.IdVenta = @id{filtroTipo}
GROUP BY fp.IdFormaPago, fp.Nombre, {expCre}, {expLanvevik}
HAVING ISNULL(SUM(ISNULL({expMonto}, 0)), 0) > 0";
                using (var cmd = new SqlCommand(sql, cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@id", idVenta);
                    using var dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        bool esCre = Convert.ToInt32(dr[3]) == 1;
                        bool esLanvevik = Convert.ToInt32(dr[4]) == 1;
                        // Credit takes precedence over the external flag when both are set; with
                        // neither set the refund goes to cash.
                        lista.Add(new CobroForma(
                            Convert.ToInt32(dr[0]),
                            dr[1]?.ToString() ?? string.Empty,
                            Convert.ToDecimal(dr[2]),
                            esCre ? DestinoReintegro.CuentaCliente
                                  : esLanvevik ? DestinoReintegro.Externo
                                            : DestinoReintegro.Caja));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; rows already read stay in the returned list, which may
                // therefore be partial.
                IxriZo.Helpers.AppLogger.Debug("[VentasPagosHelper.ObtenerCobrosPorForma] " + ex.Message);
            }
            finally
            {
                // Only a connection opened here is disposed; one passed in by the caller stays
                // open for its transaction.
                if (cnnExistente == null) cnn?.Dispose();
            }
            return lista;
        }

        /// <summary>
        /// Crédito VIVO de un ticket: la foto Ventas.SaldoPendiente redondeada a 2
        /// decimales, 0 si no es positiva. Se relee dentro de la devolución para no
        /// confiar en el saldo mostrado al admin.
        /// Conexión propia o la del asistente; 0 si la columna no existe.
        /// </summary>
        public static decimal ObtenerCreditoVivo(int idVenta,
            SqlConnection cnnExistente = null, SqlTransaction trx = null)
        {
            if (idVenta <= 0) return 0m;
            SqlConnection cnn = null;
            try
            {
                cnn = cnnExistente ?? SqlConnectionFactory.OpenNew("ObtenerCreditoVivo");
                if (!Columna(cnn, trx, "Ventas", "SaldoPendiente")) return 0m;
                // A missing ticket returns no row, which is handled below as zero credit.
                const string sql = @"SELECT TOP 1 ISNULL(SaldoPendiente, 0) FROM dbo.Ventas WHERE IdVenta = @id";
                using var cmd = new SqlCommand(sql, cnn, trx);
                cmd.Parameters.AddWithValue("@id", idVenta);
                var r = cmd.ExecuteScalar();
                decimal s = r == null || r == DBNull.Value ? 0m : Convert.ToDecimal(r);
                // Negative or zero balances count as no credit; e.g. 12.345 becomes 12.35 and -3
                // becomes 0.
                return s > 0m ? Math.Round(s, 2, MidpointRounding.AwayFromZero) : 0m;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[VentasPagosHelper.ObtenerCreditoVivo] " + ex.Message);
                // On any error the ticket is treated as having no outstanding credit.
                return 0m;
            }
            finally
            {
                if (cnnExistente == null) cnn?.Dispose();
            }
        }

        /// <summary>Existencia de una columna; false ante cualquier error.</summary>
        private static bool Columna(SqlConnection cnn, SqlTransaction trx, string tabla, string columna)
        {
            try
            {
                const string sql = @"SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END";
                using var cmd = new SqlCommand(sql, cnn, trx);
                // The table name is always prefixed with the dbo schema.
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch
            {
                // A failed probe reads as a missing column, which sends callers down their
                // fallback path.
                return false;
            }
        }
    }
}
