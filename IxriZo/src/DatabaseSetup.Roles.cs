/*
 * Builds or refreshes a fixed set of SQL Server reporting views over the sales, purchasing,
 * account, inventory, price and catalog tables. Each step sends one T-SQL batch to
 * ExecuteNonQuery. The batch first checks that its source tables exist, then issues CREATE VIEW or
 * ALTER VIEW, so the method can run again on a database that already has the views. Some batches
 * probe column spellings with COL_LENGTH and build the view text with sp_executesql. The order
 * matters: vw_entrada, vw_salida and vw_traspaso read vw_movimientos_inventario, and vw_precios
 * reads vw_precio, so each base view is refreshed before the views built on it.
 */
using System;
using Microsoft.Data.SqlClient;

namespace IxriZo
{
    public partial class DatabaseSetup
    {
        /// <summary>
        /// Runs every view batch in source order and writes a console line after most of them. It
        /// takes no input and returns nothing, so the console is its only feedback. A table that is
        /// absent is not an error: its batch's guard evaluates to false and no view is touched, and
        /// the method goes on to the next batch. A later batch can read a view made by an earlier
        /// one, so moving a batch above the one that creates its source view would leave the
        /// dependent view unbuilt on a first run.
        /// </summary>
        public static void CrearVistasConsultas()
        {
            // A single try covers every batch. The first exception skips all batches after it,
            // leaves the views already processed in place, and ends in the catch at the bottom.
            // The exception is not rethrown, so a caller cannot tell from the call alone whether
            // all views were built.
            try
            {
                // Start marker for the console log. The "[OK]" lines that follow are written after
                // each ExecuteNonQuery call returns.
                Console.WriteLine("=== CREACIÓN / ACTUALIZACIÓN DE VISTAS SQL ===");

                // CREATE VIEW has to be the first statement in its batch, so inside an IF it can
                // only run through EXEC with the view text as a string. That is why every view
                // here is wrapped in EXEC('...'). A SELECT * view keeps the column list it had
                // when it was created, and running ALTER on every call picks up columns added to
                // Clientes since then.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Clientes','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_clientes','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_clientes AS SELECT * FROM Clientes');
    ELSE
        EXEC('ALTER VIEW dbo.vw_clientes AS SELECT * FROM Clientes');
END");
                // Printed once the call returns, whether the guard matched or the Clientes table
                // was missing and nothing was created.
                Console.WriteLine("[OK] vw_clientes");

                // Chooses the actual column names at runtime, because Clientes may use PascalCase
                // or snake_case spellings. Each CASE takes the first candidate that COL_LENGTH
                // reports as present. On a case-insensitive collation, 'Nombre' and 'nombre' both
                // match, so the first WHEN wins. The saldo falls back in this order: SaldoActual,
                // saldo_actual, SaldoInicial, saldo_inicial, then a constant 0 of DECIMAL(18,2).
                // The Activo filter keeps rows whose flag is 1 or NULL and drops rows set to 0.
                // Without an Activo column the filter is an empty string and every client is
                // listed.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Clientes','U') IS NOT NULL
BEGIN
    DECLARE @colId SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Clientes','IdCliente') IS NOT NULL THEN 'IdCliente'
        WHEN COL_LENGTH('dbo.Clientes','id') IS NOT NULL THEN 'id'
        ELSE NULL END;

    DECLARE @colClave SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Clientes','Clave') IS NOT NULL THEN 'Clave'
        WHEN COL_LENGTH('dbo.Clientes','codigo') IS NOT NULL THEN 'codigo'
        WHEN COL_LENGTH('dbo.Clientes','Codigo') IS NOT NULL THEN 'Codigo'
        ELSE NULL END;

    DECLARE @colNombre SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Clientes','Nombre') IS NOT NULL THEN 'Nombre'
        WHEN COL_LENGTH('dbo.Clientes','nombre') IS NOT NULL THEN 'nombre'
        ELSE NULL END;

    DECLARE @saldoExpr NVARCHAR(400) = CASE
        WHEN COL_LENGTH('dbo.Clientes','SaldoActual') IS NOT NULL THEN 'ISNULL(c.[SaldoActual], 0)'
        WHEN COL_LENGTH('dbo.Clientes','saldo_actual') IS NOT NULL THEN 'ISNULL(c.[saldo_actual], 0)'
        WHEN COL_LENGTH('dbo.Clientes','SaldoInicial') IS NOT NULL THEN 'ISNULL(c.[SaldoInicial], 0)'
        WHEN COL_LENGTH('dbo.Clientes','saldo_inicial') IS NOT NULL THEN 'ISNULL(c.[saldo_inicial], 0)'
        ELSE 'CAST(0 AS DECIMAL(18,2))' END;

    DECLARE @whereActivo NVARCHAR(200) = CASE
        WHEN COL_LENGTH('dbo.Clientes','Activo') IS NOT NULL THEN ' WHERE ISNULL(c.[Activo],1)=1 '
        WHEN COL_LENGTH('dbo.Clientes','activo') IS NOT NULL THEN ' WHERE ISNULL(c.[activo],1)=1 '
        ELSE '' END;

    IF @colId IS NOT NULL AND @colClave IS NOT NULL AND @colNombre IS NOT NULL
    BEGIN
        DECLARE @sql NVARCHAR(MAX) =
            N'IF OBJECT_ID(''dbo.vw_clientes_cobranza'',''V'') IS NULL
                 EXEC(''CREATE VIEW dbo.vw_clientes_cobranza AS
                       SELECT c.[' + @colId + N'] AS IdCliente,
                              c.[' + @colClave + N'] AS Clave,
                              c.[' + @colNombre + N'] AS Nombre,
                              ' + @saldoExpr + N' AS [Saldo Actual]
                       FROM dbo.Clientes c' + @whereActivo + N''')
             ELSE
                 EXEC(''ALTER VIEW dbo.vw_clientes_cobranza AS
                       SELECT c.[' + @colId + N'] AS IdCliente,
                              c.[' + @colClave + N'] AS Clave,
                              c.[' + @colNombre + N'] AS Nombre,
                              ' + @saldoExpr + N' AS [Saldo Actual]
                       FROM dbo.Clientes c' + @whereActivo + N''')';
        EXEC sp_executesql @sql;
    END
END");
                // Written even if one of the three required Clientes columns was missing and the
                // view was skipped.
                Console.WriteLine("[OK] vw_clientes_cobranza");

                // Lists unpaid, non-cancelled sales with their overdue days. The credit days come
                // from Clientes.DiasCredito or dias_credito, or the literal 0 if neither exists.
                // The pending balance uses Ventas.SaldoPendiente or saldo_pendiente. If neither
                // exists, it computes Total minus the sum of Pagos.Monto for that IdVenta. For
                // example, a Total of 1000 with payments of 400 and 250 gives a Monto of 350. Only
                // sales whose computed balance is above 0 appear, and Cancelada must be 0 or NULL.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Ventas','U') IS NOT NULL
   AND OBJECT_ID('dbo.Clientes','U') IS NOT NULL
BEGIN
    DECLARE @diasCreditoCol SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Clientes','DiasCredito') IS NOT NULL THEN 'DiasCredito'
        WHEN COL_LENGTH('dbo.Clientes','dias_credito') IS NOT NULL THEN 'dias_credito'
        ELSE NULL END;

    DECLARE @saldoExpr NVARCHAR(500) = CASE
        WHEN COL_LENGTH('dbo.Ventas','SaldoPendiente') IS NOT NULL THEN 'ISNULL(v.[SaldoPendiente], 0)'
        WHEN COL_LENGTH('dbo.Ventas','saldo_pendiente') IS NOT NULL THEN 'ISNULL(v.[saldo_pendiente], 0)'
        ELSE 'ISNULL(v.[Total], 0) - ISNULL((SELECT SUM(ISNULL(p.[Monto], 0)) FROM dbo.Pagos p WHERE p.IdVenta = v.IdVenta), 0)' END;

    DECLARE @diasCreditoExpr NVARCHAR(200) = CASE
        WHEN @diasCreditoCol IS NULL THEN '0'
        ELSE 'ISNULL(c.[' + @diasCreditoCol + '], 0)' END;

    DECLARE @sqlDetalle NVARCHAR(MAX) =
        N'IF OBJECT_ID(''dbo.vw_cobranza_detallada'',''V'') IS NULL
              EXEC(''CREATE VIEW dbo.vw_cobranza_detallada AS
                    SELECT
                        v.IdVenta,
                        v.IdCliente,
                        ''''T'''' + RIGHT(''''000000000'''' + CAST(v.IdVenta AS VARCHAR(9)), 9) AS Ticket,
                        ISNULL(c.Nombre, '''''''') AS Cliente,
                        ' + @saldoExpr + N' AS Monto,
                        CAST(v.Fecha AS DATETIME) AS Fecha,
                        CASE
                            WHEN DATEDIFF(DAY, CAST(v.Fecha AS DATETIME), dbo.fn_HoraLocal()) - ' + @diasCreditoExpr + N' > 0
                            THEN DATEDIFF(DAY, CAST(v.Fecha AS DATETIME), dbo.fn_HoraLocal()) - ' + @diasCreditoExpr + N'
                            ELSE 0
                        END AS [Dias Vencido],
                        ' + @diasCreditoExpr + N' AS [Dias Credito Original]
                    FROM dbo.Ventas v
                    INNER JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
                    WHERE ISNULL(v.Cancelada, 0) = 0
                      AND ' + @saldoExpr + N' > 0;'')
          ELSE
              EXEC(''ALTER VIEW dbo.vw_cobranza_detallada AS
                    SELECT
                        v.IdVenta,
                        v.IdCliente,
                        ''''T'''' + RIGHT(''''000000000'''' + CAST(v.IdVenta AS VARCHAR(9)), 9) AS Ticket,
                        ISNULL(c.Nombre, '''''''') AS Cliente,
                        ' + @saldoExpr + N' AS Monto,
                        CAST(v.Fecha AS DATETIME) AS Fecha,
                        CASE
                            WHEN DATEDIFF(DAY, CAST(v.Fecha AS DATETIME), dbo.fn_HoraLocal()) - ' + @diasCreditoExpr + N' > 0
                            THEN DATEDIFF(DAY, CAST(v.Fecha AS DATETIME), dbo.fn_HoraLocal()) - ' + @diasCreditoExpr + N'
                            ELSE 0
                        END AS [Dias Vencido],
                        ' + @diasCreditoExpr + N' AS [Dias Credito Original]
                    FROM dbo.Ventas v
                    INNER JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
                    WHERE ISNULL(v.Cancelada, 0) = 0
                      AND ' + @saldoExpr + N' > 0;'')';

    EXEC sp_executesql @sqlDetalle;
END");
                // Printed after the batch returns. The view is skipped only when Ventas or
                // Clientes is missing.
                Console.WriteLine("[OK] vw_cobranza_detallada");

                // The supplier counterpart of vw_clientes_cobranza. The probing order is the same,
                // except that the clave candidates are Clave, clave and Codigo. The view is built
                // only when id, clave and nombre columns are all present. Otherwise the IF skips
                // it without raising an error. An Activo or activo column filters out suppliers
                // flagged 0 and keeps NULL as active. The saldo falls back to a constant 0 when
                // none of the four saldo spellings exists.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Proveedores','U') IS NOT NULL
BEGIN
    DECLARE @colIdProv SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Proveedores','IdProveedor') IS NOT NULL THEN 'IdProveedor'
        WHEN COL_LENGTH('dbo.Proveedores','id') IS NOT NULL THEN 'id'
        ELSE NULL END;

    DECLARE @colClaveProv SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Proveedores','Clave') IS NOT NULL THEN 'Clave'
        WHEN COL_LENGTH('dbo.Proveedores','clave') IS NOT NULL THEN 'clave'
        WHEN COL_LENGTH('dbo.Proveedores','Codigo') IS NOT NULL THEN 'Codigo'
        ELSE NULL END;

    DECLARE @colNombreProv SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Proveedores','Nombre') IS NOT NULL THEN 'Nombre'
        WHEN COL_LENGTH('dbo.Proveedores','nombre') IS NOT NULL THEN 'nombre'
        ELSE NULL END;

    DECLARE @saldoExprProv NVARCHAR(400) = CASE
        WHEN COL_LENGTH('dbo.Proveedores','SaldoActual') IS NOT NULL THEN 'ISNULL(p.[SaldoActual], 0)'
        WHEN COL_LENGTH('dbo.Proveedores','saldo_actual') IS NOT NULL THEN 'ISNULL(p.[saldo_actual], 0)'
        WHEN COL_LENGTH('dbo.Proveedores','SaldoInicial') IS NOT NULL THEN 'ISNULL(p.[SaldoInicial], 0)'
        WHEN COL_LENGTH('dbo.Proveedores','saldo_inicial') IS NOT NULL THEN 'ISNULL(p.[saldo_inicial], 0)'
        ELSE 'CAST(0 AS DECIMAL(18,2))' END;

    DECLARE @whereActivoProv NVARCHAR(200) = CASE
        WHEN COL_LENGTH('dbo.Proveedores','Activo') IS NOT NULL THEN ' WHERE ISNULL(p.[Activo],1)=1 '
        WHEN COL_LENGTH('dbo.Proveedores','activo') IS NOT NULL THEN ' WHERE ISNULL(p.[activo],1)=1 '
        ELSE '' END;

    IF @colIdProv IS NOT NULL AND @colClaveProv IS NOT NULL AND @colNombreProv IS NOT NULL
    BEGIN
        DECLARE @sqlProv NVARCHAR(MAX) =
            N'IF OBJECT_ID(''dbo.vw_proveedores_pagos'',''V'') IS NULL
                 EXEC(''CREATE VIEW dbo.vw_proveedores_pagos AS
                       SELECT p.[' + @colIdProv + N'] AS IdProveedor,
                              p.[' + @colClaveProv + N'] AS Clave,
                              p.[' + @colNombreProv + N'] AS Nombre,
                              ' + @saldoExprProv + N' AS [Saldo Actual]
                       FROM dbo.Proveedores p' + @whereActivoProv + N''')
             ELSE
                 EXEC(''ALTER VIEW dbo.vw_proveedores_pagos AS
                       SELECT p.[' + @colIdProv + N'] AS IdProveedor,
                              p.[' + @colClaveProv + N'] AS Clave,
                              p.[' + @colNombreProv + N'] AS Nombre,
                              ' + @saldoExprProv + N' AS [Saldo Actual]
                       FROM dbo.Proveedores p' + @whereActivoProv + N''')';
        EXEC sp_executesql @sqlProv;
    END
END");
                // Written whether or not the three required Proveedores columns were found.
                Console.WriteLine("[OK] vw_proveedores_pagos");

                // Lists purchases that still owe money, with overdue days measured against the
                // supplier's credit days. The balance comes from Compras.SaldoPendiente or
                // saldo_pendiente. Otherwise it is Total minus the sum of PagosProveedores.Monto
                // for that IdCompra. For example, a Total of 800 with one payment of 800 gives 0,
                // and the WHERE clause drops that row. Folio and the supplier name default to an
                // empty string when NULL. Dias Vencido uses the same clamp-at-zero arithmetic as
                // the sales view.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Compras','U') IS NOT NULL
   AND OBJECT_ID('dbo.Proveedores','U') IS NOT NULL
BEGIN
    DECLARE @diasCreditoProvCol SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Proveedores','DiasCredito') IS NOT NULL THEN 'DiasCredito'
        WHEN COL_LENGTH('dbo.Proveedores','dias_credito') IS NOT NULL THEN 'dias_credito'
        ELSE NULL END;

    DECLARE @saldoCompraExpr NVARCHAR(500) = CASE
        WHEN COL_LENGTH('dbo.Compras','SaldoPendiente') IS NOT NULL THEN 'ISNULL(c.[SaldoPendiente], 0)'
        WHEN COL_LENGTH('dbo.Compras','saldo_pendiente') IS NOT NULL THEN 'ISNULL(c.[saldo_pendiente], 0)'
        ELSE 'ISNULL(c.[Total], 0) - ISNULL((SELECT SUM(ISNULL(pp.[Monto], 0)) FROM dbo.PagosProveedores pp WHERE pp.IdCompra = c.IdCompra), 0)' END;

    DECLARE @diasCreditoProvExpr NVARCHAR(200) = CASE
        WHEN @diasCreditoProvCol IS NULL THEN '0'
        ELSE 'ISNULL(p.[' + @diasCreditoProvCol + '], 0)' END;

    DECLARE @sqlDetalleProv NVARCHAR(MAX) =
        N'IF OBJECT_ID(''dbo.vw_pagos_proveedores_detallada'',''V'') IS NULL
              EXEC(''CREATE VIEW dbo.vw_pagos_proveedores_detallada AS
                    SELECT
                        c.IdCompra,
                        c.IdProveedor,
                        ISNULL(c.Folio, '''''''') AS Folio,
                        ISNULL(p.Nombre, '''''''') AS Proveedor,
                        ' + @saldoCompraExpr + N' AS Monto,
                        CAST(c.Fecha AS DATETIME) AS Fecha,
                        CASE
                            WHEN DATEDIFF(DAY, CAST(c.Fecha AS DATETIME), dbo.fn_HoraLocal()) - ' + @diasCreditoProvExpr + N' > 0
                            THEN DATEDIFF(DAY, CAST(c.Fecha AS DATETIME), dbo.fn_HoraLocal()) - ' + @diasCreditoProvExpr + N'
                            ELSE 0
                        END AS [Dias Vencido],
                        ' + @diasCreditoProvExpr + N' AS [Dias Credito Original]
                    FROM dbo.Compras c
                    INNER JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor
                    WHERE ' + @saldoCompraExpr + N' > 0;'')
          ELSE
              EXEC(''ALTER VIEW dbo.vw_pagos_proveedores_detallada AS
                    SELECT
                        c.IdCompra,
                        c.IdProveedor,
                        ISNULL(c.Folio, '''''''') AS Folio,
                        ISNULL(p.Nombre, '''''''') AS Proveedor,
                        ' + @saldoCompraExpr + N' AS Monto,
                        CAST(c.Fecha AS DATETIME) AS Fecha,
                        CASE
                            WHEN DATEDIFF(DAY, CAST(c.Fecha AS DATETIME), dbo.fn_HoraLocal()) - ' + @diasCreditoProvExpr + N' > 0
                            THEN DATEDIFF(DAY, CAST(c.Fecha AS DATETIME), dbo.fn_HoraLocal()) - ' + @diasCreditoProvExpr + N'
                            ELSE 0
                        END AS [Dias Vencido],
                        ' + @diasCreditoProvExpr + N' AS [Dias Credito Original]
                    FROM dbo.Compras c
                    INNER JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor
                    WHERE ' + @saldoCompraExpr + N' > 0;'')';

    EXEC sp_executesql @sqlDetalleProv;
END");
                // Printed once the purchases batch returns, including when Compras or Proveedores
                // was absent.
                Console.WriteLine("[OK] vw_pagos_proveedores_detallada");

                // One row per client ledger movement. The single Monto is split into Cargo and
                // Abono columns, and the side that does not apply holds 0. For example, a 'Cargo'
                // of 500 shows Cargo 500 and Abono 0. A movement whose type is neither 'Cargo' nor
                // 'Abono' shows 0 in both columns. LEFT JOINs keep movements whose client or
                // payment form has no matching row, and the lookup text columns become empty
                // strings in that case.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.MovimientosClientes','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_estado_cuenta_clientes','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_estado_cuenta_clientes AS
              SELECT
                  mc.IdMovimientoCliente,
                  mc.IdCliente,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  mc.Fecha,
                  mc.TipoMovimiento,
                  mc.Monto,
                  CASE WHEN mc.TipoMovimiento = ''Cargo'' THEN mc.Monto ELSE 0 END AS Cargo,
                  CASE WHEN mc.TipoMovimiento = ''Abono'' THEN mc.Monto ELSE 0 END AS Abono,
                  mc.SaldoAnterior,
                  mc.SaldoNuevo,
                  mc.IdVenta,
                  mc.IdPago,
                  mc.IdFormaPago,
                  ISNULL(fp.Nombre, '''') AS FormaPago,
                  mc.Referencia,
                  mc.Observaciones,
                  mc.Estatus,
                  mc.Activo
              FROM dbo.MovimientosClientes mc
              LEFT JOIN dbo.Clientes c ON c.IdCliente = mc.IdCliente
              LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mc.IdFormaPago');
    ELSE
        EXEC('ALTER VIEW dbo.vw_estado_cuenta_clientes AS
              SELECT
                  mc.IdMovimientoCliente,
                  mc.IdCliente,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  mc.Fecha,
                  mc.TipoMovimiento,
                  mc.Monto,
                  CASE WHEN mc.TipoMovimiento = ''Cargo'' THEN mc.Monto ELSE 0 END AS Cargo,
                  CASE WHEN mc.TipoMovimiento = ''Abono'' THEN mc.Monto ELSE 0 END AS Abono,
                  mc.SaldoAnterior,
                  mc.SaldoNuevo,
                  mc.IdVenta,
                  mc.IdPago,
                  mc.IdFormaPago,
                  ISNULL(fp.Nombre, '''') AS FormaPago,
                  mc.Referencia,
                  mc.Observaciones,
                  mc.Estatus,
                  mc.Activo
              FROM dbo.MovimientosClientes mc
              LEFT JOIN dbo.Clientes c ON c.IdCliente = mc.IdCliente
              LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mc.IdFormaPago');
END");
                // Written after the client ledger batch, including when MovimientosClientes does
                // not exist.
                Console.WriteLine("[OK] vw_estado_cuenta_clientes");

                // Mirrors the client ledger view for suppliers. Here the movement links to
                // IdCompra and IdPagoProveedor rather than to sales and payments. Cargo and Abono
                // split Monto by TipoMovimiento in the same way. The LEFT JOINs to Proveedores and
                // FormasPago keep orphan movements and show empty strings for their names.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.MovimientosProveedores','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_estado_cuenta_proveedores','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_estado_cuenta_proveedores AS
              SELECT
                  mp.IdMovimientoProveedor,
                  mp.IdProveedor,
                  ISNULL(p.Clave, '''') AS ProveedorClave,
                  ISNULL(p.Nombre, '''') AS ProveedorNombre,
                  mp.Fecha,
                  mp.TipoMovimiento,
                  mp.Monto,
                  CASE WHEN mp.TipoMovimiento = ''Cargo'' THEN mp.Monto ELSE 0 END AS Cargo,
                  CASE WHEN mp.TipoMovimiento = ''Abono'' THEN mp.Monto ELSE 0 END AS Abono,
                  mp.SaldoAnterior,
                  mp.SaldoNuevo,
                  mp.IdCompra,
                  mp.IdPagoProveedor,
                  mp.IdFormaPago,
                  ISNULL(fp.Nombre, '''') AS FormaPago,
                  mp.Referencia,
                  mp.Observaciones,
                  mp.Estatus,
                  mp.Activo
              FROM dbo.MovimientosProveedores mp
              LEFT JOIN dbo.Proveedores p ON p.IdProveedor = mp.IdProveedor
              LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mp.IdFormaPago');
    ELSE
        EXEC('ALTER VIEW dbo.vw_estado_cuenta_proveedores AS
              SELECT
                  mp.IdMovimientoProveedor,
                  mp.IdProveedor,
                  ISNULL(p.Clave, '''') AS ProveedorClave,
                  ISNULL(p.Nombre, '''') AS ProveedorNombre,
                  mp.Fecha,
                  mp.TipoMovimiento,
                  mp.Monto,
                  CASE WHEN mp.TipoMovimiento = ''Cargo'' THEN mp.Monto ELSE 0 END AS Cargo,
                  CASE WHEN mp.TipoMovimiento = ''Abono'' THEN mp.Monto ELSE 0 END AS Abono,
                  mp.SaldoAnterior,
                  mp.SaldoNuevo,
                  mp.IdCompra,
                  mp.IdPagoProveedor,
                  mp.IdFormaPago,
                  ISNULL(fp.Nombre, '''') AS FormaPago,
                  mp.Referencia,
                  mp.Observaciones,
                  mp.Estatus,
                  mp.Activo
              FROM dbo.MovimientosProveedores mp
              LEFT JOIN dbo.Proveedores p ON p.IdProveedor = mp.IdProveedor
              LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mp.IdFormaPago');
END");
                // Printed after the supplier ledger batch returns.
                Console.WriteLine("[OK] vw_estado_cuenta_proveedores");

                // Gives one balance per client. A 'Cargo' adds its Monto and every other type,
                // including a NULL type, subtracts it. For example, a Cargo of 1000 and an Abono
                // of 300 give a Saldo of 700. Movements with Activo = 0 are excluded, and NULL
                // counts as active. SUM ignores NULL amounts. Clave and Nombre are in the GROUP BY
                // so they can be selected, and a client with no Clientes row still gets its own
                // group, with empty strings.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.MovimientosClientes','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_saldos_clientes','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_saldos_clientes AS
              SELECT
                  mc.IdCliente,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  CAST(SUM(CASE WHEN mc.TipoMovimiento = ''Cargo'' THEN mc.Monto ELSE -mc.Monto END) AS DECIMAL(18,2)) AS Saldo
              FROM dbo.MovimientosClientes mc
              LEFT JOIN dbo.Clientes c ON c.IdCliente = mc.IdCliente
              WHERE ISNULL(mc.Activo, 1) = 1
              GROUP BY mc.IdCliente, c.Clave, c.Nombre');
    ELSE
        EXEC('ALTER VIEW dbo.vw_saldos_clientes AS
              SELECT
                  mc.IdCliente,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  CAST(SUM(CASE WHEN mc.TipoMovimiento = ''Cargo'' THEN mc.Monto ELSE -mc.Monto END) AS DECIMAL(18,2)) AS Saldo
              FROM dbo.MovimientosClientes mc
              LEFT JOIN dbo.Clientes c ON c.IdCliente = mc.IdCliente
              WHERE ISNULL(mc.Activo, 1) = 1
              GROUP BY mc.IdCliente, c.Clave, c.Nombre');
END");
                // Written after the client balance batch returns.
                Console.WriteLine("[OK] vw_saldos_clientes");

                // The supplier balance works the same way: Cargo rows add their Monto and all
                // others subtract it. Activo = 0 rows are left out, and the sum is cast to
                // DECIMAL(18,2). A supplier whose only movements are inactive does not appear at
                // all.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.MovimientosProveedores','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_saldos_proveedores','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_saldos_proveedores AS
              SELECT
                  mp.IdProveedor,
                  ISNULL(p.Clave, '''') AS ProveedorClave,
                  ISNULL(p.Nombre, '''') AS ProveedorNombre,
                  CAST(SUM(CASE WHEN mp.TipoMovimiento = ''Cargo'' THEN mp.Monto ELSE -mp.Monto END) AS DECIMAL(18,2)) AS Saldo
              FROM dbo.MovimientosProveedores mp
              LEFT JOIN dbo.Proveedores p ON p.IdProveedor = mp.IdProveedor
              WHERE ISNULL(mp.Activo, 1) = 1
              GROUP BY mp.IdProveedor, p.Clave, p.Nombre');
    ELSE
        EXEC('ALTER VIEW dbo.vw_saldos_proveedores AS
              SELECT
                  mp.IdProveedor,
                  ISNULL(p.Clave, '''') AS ProveedorClave,
                  ISNULL(p.Nombre, '''') AS ProveedorNombre,
                  CAST(SUM(CASE WHEN mp.TipoMovimiento = ''Cargo'' THEN mp.Monto ELSE -mp.Monto END) AS DECIMAL(18,2)) AS Saldo
              FROM dbo.MovimientosProveedores mp
              LEFT JOIN dbo.Proveedores p ON p.IdProveedor = mp.IdProveedor
              WHERE ISNULL(mp.Activo, 1) = 1
              GROUP BY mp.IdProveedor, p.Clave, p.Nombre');
END");
                // Printed after the supplier balance batch returns.
                Console.WriteLine("[OK] vw_saldos_proveedores");

                // Ages each client's open charges. The CTE takes every active 'Cargo' and
                // subtracts the sum of the matching 'Abono' rows. An abono matches a charge when
                // both carry the same IdVenta, or when neither has an IdVenta and the abono's
                // Fecha is at or after the charge's Fecha. For example, a Cargo of 1000 on venta
                // 7, with abonos of 300 and 200 on venta 7, leaves a SaldoDocumento of 500.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.MovimientosClientes','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_antiguedad_saldos_clientes','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_antiguedad_saldos_clientes AS
              WITH CtePendientes AS
              (
                  SELECT
                      mc.IdCliente,
                      CAST(mc.Fecha AS DATE) AS FechaDocumento,
                      CAST(
                          ISNULL(mc.Monto, 0)
                          - ISNULL(
                                (
                                    SELECT SUM(ISNULL(mc2.Monto, 0))
                                    FROM dbo.MovimientosClientes mc2
                                    WHERE mc2.IdCliente = mc.IdCliente
                                      AND mc2.TipoMovimiento = ''Abono''
                                      AND (
                                           (mc2.IdVenta IS NOT NULL AND mc2.IdVenta = mc.IdVenta)
                                           OR
                                           (mc2.IdVenta IS NULL AND mc.IdVenta IS NULL AND mc2.Fecha >= mc.Fecha)
                                      )
                                ), 0
                            )
                      AS DECIMAL(18,2)) AS SaldoDocumento
                  FROM dbo.MovimientosClientes mc
                  WHERE mc.TipoMovimiento = ''Cargo''
                    AND ISNULL(mc.Activo, 1) = 1
              )
              SELECT
                  cp.IdCliente,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) BETWEEN 0 AND 30 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_0_30,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) BETWEEN 31 AND 60 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_31_60,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) BETWEEN 61 AND 90 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_61_90,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) > 90 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_90_Mas,
                  CAST(SUM(CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END) AS DECIMAL(18,2)) AS SaldoTotal
              FROM CtePendientes cp
              LEFT JOIN dbo.Clientes c ON c.IdCliente = cp.IdCliente
              GROUP BY cp.IdCliente, c.Clave, c.Nombre');
    ELSE
        EXEC('ALTER VIEW dbo.vw_antiguedad_saldos_clientes AS
              WITH CtePendientes AS
              (
                  SELECT
                      mc.IdCliente,
                      CAST(mc.Fecha AS DATE) AS FechaDocumento,
                      CAST(
                          ISNULL(mc.Monto, 0)
                          - ISNULL(
                                (
                                    SELECT SUM(ISNULL(mc2.Monto, 0))
                                    FROM dbo.MovimientosClientes mc2
                                    WHERE mc2.IdCliente = mc.IdCliente
                                      AND mc2.TipoMovimiento = ''Abono''
                                      AND (
                                           (mc2.IdVenta IS NOT NULL AND mc2.IdVenta = mc.IdVenta)
                                           OR
                                           (mc2.IdVenta IS NULL AND mc.IdVenta IS NULL AND mc2.Fecha >= mc.Fecha)
                                      )
                                ), 0
                            )
                      AS DECIMAL(18,2)) AS SaldoDocumento
                  FROM dbo.MovimientosClientes mc
                  WHERE mc.TipoMovimiento = ''Cargo''
                    AND ISNULL(mc.Activo, 1) = 1
              )
              SELECT
                  cp.IdCliente,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) BETWEEN 0 AND 30 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_0_30,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) BETWEEN 31 AND 60 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_31_60,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) BETWEEN 61 AND 90 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_61_90,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) > 90 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_90_Mas,
                  CAST(SUM(CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END) AS DECIMAL(18,2)) AS SaldoTotal
              FROM CtePendientes cp
              LEFT JOIN dbo.Clientes c ON c.IdCliente = cp.IdCliente
              GROUP BY cp.IdCliente, c.Clave, c.Nombre');
END");
                // Written after the client aging batch returns.
                Console.WriteLine("[OK] vw_antiguedad_saldos_clientes");

                // Supplier aging uses the same logic, with abonos matched to charges through
                // IdCompra instead of IdVenta. An unlinked abono matches every unlinked charge
                // dated on or before it. Each bucket and SaldoTotal clamp negative document
                // balances to 0 before summing.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.MovimientosProveedores','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_antiguedad_saldos_proveedores','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_antiguedad_saldos_proveedores AS
              WITH CtePendientes AS
              (
                  SELECT
                      mp.IdProveedor,
                      CAST(mp.Fecha AS DATE) AS FechaDocumento,
                      CAST(
                          ISNULL(mp.Monto, 0)
                          - ISNULL(
                                (
                                    SELECT SUM(ISNULL(mp2.Monto, 0))
                                    FROM dbo.MovimientosProveedores mp2
                                    WHERE mp2.IdProveedor = mp.IdProveedor
                                      AND mp2.TipoMovimiento = ''Abono''
                                      AND (
                                           (mp2.IdCompra IS NOT NULL AND mp2.IdCompra = mp.IdCompra)
                                           OR
                                           (mp2.IdCompra IS NULL AND mp.IdCompra IS NULL AND mp2.Fecha >= mp.Fecha)
                                      )
                                ), 0
                            )
                      AS DECIMAL(18,2)) AS SaldoDocumento
                  FROM dbo.MovimientosProveedores mp
                  WHERE mp.TipoMovimiento = ''Cargo''
                    AND ISNULL(mp.Activo, 1) = 1
              )
              SELECT
                  cp.IdProveedor,
                  ISNULL(p.Clave, '''') AS ProveedorClave,
                  ISNULL(p.Nombre, '''') AS ProveedorNombre,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) BETWEEN 0 AND 30 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_0_30,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) BETWEEN 31 AND 60 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_31_60,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) BETWEEN 61 AND 90 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_61_90,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) > 90 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_90_Mas,
                  CAST(SUM(CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END) AS DECIMAL(18,2)) AS SaldoTotal
              FROM CtePendientes cp
              LEFT JOIN dbo.Proveedores p ON p.IdProveedor = cp.IdProveedor
              GROUP BY cp.IdProveedor, p.Clave, p.Nombre');
    ELSE
        EXEC('ALTER VIEW dbo.vw_antiguedad_saldos_proveedores AS
              WITH CtePendientes AS
              (
                  SELECT
                      mp.IdProveedor,
                      CAST(mp.Fecha AS DATE) AS FechaDocumento,
                      CAST(
                          ISNULL(mp.Monto, 0)
                          - ISNULL(
                                (
                                    SELECT SUM(ISNULL(mp2.Monto, 0))
                                    FROM dbo.MovimientosProveedores mp2
                                    WHERE mp2.IdProveedor = mp.IdProveedor
                                      AND mp2.TipoMovimiento = ''Abono''
                                      AND (
                                           (mp2.IdCompra IS NOT NULL AND mp2.IdCompra = mp.IdCompra)
                                           OR
                                           (mp2.IdCompra IS NULL AND mp.IdCompra IS NULL AND mp2.Fecha >= mp.Fecha)
                                      )
                                ), 0
                            )
                      AS DECIMAL(18,2)) AS SaldoDocumento
                  FROM dbo.MovimientosProveedores mp
                  WHERE mp.TipoMovimiento = ''Cargo''
                    AND ISNULL(mp.Activo, 1) = 1
              )
              SELECT
                  cp.IdProveedor,
                  ISNULL(p.Clave, '''') AS ProveedorClave,
                  ISNULL(p.Nombre, '''') AS ProveedorNombre,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) BETWEEN 0 AND 30 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_0_30,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) BETWEEN 31 AND 60 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_31_60,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) BETWEEN 61 AND 90 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_61_90,
                  CAST(SUM(CASE WHEN DATEDIFF(DAY, cp.FechaDocumento, CAST(dbo.fn_HoraLocal() AS DATE)) > 90 THEN CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END ELSE 0 END) AS DECIMAL(18,2)) AS Saldo_90_Mas,
                  CAST(SUM(CASE WHEN cp.SaldoDocumento > 0 THEN cp.SaldoDocumento ELSE 0 END) AS DECIMAL(18,2)) AS SaldoTotal
              FROM CtePendientes cp
              LEFT JOIN dbo.Proveedores p ON p.IdProveedor = cp.IdProveedor
              GROUP BY cp.IdProveedor, p.Clave, p.Nombre');
END");
                // Printed after the supplier aging batch returns.
                Console.WriteLine("[OK] vw_antiguedad_saldos_proveedores");

                // Builds three views over Articulos with the family, subfamily and category keys
                // and names added through LEFT JOINs. An article with no match shows empty strings
                // there. a.* carries every Articulos column, so each run's ALTER or re-create
                // refreshes the column list. vw_articulos is dropped first whenever it exists, so
                // the CREATE branch runs each time. vw_compuestos is built only when Articulos has
                // an EsCompuesto column, and it keeps rows where that column equals 1.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Articulos','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_inventarios','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_inventarios AS
              SELECT
                  a.*,
                  ISNULL(f.Clave, '''') AS FamiliaClave,
                  ISNULL(f.Nombre, '''') AS FamiliaNombre,
                  ISNULL(sf.Clave, '''') AS SubfamiliaClave,
                  ISNULL(sf.Nombre, '''') AS SubfamiliaNombre,
                  ISNULL(c.Clave, '''') AS CategoriaClave,
                  ISNULL(c.Nombre, '''') AS CategoriaNombre
              FROM dbo.Articulos a
              LEFT JOIN dbo.Familias f ON a.IdFamilia = f.IdFamilia
              LEFT JOIN dbo.Subfamilias sf ON a.IdSubfamilia = sf.IdSubfamilia
              LEFT JOIN dbo.Categorias c ON a.IdCategoria = c.IdCategoria');
    ELSE
        EXEC('ALTER VIEW dbo.vw_inventarios AS
              SELECT
                  a.*,
                  ISNULL(f.Clave, '''') AS FamiliaClave,
                  ISNULL(f.Nombre, '''') AS FamiliaNombre,
                  ISNULL(sf.Clave, '''') AS SubfamiliaClave,
                  ISNULL(sf.Nombre, '''') AS SubfamiliaNombre,
                  ISNULL(c.Clave, '''') AS CategoriaClave,
                  ISNULL(c.Nombre, '''') AS CategoriaNombre
              FROM dbo.Articulos a
              LEFT JOIN dbo.Familias f ON a.IdFamilia = f.IdFamilia
              LEFT JOIN dbo.Subfamilias sf ON a.IdSubfamilia = sf.IdSubfamilia
              LEFT JOIN dbo.Categorias c ON a.IdCategoria = c.IdCategoria');

    IF OBJECT_ID('dbo.vw_articulos','V') IS NOT NULL
        EXEC('DROP VIEW dbo.vw_articulos');

    IF OBJECT_ID('dbo.vw_articulos','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_articulos AS
              SELECT
                  a.*,
                  ISNULL(f.Clave, '''') AS FamiliaClave,
                  ISNULL(f.Nombre, '''') AS FamiliaNombre,
                  ISNULL(sf.Clave, '''') AS SubfamiliaClave,
                  ISNULL(sf.Nombre, '''') AS SubfamiliaNombre,
                  ISNULL(c.Clave, '''') AS CategoriaClave,
                  ISNULL(c.Nombre, '''') AS CategoriaNombre
              FROM dbo.Articulos a
              LEFT JOIN dbo.Familias f ON a.IdFamilia = f.IdFamilia
              LEFT JOIN dbo.Subfamilias sf ON a.IdSubfamilia = sf.IdSubfamilia
              LEFT JOIN dbo.Categorias c ON a.IdCategoria = c.IdCategoria');
    ELSE
        EXEC('ALTER VIEW dbo.vw_articulos AS
              SELECT
                  a.*,
                  ISNULL(f.Clave, '''') AS FamiliaClave,
                  ISNULL(f.Nombre, '''') AS FamiliaNombre,
                  ISNULL(sf.Clave, '''') AS SubfamiliaClave,
                  ISNULL(sf.Nombre, '''') AS SubfamiliaNombre,
                  ISNULL(c.Clave, '''') AS CategoriaClave,
                  ISNULL(c.Nombre, '''') AS CategoriaNombre
              FROM dbo.Articulos a
              LEFT JOIN dbo.Familias f ON a.IdFamilia = f.IdFamilia
              LEFT JOIN dbo.Subfamilias sf ON a.IdSubfamilia = sf.IdSubfamilia
              LEFT JOIN dbo.Categorias c ON a.IdCategoria = c.IdCategoria');

    IF COL_LENGTH('dbo.Articulos', 'EsCompuesto') IS NOT NULL
    BEGIN
        IF OBJECT_ID('dbo.vw_compuestos','V') IS NULL
            EXEC('CREATE VIEW dbo.vw_compuestos AS
                  SELECT
                      a.*,
                      ISNULL(f.Clave, '''') AS FamiliaClave,
                      ISNULL(f.Nombre, '''') AS FamiliaNombre,
                      ISNULL(sf.Clave, '''') AS SubfamiliaClave,
                      ISNULL(sf.Nombre, '''') AS SubfamiliaNombre,
                      ISNULL(c.Clave, '''') AS CategoriaClave,
                      ISNULL(c.Nombre, '''') AS CategoriaNombre
                  FROM dbo.Articulos a
                  LEFT JOIN dbo.Familias f ON a.IdFamilia = f.IdFamilia
                  LEFT JOIN dbo.Subfamilias sf ON a.IdSubfamilia = sf.IdSubfamilia
                  LEFT JOIN dbo.Categorias c ON a.IdCategoria = c.IdCategoria
                  WHERE a.EsCompuesto = 1');
        ELSE
            EXEC('ALTER VIEW dbo.vw_compuestos AS
                  SELECT
                      a.*,
                      ISNULL(f.Clave, '''') AS FamiliaClave,
                      ISNULL(f.Nombre, '''') AS FamiliaNombre,
                      ISNULL(sf.Clave, '''') AS SubfamiliaClave,
                      ISNULL(sf.Nombre, '''') AS SubfamiliaNombre,
                      ISNULL(c.Clave, '''') AS CategoriaClave,
                      ISNULL(c.Nombre, '''') AS CategoriaNombre
                  FROM dbo.Articulos a
                  LEFT JOIN dbo.Familias f ON a.IdFamilia = f.IdFamilia
                  LEFT JOIN dbo.Subfamilias sf ON a.IdSubfamilia = sf.IdSubfamilia
                  LEFT JOIN dbo.Categorias c ON a.IdCategoria = c.IdCategoria
                  WHERE a.EsCompuesto = 1');
    END
END");
                // One console line covers all three article views, including vw_compuestos when it
                // is built.
                Console.WriteLine("[OK] vw_inventarios / vw_articulos");

                // Exposes every Almacenes column. Running ALTER on each call keeps the SELECT *
                // column list current.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Almacenes','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_almacenes','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_almacenes AS SELECT * FROM Almacenes');
    ELSE
        EXEC('ALTER VIEW dbo.vw_almacenes AS SELECT * FROM Almacenes');
END");
                Console.WriteLine("[OK] vw_almacenes");

                // Creates four views over Existencias that have the same columns, with article and
                // warehouse keys and names looked up through LEFT JOINs. vw_existencia lists every
                // row. vw_existencias_cero, vw_existencias_positiva and vw_existencias_negativa
                // split the rows by Existencia = 0, > 0 and < 0. A row whose Existencia is NULL
                // fails all three comparisons, so it appears only in vw_existencia.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Existencias','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_existencia','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_existencia AS
              SELECT
                  e.IdExistencia,
                  e.IdArticulo,
                  ISNULL(a.Clave, '''') AS ArticuloClave,
                  ISNULL(a.Nombre, '''') AS ArticuloNombre,
                  e.IdAlmacen,
                  ISNULL(al.Clave, '''') AS AlmacenClave,
                  ISNULL(al.Nombre, '''') AS AlmacenNombre,
                  e.Existencia,
                  e.ExistenciaMinima,
                  e.ExistenciaMaxima,
                  e.FechaUltimoMovimiento
              FROM dbo.Existencias e
              LEFT JOIN dbo.Articulos a ON e.IdArticulo = a.IdArticulo
              LEFT JOIN dbo.Almacenes al ON e.IdAlmacen = al.IdAlmacen');
    ELSE
        EXEC('ALTER VIEW dbo.vw_existencia AS
              SELECT
                  e.IdExistencia,
                  e.IdArticulo,
                  ISNULL(a.Clave, '''') AS ArticuloClave,
                  ISNULL(a.Nombre, '''') AS ArticuloNombre,
                  e.IdAlmacen,
                  ISNULL(al.Clave, '''') AS AlmacenClave,
                  ISNULL(al.Nombre, '''') AS AlmacenNombre,
                  e.Existencia,
                  e.ExistenciaMinima,
                  e.ExistenciaMaxima,
                  e.FechaUltimoMovimiento
              FROM dbo.Existencias e
              LEFT JOIN dbo.Articulos a ON e.IdArticulo = a.IdArticulo
              LEFT JOIN dbo.Almacenes al ON e.IdAlmacen = al.IdAlmacen');

    IF OBJECT_ID('dbo.vw_existencias_cero','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_existencias_cero AS
              SELECT
                  e.IdExistencia,
                  e.IdArticulo,
                  ISNULL(a.Clave, '''') AS ArticuloClave,
                  ISNULL(a.Nombre, '''') AS ArticuloNombre,
                  e.IdAlmacen,
                  ISNULL(al.Clave, '''') AS AlmacenClave,
                  ISNULL(al.Nombre, '''') AS AlmacenNombre,
                  e.Existencia,
                  e.ExistenciaMinima,
                  e.ExistenciaMaxima,
                  e.FechaUltimoMovimiento
              FROM dbo.Existencias e
              LEFT JOIN dbo.Articulos a ON e.IdArticulo = a.IdArticulo
              LEFT JOIN dbo.Almacenes al ON e.IdAlmacen = al.IdAlmacen
              WHERE e.Existencia = 0');
    ELSE
        EXEC('ALTER VIEW dbo.vw_existencias_cero AS
              SELECT
                  e.IdExistencia,
                  e.IdArticulo,
                  ISNULL(a.Clave, '''') AS ArticuloClave,
                  ISNULL(a.Nombre, '''') AS ArticuloNombre,
                  e.IdAlmacen,
                  ISNULL(al.Clave, '''') AS AlmacenClave,
                  ISNULL(al.Nombre, '''') AS AlmacenNombre,
                  e.Existencia,
                  e.ExistenciaMinima,
                  e.ExistenciaMaxima,
                  e.FechaUltimoMovimiento
              FROM dbo.Existencias e
              LEFT JOIN dbo.Articulos a ON e.IdArticulo = a.IdArticulo
              LEFT JOIN dbo.Almacenes al ON e.IdAlmacen = al.IdAlmacen
              WHERE e.Existencia = 0');

    IF OBJECT_ID('dbo.vw_existencias_positiva','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_existencias_positiva AS
              SELECT
                  e.IdExistencia,
                  e.IdArticulo,
                  ISNULL(a.Clave, '''') AS ArticuloClave,
                  ISNULL(a.Nombre, '''') AS ArticuloNombre,
                  e.IdAlmacen,
                  ISNULL(al.Clave, '''') AS AlmacenClave,
                  ISNULL(al.Nombre, '''') AS AlmacenNombre,
                  e.Existencia,
                  e.ExistenciaMinima,
                  e.ExistenciaMaxima,
                  e.FechaUltimoMovimiento
              FROM dbo.Existencias e
              LEFT JOIN dbo.Articulos a ON e.IdArticulo = a.IdArticulo
              LEFT JOIN dbo.Almacenes al ON e.IdAlmacen = al.IdAlmacen
              WHERE e.Existencia > 0');
    ELSE
        EXEC('ALTER VIEW dbo.vw_existencias_positiva AS
              SELECT
                  e.IdExistencia,
                  e.IdArticulo,
                  ISNULL(a.Clave, '''') AS ArticuloClave,
                  ISNULL(a.Nombre, '''') AS ArticuloNombre,
                  e.IdAlmacen,
                  ISNULL(al.Clave, '''') AS AlmacenClave,
                  ISNULL(al.Nombre, '''') AS AlmacenNombre,
                  e.Existencia,
                  e.ExistenciaMinima,
                  e.ExistenciaMaxima,
                  e.FechaUltimoMovimiento
              FROM dbo.Existencias e
              LEFT JOIN dbo.Articulos a ON e.IdArticulo = a.IdArticulo
              LEFT JOIN dbo.Almacenes al ON e.IdAlmacen = al.IdAlmacen
              WHERE e.Existencia > 0');

    IF OBJECT_ID('dbo.vw_existencias_negativa','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_existencias_negativa AS
              SELECT
                  e.IdExistencia,
                  e.IdArticulo,
                  ISNULL(a.Clave, '''') AS ArticuloClave,
                  ISNULL(a.Nombre, '''') AS ArticuloNombre,
                  e.IdAlmacen,
                  ISNULL(al.Clave, '''') AS AlmacenClave,
                  ISNULL(al.Nombre, '''') AS AlmacenNombre,
                  e.Existencia,
                  e.ExistenciaMinima,
                  e.ExistenciaMaxima,
                  e.FechaUltimoMovimiento
              FROM dbo.Existencias e
              LEFT JOIN dbo.Articulos a ON e.IdArticulo = a.IdArticulo
              LEFT JOIN dbo.Almacenes al ON e.IdAlmacen = al.IdAlmacen
              WHERE e.Existencia < 0');
    ELSE
        EXEC('ALTER VIEW dbo.vw_existencias_negativa AS
              SELECT
                  e.IdExistencia,
                  e.IdArticulo,
                  ISNULL(a.Clave, '''') AS ArticuloClave,
                  ISNULL(a.Nombre, '''') AS ArticuloNombre,
                  e.IdAlmacen,
                  ISNULL(al.Clave, '''') AS AlmacenClave,
                  ISNULL(al.Nombre, '''') AS AlmacenNombre,
                  e.Existencia,
                  e.ExistenciaMinima,
                  e.ExistenciaMaxima,
                  e.FechaUltimoMovimiento
              FROM dbo.Existencias e
              LEFT JOIN dbo.Articulos a ON e.IdArticulo = a.IdArticulo
              LEFT JOIN dbo.Almacenes al ON e.IdAlmacen = al.IdAlmacen
              WHERE e.Existencia < 0');
END");
                // A single line reports all four stock views.
                Console.WriteLine("[OK] vistas de existencias");

                // Adds names to each inventory movement. Almacenes is joined twice under two
                // aliases, ao for id_almacen and ad for id_almacen_destino, so the origin and
                // destination warehouses each get their own clave and nombre. Usuarios supplies
                // the user login and name through usuario_id. The three views after it read
                // vw_movimientos_inventario, so it has to be altered first in the same batch for
                // their SELECT * to see its current columns.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_movimientos_inventario','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_movimientos_inventario AS
              SELECT
                  m.*,
                  ISNULL(a.Clave, '''') AS ArticuloClave,
                  ISNULL(a.Nombre, '''') AS ArticuloNombre,
                  ISNULL(ao.Clave, '''') AS AlmacenClave,
                  ISNULL(ao.Nombre, '''') AS AlmacenNombre,
                  ISNULL(ad.Clave, '''') AS AlmacenDestinoClave,
                  ISNULL(ad.Nombre, '''') AS AlmacenDestinoNombre,
                  ISNULL(u.Usuario, '''') AS UsuarioClave,
                  ISNULL(u.Nombre, '''') AS UsuarioNombre
              FROM dbo.movimientos_inventario m
              LEFT JOIN dbo.Articulos a ON m.id_articulo = a.IdArticulo
              LEFT JOIN dbo.Almacenes ao ON m.id_almacen = ao.IdAlmacen
              LEFT JOIN dbo.Almacenes ad ON m.id_almacen_destino = ad.IdAlmacen
              LEFT JOIN dbo.Usuarios u ON m.usuario_id = u.IdUsuario');
    ELSE
        EXEC('ALTER VIEW dbo.vw_movimientos_inventario AS
              SELECT
                  m.*,
                  ISNULL(a.Clave, '''') AS ArticuloClave,
                  ISNULL(a.Nombre, '''') AS ArticuloNombre,
                  ISNULL(ao.Clave, '''') AS AlmacenClave,
                  ISNULL(ao.Nombre, '''') AS AlmacenNombre,
                  ISNULL(ad.Clave, '''') AS AlmacenDestinoClave,
                  ISNULL(ad.Nombre, '''') AS AlmacenDestinoNombre,
                  ISNULL(u.Usuario, '''') AS UsuarioClave,
                  ISNULL(u.Nombre, '''') AS UsuarioNombre
              FROM dbo.movimientos_inventario m
              LEFT JOIN dbo.Articulos a ON m.id_articulo = a.IdArticulo
              LEFT JOIN dbo.Almacenes ao ON m.id_almacen = ao.IdAlmacen
              LEFT JOIN dbo.Almacenes ad ON m.id_almacen_destino = ad.IdAlmacen
              LEFT JOIN dbo.Usuarios u ON m.usuario_id = u.IdUsuario');

    IF OBJECT_ID('dbo.vw_entrada','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_entrada AS SELECT * FROM dbo.vw_movimientos_inventario WHERE tipo_movimiento IN (''C'',''E'',''D'')');
    ELSE
        EXEC('ALTER VIEW dbo.vw_entrada AS SELECT * FROM dbo.vw_movimientos_inventario WHERE tipo_movimiento IN (''C'',''E'',''D'')');

    IF OBJECT_ID('dbo.vw_salida','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_salida AS SELECT * FROM dbo.vw_movimientos_inventario WHERE tipo_movimiento IN (''T'',''F'',''S'',''M'',''W'')');
    ELSE
        EXEC('ALTER VIEW dbo.vw_salida AS SELECT * FROM dbo.vw_movimientos_inventario WHERE tipo_movimiento IN (''T'',''F'',''S'',''M'',''W'')');

    IF OBJECT_ID('dbo.vw_traspaso','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_traspaso AS SELECT * FROM dbo.vw_movimientos_inventario WHERE tipo_movimiento = ''X''');
    ELSE
        EXEC('ALTER VIEW dbo.vw_traspaso AS SELECT * FROM dbo.vw_movimientos_inventario WHERE tipo_movimiento = ''X''');
END");
                // One line reports the base movement view and its three filtered views.
                Console.WriteLine("[OK] vistas de movimientos inventario");

                // Exposes every Proveedores column through SELECT * and refreshes that list with
                // ALTER on each run. This batch and the ones below it do not write a console line.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Proveedores','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_proveedores','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_proveedores AS SELECT * FROM Proveedores');
    ELSE
        EXEC('ALTER VIEW dbo.vw_proveedores AS SELECT * FROM Proveedores');
END");

                // Joins each price row to its article, its price list and the article's category,
                // family and subfamily. Category, family and subfamily are reached through the
                // Articulos row, so a price whose ArticuloId matches no article gets empty strings
                // for all five article-based names.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Precios','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_precio','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_precio AS
              SELECT
                  p.*,
                  ISNULL(a.Clave, '''') AS ArticuloClave,
                  ISNULL(a.Nombre, '''') AS ArticuloNombre,
                  ISNULL(a.Descripcion, '''') AS ArticuloDescripcion,
                  ISNULL(lp.Nombre, '''') AS ListaPrecioNombre,
                  ISNULL(c.Nombre, '''') AS CategoriaNombre,
                  ISNULL(f.Nombre, '''') AS FamiliaNombre,
                  ISNULL(sf.Nombre, '''') AS SubfamiliaNombre
              FROM dbo.Precios p
              LEFT JOIN dbo.Articulos a ON p.ArticuloId = a.IdArticulo
              LEFT JOIN dbo.ListasPrecios lp ON p.ListaPrecioId = lp.IdListaPrecio
              LEFT JOIN dbo.Categorias c ON a.IdCategoria = c.IdCategoria
              LEFT JOIN dbo.Familias f ON a.IdFamilia = f.IdFamilia
              LEFT JOIN dbo.Subfamilias sf ON a.IdSubfamilia = sf.IdSubfamilia');
    ELSE
        EXEC('ALTER VIEW dbo.vw_precio AS
              SELECT
                  p.*,
                  ISNULL(a.Clave, '''') AS ArticuloClave,
                  ISNULL(a.Nombre, '''') AS ArticuloNombre,
                  ISNULL(a.Descripcion, '''') AS ArticuloDescripcion,
                  ISNULL(lp.Nombre, '''') AS ListaPrecioNombre,
                  ISNULL(c.Nombre, '''') AS CategoriaNombre,
                  ISNULL(f.Nombre, '''') AS FamiliaNombre,
                  ISNULL(sf.Nombre, '''') AS SubfamiliaNombre
              FROM dbo.Precios p
              LEFT JOIN dbo.Articulos a ON p.ArticuloId = a.IdArticulo
              LEFT JOIN dbo.ListasPrecios lp ON p.ListaPrecioId = lp.IdListaPrecio
              LEFT JOIN dbo.Categorias c ON a.IdCategoria = c.IdCategoria
              LEFT JOIN dbo.Familias f ON a.IdFamilia = f.IdFamilia
              LEFT JOIN dbo.Subfamilias sf ON a.IdSubfamilia = sf.IdSubfamilia');
END");

                // vw_precios repeats vw_precio under a second name. Its guard checks for the view
                // ('V'), not for a table, so it depends on the batch above having created
                // vw_precio. Running it after that batch also refreshes its SELECT * column list
                // from the freshly altered vw_precio.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.vw_precio','V') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_precios','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_precios AS SELECT * FROM dbo.vw_precio');
    ELSE
        EXEC('ALTER VIEW dbo.vw_precios AS SELECT * FROM dbo.vw_precio');
END");

                // Chooses between two shapes of vw_facturas. When Facturas has IdVenta, Ventas
                // exists and Ventas has IdTienda, the store clave and nombre come from Tiendas
                // through the sale. Otherwise TiendaClave and TiendaNombre are empty strings cast
                // to NVARCHAR(50) and NVARCHAR(200). Both shapes expose the same column names, so
                // queries on the view work either way.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Facturas','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Facturas','IdVenta') IS NOT NULL
       AND OBJECT_ID('dbo.Ventas','U') IS NOT NULL
       AND COL_LENGTH('dbo.Ventas','IdTienda') IS NOT NULL
    BEGIN
        IF OBJECT_ID('dbo.vw_facturas','V') IS NULL
            EXEC('CREATE VIEW dbo.vw_facturas AS
                  SELECT
                      f.*,
                      ISNULL(c.Clave, '''') AS ClienteClave,
                      ISNULL(c.Nombre, '''') AS ClienteNombre,
                      ISNULL(t.Clave, '''') AS TiendaClave,
                      ISNULL(t.Nombre, '''') AS TiendaNombre
                  FROM dbo.Facturas f
                  LEFT JOIN dbo.Clientes c ON f.IdCliente = c.IdCliente
                  LEFT JOIN dbo.Ventas v ON f.IdVenta = v.IdVenta
                  LEFT JOIN dbo.Tiendas t ON v.IdTienda = t.IdTienda');
        ELSE
            EXEC('ALTER VIEW dbo.vw_facturas AS
                  SELECT
                      f.*,
                      ISNULL(c.Clave, '''') AS ClienteClave,
                      ISNULL(c.Nombre, '''') AS ClienteNombre,
                      ISNULL(t.Clave, '''') AS TiendaClave,
                      ISNULL(t.Nombre, '''') AS TiendaNombre
                  FROM dbo.Facturas f
                  LEFT JOIN dbo.Clientes c ON f.IdCliente = c.IdCliente
                  LEFT JOIN dbo.Ventas v ON f.IdVenta = v.IdVenta
                  LEFT JOIN dbo.Tiendas t ON v.IdTienda = t.IdTienda');
    END
    ELSE
    BEGIN
        IF OBJECT_ID('dbo.vw_facturas','V') IS NULL
            EXEC('CREATE VIEW dbo.vw_facturas AS
                  SELECT
                      f.*,
                      ISNULL(c.Clave, '''') AS ClienteClave,
                      ISNULL(c.Nombre, '''') AS ClienteNombre,
                      CAST('''' AS NVARCHAR(50)) AS TiendaClave,
                      CAST('''' AS NVARCHAR(200)) AS TiendaNombre
                  FROM dbo.Facturas f
                  LEFT JOIN dbo.Clientes c ON f.IdCliente = c.IdCliente');
        ELSE
            EXEC('ALTER VIEW dbo.vw_facturas AS
                  SELECT
                      f.*,
                      ISNULL(c.Clave, '''') AS ClienteClave,
                      ISNULL(c.Nombre, '''') AS ClienteNombre,
                      CAST('''' AS NVARCHAR(50)) AS TiendaClave,
                      CAST('''' AS NVARCHAR(200)) AS TiendaNombre
                  FROM dbo.Facturas f
                  LEFT JOIN dbo.Clientes c ON f.IdCliente = c.IdCliente');
    END
END");

                // Adds the client, store and user keys and names to each quotation row. All three
                // joins are LEFT, so a quotation whose references do not resolve still appears,
                // with empty strings in those columns.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Cotizaciones','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_cotizaciones','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_cotizaciones AS
              SELECT
                  ctz.*,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  ISNULL(t.Clave, '''') AS TiendaClave,
                  ISNULL(t.Nombre, '''') AS TiendaNombre,
                  ISNULL(u.Usuario, '''') AS UsuarioClave,
                  ISNULL(u.Nombre, '''') AS UsuarioNombre
              FROM dbo.Cotizaciones ctz
              LEFT JOIN dbo.Clientes c ON ctz.IdCliente = c.IdCliente
              LEFT JOIN dbo.Tiendas t ON ctz.IdTienda = t.IdTienda
              LEFT JOIN dbo.Usuarios u ON ctz.IdUsuario = u.IdUsuario');
    ELSE
        EXEC('ALTER VIEW dbo.vw_cotizaciones AS
              SELECT
                  ctz.*,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  ISNULL(t.Clave, '''') AS TiendaClave,
                  ISNULL(t.Nombre, '''') AS TiendaNombre,
                  ISNULL(u.Usuario, '''') AS UsuarioClave,
                  ISNULL(u.Nombre, '''') AS UsuarioNombre
              FROM dbo.Cotizaciones ctz
              LEFT JOIN dbo.Clientes c ON ctz.IdCliente = c.IdCliente
              LEFT JOIN dbo.Tiendas t ON ctz.IdTienda = t.IdTienda
              LEFT JOIN dbo.Usuarios u ON ctz.IdUsuario = u.IdUsuario');
END");

                // Has the same shape as the quotations view but reads Pedidos. It joins the
                // client, store and user by IdCliente, IdTienda and IdUsuario, and missing matches
                // become empty strings.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Pedidos','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_pedidos','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_pedidos AS
              SELECT
                  p.*,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  ISNULL(t.Clave, '''') AS TiendaClave,
                  ISNULL(t.Nombre, '''') AS TiendaNombre,
                  ISNULL(u.Usuario, '''') AS UsuarioClave,
                  ISNULL(u.Nombre, '''') AS UsuarioNombre
              FROM dbo.Pedidos p
              LEFT JOIN dbo.Clientes c ON p.IdCliente = c.IdCliente
              LEFT JOIN dbo.Tiendas t ON p.IdTienda = t.IdTienda
              LEFT JOIN dbo.Usuarios u ON p.IdUsuario = u.IdUsuario');
    ELSE
        EXEC('ALTER VIEW dbo.vw_pedidos AS
              SELECT
                  p.*,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  ISNULL(t.Clave, '''') AS TiendaClave,
                  ISNULL(t.Nombre, '''') AS TiendaNombre,
                  ISNULL(u.Usuario, '''') AS UsuarioClave,
                  ISNULL(u.Nombre, '''') AS UsuarioNombre
              FROM dbo.Pedidos p
              LEFT JOIN dbo.Clientes c ON p.IdCliente = c.IdCliente
              LEFT JOIN dbo.Tiendas t ON p.IdTienda = t.IdTienda
              LEFT JOIN dbo.Usuarios u ON p.IdUsuario = u.IdUsuario');
END");

                // Builds vw_ventas_cliente and vw_notas_venta with the same SELECT over Ventas and
                // the client, store and user lookups. Both are refreshed in this one batch, so
                // after each run they return the same columns and rows.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Ventas','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_ventas_cliente','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_ventas_cliente AS
              SELECT
                  v.*,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  ISNULL(t.Clave, '''') AS TiendaClave,
                  ISNULL(t.Nombre, '''') AS TiendaNombre,
                  ISNULL(u.Usuario, '''') AS UsuarioClave,
                  ISNULL(u.Nombre, '''') AS UsuarioNombre
              FROM dbo.Ventas v
              LEFT JOIN dbo.Clientes c ON v.IdCliente = c.IdCliente
              LEFT JOIN dbo.Tiendas t ON v.IdTienda = t.IdTienda
              LEFT JOIN dbo.Usuarios u ON v.IdUsuario = u.IdUsuario');
    ELSE
        EXEC('ALTER VIEW dbo.vw_ventas_cliente AS
              SELECT
                  v.*,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  ISNULL(t.Clave, '''') AS TiendaClave,
                  ISNULL(t.Nombre, '''') AS TiendaNombre,
                  ISNULL(u.Usuario, '''') AS UsuarioClave,
                  ISNULL(u.Nombre, '''') AS UsuarioNombre
              FROM dbo.Ventas v
              LEFT JOIN dbo.Clientes c ON v.IdCliente = c.IdCliente
              LEFT JOIN dbo.Tiendas t ON v.IdTienda = t.IdTienda
              LEFT JOIN dbo.Usuarios u ON v.IdUsuario = u.IdUsuario');

    IF OBJECT_ID('dbo.vw_notas_venta','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_notas_venta AS
              SELECT
                  v.*,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  ISNULL(t.Clave, '''') AS TiendaClave,
                  ISNULL(t.Nombre, '''') AS TiendaNombre,
                  ISNULL(u.Usuario, '''') AS UsuarioClave,
                  ISNULL(u.Nombre, '''') AS UsuarioNombre
              FROM dbo.Ventas v
              LEFT JOIN dbo.Clientes c ON v.IdCliente = c.IdCliente
              LEFT JOIN dbo.Tiendas t ON v.IdTienda = t.IdTienda
              LEFT JOIN dbo.Usuarios u ON v.IdUsuario = u.IdUsuario');
    ELSE
        EXEC('ALTER VIEW dbo.vw_notas_venta AS
              SELECT
                  v.*,
                  ISNULL(c.Clave, '''') AS ClienteClave,
                  ISNULL(c.Nombre, '''') AS ClienteNombre,
                  ISNULL(t.Clave, '''') AS TiendaClave,
                  ISNULL(t.Nombre, '''') AS TiendaNombre,
                  ISNULL(u.Usuario, '''') AS UsuarioClave,
                  ISNULL(u.Nombre, '''') AS UsuarioNombre
              FROM dbo.Ventas v
              LEFT JOIN dbo.Clientes c ON v.IdCliente = c.IdCliente
              LEFT JOIN dbo.Tiendas t ON v.IdTienda = t.IdTienda
              LEFT JOIN dbo.Usuarios u ON v.IdUsuario = u.IdUsuario');
END");

                // Adds the store clave and nombre to each cash register row through IdTienda. A
                // register without a matching store keeps empty strings.
                ExecuteNonQuery(@"
IF OBJECT_ID('dbo.Cajas','U') IS NOT NULL
BEGIN
    IF OBJECT_ID('dbo.vw_cajas','V') IS NULL
        EXEC('CREATE VIEW dbo.vw_cajas AS
              SELECT
                  cj.*,
                  ISNULL(t.Clave, '''') AS TiendaClave,
                  ISNULL(t.Nombre, '''') AS TiendaNombre
              FROM dbo.Cajas cj
              LEFT JOIN dbo.Tiendas t ON cj.IdTienda = t.IdTienda');
    ELSE
        EXEC('ALTER VIEW dbo.vw_cajas AS
              SELECT
                  cj.*,
                  ISNULL(t.Clave, '''') AS TiendaClave,
                  ISNULL(t.Nombre, '''') AS TiendaNombre
              FROM dbo.Cajas cj
              LEFT JOIN dbo.Tiendas t ON cj.IdTienda = t.IdTienda');
END");

                // From here to the end, each call passes a view name and an ordered array of table
                // names. Most arrays pair a PascalCase table name with a lowercase or snake_case
                // spelling of the same entity.
                EnsureViewFromAnyTable("vw_familia", new string[] { "Familias", "familias" });
                EnsureViewFromAnyTable("vw_subfamilia", new string[] { "Subfamilias", "subfamilias" });
                EnsureViewFromAnyTable("vw_categoria", new string[] { "Categorias", "categorias" });
                EnsureViewFromAnyTable("vw_unidades", new string[] { "Unidades", "unidades" });
                // Three candidate table names are given here: two spellings plus a third variant
                // with "De" in the name.
                EnsureViewFromAnyTable("vw_tipos_credito", new string[] { "TiposCredito", "tipos_credito", "TiposDeCredito" });
                EnsureViewFromAnyTable("vw_formas_pago", new string[] { "FormasPago", "formas_pago" });
                EnsureViewFromAnyTable("vw_tiendas", new string[] { "Tiendas", "tiendas" });
                // This and the next two arrays end with Articulos after the entity's own two
                // spellings.
                EnsureViewFromAnyTable("vw_listas_precio", new string[] { "ListasPrecios", "listas_precios", "Articulos" });
                EnsureViewFromAnyTable("vw_oferta", new string[] { "Ofertas", "ofertas", "Articulos" });
                EnsureViewFromAnyTable("vw_promociones_ax", new string[] { "Promociones", "promociones", "Articulos" });
                // Here the arrays end with Proveedores and then Usuarios (in the next two calls)
                // rather than Articulos.
                EnsureViewFromAnyTable("vw_articulos_proveedor", new string[] { "ArticulosProveedor", "articulos_proveedor", "Proveedores" });
                EnsureViewFromAnyTable("vw_vendedores", new string[] { "Vendedores", "vendedores", "Usuarios" });
                EnsureViewFromAnyTable("vw_autorizaciones", new string[] { "Autorizaciones", "autorizaciones", "Usuarios" });
                EnsureViewFromAnyTable("vw_esquemas_impuestos", new string[] { "EsquemasImpuesto", "esquemas_impuesto", "Articulos" });
                // Only one table name is passed for this view.
                EnsureViewFromAnyTable("vw_configurar_vista", new string[] { "VistasPersonalizadas" });
                // The last view call lists Ventas and its lowercase spelling.
                EnsureViewFromAnyTable("vw_estadistica_mensual", new string[] { "Ventas", "ventas" });

                // Reached only when every batch and call above finished without an exception.
                Console.WriteLine("=== FIN VISTAS SQL ===");
            }
            catch (Exception ex)
            {
                // Only the exception message is written. The stack trace and the name of the view
                // that failed are not logged, so the last "[OK]" line shows how far the run got.
                Console.WriteLine("Error al crear vistas de consultas: " + ex.Message);
            }
        }
    }
}
