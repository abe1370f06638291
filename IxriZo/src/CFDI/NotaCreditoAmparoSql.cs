using System.Text.RegularExpressions;
using IxriZo.Core.Fiscal;
using Microsoft.Data.SqlClient;

namespace IxriZo.CFDI;

/// <summary>
/// Piezas de T-SQL de lo que acreditan las Notas de Crédito relacionadas con una
/// factura (<c>RelacionCFDI</c>), para restarlo del vendido.
///
/// Cada pieza se arma solo con lo que <see cref="Esquema"/> confirma que existe en la base.
/// </summary>
internal static class NotaCreditoAmparoSql
{
    /// <param name="Relacion">Sin RelacionCFDI no hay crédito que calcular.</param>
    internal readonly record struct Esquema(bool Relacion, bool Uuid, bool Cancelada, bool TipoComprobante, bool Serie);

    /// <summary>
    /// Confirma qué tablas y columnas existen en la base, para no armar SQL sobre lo
    /// que falta.
    /// </summary>
    internal static Esquema Detectar(SqlConnection cnn, SqlTransaction trx = null)
    {
        const string sql = @"
SELECT CASE WHEN OBJECT_ID('dbo.RelacionCFDI','U') IS NOT NULL
             AND COL_LENGTH('dbo.RelacionCFDI','IdFacturaOrigen') IS NOT NULL
             AND COL_LENGTH('dbo.RelacionCFDI','IdFacturaRelacionada') IS NOT NULL
             AND COL_LENGTH('dbo.Facturas','Total') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','UUID') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','Cancelada') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','TipoComprobante') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Facturas','Serie') IS NULL THEN 0 ELSE 1 END";
        using var cmd = new SqlCommand(sql, cnn, trx);
        using var rd = cmd.ExecuteReader();
        // The query has no FROM, so it always returns exactly one row and Read needs no check.
        rd.Read();
        return new Esquema(
            rd.GetInt32(0) == 1,
            rd.GetInt32(1) == 1,
            rd.GetInt32(2) == 1,
            rd.GetInt32(3) == 1,
            rd.GetInt32(4) == 1);
    }

    /// <summary>
    /// Condición de que la factura del alias es un egreso: TipoComprobante E o, si no
    /// lo tiene, una serie que empieza con NC.
    /// </summary>
    internal static string EsEgreso(bool tieneTipoComprobante, bool tieneSerie, string? alias = null)
    {
        string a = ValidarAlias(alias);
        // Without a Serie column the series test becomes "1 = 0", so only TipoComprobante can mark
        // an egreso.
        string porSerie = tieneSerie ? $"UPPER(LTRIM(ISNULL({a}.Serie, N''))) LIKE N'NC%'" : "1 = 0";
        if (!tieneTipoComprobante) return $"({porSerie})";
        // The series is used only when TipoComprobante is NULL; a non-null type other than E is
        // never an egreso, whatever its series.
        return $"(UPPER(ISNULL({a}.TipoComprobante, N'')) = N'E' OR ({a}.TipoComprobante IS NULL AND {porSerie}))";
    }

    /// <summary>
    /// Lo que las Notas de Crédito acreditan de la factura del alias, para RESTARLO del
    /// vendido.
    ///
    /// El subselect hace DISTINCT por nota antes de sumar, para que una nota relacionada
    /// varias veces con la misma factura no cuente doble.
    /// </summary>
    internal static string AcreditadoExpr(Esquema e, string aliasFactura = "f") =>
        Acreditado(e, ValidarAlias(aliasFactura) + ".IdFactura");

    /// <summary>
    /// El mismo número para una sola factura parametrizada —<c>@IdFactura</c>—.
    /// </summary>
    internal static string AcreditadoDeUnaFactura(Esquema e) =>
        "SELECT " + Acreditado(e, "@IdFactura") + " AS Acreditado";

    private static string Acreditado(Esquema e, string idFacturaOrigen)
    {
        // Without the relation table the credit is a typed zero, so callers can always subtract
        // it, whether or not the schema exists.
        if (!e.Relacion) return "CAST(0 AS DECIMAL(18,2))";
        // Without a UUID column no note counts as stamped, so the credit is always 0 even when
        // related notes exist.
        string timbre = e.Uuid ? ComplementoVigente.CondicionSql("nnca", e.Cancelada) : "1 = 0";
        // ABS counts a note with a negative Total the same as a positive one. For example, notes
        // of 100.00 and -50.00 related to one invoice credit 150.00.
        return $@"(SELECT ISNULL(SUM(xnca.Total), 0)
                      FROM (SELECT DISTINCT nnca.IdFactura, CONVERT(DECIMAL(18,2), ABS(ISNULL(nnca.Total, 0))) AS Total
                              FROM dbo.RelacionCFDI rnca
                             INNER JOIN dbo.Facturas nnca ON nnca.IdFactura = rnca.IdFacturaRelacionada
                             WHERE rnca.IdFacturaOrigen = {idFacturaOrigen}
                               AND {EsEgreso(e.TipoComprobante, e.Serie, "nnca")}
                               AND {timbre}) xnca)";
    }

    private static readonly Regex Identificador = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The alias is pasted straight into SQL text, so only plain identifiers such as "f" or "nnca"
    /// are accepted. Null or blank input fails the pattern and throws.
    /// </summary>
    private static string ValidarAlias(string? alias)
    {
        string a = (alias ?? string.Empty).Trim();
        if (!Identificador.IsMatch(a))
            throw new ArgumentException("El alias '" + alias + "' no es un identificador válido.", nameof(alias));
        return a;
    }
}
