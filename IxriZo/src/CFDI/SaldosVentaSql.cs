using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.CFDI;

/// <summary>
/// Lee SaldoPendiente de varias ventas en un solo round-trip (evita N aperturas de conexión en listados).
/// Devuelve diccionario vacío si la columna no existe o la consulta falla; el llamador debe usar respaldo por fila.
/// </summary>
public static class SaldosVentaSql
{
    /// <summary>
    /// Convenience overload for callers that only need the values; both status flags are discarded,
    /// so a failed query and a missing column both look like an empty result.
    /// </summary>
    public static Dictionary<int, decimal> Obtener(IEnumerable<int> idVentas)
        => Obtener(idVentas, out _, out _);

    /// <param name="falloConsulta">True si hubo excepción SQL (permite reintento en filas sin dato).</param>
    /// <param name="hayColumna">True si existe la columna SaldoPendiente.</param>
    public static Dictionary<int, decimal> Obtener(
        IEnumerable<int> idVentas,
        out bool falloConsulta,
        out bool hayColumna)
    {
        falloConsulta = false;
        hayColumna = false;

        var result = new Dictionary<int, decimal>();
        // Null input counts as empty; zero, negative and duplicate ids are dropped before the IN
        // list is built, so an input of only invalid ids returns without touching the database.
        var list = (idVentas ?? Array.Empty<int>()).Where(i => i > 0).Distinct().ToList();
        if (list.Count == 0)
            return result;

        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(Obtener));

            using (var chk = new SqlCommand(
                       "SELECT CASE WHEN COL_LENGTH('dbo.Ventas','SaldoPendiente') IS NULL THEN 0 ELSE 1 END",
                       cnn))
            {
                // When the column is missing, hayColumna stays false and falloConsulta stays
                // false, so the caller can tell "no column" apart from "query failed".
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) != 1)
                    return result;

                hayColumna = true;
            }

            // The ids are concatenated as ints, so the list holds only digits and commas. A very
            // long list can still exceed SQL Server's parameter and batch limits and land in the
            // catch.
            string ids = string.Join(",", list);
            using var cmd = new SqlCommand(
                "SELECT IdVenta, ISNULL(SaldoPendiente, 0) FROM dbo.Ventas WHERE IdVenta IN (" + ids + ")",
                cnn)
            { CommandTimeout = 60 };

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                int id = r.GetInt32(0);
                var saldo = r.IsDBNull(1) ? 0m : Convert.ToDecimal(r.GetValue(1));
                // Ids not present in dbo.Ventas get no entry, so the caller must treat a missing
                // key as "no data", not as zero balance.
                result[id] = saldo;
            }
        }
        catch (Exception ex)
        {
            // Rows read before the exception stay in the result, so a partial dictionary can come
            // back together with falloConsulta = true.
            falloConsulta = true;
            AppLogger.Debug("[SaldosVentaSql] " + ex.Message);
        }

        return result;
    }
}
