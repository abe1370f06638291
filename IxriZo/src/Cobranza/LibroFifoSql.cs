using IxriZo.Core.Cobranza;

namespace IxriZo.Cobranza;

/// <summary>
/// SQL de la cola FIFO del libro del cliente (MovimientosClientes): los abonos pagan primero los
/// cargos más viejos; lo que queda de cada cargo es su saldo vivo. Un solo SELECT, sin CTE, para
/// poder ir dentro de un FROM ( ... ) o de un procedimiento.
/// </summary>
public static class LibroFifoSql
{
    /// <summary>
    /// Los días de crédito del cargo: los del cliente en <paramref name="aliasControlCredito"/>
    /// y, si no tiene o no hay tabla, los globales de <paramref name="parametroDiasGlobal"/>.
    /// </summary>
    public static string ExpresionPlazo(string? aliasControlCredito, string parametroDiasGlobal)
        => aliasControlCredito == null
            ? parametroDiasGlobal
            : "ISNULL(" + aliasControlCredito + ".DiasCredito, " + parametroDiasGlobal + ")";

    /// <summary>
    /// Cargos con saldo vivo al <paramref name="parametroHoy"/>: IdCliente, IdMovimiento, Fecha,
    /// FechaAntiguedad (vencimiento pactado o fecha + plazo) y Vivo. <paramref name="filtro"/>
    /// (sobre el alias m) va en el WHERE del libro.
    /// </summary>
    public static string CargosVivos(string colId, bool concepto, string? colVencePactada,
        string expresionPlazo, string joins, string filtro, string parametroHoy)
    {
        string monto = CobranzaSaldoCalculo.ExpresionSaldoSql(
            concepto ? "m.Concepto" : "CAST(NULL AS NVARCHAR(50))", "m.TipoMovimiento", "m.Monto");
        string vence = "DATEADD(DAY, " + expresionPlazo + ", CAST(m.Fecha AS date))";
        if (colVencePactada != null) vence = "COALESCE(CAST(" + colVencePactada + " AS date), " + vence + ")";
        return $@"
SELECT f.IdCliente, f.IdMovimiento, f.Fecha, f.FechaAntiguedad,
       CASE WHEN f.Acumulado - f.Abonos < f.Monto THEN f.Acumulado - f.Abonos ELSE f.Monto END AS Vivo
FROM (SELECT t.IdCliente, t.IdMovimiento, t.Fecha, t.FechaAntiguedad, t.Monto,
             SUM(CASE WHEN t.Monto > 0 THEN t.Monto ELSE 0 END)
                 OVER (PARTITION BY t.IdCliente ORDER BY t.Fecha, t.IdMovimiento ROWS UNBOUNDED PRECEDING) AS Acumulado,
             -SUM(CASE WHEN t.Monto < 0 THEN t.Monto ELSE 0 END) OVER (PARTITION BY t.IdCliente) AS Abonos
        FROM (SELECT m.IdCliente, CAST(m.[{colId}] AS BIGINT) AS IdMovimiento, m.Fecha,
                     {vence} AS FechaAntiguedad, {monto} AS Monto
                FROM dbo.MovimientosClientes m{joins}
               WHERE ISNULL(m.Activo, 1) = 1 AND CAST(m.Fecha AS date) <= {parametroHoy}{filtro}) t) f
WHERE f.Monto > 0 AND f.Acumulado > f.Abonos";
    }

    /// <summary>
    /// La cartera por cliente desde <paramref name="cargosVivos"/>, en tramos como
    /// <see cref="CarteraVencida.Repartir"/>: vence hoy es corriente, desde mañana vencido.
    /// </summary>
    public static string PorCliente(string cargosVivos, string parametroHoy)
        => $@"
SELECT x.IdCliente,
       ROUND(SUM(x.Vivo), 2)                                                  AS Saldo,
       ROUND(SUM(CASE WHEN x.Dias <= 0 THEN x.Vivo ELSE 0 END), 2)            AS Corriente,
       ROUND(SUM(CASE WHEN x.Dias BETWEEN 1 AND 30 THEN x.Vivo ELSE 0 END), 2)  AS Dias1_30,
       ROUND(SUM(CASE WHEN x.Dias BETWEEN 31 AND 60 THEN x.Vivo ELSE 0 END), 2) AS Dias31_60,
       ROUND(SUM(CASE WHEN x.Dias BETWEEN 61 AND 90 THEN x.Vivo ELSE 0 END), 2) AS Dias61_90,
       ROUND(SUM(CASE WHEN x.Dias > 90 THEN x.Vivo ELSE 0 END), 2)            AS Mas90,
       ROUND(SUM(CASE WHEN x.Dias > 0 THEN x.Vivo ELSE 0 END), 2)             AS Vencido,
       ISNULL(MAX(CASE WHEN x.Dias > 0 THEN x.Dias END), 0)                   AS DiasVencidoMax,
       SUM(CASE WHEN x.Dias > 0 THEN 1 ELSE 0 END)                            AS DocumentosVencidos,
       COUNT(*)                                                               AS DocumentosVivos
FROM (SELECT y.IdCliente, y.Vivo, DATEDIFF(DAY, y.FechaAntiguedad, {parametroHoy}) AS Dias
        FROM ({cargosVivos}) y) x
GROUP BY x.IdCliente";
}
