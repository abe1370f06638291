using System;
using IxriZo.Core.Cobranza;

namespace IxriZo.Core.Sincronizacion;

/// <summary>
/// SQL para recalcular el saldo de los clientes desde su libro de movimientos.
/// La regla de cada movimiento está en <see cref="CobranzaSaldoCalculo"/>.
/// </summary>
public static class SyncSaldosSql
{
    /// <summary>La tabla temporal con los clientes cuyo saldo se recalcula.</summary>
    public const string TemporalClientes = "#sync_saldo_clientes";

    /// <summary>
    /// The key is always BIGINT here, whatever the client id's column type is, so INT ids also fit.
    /// The CREATE fails if the table already exists in the session.
    /// </summary>
    public static string CrearTemporalClientes()
        => "CREATE TABLE #sync_saldo_clientes (Id BIGINT NOT NULL PRIMARY KEY);";

    /// <summary>
    /// Recalcula el saldo de los clientes de la temporal desde su libro de movimientos activos
    /// y lo escribe solo donde cambia.
    ///
    /// Si se da la columna del saldo inicial y el libro no trae el cargo del saldo inicial,
    /// el saldo inicial positivo se suma al resultado. Sin la columna Concepto en el libro,
    /// el concepto se toma como NULL.
    /// </summary>
    public static string RecalculoSaldoClientes(string colIdCliente, string colSaldo, string? colSaldoInicial, bool libroConConcepto)
    {
        // Both names are bracketed and pasted into the SQL, so a blank one would produce "[]" and
        // break the statement. The check fails early instead.
        if (string.IsNullOrWhiteSpace(colIdCliente)) throw new ArgumentException("Falta la columna del id.", nameof(colIdCliente));
        if (string.IsNullOrWhiteSpace(colSaldo)) throw new ArgumentException("Falta la columna del saldo.", nameof(colSaldo));

        // Brackets keep names with spaces or reserved words valid. An embedded "]" is doubled so
        // the name cannot close the bracket early.
        var id = Corchetes(colIdCliente);
        var saldo = Corchetes(colSaldo);

        // The typed NULL gives the concept expression a string type even when the ledger has no
        // Concepto column.
        var concepto = libroConConcepto ? "m.Concepto" : "CAST(NULL AS NVARCHAR(50))";
        var importe = CobranzaSaldoCalculo.ExpresionSaldoSql(concepto, "m.TipoMovimiento", "m.Monto");

        // This is the same test that ClientesConInicialPendiente uses, so the recalculation and
        // the pending list agree on which ledger row is the opening charge.
        var esElCargo = EsElCargoDelSaldoInicial(libroConConcepto);

        // The opening balance is added only when it is positive and no active ledger row is the
        // opening charge. For example, with ledger 300, opening 500 and no charge row, the new
        // balance is 800. Once the charge exists, it is 300, so the opening amount is never
        // counted twice.
        var excluyeInicial = colSaldoInicial is null
            ? "0"
            : $"CASE WHEN x.TieneInicial = 0 AND ISNULL(c.{Corchetes(colSaldoInicial)}, 0) > 0 THEN c.{Corchetes(colSaldoInicial)} ELSE 0 END";

        // Solo cuentan los movimientos activos.
        return SyncSqlBuilder.DeclararContexto() + @"
WITH CHANGE_TRACKING_CONTEXT (@syncctx)
UPDATE c SET c." + saldo + @" = n.Nuevo
FROM dbo.Clientes AS c
" + $"JOIN {TemporalClientes} AS i ON i.Id = c.{id}\n" + @"CROSS APPLY (
    SELECT ISNULL(SUM(" + importe + @"), 0) AS Libro,
           ISNULL(MAX(CASE WHEN " + esElCargo + @" THEN 1 ELSE 0 END), 0) AS TieneInicial
    FROM dbo.MovimientosClientes AS m
    WHERE m.IdCliente = c." + id + @" AND ISNULL(m.Activo, 1) = 1
) AS x
CROSS APPLY (SELECT x.Libro + " + excluyeInicial + @" AS Nuevo) AS n
WHERE c." + saldo + " IS NULL OR c." + saldo + " <> n.Nuevo;";
    }

    /// <summary>
    /// Los clientes de la temporal con saldo inicial positivo cuyo libro no tiene el cargo del
    /// saldo inicial, ordenados por id.
    /// </summary>
    public static string ClientesConInicialPendiente(string colIdCliente, string colSaldoInicial, bool libroConConcepto)
    {
        // The opening-balance column is required here, unlike in the recalculation, because it is
        // the filter itself.
        if (string.IsNullOrWhiteSpace(colIdCliente)) throw new ArgumentException("Falta la columna del id.", nameof(colIdCliente));
        if (string.IsNullOrWhiteSpace(colSaldoInicial)) throw new ArgumentException("Falta la columna del saldo inicial.", nameof(colSaldoInicial));

        // Only clients in the temporary table are listed, so that table must be filled first. If
        // it is empty, the result has no rows.
        var id = Corchetes(colIdCliente);
        return $"SELECT c.{id} FROM dbo.Clientes AS c\n" +
               $"JOIN {TemporalClientes} AS i ON i.Id = c.{id}\n" +
               $"WHERE ISNULL(c.{Corchetes(colSaldoInicial)}, 0) > 0\n" +
               "  AND NOT EXISTS (SELECT 1 FROM dbo.MovimientosClientes AS m\n" +
               $"                  WHERE m.IdCliente = c.{id} AND ISNULL(m.Activo, 1) = 1 AND {EsElCargoDelSaldoInicial(libroConConcepto)})\n" +
               "ORDER BY c." + id + ";";
    }

    // El cargo del saldo inicial se reconoce por la referencia y, si el libro lo trae, también
    // por el concepto.
    private static string EsElCargoDelSaldoInicial(bool libroConConcepto)
        => "m.TipoMovimiento = N'Cargo' AND (UPPER(LTRIM(RTRIM(ISNULL(m.Referencia, N'')))) = N'SALDO INICIAL'" +
           (libroConConcepto ? " OR LTRIM(RTRIM(ISNULL(m.Concepto, N''))) = N'SaldoInicial'" : string.Empty) + ")";

    /// <summary>
    /// Names are wrapped in brackets, and any "]" is doubled. For example, a]b becomes [a]]b].
    /// </summary>
    private static string Corchetes(string nombre) => "[" + nombre.Replace("]", "]]") + "]";
}
