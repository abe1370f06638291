namespace IxriZo.Core.Contabilidad;

/// <summary>La lectura de la póliza de los PAGOS a proveedor.</summary>
/// <remarks>
/// Cada tabla y cada columna que puede no haber (<c>IdCompra</c>, <c>Folio</c>, <c>Cancelado</c>, <c>Moneda</c>, <c>TipoCambio</c>,
/// <c>PagosProveedoresAplicaciones</c>, <c>MovimientosProveedores.IdPagoProveedor</c>, <c>MovimientosProveedores.Concepto</c>) se pregunta en
/// <see cref="Sonda"/> y las consultas se arman según lo que haya (<see cref="Opcionales"/>).
/// </remarks>
public static class PolizaPagoProveedorSql
{
    /// <summary>
    /// Cuáles de las columnas y tablas que puede no haber, las haya.
    /// </summary>
    public const string Sonda = """

SELECT CASE WHEN COL_LENGTH('dbo.PagosProveedores','Cancelado')   IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','Moneda')      IS NULL
              OR COL_LENGTH('dbo.PagosProveedores','TipoCambio')  IS NULL THEN 0 ELSE 1 END AS M,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','IdCompra')    IS NULL THEN 0 ELSE 1 END AS I,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','Folio')       IS NULL THEN 0 ELSE 1 END AS F,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','IdFormaPago') IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN OBJECT_ID('dbo.PagosProveedoresAplicaciones','U') IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN OBJECT_ID('dbo.Proveedores','U')                  IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','IdPagoProveedor') IS NULL
              OR COL_LENGTH('dbo.MovimientosProveedores','Concepto')        IS NULL THEN 0 ELSE 1 END AS L,
       CASE WHEN OBJECT_ID('dbo.PagosProveedores','U') IS NULL THEN 0 ELSE 1 END AS X,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','IdCuentaBancaria') IS NULL
              OR COL_LENGTH('dbo.FormasPago','IdCuentaBancaria')       IS NULL
              OR OBJECT_ID('dbo.CuentasBancarias','U')                  IS NULL
              OR OBJECT_ID('dbo.Cheques','U')                           IS NULL
              OR OBJECT_ID('dbo.CuentasContables','U')                  IS NULL THEN 0 ELSE 1 END AS B,
       CASE WHEN COL_LENGTH('dbo.PagosProveedoresAplicaciones','ImportePagadoMxn') IS NULL THEN 0 ELSE 1 END AS PM
""";

    /// <summary>
    /// Las compras canceladas que todavía tienen su póliza (sin contraasiento), con la fecha de su cancelación.
    /// </summary>
    public const string ComprasCanceladasConPoliza = """

SELECT x.IdPoliza          AS IdPoliza,
       x.IdDocumento       AS IdCompra,
       ISNULL(c.Folio, N'') AS Folio,
       (SELECT MAX(m.Fecha) FROM dbo.MovimientosProveedores m
         WHERE m.Concepto = N'CancelacionCompra'
           AND (m.IdCompra = c.IdCompra
                -- Hasta la versión 1.9.348 el renglón se escribía SIN su compra: se reconoce por la referencia que le
                -- escribía el sistema.
                OR (m.IdCompra IS NULL AND m.Referencia = N'Cancelación compra #' + CAST(c.IdCompra AS NVARCHAR(20))))) AS FechaCancelacion
  FROM dbo.Polizas x
 INNER JOIN dbo.Compras c ON c.IdCompra = x.IdDocumento
 WHERE x.Modulo = @mC AND x.Origen = @oC
   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas pa_ WHERE pa_.Origen = N'Anulacion' AND pa_.IdDocumento = x.IdPoliza)
   AND ISNULL(c.Cancelada, 0) = 1
 ORDER BY x.IdPoliza
""";

    // El importe en pesos: si el pago está en moneda extranjera y tiene tipo de cambio, se multiplica por él.
    private static string EnPesos(Opcionales o, string alias, string importe)
    {
        // Without both Moneda and TipoCambio the amount is taken as it stands, already in pesos.
        if (!o.Moneda)
        {
            return importe;
        }
        // Example: Monto 200, Moneda 'USD', TipoCambio 18 gives 200 * 18 = 3,600. A null currency
        // counts as MXN, and a null or zero rate leaves the amount unchanged rather than zeroing
        // it.
        return $"{importe} * CASE WHEN ISNULL({alias}.Moneda, N'MXN') <> N'MXN' AND ISNULL({alias}.TipoCambio, 0) > 0 THEN {alias}.TipoCambio ELSE 1 END";
    }

    private static string Cancelado(Opcionales o, string alias)
    {
        // Without the column every payment reads as not cancelled, typed as BIT so the reader sees
        // the same column type either way.
        if (!o.Cancelado)
        {
            return "CAST(0 AS BIT)";
        }
        return "CAST(ISNULL(" + alias + ".Cancelado, 0) AS BIT)";
    }

    public static string Pagos(Opcionales o)
    {
        // Without a Folio column the payment id, as text, stands in so the Folio column always has
        // a value.
        var folio = o.Folio ? "ISNULL(p.Folio, N'')" : "CAST(p.IdPagoProveedor AS NVARCHAR(30))";
        var prov = o.TablaProveedores ? "ISNULL(pr.Nombre, N'')" : "CAST(N'' AS NVARCHAR(200))";
        var provJoin = o.TablaProveedores ? "LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = p.IdProveedor" : "";
        var idForma = o.FormaPago ? "p.IdFormaPago" : "CAST(NULL AS INT)";
        var forma = o.FormaPago ? "ISNULL(fp.Nombre, N'')" : "CAST(N'' AS NVARCHAR(100))";
        var formaJoin = o.FormaPago ? "LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago" : "";
        // The bank columns join through fp, so they are used only when the FormasPago join is also
        // in the query; Bancos alone would leave fp undefined.
        var bancos = o.Bancos && o.FormaPago;
        // The payment's own bank account takes precedence; the one on its payment method is used
        // only when the payment has none.
        var cta = bancos ? "CASE WHEN p.IdCuentaBancaria IS NOT NULL THEN ccP.Codigo ELSE ccF.Codigo END" : "CAST(NULL AS NVARCHAR(30))";
        var ctaNom = bancos ? "CASE WHEN p.IdCuentaBancaria IS NOT NULL THEN cbP.Nombre ELSE cbF.Nombre END" : "CAST(NULL AS NVARCHAR(100))";
        // Of several issued cheques for one payment, the one with the highest IdCheque is shown;
        // cancelled cheques are never picked.
        var cheque = bancos
            ? "(SELECT TOP 1 ch.Numero FROM dbo.Cheques ch WHERE ch.IdPagoProveedor = p.IdPagoProveedor AND ch.Estatus = N'Emitido' ORDER BY ch.IdCheque DESC)"
            : "CAST(NULL AS INT)";
        var bancosJoin = bancos ? """

  LEFT JOIN dbo.CuentasBancarias cbP ON cbP.IdCuentaBancaria = p.IdCuentaBancaria
  LEFT JOIN dbo.CuentasContables ccP ON ccP.IdCuenta = cbP.IdCuentaContable
  LEFT JOIN dbo.CuentasBancarias cbF ON cbF.IdCuentaBancaria = fp.IdCuentaBancaria
  LEFT JOIN dbo.CuentasContables ccF ON ccF.IdCuenta = cbF.IdCuentaContable
""" : "";
        // Dates are compared as DATE so a payment made at any time on @hasta still falls in the
        // range.
        return $"""

SELECT p.IdPagoProveedor              AS IdPago,
       {folio}                        AS Folio,
       p.Fecha                        AS Fecha,
       {prov}                         AS Proveedor,
       {EnPesos(o, "p", "ISNULL(p.Monto, 0)")} AS ImportePesos,
       {idForma}                        AS IdFormaPago,
       {forma}                         AS FormaPago,
       {Cancelado(o, "p")}            AS Cancelado,
       {cta}                     AS CuentaBanco,
       {ctaNom}                     AS NombreCuentaBancaria,
       {cheque}                       AS NumeroCheque
  FROM dbo.PagosProveedores p
  {provJoin}
  {formaJoin}{bancosJoin}
 WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY p.Fecha, p.IdPagoProveedor
""";
    }

    /// <summary>
    /// Qué compra pagó cada pago, en dos fuentes que <b>se excluyen</b>: las filas de <c>PagosProveedoresAplicaciones</c> y, para los pagos que no
    /// tienen filas ahí, el <c>IdCompra</c> del propio pago.
    /// </summary>
    public static string QueCompraPago(Opcionales o) => Aplicado(o);

    // Lo que un pago aplicó a cada compra, en pesos, en las dos fuentes que son. Cuando no hay ninguna de las dos se devuelve un SELECT vacío que
    // NOMBRA las mismas columnas, con un CAST que fija su tipo, para que el CTE que lo usa siga teniendo sus columnas.
    private static string Aplicado(Opcionales o)
    {
        // When ImportePagadoMxn exists but is null on a row, the applied amount stands in for the
        // amount paid, so Pagado always has a value.
        var atada = o.PagadoMxn ? "ISNULL(a.ImportePagadoMxn, a.ImporteAplicado)" : "a.ImporteAplicado";
        var filaAtada = o.Aplicaciones
            ? $"SELECT a.IdPagoProveedor, a.IdDocumento AS IdCompra, a.ImporteAplicado AS Aplicado, {atada} AS Pagado\r\n                      FROM dbo.PagosProveedoresAplicaciones a\r\n                     WHERE a.TipoDocumento = N'COMPRA'" : "";
        var enPesos = EnPesos(o, "p", "ISNULL(p.Monto, 0)");
        // For a payment tied directly to one purchase, both Aplicado and Pagado are the whole
        // payment converted to pesos; for example, 1,000 USD at 17.50 gives 17,500 in both
        // columns.
        var filaImporte = o.IdCompra
            ? $"""
SELECT p.IdPagoProveedor, p.IdCompra, {enPesos} AS Aplicado, {enPesos} AS Pagado
                      FROM dbo.PagosProveedores p
                     WHERE p.IdCompra IS NOT NULL
                       {(o.Aplicaciones ? "AND NOT EXISTS (SELECT 1 FROM dbo.PagosProveedoresAplicaciones x WHERE x.IdPagoProveedor = p.IdPagoProveedor)" : "")}
"""
            : "";
        // The two sources never overlap: the IdCompra rows are added only for payments with no
        // rows in PagosProveedoresAplicaciones, so UNION ALL does not count a payment twice.
        // Adding a third source needs the same exclusion.
        var fuentes = (filaAtada, filaImporte) switch
        {
            ({ Length: > 0 }, { Length: > 0 }) => filaAtada + "\n UNION ALL\n" + filaImporte,
            ({ Length: > 0 }, _) => filaAtada,
            (_, { Length: > 0 }) => filaImporte,
            // Ninguna fuente: la única opción es devolver un CTE que cumpla el contrato de columnas.
            _ => "SELECT CAST(NULL AS INT) AS IdPagoProveedor, CAST(NULL AS INT) AS IdCompra, CAST(0 AS DECIMAL(18,4)) AS Aplicado, CAST(0 AS DECIMAL(18,4)) AS Pagado WHERE 1 = 0",
        };
        // In the empty case the CASTs fix the column types so that the WITH ap CTE and the joins
        // on it still compile when neither source exists.
        return fuentes;
    }

    // Sólo los números, comas, signos y espacios de la lista de ids entran en el SQL.
    private static string SoloIds(string idsCsv) =>
        System.Text.RegularExpressions.Regex.Replace(idsCsv ?? "", @"[^0-9,\s\-]", "");

    // ── Lo que pagan esas compras, sin importar el periodo (para decidir Pagada / Pagada parcial) ──
    public static string PagosDeCompras(Opcionales o, string idsCsv) => $"""

WITH ap AS ({Aplicado(o)})
SELECT ap.IdPagoProveedor              AS IdPago,
       ap.IdCompra                     AS IdCompra,
       ap.Aplicado                     AS AplicadoPesos,
       ap.Pagado                       AS PagadoPesos,
       p.Fecha                         AS FechaPago
  FROM ap
 INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = ap.IdPagoProveedor
 WHERE ap.IdCompra IN ({SoloIds(idsCsv)}){(o.Cancelado ? " AND ISNULL(p.Cancelado, 0) = 0" : "")}
 ORDER BY ap.IdCompra, p.Fecha, ap.IdPagoProveedor
""";

    /// <summary>
    /// Every payment of a purchase is returned, including those outside the period, as long as at
    /// least one payment of that purchase falls inside it, so the running balance of the purchase
    /// can be computed.
    /// </summary>
    public static string Aplicaciones(Opcionales o) => $"""

WITH ap AS ({Aplicado(o)})
SELECT ap.IdPagoProveedor              AS IdPago,
       ap.IdCompra                     AS IdCompra,
       ap.Aplicado                     AS AplicadoPesos,
       ap.Pagado                       AS PagadoPesos,
       p.Fecha                         AS FechaPago,
       {Cancelado(o, "p")}             AS Cancelado
  FROM ap
 INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = ap.IdPagoProveedor
 WHERE ap.IdCompra IN (SELECT ap2.IdCompra FROM ap ap2
                        INNER JOIN dbo.PagosProveedores p2 ON p2.IdPagoProveedor = ap2.IdPagoProveedor
                        WHERE CAST(p2.Fecha AS DATE) BETWEEN @desde AND @hasta)
 ORDER BY ap.IdCompra, p.Fecha, ap.IdPagoProveedor
""";

    public static string Compras(Opcionales o) => $"""

WITH ap AS ({Aplicado(o)}),
     cmp AS (SELECT DISTINCT ap.IdCompra FROM ap
              INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = ap.IdPagoProveedor
              WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta)
SELECT c.IdCompra                       AS IdCompra,
       ISNULL(c.Folio, N'')             AS Folio,
       c.Fecha                          AS Fecha,
       ISNULL(c.Total, 0)               AS Total,
       pc.IdPoliza                      AS IdPolizaCompra,
       (SELECT SUM(d.Cargo - d.Abono) FROM dbo.PolizaPartidas d
         WHERE d.IdPoliza = pc.IdPoliza AND d.Concepto = @cIva) AS IvaPendiente,
       (SELECT TOP 1 d.Cuenta FROM dbo.PolizaPartidas d
         WHERE d.IdPoliza = pc.IdPoliza AND d.Concepto = @cIva ORDER BY d.IdPartida) AS CuentaPendiente
  FROM dbo.Compras c
 OUTER APPLY (SELECT TOP 1 x.IdPoliza FROM dbo.Polizas x
               WHERE x.Modulo = @mC AND x.Origen = @oC AND x.IdDocumento = c.IdCompra
                 AND {PolizaLibroSql.SinContraAsiento("x")}
               ORDER BY x.IdPoliza DESC) pc
 WHERE c.IdCompra IN (SELECT IdCompra FROM cmp)
""";

    /// <summary>
    /// Lo que un pago aplicó a los <b>gastos</b>, ya en pesos.
    /// </summary>
    public static string AplicacionesAGastos(Opcionales o, bool hayGastos) => o.Aplicaciones && hayGastos ? $"""

SELECT a.IdPagoProveedor                AS IdPago,
       a.IdDocumento                    AS IdGasto,
       a.ImporteAplicado                AS AplicadoPesos,   -- ya en pesos (ver Aplicado)
       p.Fecha                          AS FechaPago,
       {Cancelado(o, "p")}              AS Cancelado
  FROM dbo.PagosProveedoresAplicaciones a
 INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = a.IdPagoProveedor
 WHERE a.TipoDocumento = N'GASTO'
   AND a.IdDocumento IN (SELECT a2.IdDocumento FROM dbo.PagosProveedoresAplicaciones a2
                          INNER JOIN dbo.PagosProveedores p2 ON p2.IdPagoProveedor = a2.IdPagoProveedor
                          WHERE a2.TipoDocumento = N'GASTO'
                            AND CAST(p2.Fecha AS DATE) BETWEEN @desde AND @hasta)
 ORDER BY a.IdDocumento, p.Fecha, a.IdPagoProveedor
""" : "";

    /// <summary>
    /// An empty or null Folio shows as 'G-' followed by the id, for example 'G-57'.
    /// </summary>
    public static string GastosPagados(Opcionales o, bool hayGastos) => o.Aplicaciones && hayGastos ? $"""

SELECT g.IdGasto                        AS IdGasto,
       ISNULL(NULLIF(g.Folio, N''), CONCAT(N'G-', g.IdGasto)) AS Folio,
       g.Fecha                          AS Fecha,
       ISNULL(g.Total, 0)               AS Total,
       pg.IdPoliza                      AS IdPolizaGasto,
       (SELECT SUM(d.Cargo - d.Abono) FROM dbo.PolizaPartidas d
         WHERE d.IdPoliza = pg.IdPoliza AND d.Concepto = @cIva) AS IvaPendiente,
       (SELECT TOP 1 d.Cuenta FROM dbo.PolizaPartidas d
         WHERE d.IdPoliza = pg.IdPoliza AND d.Concepto = @cIva ORDER BY d.IdPartida) AS CuentaPendiente
  FROM dbo.Gastos g
 OUTER APPLY (SELECT TOP 1 x.IdPoliza FROM dbo.Polizas x
               WHERE x.Modulo = @mG AND x.Origen = @oG AND x.IdDocumento = g.IdGasto
                 AND {PolizaLibroSql.SinContraAsiento("x")}
               ORDER BY x.IdPoliza DESC) pg
 WHERE g.IdGasto IN (SELECT a.IdDocumento FROM dbo.PagosProveedoresAplicaciones a
                      INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = a.IdPagoProveedor
                      WHERE a.TipoDocumento = N'GASTO'
                        AND CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta)
""" : "";

    /// <summary>
    /// Las retenciones que lleva la póliza de cada gasto pagado en el periodo: las partidas cuyo concepto coincide con <c>@pRet</c>, con su
    /// importe neto al abono.
    /// </summary>
    public static string RetencionesDeGastos(Opcionales o, bool hayGastos) => o.Aplicaciones && hayGastos ? $"""

SELECT g.IdGasto AS IdGasto, d.Cuenta AS Cuenta, d.Concepto AS Concepto, SUM(d.Abono - d.Cargo) AS Importe
  FROM dbo.Gastos g
 CROSS APPLY (SELECT TOP 1 x.IdPoliza FROM dbo.Polizas x
               WHERE x.Modulo = @mG AND x.Origen = @oG AND x.IdDocumento = g.IdGasto
                 AND {PolizaLibroSql.SinContraAsiento("x")}
               ORDER BY x.IdPoliza DESC) pg
 INNER JOIN dbo.PolizaPartidas d ON d.IdPoliza = pg.IdPoliza AND d.Concepto LIKE @pRet
 WHERE g.IdGasto IN (SELECT a.IdDocumento FROM dbo.PagosProveedoresAplicaciones a
                      INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = a.IdPagoProveedor
                      WHERE a.TipoDocumento = N'GASTO'
                        AND CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta)
 GROUP BY g.IdGasto, d.Cuenta, d.Concepto
HAVING SUM(d.Abono - d.Cargo) > 0
""" : "";

    /// <summary>
    /// Only payments dated inside the period count, and if a payment has several policies without a
    /// reversal, the highest IdPoliza is kept.
    /// </summary>
    public static string PolizasDePago => $"""

SELECT x.IdDocumento AS IdPago, MAX(x.IdPoliza) AS IdPoliza
  FROM dbo.Polizas x
 INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = x.IdDocumento
 WHERE x.Modulo = @mP AND x.Origen = @oP AND {PolizaLibroSql.SinContraAsiento("x")}
   AND CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
 GROUP BY x.IdDocumento
""";

    /// <summary>
    /// Los pagos a proveedor <b>YA CANCELADOS</b> que todavía tienen póliza.
    /// </summary>
    // La fecha de la CANCELACIÓN la da el renglón de MovimientosProveedores con concepto CancelacionPago; sin esas columnas se pone nula.
    public static string PagosCanceladosConPoliza(Opcionales o) => o.Cancelado ? $"""

SELECT x.IdPoliza                    AS IdPoliza,
       x.IdDocumento                 AS IdPago,
       {(o.Folio ? "ISNULL(p.Folio, N'')" : "CAST(p.IdPagoProveedor AS NVARCHAR(30))")} AS Folio,
       {(o.LibroLigado ? "(SELECT MAX(m.Fecha) FROM dbo.MovimientosProveedores m WHERE m.IdPagoProveedor = p.IdPagoProveedor AND m.Concepto = N'CancelacionPago')" : "CAST(NULL AS DATETIME)")} AS FechaCancelacion
  FROM dbo.Polizas x
 INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = x.IdDocumento
 WHERE x.Modulo = @mP AND x.Origen = @oP AND {PolizaLibroSql.SinContraAsiento("x")}
   AND ISNULL(p.Cancelado, 0) = 1
 ORDER BY x.IdPoliza
""" : "SELECT CAST(NULL AS INT) AS IdPoliza, CAST(NULL AS INT) AS IdPago, CAST(N'' AS NVARCHAR(30)) AS Folio, CAST(NULL AS DATETIME) AS FechaCancelacion WHERE 1 = 0";

    /// <summary>Las columnas y tablas que pueden no estar, según la <see cref="Sonda"/>.</summary>
    public readonly record struct Opcionales(bool Cancelado, bool Moneda, bool IdCompra, bool Folio, bool FormaPago, bool Aplicaciones, bool TablaProveedores, bool LibroLigado, bool Bancos = false, bool PagadoMxn = false)
    {
        /// <summary>
        /// All options are false, so every query falls back to the columns that always exist.
        /// </summary>
        public static Opcionales Minima => default;

        /// <summary>Arma las opciones con la fila que devuelve la <see cref="Sonda"/>.</summary>
        public static Opcionales DeSonda(System.Data.IDataRecord rd, out bool hayPagos)
        {
            // Each probe column is a CASE yielding 0 or 1, so anything other than 1 counts as
            // absent; Convert.ToInt32 accepts whatever integer type the provider returns.
            bool B(int i) => System.Convert.ToInt32(rd.GetValue(i)) == 1;
            hayPagos = B(8);
            // The probe row is read by position, so this order must match the Sonda column order:
            // C, M, I, F, P, A, T, L, X, B, PM. Index 8 (X, the payments table itself) goes to
            // hayPagos rather than to an option, which is why Bancos is read from 9 and PagadoMxn
            // from 10.
            return new(B(0), B(1), B(2), B(3), B(4), B(5), B(6), B(7), B(9), rd.FieldCount > 10 && B(10));
        }
    }
}
