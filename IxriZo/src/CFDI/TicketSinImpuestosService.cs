using IxriZo.Core.Fiscal;
using IxriZo.Fiscal;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.CFDI;

/// <summary>
/// Encuentra las ventas con renglones de algo gravado que se cobraron sin un solo peso
/// de impuesto.
/// </summary>
/// <remarks>
/// Se fija en las líneas, no en el resumen del ticket.
/// </remarks>
internal static class TicketSinImpuestosService
{
    /// <summary>
    /// Las ventas de la lista con algún renglón gravado cobrado sin impuestos, con el folio
    /// de cada una.
    /// </summary>
    internal static Dictionary<int, string> TicketsSinImpuestos(
        SqlConnection cnn, SqlTransaction? trx, IEnumerable<int> idVentas)
    {
        var sospechosos = new Dictionary<int, string>();

        foreach (var s in RenglonesSinImpuestos(cnn, trx, idVentas, null))
        {
            // One entry per sale even when several lines are flagged. The folio of the first
            // flagged line is kept.
            sospechosos.TryAdd(s.IdVenta, s.Folio);
        }

        return sospechosos;
    }

    /// <summary>
    /// Los renglones del ticket, de entre <paramref name="lineas"/> si se dan, que son de
    /// algo gravado y se cobraron sin impuestos.
    /// </summary>
    internal static HashSet<int> LineasSinImpuestos(
        SqlConnection cnn, SqlTransaction? trx, int idVenta, IEnumerable<int>? lineas)
    {
        // Passing null checks every line. Passing an empty list matches no line, so the result is
        // empty.
        return RenglonesSinImpuestos(cnn, trx, [idVenta], lineas is null ? null : [.. lineas])
            .Select(s => s.Linea).ToHashSet();
    }

    /// <summary>El motivo por el que la venta no va en la global, o <c>null</c> si no hay ninguno.</summary>
    internal static string? MotivoSiNoSeFactura(int idVenta)
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            var folios = TicketsSinImpuestos(cnn, null, [idVenta]);
            // Errors return null, so the sale is treated as having no reason to be left out of the
            // global.
            return folios.Count == 0 ? null : TicketSinImpuestos.MotivoNoSeFactura(folios.Values.ToList());
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[{nameof(TicketSinImpuestosService)}.MotivoSiNoSeFactura] {ex.Message}");
            return null;
        }
    }

    private static List<Sospechoso> RenglonesSinImpuestos(
        SqlConnection cnn, SqlTransaction? trx, IEnumerable<int> idVentas, HashSet<int>? soloLineas)
    {
        // Non-positive and duplicate ids are dropped, and a null list counts as empty.
        var ids = (idVentas ?? []).Where(i => i > 0).Distinct().ToList();
        var resultado = new List<Sospechoso>();
        // A database without the per-line rate column gives no results instead of failing.
        if (ids.Count == 0 || !Columna(cnn, trx, "DetalleVentas", "TasaIvaLinea"))
        {
            return resultado;
        }

        // The folio column is optional too. Without it every folio is an empty string.
        var colFolio = Columna(cnn, trx, "Ventas", "Folio")
            ? "ISNULL(CAST(v.Folio AS NVARCHAR(60)), '')"
            : "CAST('' AS NVARCHAR(60))";

        var candidatos = new List<Sospechoso>();
        // Ids are joined into the IN list as integers. Batches of 1000 keep each statement
        // bounded.
        foreach (var lote in ids.Chunk(1000))
        {
            // Only zero-rate, zero-tax lines with a positive subtotal and a real article are
            // candidates. The article master decides the rest.
            using var q = new SqlCommand(
                "SELECT dv.IdVenta, ISNULL(dv.Linea, 0), ISNULL(dv.IdArticulo, 0), " +
                "       ISNULL(dv.Subtotal, 0), ISNULL(dv.IVA, 0), TRY_CONVERT(decimal(18,6), dv.TasaIvaLinea), " +
                "       " + colFolio + " " +
                "FROM dbo.DetalleVentas dv " +
                "JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta " +
                "WHERE dv.IdVenta IN (" + string.Join(",", lote) + ") " +
                "  AND dv.TasaIvaLinea = 0 AND ISNULL(dv.IVA, 0) = 0 AND ISNULL(dv.Subtotal, 0) > 0 " +
                "  AND ISNULL(dv.IdArticulo, 0) > 0", cnn, trx) { CommandTimeout = 120 };

            using var r = q.ExecuteReader();
            while (r.Read())
            {
                var s = new Sospechoso(
                    r.GetInt32(0), Convert.ToInt32(r.GetValue(1)), Convert.ToInt32(r.GetValue(2)),
                    r.GetDecimal(3), r.GetDecimal(4), r.IsDBNull(5) ? null : r.GetDecimal(5), r.GetString(6)
                );
                // The line filter is applied here, after the query, not in SQL.
                if (soloLineas == null || soloLineas.Contains(s.Linea))
                {
                    candidatos.Add(s);
                }
            }
        }

        if (candidatos.Count == 0)
        {
            return resultado;
        }

        // El maestro del artículo dice si el renglón cobrado sin IVA era de algo gravado.
        var snapshot = DetalleFiscalSnapshot.Resolver(cnn, trx, candidatos.Select(s => s.IdArticulo));

        foreach (var s in candidatos)
        {
            // Articles with no fiscal snapshot are skipped, not flagged.
            if (!snapshot.TryGetValue(s.IdArticulo, out var art))
            {
                continue;
            }

            var renglon = new TicketSinImpuestos.Renglon(
                s.Importe, s.Impuesto, s.Tasa,
                art.ObjetoImp, art.Exento, art.TasaIva, art.TasaIeps, art.IepsTipoFactor, art.IepsCuota);

            if (TicketSinImpuestos.SeCobroSinImpuestos(renglon))
            {
                resultado.Add(s);
            }
        }

        return resultado;
    }

    /// <param name="Tasa">
    /// <c>null</c> cuando la tasa de la línea no se pudo leer como número.
    /// </param>
    private readonly record struct Sospechoso(
        int IdVenta, int Linea, int IdArticulo, decimal Importe, decimal Impuesto, decimal? Tasa, string Folio);

    private static bool Columna(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        // COL_LENGTH is NULL when either the table or the column is missing.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
}
