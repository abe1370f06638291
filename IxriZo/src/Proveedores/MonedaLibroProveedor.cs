namespace IxriZo.Proveedores;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;

/// <summary>
/// Lectura por moneda del libro de proveedores. Cada columna de moneda se sondea antes de
/// usarla; sin ellas todo va como siempre: moneda MXN y el importe de siempre.
/// </summary>
internal static class MonedaLibroProveedor
{
    /// <summary>El alias de la tabla Compras en la liga con el libro.</summary>
    internal const string AliasCompra = "cmon";

    /// <summary>
    /// Each flag records whether the columns it needs exist, so one probe decides every fragment
    /// that follows.
    /// </summary>
    internal readonly record struct Sonda(bool Libro, bool Compra, bool LigaCompra)
    {
        /// <summary>MovimientosProveedores trae Moneda, TipoCambio e ImporteMoneda.</summary>
        public bool Libro { get; init; } = Libro;

        /// <summary>Compras trae Moneda y TipoCambio.</summary>
        public bool Compra { get; init; } = Compra;

        /// <summary>MovimientosProveedores trae IdCompra — el renglón se liga con su compra.</summary>
        public bool LigaCompra { get; init; } = LigaCompra;

        /// <summary>
        /// The purchase's currency is only reachable when Compras has the columns and the ledger
        /// row carries IdCompra to join on.
        /// </summary>
        public bool Hay => Libro || (Compra && LigaCompra);
    }

    internal static Sonda Sondear(SqlConnection cnn, SqlTransaction? trx = null)
    {
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','Moneda') IS NOT NULL
             AND COL_LENGTH('dbo.MovimientosProveedores','TipoCambio') IS NOT NULL
             AND COL_LENGTH('dbo.MovimientosProveedores','ImporteMoneda') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.Compras','Moneda') IS NOT NULL
             AND COL_LENGTH('dbo.Compras','TipoCambio') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','IdCompra') IS NOT NULL THEN 1 ELSE 0 END", cnn, trx);
        using var rd = cmd.ExecuteReader();
        // An empty result gives the default, all false, which means no currency columns and MXN
        // throughout.
        return rd.Read()
            ? new Sonda(rd.GetInt32(0) == 1, rd.GetInt32(1) == 1, rd.GetInt32(2) == 1)
            : default;
    }

    /// <summary>La liga con la compra, solo cuando existen sus columnas; si no, vacía.</summary>
    internal static string Join(Sonda s, string mp)
        => s.Compra && s.LigaCompra ? $" LEFT JOIN dbo.Compras {AliasCompra} ON {AliasCompra}.IdCompra = {mp}.IdCompra" : "";

    /// <summary>La moneda del renglón: la del libro, luego la de la compra, y al final MXN.</summary>
    internal static string MonedaSql(Sonda s, string mp)
    {
        var partes = new List<string>();
        // RTRIM plus NULLIF turn a blank currency into NULL so COALESCE moves on to the next
        // source.
        if (s.Libro) partes.Add($"NULLIF(RTRIM({mp}.Moneda), N'')");
        if (s.Compra && s.LigaCompra) partes.Add($"NULLIF(RTRIM({AliasCompra}.Moneda), N'')");
        partes.Add("N'MXN'");
        // With only the MXN fallback left, a plain literal is returned instead of a one-argument
        // COALESCE.
        return partes.Count == 1 ? "N'MXN'" : $"COALESCE({string.Join(", ", partes)})";
    }

    /// <summary>
    /// El tipo de cambio del renglón: primero el del libro, luego el de la compra y al final 1.
    /// Un tipo de cambio en cero se trata como ausente.
    /// </summary>
    internal static string TipoCambioSql(Sonda s, string mp)
    {
        var partes = new List<string>();
        if (s.Libro) partes.Add($"NULLIF({mp}.TipoCambio, 0)");
        // The purchase rate counts only when the purchase names a currency; an unlinked row leaves
        // it NULL and falls to 1.
        if (s.Compra && s.LigaCompra)
            partes.Add($"CASE WHEN {AliasCompra}.Moneda IS NOT NULL THEN NULLIF({AliasCompra}.TipoCambio, 0) END");
        partes.Add("1");
        var tc = partes.Count == 1 ? "1" : $"COALESCE({string.Join(", ", partes)})";
        // The cast fixes the type so the literal 1 and the column values come back as
        // DECIMAL(18,6).
        return $"CAST({tc} AS DECIMAL(18,6))";
    }

    /// <summary>El importe en la moneda del documento: primero el ImporteMoneda del libro, luego
    /// el monto dividido entre el tipo de cambio de la compra; NULL cuando el renglón es en MXN.
    /// </summary>
    internal static string ImporteSql(Sonda s, string mp)
    {
        // A ledger Monto of 1,750.00 at a purchase rate of 17.5 gives 100.00; rate zero or NULL
        // skips the division.
        var fromCompra = s.Compra && s.LigaCompra
            ? $"CASE WHEN {AliasCompra}.Moneda IS NOT NULL AND RTRIM({AliasCompra}.Moneda) <> N'MXN' AND ISNULL({AliasCompra}.TipoCambio, 0) > 0 " +
              $"THEN ROUND({mp}.Monto / {AliasCompra}.TipoCambio, 2) END"
            : "";
        // A NULL ledger currency counts as MXN, so those rows give no document-currency amount.
        var fromLibro = s.Libro
            ? $"CASE WHEN {mp}.ImporteMoneda IS NOT NULL AND RTRIM(ISNULL({mp}.Moneda, N'MXN')) <> N'MXN' THEN {mp}.ImporteMoneda END"
            : "";
        // The ledger amount wins over the one derived from the purchase; with neither, the
        // fragment is a typed NULL.
        return fromLibro.Length > 0 && fromCompra.Length > 0
            ? $"CAST(COALESCE({fromLibro}, CASE WHEN NULLIF(RTRIM({mp}.Moneda), N'') IS NULL OR RTRIM({mp}.Moneda) = RTRIM({AliasCompra}.Moneda) THEN {fromCompra} END) AS DECIMAL(18,2))"
            : fromLibro.Length > 0 ? $"CAST({fromLibro} AS DECIMAL(18,2))"
            : fromCompra.Length > 0 ? $"CAST({fromCompra} AS DECIMAL(18,2))" : "CAST(NULL AS DECIMAL(18,2))";
    }

    /// <summary>El saldo del proveedor por moneda, de los cargos y abonos con importe en la
    /// moneda del documento. Sin columnas de moneda da un diccionario vacío.</summary>
    internal static IReadOnlyDictionary<string, decimal> SaldosEnMoneda(
        SqlConnection cnn, int idProveedor, DateTime hasta, string filtroLibro, SqlTransaction? trx = null)
    {
        // Case-insensitive keys keep currencies that differ only in case in one entry.
        var dict = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var s = Sondear(cnn, trx);
        // Without currency columns there is no query, and callers get an empty dictionary.
        if (!s.Hay) return dict;
        var imp = ImporteSql(s, "mp");
        var mon = MonedaSql(s, "mp");
        using var cmd = new SqlCommand($@"
SELECT x.Moneda, SUM(x.Signo * x.Importe)
  FROM (SELECT {mon} AS Moneda, {imp} AS Importe,
               CASE WHEN mp.TipoMovimiento = N'Cargo' THEN 1 ELSE -1 END AS Signo
          FROM dbo.MovimientosProveedores mp{Join(s, "mp")}
         WHERE mp.IdProveedor = @id AND ISNULL(mp.Activo, 1) = 1 AND mp.Fecha < DATEADD(DAY, 1, @hasta){filtroLibro}) x
 WHERE x.Importe IS NOT NULL
 GROUP BY x.Moneda
HAVING ABS(SUM(x.Signo * x.Importe)) >= 0.005", cnn, trx);
        cmd.Parameters.AddWithValue("@id", idProveedor);
        // Only the date part is used and the filter is below the next day, so every movement on
        // that date is included.
        cmd.Parameters.Add("@hasta", System.Data.SqlDbType.Date).Value = hasta.Date;
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) dict[IxriZo.Core.Compras.MonedaProveedor.Normalizar(rd.GetString(0))] = Convert.ToDecimal(rd.GetValue(1));
        return dict;
    }

    /// <summary>
    /// Sorting keys ordinally keeps the currency order the same in every culture; only the amounts
    /// use the current culture.
    /// </summary>
    internal static string Texto(IReadOnlyDictionary<string, decimal> saldos)
        => string.Join(" · ", saldos.OrderBy(k => k.Key, StringComparer.Ordinal)
            .Select(k => k.Value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " " + k.Key));
}
