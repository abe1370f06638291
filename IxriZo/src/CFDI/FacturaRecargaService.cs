/*
 * Reads the billable amounts of several sales in one pass and turns them into a FacturaRecarga
 * decision. Leer sends one grouped query per batch of ids and gathers every batch into a single
 * dictionary keyed by IdVenta. Which rows count as billable comes from
 * FacturaRecarga.CondicionMontoProveedorSql on the article alias "a". LeerUno wraps Leer with its
 * own connection. Decidir passes the read amounts through, or, when there are none, an empty
 * folio, zero amount and a row count of one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Recargas;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Calcular si un ticket se factura completo o se deja como Nota de remisión.
    /// </summary>
    internal static class FacturaRecargaService
    {
        internal readonly record struct Montos(string Folio, decimal Subtotal, decimal Iva, int RenglonesFacturables)
        {
            public decimal MontoProveedor => Subtotal + Iva;
        }

        /// <summary>
        /// Lee de golpe los montos facturables de cada ticket, renglón a renglón, junto con el
        /// número de renglones que no entran en ese monto.
        /// </summary>
        internal static Dictionary<int, Montos> Leer(SqlConnection cnn, SqlTransaction? trx,
            IEnumerable<int> idVentas)
        {
            // Null input, non-positive ids and duplicates are dropped, so [5, 5, -1, 0, 7] becomes
            // [5, 7]. The ids are ints, so the IN list built below contains only numbers.
            var ids = (idVentas ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            var resultado = new Dictionary<int, Montos>();
            if (ids.Count == 0) return resultado;

            // The Folio column is probed once per call. If it is missing, every sale gets an empty
            // folio instead of a query error. MAX collapses the per-row folio to one value per
            // sale.
            var colFolio = Columna(cnn, trx, "Ventas", "Folio")
                ? "ISNULL(CAST(v.Folio AS NVARCHAR(60)), N'')" : "CAST(N'' AS NVARCHAR(60))";
            var critFacturable = FacturaRecarga.CondicionMontoProveedorSql("a");
            // Batches of at most 1000 ids keep each IN list bounded: 2500 ids run three queries of
            // 1000, 1000 and 500.
            foreach (var lote in ids.Chunk(1000))
            {
                // The last SUM counts the rows whose condition is not true, including rows where
                // it evaluates to unknown. HAVING drops sales with no billable row, so those ids
                // get no entry in the result.
                using var cmd = new SqlCommand(
                    $"SELECT dv.IdVenta, MAX({colFolio}),"
                    + $" ISNULL(SUM(CASE WHEN {critFacturable} THEN ISNULL(dv.Subtotal, 0) ELSE 0 END), 0),"
                    + $" ISNULL(SUM(CASE WHEN {critFacturable} THEN ISNULL(dv.IVA, 0) ELSE 0 END), 0),"
                    + $" SUM(CASE WHEN {critFacturable} THEN 0 ELSE 1 END)"
                    + " FROM dbo.DetalleVentas dv JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta"
                    + " LEFT JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo"
                    + " WHERE dv.IdVenta IN (" + string.Join(",", lote) + ")"
                    + $" GROUP BY dv.IdVenta HAVING SUM(CASE WHEN {critFacturable} THEN 1 ELSE 0 END) > 0", cnn, trx);
                cmd.CommandTimeout = 120;
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Each column is already wrapped in ISNULL, so GetString never meets a null
                    // here. Convert.ToDecimal absorbs whatever numeric type SUM returns.
                    resultado[rd.GetInt32(0)] = new Montos(
                        rd.GetString(1), Convert.ToDecimal(rd.GetValue(2)),
                        Convert.ToDecimal(rd.GetValue(3)), Convert.ToInt32(rd.GetValue(4)));
                }
            }
            return resultado;
        }

        /// <summary>Una venta puntual, leída con una conexión propia.</summary>
        internal static Montos? LeerUno(int idVenta)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("LeerUno");
                // The result is null both when the sale has no billable row and when any exception
                // occurs. The exception is only logged at debug level.
                return Leer(cnn, null, new[] { idVenta }).TryGetValue(idVenta, out var m) ? m : (Montos?)null;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FacturaRecargaService.LeerUno] " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// La decisión que corresponde con los montos ya leídos, sin tipos de SqlClient.
        /// </summary>
        internal static FacturaRecarga.Decision Decidir(int idVenta, Montos? m,
            decimal? saldoPendiente) => m is { } x
            ? FacturaRecarga.Decidir(new FacturaRecarga.TicketConRecarga(
                idVenta, x.Folio, x.MontoProveedor, x.RenglonesFacturables, saldoPendiente))
            : FacturaRecarga.Decidir(new FacturaRecarga.TicketConRecarga(
                idVenta, string.Empty, 0m, 1, saldoPendiente));

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column does not exist. In both
        /// cases the result is false.
        /// </summary>
        private static bool Columna(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
