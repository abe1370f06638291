/*
 * Reads the recorded payments of one or many sales and returns, per sale, one Cobro for each
 * distinct SAT payment-form key and credit flag. The amounts are summed and sorted largest first.
 * The SQL is assembled at run time from whichever columns COL_LENGTH finds, so older schemas fall
 * back to simpler keys or to a single total per sale. Errors are swallowed and logged, and only
 * the batch overload reports a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Fiscal;
using IxriZo.Helpers;

namespace IxriZo.CFDI;

/// <summary>
/// Lee los cobros que respaldan una venta y los entrega ya clasificados.
/// </summary>
public static class CobrosVentaSql
{
    /// <summary>
    /// Nonpositive ids return an empty list without touching the database. A sale with no payment
    /// rows, or a failed query, also yields an empty list here.
    /// </summary>
    public static List<MetodoPagoTicket.Cobro> Obtener(int idVenta)
    {
        if (idVenta <= 0)
            return new List<MetodoPagoTicket.Cobro>();
        return ObtenerLote(new[] { idVenta }).TryGetValue(idVenta, out var cobros)
            ? cobros
            : new List<MetodoPagoTicket.Cobro>();
    }

    /// <summary>lo mismo que arriba para muchas ventas a la vez.</summary>
    public static Dictionary<int, List<MetodoPagoTicket.Cobro>> ObtenerLote(IEnumerable<int> idVentas)
        => ObtenerLote(idVentas, out _);

    /// <summary>
    /// Si la consulta falla, <paramref name="falloConsulta"/> queda en true y las ventas quedan sin cobros.
    /// </summary>
    public static Dictionary<int, List<MetodoPagoTicket.Cobro>> ObtenerLote(IEnumerable<int> idVentas, out bool falloConsulta)
    {
        // Cleared first so that each early return reports success.
        falloConsulta = false;
        var porVenta = new Dictionary<int, List<MetodoPagoTicket.Cobro>>();
        // A null input counts as empty, nonpositive ids are dropped and duplicates removed. For
        // example, {5, 0, 5, -2, 7} becomes {5, 7}.
        var ids = (idVentas ?? Array.Empty<int>()).Where(i => i > 0).Distinct().ToList();
        if (ids.Count == 0)
            return porVenta;

        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();

            // Monto is preferred over Importe; with neither column, the result is an empty
            // dictionary and falloConsulta stays false.
            var colMonto = Columna(cnn, "Pagos", "Monto") ? "Monto"
                          : Columna(cnn, "Pagos", "Importe") ? "Importe"
                          : string.Empty;
            if (colMonto.Length == 0)
                return porVenta;

            var tieneFormaPago = Columna(cnn, "Pagos", "IdFormaPago");
            var tieneFormasPago = Columna(cnn, "FormasPago", "c_FormaPago");
            var tieneFormasPagoSat = Columna(cnn, "FormasPago", "ClaveSAT");

            // With both catalog columns, c_FormaPago is used first and ClaveSAT fills in when it
            // is blank; NULLIF turns blank strings into NULL so the fallbacks can apply.
            var expresionFormaPago = tieneFormasPago && tieneFormasPagoSat
                ? "COALESCE(NULLIF(LTRIM(RTRIM(fp.[c_FormaPago])),''), NULLIF(LTRIM(RTRIM(fp.[ClaveSAT])),''))"
                : tieneFormasPago
                    ? "NULLIF(LTRIM(RTRIM(fp.[c_FormaPago])),'')"
                    : tieneFormasPagoSat
                        ? "NULLIF(LTRIM(RTRIM(fp.[ClaveSAT])),'')"
                        : null;

            // Fixed mapping for catalog ids 1 to 4, used when the catalog gives no key; any other
            // id maps to an empty string.
            var catalogoInterno = "CASE ISNULL(p.IdFormaPago,0) WHEN 1 THEN '01' WHEN 2 THEN '04' WHEN 3 THEN '28' WHEN 4 THEN '03' ELSE '' END";

            var claveCatalogo = expresionFormaPago != null
                ? $"ISNULL({expresionFormaPago}, {catalogoInterno})"
                : catalogoInterno;

            // Without Pagos.IdFormaPago there is no join, and every payment gets the constant key
            // ''.
            var claveSat = tieneFormaPago ? claveCatalogo : "''";
            // El crédito viene del catálogo; 0 si no existe la columna.
            var creditoDbl = tieneFormaPago && Columna(cnn, "FormasPago", "CreditoClientes")
                ? "CASE WHEN ISNULL(fp.CreditoClientes,0) = 1 THEN 1 ELSE 0 END"
                : "0";

            var filtroTipo = Columna(cnn, "Pagos", "Tipo") ? " AND ISNULL(p.Tipo,'Pago') = 'Pago'" : string.Empty;
            // A LEFT JOIN keeps payments whose form is missing from the catalog; their key then
            // comes from the fixed mapping.
            var join = tieneFormaPago ? " LEFT JOIN FormasPago fp ON fp.IdFormaPago = p.IdFormaPago" : string.Empty;
            // Example: without IdFormaPago, creditoDbl is "0" and the grouping is just p.IdVenta,
            // so each sale yields a single summed Cobro.
            var grupo = "p.IdVenta"
                        + (tieneFormaPago ? ", " + claveSat : string.Empty)
                        + (creditoDbl != "0" ? ", " + creditoDbl : string.Empty);

            // The grouping key must repeat the selected expressions exactly, leaving out constants.
            // Rows within each sale are ordered by amount, largest first.
            using var cmd = new SqlCommand($@"
SELECT p.IdVenta,
       {claveSat} AS ClaveSat,
       SUM(ISNULL(p.[{colMonto}], 0)) AS Monto,
       {creditoDbl} AS EsCredito
FROM Pagos p{join}
WHERE p.IdVenta IN ({string.Join(",", ids)}){filtroTipo}
GROUP BY {grupo}
ORDER BY p.IdVenta, 3 DESC", cnn) { CommandTimeout = 60 };

            using var rd = cmd.ExecuteReader();
            // Rows arrive ordered by sale and then by amount descending, so each list is filled
            // largest first.
            while (rd.Read())
            {
                var id = rd.GetInt32(0);
                // A list is created on a sale's first row, so sales without payments are absent
                // from the dictionary.
                if (!porVenta.TryGetValue(id, out var cobros))
                    porVenta[id] = cobros = new List<MetodoPagoTicket.Cobro>();
                // A NULL key becomes an empty string, and the credit flag is true only when the
                // value equals 1.
                cobros.Add(new MetodoPagoTicket.Cobro(
                    rd.IsDBNull(1) ? string.Empty : rd.GetValue(1)?.ToString() ?? string.Empty,
                    rd.IsDBNull(2) ? 0m : Convert.ToDecimal(rd.GetValue(2)),
                    !rd.IsDBNull(3) && Convert.ToInt32(rd.GetValue(3)) == 1));
            }
        }
        catch (Exception ex)
        {
            // Lists already filled before the exception remain in the returned dictionary.
            falloConsulta = true;
            AppLogger.Debug($"[CobrosVentaSql.ObtenerLote] {ex.Message}");
        }

        return porVenta;
    }

    /// <summary>
    /// Reports whether dbo.tabla has the column; any error reads as the column being absent.
    /// </summary>
    private static bool Columna(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla, string columna)
    {
        try
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch
        {
            return false;
        }
    }
}
